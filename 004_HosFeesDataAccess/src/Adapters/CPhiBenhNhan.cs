/*
 * Reads patient fee data from PostgreSQL for the fees screens: rates and exemption details for one
 * visit, system parameters, lists of receipts, and advance or refund receipts. Each public method
 * builds an SQL string, runs it through Postgres.GetDataTable or, in GetTUChungTu, a parameterised
 * NpgsqlCommand on conn, and then returns the DataTable or flattens its first row into a
 * Hashtable. GetChungTu and GetTUChungTu both overwrite the shared cphibenhnhan field with the
 * entity passed in. The column catalogue, the oid check and the fee options are loaded on first
 * use and cached. Failures are logged through CommonMethod.LogException and rethrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using OTH.ClsPostgres;
using OTH.Common;
using HosFees.DataAccess.Entities;
using System.Collections;
using System.Data.Common;
using OTH.Entity.current;
using OTH.Adapter;
using OTH.Entity;
using OTH.Entity.HosFees;
using PreMonth;
using Npgsql;
using OTH.Common.Gas;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        public const int PAY_QRID_LENGTH = 10;
        private NpgsqlTransaction trans;
        /// <summary>
        /// Null means the oid check has not run yet. Because the field is static, the first read
        /// from any instance decides the value for every instance.
        /// </summary>
        private static bool? f_PshdxnHaveOid = null;
        private static bool PshdxnHaveOid
        {
            get
            {
                if (f_PshdxnHaveOid == null)
                    f_PshdxnHaveOid = ClsDBStruc.CheckExistsOidTable("current.pshdxn");
                return f_PshdxnHaveOid.toBool();
            }
        }
        private DataTable _dtColumns;
        /// <summary>
        /// Loads the fee options through HisObj.GetOptionFees on first access and reuses the stored
        /// object after that.
        /// </summary>
        public EOptionFees OptionFees { get { if (optionFees.IsNull()) optionFees = OTH.Adapter.Common.HisObj.GetOptionFees(); return this.optionFees; } }
        /// <summary>
        /// Loads the whole INFORMATION_SCHEMA.COLUMNS catalogue once per instance, so later column
        /// checks filter in memory without another query. Columns added to the database after the
        /// first load are not seen by this instance.
        /// </summary>
        private DataTable dtColumns
        {
            get
            {
                if (_dtColumns == null)
                {
                    _dtColumns = new DataTable();
                    string sSQL = "";
                    sSQL = @" SELECT * FROM    INFORMATION_SCHEMA.COLUMNS ";
                    try
                    {
                        _dtColumns = Postgres.GetDataTable(sSQL);

                    }
                    catch (Exception ex)
                    {
                        // The empty table is assigned before the query runs, so a failed load
                        // leaves an empty table cached. Later reads return it without querying
                        // again.
                        throw CommonMethod.LogException(ex, new StackFrame().GetMethod());
                    }
                }
                return _dtColumns;
            }
        }

        /// <summary>
        /// Returns true when at least one cached catalogue row matches the schema, table and column
        /// names together. For example, ("current", "thuchi", "qhns") is true only if that column
        /// exists in current.thuchi.
        /// </summary>
        private bool ExistsColumns(string pSchema, string pTable, string pColumn)
        {
            bool IsExists = false;
            DataRow[] drs = dtColumns.Select(" table_schema = '" + pSchema + "' AND table_name = '" + pTable + "' AND column_name = '" + pColumn + "' ");
            if (drs != null && drs.Length > 0) IsExists = true;
            return IsExists;
        }

        /// <summary>
        /// Returns the first row of a fee summary as column name to string text. V_frm 0 reads the
        /// outpatient registration in psdangky by mabn and makb. V_frm 1 reads the inpatient record
        /// in bnnoitru by mabn and maba, with the second insurance card from ttcon. V_frm 2 reads
        /// bnnoitru without ttcon. PostgreSQL folds unquoted aliases to lower case, so keys such as
        /// tuyen_BH2 arrive as tuyen_bh2.
        /// </summary>
        public Hashtable RefeshBN(string mabn, string makb, string maba, int V_frm)
        {
            try
            {
                Hashtable hashtable = new Hashtable();
                string sql = "";
                if (V_frm == 0)
                {
                    // The rate is net of the budget share: ptthu 100 with ptngansach 20 yields 80.
                    // tuyen is empty when the patient has no card number and no giayks, otherwise
                    // its text follows whether tuyen is 0.
                    sql += " SELECT    COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptthu, COALESCE(dk.macc,'') AS macc, COALESCE(dk.tienthu_ktc,0) AS tienthu_ktc, COALESCE(dk.vanchuyen,0) AS vanchuyen, COALESCE(dk.tienthu,0) AS tienthu, ";
                    sql += "           (CASE WHEN dk.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE dk.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                    // The _bh2 columns are constants here so that outpatient callers find most of
                    // the same keys as the inpatient branch. Only the inpatient branch with ttcon
                    // adds mathe_bh2, mabvdk_bh2 and maba_bh2.
                    sql += "           0 AS ptthu_bh2, '' AS macc_bh2, 1 AS tienthu_ktc_bh2, ";
                    sql += "           0 AS vanchuyen_bh2, 0 AS tuyen_bh2, COALESCE(dk.mienchitra,0) AS mienchitra, 0 AS mienchitra_bh2, ";
                    sql += "          0 AS sdnguonkhac_bh2, ";
                    sql += "          ''::text AS ngaymienct, ";
                    sql += "          ''::text AS ngaymienct_ketthuc, ";
                    sql += "          ''::text AS ngaymienct_bh2, ";
                    sql += "          ''::text AS ngaymienct_ketthuc_bh2, ";
                    sql += "          '' AS chuan_sql, ";
                    sql += "           dk.dain AS ketthuckham, to_char(dk.ngayinphieu,'DD/MM/YYYY HH24:MI:SS') AS ngayra";
                    sql += " FROM      current.psdangky AS dk ";
                    sql += " LEFT JOIN current.dmbenhnhan AS bn ON bn.mabn = dk.mabn ";
                    sql += " WHERE     dk.mabn = " + mabn.toPgVAR() + " ";
                    sql += "   AND     dk.makb = " + makb.toPgVAR() + " ";
                    // Only registrations with an empty tiepnhan qualify. Otherwise the query
                    // returns no row and the result is an empty Hashtable.
                    sql += "   AND     COALESCE(dk.tiepnhan,'') = ''";//chưa thực hiện CLS nào cả
                }
                else if (V_frm == 1)
                {
                    sql += " SELECT    COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu, COALESCE(nt.macc,'') AS macc, COALESCE(nt.tienthu_ktc,0) AS tienthu_ktc, COALESCE(nt.vanchuyen,0) AS vanchuyen, COALESCE(nt.tienthu,0) AS tienthu, ";
                    sql += "           (CASE WHEN nt.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE nt.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                    sql += "           COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) AS ptthu_bh2, COALESCE(tcon.macc,'') AS macc_bh2, COALESCE(tcon.tienthu_ktc,0) AS tienthu_ktc_bh2, ";
                    sql += "           COALESCE(tcon.vanchuyen,0) AS vanchuyen_bh2, CASE tcon.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END AS tuyen_BH2, ";
                    sql += "           COALESCE(nt.mienchitra,0) AS mienchitra, COALESCE(tcon.mienchitra,0) AS mienchitra_bh2, ";
                    sql += "           tcon.mathe AS mathe_BH2, tcon.mabvdk AS mabvdk_BH2, COALESCE(tcon.maba,'') AS maba_bh2,  ";                    
                    sql += "          COALESCE(tcon.sdnguonkhac,0) AS sdnguonkhac_bh2, ";
                    // The exemption dates are filled only when mienchitra is 1 and the date
                    // exists, as eight-digit YYYYMMDD text. In every other case they are an empty
                    // string.
                    sql += "          CASE WHEN COALESCE(nt.mienchitra,0) = 1 AND nt.ngaymienct IS NOT NULL THEN TO_CHAR(nt.ngaymienct,'YYYYMMDD') ELSE '' END AS ngaymienct, ";
                    sql += "          CASE WHEN COALESCE(nt.mienchitra,0) = 1 AND nt.ngaymienct_ketthuc IS NOT NULL THEN TO_CHAR(nt.ngaymienct_ketthuc,'YYYYMMDD') ELSE '' END AS ngaymienct_ketthuc, ";
                    sql += "          CASE WHEN COALESCE(tcon.mienchitra,0) = 1 AND tcon.ngaymienct IS NOT NULL THEN TO_CHAR(tcon.ngaymienct,'YYYYMMDD') ELSE '' END AS ngaymienct_bh2, ";
                    sql += "          CASE WHEN COALESCE(tcon.mienchitra,0) = 1 AND tcon.ngaymienct_ketthuc IS NOT NULL THEN TO_CHAR(tcon.ngaymienct_ketthuc,'YYYYMMDD') ELSE '' END AS ngaymienct_ketthuc_bh2, ";
                    sql += "           '' AS chuan_sql,  ";
                    sql += "           nt.ravien AS ketthuckham, to_char(nt.ngayrv,'DD/MM/YYYY HH24:MI:SS') AS ngayra";
                    sql += " FROM      current.bnnoitru AS nt ";
                    sql += " LEFT JOIN current.dmbenhnhan AS bn ON bn.mabn = nt.mabn ";
                    // Only ttcon rows with loaitt 1 are joined. If several match, the query
                    // returns several rows, but only the first one reaches the Hashtable.
                    sql += " LEFT JOIN current.ttcon AS tcon   ON  tcon.mabnme = nt.mabn AND tcon.mabame = nt.maba AND tcon.loaitt = 1 ";
                    sql += " WHERE     nt.mabn = " + mabn.toPgVAR() + " ";
                    sql += "   AND     nt.maba = " + maba.toPgVAR() + " ";
                }
                else if (V_frm == 2)
                {
                    sql += " SELECT    COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu, COALESCE(nt.macc,'') AS macc, COALESCE(nt.tienthu_ktc,0) AS tienthu_ktc, COALESCE(nt.vanchuyen,0) AS vanchuyen, COALESCE(nt.tienthu,0) AS tienthu, ";
                    sql += "           (CASE WHEN nt.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE nt.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                    sql += "           0 AS ptthu_bh2, '' AS macc_bh2, 0 AS tienthu_ktc_bh2, ";
                    sql += "           0 AS vanchuyen_bh2, 0 AS tuyen_bh2, COALESCE(nt.mienchitra,0) AS mienchitra, 0 AS mienchitra_bh2, ";
                    sql += "          0 AS sdnguonkhac_bh2, ";
                    sql += "          CASE WHEN COALESCE(nt.mienchitra,0) = 1 AND nt.ngaymienct IS NOT NULL THEN TO_CHAR(nt.ngaymienct,'YYYYMMDD') ELSE '' END AS ngaymienct, ";
                    sql += "          CASE WHEN COALESCE(nt.mienchitra,0) = 1 AND nt.ngaymienct_ketthuc IS NOT NULL THEN TO_CHAR(nt.ngaymienct_ketthuc,'YYYYMMDD') ELSE '' END AS ngaymienct_ketthuc, ";
                    sql += "          ''::text AS ngaymienct_bh2, ";
                    sql += "          ''::text AS ngaymienct_ketthuc_bh2, ";
                    sql += "          '' AS chuan_sql, ";
                    sql += "           nt.ravien AS ketthuckham, to_char(nt.ngayrv,'DD/MM/YYYY HH24:MI:SS') AS ngayra";
                    sql += " FROM      current.bnnoitru AS nt ";
                    sql += " LEFT JOIN current.dmbenhnhan AS bn ON bn.mabn = nt.mabn ";
                    sql += " WHERE     nt.mabn = " + mabn.toPgVAR() + " ";
                    sql += "   AND     nt.maba = " + maba.toPgVAR() + " ";
                }

                DataTable dtTemp = Postgres.GetDataTable(sql);
                if (dtTemp.IsRowCountGreater0())
                {
                    for (int i = 0; i < dtTemp.Columns.Count; i++)
                    {
                        // Only row 0 is copied. Database nulls become empty strings, so callers
                        // can read every key as text.
                        hashtable.Add(dtTemp.Columns[i].ColumnName, dtTemp.Rows[0][dtTemp.Columns[i].ColumnName]?.ToString() ?? "");

                    }
                }
                // With no matching row the Hashtable comes back empty rather than null.
                return hashtable;

            }
            catch (Exception ex)
            {
                // The four arguments are passed to the logger so the failing call can be
                // reproduced.
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { mabn, makb, maba, V_frm });
            }
        }


        /// <summary>
        /// Maps each tents in current.system to its giatri as text. A repeated tents makes
        /// Hashtable.Add throw, and the error is logged and rethrown by the catch below.
        /// </summary>
        public Hashtable GetHtThamSo()
        {
            try
            {
                Hashtable hashtable = new Hashtable();

                DataTable dtTemp = Postgres.GetDataTable("SELECT tents,giatri FROM current.system");

                if (dtTemp.IsRowCountGreater0())
                {
                    for (int i = 0; i < dtTemp.Rows.Count; i++)
                    {
                        // A null parameter name becomes the empty-string key, and a null value
                        // becomes an empty string.
                        hashtable.Add(dtTemp.Rows[i]["tents"]?.ToString() ?? "", dtTemp.Rows[i]["giatri"]?.ToString() ?? "");
                    }
                }
                return hashtable;

            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod());
            }
        }

        /// <summary>
        /// Lists the non-deleted receipts in thuchi for one patient visit, sorted by date and then
        /// voucher number. An entity that is not a CPhiBenhNhan fails the cast, and the error is
        /// logged with the entity.
        /// </summary>
        public DataTable GetChungTu(IEntity entity)
        {
            try
            {
                cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
                String sql = "", a = "", s = "";
                if (cphibenhnhan.V_frm == 0)
                {

                    PreMonth.PreMonth preMonth = new PreMonth.PreMonth(cphibenhnhan.Thangkt);
                }

                // Receipt types pt and ttu are always listed. Outpatients (V_frm 0) also get ttd,
                // giving IN ('pt','ttu','ttd').
                s = "'pt','ttu'";
                if (cphibenhnhan.V_frm == 0)
                {
                    s += ",'ttd'";
                }

                sql += " SELECT    ";
                sql += "           tc.oid, ";
                sql += "           tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, dv.tendv, ";
                sql += "           tc.mabn, tc.makb, tc.madt, tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
                sql += "           tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, COALESCE(tc.loaibldv,0) as loaibldv, ";
                sql += "           COALESCE(tc.dain,0) as dain, CASE WHEN (nv.holot || ' ' || nv.ten) <> ' ' THEN (nv.holot || ' ' || nv.ten) ELSE tc.nguoinhan END AS nguoithu, nv.manv, ";
                sql += "           CASE WHEN tc.noitru = 0 THEN 'Ngoại trú' ELSE 'Nội trú' END AS noitru, ";
                sql += "           CAST(0 as boolean) as chon, tc.masothue, tc.tendonvibn, tc.diachi as diachidonvibn, ";
                sql += "           COALESCE(tc.miengiam,0) as miengiam, COALESCE(tc.thatthu,0) as thatthu, COALESCE(tc.tamung,0) as tamung, ";
                sql += "           thucthubh, thucthutp, thuesuat, ptthu_bh2, thucthubh_bh2, tc.solanin, tc.phienban, COALESCE(tc.soctbltong,'') AS soctbltong, ";
                sql += "           COALESCE(tc.nhathuoc,0) AS nhathuoc, lydo_thuong, lydo_dichvu, tachhd_ps, thucthu_thuong, thucthu_dichvu, hinhthucthanhtoan, ";
                sql += "           COALESCE(tc.mgdongchitracls,0) AS mgdongchitracls, COALESCE(tc.thucthu_dongchitracls,0) AS thucthu_dongchitracls, ";

                // Each line selects a thuchi column under its own name, taking the name from the
                // entity property so the SQL follows the property. For example, "thangkt" becomes
                // "thangkt AS thangkt".
                sql += "           {0} AS {0}, ".toVFormat(OTH.Entity.currentObj.thuchi.OfName(x => x.thatthuchenhlech));
                sql += "           {0} AS {0}, ".toVFormat(OTH.Entity.currentObj.thuchi.OfName(x => x.khct_hddt));
                sql += "           {0} AS {0}, ".toVFormat(OTH.Entity.currentObj.thuchi.OfName(x => x.quyen_hddt));
                sql += "           {0} AS {0}, ".toVFormat(OTH.Entity.currentObj.thuchi.OfName(x => x.sobl_hddt));
                sql += "           {0} AS {0}, ".toVFormat(OTH.Entity.currentObj.thuchi.OfName(x => x.taikhoanthue));
                sql += "           {0} AS {0}, ".toVFormat("thucthu_dichvunt");
                sql += "           {0} AS {0}, ".toVFormat("lydo_dichvunt");
                sql += "           {0} AS {0}, ".toVFormat("thangkt");
                sql += "           {0} AS {0}, ".toVFormat("namkt");
                // COALESCE supplies 0 for numeric columns and '' for text columns, so callers get
                // no DBNull in these fields.
                sql += "           COALESCE(tc.{0},0) AS {0}, ".toVFormat("synchddt");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("matracuu_hddt");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("soctbltong");
                sql += "           COALESCE(tc.{0},0) AS {0}, ".toVFormat("thucthu_pay");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("pay_payid");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("pay_qrid");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("sobl_hddt_old");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("cccd");
                sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("qhns");

                // The constant last column lets every column line above end with a comma.
                sql += "           '' AS chuan_sql ";
                sql += " FROM      current.thuchi as tc ";
                sql += " LEFT JOIN current.dmnhanvien AS nv ON nv.taikhoan = tc.taikhoan ";
                sql += " LEFT JOIN current.dmdonvi AS dv ON dv.madv = tc.madv ";
                // For outpatients the visit key in tc.makb is Makb, otherwise it is Maba. noitru
                // is 1 only for V_frm 1, so V_frm 2 matches receipts stored as noitru 0.
                sql += " WHERE     tc.makb = {0} ".toVFormat(cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb.toPgVAR() : cphibenhnhan.Maba.toPgVAR());
                sql += "   AND     tc.mabn = {0} ".toVFormat(cphibenhnhan.Mabn.toPgVAR());
                sql += $"   AND     tc.loai IN ({s}) ";
                sql += "   AND     tc.noitru = {0} ".toVFormat(cphibenhnhan.V_frm == 1 ? 1 : 0);
                sql += "   AND     tc.xoa = 0 ";
                if (!cphibenhnhan.bChiTiet) { sql += "   " + a; }
                sql += " ORDER BY  ngayct, soct ";
                return Postgres.GetDataTable(sql);
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }
        }

        /// <summary>
        /// Lists advance receipts (tu), or refund receipts (pc) when the form is HoanUng, for one
        /// visit. On the inpatient advance form it may also add one row for outpatient advances
        /// carried over. Values are bound as named parameters on conn.
        /// </summary>
        public DataTable GetTUChungTu(IEntity entity)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            String sql = "", a = "", s = "";

            s = "'tu'";
            // The refund form replaces the advance type rather than adding to it.
            if (cphibenhnhan.TamUng.vForm == HosFees.DataAccess.Entities.TamUng.TUForm.HoanUng) { s = "'pc'"; }

            sql += " SELECT    tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, dv.tendv, ";
            sql += "           tc.mabn, tc.makb, tc.madt, tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
            sql += "           tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, COALESCE(tc.loaibldv,0) as loaibldv, ";
            sql += "           COALESCE(tc.dain,0) as dain, CASE WHEN (nv.holot || ' ' || nv.ten) <> ' ' THEN (nv.holot || ' ' || nv.ten) ELSE tc.nguoinhan END AS nguoithu, ";
            sql += "           CASE WHEN tc.noitru = 0 THEN 'Ngoại trú' ELSE 'Nội trú' END AS noitru, ";
            sql += "           CAST(0 as boolean) as chon, tc.masothue, tc.tendonvibn, tc.diachi as diachidonvibn, ";
            sql += "           COALESCE(tc.miengiam,0) as miengiam, COALESCE(tc.thatthu,0) as thatthu, COALESCE(tc.tamung,0) as tamung, ";
            sql += "           thucthubh, thucthutp, thuesuat, tc.solanin, tc.phienban, ";
            // ghichu flags a receipt marked as a lost voucher, which is one with a non-empty
            // thangmp.
            sql += "           CASE WHEN COALESCE(tc.thangmp,'') <> '' THEN 'Mất phiếu' ELSE '' END AS ghichu, ";

            sql += "           COALESCE(tc.{0},0) AS {0}, ".toVFormat("thucthu_pay");
            sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("pay_payid");
            sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("hinhthucthanhtoan");
            sql += "           COALESCE(tc.{0},'') AS {0}, ".toVFormat("pay_qrid");
            sql += "           COALESCE(tc.nhathuoc,0) as nhathuoc, ";
            sql += "           ''::text AS chuan_sql ";
            sql += " FROM      current.thuchi as tc ";
            sql += " LEFT JOIN current.dmnhanvien AS nv ON nv.taikhoan = tc.taikhoan ";
            sql += " LEFT JOIN current.dmdonvi AS dv ON dv.madv = tc.madv ";
            // The :name placeholders are filled from the Parameters added to the command below,
            // with the visit key chosen the same way as in GetChungTu.
            sql += " WHERE     tc.makb = :makb ";
            sql += "   AND     tc.mabn = :mabn ";
            sql += $"   AND     tc.loai IN ({s}) ";
            sql += "   AND     tc.noitru = :noitru ";
            sql += "   AND     tc.xoa = 0 ";
            if (!cphibenhnhan.bChiTiet) { sql += "   " + a; }
            sql += " ORDER BY  ngayct, soct ";
            NpgsqlCommand comm = new NpgsqlCommand(sql, conn);
            comm.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            comm.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            comm.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            comm.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            DataTable dtResult = new DataTable();
            try
            {
                dtResult = CmdPgSQL.GetDataTableByNpgsqlCommand(comm);
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod());
            }

            // On the inpatient advance form, outpatient advances recorded in congno.tungoaitru for
            // this mabn and maba are shown as an extra row.
            if (cphibenhnhan.V_frm == 1 && cphibenhnhan.TamUng.vForm == HosFees.DataAccess.Entities.TamUng.TUForm.TamUng)
            {
                String sql_TUE = " SELECT COALESCE(tungoaitru,0) AS tungoaitru FROM current.congno WHERE mabn = :mabn and maba = :maba AND COALESCE(xoa,0) = 0";
                comm = new NpgsqlCommand(sql_TUE, conn);
                comm.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                comm.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Maba;
                DataTable dtTUE = new DataTable();
                try
                {
                    dtTUE = CmdPgSQL.GetDataTableByNpgsqlCommand(comm);
                }
                catch (Exception ex)
                {
                    throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
                }

                if (dtTUE != null && dtTUE.Rows.Count > 0)
                {
                    // COALESCE in the query turns a missing amount into 0, so the conversion sees
                    // no DBNull, and a zero amount adds no row.
                    if (Convert.ToDecimal(dtTUE.Rows[0]["tungoaitru"]) > 0)
                    {
                        // The new row sets only thucthu, noitru and possibly ghichu. Its other
                        // columns stay null, so readers of this row must handle DBNull. For
                        // example, tungoaitru 500000 gives a row with thucthu 500000 marked as
                        // outpatient.
                        DataRow dr = dtResult.NewRow();
                        dr["thucthu"] = dtTUE.Rows[0]["tungoaitru"];
                        // The lost-voucher note is set when any non-deleted tu receipt for this
                        // patient and Makb has a thangmp value.
                        if (Postgres.GetString("SELECT thangmp FROM current.thuchi WHERE  xoa = 0 AND loai = 'tu' AND mabn = " + cphibenhnhan.Mabn.toPgVAR() + " and makb = " + cphibenhnhan.Makb.toPgVAR() + " AND COALESCE(thangmp,'') <> '' LIMIT 1") != "")
                            dr["ghichu"] = "Mất phiếu";
                        dr["noitru"] = "Ngoại trú";
                        // The row is appended after the sorted query rows, so it always appears
                        // last.
                        dtResult.Rows.Add(dr);
                    }
                }
            }
            return dtResult;
        }

        /// <summary>
        /// Adds Sdnguonkhac and Sdnguonkhac_bh2 to the table as expression columns whose expression
        /// is the entity's current value, so every row reads that value. For example, a value of 1
        /// gives expression "1". A column already present is left unchanged. The table is changed
        /// in place and the same reference is returned, and a null or columnless table comes back
        /// as it was.
        /// </summary>
        private DataTable AddSdNguonkhac(HosFees.DataAccess.Entities.CPhiBenhNhan cPhiBenhNhan, DataTable dtThuoc)
        {
            if (dtThuoc.IsNotNull() && dtThuoc.Columns.Count > 0)
            {
                if (!dtThuoc.Columns.Contains(nameof(cPhiBenhNhan.Sdnguonkhac)))
                { dtThuoc.Columns.Add(nameof(cPhiBenhNhan.Sdnguonkhac), typeof(decimal), string.Format("{0}", cPhiBenhNhan.Sdnguonkhac)); }
                if (!dtThuoc.Columns.Contains(nameof(cPhiBenhNhan.Sdnguonkhac_bh2)))
                { dtThuoc.Columns.Add(nameof(cPhiBenhNhan.Sdnguonkhac_bh2), typeof(decimal), string.Format("{0}", cPhiBenhNhan.Sdnguonkhac_bh2)); }

            }
            return dtThuoc;
        }
    }
}
