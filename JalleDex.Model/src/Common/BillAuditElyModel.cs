/*
 * Maps PD_BillAuditEly, linking an AuditStepID to an ElyID under a database-generated ID.
 */
using SqlSugar;

namespace JalleDex.Model.Common
{
    [SugarTable("PD_BillAuditEly")]
    public class BillAuditElyModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ID { get; set; }
        public int AuditStepID { get; set; }
        public int ElyID { get; set; }
    }
}
