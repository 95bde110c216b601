/*
 * Maps rows of BD_Goods_CustomVal through SqlSugar, holding five free-text values against an int
 * BaseID.
 */
using SqlSugar;

namespace JalleDex.Model.BD.BD_Good
{
    [SugarTable("BD_Goods_CustomVal")]
    public class GoodsCustomValModel
    {
        /// <summary>
        /// Identity key that the database generates on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int CustValID { get; set; }
        public int BaseID { get; set; }
        public string CustVal1 { get; set; }

        public string CustVal2 { get; set; }

        public string CustVal3 { get; set; }

        public string CustVal4 { get; set; }

        public string CustVal5 { get; set; }

    }
}
