// Replacement for the maker's License.LicSupport: the licence reader. No licence is installed with this
// library, so every licence datum refuses with an exception, whatever bNOTCHECK_LICENSED holds; nothing
// (key, flag value or date) makes it hand out a value.
using System;

namespace License
{
    public static class LicSupport
    {
        /// <summary>Settable because callers set it; reading a datum refuses whatever its value.</summary>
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
            throw new InvalidOperationException("No licence is installed: the licence datum " + datum + " cannot be read.");
        }
    }
}
