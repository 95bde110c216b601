using System.ComponentModel;

namespace DRAMEVO.Model.Print
{
    /// <summary>
    /// 采购订单打印导出首页主表实体
    /// </summary>
    public class BuyPrintIndexModel
    {
        /// <summary>
        /// BillNo is the key that each BuyPrintDetailModel.IBillNo refers to.
        /// </summary>
        [Description("主表ID")]
        public int BillNo { get; set; }

        /// <summary>
        /// BillDate is text, so date formatting is done where the model is filled.
        /// </summary>
        [Description("业务日期")]
        public string BillDate { get; set; }

        [Description("单据编号")]
        public string BillCode { get; set; }

        /// <summary>
        /// Header TaxRate is a percentage, the same convention as the line-level TaxRate.
        /// </summary>
        [Description("税率（%）")]
        public decimal TaxRate { get; set; }

        /// <summary>
        /// Header Discount is a rate for the whole document, distinct from each line's Discount.
        /// </summary>
        [Description("扣率")]
        public decimal Discount { get; set; }

        /// <summary>
        /// IsInvoice is text, so a template prints whatever marker the filler provides.
        /// </summary>
        [Description("开票")]
        public string IsInvoice { get; set; }

        [Description("往来单位")]
        public string BTypeName { get; set; }

        [Description("经手人")]
        public string ElyName { get; set; }

        [Description("部门")]
        public string DeptName { get; set; }

        [Description("入库仓库")]
        public string WhsName { get; set; }

        [Description("摘要")]
        public string Summary { get; set; }

        [Description("说明")]
        public string Description { get; set; }

        /// <summary>
        /// BeforeAPTotal and CurAPTotal are stored balances; this class does not derive one from
        /// the other.
        /// </summary>
        [Description("此前应付")]
        public decimal BeforeAPTotal { get; set; }

        /// <summary>
        /// The caption includes a trailing colon, so templates that add their own colon will print
        /// two.
        /// </summary>
        [Description("累计应付:")]
        public decimal CurAPTotal { get; set; }

        [Description("单位联系人")]
        public string BtypeLinkMan { get; set; }

        [Description("单位电话")]
        public string BtypeTel { get; set; }

        [Description("单位手机")]
        public string BtypeMTel { get; set; }

        /// <summary>
        /// Property name spelled "Adress"; templates bind to this exact name.
        /// </summary>
        [Description("单位地址")]
        public string BtypeAdress { get; set; }

        [Description("单位编号")]
        public string BTypeCode { get; set; }

        [Description("开户银行")]
        public string Bank { get; set; }

        [Description("银行账号")]
        public string BankAcntNo { get; set; }

        [Description("税号")]
        public string TaxNo { get; set; }

        [Description("制单人")]
        public string CreatorName { get; set; }

        [Description("合计数量")]
        public decimal BillQty { get; set; }

        /// <summary>
        /// BTDTotal is the pre-discount sum and Total the discounted sum; both are filled
        /// elsewhere.
        /// </summary>
        [Description("合计折前金额")]
        public decimal BTDTotal { get; set; }

        [Description("合计金额")]
        public decimal Total { get; set; }

        [Description("付款账户")]
        public string FinanceName { get; set; }

        [Description("付款金额")]
        public decimal PayRecTotal { get; set; }

        [Description("运费")]
        public decimal Freight { get; set; }

        /// <summary>
        /// Privilege and AfterPrivilege are separate stored values; nothing here enforces
        /// AfterPrivilege = Total - Privilege.
        /// </summary>
        [Description("优惠金额")]
        public decimal Privilege { get; set; }

        [Description("优惠后金额")]
        public decimal AfterPrivilege { get; set; }

        [Description("物流公司")]
        public string LogistBtypeName { get; set; }

        /// <summary>
        /// The freight payment fields are kept apart from FinanceName and PayRecTotal, so a
        /// template can show the freight payment on its own.
        /// </summary>
        [Description("运费付款账户")]
        public string FreightFinanceName { get; set; }

        [Description("运费付款金额")]
        public decimal FreightTotal { get; set; }

        /// <summary>
        /// "Taxt" in these header custom field names is the spelling templates bind to.
        /// </summary>
        [Description("表头文本自定义1")]
        public string IndexTaxtDefined1 { get; set; }

        [Description("表头文本自定义2")]
        public string IndexTaxtDefined2 { get; set; }

        [Description("表头文本自定义3")]
        public string IndexTaxtDefined3 { get; set; }

        [Description("表头文本自定义4")]
        public string IndexTaxtDefined4 { get; set; }

        [Description("表头文本自定义5")]
        public string IndexTaxtDefined5 { get; set; }

        [Description("表头文本自定义6")]
        public string IndexTaxtDefined6 { get; set; }

        [Description("表头文本自定义7")]
        public string IndexTaxtDefined7 { get; set; }

        [Description("表头文本自定义8")]
        public string IndexTaxtDefined8 { get; set; }

        [Description("表头文本自定义9")]
        public string IndexTaxtDefined9 { get; set; }

        [Description("表头文本自定义10")]
        public string IndexTaxtDefined10 { get; set; }

        [Description("表头文本自定义11")]
        public string IndexTaxtDefined11 { get; set; }

        [Description("表头文本自定义12")]
        public string IndexTaxtDefined12 { get; set; }

        [Description("表头文本自定义13")]
        public string IndexTaxtDefined13 { get; set; }

        [Description("表头文本自定义14")]
        public string IndexTaxtDefined14 { get; set; }

        [Description("表头文本自定义15")]
        public string IndexTaxtDefined15 { get; set; }

        /// <summary>
        /// Numeric header custom fields are strings, so a template gets them unparsed.
        /// </summary>
        [Description("表头数字自定义1")]
        public string IndexNumberDefined1 { get; set; }

        [Description("表头数字自定义2")]
        public string IndexNumberDefined2 { get; set; }

        [Description("表头数字自定义3")]
        public string IndexNumberDefined3 { get; set; }

        [Description("表头数字自定义4")]
        public string IndexNumberDefined4 { get; set; }

        [Description("表头数字自定义5")]
        public string IndexNumberDefined5 { get; set; }

        [Description("表头数字自定义6")]
        public string IndexNumberDefined6 { get; set; }

        [Description("表头数字自定义7")]
        public string IndexNumberDefined7 { get; set; }

        [Description("表头数字自定义8")]
        public string IndexNumberDefined8 { get; set; }

        [Description("表头数字自定义9")]
        public string IndexNumberDefined9 { get; set; }

        [Description("表头数字自定义10")]
        public string IndexNumberDefined10 { get; set; }

        [Description("表头日期自定义1")]
        public string IndexDateDefined1 { get; set; }

        [Description("表头日期自定义2")]
        public string IndexDateDefined2 { get; set; }

        [Description("表头日期自定义3")]
        public string IndexDateDefined3 { get; set; }




    }
}
