/*
 * Produces a cost report for diagnostic services and drugs from one PostgreSQL query and returns
 * it as a DataSet holding two summary tables. The query rows are first cut to those with a
 * non-zero price, and a copy of them is kept. One pass over the rows builds one summary row per
 * maloai. A second pass, over the copy sorted by madvmaloai, builds one summary row per madvmaloai
 * with madv and tendv attached. Both passes use the same rules to split each source row's quantity
 * and amount into five buckets chosen by doituong: thuphi, bhyt, treem, ksk and khac.
 */
using System;
using System.Linq;
using System.Data;
using Npgsql;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        #region Bao cao chi phi chan doan, thuoc
        /// <summary>
        /// Runs the query built by ReportChiPhi and folds its rows into two summaries, returned as
        /// tables "rpttonghop" and "rpttonghoptheokhoa" of one DataSet. iNoiTru, iLoaiBienLai and
        /// madv go into the ReportChiPhi constructor. madv, the date range and the thangkt/namkt
        /// strings are also bound as command parameters. The method writes to shared ReportAdapter
        /// fields (ds, da, dt, cmd, sqlCHIPHI) and reads conn, so that connection must be assigned
        /// before the call.
        /// </summary>
        public DataSet RptChiPhiCLS_Thuoc(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string mabn, string makb)
        {
            // These are class-level fields, not locals, so each call replaces whatever an earlier
            // report left in them; the DataSet returned at the end is this same ds instance.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            int iThamSoPhiVC = System.Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));

            // An empty mabn covers every patient; any other value narrows the query to that
            // patient and visit, quoted into the SQL text as in RptChiPhiCLS.
            if (mabn == "") 
                sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv,"", "", "", "", "", "", "", "", "", "", "RptChiPhiCLS_Thuoc");
            else
                sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, "", "", "", "", "", "", "'" + (mabn ?? "").Replace("'", "''") + "'", "'" + (makb ?? "").Replace("'", "''") + "'", "", "", "RptChiPhiCLS_Thuoc");
            
            // The patient filter is written into the SQL text inside ReportChiPhi, while the date
            // range, month and year strings and madv travel as bound parameters below.
            string strSQL = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            // Bound with the Date type, so only the calendar day of ngaybd and ngaykt reaches the
            // server and any time-of-day part has no effect.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            // thangkt and namkt are sent as varchar strings exactly as the caller passed them, not
            // converted to numbers.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            // DbDataAdapter.Fill opens conn itself if it is closed and returns it to its previous
            // state afterwards, so the caller does not need to open it.
            da.SelectCommand = cmd;
            try
            {
                // If the query fails, the exception leaves the method before any summary table is
                // built or added to ds.
                da.Fill(dt);
            }
            catch (NpgsqlException npgEx)
            {
                throw npgEx;
            }
            // Keeps only rows whose price fields add up to something other than zero, with nulls
            // counted as 0; for example dongia null, giabh 0 and chenhlech 0 give 0 and the row is
            // dropped. The test looks at unit prices, not at quantity or thanhtien.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0) + ISNULL(chenhlech, 0)) <> 0 ";
            // ToTable turns the filtered view into a new table; without it, dt.Rows would still
            // hold the dropped rows, because a RowFilter only affects the view and the loops below
            // iterate dt.Rows.
            dt = dt.DefaultView.ToTable();

            dt.Columns.Add("tongtien");

            // Copied after filtering, so the per-department pass starts from the same rows as the
            // per-category pass; only the copy's view is re-sorted, which leaves dt in query order
            // for the first loop.
            DataTable dtrptBanDau = dt.Copy();
            dtrptBanDau.TableName = "rptBanDau";

            // One row per maloai. Each of the five buckets has a quantity column (sl...) and an
            // amount column. The bucket columns are typed double so that the sum in the RowFilter
            // at the end is evaluated as arithmetic; untyped columns would be strings.
            DataTable dt2 = new DataTable();
            dt2.Columns.Add("maloai");
            dt2.Columns.Add("tenloai");
            dt2.Columns.Add("kho");
            dt2.Columns.Add("diengiai");
            dt2.Columns.Add("slthuphi", typeof(double));
            dt2.Columns.Add("thuphi", typeof(double));
            dt2.Columns.Add("slbhyt", typeof(double));
            dt2.Columns.Add("bhyt", typeof(double));
            dt2.Columns.Add("sltreem", typeof(double));
            dt2.Columns.Add("treem", typeof(double));
            dt2.Columns.Add("slksk", typeof(double));
            dt2.Columns.Add("ksk", typeof(double));
            dt2.Columns.Add("slkhac", typeof(double));
            dt2.Columns.Add("khac", typeof(double));

            // sMaloai is a comma-terminated list of the maloai values already given a row, for
            // example "A,B,". n counts the rows added to dt2, so dt2.Rows[n - 1] is always the
            // most recently added row.
            String sMaloai = "";
            int n = 0;

            foreach (DataRow row in dt.Rows)
            {
                // The leading comma makes the match whole-value: with sMaloai "A,B," the text
                // searched is ",A,B,", so key "B" matches via ",B,", but a key "AB" would not
                // match the entry "B".
                if (("," + sMaloai).Contains("," + row["maloai"].ToString() + ",") == false)
                {
                    //tạo dòng
                    DataRow newRow = dt2.NewRow();

                    // The descriptive columns come from the first source row of each maloai only;
                    // later rows of the same maloai add to the amounts, and their tenloai, kho and
                    // diengiai are not read into the summary.
                    newRow["maloai"] = row["maloai"];
                    newRow["tenloai"] = row["tenloai"];
                    newRow["kho"] = row["kho"];
                    newRow["diengiai"] = row["diengiai"];
                    // A null doituong is read as 0 and so lands in the thuphi bucket. Codes 1, 2
                    // and 4 have their own buckets, and any other value, such as 3, goes to khac.
                    // Every branch sets all ten bucket columns, so none of them is DBNull
                    // afterwards.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")//thu phí
                    {
                        newRow["slthuphi"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        // Amount is thanhtien minus miengiam with nulls as 0; thanhtien 150000 and
                        // miengiam 20000 give 130000.
                        newRow["thuphi"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")//bhyt
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        // A null bhyt_thanh is read as 0 and so takes this branch, which uses
                        // thanhtien minus miengiam.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            newRow["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            // The comparison with "CV" is exact and case-sensitive, and a null kho
                            // is read as "0", so it never matches.
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                // When vanchuyen is "1" this row adds nothing to bhyt. A null
                                // vanchuyen is read as 0 and takes the thanhtien minus miengiam
                                // path.
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")//thu phí
                                {
                                    newRow["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    newRow["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // The computation is soluong × ((giabh × ptthu% + chenhlech) −
                                // miengiam × ptthu%), so miengiam is scaled by ptthu and also
                                // multiplied by soluong. With soluong 2, giabh 100000, ptthu 80,
                                // chenhlech 5000 and miengiam 1000, this gives 2 × ((80000 + 5000)
                                // − 800) = 168400.
                                newRow["bhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        // Quantity is counted only when the computed amount is non-zero, so a row
                        // that contributes 0 (for example CV with vanchuyen "1") adds neither
                        // quantity nor money.
                        if (Convert.ToDouble(newRow["bhyt"] == DBNull.Value ? 0 : newRow["bhyt"]) != 0)
                        {
                            newRow["slbhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            newRow["slbhyt"] = Convert.ToDouble(0);
                        }
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")//treem
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        // Uses the same three-way rule as bhyt, but the result goes to the treem
                        // columns and the bhyt columns stay 0.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            newRow["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")//thu phí
                                {
                                    newRow["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    newRow["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                newRow["treem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        if (Convert.ToDouble(newRow["treem"] == DBNull.Value ? 0 : newRow["treem"]) != 0)
                        {
                            newRow["sltreem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            newRow["sltreem"] = Convert.ToDouble(0);
                        }
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")//ksk
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        // ksk and khac take the plain thanhtien minus miengiam amount, with no
                        // bhyt_thanh, kho or vanchuyen checks.
                        newRow["slksk"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        newRow["ksk"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else//khac
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        newRow["khac"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                    }
                    // After the row is added, the key is recorded and n is incremented, which
                    // keeps n equal to dt2.Rows.Count for the accumulation branch.
                    dt2.Rows.Add(newRow);

                    // Each key is appended with a trailing comma, which keeps the list in the
                    // ",key," shape that the membership test relies on.
                    sMaloai = sMaloai + row["maloai"]?.ToString() + ",";
                    n = n + 1;
                }
                else
                {
                    // Later rows add into dt2.Rows[n - 1], the most recently created row. That row
                    // belongs to the current maloai only when all rows sharing a maloai arrive one
                    // after another in dt; rows in between with another maloai would make a
                    // returning key add into that other category's row.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")//thu phí
                    {
                        dt2.Rows[n - 1]["slthuphi"] = Convert.ToDouble(dt2.Rows[n - 1]["slthuphi"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["slthuphi"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        // Running totals: if the row already holds thuphi 130000 and the next row
                        // has thanhtien 50000 and miengiam 0, the total becomes 180000 and
                        // slthuphi grows by that row's soluong.
                        dt2.Rows[n - 1]["thuphi"] = Convert.ToDouble(dt2.Rows[n - 1]["thuphi"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["thuphi"]) + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")//bhyt
                    {
                        // bhytt is computed the same way as in the first-row branch, so the first and
                        // later rows of a category follow the same rules.
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")//thu phí
                                {
                                    bhytt = Convert.ToDouble(0);
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        // Same rule as for a new row: a zero amount adds neither quantity nor
                        // money, so slbhyt counts only items that actually produced a bhyt amount.
                        if (bhytt != 0)
                        {
                            // No DBNull guard is needed here, because every new dt2 row has slbhyt
                            // and bhyt set to a number in whichever branch created it.
                            dt2.Rows[n - 1]["slbhyt"] = Convert.ToDouble(dt2.Rows[n - 1]["slbhyt"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            dt2.Rows[n - 1]["bhyt"] = Convert.ToDouble(dt2.Rows[n - 1]["bhyt"]) + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")//treem
                    {
                        // The local is named bhytt, but in this branch it carries the treem amount
                        // and is added to the treem columns only.
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                // Unlike the other branches, this read has no DBNull guard, but
                                // DBNull.ToString() returns an empty string, which is not "1", so
                                // a null vanchuyen still takes the thanhtien minus miengiam path.
                                if (row["vanchuyen"].ToString() == "1")//thu phí
                                {
                                    bhytt = Convert.ToDouble(0);
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        if (bhytt != 0)
                        {

                            dt2.Rows[n - 1]["sltreem"] = Convert.ToDouble(dt2.Rows[n - 1]["sltreem"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["sltreem"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            dt2.Rows[n - 1]["treem"] = Convert.ToDouble(dt2.Rows[n - 1]["treem"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["treem"]) + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")//ksk
                    {
                        // ksk and khac rows always add their quantity, even when the amount is
                        // zero, unlike bhyt and treem.
                        dt2.Rows[n - 1]["slksk"] = Convert.ToDouble(dt2.Rows[n - 1]["slksk"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["slksk"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dt2.Rows[n - 1]["ksk"] = Convert.ToDouble(dt2.Rows[n - 1]["ksk"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["ksk"]) + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else//khac
                    {
                        dt2.Rows[n - 1]["slkhac"] = Convert.ToDouble(dt2.Rows[n - 1]["slkhac"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["slkhac"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dt2.Rows[n - 1]["khac"] = Convert.ToDouble(dt2.Rows[n - 1]["khac"] == DBNull.Value ? 0 : dt2.Rows[n - 1]["khac"]) + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                }
            }
            // The filter keeps only categories whose five amounts sum to more than zero, so zero
            // or negative totals drop out of the view. It is set on the DefaultView only: dt2.Rows
            // still holds every category, and only readers that go through the default view see
            // the narrowed set.
            dt2.DefaultView.RowFilter = " thuphi + bhyt + treem + ksk + khac > 0 ";

            DataTable dtSort = new DataTable();
            DataView view;
            view = dtrptBanDau.DefaultView;
            // Sorting on madvmaloai puts all rows with the same key next to each other, which the
            // second loop's add-to-last-row step needs. The descending order also decides the
            // order of rows in the per-department table.
            view.Sort = "madvmaloai desc";
            dtSort = view.ToTable();

            //---phan theo khoa

            DataTable dt3 = new DataTable();
            // Same layout as the per-category table plus madv and tendv, with one row per distinct
            // madvmaloai value instead of per maloai.
            dt3.Columns.Add("maloai");
            dt3.Columns.Add("tenloai");
            dt3.Columns.Add("kho");
            dt3.Columns.Add("diengiai");
            dt3.Columns.Add("madv");
            dt3.Columns.Add("tendv");
            dt3.Columns.Add("slthuphi", typeof(double));
            dt3.Columns.Add("thuphi", typeof(double));
            dt3.Columns.Add("slbhyt", typeof(double));
            dt3.Columns.Add("bhyt", typeof(double));
            dt3.Columns.Add("sltreem", typeof(double));
            dt3.Columns.Add("treem", typeof(double));
            dt3.Columns.Add("slksk", typeof(double));
            dt3.Columns.Add("ksk", typeof(double));
            dt3.Columns.Add("slkhac", typeof(double));
            dt3.Columns.Add("khac", typeof(double));

            // sMaloaikhoa and m play the same roles as sMaloai and n in the first pass: seen keys
            // in comma-terminated form, and the count of rows added to dt3.
            String sMaloaikhoa = "";
            int m = 0;

            foreach (DataRow row in dtSort.Rows)
            {
                // Same whole-value comma test as the first pass, but keyed on madvmaloai; because
                // dtSort is sorted on that column, a key cannot reappear after a different one.
                if (("," + sMaloaikhoa).Contains("," + row["madvmaloai"].ToString() + ",") == false)
                {
                    //tạo dòng
                    DataRow newRow = dt3.NewRow();

                    newRow["maloai"] = row["maloai"];
                    newRow["tenloai"] = row["tenloai"];
                    newRow["kho"] = row["kho"];
                    newRow["diengiai"] = row["diengiai"];
                    // madv and tendv, like the other descriptive columns, are taken from the first
                    // sorted row of each key.
                    newRow["madv"] = row["madv"];
                    newRow["tendv"] = row["tendv"];
                    // Bucket selection and amount rules repeat those of the per-category pass line
                    // for line, so both summaries give the same totals for the same source rows.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")//thu phí
                    {
                        newRow["slthuphi"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        newRow["thuphi"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")//bhyt
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            newRow["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")//thu phí
                                {
                                    newRow["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    newRow["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // Same quantity-scaled computation with ptthu, chenhlech and
                                // miengiam as in the per-category table.
                                newRow["bhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        if (Convert.ToDouble(newRow["bhyt"] == DBNull.Value ? 0 : newRow["bhyt"]) != 0)
                        {
                            newRow["slbhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            newRow["slbhyt"] = Convert.ToDouble(0);
                        }
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")//treem
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            newRow["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")//thu phí
                                {
                                    newRow["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    newRow["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                newRow["treem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        if (Convert.ToDouble(newRow["treem"] == DBNull.Value ? 0 : newRow["treem"]) != 0)
                        {
                            newRow["sltreem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            newRow["sltreem"] = Convert.ToDouble(0);
                        }
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")//ksk
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        newRow["ksk"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        newRow["slkhac"] = Convert.ToDouble(0);
                        newRow["khac"] = Convert.ToDouble(0);
                    }
                    else//khac
                    {
                        newRow["slthuphi"] = Convert.ToDouble(0);
                        newRow["thuphi"] = Convert.ToDouble(0);
                        newRow["slbhyt"] = Convert.ToDouble(0);
                        newRow["bhyt"] = Convert.ToDouble(0);
                        newRow["sltreem"] = Convert.ToDouble(0);
                        newRow["treem"] = Convert.ToDouble(0);
                        newRow["slksk"] = Convert.ToDouble(0);
                        newRow["ksk"] = Convert.ToDouble(0);
                        newRow["slkhac"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        newRow["khac"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                    }
                    // Adding the row, recording its key and incrementing m keep dt3.Rows[m - 1]
                    // pointing at the row for the current key.
                    dt3.Rows.Add(newRow);

                    sMaloaikhoa = sMaloaikhoa + row["madvmaloai"]?.ToString() + ",";
                    m = m + 1;
                }
                else
                {
                    // Thanks to the sort, dt3.Rows[m - 1] here is always the row created for this
                    // row's madvmaloai.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")//thu phí
                    {
                        dt3.Rows[m - 1]["slthuphi"] = Convert.ToDouble(dt3.Rows[m - 1]["slthuphi"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["slthuphi"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dt3.Rows[m - 1]["thuphi"] = Convert.ToDouble(dt3.Rows[m - 1]["thuphi"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["thuphi"]) + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")//bhyt
                    {
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")//thu phí
                                {
                                    bhytt = Convert.ToDouble(0);
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        // A zero bhyt amount adds nothing, as in the first pass.
                        if (bhytt != 0)
                        {
                            dt3.Rows[m - 1]["slbhyt"] = Convert.ToDouble(dt3.Rows[m - 1]["slbhyt"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            dt3.Rows[m - 1]["bhyt"] = Convert.ToDouble(dt3.Rows[m - 1]["bhyt"]) + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")//treem
                    {
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")//ngoai tinh
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")//khoa phòng CĐT
                            {
                                // The unguarded read behaves like the guarded ones, since
                                // DBNull.ToString() is empty and never equals "1".
                                if (row["vanchuyen"].ToString() == "1")//thu phí
                                {
                                    bhytt = Convert.ToDouble(0);
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"])) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        if (bhytt != 0)
                        {

                            dt3.Rows[m - 1]["sltreem"] = Convert.ToDouble(dt3.Rows[m - 1]["sltreem"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["sltreem"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            dt3.Rows[m - 1]["treem"] = Convert.ToDouble(dt3.Rows[m - 1]["treem"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["treem"]) + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")//ksk
                    {
                        dt3.Rows[m - 1]["slksk"] = Convert.ToDouble(dt3.Rows[m - 1]["slksk"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["slksk"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dt3.Rows[m - 1]["ksk"] = Convert.ToDouble(dt3.Rows[m - 1]["ksk"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["ksk"]) + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else//khac
                    {
                        dt3.Rows[m - 1]["slkhac"] = Convert.ToDouble(dt3.Rows[m - 1]["slkhac"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["slkhac"]) + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dt3.Rows[m - 1]["khac"] = Convert.ToDouble(dt3.Rows[m - 1]["khac"] == DBNull.Value ? 0 : dt3.Rows[m - 1]["khac"]) + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                }
            }
            // Same positive-total filter as for the per-category table, and likewise applied to
            // the view only, not to dt3.Rows.
            dt3.DefaultView.RowFilter = " thuphi + bhyt + treem + ksk + khac > 0 ";

            // Table names are how consumers of the DataSet find each summary. The pre-sort copy
            // and the sorted table are not added, so the DataSet holds exactly these two tables.
            dt2.TableName = "rpttonghop";
            ds.Tables.Add(dt2);
            dt3.TableName = "rpttonghoptheokhoa";
            ds.Tables.Add(dt3);
            return ds;
        }
        #endregion
    }
}
