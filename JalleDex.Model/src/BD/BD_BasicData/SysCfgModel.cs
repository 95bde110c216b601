using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 系统配置 (SS_SysCfg)
    /// </summary>
    [SugarTable("SS_SysCfg")]
    public class SysCfgModel
    {
        /// <summary>
        /// CfgName alone is the key, so each setting name holds exactly one integer value.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)]
        public string CfgName { get; set; }
        public int CfgValue { get; set; }
    }
}
