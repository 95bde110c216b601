using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 往来应收应付 (BD_ARAP)
    /// </summary>
    [SugarTable("BD_ARAP")]
    public class ARAPModel
    {
        /// <summary>
        /// BTypeID is the key but not an identity, so callers must set it themselves.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)]
        public int BTypeID { get; set; }
        public decimal QmAR { get; set; }
    }
}
