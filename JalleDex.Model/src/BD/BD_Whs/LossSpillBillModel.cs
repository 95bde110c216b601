/*
 * Maps PD_LossSpillBill, the header of a loss-spill bill. Its layout follows InOutWhsBillModel but
 * adds StockBillNo, InPutPrice and IsOS, and drops the business-partner and VIP fields. SqlSugar
 * ignores the code strings, the custom-field object and the LossSpillDetail list. The lines are
 * therefore stored separately as LossSpillDetailModel rows in PD_LossSpillDetail.
 */
using System;
using System.Collections.Generic;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_LossSpillBill")]
    public class LossSpillBillModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }

        /// <summary>
        /// Same long type as the StockBillModel key BillNo. Because it is non-nullable, a bill that
        /// never sets it stores 0.
        /// </summary>
        public long StockBillNo { get; set; }

        public int BillTypeID { get; set; }

        public string BillCode { get; set; }

        /// <summary>
        /// Non-nullable, unlike the nullable BillDate on InOutWhsBillModel, so an unset date
        /// becomes DateTime.MinValue.
        /// </summary>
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
        public decimal? BillQty { get; set; }

        /// <summary>
        /// 未含税总额
        /// </summary>
        public decimal? Total { get; set; }

        public int Creator { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }

        public DateTime CreateTime { get; set; }

        public int InPutPrice { get; set; }

        public int PosElyID { get; set; }
        public DateTime PosTime { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }
        /// <summary>
        /// 红蓝单标志
        /// </summary>
        public int Red { get; set; }
        /// <summary>
        /// 是否草稿单
        /// </summary>
        public bool IsDraft { get; set; }

        /// <summary>
        /// 是否期初单据
        /// </summary>
        public int IsOS { get; set; }
        /// <summary>
        /// 单据审核状态
        /// </summary>
        public int AuditStatus { get; set; }

        /// <summary>
        /// 自定义字段
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public Model.SS.BillIndexDefinedModel IndexDefined { get; set; }

        [SugarColumn(IsIgnore = true)]
        public List<LossSpillDetailModel> LossSpillDetail { get; set; }
    }
}
