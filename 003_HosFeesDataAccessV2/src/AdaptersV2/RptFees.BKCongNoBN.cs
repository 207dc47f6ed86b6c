/*
 * Builds two fee-report results from data fetched by other members of the partial RptFees class.
 * BKTongHopDVV2 loads charge rows into the shared dt member and takes distinct grouping rows from
 * them. It fills quantity and amount columns per dtbhyt code by accumulating values through
 * AddHashTable into a Hashtable keyed on group and code, and it can append one extra totals row or
 * hand dt to XemChiTietBN instead. BKCongNoBN fetches a DataSet, sets aside rows whose stent is 2
 * and collapses rptcongno to one row per patient record. It then recomputes bntra per mabn and
 * soid, derives owed and surplus balances through expression columns, and links the table to
 * rptcongnochitiet.
 */
using HosFees.DataAccess;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using HosFees.DataAccess.Entities;
using OTH.Common;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Returns an empty DataTable when LoaiFormBC is neither FrmTongHopDV nor FrmChiTietCLSDV,
        /// or when XemLink or XemTheoKhoa matches none of the tested values, because rs is only
        /// replaced inside those branches.
        /// </summary>
        public DataTable BKTongHopDVV2(IEntity entity)
        {
            // The cast overwrites the rptFees member and throws InvalidCastException if entity is
            // not a DataAccessV2.RptFees.
            rptFees = (DataAccessV2.RptFees)entity;
            dt = new DataTable();
            // The GetCPhiBN result replaces the table created just above; CPhiDataTable then
            // receives that same table, so every later read of dt sees whatever it changed.
            dt = GetCPhiBN(rptFees);
            CPhiDataTable(dt);
            DataTable rs = new DataTable();

            if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV ||
                rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
            {
                if (rptFees.TongHopDV.XemLink == TongHopDV.v_XemLink.Khong)
                {
                    if (rptFees.TongHopDV.XemTheoKhoa == TongHopDV.v_XemTheoKhoa.KhongTheoKhoa)
                    {
                        // ToTable(true, ...) keeps one row per distinct combination of the listed
                        // columns, so each rs row is one group; the detail form adds macls, tencls
                        // and diengiai, making groups finer.
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                            rs = dt.DefaultView.ToTable(true, "tenloaicls", "maloai", "khogroup");
                        else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                            rs = dt.DefaultView.ToTable(true, "tenloaicls", "maloai", "khogroup", "macls", "tencls", "diengiai");

                        // Column 0 is tenloaicls in both projections, so renaming by position
                        // works for either form.
                        rs.Columns[0].ColumnName = "tenloai";

                        // With no rows in dt the value columns are not added here, and rs keeps
                        // only its grouping columns unless the totals-row block below adds them.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            Hashtable ht = new Hashtable();
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Rows whose bntra converts to 0 are skipped, so neither their
                                // quantity nor their amount reaches any column.
                                if (ToDecimal(dt.Rows[i]["bntra"]) != 0)
                                {
                                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                    {
                                        // Keys take the form group__code__SL or group__code__TT;
                                        // for example, tenloaicls X with dtbhyt 1, soluong 3 and
                                        // bntra 50000 passes 3 under X__1__SL and 50000 under
                                        // X__1__TT.
                                        AddHashTable(ht, dt.Rows[i]["tenloaicls"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(ht, dt.Rows[i]["tenloaicls"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                    else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                    {
                                        // The detail form keys on macls instead of tenloaicls,
                                        // matching the key read back from rs below.
                                        AddHashTable(ht, dt.Rows[i]["macls"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(ht, dt.Rows[i]["macls"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                }
                            }

                            // Plain decimal columns filled by the loop below; the expression
                            // totals sltong and tong are added only afterwards.
                            rs.Columns.Add("slthuphi", typeof(decimal));
                            rs.Columns.Add("thuphi", typeof(decimal));
                            rs.Columns.Add("slbhyt", typeof(decimal));
                            rs.Columns.Add("bhyt", typeof(decimal));
                            rs.Columns.Add("sltreem", typeof(decimal));
                            rs.Columns.Add("treem", typeof(decimal));
                            rs.Columns.Add("slksk", typeof(decimal));
                            rs.Columns.Add("ksk", typeof(decimal));

                            string key = "";
                            foreach (DataRow r in rs.Rows)
                            {
                                // The key must come from the same column used when filling ht,
                                // otherwise every lookup misses.
                                if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                    key = r["tenloai"]?.ToString() ?? "";
                                else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                    key = r["macls"]?.ToString() ?? "";

                                // Only dtbhyt codes 0, 1, 2 and 4 are read back, so entries under
                                // any other code stay in ht and land in no column. A missing key
                                // makes the Hashtable indexer return null, which goes to
                                // ToDecimal.
                                r["slthuphi"] = ToDecimal(ht[key + "__0__SL"]);
                                r["thuphi"] = ToDecimal(ht[key + "__0__TT"]);
                                r["slbhyt"] = ToDecimal(ht[key + "__1__SL"]);
                                r["bhyt"] = ToDecimal(ht[key + "__1__TT"]);
                                r["sltreem"] = ToDecimal(ht[key + "__2__SL"]);
                                r["treem"] = ToDecimal(ht[key + "__2__TT"]);
                                r["slksk"] = ToDecimal(ht[key + "__4__SL"]);
                                r["ksk"] = ToDecimal(ht[key + "__4__TT"]);
                            }

                            // Each expression column sums the four quantity or four amount columns
                            // and recomputes whenever those cells change.
                            rs.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                            rs.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                        }

                        // Only the summary form with CoThemTTDTN appends the extra row.
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV
                            && rptFees.TongHopDV.CoTTDVaTN == TongHopDV.v_CoTTDVaTN.CoThemTTDTN)
                        {
                            // These guards cover the case where dt had no rows, so the extra row
                            // has columns to write into; columns already present are left alone.
                            if (!rs.Columns.Contains("slthuphi")) rs.Columns.Add("slthuphi", typeof(decimal));
                            if (!rs.Columns.Contains("thuphi")) rs.Columns.Add("thuphi", typeof(decimal));
                            if (!rs.Columns.Contains("slbhyt")) rs.Columns.Add("slbhyt", typeof(decimal));
                            if (!rs.Columns.Contains("bhyt")) rs.Columns.Add("bhyt", typeof(decimal));
                            if (!rs.Columns.Contains("sltreem")) rs.Columns.Add("sltreem", typeof(decimal));
                            if (!rs.Columns.Contains("treem")) rs.Columns.Add("treem", typeof(decimal));
                            if (!rs.Columns.Contains("slksk")) rs.Columns.Add("slksk", typeof(decimal));
                            if (!rs.Columns.Contains("ksk")) rs.Columns.Add("ksk", typeof(decimal));
                            if (!rs.Columns.Contains("sltong")) rs.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                            if (!rs.Columns.Contains("tong")) rs.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                            DataTable dtTTDT = GetTTDVaTNBKTongHopDV(rptFees);
                            if (dtTTDT != null && dtTTDT.Rows.Count > 0)
                            {
                                // The extra row totals each value column over every row of dtTTDT
                                // and is appended after the group rows, with maloai set to the
                                // literal TTDTN.
                                DataRow r = rs.NewRow();
                                r["maloai"] = "TTDTN";
                                r["tenloai"] = "Thu tự do và thu nợ";
                                r["slthuphi"] = ToDecimal(dtTTDT.Compute("sum(slthuphi)", " "));
                                r["thuphi"] = ToDecimal(dtTTDT.Compute("sum(thuphi)", " "));
                                r["slbhyt"] = ToDecimal(dtTTDT.Compute("sum(slbhyt)", " "));
                                r["bhyt"] = ToDecimal(dtTTDT.Compute("sum(bhyt)", " "));
                                r["sltreem"] = ToDecimal(dtTTDT.Compute("sum(sltreem)", " "));
                                r["treem"] = ToDecimal(dtTTDT.Compute("sum(treem)", " "));
                                r["slksk"] = ToDecimal(dtTTDT.Compute("sum(slksk)", " "));
                                r["ksk"] = ToDecimal(dtTTDT.Compute("sum(ksk)", " "));
                                r["sltong"] = ToDecimal(dtTTDT.Compute("sum(sltong)", " "));
                                r["tong"] = ToDecimal(dtTTDT.Compute("sum(tong)", " "));
                                rs.Rows.Add(r);
                            }
                        }
                    }
                    else if (rptFees.TongHopDV.XemTheoKhoa == TongHopDV.v_XemTheoKhoa.TheoKhoa)
                    {
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                        {
                            // Adds an expression column to the shared dt that concatenates
                            // tenloaicls and tendv, so each category-and-service pair has a single
                            // string key for ht.
                            dt.Columns.Add("tenloaicls__tendv", typeof(string), "tenloaicls+tendv");
                            rs = dt.DefaultView.ToTable(true, "tenloaicls", "tendv", "tenloaicls__tendv", "maloai", "madv");
                        }
                        else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                        {
                            // Same idea for the detail form, concatenating macls and tendv.
                            dt.Columns.Add("macls__tendv", typeof(string), "macls+tendv");
                            rs = dt.DefaultView.ToTable(true, "tenloaicls", "tendv", "macls__tendv", "maloai", "madv", "macls", "tencls", "diengiai");
                        }

                        rs.Columns["tenloaicls"].ColumnName = "tenloai";

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            Hashtable ht = new Hashtable();
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Keying follows the non-department branch, with the concatenated
                                // column standing in for the group.
                                if (ToDecimal(dt.Rows[i]["bntra"]) != 0)
                                {
                                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                    {
                                        AddHashTable(ht, dt.Rows[i]["tenloaicls__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(ht, dt.Rows[i]["tenloaicls__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                    else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                    {
                                        AddHashTable(ht, dt.Rows[i]["macls__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(ht, dt.Rows[i]["macls__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                }
                            }

                            rs.Columns.Add("slthuphi", typeof(decimal));
                            rs.Columns.Add("thuphi", typeof(decimal));
                            rs.Columns.Add("slbhyt", typeof(decimal));
                            rs.Columns.Add("bhyt", typeof(decimal));
                            rs.Columns.Add("sltreem", typeof(decimal));
                            rs.Columns.Add("treem", typeof(decimal));
                            rs.Columns.Add("slksk", typeof(decimal));
                            rs.Columns.Add("ksk", typeof(decimal));

                            string key = "";
                            foreach (DataRow r in rs.Rows)
                            {
                                if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                    key = r["tenloaicls__tendv"]?.ToString() ?? "";
                                else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                    key = r["macls__tendv"]?.ToString() ?? "";

                                r["slthuphi"] = ToDecimal(ht[key + "__0__SL"]);
                                r["thuphi"] = ToDecimal(ht[key + "__0__TT"]);
                                r["slbhyt"] = ToDecimal(ht[key + "__1__SL"]);
                                r["bhyt"] = ToDecimal(ht[key + "__1__TT"]);
                                r["sltreem"] = ToDecimal(ht[key + "__2__SL"]);
                                r["treem"] = ToDecimal(ht[key + "__2__TT"]);
                                r["slksk"] = ToDecimal(ht[key + "__4__SL"]);
                                r["ksk"] = ToDecimal(ht[key + "__4__TT"]);
                            }

                            rs.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                            rs.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                        }
                        // Unlike the non-department branch, these columns are ensured whether or
                        // not dt had rows, so rs here carries all ten value columns before the
                        // extra row is considered.
                        if (!rs.Columns.Contains("slthuphi")) rs.Columns.Add("slthuphi", typeof(decimal));
                        if (!rs.Columns.Contains("thuphi")) rs.Columns.Add("thuphi", typeof(decimal));
                        if (!rs.Columns.Contains("slbhyt")) rs.Columns.Add("slbhyt", typeof(decimal));
                        if (!rs.Columns.Contains("bhyt")) rs.Columns.Add("bhyt", typeof(decimal));
                        if (!rs.Columns.Contains("sltreem")) rs.Columns.Add("sltreem", typeof(decimal));
                        if (!rs.Columns.Contains("treem")) rs.Columns.Add("treem", typeof(decimal));
                        if (!rs.Columns.Contains("slksk")) rs.Columns.Add("slksk", typeof(decimal));
                        if (!rs.Columns.Contains("ksk")) rs.Columns.Add("ksk", typeof(decimal));
                        if (!rs.Columns.Contains("sltong")) rs.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                        if (!rs.Columns.Contains("tong")) rs.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");

                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV
                            && rptFees.TongHopDV.CoTTDVaTN == TongHopDV.v_CoTTDVaTN.CoThemTTDTN)
                        {
                            DataTable dtTTDT = GetTTDVaTNBKTongHopDV(rptFees);
                            if (dtTTDT != null && dtTTDT.Rows.Count > 0)
                            {
                                // This projection also has madv and tendv, so the extra row fills
                                // them with the same TTDTN code and label.
                                DataRow r = rs.NewRow();
                                r["maloai"] = "TTDTN";
                                r["tenloai"] = "Thu tự do và thu nợ";
                                r["madv"] = "TTDTN";
                                r["tendv"] = "Thu tự do và thu nợ";
                                r["slthuphi"] = ToDecimal(dtTTDT.Compute("sum(slthuphi)", " "));
                                r["thuphi"] = ToDecimal(dtTTDT.Compute("sum(thuphi)", " "));
                                r["slbhyt"] = ToDecimal(dtTTDT.Compute("sum(slbhyt)", " "));
                                r["bhyt"] = ToDecimal(dtTTDT.Compute("sum(bhyt)", " "));
                                r["sltreem"] = ToDecimal(dtTTDT.Compute("sum(sltreem)", " "));
                                r["treem"] = ToDecimal(dtTTDT.Compute("sum(treem)", " "));
                                r["slksk"] = ToDecimal(dtTTDT.Compute("sum(slksk)", " "));
                                r["ksk"] = ToDecimal(dtTTDT.Compute("sum(ksk)", " "));
                                r["sltong"] = ToDecimal(dtTTDT.Compute("sum(sltong)", " "));
                                r["tong"] = ToDecimal(dtTTDT.Compute("sum(tong)", " "));
                                rs.Rows.Add(r);
                            }
                        }
                    }
                }
                else if (rptFees.TongHopDV.XemLink == TongHopDV.v_XemLink.Co)
                {
                    // The link view is produced entirely by XemChiTietBN from the processed dt.
                    rs = XemChiTietBN(dt);
                }
            }

            return rs;
        }

        /// <summary>
        /// Returns the DataSet from GetCPhiCongNoBN with rptcongno replaced by a per-patient-record
        /// table carrying derived bntra, conno and condu, plus a ChiTiet relation to
        /// rptcongnochitiet.
        /// </summary>
        public DataSet BKCongNoBN(IEntity entity)
        {
            rptFees = (DataAccessV2.RptFees)entity;
            DataSet dsBC = GetCPhiCongNoBN(rptFees);
            DataTable dtTmp = null;
            // Rows with stent equal to 2 are held aside in dtTmp and dropped from the working
            // rptcongno, so their bntra comes later from Stent2 instead of the detail sum.
            var rowTemp = dsBC.Tables["rptcongno"].AsEnumerable().Where(r => r["stent"].toDecimalForce0() == 2);
            if (rowTemp.Any())
            {
                dtTmp = rowTemp.CopyToDataTable();
                // The original table is renamed rather than removed, so it stays in dsBC as
                // rptcongno_bak while a filtered copy takes the rptcongno name.
                dsBC.Tables["rptcongno"].TableName = "rptcongno_bak";
                rowTemp = dsBC.Tables["rptcongno_bak"].AsEnumerable().Where(r => r["stent"].toDecimalForce0() != 2);
                // CopyToDataTable throws on an empty sequence, so when every row had stent 2 an
                // empty Clone with the same columns is used.
                DataTable dtCopy = rowTemp.Any() ? rowTemp.CopyToDataTable() : dsBC.Tables["rptcongno_bak"].Clone();
                dtCopy.TableName = "rptcongno";
                dsBC.Tables.Add(dtCopy);
            }
            CPhiCongNoBN(dsBC.Tables["rptcongno"]);
            DataTable dt = new DataTable();

            // GroupBy on an anonymous type compares each member with Equals, so rows equal in all
            // listed fields collapse to their first row; because that DataRow itself is copied, dt
            // keeps every source column. CopyToDataTable would throw with no rows, so an empty
            // table goes through ToTable instead, which keeps only the listed columns.
            if (dsBC.Tables["rptcongno"].IsNotNull() && dsBC.Tables["rptcongno"].IsRowCountGreater0())
                dt = dsBC.Tables["rptcongno"].AsEnumerable().GroupBy(r => new
                {
                    mabn = r["mabn"].toVString(),
                    soid = r["soid"].toVString(),
                    hoten = r["hoten"].toVString(),
                    ngayvv = r["ngayvv"],
                    ngayrv = r["ngayrv"],
                    tendt = r["tendt"].toVString(),
                    tendv = r["tendv"].toVString(),
                    tuoibn = r["tuoibn"],
                    tuyen = r["tuyen"],
                    tienthu = r["tienthu"],
                    tamung = r["tamung"],
                    thucthu = r["thucthu"],
                    miengiam = r["miengiam"],
                    thatthu = r["thatthu"],
                    hoanung = r["hoanung"]
                }).Select(grp => grp.First()).CopyToDataTable();
            else
                dt = dsBC.Tables["rptcongno"].DefaultView.ToTable(true, "mabn", "soid", "hoten", "ngayvv", "ngayrv",
                    "tendt", "tendv", "tuoibn", "ptdathu", "tuyen", "tienthu", "mienchitra", "tamung", "thucthu",
                    "miengiam", "thatthu", "hoanung");

            // The ToTable path does not project bntra or psbhyt, so they are added empty here
            // before being filled from the hashtables.
            if (!dt.Columns.Contains("bntra")) dt.Columns.Add("bntra", typeof(decimal));
            if (!dt.Columns.Contains("psbhyt")) dt.Columns.Add("psbhyt", typeof(decimal));
            // ht and htbh collect bntra and psbhyt per mabn__soid key from the detail rows before
            // deduplication, so values split across several rows of one record meet under one key.
            Hashtable ht = new Hashtable();
            Hashtable htbh = new Hashtable();

            for (int i = 0; i < ds.Tables["rptcongno"].Rows.Count; i++)
            {
                // The body reads row i of the dsBC rptcongno table and passes its bntra and psbhyt
                // to AddHashTable under mabn__soid.
                AddHashTable(ht,
                    dsBC.Tables["rptcongno"].Rows[i]["mabn"]?.ToString() + "__" + dsBC.Tables["rptcongno"].Rows[i]["soid"]?.ToString(),
                    dsBC.Tables["rptcongno"].Rows[i]["bntra"]);
                AddHashTable(htbh,
                    dsBC.Tables["rptcongno"].Rows[i]["mabn"]?.ToString() + "__" + dsBC.Tables["rptcongno"].Rows[i]["soid"]?.ToString(),
                    dsBC.Tables["rptcongno"].Rows[i]["psbhyt"]);
            }

            // dtTmp stays null when no row had stent 2.
            if (dtTmp.IsRowCountGreater0())
            {
                HashSet<string> daTinhStent2 = new HashSet<string>();
                for (int i = 0; i < dtTmp.Rows.Count; i++)
                {
                    string mabn = dtTmp.Rows[i]["mabn"].toVString();
                    string soid = dtTmp.Rows[i]["soid"].toVString();
                    // HashSet.Add returns false for a key already seen, so Stent2 runs once per
                    // mabn and soid even when several stent-2 rows share them.
                    if (!daTinhStent2.Add(mabn + "__" + soid))
                        continue;

                    Stent2 objStent2 = new Stent2();
                    objStent2.PgCalStent2ForNoitru(mabn, soid);
                    // The Stent2 Bntra is added on top of the value already stored under the same
                    // key, after that value goes through toDecimalForce0.
                    ht[mabn + "__" + soid] = ht[mabn + "__" + soid].toDecimalForce0() + objStent2.Bntra;
                }
            }

            foreach (DataRow r in dt.Rows)
            {
                // DBNull.ToString() and concatenating a null both yield an empty string, so both
                // lines build the same key form as the filling loop.
                r["bntra"] = ToDecimal(ht[r["mabn"]?.ToString() + "__" + r["soid"]?.ToString()]);
                r["psbhyt"] = ToDecimal(htbh[r["mabn"] + "__" + r["soid"]]);
            }

            // Renaming frees the bntra name for an expression column that reads the hashtable
            // value under its new name.
            dt.Columns["bntra"].ColumnName = "bntra_CoPtDaThu";
            // For example, with bntra_CoPtDaThu 500000, psbhyt 200000, tienthu 300000, tuyen 0,
            // mienchitra 0 and ptdathu 100, none of the conditions hold, so bntra is 500000 - 1 *
            // 200000 = 300000; the column type is long.
            dt.Columns.Add("bntra",typeof(long), "IIF((psbhyt >= tienthu OR tuyen = 1) OR mienchitra = 1, bntra_CoPtDaThu, bntra_CoPtDaThu - ((ptdathu/100) * psbhyt) )");

            DataRow[] foundRows;
            // Select returns an array snapshot, so rows can be removed from dt while iterating it
            // without changing the collection being enumerated; records with all six amounts
            // summing to zero are dropped.
            foundRows = dt.Select("bntra + tamung + thucthu + miengiam + thatthu + hoanung = 0");
            if (foundRows.IsNotNull() && foundRows.Length > 0)
            {
                foreach (DataRow r in foundRows)
                {
                    dt.Rows.Remove(r);
                }
            }

            // With paid = tamung + thucthu - hoanung and due = bntra - miengiam - thatthu, conno
            // is due - paid when positive and condu is paid - due when positive; for example,
            // bntra 460000, tamung 300000, thucthu 100000 and the rest 0 give conno 60000 and
            // condu 0.
            dt.Columns.Add("conno", typeof(decimal), "IIF((tamung + thucthu - hoanung) - (bntra - miengiam - thatthu) < 0, (bntra - miengiam - thatthu) - (tamung + thucthu - hoanung), 0) ");
            dt.Columns.Add("condu", typeof(decimal), "IIF((tamung + thucthu - hoanung) - (bntra - miengiam - thatthu) > 0, (tamung + thucthu - hoanung) - (bntra - miengiam - thatthu), 0) ");

            // The computed columns are renamed so new columns with the final names can reference
            // the earlier values.
            dt.Columns["bntra"].ColumnName = "bntra_Init";
            dt.Columns["conno"].ColumnName = "conno_Init";
            dt.Columns["condu"].ColumnName = "condu_Init";
            // When the combined balance is under 300 it is folded into bntra and both balances
            // become 0; for example, conno_Init 200 and condu_Init 0 give bntra = bntra_Init - 200
            // and conno 0, so paid and due match.
            dt.Columns.Add("bntra", typeof(decimal), "IIF((conno_Init + condu_Init) < 300 , bntra_Init - conno_Init + condu_Init, bntra_Init)");
            dt.Columns.Add("conno", typeof(decimal), "IIF(conno_Init < 300, 0, conno_Init)");
            dt.Columns.Add("condu", typeof(decimal), "IIF(condu_Init < 300, 0, condu_Init)");

            // The working table is removed and replaced by a copy of dt under the rptcongno name,
            // while rptcongno_bak, if created, stays in the DataSet.
            dsBC.Tables.Remove("rptcongno");
            DataTable dtConvert = CopyDataTable(dt);
            dtConvert.TableName = "rptcongno";
            dsBC.Tables.Add(dtConvert.Copy());
            // Passing false creates no constraints, so soid need not be unique in rptcongno and
            // child rows without a matching parent are allowed.
            DataRelation rel = new DataRelation("ChiTiet", dsBC.Tables["rptcongno"].Columns["soid"],
                dsBC.Tables["rptcongnochitiet"].Columns["soid"], false);
            dsBC.Relations.Add(rel);

            return dsBC;
        }
    }
}
