/*
 * Maps PD_GoodsStock_Detail rows, each recording a quantity and cost price for a goods at a
 * warehouse position (WhsPtID), with Ppt1ID, Ppt2ID and batch data. The batch, production and
 * expiry values are plain strings, so no date format is enforced at this level.
 */
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_GoodsStock_Detail")]
    public class GoodsStockDetailModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DetailID { get; set; }

        /// <summary>
        /// Same long type as the GoodsStockModel identity key StockID.
        /// </summary>
        public long StockID { get; set; }

        public int WhsPtID { get; set; }

        public long GoodsID { get; set; }

        public int Ppt1ID { get; set; }

        public int Ppt2ID { get; set; }

        public decimal Qty { get; set; }

        public decimal CostPrice { get; set; }
        /// <summary>
        /// 批次号
        /// </summary>
        public string BatchNumber { get; set; }
        /// <summary>
        /// 生产日期
        /// </summary>
        public string ProductDate { get; set; }
        /// <summary>
        /// 到期日期
        /// </summary>
        public string EndDate { get; set; }
    }
}
