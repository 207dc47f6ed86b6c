/*
 * Reads log entries for module '4' from current.nhatky, ordered by ngaygio, and adds each entry's
 * staff full name by joining current.dmnhanvien on taikhoan. GetNhatKy returns every such entry,
 * and GetNhatKyTheoThang keeps only one month and year. Each call replaces the instance's cmd, da
 * and dt fields.
 */
using System;
using System.Data;

using Npgsql;
using NpgsqlTypes;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public class NhatKy
    {
        /// <summary>
        /// The connection is read from ClsConnection when the object is created, so both methods
        /// run on that same connection object.
        /// </summary>
        Npgsql.NpgsqlConnection conn = ClsConnection.conn;

        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;

        DataTable dt;


        public DataTable GetNhatKy()
        {
            dt = new DataTable();
            try
            {
                // LEFT JOIN keeps log rows that have no matching staff account, and for those rows
                // PostgreSQL makes nhanvien null.
                String sql = " SELECT nk.taikhoan, nk.ngaygio, nk.tenmay, nk.tacvu, nk.noidung,(nv.holot || ' ' || nv.ten) as nhanvien " +
                              " FROM current.nhatky nk " +
                              " LEFT JOIN current.dmnhanvien nv ON nk.taikhoan = nv.taikhoan " +
                              " WHERE nk.module = '4' ORDER BY nk.ngaygio ";
                cmd = new NpgsqlCommand(sql, conn);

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

        public DataTable GetNhatKyTheoThang(String pThangKT,String pNamKT)
        {
            dt = new DataTable();
            try
            {
                String sql = " SELECT nk.taikhoan, nk.ngaygio, nk.tenmay, nk.tacvu, nk.noidung,(nv.holot || ' ' || nv.ten) as nhanvien  " +
                              " FROM current.nhatky nk " +
                              " LEFT JOIN current.dmnhanvien nv ON nk.taikhoan = nv.taikhoan " +
                              " WHERE nk.module = '4'" +
                              "      AND date_part('month',nk.ngaygio) = :pThangKT " +
                              "      AND date_part('year',nk.ngaygio) = :pNamKT " +
                              " ORDER BY nk.ngaygio ";
                cmd = new NpgsqlCommand(sql, conn);
                // Prefixing "0" turns a null or empty month into 0, which matches no row, and "7"
                // becomes "07", or 7. Non-numeric text throws FormatException, which the
                // NpgsqlException handler does not catch.
                cmd.Parameters.Add(new NpgsqlParameter("pThangKT", NpgsqlDbType.Numeric)).Value = Convert.ToDecimal("0" + pThangKT);
                cmd.Parameters.Add(new NpgsqlParameter("pNamKT", NpgsqlDbType.Numeric)).Value = Convert.ToDecimal("0" + pNamKT);                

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
