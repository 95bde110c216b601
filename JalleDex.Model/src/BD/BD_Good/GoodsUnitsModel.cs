using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    /// <summary>
    /// 计量单位 (BD_Goods_Units)
    /// </summary>
    [SugarTable("BD_Goods_Units")]
    public class GoodsUnitsModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int UnitID { get; set; }
        /// <summary>
        /// CvtRate is non-nullable, so an unset rate is stored as 0.
        /// </summary>
        public decimal CvtRate { get; set; }
        public string Unit { get; set; }
    }
}
