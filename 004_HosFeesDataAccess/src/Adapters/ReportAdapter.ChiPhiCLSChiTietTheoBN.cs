/*
 * Builds three variants of a per-patient cost detail report by having ReportChiPhi generate the
 * SQL text and then binding the filter values as named Npgsql parameters. Every variant reuses the
 * partial class's shared fields (ds, da, dt, cmd, conn, sqlCHIPHI), resetting the first three at
 * the start of each call. Each variant fills a DataTable, drops rows whose dongia and giabh are
 * both zero or null, and computes a tongtien amount for each row from a fixed rule chain. It
 * returns a DataSet holding a filtered copy in which only rows with positive tongtien remain.
 */
using System;
using System.Data;
using Npgsql;
using LibraryApp;
using NpgsqlTypes;
using System.Data.Common;
using System.Windows.Forms;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using NPoco;
using OTH.Common;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        #region Public method
        /// <summary>
        /// RptChiPhiCLSChiTietTheoBN
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBN(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt,
            string maloai, int iNoiTru, int iLoaiBienLai, string macls, string madv)
        {
            // Fresh objects for every call, so rows from an earlier report on the same adapter
            // instance never carry over.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            int iThamSoPhiVC = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));
            // The positional arguments pick which filters ReportChiPhi puts into the SQL: here
            // madv, macls and maloai, with the last argument naming the report so the generator
            // can pick its query shape.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, "", "", "", "", macls, maloai, "", "", "", "",
                "RptChiPhiCLSChiTietTheoBN");
            string strSQL = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(strSQL, conn);
            // Parameter names must match the placeholders in sSQLKQ. Dates go as
            // NpgsqlDbType.Date, so any time part of ngaybd or ngaykt is not compared.
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlDbType.Varchar)).Value = maloai;
            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlDbType.Varchar)).Value = macls;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill opens and closes conn itself if it is not already open, loading every
                // column the generated SELECT returns into dt.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // DataColumn-expression ISNULL treats a missing price as 0. For example, dongia 0 and
            // giabh null give 0, so the row is hidden, while dongia 0 and giabh 50000 keep it.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            // The filtered view is copied into a new table because dt.Rows indexes all rows
            // regardless of the view filter. The loop below must see only the kept rows.
            dt = dt.DefaultView.ToTable();
            // The new column starts as DBNull in every row and is filled only by the branches
            // below.
            dt.Columns.Add("tongtien", typeof(Double));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // A null doituong is read as 0, so it also takes this branch. Here tongtien is
                // simply thanhtien minus miengiam, e.g. 150000 - 20000 = 130000.
                if ((dt.Rows[i]["doituong"] == DBNull.Value ? 0 : dt.Rows[i]["doituong"]).ToString() == "0"
                    || (dt.Rows[i]["doituong"] == DBNull.Value ? 0 : dt.Rows[i]["doituong"]).ToString() == "4")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                        - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                    continue;
                }
                // bhyt_thanh equal to 0 or null also uses the plain thanhtien minus miengiam
                // amount and skips the insurance formula.
                if ((dt.Rows[i]["bhyt_thanh"] == DBNull.Value ? 0 : dt.Rows[i]["bhyt_thanh"]).ToString() == "0")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                        - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                    continue;
                }
                // Rows whose kho is CV and whose vanchuyen is 1 get no tongtien at all. The null
                // value then fails the later tongtien > 0 filter, so those rows are left out of
                // the report.
                if ((dt.Rows[i]["kho"] == DBNull.Value ? 0 : dt.Rows[i]["kho"]).ToString() == "CV")
                {
                    if ((dt.Rows[i]["vanchuyen"] == DBNull.Value ? 0 : dt.Rows[i]["vanchuyen"]).ToString() == "1")
                    { continue; }
                    else
                    {
                        dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                            - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                        continue;
                    }
                }

                // Rows with no earlier match take the share formula: soluong × (giabh × ptthu% +
                // chenhlech) − miengiam × ptthu%. With soluong 2, giabh 100000, ptthu 20,
                // chenhlech 5000 and miengiam 10000, this gives 2 × (20000 + 5000) − 2000 = 48000.
                dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["soluong"] == DBNull.Value ? 0 : dt.Rows[i]["soluong"])
                    * (Convert.ToDouble(dt.Rows[i]["giabh"] == DBNull.Value ? 0 : dt.Rows[i]["giabh"])
                       * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? 0 : dt.Rows[i]["ptthu"]) * 0.01
                        + Convert.ToDouble(dt.Rows[i]["chenhlech"] == DBNull.Value ? 0 : dt.Rows[i]["chenhlech"]))
                    - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"])
                        * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? 0 : dt.Rows[i]["ptthu"]) * 0.01;
            }

            // This drops zero, negative and null totals. It affects only the view, and the copy
            // taken below holds just the surviving rows.
            dt.DefaultView.RowFilter = " tongtien > 0 ";

            dt.TableName = "rpttonghop";
            // The DataSet receives a new table built from the filtered view, not dt itself, so
            // later edits to the shared dt field do not alter the returned result.
            ds.Tables.Add(dt.DefaultView.ToTable());

            return ds;
        }

        /// <summary>
        /// RptChiPhiCLSChiTietTheoBNCPhi
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNCPhi(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt,
            string maloai, int iNoiTru, int iLoaiBienLai, string maid, string mabn, string sobl)
        {
            // Resets the shared fields exactly as the first report does before any query runs.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            int iThamSoPhiVC = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));
            // This variant filters by sobl, mabn and maid instead of madv and macls, and passes
            // KhoNotIn as an extra option to the SQL generator.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, "", "", sobl, "", "", "", maloai, mabn, maid, "KhoNotIn", "",
                "RptChiPhiCLSChiTietTheoBNCPhi");
            string strSQL = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlDbType.Varchar)).Value = maloai;
            // maid, mabn and sobl are bound as text. Their placeholders come from the SQL built
            // with the same values just above.
            cmd.Parameters.Add(new NpgsqlParameter("maid", NpgsqlDbType.Varchar)).Value = maid;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = sobl;

            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // The rest of this method repeats the first report's row filter, tongtien rules and
            // positive-total filter. A change to those rules must be made in all three methods to
            // keep the reports consistent.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            dt = dt.DefaultView.ToTable();
            dt.Columns.Add("tongtien", typeof(Double));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if ((dt.Rows[i]["doituong"] == DBNull.Value ? 0 : dt.Rows[i]["doituong"]).ToString() == "0"
                    || (dt.Rows[i]["doituong"] == DBNull.Value ? 0 : dt.Rows[i]["doituong"]).ToString() == "4")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                        - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                    continue;
                }
                if ((dt.Rows[i]["bhyt_thanh"] == DBNull.Value ? 0 : dt.Rows[i]["bhyt_thanh"]).ToString() == "0")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                        - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                    continue;
                }
                if ((dt.Rows[i]["kho"] == DBNull.Value ? 0 : dt.Rows[i]["kho"]).ToString() == "CV")
                {
                    if ((dt.Rows[i]["vanchuyen"] == DBNull.Value ? 0 : dt.Rows[i]["vanchuyen"]).ToString() == "1")
                    { continue; }
                    else
                    {
                        dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                            - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                        continue;
                    }
                }

                dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["soluong"] == DBNull.Value ? 0 : dt.Rows[i]["soluong"])
                    * (Convert.ToDouble(dt.Rows[i]["giabh"] == DBNull.Value ? 0 : dt.Rows[i]["giabh"])
                       * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? 0 : dt.Rows[i]["ptthu"]) * 0.01
                        + Convert.ToDouble(dt.Rows[i]["chenhlech"] == DBNull.Value ? 0 : dt.Rows[i]["chenhlech"]))
                    - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"])
                        * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? 0 : dt.Rows[i]["ptthu"]) * 0.01;
            }

            dt.DefaultView.RowFilter = " tongtien > 0 ";

            dt.TableName = "rpttonghop";
            ds.Tables.Add(dt.DefaultView.ToTable());

            return ds;
        }

        /// <summary>
        /// RptChiPhiCLSChiTietTheoBNTheoDoiTuong
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNTheoDoiTuong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt,
            string maloai, int iNoiTru, int iLoaiBienLai, string macls, string madt, string madv)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            int iThamSoPhiVC = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));
            // Same filters as the first report plus madt, passed to the generator as its
            // thirteenth argument so the query can restrict by that value.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, "", "", "", "", macls, maloai, "", "", "", madt,
                "RptChiPhiCLSChiTietTheoBNTheoDoiTuong");
            string strSQL = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(strSQL, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlDbType.Varchar)).Value = maloai;
            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlDbType.Varchar)).Value = macls;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // NpgsqlDbType.Unknown sends madt untyped as text, leaving PostgreSQL to infer the
            // type from how the placeholder is used in the SQL.
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlDbType.Unknown)).Value = madt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // From here on, the processing is identical to the first report: skip zero-price rows,
            // compute tongtien by the same chain, keep only positive totals.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            dt = dt.DefaultView.ToTable();
            dt.Columns.Add("tongtien", typeof(Double));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if ((dt.Rows[i]["doituong"] == DBNull.Value ? 0 : dt.Rows[i]["doituong"]).ToString() == "0"
                    || (dt.Rows[i]["doituong"] == DBNull.Value ? 0 : dt.Rows[i]["doituong"]).ToString() == "4")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                        - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                    continue;
                }
                if ((dt.Rows[i]["bhyt_thanh"] == DBNull.Value ? 0 : dt.Rows[i]["bhyt_thanh"]).ToString() == "0")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                        - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                    continue;
                }
                if ((dt.Rows[i]["kho"] == DBNull.Value ? 0 : dt.Rows[i]["kho"]).ToString() == "CV")
                {
                    if ((dt.Rows[i]["vanchuyen"] == DBNull.Value ? 0 : dt.Rows[i]["vanchuyen"]).ToString() == "1")
                    { continue; }
                    else
                    {
                        dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? 0 : dt.Rows[i]["thanhtien"])
                            - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"]);
                        continue;
                    }
                }

                dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["soluong"] == DBNull.Value ? 0 : dt.Rows[i]["soluong"])
                    * (Convert.ToDouble(dt.Rows[i]["giabh"] == DBNull.Value ? 0 : dt.Rows[i]["giabh"])
                       * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? 0 : dt.Rows[i]["ptthu"]) * 0.01
                        + Convert.ToDouble(dt.Rows[i]["chenhlech"] == DBNull.Value ? 0 : dt.Rows[i]["chenhlech"]))
                    - Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? 0 : dt.Rows[i]["miengiam"])
                        * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? 0 : dt.Rows[i]["ptthu"]) * 0.01;
            }

            dt.DefaultView.RowFilter = " tongtien > 0 ";

            dt.TableName = "rpttonghop";
            // The returned DataSet holds one table, a copy taken from the view after the tongtien
            // > 0 filter.
            ds.Tables.Add(dt.DefaultView.ToTable());

            return ds;
        }
        #endregion
    }
}
