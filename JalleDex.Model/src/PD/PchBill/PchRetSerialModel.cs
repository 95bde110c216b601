namespace JalleDex.Model.PD.PchBill
{
    /// <summary>
    /// Row of PD_PchRetSerial: one serial number on a return detail line, which BillDID refers to.
    /// ID is database-generated. CostPrice is non-nullable here, unlike on PchSerialModel.
    /// </summary>
    [SqlSugar.SugarTable("PD_PchRetSerial")]
    public class PchRetSerialModel
    {
        /// <summary>
        /// ID
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long ID { get; set; }
        /// <summary>
        /// 序列号
        /// </summary>
        public string Serial { get; set; }
        /// <summary>
        /// 明细
        /// </summary>
        public long BillDID { get; set; }
        /// <summary>
        /// 成本价
        /// </summary>
        public decimal CostPrice { get; set; }

        /// <summary>
        /// Remark carries no attribute and maps to a same-named column.
        /// </summary>
        public string Remark { get; set; }
    }
}
