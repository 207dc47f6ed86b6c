/*
 * Reads rows from PostgreSQL tables in the current schema (psdangky or fpsdangky, khambenh,
 * dmbenhnhan, dmdoituong, bnnoitru, chungtu, pshdxn, chidinhcls) into DataTables, and sets dathu,
 * tienck and tienskb on psdangky rows matched by makb. Every method uses the one connection from
 * LibraryApp.ClsConnection.conn and overwrites the shared fields cmd, da, dt, trans and psdangky,
 * so those fields only reflect the latest call. Query methods build SQL by concatenation, bind
 * values as named ":" parameters and fill a new DataTable. Each write comes in two forms: one
 * opens and commits its own transaction, the other runs inside a transaction passed in and leaves
 * commit or rollback to whoever owns it.
 */
using System;
using Npgsql;
using HosFees.DataAccess.Entities;
using System.Data;
using PreMonth;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// Lấy dữ liệu Bệnh Nhân ngoại trú
    /// </summary>
    public class BNNgoaiTru
    {
        // Khai báo các đối tượng thao tác cơ sở dữ liệu
        private NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        /// <summary>
        /// Used only by the Update, Delete and UpdateTienCK overloads that open their own
        /// transaction; BeginTransaction on conn needs the connection to be open already.
        /// </summary>
        private NpgsqlTransaction trans;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        /// <summary>
        /// Each query method assigns a fresh DataTable here before filling it, so tables returned
        /// by earlier calls are not cleared by later ones.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// Holds the last entity cast in Update or Delete; the cast throws InvalidCastException for
        /// any IEntity that is not a PsDangKy.
        /// </summary>
        private PsDangKy psdangky;

        #region BỆNH NHÂN NGOẠI TRÚ
        /// <summary>
        /// Returns rows for ngaykcb within the thangkt/namkt period: psdangky rows joined to
        /// khambenh, plus bnnoitru rows with toangoaitru = 1 on that date, plus chungtu rows when
        /// iBanLe is 1 or the vpnhathuoc parameter is 1. cc48gio widens the khambenh date and
        /// period filters described below.
        /// </summary>
        public DataTable GetBenhNhan(DateTime ngaykcb, string thangkt, string namkt, int iBanLe, bool cc48gio)
        {
            dt = new DataTable();
            // Stays empty unless the chungtu branch is wanted; it is appended after the main WHERE
            // clause at the end of the query text.
            string banle = "";
            // Prefixing "0" turns an empty or null parameter value into "0", so the result is 0; a
            // value of "1" becomes "01" and parses to 1. A non-numeric value makes Convert.ToInt16
            // throw.
            int vpnhathuoc = Convert.ToInt16("0" + LibraryApp.ClsThamSo.GetThamSo("vpnhathuoc"));
            // Filter on chungtu.loaitoa used only inside the chungtu branch: loaitoa = 1 by
            // default, loaitoa = 0 when vpnhathuoc is 1.
            string sloaitoa = " AND ct.loaitoa = 1 ";
            if (vpnhathuoc == 1)
            {
                sloaitoa = " AND ct.loaitoa = 0 ";
            }

            // Banle
            if (iBanLe == 1 || vpnhathuoc == 1)
            {
                // The UNION ALL branch must list the same 38 columns in the same order and
                // compatible types as the main SELECT. Column names come from the first SELECT, so
                // the third slot (ct.makh aliased makb) surfaces as maba, and each of these rows
                // carries banle = 1 while main rows carry 0.
                banle += " UNION ALL ";
                // makh fills mabn, makb and maba alike, and madt is the fixed text '06' with tendt
                // 'Thu phí'; these rows never pass through dmdoituong, so the bhyt filter on the
                // main query does not apply to them.
                banle += " SELECT    ct.makh as mabn, ct.makh as makb, ct.makh as makb, '06' as madt, 'Thu phí' AS tendt, ";
                banle += "           0 as bhyt, ct.tenkhbl AS holot, '' AS ten, ct.diachibl, ";
                banle += "           ct.gioitinhbl,  CASE ct.gioitinhbl WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh,";
                // Age text is the number plus a unit suffix: dvttuoibl 2 gives 'Th', 3 gives
                // 'ngay', anything else nothing; tuoibl 5 with unit 2 yields '5 Th'. The main
                // query below uses 'Ng' for unit 3, so the suffix differs by row source.
                banle += "           ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                banle += "           ct.tuoibl as tuoi, ct.dvttuoibl as dvttuoi, 0 AS luongtt, 0 AS tienthu, 1 AS psphaitra, ";
                banle += "           '' as mathe, '' as macc, 1 AS themoi,  ";
                banle += "           '' AS tuyen, ";
                banle += "           '' AS mabvdk, ct.madv, '' AS maphong, '' AS kqcdoan, COALESCE(ct.dathu,0) as dathu, 0 AS ttkham, ct.taikham, cast(0 AS boolean) AS toangoaitru, ";
                banle += "           'VN' AS maqg, 1 AS banle, ct.ngayhd as ngaykb, 0 as cbsv, 100 as ptthu, 0 as vanchuyen, ";
                banle += "           0 as tienthu_ktc,   ' ' as noict, ct.diachibl as diachinoict ";
                banle += " FROM      current.chungtu ct ";
                banle += " WHERE     ct.xoa = 0 ";
                banle += "   AND     ct.loaixn = 'xbl' ";
                banle += "   " + sloaitoa;
                // Matches chungtu rows by the date part of ngayhd against the same :ngaykcb
                // parameter as the main query.
                banle += "   AND     ct.ngayhd::date = :ngaykcb ";
            } // Banle

            // r1 limits khambenh rows by date. With cc48gio, see below; otherwise, when the
            // ratoatruoc parameter equals "1", giokb's date is compared when giokb is present and
            // ngaykcb's date when it is null; in every other case ngaykcb's date must equal
            // :ngaykcb.
            string r1 = "";
            if (cc48gio)
            {
                // Rows with tinhtrang = 1 must fall on the exact day; all other rows are accepted
                // from :ngaykcbcc onward with no upper bound. For ngaykcb = the 10th, ngaykcbcc is
                // the 8th, so a visit dated the 8th, 9th, 10th or later qualifies.
                r1 = " AND CASE WHEN kb.tinhtrang = 1 THEN kb.ngaykcb::date = :ngaykcb ELSE kb.ngaykcb::date >= :ngaykcbcc END ";
            }
            else if (LibraryApp.ClsThamSo.GetThamSo("ratoatruoc") == "1")
                r1 = " AND CASE WHEN kb.giokb is NULL THEN kb.ngaykcb::date = :ngaykcb ELSE kb.giokb::date = :ngaykcb END ";
            else
                r1 = " AND kb.ngaykcb::date = :ngaykcb ";
            string r2 = "";
            // Only the Thang and Nam properties of this object are read, bound as :thangtruoc and
            // :namtruoc; they matter only when cc48gio adds a second accepted period.
            PreMonth.PreMonth premonth = new PreMonth.PreMonth(namkt, thangkt);
            if (cc48gio)
            {
                r2 = "";
                // With cc48gio a khambenh row passes if it belongs to either the thangkt/namkt
                // period or the thangtruoc/namtruoc period, so a 48-hour window crossing a period
                // boundary is not cut off.
                r2 += " AND (     (kb.thangkt  = :thangkt AND kb.namkt = :namkt) ";
                r2 += "           or ";
                r2 += "           (kb.thangkt  = :thangtruoc AND kb.namkt = :namtruoc) ";
                r2 += "      ) ";
            }
            else
                r2 = " AND kb.thangkt  = :thangkt AND kb.namkt = :namkt ";
            try
            {
                string s = "";
                s += " SELECT DISTINCT   bn.mabn, dk1.makb, dk1.maba, dk1.madt, dt.tendt, ";
                s += "                   dt.bhyt, bn.holot, bn.ten, bn.diachi,";
                s += "                   bn.gioitinh, CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
                s += "                   dk1.tuoibn, dk1.tuoi, dk1.dvttuoi, dk1.luongtt, dk1.tienthu, COALESCE(dk1.psphaitra,0) AS psphaitra, ";
                // An empty mathe is replaced by bn.giayks; a null mathe is not equal to '' and
                // stays null.
                s += "                   (CASE WHEN dk1.mathe = '' THEN bn.giayks ELSE dk1.mathe END) AS mathe, dk1.macc, dk1.themoi, ";
                // tuyen text is empty for bhyt 0 or 4; otherwise tuyen 0 gives 'Cùng tuyến' and
                // any other value, including null, gives 'Trái tuyến'.
                s += "                   (CASE WHEN dt.bhyt IN (0,4) THEN '' ELSE (CASE dk1.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                s += "                   dk1.mabvdk, dk1.madv, dk1.maphong, '' AS kqcdoan, dk1.dathu, dk1.ttkham, dk1.taikham, dk1.toangoaitru, ";
                s += "                   bn.maqg, 0 AS banle, dk1.ngaykb, dk1.cbsv, dk1.ptthu, dk1.vanchuyen, ";
                s += "                   dk1.tienthu_ktc,  bn.noict, bn.diachinoict  ";
                s += " FROM ";
                // First branch of dk1: although khambenh is LEFT JOINed, the r1, r2 and kb.xoa
                // conditions in WHERE reject rows with no khambenh match, so only psdangky rows
                // with a qualifying visit remain. GROUP BY over every dk column collapses several
                // qualifying visits into one row whose ngaykb is the latest visit date, which
                // matters when cc48gio admits more than one day.
                s += "       (SELECT     dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi, ";
                s += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
                s += "                   dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong, ";
                s += "                   dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, ";
                s += "                   cast(0 AS boolean) AS toangoaitru, max(kb.ngaykcb::date) as ngaykb, coalesce(dk.cbsv,0) as cbsv, ";
                s += "                   dk.ptthu, dk.vanchuyen, coalesce(dk.tienthu_ktc,0) as tienthu_ktc ";
                s += "        FROM       current.psdangky dk ";
                s += "        LEFT JOIN  current.khambenh kb ON dk.makb = kb.makb AND dk.mabn = kb.mabn ";
                // Only rows whose tiepnhan is null or empty are taken.
                s += "        WHERE      COALESCE(dk.tiepnhan,'')='' ";
                s += "            AND    dk.xoa = 0 ";
                s += "            " + r1;
                s += "            " + r2;
                s += "            ";
                s += "            AND    kb.xoa = 0 ";
                s += "        GROUP BY    dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi, ";
                s += "                    dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong, ";
                s += "                    dk.dathu, dk.ttkham, dk.ngaytaikham, dk.cbsv, dk.ptthu, dk.vanchuyen, ";
                s += "                    dk.tienthu_ktc ";

                // Plain UNION removes rows that are identical across both branches of dk1.
                s += "     UNION ";

                // Second branch of dk1: bnnoitru rows with toangoaitru = 1 exactly on :ngaykcb,
                // namvien = 1 and ravien <> 0, paired with psdangky on mabn and maba. Identity
                // columns come from nt and money columns from dk; ngaykb is ngaytoangoaitru, and
                // r1/r2 are not applied here.
                s += "     SELECT        nt.mabn, nt.makb, nt.maba, nt.madt, nt.mathe, nt.macc, dk.tuoi, dk.dvttuoi, ";
                s += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
                s += "                   nt.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, nt.tuyen, nt.mabvdk, nt.madv, dk.maphong, ";
                s += "                   dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, ";
                s += "                   cast(toangoaitru::integer AS boolean) AS toangoaitru, nt.ngaytoangoaitru as ngaykb, 0 as cbsv, ";
                s += "                   nt.ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc ";
                s += "        FROM       current.psdangky dk, current.bnnoitru nt ";
                s += "        WHERE      dk.mabn = nt.mabn ";
                s += "            AND    dk.maba = nt.maba ";
                s += "            AND    COALESCE(dk.tiepnhan,'')= '' ";
                s += "            AND    dk.xoa = 0 ";
                s += "            AND    nt.toangoaitru = 1 ";
                s += "            AND    nt.ngaytoangoaitru = :ngaykcb ";
                s += "            AND    nt.xoa = 0 ";
                s += "            AND    nt.namvien = 1 ";
                s += "            AND    nt.ravien <> 0 ";
                s += "    ) dk1 ";
                // The WHERE on dt.bhyt after these joins drops dmbenhnhan rows that have no dk1
                // match, because their dt.bhyt is null, so the RIGHT JOIN keeps only matched
                // patients.
                s += "    RIGHT JOIN     current.dmbenhnhan bn ON dk1.mabn = bn.mabn ";
                s += "    LEFT JOIN      current.dmdoituong dt ON dk1.madt = dt.madt ";
                s += " WHERE dt.bhyt in (0,1,2,4) ";
                s += banle;
                // ORDER BY applies to the whole result including the chungtu rows; those have ten
                // = '' and so come before named rows.
                s += " ORDER BY ten ";
                cmd = new NpgsqlCommand(s, conn);
                // All six parameters are bound on every call; :ngaykcbcc, :thangtruoc and
                // :namtruoc are referenced in the text only when cc48gio is true.
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                // Subtracting 48 hours and sending the value as a Date gives the calendar day two
                // days earlier, whatever time of day ngaykcb carries.
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcbcc", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb.AddHours(-48);
                cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString(premonth.Thang);
                cmd.Parameters.Add(new NpgsqlParameter("namtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString(premonth.Nam);

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // DbDataAdapter.Fill opens a closed connection for the query and closes it again
                // afterwards; an already open connection is left open.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is caught and rethrown; other exceptions propagate as they
                // are.
                throw ex;
            }
            return dt;
        }
        #endregion BỆNH NHÂN NGOẠI TRÚ

        #region BỆNH NHÂN PHÒNG KHÁM
        /// <summary>
        /// Single-query form: psdangky rows with a khambenh visit on ngaykcb in the thangkt/namkt
        /// period, with no bnnoitru or chungtu branch. Unlike GetBenhNhan it fills kqcdoan from the
        /// visit and takes ngaykb straight from kb.ngaykcb.
        /// </summary>
        public DataTable GetBenhNhanPK(DateTime ngaykcb, string thangkt, string namkt)
        {
            dt = new DataTable();
            try
            {
                string sql = "";
                sql += " SELECT DISTINCT   bn.mabn, dk.makb, dk.maba, dk.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, bn.diachi,";
                sql += "                   bn.gioitinh, CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
                // Here unit 3 gives the suffix 'ngay'; age 3 with unit 3 reads '3 ngay'.
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                sql += "                   dk.tuoi, dk.dvttuoi, dk.mathe, dk.macc, dk.themoi, ";
                sql += "                   dk.luongtt, dk.tienthu, dk.mabvdk, dk.madv, dk.maphong, ";
                sql += "                   (CASE WHEN dt.bhyt IN (0,4) THEN '' ELSE (CASE dk.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                // kqcdoanp is appended after ' / ' only when it is non-empty and not null, so 'A'
                // and 'B' give 'A / B' and 'A' with null gives 'A'. A null kqcdoan makes the whole
                // value null, since || with null yields null in PostgreSQL.
                sql += "                   (kb.kqcdoan || (CASE WHEN kb.kqcdoanp <> '' AND kb.kqcdoanp NOTNULL THEN ' / ' || kb.kqcdoanp ELSE '' END)) As kqcdoan, ";
                sql += "                   dk.dathu, dk.ttkham, 0 AS banle, kb.ngaykcb::date as ngaykb, dk.cbsv, dk.psphaitra, dk.ptthu, dk.vanchuyen, ";
                sql += "                   (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, cast(0 AS boolean) AS toangoaitru, bn.maqg, ";
                sql += "                   coalesce(dk.tienthu_ktc,0) as tienthu_ktc, bn.noict, bn.diachinoict ";
                sql += " FROM      current.psdangky dk ";
                sql += "    LEFT JOIN      current.khambenh kb ON dk.makb = kb.makb AND dk.mabn = kb.mabn ";
                sql += "    RIGHT JOIN     current.dmbenhnhan bn ON dk.mabn = bn.mabn ";
                sql += "    LEFT JOIN      current.dmdoituong dt ON dk.madt = dt.madt ";
                // Conditions on dt and kb in WHERE turn the outer joins into inner matches, so
                // only patients with a registration and a qualifying visit are returned.
                sql += " WHERE     dt.bhyt in (0,1,2,4) ";
                sql += "    AND    COALESCE(dk.tiepnhan,'')='' ";
                sql += "    AND    kb.ngaykcb::date = :ngaykcb ";
                sql += "    AND    kb.thangkt  = :thangkt ";
                sql += "    AND    kb.namkt  = :namkt ";
                sql += "    AND    kb.xoa  = 0 ";
                sql += "    AND    dk.xoa  = 0 ";
                sql += " ORDER BY  ten ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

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
        /// Sets dathu = 1 on every psdangky row whose makb matches the entity's Makb, in a
        /// transaction opened here. Delete with the same entity sets it back to 0.
        /// </summary>
        public void Update(IEntity entity)
        {
            trans = conn.BeginTransaction();
            psdangky = (PsDangKy)entity;
            string _sql = " UPDATE current.psdangky "
                        + " SET dathu = 1 "
                        + " WHERE makb = :makb";
            cmd = new NpgsqlCommand(_sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = psdangky.Makb;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                // Commit happens only after the UPDATE succeeds; on an NpgsqlException the
                // transaction is rolled back before the exception is rethrown.
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Same UPDATE as the other overload, but run inside pTrans; nothing is committed or rolled
        /// back here, so the owner of pTrans must finish it, including after a rethrown exception.
        /// </summary>
        public void Update(IEntity entity, NpgsqlTransaction pTrans)
        {
            psdangky = (PsDangKy)entity;
            string _sql = " UPDATE current.psdangky "
                        + " SET dathu = 1 "
                        + " WHERE makb = :makb";

            cmd = new NpgsqlCommand(_sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = psdangky.Makb;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rows are not removed: the matching psdangky rows only have dathu reset to 0, undoing
        /// Update.
        /// </summary>
        public void Delete(IEntity entity)
        {
            trans = conn.BeginTransaction();
            psdangky = (PsDangKy)entity;
            string _sql = " UPDATE current.psdangky "
                        + " SET dathu = 0 "
                        + " WHERE makb = :makb ";
            cmd = new NpgsqlCommand(_sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = psdangky.Makb;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Enlists in pTrans like the matching Update overload; the owner of pTrans decides commit
        /// or rollback.
        /// </summary>
        public void Delete(IEntity entity, NpgsqlTransaction pTrans)
        {
            psdangky = (PsDangKy)entity;
            string _sql = " UPDATE current.psdangky "
                        + " SET dathu = 0 "
                        + " WHERE makb = :makb ";
            
            cmd = new NpgsqlCommand(_sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = psdangky.Makb;
            cmd.Transaction = pTrans;
            try 
            {
                cmd.ExecuteNonQuery();
            }
            catch(NpgsqlException ex)
            {
                throw ex;
            }
        }

        // update tien muc huong va so tien benh nhan phai tra
        public void UpdateTienCK(string makb, decimal tienck,decimal tienskb)
        {
            // Writes both amounts to every psdangky row with this makb in one transaction. This
            // method catches any Exception, not only NpgsqlException, so every failure during
            // execute or commit triggers a rollback before rethrowing.
            trans = conn.BeginTransaction();
            string _sql = " UPDATE current.psdangky "
                        + " SET tienck = :tienck, tienskb = :tienskb "
                        + " WHERE makb = :makb";
            cmd = new NpgsqlCommand(_sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("tienck", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = tienck;
            cmd.Parameters.Add(new NpgsqlParameter("tienskb", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = tienskb;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        #endregion BỆNH NHÂN PHÒNG KHÁM

        #region BỆNH NHÂN PHÒNG KHÁM
        /// <summary>
        /// Same filters as GetBenhNhanPK but reads current.fpsdangky, and returns a shorter column
        /// set ending at taikham, without ngaykb, cbsv, psphaitra, ptthu, vanchuyen, maqg,
        /// tienthu_ktc or the noict columns.
        /// </summary>
        public DataTable GetBenhNhanPKTheoThang(DateTime ngaykcb, string thangkt, string namkt)
        {
            dt = new DataTable();
            try
            {
                string sql = " SELECT DISTINCT bn.mabn, dk.makb, dk.maba, dk.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, bn.diachi, bn.gioitinh, CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh,  dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn,  dk.tuoi, dk.dvttuoi,  dk.mathe, dk.macc, dk.themoi,  dk.luongtt, dk.tienthu,  (CASE WHEN dt.bhyt IN (0,4) THEN '' ELSE (CASE dk.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen,  dk.mabvdk, dk.madv, dk.maphong,  (kb.kqcdoan || (CASE WHEN kb.kqcdoanp <> '' AND kb.kqcdoanp NOTNULL THEN ' / ' || kb.kqcdoanp ELSE '' END)) As kqcdoan,  dk.dathu, dk.ttkham,  (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham  FROM current.fpsdangky dk     LEFT JOIN current.khambenh kb ON dk.makb = kb.makb AND dk.mabn = kb.mabn     RIGHT JOIN current.dmbenhnhan bn ON dk.mabn = bn.mabn     LEFT JOIN current.dmdoituong dt ON dk.madt = dt.madt  WHERE dt.bhyt in (0,1,2,4)     AND COALESCE(dk.tiepnhan,'')=''     AND kb.ngaykcb::date = :ngaykcb     AND kb.thangkt  = :thangkt     AND kb.namkt  = :namkt     AND kb.xoa  = 0     AND dk.xoa  = 0  ORDER BY ten ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                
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
        /// Like GetBenhNhan without cc48gio, ratoatruoc or chungtu handling: fpsdangky rows with a
        /// visit on ngaykcb in the thangkt/namkt period, unioned with bnnoitru rows on that date.
        /// There is no GROUP BY, so no ngaykb column, and the second branch takes its identity
        /// columns from dk rather than nt.
        /// </summary>
        public DataTable GetBenhNhanTheoThang(DateTime ngaykcb, string thangkt, string namkt)
        {
            dt = new DataTable();
            try
            {
                string sql = " SELECT DISTINCT bn.mabn, dk1.makb, dk1.maba, dk1.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, bn.diachi, bn.gioitinh, CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh,  dk1.tuoibn, dk1.tuoi, dk1.dvttuoi, (CASE WHEN dk1.mathe = '' THEN bn.giayks ELSE dk1.mathe END) AS mathe, dk1.macc, dk1.themoi,  dk1.luongtt, dk1.tienthu, COALESCE(dk1.psphaitra,0) AS psphaitra,  (CASE WHEN dt.bhyt IN (0,4) THEN '' ELSE (CASE dk1.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen,  dk1.mabvdk, dk1.madv, dk1.maphong, '' AS kqcdoan,  dk1.dathu, dk1.ttkham, dk1.taikham, dk1.toangoaitru  FROM     (SELECT dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi,             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn,             dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong,             dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham,             cast(0 AS boolean) AS toangoaitru         FROM current.fpsdangky dk         LEFT JOIN current.khambenh kb ON dk.makb = kb.makb AND dk.mabn = kb.mabn         WHERE COALESCE(dk.tiepnhan,'')=''             AND dk.xoa = 0             AND kb.ngaykcb::date = :ngaykcb             AND kb.thangkt  = :thangkt             AND kb.namkt = :namkt             AND kb.xoa = 0      UNION      SELECT dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi,             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn,             dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong,             dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham,             cast(toangoaitru::integer AS boolean) AS toangoaitru         FROM current.fpsdangky dk, current.bnnoitru nt         WHERE dk.mabn = nt.mabn             AND dk.maba = nt.maba             AND COALESCE(dk.tiepnhan,'')= ''             AND dk.xoa = 0             AND nt.toangoaitru = 1             AND nt.ngaytoangoaitru = :ngaykcb             AND nt.xoa = 0             AND nt.namvien = 1             AND nt.ravien <> 0     ) dk1     RIGHT JOIN current.dmbenhnhan bn ON dk1.mabn = bn.mabn       LEFT JOIN current.dmdoituong dt ON dk1.madt = dt.madt  WHERE dt.bhyt in (0,1,2,4)  ORDER BY ten ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykcb;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                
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
        #endregion

        #region KẾT TOÁN
        /// <summary>
        /// Builds per-group money totals for one mabn/maba pair: pshdxn lines grouped by hh1.kho,
        /// then chidinhcls lines grouped by dmkhocls.kho, joined with UNION ALL. Every grouped row
        /// is returned, including all-zero ones.
        /// </summary>
        public DataTable KetToanChenhLechGiaThuoc(string mabn, string maba, string tuyen, DateTime ngaylv)
        {
            dt = new DataTable();
            string slbhyt = "";
            try
            {
                // The dmdoituong.bhyt values are a fixed list spliced into both IN clauses; no
                // caller value enters the SQL text here.
                slbhyt = "0,1,2";
                // pshdxn rows with loaixn 'xbb' feed the ps* sums and 'nkt' rows the tra* sums.
                // For bhyt 1 or 2 lines with hd.bhyt = 1, thanhtienbhyt goes to psbhyt and the
                // excess over it to pschenhlech, which the outer SELECT adds into psthuphi:
                // thanhtien 120 and thanhtienbhyt 100 give psbhyt 100 and psthuphi 20. hh1 keeps
                // one dmthuoc row per mahh via DISTINCT ON. In the chidinhcls part, fee-paying
                // lines add thanhtien less thanhtienmg when ptmiengiam > 0, others add
                // soluong*chenhlech (2 × 15 = 30), and psbhyt adds soluong*giabh.
                string s = " SELECT a.kho, a.tendv, a.ktcao, (a.psthuphi + a.pschenhlech) as psthuphi, (a.trathuphi + a.trachenhlech) as trathuphi,        a.psbhyt, a.trabhyt, a.thanhtien,'THUỐC - VTYT' as cls  FROM  (SELECT hh1.kho, hh1.diengiai as tendv, 0 as ktcao,        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 0) THEN hd.thanhtien END),0) as psthuphi,        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND (dt.bhyt = 0 OR hd.bhyt = 0) THEN hd.thanhtien END),0) as trathuphi,        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN hd.thanhtienbhyt END),0) as psbhyt,        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN hd.thanhtienbhyt END),0) as trabhyt,        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN (hd.thanhtien - hd.thanhtienbhyt) END),0) as pschenhlech,        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN (hd.thanhtien - hd.thanhtienbhyt) END),0) as trachenhlech,        COALESCE(SUM((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 1) THEN hd.thanhtien ELSE 0 END)-(CASE WHEN hd.loaixn = 'nkt' AND hh1.bhyt = 1 THEN hd.thanhtien ELSE 0 END)),0) AS thanhtien,        'THUỐC - VTYT' as cls   FROM current.pshdxn hd       LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt       RIGHT JOIN       (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.kho, COALESCE(kho.bhyt,1) AS bhyt, loaikho.diengiai           FROM current.dmthuoc hh           LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh           LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho           LEFT JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho           WHERE khocp.khoaduoc = 1 and khocp.loai = 1 ) hh1 ON hd.mahh = hh1.mahh   WHERE hd.makh = :maba        AND hd.mabn = :mabn        AND hd.noitru = 0        AND hd.xoa = 0  AND hd.toacon = 0        AND COALESCE(hd.kyhieu,'') <> 'TMO'    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1)       AND dt.bhyt IN (" + slbhyt + ")   GROUP BY hh1.kho, tendv ) as a  UNION ALL  SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(dmls.ktcao,0) AS ktcao,        COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR ls.bhyt = 0) THEN (CASE WHEN COALESCE(ls.ptmiengiam,0) > 0 THEN ls.thanhtien - COALESCE(ls.thanhtienmg,0) ELSE ls.thanhtien END)                                                            ELSE ls.soluong*ls.chenhlech END),0) as psthuphi,        0 as trathuphi,        COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as psbhyt,        0 as trabhyt,        0 as thanhtien, 'CẬN LÂM SÀNG - DỊCH VỤ' AS cls      FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho    WHERE ls.maba = :maba        AND ls.mabn = :mabn        AND ls.madt = dt.madt        AND ls.macls = dmls.macls        AND dmls.kho = kho.kho        AND ls.noitru = 0        AND ls.xoa = 0        AND dt.bhyt IN (" + slbhyt + ")   GROUP BY kho.kho, kho.diengiai, COALESCE(dmls.ktcao,0), cls   ORDER BY tendv ";
                cmd = new NpgsqlCommand(s, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                // Callers that add this table to a DataSet or report can look it up by the name
                // KetToan.
                dt.TableName = "KetToan";
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Same shape as KetToanChenhLechGiaThuoc with bhyt 4 also accepted. Drug lines come from
        /// INNER JOINs to dmthuoc and dmloaikhoql, limited to khochan values listed in dmkhocp with
        /// khoaduoc = 1 and loai = 1. psbhyt sums full thanhtien with no chenhlech split, and the
        /// chidinhcls part matches ls.makb rather than ls.maba. Rows are then filtered before
        /// returning.
        /// </summary>
        public DataTable KetToan(string mabn, string maba, string tuyen, DateTime ngaylv)
        {
            dt = new DataTable();
            string slbhyt = "";
            // Assigned only inside try; the return is reached only when the query succeeds,
            // because an NpgsqlException is rethrown.
            DataTable newdt;
            try
            {
                slbhyt = "0,1,2,4";
                // thanhtien per group is xbb amounts where bhyt is 0 or 4 or hd.bhyt = 1, minus
                // nkt amounts with hd.bhyt = 1: xbb 200 and nkt 50 on BHYT lines give 150.
                string s = " SELECT hh.kho, loaikho.diengiai as tendv, 0 as ktcao,        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt in (0,4) OR hd.bhyt = 0) THEN hd.thanhtien END),0) as psthuphi,        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND (dt.bhyt in (0,4) OR hd.bhyt = 0) THEN hd.thanhtien END),0) as trathuphi,        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN hd.thanhtien END),0) as psbhyt,        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN hd.thanhtien END),0) as trabhyt,        COALESCE(SUM((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt in (0,4) OR hd.bhyt = 1) THEN hd.thanhtien ELSE 0 END)-(CASE WHEN hd.loaixn = 'nkt' AND hd.bhyt = 1 THEN hd.thanhtien ELSE 0 END)),0) AS thanhtien,        'THUỐC - VTYT' as cls   FROM current.pshdxn hd       INNER JOIN current.dmdoituong dt ON hd.madt = dt.madt       INNER JOIN current.dmthuoc hh ON hd.mahh = hh.mahh       INNER JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho   WHERE hd.makh = :maba        AND hd.mabn = :mabn        AND hd.noitru = 0        AND hd.xoa = 0  AND hd.toacon = 0        AND COALESCE(hd.kyhieu,'') <> 'TMO'        AND dt.bhyt IN (" + slbhyt + ")       AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1)       AND hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 WHERE khocp2.khoaduoc = 1 and khocp2.loai = 1)    GROUP BY hh.kho, tendv  UNION ALL  SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(dmls.ktcao,0) AS ktcao,        COALESCE(SUM(CASE WHEN (dt.bhyt in (0,4) OR ls.bhyt = 0) THEN (ls.thanhtien - coalesce(ls.thanhtienmg,0)) ELSE ls.soluong*coalesce(ls.chenhlech,0) END),0) as psthuphi,        0 as trathuphi,        COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as psbhyt,        0 as trabhyt,        0 as thanhtien, 'CẬN LÂM SÀNG - DỊCH VỤ' AS cls    FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho    WHERE ls.makb = :maba        AND ls.mabn = :mabn        AND ls.madt = dt.madt        AND ls.macls = dmls.macls        AND dmls.kho = kho.kho        AND ls.noitru = 0        AND ls.xoa = 0        AND dt.bhyt IN (" + slbhyt + ")   GROUP BY kho.kho, kho.diengiai, COALESCE(dmls.ktcao,0), cls   ORDER BY tendv ";
                cmd = new NpgsqlCommand(s, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                // Keeps only rows whose five money columns add up to more than zero, so all-zero
                // groups are dropped; ktcao is not part of the sum. A row with psthuphi 30 and the
                // rest 0 passes; one whose returns cancel its issues to 0 does not.
                dt.DefaultView.RowFilter = " psthuphi + trathuphi + psbhyt + trabhyt + thanhtien > 0 ";
                newdt = new DataTable();
                newdt = dt.DefaultView.ToTable(); // tạo DataTable mới chỉ chứa dữ liệu cần thiết
                // The returned copy carries the name KetToan, while the dt field keeps the full
                // unfiltered result under no name.
                newdt.TableName = "KetToan";
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return newdt;
        }
        #endregion KẾT TOÁN


    }
}
