// Replacement for the maker's OTH.Common.Gas.CommonMethod: logs a caught exception with the method and
// arguments it came from and hands it back to be thrown; small string tests.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace OTH.Common.Gas
{
    public static class CommonMethod
    {
        /// <summary>Writes the error, the failing method and its arguments to the trace log and returns ex unchanged for the caller to throw.</summary>
        public static Exception LogException(this Exception ex, MethodBase method, params object[] args)
        {
            string where = method == null ? "" : (method.DeclaringType == null ? "" : method.DeclaringType.FullName + ".") + method.Name;
            string values = args == null ? "" : string.Join(", ", args.Select(a => a == null ? "null" : a.ToString()));
            Trace.TraceError("{0}({1}): {2}", where, values, ex);
            return ex;
        }

        public static bool EqualsIgnoreCase(string value, string other)
        {
            return string.Equals(value ?? "", other ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when value contains every one of parts, ignoring case.</summary>
        public static bool ContainsIgnoreCaseByAnd(string value, string[] parts)
        {
            string text = value ?? "";
            return parts != null && parts.All(p => !string.IsNullOrEmpty(p) && text.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
