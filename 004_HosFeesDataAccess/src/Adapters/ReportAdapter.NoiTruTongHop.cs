/*
 * Produces three billing reports as DataSets by running fixed PostgreSQL queries through Npgsql.
 * The inpatient and combined summaries pick one of two query texts, depending on whether a unit
 * code is given. They bind the date range and accounting period, fill a DataTable, drop all-zero
 * rows through a DataView filter, and return the filtered copy as table rpttonghop. The outpatient
 * detail report runs one query that splits each receipt into cost heads and fills table rptchitiet
 * directly. All three methods work through the class's shared fields (ds, da and cmd, plus dt and
 * dtTemp in the summaries) and the connection field conn, so calls on one instance must not
 * overlap.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using System.Data.SqlClient;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Builds the inpatient summary: drug totals by store group and service totals by service
        /// type, split into five patient-category columns. An empty madv covers all units. A null
        /// madv throws at Equals.
        /// </summary>
        public DataSet RptNoiTruTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv)
        {
            // ds, da, dt, dtTemp and cmd are instance fields replaced on every call. One instance
            // should therefore run one report at a time.
            ds = new DataSet();
            // A fresh adapter on each call means the SelectCommand of an earlier report is never
            // reused. The new command is attached only after it is built below.
            da = new NpgsqlDataAdapter();
            // dt receives the raw query result, including rows the zero filter later removes. It
            // is never added to the returned set itself.
            dt = new DataTable();
            // This empty table is replaced by the output of ToTable before it is used, so only the
            // filtered copy reaches ds.
            dtTemp = new DataTable();

            // Stays empty only until one of the two branches below assigns the full query text. No
            // other path leads to the command.
            String strSql = "";
            // The two query texts differ only in the hd.madv and ls.madv filters.
            if (madv.Equals(""))
            {
                // Drug rows take stt 1 and service rows stt 5, so ORDER BY stt, kho lists every
                // drug group before any service group. The fixed 'th' and 'kh' values and the zero
                // count columns give this half the same column shape as the service half of the
                // UNION ALL.
                strSql = @" SELECT 1 as stt, 'th' as maloai, loaikho.diengiai as tenloai, 'kh' as kho,
                                 0 AS slthuphi,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN hd.thanhtien END),0) AS thuphi,
                                 0 AS slbhyt,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS bhyt,
                                 0 AS sltreem,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS treem,
                                 0 AS slksk,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN hd.thanhtien END),0) AS ksk,
                                 0 AS slkhac,
                                 COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN hd.thanhtien END),0) AS khac
                             FROM current.pshdxn hd, current.thuchi tc, current.dmthuoc hh, 
                             current.dmdoituong dt, current.dmloaikhoql loaikho, current.dmkho kho
                             WHERE hd.soctvp = tc.soct
                                 AND hd.makh = tc.makb
                                 AND hd.mahh = hh.mahh
                                 AND hh.kho = loaikho.kho
                                 AND hd.mahh = kho.mahh
                                 AND hd.khochan = kho.makho
                                 AND CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END
                                 AND hd.noitru = 1
                                 AND hd.xoa = 0
                                 AND tc.noitru = 1
                                 AND tc.xoa = 0
                                 AND tc.loai IN ('pt','ttu')
                                 AND tc.ngayct::date >= :ngaybd
                                 AND tc.ngayct::date <= :ngaykt
                                 AND tc.thangkt = :thangkt
                                 AND tc.namkt = :namkt
                             GROUP BY hh.kho, tenloai
                        UNION ALL
                        SELECT 5 as stt, dmls.maloai, loai.tenloai, loai.kho,
                                       COUNT(CASE WHEN dt.bhyt = 0  THEN ls.macls END) as slthuphi,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien  END),0) as thuphi,
                                       COUNT(CASE WHEN dt.bhyt = 1 THEN ls.macls END) as slbhyt,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 1  THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as bhyt,
                                       COUNT(CASE WHEN dt.bhyt = 2 THEN ls.macls END) as sltreem,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as treem,
                                       COUNT(CASE WHEN dt.bhyt = 4  THEN ls.macls END) as slksk,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk,
                                       COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) as slkhac,
                                       COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien END),0) as khac
                              FROM current.chidinhcls ls, current.thuchi tc, 
                                  current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai
                              WHERE ls.soctvp = tc.soct
                                  AND ls.loaixn = tc.loai
                                  AND ls.maba = tc.makb
                                  AND ls.madt = dt.madt
                                  AND ls.macls = dmls.macls
                                  AND ls.xoa = 0
                                  AND ls.noitru = 1
                                  AND dmls.maloai = loai.maloai
                                  AND tc.noitru = 1
                                  AND tc.xoa = 0
                                  AND tc.loai IN ('pt','ttu')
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
                // Per-unit variant with the same two halves, where hd.madv and ls.madv must each
                // equal the bound unit code. Rows whose unit column is null never match, because
                // null = :madv is not true. Worked drug money rule for bhyt and treem: a 200000
                // line from a store with kho.bhyt = 1 on a receipt with ptthu 80 adds
                // 200000*80*0.01 = 160000, and from any other store it adds the full 200000. Rows
                // whose dt.bhyt is 3 land in none of the five columns, since khac excludes 0
                // through 4.
                strSql = @" SELECT 1 as stt, 'th' as maloai, loaikho.diengiai as tenloai, 'kh' as kho,
                                 0 AS slthuphi,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN hd.thanhtien END),0) AS thuphi,
                                 0 AS slbhyt,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS bhyt,
                                 0 AS sltreem,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS treem,
                                 0 AS slksk,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN hd.thanhtien END),0) AS ksk,
                                 0 AS slkhac,
                                 COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN hd.thanhtien END),0) AS khac
                             FROM current.pshdxn hd, current.thuchi tc, current.dmthuoc hh, 
                             current.dmdoituong dt, current.dmloaikhoql loaikho, current.dmkho kho
                             WHERE hd.soctvp = tc.soct
                                 AND hd.makh = tc.makb
                                 AND hd.mahh = hh.mahh
                                 AND hh.kho = loaikho.kho
                                 AND hd.mahh = kho.mahh
                                 AND hd.khochan = kho.makho
                                 AND CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END
                                 AND hd.noitru = 1
                                 AND hd.madv = :madv
                                 AND hd.xoa = 0
                                 AND tc.noitru = 1
                                 AND tc.xoa = 0
                                 AND tc.loai IN ('pt','ttu')
                                 AND tc.ngayct::date >= :ngaybd
                                 AND tc.ngayct::date <= :ngaykt
                                 AND tc.thangkt = :thangkt
                                 AND tc.namkt = :namkt
                             GROUP BY hh.kho, tenloai
                        UNION ALL
                        SELECT 5 as stt, dmls.maloai, loai.tenloai, loai.kho,
                                       COUNT(CASE WHEN dt.bhyt = 0  THEN ls.macls END) as slthuphi,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien  END),0) as thuphi,
                                       COUNT(CASE WHEN dt.bhyt = 1 THEN ls.macls END) as slbhyt,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 1  THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as bhyt,
                                       COUNT(CASE WHEN dt.bhyt = 2 THEN ls.macls END) as sltreem,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as treem,
                                       COUNT(CASE WHEN dt.bhyt = 4  THEN ls.macls END) as slksk,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk,
                                       COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) as slkhac,
                                       COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien END),0) as khac
                              FROM current.chidinhcls ls, current.thuchi tc, 
                                  current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai
                              WHERE ls.soctvp = tc.soct
                                  AND ls.loaixn = tc.loai
                                  AND ls.maba = tc.makb
                                  AND ls.madt = dt.madt
                                  AND ls.macls = dmls.macls
                                  AND ls.xoa = 0
                                  AND ls.noitru = 1
                                  AND ls.madv = :madv
                                  AND dmls.maloai = loai.maloai
                                  AND tc.noitru = 1
                                  AND tc.xoa = 0
                                  AND tc.loai IN ('pt','ttu')
                                  AND tc.ngayct::date >= :ngaybd
                                  AND tc.ngayct::date <= :ngaykt
                                  AND tc.thangkt = :thangkt
                                  AND tc.namkt = :namkt
                                  AND (ls.dongia + ls.giabh ) > 0
                                  AND (dmls.macha = '' OR ls.dongia > 0 )
                              GROUP BY dmls.maloai, loai.tenloai, loai.kho
                         ORDER BY stt, kho ";
            }
            // The command runs on the connection field conn. The adapter opens conn for Fill if it
            // is closed and closes it again afterwards, so this method does not manage the open
            // state.
            cmd = new NpgsqlCommand(strSql, conn);
            // madv is bound in both branches, so one parameter setup serves both query texts.
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = madv;
            // Both range ends are bound as Date and compared with >= and <= against tc.ngayct cast
            // to date. A receipt dated on ngaykt itself is therefore included, and ngaybd equal to
            // ngaykt covers that one day.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            // Each placeholder name appears in both halves of the UNION ALL, and one parameter per
            // name feeds every occurrence.
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            // thangkt and namkt are bound as text and tested for equality with tc.thangkt and
            // tc.namkt, so they must match the stored text exactly. A receipt inside the date
            // range but booked to another accounting month or year is left out.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
          
            // This links the command to the adapter so that Fill below runs it.
            da.SelectCommand = cmd;
            try
            {
                // Fill builds dt's columns from the result shape, so names such as thuphi and bhyt
                // come from the SQL aliases. The RowFilter below depends on those five alias names
                // staying as they are.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is caught here, and it is passed on to the caller, so no
                // DataSet is returned. Other exception types leave the method without passing
                // through this block.
                throw ex;
            }
            
            // Rows where all five money columns are zero are dropped, even if their count columns
            // are non-zero.
            dt.DefaultView.RowFilter = "thuphi <> 0 OR bhyt <> 0 OR treem <> 0 OR ksk <> 0 OR khac <> 0";
            // ToTable copies only the rows visible through the filter, in table order, so the stt,
            // kho ordering from the query carries into the returned table. For example, a service
            // group with slbhyt 3 but all five sums at 0 does not appear in the copy.
            dtTemp = dt.DefaultView.ToTable();
            // The filtered copy is returned under the table name rpttonghop.
            dtTemp.TableName = "rpttonghop";
            // Callers read the report from the returned set by the name rpttonghop or as its first
            // table.
            ds.Tables.Add(dtTemp);

            // The set holds exactly one table. The unfiltered rows stay only in the dt field.
            return ds;
        }

        /// <summary>
        /// Builds the same summary as RptNoiTruTongHop, but for inpatients and outpatients
        /// together, with no noitru or receipt-type filter. Service rows here take stt 2.
        /// </summary>
        public DataSet RptTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv)
        {
            // As in the inpatient summary, these fields are replaced at the start of each call, so
            // an earlier report's results are no longer reachable through them.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();
            dtTemp = new DataTable();

            String strSql = "";
            // An empty madv selects the all-units text. A null madv throws here, before any query
            // runs.
            if (madv.Equals(""))
            {
                // All-units combined query. The drug half pairs issue rows with receipts only
                // where their noitru values agree, rather than fixing noitru to 1, so inpatient
                // and outpatient lines both count. The service half matches service lines to
                // receipts on ls.mabn = tc.mabn and uses stt 2, so service groups still sort after
                // the drug rows. Worked service bhyt with dmls.bhyt = 1: giabh 50000, soluong 2,
                // ptthu 80 and chenhlech 10000 give 50000*2*80*0.01 + 2*10000 = 100000. With
                // dmls.bhyt not 1, the line adds its thanhtien instead.
                strSql = @"  SELECT 1 as stt, 'th' as maloai, loaikho.diengiai as tenloai, 'kh' as kho,
                                 0 AS slthuphi,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN hd.thanhtien END),0) AS thuphi,
                                 0 AS slbhyt,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS bhyt,
                                 0 AS sltreem,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS treem,
                                 0 AS slksk,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN hd.thanhtien END),0) AS ksk,
                                 0 AS slkhac,
                                 COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN hd.thanhtien END),0) AS khac
                             FROM current.pshdxn hd, current.thuchi tc, current.dmthuoc hh, 
                             current.dmdoituong dt, current.dmloaikhoql loaikho, current.dmkho kho
                             WHERE hd.soctvp = tc.soct
                                 AND hd.makh = tc.makb
                                 AND tc.noitru = hd.noitru
                                 AND hd.mahh = hh.mahh
                                 AND hh.kho = loaikho.kho
                                 AND hd.mahh = kho.mahh
                                 AND hd.khochan = kho.makho
                                 AND CASE WHEN hd.loaixn = 'xbl' THEN COALESCE(hd.madt,'06') = dt.madt ELSE hd.madt = dt.madt END
                                 AND hd.xoa = 0
                                 AND tc.xoa = 0
                                 AND tc.ngayct::date >= :ngaybd
                                 AND tc.ngayct::date <= :ngaykt
                                 AND tc.thangkt = :thangkt
                                 AND tc.namkt = :namkt
                             GROUP BY hh.kho, tenloai
                        UNION ALL
                        SELECT 2 as stt, dmls.maloai, loai.tenloai, loai.kho,
                                       COUNT(CASE WHEN dt.bhyt = 0  THEN ls.macls END) as slthuphi,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien  END),0) as thuphi,
                                       COUNT(CASE WHEN dt.bhyt = 1 THEN ls.macls END) as slbhyt,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 1  THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as bhyt,
                                       COUNT(CASE WHEN dt.bhyt = 2 THEN ls.macls END) as sltreem,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as treem,
                                       COUNT(CASE WHEN dt.bhyt = 4  THEN ls.macls END) as slksk,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk,
                                       COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) as slkhac,
                                       COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien END),0) as khac
                              FROM current.chidinhcls ls, current.thuchi tc, 
                                  current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai
                              WHERE ls.soctvp = tc.soct
                                  AND ls.loaixn = tc.loai
                                  AND ls.mabn = tc.mabn
                                  AND ls.madt = dt.madt
                                  AND ls.macls = dmls.macls
                                  AND ls.xoa = 0
                                  AND dmls.maloai = loai.maloai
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
                // Per-unit combined query. Besides the hd.madv and ls.madv filters, the service
                // half matches a line to a receipt when either ls.makb or ls.maba equals tc.makb,
                // whereas the all-units text matches on ls.mabn. The two branches can therefore
                // pair service lines with receipts differently. Each count column counts service
                // lines, not quantities: three lines with soluong 2 give a count of 3.
                strSql = @"  SELECT 1 as stt, 'th' as maloai, loaikho.diengiai as tenloai, 'kh' as kho,
                                 0 AS slthuphi,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN hd.thanhtien END),0) AS thuphi,
                                 0 AS slbhyt,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS bhyt,
                                 0 AS sltreem,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN CASE WHEN kho.bhyt = 1 THEN hd.thanhtien*tc.ptthu*0.01 ELSE hd.thanhtien END 
                                                  END),0) AS treem,
                                 0 AS slksk,
                                 COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN hd.thanhtien END),0) AS ksk,
                                 0 AS slkhac,
                                 COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN hd.thanhtien END),0) AS khac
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
                                 AND hd.madv = :madv
                                 AND tc.noitru = hd.noitru
                                 AND tc.xoa = 0
                                 AND tc.ngayct::date >= :ngaybd
                                 AND tc.ngayct::date <= :ngaykt
                                 AND tc.thangkt = :thangkt
                                 AND tc.namkt = :namkt
                             GROUP BY hh.kho, tenloai
                        UNION ALL
                        SELECT 2 as stt, dmls.maloai, loai.tenloai, loai.kho,
                                       COUNT(CASE WHEN dt.bhyt = 0  THEN ls.macls END) as slthuphi,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien  END),0) as thuphi,
                                       COUNT(CASE WHEN dt.bhyt = 1 THEN ls.macls END) as slbhyt,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 1  THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as bhyt,
                                       COUNT(CASE WHEN dt.bhyt = 2 THEN ls.macls END) as sltreem,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN (ls.giabh*ls.soluong*tc.ptthu*0.01 + ls.soluong*ls.chenhlech)*(CASE WHEN dmls.bhyt = 1 THEN 1 ELSE 0 END) + (CASE WHEN dmls.bhyt = 1 THEN 0 ELSE 1 END)*ls.thanhtien END),0) as treem,
                                       COUNT(CASE WHEN dt.bhyt = 4  THEN ls.macls END) as slksk,
                                       COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk,
                                       COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.macls END) as slkhac,
                                       COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien END),0) as khac
                              FROM current.chidinhcls ls, current.thuchi tc, 
                                  current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai
                              WHERE ls.soctvp = tc.soct
                                  AND ls.loaixn = tc.loai
                                  AND (ls.makb = tc.makb OR ls.maba = tc.makb)
                                  AND ls.madt = dt.madt
                                  AND ls.macls = dmls.macls
                                  AND ls.xoa = 0
                                  AND ls.madv = :madv
                                  AND dmls.maloai = loai.maloai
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
            // Binding follows the inpatient summary: madv is added whichever text was chosen, and
            // each placeholder in the text needs a parameter of the same name for the command to
            // run.
            cmd = new NpgsqlCommand(strSql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = madv;
            // The cast receipt date is bounded inclusively on both ends. A range with ngaybd after
            // ngaykt matches no receipt and yields an empty table.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            // The accounting month and year are passed as text and must equal tc.thangkt and
            // tc.namkt exactly for a receipt to count.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
          

            da.SelectCommand = cmd;
            try
            {
                // dt gets one row for each drug store group and each service group that had
                // matching lines. A group with no lines at all yields no row, not a row of zeros.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // As in the inpatient summary, a database error from Fill reaches the caller and
                // nothing is returned.
                throw ex;
            }

            // The same zero-row filter as the inpatient summary is applied here.
            dt.DefaultView.RowFilter = "thuphi <> 0 OR bhyt <> 0 OR treem <> 0 OR ksk <> 0 OR khac <> 0";
            // COALESCE makes every money column a number, so a category with no lines shows 0. The
            // filter keeps a row when at least one of the five is non-zero, so a negative total
            // also keeps it.
            dtTemp = dt.DefaultView.ToTable();
            // This uses the same table name as the inpatient summary, so callers can read either
            // result the same way.
            dtTemp.TableName = "rpttonghop";
            ds.Tables.Add(dtTemp);

            // The returned set holds only the filtered copy.
            return ds;
        }

        /// <summary>
        /// Lists outpatient receipts one per row, splitting each total into tests, imaging,
        /// procedures, consultation fee, drugs, supplies and a remainder. The second half of the
        /// union adds direct sales that have no registration.
        /// </summary>
        public DataSet RptNgoaiTruChiTiet(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            // Only ds and da are reset here, because the result goes straight into ds. dt and
            // dtTemp keep whatever an earlier summary call left in them.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            // DISTINCT collapses duplicate rows produced when one receipt joins more than one
            // registration through the makb/maba OR condition.
            String strSql = @" SELECT DISTINCT dk.makb AS makb, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi,
                             tchi.tienck,
                             tchi.soct, tchi.ngayct, tchi.sobl, 
                             tchi.xn, tchi.ha, tchi.tt, 
                             (CASE WHEN tchi.khac <= 0 THEN null ELSE tchi.khac END) AS khac, 
                             tchi.thuoc, tchi.vtyt,
                             tchi.tongtien, tchi.thucthu, tchi.loai, tchi.tendt AS tendt
                         FROM current.psdangky dk
                         RIGHT JOIN current.dmbenhnhan bn ON dk.mabn = bn.mabn
                         RIGHT JOIN 
                             (SELECT tc.mabn, tc.makb, tc.soct, tc.ngayct, tc.sobl, tc.loai, dt.bhyt, dt.tendt,
                                        tc.tongtien, tc.ptthu, tc.thucthu, 
                                        tienls.tienck, 
                                        tienls.xn, tienls.ha, tienls.tt, 
                                        tienthuoc.thuoc, tienthuoc.vtyt,
                                        (tc.tongtien - COALESCE(tienthuoc.thuoc,0) - COALESCE(tienthuoc.vtyt,0) - COALESCE(tienls.xn,0) - COALESCE(tienls.ha,0) - COALESCE(tienls.tt,0) - COALESCE(tienls.tienck,0)) AS khac 
                                     FROM current.thuchi tc 
                                     LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt
                                     LEFT JOIN 
                                         (SELECT ls.mabn, ls.makb, tc.soct, tc.loai,
                                                SUM(CASE WHEN dmls.kho = 'XN' THEN ls.thanhtien END) AS xn,
                                                SUM(CASE WHEN dmls.kho = 'HA' THEN ls.thanhtien END) AS ha,
                                                SUM(CASE WHEN (dmls.kho = 'KB' and ls.thanhtien>0) THEN ls.thanhtien ELSE null END) AS tienck,
                                                SUM(CASE WHEN dmls.kho IN ('TT','PT') THEN ls.thanhtien END) AS tt
                                            FROM current.chidinhcls ls
                                            LEFT JOIN current.dmcls dmls ON (ls.macls = dmls.macls
                                                                            AND ls.xoa = 0
                                                                            AND ls.noitru = 0
                                                                            AND ls.ngaykcb::date >= :ngaybd
                                                                            AND ls.ngaykcb::date <= :ngaykt
                                                                            AND ls.thangkt = :thangkt
                                                                            AND ls.namkt = :namkt)
                                            LEFT JOIN current.thuchi tc ON (ls.soctvp = tc.soct AND ls.loaixn = tc.loai AND ls.makb = tc.makb AND ls.mabn = tc.mabn )
                                            WHERE tc.xoa = 0
                                                AND tc.noitru = 0
                                                AND tc.ngayct::date >= :ngaybd
                                                AND tc.ngayct::date <= :ngaykt
                                                AND tc.thangkt = :thangkt
                                                AND tc.namkt = :namkt
                                            GROUP BY ls.makb, tc.soct, tc.loai, ls.mabn) AS tienls
                                        ON (tc.makb = tienls.makb AND tc.soct = tienls.soct AND tc.loai = tienls.loai AND tc.mabn = tienls.mabn) 
                                     LEFT JOIN 
                                         (SELECT hd.mabn, hd.makh, tc.soct, tc.loai,
                                                SUM(CASE WHEN hh.kho <> '03' THEN hd.thanhtien END) AS thuoc,
                                                SUM(CASE WHEN hh.kho = '03' THEN hd.thanhtien END) AS vtyt 
                                            FROM current.pshdxn hd
                                            LEFT JOIN current.dmthuoc hh ON (hd.mahh = hh.mahh
                                                                            AND hd.xoa = 0
                                                                            AND hd.noitru = 0
                                                                            AND hd.ngayhd >= :ngaybd
                                                                            AND hd.ngayhd <= :ngaykt
                                                                            AND hd.thangkt = :thangkt
                                                                            AND hd.namkt = :namkt)
                                            LEFT JOIN current.thuchi tc ON (hd.soctvp = tc.soct AND hd.makh = tc.makb AND hd.mabn = tc.mabn)
                                            WHERE tc.xoa = 0
                                                AND tc.noitru = 0
                                                AND tc.ngayct::date >= :ngaybd
                                                AND tc.ngayct::date <= :ngaykt
                                                AND tc.thangkt = :thangkt
                                                AND tc.namkt = :namkt
                                            GROUP BY hd.makh, tc.soct, tc.loai, hd.mabn) AS tienthuoc
                                        ON (tc.makb = tienthuoc.makh AND tc.soct = tienthuoc.soct AND tc.loai = tienthuoc.loai AND tc.mabn = tienthuoc.mabn) 
                                     WHERE tc.xoa = 0
                                         AND tc.noitru = 0
                                         AND tc.ngayct::date >= :ngaybd
                                         AND tc.ngayct::date <= :ngaykt
                                         AND tc.thangkt = :thangkt
                                         AND tc.namkt = :namkt
                                     GROUP BY tc.makb, tc.soct, tc.ngayct, tc.sobl, tc.loai, dt.bhyt, dt.tendt,
                                         tc.tongtien, tc.ptthu, tc.thucthu, 
                                         tienls.tienck, 
                                         tienls.xn, tienls.ha, tienls.tt, 
                                         tienthuoc.thuoc, tienthuoc.vtyt, tc.mabn
                                ) AS tchi 
                             ON (dk.makb = tchi.makb OR dk.maba = tchi.makb) AND dk.mabn = tchi.mabn
                         WHERE dk.xoa = 0 
                             AND COALESCE(dk.tiepnhan,'') = ''
                  UNION ALL 
                         SELECT DISTINCT tc1.makb AS makb, (ct.tenkhbl) AS hoten, ct.diachibl,
                             null::NUMERIC AS tienck,
                             tc1.soct, tc1.ngayct, tc1.sobl, 
                             null::NUMERIC AS xn, null::NUMERIC AS ha, null::NUMERIC AS tt, 
                             null::NUMERIC AS khac, 
                             tc1.thucthu AS thuoc, null::NUMERIC AS vtyt,
                             tc1.thucthu as tongtien, tc1.thucthu, tc1.loai, dt.tendt AS tendt 
                         FROM current.thuchi tc1 
                         LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)
                         LEFT JOIN current.dmdoituong dt ON tc1.madt = dt.madt
                         WHERE tc1.xoa = 0
                                 AND tc1.noitru = 0
                                 AND tc1.ngayct::date >= :ngaybd
                                 AND tc1.ngayct::date <= :ngaykt
                                 AND tc1.thangkt = :thangkt
                                 AND tc1.namkt = :namkt
                                 AND ct.ngayhd::date >= :ngaybd
                                 AND ct.ngayhd::date <= :ngaykt
                                 AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh)
                  ORDER BY tendt, makb ";
                           // The first half of the union starts from receipts (tchi, one row per
                           // outpatient receipt after its GROUP BY) and attaches patients and
                           // registrations through RIGHT JOINs. The WHERE on dk.xoa then keeps
                           // only receipts that found a registration, because a null dk.xoa fails
                           // = 0. It also keeps only registrations whose tiepnhan is null or
                           // empty. khac is tongtien minus drugs, supplies, tests, imaging,
                           // procedures and consultation, each null taken as 0. Worked: tongtien
                           // 500000, thuoc 200000, xn 100000 and tienck 50000 give khac 150000. A
                           // remainder of zero or less is shown as null.
                           cmd = new NpgsqlCommand(strSql, conn);
                           // The same date range and accounting period are bound for every
                           // subquery that refers to them.
                           cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
                           // Inside tienls, the ls filters sit in the ON clause of the LEFT JOIN
                           // to dmcls. A service line outside the period, or with xoa or noitru
                           // not 0, still joins its receipt but gets a null dmls.kho, so it adds
                           // to none of xn, ha, tt or tienck. tienck takes only positive KB
                           // amounts, and tt sums both TT and PT lines.
                           cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
                           // tienthuoc works the same way for drug issue lines, with the filters
                           // in the ON clause to dmthuoc. Lines with hh.kho '03' go to vtyt and
                           // lines with any other kho go to thuoc. A line whose hh join failed has
                           // a null kho, fails both tests and counts in neither column, so its
                           // amount stays inside khac.
                           cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                           // Both subqueries are grouped per receipt and patient and joined back
                           // on makb, soct, loai and mabn. A receipt with no service or drug lines
                           // gets nulls from them, which the COALESCE in khac treats as 0.
                           cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

                           // The second half lists direct-sale receipts by joining chungtu where
                           // makh equals both the receipt's mabn and its makb. Its WHERE
                           // conditions on ct, the repeated key match and the ngayhd range, drop
                           // receipts that have no matching chungtu row. The whole thucthu is
                           // reported as both thuoc and tongtien. The other cost heads are typed
                           // nulls so the column types line up with the first half.
                           da.SelectCommand = cmd;
                           // DISTINCT in the second half collapses the copies of a receipt
                           // produced when more than one chungtu row matches it. ORDER BY tendt,
                           // makb then sorts the whole union by category name and then by code.
                           try
                           {
                               // The result is filled straight into the set as a table named
                               // rptchitiet, without the zero-row filter used by the summaries.
                               da.Fill(ds, "rptchitiet");
                           }
                           catch (NpgsqlException ex)
                           {
                               // A database error is passed on to the caller, and no set is
                               // returned.
                               throw ex;
                           }
                           // The set holds the single rptchitiet table. Because ds is new on each
                           // call, that name never clashes with a table from an earlier report.
                           return ds;
        }
    }
}
