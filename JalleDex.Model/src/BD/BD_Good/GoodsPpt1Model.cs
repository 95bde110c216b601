using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品属性1 (BD_Goods_Ppt1)
    /// </summary>
    [SugarTable("BD_Goods_Ppt1")]
    public class GoodsPpt1Model
    {
        /// <summary>
        /// Int identity key. GoodsPptGroupModel.Ppt1ID and GoodsSerialModel.Ppt1ID carry values of
        /// this type.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Ppt1ID { get; set; }
        public string PptNO { get; set; }
        public string Value { get; set; }
    }
}
