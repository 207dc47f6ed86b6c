/*
 * Builds one PostgreSQL report query and stores it in sSQLKQ. The query lists charged clinical
 * services and, optionally, dispensed medicine and supplies for a receipt period. The constructor
 * turns each filter argument, and several settings read through LibraryApp.ClsThamSo.GetThamSo,
 * into SQL fragments held in the fter fields. It then splices those fragments into up to three
 * UNION ALL branches, wrapped by an outer select and a join to a per-visit percentage subquery.
 * The callform name decides the extra columns, the sort order and which branches are kept. The
 * finished text still contains named parameters such as :ngaybd, :ngaykt, :thangkt and :namkt,
 * which the caller must bind before running it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// All work happens in the constructor, and an instance is used only for its sSQLKQ text. The
    /// private fields are intermediate fragments that no other member reads.
    /// </summary>
    public class ReportChiPhi
    {

        /// <summary>
        /// Two-slot filters such as this one use index 0 in the service branches, where the order
        /// table is aliased cd, and index 1 in the medicine branch, where it is aliased hd. An
        /// empty string means no filter.
        /// </summary>
        private string[] fterMaDV = new string[2];
        private string fterNoiTru = "";
        private string fterLoaiBienLai = "";
        private string[] fterMaPhong = new string[2];
        private string fterSoBL = "";
        private string fterQuyen = "";
        private string fterKHCT = "";
        private string fterMaCLS = "";
        private string fterMaLoaiCLS = "";
        private string[] fterMaBN = new string[2];
        private string[] fterMaID = new string[2];
        private string fterMaDT = "";
        /// <summary>
        /// Appended last to the outer query, so it may only name columns of the chitiet derived
        /// table or the tables joined after it. When it is empty, rows come back unsorted.
        /// </summary>
        private string fterOrder = "";
        /// <summary>
        /// Placed inside the inner join on dmcls rather than in the where clause. A service whose
        /// kho is excluded loses its join, and that drops its row.
        /// </summary>
        private string fterKhoNotIn = "";
        private string[] fterDoiTuong = new string[2];
        private string fterBHYT_Thanh = "";
        private string fterDonGia = "";
        private string fterGiaBH = "";
        private string fterChenhLech = "";
        private string fterThanhTien = "";
        /// <summary>
        /// An extra OR alternative spliced into the thuchi join of the main service branch. It lets
        /// an order match a receipt through soctvphd as well as through soctvp.
        /// </summary>
        private string fterSoCTVPHD = "";
        /// <summary>
        /// Holds a complete extra branch that begins with union all and is appended after the main
        /// service branch. It stays empty when setting hdthudichvu is 0.
        /// </summary>
        private string fterHDThuDichVu = "";
        /// <summary>
        /// Index 0 adds columns to the outer select, index 1 adds the matching source columns
        /// inside each branch, and index 2 adds a join those columns need. The three must be set
        /// together, or the outer select names columns the branches do not produce.
        /// </summary>
        private string[] fterSELECT = new string[3];
        /// <summary>
        /// Left join to congno, added to the outer query after the phantram join. Only the
        /// FormChiTietTheoBN callforms set it.
        /// </summary>
        private string fterCongNo = "";
        /// <summary>
        /// Condition used in the subquery that decides which dmkhocp stores feed the medicine
        /// branch.
        /// </summary>
        private string fterThuPhi1Lan = "";

        /// <summary>
        /// The finished query text and the only public output. It is assigned once, as the
        /// constructor's last step.
        /// </summary>
        public string sSQLKQ = "";
        /// <summary>
        /// These four parts are joined in the order SELECT, CLS, THHUOC, JOIN. The first ends with
        /// "from (" and the last begins with ") chitiet", so they only form valid SQL together.
        /// </summary>
        private string sSQLSELECT = " ";
        private string sSQLCLS = "";
        private string sSQLTHHUOC = "";
        private string sSQLJOIN = "";

        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling each apostrophe, so O'Brien
        /// becomes O''Brien. The caller adds the surrounding quotes. A null stays null, and
        /// concatenating it gives an empty literal.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Turns a comma-separated list into quoted SQL literals for an IN clause. Items may be
        /// bare or single-quoted. Inside quotes a doubled apostrophe means one apostrophe and
        /// spaces are kept; outside quotes whitespace is dropped. For a, 'b c','d''e' the result is
        /// 'a','b c','d''e'. Empty input gives '', a trailing comma adds an empty item, and a null
        /// list throws NullReferenceException.
        /// </summary>
        private static string SqlTextList(string list)
        {
            var items = new List<string>();
            var item = new StringBuilder();
            // True between an opening apostrophe and its closing apostrophe.
            bool quoted = false;
            for (int i = 0; i < list.Length; i++)
            {
                char c = list[i];
                if (quoted)
                {
                    // Inside quotes every character is kept, including commas and spaces. A lone
                    // apostrophe closes the quote, and a doubled one is kept once, with i stepping
                    // past its second half.
                    if (c != '\'') item.Append(c);
                    else if (i + 1 < list.Length && list[i + 1] == '\'') { item.Append(c); i++; }
                    else quoted = false;
                }
                else if (c == '\'') quoted = true;
                else if (c == ',') { items.Add("'" + SqlText(item.ToString()) + "'"); item.Clear(); }
                else if (!char.IsWhiteSpace(c)) item.Append(c);
            }
            // The last item has no comma after it, so it is added after the loop. This is also why
            // empty input yields a single ''.
            items.Add("'" + SqlText(item.ToString()) + "'");
            return string.Join(",", items);
        }

        /// <summary>
        /// Parameters starting with Ma or So are filter values, and an empty string means no
        /// filter. For iNoiTru and iLoaiBienLai, 0 and 1 filter and any other value includes both.
        /// The steps must run in this order, because later fragments such as fterHDThuDichVu and
        /// the three branch strings copy earlier fields at the moment they are concatenated.
        /// </summary>
        public ReportChiPhi(int iNoiTru, int iLoaiBienLai, string sMaDV, string sMaPhong, string sSoBL, string sQuyen, string sKHCT, string sMaCLS, string sMaLoaiCLS, string sMaBN, string sMaID, string sKhoNotIn, string sMaDT, string callform)
        {

            // noitru
            if (iNoiTru == 0)
            {
                // This noitru filter and the loai filter below are appended to every branch,
                // including the medicine branch, because each branch joins thuchi as tc.
                fterNoiTru = " and tc.noitru = 0 ";
            }
            else if (iNoiTru == 1)
            {
                fterNoiTru = " and tc.noitru = 1 ";
            }
            else
            {
                fterNoiTru = " ";
            }

            // loai bien lai
            if (iLoaiBienLai == 0)
            {
                // bl comes from a left join, so coalesce maps receipts with no dmquyenbl match to
                // loai 0. Such rows appear under type 0 and never under type 1.
                fterLoaiBienLai = " and coalesce(bl.loai,0) = 0 ";
            }
            else if (iLoaiBienLai == 1)
            {
                fterLoaiBienLai = " and coalesce(bl.loai,0) = 1 ";
            }
            else
            {
                fterLoaiBienLai = "";
            }

            //doi tuong
            string thamso = LibraryApp.ClsThamSo.GetThamSo("bctonghop");
            // Decides how the doituong column is derived. Index 0 is used in the service branches
            // and index 1 in the medicine branch. Any value other than "1" uses the "0" form.
            if (thamso != "1")
            {
                // In this form, an order with loaixn 'ttd' is always reported under doituong 0,
                // whatever the patient category.
                fterDoiTuong[0] = " (case when cd.loaixn = 'ttd' then 0 else dt.bhyt end) as doituong ";
                fterDoiTuong[1] = " dt.bhyt as doituong ";
            }
            else if (thamso == "1")
            {
                // With bctonghop equal to 1, an item not billed to insurance (cd.bhyt or hd.bhyt =
                // 0) for category 1 or 2 is reported as 0. The medicine form also reports a TVT
                // prescription of loaitoa 2 as 0.
                fterDoiTuong[0] = " case when ((dt.bhyt in (1,2) and cd.bhyt = 0) or cd.loaixn = 'ttd') then 0 else dt.bhyt end as doituong ";
                fterDoiTuong[1] = " case when ((dt.bhyt in (1,2) and hd.bhyt = 0) or (hd.kyhieu = 'TVT' and hd.loaitoa = 2)) then 0 else dt.bhyt end as doituong ";
            }

            //Ma dv
            if (sMaDV == "")
            {
                fterMaDV[0] = "";
                fterMaDV[1] = "";
            }
            else
            {
                // Each value passes through SqlText before being quoted, so an apostrophe in the
                // input is doubled instead of ending the literal.
                fterMaDV[0] = " and cd.madv = '" + SqlText(sMaDV) + "' ";
                fterMaDV[1] = " and hd.madv = '" + SqlText(sMaDV) + "'";
            }

            //Ma phong
            if (sMaPhong == "")
            {
                fterMaPhong[0] = "";
                fterMaPhong[1] = "";

            }
            else
            {
                // coalesce makes a null maphong compare as '', so such rows never match a
                // non-empty filter.
                fterMaPhong[0] = " and coalesce(cd.maphong,'') = '" + SqlText(sMaPhong) + "' ";
                fterMaPhong[1] = " and coalesce(hd.maphong,'') = '" + SqlText(sMaPhong) + "' ";
            }

            //soBL
            if (sSoBL == "")
            {
                fterSoBL = "";
            }
            else
            {
                // Receipt numbers are compared as text, because SqlTextList quotes every item. For
                // example, 12, 13 becomes tc.sobl in ('12','13').
                fterSoBL = " and tc.sobl in (" + SqlTextList(sSoBL) + ") ";
            }

            //quyen
            if (sQuyen == "")
            {
                fterQuyen = "";
            }
            else
            {
                // The sQuyen value itself is not placed in the text; the query carries the :quyen
                // placeholder instead. The caller must bind it whenever sQuyen is non-empty, and
                // the same holds for :khct and :macls below.
                fterQuyen = " and tc.quyen in (:quyen) ";
            }

            //khct
            if (sKHCT == "")
            {
                fterKHCT = "";
            }
            else
            {
                fterKHCT = " and tc.khct in (:khct) ";
            }

            //ma cls
            if (sMaCLS == "")
            {
                fterMaCLS = "  ";
            }
            else
            {
                fterMaCLS = " and cd.macls in (:macls) ";
            }

            //maloaicls
            if (sMaLoaiCLS == "")
            {
                fterMaLoaiCLS = " ";
            }
            else
            {
                fterMaLoaiCLS = " and ls.maloai ='" + SqlText(sMaLoaiCLS) + "'";
            }

            //sMaBN
            if (sMaBN == "")
            {
                fterMaBN[0] = "  ";
                fterMaBN[1] = "  ";
            }
            else
            {
                // The patient filter works through cd.mabn in the service branches and hd.mabn in
                // the medicine branch. fterMaCLS and fterMaLoaiCLS have no index 1 form and are
                // not added to the medicine branch.
                fterMaBN[0] = " and cd.mabn in (" + SqlTextList(sMaBN) + ") ";
                fterMaBN[1] = " and hd.mabn in (" + SqlTextList(sMaBN) + ") ";

            }

            //ma id
            if (sMaID == "")
            {
                fterMaID[0] = " "; fterMaID[1] = " ";
            }
            else
            {
                // In the service branches, iNoiTru 0 matches ids against cd.makb, and any other
                // value, including the all-patients value, matches cd.maba. The medicine branch
                // always matches hd.makh.
                if (iNoiTru == 0)
                {
                    fterMaID[0] = " and cd.makb in (" + SqlTextList(sMaID) + ") ";
                    fterMaID[1] = " and hd.makh in (" + SqlTextList(sMaID) + ") ";
                }
                else
                {
                    fterMaID[0] = " and cd.maba in (" + SqlTextList(sMaID) + ") ";
                    fterMaID[1] = " and hd.makh in (" + SqlTextList(sMaID) + ") ";
                }
            }

            if (sMaDT == "")
            {
                fterMaDT = "";
            }
            else
            {
                // Applied to the outer query after the branches are unioned, so it filters the
                // computed doituong of service and medicine rows alike. It needs a :madt
                // parameter.
                fterMaDT = " where chitiet.doituong = :madt ";
            }

            //kho khong tinh
            if (sKhoNotIn == "")
            {
                fterKhoNotIn = "";
            }
            else
            {
                if (iNoiTru == 0)
                {
                    // Only whether sKhoNotIn is empty matters here. The exclusion list is fixed,
                    // and its fourth entry depends on iNoiTru.
                    fterKhoNotIn = " and ls.kho not in ('XN','HA','TT','KB') ";
                }
                else
                {
                    fterKhoNotIn = " and ls.kho not in ('XN','HA','TT','GB') ";
                }
            }

            //order

            fterOrder = "";
            // Reset before the callform chain, so a callform that matches no case gets no extra
            // columns, no extra join and no ordering.
            fterSELECT[0] = "";
            fterSELECT[1] = "";
            fterSELECT[2] = "";
            fterCongNo = "";

            // callform values are compared exactly, including letter case.
            if (callform == "RptChiPhiCLS" || callform == "RptChiPhiCLSTheoPhong")
            {
                fterOrder = " order by maloai ";
            }
            else if (callform == "RptChiPhiCLSChiTiet")
            {
                fterOrder = " order by macls ";
            }
            else if (callform == "RptChiPhiCLSChiTietTheoBN" || callform == "RptChiPhiCLSChiTietTheoBNTheoPhong"
                || callform == "RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong")
            {
                fterSELECT[0] = ",        chitiet.mabn, chitiet.makb, chitiet.hoten, chitiet.tuoi, chitiet.gtinh, chitiet.mathe, chitiet.diachi,          chitiet.sobl, chitiet.soct, chitiet.ngayct  ";

                // These columns reference cd and dk, which only the service branches define. Every
                // callform in this group is also in the final list that drops the medicine branch.
                // The age text appends T or N according to dvttuoi. mathe comes from dk for
                // outpatient orders and from cd otherwise.
                fterSELECT[1] = "        ,(tc.nguoigiao) AS hoten, (dk.tuoi ||' '|| (case when dk.dvttuoi = 2 then 'T' when dk.dvttuoi = 3 then 'N' else '' end)) AS tuoi" +
        "         , case when bn.gioitinh = 0 then 'Nữ' else 'Nam' end AS gtinh" +
        "         , case when cd.noitru = 0 then dk.mathe else cd.mathe end as mathe, bn.diachi, dk.madt, dt.tendt" +
        "         , tc.sobl, tc.soct, tc.ngayct::date  ";

                // The patient join reaches each branch through fterSELECT[2] and supplies
                // bn.gioitinh and bn.diachi.
                fterSELECT[2] = "      left join current.dmbenhnhan bn on cd.mabn = bn.mabn  ";
                fterOrder = " order by chitiet.ngayct  ";
                if (callform == "RptChiPhiCLSChiTietTheoBNTheoPhong" || callform == "RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong")
                {
                    // These two forms sort by card number instead of receipt date.
                    fterOrder = " order by chitiet.mathe  ";
                }
            }
            else if (callform == "RptChiPhiCLSChiTietTheoBNCPhi" || callform == "RptChiPhiCLSChiTietTheoBNTheoDoiTuong")
            {
                // Same as the previous group, plus tendt and an X in bhyt for orders billed to
                // insurance. Both callforms are also in the final list that drops the medicine
                // branch.
                fterSELECT[0] = ",        chitiet.mabn, chitiet.makb, chitiet.hoten, chitiet.tuoi, chitiet.gtinh, chitiet.mathe, chitiet.diachi,         chitiet.sobl, chitiet.soct, chitiet.ngayct, chitiet.tendt, chitiet.bhyt  ";

                fterSELECT[1] = "        ,(tc.nguoigiao) AS hoten, (dk.tuoi ||' '|| (case when dk.dvttuoi = 2 then 'T' when dk.dvttuoi = 3 then 'N' else '' end)) AS tuoi" +
        "         , case when bn.gioitinh = 0 then 'Nữ' else 'Nam' end AS gtinh" +
        "         , case when cd.noitru = 0 then dk.mathe else cd.mathe end as mathe, bn.diachi, dk.madt, dt.tendt" +
        "         , tc.sobl, tc.soct, tc.ngayct::date" +
        "         , case when cd.bhyt = 0 then '' else 'X' end as bhyt  ";

                fterSELECT[2] = "      left join current.dmbenhnhan bn on cd.mabn = bn.mabn  ";
                fterOrder = " order by chitiet.ngayct  ";
            }
            else if (callform == "RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN" || callform == "RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop")
            {
                // These columns also read cn, so they depend on the fterCongNo join set below
                // reaching the outer query. The ledger values come from congno, not from the
                // branches.
                fterSELECT[0] = ",        chitiet.mabn, chitiet.makb, chitiet.tendt, chitiet.hoten, chitiet.diachi,         chitiet.sobl, chitiet.ngayct, cn.tamung as tamung, cn.thu as thucthu,          cn.miengiam as miengiamcn, cn.thatthu as thatthu, cn.chi as hoanung,         chitiet.ngayvv, chitiet.ngayrv, chitiet.maxa,          chitiet.loaibienlai  ";
                if (iNoiTru == 0)
                {
                    fterSELECT[1] = @",        dt.tendt, (tc.nguoigiao) as hoten, bn.diachi,         tc.sobl,tc.ngayct, nt.ngayvv::date, nt.ngayrv::date, bn.maxa,           coalesce(tc.loaibldv,0) as loaibienlai  ";

                    fterSELECT[2] = "      left join current.dmbenhnhan bn on bn.mabn = dk.mabn  ";
                }
                else
                {
                    fterSELECT[1] = @",        dt.tendt, (tc.nguoigiao) as hoten, bn.diachi,         tc.sobl,tc.ngayct, nt.ngayvv::date, nt.ngayrv::date, bn.maxa,           coalesce(tc.loaibldv,0) as loaibienlai  ";

                    fterSELECT[2] = "      left join current.dmbenhnhan bn on bn.mabn = dk.mabn  ";
                }

                // Sorting by patient, visit and receipt keeps each visit's receipts together.
                fterOrder = " order by chitiet.mabn, chitiet.makb, chitiet.sobl ";
                // The congno row is matched on makb for outpatient rows and on maba for inpatient
                // rows, in both cases against chitiet.makb, which carries tc.makb. Only rows with
                // xoa = 0 join.
                fterCongNo = "  left join current.congno cn on (chitiet.mabn = cn.mabn and ((cn.makb = chitiet.makb and chitiet.noitru = 0) or (cn.maba = chitiet.makb and chitiet.noitru = 1)) and cn.xoa = 0)  ";
            }

            // Any value other than "0" takes the service-receipt pricing path and adds the extra
            // branch.
            string hdthudv = LibraryApp.ClsThamSo.GetThamSo("hdthudichvu");
            if (hdthudv != "0")
            {
                if (iLoaiBienLai == 0)
                {
                    // Ordinary orders (dichvu 0) keep their full dongia. dichvu 1 orders show
                    // dongia minus chenhlech, or 0 for outpatients of category 0 or 4.
                    fterDonGia = " case when coalesce(cd.dichvu,0) = 0 then cd.dongia " +
        "      when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4) and cd.noitru = 0) then 0 " +
        "      else (coalesce(cd.dongia,0) - coalesce(cd.chenhlech,0))  end as dongia, ";

                    // When the high-tech cap applies, giabh is reported as 0. Example: giabh
                    // 2,000,000, soluong 1 and ptthu 20 give 2,000,000*80*0.01 = 1,600,000, which
                    // exceeds tienthu_ktc 1,000,000. So giabh becomes 0 if cd.ktcao = 1, cd.bhyt =
                    // 1, dt.bhyt is 1 or 2 and macc is not QN.
                    fterGiaBH = " case when (" +
                        "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                        "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                        "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                        "            ) " +
                        "       then 0 " +
                        "       else cd.giabh end as giabh, ";

                    // Companion of the giabh case above. Under the same condition chenhlech
                    // becomes giabh*soluong minus tienthu_ktc, which is 1,000,000 in that example,
                    // and otherwise 0. Both expressions must keep identical conditions.
                    string case_chenhlech = " (case when (" +
                        "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                        "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                        "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                        "            ) " +
                        "       then ((cd.giabh * cd.soluong) - dk.tienthu_ktc) " +
                        "       else 0 end) ";

                    fterChenhLech = " case when coalesce(cd.dichvu,0) = 0 then " + case_chenhlech + "      when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4) and cd.noitru = 0) then 0 " +
        "       else (0)  end as chenhlech, ";

                    // For dichvu 1 orders, thanhtien drops soluong times chenhlech. For example,
                    // thanhtien 300,000 with 2 units and chenhlech 50,000 reports 200,000.
                    fterThanhTien = " case when coalesce(cd.dichvu,0) = 0 then cd.thanhtien " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4) and cd.noitru = 0) then 0 " +
        "       else (cd.thanhtien - (cd.soluong * cd.chenhlech))  end as thanhtien, ";

                    // Type 0 receipts match orders only through soctvp, so no extra OR is added to
                    // the thuchi join.
                    fterSoCTVPHD = "";

                    fterBHYT_Thanh = " (CASE WHEN (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB' ) THEN 0 ELSE COALESCE(cd.bhyt,1) END) as bhyt_thanh, ";
                    // Setting value 4 replaces the type 0 expressions. dongia and thanhtien become
                    // 0, while giabh and chenhlech keep the high-tech cap logic.
                    if (hdthudv == "4")
                    {
                        fterDonGia = " (0) as dongia, ";

                        fterGiaBH = " case when (" +
                            "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                            "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                            "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                            "            ) " +
                            "       then 0 " +
                            "       else cd.giabh end as giabh, ";

                        fterChenhLech = " (case when (" +
                            "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                            "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                            "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                            "            ) " +
                            "       then ((cd.giabh * cd.soluong) - dk.tienthu_ktc) " +
                            "       else 0 end) as chenhlech, ";

                        fterThanhTien = " (0) as thanhtien, ";

                        fterSoCTVPHD = "";
                        fterBHYT_Thanh = " (CASE WHEN (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB' ) THEN 0 ELSE COALESCE(cd.bhyt,1) END) as bhyt_thanh, ";
                    }
                }
                else if (iLoaiBienLai == 1)
                {
                    // For type 1 receipts, ordinary orders show 0 everywhere. dichvu 1 orders of
                    // category 0 or 4 show their full price, and other orders show chenhlech as
                    // dongia and chenhlech times soluong as thanhtien. This mabvbh variant differs
                    // only in limiting the full-price case to outpatients (cd.noitru = 0).
                    if (LibraryApp.ClsThamSo.GetThamSo("mabvbh") == "92004")
                    {
                        fterDonGia = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4) and cd.noitru = 0) then cd.dongia " +
        "       else cd.chenhlech  end as dongia, ";

                        fterGiaBH = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       else 0  end as giabh, ";

                        fterChenhLech = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4) and cd.noitru = 0) then 0 " +
        "       else 0  end as chenhlech, ";

                        fterThanhTien = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4) and cd.noitru = 0) then cd.thanhtien " +
        "       else cd.chenhlech*cd.soluong  end as thanhtien, ";
                        // Lets a type 1 receipt also match orders whose soctvphd equals its soct
                        // and whose soctvp is not empty.
                        fterSoCTVPHD = " or (cd.soctvphd = tc.soct and cd.soctvp <> '') ";

                        // bhyt_thanh is forced to 0, so type 1 receipt rows never count as
                        // insured.
                        fterBHYT_Thanh = " 0 as bhyt_thanh, ";
                    }
                    else
                    {
                        fterDonGia = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4)) then cd.dongia " +
        "       else cd.chenhlech  end as dongia, ";

                        fterGiaBH = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       else 0  end as giabh, ";

                        fterChenhLech = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4)) then 0 " +
        "       else 0  end as chenhlech, ";

                        fterThanhTien = " case when coalesce(cd.dichvu,0) = 0 then 0 " +
        "       when (coalesce(cd.dichvu,0) = 1 and dt.bhyt in (0,4)) then cd.thanhtien " +
        "       else cd.chenhlech*cd.soluong  end as thanhtien, ";
                        fterSoCTVPHD = " or (cd.soctvphd = tc.soct and cd.soctvp <> '') ";

                        fterBHYT_Thanh = " 0 as bhyt_thanh, ";
                    }

                    // This runs after the mabvbh choice and overrides every fragment, so with
                    // setting 4 the result does not depend on mabvbh. Order values are used
                    // unchanged, and the extra soctvphd match also requires cd.loaixn = tc.loai.
                    if (hdthudv == "4")
                    {
                        fterDonGia = " cd.dongia, ";

                        fterGiaBH = "  (0) as giabh, ";

                        fterChenhLech = " cd.chenhlech, ";

                        fterThanhTien = " cd.thanhtien, ";

                        fterSoCTVPHD = " or (cd.loaixn = tc.loai and cd.soctvphd = tc.soct and cd.soctvp <> '') ";
                        fterBHYT_Thanh = " (CASE WHEN (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB' ) THEN 0 ELSE COALESCE(cd.bhyt,1) END) as bhyt_thanh, ";
                    }
                }
                else
                {
                    // Any iLoaiBienLai other than 0 or 1 uses the stored order values, with the
                    // high-tech excess added on top of cd.chenhlech.
                    fterDonGia = " cd.dongia, ";

                    fterGiaBH = " case when (" +
                        "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                        "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                        "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                        "            ) " +
                        "       then 0 " +
                        "       else cd.giabh end as giabh, ";

                    // With the earlier numbers and cd.chenhlech 100,000, chenhlech becomes 100,000
                    // + 1,000,000 = 1,100,000 when the cap applies.
                    fterChenhLech = " case when (" +
                        "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                        "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                        "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                        "            ) " +
                        "       then cd.chenhlech + ((cd.giabh * cd.soluong) - dk.tienthu_ktc) " +
                        "       else cd.chenhlech end as chenhlech, ";

                    fterThanhTien = " cd.thanhtien, ";

                    fterSoCTVPHD = " ";
                    fterBHYT_Thanh = " (CASE WHEN (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB' ) THEN 0 ELSE COALESCE(cd.bhyt,1) END) as bhyt_thanh, ";
                }

                // Column expressions for the extra branch. By default only the chenhlech part
                // counts: dongia and thanhtien equal chenhlech*soluong, and giabh and chenhlech
                // are 0. Unnamed expressions still line up, because UNION ALL takes column names
                // from the first branch.
                string _case_dongia1 = " cd.chenhlech*cd.soluong as dongia , ";
                string _case_giabh = " 0, ";
                string _case_chenhlech = " 0, ";
                string _case_thanhtien = " cd.chenhlech*cd.soluong as thanhtien, ";
                string _case_miengiam = " (0) as miengiam, ";

                if (hdthudv == "4")
                {
                    // With setting 4, orders not billed to insurance (cd.bhyt = 0) report their
                    // stored values, and insured orders keep the chenhlech-only figures.
                    _case_dongia1 = " case when cd.bhyt = 0 then cd.dongia else cd.chenhlech*cd.soluong end as dongia, ";
                    _case_giabh = "  case when cd.bhyt = 0 then cd.giabh else 0 end as giabh, ";
                    _case_chenhlech = " case when cd.bhyt = 0 then cd.chenhlech else 0 end as chenhlech, ";
                    _case_thanhtien = " case when cd.bhyt = 0 then cd.thanhtien else cd.chenhlech*cd.soluong end as thanhtien, ";
                    _case_miengiam = " case when cd.bhyt = 0 then cd.thanhtienmg else 0 end as miengiam, ";
                }
                // Built now from fields set earlier, so later changes to those fields do not reach
                // it. It joins thuchi through soctvphd, requiring loaibldv 1 and an empty soctvp,
                // and always reports bhyt_thanh 0. Its columns must match sSQLCLS in count and
                // order for UNION ALL. Its join does not compare cd.makb or cd.maba with tc.makb.
                fterHDThuDichVu = " union all " +
        "  select " + fterDoiTuong[0] + ", ls.maloai, loaicls.tenloai, khocls.kho, khocls.diengiai, " +
        "        cd.macls, 0 as bhyt_thanh, " +
        "        case when (tc.makb like 'N%' or tc.noitru = 1) then COALESCE(nt.vanchuyen,0) else COALESCE(dk.vanchuyen,0) end as vanchuyen, cd.soluong, " +
        "        " + _case_dongia1 + "        " + _case_giabh + "        " + _case_chenhlech + "        " + _case_thanhtien + "        " + _case_miengiam + "        tc.mabn, tc.makb , coalesce(case when tc.noitru = 0 then dk.tuyen else nt.tuyen end,0) as tuyen, ls.tencls, " +
        "        tc.noitru, coalesce(loaipt.tenloai,'') as tenloaipt, " +
        "        cd.madv, dv.tendv, (cd.madv ||'-'||cd.macls) as madvmacls, (cd.madv ||'-'||ls.maloai) as madvmaloai  " + fterSELECT[1] +
        " from current.chidinhcls cd " +
        "      inner join current.thuchi tc on tc.xoa = 0 and cd.mabn = tc.mabn and tc.noitru = cd.noitru " +
        "                                   and (coalesce(cd.soctvp,'') = '' and tc.soct = cd.soctvphd and tc.loaibldv = 1) " +
        "      inner join current.dmdoituong dt on cd.madt = dt.madt " +
        "      inner join current.dmcls ls on (cd.macls = ls.macls " + fterKhoNotIn + ") " +
        "      inner join current.dmkhocls khocls on khocls.kho = ls.kho " +
        "      left join current.psdangky dk on dk.makb = cd.makb and dk.mabn = cd.mabn " +
        "     inner join current.dmloaicls loaicls on ls.maloai = loaicls.maloai " +
        "      left join current.dmquyenbl bl on tc.quyen = bl.quyen and tc.khct = bl.kyhieu " +
        "      left join current.bnnoitru nt on dk.mabn = nt.mabn and dk.makb = nt.makb " +
        "      inner join current.dmdonvi dv on (cd.madv = dv.madv and dv.loaidv = 1) " +
        "      left join current.dmloaipt loaipt on ls.maloaipt = loaipt.maloai " + fterSELECT[2] +
        " where cd.xoa = 0 " +
        "   and tc.ngayct::date >= :ngaybd " +
        "   and tc.ngayct::date <= :ngaykt " +
        "   and tc.thangkt = :thangkt " +
        "   and tc.namkt = :namkt " +
        "   and (cd.toacon = 0 " +
        "                      OR (cd.toacon = 1 and dt.bhyt = 0) " +
        "                      OR (cd.toacon = 1 and cd.bhyt = 0) " +
        "      )" +
        "  and dt.bhyt <> 3 " + fterMaDV[0] + fterMaPhong[0] + fterSoBL + fterQuyen + fterKHCT + fterMaCLS + fterMaLoaiCLS + fterNoiTru + fterLoaiBienLai + fterMaBN[0] + fterMaID[0];
            }
            else
            {
                // With the setting at 0, orders keep their stored dongia and thanhtien, the
                // high-tech excess is added to chenhlech, and no extra branch is emitted.
                fterDonGia = " cd.dongia, ";

                fterGiaBH = " case when (" +
                      "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                      "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                      "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                      "            ) " +
                      "       then 0 " +
                      "       else cd.giabh end as giabh, ";

                fterChenhLech = " case when (" +
                    "            dk.tienthu_ktc > 0 and cd.ktcao = 1 " +
                    "            and (cd.giabh * cd.soluong *(100-dk.ptthu)*0.01) > dk.tienthu_ktc " +
                    "            and cd.bhyt = 1 and dt.bhyt in (1, 2) and dk.macc <> 'QN' " +
                    "            ) " +
                    "       then cd.chenhlech + ((cd.giabh * cd.soluong) - dk.tienthu_ktc) " +
                    "       else cd.chenhlech end as chenhlech, ";

                fterThanhTien = " cd.thanhtien, ";

                fterSoCTVPHD = " ";
                if (LibraryApp.ClsThamSo.GetThamSo("vpclstudobhyt") == "0")
                {
                    fterBHYT_Thanh = " (CASE WHEN (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB' ) THEN 0 ELSE COALESCE(cd.bhyt,1) END) as bhyt_thanh, ";
                }
                else
                {
                    fterBHYT_Thanh = " (CASE WHEN (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB' ) THEN 0 ELSE COALESCE(cd.bhyt,1) END) as bhyt_thanh, ";
                }

                fterHDThuDichVu = "";
            }

            //thuphi1lan: 0 = kho duoc, 1 = kho vat tu
            string thuphi1lan = LibraryApp.ClsThamSo.GetThamSo("thuphi1lan");
            string vpnhathuoc = LibraryApp.ClsThamSo.GetThamSo("vpnhathuoc");
            // Chooses which store class the medicine branch reads from. vpnhathuoc 1 widens the
            // default to classes 1 and 2, and any unrecognised thuphi1lan value falls back to
            // class 1.
            if (thuphi1lan == "0")
            {
                fterThuPhi1Lan = " khocp2.khoaduoc = 1 ";
                if (vpnhathuoc == "1")
                {
                    fterThuPhi1Lan = " khocp2.khoaduoc in (1,2) ";
                }
            }
            else if (thuphi1lan == "1")
            {
                fterThuPhi1Lan = " khocp2.khoaduoc = 2 ";
            }
            else
            {
                fterThuPhi1Lan = " khocp2.khoaduoc = 1 ";
            }

            // Outer select over the unioned rows. It adds ptthu from the phantram subquery,
            // recomputes madvmacls and madvmaloai, and ends by opening the derived table that
            // sSQLJOIN closes.
            sSQLSELECT = "  select chitiet.doituong, chitiet.maloai, chitiet.tenloai, chitiet.kho, chitiet.diengiai, " +
        "        chitiet.macls,chitiet.bhyt_thanh,chitiet.vanchuyen, phantram.ptthu, chitiet.soluong, " +
        "        chitiet.dongia,chitiet.giabh, chitiet.chenhlech, chitiet.thanhtien, chitiet.miengiam, " +
        "        chitiet.tuyen, chitiet.tencls, chitiet.noitru, chitiet.tenloaipt, " +
        "        chitiet.madv, chitiet.tendv, (chitiet.madv||'-'||chitiet.macls) as madvmacls, (chitiet.madv||'-'||chitiet.maloai) as madvmaloai  " + fterSELECT[0] + " " +
        " from (";

            // Main service branch. Each order in chidinhcls joins its receipt in thuchi through
            // loaixn and soctvp, or through the fterSoCTVPHD alternative. The visit key is
            // compared as cd.maba for inpatient receipts or makb starting with N, and as cd.makb
            // otherwise. Sub-prescription rows (toacon 1) stay only when uninsured by category or
            // by order, and category bhyt 3 is always excluded.
            sSQLCLS = "  select " + fterDoiTuong[0] + ", ls.maloai, loaicls.tenloai, khocls.kho, khocls.diengiai,  " +
        "        cd.macls,  " + fterBHYT_Thanh + "        case when (tc.makb like 'N%' or tc.noitru = 1) then COALESCE(nt.vanchuyen,0) else COALESCE(dk.vanchuyen,0) END as vanchuyen, cd.soluong, " +
        "        " + fterDonGia + "        " + fterGiaBH + "        " + fterChenhLech + "        " + fterThanhTien + "        coalesce(cd.thanhtienmg,0) as miengiam, " +
        "        tc.mabn, tc.makb , coalesce(case when tc.noitru = 0 then dk.tuyen else nt.tuyen end,0) as tuyen, ls.tencls, " +
        "        tc.noitru, coalesce(loaipt.tenloai,'') as tenloaipt, " +
        "        cd.madv, dv.tendv, (cd.madv ||'-'||cd.macls) as madvmacls, (cd.madv ||'-'||ls.maloai) as madvmaloai  " + fterSELECT[1] +
        " from current.chidinhcls cd " +
        "      inner join current.thuchi tc on tc.xoa = 0 and cd.mabn = tc.mabn and tc.noitru = cd.noitru  " +
        "                                   and ((cd.loaixn = tc.loai and cd.soctvp = tc.soct ) " + fterSoCTVPHD +
        "                                       )" +
        "                                   and case when (tc.noitru = 1 or substring(tc.makb from 1 for 1) = 'N') then cd.maba = tc.makb else cd.makb = tc.makb end" +
        "      inner join current.dmdoituong dt on cd.madt = dt.madt " +
        "      inner join current.dmcls ls on (cd.macls = ls.macls " + fterKhoNotIn + ") " +
        "      inner join current.dmkhocls khocls on khocls.kho = ls.kho " +
        "      left join current.psdangky dk on dk.makb = cd.makb and dk.mabn = cd.mabn " +
        "     inner join current.dmloaicls loaicls on ls.maloai = loaicls.maloai " +
        "      left join current.dmquyenbl bl on tc.quyen = bl.quyen and tc.khct = bl.kyhieu " +
        "      left join current.bnnoitru nt on dk.mabn = nt.mabn and dk.makb = nt.makb " +
        "      inner join current.dmdonvi dv on (cd.madv = dv.madv and dv.loaidv = 1) " +
        "      left join current.dmloaipt loaipt on ls.maloaipt = loaipt.maloai  " + fterSELECT[2] +
        " where cd.xoa = 0 " +
        "   and tc.ngayct::date >= :ngaybd " +
        "   and tc.ngayct::date <= :ngaykt " +
        "   and tc.thangkt = :thangkt " +
        "   and tc.namkt = :namkt " +
        "   and (cd.toacon = 0 " +
        "                      OR (cd.toacon = 1 and dt.bhyt = 0) " +
        "                      OR (cd.toacon = 1 and cd.bhyt = 0) " +
        "      )" +
        "  and dt.bhyt <> 3 " + fterMaDV[0] + fterMaPhong[0] + fterSoBL + fterQuyen + fterKHCT + fterMaCLS + fterMaLoaiCLS + fterMaBN[0] + fterMaID[0] + fterNoiTru + fterLoaiBienLai + fterHDThuDichVu;

            // Medicine and supply branch from pshdxn. Each line reports soluong and dongia as 1,
            // with the money in giabh and thanhtien. The insured amount is used when giabhyt > 0,
            // the category is 1 or 2 and the line is insured. Lines of loaixn nkt or ttt are
            // negated, so 50,000 becomes -50,000. chenhlech is negative for nkt or ttt, positive
            // for xbb, else 0. Only receipts with tc.loai pt or ttu count.
            sSQLTHHUOC = "  union all" +
        "  select " + fterDoiTuong[1] + " , loaikho.kho as maloai, loaikho.diengiai as tenloai, (case when hh.kho <> '03' then 'THUOC' else 'VTTH' end) as kho, 'Thuốc + VTYT' as diengiai," +
        "         hd.mahh as macls, case when (hd.kyhieu = 'TVT' and hd.loaitoa = 2) then 0 else hd.bhyt end as bhyt_thanh, 0::NUMERIC as vanchuyen, 1::NUMERIC as soluong," +
        "         1::NUMERIC as dongia," +
        "         (case when hd.loaixn in ('nkt','ttt') then -" +
        "   (case when ( hd.giabhyt > 0 and dt.bhyt in (1,2) and hd.bhyt = 1 ) then hd.thanhtienbhyt else hd.thanhtien end)" +
        "                                               else" +
        "     (case when ( hd.giabhyt > 0 and dt.bhyt in (1,2) and hd.bhyt = 1 ) then hd.thanhtienbhyt else hd.thanhtien end)" +
        "                    end)" +
        "         as giabh," +
        "         (case when hd.loaixn in ('nkt','ttt') and ( hd.giabhyt > 0 and dt.bhyt in (1,2) and hd.bhyt = 1 ) then -(hd.thanhtien - hd.thanhtienbhyt)" +
        "               when hd.loaixn in ('xbb')       and ( hd.giabhyt > 0 and dt.bhyt in (1,2) and hd.bhyt = 1 ) then  (hd.thanhtien - hd.thanhtienbhyt)" +
        "               else 0::NUMERIC" +
        "                    end)" +
        "         as chenhlech," +
        "         (case when hd.loaixn in ('nkt','ttt') then -" +
        "   (case when ( hd.giabhyt > 0 and dt.bhyt in (1,2) and hd.bhyt = 1 ) then hd.thanhtienbhyt else hd.thanhtien end)" +
        "                                                else" +
        "     (case when ( hd.giabhyt > 0 and dt.bhyt in (1,2) and hd.bhyt = 1 ) then hd.thanhtienbhyt else hd.thanhtien end)" +
        "                    end)" +
        "         as thanhtien," +
        "         0::NUMERIC as miengiam," +
        "         tc.mabn, tc.makb , 0 as tuyen, '' as tencls," +
        "         tc.noitru, '' as tenloaipt," +
        "         hd.madv, dv.tendv, (hd.madv||'-'||hd.mahh) as madvmacls, (hd.madv||'-'||loaikho.kho) as madvmaloai  " + fterSELECT[1] +
        " from current.pshdxn hd" +
        "       inner join current.thuchi tc on tc.xoa = 0 and tc.soct = hd.soctvp and tc.noitru = hd.noitru" +
        "                                                  and tc.makb = hd.makh" +
        "                                                  and tc.mabn = hd.mabn" +
        "       inner join current.dmthuoc hh on hh.mahh = hd.mahh and hd.khochan in (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 WHERE " + fterThuPhi1Lan + " and khocp2.loai = 1)" +
        "      inner join current.dmdoituong dt on (CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END)" +
        "       inner join current.dmloaikhoql loaikho on loaikho.kho = hh.kho" +
        "       left join current.dmquyenbl bl on tc.quyen = bl.quyen and tc.khct = bl.kyhieu" +
        "       left join current.psdangky dk on (dk.mabn = hd.mabn and (dk.maba = hd.makh or dk.makb = hd.makh))" +
        "       left join current.bnnoitru nt on dk.mabn = nt.mabn and dk.makb = nt.makb" +
        "       inner join current.dmdonvi dv on (hd.madv = dv.madv and dv.loaidv = 1)  " + fterSELECT[2] +
        " where hd.xoa = 0" +
        "    AND COALESCE(hd.kyhieu,'') <> 'TMO'" +
        "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1)" +
        "   and tc.loai IN ('pt','ttu')" +
        "    and tc.ngayct::date >= :ngaybd" +
        "    and tc.ngayct::date <= :ngaykt" +
        "    and tc.thangkt = :thangkt" +
        "    and tc.namkt = :namkt" +
        "    and (hd.toacon = 0" +
        "                       OR (hd.toacon = 1 and dt.bhyt = 0)" +
        "                      OR (hd.toacon = 1 and hd.bhyt = 0)" +
        "       )" +
        "  and dt.bhyt <> 3" + fterMaDV[1] + fterMaPhong[1] + fterSoBL + fterQuyen + fterKHCT + fterNoiTru + fterLoaiBienLai + fterMaBN[1] + fterMaID[1];

            // Closes the derived table and left joins the highest ptthu per patient and visit
            // among the period's non-deleted receipts, ignoring 100. Rows without such a receipt
            // get a null ptthu. fterCongNo, fterMaDT and fterOrder follow in the order SQL
            // requires: joins, then where, then order by.
            sSQLJOIN = "        ) chitiet" +
        "  left join (select tc2.mabn, tc2.makb, max(tc2.ptthu) as ptthu" +
        "             from current.thuchi tc2" +
        "             where tc2.xoa = 0" +
        "               and tc2.ngayct::date >= :ngaybd" +
        "               and tc2.ngayct::date <= :ngaykt" +
        "               and tc2.thangkt = :thangkt" +
        "               and tc2.namkt = :namkt" +
        "               and tc2.ptthu <> 100" +
        "             group by tc2.mabn, tc2.makb" +
        "             ) phantram on chitiet.mabn = phantram.mabn and chitiet.makb = phantram.makb  " + fterCongNo + " " + fterMaDT + " " + fterOrder;

            // Detail callforms report service rows only, so the medicine branch is dropped. This
            // also keeps the cd references in their fterSELECT[1] columns out of the medicine
            // branch, which has no cd alias.
            if (callform == "RptChiPhiCLSChiTiet" || callform == "RptChiPhiCLSChiTietTheoBN" || callform == "RptChiPhiCLSChiTietTheoBNCPhi"
                || callform == "RptChiPhiCLSChiTietTheoBNTheoDoiTuong" || callform == "RptChiPhiCLSChiTietTheoBNTheoPhong"
                || callform == "RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong")
            {
                sSQLTHHUOC = "";
            }
            else if (callform == "RptChiPhiCLS_Thuoc")
            {
                // The medicine-only report drops both service branches, since the extra branch is
                // part of sSQLCLS. The leading union all is removed so the derived table starts
                // with select.
                sSQLCLS = "";
                sSQLTHHUOC = sSQLTHHUOC.Replace(" union all ", " ");
            }

            // Any other callform keeps both the service branches and the medicine branch.
            sSQLKQ = sSQLSELECT + sSQLCLS + sSQLTHHUOC + sSQLJOIN;
        }

    }
}
