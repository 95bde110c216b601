using SqlSugar;

namespace JalleDex.Model.AllotBill
{
    /// <summary>
    /// 调拨单序列号 (PD_AllotSerial)
    /// </summary>
    [SugarTable("PD_AllotSerial")]
    public class AllotSerialModel
    {
        /// <summary>
        /// All properties here are mapped columns of PD_AllotSerial.
        /// </summary>
        public int BillTypeID { get; set; }
        public string Serial { get; set; }
        public decimal? CostPrice { get; set; }
        public string Remark { get; set; }
        public decimal? AllotPrice { get; set; }
        /// <summary>
        /// ID is the identity key, assigned by the database on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
        public long BillDID { get; set; }
    }
}
