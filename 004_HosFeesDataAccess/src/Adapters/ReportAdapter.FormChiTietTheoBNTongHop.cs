/*
 * Builds a three-table DataSet for a per-patient cost report from one parameterized PostgreSQL
 * query whose text comes from ReportChiPhi. Rows whose unit price and insured price sum to zero
 * are dropped, and the rest are walked once in query order. Each row's charge is computed and put
 * into a service-group column twice: once on a summary row per visit (mabn and makb) in Chinh, and
 * once on a detail row per receipt (mabn, makb and sobl) in Temp. A repeated key adds into the row
 * created most recently, so the walk relies on the query returning the rows of one visit, and of
 * one receipt, next to each other. After the walk, a full copy of the detail table is kept, detail
 * rows of single-receipt visits are removed, and a relation on makb joins the summary and detail
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns tables rptchitiet (one row per visit), rptchitietchitiet (one row per receipt,
        /// minus the rows of single-receipt visits) and rptchitietchitietold (every receipt row),
        /// linked by the relation ChiTiet. ngaybd and ngaykt bind as dates and thangkt and namkt as
        /// text. iNoiTru and iLoaiBienLai go into the SQL builder. iNoiTru also picks which kho
        /// code fills the gb column and whether the outpatient thucthu rule applies.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int iNoiTru, int iLoaiBienLai)
        {
            // ds, da and dt are members of the adapter rather than locals. Each call replaces them
            // with new objects, so they hold this call's data until the next call on the same
            // instance.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            // sql holds the query text taken from ReportChiPhi below. khoGB holds the kho code
            // whose rows are summed into the gb column.
            string sql;
            string khoGB = "";

            // An iNoiTru of 0 selects KB, and every other value, not only 1, selects GB. The code
            // that is not chosen matches none of the fixed codes below, so its rows end in the
            // khac column.
            if (iNoiTru == 0)
            {
                khoGB = "KB";
            }
            else
            {
                khoGB = "GB";
            }
            // Reads the cphivanchuyentt setting and converts it with Convert.ToInt16. A text value
            // that is not a whole number within the Int16 range throws here, before any query is
            // sent.
            int iThamSoPhiVC = Convert.ToInt16(LibraryApp.ClsThamSo.GetThamSo("cphivanchuyentt"));

            // ReportChiPhi builds the SQL from the inpatient flag, the receipt-type value and this
            // method's name. The text is read from its sSQLKQ member, and the builder object stays
            // in the sqlCHIPHI member.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, "", "", "", "", "", "", "", "", "", "", "", "RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop");
            sql = sqlCHIPHI.sSQLKQ;

            // The command runs on the adapter's conn connection. The four values are bound as
            // named parameters and are not pasted into the SQL text.
            cmd = new NpgsqlCommand(sql, conn);
            // ngaybd and ngaykt are typed as Date, so only the calendar date of each DateTime is
            // sent. thangkt and namkt are sent as text exactly as the caller passed them.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill opens conn when it is closed and returns it to that state afterwards. It
                // adds one DataRow to dt for each result row, in the order the query returns them.
                da.Fill(dt);
            }
            catch (NpgsqlException ne)
            {
                // Only NpgsqlException is handled here, and it is thrown again. A failed query
                // therefore leaves the method before any table is built, and other exceptions pass
                // straight to the caller.
                throw ne;
            }
            // DataView filter syntax, where ISNULL turns a null price into 0 before the sum. For
            // example, dongia null with giabh 0 gives 0 and the row is dropped, while dongia 0
            // with giabh 50000 gives 50000 and the row stays.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            // ToTable copies the visible rows into a new table in their current order, because no
            // Sort is set, and dt now refers to that copy. The walk below depends on this order
            // being the query's order.
            dt = dt.DefaultView.ToTable();

            // Chinh gets one row per visit. Columns added without a type hold strings, so mabn,
            // makb and sobl are compared as text later, and the three dates are stored already
            // formatted.
            DataTable Chinh = new DataTable();
            Chinh.Columns.Add("mabn");
            Chinh.Columns.Add("makb");
            Chinh.Columns.Add("hoten");
            Chinh.Columns.Add("diachi");
            Chinh.Columns.Add("ngayct");
            Chinh.Columns.Add("sobl");
            Chinh.Columns.Add("tendt");
            Chinh.Columns.Add("ngayvv");
            Chinh.Columns.Add("ngayrv");
            // The five payment columns are Double and start as DBNull on each new row. They are
            // filled only from the row that opens a visit, and only when the source value is
            // positive.
            Chinh.Columns.Add("tamung", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("thucthu", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("miengiamcn", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("thatthu", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("hoanung", System.Type.GetType("System.Double"));
            //Service type
            Chinh.Columns.Add("thuoc", System.Type.GetType("System.Double"));
            // xn, thuoc, ha, tt, vtth, gb and khac each collect the charges of one group of kho
            // codes. tongtien is recomputed as their sum after every source row, with DBNull
            // counted as 0.
            Chinh.Columns.Add("xn", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("ha", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("tt", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("vtth", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("khac", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("gb", System.Type.GetType("System.Double"));
            Chinh.Columns.Add("tongtien", System.Type.GetType("System.Double"));
            // maxa, madv and tendv, like the name and address, come from the first row of the
            // visit and are never updated by later rows of it.
            Chinh.Columns.Add("maxa");
            Chinh.Columns.Add("madv");
            Chinh.Columns.Add("tendv");
            // mabnkb accumulates the visit keys seen so far as "key1,key2,". The membership test
            // matches a whole comma-delimited key, so a key contained in a longer, earlier key
            // is not treated as already seen.
            string mabnkb = "";
            // key is rebuilt for every source row and then looked up in mabnkb.
            string key = "";
            // soblmabn holds the receipt numbers of the current visit, comma separated.
            // It is reset whenever a new visit row starts.
            string soblmabn = "";
            // Temp has the same columns as Chinh and holds the per-receipt breakdown. soblmabnsobl and
            // itemp play the same roles for it that mabnkb and irow play for Chinh.
            DataTable Temp = Chinh.Clone();
            string soblmabnsobl = "";
            string keysobl = "";
            // irow equals Chinh.Rows.Count and itemp equals Temp.Rows.Count, because each is
            // incremented right after a row is added to its table. irow - 1 and itemp - 1
            // therefore address the row added last. Both are at least 1 from the first source row
            // on, since that row always opens both a visit and a receipt.
            int irow = 0;
            int itemp = 0;
            // Each source row is handled twice. It first opens or extends a visit row in Chinh,
            // then opens or extends a receipt row in Temp, so every charge is counted in both
            // tables. An empty dt leaves both tables empty.
            foreach (DataRow drdt in dt.Rows)
            {
                // The visit key is mabn and makb joined by a "|" separator. For example,
                // "12"+"345" and "123"+"45" give "12|345" and "123|45" and stay distinct.
                key = drdt["mabn"].ToString() + "|" + drdt["makb"].ToString();
                // An unseen key opens a new summary row. A seen key adds into Chinh's last row,
                // not into the row first created for that key, so the code relies on the query
                // delivering all rows of a visit one after another.
                if (!("," + mabnkb).Contains("," + key + ","))
                {
                    DataRow Results = Chinh.NewRow();
                    Results["mabn"] = drdt["mabn"];
                    Results["makb"] = drdt["makb"];
                    Results["hoten"] = drdt["hoten"];
                    Results["diachi"] = drdt["diachi"];
                    // ngayct must not be null, because Convert.ToDateTime cannot convert DBNull.
                    // The date is formatted with the current culture's short date pattern, so the
                    // stored text depends on the machine's culture settings.
                    Results["ngayct"] = Convert.ToDateTime(drdt["ngayct"]).ToShortDateString();
                    Results["tendt"] = drdt["tendt"];
                    // At this point sobl is the single receipt number of this row. It becomes a
                    // comma-separated list only when a later row of the same visit carries a
                    // different receipt.
                    Results["sobl"] = drdt["sobl"];
                    // A null admission or discharge date becomes an empty string rather than
                    // DBNull.
                    Results["ngayvv"] = drdt["ngayvv"] == DBNull.Value ? "" : Convert.ToDateTime(drdt["ngayvv"]).ToShortDateString();
                    Results["ngayrv"] = drdt["ngayrv"] == DBNull.Value ? "" : Convert.ToDateTime(drdt["ngayrv"]).ToShortDateString();
                    Results["maxa"] = drdt["maxa"];
                    Results["tendv"] = drdt["tendv"];
                    Results["madv"] = drdt["madv"];
                    // Only values greater than 0 are written. A tamung of 0, a negative value or
                    // DBNull leaves the column DBNull, which later reads treat as 0. Later rows of
                    // the same visit never change these five amounts.
                    if (Convert.ToDouble(drdt["tamung"] == DBNull.Value ? 0 : drdt["tamung"]) > 0)
                    {
                        Results["tamung"] = Convert.ToDouble(drdt["tamung"] == DBNull.Value ? 0 : drdt["tamung"]);
                    }

                    if (Convert.ToDouble(drdt["thucthu"] == DBNull.Value ? 0 : drdt["thucthu"]) > 0)
                    {
                        Results["thucthu"] = Convert.ToDouble(drdt["thucthu"] == DBNull.Value ? 0 : drdt["thucthu"]);
                    }

                    if (Convert.ToDouble(drdt["miengiamcn"] == DBNull.Value ? 0 : drdt["miengiamcn"]) > 0)
                    {
                        Results["miengiamcn"] = Convert.ToDouble(drdt["miengiamcn"] == DBNull.Value ? 0 : drdt["miengiamcn"]);
                    }

                    if (Convert.ToDouble(drdt["thatthu"] == DBNull.Value ? 0 : drdt["thatthu"]) > 0)
                    {
                        Results["thatthu"] = Convert.ToDouble(drdt["thatthu"] == DBNull.Value ? 0 : drdt["thatthu"]);
                    }
                    if (Convert.ToDouble(drdt["hoanung"] == DBNull.Value ? 0 : drdt["hoanung"]) > 0)
                    {
                        Results["hoanung"] = Convert.ToDouble(drdt["hoanung"] == DBNull.Value ? 0 : drdt["hoanung"]);
                    }
                    //Service group
                    if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "XN")
                    {
                        // This block handles kho XN. The chain then tests THUOC, HA, TT, VTTH and
                        // khoGB in that order, and a null kho becomes an empty string that matches
                        // none of them. Within each group, doituong 1 or 2 together with
                        // bhyt_thanh 1 selects the insured formula, with all three compared by
                        // their string form. A null in either column reads as 0 and selects the
                        // plain formula.
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            // Insured charge: soluong × (giabh × ptthu% + chenhlech) − miengiam ×
                            // ptthu%, with any null read as 0. For example, soluong 2, giabh
                            // 100000, ptthu 20, chenhlech 5000 and miengiam 10000 give 2 × (20000
                            // + 5000) − 2000 = 48000.
                            Results["xn"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            // Plain charge: thanhtien minus miengiam, with each null read as 0.
                            // For example, thanhtien 150000 with miengiam 10000 gives 140000.
                            Results["xn"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "THUOC")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            // The THUOC, HA, TT, VTTH and khoGB branches repeat the xn pair of
                            // formulas and differ only in the column they write.
                            Results["thuoc"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            Results["thuoc"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "HA")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Results["ha"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            Results["ha"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "TT")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Results["tt"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            Results["tt"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }

                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "VTTH")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Results["vtth"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            Results["vtth"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == khoGB)
                    {
                        // Rows reach this branch only when kho equals the code chosen at the top:
                        // KB when iNoiTru is 0, and GB otherwise.
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Results["gb"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            Results["gb"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else
                    {
                        // Every kho not matched above lands here. This test turns a null kho into
                        // 0, whose string form is not CV, so null codes take the general branch at
                        // the bottom.
                        if ((drdt["kho"] == DBNull.Value ? 0 : drdt["kho"]).ToString() == "CV")
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {

                                //KH KO TINH CHI PHI VAN CHUYEN
                                if ((drdt["vanchuyen"] == DBNull.Value ? 0 : drdt["vanchuyen"]).ToString() == "1")
                                {
                                    // An insured CV row with vanchuyen 1 sets khac to 0 rather
                                    // than leaving it DBNull. The row's own charge is left out of
                                    // the visit total.
                                    Results["khac"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    // Other insured CV rows use thanhtien minus miengiam, not the
                                    // insured price formula that the other groups use.
                                    Results["khac"] = Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]);
                                }
                            }
                            else
                            {
                                // Uninsured CV rows follow the same plain rule.
                                Results["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                            }
                        }
                        else
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                // Any other code lands here, including KB or GB when khoGB did not
                                // select it. It is priced like the named groups, and the result is
                                // stored in khac.
                                Results["khac"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                            }
                            else
                            {
                                Results["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                            }
                        }
                    }

                    // Adding the row first makes it Chinh's last row. The tongtien and thucthu
                    // steps below reach it through irow - 1 once irow has been incremented.
                    Chinh.Rows.Add(Results);
                    // For example, after visits 12|345 and 12|346, mabnkb reads "12|345,12|346,".
                    // The trailing comma lets the whole-key test match the newest key too.
                    mabnkb = mabnkb + key + ",";
                    // soblmabn is reset to this row's receipt alone, for example "1001,". Receipts
                    // of an earlier visit therefore never count toward this one.
                    soblmabn = drdt["sobl"] + ",";
                    irow = irow + 1;
                }
                else
                {
                    // For a repeated visit, the same group tests and formulas run again. Each
                    // result is added to the value already held by Chinh's last row, with DBNull
                    // read as 0. For example, an xn of 140000 plus a plain row with thanhtien
                    // 60000 and miengiam 0 becomes 200000.
                    if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "XN")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            // Insured addition: soluong 1, giabh 50000, ptthu 80, chenhlech 0 and
                            // miengiam 0 add 1 × (40000 + 0) − 0 = 40000 to the existing xn.
                            Chinh.Rows[irow - 1]["xn"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["xn"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["xn"]));
                        }
                        else
                        {
                            Chinh.Rows[irow - 1]["xn"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["xn"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["xn"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "THUOC")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            // The thuoc, ha, tt, vtth and gb branches below make the same
                            // additions into their own columns.
                            Chinh.Rows[irow - 1]["thuoc"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["thuoc"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["thuoc"]));
                        }
                        else
                        {
                            Chinh.Rows[irow - 1]["thuoc"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["thuoc"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["thuoc"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "HA")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Chinh.Rows[irow - 1]["ha"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["ha"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["ha"]));
                        }
                        else
                        {
                            Chinh.Rows[irow - 1]["ha"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["ha"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["ha"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "TT")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Chinh.Rows[irow - 1]["tt"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["tt"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["tt"]));
                        }
                        else
                        {
                            Chinh.Rows[irow - 1]["tt"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["tt"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["tt"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "VTTH")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Chinh.Rows[irow - 1]["vtth"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["vtth"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["vtth"]));
                        }
                        else
                        {
                            Chinh.Rows[irow - 1]["vtth"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["vtth"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["vtth"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == khoGB)
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Chinh.Rows[irow - 1]["gb"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["gb"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["gb"]));
                        }
                        else
                        {
                            Chinh.Rows[irow - 1]["gb"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["gb"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["gb"]));
                        }
                    }
                    else
                    {
                        if ((drdt["kho"] == DBNull.Value ? 0 : drdt["kho"]).ToString() == "CV")
                        {
                            // For an insured CV row with vanchuyen 1, the empty block adds
                            // nothing, so khac keeps what the visit already had, possibly DBNull.
                            // Other CV rows add thanhtien minus miengiam.
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                //KH KO TINH CHI PHI VAN CHUYEN
                                if ((drdt["vanchuyen"] == DBNull.Value ? 0 : drdt["vanchuyen"]).ToString() == "1")
                                {
                                }
                                else
                                {
                                    Chinh.Rows[irow - 1]["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["khac"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["khac"]));
                                }
                            }
                            else
                            {
                                Chinh.Rows[irow - 1]["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["khac"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["khac"]));
                            }
                        }
                        else
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                // Unmatched codes add the insured or plain charge into khac, just
                                // as they do when a new visit row is opened.
                                Chinh.Rows[irow - 1]["khac"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Chinh.Rows[irow - 1]["khac"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["khac"]));
                            }
                            else
                            {
                                Chinh.Rows[irow - 1]["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Chinh.Rows[irow - 1]["khac"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["khac"]));
                            }
                        }

                    }
                    // Appends a receipt number the first time this visit meets it. The test matches a whole
                    // comma-delimited number, so "12" is not taken as present once "123" has been listed.
                    string sobl = drdt["sobl"].ToString();
                    if (!("," + soblmabn).Contains("," + sobl + ","))
                    {
                        // soblmabn keeps its trailing comma so that the next membership test can
                        // match its last entry as well.
                        soblmabn = soblmabn + drdt["sobl"] + ",";
                        // Stores the visit's receipt list with its trailing comma removed, for
                        // example "1001,1002". A list of two or more receipts is what makes the
                        // value contain a comma, which the pruning step below relies on.
                        Chinh.Rows[irow - 1]["sobl"] = soblmabn.Remove(soblmabn.Length - 1, 1);
                    }

                }

                // tongtien is recomputed after every source row, so it holds the full sum once the
                // visit's last row has been processed. For example, xn 200000, thuoc 48000 and the
                // other five DBNull give 248000.
                Chinh.Rows[irow - 1]["tongtien"] = (Convert.ToDouble(Chinh.Rows[irow - 1]["xn"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["xn"]) +
                                                    Convert.ToDouble(Chinh.Rows[irow - 1]["thuoc"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["thuoc"]) +
                                                    Convert.ToDouble(Chinh.Rows[irow - 1]["ha"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["ha"]) +
                                                    Convert.ToDouble(Chinh.Rows[irow - 1]["tt"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["tt"]) +
                                                    Convert.ToDouble(Chinh.Rows[irow - 1]["vtth"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["vtth"]) +
                                                    Convert.ToDouble(Chinh.Rows[irow - 1]["gb"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["gb"]) +
                                                    Convert.ToDouble(Chinh.Rows[irow - 1]["khac"] == DBNull.Value ? 0
                                                               : Chinh.Rows[irow - 1]["khac"]));

                // For an outpatient report (iNoiTru 0) where tamung, hoanung, miengiamcn and
                // thatthu are all 0 or DBNull, thucthu is replaced by the computed total. Because
                // miengiamcn and thatthu are 0 in this case, thucthu simply equals tongtien, for
                // example 248000. In every other case thucthu keeps the value copied from the
                // visit's first row, or DBNull.
                if (iNoiTru == 0 && Convert.ToDouble(Chinh.Rows[irow - 1]["tamung"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["tamung"]) == 0 && Convert.ToDouble(Chinh.Rows[irow - 1]["hoanung"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["hoanung"]) == 0 && Convert.ToDouble(Chinh.Rows[irow - 1]["miengiamcn"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["miengiamcn"]) == 0 && Convert.ToDouble(Chinh.Rows[irow - 1]["thatthu"] == DBNull.Value ? 0 : Chinh.Rows[irow - 1]["thatthu"]) == 0)
                {
                    Chinh.Rows[irow - 1]["thucthu"] = (Convert.ToDouble(Chinh.Rows[irow - 1]["tongtien"] == DBNull.Value ? 0
                                                   : Chinh.Rows[irow - 1]["tongtien"])
                                                   - Convert.ToDouble(Chinh.Rows[irow - 1]["miengiamcn"] == DBNull.Value ? 0
                                                   : Chinh.Rows[irow - 1]["miengiamcn"])
                                                   - Convert.ToDouble(Chinh.Rows[irow - 1]["thatthu"] == DBNull.Value ? 0
                                                  : Chinh.Rows[irow - 1]["thatthu"]));
                }

                // The receipt key is mabn + makb + sobl, joined by "|", and it is checked as a
                // whole comma-delimited key just like the visit key.
                keysobl = drdt["mabn"].ToString() + "|" + drdt["makb"].ToString() + "|" + drdt["sobl"].ToString();
                // A new receipt key opens a row in Temp. A known key adds into Temp's last row, so
                // the rows of one receipt must also arrive together.
                if (!("," + soblmabnsobl).Contains("," + keysobl + ","))
                {
                    // The receipt row copies the same identifying fields as the visit row, except
                    // ngayvv and ngayrv, which are not set and stay DBNull.
                    DataRow thu = Temp.NewRow();
                    thu["mabn"] = drdt["mabn"];
                    thu["makb"] = drdt["makb"];
                    thu["hoten"] = drdt["hoten"];
                    thu["diachi"] = drdt["diachi"];
                    // As for Chinh, a null ngayct throws here.
                    thu["ngayct"] = Convert.ToDateTime(drdt["ngayct"]).ToShortDateString();
                    thu["tendt"] = drdt["tendt"];
                    // In Temp, sobl is always a single receipt number, never a list. The pruning
                    // step after the loop finds rows by this value.
                    thu["sobl"] = drdt["sobl"];
                    thu["maxa"] = drdt["maxa"];
                    thu["madv"] = drdt["madv"];
                    thu["tendv"] = drdt["tendv"];
                    // The five payment amounts follow the same positive-only rule, now taken from
                    // the first row of each receipt.
                    if (Convert.ToDouble(drdt["tamung"] == DBNull.Value ? 0 : drdt["tamung"]) > 0)
                    {
                        thu["tamung"] = Convert.ToDouble(drdt["tamung"] == DBNull.Value ? 0 : drdt["tamung"]);
                    }

                    if (Convert.ToDouble(drdt["thucthu"] == DBNull.Value ? 0 : drdt["thucthu"]) > 0)
                    {
                        thu["thucthu"] = Convert.ToDouble(drdt["thucthu"] == DBNull.Value ? 0 : drdt["thucthu"]);
                    }

                    if (Convert.ToDouble(drdt["miengiamcn"] == DBNull.Value ? 0 : drdt["miengiamcn"]) > 0)
                    {
                        thu["miengiamcn"] = Convert.ToDouble(drdt["miengiamcn"] == DBNull.Value ? 0 : drdt["miengiamcn"]);
                    }

                    if (Convert.ToDouble(drdt["thatthu"] == DBNull.Value ? 0 : drdt["thatthu"]) > 0)
                    {
                        thu["thatthu"] = Convert.ToDouble(drdt["thatthu"] == DBNull.Value ? 0 : drdt["thatthu"]);
                    }
                    if (Convert.ToDouble(drdt["hoanung"] == DBNull.Value ? 0 : drdt["hoanung"]) > 0)
                    {
                        thu["hoanung"] = Convert.ToDouble(drdt["hoanung"] == DBNull.Value ? 0 : drdt["hoanung"]);
                    }


                    //Service group
                    if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "XN")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            // Temp uses exactly the same group tests and formulas as Chinh, so
                            // each source row gives both tables the same amount.
                            thu["xn"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            thu["xn"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "THUOC")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            thu["thuoc"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            thu["thuoc"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "HA")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            thu["ha"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            thu["ha"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "TT")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            thu["tt"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            thu["tt"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }

                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "VTTH")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            thu["vtth"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            thu["vtth"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == khoGB)
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            thu["gb"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                        }
                        else
                        {
                            thu["gb"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                        }
                    }
                    else
                    {
                        if ((drdt["kho"] == DBNull.Value ? 0 : drdt["kho"]).ToString() == "CV")
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                //KH KO TINH CHI PHI VAN CHUYEN
                                if ((drdt["vanchuyen"] == DBNull.Value ? 0 : drdt["vanchuyen"]).ToString() == "1")
                                {
                                    // As in Chinh, an insured CV row with vanchuyen 1 gives khac
                                    // 0.
                                    thu["khac"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    thu["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                                }
                            }
                            else
                            {
                                thu["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                            }
                        }
                        else
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                thu["khac"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01);
                            }
                            else
                            {
                                thu["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]));
                            }
                        }
                    }

                    // As with Chinh, the row is added before soblmabnsobl and itemp move, so itemp
                    // - 1 points to it afterwards.
                    Temp.Rows.Add(thu);
                    // For example, after two receipts of one visit, soblmabnsobl reads
                    // "12|345|1001,12|345|1002,".
                    soblmabnsobl = soblmabnsobl + keysobl + ",";
                    itemp = itemp + 1;
                }
                else
                {
                    // For a repeated receipt, each formula adds into Temp's last row, with DBNull
                    // read as 0.
                    if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "XN")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Temp.Rows[itemp - 1]["xn"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["xn"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["xn"]));
                        }
                        else
                        {
                            Temp.Rows[itemp - 1]["xn"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["xn"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["xn"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "THUOC")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Temp.Rows[itemp - 1]["thuoc"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["thuoc"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["thuoc"]));
                        }
                        else
                        {
                            Temp.Rows[itemp - 1]["thuoc"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["thuoc"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["thuoc"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "HA")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Temp.Rows[itemp - 1]["ha"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["ha"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["ha"]));
                        }
                        else
                        {
                            Temp.Rows[itemp - 1]["ha"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["ha"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["ha"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "TT")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Temp.Rows[itemp - 1]["tt"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["tt"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["tt"]));
                        }
                        else
                        {
                            Temp.Rows[itemp - 1]["tt"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["tt"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["tt"]));
                        }

                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == "VTTH")
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Temp.Rows[itemp - 1]["vtth"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["vtth"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["vtth"]));
                        }
                        else
                        {
                            Temp.Rows[itemp - 1]["vtth"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["vtth"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["vtth"]));
                        }
                    }
                    else if ((drdt["kho"] != DBNull.Value ? drdt["kho"] : string.Empty).ToString() == khoGB)
                    {
                        if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                        {
                            Temp.Rows[itemp - 1]["gb"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["gb"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["gb"]));
                        }
                        else
                        {
                            Temp.Rows[itemp - 1]["gb"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["gb"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["gb"]));
                        }
                    }
                    else
                    {
                        if ((drdt["kho"] == DBNull.Value ? 0 : drdt["kho"]).ToString() == "CV")
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                //KH KO TINH CHI PHI VAN CHUYEN
                                if ((drdt["vanchuyen"] == DBNull.Value ? 0 : drdt["vanchuyen"]).ToString() == "1")
                                {
                                }
                                else
                                {
                                    // An insured CV row with vanchuyen 1 adds nothing here either.
                                    // Every other CV row adds thanhtien minus miengiam.
                                    Temp.Rows[itemp - 1]["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["khac"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["khac"]));
                                }
                            }
                            else
                            {
                                Temp.Rows[itemp - 1]["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["khac"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["khac"]));
                            }
                        }
                        else
                        {
                            if (((drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "1" || (drdt["doituong"] == DBNull.Value ? 0 : drdt["doituong"]).ToString() == "2") && (drdt["bhyt_thanh"] == DBNull.Value ? 0 : drdt["bhyt_thanh"]).ToString() == "1")
                            {
                                Temp.Rows[itemp - 1]["khac"] = (Convert.ToDouble(drdt["soluong"] == DBNull.Value ? 0 : drdt["soluong"]) * (Convert.ToDouble(drdt["giabh"] == DBNull.Value ? 0 : drdt["giabh"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(drdt["chenhlech"] == DBNull.Value ? 0 : drdt["chenhlech"])) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) * Convert.ToDouble(drdt["ptthu"] == DBNull.Value ? 0 : drdt["ptthu"]) * 0.01 + Convert.ToDouble(Temp.Rows[itemp - 1]["khac"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["khac"]));
                            }
                            else
                            {
                                Temp.Rows[itemp - 1]["khac"] = (Convert.ToDouble(drdt["thanhtien"] == DBNull.Value ? 0 : drdt["thanhtien"]) - Convert.ToDouble(drdt["miengiam"] == DBNull.Value ? 0 : drdt["miengiam"]) + Convert.ToDouble(Temp.Rows[itemp - 1]["khac"] == DBNull.Value ? 0 : Temp.Rows[itemp - 1]["khac"]));
                            }
                        }

                    }
                }
                // Temp's tongtien is recomputed after each row, using the same seven-column sum as
                // Chinh.
                Temp.Rows[itemp - 1]["tongtien"] = (Convert.ToDouble(Temp.Rows[itemp - 1]["xn"] == DBNull.Value ? 0
                                                              : Temp.Rows[itemp - 1]["xn"]) +
                                                    Convert.ToDouble(Temp.Rows[itemp - 1]["thuoc"] == DBNull.Value ? 0
                                                               : Temp.Rows[itemp - 1]["thuoc"]) +
                                                    Convert.ToDouble(Temp.Rows[itemp - 1]["ha"] == DBNull.Value ? 0
                                                               : Temp.Rows[itemp - 1]["ha"]) +
                                                    Convert.ToDouble(Temp.Rows[itemp - 1]["tt"] == DBNull.Value ? 0
                                                               : Temp.Rows[itemp - 1]["tt"]) +
                                                    Convert.ToDouble(Temp.Rows[itemp - 1]["vtth"] == DBNull.Value ? 0
                                                               : Temp.Rows[itemp - 1]["vtth"]) +
                                                    Convert.ToDouble(Temp.Rows[itemp - 1]["gb"] == DBNull.Value ? 0
                                                               : Temp.Rows[itemp - 1]["gb"]) +
                                                    Convert.ToDouble(Temp.Rows[itemp - 1]["khac"] == DBNull.Value ? 0
                                                               : Temp.Rows[itemp - 1]["khac"]));
                // Unlike in Chinh, thucthu in Temp is always replaced, whatever iNoiTru or the
                // payment amounts are. It becomes tongtien minus miengiamcn minus thatthu. For
                // example, tongtien 248000, miengiamcn 8000 and thatthu DBNull give 240000.
                Temp.Rows[itemp - 1]["thucthu"] = (Convert.ToDouble(Temp.Rows[itemp - 1]["tongtien"] == DBNull.Value ? 0
                                                              : Temp.Rows[itemp - 1]["tongtien"])
                                                   - Convert.ToDouble(Temp.Rows[itemp - 1]["miengiamcn"] == DBNull.Value ? 0
                                                  : Temp.Rows[itemp - 1]["miengiamcn"])
                                                  - Convert.ToDouble(Temp.Rows[itemp - 1]["thatthu"] == DBNull.Value ? 0
                                                  : Temp.Rows[itemp - 1]["thatthu"]));
            }
            // Copy takes the schema and every row before any pruning. Chinh1 therefore keeps one
            // row per receipt, including the receipts of single-receipt visits.
            DataTable Chinh1 = Temp.Copy();
            Chinh1.TableName = "rptchitietchitietold";
            // Walks the finished visit rows. By now each sobl is either one receipt number or a
            // comma-separated list of two or more.
            for (int i = 0; i < Chinh.Rows.Count; i++)
            {
                string a = Chinh.Rows[i]["sobl"].ToString();
                // A visit whose receipt text contains no comma is taken to have a
                // single receipt. Its detail row is removed from Temp because it would only repeat
                // the summary row.
                if (!a.Contains(","))
                {
                    // The receipt number is placed into the filter expression quoted, so sobl is
                    // compared as text. The code then removes the first match, which assumes
                    // Select finds at least one row.
                    DataRow[] row = Temp.Select("sobl = '" + a + "'");
                    // Rows.Remove takes the row out of Temp at once instead of marking it deleted,
                    // so it is absent from the returned detail table. Chinh1 is a separate copy
                    // and keeps its row.
                    Temp.Rows.Remove(row[0]);
                }
            }

            // The relation below finds the tables by these names.
            Chinh.TableName = "rptchitiet";
            Temp.TableName = "rptchitietchitiet";
            // Chinh, Temp and Chinh1 are added in this order, so they become tables 0, 1 and 2 of
            // ds.
            ds.Tables.Add(Chinh);
            ds.Tables.Add(Temp);
            ds.Tables.Add(Chinh1);
            // AcceptChanges marks every row Unchanged, so the returned tables carry no pending
            // inserts.
            ds.AcceptChanges();
            // The relation ChiTiet links each visit row to the detail rows with the same makb
            // string, and mabn is not part of the link. Passing false creates no unique or
            // foreign-key constraint. Repeated makb values in rptchitiet, or detail rows without a
            // parent, therefore do not stop the relation from being added.
            DataRelation relation = new DataRelation("ChiTiet", ds.Tables["rptchitiet"].Columns["makb"], ds.Tables["rptchitietchitiet"].Columns["makb"], false);
            ds.Relations.Add(relation);
            // The same DataSet also stays in the adapter's ds member until the next call replaces
            // it.
            return ds;
        }
    }
}
