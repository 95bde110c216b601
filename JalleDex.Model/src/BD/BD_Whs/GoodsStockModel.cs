/*
 * Maps PD_GoodsStock, holding a quantity, an untaxed unit price and an untaxed amount for a
 * GoodsID in a WhsID. All three decimals are non-nullable and default to 0 when unset.
 */
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_GoodsStock")]
    public class GoodsStockModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long StockID { get; set; }

        public int WhsID { get; set; }

        public long GoodsID { get; set; }

        public decimal Qty { get; set; }

        /// <summary>
        /// 未含税单价
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// 未含税金额
        /// </summary>
        public decimal Total { get; set; }
    }
}
