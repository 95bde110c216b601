using JalleDex.Model.SS;
using SqlSugar;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PD_Bill
{
    /// <summary>
    /// Sales bill line; BillNo ties it to the PD_SellBill header.
    /// </summary>
    [SugarTable("PD_SellDetail")]
    public class SellDetailModel
    {
        /// <summary>
        /// 明细ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }
        /// <summary>
        /// 单据编号
        /// </summary>
		public long BillNo { get; set; }
        /// <summary>
        /// 开单日期
        /// </summary>
		public DateTime? BillDate { get; set; }
        /// <summary>
        /// 销售订单明细ID
        /// </summary>
		public long? OrdDID { get; set; }

        /// <summary>
        /// 销售订单明细ID关联是否存在 0 存在 ！=0不存着
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public int? OrdDIDState { get; set; }


        /// <summary>
        /// 商品条码
        /// </summary>
        public string BarCode { get; set; }
        /// <summary>
        /// 商品ID
        /// </summary>
		public long? GoodsID { get; set; }

        /// <summary>
        /// 商品CODE
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string GoodsNo { get; set; }
        /// <summary>
        /// 颜色ID
        /// </summary>
		public int? Ppt1ID { get; set; }
        /// <summary>
        /// 尺码ID
        /// </summary>
		public int? Ppt2ID { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
		public int? WhsID { get; set; }

        /// <summary>
        /// 仓库CODE
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }
        /// <summary>
        /// 仓位ID
        /// </summary>
		public int? WhsPtID { get; set; }

        /// <summary>
        /// 仓库位置编号
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string WhsPtNO { get; set; }
        /// <summary>
        /// 单位ID
        /// </summary>
		public int? UnitID { get; set; }
        /// <summary>
        /// 换算因子
        /// </summary>
		public decimal? Convfactor { get; set; }
        /// <summary>
        /// 价格
        /// </summary>
		public decimal? Price { get; set; }
        /// <summary>
        /// 参考成本价
        /// </summary>
		public decimal? CostPrice { get; set; }
        /// <summary>
        /// 参考商品总成本
        /// </summary>
		public decimal? GoodsCostTotal { get; set; }
        /// <summary>
        /// 折扣价
        /// </summary>
		public decimal? DiscPrice { get; set; }
        /// <summary>
        /// 含税价
        /// </summary>
		public decimal? TaxPrice { get; set; }

        /// <summary>
        /// 经销订单数量
        /// </summary>
        public decimal? Qty { get; set; }
        /// <summary>
        /// 基本单位数量
        /// </summary>
		public decimal? BSQty { get; set; }
        /// <summary>
        /// 辅助单位数量
        /// </summary>
		public decimal? DeputyUnitQty { get; set; }
        /// <summary>
        /// 金额合计
        /// </summary>
		public decimal? Total { get; set; }
        /// <summary>
        /// 折扣额
        /// </summary>
		public decimal? DiscTotal { get; set; }
        /// <summary>
        /// 价税合计
        /// </summary>
		public decimal? TaxTotal { get; set; }
        /// <summary>
        /// 折扣率
        /// </summary>
		public decimal? Discount { get; set; }
        /// <summary>
        /// 税率
        /// </summary>
		public decimal? TaxRate { get; set; }
        /// <summary>
        /// 税额
        /// </summary>
		public decimal? Tax { get; set; }
        /// <summary>
        /// 是否是赠品
        /// </summary>
		public int? Gift { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
		public string Remark { get; set; }
        /// <summary>
        /// 是否已结算
        /// </summary>
		public bool? IsReconciled { get; set; }
        /// <summary>
        /// 价格类型ID
        /// </summary>
		public int? PriceID { get; set; }
        /// <summary>
        /// 根据商品输入的价格转换
        /// </summary>
		public int? InPutPrice { get; set; }


        /// <summary>
        /// 核销数量
        /// </summary>
		public decimal? VerifyQty { get; set; }
        /// <summary>
        /// 返厂数量
        /// </summary>
		public decimal? ComQty { get; set; }
        /// <summary>
        /// 返厂成本金额
        /// </summary>
		public decimal? ComTotal { get; set; }

        /// <summary>
        /// 批次号
        /// </summary>
        public string BatchNumber { get; set; }
        /// <summary>
        /// 生产日期
        /// </summary>
		public string ProductDate { get; set; }
        /// <summary>
        /// 过期日期
        /// </summary>
		public string EndDate { get; set; }
        /// <summary>
        /// 批次号选择标志
        /// </summary>
		public bool? IsSelectBatch { get; set; }
        /// <summary>
        /// 商品货号
        /// </summary>
		public string GoodsNO { get; set; }


        /// <summary>
        /// 自定义参数
        /// </summary> 
        [SugarColumn(IsIgnore = true)]
        public BillDetailDefinedModel DetailDefined { get; set; }

        /// <summary>
        ///销售订单子表集合
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<SellSerialModel> SellSerial { get; set; }
    }
}
