// Replacement for the maker's OTH.Common.ClsExtensionMethods: small conversion and test helpers on
// values read from DataRows (object), strings, numbers, tables and row sequences.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OTH.Common
{
    public static class ClsExtensionMethods
    {
        private static readonly Random _random = new Random();

        #region Null and empty tests
        /// <summary>True for null and DBNull.</summary>
        public static bool IsNull(this object value)
        {
            return value == null || value is DBNull;
        }

        public static bool IsNotNull(this object value)
        {
            return !value.IsNull();
        }

        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool IsFasle(this bool value)
        {
            return !value;
        }

        public static bool IsRowCountGreater0(this DataTable table)
        {
            return table != null && table.Rows.Count > 0;
        }

        public static bool IsNotNullAndAny<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool IsNullOrNotAny<T>(this IEnumerable<T> source)
        {
            return !source.IsNotNullAndAny();
        }

        /// <summary>True for DateTime.MinValue, the value toDateTime gives for a null date column.</summary>
        public static bool IsNullDateInDB(this DateTime value)
        {
            return value == DateTime.MinValue;
        }
        #endregion

        #region Conversions
        /// <summary>Text of the value; null and DBNull give "".</summary>
        public static string toVString(this object value)
        {
            return value.IsNull() ? "" : value.ToString();
        }

        /// <summary>Null, DBNull and blank text give 0; other values must convert (invariant or current culture).</summary>
        public static decimal toDecimal(this object value)
        {
            if (value.IsNull()) return 0m;
            string text = value as string;
            if (text != null)
            {
                if (text.Trim() == "") return 0m;
                decimal result;
                if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result)) return result;
                return decimal.Parse(text, NumberStyles.Any, CultureInfo.CurrentCulture);
            }
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public static decimal ToDecimal(this object value)
        {
            return value.toDecimal();
        }

        /// <summary>Like toDecimal, but anything that does not convert gives 0 instead of throwing.</summary>
        public static decimal toDecimalForce0(this object value)
        {
            try { return value.toDecimal(); }
            catch (Exception) { return 0m; }
        }

        public static short toInt16(this object value)
        {
            return Convert.ToInt16(Math.Round(value.toDecimal(), MidpointRounding.AwayFromZero));
        }

        public static long toInt64(this object value)
        {
            return Convert.ToInt64(Math.Round(value.toDecimal(), MidpointRounding.AwayFromZero));
        }

        /// <summary>"1", "true" (any case) and non-zero numbers are true; null and blank are false.</summary>
        public static bool toBool(this object value)
        {
            if (value.IsNull()) return false;
            if (value is bool) return (bool)value;
            string text = value.ToString().Trim();
            if (text == "") return false;
            bool b;
            if (bool.TryParse(text, out b)) return b;
            return value.toDecimalForce0() != 0m;
        }

        /// <summary>Null and DBNull give DateTime.MinValue (see IsNullDateInDB).</summary>
        public static DateTime toDateTime(this object value)
        {
            if (value.IsNull() || value.ToString().Trim() == "") return DateTime.MinValue;
            if (value is DateTime) return (DateTime)value;
            return Convert.ToDateTime(value, CultureInfo.CurrentCulture);
        }

        public static string toStringChuan(this DateTime value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        public static decimal toRound(this decimal value, int decimals, MidpointRounding mode)
        {
            return Math.Round(value, decimals, mode);
        }

        public static decimal toAbs(this decimal value)
        {
            return Math.Abs(value);
        }

        public static decimal toSUMDecimal(this IEnumerable<decimal> values)
        {
            return values == null ? 0m : values.Sum();
        }
        #endregion

        #region Strings
        public static string toVFormat(this string format, params object[] args)
        {
            return string.Format(format ?? "", args);
        }

        /// <summary>SQL text literal for PostgreSQL: the value in single quotes with quotes doubled; null gives ''.</summary>
        public static string toPgVAR(this string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>Null-safe Contains; an empty or null part is never contained.</summary>
        public static bool forceContains(this string value, string part)
        {
            if (string.IsNullOrEmpty(part)) return false;
            return (value ?? "").Contains(part);
        }

        /// <summary>Null-safe equality ignoring case, null counting as "" (callers compare the same boolean
        /// column text with "True" and with "true").</summary>
        public static bool forceEqual(this string value, string other)
        {
            return string.Equals(value ?? "", other ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value ?? "", other ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Case-insensitive Contains; an empty or null part is never contained.</summary>
        public static bool ContainsIgnoreCase(this string value, string part)
        {
            if (string.IsNullOrEmpty(part)) return false;
            return (value ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string[] split(this string value, string separator)
        {
            return (value ?? "").Split(new string[] { separator }, StringSplitOptions.None);
        }

        /// <summary>Puts fix before and after the text unless it is already there, e.g. "K1|K2" with "|" gives "|K1|K2|".</summary>
        public static string addBothfixString(this string value, string fix)
        {
            string text = value ?? "";
            if (!text.StartsWith(fix)) text = fix + text;
            if (!text.EndsWith(fix) || text.Length == fix.Length) text = text + fix;
            return text;
        }

        /// <summary>Random text of upper-case letters and digits.</summary>
        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            StringBuilder sb = new StringBuilder(length);
            lock (_random)
            {
                for (int i = 0; i < length; i++) sb.Append(chars[_random.Next(chars.Length)]);
            }
            return sb.ToString();
        }
        #endregion

        #region JSON (Json.NET)
        public static string ToJsonNewtonSerialize(this object value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }

        /// <summary>Reads json as T; members that fail to convert are skipped instead of throwing.</summary>
        public static T ToJsonNewtonDeSerializeIgnoreError<T>(this string json)
        {
            Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.Error = (sender, args) => args.ErrorContext.Handled = true;
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json ?? "", settings);
        }

        /// <summary>The table's rows as a list of T, matched by column and property name.</summary>
        public static List<T> ToListByNewtonJson<T>(this DataTable table)
        {
            return table.ToJsonNewtonSerialize().ToJsonNewtonDeSerializeIgnoreError<List<T>>() ?? new List<T>();
        }
        #endregion

        #region Sequences
        public static void ForEachIfNotNull<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null) return;
            foreach (T item in source.ToList()) action(item);
        }

        public static List<T> CastToList<T>(this System.Collections.IEnumerable source)
        {
            return source == null ? new List<T>() : source.Cast<T>().ToList();
        }

        /// <summary>See Ctrl.LinQ.LINQToDataTable.</summary>
        public static DataTable LINQToDataTable<T>(this IEnumerable<T> items)
        {
            return Ctrl.LinQ.LINQToDataTable(items);
        }

        /// <summary>First row, or when there is none a blank row (of an empty table).</summary>
        public static DataRow FirstOrNew(this IEnumerable<DataRow> rows)
        {
            DataRow first = rows == null ? null : rows.FirstOrDefault();
            return first ?? new DataTable().NewRow();
        }
        #endregion
    }
}
