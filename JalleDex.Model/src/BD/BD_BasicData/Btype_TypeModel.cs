using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 往来单位分类 (BD_Btype_Type)
    /// </summary>
    [SugarTable("BD_Btype_Type")]
    public class Btype_TypeModel
    {
        public string TypeCode { get; set; }
        /// <summary>
        /// BtypeTypeID is the identity key. ParID is nullable, so a category may have no parent ID.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int BtypeTypeID { get; set; }
        public string TypeName { get; set; }
        public int? ParID { get; set; }
        public int Lvl { get; set; }
        public string Path { get; set; }
        public int SonNum { get; set; }
        public bool Stt { get; set; }
    }
}
