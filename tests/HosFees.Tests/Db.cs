using System;
using System.Data;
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

        static NpgsqlCommand Command(string sql, object[] args)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }
    }
}
