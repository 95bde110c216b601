using System.ComponentModel;

namespace DRAMEVO.Model.Print
{
	/// <summary>
	/// 销售出库打印model实体
	/// </summary>
	public class SalePrintIndexModel
	{
		/// <summary>
		/// 主表ID
		/// </summary>
		[Description("主表ID")]
		public int BillNo { get; set; }

		/// <summary>
		/// 单位备注
		/// </summary>
		[Description("单位备注")]
		public string BTypeRemark { get; set; }


		/// <summary>
		/// 业务日期
		/// </summary>
		[Description("业务日期")]
		public string BillDate { get; set; }

		/// <summary>
		/// 单据编号
		/// </summary>
		[Description("单据编号")]
		public string BillCode { get; set; }

		/// <summary>
		/// 税率
		/// </summary>
		[Description("税率（%）")]
		public decimal TaxRate { get; set; }

		/// <summary>
		/// 扣率
		/// </summary>
		[Description("扣率")]
		public decimal Discount { get; set; }

		/// <summary>
		/// 是否开票
		/// </summary>
		[Description("开票")]
		public string IsInvoice { get; set; }

		/// <summary>
		/// 往来单位名称
		/// </summary>
		[Description("往来单位")]
		public string BTypeName { get; set; }

		/// <summary>
		/// 经手人名称
		/// </summary>
		[Description("经手人")]
		public string ElyName { get; set; }

		/// <summary>
		/// 部门名称
		/// </summary>
		[Description("部门")]
		public string DeptName { get; set; }

		/// <summary>
		/// 出库仓库
		/// </summary>
		[Description("出库仓库")]
		public string WhsName { get; set; }

		/// <summary>
		/// 摘要
		/// </summary>
		[Description("摘要")]
		public string Summary { get; set; }

		/// <summary>
		/// 说明
		/// </summary>
		[Description("说明")]
		public string Description { get; set; }

		/// <summary>
		/// 此前应收
		/// </summary>
		[Description("此前应收:")]
		public decimal BeforeARTotal { get; set; }

		/// <summary>
		/// 累计应收
		/// </summary>
		[Description("累计应收:")]
		public decimal CurARTotal { get; set; }

		/// <summary>
		/// 往来单位联系人
		/// </summary>
		[Description("单位联系人")]
		public string BtypeLinkMan { get; set; }

		/// <summary>
		/// 往来单位联系方式
		/// </summary>
		[Description("单位电话")]
		public string BtypeTel { get; set; }

		/// <summary>
		/// 往来单位手机
		/// </summary>
		[Description("单位手机")]
		public string BtypeMTel { get; set; }

		/// <summary>
		/// 往来单位地址
		/// </summary>
		[Description("单位地址")]
		public string BtypeAdress { get; set; }

		/// <summary>
		/// 往来单位编号
		/// </summary>
		[Description("单位编号")]
		public string BTypeCode { get; set; }

		/// <summary>
		/// 开户银行
		/// </summary>
		[Description("开户银行")]
		public string Bank { get; set; }

		/// <summary>
		/// 银行账号
		/// </summary>
		[Description("银行账号")]
		public string BankAcntNo { get; set; }

		/// <summary>
		/// 税号
		/// </summary>
		[Description("税号")]
		public string TaxNo { get; set; }

		/// <summary>
		/// 制单人
		/// </summary>
		[Description("制单人")]
		public string CreatorName { get; set; }

		/// <summary>
		/// 过账人
		/// </summary>
		[Description("过账人")]
		public string PosName { get; set; }

		/// <summary>
		/// 合计数量
		/// </summary>
		[Description("合计数量")]
		public decimal BillQty { get; set; }

		/// <summary>
		/// 合计折前金额
		/// </summary>
		[Description("合计折前金额")]
		public decimal BTDTotal { get; set; }

		/// <summary>
		/// 合计金额
		/// </summary>
		[Description("合计金额")]
		public decimal Total { get; set; }

		/// <summary>
		/// 收款账户
		/// </summary>
		[Description("收款账户")]
		public string FinanceName { get; set; }

		/// <summary>
		/// 收款金额
		/// </summary>
		[Description("收款金额")]
		public decimal PayRecTotal { get; set; }

		/// <summary>
		/// 运费
		/// </summary>
		[Description("运费")]
		public decimal Freight { get; set; }

		/// <summary>
		/// 优惠金额
		/// </summary>
		[Description("优惠金额")]
		public decimal Privilege { get; set; }

		/// <summary>
		/// 优惠后金额
		/// </summary>
		[Description("优惠后金额")]
		public decimal AfterPrivilege { get; set; }

		/// <summary>
		/// 物流公司
		/// </summary>
		[Description("物流公司")]
		public string LogistBtypeName { get; set; }

		/// <summary>
		/// 物流单号
		/// </summary>
		[Description("物流单号")]
		public string LogistBillNo { get; set; }

		/// <summary>
		/// 付款账户
		/// </summary>
		[Description("付款账户")]
		public string FreightFinanceName { get; set; }

		/// <summary>
		/// 付款金额
		/// </summary>
		[Description("付款金额")]
		public decimal FreightTotal { get; set; }

		/// <summary>
		/// 表头文本自定义1
		/// </summary>
		[Description("表头文本自定义1")]
		public string IndexTaxtDefined1 { get; set; }
		/// <summary>
		/// 表头文本自定义2
		/// </summary>
		[Description("表头文本自定义2")]
		public string IndexTaxtDefined2 { get; set; }
		/// <summary>
		/// 表头文本自定义3
		/// </summary>
		[Description("表头文本自定义3")]
		public string IndexTaxtDefined3 { get; set; }
		/// <summary>
		/// 表头文本自定义4
		/// </summary>
		[Description("表头文本自定义4")]
		public string IndexTaxtDefined4 { get; set; }
		/// <summary>
		/// 表头文本自定义5
		/// </summary>
		[Description("表头文本自定义5")]
		public string IndexTaxtDefined5 { get; set; }
		/// <summary>
		/// 表头文本自定义6
		/// </summary>
		[Description("表头文本自定义6")]
		public string IndexTaxtDefined6 { get; set; }
		/// <summary>
		/// 表头文本自定义7
		/// </summary>
		[Description("表头文本自定义7")]
		public string IndexTaxtDefined7 { get; set; }
		/// <summary>
		/// 表头文本自定义8
		/// </summary>
		[Description("表头文本自定义8")]
		public string IndexTaxtDefined8 { get; set; }
		/// <summary>
		/// 表头文本自定义9
		/// </summary>
		[Description("表头文本自定义9")]
		public string IndexTaxtDefined9 { get; set; }
		/// <summary>
		/// 表头文本自定义10
		/// </summary>
		[Description("表头文本自定义10")]
		public string IndexTaxtDefined10 { get; set; }
		/// <summary>
		/// 表头文本自定义11
		/// </summary>
		[Description("表头文本自定义11")]
		public string IndexTaxtDefined11 { get; set; }
		/// <summary>
		/// 表头文本自定义12
		/// </summary>
		[Description("表头文本自定义12")]
		public string IndexTaxtDefined12 { get; set; }
		/// <summary>
		/// 表头文本自定义13
		/// </summary>
		[Description("表头文本自定义13")]
		public string IndexTaxtDefined13 { get; set; }
		/// <summary>
		/// 表头文本自定义14
		/// </summary>
		[Description("表头文本自定义14")]
		public string IndexTaxtDefined14 { get; set; }
		/// <summary>
		/// 表头文本自定义15
		/// </summary>
		[Description("表头文本自定义15")]
		public string IndexTaxtDefined15 { get; set; }

		/// <summary>
		/// 表头数字自定义1
		/// </summary>
		[Description("表头数字自定义1")]
		public string IndexNumberDefined1 { get; set; }
		/// <summary>
		/// 表头数字自定义2
		/// </summary>
		[Description("表头数字自定义2")]
		public string IndexNumberDefined2 { get; set; }
		/// <summary>
		/// 表头数字自定义3
		/// </summary>
		[Description("表头数字自定义3")]
		public string IndexNumberDefined3 { get; set; }
		/// <summary>
		/// 表头数字自定义4
		/// </summary>
		[Description("表头数字自定义4")]
		public string IndexNumberDefined4 { get; set; }
		/// <summary>
		/// 表头数字自定义5
		/// </summary>
		[Description("表头数字自定义5")]
		public string IndexNumberDefined5 { get; set; }
		/// <summary>
		/// 表头数字自定义6
		/// </summary>
		[Description("表头数字自定义6")]
		public string IndexNumberDefined6 { get; set; }
		/// <summary>
		/// 表头数字自定义7
		/// </summary>
		[Description("表头数字自定义7")]
		public string IndexNumberDefined7 { get; set; }
		/// <summary>
		/// 表头数字自定义8
		/// </summary>
		[Description("表头数字自定义8")]
		public string IndexNumberDefined8 { get; set; }
		/// <summary>
		/// 表头数字自定义9
		/// </summary>
		[Description("表头数字自定义9")]
		public string IndexNumberDefined9 { get; set; }
		/// <summary>
		/// 表头数字自定义10
		/// </summary>
		[Description("表头数字自定义10")]
		public string IndexNumberDefined10 { get; set; }

		/// <summary>
		/// 表头日期自定义1
		/// </summary>
		[Description("表头日期自定义1")]
		public string IndexDateDefined1 { get; set; }

		/// <summary>
		/// 表头日期自定义2
		/// </summary>
		[Description("表头日期自定义2")]
		public string IndexDateDefined2 { get; set; }

		/// <summary>
		/// 表头日期自定义3
		/// </summary>
		[Description("表头日期自定义3")]
		public string IndexDateDefined3 { get; set; }
	}
}
