// Replacement for the maker's OTH.Adapter.ClsDBStruc: questions about the database structure.
using Npgsql;
using NpgsqlTypes;

namespace OTH.Adapter
{
    public static class ClsDBStruc
    {
        /// <summary>True when the table (schema.name) exists and has an oid column, either the old system one or its own.</summary>
        public static bool CheckExistsOidTable(string pTable)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT count(*) FROM pg_attribute WHERE attrelid = to_regclass(:tbl) AND attname = 'oid' AND NOT attisdropped", LibraryApp.ClsConnection.conn))
            {
                cmd.Parameters.Add(new NpgsqlParameter("tbl", NpgsqlDbType.Text)).Value = pTable ?? "";
                return System.Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }
    }
}
