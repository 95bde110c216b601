using System;
using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 价格跟踪 (BD_PriceTrail)
    /// </summary>
    [SugarTable("BD_PriceTrail")]
    public class PriceTrailModel
    {
        /// <summary>
        /// Every column except ID is nullable, so a row may hold only purchase values or only sale
        /// values.
        /// </summary>
        public int? BtypeID { get; set; }
        public long? GoodsID { get; set; }
        public int? UnitID { get; set; }
        public decimal? PchPrice { get; set; }
        public decimal? SellPrice { get; set; }
        /// <summary>
        /// PchDis and SellDis are strings, not decimals.
        /// </summary>
        public string PchDis { get; set; }
        public string SellDis { get; set; }
        public DateTime? PchDate { get; set; }
        public DateTime? SellDate { get; set; }
        public decimal? PchTaxRate { get; set; }
        public decimal? SellTaxRate { get; set; }
        /// <summary>
        /// ID is the identity key, assigned by the database on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
    }
}
