/*
 * Maps PD_InOutWhsBill, the header of an in/out warehouse bill. Stored IDs such as BTypeID,
 * DeptID, ElyID, WhsID and Creator sit beside ignored string properties that carry the matching
 * codes. SqlSugar neither loads nor saves those codes, so callers must fill them separately. The
 * detail list and the custom-field object are also ignored, so writing the header through the ORM
 * does not write its lines; those are InOutWhsDetailModel rows in PD_InOutWhsDetail, which share
 * the BillNo name and type.
 */
using System;
using System.Collections.Generic;
using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    [SugarTable("PD_InOutWhsBill")]
    public class InOutWhsBillModel
    {
        /// <summary>
        /// Identity key assigned by the database on insert, so the value is only known afterwards;
        /// detail rows that carry it can be written only once the header exists.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }

        public int BillTypeID { get; set; }

        public string BillCode { get; set; }

        /// <summary>
        /// Nullable, so a header can be saved without a date. CreateTime and PosTime below are
        /// non-nullable and hold DateTime.MinValue when never set.
        /// </summary>
        public DateTime? BillDate { get; set; }

        public int? BTypeID { get; set; }

        [SugarColumn(IsIgnore = true)]
        public string BTypeCode { get; set; }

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
        /// 单据审核状态
        /// </summary>
        public int AuditStatus { get; set; }

        /// <summary>
        /// 会员卡
        /// </summary>
        public int VipCardID { get; set; }

        /// <summary>
        /// 兑换积分
        /// </summary>
        public decimal ExchangeCent { get; set; }

        /// <summary>
        /// 自定义字段
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public Model.SS.BillIndexDefinedModel IndexDefined { get; set; }

        [SugarColumn(IsIgnore = true)]
        public List<InOutWhsDetailModel> InOutWhsDetail { get; set; }
    }
}
