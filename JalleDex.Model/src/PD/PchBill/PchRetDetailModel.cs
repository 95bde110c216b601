using JalleDex.Model.SS;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PchBill
{
    /// <summary>
    /// Detail row of PD_PchRetDetail, tied to its header by BillNo. DID is an identity key. PchDID
    /// is nullable and can refer to a PchDetailModel.DID. PchDIDState, the lookup codes,
    /// DetailDefined and pchRetSerial are not mapped. Serials in pchRetSerial point here through
    /// PchRetSerialModel.BillDID, so this row needs its DID before they are written. GoodsNo is
    /// ignored, while GoodsNO is stored. BillDate is non-nullable.
    /// </summary>
    [SqlSugar.SugarTable("PD_PchRetDetail")]
    public class PchRetDetailModel
    {
        /// <summary>
        /// 退货明细ID
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }
        /// <summary>
        /// 退货单号
        /// </summary>
        public long BillNo { get; set; }
        /// <summary>
        /// 退货单日期
        /// </summary>
        public DateTime BillDate { get; set; }
        /// <summary>
        /// 条码
        /// </summary>
        public string BarCode { get; set; }
        /// <summary>
        /// 商品ID
        /// </summary>
        public long? GoodsID { get; set; }
        /// <summary>
        /// 商品编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string GoodsNo { get; set; }
        /// <summary>
        /// 规格
        /// </summary>
        public int? Ppt1ID { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public int? Ppt2ID { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
        public int WhsID { get; set; }
        /// <summary>
        /// 仓库编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }
        /// <summary>
        /// 仓位ID
        /// </summary>
        public int WhsPtID { get; set; }
        /// <summary>
        /// 仓位编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string WhsPtNO { get; set; }
        /// <summary>
        /// 单位ID
        /// </summary>
        public int? UnitID { get; set; }
        /// <summary>
        /// 换算率
        /// </summary>
        public decimal Convfactor { get; set; }
        /// <summary>
        /// 价格
        /// </summary>
        public decimal? Price { get; set; }
        /// <summary>
        /// 成本价
        /// </summary>
        public decimal? CostPrice { get; set; }
        /// <summary>
        /// 成本额
        /// </summary>
        public decimal? GoodsCostTotal { get; set; }
        /// <summary>
        /// 折后价
        /// </summary>
        public decimal? DiscPrice { get; set; }
        /// <summary>
        /// 含税价
        /// </summary>
        public decimal? TaxPrice { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public decimal? Qty { get; set; }
        /// <summary>
        /// 计价数量
        /// </summary>
        public decimal? BSQty { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public decimal? Total { get; set; }
        /// <summary>
        /// 折后金额
        /// </summary>
        public decimal? DiscTotal { get; set; }
        /// <summary>
        /// 含税金额
        /// </summary>
        public decimal? TaxTotal { get; set; }
        /// <summary>
        /// 折扣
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
        /// 辅数量
        /// </summary>
        public decimal? DeputyUnitQty { get; set; }
        /// <summary>
        /// 赠品
        /// </summary>
        public int? Gift { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 对账标记
        /// </summary>
        public bool IsReconciled { get; set; }
        /// <summary>
        /// 价格类型
        /// </summary>
        public int PriceID { get; set; }
        /// <summary>
        /// 价格来源
        /// </summary>
        public int InPutPrice { get; set; }
        /// <summary>
        /// 进货单明细ID
        /// </summary>
        public long? PchDID { get; set; }
        /// <summary>
        /// 接单状态
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public int? PchDIDState { get; set; }
        /// <summary>
        /// 批号
        /// </summary>
        public string BatchNumber { get; set; }
        /// <summary>
        /// 生产日期
        /// </summary>
        public string ProductDate { get; set; }
        /// <summary>
        /// 失效日期
        /// </summary>
        public string EndDate { get; set; }
        /// <summary>
        /// 是否启用批号
        /// </summary>
        public bool IsSelectBatch { get; set; }
        /// <summary>
        /// 商品编号
        /// </summary>
        public string GoodsNO { get; set; }
        /// <summary>
        /// 明细自定义栏目
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public BillDetailDefinedModel DetailDefined { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<PchRetSerialModel> pchRetSerial { get; set; }
    }
}
