/*
 * Reads inpatient billing data from PostgreSQL through Npgsql and returns it as DataTables.
 * GetBenhNhan lists the patient records to work on for a settlement month, and KetToan and
 * KetToanChenhLechGiaThuoc total one record's drug and supply lines and its CLS lines into fee,
 * insurance and return columns per store or department. ChiTietKetToan gives a coarser breakdown
 * of one record, split by the object's and the item's bhyt flags. Every method builds its SQL as
 * text, binds values as named parameters and fills a table through a data adapter. All methods
 * share one connection and the instance fields cmd, da and dt, so concurrent calls on one instance
 * overwrite each other's command and result table.
 */
using System;
using LibraryApp;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public class BNNoiTru
    {
        /// <summary>
        /// Holds whatever ClsConnection.conn refers to when the instance is created, and every
        /// query runs on it. DbDataAdapter.Fill opens a closed connection and returns it to its
        /// earlier state afterwards, so callers need not open it.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        /// <summary>
        /// Each method assigns a new table here before filling it, so a table returned by an
        /// earlier call keeps its rows.
        /// </summary>
        private DataTable dt;
        private DataTable dtTemp;

        public DataTable GetBenhNhan(DateTime ngaylv, string thangkt, string namkt, bool bBenhNhanThangTruoc)
        {
            dt = new DataTable();
            // This is the start of the seven-day window ending at ngaylv, used for patients
            // discharged in the previous month.
            DateTime dtNgay = ngaylv.AddDays(-7);
            // thangkt and namkt must be numeric strings for Convert.ToInt16, and the month must be
            // 1 to 12, or an exception is thrown here, before the try block.
            DateTime dtNgayKT = new DateTime(Convert.ToInt16(namkt), Convert.ToInt16(thangkt), 1);
            // AddMonths rolls the year back when needed, so month "01" of year N gives previous
            // month 12 of year N-1.
            DateTime dtNgayKTTruoc = dtNgayKT.AddMonths(-1);
            // The months are compared as varchar in SQL, so padding turns 3 into "03". thangkt is
            // bound as passed, with no padding.
            string thangtr = Convert.ToString(dtNgayKTTruoc.Month).PadLeft(2, '0');
            string namtr = Convert.ToString(dtNgayKTTruoc.Year);
            string str = "";
            // When set, patients discharged at any time in the previous month are included, and
            // not only those discharged within the seven-day window.
            if (bBenhNhanThangTruoc)
            {
                // This reuses the :thangtr and :namtr parameters that are bound below for the
                // window clause, so the fragment needs no extra bindings.
                str = " OR (nt.thangrv = :thangtr AND nt.namrv = :namtr) ";
            }

            try
            {
                string sql = "";
                sql += " SELECT DISTINCT   bn.mabn, nt.maba, nt.soluu, nt.ravien, ";
                // Patients with no discharge date get today's date as ngayrv.
                sql += "                   nt.ngayvv, (CASE WHEN nt.ngayrv is null THEN current_date ELSE nt.ngayrv END) as ngayrv, ";
                sql += "                   dk.makb, nt.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, ";
                sql += "                   CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, bn.diachi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
                // COALESCE turns a missing congno row from the LEFT JOIN into a tamung of 0, so
                // patients without debt rows still appear.
                sql += "                   dk.tuoi, dk.dvttuoi, COALESCE(cn.tamung,0) AS tamung, dk.luongtt, dk.tienthu, ";
                // An empty card code falls back to bn.giayks. Only the empty string is tested, so
                // a null mathe stays null.
                sql += "                   nt.mabvdk, (CASE WHEN nt.mathe = '' THEN bn.giayks ELSE nt.mathe END) AS mathe, nt.macc, nt.themoi, ";
                // The route text is blank when both codes are empty. Otherwise a tuyen of 0 gives
                // 'Cùng tuyến' and any other value gives 'Trái tuyến'.
                sql += "                   (CASE WHEN nt.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE nt.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                sql += "                   nt.madv, nt.maphong, bn.maqg,COALESCE(nt.henrv,0) as henrv, coalesce(nt.cbsv,0) as cbsv, ";
                sql += "                   nt.ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc, bn.noict, bn.diachinoict ";
                sql += " FROM      current.dmbenhnhan bn, ";
                sql += "           current.psdangky dk, ";
                sql += "           current.dmdoituong dt, ";
                sql += "           current.bnnoitru nt ";
                sql += " LEFT JOIN current.congno cn ON (nt.maba = cn.maba and cn.mabn = nt.mabn) ";
                sql += " WHERE     nt.mabn = bn.mabn ";
                sql += "    AND    nt.mabn = dk.mabn ";
                sql += "    AND    nt.maba = dk.maba ";
                sql += "    AND    nt.namvien = 1 ";
                // Rows with ravien = 0 are always kept. Other rows are kept only if discharged in
                // the settlement month, or in the previous month within [dtngay, ngaylv], or, with
                // the flag, anywhere in the previous month.
                sql += "    AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND ((nt.thangrv = :thangkt AND nt.namrv = :namkt) ";
                sql += "                                               OR (nt.ngayrv::date >= :dtngay AND nt.ngayrv::date <= :ngaylv AND nt.thangrv = :thangtr AND nt.namrv = :namtr)";
                sql += "                                               " + str;
                sql += "                                              ))) ";
                sql += "    AND    dt.bhyt in (0,1,2) ";
                sql += "    AND    nt.madt = dt.madt ";
                // Both null and empty tiepnhan pass this test.
                sql += "    AND    COALESCE(dk.tiepnhan,'')='' ";
                sql += "    AND    dk.xoa = 0 ";
                sql += " ORDER BY  bn.ten ";
                cmd = new NpgsqlCommand(sql, conn);
                // Parameters are bound by name, so their order here does not need to match the
                // order of the placeholders.
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv.AddHours(11);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("dtngay", NpgsqlDbType.Date)).Value = dtNgay;
                cmd.Parameters.Add(new NpgsqlParameter("thangtr", NpgsqlDbType.Varchar)).Value = thangtr;
                cmd.Parameters.Add(new NpgsqlParameter("namtr", NpgsqlDbType.Varchar)).Value = namtr;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);

            }
            catch (NpgsqlException e)
            {
                throw e;
            }
            return dt;
        }


        public DataTable KetToan(string mabn, string maba, string tuyen, DateTime ngaylv)
        {
            dtTemp = new DataTable();
            dt = new DataTable();
            string dtbh = "";
            try
            {
                // This list of object insurance codes is pasted into the SQL text as literals and
                // is not a bound parameter.
                dtbh = "0,1,2";
                string sql = "";
                // The first branch sums drug and supply lines per hh.kho. ktcao is fixed at 0 so
                // that its columns line up with the CLS branch after UNION ALL.
                sql += " SELECT hh.kho, loaikho.diengiai as tendv, 0 as ktcao,";
                // For issued ('xbb') lines, the whole amount counts as fee when the object or the
                // line is uninsured. For an insured line with giabhyt > 0, only the part above the
                // insured amount counts. For example, thanhtien 100 and thanhtienbhyt 80 give
                // psthuphi 20 and psbhyt 80.
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 0) THEN hd.thanhtien";
                sql += "                          WHEN hd.loaixn = 'xbb' AND dt.bhyt in (1,2) AND hd.bhyt in (1,2) AND hd.giabhyt > 0 THEN hd.thanhtien - hd.thanhtienbhyt";
                sql += "                          END)";
                sql += "                 ,0) as psthuphi,";
                // Return lines ('nkt', 'ttt') mirror the issue logic, but the insured case here
                // requires hd.bhyt = 1, while the issue case accepts 1 or 2.
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND (dt.bhyt = 0 OR hd.bhyt = 0) THEN hd.thanhtien";
                sql += "                          WHEN hd.loaixn in ('nkt','ttt') AND dt.bhyt in (1,2) AND hd.bhyt = 1 AND hd.giabhyt > 0 THEN hd.thanhtien - hd.thanhtienbhyt";
                sql += "                          END)";
                sql += "                 ,0) as trathuphi,";
                // When an insured line has giabhyt = 0, its whole thanhtien counts toward
                // insurance.
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 AND hd.giabhyt = 0 THEN hd.thanhtien";
                sql += "                          WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 AND hd.giabhyt > 0 THEN hd.thanhtienbhyt";
                sql += "                          END)";
                sql += "                 ,0) as psbhyt,";
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND dt.bhyt IN (1,2) AND hd.bhyt = 1 AND hd.giabhyt = 0 THEN hd.thanhtien";
                sql += "                          WHEN hd.loaixn in ('nkt','ttt') AND dt.bhyt IN (1,2) AND hd.bhyt = 1 AND hd.giabhyt > 0 THEN hd.thanhtienbhyt";
                sql += "                          END)";
                sql += "                 ,0) as trabhyt,";
                // This net amount is the 'xbb' lines for uninsured objects or insured lines, minus
                // returned insured lines. Returned lines with hd.bhyt = 0 are not subtracted here.
                sql += "        COALESCE(SUM((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 1) THEN hd.thanhtien";
                sql += "                           ELSE 0 END)";
                sql += "                      -";
                sql += "                     (CASE WHEN hd.loaixn in ('nkt','ttt') AND hd.bhyt = 1 THEN hd.thanhtien";
                sql += "                           ELSE 0 END))";
                sql += "                 ,0) AS thanhtien,";
                sql += "        'THUỐC - VTYT' as cls";
                sql += "   FROM current.pshdxn hd";
                sql += "       INNER JOIN current.dmdoituong dt ON hd.madt = dt.madt";
                sql += "       INNER JOIN current.dmthuoc hh ON hd.mahh = hh.mahh";
                sql += "       INNER JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho";
                sql += "   WHERE hd.makh = :maba";
                sql += "        AND hd.mabn = :mabn";
                sql += "        AND hd.noitru = 1";
                sql += "        AND hd.xoa = 0";
                // Lines with toacon = 1 count only when the line or the object is uninsured.
                sql += "        AND (hd.toacon = 0 OR (hd.toacon = 1 AND (hd.bhyt = 0 OR dt.bhyt = 0)))";
                sql += "        AND hd.ngayhd <= :ngaylv";
                // A null kyhieu is treated as empty, so only lines marked 'TMO' are dropped.
                sql += "        AND COALESCE(hd.kyhieu,'') <> 'TMO'";
                sql += "        AND dt.bhyt IN (" + dtbh + ")";
                // Only lines issued from stores whose dmkhocp row has khoaduoc = 1 and loai = 1
                // are counted.
                sql += "       AND hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 WHERE khocp2.khoaduoc = 1 and khocp2.loai = 1) ";
                sql += "   GROUP BY hh.kho, tendv";
                // UNION ALL keeps duplicate rows. Both branches must return the same nine columns
                // in the same order.
                sql += "  UNION ALL";
                // The CLS branch groups by department. kho is lowercased here, and the drug branch
                // does not lowercase its kho.
                sql += "  SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(dmls.ktcao,0) AS ktcao,";
                // Uninsured lines pay the full amount, less thanhtienmg when ptmiengiam > 0.
                // Insured lines pay only the difference per unit, so soluong 2 and chenhlech 15
                // give 30.
                sql += "        COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR ls.bhyt = 0) THEN (CASE WHEN COALESCE(ls.ptmiengiam,0) > 0 THEN ls.thanhtien - COALESCE(ls.thanhtienmg,0) ELSE ls.thanhtien END)";
                sql += "                                                            ELSE ls.soluong*ls.chenhlech END),0) as psthuphi,";
                sql += "        0 as trathuphi,";
                // The insurance share is quantity times giabh. Uninsured lines give null, which
                // SUM skips.
                sql += "        COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as psbhyt,";
                sql += "        0 as trabhyt,";
                // CLS lines have no return or net figure, so these columns are constant zeros.
                sql += "        0 as thanhtien, 'CẬN LÂM SÀNG - DỊCH VỤ' AS cls ";
                sql += "   FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho";
                sql += "    WHERE ls.maba = :maba";
                sql += "        AND ls.mabn = :mabn";
                sql += "        AND ls.madt = dt.madt";
                sql += "        AND ls.macls = dmls.macls";
                sql += "        AND dmls.kho = kho.kho";
                sql += "        AND ls.noitru = 1";
                sql += "        AND ls.xoa = 0";
                sql += "        AND (ls.toacon = 0 OR (ls.toacon = 1 AND (ls.bhyt = 0 OR dt.bhyt = 0)))";
                sql += "        AND ls.ngaykcb::date <= :ngaylv";
                sql += "        AND dt.bhyt IN (" + dtbh + ")";
                sql += "   GROUP BY kho.kho, kho.diengiai, COALESCE(dmls.ktcao,0), cls";
                // This ORDER BY applies to the whole union and sorts by the output column tendv.
                sql += "   ORDER BY tendv ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = maba;
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                // Naming the table lets callers that merge or bind several tables find it.
                dt.TableName = "KetToan";

            }
            catch (NpgsqlException e)
            {
                throw e;
            }
            return dt;
        }

        public DataTable KetToanChenhLechGiaThuoc(string mabn, string maba, string tuyen, DateTime ngaylv)
        {
            dtTemp = new DataTable();
            dt = new DataTable();
            string dtbh = "";
            try
            {
                dtbh = "0,1,2";
                String sql = "";
                // The outer query folds the insurance price difference into the fee columns. For
                // example, psthuphi 50 and pschenhlech 20 give 70.
                sql += " SELECT a.kho, a.tendv, a.ktcao, (a.psthuphi + a.pschenhlech) as psthuphi, (a.trathuphi + a.trachenhlech) as trathuphi,";
                sql += "        a.psbhyt, a.trabhyt, a.thanhtien, 'THUỐC - VTYT' as cls";
                sql += "  FROM  (SELECT hh1.kho, hh1.diengiai as tendv, 0 as ktcao,";
                // An insured line on an object with bhyt = 1 counts entirely as fee when the
                // item's thuocsd is 1.
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 0 OR (dt.bhyt = 1 AND hd.bhyt = 1 AND hh1.thuocsd = 1)) THEN hd.thanhtien END),0) as psthuphi,";
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND (dt.bhyt = 0 OR hd.bhyt = 0 OR (dt.bhyt = 1 AND hd.bhyt = 1 AND hh1.thuocsd = 1)) THEN hd.thanhtien END),0) as trathuphi,";
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN hd.thanhtienbhyt END),0) as psbhyt,";
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN hd.thanhtienbhyt END),0) as trabhyt,";
                // For insured lines, the amount above thanhtienbhyt is kept apart and added to
                // psthuphi by the outer query. For example, thanhtien 100 and thanhtienbhyt 80
                // give psbhyt 80 and pschenhlech 20.
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN (hd.thanhtien - hd.thanhtienbhyt) END),0) as pschenhlech,";
                sql += "        COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN (hd.thanhtien - hd.thanhtienbhyt) END),0) as trachenhlech,";
                // Only 'nkt' returns of items whose store bhyt is 1 (1 when missing) are
                // subtracted. 'ttt' lines are not.
                sql += "        COALESCE(SUM((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 1) THEN hd.thanhtien ELSE 0 END)-(CASE WHEN hd.loaixn = 'nkt' AND hh1.bhyt = 1 THEN hd.thanhtien ELSE 0 END)),0) AS thanhtien,";
                sql += "        'THUỐC - VTYT' as cls";
                sql += "   FROM current.pshdxn hd";
                // These are LEFT JOINs, but the dt.bhyt IN filter below drops lines whose madt has
                // no dmdoituong row.
                sql += "       LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt";
                sql += "       LEFT JOIN";
                // DISTINCT ON keeps one row per mahh, so an item found in several stores is
                // counted once. COALESCE supplies bhyt 1 and thuocsd 0 when no value is found.
                sql += "       (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.kho, COALESCE(kho.bhyt,1) AS bhyt, loaikho.diengiai, COALESCE(hh.thuocsd,0) as thuocsd";
                sql += "           FROM current.dmthuoc hh";
                sql += "           LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh";
                sql += "           LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho";
                sql += "           LEFT JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho";
                // The WHERE on khocp keeps only items linked to a store with khoaduoc = 1 and loai
                // = 1. Drug lines whose mahh is not in hh1 still pass the outer LEFT JOIN, with a
                // null kho and thuocsd.
                sql += "           WHERE khocp.khoaduoc = 1 and khocp.loai = 1 ) hh1 ON hd.mahh = hh1.mahh";
                sql += "   WHERE hd.makh = :maba";
                sql += "        AND hd.mabn = :mabn";
                sql += "        AND hd.noitru = 1";
                sql += "        AND hd.xoa = 0";
                // Unlike KetToan, every toacon = 1 line is left out of the drug branch.
                sql += "  AND hd.toacon = 0";
                sql += "        AND hd.ngayhd <= :ngaylv";
                sql += "        AND COALESCE(hd.kyhieu,'') <> 'TMO'";
                sql += "        AND dt.bhyt IN (" + dtbh + ")";
                sql += "   GROUP BY hh1.kho, tendv ) as a";
                sql += "  UNION ALL";
                // This CLS branch is the same as in KetToan, so the two methods differ only in how
                // drug lines are split.
                sql += "  SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(dmls.ktcao,0) AS ktcao,";
                sql += "        COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR ls.bhyt = 0) THEN (CASE WHEN COALESCE(ls.ptmiengiam,0) > 0 THEN ls.thanhtien - COALESCE(ls.thanhtienmg,0) ELSE ls.thanhtien END)";
                sql += "                                                            ELSE ls.soluong*ls.chenhlech END),0) as psthuphi,";
                sql += "        0 as trathuphi,";
                sql += "        COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as psbhyt,";
                sql += "        0 as trabhyt,";
                sql += "        0 as thanhtien, 'CẬN LÂM SÀNG - DỊCH VỤ' AS cls ";
                sql += "    FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho";
                sql += "    WHERE ls.maba = :maba";
                sql += "        AND ls.mabn = :mabn";
                sql += "        AND ls.madt = dt.madt";
                sql += "        AND ls.macls = dmls.macls";
                sql += "        AND dmls.kho = kho.kho";
                sql += "        AND ls.noitru = 1";
                sql += "        AND ls.xoa = 0";
                sql += "        AND (ls.toacon = 0 OR (ls.toacon = 1 AND (ls.bhyt = 0 OR dt.bhyt = 0)))";
                sql += "        AND ls.ngaykcb::date <= :ngaylv";
                sql += "        AND dt.bhyt IN (" + dtbh + ")";
                sql += "   GROUP BY kho.kho, kho.diengiai, COALESCE(dmls.ktcao,0), cls";
                sql += "   ORDER BY tendv ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = maba;
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                // This uses the same table name as KetToan, so either result can take its place.
                dt.TableName = "KetToan";
            }
            catch (NpgsqlException e)
            {
                throw e;
            }
            return dt;
        }


        public DataTable ChiTietKetToan(string maba)
        {
            // This local variable hides the field of the same name, so the unfiltered result never
            // reaches the instance.
            DataTable dtTemp = new DataTable();
            dt = new DataTable();
            try
            {
                // Three branches are combined: items with hh.kho '01' are labelled 'Thuốc', items
                // with '03' are labelled 'Vật tư y tế', and CLS lines are labelled with the
                // department name. Each branch is grouped by the object's bhyt and the item's bh
                // flag. The record is filtered only by maba, with no patient or date cutoff, and
                // mahh is matched case-insensitively.
                string sql = " SELECT 'Thuốc' as tendv, dt.bhyt as dtbh, COALESCE(kho.bhyt,1) as bh,       COALESCE(SUM(hd.thanhtien),0) AS thanhtien   FROM current.pshdxn hd   LEFT JOIN current.dmthuoc hh ON LOWER(hd.mahh) = LOWER(hh.mahh)   LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt   LEFT JOIN current.dmkho kho ON LOWER(hd.mahh) = LOWER(kho.mahh) AND kho.makho = hd.khochan   WHERE hd.makh = :maba       AND hd.noitru = 1       AND hd.xoa = 0       AND hh.kho = '01'       AND dt.bhyt IN (0,1,2)   GROUP BY dtbh, bh  UNION ALL  SELECT 'Vật tư y tế' as tendv, dt.bhyt as dtbh, COALESCE(kho.bhyt,1) as bh,        COALESCE(SUM(hd.thanhtien),0) AS thanhtien   FROM current.pshdxn hd   LEFT JOIN current.dmthuoc hh ON LOWER(hd.mahh) = LOWER(hh.mahh)   LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt   LEFT JOIN current.dmkho kho ON LOWER(hd.mahh) = LOWER(kho.mahh) AND kho.makho = hd.khochan   WHERE hd.makh = :maba       AND hd.noitru = 1       AND hd.xoa = 0       AND hh.kho = '03'       AND dt.bhyt IN (0,1,2)   GROUP BY dtbh, bh  UNION ALL  SELECT kho.diengiai as tendv, dt.bhyt as dtbh, dmls.bhyt as bh,       COALESCE(SUM(ls.thanhtien),0) AS thanhtien   FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho   WHERE ls.maba = :maba       AND ls.madt = dt.madt       AND ls.macls = dmls.macls       AND dmls.kho = kho.kho       AND ls.noitru = 1       AND ls.xoa = 0       AND dt.bhyt IN (0,1,2)   GROUP BY kho.diengiai, dtbh, bh ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = maba;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dtTemp);
                // Groups whose total is zero are hidden. ToTable then copies only the visible rows
                // into a new table, which is what gets returned.
                dtTemp.DefaultView.RowFilter = " thanhtien <> 0 ";
                dt = dtTemp.DefaultView.ToTable();
            }
            catch (NpgsqlException e)
            {
                throw e;
            }
            return dt;
        }
    }
}
