/*
 * Groups a day's individual receipts and exam-fee orders under a summary receipt of type 'blt',
 * and undoes that grouping. The three candidate queries return only items not yet linked to a
 * summary. The two UpdateSoCT methods link chosen items by writing the summary's voucher number,
 * inside a transaction the caller passes in and later commits. GetChungTuBLTong lists a day's
 * summaries. DeleteChungTuBLTong soft-deletes one summary and clears every link to it in a
 * transaction of its own, which lets those items appear in the candidate queries again.
 */
#region

using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;

#endregion

namespace HosFees.DataAccess.Adapters
{
    public class BienLaiTong
    {
        /// <summary>
        /// UpdateSoCT methods run on this connection under the caller's transaction.
        /// DeleteChungTuBLTong begins its own transaction here, which needs the connection open.
        /// </summary>
        private readonly NpgsqlConnection conn = ClsConnection.conn;
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        /// <summary>
        /// Each read method assigns a new DataSet or DataTable to these fields and returns it, so a
        /// later call does not alter a result already handed out.
        /// </summary>
        private DataSet ds;

        private DataTable dt;


        /// <summary>
        /// Lists receipts for one day and accounting month and year, ordered by receipt number, in
        /// a table named 'thuchi'. A receipt is left out if it is deleted, marked dain, already
        /// grouped under a summary, or a summary itself.
        /// </summary>
        public DataSet GetChungTuBHYT(DateTime ngaylv, string thangkt, string namkt)
        {
            ds = new DataSet();

            // The LEFT JOINs keep a receipt even when its patient, registration, book or staff row
            // is missing, leaving those columns null. quyenbl joins book and code as quyen-khct,
            // and chon is true on every row.
            string sql = " SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct,"
                         + "        dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,tc.taikhoan  ,tc.loai, tc.mabn,tc.makb,"
                         + "        ( nv.holot || ' ' ||nv.ten ) AS nguoithu, tc.madt, tc.madv, tc.soct  , true::boolean as chon"
                         + "  FROM current.thuchi tc"
                         + "   LEFT JOIN current.dmbenhnhan bn ON tc.mabn = bn.mabn"
                         + "   LEFT JOIN current.psdangky  dk ON tc.makb = dk.makb AND tc.mabn = dk.mabn"
                         + "   LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen"
                         + "   LEFT JOIN current.dmnhanvien nv ON tc.taikhoan = nv.taikhoan"
                         + "  WHERE tc.xoa = 0"
                         + "    AND COALESCE(tc.dain,0) = 0"
                         + "    AND tc.ngayct::date = :ngaylv"
                         + "    AND tc.thangkt = :thangkt"
                         + "    AND tc.namkt = :namkt"
                         + "    AND COALESCE(tc.soctbltong,'') = ''"
                         + "    AND tc.loai <> 'blt'"
                         + "  ORDER BY tc.sobl ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException exDB)
            {
                throw exDB;
            }
            return ds;
        }

        /// <summary>
        /// Lists the day's exam-fee orders of store and type 'KB' for outpatients of object type 0.
        /// Each order must have a positive amount and no summary voucher yet. Results are ordered
        /// by makb in a table named 'congkhamtp'.
        /// </summary>
        public DataSet GetCongKhamTP(DateTime ngaylv, string thangkt, string namkt)
        {
            ds = new DataSet();

            // dmcls and dmdoituong are LEFT JOINed, but the WHERE tests on dm.kho, dm.maloai and
            // dt.bhyt still drop orders with no matching row. A null manv counts as 'CK', and age
            // unit 3 is suffixed 'Ng' here.
            string sql = " SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, dm.tencls AS lydo, cd.thanhtien AS thucthu, cd.ngaykcb AS ngayct, "
                         + "         dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, "
                         + "         cd.mabn, cd.makb, cd.madt, cd.madv, cd.macls, true::boolean as chon"
                         + "  FROM current.chidinhcls cd"
                         + "      LEFT JOIN current.dmbenhnhan bn ON cd.mabn = bn.mabn"
                         + "      LEFT JOIN current.psdangky  dk ON (cd.makb = dk.makb AND cd.mabn = dk.mabn)"
                         + "      LEFT JOIN current.dmcls dm ON (cd.macls = dm.macls)"
                         + "      LEFT JOIN current.dmdoituong dt ON (cd.madt = dt.madt)"
                         + "  WHERE cd.xoa = 0"
                         + "      AND dm.kho = 'KB'"
                         + "      AND dm.maloai = 'KB'"
                         + "      AND COALESCE(cd.manv,'CK') = 'CK'"
                         + "      AND cd.ngaykcb::date = :ngaylv"
                         + "      AND cd.thangkt = :thangkt"
                         + "      AND cd.namkt = :namkt"
                         + "      AND cd.noitru = 0"
                         + "      AND dt.bhyt = 0"
                         + "      AND COALESCE(cd.soctvpbltong,'') = ''"
                         + "      AND cd.thanhtien > 0"
                         + "  ORDER BY cd.makb ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(ds, "congkhamtp");
            }
            catch (NpgsqlException exDB)
            {
                throw exDB;
            }
            return ds;
        }

        /// <summary>
        /// Uses the same selection as GetCongKhamTP but with object type 4 instead of 0. The table
        /// is also named 'congkhamtp', so callers read either result under one name.
        /// </summary>
        public DataSet GetCongKhamKSK(DateTime ngaylv, string thangkt, string namkt)
        {
            ds = new DataSet();

            string sql = " SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, dm.tencls AS lydo, cd.thanhtien AS thucthu, cd.ngaykcb AS ngayct, "
                         + "         dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, "
                         + "         cd.mabn, cd.makb, cd.madt, cd.madv, cd.macls, true::boolean as chon"
                         + "  FROM current.chidinhcls cd"
                         + "      LEFT JOIN current.dmbenhnhan bn ON cd.mabn = bn.mabn"
                         + "      LEFT JOIN current.psdangky  dk ON (cd.makb = dk.makb AND cd.mabn = dk.mabn)"
                         + "      LEFT JOIN current.dmcls dm ON (cd.macls = dm.macls)"
                         + "      LEFT JOIN current.dmdoituong dt ON (cd.madt = dt.madt)"
                         + "  WHERE cd.xoa = 0"
                         + "      AND dm.kho = 'KB'"
                         + "      AND dm.maloai = 'KB'"
                         + "      AND COALESCE(cd.manv,'CK') = 'CK'"
                         + "      AND cd.ngaykcb::date = :ngaylv"
                         + "      AND cd.thangkt = :thangkt"
                         + "      AND cd.namkt = :namkt"
                         + "      AND cd.noitru = 0"
                         + "      AND dt.bhyt = 4"
                         + "      AND COALESCE(cd.soctvpbltong,'') = ''"
                         + "      AND cd.thanhtien > 0"
                         + "  ORDER BY cd.makb ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(ds, "congkhamtp");
            }
            catch (NpgsqlException exDB)
            {
                throw exDB;
            }
            return ds;
        }

        /// <summary>
        /// Lists the day's outpatient summary receipts ('blt') for the accounting month and year
        /// that are neither deleted nor themselves grouped, ordered by receipt number.
        /// </summary>
        public DataTable GetChungTuBLTong(DateTime ngaylv, string thangkt, string namkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            string sql = "";
            sql += " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl,";
            sql += "        tc.lydo, tc.nguoigiao, tc.nguoinhan,";
            sql += "        tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct,";
            sql += "        COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu,";
            sql += "        tc.diachi, tc.masothue, tc.makb, tc.thuesuat,";
            sql += "        tc.diachi AS diachidonvibn, tc.tendonvibn, tc.hinhthucthanhtoan";
            // The comma join with dmnhanvien drops any summary whose taikhoan has no staff row. A
            // null dain reads as 0, and diachi is also returned as diachidonvibn.
            sql += "  FROM current.thuchi tc, current.dmnhanvien nv";
            sql += "  WHERE COALESCE(tc.soctbltong,'') = ''";
            sql += "  AND tc.noitru = 0";

            sql += "  AND tc.ngayct::date = :ngaylv";
            sql += "  AND tc.thangkt = :thangkt";
            sql += "  AND tc.namkt = :namkt";
            sql += "  AND tc.loai IN ('blt')";
            sql += "  AND tc.xoa = 0";
            sql += "  AND tc.taikhoan = nv.taikhoan";
            sql += "  ORDER BY tc.sobl";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException exDB)
            {
                throw exDB;
            }
            return dt;
        }

        /// <summary>
        /// Soft-deletes one summary receipt, identified by voucher, book, code and number, then
        /// unlinks everything grouped under its voucher number.
        /// </summary>
        public void DeleteChungTuBLTong(string pSoCT, string pQuyen, string pKHCT, string pSoBL)
        {
            // Rows that are already deleted or are not summaries are never touched; ngayxoa takes
            // the server's current time.
            string sql = " UPDATE current.thuchi "
                         + "    SET xoa = 1, ngayxoa = CURRENT_TIMESTAMP"
                         + "  WHERE  xoa = 0 "
                         + "    AND soct = :pSoCT"
                         + "    AND quyen = :pQuyen"
                         + "    AND khct = :pKHCT"
                         + "    AND sobl = :pSoBL"
                         + "    AND loai = 'blt'";

            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);

            // Parameters bind by name, so the order in which they are added need not follow the
            // SQL.
            cmd.Parameters.Add(new NpgsqlParameter("pQuyen", NpgsqlDbType.Varchar)).Value = pQuyen;
            cmd.Parameters.Add(new NpgsqlParameter("pKHCT", NpgsqlDbType.Varchar)).Value = pKHCT;
            cmd.Parameters.Add(new NpgsqlParameter("pSoBL", NpgsqlDbType.Varchar)).Value = pSoBL;
            cmd.Parameters.Add(new NpgsqlParameter("pSoCT", NpgsqlDbType.Varchar)).Value = pSoCT;

            // All three statements share this transaction. If any of them fails, the catch rolls
            // back all three, so the summary is never deleted while its items stay linked, nor the
            // reverse.
            NpgsqlTransaction trans = conn.BeginTransaction();
            cmd.Transaction = trans;

            // Unlinking matches on the voucher number alone. It resets dain, so the receipts again
            // pass the dain and soctbltong filters of GetChungTuBHYT.
            string sqlUpdate = " UPDATE current.thuchi "
                               + "   SET dain = 0, "
                               + "       soctbltong = ''"
                               + " WHERE  xoa = 0 "
                               + "   AND soctbltong = :pSoCT";

            NpgsqlCommand cmdUpdate = new NpgsqlCommand(sqlUpdate, conn);

            cmdUpdate.Parameters.Add(new NpgsqlParameter("pSoCT", NpgsqlDbType.Varchar)).Value = pSoCT;
            cmdUpdate.Transaction = trans;

            // Clears the link on exam-fee orders, so they can appear again in GetCongKhamTP or
            // GetCongKhamKSK when their other conditions still hold.
            string sqlUpdateCC = " UPDATE current.chidinhcls "
                                 + "   SET soctvpbltong = ''"
                                 + " WHERE  xoa = 0 "
                                 + "   AND soctvpbltong = :pSoCT";

            NpgsqlCommand cmdUpdateCC = new NpgsqlCommand(sqlUpdateCC, conn);
            cmdUpdateCC.Parameters.Add(new NpgsqlParameter("pSoCT", NpgsqlDbType.Varchar)).Value = pSoCT;
            cmdUpdateCC.Transaction = trans;

            try
            {
                cmd.ExecuteNonQuery();
                cmdUpdate.ExecuteNonQuery();
                cmdUpdateCC.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception exDB)
            {
                // Any exception, not only an Npgsql one, undoes all three updates before it is
                // rethrown.
                trans.Rollback();
                throw exDB;
            }
        }

        /// <summary>
        /// Links one live receipt to a summary by writing the summary voucher into soctbltong and
        /// setting dain to 1, which drops the receipt from GetChungTuBHYT. It runs in the caller's
        /// transaction and never commits or rolls back. A key that matches no live row updates
        /// nothing and raises no error.
        /// </summary>
        public void UpdateSoCTBienLaiTongBHYT(string pSoCTBLTong, string pMaBN,
                                              string pMaKB, string pQuyen,
                                              string pKHCT, string pSoBL,
                                              string pSoCT, NpgsqlTransaction trans)
        {

            string sql = " UPDATE current.thuchi "
                         + "   SET soctbltong = :pSoCTBLTong "
                         + "     , dain = 1"
                         + " WHERE  mabn = :pMaBN "
                         + "   AND makb = :pMaKB "
                         + "   AND quyen = :pQuyen "
                         + "   AND khct = :pKHCT "
                         + "   AND sobl = :pSoBL "
                         + "   AND soct = :pSoCT "
                         + "   AND xoa = 0 ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("pSoCTBLTong", NpgsqlDbType.Varchar)).Value = pSoCTBLTong;
            cmd.Parameters.Add(new NpgsqlParameter("pMaBN", NpgsqlDbType.Varchar)).Value = pMaBN;
            cmd.Parameters.Add(new NpgsqlParameter("pMaKB", NpgsqlDbType.Varchar)).Value = pMaKB;
            cmd.Parameters.Add(new NpgsqlParameter("pQuyen", NpgsqlDbType.Varchar)).Value = pQuyen;
            cmd.Parameters.Add(new NpgsqlParameter("pKHCT", NpgsqlDbType.Varchar)).Value = pKHCT;
            cmd.Parameters.Add(new NpgsqlParameter("pSoBL", NpgsqlDbType.Varchar)).Value = pSoBL;
            cmd.Parameters.Add(new NpgsqlParameter("pSoCT", NpgsqlDbType.Varchar)).Value = pSoCT;

            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception exDB)
            {
                throw exDB;
            }
        }

        /// <summary>
        /// Links exam-fee orders to a summary through soctvpbltong, which drops them from both
        /// GetCongKham queries. Every live outpatient order matching patient, registration, service
        /// and object type, with manv null or 'CK', is stamped, so repeated orders of one service
        /// all get the voucher. Commit and rollback are left to the caller.
        /// </summary>
        public void UpdateSoCTBienLaiTongCongKham(string pSoCTBLTong, string pMaBN,
                                                  string pMaKB, string pMaCLS,
                                                  string pMaDT, NpgsqlTransaction trans)
        {
            string sql = " UPDATE current.chidinhcls "
                         + "   SET soctvpbltong = :pSoCTBLTong"
                         + " WHERE  mabn = :pMaBN "
                         + "   AND makb = :pMaKB "
                         + "   AND macls = :pMaCLS "
                         + "   AND xoa = 0 "
                         + "   AND noitru = 0 "
                         + "   AND COALESCE(manv,'CK') = 'CK'"
                         + "   AND madt = :pMaDT ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add(new NpgsqlParameter("pSoCTBLTong", NpgsqlDbType.Varchar)).Value = pSoCTBLTong;
            cmd.Parameters.Add(new NpgsqlParameter("pMaBN", NpgsqlDbType.Varchar)).Value = pMaBN;
            cmd.Parameters.Add(new NpgsqlParameter("pMaKB", NpgsqlDbType.Varchar)).Value = pMaKB;
            cmd.Parameters.Add(new NpgsqlParameter("pMaCLS", NpgsqlDbType.Varchar)).Value = pMaCLS;
            cmd.Parameters.Add(new NpgsqlParameter("pMaDT", NpgsqlDbType.Varchar)).Value = pMaDT;

            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception exDB)
            {
                throw exDB;
            }
        }

        /// <summary>
        /// Returns at most one live receipt of type pt, ttu or pttd, with its patient,
        /// registration, object and service codes. With no ORDER BY, which row comes back is not
        /// fixed, and an empty table is returned when no row qualifies.
        /// </summary>
        public DataTable GetOneRowThuChi()
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string sql = "";
            sql += " SELECT    tc.mabn, tc.makb, tc.madt, tc.madv ";
            sql += " FROM  current.thuchi AS tc ";
            sql += " WHERE     tc.xoa = 0 ";
            sql += "   AND     tc.loai IN ('pt','ttu','pttd') ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (Exception exDB)
            {
                throw exDB;
            }
            return dt;

        }
    }
}
