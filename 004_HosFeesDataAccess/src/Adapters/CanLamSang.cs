using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

using HosFees.DataAccess.Entities;
using LibraryApp;
using PreMonth;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// Subclass of PgFunctions. The constructor points the inherited bsConn at ClsConnection.conn,
    /// and the conn field reads the same static during construction, so raw NpgsqlCommand queries
    /// on conn and the PgInsert/PgUpdate writes on bsConn both use the connection object that
    /// ClsConnection.conn held when the instance was created.
    /// </summary>
    public class CanLamSang : PgFunctions
    {
        
        #region IAdapter Members

        /// <summary>
        /// Transaction of the latest self-managed write. Methods that open their own transaction
        /// assign it here from BeginTransaction and then commit it or roll it back before
        /// returning; the next such call replaces it.
        /// </summary>
        NpgsqlTransaction trans;
        /// <summary>
        /// Command of the latest call. Each method assigns a new NpgsqlCommand here, so parameters
        /// never carry over from one call to the next.
        /// </summary>
        NpgsqlCommand cmd;
        /// <summary>
        /// Adapter reassigned by every Get method just before its query runs; its SelectCommand is
        /// set to the new cmd immediately before Fill.
        /// </summary>
        NpgsqlDataAdapter da;
        /// <summary>
        /// Captured once from LibraryApp.ClsConnection.conn when the instance is built. All SELECTs
        /// and raw UPDATEs are created on it, so a later reassignment of ClsConnection.conn does
        /// not reach an instance that already exists.
        /// </summary>
        NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        /// <summary>
        /// Result table of the latest Get call. A new DataTable is assigned before each Fill, so a
        /// table already returned to a caller is not refilled by a later call, although this field
        /// then points at the newer one.
        /// </summary>
        DataTable dt;
        /// <summary>
        /// Entity cast from the IEntity argument of the write methods. Any IEntity that is not
        /// HosFees.DataAccess.Entities.CanLamSang makes the cast throw InvalidCastException.
        /// </summary>
        HosFees.DataAccess.Entities.CanLamSang cls;
        public CanLamSang()
        {
            // DeleteCLS, Insert and UpdateCLS begin their transactions on bsConn, so it has to be
            // set here before any of them runs.
            bsConn = ClsConnection.conn;
        }

        /// <summary>
        /// Turns a list such as 'A1','B''2' into the array {A1, B'2}. Every item must be
        /// single-quoted, a doubled quote inside an item stands for one quote, and items are
        /// separated by commas with optional whitespace around them. Null, empty or all-whitespace
        /// input yields an empty array. Anything else that does not fit the whole pattern, such as
        /// A1,B2 without quotes or a trailing comma, throws ArgumentException before any SQL is
        /// built.
        /// </summary>
        private static string[] ParseCodeList(string list)
        {
            // Group 1 captures the text between the quotes. The alternation (?:[^']|'') lets a
            // doubled quote pass as part of the item, while a lone quote ends it.
            const string item = @"'((?:[^']|'')*)'";
            string s = list ?? "";
            // The anchored check over the whole string runs first, so the Matches call below never
            // picks quoted items out of malformed text. Whitespace-only input skips the check and
            // reaches Matches, which finds nothing and returns an empty array.
            if (s.Trim().Length > 0 && !Regex.IsMatch(s, @"^\s*" + item + @"\s*(?:,\s*" + item + @"\s*)*$"))
                throw new ArgumentException("Invalid code list.", "list");
            // Each capture has '' folded back to a single quote. The array is bound as a varchar[]
            // parameter by the callers, so the codes never become part of the SQL text.
            return Regex.Matches(s, item).Cast<Match>()
                .Select(m => m.Groups[1].Value.Replace("''", "'")).ToArray();
        }
        /// <summary>
        /// Lấy chỉ định cls - BHYT
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="taikham">1: cùng ngày; 2: cùng tháng</param>
        /// <param name="thangkt">Tháng tài chính</param>
        /// <returns></returns>
        public DataTable GetCLSBHYT(string mabn, string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt) {
            // Returns outpatient rows (noitru = 0 with an empty maba) for one makb and mabn, minus
            // the codes in arrayMaCLS, grouped by code, prices and flags. Paid and unpaid rows
            // both appear, because there is no dathu filter; the ORDER BY puts the highest ldanh
            // first and, within it, unpaid rows before paid ones.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            string thangtruoc = "";
            // Only taikham == 1 gets the open-ended window up to ngaylv. The values 0, 2 or any
            // other value take the else branch, which uses a lower date bound plus a month test.
            if (taikham == 1)
            {
                // The bound is inclusive. ::date drops the time of ngaykcb before the comparison,
                // so a row from ngaylv at 23:00 still counts.
                strthestr = " AND ls.ngaykcb::date <= :ngaylv ";
            }
            else
            {
                // PreMonth is built from thangkt, and its Thang is turned into a string for
                // :thangtruoc. A row filed under either month string therefore passes the month
                // test.
                PreMonth.PreMonth pm = new PreMonth.PreMonth(thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                // Both conditions must hold. The row has to be dated on or after the shifted
                // ngaylv and also carry thangkt or the PreMonth month in its thangkt column.
                strthestr = " AND ls.ngaykcb::date >= :ngaylv  AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc) ";
            }
            // dathu comes back as a boolean, bhyt defaults to 1 when null, chon is always true,
            // and a ptmiengiam of 0 is returned as NULL. thanhtien subtracts thanhtienmg row by
            // row, and thanhtienBH is SUM(soluong*giabh) minus SUM(thanhtienmg). For example, two
            // rows with soluong 2 and 1, giabh 100 and thanhtienmg 0 and 50 give 300 - 50 = 250.
            // kholydo is dmcls maloai when kho is 'HA' and kho otherwise.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH 
      , ls.manv 
      , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen 
      , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
      , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
      , coalesce(ls.soctvp,'') as soctvp 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
      , ls.loaixn "
      + " FROM current.chidinhcls ls "
      + " LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
      + " LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
      + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
      AND ls.noitru = 0 " + strthestr + @"
      AND ls.xoa = 0 
      AND ls.soluong > 0 
      AND NOT (ls.macls = ANY(:dsmacls))
      AND dt.bhyt IN (0,1,2,4)
      AND COALESCE(ls.maba,'') = '' 
      AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
      ls.ptmiengiam, ls.soctvp, dmls.maloai, 
      ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen, ls.soctvphd, ls.dichvu, ls.manv,
      ls.loaixn 
   ORDER BY dmls.ldanh DESC, ls.dathu, ls.macls";
            // The WHERE keeps rows with xoa = 0, soluong > 0, no maba and a positive price sum,
            // counting null prices as 0. dt.bhyt must be 0, 1, 2 or 4, so a row whose madt has no
            // dmdoituong entry is dropped even though the join is a LEFT JOIN.
            cmd = new NpgsqlCommand(sqlStr, conn);
            // NOT (macls = ANY(empty array)) is true for every row, so an empty arrayMaCLS
            // excludes nothing. The list 'A1','B2' removes exactly those two codes.
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            // The parameter follows the same split as the SQL above. With taikham 1, ngaylv is
            // bound as it is and serves as an upper bound.
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                // Otherwise the bound is ngaylv minus 48 hours, sent as a Date, which keeps only
                // the day. For example, 10 March 08:00 becomes 8 March, so rows dated 8 March or
                // later pass.
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            try
            {
                da.SelectCommand = cmd;
                // Fill adds the query's rows to the dt created at the top of the method, so the
                // returned table holds only this call's result. If the query fails, the exception
                // leaves the method and no table is returned.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLS: dùng để lấy chỉ định cls nhưng chưa thu
        /// </summary>
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <returns>datatable thông tin chỉ định chưa có thu</returns>
        public DataTable GetCLS(string mabn, string makb, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt) {
            // Returns open rows for one makb and mabn with the given noitru, dated from two days
            // before ngaykcb onward, filed under thangkt or the PreMonth month, minus the codes in
            // arrayMaCLS. A row is open when dathu is 0, or when dathu is 1 with no soctvp but a
            // non-empty soctvphd.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
           
            string strsql = "";
            // For noitru 0, rows tied to a maba are left out. Any other noitru adds no maba
            // condition, so inpatient rows with or without a maba both qualify.
            if (noitru == 0)
            {
                strsql = " AND COALESCE(ls.maba,'') = '' ";
            }

            // Built on every call, because this query always filters on both month strings,
            // whatever noitru is.
            PreMonth.PreMonth thang = new PreMonth.PreMonth(thangkt);
            // Here thanhtienBH is a plain SUM(soluong*giabh) without the thanhtienmg deduction
            // that GetCLSBHYT applies. Results sort by dichvu descending first, then by dmcls
            // ldanh descending, then by macls. In PostgreSQL a descending sort puts nulls first.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH 
      , ls.manv 
      , COALESCE(dmls.ldanh,0) as ldanh 
      , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
      , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
      , coalesce(ls.soctvp,'') as soctvp 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
      , ls.loaixn "
      + " FROM current.chidinhcls ls "
      + " LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
      + " LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
      + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
      AND ls.ngaykcb::date >= :ngaykcb 
      AND ls.noitru = :noitru 
      AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc)
      AND ls.xoa = 0 
      AND (ls.dathu = 0 OR (ls.dathu = 1 AND COALESCE(ls.soctvp,'')='' AND COALESCE(ls.soctvphd,'')<>''))
      AND ls.soluong > 0 
      AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)" + strsql + @"
      AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
      ls.ptmiengiam, ls.soctvp, dmls.maloai, 
      ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt ,ls.manv, dmls.ldanh, ls.soctvphd, ls.dichvu,
      ls.loaixn 
   ORDER BY ls.dichvu DESC, dmls.ldanh DESC,ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            // An empty or null arrayMaCLS becomes an empty array and excludes nothing. A malformed
            // list throws ArgumentException here, before the query runs.
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            // The 48-hour shift is then cut to a date. For example, ngaykcb 5 June 01:00 gives 3
            // June, so rows from 3 June on pass the date test.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            // The second month string for the OR test in the WHERE clause comes from the PreMonth
            // value built above.
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString(thang.Thang);
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Lấy thông tin cls chưa thu nhưng theo tỷ giá
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="noitru"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSTheoTyGia(string mabn, string makb, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt)
        {
            // Same row selection as GetCLS, except that only dathu = 0 rows qualify. The money is
            // returned in its foreign-currency form: dongiausd comes back under the name dongia,
            // tygia is selected and grouped, and thanhtienusd is summed. Rows with the same code
            // but different tygia therefore come back as separate lines.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strsql = "";
            // Only noitru 0 adds the maba condition; the else branch leaves strsql empty.
            if (noitru == 0)
            {
                strsql = " AND COALESCE(ls.maba,'') = '' ";
            }
            else
            {
                strsql = "";
            }
            PreMonth.PreMonth thang = new PreMonth.PreMonth(thangkt);
            // ldanh is read from the row itself as COALESCE(ls.ldanh,0), not from dmcls as in
            // GetCLS, and the sort is ldanh descending then macls. The positive-price filter still
            // tests the local-currency dongia, giabh and chenhlech, not dongiausd.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
       cast(dathu::integer as boolean) as dathu, ls.dongiausd as dongia, ls.giabh, 
       COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
       SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
       SUM(ls.thanhtienusd) AS thanhtienusd, ls.tygia ,
       SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH 
       , ls.manv 
       , COALESCE(ls.ldanh,0) ldanh 
       , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
       , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
       , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
       , coalesce(ls.soctvp,'') as soctvp 
       , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
       , ls.loaixn "
         + " FROM current.chidinhcls ls "
         + " LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + " LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
       AND ls.ngaykcb::date >= :ngaykcb 
       AND ls.noitru = :noitru 
       AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc)
       AND ls.xoa = 0 
       AND ls.dathu = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)" + strsql + @"
       AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
    GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
       ls.dathu, ls.dongiausd, ls.giabh, ls.bhyt, dtbhyt,ls.tygia ,ls.manv, ls.ldanh, ls.soctvphd, ls.dichvu
       ,ls.ptmiengiam, ls.soctvp, dmls.maloai, ls.loaixn 
    ORDER BY ls.ldanh DESC, ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            // The same two-day shift as GetCLS applies, with the time dropped by the Date
            // parameter type.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString(thang.Thang);
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoi: dùng để lấy thông tin chỉ định cls chưa thu (nội trú)
        /// </summary>        
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSNoi(string makb, string mabn, string maba, string soct, DateTime ngaylv) {
            // Returns inpatient rows (noitru = 1) of one maba and mabn whose soctvp equals soct,
            // with a null soctvp read as empty, dated on or before ngaylv. An empty soct lists
            // rows that no UpdateNoi call has stamped yet, and a document number lists the rows
            // carrying that number.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // Joins dmkhocls to return diengiai for each kho, and returns toacon as tcon. The
            // price test adds dongia, giabh and chenhlech without COALESCE, so a null in any of
            // them makes the sum null and drops the row. bhyt is compared with the literals
            // '0','1','2', which PostgreSQL casts to the type of the column.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH, 
   ls.toacon as tcon, COALESCE(ls.pttraituyen,0) as pttraituyen 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, kho.diengiai 
   , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
        + " FROM current.chidinhcls ls "
        + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
        + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
        + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
        + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND COALESCE(ls.soctvp,'') = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN ('0','1','2') 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 
       AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.pttraituyen, ls.ldanh, kho.diengiai
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // ngaylv is bound without the 48-hour shift used by the outpatient queries, and it
            // acts only as an upper bound.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoi: dùng để lấy thông tin chỉ định cls chưa thu (nội trú)
        /// </summary>        
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSNoiChungTuDichVu(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            // Same as GetCLSNoi, except that soct is matched against soctvphd instead of soctvp.
            // That comparison has no COALESCE, so a null soctvphd never matches, and an empty soct
            // finds only rows whose soctvphd is exactly ''. Results sort by dichvu descending
            // alone.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH, 
   ls.toacon as tcon, COALESCE(ls.pttraituyen,0) as pttraituyen 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, kho.diengiai 
       , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
        + " FROM current.chidinhcls ls "
        + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
        + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
        + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
        + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND ls.soctvphd = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN ('0','1','2') 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 
       AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.pttraituyen, ls.ldanh, kho.diengiai
   ORDER BY ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // The date is bound unchanged and used as an inclusive upper bound on ngaykcb::date.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoiTheoTyGia: Lấy thông tin chỉ định cls chưa thu (nội trú) theo tỷ giá
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="mabn"></param>
        /// <param name="maba"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiTheoTyGia(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            // Foreign-currency form of GetCLSNoi. dongiausd is returned as dongia, tygia is both
            // selected and grouped, and thanhtienusd is summed with nulls counted as 0. Lines with
            // the same code at different tygia stay separate, and pttraituyen is not returned.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // bhyt is compared with numbers here. The ORDER BY puts the highest ldanh first, then
            // rows with a higher dichvu value, so 1 comes before 0, with nulls first in each
            // descending key.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongiausd AS dongia, ls.tygia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
   SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd, 
   ls.toacon as tcon 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, kho.diengiai 
   , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
         + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND COALESCE(ls.soctvp,'') = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN (0,1,2) 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
       AND ls.xoa = 0 
       AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongiausd, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.tygia, ls.ldanh, kho.diengiai
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;

        }
        /// <summary>
        /// GetCLSNoiTheoTyGiaChungTuDichVu: Lấy thông tin chỉ định cls nội trú theo tỷ giá theo chứng từ dịch vụ
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="mabn"></param>
        /// <param name="maba"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiTheoTyGiaChungTuDichVu(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            // Foreign-currency counterpart of GetCLSNoiChungTuDichVu. soct must equal soctvphd
            // exactly, so rows with a null soctvphd never qualify. tygia splits lines, and the
            // result sorts by dichvu descending only.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongiausd AS dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH, 
  ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd, 
   ls.toacon as tcon 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, kho.diengiai 
       , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
         + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND ls.soctvphd = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN (0,1,2) 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
       AND ls.xoa = 0 
       AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongiausd, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.tygia, ls.ldanh, kho.diengiai
   ORDER BY ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;

        }
        /// <summary>
        /// GetCLSNoiTemp: dùng để lấy thông tin chỉ định cls chưa thu (nội trú)
        /// </summary>        
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSNoiTemp(string makb, string soct, DateTime ngaylv) {
            // Reads current.fchidinhcls instead of chidinhcls and keys on makb and an exact
            // soctvp. There is no COALESCE, so a null soctvp never matches. Rows must be
            // inpatient, dated up to ngaylv, and have soluong > 0 and xoa = 0.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // Returns dath and the raw ptmiengiam, including 0, applies no price filter and has no
            // ORDER BY, so the row order is whatever PostgreSQL produces. GROUP BY names tcon, the
            // output alias of toacon, which PostgreSQL accepts in a GROUP BY.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongia, ls.giabh, ls.dichvu, ls.dath, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh) - SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH, 
   ls.toacon as tcon 
   , COALESCE(ls.ldanh,0) AS ldanh, ls.ptmiengiam "
        + " FROM current.fchidinhcls ls "
        + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
        + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
        + @" WHERE ls.makb = :makb 
       AND ls.soctvp = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN (0,1,2) 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, 
   ls.ptmiengiam, 
   ls.dongia, ls.giabh, ls.dichvu, ls.dath, ls.bhyt, dtbhyt, tcon, ls.ldanh ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoiTempTheoTyGia: Lấy thông tin chỉ định cls nội trú (theo tỷ giá)
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiTempTheoTyGia(string makb, string soct, DateTime ngaylv)
        {
            // Foreign-currency form of GetCLSNoiTemp: dongiausd is returned as dongia, tygia is
            // grouped, and thanhtienusd is summed with nulls counted as 0. Like GetCLSNoiTemp it
            // reads fchidinhcls, applies no price filter and leaves the row order unspecified.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongiausd AS dongia , ls.giabh, ls.dichvu, ls.dath, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH, 
  ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) as thanhtienusd, 
   ls.toacon as tcon 
  , COALESCE(ls.ldanh,0) AS ldanh, ls.ptmiengiam "
         + " FROM current.fchidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + @" WHERE ls.makb = :makb 
       AND ls.soctvp = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN (0,1,2) 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, 
   ls.ptmiengiam, 
   ls.dongiausd, ls.giabh, ls.dichvu, ls.dath, ls.bhyt, dtbhyt, tcon,ls.tygia, ls.ldanh ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;

        }
        /// <summary>
        /// GetCLSVP: dùng để lấy thông tin chỉ định cls chưa thu (vãng lai)
        /// </summary>        
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSVP(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            // Returns the rows already stamped with a given soctvp and loaixn for one makb, mabn
            // and noitru, which are the lines a document covers. taikham 1 keeps rows dated up to
            // ngaykcb. Any other value keeps rows whose thangkt is thangkt or the PreMonth month,
            // with no date bound at all.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            string thangtruoc = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaykcb ";
            }
            else
            {
                PreMonth.PreMonth pm = new PreMonth.PreMonth(thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                // Unlike GetCLSBHYT, the else branch here has only the month test, so rows of that
                // document from any day of the two months qualify.
                strthestr = "  AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc) ";
            }
            // There is no dathu, soluong or dmdoituong filter, so paid rows, zero or negative
            // quantities and rows without a matching madt all appear. Only xoa = 0 and a positive
            // price sum, with nulls counted as 0, are required. Grouping keeps manv, toacon and
            // soctvp apart, and the result sorts by macls.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH 
      , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen , ls.manv 
      , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
      , kho.diengiai, COALESCE(ls.toacon,0) as tcon 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu, coalesce(ls.soctvp,'') as soctvp 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
      , ls.loaixn "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
         + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
       AND ls.soctvp = :soct 
       AND ls.loaixn = :loaixn " +
     @" AND ls.noitru = :noitru " + strthestr + @"
      AND ls.xoa = 0 
       AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen, ls.soctvphd, ls.dichvu,ls.manv
   ,kho.diengiai, ls.toacon, ls.soctvp,dmls.maloai, ls.loaixn
   ORDER BY ls.macls ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            if (taikham == 1)
            {
                // With taikham 1 the date is bound unchanged and serves as the inclusive upper
                // bound from strthestr.
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSVPChiDinhTuDo
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="soct"></param>
        /// <param name="loaixn"></param>
        /// <param name="noitru"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSVPChiDinhTuDo(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            // Same selection, grouping and sorting as GetCLSVP. The difference is the bhyt column,
            // which is forced to 0 when manv is empty or null and the dmcls kho is not 'KB'. For
            // example, manv null with kho 'AB' gives 0, and manv null with kho 'KB' gives
            // COALESCE(ls.bhyt,1). If there is no dmcls row, kho is null, the <> test is not true,
            // and the ELSE value is used.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            string thangtruoc = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaykcb ";
            }
            else
            {
                PreMonth.PreMonth pm = new PreMonth.PreMonth(thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                strthestr = "  AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc) ";
            }
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      (CASE WHEN (COALESCE(ls.manv,'') = '' AND dmls.kho <> 'KB' ) THEN 0 ELSE COALESCE(ls.bhyt,1) END) as bhyt, 
      dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH 
      , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen , ls.manv 
      , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
      , kho.diengiai, COALESCE(ls.toacon,0) as tcon 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu, coalesce(ls.soctvp,'') as soctvp 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
      , ls.loaixn "
      + " FROM current.chidinhcls ls "
      + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
      + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
      + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
      + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
       AND ls.soctvp = :soct 
       AND ls.loaixn = :loaixn " +
     @" AND ls.noitru = :noitru " + strthestr + @"
      AND ls.xoa = 0 
       AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
    GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
    ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen, ls.soctvphd, ls.dichvu,ls.manv
    ,kho.diengiai, ls.toacon, ls.soctvp,dmls.maloai, ls.loaixn
    ORDER BY ls.macls ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            if (taikham == 1)
            {
                // Bound unchanged for taikham 1; the else branch below shifts it back 48 hours.
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSVPChungTuDichVu
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="soct"></param>
        /// <param name="loaixn"></param>
        /// <param name="noitru"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSVPChungTuDichVu(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            // Keys on soctvphd = soct instead of soctvp, and the SQL has no loaixn condition, so
            // rows of that soctvphd under any loaixn are returned. A null soctvphd never matches.
            // There is no toacon column, and the rest follows GetCLSVP, including the taikham
            // split.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            string thangtruoc = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaykcb ";
            }
            else
            {
                PreMonth.PreMonth pm = new PreMonth.PreMonth(thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                strthestr = "  AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc) ";
            }
            // Grouping still includes soctvp, so rows that share a soctvphd but carry different
            // soctvp values come back on separate lines.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH 
      , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen , ls.manv 
      , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
      , kho.diengiai 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu, coalesce(ls.soctvp,'') as soctvp 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
      , ls.loaixn "
               + " FROM current.chidinhcls ls "
               + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
               + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
               + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
               + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
       AND ls.soctvphd = :soct
       AND ls.noitru = :noitru " + strthestr + @"
      AND ls.xoa = 0 
       AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt, dmls.ldanh, ls.pttraituyen, ls.soctvphd, ls.dichvu, ls.manv
   ,kho.diengiai, ls.soctvp, dmls.maloai, ls.loaixn 
   ORDER BY ls.macls ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSVPTheoTyGia: Lấy thông tin chỉ định vãng lai chưa thu theo tỷ giá
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="soct"></param>
        /// <param name="loaixn"></param>
        /// <param name="noitru"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSVPTheoTyGia(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            // Foreign-currency form of GetCLSVP: dongiausd is returned as dongia, tygia is
            // grouped, and thanhtienusd is summed. Here thanhtien is a plain SUM(thanhtien) and
            // thanhtienBH a plain SUM(soluong*giabh), neither reduced by thanhtienmg, so the
            // totals differ from GetCLSVP whenever rows carry a thanhtienmg.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            string thangtruoc = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaykcb ";
            }
            else
            {
                PreMonth.PreMonth pm = new PreMonth.PreMonth(thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                strthestr = "  AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc) ";
            }
            // The select list names COALESCE(ls.bhyt,1) as bhyt twice, and ls.bhyt appears twice
            // in GROUP BY, so both output columns hold the same value.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongiausd as dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien) AS thanhtien, ls.tygia, SUM(ls.thanhtienusd) as thanhtienusd, 
       SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH 
       , ls.manv 
       , COALESCE(dmls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen 
       , COALESCE(ls.soctvphd,'') as soctvphd, COALESCE(ls.dichvu,0) as dichvu 
       , kho.diengiai, COALESCE(ls.toacon,0) as tcon 
       , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
       , coalesce(ls.bhyt,1) as bhyt, coalesce(ls.soctvp,'') as soctvp 
       , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
       , ls.loaixn "
       + " FROM current.chidinhcls ls "
       + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
       + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
       + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
       + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
       AND ls.soctvp = :soct 
       AND ls.loaixn = :loaixn " +
     @" AND ls.noitru = :noitru " + strthestr + @"
      AND ls.xoa = 0 
       AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.dathu, ls.dongiausd, ls.giabh, ls.bhyt, dtbhyt,ls.tygia, dmls.ldanh, ls.pttraituyen, ls.soctvphd, ls.dichvu, ls.manv,
   kho.diengiai, ls.toacon, ls.bhyt, ls.soctvp, dmls.maloai, ls.loaixn 
   ORDER BY ls.macls ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetChiDinhCLS: dùng để lấy thông tin chi tiết chỉ định
        /// </summary>
        /// <param name="pMKB">Mã khám bệnh</param>
        /// <param name="pNgayKB">Ngày khám bệnh</param>
        /// <param name="pNoitru">Biến nội trú</param>
        /// <param name="pSoctvp">Số chuyển viện phí</param>
        /// <param name="pLoaixn">Loại xuất nhập</param>
        /// <returns>Datatable thông tin chỉ định</returns>
        public DataTable GetChiDinhCLS(string pMaKB, DateTime pNgayKCB, int pNoitru, string pSoctvp, string pLoaixn) {
            // Lists the individual, ungrouped rows of one makb on the exact date of pNgayKCB for
            // pNoitru, joined to the dmcls catalogue and ordered by stt. An empty pSoctvp lists
            // every such row. Otherwise only the rows carrying that soctvp and loaixn are listed.
            // Insert and UpdateCLS write rows whose trangthai is 1 or 2, and every row here starts
            // at 0.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = "";
            // pSoctvp must not be null: Equals is called on it, so null throws
            // NullReferenceException before any query is built.
            if (pSoctvp.Equals(""))
            {
                // The INNER JOIN drops rows whose macls has no dmcls entry. dichvu and miengiam
                // come back as booleans, which is the form Insert and UpdateCLS unbox with (bool).
                // chenhlech is already multiplied by soluong here, while dongia and giabh stay per
                // unit.
                sqlStr = " SELECT CD.mabn, CD.makb, CD.madt, CD.madv, CD.maphong, CD.manv, CD.stt, CD.macls, CLS.tencls, CD.soluong, (CD.dichvu :: int :: boolean) as dichvu, (CD.miengiam :: int :: boolean) as miengiam, CD.ptmiengiam, (CD.soluong*CD.chenhlech) AS chenhlech, CD.dongia, CLS.giadan, CLS.giadv, CD.giabh, CD.thanhtien, CLS.macha, CLS.kho,  CLS.laybo, 0 as stt, 0 as trangthai, CD.ngaykcb, CD.dathu, CD.dath  ,CD.dongiausd, CD.thanhtienusd, CD.tygia  FROM " + ClsTableName.tbl_c_chidinhcls + " AS CD  INNER JOIN " + ClsTableName.tbl_dmcls + " AS CLS        ON CD.macls = CLS.macls WHERE CD.makb= :makb    AND CD.ngaykcb::date = :ngaykcb    AND CD.noitru = :noitru    AND CD.xoa = 0   ORDER BY CD.stt ";
            }
            else
            {
                sqlStr = " SELECT CD.mabn, CD.makb, CD.madt, CD.madv, CD.maphong, CD.manv, CD.stt, CD.macls, CLS.tencls, CD.soluong, (CD.dichvu :: int :: boolean) as dichvu, (CD.miengiam :: int :: boolean) as miengiam, CD.ptmiengiam, (CD.soluong*CD.chenhlech) AS chenhlech, CD.dongia, CLS.giadan, CLS.giadv, CD.giabh, CD.thanhtien, CLS.macha, CLS.kho,  CLS.laybo, 0 as stt, 0 as trangthai, CD.ngaykcb, CD.dathu, CD.dath  ,CD.dongiausd, CD.thanhtienusd, CD.tygia  FROM " + ClsTableName.tbl_c_chidinhcls + " AS CD  INNER JOIN " + ClsTableName.tbl_dmcls + " AS CLS        ON CD.macls = CLS.macls WHERE CD.makb= :makb    AND CD.ngaykcb::date = :ngaykcb    AND CD.noitru = :noitru    AND CD.soctvp = :soctvp    AND CD.loaixn = :loaixn    AND CD.xoa = 0   ORDER BY CD.stt ";
            }
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaKB;
            // Compared with CD.ngaykcb::date, so only the day of pNgayKCB matters.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = pNgayKCB;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = pNoitru;
            cmd.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pSoctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pLoaixn;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }
        /// <summary>
        /// Update: dùng để update số chuyển viện phí và loại phiếu (ngoại trú)
        /// </summary>
        /// <param name="entity">Thông tin CLS</param>
        /// <param name="condition">Biến điều kiện</param>
        /// <param name="taikham">Biến tái khám</param>
        public void Update(IEntity entity, object condition, int taikham) {
            // Writes soctvp = cls.Soctvp, loaixn = cls.Loaixn and dathu = 1 on rows of cls.Makb
            // whose macls is in condition, inside its own transaction. condition goes through
            // ToString, so null becomes an empty list, which matches nothing through = ANY and
            // updates no rows.
            string array1 = (condition ?? "").ToString();
            string arrayMaCLS = array1;
            // Parsing happens before BeginTransaction, so a malformed list throws
            // ArgumentException without opening a transaction.
            string[] dsMaCLS = ParseCodeList(arrayMaCLS);

            // Npgsql allows one open transaction per connection, so this call fails with
            // InvalidOperationException while a caller's transaction is still pending on conn. Use
            // the pTrans overloads inside such a transaction.
            trans = conn.BeginTransaction();
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string timestr = "";
            // taikham 1 takes rows dated up to cls.Ngaykcb. Other values take rows dated from two
            // days before it whose thangkt is exactly cls.Thangkt; unlike the Get queries, no
            // PreMonth month is added.
            if (taikham == 1)
            {
                timestr = " AND ngaykcb::date <= :ngay ";
            }
            else
            {
                timestr = "  AND ngaykcb::date >= :ngay " +
         @"  AND thangkt = :thangkt ";
            }
            // Only rows with an empty or null soctvp change, so rows already tied to a document
            // keep it, and repeating the same call updates nothing. toacon 0 always passes. toacon
            // 1 passes when the row's madt has bhyt 0 in dmdoituong or its macls has bhyt 0 in
            // dmcls. Any other toacon value is never written.
            string sqlStr = @" UPDATE current.chidinhcls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE makb = :makb " + timestr + 
 @" AND (soctvp ='' OR soctvp isnull)
 AND macls = ANY(:dsmacls) AND xoa = 0 " +
 @" AND (toacon = 0 OR 
                     (toacon = 1 AND madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt = 0))
                 OR (toacon = 1 AND macls IN (SELECT macls FROM current.dmcls WHERE bhyt = 0))
      )";
            cmd = new NpgsqlCommand(sqlStr, conn);
            // Bound as varchar[]; an empty array makes macls = ANY(...) false for every row.
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dsMaCLS;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
            }
            else
            {
                // Example: Ngaykcb 1 April 10:00 minus 48 hours is 30 March 10:00, sent as the
                // date 30 March. Rows from 30 March on qualify only if their thangkt also equals
                // cls.Thangkt.
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Thangkt;
            cmd.Transaction = trans;
            try
            {
                // The commit follows the single UPDATE, so either every matching row gets the
                // document or, on an NpgsqlException, none does; the exception is rolled back and
                // rethrown.
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Update: dùng để update số chuyển viện phí và loại phiếu (ngoại trú - BAn)
        /// </summary>
        public void UpdateBANgoaiTru(IEntity entity, object condition, int taikham)
        {
            // Same write as Update(entity, condition, taikham), narrowed to cls.Maba and cls.Mabn.
            // A row whose maba is null never equals :maba and is left unchanged.
            string array1 = (condition ?? "").ToString();
            string arrayMaCLS = array1;
            string[] dsMaCLS = ParseCodeList(arrayMaCLS);

            // Opens its own transaction on conn, so the one-transaction-per-connection rule
            // described for Update applies here as well.
            trans = conn.BeginTransaction();
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string timestr = "";
            if (taikham == 1)
            {
                timestr = " AND ngaykcb::date <= :ngay ";
            }
            else
            {
                timestr = "  AND ngaykcb::date >= :ngay " +
         @"  AND thangkt = :thangkt ";
            }
            string sqlStr = @" UPDATE current.chidinhcls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE makb = :makb " + timestr +
 @" AND (soctvp ='' OR soctvp isnull)
 AND macls = ANY(:dsmacls) AND xoa = 0 " +
 @" AND (toacon = 0 OR 
                     (toacon = 1 AND madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt = 0))
                 OR (toacon = 1 AND macls IN (SELECT macls FROM current.dmcls WHERE bhyt = 0))
      ) AND maba = :maba AND mabn = :mabn ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dsMaCLS;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Maba;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Thangkt;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Update: dùng để update số chuyển viện phí và loại phiếu (ngoại trú)
        /// </summary>
        /// <param name="entity">Thông tin CLS</param>
        /// <param name="condition">Biến điều kiện</param>
        /// <param name="taikham">Biến tái khám</param>
        /// <param name="pTrans">Trans</param>
        public void Update(IEntity entity, object condition, int taikham, NpgsqlTransaction pTrans) {
            // Runs in the caller's transaction pTrans and neither commits nor rolls back; the
            // caller decides. The write is narrowed to cls.Makb, cls.Mabn, cls.Maba and noitru =
            // 1. The code list is parsed while the parameters are added, so a malformed list
            // throws before the command runs.
            string array1 = (condition ?? "").ToString();
            string arrayMaCLS = array1;

            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string timestr = "";
            if (taikham == 1)
            {
                timestr = " AND ngaykcb::date <= :ngay ";
            }
            else
            {
                timestr = "  AND ngaykcb::date >= :ngay " +
         @"  AND thangkt = :thangkt ";
            }
            // Same soctvp guard and toacon test as Update, so rows already holding a document
            // number or with a toacon other than 0 or 1 are skipped.
            string sqlStr = @" UPDATE current.chidinhcls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE makb = :makb and mabn = :mabn and maba = :maba " + timestr +
 @" AND (soctvp ='' OR soctvp isnull)
 AND macls = ANY(:dsmacls) AND xoa = 0 " +
 @" AND (toacon = 0 OR 
                     (toacon = 1 AND madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt = 0))
                 OR (toacon = 1 AND macls IN (SELECT macls FROM current.dmcls WHERE bhyt = 0))
      ) AND noitru = 1 ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Maba;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Thangkt;
            // pTrans must belong to conn, because the command is created on conn.
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Update: dùng để update số chuyển viện phí và loại phiếu (ngoại trú)
        /// </summary>
        public void Update(IEntity entity, object condition, int taikham, int iNoiTru, NpgsqlTransaction pTrans) {
            // Like the pTrans overload above, but keyed on makb and mabn without maba, and with
            // the noitru value chosen by iNoiTru.
            string array1 = (condition ?? "").ToString();
            string arrayMaCLS = array1;

            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string timestr = "";
            if (taikham == 1)
            {
                timestr = " AND ngaykcb::date <= :ngay ";
            }
            else
            {
                timestr = "  AND ngaykcb::date >= :ngay " +
         @"  AND thangkt = :thangkt ";
            }
            string sTimstrNoiTru = "";
            // Only iNoiTru == 0 selects noitru = 0. Any other value, such as 2 or -1, selects
            // noitru = 1.
            if (iNoiTru == 0)
            {
                sTimstrNoiTru = " AND noitru = 0 ";
            }
            else
            {
                sTimstrNoiTru = " AND noitru = 1 ";
            }
            string sqlStr = @" UPDATE current.chidinhcls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE makb = :makb and mabn = :mabn " + timestr +
 @" AND (soctvp ='' OR soctvp isnull)
 AND macls = ANY(:dsmacls) AND xoa = 0 " +
 @" AND (toacon = 0 OR 
                     (toacon = 1 AND madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt = 0))
                 OR (toacon = 1 AND macls IN (SELECT macls FROM current.dmcls WHERE bhyt = 0))
      )" + sTimstrNoiTru;
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Mabn;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Thangkt;
            // Runs in the caller's transaction without committing, so the caller can group this
            // write with other writes.
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// UpdateNoi: dùng để update số chuyển viện phí và loại phiếu (nội trú)
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại phiếu: xuất hay nhập</param>
        /// <param name="filter3">Mã khám bệnh</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        /// <param name="filter5">Chuỗi toathuoc</param>
        public void UpdateNoi(IEntity entity, object condition, DateTime ngaylv) {
            // Composite-key write inside its own transaction. Each entry of condition is matched
            // against a key built for each row by joining macls, the dmdoituong bhyt, the row's
            // bhyt, toacon and dichvu as text. For example, macls 'X1' with 1, 1, 0 and 0 gives
            // 'X11100'. Callers must pass keys in exactly that form.
            string array1 = (condition ?? "").ToString();
            string arrayStr = array1;
            string[] dsMa = ParseCodeList(arrayStr);
            
            trans = conn.BeginTransaction();
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            // In PostgreSQL, || with a null operand yields null, so a row with a null in any key
            // part cannot match. The scalar subquery must find at most one dmdoituong row per
            // madt, or PostgreSQL raises an error. The toacon test uses the row's own bhyt = 0
            // instead of dmcls, and ngaykcb::date <= ngaylv is the only date condition.
            string sqlStr = @" UPDATE current.chidinhcls ls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE ls.makb = :makb 
  AND (ls.soctvp ='' OR ls.soctvp isnull)
 AND (ls.macls || 
            (select dt1.bhyt from current.dmdoituong dt1 where ls.madt = dt1.madt) ||
            ls.bhyt ||
            ls.toacon ||
            ls.dichvu
      ) = ANY(:dsma) " +
 @"AND ls.ngaykcb::date <= :ngaylv 
 AND ls.xoa = 0 
 AND (ls.toacon = 0 OR 
                     (ls.toacon = 1 AND ls.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0))
                 OR (ls.toacon = 1 AND ls.bhyt = 0)
      )";
            cmd = new NpgsqlCommand(sqlStr, conn);
            // Bound as text[] to match the text that || produces.
            cmd.Parameters.Add(new NpgsqlParameter("dsma", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)).Value = dsMa;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// UpdateBANgoaiTru
        /// </summary>
        public void UpdateBANgoaiTru(IEntity entity, object condition, DateTime ngaylv)
        {
            // Same composite-key write as UpdateNoi, with one extra condition, maba <> ''. Rows
            // with an empty or null maba are skipped, because null <> '' is not true.
            string array1 = (condition ?? "").ToString();
            string arrayStr = array1;
            string[] dsMa = ParseCodeList(arrayStr);

            trans = conn.BeginTransaction();
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            // Besides maba <> '', this query has no mabn or noitru condition, so it can stamp any
            // non-empty maba of cls.Makb that matches a key.
            string sqlStr = @" UPDATE current.chidinhcls ls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE ls.makb = :makb 
  AND (ls.soctvp ='' OR ls.soctvp isnull)
 AND (ls.macls || 
            (select dt1.bhyt from current.dmdoituong dt1 where ls.madt = dt1.madt) ||
            ls.bhyt ||
            ls.toacon ||
            ls.dichvu
      ) = ANY(:dsma) " +
 @"AND ls.ngaykcb::date <= :ngaylv 
 AND ls.xoa = 0 
 AND (ls.toacon = 0 OR 
                     (ls.toacon = 1 AND ls.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0))
                 OR (ls.toacon = 1 AND ls.bhyt = 0)
      ) AND maba <> '' ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsma", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)).Value = dsMa;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// UpdateNoi: dùng để update số chuyển viện phí và loại phiếu (nội trú)
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại phiếu: xuất hay nhập</param>
        /// <param name="filter3">Mã khám bệnh</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        /// <param name="filter5">Chuỗi toathuoc</param>
        /// <param name="pTrans">Trans</param>
        public void UpdateNoi(IEntity entity, object condition, DateTime ngaylv, NpgsqlTransaction pTrans) {
            // Composite-key write inside the caller's pTrans, narrowed to cls.Mabn, cls.Maba and
            // noitru = 1. It neither commits nor rolls back.
            string array1 = (condition ?? "").ToString();
            string arrayStr = array1;

            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string sqlStr = @" UPDATE current.chidinhcls ls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE ls.makb = :makb and ls.mabn = :mabn and ls.maba = :maba 
  AND (ls.soctvp ='' OR ls.soctvp isnull)
 AND (ls.macls || 
            (select dt1.bhyt from current.dmdoituong dt1 where ls.madt = dt1.madt) ||
            ls.bhyt ||
            ls.toacon ||
            ls.dichvu
      ) = ANY(:dsma) 
 AND ls.ngaykcb::date <= :ngaylv 
 AND ls.xoa = 0 
 AND (ls.toacon = 0 OR 
                     (ls.toacon = 1 AND ls.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0))
                 OR (ls.toacon = 1 AND ls.bhyt = 0)
      ) AND ls.noitru = 1 ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            // Parsed here, while the parameters are added, so a malformed list throws before
            // ExecuteNonQuery and this call changes nothing in the caller's transaction.
            cmd.Parameters.Add(new NpgsqlParameter("dsma", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)).Value = ParseCodeList(arrayStr);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Maba;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// UpdateNoi: dùng để update số chuyển viện phí và loại phiếu (nội trú)
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại phiếu: xuất hay nhập</param>
        /// <param name="filter3">Mã khám bệnh</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        /// <param name="filter5">Chuỗi toathuoc</param>
        public void UpdateNoiThuDichVuOnly(IEntity entity, object condition, DateTime ngaylv)
        {
            // Composite-key write like UpdateNoi that also fills soctvphd with the same number
            // when soctvphd is empty or null, and keeps any existing soctvphd. For example, a row
            // with soctvphd '' gets both columns set to cls.Soctvp, while a row that already holds
            // another soctvphd keeps it and only soctvp changes.
            string array1 = (condition ?? "").ToString();
            string arrayStr = array1;
            string[] dsMa = ParseCodeList(arrayStr);
            
            trans = conn.BeginTransaction();
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            // The CASE reads the row's soctvphd from before the update, because every SET
            // expression in PostgreSQL sees the old values.
            string sqlStr = @" UPDATE current.chidinhcls ls 
 SET soctvp = :soct, 
" + @" soctvphd = CASE WHEN COALESCE(ls.soctvphd,'') = '' THEN :soct ELSE ls.soctvphd END, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE ls.makb = :makb 
  AND (ls.soctvp ='' OR ls.soctvp isnull)
 AND (ls.macls || 
            (select dt1.bhyt from current.dmdoituong dt1 where ls.madt = dt1.madt) ||
            ls.bhyt ||
            ls.toacon ||
            ls.dichvu
      ) = ANY(:dsma) " +
 @"AND ls.ngaykcb::date <= :ngaylv 
 AND ls.xoa = 0 
 AND (ls.toacon = 0 OR 
                     (ls.toacon = 1 AND ls.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0))
                 OR (ls.toacon = 1 AND ls.bhyt = 0)
      )";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsma", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)).Value = dsMa;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// UpdateNoiThuDichVuOnly
        /// </summary>
        public void UpdateNoiThuDichVuOnly(IEntity entity, object condition, DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            // Caller-transaction form of UpdateNoiThuDichVuOnly, narrowed to cls.Mabn, cls.Maba
            // and noitru = 1, with the same soctvphd fill rule.
            string array1 = (condition ?? "").ToString();
            string arrayStr = array1;

            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string sqlStr = @" UPDATE current.chidinhcls ls 
 SET soctvp = :soct, 
" + @" soctvphd = CASE WHEN COALESCE(ls.soctvphd,'') = '' THEN :soct ELSE ls.soctvphd END, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE ls.makb = :makb and ls.mabn = :mabn and ls.maba = :maba 
  AND (ls.soctvp ='' OR ls.soctvp isnull)
 AND (ls.macls || 
            (select dt1.bhyt from current.dmdoituong dt1 where ls.madt = dt1.madt) ||
            ls.bhyt ||
            ls.toacon ||
            ls.dichvu
      ) = ANY(:dsma) 
 AND ls.ngaykcb::date <= :ngaylv 
 AND ls.xoa = 0 
 AND (ls.toacon = 0 OR 
                     (ls.toacon = 1 AND ls.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0))
                 OR (ls.toacon = 1 AND ls.bhyt = 0)
      ) AND ls.noitru = 1 ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsma", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)).Value = ParseCodeList(arrayStr);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Maba;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// UpdateNoiThuHangNgay: dùng để update số chuyển viện phí và loại phiếu (nội trú)
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại phiếu: xuất hay nhập</param>
        /// <param name="filter3">Mã khám bệnh</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        /// <param name="filter5">Chuỗi toathuoc</param>
        public void UpdateNoiThuHangNgay(IEntity entity, object condition, DateTime ngaylv) {
            // Writes a document onto rows of cls.Makb dated exactly ngaylv whose macls is in the
            // list, inside its own transaction. It matches plain codes, not the composite keys of
            // UpdateNoi, and it has no mabn or noitru condition.
            string array1 = (condition ?? "").ToString();
            string arrayStr = array1;
            string[] dsMaCLS = ParseCodeList(arrayStr);
            
            trans = conn.BeginTransaction();
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            // toacon 1 rows pass only when their madt has bhyt 0 in dmdoituong or the row's own
            // bhyt is 0, as in UpdateNoi. Rows already holding a soctvp are untouched.
            string sqlStr = @" UPDATE current.chidinhcls 
 SET soctvp = :soct, " +
 @" loaixn = :loaixn, " +
 @" dathu = 1 " +
 @" WHERE makb = :makb 
  AND (soctvp ='' OR soctvp isnull)
 AND macls = ANY(:dsmacls) " +
 @"AND ngaykcb::date = :ngaylv 
 AND xoa = 0 
 AND (toacon = 0 OR 
                     (toacon = 1 AND madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt = 0))
                 OR (toacon = 1 AND bhyt = 0)
      )";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dsMaCLS;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }        
        /// <summary>
        /// Delete: dùng để xóa chỉ định trong chuyển viện phí
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại xuất nhập</param>
        /// <param name="filter3">Nội trú</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        public void Delete(IEntity entity, object filter1, object filter2, object filter3, int taikham, int dathutienck)
        {
            // Reverses a document: rows of cls.Makb with this soctvp, loaixn and noitru get soctvp
            // and loaixn set to '' and dathu recalculated, inside a transaction opened first.
            // filter1 and filter2 must be strings or null, and filter3 must be a boxed int; any
            // other type throws InvalidCastException.
            trans = conn.BeginTransaction();
            string soctvp = (string)filter1;
            string loaixn = (string)filter2;
            int noitru = (int)filter3;
            string dathu;
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            // With dathutienck 1, a row keeps its current dathu only when macls starts with 'KH'
            // and chenhlech is positive; every other row drops to 0. For example, 'KH01' with
            // chenhlech 20000 and dathu 1 stays 1, and 'KH01' with chenhlech 0 becomes 0.
            if(dathutienck==1)
                dathu = "(CASE WHEN substr(macls,1,2) = 'KH' AND chenhlech > 0 THEN dathu ELSE 0 END)";
            else
            {
                dathu = " 0 ";//thu dịch vụ - không thu auto
                // When the setting hdthudichvu reads "4", rows that have a soctvphd get dathu 1
                // and the rest get 0. Any other value of the setting keeps the plain 0.
                if (ClsThamSo.GetThamSo("hdthudichvu") == "4")//Full thu dịch vụ
                {
                    dathu = " (CASE WHEN COALESCE(soctvphd,'') = '' THEN 0 ELSE 1 END) ";
                }
            }
            // dathu is written into the SQL text, but it only ever holds one of the fixed
            // expressions chosen above, never caller input. Rows with xoa other than 0 are not
            // touched.
            string sqlStr = @" UPDATE current.chidinhcls 
SET soctvp = '', loaixn = '', 
 dathu = " + dathu + @" WHERE makb = :makb 
 AND soctvp = :soct 
 AND loaixn = :loaixn 
 AND noitru = :noitru 
 AND xoa = 0";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Delete: dùng để xóa chỉ định trong chuyển viện phí
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại xuất nhập</param>
        /// <param name="filter3">Nội trú</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        /// <param name="trans">Trans</param>
        public void Delete(IEntity entity, object filter1, object filter2, object filter3, int taikham, int dathutienck, NpgsqlTransaction transs) {
            // Caller-transaction form of Delete with the same filters. It does not read
            // hdthudichvu, so when dathutienck is not 1 every matching row gets dathu 0.
            string soctvp = (string)filter1;
            string loaixn = (string)filter2;
            int noitru = (int)filter3;
            string dathu;
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            if (dathutienck == 1)
                dathu = "(CASE WHEN substr(macls,1,2) = 'KH' AND chenhlech > 0 THEN dathu ELSE 0 END)";
            else
            {
                dathu = " 0 ";
            }
            string sqlStr = @" UPDATE current.chidinhcls 
SET soctvp = '', loaixn = '', 
 dathu = " + dathu + @" WHERE makb = :makb 
 AND soctvp = :soct 
 AND loaixn = :loaixn 
 AND noitru = :noitru 
 AND xoa = 0";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            // The command joins transs and nothing is committed here, so the caller's commit makes
            // the reset final.
            cmd.Transaction = transs;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// DeleteNoi: dùng để xóa chỉ định trong chuyển viện phí (nội trú)
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại xuất nhập</param>
        /// <param name="filter3">Nội trú</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        public void DeleteNoi(IEntity entity, object filter1, object filter2, object filter3, DateTime ngaylv)
        {
            // Clears soctvp and loaixn and sets dathu to 0 for rows of cls.Makb with this
            // document, loaixn and noitru, limited to rows dated on or before ngaylv, inside its
            // own transaction. Rows of the same document dated after ngaylv keep their document.
            trans = conn.BeginTransaction();
            string soctvp = (string)filter1;
            string loaixn = (string)filter2;
            int noitru = (int)filter3;
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string sqlStr = @" UPDATE current.chidinhcls 
SET soctvp = '', loaixn = '', 
 dathu = 0 WHERE makb = :makb 
 AND soctvp = :soct 
 AND loaixn = :loaixn 
 AND noitru = :noitru 
 AND ngaykcb::date <= :ngaylv 
 AND xoa = 0";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// DeleteNoi: dùng để xóa chỉ định trong chuyển viện phí (nội trú)
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Loại xuất nhập</param>
        /// <param name="filter3">Nội trú</param>
        /// <param name="filter4">Ngày khám bệnh</param>
        /// <param name="trans">Trans</param>
        public void DeleteNoi(IEntity entity, object filter1, object filter2, object filter3, DateTime ngaylv, NpgsqlTransaction transs) {
            // Caller-transaction form of DeleteNoi with the same filters and the same ngaylv
            // bound.
            string soctvp = (string)filter1;
            string loaixn = (string)filter2;
            int noitru = (int)filter3;
            cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
            string sqlStr = @" UPDATE current.chidinhcls 
SET soctvp = '', loaixn = '', 
 dathu = 0 WHERE makb = :makb 
 AND soctvp = :soct 
 AND loaixn = :loaixn 
 AND noitru = :noitru 
 AND ngaykcb::date <= :ngaylv 
 AND xoa = 0";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Transaction = transs;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// DeleteCLS: dùng để xóa chỉ định trong bảng chỉ định
        /// </summary>        
        /// <param name="filter1">Số chuyển viện phí</param>
        /// <param name="filter2">Nội trú</param>        
        /// <param name="filter3">Ngày thanh toán</param>
        /// <returns>True: xóa thành công; False: xóa không thành công</returns>
        public bool DeleteCLS(IEntity entity) {
            // Marks rows deleted through the inherited PgUpdate. It passes the table name, the
            // column list mabn, makb, ngaykcb and macls, the same four plus xoa and ngayxoa, six
            // matching types and six values in that order. The four identifying values come from
            // cls.Cls, xoa is 1, and ngayxoa is cls.Ngayxoa.
            bool result = false;
            try
            {
                // Any exception, not only an NpgsqlException, rolls back and propagates, so the
                // method either returns true or throws; it never returns false.
                trans = bsConn.BeginTransaction();
                cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
                //xóa thông tin chỉ định cls
                TableName = ClsTableName.tbl_c_chidinhcls;
                PgUpdate(TableName,
                         new string[] { "mabn", "makb", "ngaykcb", "macls" },
                         new string[] { "mabn", "makb", "ngaykcb", "macls", "xoa", "ngayxoa" },
                         new NpgsqlTypes.NpgsqlDbType[] {
                                NpgsqlTypes.NpgsqlDbType.Varchar,
                                NpgsqlTypes.NpgsqlDbType.Varchar,
                                NpgsqlTypes.NpgsqlDbType.Timestamp,
                                NpgsqlTypes.NpgsqlDbType.Varchar,
                                NpgsqlTypes.NpgsqlDbType.Numeric,
                                NpgsqlTypes.NpgsqlDbType.Timestamp
                            },
                         new object[] { 
                                cls.Cls["mabn"],
                                cls.Cls["makb"],
                                cls.Cls["ngaykcb"],
                                cls.Cls["macls"],
                                1, 
                                cls.Ngayxoa
                            }, trans);
                trans.Commit();
                result = true;
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
            return result;
        }
        /// <summary>
        /// Insert: dùng để ghi giao dịch chỉ định cls
        /// </summary>        
        /// <param name="entity">Đối tượng cls</param>
        /// <returns>True: ghi thành công; False: ghi không thành công</returns>
        public bool Insert(IEntity entity) {
            // Writes each row of cls.Chidinh whose trangthai is an Int32 1 as a new chidinhcls
            // row, all inside one transaction on bsConn. Shared values such as mabn, makb, noitru,
            // ngaykcb, the document, flags and months come from cls, and the per-line values come
            // from the row. An empty table commits nothing and still returns true.
            bool result = false;
            try
            {
                trans = bsConn.BeginTransaction();
                cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
                TableName = ClsTableName.tbl_c_chidinhcls;
                // arrField, arrType and each value array must line up position by position. Each
                // holds 33 entries, and maicd, kqcdoan and manv are written as empty strings.
                arrField = new string[]{"mabn", "makb", "noitru", "madt", "madv", "maphong", "ngaykcb", "soctvp", "loaixn", "stt", "macls",
                                        "soluong", "dongia", "giabh", "chenhlech", "dichvu", "miengiam", "ptmiengiam",
                                        "thanhtien", "dath", "dain", "dathu", "taikhoan", "tenmay", "xoa", "thangkt", "namkt", "maicd", "kqcdoan" 
                                        ,"dongiausd", "thanhtienusd", "tygia", "manv"};
                arrType = new NpgsqlTypes.NpgsqlDbType[]{NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Timestamp,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar
                        };
                // The Count check only avoids entering the loop; rows whose trangthai is not 1 are
                // skipped inside it.
                if (cls.Chidinh.Rows.Count > 0)
                {
                    foreach (DataRow dr in cls.Chidinh.Rows)
                    {
                        // Equals(1) compares boxed values, so trangthai must hold an Int32 1; a
                        // long or decimal 1 is not equal and that row is skipped. dichvu and
                        // miengiam are unboxed as bool and become 1 or 0, and DBNull there throws
                        // and rolls back the whole batch. DBNull in dongiausd, thanhtienusd or
                        // tygia is passed as null.
                        if (dr["trangthai"].Equals(1))
                            PgInsert(TableName, arrField, arrType,
                                                   new object[]{   
                                                cls.Mabn,
                                                cls.Makb,
                                                cls.Noitru,                                                
                                                cls.Madt, 
                                                cls.Madv,
                                                cls.Maphong,
                                                cls.Ngaykcb,
                                                cls.Soctvp,
                                                cls.Loaixn,
                                                dr["stt"],
                                                dr["macls"],
                                                dr["soluong"],
                                                dr["dongia"],
                                                dr["giabh"],
                                                dr["chenhlech"],
                                                ((bool)dr["dichvu"] ? 1 : 0),
                                                ((bool)dr["miengiam"] ? 1 : 0),
                                                dr["ptmiengiam"],
                                                dr["thanhtien"],
                                                cls.Dath, 
                                                cls.Dain, 
                                                cls.Dathu, 
                                                cls.Taikhoan, 
                                                cls.Tenmay, 
                                                cls.Xoa,
                                                cls.Thangkt,
                                                cls.Namkt,
                                                "",
                                                "",
                                                dr["dongiausd"] == DBNull.Value ? null : dr["dongiausd"], 
                                                dr["thanhtienusd"] == DBNull.Value ? null : dr["thanhtienusd"], 
                                                dr["tygia"] == DBNull.Value ? null : dr["tygia"],
                                                ""
                                        }, trans); 
                    }
                }
                // The commit covers every PgInsert made in the loop, so either all flagged rows
                // are written or, on any exception, none are.
                trans.Commit();
                result = true;
            }
            catch (Exception ex)
            {               
                trans.Rollback();
                throw ex;
            }
            return result;
        }
        /// <summary>
        /// UpdateCLS: dùng để chỉ định trong bảng chỉ định
        /// </summary>        
        /// <param name="entity">Đối tượng cls</param>
        /// <returns>True: chỉ định thành công; False: chỉ định không thành công</returns>
        public bool UpdateCLS(IEntity entity) {
            // Applies a table of edits inside one transaction on bsConn. Rows with trangthai 1 are
            // inserted. For rows with trangthai 2, the matching existing rows are marked deleted
            // and the row is inserted again with manv null. Any other trangthai is ignored. The
            // method returns true or throws.
            bool result = false;
            try
            {
                trans = bsConn.BeginTransaction();
                cls = (HosFees.DataAccess.Entities.CanLamSang)entity;
                TableName = ClsTableName.tbl_c_chidinhcls;
                // The column order differs from Insert: manv sits right after ngaykcb and there is
                // no trailing manv. There are still 33 fields and 33 types, and each value array
                // has 33 entries.
                arrField = new string[]{"mabn", "makb", "noitru", "madt", "madv", "maphong", "ngaykcb", "manv", "soctvp", "loaixn", "stt", "macls",
                                        "soluong", "dongia", "giabh", "chenhlech", "dichvu", "miengiam", "ptmiengiam",
                                        "thanhtien", "dath", "dain", "dathu", "taikhoan", "tenmay", "xoa", "thangkt", "namkt", "maicd", "kqcdoan" 
                                        ,"dongiausd", "thanhtienusd", "tygia"};
                arrType = new NpgsqlTypes.NpgsqlDbType[]{NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Timestamp,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Varchar,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric,
                            NpgsqlTypes.NpgsqlDbType.Numeric
                        };
                if (cls.Chidinh.Rows.Count > 0)
                {
                    foreach (DataRow dr in cls.Chidinh.Rows)
                    {
                        // The same boxed-Int32 rule as in Insert applies, so only an Int32 1 or 2
                        // selects a branch.
                        if (dr["trangthai"].Equals(1))
                            PgInsert(TableName, arrField, arrType,
                                                   new object[]{   
                                                cls.Mabn,
                                                cls.Makb,
                                                cls.Noitru,                                                
                                                cls.Madt, 
                                                cls.Madv,
                                                cls.Maphong,
                                                cls.Ngaykcb,
                                                cls.Manv,
                                                cls.Soctvp,
                                                cls.Loaixn,
                                                dr["stt"],
                                                dr["macls"],
                                                dr["soluong"],
                                                dr["dongia"],
                                                dr["giabh"],
                                                dr["chenhlech"],
                                                ((bool)dr["dichvu"] ? 1 : 0),
                                                ((bool)dr["miengiam"] ? 1 : 0),
                                                dr["ptmiengiam"],
                                                dr["thanhtien"],
                                                cls.Dath, 
                                                cls.Dain, 
                                                cls.Dathu, 
                                                cls.Taikhoan, 
                                                cls.Tenmay, 
                                                cls.Xoa,
                                                cls.Thangkt,
                                                cls.Namkt,
                                                "",
                                                "",
                                                dr["dongiausd"] == DBNull.Value ? null : dr["dongiausd"], 
                                                dr["thanhtienusd"] == DBNull.Value ? null : dr["thanhtienusd"], 
                                                dr["tygia"] == DBNull.Value ? null : dr["tygia"]
                                        }, trans); 
                        else if(dr["trangthai"].Equals(2))
                        {
                            // Existing rows are matched on mabn, makb, macls and the calendar day
                            // of the row's ngaykcb, compared as day, month and year parts, so the
                            // time of day on either side does not matter. Every matching row,
                            // including rows deleted earlier, gets xoa 1 and an ngayxoa of
                            // cls.Ngaykcb.
                            string sqlStr = @" UPDATE current.chidinhcls  
  SET xoa = 1, ngayxoa = :ngayxoa
 WHERE mabn = :mabn 
   AND makb = :makb 
   AND date_part('day',ngaykcb) = :day 
   AND date_part('month',ngaykcb) = :month 
   AND date_part('year',ngaykcb) = :year 
   AND macls = :macls ";
                            // This local cmd hides the cmd field inside the block and is built on
                            // ClsConnection.conn.
                            NpgsqlCommand cmd = new NpgsqlCommand(sqlStr, ClsConnection.conn);
                            cmd.Parameters.Add(new NpgsqlParameter("ngayxoa", NpgsqlTypes.NpgsqlDbType.Date)).Value = cls.Ngaykcb;
                            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Mabn;
                            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cls.Makb;
                            // Convert.ToDateTime throws on DBNull, which rolls back the batch, so
                            // rows with trangthai 2 need an ngaykcb. A null macls is sent as ''.
                            cmd.Parameters.Add(new NpgsqlParameter("day", NpgsqlTypes.NpgsqlDbType.Integer)).Value = Convert.ToDateTime(dr["ngaykcb"]).Day;
                            cmd.Parameters.Add(new NpgsqlParameter("month", NpgsqlTypes.NpgsqlDbType.Integer)).Value = Convert.ToDateTime(dr["ngaykcb"]).Month;
                            cmd.Parameters.Add(new NpgsqlParameter("year", NpgsqlTypes.NpgsqlDbType.Integer)).Value = Convert.ToDateTime(dr["ngaykcb"]).Year;
                            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dr["macls"]?.ToString() ?? "";
                            cmd.ExecuteScalar();
                            
                            // The replacement row is written with manv null, whereas rows with
                            // trangthai 1 take cls.Manv. ngaykcb comes from cls, not from the row,
                            // so the new row can carry a different day from the one it replaced.
                            PgInsert(TableName, arrField, arrType,
                                                   new object[]{   
                                                cls.Mabn,
                                                cls.Makb,
                                                cls.Noitru,                                                
                                                cls.Madt, 
                                                cls.Madv,
                                                cls.Maphong,
                                                cls.Ngaykcb,
                                                null,
                                                cls.Soctvp,
                                                cls.Loaixn,
                                                dr["stt"],
                                                dr["macls"],
                                                dr["soluong"],
                                                dr["dongia"],
                                                dr["giabh"],
                                                dr["chenhlech"],
                                                ((bool)dr["dichvu"] ? 1 : 0),
                                                ((bool)dr["miengiam"] ? 1 : 0),
                                                dr["ptmiengiam"],
                                                dr["thanhtien"],
                                                cls.Dath, 
                                                cls.Dain, 
                                                cls.Dathu, 
                                                cls.Taikhoan, 
                                                cls.Tenmay, 
                                                cls.Xoa,
                                                cls.Thangkt,
                                                cls.Namkt,
                                                "",
                                                "",
                                                dr["dongiausd"] == DBNull.Value ? null : dr["dongiausd"], 
                                                dr["thanhtienusd"] == DBNull.Value ? null : dr["thanhtienusd"], 
                                                dr["tygia"] == DBNull.Value ? null : dr["tygia"]
                                        }, trans); 
                        }
                    }
                }
                // One commit covers both the deletions and the inserts, so a failure partway
                // through leaves no half-applied replacement in this transaction.
                trans.Commit();
                result = true;
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// GetCLSNoiTrungID: dùng để lấy thông tin chỉ định cls chưa thu (nội trú)
        /// </summary>        
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSNoiTrungID(string mabn, string makb, string maba, string soct, DateTime ngaylv) {
            // Same rows, columns and ordering as GetCLSNoi: maba, mabn, soctvp with null read as
            // empty, noitru = 1, and dates up to ngaylv. bhyt is compared with numbers instead of
            // string literals, and makb plays no part in the WHERE.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
   ls.toacon as tcon, COALESCE(ls.pttraituyen,0) as pttraituyen 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd 
   , kho.diengiai 
   , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
        + " FROM current.chidinhcls ls "
        + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
        + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
        + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
        + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND COALESCE(ls.soctvp,'') = :soct 
       AND ls.noitru = 1 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 " +
     @" AND dt.bhyt IN (0,1,2)
      AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.pttraituyen, ls.ldanh, kho.diengiai
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // ngaylv is an inclusive upper bound; there is no lower date bound and no month test.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoiTrungIDChungTuDichVu: dùng để lấy thông tin chỉ định cls chưa thu (nội trú)
        /// </summary>        
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSNoiTrungIDChungTuDichVu(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            // Counterpart of GetCLSNoiTrungID keyed on soctvphd. A null soctvphd never matches. It
            // omits the kholydo column and leaves dmls.maloai out of the grouping, and it sorts by
            // dichvu descending only.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
   ls.toacon as tcon, COALESCE(ls.pttraituyen,0) as pttraituyen 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, kho.diengiai "
        + " FROM current.chidinhcls ls "
        + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
        + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
        + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
        + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND ls.soctvphd = :soct 
       AND ls.noitru = 1 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 " +
     @" AND dt.bhyt IN (0,1,2)
      AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, 
   ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.pttraituyen, ls.ldanh, kho.diengiai
   ORDER BY ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoiTrungID_TyGia: Lấy thông tin chỉ định cls chưa thu (nội trú) theo tỷ giá
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="maba"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiTrungIDTheoTyGia(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            // Foreign-currency variant.
            dt = new DataTable();
            // Rows are matched exactly as in GetCLSNoiTrungID. dongiausd is returned as dongia,
            // lines split by tygia, and thanhtienusd is summed with nulls counted as 0.
            // pttraituyen is not returned.
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongiausd AS dongia , ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
  ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd, 
   ls.toacon as tcon 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd 
   , kho.diengiai 
   , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
         + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND COALESCE(ls.soctvp,'') = :soct 
       AND ls.noitru = 1 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 " +
     @" AND dt.bhyt IN (0,1,2)
      AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongiausd, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.tygia, ls.ldanh, kho.diengiai
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;

        }
        /// <summary>
        /// GetCLSNoiTrungIDTheoTyGiaChungTuDichVu: Lấy thông tin chỉ định cls chưa thu (nội trú) theo tỷ giá
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="maba"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiTrungIDTheoTyGiaChungTuDichVu(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            // Foreign-currency variant that selects by soctvphd.
            dt = new DataTable();
            // soct must equal soctvphd exactly, so rows with a null soctvphd are never returned.
            // The columns are otherwise those of GetCLSNoiTrungIDTheoTyGia, sorted by dichvu
            // descending.
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongiausd AS dongia , ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
   ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd, 
   ls.toacon as tcon 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd 
   , kho.diengiai 
       , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + "      LEFT JOIN current.dmkhocls kho ON dmls.kho = kho.kho "
         + @" WHERE ls.maba = :maba 
       AND ls.mabn = :mabn 
       AND ls.soctvphd = :soct 
       AND ls.noitru = 1 
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
      AND ls.xoa = 0 " +
     @" AND dt.bhyt IN (0,1,2)
      AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, dmls.maloai, 
   ls.dongiausd, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.tygia, ls.ldanh, kho.diengiai
   ORDER BY ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSBHYTChiDinhTuDo
        /// </summary>
        /// <param name="mabn"></param>
        /// <param name="makb"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaylv"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSBHYTChiDinhTuDo(string mabn, string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            // The outpatient selection of GetCLSBHYT combined with the bhyt rule of
            // GetCLSVPChiDinhTuDo: bhyt becomes 0 when manv is empty or null and the dmcls kho is
            // not 'KB'. ldanh is read from the row instead of dmcls, and the ordering is ldanh,
            // then dathu, then macls.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            string thangtruoc = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaylv ";
            }
            else
            {
                PreMonth.PreMonth pm = new PreMonth.PreMonth(thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                // The same two-sided window as GetCLSBHYT: on or after ngaylv minus 48 hours, and
                // in thangkt or the PreMonth month.
                strthestr = " AND ls.ngaykcb::date >= :ngaylv  AND (ls.thangkt = :thangkt or ls.thangkt = :thangtruoc) ";
            }
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      (CASE WHEN (COALESCE(ls.manv,'') = '' AND dmls.kho <> 'KB' ) THEN 0 ELSE COALESCE(ls.bhyt,1) END) as bhyt, 
      dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH, 
      ls.manv, COALESCE(ls.ldanh,0) as ldanh, COALESCE(ls.pttraituyen,0) as pttraituyen, 
      COALESCE(ls.soctvphd,'') as soctvphd,COALESCE(ls.dichvu,0) as dichvu 
      , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
      , coalesce(ls.soctvp,'') as soctvp 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo 
      , ls.loaixn "
    + " FROM current.chidinhcls ls "
    + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
    + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
    + @" WHERE ls.makb = :makb AND ls.mabn = :mabn 
       AND ls.noitru = 0 " + strthestr + @"
      AND ls.xoa = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)
      AND COALESCE(ls.maba,'') = '' 
       AND COALESCE(ls.dongia,0) + COALESCE(ls.giabh,0) + COALESCE(ls.chenhlech,0) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, 
       ls.ptmiengiam, ls.soctvp , dmls.maloai, 
       ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt, ls.manv, ls.ldanh, ls.pttraituyen, ls.soctvphd, ls.dichvu,
       ls.loaixn 
   ORDER BY ls.ldanh DESC, ls.dathu, ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                // Example: ngaylv 2 May 09:00 gives 30 April. A row dated 30 April passes the date
                // test, but it still needs a thangkt equal to thangkt or to the PreMonth Thang
                // value.
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSTPHangNgay
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="mabn"></param>
        /// <param name="noitru"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSTPHangNgay(string makb, string mabn, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt) {
            // Returns unpaid rows (dathu = 0) of one makb and mabn for the exact day ngaykcb, the
            // exact thangkt and the given noitru, minus the listed codes. No 48-hour shift and no
            // PreMonth month are used. The price sum has no COALESCE, so any null price drops the
            // row.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // Grouped by toacon as well, so the same code under different toacon values stays on
            // separate lines. Sorted by ldanh descending, then dichvu descending.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0)) ) AS thanhtienBH 
      , COALESCE(ls.toacon,0) AS tcon, COALESCE(ls.pttraituyen,0) as pttraituyen 
      , COALESCE(ls.ldanh,0) AS ldanh, COALESCE(ls.dichvu,0) AS dichvu 
      , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
      , coalesce(ls.soctvphd,'') as soctvphd 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
      + " FROM current.chidinhcls ls "
      + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
      + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
       + @" WHERE ls.makb = :makb 
       AND ls.mabn = :mabn 
       AND ls.ngaykcb::date = :ngaykcb 
       AND ls.noitru = :noitru 
       AND ls.thangkt = :thangkt 
       AND ls.xoa = 0 
       AND ls.dathu = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)
      AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, ls.toacon,
       ls.ptmiengiam, ls.dichvu, ls.soctvphd, dmls.maloai, 
       ls.dathu, ls.dongia, ls.giabh, ls.bhyt, dtbhyt, ls.pttraituyen, ls.ldanh 
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            // Compared with ngaykcb::date for equality, so only rows from that one day are
            // returned.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSTPHangNgayTheoTyGia: dùng để lấy thông tin cls tạm tính nội trú tách hàng ngày theo tỷ giá
        /// </summary>        
        /// <param name="pMaHs">Mã hồ sơ</param>
        /// <param name="pNgayVaoVien">Ngày khám bệnh</param>
        /// <param name="pNoiTru">Nội trú</param>
        /// <param name="pNgayKCB">Ngày khám bệnh</param>
        /// <param name="arrayMaCLS">Chuỗi macls cần loại bỏ</param>
        /// <returns>datatable thông tin chỉ định chưa thu</returns>
        public DataTable GetCLSTPHangNgayTheoTyGia(string makb, string mabn, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt) {
            // Foreign-currency form of GetCLSTPHangNgay: dongiausd is returned as dongia, tygia is
            // grouped, and thanhtienusd is summed with nulls counted as 0. The sort ends with
            // macls, so lines tied on ldanh and dichvu come back in code order.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dongiausd as dongia, ls.giabh, 
      COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh) - SUM(COALESCE(ls.thanhtienmg,0)) ) AS thanhtienBH 
      , COALESCE(ls.toacon,0) AS tcon , ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd 
      , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
      , COALESCE(ls.ldanh,0) AS ldanh, COALESCE(ls.dichvu,0) AS dichvu 
      , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
      , coalesce(ls.soctvphd,'') as soctvphd 
      , case when dmls.kho = 'HA' then dmls.maloai else dmls.kho end as kholydo "
    + " FROM current.chidinhcls ls "
    + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
    + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
    + @" WHERE ls.makb = :makb 
       AND ls.mabn = :mabn 
       AND ls.ngaykcb::date = :ngaykcb 
       AND ls.noitru = :noitru 
       AND ls.thangkt = :thangkt 
       AND ls.xoa = 0 
       AND ls.dathu = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)
      AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, ls.toacon,
       ls.ptmiengiam, ls.dichvu, ls.soctvphd, dmls.maloai, 
       ls.dathu,ls.dongiausd, ls.giabh, ls.bhyt, dtbhyt ,ls.tygia, ls.ldanh
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC, ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSBHYTChiDinhTuDoTheoThang
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaylv"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSBHYTChiDinhTuDoTheoThang(string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            // Reads current.fchidinhcls for outpatient rows of makb only, with no mabn condition,
            // minus the listed codes. taikham 1 keeps rows dated up to ngaylv. Any other value
            // keeps only rows dated exactly ngaylv whose thangkt equals thangkt, with no 48-hour
            // shift and no PreMonth month.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaylv ";
            }
            else
            {
                strthestr = " AND ls.ngaykcb::date = :ngaylv " +
         @" AND ls.thangkt = :thangkt ";
            }
            // Grouping includes stt, so rows with different stt stay separate. bhyt reads
            // dmcls.bhyt and becomes 0 when manv equals '' and kho is not 'KB'. A null manv fails
            // = '' and keeps COALESCE(dmcls.bhyt,1). There is no price filter, and the ordering is
            // dathu, stt, then macls.
            string sqlStr = @" SELECT ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(dmls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dath, ls.dongia, ls.giabh, 
      (CASE WHEN (ls.manv = '' AND dmls.kho <> 'KB' ) THEN 0 ELSE COALESCE(dmls.bhyt,1) END) as bhyt, 
      dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH, 
      ls.manv " 
    + " FROM current.fchidinhcls ls "
    + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
    + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
    + @" WHERE ls.makb = :makb 
       AND ls.noitru = 0 " + strthestr + @"
      AND ls.xoa = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)
 GROUP BY ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, dmls.ktcao, 
       ls.dathu, ls.dath, ls.dongia, ls.giabh, dmls.bhyt, dtbhyt, ls.manv 
   ORDER BY ls.dathu, ls.stt, ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            // Bound unchanged, because neither branch here shifts the date.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSBHYTTheoThang
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaylv"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSBHYTTheoThang(string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            // Same selection and grouping as GetCLSBHYTChiDinhTuDoTheoThang, without the manv rule
            // for bhyt and without the manv column. bhyt is COALESCE(dmcls.bhyt,1) for every line.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaylv ";
            }
            else
            {
                strthestr = " AND ls.ngaykcb::date = :ngaylv " +
         @" AND ls.thangkt = :thangkt ";
            }
            string sqlStr = @" SELECT ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(dmls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dath, ls.dongia, ls.giabh, 
      COALESCE(dmls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH " 
    + " FROM current.fchidinhcls ls "
    + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
    + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
    + @" WHERE ls.makb = :makb 
       AND ls.noitru = 0 " + strthestr + @"
      AND ls.xoa = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)
 GROUP BY ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, dmls.ktcao, 
       ls.dathu, ls.dath, ls.dongia, ls.giabh, dmls.bhyt, dtbhyt 
   ORDER BY ls.dathu, ls.stt, ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSTheoThang
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="noitru"></param>
        /// <param name="arrayMaCLS"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSTheoThang(string makb, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt) {
            // Returns unpaid fchidinhcls rows of makb for the exact day ngaykcb, the given noitru
            // and the exact thangkt, minus the listed codes, grouped by stt and code. There is no
            // mabn condition and no price filter, and the result is ordered by stt, then macls.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(dmls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dath, ls.dongia, ls.giabh, 
      COALESCE(dmls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH " 
    + " FROM current.fchidinhcls ls "
    + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
    + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
    + @" WHERE ls.makb = :makb 
       AND ls.ngaykcb::date = :ngaykcb 
       AND ls.noitru = :noitru 
       AND ls.thangkt = :thangkt 
       AND ls.xoa = 0 
       AND ls.dathu = 0 
       AND ls.soluong > 0 
       AND NOT (ls.macls = ANY(:dsmacls)) " +
     @"AND dt.bhyt IN (0,1,2,4)
 GROUP BY ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, dmls.ktcao, 
       ls.dathu, ls.dath, ls.dongia, ls.giabh, dmls.bhyt, dtbhyt 
   ORDER BY ls.stt, ls.macls";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("dsmacls", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = ParseCodeList(arrayMaCLS);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSVPTheoThang
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="soct"></param>
        /// <param name="loaixn"></param>
        /// <param name="noitru"></param>
        /// <param name="taikham"></param>
        /// <param name="ngaykcb"></param>
        /// <param name="thangkt"></param>
        /// <returns></returns>
        public DataTable GetCLSVPTheoThang(string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            // Returns fchidinhcls rows stamped with soct and loaixn for makb and noitru. taikham 1
            // keeps rows dated up to ngaykcb; any other value keeps only rows of that exact day
            // within thangkt. No soluong, price or bhyt filter applies, and macha is added to the
            // output.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string strthestr = "";
            if (taikham == 1)
            {
                strthestr = " AND ls.ngaykcb::date <= :ngaykcb ";
            }
            else
            {
                strthestr = "  AND ls.ngaykcb::date = :ngaykcb " +
         @"  AND ls.thangkt = :thangkt ";
            }
            string sqlStr = @" SELECT ls.stt, ls.macls, dmls.tencls, dmls.dvt, dmls.kho, macha, COALESCE(dmls.ktcao,0) as ktcao, 
      cast(dathu::integer as boolean) as dathu, ls.dath, ls.dongia, ls.giabh, 
      COALESCE(dmls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
      SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
      SUM(ls.soluong*ls.chenhlech) AS chenhlech, SUM(ls.soluong*ls.giabh) AS thanhtienBH " 
     + " FROM current.fchidinhcls ls "
     + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
     + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
     + @" WHERE ls.makb = :makb 
       AND ls.soctvp = :soct 
       AND ls.loaixn = :loaixn " +
     @" AND ls.noitru = :noitru " + strthestr + @"
      AND ls.xoa = 0 
   GROUP BY ls.stt, ls.macls, dmls.tencls, dmls.dvt, kho, macha, dmls.ktcao, 
   ls.dathu, ls.dath, ls.dongia, ls.giabh, dmls.bhyt, dtbhyt 
   ORDER BY ls.stt, ls.macls ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;
            // Bound unchanged for both branches; it is an upper bound for taikham 1 and an exact
            // day otherwise.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// GetCLSNoiTheoTyGiaCoNgayHD
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="mabn"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiTheoTyGiaCoNgayHD(string makb, string mabn, string soct, DateTime ngaylv)
        {
            // Returns foreign-currency inpatient rows of makb and mabn with an exact soctvp, dated
            // up to ngaylv. The rows are also grouped by calendar day, and that day is returned as
            // ngayhd. The same code at the same price on 3 and 4 June therefore comes back as two
            // lines, one for each ngayhd.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // A null soctvp never equals soct, so this query cannot list rows that carry no
            // document. The price sum has no COALESCE, so a null price drops the row.
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongiausd AS dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
  ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd, 
   ls.toacon as tcon 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, ls.ngaykcb::date AS ngayhd "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + @" WHERE ls.makb = :makb 
       AND ls.mabn = :mabn 
       AND ls.soctvp = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN (0,1,2)
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
       AND ls.xoa = 0 
       AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, 
   ls.dongiausd, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.tygia, ls.ldanh, ls.ngaykcb::date
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// GetCLSNoiCoNgayHD
        /// </summary>
        /// <param name="makb"></param>
        /// <param name="mabn"></param>
        /// <param name="soct"></param>
        /// <param name="ngaylv"></param>
        /// <returns></returns>
        public DataTable GetCLSNoiCoNgayHD(string makb, string mabn, string soct, DateTime ngaylv)
        {
            // Local-currency counterpart of GetCLSNoiTheoTyGiaCoNgayHD. dongia is returned as
            // stored along with pttraituyen, one line per code, price group and ngayhd day. bhyt
            // is compared with string literals that PostgreSQL casts to the column type.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sqlStr = @" SELECT ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, 
   ls.dongia, ls.giabh, ls.dichvu, 
   COALESCE(ls.bhyt,1) as bhyt, dt.bhyt as dtbhyt, cast(1 as boolean) as chon, 
   SUM(ls.soluong) AS soluong, SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, 
   SUM(ls.soluong*ls.chenhlech) AS chenhlech, (SUM(ls.soluong*ls.giabh)-SUM(COALESCE(ls.thanhtienmg,0))) AS thanhtienBH,
   ls.toacon as tcon, COALESCE(ls.pttraituyen,0) as pttraituyen 
   , COALESCE(ls.ldanh,0) AS ldanh 
   , (CASE WHEN ls.ptmiengiam = 0 THEN NULL ELSE ls.ptmiengiam END) AS ptmiengiam 
   , cast(coalesce(ls.dichvu,0)::integer as boolean) as bdichvu 
   , coalesce(ls.soctvphd,'') as soctvphd, ls.ngaykcb::date AS ngayhd "
         + " FROM current.chidinhcls ls "
         + "      LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls "
         + "      LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt "
         + @" WHERE ls.makb = :makb 
       AND ls.mabn = :mabn 
       AND ls.soctvp = :soct 
       AND ls.noitru = 1 " +
     @" AND dt.bhyt IN ('0','1','2')
       AND ls.soluong > 0 
       AND ls.ngaykcb::date <= :ngaylv
       AND ls.xoa = 0 
       AND (ls.dongia + ls.giabh + ls.chenhlech) > 0
   GROUP BY ls.macls, dmls.tencls, dmls.dvt, kho, ls.ktcao, 
   ls.ptmiengiam, ls.soctvphd, 
   ls.dongia, ls.giabh, ls.dichvu, ls.bhyt, dtbhyt, ls.toacon, ls.pttraituyen, ls.ldanh, ls.ngaykcb::date
   ORDER BY COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC ";
            cmd = new NpgsqlCommand(sqlStr, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // ngaylv is the inclusive upper bound on ngaykcb::date; there is no lower bound, so
            // every earlier day of the document appears as its own ngayhd line.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            try
            {
                da.SelectCommand = cmd;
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
