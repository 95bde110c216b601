/*
 * Carries one bill's audit setup in memory: the bill identity, audit flags and levels, and a list
 * of BillAuditStep entries.
 */
using System.Collections.Generic;

namespace JalleDex.Model.Common
{
    public class AuditingBill
    {
        public int ID { get; set; }
        public long BillNo { get; set; }
        public int BillTypeID { get; set; }
        public int IfAudit { get; set; }
        public string AuditingLevels { get; set; }
        public int SignElyID { get; set; }
        public int SpecElyID { get; set; }
        public int SignStatus { get; set; }
        public int AuditSetID { get; set; }

        /// <summary>
        /// Public field initialized to an empty list, so a new instance never starts with null
        /// here.
        /// </summary>
        public List<BillAuditStep> listStep = new List<BillAuditStep>();
    }
}
