using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品分类 (BD_Goods_Type)
    /// </summary>
    [SugarTable("BD_Goods_Type")]
    public class GoodsTypeModel
    {
        /// <summary>
        /// GoodsTypeID is a long, but ParID, which refers to the parent type, is a nullable int.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long GoodsTypeID { get; set; }
        public string TypeCode { get; set; }
        public int? ParID { get; set; }
        public string Path { get; set; }
        public int SonNum { get; set; }
        public bool Stt { get; set; }
        public string TypeName { get; set; }
        public int Lvl { get; set; }
    }
}
