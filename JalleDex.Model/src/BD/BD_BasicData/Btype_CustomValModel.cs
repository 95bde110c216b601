using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 往来单位自定义项 (BD_Btype_CustomVal)
    /// </summary>
    [SugarTable("BD_Btype_CustomVal")]
    public class Btype_CustomValModel
    {
        /// <summary>
        /// CustValID is a nullable identity key. The database assigns it on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int? CustValID { get; set; }
        public string CustVal1 { get; set; }
        public string CustVal2 { get; set; }
        public string CustVal3 { get; set; }
        public string CustVal4 { get; set; }
        public string CustVal5 { get; set; }
        /// <summary>
        /// BaseID is an ordinary non-nullable column and defaults to 0.
        /// </summary>
        public int BaseID { get; set; }
    }
}
