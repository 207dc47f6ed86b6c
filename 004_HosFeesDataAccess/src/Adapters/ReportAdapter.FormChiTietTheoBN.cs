/*
 * Builds a three-table DataSet for a per-patient cost report. It runs one SQL query for a date
 * range, drops rows whose dongia plus giabh is zero, and then folds the remaining item rows into
 * two summaries in a single pass. Each item row is routed by its kho value to one of seven money
 * columns (xn, thuoc, ha, tt, vtth, gb, khac) and priced by one of two formulas, chosen from
 * doituong and bhyt_thanh. That amount is added both to a per-visit row keyed by mabn and makb in
 * tbl and to a per-receipt row keyed by mabn, makb and sobl in tbl1. After the pass, a full copy
 * of the receipt table is kept, and receipt rows whose sobl matches a visit that had a single
 * receipt number are taken out of tbl1. The method writes ds, da, dt, cmd and sqlCHIPHI and reads
 * conn, all declared outside this method, so that state belongs to the ReportAdapter instance
 * rather than to one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using LibraryApp;

using System.Data.OleDb;


namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns ds holding three tables and one relation. rptchitiet has one row per visit.
        /// rptchitietchitiet has one row per receipt, less those removed after the loop.
        /// rptchitietchitietold keeps every receipt row. ChiTiet links the first two on makb.
        /// ngaybd and ngaykt reach the query as dates, and thangkt and namkt as text. iNoiTru picks
        /// the kho code for the gb column and, when it is 0, turns on the thucthu rule for visits
        /// with no advance, refund, discount or loss amounts.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int iNoiTru)
        {
            // ds, da and dt are declared outside this method, so each call replaces what they held
            // before. da later runs the cmd built below, and dt receives the raw query rows.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            string sql = "";
            string khoGB = "";
            // The value stored under cphivanchuyentt goes through Convert.ToInt16, which throws if
            // it cannot be converted or lies outside the Int16 range, so a bad setting stops the
            // report before the query runs.
            int iThamSoPhiVC = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));
            // Only iNoiTru equal to 0 maps to KB; 1 or any other value, negative included, maps to
            // GB. The chosen code is the one kho value that the loop sends to the gb column.
            if (iNoiTru == 0)
                khoGB = "KB";
            else
                khoGB = "GB";

            // The SQL text comes from sSQLKQ on a ReportChiPhi built from iNoiTru, the number 2, a
            // run of empty strings and this method's name. The command then binds four named
            // parameters, ngaybd, ngaykt, thangkt and namkt, to that text on the conn connection,
            // which has to be set up before this call.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, 2, "", "", "", "", "", "", "", "", "", "", "", "RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN");
            sql = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(sql, conn);
            // NpgsqlDbType.Date sends only the date part, so any time of day carried by ngaybd or
            // ngaykt is not passed to the server.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            // thangkt and namkt are sent as varchar text exactly as given; nothing here checks
            // that they hold a month or a year.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // Only the select command is set, so the adapter is used here for reading alone.
            da.SelectCommand = cmd;
            try
            {
                // Fill opens conn if it is closed and closes it again afterwards; a connection
                // that is already open is left open. Every column the loop reads, such as mabn,
                // makb, kho, doituong, bhyt_thanh, soluong, giabh, ptthu, chenhlech, miengiam,
                // thanhtien and the payment columns, must come back from the query, or the row
                // indexers below throw.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Npgsql errors go back to the caller as the same exception type, nothing after
                // this point runs, and ds stays empty.
                throw ex;
            }
            // ISNULL turns a null price into 0 before the sum, so a row is dropped whenever dongia
            // and giabh add up to zero. dongia 0 with giabh null gives 0 and is dropped. dongia
            // 50000 with giabh -50000 also gives 0 and is dropped. dongia 0 with giabh 30000 is
            // kept.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            // ToTable copies only the rows that pass the filter, in view order, into a new table,
            // so the loop below never sees the dropped rows.
            dt = dt.DefaultView.ToTable();

            // tbl gets one row per visit. Columns added without a type hold strings, so dates are
            // stored as short date text and sobl can hold a comma list. The money columns are
            // double and stay DBNull until something writes them.
            DataTable tbl = new DataTable();
            tbl.Columns.Add("mabn");
            tbl.Columns.Add("makb");
            tbl.Columns.Add("hoten");
            tbl.Columns.Add("diachi");
            tbl.Columns.Add("ngayct");
            tbl.Columns.Add("sobl");
            tbl.Columns.Add("tendt");
            tbl.Columns.Add("ngayvv");
            tbl.Columns.Add("ngayrv");
            // tamung through hoanung are payment amounts copied from the query. xn through khac
            // are the seven cost groups that tongtien adds up.
            tbl.Columns.Add("tamung", typeof(double));
            tbl.Columns.Add("thucthu", typeof(double));
            tbl.Columns.Add("miengiamcn", typeof(double));
            tbl.Columns.Add("thatthu", typeof(double));
            tbl.Columns.Add("hoanung", typeof(double));
            tbl.Columns.Add("thuoc", typeof(double));
            tbl.Columns.Add("xn", typeof(double));
            tbl.Columns.Add("ha", typeof(double));
            tbl.Columns.Add("tt", typeof(double));
            tbl.Columns.Add("vtth", typeof(double));
            tbl.Columns.Add("khac", typeof(double));
            tbl.Columns.Add("gb", typeof(double));
            tbl.Columns.Add("tongtien", typeof(double));
            tbl.Columns.Add("maxa");
            tbl.Columns.Add("madv");
            tbl.Columns.Add("tendv");
            tbl.Columns.Add("loaibienlai");

            // mabnkb and soblmabnsobl are comma-terminated lists of every visit key and every
            // receipt key seen so far, while soblmabn lists the receipt numbers of the current
            // visit only. j and k count the rows added to tbl and tbl1. Since no row is removed
            // during the loop, j - 1 and k - 1 always point at the row added most recently.
            string mabnkb = "";
            string key = "";
            string sobl = "";
            // Clone copies tbl's columns and their types but none of its rows, so tbl1 has the
            // same layout for the per-receipt rows.
            DataTable tbl1 = tbl.Clone();
            string soblmabn = "";
            string soblmabnsobl = "";
            string keysobl = "";
            int j = 0;
            int k = 0;
            // Each query row is handled twice: once against the per-visit table tbl and once
            // against the per-receipt table tbl1, with the same routing and pricing rules in both
            // halves.
            foreach (DataRow drv in dt.Rows)
            {
                // The visit key is mabn joined to makb by "|". mabnkb holds every key
                // seen so far, each followed by a comma.
                key = drv["mabn"] + "|" + drv["makb"].ToString();
                // The leading comma stops partial matches. With mabnkb = "12|3,5|1,", the test for
                // key 2|3 looks for ",2|3," in ",12|3,5|1," and finds nothing, while key 12|3 is
                // found. A key that is not found starts a new visit row.
                if (!("," + mabnkb).Contains("," + key + ","))
                {
                    // A new visit row takes its text fields from the first query row of that
                    // visit. Later rows of the same visit only add money, and sobl is the only
                    // text field they can change.
                    DataRow dr = tbl.NewRow();
                    dr["mabn"] = drv["mabn"];
                    dr["makb"] = drv["makb"];
                    dr["hoten"] = drv["hoten"];
                    dr["diachi"] = drv["diachi"];
                    // Convert.ToDateTime throws on DBNull, so ngayct must be present on every row.
                    // ToShortDateString formats with the current culture, so the stored text
                    // depends on the machine's settings.
                    dr["ngayct"] = Convert.ToDateTime(drv["ngayct"]).ToShortDateString();
                    dr["tendt"] = drv["tendt"];
                    // sobl starts as this row's receipt number and becomes a comma list only if a
                    // later row of the same visit carries a different one.
                    dr["sobl"] = drv["sobl"];
                    // Unlike ngayct, a missing ngayvv or ngayrv becomes an empty string instead of
                    // throwing.
                    dr["ngayvv"] = drv["ngayvv"] == DBNull.Value ? "" : Convert.ToDateTime(drv["ngayvv"]).ToShortDateString();
                    dr["ngayrv"] = drv["ngayrv"] == DBNull.Value ? "" : Convert.ToDateTime(drv["ngayrv"]).ToShortDateString();
                    // maxa, tendv, madv and loaibienlai are copied as they come, DBNull included.
                    dr["maxa"] = drv["maxa"];
                    dr["tendv"] = drv["tendv"];
                    dr["madv"] = drv["madv"];
                    dr["loaibienlai"] = drv["loaibienlai"];
                    // Each of the five payment amounts is copied only when it is greater than 0; a
                    // zero, negative or null value leaves the cell DBNull. They come from this
                    // first row alone and are never added to from later rows of the visit.
                    if (Convert.ToDouble(drv["tamung"] == DBNull.Value ? 0 : drv["tamung"]) > 0)
                    {
                        dr["tamung"] = Convert.ToDouble(drv["tamung"] == DBNull.Value ? 0 : drv["tamung"]);
                    }
                    if (Convert.ToDouble(drv["thucthu"] == DBNull.Value ? 0 : drv["thucthu"]) > 0)
                    {
                        // A thucthu copied here can be replaced at the end of the pass by the
                        // iNoiTru 0 rule further down.
                        dr["thucthu"] = Convert.ToDouble(drv["thucthu"] == DBNull.Value ? 0 : drv["thucthu"]);
                    }
                    if (Convert.ToDouble(drv["miengiamcn"] == DBNull.Value ? 0 : drv["miengiamcn"]) > 0)
                    {
                        dr["miengiamcn"] = Convert.ToDouble(drv["miengiamcn"] == DBNull.Value ? 0 : drv["miengiamcn"]);
                    }
                    if (Convert.ToDouble(drv["thatthu"] == DBNull.Value ? 0 : drv["thatthu"]) > 0)
                    {
                        dr["thatthu"] = Convert.ToDouble(drv["thatthu"] == DBNull.Value ? 0 : drv["thatthu"]);
                    }
                    if (Convert.ToDouble(drv["hoanung"] == DBNull.Value ? 0 : drv["hoanung"]) > 0)
                    {
                        dr["hoanung"] = Convert.ToDouble(drv["hoanung"] == DBNull.Value ? 0 : drv["hoanung"]);
                    }
                    // The kho value picks the column: XN to xn, THUOC to thuoc, HA to ha, TT to
                    // tt, VTTH to vtth, khoGB to gb, and everything else, null included, to khac.
                    // The tests run in that order and each query row writes one column only.
                    if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "XN")
                    {
                        // The first formula is used only when doituong is 1 or 2 and bhyt_thanh is
                        // 1, compared as text. Any other value, or a null treated as 0, takes the
                        // thanhtien formula instead.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            // soluong times (giabh times ptthu percent plus chenhlech), less
                            // miengiam times ptthu percent, with nulls as 0. With soluong 2, giabh
                            // 100000, ptthu 80, chenhlech 5000 and miengiam 10000: 2 × (80000 +
                            // 5000) = 170000, less 8000, gives 162000.
                            dr["xn"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            // Otherwise the amount is thanhtien less the full miengiam, for
                            // example 200000 - 10000 = 190000.
                            dr["xn"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "THUOC")
                    {
                        // Same two formulas and the same condition as for XN, written to thuoc.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr["thuoc"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr["thuoc"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "HA")
                    {
                        // Same two formulas, written to ha.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr["ha"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr["ha"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "TT")
                    {
                        // Same two formulas, written to tt.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr["tt"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr["tt"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "VTTH")
                    {
                        // Same two formulas, written to vtth.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr["vtth"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr["vtth"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == khoGB)
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            // Same two formulas, written to gb.
                            dr["gb"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr["gb"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else
                    {
                        // Rows with kho CV that meet the doituong and bhyt_thanh condition are
                        // handled apart and never use the first formula. A null kho becomes "0"
                        // here, which does not match CV.
                        if ((drv["kho"] == DBNull.Value ? 0 : drv["kho"]).ToString() == "CV" && ((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            // vanchuyen is compared as text with 1; a null counts as 0 and takes
                            // the else branch.
                            if ((drv["vanchuyen"] == DBNull.Value ? 0 : drv["vanchuyen"]).ToString() == "1")
                            {
                                // When vanchuyen is 1, the visit row starts with khac set to 0, so
                                // this query row adds nothing to tongtien.
                                dr["khac"] = Convert.ToDouble(0);
                            }
                            else
                            {
                                // Other CV rows under the condition are charged thanhtien less
                                // miengiam, the same amount an unmatched row would get.
                                dr["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                            }
                        }
                        else
                        {
                            // Any kho not matched above, null included, lands in khac with the
                            // usual choice between the two formulas.
                            if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                            {
                                dr["khac"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                            }
                            else
                            {
                                dr["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                            }
                        }
                    }
                    // The row is added before mabnkb records its key, so from the next query row
                    // on, the same key takes the else branch.
                    tbl.Rows.Add(dr);
                    mabnkb = mabnkb + key + ",";
                    // soblmabn is reset to this row's receipt number alone, so the comma list
                    // built further down covers only the receipts of the visit just started.
                    soblmabn = drv["sobl"] + ",";
                    // j now equals the number of rows in tbl, so tbl.Rows[j - 1] is this new row.
                    j++;
                }
                else
                {
                    // A repeated visit key always adds to tbl.Rows[j - 1], the row added last,
                    // rather than to a row looked up by key. The money lands on the matching visit
                    // only when all query rows of one visit arrive one after another.
                    if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "XN")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            // Each update is the new amount plus the cell's current value, with
                            // DBNull as 0. A first xn of 162000 plus a second row worth 190000
                            // leaves 352000.
                            tbl.Rows[j - 1]["xn"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["xn"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["xn"]);
                        }
                        else
                        {
                            // Same accumulation, using thanhtien less miengiam.
                            tbl.Rows[j - 1]["xn"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["xn"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["xn"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "THUOC")
                    {
                        // thuoc accumulates the same way as xn, choosing its formula by the same
                        // condition.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl.Rows[j - 1]["thuoc"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["thuoc"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["thuoc"]);
                        }
                        else
                        {
                            tbl.Rows[j - 1]["thuoc"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["thuoc"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["thuoc"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "HA")
                    {
                        // ha accumulates the same way.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl.Rows[j - 1]["ha"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["ha"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["ha"]);
                        }
                        else
                        {
                            tbl.Rows[j - 1]["ha"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["ha"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["ha"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "TT")
                    {
                        // tt accumulates the same way.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl.Rows[j - 1]["tt"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["tt"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["tt"]);
                        }
                        else
                        {
                            tbl.Rows[j - 1]["tt"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["tt"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["tt"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "VTTH")
                    {
                        // vtth accumulates the same way.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl.Rows[j - 1]["vtth"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["vtth"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["vtth"]);
                        }
                        else
                        {
                            tbl.Rows[j - 1]["vtth"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["vtth"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["vtth"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == khoGB)
                    {
                        // gb accumulates the same way for rows whose kho equals khoGB.
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl.Rows[j - 1]["gb"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["gb"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["gb"]);
                        }
                        else
                        {
                            tbl.Rows[j - 1]["gb"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["gb"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["gb"]);
                        }
                    }
                    else
                    {
                        if ((drv["kho"] == DBNull.Value ? 0 : drv["kho"]).ToString() == "CV" && ((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            // For CV rows with vanchuyen 1, a later row of an existing visit
                            // leaves khac as it is, which matches the 0 given to a new row.
                            if ((drv["vanchuyen"] == DBNull.Value ? 0 : drv["vanchuyen"]).ToString() == "1")
                            {
                            }
                            else
                            {
                                // Other CV rows under the condition add thanhtien less miengiam to
                                // khac.
                                tbl.Rows[j - 1]["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["khac"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["khac"]);
                            }
                        }
                        else
                        {
                            // Any other kho adds to khac with the usual choice between the two
                            // formulas.
                            if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                            {
                                tbl.Rows[j - 1]["khac"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl.Rows[j - 1]["khac"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["khac"]);
                            }
                            else
                            {
                                tbl.Rows[j - 1]["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl.Rows[j - 1]["khac"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["khac"]);
                            }
                        }
                    }
                    // sobl may differ between the rows of one visit. A receipt number not yet in
                    // soblmabn is appended, and the visit's sobl becomes the list without its
                    // trailing comma. Rows with sobl 101, 102, 101 leave sobl as "101,102". The
                    // leading comma stops 1 from matching inside 101.
                    string soblDong = drv["sobl"].ToString();
                    if (!("," + soblmabn).Contains("," + soblDong + ","))
                    {
                        soblmabn = soblmabn + drv["sobl"] + ",";
                        tbl.Rows[j - 1]["sobl"] = soblmabn.Remove(soblmabn.Length-1, 1);
                    }
                }
                // tongtien is recomputed from the seven cost columns after every query row, new or
                // repeated, with DBNull as 0, so it holds the full total once the visit's last row
                // is processed. For example, xn 352000 and thuoc 50000 with the rest empty gives
                // 402000.
                tbl.Rows[j - 1]["tongtien"] = Convert.ToDouble(tbl.Rows[j - 1]["xn"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["xn"]) + Convert.ToDouble(tbl.Rows[j - 1]["thuoc"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["thuoc"]) + Convert.ToDouble(tbl.Rows[j - 1]["ha"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["ha"]) + Convert.ToDouble(tbl.Rows[j - 1]["tt"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["tt"]) + Convert.ToDouble(tbl.Rows[j - 1]["vtth"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["vtth"]) + Convert.ToDouble(tbl.Rows[j - 1]["gb"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["gb"]) + Convert.ToDouble(tbl.Rows[j - 1]["khac"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["khac"]);
                // Only for iNoiTru 0, a visit whose tamung, hoanung, miengiamcn and thatthu are
                // all empty or 0 gets thucthu recomputed. Both subtracted amounts are 0 in that
                // case, so thucthu equals tongtien and replaces any value copied from the query.
                // Other visits keep the copied thucthu.
                if (iNoiTru == 0 && Convert.ToDouble(tbl.Rows[j - 1]["tamung"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["tamung"]) == 0 && Convert.ToDouble(tbl.Rows[j - 1]["hoanung"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["hoanung"]) == 0 && Convert.ToDouble(tbl.Rows[j - 1]["miengiamcn"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["miengiamcn"]) == 0 && Convert.ToDouble(tbl.Rows[j - 1]["thatthu"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["thatthu"]) == 0)
                {
                    tbl.Rows[j - 1]["thucthu"] = Convert.ToDouble(tbl.Rows[j - 1]["tongtien"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["tongtien"]) - Convert.ToDouble(tbl.Rows[j - 1]["miengiamcn"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["miengiamcn"]) - Convert.ToDouble(tbl.Rows[j - 1]["thatthu"] == DBNull.Value ? 0 : tbl.Rows[j - 1]["thatthu"]);
                }
                // The receipt key is mabn, makb and sobl joined by "|". soblmabnsobl
                // holds every receipt key seen so far, each followed by a comma.
                keysobl = drv["mabn"] + "|" + drv["makb"].ToString() + "|" + drv["sobl"];
                // The same leading-comma test as for visit keys. A receipt key not seen before
                // starts a new row in tbl1.
                if (!("," + soblmabnsobl).Contains("," + keysobl + ","))
                {


                    // A receipt row copies the same text fields as a visit row except ngayvv and
                    // ngayrv, which stay DBNull, and its sobl holds just this one receipt number.
                    DataRow dr1 = tbl1.NewRow();
                    dr1["mabn"] = drv["mabn"];
                    dr1["makb"] = drv["makb"];
                    dr1["hoten"] = drv["hoten"];
                    dr1["diachi"] = drv["diachi"];
                    dr1["ngayct"] = Convert.ToDateTime(drv["ngayct"]).ToShortDateString();
                    dr1["tendt"] = drv["tendt"];
                    dr1["sobl"] = drv["sobl"];
                    dr1["maxa"] = drv["maxa"];
                    dr1["madv"] = drv["madv"];
                    dr1["tendv"] = drv["tendv"];
                    dr1["loaibienlai"] = drv["loaibienlai"];
                    // The five payment amounts follow the same positive-only rule, taken from the
                    // receipt's first row; thucthu is replaced anyway at the end of each pass.
                    if (Convert.ToDouble(drv["tamung"] == DBNull.Value ? 0 : drv["tamung"]) > 0)
                    {
                        dr1["tamung"] = Convert.ToDouble(drv["tamung"] == DBNull.Value ? 0 : drv["tamung"]);
                    }
                    if (Convert.ToDouble(drv["thucthu"] == DBNull.Value ? 0 : drv["thucthu"]) > 0)
                    {
                        dr1["thucthu"] = Convert.ToDouble(drv["thucthu"] == DBNull.Value ? 0 : drv["thucthu"]);
                    }
                    if (Convert.ToDouble(drv["miengiamcn"] == DBNull.Value ? 0 : drv["miengiamcn"]) > 0)
                    {
                        dr1["miengiamcn"] = Convert.ToDouble(drv["miengiamcn"] == DBNull.Value ? 0 : drv["miengiamcn"]);
                    }
                    if (Convert.ToDouble(drv["thatthu"] == DBNull.Value ? 0 : drv["thatthu"]) > 0)
                    {
                        dr1["thatthu"] = Convert.ToDouble(drv["thatthu"] == DBNull.Value ? 0 : drv["thatthu"]);
                    }
                    if (Convert.ToDouble(drv["hoanung"] == DBNull.Value ? 0 : drv["hoanung"]) > 0)
                    {
                        dr1["hoanung"] = Convert.ToDouble(drv["hoanung"] == DBNull.Value ? 0 : drv["hoanung"]);
                    }
                    // Routing by kho and the choice of formula repeat the visit rules for the new
                    // receipt row.
                    if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "XN")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr1["xn"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr1["xn"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "THUOC")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr1["thuoc"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr1["thuoc"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "HA")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr1["ha"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr1["ha"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "TT")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr1["tt"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr1["tt"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "VTTH")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr1["vtth"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr1["vtth"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == khoGB)
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            dr1["gb"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                        }
                        else
                        {
                            dr1["gb"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                        }
                    }
                    else
                    {
                        if ((drv["kho"] == DBNull.Value ? 0 : drv["kho"]).ToString() == "CV" && ((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            // Here a CV row with vanchuyen 1 leaves khac as DBNull rather than 0;
                            // both count as 0 in tongtien.
                            if ((drv["vanchuyen"] == DBNull.Value ? 0 : drv["vanchuyen"]).ToString() == "1")
                            {

                            }
                            else
                            {
                                // Other CV rows under the condition start khac at thanhtien less
                                // miengiam.
                                dr1["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                            }
                        }
                        else
                        {
                            if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                            {
                                // Any other kho starts khac with the usual choice between the two
                                // formulas.
                                dr1["khac"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01;
                            }
                            else
                            {
                                dr1["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]);
                            }
                        }
                    }
                    // The row is added before soblmabnsobl records its key, and k then indexes it
                    // as tbl1.Rows[k - 1].
                    tbl1.Rows.Add(dr1);
                    soblmabnsobl = soblmabnsobl + keysobl + ",";
                    k++;
                }
                else
                {
                    // A repeated receipt key adds to tbl1.Rows[k - 1], the receipt row added last,
                    // with the same accumulation as the visit rows. The money lands on the right
                    // receipt only when the query rows of one receipt arrive one after another.
                    if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "XN")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl1.Rows[k - 1]["xn"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["xn"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["xn"]);
                        }
                        else
                        {
                            tbl1.Rows[k - 1]["xn"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["xn"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["xn"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "THUOC")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl1.Rows[k - 1]["thuoc"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["thuoc"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["thuoc"]);
                        }
                        else
                        {
                            tbl1.Rows[k - 1]["thuoc"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["thuoc"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["thuoc"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "HA")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl1.Rows[k - 1]["ha"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["ha"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["ha"]);
                        }
                        else
                        {
                            tbl1.Rows[k - 1]["ha"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["ha"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["ha"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "TT")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl1.Rows[k - 1]["tt"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["tt"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["tt"]);
                        }
                        else
                        {
                            tbl1.Rows[k - 1]["tt"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["tt"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["tt"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == "VTTH")
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl1.Rows[k - 1]["vtth"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["vtth"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["vtth"]);
                        }
                        else
                        {
                            tbl1.Rows[k - 1]["vtth"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["vtth"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["vtth"]);
                        }
                    }
                    else if ((drv["kho"] != DBNull.Value ? drv["kho"]?.ToString() : "") == khoGB)
                    {
                        if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            tbl1.Rows[k - 1]["gb"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["gb"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["gb"]);
                        }
                        else
                        {
                            tbl1.Rows[k - 1]["gb"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["gb"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["gb"]);
                        }
                    }
                    else
                    {
                        // CV rows under the condition with vanchuyen 1 add nothing; the other CV
                        // rows add thanhtien less miengiam.
                        if ((drv["kho"] == DBNull.Value ? 0 : drv["kho"]).ToString() == "CV" && ((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                        {
                            if ((drv["vanchuyen"] == DBNull.Value ? 0 : drv["vanchuyen"]).ToString() == "1")
                            {
                            }
                            else
                            {
                                tbl1.Rows[k - 1]["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["khac"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["khac"]);
                            }
                        }
                        else
                        {
                            if (((drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "1" || (drv["doituong"] == DBNull.Value ? 0 : drv["doituong"]).ToString() == "2") && (drv["bhyt_thanh"] == DBNull.Value ? 0 : drv["bhyt_thanh"]).ToString() == "1")
                            {
                                tbl1.Rows[k - 1]["khac"] = Convert.ToDouble(drv["soluong"] == DBNull.Value ? 0 : drv["soluong"]) * (Convert.ToDouble(drv["giabh"] == DBNull.Value ? 0 : drv["giabh"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(drv["chenhlech"] == DBNull.Value ? 0 : drv["chenhlech"])) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) * Convert.ToDouble(drv["ptthu"] == DBNull.Value ? 0 : drv["ptthu"]) * 0.01 + Convert.ToDouble(tbl1.Rows[k - 1]["khac"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["khac"]);
                            }
                            else
                            {
                                tbl1.Rows[k - 1]["khac"] = Convert.ToDouble(drv["thanhtien"] == DBNull.Value ? 0 : drv["thanhtien"]) - Convert.ToDouble(drv["miengiam"] == DBNull.Value ? 0 : drv["miengiam"]) + Convert.ToDouble(tbl1.Rows[k - 1]["khac"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["khac"]);
                            }
                        }
                    }
                }
                // The receipt total is recomputed from the seven cost columns after every query
                // row, as for visits, with DBNull as 0.
                tbl1.Rows[k - 1]["tongtien"] = Convert.ToDouble(tbl1.Rows[k - 1]["xn"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["xn"]) + Convert.ToDouble(tbl1.Rows[k - 1]["thuoc"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["thuoc"]) + Convert.ToDouble(tbl1.Rows[k - 1]["ha"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["ha"]) + Convert.ToDouble(tbl1.Rows[k - 1]["tt"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["tt"]) + Convert.ToDouble(tbl1.Rows[k - 1]["vtth"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["vtth"]) + Convert.ToDouble(tbl1.Rows[k - 1]["gb"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["gb"]) + Convert.ToDouble(tbl1.Rows[k - 1]["khac"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["khac"]);
                // Unlike the visit rule, every receipt's thucthu is set to tongtien less
                // miengiamcn less thatthu whatever iNoiTru is, overwriting the copied amount.
                // tongtien 352000 with miengiamcn 20000 and thatthu empty gives 332000.
                tbl1.Rows[k - 1]["thucthu"] = Convert.ToDouble(tbl1.Rows[k - 1]["tongtien"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["tongtien"]) - Convert.ToDouble(tbl1.Rows[k - 1]["miengiamcn"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["miengiamcn"]) - Convert.ToDouble(tbl1.Rows[k - 1]["thatthu"] == DBNull.Value ? 0 : tbl1.Rows[k - 1]["thatthu"]);
            }
            // Copy takes the columns and every receipt row before the removal loop below, so dtcp
            // keeps the full per-receipt list while tbl1 is trimmed.
            DataTable dtcp = tbl1.Copy();
            dtcp.TableName="rptchitietchitietold";

            // For each visit whose sobl text holds one receipt number (no comma), the first receipt row
            // with that number is taken out of tbl1.
            for (int iCount = 0; iCount < tbl.Rows.Count;iCount++ )
            {
                // This is the sobl text of a visit row: one receipt number, or a comma list when
                // the visit had several.
                string sobltbl = tbl.Rows[iCount]["sobl"].ToString();
                if (!sobltbl.Contains(","))
                {
                    // The receipt number is placed into the filter as a quoted string, so the
                    // expression compares it as text, and only the first match is removed.
                    DataRow[] drc = tbl1.Select("sobl = '" + sobltbl.Replace("'", "''") + "'");
                    // A receipt number missing from tbl1 removes nothing. The match looks at sobl
                    // alone, not at mabn or makb, so it can hit a receipt row of another visit
                    // that shares the number.
                    if (drc.Length > 0)
                    {
                        // Rows.Remove takes the row out of tbl1 at once rather than only marking
                        // it deleted. Because the loop walks tbl, not tbl1, the removal does not
                        // disturb the loop index.
                        tbl1.Rows.Remove(drc[0]);
                    }
                }
            }
            // The relation and the ds.Tables lookups below find the tables by these names.
            tbl.TableName = "rptchitiet";
            tbl1.TableName = "rptchitietchitiet";

            // Tables go into ds in this order, so by index tbl is 0, tbl1 is 1 and dtcp is 2.
            ds.Tables.Add(tbl);
            ds.Tables.Add(tbl1);
            ds.Tables.Add(dtcp);
            // AcceptChanges marks every row in all three tables as unchanged, so a caller reading
            // RowState sees no pending additions.
            ds.AcceptChanges();

            // ChiTiet links each visit row to the receipt rows with the same makb. The last
            // argument, false, creates no unique or foreign-key constraints, so repeated makb
            // values in rptchitiet, or receipt rows whose makb has no visit row, do not throw.
            // dtcp is in no relation.
            DataRelation rt = new DataRelation("ChiTiet", ds.Tables["rptchitiet"].Columns["makb"], ds.Tables["rptchitietchitiet"].Columns["makb"], false);
            ds.Relations.Add(rt);

            // The returned DataSet is the object now in the ds field. A later call builds a new
            // DataSet rather than changing this one.
            return ds;

        }
    }
}
