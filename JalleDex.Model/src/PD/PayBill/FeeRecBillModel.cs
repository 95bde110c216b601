using JalleDex.Model.SS;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PayBill
{
    /// <summary>
    /// Header row of MF_FeeRecBill. BillTypeID tells the two kinds in this one table apart, as its
    /// comment lists, so queries should filter on it. PayRecTotal therefore means payable or
    /// receivable depending on that type. BillNo is an identity key. The lookup codes,
    /// IndexDefined, feeRecDetail and Attachments are IsIgnore. The details link back through
    /// FeeRecDetailModel.BillNo. IsOS is an int flag, not a bool.
    /// </summary>
    [SqlSugar.SugarTable("MF_FeeRecBill")]
    public class FeeRecBillModel
    {
        /// <summary>
        /// 单据号
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }
        /// <summary>
        /// 单据类型 3078:其他应付单 3079：其他应收单
        /// </summary>
        public int BillTypeID { get; set; }
        /// <summary>
        /// 单据标识
        /// </summary>
        public string BillCode { get; set; }
        /// <summary>
        /// 日期
        /// </summary>
        public DateTime BillDate { get; set; }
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
        /// 科目
        /// </summary>
        public int? FinanceID { get; set; }
        /// <summary>
        /// 科目编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string FinanceCode { get; set; }
        /// <summary>
        /// 应付/应收款
        /// </summary>
        public decimal? PayRecTotal { get; set; }
        /// <summary>
        /// 合计
        /// </summary>
        public decimal? Total { get; set; }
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
        /// 单据结算员
        /// </summary>
        public int PosElyID { get; set; }
        /// <summary>
        /// 单据结算时间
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
        /// 期初标记
        /// </summary>
        public int IsOS { get; set; }
        /// <summary>
        /// 审核状态
        /// </summary>
        public int AuditStatus { get; set; }
        /// <summary>
        /// 单据自定义栏目
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public BillIndexDefinedModel IndexDefined { get; set; }
        /// <summary>
        /// 明细
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<FeeRecDetailModel> feeRecDetail { get; set; }
        /// <summary>
        /// 附件 
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<AttachmentModel> Attachments { get; set; }
    }
}
