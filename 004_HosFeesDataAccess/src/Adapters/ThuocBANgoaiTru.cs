/*
 * Reads grouped item totals for one record from PostgreSQL into DataTables, using a shared
 * connection. Both public methods build the same grouped SELECT, bind the same four parameters,
 * fill a new table through a data adapter and return it. They differ only in the date filter: one
 * sums every row up to the given date, the other only rows on that date.
 */
using System;
using System.Windows.Forms;
using System.Data;
using LibraryApp;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public class ThuocBANgoaiTru
    {
        /// <summary>
        /// Taken from ClsConnection.conn when the instance is built, so every query from this
        /// instance runs on that one connection object.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        private  NpgsqlCommand cmd;
        private  NpgsqlDataAdapter da;
        /// <summary>
        /// Each call replaces cmd, da and dt with new objects, so a table returned earlier is not
        /// refilled by a later call.
        /// </summary>
        private  DataTable dt;
        public DataTable GetThuocBANgoaiTru(string mabn, string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // Only rows with loaixn 'xbb' add to soluong and thanhtien; other rows add 0, so a
            // group with no 'xbb' row still appears with zeros. For example, 'xbb' rows of 2 and 3
            // plus another row of 5 give soluong 5. The WHERE test on dt.bhyt drops rows with no
            // matching dmdoituong row. A NULL soctvp matches an empty soct. The bhyt column is 0
            // for kyhieu 'TVT' with loaitoa 2, and chon is always true.
            string sql = " SELECT dt.bhyt as dtbhyt,    hd.madv, hd.mahh, hh.tenhh, hh.dvt, hd.giaban,    cast(1 as boolean) as chon,    case when (hd.kyhieu = 'TVT' and hd.loaitoa = 2) then 0 else hd.bhyt end, hd.loaitoa,    SUM((CASE WHEN hd.loaixn = 'xbb' THEN hd.soluong ELSE 0" +
                " END)) AS soluong,    SUM((CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ELSE 0 END))" +
                " As thanhtien FROM current.pshdxn hd    LEFT JOIN current.dmdoituong dt ON hd." +
                "madt = dt.madt    LEFT JOIN current.dmthuoc hh ON hh.mahh = hd.mahh  WHERE " +
                "hd.makh = :maba    AND hd.mabn = :mabn    AND COALESCE(hd.soctvp,'') = :soc" +
                "t    AND dt.bhyt IN (0,1,2)    AND hd.noitru = 0    AND hd.ngayhd <= :" +
                "ngaylv    AND COALESCE(hd.kyhieu,'') <> 'TMO'    AND NOT (COALESCE" +
                "(hd.kyhieu,'') = 'TVT' AND loaitoa = 1)   AND hd.xoa = 0    AND hd.khochan IN (S" +
                "ELECT khocp2.khocpc FROM current.dmkhocp khocp2 WHERE khocp2.khoaduoc = 1 and kh" +
                "ocp2.loai = 1)  GROUP BY dtbhyt, hd.madv, hd.mahh, hh.tenhh, hh.dvt, hd.giaban, h" +
                "d.bhyt, hd.loaitoa, hd.kyhieu ";
            cmd = new NpgsqlCommand(sql, conn);
            // The :name placeholders are matched to parameters by name, so the order they are
            // added in does not matter.
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // Rows dated on or before ngaylv are included.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                // Database errors are rethrown as NpgsqlException to the caller, and no table is
                // returned.
                da.Fill(dt);
            }
            catch (NpgsqlException ex) { throw ex; }
            return dt;
        }
        /// <summary>
        /// Same query as GetThuocBANgoaiTru, but hd.ngayhd must equal ngaylv, so only that single
        /// day is summed.
        /// </summary>
        public DataTable GetThuocBANgoaiTruHangNgay(string mabn, string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sql = " SELECT dt.bhyt as dtbhyt,    hd.madv, hd.mahh, hh.tenhh, hh.dvt, hd.giaban,    cast(1 as boolean) as chon,    case when (hd.kyhieu = 'TVT' and hd.loaitoa = 2) then 0 else hd.bhyt end, hd.loaitoa,    SUM((CASE WHEN hd.loaixn = 'xbb' THEN hd.soluong ELSE 0" +
                " END)) AS soluong,    SUM((CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ELSE 0 END))" +
                " As thanhtien FROM current.pshdxn hd    LEFT JOIN current.dmdoituong dt ON hd." +
                "madt = dt.madt    LEFT JOIN current.dmthuoc hh ON hd.mahh = hh.mahh  WHERE " +
                "hd.makh = :maba    AND hd.mabn = :mabn    AND COALESCE(hd.soctvp,'') = :soc" +
                "t    AND dt.bhyt IN (0,1,2)    AND hd.noitru = 0    AND hd.ngayhd = :" +
                "ngaylv    AND COALESCE(hd.kyhieu,'') <> 'TMO'    AND NOT (COALESCE" +
                "(hd.kyhieu,'') = 'TVT' AND loaitoa = 1)   AND hd.xoa = 0    AND hd.khochan IN (S" +
                "ELECT khocp2.khocpc FROM current.dmkhocp khocp2 WHERE khocp2.khoaduoc = 1 and kh" +
                "ocp2.loai = 1) GROUP BY dtbhyt, hd.madv, hd.mahh, hh.tenhh, hh.dvt, hd.giaban, h" +
                "d.bhyt, hd.loaitoa, hd.kyhieu ";
            cmd = new NpgsqlCommand(sql,conn);
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
                // Sent as a Date-typed parameter and compared with an equality test, not the <=
                // test used in the other method.
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex) { throw ex; }
            return dt;
            
        }
    }
}
