/*
 * Maps a ServerConfig row holding server, database, account and account-set names for a MasterID;
 * Sid is the identity key.
 */
using SqlSugar;
namespace JalleDex.Model.Token
{
    [SugarTable("ServerConfig")]
    public class ServerConfigModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Sid { get; set; }

        public int MasterID { get; set; }

        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        public string Account { get; set; }

        public string PassWord { get; set; }

        public string AccountSetName { get; set; }

        private int _Identify;

        /// <summary>
        /// IsIgnore keeps Identify out of SqlSugar reads and writes, so it lives only in memory.
        /// </summary>
        [SugarColumn(IsIgnore = true)]
        public int Identify
        {
            get { return _Identify; }
            set { _Identify = value; }
        }
    }
}
