/*
 * Reads and stamps outpatient billing data over the Npgsql connection taken from ClsConnection.
 * GetBenhNhanBA lists outpatient records that are open or were discharged within the last week.
 * KetToan totals one record's dispensed goods and ordered services into fee and insurance columns
 * per store. UpdateNoi writes a voucher number onto that record's unstamped dispensing rows inside
 * its own transaction. The command, adapter, table and transaction fields are shared by all three
 * methods and replaced on each call, so they hold only the objects of the latest call.
 */
#region

using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;

#endregion

namespace HosFees.DataAccess.Adapters
{
    public class BANgoaiTru
    {
        /// <summary>
        /// Taken once when the instance is built, and every statement here runs on it. Fill opens
        /// and closes a closed connection by itself, but BeginTransaction in UpdateNoi needs the
        /// connection already open.
        /// </summary>
        private readonly NpgsqlConnection conn = ClsConnection.conn;
        private NpgsqlTransaction trans;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;
        private DataTable dtTemp;
        /// <summary>
        /// Holds the entity most recently passed to UpdateNoi, cast to Entities.Thuoc.
        /// </summary>
        private Entities.Thuoc thuoc;
        
        /// <summary>
        /// Returns one row per outpatient record, joined to its patient, registration and object
        /// type, ordered by the patient's given name. The working date reaches the SQL through
        /// :dtngay.
        /// </summary>
        public DataTable GetBenhNhanBA(DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();
            DateTime dtlv = ngaylv;
            // thangkt and namkt must parse as numbers forming a valid month and year. A
            // non-numeric string throws FormatException, and a month outside 1 to 12 throws
            // ArgumentOutOfRangeException, both before any query runs.
            DateTime dtkt = new DateTime(Convert.ToInt16(namkt), Convert.ToInt16(thangkt), 1);
            DateTime dtThangtruoc = dtkt.AddMonths(-1);
            string thangtr = Convert.ToString(dtThangtruoc.Month).PadLeft(2, '0');
            string namtr = Convert.ToString(dtThangtruoc.Year);
            DateTime DateSearch = ngaylv;
            try
            {
                string sql = "";
                sql += " SELECT DISTINCT   bn.mabn, nt.maba, nt.soluu, nt.ravien, nt.ngayvv, ";
                // A record with no discharge date is reported with today's date as ngayrv.
                sql += "                   (CASE WHEN nt.ngayrv is null THEN current_date ELSE nt.ngayrv END) as ngayrv, ";
                sql += "                   dk.makb, nt.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, ";
                sql += "                   CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, bn.diachi, ";
                // Age unit 2 gets the suffix 'Th', unit 3 gets 'ngay', and any other unit gets
                // none, so age 30 with unit 3 reads '30 ngay'.
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                // The LEFT JOIN leaves tamung null for records with no congno row; COALESCE
                // reports 0 instead.
                sql += "                   dk.tuoi, dk.dvttuoi, COALESCE(cn.tamung,0) AS tamung, dk.luongtt, dk.tienthu, ";
                // When the record's card number is an empty string, the patient's giayks is
                // reported in its place.
                sql += "                   nt.mabvdk, (CASE WHEN nt.mathe = '' THEN bn.giayks ELSE nt.mathe END) AS mathe, nt.macc, nt.themoi, ";
                // The route label is blank when both the card and giayks are empty strings;
                // otherwise route 0 reads 'Cùng tuyến' and any other value reads 'Trái tuyến'.
                sql += "                   (CASE WHEN nt.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE nt.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                sql += "                   nt.madv, nt.maphong, nt.ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc, ";
                sql += "                   bn.noict, bn.diachinoict ";
                sql += " FROM      current.dmbenhnhan bn, ";
                sql += "           current.psdangky dk, ";
                sql += "           current.dmdoituong dt, ";
                sql += "           current.bnnoitru nt ";
                sql += " LEFT JOIN current.congno cn ON (nt.maba = cn.maba and nt.mabn  = cn.mabn) ";
                sql += " WHERE     nt.mabn = bn.mabn ";
                sql += "    AND    nt.mabn = dk.mabn ";
                sql += "    AND    nt.makb = dk.makb ";
                sql += "    AND    nt.maba = dk.maba ";
                sql += "    AND    nt.namvien = 0 ";
                // Keeps records not yet discharged, plus discharged ones whose discharge date plus
                // 7 days is after the working date. With a working date of the 10th, a discharge
                // on the 4th is kept (11 > 10) and a discharge on the 3rd is dropped (10 > 10 is
                // false).
                sql += "    AND    (nt.ravien = 0 OR ((nt.ravien <> 0) AND (date(nt.ngayrv) + 7 > date(:dtngay)))) ";
                sql += "    AND    dt.bhyt in (0,1,2) ";
                sql += "    AND    nt.madt = dt.madt ";
                // Only registrations with a null or empty tiepnhan that are not flagged deleted
                // are kept.
                sql += "    AND    COALESCE(dk.tiepnhan,'')='' ";
                sql += "    AND    dk.xoa = 0 ";
                sql += " ORDER BY  bn.ten ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("dtngay", NpgsqlDbType.Date)).Value = DateSearch;
                cmd.Parameters.Add(new NpgsqlParameter("thangtr", NpgsqlDbType.Varchar)).Value = thangtr;
                cmd.Parameters.Add(new NpgsqlParameter("namtr", NpgsqlDbType.Varchar)).Value = namtr;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException exDB)
            {
                // Npgsql errors are rethrown to the caller; any other exception passes through
                // uncaught.
                throw exDB;
            }

            return dt;
        }

        /// <summary>
        /// Builds the settlement table for one outpatient record up to the working date. The first
        /// SELECT sums dispensing rows per goods store, the second sums ordered services per
        /// service store, and UNION ALL stacks both, sorted by store code. Amounts are split into
        /// fee (thuphi) and insurance (bhyt) columns, each as issued ('ps') and returned ('tra').
        /// </summary>
        public DataTable KetToan(string maba, string tuyen, DateTime ngaylv)
        {
            dtTemp = new DataTable();
            dt = new DataTable();
            string strBHYT = "";
            try
            {
                // Object types 0, 1 and 2 are the only ones included, and this list is pasted into
                // both branches of the SQL text.
                strBHYT = "0,1,2";
                // xbb rows count as issued and nkt rows as returned. A row goes to the fee columns
                // when its object type is 0 or the item has bhyt 0, and to the insurance columns
                // when the object type is 1 or 2 and the item has bhyt 1. thanhtien nets issued
                // rows (object type 0 or item bhyt 1) against returned rows with item bhyt 1, so
                // issuing 100 and returning 20 of a covered item gives 80.
                string sql = " SELECT hh.kho, loaikho.diengiai as tendv, 0 as ktcao,"
                           + "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 0) THEN hd.thanhtien END),0) as psthuphi,"
                           + "        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND (dt.bhyt = 0 OR hd.bhyt = 0) THEN hd.thanhtien END),0) as trathuphi,"
                           + "        COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN hd.thanhtien END),0) as psbhyt,"
                           + "        COALESCE(SUM(CASE WHEN hd.loaixn = 'nkt' AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN hd.thanhtien END),0) as trabhyt,"
                           + "        COALESCE(SUM((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt = 0 OR hd.bhyt = 1) THEN hd.thanhtien ELSE 0 END)-(CASE WHEN hd.loaixn = 'nkt' AND hd.bhyt = 1 THEN hd.thanhtien ELSE 0 END)),0) AS thanhtien"
                           + "   FROM current.pshdxn hd"
                           + "       INNER JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                           + "       INNER JOIN current.dmthuoc hh ON hd.mahh = hh.mahh"
                           + "       INNER JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho"
                           + "   WHERE hd.makh = :maba "
                           + "       AND hd.noitru = 0 "
                           + "       AND hd.xoa = 0 "
                           + "       AND hd.loaitoa = 0 "
                           + "       AND hd.ngayhd <= :ngaylv "
                           + "       AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                           + "       AND dt.bhyt IN (" + strBHYT + ")"
                           + "       AND hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 WHERE khocp2.khoaduoc = 1 and khocp2.loai = 1)"
                           + "    GROUP BY hh.kho, tendv"
                           + "  UNION ALL"
                           + "  SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(dmls.ktcao,0) AS ktcao,"
                           + "        COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR dmls.bhyt = 0) THEN ls.thanhtien ELSE ls.soluong*ls.chenhlech END),0) as psthuphi,"
                           + "        0 as trathuphi,"
                           + "        COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND dmls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as psbhyt,"
                           + "        0 as trabhyt,"
                           + "        0 as thanhtien"
                           + "    FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho"
                           + "    WHERE ls.maba = :maba"
                           + "        AND ls.madt = dt.madt"
                           + "        AND ls.macls = dmls.macls"
                           + "        AND dmls.kho = kho.kho"
                           + "        AND ls.noitru = 0"
                           + "        AND ls.xoa = 0"
                           + "        AND ls.ngaykcb::date <= :ngaylv"
                           + "        AND dt.bhyt IN (" + strBHYT + ")"
                           + "   GROUP BY kho.kho, kho.diengiai, COALESCE(dmls.ktcao,0)"
                           + "   ORDER BY kho ";

                // In the service branch, an uninsured object or an uncovered service puts its
                // whole thanhtien into psthuphi. A covered service for an insured object puts
                // soluong*giabh into psbhyt and soluong*chenhlech into psthuphi: 2 units at giabh
                // 30000 with chenhlech 5000 add 60000 and 10000. That branch lower-cases the store
                // code, takes ktcao from dmcls, and reports 0 in both return columns and in
                // thanhtien.
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = maba;
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                dt.TableName = "KetToan";
            }
            catch (NpgsqlException exDB)
            {
                throw exDB;
            }
            return dt;
        }

        /// <summary>
        /// Writes the entity's Soctvp onto the record's outpatient dispensing rows for the listed
        /// goods dated up to the working date. The transaction commits only after the UPDATE
        /// succeeds.
        /// </summary>
        public void UpdateNoi(IEntity entity, object condition, DateTime ngaylv)
        {
            // The condition's text goes straight into the IN list, so it must already be a
            // comma-separated list of SQL literals. A null condition yields an empty list, which
            // PostgreSQL rejects as a syntax error.
            string whereCls = (condition != null ? condition.ToString() : null) ?? "";

            // The transaction stays in the shared field until it is committed or rolled back
            // below.
            trans = conn.BeginTransaction();

            // Throws InvalidCastException when entity is not an Entities.Thuoc.
            thuoc = (Entities.Thuoc)entity;

            // Rows that already carry a voucher number are left alone, so a second call with
            // another number changes none of them. The entity's Makh is matched against makh
            // through the :makb parameter.
            string sql = " UPDATE current.pshdxn "
                       + "  SET soctvp = :soct "
                       + "  WHERE makh = :makb "
                       + "  AND (soctvp ='' OR soctvp isnull) "
                       + "  AND mahh IN (" + whereCls + ") AND ngayhd <= :ngaylv "
                       + "  AND xoa = 0 "
                       + "  AND noitru = 0 ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException exDB)
            {
                // An Npgsql failure undoes the update before the error is rethrown.
                trans.Rollback();
                throw exDB;
            }
        }
    }
}
