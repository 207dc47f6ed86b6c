/*
 * Builds PostgreSQL SELECT text over current.thuchi for a receipts-and-expenses listing and runs
 * it into table "thuchi" of a new DataSet. All query blocks share one column list and the same
 * time, staff, drug-store, area and object filters. The run statement is either the sqlThuTamUng
 * block alone or the service-receipt block UNION ALL the sqlThuTamUng block. Which one is used
 * depends on the inpatient choice and the receipt/expense kind. After the fill, a "Tiền công khám"
 * total row from TienCK may be added. The fields rptFees, ds, cmd, conn and da are shared with the
 * rest of the partial class, and conn and da must already exist.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;

using Npgsql;
using NpgsqlTypes;
using LibraryApp;
using HosFees.DataAccess;
using OTH.Adapter;
using OTH.Common;
using OTH.Entity;
using OTH.XForms;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region Báo cáo bảng kê thu chi theo dịch vụ y tế
        /// <summary>
        /// Báo cáo bảng kê thu chi theo dịch vụ y tế
        /// </summary>
        /// <param name="entity">HosFees.DataAccessV2.RptFees</param>
        /// <returns></returns>
        public DataSet BangKeThuChi(IEntity entity)
        {
            // The cast throws InvalidCastException for any other IEntity type. The result goes
            // into the shared rptFees field, so the other members of this class read these
            // settings.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();

            #region Lấy biên lai dịch vụ (xóa: 0 có loaixn = 'xbl')
            string sqlBienLaiDichVu;
            sqlBienLaiDichVu = " ";
            sqlBienLaiDichVu = "";
            // The select list must match the other blocks in column count and order for UNION ALL.
            // Because of that, tamung, chi and thucthu_dongchitracls are written here as 0.
            sqlBienLaiDichVu += " SELECT        tc.mabn, tc.makb, (ct.tenkhbl) AS hoten, ";
            // Age text is tuoibl plus a space plus a suffix picked by dvttuoibl. For example,
            // tuoibl 5 with unit 2 gives "5 Th", while an unmatched unit gives "5 " with a
            // trailing space.
            sqlBienLaiDichVu += "               (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi, ";
            sqlBienLaiDichVu += "               tc.madt AS madt, dt1.tendt, dt1.bhyt, tc.madv, dv1.tendv, ct.diachibl as diachi, ";
            sqlBienLaiDichVu += "               tc.soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, ";
            sqlBienLaiDichVu += "               0 AS tamung,  ";
            sqlBienLaiDichVu += "               tc.thucthu, ";
            sqlBienLaiDichVu += "               0 AS chi,  ";
            sqlBienLaiDichVu += "               tc.tenmay, (tc.quyen || '-' || tc.khct) as quyenbl, ";
            // A rate of 100 or 0 is shown as NULL, so only partial rates print. For example, 80
            // becomes "80%".
            sqlBienLaiDichVu += "               CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE tc.ptthu||'%'  END as ptthu, ";
            // A null loaibldv counts as 0, so it falls to 'Biên lai'. Only the value 1 gives 'Hóa
            // đơn'.
            sqlBienLaiDichVu += "               (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai, ";
            sqlBienLaiDichVu += "               0 AS thucthu_dongchitracls, ";
            // Both insurance amounts are null-coalesced before adding. With thucthubh 0 and
            // thucthubh_bh2 null, the sum is 0, which gives 'Viện phí'. Any positive sum gives
            // 'Đồng chi trả BHYT'.
            sqlBienLaiDichVu += "               CASE WHEN COALESCE(tc.thucthubh,0) + COALESCE(tc.thucthubh_bh2,0) > 0 THEN 'Đồng chi trả BHYT' ELSE 'Viện phí' END AS DongChiTraBHYT, ";
            // The template uses {0} for both the source column and the alias, so the coalesced
            // value keeps the column's own name in the result.
            sqlBienLaiDichVu += ClsExtensionMethods.toVFormat("               COALESCE(tc.{0}, 0) AS {0}, ", "thucthu_pay");
            sqlBienLaiDichVu += ClsExtensionMethods.toVFormat("               COALESCE(tc.{0}, '') AS {0}, ", "hinhthucthanhtoan");
            // This column has no trailing comma, so it closes the select list that every earlier
            // line leaves open with a comma.
            sqlBienLaiDichVu += "              '' as chuan_sql ";
            sqlBienLaiDichVu += " FROM          current.thuchi tc ";
            // This is an inner join, so receipts with no undeleted 'xbl' chungtu row are dropped.
            // Both mabn and makb are compared with ct.makh, so only rows where mabn equals makb
            // can match.
            sqlBienLaiDichVu += " INNER JOIN     current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.xoa = 0 AND ct.loaixn = 'xbl') ";
            sqlBienLaiDichVu += " LEFT JOIN     current.dmdoituong dt1 ON tc.madt = dt1.madt ";
            sqlBienLaiDichVu += " LEFT JOIN     current.dmdonvi dv1 ON tc.madv = dv1.madv ";
            sqlBienLaiDichVu += " WHERE         tc.xoa = 0 ";
            // This query ignores the inpatient/outpatient choice and always takes outpatient rows,
            // that is noitru = 0 or noitru = 2, as they count elsewhere.
            sqlBienLaiDichVu += "     AND       tc.noitru IN (0,2) "; /* tc.noitru = 0 hoặc 2 đều là ngoại trú */
            // Staff filtering is added only when MaNV is not empty. The :manv value is bound later
            // in every case.
            if (rptFees.BienLai.MaNV != "")
            {
                sqlBienLaiDichVu += " AND   tc.taikhoan = :manv ";
            }

            // Lọc theo thời gian
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                // Monthly mode limits both the document date range and one closing month/year
                // pair.
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sqlBienLaiDichVu += " AND     tc.ngayct::date >= :ngaybd ";
                    sqlBienLaiDichVu += " AND     tc.ngayct::date <= :ngaykt ";
                    sqlBienLaiDichVu += " AND     tc.thangkt = :thangkt ";
                    sqlBienLaiDichVu += " AND     tc.namkt = :namkt ";
                }
                else
                {
                    // Other report types build one OR group with one (thangkt, namkt) pair per
                    // htThangKT entry, numbered from 0. For example, two entries give "(…
                    // :thangkt_0 … :namkt_0) OR (… :thangkt_1 … :namkt_1)". The values for these
                    // placeholders are bound in a later loop that must use the same numbering.
                    int countThangKT = 0;
                    sqlBienLaiDichVu += " AND (";
                    foreach (DictionaryEntry s in rptFees.rptCondition.htThangKT)
                    {
                        // Only the last entry leaves out the trailing OR, so the group closes
                        // correctly before the ")".
                        if (countThangKT == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlBienLaiDichVu += " (tc.thangkt = :thangkt_" + countThangKT + " AND tc.namkt = :namkt_" + countThangKT + ") ";
                        }
                        else
                        {
                            sqlBienLaiDichVu += " (tc.thangkt = :thangkt_" + countThangKT + " AND tc.namkt = :namkt_" + countThangKT + ") OR ";
                        }

                        countThangKT++;
                    }
                    sqlBienLaiDichVu += "   )";
                }
            }
            else
            {
                // In login-based time mode the whole time condition comes from CreateSQLTimeBC
                // with the three column names. No :thangkt_n placeholders are written, and the
                // binding loop below is skipped under the same condition.
                sqlBienLaiDichVu += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }

            sqlBienLaiDichVu += " AND         (tc.mabn = ct.makh AND tc.makb = ct.makh) ";
            // This block only ever returns 'pt' and 'ttu' receipts. The choice of final SQL
            // further down relies on that.
            sqlBienLaiDichVu += " AND         tc.loai IN ('pt','ttu') ";

            // VienPhi keeps rows whose nhathuoc is null or 0. NhaThuoc keeps rows with nhathuoc 1
            // or a positive thucthu_dichvunt. Any other value adds no filter.
            if (rptFees.ThuChi.NhaThuoc == ThuChi.v_NhaThuoc.VienPhi)
                sqlBienLaiDichVu += " AND         COALESCE(tc.nhathuoc,0) = 0 ";
            else if (rptFees.ThuChi.NhaThuoc == ThuChi.v_NhaThuoc.NhaThuoc)
                sqlBienLaiDichVu += " AND         (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0)>0) ";

            // Both fragments are appended directly after the existing WHERE conditions with the
            // "tc." alias, so their text must fit there.
            sqlBienLaiDichVu += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            sqlBienLaiDichVu += OTH.XForms.HosFees.callForm.GetSQLInDoituongInThuchi(rptFees.xDoituong, "tc.", true);
            #endregion

            #region Lấy hóa đơn
            string sqlThuTamUng;
            sqlThuTamUng = "";
            sqlThuTamUng = " ";
            // Unlike the first block, the patient name comes from dmbenhnhan, and age comes from
            // thuchi's own tuoi/dvttuoi.
            sqlThuTamUng += " SELECT        tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, ";
            sqlThuTamUng += "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
            sqlThuTamUng += "               tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, bn.diachi, ";
            sqlThuTamUng += "               tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, ";
            // Money is split into columns by loai. 'tu' goes to tamung. 'ttu' and 'pt' use
            // thucthuct as thucthu. 'ttd' and 'pttd' use thucthu. 'pc' and 'pct' go to chi. For
            // example, a 'pc' row of 200000 has chi 200000 and null tamung and thucthu. A loai
            // outside these lists gets null in all three.
            sqlThuTamUng += "               (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, ";
            sqlThuTamUng += "               (CASE WHEN tc.loai in ('ttu','pt') THEN tc.thucthuct ";
            sqlThuTamUng += "                     WHEN tc.loai in ('ttd','pttd') THEN tc.thucthu ";
            sqlThuTamUng += "                     END) AS thucthu, ";
            sqlThuTamUng += "               (CASE WHEN tc.loai in ('pc','pct') THEN tc.thucthu END) AS chi, ";
            sqlThuTamUng += "               tc.tenmay AS tenmay, (tc.quyen || '-' || tc.khct) as quyenbl, ";
            sqlThuTamUng += "               CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE tc.ptthu||'%'  END as ptthu, ";
            sqlThuTamUng += "               (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai, ";
            sqlThuTamUng += "               COALESCE(tc.thucthu_dongchitracls,0) AS thucthu_dongchitracls, ";
            sqlThuTamUng += "               CASE WHEN COALESCE(tc.thucthubh,0) + COALESCE(tc.thucthubh_bh2,0) > 0 THEN 'Đồng chi trả BHYT' ELSE 'Viện phí' END AS DongChiTraBHYT, ";
            sqlThuTamUng += ClsExtensionMethods.toVFormat("               COALESCE(tc.{0},0) AS {0}, ", "thucthu_pay");
            sqlThuTamUng += ClsExtensionMethods.toVFormat("               COALESCE(tc.{0}, '') AS {0}, ", "hinhthucthanhtoan");
            sqlThuTamUng += "               '' AS chuan_sql ";
            sqlThuTamUng += " FROM          current.thuchi tc ";
            // The catalog joins are LEFT JOINs, so rows without a patient, object or unit match
            // stay, with null names.
            sqlThuTamUng += " LEFT JOIN    current.dmbenhnhan bn ON bn.mabn = tc.mabn ";
            sqlThuTamUng += " LEFT JOIN    current.dmdoituong dt ON dt.madt = tc.madt ";
            sqlThuTamUng += " LEFT JOIN    current.dmdonvi dv ON dv.madv = tc.madv ";
            // This keeps rows where mabn differs from makb, or equals it with noitru 1. The first
            // block needs mabn equal to makb and noitru 0 or 2. So no row can come from both sides
            // of the UNION ALL.
            sqlThuTamUng += " WHERE         tc.xoa = 0 AND (tc.mabn <> tc.makb OR (tc.mabn=tc.makb AND tc.noitru = 1)) ";

            // Lọc theo thời gian
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sqlThuTamUng += "   AND     tc.ngayct::date >= :ngaybd ";
                    sqlThuTamUng += "   AND     tc.ngayct::date <= :ngaykt ";
                    sqlThuTamUng += "   AND     tc.thangkt = :thangkt ";
                    sqlThuTamUng += "   AND     tc.namkt = :namkt ";
                }
                else
                {
                    int countThangKT = 0;
                    sqlThuTamUng += " AND (";
                    foreach (DictionaryEntry s in rptFees.rptCondition.htThangKT)
                    {
                        if (countThangKT == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlThuTamUng += " (tc.thangkt = :thangkt_" + countThangKT + " AND tc.namkt = :namkt_" + countThangKT + ") ";
                        }
                        else
                        {
                            sqlThuTamUng += " (tc.thangkt = :thangkt_" + countThangKT + " AND tc.namkt = :namkt_" + countThangKT + ") OR ";
                        }

                        countThangKT++;
                    }
                    sqlThuTamUng += "   )";
                }
            }
            else
            {
                sqlThuTamUng += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }

            // Đã thu tiền (thucthu <> 0 hoặc thucthuct <> 0 tùy theo từng trường hợp loại chứng từ)
            sqlThuTamUng += "   AND         (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)";

            // Lọc theo mã nhân viên nếu có
            if (rptFees.BienLai.MaNV != "")
            {
                sqlThuTamUng += " AND   tc.taikhoan = :manv ";
            }

            // Trường hợp không lựa chọn Nội trú, Ngoại trú
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                // NgoaiTru keeps noitru 0 and 2, and NoiTru keeps 1. Any other choice leaves both
                // kinds in.
                sqlThuTamUng += " AND tc.noitru IN (0,2) ";
            }
            // Chọn nội trú
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlThuTamUng += " AND tc.noitru IN (1) ";
            }

            // Lọc theo loại thu chi
            if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuThu)
            {
                // PhieuThu, TamUng and PhieuChi each limit loai to the kinds their money column
                // reads. Any other value, such as TongHop, adds no loai filter.
                sqlThuTamUng += " AND tc.loai in ('pt','ttu','ttd','pttd') ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng)
            {
                sqlThuTamUng += " AND tc.loai in ('tu') ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
            {
                sqlThuTamUng += " AND tc.loai in ('pc','pct') ";
            }

            // Lọc theo nhà thuốc
            if (rptFees.ThuChi.NhaThuoc == ThuChi.v_NhaThuoc.VienPhi)
                sqlThuTamUng += " AND         COALESCE(tc.nhathuoc,0) = 0 ";
            else if (rptFees.ThuChi.NhaThuoc == ThuChi.v_NhaThuoc.NhaThuoc)
                sqlThuTamUng += " AND (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0) > 0) ";

            // These are the same area and object fragments as in the first block, so both halves
            // of a union are filtered alike.
            sqlThuTamUng += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            sqlThuTamUng += OTH.XForms.HosFees.callForm.GetSQLInDoituongInThuchi(rptFees.xDoituong, "tc.", true);
            #endregion

            #region Lấy thu chi
            string sqlThuChi;
            sqlThuChi = "";
            sqlThuChi = " ";
            // This variant takes age from registrations through the dk subquery. Because that join
            // is INNER, thuchi rows without a matching undeleted registration drop out.
            sqlThuChi += " SELECT        tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi,";
            sqlThuChi += "               tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, bn.diachi, ";
            sqlThuChi += "               tc.soct AS soct, tc.sobl AS sobl, tc.loai, tc.ngayct::date AS ngayct, tc.lydo, ";
            sqlThuChi += "               (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, ";
            sqlThuChi += "               (CASE WHEN tc.loai in ('ttu','pt') THEN tc.thucthuct ";
            sqlThuChi += "                     WHEN tc.loai in ('ttd','pttd') THEN tc.thucthu ";
            sqlThuChi += "                     END) AS thucthu, ";
            sqlThuChi += "               (CASE WHEN tc.loai in ('pc','pct') THEN tc.thucthu END) AS chi, ";
            sqlThuChi += "               tc.tenmay AS tenmay, (tc.quyen || '-' || tc.khct) as quyenbl, ";
            sqlThuChi += "               CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE tc.ptthu ||'%'  END as ptthu, ";
            sqlThuChi += "               (CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN 'Hóa đơn' ELSE 'Biên lai' END) AS loaibienlai, ";
            sqlThuChi += "               COALESCE(tc.thucthu_dongchitracls,0) AS thucthu_dongchitracls, ";
            sqlThuChi += "               CASE WHEN COALESCE(tc.thucthubh,0) + COALESCE(tc.thucthubh_bh2,0) > 0 THEN 'Đồng chi trả BHYT' ELSE 'Viện phí' END AS DongChiTraBHYT, ";
            sqlThuChi += ClsExtensionMethods.toVFormat("               COALESCE(tc.{0},0) AS {0}, ", "thucthu_pay");
            sqlThuChi += ClsExtensionMethods.toVFormat("               COALESCE(tc.{0}, '') AS {0}, ", "hinhthucthanhtoan");
            sqlThuChi += "               '' AS chuan_sql ";
            sqlThuChi += " FROM          current.thuchi tc ";
            sqlThuChi += " LEFT JOIN    current.dmbenhnhan bn ON bn.mabn = tc.mabn ";
            sqlThuChi += " INNER JOIN    ( ";
            // The first branch lists registrations under their own makb with an empty maba. The
            // second lists registrations tied to a bnnoitru record, with maba exposed as makb.
            // UNION removes identical rows across the branches.
            sqlThuChi += "               SELECT      dk.mabn, dk.makb, ";
            sqlThuChi += "                           dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
            sqlThuChi += "                           '' as maba ";
            sqlThuChi += "               FROM        current.psdangky dk ";
            sqlThuChi += "               WHERE       dk.xoa = 0 ";
            sqlThuChi += "                   AND     COALESCE(dk.tiepnhan,'') = '' ";
            sqlThuChi += "               UNION ";
            sqlThuChi += "               SELECT      dk.mabn, dk.maba AS makb, ";
            sqlThuChi += "                           dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
            sqlThuChi += "                           dk.maba as maba ";
            sqlThuChi += "               FROM        current.psdangky dk ";
            sqlThuChi += "               INNER JOIN  current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba AND nt.makb = dk.makb ";

            sqlThuChi += "               WHERE       dk.xoa = 0 ";
            sqlThuChi += "                   AND     COALESCE(dk.tiepnhan,'') = '' ";
            // If tc.makb starts with 'N' or noitru is 1, the match is on maba, which must not be
            // empty. Otherwise the match is on makb. For example, makb 'N123' matches only the
            // second branch's maba 'N123', because the first branch's empty maba fails the
            // coalesce test.
            sqlThuChi += "               ) dk ON     dk.mabn = tc.mabn AND (CASE WHEN (substring(tc.makb from 1 for 1) = 'N' OR tc.noitru = 1) ";
            sqlThuChi += "                                                       THEN (dk.maba = tc.makb AND coalesce(dk.maba,'') <> '') ";
            sqlThuChi += "                                                       ELSE dk.makb = tc.makb END ) ";
            sqlThuChi += " LEFT JOIN    current.dmdoituong dt ON dt.madt = tc.madt ";
            sqlThuChi += " LEFT JOIN    current.dmdonvi dv ON dv.madv = tc.madv ";
            sqlThuChi += " WHERE         tc.xoa = 0 ";

            // Lọc theo thời gian
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sqlThuChi += "   AND     tc.ngayct::date >= :ngaybd ";
                    sqlThuChi += "   AND     tc.ngayct::date <= :ngaykt ";
                    sqlThuChi += "   AND     tc.thangkt = :thangkt ";
                    sqlThuChi += "   AND     tc.namkt = :namkt ";
                }
                else
                {
                    int countThangKT = 0;
                    sqlThuChi += " AND (";
                    foreach (DictionaryEntry s in rptFees.rptCondition.htThangKT)
                    {
                        if (countThangKT == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlThuChi += " (tc.thangkt = :thangkt_" + countThangKT + " AND tc.namkt = :namkt_" + countThangKT + ") ";
                        }
                        else
                        {
                            sqlThuChi += " (tc.thangkt = :thangkt_" + countThangKT + " AND tc.namkt = :namkt_" + countThangKT + ") OR ";
                        }

                        countThangKT++;
                    }
                    sqlThuChi += "   )";
                }
            }
            else
            {
                sqlThuChi += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }

            // Đã thu tiền (thucthu <> 0 hoặc thucthuct <> 0 tùy theo từng trường hợp loại chứng từ)
            sqlThuChi += "   AND         (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END)";

            // Lọc theo mã nhân viên nếu có
            if (rptFees.BienLai.MaNV != "")
            {
                sqlThuChi += " AND   tc.taikhoan = :manv ";
            }

            // Trường hợp không lựa chọn Nội trú, Ngoại trú
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sqlThuChi += " AND tc.noitru IN (0,2) ";
            }
            // Chọn nội trú
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlThuChi += " AND tc.noitru IN (1) ";
            }

            // Lọc theo loại thu chi
            if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuThu)
            {
                sqlThuChi += " AND tc.loai in ('pt','ttu','ttd','pttd') ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng)
            {
                sqlThuChi += " AND tc.loai in ('tu') ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
            {
                sqlThuChi += " AND tc.loai in ('pc','pct') ";
            }

            // Lọc theo nhà thuốc
            if (rptFees.ThuChi.NhaThuoc == ThuChi.v_NhaThuoc.VienPhi)
                sqlThuChi += " AND         COALESCE(tc.nhathuoc,0) = 0 ";
            else if (rptFees.ThuChi.NhaThuoc == ThuChi.v_NhaThuoc.NhaThuoc)
                sqlThuChi += " AND (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0) > 0) ";

            sqlThuChi += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            sqlThuChi += OTH.XForms.HosFees.callForm.GetSQLInDoituongInThuchi(rptFees.xDoituong, "tc.", true);
            #endregion Lấy thu chi

            #region Sắp xếp
            string sqlOrder;
            sqlOrder = "";
            // The sort uses output column names, which PostgreSQL accepts after a UNION ALL. It is
            // appended once, at the end of the whole statement.
            sqlOrder = " ORDER BY sobl, tenmay, ngayct, soct ";
            #endregion Sắp xếp

            #region Chuỗi SQL đầy đủ
            string sqlFull;
            sqlFull = "";
            // For inpatient reports only the sqlThuTamUng block runs, because the first block
            // always forces noitru 0 or 2. TamUng and PhieuChi also skip it, since it only yields
            // 'pt'/'ttu' receipts. Every other case unions both blocks.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlFull = sqlThuTamUng + sqlOrder;
            }
            else
            {
                if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng || rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
                {
                    sqlFull = sqlThuTamUng + sqlOrder;
                }
                else
                {
                    sqlFull = sqlBienLaiDichVu + " UNION ALL " + sqlThuTamUng + sqlOrder;
                }
            }
            #endregion Chuỗi SQL đầy đủ

            // Before execution the full SQL goes through ClsCurrentTable.FDW_SQL with ThangKT_FDW,
            // and it runs on the shared conn.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlFull, rptFees.rptCondition.ThangKT_FDW), conn);
            // The four time parameters and manv are bound every time, whether or not the built SQL
            // contains their placeholders.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV;
            // This uses the same condition that emitted the :thangkt_n/:namkt_n placeholders. The
            // counter walks htThangKT in the same way, so each index gets the values of the entry
            // it was written for.
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() && rptFees.rptCondition.LoaiBC != RptCondition.v_LoaiBC.Thang)
            {
                int countThangKT = 0;
                foreach (DictionaryEntry s in rptFees.rptCondition.htThangKT)
                {
                    // The month is the key text before the first '_', so a key "3_1" gives "3". A
                    // null value gives "" for the year.
                    cmd.Parameters.Add(new NpgsqlParameter("thangkt_" + countThangKT, NpgsqlDbType.Varchar)).Value = s.Key.ToString().Split('_')[0];
                    cmd.Parameters.Add(new NpgsqlParameter("namkt_" + countThangKT, NpgsqlDbType.Varchar)).Value = s.Value?.ToString() ?? "";
                    countThangKT++;
                }
            }
            // The shared adapter runs this command on Fill. Table columns take their names from
            // the SELECT aliases.
            da.SelectCommand = cmd;

            try
            {
                // Rows go into table "thuchi", which the total row below relies on by name.
                da.Fill(ds, "thuchi"); // Trước khi dùng đổ ds tùy theo báo cáo chạy thì đổ ds cụ thể

                // Nếu đã chọn dịch vụ cộng thêm cho công khám
                // thì nhảy try, nếu không nhảy qua return ra luôn
                if ((rptFees.htThamSo["dathutienck"]?.ToString() ?? "") != "0")
                {
                    // Nếu là báo cáo nội trú thì không làm gì cả
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {

                    }
                    else
                    {
                        // Only non-inpatient reports of kind TongHop or PhieuThu get the total
                        // row. It is also added when "dathutienck" is missing from htThamSo,
                        // because a missing key gives "" and "" is not "0".
                        if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TongHop || rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuThu)
                        {
                            // Only the first row of TienCK's result is read. Its thuphi, bhyt,
                            // treem and ksk are summed. For example, 100000 + 50000 + 0 + 0 gives
                            // thucthu 150000. A DBNull in any of them turns into "", which
                            // Convert.ToDecimal rejects with FormatException.
                            DataTable dtTienCK = TienCK(rptFees);
                            if (dtTienCK != null && dtTienCK.Rows.Count > 0)
                            {
                                // NewRow takes the filled table's schema. Columns not set below
                                // stay DBNull.
                                DataRow row = ds.Tables["thuchi"].NewRow();
                                row["lydo"] = "Tiền công khám";
                                row["thucthu"] = Convert.ToDecimal(dtTienCK.Rows[0]["thuphi"].ToString()) +
                                                Convert.ToDecimal(dtTienCK.Rows[0]["bhyt"].ToString()) +
                                                Convert.ToDecimal(dtTienCK.Rows[0]["treem"].ToString()) +
                                                Convert.ToDecimal(dtTienCK.Rows[0]["ksk"].ToString());
                                // The three leading spaces are part of the stored label values in
                                // each of these grouping columns.
                                row["madv"] = "   " + "Tiền công khám";
                                row["tendv"] = "   " + "Tiền công khám";
                                row["madt"] = "   " + "Tiền công khám";
                                row["tendt"] = "   " + "Tiền công khám";
                                row["loaibienlai"] = "   " + "Tiền công khám";
                                row["quyenbl"] = "   " + "Tiền công khám";
                                ds.Tables["thuchi"].Rows.Add(row);
                                // AcceptChanges marks the added row, and every filled row, as
                                // unchanged across the whole DataSet.
                                ds.AcceptChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the fill or in building the total row is thrown again to the
                // caller, and no DataSet is returned.
                throw ex;
            }

            // The same DataSet is also left in the shared ds field.
            return ds;
        }
        #endregion Báo cáo bảng kê thu chi theo dịch vụ y tế
    }
}
