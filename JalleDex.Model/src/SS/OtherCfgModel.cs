using SqlSugar;

namespace JalleDex.Model.SS
{
    /// <summary>
    /// Key and value settings; CfgName acts as the lookup key, but the table does not enforce that
    /// it is unique.
    /// </summary>
    [SugarTable("SS_OtherCfg")]
    public class OtherCfgModel
    {
        /// <summary>
        /// 自增键，系统自增ID，客户无需接触关注
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int ID { get; set; }
        /// <summary>
        /// 配置名称，各系统可能分配不同的名称，彼此不要冲突
        /// </summary>
        public string CfgName { get; set; }
        /// <summary>
        /// 某配置的值
        /// </summary>
        public int CfgValue { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }
    }
}
