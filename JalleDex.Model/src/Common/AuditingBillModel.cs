using System.Collections.Generic;

namespace JalleDex.Model.Common
{
    /// <summary>
    /// Row of PD_AuditingBill: one approval record for a bill, identified by BillNo together with
    /// BillTypeID. ID is an identity key. AuditingLevels is stored as a string.
    /// </summary>
    [SqlSugar.SugarTable("PD_AuditingBill")]
    public class AuditingBillModel
    {
        /// <summary>
        /// 标识ID
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ID { get; set; }
        /// <summary>
        /// 单据号
        /// </summary>
        public long BillNo { get; set; }
        /// <summary>
        /// 单据类型
        /// </summary>
        public int BillTypeID { get; set; }
        /// <summary>
        /// 审核设置号
        /// </summary>
        public int AuditSetID { get; set; }
        /// <summary>
        /// 审核流程
        /// </summary>
        public string AuditingLevels { get; set; }
        /// <summary>
        /// 审核动作
        /// </summary>
        public int IfAudit { get; set; }
        /// <summary>
        /// 签核人员
        /// </summary>
        public int SignElyID { get; set; }
        /// <summary>
        /// 签核状态
        /// </summary>
        public int SignStatus { get; set; }
        /// <summary>
        /// 专门审核人
        /// </summary>


        public int SpecElyID { get; set; }

    }

    /// <summary>
    /// Not mapped to a table, since it has no SugarTable attribute. It carries the totals and
    /// trading unit of a bill being checked.
    /// </summary>
    public class BillAuditCheck
    {
        public decimal Total { get; set; }
        public decimal? PayRecTotal { get; set; }
        /// <summary>
        /// 客户
        /// </summary>
        public int BTypeID { get; set; }
        /// <summary>
        /// This is a field, not a property, and it starts as an empty list so callers can add to it
        /// without a null check.
        /// </summary>
        public List<BillAuditCheckDetail> listCheckDetail = new List<BillAuditCheckDetail>();



    }
}
