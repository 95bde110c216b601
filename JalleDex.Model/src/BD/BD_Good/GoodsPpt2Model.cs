using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品属性2 (BD_Goods_Ppt2)
    /// </summary>
    [SugarTable("BD_Goods_Ppt2")]
    public class GoodsPpt2Model
    {
        /// <summary>
        /// Int identity key. GoodsPptGroupModel.Ppt2ID and GoodsSerialModel.Ppt2ID carry values of
        /// this type.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Ppt2ID { get; set; }
        public string PptNO { get; set; }
        public string Value { get; set; }
    }
}
