using JalleDex.Model.SS;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PchBill
{
   /// <summary>
   /// Header row of PD_PchOrdBill. BillNo is an identity key set on insert. The lookup codes,
   /// IndexDefined, pchOrdDetail and Attachments are IsIgnore and are not stored in this table.
   /// Unlike PchBillModel, DlvDate, AuditStatus and IsDraft are nullable here, so code shared
   /// between the two must handle null. StopTag sits beside Stt as a separate column.
   /// </summary>
   [SqlSugar.SugarTable("PD_PchOrdBill")]
   public class PchOrdBillModel
    {

        /// <summary>
        /// 单据号
        /// </summary>
        [SqlSugar.SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }
        /// <summary>
        /// 进货订单系统单号
        /// </summary>
        public string BillCode { get; set; }
        /// <summary>
        /// 进货订单日期
        /// </summary>
        public DateTime? BillDate { get; set; }
        /// <summary>
        /// 交货日期
        /// </summary>
        public DateTime? DlvDate { get; set; }
        /// <summary>
        /// 交易单位
        /// </summary>
        public int? BTypeID { get; set; }
        /// <summary>
        /// 交易单位编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string BTypeCode { get; set; }
        /// <summary>
        /// 部门
        /// </summary>
        public int DeptID { get; set; }
        /// <summary>
        /// 部门编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string DeptCode { get; set; }
        /// <summary>
        /// 经办人
        /// </summary>
        public int ElyID { get; set; }
        /// <summary>
        /// 经办人编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }
        /// <summary>
        /// 入库仓库
        /// </summary>
        public int WhsID { get; set; }
        /// <summary>
        /// 仓库编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public decimal? BillQty { get; set; }
        /// <summary>
        /// 明细合计
        /// </summary>
        public decimal? BTDTotal { get; set; }
        /// <summary>
        /// 合计
        /// </summary>
        public decimal? Total { get; set; }
        /// <summary>
        /// 制单人
        /// </summary>
        public int Creator { get; set; }
        /// <summary>
        /// 制单人编号
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }
        /// <summary>
        /// 制单时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Summary { get; set; }
        /// <summary>
        /// 说明
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public int Stt { get; set; }
        /// <summary>
        /// 终止标记
        /// </summary>
        public int StopTag { get; set; }
        /// <summary>
        /// 审核状态
        /// </summary>
        public int? AuditStatus { get; set; }
        /// <summary>
        /// 草稿
        /// </summary>
        public bool? IsDraft { get; set; }
        /// <summary>
        /// 单据自定义栏目
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public BillIndexDefinedModel IndexDefined { get; set; }
        /// <summary>
        /// 明细
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<PchOrdDetailModel> pchOrdDetail { get; set; }
        /// <summary>
        /// 附件 
        /// </summary>
        [SqlSugar.SugarColumn(IsIgnore = true)]
        public List<AttachmentModel> Attachments { get; set; }

    }


}
