/*
 * Builds inpatient fee and debt reports from PostgreSQL as ADO.NET DataSets. RptNoiTruChiTiet
 * returns one table that splits each inpatient receipt into service, drug and supply amounts.
 * RptCongNo and the two RptCongNoRaVien overloads each fill a master table of per-admission
 * balances and a detail table of that admission's vouchers, then link the two by maba. Every
 * method assigns new objects to the shared ds, da and cmd fields and runs its commands on the
 * shared conn, which must be assigned before any call. The RptCongNoRaVien overloads build one
 * filter fragment and splice it into both of their queries, so master and detail select the same
 * admissions.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Data;
using System.Data.Common;
 

namespace HosFees.DataAccess.Adapters
{    
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns table rptchitiet with one row per inpatient receipt (thuchi with noitru = 1, xoa
        /// = 0, loai not 'tu' or 'pc') whose ngayct date lies in ngaybd..ngaykt inclusive and whose
        /// thangkt and namkt match. The RIGHT JOINs start from those receipts, but the final WHERE
        /// tests dk columns, so a receipt without a non-deleted psdangky row with empty tiepnhan
        /// and non-empty maba is dropped. Rows are ordered by madt, then maba.
        /// </summary>
        public DataSet RptNoiTruChiTiet(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            // In the result, NULLIF turns zero amounts into NULL so they show as blank cells.
            // tongtien wraps every part in COALESCE, so a missing category counts as 0: xn 40,
            // thuoc 100 and all else NULL gives 140. khac already includes the CV sum.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // Each service line counts by insurance. When dt.bhyt is '1' or '2' and ls.bhyt = 1,
            // the line is ptthu percent of soluong * giabh, minus miengiam when dichvu = 0, or
            // plus soluong * chenhlech otherwise. Otherwise it is thanhtien minus miengiam. For
            // example, ptthu 20, soluong 2 and giabh 100 give 40; with miengiam 5 that is 35, and
            // with dichvu set and chenhlech 30 it is 40 + 60 = 100. CV lines count only for
            // uninsured cases or when cc.vanchuyen is 0 or missing; other codes fall into khac.
            string strsql = @" SELECT DISTINCT dk.maba, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi,
      tchi.soct, tchi.ngayct, tchi.sobl, tchi.madt, tchi.tendt,
       NULLIF(cn.tamung,0) as tamung, NULLIF(cn.miengiam,0) AS miengiam, NULLIF(cn.chi,0) AS hoanung,
       tchi.xn, tchi.ha, tchi.tt, tchi.gb,
       NULLIF(tchi.khac,0) AS khac,
       tchi.thuoc, tchi.vtyt,
       (COALESCE(tchi.xn,0) +COALESCE(tchi.ha,0)+COALESCE(tchi.tt,0)+COALESCE(tchi.gb,0)+COALESCE(tchi.thuoc,0)+COALESCE(tchi.vtyt,0)+COALESCE(tchi.khac,0)) AS tongtien, NULLIF(tchi.thucthuct,0) as thucthu
  FROM current.psdangky dk
  RIGHT JOIN current.congno cn ON (dk.maba = cn.maba AND dk.mabn = cn.mabn)
  RIGHT JOIN current.dmbenhnhan bn ON dk.mabn = bn.mabn
  RIGHT JOIN
       (SELECT tc.mabn, tc.makb, tc.soct, tc.ngayct, tc.sobl, tc.loai, tc.madt, dt.tendt,
             tc.tongtien, tc.thucthuct,
             tienls.xn, tienls.ha, tienls.tt, tienls.gb,
             tienthuoc.thuoc, tienthuoc.vtyt,
             (COALESCE(tienls.khac,0) + COALESCE(tienls.cv,0)) AS khac
        FROM current.thuchi tc
        LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt
        LEFT JOIN
           (SELECT ls.maba, tc.soct, tc.loai,
                   SUM(CASE WHEN dmls.kho = 'XN' THEN (CASE WHEN (dt.bhyt IN ('1','2') AND ls.bhyt = 1)
                                                            THEN (CASE WHEN ls.dichvu = 0
                                                                       THEN (tc.ptthu * 0.01 * ls.soluong * ls.giabh) - COALESCE(ls.miengiam,0)
                                                                       ELSE (tc.ptthu * 0.01 * ls.soluong * ls.giabh) + (ls.soluong * chenhlech)
                                                                       END)
                                                            ELSE (ls.thanhtien - COALESCE(ls.miengiam,0))
                                                        END)
                            END) AS xn,
                   SUM(CASE WHEN dmls.kho = 'HA' THEN (CASE WHEN (dt.bhyt IN ('1','2') AND ls.bhyt = 1)
                                                            THEN (CASE WHEN ls.dichvu = 0
                                                                       THEN (tc.ptthu * 0.01 * ls.soluong * ls.giabh) - COALESCE(ls.miengiam,0)
                                                                       ELSE (tc.ptthu * 0.01 * ls.soluong * ls.giabh) + (ls.soluong * chenhlech)
                                                                       END)
                                                            ELSE (ls.thanhtien - COALESCE(ls.miengiam,0))
                                                        END)
                            END) AS ha,
                   SUM(CASE WHEN dmls.kho = 'TT' THEN (CASE WHEN (dt.bhyt IN ('1','2') AND ls.bhyt = 1)
                                                            THEN (CASE WHEN ls.dichvu = 0
                                                                       THEN (tc.ptthu * 0.01 * ls.soluong * ls.giabh) - COALESCE(ls.miengiam,0)
                                                                       ELSE (tc.ptthu * 0.01 * ls.soluong * ls.giabh) + (ls.soluong * chenhlech)
                                                                       END)
                                                            ELSE (ls.thanhtien - COALESCE(ls.miengiam,0))
                                                        END)
                            END) AS tt,
                   SUM(CASE WHEN dmls.kho = 'GB' THEN (CASE WHEN (dt.bhyt IN ('1','2') AND ls.bhyt = 1)
                                                            THEN (CASE WHEN ls.dichvu = 0
                                                                       THEN (tc.ptthu * 0.01 * ls.soluong * ls.giabh) - COALESCE(ls.miengiam,0)
                                                                       ELSE (tc.ptthu * 0.01 * ls.soluong * ls.giabh) + (ls.soluong * chenhlech)
                                                                       END)
                                                            ELSE (ls.thanhtien - COALESCE(ls.miengiam,0))
                                                        END)
                            END) AS gb,
                   SUM(CASE WHEN dmls.kho = 'CV' THEN (CASE WHEN dt.bhyt IN ('0','3','4') OR ls.bhyt = 0 OR COALESCE(cc.vanchuyen,0) = 0
                                                                                                                            THEN (ls.thanhtien - COALESCE(ls.miengiam,0))
                                                                                                                            ELSE 0
                                                            END)
                            END) AS cv,
                   SUM(CASE WHEN dmls.kho NOT IN ('CV','XN','HA','TT','GB')
                                                                       THEN (CASE WHEN (dt.bhyt IN ('0','3','4') OR ls.bhyt = 0)
                                                                                                                THEN (ls.thanhtien - COALESCE(ls.miengiam,0))
                                                                                                                ELSE (CASE WHEN ls.dichvu = 0
                                                                                                                                              THEN (tc.ptthu * 0.01 * ls.soluong * ls.giabh) - COALESCE(ls.miengiam,0)
                                                                                                                                              ELSE (tc.ptthu * 0.01 * ls.soluong * ls.giabh) + (ls.soluong * chenhlech)
                                                                                                                           END)
                                                                                  END)
                       END) AS khac
               FROM current.chidinhcls ls LEFT JOIN current.dmcls dmls ON ls.macls = dmls.macls
               LEFT JOIN current.dmdoituong dt ON ls.madt = dt.madt
               LEFT JOIN current.bnnoitru nt ON ls.mabn = nt.mabn AND ls.maba = nt.maba
               LEFT JOIN current.dmchucai cc ON substr(nt.mathe,3,1) = COALESCE(cc.maql,'-1') AND cc.moi = 1 AND nt.macc = cc.macc
               LEFT JOIN current.thuchi tc ON ls.soctvp = tc.soct AND ls.loaixn = tc.loai AND ls.maba = tc.makb AND ls.mabn = tc.mabn
               WHERE ls.xoa = 0
                   AND ls.noitru = 1
                   AND tc.xoa = 0
                   AND tc.noitru = 1
                   AND tc.ngayct::date >= :ngaybd
                   AND tc.ngayct::date <= :ngaykt
                   AND tc.thangkt = :thangkt
                   AND tc.namkt = :namkt
               GROUP BY ls.maba, tc.soct, tc.loai) AS tienls
       ON tc.makb = tienls.maba AND tc.soct = tienls.soct AND tc.loai = tienls.loai
       LEFT JOIN
           (SELECT hd.makh, tc.soct, tc.loai,
               (SUM(CASE WHEN (hh.kho <> '03' AND hd.loaixn = 'xbb') THEN (CASE WHEN (dt.bhyt IN ('0','3','4') OR hd.bhyt = 0) THEN hd.thanhtien ELSE tc.ptthu*0.01*hd.thanhtien END) END) - SUM(CASE WHEN (hh.kho <> '03' AND hd.loaixn in ('nkt','ttt')) THEN (CASE WHEN (dt.bhyt IN ('0','3','4') OR hd.bhyt = 0) THEN hd.thanhtien ELSE tc.ptthu*0.01*hd.thanhtien END) ELSE 0 END)) AS thuoc,
               (SUM(CASE WHEN (hh.kho = '03' AND hd.loaixn = 'xbb') THEN (CASE WHEN (dt.bhyt IN ('0','3','4') OR hd.bhyt = 0) THEN hd.thanhtien ELSE tc.ptthu*0.01*hd.thanhtien END) END) - SUM(CASE WHEN (hh.kho = '03' AND hd.loaixn in ('nkt','ttt')) THEN (CASE WHEN (dt.bhyt IN ('0','3','4') OR hd.bhyt = 0) THEN hd.thanhtien ELSE tc.ptthu*0.01*hd.thanhtien END) ELSE 0 END)) AS vtyt
            FROM current.pshdxn hd LEFT JOIN current.dmthuoc hh ON hd.mahh = hh.mahh
            LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt
            LEFT JOIN current.thuchi tc ON hd.soctvp = tc.soct AND hd.makh = tc.makb AND hd.mabn = tc.mabn
               WHERE hd.xoa = 0
               AND hd.noitru = 1
               AND tc.xoa = 0
               AND tc.noitru = 1
               AND tc.ngayct::date >= :ngaybd
               AND tc.ngayct::date <= :ngaykt
               AND tc.thangkt = :thangkt
               AND tc.namkt = :namkt
           GROUP BY hd.makh, tc.soct, tc.loai) AS tienthuoc
       ON tc.makb = tienthuoc.makh AND tc.soct = tienthuoc.soct AND tc.loai = tienthuoc.loai
       WHERE tc.xoa = 0
           AND tc.noitru = 1
           AND tc.ngayct::date >= :ngaybd
           AND tc.ngayct::date <= :ngaykt
           AND tc.thangkt = :thangkt
           AND tc.namkt = :namkt
           AND tc.loai NOT IN ('tu','pc')
       GROUP BY tc.mabn, tc.makb, tc.soct, tc.ngayct, tc.sobl, tc.loai,tc.madt, dt.tendt,
          tc.tongtien, tc.thucthuct,
           tienls.xn, tienls.ha, tienls.tt, tienls.gb,
            tienthuoc.thuoc, tienthuoc.vtyt, tienls.khac, tienls.cv
  ) AS tchi
   ON dk.maba = tchi.makb AND dk.mabn = tchi.mabn
   WHERE dk.xoa = 0
   AND COALESCE(dk.tiepnhan,'') = ''
   AND COALESCE(dk.maba,'') <> ''
   ORDER BY tchi.madt, dk.maba ";
            // thuoc and vtyt take the lines with loaixn 'xbb' and subtract those with 'nkt' or
            // 'ttt'; hh.kho '03' goes to vtyt and everything else to thuoc. Insured lines count
            // ptthu percent of thanhtien, so ptthu 20 on 500 gives 100, while uninsured lines
            // count the full thanhtien. The same four parameters also bound both aggregating
            // subqueries, so line amounts come only from receipts in the same window.
            cmd = new NpgsqlCommand(strsql, conn);
            // Bound as Date, so only the calendar day of each DateTime reaches the query, matching
            // the ngayct::date comparisons.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            // Sent as varchar, so the caller must pass month and year in the same form that the
            // thangkt and namkt columns hold.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill creates rptchitiet from the result columns. It opens conn itself if conn is
                // closed and restores that state afterwards.
                da.Fill(ds, "rptchitiet");
            }
            catch (NpgsqlException e)
            {
                // Only NpgsqlException is caught here, and it is thrown on to the caller; other
                // exceptions pass straight through.
                throw e;
            }
            // The DataSet holds the single table rptchitiet.
            return ds;
        }

        /// <summary>
        /// Fills master table rptcongno with one congno row per admission that has namvien = 1 and
        /// tamung &gt; 0 and is either still in (ravien = 0) or discharged in the given
        /// thangrv/namrv. Fills detail table rptcongnochitiet with the non-deleted thuchi vouchers
        /// of the same admissions, with no date limit on the vouchers.
        /// </summary>
        public DataSet RptCongNo(string thangkt, string namkt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // nock and condu compare the owed side, nodk + psno, with the paid side. nodk 200,
            // psno 500, tamung 600, thu 200, miengiam 0 and chi 50 give 750 against 700, so condu
            // is 50 and nock is NULL. A balanced account leaves both NULL, as does a NULL raw
            // column, because the comparison is then unknown and falls to ELSE 0. soravien is
            // ngayrv as an eight-digit yyyymmdd number, so numeric order follows date order, and
            // it is 0 while ngayrv is NULL. The WHERE on nt drops congno rows with no bnnoitru
            // match despite the LEFT JOIN.
            string strsql = @"  SELECT (bn.holot || ' ' || bn.ten) AS hoten, cn.maba, cn.mabn, bn.diachi,
       NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS psno,
       NULLIF(cn.thu,0) As thu, NULLIF(cn.chi,0) AS chi, NULLIF(cn.miengiam,0) AS miengiam ,
	    NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock,
       NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu,
       dvi.madv, initcap(dvi.tendv) as tendv , nt.ravien
       ,nt.ngayvv, nt.ngayrv
       , case when nt.ngayrv is not null then to_char(nt.ngayrv,'yyyymmdd')::int else 0 end as soravien
   FROM current.congno cn
   LEFT JOIN current.bnnoitru nt ON cn.maba = nt.maba AND cn.mabn = nt.mabn
   LEFT JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn
   LEFT JOIN current.dmdonvi dvi ON dvi.madv = nt.madv
  WHERE nt.namvien = 1
    AND (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt))
   AND cn.tamung > 0
    ORDER BY bn.ten ";

            // Only thangkt and namkt are referenced, and only inside the discharged branch of the
            // OR.
            cmd = new NpgsqlCommand(strsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // The first Fill creates rptcongno; the DataRelation below needs this table name.
                da.Fill(ds, "rptcongno");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }

            // A fresh adapter for the second query. The same ds keeps rptcongno, and the next Fill
            // adds a second table beside it.
            da = new NpgsqlDataAdapter();
            // The vouchers use the same joins and WHERE predicates as the master, so every detail
            // row's makb, aliased to maba for the relation, belongs to an admission listed in
            // rptcongno. loai becomes a display label: 'tu' gets one label, 'pc' and 'pct'
            // another, and every other type the third.
            strsql = @"  SELECT tc.mabn, tc.makb as maba, tc.soct,  case when tc.loai = 'tu' then 'Phiếu tạm ứng'
       when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai ,
  tc.quyen, tc.khct, tc.sobl, tc.thucthu,
  tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien
   FROM current.thuchi tc
   INNER JOIN current.bnnoitru nt ON nt.maba = tc.makb AND nt.mabn = tc.mabn
   INNER JOIN current.congno cn ON cn.mabn = nt.mabn AND cn.maba = nt.maba
   LEFT JOIN current.dmnhanvien nv ON nv.taikhoan = tc.taikhoan
  WHERE nt.namvien = 1
    AND tc.xoa = 0
    AND (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt))
   AND cn.tamung > 0
    ORDER BY tc.makb ";

            cmd = new NpgsqlCommand(strsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // The table name rptcongnochitiet must match the child side of the relation below.
                da.Fill(ds, "rptcongnochitiet");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }

            // Create DataRelation.
            DataRelation relation = new DataRelation("ChiTiet",
                ds.Tables["rptcongno"].Columns["maba"], ds.Tables["rptcongnochitiet"].Columns["maba"],false);

            // Add the relation to the DataSet.
            ds.Relations.Add(relation);

            // The relation ChiTiet matches on maba alone, not mabn. Because createConstraints is
            // false, no unique key or foreign key is added, so a repeated maba in the master or a
            // detail row without a parent does not throw.
            return ds;
        }

        /// <summary>
        /// Returns the same two tables and ChiTiet relation as RptCongNo, but pLoaiRaVien decides
        /// which admissions are included.
        /// </summary>
        public DataSet RptCongNoRaVien(string thangkt, string namkt, int pLoaiRaVien)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // Only the values 0, 1 to 4 and 99 assign a fragment; for any other value strNap stays
            // as set here.
            string strNap = "";
            switch (pLoaiRaVien)
            {
                // 0 takes every discharge status other than 0, limited to the given discharge
                // month and year.
                case 0:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien <> 0 ";
                    break;
                // Cases 1 to 4 each accept exactly one ravien value, still limited to the given
                // month and year.
                case 1:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 1 ";
                    break;
                case 2:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 2 ";
                    break;
                case 3:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 3 ";
                    break;
                case 4:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 4 ";
                    break;
                // 99 selects admissions still in hospital with no month test, so the thangkt and
                // namkt parameters are bound but appear nowhere in the SQL.
                case 99:
                    strNap = " nt.ravien = 0 ";
                    break;
            }
            // In this variant miengiam counts on the paid side. For example, tamung 300,
            // thu 100, miengiam 50 and chi 0 gives 450. Against nodk plus psno of 600, nock is
            // 150.
            string strsql = @"  SELECT (bn.holot || ' ' || bn.ten) AS hoten, cn.maba, cn.mabn, bn.diachi,
       NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS psno,
       NULLIF(cn.thu,0) As thu, NULLIF(cn.chi,0) AS chi, NULLIF(cn.miengiam,0) AS miengiam ,
	    NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock,
       NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu,
       dvi.madv, initcap(dvi.tendv) as tendv , nt.ravien
       , nt.ngayvv, nt.ngayrv
       , case when nt.ngayrv is not null then to_char(nt.ngayrv,'yyyymmdd')::int else 0 end as soravien
   FROM current.congno cn
   LEFT JOIN current.bnnoitru nt ON cn.maba = nt.maba AND cn.mabn = nt.mabn
   LEFT JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn
   LEFT JOIN current.dmdonvi dvi ON dvi.madv = nt.madv
  WHERE " + strNap + @"
   AND nt.namvien = 1
   AND cn.tamung > 0
    ORDER BY bn.ten ";

            // The fragment may hold :thangkt and :namkt, so both are always bound, whichever case
            // was chosen.
            cmd = new NpgsqlCommand(strsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "rptcongno");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }

            da = new NpgsqlDataAdapter();
            // The same strNap is spliced into the voucher query, which keeps the detail admissions
            // identical to the master's.
            strsql = @"  SELECT tc.mabn, tc.makb as maba, tc.soct,  case when tc.loai = 'tu' then 'Phiếu tạm ứng'
       when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai ,
  tc.quyen, tc.khct, tc.sobl, tc.thucthu,
  tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien
   FROM current.thuchi tc
   INNER JOIN current.bnnoitru nt ON nt.maba = tc.makb AND nt.mabn = tc.mabn
   INNER JOIN current.congno cn ON cn.mabn = nt.mabn AND cn.maba = nt.maba
   LEFT JOIN current.dmnhanvien nv ON nv .taikhoan = tc.taikhoan
  WHERE nt.namvien = 1
    AND tc.xoa = 0
    AND " + strNap + @"
   AND cn.tamung > 0
    ORDER BY tc.makb ";

            // The parameters are bound again because this is a new command with its own parameter
            // collection.
            cmd = new NpgsqlCommand(strsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "rptcongnochitiet");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }

            // Create DataRelation.
            DataRelation relation = new DataRelation("ChiTiet",
                ds.Tables["rptcongno"].Columns["maba"], ds.Tables["rptcongnochitiet"].Columns["maba"], false);

            // Add the relation to the DataSet.
            ds.Relations.Add(relation);

            // The result has the same layout as RptCongNo, so both can be bound to the same
            // report.
            return ds;
        }

        /// <summary>
        /// Works like the three-argument overload but also requires ngayrv to fall between ngaybd
        /// and ngaykt, inclusive by calendar day, in both queries.
        /// </summary>
        public DataSet RptCongNoRaVien(string thangkt, string namkt, int pLoaiRaVien, DateTime ngaybd, DateTime ngaykt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // Stays at this value for any pLoaiRaVien not matched below; the default branch
            // changes nothing.
            string strNap = "";
            switch (pLoaiRaVien)
            {
                case 0:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien <> 0 ";
                    break;
                case 1:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 1 ";
                    break;
                case 2:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 2 ";
                    break;
                case 3:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 3 ";
                    break;
                case 4:
                    // đã ra viện
                    strNap = " nt.thangrv = :thangkt AND nt.namrv = :namkt AND nt.ravien = 4 ";
                    break;
                case 99:
                    strNap = " nt.ravien = 0 ";
                    break;
                default:
                    break;
            }
            // The paid side adds miengiam, as in the three-argument overload.
            string strsql = @"  SELECT (bn.holot || ' ' || bn.ten) AS hoten, cn.maba, cn.mabn, bn.diachi,
       NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS psno,
       NULLIF(cn.thu,0) As thu, NULLIF(cn.chi,0) AS chi, NULLIF(cn.miengiam,0) AS miengiam ,
	    NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock,
       NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu,
       dvi.madv, initcap(dvi.tendv) as tendv , nt.ravien
       , nt.ngayvv, nt.ngayrv
       , case when nt.ngayrv is not null then to_char(nt.ngayrv,'yyyymmdd')::int else 0 end as soravien
   FROM current.congno cn
   LEFT JOIN current.bnnoitru nt ON cn.maba = nt.maba AND cn.mabn = nt.mabn
   LEFT JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn
   LEFT JOIN current.dmdonvi dvi ON dvi.madv = nt.madv
  WHERE " + strNap + @"
   AND nt.namvien = 1
    AND (nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt) 
   AND cn.tamung > 0
    ORDER BY bn.ten ";
            // The month test in strNap and the date window must both hold. A window that spans two
            // months therefore still returns only the discharges of the month named by thangkt and
            // namkt.
            cmd = new NpgsqlCommand(strsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // Bound as Date, so the time part of ngaybd and ngaykt does not narrow the window.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "rptcongno");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }

            // New adapter for the voucher table; the detail query repeats both the strNap fragment
            // and the ngayrv window so its admissions match the master rows.
            da = new NpgsqlDataAdapter();
            strsql = @"  SELECT tc.mabn, tc.makb as maba, tc.soct,  case when tc.loai = 'tu' then 'Phiếu tạm ứng'
       when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai ,
  tc.quyen, tc.khct, tc.sobl, tc.thucthu,
  tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien
   FROM current.thuchi tc
   INNER JOIN current.bnnoitru nt ON nt.maba = tc.makb AND nt.mabn = tc.mabn
   INNER JOIN current.congno cn ON cn.mabn = nt.mabn AND cn.maba = nt.maba
   LEFT JOIN current.dmnhanvien nv ON nv .taikhoan = tc.taikhoan
  WHERE nt.namvien = 1
    AND tc.xoa = 0
    AND " + strNap + @"
    AND (nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt)
   AND cn.tamung > 0
    ORDER BY tc.makb ";
            // A new command on the shared conn, with all four parameters bound again.
            cmd = new NpgsqlCommand(strsql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "rptcongnochitiet");
            }
            catch (NpgsqlException e)
            {
                throw e;
            }

            // Create DataRelation.
            DataRelation relation = new DataRelation("ChiTiet",
                ds.Tables["rptcongno"].Columns["maba"], ds.Tables["rptcongnochitiet"].Columns["maba"], false);

            // Add the relation to the DataSet.
            ds.Relations.Add(relation);

            // The result has the same two-table layout and maba relation as the other two debt
            // reports.
            return ds;
        }
    }
}
