/*
 * Builds fee and receipt reports against a PostgreSQL database through Npgsql. Each method
 * assembles one SQL text, binds its filters as named parameters and fills an ADO.NET table through
 * an NpgsqlDataAdapter. RptTienCK returns a single row of paid-charge totals per patient category,
 * and the dathutienck setting decides which categories are included. RptThuChi picks one of four
 * receipt-listing queries by whether noitru is 0 and whether an account filter is given, and
 * converts its comma-separated type list into a text array through ParseLoaiList. Both methods
 * reuse the shared cmd, da and dt or ds fields, replacing them on every call.
 */
using OTH.Entity;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Shared by the report methods of this instance: each call assigns new objects to these
        /// fields, and the table or data set it returns is the same object still held here until
        /// the next call replaces it.
        /// </summary>
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataSet ds;
        private DataTable dt, dtTemp;
        private ReportChiPhi sqlCHIPHI;

        /// <summary>
        /// Totals paid clinic service charges (dm.kho = 'KB') for one date range and accounting
        /// period, one column per patient category. Categories 0 and 4 add ls.thanhtien, while 1
        /// and 2 add ls.soluong times ls.chenhlech. The query has no GROUP BY, so it always returns exactly one row,
        /// and COALESCE turns a category with no rows into 0 instead of NULL.
        /// </summary>
        public DataTable RptTienCK(DateTime ngaybd, DateTime ngaykt, String thangkt, String namkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            String ptr = "";
            // When the dathutienck setting is exactly "1", category 4 rows pass the filter and the
            // ksk column can be non-zero; for any other value those rows are filtered out, so ksk
            // always comes back 0.
            if (ClsThamSo.GetThamSo("dathutienck") == "1")
            {
                ptr = " AND dt.bhyt IN (0,1,2,4) ";
            }
            else
            {
                ptr = " AND dt.bhyt IN (0,1,2) ";
            }
            // As an example of the per-category sums, a category-1 row with soluong 3 and
            // chenhlech 20000 adds 60000 to bhyt, whatever its thanhtien is. A row is counted only
            // if it has dathu = 1 and xoa = 0, falls inside both the ngaykcb date range and the
            // thangkt/namkt period, and matches a psdangky row with the same patient, visit and
            // period.
            String sql = "" +
            "  SELECT COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien END),0) as thuphi,\r\n" +
            "       COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN ls.soluong*ls.chenhlech END),0) as bhyt,\r\n" +
            "       COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN ls.soluong*ls.chenhlech END),0) as treem,\r\n" +
            "       COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk\r\n" +
            "       FROM current.chidinhcls ls, current.dmcls dm, current.dmdoituong dt, current.psdangky dk\r\n" +
            "       WHERE ls.macls = dm.macls\r\n" +
            "           AND ls.madt = dt.madt\r\n" +
            "           AND dm.kho = 'KB'\r\n" +
            "           " + ptr + "\r\n" +
            "          AND ls.xoa = 0 \r\n" +
            "           AND ls.dathu = 1" +
            "           AND ls.ngaykcb >= :ngaybd" +
            "           AND ls.ngaykcb <= :ngaykt" +
            "           AND ls.thangkt = :thangkt" +
            "           AND ls.namkt = :namkt" +
            "           AND ls.mabn = dk.mabn AND ls.makb = dk.makb AND dk.thangkt = :thangkt AND dk.namkt = :namkt ";


            // thangkt and namkt each appear twice in the SQL, once for the charge rows and once
            // for the registration rows; a single named parameter covers both occurrences.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Timestamp)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Timestamp)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            
            da.SelectCommand = cmd;
            try
            {
                // Fill adds the one aggregate row to the new dt; an NpgsqlException from the query
                // is passed on to the caller.
                da.Fill(dt);
            }
            catch (NpgsqlException sqle)
            {
                throw sqle;
            }
            return dt;
        }

        //chi tiet bao cao thu chi
        public DataSet RptThuChi(String taikhoan, int noitru, String arrLoai, DateTime ngaybd, DateTime ngaykt,
                                 String thangkt, String namkt)
        {
            // Returns the receipt rows in a table named "thuchi" inside a new DataSet, so callers
            // read them from that table name.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            String sql = "";
            // A noitru of 0 selects the queries whose first part also accepts rows with tc.noitru
            // = 2; any other value selects the queries that match tc.noitru to the value exactly.
            if (noitru == 0)
            {
                // An empty taikhoan lists every account; any other value falls to the default
                // case, which adds a btrim filter so only rows whose stored account equals
                // taikhoan after trimming spaces are kept.
                switch (taikhoan)
                {
                    
                    case "":
                        // The first part of this UNION ALL takes the name from dmbenhnhan and the
                        // age from dk1. dk1 is a UNION of registrations with xoa 0 and empty
                        // tiepnhan, keyed by makb, plus registrations whose inpatient record has
                        // toangoaitru = 1 in the date range, keyed by maba; a receipt matches dk1
                        // on either code. The WHERE test tc.mabn = bn.mabn drops receipts with no
                        // dmbenhnhan row despite the LEFT JOIN. The second part takes name and age
                        // from chungtu rows whose makh equals both mabn and makb, accepts only
                        // noitru 0, and has no amount filter.
                        sql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk1.tuoi,\r\n" +
                              "       tc.madt AS madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv,\r\n" +
                              "       tc.soct, tc.sobl AS sobl, tc.loai, tc.ngayct AS ngayct, tc.lydo, tc.thucthuct as thucthu, tc.tenmay\r\n" +
                              "       , (tc.quyen || '-' || tc.khct) as quyenbl\r\n" +
                              "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu\r\n" +
                              "       , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai\r\n" +
                              "  FROM current.thuchi tc " +
                              "  LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn " +
                              "  LEFT JOIN \r\n" +
                              "  (SELECT dk.mabn, dk.maba, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi\r\n" +
                              "          FROM current.psdangky dk\r\n" +
                              "          WHERE dk.xoa = 0 \r\n" +
                              "              AND COALESCE(dk.tiepnhan,'') = ''\r\n " +
                              "    UNION\r\n" +
                              "    SELECT dk.mabn, dk.maba, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi\r\n" +
                              "          FROM current.psdangky dk\r\n" +
                              "          LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba\r\n" +
                              "          WHERE dk.xoa = 0\r\n" +
                              "              AND COALESCE(dk.tiepnhan,'') = ''\r\n " +
                              "              AND nt.toangoaitru = 1\r\n" +
                              "              AND nt.ngaytoangoaitru >= :ngaybd\r\n" +
                              "              AND nt.ngaytoangoaitru <= :ngaykt\r\n" +
                              "   ) dk1 ON ((tc.makb = dk1.makb OR tc.makb = dk1.maba) AND tc.mabn = dk1.mabn)\r\n" +
                              "   LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt\r\n" +
                              "   LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv\r\n" +
                              "  WHERE tc.loai = ANY(:loai)\r\n" +
                              "           AND tc.xoa = 0 \r\n" +
                              "           AND (tc.noitru = :noitru OR tc.noitru = 2)\r\n" +
                              "           AND tc.ngayct >= :ngaybd\r\n" +
                              "           AND tc.ngayct <= :ngaykt\r\n" +
                              "           AND tc.thangkt = :thangkt\r\n" +
                              "           AND tc.namkt = :namkt\r\n" +
                              "           AND tc.mabn = bn.mabn\r\n" +
                              "           AND tc.thucthuct > 0" +
                              " UNION ALL\r\n" +
                              " SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END AS tuoi,\r\n" +
                              "       tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv,\r\n" +
                              "       tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct AS ngayct, tc1.lydo, tc1.thucthu, tc1.tenmay\r\n" +
                              "       , (tc1.quyen || '-' || tc1.khct) as quyenbl\r\n" +
                              "       , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%'  END as ptthu\r\n" +
                              "       , (CASE WHEN COALESCE(tc1.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai\r\n" +
                              " FROM current.thuchi tc1 " +
                              " LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)" +
                              " LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt\r\n" +
                              " LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv\r\n" +
                              " WHERE tc1.loai = ANY(:loai)\r\n" +
                              "           AND tc1.xoa = 0 \r\n" +
                              "           AND tc1.noitru = :noitru\r\n" +
                              "           AND tc1.ngayct >= :ngaybd\r\n" +
                              "           AND tc1.ngayct <= :ngaykt\r\n" +
                              "           AND tc1.thangkt = :thangkt\r\n" +
                              "           AND tc1.namkt = :namkt\r\n" +
                              "           AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh) " +
                              "  ORDER BY sobl, ptthu, madt, ngayct " +
                              "  ";
                        break;
                    default:
                        // Same as the query above, plus the btrim account filter in both parts.
                        // Here ptthu is text: a value of 75.4 becomes '75%', while 0 and 100
                        // become NULL. The final ORDER BY names output columns and sorts the whole
                        // union, so percentages order as strings ('10%' before '5%') and NULLs
                        // come last.
                        sql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk1.tuoi,\r\n" +
                              "       tc.madt AS madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv,\r\n" +
                              "       tc.soct, tc.sobl AS sobl, tc.loai, tc.ngayct AS ngayct, tc.lydo, tc.thucthuct as thucthu, tc.tenmay\r\n" +
                              "       , (tc.quyen || '-' || tc.khct) as quyenbl\r\n" +
                              "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu\r\n" +
                              "       , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai\r\n" +
                              "  FROM current.thuchi tc " +
                              "  LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn " +
                              "  LEFT JOIN \r\n" +
                              "  (SELECT dk.mabn, dk.maba, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi\r\n" +
                              "          FROM current.psdangky dk\r\n" +
                              "          WHERE dk.xoa = 0 \r\n" +
                              "              AND COALESCE(dk.tiepnhan,'') = ''\r\n " +
                              "    UNION\r\n" +
                              "    SELECT dk.mabn, dk.maba, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi\r\n" +
                              "          FROM current.psdangky dk\r\n" +
                              "          LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba\r\n" +
                              "          WHERE dk.xoa = 0\r\n" +
                              "              AND COALESCE(dk.tiepnhan,'') = ''\r\n " +
                              "              AND nt.toangoaitru = 1\r\n" +
                              "              AND nt.ngaytoangoaitru >= :ngaybd\r\n" +
                              "              AND nt.ngaytoangoaitru <= :ngaykt\r\n" +
                              "   ) dk1 ON ((tc.makb = dk1.makb or tc.makb = dk1.maba) AND tc.mabn = dk1.mabn)\r\n" +
                              "   LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt\r\n" +
                              "   LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv\r\n" +
                              "  WHERE tc.loai = ANY(:loai)\r\n" +
                              "           AND tc.xoa = 0 \r\n" +
                              "           AND (tc.noitru = :noitru OR tc.noitru = 2)\r\n" +
                              "           AND tc.ngayct >= :ngaybd\r\n" +
                              "           AND tc.ngayct <= :ngaykt\r\n" +
                              "           AND tc.thangkt = :thangkt\r\n" +
                              "           AND tc.namkt = :namkt\r\n" +
                              "           AND tc.mabn = bn.mabn\r\n" +
                              "           AND btrim(tc.taikhoan,' ') = :taikhoan\r\n" +
                              "           AND tc.thucthuct > 0" +
                              " UNION ALL\r\n" +
                              " SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END AS tuoi,\r\n" +
                              "       tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv,\r\n" +
                              "       tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct AS ngayct, tc1.lydo, tc1.thucthu, tc1.tenmay\r\n" +
                              "       , (tc1.quyen || '-' || tc1.khct) as quyenbl\r\n" +
                              "       , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%'  END as ptthu\r\n" +
                              "       , (CASE WHEN COALESCE(tc1.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai\r\n" +
                              " FROM current.thuchi tc1 " +
                              " LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)" +
                              " LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt\r\n" +
                              " LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv\r\n" +
                              " WHERE tc1.loai = ANY(:loai)\r\n" +
                              "           AND tc1.xoa = 0 \r\n" +
                              "           AND tc1.noitru = :noitru\r\n" +
                              "           AND tc1.ngayct >= :ngaybd\r\n" +
                              "           AND tc1.ngayct <= :ngaykt\r\n" +
                              "           AND tc1.thangkt = :thangkt\r\n" +
                              "           AND tc1.namkt = :namkt\r\n" +
                              "           AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh) \r\n" +
                              "           AND btrim(tc1.taikhoan,' ') = :taikhoan\r\n" +
                              "  ORDER BY sobl, ptthu, madt, ngayct " +
                              "  ";
                        break;
                }              
            }
            else //noi tru
            {
                switch (taikhoan)
                {
                    
                    case "":
                        // A single query. The age comes from the psdangky row whose maba equals
                        // tc.makb, and the WHERE tests on dk.xoa and tiepnhan remove receipts with
                        // no such registration. For loai 'ttu', both the reported thucthu and the
                        // > 0 filter use thucthuct; other types use thucthu. A 'ttu' row with
                        // thucthuct 0 but thucthu 500 is therefore left out. ORDER BY uses the
                        // numeric tc.ptthu rather than the text alias, and the rows also carry
                        // bn.diachi.
                        sql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                              "       dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,\r\n" +
                              "      tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv,\r\n" +
                              "       tc.soct, tc.sobl, tc.loai, tc.ngayct, tc.lydo, tc.tenmay,\r\n" +
                              "       (tc.quyen || '-' || tc.khct) as quyenbl\r\n" +
                              "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu,\r\n" +
                              "       (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu " +
                              "        , bn.diachi " +
                              "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai\r\n" +
                              "  FROM current.thuchi tc " +
                              "  LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn " +
                              "  LEFT JOIN current.psdangky dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn " +
                              "  LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt\r\n" +
                              "  LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv\r\n" +
                              "  WHERE tc.loai = ANY(:loai)\r\n" +
                              "           AND tc.xoa = 0 \r\n" +
                              "           AND tc.noitru = :noitru\r\n" +
                              "           AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                              "          AND tc.ngayct >= :ngaybd\r\n" +
                              "           AND tc.ngayct <= :ngaykt\r\n" +
                              "           AND tc.thangkt = :thangkt\r\n" +
                              "           AND tc.namkt = :namkt\r\n" +
                              "           AND dk.xoa = 0 \r\n" +
                              "           AND COALESCE(dk.tiepnhan,'') = ''\r\n " +
                              "   ORDER BY  tc.sobl, tc.ptthu, tc.madt, tc.ngayct " +
                              "  ";
                        break;
                    default:
                        // Identical to the inpatient query above except for the btrim account
                        // filter. The stored account is trimmed of spaces but the taikhoan
                        // argument is not, so an argument with surrounding spaces matches no row.
                        sql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                              "       dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,\r\n" +
                              "      tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv,\r\n" +
                              "       tc.soct, tc.sobl, tc.loai, tc.ngayct, tc.lydo, tc.tenmay,\r\n" +
                              "       (tc.quyen || '-' || tc.khct) as quyenbl\r\n" +
                              "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu,\r\n" +
                              "       (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu " +
                              "        , bn.diachi " +
                              "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai\r\n" +
                              "  FROM current.thuchi tc " +
                              "  LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn " +
                              "  LEFT JOIN current.psdangky dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn " +
                              "   LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt\r\n" +
                              "  LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv\r\n" +
                              "  WHERE tc.loai = ANY(:loai)\r\n" +
                              "           AND tc.xoa = 0 \r\n" +
                              "           AND btrim(tc.taikhoan,' ') = :taikhoan\r\n" +
                              "           AND tc.noitru = :noitru\r\n" +
                              "           AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                              "           AND tc.ngayct >= :ngaybd\r\n" +
                              "           AND tc.ngayct <= :ngaykt\r\n" +
                              "           AND tc.thangkt = :thangkt\r\n" +
                              "           AND tc.namkt = :namkt\r\n" +
                              "           AND dk.xoa = 0 \r\n" +
                              "           AND COALESCE(dk.tiepnhan,'') = ''\r\n " +
                              "   ORDER BY  tc.sobl, tc.ptthu, tc.madt, tc.ngayct " +
                              "  ";
                        break;
                }
            }
            // Every parameter is bound for all four queries, although the empty-account queries
            // never reference taikhoan. loai becomes a varchar array for ANY(:loai); an empty or
            // null arrLoai gives an empty array, which matches no row.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Array | NpgsqlDbType.Varchar)).Value = ParseLoaiList(arrLoai);
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Timestamp)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Timestamp)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            
            da.SelectCommand = cmd;
            try
            {
                // Fill creates the "thuchi" table in ds from the query's columns; an
                // NpgsqlException is passed on to the caller.
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }
            return ds;
        }

        /// <summary>
        /// Splits arrLoai into the text values bound to :loai. Commas and whitespace between items
        /// are skipped, so ",," yields no empty item. A single-quoted item keeps its inner text as
        /// written, with '' standing for one quote. An unquoted item runs to the next comma and is
        /// trimmed. For example, "'a','b''c', d e" gives a, b'c and "d e".
        /// </summary>
        private static String[] ParseLoaiList(String arrLoai)
        {
            List<String> items = new List<String>();
            // A null argument is treated as empty and yields an empty array.
            String s = arrLoai ?? "";
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Skipping separators here lets "a,b" and "'a', 'b'" parse the same way, and drops
                // leading and trailing commas.
                if (c == ',' || Char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                StringBuilder sb = new StringBuilder();
                if (c == '\'')
                {
                    i++;
                    while (true)
                    {
                        // Reaching the end before the closing quote, as in "'abc", throws
                        // ArgumentException, so the report query is never run.
                        if (i >= s.Length)
                            throw new ArgumentException("arrLoai");
                        if (s[i] == '\'')
                        {
                            // Inside a quoted item, a doubled quote stands for one quote, so
                            // "'O''x'" yields O'x. A lone quote closes the item, and "''" by
                            // itself yields an empty string.
                            if (i + 1 < s.Length && s[i + 1] == '\'')
                            {
                                sb.Append('\'');
                                i += 2;
                                continue;
                            }
                            // Only the closing quote is consumed, so text right after it, as in
                            // "'a'b", is read on the next pass as a separate unquoted item b.
                            i++;
                            break;
                        }
                        sb.Append(s[i]);
                        i++;
                    }
                    items.Add(sb.ToString());
                }
                else
                {
                    // An unquoted item stops only at a comma, so inner spaces stay and Trim
                    // removes only trailing ones: "x y ,z" gives "x y" and "z".
                    while (i < s.Length && s[i] != ',')
                    {
                        sb.Append(s[i]);
                        i++;
                    }
                    items.Add(sb.ToString().Trim());
                }
            }
            // Items keep their input order, and duplicates are kept as given.
            return items.ToArray();
        }
    }
}
