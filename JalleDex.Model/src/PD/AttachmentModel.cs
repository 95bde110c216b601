using SqlSugar;
using System;

namespace JalleDex.Model.PD
{
    /// <summary>
    /// A file stored inline as bytes and linked to a bill through BillNo and BillType.
    /// </summary>
    [SugarTable("PD_Attachment")]
    public class AttachmentModel
    {
        /// <summary>
        /// 自增键
        /// </summary>
        [SugarColumn( IsPrimaryKey = true, IsIdentity = true)]
        public int AttachmentID { get; set; }
        /// <summary>
        /// 附件名
        /// </summary>
		public string AttachmentName { get; set; }
        /// <summary>
        /// 附件大小
        /// </summary>
        public string AttachmentSize { get; set; }

        /// <summary>
        /// 附件所属人
        /// </summary>
        public int? AttachmentUser { get; set; }
        /// <summary>
        /// 附件所属时间
        /// </summary>
        public DateTime AttachmentTime { get; set; }
        /// <summary>
        /// 附件备注
        /// </summary>
        public string AttachmentRemark { get; set; }
        /// <summary>
        /// 关连单据编号
        /// </summary>
        public int BillNo { get; set; }
        /// <summary>
        /// 关连单据类型（）
        /// </summary>
        public int BillType { get; set; }
        /// <summary>
        /// 附件内容
        /// </summary>
		public byte[] AttachmentData { get; set; }
        /// <summary>
        /// 附件类型
        /// </summary>
		public string AttachmentType { get; set; }

        /// <summary>
        /// 附件内容base
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public string AttachmentBase { get; set; }
    }
}
