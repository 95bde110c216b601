namespace JalleDex.Model.PD.PD_Bill
{
    /// <summary>
    /// Row of the PD_SellSerial table: one serial number recorded against a bill detail line, with
    /// its cost price. ID is database-generated, so leave it unset on insert.
    /// </summary>
    [SqlSugar.SugarTable("PD_SellSerial")]
    public class SellSerialModel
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
       /// Remark has no SugarColumn attribute, so it maps to a same-named column like the other
       /// plain properties.
       /// </summary>
       public string Remark { get; set; }

    }
}
