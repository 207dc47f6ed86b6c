/*
 * Builds three cash-transaction report queries against PostgreSQL tables in the current schema and
 * returns each result as a DataSet. Each public method assembles SQL text from fixed fragments
 * chosen by its arguments. It binds the date bounds, the accounting month and year, and any
 * account or type filters as Npgsql parameters, then fills one named table through a data adapter.
 * Every call replaces the class's ds, da and cmd members and runs on the conn member. SplitLoai
 * turns a quoted, comma-separated type list into plain strings: RptThuChiTH binds them as numbered
 * parameters, and RptBangKeThuChi binds them as one array.
 */
using System;
using System.Linq;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns the "thuchi" table of non-deleted transactions whose type is in arrLoai, whose
        /// ngayct lies within ngaybd..ngaykt inclusive, and whose thangkt and namkt equal the given
        /// strings. An empty taikhoan selects the query with no account filter. Any other value
        /// limits every branch to rows whose space-trimmed taikhoan equals it. The rows come from
        /// four UNION ALL branches split by the noitru column, so each branch draws on a different
        /// set of joined tables.
        /// </summary>
        public DataSet RptThuChiTH(string taikhoan, string arrLoai, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            // A fresh DataSet and adapter on each call, so tables from an earlier report are not
            // carried into this result.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            string strSql = "";

            // Keeps the plain values so they can be bound one by one further down; arrLoai itself
            // is then reused to hold placeholder text.
            string[] loaiValues = SplitLoai(arrLoai);
            // Turns the values into numbered placeholders for the IN lists. For example,
            // "'pt','ttu'" gives values pt and ttu and the text ":loai0, :loai1". A null or blank
            // list gives an empty placeholder string. These names must match the parameters added
            // in the loop below.
            arrLoai = string.Join(", ", loaiValues.Select((v, i) => ":loai" + i));

            // The two branches hold the same four-part query; the default branch only adds the
            // btrim(tc.taikhoan,' ') = :taikhoan test to each part.
            switch (taikhoan)
            {
                // Empty account: the report covers every account. The placeholder text in arrLoai
                // is spliced into all four IN lists.
                case "":
                    // Part one (noitru = 0) joins a derived registration set. That set holds
                    // undeleted rows with empty tiepnhan, plus registrations whose bnnoitru row
                    // has toangoaitru = 1 and ngaytoangoaitru within the period; those are exposed
                    // with maba as makb. A makb starting with 'N' matches dk.maba, and any other
                    // makb matches dk.makb. Age is tuoi plus a unit: 2 gives "Th", 3 gives "ngay",
                    // else nothing, so 5 with unit 2 reads "5 Th". ptthu of 0 or 100 becomes NULL,
                    // and 37.6 becomes "38%".
                    strSql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi" +
                                     "  ,tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv" +
                                     "  ,tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, tc.thucthu" +
                                     "  ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                                     "  , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                                     "        , bn.diachi" +
                                     "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc, current.dmbenhnhan bn," +
                                     "    (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "            dk.maba as maba" +
                                     "           FROM current.psdangky dk" +
                                     "           WHERE dk.xoa = 0" +
                                     "               AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "     UNION" +
                                     "     SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "           dk.maba as maba" +
                                     "           FROM current.psdangky dk" +
                                     "           LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba" +
                                     "           WHERE dk.xoa = 0" +
                                     "               AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "               AND nt.toangoaitru = 1" +
                                     "               AND nt.ngaytoangoaitru >= :ngaybd" +
                                     "               AND nt.ngaytoangoaitru <= :ngaykt" +
                                     "    ) dk," +
                                     "    current.dmdoituong dt," +
                                     "    current.dmdonvi dv" +
                                     "  WHERE tc.mabn = bn.mabn" +
                                     "    AND case when substring(tc.makb from 1 for 1) = 'N' then tc.makb = dk.maba else tc.makb = dk.makb end" +
                                     "    AND tc.mabn = dk.mabn" +
                                     "    AND tc.madt = dt.madt" +
                                     "    AND tc.madv = dv.madv" +
                                     "    AND tc.loai IN (" + arrLoai + ")" +
                                     "    AND tc.ngayct >= :ngaybd" +
                                     "    AND tc.ngayct <= :ngaykt" +
                                     "    AND tc.thangkt = :thangkt" +
                                     "    AND tc.namkt = :namkt" +
                                     "    AND tc.xoa = 0" +
                                     "    AND tc.noitru = 0" +
                                     "  UNION ALL" +
                                     "  SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                                     "        dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "       tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv," +
                                     "        tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay," +
                                     "        (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                                     "        ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                                     "        , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                                     "        , bn.diachi" +
                                     "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc, current.dmbenhnhan bn," +
                                     "    current.psdangky dk," +
                                     "    current.dmdoituong dt," +
                                     "    current.dmdonvi dv" +
                                     "  WHERE tc.mabn = bn.mabn" +
                                     "    AND tc.makb = dk.maba" +
                                     "    AND tc.mabn = dk.mabn" +
                                     "    AND tc.madt = dt.madt" +
                                     "    AND tc.madv = dv.madv" +
                                     "    AND tc.loai IN (" + arrLoai + ")" +
                                     "    AND tc.ngayct >= :ngaybd" +
                                     "    AND tc.ngayct <= :ngaykt" +
                                     "    AND tc.thangkt = :thangkt" +
                                     "    AND tc.namkt = :namkt" +
                                     "    AND tc.xoa = 0" +
                                     "    AND tc.noitru = 1" +
                                     "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                                     "    AND dk.xoa = 0" +
                                     "    AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "    AND COALESCE(dk.maba,'') <> ''" +
                                     "  UNION ALL" +
                                     "  SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                                     "        dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "       tc.madt, dt.tendt, dt.bhyt, tc.madv , dv.tendv," +
                                     "        tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay," +
                                     "        (CASE WHEN tc.loai = 'pttd' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                                     "        ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                                     "        , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                                     "        , bn.diachi" +
                                     "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc, current.dmbenhnhan bn," +
                                     "    current.psdangky dk, current.dmdonvi dv," +
                                     "    current.dmdoituong dt" +
                                     "  WHERE tc.mabn = bn.mabn" +
                                     "    AND (tc.makb = dk.maba OR tc.makb = dk.makb )" +
                                     "   AND tc.mabn = dk.mabn" +
                                     "    AND tc.madt = dt.madt" +
                                     "    AND tc.loai IN (" + arrLoai + ")" +
                                     "    AND tc.ngayct >= :ngaybd" +
                                     "    AND tc.ngayct <= :ngaykt" +
                                     "    AND tc.thangkt = :thangkt" +
                                     "    AND tc.namkt = :namkt" +
                                     "    AND tc.xoa = 0" +
                                     "    AND tc.noitru = 2" +
                                     "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                                     "    AND dk.xoa = 0" +
                                     "    AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "    AND (tc.madv = dv.madv and dv.loaidv = 1)" +
                                     "  UNION ALL" +
                                     "  SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi," +
                                     "       tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv," +
                                     "       tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct::date AS ngayct, tc1.lydo, tc1.tenmay, tc1.thucthu" +
                                     "       , (tc1.quyen || '-' || tc1.khct) as quyenbl" +
                                     "       , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%'  END as ptthu" +
                                     "       , ct.diachibl" +
                                     "       , (CASE WHEN COALESCE(tc1.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc1" +
                                     "  LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)" +
                                     "  LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt" +
                                     "  LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv" +
                                     "  WHERE tc1.loai IN (" + arrLoai + ")" +
                                     "           AND tc1.xoa = 0" +
                                     "           AND tc1.noitru = 0" +
                                     "           AND tc1.ngayct >= :ngaybd" +
                                     "           AND tc1.ngayct <= :ngaykt" +
                                     "           AND tc1.thangkt = :thangkt" +
                                     "           AND tc1.namkt = :namkt" +
                                     "           AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh)" +
                                     "   ORDER BY sobl, ptthu, madt, ngayct ";
                    // Part two (noitru = 1) matches makb to dk.maba only and requires a non-empty
                    // maba. It reports thucthuct for type 'ttu' and thucthu otherwise, and drops
                    // rows whose chosen amount is not above zero. Part three (noitru = 2) accepts
                    // either maba or makb, requires dv.loaidv = 1, and reports thucthuct only for
                    // 'pttd'. Part four takes noitru = 0 rows from chungtu, where mabn and makb
                    // both equal makh. Repeating that test in WHERE drops the rows the LEFT JOIN
                    // would leave unmatched.
                    break;
                default:
                    // Same four parts as the empty-account query. Every part also compares the
                    // space-trimmed stored account with :taikhoan, so a stored account with
                    // padding still matches a value without it. The closing ORDER BY sobl, ptthu,
                    // madt, ngayct sorts the whole union rather than the last part alone.
                    strSql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi" +
                                     "  ,tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv" +
                                     "  ,tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, tc.thucthu" +
                                     "  ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                                     "  , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                                     "        , bn.diachi" +
                                     "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc, current.dmbenhnhan bn," +
                                     "    (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "            dk.maba as maba" +
                                     "           FROM current.psdangky dk" +
                                     "           WHERE dk.xoa = 0" +
                                     "               AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "     UNION" +
                                     "     SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "            dk.maba as maba" +
                                     "           FROM current.psdangky dk" +
                                     "           LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba" +
                                     "           WHERE dk.xoa = 0" +
                                     "               AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "               AND nt.toangoaitru = 1" +
                                     "               AND nt.ngaytoangoaitru >= :ngaybd" +
                                     "               AND nt.ngaytoangoaitru <= :ngaykt" +
                                     "    ) dk," +
                                     "    current.dmdoituong dt," +
                                     "    current.dmdonvi dv" +
                                     "  WHERE tc.mabn = bn.mabn" +
                                     "    AND case when substring(tc.makb from 1 for 1) = 'N' then tc.makb = dk.maba else tc.makb = dk.makb end" +
                                     "    AND tc.mabn = dk.mabn" +
                                     "    AND tc.madt = dt.madt" +
                                     "    AND tc.madv = dv.madv" +
                                     "    AND tc.loai IN (" + arrLoai + ")" +
                                     "    AND btrim(tc.taikhoan,' ') = :taikhoan" +
                                     "    AND tc.ngayct >= :ngaybd" +
                                     "    AND tc.ngayct <= :ngaykt" +
                                     "    AND tc.thangkt = :thangkt" +
                                     "    AND tc.namkt = :namkt" +
                                     "    AND tc.xoa = 0" +
                                     "    AND tc.noitru = 0" +
                                     "  UNION ALL" +
                                     "  SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                                     "        dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "       tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv," +
                                     "        tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay," +
                                     "        (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                                     "        ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                                     "        , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                                     "        , bn.diachi" +
                                     "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc, current.dmbenhnhan bn," +
                                     "    current.psdangky dk," +
                                     "    current.dmdoituong dt," +
                                     "    current.dmdonvi dv" +
                                     "  WHERE tc.mabn = bn.mabn" +
                                     "    AND tc.makb = dk.maba" +
                                     "    AND tc.mabn = dk.mabn" +
                                     "    AND tc.madt = dt.madt" +
                                     "    AND tc.madv = dv.madv" +
                                     "    AND tc.loai IN (" + arrLoai + ")" +
                                     "    AND btrim(tc.taikhoan,' ') = :taikhoan" +
                                     "    AND tc.ngayct >= :ngaybd" +
                                     "    AND tc.ngayct <= :ngaykt" +
                                     "    AND tc.thangkt = :thangkt" +
                                     "    AND tc.namkt = :namkt" +
                                     "    AND tc.xoa = 0" +
                                     "    AND tc.noitru = 1" +
                                     "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                                     "    AND dk.xoa = 0" +
                                     "    AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "    AND COALESCE(dk.maba,'') <> ''" +
                                     "  UNION ALL" +
                                     "  SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                                     "        dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                                     "       tc.madt, dt.tendt, dt.bhyt, tc.madv , dv.tendv," +
                                     "        tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay," +
                                     "        (CASE WHEN tc.loai = 'pttd' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                                     "        ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                                     "        , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                                     "        , bn.diachi" +
                                     "        , (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc, current.dmbenhnhan bn," +
                                     "    current.psdangky dk, current.dmdonvi dv," +
                                     "    current.dmdoituong dt" +
                                     "  WHERE tc.mabn = bn.mabn" +
                                     "    AND (tc.makb = dk.maba OR tc.makb = dk.makb )" +
                                     "   AND tc.mabn = dk.mabn" +
                                     "    AND tc.madt = dt.madt" +
                                     "    AND tc.loai IN (" + arrLoai + ")" +
                                     "    AND btrim(tc.taikhoan,' ') = :taikhoan" +
                                     "    AND tc.ngayct >= :ngaybd" +
                                     "    AND tc.ngayct <= :ngaykt" +
                                     "    AND tc.thangkt = :thangkt" +
                                     "    AND tc.namkt = :namkt" +
                                     "    AND tc.xoa = 0" +
                                     "    AND tc.noitru = 2" +
                                     "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                                     "    AND dk.xoa = 0" +
                                     "    AND COALESCE(dk.tiepnhan,'') = ''" +
                                     "    AND (tc.madv = dv.madv and dv.loaidv = 1)" +
                                     "  UNION ALL" +
                                     "  SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi," +
                                     "       tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv," +
                                     "       tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct::date AS ngayct, tc1.lydo, tc1.tenmay, tc1.thucthu" +
                                     "       , (tc1.quyen || '-' || tc1.khct) as quyenbl" +
                                     "       , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%'  END as ptthu" +
                                     "       , ct.diachibl" +
                                     "       , (CASE WHEN COALESCE(tc1.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                                     "  FROM current.thuchi tc1" +
                                     "  LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)" +
                                     "  LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt" +
                                     "  LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv" +
                                     "  WHERE tc1.loai IN (" + arrLoai + ")" +
                                     "    AND btrim(tc1.taikhoan,' ') = :taikhoan" +
                                     "    AND tc1.xoa = 0" +
                                     "    AND tc1.noitru = 0" +
                                     "    AND tc1.ngayct >= :ngaybd" +
                                     "    AND tc1.ngayct <= :ngaykt" +
                                     "    AND tc1.thangkt = :thangkt" +
                                     "    AND tc1.namkt = :namkt" +
                                     "    AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh)" +
                                     "   ORDER BY sobl, ptthu, madt, ngayct ";
                    break;
            }
            
            // The command runs on the shared connection; the statement text is fixed here, and all
            // variable values below are bound as parameters.
            cmd = new NpgsqlCommand(strSql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;

            // Binds loai0, loai1 and so on in the same order the placeholders were generated. A
            // value count that differs from the placeholder count would leave a name unbound.
            for (int i = 0; i < loaiValues.Length; i++)
            {
                cmd.Parameters.Add(new NpgsqlParameter("loai" + i, NpgsqlDbType.Varchar)).Value = loaiValues[i];
            }

            // Both bounds are bound as timestamps and compared inclusively with ngayct. An end
            // value at midnight therefore leaves out later rows from that last day.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Timestamp)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Timestamp)).Value = ngaykt;
            // The month and year are bound as varchar and compared as text, so a value such as "1"
            // does not equal "01".
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // The adapter's Fill opens the connection if it is closed and closes it again
            // afterwards.
            da.SelectCommand = cmd;
            try
            {
                // The result lands in a table named "thuchi", which callers look up by that name.
                da.Fill(ds, "thuchi");

                return ds;

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the "thuchi" table for a receipts-and-payments listing. Rows are limited to the
        /// period, the accounting month and year, an optional array of accounts, an optional array
        /// of types, and an inpatient selector. The query used comes from pNoiTru and from the
        /// exact text of pArrLoai. Either one part (strSql_1) is used alone, or a chungtu-based
        /// part is combined with it through UNION ALL.
        /// </summary>
        public DataSet RptBangKeThuChi(string pNamKT, string pThangKT, DateTime pNgayBD, DateTime pNgayKT, int pNoiTru, string pTaiKhoan, string pArrLoai)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            string noitru = "";

            // pNoiTru 0 keeps noitru 0 and 2, and 1 keeps noitru 1. Any other value adds no noitru
            // test to strSql_1.
            if (pNoiTru == 0)
            {
                noitru = " AND tc.noitru in (0,2) ";
            }
            else if (pNoiTru == 1)
            {
                noitru = " AND tc.noitru = 1 ";
            }
            else
            {
                noitru = "";
            }

            string taikhoan = "";

            // An empty string skips the account filter. A null value does not equal "" and so
            // takes the filter path.
            if (pTaiKhoan == "")
            {
                taikhoan = "";
            }
            else
            {
                // The filter uses ANY over an array parameter, so one placeholder covers any
                // number of accounts.
                taikhoan = " AND btrim(tc.taikhoan,' ') = ANY(:taikhoan) ";
            }

            string arrLoai = "";

            // Empty means every type; a non-empty list becomes an array match on tc.loai.
            if (pArrLoai == "")
            {
                arrLoai = "";
            }
            else
            {
                // In strSql_0, which already fixes tc.loai = 'pt', this filter keeps rows only
                // when 'pt' is among the listed types.
                arrLoai = " AND tc.loai = ANY(:loai) ";
            }

            string arrThangKT = "";
            string arrNamKT = "";
            // Parses the accounting year and month as integers to form the first day of that
            // month. Non-numeric text, or a month outside 1 to 12, throws here before any SQL
            // runs.
            DateTime dDate = new DateTime(Convert.ToInt32(pNamKT), Convert.ToInt32(pThangKT), 1);
            // The previous month is padded to two digits: month "3" gives "02", and month "1"
            // rolls back to "12" of the prior year.
            arrThangKT = "'" + pThangKT + "','" + dDate.AddMonths(-1).Month.ToString().PadLeft(2, '0');
            arrNamKT = "'" + pNamKT + "','" + dDate.AddMonths(-1).Year.ToString();

            string strSql = "";

            string strSql_0 = " ";

            // Receipt rows of type 'pt' with noitru = 0 are taken from chungtu records that are
            // undeleted and have loaixn 'xbl'. Name, age and address come from chungtu rather than
            // from the patient catalog, and the age unit 3 reads "Ng". tamung and chi are fixed at
            // 0, so all of the amount sits in thucthu. The column list matches strSql_1 position
            // by position, because UNION ALL pairs columns by position.
            strSql_0 = "  SELECT " +
                    "       tc.mabn, tc.makb, (ct.tenkhbl) AS hoten," +
                    "                (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi," +
                    "                tc.madt AS madt, dt1.tendt, dt1.bhyt, tc.madv, dv1.tendv, ct.diachibl as diachi," +
                    "                tc.soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo," +
                    "                0 AS tamung, " +
                    "                tc.thucthu," +
                    "                0 AS chi, " +
                    "                tc.tenmay, (tc.quyen || '-' || tc.khct) as quyenbl," +
                    "                CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu," +
                    "                (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                    "  FROM" +
                    "         current.thuchi tc" +
                    "  LEFT JOIN" +
                    "     current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.xoa = 0 AND ct.loaixn = 'xbl')" +
                    "  LEFT JOIN" +
                    "     current.dmdoituong dt1 ON tc.madt = dt1.madt" +
                    "  LEFT JOIN" +
                    "     current.dmdonvi dv1 ON tc.madv = dv1.madv" +
                    "  WHERE" +
                    "         tc.xoa = 0" +
                    "   " + taikhoan + "" +
                    "   AND" +
                    "         tc.noitru = 0" +
                    "    AND" +
                    "         tc.ngayct >= :ngaybd" +
                    "    AND" +
                    "         tc.ngayct <= :ngaykt" +
                    "    AND" +
                    "         tc.thangkt = :thangkt" +
                    "    AND" +
                    "         tc.namkt = :namkt" +
                    "    AND" +
                    "         (tc.mabn = ct.makh AND tc.makb = ct.makh)" +
                    "    AND" +
                    "         tc.loai = 'pt'   " +
                    "   " + arrLoai + " ";

            //tam ung, chi tien, tru tam ung
            string strSql_1 = "";

            // Sorts each transaction's amount into one of three columns by type. 'tu' goes to
            // tamung. 'ttu' and 'pt' go to thucthu as thucthuct. 'ttd' and 'pttd' go to thucthu as
            // thucthu. 'pc' and 'pct' go to chi. Other types leave all three NULL. The inner joins
            // drop rows without a matching patient, object or unit catalog entry. The amount test
            // uses thucthuct for 'ttu' and thucthu for every other type, so rows whose amount is
            // zero or below are excluded.
            strSql_1 = "  SELECT" +
                    "        tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten," +
                    "                tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi," +
                    "                tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, bn.diachi," +
                    "                tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo," +
                    "                (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung," +
                    "                (CASE WHEN tc.loai in ('ttu','pt') THEN tc.thucthuct" +
                    "                      WHEN tc.loai in ('ttd','pttd') THEN tc.thucthu" +
                    "                      END) AS thucthu," +
                    "                (CASE WHEN tc.loai in ('pc','pct') THEN tc.thucthu END) AS chi," +
                    "                tc.tenmay AS tenmay, (tc.quyen || '-' || tc.khct) as quyenbl," +
                    "                CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu," +
                    "                (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai" +
                    "  FROM" +
                    "        current.thuchi tc" +
                    "  INNER JOIN" +
                    "      current.dmbenhnhan bn ON bn.mabn = tc.mabn" +
                    "  INNER JOIN" +
                    "      current.dmdoituong dt ON dt.madt = tc.madt" +
                    "  INNER JOIN" +
                    "      current.dmdonvi dv ON dv.madv = tc.madv" +
                    "  WHERE" +
                    "        tc.xoa = 0" +
                    "    AND" +
                    "        tc.ngayct >= :ngaybd" +
                    "    AND" +
                    "        tc.ngayct <= :ngaykt" +
                    "    AND" +
                    "        tc.thangkt = :thangkt" +
                    "    AND" +
                    "        tc.namkt = :namkt" +
                    "    AND" +
                    "        (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                    "   " + taikhoan + "" +
                    "   " + noitru + "" +
                    "   " + arrLoai + " ";

            // This ordering is appended last, so it sorts the whole combined result when the union
            // is used.
            string strSql_3 = " ORDER BY sobl, tenmay, ngayct, soct ";

            // The inpatient selection uses strSql_1 alone and never includes the chungtu-based
            // 'pt' rows.
            if (pNoiTru == 1)
            {
                strSql = strSql_1 + strSql_3;
            }
            else
            {
                // The text is compared exactly after trimming. Only "'tu'" or "'pc','pct'" skip
                // strSql_0; "'pc', 'pct'" with a space still takes the union path. A null pArrLoai
                // throws here, on every path except pNoiTru 1.
                if (pArrLoai.Trim() == "'tu'" || pArrLoai.Trim() == "'pc','pct'")
                {
                    strSql = strSql_1 + strSql_3;
                }
                else
                {
                    // Advance, payment and other lists combine the chungtu receipts with the
                    // general rows in a single result ordered by strSql_3.
                    strSql = strSql_0 + " UNION ALL " + strSql_1 + strSql_3;
                }

            }



            // Parameters are added only when their placeholder is in the SQL text, so the list
            // always matches the chosen fragments.
            cmd = new NpgsqlCommand(strSql, conn);

            if (pTaiKhoan != "")
            {
                // Splits on the three-character separator ',' without trimming, so "a','b" gives a
                // and b. Surrounding quotes in the input stay on the first and last element. A
                // null pTaiKhoan gives an array holding one empty string.
                cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Array | NpgsqlDbType.Varchar)).Value = (pTaiKhoan ?? "").Split(new string[] { "','" }, StringSplitOptions.None);
            }
            if (pArrLoai != "")
            {
                // SplitLoai strips the spaces and single quotes, so "'pc', 'pct'" binds as the
                // array pc and pct.
                cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Array | NpgsqlDbType.Varchar)).Value = SplitLoai(pArrLoai);
            }
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Timestamp)).Value = pNgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Timestamp)).Value = pNgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = pNamKT;

            // The command goes through the adapter, which fills the "thuchi" table the same way as
            // RptThuChiTH.
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "thuchi");

                return ds;

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns a "quytamung" table with one row per transaction date and collector name. Each
        /// row totals advances, advance deductions, refunds, payouts and receipt amounts for the
        /// period and accounting month. The noitru filter is optional, and so is an exact match on
        /// one account.
        /// </summary>
        public DataSet RptQuyTamUng(string pNamKT, string pThangKT, DateTime pNgayBD, DateTime pNgayKT, int pNoiTru, string pTaiKhoan)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            string noitru = "";

            // pNoiTru 0 or 1 matches that noitru value exactly; any other value leaves noitru
            // unfiltered.
            if (pNoiTru == 0)
            {
                noitru = " and tc.noitru = 0 ";
            }
            else if (pNoiTru == 1)
            {
                noitru = " and tc.noitru = 1 ";
            }
            else
            {
                noitru = " ";
            }

            string taikhoan = "";
            // Unlike the other reports, this account test compares the stored value directly,
            // without btrim, so stored padding prevents a match.
            if (pTaiKhoan != "")
            {
                taikhoan = " and tc.taikhoan = :taikhoan";
            }
            else
            {
                taikhoan = "";
            }

            string strSql = "";

            // The inner query gives each row one amount per category. 'tu' goes to tamung, 'pc' to
            // hoanung and 'pct' to chitra. bienlai takes thucthuct for pt, ttu, ttd and pttd. For
            // pt and ttu, cantrutamung is thucthu minus thucthuct when thucthuct is between 0 and
            // thucthu: 500 and 200 give 300, and thucthuct 0 gives 500. Otherwise it is NULL.
            // tongtien is tamung + bienlai - hoanung - chitra and leaves cantrutamung out: 1000 +
            // 300 - 200 - 100 = 1000. Rows are grouped by the joined employee name, and the inner
            // join drops accounts with no dmnhanvien entry.
            strSql = 
                    " select " +
                    "		(a.ngayct::date) as ngayct, a.nhanvienthu," +
                    "                sum(coalesce(a.tamung,0)) as tongtamung, " +
                    "                sum(coalesce(a.cantrutamung,0)) as tongcantrutamung, " +
                    "                sum(coalesce(a.hoanung,0)) as tonghoanung," +
                    "                sum(coalesce(a.chitra,0)) as tongchitra," +
                    "                sum(coalesce(a.bienlai,0)) as tongbienlai," +
                    "                to_char(a.ngayct,'DD/MM/YYYY') as ngayctchuoi," +
                    "                (sum(coalesce(a.tamung,0)) + sum(coalesce(a.bienlai,0)) " +
                    "                - sum(coalesce(a.hoanung,0)) - sum(coalesce(a.chitra,0))" +
                    "                ) as tongtien " +
                    " from " +
                    " (	select " +
                    "		cast(tc.ngayct as date) as ngayct," +
                    "                case " +
                    "		when tc.loai = 'tu' then tc.thucthu end as tamung," +
                    "                case" +
                    "		when tc.loai in ('pt','ttu') and tc.thucthuct < tc.thucthu and tc.thucthuct > 0 then tc.thucthu - tc.thucthuct" +
                    "                        when tc.loai in ('pt','ttu') and tc.thucthuct = 0 then tc.thucthu - tc.thucthuct" +
                    "                        end as cantrutamung," +
                    "                case " +
                    "		when tc.loai in ('pc') then tc.thucthu end as hoanung," +
                    "                case " +
                    "	when tc.loai in ('pct') then tc.thucthu end as chitra," +
                    "                case " +
                    "		when tc.loai in ('pt','ttu','ttd','pttd') then tc.thucthuct end as bienlai," +
                    "                (nv.holot ||' '|| nv.ten) as nhanvienthu" +
                    "    from		current.thuchi tc" +
                    "    inner join	current.dmnhanvien nv on tc.taikhoan = nv.taikhoan" +
                    "    where		tc.xoa = 0" +
                    "        and     tc.ngayct >= :ngaybd" +
                    "        and     tc.ngayct <= :ngaykt" +
                    "        and     tc.thangkt = :thangkt" +
                    "        and     tc.namkt = :namkt" +
                    "       " + noitru + "" +
                    "       " + taikhoan + " " +
                    "   ) as a" +
                    "    group by a.ngayct, a.nhanvienthu" +
                    "    order by a.ngayct, a.nhanvienthu  ";
            

            // The SQL contains the :taikhoan placeholder only when an account was given, so the
            // parameter below is added under the same condition.
            cmd = new NpgsqlCommand(strSql, conn);

            if (pTaiKhoan != "")
            {
                // The ?? fallback cannot apply inside this branch, because a null value does not
                // equal "" and is bound as given.
                cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = pTaiKhoan ?? "";
            }
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Timestamp)).Value = pNgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Timestamp)).Value = pNgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = pNamKT;
            da.SelectCommand = cmd;
            try
            {
                // Totals are returned in a table named "quytamung", unlike the two listing
                // reports, which use "thuchi".
                da.Fill(ds, "quytamung");

                return ds;

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns a list such as "'pt', 'ttu'" into the plain values pt and ttu for parameter
        /// binding. Each piece is trimmed of whitespace first and then of single quotes, so spaces
        /// inside the quotes remain.
        /// </summary>
        private static string[] SplitLoai(string list)
        {
            // Null, empty or whitespace-only input returns an empty array rather than a single
            // empty value.
            if (string.IsNullOrWhiteSpace(list))
            {
                return new string[0];
            }
            // Empty segments are kept: "pt,,ttu" gives three values, the middle one being empty.
            return list.Split(',').Select(s => s.Trim().Trim('\'')).ToArray();
        }
    }
}
