/*
 * Builds and runs PostgreSQL queries that total a patient's settlement charges. Drug and supply
 * lines come from current.pshdxn and service orders from current.chidinhcls, and each is split
 * into fee-paid and insurance-paid amounts per store or service group. Each query method casts the
 * entity into the shared cphibenhnhan field, builds SQL text, binds mabn, makb, maba, ngaylv and
 * noitru on the shared conn, and returns CmdPgSQL's DataTable, passing failures through
 * CommonMethod.LogException. createSQLKetToan is the common builder: KetToan runs its full UNION,
 * and KetToanStent2 reuses only its FROM/WHERE part for the stent=2 items that the full query
 * leaves out. SetFilterThuoc instead writes filter fragments into the shared filterCon.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Entities.Enum;
using Npgsql;
using NpgsqlTypes;
using OTH;
using OTH.Adapter.Common;
using OTH.ClsPostgres;
using OTH.Common.Gas;
using PreMonth;
using System;
using System.Data;
using OTH.Adapter;
using OTH.Entity.HosFees;
namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Returns a "KetToan" table with one row per drug store group and one per service store
        /// group. In the drug rows, the fee columns already include the price difference on insured
        /// lines.
        /// </summary>
        public DataTable KetToanChenhLechGiaThuoc(IEntity entity)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            DataTable dt = new DataTable();
            string dt_doituong = "";
            string where = "";

            // Outpatient mode (V_frm 0) matches pshdxn.makh against the visit code, and every
            // other mode matches it against the record code. The two placeholders are bound
            // accordingly below.
            if (cphibenhnhan.V_frm == 0)
            {
                where = " makh = :makb ";
            }
            else
            {
                where = " makh = :maba ";
            }
            try
            {
                // A fixed list pasted into both IN clauses. Because it is a constant, no user text
                // reaches the SQL through it.
                dt_doituong = "0,1,2,4";
                
                string sql = " ";
                // The outer select folds the difference columns into the fee columns. For example,
                // psthuphi 50 plus pschenhlech 20 is reported as psthuphi 70, so callers never see
                // the difference columns separately.
                sql += "SELECT a.kho, a.tendv, a.ktcao, (a.psthuphi + a.pschenhlech) as psthuphi, (a.trathuphi + a.trachenhlech) as trathuphi, ";
                sql += "       a.psbhyt, a.trabhyt, a.thanhtien, 'THUỐC - VTYT' as cls ";
                sql += " FROM ";
                sql += " (SELECT hh1.kho, hh1.diengiai as tendv, 0 as ktcao, ";
                // Issue rows ('xbb') count as fee-paid when the patient object is uninsured (0 or
                // 4), when the line itself is not insured, or when an insured object has an
                // insured line for an item with thuocsd = 1.
                sql += "       COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt IN (0,4) OR COALESCE(hd.bhyt,0) = 0 OR (dt.bhyt = 1 AND COALESCE(hd.bhyt,0) = 1 AND hh1.thuocsd = 1)) THEN hd.thanhtien END),0) as psthuphi, ";
                sql += "       COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND (dt.bhyt IN (0,4) OR COALESCE(hd.bhyt,0) = 0 OR (dt.bhyt = 1 AND COALESCE(hd.bhyt,0) = 1 AND hh1.thuocsd = 1)) THEN hd.thanhtien END),0) as trathuphi, ";
                // The insured share (thanhtienbhyt) is counted only for lines the fee rule above
                // does not claim: insured lines with thuocsd other than 1 under object type 1, or
                // any insured line under object type 2.
                sql += "       COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND ((dt.bhyt = 1 AND COALESCE(hd.bhyt,0) = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND COALESCE(hd.bhyt,0) = 1)) THEN hd.thanhtienbhyt END),0) as psbhyt, ";
                sql += "       COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND ((dt.bhyt = 1 AND COALESCE(hd.bhyt,0) = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND COALESCE(hd.bhyt,0) = 1)) THEN hd.thanhtienbhyt END),0) as trabhyt, ";
                // Over the same insured lines, the difference is the full amount minus the insured
                // amount. For example, thanhtien 120 with thanhtienbhyt 100 adds 20 here and 100
                // to psbhyt.
                sql += "       COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND ((dt.bhyt = 1 AND COALESCE(hd.bhyt,0) = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND COALESCE(hd.bhyt,0) = 1)) THEN (hd.thanhtien - hd.thanhtienbhyt) END),0) as pschenhlech, ";
                sql += "       COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND ((dt.bhyt = 1 AND COALESCE(hd.bhyt,0) = 1 AND hh1.thuocsd <> 1) OR (dt.bhyt = 2 AND COALESCE(hd.bhyt,0) = 1)) THEN (hd.thanhtien - hd.thanhtienbhyt) END),0) as trachenhlech, ";
                // Matching issue rows add here and matching return rows subtract. A branch that
                // does not match counts as 0.
                sql += "       COALESCE(SUM(COALESCE((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt IN (0,4) OR COALESCE(hd.bhyt,0) = 1) THEN hd.thanhtien END),0)-COALESCE((CASE WHEN hd.loaixn = 'nkt' AND hh1.bhyt = 1 THEN hd.thanhtien END),0)),0) AS thanhtien, ";
                sql += "       'THUỐC - VTYT' as cls ";
                sql += "  FROM current.pshdxn hd ";
                sql += "      LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt ";
                sql += "      LEFT JOIN ";
                // DISTINCT ON keeps a single row per item code, so an item linked to several
                // stores does not multiply its pshdxn rows in the join. Items absent from this set
                // leave hh1 columns NULL and group under a NULL store.
                sql += "      (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.kho, COALESCE(kho.bhyt,1) AS bhyt, loaikho.diengiai, COALESCE(hh.thuocsd,0) as thuocsd ";
                sql += "          FROM current.dmthuoc hh ";
                sql += "          LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh ";
                sql += "          LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho ";
                sql += "          LEFT JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho ";
                // This condition on the left-joined khocp keeps only items whose store link has
                // khoaduoc = 1 and loai = 1.
                sql += "          WHERE khocp.khoaduoc = 1 and khocp.loai = 1 ) hh1 ON hd.mahh = hh1.mahh ";
                sql += "  WHERE    " + where + "";
                sql += "       AND hd.mabn = :mabn ";
                sql += "       AND hd.noitru = :noitru ";
                // Only undeleted lines from the main prescription (toacon = 0) are counted here.
                sql += "       AND hd.xoa = 0  AND hd.toacon = 0 ";
                sql += "       AND hd.ngayhd <= :ngaylv ";
                // Lines with symbol 'TMO' are excluded, and so are lines where the symbol
                // concatenated with loaitoa gives 'TVT1', meaning symbol 'TVT' with loaitoa 1.
                sql += "       AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
                sql += "       AND (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
                sql += "       AND dt.bhyt IN (" + dt_doituong + ")";
                sql += "   GROUP BY hh1.kho, tendv ) as a ";
                sql += " UNION ALL ";
                // The service half fills the return and total columns with 0, so only issued
                // amounts are reported for services.
                sql += " SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(dmls.ktcao,0) AS ktcao, ";
                // Uninsured services pay the full amount, less thanhtienmg when a discount
                // percentage is set. Insured services contribute only soluong × chenhlech to the
                // fee column; for example, 3 × 10 gives 30.
                sql += "       COALESCE(SUM(CASE WHEN (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 0)) THEN (CASE WHEN COALESCE(ls.ptmiengiam,0) > 0 THEN ls.thanhtien - COALESCE(ls.thanhtienmg,0) ELSE ls.thanhtien END) ";
                sql += "                                                           ELSE ls.soluong*ls.chenhlech END),0) as psthuphi, ";
                sql += "       0 as trathuphi, ";
                sql += "       COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as psbhyt, ";
                sql += "       0 as trabhyt, ";
                sql += "       0 as thanhtien, 'CẬN LÂM SÀNG - DỊCH VỤ' AS cls  ";
                sql += "   FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho ";
                sql += "   WHERE   COALESCE(ls.maba,'') = :maba ";
                sql += "       AND ls.makb = :makb ";
                sql += "       AND ls.mabn = :mabn ";
                sql += "       AND ls.madt = dt.madt ";
                sql += "       AND ls.macls = dmls.macls ";
                sql += "       AND dmls.kho = kho.kho ";
                sql += "       AND ls.noitru = :noitru ";
                sql += "       AND ls.xoa = 0 ";
                sql += "       AND ls.ngaykcb::date <= :ngaylv ";
                sql += "       AND dt.bhyt IN (" + dt_doituong + ")";
                // Skips orders whose unit price, insurance price and difference are all zero.
                sql += "       AND ls.dongia + ls.giabh + ls.chenhlech > 0";
                sql += "   GROUP BY kho.kho, kho.diengiai, COALESCE(dmls.ktcao,0), cls ";
                // This ORDER BY applies to the combined UNION result, not only to the service
                // half.
                sql += "  ORDER BY tendv ";
                var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
                // In outpatient mode an empty maba is bound, so the service filter matches orders
                // with no record code (NULL or '').
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = (cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba);
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
                // Mode 2 is bound as noitru 0, and modes 0 and 1 are bound as themselves.
                cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = (cphibenhnhan.V_frm == 2 ? 0 : cphibenhnhan.V_frm);

                dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
                dt.TableName = "KetToan";

            }
            catch (Exception ex)
            {
                // The exception is logged together with the calling method and the entity, and the
                // value returned by LogException is what gets thrown.
                throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
            return dt;
        }
        
        /// <summary>
        /// Returns the settlement SQL text. When onlyPshdxnWHERE is true, it returns only the drug
        /// FROM/WHERE fragment, which starts with FROM and expects the caller's select list to use
        /// the hd, dt and hh aliases.
        /// </summary>
        public string createSQLKetToan(IEntity entity, bool onlyPshdxnWHERE)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            string dt_doituong = "";
            string where = "";
            string sql_bhyt = "";
            // Derives an effective insured flag per line. thuocsd 0 uses hd.bhyt, thuocsd 1 uses
            // it only for object type 2, and thuocsd 2 only for object type 1. A 'TVT' line with
            // loaitoa 2 is always 0, and any other thuocsd gives NULL, so comparisons on the flag
            // never hold.
            sql_bhyt += "           CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END)";
            sql_bhyt += "                WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            sql_bhyt += "                WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            sql_bhyt += "                END ";
         
            string sql = "";
            string whereKhoAnDuoc = "";
            string sqlpshdxn = "";
            string where2 = "";
            // The store restriction is skipped only for mode 1 when the YesNotExists option is
            // set. Otherwise hd.khochan must belong to a loai 1 store whose khoaduoc is in the
            // chosen set.
            if (cphibenhnhan.V_frm == 1 && HisObj.OptionFees.vTutrucNhathuoc == OTH.Entity.Enum.HosFees.v_TutrucNhathuoc.YesNotExists)
            {
                //Không ẩn kho của dược và kho của hbnv
            }
            else
            {
                if (cphibenhnhan.VPNhaThuoc)
                {
                    // Pharmacy-fee mode limits the stores to khoaduoc 2.
                    whereKhoAnDuoc = " khocp2.khoaduoc IN (2) ";
                }
                else if ((cphibenhnhan.Htthamso["vpnhathuoc"]?.ToString() ?? "") == "1" && cphibenhnhan.V_frm == 0)
                {
                    // Parameter vpnhathuoc = "1" widens the set to khoaduoc 1 and 2, but only in
                    // outpatient mode.
                    whereKhoAnDuoc = " khocp2.khoaduoc IN (1,2) ";
                }
                else
                {
                    whereKhoAnDuoc = " khocp2.khoaduoc IN (1) ";
                }

                sqlpshdxn = "     AND     hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 ";
                sqlpshdxn += "                           WHERE khocp2.loai = 1 and " + whereKhoAnDuoc + ") ";
            }
            if (cphibenhnhan.V_frm == 0)
            {
                where = " makh = :makb ";
            }
            else
            {
                where = " makh = :maba ";
            }
            dt_doituong = "0,1,2,4";

            sql += " SELECT hh.kho, loaikho.diengiai as tendv, 0 as ktcao, '' AS macls, ";
            // Uninsured lines give the full amount. Insured lines with giabhyt > 0 give only the
            // difference; for example, 150 − 120 = 30. Insured lines with giabhyt = 0 fall to
            // psbhyt at their full amount instead.
            sql += "       COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt IN (0,4) OR " + sql_bhyt + " = 0) THEN hd.thanhtien ";
            sql += "                         WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND " + sql_bhyt + " in (1,2) AND hd.giabhyt > 0 THEN hd.thanhtien - hd.thanhtienbhyt ";
            sql += "                         END) ";
            sql += "                ,0) as psthuphi, ";
            sql += "       COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND (dt.bhyt IN (0,4) OR " + sql_bhyt + " = 0) THEN hd.thanhtien ";
            sql += "                         WHEN hd.loaixn in ('nkt','ttt') AND dt.bhyt in (1,2) AND " + sql_bhyt + " = 1 AND hd.giabhyt > 0 THEN hd.thanhtien - hd.thanhtienbhyt ";
            sql += "                         END) ";
            sql += "                ,0) as trathuphi, ";
            // Insured lines are charged to insurance at the full thanhtien when giabhyt is 0,
            // otherwise at thanhtienbhyt.
            sql += "       COALESCE(SUM(CASE WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND " + sql_bhyt + " = 1 AND hd.giabhyt = 0 THEN hd.thanhtien ";
            sql += "                         WHEN hd.loaixn = 'xbb' AND dt.bhyt IN (1,2) AND " + sql_bhyt + " = 1 AND hd.giabhyt > 0 THEN hd.thanhtienbhyt ";
            sql += "                         END) ";
            sql += "                ,0) as psbhyt, ";
            sql += "       COALESCE(SUM(CASE WHEN hd.loaixn in ('nkt','ttt') AND dt.bhyt IN (1,2) AND " + sql_bhyt + " = 1 AND hd.giabhyt = 0 THEN hd.thanhtien ";
            sql += "                         WHEN hd.loaixn in ('nkt','ttt') AND dt.bhyt IN (1,2) AND " + sql_bhyt + " = 1 AND hd.giabhyt > 0 THEN hd.thanhtienbhyt ";
            sql += "                         END) ";
            sql += "                ,0) as trabhyt, ";
            // Matching issue rows add to SUM and matching return rows subtract. A CASE branch
            // that does not match counts as 0. COALESCE then turns an empty group into 0.
            sql += "       COALESCE(SUM(COALESCE((CASE WHEN hd.loaixn = 'xbb' AND (dt.bhyt IN (0,4) OR COALESCE(hd.bhyt,0) = 1) THEN hd.thanhtien ";
            sql += "                          END),0) ";
            sql += "                     - ";
            sql += "                    COALESCE((CASE WHEN hd.loaixn in ('nkt','ttt') AND COALESCE(hd.bhyt,0) = 1 THEN hd.thanhtien ";
            sql += "                          END),0)) ";
            sql += "                ,0) AS thanhtien, ";
            // maba_bh2 and cphi_mienct sit in the GROUP BY, so lines with different sub-record
            // codes or exemption results become separate rows. Main-prescription lines use the
            // primary exemption settings and other lines use the BH2 settings.
            sql += "       'THUỐC - VTYT' as cls, COALESCE(hd.macon,'') AS maba_bh2, ";
            sql += "          CASE WHEN COALESCE(hd.toacon,0) = 0 ";
            sql += "                THEN (" + createSQLCphi_mienct("pshdxn", cphibenhnhan.MienChiTra, cphibenhnhan.Ngaymienct, cphibenhnhan.ngaymienct_ketthuc) + ") ";
            sql += "                ELSE (" + createSQLCphi_mienct("pshdxn", cphibenhnhan.MienChiTra_BH2, cphibenhnhan.ngaymienct_bh2, cphibenhnhan.ngaymienct_ketthuc_bh2) + ") ";
            sql += "          END AS cphi_mienct, ";
            sql += "       '' AS chuan_sql ";
            // These joins are INNER, so lines with no matching object, item or store-type row are
            // dropped.
            where2 += "  FROM current.pshdxn hd ";
            where2 += "      INNER JOIN current.dmdoituong dt ON hd.madt = dt.madt ";
            where2 += "      INNER JOIN current.dmthuoc hh ON hd.mahh = hh.mahh ";
            where2 += "      INNER JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho ";
            where2 += "  WHERE    " + where + "";
            where2 += "       AND hd.mabn = :mabn ";
            where2 += "       AND hd.noitru = :noitru ";
            where2 += "       AND hd.xoa = 0 ";
            // Sub-prescription lines (toacon 1) are kept only when the line or the patient object
            // is uninsured. toacon 0 and 2 are always kept.
            where2 += "       AND (hd.toacon IN (0,2) OR (hd.toacon = 1 AND (COALESCE(hd.bhyt,0) = 0 OR dt.bhyt IN (0,4)))) ";
            // When phieuthubnchuaxv is "2", the date cap is omitted and lines after ngaylv are
            // also included.
            if ((cphibenhnhan.Htthamso["phieuthubnchuaxv"]?.ToString() ?? "") == "2")
            {
                //Không lọc ngayhd <= :ngaylv
                where2 += "       ";
            }
            else
            {
                where2 += "       AND hd.ngayhd <= :ngaylv ";
            }
            where2 += "       AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
            where2 += "       AND (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
            where2 += "       AND dt.bhyt IN (" + dt_doituong + ")";
            where2 += sqlpshdxn;
            // The early return comes before the stent filter, so the fragment has no stent
            // condition and KetToanStent2 can add its own.
            if (onlyPshdxnWHERE)
            {
                return where2;
            }

            sql += where2;
            // Items with stent = 2 are excluded from the totals here; KetToanStent2 lists them
            // line by line.
            sql += "       AND COALESCE(hh.stent,0)<> 2 ";
            sql += "   GROUP BY hh.kho, tendv, maba_bh2, chuan_sql, cphi_mienct ";
            sql += " UNION ALL ";
            // Services with ktcao = 1 keep their own code, so each one groups into its own row.
            // All other services collapse to '' and group per store.
            sql += " SELECT LOWER(kho.kho) as kho, kho.diengiai as tendv, COALESCE(ls.ktcao,0) AS ktcao, CASE WHEN ls.ktcao = 1 THEN ls.macls ELSE '' END AS macls, ";
            sql += "       COALESCE(SUM(CASE WHEN (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 0)) THEN (CASE WHEN COALESCE(ls.ptmiengiam,0) > 0 THEN ls.thanhtien - COALESCE(ls.thanhtienmg,0) ELSE ls.thanhtien END) ";
            sql += "                                                           ELSE ls.soluong*ls.chenhlech END),0) as psthuphi, ";
            sql += "       0 as trathuphi, ";
            // The insured share counts only main or toacon 2 orders, so a toacon 1 order
            // contributes only to the fee column.
            sql += "       COALESCE(SUM(CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1 AND ls.toacon IN (0, 2)) THEN ls.soluong*ls.giabh END),0) as psbhyt, ";
            sql += "       0 as trabhyt, ";
            sql += "       0 as thanhtien, 'CẬN LÂM SÀNG - DỊCH VỤ' AS cls, COALESCE(ls.macon,'') AS maba_bh2, ";
            sql += "          CASE WHEN COALESCE(ls.toacon,0) = 0 ";
            sql += "                THEN (" + createSQLCphi_mienct("chidinhcls", cphibenhnhan.MienChiTra, cphibenhnhan.Ngaymienct, cphibenhnhan.ngaymienct_ketthuc) + ") ";
            sql += "                ELSE (" + createSQLCphi_mienct("chidinhcls", cphibenhnhan.MienChiTra_BH2, cphibenhnhan.ngaymienct_bh2, cphibenhnhan.ngaymienct_ketthuc_bh2) + ") ";
            sql += "          END AS cphi_mienct, ";
            sql += "       '' AS chuan_sql ";
            sql += "   FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.dmkhocls kho ";
            sql += "   WHERE   ";
            // In outpatient mode, an order is also kept when it carries a record code and bant =
            // 1, in addition to orders with no record code.
            if (cphibenhnhan.V_frm == 0)
            {
                sql += "           ((COALESCE(ls.maba,'') = :maba) OR (COALESCE(ls.maba,'') <> '' AND COALESCE(ls.bant,0) = 1))";
            }
            else
            {
                sql += "           COALESCE(ls.maba,'') = :maba ";
            }
            sql += "       AND ls.makb = :makb ";
            sql += "       AND ls.mabn = :mabn ";
            sql += "       AND ls.madt = dt.madt ";
            sql += "       AND ls.macls = dmls.macls ";
            sql += "       AND dmls.kho = kho.kho ";
            sql += "       AND ls.noitru = :noitru ";
            sql += "       AND ls.xoa = 0 ";
            sql += "       AND ls.dongia + ls.giabh + ls.chenhlech > 0";
            // Sub-prescription service orders are kept when uninsured or when an insured order has
            // a positive price difference.
            sql += "       AND (ls.toacon IN (0,2) OR (ls.toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 1 AND ls.chenhlech > 0)))) ";
            if ((cphibenhnhan.Htthamso["phieuthubnchuaxv"]?.ToString() ?? "") == "2")
            {
                sql += "       ";
            }
            else
            {
                sql += "       AND ls.ngaykcb::date <= :ngaylv ";
            }
            sql += "       AND dt.bhyt IN (" + dt_doituong + ")";
            // Orders with loaixn 'ttd' are excluded from the service half.
            sql += "       AND ls.loaixn <> 'ttd' ";
            // Grouping uses the same macls expression as the select list, so ktcao = 1 services
            // stay one row per code.
            sql += "   GROUP BY kho.kho, kho.diengiai, COALESCE(ls.ktcao,0), cls, maba_bh2, ";
            sql += "            CASE WHEN ls.ktcao = 1 THEN ls.macls ELSE '' END, chuan_sql, cphi_mienct ";
            sql += "  ORDER BY tendv ";
            return sql;
        }

        /// <summary>
        /// Runs the full query from createSQLKetToan and returns it as the "KetToan" table. The
        /// parameter values are the same as in the other settlement methods.
        /// </summary>
        public DataTable KetToan(IEntity entity)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            DataTable dt = new DataTable();
            
            try
            {
                string sql = createSQLKetToan(cphibenhnhan, false);
                
                var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = (cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba);
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
                cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = (cphibenhnhan.V_frm == 2 ? 0 : cphibenhnhan.V_frm);

                dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
                dt.TableName = "KetToan";
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
            return dt;
        }
        
        /// <summary>
        /// Lists each stent = 2 drug line that passes the settlement filters as its own
        /// unaggregated row, with chon preset to true. Quantity and prices are coalesced to 0.
        /// </summary>
        public DataTable KetToanStent2(IEntity entity)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            DataTable dt = new DataTable();
            
            try
            {
                string sql = "";
                // The select list uses the hd, dt and hh aliases that the reused FROM/WHERE
                // fragment defines.
                sql += " SELECT    true AS chon, COALESCE(hd.bhyt,0) AS bhyt, COALESCE(dt.bhyt,0) AS dtbhyt, COALESCE(hd.soluong,0) AS soluong, ";
                sql += "           COALESCE(hh.stent,0) AS stent, ";
                sql += "           COALESCE(hh.t_trantt,0) AS t_trantt, ";
                sql += "           COALESCE(hd.giabhyt,0) AS giabhyt, ";
                sql += "           COALESCE(hd.giaban,0) AS giaban, ";
                sql += "          CASE WHEN COALESCE(hd.toacon,0) = 0 ";
                sql += "                THEN (" + createSQLCphi_mienct("pshdxn", cphibenhnhan.MienChiTra, cphibenhnhan.Ngaymienct, cphibenhnhan.ngaymienct_ketthuc) + ") ";
                sql += "                ELSE (" + createSQLCphi_mienct("pshdxn", cphibenhnhan.MienChiTra_BH2, cphibenhnhan.ngaymienct_bh2, cphibenhnhan.ngaymienct_ketthuc_bh2) + ") ";
                sql += "          END AS cphi_mienct, ";
                sql += "           '' AS chuan_sql ";
                // Appends only the FROM/WHERE fragment. Its joins, date cap, store rule and toacon
                // rule therefore match the totals query exactly.
                sql += createSQLKetToan(cphibenhnhan, true);
                // This condition restricts the rows to the stent items that the totals query
                // excludes.
                sql += "   AND COALESCE(hh.stent,0)=2 ";

                var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = (cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba);
                cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
                cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = (cphibenhnhan.V_frm == 2 ? 0 : cphibenhnhan.V_frm);
                
                dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
                dt.TableName = "KetToan";
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
            return dt;
        }

        public DateTime GetDateTimeSys()
        {
            // This returns the date held by Postgres.DATESYS, not the local clock.
            return Postgres.DATESYS;
        }
        
        /// <summary>
        /// Reads the current.dmquyenbl rows for one symbol and book, giving the number range
        /// tuso..denso and loai. When there is no match, the table is empty.
        /// </summary>
        public DataTable GetQuyenBL(string kyhieu, string quyen)
        {
            try
            {
                string sql = "";
                sql += " SELECT    kyhieu, quyen, tuso, denso, loai ";
                sql += " FROM      current.dmquyenbl ";
                sql += " WHERE     kyhieu = :kyhieu ";
                sql += "   AND     quyen = :quyen ";

                var cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlDbType.Varchar)).Value = kyhieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = quyen;

                var dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);

                return dt;
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), kyhieu, quyen);
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal; for example, a'b
        /// becomes a''b. Convert.ToString turns a null object into an empty string.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Writes the date, loaixn and store filter fragments into the shared filterCon for later
        /// pshdxn queries. Within each region, later assignments overwrite earlier ones, so the
        /// order of the checks decides the final text.
        /// </summary>
        public void SetFilterThuoc(IEntity entity)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            #region Dieu kien Ngayhd
            // Supplies the month and year for the second accounting-month alternative in the
            // outpatient filter, as derived by PreMonth from Namkt/Thangkt.
            PreMonth.PreMonth thangketoan = new PreMonth.PreMonth(cphibenhnhan.Namkt, cphibenhnhan.Thangkt);
                    // The default is either no date limit ("1 = 1", always true) or a cap at
                    // ngaylv. The branches below may replace it.
                    if ((cphibenhnhan.Htthamso["phieuthubnchuaxv"]?.ToString() ?? "") == "2")
                    {
                        //Không lọc ngayhd <= :ngaylv
                        filterCon.Pshdxn_loadthuoc_ngayhd = " 1 = 1 ";
                    }
                    else
                    {
                        filterCon.Pshdxn_loadthuoc_ngayhd = " hd.ngayhd::date <= (:ngaylv)::date ";
                    }


                    // Mode 1 with thungay = "1" matches the exact day plus the accounting month
                    // and year parameters.
                    if ((cphibenhnhan.Htthamso["thungay"]?.ToString() ?? "") == "1" && cphibenhnhan.V_frm == 1)//Nếu lọc theo ngày
                    {
                        filterCon.Pshdxn_loadthuoc_ngayhd = " hd.ngayhd::date = :ngaylv AND hd.thangkt = :thangkt AND hd.namkt = :namkt ";
                        // When ThangBN is set and ExistsColumns reports both thangbn and nambn on
                        // pshdxn, those columns replace the accounting month test. The values go
                        // in as escaped literals, not parameters.
                        if(cphibenhnhan.ThangBN != "" && ExistsColumns("current", "pshdxn", "thangbn") && ExistsColumns("current", "pshdxn", "nambn"))
                        {
                            filterCon.Pshdxn_loadthuoc_ngayhd = " hd.ngayhd::date = :ngaylv AND hd.thangbn = '" + EscapeSql(cphibenhnhan.ThangBN) +
                                "' AND hd.nambn = '" + EscapeSql(cphibenhnhan.NamBN) + "' ";
                        }
                    }
                    else if (cphibenhnhan.V_frm == (int)DataAccess.Entities.Enum.offModule.Ngoaitru)
                    {
                        // Outpatient mode always resets to the ngaylv cap, even when
                        // phieuthubnchuaxv is "2".
                        filterCon.Pshdxn_loadthuoc_ngayhd = "";
                        filterCon.Pshdxn_loadthuoc_ngayhd += " hd.ngayhd::date <= (:ngaylv)::date ";
                        // Unless patients are listed by day, the lines must fall either in the
                        // accounting month given by the parameters or in the month supplied by
                        // PreMonth.
                        if (cphibenhnhan.dsBenhNhan.bntheongay == false)
                        {
                            filterCon.Pshdxn_loadthuoc_ngayhd += " AND (    (hd.thangkt = :thangkt AND hd.namkt = :namkt) ";
                            filterCon.Pshdxn_loadthuoc_ngayhd += "       OR (hd.thangkt = '" + EscapeSql(thangketoan.Thang) + "' and hd.namkt = '" + EscapeSql(thangketoan.Nam) + "' )";
                            filterCon.Pshdxn_loadthuoc_ngayhd += "     )";
                        }
                    }
            // Runs last, so in mode 1 with ThangBN usable it replaces every earlier date filter
            // with the thangbn/nambn test alone, dropping the day condition.
            if (cphibenhnhan.V_frm == 1)
            {
                if (cphibenhnhan.ThangBN != "" && ExistsColumns("current", "pshdxn", "thangbn") && ExistsColumns("current", "pshdxn", "nambn"))
                {
                    filterCon.Pshdxn_loadthuoc_ngayhd = " hd.thangbn = '" + EscapeSql(cphibenhnhan.ThangBN) +
                        "' AND hd.nambn = '" + EscapeSql(cphibenhnhan.NamBN) + "' ";
                }
            }

                
            #endregion
            #region Dieu kien loaixn
                // Each fragment starts with " AND", so it is meant to follow another condition.
                // Retail patients get 'xbl' and non-inpatient modes get 'xbb'.
                if (cphibenhnhan.v_LoaiBN == HosFees.DataAccess.Entities.CPhiBenhNhan.LoaiBN.BanLe)
                {
                    filterCon.Pshdxn_loadthuoc_loaixn = " AND    hd.loaixn in ('xbl')";
                }
                else if (cphibenhnhan.V_frm != (int)DataAccess.Entities.Enum.offModule.Noitru)//Ngoại trú
                {
                    filterCon.Pshdxn_loadthuoc_loaixn = " AND    hd.loaixn in ('xbb')";
                }
                else//Nội trú
                {
                    filterCon.Pshdxn_loadthuoc_loaixn = " AND    hd.loaixn in ('xbb','nkt','ttt')";
                }
                // Inpatient mode ends with an empty loaixn filter, even for retail patients, so
                // the branch listing three types above never survives.
                if (cphibenhnhan.V_frm == (int)DataAccess.Entities.Enum.offModule.Noitru)//Nội trú
                {
                    filterCon.Pshdxn_loadthuoc_loaixn = "";
                }
            #endregion
            #region Dieu kien khochan
                string whereKhoAnDuoc = "";

                // When the YesNotExists option is set in inpatient mode, Pshdxn_loadthuoc_khochan
                // is not assigned here and keeps whatever value it held before. Unlike
                // createSQLKetToan, the vpnhathuoc check below is not limited to outpatient mode.
                if (OptionFees.vTutrucNhathuoc == OTH.Entity.Enum.HosFees.v_TutrucNhathuoc.YesNotExists && cphibenhnhan.V_frm == (int)DataAccess.Entities.Enum.offModule.Noitru)
                {
                    //Không ẩn kho của dược và kho của hbnv
                }
                else
                {
                    if (cphibenhnhan.VPNhaThuoc)
                    {
                        whereKhoAnDuoc = " khocp2.khoaduoc IN (2) ";
                    }
                    else if ((cphibenhnhan.Htthamso["vpnhathuoc"]?.ToString() ?? "") == "1")
                    {
                        whereKhoAnDuoc = " khocp2.khoaduoc IN (1,2) ";
                    }
                    else
                    {
                        whereKhoAnDuoc = " khocp2.khoaduoc IN (1) ";
                    }

                    // Same subquery shape as the store filter in createSQLKetToan, restricting
                    // hd.khochan to loai 1 stores with the chosen khoaduoc values.
                    filterCon.Pshdxn_loadthuoc_khochan = "";
                    filterCon.Pshdxn_loadthuoc_khochan = "     AND     hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 ";
                    filterCon.Pshdxn_loadthuoc_khochan += "                           WHERE khocp2.loai = 1 and " + whereKhoAnDuoc + ") ";
                }
            #endregion
        }
    }
}
