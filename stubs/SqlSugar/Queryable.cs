// Part of the replacement of the SqlSugar ORM package, written from this project's callers (see SqlSugarClient.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SqlSugar
{
    /// <summary>
    /// The state of one query: its tables (aliases are the join lambda's parameter names; a
    /// one-table query has none), table hint, conditions, select list, order, and the SQL it
    /// makes:
    /// SELECT [TOP n ]list FROM [T1] [a] WITH(NOLOCK) INNER JOIN [T2] [b] WITH(NOLOCK) ON (...)
    /// WHERE (...) AND (...) ORDER BY ... [OFFSET n ROWS FETCH NEXT m ROWS ONLY]
    /// </summary>
    internal class QueryBuilder
    {
        private readonly SqlSugarClient client;
        private readonly ParameterBag bag;
        private readonly Type[] types;
        private readonly string[] aliases;
        private readonly List<KeyValuePair<JoinType, string>> joins = new List<KeyValuePair<JoinType, string>>();
        private readonly List<string> wheres = new List<string>();
        private readonly List<string> orderBys = new List<string>();
        private string hint = "";
        private string selectList;
        private readonly Dictionary<string, object> clientValues = new Dictionary<string, object>();
        private string mergedFrom;

        internal QueryBuilder(SqlSugarClient client, Type[] types, LambdaExpression joinExpression)
        {
            this.client = client;
            this.types = types;
            bag = new ParameterBag();
            if (joinExpression != null)
            {
                aliases = joinExpression.Parameters.Select(p => p.Name).ToArray();
                if (joinExpression.Body.Type == typeof(bool))
                {
                    // (a, b) => a.X == b.Y: FROM [T1] [a], [T2] [b] WHERE (...)
                    Where(joinExpression);
                    return;
                }
                var body = ExpressionToSql.StripConvert(joinExpression.Body);
                var newExpression = body as NewExpression;
                var items = (NewArrayExpression)(newExpression != null ? newExpression.Arguments[0] : body);
                var translator = Translator(joinExpression);
                for (int i = 0; i + 1 < items.Expressions.Count; i += 2)
                {
                    var joinType = (JoinType)ExpressionToSql.Evaluate(ExpressionToSql.StripConvert(items.Expressions[i]));
                    joins.Add(new KeyValuePair<JoinType, string>(joinType, translator.Predicate(items.Expressions[i + 1])));
                }
            }
        }

        private QueryBuilder(QueryBuilder inner)
        {
            client = inner.client;
            bag = inner.bag;
            types = new[] { typeof(object) };
            mergedFrom = "(" + inner.ToSql(null, false) + ") " + UtilMethods.Quote("MergeTable");
        }

        private ExpressionToSql Translator(LambdaExpression lambda)
        {
            return new ExpressionToSql(client, bag, lambda, aliases);
        }

        internal void With(string tableHint)
        {
            hint = tableHint == null ? "" : tableHint.Trim();
        }

        internal void Where(LambdaExpression predicate)
        {
            wheres.Add(Translator(predicate).Predicate(predicate.Body));
        }

        internal void Select(LambdaExpression selector)
        {
            selectList = string.Join(", ", Translator(selector).Projection(selector.Body, clientValues)
                .Select(p => p.Value == null ? p.Key : p.Key + " AS " + UtilMethods.Quote(p.Value)));
        }

        internal void OrderBy(string orderBy)
        {
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                orderBys.Add(orderBy);
            }
        }

        /// <summary>The query so far becomes the table of an outer query: SELECT * FROM (...) [MergeTable].</summary>
        internal QueryBuilder MergeTable()
        {
            return new QueryBuilder(this);
        }

        internal List<T> ToList<T>()
        {
            return Fill(client.Ado.Query<T>(ToSql(null, true), bag.List));
        }

        internal T First<T>()
        {
            return Fill(client.Ado.Query<T>(ToSql("TOP 1 ", true), bag.List)).FirstOrDefault();
        }

        /// <summary>Rows of a dynamic projection carry the projection's client values (see ExpressionToSql.Projection).</summary>
        private List<T> Fill<T>(List<T> rows)
        {
            foreach (var row in rows.OfType<IDictionary<string, object>>())
            {
                foreach (var value in clientValues)
                {
                    row[value.Key] = value.Value;
                }
            }
            return rows;
        }

        internal T Single<T>()
        {
            var list = client.Ado.Query<T>(ToSql("TOP 2 ", true), bag.List);
            if (list.Count > 1)
            {
                throw new SqlSugarException("Single: the query returned more than one row");
            }
            return list.FirstOrDefault();
        }

        internal int Count()
        {
            string sql = "SELECT COUNT(1) FROM " + From() + WhereSql();
            return Convert.ToInt32(client.Ado.Run(sql, bag.List, c => c.ExecuteScalar()));
        }

        internal TResult Aggregate<TResult>(string function, LambdaExpression selector)
        {
            string sql = "SELECT " + function + "(" + Translator(selector).Value(selector.Body) + ") FROM " + From() + WhereSql();
            return (TResult)UtilMethods.ChangeType(client.Ado.Run(sql, bag.List, c => c.ExecuteScalar()), typeof(TResult));
        }

        /// <summary>Page pageIndex (from 1) of pageSize rows; ordered by the primary key when no order is given.</summary>
        internal List<T> ToPageList<T>(int pageIndex, int pageSize)
        {
            if (pageIndex < 1)
            {
                pageIndex = 1;
            }
            string sql = ToSql(null, false) + " ORDER BY " + (orderBys.Count > 0 ? string.Join(", ", orderBys) : DefaultOrder())
                + " OFFSET " + ((pageIndex - 1) * pageSize) + " ROWS FETCH NEXT " + pageSize + " ROWS ONLY";
            return Fill(client.Ado.Query<T>(sql, bag.List));
        }

        internal string ToSql(string top, bool withOrder)
        {
            string sql = "SELECT " + top + SelectList() + " FROM " + From() + WhereSql();
            if (withOrder && orderBys.Count > 0)
            {
                sql += " ORDER BY " + string.Join(", ", orderBys);
            }
            return sql;
        }

        private string SelectList()
        {
            if (selectList != null)
            {
                return selectList;
            }
            var columns = mergedFrom != null ? new List<EntityColumnInfo>() : client.EntityMaintenance.GetEntityInfo(types[0]).DbColumns;
            if (columns.Count == 0)
            {
                return "*";
            }
            return string.Join(", ", columns.Select(c => Qualify(0, c.DbColumnName)
                + (c.DbColumnName == c.PropertyName ? "" : " AS " + UtilMethods.Quote(c.PropertyName))));
        }

        private string From()
        {
            if (mergedFrom != null)
            {
                return mergedFrom;
            }
            string tableHint = hint == "" ? "" : " " + hint;
            string sql = Table(0) + tableHint;
            for (int i = 1; i < types.Length; i++)
            {
                if (joins.Count == 0)
                {
                    sql += ", " + Table(i) + tableHint;
                    continue;
                }
                string join = joins[i - 1].Key == JoinType.Left ? "LEFT JOIN" : "INNER JOIN";
                sql += " " + join + " " + Table(i) + tableHint + " ON " + joins[i - 1].Value;
            }
            return sql;
        }

        private string Table(int index)
        {
            string table = UtilMethods.Quote(client.EntityMaintenance.GetTableName(types[index]));
            return aliases == null ? table : table + " " + UtilMethods.Quote(aliases[index]);
        }

        private string Qualify(int index, string column)
        {
            return aliases == null ? UtilMethods.Quote(column) : UtilMethods.Quote(aliases[index]) + "." + UtilMethods.Quote(column);
        }

        private string WhereSql()
        {
            return wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", wheres);
        }

        private string DefaultOrder()
        {
            if (mergedFrom == null)
            {
                var info = client.EntityMaintenance.GetEntityInfo(types[0]);
                var key = info.PrimaryKey ?? info.DbColumns.FirstOrDefault();
                if (key != null)
                {
                    return Qualify(0, key.DbColumnName);
                }
            }
            return "(SELECT NULL)";
        }
    }

    /// <summary>A query of one table (or of the rows of a Select or MergeTable).</summary>
    public class QueryableProvider<T>
    {
        internal readonly QueryBuilder Builder;

        internal QueryableProvider(QueryBuilder builder)
        {
            Builder = builder;
        }

        public QueryableProvider<T> With(string tableHint)
        {
            Builder.With(tableHint);
            return this;
        }

        public QueryableProvider<T> Where(Expression<Func<T, bool>> predicate)
        {
            Builder.Where(predicate);
            return this;
        }

        public QueryableProvider<T> WhereIF(bool isWhere, Expression<Func<T, bool>> predicate)
        {
            if (isWhere)
            {
                Builder.Where(predicate);
            }
            return this;
        }

        public QueryableProvider<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
        {
            Builder.Select(selector);
            return new QueryableProvider<TResult>(Builder);
        }

        public QueryableProvider<T> MergeTable()
        {
            return new QueryableProvider<T>(Builder.MergeTable());
        }

        public QueryableProvider<T> OrderBy(string orderBy)
        {
            Builder.OrderBy(orderBy);
            return this;
        }

        public List<T> ToList()
        {
            return Builder.ToList<T>();
        }

        /// <summary>The rows as TResult (e.g. object), each row first made as T.</summary>
        public List<TResult> ToList<TResult>()
        {
            return Builder.ToList<T>().Cast<TResult>().ToList();
        }

        public List<T> ToPageList(int pageIndex, int pageSize)
        {
            return Builder.ToPageList<T>(pageIndex, pageSize);
        }

        /// <summary>The first row, or the type's default when there is none.</summary>
        public T First()
        {
            return Builder.First<T>();
        }

        public T First(Expression<Func<T, bool>> predicate)
        {
            Builder.Where(predicate);
            return Builder.First<T>();
        }

        /// <summary>The only row, or the type's default when there is none; more than one row throws.</summary>
        public T Single()
        {
            return Builder.Single<T>();
        }

        public bool Any()
        {
            return Builder.Count() > 0;
        }

        public bool Any(Expression<Func<T, bool>> predicate)
        {
            Builder.Where(predicate);
            return Builder.Count() > 0;
        }

        public int Count()
        {
            return Builder.Count();
        }
    }
}
