using System;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace D9App.CodeClass.PublicClass
{
    /// <summary>
    /// 把服务器数据写入手机端的 SQLite 数据库文件（Mono.Data.Sqlite，Debian 的 libsqlite3）。
    /// </summary>
    public static class D9SQLiteFill
    {
        /// <summary>
        /// 把表的全部行插入 SQLite 库中同名的表（表由模板 D9DB.sql 建好）。
        /// imageColumns 的每对 {源列, 目标列} 先由 UpdateImageData 处理。
        /// </summary>
        public static void SQLiteDataFill(DataTable dt, string tableName, string connectionString, string[,] imageColumns = null)
        {
            // A null imageColumns inserts the table as it is, with no Base64 conversion.
            if (imageColumns != null)
            {
                // UpdateImageData changes dt in place and returns the same table, so the caller's
                // table also gains the target columns.
                dt = UpdateImageData(dt, imageColumns);
            }
            // Every column of dt is inserted, including source image columns, so the SQLite table
            // needs a column of each name. Brackets let names with spaces or reserved words
            // through.
            string[] columns = dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]").ToArray();
            using (var conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                // All rows go in one transaction. If any insert throws, disposing without Commit
                // rolls back every row written so far.
                using (var trans = conn.BeginTransaction())
                {
                    // Parameters are named by position, so @p0 maps to columns[0]. For example, 3
                    // columns give VALUES (@p0,@p1,@p2).
                    string insert = "INSERT INTO [" + tableName + "] (" + string.Join(",", columns) + ") VALUES ("
                        + string.Join(",", Enumerable.Range(0, columns.Length).Select(i => "@p" + i)) + ")";
                    foreach (DataRow dr in dt.Rows)
                    {
                        using (var cmd = new SqliteCommand(insert, conn, trans))
                        {
                            for (int i = 0; i < columns.Length; i++)
                            {
                                cmd.Parameters.AddWithValue("@p" + i, dr[i]);
                            }
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // An empty table still opens and commits a transaction that inserts nothing.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// 手机端数据库模板（SQLite 文件）不存在时，按同名的建表脚本（扩展名 .sql）生成它；脚本也不存在时什么也不做。
        /// </summary>
        public static void MakeTemplate(string templateFile)
        {
            // For example, "D9DB.db3" gives "D9DB.sql" in the same folder.
            string script = Path.ChangeExtension(templateFile, ".sql");
            if (File.Exists(templateFile) || !File.Exists(script))
            {
                return;
            }
            // The database is built under a .tmp name and moved only after the script runs, so a
            // failing script never leaves a partial file at templateFile.
            string temp = templateFile + ".tmp";
            // This removes a .tmp left by an earlier failed run. File.Delete does not throw when
            // the file is missing.
            File.Delete(temp);
            using (var conn = new SqliteConnection("Data Source=" + temp))
            {
                conn.Open();
                using (var cmd = new SqliteCommand(File.ReadAllText(script), conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            // File.Move throws if templateFile was created by someone else after the existence
            // check.
            File.Move(temp, templateFile);
        }

        /// <summary>
        /// 每对 {源列, 目标列}：把源列的图片字节以 Base64 文本写入目标列（没有目标列时新增）。
        /// </summary>
        public static DataTable UpdateImageData(DataTable dt, string[,] imageColumns)
        {
            for (int i = 0; i < imageColumns.GetLength(0); i++)
            {
                string source = imageColumns[i, 0], target = imageColumns[i, 1];
                // A pair whose source column is absent is skipped, and its target column is not
                // added either.
                if (!dt.Columns.Contains(source))
                {
                    continue;
                }
                if (!dt.Columns.Contains(target))
                {
                    dt.Columns.Add(target, typeof(string));
                }
                // An existing target column may be read-only or length-limited. Lifting both lets
                // Base64 text be written, since it is about 4/3 the byte length (3 bytes give 4
                // characters).
                dt.Columns[target].ReadOnly = false;
                dt.Columns[target].MaxLength = -1;
                foreach (DataRow dr in dt.Rows)
                {
                    // Any value that is not a byte array, including DBNull, becomes an empty
                    // string.
                    dr[target] = dr[source] is byte[] bytes ? Convert.ToBase64String(bytes) : "";
                }
            }
            return dt;
        }
    }
}
