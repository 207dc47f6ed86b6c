/*
 * Builds a summary of receipts and payments for one period. It picks one of six PostgreSQL queries
 * over current.thuchi and runs the chosen one into a DataSet. The account argument chooses between
 * the unfiltered queries and the ones that add a trimmed account match. noitru then chooses the
 * inpatient query, the query for noitru 0 or 2, or a combined UNION ALL query. Every query returns
 * the same column list, so callers read a single table named "thuchi" whichever branch ran. The
 * method reuses the class's ds, da, cmd and conn members, so conn must be usable before the call,
 * and each call replaces the DataSet held in ds.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.Data;
using System.Windows.Forms;
using Npgsql;
using System.Security.Cryptography;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns non-deleted (xoa = 0) rows of current.thuchi whose ngayct falls between ngaybd
        /// and ngaykt and whose thangkt and namkt equal the given strings. The date range, month
        /// and year must all match, so a row inside the date range that is booked to another
        /// thangkt or namkt is left out.
        /// </summary>
        public DataSet RptTongHopThuChi(string taikhoan, int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            // A new DataSet and adapter are created on every call. The returned DataSet is the
            // same object stored in ds, so a later call on this instance replaces ds and does not
            // refill the DataSet already returned.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // Always reassigned below. The switch handles every taikhoan value and each inner
            // if/else ends in a plain else, so no path reaches the command with this empty string.
            string query = "";
            // An empty string selects the queries with no account filter. Any other value, null
            // included, falls to default, where btrim(tc.taikhoan,' ') must equal it.
            switch (taikhoan)
            {
                case "":
                    // noitru 1 and noitru 0 each get a single SELECT. Every other value, for
                    // example 2 or -1, gets the combined UNION ALL query.
                    if (noitru == 1)
                    {
                        // Inpatient rows only: tc.makb must equal the registration's maba, and
                        // maba must be non-empty. loai splits the amount into three columns. 'tu'
                        // puts thucthu in tamung, 'ttu' puts thucthuct in thucthu, 'pc' puts
                        // thucthu in chi, and the other two columns stay NULL. The closing CASE
                        // tests the same column that feeds the output, so a 'ttu' row with
                        // thucthuct 0 is dropped even when thucthu is 500. A ptthu of 0 or 100
                        // shows as NULL, and 80.4 becomes '80%'. Age 5 with dvttuoi 2 reads '5
                        // Th'.
                        query = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
          "  dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
          "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
          " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
          " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
          " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " +
          " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " +
          " tc.tenmay " +
          " , (tc.quyen || '-' || tc.khct) as quyenbl " +
    " , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "           , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "      current.psdangky dk, " +
    "      current.dmdoituong dt, " +
    "      current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND tc.makb = dk.maba " +
    "    AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct >= :ngaybd " +
    "    AND tc.ngayct <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND tc.noitru = 1 " +
    "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "   AND COALESCE(dk.maba,'') <> '' "+
    "  ORDER BY sobl, tenmay, ngayct, soct ";
                    }
                    else if (noitru == 0)
                    {
            // Rows with noitru 0 or 2. The first letter of tc.makb decides the registration match:
            // 'N123' is compared with dk.maba, and any code not starting with 'N' is compared with
            // dk.makb. Types 'pt', 'ttu' and 'pttd' all take thucthuct into thucthu, and the
            // positivity filter checks thucthuct for these three types and thucthu for the rest.
            // Unlike the inpatient query, dk.maba may be empty here.
            query = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
          " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
          "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
          " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
          " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
          " (CASE WHEN tc.loai in ('pt','ttu','pttd') THEN tc.thucthuct END) AS thucthu, " +
          " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " +
          " tc.tenmay " +
          "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "           , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "       current.psdangky dk, " +
    "       current.dmdoituong dt, " +
    "       current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND case when substring(tc.makb from 1 for 1) = 'N' then tc.makb = dk.maba else tc.makb = dk.makb end "+
    "    AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct >= :ngaybd " +
    "    AND tc.ngayct <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND tc.noitru in (0,2) " +
    "    AND (CASE WHEN tc.loai in ('pt','ttu','pttd') THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "  ORDER BY sobl, tenmay, ngayct, soct ";
                    }
                    else
                    {
            // Five parts joined by UNION ALL, so rows repeated across parts are kept. Part one
            // takes noitru 0 rows against a derived dk, with no amount filter, raw thucthu, and 0
            // for tamung and chi. Part two repeats the inpatient rules. Part three takes noitru 2
            // rows whose unit has loaidv = 1, with 'pttd' feeding thucthu and 'pct' feeding chi.
            // Part four takes noitru 0 rows, with name and age from current.chungtu. The closing
            // ORDER BY sorts the whole union by output names, which is why each part aliases sobl,
            // tenmay, ngayct and soct.
            query = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi, tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
    " tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, 0 as tamung, tc.thucthu, 0 as chi, tc.tenmay AS tenmay " +
    "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "        , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "           dk.maba as maba " +
    "          FROM current.psdangky dk " +
    "          WHERE dk.xoa = 0 " +
    "              AND COALESCE(dk.tiepnhan,'') = '' " +
    //DK Nội trú
    "    UNION " +
    "    SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "           dk.maba as maba " +
    "          FROM current.psdangky dk " +
    "          LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba " +
    "          WHERE dk.xoa = 0 " +
    "              AND COALESCE(dk.tiepnhan,'') = '' " +
    "              AND nt.toangoaitru = 1 " +
    "              AND nt.ngaytoangoaitru >= :ngaybd " +
    "              AND nt.ngaytoangoaitru <= :ngaykt " +
    "   ) dk,  " +
    "    current.dmdoituong dt, " +
    "    current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND case when substring(tc.makb from 1 for 1) = 'N' then tc.makb = dk.maba else tc.makb = dk.makb end "+
    "   AND tc.mabn = dk.mabn " +
    "    AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct >= :ngaybd " +
    "    AND tc.ngayct <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND (tc.noitru = 0) UNION ALL " +
    " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
    " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
    " tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, " +
    " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
    " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " +
    " (CASE WHEN (tc.loai = 'pc') THEN tc.thucthu END) AS chi, " +
    " tc.tenmay AS tenmay " +
    "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "       , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    current.psdangky dk, " +
    "    current.dmdoituong dt, " +
    "    current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND tc.makb = dk.maba  " +
    "   AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct::date >= :ngaybd " +
    "    AND tc.ngayct::date <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND tc.noitru = 1 " +
    "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "   AND COALESCE(dk.maba,'') <> '' "+
    "  UNION ALL " +
    " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
    " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
    " tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, " +
    " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
    " (CASE WHEN tc.loai in ('pttd') THEN tc.thucthuct END) AS thucthu, " +
    " (CASE WHEN (tc.loai = 'pct') THEN tc.thucthu END) AS chi, " +
    " tc.tenmay AS tenmay " +
    "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "       , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    current.psdangky dk, current.dmdonvi dv, " +
    "    current.dmdoituong dt " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND (tc.makb = dk.maba OR tc.makb = dk.makb) " +
    "    AND tc.madt = dt.madt " +
    "    AND tc.ngayct::date >= :ngaybd " +
    "    AND tc.ngayct::date <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND tc.noitru = 2 " +
    "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "    AND (tc.madv = dv.madv AND dv.loaidv = 1) " +
    "  UNION ALL " +
    " SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi, " +
    "       tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv, " +
    "       tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct::date AS ngayct, tc1.lydo, 0 AS tamung, " +
    " tc1.thucthu, 0 AS chi, tc1.tenmay " +
    "       , (tc1.quyen || '-' || tc1.khct) as quyenbl " +
    "       , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%'  END as ptthu " +
    " , (CASE WHEN COALESCE(tc1.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc1 " +
    "  LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh) " +
    "  LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt " +
    "  LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv " +
    "  WHERE tc1.xoa = 0 " +
    "    AND tc1.noitru = 0 " +
    "    AND tc1.ngayct::date >= :ngaybd " +
    "    AND tc1.ngayct::date <= :ngaykt " +
    "    AND tc1.thangkt = :thangkt " +
    "    AND tc1.namkt = :namkt " +
    "    AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh) " +
    "  ORDER BY sobl, tenmay, ngayct, soct ";
                    }
                    // Ends the empty-account case. No other query text is built before the try.
                    break;
                // Every non-empty account, and a null one, comes here. The same three-way split on
                // noitru applies, and each query adds btrim(tc.taikhoan,' ') = :taikhoan. Only the
                // stored column is trimmed, so a parameter with leading or trailing spaces matches
                // no row.
                default:
                    if (noitru == 1)
                    {
                        // Same conditions as the unfiltered inpatient query, in a different clause
                        // order, plus the account match.
                        query = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
          " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
          "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
          " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
          " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
          " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " +
          " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " +
          " tc.tenmay " +
          "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "           , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    current.psdangky dk, " +
    "    current.dmdoituong dt, " +
    "    current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND tc.makb = dk.maba " +
    "    AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct >= :ngaybd " +
    "    AND tc.ngayct <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND btrim(tc.taikhoan,' ') = :taikhoan " +
    "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND tc.noitru = 1 " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "   AND COALESCE(dk.maba,'') <> '' "+
    "  ORDER BY sobl, tenmay, ngayct, soct ";
                    }
                    else if (noitru == 0)
                    {
            // Same as the unfiltered query for noitru 0 or 2, plus the account match placed before
            // the positivity filter.
            query = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
          " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
          "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
          " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
          " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
          " (CASE WHEN tc.loai in ('pt','ttu','pttd') THEN tc.thucthuct END) AS thucthu, " +
          " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " +
          " tc.tenmay " +
          "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "           , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "       current.psdangky dk, " +
    "       current.dmdoituong dt, " +
    "       current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND case when substring(tc.makb from 1 for 1) = 'N' then tc.makb = dk.maba else tc.makb = dk.makb end "+
    "    AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct >= :ngaybd " +
    "    AND tc.ngayct <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND tc.noitru in (0,2) " +
    "    AND btrim(tc.taikhoan,' ') = :taikhoan " +
    "    AND (CASE WHEN tc.loai in ('pt','ttu','pttd') THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "  ORDER BY sobl, tenmay, ngayct, soct ";
                    }
                    else
                    {
            // Same five-part union as the unfiltered combined query, with the account match added
            // to every part. The derived dk joins UNION of all active registrations with active
            // registrations linked to a bnnoitru row that has toangoaitru = 1 and ngaytoangoaitru
            // inside the period. The second half exposes maba as makb. UNION removes identical
            // rows, for example where makb already equals maba. In the chungtu part, WHERE repeats
            // the LEFT JOIN condition, so a row survives only when a chungtu row has makh equal to
            // both tc1.mabn and tc1.makb. Age unit 3 is shown as 'Ng' there.
            query = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi, tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
    " tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, 0 as tamung, tc.thucthu, 0 as chi, tc.tenmay AS tenmay " +
    "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "        , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "           dk.maba as maba " +
    "          FROM current.psdangky dk " +
    "          WHERE dk.xoa = 0 " +
    "              AND COALESCE(dk.tiepnhan,'') = '' " +
    //DK Nội trú
    "    UNION " +
    "    SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "           dk.maba as maba " +
    "          FROM current.psdangky dk " +
    "          LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba " +
    "          WHERE dk.xoa = 0 " +
    "              AND COALESCE(dk.tiepnhan,'') = '' " +
    "              AND nt.toangoaitru = 1 " +
    "              AND nt.ngaytoangoaitru >= :ngaybd " +
    "              AND nt.ngaytoangoaitru <= :ngaykt " +
    "   ) dk,  " +
    "    current.dmdoituong dt, " +
    "    current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND case when substring(tc.makb from 1 for 1) = 'N' then tc.makb = dk.maba else tc.makb = dk.makb end "+
    "   AND tc.mabn = dk.mabn " +
    "    AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct >= :ngaybd " +
    "    AND tc.ngayct <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND (tc.noitru = 0) " +
    "   AND btrim(tc.taikhoan,' ') = :taikhoan " +
    "  UNION ALL " +
    " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
    " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
    " tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, " +
    " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
    " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " +
    " (CASE WHEN (tc.loai = 'pc') THEN tc.thucthu END) AS chi, " +
    " tc.tenmay AS tenmay " +
    "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "       , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    current.psdangky dk, " +
    "    current.dmdoituong dt, " +
    "    current.dmdonvi dv " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND tc.makb = dk.maba  " +
    "   AND tc.madt = dt.madt " +
    "    AND tc.madv = dv.madv " +
    "    AND tc.ngayct::date >= :ngaybd " +
    "    AND tc.ngayct::date <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND btrim(tc.taikhoan,' ') = :taikhoan " +
    "    AND tc.noitru = 1 " +
    "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "   AND COALESCE(dk.maba,'') <> '' "+
    "  UNION ALL " +
    " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
    " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
    "tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
    " tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, " +
    " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
    " (CASE WHEN tc.loai = 'pttd' THEN tc.thucthuct END) AS thucthu, " +
    " (CASE WHEN (tc.loai = 'pct') THEN tc.thucthu END) AS chi, " +
    " tc.tenmay AS tenmay " +
    "       , (tc.quyen || '-' || tc.khct) as quyenbl " +
    "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu " +
    "       , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
    "    current.psdangky dk, current.dmdonvi dv, " +
    "    current.dmdoituong dt " +
    "  WHERE tc.mabn = bn.mabn " +
    "    AND tc.mabn = dk.mabn " +
    "    AND (tc.makb = dk.maba OR tc.makb = dk.makb) " +
    "    AND tc.madt = dt.madt " +
    "    AND tc.ngayct::date >= :ngaybd " +
    "    AND tc.ngayct::date <= :ngaykt " +
    "    AND tc.thangkt = :thangkt " +
    "    AND tc.namkt = :namkt " +
    "    AND tc.xoa = 0 " +
    "    AND btrim(tc.taikhoan,' ') = :taikhoan " +
    "    AND tc.noitru = 2 " +
    "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)  " +
    "   AND dk.xoa = 0  "+
    "   AND COALESCE(dk.tiepnhan,'') = '' "+
    "    AND (tc.madv = dv.madv and dv.loaidv = 1) " +
    "  UNION ALL " +
    " SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi, " +
    "       tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv, " +
    "       tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct::date AS ngayct, tc1.lydo, 0 AS tamung, " +
    " tc1.thucthu, 0 AS chi, tc1.tenmay " +
    "       , (tc1.quyen || '-' || tc1.khct) as quyenbl " +
    "       , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%'  END as ptthu " +
    "       , (CASE WHEN COALESCE(tc1.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai " +
    "  FROM current.thuchi tc1 " +
    "  LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh) " +
    "  LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt " +
    "  LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv " +
    "  WHERE tc1.xoa = 0 " +
    "    AND btrim(tc1.taikhoan,' ') = :taikhoan " +
    "    AND tc1.noitru = 0 " +
    "    AND tc1.ngayct::date >= :ngaybd " +
    "    AND tc1.ngayct::date <= :ngaykt " +
    "    AND tc1.thangkt = :thangkt " +
    "    AND tc1.namkt = :namkt " +
    "    AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh) " +
    "  ORDER BY sobl, tenmay, ngayct, soct ";
                    }
                    // Ends the account-filtered case. query now holds exactly one statement.
                    break;
            }

            // Only binding and filling sit in the try. Building the query strings above issues no
            // database call.
            try
            {
                // The command runs on the shared conn. DbDataAdapter.Fill opens a closed
                // connection for the call and closes it afterwards, and leaves an already open
                // connection open.
                cmd = new NpgsqlCommand(query, conn);
                // All five parameters are bound on every call, even for queries that never mention
                // :taikhoan. The SQL writes placeholders as :name, and they are bound by name
                // without the colon.
                cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = taikhoan;
                // Both bounds are sent as timestamps. Parts that compare tc.ngayct directly
                // include the time of day, while parts that compare tc.ngayct::date compare whole
                // days. With ngaykt at midnight of the last day, a row stamped at noon that day
                // fails the first form but passes the second. The derived dk also compares
                // nt.ngaytoangoaitru with these bounds.
                cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaybd;
                cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaykt;
                // Month and year go over as text and are compared as text, so the caller's
                // formatting must match the stored values exactly. If a month is stored as '05',
                // passing '5' matches nothing.
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                // The adapter reuses the command just built, parameters included, as its select
                // command.
                da.SelectCommand = cmd;
                // Adds the result to ds under the table name "thuchi", with columns taken from the
                // SELECT list.
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is caught here, and it is thrown on. Any other exception
                // leaves the method without passing through this block.
                throw ex;
            }
            // The returned DataSet is the object stored in ds during this call.
            return ds;
        }
    }
}
