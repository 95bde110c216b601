/*
 * Defines in-memory audit step shapes: each BillAuditStep holds the step fields plus SetDID and a
 * list of BillAuditEly entries.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Model.Common
{
    public class BillAuditStep
    {
        public int SetDID { get; set; }
        public int ID { get; set; }
        public int AuditingID { get; set; }
        public int StepID { get; set; }
        public string SetpName { get; set; }
        public int Type { get; set; }
        public int Level { get; set; }
        public string StepReason { get; set; }
        public int Status { get; set; }
        public int AuditType { get; set; }
        public List<BillAuditEly> listEly = new List<BillAuditEly>();
    }
    public class BillAuditEly
    {
        /// <summary>
        /// Typed as object, so value types are boxed and readers must convert the value back
        /// themselves.
        /// </summary>
        public object ElyID { get; set; }

    }
}
