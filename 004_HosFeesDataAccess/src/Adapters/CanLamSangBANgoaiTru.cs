/*
 * Reads chidinhcls rows joined to dmcls and dmdoituong and returns them grouped and summed as
 * DataTables; DeleteBANgoaiTru clears the voucher link on matching rows in a transaction. The four
 * Get methods share one query shape and differ only in two choices: whether soct is matched
 * against soctvp or soctvphd, and whether ngaykcb must fall on or up to ngaylv. Every method
 * builds its working objects in instance fields on the shared connection, so one instance should
 * not serve overlapping calls.
 */
using System;
using System.Data;
using Npgsql;

using HosFees.DataAccess.Entities;

using LibraryApp;

namespace HosFees.DataAccess.Adapters
{

    public class CanLamSangBANgoaiTru
    {

        /// <summary>
        /// Taken from ClsConnection.conn when the instance is created, so every adapter shares one
        /// connection; BeginTransaction in DeleteBANgoaiTru needs that connection already open.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Working objects for a single call: each method reassigns the ones it uses before reading
        /// them, so nothing carries over between calls.
        /// </summary>
        NpgsqlTransaction trans;
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataTable dt;
        Entities.CanLamSang cls;

        /// <summary>
        /// Returns one row per distinct group of catalogue, price and flag columns among rows with
        /// this maba, mabn and soctvp that have noitru 0, positive soluong, xoa 0, ngaykcb on or
        /// before ngaylv, a dmdoituong.bhyt of 0, 1 or 2 and a positive dongia + giabh + chenhlech.
        /// </summary>
        public DataTable GetCLSBANgoaiTru (string maba, string soct, DateTime ngaylv, string mabn)
        {
            dt  = new DataTable ();
            da  = new NpgsqlDataAdapter ();

            // Worked sums: two rows of one macls at equal prices with soluong 2 and 3, thanhtien
            // 100 and 150, thanhtienmg null and 20 and chenhlech 10 give soluong 5, thanhtien 100
            // + 130 = 230 and chenhlech 2*10 + 3*10 = 50. A ptmiengiam of 0 comes back as NULL,
            // bdichvu is false only for a null or 0 dichvu, and kholydo takes maloai when kho is
            // 'HA', which is why dmls.maloai is grouped.
            String sql = ""
                + " SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao"
                + "   , ls.dongia, ls.giabh, ls.dichvu"
                + "   , COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon"
                + "   , SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien"
                + "   , SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH"
                + "   , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen"
                + "   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam"
                + "   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu"
                + "   , coalesce(ls.soctvphd,'') as soctvphd, ls.toacon as tcon "
                + "   , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
                + " FROM current.chidinhcls ls "
                + "     LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls"
                + "     LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt"
                + " WHERE ls.maba = :maba AND ls.mabn = :mabn "
                + "     AND ls.soctvp = :soct "
                + "     AND ls.noitru = 0 "
                + "     AND ls.soluong > 0 "
                + "     AND ls.ngaykcb::date <= :ngaylv"
                + "     AND ls.xoa = 0 "
                + "     AND dt.bhyt IN (0,1,2)"
				+ "     AND (ls.dongia + ls.giabh + ls.chenhlech) > 0 "
                + " GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, "
                + " ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen "
                + " ,ls.ptmiengiam, ls.soctvphd, ls.toacon, dmls.maloai"
                + " ORDER BY dmls.ldanh DESC ";
            // Placeholders are bound by name. ngaylv is sent as a Date, so its time of day is
            // dropped and orders from any time on that day still pass ngaykcb::date <= :ngaylv.
            cmd  = new NpgsqlCommand (sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maba",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("mabn",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv",NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand  = cmd;
                da.Fill (dt);
            }
            catch (NpgsqlException e) { throw e; }
            // The table is a new object on each call and has no rows when nothing matches.
            return dt;
        }

        /// <summary>
        /// Same columns as GetCLSBANgoaiTru except tcon. soct is matched against soctvphd, there is
        /// no mabn filter, and toacon is not grouped, so rows differing only in toacon merge.
        /// </summary>
        public DataTable GetCLSBANgoaiTruChungTuDichVu (string maba, string soct, DateTime ngaylv)
        {
            dt  = new DataTable ();
            da  = new NpgsqlDataAdapter ();

            // The dt.bhyt IN (0,1,2) filter drops rows whose madt finds no dmdoituong row, because
            // dt.bhyt is then NULL. ORDER BY uses the raw ldanh, so rows with a null ldanh sort
            // first under DESC.
            String sql = ""
                + " SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao"
                + "   , ls.dongia, ls.giabh, ls.dichvu"
                + "   , COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon"
                + "   , SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien"
                + "   , SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH"
                + "   , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen"
                + "   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam"
                + "   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu"
                + "   , coalesce(ls.soctvphd,'') as soctvphd "
                + "   , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
                + " FROM current.chidinhcls ls "
                + "     LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls"
                + "     LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt"
                + " WHERE ls.maba = :maba "
                + "     AND ls.soctvphd = :soct "
                + "     AND ls.noitru = 0 "
                + "     AND ls.soluong > 0 "
                + "     AND ls.ngaykcb::date <= :ngaylv"
                + "     AND ls.xoa = 0 "
                + "     AND dt.bhyt IN (0,1,2)"
                + "     AND (ls.dongia + ls.giabh + ls.chenhlech) > 0 "
                + " GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, "
                + " ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen "
                + " ,ls.ptmiengiam,ls.soctvphd, dmls.maloai"
                + " ORDER BY dmls.ldanh DESC ";
            cmd  = new NpgsqlCommand (sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand  = cmd;
                da.Fill (dt);
            }
            catch (NpgsqlException e) { throw e; }
            return dt;
        }

        /// <summary>
        /// Matches soctvp like GetCLSBANgoaiTru but without mabn and only for ngaykcb on exactly
        /// ngaylv. It returns tcon but no kholydo.
        /// </summary>
        public DataTable GetCLSBANgoaiTruHangNgay(string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            String sql = ""
              + " SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao"
              + "   , ls.dongia, ls.giabh, ls.dichvu"
              + "   , COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon"
              + "   , SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien"
              + "   , SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH"
              + "   , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen"
              + "   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam"
              + "   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu"
              + "   , coalesce(ls.soctvphd,'') as soctvphd, ls.toacon as tcon "
              + " FROM current.chidinhcls ls "
              + "     LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls"
              + "     LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt"
              + " WHERE ls.maba = :maba "
              + "     AND ls.soctvp = :soct "
              + "     AND ls.noitru = 0 "
              + "     AND ls.soluong > 0 "
              + "     AND ls.ngaykcb::date = :ngaylv"
              + "     AND ls.xoa = 0 "
              + "     AND dt.bhyt IN (0,1,2)"
              + "     AND (ls.dongia + ls.giabh + ls.chenhlech) > 0 "
              + " GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, "
              + " ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen "
              + " ,ls.ptmiengiam, ls.soctvphd, ls.toacon "
              + " ORDER BY dmls.ldanh DESC ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException e) { throw e; }
            return dt;
        }
        /// <summary>
        /// Combines both narrowings: soct is matched against soctvphd, ngaykcb must equal ngaylv,
        /// and neither tcon nor kholydo is returned.
        /// </summary>
        public DataTable GetCLSBANgoaiTruHangNgayChungTuDichVu(string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            String sql = ""
              + " SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao"
              + "   , ls.dongia, ls.giabh, ls.dichvu"
              + "   , COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon"
              + "   , SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien"
              + "   , SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH"
              + "   , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen"
              + "   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam"
              + "   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu"
              + "   , coalesce(ls.soctvphd,'') as soctvphd "
              + " FROM current.chidinhcls ls "
              + "     LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls"
              + "     LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt"
              + " WHERE ls.maba = :maba "
              + "     AND ls.soctvphd = :soct "
              + "     AND ls.noitru = 0 "
              + "     AND ls.soluong > 0 "
              + "     AND ls.ngaykcb::date = :ngaylv "
              + "     AND ls.xoa = 0 "
              + "     AND dt.bhyt IN (0,1,2)"
              + "     AND (ls.dongia + ls.giabh + ls.chenhlech) > 0 "
              + " GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, "
              + " ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen "
              + " ,ls.ptmiengiam, ls.soctvphd "
              + " ORDER BY dmls.ldanh DESC ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException e) { throw e; }
            return dt;
        }

        /// <summary>
        /// Rows are not removed: each one with the entity's Makb, soctvp filter1, loaixn filter2
        /// and noitru filter3 on or before ngaylv is reset to an empty soctvp and loaixn with dathu
        /// 0.
        /// </summary>
        public void DeleteBANgoaiTru (IEntity entity, object filter1, object filter2, object filter3, DateTime ngaylv)
        {
            trans = conn.BeginTransaction ();
            string soctcu = (string) filter1;
            string loaixncu = (string) filter2;
            // filter3 must hold a boxed int: a null value throws NullReferenceException and any
            // other boxed type throws InvalidCastException.
            int noitru = (int) filter3;
            this.cls = (Entities.CanLamSang) entity;
            String sql = " UPDATE current.chidinhcls "
                        + " SET soctvp = '', loaixn = '',  dathu = 0 "
                        + " WHERE makb = :makb "
                        + " AND soctvp = :soct "
                        + " AND loaixn = :loaixn "
                        + " AND noitru = :noitru "
                        + " AND ngaykcb::date <= :ngaylv"
                        + " AND xoa = 0";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctcu;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixncu;
            cmd.Parameters.Add(new NpgsqlParameter("noitru",NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv",NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = trans;
            try
            {
                // Zero matching rows is not an error and still commits. Only an NpgsqlException
                // triggers the rollback before it is passed on.
                cmd.ExecuteNonQuery ();
                trans.Commit ();
            }catch (NpgsqlException e)
            {
                trans.Rollback ();
                throw e;
            }
        }
    }
}
