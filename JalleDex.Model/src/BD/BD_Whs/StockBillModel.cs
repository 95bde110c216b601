/*
 * Maps PD_StockBill, the header of a stocktake bill. SqlSugar ignores the code strings, the
 * custom-field object and the StockDetail list, so the lines are stored separately as
 * StockDetailModel rows in PD_StockDetail. Unlike the in/out and loss-spill headers, it has no Red
 * flag or AuditStatus but an int Stt, and its BillQty and Total are non-nullable.
 */
using System;
using System.Collections.Generic;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_StockBill")]
    public class StockBillModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }

        public string BillCode { get; set; }

        public DateTime BillDate { get; set; }

        public int DeptID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string DeptCode { get; set; }

        public int ElyID { get; set; }
        [SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }

        public int WhsID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }

        /// <summary>
        /// 单据数量
        /// </summary>
        public decimal BillQty { get; set; }

        /// <summary>
        /// 盘点金额
        /// </summary>
        public decimal Total { get; set; }

        public int Creator { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }

        public DateTime CreateTime { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// An int here, while WhsModel and WhsPositionModel use a bool Stt; this model defines no
        /// meaning for its values.
        /// </summary>
        public int Stt { get; set; }

        /// <summary>
        /// 是否草稿单
        /// </summary>
        public bool IsDraft { get; set; }

        /// <summary>
        /// 自定义字段
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public Model.SS.BillIndexDefinedModel IndexDefined { get; set; }

        [SugarColumn(IsIgnore = true)]
        public List<StockDetailModel> StockDetail { get; set; }
    }
}
