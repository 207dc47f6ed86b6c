using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HosFees.Tests
{
    /// <summary>Test rows are made with plain SQL on the one shared connection the adapters use (from HOSFEES_DB).</summary>
    public static class Db
    {
        public static NpgsqlConnection Conn => LibraryApp.ClsConnection.conn;

        public static void Exec(string sql, params object[] args)
        {
            using (NpgsqlCommand cmd = Command(sql, args)) cmd.ExecuteNonQuery();
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (NpgsqlCommand cmd = Command(sql, args)) return cmd.ExecuteScalar();
        }

        /// <summary>The values of one column, in row order.</summary>
        public static string[] Col(DataTable t, string col) => t.Rows.Cast<DataRow>().Select(r => r[col].ToString()).ToArray();

        /// <summary>Leaves in current.system only the default settings that db/hosfees.sql ships.</summary>
        public static void ShippedSettings()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "db", "hosfees.sql"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            Exec("TRUNCATE current.system; " + Regex.Match(File.ReadAllText(Path.Combine(dir, "db", "hosfees.sql")), @"INSERT INTO current\.system[^;]*;").Value);
        }

        /// <summary>Runs the action in a transaction of the shared connection, then commits it (or rolls it back).</summary>
        public static void InTrans(Action<NpgsqlTransaction> a, bool commit = true)
        {
            using (NpgsqlTransaction t = Conn.BeginTransaction()) { a(t); if (commit) t.Commit(); else t.Rollback(); }
        }

        static NpgsqlCommand Command(string sql, object[] args)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }
    }
}
