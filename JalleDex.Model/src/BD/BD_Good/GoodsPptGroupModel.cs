using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品属性组 (BD_Goods_PptGroup)
    /// </summary>
    [SugarTable("BD_Goods_PptGroup")]
    public class GoodsPptGroupModel
    {
        /// <summary>
        /// Each row pairs an optional Ppt1ID with an optional Ppt2ID. GoodsModel.PptGroupID holds
        /// this key.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int PptGroupID { get; set; }
        public int? Ppt1ID { get; set; }
        public int? Ppt2ID { get; set; }
    }
}
