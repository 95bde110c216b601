using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品条码 (BD_Goods_BarCode)
    /// </summary>
    [SugarTable("BD_Goods_BarCode")]
    public class GoodsBarCodeModel
    {
        /// <summary>
        /// Nullable identity key. A new row holds null, and the database assigns the value on
        /// insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long? BarCodeID { get; set; }
        public long? GoodsID { get; set; }
        public string CompanyID { get; set; }
        public int? BaseUnitID { get; set; }
        public string GoodsBarCode { get; set; }
        /// <summary>
        /// UnitLength, UnitWidth and UnitHeight are what GoodsModel.IsCalculateCube needs set on
        /// the barcode.
        /// </summary>
        public decimal? UnitLength { get; set; }
        public decimal? UnitWidth { get; set; }
        public decimal? UnitHeight { get; set; }
        public bool? IsDefault { get; set; }
        public string Wldh { get; set; }
        public decimal? Point { get; set; }
        public decimal? Point2 { get; set; }
        public decimal? Point3 { get; set; }
        public decimal? Point4 { get; set; }
        public decimal? Point5 { get; set; }
        public decimal? Point6 { get; set; }
        public decimal? Volume { get; set; }
        public decimal? Weight { get; set; }
        public decimal? GoodsWeight { get; set; }
    }
}
