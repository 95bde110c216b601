namespace JalleDex.Model.PD.PayBill
{
    /// <summary>
    /// Row of MF_PayRecList linking a pay/receive bill (PayRecBillNo) to a bill it applies to,
    /// given by BillTypeID and BillNo. Both of those are nullable. Tag uses the values its comment
    /// lists.
    /// </summary>
    [SqlSugar.SugarTable("MF_PayRecList")]
    public class PayRecListModel
    {
        /// <summary>
        /// 收付款单列表ID
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long LID { get; set; }
        /// <summary>
        /// 收付款单号
        /// </summary>
        public long PayRecBillNo { get; set; }
        /// <summary>
        /// 当前被核销单据类型
        /// </summary>
        public int? BillTypeID { get; set; }
        /// <summary>
        /// 被核销单号
        /// </summary>
        public long? BillNo { get; set; }
        /// <summary>
        /// 收付金额
        /// </summary>
        public decimal? PaidTotal { get; set; }
        /// <summary>
        /// 0核销、1结算
        /// </summary>
        public int Tag { get; set; }

    }
}
