using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 操作员 (BD_Operator)
    /// </summary>
    [SugarTable("BD_Operator")]
    public class OperatorModel
    {
        /// <summary>
        /// ElyID is the key but not an identity, so it must be set before insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)]
        public int ElyID { get; set; }
    }
}
