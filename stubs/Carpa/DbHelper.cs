// Stand-in for Carpa.Web.Script.DbHelper of the Carpa web framework (not served by any package
// feed): runs T-SQL on one SqlConnection with the parameters added so far, with only the members
// GarveVio calls. Parameters stay on the helper, so every later statement receives them too.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Carpa.Web.Script
{
    public class DbHelper : IDisposable
    {
        private readonly SqlConnection connection;
        private readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        /// <param name="connectionString">SQL Server connection string</param>
        /// <param name="openNow">true opens the connection at once, false on the first statement</param>
        public DbHelper(string connectionString, bool openNow)
        {
            connection = new SqlConnection(connectionString);
            if (openNow)
            {
                connection.Open();
            }
        }

        /// <summary>Adds a parameter for this and every later statement; null is sent as NULL.</summary>
        public void AddParameter(string name, object value)
        {
            parameters.Add(new KeyValuePair<string, object>(name, value ?? DBNull.Value));
        }

        /// <summary>Runs the statement and returns the number of rows it changed.</summary>
        public int ExecuteNonQuerySQL(string sql)
        {
            using (SqlCommand command = CreateCommand(sql))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs the statement and returns the first column of its first row as an int (0 when there is none).</summary>
        public int ExecuteIntSQL(string sql)
        {
            using (SqlCommand command = CreateCommand(sql))
            {
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
            }
        }

        /// <summary>The first row of the result, or null when there is none.</summary>
        public DataRow ExecuteFirstRowSQL(string sql)
        {
            DataTable table = Fill(sql);
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>The first row of the result as a hash, or null when there is none.</summary>
        public IHashObject SelectFirstRow(string sql)
        {
            IHashObjectList rows = Select(sql);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>Every row of the result as hashes keyed by column name.</summary>
        public IHashObjectList Select(string sql)
        {
            DataTable table = Fill(sql);
            IHashObjectList rows = new HashObjectList();
            foreach (DataRow row in table.Rows)
            {
                HashObject hash = new HashObject();
                foreach (DataColumn column in table.Columns)
                {
                    hash[column.ColumnName] = row[column];
                }
                rows.Add(hash);
            }
            return rows;
        }

        private DataTable Fill(string sql)
        {
            DataTable table = new DataTable();
            using (SqlCommand command = CreateCommand(sql))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string name = reader.GetName(i);
                    table.Columns.Add(string.IsNullOrEmpty(name) || table.Columns.Contains(name) ? "Column" + (i + 1) : name, reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        private SqlCommand CreateCommand(string sql)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            SqlCommand command = new SqlCommand(sql, connection);
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            }
            return command;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
