using JalleDex.Model.SS;
using SqlSugar;
using System;
using System.Collections.Generic;

namespace JalleDex.Model.PD.PD_Bill
{
    /// <summary>
    /// Sales order header; unlike the sales bill, DeptID, ElyID, WhsID, Creator, CreateTime and Stt
    /// are non-nullable, so a missing value is written as 0 or MinValue.
    /// </summary>
    [SugarTable("PD_SellOrdBill")]
    public class SellOrdBillModel
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long BillNo { get; set; }
        /// <summary>
        /// 销售订单号
        /// </summary>
		public string BillCode { get; set; }
        /// <summary>
        /// 开单日期
        /// </summary>
		public DateTime? BillDate { get; set; }
        /// <summary>
        /// 送货日期
        /// </summary>
		public DateTime? DlvDate { get; set; }
        /// <summary>
        /// 往来单位ID
        /// </summary>
		public int? BTypeID { get; set; }

        /// <summary>
        /// 往来单位编码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string BTypeCode { get; set; }
        /// <summary>
        /// 部门ID
        /// </summary>
		public int DeptID { get; set; }

        /// <summary>
        /// 部门编码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string DeptCode { get; set; }
        /// <summary>
        /// 职员ID
        /// </summary>
		public int ElyID { get; set; }

        /// <summary>
        /// 职员编码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string ElyCode { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
		public int WhsID { get; set; }

        /// <summary>
        /// 仓库编码
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string WhsNO { get; set; }

        /// <summary>
        /// 数量合计
        /// </summary>
		public decimal? BillQty { get; set; }
        /// <summary>
        /// 金额合计
        /// </summary>
		public decimal? BTDTotal { get; set; }
        /// <summary>
        /// 价税合计
        /// </summary>
		public decimal? Total { get; set; }

        /// <summary>
        /// 创建人ID
        /// </summary>
		public int Creator { get; set; }

        /// <summary>
        /// 创建人工号
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string CreatorNo { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
		public DateTime CreateTime { get; set; }
        /// <summary>
        /// 摘要信息
        /// </summary>
		public string Summary { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
		public string Description { get; set; }
        /// <summary>
        /// 单据状态(0新开立,1已存稿,2已审核,3已过账)
        /// </summary>
		public int Stt { get; set; }
        /// <summary>
        /// 单据是否已关闭
        /// </summary>
		public int StopTag { get; set; }
        /// <summary>
        /// 是否云起草
        /// </summary>
		public bool? IsDraft { get; set; }

        /// <summary>
        /// 审核状态
        /// </summary>
		public int? AuditStatus { get; set; }


        /// <summary>
        /// 自定义参数
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public BillIndexDefinedModel IndexDefined { get; set; }


        /// <summary>
        /// 销售订单子表 集合
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<SellOrdDetailModel> sellOrdDetail { get; set; }

        /// <summary>
        /// 附件集合
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public List<AttachmentModel> Attachments { get; set; }
    }
}
