using JalleDex.Model.SS;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PchBill
{
    [SqlSugar.SugarTable("PD_PchBill")]
    public class PchBillModel
    {
        /// <summary>
        /// 单据号
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }
        /// <summary>
        /// 进货单单号
        /// </summary>
        public string BillCode { get; set; }
        /// <summary>
        /// 进货单日期
        /// </summary>
        public DateTime? BillDate { get; set; }
        /// <summary>
        /// 交货日期
        /// </summary>
        public DateTime DlvDate { get; set; }
        /// <summary>
        /// 交易单位
        /// </summary>
        public int? BTypeID { get; set; }
        /// <summary>
        /// 交易单位编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string BTypeCode { get; set; }
        /// <summary>
        /// 部门
        /// </summary>
        public int DeptID { get; set; }
        /// <summary>
        /// 部门编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string DeptCode { get; set; }
        /// <summary>
        /// 经办人
        /// </summary>
        public int ElyID { get; set; }
        /// <summary>
        /// 经办人编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }
        /// <summary>
        /// 入库仓库
        /// </summary>
        public int WhsID { get; set; }
        /// <summary>
        /// 仓库编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public decimal? BillQty { get; set; }
        /// <summary>
        /// 明细合计
        /// </summary>
        public decimal? BTDTotal { get; set; }
        /// <summary>
        /// 合计
        /// </summary>
        public decimal? Total { get; set; }
        /// <summary>
        /// 优惠
        /// </summary>
        public decimal? Privilege { get; set; }
        /// <summary>
        /// 应付金额
        /// </summary>
        public decimal? PayRecTotal { get; set; }
        /// <summary>
        /// 科目
        /// </summary>
        public int? FinanceID { get; set; }
        /// <summary>
        /// 科目编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string FinanceCode { get; set; }
        /// <summary>
        /// 记账
        /// </summary>
        public bool? IsAccounts { get; set; }
        /// <summary>
        /// 已付款
        /// </summary>
        public decimal PaidTotal { get; set; }
        /// <summary>
        /// 制单人
        /// </summary>
        public int Creator { get; set; }
        /// <summary>
        /// 制单人编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }
        /// <summary>
        /// 制单时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 结算成员
        /// </summary>
        public int PosElyID { get; set; }
        /// <summary>
        /// 结算时间
        /// </summary>
        public DateTime PosTime { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Summary { get; set; }
        /// <summary>
        /// 说明
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int Stt { get; set; }
        /// <summary>
        /// 红蓝字
        /// </summary>
        public int Red { get; set; }
        /// <summary>
        /// 结算方式
        /// </summary>
        public int StlTag { get; set; }
        /// <summary>
        /// 草稿
        /// </summary>
        public bool IsDraft { get; set; }
        /// <summary>
        /// 物流单位
        /// </summary>
        public int? LogistBtypeID { get; set; }
        /// <summary>
        /// 物流单位编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string LogistBTypeCode { get; set; }
        /// <summary>
        /// 运费科目
        /// </summary>
        public int FreightFinanceID { get; set; }
        /// <summary>
        /// 运费科目编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string FreightFinanceCode { get; set; }
        /// <summary>
        /// 运费
        /// </summary>
        public decimal? Freight { get; set; }
        /// <summary>
        /// 运费总额
        /// </summary>
        public decimal? FreightTotal { get; set; }
        /// <summary>
        /// 运费支付金额
        /// </summary>
        public decimal? FreightPaidTotal { get; set; }
        /// <summary>
        /// 运费支付方式
        /// </summary>
        public int FreightStlTag { get; set; }
        /// <summary>
        /// 开票方式
        /// </summary>
        public int InvoiceMode { get; set; }
        /// <summary>
        /// 发票金额
        /// </summary>
        public decimal InvoiceTotal { get; set; }
        /// <summary>
        /// 审核状态
        /// </summary>
        public int AuditStatus { get; set; }
        /// <summary>
        /// 验收人
        /// </summary>
        public int VerifyElyID { get; set; }
        /// <summary>
        /// 验收时间
        /// </summary>
        public string VerifyDate { get; set; }
        /// <summary>
        /// 已开票
        /// </summary>
        public bool? IsInvoice { get; set; }
        /// <summary>
        /// 往来余额
        /// </summary>
        public decimal BeforeAPTotal { get; set; }
        /// <summary>
        /// 单据自定义栏目
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public BillIndexDefinedModel IndexDefined { get; set; }
        /// <summary>
        /// 明细
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<PchDetailModel> pchDetail { get; set; }
        /// <summary>
        /// 附件 
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<AttachmentModel> Attachments { get; set; }
    }

}
