/*
 * Builds PostgreSQL report queries and runs them through Npgsql, using members shared across the
 * RptFees partial class: conn, cmd, da, ds, dt, sql and rptFees. It also supplies small lookup
 * lists and a decimal conversion helper. BKMienGiamThatThu assembles four SELECT texts, a Ngoai
 * and a Noi variant for each of the miengiam and thatthu amounts, and adds to each a period filter
 * chosen from the report condition. It then picks one text or a UNION ALL of two, binds the period
 * parameters and fills a DataSet table named "thatthu". Each lookup method runs one catalogue
 * query into the shared dt field and inserts a "---Tất cả---" row at the top, and because cmd, da
 * and dt are fields, every call overwrites what the previous call left there.
 */
using System;
using System.Data;
using System.Collections;
using OTH.Common;
using HosFees.DataAccess;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {

        #region Miễn Giảm, Thất Thu
        /// <summary>
        /// The vForm setting selects the miengiam pair or the thatthu pair of texts. NoiTru selects
        /// the Ngoai text, the Noi text or both joined together. vTheoNgay decides which date,
        /// month and year columns the period filter compares.
        /// </summary>
        public DataSet BKMienGiamThatThu(HosFees.DataAccess.IEntity entity)
        {
            // Storing the cast entity in the field lets the later branches read
            // rptFees.MienGiamThatThu and rptFees.rptCondition. Any other IEntity type makes this
            // cast throw InvalidCastException.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            ds = new DataSet();

            // The Ngoai miengiam text reads one row per congno record, joined to its patient, its
            // psdangky registration, the object type and the unit. Only congno rows with a
            // positive miengiam pass the WHERE below.
            string sqlMGNgoai = "";
            sqlMGNgoai += " SELECT   (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi, ";
            // A gioitinh of 0 puts the birth year in namsinhnu and a gioitinh of 1 puts it in
            // namsinhnam. Any other value, or NULL, leaves both columns NULL.
            sqlMGNgoai += "          (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu, ";
            sqlMGNgoai += "          (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam, ";
            // Each amount is COALESCEd so that one NULL cannot make the whole sum NULL; for
            // example, tamung 100, thu 20 and chi 30 give a tongthu of 100 + 20 - 30 = 90.
            sqlMGNgoai += "          (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0) - COALESCE(cn.chi,0)) as tongthu, ";
            // A stored psno other than zero is returned unchanged; only a zero or NULL psno is
            // rebuilt, so miengiam 50, tamung 100 and chi 30 give 50 + 100 - 30 = 120.
            sqlMGNgoai += "          CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.miengiam,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END AS psno, ";
            sqlMGNgoai += "          COALESCE(cn.miengiam,0) as thatthu, ";
            // Both ngayvv and ngayrv take the registration date, and soluu and kqcdoan are empty
            // text. This keeps the column list the same length and order as the Noi text, which
            // UNION ALL needs.
            sqlMGNgoai += "         cn.makb as maba, dk.ngaydk as ngayvv, dk.ngaydk as ngayrv, '' as soluu, '' as kqcdoan, dk.madt, dt.tendt, ";
            sqlMGNgoai += "         dv.tendv, cn.mabn, ";
            // The two sums split the thuchi miengiam amounts. A row with loaibldv 0 or NULL, or
            // with tachhd_ps 1, counts in thatthu_bienlai, and a row with loaibldv 1 counts in
            // thatthu_hoadon, so a row with loaibldv 1 and tachhd_ps 1 is added to both. When no
            // thuchi row matches, every tc column is NULL and both sums come out 0.
            sqlMGNgoai += "        SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 0 OR COALESCE(tc.tachhd_ps,0) = 1 THEN COALESCE(tc.miengiam,0) ELSE 0 END) AS thatthu_bienlai, ";
            sqlMGNgoai += "        SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN COALESCE(tc.miengiam,0) ELSE 0 END) AS thatthu_hoadon ";
            sqlMGNgoai += " FROM     current.congno cn ";
            sqlMGNgoai += " INNER JOIN   current.dmbenhnhan bn ON (cn.mabn = bn.mabn) ";
            sqlMGNgoai += " INNER JOIN   current.psdangky dk ON (cn.mabn = dk.mabn AND cn.makb = dk.makb) ";
            sqlMGNgoai += " INNER JOIN   current.dmdoituong dt ON (dk.madt = dt.madt) ";
            sqlMGNgoai += " INNER JOIN   current.dmdonvi dv ON (dk.madv = dv.madv) ";
            // The LEFT JOIN keeps congno rows that have no thuchi row. Only thuchi rows for the
            // same mabn and makb with loai 'ttu' and xoa 0 feed the sums.
            sqlMGNgoai += " LEFT JOIN    current.thuchi AS tc ON tc.mabn = cn.mabn AND tc.makb = cn.makb AND tc.loai = 'ttu' AND tc.xoa = 0 ";
            sqlMGNgoai += " WHERE     COALESCE(cn.miengiam,0) > 0 ";

            // TheoNgayRaVien filters on the dk registration columns, and TheoNgayLap filters on
            // the cn.ngaymg, cn.thangmg and cn.nammg columns. Any other vTheoNgay value adds no
            // period condition at all.
            if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayRaVien)
            {
                // When IsFasle() is true, the period is built here from the condition's own
                // parameters. Otherwise CreateSQLTimeBC receives the date, month and year column
                // names, and its returned text is appended after AND.
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        // For a Thang report all four conditions must hold. The date, cast to a
                        // day, must lie between :ngaybd and :ngaykt inclusive, and the month and
                        // year columns must equal the single :thangkt and :namkt values.
                        sqlMGNgoai += " AND dk.ngaydk::date >= :ngaybd ";
                        sqlMGNgoai += " AND dk.ngaydk::date <= :ngaykt ";
                        sqlMGNgoai += " AND dk.thangkt = :thangkt ";
                        sqlMGNgoai += " AND dk.namkt = :namkt ";
                    }
                    else
                    {
                        // For any other LoaiBC, each htThangKT entry adds one month and year pair,
                        // and the pairs are joined with OR inside parentheses. With two entries
                        // the text reads "(dk.thangkt = :thang0 AND dk.namkt = :nam0) OR
                        // (dk.thangkt = :thang1 AND dk.namkt = :nam1)". The binding loop further
                        // down numbers the parameters from 0 over the same table, so the numbering
                        // here must stay in step with it.
                        int iCount = 0;
                        sqlMGNgoai += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            // Only the last entry, at index Count - 1, is written without a
                            // trailing OR, so the group closes on a complete condition.
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlMGNgoai += @" (dk.thangkt = :thang" + iCount + @" AND dk.namkt = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlMGNgoai += @" (dk.thangkt = :thang" + iCount + @" AND dk.namkt = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlMGNgoai += "   )";
                    }
                }
                else
                    sqlMGNgoai += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt");
            }
            else if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayLap)
            {
                // This uses the same period logic as the TheoNgayRaVien branch, but compares
                // cn.ngaymg, cn.thangmg and cn.nammg instead of the dk registration columns.
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlMGNgoai += " AND cn.ngaymg::date >= :ngaybd ";
                        sqlMGNgoai += " AND cn.ngaymg::date <= :ngaykt ";
                        sqlMGNgoai += " AND cn.thangmg = :thangkt ";
                        sqlMGNgoai += " AND cn.nammg = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlMGNgoai += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlMGNgoai += @" (cn.thangmg = :thang" + iCount + @" AND cn.nammg = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlMGNgoai += @" (cn.thangmg = :thang" + iCount + @" AND cn.nammg = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlMGNgoai += "   )";
                    }
                }
                else
                    sqlMGNgoai += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("cn.ngaymg", "cn.thangmg", "cn.nammg");
            }

            // The GROUP BY lists every non-aggregated output expression. This collapses the joined
            // thuchi rows of one congno record into a single row that carries the two sums.
            sqlMGNgoai += " GROUP BY bn.holot, bn.ten, bn.diachi, bn.gioitinh, bn.ngaysinh, ";
            sqlMGNgoai += "          COALESCE(cn.tamung,0), COALESCE(cn.thu,0), COALESCE(cn.chi,0), COALESCE(cn.psno,0), COALESCE(cn.miengiam,0), ";
            sqlMGNgoai += "          cn.makb, dk.ngaydk, dk.madt, dt.tendt, dv.tendv, cn.mabn ";

            // The Ngoai thatthu text has the same shape as the miengiam one, but it reads
            // cn.thatthu and tc.thatthu and keeps only congno rows with a positive thatthu.
            string sqlTTNgoai = "";
            sqlTTNgoai += " SELECT (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi, ";
            sqlTTNgoai += "        (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu, ";
            sqlTTNgoai += "        (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam, ";
            sqlTTNgoai += "        (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0) - COALESCE(cn.chi,0)) as tongthu, ";
            // As in the miengiam text, a zero or NULL psno is rebuilt, here from thatthu: thatthu
            // 40, tamung 100 and chi 30 give 40 + 100 - 30 = 110.
            sqlTTNgoai += "        CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.thatthu,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END AS psno, ";
            sqlTTNgoai += "        COALESCE(cn.thatthu,0) as thatthu, ";
            sqlTTNgoai += "         cn.makb as maba, dk.ngaydk as ngayvv, dk.ngaydk as ngayrv, '' as soluu, '' as kqcdoan, dk.madt, dt.tendt, ";
            sqlTTNgoai += "         dv.tendv, cn.mabn, ";
            sqlTTNgoai += "        SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 0 OR COALESCE(tc.tachhd_ps,0) = 1 THEN COALESCE(tc.thatthu,0) ELSE 0 END) AS thatthu_bienlai, ";
            sqlTTNgoai += "        SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN COALESCE(tc.thatthu,0) ELSE 0 END) AS thatthu_hoadon ";
            sqlTTNgoai += " FROM     current.congno cn ";
            sqlTTNgoai += " INNER JOIN   current.dmbenhnhan bn ON (cn.mabn = bn.mabn) ";
            sqlTTNgoai += " INNER JOIN   current.psdangky dk ON (cn.mabn = dk.mabn AND cn.makb = dk.makb) ";
            sqlTTNgoai += " INNER JOIN   current.dmdoituong dt ON (dk.madt = dt.madt) ";
            sqlTTNgoai += " INNER JOIN   current.dmdonvi dv ON (dk.madv = dv.madv) ";
            sqlTTNgoai += " LEFT JOIN    current.thuchi AS tc ON tc.mabn = cn.mabn AND tc.makb = cn.makb AND tc.loai = 'ttu' AND tc.xoa = 0 ";
            sqlTTNgoai += " WHERE   COALESCE(cn.thatthu,0) > 0 ";

            // For TheoNgayRaVien the thatthu text filters on the same dk columns as the miengiam
            // text.
            if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayRaVien)
            {
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlTTNgoai += " AND dk.ngaydk::date >= :ngaybd ";
                        sqlTTNgoai += " AND dk.ngaydk::date <= :ngaykt ";
                        sqlTTNgoai += " AND dk.thangkt = :thangkt ";
                        sqlTTNgoai += " AND dk.namkt = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlTTNgoai += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlTTNgoai += @" (dk.thangkt = :thang" + iCount + @" AND dk.namkt = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlTTNgoai += @" (dk.thangkt = :thang" + iCount + @" AND dk.namkt = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlTTNgoai += "   )";
                    }
                }
                else
                    sqlTTNgoai += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt");
            }
            else if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayLap)
            {
                // For TheoNgayLap the thatthu texts filter on cn.ngaytt, cn.thangtt and cn.namtt,
                // whereas the miengiam texts use the ngaymg set.
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlTTNgoai += " AND cn.ngaytt::date >= :ngaybd ";
                        sqlTTNgoai += " AND cn.ngaytt::date <= :ngaykt ";
                        sqlTTNgoai += " AND cn.thangtt = :thangkt ";
                        sqlTTNgoai += " AND cn.namtt = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlTTNgoai += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlTTNgoai += @" (cn.thangtt = :thang" + iCount + @" AND cn.namtt = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlTTNgoai += @" (cn.thangtt = :thang" + iCount + @" AND cn.namtt = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlTTNgoai += "   )";
                    }
                }
                else
                    sqlTTNgoai += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("cn.ngaytt", "cn.thangtt", "cn.namtt");
            }

            sqlTTNgoai += " GROUP BY bn.holot, bn.ten, bn.diachi, bn.gioitinh, bn.ngaysinh, ";
            sqlTTNgoai += "          COALESCE(cn.tamung,0), COALESCE(cn.thu,0), COALESCE(cn.chi,0), COALESCE(cn.psno,0), COALESCE(cn.thatthu,0), ";
            sqlTTNgoai += "          cn.makb, dk.ngaydk, dk.madt, dt.tendt, dv.tendv, cn.mabn ";

            // The Noi thatthu text starts from a derived table bn1 holding bnnoitru records with
            // namvien 1, joined to their psdangky registration and object type. It then LEFT JOINs
            // congno on maba and mabn, and attaches the patient, unit and thuchi data afterwards.
            string sqlTTNoi = "";
            sqlTTNoi += " SELECT  (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi, ";
            sqlTTNoi += "         (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu, ";
            sqlTTNoi += "         (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam, ";
            sqlTTNoi += "         (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0)-COALESCE(cn.chi,0)) as tongthu, ";
            sqlTTNoi += "         CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.thatthu,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END AS psno, ";
            sqlTTNoi += "         COALESCE(cn.thatthu,0) as thatthu, ";
            // These columns come from bn1, so Noi rows carry their own admission and discharge
            // dates, soluu and kqcdoan, unlike the Ngoai rows.
            sqlTTNoi += "         bn1.maba, bn1.ngayvv, bn1.ngayrv, bn1.soluu, bn1.kqcdoan, bn1.madt, bn1.tendt, ";
            sqlTTNoi += "         dv.tendv, bn1.mabn, ";
            sqlTTNoi += "         SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 0 OR COALESCE(tc.tachhd_ps,0) = 1 THEN COALESCE(tc.thatthu,0) ELSE 0 END) AS thatthu_bienlai, ";
            sqlTTNoi += "         SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN COALESCE(tc.thatthu,0) ELSE 0 END) AS thatthu_hoadon ";
            sqlTTNoi += " FROM    ";
            sqlTTNoi += "      (SELECT    nt.mabn, nt.maba, nt.ngayvv, nt.ngayrv, nt.soluu, nt.kqcdoan, ";
            sqlTTNoi += "                 nt.madt, dt.tendt, nt.madv ";
            sqlTTNoi += "       FROM  current.bnnoitru nt, current.psdangky dk, current.dmdoituong dt ";
            sqlTTNoi += "       WHERE     nt.mabn = dk.mabn ";
            sqlTTNoi += "          AND    nt.maba = dk.maba ";
            sqlTTNoi += "          AND    nt.namvien = 1 ";

            // Only TheoNgayRaVien filters inside bn1, on the bnnoitru columns nt.ngayrv,
            // nt.thangrv and nt.namrv. TheoNgayLap filters in the congno join further down
            // instead.
            if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayRaVien)
            {
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlTTNoi += "      AND    nt.ngayrv::date >= :ngaybd ";
                        sqlTTNoi += "      AND    nt.ngayrv::date <= :ngaykt ";
                        sqlTTNoi += "      AND    nt.thangrv = :thangkt ";
                        sqlTTNoi += "      AND    nt.namrv = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlTTNoi += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlTTNoi += @" (nt.thangrv = :thang" + iCount + @" AND nt.namrv = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlTTNoi += @" (nt.thangrv = :thang" + iCount + @" AND nt.namrv = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlTTNoi += "   )";
                    }
                }
                else
                    sqlTTNoi += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("nt.ngayrv", "nt.thangrv", "nt.namrv");
            }

            // These conditions close the bn1 subquery, so they must follow the optional period
            // text, which itself begins with AND. bn1 keeps only registrations whose tiepnhan is
            // empty or NULL and whose xoa is 0.
            sqlTTNoi += "          AND    dk.madt = dt.madt ";
            sqlTTNoi += "          AND    COALESCE(dk.tiepnhan,'')='' ";
            sqlTTNoi += "          AND    dk.xoa = 0) bn1 ";
            // Any TheoNgayLap period text appended next becomes part of this LEFT JOIN's ON
            // clause, not a WHERE condition. congno rows outside the period therefore stay
            // unmatched and leave the cn columns NULL for that bn1 row.
            sqlTTNoi += "  LEFT JOIN  current.congno cn ON bn1.maba = cn.maba AND bn1.mabn = cn.mabn ";

            if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayLap)
            {
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlTTNoi += "      AND    cn.ngaytt::date >= :ngaybd ";
                        sqlTTNoi += "      AND    cn.ngaytt::date <= :ngaykt ";
                        sqlTTNoi += "      AND    cn.thangtt = :thangkt ";
                        sqlTTNoi += "      AND    cn.namtt = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlTTNoi += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlTTNoi += @" (cn.thangtt = :thang" + iCount + @" AND cn.namtt = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlTTNoi += @" (cn.thangtt = :thang" + iCount + @" AND cn.namtt = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlTTNoi += "   )";
                    }
                }
                else
                    sqlTTNoi += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("cn.ngaytt", "cn.thangtt", "cn.namtt");
            }

            // The patient is LEFT JOINed, so a bn1 row without a dmbenhnhan match still appears,
            // with NULL name, address and birth year. The unit is an INNER JOIN, so a bn1 row
            // whose madv has no dmdonvi entry is dropped.
            sqlTTNoi += "  LEFT JOIN  current.dmbenhnhan bn ON bn1.mabn = bn.mabn ";
            sqlTTNoi += "  INNER JOIN current.dmdonvi dv ON bn1.madv = dv.madv ";
            // thuchi rows are matched by comparing bn1.maba with tc.makb, the same column that the
            // Ngoai texts compare with cn.makb.
            sqlTTNoi += "  LEFT JOIN    current.thuchi AS tc ON tc.mabn = bn1.mabn AND tc.makb = bn1.maba AND tc.loai = 'ttu' AND tc.xoa = 0 ";
            // A comparison with NULL is not true, so bn1 rows without a matching congno row,
            // including those left unmatched by the period condition in the ON clause, are removed
            // here.
            sqlTTNoi += " WHERE   cn.thatthu > 0 ";
            // Grouping on the same CASE expressions that the select list uses collapses the thuchi
            // rows of each bn1 and congno pair into one output row.
            sqlTTNoi += " GROUP BY     bn.holot, bn.ten, bn.diachi, ";
            sqlTTNoi += "              (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END), ";
            sqlTTNoi += "              (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END), ";
            sqlTTNoi += "              COALESCE(cn.thu,0), ";
            sqlTTNoi += "              COALESCE(cn.psno,0), COALESCE(cn.miengiam,0), COALESCE(cn.tamung,0), COALESCE(cn.chi,0), COALESCE(cn.psno,0), ";
            sqlTTNoi += "              COALESCE(cn.thatthu,0), ";
            sqlTTNoi += "              bn1.maba, bn1.ngayvv, bn1.ngayrv, bn1.soluu, bn1.kqcdoan, bn1.madt, bn1.tendt, dv.tendv, bn1.mabn ";

            // The Noi miengiam text mirrors the Noi thatthu text, reading miengiam instead of
            // thatthu in the amounts, the sums and the final WHERE.
            string sqlMGNoi = "";
            sqlMGNoi += " SELECT    (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi, ";
            sqlMGNoi += "           (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu, ";
            sqlMGNoi += "           (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam, ";
            sqlMGNoi += "           (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0) - COALESCE(cn.chi,0)) as tongthu, ";
            sqlMGNoi += "           CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.miengiam,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END AS psno, ";
            sqlMGNoi += "           COALESCE(cn.miengiam,0) as thatthu, ";
            sqlMGNoi += "           bn1.maba, bn1.ngayvv, bn1.ngayrv, bn1.soluu, bn1.kqcdoan, bn1.madt, bn1.tendt, ";
            sqlMGNoi += "           dv.tendv, bn1.mabn, ";
            sqlMGNoi += "           SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 0 OR COALESCE(tc.tachhd_ps,0) = 1 THEN COALESCE(tc.miengiam,0) ELSE 0 END) AS thatthu_bienlai, ";
            sqlMGNoi += "           SUM(CASE WHEN COALESCE(tc.loaibldv,0) = 1 THEN COALESCE(tc.miengiam,0) ELSE 0 END) AS thatthu_hoadon ";
            sqlMGNoi += "  FROM ";
            sqlMGNoi += "      (SELECT      nt.mabn, nt.maba, nt.ngayvv, nt.ngayrv, nt.soluu, nt.kqcdoan, ";
            sqlMGNoi += "                   nt.madt, dt.tendt, nt.madv ";
            sqlMGNoi += "       FROM    current.bnnoitru nt, current.psdangky dk, current.dmdoituong dt ";
            sqlMGNoi += "       WHERE   nt.mabn = dk.mabn ";
            sqlMGNoi += "          AND  nt.maba = dk.maba ";
            sqlMGNoi += "          AND  nt.namvien = 1 ";

            if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayRaVien)
            {
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlMGNoi += "      AND    nt.ngayrv::date >= :ngaybd ";
                        sqlMGNoi += "      AND    nt.ngayrv::date <= :ngaykt ";
                        sqlMGNoi += "      AND    nt.thangrv = :thangkt ";
                        sqlMGNoi += "      AND    nt.namrv = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlMGNoi += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlMGNoi += @" (nt.thangrv = :thang" + iCount + @" AND nt.namrv = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlMGNoi += @" (nt.thangrv = :thang" + iCount + @" AND nt.namrv = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlMGNoi += "   )";
                    }
                }
                else
                    sqlMGNoi += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("nt.ngayrv", "nt.thangrv", "nt.namrv");
            }

            // Here the object type is matched through nt.madt, whereas the Noi thatthu subquery
            // matches it through dk.madt. The tiepnhan and xoa limits are the same in both.
            sqlMGNoi += "          AND  nt.madt = dt.madt ";
            sqlMGNoi += "          AND  COALESCE(dk.tiepnhan,'')='' ";
            sqlMGNoi += "          AND  dk.xoa = 0) bn1 ";
            sqlMGNoi += "  LEFT JOIN    current.congno cn ON bn1.maba = cn.maba AND bn1.mabn = cn.mabn ";

            // With TheoNgayLap, the cn.ngaymg, cn.thangmg and cn.nammg conditions join this LEFT
            // JOIN's ON clause. The WHERE cn.miengiam > 0 below then removes the bn1 rows left
            // unmatched.
            if (this.rptFees.MienGiamThatThu.vTheoNgay == MienGiamThatThu.v_TheoNgay.TheoNgayLap)
            {
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
                {
                    if (this.rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        sqlMGNoi += "      AND    cn.ngaymg::date >= :ngaybd ";
                        sqlMGNoi += "      AND    cn.ngaymg::date <= :ngaykt ";
                        sqlMGNoi += "      AND    cn.thangmg = :thangkt ";
                        sqlMGNoi += "      AND    cn.nammg = :namkt ";
                    }
                    else
                    {
                        int iCount = 0;
                        sqlMGNoi += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (iCount == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                sqlMGNoi += @" (cn.thangmg = :thang" + iCount + @" AND cn.nammg = :nam" + iCount + @") ";
                            }
                            else
                            {
                                sqlMGNoi += @" (cn.thangmg = :thang" + iCount + @" AND cn.nammg = :nam" + iCount + @") OR ";
                            }
                            iCount++;
                        }
                        sqlMGNoi += "   )";
                    }
                }
                else
                    sqlMGNoi += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("cn.ngaymg", "cn.thangmg", "cn.nammg");
            }

            sqlMGNoi += "  LEFT JOIN    current.dmbenhnhan bn ON bn1.mabn = bn.mabn ";
            sqlMGNoi += "  INNER JOIN   current.dmdonvi dv ON bn1.madv = dv.madv ";
            sqlMGNoi += "  LEFT JOIN    current.thuchi AS tc ON tc.mabn = bn1.mabn AND tc.makb = bn1.maba AND tc.loai = 'ttu' AND tc.xoa = 0 ";
            // A NULL miengiam also fails this comparison, so leaving out COALESCE here gives the
            // same rows as the Ngoai texts' form.
            sqlMGNoi += " WHERE     cn.miengiam > 0 ";
            sqlMGNoi += " GROUP BY     bn.holot, bn.ten, bn.diachi, ";
            sqlMGNoi += "              (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END), ";
            sqlMGNoi += "              (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END), ";
            sqlMGNoi += "              COALESCE(cn.thu,0), ";
            sqlMGNoi += "              COALESCE(cn.psno,0), COALESCE(cn.miengiam,0), COALESCE(cn.tamung,0), COALESCE(cn.chi,0), COALESCE(cn.psno,0), ";
            sqlMGNoi += "              COALESCE(cn.miengiam,0), ";
            sqlMGNoi += "              bn1.maba, bn1.ngayvv, bn1.ngayrv, bn1.soluu, bn1.kqcdoan, bn1.madt, bn1.tendt, dv.tendv, bn1.mabn ";

            // This local sql hides the class field of the same name, so building the report text
            // does not touch the field that the lookup methods use.
            string sql = "";

            // When NoiTru is neither NgoaiTru nor NoiTru, the two texts are joined with UNION ALL,
            // Noi rows first. That combined text gets no ORDER BY, so its row order is whatever
            // the database returns, while the single-text forms sort by bn.ten.
            if (rptFees.MienGiamThatThu.vForm == MienGiamThatThu.v_Form.MienGiam)
            {
                if (this.rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sql = sqlMGNgoai + " ORDER BY bn.ten ";
                }
                else if (this.rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sql = sqlMGNoi + " ORDER BY bn.ten ";
                }
                else sql = sqlMGNoi + " UNION ALL " + sqlMGNgoai;
            }
            else if (rptFees.MienGiamThatThu.vForm == MienGiamThatThu.v_Form.ThatThu)
            {
                if (this.rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                {
                    sql = sqlTTNgoai + " ORDER BY bn.ten ";
                }
                else if (this.rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
                {
                    sql = sqlTTNoi + " ORDER BY bn.ten ";
                }
                else sql = sqlTTNoi + " UNION ALL " + sqlTTNgoai;
            }

            // The finished text passes through ClsCurrentTable.FDW_SQL before the command is
            // created on the shared connection conn.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql), conn);

            // All four period parameters are added whichever branch built the text. NgayBD and
            // NgayKT are bound as Date, and ThangKT and NamKT are bound as Varchar.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = this.rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = this.rptFees.rptCondition.NamKT;
            // The thang and nam parameters are added only when htThangKT is not null. The counter
            // starts at 0 and walks the table in the same order as the loops that wrote :thang0,
            // :nam0 and so on, which keeps each name paired with its entry.
            if (this.rptFees.rptCondition.htThangKT != null)
            {
                int iParam = 0;
                foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                {
                    // The month is the part of the key before the first '_', so a key "05_a" binds
                    // thang0 to "05". A key without '_' is bound whole.
                    cmd.Parameters.Add(new NpgsqlParameter("thang" + iParam, NpgsqlDbType.Varchar)).Value = d.Key.ToString().Split('_')[0];
                    // The entry's value becomes the year parameter, and a null value is bound as
                    // an empty string rather than as NULL.
                    cmd.Parameters.Add(new NpgsqlParameter("nam" + iParam, NpgsqlDbType.Varchar)).Value = d.Value == null ? "" : d.Value.ToString();
                    iParam++;
                }
            }
            // The adapter is the shared da field, which this method does not create. If no earlier
            // call has set da, this line throws NullReferenceException.
            da.SelectCommand = cmd;
            try
            {
                // Fill creates the "thatthu" table in the new ds. AcceptChanges then marks the
                // loaded rows Unchanged, so the DataSet shows no pending edits.
                da.Fill(ds, "thatthu");
                ds.AcceptChanges();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ds;
        }
        #endregion

        /// <summary>
        /// Returns the dmdonvi units whose loaidv is 1, ordered by madv, headed by an extra row
        /// with madv "" and tendv "---Tất cả---".
        /// </summary>
        public DataTable GetDsDonVi()
        {
            // The class fields sql, cmd, da and dt are reused, so the returned table is also the
            // object the shared dt field points to until the next call replaces it.
            sql = "";
            sql += " SELECT    madv, tendv ";
            sql += " FROM      current.dmdonvi dv ";
            sql += " WHERE     loaidv = 1 ";
            sql += " ORDER BY  madv ";

            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
                if (dt != null)
                {
                    // Fill has already created the madv and tendv columns from the query, so the
                    // new row can set them by name. InsertAt 0 places it above the sorted rows.
                    DataRow drAll = dt.NewRow();
                    drAll["madv"] = "";
                    drAll["tendv"] = "---Tất cả---";
                    dt.Rows.InsertAt(drAll, 0);
                    // Accepting changes after the insert keeps the added row from appearing as a
                    // pending insert to anything that later inspects the table's row states.
                    dt.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns the dmphong rooms whose noingoai is 0 or 1, ordered by maphong, with the same
        /// "---Tất cả---" row inserted first.
        /// </summary>
        public DataTable GetPhongKham()
        {
            dt = new DataTable();

            sql = "";
            sql += " SELECT    phong.maphong as maphong,";
            sql += "           phong.tenphong as tenphong ";
            sql += " FROM      current.dmphong phong ";
            sql += " WHERE     phong.noingoai IN (0,1) ";
            sql += " ORDER BY  phong.maphong ";

            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
                if (dt != null)
                {
                    DataRow drAll = dt.NewRow();
                    drAll["maphong"] = "";
                    drAll["tenphong"] = "---Tất cả---";
                    dt.Rows.InsertAt(drAll, 0);
                    dt.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        public DataTable GetPhongKham(string madv)
        {
            dt = new DataTable();

            sql = "";
            sql += " SELECT    phong.maphong as maphong,";
            sql += "           phong.tenphong as tenphong ";
            sql += " FROM      current.dmphong phong ";
            sql += " WHERE     phong.noingoai IN (0,1) AND madv = :madv ";
            sql += " ORDER BY  phong.maphong ";

            cmd = new NpgsqlCommand(sql, conn);
            // A null madv is bound as an empty string rather than NULL, so the condition compares
            // against '' and never matches a room whose madv is NULL.
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Text)).Value = madv ?? "";
            da = new NpgsqlDataAdapter();

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
                if (dt != null)
                {
                    DataRow drAll = dt.NewRow();
                    drAll["maphong"] = "";
                    drAll["tenphong"] = "---Tất cả---";
                    dt.Rows.InsertAt(drAll, 0);
                    dt.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns every dmloaicls row sorted by tenloai, with the "---Tất cả---" row, whose maloai
        /// is "", placed before the alphabetical rows.
        /// </summary>
        public DataTable GetDMLoaiCLS()
        {
            sql = "";
            sql += " SELECT    maloai, tenloai ";
            sql += " FROM      current.dmloaicls ";
            sql += " ORDER BY  tenloai ";

            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
                if (dt != null)
                {
                    DataRow drAll = dt.NewRow();
                    drAll["maloai"] = "";
                    drAll["tenloai"] = "---Tất cả---";
                    dt.Rows.InsertAt(drAll, 0);
                    dt.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Converts a value to decimal, returning 0 for null and for any value whose ToString gives
        /// "". DBNull.Value prints as "", so a database NULL also becomes 0. Anything else goes
        /// through Convert.ToDecimal, so a non-numeric string throws FormatException, and "12.5"
        /// gives 12.5 under a culture that uses '.' as its decimal separator.
        /// </summary>
        public decimal ToDecimal(object o)
        {
            decimal result = 0;
            string text = o != null ? o.ToString() : null;
            if (text == null)
                text = "";
            // The emptiness check uses the string form but converts the original object, so a
            // boxed number is converted directly rather than parsed back from its text.
            if (text != "")
                result = Convert.ToDecimal(o);
            return result;
        }
    }
}
