/*
 * Builds the advance-payment debt reports from PostgreSQL and returns them as DataSets for report
 * rendering. Both methods cast the incoming entity into the shared rptFees field and replace the
 * shared ds and da fields, so each call starts from an empty DataSet. BKCongNoTUBNTH reads
 * current.congno directly and keeps the records whose advance still exceeds what was charged and
 * refunded. BKCongNoTUBNTHV2 first writes missing department, date and linked-record values back
 * into current.congno. It then builds a per-record summary table "rptcongno" with in-memory
 * computed balance columns, and a detail table "rptcongnochitiet" linked to it through soid.
 */
using System;
using OTH.Adapter;
using System.Data;
using System.Data.SqlClient;
using Npgsql;
using OTH.Entity;
using HosFees.DataAccessV2;
using Ctrl;
using LibraryApp;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Dánh sách công nợ có nợ âm
        /// </summary>
        public DataSet BKCongNoTUBNTH(IEntity entity)
        {
            // The explicit cast throws InvalidCastException when the entity is not this RptFees
            // type. The stored field is what later reads of rptCondition use.
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            string strSQL = "";
            #region FDW_SQL
            // soid is maba when maba is non-empty and makb otherwise, so one column identifies the
            // record under either key.
            strSQL += " SELECT  (bn.holot || ' ' || bn.ten) AS hoten, CASE WHEN COALESCE(cn.maba,'') = '' THEN cn.makb ELSE cn.maba END AS soid, cn.mabn, bn.diachi, ";
            // NULLIF turns a zero nodk into NULL, so a zero opening debt shows as blank.
            // chiphieuthu is charges less receipts, with missing values counted as 0.
            strSQL += "         NULLIF(cn.nodk,0) AS nodk, COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.psno,0) - COALESCE(cn.thu,0) AS chiphieuthu, ";
            // hoanung adds refunds to the net charges. Example: psno 700, thu 100, chi 50 gives
            // chiphieuthu 600 and hoanung 650.
            strSQL += "         COALESCE(cn.chi,0) As chihoanung, COALESCE(cn.psno,0) - COALESCE(cn.thu,0) + COALESCE(cn.chi,0) AS hoanung, ";
            // condu is the advance left after hoanung. Continuing the example, tamung 1000 gives
            // condu 1000 - 650 = 350.
            strSQL += "         COALESCE(cn.tamung,0) - (COALESCE(cn.psno,0) - COALESCE(cn.thu,0) + COALESCE(cn.chi,0)) AS condu,  ";
            strSQL += "         dvi.madv, initcap(dvi.tendv) as tendv, nt.ravien, ";
            strSQL += "         nt.ngayvv, nt.ngayrv, ";
            // Age text gets "Th" when dvttuoi is 2, "Ng" when it is 3, and nothing otherwise. It
            // is NULL when no registration row matches, because || with NULL yields NULL.
            strSQL += "         dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
            // Gives a sortable eight-digit yyyymmdd integer for the discharge date, and 0 for
            // patients not yet discharged.
            strSQL += "         case when nt.ngayrv is not null then to_char(nt.ngayrv,'yyyymmdd')::int else 0 end as soravien ";
            strSQL += "  FROM current.congno cn ";
            // LEFT JOINs keep debt rows that have no inpatient record. psdangky is joined through
            // nt, so its columns are also NULL in that case.
            strSQL += "  LEFT JOIN current.bnnoitru nt ON cn.maba = nt.maba AND cn.mabn = nt.mabn ";
            strSQL += "  LEFT JOIN current.psdangky dk ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
            // INNER JOIN drops any debt row whose mabn has no entry in dmbenhnhan.
            strSQL += "  INNER JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn ";
            strSQL += "  LEFT JOIN current.dmdonvi dvi ON dvi.madv = nt.madv ";
            // Keeps only undeleted rows with a positive advance and a positive remaining balance.
            // The balance formula is repeated because PostgreSQL does not allow output aliases
            // such as condu in WHERE.
            strSQL += " WHERE cn.tamung > 0 ";
            strSQL += "   AND cn.xoa = 0 ";
            strSQL += "   AND COALESCE(cn.tamung,0) - (COALESCE(cn.psno,0) - COALESCE(cn.thu,0) + COALESCE(cn.chi,0)) > 0 ";
            #endregion
            //Chuyển ngm qua cú pháp FDW: current.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(strSQL, rptFees.rptCondition.ThangKT_FDW), conn);
            da.SelectCommand = cmd;

            try
            {
                // The table name "rptcongno" is the one the report binds to.
                da.Fill(ds, "rptcongno");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return ds;
        }

        /// <summary>
        /// Runs three UPDATE statements against current.congno before reading, so calling this
        /// report changes stored data. It then returns "rptcongno" (summary per mabn/soid) and
        /// "rptcongnochitiet" (vouchers and transfers), joined by the "ChiTiet" relation.
        /// </summary>
        public DataSet BKCongNoTUBNTHV2(IEntity entity)
        {
            this.rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            string strSQL = "";
            // Fills madv and both ngayvv and ngayrv from the registration date wherever madv is
            // empty or ngayrv is NULL. Rows are matched on mabn and makb.
            strSQL += " UPDATE current.congno AS cn ";
            strSQL += " SET madv = dk.madv, ngayvv = dk.ngaydk, ngayrv = dk.ngaydk ";
            strSQL += " FROM current.psdangky AS dk ";
            strSQL += " WHERE dk.mabn = cn.mabn AND cn.makb = dk.makb  ";
            strSQL += " AND (COALESCE(cn.madv,'') = '' OR cn.ngayrv is null ); ";

            strSQL += "  ";
            // For deleted rows (xoa = 1) without mabant, copies the inpatient record key maba into
            // mabant by matching mabn and makb. The later transfer branches key their debit rows
            // on mabant.
            strSQL += " UPDATE current.congno as cn ";
            strSQL += " SET mabant = nt.maba ";
            strSQL += " FROM current.bnnoitru as nt ";
            strSQL += " WHERE cn.mabn = nt.mabn AND nt.makb = cn.makb AND cn.xoa = 1 ";
            strSQL += " AND COALESCE(cn.mabant,'') = ''; ";

            strSQL += "  ";
            // Runs after the registration update, so inpatient department and dates are only
            // applied where madv is still empty or ngayvv is still NULL after that update.
            strSQL += " UPDATE current.congno AS cn ";
            strSQL += " SET madv = nt.madv, ngayvv = nt.ngayvv, ngayrv = nt.ngayrv ";
            strSQL += " FROM current.bnnoitru as nt ";
            strSQL += " WHERE cn.mabn = nt.mabn AND cn.maba = nt.maba  ";
            strSQL += " AND (COALESCE(cn.madv,'') = '' OR cn.ngayvv is null);";

            // All three statements go in one string, separated by semicolons. The report queries
            // below therefore read the values just written.
            Postgres.ExecuteSQL(strSQL);

            //------------------------------02. LẤY THÔNG TIN BÁO CÁO---------------------------
            strSQL = "";
            // A LEFT-joined patient with no row has NULL holot, so the CASE falls to ELSE and uses
            // hotentu. hotentu is only filled from quytamung.
            strSQL += " SELECT    a.mabn, a.soid, CASE WHEN bn.holot <> '' THEN bn.holot||' '||bn.ten ELSE a.hotentu END AS hoten, cn.ngayvv, cn.ngayrv, dv.tendv, ";
            strSQL += "           (cn.tuoi ||' '|| (CASE WHEN cn.dvttuoi = 2 THEN 'Th' WHEN cn.dvttuoi = 3 THEN 'Ng' ELSE '' END)) AS tuoibn, ";
            // Net advance from earlier periods, clamped at zero. Example: prior tamung 1000,
            // refunds 200, charges 900 gives -100, which is reported as 0.
            strSQL += "           ( CASE WHEN ";
            strSQL += "               SUM(COALESCE(a.tamung,0)) ";
            strSQL += "               - (SUM(COALESCE(a.chihoanung,0))) ";
            strSQL += "               - (SUM(COALESCE(a.chiphieuthu,0))) < 0 THEN 0 ELSE  ";
            strSQL += "               SUM(COALESCE(a.tamung,0)) ";
            strSQL += "               - (SUM(COALESCE(a.chihoanung,0))) ";
            strSQL += "               - (SUM(COALESCE(a.chiphieuthu,0))) END  ";
            strSQL += "           ) AS tamung , ";
            // These columns sum only the report month, while tamung above covers earlier months.
            // hoanung is this month's refunds plus charges.
            strSQL += "           SUM(COALESCE(a.tamungtrongthang,0)) AS tamungtrongthang, ";
            strSQL += "           SUM(COALESCE(a.chihoanungtrongthang,0)) AS chihoanung, ";
            strSQL += "           SUM(COALESCE(a.chiphieuthutrongthang,0)) AS chiphieuthu,";
            strSQL += "           SUM(COALESCE(a.chihoanungtrongthang,0)) + SUM(COALESCE(a.chiphieuthutrongthang,0)) AS hoanung, ";
            // Aggregates the receipt-book numbers of the group through current.sumtext, then
            // strips trailing commas.
            strSQL += "           a.theodoi, rtrim(current.sumtext(a.sobl||','), ',') AS sobl, a.hotentu ";
            strSQL += " FROM ";
            strSQL += " ( ";
            // First branch: one row per live voucher. The voucher type and period decide which of
            // the six amount columns receives thucthu, and all other columns are 0.
            strSQL += " SELECT    tc.mabn, tc.makb AS soid, ";
            strSQL += "           CASE WHEN (tc.loai = 'tu' AND tc.thangkt = :thangkt AND tc.namkt = :namkt) THEN COALESCE(tc.thucthu, 0) ELSE 0 END AS tamungtrongthang, ";
            // Periods are compared as numbers built from year text followed by month text. The
            // order holds only when thangkt is always two characters, so that the result reads as
            // yyyymm.
            strSQL += "           CASE WHEN (tc.loai = 'tu' AND to_number((tc.namkt||tc.thangkt), '999999') < to_number((:namkt||:thangkt), '999999') ) THEN COALESCE(tc.thucthu, 0) ELSE 0 END AS tamung, ";
            strSQL += "           CASE WHEN (tc.loai = 'pc' AND tc.thangkt = :thangkt AND tc.namkt = :namkt) THEN COALESCE(tc.thucthu, 0) ELSE 0 END AS chihoanungtrongthang, ";
            strSQL += "           CASE WHEN (tc.loai = 'pc' AND to_number((tc.namkt||tc.thangkt), '999999') < to_number((:namkt||:thangkt), '999999') ) THEN COALESCE(tc.thucthu, 0) ELSE 0 END AS chihoanung, ";
            // Adds waivers and losses to the charged amount only when thucthuct is 0 or a negative
            // value other than -1.
            string strDKThatThu = "          + CASE WHEN (tc.thucthuct = -1 OR tc.thucthuct > 0 ) THEN 0 ELSE (COALESCE(tc.miengiam,0) + COALESCE(tc.thatthu,0)) END ";
            // Example ttu amount: thucthu 500, thucthuct 0, miengiam 50, thatthu 20 gives 500 - 0
            // + 70 = 570. With thucthuct 100 it is simply 400.
            strSQL += "           CASE WHEN (tc.loai IN ('ttu') AND tc.thangkt = :thangkt AND tc.namkt = :namkt ) THEN (COALESCE(tc.thucthu,0) - COALESCE(tc.thucthuct,0) " + strDKThatThu + ") ELSE 0 END AS chiphieuthutrongthang, ";
            strSQL += "           CASE WHEN (tc.loai IN ('ttu') AND to_number((tc.namkt||tc.thangkt), '999999') < to_number((:namkt||:thangkt), '999999') ) THEN (COALESCE(tc.thucthu,0) - COALESCE(tc.thucthuct,0)" + strDKThatThu + ") ELSE 0 END AS chiphieuthu, ";
            strSQL += "           COALESCE(tc.theodoi,'') AS theodoi,  ";
            // Only advance vouchers contribute a receipt-book number, so sobl lists advance slips
            // alone.
            strSQL += "           CASE WHEN tc.loai = 'tu' THEN tc.sobl ELSE '' END AS sobl, ";
            strSQL += "           '' AS hotentu ";
            strSQL += " FROM current.thuchi AS tc ";
            strSQL += " WHERE tc.xoa = 0 ";
            strSQL += "   AND tc.loai IN ('ttu', 'tu', 'pc') ";
            // The :mabn and :soid parameters are added only under the same MaBN test, so this
            // condition and the parameter block must change together.
            if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   AND tc.mabn = :mabn AND tc.makb = :soid ";
            strSQL += "   AND to_number((tc.namkt||tc.thangkt), '999999')  <= to_number((:namkt||:thangkt), '999999')  ";
            // Depending on the mabvbh setting, rows before a fixed period are excluded. Those
            // balances come in through the opening-balance branch added further down.
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                strSQL += "   AND to_number((tc.namkt||tc.thangkt), '999999') >= 201506 ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += "   AND to_number((tc.namkt||tc.thangkt), '999999') >= 201509 ";
            }
            //----------------------------------------------------------------
            strSQL += " UNION ALL ";
            strSQL += " SELECT    ";
            // Second branch: a deleted congno row (xoa = 1) credits its nock to the record keyed
            // by makb, either this month or earlier by its own period.
            strSQL += "           cn.mabn, cn.makb AS soid,  ";
            strSQL += "           CASE WHEN cn.thangkt = :thangkt AND cn.namkt = :namkt THEN 1*COALESCE(cn.nock,0) ELSE 0 END AS tamungtrongthang, ";
            strSQL += "           CASE WHEN (to_number((cn.namkt||cn.thangkt), '999999') < to_number((:namkt||:thangkt), '999999') ) THEN 1*COALESCE(cn.nock,0) ELSE 0 END AS tamung, ";
            strSQL += "           0 AS chihoanungtrongthang, ";
            strSQL += "           0 AS chihoanung, ";
            strSQL += "           0 AS chiphieuthutrongthang, ";
            strSQL += "           0 AS chiphieuthu, ";
            strSQL += "           COALESCE(tc.theodoi,'') AS theodoi, '' AS sobl, ";
            strSQL += "           '' AS hotentu ";
            strSQL += " FROM current.congno AS cn ";
            // Supplies theodoi from thuchi. A congno row matching several distinct theodoi values
            // for the same mabn and makb yields one row per value.
            strSQL += " LEFT JOIN (SELECT DISTINCT mabn, makb, COALESCE(theodoi,'') AS theodoi FROM current.thuchi) AS tc ON tc.mabn = cn.mabn AND tc.makb = cn.makb AND cn.xoa = 1 ";
            strSQL += " WHERE cn.xoa = 1 ";
            if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   AND cn.mabn = :mabn AND cn.makb = :soid ";
            strSQL += "   AND to_number((cn.namkt||cn.thangkt), '999999')  <= to_number((:namkt||:thangkt), '999999') ";
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201506 ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201509 ";
            }
            //----------------------------------------------------------------
            strSQL += " UNION ALL ";
            strSQL += " SELECT    ";
            // Third branch: the same nock is debited from the record keyed by mabant. The two
            // branches net to zero across both records.
            strSQL += "           cn.mabn, cn.mabant AS soid,  ";
            strSQL += "           CASE WHEN cn.thangkt = :thangkt AND cn.namkt = :namkt THEN -1*COALESCE(cn.nock,0) ELSE 0 END AS tamungtrongthang, ";
            strSQL += "           CASE WHEN (to_number((cn.namkt||cn.thangkt), '999999') < to_number((:namkt||:thangkt), '999999') ) THEN -1*COALESCE(cn.nock,0) ELSE 0 END AS tamung, ";
            strSQL += "           0 AS chihoanungtrongthang, ";
            strSQL += "           0 AS chihoanung, ";
            strSQL += "           0 AS chiphieuthutrongthang, ";
            strSQL += "           0 AS chiphieuthu, ";
            strSQL += "           COALESCE(tc.theodoi,'') AS theodoi, '' AS sobl, ";
            strSQL += "           '' AS hotentu ";
            strSQL += " FROM current.congno AS cn ";
            strSQL += " LEFT JOIN (SELECT DISTINCT mabn, makb, COALESCE(theodoi,'') AS theodoi FROM current.thuchi) AS tc ON tc.mabn = cn.mabn AND tc.makb = cn.makb AND cn.xoa = 1 ";
            strSQL += " WHERE cn.xoa = 1 ";
            if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   AND cn.mabn = :mabn AND cn.mabant = :soid ";
            strSQL += "   AND to_number((cn.namkt||cn.thangkt), '999999')  <= to_number((:namkt||:thangkt), '999999') ";
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201506 ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201509 ";
            }
            //----------------------------------------------------------------
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                strSQL += " UNION ALL";
                // Opening balances from tamungt05 count as earlier-period tamung with no period
                // filter, and are added only for mabvbh 92004.
                strSQL += " SELECT    tu.mabn, tu.makb AS soid,  ";
                strSQL += "           0 AS tamungtrongthang, ";
                strSQL += "           COALESCE(tu.thucthu,0) AS tamung, ";
                strSQL += "           0 AS chihoanungtrongthang, ";
                strSQL += "           0 AS chihoanung, ";
                strSQL += "           0 AS chiphieuthutrongthang, ";
                strSQL += "           0 AS chiphieuthu, ";
                strSQL += "           tu.theodoi, '' AS sobl, ";
                strSQL += "           '' AS hotentu ";
                strSQL += " FROM current.tamungt05 AS tu ";
                if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   WHERE tu.mabn = :mabn AND tu.makb = :soid ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += " UNION ALL";
                // Opening balances from quytamung carry their own name in hotentu. This is the
                // only branch that fills hotentu, and it applies only for mabvbh 60002.
                strSQL += " SELECT    tu.mabn, tu.makb AS soid,  ";
                strSQL += "           0 AS tamungtrongthang, ";
                strSQL += "           COALESCE(tu.thucthu,0) AS tamung, ";
                strSQL += "           0 AS chihoanungtrongthang, ";
                strSQL += "           0 AS chihoanung, ";
                strSQL += "           0 AS chiphieuthutrongthang, ";
                strSQL += "           0 AS chiphieuthu, ";
                strSQL += "           tu.theodoi, '' AS sobl, ";
                strSQL += "           tu.hoten AS hotentu ";
                strSQL += " FROM current.quytamung AS tu ";
                if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   WHERE tu.mabn = :mabn AND tu.makb = :soid ";
            }
            strSQL += " ) AS a ";
            // For 60002, LEFT JOIN keeps opening balances whose mabn is not in dmbenhnhan. Every
            // other setting drops such rows through the INNER JOIN.
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += " LEFT JOIN current.dmbenhnhan AS bn ON bn.mabn = a.mabn ";
            }
            else
            {
                strSQL += " INNER JOIN current.dmbenhnhan AS bn ON bn.mabn = a.mabn ";
            }
            // Matches the live debt row whose makb equals soid with maba empty, or whose maba
            // equals soid with makb empty. This supplies dates, age and department.
            strSQL += " LEFT JOIN current.congno AS cn ON cn.mabn = a.mabn AND cn.xoa = 0 AND ((cn.makb = a.soid AND COALESCE(cn.maba,'') = '') OR (cn.maba = a.soid AND COALESCE(cn.makb,'')='')) ";
            strSQL += " LEFT JOIN current.dmdonvi AS dv ON dv.madv = cn.madv ";
            // Grouping also on theodoi and hotentu means one record can appear in several summary
            // rows when those values differ.
            strSQL += " GROUP BY a.mabn, a.soid, hoten,  cn.ngayvv, cn.ngayrv, dv.tendv, tuoibn, a.theodoi, a.hotentu ";
            // Sort order of the summary rows.
            strSQL += " ORDER BY a.soid, a.mabn ";

            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(strSQL), conn);
            // Month and year are passed as text, to match the string concatenation used in the
            // period comparisons.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            if (rptFees.TamUngMatPhieu.MaBN != "")
            {
                // SoID is compared against makb, and against mabant in the debit branch.
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString((object)rptFees.TamUngMatPhieu.MaBN);
                cmd.Parameters.Add(new NpgsqlParameter("soid", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString((object)rptFees.TamUngMatPhieu.SoID);
            }

            cmd.Parameters.Add(new NpgsqlParameter("namthang", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = Number.ToDecimal(rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT);
            da.SelectCommand = cmd;

            try
            {
                DataTable strTable = new DataTable();
                // Filled into a standalone DataTable so computed columns and row filters can be
                // applied before it joins ds.
                da.Fill(strTable);

                //--Thêm columns ngungtheodoi vào table
                if (strTable != null && strTable.Rows.Count > 0)
                    if (!strTable.Columns.Contains("ngungtheodoi"))
                    {
                        // The '0' prefix makes an empty theodoi convert to 0 instead of failing.
                        // When theodoi is set and not later than the report yyyymm, the whole
                        // balance tamung + tamungtrongthang - hoanung is moved into ngungtheodoi.
                        // Otherwise it is 0.
                        strTable.Columns.Add("ngungtheodoi", typeof(decimal), "IIF((Convert('0'+[theodoi],'System.Decimal') > Convert('0'+'" + rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT + "','System.Decimal') OR [theodoi]=''), 0, ([tamung] + [tamungtrongthang] - [hoanung]))");
                    }
                //--Thêm columns condu vào table
                if (strTable != null && strTable.Rows.Count > 0)
                    if (!strTable.Columns.Contains("condu"))
                    {
                        // Example: tamung 500, tamungtrongthang 300, hoanung 200. With theodoi
                        // empty, condu is 600. With theodoi at the report period, ngungtheodoi is
                        // 600 and condu is 0.
                        strTable.Columns.Add("condu", typeof(decimal), "[tamung] + [tamungtrongthang] - [hoanung] - [ngungtheodoi]");
                    }
                // Drops groups where every amount is zero. Computed columns are only added when
                // rows exist, and this filter uses SQL columns only.
                strTable.DefaultView.RowFilter = " tamung <> 0 OR tamungtrongthang <> 0 OR chihoanung <> 0 OR chiphieuthu <> 0";
                strTable = strTable.DefaultView.ToTable();
                // Drops records whose theodoi is earlier than the report period. After this step,
                // ngungtheodoi can be non-zero only where theodoi equals the report yyyymm.
                strTable.DefaultView.RowFilter = " ([theodoi] = '') OR ([theodoi] <> '' AND Convert('0'+[theodoi],'System.Decimal') >= " + rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT + ")";
                strTable = strTable.DefaultView.ToTable();
                // The relation below looks this table up by the name "rptcongno".
                strTable.TableName = "rptcongno";
                // Sets the expressions again on the table returned by ToTable, using the same
                // formulas. condu still reads ngungtheodoi.
                if (strTable.Columns.Contains("ngungtheodoi"))
                    strTable.Columns["ngungtheodoi"].Expression = "IIF((Convert('0'+[theodoi],'System.Decimal') > Convert('0'+'" + rptFees.rptCondition.NamKT + rptFees.rptCondition.ThangKT + "','System.Decimal') OR [theodoi]=''), 0, ([tamung] + [tamungtrongthang] - [hoanung]))";
                if (strTable.Columns.Contains("condu"))
                    strTable.Columns["condu"].Expression = "[tamung] + [tamungtrongthang] - [hoanung] - [ngungtheodoi]";
                //--Thêm columns tonghoanung vào table
                if (strTable != null && strTable.Rows.Count > 0)
                    if (!strTable.Columns.Contains("tonghoanung"))
                    {
                        // tonghoanung counts balances moved into ngungtheodoi as settled,
                        // alongside hoanung. It is added only when filtered rows remain.
                        strTable.Columns.Add("tonghoanung", typeof(decimal), "[hoanung] + [ngungtheodoi]");
                    }

                ds.Tables.Add(strTable);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            //-------------------------------------------------------------------
            strSQL = "";
            // Detail query: one row per voucher up to the report period, with the same voucher
            // types, patient filter and mabvbh lower bounds as the summary. There are no
            // opening-balance branches here.
            strSQL += " SELECT        tc.mabn, tc.makb AS soid, tc.soct, ";
            strSQL += "               case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
            strSQL += "                    when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai, ";
            strSQL += "               tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
            // Every detail row goes into the month columns regardless of its period. Here ttu is
            // thucthu - thucthuct with no waiver or loss adjustment.
            strSQL += "               CASE WHEN tc.loai = 'tu' THEN COALESCE(tc.thucthu,0) ELSE 0 END AS tamungtrongthang, ";
            strSQL += "               CASE WHEN tc.loai = 'pc' THEN COALESCE(tc.thucthu,0) ELSE 0 END AS hoanungtrongthang, ";
            strSQL += "               CASE WHEN tc.loai = 'ttu' THEN COALESCE(tc.thucthu,0) - COALESCE(tc.thucthuct,0) ELSE 0 END AS chiphieuthutrongthang, ";
            strSQL += "               tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien, tc.thangkt, tc.namkt ";
            strSQL += " FROM          current.thuchi AS tc ";
            strSQL += " LEFT JOIN     current.dmnhanvien AS nv ON nv.taikhoan = tc.taikhoan ";
            strSQL += " WHERE tc.xoa = 0 ";
            strSQL += "   AND tc.loai IN ('ttu', 'tu', 'pc') ";
            if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   AND tc.mabn = :mabn AND tc.makb = :soid ";
            strSQL += "   AND to_number((tc.namkt||tc.thangkt), '999999')  <= to_number((:namkt||:thangkt), '999999')  ";
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                strSQL += "   AND to_number((tc.namkt||tc.thangkt), '999999') >= 201506 ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += "   AND to_number((tc.namkt||tc.thangkt), '999999') >= 201509 ";
            }
            //------------------------------------------------------------------
            strSQL += " UNION ALL ";
            // Transfer credit row keyed by makb, with no voucher number or date.
            strSQL += " SELECT    cn.mabn, cn.makb AS soid, '' AS soct, 'Chuyển tạm ứng' AS loai, ";
            strSQL += "           '' AS quyen, '' AS khct, '' AS sobl, 1*COALESCE(cn.nock,0) AS thucthu, ";
            strSQL += "           1*COALESCE(cn.nock,0) AS tamungtrongthang, ";
            strSQL += "           0 AS hoanungtrongthang, ";
            strSQL += "           0 AS chiphieuthutrongthang, ";
            strSQL += "           NULL as ngayct, '' as nhanvien, cn.thangkt, cn.namkt ";
            strSQL += " FROM current.congno AS cn ";
            strSQL += " WHERE cn.xoa = 1 ";
            if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   AND cn.mabn = :mabn AND cn.makb = :soid ";
            strSQL += "   AND to_number((cn.namkt||cn.thangkt), '999999')  <= to_number((:namkt||:thangkt), '999999')  ";
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                //CÔNG NỢ THANG 6/2015 TRỞ VỀ TRƯỚC SẼ ĐƯA VÀO QUYẾT TOÁN TẠM ỨNG
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201506 ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201509 ";
            }
            //------------------------------------------------------------------
            strSQL += " UNION ALL ";
            // Transfer debit row keyed by mabant. thucthu stays positive while tamungtrongthang
            // carries the negative sign.
            strSQL += " SELECT    cn.mabn, cn.mabant AS soid, '' AS soct, 'Chuyển tạm ứng' AS loai, ";
            strSQL += "           '' AS quyen, '' AS khct, '' AS sobl, 1*COALESCE(cn.nock,0) AS thucthu, ";
            strSQL += "           -1*COALESCE(cn.nock,0)  AS tamungtrongthang, ";
            strSQL += "           0 AS hoanungtrongthang, ";
            strSQL += "           0 AS chiphieuthutrongthang, ";
            strSQL += "           NULL as ngayct, '' as nhanvien, cn.thangkt, cn.namkt ";
            strSQL += " FROM current.congno AS cn ";
            strSQL += " WHERE cn.xoa = 1 ";
            if (rptFees.TamUngMatPhieu.MaBN != "") strSQL += "   AND cn.mabn = :mabn AND cn.mabant = :soid ";
            strSQL += "   AND to_number((cn.namkt||cn.thangkt), '999999')  <= to_number((:namkt||:thangkt), '999999')  ";
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "92004")
            {
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201506 ";
            }
            if (rptFees.htThamSo["mabvbh"]?.ToString() == "60002")
            {
                //Chuyển công nợ từ tháng 9/2015 trở về trước sang Mẫu A4, từ ngày 19/9/2015 báo cáo dùng phiếu mẫu v2.
                strSQL += " AND to_number((cn.namkt||cn.thangkt), '999999') >= 201509 ";
            }
            //------------------------------------------------------------------

            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(strSQL), conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            if (rptFees.TamUngMatPhieu.MaBN != "")
            {
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString((object)rptFees.TamUngMatPhieu.MaBN);
                cmd.Parameters.Add(new NpgsqlParameter("soid", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString((object)rptFees.TamUngMatPhieu.SoID);
            }

            // A new adapter is created for the detail command, so the summary command is not
            // reused.
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                DataTable strTable = new DataTable();
                da.Fill(strTable);
                // The name must match the child table used by the relation.
                strTable.TableName = "rptcongnochitiet";
                ds.Tables.Add(strTable);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            // Links summary and detail on soid alone, not mabn. With createConstraints false,
            // duplicate parent soid values and detail rows without a parent do not raise errors.
            DataRelation relSoID = new DataRelation("ChiTiet", ds.Tables["rptcongno"].Columns["soid"],
                ds.Tables["rptcongnochitiet"].Columns["soid"], false);

            // Report consumers navigate the "ChiTiet" relation to list a summary row's vouchers.
            ds.Relations.Add(relSoID);
            //------------------------------------------------------------------------
            return ds;
        }

    }
}
