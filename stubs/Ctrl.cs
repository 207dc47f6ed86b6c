// Replacement for the maker's Ctrl helpers: Number (lenient number reading), TextV2 (fill text values),
// Other (change log text), LinQ (query results to a DataTable) and TimeElapsed (timing to the trace log).
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using OTH.Common;

namespace Ctrl
{
    public static class Number
    {
        /// <summary>Number in value; null, blank or unreadable gives 0.</summary>
        public static decimal ToDecimal(object value)
        {
            return value.toDecimalForce0();
        }
    }

    public static class TextV2
    {
        /// <summary>Sets every entry of texts to value.</summary>
        public static void Set(string[] texts, string value)
        {
            for (int i = 0; i < texts.Length; i++) texts[i] = value;
        }
    }

    public static class Other
    {
        /// <summary>"label: [old] -> [new]; " when the two differ, else "".</summary>
        public static string GetDiff(string oldValue, string newValue, string label)
        {
            if ((oldValue ?? "") == (newValue ?? "")) return "";
            return label + ": [" + oldValue + "] -> [" + newValue + "]; ";
        }
    }

    public static class LinQ
    {
        /// <summary>One column per public property of T (nullable types unwrapped), one row per item.</summary>
        public static DataTable LINQToDataTable<T>(IEnumerable<T> items)
        {
            DataTable dt = new DataTable();
            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in props)
                dt.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            if (items == null) return dt;
            foreach (T item in items)
                dt.Rows.Add(props.Select(p => p.GetValue(item, null) ?? DBNull.Value).ToArray());
            return dt;
        }
    }

    public static class TimeElapsed
    {
        private static readonly Stopwatch _watch = new Stopwatch();
        private static string _label = "";

        public static void Start(string label)
        {
            _label = label;
            _watch.Restart();
        }

        /// <summary>Writes the label and the time since Start to the trace log.</summary>
        public static void Stop()
        {
            _watch.Stop();
            Trace.WriteLine(_label + ": " + _watch.ElapsedMilliseconds + " ms");
        }
    }
}
