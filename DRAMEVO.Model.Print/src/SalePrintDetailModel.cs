using System.ComponentModel;

namespace DRAMEVO.Model.Print
{
    /// <summary>
    /// 销售订单打印导出首页从表实体
    /// </summary>
    public class SalePrintDetailModel
    {
        /// <summary>
        /// IBillNo ties each sales line to its header row; DId identifies the line itself.
        /// </summary>
        [Description("关联ID")]
        public int IBillNo { get; set; }

        [Description("明细Id")]
        public int DId { get; set; }

        [Description("商品编号")]
        public string GoodsNo { get; set; }

        [Description("商品名称")]
        public string GoodsName { get; set; }

        [Description("仓库名称")]
        public string WhsName { get; set; }

        [Description("往来单位商品编号")]
        public string BtypeGoodsNo { get; set; }

        [Description("条码")]
        public string BarCode { get; set; }

        [Description("规格")]
        public string Spec { get; set; }

        [Description("型号")]
        public string Model { get; set; }

        [Description("品牌")]
        public string Brand { get; set; }

        /// <summary>
        /// Weight is text, so no arithmetic is done on it in this model.
        /// </summary>
        [Description("重量(kg)")]
        public string KG { get; set; }

        [Description("货位")]
        public string WhsPtName { get; set; }

        [Description("数量")]
        public decimal Qty { get; set; }

        /// <summary>
        /// SNQty is kept apart from Qty so the two can be compared on the printout.
        /// </summary>
        [Description("序列号数量")]
        public decimal SNQty { get; set; }

        [Description("序列号")]
        public string Serials { get; set; }

        [Description("校验数量")]
        public decimal VerifyQty { get; set; }

        [Description("校验情况")]
        public string VerifyStatus { get; set; }


        /// <summary>
        /// QtyFormula exists only on sales lines and holds the formula text to print, not a
        /// computed quantity.
        /// </summary>
        [Description("数量计算公式")]
        public string QtyFormula { get; set; }

        [Description("库存数量")]
        public decimal BigUntStockQty { get; set; }

        [Description("单位")]
        public string Unit { get; set; }

        [Description("单位关系")]
        public string ConvfactorShow { get; set; }

        /// <summary>
        /// AuQty is text while DeputyUnitQty is decimal, so only the latter can be summed.
        /// </summary>
        [Description("辅助数量")]
        public string AuQty { get; set; }

        [Description("副单位")]
        public string DeputyUnit { get; set; }

        [Description("副单位数量")]
        public decimal DeputyUnitQty { get; set; }

        [Description("批号")]
        public string BatchNumber { get; set; }

        /// <summary>
        /// Dates are strings, so their format is set where the model is filled.
        /// </summary>
        [Description("生产日期")]
        public string ProductDate { get; set; }

        [Description("到期日期")]
        public string EndDate { get; set; }

        [Description("单价")]
        public decimal Price { get; set; }

        [Description("金额")]
        public decimal Total { get; set; }

        /// <summary>
        /// Discount, DiscPrice and DiscTotal are stored as given; no consistency with Price or
        /// Total is enforced.
        /// </summary>
        [Description("折扣")]
        public decimal Discount { get; set; }

        [Description("折后单价")]
        public decimal DiscPrice { get; set; }

        [Description("折后金额")]
        public decimal DiscTotal { get; set; }

        /// <summary>
        /// GoodsCostPrice appears only in the sales model, so a sales printout can show cost next
        /// to the selling price.
        /// </summary>
        [Description("成本均价")]
        public decimal GoodsCostPrice { get; set; }

        /// <summary>
        /// The caption omits the "(%)" the purchase model shows, but the value sits beside the same
        /// tax fields.
        /// </summary>
        [Description("税率")]
        public decimal TaxRate { get; set; }

        [Description("税额")]
        public decimal Tax { get; set; }

        [Description("含税单价")]
        public decimal TaxPrice { get; set; }

        /// <summary>
        /// TaxTotal is captioned as the price-plus-tax total on sales, where the purchase model
        /// calls it the tax-inclusive amount.
        /// </summary>
        [Description("价税合计")]
        public decimal TaxTotal { get; set; }

        [Description("赠品")]
        public string Gift { get; set; }

        [Description("备注")]
        public string Remark { get; set; }

        [Description("产地")]
        public string Place { get; set; }

        [Description("简名")]
        public string GoodsAbbName { get; set; }

        [Description("有效期（天）")]
        public string ValidDays { get; set; }

        [Description("近效期（天）")]
        public string NearbyDays { get; set; }

        [Description("来源订单号")]
        public string BillCode { get; set; }

        /// <summary>
        /// "Taxt" in these field names is the spelling templates bind to; rename all or none.
        /// </summary>
        [Description("表体文本自定义1")]
        public string DetailTaxtDefined1 { get; set; }

        [Description("表体文本自定义2")]
        public string DetailTaxtDefined2 { get; set; }

        [Description("表体文本自定义3")]
        public string DetailTaxtDefined3 { get; set; }

        [Description("表体文本自定义4")]
        public string DetailTaxtDefined4 { get; set; }

        [Description("表体文本自定义5")]
        public string DetailTaxtDefined5 { get; set; }

        [Description("表体文本自定义6")]
        public string DetailTaxtDefined6 { get; set; }

        [Description("表体文本自定义7")]
        public string DetailTaxtDefined7 { get; set; }

        [Description("表体文本自定义8")]
        public string DetailTaxtDefined8 { get; set; }

        [Description("表体文本自定义9")]
        public string DetailTaxtDefined9 { get; set; }

        [Description("表体文本自定义10")]
        public string DetailTaxtDefined10 { get; set; }

        [Description("表体文本自定义11")]
        public string DetailTaxtDefined11 { get; set; }

        [Description("表体文本自定义12")]
        public string DetailTaxtDefined12 { get; set; }

        [Description("表体文本自定义13")]
        public string DetailTaxtDefined13 { get; set; }

        [Description("表体文本自定义14")]
        public string DetailTaxtDefined14 { get; set; }

        [Description("表体文本自定义15")]
        public string DetailTaxtDefined15 { get; set; }

        /// <summary>
        /// Numeric custom fields are strings, so a template cannot assume they parse as numbers.
        /// </summary>
        [Description("表体数字自定义1")]
        public string DetailNumberDefined1 { get; set; }

        [Description("表体数字自定义2")]
        public string DetailNumberDefined2 { get; set; }

        [Description("表体数字自定义3")]
        public string DetailNumberDefined3 { get; set; }

        [Description("表体数字自定义4")]
        public string DetailNumberDefined4 { get; set; }

        [Description("表体数字自定义5")]
        public string DetailNumberDefined5 { get; set; }

        [Description("表体数字自定义6")]
        public string DetailNumberDefined6 { get; set; }

        [Description("表体数字自定义7")]
        public string DetailNumberDefined7 { get; set; }

        [Description("表体数字自定义8")]
        public string DetailNumberDefined8 { get; set; }

        [Description("表体数字自定义9")]
        public string DetailNumberDefined9 { get; set; }

        [Description("表体数字自定义10")]
        public string DetailNumberDefined10 { get; set; }

        [Description("表体日期自定义1")]
        public string DetailDateDefined1 { get; set; }

        [Description("表体日期自定义2")]
        public string DetailDateDefined2 { get; set; }

        [Description("表体日期自定义3")]
        public string DetailDateDefined3 { get; set; }

        /// <summary>
        /// Goods-level custom values, separate from the per-line custom fields above.
        /// </summary>
        [Description("商品自定义1")]
        public string CustVal1 { get; set; }

        [Description("商品自定义2")]
        public string CustVal2 { get; set; }

        [Description("商品自定义3")]
        public string CustVal3 { get; set; }

        [Description("商品自定义4")]
        public string CustVal4 { get; set; }

        [Description("商品自定义5")]
        public string CustVal5 { get; set; }

        [Description("属性1")]
        public string Ppt1Name { get; set; }

        [Description("属性2")]
        public string Ppt2Name { get; set; }



    }
}
