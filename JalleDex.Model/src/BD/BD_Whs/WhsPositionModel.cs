using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    /// <summary>
    /// Composite primary key of WhsPtID and WhsID, with WhsPtID also an identity. SqlSugar updates
    /// and deletes by key need both values set on the entity.
    /// </summary>
    [SugarTable("BD_Whs_Position")]
    public class WhsPositionModel
    {
        /// <summary>
        /// ID,仓位编号
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int WhsPtID { get; set; }
        /// <summary>
        /// 仓位编码
        /// </summary>
        public string WhsPtNO { get; set; }
        /// <summary>
        /// 仓位名称
        /// </summary>
        public string WhsPtName { get; set; }
        /// <summary>
        /// 仓库ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)]
        public int WhsID { get; set; }
        /// <summary>
        /// 类型
        /// </summary>
        public int WhsPtType { get; set; }    
        /// <summary>
        /// 可用标志
        /// </summary>
        public bool Stt { get; set; }
        /// <summary> /// 备注 /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 是否上传商城
        /// </summary>
        public int IsUpload { get; set; }

    }
}
