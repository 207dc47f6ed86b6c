/*
 * Assembles a per-patient cost detail table for a fee report from PostgreSQL. GetCPhiBNV2 runs
 * refresh steps, then calls reports.initbctonghopthuchi and reports.bctonghopthuchi for every
 * distinct current.thuchi pair that matches the filters and still has dabctonghop 0, and only then
 * queries charges. That query is a UNION ALL of service lines from reports.chidinhclstc and drug
 * or supply lines from reports.pshdxntc. It runs once per htThangKT entry, or once through
 * CreateSQLTimeBC. Results gather in the class field dt, where a pass drops rows seen under two
 * receipts, and FormatDtBHYT turns a caller's list into an integer IN list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using LibraryApp;
using System.Collections;
using Npgsql;
using NpgsqlTypes;
using Ctrl;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Returns the class field dt after three steps, in this order: the refresh calls, the
        /// summary recalculation and the charge query. The entity must be a
        /// HosFees.DataAccessV2.RptFees. Any other type makes the cast below throw
        /// InvalidCastException before any database work. The method overwrites the fields rptFees,
        /// dt, cmd and sql, so two calls on one instance must not run at the same time.
        /// </summary>
        public DataTable GetCPhiBNV2(IEntity entity)
        {
            // The cast result is kept in the field rptFees, which the helper calls below also
            // receive. Every filter written into the SQL text is read from its rptCondition,
            // TongHopDV, BienLai and htThamSo members.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            // A fresh table is made on each call. Every Fill below appends into this same
            // instance, so in the per-month mode the rows of all months end up together, with the
            // column set taken from the first Fill.
            dt = new DataTable();

            // Runs before any query in this method and receives the same rptFees, so whatever it
            // writes is already in place when the selects below read current.thuchi and the
            // reports tables.
            CapNhatBKTongHopDV_HDThuDichVu(rptFees);
            // The extra step runs only for one exact combination of the mabvbh setting and the
            // report's end month and year. A null mabvbh value yields null from the ?. call and
            // compares unequal, so the step is skipped.
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92086" && rptFees.rptCondition.ThangKT == "12" && rptFees.rptCondition.NamKT == "2013")
            {
                CapNhatUngBuouThang12(rptFees);
            }
            
            // UpNewReports always runs after the month-specific step and before the candidate
            // query below, on every call.
            UpNewReports();

            //xử lý cập nhật báo cáo
            #region Bo sung ham cap nhat bao cao tong hop theo mabn, makb
            List<NpgsqlParameter> thamSoThangKT = new List<NpgsqlParameter>();
            // Candidate query: distinct (mabn, makb) pairs from current.thuchi with xoa 0 and a
            // dabctonghop of 0 or null. They are narrowed by the same visit kind, period and
            // patient filters that the report itself uses. Each pair found is recalculated in the
            // loop further down.
            string sqlCapNhatThuChi = "";
            sqlCapNhatThuChi += " SELECT DISTINCT tc.mabn, tc.makb ";
            sqlCapNhatThuChi += " FROM    current.thuchi AS tc ";
            sqlCapNhatThuChi += " WHERE   tc.xoa = 0 ";
            // Only the NgoaiTru and NoiTru values add a noitru condition. Any other value of the
            // enum keeps both noitru 0 and noitru 1 rows in the candidate list.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sqlCapNhatThuChi += "      AND tc.noitru = 0 ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlCapNhatThuChi += "      AND tc.noitru = 1 ";
            }
            // COALESCE makes a null dabctonghop count as 0, so rows that never had the flag set
            // are picked up along with rows set to 0.
            sqlCapNhatThuChi += " AND COALESCE(tc.dabctonghop,0) = 0 ";
            // When IsFasle returns true for UseTimeBCByLogin, the period is written from bound
            // parameters. Otherwise the whole time clause comes from CreateSQLTimeBC further down.
            if (OTH.Common.ClsExtensionMethods.IsFasle(rptFees.rptCondition.UseTimeBCByLogin))
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    // For a monthly report a row must fall in the date range ngaybd..ngaykt and
                    // also carry the report's thangkt and namkt. A row dated inside the range but
                    // booked to another month is therefore left out.
                    sqlCapNhatThuChi += "          AND tc.ngayct::date >= :ngaybd ";
                    sqlCapNhatThuChi += "          AND tc.ngayct::date <= :ngaykt ";
                    sqlCapNhatThuChi += "          AND tc.thangkt = :thangkt ";
                    sqlCapNhatThuChi += "          AND tc.namkt = :namkt ";
                }
                else
                {
                    // Other report kinds list each month of htThangKT as a (thangkt, namkt) pair,
                    // joined by OR. The counter i names the parameters, so thangkt_0 and namkt_0
                    // always belong to the same entry, whatever order the dictionary enumerates
                    // in. With two entries the text reads ( (tc.thangkt = :thangkt_0 AND tc.namkt
                    // = :namkt_0) OR (tc.thangkt = :thangkt_1 AND tc.namkt = :namkt_1) ).
                    int i = 0;
                    sqlCapNhatThuChi += " AND (";
                    foreach (DictionaryEntry dic in rptFees.rptCondition.htThangKT)
                    {
                        // Only the last entry leaves out the trailing OR, so the list closes
                        // cleanly before the ) appended after the loop.
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlCapNhatThuChi += " (tc.thangkt = :thangkt_" + i + " AND tc.namkt = :namkt_" + i + ") ";
                        }
                        else
                        {
                            sqlCapNhatThuChi += " (tc.thangkt = :thangkt_" + i + " AND tc.namkt = :namkt_" + i + ") OR ";
                        }
                        // The month is the part of the key before the first underscore, and the
                        // year is the entry's value. A key M_x with value Y binds thangkt_i to M
                        // and namkt_i to Y. A key with no underscore is used whole as the month.
                        thamSoThangKT.Add(new NpgsqlParameter("thangkt_" + i, NpgsqlDbType.Varchar) { Value = dic.Key.ToString().Split('_')[0] });
                        thamSoThangKT.Add(new NpgsqlParameter("namkt_" + i, NpgsqlDbType.Varchar) { Value = Convert.ToString(dic.Value) });
                        i++;
                    }
                    sqlCapNhatThuChi += "   )";
                }
            }
            else
            {
                // CreateSQLTimeBC receives the three column names and returns the condition text
                // that is appended after AND. No parameters are added for it here.
                sqlCapNhatThuChi += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            // A non-empty MaBN is written into the SQL as a literal with each single quote
            // doubled, so O'K becomes 'O''K'. A null MaBN also passes the test and, through ?.,
            // produces tc.mabn = ''.
            if (rptFees.TongHopDV.MaBN != "")
            {
                sqlCapNhatThuChi += " AND tc.mabn = '" + rptFees.TongHopDV.MaBN?.Replace("'", "''") + "'";
            }
            // SoID filters makb and SoBL filters sobl. Both are built the same way as the MaBN
            // literal above.
            if (rptFees.TongHopDV.SoID != "")
            {
                sqlCapNhatThuChi += " AND tc.makb = '" + rptFees.TongHopDV.SoID?.Replace("'", "''") + "'";
            }
            if (rptFees.TongHopDV.SoBL != "")
            {
                sqlCapNhatThuChi += " AND tc.sobl = '" + rptFees.TongHopDV.SoBL?.Replace("'", "''") + "'";
            }

            // FDW_SQL receives the text and ThangKT_FDW before the command is built, and its
            // result is what gets sent. The seven named parameters are added every time, whether
            // or not the text uses them. The per-month parameters from thamSoThangKT are added
            // after them.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlCapNhatThuChi, rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaDV;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaPhong;
            cmd.Parameters.Add(new NpgsqlParameter("maloaicls", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaLoaiCLS;
            // These carry the thangkt_i and namkt_i values collected while the OR list was built.
            // The list stays empty in the other time modes.
            foreach (NpgsqlParameter thamSo in thamSoThangKT)
            {
                cmd.Parameters.Add(thamSo);
            }

            //Lay danh sach benh xem truoc khi capnhatreports
            da.SelectCommand = cmd;
            // The candidate pairs are read in full into a local table before any recalculation
            // starts, so the updates below cannot change which pairs get visited.
            DataTable dtcapnhatreports = new DataTable();
            da.Fill(dtcapnhatreports);

            //Cap nhat bao cao
            if (dtcapnhatreports != null && dtcapnhatreports.Rows.Count > 0)
            {
                // For each candidate pair, two database functions run in order:
                // reports.initbctonghopthuchi, then reports.bctonghopthuchi. Both are sent as one
                // text through Postgres.ExecuteSQL. This all happens before the charge queries
                // below, which read reports.chidinhclstc and reports.pshdxntc.
                for (int j = 0; j < dtcapnhatreports.Rows.Count; j++)
                {
                    string sqlDetails = "";
                    // Values from the row are inlined with single quotes doubled. A DBNull cell
                    // turns into an empty string through ToString.
                    sqlDetails += " SELECT reports.initbctonghopthuchi('" + dtcapnhatreports.Rows[j]["mabn"]?.ToString().Replace("'", "''") + "','" + dtcapnhatreports.Rows[j]["makb"]?.ToString().Replace("'", "''") + "');";
                    sqlDetails += " SELECT reports.bctonghopthuchi('" + dtcapnhatreports.Rows[j]["mabn"]?.ToString().Replace("'", "''") + "','" + dtcapnhatreports.Rows[j]["makb"]?.ToString().Replace("'", "''") + "')";
                    Postgres.ExecuteSQL(sqlDetails);
                }
            }
            #endregion



            #region Lay danh sach chi phi benh nhan
            // These two strings hold the service half and the drug half of the charge query. They
            // are reset before each use and joined by UNION ALL into the field sql.
            string sqlDS_dichvuclstc = "";
            string sqlDS_dichvuclsbl = "";
            #region phan tich theothang
            // Same test as for the candidate query. When IsFasle returns true, one query runs per
            // htThangKT entry with its own thangkt_bc and namkt_bc. Otherwise a single query uses
            // CreateSQLTimeBC for every time filter.
            if (OTH.Common.ClsExtensionMethods.IsFasle(rptFees.rptCondition.UseTimeBCByLogin))
            {
                // Each pass rebuilds both halves from scratch and runs them for one month entry.
                // The returned rows pile up in dt across passes.
                foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
                {
                    sqlDS_dichvuclstc = "";
                    // Service half: one row per reports.chidinhclstc line (alias cd) matched to a
                    // current.thuchi receipt (alias tc). Its column list must keep the same count,
                    // order and compatible types as the drug half's list, because UNION ALL pairs
                    // columns by position.
                    sqlDS_dichvuclstc += " SELECT      tc.mabn, tc.makb, cd.macls,";
                    sqlDS_dichvuclstc += "             ls.tencls, ls.dvt, ls.kho, khocls.diengiai AS diengiai, ";
                    sqlDS_dichvuclstc += "             ls.maloai, loaicls.tenloai AS tenloaicls, loaipt.tenloai as tenloaipt, ";
                    sqlDS_dichvuclstc += "             cd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                    // COALESCE(cd.manv,'aaa') turns a null manv into non-empty text. So only an
                    // empty-string manv together with a kho other than 'KB' forces bhyt to 0. For
                    // example, manv null with bhyt null gives 1, while manv '' with kho 'A' gives
                    // 0.
                    sqlDS_dichvuclstc += "             CASE WHEN COALESCE(cd.manv,'aaa') = '' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
                    sqlDS_dichvuclstc += "             COALESCE(cd.ktcao,0) as ktcao, ";

                    // Any bctonghop value other than "1" uses the "0" form, so the service half always
                    // lines up column-for-column with the drug half of the UNION ALL.
                    if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1")
                    {
                        sqlDS_dichvuclstc += "         dt.bhyt AS dtbhyt, ";
                    }
                    else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                    {
                        // With bctonghop 1, dtbhyt becomes 0 in three cases: the group is 1 or 2
                        // but the line has cd.bhyt 0, cd.loaixn is 'ttd', or manv is empty or null
                        // with a kho other than 'KB'. Here COALESCE(cd.manv,'') counts a null manv
                        // as empty, unlike the bhyt column above.
                        sqlDS_dichvuclstc += "         CASE WHEN ((dt.bhyt IN (1,2) AND cd.bhyt = 0) OR cd.loaixn = 'ttd' OR (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB')) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                    }

                    // chenhlech is a line total: quantity times the per-unit chenhlech, clamped at
                    // 0. For soluong 2 and chenhlech 15000 the column is 30000, and a chenhlech of
                    // -5 gives 0. A null chenhlech gives null, because NULL < 0 is not true and
                    // the product with null is null.
                    sqlDS_dichvuclstc += "             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
                    // thanhtien is the stored total minus thanhtienmg, with each null counted as
                    // 0, so thanhtien 500 with thanhtienmg 100 gives 400. thanhtienBH is computed
                    // as soluong times giabh rather than read from a column.
                    sqlDS_dichvuclstc += "             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
                    sqlDS_dichvuclstc += "             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
                    sqlDS_dichvuclstc += "             COALESCE(cd.dichvu,0) AS dichvu, COALESCE(cd.soctvp,'') AS soctvp,";
                    sqlDS_dichvuclstc += "             COALESCE(cd.soctvphd,'') AS soctvphd, COALESCE(cd.soctvpcl,'') AS soctvpcl, ";
                    // The test tc.noitru = 1 OR makb starting with 'N' recurs in both halves. When
                    // true, values come from current.bnnoitru (nt, matched on maba); otherwise
                    // they come from current.psdangky (dk, matched on makb). The same test steers
                    // the cd, congno, dmdonvi and dmdoituong joins, so a change to it must be made
                    // in every copy.
                    sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                    sqlDS_dichvuclstc += "                                                                              ELSE dk.tuyen ";
                    sqlDS_dichvuclstc += "                  END AS tuyen,";
                    // Inside the nt branch, a line with toacon 2 takes tienthu_ktc from the
                    // current.ttcon row with loaitt 1 instead of from bnnoitru. The dk branch has
                    // no such split.
                    sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN cd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                    sqlDS_dichvuclstc += "                                                                              ELSE dk.tienthu_ktc ";
                    sqlDS_dichvuclstc += "                  END AS tienthu_ktc,";
                    sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                    sqlDS_dichvuclstc += "                                                                              ELSE dk.macc ";
                    sqlDS_dichvuclstc += "                  END AS macc,";
                    sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                    sqlDS_dichvuclstc += "                                                                              ELSE dk.ptthu ";
                    sqlDS_dichvuclstc += "                  END AS ptthu_ktc,";
                    // toacon 2 switches psvanchuyen, ptdathu and mienchitra to their _bh2 columns.
                    // Any other toacon reads the plain columns.
                    sqlDS_dichvuclstc += "             CASE WHEN cd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                    sqlDS_dichvuclstc += "             tc.tachhd, ";
                    // ptdathu comes from the grouped subquery joined further down. A patient pair
                    // with no matching pt, ttu or ttd rows gets 0 through COALESCE.
                    sqlDS_dichvuclstc += "             CASE WHEN cd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                    sqlDS_dichvuclstc += "             '' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                    sqlDS_dichvuclstc += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                    sqlDS_dichvuclstc += "             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                    sqlDS_dichvuclstc += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                    sqlDS_dichvuclstc += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                    sqlDS_dichvuclstc += "             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                    // The age text gets a suffix chosen by dvttuoi. Tuoi 5 with dvttuoi 3 gives '5
                    // Ng', with dvttuoi 2 gives '5 Th', and with any other dvttuoi gives '5'.
                    sqlDS_dichvuclstc += "             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                    sqlDS_dichvuclstc += "                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                    sqlDS_dichvuclstc += "                  ELSE tc.tuoi::text END AS tuoi,  ";
                    sqlDS_dichvuclstc += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, cd.mathe, dt2.tendt AS tendt2,  ";
                    // hoadon is 'HOADON' only when this receipt's soct equals the line's soctvphd.
                    // The pass after Fill removes a row only when this label is 'HOADON'. A null
                    // soctvphd makes the comparison null and yields 'BIENLAI'.
                    sqlDS_dichvuclstc += "             CASE WHEN (tc.soct = cd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                    sqlDS_dichvuclstc += "             CASE WHEN cd.toacon = 2 THEN COALESCE(tc.mienchitra_bh2,0) ELSE COALESCE(tc.mienchitra,0) END AS mienchitra ";

                    sqlDS_dichvuclstc += " FROM        current.thuchi AS tc ";
                    // The inner join keeps deleted lines out (cd.xoa 0). It ties each line to the
                    // receipt's patient and to maba or makb, following the same noitru/'N' test.
                    sqlDS_dichvuclstc += " INNER JOIN  reports.chidinhclstc AS cd    ON cd.xoa = 0 ";
                    sqlDS_dichvuclstc += "     AND     cd.mabn = tc.mabn ";
                    sqlDS_dichvuclstc += "     AND     CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N') THEN cd.maba = tc.makb ";
                    sqlDS_dichvuclstc += "                                                                                ELSE cd.makb = tc.makb ";
                    sqlDS_dichvuclstc += "                  END";
                    // A line matches a receipt in one of two ways: through soctvp with the same
                    // loai, or through soctvphd when tachhd does not start with '0'. Because of
                    // the second path, one chidinhclstc line can come back twice, once per
                    // receipt, and the pass after Fill resolves that. A null tachhd makes the
                    // substring test null, so only the soctvp path applies.
                    sqlDS_dichvuclstc += "     AND     (   (cd.soctvp = tc.soct AND cd.loaixn = tc.loai) ";
                    sqlDS_dichvuclstc += "             OR  (    substring(tc.tachhd from 1 for 1) <> '0' ";
                    sqlDS_dichvuclstc += "                      AND ";
                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                    {
                        sqlDS_dichvuclstc += "                  cd.soctvphd = tc.soct ";
                    }
                    else
                    {
                        sqlDS_dichvuclstc += "                  cd.soctvphd = tc.soct ";
                    }
                    sqlDS_dichvuclstc += "                 )";
                    sqlDS_dichvuclstc += "             )";
                    // cd.noitru must equal tc.noitru, so a line is never paired with a receipt of
                    // the other noitru value.
                    sqlDS_dichvuclstc += "     AND     cd.noitru = tc.noitru ";
                    // MaCLS is inlined as a quoted literal. MaPhong, MaLoaiCLS and MaDV instead go
                    // through the :maphong, :maloaicls and :madv parameters added to the command.
                    if (rptFees.TongHopDV.MaCLS != "")
                    {
                        sqlDS_dichvuclstc += " AND     cd.macls = '" + rptFees.TongHopDV.MaCLS?.Replace("'", "''") + "'";
                    }
                    if (rptFees.TongHopDV.MaPhong != "")
                    {
                        sqlDS_dichvuclstc += " AND     cd.maphong = :maphong ";
                    }
                    // Groups with dt.bhyt 3 are left out of both halves. When DtBHYT is given,
                    // FormatDtBHYT turns it into a list such as (1,2), and the join keeps only
                    // those bhyt values.
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmdoituong AS dt    ON dt.madt = cd.madt AND dt.bhyt <> 3 ";
                    if (rptFees.TongHopDV.DtBHYT != "")
                    {
                        sqlDS_dichvuclstc += " AND     dt.bhyt IN " + FormatDtBHYT(rptFees.TongHopDV.DtBHYT);
                    }
                    // The dmcls, dmkhocls and dmloaicls joins are inner, so a line whose macls,
                    // kho or maloai has no catalog row is dropped rather than shown with blanks.
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmcls AS ls         ON ls.macls = cd.macls ";
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmkhocls AS khocls  ON khocls.kho = ls.kho ";
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmloaicls AS loaicls    ON loaicls.maloai = ls.maloai ";
                    if (rptFees.TongHopDV.MaLoaiCLS != "")
                    {
                        sqlDS_dichvuclstc += " AND     loaicls.maloai = :maloaicls ";
                    }
                    // Both forms require a dmdonvi row with loaidv 1. The second also pins cd.madv
                    // to :madv.
                    if (rptFees.TongHopDV.MaDV == "")
                    {
                        sqlDS_dichvuclstc += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 ";
                    }
                    else
                    {
                        sqlDS_dichvuclstc += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 AND cd.madv = :madv ";
                    }
                    // The loaipt, psdangky, bnnoitru, ttcon and congno joins are LEFT joins, so
                    // missing rows there leave their columns null without dropping the line.
                    sqlDS_dichvuclstc += " LEFT JOIN   current.dmloaipt AS loaipt  ON loaipt.maloai = ls.maloaipt ";
                    sqlDS_dichvuclstc += " LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                    sqlDS_dichvuclstc += " LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                    sqlDS_dichvuclstc += " LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                    // In this half dmbenhnhan is an inner join, so receipts whose mabn has no
                    // dmbenhnhan row drop out. The drug half uses a LEFT join on the same table
                    // and keeps such receipts.
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                    // congno is matched by maba or makb according to the noitru/'N' test, and only
                    // rows with xoa 0 count.
                    sqlDS_dichvuclstc += " LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                    sqlDS_dichvuclstc += "                                                                            substring(tc.makb from 1 for 1) = 'N'";
                    sqlDS_dichvuclstc += "                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                    sqlDS_dichvuclstc += "                                                                  END";
                    sqlDS_dichvuclstc += "                                         AND cn.xoa = 0 ";
                    // Subquery: for each (mabn, makb) it takes the highest ptthu and ptthu_bh2
                    // among undeleted thuchi rows of loai pt, ttu or ttd. It applies the same
                    // month and noitru filters as the report.
                    sqlDS_dichvuclstc += " LEFT JOIN   (";
                    sqlDS_dichvuclstc += "             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2 ";
                    sqlDS_dichvuclstc += "             FROM    current.thuchi AS tc2 ";
                    sqlDS_dichvuclstc += "             WHERE   tc2.xoa = 0 ";
                    sqlDS_dichvuclstc += "                 AND tc2.loai IN ('pt','ttu','ttd') ";

                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sqlDS_dichvuclstc += "             AND   tc2.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sqlDS_dichvuclstc += "             AND   tc2.noitru = 1 ";
                    }
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlDS_dichvuclstc += "             AND   tc2.ngayct::date >= :ngaybd ";
                        sqlDS_dichvuclstc += "             AND   tc2.ngayct::date <= :ngaykt ";
                    }
                    sqlDS_dichvuclstc += "                 AND   tc2.thangkt = :thangkt_bc ";
                    sqlDS_dichvuclstc += "                 AND   tc2.namkt = :namkt_bc ";
                    // A row with ptthu 100 counts only if psptthu is also 100. With rows ptthu 80
                    // and ptthu 100/psptthu 0, the second is skipped and ptdathu is 80; if that
                    // psptthu were 100, the result would be 100.
                    sqlDS_dichvuclstc += "                 AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                    sqlDS_dichvuclstc += "             GROUP BY tc2.mabn, tc2.makb ";
                    sqlDS_dichvuclstc += "             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                    // dv2 and dt2 give the unit and group recorded on the visit itself (nt or dk).
                    // dv and dt, by contrast, come from the charge line.
                    sqlDS_dichvuclstc += " LEFT JOIN   current.dmdonvi dv2 ON  dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sqlDS_dichvuclstc += "                                                             THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                    sqlDS_dichvuclstc += " LEFT JOIN   current.dmdoituong dt2 ON CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sqlDS_dichvuclstc += "                                            THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                    sqlDS_dichvuclstc += " WHERE       tc.xoa = 0 ";
                    // Lines with toacon 0 or 2 are always kept. Lines with toacon 1 are kept only
                    // for group bhyt 0 or 4, or for group 1 or 2 when the line's own bhyt is 0.
                    // For example, toacon 1 with dt.bhyt 1 and cd.bhyt 1 is dropped.
                    sqlDS_dichvuclstc += "     AND     (cd.toacon IN (0,2) OR (cd.toacon = 1 AND dt.bhyt IN (0,4)) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 0))";
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlDS_dichvuclstc += "     AND     tc.ngayct::date >= :ngaybd ";
                        sqlDS_dichvuclstc += "     AND     tc.ngayct::date <= :ngaykt ";
                    }
                    // The month entry of this pass limits both the receipt (thangkt, namkt) and
                    // the line (thangtc, namtc), which bind the same two parameters. A line booked
                    // to a different month from its receipt is therefore not returned in any pass.
                    sqlDS_dichvuclstc += "         AND     tc.thangkt = :thangkt_bc ";
                    sqlDS_dichvuclstc += "         AND     tc.namkt = :namkt_bc ";
                    sqlDS_dichvuclstc += "         AND     cd.thangtc = :thangkt_bc ";
                    sqlDS_dichvuclstc += "         AND     cd.namtc = :namkt_bc ";
                    // Lines whose dongia, giabh and chenhlech add up to 0 or less, with nulls
                    // counted as 0, are dropped. For example, dongia null with giabh 0 and
                    // chenhlech 0 sums to 0, so the line is skipped.
                    sqlDS_dichvuclstc += "     AND     COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
                    // BienLai maps to loaibldv 0, HoaDon to 1 and PhieuThuNB to 5. Any other
                    // LoaiBL keeps every loaibldv except 5.
                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                    {
                        sqlDS_dichvuclstc += " AND tc.loaibldv = 0 ";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                    {
                        sqlDS_dichvuclstc += " AND tc.loaibldv = 1 ";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                    {
                        sqlDS_dichvuclstc += " AND tc.loaibldv = 5 ";
                    }
                    else
                    {
                        sqlDS_dichvuclstc += " AND tc.loaibldv <> 5 ";
                    }
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sqlDS_dichvuclstc += " AND tc.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sqlDS_dichvuclstc += " AND tc.noitru = 1 ";
                    }
                    // The patient, visit and receipt-number filters are repeated in each half,
                    // because the two selects of a UNION ALL filter independently.
                    if (rptFees.TongHopDV.MaBN != "")
                    {
                        sqlDS_dichvuclstc += " AND tc.mabn = '" + rptFees.TongHopDV.MaBN?.Replace("'", "''") + "'";
                    }
                    if (rptFees.TongHopDV.SoID != "")
                    {
                        sqlDS_dichvuclstc += " AND tc.makb = '" + rptFees.TongHopDV.SoID?.Replace("'", "''") + "'";
                    }
                    if (rptFees.TongHopDV.SoBL != "")
                    {
                        sqlDS_dichvuclstc += " AND tc.sobl = '" + rptFees.TongHopDV.SoBL?.Replace("'", "''") + "'";
                    }
                    //Chi phi tu pshdxntc
                    sqlDS_dichvuclsbl = "";
                    // Drug half: lines from reports.pshdxntc (alias hd) with item data from
                    // current.dmthuoc (alias hh). Items whose hh.kho is not '03' are labelled
                    // 'THUOC' and the rest 'VTTH'. A null kho makes the <> test null, so it also
                    // falls to 'VTTH'.
                    sqlDS_dichvuclsbl += " SELECT      tc.mabn, tc.makb, CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END AS macls,  CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END AS tencls, hh.dvt, ";
                    // The kho column depends on the form. FrmChiTietBN keeps the THUOC/VTTH split,
                    // while FrmChiTietCLSDV and FrmTongHopDV label every drug line 'THUOC' and so
                    // group all of them under one kho.
                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                    {
                        sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END as kho, ";
                    }
                    else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV
                        || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                    {
                        sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'THUOC' END as kho, ";
                    }
                    sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'Thuốc + VTTH' ELSE 'Thuốc + VTTH' END as diengiai, ";
                    sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END as maloai, CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END as tenloaicls, 'Thuốc + VTYT' as tenloaipt, ";
                    sqlDS_dichvuclsbl += "             hd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                    // bhyt follows the item's thuocsd, with null counted as 0. Thuocsd 0 uses
                    // hd.bhyt, 1 uses it only for group bhyt 2, and 2 uses it only for group bhyt
                    // 1; otherwise the value is 0. A 'TVT' line with loaitoa 2 gets 0 in every
                    // case. A thuocsd outside 0..2 matches no branch and gives null. For example,
                    // thuocsd 2 with dt.bhyt 2 gives 0.
                    sqlDS_dichvuclsbl += "             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
                    sqlDS_dichvuclsbl += "                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                    sqlDS_dichvuclsbl += "                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                    sqlDS_dichvuclsbl += "                  END as bhyt, ";
                    // Numeric zeros fill the ktcao, pttraituyen and dichvu positions, so the
                    // column count and types line up with the service half.
                    sqlDS_dichvuclsbl += "             0::NUMERIC AS ktcao, ";
                    if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1")
                    {
                        sqlDS_dichvuclsbl += "             dt.bhyt AS dtbhyt, ";
                    }
                    else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                    {
                        // Drug-side dtbhyt for bctonghop 1 is 0 in two cases: group 1 or 2 meets
                        // hd.bhyt 0, or the line is 'TVT' with loaitoa 2. Otherwise it is the
                        // group's bhyt.
                        sqlDS_dichvuclsbl += "         CASE WHEN ((dt.bhyt IN (1,2) AND hd.bhyt = 0) OR (hd.kyhieu = 'TVT' AND hd.loaitoa = 2)) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                    }

                    // The insured amount applies when hd.giabhyt > 0, the group's bhyt is 1 or 2,
                    // and hd.bhyt is 1. Then giabh is thanhtienbhyt; otherwise it is thanhtien.
                    // Loaixn 'nkt' and 'ttt' negate it. For example, thanhtien 120, thanhtienbhyt
                    // 100, insured, loaixn 'nkt' gives giabh -100. In this half giabh is a line
                    // amount, whereas the service half reads cd.giabh.
                    sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sqlDS_dichvuclsbl += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sqlDS_dichvuclsbl += "                   END) as giabh, hd.soluong::NUMERIC AS soluong,  ";
                    // chenhlech is the gap thanhtien - thanhtienbhyt, for insured lines only. It
                    // is negative for 'nkt' and 'ttt', positive for 'xbb', and 0 for other loaixn
                    // or uninsured lines. With the numbers above, an 'nkt' line gives -20 and an
                    // 'xbb' line gives 20.
                    sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN - (hd.thanhtien - hd.thanhtienbhyt) ";
                    sqlDS_dichvuclsbl += "                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN   (hd.thanhtien - hd.thanhtienbhyt) ";
                    sqlDS_dichvuclsbl += "                   ELSE 0::NUMERIC END) as chenhlech, ";
                    // Both inner branches return hd.thanhtien, so this column is hd.thanhtien,
                    // negated for 'nkt' and 'ttt' (-120 in the example). thanhtienBH below repeats
                    // the giabh expression.
                    sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
                    sqlDS_dichvuclsbl += "                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
                    sqlDS_dichvuclsbl += "                   END) as thanhtien, ";
                    sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sqlDS_dichvuclsbl += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                    sqlDS_dichvuclsbl += "                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
                    sqlDS_dichvuclsbl += "             0::NUMERIC AS dichvu, COALESCE(hd.soctvp,'') AS soctvp, ";
                    // soctvpcl is the fixed text 'SOCTVPCL' here. khogroup below is 'Thuốc + VTYT'
                    // where the service half has '', and mienchitra is always 0 in this half.
                    sqlDS_dichvuclsbl += "             COALESCE(hd.soctvphd,'') AS soctvphd, 'SOCTVPCL' AS soctvpcl, ";
                    sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                    sqlDS_dichvuclsbl += "                                                                              ELSE dk.tuyen ";
                    sqlDS_dichvuclsbl += "                  END AS tuyen,";
                    sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN hd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                    sqlDS_dichvuclsbl += "                                                                              ELSE dk.tienthu_ktc ";
                    sqlDS_dichvuclsbl += "                  END AS tienthu_ktc,";
                    sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                    sqlDS_dichvuclsbl += "                                                                              ELSE dk.macc ";
                    sqlDS_dichvuclsbl += "                  END AS macc,";
                    sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                    sqlDS_dichvuclsbl += "                                                                              ELSE dk.ptthu ";
                    sqlDS_dichvuclsbl += "                  END AS ptthu_ktc,";
                    sqlDS_dichvuclsbl += "             CASE WHEN hd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                    sqlDS_dichvuclsbl += "             tc.tachhd, ";
                    sqlDS_dichvuclsbl += "             CASE WHEN hd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                    sqlDS_dichvuclsbl += "             'Thuốc + VTYT' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                    sqlDS_dichvuclsbl += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                    sqlDS_dichvuclsbl += "             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                    sqlDS_dichvuclsbl += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                    sqlDS_dichvuclsbl += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                    sqlDS_dichvuclsbl += "             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                    sqlDS_dichvuclsbl += "             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                    sqlDS_dichvuclsbl += "                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                    sqlDS_dichvuclsbl += "                  ELSE tc.tuoi::text END AS tuoi,  ";
                    sqlDS_dichvuclsbl += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, hd.mathe, dt2.tendt AS tendt2,  ";
                    sqlDS_dichvuclsbl += "             CASE WHEN (tc.soct = hd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                    sqlDS_dichvuclsbl += "             0 AS mienchitra ";
                    sqlDS_dichvuclsbl += " FROM        current.thuchi AS tc ";
                    sqlDS_dichvuclsbl += " INNER JOIN  reports.pshdxntc AS hd    ON hd.xoa = 0 ";
                    sqlDS_dichvuclsbl += "             AND                        COALESCE(hd.kyhieu,'') <> 'TMO' ";
                    // Lines whose kyhieu is 'TMO' are excluded, and so are lines whose kyhieu
                    // joined to loaitoa reads 'TVT1'. COALESCE turns null parts into '' and 0, so
                    // a null kyhieu with loaitoa 1 gives '1' and is kept. A 'TVT' line with
                    // loaitoa 2 passes here and later gets bhyt 0.
                    sqlDS_dichvuclsbl += "             AND                        (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
                    // hd.makh is compared with tc.makb. As in the service half, a line can match
                    // its soctvp receipt, or its soctvphd receipt when tachhd does not start with
                    // '0', but here there is no loai comparison.
                    sqlDS_dichvuclsbl += "             AND                        hd.makh = tc.makb AND hd.mabn = tc.mabn AND hd.noitru = tc.noitru ";
                    sqlDS_dichvuclsbl += "             AND                        (hd.soctvp = tc.soct ";
                    sqlDS_dichvuclsbl += "                                        OR (substring(tc.tachhd from 1 for 1) <> '0' AND hd.soctvphd = tc.soct) ";
                    sqlDS_dichvuclsbl += "                                        ) ";
                    if (rptFees.TongHopDV.MaPhong != "")
                    {
                        sqlDS_dichvuclsbl += " AND                        hd.maphong = :maphong ";
                    }
                    if (rptFees.TongHopDV.MaLoaiCLS != "")
                    {
                        // When MaLoaiCLS or MaCLS is set, the drug half compares hd.maphong or
                        // hd.mahh with the fixed texts 'NONE_MAPHONG' and 'NONE_MACLS' instead of
                        // a caller value. Only lines carrying exactly those texts are kept.
                        sqlDS_dichvuclsbl += " AND                        hd.maphong = 'NONE_MAPHONG'";
                    }
                    if (rptFees.TongHopDV.MaCLS != "")
                    {
                        sqlDS_dichvuclsbl += " AND                        hd.mahh = 'NONE_MACLS'";
                    }
                    if (rptFees.TongHopDV.MaDV == "")
                    {
                        sqlDS_dichvuclsbl += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 ";
                    }
                    else
                    {
                        sqlDS_dichvuclsbl += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 AND hd.madv = :madv ";
                    }
                    // The item must exist in dmthuoc, and hd.khochan must be one of the khocpc
                    // values from dmkhocp rows with loai 1. The khoaduoc filter inside that
                    // subquery depends on the settings below.
                    sqlDS_dichvuclsbl += " INNER JOIN  current.dmthuoc AS hh       ON hh.mahh = hd.mahh ";
                    sqlDS_dichvuclsbl += "             AND                            hd.khochan IN (SELECT    khocp2.khocpc ";
                    sqlDS_dichvuclsbl += "                                                           FROM      current.dmkhocp khocp2 ";
                    sqlDS_dichvuclsbl += "                                                           WHERE     khocp2.loai = 1";
                    // A thuphi1lan or vpnhathuoc setting of 1 widens the subquery to khoaduoc 1 or
                    // 2, with thuphi1lan tested first. With neither set, only khoaduoc 1 counts. A
                    // null setting compares as '' and takes the narrow form.
                    if ((rptFees.htThamSo["thuphi1lan"]?.ToString() ?? "") == "1")
                    {
                        sqlDS_dichvuclsbl += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
                    }
                    else if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1")
                    {
                        sqlDS_dichvuclsbl += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
                    }
                    else
                    {
                        sqlDS_dichvuclsbl += "                                                         AND      khocp2.khoaduoc = 1 ";
                    }
                    sqlDS_dichvuclsbl += "                                                           ) ";
                    // dt is joined on the group, excluding bhyt 3. The null and empty check means
                    // FormatDtBHYT is called here only with a non-empty string.
                    sqlDS_dichvuclsbl += " INNER JOIN  current.dmdoituong AS dt    ON dt.bhyt <> 3 ";
                    if (rptFees.TongHopDV.DtBHYT != null && rptFees.TongHopDV.DtBHYT != "")
                    {
                        sqlDS_dichvuclsbl += " AND     dt.bhyt IN " + FormatDtBHYT(rptFees.TongHopDV.DtBHYT);
                    }
                    // For loaixn 'xbl', a null hd.madt falls back to group '06'. Any other loaixn
                    // needs a non-null hd.madt equal to dt.madt, because a comparison with null
                    // does not join.
                    sqlDS_dichvuclsbl += "             AND                            CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END";
                    sqlDS_dichvuclsbl += " LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                    sqlDS_dichvuclsbl += " LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                    sqlDS_dichvuclsbl += " LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                    sqlDS_dichvuclsbl += " LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                    sqlDS_dichvuclsbl += "                                                                            substring(tc.makb from 1 for 1) = 'N'";
                    sqlDS_dichvuclsbl += "                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                    sqlDS_dichvuclsbl += "                                                                  END";
                    sqlDS_dichvuclsbl += "                                         AND cn.xoa = 0 ";
                    sqlDS_dichvuclsbl += " LEFT JOIN   (";
                    sqlDS_dichvuclsbl += "             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2  ";
                    sqlDS_dichvuclsbl += "             FROM    current.thuchi AS tc2 ";
                    sqlDS_dichvuclsbl += "             WHERE   tc2.xoa = 0 ";
                    sqlDS_dichvuclsbl += "                 AND tc2.loai IN ('pt','ttu','ttd') ";
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sqlDS_dichvuclsbl += "               AND   tc2.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sqlDS_dichvuclsbl += "               AND   tc2.noitru = 1 ";
                    }
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlDS_dichvuclsbl += "               AND   tc2.ngayct::date >= :ngaybd ";
                        sqlDS_dichvuclsbl += "               AND   tc2.ngayct::date <= :ngaykt ";
                    }
                    sqlDS_dichvuclsbl += "               AND   tc2.thangkt = :thangkt_bc ";
                    sqlDS_dichvuclsbl += "               AND   tc2.namkt = :namkt_bc ";
                    sqlDS_dichvuclsbl += "               AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                    sqlDS_dichvuclsbl += "             GROUP BY tc2.mabn, tc2.makb ";
                    sqlDS_dichvuclsbl += "             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                    // This is a LEFT join, so a receipt whose mabn is missing from dmbenhnhan
                    // still yields drug rows, with hoten and diachi null.
                    sqlDS_dichvuclsbl += " LEFT JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                    sqlDS_dichvuclsbl += " LEFT JOIN   current.dmdonvi dv2         ON dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sqlDS_dichvuclsbl += "                                                                    THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                    sqlDS_dichvuclsbl += " LEFT JOIN   current.dmdoituong dt2      ON  CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                    sqlDS_dichvuclsbl += "                                                  THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                    sqlDS_dichvuclsbl += " WHERE       tc.xoa = 0 ";
                    // Same toacon rule as in the service half, applied with hd.toacon and hd.bhyt.
                    sqlDS_dichvuclsbl += "     AND     (hd.toacon IN (0,2) OR (hd.toacon = 1 AND dt.bhyt IN (0,4)) OR (hd.toacon = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 0))";
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlDS_dichvuclsbl += "     AND     tc.ngayct::date >= :ngaybd ";
                        sqlDS_dichvuclsbl += "     AND     tc.ngayct::date <= :ngaykt ";
                    }
                    sqlDS_dichvuclsbl += "         AND   tc.thangkt = :thangkt_bc ";
                    sqlDS_dichvuclsbl += "         AND   tc.namkt = :namkt_bc ";
                    // hd.thangtc and hd.namtc bind to the same pass parameters as tc.thangkt and
                    // tc.namkt.
                    sqlDS_dichvuclsbl += "         AND   hd.thangtc = :thangkt_bc ";
                    sqlDS_dichvuclsbl += "         AND   hd.namtc = :namkt_bc ";
                    // The drug half filters by receipt type the same four ways as the service
                    // half: 0, 1, 5, or anything except 5.
                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                    {
                        sqlDS_dichvuclsbl += " AND tc.loaibldv = 0 ";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                    {
                        sqlDS_dichvuclsbl += " AND tc.loaibldv = 1";
                    }
                    else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                    {
                        sqlDS_dichvuclsbl += " AND tc.loaibldv = 5 ";
                    }
                    else
                    {
                        sqlDS_dichvuclsbl += " AND tc.loaibldv <> 5 ";
                    }
                    if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    {
                        sqlDS_dichvuclsbl += " AND tc.noitru = 0 ";
                    }
                    else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                    {
                        sqlDS_dichvuclsbl += " AND tc.noitru = 1 ";
                    }
                    if (rptFees.TongHopDV.MaBN != "")
                    {
                        sqlDS_dichvuclsbl += " AND tc.mabn = '" + rptFees.TongHopDV.MaBN?.Replace("'", "''") + "'";
                    }
                    if (rptFees.TongHopDV.SoID != "")
                    {
                        sqlDS_dichvuclsbl += " AND tc.makb = '" + rptFees.TongHopDV.SoID?.Replace("'", "''") + "'";
                    }
                    if (rptFees.TongHopDV.SoBL != "")
                    {
                        sqlDS_dichvuclsbl += " AND tc.sobl = '" + rptFees.TongHopDV.SoBL?.Replace("'", "''") + "'";
                    }

                    // UNION ALL keeps duplicates and matches columns by position, so the service
                    // and drug selects must stay aligned column for column. The result takes its
                    // column names from the service half.
                    sql = sqlDS_dichvuclstc + " UNION ALL " + sqlDS_dichvuclsbl;

                    // FDW_SQL receives the report's own ThangKT and NamKT as one quoted
                    // 'ThangKT/NamKT' text, which is the same for every pass. Only the bound
                    // thangkt_bc and namkt_bc change per month entry.
                    cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, "'" + rptFees.rptCondition.ThangKT + "/" + rptFees.rptCondition.NamKT + "'"), conn);
                    cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
                    cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
                    cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
                    cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
                    cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaDV;
                    cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaPhong;
                    cmd.Parameters.Add(new NpgsqlParameter("maloaicls", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaLoaiCLS;
                    // As in the candidate loop, the pass month is the key's text before the first
                    // underscore, and the year is the entry's value.
                    cmd.Parameters.Add(new NpgsqlParameter("thangkt_bc", NpgsqlDbType.Varchar)).Value = entry.Key.ToString().Split('_')[0];
                    cmd.Parameters.Add(new NpgsqlParameter("namkt_bc", NpgsqlDbType.Varchar)).Value = Convert.ToString(entry.Value);

                    da.SelectCommand = cmd;

                    try
                    {
                        TimeElapsed.Start("Lấy dữ liệu " + rptFees.rptCondition.strNoiTru);
                        // Fill appends this pass's rows to dt. From the second pass on, dt already
                        // holds earlier months and the soct_mabn_makb column added below.
                        da.Fill(dt);

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Deduplication collects every receipt key soct+mabn+makb present in
                            // dt, then checks each row's soctvp and soctvphd against that set.
                            // Every pass rechecks all rows against the keys of all months filled
                            // so far. So a row from an earlier month can be removed once its
                            // partner receipt arrives, and a field blanked in an earlier pass
                            // stays blank.
                            DataView dv = new DataView(dt);
                            // The computed column from a previous pass is dropped before it is
                            // added again, because Add with an existing column name throws
                            // DuplicateNameException.
                            if (dt.Columns.Contains("soct_mabn_makb"))
                                dt.Columns.Remove("soct_mabn_makb");
                            // The expression concatenates the three string columns into one key,
                            // so soct A1, mabn B and makb K give A1BK.
                            dt.Columns.Add("soct_mabn_makb", typeof(string), "[soct]+[mabn]+[makb]");
                            // ToTable with true keeps one row per distinct key, and those rows are
                            // then turned into a plain string array.
                            DataTable soct = dv.ToTable(true, "soct_mabn_makb");
                            DataRow[] rowsoct = soct.Select();
                            string[] array = Array.ConvertAll<DataRow, string>(rowsoct, row => row["soct_mabn_makb"].ToString());
                            // Walking from the last row keeps indexes valid while rows are
                            // removed. Example: two rows for B/K share soctvp A1 and soctvphd H9;
                            // one came through receipt H9 (hoadon 'HOADON') and one through A1
                            // ('BIENLAI'). The keys are A1BK and H9BK, so the H9 row meets all
                            // four tests and is removed. The A1 row keeps both numbers, and the
                            // line is counted once.
                            for (int i = dt.Rows.Count - 1; i >= 0; i--)
                            {
                                // Removal needs both receipts present in the result, two different
                                // numbers, and the row to be the one reached through soctvphd.
                                if (array.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                    && array.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                    && (dt.Rows[i]["soctvp"]?.ToString() ?? "") != (dt.Rows[i]["soctvphd"]?.ToString() ?? "")
                                    && (dt.Rows[i]["hoadon"]?.ToString() ?? "") == "HOADON")
                                {
                                    dt.Rows.Remove(dt.Rows[i]);
                                }
                                else if (!array.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                                {
                                    dt.Rows[i]["soctvphd"] = "";
                                }
                                else if (!array.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                                {
                                    dt.Rows[i]["soctvp"] = "";
                                }
                            }
                        }

                        TimeElapsed.Stop();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            #endregion
            #region Phan tich theo ngayct
            else
            {
                // Date-based mode runs one combined query, with no per-month loop and no
                // thangkt_bc or namkt_bc parameters. Every period condition, including the one
                // inside the ptdathu subquery, comes from CreateSQLTimeBC. Column lists and joins
                // mirror the per-month branch and must stay aligned with it.
                sqlDS_dichvuclstc = "";
                sqlDS_dichvuclstc += " SELECT      tc.mabn, tc.makb, cd.macls,";
                sqlDS_dichvuclstc += "             ls.tencls, ls.dvt, ls.kho, khocls.diengiai AS diengiai, ";
                sqlDS_dichvuclstc += "             ls.maloai, loaicls.tenloai AS tenloaicls, loaipt.tenloai as tenloaipt, ";
                sqlDS_dichvuclstc += "             cd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                sqlDS_dichvuclstc += "             CASE WHEN COALESCE(cd.manv,'aaa') = '' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
                sqlDS_dichvuclstc += "             COALESCE(cd.ktcao,0) as ktcao, ";
                if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1")
                {
                    sqlDS_dichvuclstc += "         dt.bhyt AS dtbhyt, ";
                }
                else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                {
                    // Same bctonghop rule as in the per-month service half, including counting a
                    // null manv as empty.
                    sqlDS_dichvuclstc += "         CASE WHEN ((dt.bhyt IN (1,2) AND cd.bhyt = 0) OR cd.loaixn = 'ttd' OR (COALESCE(cd.manv,'') = '' AND ls.kho <> 'KB')) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                }
                sqlDS_dichvuclstc += "             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
                sqlDS_dichvuclstc += "             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
                sqlDS_dichvuclstc += "             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
                sqlDS_dichvuclstc += "             COALESCE(cd.dichvu,0) AS dichvu, COALESCE(cd.soctvp,'') AS soctvp,";
                sqlDS_dichvuclstc += "             COALESCE(cd.soctvphd,'') AS soctvphd, COALESCE(cd.soctvpcl,'') AS soctvpcl, ";
                sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                sqlDS_dichvuclstc += "                                                                              ELSE dk.tuyen ";
                sqlDS_dichvuclstc += "                  END AS tuyen,";
                sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN cd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                sqlDS_dichvuclstc += "                                                                              ELSE dk.tienthu_ktc ";
                sqlDS_dichvuclstc += "                  END AS tienthu_ktc,";
                sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                sqlDS_dichvuclstc += "                                                                              ELSE dk.macc ";
                sqlDS_dichvuclstc += "                  END AS macc,";
                sqlDS_dichvuclstc += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                sqlDS_dichvuclstc += "                                                                              ELSE dk.ptthu ";
                sqlDS_dichvuclstc += "                  END AS ptthu_ktc,";
                sqlDS_dichvuclstc += "             CASE WHEN cd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                sqlDS_dichvuclstc += "             tc.tachhd, ";
                sqlDS_dichvuclstc += "             CASE WHEN cd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                sqlDS_dichvuclstc += "             '' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                sqlDS_dichvuclstc += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                sqlDS_dichvuclstc += "             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                sqlDS_dichvuclstc += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                sqlDS_dichvuclstc += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                sqlDS_dichvuclstc += "             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                sqlDS_dichvuclstc += "             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                sqlDS_dichvuclstc += "                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                sqlDS_dichvuclstc += "                  ELSE tc.tuoi::text END AS tuoi,  ";
                sqlDS_dichvuclstc += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, cd.mathe, dt2.tendt AS tendt2,  ";
                sqlDS_dichvuclstc += "             CASE WHEN (tc.soct = cd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                sqlDS_dichvuclstc += "             CASE WHEN cd.toacon = 2 THEN COALESCE(tc.mienchitra_bh2,0) ELSE COALESCE(tc.mienchitra,0) END AS mienchitra ";

                sqlDS_dichvuclstc += " FROM        current.thuchi AS tc ";
                // Same line-to-receipt matching as in the per-month branch: patient, maba or makb
                // by the noitru/'N' test, and either soctvp with loai or soctvphd when tachhd does
                // not start with '0'.
                sqlDS_dichvuclstc += " INNER JOIN  reports.chidinhclstc AS cd    ON cd.xoa = 0 ";
                sqlDS_dichvuclstc += "     AND     cd.mabn = tc.mabn ";
                sqlDS_dichvuclstc += "     AND     CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N') THEN cd.maba = tc.makb ";
                sqlDS_dichvuclstc += "                                                                                ELSE cd.makb = tc.makb ";
                sqlDS_dichvuclstc += "                  END";
                sqlDS_dichvuclstc += "     AND     (   (cd.soctvp = tc.soct AND cd.loaixn = tc.loai) ";
                sqlDS_dichvuclstc += "             OR  (    substring(tc.tachhd from 1 for 1) <> '0' ";
                sqlDS_dichvuclstc += "                      AND ";
                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sqlDS_dichvuclstc += "                  cd.soctvphd = tc.soct ";
                }
                else
                {
                    sqlDS_dichvuclstc += "                  cd.soctvphd = tc.soct ";
                }
                sqlDS_dichvuclstc += "                 )";
                sqlDS_dichvuclstc += "             )";
                sqlDS_dichvuclstc += "     AND     cd.noitru = tc.noitru ";
                if (rptFees.TongHopDV.MaCLS != "")
                {
                    sqlDS_dichvuclstc += " AND     cd.macls = '" + rptFees.TongHopDV.MaCLS?.Replace("'", "''") + "'";
                }
                if (rptFees.TongHopDV.MaPhong != "")
                {
                    sqlDS_dichvuclstc += " AND     cd.maphong = :maphong ";
                }
                sqlDS_dichvuclstc += " INNER JOIN  current.dmdoituong AS dt    ON dt.madt = cd.madt AND dt.bhyt <> 3 ";
                if (rptFees.TongHopDV.DtBHYT != "")
                {
                    sqlDS_dichvuclstc += " AND     dt.bhyt IN " + FormatDtBHYT(rptFees.TongHopDV.DtBHYT);
                }
                sqlDS_dichvuclstc += " INNER JOIN  current.dmcls AS ls         ON ls.macls = cd.macls ";
                sqlDS_dichvuclstc += " INNER JOIN  current.dmkhocls AS khocls  ON khocls.kho = ls.kho ";
                sqlDS_dichvuclstc += " INNER JOIN  current.dmloaicls AS loaicls    ON loaicls.maloai = ls.maloai ";
                if (rptFees.TongHopDV.MaLoaiCLS != "")
                {
                    sqlDS_dichvuclstc += " AND     loaicls.maloai = :maloaicls ";
                }
                if (rptFees.TongHopDV.MaDV == "")
                {
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 ";
                }
                else
                {
                    sqlDS_dichvuclstc += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = cd.madv AND dv.loaidv = 1 AND cd.madv = :madv ";
                }
                sqlDS_dichvuclstc += " LEFT JOIN   current.dmloaipt AS loaipt  ON loaipt.maloai = ls.maloaipt ";
                sqlDS_dichvuclstc += " LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                sqlDS_dichvuclstc += " LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                sqlDS_dichvuclstc += " LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                sqlDS_dichvuclstc += " INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                sqlDS_dichvuclstc += " LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                sqlDS_dichvuclstc += "                                                                            substring(tc.makb from 1 for 1) = 'N'";
                sqlDS_dichvuclstc += "                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                sqlDS_dichvuclstc += "                                                                  END";
                sqlDS_dichvuclstc += "                                         AND cn.xoa = 0 ";
                sqlDS_dichvuclstc += " LEFT JOIN   (";
                sqlDS_dichvuclstc += "             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2 ";
                sqlDS_dichvuclstc += "             FROM    current.thuchi AS tc2 ";
                sqlDS_dichvuclstc += "             WHERE   tc2.xoa = 0 ";
                sqlDS_dichvuclstc += "                 AND tc2.loai IN ('pt','ttu','ttd') ";

                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sqlDS_dichvuclstc += "             AND   tc2.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sqlDS_dichvuclstc += "             AND   tc2.noitru = 1 ";
                }
                // Here the ptdathu subquery takes its period from CreateSQLTimeBC on the tc2
                // columns, instead of from a bound month.
                sqlDS_dichvuclstc += " AND " + rptFees.rptCondition.CreateSQLTimeBC("tc2.ngayct", "tc2.thangkt", "tc2.namkt");
                sqlDS_dichvuclstc += "                 AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                sqlDS_dichvuclstc += "             GROUP BY tc2.mabn, tc2.makb ";
                sqlDS_dichvuclstc += "             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                sqlDS_dichvuclstc += " LEFT JOIN   current.dmdonvi dv2 ON  dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sqlDS_dichvuclstc += "                                                             THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                sqlDS_dichvuclstc += " LEFT JOIN   current.dmdoituong dt2 ON CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sqlDS_dichvuclstc += "                                            THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                sqlDS_dichvuclstc += " WHERE       tc.xoa = 0 ";
                // Same toacon rule as in the per-month branch: toacon 0 or 2 always, toacon 1 only
                // for group 0 or 4, or for group 1 or 2 with line bhyt 0.
                sqlDS_dichvuclstc += "     AND     (cd.toacon IN (0,2) OR (cd.toacon = 1 AND dt.bhyt IN (0,4)) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 0))";
                // The receipt period and the line's thangtc/namtc period are each built by
                // CreateSQLTimeBC. For the line, an empty string is passed as the date column, so
                // only the month and year columns are named.
                sqlDS_dichvuclstc += " AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
                sqlDS_dichvuclstc += " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "cd.thangtc", "cd.namtc");
                sqlDS_dichvuclstc += "     AND     COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
                // Receipt type maps to loaibldv exactly as in the per-month branch.
                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                {
                    sqlDS_dichvuclstc += " AND tc.loaibldv = 0 ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sqlDS_dichvuclstc += " AND tc.loaibldv = 1 ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                {
                    sqlDS_dichvuclstc += " AND tc.loaibldv = 5 ";
                }
                else
                {
                    sqlDS_dichvuclstc += " AND tc.loaibldv <> 5 ";
                }
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sqlDS_dichvuclstc += " AND tc.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sqlDS_dichvuclstc += " AND tc.noitru = 1 ";
                }
                if (rptFees.TongHopDV.MaBN != "")
                {
                    sqlDS_dichvuclstc += " AND tc.mabn = '" + rptFees.TongHopDV.MaBN?.Replace("'", "''") + "'";
                }
                if (rptFees.TongHopDV.SoID != "")
                {
                    sqlDS_dichvuclstc += " AND tc.makb = '" + rptFees.TongHopDV.SoID?.Replace("'", "''") + "'";
                }
                if (rptFees.TongHopDV.SoBL != "")
                {
                    sqlDS_dichvuclstc += " AND tc.sobl = '" + rptFees.TongHopDV.SoBL?.Replace("'", "''") + "'";
                }
                //Chi phi tu pshdxntc
                sqlDS_dichvuclsbl = "";
                // Drug half for the date-based mode, built as in the per-month branch with the
                // same THUOC/VTTH labels and signed amounts.
                sqlDS_dichvuclsbl += " SELECT      tc.mabn, tc.makb, CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END AS macls,  CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END AS tencls, hh.dvt, ";
                if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                {
                    sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END as kho, ";
                }
                else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV
                        || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                {
                    sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'THUOC' END as kho, ";
                }
                sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'Thuốc + VTTH' ELSE 'Thuốc + VTTH' END as diengiai, ";
                sqlDS_dichvuclsbl += "             CASE WHEN hh.kho <> '03' THEN 'THUOC' ELSE 'VTTH' END as maloai, CASE WHEN hh.kho <> '03' THEN 'Thuốc' ELSE 'VTTH' END as tenloaicls, 'Thuốc + VTYT' as tenloaipt, ";
                sqlDS_dichvuclsbl += "             hd.madv, dv.tendv, dv2.tendv AS tendv2, ";
                sqlDS_dichvuclsbl += "             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
                sqlDS_dichvuclsbl += "                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                sqlDS_dichvuclsbl += "                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
                sqlDS_dichvuclsbl += "                  END as bhyt, ";
                sqlDS_dichvuclsbl += "             0::NUMERIC AS ktcao, ";
                if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") != "1")
                {
                    sqlDS_dichvuclsbl += "             dt.bhyt AS dtbhyt, ";
                }
                else if ((rptFees.htThamSo["bctonghop"]?.ToString() ?? "") == "1")
                {
                    sqlDS_dichvuclsbl += "         CASE WHEN ((dt.bhyt IN (1,2) AND hd.bhyt = 0) OR (hd.kyhieu = 'TVT' AND hd.loaitoa = 2)) THEN 0 ELSE dt.bhyt END AS dtbhyt,";
                }
                sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sqlDS_dichvuclsbl += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sqlDS_dichvuclsbl += "                   END) as giabh, hd.soluong::NUMERIC AS soluong,  ";
                sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN - (hd.thanhtien - hd.thanhtienbhyt) ";
                sqlDS_dichvuclsbl += "                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN   (hd.thanhtien - hd.thanhtienbhyt) ";
                sqlDS_dichvuclsbl += "                   ELSE 0::NUMERIC END) as chenhlech, ";
                sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
                sqlDS_dichvuclsbl += "                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
                sqlDS_dichvuclsbl += "                   END) as thanhtien, ";
                sqlDS_dichvuclsbl += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sqlDS_dichvuclsbl += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
                sqlDS_dichvuclsbl += "                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
                sqlDS_dichvuclsbl += "             0::NUMERIC AS dichvu, COALESCE(hd.soctvp,'') AS soctvp, ";
                sqlDS_dichvuclsbl += "             COALESCE(hd.soctvphd,'') AS soctvphd, 'SOCTVPCL' AS soctvpcl, ";
                sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.tuyen ";
                sqlDS_dichvuclsbl += "                                                                              ELSE dk.tuyen ";
                sqlDS_dichvuclsbl += "                  END AS tuyen,";
                sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN CASE WHEN hd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END ";
                sqlDS_dichvuclsbl += "                                                                              ELSE dk.tienthu_ktc ";
                sqlDS_dichvuclsbl += "                  END AS tienthu_ktc,";
                sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.macc ";
                sqlDS_dichvuclsbl += "                                                                              ELSE dk.macc ";
                sqlDS_dichvuclsbl += "                  END AS macc,";
                sqlDS_dichvuclsbl += "             CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' THEN nt.ptthu ";
                sqlDS_dichvuclsbl += "                                                                              ELSE dk.ptthu ";
                sqlDS_dichvuclsbl += "                  END AS ptthu_ktc,";
                sqlDS_dichvuclsbl += "             CASE WHEN hd.toacon = 2 THEN tc.psvanchuyen_bh2 ELSE tc.psvanchuyen END AS psvanchuyen, ";
                sqlDS_dichvuclsbl += "             tc.tachhd, ";
                sqlDS_dichvuclsbl += "             CASE WHEN hd.toacon = 2 THEN COALESCE(ptdathu.ptdathu_bh2,0) ELSE COALESCE(ptdathu.ptdathu,0) END AS ptdathu, ";
                sqlDS_dichvuclsbl += "             'Thuốc + VTYT' AS khogroup, bn.holot||' '||bn.ten AS hoten, bn.diachi, ";
                sqlDS_dichvuclsbl += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
                sqlDS_dichvuclsbl += "             tc.khct AS kyhieu, tc.quyen, tc.sobl, ";
                sqlDS_dichvuclsbl += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
                sqlDS_dichvuclsbl += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
                sqlDS_dichvuclsbl += "             dt.tendt, tc.soct AS soct, tc.ngayct, bn.maxa, ";
                sqlDS_dichvuclsbl += "             CASE WHEN tc.dvttuoi = 3 THEN tc.tuoi::text || ' Ng'  ";
                sqlDS_dichvuclsbl += "                  WHEN tc.dvttuoi = 2 THEN tc.tuoi::text || ' Th'  ";
                sqlDS_dichvuclsbl += "                  ELSE tc.tuoi::text END AS tuoi,  ";
                sqlDS_dichvuclsbl += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, hd.mathe, dt2.tendt AS tendt2,  ";
                sqlDS_dichvuclsbl += "             CASE WHEN (tc.soct = hd.soctvphd) THEN 'HOADON' ELSE 'BIENLAI' END AS hoadon, ";
                sqlDS_dichvuclsbl += "             0 AS mienchitra ";
                sqlDS_dichvuclsbl += " FROM        current.thuchi AS tc ";
                sqlDS_dichvuclsbl += " INNER JOIN  reports.pshdxntc AS hd    ON hd.xoa = 0 ";
                sqlDS_dichvuclsbl += "             AND                        COALESCE(hd.kyhieu,'') <> 'TMO' ";
                sqlDS_dichvuclsbl += "             AND                        (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
                sqlDS_dichvuclsbl += "             AND                        hd.makh = tc.makb AND hd.mabn = tc.mabn AND hd.noitru = tc.noitru ";
                sqlDS_dichvuclsbl += "             AND                        (hd.soctvp = tc.soct ";
                sqlDS_dichvuclsbl += "                                        OR (substring(tc.tachhd from 1 for 1) <> '0' AND hd.soctvphd = tc.soct) ";
                sqlDS_dichvuclsbl += "                                        ) ";
                // The MaPhong parameter and the two fixed-text conditions apply here as in the
                // per-month drug half.
                if (rptFees.TongHopDV.MaPhong != "")
                {
                    sqlDS_dichvuclsbl += " AND                        hd.maphong = :maphong ";
                }
                if (rptFees.TongHopDV.MaLoaiCLS != "")
                {
                    sqlDS_dichvuclsbl += " AND                        hd.maphong = 'NONE_MAPHONG'";
                }
                if (rptFees.TongHopDV.MaCLS != "")
                {
                    sqlDS_dichvuclsbl += " AND                        hd.mahh = 'NONE_MACLS'";
                }
                if (rptFees.TongHopDV.MaDV == "")
                {
                    sqlDS_dichvuclsbl += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 ";
                }
                else
                {
                    sqlDS_dichvuclsbl += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = hd.madv AND dv.loaidv = 1 AND hd.madv = :madv ";
                }
                sqlDS_dichvuclsbl += " INNER JOIN  current.dmthuoc AS hh       ON hh.mahh = hd.mahh ";
                sqlDS_dichvuclsbl += "             AND                            hd.khochan IN (SELECT    khocp2.khocpc ";
                sqlDS_dichvuclsbl += "                                                           FROM      current.dmkhocp khocp2 ";
                sqlDS_dichvuclsbl += "                                                           WHERE     khocp2.loai = 1";
                // Same setting order as before: thuphi1lan, then vpnhathuoc, widen to khoaduoc 1
                // or 2.
                if ((rptFees.htThamSo["thuphi1lan"]?.ToString() ?? "") == "1")
                {
                    sqlDS_dichvuclsbl += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
                }
                else if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1")
                {
                    sqlDS_dichvuclsbl += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
                }
                else
                {
                    sqlDS_dichvuclsbl += "                                                         AND      khocp2.khoaduoc = 1 ";
                }
                sqlDS_dichvuclsbl += "                                                           ) ";
                sqlDS_dichvuclsbl += " INNER JOIN  current.dmdoituong AS dt    ON dt.bhyt <> 3 ";
                if (rptFees.TongHopDV.DtBHYT != null && rptFees.TongHopDV.DtBHYT != "")
                {
                    sqlDS_dichvuclsbl += " AND     dt.bhyt IN " + FormatDtBHYT(rptFees.TongHopDV.DtBHYT);
                }
                sqlDS_dichvuclsbl += "             AND                            CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END";
                sqlDS_dichvuclsbl += " LEFT JOIN   current.psdangky AS dk      ON dk.mabn = tc.mabn AND dk.makb = tc.makb ";
                sqlDS_dichvuclsbl += " LEFT JOIN   current.bnnoitru AS nt      ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
                sqlDS_dichvuclsbl += " LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = tc.mabn AND tcon.mabame = tc.makb AND tcon.loaitt = 1 ";
                sqlDS_dichvuclsbl += " LEFT JOIN   current.congno AS cn        ON cn.mabn = tc.mabn AND CASE WHEN tc.noitru = 1 OR ";
                sqlDS_dichvuclsbl += "                                                                            substring(tc.makb from 1 for 1) = 'N'";
                sqlDS_dichvuclsbl += "                                                                       THEN cn.maba = tc.makb ELSE cn.makb = tc.makb ";
                sqlDS_dichvuclsbl += "                                                                  END";
                sqlDS_dichvuclsbl += "                                         AND cn.xoa = 0 ";
                sqlDS_dichvuclsbl += " LEFT JOIN   (";
                sqlDS_dichvuclsbl += "             SELECT  tc2.mabn, tc2.makb, max(tc2.ptthu) as ptdathu, max(tc2.ptthu_bh2) as ptdathu_bh2  ";
                sqlDS_dichvuclsbl += "             FROM    current.thuchi AS tc2 ";
                sqlDS_dichvuclsbl += "             WHERE   tc2.xoa = 0 ";
                sqlDS_dichvuclsbl += "                 AND tc2.loai IN ('pt','ttu','ttd') ";
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sqlDS_dichvuclsbl += "               AND   tc2.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sqlDS_dichvuclsbl += "               AND   tc2.noitru = 1 ";
                }
                // The drug-side ptdathu subquery uses the same CreateSQLTimeBC period as the
                // service-side one.
                sqlDS_dichvuclsbl += " AND " + rptFees.rptCondition.CreateSQLTimeBC("tc2.ngayct", "tc2.thangkt", "tc2.namkt");
                sqlDS_dichvuclsbl += "               AND   ((tc2.ptthu <> 100) OR (tc2.ptthu = 100 AND tc2.psptthu = 100)) ";
                sqlDS_dichvuclsbl += "             GROUP BY tc2.mabn, tc2.makb ";
                sqlDS_dichvuclsbl += "             ) AS ptdathu  ON ptdathu.mabn = tc.mabn AND ptdathu.makb = tc.makb ";
                sqlDS_dichvuclsbl += " LEFT JOIN  current.dmbenhnhan AS bn    ON bn.mabn = tc.mabn ";
                sqlDS_dichvuclsbl += " LEFT JOIN   current.dmdonvi dv2         ON dv2.loaidv = 1 AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sqlDS_dichvuclsbl += "                                                                    THEN dv2.madv = nt.madv ELSE dv2.madv = dk.madv END ";
                sqlDS_dichvuclsbl += " LEFT JOIN   current.dmdoituong dt2      ON  CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
                sqlDS_dichvuclsbl += "                                                  THEN dt2.madt = nt.madt ELSE dt2.madt = dk.madt END ";
                sqlDS_dichvuclsbl += " WHERE       tc.xoa = 0 ";
                sqlDS_dichvuclsbl += "     AND     (hd.toacon IN (0,2) OR (hd.toacon = 1 AND dt.bhyt IN (0,4)) OR (hd.toacon = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 0))";
                // Time conditions for the receipts and for hd.thangtc/hd.namtc both come from
                // CreateSQLTimeBC, the latter with an empty date column name.
                sqlDS_dichvuclsbl += " AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
                sqlDS_dichvuclsbl += " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "hd.thangtc", "hd.namtc");
                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                {
                    sqlDS_dichvuclsbl += " AND tc.loaibldv = 0 ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sqlDS_dichvuclsbl += " AND tc.loaibldv = 1";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                {
                    sqlDS_dichvuclsbl += " AND tc.loaibldv = 5 ";
                }
                else
                {
                    sqlDS_dichvuclsbl += " AND tc.loaibldv <> 5 ";
                }
                if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sqlDS_dichvuclsbl += " AND tc.noitru = 0 ";
                }
                else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sqlDS_dichvuclsbl += " AND tc.noitru = 1 ";
                }
                if (rptFees.TongHopDV.MaBN != "")
                {
                    sqlDS_dichvuclsbl += " AND tc.mabn = '" + rptFees.TongHopDV.MaBN?.Replace("'", "''") + "'";
                }
                if (rptFees.TongHopDV.SoID != "")
                {
                    sqlDS_dichvuclsbl += " AND tc.makb = '" + rptFees.TongHopDV.SoID?.Replace("'", "''") + "'";
                }
                if (rptFees.TongHopDV.SoBL != "")
                {
                    sqlDS_dichvuclsbl += " AND tc.sobl = '" + rptFees.TongHopDV.SoBL?.Replace("'", "''") + "'";
                }

                // This is the single UNION ALL query of this mode, under the same positional
                // alignment rule.
                sql = sqlDS_dichvuclstc + " UNION ALL " + sqlDS_dichvuclsbl;

                // Only the seven shared parameters are bound here. The time conditions were
                // already written into the text by CreateSQLTimeBC.
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, "'" + rptFees.rptCondition.ThangKT + "/" + rptFees.rptCondition.NamKT + "'"), conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
                cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
                cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaDV;
                cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaPhong;
                cmd.Parameters.Add(new NpgsqlParameter("maloaicls", NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaLoaiCLS;

                da.SelectCommand = cmd;

                try
                {
                    TimeElapsed.Start("Lấy dữ liệu " + rptFees.rptCondition.strNoiTru);
                    // One Fill brings in every row of the period, so the pass below sees all
                    // receipts together.
                    da.Fill(dt);

                    // Same deduplication as in the per-month branch, run once over the whole
                    // result.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        DataView dv = new DataView(dt);
                        if (dt.Columns.Contains("soct_mabn_makb"))
                            dt.Columns.Remove("soct_mabn_makb");
                        dt.Columns.Add("soct_mabn_makb", typeof(string), "[soct]+[mabn]+[makb]");
                        DataTable soct = dv.ToTable(true, "soct_mabn_makb");
                        DataRow[] rowsoct = soct.Select();
                        string[] array = Array.ConvertAll<DataRow, string>(rowsoct, row => row["soct_mabn_makb"].ToString());
                        // Again walks backwards, so removing a row does not shift the rows still
                        // to be visited.
                        for (int i = dt.Rows.Count -1; i >= 0; i--)
                        {
                            if (array.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                && array.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString())
                                && (dt.Rows[i]["soctvp"]?.ToString() ?? "") != (dt.Rows[i]["soctvphd"]?.ToString() ?? "")
                                && (dt.Rows[i]["hoadon"]?.ToString() ?? "") == "HOADON")
                            {
                                dt.Rows.Remove(dt.Rows[i]);
                            }
                            else if (!array.Contains(dt.Rows[i]["soctvphd"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                            {
                                dt.Rows[i]["soctvphd"] = "";
                            }
                            else if (!array.Contains(dt.Rows[i]["soctvp"]?.ToString() + dt.Rows[i]["mabn"]?.ToString() + dt.Rows[i]["makb"]?.ToString()))
                            {
                                dt.Rows[i]["soctvp"] = "";
                            }
                        }
                    }

                    TimeElapsed.Stop();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            #endregion
            #endregion

            // The returned table holds the UNION ALL columns, plus soct_mabn_makb whenever the
            // deduplication pass ran. With no matching rows it is an empty table, not null.
            return dt;
        }

        /// <summary>
        /// Turns a bhyt list such as ('1', 2 ,4) into the text (1,2,4) for an SQL IN clause.
        /// </summary>
        private static string FormatDtBHYT(string dtBHYT)
        {
            // Surrounding whitespace is trimmed, then every leading ( and trailing ) is removed,
            // and the rest is split on commas. A bare 1,2 therefore works as well as (1,2).
            string[] items = dtBHYT.Trim().TrimStart('(').TrimEnd(')').Split(',');
            // Each item loses surrounding spaces and single quotes and is parsed as an
            // invariant-culture integer, so the output holds only integers, commas and the outer
            // parentheses. An empty item, as in 1,,2, or non-numeric text throws FormatException.
            // A value beyond Int32 throws OverflowException. In either case the query is never
            // built.
            return "(" + string.Join(",", items.Select(s => int.Parse(s.Trim().Trim('\''), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))) + ")";
        }
    }
}
