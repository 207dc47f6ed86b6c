/*
 * Builds and runs PostgreSQL report queries over current.thuchi, current.congno and related
 * tables. The reports cover payment-out and advance lists, collected fees not yet on a receipt,
 * and refunds without a receipt, and they fill DataSets or DataTables through the shared Npgsql
 * adapter. Every public method casts its IEntity argument to RptFees and stores it in the shared
 * rptFees field. It then builds SQL text from rptCondition and the other RptFees members and sets
 * cmd and da.SelectCommand before filling, so each call overwrites the state left by the previous
 * one. Where a list of periods is used, ThangKTParameter turns each htThangKT entry into a
 * numbered parameter pair that matches numbered placeholders in the SQL.
 */
using Ctrl;
using LibraryApp;
using NpgsqlTypes;
using OTH.Entity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OTH.Common;


namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Builds a text parameter for a month or year column. A null text becomes DBNull, so a
        /// condition like "tc.thangkt = :thangkt_0" matches no row for that entry rather than
        /// failing.
        /// </summary>
        private static Npgsql.NpgsqlParameter ThangKTParameter(string name, string value)
        {
            Npgsql.NpgsqlParameter param = new Npgsql.NpgsqlParameter(name, NpgsqlDbType.Varchar);
            param.Value = (object)value ?? DBNull.Value;
            return param;
        }

        /// <summary>
        /// Returns a DataSet whose "thuchi" table lists slips per patient and visit, with the
        /// congno advance total in tongtamung. The SQL is built in stages: fixed select and joins,
        /// a time filter, then optional filters on tc.taikhoan, inpatient mode and slip kind. After
        /// the fill, repeated patient/visit rows are adjusted so tongtamung appears once per visit.
        /// </summary>
        public DataSet BangKePhieuChiLaGi(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            // A new DataSet on each call keeps tables from an earlier call out of this result.
            ds = new DataSet();
            List<Npgsql.NpgsqlParameter> lstThangKT = new List<Npgsql.NpgsqlParameter>();
            
            /// chỉ lấy các phiếu chi, hoàn ứng, không lấy hoàn ứng không có phiếu chi
            string sqlcommon = "";
            sqlcommon = " ";
            sqlcommon += " SELECT        tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, ";
            // Age text appends a unit suffix: tuoi 5 with dvttuoi 2 gives "5 Th", dvttuoi 3 gives
            // "5 Ng", and any other unit leaves "5 " with only the space.
            sqlcommon += "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
            sqlcommon += "               tc.madt, dt.tendt, dt.bhyt, cn.madv, dv.tendv, bn.diachi, ";
            sqlcommon += "               tc.soct AS soct, tc.sobl AS sobl, tc.ngayct::date AS ngayct, tc.lydo, ";
            // For 'pc' and 'pct' slips, chi is the slip's own thucthu. For 'ttu' it is the congno
            // advance, and other kinds get NULL.
            sqlcommon += "               CASE WHEN tc.loai in ('pc','pct') THEN tc.thucthu ";
            sqlcommon += "                   WHEN tc.loai in ('ttu') THEN COALESCE(cn.tamung,0) ";
            sqlcommon += "                   END AS chi, ";
            // count joins mabn and makb with no separator and is the grouping key for the
            // post-fill step.
            sqlcommon += "               COALESCE(cn.tamung,0) AS tongtamung, tc.mabn||tc.makb AS count, COALESCE(cn.psno,0) AS psno ";
            sqlcommon += " FROM          current.thuchi tc ";
            sqlcommon += " INNER JOIN    current.dmbenhnhan bn ON bn.mabn = tc.mabn ";
            sqlcommon += " INNER JOIN    current.dmdoituong dt ON dt.madt = tc.madt ";
            sqlcommon += " LEFT JOIN     current.congno cn ON cn.mabn = tc.mabn ";
            // Congno rows match in three ways: outpatient (noitru 0) by makb, outpatient with a
            // makb starting with 'N' by maba, and inpatient (noitru 1) by maba. A noitru 2 row
            // satisfies none of these clauses.
            sqlcommon += "       AND     ( (cn.makb = tc.makb AND tc.noitru = 0) OR (cn.maba = tc.makb AND tc.noitru = 0 AND substring(tc.makb from 1 for 1) = 'N') OR (cn.maba = tc.makb AND tc.noitru = 1) ) ";
            // This inner join on cn.madv removes any thuchi row for which the left join found no
            // congno row, because cn.madv is then NULL.
            sqlcommon += " INNER JOIN    current.dmdonvi dv ON dv.madv = cn.madv ";
            sqlcommon += " WHERE         tc.xoa = 0 ";
            // When UseTimeBCByLogin.IsFasle() holds, the time filter is built here from
            // rptCondition. Otherwise CreateSQLTimeBC returns the condition for the given date,
            // thangkt and namkt columns.
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                // Thang mode uses one date range plus a single thangkt/namkt pair, all bound as
                // parameters further down.
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sqlcommon += "   AND     tc.ngayct::date >= :ngaybd ";
                    sqlcommon += "   AND     tc.ngayct::date <= :ngaykt ";
                    sqlcommon += "   AND     tc.thangkt = :thangkt ";
                    sqlcommon += "   AND     tc.namkt = :namkt ";
                }
                else
                {
                    // Other modes OR together one placeholder pair per htThangKT entry. With two
                    // entries the text becomes AND ( (…:thangkt_0…:namkt_0) OR
                    // (…:thangkt_1…:namkt_1) ). The last entry gets no trailing OR, and at least
                    // one entry is needed to put a term inside the parentheses.
                    int icount = 0;
                    sqlcommon += " AND (";
                    foreach (DictionaryEntry dr in rptFees.rptCondition.htThangKT)
                    {
                        if (icount == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlcommon += " (tc.thangkt = :thangkt_" + icount + " AND tc.namkt = :namkt_" + icount + ") ";
                        }
                        else
                        {
                            sqlcommon += " (tc.thangkt = :thangkt_" + icount + " AND tc.namkt = :namkt_" + icount + ") OR ";
                        }
                        // thangkt_i takes the key text before its first '_', and namkt_i takes the
                        // entry's value. icount ties each pair to the placeholders just written.
                        lstThangKT.Add(ThangKTParameter("thangkt_" + icount, dr.Key.ToString().Split('_')[0]));
                        lstThangKT.Add(ThangKTParameter("namkt_" + icount, dr.Value?.ToString()));
                        icount++;
                    }
                    sqlcommon += "   )";
                }
            }
            else
            {
                sqlcommon += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            // A non-empty MaNV limits rows to tc.taikhoan equal to it; the manv parameter is bound
            // below in either case.
            if (rptFees.BienLai.MaNV != "")
            {
                sqlcommon += " AND   tc.taikhoan = :manv ";
            }
            // NgoaiTru keeps noitru 0 and 2 and NoiTru keeps 1; any other mode adds no noitru
            // filter.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sqlcommon += " AND tc.noitru IN (0,2) ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlcommon += " AND tc.noitru IN (1) ";
            }
            // PhieuThu keeps 'pt', 'ttu', 'ttd' and 'pttd' slips and TamUng keeps 'tu'. A kind
            // matching none of the branches adds no kind filter.
            if(rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuThu)
            {
                sqlcommon += " AND tc.loai in ('pt','ttu','ttd','pttd') ";
            }
            else if(rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng)
            {
                sqlcommon += " AND tc.loai in ('tu') ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
            {
                // PhieuChi keeps 'pc' and 'pct' slips, plus 'ttu' slips whose congno shows a
                // positive advance and no chi.
                sqlcommon += " AND (tc.loai in ('pc','pct') OR (tc.loai IN ('ttu') AND COALESCE(cn.tamung,0) > 0 AND COALESCE(cn.chi,0) = 0)) ";
            }

            string orderby = "";
            orderby = " ORDER BY tc.mabn, tc.makb ";

            string sqlcom = "";
            // Inpatient mode always gets the query. Outside it, only TamUng and PhieuChi do, and
            // sqlcom stays the empty string for other kinds.
            if(rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlcom = sqlcommon + orderby;
            }
            else
            {
                if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng || rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
                {
                    sqlcom = sqlcommon + orderby;
                }
            }

            // The text passes through FDW_SQL together with rptCondition.ThangKT_FDW before it
            // runs on the shared connection.
            cmd = new Npgsql.NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sqlcom, rptFees.rptCondition.ThangKT_FDW), (Npgsql.NpgsqlConnection)conn);

            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("manv", NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV;
            // Numbered parameters from the loop above follow the fixed ones. The list is empty in
            // Thang mode or when CreateSQLTimeBC supplies the time condition.
            foreach (Npgsql.NpgsqlParameter param in lstThangKT)
            {
                cmd.Parameters.Add(param);
            }
            ((Npgsql.NpgsqlDataAdapter)da).SelectCommand = (Npgsql.NpgsqlCommand)cmd;
            // Fill loads the "thuchi" table of the new DataSet, and any failure propagates to the
            // caller.
            try
            {
                da.Fill(ds, "thuchi");
                if (ds.Tables["thuchi"] != null && ds.Tables["thuchi"].Rows.Count > 0)
                {
                    // Counts rows per count key. For example, two rows for mabn BN1 and makb K1
                    // give one group 'BN1K1' with num_countcd 2.
                    var allResults = from row in ds.Tables["thuchi"].AsEnumerable()
                               group row by new { count = row.Field<string>("count") } into grp
                               select new
                               {
                                   count = grp.Key.count,
                                   num_countcd = grp.Count()
                               };
                    DataTable rsdt = Ctrl.LinQ.LINQToDataTable(allResults);
                    // Only keys that occur more than once need adjusting.
                    DataRow[] rowsselect = rsdt.Select(" num_countcd > 1 ");
                    if(rowsselect != null && rowsselect.Length > 0)
                    {
                        // Cùng một bệnh nhân/lần khám có nhiều dòng thì chỉ giữ tổng tạm ứng ở dòng đầu tiên
                        for(int i = 0;i< rowsselect.Length;i++)
                        {
                            string ivalue = rowsselect[i]["count"]?.ToString() ?? "";
                            // The key is quoted as a string literal inside the DataTable filter
                            // expression.
                            DataRow[] rows = ds.Tables["thuchi"].Select("count = '" + ivalue + "'");
                            // Rows after the first get tongtamung 0, so summing the column counts
                            // the visit's advance once instead of once per slip.
                            for (int j = 1; j < rows.Length; j++)
                            {
                                rows[j]["tongtamung"] = Number.ToDecimal(0);
                            }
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

        /// <summary>
        /// Returns a DataSet "thuchi" of advance and payment-out slips with their amounts. It
        /// shares the select shape and the kind and mode filters of BangKePhieuChiLaGi. It differs
        /// in three ways: it inner-joins congno, adds no time condition to the SQL, and does no
        /// post-fill adjustment.
        /// </summary>
        public DataSet BangKeTonTamUngLaGi(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();
            string sqlcommon = "";
            sqlcommon = " ";
            sqlcommon += " SELECT        tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, ";
            sqlcommon += "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
            sqlcommon += "               tc.madt, dt.tendt, dt.bhyt, cn.madv, dv.tendv, bn.diachi, ";
            sqlcommon += "               tc.soct AS soct, tc.sobl AS sobl, tc.ngayct::date AS ngayct, tc.lydo, ";
            sqlcommon += "               CASE WHEN tc.loai in ('pc','tu') THEN tc.thucthu ";
            // For 'ttu' the amount is thucthu minus thucthuct, each NULL counted as 0, so 500000
            // and 200000 give 300000. Kinds other than 'pc', 'tu' and 'ttu' get NULL.
            sqlcommon += "                   WHEN tc.loai in ('ttu') THEN COALESCE(tc.thucthu,0) - COALESCE(tc.thucthuct,0) ";
            sqlcommon += "                   END AS thucthu, ";
            // loai marks 'pc' and 'ttu' rows as PHIEUCHI and leaves others blank, and key joins
            // mabn and makb with a dot.
            sqlcommon += "               CASE WHEN tc.loai IN ('pc','ttu') THEN 'PHIEUCHI' ELSE '' END AS loai, tc.mabn||'.'||tc.makb AS key ";
            sqlcommon += " FROM          current.thuchi tc ";
            sqlcommon += " INNER JOIN    current.dmbenhnhan bn ON bn.mabn = tc.mabn ";
            sqlcommon += " INNER JOIN    current.dmdoituong dt ON dt.madt = tc.madt ";
            // Because this is an inner join, rows with no matching congno are excluded before the
            // dmdonvi join.
            sqlcommon += " INNER JOIN    current.congno cn ON cn.mabn = tc.mabn ";
            sqlcommon += "       AND     ( (cn.makb = tc.makb AND tc.noitru = 0) OR (cn.maba = tc.makb AND tc.noitru = 0 AND substring(tc.makb from 1 for 1) = 'N') OR (cn.maba = tc.makb AND tc.noitru = 1) ) ";
            sqlcommon += " INNER JOIN    current.dmdonvi dv ON dv.madv = cn.madv ";
            sqlcommon += " WHERE         tc.xoa = 0 ";
            if (rptFees.BienLai.MaNV != "")
            {
                sqlcommon += " AND   tc.taikhoan = :manv ";
            }
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sqlcommon += " AND tc.noitru IN (0,2) ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlcommon += " AND tc.noitru IN (1) ";
            }
            if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuThu)
            {
                sqlcommon += " AND tc.loai in ('pt','ttu','ttd','pttd') ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng)
            {
                // TamUng keeps 'tu' slips whose congno has no chi and whose psno is either 0 or
                // equal to thu.
                sqlcommon += " AND (tc.loai IN ('tu') AND COALESCE(cn.chi,0) = 0 AND (COALESCE(cn.psno,0) = 0 OR COALESCE(cn.psno,0) = COALESCE(cn.thu,0))) ";
            }
            else if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
            {
                sqlcommon += " AND (tc.loai in ('pc','pct') OR (tc.loai IN ('ttu') AND COALESCE(cn.tamung,0) > 0 AND COALESCE(cn.chi,0) = 0)) ";
            }

            string orderby = "";
            orderby = " ORDER BY tc.mabn, tc.makb ";

            string sqlcom = "";
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sqlcom = sqlcommon + orderby;
            }
            else
            {
                if (rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.TamUng || rptFees.ThuChi.LoaiThuChi == ThuChi.v_LoaiThuChi.PhieuChi)
                {
                    sqlcom = sqlcommon + orderby;
                }
            }

            // Called without ThangKT_FDW, unlike the other three queries in this file.
            cmd = new Npgsql.NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sqlcom), (Npgsql.NpgsqlConnection)conn);

            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("manv", NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV;
            ((Npgsql.NpgsqlDataAdapter)da).SelectCommand = (Npgsql.NpgsqlCommand)cmd;
            try
            {
                // Fill loads the "thuchi" table of a fresh DataSet, and failures reach the caller.
                da.Fill(ds, "thuchi");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Totals the collected examination fees (kho 'KB') that are not yet on a receipt (soctvp
        /// empty), split by patient category. Categories 0 and 4 sum thanhtien; categories 1 and 2
        /// sum soluong times chenhlech. COALESCE turns a category with no rows into 0 instead of NULL.
        /// </summary>
        public DataTable TienCK(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            // A new DataTable per call, so the totals of an earlier call are not mixed in.
            dt = new DataTable();
            sql = "";
            List<Npgsql.NpgsqlParameter> lstThangKT = new List<Npgsql.NpgsqlParameter>();

            sql += " SELECT    COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien END),0) as thuphi, ";
            // For example, a bhyt 1 row with soluong 2 and chenhlech 15000 adds 30000.
            sql += "           COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN ls.soluong*ls.chenhlech END),0) as bhyt, ";
            sql += "           COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN ls.soluong*ls.chenhlech END),0) as treem, ";
            sql += "           COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk ";
            // The comma-listed tables are linked in the WHERE clause: chidinhcls to dmcls by
            // macls, to dmdoituong by madt, and to psdangky by mabn and makb.
            sql += " FROM      current.chidinhcls ls, current.dmcls dm, current.dmdoituong dt, current.psdangky dk ";
            sql += " WHERE     ls.macls = dm.macls ";
            sql += "   AND     ls.madt = dt.madt ";
            sql += "   AND     dm.kho = 'KB' ";
            sql += "   AND     ls.xoa = 0 ";
            sql += "   AND     ls.dathu = 1 ";
            sql += "   AND     ls.mabn = dk.mabn ";
            sql += "   AND     ls.makb = dk.makb ";
            // NULL never equals '', so COALESCE is needed for a NULL soctvp to count as empty.
            sql += "   AND     COALESCE(ls.soctvp,'') = '' ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                // Thang mode applies the same thangkt/namkt parameters to both chidinhcls and
                // psdangky, so a row counts only when its registration carries the same period.
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += " AND   ls.ngaykcb::date >= :ngaybd ";
                    sql += " AND   ls.ngaykcb::date <= :ngaykt ";
                    sql += " AND   ls.thangkt = :thangkt ";
                    sql += " AND   ls.namkt = :namkt ";
                    sql += " AND   dk.thangkt = :thangkt ";
                    sql += " AND   dk.namkt = :namkt ";
                }
                else
                {
                    int icount = 0;
                    sql += " AND   (";
                    foreach (DictionaryEntry dr in rptFees.rptCondition.htThangKT)
                    {
                        if (icount == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (ls.thangkt = :thangkt_" + icount + " AND ls.namkt = :namkt_" + icount + ") ";
                        }
                        else
                        {
                            sql += " (ls.thangkt = :thangkt_" + icount + " AND ls.namkt = :namkt_" + icount + ") OR ";
                        }
                        lstThangKT.Add(ThangKTParameter("thangkt_" + icount, dr.Key.ToString().Split('_')[0]));
                        lstThangKT.Add(ThangKTParameter("namkt_" + icount, dr.Value?.ToString()));
                        icount++;
                    }
                    sql += "   )";

                    // This second pass reuses the placeholder names from the first and adds no
                    // parameters. Because the OR spans every bound pair, psdangky is limited to
                    // the same set of periods as chidinhcls.
                    icount = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry dr in rptFees.rptCondition.htThangKT)
                    {
                        if (icount == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (dk.thangkt = :thangkt_" + icount + " AND dk.namkt = :namkt_" + icount + ") ";
                        }
                        else
                        {
                            sql += " (dk.thangkt = :thangkt_" + icount + " AND dk.namkt = :namkt_" + icount + ") OR ";
                        }
                        icount++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                // This branch filters only chidinhcls; psdangky gets no period condition here.
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("ls.ngaykcb", "ls.thangkt", "ls.namkt");
            }
            // When the htThamSo entry dathutienck is "1", category 4 rows pass and feed ksk.
            // Otherwise ksk comes back 0, and a missing entry also takes the else branch.
            if (rptFees.htThamSo[("dathutienck")]?.ToString() == "1")
            {
                sql += " AND   dt.bhyt IN (0,1,2,4) ";
            }
            else
            {
                sql += " AND   dt.bhyt IN (0,1,2) ";
            }

            cmd = new Npgsql.NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), (Npgsql.NpgsqlConnection)conn);

            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            foreach (Npgsql.NpgsqlParameter param in lstThangKT)
            {
                cmd.Parameters.Add(param);
            }
            ((Npgsql.NpgsqlDataAdapter)da).SelectCommand = (Npgsql.NpgsqlCommand)cmd;
            try
            {
                // The single row of totals goes into the fresh DataTable, and failures reach the
                // caller.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Lấy danh sách hoàn ứng của bệnh nhân không có Phiếu thu
        /// </summary>
        public DataTable BangKeHoanUngNotPhieuThu(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            sql = "";
            List<Npgsql.NpgsqlParameter> lstThangKT = new List<Npgsql.NpgsqlParameter>();
            // hoanung and tamung come from congno with NULL read as 0, so a visit with no congno
            // match still shows 0 amounts.
            sql += " SELECT    tc.mabn, tc.makb, COALESCE(cn.chi,0) AS hoanung, ";
            sql += " \t\t    COALESCE(cn.tamung,0) AS tamung, nt.madv, dv.tendv, nt.madt, dt.tendt,  ";
            sql += "           bn.holot ||' '||bn.ten AS hoten, bn.diachi, nt.ngayvv, nt.ngayrv, bn.maxa ";
            sql += " FROM      current.thuchi as tc ";
            sql += " INNER JOIN current.dmbenhnhan AS bn ON bn.mabn = tc.mabn ";
            // Congno matches on makb or maba regardless of noitru, unlike the three-way rule in
            // the other queries.
            sql += " LEFT JOIN current.congno AS cn ON cn.mabn = tc.mabn  ";
            sql += " \t\tAND     (cn.makb = tc.makb OR cn.maba = tc.makb) ";
            // Unit, category and admission dates come through bnnoitru by maba, so these columns
            // are NULL for a visit that has no bnnoitru row.
            sql += " LEFT JOIN current.bnnoitru AS nt ON nt.mabn = tc.mabn AND nt.maba = tc.makb ";
            sql += " LEFT JOIN current.dmdonvi AS dv ON dv.madv = nt.madv ";
            sql += " LEFT JOIN current.dmdoituong AS dt ON dt.madt = nt.madt ";
            sql += " WHERE \ttc.xoa = 0  ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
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
                    int icount = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry dr in rptFees.rptCondition.htThangKT)
                    {
                        if (icount == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (tc.thangkt = :thangkt_" + icount + " AND tc.namkt = :namkt_" + icount + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :thangkt_" + icount + " AND tc.namkt = :namkt_" + icount + ") OR ";
                        }
                        lstThangKT.Add(ThangKTParameter("thangkt_" + icount, dr.Key.ToString().Split('_')[0]));
                        lstThangKT.Add(ThangKTParameter("namkt_" + icount, dr.Value?.ToString()));
                        icount++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            // Here NgoaiTru keeps only noitru 0, rather than 0 and 2 as in the other queries.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sql += " AND tc.noitru IN (0) ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sql += " AND tc.noitru IN (1) ";
            }
            // Grouping yields one row per patient and visit together with its congno amounts and
            // details. The HAVING aggregate then judges all slip kinds of that group together.
            sql += " GROUP BY  tc.mabn, tc.makb, COALESCE(cn.chi,0), COALESCE(cn.tamung,0), ";
            sql += "           nt.madv, dv.tendv, nt.madt, dt.tendt, ";
            sql += "           bn.holot ||' '||bn.ten, bn.diachi, nt.ngayvv, nt.ngayrv, bn.maxa  ";
            // A group is kept when current.sumtext(tc.loai) matches '%pc%' and matches neither
            // '%ttu%' nor '%pt%'. 'pct' contains 'pc', while 'pttd' contains 'pt'.
            sql += " HAVING \tcurrent.sumtext(tc.loai) like '%pc%'  ";
            sql += "   AND     current.sumtext(tc.loai) not like '%ttu%' ";
            sql += "   AND     current.sumtext(tc.loai) not like '%pt%' ";

            // The text passes through FDW_SQL with ThangKT_FDW before it runs on the shared
            // connection.
            cmd = new Npgsql.NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), (Npgsql.NpgsqlConnection)conn);

            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new Npgsql.NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            foreach (Npgsql.NpgsqlParameter param in lstThangKT)
            {
                cmd.Parameters.Add(param);
            }
            ((Npgsql.NpgsqlDataAdapter)da).SelectCommand = (Npgsql.NpgsqlCommand)cmd;
            try
            {
                // The grouped rows fill a fresh DataTable, and failures reach the caller.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

    }
}
