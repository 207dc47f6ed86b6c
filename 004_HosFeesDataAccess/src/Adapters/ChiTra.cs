/*
 * Queries PostgreSQL through Npgsql for lists of patients and for the receipts, drug lines and
 * service orders that belong to them, returning each result as a new DataTable. The patient-list
 * queries (GetBenhNhanChiTra, GetBenhNhanThuTuDo, GetBenhNhanChiHoTro) return mabn, makb and
 * ngaydk columns, which are the keys that GetChungTuChiTra and GetChungTuChiHoTro take as
 * parameters. The soct of a receipt is in turn the key for GetThuocChiTra and GetCLSChiTra. Most
 * methods build an NpgsqlCommand on the connection captured in the conn field and fill a table
 * through an NpgsqlDataAdapter, and they overwrite the shared cmd, da and dt fields on each call.
 * GetBenhNhanChiHoTro runs its SQL through Postgres.GetDataTable instead, and GetChungTuChiHoTro
 * runs its command through CmdPgSQL into a local table.
 */
using Npgsql;
using NpgsqlTypes;
using OTH.Common;
using System;
using System.Data;
using LibraryApp;
using OTH.ClsPostgres;
using OTH.Entity;
using OTH.Entity.current;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// Holds no state that one query depends on from an earlier one; each method rebuilds its
    /// command, adapter and table before running.
    /// </summary>
    public class ChiTra
    {
        /// <summary>
        /// Read from ClsConnection.conn once, when the instance is constructed; if that static
        /// value is replaced later, this instance keeps the connection object it captured.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// cmd, da and dt are overwritten by each query method, so after a call they refer to that
        /// call's objects only.
        /// </summary>
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;
        /// <summary>
        /// Returns one group per patient, registry name, category and age for receipts in year
        /// namkt (and month thangkt when given) dated on or before ngaylv. Deleted rows (xoa
        /// &lt;&gt; 0) and loai 'pttd' and 'pct' are excluded, and only categories whose bhyt is
        /// '0', '4', '1' or '2' are kept. Each group is then matched back to its latest receipt to
        /// add makb and madv.
        /// </summary>
        public DataTable GetBenhNhanChiTra(string thangkt, string namkt, DateTime ngaylv)
        {
            // Fallback name split when the receipt has no patient record. The leading words of
            // nguoigiao become holot and the last word becomes ten. For "Nguyen Van An" the last
            // word is "An", which has length 2 in a 13-character string. This expression takes
            // substr(1, 13-2-1=10), which is "Nguyen Van". With no space at all it yields an empty
            // string.
            var sqlHolotBN = "           CASE WHEN strpos(trim(tc1.nguoigiao),' ') = 0 THEN '' ELSE substr(trim(tc1.nguoigiao), 1, length(trim(tc1.nguoigiao))- length(regexp_replace(trim(tc1.nguoigiao), '.*' || ' ','')) - 1) END  ";
            // Takes the last word of nguoigiao. For "Nguyen Van An" the start is 13-2+1=12, and
            // substr from 12 gives "An". With no space, the whole trimmed string is returned.
            var sqlTenBN = "         CASE WHEN strpos(trim(tc1.nguoigiao),' ') = 0 THEN trim(tc1.nguoigiao) ELSE substr(trim(tc1.nguoigiao), length(trim(tc1.nguoigiao))- length(regexp_replace(trim(tc1.nguoigiao), '.*' || ' ',''))+1) END  ";
            dt = new DataTable();
            String s_TimThangKT = "";
            // Only an exactly empty string drops the month filter; any other value, null included,
            // adds the clause.
            if (thangkt != "")
            {
                s_TimThangKT = " AND tc.thangkt = :thangkt ";
            }
            try
            {
                // The inner query groups by patient-level columns, so ngaydk is the latest ngayct
                // within each group. The outer LEFT JOIN goes back to thuchi on mabn and that
                // exact timestamp to read makb, madv, nguoigiao and the receipt's own age. That
                // join matches on those two columns only, so several receipts stamped at the same
                // instant give several rows, and DISTINCT removes only the identical ones. Because
                // psdangky may match on makb or on maba, one patient can form several groups when
                // registrations differ in madt or age.
                String sql = "SELECT DISTINCT ct.mabn, CASE WHEN COALESCE(ct.holot,'') = '' THEN (" + sqlHolotBN + ") ELSE ct.holot END AS holot, CASE WHEN COALESCE(ct.ten,'') = '' THEN (" + sqlTenBN + ") ELSE ct.ten END AS ten, ct.madt, ct.tendt, \n                ct.gtinh, ct.diachi, CASE WHEN COALESCE(ct.holot,'') <> '' THEN ct.tuoibn ELSE (tc1.tuoi || ' ' || CASE WHEN tc1.dvttuoi = 2 THEN 'Th' WHEN tc1.dvttuoi = 3 THEN 'Ng' ELSE '' END) END AS tuoibn,  \n                ct.tuoi, ct.dvttuoi, ct.ngaydk, tc1.makb, tc1.madv FROM \n                (SELECT DISTINCT tc.mabn, bn.holot, bn.ten, dk.madt, dt.tendt \n                 ,CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, bn.diachi \n                 ,dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn \n                 ,dk.tuoi, dk.dvttuoi, max(tc.ngayct) as ngaydk \n                 ,bn.dienthoai, bn.ngaysinh \n                 FROM current.thuchi tc \n                 LEFT JOIN current.dmdoituong dt ON tc.madt = dt.madt \n                 LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn \n                 LEFT JOIN current.psdangky dk ON dk.mabn = tc.mabn AND (dk.makb = tc.makb OR dk.maba = tc.makb)\n                WHERE tc.namkt = :namkt " + s_TimThangKT + " \n                  AND dt.bhyt IN ('0','4','1','2')  \n                  AND tc.xoa = 0  \n                  AND tc.loai NOT IN ('pttd','pct')  \n                  AND tc.ngayct::date <= :ngaylv \n                 GROUP BY tc.mabn, bn.holot, bn.ten, dk.madt, dt.tendt, \n                gtinh, bn.diachi, tuoibn, dk.tuoi, dk.dvttuoi, bn.dienthoai, bn.ngaysinh) ct LEFT JOIN current.thuchi tc1 \n                 ON ct.mabn = tc1.mabn \n                 AND ct.ngaydk = tc1.ngayct ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
                // ngaylv is bound as a Date and compared with ngayct::date, so every receipt on
                // that day counts whatever its time.
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // The adapter runs the SELECT and adds its rows to the fresh table created at the
                // top of the method.
                da.Fill(dt);
                return dt;
            }
            catch (NpgsqlException ex)
            {
                // Npgsql errors are passed back to the caller. Other exceptions, such as
                // conversion errors, are not caught here and leave the method unchanged.
                throw ex;
            }
        }
        /// <summary>
        /// Returns the receipts of one patient visit (mabn, makb) as a UNION ALL of three branches.
        /// The first holds loai 'pt', 'ttu', 'ttd' and 'tu' dated on one given day. The second
        /// holds every 'pct' and the third every 'pttd', whatever their date. All three skip
        /// deleted rows and need a matching staff account in dmnhanvien.
        /// </summary>
        public DataTable GetChungTuChiTra(string makb, string mabn, string ngaydk ,string thangdk, string namdk
            , string thangkt, string namkt)
        {
            dt = new DataTable();
            var sqlThangKT = "";
                string sql;
            try
            {
                sql = "";
                // UNION ALL pairs columns by position, so the three branches must list the same
                // columns in the same order with compatible types; any column added, removed or
                // moved here has to be changed the same way in the other two branches.
                sql += " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
                sql += "       tc.mabn, tc.makb, tc.madt, ";
                sql += "       tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
                sql += "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
                sql += "       COALESCE(tc.masothue,'') as masothue, ";
                sql += "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu ";
                sql += "       , tc.loaibldv, tc.tendonvibn, tc.diachi as diachidonvibn, tc.thuesuat ";
                sql += "       , COALESCE(tc.nhathuoc,0) AS nhathuoc, COALESCE(tc.hinhthucthanhtoan,'') AS hinhthucthanhtoan ";
                sql += "       , tc.thucthu_thuong, tc.thucthu_dichvu, ";
                // The {0} placeholder appears twice, so one name fills both the selected column
                // and its alias. These eight columns have no COALESCE, so NULLs reach the table as
                // DBNull.
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.thatthuchenhlech));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.khct_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.quyen_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.sobl_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.matracuu_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.taikhoanthue));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.solanin));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.phienban));
                sql += "      COALESCE(tc.loaibldv,0) AS loaibldv, ";
                sql += "      COALESCE(tc.thucthu_dichvunt,0) AS thucthu_dichvunt, ";
                sql += "      COALESCE(tc.nhathuoc,0) AS nhathuoc, ";
                // Unlike the block above, these columns fall back to '' or 0 when the stored value
                // is NULL.
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_dvt));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_dongia));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_soluong));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.loaikh));
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.pay_qrid));
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.pay_payid));
                sql += "      COALESCE(tc.thucthu_tienich,0) AS thucthu_tienich, ";
                sql += "       '' AS chuan_sql ";
                // A comma join with nv.taikhoan = tc.taikhoan acts as an inner join: a receipt
                // whose taikhoan has no staff row is left out.
                sql += " FROM current.thuchi tc, current.dmnhanvien nv ";
                sql += " WHERE tc.mabn = :mabn  AND tc.makb = :makb ";
                sql += " AND tc.xoa = 0" + sqlThangKT;
                sql += " AND nv.taikhoan = tc.taikhoan ";
                sql += " AND tc.loai IN ('pt','ttu','ttd','tu') ";
                // Only this first branch is restricted by date. Day, month and year of ngayct must
                // each equal the numeric parameters, so ngaydk "7" and thangdk "3" match every
                // such receipt dated day 7 of month 3 of namdk, at any time of day.
                sql += " AND date_part('day',tc.ngayct) = :ngaydk ";
                sql += " AND date_part('month',tc.ngayct) = :thangdk ";
                sql += " AND date_part('year',tc.ngayct) = :namdk ";
                // The 'pct' rows for the visit are added with no date limit.
                sql += " UNION ALL ";
                sql += " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
                sql += "       tc.mabn, tc.makb, tc.madt, ";
                sql += "       tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
                sql += "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
                sql += "       COALESCE(tc.masothue,'') as masothue, ";
                sql += "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu ";
                sql += "       , tc.loaibldv, tc.tendonvibn, tc.diachi as diachidonvibn, tc.thuesuat ";
                sql += "       , COALESCE(tc.nhathuoc,0) AS nhathuoc, COALESCE(tc.hinhthucthanhtoan,'') AS hinhthucthanhtoan  ";
                sql += "       , tc.thucthu_thuong, tc.thucthu_dichvu, ";
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.thatthuchenhlech));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.khct_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.quyen_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.sobl_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.matracuu_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.taikhoanthue));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.solanin));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.phienban));
                sql += "      COALESCE(tc.loaibldv,0) AS loaibldv, ";
                sql += "      COALESCE(tc.thucthu_dichvunt,0) AS thucthu_dichvunt, ";
                sql += "      COALESCE(tc.nhathuoc,0) AS nhathuoc, ";
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_dvt));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_dongia));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_soluong));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.loaikh));
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.pay_qrid));
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.pay_payid));
                sql += "      COALESCE(tc.thucthu_tienich,0) AS thucthu_tienich, ";
                sql += "       '' AS chuan_sql ";
                sql += " FROM current.thuchi tc, current.dmnhanvien nv ";
                sql += " WHERE tc.mabn = :mabn  AND tc.makb = :makb ";
                sql += " AND tc.xoa = 0" + sqlThangKT;
                sql += " AND nv.taikhoan = tc.taikhoan ";
                sql += " AND tc.loai = 'pct' ";
                // The 'pttd' rows for the visit are also added with no date limit; IN with a
                // single value behaves like equality.
                sql += "UNION ALL ";
                sql += " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
                sql += "       tc.mabn, tc.makb, tc.madt, ";
                sql += "       tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
                sql += "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
                sql += "       COALESCE(tc.masothue,'') as masothue, ";
                sql += "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu ";
                sql += "       , tc.loaibldv, tc.tendonvibn, tc.diachi as diachidonvibn, tc.thuesuat ";
                sql += "       , COALESCE(tc.nhathuoc,0) AS nhathuoc, COALESCE(tc.hinhthucthanhtoan,'') AS hinhthucthanhtoan  ";
                sql += "       , tc.thucthu_thuong, tc.thucthu_dichvu,";
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.thatthuchenhlech));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.khct_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.quyen_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.sobl_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.matracuu_hddt));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.taikhoanthue));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.solanin));
                sql += "       {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.phienban));
                sql += "      COALESCE(tc.loaibldv,0) AS loaibldv, ";
                sql += "      COALESCE(tc.thucthu_dichvunt,0) AS thucthu_dichvunt, ";
                sql += "      COALESCE(tc.nhathuoc,0) AS nhathuoc, ";
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_dvt));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_dongia));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.hddt_soluong));
                sql += "       COALESCE(tc.{0}, 0) AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.loaikh));
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.pay_qrid));
                sql += "       COALESCE(tc.{0}, '') AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.pay_payid));
                sql += "      COALESCE(tc.thucthu_tienich,0) AS thucthu_tienich, ";
                sql += "       '' AS chuan_sql ";
                sql += " FROM current.thuchi tc, current.dmnhanvien nv ";
                sql += " WHERE tc.mabn = :mabn  AND tc.makb = :makb ";
                sql += " AND tc.xoa = 0" + sqlThangKT;
                sql += " AND nv.taikhoan = tc.taikhoan ";
                sql += " AND tc.loai IN ('pttd') ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = makb;
                cmd.Parameters.Add(new NpgsqlParameter("ngaydk", NpgsqlDbType.Numeric)).Value = Convert.ToDouble(ngaydk);
                cmd.Parameters.Add(new NpgsqlParameter("thangdk", NpgsqlDbType.Numeric)).Value = Convert.ToDouble(thangdk);
                cmd.Parameters.Add(new NpgsqlParameter("namdk", NpgsqlDbType.Numeric)).Value = Convert.ToDouble(namdk);

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                return dt;
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists the drugs issued on receipt soct for patient mabn, matched against the makh
        /// column. Lines are summed per drug and unit price.
        /// </summary>
        public DataTable GetThuocChiTra(string soct, string mabn, string makb)
        {
            dt = new DataTable();            
            string sql;
            try
            {
                // Because giaban is in the GROUP BY, lines of one drug at price 10 with quantities
                // 1 and 3 become one row with soluong 4. The same drug sold at a second price
                // stays a separate row. The LEFT JOIN keeps lines whose mahh is missing from
                // dmthuoc, with tenhh and dvt NULL.
                sql = " SELECT hd.mahh, hh.tenhh, hh.dvt, hd.giaban,"
                        + " SUM(hd.soluong) AS soluong, SUM(hd.thanhtien) AS thanhtien"
                        + " FROM current.pshdxn AS hd"
                        + " LEFT JOIN current.dmthuoc AS hh ON hh.mahh = hd.mahh"
                        + " WHERE hd.soctvp = :soct AND hd.mabn = :mabn AND hd.makh = :makb"
                        + " GROUP BY hd.mahh, hh.tenhh ,hh.dvt ,hd.giaban";
                cmd = new NpgsqlCommand(sql, conn);
                // Null arguments are sent as empty strings, so the query still runs and matches
                // only rows whose key columns hold ''.
                cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = soct ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = makb ?? "";
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                return dt;
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists the non-deleted service orders charged to receipt soct in year namkt, with their
        /// catalogue name. Each order row is returned as stored, with no grouping.
        /// </summary>
        public DataTable GetCLSChiTra(string soct, string thangkt, string namkt)
        {
            dt = new DataTable();
            var sqlThangKT = "";
            // An empty thangkt searches the whole year; null still adds the month clause.
            if (thangkt != "")
            {
                sqlThangKT = " AND cd.thangkt = :thangkt ";
            }
            try
            {
                // The LEFT JOIN keeps orders whose macls has no dmcls entry, and tencls is NULL
                // for them.
                string sql= " SELECT cd.macls, ls.tencls, cd.dongia, cd.dongiausd, cd.soluong, cd.thanhtien FROM current.chidinhcls cd "
                        + " LEFT JOIN current.dmcls ls ON cd.macls = ls.macls "
                        + " WHERE cd.xoa = 0  "
                        + "   AND cd.soctvp = :soct "
                        + "   AND cd.namkt = :namkt " + sqlThangKT;
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = soct;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                return dt;
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists registrations from psdangky with patient and category details, sorted by patient
        /// name. The date arguments choose one of three filters.
        /// </summary>
        public DataTable GetBenhNhanThuTuDo(DateTime? ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();
            var sqlNamTruoc = "";
            var sqlThangNgay = "";
            // A date takes priority: with ngaylv set, both the month and the exact registration
            // day are applied, and thangkt is used even if it is empty. Without a date, a
            // non-empty thangkt gives a month filter. With neither, the whole year is taken
            // together with months 11 and 12 of the year before.
            if (ngaylv != null)
            {
                sqlThangNgay = " AND dk.thangkt = :thangkt AND dk.ngaydk::date = :ngaydk ";
            }else if (thangkt != "")
            {
                sqlThangNgay = " AND dk.thangkt = :thangkt ";
            }
            else
            {
                // namkt is parsed as a decimal and reduced by one, and the result is written into
                // the SQL text as a quoted literal. This branch runs before the try block, so
                // non-numeric namkt throws FormatException to the caller.
                sqlNamTruoc = " OR (dk.thangkt in ('12','11') and namkt = '" + (Convert.ToDecimal(namkt) - 1).ToString() + "') ";
            }
            try
            {
                // The parentheses keep the previous-year OR inside the year test. sqlThangNgay is
                // appended after them, and at most one of the two fragments is ever non-empty.
                // With ascending ORDER BY, PostgreSQL puts rows with a NULL bn.ten (no dmbenhnhan
                // match) last.
                string sql = " SELECT dk.mabn, bn.holot, bn.ten, dk.madt, dt.tendt"
                        + "         ,CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END as gtinh, bn.diachi"
                        + "         ,dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn"
                        + "         ,dk.tuoi, dk.dvttuoi, dk.ngaydk as ngaydk"
                        + "         ,dk.makb, dk.makb, dk.madv, dk.maba"
                        + "         ,bn.dienthoai, bn.ngaysinh"
                        + "  FROM current.psdangky dk"
                        + "  LEFT JOIN current.dmbenhnhan bn ON dk.mabn = bn.mabn"
                        + "  LEFT JOIN current.dmdoituong dt ON dk.madt = dt.madt"
                        + "  WHERE (dk.namkt = :namkt " + sqlNamTruoc + ") " + sqlThangNgay
                        + "  ORDER BY bn.ten ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
                // A null date is sent as DBNull.Value. The parameter is bound even when
                // sqlThangNgay does not reference it.
                cmd.Parameters.Add(new NpgsqlParameter("ngaydk", NpgsqlDbType.Date)).Value = (object)ngaylv ?? DBNull.Value;

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
                return dt;
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists inpatients discharged in year namkt, and in month thangkt when it is non-empty,
        /// whose tienhotro is greater than 1. nt.maba is returned under the name makb, which is the
        /// value GetChungTuChiHoTro matches against tc.makb.
        /// </summary>
        public DataTable GetBenhNhanChiHoTro(string thangkt, string namkt, DateTime ngaylv)
        {
            dt = new DataTable();
            var sqlThangKT = "";
            // Only an exactly empty string drops the month filter. The month is written into the
            // SQL text through toPgVAR rather than bound as a parameter.
            if (thangkt != "")
            {
                sqlThangKT = " AND nt.thangrv = " + thangkt.toPgVAR() +" ";
            }

            string sql = "";
            try
            {
                // The INNER JOINs drop any inpatient without a patient record, a category, or a
                // registration matching on mabn, makb and maba all together. Rows are further
                // limited to namvien = 1 and ravien <> 0, and tienhotro > 1 leaves out values of 0
                // and 1.
                sql = " " +
                    @"  SELECT        nt.mabn, bn.holot, bn.ten, nt.madt, dt.tendt,
               CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END as gtinh, bn.diachi,
               dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,
               dk.tuoi, dk.dvttuoi, dk.ngaydk as ngaydk, nt.maba as makb, nt.madv,
               nt.ngayvv, nt.ngayrv, nt.tienhotro, nt.mathe, nt.makq, nt.maxt,
               bn.dienthoai, bn.ngaysinh 
 FROM          current.bnnoitru nt " +
@" INNER JOIN    current.dmbenhnhan bn ON bn.mabn = nt.mabn" +
@" INNER JOIN    current.dmdoituong dt ON dt.madt = nt.madt" +
@" INNER JOIN    current.psdangky dk ON dk.mabn = nt.mabn AND dk.makb = nt.makb AND dk.maba = nt.maba" +

                        " WHERE         nt.namrv = " + namkt.toPgVAR() + " " +
sqlThangKT +

@"       AND     nt.namvien = 1 
        AND     nt.ravien <> 0
        AND     nt.tienhotro > 1
 ";
                // This runs through Postgres rather than the class's conn/cmd fields, and the year
                // and month are placed in the SQL text through toPgVAR.
                return Postgres.GetDataTable(sql);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Returns the non-deleted 'pct' receipts of one patient and admission (mabn, makb). A
        /// receipt is kept only when a bnnoitru row with the same patient and maba has tthotro
        /// above zero, and its staff account exists in dmnhanvien.
        /// </summary>
        public DataTable GetChungTuChiHoTro(string mabn, string makb)
        {
            string sql = "";
            // This local dt hides the class field, so the field keeps whatever table the previous
            // method left there.
            DataTable dt;
            try
            {
                sql = " ";
                sql = sql + " ";
                sql += " SELECT        tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
                sql += "               tc.mabn, tc.makb, tc.madt, ";
                sql += "               tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
                sql += "               tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
                sql += "               COALESCE(tc.masothue,'') as masothue, ";
                sql += "               COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu, ";
                sql += "               tc.loaibldv, tc.tendonvibn, tc.diachi as diachidonvibn, tc.thuesuat, COALESCE(tc.hinhthucthanhtoan,'') AS hinhthucthanhtoan, ";
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.thatthuchenhlech));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.khct_hddt));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.quyen_hddt));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.sobl_hddt));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.taikhoanthue));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.matracuu_hddt));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.solanin));
                sql += "               {0} AS {0}, ".toVFormat(O2.OfName(currentObj.thuchi, x => x.phienban));
                sql += "              COALESCE(tc.loaibldv,0) AS loaibldv, ";
                sql += "              COALESCE(tc.thucthu_dichvunt,0) AS thucthu_dichvunt, ";
                sql += "              COALESCE(tc.nhathuoc,0) AS nhathuoc, ";
                sql += "              COALESCE(tc.hddt_dvt,'') AS hddt_dvt, ";
                sql += "              COALESCE(tc.hddt_dongia,0) AS hddt_dongia, ";
                sql += "              COALESCE(tc.hddt_soluong,0) AS hddt_soluong, ";
                sql += "              COALESCE(tc.loaikh,0) AS loaikh, ";
                sql += "              COALESCE(tc.pay_qrid,'') AS pay_qrid, ";
                sql += "              COALESCE(tc.pay_payid,'') AS pay_payid, ";
                sql += "              COALESCE(tc.thucthu_tienich,0) AS thucthu_tienich, ";
                sql += "               '' AS chuan_sql ";
                sql += " FROM          current.thuchi tc ";
                // Each bnnoitru row that meets these three conditions pairs with the receipt, so
                // two such rows for one admission return that receipt twice.
                sql += " INNER JOIN    current.bnnoitru nt     ON  nt.mabn = tc.mabn ";
                sql += "                                       AND nt.maba = tc.makb ";
                sql += "                                       AND nt.tthotro > 0 ";
                sql += " INNER JOIN    current.dmnhanvien nv   ON  nv.taikhoan = tc.taikhoan ";
                sql += " WHERE         tc.mabn = :mabn ";
                sql += "       AND     tc.makb = :makb ";
                sql += "       AND     tc.loai = 'pct' ";
                sql += "       AND     tc.xoa = 0 ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = makb;
                // The command is still built on the shared conn and stored in the cmd field, but
                // the table comes from CmdPgSQL rather than from a data adapter.
                dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
                return dt;
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
    }
}
