/*
 * Looks up rows of current.dmloaibv for one maloai value. It uses the connection captured from
 * ClsConnection.conn when the instance is created, and replaces its cmd, da and dt fields on each
 * call.
 */
using System.Data;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public class DmLoaiBv
    {
        #region Khai bao bien

        /// <summary>
        /// The connection is read once, in the field initializer. If ClsConnection.conn is later
        /// assigned a different object, this instance does not see the change.
        /// </summary>
        private NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;

        #endregion

        /// <summary>
        /// Lay loai bao hiem theo maloai
        /// </summary>
        /// <param name="filter">Ma loai</param>
        public DataTable GetLoaiBv(object filter)
        {
            // filter must be a string or null. Any other type throws InvalidCastException before a
            // query is built.
            string maloai = (string)filter;
            dt = new DataTable();
            // Returns every column of the table, and an empty table when no row has this maloai.
            string sql = " SELECT dmloaibv.*" 
                        + "  FROM current.dmloaibv" 
                        + "  WHERE dmloaibv.maloai = :maloai ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maloai;
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                // Fill opens and closes the connection itself if it is closed.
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
