using JalleDex.Model.SS;

namespace JalleDex.Model.PD.PayBill
{
    /// <summary>
    /// Detail row of MF_FeeRecDetail, tied to its header by BillNo. DID is an identity key.
    /// FinanceCode and DetailDefined are not mapped. Total is nullable.
    /// </summary>
    [SqlSugar.SugarTable("MF_FeeRecDetail")]
    public class FeeRecDetailModel
    {
        /// <summary>
        /// 明细ID
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }
        /// <summary>
        /// 单据号
        /// </summary>
        public long BillNo { get; set; }
        /// <summary>
        /// 科目
        /// </summary>
        public int? FinanceID { get; set; }
        /// <summary>
        /// 科目编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string FinanceCode { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public decimal? Total { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 明细自定义栏目
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public BillDetailDefinedModel DetailDefined { get; set; }

    }
}
