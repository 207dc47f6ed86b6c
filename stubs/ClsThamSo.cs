// Replacement for the maker's LibraryApp.ClsThamSo: reads one system parameter (table current.system) by name.
using System;
using Npgsql;
using NpgsqlTypes;

namespace LibraryApp
{
    public static class ClsThamSo
    {
        /// <summary>Value (giatri) of the current.system row named pTenTS, name matched ignoring case; "" when absent or null.</summary>
        public static string GetThamSo(string pTenTS)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT giatri FROM current.system WHERE upper(tents) = upper(:tents) LIMIT 1", ClsConnection.conn))
            {
                cmd.Parameters.Add(new NpgsqlParameter("tents", NpgsqlDbType.Varchar)).Value = pTenTS ?? "";
                object value = cmd.ExecuteScalar();
                return value == null || value is DBNull ? "" : value.ToString();
            }
        }
    }
}
