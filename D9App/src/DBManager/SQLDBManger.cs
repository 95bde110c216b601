using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Dapper;

namespace D9App.DBManager
{
    /// <summary>
    /// 数据库访问入口：按库名（D9Master 或账套库）取得帮助类。
    /// 服务器取自 Web.config 的连接字符串 D9SqlServer，库名替换为调用方给出的库。
    /// </summary>
    public static class SQLDBManger
    {
        /// <summary>
        /// 指定库的连接字符串
        /// </summary>
        public static string GetConnectionString(string dbName)
        {
            // If the D9SqlServer connection string is missing from config, this throws
            // NullReferenceException.
            var builder = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["D9SqlServer"].ConnectionString);
            // Only the catalog is replaced; server, credentials and other options come from config
            // unchanged.
            builder.InitialCatalog = dbName;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Dapper 帮助类
        /// </summary>
        public static DbDapperHelperSQL getDbDapperHelper(string dbName)
        {
            // Each call builds a new helper that holds only the connection string; every method
            // opens its own connection.
            return new DbDapperHelperSQL(GetConnectionString(dbName));
        }

        /// <summary>
        /// SqlParameter 帮助类
        /// </summary>
        public static DbHelperSQL getDbHelper(string dbName)
        {
            return new DbHelperSQL(GetConnectionString(dbName));
        }
    }

    /// <summary>
    /// 基于 Dapper 的查询与执行
    /// </summary>
    public class DbDapperHelperSQL
    {
        private readonly string connectionString;

        public DbDapperHelperSQL(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataTable QueryToDataTable(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var reader = conn.ExecuteReader(sql, param, transaction, commandTimeout, commandType))
            {
                var dt = new DataTable();
                // Load consumes the first result set only; any further result sets are discarded.
                dt.Load(reader);
                return dt;
            }
        }

        public DataSet QueryToDataSet(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var reader = conn.ExecuteReader(sql, param, transaction, commandTimeout, commandType))
            {
                var ds = new DataSet();
                // Each Load moves the reader to the next result set and closes it after the last
                // one, so this loop adds one table per result set.
                while (!reader.IsClosed)
                {
                    var dt = new DataTable();
                    dt.Load(reader);
                    ds.Tables.Add(dt);
                }
                return ds;
            }
        }

        public int ExecuteNonQuery(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                return conn.Execute(sql, param, transaction, commandTimeout, commandType);
            }
        }

        /// <summary>
        /// Here commandTimeout comes before transaction, unlike the other methods. Positional
        /// callers must follow this order.
        /// </summary>
        public object ExecuteScalar(string sql, object param = null, int? commandTimeout = null, IDbTransaction transaction = null, CommandType? commandType = null)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                return conn.ExecuteScalar(sql, param, transaction, commandTimeout, commandType);
            }
        }
    }

    /// <summary>
    /// 基于 SqlParameter 的查询、事务与存储过程
    /// </summary>
    public class DbHelperSQL
    {
        private readonly string connectionString;

        public DbHelperSQL(string connectionString)
        {
            this.connectionString = connectionString;
        }

        private static SqlCommand PrepareCommand(SqlConnection conn, SqlTransaction trans, string sql, IEnumerable parameters)
        {
            var cmd = new SqlCommand(sql, conn, trans);
            if (parameters != null)
            {
                foreach (SqlParameter parm in parameters)
                {
                    // Input parameters with a null Value would not be sent at all, so they are
                    // given DBNull instead.
                    if (parm.Value == null && (parm.Direction == ParameterDirection.Input || parm.Direction == ParameterDirection.InputOutput))
                    {
                        parm.Value = System.DBNull.Value;
                    }
                    // A SqlParameter can belong to only one collection. The Clear calls after
                    // execution detach the parameters so the same objects can be added to another
                    // command.
                    cmd.Parameters.Add(parm);
                }
            }
            return cmd;
        }

        /// <summary>
        /// 查询为表；pageParms 中 isNeedPaging 为 true 时只取 startIndex 起的 pageLength 行
        /// </summary>
        public DataTable QueryTable(string sql, Dictionary<string, object> pageParms, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = PrepareCommand(conn, null, sql, parameters))
            using (var da = new SqlDataAdapter(cmd))
            {
                var dt = new DataTable();
                // Paging applies only when the key exists and is true. The values must be a boxed
                // bool and boxed ints, otherwise the casts throw InvalidCastException.
                if (pageParms != null && pageParms.ContainsKey("isNeedPaging") && (bool)pageParms["isNeedPaging"])
                {
                    // startIndex 20 with pageLength 10 returns rows 21–30. The rows before them
                    // are still read from the server and then skipped.
                    da.Fill((int)pageParms["startIndex"], (int)pageParms["pageLength"], dt);
                }
                else
                {
                    // The adapter opens and closes the connection itself.
                    da.Fill(dt);
                }
                cmd.Parameters.Clear();
                return dt;
            }
        }

        public DataSet Query(string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = PrepareCommand(conn, null, sql, parameters))
            using (var da = new SqlDataAdapter(cmd))
            {
                var ds = new DataSet();
                da.Fill(ds);
                cmd.Parameters.Clear();
                return ds;
            }
        }

        public int ExecuteSql(string sql, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = PrepareCommand(conn, null, sql, parameters))
            {
                // Unlike the adapter, ExecuteNonQuery needs the connection opened explicitly.
                conn.Open();
                int rows = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return rows;
            }
        }

        /// <summary>
        /// 在一个事务中执行多条语句（键为 SQL，值为其 SqlParameter[]）；任一失败则回滚并返回 false
        /// </summary>
        public bool ExecuteSqlTran(Hashtable sqlStringList)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // Hashtable order is not insertion order, so the statements may run in any
                        // order. Keys are unique, so each SQL text runs at most once. An empty
                        // table commits nothing and returns true.
                        foreach (DictionaryEntry entry in sqlStringList)
                        {
                            // Each value must be a SqlParameter[] or null. Any other type throws
                            // InvalidCastException, which is not caught here; disposing the
                            // uncommitted transaction then rolls it back.
                            using (var cmd = PrepareCommand(conn, trans, entry.Key.ToString(), (SqlParameter[])entry.Value))
                            {
                                cmd.ExecuteNonQuery();
                                cmd.Parameters.Clear();
                            }
                        }
                        trans.Commit();
                        return true;
                    }
                    catch (SqlException)
                    {
                        trans.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// 执行存储过程，输出参数与返回值写回 parameters
        /// </summary>
        public bool IsRunProcedure(string storedProcName, IDataParameter[] parameters)
        {
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = PrepareCommand(conn, null, storedProcName, parameters))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                conn.Open();
                // After Clear, output and return values are still readable on the caller's
                // parameter objects.
                cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                // Returns true whenever no exception is thrown; failures surface only as
                // exceptions.
                return true;
            }
        }
    }
}
