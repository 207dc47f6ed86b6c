/*
 * Builds two per-patient detail reports of paid charge lines in chidinhcls matched to receipts in
 * thuchi, each returned as a DataSet holding one table named rptthuchenhlechtheobn. Both methods
 * pick join fragments from noitru, splice them into fixed SQL, bind the period and macls as
 * parameters, and fill the table through the class's shared ds, da, dt and cmd fields over conn.
 * Those fields are reassigned on every call, so they hold the latest call's objects. The methods
 * differ in how price and total are computed and in which receipt rows pass.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Lists the receipted lines for one macls within a date range and accounting month and
        /// year, pricing insured patients by the chenhlech column.
        /// </summary>
        public DataSet RptChiTietThuDichVuTheoBN(Int32 noitru, DateTime ngaybd, DateTime ngaykt, String thangkt, String namkt, String macls)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            // The dieukien1 fragment filters by noitru, dieukien2 joins receipts to lines, and
            // dieukien3 joins lines to registrations.
            String dieukien1 = "";
            String dieukien2 = "";
            String dieukien3 = "";
            // Outpatient fees link on makb, inpatient fees link tc.makb to cd.maba; the mixed case
            // links each line to its registration by the key that matches its own noitru.
            if(noitru == 0)
            {
                dieukien1 = @" AND cd.noitru = 0 ";
                dieukien2 = @" AND cd.mabn = tc.mabn AND cd.makb = tc.makb ";
                dieukien3 = @" AND dk.mabn = cd.mabn AND dk.makb = cd.makb ";
            }
            else if(noitru == 1)
            {
                dieukien1 = @" AND cd.noitru = 1 ";
                dieukien2 = @" AND cd.mabn = tc.mabn AND cd.maba = tc.makb ";
                dieukien3 = @" AND dk.mabn = cd.mabn AND dk.maba = cd.maba ";
            }
            else
            {
                // Any noitru other than 0 or 1 takes this branch, so both kinds are included and
                // no noitru filter is added.
                dieukien1 = @"";
                dieukien2 = @" AND cd.mabn = tc.mabn ";
                dieukien3 = @" AND dk.mabn = cd.mabn AND ((cd.noitru = 0 AND dk.makb = cd.makb) OR (cd.noitru = 1 AND dk.maba = cd.maba)) ";
            }
            
            // DISTINCT collapses rows that match in every selected column. For dt.bhyt 1 or 2 the
            // unit price is chenhlech, otherwise dongia. For example, soluong 3 and chenhlech
            // 15000 give tongtien 45000.
            String sql = @" SELECT DISTINCT tc.makb, (bn.holot ||' '|| bn.ten) AS hoten, (dk.tuoi ||' '|| (CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END)) AS tuoi
         , CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh
         , dk.mathe, bn.diachi, cd.soluong, tc.soct, CASE WHEN (dt.bhyt = 1 OR dt.bhyt = 2 ) THEN cd.chenhlech ELSE cd.dongia END AS dongia
         , cd.soluong * (CASE WHEN (dt.bhyt = 1 OR dt.bhyt = 2 ) THEN cd.chenhlech ELSE cd.dongia END) AS tongtien
         , cd.madv, dv.tendv, dk.madt, dt.tendt
  FROM current.thuchi tc
  INNER JOIN current.chidinhcls cd ON cd.xoa = 0 AND cd.soctvp = tc.soct AND cd.dathu = 1 AND cd.noitru = tc.noitru AND cd.loaixn = tc.loai " + dieukien2 + @"
  INNER JOIN current.psdangky dk ON dk.xoa = 0 " + dieukien3 + @"
  INNER JOIN current.dmbenhnhan bn ON bn.mabn = dk.mabn
  INNER JOIN current.dmdoituong dt ON dt.madt = dk.madt
  INNER JOIN current.dmdonvi dv ON dv.madv = cd.madv AND dv.loaidv = 1
  WHERE tc.xoa = 0
    AND tc.thangkt = :thangkt
    AND tc.namkt = :namkt
    AND tc.ngayct::date >= :ngaybd
    AND tc.ngayct::date <= :ngaykt
    AND cd.dichvu = 1
    AND cd.macls = :macls
    AND tc.loai IN ('pt','ttu') " + dieukien1;

            // The ":name" placeholders are bound by name, so the order of the Add calls does not
            // matter. Date-typed parameters compare against ngayct::date, which makes both ends of
            // the range inclusive whatever the time of day.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlDbType.Varchar)).Value = macls;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;

            try
            {
                // If the query fails, nothing is added to ds and the NpgsqlException reaches the
                // caller.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // Both methods use this table name.
            dt.TableName = "rptthuchenhlechtheobn";
            ds.Tables.Add(dt);

            return ds;
        }

        /// <summary>
        /// Same shape as RptChiTietThuDichVuTheoBN, but this method drops the cd.dichvu filter,
        /// prices insured lines by giabh, and sorts by tc.makb.
        /// </summary>
        public DataSet RptChiTietCLSTheoBN(Int32 noitru, DateTime ngaybd, DateTime ngaykt, String thangkt, String namkt, String macls)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            String dieukien1 = "";
            String dieukien2 = "";
            String dieukien3 = "";
            if(noitru == 0)
            {
                dieukien1 = @" AND cd.noitru = 0 ";
                // Outpatient lines may also match the receipt through maba.
                dieukien2 = @" AND cd.mabn = tc.mabn AND (cd.makb = tc.makb or cd.maba = tc.makb) ";
                dieukien3 = @" AND dk.mabn = cd.mabn AND dk.makb = cd.makb ";
            }
            else if(noitru == 1)
            {
                dieukien1 = @" AND cd.noitru = 1 ";
                dieukien2 = @" AND cd.mabn = tc.mabn AND cd.maba = tc.makb ";
                dieukien3 = @" AND dk.mabn = cd.mabn AND dk.maba = cd.maba ";
            }
            else
            {
                dieukien1 = @"";
                dieukien2 = @" AND cd.mabn = tc.mabn ";
                dieukien3 = @" AND dk.mabn = cd.mabn AND ((cd.noitru = 0 AND dk.makb = cd.makb) OR (cd.noitru = 1 AND dk.maba = cd.maba)) ";
            }
            
            // The multiplication binds before the plus, so chenhlech is added once per line and
            // thanhtienmg is subtracted once. For example, with insured dt, cd.bhyt 1, ptthu 20,
            // giabh 100000, soluong 2, chenhlech 5000 and thanhtienmg null, the total is
            // 2*(20*0.01*100000) + 5000 - 0 = 45000. Null chenhlech and thanhtienmg count as 0.
            // The join also drops negative ptthu, and for madt '01' or '03' insured lines with no
            // chenhlech it requires ptthu above 0.
            String sql = @" SELECT DISTINCT tc.makb, (bn.holot ||' '|| bn.ten) AS hoten, (dk.tuoi ||' '|| (CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END)) AS tuoi
         , CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh
         , dk.mathe, bn.diachi, cd.soluong, tc.soct, CASE WHEN (dt.bhyt = 1 OR dt.bhyt = 2 ) THEN cd.giabh ELSE cd.dongia END AS dongia
         , cd.soluong * (CASE WHEN (dt.bhyt = 1 OR dt.bhyt = 2) THEN (CASE WHEN cd.bhyt = 1 THEN tc.ptthu*0.01*cd.giabh ELSE cd.giabh END)
                              ELSE cd.dongia END) +
           CASE WHEN dt.bhyt <> 1 AND dt.bhyt<>2 THEN 0 ELSE COALESCE(cd.chenhlech,0) END - COALESCE(cd.thanhtienmg,0)
                                                                                                   AS tongtien
         , cd.madv, dv.tendv, dk.madt, dt.tendt
  FROM current.thuchi tc
  INNER JOIN current.chidinhcls cd ON cd.xoa = 0 AND cd.soctvp = tc.soct AND cd.dathu = 1 AND cd.noitru = tc.noitru
                                   AND cd.loaixn = tc.loai " + dieukien2 + @"
                                  AND (CASE WHEN (tc.madt = '01' OR tc.madt = '03') AND cd.bhyt = 1 AND COALESCE(cd.chenhlech,0) = 0 THEN tc.ptthu > 0 ELSE tc.ptthu >= 0 END)
  INNER JOIN current.psdangky dk ON dk.xoa = 0 " + dieukien3 + @"
  INNER JOIN current.dmbenhnhan bn ON bn.mabn = dk.mabn
  INNER JOIN current.dmdoituong dt ON dt.madt = dk.madt
  INNER JOIN current.dmdonvi dv ON dv.madv = cd.madv AND dv.loaidv = 1
  WHERE tc.xoa = 0
    AND tc.thangkt = :thangkt
    AND tc.namkt = :namkt
    AND tc.ngayct::date >= :ngaybd
    AND tc.ngayct::date <= :ngaykt
    AND cd.macls = :macls
    AND tc.loai IN ('pt','ttu') " + dieukien1
    + " ORDER BY tc.makb";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("macls", NpgsqlDbType.Varchar)).Value = macls;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;

            try
            {
                // If the query fails, nothing is added to ds and the NpgsqlException reaches the
                // caller.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            dt.TableName = "rptthuchenhlechtheobn";
            ds.Tables.Add(dt);

            return ds;
        }
    }
}
