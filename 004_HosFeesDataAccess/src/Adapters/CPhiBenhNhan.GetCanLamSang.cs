/*
 * Reads billing data for one patient-fee entity from PostgreSQL through Npgsql: retail drug lines,
 * grouped clinical service charges, debt records, the closing debt, the next document sequence
 * number, receipt-number rows and a receipt type. Each method that takes an IEntity first casts it
 * into the shared cphibenhnhan field. It then builds SQL text, splicing in fragments chosen from
 * Htthamso settings and entity flags, and binds named parameters on the shared conn connection.
 * The two row-list loaders then filter or adjust the fetched DataTable before returning it. Most
 * methods wrap execution so that any exception is logged through CommonMethod.LogException and
 * rethrown.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using HosFees.DataAccess.Entities;
using OTH.Adapter.Common;
using OTH.ClsPostgres;
using OTH.Common;
using OTH.Common.Gas;
using OTH;
using OTH.XForms;
using System.Data.Common;
using LibraryApp;
using System.Linq;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Hàm load thuốc bán lẻ
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DataTable GetThuocBanLe(IEntity entity)
        {
            // The cast stores the entity in the shared field, and the filter helpers called at the
            // end also receive it, so a later call on this instance replaces what earlier calls
            // used.
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            // Prefixing "0" turns a null or empty setting into "0", which converts to 0, while "1"
            // becomes "01" and converts to 1. A non-numeric value, or one outside the Int16 range,
            // throws here, before the try block is entered.
            int vpnhathuoc = Convert.ToInt16("0" + cphibenhnhan.Htthamso["vpnhathuoc"]?.ToString());
            int khobhytbanle = Convert.ToInt16("0" + cphibenhnhan.Htthamso["khobhytbanle"]?.ToString());

            // The defaults select ticket type 1 from stores flagged khoaduoc 1. Both branches
            // below only replace these two fragments, which are spliced verbatim into the WHERE
            // clause.
            string sql_loaitoa = " AND hd.loaitoa = 1 ";
            string sql_khoduoc = " and cp.khoaduoc = 1";
            // Pharmacy mode is on when either the setting or the entity flag says so. With
            // khobhytbanle = 1, both ticket types and both store flags are accepted; otherwise
            // only type 0 from khoaduoc 2 stores. For example, vpnhathuoc 0 with VPNhaThuoc true
            // and khobhytbanle 0 yields "loaitoa = 0" and "khoaduoc = 2".
            if (vpnhathuoc == 1 || cphibenhnhan.VPNhaThuoc)
            {
                if (khobhytbanle.Equals(1))
                {
                    sql_loaitoa = " AND hd.loaitoa IN (0,1) ";
                    sql_khoduoc = " and cp.khoaduoc IN (1,2) ";
                }
                else
                {
                    sql_loaitoa = " AND hd.loaitoa = 0 ";
                    sql_khoduoc = " and cp.khoaduoc = 2";
                }
            }


            // The period filter binds three parameters: the invoice date cast to a date must equal
            // :ngaylv, and the accounting month and year must match :thangkt and :namkt.
            string _sql = "";
            _sql += "  AND hd.ngayhd::date = :ngaylv";
            _sql += "  AND hd.thangkt = :thangkt ";
            _sql += "  AND hd.namkt = :namkt ";

            string jsql = "";
            // dtbhyt is a constant 0 in this query, so callers that share columns with the
            // clinical loader still find the column.
            jsql += " SELECT    hd.sohd, hd.ngayhd, hd.loaixn, hd.madt, CAST(0 AS DECIMAL) as dtbhyt, ";
            jsql += "           hd.mabn, hd.makh, hd.noitru, hd.mahh, hd.giavat,";
            jsql += "           hd.giaban, hd.soluong, hd.theodon, COALESCE(hd.soctvp,'') AS soctvp, COALESCE(hd.soctvphd,'') AS soctvphd, ";
            jsql += "           hd.thanhtien, COALESCE(hd.tienvat,0) AS thanhtienBH, (hd.thanhtien - hd.tienvat) AS chenhlech, ";
            jsql += "           hh.tenhh, hh.dvt,cast(1 as boolean) as chon, ";
            jsql += "           CASE WHEN hd.soctvp NOTNULL AND hd.soctvp <> '' THEN true ELSE false END as dathu, ";
            // The effective bhyt flag depends on the catalog thuocsd value. With 0 the row's own
            // bhyt is used; with 1 it is used only when the patient object's bhyt is 2; with 2
            // only when it is 1; otherwise the result is 0. In every used case a TVT row with
            // loaitoa 2 gives 0. For example, thuocsd 1 with dt.bhyt 1 yields 0.
            jsql += "           CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END)";
            jsql += "                WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN COALESCE(dt.bhyt,0) = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            jsql += "                WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN COALESCE(dt.bhyt,0) = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            jsql += "                END as bhyt, COALESCE(hd.macon,'') AS maba_bh2, 0 AS chiphinb, ";
            // The vat column exists only in pharmacy mode. Prefixing '0' makes an empty or null
            // visa parse as 0 with the three-digit mask.
            if (cphibenhnhan.VPNhaThuoc)
                jsql += "       to_number('0'||COALESCE(hd.visa,''), '999') AS vat,";
            // khoaduoc becomes 2 when the retail store code is in the IN-list text from
            // HisObj.SQLInKhoLeIsNhathuoc, and 1 otherwise. That text is concatenated without
            // parameters.
            jsql += "          CAST((CASE WHEN hd.khole IN (" + OTH.Adapter.Common.HisObj.SQLInKhoLeIsNhathuoc + ") THEN 2 ELSE 1 END) AS DECIMAL) AS khoaduoc, ";
            jsql += "          COALESCE(hd.sdnguonkhac,0) AS psnguonkhac, ";
            jsql += "          COALESCE(hd.pay_payid,'') AS pay_payid, ";
            jsql += "          0::numeric AS cphi_mienct, "; // thanh toán ko đươc áp dụng miễn trả
            // The viemganc amount comes from the catalog only for rows marked sdnguonkhac = 1;
            // every other row gets 0.
            jsql += "          CASE WHEN COALESCE(hd.sdnguonkhac,0)=1 THEN COALESCE(hh.viemganc,0) ELSE 0::numeric END AS viemganc, ";
            jsql += "          COALESCE(hh.covid19,0) AS dm_covid19, ";
            jsql += "          COALESCE(hh.tienich,0) AS tienich, ";
            jsql += "           '' AS chuan_sql ";
            jsql += " FROM      current.dmthuoc hh ";
            // The RIGHT JOIN keeps invoice lines that have no catalog match. Their hh columns are
            // null, and the COALESCE calls above then treat thuocsd, covid19 and tienich as 0.
            jsql += " RIGHT JOIN    current.pshdxn hd ON hh.mahh = hd.mahh ";
            jsql += " LEFT JOIN     current.dmdoituong AS dt ON hd.madt = dt.madt ";
            jsql += " WHERE     hd.makh = :makb ";
            // The issuing store must be a loai 1 entry in dmkhocp whose khoaduoc value passes the
            // fragment chosen above.
            jsql += "   AND     hd.khochan in (select cp.khocp from current.dmkhocp cp where cp.loai = 1 " + sql_khoduoc + " ) ";
            jsql += "   " + _sql;
            jsql += "   AND     hd.loaixn = 'xbl' ";
            jsql += "    " + sql_loaitoa;
            // TMO lines are always excluded. TVT lines are excluded only when loaitoa is 1, so in
            // the default mode, which keeps only loaitoa 1, no TVT line survives.
            jsql += "   AND     COALESCE(hd.kyhieu,'') <> 'TMO' ";
            jsql += "   AND     NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1)";
            jsql += "   AND     hd.xoa = 0 ";
            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, conn);
            mycommand.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
            mycommand.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = cphibenhnhan.Ngaylv;
            mycommand.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            mycommand.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;

            try
            {
                // The three helpers run in sequence, each taking and returning a table. The value
                // returned by AddSdNguonkhac is the method's result.
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(mycommand);
                dt = filterViemganc(cphibenhnhan, dt);
                dt = filterCovid19(cphibenhnhan, dt);
                return AddSdNguonkhac(cphibenhnhan, dt);
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new Object[] { entity });
            };
        }
        /// <summary>
        /// Returns a SQL expression yielding 1 or 0 as numeric. The alias and date column are
        /// hd.ngayhd for pshdxn and ls.ngaykcb for any other table name. The expression references
        /// the alias dt, so the calling query must join dmdoituong as dt.
        /// </summary>
        private string createSQLCphi_mienct(string pgTable, decimal mienchitra, string ngaymienct, string ngaymienct_ketthuc)
        {
            string ls = "ls";
            string ngaykcb = "ngaykcb";
            if (pgTable == "pshdxn")
            {
                ls = "hd";
                ngaykcb = "ngayhd";
            }
            // Only mienchitra 1 with a non-empty start string produces the CASE. Every other input
            // collapses to the constant 0.
            if (mienchitra == 1 && ngaymienct != "")
            {
                // An empty end string is replaced by "99999999". This compares as text greater
                // than or equal to any eight-digit YYYYMMDD value, leaving the range open-ended.
                if (ngaymienct_ketthuc.IsEmpty()) ngaymienct_ketthuc = "99999999";
                string rt = "";
                // The bounds are inclusive text comparisons of YYYYMMDD strings, which order the
                // same way as the dates. The row also needs a bhyt flag of 1 (null counts as 1)
                // and an object bhyt of 1 or 2.
                rt += " CASE WHEN     TO_CHAR(" + ls + "." + ngaykcb + ",'YYYYMMDD') >= " + ToSqlLiteral(ngaymienct) + " ";
                rt += "           AND TO_CHAR(" + ls + "." + ngaykcb + ",'YYYYMMDD') <= " + ToSqlLiteral(ngaymienct_ketthuc) + " ";
                rt += "           AND COALESCE(" + ls + ".bhyt,1)=1 AND dt.bhyt IN (1,2) ";
                rt += "      THEN 1::numeric ";
                rt += "      ELSE 0::numeric END ";
                return rt;
            }
            else
                return " 0::numeric ";
        }
        /// <summary>
        /// Wraps a value in single quotes and doubles any embedded quote, so a'b becomes 'a''b'. A
        /// null value becomes ''.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
        /// <summary>
        /// Builds a text key by concatenating macls, the effective bhyt flag, the object bhyt,
        /// dichvu, dongia and giabh, with no separators. When bySelect is true the key is exposed
        /// as the maupdate column; otherwise it is tested against CanLamSangV2.arrMaCLS. That list
        /// is spliced in as-is and must already be valid SQL list text.
        /// </summary>
        public string createSQLForMaUpdate(Entities.CPhiBenhNhan cphibenhnhan, bool bySelect)
        {
            string sQLForMaUpdate = "";
            sQLForMaUpdate += " ls.macls ";
            // A manv of exactly '' forces 0. A null manv becomes 'aaa', which is not empty, so it
            // falls through to bhyt, with null bhyt counted as 1. The same rule appears in the
            // SELECT and GROUP BY of GetCanLamSang.
            sQLForMaUpdate += " || CASE WHEN COALESCE(ls.manv,'aaa') = '' THEN 0 ELSE COALESCE(ls.bhyt,1) END ";
            sQLForMaUpdate += " || COALESCE(dt.bhyt,0) ";
            sQLForMaUpdate += " || COALESCE(ls.dichvu,0) ";
            sQLForMaUpdate += " || COALESCE(ls.dongia,0) ";
            sQLForMaUpdate += " || COALESCE(ls.giabh,0)  ";
            if (bySelect)
            {
                return " " + sQLForMaUpdate + " AS maupdate ";
            }
            else
            {
                return " " + sQLForMaUpdate + " IN (" + cphibenhnhan.CanLamSangV2.arrMaCLS + ") ";
            }
        }
        /// <summary>
        /// Hàm load cận lâm sàng
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DataTable GetCanLamSang(IEntity entity)
        {
            // SetFilterCLS receives the entity before the query text is built; the filterCon
            // fragments are read later, in the WHERE clause.
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            SetFilterCLS(cphibenhnhan);
            string Sdongia = " ls.dongia, ";
            string Gdongia = "ls.dongia, ";
            // For foreign patients under the exchange-rate setting, the USD unit price is selected
            // under the name dongia, together with tygia and a summed USD total. Gdongia adds
            // these non-aggregated columns to GROUP BY so the grouped query stays valid.
            if (cphibenhnhan.Htthamso["thutientheotygia"]?.ToString() == "1" && cphibenhnhan.MaQuocGia != "VN")
            {
                Sdongia = " ls.dongiausd AS dongia, ls.tygia, SUM(COALESCE(ls.thanhtienusd,0)) AS thanhtienusd,  ";
                Gdongia = " ls.dongiausd, ls.tygia, ls.dongia, ";
            }

            string jsql = "";
            // One output row per distinct service, price and status group. Quantities and totals
            // are summed across the group.
            jsql += " SELECT    ls.macls, dmls.tencls, dmls.dvt, dmls.kho, COALESCE(ls.ktcao,0) as ktcao, " + Sdongia;
            jsql += "           ls.giabh, ls.dichvu, CASE WHEN COALESCE(ls.manv,'aaa') = '' THEN 0 ELSE COALESCE(ls.bhyt,1) END AS bhyt, ";
            jsql += "           dt.bhyt as dtbhyt, CAST(1 as boolean) as chon, ";
            // Negative surcharges count as 0 per unit before summing. For example, rows with
            // soluong 2 and chenhlech -5 plus soluong 3 and chenhlech 10 give 2*0 + 3*10 = 30.
            jsql += "           SUM(ls.soluong) AS soluong, SUM(ls.soluong*(CASE WHEN ls.chenhlech < 0 THEN 0 ELSE ls.chenhlech END)) AS chenhlech, ";
            jsql += "           SUM(ls.thanhtien - COALESCE(ls.thanhtienmg,0)) AS thanhtien, ";
            jsql += "           SUM(ls.soluong*ls.giabh) AS thanhtienBH, ";
            jsql += "           ls.toacon as tcon, COALESCE(ls.pttraituyen,0) as pttraituyen, COALESCE(ls.ldanh,0) AS ldanh, ";
            jsql += "           COALESCE(ls.ptmiengiam,0) AS ptmiengiam, ";
            jsql += "           CAST(COALESCE(ls.dichvu,0)::integer as boolean) as bdichvu, ";
            jsql += "           CAST(COALESCE(ls.miengiam,0)::integer as boolean) as bmiengiam, ";
            jsql += "           COALESCE(ls.soctvp,'') as soctvp, COALESCE(ls.soctvphd,'') as soctvphd, kho.diengiai, ";
            jsql += "           CASE WHEN dmls.kho = 'HA' THEN dmls.maloai ELSE dmls.kho END as kholydo, ";
            jsql += "           CAST(ls.dathu::integer as boolean) as dathu, ls.loaixn, ";
            jsql += "           ls.soctvpcl, COALESCE(ls.macon,'') AS maba_bh2, COALESCE(ls.chiphint,0) AS chiphinb, ";
            jsql += "           dmls.maloai AS maloaicls,  ";
            // Each source row contributes a JSON-like object text with a trailing comma, and
            // CURRENT.sumtext combines them per group. Under PostgreSQL's || rules, a null manv or
            // thanhtien makes that row's piece null.
            jsql += "           CURRENT.sumtext('{\"macls\":\"'||ls.macls||'\",\"manv\":\"'||ls.manv||'\",\"thanhtien\":'||ls.thanhtien||'},') AS thanhtienTheoManv, ";
            jsql += "          COALESCE(ls.sdnguonkhac,0) AS psnguonkhac, ";
            jsql += "          COALESCE(dmls.covid19,0) AS dm_covid19, ";
            jsql += "          COALESCE(ls.pay_payid,'') AS pay_payid, ";
            // Rows with toacon 0 use the primary exemption flag and dates. Any other toacon uses
            // the BH2 set. Both branches are built by createSQLCphi_mienct.
            jsql += "          CASE WHEN COALESCE(ls.toacon,0) = 0 ";
            jsql += "                THEN (" + createSQLCphi_mienct("chidinhcls", cphibenhnhan.MienChiTra, cphibenhnhan.Ngaymienct, cphibenhnhan.ngaymienct_ketthuc) + ") ";
            jsql += "                ELSE (" + createSQLCphi_mienct("chidinhcls", cphibenhnhan.MienChiTra_BH2, cphibenhnhan.ngaymienct_bh2, cphibenhnhan.ngaymienct_ketthuc_bh2) + ") ";
            jsql += "          END AS cphi_mienct, ";
            jsql += "          " + createSQLForMaUpdate(cphibenhnhan, true) + ", ";
            jsql += "          '' AS chuan_sql ";
            jsql += " FROM          current.chidinhcls as ls ";
            jsql += "   LEFT JOIN   current.dmcls as dmls       ON ls.macls = dmls.macls ";
            jsql += "   LEFT JOIN   current.dmdoituong as dt    ON ls.madt = dt.madt ";
            jsql += "   LEFT JOIN   current.dmkhocls as kho     ON dmls.kho = kho.kho ";
            jsql += " WHERE     ls.mabn = :mabn ";
            jsql += "   AND     " + filterCon.Chidinhcls_load_makb;
            jsql += "   AND     (ls.noitru = :noitru) ";
            // Because dt.bhyt must be in the list, a row with no matching dmdoituong entry is
            // dropped, even though the join is a LEFT JOIN.
            jsql += "   AND     dt.bhyt IN (0,1,2,4) ";
            // Unless the detail flag is set, the date fragment from filterCon and the monthly
            // clause ChidinhclsTheoThang are appended verbatim.
            if (cphibenhnhan.bChiTiet == false)
            {
                jsql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
                jsql += "           " + cphibenhnhan.ChidinhclsTheoThang;
            }
            jsql += "   AND     ls.xoa = 0 ";
            // Lines whose unit price, insured price and surcharge add up to 0 or less are left
            // out.
            jsql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
            // GROUP BY names the output aliases dtbhyt and cphi_mienct, which PostgreSQL accepts.
            // Every non-aggregated SELECT column must stay listed here if the SELECT changes.
            jsql += " GROUP BY  " + Gdongia + " CAST(ls.dathu::integer as boolean), ls.loaixn, ";
            jsql += "           ls.macls, dmls.tencls, dmls.dvt, dmls.kho, ls.ktcao, COALESCE(ls.ptmiengiam,0), COALESCE(ls.soctvphd,''), dmls.maloai, ";
            jsql += "           ls.giabh, ls.dichvu, COALESCE(ls.bhyt,1), dtbhyt, ls.toacon, COALESCE(ls.pttraituyen,0), COALESCE(ls.ldanh,0), ";
            jsql += "           kho.diengiai, COALESCE(ls.soctvp,''), ";
            jsql += "           ls.soctvpcl, ls.macon, CASE WHEN COALESCE(ls.manv,'aaa') = '' THEN 0 ELSE COALESCE(ls.bhyt,1) END, ";
            jsql += "          COALESCE(ls.miengiam,0), COALESCE(ls.chiphint,0), dmls.maloai, COALESCE(ls.sdnguonkhac,0), ";
            jsql += "          COALESCE(ls.pay_payid,''), cphi_mienct, ";
            jsql += "          COALESCE(dmls.covid19,0) ";
            jsql += " ORDER BY  COALESCE(ls.ldanh,0) DESC, ls.dichvu DESC, dmls.tencls ";

            // In pharmacy mode the query text is replaced with an empty string, and the command is
            // still created and executed below.
            if (cphibenhnhan.VPNhaThuoc) jsql = "";
            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, conn);
            // All eight parameters are bound regardless of which ones the assembled text names,
            // including any names used only inside the spliced fragments.
            mycommand.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            mycommand.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
            mycommand.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Maba;
            mycommand.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
            // noitru is 1 only when V_frm is 1. Every other form value queries with 0.
            mycommand.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = (cphibenhnhan.V_frm == 1 ? 1 : 0);
            mycommand.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            mycommand.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            mycommand.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.SoctvpSelect;

            try
            {
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(mycommand);

                #region " Xử lý chỉ thu theo tuỳ chọn lv để tránh thu rồi vẫn bị xóa khi thanh toán theo tuỳ chọn. "
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Keeps rows with tcon 0 or 2; tcon 1 rows for objects 0 or 4; tcon 1 insured
                    // rows with bhyt 0; and tcon 1 insured bhyt 1 rows only when chenhlech is
                    // above 0. ToTable copies just the visible rows into a new table.
                    dt.DefaultView.RowFilter = " tcon IN (0,2) OR (tcon = 1 AND dtbhyt IN (0,4)) OR (tcon = 1 AND dtbhyt IN (1,2) AND bhyt = 0) OR (tcon = 1 AND dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0) ";
                    DataTable dtclone = dt.DefaultView.ToTable();
                    dt = dtclone;

                    // For the tcon 1 insured rows that survived only because of a surcharge, the
                    // insured price and insured total are set to 0.
                    DataRow[] dr1s = dt.Select("tcon = 1 AND dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0");
                    if (dr1s != null && dr1s.Length > 0)
                    {
                        foreach (DataRow dr1 in dr1s)
                        {
                            dr1["giabh"] = 0;
                            dr1["thanhtienbh"] = 0;
                        }
                    }
                }
                #endregion

                // Unless dathutienck is "0" (a missing setting also passes), paid rows for objects
                // 0 or 4 in store KB with no soctvp are removed. The rows come from a Select
                // array, so removing them does not disturb the loop.
                if (dt != null && dt.Rows.Count > 0 && cphibenhnhan.Htthamso["dathutienck"]?.ToString() != "0")
                {
                    DataRow[] dr2s = dt.Select("dtbhyt IN (0,4) AND dathu = 1 AND kho = 'KB' AND soctvp = '' ");
                    foreach (DataRow dr2 in dr2s)
                    {
                        dt.Rows.Remove(dr2);
                    }
                }

                // This loader runs AddSdNguonkhac before filterCovid19 and has no viemganc step,
                // unlike the retail drug loader.
                dt = AddSdNguonkhac(cphibenhnhan, dt);
                dt = filterCovid19(cphibenhnhan, dt);
                return dt;

            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new Object[] { entity });
            }

        }


        /// <summary>
        /// Hàm load tiền đã tạm ứng
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DataTable GetCongNo(IEntity entity)
        {
            // Fetches the non-deleted debt rows for the patient. COALESCE lets null key columns
            // compare equal to ''.
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            string jsql = "";
            jsql += " SELECT ";
            jsql += "        coalesce(cn.nodk,0) as nodk,coalesce(cn.psno,0) as psno, coalesce(cn.thu,0) as thu, coalesce(cn.chi,0) as chi, coalesce(cn.nock,0) as nock, ";
            jsql += "        coalesce(cn.miengiam,0) as miengiam, coalesce(cn.tamung,0) as tamung, coalesce(cn.thatthu,0) as thatthu, coalesce(cn.tungoaitru,0) as tungoaitru, ";
            jsql += "        coalesce(cn.matphieu,0) as matphieu, ";
            jsql += "        ngaymg, ngaytt, taikhoanmg, taikhoantt, thangkt, namkt, xoa, ngayxoa, mabn, makb, maba, ";
            jsql += "        ghichumg, ghichutt ";
            jsql += " FROM ";
            jsql += "        current.congno cn ";
            jsql += " WHERE ";
            jsql += "        coalesce(cn.mabn,'') = :mabn ";
            jsql += "    AND coalesce(cn.makb,'') = :makb ";
            jsql += "    AND coalesce(cn.maba,'') = :maba ";
            jsql += "    AND coalesce(cn.xoa,0) = 0 ";
            jsql = jsql + "";

            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, conn);
            mycommand.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // With V_frm 0 the rows are matched by makb with an empty maba; any other form value
            // matches by maba with an empty makb.
            mycommand.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            mycommand.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            try
            {
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(mycommand);
                return dt;

            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new Object[] { entity });
            }

        }

        /// <summary>
        /// Hàm load NoCK
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public decimal GetNoCK(IEntity entity)
        {

            // Uses the same key rule as GetCongNo, but returns only nock from the first row, or 0
            // when no row matches.
            decimal NoCK = 0;
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            string jsql = "";
            jsql += " SELECT ";
            jsql += "        coalesce(cn.nock,0) as nock ";
            jsql += " FROM ";
            jsql += "        current.congno cn ";
            jsql += " WHERE ";
            jsql += "        coalesce(cn.mabn,'') = :mabn ";
            jsql += "    AND coalesce(cn.makb,'') = :makb ";
            jsql += "    AND coalesce(cn.maba,'') = :maba ";
            jsql += "    AND coalesce(cn.xoa,0) = 0 ";
            jsql = jsql + "";
            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, conn);
            mycommand.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            mycommand.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            mycommand.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            try
            {
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(mycommand);

                if (dt != null && dt.Rows.Count > 0)
                {
                    NoCK = ToDecimal(dt.Rows[0]["nock"]);
                }

                return NoCK;

            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new Object[] { entity });
            }

        }

        /// <summary>
        /// Hàm tìm STT số chứng từ kế tiếp
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public string GetSTTSoCT(IEntity entity)
        {
            // Returns the next sequence number as text: the stored stt plus 1. Nothing is written
            // back here, so the counter row is not reserved.
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            string jsql = "";
            jsql += " SELECT    stt ";
            jsql += " FROM      current.capsoct ";
            jsql += " WHERE     tenmay = :tenmay ";
            jsql += "   AND     thangkt = :thangkt ";
            jsql += "   AND     namkt = :namkt ";
            jsql += "   AND     loaixn = :loaixn ";
            jsql += "   AND     maloai = :maloai ";
            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, conn);

            // For TU and PC documents, soctnoiboTUHU = "1" keys the counter by the document type
            // itself instead of the machine name, so every machine reads the same counter.
            if (cphibenhnhan.Loai.ToUpper() == "TU" || cphibenhnhan.Loai.ToUpper() == "PC")
            {
                if (cphibenhnhan.Htthamso["soctnoiboTUHU"]?.ToString() == "1")
                {
                    mycommand.Parameters.AddWithValue("tenmay", cphibenhnhan.Loai.ToUpper());
                }
                else
                {
                    mycommand.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
                }
            }
            else
            {
                mycommand.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
            }

            mycommand.Parameters.AddWithValue("thangkt", cphibenhnhan.loadThemCT_GetThangKT());
            mycommand.Parameters.AddWithValue("namkt", cphibenhnhan.loadThemCT_GetNamKT());
            mycommand.Parameters.AddWithValue("loaixn", cphibenhnhan.Loai);
            mycommand.Parameters.AddWithValue("maloai", cphibenhnhan.Sttloai);

            // A missing row or a null stt becomes "", which starts numbering at "1". Otherwise a
            // stored "41" yields "42".
            string stt = mycommand.ExecuteScalar()?.ToString() ?? "";
            if (stt == "")
                stt = "1";
            else
                stt = (Convert.ToDecimal(stt) + 1).ToString();


            return stt;

        }

        /// <summary>
        /// Hàm tìm số biên lai
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DataTable GetSoBL(IEntity entity)
        {

            // Loads the receipt-number rows stored with an empty month and year, keyed by machine
            // name plus receipt type.
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            string jsql = "";
            jsql += " SELECT    loaixn as quyen, maloai as kyhieu, stt ";
            jsql += " FROM      current.capsoct ";
            jsql += " WHERE     tenmay = :tenmay ";
            jsql += "   AND     thangkt = '' ";
            jsql += "   AND     namkt = '' ";
            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, conn);
            mycommand.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Tenmay + cphibenhnhan.Themsoct.LoaiBL;

            try
            {
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(mycommand);

                // A single row or no row is returned as fetched. When more than one row matches,
                // every matching row is deleted and an empty table with no columns is returned.
                if (dt != null && dt.Rows.Count > 1)
                {
                    jsql = "";
                    jsql += " DELETE FROM current.capsoct ";
                    jsql += " WHERE     tenmay = :tenmay";
                    jsql += "   AND     thangkt = ''";
                    jsql += "   AND     namkt = ''";
                    mycommand = new NpgsqlCommand(jsql, conn);
                    mycommand.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Tenmay + cphibenhnhan.Themsoct.LoaiBL;
                    mycommand.ExecuteNonQuery();

                    dt = new DataTable();

                }

                return dt;

            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new Object[] { entity });
            }

        }

        /// <summary>
        /// Looks up the receipt type for a book and symbol on LibraryApp.ClsConnection.conn rather
        /// than the instance connection. A null argument is bound as NULL, which never satisfies
        /// "=", so "" is returned, as it is when no row exists.
        /// </summary>
        public string GetLoaiBL(string pQuyen, string pKyHieu)
        {
            string jsql = "";
            jsql += " SELECT    loai ";
            jsql += " FROM      current.dmquyenbl ";
            jsql += " WHERE     quyen = :quyen";
            jsql += "   AND     kyhieu = :kyhieu ";
            jsql = jsql + "";
            NpgsqlCommand mycommand = new NpgsqlCommand(jsql, LibraryApp.ClsConnection.conn);
            mycommand.Parameters.AddWithValue("quyen", (object)pQuyen ?? DBNull.Value);
            mycommand.Parameters.AddWithValue("kyhieu", (object)pKyHieu ?? DBNull.Value);

            string loaixn = mycommand.ExecuteScalar()?.ToString() ?? "";

            return loaixn;
        }
    }

}
