/*
 * Reads and writes fee groups and their period report documents in PostgreSQL over one shared
 * Npgsql connection. Groups live in current.psdmtothuphi, the receipt and payment rows that belong
 * to them in current.thuchi, and report headers in current.pstothuphi. A thuchi row is tied to a
 * group by psmato and to a report by psdabaocao, which holds '0' while unreported and the report's
 * document number once reported. UpdateChungTuBaoCaoQuy writes that number and
 * DeleteChungTuBaoCaoQuy sets it back to '0'. Reads fill a fresh DataTable through the shared
 * adapter field, and writes run one command in their own transaction, committed on success and
 * rolled back in the catch before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using LibraryApp;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public class ToThuPhi
    {
        /// <summary>
        /// Copies the reference held by LibraryApp.ClsConnection.conn when the instance is created,
        /// so a later reassignment of that static field is not seen here. BeginTransaction in the
        /// write methods needs this connection to be open already.
        /// </summary>
        private Npgsql.NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        /// <summary>
        /// Working objects kept as fields and overwritten by each method, so an instance handles
        /// one call at a time. Each write method replaces trans before it builds its command.
        /// </summary>
        private Npgsql.NpgsqlTransaction trans;
        private Npgsql.NpgsqlCommand cmd;
        private Npgsql.NpgsqlDataAdapter da;
        private DataTable dt;
        /// <summary>
        /// Returns the group pMaTo only if it is not deleted and has at least one non-deleted
        /// thuchi row still unreported. A NULL psdabaocao becomes '' and so does not count as
        /// unreported. The join yields one row per matching thuchi record, and DISTINCT folds them
        /// back to at most one group row. An empty table means the group has nothing left to
        /// report. pMaTo is compared as given, without upper-casing.
        /// </summary>
        public DataTable GetDmToThuPhi(string pMaTo)
        {
            // A new DataTable is created per call, so a table handed back earlier is not refilled
            // by later reads; the field only points at the latest one.
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            string pSqlStm = @" SELECT DISTINCT ttp.ttpmato as mato, ttp.ttpdiengiai as diengiai, ttp.ttpquydauky as quydauky 
                                FROM current.psdmtothuphi ttp,
                                     current.thuchi tc
                                WHERE ttp.ttpxoa = 0
                                  AND COALESCE(tc.psdabaocao,'') = '0'
                                  AND ttp.ttpmato = tc.psmato
                                  AND ttp.ttpmato = :pMaTo
                                  AND tc.xoa = 0
                                ORDER BY ttp.ttpmato ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
            try
            {
                da.SelectCommand = cmd;
                // Fill opens conn if it is closed and closes it again afterwards, so the reads
                // also work on a closed connection.
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Lists every non-deleted group ordered by code, with no condition on thuchi rows.
        /// </summary>
        public DataTable GetDanhMucToThuPhi()
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            string pSqlStm = @" SELECT DISTINCT ttp.ttpmato as mato, ttp.ttpdiengiai as diengiai, ttp.ttpquydauky as quydauky 
                                FROM current.psdmtothuphi ttp
                                WHERE ttp.ttpxoa = 0
                                ORDER BY ttp.ttpmato ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Adds a group with its deleted flag at 0. The code is upper-cased in SQL, which matches
        /// checkMaTo upper-casing its argument before the lookup, so a caller can check and then
        /// insert with the same raw string. This method does not look for an existing code itself.
        /// </summary>
        public void Insert(string pMaTo, string pDienGiai, decimal pQuyDauKy)
        {
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" INSERT INTO current.psdmtothuphi(ttpmato, ttpdiengiai, ttpxoa, ttpquydauky) 
                                        VALUES(UPPER(:ttpmato), :ttpdiengiai,0,:ttpquydauky) ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ttpmato", NpgsqlDbType.Varchar)).Value = pMaTo;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ttpdiengiai", NpgsqlDbType.Varchar)).Value = pDienGiai;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ttpquydauky", NpgsqlDbType.Numeric)).Value = pQuyDauKy;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Returns true when at least one non-deleted group has the upper-cased pMaTo as its code.
        /// A local dt shadows the field, so the table returned by an earlier read is left
        /// untouched. A null pMaTo throws NullReferenceException at ToUpper before any query runs.
        /// </summary>
        public Boolean checkMaTo(string pMaTo)
        {
            Boolean pExitst = false;
            DataTable dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            string pSqlStm = @" SELECT ttp.ttpmato 
                                FROM current.psdmtothuphi ttp
                                WHERE ttp.ttpxoa = 0 AND ttp.ttpmato = :pMaTo ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo.ToUpper();
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            if (dt.Rows.Count == 0)
            {
                pExitst = false;
            }
            else
            {
                pExitst = true;
            }
            return pExitst;
        }
        /// <summary>
        /// Soft-deletes by setting ttpxoa to 1 on every row with exactly this code, including rows
        /// already flagged. pMaTo is not upper-cased here, so it must match the stored upper-case
        /// form. thuchi rows that point to the group keep their psmato.
        /// </summary>
        public void Delete(string pMaTo)
        {
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" UPDATE current.psdmtothuphi
                                     SET ttpxoa = 1
                                     WHERE ttpmato = :pMaTo ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();

                throw ex;
            }
        }

        /// <summary>
        /// Rewrites the description and opening balance of every row with code pMaTo, whether or
        /// not it is flagged deleted.
        /// </summary>
        public void Update(string pMaTo, string pDienGiai, decimal pQuyDauKy)
        {
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" UPDATE current.psdmtothuphi
                                     SET ttpdiengiai = :pDienGiai,
                                         ttpquydauky = :pQuyDauKy
                                     WHERE ttpmato = :pMaTo ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
                // Upper-cases only the first character and keeps the rest, so "fee desk" is stored
                // as "Fee desk". An empty or null pDienGiai throws here after the transaction has
                // begun. Because this catch takes any Exception, that transaction is rolled back
                // and the error rethrown.
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pDienGiai", NpgsqlDbType.Varchar)).Value = pDienGiai.Substring(0, 1).ToUpper() + pDienGiai.Remove(0, 1);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pQuyDauKy", NpgsqlDbType.Numeric)).Value = pQuyDauKy;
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

        /// <summary>
        /// Attaches one thuchi row, found by soct, makb, mabn and loai together, to group pMaTo and
        /// sets its report state. Passing 0 for pDaBaoCao marks the row unreported, so the group
        /// reads pick it up. If no row matches all four keys, nothing changes and no error is
        /// raised.
        /// </summary>
        public void UpdateMaToThuPhi(string pMabn, string pMakb, string pSoct, string pLoai, string pMaTo, Int32 pDaBaoCao)
        {
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" UPDATE current.thuchi
                                     SET psmato = :pMaTo,
                                         psdabaocao = :pDaBaoCao
                                     WHERE soct = :pSoct
                                     AND makb = :pMakb
                                     AND mabn = :pMabn
                                     AND loai = :pLoai ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pDaBaoCao", NpgsqlDbType.Numeric)).Value = pDaBaoCao;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = pSoct;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMakb", NpgsqlDbType.Varchar)).Value = pMakb;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMabn", NpgsqlDbType.Varchar)).Value = pMabn;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pLoai", NpgsqlDbType.Varchar)).Value = pLoai;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Lists the non-deleted thuchi rows of group pMaTo whose psdabaocao equals pSoct. Pass '0'
        /// for rows not yet reported, or a report number for the rows already in that report. A
        /// NULL psdabaocao becomes '' and only matches an empty pSoct.
        /// </summary>
        public DataTable GetBaoCaoQuy(string pMaTo, string pSoct)
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            // thu takes thucthuct for a 'ttu' row when it is above zero, and otherwise thucthu for
            // tu, pt, ttu and ttd. A 'ttu' row with thucthuct 0 and thucthu 500 gives thu 500,
            // while thucthuct 200 gives 200. chi takes thucthu for pc and pct, and any other loai
            // leaves both columns NULL. quyenbl shows a fixed label when sobl is empty and
            // quyen-khct otherwise. hoten picks nguoinhan for pc and pct and nguoigiao for all
            // other rows. The left join keeps rows whose account has no staff record, with
            // taikhoan NULL.
            string pSqlStm = @" SELECT tc.sobl,
                                        (CASE WHEN COALESCE(tc.sobl,'') = '' 
                                              THEN 'Tạm ứng & Hoàn ứng' ELSE (tc.quyen || '-' || tc.khct) END) as quyenbl,
                                        tc.soct, tc.ngayct, 
                                        (CASE WHEN tc.loai = 'ttu' AND tc.thucthuct > 0 
                                              THEN tc.thucthuct WHEN tc.loai IN ('tu','pt','ttu','ttd') THEN tc.thucthu END)as thu, 
                                        (CASE WHEN (tc.loai = 'pc' OR tc.loai = 'pct') THEN tc.thucthu END) as chi, 
                                        (nv.holot || ' ' || nv.ten) as taikhoan  , tc.lydo,
                                        CASE WHEN (tc.loai = 'pc' OR tc.loai = 'pct') THEN tc.nguoinhan ELSE tc.nguoigiao END as hoten 
                                 FROM current.thuchi tc 
                                 LEFT JOIN current.dmnhanvien nv ON tc.taikhoan = nv.taikhoan 
                                 WHERE tc.xoa = 0 
                                    AND tc.psmato = :pMaTo 
                                    AND COALESCE(tc.psdabaocao,'') = :pSoct
                                 ORDER BY tc.sobl, quyenbl  ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = pSoct;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Returns the distinct accounts that recorded non-deleted, unreported thuchi rows in group
        /// pMaTo.
        /// </summary>
        public DataTable GetTaiKhoanThuocTo(string pMaTo)
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            string pSqlStm = @" SELECT DISTINCT tc.taikhoan 
                                FROM current.thuchi tc
                                WHERE tc.xoa = 0
                                    AND tc.psmato = :pMaTo
                                    AND COALESCE(tc.psdabaocao,'') = '0' ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Writes one report header to pstothuphi with the amounts and accounting period given by
        /// the caller. ttpxoa and ttpdain start at 0 and ttpngayxoa at NULL. Only the header is
        /// stored here; thuchi rows are tied to a report number by UpdateChungTuBaoCaoQuy. No check
        /// is made for an existing header with the same ttpsoct.
        /// </summary>
        public void InsertToThuPhi(string pTTPsoct, string pTTPtaikhoan, DateTime pTTPngaylap, decimal pTTPquydauky,
                                   decimal pTTPtongthucthu, decimal pTTPtongcon, decimal pTTPtongchi,
                                   decimal pTTPtongnop, decimal pTTPquycuoiky, string pTTPchitietnop,
                                   string pTTPthangkt, string pTTPnamkt, string pTTPtaikhoanlap,
                                   string pTTPmato)
        {
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" INSERT INTO current.pstothuphi(ttpsoct,
																                            ttptaikhoan,
																                            ttpngaylap,
																                            ttpquydauky,
																                            ttptongthucthu,
																                            ttptongcon,
																                            ttptongchi,
																                            ttptongnop,
																                            ttpquycuoiky,
																                            ttpchitietnop,
																                            ttpthangkt,
																                            ttpnamkt,
																                            ttptaikhoanlap,
																                            ttpxoa,
																                            ttpngayxoa,
                                                                                            ttpdain,
                                                                                            ttpmato) 
                                        VALUES (:pTTPsoct,
                                                :pTTPtaikhoan,
                                                :pTTPngaylap,
                                                :pTTPquydauky,
                                                :pTTPtongthucthu,
                                                :pTTPtongcon,
                                                :pTTPtongchi,
                                                :pTTPtongnop,
                                                :pTTPquycuoiky,
                                                :pTTPchitietnop,
                                                :pTTPthangkt,
                                                :pTTPnamkt,
                                                :pTTPtaikhoanlap,
												0,
												NULL,0,
                                                :pTTPmato
                                            ) ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPsoct", NpgsqlDbType.Varchar)).Value = pTTPsoct;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPtaikhoan", NpgsqlDbType.Varchar)).Value = pTTPtaikhoan;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPngaylap", NpgsqlDbType.Date)).Value = pTTPngaylap;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPquydauky", NpgsqlDbType.Numeric)).Value = pTTPquydauky;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPtongthucthu", NpgsqlDbType.Numeric)).Value = pTTPtongthucthu;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPtongcon", NpgsqlDbType.Numeric)).Value = pTTPtongcon;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPtongchi", NpgsqlDbType.Numeric)).Value = pTTPtongchi;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPtongnop", NpgsqlDbType.Numeric)).Value = pTTPtongnop;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPquycuoiky", NpgsqlDbType.Numeric)).Value = pTTPquycuoiky;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPchitietnop", NpgsqlDbType.Varchar)).Value = pTTPchitietnop;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPthangkt", NpgsqlDbType.Varchar)).Value = pTTPthangkt;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPnamkt", NpgsqlDbType.Varchar)).Value = pTTPnamkt;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPtaikhoanlap", NpgsqlDbType.Varchar)).Value = pTTPtaikhoanlap;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pTTPmato", NpgsqlDbType.Varchar)).Value = pTTPmato;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Lists the non-deleted report headers of one month and year, ordered by creation date and
        /// then number. The creator's name and the group description are joined in, and a non-empty
        /// pNgayLV also limits the result to that day of the month.
        /// </summary>
        public DataTable GetChungTuBaoCaoQuy(string pNgayLV, string pThangKT, string pNamKT)
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            // The day condition goes into the SQL text only when pNgayLV is not "", while the
            // pNgayLV parameter is always bound below.
            string pCont = "";
            if (pNgayLV != "")
            {
                pCont = "AND date_part('day',ttp.ttpngaylap) = :pNgayLV";
            }
            string pSqlStm = "";
            pSqlStm += @" SELECT        ttp.ttpsoct, ttp.ttpngaylap, ttp.ttpquydauky, ttp.ttptongthucthu, ttp.ttptongchi, ttp.ttpquycuoiky, ";
            pSqlStm += @"               ttp.ttptongnop, ttp.ttpmato, ttp.ttpdain,(nv.holot || ' ' || nv.ten) as ttptaikhoanlap, ";
            pSqlStm += @"               dm.ttpdiengiai,ttp.ttpchitietnop , ttp.ttptongcon ";
            pSqlStm += @" FROM      current.pstothuphi ttp ";
            pSqlStm += @" LEFT JOIN current.dmnhanvien nv ON ttp.ttptaikhoanlap = nv.taikhoan ";
            // dm is joined without a ttpxoa condition, so a soft-deleted group still supplies its
            // description.
            pSqlStm += @" LEFT JOIN current.psdmtothuphi dm ON ttp.ttpmato = dm.ttpmato ";
            pSqlStm += @" WHERE     ttp.ttpxoa = 0 " + pCont;
            pSqlStm += @"   AND     ttp.ttpthangkt = :pThangKT ";
            pSqlStm += @"   AND     ttp.ttpnamkt = :pNamKT ";
            pSqlStm += @" ORDER BY  ttp.ttpngaylap,ttp.ttpsoct ";
            pSqlStm += @" ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pThangKT", NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pNamKT", NpgsqlDbType.Varchar)).Value = pNamKT;
            // Prefixing "0" turns "" into 0 and "7" into 7, and a value with non-digits throws
            // FormatException before the query. A null pNgayLV passes the != "" test, so the
            // condition is added and compared against 0. No day of the month equals 0, so the
            // result is empty.
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pNgayLV", NpgsqlDbType.Numeric)).Value = Convert.ToDecimal("0" + pNgayLV);
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Cancels a report. Its header is flagged deleted, and every thuchi row of that month and
        /// year holding the report number in psdabaocao is set back to '0'. Those rows are then
        /// unreported again for the group reads and for UpdateChungTuBaoCaoQuy. Both statements run
        /// in one command inside one transaction, so a failure in either rolls back both.
        /// </summary>
        public void DeleteChungTuBaoCaoQuy(string pSoct, string pThangKT, string pNamKT)
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" UPDATE current.pstothuphi
                                        SET ttpxoa = 1 
                                     WHERE ttpsoct = :pSoct
                                     AND ttpthangkt = :pThangKT
                                     AND ttpnamkt = :pNamKT;
                                      UPDATE current.thuchi
                                         SET psdabaocao = '0'
                                      WHERE psdabaocao = :pSoct
                                         AND thangkt = :pThangKT
                                         AND namkt = :pNamKT; ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = pSoct;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pThangKT", NpgsqlDbType.Varchar)).Value = pThangKT;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pNamKT", NpgsqlDbType.Varchar)).Value = pNamKT;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Puts the unreported thuchi rows of group pMaTo for the given month and year into report
        /// pSoct by writing pSoct into psdabaocao. Only the document numbers listed in condition
        /// are included. The '0' test keeps rows already in another report from being moved.
        /// </summary>
        public void UpdateChungTuBaoCaoQuy(string pSoct, string pMaTo, string pThangKT, string pNamKT, object condition)
        {
            // condition is read through ToString. Null becomes "", which parses to an empty array,
            // and soct = ANY of an empty array is never true, so no row changes.
            string _condition = condition == null ? null : condition.ToString();
            if (_condition == null)
            {
                _condition = "";
            }
            string pCont = _condition;
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" UPDATE current.thuchi
                                         SET psdabaocao = :pSoct 
                                     WHERE COALESCE(psdabaocao,'') = '0'
                                     AND thangkt = :pThangKT
                                     AND namkt = :pNamKT
                                     AND psmato = :pMaTo
                                     AND soct = ANY(:pDsSoct) ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = pSoct;
                // The parsed list is bound as one varchar array parameter, so the document numbers
                // are sent as values and not as part of the SQL text.
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pDsSoct", NpgsqlDbType.Array | NpgsqlDbType.Varchar)).Value = TachDanhSachSoct(pCont);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pThangKT", NpgsqlDbType.Varchar)).Value = pThangKT;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pNamKT", NpgsqlDbType.Varchar)).Value = pNamKT;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Splits a comma-separated list into items. Outside quotes, whitespace is dropped and a
        /// comma ends the current item. Inside single quotes, every character is kept and a doubled
        /// quote stands for one quote. For example, "'A1', B 2,'O''K'" yields A1, B2 and O'K.
        /// </summary>
        private static string[] TachDanhSachSoct(string pDanhSach)
        {
            List<string> ds = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool trongNhay = false;
            // Records whether the current item has content or an opening quote. A trailing comma
            // therefore adds no empty item, while ",A" gives "" and A, and "A,,B" gives A, "" and
            // B.
            bool coGiaTri = false;
            for (int i = 0; i < pDanhSach.Length; i++)
            {
                char c = pDanhSach[i];
                if (trongNhay)
                {
                    if (c == '\'')
                    {
                        // Looks one character ahead, and i++ skips the second quote of a doubled
                        // pair.
                        if (i + 1 < pDanhSach.Length && pDanhSach[i + 1] == '\'')
                        {
                            sb.Append('\'');
                            i++;
                        }
                        else
                        {
                            // A quote that is not doubled closes the quoted part. Characters after
                            // it still join the same item until a comma, so 'A'B gives AB.
                            trongNhay = false;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else if (c == '\'')
                {
                    trongNhay = true;
                    coGiaTri = true;
                }
                else if (c == ',')
                {
                    ds.Add(sb.ToString());
                    sb.Clear();
                    coGiaTri = false;
                }
                else if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                    coGiaTri = true;
                }
            }
            // An unclosed quote ends the loop still inside it, and the text gathered so far is
            // kept as the last item.
            if (coGiaTri)
            {
                ds.Add(sb.ToString());
            }
            return ds.ToArray();
        }

        /// <summary>
        /// Returns ttptongcon from the first non-deleted report of the group, month and year when
        /// sorted by ttpsoct descending, or 0 when there is none.
        /// </summary>
        public decimal GetTongTienCon(string pMaTo, string pThangKT, string pNamKT)
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            string pSqlStm = @" SELECT ttpsoct, ttptongcon
                                FROM current.pstothuphi
                                WHERE ttpxoa = 0
                                    AND ttpmato = :pMaTo
                                    AND ttpthangkt = :pThangKT
                                    AND ttpnamkt = :pNamKT
                                ORDER BY ttpsoct DESC ";
            cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pThangKT", NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pNamKT", NpgsqlDbType.Varchar)).Value = pNamKT;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Npgsql.NpgsqlException ex)
            {
                throw ex;
            }
            if (dt.Rows.Count > 0)
            {
                // The value goes through its string form, so a NULL ttptongcon gives "" and
                // Convert.ToDecimal throws FormatException.
                return Convert.ToDecimal(dt.Rows[0]["ttptongcon"].ToString());
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Marks one non-deleted report header as printed by setting ttpdain to 1. All four keys
        /// must match, and otherwise no row changes and no error is raised.
        /// </summary>
        public void PrintChungTu(string pSoct, string pMaTo, string pThangKT, string pNamKT)
        {
            dt = new DataTable();
            da = new Npgsql.NpgsqlDataAdapter();
            try
            {
                trans = conn.BeginTransaction();
                string pSqlStm = @" UPDATE current.pstothuphi
                                         SET ttpdain = 1 
                                     WHERE  ttpthangkt = :pThangKT
                                     AND ttpnamkt = :pNamKT
                                     AND ttpmato = :pMaTo
                                     AND ttpsoct = :pSoct
                                     AND ttpxoa = 0 ";
                cmd = new Npgsql.NpgsqlCommand(pSqlStm, conn);
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = pSoct;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pThangKT", NpgsqlDbType.Varchar)).Value = pThangKT;
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter("pNamKT", NpgsqlDbType.Varchar)).Value = pNamKT;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
    }
}
