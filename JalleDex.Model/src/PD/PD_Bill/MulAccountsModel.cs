using SqlSugar;

namespace JalleDex.Model.PD.PD_Bill
{
    /// <summary>
    /// One payment part of a bill; several rows for the same BillTypeID and BillNo split the bill
    /// across accounts.
    /// </summary>
    [SugarTable("PD_MulAccounts")]
    public class MulAccountsModel
    {
        /// <summary>
        /// 自增键
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ID { get; set; }
        /// <summary>
        /// 支付方式ID
        /// </summary>
		public int BillTypeID { get; set; }
        /// <summary>
        /// 单据编号
        /// </summary>
		public long BillNo { get; set; }
        /// <summary>
        /// 支付账户ID
        /// </summary>
		public int? FinanceID { get; set; }

        /// <summary>
        /// 支付账户Code
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string FinanceCode { get; set; }

        /// <summary>
        /// 支付金额
        /// </summary>
		public decimal? Total { get; set; }
    }
}
