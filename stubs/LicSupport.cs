// Replacement for the maker's License.LicSupport: the licence reader. No licence is installed with this
// library, so while licence checking is on (bNOTCHECK_LICENSED false, the default) every licence datum
// refuses with an exception; nothing (key, flag value or date) makes it hand out a value.
using System;

namespace License
{
    public static class LicSupport
    {
        /// <summary>Settable because callers set it; reading a datum still refuses while it is false.</summary>
        public static bool bNOTCHECK_LICENSED = false;

        public static string TenSYT { get { return Refuse("TenSYT"); } }
        public static string TenBV { get { return Refuse("TenBV"); } }
        public static string DiaChi { get { return Refuse("DiaChi"); } }
        public static string MSThue { get { return Refuse("MSThue"); } }
        public static string SoFax { get { return Refuse("SoFax"); } }
        public static string Email { get { return Refuse("Email"); } }
        public static string DienThoai { get { return Refuse("DienThoai"); } }

        private static string Refuse(string datum)
        {
            if (!bNOTCHECK_LICENSED)
                throw new InvalidOperationException("No licence is installed: the licence datum " + datum + " cannot be read.");
            return "";
        }
    }
}
