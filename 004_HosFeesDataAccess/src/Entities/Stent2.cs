/*
 * Computes insurance and patient shares for drug lines whose stent column is 2 and adds them into
 * public decimal totals. A caller either passes a table and route value to the constructor, or
 * calls PgCalStent2ForNoitru. That method loads the inpatient row from PostgreSQL, builds a
 * per-line query whose cphi_mienct column comes from CalMienCTraSQLCommand, and hands the result
 * to CalStent2. CalStent2 picks a coverage percentage from the route and the tuyenbv system value,
 * then adds each row's shares. TotalThuocBH, Bntra and TongCP are sums of those totals.
 */
using System;
using System.Linq;
using System.Data;
using OTH;
using OTH.Common;

namespace HosFees.DataAccess.Entities
{
    public class Stent2
    {
        /// <summary>
        /// Starts null; CalStent2 replaces it with the table it is given, and the totals change
        /// only when that table has rows.
        /// </summary>
        public DataTable dtStent2 { get; set; } = null;

        /// <summary>
        /// Stays -1 until CalStent2 stores the route; CalStent2 tests it against 0 and 1.
        /// </summary>
        public int benhnhanTuyen { get; set; } = -1;

        public string sys_tuyenbv { get; set; } = "";

        /// <summary>
        /// These are running totals. CalStent2 adds to them with += and never resets them, so a
        /// second call on the same instance adds on top of the first.
        /// </summary>
        public decimal T_BHTT { get; set; } = 0;

        public decimal T_BNCCT { get; set; } = 0;

        public decimal T_BNTT { get; set; } = 0;

        public decimal THANH_TIEN { get; set; } = 0;

        public decimal chenhlechNgoaiBHYT { get; set; } = 0;

        /// <summary>
        /// Row test requiring all of the following: chon text equal to "true", bhyt exactly 1, the
        /// dtbhyt text found in "|1|2|", stent exactly 2 and a nonzero soluong. Any exception while
        /// reading or converting a column, such as a missing column, yields false. CalStent2 does
        /// not call this; PgCalStent2ForNoitru filters in its own query instead.
        /// </summary>
        public static bool RowIsStent2(DataRow x) {
            try
            {
                bool v = x["chon"].toVString().forceEqual("true") &&
                    (x["bhyt"].toDecimal()).Equals(Decimal.One) &&
                    ("|1|2|".forceContains(x["dtbhyt"].toVString())) &&
                    (x["stent"].toDecimal()).Equals(2m) &&
                        (x["soluong"].toDecimal() != 0);
                return v;
            }
            catch
            {
                return false;
            }
        }

        public Stent2() { }

        /// <summary>
        /// Runs the whole calculation during construction, so the totals are ready once the object
        /// exists.
        /// </summary>
        public Stent2(DataTable stent2, int benhnhanTuyen)
        {
            CalStent2(stent2, benhnhanTuyen);
        }

        public void PgCalStent2ForNoitru(string mabn, string maba) {
            try
            {
                // Null becomes an empty string, and single quotes are doubled because both values
                // are spliced into quoted SQL literals below.
                string mabnSql = (mabn ?? "").Replace("'", "''");
                string mabaSql = (maba ?? "").Replace("'", "''");

                var upm_dt = OTH.ClsPostgres.CmdPgSQL.getFirstRow($"SELECT * FROM current.bnnoitru WHERE mabn='{mabnSql}' AND maba='{mabaSql}' LIMIT 1;");

                // With no inpatient row, the method returns and leaves every total as it was.
                if (upm_dt.IsNull()) return;

                short benhnhanTuyen = upm_dt["tuyen"].toInt16();

                decimal mienchitra= upm_dt["mienchitra"].toDecimalForce0();

                // ct stays 0, so for rows with toacon not 0, CalMienCTraSQLCommand always returns
                // the constant 0::numeric.
                int ct = 0;

                string mienct_tungay = "";

                string mienct_denngay = "";

                string mienct_tamthoi_tungay = "";

                string mienct_tamthoi_denngay = "";
                // Dates become yyyyMMdd text so the generated SQL can compare them as strings. A
                // date that IsNullDateInDB flags leaves its string empty: an empty start makes the
                // column 0, and an empty end leaves the range open.
                if (!upm_dt["ngaymienct"].toDateTime().IsNullDateInDB()) mienct_tungay = (upm_dt["ngaymienct"].toDateTime()).toStringChuan("yyyyMMdd");
                if (!upm_dt["ngaymienct_ketthuc"].toDateTime().IsNullDateInDB()) mienct_denngay = (upm_dt["ngaymienct_ketthuc"].toDateTime()).toStringChuan("yyyyMMdd");
                var mienctTamThoi_dt = OTH.ClsPostgres.CmdPgSQL.getFirstRow($"SELECT * FROM current.ttcon WHERE mabnme='{mabnSql}' AND mabame='{mabaSql}' AND loaitt=1 LIMIT 1;");
                if (mienctTamThoi_dt.IsNotNull())
                {
                    if (!mienctTamThoi_dt["ngaymienct"].toDateTime().IsNullDateInDB()) mienct_tamthoi_tungay = (mienctTamThoi_dt["ngaymienct"].toDateTime()).toStringChuan("yyyyMMdd");
                    if (!mienctTamThoi_dt["ngaymienct_ketthuc"].toDateTime().IsNullDateInDB()) mienct_tamthoi_denngay = (mienctTamThoi_dt["ngaymienct_ketthuc"].toDateTime()).toStringChuan("yyyyMMdd");
                }

                // The aliases chosen here (bhyt, dtbhyt, soluong, stent, t_trantt, giabhyt,
                // giaban, cphi_mienct) are the names CalStent2 and RowIsStent2 read, so renaming
                // one breaks the calculation. The WHERE keeps undeleted inpatient lines of this
                // record with dt.bhyt 1 or 2 and stent 2.
                string sql1 = " SELECT   true AS chon, COALESCE(hd.bhyt,0) AS bhyt, COALESCE(dt.bhyt,0) AS dtbhyt, COALESCE(hd.soluong,0) AS soluong, " +
                        "           COALESCE(hh.stent,0) AS stent, " +
                        "           COALESCE(hh.t_trantt,0) AS t_trantt, " +
                        "           COALESCE(hd.giabhyt,0) AS giabhyt, " +
                        "           COALESCE(hd.giaban,0) AS giaban, "
                        + "          CASE WHEN COALESCE(hd.toacon,0) = 0 "
                        + "                THEN (" + CalMienCTraSQLCommand("pshdxn", mienchitra, mienct_tungay, mienct_denngay) + ") "
                        + "                ELSE (" + CalMienCTraSQLCommand("pshdxn", ct, mienct_tamthoi_tungay, mienct_tamthoi_denngay) + ") "
                        + "          END AS cphi_mienct, "
                    + "           '' AS chuan_sql "
                    + "  FROM current.pshdxn hd "
                    + "      INNER JOIN current.dmdoituong dt ON hd.madt = dt.madt "
                    + "      INNER JOIN current.dmthuoc hh ON hd.mahh = hh.mahh "
                    + "      INNER JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho "
                    + $"  WHERE   hd.makh='{mabaSql}'  "
                    + $"      AND hd.mabn = '{mabnSql}' "
                    + "       AND hd.noitru = 1 "
                    + "       AND hd.xoa = 0 "
                    + "       AND (hd.toacon IN (0,2) OR (hd.toacon = 1 AND (COALESCE(hd.bhyt,0) = 0 OR dt.bhyt IN (0,4)))) "
                    + "       AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                    + "       AND (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' "
                    + "       AND dt.bhyt IN (1,2) "
                    + "       AND COALESCE(hh.stent,0)=2 "
                    + "     ";
                DataTable dt = Postgres.GetDataTable(sql1);
                // CalStent2 runs only on a non-empty result, so an empty result leaves the totals
                // untouched.
                if (dt.IsRowCountGreater0())
                {
                    CalStent2(dt, benhnhanTuyen);
                }
            }
            catch (Exception er) {
                throw er;
            }
        }
        

        /// <summary>
        /// Returns an SQL expression, not a value. The expression yields 1::numeric for a covered
        /// line dated inside the range and 0::numeric otherwise. For pshdxn it uses alias hd and
        /// column ngayhd; for any other table it uses ls and ngaykcb. The expression also expects
        /// an alias dt in the enclosing query.
        /// </summary>
        internal static string CalMienCTraSQLCommand(string pgTable, decimal mienchitra, string ngaymienct, string ngaymienct_ketthuc)
        {
            string pgn = "ls";
            string pg_ngaykcb = "ngaykcb";
            if (pgTable == "pshdxn")
            {
                pgn = "hd";
                pg_ngaykcb = "ngayhd";
            }

              // Only mienchitra exactly 1 together with a non-empty start produces the CASE;
              // anything else gives the constant 0. An empty end becomes "99999999", which no
              // yyyyMMdd string exceeds, so the range then has no upper bound.
              if (mienchitra == 1 && ngaymienct != "")
            {
                if(OTH.Common.ClsExtensionMethods.IsEmpty(ngaymienct_ketthuc)) ngaymienct_ketthuc = "99999999";

                return " CASE WHEN     TO_CHAR(" + pgn + "." + pg_ngaykcb + ",'YYYYMMDD') >= '" + ngaymienct + "' "
                            + "           AND TO_CHAR(" + pgn + "." + pg_ngaykcb + ",'YYYYMMDD') <= '" + ngaymienct_ketthuc + "' "
                            + "           AND COALESCE("+ pgn + ".bhyt,1)=1 AND dt.bhyt IN (1,2) "+
                   " THEN 1::numeric " +
                   " ELSE 0::numeric END ";
            }
            else
                return " 0::numeric ";
        }

        /// <summary>
        /// Stores the inputs, picks the coverage percentage once, then walks every row adding to
        /// THANH_TIEN, the three shares and chenhlechNgoaiBHYT.
        /// </summary>
        void CalStent2(DataTable stent2, int benhnhanTuyen)
        {
            this.dtStent2 = stent2;

            this.benhnhanTuyen = benhnhanTuyen;

            if (dtStent2.IsRowCountGreater0())
            {
                sys_tuyenbv = OTH.Adapter.Common.HisSystemObj.FindGiaTriSYS("tuyenbv").toVString();

                // For route 0, or when tuyenbv is found in "|1|2|", the percentage is 100. For
                // route 1, tuyenbv "3" gives 60 and "4" gives 40. Every other case keeps 100.
                decimal muc_huong = 100;
                if (this.benhnhanTuyen == 0 || "|1|2|".forceContains(sys_tuyenbv))
                    muc_huong = 100;
                else if (this.benhnhanTuyen == 1)
                {
                    if (sys_tuyenbv.forceEqual("3"))
                        muc_huong = 60;
                    else if (sys_tuyenbv.forceEqual("4"))
                        muc_huong = 40;
                }
                
                dtStent2.AsEnumerable().ForEachIfNotNull(x =>
                {
                    // A row whose cphi_mienct is 1 sets the percentage to 100, unless the route is
                    // 1.
                    if (x["cphi_mienct"].toDecimalForce0() == 1m && this.benhnhanTuyen != 1)
                        muc_huong = 100;
                    decimal gi_t_trantt = 0;
                    // The unit price is giabhyt doubled when giabhyt is positive, otherwise
                    // t_trantt, rounded to 3 places with midpoints away from zero.
                    if (x["giabhyt"].toDecimal() > 0) gi_t_trantt = (x["giabhyt"].toDecimal() * 2).toRound(3, MidpointRounding.AwayFromZero);
                    else gi_t_trantt = (x["t_trantt"].toDecimal()).toRound(3, MidpointRounding.AwayFromZero);
                    THANH_TIEN += x["soluong"].toDecimalForce0() * gi_t_trantt;

                    decimal sl = x["soluong"].toDecimalForce0();
                    // Example with giabhyt 20,000,000, soluong 1 and 100 percent: the price is
                    // 40,000,000 and half is 20,000,000. This branch then adds 18,000,000 to
                    // T_BHTT, 0 to T_BNCCT and 22,000,000 to T_BNTT, which together equal the
                    // 40,000,000 added to THANH_TIEN.
                    if ((gi_t_trantt/2) >= 18000000)
                    {
                        // Under the cap the same split uses half the total; each share is
                        // multiplied by quantity, as in THANH_TIEN.
                        T_BHTT += (sl * 18000000 * ((muc_huong).toDecimal() / (100).toDecimal())).toDecimal().toRound(2, MidpointRounding.AwayFromZero);
                        T_BNCCT += (sl * 18000000 * ((100 - muc_huong.toDecimal()) / 100)).toRound(2, MidpointRounding.AwayFromZero);
                        T_BNTT += (sl * ((gi_t_trantt) - 18000000)).toRound(2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // Example with giabhyt 5,000,000, soluong 2 and 60 percent: the price is
                        // 10,000,000 and half is 5,000,000. T_BHTT gets 6,000,000, T_BNCCT
                        // 4,000,000 and T_BNTT 10,000,000, a total of 20,000,000.
                        T_BHTT += (sl * (gi_t_trantt/2) * (muc_huong / 100)).toRound(2, MidpointRounding.AwayFromZero);
                        T_BNCCT += (sl * (gi_t_trantt /2) * ((100 - muc_huong.toDecimal()) / 100)).toRound(2, MidpointRounding.AwayFromZero);
                        T_BNTT += (sl * (gi_t_trantt / 2)).toRound(2, MidpointRounding.AwayFromZero);
                    }

                    // The part of giaban above t_trantt, times quantity and not rounded, is kept
                    // apart. It enters Bntra and TongCP but not TotalThuocBH.
                    if (x["giaban"].toDecimal() > x["t_trantt"].toDecimal())
                        chenhlechNgoaiBHYT += (x["giaban"].toDecimal() - x["t_trantt"].toDecimal()) * x["soluong"].toDecimal();
                });
            }
        }

        /// <summary>
        /// Sum of the three shares; because each share is rounded to 2 places, it can differ
        /// slightly from THANH_TIEN.
        /// </summary>
        public decimal TotalThuocBH
        {
            get
            {
                return T_BHTT + T_BNCCT + T_BNTT;
            }
        }

        /// <summary>
        /// The patient's amount is the co-pay share, plus the share beyond coverage, plus the price
        /// difference.
        /// </summary>
        public decimal Bntra {
            get {
                return T_BNCCT + T_BNTT + chenhlechNgoaiBHYT;
            }
        }

        public decimal TongCP {
            get {
                return T_BHTT + T_BNCCT + T_BNTT + chenhlechNgoaiBHYT;
            }
        }
    }
}
