using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 财务科目 (BD_Finance)
    /// </summary>
    [SugarTable("BD_Finance")]
    public class FinanceModel
    {
        /// <summary>
        /// FinanceID is the identity key, assigned on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int FinanceID { get; set; }
        public string FinanceNO { get; set; }
        public string FinanceName { get; set; }
        public string Path { get; set; }
        public int Stt { get; set; }
        public string SysRow { get; set; }
        /// <summary>
        /// Lvl is a string here, unlike the int Lvl in the other models shown.
        /// </summary>
        public string Lvl { get; set; }
    }
}
