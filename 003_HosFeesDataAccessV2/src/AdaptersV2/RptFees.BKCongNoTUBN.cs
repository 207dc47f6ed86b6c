/*
 * Builds a DataSet for a debt report restricted to cases whose congno row has tamung greater than
 * zero, as one header table and one table of receipt and payment documents. CongNoBN.vForm picks
 * one of three query shapes. The matching header and detail queries are built and run in turn.
 * Their time filters come from either the rptCondition month and period settings or the
 * login-based CreateSQLTimeBC fragment. Both tables are filled through the shared da and cmd
 * members into ds. The tables are then linked on their soid columns so each header row can reach
 * its documents.
 */
using System;
using System.Collections;
using OTH;
using OTH.Entity;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using OTH.Common;
using LibraryApp;
namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Reads everything from rptFees.rptCondition and rptFees.CongNoBN. All three header
        /// queries and all three detail queries are always built, but only the pair matching vForm
        /// is executed. The header fill must run before the detail fill, because the relation at
        /// the end needs both tables present in ds.
        /// </summary>
        public DataSet BKCongNoTUBN(IEntity entity)
        {
            // The cast throws InvalidCastException unless entity is a
            // HosFees.DataAccessV2.RptFees. rptFees, ds and da are not locals, so each call
            // replaces whatever a previous call left in them.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // In-patient header query: one row per congno record joined to its bnnoitru row, with
            // soid taken from cn.maba.
            string sql100 = "";
            sql100 += " SELECT  (bn.holot || ' ' || bn.ten) AS hoten, cn.maba AS soid, cn.mabn, bn.diachi, ";
            // NULLIF turns each zero amount into NULL, so zero amounts come back as NULL values
            // rather than 0.
            sql100 += "         NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS bntra, ";
            sql100 += "         NULLIF(cn.thu,0) As thucthu, NULLIF(cn.chi,0) AS hoanung, NULLIF(cn.miengiam,0) AS miengiam , ";
            // nock is the positive excess of (nodk + psno) over (tamung + thu + miengiam - chi).
            // For example, nodk 100, psno 500, tamung 300, thu 100, miengiam 50 and chi 20 give
            // 600 against 430, so nock is 170 and condu computes 0, which becomes NULL.
            sql100 += "	        NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock, ";
            // condu is the mirror case, using <= so that equal sides land here. The difference is
            // then 0, which NULLIF turns to NULL. So when both sides balance, nock and condu are
            // both NULL.
            sql100 += "         NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu, ";
            sql100 += "         dvi.madv, initcap(dvi.tendv) as tendv, nt.ravien, ";
            sql100 += "         nt.ngayvv, nt.ngayrv, ";
            // Appends 'Th' when dvttuoi is 2, 'Ng' when it is 3, and nothing otherwise. With
            // PostgreSQL ||, a NULL dk.tuoi makes the whole value NULL, which happens whenever the
            // LEFT JOIN finds no psdangky row.
            sql100 += "         dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
            // Turns the discharge date into an eight-digit integer of the form yyyymmdd, so
            // numeric order follows calendar order. A NULL ngayrv yields 0.
            sql100 += "         case when nt.ngayrv is not null then to_char(nt.ngayrv,'yyyymmdd')::int else 0 end as soravien ";
            sql100 += "  FROM current.congno cn ";
            // INNER JOINs drop any congno row that lacks a matching bnnoitru, dmbenhnhan or
            // dmdonvi row. The psdangky join is LEFT, so it keeps such rows.
            sql100 += "  INNER JOIN current.bnnoitru nt ON cn.maba = nt.maba AND cn.mabn = nt.mabn ";
            sql100 += "  LEFT JOIN current.psdangky dk ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
            sql100 += "  INNER JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn ";
            sql100 += "  INNER JOIN current.dmdonvi dvi ON dvi.madv = nt.madv ";
            // These two conditions are fixed for every branch of this query; the clauses appended
            // below are ANDed onto them.
            sql100 += " WHERE cn.tamung > 0 ";
            sql100 += "   AND nt.namvien = 1 ";
            // When IsFasle() is true, the filter is built from rptCondition's own month or period
            // fields. Otherwise it comes from the login's report time through CreateSQLTimeBC.
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {

                // Monthly report: the filter binds the :thangkt and :namkt parameters that are
                // added to the command further down.
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    // TatCa keeps every row with ravien = 0, plus rows with ravien non-zero whose
                    // thangrv/namrv equal the report month. DieuTri keeps only ravien = 0 rows,
                    // with no time condition. Any other value inserts the FilterRaVien text
                    // together with the month condition.
                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sql100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sql100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sql100 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
                }
                else
                {
                    // Non-monthly report: one parenthesised clause per htThangKT entry, joined by
                    // OR and wrapped in a single AND ( ... ). For two entries the result reads AND
                    // ( (f AND thangrv = 'a' AND namrv = 'b') OR (f AND thangrv = 'c' AND namrv =
                    // 'd') ). Since the clauses are ORed, the Hashtable's iteration order does not
                    // change the result.
                    int i = 0;
                    sql100 += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        // i counts the entries already written, so only the final entry leaves out
                        // the trailing OR.
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            // The month is the part of the key before the first underscore, and
                            // the year is the entry's value. Both are placed as quoted literals
                            // rather than as parameters.
                            sql100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') ";
                        }
                        else
                        {
                            sql100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') OR ";
                        }
                        i++;
                    }
                    sql100 += "   )";
                }
            }
            else
            {
                // For these four login report types the vRaVien choice applies as in the monthly
                // case. The thangrv/namrv match comes from CreateSQLTimeBC, with an empty first
                // argument.
                if (rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.NgayThuong ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan_MayKhung ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian)
                {

                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sql100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sql100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sql100 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))";
                }
                else
                {
                    // Any other login report type applies FilterRaVienQuiNam together with the
                    // CreateSQLTimeBC fragment, regardless of vRaVien.
                    sql100 += " AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ") )";
                }
            }
            // Header rows come out ordered by bn.ten.
            sql100 += "   ORDER BY bn.ten ";
            // Out-patient header query: rows start from congno and soid is cn.makb. It keeps the
            // same column names and order as the other variants, so rptcongno has one shape
            // whichever variant runs.
            string sqlNgoaiTru100 = "";
            sqlNgoaiTru100 += " SELECT  (bn.holot || ' ' || bn.ten) AS hoten, cn.makb AS soid, cn.mabn, bn.diachi, ";
            sqlNgoaiTru100 += "         NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS bntra, ";
            sqlNgoaiTru100 += "         NULLIF(cn.thu,0) As thucthu, NULLIF(cn.chi,0) AS hoanung, NULLIF(cn.miengiam,0) AS miengiam , ";
            sqlNgoaiTru100 += "	        NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock, ";
            sqlNgoaiTru100 += "         NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu, ";
            // No bnnoitru row is joined here, so ravien is the constant 0.
            sqlNgoaiTru100 += "         dvi.madv, initcap(dvi.tendv) as tendv, 0 AS ravien, ";
            // The registration date fills both ngayvv and ngayrv, and also drives soravien below.
            sqlNgoaiTru100 += "         dk.ngaydk AS ngayvv, dk.ngaydk AS ngayrv, ";
            sqlNgoaiTru100 += "         dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
            sqlNgoaiTru100 += "         case when dk.ngaydk is not null then to_char(dk.ngaydk,'yyyymmdd')::int else 0 end as soravien ";
            sqlNgoaiTru100 += "  FROM current.congno cn ";
            // All joins are LEFT, so a congno row is not dropped at the join stage when
            // registration, patient or unit data is absent. The WHERE clauses that test dk columns
            // still apply afterwards.
            sqlNgoaiTru100 += "  LEFT JOIN current.psdangky dk ON dk.mabn = cn.mabn AND dk.makb = cn.makb ";
            sqlNgoaiTru100 += "  LEFT JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn ";
            sqlNgoaiTru100 += "  LEFT JOIN current.dmdonvi dvi ON dvi.madv = dk.madv ";
            sqlNgoaiTru100 += " WHERE cn.tamung > 0 ";
            // Unlike the in-patient query, rows are filtered on cn.xoa = 0 here.
            sqlNgoaiTru100 += "   AND cn.xoa = 0 ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {

                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    // The monthly out-patient filter uses the registration date range (:ngaybd to
                    // :ngaykt, inclusive after the ::date cast) plus dk.thangkt/dk.namkt. It does
                    // not use discharge fields.
                    sqlNgoaiTru100 += "     AND     dk.ngaydk::date >= :ngaybd ";
                    sqlNgoaiTru100 += "     AND     dk.ngaydk::date <= :ngaykt ";
                    sqlNgoaiTru100 += "     AND     dk.thangkt = :thangkt ";
                    sqlNgoaiTru100 += "     AND     dk.namkt = :namkt ";
                }
                else
                {
                    // Same OR-joined construction as the in-patient loop, but with no
                    // FilterRaVienQuiNam fragment and testing dk.thangkt/dk.namkt.
                    int i = 0;
                    sqlNgoaiTru100 += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlNgoaiTru100 += " (dk.thangkt = '" + item.Key.ToString().Split('_')[0] + "' AND dk.namkt = '" + item.Value + "') ";
                        }
                        else
                        {
                            sqlNgoaiTru100 += " (dk.thangkt = '" + item.Key.ToString().Split('_')[0] + "' AND dk.namkt = '" + item.Value + "') OR ";
                        }
                        i++;
                    }
                    sqlNgoaiTru100 += "   )";
                }
            }
            else
            {
                if (rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.NgayThuong ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan_MayKhung ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian)
                {

                    // For day, week and range login types, dk.ngaydk is passed as the first
                    // argument to CreateSQLTimeBC, whereas the other types pass an empty string.
                    sqlNgoaiTru100 += " AND (" + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt") + ")";
                }
                else
                {
                    sqlNgoaiTru100 += " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "dk.thangkt", "dk.namkt") + ")";
                }
            }
            sqlNgoaiTru100 += "   ORDER BY bn.ten ";
            // Third header variant: the in-patient column layout with soid from cn.maba,
            // restricted by nt.namvien = 0 and a bant that is 0 or NULL.
            string sqlBANgoaiTru100 = "";
            sqlBANgoaiTru100 += " SELECT  (bn.holot || ' ' || bn.ten) AS hoten, cn.maba AS soid, cn.mabn, bn.diachi, ";
            sqlBANgoaiTru100 += "         NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS bntra, ";
            sqlBANgoaiTru100 += "         NULLIF(cn.thu,0) As thucthu, NULLIF(cn.chi,0) AS hoanung, NULLIF(cn.miengiam,0) AS miengiam , ";
            sqlBANgoaiTru100 += "	        NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock, ";
            sqlBANgoaiTru100 += "         NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu, ";
            sqlBANgoaiTru100 += "         dvi.madv, initcap(dvi.tendv) as tendv, nt.ravien, ";
            sqlBANgoaiTru100 += "         nt.ngayvv, nt.ngayrv, ";
            sqlBANgoaiTru100 += "         dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
            sqlBANgoaiTru100 += "         case when nt.ngayrv is not null then to_char(nt.ngayrv,'yyyymmdd')::int else 0 end as soravien ";
            sqlBANgoaiTru100 += "  FROM current.congno cn ";
            sqlBANgoaiTru100 += "  INNER JOIN current.bnnoitru nt ON cn.maba = nt.maba AND cn.mabn = nt.mabn ";
            // Here psdangky is INNER JOINed, so a case without a registration row is left out,
            // unlike the LEFT JOIN in the first variant.
            sqlBANgoaiTru100 += "  INNER JOIN current.psdangky dk ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
            sqlBANgoaiTru100 += "  INNER JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn ";
            sqlBANgoaiTru100 += "  INNER JOIN current.dmdonvi dvi ON dvi.madv = nt.madv ";
            sqlBANgoaiTru100 += " WHERE cn.tamung > 0 ";
            sqlBANgoaiTru100 += "   AND nt.namvien = 0 ";
            // COALESCE makes a NULL bant count as 0, so those rows pass this test.
            sqlBANgoaiTru100 += "   AND COALESCE(nt.bant,0) = 0 ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {

                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sqlBANgoaiTru100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sqlBANgoaiTru100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sqlBANgoaiTru100 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
                }
                else
                {
                    int i = 0;
                    sqlBANgoaiTru100 += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlBANgoaiTru100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') ";
                        }
                        else
                        {
                            sqlBANgoaiTru100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') OR ";
                        }
                        i++;
                    }
                    sqlBANgoaiTru100 += "   )";
                }
            }
            else
            {
                if (rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.NgayThuong ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan_MayKhung ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian)
                {

                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sqlBANgoaiTru100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sqlBANgoaiTru100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sqlBANgoaiTru100 += "     AND    ( " + rptFees.CongNoBN.FilterRaVien + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))";
                }
                else
                {
                    sqlBANgoaiTru100 += " AND ( " + rptFees.CongNoBN.FilterRaVienQuiNam + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))";
                }
            }
            sqlBANgoaiTru100 += "   ORDER BY bn.ten ";

            // Only the query text matching vForm is sent. Each text first passes through
            // ClsCurrentTable.FDW_SQL with ThangKT_FDW before becoming the command on conn.
            if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.NoiTru)
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql100, rptFees.rptCondition.ThangKT_FDW), conn);
            else if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.NgoaiTru)
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlNgoaiTru100, rptFees.rptCondition.ThangKT_FDW), conn);
            else if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.BANgoaiTru)
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlBANgoaiTru100, rptFees.rptCondition.ThangKT_FDW), conn);

            // All four parameters are added to whichever command was built, although a given query
            // text references at most some of them.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            // The adapter fills a new rptcongno table in ds using cmd as its select command.
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "rptcongno");
            }
            catch (NpgsqlException ex)
            {
                // A database error leaves the method here. The detail query and the relation are
                // then never reached.
                throw ex;
            }
            // A fresh adapter is created for the detail query, so it starts with no state left
            // from the header fill.
            da = new NpgsqlDataAdapter();
            // In-patient detail query: one row per thuchi document. soid is tc.makb, which the
            // join equates with nt.maba and cn.maba, the same value the header exposes as soid.
            string sqlChiTiet100 = "";
            sqlChiTiet100 += "  SELECT tc.mabn, tc.makb as soid, tc.soct, ";
            // Maps tc.loai to a display label: 'tu' gets one label, 'pc' and 'pct' share a second,
            // and every other value, including NULL, gets the third.
            sqlChiTiet100 += " case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
            sqlChiTiet100 += "      when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai , ";
            sqlChiTiet100 += " tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
            // The staff name comes through a LEFT JOIN on taikhoan, so documents without a
            // matching dmnhanvien row still appear, with nhanvien NULL.
            sqlChiTiet100 += "  tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien ";
            sqlChiTiet100 += "  FROM current.thuchi tc ";
            sqlChiTiet100 += "  INNER JOIN current.bnnoitru nt ON nt.maba = tc.makb AND nt.mabn = tc.mabn ";
            sqlChiTiet100 += "  INNER JOIN current.congno cn ON cn.mabn = nt.mabn AND cn.maba = nt.maba ";
            sqlChiTiet100 += "  LEFT JOIN current.dmnhanvien nv ON nv.taikhoan = tc.taikhoan ";
            // The tamung, namvien and time conditions repeat the header query's, so the detail
            // rows belong to the same set of cases as the header rows. xoa = 0 additionally
            // filters the documents themselves.
            sqlChiTiet100 += " WHERE cn.tamung > 0  ";
            sqlChiTiet100 += " AND nt.namvien = 1 ";
            sqlChiTiet100 += "   AND tc.xoa = 0 ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {

                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sqlChiTiet100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sqlChiTiet100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sqlChiTiet100 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
                }
                else
                {
                    int i = 0;
                    sqlChiTiet100 += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlChiTiet100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') ";
                        }
                        else
                        {
                            sqlChiTiet100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') OR ";
                        }
                        i++;
                    }
                    sqlChiTiet100 += "   )";
                }
            }
            else
            {
                if (rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.NgayThuong ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan_MayKhung ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian)
                {

                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sqlChiTiet100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sqlChiTiet100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sqlChiTiet100 += "     AND    ( " + rptFees.CongNoBN.FilterRaVien + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))";
                }
                else
                {
                    sqlChiTiet100 += " AND ( " + rptFees.CongNoBN.FilterRaVienQuiNam + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))";
                }
            }
            // Detail rows are ordered by tc.makb, which groups each case's documents together.
            sqlChiTiet100 += "   ORDER BY tc.makb ";
            // Out-patient detail query: documents are matched through psdangky on makb and mabn.
            // Its soid therefore lines up with the cn.makb soid of the out-patient header.
            string sqlChiTietNgoaiTru100 = "";
            sqlChiTietNgoaiTru100 += "  SELECT tc.mabn, tc.makb as soid, tc.soct, ";
            sqlChiTietNgoaiTru100 += " case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
            sqlChiTietNgoaiTru100 += "      when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai , ";
            sqlChiTietNgoaiTru100 += " tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
            sqlChiTietNgoaiTru100 += "  tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien ";
            sqlChiTietNgoaiTru100 += "  FROM current.thuchi tc ";
            sqlChiTietNgoaiTru100 += "  INNER JOIN current.psdangky dk ON dk.makb = tc.makb AND dk.mabn = tc.mabn ";
            sqlChiTietNgoaiTru100 += "  INNER JOIN current.congno cn ON cn.mabn = dk.mabn AND cn.makb = dk.makb ";
            sqlChiTietNgoaiTru100 += "  LEFT JOIN current.dmnhanvien nv ON nv.taikhoan = tc.taikhoan ";
            sqlChiTietNgoaiTru100 += " WHERE cn.tamung > 0  ";
            // Both the congno row and the document must have xoa = 0, mirroring the header's
            // cn.xoa filter and adding one for thuchi.
            sqlChiTietNgoaiTru100 += "   AND cn.xoa = 0  ";
            sqlChiTietNgoaiTru100 += "   AND tc.xoa = 0 ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {

                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    // Same registration-date and dk month filter as the out-patient header, so
                    // both tables cover the same registrations.
                    sqlChiTietNgoaiTru100 += "     AND     dk.ngaydk::date >= :ngaybd ";
                    sqlChiTietNgoaiTru100 += "     AND     dk.ngaydk::date <= :ngaykt ";
                    sqlChiTietNgoaiTru100 += "     AND     dk.thangkt = :thangkt ";
                    sqlChiTietNgoaiTru100 += "     AND     dk.namkt = :namkt ";
                }
                else
                {
                    int i = 0;
                    sqlChiTietNgoaiTru100 += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlChiTietNgoaiTru100 += " (dk.thangkt = '" + item.Key.ToString().Split('_')[0] + "' AND dk.namkt = '" + item.Value + "') ";
                        }
                        else
                        {
                            sqlChiTietNgoaiTru100 += " (dk.thangkt = '" + item.Key.ToString().Split('_')[0] + "' AND dk.namkt = '" + item.Value + "') OR ";
                        }
                        i++;
                    }
                    sqlChiTietNgoaiTru100 += "   )";
                }
            }
            else
            {
                if (rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.NgayThuong ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan_MayKhung ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian)
                {

                    sqlChiTietNgoaiTru100 += " AND (" + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt") + ")";
                }
                else
                {
                    sqlChiTietNgoaiTru100 += " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "dk.thangkt", "dk.namkt") + ")";
                }
            }
            sqlChiTietNgoaiTru100 += "   ORDER BY tc.makb ";
            // Detail query paired with the third header variant: bnnoitru rows with namvien = 0
            // and bant 0 or NULL, joined on maba = makb.
            string sqlChiTietBANgoaiTru100 = "";
            sqlChiTietBANgoaiTru100 += "  SELECT tc.mabn, tc.makb as soid, tc.soct, ";
            sqlChiTietBANgoaiTru100 += " case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
            sqlChiTietBANgoaiTru100 += "      when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai , ";
            sqlChiTietBANgoaiTru100 += " tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
            sqlChiTietBANgoaiTru100 += "  tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien ";
            sqlChiTietBANgoaiTru100 += "  FROM current.thuchi tc ";
            sqlChiTietBANgoaiTru100 += "  INNER JOIN current.bnnoitru nt ON nt.maba = tc.makb AND nt.mabn = tc.mabn ";
            sqlChiTietBANgoaiTru100 += "  INNER JOIN current.congno cn ON cn.mabn = nt.mabn AND cn.maba = nt.maba ";
            sqlChiTietBANgoaiTru100 += "  LEFT JOIN current.dmnhanvien nv ON nv.taikhoan = tc.taikhoan ";
            sqlChiTietBANgoaiTru100 += " WHERE cn.tamung > 0  ";
            sqlChiTietBANgoaiTru100 += " AND nt.namvien = 0 ";
            sqlChiTietBANgoaiTru100 += "   AND tc.xoa = 0 ";
            // Keeps bnnoitru rows whose bant is 0 or NULL, matching the paired header query.
            sqlChiTietBANgoaiTru100 += "   AND COALESCE(nt.bant,0) = 0 ";
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {

                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sqlChiTietBANgoaiTru100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sqlChiTietBANgoaiTru100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sqlChiTietBANgoaiTru100 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
                }
                else
                {
                    int i = 0;
                    sqlChiTietBANgoaiTru100 += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        if (i == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sqlChiTietBANgoaiTru100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') ";
                        }
                        else
                        {
                            sqlChiTietBANgoaiTru100 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = '" + item.Key.ToString().Split('_')[0] + "' AND nt.namrv = '" + item.Value + "') OR ";
                        }
                        i++;
                    }
                    sqlChiTietBANgoaiTru100 += "   )";
                }
            }
            else
            {
                if (rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.NgayThuong ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.Tuan_MayKhung ||
                    rptFees.rptCondition.LoginBC.timeBC.loaibc == OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian)
                {

                    if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
                    {
                        sqlChiTietBANgoaiTru100 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))) ";
                    }
                    else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
                    {
                        sqlChiTietBANgoaiTru100 += "     AND    (nt.ravien = 0 ) ";
                    }
                    else
                        sqlChiTietBANgoaiTru100 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + "))";
                }
                else
                {
                    sqlChiTietBANgoaiTru100 += " AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
                }
            }
            sqlChiTietBANgoaiTru100 += "   ORDER BY tc.makb ";

            // Uses the same vForm test as the header selection, so both tables always come from
            // the same variant and their soid values are comparable.
            if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.NoiTru)
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlChiTiet100, rptFees.rptCondition.ThangKT_FDW), conn);
            else if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.NgoaiTru)
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlChiTietNgoaiTru100, rptFees.rptCondition.ThangKT_FDW), conn);
            else if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.BANgoaiTru)
                cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sqlChiTietBANgoaiTru100, rptFees.rptCondition.ThangKT_FDW), conn);

            // Binds the same four parameter values as the header command, so both queries see
            // identical month, year and date bounds.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            da.SelectCommand = cmd;
            try
            {
                // Fills a second table, rptcongnochitiet, in the same DataSet that already holds
                // rptcongno.
                da.Fill(ds, "rptcongnochitiet");
            }
            catch (NpgsqlException ex)
            {
                // As with the header fill, a database error leaves the method here, before the
                // relation is added.
                throw ex;
            }

            // Links rptcongno.soid as parent to rptcongnochitiet.soid as child under the name
            // ChiTiet. Passing false creates no unique or foreign-key constraints, so repeated
            // soid values in the header or detail rows with no header match do not raise errors.
            DataRelation relation = new DataRelation("ChiTiet", ds.Tables["rptcongno"].Columns["soid"], ds.Tables["rptcongnochitiet"].Columns["soid"], false);
            ds.Relations.Add(relation);
            // The returned DataSet is also the one held in the ds member, so the next call that
            // assigns ds stops that member from referring to it.
            return ds;
        }
    }
}
