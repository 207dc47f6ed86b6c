/*
 * Builds two report DataSets from PostgreSQL rows of service orders and receipts. Each sums
 * quantities and amounts per service type and splits them across five patient-category columns:
 * thuphi for category 0, bhyt for 1, treem for 2, ksk for 4 and khac for the rest.
 * RptChiPhiCLSTheoSoBL takes its SQL from a ReportChiPhi object and does the grouping and money
 * arithmetic in C#. RptChenhLechCLS builds its own SQL and lets the database group per service and
 * price. Both methods overwrite the class's shared ds, da and dt fields on each call and run on
 * the shared conn field, which must be usable before either is called.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns one summary row per maloai for the receipts chosen by the filters, with a
        /// quantity and an amount per patient category. The query rows are read in order and folded
        /// into dtLoaiCLS. The first row of a new maloai creates the summary row and fills all ten
        /// numeric columns, and later rows of the same maloai add into that row. Null values read
        /// from the query count as 0 throughout, so a row with a null doituong lands in the thuphi
        /// columns.
        /// </summary>
        public DataSet RptChiPhiCLSTheoSoBL(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, string sobl, string quyenbl, string khct)
        {
            // Fresh objects replace the shared fields, so a DataSet returned by an earlier call is
            // not refilled or altered by this one.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            int iThamSoPhiVC = System.Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));
            // The SQL text comes from ReportChiPhi, built with iNoiTru, madv, sobl, quyenbl, khct
            // and this report's name. The command below binds parameters by name, so the
            // placeholders in that SQL must use the names added here to receive these values.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, 2, madv, "", sobl, quyenbl, khct, "", "", "", "", "", "", "RptChiPhiCLSTheoSoBL");
            string sqlKQ = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(sqlKQ, conn);
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = madv;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = sobl;
            // The quyenbl value is bound under the name quyen, not quyenbl.
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = quyenbl;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = khct;

            da.SelectCommand = cmd;

            try
            {
                // Any NpgsqlException is passed on to the caller, so a failed query ends the
                // method without returning a DataSet.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // Receipt lines with no service price and no insured price are dropped before
            // grouping. A null price counts as 0.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            // ToTable copies only the rows that pass the filter into a new table, so the loop
            // below works on filtered rows and not on the raw result. Example: a row with dongia 0
            // and giabh 50000 sums to 50000 and is kept.
            dt = dt.DefaultView.ToTable();
            dt.Columns.Add("tongtien");

            // Summary table with one row per maloai. The maloai, tenloai, kho and diengiai values
            // are copied from the first query row of that type, and later rows never change them.
            DataTable dtLoaiCLS = new DataTable();
            dtLoaiCLS.Columns.Add("maloai");
            dtLoaiCLS.Columns.Add("tenloai");
            dtLoaiCLS.Columns.Add("kho");
            dtLoaiCLS.Columns.Add("diengiai");

            // Each category has a quantity column (sl prefix) and an amount column. Both are typed
            // as double so the accumulation code can convert and add them and the view filter at
            // the end can sum them.
            dtLoaiCLS.Columns.Add("slthuphi", typeof(double));
            dtLoaiCLS.Columns.Add("thuphi", typeof(double));
            dtLoaiCLS.Columns.Add("slbhyt", typeof(double));
            dtLoaiCLS.Columns.Add("bhyt", typeof(double));
            dtLoaiCLS.Columns.Add("sltreem", typeof(double));
            dtLoaiCLS.Columns.Add("treem", typeof(double));
            dtLoaiCLS.Columns.Add("slksk", typeof(double));
            dtLoaiCLS.Columns.Add("ksk", typeof(double));
            dtLoaiCLS.Columns.Add("slkhac", typeof(double));
            dtLoaiCLS.Columns.Add("khac", typeof(double));

            // maLoai holds each maloai already summarised as a comma-terminated list. i counts the
            // rows added to dtLoaiCLS, so Rows[i - 1] is always the latest summary row.
            string maLoai = "";
            int i = 0;
            // Accumulation always goes to the latest summary row, so the query rows must arrive
            // grouped by maloai for each code's totals to land in its own row.
            foreach (DataRow row in dt.Rows)
            {
                // Prefixing a comma makes the test match whole codes only. Example: with maLoai
                // "12,3," the searched text is ",12,3,". Code 3 gives ",3," and matches, while
                // code 2 gives ",2," and does not match inside ",12,".
                if (!("," + maLoai).Contains("," + row["maloai"].ToString() + ","))
                {
                    DataRow rowNew = dtLoaiCLS.NewRow();
                    rowNew["maloai"] = row["maloai"];
                    rowNew["tenloai"] = row["tenloai"];
                    rowNew["kho"] = row["kho"];
                    rowNew["diengiai"] = row["diengiai"];

                    // doituong is compared as text, so the values 0, 1, 2 and 4 choose the
                    // category, and any other value, including 3, goes to the khac columns.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")
                    {
                        rowNew["slthuphi"] = System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        // The amount for category 0 is thanhtien minus miengiam. The same formula
                        // is used for ksk and khac, and for categories 1 and 2 when bhyt_thanh is
                        // 0.
                        rowNew["thuphi"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        rowNew["slbhyt"] = System.Convert.ToDouble(0);
                        rowNew["bhyt"] = System.Convert.ToDouble(0);
                        rowNew["sltreem"] = System.Convert.ToDouble(0);
                        rowNew["treem"] = System.Convert.ToDouble(0);
                        rowNew["slksk"] = System.Convert.ToDouble(0);
                        rowNew["ksk"] = System.Convert.ToDouble(0);
                        rowNew["slkhac"] = System.Convert.ToDouble(0);
                        rowNew["khac"] = System.Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")
                    {
                        rowNew["slthuphi"] = System.Convert.ToDouble(0);
                        rowNew["thuphi"] = System.Convert.ToDouble(0);
                        // For categories 1 and 2, a bhyt_thanh of 0 or null takes thanhtien minus
                        // miengiam. Any other value sends the row through the kho test below.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            rowNew["bhyt"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            // Rows with kho CV use thanhtien minus miengiam, except when vanchuyen
                            // is 1, where the amount is 0.
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    rowNew["bhyt"] = System.Convert.ToDouble(0);
                                }
                                else
                                {
                                    rowNew["bhyt"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // Other kho values recompute the amount from the insured price:
                                // soluong × (giabh × ptthu% + chenhlech) − miengiam × ptthu%.
                                // Example: soluong 2, giabh 100000, ptthu 80, chenhlech 20000 and
                                // miengiam 10000 give 2 × (80000 + 20000) − 8000 = 192000.
                                rowNew["bhyt"] = (System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * (System.Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + System.Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01;
                            }
                        }
                        // The quantity is recorded only when the computed amount is non-zero, so a
                        // CV row with vanchuyen 1 adds neither amount nor count.
                        if (System.Convert.ToDouble(rowNew["bhyt"] == DBNull.Value ? 0 : rowNew["bhyt"]) != 0)
                        {
                            rowNew["slbhyt"] = System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            rowNew["slbhyt"] = System.Convert.ToDouble(0);
                        }
                        // The columns of the other categories are set to 0 rather than left null,
                        // so later additions and the final view filter always read numbers.
                        rowNew["sltreem"] = System.Convert.ToDouble(0);
                        rowNew["treem"] = System.Convert.ToDouble(0);
                        rowNew["slksk"] = System.Convert.ToDouble(0);
                        rowNew["ksk"] = System.Convert.ToDouble(0);
                        rowNew["slkhac"] = System.Convert.ToDouble(0);
                        rowNew["khac"] = System.Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")
                    {
                        rowNew["slthuphi"] = System.Convert.ToDouble(0);
                        rowNew["thuphi"] = System.Convert.ToDouble(0);
                        rowNew["slbhyt"] = System.Convert.ToDouble(0);
                        rowNew["bhyt"] = System.Convert.ToDouble(0);
                        // Category 2 uses the same three-way rule as category 1, writing into
                        // treem and sltreem instead.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            rowNew["treem"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    rowNew["treem"] = System.Convert.ToDouble(0);
                                }
                                else
                                {
                                    rowNew["treem"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                rowNew["treem"] = (System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * (System.Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + System.Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01;
                            }
                        }

                        // As for bhyt, the count is set only when the amount is non-zero.
                        if (System.Convert.ToDouble(rowNew["treem"] == DBNull.Value ? 0 : rowNew["treem"]) != 0)
                        {
                            rowNew["sltreem"] = System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            rowNew["sltreem"] = System.Convert.ToDouble(0);
                        }
                        rowNew["slksk"] = System.Convert.ToDouble(0);
                        rowNew["ksk"] = System.Convert.ToDouble(0);
                        rowNew["slkhac"] = System.Convert.ToDouble(0);
                        rowNew["khac"] = System.Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")
                    {
                        // Category 4 uses thanhtien minus miengiam directly, with no bhyt_thanh or
                        // kho test.
                        rowNew["slthuphi"] = System.Convert.ToDouble(0);
                        rowNew["thuphi"] = System.Convert.ToDouble(0);
                        rowNew["slbhyt"] = System.Convert.ToDouble(0);
                        rowNew["bhyt"] = System.Convert.ToDouble(0);
                        rowNew["sltreem"] = System.Convert.ToDouble(0);
                        rowNew["treem"] = System.Convert.ToDouble(0);
                        rowNew["slksk"] = System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        rowNew["ksk"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        rowNew["slkhac"] = System.Convert.ToDouble(0);
                        rowNew["khac"] = System.Convert.ToDouble(0);
                    }
                    else
                    {
                        // Every remaining doituong value, 3 included, is summed into slkhac and
                        // khac.
                        rowNew["slthuphi"] = System.Convert.ToDouble(0);
                        rowNew["thuphi"] = System.Convert.ToDouble(0);
                        rowNew["slbhyt"] = System.Convert.ToDouble(0);
                        rowNew["bhyt"] = System.Convert.ToDouble(0);
                        rowNew["sltreem"] = System.Convert.ToDouble(0);
                        rowNew["treem"] = System.Convert.ToDouble(0);
                        rowNew["slksk"] = System.Convert.ToDouble(0);
                        rowNew["ksk"] = System.Convert.ToDouble(0);
                        rowNew["slkhac"] = System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        rowNew["khac"] = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                    }

                    // The row is added before its code is appended to maLoai and before i is
                    // advanced. This keeps Rows[i - 1] pointing at it for the next rows of the
                    // same maloai.
                    dtLoaiCLS.Rows.Add(rowNew);
                    maLoai += row["maloai"]?.ToString() + ",";
                    i++;
                }
                else
                {
                    // Later rows of a known maloai add into the latest summary row. For categories
                    // 0 and 4 and the rest, the quantity and amount are always added, even when
                    // the amount is 0.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")
                    {
                        dtLoaiCLS.Rows[i - 1]["slthuphi"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["slthuphi"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["slthuphi"]) + System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dtLoaiCLS.Rows[i - 1]["thuphi"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["thuphi"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["thuphi"]) + (System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")
                    {
                        // tien is worked out with the same rules as in the first-row branch. It is
                        // added only when non-zero, so a zero amount also leaves the count
                        // unchanged.
                        double tien = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            tien = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    tien = System.Convert.ToDouble(0);
                                }
                                else
                                {
                                    tien = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                tien = (System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * (System.Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + System.Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01;
                            }
                        }

                        if (tien != 0)
                        {
                            // No DBNull test is needed here because the first-row branch always
                            // sets slbhyt and bhyt to a number.
                            dtLoaiCLS.Rows[i - 1]["slbhyt"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["slbhyt"]) + System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            dtLoaiCLS.Rows[i - 1]["bhyt"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["bhyt"]) + tien;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")
                    {
                        double tien = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            tien = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                // vanchuyen is read here without a null test. A DBNull value
                                // prints as an empty string, which is not 1, so it takes the same
                                // path as in the other branches.
                                if (row["vanchuyen"].ToString() == "1")
                                {
                                    tien = System.Convert.ToDouble(0);
                                }
                                else
                                {
                                    tien = System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // Same insured-price formula as in the first-row branch.
                                tien = (System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]) * (System.Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01 + System.Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]) * System.Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01;
                            }
                        }

                        if (tien != 0)
                        {
                            dtLoaiCLS.Rows[i - 1]["sltreem"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["sltreem"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["sltreem"]) + System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            dtLoaiCLS.Rows[i - 1]["treem"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["treem"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["treem"]) + tien;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")
                    {
                        // ksk and khac accumulate like thuphi: the quantity, plus thanhtien minus
                        // miengiam for each row.
                        dtLoaiCLS.Rows[i - 1]["slksk"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["slksk"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["slksk"]) + System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dtLoaiCLS.Rows[i - 1]["ksk"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["ksk"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["ksk"]) + (System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else
                    {
                        dtLoaiCLS.Rows[i - 1]["slkhac"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["slkhac"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["slkhac"]) + System.Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dtLoaiCLS.Rows[i - 1]["khac"] = System.Convert.ToDouble(dtLoaiCLS.Rows[i - 1]["khac"] == DBNull.Value ? 0 : dtLoaiCLS.Rows[i - 1]["khac"]) + (System.Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"]) - System.Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                }
            }
            // The filter sits on the DefaultView only, and the table added to the DataSet still
            // holds every row. Types whose five amounts total 0 or less are hidden only from
            // readers that go through DefaultView.
            dtLoaiCLS.DefaultView.RowFilter = " thuphi + bhyt + treem + ksk + khac > 0 ";
            // Both methods name their result table rpttonghop.
            dtLoaiCLS.TableName = "rpttonghop";
            ds.Tables.Add(dtLoaiCLS);
            return ds;
        }

        /// <summary>
        /// Returns one row per service and price combination, with a quantity and an amount per
        /// patient category, all computed in SQL. noitru picks how order rows are matched to
        /// receipts. madonvi and maloai add filters only when non-empty, and the date range plus
        /// thangkt and namkt limit the receipts.
        /// </summary>
        public DataSet RptChenhLechCLS(int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, string madonvi)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            dtTemp = new DataTable();

            string sql = "";
            string dk = "";
            string userId = "";

            // noitru 2 matches only on mabn. noitru 0 also requires ls.makb = tc.makb and
            // tc.noitru = 0. Any other value matches ls.maba to tc.makb and requires tc.noitru to
            // equal it; for example, noitru 1 appends "tc.noitru = 1".
            if (noitru == 2)
            {
                dk = " AND ls.mabn = tc.mabn ";
            }
            else
            {
                if (noitru == 0)
                {
                    dk = " AND ls.mabn = tc.mabn AND ls.makb = tc.makb AND tc.noitru = " + noitru;
                }
                else
                {
                    dk = " AND ls.mabn = tc.mabn AND ls.maba = tc.makb AND tc.noitru = " + noitru;
                }
            }
            // An empty madonvi adds no unit condition. Otherwise rows are limited to ls.madv equal
            // to the bound madonvi.
            if (madonvi.Equals(""))
            {
                userId = "";
            }
            else
            {
                userId = " AND ls.madv = :madonvi ";
            }
            // An empty maloai reports every type. Otherwise the second query adds loai.maloai =
            // :maloai.
            if (maloai.Equals(""))
            {
                // The inner query sums per service, type and price, and dongia, chenhlech and
                // giabh are in GROUP BY, so one service sold at two prices yields two rows. Each
                // count sums soluong only for rows whose dmls.macha is empty or whose dongia is
                // positive, while each amount sums all rows of its category. thuphi, ksk and khac
                // use soluong × dongia, and bhyt and treem use soluong × chenhlech. dt.bhyt 3
                // belongs to no column. The outer query shows zero counts and amounts as NULL,
                // while sltong and tong add them as 0.
                sql = "SELECT maloai, tenloai, kho, macls, tencls, giabh, giadv, chenhlech, " +
                                "    NULLIF(slthuphi,0) AS slthuphi, NULLIF(thuphi,0) AS thuphi, " +
                                "    NULLIF(slbhyt,0) AS slbhyt, NULLIF(bhyt,0) AS bhyt, " +
                                "    NULLIF(sltreem,0) AS sltreem, NULLIF(treem,0) AS treem, " +
                                "    NULLIF(slksk,0) AS slksk, NULLIF(ksk,0) AS ksk, " +
                                "    NULLIF(slkhac,0) AS slkhac, NULLIF(khac,0) AS khac, " +
                                "    COALESCE(slthuphi,0) + COALESCE(slbhyt,0) + COALESCE(sltreem,0) + COALESCE(slksk,0) + COALESCE(slkhac,0) AS sltong, " +
                                "    thuphi + bhyt + treem + ksk + khac AS tong " +
                                "FROM ( " +
                                "    SELECT dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.giabh, ls.dongia as giadv, ls.chenhlech, " +
                                "            SUM(CASE WHEN dt.bhyt = 0 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slthuphi, " +
                                "            COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.soluong*ls.dongia END),0) AS thuphi, " +
                                "            SUM(CASE WHEN dt.bhyt = 1 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slbhyt, " +
                                "            COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN ls.soluong*ls.chenhlech END),0) AS bhyt, " +
                                "            SUM(CASE WHEN dt.bhyt = 2 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS sltreem, " +
                                "            COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN ls.soluong*ls.chenhlech END),0) AS treem, " +
                                "            SUM(CASE WHEN dt.bhyt = 4 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) as slksk, " +
                                "            COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.soluong*ls.dongia END),0) AS ksk, " +
                                "            SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slkhac, " +
                                "            COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.soluong*dongia END),0) AS khac " +
                                "      FROM current.chidinhcls ls, current.thuchi tc, " +
                                "          current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai " +
                                "      WHERE ls.soctvp = tc.soct " +
                                "          AND ls.loaixn = tc.loai " +
                                "          AND ls.madt = dt.madt " +
                                "          AND ls.macls = dmls.macls " +
                                "          AND ls.xoa = 0 " +
                                "          AND dmls.maloai = loai.maloai " +
                                "          AND ls.dichvu = 1 " + dk + userId +
                                "         AND tc.xoa = 0 " +
                                "          AND tc.ngayct::date >= :ngaybd " +
                                "          AND tc.ngayct::date <= :ngaykt " +
                                "          AND tc.thangkt = :thangkt " +
                                "          AND tc.namkt = :namkt " +
                                "      GROUP BY dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia, ls.chenhlech,ls.giabh " +
                                ") chitiet " +
                                "ORDER BY kho ";
            }
            else
            {
                // With a maloai given, every amount is soluong × chenhlech. The ksk and khac
                // counts include every row of their category without the macha or dongia test; the
                // other columns follow the query above.
                sql = "SELECT maloai, tenloai, kho, macls, tencls, giabh, giadv, chenhlech, " +
                               "    NULLIF(slthuphi,0) AS slthuphi, NULLIF(thuphi,0) AS thuphi, " +
                               "    NULLIF(slbhyt,0) AS slbhyt, NULLIF(bhyt,0) AS bhyt, " +
                               "    NULLIF(sltreem,0) AS sltreem, NULLIF(treem,0) AS treem, " +
                               "    NULLIF(slksk,0) AS slksk, NULLIF(ksk,0) AS ksk, " +
                               "    NULLIF(slkhac,0) AS slkhac, NULLIF(khac,0) AS khac, " +
                               "    COALESCE(slthuphi,0) + COALESCE(slbhyt,0) + COALESCE(sltreem,0) + COALESCE(slksk,0) + COALESCE(slkhac,0) AS sltong, " +
                               "    thuphi + bhyt + treem + ksk + khac AS tong " +
                               "FROM ( " +
                               " SELECT dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.giabh, ls.dongia as giadv, ls.chenhlech, " +
                               "            SUM(CASE WHEN dt.bhyt = 0 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slthuphi, " +
                               "            COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.soluong*ls.chenhlech END),0) AS thuphi, " +
                               "            SUM(CASE WHEN dt.bhyt = 1 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slbhyt, " +
                               "            COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN ls.soluong*ls.chenhlech END),0) AS bhyt, " +
                               "            SUM(CASE WHEN dt.bhyt = 2 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS sltreem, " +
                               "            COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN ls.soluong*ls.chenhlech END),0) AS  treem, " +
                               "            SUM(CASE WHEN dt.bhyt = 4 THEN ls.soluong END) as slksk, " +
                               "            COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.soluong*ls.chenhlech END),0) AS ksk, " +
                               "            SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.soluong END) AS slkhac, " +
                               "            COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.soluong*ls.chenhlech END),0) AS khac " +
                               "      FROM current.chidinhcls ls, current.thuchi tc, " +
                               "          current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai " +
                               "      WHERE ls.soctvp = tc.soct " +
                               "          AND ls.loaixn = tc.loai " +
                               "          AND ls.madt = dt.madt " +
                               "          AND ls.macls = dmls.macls " +
                               "          AND ls.xoa = 0 " +
                               "          AND dmls.maloai = loai.maloai " +
                               "          AND loai.maloai = :maloai " +
                               "          AND ls.dichvu = 1 " + dk + userId +
                               "         AND tc.xoa = 0 " +
                               "          AND tc.ngayct::date >= :ngaybd " +
                               "          AND tc.ngayct::date <= :ngaykt " +
                               "          AND tc.thangkt = :thangkt " +
                               "          AND tc.namkt = :namkt " +
                               "      GROUP BY dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia, ls.chenhlech,ls.giabh " +
                               ") chitiet " +
                               "ORDER BY kho ";
            }
            // Parameters are matched by name to the :name placeholders in whichever SQL text was
            // chosen.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlDbType.Varchar)).Value = maloai;
            cmd.Parameters.Add(new NpgsqlParameter("madonvi", NpgsqlDbType.Varchar)).Value = madonvi;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            da.SelectCommand = cmd;

            try
            {
                // As in the first method, an NpgsqlException is passed on to the caller.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // Keeps rows where at least one amount column is non-zero.
            dt.DefaultView.RowFilter = "thuphi <> 0 OR bhyt <> 0 OR treem <> 0 OR ksk <> 0 OR khac <> 0";
            // Unlike the first method, ToTable copies only the kept rows, so the returned table
            // itself is filtered, not just its view.
            dtTemp = dt.DefaultView.ToTable();
            dtTemp.TableName = "rpttonghop";
            ds.Tables.Add(dtTemp);
            return ds;
        }
    }
}
