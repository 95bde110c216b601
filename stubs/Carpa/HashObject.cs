// Stand-in for the Carpa.Web.Script hash types of the Carpa web framework (not served by any
// package feed): a case-insensitive string-keyed row and a list of such rows, with only the
// members that GarveVio and JalleDex's ToolAudit call.
using System;
using System.Collections.Generic;

namespace Carpa.Web.Script
{
    /// <summary>
    /// A row of named values; names are compared without regard to case.
    /// </summary>
    public interface IHashObject : IDictionary<string, object>
    {
        /// <summary>The value under key converted to T, or default(T) when it is missing or DBNull.</summary>
        T GetValue<T>(string key);

        /// <summary>The value under key converted to T, or defaultValue when it is missing or DBNull.</summary>
        T GetValue<T>(string key, T defaultValue);

        /// <summary>Copies every entry into target, replacing entries of the same name.</summary>
        void CopyTo(IHashObject target);
    }

    public class HashObject : Dictionary<string, object>, IHashObject
    {
        public HashObject()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public T GetValue<T>(string key)
        {
            return GetValue(key, default(T));
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            object value;
            if (!TryGetValue(key, out value) || value == null || value is DBNull)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type);
        }

        public void CopyTo(IHashObject target)
        {
            foreach (KeyValuePair<string, object> pair in this)
            {
                target[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// A list of rows.
    /// </summary>
    public interface IHashObjectList : IList<IHashObject>
    {
    }

    public class HashObjectList : List<IHashObject>, IHashObjectList
    {
    }
}
