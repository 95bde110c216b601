// Part of the replacement of the SqlSugar ORM package, written from this project's callers (see SqlSugarClient.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SqlSugar
{
    /// <summary>A model class as a table: its name and its columns.</summary>
    internal class EntityInfo
    {
        internal string DbTableName { get; set; }
        internal List<EntityColumnInfo> Columns { get; set; }

        /// <summary>The columns that are read and written (not ignored).</summary>
        internal List<EntityColumnInfo> DbColumns
        {
            get { return Columns.Where(c => !c.IsIgnore).ToList(); }
        }

        internal EntityColumnInfo PrimaryKey
        {
            get { return Columns.FirstOrDefault(c => c.IsPrimarykey && !c.IsIgnore); }
        }

        /// <summary>Every key column (a key of several columns is matched on all of them).</summary>
        internal List<EntityColumnInfo> PrimaryKeys
        {
            get { return Columns.Where(c => c.IsPrimarykey && !c.IsIgnore).ToList(); }
        }

        internal EntityColumnInfo Find(string propertyName)
        {
            return Columns.FirstOrDefault(c => c.PropertyName == propertyName)
                ?? Columns.FirstOrDefault(c => string.Equals(c.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>One property of a model class as a column; ConfigureExternalServices.EntityService may change it.</summary>
    public class EntityColumnInfo
    {
        public PropertyInfo PropertyInfo { get; set; }
        public string PropertyName { get; set; }
        public string DbColumnName { get; set; }
        public bool IsIgnore { get; set; }
        public bool IsPrimarykey { get; set; }
        public bool IsIdentity { get; set; }
    }

    /// <summary>Table and column information read from the model classes' attributes.</summary>
    public class EntityMaintenance
    {
        private readonly SqlSugarClient client;
        private readonly Dictionary<Type, EntityInfo> cache = new Dictionary<Type, EntityInfo>();

        internal EntityMaintenance(SqlSugarClient client)
        {
            this.client = client;
        }

        internal EntityInfo GetEntityInfo(Type type)
        {
            lock (cache)
            {
                EntityInfo info;
                if (!cache.TryGetValue(type, out info))
                {
                    info = Build(type);
                    cache[type] = info;
                }
                return info;
            }
        }

        public string GetTableName<T>()
        {
            return GetEntityInfo(typeof(T)).DbTableName;
        }

        public string GetTableName(Type entityType)
        {
            return GetEntityInfo(entityType).DbTableName;
        }

        private EntityInfo Build(Type type)
        {
            var table = type.GetCustomAttribute<SugarTable>();
            var info = new EntityInfo
            {
                DbTableName = table != null && !string.IsNullOrEmpty(table.TableName) ? table.TableName : type.Name,
                Columns = new List<EntityColumnInfo>()
            };
            var service = client.CurrentConnectionConfig.ConfigureExternalServices?.EntityService;
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || !property.CanRead || !property.CanWrite)
                {
                    continue;
                }
                var attribute = property.GetCustomAttribute<SugarColumn>();
                var column = new EntityColumnInfo
                {
                    PropertyInfo = property,
                    PropertyName = property.Name,
                    DbColumnName = property.Name,
                    // Lists and other objects hung on a model (details, attachments) are no columns.
                    IsIgnore = (attribute != null && attribute.IsIgnore) || !UtilMethods.IsSimpleType(property.PropertyType),
                    IsPrimarykey = attribute != null && attribute.IsPrimaryKey,
                    IsIdentity = attribute != null && attribute.IsIdentity
                };
                service?.Invoke(property, column);
                info.Columns.Add(column);
            }
            return info;
        }
    }

    /// <summary>Answers about the database itself.</summary>
    public class DbMaintenance
    {
        private readonly SqlSugarClient client;
        private static readonly Dictionary<string, HashSet<string>> columnCache = new Dictionary<string, HashSet<string>>();

        internal DbMaintenance(SqlSugarClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Whether the table has the column, from the column names of an empty SELECT of the table.
        /// With isCache the answer is kept per connection string and table.
        /// </summary>
        public bool IsAnyColumn(string tableName, string column, bool isCache = true)
        {
            string key = client.CurrentConnectionConfig.ConnectionString + "|" + tableName;
            HashSet<string> columns = null;
            if (isCache)
            {
                lock (columnCache)
                {
                    columnCache.TryGetValue(key, out columns);
                }
            }
            if (columns == null)
            {
                columns = new HashSet<string>(client.Ado.GetColumnNames("SELECT * FROM " + UtilMethods.Quote(tableName) + " WHERE 1=2"), StringComparer.OrdinalIgnoreCase);
                lock (columnCache)
                {
                    columnCache[key] = columns;
                }
            }
            return columns.Contains(column);
        }
    }
}
