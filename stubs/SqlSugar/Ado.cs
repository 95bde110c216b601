// Part of the replacement of the SqlSugar ORM package, written from this project's callers (see SqlSugarClient.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SqlSugar
{
    /// <summary>
    /// Runs SQL and stored procedures. Outside a transaction each command runs on its own (pooled)
    /// connection, so one client may serve concurrent requests; while a transaction is open every
    /// command runs on the transaction's connection until CommitTran or RollbackTran.
    /// </summary>
    public class AdoProvider
    {
        private readonly SqlSugarClient client;
        private SqlConnection connection; // the open transaction's
        private SqlTransaction transaction;
        private bool useStoredProcedure;

        internal AdoProvider(SqlSugarClient client)
        {
            this.client = client;
        }

        /// <summary>Command timeout in seconds.</summary>
        public int CommandTimeOut { get; set; } = 30;

        /// <summary>The next command names a stored procedure instead of SQL text.</summary>
        public AdoProvider UseStoredProcedure()
        {
            useStoredProcedure = true;
            return this;
        }

        /// <summary>
        /// Internal here. In SqlSugar, BeginTran, CommitTran and RollbackTran are public on Ado.
        /// </summary>
        internal void BeginTran()
        {
            if (transaction == null)
            {
                connection = Open();
                transaction = connection.BeginTransaction();
            }
        }

        internal void CommitTran()
        {
            if (transaction != null)
            {
                try
                {
                    transaction.Commit();
                }
                finally
                {
                    transaction = null;
                    connection.Dispose();
                }
            }
        }

        internal void RollbackTran()
        {
            if (transaction != null)
            {
                try
                {
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }
                }
                finally
                {
                    transaction = null;
                    connection.Dispose();
                }
            }
        }

        public int ExecuteCommand(string sql, object parameters)
        {
            return Run(sql, ToParameters(parameters), c => c.ExecuteNonQuery());
        }

        public object GetScalar(string sql, object parameters)
        {
            return Run(sql, ToParameters(parameters), c => c.ExecuteScalar());
        }

        public object GetScalar(string sql, params SugarParameter[] parameters)
        {
            return GetScalar(sql, (object)parameters);
        }

        public string GetString(string sql, object parameters)
        {
            return Convert.ToString(GetScalar(sql, parameters));
        }

        public DataTable GetDataTable(string sql, object parameters)
        {
            return Run(sql, ToParameters(parameters), c =>
            {
                using (var reader = c.ExecuteReader())
                {
                    return ReadTable(reader);
                }
            });
        }

        public DataTable GetDataTable(string sql, params SugarParameter[] parameters)
        {
            return GetDataTable(sql, (object)parameters);
        }

        public List<T> SqlQuery<T>(string sql, object parameters = null)
        {
            return Query<T>(sql, ToParameters(parameters));
        }

        public T SqlQuerySingle<T>(string sql, object parameters = null)
        {
            return SqlQuery<T>(sql, parameters).FirstOrDefault();
        }

        internal List<T> Query<T>(string sql, List<SugarParameter> parameters)
        {
            return Run(sql, parameters, c =>
            {
                using (var reader = c.ExecuteReader())
                {
                    return RowMapper.Map<T>(reader);
                }
            });
        }

        internal List<string> GetColumnNames(string sql)
        {
            return Run(sql, new List<SugarParameter>(), c =>
            {
                using (var reader = c.ExecuteReader())
                {
                    return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                }
            });
        }

        /// <summary>Runs one command; output and return values go back into the SugarParameters.</summary>
        internal TResult Run<TResult>(string sql, List<SugarParameter> parameters, Func<SqlCommand, TResult> run)
        {
            bool storedProcedure = useStoredProcedure;
            useStoredProcedure = false;
            SqlConnection own = transaction == null ? Open() : null;
            try
            {
                using (var command = new SqlCommand(sql, own ?? connection, transaction))
                {
                    command.CommandType = storedProcedure ? CommandType.StoredProcedure : CommandType.Text;
                    command.CommandTimeout = CommandTimeOut;
                    var pairs = parameters.Select(p => new KeyValuePair<SugarParameter, SqlParameter>(p, ToSqlParameter(p))).ToList();
                    command.Parameters.AddRange(pairs.Select(p => p.Value).ToArray());
                    TResult result = run(command);
                    foreach (var pair in pairs.Where(p => p.Value.Direction != ParameterDirection.Input))
                    {
                        pair.Key.Value = pair.Value.Value;
                    }
                    return result;
                }
            }
            finally
            {
                own?.Dispose();
            }
        }

        private SqlConnection Open()
        {
            var opened = new SqlConnection(client.CurrentConnectionConfig.ConnectionString);
            opened.Open();
            return opened;
        }

        /// <summary>
        /// Parameters from a list or array of SugarParameters, a dictionary of name and value,
        /// or an object whose public properties are the names and values.
        /// </summary>
        internal static List<SugarParameter> ToParameters(object parameters)
        {
            var list = new List<SugarParameter>();
            if (parameters == null)
            {
                return list;
            }
            if (parameters is IEnumerable<SugarParameter>)
            {
                list.AddRange((IEnumerable<SugarParameter>)parameters);
            }
            else if (parameters is IDictionary<string, object>)
            {
                list.AddRange(((IDictionary<string, object>)parameters).Select(p => new SugarParameter(p.Key, p.Value)));
            }
            else
            {
                foreach (var property in parameters.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.GetIndexParameters().Length == 0)
                    {
                        list.Add(new SugarParameter(property.Name, property.GetValue(parameters)));
                    }
                }
            }
            return list;
        }

        private static SqlParameter ToSqlParameter(SugarParameter parameter)
        {
            string name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
            object value = UtilMethods.ToDbValue(parameter.Value);
            var sqlParameter = new SqlParameter(name, value ?? DBNull.Value) { Direction = parameter.Direction };
            if (parameter.Direction == ParameterDirection.ReturnValue)
            {
                sqlParameter.DbType = System.Data.DbType.Int32;
            }
            else if (value == null)
            {
                sqlParameter.DbType = UtilMethods.DbTypeOf(parameter.ValueType);
            }
            if (parameter.Direction != ParameterDirection.Input && parameter.Direction != ParameterDirection.ReturnValue && (value == null || value is string))
            {
                sqlParameter.Size = 4000;
            }
            return sqlParameter;
        }

        private static DataTable ReadTable(IDataReader reader)
        {
            var table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                while (table.Columns.Contains(name))
                {
                    name += "1";
                }
                table.Columns.Add(name, reader.GetFieldType(i));
            }
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            return table;
        }
    }

    /// <summary>Puts result rows into the caller's types, matching columns to members by name.</summary>
    internal static class RowMapper
    {
        internal static List<T> Map<T>(IDataReader reader)
        {
            Type type = typeof(T);
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var list = new List<T>();
            Func<IDataRecord, object> read;
            if (type == typeof(object))
            {
                // object and dynamic: one ExpandoObject per row, so callers may add members.
                read = r =>
                {
                    IDictionary<string, object> row = new ExpandoObject();
                    for (int i = 0; i < names.Count; i++)
                    {
                        row[names[i]] = r.IsDBNull(i) ? null : r.GetValue(i);
                    }
                    return row;
                };
            }
            else if (UtilMethods.IsSimpleType(type))
            {
                read = r => UtilMethods.ChangeType(r.GetValue(0), type);
            }
            else if (type.IsDefined(typeof(CompilerGeneratedAttribute), false) || type.GetConstructor(Type.EmptyTypes) == null)
            {
                // Anonymous types: the constructor's parameters, by name.
                var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
                var arguments = constructor.GetParameters()
                    .Select(p => new { p.ParameterType, Index = names.FindIndex(n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase)) })
                    .ToList();
                read = r => constructor.Invoke(arguments
                    .Select(a => a.Index < 0 ? UtilMethods.ChangeType(null, a.ParameterType) : UtilMethods.ChangeType(r.GetValue(a.Index), a.ParameterType))
                    .ToArray());
            }
            else
            {
                var properties = names.Select(n => FindProperty(type, n)).ToList();
                read = r =>
                {
                    object item = Activator.CreateInstance(type);
                    for (int i = 0; i < properties.Count; i++)
                    {
                        if (properties[i] != null)
                        {
                            properties[i].SetValue(item, UtilMethods.ChangeType(r.GetValue(i), properties[i].PropertyType));
                        }
                    }
                    return item;
                };
            }
            while (reader.Read())
            {
                list.Add((T)read(reader));
            }
            return list;
        }

        private static PropertyInfo FindProperty(Type type, string column)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).ToList();
            return properties.FirstOrDefault(p => p.Name == column)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, column, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class UtilMethods
    {
        internal static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>Types stored in one column.</summary>
        internal static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]);
        }

        /// <summary>The parameter type for values of a CLR type (String when unknown).</summary>
        internal static System.Data.DbType DbTypeOf(Type type)
        {
            type = type == null ? typeof(string) : Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (type == typeof(int)) return System.Data.DbType.Int32;
            if (type == typeof(long)) return System.Data.DbType.Int64;
            if (type == typeof(short)) return System.Data.DbType.Int16;
            if (type == typeof(byte)) return System.Data.DbType.Byte;
            if (type == typeof(bool)) return System.Data.DbType.Boolean;
            if (type == typeof(decimal)) return System.Data.DbType.Decimal;
            if (type == typeof(double)) return System.Data.DbType.Double;
            if (type == typeof(float)) return System.Data.DbType.Single;
            if (type == typeof(DateTime)) return System.Data.DbType.DateTime;
            if (type == typeof(Guid)) return System.Data.DbType.Guid;
            if (type == typeof(byte[])) return System.Data.DbType.Binary;
            return System.Data.DbType.String;
        }

        /// <summary>A value as SqlClient takes it: enums as numbers, wrapped values (e.g. JSON values) unwrapped.</summary>
        internal static object ToDbValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            }
            if (value is DateTime && (DateTime)value == DateTime.MinValue)
            {
                return new DateTime(1900, 1, 1);
            }
            var convertible = value as IConvertible;
            if (convertible != null && !IsSimpleType(value.GetType()))
            {
                var code = convertible.GetTypeCode();
                return code == TypeCode.Empty || code == TypeCode.DBNull ? null : Convert.ChangeType(value, code, CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>A column value converted to a member's type; NULL gives the type's default.</summary>
        internal static object ChangeType(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target.IsEnum)
            {
                return Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture));
            }
            if (target == typeof(Guid))
            {
                return value is byte[] ? new Guid((byte[])value) : Guid.Parse(value.ToString());
            }
            if (target == typeof(bool) && value is string)
            {
                string text = ((string)value).Trim();
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }
            if (target == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
