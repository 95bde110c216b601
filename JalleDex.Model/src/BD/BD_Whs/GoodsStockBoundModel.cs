/*
 * Maps PD_GoodsStock_Bound, holding upper and lower quantity limits for a GoodsID in a WhsID;
 * nothing here checks LowerBound against UpperBound.
 */
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_GoodsStock_Bound")]
    public class GoodsStockBoundModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BoundID { get; set; }

        public long GoodsID { get; set; }

        public int WhsID { get; set; }

        public decimal UpperBound { get; set; }

        public decimal LowerBound { get; set; }
    }
}
