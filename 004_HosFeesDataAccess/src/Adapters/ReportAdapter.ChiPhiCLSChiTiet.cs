/*
 * Builds a DataSet of two summary tables from one parameterized query whose SQL text comes from a
 * ReportChiPhi object. Rows whose price parts add to zero are dropped first. The remaining rows
 * are then folded into group rows that hold a quantity and an amount for each of five patient
 * categories, chosen by doituong, plus their sums. The folding runs twice: once keyed by macls
 * over rows in query order, and once keyed by madvmacls over a copy sorted on that key. Groups
 * whose total is not positive are filtered out of both tables. The method works through the ds,
 * da, dt, cmd and sqlCHIPHI fields and the conn connection of the partial ReportAdapter class
 * rather than through locals.
 */
namespace HosFees.DataAccess.Adapters
{
    using System.Data;
    using Npgsql;
    using NpgsqlTypes;
    using System;
    using LibraryApp;

    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns ds holding tables rpttonghop and rpttonghoptheokhoa. ngaybd, ngaykt, thangkt and
        /// namkt are only bound as query parameters. iNoiTru, iLoaiBienLai, madv and loai also go
        /// into the ReportChiPhi that supplies the SQL text, so they can change which query runs.
        /// When the query returns no rows, both tables come back with their columns but no rows.
        /// </summary>
        public DataSet RptChiPhiCLSChiTiet(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string loai, int iNoiTru, int iLoaiBienLai, string madv)
        {
            // ds, da and dt are fields of the class, not locals. Each call replaces them with
            // fresh objects, and all calls on one instance share them.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            int iVanChuyenTuThong = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));
            // The SQL text is read from sSQLKQ of this ReportChiPhi, which is built from iNoiTru,
            // iLoaiBienLai, madv, loai and the report name. Every other constructor argument is an
            // empty string.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, "", "", "", "", "", loai, "", "", "", "", "RptChiPhiCLSChiTiet");
            string strsqlkb = sqlCHIPHI.sSQLKQ;
            // The command runs on the class's conn field. The parameter names added below must
            // match the placeholders in that SQL text; note that loai is bound under the name
            // maloai.
            cmd = new NpgsqlCommand(strsqlkb, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlDbType.Varchar)).Value = loai;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = madv;
            // Both dates are bound as timestamps, so any time-of-day part of ngaybd and ngaykt
            // reaches the query as given. thangkt and namkt go in as text.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Timestamp)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Timestamp)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // Fill opens conn if it is closed and closes it again afterwards, so the caller does
            // not need to hand over an open connection.
            da.SelectCommand = cmd;
            // A database error during Fill propagates to the caller as an NpgsqlException. Nothing
            // below runs in that case, so no partly built DataSet is returned.
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }            
            // ISNULL reads a null price part as 0, and a row is kept only if dongia + giabh +
            // chenhlech is not zero. Example: dongia 0, giabh null and chenhlech 0 sum to 0, so
            // the row is dropped. Dongia 30000 with the rest null sums to 30000, so it stays.
            // Parts that cancel, such as 5000 and -5000, also drop the row.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0) + ISNULL(chenhlech, 0)) <> 0 ";
            // ToTable copies only the rows that pass the filter into a new table, which replaces
            // dt. Both grouping passes below work from this filtered data.
            dt = dt.DefaultView.ToTable();
            dt.Columns.Add("tongtien");
            // dtKetQua1 is a separate copy of the filtered rows, kept for the second pass. That
            // pass re-sorts it by madvmacls without changing the order of dt.
            DataTable dtKetQua1 = dt.Copy();
            dtKetQua1.TableName = "rptBanDau";
            // Result table for the first pass, one row per macls group. The first eight columns
            // are untyped, so they hold the values copied from a group's first row as strings; the
            // remaining columns are double.
            DataTable dtKetQua = new DataTable();
            dtKetQua.Columns.Add("maloai");
            dtKetQua.Columns.Add("tenloai");
            dtKetQua.Columns.Add("macls");
            dtKetQua.Columns.Add("tencls");
            dtKetQua.Columns.Add("kho");
            dtKetQua.Columns.Add("diengiai");
            dtKetQua.Columns.Add("madv");
            dtKetQua.Columns.Add("tendv");
            // Quantity and amount pairs per category follow: thuphi for doituong 0, bhyt for 1,
            // treem for 2, ksk for 4 and khac for any other value. sltong and tong hold the sums
            // of the five quantities and the five amounts.
            dtKetQua.Columns.Add("slthuphi", typeof(double));
            dtKetQua.Columns.Add("thuphi", typeof(double));
            dtKetQua.Columns.Add("slbhyt", typeof(double));
            dtKetQua.Columns.Add("bhyt", typeof(double));
            dtKetQua.Columns.Add("sltreem", typeof(double));
            dtKetQua.Columns.Add("treem", typeof(double));
            dtKetQua.Columns.Add("slksk", typeof(double));
            dtKetQua.Columns.Add("ksk", typeof(double));
            dtKetQua.Columns.Add("slkhac", typeof(double));
            dtKetQua.Columns.Add("khac", typeof(double));
            dtKetQua.Columns.Add("sltong", typeof(double));
            dtKetQua.Columns.Add("tong", typeof(double));

            // dsMaCLS records every macls that already has a row, each wrapped as '_code_' and
            // followed by a comma. The wrapping keeps a short code from matching inside a longer
            // one, so '_A1_' is not found in '_A12_',.
            string dsMaCLS = "";
            string maCLS = "";
            // sodong counts the rows added to dtKetQua, so sodong - 1 is always the index of the
            // most recently created group.
            int sodong = 0;
            // Rows are read in the order the query returned them. A row with a new macls starts a
            // group. Any other row is added to the last group created, not looked up by its code,
            // so the totals are right only when all rows of one macls arrive one after another.
            // Example: codes A, A, B, A put the fourth row's values into the B group.
            foreach (DataRow dr in dt.Rows)
            {
                maCLS = dr["macls"].ToString();
                // DBNull.ToString gives an empty string, so every row with a null macls falls into
                // one shared group recorded as '__'.
                if (!dsMaCLS.Contains("'_" + dr["macls"].ToString() + "_'"))
                {
                    // The new row takes its descriptive columns from the first row of its group.
                    // Later rows of the group only add to the numeric columns.
                    DataRow dr1 = dtKetQua.NewRow();//add dong
                    dr1["maloai"] = dr["maloai"];
                    dr1["tenloai"] = dr["tenloai"];
                    dr1["macls"] = dr["macls"];
                    dr1["tencls"] = dr["tencls"];
                    dr1["kho"] = dr["kho"];
                    dr1["diengiai"] = dr["diengiai"];
                    dr1["madv"] = dr["madv"];
                    dr1["tendv"] = dr["tendv"];
                    //thu phi
                    if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "0")
                    {
                        // This branch takes doituong 0. It also takes a null doituong, because the
                        // test maps null to 0 before comparing text. The quantity is soluong and
                        // the amount is thanhtien minus miengiam, with nulls read as 0. Example:
                        // thanhtien 200000 and miengiam 50000 give thuphi 150000.
                        dr1["slthuphi"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dr1["thuphi"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        //Bh Y te
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        //tre em
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        //khám sức khoẻ
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        //khác
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        //tong tien 
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        // A group's first row sets every category column, either to this row's
                        // value or to 0. That lets the merge branches below read them as numbers,
                        // and it makes tong equal to thuphi until other categories are added.
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //bao hiem y te
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "1")
                    {
                        // For doituong 1 the amount depends on bhyt_thanh, kho and vanchuyen, as
                        // worked out in the branches below. The thuphi pair stays 0.
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);

                        // When bhyt_thanh is 0 or null, the amount is thanhtien minus miengiam, as
                        // for the other categories. Any other bhyt_thanh value goes through the
                        // kho and percentage rules.
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            dr1["bhyt"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            // A null kho is read as 0 and so never matches CV. For kho CV the
                            // amount is 0 when vanchuyen is 1; otherwise it is thanhtien minus
                            // miengiam, with no percentage applied.
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                if ((dr["vanchuyen"] == DBNull.Value ? 0 : dr["vanchuyen"]).ToString() == "1") // Trich khong phan phi
                                {
                                    dr1["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr1["bhyt"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                // Percentage formula: soluong × (giabh × ptthu / 100 + chenhlech)
                                // − miengiam × ptthu / 100, with nulls read as 0. Example: soluong
                                // 2, giabh 100000, ptthu 80, chenhlech 5000 and miengiam 10000
                                // give 2 × (80000 + 5000) − 8000 = 162000. With ptthu 0, only
                                // soluong × chenhlech remains.
                                dr1["bhyt"] = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }

                        // The quantity is counted only when the computed amount is not zero. A CV
                        // row with vanchuyen 1, or a row whose formula comes to 0, therefore
                        // leaves slbhyt at 0.
                        if (Convert.ToDouble(dr1["bhyt"] == DBNull.Value ? 0 : dr1["bhyt"]) != 0)
                        {
                            dr1["slbhyt"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        }
                        else { dr1["slbhyt"] = Convert.ToDouble(0); }
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //tre em
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "2")
                    {
                        // doituong 2 uses the same rules as doituong 1 but writes to treem and
                        // sltreem. The thuphi and bhyt pairs stay 0.
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            dr1["treem"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                // This test reads vanchuyen without the null check used elsewhere.
                                // A null gives an empty string, which also fails the test, so the
                                // outcome is the same as in the other branches.
                                if (dr["vanchuyen"].ToString() == "1") // Trich khong phan phi
                                {
                                    dr1["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr1["treem"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                // Same percentage formula as for bhyt. Example: soluong 1, giabh
                                // 50000, ptthu 100, chenhlech 0 and miengiam 0 give 50000.
                                dr1["treem"] = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }
                        // As for bhyt, sltreem keeps soluong only when treem is not zero.
                        if (Convert.ToDouble(dr1["treem"] == DBNull.Value ? 0 : dr1["treem"]) != 0)
                        {
                            dr1["sltreem"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        }
                        else { dr1["sltreem"] = Convert.ToDouble(0); }
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //kham suc khoe
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "4")
                    {
                        // For doituong 4 only slksk and ksk take this row's values. The amount is
                        // thanhtien minus miengiam, with no bhyt_thanh or percentage rule.
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        dr1["slksk"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dr1["ksk"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //doi tuong khac
                    else
                    {
                        // Any doituong other than 0, 1, 2 and 4 lands here, including 3 or text
                        // that is not a number.
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        dr1["slkhac"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dr1["khac"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    // The row is added before its code is recorded, so sodong - 1 points at it for
                    // the merges that follow.
                    dtKetQua.Rows.Add(dr1);
                    // Recording the wrapped code sends later rows with the same macls into the
                    // merge branch.
                    dsMaCLS = dsMaCLS + ("'_" + dr["macls"].ToString() + "_'" + ",");
                    sodong = sodong + 1;
                }
                else
                {
                    //thu phi
                    if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "0")
                    {
                        // Merge branch: values are added onto the row at sodong - 1, the last
                        // group created. Example: a group with thuphi 150000 meets a doituong 0
                        // row with thanhtien 100000 and miengiam 0. The group ends with thuphi
                        // 250000, and slthuphi grows by that row's soluong.
                        dtKetQua.Rows[sodong - 1]["slthuphi"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slthuphi"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["slthuphi"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dtKetQua.Rows[sodong - 1]["thuphi"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["thuphi"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["thuphi"]) + (Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]));
                    }
                    //bao hiem y te
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "1")
                    {
                        // bhytt holds this row's amount, worked out with the same bhyt_thanh, CV
                        // and percentage rules as a group's first row. Both it and its quantity
                        // are added only when it is not zero.
                        Double bhytt = 0;
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            bhytt = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                if ((dr["vanchuyen"] == DBNull.Value ? 0 : dr["vanchuyen"]).ToString() == "1") // Trich khong phan phi
                                {
                                    bhytt = 0;
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }
                        if (bhytt != 0)
                        {
                            // The stored slbhyt and bhyt need no null check, because the first row
                            // of every group set them to a number.
                            dtKetQua.Rows[sodong - 1]["slbhyt"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slbhyt"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                            dtKetQua.Rows[sodong - 1]["bhyt"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["bhyt"]) + bhytt;
                        }
                    }
                    //tre em
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "2")
                    {
                        // treemm plays the role of bhytt for doituong 2, feeding sltreem and treem
                        // under the same not-zero rule.
                        Double treemm = 0;
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            treemm = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                if ((dr["vanchuyen"] == DBNull.Value ? 0 : dr["vanchuyen"]).ToString() == "1") // Trich khong phan phi
                                {
                                    treemm = 0;
                                }
                                else
                                {
                                    treemm = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                treemm = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }
                        if (treemm != 0)
                        {
                            dtKetQua.Rows[sodong - 1]["sltreem"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["sltreem"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["sltreem"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                            dtKetQua.Rows[sodong - 1]["treem"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["treem"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["treem"]) + treemm;
                        }
                    }
                    //kham suc khoe
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "4")
                    {
                        // doituong 4 and the catch-all branch add soluong and thanhtien minus
                        // miengiam with no zero test, so a row with a zero amount still adds its
                        // quantity.
                        dtKetQua.Rows[sodong - 1]["slksk"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slksk"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["slksk"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dtKetQua.Rows[sodong - 1]["ksk"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["ksk"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["ksk"]) + (Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]));
                    }
                    //doi tuong khac
                    else
                    {
                        dtKetQua.Rows[sodong - 1]["slkhac"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slkhac"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["slkhac"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dtKetQua.Rows[sodong - 1]["khac"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["khac"] == DBNull.Value ? 0 : dtKetQua.Rows[sodong - 1]["khac"]) + (Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]));
                    }
                    // Both totals are recomputed from all five categories after every merge. They
                    // therefore always equal the category sums, whichever branch ran.
                    dtKetQua.Rows[sodong - 1]["sltong"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slthuphi"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slbhyt"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["sltreem"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slksk"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["slkhac"]);
                    dtKetQua.Rows[sodong - 1]["tong"] = Convert.ToDouble(dtKetQua.Rows[sodong - 1]["thuphi"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["bhyt"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["treem"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["ksk"]) + Convert.ToDouble(dtKetQua.Rows[sodong - 1]["khac"]);
                }
            }
            // The filter sits on the view and takes effect only when the view is copied into ds.
            // Groups whose tong is zero or negative are left out, for example a group where
            // miengiam equals or exceeds thanhtien.
            dtKetQua.DefaultView.RowFilter = " tong > 0 ";
            DataTable dt_NhomKhoaPhong = new DataTable();
            // Second pass. The copy of the filtered rows is sorted by madvmacls so that rows
            // sharing that key sit next to each other, which the last-row merge below relies on.
            DataView dv_groupby1 = dtKetQua1.DefaultView;
            // The query result must contain a madvmacls column for this sort and for the grouping
            // key. The descending order also sets the row order of rpttonghoptheokhoa.
            dv_groupby1.Sort = "madvmacls desc";
            dt_NhomKhoaPhong = dv_groupby1.ToTable();
            // Has the same columns as dtKetQua and is filled with one row per distinct madvmacls.
            DataTable dtKetQua1Groupby = new DataTable();
            dtKetQua1Groupby.Columns.Add("maloai");
            dtKetQua1Groupby.Columns.Add("tenloai");
            dtKetQua1Groupby.Columns.Add("macls");
            dtKetQua1Groupby.Columns.Add("tencls");
            dtKetQua1Groupby.Columns.Add("kho");
            dtKetQua1Groupby.Columns.Add("diengiai");
            dtKetQua1Groupby.Columns.Add("madv");
            dtKetQua1Groupby.Columns.Add("tendv");
            dtKetQua1Groupby.Columns.Add("slthuphi", typeof(double));
            dtKetQua1Groupby.Columns.Add("thuphi", typeof(double));
            dtKetQua1Groupby.Columns.Add("slbhyt", typeof(double));
            dtKetQua1Groupby.Columns.Add("bhyt", typeof(double));
            dtKetQua1Groupby.Columns.Add("sltreem", typeof(double));
            dtKetQua1Groupby.Columns.Add("treem", typeof(double));
            dtKetQua1Groupby.Columns.Add("slksk", typeof(double));
            dtKetQua1Groupby.Columns.Add("ksk", typeof(double));
            dtKetQua1Groupby.Columns.Add("slkhac", typeof(double));
            dtKetQua1Groupby.Columns.Add("khac", typeof(double));
            dtKetQua1Groupby.Columns.Add("sltong", typeof(double));
            dtKetQua1Groupby.Columns.Add("tong", typeof(double));

            // dsMaDVMaCLS and sodong1 play the same roles as dsMaCLS and sodong, but for
            // madvmacls.
            string dsMaDVMaCLS = "";
            string maDVMaCLS = "";
            int sodong1 = 0;
            // Unlike the first pass, rows arrive sorted by key here, so every row with a given
            // madvmacls merges into that key's own group. Rows with a null key share one group, as
            // in the first pass.
            foreach (DataRow dr in dt_NhomKhoaPhong.Rows)
            {
                maDVMaCLS = dr["madvmacls"].ToString();
                if (!dsMaDVMaCLS.Contains("'_" + dr["madvmacls"].ToString() + "_'"))
                {
                    // The per-category logic below repeats the first pass line for line. A change
                    // to the formulas in one pass must be made in the other too, or the two output
                    // tables will disagree.
                    DataRow dr1 = dtKetQua1Groupby.NewRow();//add dong
                    dr1["maloai"] = dr["maloai"];
                    dr1["tenloai"] = dr["tenloai"];
                    dr1["macls"] = dr["macls"];
                    dr1["tencls"] = dr["tencls"];
                    dr1["kho"] = dr["kho"];
                    dr1["diengiai"] = dr["diengiai"];
                    dr1["madv"] = dr["madv"];
                    dr1["tendv"] = dr["tendv"];
                    //thu phi
                    if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "0")
                    {
                        // Null doituong reads as 0 and lands in this thuphi branch, as in the
                        // first pass.
                        dr1["slthuphi"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dr1["thuphi"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        //Bh Y te
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        //tre em
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        //khám sức khoẻ
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        //khác
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        //tong tien 
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //bao hiem y te
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "1")
                    {
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);

                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            dr1["bhyt"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                if ((dr["vanchuyen"] == DBNull.Value ? 0 : dr["vanchuyen"]).ToString() == "1") // Trich khong phan phi
                                {
                                    dr1["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr1["bhyt"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                // Same percentage formula. Example: soluong 3, giabh 20000, ptthu
                                // 50, chenhlech 0 and miengiam 0 give 3 × 10000 = 30000.
                                dr1["bhyt"] = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }

                        if (Convert.ToDouble(dr1["bhyt"] == DBNull.Value ? 0 : dr1["bhyt"]) != 0)
                        {
                            dr1["slbhyt"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        }
                        else { dr1["slbhyt"] = Convert.ToDouble(0); }
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //tre em
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "2")
                    {
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            dr1["treem"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                // A null vanchuyen reads as an empty string here and falls to the
                                // else branch, as in the first pass.
                                if (dr["vanchuyen"].ToString() == "1") // Trich khong phan phi
                                {
                                    dr1["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr1["treem"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                dr1["treem"] = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }
                        if (Convert.ToDouble(dr1["treem"] == DBNull.Value ? 0 : dr1["treem"]) != 0)
                        {
                            dr1["sltreem"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        }
                        else { dr1["sltreem"] = Convert.ToDouble(0); }
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //kham suc khoe
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "4")
                    {
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        dr1["slksk"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dr1["ksk"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        dr1["slkhac"] = Convert.ToDouble(0);
                        dr1["khac"] = Convert.ToDouble(0);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    //doi tuong khac
                    else
                    {
                        dr1["slthuphi"] = Convert.ToDouble(0);
                        dr1["thuphi"] = Convert.ToDouble(0);
                        dr1["slbhyt"] = Convert.ToDouble(0);
                        dr1["bhyt"] = Convert.ToDouble(0);
                        dr1["sltreem"] = Convert.ToDouble(0);
                        dr1["treem"] = Convert.ToDouble(0);
                        dr1["slksk"] = Convert.ToDouble(0);
                        dr1["ksk"] = Convert.ToDouble(0);
                        dr1["slkhac"] = Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dr1["khac"] = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        dr1["sltong"] = Convert.ToDouble(dr1["slthuphi"]) + Convert.ToDouble(dr1["slbhyt"]) + Convert.ToDouble(dr1["sltreem"]) + Convert.ToDouble(dr1["slksk"]) + Convert.ToDouble(dr1["slkhac"]);
                        dr1["tong"] = Convert.ToDouble(dr1["thuphi"]) + Convert.ToDouble(dr1["bhyt"]) + Convert.ToDouble(dr1["treem"]) + Convert.ToDouble(dr1["ksk"]) + Convert.ToDouble(dr1["khac"]);
                    }
                    // The row is added before its key is recorded, so sodong1 - 1 indexes it for
                    // the merges that follow.
                    dtKetQua1Groupby.Rows.Add(dr1);
                    dsMaDVMaCLS = dsMaDVMaCLS + ("'_" + dr["madvmacls"].ToString() + "_'" + ",");
                    sodong1 = sodong1 + 1;
                }
                else
                {
                    //thu phi
                    if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "0")
                    {
                        // Merges into the row at sodong1 - 1. After the sort, that row is always
                        // the group of the current madvmacls.
                        dtKetQua1Groupby.Rows[sodong1 - 1]["slthuphi"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slthuphi"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["slthuphi"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dtKetQua1Groupby.Rows[sodong1 - 1]["thuphi"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["thuphi"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["thuphi"]) + (Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]));
                    }
                    //bao hiem y te
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "1")
                    {
                        // bhytt is added, together with its quantity, only when it is not zero,
                        // matching the rule used for a group's first row.
                        Double bhytt = 0;
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            bhytt = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                if ((dr["vanchuyen"] == DBNull.Value ? 0 : dr["vanchuyen"]).ToString() == "1") // Trich khong phan phi
                                {
                                    bhytt = 0;
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }
                        if (bhytt != 0)
                        {
                            dtKetQua1Groupby.Rows[sodong1 - 1]["slbhyt"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slbhyt"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                            dtKetQua1Groupby.Rows[sodong1 - 1]["bhyt"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["bhyt"]) + bhytt;
                        }
                    }
                    //tre em
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "2")
                    {
                        // treem here is a local amount, not the column. It follows the bhytt rules
                        // for doituong 2.
                        Double treem = 0;
                        if ((dr["bhyt_thanh"] == DBNull.Value ? 0 : dr["bhyt_thanh"]).ToString() == "0")
                        {
                            treem = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                        }
                        else
                        {
                            if ((dr["kho"] == DBNull.Value ? 0 : dr["kho"]).ToString() == "CV")//Neu sv phi van Chuyen y te
                            {
                                if ((dr["vanchuyen"] == DBNull.Value ? 0 : dr["vanchuyen"]).ToString() == "1") // Trich khong phan phi
                                {
                                    treem = 0;
                                }
                                else
                                {
                                    treem = Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]);
                                }
                            }
                            else
                            {
                                treem = (Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"])) * ((Convert.ToDouble(dr["giabh"] == DBNull.Value ? 0 : dr["giabh"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01) + (Convert.ToDouble(dr["chenhlech"] == DBNull.Value ? 0 : dr["chenhlech"]))) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]) * Convert.ToDouble(dr["ptthu"] == DBNull.Value ? 0 : dr["ptthu"]) * 0.01;
                            }
                        }
                        if (treem != 0)
                        {
                            dtKetQua1Groupby.Rows[sodong1 - 1]["sltreem"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["sltreem"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["sltreem"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                            dtKetQua1Groupby.Rows[sodong1 - 1]["treem"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["treem"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["treem"]) + treem;
                        }
                    }
                    //kham suc khoe
                    else if ((dr["doituong"] == DBNull.Value ? 0 : dr["doituong"]).ToString() == "4")
                    {
                        dtKetQua1Groupby.Rows[sodong1 - 1]["slksk"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slksk"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["slksk"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dtKetQua1Groupby.Rows[sodong1 - 1]["ksk"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["ksk"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["ksk"]) + (Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]));
                    }
                    //doi tuong khac
                    else
                    {
                        // Catch-all for any doituong other than 0, 1, 2 and 4, with no zero test
                        // on the amount.
                        dtKetQua1Groupby.Rows[sodong1 - 1]["slkhac"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slkhac"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["slkhac"]) + Convert.ToDouble(dr["soluong"] == DBNull.Value ? 0 : dr["soluong"]);
                        dtKetQua1Groupby.Rows[sodong1 - 1]["khac"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["khac"] == DBNull.Value ? 0 : dtKetQua1Groupby.Rows[sodong1 - 1]["khac"]) + (Convert.ToDouble(dr["thanhtien"] == DBNull.Value ? 0 : dr["thanhtien"]) - Convert.ToDouble(dr["miengiam"] == DBNull.Value ? 0 : dr["miengiam"]));
                    }
                    // Totals are recomputed after each merge, as in the first pass.
                    dtKetQua1Groupby.Rows[sodong1 - 1]["sltong"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slthuphi"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slbhyt"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["sltreem"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slksk"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["slkhac"]);
                    dtKetQua1Groupby.Rows[sodong1 - 1]["tong"] = Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["thuphi"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["bhyt"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["treem"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["ksk"]) + Convert.ToDouble(dtKetQua1Groupby.Rows[sodong1 - 1]["khac"]);
                }
            }
            // Same positive-total filter as for rpttonghop, applied when the view is copied below.
            dtKetQua1Groupby.DefaultView.RowFilter = " tong > 0 ";
            // DataView.ToTable keeps the source table's name. The name must therefore be set
            // before the copy so the table in ds can be found as rpttonghop.
            dtKetQua.TableName = "rpttonghop";
            // The copy holds only rows with tong > 0; the unfiltered dtKetQua itself is not added.
            ds.Tables.Add(dtKetQua.DefaultView.ToTable());
            dtKetQua1Groupby.TableName = "rpttonghoptheokhoa";
            // ds ends up with exactly these two tables, in this order.
            ds.Tables.Add(dtKetQua1Groupby.DefaultView.ToTable());
            // The returned object is the ds field. A later call replaces the field but does not
            // change a DataSet the caller already holds.
            return ds;
        }
    }
}
