// Replacement for the maker's OTH.ClsPostgres.CmdPgSQL: the query helpers that HosFees.DataAccess.Postgres
// does not already have, over the same shared connection (LibraryApp.ClsConnection.conn).
using System;
using System.Collections;
using System.Data;
using Npgsql;

namespace OTH.ClsPostgres
{
    public static class CmdPgSQL
    {
        /// <summary>Fills a table from a prepared command; a command without a connection runs on the shared one, a blank command gives an empty table.</summary>
        public static DataTable GetDataTableByNpgsqlCommand(NpgsqlCommand cmd)
        {
            DataTable dt = new DataTable();
            if (string.IsNullOrWhiteSpace(cmd.CommandText)) return dt;
            if (cmd.Connection == null) cmd.Connection = LibraryApp.ClsConnection.conn;
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(cmd))
            {
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>First row the query returns, or null when it returns none.</summary>
        public static DataRow getFirstRow(string sql)
        {
            DataTable dt = GetDataTableByNpgsqlCommand(new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn));
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>Runs one statement in its own transaction, binding each entry of parameters (name, value); null means none.</summary>
        public static void ExecuteSQL(string sql, Hashtable parameters)
        {
            NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
            using (NpgsqlTransaction trans = conn.BeginTransaction())
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn, trans))
            {
                if (parameters != null)
                    foreach (DictionaryEntry p in parameters)
                        cmd.Parameters.AddWithValue(p.Key.ToString(), p.Value ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }
    }
}
