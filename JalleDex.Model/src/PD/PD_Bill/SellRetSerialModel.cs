using SqlSugar;

namespace JalleDex.Model.PD.PD_Bill
{
    /// <summary>
    /// One serial number on a return line, linked through BillDID to that line's DID.
    /// </summary>
    [SugarTable("PD_SellRetSerial")]
    public class SellRetSerialModel
    {
        /// <summary>
        /// 明细ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
        /// <summary>
        /// SN码
        /// </summary>
		public string Serial { get; set; }
        /// <summary>
        /// 单据明细ID
        /// </summary>
		public long BillDID { get; set; }

        /// <summary>
        /// 单据SN成本价
        /// </summary>
        public decimal? CostPrice { get; set; }

        /// <summary>
        /// 备注信息
        /// </summary>
        public string Remark { get; set; }
    }
}
