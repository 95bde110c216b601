using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品单位价格 (BD_Goods_Price)
    /// </summary>
    [SugarTable("BD_Goods_Price")]
    public class GoodsPriceModel
    {
        /// <summary>
        /// The primary key is the pair GoodsID and UnitID. Each goods therefore has at most one
        /// price row per unit.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)]
        public long? GoodsID { get; set; }
        [SugarColumn(IsPrimaryKey = true)]
        public int? UnitID { get; set; }
        public string Unit { get; set; }
        public decimal? Convfactor { get; set; }
        public string BarCode { get; set; }
        public decimal? Price1 { get; set; }
        public decimal? Price2 { get; set; }
        public decimal? Price3 { get; set; }
        public decimal? Price4 { get; set; }
        public decimal? Price5 { get; set; }
        public decimal? Price6 { get; set; }
        public decimal? Price7 { get; set; }
        public decimal? Price8 { get; set; }
        public decimal? Price9 { get; set; }
        public decimal? Price10 { get; set; }
        public decimal? Price11 { get; set; }
        public decimal? Price12 { get; set; }
        public decimal? Price13 { get; set; }
        public decimal? Price14 { get; set; }
        public decimal? Price15 { get; set; }
        public decimal? Price16 { get; set; }
        public decimal? Price17 { get; set; }
        public decimal? Price18 { get; set; }
        public decimal? Price19 { get; set; }
        public decimal? Price20 { get; set; }
        public bool? Stt { get; set; }
        /// <summary>
        /// The three default-unit flags are nullable ints, not bools, unlike Stt.
        /// </summary>
        public int? IsBuyDefaultUnit { get; set; }
        public int? IsSaleDefaultUnit { get; set; }
        public int? IsStockDefaultUnit { get; set; }
        public decimal? Price_Rtl { get; set; }
        public int? IsCapital { get; set; }
        /// <summary>
        /// GoodsPriceID is an identity column but not part of the key. The database fills it on
        /// insert, so its value is not used to match rows on update.
        /// </summary>
        [SugarColumn(IsIdentity = true)]
        public int GoodsPriceID { get; set; }
    }
}
