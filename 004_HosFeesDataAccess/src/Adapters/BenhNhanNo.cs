/*
 * Builds and reads rows of current.benhnhanno in a PostgreSQL database through Npgsql. The
 * GetGhiNo methods total a day's drug lines from pshdxn and service lines from chidinhcls per
 * patient and visit, work out tongps and bntra, and return candidate rows, leaving out some visits
 * already stored in benhnhanno. The listing methods read stored rows by accounting month, date
 * range, paid state (dathu) or deletion (xoa), and the detail methods read line items and
 * registration data for one visit. Update sets a visit's rows to paid and Delete sets them back to
 * unpaid, each in its own transaction. Every method works on the one connection held in conn and
 * overwrites the instance fields cmd, da, dt and trans on each call.
 */
using System;
using System.Linq;
using System.Data;
using Npgsql;
using LibraryApp;


namespace HosFees.DataAccess.Adapters
{
    public class BenhNhanNo
    {
        /// <summary>
        /// Taken from ClsConnection.conn when the object is created, so every instance works on
        /// that same connection object; if ClsConnection.conn is later given a new object, this
        /// field still refers to the old one.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;

        /// <summary>
        /// Replaced by each method with the command it builds; only the command of the latest call
        /// is kept here.
        /// </summary>
        private NpgsqlCommand cmd;
        /// <summary>
        /// Set only by Update and Delete to the transaction they begin on conn; the read methods
        /// never assign cmd.Transaction, so their queries run outside it.
        /// </summary>
        private NpgsqlTransaction trans;
        
        /// <summary>
        /// Holds the table of the latest read method; each read method assigns a new DataTable
        /// before filling it, so a table returned by an earlier call is neither cleared nor reused.
        /// </summary>
        DataTable dt; 
        /// <summary>
        /// Adapter of the latest read method; DbDataAdapter.Fill opens conn when it is closed and
        /// closes it again afterwards, and leaves an already open connection open.
        /// </summary>
        NpgsqlDataAdapter da;

        /// <summary>
        /// Returns one candidate row per outpatient visit (makb) with charges on day ngaylv in
        /// accounting month thangkt/namkt, leaving out visits whose makb is already in benhnhanno
        /// with ngaydk on that day. bntra is thuoctp + congkham + lstp for bhyt 0; thuoctp + lstp +
        /// round(tongbh * ptthu/100) for tuyen 1, or for tuyen 0 once tongbh reaches tienthu;
        /// otherwise thuoctp + lstp. For example, tuyen 0 with tongbh below tienthu, thuoctp 50000
        /// and lstp 10000 gives bntra 60000. chon is true, so every row starts selected.
        /// </summary>
        public DataTable GetGhiNo(DateTime ngaylv, string thangkt, string namkt, double ptthanhtoan, int DaThuTienCK)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // The innermost UNION ALL makes one row per drug group and per service code: drug
            // lines (loaixn 'xbb', empty soctvp, xoa 0, noitru 0, ngayhd equal to ngaylv) split
            // into thuoctp, thuocbh and thuocte by dt.bhyt and kho.bhyt, and unpaid service lines
            // into congkham when macls starts with 'KH', else lstp, lsbh or lste. UNION ALL
            // matches columns by position, so the zero columns of the second branch fall under the
            // first branch's names; being all zero, their order changes nothing. Totals are then
            // summed per mabn and makb.
            string sql = "";
            // Each visit total is joined to psdangky and kept only when maba and tiepnhan are
            // empty, tongps and the six drug and service totals are positive, and either thuoctp +
            // lstp is positive or bhyt is 1 or 2 with tuyen 1 or with tuyen 0 and tongbh at least
            // tienthu. ptthu is 100 for bhyt 0, 30 for tuyen 1, else the dmchucai value (moi 1)
            // matched on the third character of mathe, and WHERE ptthu > 0 drops visits with no
            // such match. The RIGHT JOIN keeps visits lacking a dmbenhnhan row, with null names.
            // Rows are ordered by madt, then ten.
            sql = sql + "  SELECT bn.holot, bn.ten,      (CASE WHEN bn.gioitinh = 0 THEN 'Nữ ' ELSE 'Nam' END) AS gtinh,     dk2.mabn, dk2.makb, dk2.mathe, dk2.madv, dk2.tuoi, dk2.dvttuoi, dk2.tuoibn,      dk2.ngaydk, dk2.thangkt, dk2.namkt, dk2.bhyt, dk2.madt, dk2.tendt, dk2.tuyen,       dk2.tongps, dk2.ptthu, true AS chon,       CASE           WHEN dk2.bhyt = 0 THEN dk2.thuoctp + dk2.congkham + dk2.lstp           WHEN dk2.tuyen = 0 AND dk2.tongbh >= dk2.tienthu THEN round(dk2.tongbh * (dk2.ptthu/100),0) + dk2.thuoctp + dk2.lstp           WHEN dk2.tuyen = 0 AND dk2.tongbh < dk2.tienthu THEN  dk2.thuoctp + dk2.lstp          WHEN dk2.tuyen = 1 THEN round((dk2.tongbh * (dk2.ptthu/100)),0) + dk2.thuoctp + dk2.lstp           ELSE dk2.thuoctp + dk2.lstp       END AS bntra   FROM current.dmbenhnhan bn RIGHT JOIN   (       SELECT dk1.mabn, dk1.makb, dk1.mathe, dk1.madv, dk1.tuoi, dk1.dvttuoi, dk1.tuoibn,          dk1.ngaydk, dk1.thangkt, dk1.namkt, dk1.bhyt, dk1.madt, dk1.tendt, dk1.tuyen,           dk1.tienthu, dk1.thuoctp, dk1.thuocbh, dk1.thuocte,          dk1.congkham, dk1.lstp, dk1.lsbh, dk1.lste,          dk1.tongbh, dk1.tongps,          CASE WHEN dk1.bhyt = 0 THEN 100 WHEN dk1.tuyen = 1 THEN 30 ELSE cc1.ptthu END as ptthu      FROM      (	SELECT dk.mabn, dk.makb, dk.mathe, dk.madv,             dk.tuoi, dk.dvttuoi, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn,              dk.ngaydk, dk.thangkt, dk.namkt, dk.tuyen, dk.madt, dt.bhyt, dt.tendt,             dk.tienthu, thuoctp, thuocbh, thuocte,             congkham, lstp, lsbh, lste, tongbh, tongps         FROM             (	SELECT thuocls.mabn, thuocls.makb,                 SUM(COALESCE(thuoctp,0)) AS thuoctp, SUM(COALESCE(thuocbh,0)) AS thuocbh, SUM(COALESCE(thuocte,0)) AS thuocte,                 SUM(COALESCE(lstp,0)) AS lstp, SUM(COALESCE(lsbh,0)) AS lsbh, SUM(COALESCE(lste,0)) AS lste,                 SUM(COALESCE(congkham,0)) AS congkham,                 SUM(COALESCE(thuocbh,0) + COALESCE(thuocte,0) + COALESCE(congkham,0) + COALESCE(lsbh,0) + COALESCE(lste,0)) AS tongbh,                 SUM(COALESCE(thuoctp,0) + COALESCE(thuocbh,0) + COALESCE(thuocte,0) + COALESCE(congkham,0) + COALESCE(lstp,0) + COALESCE(lsbh,0) + COALESCE(lste,0)) AS tongps                 FROM                 (  SELECT hd.mabn, hd.makh AS makb, dt.bhyt,  				        COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR kho.bhyt = 0) AND loaixn = 'xbb' THEN hd.thanhtien END),0) AS thuoctp, 				        COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) AS thuocbh,    			        	COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND loaixn = 'xbb' THEN hd.thanhtien END),0) AS thuocte,                        0 AS congkham, 0 AS lstp, 0 AS lsbh, 0 AS lste                    FROM current.dmloaikhoql loaikho,                         current.pshdxn hd LEFT JOIN current.dmthuoc hh ON hd.mahh = hh.mahh                         LEFT JOIN current.dmkho kho ON hd.mahh = kho.mahh AND hd.khochan = kho.makho                         LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt                    WHERE hh.kho = loaikho.kho                    	   AND hd.soctvp = ''                        AND hd.xoa = 0                        AND hd.noitru = 0                        AND dt.bhyt IN (1,2)                        AND hd.ngayhd = :ngaylv                        AND hd.thangkt = :thangkt                        AND hd.namkt = :namkt                    GROUP BY hd.mabn, hd.makh, dt.bhyt                UNION ALL                SELECT ls.mabn, ls.makb, dt.bhyt,                    0 AS thuocbh, 0 AS thuocte, 0 AS thuoctp,                    SUM(CASE WHEN substr(ls.macls,1,2) = 'KH' AND ls.dathu = 0 THEN CASE WHEN dt.bhyt IN (1,2) THEN ls.giabh ELSE ls.dongia END END) AS congkham, 				COALESCE(SUM(CASE WHEN (dt.bhyt NOT IN (1,2) OR dmls.bhyt = 0) AND substr(ls.macls,1,2) <> 'KH' THEN ls.thanhtien - ls.miengiam  ELSE ls.soluong*ls.chenhlech END),0) as lstp, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 1 AND dmls.bhyt = 1) AND substr(ls.macls,1,2) <> 'KH' THEN ls.soluong*ls.giabh END),0) as lsbh, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 2 AND dmls.bhyt = 1) AND substr(ls.macls,1,2) <> 'KH' THEN ls.soluong*ls.giabh END),0) as lste               FROM current.chidinhcls ls, current.dmdoituong dt, 				    current.dmcls dmls, current.dmkhocls kho                 WHERE  ls.dathu = 0                    AND ls.madt = dt.madt 				   AND ls.macls = dmls.macls    				   AND dmls.kho = kho.kho                     AND ls.xoa = 0                     AND ls.noitru = 0                     AND dt.bhyt IN (0,1,2)                    AND ls.ngaykcb::date = :ngaylv                    AND ls.thangkt = :thangkt                    AND ls.namkt = :namkt                GROUP BY ls.mabn, ls.makb, dt.bhyt, ls.macls                 ) thuocls             GROUP BY thuocls.mabn, thuocls.makb            )kb1,        current.dmdoituong dt,        current.psdangky dk         WHERE kb1.makb = dk.makb             AND dt.madt = dk.madt             AND COALESCE(dk.maba,'') = ''            AND ((thuoctp + lstp >0) OR ((dt.bhyt = 1 OR dt.bhyt = 2) AND ((tuyen = 0 AND tongbh >= tienthu) OR tuyen = 1)))            AND tongps > 0             AND COALESCE(dk.tiepnhan,'')=''            AND (thuoctp + thuocbh + thuocte + lstp + lsbh + lste) > 0            AND dk.makb NOT IN                (SELECT bnn.makb FROM current.benhnhanno bnn                WHERE ngaydk::date = :ngaylv                                     )        ) dk1    LEFT JOIN      (         SELECT DISTINCT cc.maql, cc.ptthu        FROM current.dmchucai cc         WHERE cc.moi = 1    ) cc1 ON substr(dk1.mathe,3,1) = cc1.maql ) dk2 ON bn.mabn = dk2.mabn  WHERE ptthu > 0   ORDER BY madt, ten ";

            cmd = new NpgsqlCommand(sql, conn);
            // Sent as a date and compared with ngayhd and with the date part of ngaykcb and
            // ngaydk, so the time of day in ngaylv plays no part.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            // thangkt and namkt are compared as text with the stored columns, so they must be
            // written the same way those columns hold them; '3' does not match '03'.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("ptthanhtoan", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = ptthanhtoan;

            da.SelectCommand = cmd;

            try
            {
                // Fill runs the query and adds one DataRow per result row, creating the columns
                // from the result set.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // A database error reaches the caller as the same NpgsqlException and no table is
                // returned; other exception types are not caught here.
                throw ex;
            }
            // The table may be empty but is never null.
            return dt;
        }

        /// <summary>
        /// Lists stored benhnhanno rows that are not deleted (xoa 0) and belong to accounting month
        /// thangkt/namkt, plus rows of the month before that are still unpaid (dathu 0). Rows carry
        /// the address, the age unit dvtuoi, tuoibn, a tuyenbn label left blank for bhyt 0, 3 and
        /// 4, tongps, ptthu, tongno, dathu and chon false, so nothing starts selected.
        /// </summary>
        public DataTable GetThuNo(DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // The first day of the accounting month thangkt/namkt. Non-numeric thangkt or namkt
            // throws FormatException.
            DateTime ngayCK = new DateTime(Convert.ToInt16(namkt), Convert.ToInt16(thangkt), 1, 0, 0, 0);
            // AddMonths(-1) on the first of the month rolls the year back when needed: thangkt
            // '01' gives month 12 of the year before namkt.
            DateTime lastMonth = ngayCK.AddMonths(-1);
            // Padded to two digits, so month 3 becomes '03' for the text comparison with
            // bnn.thangkt.
            string thangTruoc = Convert.ToString(lastMonth.Month).PadLeft(2, '0');
            // Year of the previous month as text, without padding.
            string namTruoc = Convert.ToString(lastMonth.Year);


            // The OR keeps every current-month row whatever its dathu, but only the unpaid rows of
            // the previous month; rows of older months are not listed here.
            string sql = " SELECT bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi,       bnn.madt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk,       CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,      bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn,  (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn,       bnn.tongps, bnn.ptthu, bnn.tongno,       bnn.dathu, false AS chon  FROM current.benhnhanno bnn,   current.dmbenhnhan bn, current.dmdoituong dt  WHERE bn.mabn = bnn.mabn    AND bnn.madt = dt.madt    AND ((bnn.thangkt = :thangkt AND bnn.namkt = :namkt) OR (bnn.thangkt = :thangtr AND bnn.namkt = :namtr AND dathu = 0))   AND bnn.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            // thangtr and namtr carry the previous month and year worked out above.
            cmd.Parameters.Add(new NpgsqlParameter("thangtr", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangTruoc;
            cmd.Parameters.Add(new NpgsqlParameter("namtr", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namTruoc;

            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Lists every unpaid, not-deleted benhnhanno row of any month, plus the rows marked paid
        /// whose ngayct falls on day ngaylv, so rows paid that day through Update still show.
        /// Besides the columns of GetThuNo it returns tendt, thangkt, namkt and dvttuoi.
        /// </summary>
        public DataTable GetThuNoToanBo(DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // ngayct is cast to date, so a payment at any time on ngaylv matches; tuoibn here ends
            // in 'Ng' for dvttuoi 3 while dvtuoi holds 'ngay'.
            string sql = " SELECT bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi,       bnn.madt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk,  dt.tendt,       CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,      bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,  (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn,       bnn.tongps, bnn.ptthu, bnn.tongno,       bnn.dathu, false AS chon  , bnn.thangkt, bnn.namkt, bnn.dvttuoi  FROM current.benhnhanno bnn,   current.dmbenhnhan bn, current.dmdoituong dt  WHERE bn.mabn = bnn.mabn    AND bnn.madt = dt.madt    AND ((bnn.dathu = 0) OR (bnn.ngayct::date = :ngaylv AND bnn.dathu = 1))    AND bnn.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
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
            return dt;
        }

        /// <summary>
        /// Marks every not-deleted benhnhanno row of visit makb as paid: dathu 1, voucher number
        /// soctvp, time ngayct and loaixn. If no row matches, nothing changes and no error is
        /// raised. conn must already be open, because BeginTransaction is called on it directly.
        /// </summary>
        public void Update(string makb, string soctvp, DateTime ngayct, string loaixn)
        {
            // The transaction covers only this one UPDATE and is stored in the trans field,
            // replacing any earlier one.
            trans = conn.BeginTransaction();

            // All matching rows are changed by the one statement, so a makb stored more than once
            // is marked paid in each copy.
            string sql = " UPDATE current.benhnhanno  SET dathu = 1,      soctvp = :soctvp,      ngayct = :ngayct,      loaixn = :loaixn  WHERE makb = :makb      AND xoa = 0";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctvp;
            // Sent as a timestamp, so the time of day is kept; GetThuNoToanBo later compares only
            // its date part.
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngayct;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = loaixn;

            // Enlists the update in the transaction begun above, so Commit or Rollback decides
            // whether it stays.
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                // Commit is reached only after ExecuteNonQuery returns without an error.
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                // On a database error the update is undone before the exception goes on to the
                // caller.
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Reverses Update for visit makb: sets dathu back to 0, clears soctvp and loaixn and nulls
        /// ngayct on every not-deleted row, so those rows list as unpaid again in GetThuNo and
        /// GetThuNoToanBo. No row is removed and xoa is left as it is. Like Update, it needs conn
        /// open and rolls back on a database error.
        /// </summary>
        public void Delete(string makb)
        {
            trans = conn.BeginTransaction();

            // Rows already marked deleted (xoa not 0) are left unchanged.
            string sql = " UPDATE current.benhnhanno  SET dathu = 0,      soctvp = '',      ngayct = null,      loaixn = ''  WHERE makb = :makb      AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;

            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                // Commit is reached only after the update succeeds; a database error goes to the
                // Rollback below instead.
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Lists not-deleted benhnhanno rows of accounting month pThangKT/pNamKT whose ngaydk date
        /// lies from pNgayBD to pNgayKT, both ends included, paid or not, ordered by ngaydk.
        /// dathubn holds 'X' for paid rows, bntra is tongno, taikhoan is taikhoanghi, loaibn is a
        /// fixed label and ngayno repeats ngaydk. If pNgayBD is after pNgayKT the table comes back
        /// empty.
        /// </summary>
        public DataTable GetDaThuNoToanBo(DateTime pNgayBD, DateTime pNgayKT, string pThangKT, string pNamKT)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // ngaydk is cast to date, so rows recorded at any time on pNgayKT are included; the
            // month filter uses the stored thangkt and namkt text, not the date.
            string sql = " SELECT bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, bnn.taikhoanghi as taikhoan,       bnn.madt, dt.tendt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk,       CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,      bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,  (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn,       bnn.tongps, bnn.ptthu, bnn.tongno as bntra,       bnn.dathu, 'Bệnh nhân ngoại trú' as loaibn,       bnn.ngaydk as ngayno,        CASE WHEN bnn.dathu = 1 THEN 'X' ELSE '' END AS dathubn  FROM current.benhnhanno bnn,   current.dmbenhnhan bn, current.dmdoituong dt  WHERE bn.mabn = bnn.mabn    AND bnn.madt = dt.madt    AND bnn.thangkt = :pThangKT    AND bnn.namkt = :pNamKT    AND bnn.ngaydk::date <= :pNgayKT    AND bnn.ngaydk::date >= :pNgayBD    AND bnn.xoa = 0  ORDER BY bnn.ngaydk ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("pNgayBD", NpgsqlTypes.NpgsqlDbType.Date)).Value = pNgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("pNgayKT", NpgsqlTypes.NpgsqlDbType.Date)).Value = pNgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("pThangKT", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("pNamKT", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pNamKT;

            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Does what GetGhiNo does for outpatients, then appends by UNION ALL the inpatients
        /// discharged on ngaylv in accounting month thangkt/namkt (namvien 1, maxt '08', matching
        /// ngayrv, thangrv and namrv) whose remaining balance conno is positive. loaibn is 0 in
        /// outpatient rows and 1 in inpatient rows. In inpatient rows bhyt is 0, madt is '06'
        /// without a card and '01' with one, ptthu is 100 without a card, ngaydk is ngaylv, and
        /// tongps carries psno, shown as NULL when it is zero.
        /// </summary>
        public DataTable GetGhiNoCoNoiTruTronVien(DateTime ngaylv, string thangkt, string namkt, double ptthanhtoan, int DaThuTienCK)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // Unlike GetGhiNo, the outpatient half lets through registrations whose maba does not
            // start with 'N' rather than only empty ones, and its check against benhnhanno ignores
            // deleted rows (xoa 1), so a deleted entry can be proposed again. For inpatients psno
            // is thuoctp + lstp, plus round((thuocbh + lsbh) * ptthu/100) for tuyen 0 once thuocbh
            // + lsbh reaches tienthu, or plus round of the four insured amounts times
            // ptthanhtoan/100 for tuyen 1.
            string sql = "";
            // The day, month and year of ngaylv are written into the text as integers taken from
            // DateTime, so only digits reach the SQL. Drug rows from a ward cabinet (toatutruc 1)
            // also count for bhyt 0. In the inpatient half, conno = (nodk + psno) - (tamung + thu
            // + miengiam - chi) when that is positive. For example, nodk 0, psno 500000, tamung
            // 300000 and no other payments give conno 200000. Inpatient rows put maba in the makb
            // column, and those already recorded that day are skipped.
            sql = sql + "  SELECT bn.holot, bn.ten,      (CASE WHEN bn.gioitinh = 0 THEN 'Nữ ' ELSE 'Nam' END) AS gtinh,     dk2.mabn, dk2.makb, dk2.mathe, dk2.madv, dk2.tuoi, dk2.dvttuoi, dk2.tuoibn,      dk2.ngaydk, dk2.thangkt, dk2.namkt, dk2.bhyt, dk2.madt, dk2.tendt, dk2.tuyen,       dk2.tongps, dk2.ptthu, true AS chon, 0 as loaibn,      " +
" CASE           WHEN dk2.bhyt = 0 THEN dk2.thuoctp + dk2.congkham + dk2.lstp           WHEN dk2.tuyen = 0 AND dk2.tongbh >= dk2.tienthu THEN round(dk2.tongbh * (dk2.ptthu/100),0) + dk2.thuoctp + dk2.lstp           WHEN dk2.tuyen = 0 AND dk2.tongbh < dk2.tienthu THEN  dk2.thuoctp + dk2.lstp          WHEN dk2.tuyen = 1 THEN round((dk2.tongbh * (dk2.ptthu/100)),0) + dk2.thuoctp + dk2.lstp           ELSE dk2.thuoctp + dk2.lstp       END AS bntra   FROM current.dmbenhnhan bn RIGHT JOIN   (       SELECT dk1.mabn, dk1.makb, dk1.mathe, dk1.madv, dk1.tuoi, dk1.dvttuoi, dk1.tuoibn,          dk1.ngaydk, dk1.thangkt, dk1.namkt, dk1.bhyt, dk1.madt, dk1.tendt, dk1.tuyen,           dk1.tienthu, dk1.thuoctp, dk1.thuocbh, dk1.thuocte,          dk1.congkham, dk1.lstp, dk1.lsbh, dk1.lste,          dk1.tongbh, dk1.tongps,          CASE WHEN dk1.bhyt = 0 THEN 100 WHEN dk1.tuyen = 1 THEN 30 ELSE cc1.ptthu END as ptthu      FROM      (	SELECT dk.mabn, dk.makb, dk.mathe, dk.madv,             dk.tuoi, dk.dvttuoi, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn,              dk.ngaydk, dk.thangkt, dk.namkt, dk.tuyen, dk.madt, dt.bhyt, dt.tendt,             dk.tienthu, thuoctp, thuocbh, thuocte,             congkham, lstp, lsbh, lste, tongbh, tongps         FROM             (	SELECT thuocls.mabn, thuocls.makb,                 SUM(COALESCE(thuoctp,0)) AS thuoctp, SUM(COALESCE(thuocbh,0)) AS thuocbh, SUM(COALESCE(thuocte,0)) AS thuocte,                 SUM(COALESCE(lstp,0)) AS lstp, SUM(COALESCE(lsbh,0)) AS lsbh, SUM(COALESCE(lste,0)) AS lste,                 SUM(COALESCE(congkham,0)) AS congkham,                 SUM(COALESCE(thuocbh,0) + COALESCE(thuocte,0) + COALESCE(congkham,0) + COALESCE(lsbh,0) + COALESCE(lste,0)) AS tongbh,                 SUM(COALESCE(thuoctp,0) + COALESCE(thuocbh,0) + COALESCE(thuocte,0) + COALESCE(congkham,0) + COALESCE(lstp,0) + COALESCE(lsbh,0) + COALESCE(lste,0)) AS tongps                 FROM                 (  SELECT hd.mabn, hd.makh AS makb, dt.bhyt,  				        COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR kho.bhyt = 0) AND loaixn = 'xbb' THEN hd.thanhtien END),0) AS thuoctp, 				        COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) AS thuocbh,    			        	COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND loaixn = 'xbb' THEN hd.thanhtien END),0) AS thuocte,                        0 AS congkham, 0 AS lstp, 0 AS lsbh, 0 AS lste                    FROM current.dmloaikhoql loaikho,                         current.pshdxn hd LEFT JOIN current.dmthuoc hh ON hd.mahh = hh.mahh                         LEFT JOIN current.dmkho kho ON hd.mahh = kho.mahh AND hd.khochan = kho.makho                         LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt                    WHERE hh.kho = loaikho.kho                    	AND hd.soctvp = ''                        AND hd.xoa = 0                        AND hd.noitru = 0                        AND (CASE WHEN (COALESCE(hd.toatutruc,0)=1) THEN dt.bhyt IN (1,2,0) ELSE dt.bhyt IN (1,2) END)                        AND date_part('day',hd.ngayhd) = " + ngaylv.Day.ToString() +  
                       "                       AND date_part('month',hd.ngayhd) = " + ngaylv.Month.ToString() + @"
                       AND date_part('year',hd.ngayhd) = " + ngaylv.Year.ToString() + @"
                       AND hd.thangkt = :thangkt                        AND hd.namkt = :namkt                    GROUP BY hd.mabn, hd.makh, dt.bhyt                UNION ALL                SELECT ls.mabn, ls.makb, dt.bhyt,                    0 AS thuocbh, 0 AS thuocte, 0 AS thuoctp,                    SUM(CASE WHEN substr(ls.macls,1,2) = 'KH' AND ls.dathu = 0 THEN CASE WHEN dt.bhyt IN (1,2) THEN ls.giabh ELSE ls.dongia END END) AS congkham, 				COALESCE(SUM(CASE WHEN (dt.bhyt NOT IN (1,2) OR dmls.bhyt = 0) AND substr(ls.macls,1,2) <> 'KH' THEN ls.thanhtien - ls.miengiam  ELSE ls.soluong*ls.chenhlech END),0) as lstp, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 1 AND dmls.bhyt = 1) AND substr(ls.macls,1,2) <> 'KH' THEN ls.soluong*ls.giabh END),0) as lsbh, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 2 AND dmls.bhyt = 1) AND substr(ls.macls,1,2) <> 'KH' THEN ls.soluong*ls.giabh END),0) as lste               FROM current.chidinhcls ls, current.dmdoituong dt, 				    current.dmcls dmls, current.dmkhocls kho                 WHERE  ls.dathu = 0                    AND ls.madt = dt.madt 				   AND ls.macls = dmls.macls    				   AND dmls.kho = kho.kho                     AND ls.xoa = 0                     AND ls.noitru = 0                     AND dt.bhyt IN (0,1,2)                    AND date_part('day',ls.ngaykcb) = " + ngaylv.Day.ToString() +  
                   "                   AND date_part('month',ls.ngaykcb) = " + ngaylv.Month.ToString() + @"
                   AND date_part('year',ls.ngaykcb) = " + ngaylv.Year.ToString() + @"
                   AND ls.thangkt = :thangkt                    AND ls.namkt = :namkt                GROUP BY ls.mabn, ls.makb, dt.bhyt, ls.macls                 ) thuocls             GROUP BY thuocls.mabn, thuocls.makb            )kb1,        current.dmdoituong dt,        current.psdangky dk         WHERE kb1.makb = dk.makb             AND dt.madt = dk.madt             AND substring(COALESCE(dk.maba,'') FROM 1 FOR 1) != 'N'            AND ((thuoctp + lstp >0) OR ((dt.bhyt = 1 OR dt.bhyt = 2) AND ((tuyen = 0 AND tongbh >= tienthu) OR tuyen = 1)))            AND tongps > 0             AND COALESCE(dk.tiepnhan,'')=''            AND (thuoctp + thuocbh + thuocte + lstp + lsbh + lste) > 0            AND dk.makb NOT IN                (SELECT bnn.makb FROM current.benhnhanno bnn                 WHERE date_part('day',ngaydk) = " + ngaylv.Day.ToString() + "   AND date_part('month',ngaydk) = " + ngaylv.Month.ToString() + "   AND date_part('year',ngaydk) = " + ngaylv.Year.ToString() + @"
                   AND bnn.xoa = 0)        ) dk1    LEFT JOIN      (         SELECT DISTINCT cc.maql, cc.ptthu        FROM current.dmchucai cc         WHERE cc.moi = 1    ) cc1 ON substr(dk1.mathe,3,1) = cc1.maql ) dk2 ON bn.mabn = dk2.mabn  WHERE ptthu > 0   UNION ALL SELECT holot, ten, (CASE WHEN gioitinh = 0 THEN 'Nữ ' ELSE 'Nam' END) as gtinh, mabn, maba, mathe, madv, tuoi, dvttuoi, tuoi || ' ' || CASE WHEN dvttuoi = 2 THEN 'Th' WHEN dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn , :ngaylv as ngaydk, :thangkt as thangkt, :namkt as namkt,0 as bhyt, (CASE WHEN mathe = '' THEN '06' ELSE '01' END) as madt,(CASE WHEN mathe = '' THEN 'Thu phí' ELSE 'BHYT' END) as tendt, tuyen,NULLIF(psno,0) AS psno, (CASE WHEN mathe = '' THEN 100 ELSE ptthu END) as ptthu, true as chon, 1 as loaibn, NULLIF(conno,0) AS bntra FROM  (SELECT maba, mabn, holot,ten, diachi, madv, tendv, gioitinh, tuoi, dvttuoi, 	nodk, tamung, thu, miengiam, chi,   mathe, tuyen, ptthu, tongcp, psno, 	CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END AS conno,    CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END AS condu FROM 	(SELECT maba, mabn, holot, ten, diachi, madv, tendv, gioitinh, tuoi, dvttuoi, 		nodk, tamung, thu, miengiam, chi,     	mathe, tuyen, ptthu, (thuoctp + thuocbh + thuocte + lstp + lsbh + lste) AS tongcp, 		CASE 	    	WHEN tuyen = 0 AND thuocbh + lsbh >= tienthu THEN thuoctp + lstp + round((thuocbh + lsbh)*(ptthu/100),0)         	WHEN tuyen = 0 AND thuocbh + lsbh < tienthu THEN thuoctp + lstp         	WHEN tuyen = 1 THEN thuoctp + lstp + round((thuocbh +thuocte + lsbh + lste)* :ptthanhtoan /100,0)     		ELSE thuoctp + lstp     	END AS psno 	FROM  		(SELECT bn1.mabn, bn1.maba, bn1.holot,bn1.ten, bn1.diachi, bn1.gioitinh, bn1.tuoi, bn1.dvttuoi, 			bn1.nodk, bn1.tamung, bn1.thu, bn1.chi, bn1.miengiam,     		bn1.madv, bn1.tendv, bn1.mathe, bn1.tuyen, bn1.tienthu, COALESCE(cc1.ptthu,0) AS ptthu,			COALESCE(thuoc.thuocbh,0) As thuocbh, COALESCE(thuoc.thuocte, 0) As thuocte, COALESCE(thuoc.thuoctp,0) As thuoctp,     		COALESCE(cls.lstp,0) AS lstp, COALESCE(cls.lsbh,0) AS lsbh, COALESCE(cls.lste,0) As lste 		FROM 			(SELECT nt.mabn, nt.maba, bn.holot, bn.ten, bn.diachi, bn.gioitinh, dk.tuoi, dk.dvttuoi, 				COALESCE(cn.nodk,0) AS nodk, COALESCE(cn.tamung,0) AS tamung,     			COALESCE(cn.thu,0) AS thu, COALESCE(cn.chi,0) AS chi, COALESCE(cn.miengiam,0) AS miengiam, 				dvi.madv, dvi.tendv, dk.mathe, dk.tuyen, dk.tienthu 			FROM current.bnnoitru nt 			LEFT JOIN 				(SELECT nt.maba, nt.madv, dv.tendv 	 			FROM current.bnnoitru nt, current.dmdonvi dv 	 			WHERE nt.madv = dv.madv ) dvi ON nt.maba = dvi.maba 			LEFT JOIN current.congno cn ON nt.maba = cn.maba 			LEFT JOIN current.dmbenhnhan bn ON nt.mabn = bn.mabn  			LEFT JOIN current.psdangky dk ON nt.mabn = dk.mabn AND nt.maba = dk.maba 			WHERE nt.namvien = 1 				AND nt.maxt = '08'               AND date_part('day',nt.ngayrv) = " + ngaylv.Day.ToString() + @"
               AND date_part('month',nt.ngayrv) = " + ngaylv.Month.ToString() + @"
               AND date_part('year',nt.ngayrv) = " + ngaylv.Year.ToString() + @"
				AND nt.thangrv = :thangkt 				AND nt.namrv = :namkt ) bn1 		LEFT JOIN 			(SELECT hd.mabn, hd.makh AS maba,  				COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND hh1.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND hh1.bhyt = 1 AND loaixn = 'nkt' THEN hd.thanhtien END),0) as thuocbh,    			COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND hh1.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND hh1.bhyt = 1 AND loaixn = 'nkt' THEN hd.thanhtien END),0) as thuocte, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR hh1.bhyt = 0) AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR hh1.bhyt = 0) AND loaixn = 'nkt' THEN hd.thanhtien END),0)as thuoctp            FROM current.pshdxn hd            LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt            LEFT JOIN            (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.kho, COALESCE(kho.bhyt,1) AS bhyt, loaikho.diengiai                FROM current.dmthuoc hh                LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh                LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho                LEFT JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho                WHERE khocp.khoaduoc = 1 and khocp.loai = 1 ) hh1 ON hd.mahh = hh1.mahh 			WHERE hd.makh IN 				(SELECT nt.maba 	 			FROM current.bnnoitru nt 	 			WHERE nt.namvien = 1     	 			AND nt.maxt = '08'                    AND date_part('day',nt.ngayrv) = " + ngaylv.Day.ToString() + @"
                   AND date_part('month',nt.ngayrv) = " + ngaylv.Month.ToString() + @"
                   AND date_part('year',nt.ngayrv) = " + ngaylv.Year.ToString() + @"
		 	 			AND nt.thangrv = :thangkt 		 	 			AND nt.namrv = :namkt) 				AND hd.madt = dt.madt 				AND hd.noitru = 1 				AND hd.xoa = 0 				AND COALESCE(hd.kyhieu,'') <> 'TMO' 			GROUP BY hd.mabn, maba ) thuoc ON bn1.mabn = thuoc.mabn AND bn1.maba = thuoc.maba 		LEFT JOIN 			(SELECT ls.mabn, ls.maba, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR dmls.bhyt = 0) THEN ls.thanhtien ELSE ls.soluong*ls.chenhlech END),0) as lstp, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 1 AND dmls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as lsbh, 				COALESCE(SUM(CASE WHEN (dt.bhyt = 2 AND dmls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as lste 			FROM current.chidinhcls ls, current.dmdoituong dt, 				current.dmcls dmls, current.dmkhocls kho 			WHERE ls.maba IN 				(SELECT nt.maba 	 			FROM current.bnnoitru nt 	 			WHERE nt.namvien = 1      	 			AND nt.maxt = '08'                    AND date_part('day',nt.ngayrv) = " + ngaylv.Day.ToString() + @"
                   AND date_part('month',nt.ngayrv) = " + ngaylv.Month.ToString() + @"
                   AND date_part('year',nt.ngayrv) = " + ngaylv.Year.ToString() + @"
		 	 			AND nt.thangrv = :thangkt 		 	 			AND nt.namrv = :namkt ) 				 				AND ls.madt = dt.madt 					AND ls.macls = dmls.macls    					AND dmls.kho = kho.kho     					AND ls.noitru = 1     					AND ls.xoa = 0 			GROUP BY ls.mabn, ls.maba) cls ON bn1.mabn = cls.mabn AND bn1.maba = cls.maba 		LEFT JOIN  			( SELECT DISTINCT cc.maql, cc.ptthu       		FROM current.dmchucai cc       		WHERE cc.moi = 1       		) cc1 ON substr(bn1.mathe,3,1) = cc1.maql 		) bn2 	WHERE (tamung + thu + chi + thuoctp + thuocbh + thuocte + lstp + lsbh + lste)> 0 ) bn3 WHERE (tamung + thu + chi + psno) > 0 ) bn4 WHERE (conno) > 0     AND maba NOT IN        (SELECT bnn.makb FROM current.benhnhanno bnn         WHERE date_part('day',ngaydk) = " + ngaylv.Day.ToString() + "   AND date_part('month',ngaydk) = " + ngaylv.Month.ToString() + "   AND date_part('year',ngaydk) = " + ngaylv.Year.ToString() + @"
       )";

            // Inpatient drug amounts are net: lines with loaixn 'nkt' are subtracted from 'xbb'
            // lines, and lines with kyhieu 'TMO' are left out. hh1 keeps one row per drug
            // (DISTINCT ON mahh) among stores with khoaduoc 1 and loai 1, reading a missing
            // dmkho.bhyt as 1. Inpatient payments tamung, thu, miengiam and chi come from congno
            // and count as 0 when a stay has no congno row.
            cmd = new NpgsqlCommand(sql, conn);
            // Besides its date filters, ngaylv fills the ngaydk column of every inpatient row.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            // In this query ptthanhtoan appears only in psno for tuyen 1 inpatients, where it acts
            // as a percentage.
            cmd.Parameters.Add(new NpgsqlParameter("ptthanhtoan", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = ptthanhtoan;


            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Lists benhnhanno rows marked deleted (xoa 1) whose ngayxoa date lies from pNgayBD to
        /// pNgayKT inclusive, ordered by ngaydk, with hoten and taikhoan of the account in
        /// taikhoanxoa. dmnhanvien is inner-joined, so a deleted row whose taikhoanxoa has no
        /// dmnhanvien entry is not listed.
        /// </summary>
        public DataTable GetDaXoaNo(DateTime pNgayBD, DateTime pNgayKT, string pThangKT, string pNamKT)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // ngayxoa is cast to date, so deletions at any time on pNgayKT are included.
            string sql = " SELECT bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, nv.holot || ' ' || nv.ten as hoten, bnn.taikhoanxoa as taikhoan,       bnn.madt, dt.tendt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk,       CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,      bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,  (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn,       bnn.tongps, bnn.ptthu, bnn.tongno as bntra,       bnn.dathu, 'Bệnh nhân ngoại trú' as loaibn,       bnn.ngaydk as ngayno  FROM current.benhnhanno bnn,   current.dmbenhnhan bn, current.dmdoituong dt, current.dmnhanvien nv  WHERE bn.mabn = bnn.mabn    AND bnn.taikhoanxoa = nv.taikhoan    AND bnn.madt = dt.madt    AND bnn.ngayxoa::date <= :pNgayKT    AND bnn.ngayxoa::date >= :pNgayBD    AND bnn.xoa = 1  ORDER BY bnn.ngaydk ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("pNgayBD", NpgsqlTypes.NpgsqlDbType.Date)).Value = pNgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("pNgayKT", NpgsqlTypes.NpgsqlDbType.Date)).Value = pNgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("pThangKT", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("pNamKT", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pNamKT;

            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns the line items behind visit pMakb of patient pMabn: each unpaid (dathu 0),
        /// not-deleted service line with a positive thanhtien, matched on makb in the first branch
        /// and on maba in the second, then one 'Thuốc' row with the summed thanhtien of the visit's
        /// not-deleted drug lines whose soctvp is empty. That drug row is always present, because
        /// SUM without GROUP BY yields one row, and its thanhtien is NULL when no such drug line
        /// exists.
        /// </summary>
        public DataTable GetChiTietNo(string pMabn, string pMakb)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            // The LEFT JOINs to benhnhanno add no selected column and no filter, so line items
            // show whether or not the visit is stored there.
            string sql = " SELECT cls.tencls, cd.thanhtien as thanhtien  FROM current.chidinhcls cd  LEFT JOIN current.dmcls cls ON cd.macls = cls.macls  LEFT JOIN current.benhnhanno bnn ON bnn.thangkt = cd.thangkt AND bnn.namkt = cd.namkt AND bnn.mabn = cd.mabn AND bnn.makb = cd.makb AND bnn.xoa = 0  WHERE cd.makb = :makb        AND cd.mabn = :mabn         AND cd.xoa = 0        AND cd.thanhtien > 0        AND cd.dathu = 0  UNION ALL  SELECT cls.tencls, cd.thanhtien as thanhtien  FROM current.chidinhcls cd  LEFT JOIN current.dmcls cls ON cd.macls = cls.macls  LEFT JOIN current.benhnhanno bnn ON bnn.thangkt = cd.thangkt AND bnn.namkt = cd.namkt AND bnn.mabn = cd.mabn AND bnn.makb = cd.makb AND bnn.xoa = 0  WHERE cd.maba = :makb        AND cd.mabn = :mabn         AND cd.xoa = 0        AND cd.thanhtien > 0        AND cd.dathu = 0  UNION ALL  SELECT 'Thuốc' as tencls, sum(hd.thanhtien) as thanhtien  FROM current.pshdxn hd  LEFT JOIN current.benhnhanno bnn ON bnn.thangkt = hd.thangkt AND bnn.namkt = hd.namkt AND bnn.mabn= hd.mabn AND bnn.makb = hd.makh AND bnn.xoa = 0  WHERE hd.makh = :makb        AND hd.mabn = :mabn        AND hd.xoa = 0        AND COALESCE(hd.soctvp,'') = '' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMabn;
            // The one makb value is compared with cd.makb, with cd.maba and with hd.makh.
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMakb;

            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Lists benhnhanno rows with hoten of the matching dmnhanvien account. pLoai true gives
        /// stored, not-deleted rows with taikhoanghi as taikhoan and ngaydk in the ngayxoa column;
        /// false gives deleted rows (xoa 1) with taikhoanxoa and the real ngayxoa. No date filter
        /// is applied, so every row of the chosen kind is read.
        /// </summary>
        public DataTable GetNhatKyXoaNo(bool pLoai)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            string sql6 = "";
            string sql7 = "";

            if (pLoai==true)
            {
                // sql6 ends with a comma because it is spliced into the middle of the select list;
                // sql7 starts with AND because it follows the WHERE condition on mabn.
                sql6 = " bnn.taikhoanghi as taikhoan, bnn.ngaydk as ngayxoa, ";
                sql7 = " AND bnn.taikhoanghi = nv.taikhoan AND bnn.xoa = 0 ";
            }
            else
            {
                // Same column names as the other branch, so callers get one schema whichever pLoai
                // they pass.
                sql6 = " bnn.taikhoanxoa as taikhoan, bnn.ngayxoa, ";
                sql7 = " AND bnn.taikhoanxoa = nv.taikhoan AND bnn.xoa = 1 ";
            }

            // dmnhanvien is joined on the account column chosen above through the WHERE, so rows
            // whose account has no staff entry are dropped.
            string sql = " SELECT bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, nv.holot || ' ' || nv.ten as hoten, " + sql6 + "      bnn.madt, dt.tendt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk,       CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,      bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,  (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn,       bnn.tongps, bnn.ptthu, bnn.tongno as bntra,       bnn.dathu  FROM current.benhnhanno bnn,   current.dmbenhnhan bn, current.dmdoituong dt, current.dmnhanvien nv  WHERE bn.mabn = bnn.mabn " + sql7 + "   AND bnn.madt = dt.madt    ";

            cmd = new NpgsqlCommand(sql, conn);
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Same as GetNhatKyXoaNo, limited to one calendar month: the month and year of ngaydk when
        /// pLoai is true and of ngayxoa when it is false. The filter uses those dates, not the
        /// stored thangkt and namkt columns.
        /// </summary>
        public DataTable GetNhatKyXoaNoTheoThang(string pThangKT, string pNamKT, bool pLoai)
        {
            dt = new DataTable();

            da = new NpgsqlDataAdapter();

            string sql6 = "";
            string sql7 = "";

            if (pLoai == true)
            {
                sql6 = " bnn.taikhoanghi as taikhoan, bnn.ngaydk as ngayxoa, ";
                // Both branches use the parameter names pThangKT and pNamKT, so the parameters
                // added below fit either text.
                sql7 = " AND bnn.taikhoanghi = nv.taikhoan AND date_part('month',bnn.ngaydk) = :pThangKT AND date_part('year',bnn.ngaydk) = :pNamKT AND bnn.xoa = 0 ";
            }
            else
            {
                sql6 = " bnn.taikhoanxoa as taikhoan, bnn.ngayxoa, ";
                sql7 = " AND bnn.taikhoanxoa = nv.taikhoan AND date_part('month',bnn.ngayxoa) = :pThangKT AND date_part('year',bnn.ngayxoa) = :pNamKT AND bnn.xoa = 1 ";
            }

            string sql = " SELECT bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, nv.holot || ' ' || nv.ten as hoten,  " + sql6 + "      bnn.madt, dt.tendt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk,       CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,      bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,  (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn,       bnn.tongps, bnn.ptthu, bnn.tongno as bntra,       bnn.dathu  FROM current.benhnhanno bnn,   current.dmbenhnhan bn, current.dmdoituong dt, current.dmnhanvien nv  WHERE bn.mabn = bnn.mabn " + sql7 + "   AND bnn.madt = dt.madt            ";

            cmd = new NpgsqlCommand(sql, conn);
            // date_part returns a double, so month and year are passed as numbers: pThangKT '03'
            // becomes 3. Text that is not a number throws FormatException before the query runs.
            cmd.Parameters.Add(new NpgsqlParameter("pThangKT", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = Convert.ToDouble(pThangKT);
            cmd.Parameters.Add(new NpgsqlParameter("pNamKT", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = Convert.ToDouble(pNamKT);
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns registration details of patient pMaBN for visit pMaKB on day ngaykcb. The first
        /// branch takes the registration whose khambenh examination falls on that date in
        /// accounting month thangkt/namkt; the second takes a registration tied to a bnnoitru stay
        /// with toangoaitru 1, ngaytoangoaitru on that date, namvien 1 and ravien not 0. mathe
        /// falls back to bn.giayks when the card field is empty, and taikham is 1 when ngaytaikham
        /// is set.
        /// </summary>
        public DataTable GetBenhNhanXemChiTietNo(DateTime ngaykcb, string thangkt, string namkt, string pMaBN, string pMaKB)
        {
            dt = new DataTable();

            try
            {
                string sql = "";
                sql += " SELECT DISTINCT   bn.mabn, dk1.makb, dk1.maba, dk1.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, bn.diachi,";
                sql += "                   bn.gioitinh, CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
                sql += "                   dk1.tuoibn, dk1.tuoi, dk1.dvttuoi, dk1.luongtt, dk1.tienthu,   ";
                sql += "                    COALESCE(dk1.psphaitra,0) AS psphaitra, ";
                sql += "                   (CASE WHEN dk1.mathe = '' THEN bn.giayks ELSE dk1.mathe END) AS mathe, dk1.macc, dk1.themoi, ";
                sql += "                   (CASE WHEN dt.bhyt IN (0,4) THEN '' ELSE (CASE dk1.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                sql += "                   dk1.mabvdk, dk1.madv, dk1.maphong, '' AS kqcdoan, dk1.dathu, dk1.ttkham, dk1.taikham, dk1.toangoaitru, ";
                sql += "                   bn.maqg, dk1.ngaykb, dk1.cbsv, dk1.ptthu, dk1.vanchuyen, 0 as banle, dk1.tienthu_ktc, ";
                sql += "                   bn.noict, bn.diachinoict ";
                sql += " FROM ";
                sql += "    (SELECT        dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                sql += "                   dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong, ";
                sql += "                   dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, ";
                // In this branch toangoaitru is always false and ngaykb is the examination date;
                // the second branch fills both from bnnoitru.
                sql += "                   cast(0 AS boolean) AS toangoaitru, kb.ngaykcb::date as ngaykb, coalesce(dk.cbsv,0) as cbsv, ";
                sql += "                   dk.ptthu, dk.vanchuyen, coalesce(dk.tienthu_ktc,0) as tienthu_ktc ";
                sql += "        FROM       current.psdangky dk ";
                sql += "        LEFT JOIN  current.khambenh kb ON dk.makb = kb.makb AND dk.mabn = kb.mabn ";
                sql += "        WHERE      COALESCE(dk.tiepnhan,'')='' ";
                sql += "            AND    dk.xoa = 0 ";
                sql += "            AND    kb.ngaykcb::date = :ngaykcb ";
                sql += "            AND    kb.thangkt  = :thangkt ";
                sql += "            AND    kb.namkt = :namkt ";
                sql += "            AND    kb.xoa = 0 ";
                sql += "            AND    dk.mabn = :pMaBN AND dk.makb = :pMaKB ";
                // UNION, not UNION ALL, so a row produced identically by both branches appears
                // once.
                sql += "     UNION ";
                sql += "     SELECT        dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                sql += "                   dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong, ";
                sql += "                   dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, ";
                // toangoaitru is cast through integer to boolean; cbsv is 0 in this branch while
                // ptthu, vanchuyen and tienthu_ktc come from the stay.
                sql += "                   cast(toangoaitru::integer AS boolean) AS toangoaitru, nt.ngaytoangoaitru as ngaykb, 0 as cbsv, ";
                sql += "                   nt.ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc ";
                sql += "        FROM       current.psdangky dk, current.bnnoitru nt ";
                sql += "        WHERE      dk.mabn = nt.mabn ";
                sql += "            AND    dk.maba = nt.maba ";
                sql += "            AND    COALESCE(dk.tiepnhan,'')= '' ";
                sql += "            AND    dk.xoa = 0 ";
                sql += "            AND    nt.toangoaitru = 1 ";
                sql += "            AND    nt.ngaytoangoaitru::date = :ngaykcb ";
                sql += "            AND    nt.xoa = 0 ";
                sql += "            AND    nt.namvien = 1 ";
                sql += "            AND    nt.ravien <> 0 ";
                sql += "            AND    dk.mabn = :pMaBN AND dk.makb = :pMaKB ";
                sql += "    ) dk1 ";
                sql += "    RIGHT JOIN     current.dmbenhnhan bn ON dk1.mabn = bn.mabn   ";
                sql += "    LEFT JOIN      current.dmdoituong dt ON dk1.madt = dt.madt ";
                // The RIGHT JOIN alone would keep every patient, but this test needs a matched
                // dmdoituong row, which only a matched dk1 row can supply, so patients without a
                // qualifying registration are left out.
                sql += " WHERE     dt.bhyt in (0,1,2,4) ";
                sql += " ORDER BY ten ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("pMaBN", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaBN;
                cmd.Parameters.Add(new NpgsqlParameter("pMaKB", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaKB;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns the stay pMaBA of patient pMaBN with namvien 1, bhyt 0 to 2 and an empty
        /// tiepnhan, joined to its registration and to congno for tamung, which is 0 without a
        /// congno row. ngayrv shows the database's current date while the stay has no discharge
        /// date, and tuyen is blank only when both the card number and giayks are empty.
        /// </summary>
        public DataTable GetBenhNhanXemChiTietNoNoiTru(DateTime ngaylv, string thangkt, string namkt, string pMaBN,string pMaBA)
        {
            dt = new DataTable();
            // Seven days (168 hours) before ngaylv, with the time of day kept.
            DateTime dtngay = ngaylv.AddHours(-168);

            
            // thangkt and namkt must parse as Int16 and form a valid month, otherwise an exception
            // is thrown before any query runs; the previous month is derived as in GetThuNo.
            DateTime ngayCK = new DateTime(Convert.ToInt16(namkt), Convert.ToInt16(thangkt), 1, 0, 0, 0);
            DateTime lastMonth = ngayCK.AddMonths(-1);
            string thangTruoc = Convert.ToString(lastMonth.Month).PadLeft(2, '0');
            string namTruoc = Convert.ToString(lastMonth.Year);

            try
            {
                string sql = "";
                sql += " SELECT DISTINCT   bn.mabn, nt.maba, nt.soluu, nt.ravien, nt.ngayvv, ";
                sql += "                   (CASE WHEN nt.ngayrv is null THEN current_date ELSE nt.ngayrv END) as ngayrv, ";
                sql += "                   nt.makb, nt.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, ";
                sql += "                   CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, bn.diachi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                sql += "                   dk.tuoi, dk.dvttuoi, COALESCE(cn.tamung,0) AS tamung, dk.luongtt, dk.tienthu, ";
                sql += "                   nt.mabvdk, (CASE WHEN nt.mathe = '' THEN bn.giayks ELSE nt.mathe END) AS mathe, dk.macc, dk.themoi, ";
                sql += "                   (CASE WHEN nt.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE nt.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                sql += "                   nt.madv, nt.maphong, bn.maqg, nt.henrv, coalesce(nt.cbsv,0) as cbsv, ";
                sql += "                   nt.ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc,  ";
                sql += "                   bn.noict, bn.diachinoict ";
                sql += " FROM      current.dmbenhnhan bn, ";
                sql += "           current.psdangky dk, ";
                sql += "           current.dmdoituong dt, ";
                // congno is left-joined so a stay without a congno row is still returned; the
                // other tables are matched through the WHERE conditions.
                sql += "           current.bnnoitru nt LEFT JOIN current.congno cn ON nt.maba = cn.maba ";
                sql += " WHERE     nt.mabn = bn.mabn ";
                sql += "    AND    nt.mabn = dk.mabn ";
                sql += "    AND    nt.mabn = :pMaBN ";
                sql += "    AND    nt.maba = :pMaBA ";
                sql += "    AND    nt.maba = dk.maba ";
                sql += "    AND    nt.namvien = 1 ";
                sql += "    AND    dt.bhyt in (0,1,2) ";
                sql += "    AND    nt.madt = dt.madt ";
                sql += "    AND    COALESCE(dk.tiepnhan,'')='' ";
                sql += " ORDER BY  bn.ten ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("pMaBN", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaBN;
                cmd.Parameters.Add(new NpgsqlParameter("pMaBA", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaBA;
                cmd.Parameters.Add(new NpgsqlParameter("dtngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = dtngay;
                cmd.Parameters.Add(new NpgsqlParameter("thangtr", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangTruoc;
                cmd.Parameters.Add(new NpgsqlParameter("namtr", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namTruoc;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Builds benhnhanno candidate rows in the form chosen by iNoiTru (listed below):
        /// outpatient visits with charges on ngaylv, or for form 3 with cc48gio on a three-day
        /// window; inpatients discharged on ngaylv with ravien 2; or both. tongps is thanhtienbh +
        /// thanhtientp - thanhtienmg, plus thanhtiencv only when vanchuyen is 0, or for inpatients
        /// also when vanchuyen is 1 with tuyen 1. Settings are read through ClsThamSo.GetThamSo on
        /// every call, and a missing setting counts as an empty string.
        /// </summary>
        public DataTable GetGhiNoCoNoiTruTronVienNew(DateTime ngaylv, string thangkt, string namkt, decimal ptthanhtoan, int DaThuTienCK, decimal phantramtraituyen, int iNoiTru,int iGhiNoCLSThucHien)
        {
            //iNoiTru:
            //0: Ngoai tru
            //1: Noi tru
            //2: Ngoai tru & Noi tru
            //3: Ngoại trú bằng phiếu thu
            dt = new DataTable();

            da = new NpgsqlDataAdapter();
            
            
            // iGhiNoCLSThucHien 0 adds no condition on service lines; any other value adds the
            // dath rule below.
            var sqlghinocls = "";
            if (iGhiNoCLSThucHien == 0)
            {
                sqlghinocls = "";
            }
            else
            {
                // Services whose dmcls.thuchien is 1 count only when cd.dath is 1 or 2; all others
                // count when dath is 0, 1 or 2, with a NULL dath read as 0.
                sqlghinocls = " and case when COALESCE(cls.thuchien,0) in (1) then coalesce(cd.dath,0) in (1,2) else coalesce(cd.dath,0) in (0,1,2) end ";
            }

            // Default filter: day, month and year of cd.ngaykcb must equal those of ngaylv,
            // written into the text as integers, so the time of day is ignored.
            var sqlngaykcb_cls = " and date_part('day',cd.ngaykcb) = " + ngaylv.Day.ToString() +
                                 @"  and date_part('month',cd.ngaykcb) = " + ngaylv.Month.ToString() +
                                 @"  and date_part('year',cd.ngaykcb) = " + ngaylv.Year.ToString()+" ";

            // The same one-day filter for drug lines, on hd.ngayhd.
            var sqlngayhd_thuoc = " and date_part('day',hd.ngayhd) = " + ngaylv.Day.ToString() +
                                 @"  and date_part('month',hd.ngayhd) = " + ngaylv.Month.ToString() +
                                 @"  and date_part('year',hd.ngayhd) = " + ngaylv.Year.ToString()+" ";

            // A single space adds no condition; only the cc48gio case below gives it one.
            var sqlngaykcb_ttk = " ";


            // The window widens only when the setting is exactly "1" and iNoiTru is 3; every other
            // form keeps the one-day filters.
            if ((ClsThamSo.GetThamSo("cc48gio") ?? "") == "1") //ngày KCB trừ đi 2 ngày 
            { 
                if (iNoiTru == 3)
                {
                    // Charges from two days before ngaylv up to ngaylv, both ends included: ngaylv
                    // on day 10 covers days 8, 9 and 10.
                    sqlngaykcb_cls = " and cd.ngaykcb::date >= :ngaylv " +
                                        " + INTERVAL '-2 day' " + 
                                        " and cd.ngaykcb::date <= :ngaylv ";


                    sqlngayhd_thuoc = " and hd.ngayhd::date >= :ngaylv " +
                                        " + INTERVAL '-2 day' " + 
                                        " and hd.ngayhd::date <= :ngaylv ";

                    // Registrations must be dated exactly two days before ngaylv; AddDays crosses
                    // month and year ends, so ngaylv on the 1st checks the second-to-last day of
                    // the month before. The text starts with 'and' because it is appended to the
                    // ON condition of the inner join with psdangky, where charges of other
                    // registrations fail to match and are dropped.
                    sqlngaykcb_ttk = " and date_part('day',dk.ngaydk) = " + ngaylv.AddDays(-2).Day.ToString() +
                                 @" and date_part('month',dk.ngaydk) = " + ngaylv.AddDays(-2).Month.ToString() +
                                 @"  and date_part('year',dk.ngaydk) = " + ngaylv.AddDays(-2).Year.ToString() + " ";
                }
            }


            var sqlchkbntutruc = "";
            // A missing setting reads as an empty string, which differs from "0", so the dathu
            // rule applies unless dathutienck is set to "0".
            if ((ClsThamSo.GetThamSo("dathutienck") ?? "") != "0")
            {
                // For bhyt 0 service lines of kho 'KB' whose manv is NULL, which COALESCE turns
                // into the value tested for, only unpaid lines (dathu 0) count; every other line
                // counts when dathu is 0 or 1.
                sqlchkbntutruc = " and (case when (cls.kho = 'KB' " +
                " and COALESCE(cd.manv,'aaa') = 'aaa') and dt.bhyt = 0 " +
                " then cd.dathu = 0 " +
                " else cd.dathu in (0,1) end) ";
            }
            else
            {
                sqlchkbntutruc = "";
            }

            #region chuoi sql kcb-ngoai tru
            //Chuỗi sql ngoại trú
            var sqlct = "";
            var sqlctMaster = ""; 

            var sqlkhocapnhathuoc = "";
            // With vpnhathuoc "1" drug lines may come from any khocpc of dmkhocp with loai 1 and
            // khoaduoc 1 or 2; any other value, or none, keeps khoaduoc 1 only.
            if ((ClsThamSo.GetThamSo("vpnhathuoc") ?? "") == "1")
            {
                sqlkhocapnhathuoc =  " AND hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 ";
                sqlkhocapnhathuoc +=  "                   WHERE khocp2.loai = 1 and khocp2.khoaduoc IN (1,2)) "; 
            }
            else
            {
                sqlkhocapnhathuoc =  " AND hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 ";
                sqlkhocapnhathuoc +=  "                   WHERE khocp2.loai = 1 and khocp2.khoaduoc IN (1)) ";
            }


            var sqlnottkham= " ";
            // With ghinottkham "1" only registrations with a nonzero ttkham are taken; like
            // sqlngaykcb_ttk, the condition is appended to the ON clause of the psdangky join.
            if ((ClsThamSo.GetThamSo("ghinottkham") ?? "") == "1")
            {
                sqlnottkham += " and dk.ttkham <> 0 ";
            }
            else
            {
                sqlnottkham = "";
            }

            // Insured part of one drug line: for patients with bhyt 1 or 2 and lines with bhyt 1
            // whose kyhieu||loaitoa is not 'TVT2', thanhtienbhyt when giabhyt is positive, else
            // thanhtien; otherwise 0. It is summed as thanhtienbh and subtracted from thanhtien
            // for thanhtientp, so thanhtien 120000 with thanhtienbhyt 100000 gives 100000 and
            // 20000.
            var thanhtienbh_xbb_xbhyt = " (CASE WHEN dt.bhyt IN (1,2) AND hd.bhyt=1 AND COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)<>'TVT2' THEN " +
                                                   "  (CASE WHEN COALESCE(hd.giabhyt,0)>0 THEN hd.thanhtienbhyt ELSE hd.thanhtien END) ELSE 0 END) ";



            // Outpatient half: drug lines (loaixn 'xbb', xoa 0, noitru 0, soluong above 0, kyhieu
            // not 'TMO', not 'TVT1', from the chosen stores) and filtered service lines of
            // accounting month thangkt/namkt and the day filter are totalled per mabn and makb.
            // For services, thanhtiencv holds the insured part of kho 'CV' items, kept out of
            // thanhtienbh. Totals are inner-joined to psdangky on makb or maba, so charges without
            // a matching registration drop out; thucthu is tamung + thu - chi - miengiam - thatthu
            // from congno.
            sqlct = " select distinct cphi.mabn, cphi.makb, cphi.thanhtienbh,  cphi.thanhtientp, cphi.thanhtienmg  , cphi.thanhtiencv "+
                               ", (coalesce(cn.tamung,0) + coalesce(cn.thu,0) - coalesce(cn.chi,0) - coalesce(cn.miengiam,0) - coalesce(cn.thatthu,0)) as thucthu "+
                               "  , coalesce(dk.vanchuyen,0)  , dk.madt, dt.tendt, dk.madv, dv.tendv "+
                               "  , dk.tuyen, dk.tuoi, dk.mathe, bn.holot, bn.ten "+
                               "  , COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) As ptthu "+
                               "  , ((cphi.thanhtienbh + cphi.thanhtientp - cphi.thanhtienmg + cphi.thanhtiencv*(case when COALESCE(dk.vanchuyen,0) = 0 then 1 else 0 end))) as tongps "+
                               "  , (((case when dt.bhyt = 0 then 0 "+
                               "  when dt.bhyt = 2 and COALESCE(dk.tuyen,0) = 0 then 0 "+
                               "  when dt.bhyt = 2 and COALESCE(dk.tuyen,0) = 1 then ((COALESCE(dk.ptthu,0)-COALESCE(dk.ptngansach,0)) * 0.01 * cphi.thanhtienbh) "+
                               "  when dt.bhyt = 1 and COALESCE(dk.tuyen,0) = 0 then (COALESCE(dk.ptthu,0)-COALESCE(dk.ptngansach,0))*0.01*cphi.thanhtienbh*(case when (cphi.thanhtienbh >= :ptthanhtoan) then 1 else 0 END) "+
                               "  when dt.bhyt = 1 and COALESCE(dk.tuyen,0) = 1 then (COALESCE(dk.ptthu,0)-COALESCE(dk.ptngansach,0))* 0.01 * cphi.thanhtienbh end "+
                               "  ) + cphi.thanhtientp - cphi.thanhtienmg + cphi.thanhtiencv*(case when COALESCE(dk.vanchuyen,0) = 0 then 1 else 0 end)) "+
                               "    - (coalesce(cn.tamung,0) + coalesce(cn.thu,0) - coalesce(cn.chi,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) "+
                               "    ) as bntra "+
                               "  , (CASE WHEN bn.gioitinh = 0 THEN 'Nữ ' ELSE 'Nam' END) as gtinh "+
                               "  , dk.tuoi, dk.dvttuoi, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn  "+
                               "   , dk.ngaydk, dk.thangkt, dk.namkt,dk.madv "+
                               "  , true AS chon, 0 as loaibn   "+

                               "  from   (  "+
                     " select thu.mabn, "+
                     "  thu.makb, sum(thanhtienbh) as thanhtienbh, "+
                     "  sum(thanhtientp) as thanhtientp,  "+
                     " sum(thanhtiencv) as thanhtiencv,sum(thanhtienmg) as thanhtienmg  "+
                     " from   (  "+
                     " select hd.mabn as mabn, hd.makh as makb  , SUM("+ thanhtienbh_xbb_xbhyt +") AS thanhtienbh  , SUM(hd.thanhtien - "+
                              thanhtienbh_xbb_xbhyt +") AS thanhtientp  , 0 as thanhtienmg, 0 as thanhtiencv  from current.pshdxn hd "+
                     " left join current.dmdoituong dt on hd.madt = dt.madt "+
                     "   where hd.thangkt = :thangkt and hd.namkt = :namkt " +
                                   sqlngayhd_thuoc+"" +
                                  " and hd.xoa = 0  " +
                                  " and hd.noitru = 0  "+
                                  " and hd.loaixn = 'xbb'  " +
                                  " AND     COALESCE(hd.kyhieu,'') <> 'TMO' "+
                                  " AND     (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' " +
                                  " and hd.soluong > 0  " +

                                  sqlkhocapnhathuoc+
                          "group by hd.mabn, "+
                          "  hd.makh "+

                          "  union all "+

                          " select cd.mabn as mabn, cd.makb as makb  , sum(cd.soluong*cd.bhyt*cd.giabh*(case when dt.bhyt = 0 then 0 else 1 end)*(case when cls.kho = 'CV'"+
                               " then 0 else 1 end)) as thanhtienbh  , sum((cd.soluong*cd.dongia - "+
                               " cd.soluong*cd.bhyt*cd.giabh*(case when dt.bhyt = 0 then 0 else 1 end))) as thanhtientp  , sum(coalesce(cd.thanhtienmg,0)) as thanhtienmg  , sum(cd.soluong*cd.bhyt*cd.giabh*(case when cls.kho = 'CV' then 1 else 0 end)*(case when dt.bhyt = 0 then 0 else 1 end)) as thanhtiencv"+
                          "  from current.chidinhcls cd  "+
                          "  left join current.dmdoituong dt on cd.madt = dt.madt "+
                          "  left join current.dmcls cls on cd.macls = cls.macls "+
                          "  where cd.thangkt = :thangkt "+
                                 " and cd.namkt = :namkt " + sqlngaykcb_cls + " "+
                                 " and cd.xoa = 0 " +
                                 sqlghinocls +
                                 " and cd.noitru = 0  "+
                               "   and dt.bhyt in (0,1,2) " +
                                 sqlchkbntutruc +
                                 " and (COALESCE(cd.maba,'')='' OR COALESCE(cd.maba,'')<>'' AND cd.bant=1) "+
                          "  group by cd.mabn, cd.makb " +

                          "   ) as thu  group by thu.mabn, thu.makb  "+

                          "  ) as cphi "+
                          "  left join current.congno cn on (cn.mabn = cphi.mabn and (cn.makb = cphi.makb or cn.maba = cphi.makb)) "+
                          "  inner join current.psdangky dk on (cphi.mabn = dk.mabn and (cphi.makb = dk.makb or cphi.makb = coalesce(dk.maba,'')) "+
                                                             "  and (coalesce(dk.maba,'') = '' or (dk.maba like 'N%' AND COALESCE(dk.bant,0)=1) )) " +

                                                              sqlnottkham+
                                                              sqlngaykcb_ttk +
                          "  left join current.dmbenhnhan bn on (cphi.mabn = bn.mabn) "+
                          "  left join current.dmchucai chucai on (dk.macc = chucai.macc and chucai.moi = 1 and substr(dk.mathe,3,1) = chucai.maql)  "+
                          "  left join current.dmdoituong dt on dk.madt = dt.madt "+
                          "  left join current.dmdonvi dv on (dk.madv = dv.madv and dv.loaidv = 1) "+
                          "  left join current.khambenh kb on (dk.mabn = kb.mabn and dk.makb = kb.makb and dk.maphong = kb.maphong) ";
            #endregion


            #region chuoi sql noi tru



            // Inpatient half: drug and service lines of stays whose ngayrv falls on ngaylv and
            // whose ravien is 2 are totalled per mabn and maba. Drug lines count positive for
            // 'xbb' and negative for any other loaixn, and only lines whose drug has a dmkho row
            // for the issuing store are kept. tongthu sums thucthuct of thuchi rows with loai
            // 'pt', 'ttu' or 'tu', tongchi those with 'pc', and miengiam comes from congno. Stays
            // already in benhnhanno with xoa 0 on any date are skipped.
            var sqlnoitru = " select cphi.mabn, cphi.makb, coalesce(cphi.thanhtienbh,0) as thanhtienbh  ,"+
    " coalesce(cphi.thanhtientp,0) as thanhtientp, coalesce(cphi.thanhtienmg,0) as thanhtienmg, coalesce(cphi.thanhtiencv,0) as thanhtiencv "+
 " , (coalesce(tc1.tongthu,0) - coalesce(tc1.tongchi,0) - coalesce(tc1.miengiam,0)) as thucthu "+
 " , coalesce(nt2.vanchuyen,0)  , nt2.madt, dt.tendt, nt2.madv, dv2.tendv "+
 " , nt2.tuyen, dk.tuoi, nt2.mathe, bn.holot, bn.ten "+
" , COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0) AS ptthu "+ 
 " , ((coalesce(cphi.thanhtienbh,0) + coalesce(cphi.thanhtientp,0) - coalesce(cphi.thanhtienmg,0) + coalesce(cphi.thanhtiencv,0)*(case when (COALESCE(nt2.vanchuyen,0) = 0 OR(COALESCE(nt2.vanchuyen,0) = 1 and COALESCE(nt2.tuyen,0) = 1)) then 1 else 0 end))) as tongps "+
 " , round(((0-(coalesce(tc1.tongthu,0) - coalesce(tc1.tongchi,0) - coalesce(tc1.miengiam,0)) "+
 "  +  case when dt.bhyt = 0 then 0 "+
 "  when dt.bhyt = 2 and COALESCE(nt2.tuyen,0) = 0 then 0 "+
 "  when dt.bhyt = 2 and COALESCE(nt2.tuyen,0) = 1 then ((COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0))*0.01 * coalesce(cphi.thanhtienbh,0)) "+
 "  when dt.bhyt = 1 and COALESCE(nt2.tuyen,0) = 0 then (COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0))*0.01*coalesce(cphi.thanhtienbh,0)*(case when(coalesce(cphi.thanhtienbh,0) >= :ptthanhtoan) then 1 else 0 END) "+
 "  when dt.bhyt = 1 and COALESCE(nt2.tuyen,0) = 1 then (COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0))*0.01 * coalesce(cphi.thanhtienbh,0) end " +
 "  ) + coalesce(cphi.thanhtientp,0) - coalesce(cphi.thanhtienmg,0) + coalesce(cphi.thanhtiencv,0)*(case when (COALESCE(nt2.vanchuyen,0) = 0 "+
 "  OR(COALESCE(nt2.vanchuyen,0) = 1 and COALESCE(nt2.tuyen,0) = 1))  then 1 else 0 end)),0) as bntra "+
 "  , (CASE WHEN bn.gioitinh = 0 THEN 'Nữ ' ELSE 'Nam' END) as gtinh "+
 "  , dk.tuoi, dk.dvttuoi, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn   "+
 "  , :ngaylv as ngaydk, nt2.thangkt, nt2.namkt,dk.madv   "+
 "  , true AS chon, 1 as loaibn    "+
 "  from   (  "+
 "  select thu.mabn, thu.makb, sum(coalesce(thanhtienbh,0)) as thanhtienbh, sum(coalesce(thanhtientp,0)) as thanhtientp, sum(coalesce(thanhtiencv,0)) as thanhtiencv,sum(coalesce(thanhtienmg,0)) as thanhtienmg  "+
 "  from   (  "+
 "  select hd.mabn as mabn, hd.makh as makb  , coalesce(sum((case when hd.loaixn = 'xbb' then 1 else -1 end)*hd.thanhtien*(case when dt.bhyt = 0 then 0 else 1 end)*hd.bhyt),0) as thanhtienbh"+
 "  , coalesce(sum((case when hd.loaixn = 'xbb' then 1 else -1 end)*hd.thanhtien-hd.thanhtien*(case when dt.bhyt = 0 then 0 else 1 end)*hd.bhyt*(case when hd.loaixn = 'xbb' then 1 else -1 end)*(case when hd.toacon = 1 and hd.bhyt = 1 then 0 else 1 end)),0) as thanhtientp  "+
 "  , 0 as thanhtienmg, 0 as thanhtiencv  from current.pshdxn hd  "+
" left join current.dmkho kho on kho.makho = hd.khochan "+
 "  left join current.dmthuoc dm on dm.mahh = hd.mahh "+
 "  left join current.dmdoituong dt on hd.madt = dt.madt  "+
 "  left join current.bnnoitru nt1 on nt1.mabn = hd.mabn and nt1.maba = hd.makh  "+
 "  where dm.mahh = kho.mahh     "+
 " and date_part('day',nt1.ngayrv) = " + ngaylv.Day.ToString() +
 " and date_part('month',nt1.ngayrv) = " + ngaylv.Month.ToString() +
 " and date_part('year',nt1.ngayrv) = " + ngaylv.Year.ToString() +
 "  and nt1.ravien = 2  "+
 "        and hd.xoa = 0 "+
 " and hd.noitru = 1  "+
 " and dt.bhyt in (0,1,2)  "+
 " and not (hd.loaitoa = 1 and coalesce(hd.kyhieu,'') = 'TVT') "+      
 " and COALESCE(hd.kyhieu,'')<>'TMO' " +
 " group by hd.mabn, hd.makh  "+

 " union all "+

 " select cd.mabn as mabn, cd.maba as maba  "+
 "   , coalesce(sum(cd.soluong*cd.bhyt*cd.giabh*(case when dt.bhyt = 0 then 0 else 1 end)*(case when cls.kho = 'CV' "+
 "then 0 else 1 end)),0) as thanhtienbh  "+
 "  , coalesce(sum((cd.soluong*cd.dongia - cd.soluong*cd.bhyt*cd.giabh*(case when dt.bhyt = 0 then 0 else 1 end))*(case when cd.toacon = 1 and cd.bhyt = 1 then 0 else 1 end)),0) as thanhtientp  , "+
 "    coalesce(sum(coalesce(cd.thanhtienmg,0)),0) as thanhtienmg  , "+
 "    coalesce(sum(cd.soluong*cd.bhyt*cd.giabh*(case when cls.kho = 'CV' then 1 else 0 end)*(case when dt.bhyt = 0 then 0 else 1 end)),0) as thanhtiencv  "+
 " from current.chidinhcls cd  "+
 " left join current.dmdoituong dt on cd.madt = dt.madt "+
 " left join current.dmcls cls on cls.macls = cd.macls  "+
 " left join current.bnnoitru nt on nt.mabn = cd.mabn and nt.maba = cd.maba  "+
 " where cd.xoa = 0 "+
 " and date_part('day',nt.ngayrv) = " + ngaylv.Day.ToString() +
 " and date_part('month',nt.ngayrv) = " + ngaylv.Month.ToString() +
 " and date_part('year',nt.ngayrv) = " + ngaylv.Year.ToString() +
 "  and nt.ravien = 2  "+
 " and cd.noitru = 1  "+
 " and dt.bhyt in (0,1,2) " +
 " group by cd.mabn, cd.maba  "+

 "  ) as thu  group by thu.mabn, thu.makb  "+
 "  ) as cphi  "+
" left join (select tc.mabn, tc.makb "+
" , coalesce(sum(coalesce((case when tc.loai in ('pt', 'ttu', 'tu') then tc.thucthuct else 0 end),0)),0) as tongthu "+
" , coalesce(sum(case when tc.loai = 'pc' then coalesce(tc.thucthuct,0) else 0 END),0) as tongchi "+
" , coalesce(cn.miengiam,0) as miengiam  "+
" from current.thuchi tc "+
" left join current.congno cn on cn.mabn = tc.mabn and cn.maba = tc.makb "+
" where tc.xoa = 0  "+
                 " and cn.xoa = 0  " +
                 "  group by tc.mabn, tc.makb, coalesce(cn.miengiam,0) "+
                 " ) tc1 on cphi.mabn = tc1.mabn and cphi.makb = tc1.makb "+
                 " left join current.psdangky dk on (cphi.mabn = dk.mabn and (cphi.makb = dk.makb or cphi.makb = dk.maba)) "+
                 " left join current.bnnoitru nt2 on dk.mabn = nt2.mabn and dk.makb = nt2.makb and dk.maba = nt2.maba "+
                 " left join current.dmdonvi dv2 on nt2.madv = dv2.madv "+
                 " left join current.dmbenhnhan bn on (cphi.mabn = bn.mabn) "+
                 " left join current.dmchucai chucai on nt2.macc = chucai.macc and chucai.moi = 1 and substr(nt2.mathe,3,1) = chucai.maql  "+
                 " left join current.dmdoituong dt on nt2.madt = dt.madt "+
                 " where round(((0-(coalesce(tc1.tongthu,0) - coalesce(tc1.tongchi,0) - coalesce(tc1.miengiam,0)) "+
                 "  +  case when dt.bhyt = 0 then 0 "+
                 "  when dt.bhyt = 2 and COALESCE(nt2.tuyen,0) = 0 then 0 "+
                 "  when dt.bhyt = 2 and COALESCE(nt2.tuyen,0) = 1 then ((COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0))*0.01 * coalesce(cphi.thanhtienbh,0)) "+
                 "  when dt.bhyt = 1 and COALESCE(nt2.tuyen,0) = 0 then (COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0))*0.01*coalesce(cphi.thanhtienbh,0)*(case when (coalesce(cphi.thanhtienbh,0) >= :ptthanhtoan) then 1 else 0 END) "+
                 "  when dt.bhyt = 1 and COALESCE(nt2.tuyen,0) = 1 then (COALESCE(nt2.ptthu,0)-COALESCE(nt2.ptngansach,0))*0.01 * coalesce(cphi.thanhtienbh,0) end "+
                 "  ) + coalesce(cphi.thanhtientp,0) - coalesce(cphi.thanhtienmg,0) + coalesce(cphi.thanhtiencv,0)*(case when (COALESCE(nt2.vanchuyen,0) = 0 "+
                 "  OR(COALESCE(nt2.vanchuyen,0) = 1 and COALESCE(nt2.tuyen,0) = 1))  then 1 else 0 end)),0)> 0 "+
                 "    AND cphi.makb NOT IN "+
                 "               (SELECT bnn.makb FROM current.benhnhanno bnn "+
                 "                WHERE bnn.xoa = 0) ";

#endregion

            // iNoiTru 0 or 3 runs the outpatient text alone, 1 the inpatient text, and any other
            // value both. The two halves list the same 30 columns in the same order, as UNION ALL
            // needs, so a column added to one must be added to the other at the same position;
            // loaibn 0 or 1 tells the rows apart.
            if (iNoiTru == 0 || iNoiTru == 3)
                sqlctMaster = sqlct;
            else if (iNoiTru == 1)
                sqlctMaster = sqlnoitru;
            else
                sqlctMaster = sqlct+" union all "+sqlnoitru;

           

            cmd = new NpgsqlCommand(sqlctMaster, conn);
            // ngaylv is sent as a date; inpatient rows return it as ngaydk, and the cc48gio window
            // uses it for its interval arithmetic.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            // In both halves ptthanhtoan is a threshold: for bhyt 1 and tuyen 0 the share (ptthu -
            // ptngansach)% of thanhtienbh is added only when thanhtienbh reaches it. Outpatient
            // example: ptthu 20, ptngansach 0, thanhtienbh 300000, thanhtientp 50000 and no
            // reduction, CV part or payments give bntra 110000 when ptthanhtoan is 200000, and
            // 50000 when it is 400000. Outpatient rows are not filtered on bntra, so zero or
            // negative values can come back; inpatient bntra is rounded to whole units and must
            // exceed 0.
            cmd.Parameters.Add(new NpgsqlParameter("ptthanhtoan", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = ptthanhtoan;
            cmd.Parameters.Add(new NpgsqlParameter("phantramtraituyen", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = phantramtraituyen;


            da.SelectCommand = cmd;

            try
            {
                // Fill runs whichever text was chosen, so the result's columns are the 30 shared
                // by both halves.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
    }
}
