using System;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 商品序列号 (BD_Goods_Serial)
    /// </summary>
    [SugarTable("BD_Goods_Serial")]
    public class GoodsSerialModel
    {
        public long? GoodsID { get; set; }
        public int WhsID { get; set; }
        public int WhsPtID { get; set; }
        public int? Ppt1ID { get; set; }
        public int? Ppt2ID { get; set; }
        /// <summary>
        /// Flag takes SerialFlagEnum values, with In being 1.
        /// </summary>
        public int Flag { get; set; }
        public string Serial { get; set; }
        public decimal? CostPrice { get; set; }
        public string Remark { get; set; }
        public DateTime? InTime { get; set; }
        public int? InBTypeID { get; set; }
        public DateTime? OutTime { get; set; }
        public int? OutBTypeID { get; set; }
        public string BatchNumber { get; set; }
        /// <summary>
        /// ProductDate and EndDate are strings, while InTime and OutTime are DateTime.
        /// </summary>
        public string ProductDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// ID is the only key, so nothing here prevents the same Serial from appearing in several
        /// rows.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
    }
}
