/*
 * Holds a bill's working values in memory, with no table mapping: identity, parties, totals, flags
 * and two sets of custom index fields. Most members of BillModel are public fields with
 * initializers, so a new instance starts with concrete defaults, and BillDate takes the local time
 * at construction. Only BTypeID, Total and PayRecTotal are properties. Serializers that read only
 * properties, as System.Text.Json does by default, see just those three.
 */
using JalleDex.Model.Enum;
using System;

namespace JalleDex.Model.Common
{
    public class BillModel
    {
        /// <summary>
        /// 单据号
        /// </summary>
        public long BillNo = 0L;
        /// <summary>
        /// 单据类型
        /// </summary>
        public int BillType = 0;
        /// <summary>
        /// 单据编码
        /// </summary>
        public string BillCode = string.Empty;
        /// <summary>
        /// 单据日期
        /// </summary>
        public DateTime BillDate = DateTime.Now;
        /// <summary>
        /// 业务伙伴
        /// </summary>
        public int BTypeID { get; set; }
        public string BTypeCode = string.Empty;
        /// <summary>
        /// 机构
        /// </summary>
        public int DeptID = 0;
        public string Description = string.Empty;
        /// <summary>
        /// 业务员
        /// </summary>
        public int ElyID = 0;
        public string Summary = string.Empty;
        /// <summary>
        /// A string here, with the numeric id kept in CreatorID, while the entity models store
        /// Creator as an int.
        /// </summary>
        public string Creator = "";
        public int CreatorID = 0;
        public string ElyName = string.Empty;
        /// <summary>
        /// An int starting at 1, while the entity models declare IsDraft as a bool.
        /// </summary>
        public int IsDraft = 1;
        public int AuditStatus = 2;
        public string ElyCode = string.Empty;
        public string DeptCode = string.Empty;
        public string WhsNO = string.Empty;
        /// <summary>
        /// 是否手工成本价
        /// </summary>
        public bool HandCostPrice = false;
        public decimal Discount = 1.0M;
        /// <summary>
        /// 单据金额
        /// </summary>
        public decimal Total { get; set; }
        /// <summary>
        /// 本次核销金额
        /// </summary>
        public decimal? PayRecTotal { get; set; }
        public int IsOS = 0;
        public string MainTable = string.Empty;
        public string DetailTable = string.Empty;
        /// <summary>
        /// All ten numeric custom fields start at -9999.00 rather than zero, so an untouched field
        /// does not read as 0.
        /// </summary>
        public decimal IndexNumberDefined1 = -9999.00M;
        public decimal IndexNumberDefined2 = -9999.00M;
        public decimal IndexNumberDefined3 = -9999.00M;
        public decimal IndexNumberDefined4 = -9999.00M;
        public decimal IndexNumberDefined5 = -9999.00M;
        public decimal IndexNumberDefined6 = -9999.00M;
        public decimal IndexNumberDefined7 = -9999.00M;
        public decimal IndexNumberDefined8 = -9999.00M;
        public decimal IndexNumberDefined9 = -9999.00M;
        public decimal IndexNumberDefined10 = -9999.00M;

        public int ConfirmAuditStt = 0;
        public string OSDBName = string.Empty;
        public int VipCardID = 0;
        public decimal BeforeArTotal = 0M;
        public decimal BeforeApTotal = 0M;
        public bool DataNullOrEmpty = false;
        public bool IsNewBill = false;

        /// <summary>
        /// An int, so it cannot hold a fractional rate.
        /// </summary>
        public int TaxRate = 0;
        /// <summary>
        /// The text and date custom fields have no initializer and start as null, unlike the string
        /// fields above, which start as string.Empty. The date fields are strings, not DateTime.
        /// </summary>
        public string IndexTaxtDefined1;
        public string IndexTaxtDefined2;
        public string IndexTaxtDefined3;
        public string IndexTaxtDefined4;
        public string IndexTaxtDefined5;
        public string IndexTaxtDefined6;
        public string IndexTaxtDefined7;
        public string IndexTaxtDefined8;
        public string IndexTaxtDefined9;
        public string IndexTaxtDefined10;
        public string IndexTaxtDefined11;
        public string IndexTaxtDefined12;
        public string IndexTaxtDefined13;
        public string IndexTaxtDefined14;
        public string IndexTaxtDefined15;
        public string IndexDateDefined1;
        public string IndexDateDefined2;
        public string IndexDateDefined3;
    }

    /// <summary>
    /// Pairs an AuditItem with a Value and a ReasonCount; the count is stored as a string, not a
    /// number.
    /// </summary>
    public class AuditStepReason
    {
        public AuditItem AuditItem { get; set; }
        public string Value { get; set; }
        public string ReasonCount { get; set; }

    }
}
