/*
 * Reads and writes the PostgreSQL rows behind ToThuPhi entries and their reports through Npgsql,
 * always on the one connection taken from LibraryApp.ClsConnection. The list table
 * current.psdmtothuphi is read by GetDMToThuPhi and ExitsMaTo and changed by the insert,
 * soft-delete and update methods, while reports live in current.pstothuphi. GetQuyDauKy returns an
 * opening balance and GetBaoCaoQuy lists current.thuchi rows by the report number stored in their
 * psdabaocao column. ThemBCToThuPhi writes that number into the chosen rows and XoaBCToThuPhi sets
 * them back to '0', the value GetBaoCaoQuy uses for rows not in any report. Each write is one
 * batched command in a transaction that also carries the log SQL from GhiNhatKy, and the command,
 * adapter, table, transaction and SQL text are instance fields that every call overwrites.
 */
namespace HosFees.DataAccessV2.AdaptersV2
{
    #region Using
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Windows.Forms;
    using System.Data;
    using Npgsql;
    using NpgsqlTypes;
    using Ctrl;
    using LibraryApp;
    using HosFees.DataAccessV2;
    #endregion

    public class ToThuPhi
    {
        //-------VAR
        #region KH-TO-THU
        private HosFees.DataAccessV2.ToThuPhi _dmToThuPhi = new HosFees.DataAccessV2.ToThuPhi();
        public HosFees.DataAccessV2.ToThuPhi dmToThuPhi
        {
            get { return _dmToThuPhi; }
            set { _dmToThuPhi = value; }
        }
        /// <summary>
        /// Replaced by GetCTBaoCaoQuy, ThemBCToThuPhi and XoaBCToThuPhi with their input entity.
        /// </summary>
        private BCToThuPhi _bcToThuPhi = new BCToThuPhi();
        public BCToThuPhi bcToThuPhi
        {
            get { return _bcToThuPhi; }
            set { _bcToThuPhi = value; }
        }

        /// <summary>
        /// One log object is reused by every write method; each sets TacVu, NoiDung, TaiKhoanLV and
        /// TenMay on it before reading GetSQLNhatKy, so nothing from an earlier call leaks into the
        /// next log entry.
        /// </summary>
        private GhiNhatKy _GhiNhatKy = new GhiNhatKy();
        public GhiNhatKy GhiNhatKy
        {
            get { return _GhiNhatKy; }
            set { _GhiNhatKy = value; }
        }
        #endregion

        /// <summary>
        /// Shared working fields: each method builds fresh objects into them, so a DataTable
        /// returned earlier is not touched by later calls, but the fields themselves only reflect
        /// the latest call.
        /// </summary>
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;
        private NpgsqlTransaction trans;
        private string sql;
        /// <summary>
        /// Read from the static connection once, when the instance is created; BeginTransaction and
        /// ExecuteScalar need it already open, while DataAdapter.Fill opens and closes a closed
        /// connection by itself.
        /// </summary>
        private NpgsqlConnection conn = LibraryApp.ClsConnection.conn;

        //-------METHOD
        #region user defined method

        /// <summary>
        /// GetDMToThuPhi
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DataTable GetDMToThuPhi(IEntity entity)
        {
            // The entity is stored but does not shape the query; the result is the same for any
            // input.
            dmToThuPhi = (HosFees.DataAccessV2.ToThuPhi)entity;
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            sql = "";
            // DISTINCT collapses rows that agree on code, description and opening balance;
            // soft-deleted entries (ttpxoa = 1) are left out and rows come back sorted by code.
            sql += " SELECT DISTINCT   ttp.ttpmato AS mato, ttp.ttpdiengiai AS diengiai, ";
            sql += "                   ttp.ttpquydauky AS quydauky ";
            sql += " FROM      current.psdmtothuphi AS ttp ";
            sql += " WHERE     ttp.ttpxoa = 0 ";
            sql += " ORDER BY  ttp.ttpmato ";

            cmd = new NpgsqlCommand(sql, conn);
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dt;
        }

        /// <summary>
        /// bool ExitsMaTo
        /// </summary>
        /// <param name="pMaTo">pMaTo</param>
        /// <returns></returns>
        public bool ExitsMaTo(string pMaTo)
        {
            // Returns true when any row has this exact code, including entries already
            // soft-deleted by XoaDMToThuPhi, since there is no ttpxoa filter.
            bool kt = false;

            sql = "";
            sql += " SELECT    ttp.ttpmato ";
            sql += " FROM      current.psdmtothuphi AS ttp ";
            sql += " WHERE     ttp.ttpmato = :mato ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mato", NpgsqlDbType.Varchar)).Value = pMaTo;
            // ExecuteScalar gives null when no row matches; the null-conditional and ?? turn that
            // into "" so the code is reported as missing. A matching row whose ttpmato is an empty
            // string would also count as missing.
            if ((cmd.ExecuteScalar()?.ToString() ?? "") == "") kt = false; else kt = true;

            return kt;
        }

        /// <summary>
        /// ThemDMToThuPhi
        /// </summary>
        /// <param name="entity"></param>
        public void ThemDMToThuPhi(IEntity entity)
        {
            // The new entry is stored with its code upper-cased by the database and ttpxoa = 0, so
            // it appears in GetDMToThuPhi at once.
            dmToThuPhi = (HosFees.DataAccessV2.ToThuPhi)entity;

            //Bat dau transaction
            trans = conn.BeginTransaction();

            //Build cau lenh INSERT
            sql = "";
            sql += " INSERT INTO   current.psdmtothuphi  ";
            sql += "               (ttpmato, ttpdiengiai, ttpxoa, ttpquydauky) ";
            sql += " VALUES        (UPPER(:ttpmato), :ttpdiengiai, 0, :ttpquydauky) ";

            //Ghi Nhat Ky
            this.GhiNhatKy.TacVu = "Thêm tổ thu phí";
            this.GhiNhatKy.NoiDung = "Mã tổ thu phí [" + dmToThuPhi.TTPMaTo + "]";
            this.GhiNhatKy.NoiDung = this.GhiNhatKy.NoiDung + " - " + dmToThuPhi.TTPDienGiai;

            this.GhiNhatKy.TaiKhoanLV = dmToThuPhi.TaiKhoanLV;
            this.GhiNhatKy.TenMay = dmToThuPhi.TenMay;
            // The log SQL is appended to the same command text, so the insert and its log entry
            // run in one ExecuteNonQuery under one transaction and are committed or rolled back
            // together.
            sql += this.GhiNhatKy.GetSQLNhatKy;

            //Khoi tao command
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ttpmato", NpgsqlDbType.Varchar)).Value = dmToThuPhi.TTPMaTo;
            cmd.Parameters.Add(new NpgsqlParameter("ttpdiengiai", NpgsqlDbType.Varchar)).Value = dmToThuPhi.TTPDienGiai;
            cmd.Parameters.Add(new NpgsqlParameter("ttpquydauky", NpgsqlDbType.Numeric)).Value = dmToThuPhi.TTPQuyDauKy;
            cmd.Transaction = trans;

            try
            {
                // On any failure the transaction is rolled back before the exception is rethrown
                // to the caller, leaving neither the row nor the log entry behind.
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
        /// XoaDMToThuPhi
        /// </summary>
        /// <param name="entity"></param>
        public void XoaDMToThuPhi(IEntity entity)
        {
            // Deletion is soft: the row keeps its data and only ttpxoa is set to 1, which hides it
            // from GetDMToThuPhi but not from ExitsMaTo or the fallback query in GetQuyDauKy.
            dmToThuPhi = (HosFees.DataAccessV2.ToThuPhi)entity;

            //Bat dau transaction
            trans = conn.BeginTransaction();

            //Build cau lenh UPDATE
            sql = "";
            sql += " UPDATE        current.psdmtothuphi  ";
            sql += " SET           ttpxoa = 1 ";
            // Matched on the code as given, without UPPER, so the caller must pass the code in the
            // stored upper-case form for a row to be hit; zero matched rows is not an error.
            sql += " WHERE         ttpmato = :ttpmato ";

            //Ghi Nhat Ky
            this.GhiNhatKy.TacVu = "Xóa tổ thu phí";
            this.GhiNhatKy.NoiDung = "Mã tổ thu phí [" + dmToThuPhi.TTPMaTo + "]";
            this.GhiNhatKy.NoiDung = this.GhiNhatKy.NoiDung + " - " + dmToThuPhi.TTPDienGiai;

            this.GhiNhatKy.TaiKhoanLV = dmToThuPhi.TaiKhoanLV;
            this.GhiNhatKy.TenMay = dmToThuPhi.TenMay;
            // Log SQL rides in the same batch and transaction as the UPDATE.
            sql += this.GhiNhatKy.GetSQLNhatKy;

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ttpmato", NpgsqlDbType.Varchar)).Value = dmToThuPhi.TTPMaTo;
            cmd.Transaction = trans;

            try
            {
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
        /// CapNhatDMToThuPhi
        /// </summary>
        /// <param name="entity"></param>
        public void CapNhatDMToThuPhi(IEntity entity)
        {
            // Only the description and opening balance change; the code in WHERE identifies the
            // row and is never rewritten.
            dmToThuPhi = (HosFees.DataAccessV2.ToThuPhi)entity;

            //Bat dau transaction
            trans = conn.BeginTransaction();

            //Build cau lenh UPDATE
            sql = "";
            sql += " UPDATE        current.psdmtothuphi  ";
            sql += " SET           ttpdiengiai = :ttpdiengiai, ttpquydauky = :ttpquydauky ";
            sql += " WHERE         ttpmato = :ttpmato ";

            //Ghi Nhat Ky
            this.GhiNhatKy.TacVu = "Chỉnh tổ thu phí";
            this.GhiNhatKy.NoiDung = "Mã tổ thu phí [" + dmToThuPhi.TTPMaTo + "]";
            // The log content that is saved comes from the entity's NhatKyChinh, built by the
            // caller.
            this.GhiNhatKy.NoiDung = dmToThuPhi.NhatKyChinh;

            this.GhiNhatKy.TaiKhoanLV = dmToThuPhi.TaiKhoanLV;
            this.GhiNhatKy.TenMay = dmToThuPhi.TenMay;
            sql += this.GhiNhatKy.GetSQLNhatKy;

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ttpmato", NpgsqlDbType.Varchar)).Value = dmToThuPhi.TTPMaTo;
            cmd.Parameters.Add(new NpgsqlParameter("ttpdiengiai", NpgsqlDbType.Varchar)).Value = dmToThuPhi.TTPDienGiai;
            cmd.Parameters.Add(new NpgsqlParameter("ttpquydauky", NpgsqlDbType.Numeric)).Value = dmToThuPhi.TTPQuyDauKy;
            cmd.Transaction = trans;

            try
            {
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
        /// GetCTBaoCaoQuy
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DataTable GetCTBaoCaoQuy(IEntity entity)
        {
            // Lists saved reports for one accounting month and year, with the creator's name and
            // the list description joined in.
            bcToThuPhi = (BCToThuPhi)entity;
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            String sqlBC = "";
            sqlBC += " SELECT        ttp.ttpsoct, ttp.ttpngaylap, ";
            sqlBC += "               ttp.ttpquydauky, ttp.ttptongthucthu, ttp.ttptongchi, ttp.ttpquycuoiky, ";
            // With the LEFT JOIN, a report whose ttptaikhoanlap has no staff row is kept, and
            // PostgreSQL's || then yields NULL for the whole name.
            sqlBC += "               ttp.ttptongnop, ttp.ttpmato, ttp.ttpdain, (nv.holot || ' ' || nv.ten) as ttptaikhoanlap, ";
            sqlBC += "               dm.ttpdiengiai, ttp.ttpchitietnop, ttp.ttptongcon, ";
            sqlBC += "               ttp.ttpthangkt AS thangkt, ttp.ttpnamkt AS namkt, ttp.ttpmato AS mato ";
            sqlBC += " FROM      current.pstothuphi AS ttp ";
            sqlBC += " LEFT JOIN current.dmnhanvien AS nv ON ttp.ttptaikhoanlap = nv.taikhoan ";
            sqlBC += " LEFT JOIN current.psdmtothuphi AS dm ON ttp.ttpmato = dm.ttpmato ";
            sqlBC += " WHERE     ttp.ttpxoa = 0 ";
            sqlBC += "   AND     ttp.ttpthangkt = :thangkt ";
            sqlBC += "   AND     ttp.ttpnamkt = :namkt ";
            // Only in the TheoNgayLV mode is the list narrowed further to reports created on
            // NgayLV; the ::date cast drops the time of ttpngaylap so any time that day matches.
            if (bcToThuPhi.TieuChiBC == BCToThuPhi.v_TieuChiBC.TheoNgayLV)
            {
                sqlBC += " AND   ttp.ttpngaylap::date = :ngaylv ";
            }
            // Ordering by creation time then document number keeps reports of one day in issue
            // order.
            sqlBC += " ORDER BY  ttp.ttpngaylap, ttp.ttpsoct ";
            sqlBC += " ";

            cmd = new NpgsqlCommand(sqlBC, conn);
            // Month and year are compared as text, so the caller's values must be formatted
            // exactly as stored.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = bcToThuPhi.ThangLV;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = bcToThuPhi.NamLV;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = bcToThuPhi.NgayLV;
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dt;
        }

        /// <summary>
        /// GetBaoCaoQuy
        /// </summary>
        /// <param name="pMaTo">pMaTo</param>
        /// <param name="pSoct">pSoct</param>
        /// <returns></returns>
        public DataTable GetBaoCaoQuy(string pMaTo, string pSoct)
        {
            // Lists current.thuchi rows of one code that belong to report pSoct, or to no report
            // yet when pSoct is empty.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            String sqlBC = "";
            // Rows of type 'tu' or 'pc' get a fixed label; others join quyen and khct with a
            // hyphen, for example quyen 'A' and khct '12' give 'A-12'.
            sqlBC += " SELECT        tc.sobl, (CASE WHEN tc.loai IN ('tu', 'pc') THEN 'Tạm ứng & Hoàn ứng' ";
            sqlBC += "                              ELSE (tc.quyen || '-' || tc.khct) END) as quyenbl, ";
            sqlBC += "               tc.soct, tc.ngayct, ";
            // The thu column is filled only for types 'ttu', 'pt' and 'pttd', preferring thucthuct
            // when it is above zero, else thucthu; the chi column is filled only for 'pc' and
            // 'pct'; every other type leaves both NULL.
            sqlBC += "               CASE WHEN tc.loai IN ('ttu', 'pt', 'pttd') THEN (CASE WHEN tc.thucthuct > 0 THEN tc.thucthuct ELSE tc.thucthu END) ";
            sqlBC += "                    END as thu, ";
            sqlBC += "               CASE WHEN tc.loai IN ('pc', 'pct') THEN tc.thucthu END as chi, ";
            sqlBC += "               nv.holot || ' ' || nv.ten AS taikhoan, tc.lydo, ";
            sqlBC += "               CASE WHEN (tc.loai = 'pc' OR tc.loai = 'pct') THEN tc.nguoinhan ELSE tc.nguoigiao END as hoten, ";
            // arrSoCT joins soct, mabn and makb into one key; ThemBCToThuPhi matches rows against
            // exactly this concatenation, so the two must stay in step.
            sqlBC += "               tc.taikhoan AS taikhoanto, tc.soct||tc.mabn||tc.makb AS arrSoCT ";
            sqlBC += " FROM      current.thuchi tc ";
            sqlBC += " LEFT JOIN current.dmnhanvien nv ON tc.taikhoan = nv.taikhoan ";
            sqlBC += " WHERE         tc.xoa = 0 ";
            sqlBC += "    AND        tc.psmato = :pMaTo ";
            // COALESCE turns NULL into '', so a row whose psdabaocao is NULL matches neither a
            // report number nor the '0' used below.
            sqlBC += "    AND        COALESCE(tc.psdabaocao,'') = :pSoct ";
            sqlBC += " ORDER BY  tc.sobl, quyenbl ";
            sqlBC += " ";

            cmd = new NpgsqlCommand(sqlBC, conn);
            cmd.Parameters.Add(new NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = pMaTo;
            // An empty report number is mapped to '0', the marker XoaBCToThuPhi writes back and
            // ThemBCToThuPhi looks for, so this branch lists rows not yet in any report.
            if (pSoct == "")
            {
                cmd.Parameters.Add(new NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = "0";
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = pSoct;
            }

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dt;
        }

        /// <summary>
        /// GenerateSoHD
        /// </summary>
        /// <param name="pThang">pThang</param>
        /// <param name="pNam">pNam</param>
        /// <param name="pTenmay">pTenmay</param>
        /// <param name="pLoaixn">pLoaixn</param>
        /// <param name="pMaloai">pMaloai</param>
        /// <returns></returns>
        public object GenerateSoHD(string pThang, string pNam, string pTenmay, string pLoaixn, string pMaloai)
        {
            try
            {
                // Calls the stored function current.generatesohd with five positional arguments in
                // this order and hands back its single result unconverted; the caller must cast
                // it.
                NpgsqlCommand cmd = new NpgsqlCommand("current.generatesohd", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("$1", pThang);
                cmd.Parameters.AddWithValue("$2", pNam);
                cmd.Parameters.AddWithValue("$3", pTenmay);
                cmd.Parameters.AddWithValue("$4", pLoaixn);
                cmd.Parameters.AddWithValue("$5", pMaloai);
                return cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// GetQuyDauKy
        /// </summary>
        /// <param name="pMaTo">pMaTo</param>
        /// <returns></returns>
        public Decimal GetQuyDauKy(string pMaTo)
        {
            // Stays 0 only if Number.ToDecimal returns 0 for what the queries produce.
            Decimal result = 0;

            sql = "";
            // The opening balance is the closing balance (ttptongcon) of the team's latest report
            // by creation time. When the team has no report yet, the ttpquydauky set in the team
            // list is used instead. Soft-deleted reports are left out.
            sql += " SELECT    ttptongcon ";
            sql += " FROM      current.pstothuphi ";
            sql += " WHERE     ttpmato = :mato AND ttpxoa = 0 ";
            sql += " ORDER BY  ttpngaylap DESC LIMIT 1";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mato", NpgsqlDbType.Varchar)).Value = pMaTo;
            // ExecuteScalar returns null with no matching report; it is turned into "" to pick the
            // fallback below.
            string conLaisau = cmd.ExecuteScalar()?.ToString() ?? "";
            if (conLaisau == "")
            {
                sql = "";
                // This fallback has no ttpxoa filter, so a soft-deleted entry still supplies its
                // ttpquydauky.
                sql += " SELECT    ttp.ttpquydauky ";
                sql += " FROM      current.psdmtothuphi AS ttp ";
                sql += " WHERE     ttp.ttpmato = :mato ";
                sql += " LIMIT 1 ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mato", NpgsqlDbType.Varchar)).Value = pMaTo;

                result = Number.ToDecimal(cmd.ExecuteScalar());
            }
            else
            {
                result = Number.ToDecimal(conLaisau);
            }

            return result;
        }

        /// <summary>
        /// ThemBCToThuPhi
        /// </summary>
        /// <param name="entity"></param>
        public void ThemBCToThuPhi(IEntity entity)
        {
            // Saves a report and, in the same transaction, marks its current.thuchi rows, writes
            // the log and advances the capsoct counter for this code, month and year.
            bcToThuPhi = (BCToThuPhi)entity;
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            //Lay so chung tu
            sql = "";
            // The counter row is read before the transaction starts; its presence only decides
            // whether the batch below inserts the row or increments it.
            sql += " SELECT    capsoct.* ";
            sql += " FROM      current.capsoct ";
            sql += " WHERE capsoct.thangkt = :thangkt ";
            sql += "   AND capsoct.namkt = :namkt ";
            sql += "   AND capsoct.tenmay = :tenmay ";
            sql += "   AND capsoct.loaixn = :loaixn ";
            sql += "   AND capsoct.maloai = :maloai";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPNamKT;
            // The tenmay column of capsoct holds the code here, and loaixn and maloai are both
            // 'ttp', so each code has its own counter per month and year.
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPMaTo;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlDbType.Varchar)).Value = "ttp";
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlDbType.Varchar)).Value = "ttp";
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            string[] dsSoCT = null;
            // The list of row keys is parsed before the transaction so a FormatException from
            // TachDanhSachSoCT leaves nothing open or written.
            if (bcToThuPhi.arrSoCT != "")
            {
                dsSoCT = TachDanhSachSoCT(bcToThuPhi.arrSoCT);
            }

            //Bat dau transaction
            trans = conn.BeginTransaction();

            //Build cau lenh INSERT
            sql = "";
            sql += " INSERT INTO current.pstothuphi ";
            sql += "             (ttpsoct, ttptaikhoan, ttpngaylap, ttpquydauky, ttptongthucthu, ";
            sql += "             ttptongcon, ttptongchi, ttptongnop, ttpquycuoiky, ttpchitietnop, ";
            sql += "             ttpthangkt, ttpnamkt, ttptaikhoanlap, ttpxoa, ttpngayxoa, ttpdain, ttpmato) ";
            // ttpngaylap is taken from the server's current_timestamp; the report starts with
            // ttpxoa = 0, ttpdain = 0 and no deletion date.
            sql += " VALUES      (:pTTPsoct, :pTTPtaikhoan, current_timestamp, :pTTPquydauky, :pTTPtongthucthu, ";
            sql += "              :pTTPtongcon, :pTTPtongchi, :pTTPtongnop, :pTTPquycuoiky, :pTTPchitietnop, ";
            sql += "              :pTTPthangkt, :pTTPnamkt, :pTTPtaikhoanlap, 0, NULL, 0, :pTTPmato) ;";
            //Cap nhat so chung tu da ket bao cao
            if (bcToThuPhi.arrSoCT != "")
            {
                // Only rows still marked '0' for this code and whose soct||mabn||makb is in the
                // parsed list get the report number, so rows already in another report are not
                // moved. The statement and the pArrSoCT parameter are added under the same check
                // on arrSoCT; a list of only commas or spaces gives an empty array that matches no
                // row.
                sql += " UPDATE current.thuchi SET psdabaocao = :pTTPsoct ";
                sql += " WHERE COALESCE(psdabaocao,'') = '0' ";
                sql += "    AND psmato = :pTTPmato ";
                sql += "    AND soct||mabn||makb = ANY(:pArrSoCT);";
            }

            //Ghi Nhat Ky
            this.GhiNhatKy.TacVu = "Lập báo cáo tổ thu phí";
            this.GhiNhatKy.NoiDung = "Mã tổ thu phí [" + bcToThuPhi.TTPMaTo + "]";
            this.GhiNhatKy.NoiDung = this.GhiNhatKy.NoiDung + ". Số CT [" + bcToThuPhi.TTPSoCT + "]";
            // The custom format "###,###" groups digits with the current culture's separator, for
            // example 1234567 becomes "1,234,567", and a total of 0 prints as an empty string.
            this.GhiNhatKy.NoiDung = this.GhiNhatKy.NoiDung + ". Số tiền nộp [" + bcToThuPhi.TTPTongNop.ToString("###,###") + "]";
            this.GhiNhatKy.TaiKhoanLV = bcToThuPhi.TaiKhoanLV;
            this.GhiNhatKy.TenMay = bcToThuPhi.TenMay;
            sql += this.GhiNhatKy.GetSQLNhatKy;
            sql += ";";

            // No counter row yet for this month, year and code: the batch creates it with stt = 1;
            // otherwise stt is raised by one.
            if (dt.Rows.Count == 0)
            {
                sql += " INSERT INTO current.capsoct(thangkt, namkt, loaixn, ";
                sql += "                             tenmay, stt, maloai)";
                sql += " VALUES( :pTTPthangkt, :pTTPnamkt, 'ttp', ";
                sql += "         :pTTPmato, 1, 'ttp' )";
            }
            else
            {
                sql += " UPDATE current.capsoct ";
                sql += " SET stt = stt+1 ";
                sql += " WHERE loaixn = 'ttp' AND tenmay = :pTTPmato ";
                sql += "   AND thangkt = :pTTPthangkt AND namkt = :pTTPnamkt AND maloai = 'ttp' ";
            }

            //Khoi tao command
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("pTTPsoct", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPSoCT;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPtaikhoan", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPTaiKhoan;
            // ttpngaylap in the INSERT uses current_timestamp, so this value does not reach that
            // column.
            cmd.Parameters.Add(new NpgsqlParameter("pTTPngaylap", NpgsqlDbType.Date)).Value = bcToThuPhi.TTPNgayLap;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPquydauky", NpgsqlDbType.Numeric)).Value = bcToThuPhi.TTPQuyDauKy;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPtongthucthu", NpgsqlDbType.Numeric)).Value = bcToThuPhi.TTPTongThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPtongcon", NpgsqlDbType.Numeric)).Value = bcToThuPhi.TTPTongCon;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPtongchi", NpgsqlDbType.Numeric)).Value = bcToThuPhi.TTPTongChi;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPtongnop", NpgsqlDbType.Numeric)).Value = bcToThuPhi.TTPTongNop;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPquycuoiky", NpgsqlDbType.Numeric)).Value = bcToThuPhi.TTPQuyCuoiKy;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPchitietnop", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPChiTietNop;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPthangkt", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPnamkt", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPNamKT;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPtaikhoanlap", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPTaiKhoanLap;
            cmd.Parameters.Add(new NpgsqlParameter("pTTPmato", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPMaTo;
            if (dsSoCT != null)
            {
                cmd.Parameters.Add(new NpgsqlParameter("pArrSoCT", NpgsqlDbType.Array | NpgsqlDbType.Varchar)).Value = dsSoCT;
            }
            cmd.Transaction = trans;

            try
            {
                // All statements run in one ExecuteNonQuery; if any fails, the rollback undoes the
                // report, the row marks, the log and the counter change together.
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
        /// XoaBCToThuPhi
        /// </summary>
        /// <param name="entity"></param>
        public void XoaBCToThuPhi(IEntity entity)
        {
            // Undoes a saved report: the report is soft-deleted and its current.thuchi rows return
            // to the unreported state.
            bcToThuPhi = (BCToThuPhi)entity;

            //Bat dau transaction
            trans = conn.BeginTransaction();

            //Build cau lenh UPDATE
            sql = "";
            sql += " UPDATE    current.pstothuphi SET ttpxoa = 1 ";
            // The report is found by document number, month and year only, without the code.
            sql += " WHERE     ttpsoct = :pSoct ";
            sql += "    AND    ttpthangkt = :pThangKT ";
            sql += "    AND    ttpnamkt = :pNamKT; ";
            //Cap nhat so chung tu da ket bao cao
            sql += " UPDATE    current.thuchi SET psdabaocao = '0' ";
            sql += " WHERE     psdabaocao = :pSoct ";
            sql += "   AND     psmato = :pMaTo ";

            //Ghi Nhat Ky
            this.GhiNhatKy.TacVu = "Xóa báo cáo tổ thu phí";
            this.GhiNhatKy.NoiDung = "Mã tổ thu phí [" + bcToThuPhi.TTPMaTo + "]";
            this.GhiNhatKy.NoiDung = this.GhiNhatKy.NoiDung + ". Số CT [" + bcToThuPhi.TTPSoCT + "]";
            this.GhiNhatKy.NoiDung = this.GhiNhatKy.NoiDung + ". Số tiền nộp [" + bcToThuPhi.TTPTongNop.ToString("###,###") + "]";
            this.GhiNhatKy.TaiKhoanLV = bcToThuPhi.TaiKhoanLV;
            this.GhiNhatKy.TenMay = bcToThuPhi.TenMay;
            sql += this.GhiNhatKy.GetSQLNhatKy;
            // A semicolon closes the log SQL; nothing follows it in this batch.
            sql += ";";
            //Khoi tao command
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("pSoct", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPSoCT;
            cmd.Parameters.Add(new NpgsqlParameter("pThangKT", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("pNamKT", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPNamKT;
            cmd.Parameters.Add(new NpgsqlParameter("pMaTo", NpgsqlDbType.Varchar)).Value = bcToThuPhi.TTPMaTo;
            cmd.Transaction = trans;

            try
            {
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
        /// Tach danh sach so chung tu dang 'a','b',... thanh mang gia tri
        /// </summary>
        /// <param name="danhSach">danhSach</param>
        /// <returns></returns>
        private static string[] TachDanhSachSoCT(string danhSach)
        {
            // Parses a list such as 'A1', 'B''2' into ["A1", "B'2"]; empty or all-separator input
            // gives an empty array.
            List<string> ketQua = new List<string>();
            int i = 0;
            while (i < danhSach.Length)
            {
                while (i < danhSach.Length && (char.IsWhiteSpace(danhSach[i]) || danhSach[i] == ',')) i++;
                if (i >= danhSach.Length) break;
                // Every item must open with a single quote; anything else, including text right
                // after a closing quote, throws FormatException.
                if (danhSach[i] != '\'') throw new FormatException("arrSoCT");
                i++;
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    // Reaching the end before a closing quote means an unterminated item and
                    // throws.
                    if (i >= danhSach.Length) throw new FormatException("arrSoCT");
                    if (danhSach[i] == '\'')
                    {
                        // Two quotes in a row stand for one literal quote inside the item, as in
                        // SQL string literals, and do not end it.
                        if (i + 1 < danhSach.Length && danhSach[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(danhSach[i]);
                    i++;
                }
                ketQua.Add(sb.ToString());
            }
            return ketQua.ToArray();
        }


        #endregion
    }
}
