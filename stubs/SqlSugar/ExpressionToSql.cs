// Part of the replacement of the SqlSugar ORM package, written from this project's callers (see SqlSugarClient.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar
{
    /// <summary>The @p0, @p1... parameters of one statement.</summary>
    internal class ParameterBag
    {
        internal readonly List<SugarParameter> List = new List<SugarParameter>();

        internal string Add(object value)
        {
            string name = "@p" + List.Count;
            List.Add(new SugarParameter(name, value));
            return name;
        }

        /// <summary>A column value; the column's type gives the parameter's type when the value is null.</summary>
        internal string AddTyped(object value, Type type)
        {
            string name = Add(value);
            List[List.Count - 1].ValueType = type;
            return name;
        }
    }

    /// <summary>
    /// Turns the body of one lambda into SQL Server SQL. The lambda's parameters stand for the
    /// query's tables by position: parameter i is the table with alias aliases[i] (no alias for a
    /// one-table query). Every part that reads no lambda parameter (captured variables, member
    /// chains, method calls) is evaluated here and goes in as a parameter.
    /// </summary>
    internal class ExpressionToSql
    {
        private readonly SqlSugarClient client;
        private readonly ParameterBag bag;
        private readonly Dictionary<ParameterExpression, string> aliases = new Dictionary<ParameterExpression, string>();

        internal ExpressionToSql(SqlSugarClient client, ParameterBag bag, LambdaExpression lambda, IList<string> tableAliases)
        {
            this.client = client;
            this.bag = bag;
            for (int i = 0; i < lambda.Parameters.Count; i++)
            {
                aliases[lambda.Parameters[i]] = tableAliases == null ? null : tableAliases[i];
            }
        }

        /// <summary>A condition (WHERE, ON).</summary>
        internal string Predicate(Expression e)
        {
            return Predicate(e, true);
        }

        /// <summary>A condition; a bool value (column, CASE) becomes "value = 1" only when asValue allows it.</summary>
        private string Predicate(Expression e, bool asValue)
        {
            e = StripConvert(e);
            if (!DependsOnRow(e))
            {
                return true.Equals(Evaluate(e)) ? "1=1" : "1=2";
            }
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse:
                    var operands = new List<Expression>();
                    Flatten(e, e.NodeType, operands);
                    return "(" + string.Join(e.NodeType == ExpressionType.AndAlso ? " AND " : " OR ", operands.Select(Predicate)) + ")";
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    return Compare((BinaryExpression)e);
                case ExpressionType.Call:
                    string sql = MethodPredicate((MethodCallExpression)e);
                    if (sql != null)
                    {
                        return sql;
                    }
                    break;
            }
            if (!asValue)
            {
                throw new NotSupportedException("SqlSugar replacement cannot translate the condition: " + e);
            }
            return "(" + Value(e) + " = 1)";
        }

        /// <summary>A value (select list, SET, operand of a comparison).</summary>
        internal string Value(Expression e)
        {
            e = StripConvert(e);
            if (!DependsOnRow(e))
            {
                // Whole-number constants written in the lambda go in as text; everything else as parameters.
                var constant = e as ConstantExpression;
                if (constant != null && (constant.Value is int || constant.Value is long || constant.Value is short || constant.Value is byte))
                {
                    return Convert.ToString(constant.Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                return Parameter(Evaluate(e));
            }
            switch (e.NodeType)
            {
                case ExpressionType.MemberAccess:
                    var member = (MemberExpression)e;
                    if (IsColumn(member))
                    {
                        return Column(member);
                    }
                    break;
                // Subtraction is the only arithmetic translated here; SqlSugar also translates +
                // between columns and values, which throws NotSupportedException in this stub.
                case ExpressionType.Subtract:
                    var subtract = (BinaryExpression)e;
                    return "(" + Value(subtract.Left) + " - " + Value(subtract.Right) + ")";
                case ExpressionType.Conditional:
                    var conditional = (ConditionalExpression)e;
                    return "(CASE WHEN " + Predicate(conditional.Test) + " THEN " + Value(conditional.IfTrue) + " ELSE " + Value(conditional.IfFalse) + " END)";
                case ExpressionType.Call:
                    string sql = MethodValue((MethodCallExpression)e);
                    if (sql != null)
                    {
                        return sql;
                    }
                    break;
            }
            if (e.Type == typeof(bool) || e.Type == typeof(bool?))
            {
                return "(CASE WHEN " + Predicate(e, false) + " THEN 1 ELSE 0 END)";
            }
            throw new NotSupportedException("SqlSugar replacement cannot translate the expression: " + e);
        }

        /// <summary>The select list of a projection: (SQL, column alias) pairs; the alias is null for a single value.
        /// A member that reads no row and is no SQL value (a captured list) is selected as NULL and its value goes in
        /// clientValues, for the rows to carry.</summary>
        internal List<KeyValuePair<string, string>> Projection(Expression body, Dictionary<string, object> clientValues = null)
        {
            body = StripConvert(body);
            var list = new List<KeyValuePair<string, string>>();
            var newExpression = body as NewExpression;
            var init = body as MemberInitExpression;
            if (newExpression != null && newExpression.Members != null)
            {
                for (int i = 0; i < newExpression.Arguments.Count; i++)
                {
                    if (clientValues != null && !DependsOnRow(newExpression.Arguments[i])
                        && newExpression.Arguments[i].Type != typeof(object) && !UtilMethods.IsSimpleType(newExpression.Arguments[i].Type))
                    {
                        clientValues[MemberName(newExpression.Members[i])] = Evaluate(newExpression.Arguments[i]);
                        list.Add(new KeyValuePair<string, string>("NULL", MemberName(newExpression.Members[i])));
                        continue;
                    }
                    list.Add(new KeyValuePair<string, string>(Value(newExpression.Arguments[i]), MemberName(newExpression.Members[i])));
                }
            }
            else if (init != null)
            {
                foreach (var binding in init.Bindings.OfType<MemberAssignment>())
                {
                    list.Add(new KeyValuePair<string, string>(Value(binding.Expression), binding.Member.Name));
                }
            }
            else
            {
                list.Add(new KeyValuePair<string, string>(Value(body), null));
            }
            return list;
        }

        /// <summary>The property names of it => new { it.A, it.B } or it => it.A.</summary>
        internal static List<string> MemberNames(Expression body)
        {
            body = StripConvert(body);
            var newExpression = body as NewExpression;
            var items = newExpression != null ? newExpression.Arguments.ToList() : new List<Expression> { body };
            return items.Select(a => ((MemberExpression)StripConvert(a)).Member.Name).ToList();
        }

        /// <summary>The SET list of it => it.A == x (&amp;&amp; it.B == y) or it => new T { A = x }: (column, value SQL) pairs.</summary>
        internal List<KeyValuePair<string, string>> Assignments(Expression body)
        {
            body = StripConvert(body);
            var list = new List<KeyValuePair<string, string>>();
            var init = body as MemberInitExpression;
            if (init != null)
            {
                foreach (var binding in init.Bindings.OfType<MemberAssignment>())
                {
                    list.Add(new KeyValuePair<string, string>(ColumnName(init.Type, binding.Member.Name), Value(binding.Expression)));
                }
                return list;
            }
            var binary = body as BinaryExpression;
            if (binary != null && binary.NodeType == ExpressionType.AndAlso)
            {
                list.AddRange(Assignments(binary.Left));
                list.AddRange(Assignments(binary.Right));
                return list;
            }
            if (binary != null && binary.NodeType == ExpressionType.Equal)
            {
                var member = (MemberExpression)StripConvert(binary.Left);
                list.Add(new KeyValuePair<string, string>(ColumnName(member.Expression.Type, member.Member.Name), Value(binary.Right)));
                return list;
            }
            throw new NotSupportedException("SqlSugar replacement cannot read the SET expression: " + body);
        }

        /// <summary>The operands of a chain a &amp;&amp; b &amp;&amp; c (or of ||), in order.</summary>
        private static void Flatten(Expression e, ExpressionType type, List<Expression> operands)
        {
            e = StripConvert(e);
            if (e.NodeType == type)
            {
                Flatten(((BinaryExpression)e).Left, type, operands);
                Flatten(((BinaryExpression)e).Right, type, operands);
            }
            else
            {
                operands.Add(e);
            }
        }

        private string Compare(BinaryExpression e)
        {
            bool equality = e.NodeType == ExpressionType.Equal || e.NodeType == ExpressionType.NotEqual;
            if (equality && IsNullConstant(e.Right))
            {
                return "(" + Value(e.Left) + (e.NodeType == ExpressionType.Equal ? " IS NULL)" : " IS NOT NULL)");
            }
            if (equality && IsNullConstant(e.Left))
            {
                return "(" + Value(e.Right) + (e.NodeType == ExpressionType.Equal ? " IS NULL)" : " IS NOT NULL)");
            }
            return "(" + Value(e.Left) + " " + Operator(e.NodeType) + " " + Value(e.Right) + ")";
        }

        private bool IsNullConstant(Expression e)
        {
            return !DependsOnRow(e) && Evaluate(e) == null;
        }

        private string MethodPredicate(MethodCallExpression call)
        {
            var method = call.Method;
            if (method.Name == "Contains" && method.DeclaringType == typeof(Enumerable) && !DependsOnRow(call.Arguments[0]))
            {
                // Enumerable.Contains(list, column): IN (...)
                var values = ((IEnumerable)Evaluate(call.Arguments[0]) ?? new object[0]).Cast<object>().ToList();
                if (values.Count == 0)
                {
                    return "(1=2)";
                }
                return "(" + Value(call.Arguments[1]) + " IN (" + string.Join(",", values.Select(Parameter)) + "))";
            }
            // Only Contains and StartsWith of string become LIKE here. SqlSugar also translates
            // EndsWith and string.IsNullOrEmpty, which reach the NotSupportedException in
            // Predicate or Value in this stub.
            if (method.DeclaringType == typeof(string))
            {
                switch (method.Name)
                {
                    case "Contains":
                        return Like(call.Object, call.Arguments[0], "%", "%");
                    case "StartsWith":
                        return Like(call.Object, call.Arguments[0], "", "%");
                }
            }
            if (method.DeclaringType == typeof(SqlFunc))
            {
                switch (method.Name)
                {
                    case "Between":
                        return "(" + Value(call.Arguments[0]) + " BETWEEN " + Value(call.Arguments[1]) + " AND " + Value(call.Arguments[2]) + ")";
                    case "HasValue":
                        return "(" + Value(call.Arguments[0]) + " IS NOT NULL)";
                }
            }
            return null;
        }

        /// <summary>column LIKE @p with the (captured) pattern between before and after.</summary>
        private string Like(Expression text, Expression pattern, string before, string after)
        {
            return "(" + Value(text) + " LIKE " + Parameter(before + Evaluate(pattern) + after) + ")";
        }

        private string MethodValue(MethodCallExpression call)
        {
            var method = call.Method;
            if (method.Name == "ToString" && call.Object != null && call.Arguments.Count == 0)
            {
                return call.Object.Type == typeof(string) ? Value(call.Object) : "CAST(" + Value(call.Object) + " AS NVARCHAR(4000))";
            }
            if (method.DeclaringType == typeof(string) && method.Name == "Trim" && call.Arguments.Count == 0)
            {
                return "LTRIM(RTRIM(" + Value(call.Object) + "))";
            }
            if (method.DeclaringType == typeof(Convert) && call.Arguments.Count == 1 && (method.Name == "ToInt32" || method.Name == "ToBoolean"))
            {
                return "CAST(" + Value(call.Arguments[0]) + (method.Name == "ToInt32" ? " AS INT)" : " AS BIT)");
            }
            return null;
        }

        private static string Operator(ExpressionType type)
        {
            switch (type)
            {
                case ExpressionType.Equal: return "=";
                case ExpressionType.NotEqual: return "<>";
                case ExpressionType.LessThan: return "<";
                case ExpressionType.LessThanOrEqual: return "<=";
                case ExpressionType.GreaterThan: return ">";
                case ExpressionType.GreaterThanOrEqual: return ">=";
            }
            throw new NotSupportedException("SqlSugar replacement cannot translate the operator " + type);
        }

        private string Parameter(object value)
        {
            return value == null ? "NULL" : bag.Add(value);
        }

        private bool IsColumn(MemberExpression member)
        {
            var parameter = member.Expression == null ? null : StripConvert(member.Expression) as ParameterExpression;
            return parameter != null && aliases.ContainsKey(parameter);
        }

        private string Column(MemberExpression member)
        {
            var parameter = (ParameterExpression)StripConvert(member.Expression);
            string alias = aliases[parameter];
            string column = UtilMethods.Quote(ColumnName(parameter.Type, member.Member.Name));
            return alias == null ? column : UtilMethods.Quote(alias) + "." + column;
        }

        private string ColumnName(Type type, string propertyName)
        {
            var column = client.EntityMaintenance.GetEntityInfo(type).Find(propertyName);
            return column != null ? column.DbColumnName : propertyName;
        }

        private static string MemberName(MemberInfo member)
        {
            return member is MethodInfo && member.Name.StartsWith("get_") ? member.Name.Substring(4) : member.Name;
        }

        internal static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked || e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        private bool DependsOnRow(Expression e)
        {
            var finder = new ParameterFinder(aliases);
            finder.Visit(e);
            return finder.Found;
        }

        /// <summary>The value of an expression that reads no row, computed here.</summary>
        internal static object Evaluate(Expression e)
        {
            var constant = e as ConstantExpression;
            if (constant != null)
            {
                return constant.Value;
            }
            var member = e as MemberExpression;
            if (member != null)
            {
                object target = member.Expression == null ? null : Evaluate(member.Expression);
                var field = member.Member as FieldInfo;
                object value = field != null ? field.GetValue(target) : ((PropertyInfo)member.Member).GetValue(target);
                return value;
            }
            try
            {
                return Expression.Lambda(e).Compile().DynamicInvoke();
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private class ParameterFinder : ExpressionVisitor
        {
            private readonly Dictionary<ParameterExpression, string> parameters;
            internal bool Found;

            internal ParameterFinder(Dictionary<ParameterExpression, string> parameters)
            {
                this.parameters = parameters;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                if (parameters.ContainsKey(node))
                {
                    Found = true;
                }
                return node;
            }
        }
    }
}
