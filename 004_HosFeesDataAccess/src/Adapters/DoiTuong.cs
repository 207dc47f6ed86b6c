/*
 * Reads the row of current.dmdoituong with the given madt. It returns madt, tienck and tienskb,
 * with null amounts replaced by 0.
 */
using System.Data;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public class DoiTuong
    {
        private NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;

        #region Lay doi tuong

        /// <summary>
        /// Hàm lấy đối tượng
        /// Ten ham: GetDoiTuong
        /// </summary>
        /// <param name="madt">Mã đối tượng</param>
        /// <returns>Datatable</returns>
        public DataTable GetDoiTuong(string madt)
        {
            // Each call gets a fresh table. A table returned earlier keeps its rows.
            dt = new DataTable();
            try
            {

                // Because of the COALESCE, callers can read tienck and tienskb as numbers without
                // DBNull checks. An unknown madt returns an empty table, not a row of zeros.
                string sql = " SELECT dt.madt, "
                            + " COALESCE(dt.tienck,0) as tienck, " 
                            + " COALESCE(dt.tienskb,0) as tienskb " 
                            + " FROM current.dmdoituong dt "
                            + " WHERE dt.madt = :madt ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madt;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // If the connection is closed, Fill opens it and closes it again afterwards.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {

                throw ex;
            }
            return dt;
        }

        #endregion
    }
}
