/*
 * Builds SqlSugar clients for SQL Server in three ways: from a login token held in the web cache,
 * from an encrypted connection string in application config, or from a given server record. The
 * token path decrypts the cached login's Encrypt value into a server record with
 * ToolHelper.GetServerConfig. It then looks that server and database up through a SqlContextApi
 * client and builds the connection string from the stored row with ToolHelper.GetConnection.
 */
using JalleDex.Model.Token;
using SqlSugar;
using System.Configuration;

namespace JalleDex.Data
{
    public class SqlContext
    {

        /// <summary>
        /// Client for the database chosen by the token; its connection string stays null when the
        /// token is not cached, the payload does not parse, or no matching server row exists.
        /// </summary>
        public SqlSugarClient db;

        /// <summary>
        /// Created during field initialization, so it is ready before the constructor body queries
        /// the server table through it.
        /// </summary>
        public SqlContextApi sqlContextApi = new SqlContextApi();


        public SqlContext(string token)
        {
            string connectionString = null;
            // The cache entry must be a LoginRequestModel; any other type makes the cast throw.
            if (System.Web.HttpContext.Current.Cache[token] != null)
            {
                string encrypt = ((LoginRequestModel)System.Web.HttpContext.Current.Cache[token]).Encrypt;
                ServerConfigModel tokenServer = ToolHelper.GetServerConfig(encrypt);
                if (tokenServer != null)
                {
                   // The token's ServerName and DatabaseName only select the row; account and
                   // password come from the stored row, not from the token.
                   var serverConfig = this.sqlContextApi.db.Queryable<ServerConfigModel>()
                                .Where(a => a.ServerName == tokenServer.ServerName && a.DatabaseName == tokenServer.DatabaseName).Single();
                    if (serverConfig != null)
                    {
                        connectionString = ToolHelper.GetConnection(serverConfig);
                    }
                }
            }

            // EntityService runs per mapped property, so the two names below are dropped from SQL
            // for every entity that has them.
            this.db = new SqlSugarClient(
                new ConnectionConfig()
                {
                    ConnectionString = connectionString,
                    DbType = DbType.SqlServer,
                    IsAutoCloseConnection = true,
                    ConfigureExternalServices = new ConfigureExternalServices()
                    {
                        EntityService = (property, column) =>
                        {
                            if (column.PropertyName == "DeputyUnit")//排除字段，一般是属于mapper特有的column，数据库不存在 
                                column.IsIgnore = true;

                            if (column.PropertyName == "DeputyUnitQty")//排除字段，一般是属于mapper特有的column，数据库不存在 
                                column.IsIgnore = true;

                        }
                    }
                });
            // Applies to every command run through this client.
            this.db.Ado.CommandTimeOut = 30;
        }
    }

    public class SqlContextApi
    {
        public SqlSugarClient db;

        /// <summary>
        /// appSettings.config 配置
        /// </summary>
        public SqlContextApi()
        {
            // The stored value is encrypted with the DB key and decrypted before use; if
            // decryption fails, DecryptDbDES hands the text back unchanged.
            string connectionString = ConfigurationManager.ConnectionStrings["D9ApiDbConn"].ToString();
            this.db = new SqlSugarClient(
                  new ConnectionConfig()
                  {
                      ConnectionString = ToolHelper.DecryptDbDES(connectionString),
                      DbType = DbType.SqlServer,
                      IsAutoCloseConnection = true,
                  });
        }

    }

    public class SqlContextData
    {
        public SqlSugarClient db;

        public SqlContextData(ServerConfigModel serverConfig)
        {
            // No cache or lookup here: the given record's fields, with its password decrypted, go
            // straight into the connection string.
            this.db = new SqlSugarClient(
                  new ConnectionConfig()
                  {
                      ConnectionString = ToolHelper.GetConnection(serverConfig),
                      DbType = DbType.SqlServer,
                      IsAutoCloseConnection = true,
                  });
        }

    }
}
