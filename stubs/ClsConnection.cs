// Replacement for the maker's LibraryApp.ClsConnection: holds the one shared, open connection
// every adapter takes, opened from the HOSFEES_DB setting (an Npgsql connection string).
using System;
using Npgsql;

namespace LibraryApp
{
    public class ClsConnection
    {
        private static NpgsqlConnection _conn;

        public static NpgsqlConnection conn
        {
            get
            {
                if (_conn == null)
                {
                    string cs = Environment.GetEnvironmentVariable("HOSFEES_DB");
                    if (string.IsNullOrEmpty(cs))
                        throw new InvalidOperationException("HOSFEES_DB is not set: give it an Npgsql connection string.");
                    _conn = new NpgsqlConnection(cs);
                    _conn.Open();
                }
                return _conn;
            }
            set { _conn = value; }
        }
    }
}
