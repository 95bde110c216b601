using JalleDex.Model.SS;
using System;

namespace JalleDex.Model.PD.PchBill
{
    /// <summary>
    /// Detail row of PD_PchOrdDetail, tied to its header by BillNo. DID is an identity key.
    /// PchDetailModel.OrdDID can refer back to it. ComQty and ComTotal are non-nullable and start
    /// at 0. GoodsNo is ignored by the mapper, while GoodsNO with different casing is a stored
    /// column. Stt and StopTag are kept per line as well as on the header. Convfactor defaults to 0
    /// if not set.
    /// </summary>
    [SqlSugar.SugarTable("PD_PchOrdDetail")]
    public class PchOrdDetailModel
    {
        /// <summary>
        /// 进货订单明细ID
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }
        /// <summary>
        /// 进货订单号
        /// </summary>
        public long BillNo { get; set; }
        /// <summary>
        /// 进货订单日期
        /// </summary>
        public DateTime? BillDate { get; set; }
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
        /// 规格ID
        /// </summary>
        public int? Ppt1ID { get; set; }
        /// <summary>
        /// 单位ID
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
        /// 入库单位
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
        /// 完成数量
        /// </summary>
        public decimal ComQty { get; set; }
        /// <summary>
        /// 辅数量
        /// </summary>
        public decimal? DeputyUnitQty { get; set; }
        /// <summary>
        /// 完成额
        /// </summary>
        public decimal ComTotal { get; set; }
        /// <summary>
        /// 行状态
        /// </summary>
        public int Stt { get; set; }
        /// <summary>
        /// 赠品
        /// </summary>
        public int? Gift { get; set; }
        /// <summary>
        /// 终止标记
        /// </summary>
        public int StopTag { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 价格类型
        /// </summary>
        public int PriceID { get; set; }
        /// <summary>
        /// 商品编号
        /// </summary>
        public string GoodsNO { get; set; }
        /// <summary>
        /// 明细自定义栏目
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public BillDetailDefinedModel DetailDefined { get; set; }

    }
}
