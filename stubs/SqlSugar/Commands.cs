// Part of the replacement of the SqlSugar ORM package, written from this project's callers (see SqlSugarClient.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SqlSugar
{
    /// <summary>
    /// INSERT INTO [T] ([A], [B]) VALUES (@p0, @p1), one statement per entity; every column but
    /// the identity and ignored ones. ExecuteReturnIdentity appends ;SELECT SCOPE_IDENTITY();
    /// </summary>
    public class InsertableProvider<T>
    {
        private readonly SqlSugarClient client;
        private readonly List<T> entities;

        internal InsertableProvider(SqlSugarClient client, List<T> entities)
        {
            this.client = client;
            this.entities = entities ?? new List<T>();
        }

        public int ExecuteCommand()
        {
            return entities.Sum(e => Execute(e, false, c => c.ExecuteNonQuery()));
        }

        /// <summary>The identity of the (last) new row; 0 when there is nothing to insert.</summary>
        public int ExecuteReturnIdentity()
        {
            int identity = 0;
            foreach (var entity in entities)
            {
                object value = Execute(entity, true, c => c.ExecuteScalar());
                identity = value == null || value is DBNull ? 0 : Convert.ToInt32(value);
            }
            return identity;
        }

        private TResult Execute<TResult>(T entity, bool returnIdentity, Func<System.Data.SqlClient.SqlCommand, TResult> run)
        {
            var info = client.EntityMaintenance.GetEntityInfo(entity.GetType());
            var bag = new ParameterBag();
            var columns = info.DbColumns.Where(c => !c.IsIdentity).ToList();
            string sql = "INSERT INTO " + UtilMethods.Quote(info.DbTableName)
                + " (" + string.Join(", ", columns.Select(c => UtilMethods.Quote(c.DbColumnName))) + ")"
                + " VALUES (" + string.Join(", ", columns.Select(c => bag.AddTyped(c.PropertyInfo.GetValue(entity), c.PropertyInfo.PropertyType))) + ")";
            if (returnIdentity)
            {
                sql += ";SELECT SCOPE_IDENTITY();";
            }
            return client.Ado.Run(sql, bag.List, run);
        }
    }

    /// <summary>
    /// UPDATE [T] SET [A] = @p0, ... WHERE [Key] = @pn (AND [Key2] = ...) for entities (all columns but the key,
    /// identity and ignored ones; narrowed by UpdateColumns/IgnoreColumns, or to the changed
    /// columns of a tracked entity), or UPDATE [T] SET ... WHERE (...) with SetColumns and Where.
    /// </summary>
    public class UpdateableProvider<T>
    {
        private readonly SqlSugarClient client;
        private readonly List<T> entities;
        private readonly ParameterBag bag = new ParameterBag();
        private readonly List<KeyValuePair<string, string>> setColumns = new List<KeyValuePair<string, string>>();
        private readonly List<string> wheres = new List<string>();
        private List<string> updateColumns;
        private readonly List<string> ignoreColumns = new List<string>();

        internal UpdateableProvider(SqlSugarClient client, List<T> entities)
        {
            this.client = client;
            this.entities = entities ?? new List<T>();
        }

        public UpdateableProvider<T> SetColumns(Expression<Func<T, bool>> assignments)
        {
            setColumns.AddRange(new ExpressionToSql(client, bag, assignments, null).Assignments(assignments.Body));
            return this;
        }

        public UpdateableProvider<T> SetColumns(Expression<Func<T, T>> assignments)
        {
            setColumns.AddRange(new ExpressionToSql(client, bag, assignments, null).Assignments(assignments.Body));
            return this;
        }

        public UpdateableProvider<T> Where(Expression<Func<T, bool>> predicate)
        {
            wheres.Add(new ExpressionToSql(client, bag, predicate, null).Predicate(predicate.Body));
            return this;
        }

        public UpdateableProvider<T> UpdateColumns(Expression<Func<T, object>> columns)
        {
            updateColumns = ExpressionToSql.MemberNames(columns.Body);
            return this;
        }

        public UpdateableProvider<T> IgnoreColumns(Expression<Func<T, object>> columns)
        {
            ignoreColumns.AddRange(ExpressionToSql.MemberNames(columns.Body));
            return this;
        }

        /// <summary>The number of rows changed.</summary>
        public int ExecuteCommand()
        {
            var info = client.EntityMaintenance.GetEntityInfo(typeof(T));
            if (setColumns.Count > 0)
            {
                string sql = "UPDATE " + UtilMethods.Quote(info.DbTableName) + " SET "
                    + string.Join(", ", setColumns.Select(s => UtilMethods.Quote(s.Key) + " = " + s.Value))
                    + (wheres.Count > 0 ? " WHERE " + string.Join(" AND ", wheres) : "");
                return client.Ado.Run(sql, bag.List, c => c.ExecuteNonQuery());
            }
            return entities.Sum(e => Update(e));
        }

        private int Update(T entity)
        {
            var info = client.EntityMaintenance.GetEntityInfo(entity.GetType());
            var keys = info.PrimaryKeys;
            if (keys.Count == 0)
            {
                throw new SqlSugarException("Updateable: " + info.DbTableName + " has no primary key");
            }
            var tracked = client.GetTracked(entity);
            var columns = info.DbColumns.Where(c => !c.IsPrimarykey && !c.IsIdentity
                && (updateColumns == null || updateColumns.Contains(c.PropertyName))
                && !ignoreColumns.Contains(c.PropertyName)
                && (tracked == null || !Equals(tracked[c.PropertyName], c.PropertyInfo.GetValue(entity)))).ToList();
            if (columns.Count == 0)
            {
                return 0;
            }
            var parameters = new ParameterBag();
            string sql = "UPDATE " + UtilMethods.Quote(info.DbTableName) + " SET "
                + string.Join(", ", columns.Select(c => UtilMethods.Quote(c.DbColumnName) + " = " + parameters.AddTyped(c.PropertyInfo.GetValue(entity), c.PropertyInfo.PropertyType)))
                + " WHERE " + string.Join(" AND ", keys.Select(key => UtilMethods.Quote(key.DbColumnName) + " = " + parameters.AddTyped(key.PropertyInfo.GetValue(entity), key.PropertyInfo.PropertyType)));
            return client.Ado.Run(sql, parameters.List, c => c.ExecuteNonQuery());
        }
    }

    /// <summary>DELETE FROM [T] WHERE [Key] = @p0 (AND [Key2] = ...) for each entity.</summary>
    public class DeleteableProvider<T>
    {
        private readonly SqlSugarClient client;
        private readonly List<T> entities;

        internal DeleteableProvider(SqlSugarClient client, List<T> entities)
        {
            this.client = client;
            this.entities = entities;
        }

        public int ExecuteCommand()
        {
            var info = client.EntityMaintenance.GetEntityInfo(typeof(T));
            var keys = info.PrimaryKeys;
            if (keys.Count == 0)
            {
                throw new SqlSugarException("Deleteable: " + info.DbTableName + " has no primary key");
            }
            return entities.Sum(e =>
            {
                var bag = new ParameterBag();
                string sql = "DELETE FROM " + UtilMethods.Quote(info.DbTableName) + " WHERE " + string.Join(" AND ", keys.Select(key => UtilMethods.Quote(key.DbColumnName) + " = " + bag.AddTyped(key.PropertyInfo.GetValue(e), key.PropertyInfo.PropertyType)));
                return client.Ado.Run(sql, bag.List, c => c.ExecuteNonQuery());
            });
        }
    }

    /// <summary>One entity of a Storageable, as its split callbacks see it.</summary>
    public class StorageableInfo<T>
    {
        internal bool Exists;

        /// <summary>A row with the entity's primary key is in the table.</summary>
        public bool Any()
        {
            return Exists;
        }
    }

    /// <summary>
    /// Upsert by primary key: each entity is looked up (SELECT COUNT(1) FROM [T] WHERE [Key] = @p0);
    /// SplitUpdate/SplitInsert pick the entities for each side, in the order they were given.
    /// Without them, rows that exist go to the update side and the others to the insert side.
    /// </summary>
    public class StorageableProvider<T>
    {
        private readonly SqlSugarClient client;
        private readonly List<T> entities;
        private readonly List<KeyValuePair<bool, Func<StorageableInfo<T>, bool>>> splits = new List<KeyValuePair<bool, Func<StorageableInfo<T>, bool>>>();

        internal StorageableProvider(SqlSugarClient client, List<T> entities)
        {
            this.client = client;
            this.entities = entities;
        }

        public StorageableProvider<T> SplitUpdate(Func<StorageableInfo<T>, bool> condition)
        {
            splits.Add(new KeyValuePair<bool, Func<StorageableInfo<T>, bool>>(false, condition));
            return this;
        }

        public StorageableProvider<T> SplitInsert(Func<StorageableInfo<T>, bool> condition)
        {
            splits.Add(new KeyValuePair<bool, Func<StorageableInfo<T>, bool>>(true, condition));
            return this;
        }

        public StorageableResult<T> ToStorage()
        {
            var info = client.EntityMaintenance.GetEntityInfo(typeof(T));
            var keys = info.PrimaryKeys;
            if (keys.Count == 0)
            {
                throw new SqlSugarException("Storageable: " + info.DbTableName + " has no primary key");
            }
            var inserts = new List<T>();
            var updates = new List<T>();
            foreach (var entity in entities)
            {
                var bag = new ParameterBag();
                string sql = "SELECT COUNT(1) FROM " + UtilMethods.Quote(info.DbTableName) + " WHERE " + string.Join(" AND ", keys.Select(key => UtilMethods.Quote(key.DbColumnName) + " = " + bag.AddTyped(key.PropertyInfo.GetValue(entity), key.PropertyInfo.PropertyType)));
                var item = new StorageableInfo<T> { Exists = Convert.ToInt32(client.Ado.Run(sql, bag.List, c => c.ExecuteScalar())) > 0 };
                if (splits.Count == 0)
                {
                    (item.Exists ? updates : inserts).Add(entity);
                    continue;
                }
                foreach (var split in splits)
                {
                    if (split.Value(item))
                    {
                        (split.Key ? inserts : updates).Add(entity);
                        break;
                    }
                }
            }
            return new StorageableResult<T>
            {
                AsInsertable = new InsertableProvider<T>(client, inserts),
                AsUpdateable = new UpdateableProvider<T>(client, updates)
            };
        }
    }

    public class StorageableResult<T>
    {
        public InsertableProvider<T> AsInsertable { get; internal set; }
        public UpdateableProvider<T> AsUpdateable { get; internal set; }
    }
}
