/*
 * Reads and marks rows of current.pshdxn (a few reads use current.fpshdxn) for one makh or maba,
 * joined to dmthuoc for tenhh and dvt, to dmdoituong for the group bhyt code, and to dmkho or
 * dmkhocp to limit rows by khochan. Each Get method builds its SQL from fixed text plus filter
 * pieces chosen in C# from taikham, noitru, soct, bNhaThuoc or ClsThamSo settings, binds every
 * caller value as an Npgsql parameter and fills a new DataTable. The Update methods write a soct
 * value into soctvp on rows that have none, and the Delete methods set soctvp back to '' for one
 * soct value. Write overloads with no transaction argument begin, commit and roll back their own
 * transaction on conn; overloads that take one run inside it and leave the outcome to the caller.
 * The public methods all reuse the instance fields cmd, da, dt, trans and thuoc.
 */
using System;
using System.Linq;
using Npgsql;
using System.Data;


using HosFees.DataAccess.Entities;

using PreMonth;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// Keeps no caller state between calls: every method overwrites the shared fields before it
    /// uses them. One instance can serve any number of calls in sequence, but calls on the same
    /// instance must not overlap, because each one replaces the command and table the other is
    /// using.
    /// </summary>
    public class Thuoc
    {
        /// <summary>
        /// Set only by the write overloads that own their transaction; it holds the last
        /// transaction begun and is replaced on the next such call. BeginTransaction does not open
        /// the connection, so conn must already be open when those overloads run.
        /// </summary>
        private NpgsqlTransaction trans;
        /// <summary>
        /// Takes whatever ClsConnection.conn refers to at the moment the instance is built; a later
        /// change to ClsConnection.conn does not reach an existing instance. Reads hand it to
        /// NpgsqlDataAdapter.Fill, which opens and closes it on its own when it is closed, while
        /// writes call ExecuteNonQuery and need it open.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Rebuilt by every method; after a call it still holds that call's SQL and parameters.
        /// </summary>
        private NpgsqlCommand cmd;
        /// <summary>
        /// A new adapter is made by each read method, given the command as its SelectCommand, and
        /// used for one Fill only.
        /// </summary>
        private NpgsqlDataAdapter da;
        /// <summary>
        /// Each read makes a new DataTable and returns it, so a table handed out earlier is not
        /// touched by later calls. PostgreSQL folds unquoted aliases to lower case, so thanhtienBH
        /// arrives as thanhtienbh; DataTable column lookups ignore case when the name is unique, so
        /// either spelling finds it.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// Holds the entity cast from the IEntity argument of the last write call; it supplies
        /// Makh, Mabn, Ngayhd, Soctvp, Thangkt and Namkt to the parameters. A write call given
        /// another entity type fails at the cast with InvalidCastException.
        /// </summary>
        private HosFees.DataAccess.Entities.Thuoc thuoc;

        //**Thuoc BHYT
        //THUỐC MÃ ĐỐI TƯỢNG 0
        //THUỐC MÃ ĐỐI TƯỢNG 1 VÀ 2
        public DataTable GetThuocBHYT(string mabn, string makb, DateTime ngaylv, string thangkt, string namkt, int taikham)
        {
            // Returns every 'xbb' row with noitru 0 of makb and mabn, paid or not, whose
            // dmdoituong group has bhyt 0, 1 or 2 and whose khochan is a khocpc of a dmkhocp row
            // with khoaduoc 1 and loai 1. taikham chooses the window: 1 takes everything up to
            // ngaylv, any other value takes rows from 48 hours before ngaylv that lie in
            // thangkt/namkt or in the period held by pm.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            // thangtruoc and namtruoc stay empty when taikham is 1, because that branch's filter
            // does not name them; they are still bound below as empty strings.
            string sngaylv = "";
            string thangtruoc = "";
            string namtruoc = "";
            if (taikham == 1)
            {
                // An inclusive upper bound only; with taikham 1 there is no lower bound and no
                // period test, so rows of earlier periods come back as well.
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                // Kham Ngoai Tru Phai Tinh luon thang truoc
                PreMonth.PreMonth pm = new PreMonth.PreMonth(namkt, thangkt);
                // pm.Thang and pm.Nam are turned into strings because thangkt and namkt are
                // compared as varchar parameters, so the text form must match what the columns
                // store.
                thangtruoc = Convert.ToString(pm.Thang);
                namtruoc = Convert.ToString(pm.Nam);

                // The lower bound is ngaylv moved back 48 hours when bound below. A row must also
                // sit in thangkt/namkt or in thangtruoc/namtruoc; the outer parentheses keep that
                // OR from swallowing the AND filters joined before and after it.
                sngaylv = " AND hd.ngayhd >= :ngaylv "
                        + " AND (    (hd.thangkt = :thangkt AND hd.namkt = :namkt) "
                        + "          or "
                        + "          (hd.thangkt = :thangtruoc and namkt = :namtruoc)"
                        + "     )  ";
            }

            // chon is always true, so every line starts selected; dathu is true only when soctvp
            // holds a non-empty value. bhyt is 0 for kyhieu 'TVT' with loaitoa 2 and otherwise the
            // row bhyt with NULL read as 1; thanhtienBH is the row's tienvat. The RIGHT JOIN keeps
            // pshdxn rows with no dmthuoc match, giving NULL tenhh and dvt, and the LEFT JOIN to
            // dmdoituong acts as an inner join, because dt.bhyt IN (0,1,2) is not true for NULL.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.thanhtien,"
                         + "    hd.tienvat AS thanhtienBH,"
                         + "    hd.soctvp, hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    CASE WHEN (hd.kyhieu = 'TVT' AND hd.loaitoa = 2) THEN 0 ELSE COALESCE(hd.bhyt,1) END as bhyt"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb and hd.mabn = :mabn "
                         + "    AND dt.bhyt IN (0,1,2) " 
                         + "    AND hd.noitru = 0 "+  sngaylv
                         + "   AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND ( hd.khochan IN (SELECT khocp2.khocpc "
                         + "                             FROM current.dmkhocp khocp2 "
                         + "                             WHERE khocp2.khoaduoc = 1 "
                         + "                                 and khocp2.loai = 1)"
                         + "             ) "
                         + "     AND hd.xoa = 0 ";

            // Parameters are matched by name, so the order of the Add calls does not matter, but
            // every name the text uses must be added before Fill runs.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            // The same taikham test that chose sngaylv chooses the ngaylv value, so the bound date
            // fits the operator in the text: unshifted for <=, moved back 48 hours for >=.
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                // Bound as a Date, so its time of day takes no part: ngaylv at 09:00 on the 10th
                // becomes 09:00 on the 8th and compares as the 8th, letting in rows from the 8th
                // on.
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            cmd.Parameters.Add(new NpgsqlParameter("namtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namtruoc;

            try
            {
                // Fill runs the SELECT, adds one column per selected column and one DataRow per
                // result row; an empty result gives a table with its columns and no rows.
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is caught, and it goes back to the caller as the same
                // exception object; any other exception passes straight out of Fill.
                throw ex;
            }

            return dt;
        }
        //Chenh lech Gia Thuoc la Lay Theo Gia BHYT
        //THUOC MA DOI TUONG 0.
        //THUOC MA DOI TUONG 1 VA 2
        public DataTable GetThuocBHYTChenhLechGiaThuoc(string mabn, string makb, DateTime ngaylv, string thangkt, string namkt, int taikham)
        {
            // Same rows and the same window as GetThuocBHYT; it differs only in how thanhtienBH,
            // chenhlech and bhyt are computed.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            string thangtruoc = "";
            string namtruoc = "";
            // taikham 1 takes everything up to ngaylv; other values take the 48-hour-back lower
            // bound plus the two-period test, built the same way as in GetThuocBHYT.
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                // Kham Ngoai Tru Phai Tinh luon thang truoc
                PreMonth.PreMonth pm = new PreMonth.PreMonth(namkt, thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                namtruoc = Convert.ToString(pm.Nam);

                sngaylv = " AND hd.ngayhd >= :ngaylv "
                        + " AND (    (hd.thangkt = :thangkt AND hd.namkt = :namkt) "
                        + "          or "
                        + "          (hd.thangkt = :thangtruoc and hd.namkt = :namtruoc)"
                        + "     )  ";
            }

            // thanhtienBH is giabhyt times soluong, so giabhyt 5000 and soluong 3 give 15000;
            // chenhlech is thanhtien minus tienvat. bhyt is decided in order: kyhieu 'TVT' with
            // loaitoa 2 gives 0; a row bhyt of 0 stays 0; for a row bhyt of 1 or NULL, group bhyt
            // 1 keeps 1 when thuocsd is 0 or 2 and gives 0 when it is 1, and group bhyt 2 keeps 1
            // when thuocsd is 0 or 1 and gives 0 when it is 2. A NULL thuocsd counts as 0.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.thanhtien,"
                         + "  (hd.giabhyt * hd.soluong) AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hd.soctvp, hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    (CASE WHEN (hd.kyhieu = 'TVT' AND hd.loaitoa = 2) THEN 0 "
                         + "          WHEN COALESCE(hd.bhyt,1) = 0 THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh.thuocsd,0) IN ('0','2'))) THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh.thuocsd,0) IN ('0','1'))) THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh.thuocsd,0) = 1 )) THEN 0 "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh.thuocsd,0) = 2 )) THEN 0 "
                         + "     END ) as bhyt"

                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb and hd.mabn = :mabn "
                         + "    AND dt.bhyt IN (0,1,2) "
                         + "    AND hd.noitru = 0 "
                         + sngaylv
                         + "   AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.khochan IN (SELECT khocp2.khocpc "
                         + "                       FROM current.dmkhocp khocp2 "
                         + "                       WHERE khocp2.khoaduoc = 1 "
                         + "                             and khocp2.loai = 1)"
                         + "    AND hd.xoa = 0 ";

            // Binding matches GetThuocBHYT, including the 48-hour shift of ngaylv when taikham is
            // not 1.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            cmd.Parameters.Add(new NpgsqlParameter("namtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namtruoc;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }

        //*Lay Thuoc
        public DataTable GetThuoc(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            // Returns 'xbb' rows of makb and mabn for the given noitru, from khochan values in the
            // khoaduoc 1, loai 1 list, with the same taikham window as GetThuocBHYT. soct
            // optionally narrows them to one soctvp, and besides the usual columns the row's
            // toacon comes back as tcon, with NULL read as 0.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            string thangtruoc = "";
            string namtruoc = "";
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                // Kham Ngoai Tru Phai Tinh luon thang truoc
                PreMonth.PreMonth pm = new PreMonth.PreMonth(namkt, thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                namtruoc = Convert.ToString(pm.Nam);

                sngaylv = "  AND hd.ngayhd >= :ngaylv "
                       + "   AND (   (hd.thangkt = :thangkt AND hd.namkt = :namkt) "
                       + "           or "
                       + "           (hd.thangkt = :thangtruoc and namkt = :namtruoc)"
                       + "       )    ";
            }

            // With an empty soct no soctvp test is added, so paid and unpaid rows both come back;
            // otherwise only rows carrying that exact soct. A null soct is not equal to "", so it
            // adds the test, and soctvp = NULL is never true, so no row comes back.
            string csoct = "";
            if (soct != "")
            {
                csoct = "   AND soctvp = :soct ";
            }

            // The NOT (kyhieu 'TVT' AND loaitoa 1) test also drops rows with kyhieu 'TVT' and a
            // NULL loaitoa, since the inner AND is then NULL and NOT NULL is not true. Rows with
            // kyhieu 'TMO' are always left out, and a NULL kyhieu is read as '' in both tests, so
            // it passes them.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    CASE WHEN (hd.kyhieu = 'TVT' AND hd.loaitoa = 2) THEN 0 ELSE COALESCE(hd.bhyt,1) END as bhyt"
                          + "    ,COALESCE(hd.toacon,0) as tcon"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb " + csoct + "   AND hd.mabn = :mabn "
                         + "    AND dt.bhyt IN (0,1,2) " + sngaylv
                         + "   AND hd.noitru = :noitru "
                         + "    AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND ( hd.khochan IN (SELECT khocp2.khocpc "
                         + "                             FROM current.dmkhocp khocp2 "
                         + "                             WHERE khocp2.khoaduoc = 1 "
                         + "                                 and khocp2.loai = 1)"
                         + "             ) "
                         + "     AND hd.xoa = 0 ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            cmd.Parameters.Add(new NpgsqlParameter("namtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namtruoc;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException)
            {
                // A bare throw passes the same exception on with its stack trace as raised inside
                // Fill.
                throw;
            }

            return dt;

        }
        //THUOC Thu Phi 1 LAN
        public DataTable GetThuocThuPhi1Lan(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            // Like GetThuoc, except that the non-taikham window checks only thangkt/namkt with no
            // second period, khochan membership comes from an inner join rather than a WHERE
            // subquery, and an empty soct returns only rows not yet given a soctvp.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                // The lower bound is still ngaylv moved back 48 hours when bound below; the period
                // test covers thangkt/namkt alone, so no PreMonth object is needed here.
                sngaylv = "  AND hd.ngayhd >= :ngaylv "
                        + "   AND hd.thangkt = :thangkt "
                        + "   AND hd.namkt = :namkt ";
            }

            string csoct = "";
            if (soct != "")
            {
                csoct = "   AND soctvp = :soct ";
            }
            else
            {
                // With no soct only rows whose soctvp is NULL or '' come back; in GetThuoc an
                // empty soct applies no soctvp test at all.
                csoct = " AND coalesce(hd.soctvp,'') = '' ";
            }

            // hh1 keeps one row per mahh (DISTINCT ON) among dmthuoc rows that have a dmkho entry
            // whose dmkhocp row has khoaduoc 1 or 2 and loai 1; its WHERE on khocp turns its LEFT
            // JOINs into inner ones. The INNER JOIN drops pshdxn rows whose mahh is not in hh1,
            // whose khochan is not in the khoaduoc 1 or 2 list, or whose xoa is not 0. Only
            // hh1.mahh is used, so which row DISTINCT ON keeps does not change the result.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    CASE WHEN (hd.kyhieu = 'TVT' AND hd.loaitoa = 2) THEN 0 ELSE COALESCE(hd.bhyt,1) END as bhyt"
                         + "    ,COALESCE(hd.toacon,0) as tcon"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    INNER JOIN "
                            + "     (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.tenhh, hh.dvt, COALESCE(kho.bhyt,1) AS bhyt "
                            + "            , khocp.khocpc"
                            + "        FROM current.dmthuoc hh"
                            + "        LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                            + "        LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho"
                            + "        WHERE khocp.khoaduoc in (1,2) and khocp.loai = 1"
                            + "     ) hh1 ON hd.mahh = hh1.mahh and  hd.xoa = 0 and "
                            + "                                                                hd.khochan IN (select khocp2.khocpc "
                            + "                                                                               from current.dmkhocp khocp2"
                            + "                                                                               where khocp2.khoaduoc in (1,2) and khocp2.loai = 1 "
                            + "                                                                              )"
                            + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb " + csoct + "   AND hd.mabn = :mabn "
                         + "    AND dt.bhyt IN (0,1,2) " + sngaylv
                         + "   AND hd.noitru = :noitru "
                         + "    AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                            + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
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
        /// Reads 'xbb' rows of makb and mabn with a window and soctvp rule keyed on noitru rather
        /// than taikham, plus a khochan limit when bNhaThuoc is true. ngaylv is never shifted here
        /// and is used as given.
        /// </summary>
        public DataTable GetThuocNhaThuoc(string mabn, string makb, string soct, int noitru, DateTime ngaylv, string thangkt, string namkt, bool bNhaThuoc)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            // noitru 1 takes rows up to ngaylv; any other noitru takes every row of thangkt/namkt
            // with no date bound at all.
            if (noitru == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                sngaylv = "  AND hd.thangkt = :thangkt "
                        + "   AND hd.namkt = :namkt ";
            }

            string csoct = "";
            if (soct != "")
            {
                csoct = " AND soctvp = :soct ";
            }
            else
            {
                // Paid rows are left out when noitru is 1 or bNhaThuoc is set. Otherwise the CASE
                // leaves out paid rows only for group bhyt 0 or 4; for group bhyt 1 or 2 its two
                // tests together cover every soctvp, so those rows come back paid or not. For any
                // other group bhyt the CASE gives NULL, which also drops the row.
                if (noitru == 1 | bNhaThuoc)
                {
                    csoct = " AND coalesce(hd.soctvp,'') = '' ";
                }
                else
                {
                    csoct = " AND CASE WHEN dt.bhyt IN (0,4) THEN coalesce(hd.soctvp,'') = ''"
                          + "           WHEN dt.bhyt IN (1,2) THEN (coalesce(hd.soctvp,'') = '' OR coalesce(hd.soctvp,'') <> '') END ";
                }
            }

            string cKhoaduoc = "";
            // Only with bNhaThuoc is khochan limited, here to the khoaduoc 2, loai 1 list; without
            // it rows of any khochan qualify, since the SQL below has no other khochan test.
            if (bNhaThuoc)
            {
                cKhoaduoc = " AND hd.khochan in (SELECT khocp2.khocpc "
                          + "                     FROM current.dmkhocp khocp2 "
                          + "                     WHERE khocp2.khoaduoc = 2 "
                          + "                       and khocp2.loai = 1 ) ";

            }

            // A verbatim string with the filter pieces spliced in; cKhoaduoc goes last, after
            // hd.xoa = 0, which is why it begins with its own AND.
            string sql = @" SELECT
                              hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,
                              hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,
                              hd.giaban, hd.soluong, hd.theodon, hd.soctvp,
                              hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,
                              hh.tenhh, hh.dvt,cast(1 as boolean) as chon,
                              (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,
                              CASE WHEN (hd.kyhieu = 'TVT' AND hd.loaitoa = 2) THEN 0 ELSE COALESCE(hd.bhyt,1) END as bhyt,
                              COALESCE(hd.toacon,0) as tcon
                          FROM
                              current.dmthuoc hh
                          RIGHT JOIN
                              current.pshdxn hd ON hh.mahh = hd.mahh
                          LEFT JOIN
                              current.dmdoituong dt ON hd.madt = dt.madt
                          WHERE
                              hd.makh = :makb " + csoct + @"
                              AND hd.mabn = :mabn 
                              AND dt.bhyt IN (0,1,2) " + sngaylv + @"
                              AND hd.noitru = :noitru 
                              AND hd.loaixn = 'xbb' 
                              AND COALESCE(hd.kyhieu,'') <> 'TMO' 
                              AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 1)
                              AND hd.xoa = 0 " + cKhoaduoc;

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // ngaylv is bound unshifted whatever noitru is; when noitru is not 1 the text does not
            // name it.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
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
        /// Reads 'xbl' rows of makb carrying soct on the calendar day ngaylv within thangkt/namkt.
        /// There is no mabn or noitru filter, and dtbhyt and bhyt come back as 0 for every row.
        /// </summary>
        public DataTable GetThuocBanLe(string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            // The setting is prefixed with "0" so an empty or null value parses as 0: "" gives
            // "0", which is 0, and "1" gives "01", which is 1. A non-numeric value makes
            // Convert.ToInt16 throw FormatException. Only exactly 1 switches to loaitoa 0 and the
            // khoaduoc 2 list; any other number keeps loaitoa 1 and khoaduoc 1.
            int bvienphi = Convert.ToInt16("0" + ClsThamSo.GetThamSo("vpnhathuoc"));

            string loaitoa = " AND hd.loaitoa = 1 ";
            string khoduoc = " and cp.khoaduoc = 1";
            if (bvienphi == 1)
            {
                loaitoa = " AND hd.loaitoa = 0 ";
                khoduoc = " and cp.khoaduoc = 2";
            }

            string strngaylv = "";

            // ngayhd is cast to date so the time part of the stored value does not matter; the
            // month and year strings must also match.
            strngaylv = "  AND hd.ngayhd::date = :ngaylv "
                      + "   AND hd.thangkt = :thangkt "
                      + "   AND hd.namkt = :namkt ";

            string csoct = "";
            // soctvp must equal soct in every case; an empty soct then matches rows holding '' but
            // not rows holding NULL, because NULL = '' is not true.
            csoct = "   AND soctvp = :soct ";

            // Here khochan is matched against cp.khocp of dmkhocp rows with loai 1 and the chosen
            // khoaduoc. With the default loaitoa 1, the NOT test further down also drops every row
            // with kyhieu 'TVT'.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, 0 as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    (0) as bhyt"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh AND kho.makho = hd.khochan"
                         + "  WHERE hd.makh = :makb " + csoct
                         + "   AND hd.khochan in (select cp.khocp from current.dmkhocp cp where cp.loai = 1 " + khoduoc + " ) "
                         + strngaylv
                         + "   AND hd.loaixn = 'xbl' "
                         + loaitoa
                         + "   AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;

        }
        //Thuoc Chenh Lech Gia Thuoc
        public DataTable GetThuocChenhLechGiaThuoc(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            // Same bhyt and money columns as GetThuocBHYTChenhLechGiaThuoc, but it takes noitru
            // and an optional soct, and when taikham is not 1 there is no ngayhd bound: the window
            // is only thangkt/namkt or pm's period.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            string thangtruoc = "";
            string namtruoc = "";
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                PreMonth.PreMonth pm = new PreMonth.PreMonth(namkt, thangkt);
                thangtruoc = Convert.ToString(pm.Thang);
                namtruoc = Convert.ToString(pm.Nam);

                sngaylv = "  AND (   (hd.thangkt = :thangkt AND hd.namkt = :namkt) "
                        + "           or "
                        + "           (hd.thangkt = :thangtruoc and hd.namkt = :namtruoc)"
                        + "       )  ";
            }

            // An empty soct adds no soctvp test, so paid and unpaid rows both come back; a given
            // soct keeps only rows carrying it.
            string csoct = "";
            if (soct != "")
            {
                csoct = "   AND soctvp = :soct ";
            }

            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, (hd.giabhyt * hd.soluong) AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    (CASE WHEN (hd.kyhieu = 'TVT' and hd.loaitoa = 2) THEN 0 "
                         + "          WHEN COALESCE(hd.bhyt,1) = 0 THEN COALESCE(hd.bhyt,1)"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh.thuocsd,0) IN ('0','2'))) THEN COALESCE(hd.bhyt,1)"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh.thuocsd,0) IN ('0','1'))) THEN COALESCE(hd.bhyt,1)"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh.thuocsd,0) = 1 )) THEN 0"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh.thuocsd,0) = 2 )) THEN 0"
                         + "     END)as bhyt"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb and hd.mabn = :mabn " + csoct + "   AND dt.bhyt IN (0,1,2) " + sngaylv
                         + "   AND hd.noitru = :noitru "
                         + "    AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.khochan IN (SELECT khocp2.khocpc "
                         + "                       FROM current.dmkhocp khocp2 "
                         + "                       WHERE khocp2.khoaduoc = 1 "
                         + "                             and khocp2.loai = 1)"
                         + "    AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            }
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangtruoc;
            cmd.Parameters.Add(new NpgsqlParameter("namtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namtruoc;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }
        //Ngoai tru Thuoc Duoc
        public DataTable GetThuocDuoc(string mabn, string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            // Reads 'xbb' rows of makb and mabn with noitru 0, group bhyt 0 and soctvp equal to
            // soct, from khochan values in the khoaduoc 1, loai 1 list. There is no taikham
            // switch: the window is always ngayhd from ngaylv minus 48 hours on, within
            // thangkt/namkt or pm's period. bhyt is the row value with NULL read as 1, without the
            // 'TVT' override used elsewhere.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
             // pm is read only when binding the thangtruoc and namtruoc parameters below.
             PreMonth.PreMonth pm = new PreMonth.PreMonth(namkt, thangkt);

            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    COALESCE(hd.bhyt,1) as bhyt"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb and hd.mabn = :mabn "
                         + "    AND soctvp = :soct "
                         + "    AND dt.bhyt = 0 "
                         + "    AND hd.ngayhd::date >= :ngaylv "
                         + "    AND (   (hd.thangkt = :thangkt and hd.namkt = :namkt) "
                         + "            or "
                         + "            (hd.thangkt = :thangtruoc and hd.namkt = :namtruoc)"
                         + "        )"
                         + "    AND hd.noitru = 0 "
                         + "    AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 "
                         + "    AND ( hd.khochan IN (SELECT khocp2.khocpc "
                         + "                             FROM current.dmkhocp khocp2 "
                         + "                             WHERE khocp2.khoaduoc = 1 "
                         + "                                 and khocp2.loai = 1)"
                         + "             ) ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // ngayhd is cast to date in the SQL and this parameter is a Date, so the test is day
            // against day: ngaylv on the 10th lets in rows from the 8th.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
           
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("thangtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString(pm.Thang);
            cmd.Parameters.Add(new NpgsqlParameter("namtruoc", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = Convert.ToString(pm.Nam);

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }
        //THUOC TU TRUC
        public DataTable GetThuocTuTrucNhaThuoc(string mabn, string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            // Reads 'xbb' rows of makb and mabn with soctvp equal to soct, noitru 0, group bhyt 0
            // and toatutruc 1, from khochan values in the khoaduoc 2, loai 1 list, from ngaylv
            // minus 48 hours and within the current or previous thangkt/namkt period. tenhh and
            // dvt come from hh1, which holds one row per mahh; both are dmthuoc columns, so they
            // are the same whichever dmkho row DISTINCT ON keeps.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string strthkt = "";

            // The previous period is worked out here with DateTime rather than PreMonth. namkt and
            // thangkt must parse as integers and thangkt must lie in 1 to 12, or Convert.ToInt32
            // or the DateTime constructor throws before any SQL runs. For thangkt '03' this gives
            // thangpre '02' in the same year; for thangkt '1' it gives '12' and a year one less
            // than namkt.
            DateTime dtnamthang = new DateTime(Convert.ToInt32(namkt), Convert.ToInt32(thangkt), 1);
            string thangpre = dtnamthang.AddMonths(-1).Month.ToString().PadLeft(2, '0');
            string namthangpre = dtnamthang.AddMonths(-1).Year.ToString();

            // thangpre and namthangpre go into the SQL as quoted literals, not parameters. The
            // piece starts with or, so it extends the (thangkt AND namkt) test inside the
            // parentheses that close right after it.
            strthkt = " or (hd.thangkt = '" + thangpre + "'" + " AND hd.namkt = '" + namthangpre + "') ";

            // The RIGHT JOIN to hh1 carries the khochan and toatutruc tests in its ON clause; the
            // WHERE tests on hd columns then drop any hh1 row without a matching pshdxn row, so in
            // effect only matched pairs come back.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh1.tenhh, hh1.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    COALESCE(hd.bhyt,1) as bhyt"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                         + "    RIGHT JOIN "
                            + "     (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.tenhh, hh.dvt, COALESCE(kho.bhyt,1) AS bhyt "
                            + "            , khocp.khocpc"
                            + "        FROM current.dmthuoc hh"
                            + "        LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                            + "        LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho"
                            + "        WHERE khocp.khoaduoc in (2) and khocp.loai = 1"
                            + "     ) hh1 ON hd.mahh = hh1.mahh"
                            + "                                                          AND ( hd.khochan IN (SELECT khocp2.khocpc "
                            + "                                                                             FROM current.dmkhocp khocp2 "
                            + "                                                                             WHERE khocp2.khoaduoc in (2)"
                            + "                                                                               and khocp2.loai = 1)"
                            + "                                                               ) "
                            + "                                                          AND hd.toatutruc = 1 "
                            + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb and hd.mabn = :mabn"
                         + "    AND soctvp = :soct"
                         + "    AND dt.bhyt = 0"
                         + "    AND hd.ngayhd::date >= :ngaylv "
                         + "    AND (   (hd.thangkt = :thangkt AND hd.namkt = :namkt) "
                         + "    " + strthkt + "       )"
                         + "    AND hd.noitru = 0 "
                         + "    AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv.AddHours(-48);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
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
        /// Sums rows with noitru 1 of maba and mabn up to ngaylv into one line per group bhyt,
        /// madv, mahh, tenhh, dvt, giaban, row bhyt, tcon and soctvp. NULL soctvp is turned into ''
        /// before the soct test, so an empty soct selects every row that has no soctvp, whether
        /// NULL or ''.
        /// </summary>
        public DataTable GetThuocNoi(string mabn, string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string csoct = "";
            csoct = "   AND COALESCE(hd.soctvp,'') = :soct ";

            // 'xbb' rows add and 'nkt' or 'ttt' rows subtract: 'xbb' soluong 10 and 'nkt' soluong
            // 3 give 7. thanhtienbh takes thanhtien when giabhyt is 0 and thanhtienbhyt when it is
            // above 0; chenhlech takes thanhtien minus thanhtienbhyt only when giabhyt is above 0.
            // An 'xbb' row with giabhyt above 0, thanhtien 12000 and thanhtienbhyt 10000 gives
            // thanhtienbh 10000 and chenhlech 2000. Rows of other loaixn add 0 to every sum.
            string sql = " SELECT dt.bhyt as dtbhyt,"
                         + "    hd.madv, hd.mahh, hh.tenhh, hh.dvt, hd.giaban,"
                         + "    cast(1 as boolean) as chon,"
                         + "    hd.bhyt, hd.soctvp,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.soluong ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.soluong ELSE 0 END)) AS soluong,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.thanhtien ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.thanhtien ELSE 0 END)) As thanhtien"
                         + "    , COALESCE(hd.toacon,0) as tcon"
                        + "    , SUM("
                        + "          (CASE WHEN (hd.loaixn = 'xbb' AND hd.giabhyt = 0) THEN hd.thanhtien"
                        + "                WHEN (hd.loaixn = 'xbb' AND hd.giabhyt > 0) THEN hd.thanhtienbhyt"
                        + "                ELSE 0 END)"
                        + "           -"
                        + "          (CASE WHEN (hd.loaixn in ('nkt','ttt') AND hd.giabhyt = 0) THEN hd.thanhtien"
                        + "               WHEN (hd.loaixn in ('nkt','ttt') AND hd.giabhyt > 0) THEN hd.thanhtienbhyt"
                        + "               ELSE 0 END)"
                        + "         ) as thanhtienbh"
                        + "    , SUM("
                        + "          (CASE WHEN (hd.loaixn = 'xbb' AND hd.giabhyt > 0 ) THEN hd.thanhtien - hd.thanhtienbhyt"
                        + "                ELSE 0 END)"
                        + "           -"
                        + "          (CASE WHEN (hd.loaixn in ('nkt','ttt') AND hd.giabhyt > 0) THEN hd.thanhtien - hd.thanhtienbhyt"
                        + "                ELSE 0 END)"
                        + "         ) as chenhlech"
                         + "  FROM current.pshdxn hd "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt "
                         + "     LEFT JOIN current.dmthuoc hh ON hd.mahh = hh.mahh"
                         + "  WHERE hd.makh = :maba"
                         + "    AND hd.mabn = :mabn "
                         + "   " + csoct
                         + "   AND hd.noitru = 1"
                         + "  AND dt.bhyt IN ('0','1','2')"
                         + "    AND hd.ngayhd <= :ngaylv "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' "
                         + "    AND hd.xoa = 0 "
                         + "    AND hd.khochan IN (SELECT khocp2.khocpc "
                         + "                        FROM current.dmkhocp khocp2 "
                         + "                        WHERE khocp2.khoaduoc in (1) and khocp2.loai = 1)"

                         + "  GROUP BY dtbhyt, hd.madv, hd.mahh, hh.tenhh, hh.dvt, hd.giaban, hd.bhyt,tcon, hd.soctvp ";
            // maba is bound to :maba and compared with hd.makh; the remaining filters, including
            // the khochan list, are fixed text.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }

        public DataTable GetThuocNoiChenhLechGiaThuoc(string mabn, string maba, string soct, DateTime ngaylv)
        {
            // Like GetThuocNoi, but bhyt is worked out per line from the group bhyt and thuocsd,
            // the covered amount follows the same rules, and soctvp is neither returned nor
            // grouped on. hh1 is joined on both mahh and khochan, so a row whose khochan is not a
            // khoaduoc 1, loai 1 khocpc gets NULL tenhh, dvt and thuocsd, and thuocsd is then read
            // as 0.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            // bhyt follows the thuocsd rules of GetThuocBHYTChenhLechGiaThuoc without the 'TVT'
            // override, and when the group bhyt is 0 or NULL it is the row bhyt with NULL read as
            // 0. thanhtienBH sums thanhtienbhyt only for row bhyt 1 with group bhyt 2, or with
            // group bhyt 1 and thuocsd not '1'; chenhlech is thanhtien minus that amount. With
            // group bhyt 1, thanhtien 12000 and thanhtienbhyt 10000, thuocsd 0 gives 10000 and
            // 2000, and thuocsd 1 gives 0 and 12000. 'nkt' and 'ttt' rows subtract the same way.
            string sql = " SELECT dt.bhyt as dtbhyt,"
                         + "    hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban,"
                         + "    cast(1 as boolean) as chon,"
                         + "    (CASE WHEN COALESCE(hd.bhyt,1) = 0 THEN COALESCE(hd.bhyt,1)"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh1.thuocsd,0) IN ('0','2'))) THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh1.thuocsd,0) IN ('0','1'))) THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh1.thuocsd,0) = 1 )) THEN 0"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh1.thuocsd,0) = 2 )) THEN 0" 
                        + "          WHEN (COALESCE(dt.bhyt,0) = 0) THEN COALESCE(hd.bhyt,0)"
                         + "     END)as bhyt,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.soluong ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.soluong ELSE 0 END)) AS soluong,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.thanhtien ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.thanhtien ELSE 0 END)) As thanhtien,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb' AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1))) THEN hd.thanhtienbhyt ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt') AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1))) THEN hd.thanhtienbhyt ELSE 0 END)) As thanhtienBH,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN (hd.thanhtien - (CASE WHEN ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN hd.thanhtienbhyt ELSE 0 END)) ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN (hd.thanhtien - (CASE WHEN ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN hd.thanhtienbhyt ELSE 0 END)) ELSE 0 END)) As chenhlech"
                        + "    ,COALESCE(hd.toacon,0) as tcon"
                         + "  FROM current.pshdxn hd "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt "
                            + "     LEFT JOIN "
                            + "    (SELECT hh.mahh, hh.tenhh, hh.dvt, COALESCE(kho.bhyt,1) AS bhyt,COALESCE(hh.thuocsd,0) AS thuocsd, khocp.khocpc"
                            + "        FROM current.dmthuoc hh"
                            + "        LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                            + "        LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho"
                            + "        WHERE khocp.khoaduoc = 1 and khocp.loai = 1 "
                            + "    ) hh1 ON hd.mahh = hh1.mahh AND hd.khochan = hh1.khocpc"
                         + "  WHERE hd.makh = :maba"
                         + "    AND hd.mabn = :mabn"
                         + "    AND COALESCE(hd.soctvp,'') = :soct"
                         + "    AND hd.noitru = 1"
                         + "  AND dt.bhyt IN ('0','1','2')"
                         + "    AND hd.ngayhd <= :ngaylv "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 "

                         + "  GROUP BY dtbhyt, hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban, hd.bhyt,tcon,hh1.bhyt,hh1.thuocsd ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }
        //Noi
        public DataTable GetThuocNoiTemp(string mabn, string maba, string soct, DateTime ngaylv)
        {
            // Same shape as GetThuocNoi, without the soctvp, thanhtienbh and chenhlech columns,
            // read from current.fpshdxn. Only 'nkt' rows are subtracted here, and there is no
            // khochan or 'TVT' filter. hh1 supplies tenhh and dvt through a LEFT JOIN on mahh
            // alone, so rows whose mahh is not in hh1 still come back with NULL names.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            // bhyt is the row's raw value, NULL included, and is part of the grouping, so rows
            // that differ only in bhyt form separate lines.
            string sql = " SELECT dt.bhyt as dtbhyt,"
                         + "    hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban,"
                         + "    cast(1 as boolean) as chon,"
                         + "    hd.bhyt,"
                         + "    SUM((CASE WHEN hd.loaixn = 'xbb' THEN hd.soluong ELSE 0 END)-(CASE WHEN hd.loaixn = 'nkt' THEN hd.soluong ELSE 0 END)) AS soluong,"
                         + "    SUM((CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ELSE 0 END)-(CASE WHEN hd.loaixn = 'nkt' THEN hd.thanhtien ELSE 0 END)) As thanhtien,"
                         + "    COALESCE(hd.toacon,0) as tcon"
                         + "  FROM current.fpshdxn hd "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt "
                         + "    LEFT JOIN "
                            + "    (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.tenhh, hh.dvt, COALESCE(kho.bhyt,1) AS bhyt"
                            + "        FROM current.dmthuoc hh"
                            + "        LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                            + "        LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho"
                            + "        WHERE khocp.khoaduoc = 1 and khocp.loai = 1"
                         + " ) hh1 ON hd.mahh = hh1.mahh"
                         + "  WHERE hd.makh = :maba"
                         + "    AND hd.mabn = :mabn"
                         + "    AND COALESCE(hd.soctvp,'') = :soct"
                         + "    AND hd.noitru = 1"
                         + "  AND dt.bhyt IN ('0','1','2')"
                         + "    AND hd.ngayhd <= :ngaylv "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "   AND hd.xoa = 0 "
                         + "  GROUP BY dtbhyt, hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban, hd.bhyt, tcon ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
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
        /// Writes Soctvp into every row of Makh that has no soctvp yet, dated exactly Ngayhd within
        /// Thangkt/Namkt with xoa 0 and toaxv '0', whatever its mahh, loaixn or mabn, inside a
        /// transaction it begins and ends itself.
        /// </summary>
        public void Update(IEntity entity)
        {
            // The connection must already be open, since BeginTransaction does not open it.
            trans = conn.BeginTransaction();

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;
            // Rows with soctvp '' or NULL count as not yet marked; a row that already holds a
            // value keeps it, so two runs with different Soctvp values leave the first value in
            // place.
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND ngayhd = :ngay"
                         + " AND thangkt = :thangkt "
                         + " AND namkt = :namkt "
                         + " AND (soctvp ='' OR soctvp isnull)"
                         + " AND xoa = 0 "
                         + " AND toaxv = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;
            cmd.Transaction = trans;

            try
            {
                // Commit follows the update directly; on an NpgsqlException the transaction is
                // rolled back before the exception is rethrown, so no row keeps the new soctvp.
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        //Noi Tru & Ngoai Tru
        public void Update(IEntity entity, object condition, int taikham)
        {
            // condition must be a list of quoted mahh values such as 'A1','B2'; Convert.ToString
            // turns a null condition into "", which SplitInList rejects. The list is parsed before
            // the transaction begins, so a malformed list throws ArgumentException without
            // starting one.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            trans = conn.BeginTransaction();
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            // taikham 1 marks rows up to Ngayhd; other values mark rows from Ngayhd minus 48 hours
            // within Thangkt/Namkt, and both branches keep only loaixn 'xbb'.
            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd >= :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            // Each listed mahh becomes its own :inlistN parameter, so two values give IN
            // (:inlist0,:inlist1). There is no mabn filter, so matching rows of every mabn under
            // makb are marked.
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND loaixn = 'xbb' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            // The inlist parameters come from the same counter that InListParams used to write the
            // text, so the names in the SQL and the bound parameters line up.
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd.AddHours(-48);

            }
            // thangkt and namkt are bound in both branches; only the non-taikham text names them.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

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
        //Noi Tru & Ngoai Tru
        public void Update(IEntity entity, object condition, int taikham, NpgsqlTransaction pTrans)
        {
            // Same marking as the overload above, further limited to thuoc.Mabn and run inside the
            // caller's pTrans. It neither commits nor rolls back, so the caller decides the
            // outcome of this command together with its others in that transaction.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd >= :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb and mabn = :mabn"
                         + " AND loaixn = 'xbb' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            // pTrans must be a transaction of conn; the command runs inside it.
            cmd.Transaction = pTrans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Mabn;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd.AddHours(-48);

            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                // The exception goes back to the caller, who still owns pTrans and must end it.
                throw ex;
            }
        }
        //Noi Tru & Ngoai Tru
        public void Update(IEntity entity, object condition, int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            // Same as the pTrans overload but without a mabn filter, adding a noitru test and,
            // when the setting asks for it, a toatutruc test.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd >= :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            string noitru = "";
            // 0 selects noitru 0 rows; any other iNoiTru, not only 1, selects noitru 1.
            if (iNoiTru == 0)
            {
                //Ngoai Tru
                noitru = " and noitru = 0 ";
            }
            else
            {
                noitru = " and noitru = 1 ";
            }

            string tutruc = "";
            // The setting is read on every call; only the exact string "1" adds the toatutruc = 1
            // limit, and any other value, null included, leaves it out.
            if (ClsThamSo.GetThamSo("vptutrucnhathuoc") == "1")
            {
                tutruc = " and toatutruc = 1 ";
            }
            // noitru and tutruc each begin with their own 'and', so they can follow the closing
            // parenthesis of the IN list directly.
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND loaixn = 'xbb' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ")"+ noitru + tutruc
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd.AddHours(-48);

            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        //Ban Le
        public void UpdateBanLe(IEntity entity, object condition, int taikham)
        {
            // Marks 'xbl' rows of makb whose mahh is listed, in its own transaction. The
            // non-taikham window is the calendar day of Ngayhd, with no 48-hour shift, within
            // Thangkt/Namkt; taikham 1 takes everything up to Ngayhd.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            trans = conn.BeginTransaction();
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                // ngayhd is cast to date so rows at any time of that day match.
                sngaylv = "  AND ngayhd::date = :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND loaixn = 'xbl' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            // Ngayhd is bound as given for both taikham branches.
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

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
        //Ban Le
        public void UpdateBanLe(IEntity entity, object condition, int taikham, NpgsqlTransaction pTrans)
        {
            // Same update as the overload above, run in the caller's pTrans with no commit or
            // rollback, so the caller ends the transaction.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd::date = :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND loaixn = 'xbl' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

        }
        //Noi
        public void UpdateNoi(IEntity entity, object condition, DateTime ngaylv)
        {
            // Marks rows with noitru 1 of makb up to ngaylv, in its own transaction, choosing rows
            // by a text key rather than by mahh alone, so condition must list keys built the same
            // way as the SQL builds them.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            trans = conn.BeginTransaction();
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            // The key is mahh, then the dmdoituong bhyt of the row's madt, then the row bhyt
            // unless chenhlechgiathuoc is "1", then toacon, joined as text. For mahh 'A', group
            // bhyt 1, row bhyt 0 and toacon 0 the key is 'A100', or 'A10' when the setting is "1".
            // If any part is NULL the whole key is NULL and the row is never marked.
            string bhyttoacon = "||hd.bhyt";
            if (ClsThamSo.GetThamSo("chenhlechgiathuoc")=="1")
            {
                bhyttoacon = "";
            }

            // Rows with toacon 0 always qualify; rows with toacon 1 only when the row bhyt is 0 or
            // the madt's group has bhyt 0; any other toacon never does. The 'TVT1' test joins
            // kyhieu and loaitoa with NULLs read as '' and 0, so only kyhieu 'TVT' with loaitoa 1
            // is left out, and a NULL loaitoa counts as 0.
            string sql = " UPDATE current.pshdxn hd"
                         + " SET soctvp = :soct "
                         + " WHERE hd.makh = :makb "
                         + " AND (hd.soctvp ='' OR hd.soctvp isnull)"
                         + " AND (hd.mahh "
                             + "              ||(select dt1.bhyt from current.dmdoituong dt1 where hd.madt = dt1.madt) "
                             + bhyttoacon
                             + "             ||hd.toacon "
                             + "       ) "
                             + "   IN (" + InListParams(inList.Length) + ") AND hd.ngayhd <= :ngaylv "
                             + " AND hd.xoa = 0 "
                             + " AND (hd.toacon = 0 OR (hd.toacon = 1 AND hd.bhyt = 0) "
                             + "                     OR (hd.toacon = 1 AND hd.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0)))"
                             + " AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                             + " AND (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' "
                             + " AND noitru = 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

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
        //Noi
        public void UpdateNoi(IEntity entity, object condition, DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            // Runs in the caller's pTrans and never commits or rolls it back, so the caller ends
            // that transaction.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;
            // Builds the same match key as the transaction-owning UpdateNoi: mahh, group bhyt, row
            // bhyt unless "chenhlechgiathuoc" is "1", then toacon. This overload also limits rows
            // to the patient (mabn). Like it, it skips the 'TMO' and 'TVT'+loaitoa 1 rows, which the
            // inpatient reads also leave out.
            string bhyttoacon = "||hd.bhyt";
            if (ClsThamSo.GetThamSo("chenhlechgiathuoc")=="1")
            {
                bhyttoacon = "";
            }
            string sql = " UPDATE current.pshdxn hd"
                         + " SET soctvp = :soct "
                         + " WHERE hd.makh = :makb and hd.mabn = :mabn "
                         + " AND (hd.soctvp ='' OR hd.soctvp isnull)"
                         + " AND (hd.mahh "
                             + "              ||(select dt1.bhyt from current.dmdoituong dt1 where hd.madt = dt1.madt) "
                             + bhyttoacon
                             + "             ||hd.toacon "
                             + "       ) "
                             + "   IN (" + InListParams(inList.Length) + ") AND hd.ngayhd <= :ngaylv "
                             + " AND hd.xoa = 0 "
                             + " AND (hd.toacon = 0 OR (hd.toacon = 1 AND hd.bhyt = 0) "
                             + "                     OR (hd.toacon = 1 AND hd.madt IN (SELECT dt.madt FROM current.dmdoituong dt WHERE dt.bhyt = 0)))"
                            + " AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                            + " AND (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' "
                             + " AND noitru = 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        //*Noi Ngoai Tru
        public void UpdateBANgoaiTru(IEntity entity, object condition, DateTime ngaylv)
        {
            // Marks rows with noitru 0 of makb up to ngaylv whose mahh is listed, in its own
            // transaction. It tests neither loaixn nor mabn, so rows of every loaixn and every
            // mabn under makb qualify.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            trans = conn.BeginTransaction();
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND (soctvp ='' OR soctvp isnull)"
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND ngayhd <= :ngaylv "
                         + " AND xoa = 0 "
                         + " AND noitru = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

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
        //*Noi Ngoai Tru
        public void UpdateBANgoaiTruThuHangNgay(IEntity entity, object condition, DateTime ngaylv)
        {
            // Same as UpdateBANgoaiTru except that ngayhd must equal ngaylv, bound as a Date, so
            // only that one day's rows are marked.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            trans = conn.BeginTransaction();
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND (soctvp ='' OR soctvp isnull)"
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND ngayhd = :ngaylv "
                         + " AND xoa = 0 "
                         + " AND noitru = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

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
        /// Undoes a marking: rows of makb with xoa 0 whose soctvp equals filter get soctvp ''
        /// again, in its own transaction. The Update methods accept both '' and NULL as not yet
        /// marked, so cleared rows can be marked again later.
        /// </summary>
        public void Delete(IEntity entity, object filter, int taikham)
        {
            trans = conn.BeginTransaction();
            // filter must be a string or null, or the cast throws InvalidCastException. A null
            // filter binds a NULL soct, and soctvp = NULL is never true, so nothing changes.
            string thungan = (string)filter;

            string sngaylv = "";

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            // taikham 1 limits to rows up to Ngayhd; any other taikham limits to thuoc.Mabn
            // instead, with no date or period test.
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = " AND mabn = :mabn ";
            }

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb "
                        + sngaylv
                         + " AND soctvp = :soct "
                         + " AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd.AddHours(-48);

            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Mabn;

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

        //Noi Tru & Ngoai Tru
        public void Delete(IEntity entity, object filter, int taikham, NpgsqlTransaction pTrans)
        {
            // Clears soct from rows of makb and thuoc.Mabn inside the caller's pTrans. taikham 1
            // limits to rows up to Ngayhd; other values limit to Thangkt/Namkt with no date test.
            string thungan = (string)filter;

            string sngaylv = "";

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND thangkt = :thangkt "
                        + "   AND namkt = :namkt ";

            }
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb and mabn = :mabn "
                        + sngaylv + " AND soctvp = :soct AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Mabn;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd.AddHours(-48);

            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }
        //Noi Tru & Ngoai Tru
        public void Delete(IEntity entity, object filter, int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            // Like the pTrans overload but without a mabn filter, adding a noitru test in which 0
            // selects noitru 0 and any other value noitru 1.
            string thungan = (string)filter;

            string sngaylv = "";

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND thangkt = :thangkt "
                        + "   AND namkt = :namkt ";

            }

            string noitru = "";
            if (iNoiTru == 0)
            {
                noitru = " AND noitru = 0 ";
            }
            else
            {
                noitru = " AND noitru = 1 ";
            }

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb "
                        + sngaylv + " AND soctvp = :soct"+ noitru +" AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            if (taikham == 1)
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            }
            else
            {
                cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd.AddHours(-48);

            }
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException)
            {
                // Rethrown as is; the caller owns pTrans and decides whether to roll it back.
                throw;
            }
        }
        //Noi
        public void DeleteNoi(IEntity entity, object filter, DateTime ngaylv)
        {
            // Clears soct from every row of makb up to ngaylv with xoa 0, in its own transaction,
            // with no noitru or mabn test.
            trans = conn.BeginTransaction();
            string thungan = (string)filter;

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb "
                        + " AND soctvp = :soct " + " AND ngayhd <= :ngaylv "
                         + " AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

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
        //Noi
        public void DeleteNoi(IEntity entity, object filter, DateTime ngaylv, NpgsqlTransaction transs)
        {
            // Same clearing, limited to thuoc.Mabn and run in the caller's transs. On an
            // NpgsqlException it rolls transs back itself before rethrowing, so the caller gets
            // the exception with that transaction already ended and must not commit or roll it
            // back again.
            string thungan = (string)filter;

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb and mabn = :mabn "
                        + " AND soctvp = :soct " + " AND ngayhd <= :ngaylv "
                         + " AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = transs;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                transs.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Reads 'xbb' rows of makb and mabn carrying soct, for the given noitru. taikham 1 takes
        /// rows up to ngaylv; other values take rows on ngaylv itself, unshifted, within
        /// thangkt/namkt. bhyt is the raw row value, NULL included.
        /// </summary>
        public DataTable GetThuocTPHangNgay(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                sngaylv = "  AND hd.ngayhd = :ngaylv "
                        + "   AND hd.thangkt = :thangkt "
                        + "   AND hd.namkt = :namkt ";

            }

            // The test hd.khochan = kho.makho in the WHERE turns the LEFT JOIN to dmkho into an
            // inner join; as dmkho is joined on mahh, only rows whose khochan is a dmkho makho
            // listed for that mahh come back.
            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    hd.bhyt as bhyt"
                          + "    ,COALESCE(hd.toacon,0) as tcon"
                          + "  FROM current.dmthuoc hh "
                          + "    RIGHT JOIN current.pshdxn hd ON hh.mahh = hd.mahh "
                          + "    LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                          + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                          + "  WHERE hd.makh = :makb "
                          + "    AND hd.mabn = :mabn "
                          + "    AND soctvp = :soct"
                          + "    AND hd.khochan = kho.makho"
                          + "    AND dt.bhyt IN (0,1,2) " + sngaylv
                          + "   AND hd.noitru = :noitru "
                          + "    AND hd.loaixn = 'xbb' "
                          + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);            
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            // Unlike most reads, ngaylv is bound unshifted for both taikham values.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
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
        /// Marks only toaxv '1' rows of makb with loaixn 'xbb' whose mahh is listed, in its own
        /// transaction. The non-taikham window is ngayhd equal to Ngayhd, unshifted, within
        /// Thangkt/Namkt; taikham 1 takes everything up to Ngayhd.
        /// </summary>
        public void UpdateToaXuatVien(IEntity entity, object condition, int taikham)
        {
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            trans = conn.BeginTransaction();
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd = :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND loaixn = 'xbb' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND toaxv = '1' "
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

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

        //Noi Tru & Ngoai Tru
        public void UpdateToaXuatVien(IEntity entity, object condition, int taikham, NpgsqlTransaction pTrans)
        {
            // Same update inside the caller's pTrans, with no commit or rollback and no mabn
            // filter.
            string scon = Convert.ToString(condition);
            string[] inList = SplitInList(scon);
            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd = :ngay "
                        + "  AND thangkt = :thangkt "
                        + "  AND namkt = :namkt ";

            }
            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = :soct "
                         + " WHERE makh = :makb "
                         + " AND loaixn = 'xbb' " + sngaylv
                         + " AND (soctvp ='' OR soctvp isnull) "
                         + " AND mahh IN (" + InListParams(inList.Length) + ") "
                         + " AND toaxv = '1' "
                         + " AND xoa = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            AddInListParams(cmd, inList);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Soctvp;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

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
        /// Clears soct from rows of makb in its own transaction, with the same date window as
        /// UpdateToaXuatVien. toaxv and loaixn are not tested, so any row carrying soct inside that
        /// window is cleared.
        /// </summary>
        public void DeleteToaXuatVien(IEntity entity, object filter, int taikham)
        {
            trans = conn.BeginTransaction();
            string thungan = (string)filter;

            string sngaylv = "";

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd = :ngay "
                        + "   AND thangkt = :thangkt "
                        + "   AND namkt = :namkt ";
            }

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb "
                        + sngaylv
                        + " AND soctvp = :soct "
                         + " AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = trans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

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
        /// Same clearing inside the caller's pTrans, with no commit or rollback.
        /// </summary>
        public void DeleteToaXuatVien(IEntity entity, object filter, int taikham, NpgsqlTransaction pTrans)
        {

            string thungan = (string)filter;

            string sngaylv = "";

            thuoc = (HosFees.DataAccess.Entities.Thuoc)entity;

            if (taikham == 1)
            {
                sngaylv = " AND ngayhd <= :ngay ";
            }
            else
            {
                sngaylv = "  AND ngayhd = :ngay "
                        + "   AND thangkt = :thangkt "
                        + "   AND namkt = :namkt ";
            }

            string sql = " UPDATE current.pshdxn "
                         + " SET soctvp = ''"
                         + " WHERE makh = :makb "
                        + sngaylv
                        + " AND soctvp = :soct "
                         + " AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Transaction = pTrans;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thungan;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Makh;
            cmd.Parameters.Add(new NpgsqlParameter("ngay", NpgsqlTypes.NpgsqlDbType.Date)).Value = thuoc.Ngayhd;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thuoc.Namkt;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        //**Thuoc BHYT THEO THANG
        public DataTable GetThuocBHYTTheoThang(string makb, DateTime ngaylv, string thangkt, string namkt, int taikham)
        {
            // Reads every 'xbb' row with noitru 0 of makb from current.fpshdxn, for all mabn and
            // paid or not, within the taikham window: up to ngaylv, or ngayhd equal to ngaylv
            // within thangkt/namkt. bhyt comes from the matched dmkho row with NULL read as 1, and
            // the khochan = makho test makes that join inner.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                sngaylv = " AND hd.ngayhd = :ngaylv "
                        + " AND hd.thangkt = :thangkt "
                        + " AND hd.namkt = :namkt ";

            }

            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.thanhtien,"
                         + "    hd.tienvat AS thanhtienBH,"
                         + "    hd.soctvp, hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    COALESCE(kho.bhyt,1) as bhyt"
                         + "  FROM current.dmthuoc hh "
                          + "    RIGHT JOIN current.fpshdxn hd ON hh.mahh = hd.mahh "
                          + "    LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                          + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                          + "  WHERE hd.makh = :makb "
                          + "    AND hd.khochan = kho.makho"
                          + "    AND dt.bhyt IN (0,1,2) "
                          + "    AND hd.noitru = 0 " + sngaylv
                          + "   AND hd.loaixn = 'xbb' "
                          + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }
        //Noi Tru & Ngoai Tru
        public DataTable GetThuocTheoThang(string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            // Like GetThuocBHYTTheoThang but for the given noitru, limited to rows carrying soct,
            // and with a chenhlech column equal to thanhtien minus tienvat.
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sngaylv = "";
            if (taikham == 1)
            {
                sngaylv = " AND hd.ngayhd <= :ngaylv ";
            }
            else
            {
                sngaylv = "  AND hd.ngayhd = :ngaylv "
                        + "   AND hd.thangkt = :thangkt "
                        + "   AND hd.namkt = :namkt ";

            }

            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    COALESCE(kho.bhyt,1) as bhyt"
                          + "  FROM current.dmthuoc hh "
                          + "    RIGHT JOIN current.fpshdxn hd ON hh.mahh = hd.mahh "
                          + "    LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                          + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                          + "  WHERE hd.makh = :makb "
                          + "    AND soctvp = :soct"
                          + "    AND hd.khochan = kho.makho"
                          + "    AND dt.bhyt IN (0,1,2) " + sngaylv
                          + "   AND hd.noitru = :noitru "
                          + "    AND hd.loaixn = 'xbb' "
                          + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = noitru;

            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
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
        /// Reads 'xbb' rows with noitru 0 of makb from current.fpshdxn that carry soct and have
        /// group bhyt 0, on the calendar day ngaylv within thangkt/namkt, limited to khochan '14'
        /// and its dmkho entry for the mahh. There is no mabn filter.
        /// </summary>
        public DataTable GetThuocDuocTheoThang(string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sql = " SELECT hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, dt.bhyt as dtbhyt,"
                         + "    hd.mabn, hd.makh, hd.noitru, hd.madv, hd.mahh,"
                         + "    hd.giaban, hd.soluong, hd.theodon, hd.soctvp,"
                         + "    hd.thanhtien, hd.tienvat AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech,"
                         + "    hh.tenhh, hh.dvt,cast(1 as boolean) as chon,"
                         + "    (CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END) as dathu,"
                         + "    COALESCE(kho.bhyt,1) as bhyt"
                         + "  FROM current.dmthuoc hh "
                         + "    RIGHT JOIN current.fpshdxn hd ON hh.mahh = hd.mahh "
                         + "    LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt"
                         + "  WHERE hd.makh = :makb "
                         + "    AND soctvp = :soct"
                         + "    AND hd.khochan = kho.makho"
                         + "    AND hd.khochan = '14'"
                         + "    AND dt.bhyt = 0"
                         + "    AND hd.ngayhd::date = :ngaylv "
                         + "    AND hd.thangkt = :thangkt "
                         + "    AND hd.namkt = :namkt "
                         + "    AND hd.noitru = 0 "
                         + "    AND hd.loaixn = 'xbb' "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) "
                         + "   AND hd.xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

            try
            {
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
        /// Same columns and sums as GetThuocNoiChenhLechGiaThuoc plus ngayhd, and it has no kyhieu
        /// 'TVT' filter. Grouping uses the stored hd.ngayhd, not the date cast, so if ngayhd keeps
        /// a time, two rows of one day with different times form separate lines that show the same
        /// date.
        /// </summary>
        public DataTable GetThuocNoiChenhLechGiaThuocCoNgayHD(string mabn, string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sql = " SELECT dt.bhyt as dtbhyt,"
                         + "    hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban,"
                         + "    cast(1 as boolean) as chon,"
                         + "    (CASE WHEN COALESCE(hd.bhyt,1) = 0 THEN COALESCE(hd.bhyt,1)"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh1.thuocsd,0) IN ('0','2'))) THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh1.thuocsd,0) IN ('0','1'))) THEN COALESCE(hd.bhyt,1) "
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 1 AND COALESCE(hh1.thuocsd,0) = 1 )) THEN 0"
                         + "          WHEN (COALESCE(hd.bhyt,1) = 1 AND (dt.bhyt = 2 AND COALESCE(hh1.thuocsd,0) = 2 )) THEN 0"
                         + "          WHEN (COALESCE(dt.bhyt,0) = 0) THEN COALESCE(hd.bhyt,0)"
                         + "     END)as bhyt,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.soluong ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.soluong ELSE 0 END)) AS soluong,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.thanhtien ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.thanhtien ELSE 0 END)) As thanhtien,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb' AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1))) THEN hd.thanhtienbhyt ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt') AND ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1))) THEN hd.thanhtienbhyt ELSE 0 END)) As thanhtienBH,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN (hd.thanhtien - (CASE WHEN ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN hd.thanhtienbhyt ELSE 0 END)) ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN (hd.thanhtien - (CASE WHEN ((dt.bhyt = 1 AND hd.bhyt = 1 AND COALESCE(hh1.thuocsd,0) <> '1') OR (dt.bhyt = 2 AND hd.bhyt = 1)) THEN hd.thanhtienbhyt ELSE 0 END)) ELSE 0 END)) As chenhlech"
                        + "    ,COALESCE(hd.toacon,0) as tcon, hd.ngayhd::date AS ngayhd"
                         + "  FROM current.pshdxn hd "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt "
                            + "     LEFT JOIN "
                            + "    (SELECT hh.mahh, hh.tenhh, hh.dvt, COALESCE(kho.bhyt,1) AS bhyt,COALESCE(hh.thuocsd,0) AS thuocsd, khocp.khocpc"
                            + "        FROM current.dmthuoc hh"
                            + "        LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                            + "        LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho"
                            + "        WHERE khocp.khoaduoc = 1 and khocp.loai = 1 "
                            + "    ) hh1 ON hd.mahh = hh1.mahh AND hd.khochan = hh1.khocpc"
                         + "  WHERE hd.makh = :maba"
                         + "    AND hd.mabn = :mabn"
                         + "    AND COALESCE(hd.soctvp,'') = :soct"
                         + "    AND hd.noitru = 1"
                         + "  AND dt.bhyt IN ('0','1','2')"
                         + "    AND hd.ngayhd <= :ngaylv "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND hd.xoa = 0 "
                         + "  GROUP BY dtbhyt, hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban, hd.bhyt,tcon,hh1.bhyt,hh1.thuocsd, hd.ngayhd ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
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
        /// Sums like GetThuocNoi but adds ngayhd and drops soctvp, thanhtienbh and chenhlech, with
        /// no 'TVT' filter. The khochan test sits in the ON clause of the LEFT JOIN to hh1, not in
        /// the WHERE, so rows of any khochan come back; those outside the khoaduoc 1, loai 1 list
        /// only lose their tenhh and dvt.
        /// </summary>
        public DataTable GetThuocNoiCoNgayHD(string mabn, string maba, string soct, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sql = " SELECT dt.bhyt as dtbhyt,"
                         + "    hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban,"
                         + "    cast(1 as boolean) as chon,"
                         + "    hd.bhyt,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.soluong ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.soluong ELSE 0 END)) AS soluong,"
                         + "    SUM((CASE WHEN (hd.loaixn = 'xbb') THEN hd.thanhtien ELSE 0 END)-(CASE WHEN (hd.loaixn IN ('nkt','ttt')) THEN hd.thanhtien ELSE 0 END)) As thanhtien"
                         + "    ,COALESCE(hd.toacon,0) as tcon, hd.ngayhd::date AS ngayhd"
                         + "  FROM current.pshdxn hd "
                         + "    LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt "
                         + "    LEFT JOIN "
                            + "     (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.tenhh, hh.dvt, COALESCE(kho.bhyt,1) AS bhyt "
                            + "            , khocp.khocpc"
                            + "        FROM current.dmthuoc hh"
                            + "        LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh"
                            + "        LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho"
                            + "        WHERE khocp.khoaduoc = 1 and khocp.loai = 1 "
                            + "     ) hh1 ON hd.mahh = hh1.mahh AND hd.khochan IN (SELECT khocp2.khocpc "
                            + "                                                     FROM current.dmkhocp khocp2"
                            + "                                                     WHERE khocp2.khoaduoc = 1 and khocp2.loai = 1)"
                         + "  WHERE hd.makh = :maba"
                         + "    AND hd.mabn = :mabn"
                         + "    AND COALESCE(hd.soctvp,'') = :soct"
                         + "    AND hd.noitru = 1"
                         + "  AND dt.bhyt IN ('0','1','2')"
                         + "    AND hd.ngayhd <= :ngaylv "
                         + "    AND COALESCE(hd.kyhieu,'') <> 'TMO' "
                         + "    AND hd.xoa = 0 "
                         + "  GROUP BY dtbhyt, hd.madv, hd.mahh, hh1.tenhh, hh1.dvt, hd.giaban, hd.bhyt,tcon, hd.ngayhd ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soct;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;

            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            return dt;
        }

        // Splits a list of quoted values such as 'a','b' into its values.
        private static string[] SplitInList(string list)
        {
            // Scans list with the index i: skip blanks, require a quote, copy characters up to the
            // closing quote, skip blanks, then either stop at the end or require a comma and loop.
            // It always returns at least one value. An empty or blank list, a missing opening
            // quote, an unclosed value, a trailing comma or other text between values throws
            // ArgumentException naming condition, the parameter of the public callers.
            var items = new System.Collections.Generic.List<string>();
            int i = 0;
            while (true)
            {
                while (i < list.Length && char.IsWhiteSpace(list[i])) i++;
                if (i >= list.Length || list[i] != '\'')
                    throw new ArgumentException("Invalid value list.", "condition");
                var sb = new System.Text.StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= list.Length)
                        throw new ArgumentException("Invalid value list.", "condition");
                    if (list[i] == '\'')
                    {
                        // Two quotes in a row inside a value stand for one quote, as in SQL:
                        // 'B''2' yields B'2. A single quote ends the value.
                        if (i + 1 < list.Length && list[i + 1] == '\'') { sb.Append('\''); i++; continue; }
                        break;
                    }
                    sb.Append(list[i]);
                }
                i++;
                items.Add(sb.ToString());
                while (i < list.Length && char.IsWhiteSpace(list[i])) i++;
                // For " 'A1' , 'B''2' " the values are A1 and B'2, returned once only blanks
                // remain after the second value.
                if (i == list.Length) return items.ToArray();
                if (list[i] != ',')
                    throw new ArgumentException("Invalid value list.", "condition");
                i++;
            }
        }

        /// <summary>
        /// Writes the placeholder text for an IN list: count 3 gives ":inlist0,:inlist1,:inlist2".
        /// Every caller passes the length of a SplitInList result, which is at least 1, so the list
        /// is never empty.
        /// </summary>
        private static string InListParams(int count)
        {
            return string.Join(",", Enumerable.Range(0, count).Select(i => ":inlist" + i));
        }

        /// <summary>
        /// Adds one varchar parameter per value under the names InListParams writes, inlist0
        /// upward, so both must get the same array length. The values are bound, not spliced into
        /// the SQL, so quotes inside them need no escaping.
        /// </summary>
        private static void AddInListParams(NpgsqlCommand command, string[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                command.Parameters.Add(new NpgsqlParameter("inlist" + i, NpgsqlTypes.NpgsqlDbType.Varchar)).Value = items[i];
            }
        }
    }
}
