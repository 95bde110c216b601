using System;
using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 职员 (BD_Employee)
    /// </summary>
    [SugarTable("BD_Employee")]
    public class EmployeeModel
    {
        /// <summary>
        /// ElyID is the identity key and is assigned by the database on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ElyID { get; set; }
        public string ElyCode { get; set; }
        public int DeptId { get; set; }
        /// <summary>
        /// DraftWhsID and EntryDate are nullable. The non-nullable ints DeptId and Stt default to 0
        /// when unset.
        /// </summary>
        public int? DraftWhsID { get; set; }
        public string ElyName { get; set; }
        public string Spell { get; set; }
        public string Tel { get; set; }
        public string MTel { get; set; }
        public string Email { get; set; }
        public string QQ { get; set; }
        public DateTime? EntryDate { get; set; }
        public int Stt { get; set; }
        public string Remark { get; set; }
    }
}
