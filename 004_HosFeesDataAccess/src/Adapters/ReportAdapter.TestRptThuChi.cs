/*
 * Builds PostgreSQL SELECT statements for several fee reports, binds their inputs as typed Npgsql
 * parameters, and fills a new DataSet or DataTable through an NpgsqlDataAdapter on the class's
 * conn connection. Each public method first replaces the shared ds or dt, da and cmd fields. The
 * object a caller gets back therefore belongs to that call, and the next call on the same instance
 * swaps the fields out again. Date ranges compare ngayct, ngaykcb or ngaydk cast to date, so both
 * ends are inclusive whole days. TestRptThuChi hands its comma-separated type list to
 * TachDanhSachLoai to get the string array bound to ANY(:arrloai). Database errors reach the
 * caller as NpgsqlException.
 */
using System;
using LibraryApp;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        #region ========== BẢNG KÊ DOANH THU ==========

        /// <summary>
        /// Lấy danh sách thu chi
        /// </summary>
        public DataSet TestRptThuChi(string taikhoan, int noitru, string arrLoai, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            // The DataSet built here is returned to the caller and not reused, although later
            // calls overwrite the ds and da fields that point to it.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            string strSQL = "";

            // With noitru 0, the age comes from the dk1 union below. Any other value joins
            // psdangky on maba and also requires a positive amount. Within each branch, an empty
            // account means all accounts.
            if (noitru == 0)
            {
                // A null taikhoan does not equal the "" label, so it falls to the default branch
                // with its account filter.
                switch (taikhoan)
                {
                    case "":
                        // dk1 gives an age per patient and visit from two sources. One is the
                        // registrations in the accounting month and year. The other is
                        // registrations of inpatients with toangoaitru = 1 whose ngaytoangoaitru
                        // lies in the range; their maba is exposed as makb, so either code can
                        // match tc.makb. UNION drops identical rows. The age gets a unit by
                        // dvttuoi: tuoi 5 with dvttuoi 2 gives '5 Th', dvttuoi 3 gives '5 ngay',
                        // and other units give '5 '. ptthu becomes text: 100 or 0 become NULL, and
                        // 79.6 becomes '80%'. ORDER BY names tc.ptthu, so rows still sort by the
                        // numeric rate.
                        strSQL = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk1.tuoi,       tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv,       tc.soct, tc.sobl, tc.loai, tc.ngayct, tc.lydo, tc.thucthu, tc.tenmay       ,(tc.quyen || '-' || tc.khct) AS quyenbl       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu  FROM current.thuchi tc  " +
                             " LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn  " +
                             " LEFT JOIN " +
                             "    (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
                             "           FROM current.psdangky dk " +
                             "           WHERE dk.xoa = 0 " +
                             "               AND COALESCE(dk.tiepnhan,'') = '' " +
                             "               AND dk.thangkt = :thangkt " +
                             "               AND dk.namkt = :namkt " +
                             "     UNION " +
                             "     SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
                             "           FROM current.psdangky dk " +
                             "           LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba " +
                             "           WHERE dk.xoa = 0 " +
                             "               AND COALESCE(dk.tiepnhan,'') = '' " +
                             "               AND nt.toangoaitru = 1 " +
                             "               AND nt.ngaytoangoaitru >= :ngaybd " +
                             "               AND nt.ngaytoangoaitru <= :ngaykt " +
                             "    ) dk1 ON (tc.makb = dk1.makb AND tc.mabn = dk1.mabn) " +
                             "    LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt" +
                             "    LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv" +
                             "  WHERE tc.loai = ANY(:arrloai) " +
                             "           AND tc.xoa = 0 " +
                             "           AND tc.noitru = :noitru " +
                             "           AND tc.ngayct::date >= :ngaybd " +
                             "           AND tc.ngayct::date <= :ngaykt " +
                             "           AND tc.thangkt = :thangkt " +
                             "           AND tc.namkt = :namkt " +
                             "   ORDER BY tc.ptthu, tc.madt, tc.ngayct, tc.sobl ";
                        break;
                    default:
                        // This query keeps the same joins and adds btrim(tc.taikhoan,' ') =
                        // :taikhoan. Stored spaces at either end are ignored, but the parameter is
                        // compared as given, so ' abc' matches no trimmed value. This branch
                        // returns raw tc.ptthu and no quyenbl column, so the column set for noitru
                        // 0 depends on whether an account was given.
                        strSQL = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk1.tuoi,       tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv,       tc.soct, tc.sobl, tc.loai, tc.ngayct, tc.lydo, tc.ptthu, tc.thucthu, tc.tenmay  FROM current.thuchi tc  " +
                             " LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn  " +
                             " LEFT JOIN " +
                             "    (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
                             "           FROM current.psdangky dk " +
                             "           WHERE dk.xoa = 0 " +
                             "               AND COALESCE(dk.tiepnhan,'') = '' " +
                             "               AND dk.thangkt = :thangkt " +
                             "               AND dk.namkt = :namkt " +
                             "     UNION " +
                             "     SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
                             "           FROM current.psdangky dk " +
                             "           LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba " +
                             "           WHERE dk.xoa = 0 " +
                             "               AND COALESCE(dk.tiepnhan,'') = '' " +
                             "               AND nt.toangoaitru = 1 " +
                             "               AND nt.ngaytoangoaitru >= :ngaybd " +
                             "               AND nt.ngaytoangoaitru <= :ngaykt " +
                             "    ) dk1 ON tc.makb = dk1.makb AND tc.mabn = dk1.mabn" +
                             "    LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt" +
                             "    LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv" +
                             "  WHERE tc.loai = ANY(:arrloai) " +
                             "           AND tc.xoa = 0 " +
                             "           AND btrim(tc.taikhoan,' ') = :taikhoan " +
                             "           AND tc.noitru = :noitru " +
                             "           AND tc.ngayct::date >= :ngaybd " +
                             "           AND tc.ngayct::date <= :ngaykt " +
                             "           AND tc.thangkt = :thangkt " +
                             "           AND tc.namkt = :namkt " +
                             "   ORDER BY tc.ptthu, tc.madt, tc.ngayct, tc.sobl ";
                        break;
                }
            }
            else
            {
                switch (taikhoan)
                {
                    case "":
                        // The age comes straight from psdangky joined on maba. The WHERE tests
                        // dk.xoa = 0, so a payment with no matching registration has NULL there
                        // and is dropped, and this LEFT JOIN acts as an inner one. For loai 'ttu',
                        // both the shown amount and the greater-than-zero test use thucthuct;
                        // other types use thucthu. Example: a 'ttu' row with thucthuct 0 and
                        // thucthu 500 is left out.
                        strSQL = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
                             "       dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                             "      tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
                             "       tc.soct, tc.sobl, tc.loai, tc.ngayct, tc.lydo, tc.ptthu, tc.tenmay, " +
                             "       (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                             "  FROM current.thuchi tc" +
                             "  LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn" +
                             "  LEFT JOIN current.psdangky dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn" +
                             "  LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt" +
                             "  LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv" +
                             "  WHERE tc.loai = ANY(:arrloai)" +
                             "           AND tc.xoa = 0 " +
                             "           AND tc.noitru = :noitru " +
                             "           AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END) " +
                             "          AND tc.ngayct::date >= :ngaybd" +
                             "           AND tc.ngayct::date <= :ngaykt" +
                             "           AND tc.thangkt = :thangkt" +
                             "           AND tc.namkt = :namkt" +
                             "           AND dk.xoa = 0" +
                             "           AND COALESCE(dk.tiepnhan,'') = ''" +
                             "   ORDER BY tc.ptthu, tc.madt, tc.ngayct, tc.sobl ";
                        break;
                    default:
                        // This is the previous query with the trimmed account filter added. It
                        // returns the same columns, so here the column set does not depend on the
                        // account.
                        strSQL = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
                             "       dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                             "      tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
                             "       tc.soct, tc.sobl, tc.loai, tc.ngayct, tc.lydo, tc.ptthu, tc.tenmay, " +
                             "       (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                             "  FROM current.thuchi tc" +
                             "  LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn" +
                             "  LEFT JOIN current.psdangky dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn " +
                             "  LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt" +
                             "  LEFT JOIN current.dmdonvi dv ON tc.madv = dv.madv" +
                             "  WHERE tc.loai = ANY(:arrloai) " +
                             "           AND tc.xoa = 0 " +
                             "           AND btrim(tc.taikhoan,' ') = :taikhoan " +
                             "           AND tc.noitru = :noitru " +
                             "           AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END) " +
                             "          AND tc.ngayct::date >= :ngaybd" +
                             "           AND tc.ngayct::date <= :ngaykt" +
                             "           AND tc.thangkt = :thangkt" +
                             "           AND tc.namkt = :namkt" +
                             "           AND dk.xoa = 0" +
                             "           AND COALESCE(dk.tiepnhan,'') = ''" +
                             "   ORDER BY tc.ptthu, tc.madt, tc.ngayct, tc.sobl ";
                        break;
                }
            }

            // All seven parameters are bound whichever query was chosen, and the empty-account
            // queries never reference :taikhoan.
            cmd = new NpgsqlCommand(strSQL, conn);
            // arrLoai becomes a varchar array. For "'ttu','pct'" the array holds ttu and pct, and
            // the query keeps rows whose loai is either one.
            cmd.Parameters.Add(new NpgsqlParameter("arrloai", NpgsqlDbType.Array | NpgsqlDbType.Varchar)).Value = TachDanhSachLoai(arrLoai);
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = noitru;
            // ngaybd and ngaykt are bound as Date, so any time of day in the arguments plays no
            // part in the range.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da.SelectCommand = cmd;
            try
            {
                // The rows go into a table named "thuchi" in the new DataSet, and callers look
                // them up by that name. Fill opens a closed connection for the call and closes it
                // again afterwards.
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Splits a comma list of type codes into separate strings. Each piece is trimmed. If a
        /// piece is wrapped in single quotes, one pair is removed and doubled quotes inside become
        /// single ones. Example: "'ttu', 'a''b', pct" gives ttu, a'b and pct. Commas inside quotes
        /// still split: "'a,b'" gives 'a and b' with their quotes kept, since neither piece is
        /// wrapped at both ends.
        /// </summary>
        private static string[] TachDanhSachLoai(string arrLoai)
        {
            // ?? turns null into "", and splitting "" returns one empty element, not an empty
            // array. For null or empty input, ANY(:arrloai) then matches only an empty loai.
            string[] items = (arrLoai ?? "").Split(',');
            string[] result = new string[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                string s = items[i].Trim();
                // The length check of at least 2 leaves a lone ' as it is, while '' becomes an
                // empty string.
                if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
                    s = s.Substring(1, s.Length - 2).Replace("''", "'");
                result[i] = s;
            }
            return result;
        }
        #endregion

        #region ========== BẢNG KÊ BỆNH NHÂN NỢ VIỆN PHÍ ==========
        /// <summary>
        /// Lấy danh sách bệnh nhân nợ viện phí ra viện
        /// </summary>
        public DataSet RptTronVienNoNoiTru(DateTime ngaybd, string thangkt, string namkt, double ptthanhtoan)
        {
            // Only ngaybd's day, month and year are used, and they are spliced into the SQL as
            // integers in four places. One discharge day is reported, and its time of day is
            // ignored.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            // Innermost, bn1 takes inpatient records with namvien 1 and maxt '08' discharged on
            // that day within thangkt and namkt, with congno balances defaulting to 0. thuoc
            // totals drug amounts per patient and record as the loaixn 'xbb' sum minus the 'nkt'
            // and 'ttt' sums. These are split into thuocbh (dt.bhyt 1 with item bhyt 1), thuocte
            // (dt.bhyt 2) and thuoctp (either flag 0); an item missing a dmkho bhyt counts as 1.
            // cls splits service charges the same way. cc1 supplies ptthu from the third character
            // of mathe. Zero money columns are returned as NULL.
            string strSQL = "  SELECT maba, mabn, hoten, diachi, madv, tendv, ptthu, tuyen, " +
                             "	NULLIF(nodk,0) AS nodk, NULLIF(tamung,0) AS tamung, NULLIF(thu,0) AS thu," +
                             "   NULLIF(miengiam,0) AS miengiam, NULLIF(chi,0) AS chi, NULLIF(psno,0) AS psno," +
                             "   NULLIF(condu,0) AS condu, NULLIF(conno,0) AS conno, mathe FROM " +
                             " (SELECT maba, mabn, hoten, diachi, madv, tendv,	nodk, tamung, thu, miengiam, chi,   mathe, tuyen, ptthu, tongcp, psno, " +
                             "	CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END AS conno,    " +
                             " CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END AS condu " +
                             "FROM 	(SELECT maba, mabn, hoten, diachi, madv, tendv, " +
                             "		nodk, tamung, thu, miengiam, chi,     " +
                             "	mathe, tuyen, ptthu, (thuoctp + thuocbh + thuocte + lstp + lsbh + lste) AS tongcp, " +
                             "		CASE " +
                             "	    	WHEN tuyen = 0 AND thuocbh + lsbh >= tienthu THEN thuoctp + lstp + round((thuocbh + lsbh)*(ptthu/100),0)         	WHEN tuyen = 0 AND thuocbh + lsbh < tienthu THEN thuoctp + lstp         " +
                             "	WHEN tuyen = 1 THEN thuoctp + lstp + round((thuocbh +thuocte + lsbh + lste)* :ptthanhtoan /100,0)     		" +
                             "ELSE thuoctp + lstp     	END AS psno " +
                             "	FROM  		" +
                             " (SELECT bn1.mabn, bn1.maba, bn1.hoten, bn1.diachi,		bn1.nodk, bn1.tamung, bn1.thu, bn1.chi, bn1.miengiam,     		bn1.madv, bn1.tendv, bn1.mathe, bn1.tuyen, bn1.tienthu, " +
                             " COALESCE(cc1.ptthu,0) AS ptthu,		COALESCE(thuoc.thuocbh,0) As thuocbh, COALESCE(thuoc.thuocte, 0) As thuocte, COALESCE(thuoc.thuoctp,0) As thuoctp,     		COALESCE(cls.lstp,0) AS lstp, COALESCE(cls.lsbh,0) AS lsbh, COALESCE(cls.lste,0) As lste 		FROM 			(SELECT nt.mabn, nt.maba, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, 				COALESCE(cn.nodk,0) AS nodk, COALESCE(cn.tamung,0) AS tamung,     			COALESCE(cn.thu,0) AS thu, COALESCE(cn.chi,0) AS chi, COALESCE(cn.miengiam,0) AS miengiam, 				dvi.madv, dvi.tendv, dk.mathe, dk.tuyen, dk.tienthu 			FROM current.bnnoitru nt 			LEFT JOIN 				(SELECT nt.maba, nt.madv, dv.tendv 	 			FROM current.bnnoitru nt, current.dmdonvi dv 	 			WHERE nt.madv = dv.madv ) dvi ON nt.maba = dvi.maba 			LEFT JOIN current.congno cn ON nt.maba = cn.maba 			LEFT JOIN current.dmbenhnhan bn ON nt.mabn = bn.mabn  			LEFT JOIN current.psdangky dk ON nt.mabn = dk.mabn AND nt.maba = dk.maba 			WHERE nt.namvien = 1 				AND nt.maxt = '08'" +
                             "                   AND date_part('day',nt.ngayrv) = " + ngaybd.Day.ToString() +
                             "              AND date_part('month',nt.ngayrv) = " + ngaybd.Month.ToString() +
                             "              AND date_part('year',nt.ngayrv) = " + ngaybd.Year.ToString() +
                             "				AND nt.thangrv = :thangkt " +
                             " 				AND nt.namrv = :namkt ) bn1 " +
                             " 		LEFT JOIN " +
                             " 			(SELECT hd.mabn, hd.makh AS maba, " +
                             " 				COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND hh1.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) " +
                             " - COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND hh1.bhyt = 1 AND loaixn in ('nkt','ttt') THEN hd.thanhtien END),0) as thuocbh,    " +
                             " 			COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND hh1.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND hh1.bhyt = 1 AND loaixn in ('nkt','ttt') THEN hd.thanhtien END),0) as thuocte, " +
                             " 				COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR hh1.bhyt = 0) AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR hh1.bhyt = 0) AND loaixn in ('nkt','ttt') THEN hd.thanhtien END),0)as thuoctp            FROM current.pshdxn hd            LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt            LEFT JOIN            (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.kho, COALESCE(kho.bhyt,1) AS bhyt, loaikho.diengiai                FROM current.dmthuoc hh                LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh                LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho                LEFT JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho                WHERE khocp.khoaduoc = 1 and khocp.loai = 1 ) hh1 ON hd.mahh = hh1.mahh " +
                             " 			WHERE hd.makh IN " +
                             " 				(SELECT nt.maba " +
                             " 	 			FROM current.bnnoitru nt " +
                             " 	 			WHERE nt.namvien = 1     " +
                             " 	 			AND nt.maxt = '08'" +
                             "                   AND date_part('day',nt.ngayrv) = " + ngaybd.Day.ToString() +
                             "                   AND date_part('month',nt.ngayrv) = " + ngaybd.Month.ToString() +
                             "                   AND date_part('year',nt.ngayrv) = " + ngaybd.Year.ToString() +
                             "				AND nt.thangrv = :thangkt " +
                             " 				AND nt.namrv = :namkt) " +
                             " 				AND hd.madt = dt.madt " +
                             " 				AND hd.noitru = 1 " +
                             " 				AND hd.xoa = 0 " +
                             " 				AND COALESCE(hd.kyhieu,'') <> 'TMO' " +
                             " 			GROUP BY hd.mabn, maba) thuoc ON bn1.mabn = thuoc.mabn AND bn1.maba = thuoc.maba " +
                             " 		LEFT JOIN " +
                             " 			(SELECT ls.mabn, ls.maba, " +
                             " 				COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR dmls.bhyt = 0) THEN ls.thanhtien ELSE ls.soluong*ls.chenhlech END),0) as lstp, " +
                             " 				COALESCE(SUM(CASE WHEN (dt.bhyt = 1 AND dmls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as lsbh, " +
                             " 				COALESCE(SUM(CASE WHEN (dt.bhyt = 2 AND dmls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as lste " +
                             " 			FROM current.chidinhcls ls, current.dmdoituong dt, " +
                             " 				current.dmcls dmls, current.dmkhocls kho " +
                             " 			WHERE ls.maba IN " +
                             " 				(SELECT nt.maba " +
                             " 	 			FROM current.bnnoitru nt " +
                             " 	 			WHERE nt.namvien = 1      " +
                             " 	 			AND nt.maxt = '08'" +
                             "                   AND date_part('day',nt.ngayrv) = " + ngaybd.Day.ToString() +
                             "                   AND date_part('month',nt.ngayrv) = " + ngaybd.Month.ToString() +
                             "                   AND date_part('year',nt.ngayrv) = " + ngaybd.Year.ToString() +
                             "				AND nt.thangrv = :thangkt " +
                             " 				AND nt.namrv = :namkt ) " +
                             " 					AND ls.madt = dt.madt " +
                             " 					AND ls.macls = dmls.macls    " +
                             " 				AND dmls.kho = kho.kho     " +
                             " 				AND ls.noitru = 1     " +
                             " 				AND ls.xoa = 0 " +
                             " 			GROUP BY ls.mabn, ls.maba) cls ON bn1.mabn = cls.mabn AND bn1.maba = cls.maba " +
                             " 		LEFT JOIN  " +
                             " 			( SELECT DISTINCT cc.maql, cc.ptthu       " +
                             " 		FROM current.dmchucai cc       " +
                             " 		WHERE cc.moi = 1       " +
                             " 		) cc1 ON substr(bn1.mathe,3,1) = cc1.maql " +
                             " 		) bn2 " +
                             " 	WHERE (tamung + thu + chi + thuoctp + thuocbh + thuocte + lstp + lsbh + lste)> 0 ) bn3 " +
                             " WHERE (tamung + thu + chi + psno) > 0 ) bn4 " +
                             " WHERE (conno) > 0 " +
                             "    AND maba NOT IN" +
                             "       (SELECT bnn.makb FROM current.benhnhanno bnn " +
                             "        WHERE date_part('day',ngaydk) = '" + ngaybd.Day.ToString() + "'" +
                             "  AND date_part('month',ngaydk) = '" + ngaybd.Month.ToString() + "'" +
                             "  AND date_part('year',ngaydk) = '" + ngaybd.Year.ToString() + "'" +
                             "      )";

            // psno is the self-paid part thuoctp + lstp plus a share of the insured part. With
            // tuyen 0, round((thuocbh + lsbh) * ptthu / 100) is added only when thuocbh + lsbh
            // reaches tienthu. With tuyen 1, :ptthanhtoan percent of thuocbh + thuocte + lsbh +
            // lste is added. Any other tuyen adds nothing.
            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // Example with tuyen 1: thuoctp 100000, lstp 50000, thuocbh 200000, lsbh 100000,
            // thuocte and lste 0, and ptthanhtoan 20 give psno 150000 + round(300000 * 20 / 100) =
            // 210000.
            cmd.Parameters.Add(new NpgsqlParameter("ptthanhtoan", NpgsqlDbType.Numeric)).Value = ptthanhtoan;
            da.SelectCommand = cmd;
            try
            {
                // Owed is nodk + psno and paid is tamung + thu + miengiam - chi. conno is owed
                // minus paid when that is positive, and condu is the reverse. With nodk 0, psno
                // 210000, tamung 100000, thu 50000 and the rest 0, conno is 60000. Only rows with
                // conno above 0 are kept, and only if their maba is not a benhnhanno makb
                // registered that same day.
                da.Fill(ds, "rpttronvien");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }
        #endregion

        #region ========== GHI NỢ VÀ XÓA NỢ ==========
        /// <summary>
        /// Lấy danh sách nhân viên ghi nợ
        /// </summary>
        public DataTable GetNhanVienGhiNo(string thangkt, string namkt)
        {
            // Returns one row per distinct lower-cased, trimmed recording account among benhnhanno
            // rows with xoa = 0 in the period, with the staff name. The name join trims but does
            // not lower-case. So if dmnhanvien holds 'abc', stored accounts 'Abc' and 'abc' give
            // two rows for 'abc', one with a NULL name. Accounts with no staff row get a NULL
            // hoten.
            dt = new DataTable();

            string strSQL = " SELECT DISTINCT LOWER(btrim(bnn.taikhoanghi,' ')) as taikhoan, (nv.holot || ' ' || nv.ten) AS hoten " +
                            " FROM current.benhnhanno bnn " +
                            " LEFT JOIN current.dmnhanvien nv ON btrim(bnn.taikhoanghi,' ')= nv.taikhoan" +
                            " WHERE  bnn.xoa = 0 " +
                            "        AND  bnn.thangkt = :thangkt " +
                            "        AND bnn.namkt = :namkt ";

            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Lấy danh sách nhân viên xóa nợ
        /// </summary>
        public DataTable GetNhanVienXoaNo(string thangkt, string namkt)
        {
            // Mirrors GetNhanVienGhiNo for cleared debts: rows with xoa = 1 and the clearing
            // account taikhoanxoa, trimmed and lower-cased the same way.
            dt = new DataTable();

            string strSQL = " SELECT DISTINCT LOWER(btrim(bnn.taikhoanxoa,' ')) as taikhoan, (nv.holot || ' ' || nv.ten) AS hoten " +
                            " FROM current.benhnhanno bnn " +
                            " LEFT JOIN current.dmnhanvien nv ON btrim(bnn.taikhoanxoa,' ')= nv.taikhoan" +
                            " WHERE  bnn.xoa = 1 " +
                            "        AND  bnn.thangkt = :thangkt " +
                            "        AND bnn.namkt = :namkt ";

            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        #endregion

        #region -- Báo cáo công khám --
        /// <summary>
        /// This totals examination fees (dm.kho = 'KB') by service code. A pDaThuTienCK of 0 limits
        /// it to charges already paid (dathu = 1), and any other value counts paid and unpaid
        /// alike. A charge counts only when both its ngaykcb and its registration's ngaydk fall
        /// inside the inclusive range. The amount is thanhtien for dichvu 0 and soluong times
        /// chenhlech otherwise. For example, 3 visits at chenhlech 20000 add 60000.
        /// </summary>
        public DataTable RptChiTietCongKham(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int pDaThuTienCK)
        {
            // The payment filter stays empty unless pDaThuTienCK is 0, so by default nothing is
            // spliced in.
            string strSQL = "";
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            if (pDaThuTienCK == 0)
            {
                strSQL = " AND ls.dathu  = 1 ";
            }

            // Charges are joined in WHERE with their catalog entry and with the registration of
            // the same patient and visit. GROUP BY names the output aliases mack and tenck, which
            // PostgreSQL resolves to ls.macls and dm.tencls. soluot is the summed soluong, so one
            // charge with soluong 2 counts as two visits.
            string strlsql = " SELECT DISTINCT ls.macls as mack, dm.tencls as tenck  , SUM (ls.soluong) as soluot, SUM (CASE WHEN ls.dichvu = 0 THEN ls.thanhtien ELSE ls.soluong*ls.chenhlech END) as thanhtien " +
                             " FROM current.chidinhcls ls, current.dmcls dm, current.psdangky dk " +
                             " WHERE ls.macls = dm.macls " +
                             "   AND dm.kho = 'KB' " +
                             "   AND (dk.mabn = ls.mabn AND dk.makb = ls.makb " +
                             "       AND dk.ngaydk::date >= :ngaybd AND dk.ngaydk::date <= :ngaykt) " +
                             "   AND ls.xoa = 0 " + strSQL + "  AND ls.ngaykcb::date >= :ngaybd " +
                             "   AND ls.ngaykcb::date <= :ngaykt " +
                             "   AND ls.thangkt = :thangkt " +
                             "   AND ls.namkt = :namkt " +
                             " GROUP BY mack,tenck " +
                             " ORDER BY mack ";

            // All four parameters are used, and ngaybd and ngaykt each appear twice: once for the
            // registration date and once for the charge date.
            cmd = new NpgsqlCommand(strlsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Lists payouts: thuchi rows of type 'pct' with noitru 2 and a positive amount in the
        /// range and period, into a table named "chitra". madv and tendv come back as empty
        /// strings. quyenbl and ptthu are formatted as in TestRptThuChi's empty-account query for
        /// noitru 0.
        /// </summary>
        public DataSet RptBangKeChiTra(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            // The registration is matched on either maba or makb with the same mabn. WHERE keeps
            // only registrations with xoa 0 and no tiepnhan, and a payment matching several of
            // them appears once per registration. Rows without a patient, registration or
            // dmdoituong entry are dropped, since these are inner joins. ORDER BY ptthu uses the
            // text output column, so '50%' sorts before '80%', with NULLs last.
            string strSQL = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, " +
                             "       dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi," +
                             "      tc.madt, dt.tendt, dt.bhyt, '' as madv , '' as tendv, " +
                             "       tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, " +
                             "       (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct ELSE tc.thucthu END) AS thucthu" +
                             "       ,(tc.quyen || '-' || tc.khct) as quyenbl" +
                             "       , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu" +
                             "  FROM current.thuchi tc, current.dmbenhnhan bn, " +
                             "    current.psdangky dk, " +
                             "    current.dmdoituong dt" +
                             "  WHERE tc.mabn = bn.mabn" +
                             "    AND (tc.makb = dk.maba OR tc.makb = dk.makb ) " +
                             "  AND tc.mabn = dk.mabn " +
                             "    AND tc.madt = dt.madt" +
                             "    AND tc.loai = 'pct'" +
                             "    AND tc.ngayct::date >= :ngaybd" +
                             "    AND tc.ngayct::date <= :ngaykt" +
                             "    AND tc.thangkt = :thangkt" +
                             "    AND tc.namkt = :namkt" +
                             "    AND tc.xoa = 0" +
                             "    AND tc.noitru = 2" +
                             "    AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)" +
                             "    AND dk.xoa = 0" +
                             "    AND COALESCE(dk.tiepnhan,'') = ''" +
                             "   ORDER BY sobl, ptthu, madt, ngayct ";

            // Both range parameters are bound as Date, so the range covers whole days whatever
            // time the DateTime values carry.
            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "chitra");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }
        #endregion
    }
}
