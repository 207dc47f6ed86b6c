/*
 * Loads a patient's dispensed item lines from current.pshdxn, joined to dmdoituong and dmthuoc,
 * into a DataTable and then reshapes that table in memory. GetThuoc and GetThuocNT both store the
 * entity in the shared cphibenhnhan field and call SetFilterThuoc, which fills filterCon with SQL
 * fragments that are spliced into the query. Each result then passes, in order, through
 * groupByThuoc, a RowFilter on tcon/dtbhyt/bhyt, filterViemganc, filterCovid19 and AddSdNguonkhac.
 * groupByThuoc folds rows that reference another invoice through sohdx into that invoice's key,
 * then sums the signed amount columns per key using groupByDatatable.
 */
using HosFees.DataAccess.Entities;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using OTH.Adapter;
using OTH.Adapter.Common;
using Npgsql;
using System.Collections.Generic;
using OTH.ClsPostgres;
using OTH.Common;
using OTH.Common.Gas;
using OTH.Entity;
using System.Text.RegularExpressions;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Returns the filtered item table for the current cphibenhnhan. Any exception is passed to
        /// CommonMethod.LogException along with the entity, and whatever that call returns is
        /// thrown.
        /// </summary>
        public DataTable GetThuoc(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            // This call must come before the SQL is built, because the filterCon fragments spliced
            // in below (ngayhd, loaixn and khochan) are read from state that it sets.
            this.SetFilterThuoc(cphibenhnhan);

            // strOrderBy is only used for nogroupStent2. It is oid when pshdxn has that column,
            // and otherwise giolap in epoch seconds. Either way it gives each stent=2 row its own
            // value in a key column, so groupByDatatable normally keeps those rows apart instead
            // of summing them.
            string strOrderBy = "hd.oid";
            if (!PshdxnHaveOid)
                strOrderBy = "date_part('epoch', hd.giolap)";
            string strSQLCommand = "";
            strSQLCommand += " SELECT    dt.bhyt as dtbhyt, hd.mahh, hh.tenhh, hh.dvt, hd.giavat, hd.giaban, hd.soctvp, COALESCE(hd.soctvphd,'') AS soctvphd, ";
            strSQLCommand += "           cast(1 as boolean) as chon, ";
            // Per-row bhyt depends on thuocsd. When thuocsd is 0, hd.bhyt is used. When it is 1,
            // hd.bhyt is used only if dt.bhyt is 2. When it is 2, hd.bhyt is used only if dt.bhyt
            // is 1. In every branch, kyhieu TVT with loaitoa 2 forces the value to 0. Example:
            // thuocsd 1 with dt.bhyt 1 gives 0. Any other thuocsd value gives NULL, because the
            // CASE has no ELSE.
            strSQLCommand += "           CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END)";
            strSQLCommand += "                WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            strSQLCommand += "                WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN COALESCE(hd.kyhieu,'') = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            strSQLCommand += "                END as bhyt , ";
            strSQLCommand += "           COALESCE(hd.toacon,0) as tcon, ";
            strSQLCommand += "           COALESCE(hd.giabhyt,0) AS giabh, ";
            // Rows whose loaixn is xbb or xbl keep their sign, and every other loaixn is negated.
            // Example: a row of 10 with loaixn xbb and a row of 3 with another loaixn become +10
            // and -3, which sum to 7 once grouped.
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * hd.soluong AS soluong, ";
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * hd.thanhtien AS thanhtien, ";
            // thanhtienbh uses thanhtienbhyt when giabhyt is positive and thanhtien otherwise.
            // chenhlech is the difference between the two, or 0.
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * (CASE WHEN hd.giabhyt > 0 THEN hd.thanhtienbhyt ELSE hd.thanhtien END) AS thanhtienbh, ";
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * (CASE WHEN hd.giabhyt > 0 THEN hd.thanhtien - hd.thanhtienbhyt ELSE 0 END) AS chenhlech, ";
            strSQLCommand += "            COALESCE(hd.macon,'') AS maba_bh2, 0 AS chiphinb, ";
            // The vat column exists only when VPNhaThuoc is set, so the shape of the table depends
            // on that flag. Prefixing '0' makes an empty visa read as 0, and the '999' format
            // accepts up to three digits.
            if (this.cphibenhnhan.VPNhaThuoc)
            {
                strSQLCommand += "       to_number('0'||COALESCE(hd.visa,''), '999') AS vat, ";
            }

            strSQLCommand += "           COALESCE(hh.stent,0) AS stent, ";
            strSQLCommand += "           COALESCE(hh.t_trantt,0) AS t_trantt, ";
            strSQLCommand += "           COALESCE(hd.giabhyt,0) AS giabhyt, ";
            strSQLCommand += "          CASE WHEN COALESCE(hh.stent,0)=2 THEN " + strOrderBy + " ELSE 0 END AS nogroupStent2, ";
            // khoaduoc is 2 when khole is in the HisObj.SQLInKhoLeIsNhathuoc list, and 1
            // otherwise.
            strSQLCommand += "          CAST((CASE WHEN hd.khole IN (" + HisObj.SQLInKhoLeIsNhathuoc + ") THEN 2 ELSE 1 END) AS DECIMAL) AS khoaduoc, ";
            strSQLCommand += "          COALESCE(hd.sdnguonkhac,0) AS psnguonkhac, ";
            strSQLCommand += "          COALESCE(hd.pay_payid,'') AS pay_payid, ";
            // cphi_mienct is an SQL expression built by createSQLCphi_mienct. Rows with toacon 0
            // use the MienChiTra and Ngaymienct settings, and all other rows use the _bh2
            // settings.
            strSQLCommand += "          CASE WHEN COALESCE(hd.toacon,0) = 0 ";
            strSQLCommand += "                THEN (" + createSQLCphi_mienct("pshdxn", cphibenhnhan.MienChiTra, cphibenhnhan.Ngaymienct, cphibenhnhan.ngaymienct_ketthuc) + ") ";
            strSQLCommand += "                ELSE (" + createSQLCphi_mienct("pshdxn", cphibenhnhan.MienChiTra_BH2, cphibenhnhan.ngaymienct_bh2, cphibenhnhan.ngaymienct_ketthuc_bh2) + ") ";
            strSQLCommand += "          END AS cphi_mienct, ";
            strSQLCommand += "          CASE WHEN COALESCE(hd.sdnguonkhac,0)=1 THEN COALESCE(hh.viemganc,0) ELSE 0::numeric END AS viemganc, ";
            strSQLCommand += "          COALESCE(hh.covid19,0) AS dm_covid19, ";
            // sohdx and sohd are needed only by groupByThuoc, which removes both columns before
            // grouping.
            strSQLCommand += "          COALESCE(hd.sohdx,'') AS sohdx, hd.sohd, ";
            strSQLCommand += "          COALESCE(hh.tienich,0) AS tienich, ";
            // This constant last column closes the select list, so every line above it, including
            // the optional vat line, can end with a comma.
            strSQLCommand += "           '' AS chuan_sql ";

            strSQLCommand += " FROM          current.pshdxn as hd ";
            strSQLCommand += " LEFT JOIN     current.dmdoituong as dt ON hd.madt = dt.madt  ";
            strSQLCommand += " LEFT JOIN     current.dmthuoc as hh ON hd.mahh = hh.mahh ";
            strSQLCommand += " WHERE     hd.makh = :makh ";
            strSQLCommand += "   AND     hd.mabn = :mabn ";
            strSQLCommand += "   AND     hd.noitru = :noitru ";
            strSQLCommand += "   AND     dt.bhyt IN (0,1,2,4) ";
            // When bChiTiet is true, the date fragment and PshdxnTheoThang are left out, so rows
            // from every date for this visit are loaded.
            if (!cphibenhnhan.bChiTiet)
            {
                strSQLCommand += "   AND     " + filterCon.Pshdxn_loadthuoc_ngayhd;
                strSQLCommand += "           " + cphibenhnhan.PshdxnTheoThang;
            }
            strSQLCommand += "           " + filterCon.Pshdxn_loadthuoc_loaixn;
            strSQLCommand += "   AND     COALESCE(hd.kyhieu,'') <> 'TMO' ";
            strSQLCommand += "   AND     (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' ";
            strSQLCommand += "   AND     hd.xoa = 0 ";
            strSQLCommand += "           " + filterCon.Pshdxn_loadthuoc_khochan;

            // This extra khole condition applies only when the vpnhathuoc_khocp setting is
            // non-empty, vpnhathuoc is "1" and V_frm is 0. The LIKE test '%|KHOLE|%' matches the
            // row's khole as a whole |-delimited entry of the setting, ignoring case. Rows with
            // dt.bhyt 0 or 4 must match. Rows with 1 or 2 may match or have a khole in
            // SQLInKhoLeIsKhoaduoc. Any other dt.bhyt passes.
            if (HOSSytem.GetThamSo("vpnhathuoc_khocp").IsNotEmpty() && HOSSytem.GetThamSo("vpnhathuoc") == "1" && cphibenhnhan.V_frm.Equals(0))
            {
                string khole_ptru = HOSSytem.GetThamSo("vpnhathuoc_khocp").addBothfixString("|");
                strSQLCommand += $" AND    CASE WHEN dt.bhyt IN (0,4) THEN UPPER({khole_ptru.toPgVAR()}) LIKE (('%|'||UPPER(hd.khole)||'|%')) ";
                strSQLCommand += $"             WHEN dt.bhyt IN (1,2) THEN UPPER({khole_ptru.toPgVAR()}) LIKE (('%|'||UPPER(hd.khole)||'|%')) OR hd.khole IN ({HisObj.SQLInKhoLeIsKhoaduoc}) ";
                strSQLCommand += $"             ELSE 1 = 1 ";
                strSQLCommand += $"        END ";
            }


            NpgsqlCommand cmd = new NpgsqlCommand(strSQLCommand, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // V_frm decides both keys. With V_frm 0, makh is Makb and noitru is 0. With V_frm 1,
            // makh is Maba and noitru is 1. Any other V_frm uses Maba with noitru 0.
            cmd.Parameters.Add(new NpgsqlParameter("makh", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            // ngaylv, thangkt, namkt and soctvp do not appear in the literal SQL text. Only the
            // spliced fragments can reference them.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.SoctvpSelect;

            try
            {
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);

                #region check group by
                // groupByThuoc runs before the tcon filter, so rows are merged on the full key
                // before any rows are dropped.
                if (dt.IsRowCountGreater0())
                    dt = groupByThuoc(dt);
                #endregion

                #region Tách riêng dữ liệu thuốc bhyt và thu tiền
                if (dt != null && dt.Rows.Count > 0)
                {
                    //BHYT
                    dt.DefaultView.RowFilter = " tcon IN (0,2) OR (tcon = 1 AND dtbhyt IN (0,4)) OR (tcon = 1 AND dtbhyt IN (1,2) AND bhyt = 0) ";
                    dt = dt.DefaultView.ToTable();
                }
                #endregion

                // Viemganc and covid19 filtering happen only when Sdnguonkhac is 1. After them,
                // AddSdNguonkhac receives the already-filtered table.
                dt = filterViemganc(cphibenhnhan, dt);
                dt = filterCovid19(cphibenhnhan, dt);
                dt = AddSdNguonkhac(cphibenhnhan, dt);

                //Xử lý thêm tình trạng ghim sai cphi_mienct do kế thừa dữ liệu [thuốc có cả SL trả+SL cấp/ ghim dòng trả chuốt cphi_mienct từ dòng cấp]
                var dtTra = dt.AsEnumerable().Where(r => r["soluong"].toDecimalForce0() < 0);
                dtTra.ForEachIfNotNull(r =>
                {
                    var dtCap = dt.AsEnumerable().Where(rCheck => rCheck["mahh"].toVString() == r["mahh"].toVString()
                    && rCheck["dtbhyt"].toVString() == r["dtbhyt"].toVString() && rCheck["mahh"].toVString() == r["mahh"].toVString()
                    && rCheck["giaban"].toVString() == r["giaban"].toVString() && rCheck["soluong"].toDecimalForce0() > 0);

                    if (dtCap.IsNotNullAndAny())
                    {
                        var dtCapCt = dtCap.Where(rCheck => rCheck["cphi_mienct"].toVString() == r["cphi_mienct"].toVString());
                        if (dtCapCt.IsNullOrNotAny())
                        {
                            r["cphi_mienct"] = dtCap.FirstOrNew()["cphi_mienct"];
                            dt.AcceptChanges();
                        }
                    }
                });

                return dt;
            }
            catch (Exception f)
            {
                // The entity is logged with the exception, and the method's caller sees whatever
                // LogException returns.
                throw CommonMethod.LogException(f, new StackFrame().GetMethod(), new object[] { entity });
            }
        }

        /// <summary>
        /// Hàm nhóm mã thuốc trả chuốt trong 1 hóa đơn (hóa đơn trả từng phần, nhóm lại trả toàn bộ)
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private DataTable groupByThuoc(DataTable dt)
        {
            // Without a sohdx column, the table is returned unchanged, and sohd is kept as well.
            // Both queries here always select sohdx.
            if (dt.IsNotNull() && dt.IsRowCountGreater0() && dt.Columns.Contains("sohdx"))
            {
                List<string> sumColumns = new List<string> { "soluong", "thanhtien", "thanhtienbh", "chenhlech" };
                // Every column that is not summed is treated as part of the grouping key.
                List<string> keyColumns = dt.Columns.Cast<DataColumn>().Select(col => col.ColumnName).Where(col => !sumColumns.Contains(col)).ToList();
                List<DataRow> droows = dt.AsEnumerable().Where(row => row["sohdx"].toVString().IsNotEmpty()).ToList();
                if (droows.IsNotNullAndAny())
                {
                    for (int i = 0; i < droows.Count; i++)
                    {
                        string sohdx_oldTra = droows[i]["sohdx"].toVString();
                        string mahh_oldTra = droows[i]["mahh"].toVString();

                        // Finds the row whose sohd equals this row's sohdx for the same mahh.
                        // Every row carrying that sohdx and mahh then gets all key columns copied
                        // from the first such row. Example: row sohd "A" with +10 and row sohdx
                        // "A" with -4 end up with identical keys and merge into 6. When no row
                        // matches, nothing is copied.
                        var rowHDXuat = dt.Select($"[sohd]='{sohdx_oldTra}' AND [mahh]='{mahh_oldTra}'");
                        if (rowHDXuat.IsNotNull() && rowHDXuat.Length > 0)
                        {
                            var rowOld = rowHDXuat[0];
                            var drNewTra = dt.Select($"[sohdx]='{sohdx_oldTra}' AND [mahh]='{mahh_oldTra}'");
                            drNewTra.ForEachIfNotNull(rEdit =>
                            {
                                keyColumns.ForEachIfNotNull(key =>
                                {
                                    rEdit[key] = rowOld[key];
                                });
                            });
                            dt.AcceptChanges();
                        }
                    }
                }
                // sohdx and sohd are dropped so they cannot split groups. keyColumns is rebuilt
                // because it still names the removed columns.
                dt.Columns.Remove("sohdx");
                dt.Columns.Remove("sohd");
                keyColumns = dt.Columns.Cast<DataColumn>().Select(col => col.ColumnName).Where(col => !sumColumns.Contains(col)).ToList();
                dt = groupByDatatable(dt, keyColumns, sumColumns);
            }

            return dt;
        }

        private DataTable groupByDatatable(DataTable table, List<string> keyColumns, List<string> sumColumns)
        {
            var rows = table.AsEnumerable().Select(row => new
            {
                Columns = keyColumns.ToDictionary(col => col, col => row[col]),
                Sums = sumColumns.ToDictionary(col => col, col => Convert.ToDouble(row[col]))

            }).ToList();

            // DBNull and an empty value both become empty text here, so they fall into the same
            // group.
            var groupedData = rows.GroupBy(row => string.Join(",", row.Columns.Select(kvp => kvp.Value))) //Group by
                .Select(group => new
                {
                    Columns = group.First().Columns,
                    Sums = sumColumns.ToDictionary(col => col, col => group.Sum(x => x.Sums[col]))
                }).ToList();


            var dateTable = new DataTable();

            //Add column
            foreach (var column in keyColumns)
            {
                dateTable.Columns.Add(column, table.Columns[column].DataType);
            }
            foreach (var column in sumColumns)
            {
                dateTable.Columns.Add(column, typeof(decimal));
            }

            //Add data
            foreach (var group in groupedData)
            {
                var newRow = dateTable.NewRow();
                foreach (var column in keyColumns)
                {
                    newRow[column] = group.Columns[column];
                }
                foreach (var sum in group.Sums)
                {
                    newRow[sum.Key] = sum.Value;
                }
                dateTable.Rows.Add(newRow);
            }

            return dateTable;
        }

        /// <summary>
        /// Active only when Sdnguonkhac is 1. It drops rows with viemganc 1 unless dtbhyt is 0 or 4
        /// or bhyt is 0. The SQL sets viemganc to 0 for rows whose sdnguonkhac is not 1, so those
        /// rows always stay. The result is a new table.
        /// </summary>
        private DataTable filterViemganc(Entities.CPhiBenhNhan cPhiBenhNhan, DataTable dt)
        {
            if (cPhiBenhNhan.Sdnguonkhac == 1 && dt != null && dt.Rows.Count > 0)
            {
                dt.DefaultView.RowFilter = " viemganc <> 1 OR (viemganc = 1 AND (dtbhyt IN (0,4) OR bhyt =0) ) ";
                dt = dt.DefaultView.ToTable();
                return dt;
            }
            else return dt;
        }

        /// <summary>
        /// Active only when Sdnguonkhac is 1 and both columns exist. It deletes rows where dtbhyt
        /// is 1 or 2, bhyt is 1, psnguonkhac is 1 and dm_covid19 is 1. AcceptChanges removes the
        /// deleted rows from the same table instance that is returned.
        /// </summary>
        private DataTable filterCovid19(Entities.CPhiBenhNhan cPhiBenhNhan, DataTable dt)
        {
            if (cPhiBenhNhan.Sdnguonkhac == 1 && dt != null && dt.Rows.Count > 0 && dt.Columns.Contains("dm_covid19") && dt.Columns.Contains("psnguonkhac"))
            {
                var rsCovid19 = dt.Select($" dtbhyt IN (1,2) AND bhyt = 1 AND psnguonkhac = 1 AND dm_covid19 = 1 ");
                if (rsCovid19 != null && rsCovid19.Length > 0)
                {
                    foreach (DataRow row in rsCovid19)
                    {
                        row.Delete();
                    }
                }
                dt.AcceptChanges();
                return dt;
            }
            else return dt;
        }

        /// <summary>
        /// A variant of GetThuoc with these differences: the ngayhd filter always applies, khoaduoc
        /// is fixed at 2 and cphi_mienct at 0, and giabh, stent, t_trantt, giabhyt and
        /// nogroupStent2 are not selected. Stores are limited through dmkhocp, the tcon filter
        /// drops tcon 2, and there is no cphi_mienct realignment. Errors are logged and rethrown
        /// the same way.
        /// </summary>
        public DataTable GetThuocNT(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            this.SetFilterThuoc(cphibenhnhan);
            string strWhere_Khocp_Khoaduoc = " khocp2.khoaduoc IN (2) ";

            string strSQLCommand = "";
            strSQLCommand += " SELECT    dt.bhyt as dtbhyt, hd.mahh, hh.tenhh, hh.dvt, hd.giavat, hd.giaban, COALESCE(hd.soctvp,'') AS soctvp, COALESCE(hd.soctvphd,'') AS soctvphd, ";
            strSQLCommand += "           cast(1 as boolean) as chon, ";
            strSQLCommand += "           CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END)";
            strSQLCommand += "                WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            strSQLCommand += "                WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            strSQLCommand += "                END as bhyt , ";
            strSQLCommand += "           COALESCE(hd.toacon,0) as tcon, ";
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * hd.soluong AS soluong, ";
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * hd.thanhtien AS thanhtien, ";
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * (CASE WHEN hd.giabhyt > 0 THEN hd.thanhtienbhyt ELSE hd.thanhtien END) AS thanhtienbh, ";
            strSQLCommand += "           (CASE WHEN hd.loaixn IN ('xbb','xbl') THEN 1 ELSE -1 END) * (CASE WHEN hd.giabhyt > 0 THEN hd.thanhtien - hd.thanhtienbhyt ELSE 0 END) AS chenhlech, ";
            strSQLCommand += "           COALESCE(hd.macon,'') AS maba_bh2, 0 AS chiphinb, ";
            if (this.cphibenhnhan.VPNhaThuoc)
            {
                // For one configured mabvbh value, vat comes from hh.vatnhap. Otherwise it is
                // parsed from visa, as in GetThuoc.
                if (HOSSytem.mabvbh.forceEqual("92127"))
                    strSQLCommand += "     COALESCE(hh.vatnhap,0) AS vat, ";
                else
                    strSQLCommand += "     to_number('0'||COALESCE(hd.visa,''), '999') AS vat, ";
            }

            strSQLCommand += "            CAST(2 AS DECIMAL) AS khoaduoc, ";
            strSQLCommand += "            COALESCE(hd.sdnguonkhac,0) AS psnguonkhac, ";
            strSQLCommand += "            COALESCE(hd.pay_payid,'') AS pay_payid, ";
            strSQLCommand += "            0::numeric AS cphi_mienct, ";
            strSQLCommand += "            CASE WHEN COALESCE(hd.sdnguonkhac,0)=1 THEN COALESCE(hh.viemganc,0) ELSE 0::numeric END AS viemganc, ";
            strSQLCommand += "            COALESCE(hh.covid19,0) AS dm_covid19, ";
            strSQLCommand += "          COALESCE(hd.sohdx,'') AS sohdx, hd.sohd, ";
            strSQLCommand += "          COALESCE(hh.tienich,0) AS tienich, ";
            strSQLCommand += "             '' AS chuan_sql ";

            strSQLCommand += " FROM          current.pshdxn as hd ";
            // A null madt joins as '06'. Without this, the left join would leave dt.bhyt null, and
            // the IN filter would drop the row.
            strSQLCommand += " LEFT JOIN     current.dmdoituong as dt ON COALESCE(hd.madt,'06') = dt.madt  ";
            strSQLCommand += " LEFT JOIN     current.dmthuoc as hh ON hd.mahh = hh.mahh ";
            strSQLCommand += " WHERE     hd.makh = :makh ";
            strSQLCommand += "   AND     hd.mabn = :mabn ";
            strSQLCommand += "   AND     hd.noitru = :noitru ";
            strSQLCommand += "   AND     dt.bhyt IN (0,1,2,4) ";
            strSQLCommand += "   AND     " + filterCon.Pshdxn_loadthuoc_ngayhd;
            strSQLCommand += "           " + filterCon.Pshdxn_loadthuoc_loaixn;
            strSQLCommand += "   AND     COALESCE(hd.kyhieu,'') <> 'TMO' ";
            strSQLCommand += "   AND     (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' ";
            strSQLCommand += "   AND     hd.xoa = 0 ";
            // khochan must be one of the khocpc values in dmkhocp rows with loai 1 and khoaduoc 2.
            strSQLCommand += "   AND     hd.khochan IN (SELECT khocp2.khocpc FROM current.dmkhocp khocp2 ";
            strSQLCommand += "                          WHERE khocp2.loai = 1 and " + strWhere_Khocp_Khoaduoc + ") ";


            NpgsqlCommand cmd = new NpgsqlCommand(strSQLCommand, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makh", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.SoctvpSelect;


            try
            {
                DataTable dt = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);

                #region check group by
                if (dt.IsRowCountGreater0())
                    dt = groupByThuoc(dt);
                #endregion


                #region Tách riêng dữ liệu thuốc bhyt và thu tiền
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Unlike GetThuoc, tcon 2 rows are not kept here.
                    dt.DefaultView.RowFilter = " tcon = 0 OR (tcon = 1 AND dtbhyt IN (0,4)) OR (tcon = 1 AND dtbhyt IN (1,2) AND bhyt = 0) ";
                    dt = dt.DefaultView.ToTable();
                }
                #endregion
                dt = filterViemganc(cphibenhnhan, dt);
                dt = filterCovid19(cphibenhnhan, dt);
                return AddSdNguonkhac(cphibenhnhan, dt);
            }
            catch (Exception f)
            {
                throw CommonMethod.LogException(f, new StackFrame().GetMethod(), new object[] { entity });
            }
        }
    }
}
