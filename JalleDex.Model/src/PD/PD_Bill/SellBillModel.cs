using JalleDex.Model.SS;
using SqlSugar;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PD_Bill
{
    /// <summary>
    /// Sales bill header; the ignored Code properties and the child lists travel with the API
    /// payload but are never written to PD_SellBill.
    /// </summary>
    [SugarTable("PD_SellBill")]
    public class SellBillModel
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }
        /// <summary>
        /// 单据号
        /// </summary>
		public string BillCode { get; set; }
        /// <summary>
        /// 开单日期
        /// </summary>
		public DateTime? BillDate { get; set; }
        /// <summary>
        /// 送货日期
        /// </summary>
		public DateTime DlvDate { get; set; }
        /// <summary>
        /// 往来单位ID
        /// </summary>
		public int? BTypeID { get; set; }

        /// <summary>
        /// 往来单位代码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string BTypeCode { get; set; }
        /// <summary>
        /// 部门ID
        /// </summary>
		public int? DeptID { get; set; }

        /// <summary>
        /// 部门代码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string DeptCode { get; set; }

        /// <summary>
        /// 职员ID
        /// </summary>
		public int? ElyID { get; set; }

        /// <summary>
        /// 职员代码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }

        /// <summary>
        /// 仓库ID
        /// </summary>
		public int? WhsID { get; set; }

        /// <summary>
        /// 仓库代码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }

        /// <summary>
        /// 物流供应商ID
        /// </summary>
		public int? LogistBTypeID { get; set; }

        /// <summary>
        /// 物流供应商
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string LogistBTypeCode { get; set; }
        /// <summary>
        /// 物流单号
        /// </summary>
		public string LogistBillNo { get; set; }
        /// <summary>
        /// 运费单价
        /// </summary>
		public decimal? Freight { get; set; }
        /// <summary>
        /// 运费总计
        /// </summary>
		public decimal? FreightTotal { get; set; }
        /// <summary>
        /// 支付账户ID
        /// </summary>
		public int? FreightFinanceID { get; set; }

        /// <summary>
        /// 运费支付账户CODE
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string FreightFinanceCode { get; set; }
        /// <summary>
        /// 运费支付类型
        /// </summary>
		public bool? FreightType { get; set; }
        /// <summary>
        /// 数量合计
        /// </summary>
		public decimal? BillQty { get; set; }
        /// <summary>
        /// 金额合计
        /// </summary>
		public decimal? BTDTotal { get; set; }
        /// <summary>
        /// 价税合计
        /// </summary>
		public decimal? Total { get; set; }
        /// <summary>
        /// 优惠金额
        /// </summary>
		public decimal? Privilege { get; set; }
        /// <summary>
        /// 往来单位应收欠款
        /// </summary>
		public decimal? PayRecTotal { get; set; }
        /// <summary>
        /// 支付账户ID
        /// </summary>
		public int? FinanceID { get; set; }

        /// <summary>
        /// 支付账户CODE
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string FinanceCode { get; set; }
        /// <summary>
        /// 是否已结算
        /// </summary>
		public bool? IsAccounts { get; set; }
        /// <summary>
        /// 已收款合计
        /// </summary>
		public decimal? PaidTotal { get; set; }
        /// <summary>
        /// 已支付运费合计
        /// </summary>
		public decimal? FreightPaidTotal { get; set; }
        /// <summary>
        /// 创建人
        /// </summary>
		public int? Creator { get; set; }

        /// <summary>
        /// 创建人编号
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
		public DateTime? CreateTime { get; set; }
        /// <summary>
        /// 过账人
        /// </summary>
		public int? PosElyID { get; set; }
        /// <summary>
        /// 过账时间
        /// </summary>
		public DateTime? PosTime { get; set; }
        /// <summary>
        /// 摘要信息
        /// </summary>
		public string Summary { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
		public string Description { get; set; }
        /// <summary>
        /// 单据状态(0新开立,1已存稿,2已审核,3已过账)
        /// </summary>
		public int? Stt { get; set; }


        /// <summary>
        /// 0正常,1欠单,2转退货
        /// </summary>
        public int? Red { get; set; }
        /// <summary>
        /// 结算标识
        /// </summary>
        public int? StlTag { get; set; }
        /// <summary>
        /// 物流结算标识
        /// </summary>
        public int? FreightStlTag { get; set; }
        /// <summary>
        /// 是否云起草
        /// </summary>
		public bool? IsDraft { get; set; }
        /// <summary>
        /// 0:原始单据,1:志翔OS转入
        /// </summary>
		public int? IsOS { get; set; }
        /// <summary>
        /// 开票方式
        /// </summary>
		public int? InvoiceMode { get; set; }
        /// <summary>
        /// 开票金额
        /// </summary>
		public decimal? InvoiceTotal { get; set; }
        /// <summary>
        /// 审核状态
        /// </summary>
		public int? AuditStatus { get; set; }

        /// <summary>
        /// 审核人Id
        /// </summary>
		public int? VerifyElyID { get; set; }
        /// <summary>
        /// 审核日期
        /// </summary>
		public string VerifyDate { get; set; }

        /// <summary>
        /// 是否开票标识符
        /// </summary>
		public bool? IsInvoice { get; set; }

        /// <summary>
        /// 会员卡ID
        /// </summary>
		public int? VipCardID { get; set; }

        /// <summary>
        /// 实抵金额
        /// </summary>
		public decimal? DeductionCent { get; set; }

        /// <summary>
        /// 是否抵扣
        /// </summary>
		public bool? IsDeduction { get; set; }

        /// <summary>
        /// 兑换积分
        /// </summary>
		public decimal? ExchangeCent { get; set; }

        /// <summary>
        /// 往来单位欠款
        /// </summary>
		public decimal? BeforeARTotal { get; set; }

        /// <summary>
        /// 自定义参数
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public BillIndexDefinedModel IndexDefined { get; set; }


        /// <summary>
        /// 销售订单子表 集合
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<SellDetailModel> sellDetail { get; set; }

        /// <summary>
        /// 附件集合
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<AttachmentModel> Attachments { get; set; }
    }
}
