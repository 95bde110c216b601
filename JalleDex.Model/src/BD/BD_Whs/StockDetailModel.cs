/*
 * Maps PD_StockDetail, one counted goods line of a stocktake bill, holding StockQty, CheckQty and
 * PLQty side by side with batch data and a cost price. Nothing here computes PLQty from the other
 * two; the model only holds what it is given. SqlSugar ignores the code strings, the custom-field
 * object and the StockSerial list, so each needs its own loading and saving.
 */
using System.Collections.Generic;
using JalleDex.Model.AllotBill;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_StockDetail")]
    public class StockDetailModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }

        /// <summary>
        /// Same name and long type as the StockBillModel key.
        /// </summary>
        public long BillNo { get; set; }
        public string BarCode { get; set; }

        public long? GoodsID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string GoodsNo { get; set; }

        public int? Ppt1ID { get; set; }

        public int? Ppt2ID { get; set; }

        public int WhsID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }

        public int WhsPtID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string WhsPtNO { get; set; }

        /// <summary>
        /// All three quantities are nullable, so any of them may be null, and decimal? arithmetic
        /// with a null operand yields null.
        /// </summary>
        public decimal? StockQty { get; set; }

        public decimal? CheckQty { get; set; }

        public decimal? PLQty { get; set; }

        public string Remark { get; set; }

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
        /// <summary>
        /// 成本价
        /// </summary>
        public decimal? CostPrice { get; set; }
        /// <summary>
        /// 是否为此操作下的商品分配批次号
        /// </summary>
        public bool IsSelectBatch { get; set; }
        [SugarColumn(IsIgnore = true)]
        public Model.SS.BillDetailDefinedModel DetailDefined { get; set; }
        [SugarColumn(IsIgnore = true)]
        public List<StockSerialModel> StockSerial { get; set; }
    }
}
