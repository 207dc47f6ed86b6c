/*
 * Reads rows of current.dmchucai through the shared connection from ClsConnection and returns them
 * in a new DataTable on each call. Both overloads pick their query by the second argument. When it
 * equals 1, they return distinct ptthu, tienthu, maql, dvktc (renamed dvktcao) and vanchuyen for
 * rows whose maql matches the first argument. Any other value returns every column of rows whose
 * macc matches.
 */
using Npgsql;
using System.Data;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public class ChuCai
    {
        /// <summary>
        /// The static connection is read once when the instance is built, so every instance uses
        /// that same connection object.
        /// </summary>
        NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        /// <summary>
        /// Each call replaces the command, adapter and table, so these fields hold only the objects
        /// of the latest call.
        /// </summary>
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataTable dt;

        public DataTable GetChuCai(object filter1, object filter2)
        {
            // These casts run before the try block. A second argument that is not a boxed int
            // throws InvalidCastException, and a null first argument gives a null string.
            string macc = (string)filter1;
            int moi = (int)filter2;
            string sql = "";
            dt = new DataTable();

            try
            {
                if (moi == 1)
                {
                    sql = " SELECT DISTINCT  ptthu, tienthu, maql, dvktc as dvktcao , vanchuyen FROM current.dmchucai "
                           + " WHERE dmchucai.maql = :macc "
                           + "       AND dmchucai.moi = :moi ";
                }
                else
                {
                    sql = " SELECT dmchucai.*  FROM current.dmchucai "
                           + " WHERE dmchucai.macc = :macc "
                           + "       AND dmchucai.moi = :moi ";
                }

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("macc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = macc;
                cmd.Parameters.Add(new NpgsqlParameter("moi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = moi;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // Fill opens the connection if it is closed and then puts it back in the state it
                // was in before.
                da.Fill(dt);

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        public DataTable GetChuCai(object filter1, object filter2,object filter3)
        {
            string macc = (string)filter1;
            // The third argument narrows only the moi = 1 query. For example, first "A" and third
            // "B" return rows with maql "A" and macc "B".
            string maccc = (string)filter3;
            int moi = (int)filter2;
            string sql = "";
            dt = new DataTable();

            try
            {
                if (moi == 1)
                {
                    sql = " SELECT DISTINCT  ptthu, tienthu, maql, dvktc as dvktcao , vanchuyen FROM current.dmchucai "
                           + " WHERE dmchucai.maql = :macc "
                            + "       AND dmchucai.macc = :maccc "
                           + "       AND dmchucai.moi = :moi ";
                }
                else
                {
                    sql = " SELECT dmchucai.*  FROM current.dmchucai "
                           + " WHERE dmchucai.macc = :macc "
                           + "       AND dmchucai.moi = :moi ";
                }

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("macc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = macc;
                cmd.Parameters.Add(new NpgsqlParameter("maccc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maccc;
                cmd.Parameters.Add(new NpgsqlParameter("moi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = moi;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
    }
}
