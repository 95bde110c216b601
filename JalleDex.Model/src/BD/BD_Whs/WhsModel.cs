using SqlSugar;

namespace JalleDex.Model.BD.BD_Whs
{
    /// <summary>
    /// Warehouse master row. Stt is a bool availability flag, while IsUpload is an int.
    /// IsDefaultWhs is set per row, so nothing in this class stops several warehouses from being
    /// marked default at once. WhsID is an identity assigned by the database and is zero on a new
    /// instance.
    /// </summary>
    [SugarTable("BD_Whs")]
    public class WhsModel
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [SugarColumn(IsPrimaryKey =true,IsIdentity =true)]
        public int WhsID { get; set; }
        /// <summary>
        /// 仓库编号
        /// </summary>
        public string WhsNO { get; set; }
        /// <summary>
        /// 仓库名称
        /// </summary>
        public string WhsName { get; set; }
        /// <summary>
        /// 仓库简称
        /// </summary>
        public string WhsAbbName { get; set; }
        /// <summary>
        /// 拼音
        /// </summary>
        public string Spell { get; set; }
        /// <summary>
        /// 仓库类型
        /// </summary>
        public int WhsTypeID { get; set; }
        /// <summary>
        /// 区域
        /// </summary>
        public int AreaID { get; set; }
        /// <summary>
        /// 负责人
        /// </summary>
        public string Responsible { get; set; }
        /// <summary>
        /// 联系人
        /// </summary>
        public string LinkMan { get; set; }
        /// <summary>
        /// 电话
        /// </summary>
        public string Tel { get; set; }
        /// <summary>
        /// 地址
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// 邮编
        /// </summary>
        public string PostCode { get; set; }
        /// <summary>
        /// 可用标记
        /// </summary>
        public bool Stt { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
        /// <summary>
        /// 所属业务员
        /// </summary>
        public int ElyID { get; set; }
        /// <summary>
        /// 是否上传商城
        /// </summary>
        public int IsUpload { get; set; }
        /// <summary>
        /// 是否默认主仓
        /// </summary>
        public bool IsDefaultWhs { get; set; }
    }
}
