/*
 * Fetches maphong and tenphong from current.dmphong for one exact maphong code over the shared
 * ClsConnection.conn. GetPhong casts the filter to string, binds it as a parameter, and fills a
 * new DataTable through NpgsqlDataAdapter, which opens a closed connection for the call and closes
 * it again.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;
using HosFees.DataAccess.Entities;


namespace HosFees.DataAccess.Adapters
{
    public class DmPhong
    {
        private NpgsqlConnection conn = ClsConnection.conn;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;

        /// <summary>
        /// A code with no match yields an empty table; a filter that is not a string throws
        /// InvalidCastException at the cast.
        /// </summary>
        public DataTable GetPhong(object filter)
        {
            string strfilter = (string)filter;
            this.dt = new System.Data.DataTable();
            try
            {
                string strSql = " SELECT maphong, tenphong   FROM current.dmphong  WHERE maphong = :maphong ";

                cmd = new NpgsqlCommand(strSql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = strfilter;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(this.dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return this.dt;
        }
    }
}
