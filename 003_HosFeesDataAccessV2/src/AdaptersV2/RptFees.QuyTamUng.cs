/*
 * Builds and runs two PostgreSQL aggregate queries over current.thuchi. Each non-deleted row is
 * sorted by its loai code into advance, offset, refund, payout and receipt amounts. QuyTamUng sums
 * these per day and collecting staff name, and QuyTamUngBN sums them per nguoigiao, mabn and makb.
 * Both methods filter the same way: a time window from rptCondition, an optional taikhoan, noitru
 * and a phankhu clause. Each call overwrites the shared partial-class fields rptFees, ds, sql, cmd
 * and da, then fills a table named "quytamung".
 */
using System;
using System.Collections.Generic;
using Npgsql;
using System.Data;
using NpgsqlTypes;
using OTH.Adapter;
using LibraryApp;
using System.Collections;
using HosFees.DataAccessV2;
using OTH.Common;


namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region public method

        #region BaoCaoTamUngNoiOrNgoai
        public DataSet QuyTamUng(IEntity entity)
        {
            // The entity must be a DataAccessV2.RptFees, or the cast throws InvalidCastException
            // before any SQL is built.
            rptFees = (DataAccessV2.RptFees)entity;

            ds = new DataSet();
            // Holds the thangkt_N/namkt_N values created only in multi-month mode. They are bound
            // after the fixed parameters, once the SQL text is complete.
            Dictionary<string, object> timeParams = new Dictionary<string, object>();

            sql = "";
            sql += " SELECT 		(a.ngayct::date) as ngayct, a.nhanvienthu, ";
            sql += "               sum(a.thucthu_dichvunt) AS thucthu_dichvunt, ";
            sql += "               sum(coalesce(a.tamung,0)) as tongtamung,  ";
            sql += "               sum(coalesce(a.cantrutamung,0)) as tongcantrutamung,  ";
            sql += "               sum(coalesce(a.hoanung,0)) as tonghoanung, ";
            sql += "               sum(coalesce(a.chitra,0)) as tongchitra, ";
            sql += "               sum(coalesce(a.bienlai,0)) as tongbienlai, ";
            sql += "               to_char(a.ngayct,'DD/MM/YYYY') as ngayctchuoi, ";
            // The net total is advances plus receipts minus refunds minus payouts; cantrutamung is
            // summed but not subtracted here. Example: tamung 500, bienlai 200, hoanung 100,
            // chitra 50 gives 550.
            sql += "               (sum(coalesce(a.tamung,0)) + sum(coalesce(a.bienlai,0)) ";
            sql += "                - sum(coalesce(a.hoanung,0)) - sum(coalesce(a.chitra,0)) ";
            sql += "               ) as tongtien, ";
            sql += "               sum(coalesce(a.thucthu_pay,0)) as thucthu_pay ";
            sql += " FROM ";
            sql += " ( ";
            sql += "   SELECT 		cast(tc.ngayct as date) as ngayct, ";
            sql += "               case 	when tc.loai = 'tu' then tc.thucthu end as tamung, ";
            // For pt/ttu rows, this is the part of thucthu not covered by thucthuct. Example:
            // thucthu 300 and thucthuct 100 give 200, and thucthuct 0 gives the full 300. If
            // thucthuct is at least thucthu or negative, no branch matches, the value is null and
            // the outer coalesce counts it as 0.
            sql += "               case	when tc.loai in ('pt','ttu') and tc.thucthuct < tc.thucthu and tc.thucthuct > 0 then tc.thucthu - tc.thucthuct ";
            sql += "                       when tc.loai in ('pt','ttu') and tc.thucthuct = 0 then tc.thucthu - tc.thucthuct ";
            sql += "                       end as cantrutamung, ";
            sql += "               case 	when tc.loai in ('pc') then tc.thucthu end as hoanung, ";
            sql += "               case    when tc.loai in ('pct') then tc.thucthu end as chitra, ";
            sql += "               case 	when tc.loai in ('pt','ttu','ttd','pttd') then tc.thucthuct end as bienlai, ";

            // Only when CommonHis.Mabvbh equals "92001", rows with nhathuoc = 1 report their whole
            // thucthu as thucthu_dichvunt. All other rows use the stored column.
            if (CommonHis.Mabvbh == "92001")
            {
                sql += "              CASE WHEN COALESCE(tc.nhathuoc,0) = 1 THEN coalesce(tc.thucthu,0) ELSE coalesce(thucthu_dichvunt,0) END as thucthu_dichvunt, ";
            }
            else
            {
                sql += "               COALESCE(tc.thucthu_dichvunt,0) AS thucthu_dichvunt, ";
            }
            sql += "               COALESCE(tc.thucthu_pay,0) AS thucthu_pay, ";

            sql += "               (nv.holot ||' '|| nv.ten) as nhanvienthu ";
            sql += "   FROM		current.thuchi tc ";
            sql += "   INNER JOIN	current.dmnhanvien nv on tc.taikhoan = nv.taikhoan ";
            sql += "   WHERE		tc.xoa = 0 ";
            // Without login-based time, the window comes from LoaiBC. With it, the clause text is
            // delegated to CreateSQLTimeBC.
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    // Month mode needs all four conditions: the date falls inside NgayBD..NgayKT
                    // and both thangkt and namkt match the single selected period.
                    sql += "       AND     tc.ngayct::date >= :ngaybd ";
                    sql += "       AND     tc.ngayct::date <= :ngaykt ";
                    sql += "       AND     tc.thangkt = :thangkt ";
                    sql += "       AND     tc.namkt = :namkt ";
                }
                else
                {
                    int t = 0;
                    sql += " AND (";
                    // Each htThangKT entry becomes one (thangkt, namkt) pair. The key's text
                    // before the first '_' is the month and the entry value is the year. With two
                    // entries this produces "AND ( (tc.thangkt = :thangkt_0 AND tc.namkt =
                    // :namkt_0) OR (tc.thangkt = :thangkt_1 AND tc.namkt = :namkt_1) )".
                    foreach (DictionaryEntry i in rptFees.rptCondition.htThangKT)
                    {
                        timeParams.Add("thangkt_" + t, i.Key.ToString().Split('_')[0]);
                        timeParams.Add("namkt_" + t, Convert.ToString(i.Value));
                        // Only the last entry, at index Count - 1, omits the trailing OR, so the
                        // parenthesised list closes cleanly.
                        if (t == (rptFees.rptCondition.htThangKT.Count - 1))
                        {
                            sql += " (tc.thangkt = :thangkt_" + t + " AND tc.namkt = :namkt_" + t + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :thangkt_" + t + " AND tc.namkt = :namkt_" + t + ") OR ";
                        }
                        t++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                // CreateSQLTimeBC receives the date, month and year column names and returns the
                // condition text appended after AND.
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            // An empty MaNV means no staff filter. The manv parameter is still bound below in
            // every case.
            if (rptFees.BienLai.MaNV != "")
            {
                sql += "   AND     tc.taikhoan = :manv ";
            }
            // Any NoiTru value other than NgoaiTru or NoiTru adds no filter, so both noitru values
            // are included.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sql += "   AND     tc.noitru = 0 ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sql += "   AND     tc.noitru = 1 ";
            }
            // The phankhu clause references the tc. alias, so it must be appended before the
            // subquery closes.
            sql += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            sql += "   ) AS a ";
            // Grouping uses the concatenated holot and ten text, so staff with identical full
            // names fall into one row per day.
            sql += "   GROUP BY a.ngayct, a.nhanvienthu ";
            sql += "   ORDER BY a.ngayct, a.nhanvienthu ";
            sql += " ";

            // The finished SQL passes through ClsCurrentTable.FDW_SQL with ThangKT_FDW before the
            // command is created on the shared connection.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            // The four fixed parameters are bound unconditionally, whichever time branch was
            // taken. The text uses only the placeholders that branch wrote.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV; ;
            foreach (KeyValuePair<string, object> p in timeParams)
            {
                cmd.Parameters.Add(new NpgsqlParameter(p.Key, NpgsqlDbType.Varchar)).Value = p.Value;
            }

            da.SelectCommand = cmd;

            try
            {
                // Fill adds the result as table "quytamung" to the new DataSet, and any exception
                // from it reaches the caller.
                da.Fill(ds, "quytamung");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }
        #endregion

        #region BaoCaoTamUngBenhNhan
        /// <summary>
        /// Uses the same filters as QuyTamUng but groups by nguoigiao, mabn and makb without a date
        /// column, and computes a different net total.
        /// </summary>
        public DataSet QuyTamUngBN(IEntity entity)
        {
            rptFees = (DataAccessV2.RptFees)entity;

            ds = new DataSet();
            Dictionary<string, object> timeParams = new Dictionary<string, object>();

            sql = "";
            sql += " SELECT 		a.nhanvienthu, a.mabn, a.makb, ";
            sql += "               sum(coalesce(a.tamung,0)) as tongtamung,  ";
            sql += "               sum(coalesce(a.cantrutamung,0)) as tongcantrutamung,  ";
            sql += "               sum(coalesce(a.hoanung,0)) as tonghoanung, ";
            sql += "               sum(coalesce(a.chitra,0)) as tongchitra, ";
            sql += "               sum(coalesce(a.bienlai,0)) as tongbienlai, ";
            // Here the net total is advances minus offsets minus refunds; receipts and payouts are
            // not included. Example: tamung 1000, cantrutamung 300 and hoanung 200 give 500.
            sql += "               (sum(coalesce(a.tamung,0)) - sum(coalesce(a.cantrutamung,0)) ";
            sql += "                - sum(coalesce(a.hoanung,0))  ";
            sql += "               ) as tongtien ";
            sql += " FROM ";
            sql += " ( ";
            sql += "   SELECT 		";
            sql += "               case 	when tc.loai = 'tu' then tc.thucthu end as tamung, ";
            sql += "               case	when tc.loai in ('pt','ttu') and tc.thucthuct < tc.thucthu and tc.thucthuct > 0 then tc.thucthu - tc.thucthuct ";
            sql += "                       when tc.loai in ('pt','ttu') and tc.thucthuct = 0 then tc.thucthu - tc.thucthuct ";
            sql += "                       end as cantrutamung, ";
            sql += "               case 	when tc.loai in ('pc') then tc.thucthu end as hoanung, ";
            sql += "               case    when tc.loai in ('pct') then tc.thucthu end as chitra, ";
            sql += "               case 	when tc.loai in ('pt','ttu','ttd','pttd') then tc.thucthuct end as bienlai, ";
            // The collector comes straight from tc.nguoigiao with no join to dmnhanvien. Rows are
            // therefore not dropped for a missing staff match.
            sql += "               (tc.nguoigiao) as nhanvienthu, tc.mabn, tc.makb ";
            sql += "   FROM		current.thuchi tc ";
            sql += "   WHERE		tc.xoa = 0 ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "       AND     tc.ngayct::date >= :ngaybd ";
                    sql += "       AND     tc.ngayct::date <= :ngaykt ";
                    sql += "       AND     tc.thangkt = :thangkt ";
                    sql += "       AND     tc.namkt = :namkt ";
                }
                else
                {
                    // Uses the same pairing as the first method: index s names both placeholders,
                    // and the key's text before '_' is the month while the value is the year.
                    int s = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry x in rptFees.rptCondition.htThangKT)
                    {
                        timeParams.Add("thangkt_" + s, x.Key.ToString().Split('_')[0]);
                        timeParams.Add("namkt_" + s, Convert.ToString(x.Value));
                        if (s == (rptFees.rptCondition.htThangKT.Count - 1))
                        {
                            sql += " (tc.thangkt = :thangkt_" + s + " AND tc.namkt = :namkt_" + s + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :thangkt_" + s + " AND tc.namkt = :namkt_" + s + ") OR ";
                        }
                        s++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            if (rptFees.BienLai.MaNV != "")
            {
                sql += "   AND     tc.taikhoan = :manv ";
            }
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sql += "   AND     tc.noitru = 0 ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sql += "   AND     tc.noitru = 1 ";
            }
            sql += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            sql += "   ) AS a ";
            // This filter runs per subquery row, before grouping. A row is kept only if its
            // tamung, cantrutamung and hoanung add up to more than zero, so a pt row whose
            // thucthuct covers thucthu is excluded.
            sql += " WHERE coalesce(a.tamung,0) + coalesce(a.cantrutamung,0) + coalesce(a.hoanung,0) > 0 ";
            // There is no ORDER BY, so PostgreSQL returns the groups in no guaranteed order.
            sql += "   GROUP BY a.nhanvienthu, a.mabn, a.makb ";
            sql += " ";

            // The SQL is wrapped by FDW_SQL and parameters are bound exactly as in QuyTamUng,
            // including the unconditional manv.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlDbType.Varchar)).Value = rptFees.BienLai.MaNV; ;
            foreach (KeyValuePair<string, object> p in timeParams)
            {
                cmd.Parameters.Add(new NpgsqlParameter(p.Key, NpgsqlDbType.Varchar)).Value = p.Value;
            }

            da.SelectCommand = cmd;

            try
            {
                // Uses the same table name as QuyTamUng, so callers read either result through
                // "quytamung".
                da.Fill(ds, "quytamung");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }
        #endregion
        #endregion
    }
}
