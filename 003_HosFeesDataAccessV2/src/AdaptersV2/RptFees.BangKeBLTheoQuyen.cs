/*
 * Builds report data from the current.thuchi receipt records in PostgreSQL. It produces a drug
 * listing grouped by item and by receipt, a cashier pick list, a listing of receipts whose invoice
 * lines have zero or NULL quantity, a pick list of book and series pairs, and a per-book listing
 * split into blocks of about 50 numbers. Each method that takes an IEntity casts it to RptFees and
 * reads its filters from rptFees.BienLai and rptFees.rptCondition. The methods share class-level
 * sql, cmd, da, dt, ds and rptFees fields and overwrite them on every call. BangKeBLTheoQuyen
 * calls GetQuyenBLTuSoDenSo only after its own fill, so that call replaces those fields without
 * affecting the report.
 */
using Npgsql;
using System;
using System.Data;
using System.Linq;
using System.Text;
using LibraryApp;
using Ctrl;
using OTH.XForms.HosFees;
using OTH.Common;
using OTH.Entity;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region public DataSet BangKeBLThuocNT(IEntity entity)
        /// <summary>
        /// Viet Phuong Nha thuoc
        /// </summary>
        public DataSet BangKeBLThuocNT(IEntity entity)
        {
            // Stores the cast entity in the shared rptFees field; an entity of any other type
            // makes the cast throw InvalidCastException.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            // Collects the codes of dmkhocp rows with loai = 1 and khoaduoc = 2: each trimmed code
            // is wrapped as 'code' followed by a comma, and rtrim drops the trailing commas,
            // giving text such as 'A','B'.
            string sKhoChan = Postgres.GetString("SELECT rtrim(current.sumtext('''"
                                                + @"'||trim(khocpc)||''','),',') FROM current.dmkhocp WHERE loai = 1 AND khoaduoc = 2;");
            sql = "";
            sql += " SELECT    hd.mahh, hh.tenhh, hh.dvt, hd.giaban AS dongia, ";
            sql += "           hd.soluong, hd.thanhtien, ";
            sql += "           tc.soct, tc.thucthu, tc.sobl ";
            sql += " FROM      current.pshdxn AS hd ";
            sql += " INNER JOIN current.dmthuoc AS hh ON hh.mahh = hd.mahh ";
            // Every condition appended from here up to the WHERE keyword lands in the ON clause of
            // this INNER JOIN, so it filters rows exactly as a WHERE condition would.
            sql += " INNER JOIN current.thuchi AS tc ON tc.soct = hd.soctvp ";
            sql += "               AND tc.mabn = hd.mabn AND hd.makh = tc.makb ";
            sql += "               AND tc.xoa = 0 ";
            // An empty MaNV leaves out the cashier filter; that is the account value GetNVBangKeBL
            // gives its "all" row.
            if(rptFees.BienLai.MaNV != "")
            {
                sql += "           AND   tc.taikhoan = '" + Postgres.toSQL(rptFees.BienLai.MaNV) + "' ";
            }
            sql += "               AND   tc.loai IN ('pt','ttu','pttd','ttd') ";
            // The receipt kind maps onto loaibldv, with NULL counted as 0: BienLai selects 0,
            // HoaDon 1 and PhieuThuNB 5, and any other kind takes everything except 5.
            if (rptFees.BienLai.LoaiBL == DataAccessV2.BienLai.v_LoaiBL.BienLai)
            {
                sql += "           AND  coalesce(tc.loaibldv,0) = 0 ";
            }
            else if (rptFees.BienLai.LoaiBL == DataAccessV2.BienLai.v_LoaiBL.HoaDon)
            {
                sql += "           AND  coalesce(tc.loaibldv,0) = 1 ";
            }
            else if (rptFees.BienLai.LoaiBL == DataAccessV2.BienLai.v_LoaiBL.PhieuThuNB)
            {
                sql += "           AND coalesce(tc.loaibldv,0) = 5 ";
            }
            else
            {
                sql += "           AND coalesce(tc.loaibldv,0) <> 5 ";
            }
            // NgoaiTru keeps noitru 0 and 2 and NoiTru keeps 1; any other setting adds no noitru
            // condition at all.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sql += " AND tc.noitru IN (0,2) ";
            }
            else if(rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sql += " AND tc.noitru IN (1) ";
            }
            // With VPNhaThuoc set, a receipt qualifies through its nhathuoc flag or through any
            // positive thucthu_dichvunt; otherwise only receipts whose flag is 0 or NULL remain.
            if(rptFees.BienLai.VPNhaThuoc)
            {
                sql += " AND (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0) > 0) ";
            }
            else
            {
                sql += " AND COALESCE(tc.nhathuoc,0) = 0 ";
            }

            // The login-based period wins when UseTimeBCByLogin is set. Otherwise a Thang report
            // needs both the ngayct date range and the exact thangkt/namkt, and any other report
            // type ORs together every month/year pair in htThangKT.
            if (rptFees.rptCondition.UseTimeBCByLogin)
            {
                sql += " AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            else
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "           AND     CAST( tc.ngayct AS date) >= " + Postgres.toCompareDate(rptFees.rptCondition.NgayBD) + " ";
                    sql += "           AND     CAST( tc.ngayct AS date) <= " + Postgres.toCompareDate(rptFees.rptCondition.NgayKT) + " ";
                    sql += "           AND     tc.thangkt = '" + Postgres.toSQL(rptFees.rptCondition.ThangKT) + "' ";
                    sql += "           AND     tc.namkt = '" + Postgres.toSQL(rptFees.rptCondition.NamKT) + "' ";
                }
                else
                {
                    int i = 0;
                    sql += " AND (";
                    foreach (System.Collections.DictionaryEntry items in rptFees.rptCondition.htThangKT)
                    {
                        // i counts the pairs already written, so the last pair is emitted without
                        // a trailing OR and the parenthesised group stays valid; because OR is
                        // order-independent, the dictionary's enumeration order does not matter.
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            // The month is the key's text before the first underscore and the year
                            // is the entry's value; a null value is written as an empty year.
                            sql += " (tc.thangkt = '" + Postgres.toSQL(items.Key.ToString().Split('_')[0]) + "' AND tc.namkt = '" + Postgres.toSQL(items.Value?.ToString() ?? "") + "') ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = '" + Postgres.toSQL(items.Key.ToString().Split('_')[0]) + "' AND tc.namkt = '" + Postgres.toSQL(items.Value?.ToString() ?? "") + "') OR ";
                        }
                        i++;
                    }
                    sql += "   )";
                }
            }
            sql += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            // WHERE must follow all the appended join conditions, including the
            // GetSQLInTenmayPhanKhu piece, so anything added after this line filters the hd rows
            // instead.
            sql += " WHERE hd.xoa = 0 ";
            // Continuing the example, 'A','B' becomes A','B after Trim, TrimEnd and TrimStart of
            // the quote, and re-wrapping it yields IN ('A','B').
            sql += "   AND hd.khochan IN ('" + sKhoChan.Trim().TrimEnd('\'').TrimStart('\'') + "') ";

            // Each row is one invoice line joined to its receipt, so receipt columns such as sobl
            // and thucthu repeat once for every line.
            var dtThuocBL = Postgres.GetDataTable(sql);
            // Lines of the same item at the same unit price merge: quantities 2 and 3 at price
            // 5000 become one row with soluong 5 and thanhtien 25000. The same item at another
            // price forms a separate row. Field<decimal> needs non-null dongia, soluong and
            // thanhtien.
            var groupsBy =
                from row in dtThuocBL.AsEnumerable()
                group row by new { mahh = row["mahh"], tenhh = row.Field<string>("tenhh")
                    , dvt = row.Field<string>("dvt"), dongia = row.Field<decimal>("dongia")}
                    into grp
                select new { grp.Key.mahh, grp.Key.tenhh, grp.Key.dvt, grp.Key.dongia
                    , soluong = grp.Sum(r => r.Field<decimal>("soluong"))
                    , thanhtien = grp.Sum(r => r.Field<decimal>("thanhtien"))
                };
            DataTable dtThuoc = LinQ.LINQToDataTable(groupsBy);
            dtThuoc.TableName = "thuoc_blnhathuoc";
            DataSet ds = new DataSet();
            ds.Tables.Add(dtThuoc);

            // Grouping on sobl and thucthu folds the repeated receipt columns back to one row per
            // receipt and sums its lines: lines of 10, 20 and 30 on a receipt with thucthu 60 give
            // one row with thanhtien 60.
            var groupsBL =
                from row in dtThuocBL.AsEnumerable()
                group row by new { 
                    sobl = row.Field<string>("sobl"), thucthu = row.Field<decimal>("thucthu") }
                    into grp
                select new
                {
                    grp.Key.sobl,
                    grp.Key.thucthu,
                    thanhtien = grp.Sum(r => r.Field<decimal>("thanhtien"))
                };
            DataTable dtBienLai = LinQ.LINQToDataTable(groupsBL);
            dtBienLai.TableName = "thuoc_bienlai";
            ds.Tables.Add(dtBienLai); 
            return ds;
        }
        #endregion

        #region public DataTable GetNVBangKeBL(IEntity entity)
        /// <summary>
        /// Lấy Nhân viên để tạo bảng kê biên lại
        /// </summary>
        public DataTable GetNVBangKeBL(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            sql = "";
            // Accounts are trimmed and lowercased before DISTINCT, so entries differing only in
            // case or surrounding spaces collapse into one.
            sql += " SELECT DISTINCT   LOWER(btrim(tc.taikhoan,' ')) as taikhoan, ";
            sql += "                   (nv.holot || ' ' || nv.ten) AS hoten ";
            sql += " FROM      current.thuchi tc ";
            // The staff join compares the trimmed but not lowercased account. An account with no
            // dmnhanvien match gets a NULL hoten, because || with NULL yields NULL in PostgreSQL.
            sql += " LEFT JOIN current.dmnhanvien nv ON btrim(tc.taikhoan,' ')= nv.taikhoan";
            sql += " WHERE     tc.thangkt = :thangkt ";
            sql += "   AND     tc.namkt = :namkt ";
            sql += " ORDER BY  LOWER(btrim(tc.taikhoan,' ')) ";

            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            // The month and year come from LoginBC.timeBC when UseTimeBCByLogin is set, otherwise
            // from ThangKT and NamKT, which is the same choice BangKeBLThuocNT makes.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.UseTimeBCByLogin ? rptFees.rptCondition.LoginBC.timeBC.thangbc : rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.UseTimeBCByLogin ? rptFees.rptCondition.LoginBC.timeBC.nambc : rptFees.rptCondition.NamKT;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
                // Rows.Count is never negative, so the "all" row with an empty account is inserted
                // first whenever the fill succeeds, even when no account was found. AcceptChanges
                // then makes that row look like loaded data.
                if (dt != null && dt.Rows.Count >= 0)
                {
                    DataRow dr = dt.NewRow();
                    dr["taikhoan"] = "";
                    dr["hoten"] = "---Tất cả---";
                    dt.Rows.InsertAt(dr, 0);
                    dt.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        #endregion

        #region public DataSet RptBangKeBLKhongLayThuoc2(IEntity entity)
        /// <summary>
        /// Returns khonglaythuoc, with one row per receipt, and khonglaythuocchitiet, with that
        /// receipt's invoice lines. Both cover lines with hd.noitru = 0, dain 2 or 3 and a zero or
        /// NULL soluong, and they are linked by makb.
        /// </summary>
        public DataSet RptBangKeBLKhongLayThuoc2(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();
            sql = "";
            sql += " SELECT    tc.makb, tc.mabn, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, ";
            sql += "           dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' ";
            sql += "                                  WHEN dk.dvttuoi = 3 THEN 'Ng' ";
            sql += "                                                      ELSE '' END AS tuoi, ";
            sql += "           tc.lydo, tc.ngayct, tc.sobl, (tc.quyen ||'-'||tc.khct) AS quyenbl, ";
            // tienthuoc sums price times theodon, scaled by the receipt's ptthu percentage when
            // bhyt is not 0: giaban 10000, theodon 3 and ptthu 20 give 10000 × 3 × 20 × 0.01 =
            // 6000, while bhyt 0 gives 30000.
            sql += "           SUM(CASE WHEN hd.bhyt = 0 THEN (hd.giaban * hd.theodon) ";
            sql += "                                     ELSE (tc.ptthu * hd.giaban * hd.theodon * 0.01) ";
            sql += "                    END) AS tienthuoc, ";
            sql += "           tc.thucthu ";
            sql += " FROM current.thuchi tc, current.dmbenhnhan bn, ";
            sql += "      current.psdangky dk, current.pshdxn hd";
            sql += " WHERE tc.xoa = 0 ";
            sql += "   AND bn.mabn = tc.mabn ";
            // A registration can match the receipt through either its makb or its maba.
            sql += "   AND (dk.makb = tc.makb OR dk.maba = tc.makb) ";
            sql += "   AND hd.mabn = tc.mabn AND hd.makh = tc.makb AND hd.soctvp = tc.soct AND hd.noitru = 0 AND hd.dain IN (2,3) ";
            sql += "   AND COALESCE(soluong,0)=0 ";
            sql += "   AND hd.xoa = 0 ";
            // The period condition always comes from LoginBC.timeBC, whatever UseTimeBCByLogin
            // says, unlike BangKeBLThuocNT and GetNVBangKeBL.
            sql += OTH.Common.ClsExtensionMethods.toVFormat("   AND {0} "
                , rptFees.rptCondition.LoginBC.timeBC.xCreateConditionLoaiBC("tc.ngayct", "tc.thangkt", "tc.namkt"));
            // Every non-aggregated column is listed here, so each receipt yields one row whose
            // tienthuoc totals its qualifying lines.
            sql += " GROUP BY tc.makb, tc.mabn, bn.holot, bn.ten, bn.diachi, dk.tuoi, dk.dvttuoi, tc.lydo, ";
            sql += "          tc.ngayct, tc.sobl, tc.quyen, tc.khct, tc.thucthu ";
            sql += " ORDER BY tc.ngayct ";

            string sql1 = "";
            sql1 += " SELECT  tc.makb, tc.mabn, hd.mahh, dm.tenhh, dm.dvt, hd.giaban, hd.theodon,  ";
            sql1 += "         CASE WHEN hd.bhyt = 0 THEN (hd.giaban*hd.theodon) ";
            sql1 += "                               ELSE (tc.ptthu * hd.giaban * hd.theodon * 0.01) ";
            sql1 += "              END AS thanhtien, ";
            // ptthu is reported as 100 for lines with bhyt 0, which matches the full price used
            // for their thanhtien.
            sql1 += "         hd.sohd, CASE WHEN hd.bhyt = 0 THEN 100 ELSE tc.ptthu END AS ptthu, ";
            // The label is built by concatenation, so any NULL part, such as a missing nguoigiao,
            // turns the whole group value into NULL in PostgreSQL.
            sql1 += "         ('BN: ' ||tc.nguoigiao || ' - Số HĐ: '|| hd.sohd ||' - Ngày HĐ: '|| ";
            sql1 += "         date_part('day',hd.ngayhd)||'/'||date_part('month',hd.ngayhd)||'/'||date_part('year',hd.ngayhd) || ";
            sql1 += "         ' -Thực thu: ' || tc.thucthu ||' - Quyển: ' || tc.quyen ";
            sql1 += "         ||'-'||tc.khct||' - Số BL: '||tc.sobl) AS group, ";
            sql1 += "         (hd.ngayhd||'-'||hd.sohd) AS group1 ";
            sql1 += " FROM    current.thuchi tc, current.pshdxn hd, ";
            sql1 += "         current.dmkho kho, current.dmthuoc dm ";
            sql1 += " WHERE   tc.xoa = 0 ";
            sql1 += "   AND   hd.mabn = tc.mabn AND hd.makh = tc.makb AND hd.soctvp = tc.soct  ";
            sql1 += "   AND   hd.noitru = 0 AND hd.dain IN (2,3) ";
            sql1 += "   AND   COALESCE(soluong,0)=0 ";
            sql1 += "   AND   hd.xoa = 0 ";
            // A line is kept only if its item has a dmkho row for the store in hd.khochan; that
            // row also links to dmthuoc for the name and unit.
            sql1 += "   AND   kho.mahh = hd.mahh AND kho.makho = hd.khochan AND kho.mahh = dm.mahh ";
            sql1 += OTH.Common.ClsExtensionMethods.toVFormat("   AND {0} "
                , rptFees.rptCondition.LoginBC.timeBC.xCreateConditionLoaiBC("tc.ngayct", "tc.thangkt", "tc.namkt"));
            sql1 += " ORDER BY    tc.ngayct ";

            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            // None of ngaybd, ngaykt, thangkt or namkt appears in the literal SQL above; the same
            // four values are bound on both commands.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            NpgsqlCommand cmd1 = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql1, rptFees.rptCondition.ThangKT_FDW), conn);
            cmd1.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd1.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd1.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd1.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;

            NpgsqlDataAdapter da1 = new NpgsqlDataAdapter();
            da1.SelectCommand = cmd1;		

            try
            {
                // Both tables must be filled before the relation is created, because DataRelation
                // needs both makb columns to already exist.
                da.Fill(ds, "khonglaythuoc");
                da1.Fill(ds, "khonglaythuocchitiet");
                ds.AcceptChanges();
                // Adding the relation also creates a unique constraint on the parent makb, so two
                // receipts with the same makb in khonglaythuoc make Add throw.
                DataRelation dr = new DataRelation("ChiTiet",
                        ds.Tables["khonglaythuoc"].Columns["makb"],
                            ds.Tables["khonglaythuocchitiet"].Columns["makb"]);
                              ds.Relations.Add(dr);
            }
            catch (Exception ex)
            {
                // Only that duplicate-key error is swallowed, matched by its message text, and the
                // DataSet is returned with both tables filled but no ChiTiet relation; any other
                // error is rethrown.
                if (ex.toVString().forceContains("These columns don't currently have unique values").IsFasle())
                {
                    throw ex;
                }
            }
            return ds;
        }
        #endregion

        #region public DataTable GetQuyenBL(IEntity entity)
        /// <summary>
        /// Lấy danh sách quyển biên lai
        /// </summary>
        public DataTable GetQuyenBL(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            sql = "";
            // The non-empty tests run on the untrimmed columns, while the values returned are
            // trimmed.
            sql += " SELECT DISTINCT   btrim(tc.quyen) AS quyen, btrim(tc.khct) AS khct ";
            sql += " FROM      current.thuchi tc ";
            sql += " WHERE     tc.xoa = 0 ";
            sql += "  AND      tc.thangkt = :thangkt ";
            sql += "  AND      tc.namkt = :namkt";
            sql += "  AND      tc.quyen != '' ";
            sql += "  AND      tc.khct != '' ";

            // TatCa keeps nhathuoc 0, 1 or NULL and VienPhi keeps 0 or NULL. NhaThuoc keeps flag 1
            // or a positive thucthu_dichvunt, the same test BangKeBLThuocNT uses when VPNhaThuoc
            // is set. Any other value adds no condition.
            if (rptFees.BienLai.NhaThuoc == DataAccessV2.BienLai.v_NhaThuoc.TatCa)
            {
                sql += " AND COALESCE(tc.nhathuoc,0) IN (0,1) ";
            }
            else if (rptFees.BienLai.NhaThuoc == DataAccessV2.BienLai.v_NhaThuoc.VienPhi)
            {
                sql += " AND COALESCE(tc.nhathuoc,0) = 0 ";
            }
            else if (rptFees.BienLai.NhaThuoc == DataAccessV2.BienLai.v_NhaThuoc.NhaThuoc)
            {
                sql += " AND (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0) > 0) ";
            }
            sql += " ORDER BY quyen ";

            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            // The period here comes from GetThangKT and GetNamKT rather than from the fields the
            // other methods read directly.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.GetThangKT();
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.GetNamKT();
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        #endregion

        #region public DataTable GetQuyenBLTuSoDenSo(string QuyenBL, string KHCT)
        /// <summary>
        /// Lấy số từ số đến số của quyển biên lại
        /// </summary>
        public DataTable GetQuyenBLTuSoDenSo(string QuyenBL, string KHCT)
        {
            // Leaves rptFees untouched but overwrites the shared dt, sql, cmd and da fields.
            dt = new DataTable();
            sql = "";
            sql += " SELECT    kyhieu, quyen, tuso, denso ";
            sql += " FROM      current.dmquyenbl ";
            // Stored and given values are both trimmed, so padding on either side still matches;
            // several rows may come back, and BangKeBLTheoQuyen reads only the first.
            sql += " WHERE     trim(kyhieu) = trim(:kyhieu) ";
            sql += "  AND      trim(quyen) = trim(:quyen) ";
            // Unlike the thuchi queries in this file, this text is not passed through
            // ClsCurrentTable.FDW_SQL.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = KHCT;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = QuyenBL;
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        #endregion

        #region public DataSet BangKeBLTheoQuyen(IEntity entity)
        /// <summary>
        /// Lists every receipt of one book and series. When any exist, it also builds a summary
        /// that splits the book's number range into blocks of about 50, with each block's collected
        /// total and its numbers that have no receipt, and it tags each listed receipt with its
        /// block label.
        /// </summary>
        public DataSet BangKeBLTheoQuyen(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();
            sql = " ";
            
            // The three UNION ALL branches split receipts by noitru and by whether mabn equals
            // makb, and each excludes deleted rows and loai tu and pc. All three must keep the
            // same eight columns in the same order.
            sql += " SELECT       (tc.nguoigiao) AS hoten, ";
            sql += "              ct.diachibl as diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl, ";
            sql += "              (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi, ";
            sql += "              tc.taikhoan ";
            sql += " FROM         current.thuchi tc ";
            // When mabn equals makb, the name comes from the receipt's nguoigiao and the address
            // and age from an xbl chungtu row keyed by that value; a missing chungtu leaves them
            // NULL.
            sql += " LEFT JOIN    current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.xoa = 0 AND ct.loaixn = 'xbl') ";
            sql += " WHERE        tc.xoa = 0 ";
            sql += "      AND     btrim(tc.quyen) = :quyen ";
            sql += "      AND     btrim(tc.khct) = :khct ";
            sql += "      AND     tc.noitru in ('0','2') ";
            sql += "      AND     tc.loai NOT IN ('tu','pc') ";
            sql += "      AND     tc.mabn = tc.makb ";
            sql += " UNION ALL ";
            // For noitru 0 or 2 with differing mabn and makb, the name and address come from
            // dmbenhnhan and the age from the registration matched on makb.
            sql += " SELECT       (bn.holot || ' ' || bn.ten) AS hoten, ";
            sql += "              bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl, ";
            sql += "              dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,";
            sql += "              tc.taikhoan ";
            sql += " FROM         current.thuchi tc ";
            sql += "  LEFT JOIN   current.dmbenhnhan bn on tc.mabn = bn.mabn ";
            sql += "  LEFT JOIN   current.psdangky  dk ON tc.makb = dk.makb AND tc.mabn = dk.mabn ";
            sql += " WHERE        tc.xoa = 0 ";
            sql += "      AND     btrim(tc.quyen) = :quyen ";
            sql += "      AND     btrim(tc.khct) = :khct ";
            sql += "      AND     tc.noitru in ('0','2') ";
            sql += "      AND     tc.loai NOT IN ('tu','pc') ";
            sql += "      AND     tc.mabn <> tc.makb ";
            sql += " UNION ALL ";
            sql += " SELECT       (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl, ";
            sql += "              dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,";
            sql += "              tc.taikhoan ";
            sql += " FROM         current.thuchi tc ";
            sql += "  LEFT JOIN   current.dmbenhnhan bn on tc.mabn = bn.mabn ";
            // For noitru 1 the registration is matched on maba instead of makb, and no mabn/makb
            // comparison is applied.
            sql += "  LEFT JOIN   current.psdangky  dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn ";
            sql += " WHERE        tc.xoa = 0 ";
            sql += "      AND     btrim(tc.quyen) = :quyen ";
            sql += "      AND     btrim(tc.khct) = :khct ";
            sql += "      AND     tc.noitru = 1 ";
            sql += "      AND     tc.loai NOT IN ('tu','pc') ";
            // sobl sorts as text; with the 7-digit zero padding assumed below, this equals numeric
            // order, so the first and last rows hold the lowest and highest numbers.
            sql += " ORDER BY sobl ";

            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            // QuyenBL and KHCT are compared with trimmed columns, so they match only when given
            // without surrounding spaces.
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.BienLai.QuyenBL;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.BienLai.KHCT;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "thuchi");
                // With no receipts, the DataSet holds only the empty thuchi table and no summary
                // or detail table.
                if (ds.Tables["thuchi"].Rows.Count > 0)
                {
                    DataTable dtBaoCaoChiTiet = new DataTable();
                    DataTable dtBaoCaoTongHop = new DataTable();
                    dtBaoCaoTongHop.Columns.Add("quyenbl");
                    dtBaoCaoTongHop.Columns.Add("khct");
                    dtBaoCaoTongHop.Columns.Add("soluong", typeof(Double));
                    dtBaoCaoTongHop.Columns.Add("tuso");
                    dtBaoCaoTongHop.Columns.Add("denso");
                    dtBaoCaoTongHop.Columns.Add("laixoa");
                    dtBaoCaoTongHop.Columns.Add("thucthu", typeof(Double));
                    // The detail table is a copy, so the added group column and the later row
                    // filters leave the thuchi table unchanged.
                    dtBaoCaoChiTiet = ds.Tables["thuchi"].Copy();
                    dtBaoCaoChiTiet.TableName = "chitiet50lai";
                    dtBaoCaoChiTiet.Columns.Add("group");

                    // By default the range runs from the lowest to the highest printed number, and
                    // each sobl must convert to a number; a dmquyenbl entry for the book replaces
                    // this with its full tuso–denso range.
                    decimal tubl = Convert.ToDecimal(dtBaoCaoChiTiet.Rows[0]["sobl"]);
                    decimal denbl = Convert.ToDecimal(dtBaoCaoChiTiet.Rows[dtBaoCaoChiTiet.Rows.Count - 1]["sobl"]);

                    // The local dt shadows the shared field, and because the fill has already run,
                    // the helper's overwriting of cmd and da no longer matters.
                    DataTable dt = GetQuyenBLTuSoDenSo(rptFees.BienLai.QuyenBL, rptFees.BienLai.KHCT);
                    if (dt.IsRowCountGreater0())
                    {
                        tubl = Convert.ToDecimal(dt.Rows[0]["tuso"]);
                        denbl = Convert.ToDecimal(dt.Rows[0]["denso"]);
                    }

                    // i counts the summary rows already added, so Rows[i - 1] in later passes is
                    // the previous block.
                    int i = 0;
                    // j only counts passes, because blocks advance from the previous denso. The
                    // loop ends when a block reaches denbl and j is pushed past it; if tubl
                    // exceeds denbl, no block is made.
                    for (decimal j = tubl; j <= denbl; j++)
                    {
                        if (j == tubl)
                        {
                            decimal tu = tubl;
                            // The first block ends at the next multiple of 50 above tu: tu 1 gives
                            // 1 + 49 = 50, tu 37 gives 37 + 13 = 50, and tu 50 gives 50 + 50 =
                            // 100, a block of 51 numbers.
                            decimal den = tu + (50 - (tu % 50));
                            // A block that reaches or passes the end is cut at denbl, and setting
                            // j to denbl + 1 stops the outer loop after this pass.
                            if (den >= denbl)
                            {
                                den = denbl;
                                j = denbl + 1;
                            }
                            DataRow dr = dtBaoCaoTongHop.NewRow();
                            dr["quyenbl"] = rptFees.BienLai.QuyenBL;
                            dr["khct"] = rptFees.BienLai.KHCT;
                            // soluong is the size of the block, not the number of receipts found
                            // in it.
                            dr["soluong"] = den - tu + 1;
                            dr["tuso"] = tu.ToString().PadLeft(7, '0');
                            dr["denso"] = den.ToString().PadLeft(7, '0');
                            dtBaoCaoTongHop.Rows.Add(dr);

                            for (decimal k = tu; k <= den; k++)
                            {
                                // Numbers are matched as 7-digit zero-padded text, so a stored
                                // 0000042 matches k = 42 but an unpadded 42 does not; receipts
                                // outside every block keep a NULL group.
                                DataRow[] drs = dtBaoCaoChiTiet.Select("sobl = '" + k.ToString().PadLeft(7, '0') + "'");
                                if (drs.Length > 0)
                                {
                                    for (int l = 0; l < drs.Length; l++)
                                    {
                                        drs[l]["group"] = "Từ số " + dr["tuso"]?.ToString() + " đến " + dr["denso"]?.ToString();
                                    }
                                }
                            }
                            i++;
                        }
                        else
                        {
                            // Each later block starts right after the previous denso and spans 50
                            // numbers: after a first block ending at 50, the next one covers 51 to
                            // 100.
                            decimal tu = Convert.ToDecimal(dtBaoCaoTongHop.Rows[i - 1]["denso"]) + 1;
                            decimal den = tu + 49;
                            if (den >= denbl)
                            {
                                den = denbl;
                                j = denbl + 1;
                            }
                            DataRow dr = dtBaoCaoTongHop.NewRow();
                            dr["quyenbl"] = rptFees.BienLai.QuyenBL;
                            dr["khct"] = rptFees.BienLai.KHCT;
                            dr["soluong"] = den - tu + 1;
                            dr["tuso"] = tu.ToString().PadLeft(7, '0');
                            dr["denso"] = den.ToString().PadLeft(7, '0');
                            dtBaoCaoTongHop.Rows.Add(dr);

                            for (decimal k = tu; k <= den; k++)
                            {
                                DataRow[] drs = dtBaoCaoChiTiet.Select("sobl = '" + k.ToString().PadLeft(7,'0') + "'");
                                if (drs.Length > 0)
                                {
                                    for (int l = 0; l < drs.Length; l++)
                                    {
                                        drs[l]["group"] = "Từ số " + dr["tuso"]?.ToString() + " đến " + dr["denso"]?.ToString();
                                    }
                                }
                            }
                            i++;
                        }
                    }

                    // In this second pass, numbers that have receipts add their thucthu to the
                    // block total, and numbers with none are listed in laixoa.
                    for (int i1 = 0; i1 < dtBaoCaoTongHop.Rows.Count; i1++)
                    {
                        string tuSo ="";
                        string denSo="";
                        tuSo= dtBaoCaoTongHop.Rows[i1]["tuso"]?.ToString() ?? "";
                        denSo = dtBaoCaoTongHop.Rows[i1]["denso"]?.ToString() ?? "";
                        // tuso and denso are parsed back from their padded text, so 0000051
                        // becomes 51.
                        for (decimal j = Convert.ToDecimal(tuSo); j <= Convert.ToDecimal(denSo); j++)
                        {
                            DataTable dt1 = new DataTable();
                            // The filter selects every receipt carrying this number, and ToTable
                            // copies them so that Compute sums them all, even when several
                            // receipts share one number.
                            dtBaoCaoChiTiet.DefaultView.RowFilter = "sobl = '" + j.ToString().PadLeft(7,'0') + "'";
                            dt1 = dtBaoCaoChiTiet.DefaultView.ToTable();
                            
                            if (dt1.Rows.Count > 0)
                            {
                                // A DBNull total counts as 0 before adding, and a block with no
                                // receipts keeps thucthu as DBNull.
                                dtBaoCaoTongHop.Rows[i1]["thucthu"] = Convert.ToDecimal((dtBaoCaoTongHop.Rows[i1]["thucthu"] == DBNull.Value) ? 0 
                                    : dtBaoCaoTongHop.Rows[i1]["thucthu"])
                                                                        + Convert.ToDecimal(dt1.Compute("sum(thucthu)",""));
                            }
                            else
                            {
                                // Each missing number is appended after a comma and the leading
                                // comma is trimmed off, so missing 3 and 7 in block 1–50 give
                                // 0000003,0000007.
                                dtBaoCaoTongHop.Rows[i1]["laixoa"] = ((dtBaoCaoTongHop.Rows[i1]["laixoa"] == DBNull.Value) ? "" : dtBaoCaoTongHop.Rows[i1]["laixoa"])
                                                                    + "," + j.ToString().PadLeft(7, '0');
                                dtBaoCaoTongHop.Rows[i1]["laixoa"] = dtBaoCaoTongHop.Rows[i1]["laixoa"].ToString().TrimStart(',');
                            }
                        }
                    }

                    // Clears the last number filter so that the detail table's DefaultView shows
                    // all of its rows to whatever uses the returned DataSet.
                    dtBaoCaoChiTiet.DefaultView.RowFilter = "";
                    dtBaoCaoTongHop.TableName = "tonghop50lai";
                    ds.Tables.Add(dtBaoCaoTongHop);
                    ds.Tables.Add(dtBaoCaoChiTiet);
                    ds.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ds;
        }

        #endregion
    }
}
