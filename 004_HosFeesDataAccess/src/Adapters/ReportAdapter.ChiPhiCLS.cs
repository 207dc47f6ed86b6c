/*
 * Runs one parameterised query for diagnostic-service charge lines and folds the result into two
 * summary tables that are returned together in one DataSet. ReportChiPhi builds the SQL text from
 * madv, iNoiTru, iLoaiBienLai and the optional patient filters, while the dates, month and year
 * travel as bound parameters. After zero-priced lines are dropped, one pass groups rows by
 * category in query order. A second pass groups a copy, sorted by department-and-category key, in
 * the same way. Both passes add repeats to the most recently created summary row, and the
 * per-patient-type amount rules repeat across their create and merge branches, so these must stay
 * identical.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// Class Xử lý xuất bảng tổng hợp chi phí cận lâm sàng
    /// </summary>
    public partial class ReportAdapter
    {
        /// <summary>
        /// Builds two summaries of diagnostic-service charges between ngaybd and ngaykt. The first
        /// totals by service category (maloai) and the second by department plus category
        /// (madvmaloai). Each summary row splits quantity and amount into self-paying (doituong 0),
        /// insured (1), child (2), health-check (4) and any other value. The method returns a
        /// DataSet holding "rpttonghop" and "rpttonghoptheokhoa".
        /// </summary>
        public DataSet RptChiPhiCLS(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string mabn, string makb)
        {
            // ds, da and dt are class members rather than locals, and each call replaces them, as
            // it does cmd and sqlCHIPHI further down. ds is created first, so if the query throws,
            // the field is left holding this empty DataSet.
            ds = new DataSet();
            // The adapter has no command yet. It gets cmd as its SelectCommand only after all five
            // parameters are bound, so Fill runs the fully parameterised query.
            da = new NpgsqlDataAdapter();
            // dt first receives the raw query rows and is later pointed at a filtered copy. From
            // then on, the table that Fill created can no longer be reached through dt.
            dt = new DataTable();

            // The setting is converted before any database work. A value that Convert.ToInt16
            // cannot turn into a 16-bit integer ends the call here with an exception.
            int iThamSoPhiVC = Convert.ToInt16(LibraryApp.ClsThamSo.GetThamSo("cphivanchuyentt"));

            // An empty patient code passes blank filters, so the query covers every patient. Any
            // other value, null included, narrows the query to that patient and visit.
            if (mabn == "")
            {
                // With no patient code, only madv, the two integer filters and the report name
                // reach ReportChiPhi. Every other string slot is blank, including the two that
                // carry the patient and visit codes in the other branch.
                sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, "", "", "", "", "", "", "", "", "", "", "RptChiPhiCLS");
            }
            else
            {
                // mabn and makb go into the SQL text rather than into parameters, so they are
                // wrapped in quotes and any embedded quote is doubled. A null mabn is not equal to
                // "", so it takes this branch and becomes the literal ''.
                sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, "", "", "", "", "", "", "'" + (mabn ?? "").Replace("'", "''") + "'", "'" + (makb ?? "").Replace("'", "''") + "'", "", "", "RptChiPhiCLS");
            }

            // The SQL text is fixed once the ReportChiPhi object is built, and ngaybd, ngaykt,
            // thangkt and namkt never appear in it. They reach the query only through the
            // parameters bound below.
            string _commandText = sqlCHIPHI.sSQLKQ;
            // The command holds the text value it was given, so replacing sqlCHIPHI later would
            // not change what this command runs.
            cmd = new NpgsqlCommand(_commandText, conn);
            // The SQL produced by ReportChiPhi must use these names for its parameters. All five
            // are always bound, even when the text does not refer to some of them.
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = madv;
            // NpgsqlDbType.Date sends a date without a time of day, so any time part in ngaybd or
            // ngaykt plays no part in the range the SQL tests.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            // The end date is bound the same way. Whether a line dated on ngaykt itself is
            // included depends on the comparison written in the SQL text, not on this binding.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            // thangkt and namkt are bound as text, so the SQL receives them exactly as the caller
            // formatted them, leading zeros included. They are not checked or converted here.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
           
            // Setting SelectCommand last means the adapter sees the complete parameter list. Fill
            // reads the command only when it runs.
            da.SelectCommand = cmd;
            try
            {
                // Fill opens conn if it is closed and closes it again afterwards, while a
                // connection that is already open stays open. Every column read later, such as
                // dongia, giabh, doituong and madvmaloai, must come back from this query, or the
                // filter or the row lookups throw.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Database errors leave the method here, so the caller gets an exception instead
                // of a partial DataSet, and nothing after this point runs.
                throw (ex);
            }

            // Rows whose unit price, insured price and surcharge add up to zero are dropped before
            // either summary is built. Both summaries therefore see the same filtered rows.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0) + ISNULL(chenhlech, 0)) <> 0 ";
            // ToTable builds a new table from the rows the filter leaves visible, in the view's
            // current order. With no sort set, that is the order Fill produced. For example, a
            // line with dongia 0, null giabh and chenhlech 0 sums to 0 and is gone from dt from
            // here on.
            dt = dt.DefaultView.ToTable();
            dt.Columns.Add("tongtien");

            //Xử lý bảng dữ liệu
            // This copy is taken after the zero-price filter and after tongtien is added. The
            // department summary sorts its own view of this copy, so that sort does not reorder dt
            // while dt is being read.
            DataTable dtbanDau = dt.Copy();
            // dtbanDau only feeds the department summary below. It is not added to ds, so this
            // name is not among the returned tables.
            dtbanDau.TableName = "rptBanDau";

            // The four descriptive columns are given no type, so they are string columns and the
            // values copied into them are stored as text. The ten amount columns are double, so
            // the merge sums and the view filter work on numbers.
            DataTable _table = new DataTable();
            _table.Columns.Add("maloai");
            _table.Columns.Add("tenloai");
            _table.Columns.Add("kho");
            _table.Columns.Add("diengiai");
            _table.Columns.Add("slthuphi", typeof(double));
            _table.Columns.Add("thuphi", typeof(double));
            _table.Columns.Add("slbhyt", typeof(double));
            _table.Columns.Add("bhyt", typeof(double));
            _table.Columns.Add("sltreem", typeof(double));
            _table.Columns.Add("treem", typeof(double));
            _table.Columns.Add("slksk", typeof(double));
            _table.Columns.Add("ksk", typeof(double));
            _table.Columns.Add("slkhac", typeof(double));
            _table.Columns.Add("khac", typeof(double));

            // _maloai starts empty, so the search text for the first row is a lone comma, which
            // can never contain a wrapped key. The first row therefore always creates a summary
            // row.
            string _maloai = "";
            // Repeats are added to row _index - 1, the most recently created summary row, not to a
            // row found by its key. This pass therefore requires dt to deliver rows of the same
            // maloai next to each other.
            int _index = 0;
            // dt here is the filtered copy, still in the order the query returned.
            foreach (DataRow row in dt.Rows)
            {

                // _maloai is a running list of every category key already emitted, each key
                // followed by a comma. Commas are added on both sides so keys are matched whole.
                // For example, with "3,12," the search text is ",3,12,", so the key 2 looks for
                // ",2," and does not match inside 12.
                if (!("," + _maloai).Contains("," + row["maloai"].ToString() + ","))
                {
                    // NewRow gives a detached row with _table's columns. It becomes part of the
                    // table only at Rows.Add, after all its cells are filled.
                    DataRow dr = _table.NewRow();
                    // The descriptive cells come from the first row of each category. Later rows
                    // with the same maloai do not update tenloai, kho or diengiai.
                    dr["maloai"] = row["maloai"];
                    dr["tenloai"] = row["tenloai"];
                    dr["kho"] = row["kho"];
                    dr["diengiai"] = row["diengiai"];
                    
                    // A null doituong counts as 0, so rows with no patient type are totalled as
                    // self-paying.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")
                    {
                        // A self-paying row always adds its quantity to slthuphi, even when its
                        // amount comes to 0. The insured and child branches, by contrast, count
                        // quantity only for a non-zero amount.
                        dr["slthuphi"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        // For self-paying, health-check and other patients, the amount is the line
                        // total less the discount. For example, thanhtien 150000 with miengiam
                        // 20000 gives 130000.
                        dr["thuphi"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        // The remaining eight amount columns start at 0, so later rows of another
                        // patient type can be added onto them.
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")
                    {
                        // An insured first row leaves the self-paying columns at 0, and its money
                        // goes only to bhyt.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        // For insured rows, bhyt_thanh 0 (or null) takes the plain line total less
                        // the discount. Any other value takes the share worked out from the
                        // insured price further down.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            // With bhyt_thanh 0, the insured price, ptthu and surcharge are
                            // ignored. For example, thanhtien 200000 and miengiam 0 give bhyt
                            // 200000.
                            dr["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            // Rows in the CV store are charged by line total unless flagged as
                            // transport (vanchuyen 1). A transport row contributes 0 here.
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                // kho and vanchuyen are compared as text, so a numeric vanchuyen
                                // of 1 matches through its ToString form. kho must be exactly
                                // "CV", so a differently cased value such as "cv" goes to the
                                // insured-price formula instead.
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    dr["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    // A CV row that is not transport uses the plain line total
                                    // less the discount, the same as the bhyt_thanh 0 case, rather
                                    // than the insured-price formula.
                                    dr["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // This is quantity × (insured price × ptthu% + surcharge −
                                // discount × ptthu%). For example, soluong 2, giabh 100000, ptthu
                                // 80, chenhlech 5000 and miengiam 10000 give 2 × (80000 + 5000 −
                                // 8000) = 154000. The discount is scaled by ptthu but is not
                                // multiplied separately by quantity, because it sits inside the
                                // bracket that quantity multiplies.
                                dr["bhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                                 * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                                 * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                                 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                           * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                            
                        }
                        // Quantity is counted only when the insured amount is non-zero. A CV
                        // transport row or a zero-priced line therefore adds neither money nor
                        // quantity to the insured columns.
                        if (Convert.ToDouble(dr["bhyt"] == DBNull.Value ? 0 : dr["bhyt"]) != 0)
                        {
                            dr["slbhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else 
                        {
                            dr["slbhyt"] = Convert.ToDouble(0);
                        }
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")
                    {
                        // A child row (doituong 2) leaves both the self-paying and insured columns
                        // at 0, and its money goes to treem.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        // treem uses the same three-way rule as bhyt. When bhyt_thanh is 0, it
                        // takes the plain line total less the discount. The CV store gives the
                        // line total or 0, and any other row uses the insured-price formula.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            dr["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                // As in the insured branch, a CV transport row gives a child
                                // amount of 0.
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    dr["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // With ptthu 0, the formula reduces to quantity × surcharge, so
                                // soluong 3 and chenhlech 2000 give 6000. If chenhlech is also 0,
                                // the amount is 0 and sltreem stays at 0 below.
                                dr["treem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                                * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                                * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                                + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                          - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                          * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                            
                        }
                        // Quantity follows the same non-zero rule as the insured column, so
                        // sltreem and treem stay in step.
                        if (Convert.ToDouble(dr["treem"] == DBNull.Value ? 0 : dr["treem"]) != 0)
                        {
                            dr["sltreem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            dr["sltreem"] = Convert.ToDouble(0);
                        }
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")
                    {
                        // Health-check rows (doituong 4) skip the bhyt_thanh and CV rules entirely
                        // and always use the line total less the discount.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        // For example, soluong 2, thanhtien 300000 and miengiam 0 put 2 in slksk
                        // and 300000 in ksk.
                        dr["slksk"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dr["ksk"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else
                    {
                        // Any doituong other than 0, 1, 2 or 4, such as 3, lands in the other
                        // columns. A null doituong does not, because it was treated as 0 above.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        // Like health-check rows, these always count their quantity, whatever the
                        // amount.
                        dr["slkhac"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dr["khac"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                    }
                    // Every numeric column is given a value when the row is created. The merge
                    // branch below relies on this when it reads slbhyt and bhyt without a null
                    // check.
                    _table.Rows.Add(dr);
                    // The key is recorded only when a new row is created. _index stays equal to
                    // _table.Rows.Count.
                    _maloai = _maloai + row["maloai"] + ',';
                    _index++;
                }
                else
                {
                    // In a merge, the current row's own doituong picks the column, not the type of
                    // the row that created the summary row. One category row can therefore hold
                    // totals for several patient types.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")
                    {
                        // The summary cell always holds a number here, because every cell is set
                        // when the row is created. The quantity is added even when the amount is
                        // 0.
                        _table.Rows[_index - 1]["slthuphi"] = Convert.ToDouble(_table.Rows[_index - 1]["slthuphi"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["slthuphi"])
                                                                            + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        // For example, a running thuphi of 130000 plus a row with thanhtien 50000
                        // and miengiam 5000 gives 175000.
                        _table.Rows[_index - 1]["thuphi"] = Convert.ToDouble(_table.Rows[_index - 1]["thuphi"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["thuphi"])
                                                                             + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")
                    {
                        // bhytt holds this row's insured amount under the same rules used when a
                        // summary row is created. It is added only when non-zero, so the quantity
                        // and money totals stay consistent with each other.
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    bhytt = 0;
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // For example, soluong 1, giabh 10000, ptthu 100, chenhlech 0 and
                                // miengiam 20000 give 1 × (10000 − 20000) = −10000.
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                            * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                            * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                            + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                      - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                      * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                            
                        }
                        // The test is for non-zero, not positive. A negative amount such as −10000
                        // still adds its quantity to slbhyt and lowers bhyt.
                        if (bhytt != 0)
                        {
                            _table.Rows[_index - 1]["slbhyt"] = Convert.ToDouble(_table.Rows[_index - 1]["slbhyt"])
                                                                                + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            _table.Rows[_index - 1]["bhyt"] = Convert.ToDouble(_table.Rows[_index - 1]["bhyt"])
                                                                                + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")
                    {
                        // This bhytt is scoped to the child branch and feeds treem, not bhyt, but
                        // it follows the same three-way rule.
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                // This check has no DBNull guard, but a null vanchuyen turns into
                                // an empty string. That never equals "1", so the outcome matches
                                // the guarded checks.
                                if (row["vanchuyen"].ToString() == "1")
                                {
                                    bhytt = 0;
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                             * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                             * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                             + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                       * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        // Quantity and money for the child columns are added together only when
                        // the amount is non-zero, matching the rule used at row creation.
                        if (bhytt != 0)
                        {
                            // For example, sltreem 2 and treem 80000, plus a row with soluong 1
                            // and amount 40000, give 3 and 120000.
                            _table.Rows[_index - 1]["sltreem"] = Convert.ToDouble(_table.Rows[_index - 1]["sltreem"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["sltreem"])
                                                                                + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            _table.Rows[_index - 1]["treem"] = Convert.ToDouble(_table.Rows[_index - 1]["treem"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["treem"])
                                                                                + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")
                    {
                        // Health-check and other rows add their quantity whether or not the amount
                        // is zero.
                        _table.Rows[_index - 1]["slksk"] = Convert.ToDouble(_table.Rows[_index - 1]["slksk"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["slksk"])
                                                                             + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        // A discount larger than the line total makes this contribution negative.
                        // For example, thanhtien 50000 and miengiam 60000 lower ksk by 10000.
                        _table.Rows[_index - 1]["ksk"] = Convert.ToDouble(_table.Rows[_index - 1]["ksk"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["ksk"])
                                                                             + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else
                    {
                        // Rows with any other doituong accumulate into slkhac and khac, using the
                        // plain line total less the discount, like health-check rows.
                        _table.Rows[_index - 1]["slkhac"] = Convert.ToDouble(_table.Rows[_index - 1]["slkhac"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["slkhac"])
                                                                             + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        _table.Rows[_index - 1]["khac"] = Convert.ToDouble(_table.Rows[_index - 1]["khac"] == DBNull.Value ? 0 : _table.Rows[_index - 1]["khac"])
                                                                             + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                }
            }
            // This filter applies only to the table's DefaultView. Rows whose five amounts sum to
            // zero or less are hidden from any consumer that reads through the view.
            _table.DefaultView.RowFilter = " thuphi + bhyt + treem + ksk + khac > 0 ";
            //--End Bang Du Lieu

            DataTable _tableKho = new DataTable();
            // The view belongs to dtbanDau. Setting Sort changes only the order the view presents,
            // not the order of dtbanDau.Rows.
            DataView _viewKho = dtbanDau.DefaultView;
            // A descending sort on madvmaloai places rows with the same department-and-category
            // key next to each other. The merge below depends on this, because it adds every
            // repeat to the last row created.
            _viewKho.Sort = "madvmaloai desc";
            // ToTable copies the rows in sorted order, so the loop walks the keys in the order of
            // the sort.
            _tableKho = _viewKho.ToTable();
            // _tablekho (lower-case k) is the department summary being built, while _tableKho
            // (capital K) is the sorted input. The two names differ only in case.
            DataTable _tablekho = new DataTable();
            _tablekho.Columns.Add("maloai");
            _tablekho.Columns.Add("tenloai");
            _tablekho.Columns.Add("kho");
            _tablekho.Columns.Add("diengiai");
            // madv and tendv are the only columns this summary has beyond the category summary.
            // The amount columns keep the same names, types and order.
            _tablekho.Columns.Add("madv");
            _tablekho.Columns.Add("tendv");
            _tablekho.Columns.Add("slthuphi", typeof(double));
            _tablekho.Columns.Add("thuphi", typeof(double));
            _tablekho.Columns.Add("slbhyt", typeof(double));
            _tablekho.Columns.Add("bhyt", typeof(double));
            _tablekho.Columns.Add("sltreem", typeof(double));
            _tablekho.Columns.Add("treem", typeof(double));
            _tablekho.Columns.Add("slksk", typeof(double));
            _tablekho.Columns.Add("ksk", typeof(double));
            _tablekho.Columns.Add("slkhac", typeof(double));
            _tablekho.Columns.Add("khac", typeof(double));

            // This works the same way as _maloai, but the key combines department and category.
            // Each summary row therefore belongs to exactly one department and one category.
            string _madvmaloai = "";
            // _indexkho mirrors _index: it equals _tablekho.Rows.Count, and merges write to row
            // _indexkho - 1.
            int _indexkho = 0;
            // Rows arrive in descending madvmaloai order, so the department rows in _tablekho come
            // out in that order too.
            foreach (DataRow row in _tableKho.Rows)
            {

                // The whole-key comma match works as in the category summary. Repeats go to row
                // _indexkho - 1, so this also needs equal keys to be next to each other, which the
                // sort above provides.
                if (!("," + _madvmaloai).Contains("," + row["madvmaloai"].ToString() + ","))
                {
                    DataRow dr = _tablekho.NewRow();
                    dr["maloai"] = row["maloai"];
                    dr["tenloai"] = row["tenloai"];
                    dr["kho"] = row["kho"];
                    dr["diengiai"] = row["diengiai"];
                    // madv and tendv come from the first row of each key. Later rows with the same
                    // key are assumed to have the same department.
                    dr["madv"] = row["madv"];
                    dr["tendv"] = row["tendv"];
                    // Each branch below repeats the category summary's rules column for column.
                    // Only the target table and the descriptive cells differ.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")
                    {
                        // Self-paying quantity again counts whatever the amount comes to.
                        dr["slthuphi"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dr["thuphi"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")
                    {
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        // The insured amount rules here are identical to the category summary.
                        // Both summaries must change together, or their totals will no longer
                        // agree.
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            dr["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    dr["bhyt"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    // A non-transport CV row uses the plain line total less the
                                    // discount, as in the category summary.
                                    dr["bhyt"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // This uses the same formula as the category summary. With soluong
                                // 1, giabh 50000, ptthu 100, chenhlech 0 and miengiam 0 it gives
                                // 50000.
                                dr["bhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                                 * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                                 * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                                 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                           * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                            
                        }
                        // Quantity counts only when the insured amount is non-zero, matching the
                        // category summary.
                        if (Convert.ToDouble(dr["bhyt"] == DBNull.Value ? 0 : dr["bhyt"]) != 0)
                        {
                            dr["slbhyt"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else 
                        {
                            dr["slbhyt"] = Convert.ToDouble(0);
                        }
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")
                    {
                        // Child first rows in this summary leave the self-paying and insured
                        // columns at 0, as in the category summary.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            dr["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    dr["treem"] = Convert.ToDouble(0);
                                }
                                else
                                {
                                    dr["treem"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                // For example, soluong 2, giabh 30000, ptthu 50, chenhlech 1000
                                // and miengiam 0 give 2 × (15000 + 1000 − 0) = 32000.
                                dr["treem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                                * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                                * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                                + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                          - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                          * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                            
                        }
                        if (Convert.ToDouble(dr["treem"] == DBNull.Value ? 0 : dr["treem"]) != 0)
                        {
                            dr["sltreem"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        }
                        else
                        {
                            dr["sltreem"] = Convert.ToDouble(0);
                        }
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")
                    {
                        // Health-check rows again use the plain line total less the discount and
                        // always count their quantity.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dr["ksk"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        dr["slkhac"] = Convert.ToDouble(0);
                        dr["khac"] = Convert.ToDouble(0);
                    }
                    else
                    {
                        // As before, any other doituong goes to slkhac and khac.
                        dr["slthuphi"] = Convert.ToDouble(0);
                        dr["thuphi"] = Convert.ToDouble(0);
                        dr["slbhyt"] = Convert.ToDouble(0);
                        dr["bhyt"] = Convert.ToDouble(0);
                        dr["sltreem"] = Convert.ToDouble(0);
                        dr["treem"] = Convert.ToDouble(0);
                        dr["slksk"] = Convert.ToDouble(0);
                        dr["ksk"] = Convert.ToDouble(0);
                        dr["slkhac"] = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        dr["khac"] = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                    }
                    // The row is added before its key is recorded. From the next input row on, the
                    // same madvmaloai is found and merged into this row.
                    _tablekho.Rows.Add(dr);
                    // A null madvmaloai converts to an empty key and appends a lone comma. A later
                    // null key then matches as two adjacent commas and merges into this row, as
                    // long as it stays adjacent.
                    _madvmaloai = _madvmaloai + row["madvmaloai"] + ',';
                    // _indexkho is raised only here, together with Rows.Add, which keeps row
                    // _indexkho - 1 pointing at the row just created.
                    _indexkho++;
                }
                else
                {
                    // As in the category summary, the current row's doituong picks the columns, so
                    // one department row may collect totals for several patient types.
                    if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "0")
                    {
                        // For example, a running slthuphi of 1 plus a row with soluong 2 gives 3.
                        // The quantity counts even when the amount is 0.
                        _tablekho.Rows[_indexkho - 1]["slthuphi"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["slthuphi"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["slthuphi"])
                                                                            + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        _tablekho.Rows[_indexkho - 1]["thuphi"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["thuphi"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["thuphi"])
                                                                             + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "1")
                    {
                        // The per-row insured amount is added only when non-zero, matching the
                        // rule in the category summary.
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                if ((row["vanchuyen"] == DBNull.Value ? 0 : row["vanchuyen"]).ToString() == "1")
                                {
                                    bhytt = 0;
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                            * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                            * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                            + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                      - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                      * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                            
                        }
                        // Quantity and amount are added together only for a non-zero bhytt,
                        // negative values included.
                        if (bhytt != 0)
                        {
                            _tablekho.Rows[_indexkho - 1]["slbhyt"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["slbhyt"])
                                                                                + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            _tablekho.Rows[_indexkho - 1]["bhyt"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["bhyt"])
                                                                                + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "2")
                    {
                        // The child merge works out its amount with the same rule as the insured
                        // merge, then adds to treem and sltreem instead.
                        double bhytt = 0;
                        if ((row["bhyt_thanh"] == DBNull.Value ? 0 : row["bhyt_thanh"]).ToString() == "0")
                        {
                            bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                        }
                        else
                        {
                            if ((row["kho"] == DBNull.Value ? 0 : row["kho"]).ToString() == "CV")
                            {
                                // A null vanchuyen turns into an empty string, which is not "1",
                                // so the result is the same as the guarded checks.
                                if (row["vanchuyen"].ToString() == "1")
                                {
                                    bhytt = 0;
                                }
                                else
                                {
                                    bhytt = Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                       - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]);
                                }
                            }
                            else
                            {
                                bhytt = Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"])
                                                                 * ((Convert.ToDouble(row["giabh"] == DBNull.Value ? 0 : row["giabh"])
                                                                 * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01
                                                                 + Convert.ToDouble(row["chenhlech"] == DBNull.Value ? 0 : row["chenhlech"]))
                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"])
                                           * Convert.ToDouble(row["ptthu"] == DBNull.Value ? 0 : row["ptthu"]) * 0.01);
                            }
                        }
                        if (bhytt != 0)
                        {
                            _tablekho.Rows[_indexkho - 1]["sltreem"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["sltreem"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["sltreem"])
                                                                                + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                            _tablekho.Rows[_indexkho - 1]["treem"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["treem"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["treem"])
                                                                                + bhytt;
                        }
                    }
                    else if ((row["doituong"] == DBNull.Value ? 0 : row["doituong"]).ToString() == "4")
                    {
                        // Health-check merges add both quantity and amount unconditionally, as in
                        // the category summary.
                        _tablekho.Rows[_indexkho - 1]["slksk"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["slksk"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["slksk"])
                                                                             + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        _tablekho.Rows[_indexkho - 1]["ksk"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["ksk"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["ksk"])
                                                                             + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                    else
                    {
                        // Rows with any other doituong do the same for slkhac and khac.
                        _tablekho.Rows[_indexkho - 1]["slkhac"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["slkhac"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["slkhac"])
                                                                             + Convert.ToDouble(row["soluong"] == DBNull.Value ? 0 : row["soluong"]);
                        _tablekho.Rows[_indexkho - 1]["khac"] = Convert.ToDouble(_tablekho.Rows[_indexkho - 1]["khac"] == DBNull.Value ? 0 : _tablekho.Rows[_indexkho - 1]["khac"])
                                                                             + (Convert.ToDouble(row["thanhtien"] == DBNull.Value ? 0 : row["thanhtien"])
                                                                           - Convert.ToDouble(row["miengiam"] == DBNull.Value ? 0 : row["miengiam"]));
                    }
                }
            }
            // This uses the same view-only filter as the category summary, hiding department rows
            // whose amounts sum to zero or less.
            _tablekho.DefaultView.RowFilter = " thuphi + bhyt + treem + ksk + khac > 0 ";
            //--End Bang Du Lieu

            _table.TableName = "rpttonghop";
            // The report reads these tables by the names set here, so the names must not change.
            ds.Tables.Add(_table);
            // Table names within a DataSet must differ, and adding a second table with an existing
            // name throws. The two names set here are distinct.
            _tablekho.TableName = "rpttonghoptheokhoa";
            // The table keeps its DefaultView filter after joining ds. Code that reads Rows
            // directly still sees every department row, including those with a total of 0 or less.
            ds.Tables.Add(_tablekho);

            // The caller receives the same DataSet object held in ds. The next call assigns a new
            // DataSet to the field and leaves this one unchanged.
            return ds;
        }
    }
}
