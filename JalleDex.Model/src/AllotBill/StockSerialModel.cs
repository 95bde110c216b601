using SqlSugar;

namespace JalleDex.Model.AllotBill
{
    /// <summary>
    /// 库存盘点序列号 (PD_StockSerial)
    /// </summary>
    [SugarTable("PD_StockSerial")]
    public class StockSerialModel
    {
        public string Serial { get; set; }
        public decimal? CostPrice { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// ID is the identity key, so the database sets it and callers do not supply it on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
        public int BillTypeID { get; set; }
        public long BillDID { get; set; }
    }
}
