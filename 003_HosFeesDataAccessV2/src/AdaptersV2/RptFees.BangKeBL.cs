/*
 * Builds and runs two PostgreSQL report queries over current.thuchi and returns the results as
 * DataSets. Each method casts the entity to RptFees and stores it in an instance field of the
 * partial class. The DataSet, SQL text, command and adapter also live in such fields, so every
 * call overwrites them. Each method builds its SQL from fragments picked by the report options,
 * binds named parameters and fills a table called "thuchi". BangKeBL then adjusts amounts in
 * memory, may split the rows into a receipt table and a detail table, and adds computed columns.
 * BKChuaHoanTatTU groups rows per patient and record and adds a conno expression column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using OTH.Common;
using LibraryApp;
using OTH.Entity;
using Npgsql;
using System.Collections.Concurrent;
using OTH.Adapter;
using OTH.Adapter.Common;
using OTH.Adapter.HosFees.Reports;
using OTH.XControl;
using System.Linq;
using OTH.Entity.Common;
using OTH.XForms.HosFees;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region BaoCaoThungBienLai

        /// <summary>
        /// Returns a DataSet whose "thuchi" table lists one row per receipt. When LoaiBL is
        /// PhieuThuNB it also holds a "thuchi_cpnoibo" detail table. The SQL is rebuilt from
        /// scratch on every call.
        /// </summary>
        public DataSet BangKeBL(IEntity entity)
        {
            // The cast throws InvalidCastException for any other entity type. The stored field is
            // read by every later step of the method.
            rptFees = (DataAccessV2.RptFees)entity;

            ds = new DataSet();
            sql = "";
            sql += " SELECT       case when tc.mabn = tc.makb then tc.nguoigiao else (bn.holot || ' ' || bn.ten) end AS hoten, ";
            sql += "              bn.diachi as diachi, tc.lydo, tc.thucthu, ";
            sql += "              (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, ";
            sql += "              tc.sobl, tc.sobl_hddt, ";
            sql += "              COALESCE(tc.khct,'') ||'-'|| COALESCE(tc.quyen,'') AS quyenbl, ";
            sql += "              COALESCE(tc.khct_hddt,'') ||'-'|| COALESCE(tc.quyen_hddt,'') AS quyenbl_hddt,";
            sql += "              tc.quyen,tc.khct, tc.taikhoan, tc.quyen_hddt, tc.khct_hddt, ";
            sql += "              tc.loai, tc.mabn, tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon, ";
            // A zero age becomes NULL, and in PostgreSQL NULL concatenated with text is NULL, so
            // the whole tuoi column is NULL for age 0. dvttuoi 2 and 3 add a suffix and other
            // units add nothing, e.g. tuoi 5 with dvttuoi 2 gives "5 Th".
            sql += "              (case when tc.tuoi = 0 then null else tc.tuoi end) || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
            // tongtumgtt comes from the left-joined congno row with each part defaulting to 0, so
            // a receipt with no matching congno row gets 0. hieu is thucthu minus thucthuct.
            sql += "              tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt, ";
            sql += "              coalesce(tc.miengiam,0) as miengiam, coalesce(tc.thatthu,0) as thatthu, coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as miengiamthatthu,  ";
            // tonghop adds waived and lost amounts back onto the collected amount, e.g. thucthu
            // 100000 + miengiam 20000 + thatthu 0 = 120000.
            sql += "              tc.thucthu + coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as tonghop, ";
            // A stored ptthu of 0 is reported as 100.
            sql += "              (0) as khonglaythuoc, case when tc.ptthu = 0 then 100 else tc.ptthu end as ptthu, ";
            sql += "              coalesce(tc.thuesuat,0) as thuesuat, coalesce(thucthu_thuong,0) AS thucthu_thuong, coalesce(thucthu_dichvu,0) as thucthu_dichvu, ";
            // Both branches produce a column named thucthu_dichvunt, so later code can rely on it.
            // Only when Mabvbh matches this code does a row with nhathuoc = 1 report its whole
            // thucthu there.
            if (CommonHis.Mabvbh == "92001")
            {
                sql += "              CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN coalesce(tc.thucthu,0) ELSE coalesce(thucthu_dichvunt,0) END as thucthu_dichvunt, ";
            }
            else
            {
                sql += "              coalesce(thucthu_dichvunt,0) as thucthu_dichvunt, ";
            }
            sql += "              coalesce(tc.tachhd_ps,0) AS tachhd_ps, ";
            sql += "              tc.oid, ";
            // These columns use the nv and dv aliases, which exist only because the joins further
            // down are added under the same vShowNVAndKhoaDTri condition.
            if (rptFees.BienLai.vShowNVAndKhoaDTri == BienLai.v_ShowNVAndKhoaDTri.Co)
            {
                sql += "         nv.holot||' '||nv.ten AS hotennhanvienthu, ";
                sql += "         dv.tendv AS khoalapphieuthu, ";
            }
            // The paid amount is split by nhathuoc and counted only when pay_payid is non-empty
            // and thucthu_pay is positive. E.g. pay_payid 'a', thucthu_pay 50, nhathuoc 1 gives
            // thucthu_pay_vp 0 and thucthu_pay_nt 50.
            sql += "              CASE WHEN COALESCE(tc.pay_payid,'')<>'' AND COALESCE(tc.thucthu_pay,0)>0 AND COALESCE(tc.nhathuoc,0)<>1 THEN COALESCE(tc.thucthu_pay,0) ELSE 0 END AS thucthu_pay_vp, ";
            sql += "              CASE WHEN COALESCE(tc.pay_payid,'')<>'' AND COALESCE(tc.thucthu_pay,0)>0 AND COALESCE(tc.nhathuoc,0)=1 THEN COALESCE(tc.thucthu_pay,0) ELSE 0 END AS thucthu_pay_nt, ";
            sql += "             COALESCE(tc.pay_payid,'') AS pay_payid, ";
            sql += "             COALESCE(tc.thucthu_pay,0) AS thucthu_pay, ";
            sql += "             COALESCE(tc.soct,'') AS soct, ";
            sql += "             COALESCE(tc.hinhthucthanhtoan,'') AS hinhthucthanhtoan, ";
            sql += "             COALESCE(tc.tendonvibn,'') AS tendonvibn, ";
            // The detail columns come from the chidinhcls joins added for PhieuThuNB. They can
            // repeat a receipt once per matched line, which the post-processing below collapses
            // back.
            if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
            {
                sql += "         cd.macls, cd.thanhtien, cls.tencls, cls.loaicpnoibo, COALESCE(cpnoibo.diengiai,'') AS diengiai, cd.madv, cpnoibodv.tendv, ";
                sql += "         tc.masothue, '' AS ghichu, ";
            }
            sql += "              coalesce(tc.thucthu_tienich,0) as thucthu_tienich, ";
            // The constant last column lets every optional fragment above end with a comma.
            sql += "              '' AS chuan_sql ";

            sql += " FROM         current.thuchi tc ";
            sql += " LEFT JOIN    current.dmbenhnhan bn on tc.mabn = bn.mabn ";
            sql += " LEFT JOIN    current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen ";
            // congno is matched on maba against tc.makb and skips rows flagged xoa.
            sql += " LEFT JOIN    current.congno cn ON tc.mabn = cn.mabn AND tc.makb = cn.maba AND cn.xoa = 0 ";
            if (rptFees.BienLai.vShowNVAndKhoaDTri == BienLai.v_ShowNVAndKhoaDTri.Co)
            {
                sql += " LEFT JOIN current.dmnhanvien AS nv ON nv.taikhoan = tc.taikhoan ";
                sql += " LEFT JOIN current.dmdonvi AS dv ON dv.madv=tc.madv ";
            }
            if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
            {
                // The join uses cd.maba when the receipt is inpatient (noitru = 1) or makb starts
                // with 'N'; otherwise it uses cd.makb.
                sql += " LEFT JOIN current.chidinhcls AS cd ON tc.mabn=cd.mabn AND COALESCE(cd.chiphint,0) = 1 AND tc.soct=cd.soctvp ";
                sql += "     AND     CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N') THEN cd.maba = tc.makb ";
                sql += "                                                                                ELSE cd.makb = tc.makb ";
                sql += "                  END";
                sql += " LEFT JOIN current.dmcls AS cls ON cd.macls = cls.macls ";
                sql += " LEFT JOIN current.dmloaicpnoibo AS cpnoibo ON cls.loaicpnoibo = cpnoibo.loaicpnoibo ";
                sql += " LEFT JOIN current.dmdonvi AS cpnoibodv ON cpnoibodv.madv = cd.madv ";
            }

            sql += " WHERE     tc.xoa = 0 ";
            // The period condition comes from the login's report time setting, built over the
            // ngayct, thangkt and namkt columns and inserted through toVFormat.
            sql += "     AND {0} ".toVFormat(rptFees.rptCondition.LoginBC.timeBC.xCreateConditionLoaiBC("tc.ngayct","tc.thangkt","tc.namkt")); 
            // Keeps only receipts whose soctbltong is empty or NULL.
            sql += "     AND COALESCE(tc.soctbltong,'')='' ";
            // A null or empty MaNV adds no cashier filter. The :manv parameter is bound below
            // either way.
            if ((rptFees.BienLai.MaNV??"")!="")
            {
                sql += " AND   tc.taikhoan = :manv ";
            }
            // Each LoadLoaiThu value picks a set of loai codes. Debt-related options match paid
            // (dathu = 1) rows of benhnhanno. Any value not handled here adds no loai filter at
            // all.
            if (rptFees.BienLai.LoadLoaiThu == BienLai.v_LoadLoaiThu.TatCa)
            {
                sql += " AND   tc.loai IN ('pt','ttu','pttd','ttd','blt') ";
            }
            else if (rptFees.BienLai.LoadLoaiThu == BienLai.v_LoadLoaiThu.KhongCoThuTuDoThuNo)
            {
                sql += " AND   tc.loai IN ('pt','ttu','ttd','blt') ";
                // The receipt is compared on soct, mabn and makb concatenated. The IS NOT NULL
                // filter matters because a single NULL in a NOT IN subquery makes the test unknown
                // for every row, which would drop them all.
                sql += " AND   (tc.soct||tc.mabn||tc.makb) NOT IN (SELECT (bnn.soctvp||bnn.mabn||bnn.makb) FROM current.benhnhanno AS bnn ";
                sql += "                       WHERE   bnn.xoa = 0 ";
                sql += "                         AND   (bnn.soctvp||bnn.mabn||bnn.makb) IS NOT NULL ";
                // For monthly reports the debt rows are also limited to the :ngaybd to :ngaykt
                // range. Other report types apply no date limit inside the subquery.
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "                     AND   bnn.ngayct::date >= :ngaybd ";
                    sql += "                     AND   bnn.ngayct::date <= :ngaykt ";
                }
                sql += "                         AND   bnn.dathu = 1 ";
                sql += "                       )";
            }
            else if (rptFees.BienLai.LoadLoaiThu == BienLai.v_LoadLoaiThu.ThuTuDo)
            {
                sql += " AND   tc.loai IN ('pttd') ";
            }
            else if (rptFees.BienLai.LoadLoaiThu == BienLai.v_LoadLoaiThu.ThuNo)
            {
                sql += " AND tc.loai IN ('pt') ";
                sql += " AND tc.soct IN (SELECT bnn.soctvp FROM current.benhnhanno AS bnn ";
                sql += "                 WHERE bnn.xoa = 0 ";
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "               AND bnn.ngayct::date >= :ngaybd ";
                    sql += "               AND bnn.ngayct::date <= :ngaykt ";
                }
                sql += "                   AND bnn.dathu = 1 ";
                sql += "                )";
            }
            else if (rptFees.BienLai.LoadLoaiThu == BienLai.v_LoadLoaiThu.ChiThuTuDoThuNo)
            {
                // Combines the two previous options: free collections ('pttd') or 'pt' receipts
                // whose soct appears as a paid benhnhanno soctvp.
                sql += " AND ( ";
                sql += "       tc.loai IN ('pttd') ";
                sql += "       OR (";
                sql += "       tc.loai IN ('pt') AND tc.soct IN (SELECT bnn.soctvp FROM current.benhnhanno AS bnn ";
                sql += "                                         WHERE     bnn.xoa = 0 ";
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "                                       AND     bnn.ngayct::date >= :ngaybd ";
                    sql += "                                       AND     bnn.ngayct::date <= :ngaykt ";
                }
                sql += "                                           AND     bnn.dathu = 1 )";
                sql += "          )";
                sql += "      ) ";
                sql += "        ";
            }

            // BienLai, HoaDon and PhieuThuNB select loaibldv 0, 1 and 5. Any other LoaiBL instead
            // excludes receipts whose book in dmquyenbl has loai 5, and a receipt with no book row
            // counts as 0.
            if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
            {
                sql += " AND  coalesce(tc.loaibldv,0) = 0 ";
            }
            else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
            {
                sql += " AND  coalesce(tc.loaibldv,0) = 1 ";
            }
            else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
            {
                sql += " AND coalesce(tc.loaibldv,0) = 5 ";
            }
            else
            {
                sql += " AND coalesce(bl.loai,0) <> 5 ";
            }

            // NgoaiTru keeps noitru 0 and 2, NoiTru keeps 1, and any other value applies no
            // filter.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sql += " AND tc.noitru IN (0,2) ";

            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sql += " AND tc.noitru IN (1) ";
            }
            // VPNhaThuoc overrides the NhaThuoc option and applies the same condition as its
            // NhaThuoc branch.
            if (rptFees.BienLai.VPNhaThuoc)
            {
                sql += " AND (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0) > 0) ";
            }
            else
            {
                if (rptFees.BienLai.NhaThuoc == BienLai.v_NhaThuoc.TatCa)
                {
                    sql += " AND COALESCE(tc.nhathuoc,0) IN (0,1) ";
                }
                else if (rptFees.BienLai.NhaThuoc == BienLai.v_NhaThuoc.VienPhi)
                {
                    sql += " AND COALESCE(tc.nhathuoc,0) = 0 ";
                }
                else if (rptFees.BienLai.NhaThuoc == BienLai.v_NhaThuoc.NhaThuoc)
                {
                    sql += " AND (COALESCE(tc.nhathuoc,0) = 1 OR COALESCE(tc.thucthu_dichvunt,0) > 0) ";
                }
            }

            // Appends the extra filter that callForm builds for xPhankhu on tc. columns. It has to
            // be added before ORDER BY.
            sql += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);

            // Sorts by the output columns quyen, khct and sobl, so rows come out grouped by
            // receipt book.
            sql += "  ORDER BY quyen, khct, sobl ";

            cmd = new NpgsqlCommand(sql, conn);

            // Parameter names match the :manv, :ngaybd, :ngaykt, :thangkt and :namkt placeholders
            // that the fragments above may use.
            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "thuchi");
                // Post-processing runs only when at least one row came back, so an empty result is
                // returned as filled.
                if (ds.Tables["thuchi"] != null && ds.Tables["thuchi"].Rows.Count > 0)
                {
                    // For each row with a positive thucthu_tienich, that amount is taken off
                    // thucthu_dichvunt and the result is clamped at zero. E.g. 80000 - 50000 =
                    // 30000, but 30000 - 50000 gives 0.
                    var lstTienich = ds.Tables["thuchi"].AsEnumerable().Where(r => r["thucthu_tienich"].toDecimalForce0() > 0);
                    List<string> processTienichColumns = new List<string> { "thucthu_thuong", "thucthu_dichvu", "thucthu_dichvunt" };
                    // Only thucthu_dichvunt is adjusted by the loop below.
                    processTienichColumns = new List<string> { "thucthu_dichvunt" };
                    lstTienich.ForEachIfNotNull(r =>
                    {
                        var dTienich = r["thucthu_tienich"].toDecimalForce0();
                        processTienichColumns.ForEach(columnName =>
                        {
                            var dTienichTinh = r[columnName].toDecimalForce0() - dTienich;
                            r[columnName] = (dTienichTinh < 0 ? 0 : dTienichTinh);
                        });
                    });
                    // Marks the in-memory edits as accepted, so later steps and consumers see the
                    // rows as unchanged.
                    ds.Tables["thuchi"].AcceptChanges();

                    if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.PhieuThuNB)
                    {
                        // The full row set, with detail columns, becomes "thuchi_cpnoibo".
                        // "thuchi" is rebuilt as distinct rows over the remaining columns, so a
                        // receipt joined to three chidinhcls lines ends up as one "thuchi" row.
                        // The pipe-delimited list makes forceContains match whole column names.
                        var dtThuChi = ds.Tables["thuchi"].Copy();
                        dtThuChi.TableName = "thuchi_cpnoibo";
                        var columns = ((from DataColumn x in dtThuChi.Columns where !"|macls|thanhtien|tencls|loaicpnoibo|diengiai|madv|tendv|masothue|ghichu|".forceContains(x.ColumnName) select x.ColumnName)).ToArray();
                        var dtBL = dtThuChi.DefaultView.ToTable(true, columns);
                        dtBL.TableName = "thuchi";
                        // The old table has to be removed before the new one is added, because
                        // table names in a DataSet must be unique.
                        ds.Tables.Remove("thuchi");
                        ds.Tables.Add(dtBL);
                        ds.Tables.Add(dtThuChi);
                    }
                    // This expression column is added after the split so it lands on the final
                    // "thuchi" table and is evaluated on read. E.g. dichvu 100 - dichvunt 30 -
                    // tienich 20 gives 50; a negative result such as 10 - 30 - 0 gives 0.
                    ds.Tables["thuchi"].Columns.Add("thucthu_dichvukont", typeof(decimal), "IIF( [thucthu_dichvu]-[thucthu_dichvunt]-[thucthu_tienich] > 0 , [thucthu_dichvu]-[thucthu_dichvunt]-[thucthu_tienich], 0 ) ");
                    // The pre-tax and tax columns are added when the sudungthuesuatgtgt parameter
                    // is "1" or VPNhaThuoc is set. thanhtienthue refers to thanhtientthue, so the
                    // two must be added in this order. E.g. thucthu 110000 at thuesuat 10 gives
                    // 100000 and 10000.
                    if ((rptFees.htThamSo["sudungthuesuatgtgt"]?.ToString() ?? "") == "1" || rptFees.BienLai.VPNhaThuoc)
                    {
                        ds.Tables["thuchi"].Columns.Add("thanhtientthue", typeof(decimal), "((thucthu/(1+0.01*thuesuat)))");
                        ds.Tables["thuchi"].Columns.Add("thanhtienthue", typeof(decimal), "0.01*thuesuat*thanhtientthue");
                    }
                    // The period test concatenates NamKT and ThangKT as strings and parses the
                    // result as a number. ThangKT must therefore be two digits for the comparison
                    // with 201803 to order periods correctly.
                    if ((HOSSytem.mabvbh.forceEqual("92118")) && (rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT).toDecimal() >= 201803)
                    {
                        // Each row with a positive miengiamthatthu is reloaded through ATongHopDV
                        // by its oid, which runs one summary load per such row.
                        var lstTamUng = ds.Tables["thuchi"].AsEnumerable().Where(r => PostgreSQLConvert.ToDecimal(r["miengiamthatthu"]) > 0);

                        if (lstTamUng.Any())
                        {
                            lstTamUng.ForEachIfNotNull(r =>
                            {
                                // The login settings make the summary detail-level, taken from
                                // receipts, across all care types.
                                ELogin eLogin = new ELogin();
                                eLogin.hosfeesbc.vTheHien = OTH.Entity.Enum.HosFees.Reports.TongHopDV.v_TheHien.TuBienLai;
                                eLogin.hosfeesbc.vLoaiKCB = OTH.Entity.Enum.Hos.v_LoaiKCB.TatCa;
                                eLogin.hosfeesbc.vLoaiTongHop = OTH.Entity.Enum.HosFees.Reports.TongHopDV.v_LoaiTongHop.ChiTiet;
                                eLogin.hosfeesbc.vLoaiKCB = OTH.Entity.Enum.Hos.v_LoaiKCB.TatCa;
                                eLogin.hosfeesbc.vCoTDvTN = OTH.Entity.Enum.HosFees.Reports.TongHopDV.v_CoTDvTN.Co;

                                ATongHopDV tongHop = new ATongHopDV(eLogin);
                                // Only Oid is set on the entity, which is enough for loadData to
                                // find this receipt.
                                OTH.Entity.current.thuchi et = new OTH.Entity.current.thuchi() { Oid = r["oid"].toInt64() };

                                tongHop.loadData(et, true, false);
                                // A row whose summary loads no data keeps its original amounts.
                                if (tongHop.lstData.Any())
                                {
                                    var dMiengiamthatthu = r["miengiamthatthu"].toDecimal();
                                    var dThucthu = r["thucthu"].toDecimal();
                                    DataTable dtBL = tongHop.lstBienLai.CastToList<OTH.Entity.HosFees.Reports.TongHopDV.TongHop>().LINQToDataTable();
                                    // thucthu_thuong becomes the sum of Tong over lstBienLai,
                                    // clamped at zero, and thucthu_dichvu gets the rest of
                                    // thucthu. E.g. thucthu 500 with a sum of 350 gives 350 and
                                    // 150. thucthu_dichvukont follows on its own because it is an
                                    // expression column.
                                    r["thucthu_thuong"] = tongHop.lstBienLai.CastToList<OTH.Entity.HosFees.Reports.TongHopDV.TongHop>().Sum(x => x.Tong);
                                    if (r["thucthu_thuong"].toDecimal() < 0)
                                        r["thucthu_thuong"] = 0;
                                    r["thucthu_dichvu"] = dThucthu - r["thucthu_thuong"].toDecimal();
                                }
                            });

                            ds.Tables["thuchi"].AcceptChanges();
                        }
                    }

                }


            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }
        #endregion
        /// <summary>
        /// Lists advance ('ttu') and payout ('pc') receipts of patients whose congno record still
        /// has an open advance, with one row per mabn and makb. The results are returned in a
        /// "thuchi" table that gains a computed conno column.
        /// </summary>
        public DataSet BKChuaHoanTatTU(IEntity entity)
        {
            rptFees = (DataAccessV2.RptFees)entity;
            
            ds = new DataSet();
            sql = "";
            // Collects the per-period parameters created in the loop below. They are added to the
            // command after the fixed ones.
            List<NpgsqlParameter> lstThangKTParams = new List<NpgsqlParameter>();

            sql += " SELECT       tc.mabn, tc.makb AS soid, bn.holot||' '||bn.ten AS hoten,  ";
            sql += "              MAX(tc.ngayct) AS ngayct, ";
            // The congno values repeat on every joined thuchi row of the same patient, so MAX
            // collapses them back to one value. E.g. psno 300 and thu 100 give cantrutu 200.
            sql += "              MAX(COALESCE(cn.psno,0)) - MAX(COALESCE(cn.thu,0)) AS cantrutu, ";
            sql += "              MAX(COALESCE(cn.chi,0)) AS chi, ";
            sql += "              MAX(COALESCE(cn.tamung,0)) AS tamung ";
            sql += " FROM         current.thuchi tc ";
            // The inner join keeps only congno rows with a positive tamung, a negative nock +
            // miengiam + thatthu, and nonzero nock + matphieu. maba or makb is chosen by the same
            // inpatient rule used in BangKeBL.
            sql += " INNER JOIN    current.congno cn ON tc.mabn = cn.mabn ";
            sql += "                                 AND (CASE WHEN (substring(tc.makb from 1 for 1) = 'N' OR tc.noitru = 1) ";
            sql += "                                           THEN (cn.maba = tc.makb ) ";
            sql += "                                           ELSE (cn.makb = tc.makb ) ";
            sql += "                                      END ) ";
            sql += "                                 AND cn.xoa = 0 ";
            sql += "                                 AND COALESCE(cn.tamung,0) > 0 ";
            sql += "                                 AND (COALESCE(cn.nock,0) + COALESCE(cn.miengiam,0) + COALESCE(cn.thatthu,0)) < 0 ";
            sql += "                                 AND COALESCE(cn.nock,0) + COALESCE(cn.matphieu,0) <> 0 ";
            sql += " INNER JOIN    current.dmbenhnhan AS bn ON bn.mabn = tc.mabn ";

            sql += " WHERE     tc.xoa = 0 ";
            sql += "       AND tc.loai IN ('ttu', 'pc') ";
            sql += "       AND COALESCE(tc.chuyenptluu,'') = '' ";

            sql += callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);

            // With UseTimeBCByLogin the login's period condition is used. Otherwise monthly
            // reports filter by date range plus thangkt and namkt, and other report types OR
            // together every month/year pair in htThangKT.
            if (rptFees.rptCondition.UseTimeBCByLogin)
            {
                sql += "   AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            else
            {

                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "   AND     tc.ngayct::date >= :ngaybd ";
                    sql += "   AND     tc.ngayct::date <= :ngaykt ";
                    sql += "   AND     tc.thangkt = :thangkt ";
                    sql += "   AND     tc.namkt = :namkt ";
                }
                else
                {
                    // The month is the part of each key before the first '_' and the year is the
                    // entry's value. Two entries give (tc.thangkt = :thangkt_0 AND tc.namkt =
                    // :namkt_0) OR (tc.thangkt = :thangkt_1 AND tc.namkt = :namkt_1). htThangKT
                    // needs at least one entry, or the parentheses stay empty.
                    int i = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        string pThang = "thangkt_" + i;
                        string pNam = "namkt_" + i;
                        lstThangKTParams.Add(new NpgsqlParameter(pThang, NpgsqlTypes.NpgsqlDbType.Varchar) { Value = item.Key.ToString().Split('_')[0] });
                        lstThangKTParams.Add(new NpgsqlParameter(pNam, NpgsqlTypes.NpgsqlDbType.Varchar) { Value = item.Value?.ToString() ?? "" });
                        // Only the last pair leaves out the trailing OR, so the expression closes
                        // cleanly.
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (tc.thangkt = :" + pThang + " AND tc.namkt = :" + pNam + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :" + pThang + " AND tc.namkt = :" + pNam + ") OR ";
                        }

                        i += 1;
                    }
                    sql += "   )";
                }
            }

            if ((rptFees.BienLai.MaNV ?? "") != "")
            {
                sql += " AND   tc.taikhoan = :manv ";
            }

            // PostgreSQL accepts the output alias hoten here, so the concatenated name does not
            // have to be repeated.
            sql += " GROUP BY tc.mabn, tc.makb, hoten ";

            // The SQL text passes through FDW_SQL with ThangKT_FDW before it becomes the command.
            cmd = new NpgsqlCommand(sql.FDW_SQL(rptFees.rptCondition.ThangKT_FDW), conn);

            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            // The per-period parameters are added after the fixed ones, and their names match the
            // :thangkt_i and :namkt_i placeholders.
            cmd.Parameters.AddRange(lstThangKTParams.ToArray());

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "thuchi");

                if (ds.Tables["thuchi"] != null)
                {
                    // conno is an expression column computed on read, e.g. tamung 1000 - cantrutu
                    // 200 - chi 300 = 500.
                    ds.Tables["thuchi"].Columns.Add("conno", typeof(decimal), "[tamung] - [cantrutu] - [chi]");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }
    }
}
