/*
 * Runs two fee-report queries against PostgreSQL through Npgsql and returns each result as one
 * table named rpttonghop inside a new DataSet. RptNgoaiTruTongHop totals amounts for stock-item
 * lines per stock group and for service orders per service type. RptChiTietCLS breaks service
 * charges down to one row per service and unit price. Each method picks one of two SQL texts by
 * whether a filter code is empty, binds date and period parameters, fills the class-level dt
 * through the da, cmd and conn fields, then drops rows whose amounts are all zero. In both,
 * dt.bhyt decides which column a charge goes to: 0 to thuphi, 1 to bhyt, 2 to treem, 4 to ksk,
 * anything outside 0 to 4 to khac, and 3 to none of them.
 */
using System;
using System.Data;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        //// Tổng hợp thu tiền Ngoại Trú
        public DataSet RptNgoaiTruTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv)
        {
            // Each call replaces the class-level ds, da, dt and dtTemp fields with new objects, so
            // rows from an earlier report do not carry into this one, and a DataSet returned
            // earlier keeps its own tables.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            dtTemp = new DataTable();
            string sql = "";
            // An empty madv selects the query with no unit filter. A null madv throws
            // NullReferenceException here, before either query is chosen.
            if (madv.Equals(""))
            {
                // The first SELECT (stt 1) sums pshdxn item lines per hh.kho group, with the
                // constants 'th' and 'kh' as maloai and kho and with all counts fixed at 0.
                // Because kho is constant, the stt 1 rows have no set order among themselves. For
                // bhyt and treem, an item whose kho row has bhyt = 1 adds only the ptthu share:
                // thanhtien 200000 with ptthu 80 gives 200000*80*0.01 = 160000, and otherwise the
                // full 200000 is added. When hd.loaixn equals a fixed code, a null hd.madt is
                // matched as a fixed default code.
                sql = @" SELECT 1 as stt, 'th' as maloai, loaikho.diengiai as tenloai, 'kh' as kho,     0 AS slthuphi,      COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN hd.thanhtien END),0) AS thuphi,      0 AS slbhyt,      COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END
									   END),0) AS bhyt,      0 AS sltreem,      COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END
									   END),0) AS treem,      0 AS slksk,      COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN hd.thanhtien END),0) AS ksk,      0 AS slkhac,      COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN hd.thanhtien END),0) AS khac 
FROM current.pshdxn hd, current.thuchi tc, current.dmthuoc hh,
                 current.dmdoituong dt, current.dmloaikhoql loaikho, current.dmkho kho
                 WHERE
                 hd.soctvp = tc.soct
                     AND hd.makh = tc.makb
                     AND hd.mahh = hh.mahh
                     AND hh.kho = loaikho.kho
                     AND hd.mahh = kho.mahh
                     AND hd.khochan = kho.makho
                     AND CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END
                     AND hd.xoa = 0
                     AND hd.noitru = 0
                     AND tc.noitru = 0
                     AND tc.xoa = 0
                     AND tc.ngayct::date >= :ngaybd
                     AND tc.ngayct::date <= :ngaykt
                     AND tc.thangkt = :thangkt
                     AND tc.namkt = :namkt
	GROUP BY hh.kho, tenloai

UNION ALL

SELECT 2 as stt,  dmls.maloai, loai.tenloai, loai.kho,
		  COUNT(CASE WHEN dt.bhyt = 0  THEN ls.macls END) as slthuphi,
          COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien  END),0) as thuphi,
          COUNT(CASE WHEN dt.bhyt = 1 THEN ls.macls END) as slbhyt,
          COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien 
					END),0) as bhyt,
          COUNT(CASE WHEN dt.bhyt = 2 THEN ls.macls END) as sltreem,
          COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien 
					END),0) as treem,
          COUNT(CASE WHEN dt.bhyt = 4  THEN ls.macls END) as slksk,
          COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien 
					END),0) as ksk,
          COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) as slkhac,
          COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien 
					END),0) as khac
     FROM current.chidinhcls ls, current.thuchi tc,
         current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai
     WHERE ls.soctvp = tc.soct
         AND ls.loaixn = tc.loai
         AND ls.makb = tc.makb
  AND ls.mabn = tc.mabn
         AND ls.madt = dt.madt
         AND ls.macls = dmls.macls
         AND ls.xoa = 0
         AND dmls.maloai = loai.maloai
         AND tc.noitru = 0
         AND tc.xoa = 0 
         AND tc.ngayct::date >= :ngaybd
         AND tc.ngayct::date <= :ngaykt
         AND tc.thangkt = :thangkt
         AND tc.namkt = :namkt
         AND (ls.dongia + ls.giabh ) > 0
         AND (dmls.macha = '' OR ls.dongia > 0 )
     GROUP BY dmls.maloai, loai.tenloai, loai.kho
ORDER BY stt, kho ";
            }
            else
            {
                // Same two-part query as the branch above, with madv = :madv added to each part.
                // In the service part, a bhyt or treem line whose dmls row has bhyt = 1 adds the
                // ptthu share of giabh*soluong plus soluong*chenhlech. For example, giabh 100000,
                // soluong 2, ptthu 80 and chenhlech 5000 give 160000 + 10000 = 170000. Any other
                // line adds its full thanhtien. Lines with dongia + giabh not above 0 are left
                // out, and so are lines with a non-empty macha and dongia 0.
                sql = @" SELECT 1 as stt, 'th' as maloai, loaikho.diengiai as tenloai, 'kh' as kho,     0 AS slthuphi,      COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN hd.thanhtien END),0) AS thuphi,      0 AS slbhyt,      COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END
									   END),0) AS bhyt,      0 AS sltreem,      COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END
									   END),0) AS treem,      0 AS slksk,      COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN hd.thanhtien END),0) AS ksk,      0 AS slkhac,      COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN hd.thanhtien END),0) AS khac 
FROM current.pshdxn hd, current.thuchi tc, current.dmthuoc hh,
                 current.dmdoituong dt, current.dmloaikhoql loaikho, current.dmkho kho
                 WHERE hd.soctvp = tc.soct
                     AND hd.makh = tc.makb
                     AND hd.mahh = hh.mahh
                     AND hh.kho = loaikho.kho
                     AND hd.mahh = kho.mahh
                     AND hd.khochan = kho.makho
                     AND CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END
                     AND hd.xoa = 0
                     AND hd.noitru = 0
                     AND hd.madv = :madv
                     AND tc.noitru = 0
                     AND tc.xoa = 0
                     AND tc.ngayct::date >= :ngaybd
                     AND tc.ngayct::date <= :ngaykt
                     AND tc.thangkt = :thangkt
                     AND tc.namkt = :namkt
	GROUP BY hh.kho, tenloai

UNION ALL

SELECT 2 as stt,  dmls.maloai, loai.tenloai, loai.kho,
		  COUNT(CASE WHEN dt.bhyt = 0  THEN ls.macls END) as slthuphi,
          COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien  END),0) as thuphi,
          COUNT(CASE WHEN dt.bhyt = 1 THEN ls.macls END) as slbhyt,
          COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien 
					END),0) as bhyt,
          COUNT(CASE WHEN dt.bhyt = 2 THEN ls.macls END) as sltreem,
          COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien 
					END),0) as treem,
          COUNT(CASE WHEN dt.bhyt = 4  THEN ls.macls END) as slksk,
          COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien 
					END),0) as ksk,
          COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) as slkhac,
          COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien 
					END),0) as khac
     FROM current.chidinhcls ls, current.thuchi tc,
         current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai
     WHERE ls.soctvp = tc.soct
         AND ls.loaixn = tc.loai
         AND ls.makb = tc.makb
         AND ls.madt = dt.madt
         AND ls.macls = dmls.macls
         AND ls.xoa = 0
         AND ls.madv = :madv
         AND dmls.maloai = loai.maloai
         AND tc.noitru = 0
         AND tc.xoa = 0  
         AND tc.ngayct::date >= :ngaybd
         AND tc.ngayct::date <= :ngaykt
         AND tc.thangkt = :thangkt
         AND tc.namkt = :namkt
         AND (ls.dongia + ls.giabh ) > 0
         AND (dmls.macha = '' OR ls.dongia > 0 )
     GROUP BY dmls.maloai, loai.tenloai, loai.kho
ORDER BY stt, kho ";
            }

            // The SQL text holds no caller values; every input is passed as a typed parameter.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;
            // The SQL casts tc.ngayct to date, so ngaybd and ngaykt both count as whole, inclusive
            // days. A receipt must also match thangkt and namkt, so it has to fall inside the date
            // range and the given period.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            // Fill opens conn if it is closed and closes it again afterwards; a connection the
            // caller already opened is left open.
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is caught, and it is thrown again, so a query failure
                // reaches the caller and no DataSet is returned. Other exception types pass
                // straight through.
                throw ex;
            }

            // COALESCE makes every amount a number, so this drops exactly the groups whose five
            // totals are all 0, such as a stock group with lines only under dt.bhyt = 3.
            dt.DefaultView.RowFilter = "thuphi <> 0 OR bhyt <> 0 OR treem <> 0 OR ksk <> 0 OR khac <> 0";
            // ToTable copies the rows that pass the view into a new table, in view order, so dt
            // still holds every fetched row.
            dtTemp = dt.DefaultView.ToTable();
            dtTemp.TableName = "rpttonghop";
            ds.Tables.Add(dtTemp);

            return ds;
        }

        /// <summary>
        /// Lists service charges per service type, service and unit price, with per-column counts
        /// and amounts plus the sltong and tong totals. noitru chooses how service lines are
        /// matched to receipts, and a non-empty maloai limits the list to one service type.
        /// </summary>
        public DataSet RptChiTietCLS(int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            dtTemp = new System.Data.DataTable();
            string sql = "";
            string where = "";
            // With noitru 2, lines are matched to receipts by patient only, with no noitru
            // condition. With 0, ls.makb must also equal tc.makb. With any other value, ls.maba is
            // matched to tc.makb instead. For example, noitru 1 adds tc.noitru = 1.
            if (noitru == 2)
            {
                where = " AND ls.mabn = tc.mabn ";
            }
            else
            {
                if (noitru == 0)
                {
                    where = " AND ls.mabn = tc.mabn AND ls.makb = tc.makb AND tc.noitru = " + noitru;
                }
                else
                {
                    where = " AND ls.mabn = tc.mabn AND ls.maba = tc.makb AND tc.noitru = " + noitru;
                }
            }
            
            // A null maloai throws here. In both texts each line must join a psdangky row on mabn
            // and makb and a dmchucai row with moi = 1, and an empty or null dk.macc is matched as
            // a fixed default code. Lines without such rows drop out. The inner GROUP BY also
            // includes ls.chenhlech, which is not selected, so one service at one price can show
            // on several rows when chenhlech differs.
            if (maloai.Equals(""))
            {
                // For a bhyt line with ls.bhyt = 1, dichvu = 1 adds soluong*chenhlech to the ptthu
                // share of soluong*giabh. dichvu = 0 adds the ptthu share of thanhtien, so
                // thanhtien 300000 at ptthu 80 gives 240000. The exception is a dmls row whose kho
                // and maloai both equal a fixed code: it gives the full thanhtien when
                // cc.vanchuyen is 0 or null, and 0, uncounted, when it is 1. ksk and khac also
                // take only the ptthu share.
                sql = @"SELECT maloai, tenloai, kho, macls, tencls, dongia,
    NULLIF(slthuphi,0) AS slthuphi, NULLIF(thuphi,0) AS thuphi,
    NULLIF(slbhyt,0) AS slbhyt, NULLIF(bhyt,0) AS bhyt,
    NULLIF(sltreem,0) AS sltreem, NULLIF(treem,0) AS treem,
    NULLIF(slksk,0) AS slksk, NULLIF(ksk,0) AS ksk,
    NULLIF(slkhac,0) AS slkhac, NULLIF(khac,0) AS khac,
    slthuphi + slbhyt + sltreem + slksk + slkhac AS sltong,
    thuphi + bhyt + treem + ksk + khac AS tong
FROM (
    SELECT dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia,
            COUNT(CASE WHEN dt.bhyt = 0 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS slthuphi,
            COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN 
                                 ls.thanhtien 
                         END),0) AS thuphi,
            COUNT(CASE WHEN dt.bhyt = 1 AND (dmls.macha = '' OR ls.dongia > 0) THEN (CASE WHEN ls.bhyt = 1 AND dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN null ELSE ls.macls END) END) AS slbhyt,
            COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN (
                                                       CASE WHEN (ls.bhyt = 1 AND ls.dichvu = 1) THEN ((ls.soluong*ls.chenhlech) + (ls.soluong*ls.giabh*tc.ptthu*0.01)) 
                                                            WHEN (ls.bhyt = 1 AND ls.dichvu = 0) THEN (CASE WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN 0
                                                                                                            WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 0 THEN ls.thanhtien
                                                                                                            ELSE ls.thanhtien*tc.ptthu*0.01
                                                                                                       END)
                                                           ELSE ls.thanhtien END
                                                     ) END),0) AS bhyt,
            COUNT(CASE WHEN dt.bhyt = 2 AND (dmls.macha = '' OR ls.dongia > 0) THEN (CASE WHEN ls.bhyt = 1 AND dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN null ELSE ls.macls END) END) AS sltreem,
            COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (
                                                       CASE WHEN (ls.bhyt = 1 AND ls.dichvu = 1) THEN ls.soluong*ls.chenhlech + ls.soluong*ls.giabh*tc.ptthu*0.01 
                                                            WHEN (ls.bhyt = 1 AND ls.dichvu = 0) THEN (CASE WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN 0
                                                                                                            WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 0 THEN ls.thanhtien
                                                                                                            ELSE ls.thanhtien*tc.ptthu*0.01
                                                                                                       END)
                                                           ELSE ls.thanhtien END
                                                     ) END),0) AS treem,
            COUNT(CASE WHEN dt.bhyt = 4 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) as slksk,
            COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS ksk,
            COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS slkhac,
            COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS khac
      FROM current.chidinhcls ls, current.thuchi tc,
          current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai,
          current.psdangky dk, current.dmchucai cc
      WHERE ls.soctvp = tc.soct
          AND ls.loaixn = tc.loai
          AND ls.madt = dt.madt
          AND ls.macls = dmls.macls
          AND ls.xoa = 0
          AND dmls.maloai = loai.maloai " + where + @"
          AND ls.mabn = dk.mabn AND ls.makb = dk.makb
          AND (CASE WHEN COALESCE(dk.macc,'') = '' THEN 'CA' ELSE dk.macc END) = cc.macc AND cc.moi = 1
          AND tc.xoa = 0 
          AND tc.ngayct::date >= :ngaybd
          AND tc.ngayct::date <= :ngaykt
          AND tc.thangkt = :thangkt
          AND tc.namkt = :namkt
      GROUP BY dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia, ls.chenhlech
) chitiet
  ORDER BY kho ";
            }
            else
            {
                // Adds dmls.maloai = :maloai to the join conditions, so only lines of that one
                // service type are listed. In both texts, sltong and tong add the inner columns
                // before NULLIF, so zeros still sum; NULLIF only blanks zero cells in the
                // per-column output.
                sql = @"SELECT maloai, tenloai, kho, macls, tencls, dongia,
    NULLIF(slthuphi,0) AS slthuphi, NULLIF(thuphi,0) AS thuphi,
    NULLIF(slbhyt,0) AS slbhyt, NULLIF(bhyt,0) AS bhyt,
    NULLIF(sltreem,0) AS sltreem, NULLIF(treem,0) AS treem,
    NULLIF(slksk,0) AS slksk, NULLIF(ksk,0) AS ksk,
    NULLIF(slkhac,0) AS slkhac, NULLIF(khac,0) AS khac,
    slthuphi + slbhyt + sltreem + slksk + slkhac AS sltong,
    thuphi + bhyt + treem + ksk + khac AS tong
FROM (
  SELECT dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia,
            COUNT(CASE WHEN dt.bhyt = 0 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS slthuphi,
            COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN 
                                 ls.thanhtien 
                         END),0) AS thuphi,
            COUNT(CASE WHEN dt.bhyt = 1 AND (dmls.macha = '' OR ls.dongia > 0) THEN (CASE WHEN ls.bhyt = 1 AND dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN null ELSE ls.macls END) END) AS slbhyt,
            COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN (
                                                       CASE WHEN (ls.bhyt = 1 AND ls.dichvu = 1) THEN ((ls.soluong*ls.chenhlech) + (ls.soluong*ls.giabh*tc.ptthu*0.01)) 
                                                            WHEN (ls.bhyt = 1 AND ls.dichvu = 0) THEN (CASE WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN 0
                                                                                                            WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 0 THEN ls.thanhtien
                                                                                                            ELSE ls.thanhtien*tc.ptthu*0.01
                                                                                                       END)
                                                           ELSE ls.thanhtien END
                                                     ) END),0) AS bhyt,
            COUNT(CASE WHEN dt.bhyt = 2 AND (dmls.macha = '' OR ls.dongia > 0) THEN (CASE WHEN ls.bhyt = 1 AND dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN null ELSE ls.macls END) END) AS sltreem,
            COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (
                                                      CASE WHEN ls.bhyt = 1 THEN (CASE WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 1 THEN 0
                                                                                      WHEN dmls.kho = 'CV' AND dmls.maloai = 'CV' AND COALESCE(cc.vanchuyen,0) = 0 THEN ls.thanhtien
                                                                                      ELSE ls.thanhtien*tc.ptthu*0.01
                                                                                 END)
                                                                           ELSE ls.thanhtien END
                                                     ) END),0) AS treem,
            COUNT(CASE WHEN dt.bhyt = 4 THEN ls.macls END) as slksk,
            COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS ksk,
            COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) AS slkhac,
            COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS khac
      FROM current.chidinhcls ls, current.thuchi tc,
          current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai,
          current.psdangky dk, current.dmchucai cc
      WHERE ls.soctvp = tc.soct
          AND ls.loaixn = tc.loai
          AND ls.madt = dt.madt
          AND ls.macls = dmls.macls
          AND ls.xoa = 0
          AND dmls.maloai = loai.maloai
          AND dmls.maloai = :maloai " + where + @"
          AND ls.mabn = dk.mabn AND ls.makb = dk.makb
          AND (CASE WHEN COALESCE(dk.macc,'') = '' THEN 'CA' ELSE dk.macc END) = cc.macc AND cc.moi = 1
          AND tc.xoa = 0 
          AND tc.ngayct::date >= :ngaybd
          AND tc.ngayct::date <= :ngaykt
          AND tc.thangkt = :thangkt
          AND tc.namkt = :namkt
      GROUP BY dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia, ls.chenhlech
) chitiet
  ORDER BY kho ";
            }
            
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maloai;
            // The date range and period rules are the same as in RptNgoaiTruTongHop.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            // A row is kept when at least one of the five amount columns is non-zero. sltong and
            // tong are not tested.
            dt.DefaultView.RowFilter = "thuphi <> 0 OR bhyt <> 0 OR treem <> 0 OR ksk <> 0 OR khac <> 0";
            dtTemp = dt.DefaultView.ToTable();
            dtTemp.TableName = "rpttonghop";
            ds.Tables.Add(dtTemp);
            // The returned DataSet holds only the filtered copy. The class-level dt keeps every
            // fetched row until the next call replaces it.
            return ds;
        }

    }
}
