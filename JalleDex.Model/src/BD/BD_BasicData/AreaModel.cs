using SqlSugar;

namespace JalleDex.Model.BD.BD_BasicData
{
    /// <summary>
    /// 地区 (BD_Area)
    /// </summary>
    [SugarTable("BD_Area")]
    public class AreaModel
    {
        /// <summary>
        /// AreaID is the identity key, assigned on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int AreaID { get; set; }
        public string AreaNO { get; set; }
        public string AreaName { get; set; }
        public string AreaAbbName { get; set; }
        public string Spell { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// ParID is nullable, so an area row may have no parent ID.
        /// </summary>
        public int? ParID { get; set; }
        public int Lvl { get; set; }
        public int SonNum { get; set; }
        public string AreaType { get; set; }
        public int Stt { get; set; }
        public string Remark { get; set; }
    }
}
