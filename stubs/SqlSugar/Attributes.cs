// Part of the replacement of the SqlSugar ORM package, written from this project's callers (see SqlSugarClient.cs).
using System;
using System.Data;

namespace SqlSugar
{
    /// <summary>Table name of a model class; without it the class name is the table name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }
    }

    /// <summary>Column settings of a model property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        /// <summary>The property is no column: it is never read or written.</summary>
        public bool IsIgnore { get; set; }
    }

    public enum DbType
    {
        SqlServer
    }

    public enum JoinType
    {
        Inner,
        Left
    }

    /// <summary>Table hints for Queryable(...).With(...).</summary>
    public static class SqlWith
    {
        public const string NoLock = "WITH(NOLOCK)";
    }

    /// <summary>
    /// The joins of a multi-table Queryable: pairs of JoinType and ON condition, in table order
    /// from the second table on. Only read as an expression, never run.
    /// </summary>
    public class JoinQueryInfos
    {
        public JoinQueryInfos(params object[] joinTypeAndConditions)
        {
        }
    }

    /// <summary>SQL functions usable inside query expressions; translated, never run.</summary>
    public static class SqlFunc
    {
        /// <summary>value BETWEEN start AND end</summary>
        public static bool Between(object value, object start, object end)
        {
            throw new NotSupportedException("SqlFunc.Between is only for query expressions");
        }

        /// <summary>The value is not NULL.</summary>
        public static bool HasValue(object value)
        {
            throw new NotSupportedException("SqlFunc.HasValue is only for query expressions");
        }
    }

    /// <summary>A named parameter of Ado calls; output and return values are copied back into Value.</summary>
    public class SugarParameter
    {
        public SugarParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public SugarParameter(string name, object value, bool isOutput)
            : this(name, value)
        {
            if (isOutput)
            {
                Direction = ParameterDirection.Output;
            }
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        /// <summary>The CLR type of the column a null value is meant for.</summary>
        internal Type ValueType { get; set; }
    }

    public class SqlSugarException : Exception
    {
        public SqlSugarException(string message)
            : base(message)
        {
        }
    }
}
