/*
 * Builds and runs a fee report query that lists, for each receipt, every service order line and
 * every drug or supply line billed on it, then reconciles the receipt-number columns of the
 * fetched rows. GetCPhiBN first calls CapNhatBKTongHopDV_HDThuDichVu and, for one mabvbh setting
 * and period, CapNhatUngBuouThang12. Depending on the IsFasle check of UseTimeBCByLogin, it then
 * either runs one query per entry of rptCondition.htThangKT or a single query whose time window
 * comes from CreateSQLTimeBC. Each query joins a chidinhcls SELECT and a pshdxn SELECT with UNION
 * ALL, and all rows are filled into the shared field dt, which is returned; rptFees, sql, cmd and
 * da are other instance fields overwritten on each call. SplitListValues and ParseIntList turn the
 * comma-separated filter strings into the array parameters used by the ANY(...) conditions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OTH.Entity;
using System.Data;
using Npgsql;
using LibraryApp;
using OTH;
using OTH.Common;
using OTH.XForms;
using OTH.XForms.HosFees;
using Ctrl;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Reads every setting from the passed entity's rptCondition, TongHopDV, BienLai and
        /// htThamSo, builds the SQL text piece by piece, binds parameters, fills dt through the
        /// shared adapter and returns that same table.
        /// </summary>
        public DataTable GetCPhiBN(IEntity entity)
        {
            // A direct cast, so any IEntity that is not a HosFees.DataAccessV2.RptFees throws
            // InvalidCastException here, before any SQL is built; the result is stored in the
            // rptFees field and passed to the helper calls and to GetSQLVPNhathuoc.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            // A fresh table on each call, so rows from an earlier call never carry over; within
            // the per-period loop, by contrast, every Fill appends to this one table.
            dt = new DataTable();

            // Called on every run, before any report SQL is built or executed.
            CapNhatBKTongHopDV_HDThuDichVu(rptFees);

            #region CapNhatUngBuouThang12

            // Taken only when the mabvbh setting is exactly "92086" and the report ends in month
            // "12" of year "2013"; a null setting becomes "" through ?. and ??, so the test is
            // simply false instead of throwing.
            if ((rptFees.htThamSo["mabvbh"]?.ToString() ?? "") == "92086" && rptFees.rptCondition.ThangKT == "12" && rptFees.rptCondition.NamKT == "2013")
            {
                CapNhatUngBuouThang12(rptFees);
            }
            #endregion
            // sVPSQL ends up holding the chidinhcls (service order) SELECT and sClsSQL the pshdxn
            // (drug and supply) SELECT; they are joined with UNION ALL only after both are
            // complete.
            string sClsSQL = "";
            string sVPSQL = "";

            // When this check succeeds, one query runs per entry of htThangKT; otherwise a single
            // query is bounded by CreateSQLTimeBC. The two branches build nearly identical SQL, so
            // a change to one usually needs the same change in the other.
            if (ClsExtensionMethods.IsFasle(rptFees.rptCondition.UseTimeBCByLogin) == true)
            {
                // Each entry gives one month/year pair: the text before the first '_' of the key
                // is the month and the value, as text, is the year, so a key "07_1" filters
                // thangkt = '07'.
                foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                {
                    #region CLS
                    // Reset per period so each iteration's SQL starts from an empty string.
                    sVPSQL = "";
                    sVPSQL += $" SELECT      tc.mabn, tc.makb, cd.macls,";
                    sVPSQL += $"             ls.tencls, ls.dvt, ls.kho, khocls.diengiai AS diengiai, ";
                    sVPSQL += $"             ls.maloai, loaicls.tenloai AS tenloaicls, loaipt.tenloai as tenloaipt, ";
                    sVPSQL += $"             cd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                    // A service line reports bhyt 0 when manv is a stored empty string and the
                    // catalogue kho is not 'KB'; otherwise cd.bhyt with NULL read as 1. COALESCE
                    // to 'aaa' keeps a NULL manv from counting as empty here.
                    sVPSQL += $"             CASE WHEN COALESCE(cd.manv,'aaa') = '' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
                    sVPSQL += $"             COALESCE(cd.ktcao,0) as ktcao, ";
                    // Raw object group when the bctonghop setting is not "1" or the form is
                    // FrmChiTietBN. The else-if is the exact remaining case, so one of the two
                    // always runs and the dtbhyt column is never missing from the union.
                    if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1" || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                    {
                        sVPSQL += $"         dt.bhyt AS dtbhyt, ";
                    }
                    else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                    {
                        // Summary regrouping: insured-group lines whose own bhyt is 0, loaixn
                        // 'ttd' lines, and lines with empty manv outside kho 'KB' report group 0.
                        // Here COALESCE(manv,'') counts a NULL manv as empty, unlike the bhyt
                        // column above.
                        sVPSQL += $"         CASE WHEN ((dt.bhyt IN (1,2) AND cd.bhyt = 0) OR cd.loaixn = 'ttd' OR (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB')) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                    }
                    // chenhlech is clamped to 0 when negative, otherwise multiplied by quantity:
                    // soluong 2 with chenhlech 15000 gives 30000, chenhlech -500 gives 0. The
                    // toacon rule in WHERE still tests the raw cd.chenhlech.
                    sVPSQL += $"             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
                    // Net amount after thanhtienmg, each NULL read as 0: 100000 and 20000 give
                    // 80000, and a NULL thanhtien with 20000 gives -20000.
                    sVPSQL += $"             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
                    // thanhtienBH is quantity times insurance price, 3 × 12000 = 36000; a NULL
                    // factor makes it NULL.
                    sVPSQL += $"             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
                    sVPSQL += $"             COALESCE(cd.dichvu,0) AS dichvu, COALESCE(cd.soctvp,'') AS soctvp,";
                    sVPSQL += $"             COALESCE(cd.soctvphd,'') AS soctvphd, COALESCE(cd.soctvpcl,'') AS soctvpcl, ";
                    // Inpatient test used throughout: tc.noitru = 1 or a makb starting with 'N'
                    // reads the bnnoitru row (nt), any other receipt the psdangky row (dk). Both
                    // are LEFT JOINs, so the value is NULL when the chosen row is absent.
                    sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                    sVPSQL += $"                                                                              ELSE dk.tuyen ";
                    sVPSQL += $"                  END AS tuyen,";
                    // For inpatients, toacon 2 lines take tienthu_ktc from the ttcon row joined on
                    // the receipt's patient and makb with loaitt 1; other inpatient lines use nt.
                    sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN cd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                    sVPSQL += $"                                                                              ELSE dk.tienthu_ktc ";
                    sVPSQL += $"                  END AS tienthu_ktc,";
                    sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                    sVPSQL += $"                                                                              ELSE dk.macc ";
                    sVPSQL += $"                  END AS macc,";
                    sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                    sVPSQL += $"                                                                              ELSE dk.ptthu ";
                    sVPSQL += $"                  END AS ptthu_ktc,";
                    // toacon 2 lines read the receipt's _bh2 transport amount; every other toacon
                    // reads psvanchuyen.
                    sVPSQL += $"             CASE WHEN cd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                    sVPSQL += $"             tc.tachhd, ";
                    // ptdathu comes from the grouped subquery below, one row per patient and
                    // visit, so the LEFT JOIN never multiplies rows; a visit with no qualifying
                    // receipt reports 0.
                    sVPSQL += $"             CASE WHEN cd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                    // khogroup is empty in this part and 'Thuốc + VTYT' in the drug part, which
                    // tells the two sources apart in the result.
                    sVPSQL += $"             '' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                    sVPSQL += $"             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                    sVPSQL += $"             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                    sVPSQL += $"             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                    sVPSQL += $"             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                    sVPSQL += $"             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                    // Age text: dvttuoi 3 appends ' Ng', 2 appends ' Th', anything else leaves the
                    // bare number, so tuoi 5 with dvttuoi 2 gives '5 Th'; a NULL tuoi gives NULL
                    // in every case.
                    sVPSQL += $"             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                    sVPSQL += $"                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                    sVPSQL += $"                  ELSE tc.tuoi::text END AS tuoi,  ";
                    // gioitinh 1 gives 'Nam'; any other value, NULL included, gives 'Nữ'.
                    sVPSQL += $"             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, cd.mathe, dt2.tendt AS tendt2,  ";
                    // 'HOADON' when the receipt number equals the line's soctvphd, as it does for
                    // rows joined through the soctvphd condition, else 'BIENLAI'; the clean-up
                    // pass after Fill tests this value.
                    sVPSQL += $"             CASE WHEN (tc.soct = cd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                    sVPSQL += $"             CASE WHEN cd.toacon = 2 THEN COALESCE(tc.mienchitra_bh2,0) ELSE COALESCE(tc.mienchitra,0) END AS mienchitra, ";
                    // These constant columns stand in for drug-only values. UNION ALL matches
                    // columns by position, so any column added to one SELECT needs one at the same
                    // place, with a compatible type, in the other.
                    sVPSQL += $"             0 AS stent, 0 AS benhnhanTuyen, 0 AS giabhyt, 0 AS stent_soluong, 0 AS giaban, 0 AS t_trantt, ";
                    // 1 for a line counted as insured (bhyt NULL read as 1) in object group 1 or 2
                    // whose order date is on or after ngaymienct of either the inpatient or the
                    // outpatient record. Fixed-width year-month-day text sorts in calendar order,
                    // so the string compare works; with both ngaymienct NULL the test is not true
                    // and the value is 0.
                    sVPSQL += $"             CASE WHEN COALESCE(cd.bhyt,1)=1 AND dt.bhyt IN (1,2) AND (TO_CHAR(cd.ngaykcb,'YYYYMMDD') >= TO_CHAR(nt.ngaymienct,'YYYYMMDD') OR TO_CHAR(cd.ngaykcb,'YYYYMMDD') >= TO_CHAR(dk.ngaymienct,'YYYYMMDD'))  ";
                    sVPSQL += $"                  THEN 1 ELSE 0 END AS cphi_mienct, ";
                    sVPSQL += $"             '' AS stent_mahh, ";
                    sVPSQL += $"             '' AS dmthuoc_kho, '' AS dmthuoc_khoql, '' AS dmthuoc_manhom, ";
                    sVPSQL += $"             '' AS chuan_sql ";
                    sVPSQL += $" FROM        current.thuchi AS tc ";
                    // Only non-deleted order lines of the receipt's patient join; inpatient
                    // receipts match cd.maba, all others cd.makb.
                    sVPSQL += $" INNER JOIN  current.chidinhcls AS cd    ON cd.xoa = 0 ";
                    sVPSQL += $"     AND     cd.mabn = tc.mabn ";
                    sVPSQL += $"     AND     CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N') THEN cd.maba = tc.makb ";
                    sVPSQL += $"                                                                                ELSE cd.makb = tc.makb ";
                    sVPSQL += $"                  END";
                    // A line belongs to a receipt through its soctvp with a loaixn equal to the
                    // receipt's loai, or, when the receipt's tachhd does not start with '0',
                    // through soctvphd. One line can thus appear under two receipts; the pass
                    // after Fill removes or blanks such pairs.
                    sVPSQL += $"     AND     (   (cd.soctvp = tc.soct AND cd.loaixn = tc.loai) ";
                    sVPSQL += $"             OR  (    substring(tc.tachhd from 1 for 1) <> '0' ";
                    sVPSQL += $"                      AND ";
                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                    {
                        sVPSQL += $"                  cd.soctvphd = tc.soct ";
                    }
                    else
                    {
                        sVPSQL += $"                  cd.soctvphd = tc.soct ";
                    }
                    sVPSQL += $"                 )";
                    sVPSQL += $"             )";
                    sVPSQL += $"     AND     cd.noitru = tc.noitru ";

                    // Optional filters enter the SQL only for non-empty values, while their
                    // parameters are bound unconditionally once the text is complete.
                    if (rptFees.TongHopDV.MaCLS != "")
                    {
                        sVPSQL += $" AND     cd.macls = :macls ";
                    }
                    if (rptFees.TongHopDV.MaPhong != "")
                    {
                        sVPSQL += $" AND     cd.maphong = :maphong ";
                    }
                    // Objects with bhyt 3 never reach this report, whatever DtBHYT holds.
                    sVPSQL += $" INNER JOIN  current.dmdoituong AS dt    ON dt.madt = cd.madt AND dt.bhyt <> 3 ";
                    if (rptFees.TongHopDV.DtBHYT != "")
                    {
                        // With the summary setting and a group filter of exactly "(0)", the filter
                        // also admits every row the dtbhyt CASE above shows as group 0: uninsured
                        // lines, ttd lines and empty-manv non-KB lines (dmcls is joined only
                        // below, hence the subquery). A plain dt.bhyt=0 filter would drop them.
                        // Any other filter value goes through the integer list.
                        if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1" && rptFees.TongHopDV.DtBHYT == "(0)")
                        {
                            sVPSQL += $" AND     (dt.bhyt IN (0) OR (dt.bhyt IN (1,2) AND cd.bhyt = 0) OR cd.loaixn = 'ttd' OR (COALESCE(cd.manv,'') = '' AND cd.macls IN (SELECT macls FROM current.dmcls WHERE kho <> 'KB'))) ";
                        }
                        else
                        {
                            // dtbhytlist is the integer array ParseIntList builds from DtBHYT, so
                            // "(1,2)" keeps object groups 1 and 2.
                            sVPSQL += $" AND     dt.bhyt = ANY(:dtbhytlist) ";
                        }
                    }
                    // INNER JOINs: a service line whose macls, kho or maloai has no catalogue row
                    // is left out of the report.
                    sVPSQL += $" INNER JOIN  current.dmcls AS ls         ON ls.macls = cd.macls ";
                    sVPSQL += $" INNER JOIN  current.dmkhocls AS khocls  ON khocls.kho = ls.kho ";
                    sVPSQL += $" INNER JOIN  current.dmloaicls AS loaicls    ON loaicls.maloai = ls.maloai ";
                    if (rptFees.TongHopDV.MaLoaiCLS != "")
                    {
                        // MaLoaiCLS is a comma list; SplitListValues strips spaces and single
                        // quotes, so "'A', 'B'" keeps maloai A or B.
                        sVPSQL += $" AND     (loaicls.maloai) = ANY(:maloaiclslist) ";
                    }
                    // Only units with loaidv 1 join; a non-empty MaDV narrows them further to the
                    // codes in madvlist.
                    if (rptFees.TongHopDV.MaDV == "")
                    {
                        sVPSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 ";
                    }
                    else
                    {
                        sVPSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 AND cd.madv = ANY(:madvlist) ";
                    }
                    sVPSQL += $" LEFT JOIN   current.dmloaipt AS loaipt  ON loaipt.maloai = ls.maloaipt ";
                    // Visit data comes from psdangky and bnnoitru by LEFT JOIN, so a receipt keeps
                    // its rows without either record; the CASE columns above pick between them.
                    sVPSQL += $" LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                    sVPSQL += $" LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                    sVPSQL += $" LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                    // Patient is an INNER JOIN here but a LEFT JOIN in the drug part, so a receipt
                    // without a dmbenhnhan row loses its service lines but keeps its drug lines.
                    sVPSQL += $" INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                    // congno follows the same maba-versus-makb rule; more than one matching
                    // non-deleted congno row would repeat each order line.
                    sVPSQL += $" LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                    sVPSQL += $"                                                                            substring(tc.makb from 1 for 1) = 'N'";
                    sVPSQL += $"                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                    sVPSQL += $"                                                                  END";
                    sVPSQL += $"                                         AND cn.xoa = 0 ";
                    sVPSQL += $" LEFT JOIN   (";
                    // Per patient and visit, the highest ptthu and ptthu_bh2 among non-deleted
                    // receipts of loai 'pt', 'ttu' or 'ttd' in the same period and scope.
                    sVPSQL += $"             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2 ";
                    sVPSQL += $"             FROM    current.thuchi AS tc2 ";
                    sVPSQL += $"             WHERE   tc2.xoa = 0 ";
                    sVPSQL += $"                 AND tc2.loai IN ('pt','ttu','ttd') ";
                    // The same scope helpers are applied to tc2 here and to tc in the outer WHERE,
                    // so whatever conditions they add hold for both the subquery and the main
                    // rows.
                    sVPSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc2.", true);
                    sVPSQL += GetSQLVPNhathuoc(rptFees, "tc2");

                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sVPSQL += $"             AND   tc2.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sVPSQL += $"             AND   tc2.noitru = 1 ";
                    }
                    // Monthly reports also bound ngayct by ngaybd..ngaykt; every report adds the
                    // thangkt/namkt pair of the current entry.
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sVPSQL += $"             AND   tc2.ngayct::date >= :ngaybd ";
                        sVPSQL += $"             AND   tc2.ngayct::date <= :ngaykt ";
                    }
                    // Month and year are spliced in as quoted literals from the htThangKT entry
                    // rather than bound as parameters; Split('_')[0] returns the whole key when it
                    // has no '_'.
                    sVPSQL += "                 AND   tc2.thangkt = '" + item.Key.ToString().Split('_')[0] + "' ";
                    sVPSQL += "                 AND   tc2.namkt = '" + item.Value?.ToString() + "' ";
                    // A 100 percent receipt counts only when psptthu is also 100: receipts at 80
                    // and at 100 with psptthu 0 give ptdathu 80. A NULL ptthu fails both tests and
                    // is skipped.
                    sVPSQL += $"                 AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                    sVPSQL += $"             GROUP BY tc2.mabn, tc2.makb ";
                    sVPSQL += $"             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                    // dv2 and dt2 give the unit and object recorded on the visit itself, through
                    // nt for inpatients and dk otherwise, beside the line's own dv and dt.
                    sVPSQL += $" LEFT JOIN   current.dmdonvi dv2 ON  dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sVPSQL += $"                                                             THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                    sVPSQL += $" LEFT JOIN   current.dmdoituong dt2 ON CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sVPSQL += $"                                            THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                    sVPSQL += $" WHERE       tc.xoa = 0 ";
                    // toacon 0 and 2 always pass. toacon 1 passes only for object groups 0 and 4,
                    // for insured groups 1 and 2 when the line's bhyt is 0, or when it is 1 with a
                    // positive chenhlech; an insured toacon 1 line without surcharge is dropped.
                    sVPSQL += $"     AND     (cd.toacon IN (0,2) OR (cd.toacon = 1 AND dt.bhyt IN (0,4)) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 0) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 1 AND cd.chenhlech > 0))";
                    sVPSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
                    sVPSQL += GetSQLVPNhathuoc(rptFees, "tc");
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sVPSQL += $"     AND     tc.ngayct::date >= :ngaybd ";
                        sVPSQL += $"     AND     tc.ngayct::date <= :ngaykt ";
                    }
                    sVPSQL += "         AND     tc.thangkt = '" + item.Key.ToString().Split('_')[0] + "' ";
                    sVPSQL += "         AND     tc.namkt = '" + item.Value?.ToString() + "' ";
                    // Lines whose dongia, giabh and chenhlech sum to zero or less, NULLs as 0, are
                    // dropped: 0 + 0 + 0 fails, 0 + 0 + 5000 passes.
                    sVPSQL += $"     AND     COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
                    // BienLai keeps loaibldv 0 and HoaDon keeps loaibldv 1, each also admitting
                    // tachhd_ps 1 (NULL read as 0); PhieuThuNB keeps only 5. The drug part applies
                    // the same kinds without the tachhd_ps allowance.
                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                    {
                        sVPSQL += " AND (tc.loaibldv = 0  OR COALESCE(tc.tachhd_ps,0) = 1) ";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                    {
                        sVPSQL += " AND (tc.loaibldv = 1 OR COALESCE(tc.tachhd_ps,0) = 1) ";
                    }
                    //Phiếu thu NB
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                    {
                        sVPSQL += " AND tc.loaibldv = 5 ";
                    }
                    else
                    {
                        sVPSQL += " AND tc.loaibldv <> 5 ";//Loại báo cáo chọn Tất cả => PhieuThuNB sẽ hiển thị riêng (theo tình huống 1212)
                    }
                    // Outpatient keeps noitru 0, inpatient keeps noitru 1; any other NoiTru value
                    // adds no filter.
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sVPSQL += " AND tc.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sVPSQL += " AND tc.noitru = 1 ";
                    }
                    // Patient, visit and receipt-number filters refer to :mabn, :soid and :sobl,
                    // which are bound after the SQL is complete.
                    if (rptFees.TongHopDV.MaBN != "")
                    {
                        sVPSQL += $" AND tc.mabn = :mabn ";
                    }
                    if (rptFees.TongHopDV.SoID != "")
                    {
                        sVPSQL += $" AND tc.makb = :soid ";
                    }
                    if (rptFees.TongHopDV.SoBL != "")
                    {
                        sVPSQL += $" AND tc.sobl = :sobl ";
                    }
                    #endregion
                    #region VP
                    // Drug and supply part, built into sClsSQL; every column below must line up
                    // with the service SELECT.
                    sClsSQL = "";

                    // macls and maloai are 'THUOC', or 'VTTH' for kho '03', with 'NT' appended
                    // when tc.nhathuoc is 1: kho '03' with nhathuoc 1 gives 'VTTHNT'. A NULL
                    // hh.kho makes the <> test not true, so it is labelled 'VTTH'.
                    sClsSQL += $" SELECT      tc.mabn, tc.makb, CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END || CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN 'NT' ELSE '' END AS macls,  ";
                    sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END AS tencls, hh.dvt, ";
                    // Only FrmChiTietBN, FrmChiTietCLSDV and FrmTongHopDV emit a kho column, which
                    // the union needs in this position, so LoaiFormBC must be one of them.
                    // FrmChiTietBN keeps THUOC and VTTH apart; the other two report both as
                    // 'THUOC'.
                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                    {
                        sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ";
                        sClsSQL += $"                  ELSE 'VTTH' END as kho, ";
                    }
                    else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                    {
                        sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'THUOC' END as kho, ";
                    }
                    // Both outcomes give the same text, so every drug row shares one diengiai.
                    sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'Thuốc + VTTH' ELSE 'Thuốc + VTTH' END as diengiai, ";
                    sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END || CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN 'NT' ELSE '' END as maloai, ";
                    sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END || CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN ' (Nhà thuốc)' ELSE '' END as tenloaicls, 'Thuốc + VTYT' as tenloaipt, ";
                    sClsSQL += $"             hd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                    // bhyt by thuocsd (NULL read as 0): 0 uses hd.bhyt, 1 uses it only for object
                    // group 2, 2 only for group 1, otherwise 0; a 'TVT' line with loaitoa 2 is
                    // always 0. A thuocsd outside 0..2 matches no branch and yields NULL.
                    sClsSQL += $"             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
                    sClsSQL += $"                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                    sClsSQL += $"                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                    sClsSQL += $"                  END as bhyt, ";
                    sClsSQL += $"             0::NUMERIC AS ktcao, ";
                    // Same choice as in the service part; here the summary regrouping sends
                    // insured lines with hd.bhyt 0 and 'TVT' loaitoa 2 lines to group 0.
                    if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1" || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                    {
                        sClsSQL += $"             dt.bhyt AS dtbhyt, ";
                    }
                    else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                    {
                        sClsSQL += $"         CASE WHEN ((dt.bhyt IN (1,2) AND hd.bhyt = 0) OR (hd.kyhieu = 'TVT' AND hd.loaitoa = 2)) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                    }
                    // giabh (and thanhtienBH below) is the insured total when giabhyt > 0 and the
                    // line is insured in group 1 or 2, else the full thanhtien, negated for 'nkt'
                    // and 'ttt'. An insured 'xbb' line with thanhtien 120000 and thanhtienbhyt
                    // 100000 gives 100000; as 'nkt' it gives -100000.
                    sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sClsSQL += $"                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sClsSQL += $"                   END) as giabh, hd.soluong::NUMERIC AS soluong,  ";
                    // chenhlech is the gap between full and insured totals, for insured lines
                    // only: negative for 'nkt'/'ttt', positive for 'xbb', 0 for any other loaixn.
                    // The example above gives 20000 as 'xbb' and -20000 as 'nkt'.
                    sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN -(hd.thanhtien - hd.thanhtienbhyt) ";
                    sClsSQL += $"                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN  (hd.thanhtien - hd.thanhtienbhyt) ";
                    sClsSQL += $"                   ELSE 0::NUMERIC END) as chenhlech, ";
                    // Either inner branch yields hd.thanhtien, so thanhtien is the full total,
                    // negated for 'nkt' and 'ttt'.
                    sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
                    sClsSQL += $"                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
                    sClsSQL += $"                   END) as thanhtien, ";
                    sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sClsSQL += $"                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sClsSQL += $"                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
                    sClsSQL += $"             0::NUMERIC AS dichvu, COALESCE(hd.soctvp,'') AS soctvp, ";
                    // soctvpcl holds the fixed text 'SOCTVPCL' for every drug row.
                    sClsSQL += $"             COALESCE(hd.soctvphd,'') AS soctvphd, 'SOCTVPCL' AS soctvpcl, ";
                    sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                    sClsSQL += $"                                                                              ELSE dk.tuyen ";
                    sClsSQL += $"                  END AS tuyen,";
                    // tienthu_ktc follows the service part's rule, with the drug line's own toacon
                    // choosing between ttcon and nt.
                    sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN hd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                    sClsSQL += $"                                                                              ELSE dk.tienthu_ktc ";
                    sClsSQL += $"                  END AS tienthu_ktc,";
                    sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                    sClsSQL += $"                                                                              ELSE dk.macc ";
                    sClsSQL += $"                  END AS macc,";
                    sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                    sClsSQL += $"                                                                              ELSE dk.ptthu ";
                    sClsSQL += $"                  END AS ptthu_ktc,";
                    sClsSQL += $"             CASE WHEN hd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                    sClsSQL += $"             tc.tachhd, ";
                    sClsSQL += $"             CASE WHEN hd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                    // The constant khogroup marks rows of this part.
                    sClsSQL += $"             'Thuốc + VTYT' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                    sClsSQL += $"             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                    sClsSQL += $"             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                    sClsSQL += $"             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                    sClsSQL += $"             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                    sClsSQL += $"             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                    sClsSQL += $"             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                    sClsSQL += $"                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                    sClsSQL += $"                  ELSE tc.tuoi::text END AS tuoi,  ";
                    sClsSQL += $"             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, hd.mathe, dt2.tendt AS tendt2,  ";
                    sClsSQL += $"             CASE WHEN (tc.soct = hd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                    // Drug rows carry no waiver amount; mienchitra is the constant 0.
                    sClsSQL += $"             0 AS mienchitra, ";
                    // stent and t_trantt come from the dmthuoc catalogue row; in this per-period
                    // query stent is reported whatever the line's insurance status.
                    sClsSQL += $"             COALESCE(hh.stent,0) AS stent, ";
                    sClsSQL += $"             COALESCE(nt.tuyen,0) AS benhnhanTuyen, hd.giabhyt, ";
                    // Signed quantity with the same return rule: soluong 3 on an 'nkt' line gives
                    // -3.
                    sClsSQL += $"             ((CASE WHEN hd.loaixn IN ('nkt','ttt') THEN -1 ELSE 1 END)*hd.soluong) AS stent_soluong, ";
                    sClsSQL += $"             hd.giaban, hh.t_trantt, ";
                    // Same waiver-date test as the service part, using the drug line's ngayhd.
                    sClsSQL += $"             CASE WHEN COALESCE(hd.bhyt,1)=1 AND dt.bhyt IN (1,2) AND (TO_CHAR(hd.ngayhd,'YYYYMMDD') >= TO_CHAR(nt.ngaymienct,'YYYYMMDD') OR TO_CHAR(hd.ngayhd,'YYYYMMDD') >= TO_CHAR(dk.ngaymienct,'YYYYMMDD'))  ";
                    sClsSQL += $"                  THEN 1 ELSE 0 END AS cphi_mienct, ";
                    sClsSQL += $"             hd.mahh AS stent_mahh, ";
                    sClsSQL += $"             hh.kho AS dmthuoc_kho, hh.khoql AS dmthuoc_khoql, hh.manhom AS dmthuoc_manhom, ";
                    sClsSQL += $"             '' AS chuan_sql ";
                    sClsSQL += $" FROM        current.thuchi AS tc ";
                    // Non-deleted pshdxn lines, minus kyhieu 'TMO' and the kyhieu+loaitoa text
                    // 'TVT1'; NULLs become '' and 0, so a line with neither value yields '0' and
                    // stays.
                    sClsSQL += $" INNER JOIN  current.pshdxn AS hd    ON hd.xoa = 0 ";
                    sClsSQL += $"             AND                        COALESCE(hd.kyhieu,'') <> 'TMO' ";
                    sClsSQL += $"             AND                        (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
                    // Drug lines link to the visit through makh = tc.makb for every receipt, with
                    // no maba branch, and to the receipt by soctvp or, on split receipts,
                    // soctvphd.
                    sClsSQL += $"             AND                        hd.makh = tc.makb AND hd.mabn = tc.mabn AND hd.noitru = tc.noitru ";
                    sClsSQL += $"             AND                        (hd.soctvp = tc.soct ";
                    sClsSQL += $"                                        OR (substring(tc.tachhd from 1 for 1) <> '0' AND hd.soctvphd = tc.soct) ";
                    sClsSQL += $"                                        ) ";
                    if (rptFees.TongHopDV.MaPhong != "")
                    {
                        sClsSQL += $"         AND                        hd.maphong = :maphong ";
                    }
                    // With a service-type or service-code filter set, drug rows are limited to
                    // maphong 'NONE_MAPHONG' or mahh 'NONE_MACLS', these fixed strings being the
                    // only values allowed through.
                    if (rptFees.TongHopDV.MaLoaiCLS != "")
                    {
                        sClsSQL += $"         AND                        hd.maphong = 'NONE_MAPHONG'";
                    }
                    if (rptFees.TongHopDV.MaCLS != "")
                    {
                        sClsSQL += $"         AND                        hd.mahh = 'NONE_MACLS'";
                    }
                    if (rptFees.TongHopDV.MaDV == "")
                    {
                        sClsSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 ";
                    }
                    else
                    {
                        sClsSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 AND hd.madv = ANY(:madvlist) ";
                    }
                    // Drug lines join only when their issuing store khochan is listed in dmkhocp
                    // with loai 1 and an allowed khoaduoc.
                    sClsSQL += $" INNER JOIN  current.dmthuoc AS hh       ON hh.mahh = hd.mahh ";
                    sClsSQL += $"             AND                            hd.khochan IN (SELECT    khocp2.khocpc ";
                    sClsSQL += $"                                                           FROM      current.dmkhocp khocp2 ";
                    sClsSQL += $"                                                           WHERE     khocp2.loai = 1";
                    // khoaduoc 1 or 2 is allowed when thuphi1lan is "1", when vpnhathuoc is "1",
                    // when mabvbh is "92004" and NamKT followed by ThangKT, read as a number,
                    // reaches 201610, or when mabvbh passes the test below; otherwise only
                    // khoaduoc 1.
                    if ((rptFees.htThamSo["thuphi1lan"]?.ToString() ?? "") == "1")
                    {
                        sClsSQL += $"                                                         AND      khocp2.khoaduoc IN (1,2) ";
                    }
                    else if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1" || ((rptFees.htThamSo["mabvbh"]?.ToString() ?? "") == "92004" && PostgreSQLConvert.ToDecimal(rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT) >= 201610))
                    {
                        sClsSQL += $"                                                         AND      khocp2.khoaduoc IN (1,2) ";
                    }
                    else if ("|89015|".Contains(rptFees.htThamSo["mabvbh"]?.ToString() ?? ""))
                    {
                        // Contains is a substring test on "|89015|", so an empty or missing
                        // mabvbh, which becomes "", also takes this branch.
                        sClsSQL += $"                                                         AND      khocp2.khoaduoc IN (1,2) ";
                    }
                    else
                    {
                        sClsSQL += $"                                                         AND      khocp2.khoaduoc = 1 ";
                    }
                    sClsSQL += $"                                                           ) ";
                    // The object join starts with bhyt <> 3; the optional DtBHYT filter and the
                    // madt match appended next all extend this one ON clause, so the filter text
                    // must not close it.
                    sClsSQL += $" INNER JOIN  current.dmdoituong AS dt    ON dt.bhyt <> 3 ";
                    if (rptFees.TongHopDV.DtBHYT != null && rptFees.TongHopDV.DtBHYT != "")
                    {
                        // As in the service part, summary "(0)" also admits the drug lines the dtbhyt CASE
                        // above shows as group 0.
                        if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1" && rptFees.TongHopDV.DtBHYT == "(0)")
                        {
                            sClsSQL += $" AND     (dt.bhyt IN (0) OR (dt.bhyt IN (1,2) AND hd.bhyt = 0) OR (hd.kyhieu = 'TVT' AND hd.loaitoa = 2)) ";
                        }
                        else
                        {
                            sClsSQL += $" AND     dt.bhyt = ANY(:dtbhytlist) ";
                        }
                    }
                    // For loaixn 'xbl' a NULL hd.madt is read as '06'; other lines must match madt
                    // exactly, and a NULL madt drops them.
                    sClsSQL += $"             AND                            CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END";
                    sClsSQL += $" LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                    sClsSQL += $" LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                    sClsSQL += $" LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                    sClsSQL += $" LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                    sClsSQL += $"                                                                            substring(tc.makb from 1 for 1) = 'N'";
                    sClsSQL += $"                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                    sClsSQL += $"                                                                  END";
                    sClsSQL += $"                                         AND cn.xoa = 0 ";
                    sClsSQL += $" LEFT JOIN   (";
                    sClsSQL += $"             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2  ";
                    sClsSQL += $"             FROM    current.thuchi AS tc2 ";
                    sClsSQL += $"             WHERE   tc2.xoa = 0 ";
                    sClsSQL += $"                 AND tc2.loai IN ('pt','ttu','ttd') ";
                    sClsSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc2.", true);
                    sClsSQL += GetSQLVPNhathuoc(rptFees, "tc2");
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sClsSQL += $"               AND   tc2.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sClsSQL += $"               AND   tc2.noitru = 1 ";
                    }
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sClsSQL += $"               AND   tc2.ngayct::date >= :ngaybd ";
                        sClsSQL += $"               AND   tc2.ngayct::date <= :ngaykt ";
                    }
                    sClsSQL += "               AND   tc2.thangkt = '" + item.Key.ToString().Split('_')[0] + "' ";
                    sClsSQL += "               AND   tc2.namkt = '" + item.Value?.ToString() + "' ";
                    sClsSQL += $"               AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                    sClsSQL += $"             GROUP BY tc2.mabn, tc2.makb ";
                    sClsSQL += $"             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                    // LEFT JOIN, so hoten and diachi are NULL for a receipt without a dmbenhnhan
                    // row.
                    sClsSQL += $" LEFT JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                    sClsSQL += $" LEFT JOIN   current.dmdonvi dv2         ON dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sClsSQL += $"                                                                    THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                    sClsSQL += $" LEFT JOIN   current.dmdoituong dt2      ON  CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sClsSQL += $"                                                  THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                    sClsSQL += $" WHERE       tc.xoa = 0 ";
                    // Same toacon rule as the service part minus the positive-chenhlech case: an
                    // insured toacon 1 drug line is kept only when its bhyt is 0.
                    sClsSQL += $"     AND     (hd.toacon IN (0,2) OR (hd.toacon = 1 AND dt.bhyt IN (0,4)) OR (hd.toacon = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 0))";
                    sClsSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
                    sClsSQL += GetSQLVPNhathuoc(rptFees, "tc");
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sClsSQL += $"     AND     tc.ngayct::date >= :ngaybd ";
                        sClsSQL += $"     AND     tc.ngayct::date <= :ngaykt ";
                    }
                    sClsSQL += "         AND   tc.thangkt = '" + item.Key.ToString().Split('_')[0] + "' ";
                    sClsSQL += "         AND   tc.namkt = '" + item.Value?.ToString() + "' ";
                    // Receipt-kind filter for drug lines, without the tachhd_ps allowance.
                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                    {
                        sClsSQL += " AND tc.loaibldv = 0 ";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                    {
                        sClsSQL += " AND tc.loaibldv = 1";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                    {
                        sClsSQL += " AND tc.loaibldv = 5 ";
                    }
                    else
                    {
                        sClsSQL += " AND tc.loaibldv <> 5 ";
                    }
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sClsSQL += " AND tc.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sClsSQL += " AND tc.noitru = 1 ";
                    }
                    if (rptFees.TongHopDV.MaBN != "")
                    {
                        sClsSQL += $" AND tc.mabn = :mabn ";
                    }
                    if (rptFees.TongHopDV.SoID != "")
                    {
                        sClsSQL += $" AND tc.makb = :soid ";
                    }
                    if (rptFees.TongHopDV.SoBL != "")
                    {
                        sClsSQL += $" AND tc.sobl = :sobl ";
                    }
                    #endregion
                    // Service rows first, drug rows after; UNION ALL keeps duplicates, which the
                    // pass after Fill resolves by receipt numbers.
                    sql = sVPSQL + " UNION ALL " + sClsSQL;
                    // The finished SQL passes through ClsCurrentTable.FDW_SQL with ThangKT_FDW
                    // before it becomes the command on the shared connection conn.
                    cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
                    // Every parameter is bound on each run, whether or not the built SQL refers to
                    // it.
                    cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
                    cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
                    cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
                    cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
                    cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaDV;
                    cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaPhong;
                    cmd.Parameters.Add(new NpgsqlParameter("maloaicls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaLoaiCLS;
                    cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaCLS ?? "";
                    cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaBN ?? "";
                    cmd.Parameters.Add(new NpgsqlParameter("soid", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.SoID ?? "";
                    cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.SoBL ?? "";
                    // List filters bind as arrays: SplitListValues gives text arrays for madvlist
                    // and maloaiclslist, ParseIntList an int array for dtbhytlist. ParseIntList
                    // runs on every run, so a DtBHYT that is not an integer list throws
                    // FormatException before the query starts.
                    cmd.Parameters.Add(new NpgsqlParameter("madvlist", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = SplitListValues(rptFees.TongHopDV.MaDV);
                    cmd.Parameters.Add(new NpgsqlParameter("maloaiclslist", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = SplitListValues(rptFees.TongHopDV.MaLoaiCLS);
                    cmd.Parameters.Add(new NpgsqlParameter("dtbhytlist", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Integer)).Value = ParseIntList(rptFees.TongHopDV.DtBHYT);

                    // da is a shared adapter; its SelectCommand is replaced on each period.
                    da.SelectCommand = cmd;

                    try
                    {
                        TimeElapsed.Start("Lấy dữ liệu " + rptFees.rptCondition.strNoiTru);
                        // Fill appends to dt, which in this loop already holds earlier periods'
                        // rows, so results accumulate across periods.
                        da.Fill(dt);
                        #region Sửa soctvphd và soctvp (trường hợp này cứ mỗi chỉ định bảo hiểm + viện phí)
                        // Reconciles receipt links: collects the soct+mabn+makb keys present in
                        // the result and checks each row's soctvp and soctvphd against them.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            DataView dv = new DataView(dt);
                            // Removed first because a later period's pass would otherwise add the
                            // same column name again and throw DuplicateNameException.
                            if (dt.Columns.Contains("soct_mabn_makb")) dt.Columns.Remove("soct_mabn_makb");
                            // Expression column concatenating soct, mabn and makb; it stays in the
                            // returned table.
                            dt.Columns.Add($"soct_mabn_makb", typeof(string), $"[soct]+[mabn]+[makb]");
                            // ToTable(true, ...) yields the distinct keys; the DataView wraps dt
                            // itself, so it sees the column added after the view was created.
                            var ids = dv.ToTable(true, "soct_mabn_makb");
                            DataRow[] rowSelected = ids.Select();

                            string[] ret = Array.ConvertAll(rowSelected, row =>
                            {
                                return row["soct_mabn_makb"].ToString();
                            });

                            // Walks backwards so removing row i never shifts a row not yet
                            // visited.
                            for (int i = dt.Rows.Count - 1; i >= 0; i--)
                            {
                                // First rule: when the receipts for both soctvp and soctvphd are
                                // in the result, the two numbers differ and the row came through
                                // the invoice (HOADON), the row is removed. With soctvp 'A1',
                                // soctvphd 'H9', mabn 'B', makb 'K' and both 'A1BK' and 'H9BK'
                                // present, the HOADON row goes.
                                if (ret.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                    && ret.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                    && (dt.Rows[i]["soctvp"]?.ToString()??"") != (dt.Rows[i]["soctvphd"]?.ToString() ?? "")
                                    && (dt.Rows[i]["hoadon"]?.ToString() ?? "") == "HOADON")
                                {
                                    dt.Rows.Remove(dt.Rows[i]);
                                }
                                else if (!ret.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                                {
                                    // Second rule: a soctvphd whose receipt was not fetched is
                                    // blanked; in the example, with only 'A1BK' present, soctvphd
                                    // becomes ''.
                                    dt.Rows[i]["soctvphd"] = "";
                                }
                                else if (!ret.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                                {
                                    // Third rule: otherwise a soctvp whose receipt was not fetched
                                    // is blanked. At most one of the three rules applies to a row
                                    // in a pass.
                                    dt.Rows[i]["soctvp"] = "";
                                }
                            }
                        }
                        #endregion
                        // Stops the timer started before Fill, after the clean-up.
                        TimeElapsed.Stop();
                    }
                    catch (Exception ex)
                    {
                        // Any failure reaches the caller, ending the method and skipping the
                        // remaining periods.
                        throw ex;
                    }
                }
            }
            else
            {
                #region CLS
                // Single-query path: the same service SELECT, with the time window produced by
                // CreateSQLTimeBC instead of literal month and year.
                sVPSQL = "";
                sVPSQL += $" SELECT      tc.mabn, tc.makb, cd.macls,";
                sVPSQL += $"             ls.tencls, ls.dvt, ls.kho, khocls.diengiai AS diengiai, ";
                sVPSQL += $"             ls.maloai, loaicls.tenloai AS tenloaicls, loaipt.tenloai as tenloaipt, ";
                sVPSQL += $"             cd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                sVPSQL += $"             CASE WHEN COALESCE(cd.manv,'aaa') = '' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
                sVPSQL += $"             COALESCE(cd.ktcao,0) as ktcao, ";
                if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1" || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                {
                    sVPSQL += $"         dt.bhyt AS dtbhyt, ";
                }
                else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                {
                    sVPSQL += $"         CASE WHEN ((dt.bhyt IN (1,2) AND cd.bhyt = 0) OR cd.loaixn = 'ttd' OR (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB')) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                }
                // Three units with chenhlech 10000 report 30000; the clamp only alters the
                // reported value, not the WHERE tests.
                sVPSQL += $"             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
                sVPSQL += $"             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
                sVPSQL += $"             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
                sVPSQL += $"             COALESCE(cd.dichvu,0) AS dichvu, COALESCE(cd.soctvp,'') AS soctvp,";
                sVPSQL += $"             COALESCE(cd.soctvphd,'') AS soctvphd, COALESCE(cd.soctvpcl,'') AS soctvpcl, ";
                sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                sVPSQL += $"                                                                              ELSE dk.tuyen ";
                sVPSQL += $"                  END AS tuyen,";
                sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN cd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                sVPSQL += $"                                                                              ELSE dk.tienthu_ktc ";
                sVPSQL += $"                  END AS tienthu_ktc,";
                sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                sVPSQL += $"                                                                              ELSE dk.macc ";
                sVPSQL += $"                  END AS macc,";
                sVPSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                sVPSQL += $"                                                                              ELSE dk.ptthu ";
                sVPSQL += $"                  END AS ptthu_ktc,";
                sVPSQL += $"             CASE WHEN cd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                sVPSQL += $"             tc.tachhd, ";
                // ptdathu_bh2 serves toacon 2 lines and ptdathu every other line, both 0 when the
                // visit has no qualifying receipt.
                sVPSQL += $"             CASE WHEN cd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                sVPSQL += $"             '' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                sVPSQL += $"             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                sVPSQL += $"             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                sVPSQL += $"             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                sVPSQL += $"             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                sVPSQL += $"             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                sVPSQL += $"             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                sVPSQL += $"                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                sVPSQL += $"                  ELSE tc.tuoi::text END AS tuoi,  ";
                sVPSQL += $"             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, cd.mathe, dt2.tendt AS tendt2,  ";
                sVPSQL += $"             CASE WHEN (tc.soct = cd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                sVPSQL += $"             CASE WHEN cd.toacon = 2 THEN COALESCE(tc.mienchitra_bh2,0) ELSE COALESCE(tc.mienchitra,0) END AS mienchitra, ";
                sVPSQL += $"             0 AS stent, 0 AS benhnhanTuyen, 0 AS giabhyt, 0 AS stent_soluong, 0 AS giaban, 0 AS t_trantt, ";
                sVPSQL += $"             CASE WHEN COALESCE(cd.bhyt,1)=1 AND dt.bhyt IN (1,2) AND (TO_CHAR(cd.ngaykcb,'YYYYMMDD') >= TO_CHAR(nt.ngaymienct,'YYYYMMDD') OR TO_CHAR(cd.ngaykcb,'YYYYMMDD') >= TO_CHAR(dk.ngaymienct,'YYYYMMDD'))  ";
                sVPSQL += $"                  THEN 1 ELSE 0 END AS cphi_mienct, ";
                sVPSQL += $"             '' AS stent_mahh, ";
                sVPSQL += $"             '' AS dmthuoc_kho, '' AS dmthuoc_khoql, '' AS dmthuoc_manhom, ";
                sVPSQL += $"             '' AS chuan_sql ";
                sVPSQL += $" FROM        current.thuchi AS tc ";
                // Join of order lines to receipts, matching the per-period query.
                sVPSQL += $" INNER JOIN  current.chidinhcls AS cd    ON cd.xoa = 0 ";
                sVPSQL += $"     AND     cd.mabn = tc.mabn ";
                sVPSQL += $"     AND     CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N') THEN cd.maba = tc.makb ";
                sVPSQL += $"                                                                                ELSE cd.makb = tc.makb ";
                sVPSQL += $"                  END";
                sVPSQL += $"     AND     (   (cd.soctvp = tc.soct AND cd.loaixn = tc.loai) ";
                sVPSQL += $"             OR  (    substring(tc.tachhd from 1 for 1) <> '0' ";
                sVPSQL += $"                      AND ";
                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sVPSQL += $"                  cd.soctvphd = tc.soct ";
                }
                else
                {
                    sVPSQL += $"                  cd.soctvphd = tc.soct ";
                }
                sVPSQL += $"                 )";
                sVPSQL += $"             )";
                sVPSQL += $"     AND     cd.noitru = tc.noitru ";

                // macls and maphong filters sit inside the chidinhcls ON clause.
                if (rptFees.TongHopDV.MaCLS != "")
                {
                    sVPSQL += $" AND     cd.macls = :macls ";
                }
                if (rptFees.TongHopDV.MaPhong != "")
                {
                    sVPSQL += $" AND     cd.maphong = :maphong ";
                }
                // dmcls is joined ahead of dmdoituong in this query, which lets the "(0)" filter
                // below test ls.kho directly; keep that order if either join is moved.
                sVPSQL += $" INNER JOIN  current.dmcls AS ls         ON ls.macls = cd.macls ";
                sVPSQL += $" INNER JOIN  current.dmdoituong AS dt    ON dt.madt = cd.madt AND dt.bhyt <> 3 ";
                if (rptFees.TongHopDV.DtBHYT != "")
                {
                    if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1" && rptFees.TongHopDV.DtBHYT == "(0)")
                    {
                        sVPSQL += $" AND     (dt.bhyt IN (0) OR (dt.bhyt IN (1,2) AND cd.bhyt = 0) OR cd.loaixn = 'ttd' OR (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB') )  ";
                    }
                    else
                    {
                        sVPSQL += $" AND     dt.bhyt = ANY(:dtbhytlist) ";
                    }
                }
                // INNER JOINs to the kho and loai catalogues drop service lines without matching
                // rows.
                sVPSQL += $" INNER JOIN  current.dmkhocls AS khocls  ON khocls.kho = ls.kho ";
                sVPSQL += $" INNER JOIN  current.dmloaicls AS loaicls    ON loaicls.maloai = ls.maloai ";
                if (rptFees.TongHopDV.MaLoaiCLS != "")
                {
                    sVPSQL += $" AND     (loaicls.maloai) = ANY(:maloaiclslist) ";
                }
                if (rptFees.TongHopDV.MaDV == "")
                {
                    sVPSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 ";
                }
                else
                {
                    sVPSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 AND cd.madv = ANY(:madvlist) ";
                }
                sVPSQL += $" LEFT JOIN   current.dmloaipt AS loaipt  ON loaipt.maloai = ls.maloaipt ";
                sVPSQL += $" LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                sVPSQL += $" LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                sVPSQL += $" LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                sVPSQL += $" INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                sVPSQL += $" LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                sVPSQL += $"                                                                            substring(tc.makb from 1 for 1) = 'N'";
                sVPSQL += $"                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                sVPSQL += $"                                                                  END";
                sVPSQL += $"                                         AND cn.xoa = 0 ";
                // Subquery for ptdathu, bounded by the same CreateSQLTimeBC window as the outer
                // rows so the percentages come from the same period.
                sVPSQL += $" LEFT JOIN   (";
                sVPSQL += $"             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2 ";
                sVPSQL += $"             FROM    current.thuchi AS tc2 ";
                sVPSQL += $"             WHERE   tc2.xoa = 0 ";
                sVPSQL += $"                 AND tc2.loai IN ('pt','ttu','ttd') ";
                sVPSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc2.", true);
                sVPSQL += GetSQLVPNhathuoc(rptFees, "tc2");
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sVPSQL += $"             AND   tc2.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sVPSQL += $"             AND   tc2.noitru = 1 ";
                }
                // CreateSQLTimeBC receives the tc2 column names for date, month and year and
                // returns a condition placed after AND, so it must be a complete boolean
                // expression.
                sVPSQL += "                AND " + rptFees.rptCondition.CreateSQLTimeBC("tc2.ngayct", "tc2.thangkt", "tc2.namkt") + " ";
                sVPSQL += $"                 AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                sVPSQL += $"             GROUP BY tc2.mabn, tc2.makb ";
                sVPSQL += $"             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                sVPSQL += $" LEFT JOIN   current.dmdonvi dv2 ON  dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sVPSQL += $"                                                             THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                sVPSQL += $" LEFT JOIN   current.dmdoituong dt2 ON CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sVPSQL += $"                                            THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                sVPSQL += $" WHERE       tc.xoa = 0 ";
                // An insured toacon 1 line with bhyt 1 and chenhlech 0 is dropped; with chenhlech
                // 2000 it is kept.
                sVPSQL += $"     AND     (cd.toacon IN (0,2) OR (cd.toacon = 1 AND dt.bhyt IN (0,4)) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 0) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 1 AND cd.chenhlech > 0))";
                // Time condition for the main rows, built from the tc columns; no separate LoaiBC
                // test is made in this query.
                sVPSQL += "    AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt") + " ";
                sVPSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
                sVPSQL += GetSQLVPNhathuoc(rptFees, "tc");
                sVPSQL += $"     AND     COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
                // Receipt kinds as in the per-period query; a NULL tachhd_ps counts as 0.
                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                {
                    sVPSQL += " AND (tc.loaibldv = 0  OR COALESCE(tc.tachhd_ps,0) = 1) ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sVPSQL += " AND (tc.loaibldv = 1 OR COALESCE(tc.tachhd_ps,0) = 1) ";
                }
                //Phiếu thu NB
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                {
                    sVPSQL += " AND tc.loaibldv = 5 ";
                }
                else
                {
                    sVPSQL += " AND tc.loaibldv <> 5 ";//Loại báo cáo chọn Tất cả => PhieuThuNB sẽ hiển thị riêng (theo tình huống 1212)
                }
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sVPSQL += " AND tc.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sVPSQL += " AND tc.noitru = 1 ";
                }
                if (rptFees.TongHopDV.MaBN != "")
                {
                    sVPSQL += $" AND tc.mabn = :mabn ";
                }
                if (rptFees.TongHopDV.SoID != "")
                {
                    sVPSQL += $" AND tc.makb = :soid ";
                }
                if (rptFees.TongHopDV.SoBL != "")
                {
                    sVPSQL += $" AND tc.sobl = :sobl ";
                }
                #endregion
                #region VP
                // Drug part of the single query.
                sClsSQL = "";

                sClsSQL += $" SELECT      tc.mabn, tc.makb, ";
                sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END || CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN 'NT' ELSE '' END AS macls,  ";
                sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END AS tencls, hh.dvt, ";
                // As in the per-period query, only these three form types produce the kho column
                // the union needs.
                if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                {
                    sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END as kho, ";
                }
                else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                {
                    sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'THUOC' END as kho, ";
                }
                sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'Thuốc + VTTH' ELSE 'Thuốc + VTTH' END as diengiai, ";
                sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END || CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN 'NT' ELSE '' END as maloai, ";
                sClsSQL += $"             CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END || CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN ' (Nhà thuốc)' ELSE '' END as tenloaicls, 'Thuốc + VTYT' as tenloaipt, ";
                sClsSQL += $"             hd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                // A drug with thuocsd 1 on an object with bhyt 1 reports bhyt 0; the same drug on
                // an object with bhyt 2 reports hd.bhyt.
                sClsSQL += $"             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
                sClsSQL += $"                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                sClsSQL += $"                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                sClsSQL += $"                  END as bhyt, ";
                sClsSQL += $"             0::NUMERIC AS ktcao, ";
                if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1" || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                {
                    sClsSQL += $"             dt.bhyt AS dtbhyt, ";
                }
                else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                {
                    sClsSQL += $"         CASE WHEN ((dt.bhyt IN (1,2) AND hd.bhyt = 0) OR (hd.kyhieu = 'TVT' AND hd.loaitoa = 2)) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                }
                // Return kinds 'nkt' and 'ttt' carry negative amounts, so an issue and a return of
                // equal amount sum to 0 in totals.
                sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sClsSQL += $"                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sClsSQL += $"                   END) as giabh, hd.soluong::NUMERIC AS soluong,  ";
                // An uninsured line reports chenhlech 0 whatever its loaixn, since the insured
                // condition fails.
                sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN -(hd.thanhtien - hd.thanhtienbhyt) ";
                sClsSQL += $"                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN  (hd.thanhtien - hd.thanhtienbhyt) ";
                sClsSQL += $"                   ELSE 0::NUMERIC END) as chenhlech, ";
                sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
                sClsSQL += $"                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
                sClsSQL += $"                   END) as thanhtien, ";
                sClsSQL += $"             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sClsSQL += $"                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sClsSQL += $"                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
                sClsSQL += $"             0::NUMERIC AS dichvu, COALESCE(hd.soctvp,'') AS soctvp, ";
                sClsSQL += $"             COALESCE(hd.soctvphd,'') AS soctvphd, 'SOCTVPCL' AS soctvpcl, ";
                sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                sClsSQL += $"                                                                              ELSE dk.tuyen ";
                sClsSQL += $"                  END AS tuyen,";
                sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN hd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                sClsSQL += $"                                                                              ELSE dk.tienthu_ktc ";
                sClsSQL += $"                  END AS tienthu_ktc,";
                sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                sClsSQL += $"                                                                              ELSE dk.macc ";
                sClsSQL += $"                  END AS macc,";
                sClsSQL += $"             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                sClsSQL += $"                                                                              ELSE dk.ptthu ";
                sClsSQL += $"                  END AS ptthu_ktc,";
                sClsSQL += $"             CASE WHEN hd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                sClsSQL += $"             tc.tachhd, ";
                sClsSQL += $"             CASE WHEN hd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                sClsSQL += $"             'Thuốc + VTYT' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                sClsSQL += $"             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                sClsSQL += $"             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                sClsSQL += $"             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                sClsSQL += $"             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                sClsSQL += $"             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                sClsSQL += $"             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                sClsSQL += $"                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                sClsSQL += $"                  ELSE tc.tuoi::text END AS tuoi,  ";
                sClsSQL += $"             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, hd.mathe, dt2.tendt AS tendt2,  ";
                sClsSQL += $"             CASE WHEN (tc.soct = hd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                sClsSQL += $"             0 AS mienchitra, ";
                // Here stent counts only for lines in object group 1 or 2 with hd.bhyt 1 (NULL
                // read as 0); every other line reports 0.
                sClsSQL += $"             CASE WHEN (dt.bhyt IN (1,2) AND COALESCE(hd.bhyt,0)=1) THEN COALESCE(hh.stent,0) ELSE 0 END AS stent, ";
                sClsSQL += $"             COALESCE(nt.tuyen,0) AS benhnhanTuyen, hd.giabhyt, ";
                sClsSQL += $"             ((CASE WHEN hd.loaixn IN ('nkt','ttt') THEN -1 ELSE 1 END)*hd.soluong) AS stent_soluong, ";
                sClsSQL += $"             hd.giaban, hh.t_trantt, ";
                sClsSQL += $"             CASE WHEN COALESCE(hd.bhyt,1)=1 AND dt.bhyt IN (1,2) AND (TO_CHAR(hd.ngayhd,'YYYYMMDD') >= TO_CHAR(nt.ngaymienct,'YYYYMMDD') OR TO_CHAR(hd.ngayhd,'YYYYMMDD') >= TO_CHAR(dk.ngaymienct,'YYYYMMDD'))  ";
                sClsSQL += $"                  THEN 1 ELSE 0 END AS cphi_mienct, ";
                sClsSQL += $"             hd.mahh AS stent_mahh, ";
                sClsSQL += $"             hh.kho AS dmthuoc_kho, hh.khoql AS dmthuoc_khoql, hh.manhom AS dmthuoc_manhom, ";
                sClsSQL += $"             '' AS chuan_sql ";
                sClsSQL += $" FROM        current.thuchi AS tc ";
                // Same pshdxn filters and receipt link as the per-period query.
                sClsSQL += $" INNER JOIN  current.pshdxn AS hd    ON hd.xoa = 0 ";
                sClsSQL += $"             AND                        COALESCE(hd.kyhieu,'') <> 'TMO' ";
                sClsSQL += $"             AND                        (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
                sClsSQL += $"             AND                        hd.makh = tc.makb AND hd.mabn = tc.mabn AND hd.noitru = tc.noitru ";
                sClsSQL += $"             AND                        (hd.soctvp = tc.soct ";
                sClsSQL += $"                                        OR (substring(tc.tachhd from 1 for 1) <> '0' AND hd.soctvphd = tc.soct) ";
                sClsSQL += $"                                        ) ";
                if (rptFees.TongHopDV.MaPhong != "")
                {
                    sClsSQL += $"         AND                        hd.maphong = :maphong ";
                }
                if (rptFees.TongHopDV.MaLoaiCLS != "")
                {
                    sClsSQL += $"         AND                        hd.maphong = 'NONE_MAPHONG'";
                }
                if (rptFees.TongHopDV.MaCLS != "")
                {
                    sClsSQL += $"         AND                        hd.mahh = 'NONE_MACLS'";
                }
                if (rptFees.TongHopDV.MaDV == "")
                {
                    sClsSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 ";
                }
                else
                {
                    sClsSQL += $" INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 AND hd.madv = ANY(:madvlist) ";
                }
                sClsSQL += $" INNER JOIN  current.dmthuoc AS hh       ON hh.mahh = hd.mahh ";
                sClsSQL += $"             AND                            hd.khochan IN (SELECT    khocp2.khocpc ";
                sClsSQL += $"                                                           FROM      current.dmkhocp khocp2 ";
                sClsSQL += $"                                                           WHERE     khocp2.loai = 1";
                // The "92004" test reads NamKT and ThangKT of rptCondition, the report's end
                // period.
                if ((rptFees.htThamSo["thuphi1lan"]?.ToString() ?? "") == "1")
                {
                    sClsSQL += $"                                                         AND      khocp2.khoaduoc IN (1,2) ";
                }
                else if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1" || ((rptFees.htThamSo["mabvbh"]?.ToString() ?? "") == "92004" && PostgreSQLConvert.ToDecimal(rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT) >= 201610))
                {
                    sClsSQL += $"                                                         AND      khocp2.khoaduoc IN (1,2) ";
                }
                else if ("|89015|".Contains(rptFees.htThamSo["mabvbh"]?.ToString() ?? ""))
                {
                    sClsSQL += $"                                                         AND      khocp2.khoaduoc IN (1,2) ";
                }
                else
                {
                    sClsSQL += $"                                                         AND      khocp2.khoaduoc = 1 ";
                }
                sClsSQL += $"                                                           ) ";
                sClsSQL += $" INNER JOIN  current.dmdoituong AS dt    ON dt.bhyt <> 3 ";
                if (rptFees.TongHopDV.DtBHYT != null && rptFees.TongHopDV.DtBHYT != "")
                {
                    // As in the service part, summary "(0)" also admits the drug lines the dtbhyt CASE
                    // above shows as group 0.
                    if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1" && rptFees.TongHopDV.DtBHYT == "(0)")
                    {
                        sClsSQL += $" AND     (dt.bhyt IN (0) OR (dt.bhyt IN (1,2) AND hd.bhyt = 0) OR (hd.kyhieu = 'TVT' AND hd.loaitoa = 2)) ";
                    }
                    else
                    {
                        sClsSQL += $" AND     dt.bhyt = ANY(:dtbhytlist) ";
                    }
                }
                sClsSQL += $"             AND                            CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END";
                sClsSQL += $" LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                sClsSQL += $" LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                sClsSQL += $" LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                sClsSQL += $" LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                sClsSQL += $"                                                                            substring(tc.makb from 1 for 1) = 'N'";
                sClsSQL += $"                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                sClsSQL += $"                                                                  END";
                sClsSQL += $"                                         AND cn.xoa = 0 ";
                sClsSQL += $" LEFT JOIN   (";
                sClsSQL += $"             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2  ";
                sClsSQL += $"             FROM    current.thuchi AS tc2 ";
                sClsSQL += $"             WHERE   tc2.xoa = 0 ";
                sClsSQL += $"                 AND tc2.loai IN ('pt','ttu','ttd') ";
                sClsSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc2.", true);
                sClsSQL += GetSQLVPNhathuoc(rptFees, "tc2");
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sClsSQL += $"               AND   tc2.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sClsSQL += $"               AND   tc2.noitru = 1 ";
                }
                // Same window helper as the outer query, given the tc2 columns.
                sClsSQL += "                  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc2.ngayct", "tc2.thangkt", "tc2.namkt") + " ";
                sClsSQL += $"               AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                sClsSQL += $"             GROUP BY tc2.mabn, tc2.makb ";
                sClsSQL += $"             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                sClsSQL += $" LEFT JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                sClsSQL += $" LEFT JOIN   current.dmdonvi dv2         ON dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sClsSQL += $"                                                                    THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                sClsSQL += $" LEFT JOIN   current.dmdoituong dt2      ON  CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sClsSQL += $"                                                  THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                sClsSQL += $" WHERE       tc.xoa = 0 ";
                // An insured toacon 1 drug line with hd.bhyt 1 is dropped here, even with a
                // positive chenhlech.
                sClsSQL += $"     AND     (hd.toacon IN (0,2) OR (hd.toacon = 1 AND dt.bhyt IN (0,4)) OR (hd.toacon = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 0))";
                sClsSQL += "    AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
                sClsSQL += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
                sClsSQL += GetSQLVPNhathuoc(rptFees, "tc");
                // Drug receipt-kind filter, without tachhd_ps.
                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                {
                    sClsSQL += " AND tc.loaibldv = 0 ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sClsSQL += " AND tc.loaibldv = 1";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                {
                    sClsSQL += " AND tc.loaibldv = 5 ";
                }
                else
                {
                    sClsSQL += " AND tc.loaibldv <> 5 ";
                }
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sClsSQL += " AND tc.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sClsSQL += " AND tc.noitru = 1 ";
                }
                if (rptFees.TongHopDV.MaBN != "")
                {
                    sClsSQL += $" AND tc.mabn = :mabn ";
                }
                if (rptFees.TongHopDV.SoID != "")
                {
                    sClsSQL += $" AND tc.makb = :soid ";
                }
                if (rptFees.TongHopDV.SoBL != "")
                {
                    sClsSQL += $" AND tc.sobl = :sobl ";
                }
                #endregion
                // Union of both parts, then the same FDW_SQL pass and parameter set as each period
                // above.
                sql = sVPSQL + " UNION ALL " + sClsSQL;
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
                cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
                cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaDV;
                cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaPhong;
                cmd.Parameters.Add(new NpgsqlParameter("maloaicls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaLoaiCLS;
                cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaCLS ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaBN ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("soid", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.SoID ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.SoBL ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("madvlist", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = SplitListValues(rptFees.TongHopDV.MaDV);
                cmd.Parameters.Add(new NpgsqlParameter("maloaiclslist", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = SplitListValues(rptFees.TongHopDV.MaLoaiCLS);
                cmd.Parameters.Add(new NpgsqlParameter("dtbhytlist", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Integer)).Value = ParseIntList(rptFees.TongHopDV.DtBHYT);

                da.SelectCommand = cmd;

                try
                {
                    TimeElapsed.Start("Lấy dữ liệu " + rptFees.rptCondition.strNoiTru);
                    // Fill runs once into the freshly created dt.
                    da.Fill(dt);
                    #region Sửa soctvphd và soctvp (trường hợp này cứ mỗi chỉ định bảo hiểm + viện phí)
                    // Same receipt-link reconciliation as in the per-period loop, run once over
                    // the whole result.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        DataView dv = new DataView(dt);
                        if (dt.Columns.Contains("soct_mabn_makb")) dt.Columns.Remove("soct_mabn_makb");
                        dt.Columns.Add($"soct_mabn_makb", typeof(string), $"[soct]+[mabn]+[makb]");
                        var ids = dv.ToTable(true, "soct_mabn_makb");
                        DataRow[] rowSelected = ids.Select();

                        string[] ret = Array.ConvertAll(rowSelected, row =>
                        {
                            return row["soct_mabn_makb"].ToString();
                        });

                        // A row whose soctvp receipt 'A1BK' was not fetched but whose soctvphd
                        // receipt was keeps soctvphd and has soctvp set to ''.
                        for (int i = dt.Rows.Count - 1; i >= 0; i--)
                        {
                            if (ret.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                && ret.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                && (dt.Rows[i]["soctvp"]?.ToString() ?? "") != (dt.Rows[i]["soctvphd"]?.ToString() ?? "")
                                && (dt.Rows[i]["hoadon"]?.ToString() ?? "") == "HOADON")
                            {
                                dt.Rows.Remove(dt.Rows[i]);
                            }
                            else if (!ret.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                            {
                                dt.Rows[i]["soctvphd"] = "";
                            }
                            else if (!ret.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                            {
                                dt.Rows[i]["soctvp"] = "";
                            }
                        }
                    }
                    #endregion
                    TimeElapsed.Stop();
                }
                catch (Exception ex)
                {
                    // Errors from Fill or the clean-up reach the caller.
                    throw ex;
                }
            }

            // Returns the shared dt field, which also carries the soct_mabn_makb column whenever
            // any rows were fetched.
            return dt;
        }

        /// <summary>
        /// Splits a comma list for text array parameters, trimming spaces and then single quotes
        /// from each item: "'A', 'B'" gives ["A", "B"]. NULL or "" gives one empty string, not an
        /// empty array.
        /// </summary>
        private static string[] SplitListValues(string value)
        {
            return (value ?? "").Split(',').Select(s => s.Trim().Trim('\'')).ToArray();
        }

        /// <summary>
        /// Turns a parenthesised integer list into an int array: "(0)" gives [0], "(1, 2)" gives
        /// [1, 2], NULL or "" gives []. Leading '(' and trailing ')' are stripped, empty items
        /// skipped, and any item int.Parse rejects throws FormatException.
        /// </summary>
        private static int[] ParseIntList(string value)
        {
            return (value ?? "").Trim().TrimStart('(').TrimEnd(')')
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.Parse(s.Trim()))
                .ToArray();
        }
    }
}
