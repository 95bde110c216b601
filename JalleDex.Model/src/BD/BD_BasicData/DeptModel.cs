using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 部门 (BD_Dept)
    /// </summary>
    [SugarTable("BD_Dept")]
    public class DeptModel
    {
        public string DeptCode { get; set; }
        public string DeptName { get; set; }
        /// <summary>
        /// DeptID is the identity key, assigned on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int DeptID { get; set; }
        public string DeptAbbName { get; set; }
        public string Spell { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// ParID is nullable. Stt is a non-nullable int and defaults to 0.
        /// </summary>
        public int? ParID { get; set; }
        public int Stt { get; set; }
        public string Remark { get; set; }
    }
}
