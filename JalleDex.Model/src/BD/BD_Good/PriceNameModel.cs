using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 价格名称 (BD_PriceName)
    /// </summary>
    [SugarTable("BD_PriceName")]
    public class PriceNameModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int PriceID { get; set; }
        /// <summary>
        /// ColName holds a column name, and PriceName holds the text shown for it.
        /// </summary>
        public string ColName { get; set; }
        public string PriceName { get; set; }
    }
}
