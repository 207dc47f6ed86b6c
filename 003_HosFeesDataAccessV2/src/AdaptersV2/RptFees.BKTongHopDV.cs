/*
 * Builds a fee summary report table from per-patient charge rows. Rows from GetCPhiBN are
 * filtered, and rows with stent value 2 are set aside and merged per matching key. The remaining
 * rows go through CPhiDataTable, after which the merged stent rows return as extra rows whose
 * bntra comes from Stent2. The combined rows are then rolled up by maloai or macls, optionally
 * joined with tendv, into report rows with quantity and amount columns for dtbhyt groups 0, 1, 2
 * and 4, plus an optional summary row from GetTTDVaTNBKTongHopDV. The method writes the shared
 * rptFees and dt fields of the partial class as it goes.
 */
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
        /// Returns an empty table when LoaiFormBC is neither FrmTongHopDV nor FrmChiTietCLSDV; with
        /// XemLink Co the result is whatever XemChiTietBN builds from the prepared rows. The entity
        /// must be a HosFees.DataAccessV2.RptFees, or the cast throws InvalidCastException.
        /// </summary>
        public DataTable BKTongHopDV(IEntity entity)
        {
            // The cast result goes into the shared rptFees field, which is then handed to
            // GetCPhiBN and GetTTDVaTNBKTongHopDV and read for every report option below.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            dt = GetCPhiBN(rptFees);
            if (dt.IsRowCountGreater0())
            {
                // Keeps rows without cphi_mienct=1, and among rows with cphi_mienct=1 only stent 2
                // rows or those with chenhlech above 2. Example: cphi_mienct=1, stent=0,
                // chenhlech=5 stays; cphi_mienct=1, stent=0, chenhlech=2 is dropped. ToTable
                // copies the filtered view into a fresh table that replaces dt.
                dt.DefaultView.RowFilter = "[cphi_mienct]<>1 OR ([cphi_mienct]=1 AND [stent]=2) OR ([cphi_mienct]=1 AND [chenhlech]>2)";
                dt = dt.DefaultView.ToTable();
            }
            DataTable dtStent2 = null;
            if (dt.IsRowCountGreater0())
            {
                // The query is lazy and bound to the table dt refers to at this point, so it still
                // reads those rows after dt is replaced by the filtered copy just below.
                var dtStent = dt
                    .AsEnumerable()
                    .Where(r => r["stent"].toVString() == "2");
                if (dtStent.Any())
                {
                    // Removes stent 2 rows from the main table so they don't pass through
                    // CPhiDataTable; they come back later with bntra taken from Stent2.
                    dt.DefaultView.RowFilter = "[stent]<>2";
                    dt = dt.DefaultView.ToTable();

                    // Rows sharing all eight values fall into one group. Only the first row of
                    // each group is kept, and its soluong becomes the sum of stent_soluong over
                    // the group, e.g. two matching rows with stent_soluong 1 and 2 give one row
                    // with soluong 3. That first row is changed in place in the pre-filter table
                    // before CopyToDataTable copies it.
                    dtStent2 = dtStent.GroupBy(r => r["mabn"]?.ToString() + r["makb"]?.ToString() + r["stent_mahh"]?.ToString() + r["cphi_mienct"]?.ToString() + r["benhnhanTuyen"]?.ToString() + r["giaban"]?.ToString() + r["t_trantt"]?.ToString() + r["giabhyt"]?.ToString())
                        .Select(grp =>
                        {
                            var row = grp.First();
                            row["soluong"] = grp.Sum(r => r["stent_soluong"].toDecimalForce0());
                            return row;
                        })
                        .CopyToDataTable();
                }
            }
            // Runs on the table without stent 2 rows; the merged stent rows are appended only
            // afterwards, so CPhiDataTable never sees them.
            CPhiDataTable(dt);
            if (dtStent2.IsRowCountGreater0())
            {
                // Rebuilds dt from its JSON text, giving a new table that carries values only;
                // column settings such as expressions or read-only flags are not kept, and column
                // types are those the deserializer infers from the JSON.
                dt = dt.ToJsonNewtonSerialize().ToJsonNewtonDeSerializeIgnoreError<DataTable>();
                // Names are taken from the rebuilt table, so only columns present after
                // CPhiDataTable and the round trip are filled in the added rows.
                List<string> columnNames = dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
                dtStent2.AsEnumerable().ForEachIfNotNull(row =>
                {
                    // Each merged stent row is placed in its own one-row table with dtStent2's
                    // schema, which Stent2 takes together with benhnhanTuyen read as Int16.
                    DataTable dtChiTietBN = dtStent2.Clone();
                    dtChiTietBN.ImportRow(row);
                    Stent2 stent2 = new Stent2(dtChiTietBN, row["benhnhanTuyen"].toInt16());
                    // Only stent rows with a positive Bntra are added; a zero or negative result
                    // leaves the row out of the report.
                    if (stent2.Bntra>0)
                    {
                        DataRow addRow = dt.NewRow();
                        columnNames.ForEach(columnName =>
                        {
                            if (columnName != "bntra")
                            {
                                // A column the stent row lacks, or whose value the target column
                                // rejects, is skipped silently and that cell keeps its default.
                                try
                                {
                                    addRow[columnName] = row[columnName];
                                }
                                catch { }
                            }
                        });
                        // bntra is left out of the copy loop and set here so the Stent2 result
                        // replaces whatever the stent row carried.
                        addRow["bntra"] = stent2.Bntra;
                        dt.Rows.Add(addRow);
                    }
                });
            }

            DataTable dtBaoCao = new DataTable();
            // Any other LoaiFormBC skips every branch and the empty dtBaoCao is returned.
            if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV || rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
            {
                if (rptFees.TongHopDV.XemLink == TongHopDV.v_XemLink.Khong)
                {
                    if (rptFees.TongHopDV.XemTheoKhoa == TongHopDV.v_XemTheoKhoa.KhongTheoKhoa)
                    {
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                        {
                            // ToTable(true, ...) keeps one row per distinct combination of the
                            // listed columns, so each maloai with its tenloaicls and khogroup
                            // becomes one report row.
                            dtBaoCao = dt.DefaultView.ToTable(true, new string[] { "tenloaicls", "maloai", "khogroup" });
                        }
                        else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                        {
                            // The detail form adds macls, tencls and diengiai to the distinct
                            // columns, giving one report row per distinct macls combination.
                            dtBaoCao = dt.DefaultView.ToTable(true, new string[] { "tenloaicls", "maloai", "khogroup", "macls", "tencls", "diengiai" });
                        }
                        // tenloaicls is listed first in both forms, so renaming by position yields
                        // tenloai, which the TTDTN summary row writes to.
                        dtBaoCao.Columns[0].ColumnName = "tenloai";
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            // Keys take the form code__dtbhyt__SL for soluong and code__dtbhyt__TT
                            // for bntra, where code is maloai or macls. Example: a row with maloai
                            // XN and dtbhyt 1 feeds keys XN__1__SL and XN__1__TT, later read into
                            // slbhyt and bhyt.
                            Hashtable hTable = new Hashtable();
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // Rows with bntra 0 contribute neither quantity nor amount.
                                if (ToDecimal(dt.Rows[i]["bntra"]) != 0)
                                {
                                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                    {
                                        AddHashTable(hTable, dt.Rows[i]["maloai"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(hTable, dt.Rows[i]["maloai"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                    else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                    {
                                        AddHashTable(hTable, dt.Rows[i]["macls"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(hTable, dt.Rows[i]["macls"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                }
                            }
                            dtBaoCao.Columns.Add("slthuphi", typeof(decimal));
                            dtBaoCao.Columns.Add("thuphi", typeof(decimal));
                            dtBaoCao.Columns.Add("slbhyt", typeof(decimal));
                            dtBaoCao.Columns.Add("bhyt", typeof(decimal));
                            dtBaoCao.Columns.Add("sltreem", typeof(decimal));
                            dtBaoCao.Columns.Add("treem", typeof(decimal));
                            dtBaoCao.Columns.Add("slksk", typeof(decimal));
                            dtBaoCao.Columns.Add("ksk", typeof(decimal));
                            string message = "";
                            foreach (DataRow dr in dtBaoCao.Rows)
                            {
                                if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                {
                                    message = dr["maloai"]?.ToString() ?? "";
                                }
                                else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                {
                                    message = dr["macls"]?.ToString() ?? "";
                                }
                                // Only dtbhyt values 0, 1, 2 and 4 are read back, so rows with any
                                // other dtbhyt appear in no column. A missing key makes the
                                // Hashtable return null, which is passed to ToDecimal.
                                dr["slthuphi"] = ToDecimal(hTable[message + "__0__SL"]);
                                dr["thuphi"] = ToDecimal(hTable[message + "__0__TT"]);
                                dr["slbhyt"] = ToDecimal(hTable[message + "__1__SL"]);
                                dr["bhyt"] = ToDecimal(hTable[message + "__1__TT"]);
                                dr["sltreem"] = ToDecimal(hTable[message + "__2__SL"]);
                                dr["treem"] = ToDecimal(hTable[message + "__2__TT"]);
                                dr["slksk"] = ToDecimal(hTable[message + "__4__SL"]);
                                dr["ksk"] = ToDecimal(hTable[message + "__4__TT"]);
                            }
                            // sltong and tong are expression columns added after the fill, so
                            // their values are computed from the four stored pairs and never
                            // written directly.
                            dtBaoCao.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                            dtBaoCao.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                        }
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV && rptFees.TongHopDV.CoTTDVaTN == TongHopDV.v_CoTTDVaTN.CoThemTTDTN)
                        {
                            // When dt had no rows the fill block was skipped and these columns
                            // don't exist yet; adding them here lets the summary row be written in
                            // either case.
                            if(!dtBaoCao.Columns.Contains("slthuphi")) dtBaoCao.Columns.Add("slthuphi", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("thuphi")) dtBaoCao.Columns.Add("thuphi", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("slbhyt")) dtBaoCao.Columns.Add("slbhyt", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("bhyt")) dtBaoCao.Columns.Add("bhyt", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("sltreem")) dtBaoCao.Columns.Add("sltreem", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("treem")) dtBaoCao.Columns.Add("treem", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("slksk")) dtBaoCao.Columns.Add("slksk", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("ksk")) dtBaoCao.Columns.Add("ksk", typeof(decimal));
                            if (!dtBaoCao.Columns.Contains("sltong")) dtBaoCao.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                            if (!dtBaoCao.Columns.Contains("tong")) dtBaoCao.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                            // The table returned must have columns named like the report's ten
                            // amount columns, since each is summed over its rows into one extra
                            // report row keyed TTDTN.
                            DataTable dtTTDVaTN = GetTTDVaTNBKTongHopDV(rptFees);
                            if (dtTTDVaTN != null && dtTTDVaTN.Rows.Count > 0)
                            {
                                DataRow dr = dtBaoCao.NewRow();
                                dr["maloai"] = "TTDTN";
                                dr["tenloai"] = "Thu tự do và thu nợ";
                                // A column whose values are all null sums to DBNull, which is then
                                // passed to ToDecimal.
                                dr["slthuphi"] = ToDecimal(dtTTDVaTN.Compute("sum(slthuphi)", " "));
                                dr["thuphi"] = ToDecimal(dtTTDVaTN.Compute("sum(thuphi)", " "));
                                dr["slbhyt"] = ToDecimal(dtTTDVaTN.Compute("sum(slbhyt)", " "));
                                dr["bhyt"] = ToDecimal(dtTTDVaTN.Compute("sum(bhyt)", " "));
                                dr["sltreem"] = ToDecimal(dtTTDVaTN.Compute("sum(sltreem)", " "));
                                dr["treem"] = ToDecimal(dtTTDVaTN.Compute("sum(treem)", " "));
                                dr["slksk"] = ToDecimal(dtTTDVaTN.Compute("sum(slksk)", " "));
                                dr["ksk"] = ToDecimal(dtTTDVaTN.Compute("sum(ksk)", " "));
                                dr["sltong"] = ToDecimal(dtTTDVaTN.Compute("sum(sltong)", " "));
                                dr["tong"] = ToDecimal(dtTTDVaTN.Compute("sum(tong)", " "));
                                dtBaoCao.Rows.Add(dr);
                            }
                        }
                    }
                    else if (rptFees.TongHopDV.XemTheoKhoa == TongHopDV.v_XemTheoKhoa.TheoKhoa)
                    {
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                        {
                            // Expression column joining maloai and tendv into one string; it
                            // becomes both a distinct column of the report rows and the code part
                            // of the Hashtable keys. Example: maloai XN, tendv ABC and dtbhyt 0
                            // give keys XNABC__0__SL and XNABC__0__TT.
                            dt.Columns.Add("maloai__tendv", typeof(string), "maloai+tendv");
                            dtBaoCao = dt.DefaultView.ToTable(true, new string[] { "tenloaicls", "tendv", "maloai__tendv", "maloai", "madv" });
                        }
                        else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                        {
                            // Same scheme for the detail form, joining macls with tendv so each
                            // code and name pair gets its own report row.
                            dt.Columns.Add("macls__tendv", typeof(string), "macls+tendv");
                            dtBaoCao = dt.DefaultView.ToTable(true, new string[] { "tenloaicls", "tendv", "macls__tendv", "maloai", "madv", "macls", "tencls", "diengiai" });
                        }
                        // The TTDTN summary row writes its label to tenloai, so the name must be
                        // changed before that row is added.
                        dtBaoCao.Columns["tenloaicls"].ColumnName = "tenloai";
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            Hashtable hTable = new Hashtable();
                            for (int i = 0; i < dt.Rows.Count; i++)
                            {
                                // As in the KhongTheoKhoa branch, rows with bntra 0 contribute
                                // nothing to the sums.
                                if (ToDecimal(dt.Rows[i]["bntra"]) != 0)
                                {
                                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                    {
                                        AddHashTable(hTable, dt.Rows[i]["maloai__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(hTable, dt.Rows[i]["maloai__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                    else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                    {
                                        AddHashTable(hTable, dt.Rows[i]["macls__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__SL", dt.Rows[i]["soluong"]);
                                        AddHashTable(hTable, dt.Rows[i]["macls__tendv"]?.ToString() + "__" + dt.Rows[i]["dtbhyt"]?.ToString() + "__TT", dt.Rows[i]["bntra"]);
                                    }
                                }
                            }
                            dtBaoCao.Columns.Add("slthuphi", typeof(decimal));
                            dtBaoCao.Columns.Add("thuphi", typeof(decimal));
                            dtBaoCao.Columns.Add("slbhyt", typeof(decimal));
                            dtBaoCao.Columns.Add("bhyt", typeof(decimal));
                            dtBaoCao.Columns.Add("sltreem", typeof(decimal));
                            dtBaoCao.Columns.Add("treem", typeof(decimal));
                            dtBaoCao.Columns.Add("slksk", typeof(decimal));
                            dtBaoCao.Columns.Add("ksk", typeof(decimal));
                            string message = "";
                            foreach (DataRow dr in dtBaoCao.Rows)
                            {
                                if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV)
                                {
                                    message = dr["maloai__tendv"]?.ToString() ?? "";
                                }
                                else if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietCLSDV)
                                {
                                    message = dr["macls__tendv"]?.ToString() ?? "";
                                }
                                // Rows with dtbhyt outside 0, 1, 2 and 4 land in no column;
                                // missing keys give null to ToDecimal.
                                dr["slthuphi"] = ToDecimal(hTable[message + "__0__SL"]);
                                dr["thuphi"] = ToDecimal(hTable[message + "__0__TT"]);
                                dr["slbhyt"] = ToDecimal(hTable[message + "__1__SL"]);
                                dr["bhyt"] = ToDecimal(hTable[message + "__1__TT"]);
                                dr["sltreem"] = ToDecimal(hTable[message + "__2__SL"]);
                                dr["treem"] = ToDecimal(hTable[message + "__2__TT"]);
                                dr["slksk"] = ToDecimal(hTable[message + "__4__SL"]);
                                dr["ksk"] = ToDecimal(hTable[message + "__4__TT"]);
                            }
                            dtBaoCao.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                            dtBaoCao.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                        }
                        // Unlike the KhongTheoKhoa branch, these columns are ensured whether or
                        // not the summary row follows, so an empty dt still yields a table with
                        // all ten amount columns.
                        if (!dtBaoCao.Columns.Contains("slthuphi")) dtBaoCao.Columns.Add("slthuphi", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("thuphi")) dtBaoCao.Columns.Add("thuphi", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("slbhyt")) dtBaoCao.Columns.Add("slbhyt", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("bhyt")) dtBaoCao.Columns.Add("bhyt", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("sltreem")) dtBaoCao.Columns.Add("sltreem", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("treem")) dtBaoCao.Columns.Add("treem", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("slksk")) dtBaoCao.Columns.Add("slksk", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("ksk")) dtBaoCao.Columns.Add("ksk", typeof(decimal));
                        if (!dtBaoCao.Columns.Contains("sltong")) dtBaoCao.Columns.Add("sltong", typeof(decimal), "slthuphi+slbhyt+sltreem+slksk");
                        if (!dtBaoCao.Columns.Contains("tong")) dtBaoCao.Columns.Add("tong", typeof(decimal), "thuphi+bhyt+treem+ksk");
                        if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmTongHopDV && rptFees.TongHopDV.CoTTDVaTN == TongHopDV.v_CoTTDVaTN.CoThemTTDTN)
                        {
                            DataTable dtTTDVaTN = GetTTDVaTNBKTongHopDV(rptFees);
                            if (dtTTDVaTN != null && dtTTDVaTN.Rows.Count > 0)
                            {
                                // The summary row also fills madv and tendv, while its
                                // maloai__tendv cell stays unset.
                                DataRow dr = dtBaoCao.NewRow();
                                dr["maloai"] = "TTDTN";
                                dr["tenloai"] = "Thu tự do và thu nợ";
                                dr["madv"] = "TTDTN";
                                dr["tendv"] = "Thu tự do và thu nợ";
                                dr["slthuphi"] = ToDecimal(dtTTDVaTN.Compute("sum(slthuphi)", " "));
                                dr["thuphi"] = ToDecimal(dtTTDVaTN.Compute("sum(thuphi)", " "));
                                dr["slbhyt"] = ToDecimal(dtTTDVaTN.Compute("sum(slbhyt)", " "));
                                dr["bhyt"] = ToDecimal(dtTTDVaTN.Compute("sum(bhyt)", " "));
                                dr["sltreem"] = ToDecimal(dtTTDVaTN.Compute("sum(sltreem)", " "));
                                dr["treem"] = ToDecimal(dtTTDVaTN.Compute("sum(treem)", " "));
                                dr["slksk"] = ToDecimal(dtTTDVaTN.Compute("sum(slksk)", " "));
                                dr["ksk"] = ToDecimal(dtTTDVaTN.Compute("sum(ksk)", " "));
                                dr["sltong"] = ToDecimal(dtTTDVaTN.Compute("sum(sltong)", " "));
                                dr["tong"] = ToDecimal(dtTTDVaTN.Compute("sum(tong)", " "));
                                dtBaoCao.Rows.Add(dr);
                            }
                        }
                    }
                }
                else if (rptFees.TongHopDV.XemLink == TongHopDV.v_XemLink.Co)
                {
                    // No rollup happens here; the prepared rows, including the added stent rows,
                    // go straight to XemChiTietBN.
                    dtBaoCao = XemChiTietBN(dt);
                }
            }
            return dtBaoCao;
        }
    }
}
