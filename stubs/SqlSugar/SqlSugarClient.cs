// Replacement of the SqlSugar ORM package, written from this project's callers (JalleDex.Model,
// JalleDex.Data and the JalleDex Web API): it has only the members they call. Query expressions
// become SQL Server SQL with @p0... parameters, which runs through System.Data.SqlClient against
// ConnectionConfig.ConnectionString; rows are mapped onto the caller's types by column name.
//
// Files: Attributes.cs (attributes, enums, SugarParameter, SqlFunc), SqlSugarClient.cs (client,
// configuration, transactions, change tracking), Ado.cs (commands, parameters, row mapping),
// ExpressionToSql.cs (expression trees to SQL), Queryable.cs and JoinQueryable.cs (queries),
// Commands.cs (Insertable, Updateable, Deleteable, Storageable), Maintenance.cs (entity and
// database information).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar
{
    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }
        public DbType DbType { get; set; }
        /// <summary>Set by every caller; each command outside a transaction closes its own connection anyway (Ado.cs).</summary>
        public bool IsAutoCloseConnection { get; set; }
        public ConfigureExternalServices ConfigureExternalServices { get; set; }
    }

    public class ConfigureExternalServices
    {
        /// <summary>Called once per model property when the model is first read; may change the column (e.g. IsIgnore).</summary>
        public Action<PropertyInfo, EntityColumnInfo> EntityService { get; set; }
    }

    public partial class SqlSugarClient
    {
        private readonly List<KeyValuePair<object, Dictionary<string, object>>> tracked = new List<KeyValuePair<object, Dictionary<string, object>>>();

        public SqlSugarClient(ConnectionConfig config)
        {
            CurrentConnectionConfig = config;
            Ado = new AdoProvider(this);
            EntityMaintenance = new EntityMaintenance(this);
            DbMaintenance = new DbMaintenance(this);
        }

        public ConnectionConfig CurrentConnectionConfig { get; private set; }
        public AdoProvider Ado { get; private set; }
        public EntityMaintenance EntityMaintenance { get; private set; }
        public DbMaintenance DbMaintenance { get; private set; }

        public void BeginTran()
        {
            Ado.BeginTran();
        }

        public void CommitTran()
        {
            Ado.CommitTran();
        }

        public void RollbackTran()
        {
            Ado.RollbackTran();
        }

        public QueryableProvider<T> Queryable<T>()
        {
            return new QueryableProvider<T>(new QueryBuilder(this, new[] { typeof(T) }, null));
        }

        public InsertableProvider<T> Insertable<T>(T entity)
        {
            return new InsertableProvider<T>(this, new List<T> { entity });
        }

        public InsertableProvider<T> Insertable<T>(List<T> entities)
        {
            return new InsertableProvider<T>(this, entities);
        }

        public UpdateableProvider<T> Updateable<T>()
        {
            return new UpdateableProvider<T>(this, new List<T>());
        }

        public UpdateableProvider<T> Updateable<T>(T entity)
        {
            return new UpdateableProvider<T>(this, new List<T> { entity });
        }

        public UpdateableProvider<T> Updateable<T>(List<T> entities)
        {
            return new UpdateableProvider<T>(this, entities);
        }

        public DeleteableProvider<T> Deleteable<T>(T entity)
        {
            return new DeleteableProvider<T>(this, new List<T> { entity });
        }

        public StorageableProvider<T> Storageable<T>(T entity)
        {
            return new StorageableProvider<T>(this, new List<T> { entity });
        }

        /// <summary>
        /// Keeps a snapshot of the entity's column values; a later Updateable of the same object
        /// writes only the columns whose values changed since.
        /// </summary>
        public void Tracking<T>(T entity)
        {
            if (entity == null)
            {
                return;
            }
            tracked.RemoveAll(t => ReferenceEquals(t.Key, entity));
            tracked.Add(new KeyValuePair<object, Dictionary<string, object>>(entity, Snapshot(entity)));
        }

        public void ClearTracking()
        {
            tracked.Clear();
        }

        /// <summary>The snapshot Tracking took of this object, or null.</summary>
        internal Dictionary<string, object> GetTracked(object entity)
        {
            return tracked.Where(t => ReferenceEquals(t.Key, entity)).Select(t => t.Value).FirstOrDefault();
        }

        internal Dictionary<string, object> Snapshot(object entity)
        {
            return EntityMaintenance.GetEntityInfo(entity.GetType()).DbColumns
                .ToDictionary(c => c.PropertyName, c => c.PropertyInfo.GetValue(entity));
        }
    }
}
