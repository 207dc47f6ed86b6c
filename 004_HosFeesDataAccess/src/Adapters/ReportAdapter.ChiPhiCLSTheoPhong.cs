/*
 * Builds the data behind cost reports from PostgreSQL through Npgsql, working in the ReportAdapter
 * fields ds, da, dt and cmd, which each method reassigns at its start. The main path runs query
 * text supplied by ReportChiPhi and drops lines with no price. It then folds the detail lines into
 * one summary row per maloai, splitting quantity and amount by the doituong code into the thuphi,
 * bhyt, treem, ksk and khac pairs. Finally it adds a copy of that summary tagged with the unit's
 * code and name. A second path gets the same bucket columns straight from SQL, grouped by dt.bhyt,
 * for receipts of type pttd and qualifying pt receipts. A third returns every dmloaicls category
 * with zeroed counters.
 */
using System;
using System.Linq;
using OTH.Entity;
using System.Data;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns a DataSet holding rpttonghop and rpttonghoptheokhoa. The period goes in as
        /// ngaybd..ngaykt dates plus thangkt/namkt strings, and madv, maphong, iNoiTru and
        /// iLoaiBienLai both shape the SQL and feed its parameters.
        /// </summary>
        public DataSet RptChiPhiCLSTheoPhong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string maphong)
        {
            // New objects are assigned to the shared fields on every call, so a later call on the
            // same adapter replaces them. The DataSet already returned to a caller keeps its own
            // tables.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            int cphivchuyen = Convert.ToInt16(LibraryApp.ClsThamSo.GetThamSo("cphivanchuyentt"));

            // The SQL text comes from ReportChiPhi, built from the inpatient flag, receipt type,
            // unit and room codes and the report name. The six parameters bound next are matched
            // by name against placeholders in that text.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, maphong, "", "", "", "", "", "", "", "", "", "RptChiPhiCLSTheoPhong");
            string sSQLKQ = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(sSQLKQ, conn);
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maphong;
            // Bound as Date, so only the calendar day of ngaybd and ngaykt reaches the query; any
            // time part is dropped.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill creates dt's columns from the result set and adds one row per result row.
                // Npgsql errors propagate to the caller.
                da.Fill(dt);
            }
            catch (NpgsqlException e) { throw e; }

            // ISNULL is the DataColumn expression function, so a null dongia or giabh counts as 0.
            // A line stays when the two prices sum to a nonzero value: dongia 0 with giabh 50000
            // stays, while both null or both 0 is dropped.
            dt.DefaultView.RowFilter = (" (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ");
            // ToTable copies only the rows visible through the filter, so the loop below never
            // sees the dropped lines.
            dt = dt.DefaultView.ToTable(); //cat ket qua da loc vao 1 table moi

            // Added without a type, so the column is a string column and every row holds null in
            // it.
            dt.Columns.Add("tongtien");



            DataTable baodau = dt.Copy();

            baodau.TableName = "rptBanDau";


            // One row per maloai. Each doituong bucket has a quantity column (sl prefix) and an
            // amount column, typed double so the additions below and the later RowFilter work on
            // numbers.
            DataTable dtTongHop = new DataTable();
            dtTongHop.Columns.Add("maloai");
            dtTongHop.Columns.Add("tenloai");
            dtTongHop.Columns.Add("kho");
            dtTongHop.Columns.Add("diengiai");    // chi phi thu phi
            dtTongHop.Columns.Add("slthuphi", typeof(double));
            dtTongHop.Columns.Add("thuphi", typeof(double));
            dtTongHop.Columns.Add("slbhyt", typeof(double));
            dtTongHop.Columns.Add("bhyt", typeof(double));     //  chi phi bao hiem y te chi tra

            dtTongHop.Columns.Add("sltreem", typeof(double));
            dtTongHop.Columns.Add("treem", typeof(double));     // chi phi thu phi tre em

            dtTongHop.Columns.Add("slksk", typeof(double));
            dtTongHop.Columns.Add("ksk", typeof(double));

            dtTongHop.Columns.Add("slkhac", typeof(double));
            dtTongHop.Columns.Add("khac", typeof(double));     // nguon khac           

            // Comma-joined list of maloai codes that already have a summary row, each followed by
            // a comma, e.g. "A,B," after two types.
            string sMaLoai = "";

            // Number of summary rows added so far, so irowsTH - 1 always indexes the most recent
            // one.
            int irowsTH = 0;
            foreach (DataRow r in dt.Rows)
            {
                // A type code counts as seen when it matches a whole entry of the comma-joined
                // list. Later rows of a seen code are added to the last summary row, irowsTH - 1,
                // so the input must come grouped by maloai for the totals to land on the right
                // type.
                if (!("," + sMaLoai).Contains("," + r["maloai"].ToString() + ","))
                {
                    // First line of a new type: copy its descriptive fields and set every bucket.
                    // The matching doituong branch fills its own pair and zeroes the rest, so no
                    // numeric cell is left null for the additions made by later lines.
                    DataRow dr = dtTongHop.NewRow();

                    dr["maloai"] = r["maloai"];
                    dr["tenloai"] = r["tenloai"];
                    dr["kho"] = r["kho"];
                    dr["diengiai"] = r["diengiai"];
                    // doituong is compared as text after null becomes 0, so a null doituong lands
                    // in thuphi. The values 0, 1, 2 and 4 pick a bucket, and any other value, such
                    // as 3, falls to khac.
                    if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "0")
                    {
                        // chi phi thu phi
                        dr["slthuphi"] = Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        // thuphi, ksk and khac always take thanhtien minus miengiam, each null
                        // read as 0; e.g. 300000 - 50000 = 250000.
                        dr["thuphi"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                        // chi phi bat hiem chi tra
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);

                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        // nguon khac
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "1")
                    {
                        // The bhyt amount depends on bhyt_thanh, then on kho and vanchuyen. The
                        // same three-way rule is repeated for treem and for later lines of each
                        // type.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);

                        // neu bhyt chi tra dung tuyen thi lay gia tinh voi bhyt, nguoc lai thi bhyt chi tra 0%
                        if ((r["bhyt_thanh"] == DBNull.Value ? 0 : r["bhyt_thanh"]).ToString() == "0")
                        {
                            // bhyt_thanh equal to 0 credits the full net line amount, the same
                            // formula as thuphi.
                            dr["bhyt"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                        }
                        else
                        {
                            // Lines with kho CV are not priced by percentage. A CV line with
                            // vanchuyen 1 contributes 0, and any other CV line contributes its net
                            // amount.
                            if ((r["kho"] == DBNull.Value ? 0 : r["kho"]).ToString() == "CV")
                            {
                                if ((r["vanchuyen"] == DBNull.Value ? 0 : r["vanchuyen"]).ToString() == "1")
                                {
                                    dr["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr["bhyt"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                                }
                            }
                            else
                            {
                                // Other lines give soluong × (giabh × ptthu/100 + chenhlech) −
                                // miengiam × ptthu/100. E.g. soluong 2, giabh 100000, ptthu 80,
                                // chenhlech 5000, miengiam 10000 gives 2 × 85000 − 8000 = 162000.
                                // With ptthu null only soluong × chenhlech remains.
                                dr["bhyt"] = Convert.ToDouble((Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]) * (Convert.ToDouble(r["giabh"] == DBNull.Value ? 0 : r["giabh"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01
                                   + Convert.ToDouble(r["chenhlech"] == DBNull.Value ? 0 : r["chenhlech"])) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01));
                            }
                        }

                        // Quantity is counted only when the computed amount is nonzero, so a CV
                        // line with vanchuyen 1 adds nothing to slbhyt.
                        if (Convert.ToDouble(dr["bhyt"] == DBNull.Value ? 0 : dr["bhyt"]) != 0)
                        {
                            dr["slbhyt"] = Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        }
                        else
                        {
                            dr["slbhyt"] = 0;
                        }
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "2")
                    {
                        // The treem pair follows exactly the bhyt rules above, writing to sltreem
                        // and treem instead.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);

                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);

                        // neu bhyt chi tra dung tuyen thi lay gia tinh voi bhyt, nguoc lai thi bhyt chi tra 0%
                        if ((r["bhyt_thanh"] == DBNull.Value ? 0 : r["bhyt_thanh"]).ToString() == "0")
                        {
                            dr["treem"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                        }
                        else
                        {
                            if ((r["kho"] == DBNull.Value ? 0 : r["kho"]).ToString() == "CV")
                            {
                                if ((r["vanchuyen"] == DBNull.Value ? 0 : r["vanchuyen"]).ToString() == "1")
                                {
                                    dr["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr["treem"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                                }
                            }
                            else
                            {
                                dr["treem"] = Convert.ToDouble((Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]) * (Convert.ToDouble(r["giabh"] == DBNull.Value ? 0 : r["giabh"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01
                                    + Convert.ToDouble(r["chenhlech"] == DBNull.Value ? 0 : r["chenhlech"])) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01));
                            }
                        }

                        // As with bhyt, a line whose treem amount comes out 0 contributes no
                        // quantity either.
                        if (Convert.ToDouble(dr["treem"] == DBNull.Value ? 0 : dr["treem"]) != 0)
                        {
                            dr["sltreem"] = Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        }
                        else
                        {
                            dr["sltreem"] = 0;
                        }

                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "4")
                    {
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);

                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);

                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);

                        // ksk counts the full soluong whatever the amount, unlike bhyt and treem.
                        dr["slksk"] = Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        dr["ksk"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);

                        // nguon khac
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else
                    {
                        // Fallback bucket: quantity and net amount go to slkhac and khac
                        // unconditionally.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);

                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);

                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);

                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        // nguon khac
                        dr["slkhac"] = Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        dr["khac"] = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                    }

                    // The row is added before sMaLoai and irowsTH change, so from the next line on
                    // it is reachable as Rows[irowsTH - 1].
                    dtTongHop.Rows.Add(dr);

                    // A null maloai appends an empty entry, so later null-coded lines match ",,"
                    // and are treated as seen.
                    sMaLoai += r["maloai"]?.ToString() + ",";

                    irowsTH++;
                }
                else
                {
                    // Later lines of a known type add into the existing row. They choose the
                    // bucket and compute amounts by the same rules as a first line.
                    if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "0")
                    {
                        dtTongHop.Rows[(irowsTH - 1)]["slthuphi"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["slthuphi"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["slthuphi"]) + Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        dtTongHop.Rows[(irowsTH - 1)]["thuphi"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["thuphi"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["thuphi"]) + (Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]));
                    }
                    else if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "1")
                    {
                        // Holds this line's insured amount, worked out before deciding whether
                        // anything is added.
                        double ibhyt = 0;
                        // neu bhyt chi tra dung tuyen thi lay gia tinh voi bhyt, nguoc lai thi bhyt chi tra 0%
                        if ((r["bhyt_thanh"] == DBNull.Value ? 0 : r["bhyt_thanh"]).ToString() == "0")
                        {
                            ibhyt = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                        }
                        else
                        {
                            if ((r["kho"] == DBNull.Value ? 0 : r["kho"]).ToString() == "CV")
                            {
                                if ((r["vanchuyen"] == DBNull.Value ? 0 : r["vanchuyen"]).ToString() == "1")
                                {
                                    ibhyt = 0;
                                }
                                else
                                {
                                    ibhyt = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                                }
                            }
                            else
                            {
                                ibhyt = Convert.ToDouble((Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]) * (Convert.ToDouble(r["giabh"] == DBNull.Value ? 0 : r["giabh"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01
                                       + Convert.ToDouble(r["chenhlech"] == DBNull.Value ? 0 : r["chenhlech"])) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01));
                            }
                        }

                        // A zero amount skips both additions, matching the first-line rule that
                        // counts quantity only for a nonzero amount.
                        if (ibhyt != 0)
                        {
                            // No null check is needed here: the first line of every type set
                            // slbhyt and bhyt to numbers.
                            dtTongHop.Rows[(irowsTH - 1)]["slbhyt"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["slbhyt"]) + Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                            dtTongHop.Rows[(irowsTH - 1)]["bhyt"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["bhyt"]) + ibhyt;
                        }
                    }
                    else if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "2")
                    {
                        // Treem counterpart of ibhyt, computed with the same bhyt_thanh, kho and
                        // vanchuyen rules.
                        double itreem = 0;

                        // neu bhyt chi tra dung tuyen thi lay gia tinh voi bhyt, nguoc lai thi bhyt chi tra 0%
                        if ((r["bhyt_thanh"] == DBNull.Value ? 0 : r["bhyt_thanh"]).ToString() == "0")
                        {
                            itreem = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                        }
                        else
                        {
                            if ((r["kho"] == DBNull.Value ? 0 : r["kho"]).ToString() == "CV")
                            {
                                if ((r["vanchuyen"] == DBNull.Value ? 0 : r["vanchuyen"]).ToString() == "1")
                                {
                                    itreem = 0;
                                }
                                else
                                {
                                    itreem = Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]);
                                }
                            }
                            else
                            {
                                itreem = Convert.ToDouble((Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]) * (Convert.ToDouble(r["giabh"] == DBNull.Value ? 0 : r["giabh"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01
                                      + Convert.ToDouble(r["chenhlech"] == DBNull.Value ? 0 : r["chenhlech"])) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]) * Convert.ToDouble(r["ptthu"] == DBNull.Value ? 0 : r["ptthu"]) * 0.01));
                            }
                        }

                        // Only nonzero treem amounts add to the quantity and the total.
                        if (itreem != 0)
                        {
                            dtTongHop.Rows[(irowsTH - 1)]["sltreem"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["sltreem"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["sltreem"]) + Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                            dtTongHop.Rows[(irowsTH - 1)]["treem"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["treem"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["treem"]) + itreem;
                        }
                    }
                    else if ((r["doituong"] == DBNull.Value ? 0 : r["doituong"]).ToString() == "4")
                    {
                        // ksk and khac add quantity and net amount even when that amount is 0.
                        dtTongHop.Rows[(irowsTH - 1)]["slksk"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["slksk"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["slksk"]) + Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        dtTongHop.Rows[(irowsTH - 1)]["ksk"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["ksk"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["ksk"]) + (Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]));
                    }
                    else
                    {
                        dtTongHop.Rows[(irowsTH - 1)]["slkhac"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["slkhac"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["slkhac"]) + Convert.ToDouble(r["soluong"] == DBNull.Value ? 0 : r["soluong"]);
                        dtTongHop.Rows[(irowsTH - 1)]["khac"] = Convert.ToDouble(dtTongHop.Rows[(irowsTH - 1)]["khac"] == DBNull.Value ? 0 : dtTongHop.Rows[(irowsTH - 1)]["khac"]) + (Convert.ToDouble(r["thanhtien"] == DBNull.Value ? 0 : r["thanhtien"]) - Convert.ToDouble(r["miengiam"] == DBNull.Value ? 0 : r["miengiam"]));
                    }
                }

            }

            // loc nhung khoan muc ma bv thu phi trong hop phi ksk
            dtTongHop.DefaultView.RowFilter = " thuphi + bhyt + treem + ksk + khac > 0 ";
            // RowFilter changes only the DefaultView, keeping rows whose five amounts sum above 0
            // there. The rows of dtTongHop itself are not removed.
            dtTongHop.TableName = "rpttonghop";
            ds.Tables.Add(dtTongHop);


            // The unit name is read over ClsConnection.conn, not the class's conn field. A missing
            // unit row or a null name yields an empty string.
            NpgsqlCommand tendv = new NpgsqlCommand("select tendv from current.dmdonvi where madv = :pmadv ", LibraryApp.ClsConnection.conn);
            tendv.Parameters.Add(new NpgsqlParameter("pmadv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            string stendv = tendv.ExecuteScalar()?.ToString() ?? "";

            
            // copy bang tong hop phi them thong tin don vi
            // Copy duplicates every row of the summary. The two new columns take their
            // DefaultValue, so every copied row gets this unit's code and name.
            DataTable tonghoptheokhoa = dtTongHop.Copy();
            DataColumn hmadv = new DataColumn("madv", typeof(string));
            hmadv.DefaultValue = madv;
            tonghoptheokhoa.Columns.Add(hmadv);
            DataColumn htendv = new DataColumn("tendv", typeof(string));
            htendv.DefaultValue = stendv;
            tonghoptheokhoa.Columns.Add(htendv);
            // Both summary tables carry the same rows and bucket values; this one only adds madv
            // and tendv.
            tonghoptheokhoa.TableName = "rpttonghoptheokhoa";
            ds.Tables.Add(tonghoptheokhoa);

            // ds holds rpttonghop and rpttonghoptheokhoa, in that order.
            return ds;
        }

        /// <summary>
        /// Returns a DataSet with one table, rpttonghopthutudothuno, whose bucket totals are
        /// computed in SQL from thuchi receipts rather than from detail lines.
        /// </summary>
        public DataSet RptChiPhiCLSThuTuDoThuNo(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string maphong)
        {

            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            // Grouping by dt.bhyt yields one row per value, and each row fills only its own pair.
            // The bhyt = 1 row, for example, has slbhyt = receipt count and bhyt = sum of thucthu,
            // with zeros elsewhere. sltong and tong repeat that row's count and sum, so bhyt
            // values other than 0, 1, 2 and 4 show only there. slkhac and khac are constant zeros.
            string sSQLKQ;
            string loaibienlai = "";
            // iLoaiBienLai 0 or 1 keeps receipt books of that loai, a null loai counting as 0. Any
            // other value adds no condition.
            if (iLoaiBienLai == 0)
            {
                loaibienlai = " and coalesce(bl.loai,0) = 0 ";
            }
            else if (iLoaiBienLai == 1)
            {
                loaibienlai = " and coalesce(bl.loai,0) = 1 ";
            }
            else
            {
                loaibienlai = "";
            }
            // A receipt qualifies when it is of type pttd, or of type pt with its soct found as
            // soctvp in an undeleted benhnhanno record dated in range with dathu 1. It must also
            // be undeleted, dated within the range, in the given thangkt and namkt, and match a
            // dmquyenbl row on symbol and book.
            sSQLKQ = @"  select 
        (case when dt.bhyt = 0 then count(tc.madt) else 0 end) as slthuphi, (case when dt.bhyt = 0 then sum(tc.thucthu) else 0 end) as thuphi, 
        (case when dt.bhyt = 1 then count(tc.madt) else 0 end) as slbhyt, (case when dt.bhyt = 1 then sum(tc.thucthu) else 0 end) as bhyt, 
        (case when dt.bhyt = 2 then count(tc.madt) else 0 end) as sltreem,(case when dt.bhyt = 2 then sum(tc.thucthu) else 0 end) as treem, 
        (case when dt.bhyt = 4 then count(tc.madt) else 0 end) as slksk, (case when dt.bhyt = 4 then sum(tc.thucthu) else 0 end) as ksk, 
        to_number('0', '99G999D9S') as slkhac, to_number('0', '99G999D9S') as khac, 
        count(tc.madt) as sltong, sum(tc.thucthu) as tong
     from current.thuchi tc, current.dmdoituong dt, current.dmquyenbl bl
where (tc.loai IN ('pttd') OR 
                             (tc.loai IN ('pt') AND tc.soct IN 
                             (SELECT bnn.soctvp FROM current.benhnhanno bnn
                              WHERE bnn.xoa = 0 AND bnn.ngayct::date >= :ngaybd AND bnn.ngayct::date <= :ngaykt AND bnn.dathu = 1
				             )
                             )
       ) 
  and tc.madt = dt.madt
  AND tc.ngayct::date >= :ngaybd AND tc.ngayct::date <= :ngaykt
  AND tc.thangkt = :thangkt AND tc.namkt = :namkt
  AND tc.xoa = 0
  AND (tc.khct = bl.kyhieu AND tc.quyen = bl.quyen) 
  " + loaibienlai + @"                         
group by dt.bhyt  ";

            cmd = new NpgsqlCommand(sSQLKQ, conn);

            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            // ngaybd and ngaykt each appear twice in the text, on the receipt date and on the
            // benhnhanno date; one named parameter serves both places.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;

            try
            {
                // When iNoiTru is 1 the query is not run, and dt is returned with no columns and
                // no rows under the same table name.
                if (iNoiTru != 1)
                {
                    da.Fill(dt);
                }
                
            }
            catch (NpgsqlException e) { throw e; }

            dt.TableName = "rpttonghopthutudothuno";
            ds.Tables.Add(dt);

            return ds;
        }

        /// <summary>
        /// Lists every dmloaicls category ordered by kho, with maloai, tenloai and kho and all
        /// counter columns set to 0. It leaves the ds field as it was.
        /// </summary>
        public DataTable RptDataTableTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru)
        {
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            // The counters come back as integer 0 from PostgreSQL, not as the double columns used
            // in rpttonghop, and there is no slkhac or khac pair.
            string sSQLKQ = " select loaicls.maloai, loaicls.tenloai,loaicls.kho,  0 as slthuphi, 0 as thuphi,   0 as slbhyt, 0 as bhyt,   0 as sltreem, 0 as treem,  0 as slksk, 0 as ksk  from current.dmloaicls loaicls   order by kho ";

            cmd = new NpgsqlCommand(sSQLKQ, conn);
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException e) { throw e; }

            return dt;
        }
    }
}
