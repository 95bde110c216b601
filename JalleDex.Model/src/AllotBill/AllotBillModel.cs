using System;
using System.Collections.Generic;
using JalleDex.Model.SS;
using SqlSugar;

namespace JalleDex.Model.AllotBill
{
    /// <summary>
    /// 调拨单 (PD_AllotBill)
    /// </summary>
    [SugarTable("PD_AllotBill")]
    public class AllotBillModel
    {
        /// <summary>
        /// Properties without IsIgnore map to PD_AllotBill columns. The IsIgnore ones, the codes,
        /// AllotDetail and IndexDefined, live in memory only and are never read from or written to
        /// the table.
        /// </summary>
        public int DeptID { get; set; }
        public int ElyID { get; set; }
        public int Creator { get; set; }
        public int PosElyID { get; set; }
        public int? OutWhsID { get; set; }
        public int? InWhsID { get; set; }
        public int BillTypeID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string DeptCode { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }
        public int InspectTag { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime PosTime { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public int Red { get; set; }
        public bool IsDraft { get; set; }
        public int AuditStatus { get; set; }
        public int VerifyElyID { get; set; }
        public string VerifyDate { get; set; }
        /// <summary>
        /// SqlSugar skips AllotDetail, so saving the header does not save the detail rows.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<AllotDetailModel> AllotDetail { get; set; }
        public DateTime? BillDate { get; set; }
        public string BillCode { get; set; }
        public decimal? BillQty { get; set; }
        public decimal? Total { get; set; }
        /// <summary>
        /// BillNo is the identity key. The database assigns it on insert, so it is not supplied
        /// beforehand.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }
        [SugarColumn(IsIgnore = true)]
        public BillIndexDefinedModel IndexDefined { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string OutWhsCode { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string InWhsCode { get; set; }
    }
}
