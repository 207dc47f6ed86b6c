/*
 * Builds and runs PostgreSQL queries over current.thuchi, current.chidinhcls and current.nhatky,
 * and has two methods that write to those tables. Each public method casts its entity into the
 * shared rptFees field and builds SQL text in the shared sql field from the filters in
 * rptFees.rptCondition. It then binds parameters on the shared cmd and, for reads, fills a new
 * DataTable held in dt through the da adapter. The time filter takes one of three shapes: a date
 * range plus one accounting month and year, an OR list of month/year pairs named thangkt_0,
 * namkt_0 and so on, or a fragment returned by CreateSQLTimeBC. AddParamsThangKT binds those
 * numbered pairs and reads rptFees, so it must run after a method has set that field. Rows
 * returned by MoKhoaCT carry every column that SetMoKhoaCT reads from its DataRow.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;
using OTH;
using OTH.Adapter;
using OTH.Common;
using OTH.Entity;
using OTH.XControl;
using OTH.XForms;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Bảng kê cls, so sánh giá bảo hiểm và giá thu phí - Thu phí
        /// </summary>
        /// <param name="entity"></param>
        public DataTable BKChenhLechCLS(IEntity entity)
        {
            // The cast throws InvalidCastException when entity is not this RptFees type. rptFees,
            // dt, sql and cmd are instance fields overwritten on every call, so two calls running
            // at once on one instance would overwrite each other's query.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            this.dt = new DataTable();
            string subSQL = "";
            subSQL += " SELECT  tc.soct ";
            subSQL += " FROM    current.thuchi AS tc ";
            subSQL += " WHERE   tc.xoa = 0 ";
            // NgoaiTru adds noitru = 0 and NoiTru adds noitru = 1. Any other value of NoiTru adds
            // no noitru filter, so both kinds are included.
            if( this.rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru )
            {
                subSQL +="      AND tc.noitru = 0 ";
            }
            else if( this.rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru )
            {
                subSQL +="      AND tc.noitru = 1 ";
            }
            // The returned text is appended as-is after the existing conditions, with "tc." given
            // as the column prefix.
            subSQL += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu,"tc.",true);
            if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if( rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang )
                {
                    subSQL +="          AND tc.ngayct::date >= :ngaybd ";
                    subSQL +="          AND tc.ngayct::date <= :ngaykt ";
                    subSQL +="          AND tc.thangkt = :thangkt ";
                    subSQL +="          AND tc.namkt = :namkt ";
                }
                else
                {
                    // With two entries in htThangKT, this produces " AND ( (tc.thangkt =
                    // :thangkt_0 AND tc.namkt = :namkt_0) OR (tc.thangkt = :thangkt_1 AND tc.namkt
                    // = :namkt_1) )". The values are bound later by AddParamsThangKT, using the
                    // same index j.
                    int j = 0;
                    subSQL +=" AND (";
                    foreach( DictionaryEntry de in rptFees.rptCondition.htThangKT )
                    {
                        // Only the last pair omits the trailing OR. This keeps the parenthesised
                        // list valid SQL.
                        if( j == (rptFees.rptCondition.htThangKT.Count - 1) )
                        {
                            subSQL += " (tc.thangkt = :thangkt_" + j + " AND tc.namkt = :namkt_" + j + ") ";
                        }
                        else
                        {
                            subSQL += " (tc.thangkt = :thangkt_" + j + " AND tc.namkt = :namkt_" + j + ") OR ";
                        }
                        j++;
                    }
                    subSQL +="   )";
                }
            }
            else
            {
                subSQL += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct","tc.thangkt","tc.namkt");
            }
            // The outer SELECT works on the grouped subquery chitiet. It only reshapes the
            // per-group sums and adds the totals.
            sql = "";
            sql += "SELECT maloai, tenloai, kho, macls, tencls, giabh, giadv, chenhlech, ";
            // NULLIF turns a zero quantity or amount into NULL. sltong adds the quantities back
            // with COALESCE, so for example slthuphi 3 and slbhyt NULL give sltong 3.
            sql += "    NULLIF(slthuphi,0) AS slthuphi, NULLIF(thuphi,0) AS thuphi, ";
            sql += "    NULLIF(slbhyt,0) AS slbhyt, NULLIF(bhyt,0) AS bhyt, ";
            sql += "    NULLIF(sltreem,0) AS sltreem, NULLIF(treem,0) AS treem, ";
            sql += "    NULLIF(slksk,0) AS slksk, NULLIF(ksk,0) AS ksk, ";
            sql += "    NULLIF(slkhac,0) AS slkhac, NULLIF(khac,0) AS khac, ";
            sql += "    COALESCE(slthuphi,0) + COALESCE(slbhyt,0) + COALESCE(sltreem,0) + COALESCE(slksk,0) + COALESCE(slkhac,0) AS sltong, ";
            // tong needs no COALESCE because each of the five amount columns is already COALESCEd
            // to 0 inside chitiet. tong is therefore never NULL, even when every amount is 0.
            sql += "    thuphi + bhyt + treem + ksk + khac AS tong, ";

            sql += "   bc_tiendichvu ";
            sql += "FROM ";
            sql += "( ";
            sql += "    SELECT dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.giabh, ls.dongia as giadv, ls.chenhlech, ";
            // A quantity is counted only when dmls.macha is '' or the unit price is above 0, while
            // the amounts sum every row. For example, a row with dt.bhyt = 0, soluong 2 and dongia
            // 50000 adds 2 to slthuphi and 100000 to thuphi. A row with a non-empty macha and
            // dongia 0 adds nothing to either.
            sql += "            SUM(CASE WHEN dt.bhyt = 0 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slthuphi, ";
            sql += "            COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.soluong*ls.dongia END),0) AS thuphi, ";
            sql += "            SUM(CASE WHEN dt.bhyt = 1 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slbhyt, ";
            // The bhyt and treem amounts multiply by ls.chenhlech, while thuphi, ksk and khac
            // multiply by the unit price. So soluong 2 with chenhlech 15000 adds 30000 to bhyt.
            sql += "            COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN ls.soluong*ls.chenhlech END),0) AS bhyt, ";
            sql += "            SUM(CASE WHEN dt.bhyt = 2 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS sltreem, ";
            sql += "            COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN ls.soluong*ls.chenhlech END),0) AS treem, ";
            sql += "            SUM(CASE WHEN dt.bhyt = 4 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) as slksk, ";
            sql += "            COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.soluong*ls.dongia END),0) AS ksk, ";
            // The last bucket excludes 3 as well as 0, 1, 2 and 4. Rows whose dt.bhyt is 3
            // therefore add to none of the five quantity or amount columns.
            sql += "            SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.soluong END) AS slkhac, ";
            sql += "            COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.soluong*dongia END),0) AS khac, ";
            sql += "           COALESCE(dmls.bc_tiendichvu,0) AS bc_tiendichvu ";
            sql += "      FROM current.chidinhcls ls, current.thuchi tc, ";
            sql += "          current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai ";
            sql += "      WHERE ";
            // A service line joins to a current.thuchi row either directly, through soctvp plus
            // matching loaixn/loai, or through soctvphd. The soctvphd route is allowed only when
            // soctvp is empty or is not among the rows in subSQL. A line whose soctvp is already
            // in the filtered set is not joined a second time through soctvphd.
            sql += "               ( (ls.soctvp = tc.soct AND ls.loaixn = tc.loai) ";
            sql += "               OR ";
            sql += "                   (ls.soctvphd = tc.soct AND (ls.soctvp = '' OR (ls.soctvp <> '' AND ls.soctvp NOT IN (" + subSQL + ")) ) ) ";
            sql += "               ) ";
            sql += "          AND tc.xoa = 0 ";
            sql += "          AND ls.madt = dt.madt ";
            sql += "          AND ls.macls = dmls.macls ";
            sql += "          AND ls.xoa = 0 ";
            sql += "          AND dmls.maloai = loai.maloai ";
            sql += "          AND ls.dichvu = 1 ";
            sql += "          AND ls.mabn = tc.mabn ";
            // For inpatient rows, or a makb starting with 'N', the line is matched on maba.
            // Otherwise it is matched on makb.
            sql += "          AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
            sql += "                   THEN ls.maba = tc.makb ";
            sql += "                   ELSE ls.makb = tc.makb ";
            sql += "                   END ";
            if( rptFees.TongHopDV.MaLoaiCLS != "" )
            {
                sql += "      AND dmls.maloai = :maloaicls ";
            }
            if( rptFees.TongHopDV.MaDV != "" )
            {
                sql += "      AND ls.madv = :madv ";
            }
            // These noitru, location and time filters repeat the subSQL ones on the outer
            // current.thuchi alias. This keeps both sides of the soctvphd test over the same
            // window.
            if( rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru )
            {
                sql +="      AND tc.noitru = 0 ";
            }
            else if( rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru )
            {
                sql +="      AND tc.noitru = 1 ";
            }
            sql += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu,"tc.",true);
            if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if( rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang )
                {
                    sql +="          AND tc.ngayct::date >= :ngaybd ";
                    sql +="          AND tc.ngayct::date <= :ngaykt ";
                    sql +="          AND tc.thangkt = :thangkt ";
                    sql +="          AND tc.namkt = :namkt ";
                }
                else
                {
                    int j = 0;
                    sql +=" AND (";
                    foreach( DictionaryEntry de in rptFees.rptCondition.htThangKT )
                    {
                        if( j == (rptFees.rptCondition.htThangKT.Count - 1) )
                        {
                            sql += " (tc.thangkt = :thangkt_" + j + " AND tc.namkt = :namkt_" + j + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :thangkt_" + j + " AND tc.namkt = :namkt_" + j + ") OR ";
                        }
                        j++;
                    }
                    sql +="   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct","tc.thangkt","tc.namkt");
            }
            // The group includes ls.dongia, ls.chenhlech and ls.giabh. One macls billed at two
            // different prices therefore comes out as two rows.
            sql += "      GROUP BY dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia, ls.chenhlech,ls.giabh, COALESCE(dmls.bc_tiendichvu,0) ";
            sql += ") chitiet ";
            // Only kho is sorted, so rows sharing a kho have no fixed order.
            sql += "  ORDER BY kho ";
            // The finished SQL passes through FDW_SQL together with ThangKT_FDW before it is
            // executed.
            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), this.conn);
            // The four base parameters are bound whichever branch built the time filter. The
            // numbered month/year pairs are added by AddParamsThangKT.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("maloaicls",NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaLoaiCLS ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("madv",NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaDV ?? "";
            AddParamsThangKT(cmd);

            // This method reuses the adapter already held in da. Unlike NhatKyChung and MoKhoaCT,
            // it does not create a new one.
            this.da.SelectCommand = cmd;
            try
            {
                this.da.Fill(dt);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Bảng kê cls, so sánh giá bảo hiểm và giá thu phí - Thu phí
        /// </summary>
        /// <param name="entity"></param>
        public DataTable BKChenhLechCLSTheoBN(IEntity entity)
        {
            // Lists, per patient, the service lines for the single macls given in TongHopDV.MaCLS,
            // limited to current.thuchi rows whose loai is 'pt' or 'ttu'.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            this.dt = new DataTable();
            sql = "";
            // dvttuoi 2 and 3 add the suffixes 'Th' and 'Ng'. Any other value leaves the bare age
            // followed by a space.
            sql += " SELECT          tc.makb, (bn.holot ||' '|| bn.ten) AS hoten, ";
            sql += "                 (dk.tuoi ||' '|| (CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END)) AS tuoi, ";
            // Only gioitinh = 1 gives 'Nam'. Any other value, including NULL through COALESCE,
            // gives the second label.
            sql += "                 CASE WHEN COALESCE(bn.gioitinh,0) = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, dk.mathe, bn.diachi, SUM(cd.soluong) AS soluong, ";
            // The unit price is cd.chenhlech when the object's dt.bhyt is 1 or 2 and the line's
            // cd.bhyt is 1. Otherwise it is cd.dongia. For example, soluong 2 at chenhlech 30000
            // gives tongtien 60000.
            sql += "                 CASE WHEN (dt.bhyt IN (1,2) AND cd.bhyt = 1) THEN cd.chenhlech ELSE cd.dongia END AS dongia, ";
            sql += "                 SUM(cd.soluong * (CASE WHEN (dt.bhyt IN (1,2) AND cd.bhyt = 1) THEN cd.chenhlech ELSE cd.dongia END)) AS tongtien, ";
            sql += "                 cd.madv, dv.tendv, dk.madt, dt.tendt ";
            sql += " FROM          current.thuchi tc ";
            // Only lines with dathu = 1 and the same noitru value as the current.thuchi row join.
            // The soctvp route also requires loaixn to equal tc.loai.
            sql += " INNER JOIN current.chidinhcls cd ON  cd.xoa = 0 AND ((cd.soctvp = tc.soct AND cd.loaixn = tc.loai) OR cd.soctvphd = tc.soct) AND cd.dathu = 1 AND cd.noitru = tc.noitru  ";
            sql += "                                  AND cd.mabn = tc.mabn ";
            sql += "                                  AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
            sql += "                                           THEN cd.maba = tc.makb ";
            sql += "                                           ELSE cd.makb = tc.makb END ";
            // The registration row is chosen with the current.thuchi inpatient test, but is
            // compared against the service line's maba or makb.
            sql += " INNER JOIN current.psdangky dk ON  dk.xoa = 0 ";
            sql += "                                AND dk.mabn = cd.mabn ";
            sql += "                                AND CASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N' ";
            sql += "                                         THEN dk.maba = cd.maba ";
            sql += "                                         ELSE dk.makb = cd.makb END ";
            sql += " INNER JOIN current.dmbenhnhan bn ON bn.mabn = dk.mabn ";
            sql += " INNER JOIN current.dmdoituong dt ON dt.madt = cd.madt ";
            // Only current.dmdonvi rows with loaidv = 1 join, so lines whose madv has another
            // loaidv drop out.
            sql += " INNER JOIN current.dmdonvi dv ON dv.madv = cd.madv AND dv.loaidv = 1 ";
            sql += " WHERE tc.xoa = 0 ";
            sql += "   AND cd.dichvu = 1 ";
            sql += "   AND cd.macls = :macls ";
            sql += "   AND tc.loai IN ('pt','ttu') ";
            sql += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu,"tc.",true);
            if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if( rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang )
                {
                    sql +="   AND tc.ngayct::date >= :ngaybd ";
                    sql +="   AND tc.ngayct::date <= :ngaykt ";
                    sql +="   AND tc.thangkt = :thangkt ";
                    sql +="   AND tc.namkt = :namkt ";
                }
                else
                {
                    int j = 0;
                    sql +=" AND (";
                    foreach( DictionaryEntry de in rptFees.rptCondition.htThangKT )
                    {
                        if( j == (rptFees.rptCondition.htThangKT.Count - 1) )
                        {
                            sql += " (tc.thangkt = :thangkt_" + j + " AND tc.namkt = :namkt_" + j + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :thangkt_" + j + " AND tc.namkt = :namkt_" + j + ") OR ";
                        }
                        j++;
                    }
                    sql +="   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct","tc.thangkt","tc.namkt");
            }
            // The price columns and both bhyt flags are in the group. A patient therefore gets one
            // row for each distinct combination of price and flags.
            sql += " GROUP BY tc.makb, bn.holot, bn.ten, dk.tuoi, dk.dvttuoi, bn.gioitinh, dk.mathe, bn.diachi, ";
            sql += "          cd.madv, dv.tendv, dk.madt, dt.tendt, cd.chenhlech, cd.dongia, dt.bhyt, cd.bhyt ";

            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), this.conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("macls",NpgsqlDbType.Varchar)).Value = rptFees.TongHopDV.MaCLS;
            AddParamsThangKT(cmd);
            this.da.SelectCommand = cmd;
            try
            {
                this.da.Fill(dt);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Nhật ký chung
        /// </summary>
        public DataTable NhatKyChung(IEntity entity)
        {
            // Reads current.nhatky entries whose module is '4'. SetMoKhoaCT writes its log rows
            // under that same module.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            this.dt = new DataTable();
            sql = "";
            sql += " SELECT    nk.taikhoan, nk.ngaygio, nk.tenmay, nk.tacvu, ";
            sql += "           nk.noidung, (nv.holot || ' ' || nv.ten) as nhanvien  ";
            sql += " FROM      current.nhatky nk ";
            // The LEFT JOIN keeps entries with no matching staff account. For those entries,
            // nhanvien is NULL because PostgreSQL's || yields NULL when a side is NULL.
            sql += " LEFT JOIN current.dmnhanvien nv ON nk.taikhoan = nv.taikhoan ";
            sql += " WHERE     nk.module = '4'";
            if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if( rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang )
                {
                    sql +="      AND  nk.ngaygio::date >= :ngaybd ";
                    sql +="      AND  nk.ngaygio::date <= :ngaykt ";
                }
                else
                {
                    // In the multi-month case, months and years are written into the SQL text
                    // instead of being bound. The month is the part of the key before the first
                    // '_' and the year is the entry's value, both passed through Convert.ToInt32.
                    // Only integers reach the text, and a non-numeric entry throws
                    // FormatException.
                    int j = 0;
                    sql +=" AND (";
                    foreach( DictionaryEntry de in rptFees.rptCondition.htThangKT )
                    {
                        if( j == (rptFees.rptCondition.htThangKT.Count - 1) )
                        {
                            sql += " (date_part('month',nk.ngaygio) = '" + Convert.ToInt32(de.Key.ToString().Split('_')[0]) 
                                + "' AND date_part('year',nk.ngaygio) = '" + Convert.ToInt32(de.Value)
                                + "') ";
                        }
                        else
                        {
                            sql += " (date_part('month',nk.ngaygio) = '" + Convert.ToInt32(de.Key.ToString().Split('_')[0]) 
                                + "' AND date_part('year',nk.ngaygio) = '" + Convert.ToInt32(de.Value)
                                + "') OR ";
                        }
                        j++;
                    }
                    sql +="   )";
                }
            }
            else
            {
                // Empty strings are passed for the month and year column names because
                // current.nhatky is filtered only on ngaygio here.
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("nk.ngaygio","","");
            }
            sql += " ORDER BY  nk.ngaygio ";

            // Unlike the other reads, this SQL is not passed through FDW_SQL. Only ngaybd and
            // ngaykt are bound, and no numbered parameters are added.
            cmd = new NpgsqlCommand(sql, this.conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;

            // A fresh adapter replaces da before filling.
            this.da = new NpgsqlDataAdapter();
            this.da.SelectCommand = cmd;
            try
            {
                this.da.Fill(dt);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Bảng kê những thay đổi hóa đơn
        /// </summary>
        public DataTable MoKhoaCT(IEntity entity)
        {
            // Lists non-deleted current.thuchi rows for the chosen period, with patient details
            // and a lock flag. A row from this result is what SetMoKhoaCT expects to receive.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            this.dt = new DataTable();
            sql = "";
            // When the patient has no name in current.dmbenhnhan, or has no matching patient row
            // at all, ten falls back to a.nguoigiao.
            sql += " SELECT    b.holot,CASE WHEN COALESCE(b.ten,'') = '' THEN a.nguoigiao ELSE b.ten END AS ten, ";
            sql += "           a.mabn, a.makb, b.ngaysinh,date_part('year',b.ngaysinh) as namsinh, b.diachi,";
            sql += "           a.soct,a.ngayct,a.lydo,a.thucthu, ";
            // dain comes back as a boolean, with NULL or 0 giving false. In the DataRow its
            // ToString() is then "True" or "False", which is what SetMoKhoaCT tests.
            sql += "           case when COALESCE(a.dain,0) = 0 then false ";
            sql += "                else true end as dain, ";
            sql += "           a.sobl, a.quyen, a.khct, ";
            // The CASE picks the first match. 'tu', 'pc' and 'pct' are labelled by code before the
            // empty-name test, so only other codes can get the fourth label.
            sql += "           case when a.loai in ('tu') then 'Tạm ứng' ";
            sql += "                when a.loai in ('pc') then 'Hoàn ứng' ";
            sql += "                when a.loai in ('pct') then 'Phiếu chi trả' ";
            sql += "                when coalesce(b.ten,'') = '' then 'Phiếu thu bán lẻ' ";
            sql += "                else 'Phiếu thu' end as loai, ";
            // The loai column is replaced by a text label, so the raw code is returned again as
            // loaixn. SetMoKhoaCT matches on loaixn.
            sql += "           a.thangkt, a.namkt, a.loai as loaixn, ";
            sql += "           a.khct_hddt, a.quyen_hddt, a.sobl_hddt ";
            sql += " FROM      current.thuchi a ";
            sql += " LEFT JOIN current.dmbenhnhan b on a.mabn = b.mabn ";
            // COALESCE treats a NULL xoa as not deleted.
            sql += " WHERE     COALESCE(a.xoa,0) = 0 ";
            if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if( rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang )
                {
                    sql +="   AND     a.ngayct::date >= :ngaybd ";
                    sql +="   AND     a.ngayct::date <= :ngaykt ";
                    sql +="   AND     a.thangkt = :thangkt ";
                    sql +="   AND     a.namkt   = :namkt ";
                }
                else
                {
                    int j = 0;
                    sql +=" AND (";
                    foreach( DictionaryEntry de in rptFees.rptCondition.htThangKT )
                    {
                        if( j == (rptFees.rptCondition.htThangKT.Count - 1) )
                        {
                            sql += " (a.thangkt = :thangkt_" + j + " AND a.namkt = :namkt_" + j + ") ";
                        }
                        else
                        {
                            sql += " (a.thangkt = :thangkt_" + j + " AND a.namkt = :namkt_" + j + ") OR ";
                        }
                        j++;
                    }
                    sql +="   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("a.ngayct","a.thangkt","a.namkt");
            }
            // There is no ORDER BY, so row order is not fixed.
            sql += " ";

            cmd = new NpgsqlCommand(LibraryApp.ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), this.conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.NamKT;
            AddParamsThangKT(cmd);
            this.da = new NpgsqlDataAdapter();
            this.da.SelectCommand = cmd;
            try
            {
                this.da.Fill(dt);
            }
            catch(Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Mở khóa hoặc khóa chứng từ
        /// </summary>
        public void SetMoKhoaCT(IEntity entity, DataRow dr)
        {
            // Toggles dain on one current.thuchi row identified by the DataRow's key columns, and
            // writes a log entry in the same command.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            string tacvu = "";
            string noidung = "";
            sql = "";
            sql += " UPDATE  current.thuchi ";
            // A dain of "True" is set to 0. "False", or a DBNull whose text is "", is set to 1.
            if( (dr["dain"]?.ToString() ?? "") == "True" )
            {
                sql += " SET       dain = 0 ";
                tacvu = "Mở khóa chứng từ";
            }
            else
            {
                sql += " SET       dain = 1 ";
                tacvu = "Khóa chứng từ";
            }
            noidung = "";
            // The log text is built from the row's values. For example, holot "A", ten "B",
            // namsinh 1, mabn "X" and makb "Y" give "Bệnh nhân: A B (Năm sinh: 1 . Mã BN: X. Số
            // ID: Y)".
            noidung += "Bệnh nhân: " + dr["holot"]?.ToString() + " " + dr["ten"]?.ToString() 
                + " (Năm sinh: " + dr["namsinh"]?.ToString() 
                + " . Mã BN: " + dr["mabn"]?.ToString()
                + ". Số ID: " + dr["makb"]?.ToString() + ")";
            // The "###,###" format groups the digits, so 1234567 prints as 1,234,567 with the
            // current culture's separator. A zero amount prints as an empty string.
            noidung += ". Số CT: " + dr["soct"]?.ToString() + ". Tổng tiền: " + Convert.ToDecimal(dr["thucthu"]?.ToString() ?? "").ToString("###,###");
            // Each of khct, quyen and sobl is added to the log text only when its value is not
            // empty.
            if( (dr["khct"]?.ToString() ?? "") != "" )
            {
                noidung += ". Ký hiệu: " + dr["khct"]?.ToString();
            }
            if( (dr["quyen"]?.ToString() ?? "") != "" )
            {
                noidung += ". Quyển BL: " + dr["quyen"]?.ToString();
            }
            if( (dr["sobl"]?.ToString() ?? "") != "" )
            {
                noidung += ". Số BL: " + dr["sobl"]?.ToString();
            }
            // Every key column must match exactly, including sobl, quyen and khct; a database NULL
            // in any of these three is compared as "", the value passed in for it.
            sql += " WHERE     xoa = 0 ";
            sql += "   AND     thangkt = :thangkt ";
            sql += "   AND     namkt = :namkt ";
            sql += "   AND     mabn = :mabn ";
            sql += "   AND     makb = :makb ";
            sql += "   AND     soct = :soct ";
            sql += "   AND     COALESCE(sobl,'') = :sobl ";
            sql += "   AND     COALESCE(quyen,'') = :quyen ";
            sql += "   AND     COALESCE(khct,'') = :khct ";
            // loai is compared with the raw code from loaixn, not with the display label that
            // MoKhoaCT returns as loai.
            sql += "   AND     loai = :loai ;";
            // The INSERT follows the UPDATE in the same command text, separated by ';'. Both run
            // in one round trip, and the log row is inserted whether or not the UPDATE matched a
            // row. tacvu is written into the text as a literal and is always one of the two fixed
            // strings set above.
            sql += " INSERT INTO current.nhatky ";
            sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
            sql += " VALUES    ";
            sql += "           (:taikhoan,current_timestamp,:tenmay,'" 
                + tacvu + "','4',";
            sql += "            :noidung) ";

            cmd = new NpgsqlCommand(sql,this.conn);
            cmd.Parameters.Add("noidung",NpgsqlDbType.Varchar).Value = noidung;
            cmd.Parameters.Add("quyen",NpgsqlDbType.Varchar).Value = dr["quyen"]?.ToString() ?? "";
            cmd.Parameters.Add("khct",NpgsqlDbType.Varchar).Value = dr["khct"]?.ToString() ?? "";
            cmd.Parameters.Add("thangkt",NpgsqlDbType.Varchar).Value = dr["thangkt"]?.ToString() ?? "";
            cmd.Parameters.Add("namkt",NpgsqlDbType.Varchar).Value = dr["namkt"]?.ToString() ?? "";
            cmd.Parameters.Add("mabn",NpgsqlDbType.Varchar).Value = dr["mabn"]?.ToString() ?? "";
            cmd.Parameters.Add("makb",NpgsqlDbType.Varchar).Value = dr["makb"]?.ToString() ?? "";
            cmd.Parameters.Add("soct",NpgsqlDbType.Varchar).Value = dr["soct"]?.ToString() ?? "";
            cmd.Parameters.Add("sobl",NpgsqlDbType.Varchar).Value = dr["sobl"]?.ToString() ?? "";
            cmd.Parameters.Add("loai",NpgsqlDbType.Varchar).Value = dr["loaixn"]?.ToString() ?? "";
            cmd.Parameters.Add("taikhoan",NpgsqlDbType.Varchar).Value = rptFees.NguoiLapBC.TaiKhoan ?? "";
            cmd.Parameters.Add("tenmay",NpgsqlDbType.Varchar).Value = rptFees.NguoiLapBC.TenMay ?? "";
            try
            {
                // ExecuteScalar runs both statements, and its result is discarded.
                cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;   
            }            
        }
        // Viet moi lại để cập nhật số chứng từ của phiếu thu dịch vụ
        public void CapNhatBKTongHopDV_HDThuDichVu(IEntity entity)
        {
            // Works in two steps. A LIMIT 1 probe checks whether any service line needs an update,
            // and only if one exists does the UPDATE run, copying soctvp into soctvphd.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            sql = "";
            sql += " select    cd.mabn ";
            sql += " from \t    current.thuchi as tc, current.chidinhcls as cd ";
            sql += " where \tcd.xoa = 0";
            // This condition matches lines whose soctvphd is NULL or the literal 'aaa'. An
            // empty-string soctvphd does not match.
            sql += "     and \tcoalesce(cd.soctvphd,'aaa') = 'aaa'";
            sql += "     and \tcd.soctvp = tc.soct ";
            sql += "     and \ttc.loaibldv = 1";
            // A NULL tachhd gives a NULL substring, which fails the IN test, so such rows are
            // excluded.
            sql += "     and \tsubstring(tc.tachhd from 1 for 1) in ('1','2','3')";
            sql += "     and \tcd.mabn = tc.mabn ";
            sql += "     and \tCASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N'";
            sql += "                  THEN tc.makb = cd.maba";
            sql += "                  ELSE tc.makb = cd.makb ";
            sql += "                  END";
            sql += "     and\t\ttc.loai IN ('pt','ttu')";

            // This method has only two shapes for the time filter: the fixed date range plus one
            // month, or CreateSQLTimeBC. It builds no numbered pair list, and AddParamsThangKT is
            // not called.
            if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                sql += "     and\t\ttc.thangkt = :thangkt ";
                sql += "     and       tc.namkt = :namkt ";
                sql += "     and       tc.ngayct::date >= :ngaybd ";
                sql += "     and       tc.ngayct::date <= :ngaykt ";
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct","tc.thangkt","tc.namkt");
            }
            // Only the existence of a row matters here, so one row is enough.
            sql += " limit 1 ";
            cmd = new NpgsqlCommand(sql,this.conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.ThangKT ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.NamKT ?? "";
            // No row makes ExecuteScalar return null, and a NULL mabn becomes "" through DBNull.
            // In both cases the update is skipped.
            if( (cmd.ExecuteScalar()?.ToString() ?? "") != "" )
            {
                sql = "";
                // This WHERE must match the probe's conditions exactly. Otherwise the probe could
                // find rows the UPDATE does not touch, or miss rows it would touch.
                sql += " update current.chidinhcls as cd ";
                sql += " set       soctvphd = cd.soctvp";
                sql += " from \t    current.thuchi as tc";
                sql += " where \tcd.xoa = 0";
                sql += "     and \tcoalesce(cd.soctvphd,'aaa') = 'aaa'";
                sql += "     and \tcd.soctvp = tc.soct ";
                sql += "     and \ttc.loaibldv = 1";
                sql += "     and \tsubstring(tc.tachhd from 1 for 1) in ('1','2','3')";
                sql += "     and \tcd.mabn = tc.mabn ";
                sql += "     and \tCASE WHEN tc.noitru = 1 OR substring(tc.makb from 1 for 1) = 'N'";
                sql += "                  THEN tc.makb = cd.maba";
                sql += "                  ELSE tc.makb = cd.makb ";
                sql += "                  END";
                sql += "     and\t\ttc.loai IN ('pt','ttu')";
                if(rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    sql += "     and\t\ttc.thangkt = :thangkt ";
                    sql += "     and       tc.namkt = :namkt ";
                    sql += "     and       tc.ngayct::date >= :ngaybd ";
                    sql += "     and       tc.ngayct::date <= :ngaykt ";
                }
                else
                {
                    sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct","tc.thangkt","tc.namkt");
                }
                cmd = new NpgsqlCommand(sql,this.conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaybd",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
                cmd.Parameters.Add(new NpgsqlParameter("ngaykt",NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.ThangKT ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.NamKT ?? "";
                try
                {
                    // ExecuteScalar on an UPDATE returns no row, and nothing checks how many rows
                    // changed.
                    cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    throw ex;   
                }            
            }
        }
        /// <summary>
        /// Thêm tham số tháng/năm kế toán cho điều kiện theo nhiều tháng
        /// </summary>
        private void AddParamsThangKT(NpgsqlCommand command)
        {
            // A null table adds no parameters. An empty table also adds none, because the loop
            // does not run.
            if( rptFees.rptCondition.htThangKT == null )
            {
                return;
            }
            int j = 0;
            // The pairs are numbered in the table's enumeration order, the same order the SQL
            // builders use for j. The table must not change between building the SQL and calling
            // this method, or the indices would no longer line up.
            foreach( DictionaryEntry de in rptFees.rptCondition.htThangKT )
            {
                // The month is the part of the key before the first '_'. The year is the entry's
                // value as text, or "" when the value is null.
                command.Parameters.Add(new NpgsqlParameter("thangkt_" + j,NpgsqlDbType.Varchar)).Value = de.Key.ToString().Split('_')[0];
                command.Parameters.Add(new NpgsqlParameter("namkt_" + j,NpgsqlDbType.Varchar)).Value = de.Value?.ToString() ?? "";
                j++;
            }
        }
    }
}
