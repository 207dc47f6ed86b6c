/*
 * Builds a report of deleted records in current.thuchi for a deletion-date range and an accounting
 * month and year, optionally limited to one account, and returns it as a DataSet table named
 * "thuchi". RptNhatKyXoaChungTu first passes the comma-separated loai list through SafeInList,
 * because that list is pasted into the SQL text rather than bound as a parameter. It then picks
 * one of two queries by whether the account is empty and binds the remaining values as parameters.
 * Each query unions rows matched to registered patients with rows matched to current.chungtu.
 */
using LibraryApp;
using Npgsql;
using NpgsqlTypes;
using OTH;
using OTH.Adapter;
using OTH.Common;
using OTH.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Taken from ClsConnection.conn when the adapter is constructed; DataAdapter.Fill opens
        /// this connection if it is closed and restores its prior state afterwards, so callers need
        /// not open it.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// ngaybd and ngaykt are compared against ngayxoa cast to date, so both ends are inclusive
        /// and any time of day is ignored, while thangkt and namkt must equal the row's columns
        /// exactly.
        /// </summary>
        public DataSet RptNhatKyXoaChungTu(string taikhoan, string arrLoai,
                                        DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            // A fresh DataSet and adapter on each call, so a DataSet returned earlier is not
            // refilled by a later call.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            string chuoi = "";
            // loai values are spliced into both IN (...) lists as text, so they are normalised
            // here first; for example "1, 'A'" becomes "1,'A'".
            arrLoai = SafeInList(arrLoai);
            // An empty account selects the first query, which has no account filter; any other
            // value, including null (which a string switch does not match to ""), takes the
            // default branch and filters on the trimmed taikhoan column.
            switch (taikhoan)
            {
                case "":
                    // The first half inner-joins each deleted row to its patient, to a psdangky
                    // row matched by makb or maba, and to its doituong, donvi and staff rows, so a
                    // row missing any of these is dropped. The second half takes deleted rows with
                    // noitru 0 whose mabn and makb both equal a chungtu makh; repeating that
                    // condition in WHERE drops unmatched rows as well. UNION ALL keeps a row found
                    // by both halves twice. ptthu becomes text, 49.6 giving '50%', or NULL for 0
                    // or 100.
                    chuoi = @" SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END as tuoi, 
                     tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, 
                     tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, tc.thucthu 
                    ,(tc.quyen || '-' || tc.khct) as quyenbl 
                    , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%' 
                    END as ptthu
                    
                     , bn.diachi, tc.noitru, tc.ngayxoa, (nv.holot ||' '|| nv.ten) as taikhoanxoa 
                             FROM current.thuchi tc, current.dmbenhnhan bn, current.psdangky dk, current.dmdoituong dt, current.dmdonvi dv, current.dmnhanvien nv 
                             WHERE tc.mabn = bn.mabn 
                               AND (tc.makb = dk.makb OR tc.makb = dk.maba)
                               AND tc.mabn = dk.mabn
                               AND tc.madt = dt.madt 
                               AND tc.madv = dv.madv 
			                   AND tc.loai IN (" + arrLoai + @") 
                               AND tc.ngayxoa::date >= :ngaybd 
                               AND tc.ngayxoa::date <= :ngaykt 
                               AND tc.thangkt = :thangkt 
                               AND tc.namkt = :namkt 
                               AND tc.xoa = 1
                               AND tc.taikhoan = nv.taikhoan
                             UNION ALL
                             SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi,
                                  tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv,
                                  tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct::date AS ngayct, tc1.lydo, tc1.tenmay, tc1.thucthu
                                  , (tc1.quyen || '-' || tc1.khct) as quyenbl
                                  , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%' 
                                    END as ptthu
                                  , ct.diachibl, 0 as noitru, tc1.ngayxoa, (nv1.holot ||' '|| nv1.ten) as taikhoanxoa
                             FROM current.thuchi tc1
                             LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)
                             LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt
                             LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv
                             LEFT JOIN current.dmnhanvien nv1 ON tc1.taikhoan = nv1.taikhoan
                             WHERE tc1.loai IN (" + arrLoai + @")
                                      AND tc1.xoa = 1
                                      AND tc1.noitru = 0
                                      AND tc1.ngayxoa::date >= :ngaybd 
                                      AND tc1.ngayxoa::date <= :ngaykt 
                                      AND tc1.thangkt = :thangkt 
                                      AND tc1.namkt = :namkt 
                                      AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh) 
                            ORDER BY sobl, ptthu, madt, ngayct ";
                    break;
                default :
                    // Same two halves as above, with btrim(taikhoan, ' ') compared to the
                    // parameter in each, so leading or trailing spaces stored in the column do not
                    // stop a match.
                    chuoi = @" SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, 
                     tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, 
                     tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, tc.thucthu 

                    ,(tc.quyen || '-' || tc.khct) as quyenbl 
                    , CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%' 
                    END as ptthu
                    
                    
                     , bn.diachi,tc.noitru, tc.ngayxoa, (nv.holot || ' ' || nv.ten) as taikhoanxoa
                             FROM current.thuchi tc, current.dmbenhnhan bn, current.psdangky dk, current.dmdoituong dt, current.dmdonvi dv, current.dmnhanvien nv
                             WHERE tc.mabn = bn.mabn
                               AND (tc.makb = dk.makb OR tc.makb = dk.maba)
                               AND tc.mabn = dk.mabn
                               AND tc.madt = dt.madt
                               AND tc.madv = dv.madv
			                   AND tc.loai IN (" + arrLoai + @")
                               AND btrim(tc.taikhoan,' ') = :taikhoan
                               AND tc.ngayxoa::date >= :ngaybd
                               AND tc.ngayxoa::date <= :ngaykt
                               AND tc.thangkt = :thangkt
                               AND tc.namkt = :namkt
                               AND tc.xoa = 1
                               AND tc.taikhoan = nv.taikhoan
                             UNION ALL
                             SELECT tc1.mabn, tc1.makb, (ct.tenkhbl) AS hoten, (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi,
                                  tc1.madt AS madt, dt1.tendt, dt1.bhyt, tc1.madv, dv1.tendv,
                                  tc1.soct, tc1.sobl AS sobl, tc1.loai, tc1.ngayct::date AS ngayct, tc1.lydo, tc1.tenmay, tc1.thucthu
                                  , (tc1.quyen || '-' || tc1.khct) as quyenbl
                                  , CASE WHEN tc1.ptthu = 100 OR tc1.ptthu = 0 THEN NULL ELSE ROUND(tc1.ptthu,0)||'%' 
                                    END as ptthu
                                  , ct.diachibl, 0 as noitru, tc1.ngayxoa, (nv1.holot ||' '||nv1.ten) as taikhoanxoa
                             FROM current.thuchi tc1
                             LEFT JOIN current.chungtu ct ON (tc1.mabn = ct.makh AND tc1.makb = ct.makh)
                             LEFT JOIN current.dmdoituong dt1 ON tc1.madt = dt1.madt
                             LEFT JOIN current.dmdonvi dv1 ON tc1.madv = dv1.madv
                             LEFT JOIN current.dmnhanvien nv1 ON tc1.taikhoan = nv1.taikhoan
                             WHERE tc1.loai IN (" + arrLoai + @")
                                AND btrim(tc1.taikhoan,' ') = :taikhoan
                                AND tc1.xoa = 1
                                AND tc1.noitru = 0
                                AND tc1.ngayxoa::date >= :ngaybd 
                                AND tc1.ngayxoa::date <= :ngaykt 
                                AND tc1.thangkt = :thangkt 
                                AND tc1.namkt = :namkt 
                                AND (tc1.mabn = ct.makh AND tc1.makb = ct.makh) 
                            ORDER BY sobl, ptthu, madt, ngayct ";
                    break;

            }
            
            cmd = new NpgsqlCommand(chuoi, conn);
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill adds a table named "thuchi" to ds, holding the rows of both halves in one
                // table.
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException is caught here, and it is thrown on to the caller; other
                // exceptions pass up without being caught.
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Rewrites a comma-separated list so each element is either a bare decimal number or a
        /// single-quoted SQL string literal with inner quotes doubled; null or empty input is
        /// returned unchanged. Example: "1, 'A', B'C" becomes "1,'A','B''C'".
        /// </summary>
        private static string SafeInList(string arrLoai)
        {
            if (string.IsNullOrEmpty(arrLoai))
                return arrLoai;
            List<string> items = new List<string>();
            // Splitting on every comma means a quoted item that itself contains a comma is split
            // into separate pieces.
            foreach (string part in arrLoai.Split(','))
            {
                string item = part.Trim();
                decimal number;
                // An already quoted item has its outer quotes removed so it is quoted again below
                // after inner quotes are doubled; "'O'Hara'" ends as "'O''Hara'".
                if (item.Length >= 2 && item.StartsWith("'") && item.EndsWith("'"))
                {
                    item = item.Substring(1, item.Length - 2);
                }
                else if (decimal.TryParse(item, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                {
                    // Only a sign and a decimal point are allowed under the invariant culture, so
                    // "-2.5" stays bare while "1e3" is quoted.
                    items.Add(item);
                    continue;
                }
                // Anything not numeric becomes a string literal; an empty piece, as from "1,,2",
                // becomes ''.
                items.Add("'" + item.Replace("'", "''") + "'");
            }
            return string.Join(",", items);
        }


    }
}
