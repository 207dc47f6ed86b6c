/*
 * Both methods reshape a fee DataTable in place and return nothing. First, rows matching the ktcao
 * filter with macc 'QN' are rewritten or dropped. Then expression columns are added that split
 * each row's amount into an insured share (bhyt…) and a patient share (bn…), each built from
 * columns added before it. Finally, rows whose bntra is 0 are removed. CPhiDataTable also splits
 * bntra into HD and BL parts per tachhd and redefines bntra according to rptFees.BienLai.LoaiBL;
 * CPhiCongNoBN keeps fractional shares and adds psbhyt instead.
 */
using OTH.Entity.Enum;
using OTH.Entity;
using LibraryApp;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region Custom Data
        /// <summary>
        /// Custom DataTable cphi
        /// </summary>
        /// <param name="dtNguon"></param>
        public void CPhiDataTable(DataTable dtNguon)
        {
            // A null or empty table is left untouched. Otherwise the table must already hold every
            // column the expressions below name, and none of the columns this method adds, because
            // DataColumnCollection.Add throws on a duplicate name; calling it twice on the same
            // table therefore fails.
            if (dtNguon == null || dtNguon.Rows.Count == 0) return;
            //Xử lý ktcao
            DataRow[] drKtc = dtNguon.Select("dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND macc = 'QN' AND tienthu_ktc > 0");
            // Select returns a separate array of rows, so removing rows from the table inside this
            // loop does not disturb the iteration.
            if (drKtc != null && drKtc.Length > 0)
            {
                foreach (DataRow item in drKtc)
                {
                    // A ktcao row with no positive chenhlech leaves nothing for the patient to pay
                    // here, so it is dropped rather than rewritten.
                    if (ToDecimal(item["chenhlech"]) <= 0m)
                    {
                        dtNguon.Rows.Remove(item);
                    }
                    else
                    {
                        // The row is reduced to its chenhlech amount with no insured part. Setting
                        // ktcao to 0 makes every later expression treat it as an ordinary row
                        // instead of a ktcao row.
                        item["thanhtien"] = item["chenhlech"];
                        item["thanhtienbh"] = 0; item["ktcao"] = 0;
                    }
                }
            } // End if
            #region Column Cphi_Process
            string defaultExpression = "";
            // Expression columns may only refer to columns that already exist, so each of these
            // Add calls depends on the ones before it. Example with psvanchuyen = 1, thanhtienbh =
            // 300 and thanhtien = 500: bhyttravanchuyen is 300 and bntravanchuyen is 200. With
            // psvanchuyen = 0 the patient carries all 500.
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND  kho = 'CV' AND psvanchuyen = 1 , thanhtienbh, 0)";
            dtNguon.Columns.Add("bhyttravanchuyen", typeof(long), defaultExpression);
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND  kho = 'CV', thanhtien - bhyttravanchuyen, 0)";
            dtNguon.Columns.Add("bntravanchuyen", typeof(long), defaultExpression);
            // When mienchitra = 1, the insured share is thanhtienbh capped at tienthu_ktc. For
            // example, thanhtienbh 1000 with tienthu_ktc 600 gives 600, but tienthu_ktc 0 gives 0,
            // since the false branch returns tienthu_ktc itself. Otherwise, thanhtienbh reduced by
            // ptthu_ktc percent is used, capped at tienthu_ktc only when tienthu_ktc is positive.
            defaultExpression = " IIF(dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1,     IIF(mienchitra = 1, (IIF(tienthu_ktc > 0 AND thanhtienbh <= tienthu_ktc, thanhtienbh, tienthu_ktc))                        , IIF(tienthu_ktc > 0 AND (thanhtienbh * ((100-ptthu_ktc)/100)) > tienthu_ktc, tienthu_ktc, thanhtienbh * ((100-ptthu_ktc)/100))         )      , 0) ";
            dtNguon.Columns.Add("bhyttraktcao", typeof(long), defaultExpression);
            defaultExpression = " IIF(dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1, thanhtien - bhyttraktcao, 0)";
            dtNguon.Columns.Add("bntraktcao", typeof(long), defaultExpression);
            // bhyttra covers only BHYT rows that are neither 'CV' nor ktcao, so it never overlaps
            // the two special shares above. The part computed from ptdathu is converted to Int64
            // before it is subtracted from thanhtienbh.
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND (kho <> 'CV' AND ktcao = 0), (thanhtienbh-CONVERT( (ptdathu/100*thanhtienbh), System.Int64 )),0)";
            dtNguon.Columns.Add("bhyttra", typeof(long), defaultExpression);
            // For 'CV' or ktcao BHYT rows the patient share is the sum of the two special shares.
            // Any other row pays thanhtien minus bhyttra, so non-BHYT rows pay the full thanhtien.
            // A row with soluong of 0 or less gets 0 and is removed at the end.
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND (kho = 'CV' OR ktcao = 1), bntravanchuyen + bntraktcao, IIF(soluong > 0,thanhtien -  bhyttra,0))";
            dtNguon.Columns.Add("bntra", typeof(long), defaultExpression);

            // Each tachhd group has four columns. The HD part goes to chuathu when soctvphd is
            // empty and to dathu when it is not, and the BL part is split the same way on soctvp,
            // so at most one HD column and one BL column in a group are non-zero per row. 'THUOC'
            // rows are excluded from groups 1 to 3.
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_0' AND dichvu = 1 AND soctvphd = '', IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_1_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_0' AND dichvu = 1 AND soctvphd <> '', IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_1_0_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_0' AND soctvp = '', bntra - (hd_1_0_dathu + hd_1_0_chuathu), 0)";//Phần thanh toán BL
            // The BL part is whatever remains of bntra after both HD parts. For
            // example, bntra = 300 and hd_1_0_dathu = 100 give bl_1_0_chuathu = 200.
            dtNguon.Columns.Add("bl_1_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_0' AND soctvp <> '', bntra - (hd_1_0_dathu + hd_1_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_1_0_dathu", typeof(long), defaultExpression);

            // In the _1 variants the HD part is always chenhlech, whatever the BHYT status,
            // whereas the _0 variants use thanhtien for non-BHYT rows.
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_1' AND dichvu = 1 AND soctvphd = '', chenhlech, 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_1_1_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_1' AND dichvu = 1 AND soctvphd <> '', chenhlech, 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_1_1_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_1' AND soctvp = '', bntra - (hd_1_1_dathu + hd_1_1_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_1_1_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '1_1' AND soctvp <> '', bntra - (hd_1_1_dathu + hd_1_1_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_1_1_dathu", typeof(long), defaultExpression);

            // Groups 2_x also send non-BHYT rows from BHYT patients (bhyt = 0) to HD, even when
            // dichvu is not 1.
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_0' AND (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 0)) AND soctvphd = '', IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_2_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_0' AND (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 0)) AND soctvphd <> '', IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_2_0_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_0' AND soctvp = '', bntra - (hd_2_0_dathu + hd_2_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_2_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_0' AND soctvp <> '', bntra - (hd_2_0_dathu + hd_2_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_2_0_dathu", typeof(long), defaultExpression);

            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_1' AND (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 0)) AND soctvphd = '', chenhlech, 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_2_1_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_1' AND (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 0)) AND soctvphd <> '', chenhlech, 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_2_1_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_1' AND soctvp = '', bntra - (hd_2_1_dathu + hd_2_1_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_2_1_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '2_1' AND soctvp <> '', bntra - (hd_2_1_dathu + hd_2_1_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_2_1_dathu", typeof(long), defaultExpression);

            // Group 3_0 counts a BHYT row as HD only when it has a positive chenhlech; other rows
            // need dichvu = 1.
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_0' AND soctvphd = '' AND (dichvu = 1 OR (chenhlech > 0 AND dtbhyt IN (1,2) AND bhyt = 1)), IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_3_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_0' AND soctvphd <> '' AND (dichvu = 1 OR (chenhlech > 0 AND dtbhyt IN (1,2) AND bhyt = 1)), IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_3_0_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_0' AND soctvp = '', bntra - (hd_3_0_dathu + hd_3_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_3_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_0' AND soctvp <> '', bntra - (hd_3_0_dathu + hd_3_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_3_0_dathu", typeof(long), defaultExpression);

            // Group 3_1 also takes any row with positive chenhlech, whatever its BHYT status.
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_1' AND soctvphd = '' AND (dichvu = 1 OR chenhlech > 0), chenhlech, 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_3_1_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_1' AND soctvphd <> '' AND (dichvu = 1 OR chenhlech > 0), chenhlech, 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_3_1_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_1' AND soctvp = '', bntra - (hd_3_1_dathu + hd_3_1_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_3_1_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF(kho <> 'THUOC' AND tachhd = '3_1' AND soctvp <> '', bntra - (hd_3_1_dathu + hd_3_1_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_3_1_dathu", typeof(long), defaultExpression);

            // Group 4_0 has no 'THUOC' exclusion, and it needs no dichvu flag: non-BHYT patients
            // (dtbhyt 0 or 4), non-BHYT rows, and BHYT rows with positive chenhlech all fall into
            // HD.
            defaultExpression = "IIF( tachhd = '4_0' AND soctvphd = '' AND (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0) OR (dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0)), IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_4_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF( tachhd = '4_0' AND soctvphd <> '' AND (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0) OR (dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0)), IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";//Phần thanh toán HD
            dtNguon.Columns.Add("hd_4_0_dathu", typeof(long), defaultExpression);
            defaultExpression = "IIF( tachhd = '4_0' AND soctvp = '', bntra - (hd_4_0_dathu + hd_4_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_4_0_chuathu", typeof(long), defaultExpression);
            defaultExpression = "IIF( tachhd = '4_0' AND soctvp <> '', bntra - (hd_4_0_dathu + hd_4_0_chuathu), 0)";//Phần thanh toán BL
            dtNguon.Columns.Add("bl_4_0_dathu", typeof(long), defaultExpression);

            //Lấy theo LoaiBL đặt theo loại BL
            if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.TatCa)
            {
                // The computed bntra is renamed bntra_ so that a new bntra can be defined from it.
                // The final bntra = 0 filter then reads the redefined value. If LoaiBL matches
                // none of these branches, bntra keeps the value computed above.
                dtNguon.Columns["bntra"].ColumnName = "bntra_";
                // TatCa subtracts both unpaid parts, so only already-collected amounts remain.
                // Example: bntra_ 300, hd_1_0_dathu 100 and bl_1_0_chuathu 200 leave 300 − 200 =
                // 100.
                defaultExpression = " bntra_ - (hd_1_0_chuathu + bl_1_0_chuathu) \r\n        - (hd_1_1_chuathu + bl_1_1_chuathu) \r\n        - (hd_2_0_chuathu + bl_2_0_chuathu) \r\n        - (hd_2_1_chuathu + bl_2_1_chuathu) \r\n        - (hd_3_0_chuathu + bl_3_0_chuathu) \r\n        - (hd_3_1_chuathu + bl_3_1_chuathu) \r\n        - (hd_4_0_chuathu + bl_4_0_chuathu) ";
                dtNguon.Columns.Add("bntra", typeof(long), defaultExpression);
            }
            else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
            {
                dtNguon.Columns["bntra"].ColumnName = "bntra_";
                // HoaDon removes every BL part and the unpaid HD part, leaving the collected HD
                // amount. With the example above, 300 − (0 + 200 + 0) = 100.
                defaultExpression = " bntra_ - (bl_1_0_dathu + bl_1_0_chuathu + hd_1_0_chuathu) \r\n        - (bl_1_1_dathu + bl_1_1_chuathu + hd_1_1_chuathu) \r\n        - (bl_2_0_dathu + bl_2_0_chuathu + hd_2_0_chuathu) \r\n        - (bl_2_1_dathu + bl_2_1_chuathu + hd_2_1_chuathu) \r\n        - (bl_3_0_dathu + bl_3_0_chuathu + hd_3_0_chuathu) \r\n        - (bl_3_1_dathu + bl_3_1_chuathu + hd_3_1_chuathu) \r\n        - (bl_4_0_dathu + bl_4_0_chuathu + hd_4_0_chuathu) ";
                dtNguon.Columns.Add("bntra", typeof(long), defaultExpression);
            }
            else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
            {
                dtNguon.Columns["bntra"].ColumnName = "bntra_";
                // BienLai removes every HD part and the unpaid BL part, leaving the collected BL
                // amount. With the example above, 300 − (100 + 0 + 200) = 0, so the row is later
                // deleted.
                defaultExpression = " bntra_ - (hd_1_0_dathu + hd_1_0_chuathu + bl_1_0_chuathu) \r\n        - (hd_1_1_dathu + hd_1_1_chuathu + bl_1_1_chuathu) \r\n        - (hd_2_0_dathu + hd_2_0_chuathu + bl_2_0_chuathu) \r\n        - (hd_2_1_dathu + hd_2_1_chuathu + bl_2_1_chuathu) \r\n        - (hd_3_0_dathu + hd_3_0_chuathu + bl_3_0_chuathu) \r\n        - (hd_3_1_dathu + hd_3_1_chuathu + bl_3_1_chuathu) \r\n        - (hd_4_0_dathu + hd_4_0_chuathu + bl_4_0_chuathu) ";
                dtNguon.Columns.Add("bntra", typeof(long), defaultExpression);
            }
            #endregion
            #region Column FormTongHopDV - Frm Chi Tiết BN
            // The khotheobn column is added only for the FrmChiTietBN form and groups kho values
            // into a fixed set of codes.
            if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
            { //Thực hiện thêm kho
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    // Any kho outside the listed codes is reported as 'KHAC'. The lists differ
                    // only in 'GB' and 'KB': in-patient lists 'GB', out-patient lists 'KB', and
                    // TatCa lists both.
                    defaultExpression = " IIF(kho IN ('THUOC', 'VTTH', 'XN', 'HA', 'TT', 'GB'), kho, 'KHAC')";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    defaultExpression = " IIF(kho IN ('THUOC', 'VTTH', 'XN', 'HA', 'TT', 'KB'), kho, 'KHAC')";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.TatCa)
                {
                    defaultExpression = " IIF(kho IN ('THUOC', 'VTTH', 'XN', 'HA', 'TT', 'KB', 'GB'), kho, 'KHAC')";
                }
                dtNguon.Columns.Add("khotheobn", typeof(string), defaultExpression);
            }
            #endregion
            // Rows whose resulting patient share is exactly 0 are deleted. The array returned by
            // Select keeps the loop independent of the removals.
            DataRow[] getCondition = dtNguon.Select("bntra = 0");
            if (getCondition != null && getCondition.Length > 0)
            {
                foreach (DataRow item in getCondition)
                {
                    dtNguon.Rows.Remove(item);
                }
            }
        }
        /// <summary>
        /// Computes the same insured and patient shares as CPhiDataTable, but without the HD/BL
        /// split or the LoaiBL handling. bhyttra and bntra are typed double here, so fractional
        /// shares are kept.
        /// </summary>
        public void CPhiCongNoBN(DataTable dtNguon)
        {
            // Like CPhiDataTable, this runs only on a non-empty table that lacks the added column
            // names; the ktcao rewrite below has the same effect, turning kept rows into ordinary
            // rows.
            if (dtNguon == null || dtNguon.Rows.Count == 0) return;
            //Xử lý ktcao
            DataRow[] drKtc = dtNguon.Select("dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND macc = 'QN' AND tienthu_ktc > 0");
            if (drKtc != null && drKtc.Length > 0)
            {
                foreach (DataRow item in drKtc)
                {
                    if (ToDecimal(item["chenhlech"]) <= 0m)
                    {
                        dtNguon.Rows.Remove(item);
                    }
                    else
                    {
                        item["thanhtien"] = item["chenhlech"];
                        item["thanhtienbh"] = 0; item["ktcao"] = 0;
                    }
                }
            } // End if
            #region Column Cphi_Process
            string defaultExpression = "";
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND  kho = 'CV' AND psvanchuyen = 1 , thanhtienbh, 0)";
            dtNguon.Columns.Add("bhyttravanchuyen", typeof(long), defaultExpression);
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND  kho = 'CV', thanhtien - bhyttravanchuyen, 0)";
            dtNguon.Columns.Add("bntravanchuyen", typeof(long), defaultExpression);
            defaultExpression = " IIF(dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1,     IIF(mienchitra = 1, (IIF(tienthu_ktc > 0 AND thanhtienbh <= tienthu_ktc, thanhtienbh, tienthu_ktc))                        , IIF(tienthu_ktc > 0 AND (thanhtienbh * ((100-ptthu_ktc)/100)) > tienthu_ktc, tienthu_ktc, thanhtienbh * ((100-ptthu_ktc)/100))          )      , 0) ";
            dtNguon.Columns.Add("bhyttraktcao", typeof(long), defaultExpression);
            defaultExpression = " IIF(dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1, thanhtien - bhyttraktcao, 0)";
            dtNguon.Columns.Add("bntraktcao", typeof(long), defaultExpression);
            // psbhyt holds the full thanhtienbh of ordinary BHYT rows (not 'CV', not ktcao) before
            // any percentage is applied.
            defaultExpression = " IIF(dtbhyt IN (1,2) AND bhyt = 1 AND (kho <> 'CV' AND ktcao = 0),thanhtienbh,0)";
            dtNguon.Columns.Add("psbhyt", typeof(long), defaultExpression);
            // Under mienchitra = 1 the insurer pays all of thanhtienbh; otherwise it pays (100 −
            // ptdathu) percent of it. Other rows get 0.
            defaultExpression = "IIF(mienchitra = 1 AND dtbhyt IN (1,2) AND bhyt = 1 AND (kho <> 'CV' AND ktcao = 0), thanhtienbh, IIF(mienchitra = 0 AND dtbhyt IN (1,2) AND bhyt = 1 AND (kho <> 'CV' AND ktcao = 0),((100 - ptdathu)/100) * thanhtienbh,0))";
            dtNguon.Columns.Add("bhyttra", typeof(double), defaultExpression);
            // The patient share follows the same rule as in CPhiDataTable. With mienchitra = 1,
            // thanhtien 1000 and thanhtienbh 800, bntra is 200.
            defaultExpression = "IIF(dtbhyt IN (1,2) AND bhyt = 1 AND (kho = 'CV' OR ktcao = 1), bntravanchuyen + bntraktcao, IIF(soluong > 0, thanhtien -  bhyttra,0))";
            dtNguon.Columns.Add("bntra", typeof(double), defaultExpression);
            #endregion
            // Rows with a zero patient share are dropped. As with the ktcao loop, the array
            // returned by Select makes removing rows inside the loop safe for the iteration.
            DataRow[] getCondition = dtNguon.Select("bntra = 0");
            if (getCondition != null && getCondition.Length > 0)
            {
                foreach (DataRow item in getCondition)
                {
                    dtNguon.Rows.Remove(item);
                }
            }
        }
        #endregion
    }
}
