/*
 * Maps PD_BillAuditStep, the stored state of one audit step: its AuditingID, StepID, level and
 * type, AuditElyID, reason, Status and Explain. It also has a nullable AuditDate that stays null
 * until set.
 */
using System;
using SqlSugar;

namespace JalleDex.Model.Common
{
    [SugarTable("PD_BillAuditStep")]
    public class BillAuditStepModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ID { get; set; }
        public int AuditingID { get; set; }
        public int StepID { get; set; }
        public string SetpName { get; set; }
        public int Type { get; set; }
        public int Level { get; set; }
        public int AuditType { get; set; }
        public int AuditElyID { get; set; }
        public string StepReason { get; set; }
        public DateTime? AuditDate { get; set; }
        public int Status { get; set; }
        public string Explain { get; set; }
    }
}
