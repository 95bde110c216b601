using System;
using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 往来单位 (BD_Btype)
    /// </summary>
    [SugarTable("BD_Btype")]
    public class BtypeModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int BTypeID { get; set; }
        /// <summary>
        /// These three cycle settings are nullable. BillUtils reads them through Convert.ToInt32,
        /// which turns null into 0.
        /// </summary>
        public int? PaidCircle { get; set; }
        public int? StatementPeriod { get; set; }
        public int? PaidDeadline { get; set; }
        public string BTypeCode { get; set; }
        public string BTypeName { get; set; }
        public int? BtypeTypeID { get; set; }
        /// <summary>
        /// AreaCode, ElyCode, BtypeTypeCode and CustomVal are ignored by SqlSugar. Only AreaID,
        /// ElyID and BtypeTypeID are stored.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string AreaCode { get; set; }
        public int AreaID { get; set; }
        public int? PriceLvl { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }
        public int ElyID { get; set; }
        public string BtypeAbbName { get; set; }
        public string Spell { get; set; }
        public string LinkMan { get; set; }
        public string Tel { get; set; }
        public string MTel { get; set; }
        public string Email { get; set; }
        public string Adress { get; set; }
        public string Bank { get; set; }
        public string BankAcntNo { get; set; }
        public string TaxNo { get; set; }
        public string Remark { get; set; }
        public bool? Stt { get; set; }
        public int? PriceTrack { get; set; }
        /// <summary>
        /// CreateDate is required, while UpdateDate may be null.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        [SugarColumn(IsIgnore = true)]
        public Btype_CustomValModel CustomVal { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string BtypeTypeCode { get; set; }
        public string Boss { get; set; }
    }
}
