/*
 * Maintains current.dmquyenbl, whose rows are identified by the pair kyhieu and quyen. The writing
 * methods each begin a transaction on the shared conn, run one statement, commit, and roll back
 * and rethrow on error. BeginTransaction requires conn to be open already. GetQuyenBL reads one
 * entry by its pair. GetDmQuyenBL lists all entries with counts derived from the matching
 * current.thuchi rows. The trans, cmd and quyenbl fields are overwritten by each call.
 */
using System;
using System.Data;
using Npgsql;
using OTH;
using HosFees.DataAccess.Entities;

namespace HosFees.DataAccess.Adapters
{
    public class dmquyenbl
    {
        #region khai bao bien


        /// <summary>
        /// This is the same connection object as ClsConnection.conn. It must be open before Insert,
        /// Update, Delete or UpdateLoaiBienLai is called.
        /// </summary>
        private NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        private NpgsqlTransaction trans;
        private NpgsqlCommand cmd;
        /// <summary>
        /// Holds the entity cast by the latest Insert, Update or Delete.
        /// </summary>
        private Dmquyenbl quyenbl;
         
        #endregion

        #region Insert

        /// <summary>
        /// Hàm thêm quyển biên lai
        /// </summary>
        /// <param name="entity">Entity quyển biên lai</param>
        public void Insert(IEntity entity)
        {
            try
            {
                trans = conn.BeginTransaction();
                // The cast happens after the transaction has begun. An entity of another type
                // throws InvalidCastException, and the catch rolls the transaction back.
                quyenbl = (Dmquyenbl)entity;
                // UPPER runs in the database, so kyhieu and quyen are stored in upper case while
                // tuso and denso are stored as trimmed. For example, " ab " is stored as "AB".
                // loai and sudung are not set by this insert.
                string sql = " INSERT INTO current.dmquyenbl"
                            + "(kyhieu, quyen, tuso, denso, thuesuathddt)" 
                            + " VALUES(UPPER(:kyhieu), UPPER(:quyen), :tuso, :denso,:thuesuathddt) ";
                cmd = new NpgsqlCommand(sql, conn);

                // Trim throws NullReferenceException on a null field; the catch rolls the
                // open transaction back and rethrows it.
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Kyhieu.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Quyen.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("tuso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Tuso.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("denso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Denso.Trim();
                // The tax value goes in unchanged as a Numeric parameter.
                cmd.Parameters.Add(new NpgsqlParameter("thuesuathddt", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = quyenbl.Thuesuathddt;

                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {                
                // Any error rolls back the transaction on the shared connection.
                trans.Rollback();
                throw ex;
            }         
        }
        #endregion

        #region Update

        /// <summary>
        /// Hàm sửa quyển biên lai
        /// </summary>
        /// <param name="entity">Entity quyển biên lai</param>
        /// <param name="kyhieu_old">Ký hiệu cũ</param>
        /// <param name="quyen_old">Quyển cũ</param>
        public void Update(IEntity entity, string kyhieu_old, string quyen_old, double pLoai)
        {
            try
            {
                trans = conn.BeginTransaction();
                quyenbl = (Dmquyenbl)entity;
                // The WHERE clause matches on the old key, so this statement can also rename
                // kyhieu and quyen. New key values are trimmed but not upper-cased here, unlike
                // Insert. If no row matches, the statement changes nothing and the transaction
                // still commits.
                string sql = " UPDATE current.dmquyenbl "
                           + "   SET tuso = :tuso, denso = :denso, "
                           + "       kyhieu = :kyhieu, quyen = :quyen, loai = :loai, "
                           + "       thuesuathddt = :thuesuathddt " 
                           + " WHERE kyhieu = :kyhieu_old "
                           + "   AND quyen = :quyen_old ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Kyhieu.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Quyen.Trim();
                // The old key is trimmed, so it matches only a stored value without surrounding
                // spaces.
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu_old", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = kyhieu_old.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("quyen_old", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyen_old.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("tuso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Tuso.Trim();
                cmd.Parameters.Add(new NpgsqlParameter("denso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Denso.Trim();
                // loai is written here and by UpdateLoaiBienLai. Insert never writes it.
                cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = pLoai;
                cmd.Parameters.Add(new NpgsqlParameter("thuesuathddt", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = quyenbl.Thuesuathddt;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {              
                trans.Rollback();
                throw ex;
            }
        }

        #endregion

        #region Delete

        /// <summary>
        /// Hàm xóa quyển biên lai
        /// </summary>
        /// <param name="entity">Entity quyển biên lai</param>
        public void Delete(IEntity entity)
        {
            try
            {
                trans = conn.BeginTransaction();
                quyenbl = (Dmquyenbl)entity;
                // Kyhieu and Quyen are passed without Trim, unlike Insert and Update. A value with
                // extra spaces matches no row, and a delete that removes nothing still commits.
                string sql = " DELETE FROM current.dmquyenbl"
                            + "  WHERE kyhieu = :kyhieu" 
                            + "       AND quyen = :quyen ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Kyhieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyenbl.Quyen;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        #endregion

        #region lay thong tin quyen bien lai
        /// <summary>
        /// lay thong tin quyen bien lai
        /// </summary>
        /// <param name="filter1">ky hieu</param>
        /// <param name="filter2">quyen</param>
        /// <returns>datatable</returns>
        public DataTable GetQuyenBL(object filter1, object filter2)
        {
            // Both filters must be strings or null. Any other type throws InvalidCastException.
            string kyhieu = (string)filter1;
            string quyen = (string)filter2;
            try
            {
                // The values are not trimmed or upper-cased, so they must equal the stored key
                // exactly. No match gives an empty table.
                string sql = " SELECT kyhieu, quyen, tuso, denso, thuesuathddt " 
                            + "  FROM current.dmquyenbl"
                            + " WHERE kyhieu = :kyhieu "
                            + "   AND quyen = :quyen ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = kyhieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyen;
                return OTH.ClsPostgres.CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
            }
            catch (Exception ex)
            {                
                
                throw ex;
            }
        }

        #endregion

        #region Lay quyen bien lai

        /// <summary>
        /// Lay quyen bien lai
        /// </summary>
        /// <param name="sudungBool">true: chi lay quyen chua su dung, false: tat ca</param>
        public DataTable GetDmQuyenBL(bool sudungBool)
        {
            try
            {

                // Each entry is left-joined with its current.thuchi rows (khct to kyhieu, quyen to
                // quyen) and grouped back to one row per entry. MAX over tc.sobl therefore gives
                // the highest number used. tuso, denso and sobl are cast to decimal, and an empty
                // sobl counts as 0.
                string sql = "";
                sql += " SELECT bl.kyhieu, bl.quyen, bl.tuso, bl.denso, ";
                // tong is the size of the range. For example, tuso 1 and denso 50 give 50.
                sql += "       (CAST(bl.denso AS decimal) - CAST(bl.tuso AS decimal) + 1) as tong, ";
                // sohientai is '0' when the highest sobl equals denso. Otherwise it is the highest
                // sobl plus 1, left-padded with zeros to seven characters: denso 50 with highest
                // 12 gives '0000013'. With no thuchi rows, MAX is null, so the comparison fails
                // and LPAD of null yields null.
                sql += OTH.Common.ClsExtensionMethods.toVFormat("        CASE WHEN CAST(MAX({0}) AS decimal)= CAST(bl.denso AS decimal)"
                    , "CAST(CASE WHEN tc.sobl = '' THEN CAST(0 AS decimal) ELSE CAST(tc.sobl AS decimal) END AS decimal)");
                sql += "             THEN CAST(0 AS TEXT) ";
                sql += OTH.Common.ClsExtensionMethods.toVFormat("             ELSE LPAD(CAST({0} AS TEXT),7,'0')"
                    , "MAX(CAST((CASE WHEN tc.sobl = '' THEN CAST(0 AS decimal) ELSE CAST(tc.sobl AS decimal) END) AS decimal) + 1)");
                sql += "       END as sohientai, ";
                // soluongton is denso minus the highest sobl when that highest is nonzero.
                // Otherwise it is the whole range, denso minus tuso plus 1. For example, denso 50
                // and highest 12 give 38. With no thuchi rows, COALESCE makes the highest 0, so
                // tuso 1 and denso 50 give 50.
                sql += OTH.Common.ClsExtensionMethods.toVFormat("        CASE WHEN CAST(COALESCE({0},0) AS decimal) <> CAST(0 AS decimal)"
                    , "MAX(CAST((CASE WHEN tc.sobl = '' THEN CAST(0 AS decimal) ELSE CAST(tc.sobl AS decimal) END) AS decimal))");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("             THEN ({0}-{1})"
                    , "CAST(bl.denso AS decimal)"
                    , "MAX(CAST((CASE WHEN tc.sobl = '' THEN CAST(0 AS decimal) ELSE CAST(tc.sobl AS decimal) END) AS decimal))");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("             ELSE ({0}-{1}+CAST(1 AS decimal)) END as soluongton, "
                    , "CAST(bl.denso AS decimal)"
                    , "CAST(bl.tuso AS decimal)");
                // A null sudung reads as 0 and a null thuesuathddt as -1. chuan_sql is always an
                // empty string.
                sql += "        bl.loai, COALESCE(bl.sudung,0) AS sudung, ";
                sql += "      COALESCE(bl.thuesuathddt,-1) AS thuesuathddt, ";
                sql += "       '' AS chuan_sql ";
                sql += "  FROM current.dmquyenbl bl";
                sql += "  LEFT JOIN current.thuchi tc ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen ";
                // The filter runs before grouping. When sudungBool is true, only entries whose
                // sudung is null or 0 remain.
                if(sudungBool)
                    sql += "  WHERE COALESCE(sudung,0) = 0 ";
                // Every non-aggregated select expression is repeated here, including the same
                // COALESCE forms, so PostgreSQL accepts the query. tong refers to the select-list
                // alias.
                sql += " GROUP BY bl.kyhieu, bl.quyen, bl.tuso, bl.denso, tong, bl.loai, COALESCE(bl.sudung,0),COALESCE(bl.thuesuathddt,-1) ";
                sql += "  ORDER BY kyhieu, quyen ";
                // This query runs through Postgres.GetDataTable and does not use the conn, cmd or
                // trans fields.
                return Postgres.GetDataTable(sql);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Cap nhat loai bien lai
        /// <summary>
        ///  Cap nhat loai bien lai
        /// </summary>
        /// <param name="pQuyen">Quyen</param>
        /// <param name="pKyHieu">Ky hieu</param>
        /// <param name="pLoai">Loai</param>
        public void UpdateLoaiBienLai(string pQuyen, string pKyHieu, double pLoai)
        {
            try
            {

                trans = conn.BeginTransaction();
                // Changes only loai for one entry. The key values are passed untrimmed, so they
                // must match the stored kyhieu and quyen exactly. If no row matches, the
                // transaction still commits.
                string sql = " UPDATE current.dmquyenbl"
                            + "  SET loai = :loai" 
                            + "  WHERE kyhieu = :kyhieu"            
                            + "    AND quyen = :quyen ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pKyHieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pQuyen;
                cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = pLoai;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        #endregion
    }
}
