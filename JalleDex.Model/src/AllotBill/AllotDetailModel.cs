using System;
using System.Collections.Generic;
using JalleDex.Model.SS;
using SqlSugar;

namespace JalleDex.Model.AllotBill
{
    /// <summary>
    /// 调拨单明细 (PD_AllotDetail)
    /// </summary>
    [SugarTable("PD_AllotDetail")]
    public class AllotDetailModel
    {
        /// <summary>
        /// GoodsNo and every property ending in Code are ignored by SqlSugar. Only the matching ID
        /// columns are stored.
        /// </summary>
        public DateTime? BillDate { get; set; }
        public int? ReqDID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string GoodsNo { get; set; }
        public long? GoodsID { get; set; }
        public int? Ppt1ID { get; set; }
        public int? Ppt2ID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string InWhsCode { get; set; }
        public int? InWhsID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string OutWhsCode { get; set; }
        public int? OutWhsID { get; set; }
        public int? InWhsPtID { get; set; }
        public int? OutWhsPtID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string InWhsPtCode { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string OutWhsPtCode { get; set; }
        public int? UnitID { get; set; }
        /// <summary>
        /// Convfactor and VerifyQty are non-nullable, so they are stored as 0 when not set.
        /// </summary>
        public decimal Convfactor { get; set; }
        public decimal? CostPrice { get; set; }
        public decimal? Qty { get; set; }
        public decimal? BSQty { get; set; }
        public decimal? DeputyUnitQty { get; set; }
        public decimal? InspectQty { get; set; }
        /// <summary>
        /// ProductDate and EndDate are strings, so mapping performs no date check on them.
        /// </summary>
        public string ProductDate { get; set; }
        public string EndDate { get; set; }
        public string BatchNumber { get; set; }
        public string BarCode { get; set; }
        public decimal? GoodsCostTotal { get; set; }
        public decimal? AllotPrice { get; set; }
        public decimal? AllotTotal { get; set; }
        public string Remark { get; set; }
        public int InPutPrice { get; set; }
        public decimal VerifyQty { get; set; }
        public bool IsSelectBatch { get; set; }
        /// <summary>
        /// AllotSerial is not mapped. Serial rows have to be saved separately to PD_AllotSerial.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<AllotSerialModel> AllotSerial { get; set; }
        /// <summary>
        /// DID is the identity key and is set by the database on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long DID { get; set; }
        public long BillNo { get; set; }
        [SugarColumn(IsIgnore = true)]
        public BillDetailDefinedModel DetailDefined { get; set; }
    }
}
