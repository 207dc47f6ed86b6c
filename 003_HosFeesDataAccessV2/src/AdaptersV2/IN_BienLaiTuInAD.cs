/*
 * Stores a file as a PostgreSQL large object and records its oid in a row of current.xtrareports,
 * or reads that large object back out to a file on disk. Both methods first look up the row's noid
 * by report name, either among the general rows (loai '0') or among the rows for one machine (loai
 * '1', with both machine names matched without regard to case). LuuFILE writes the bytes into a
 * new large object, then inserts a row for it or points the existing row at it, all in one
 * transaction. GetFILE opens the stored object and copies its bytes to the given path.
 */
using HosFees.DataAccess;
using LibraryApp;
using Npgsql;
using NpgsqlTypes;
using System;
using System.IO;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public class IN_BienLaiTuInAD
    {
        /// <summary>
        /// The command, SQL text and transaction are instance fields reused by each call, so one
        /// instance should not run two calls at once.
        /// </summary>
        NpgsqlCommand cmd;
        string sql;
        NpgsqlTransaction trans;
        /// <summary>
        /// Every call runs on this shared connection, which must already be open before
        /// BeginTransaction is called on it.
        /// </summary>
        NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        IN_BienLaiTuInIE IN_BienLaiTuIn = new IN_BienLaiTuInIE();

        public IN_BienLaiTuInAD()
        {

        }

        public void LuuFILE(IEntity entity, string path)
        {
            IN_BienLaiTuIn = (IN_BienLaiTuInIE)entity;

            // Large object calls in PostgreSQL only work inside a transaction, so it is begun
            // before any of them.
            trans = conn.BeginTransaction();

            LargeObjectManager lbm = new LargeObjectManager(conn);
            try
            {
                // The new object's oid becomes the row's noid value further down.
                int oid = lbm.Create(LargeObjectManager.READWRITE);
                LargeObject lo = lbm.Open(oid, LargeObjectManager.READWRITE);
                FileStream fs = File.OpenRead(path);
                byte[] data = new byte[fs.Length];
                fs.Read(data, 0, (int)fs.Length);
                fs.Close();
                lo.Write(data);
                lo.Close();

                #region xtrareports

                sql = "";
                sql += " SELECT    xrpt.noid ";
                sql += " FROM      current.xtrareports AS xrpt ";
                sql += " WHERE     xrpt.reports = :reports ";
                // If vLoai is neither value, only the report name filters the rows, and LIMIT 1
                // takes whichever matching row comes first.
                if (IN_BienLaiTuIn.vLoai == IN_BienLaiTuInIE.v_Loai.TheoCauHinhChung)
                {
                    sql += " AND   xrpt.loai = '0' ";
                }
                else if (IN_BienLaiTuIn.vLoai == IN_BienLaiTuInIE.v_Loai.TheoTungMay)
                {
                    sql += " AND   xrpt.loai = '1' ";
                    sql += " AND   upper(xrpt.tenmay) = upper(:tenmay) ";
                    sql += " AND   upper(xrpt.tenmayw) = upper(:tenmayw) ";
                }
                sql += " LIMIT 1 ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add("reports", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.Reports;
                // Both machine-name parameters are always added, even when the chosen branch does
                // not use them in the SQL.
                cmd.Parameters.Add("tenmay", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.TenMay;
                cmd.Parameters.Add("tenmayw", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.TenMayW;
                // A missing row or a null noid both come out as the empty string, and either one
                // leads to the insert branch.
                string noid = cmd.ExecuteScalar()?.ToString() ?? "";

                if (noid == "")
                {
                    sql = "";
                    sql += " INSERT INTO current.xtrareports(reports, diengiai, tenmay, tenmayw, module, loai, noid) ";
                    sql += " VALUES (:reports, :diengiai, :tenmay, :tenmayw, :module, :loai, :noid);";
                }
                else //update
                {
                    // The old large object is removed inside the same transaction, so a rollback
                    // restores it along with undoing the new one.
                    lbm.Delete(Convert.ToInt32(Ctrl.Number.ToDecimal(noid)));

                    sql = "";
                    sql += " UPDATE    current.xtrareports ";
                    sql += " SET       diengiai = :diengiai, ";
                    sql += "           tenmay = :tenmay, ";
                    sql += "           tenmayw = :tenmayw, ";
                    sql += "           module = :module, ";
                    sql += "           loai = :loai, ";
                    sql += "           noid = :noid ";
                    // The update matches the row found above, by its report name and old oid.
                    sql += " WHERE     reports = :reports AND noid = :noid_old";
                }

                // These are set first so they are in place when GetSQLNhatKy is read and its text
                // is appended to the save SQL.
                IN_BienLaiTuIn.rptCon.TacVuNK = "Cập nhật biên lai tự in";
                IN_BienLaiTuIn.rptCon.NoiDungNK = "Cập nhật biên lai tự in";
                // The appended log SQL runs in the same ExecuteNonQuery and transaction as the
                // insert or update.
                sql += IN_BienLaiTuIn.rptCon.GetSQLNhatKy;

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add("reports", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.Reports;
                cmd.Parameters.Add("diengiai", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.DienGiai;
                cmd.Parameters.Add("tenmay", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.TenMay;
                cmd.Parameters.Add("tenmayw", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.TenMayW;
                cmd.Parameters.Add("module", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.Module;
                cmd.Parameters.Add("loai", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.Loai;
                cmd.Parameters.Add("noid", NpgsqlDbType.Numeric).Value = oid;
                // This value is only used by the update's WHERE clause.
                cmd.Parameters.Add("noid_old", NpgsqlDbType.Numeric).Value = Ctrl.Number.ToDecimal(noid);

                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                #endregion
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                // The exception is rethrown after the rollback, so the caller still sees the
                // failure.
                throw ex;
            }
        }

        public void GetFILE(IEntity entity, string path)
        {
            IN_BienLaiTuIn = (IN_BienLaiTuInIE)entity;

            LargeObjectManager lbm = new LargeObjectManager(conn);
            // Even a read needs a transaction, because large object descriptors are only valid
            // inside one.
            trans = conn.BeginTransaction();

            try
            {
                #region xtrareports
                sql = "";
                sql += " SELECT    xrpt.noid ";
                sql += " FROM      current.xtrareports AS xrpt ";
                sql += " WHERE     xrpt.reports = :reports ";
                if (IN_BienLaiTuIn.vLoai == IN_BienLaiTuInIE.v_Loai.TheoCauHinhChung)
                {
                    sql += " AND   xrpt.loai = '0' ";
                }
                else if (IN_BienLaiTuIn.vLoai == IN_BienLaiTuInIE.v_Loai.TheoTungMay)
                {
                    sql += " AND   xrpt.loai = '1' ";
                    sql += " AND   upper(xrpt.tenmay) = upper(:tenmay) ";
                    sql += " AND   upper(xrpt.tenmayw) = upper(:tenmayw) ";
                }
                sql += " LIMIT 1 ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add("reports", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.Reports;
                cmd.Parameters.Add("tenmay", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.TenMay;
                cmd.Parameters.Add("tenmayw", NpgsqlDbType.Varchar).Value = IN_BienLaiTuIn.TenMayW;

                string noid = cmd.ExecuteScalar()?.ToString() ?? "";
                // When no row matches, nothing is written and any file already at path is left
                // unchanged.
                if (noid != "")
                {
                    //tạo file mới thì phải xóa file cũ đi, để tránh lỗi xảy ra
                    if (File.Exists(path)) { File.Delete(path); }

                    LargeObject lo = lbm.Open(Convert.ToInt32(Ctrl.Number.ToDecimal(noid)), LargeObjectManager.READWRITE);
                    FileStream fs = File.OpenWrite(path);
                    // The whole object is read in one call, sized from lo.Size().
                    byte[] data = lo.Read(lo.Size());
                    fs.Write(data, 0, lo.Size());
                    fs.Flush();
                    fs.Close();
                    lo.Close();
                }
                #endregion
                // Committing here also closes the large object session used for the read.
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
    }
}
