using System;
using System.Collections.Generic;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品 (BD_Goods)
    /// </summary>
    [SugarTable("BD_Goods")]
    public class GoodsModel
    {
        /// <summary>
        /// Nullable identity key. It is null on a new goods row until the database assigns it on
        /// insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long? GoodsID { get; set; }
        public string GoodsNo { get; set; }
        public string GoodsName { get; set; }
        public int? PptGroupID { get; set; }
        public DateTime? UpdateDate { get; set; }
        public long? GoodsTypeID { get; set; }
        public long? Graph1 { get; set; }
        public long? Graph2 { get; set; }
        public long? Graph3 { get; set; }
        public long? Graph4 { get; set; }
        public long? Graph5 { get; set; }
        public bool? IsSerial { get; set; }
        public int? CostMethod { get; set; }
        /// <summary>
        /// GoodGraph, GoodsPrice, GoodCustom and GoodsTypeCode are IsIgnore. Saving this row leaves
        /// them unsaved, and a query leaves them unfilled.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<GoodsGraphModel> GoodGraph { get; set; }
        /// <summary>
        /// CreateDate, IsUpload and ElyID are non-nullable. An unset CreateDate is stored as
        /// DateTime.MinValue, and an unset int is stored as 0.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public bool? Stt { get; set; }
        public bool? Del { get; set; }
        public int? UpdateTag { get; set; }
        public int IsUpload { get; set; }
        public decimal? UPriceType { get; set; }
        public string PIC { get; set; }
        public string Brand { get; set; }
        public bool? IsOS { get; set; }
        public decimal? KG { get; set; }
        public int ElyID { get; set; }
        public int? UpdateOprId { get; set; }
        public int? DateType { get; set; }
        public int? ValidDays { get; set; }
        public int? NearbyDays { get; set; }
        public decimal? DefaultTax { get; set; }
        [SugarColumn(IsIgnore = true)]
        public List<GoodsPriceModel> GoodsPrice { get; set; }
        public string DeputyUnit { get; set; }
        [SugarColumn(IsIgnore = true)]
        public GoodsCustomValModel GoodCustom { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string GoodsTypeCode { get; set; }
        public string GoodsAbbName { get; set; }
        public string Spell { get; set; }
        public string Spec { get; set; }
        public string Model { get; set; }
        public string Place { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// 备用字段1
        /// </summary>
        public string Bakd1 { get; set; }
        /// <summary>
        /// 是否计算体积（条码须有长宽高）
        /// </summary>
        public bool? IsCalculateCube { get; set; }
        /// <summary>
        /// 是否允许修改价格
        /// </summary>
        public bool? AllowChangePrice { get; set; }
    }
}
