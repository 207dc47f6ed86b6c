/*
 * Builds report DataSets for a fee-reporting adapter by running PostgreSQL queries through Npgsql
 * and then reworking the rows in memory. Two methods take their SQL text from a ReportChiPhi
 * object. They fill a table, compute a per-row tongtien from price, insurance and discount
 * columns, and return only positive totals in a table named rpttonghop. The other methods assemble
 * SQL from filter fragments chosen by flag values, bind named parameters and fill the result
 * directly. Every method reassigns the shared instance fields ds, da and cmd, and uses the
 * connection conn.
 */
using System;
using System.Linq;
using System.Data;
using Npgsql;
using LibraryApp;
using OTH.Common;
namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns one table, rpttonghop, holding the service lines selected by the ReportChiPhi
        /// query, each with a computed tongtien column. Lines whose computed total is not above
        /// zero are left out.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNTheoPhong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, string macls, int iNoiTru, int iLoaiBienLai, string maphong, string madv)
        {
            // These instance fields are shared by all report methods, so each call replaces them
            // with fresh objects before filling.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            #region

            int iCheckVanChuyenTT = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));

            // ReportChiPhi builds the query text from these filters and the report name, and
            // sSQLKQ exposes the result. The parameters bound below are matched to the named
            // placeholders in that text by name.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, maphong, "", "", "", macls, maloai, "", "", "", "", "RptChiPhiCLSChiTietTheoBNTheoPhong");
            string sql = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maloai;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maphong;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = macls;
            // Bound as Date, so any time of day carried by ngaybd or ngaykt is not sent to the
            // query.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            da.SelectCommand = cmd;
            try
            {
                // Fill opens conn if it is closed, restores its previous state afterwards, and
                // creates columns in dt from the result set.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // Rows where both dongia and giabh are zero are removed before tongtien is worked out.
            // A null price counts as 0.
            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            // ToTable copies only the rows that pass the filter into a new table. The loop below
            // needs that copy because dt.Rows ignores a RowFilter and would still visit the
            // excluded rows.
            dt = dt.DefaultView.ToTable();
            // The column is added to the filtered copy, so every row starts with DBNull here until
            // a branch below assigns a value.
            dt.Columns.Add("tongtien", typeof(double));

            // Chooses a formula per row. A null input is read as "0", and code columns are
            // compared as strings.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // For doituong 0 or 4, or a null doituong, the total is thanhtien minus miengiam.
                // For example, thanhtien 200000 with miengiam 50000 gives 150000.
                if ((dt.Rows[i]["doituong"] == DBNull.Value ? "0" : dt.Rows[i]["doituong"]).ToString() == "0" ||
                    (dt.Rows[i]["doituong"] == DBNull.Value ? "0" : dt.Rows[i]["doituong"]).ToString() == "4")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? "0" : dt.Rows[i]["thanhtien"]) -
                                                Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]);
                }
                else
                {
                    // For any other doituong, a bhyt_thanh of 0 or null also falls back to
                    // thanhtien minus miengiam.
                    if ((dt.Rows[i]["bhyt_thanh"] == DBNull.Value ? "0" : dt.Rows[i]["bhyt_thanh"]).ToString() == "0")
                    {                        
                            dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? "0" : dt.Rows[i]["thanhtien"]) -
                                                        Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]);
                    }
                    else
                    {
                        // Rows from kho CV are handled apart from every other insured row.
                        if ((dt.Rows[i]["kho"] == DBNull.Value ? "0" : dt.Rows[i]["kho"]).ToString() == "CV")
                        {
                            if ((dt.Rows[i]["vanchuyen"] == DBNull.Value ? "0" : dt.Rows[i]["vanchuyen"]).ToString() == "1")
                            {
                            }
                            else
                            {
                                // A CV row whose vanchuyen is not "1" takes the plain thanhtien
                                // minus miengiam total.
                                dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? "0" : dt.Rows[i]["thanhtien"]) -
                                                            Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]);
                            }
                        }
                        else
                        {
                            // Any other insured row computes soluong × (giabh × ptthu% +
                            // chenhlech) − miengiam × ptthu%. For example, soluong 2, giabh
                            // 100000, ptthu 20, chenhlech 5000 and miengiam 10000 give 2 × (20000
                            // + 5000) − 2000 = 48000.
                            dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["soluong"] == DBNull.Value ? "0" : dt.Rows[i]["soluong"])*
                                                        (Convert.ToDouble(dt.Rows[i]["giabh"] == DBNull.Value ? "0" : dt.Rows[i]["giabh"])*
                                                        Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? "0" : dt.Rows[i]["ptthu"])*0.01 + 
                                                        Convert.ToDouble(dt.Rows[i]["chenhlech"] == DBNull.Value ? "0" : dt.Rows[i]["chenhlech"]))-
                                                        (Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"])* Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? "0" : dt.Rows[i]["ptthu"]) * 0.01);
                        }
                    }
                }
            }

            // Keeps only positive totals. A null tongtien fails the comparison in a DataView
            // filter, so such a row is dropped as well.
            dt.DefaultView.RowFilter = " tongtien > 0 ";
            // The name is set before ToTable because ToTable() with no name copies the source
            // table's name. That is how the returned table ends up named rpttonghop.
            dt.TableName = "rpttonghop";
            ds.Tables.Add(dt.DefaultView.ToTable());
            #endregion

            return ds;
        }
        /// <summary>
        /// Lists receipts from thuchi as one row each, with thucthu shown as tongtien. A receipt is
        /// included if it is a pttd receipt, or a pt receipt whose soct is the soctvp of a
        /// non-deleted, paid debt dated in the range.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNThuTuDoThuNoTheoDoiTuong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string loai, int iNoiTru, int iLoaiBienLai, string macls, string maphong, string madv,bool bChiTietCLS,string madt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            string sLoaiBienLai = "";
            // iLoaiBienLai 0 or 1 filters on the receipt book's loai, with a null loai counted as
            // 0. Any other value adds no book-type condition.
            if (iLoaiBienLai == 0)
            {
                sLoaiBienLai = " and coalesce(bl.loai,0) = 0 ";
            }
            else
            {
                if (iLoaiBienLai == 1)
                {
                    sLoaiBienLai = " and coalesce(bl.loai,0) = 1 ";
                }else
                    sLoaiBienLai = "";
            }

            string sLocDoiTuong = "";
            // The object filter goes into the SQL only when madt is non-empty. The matching
            // parameter is bound under the same test so the query text and its parameters stay in
            // step.
            if (madt != "")
            {
                sLocDoiTuong = " and dt.bhyt = :madt ";
            }


            // Inner joins to dmdoituong, dmquyenbl and dmdonvi (with loaidv = 1) drop any receipt
            // lacking a match in each of them. Patient and registration data are left joined, so
            // hoten, tuoi and mathe can be null. gioitinh 0 shows as Nữ and any other value as
            // Nam, and soluong is the constant 1 on every row.
            string sql = " select tc.makb, (bn.holot || ' ' || bn.ten) as hoten, (case when bn.gioitinh = 0 then 'Nữ' else 'Nam' end) as gtinh, " +
                                    "(dk.tuoi ||' '|| (case when dk.dvttuoi = 2 then 'T' when dk.dvttuoi = 3 then 'N' else '' end)) as tuoi, " +
                                    " dk.mathe, bn.diachi, tc.sobl, tc.soct, tc.ngayct::date as ngayct, to_number('1', '99G999D9S') as soluong, tc.thucthu as tongtien, " +
                                    " tc.madv, dv.tendv "+
                                    " from current.thuchi tc "+
                                    " left join current.dmbenhnhan bn on (tc.mabn = bn.mabn) " +
                                    " left join current.psdangky dk on (tc.mabn = dk.mabn and tc.makb = dk.makb) " +
                                    " inner join current.dmdoituong dt on (tc.madt = dt.madt) " +
                                    " inner join current.dmquyenbl bl on (tc.khct = bl.kyhieu AND tc.quyen = bl.quyen) " +
                                    " inner join current.dmdonvi dv on (tc.madv = dv.madv and dv.loaidv = 1)" +
                                    " where tc.xoa = 0 " +
                                    "   and (tc.loai IN ('pttd') OR "+
                                    "                              ( "+
                                    "                               tc.loai IN ('pt') AND tc.soct IN (SELECT bnn.soctvp "+
                                    "                               FROM current.benhnhanno bnn "+
                                    "                               WHERE bnn.xoa = 0 "+
                                    "                               AND bnn.ngayct::date >= :ngaybd AND bnn.ngayct <= :ngaykt "+
                                    "                               AND bnn.dathu = 1 "+
                                    "                       \t\t\t\t\t\t\t               )                               ) "+
                                    "         ) "+
                                    "    " + sLocDoiTuong +
                                    "   AND tc.ngayct::date >= :ngaybd AND tc.ngayct::date < :ngaykt " +                                    
                                    "   and tc.thangkt = :thangkt and tc.namkt = :namkt " +
                                    "    " + sLoaiBienLai + " ";

            // The command runs on the shared connection; every placeholder in the text must have a
            // bound parameter of the same name.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loai;


            if (madt != "")
            {
                // madt must parse as a 16-bit integer. Text such as "abc" throws FormatException
                // before the query runs.
                cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = Convert.ToInt16(madt);
            }

            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            // One day is added to ngaykt. The debt subquery compares bnn.ngayct without a ::date
            // cast, so this lets it reach through the whole final day. The outer tc.ngayct::date
            // check uses < :ngaykt, so it stops at the chosen end date.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt.AddDays(1);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            da.SelectCommand = cmd;
            try
            {
                // The result columns come straight from the SELECT list. tongtien is already
                // present, so no computation follows.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }


            // Receipts whose thucthu is zero or negative are dropped from the copied table named
            // rpttonghop.
            dt.DefaultView.RowFilter = " tongtien > 0 ";
            dt.TableName = "rpttonghop";
            ds.Tables.Add(dt.DefaultView.ToTable());

            return ds;
        }

        /// <summary>
        /// Follows the same fill, compute and filter steps as RptChiPhiCLSChiTietTheoBNTheoPhong.
        /// The difference is that madt goes to ReportChiPhi and is bound as a numeric parameter, so
        /// the query can restrict by object.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, int iNoiTru, int iLoaiBienLai, string macls, string maphong, string madv,string madt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            #region

            int iCheckVanChuyenTT = Convert.ToInt16(ClsThamSo.GetThamSo("cphivanchuyentt"));

            // madt is the only argument that differs from the call in the room report above. The
            // report name passed last also differs, which lets ReportChiPhi tell the two apart.
            sqlCHIPHI = new ReportChiPhi(iNoiTru, iLoaiBienLai, madv, maphong, "", "", "", macls, maloai, "", "", "", madt, "RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong");
            string sql = sqlCHIPHI.sSQLKQ;
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maloai;
            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = macls;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maphong;
            // madt is converted with no empty check, so callers must pass a numeric code. An empty
            // string throws FormatException before any database work.
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = Convert.ToInt16(madt);

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            dt.DefaultView.RowFilter = " (ISNULL(dongia, 0) + ISNULL(giabh, 0)) <> 0 ";
            // The copy is needed so that dt.Rows in the loop holds only rows with a non-zero
            // dongia or giabh.
            dt = dt.DefaultView.ToTable();            
            dt.Columns.Add("tongtien", typeof(double));

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The formula branches match the room report: doituong 0 or 4, or bhyt_thanh 0,
                // gives thanhtien minus miengiam.
                if ((dt.Rows[i]["doituong"] == DBNull.Value ? "0" : dt.Rows[i]["doituong"]).ToString() == "0" ||
                    (dt.Rows[i]["doituong"] == DBNull.Value ? "0" : dt.Rows[i]["doituong"]).ToString() == "4")
                {
                    dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? "0" : dt.Rows[i]["thanhtien"]) -
                                                Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]);
                }
                else
                {
                    if ((dt.Rows[i]["bhyt_thanh"] == DBNull.Value ? "0" : dt.Rows[i]["bhyt_thanh"]).ToString() == "0")
                    {
                        dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? "0" : dt.Rows[i]["thanhtien"]) -
                                                    Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]);
                    }
                    else
                    {
                        if ((dt.Rows[i]["kho"] == DBNull.Value ? "0" : dt.Rows[i]["kho"]).ToString() == "CV")
                        {
                            if ((dt.Rows[i]["vanchuyen"] == DBNull.Value ? "0" : dt.Rows[i]["vanchuyen"]).ToString() == "1")
                            {
                            }
                            else
                            {
                                // A CV row whose vanchuyen is not "1" uses thanhtien minus
                                // miengiam.
                                dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["thanhtien"] == DBNull.Value ? "0" : dt.Rows[i]["thanhtien"]) -
                                                            Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]);
                            }
                        }
                        else
                        {
                            // Uses the insured share plus the difference, times quantity, minus
                            // the insured share of the discount. For example, soluong 1, giabh
                            // 50000, ptthu 80, chenhlech 0 and miengiam 0 give 40000.
                            dt.Rows[i]["tongtien"] = Convert.ToDouble(dt.Rows[i]["soluong"] == DBNull.Value ? "0" : dt.Rows[i]["soluong"]) *
                                                        (Convert.ToDouble(dt.Rows[i]["giabh"] == DBNull.Value ? "0" : dt.Rows[i]["giabh"]) *
                                                        Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? "0" : dt.Rows[i]["ptthu"]) * 0.01 +
                                                        Convert.ToDouble(dt.Rows[i]["chenhlech"] == DBNull.Value ? "0" : dt.Rows[i]["chenhlech"])) -
                                                        (Convert.ToDouble(dt.Rows[i]["miengiam"] == DBNull.Value ? "0" : dt.Rows[i]["miengiam"]) * Convert.ToDouble(dt.Rows[i]["ptthu"] == DBNull.Value ? "0" : dt.Rows[i]["ptthu"]) * 0.01);
                        }
                    }
                }
            }

            // A zero, negative or null tongtien removes the row from the returned copy.
            dt.DefaultView.RowFilter = " tongtien > 0 ";
            dt.TableName = "rpttonghop";
            ds.Tables.Add(dt.DefaultView.ToTable());
            #endregion

            return ds;
        }

        /// <summary>
        /// Receipt listing for one cashier, or for all cashiers, over a period. The flags choose
        /// which receipt kinds, book types and base query are used, and the result is filled into
        /// table thuchi ordered by sobl.
        /// </summary>
        public DataSet RptBangKeBLTheoThuTuDoThuNo(string manv, DateTime ngaybd, DateTime ngaykt
                                            , int bBienLaiThuTuDo, int iNoiTru, string thangkt, string namkt, int iLoaiBienLai)
        {
            ds = new DataSet();

            string sLoc = "";
            // An empty manv means no cashier filter. The manv parameter is bound either way.
            if (manv == "")
            { sLoc = ""; }
            else { sLoc = "   AND tc.taikhoan = :manv "; }

            string slocloai = "";

            // bBienLaiThuTuDo 0 keeps pttd receipts. A value of 1 keeps pt receipts whose soct is
            // the soctvp of a non-deleted, paid debt in the period. Any other value keeps either
            // kind.
            if (bBienLaiThuTuDo == 0) 
            {slocloai = "   AND tc.loai IN ('pttd') ";}
            else 
            { 
                if (bBienLaiThuTuDo == 1) 
                {slocloai = "   AND tc.loai IN ('pt')    AND tc.soct IN (SELECT bnn.soctvp"+
                        "                        FROM current.benhnhanno bnn"+
                        "                        WHERE bnn.xoa = 0"+
                        "                          AND bnn.ngayct >= :ngaybd AND bnn.ngayct <= :ngaykt"+
                        "                          AND bnn.dathu = 1"+
                        "                        )"; }
                else { slocloai = "   AND (tc.loai IN ('pttd') OR (  "+
                                "                                  tc.loai IN ('pt') AND tc.soct IN (SELECT bnn.soctvp "+
                                "                                  FROM current.benhnhanno bnn "+
                                "                                  WHERE bnn.xoa = 0 " +
                                "                                  AND bnn.ngayct >= :ngaybd AND bnn.ngayct <= :ngaykt " +                                        
                                "                                  AND bnn.dathu = 1 " +
                                "                                                                    ) " +
                                "                               ) " +
                                "         ) "; }
            }

            string sLoaiBienLai = "";
            // dmquyenbl is left joined here, so a receipt with no matching book has a null
            // bl.loai. coalesce turns that into 0, so the receipt is counted under iLoaiBienLai 0
            // and excluded under 1.
            if (iLoaiBienLai == 0)
            {
                sLoaiBienLai = " AND  coalesce(bl.loai,0) = 0 ";
            }else
                if (iLoaiBienLai == 1)
                {
                    sLoaiBienLai = " AND  coalesce(bl.loai,0) = 1 ";
                }else
                    sLoaiBienLai = " ";


                // First query: registration is matched on makb. It takes every non-deleted receipt
                // in the period and month that passes the kind and book-type fragments.
                string sqlNoiTru = "  SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct,  dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th'" +
                "                                                                WHEN dk.dvttuoi = 3 THEN 'ngay'" +
                "                                                         ELSE '' END AS tuoi,tc.taikhoan " +
                " ,tc.loai " +
                " FROM current.thuchi tc " +
                "   LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn" +
                "   LEFT JOIN current.psdangky  dk ON tc.makb = dk.makb AND tc.mabn = dk.mabn" +
                "   LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen" +
                "  WHERE tc.xoa = 0 " + sLoc +
                "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt " +                
                "    AND tc.thangkt = :thangkt " +
                "    AND tc.namkt = :namkt " + 
                slocloai + 
                " " +sLoaiBienLai + "";

                // Second query: registration is matched on makb for pttd receipts and on maba
                // otherwise. It keeps only tc.noitru = 1 rows of kinds pt, ttu or pttd, and
                // slocloai then narrows the kinds further.
                string sqlNgoaiTru = "  SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th'" +
                "                                                                WHEN dk.dvttuoi = 3 THEN 'ngay'" +
                "                                                                ELSE '' END AS tuoi,tc.taikhoan " +
                " ,tc.loai " +
                " FROM current.thuchi tc " +
                "   LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn" +
                "   LEFT JOIN current.psdangky  dk ON (CASE WHEN tc.loai = 'pttd' THEN tc.makb = dk.makb ELSE tc.makb = dk.maba END) AND tc.mabn = dk.mabn" +
                "   LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen" +
                "  WHERE tc.xoa = 0 " + sLoc +                
                "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt " +
                "    AND tc.thangkt = :thangkt " +
                "    AND tc.namkt = :namkt " +
                "    AND tc.noitru = 1 "+
                "    AND tc.loai IN ('pt','ttu','pttd') " + slocloai + sLoaiBienLai;
            
            string sql = "";
            // iNoiTru 0 runs the first query and 1 runs the second. Any other value joins both
            // with UNION ALL, which needs the two SELECT lists to keep the same columns in the
            // same order. ORDER BY sobl then sorts the combined rows.
            if (iNoiTru == 0)
            {sql = sqlNoiTru + " ORDER BY sobl ";}
            else if (iNoiTru == 1)
            {sql = sqlNgoaiTru + " ORDER BY sobl ";}
            else { sql = sqlNoiTru + " UNION ALL " + sqlNgoaiTru + " ORDER BY sobl "; }


            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = manv;            
            // These are bound as Timestamp and compared with tc.ngayct without a date cast, so the
            // time of day counts. An ngaykt at midnight leaves out later receipts from that day.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                // Fill creates the table thuchi in the new DataSet, with columns taken from the
                // SELECT list.
                da.Fill(ds, "thuchi"); 
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
 
            return ds;
        }

        /// <summary>
        /// Builds a master–detail DataSet of medicine lines where soluong is zero or null. Table
        /// khonglaythuoc holds one grouped row per receipt with a summed tienthuoc. Table
        /// khonglaythuocchitiet holds the individual lines, and the relation ChiTiet links the two
        /// on makb.
        /// </summary>
        public DataSet RptBangKeBLKhongLayThuoc(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            ds = new DataSet();

            //tìm tiền thuốc từng
            string sqlfind =
                "  SELECT tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, " +
                "        dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th'" +
                "                                WHEN dk.dvttuoi = 3 THEN 'ngay'"+
                "                                 " +
                "                                   ELSE '' END AS tuoi," +
                "        tc.lydo, tc.ngayct, tc.sobl, (tc.quyen ||'-'||tc.khct) AS quyenbl," +
                "        SUM(CASE WHEN hd.bhyt = 0 THEN (hd.giaban * hd.theodon) " +
                "                                  ELSE (tc.ptthu * hd.giaban * hd.theodon * 0.01) " +
                "                 END) AS tienthuoc," +
                "        tc.thucthu " +
                " FROM current.thuchi tc, current.dmbenhnhan bn, " +
                "      current.psdangky dk, current.pshdxn hd " +
                " WHERE tc.xoa = 0 " +
                "   AND bn.mabn = tc.mabn " +
                "   AND (dk.makb = tc.makb OR dk.maba = tc.makb) " +
                "   AND hd.mabn = tc.mabn AND hd.makh = tc.makb AND hd.soctvp = tc.soct " +
                "   AND COALESCE(soluong,0)=0 and hd.xoa = 0 " +
                "   AND tc.thangkt = :thangkt AND tc.namkt = :namkt " +                
                "   AND tc.ngayct::date >= :ngaybd AND tc.ngayct::date <= :ngaykt " +
                " GROUP BY tc.makb, bn.holot, bn.ten, bn.diachi, dk.tuoi, dk.dvttuoi, tc.lydo, " +
                "          tc.ngayct, tc.sobl, tc.quyen, tc.khct, tc.thucthu ";


            //find bao chi tiết thuốc
            string sql =  " SELECT tc.makb, hd.mahh, dm.tenhh, dm.dvt, hd.giaban, hd.theodon, " +
                          "         CASE WHEN hd.bhyt = 0 THEN (hd.giaban*hd.theodon) " +
                          "              ELSE (tc.ptthu * hd.giaban * hd.theodon * 0.01) " +
                          "         END AS thanhtien," +
                          "         hd.sohd, CASE WHEN hd.bhyt = 0 THEN 100 " +                                        
                                        "       ELSE tc.ptthu END AS ptthu " +
                          " FROM current.thuchi tc, current.pshdxn hd, " +
                          "      current.dmkho kho, current.dmthuoc dm " +
                          " WHERE tc.xoa = 0 " +
                          "   AND hd.mabn = tc.mabn AND hd.makh = tc.makb AND hd.soctvp = tc.soct " +
                          "   AND COALESCE(soluong,0)=0 and hd.xoa = 0 " +
                          "   AND kho.mahh = hd.mahh AND kho.makho = hd.khochan AND kho.mahh = dm.mahh " +
                          "   AND tc.thangkt = :thangkt AND tc.namkt = :namkt" +                          
                          "   AND tc.ngayct::date >= :ngaybd AND tc.ngayct::date <= :ngaykt ";

            // The master query prices each line by its bhyt flag. With bhyt 0 the line costs
            // giaban × theodon; otherwise it costs the ptthu percent of that amount. For example,
            // giaban 10000, theodon 3 and ptthu 20 give 6000 for an insured line and 30000 for an
            // uninsured one. Grouping by the receipt columns sums these into tienthuoc.
            cmd =  new NpgsqlCommand(sqlfind, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            // Both bounds are Date values compared with ngayct::date, so the first and last days
            // are included whole.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            // A second command and adapter let the detail query share conn and the same four
            // filter values while filling its own table. The detail rows show ptthu as 100 for
            // uninsured lines.
            NpgsqlCommand cmdchitiet = new NpgsqlCommand(sql, conn);
            cmdchitiet.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmdchitiet.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmdchitiet.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmdchitiet.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            
            NpgsqlDataAdapter dachitiet = new NpgsqlDataAdapter();
            dachitiet.SelectCommand = cmdchitiet;
            try
            {
                // Both tables must be filled before the relation below, because the relation looks
                // up its columns by table name in ds.
                da.Fill(ds, "khonglaythuoc");
                dachitiet.Fill(ds, "khonglaythuocchitiet");
                ds.AcceptChanges();
                // The relation is built without constraints, so a makb shared by several receipts
                // or a detail makb with no parent row does not make Add throw.
                DataRelation dataRelation = new DataRelation("ChiTiet", ds.Tables["khonglaythuoc"].Columns["makb"], ds.Tables["khonglaythuocchitiet"].Columns["makb"], false);
                // The relation lets a report bound to the master table reach each receipt's detail
                // rows through the ChiTiet relation name.
                ds.Relations.Add(dataRelation);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            // The returned DataSet carries both tables and the ChiTiet relation.
            return ds;
        }

    }
}
