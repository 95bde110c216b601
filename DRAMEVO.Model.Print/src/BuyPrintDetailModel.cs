using System.ComponentModel;

namespace DRAMEVO.Model.Print
{
    /// <summary>
    /// 采购订单打印导出首页从表实体
    /// </summary>
    public class BuyPrintDetailModel
    {
        /// <summary>
        /// Each [Description] text is the caption a print or export template shows for the field,
        /// so changing it changes what templates display.
        /// </summary>
        [Description("关联ID")]
        public int IBillNo { get; set; }

        /// <summary>
        /// DId identifies one line item, while IBillNo ties the line to its header row through
        /// BuyPrintIndexModel.BillNo.
        /// </summary>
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
        /// Weight is held as text, so templates get it as entered and no arithmetic is done on it
        /// here.
        /// </summary>
        [Description("重量(kg)")]
        public string KG { get; set; }

        [Description("货位")]
        public string WhsPtName { get; set; }

        [Description("数量")]
        public decimal Qty { get; set; }

        /// <summary>
        /// SNQty counts serial numbers separately from Qty, so the two can be compared on the
        /// printout.
        /// </summary>
        [Description("序列号数量")]
        public decimal SNQty { get; set; }

        [Description("序列号")]
        public string Serials { get; set; }

        [Description("校验数量")]
        public decimal VerifyQty { get; set; }

        [Description("校验情况")]
        public string VerifyStatus { get; set; }

        [Description("单位")]
        public string Unit { get; set; }

        [Description("单位关系")]
        public string ConvfactorShow { get; set; }

        /// <summary>
        /// AuQty is text rather than decimal, unlike DeputyUnitQty, so it can carry a formatted
        /// mixed-unit quantity.
        /// </summary>
        [Description("辅助数量")]
        public string AuQty { get; set; }

        [Description("副单位")]
        public string DeputyUnit { get; set; }

        [Description("副单位数量")]
        public decimal DeputyUnitQty { get; set; }

        [Description("库存数量")]
        public decimal BigUntStockQty { get; set; }

        [Description("批号")]
        public string BatchNumber { get; set; }

        /// <summary>
        /// Product and end dates are strings, so their format is set wherever the model is filled,
        /// not here.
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
        /// Discount, DiscPrice and DiscTotal are stored values; nothing in this class recomputes
        /// them from Price and Total.
        /// </summary>
        [Description("折扣")]
        public decimal Discount { get; set; }

        [Description("折后单价")]
        public decimal DiscPrice { get; set; }

        [Description("折后金额")]
        public decimal DiscTotal { get; set; }

        /// <summary>
        /// TaxRate is a percentage per the caption, so 13 means 13%, not 0.13.
        /// </summary>
        [Description("税率(%)")]
        public decimal TaxRate { get; set; }

        [Description("税额")]
        public decimal Tax { get; set; }

        [Description("含税单价")]
        public decimal TaxPrice { get; set; }

        [Description("含税金额")]
        public decimal TaxTotal { get; set; }

        [Description("运费")]
        public decimal Freight { get; set; }

        /// <summary>
        /// InPrice and InTotal are separate from the tax and discount prices, so a template can
        /// print the warehouse-entry value on its own.
        /// </summary>
        [Description("入库单价")]
        public decimal InPrice { get; set; }

        [Description("入库金额")]
        public decimal InTotal { get; set; }

        /// <summary>
        /// Gift is text rather than a flag, so templates print whatever marker the filler sets.
        /// </summary>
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

        [Description("价格来源")]
        public string PriceName { get; set; }

        /// <summary>
        /// "Taxt" is the spelling used in every custom text field name here; renaming one breaks
        /// templates that bind by property name.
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
        /// The numeric custom fields are strings too, so a template cannot rely on them to parse as
        /// numbers.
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
        /// Goods-level custom values, separate from the per-line DetailTaxtDefined fields.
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
