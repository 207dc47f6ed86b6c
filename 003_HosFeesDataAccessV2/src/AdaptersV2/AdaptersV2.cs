/*
 * Builds and runs PostgreSQL statements for rows of current.thuchi flagged nhathuoc = 1.
 * BienLaiTong selects rows not yet linked to a summary, together with their summed item lines, and
 * saves a summary row that links those rows by writing its document number into their soctbltong.
 * It can later edit, print-mark or soft-delete that summary row. Every BienLaiTong method builds
 * raw SQL text in one static string and hands it to Postgres, which runs it on a single static
 * connection taken from LibraryApp.ClsConnection. Writes go through ExecuteSQL, which wraps the
 * whole batch in one transaction, and document numbers come from current.capsoct counters that
 * GetSTTSoCT reads and LuuThem advances.
 */
using HosFees.DataAccess;
using HosFees.DataAccessV2.AdaptersV2;
using NpgsqlTypes;
using OTH.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LibraryApp;
using Npgsql;
using Ctrl;
using System.Runtime.Remoting.Messaging;

namespace HosFees.DataAccessV2.AdaptersV2
{
    /// <summary>
    /// Each method resets and reuses the static sql field, then passes the finished text to
    /// Postgres. Values are spliced in as literals after toSQL doubles their single quotes. Rows
    /// created by LuuThem are recognised elsewhere by soct, mabn and makb all holding the same
    /// document number.
    /// </summary>
    public static class BienLaiTong
    {
        /// <summary>
        /// Returns a DataSet with table "bienlai" and table "thuoc". "bienlai" has one row per
        /// matching thuchi row, with its receipt columns and derived totals. "thuoc" has the pshdxn
        /// item lines of the same thuchi rows, summed per item, price and tax rate. An empty
        /// pSoCTBLTong selects unlinked rows inside the pNgayBD..pNgayKT timestamp range; a
        /// non-empty value ignores the dates and returns the rows already linked to that summary.
        /// </summary>
        public static DataSet loadDSBienLai(DateTime pNgayBD, DateTime pNgayKT, string pThangKT, string pNamKT, decimal pNoiTru, decimal pLoaiBL, string pTaiKhoan, string pSoCTBLTong)
        {
            DataTable dt = new DataTable();
            DataTable dtChild = new DataTable();
            DataSet ds = new DataSet();
            try
            {
                string sql = "";

                #region dmBenhNhan

                // Where mabn equals makb, the name comes from nguoigiao and the address from the
                // chungtu row; otherwise both come from dmbenhnhan. hieu is thucthu minus
                // thucthuct, and tonghop is thucthu plus miengiam and thatthu with nulls read as
                // 0. For example, thucthu 90, miengiam 10 and thatthu null give miengiamthatthu 10
                // and tonghop 100. A ptthu of 0 is reported as 100.
                sql = "";
                sql += " SELECT       case when tc.mabn = tc.makb then tc.nguoigiao else (bn.holot || ' ' || bn.ten) end AS hoten, ";
                sql += "              case when tc.mabn = tc.makb then ct.diachibl else bn.diachi end as diachi, tc.lydo, tc.thucthu, ";
                sql += "              (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, ";
                sql += "              tc.quyen,tc.khct, tc.taikhoan, ";
                sql += "              tc.loai, tc.mabn, tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon, ";
                sql += "              tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi, ";
                sql += "              tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt, ";
                sql += "              coalesce(tc.miengiam,0) as miengiam, coalesce(tc.thatthu,0) as thatthu, coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as miengiamthatthu,  ";
                sql += "              tc.thucthu + coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as tonghop, ";
                sql += "              (0) as khonglaythuoc, case when tc.ptthu = 0 then 100 else tc.ptthu end as ptthu, ";
                sql += "              coalesce(tc.thuesuat,0) as thuesuat, tc.soct ";
                sql += " FROM         current.thuchi tc ";
                sql += " LEFT JOIN    current.dmbenhnhan bn on tc.mabn = bn.mabn ";
                sql += " LEFT JOIN    current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen ";
                sql += " LEFT JOIN    current.congno cn ON tc.mabn = cn.mabn AND tc.makb = cn.maba AND cn.xoa = 0 ";
                sql += " LEFT JOIN    current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.loaixn = 'xbl' AND ct.xoa = 0) ";
                sql += " WHERE         tc.xoa = 0 ";
                // The date range applies only while selecting unlinked rows, so an existing
                // summary reloads all its linked rows whatever day they fall on.
                if(pSoCTBLTong == "")
                {
                    sql += "       AND     tc.ngayct >= " + Postgres.toCompareTimeStamp(pNgayBD) + " ";
                    sql += "       AND     tc.ngayct <= " + Postgres.toCompareTimeStamp(pNgayKT) + " ";
                }
                sql += "       AND     tc.thangkt = '" + pThangKT.toSQL() + "' ";
                sql += "       AND     tc.namkt = '" + pNamKT.toSQL() + "' ";
                // An empty pTaiKhoan, as in the first row that loadDSNhanVien adds, means no
                // account filter.
                if (pTaiKhoan != "") sql += "   AND   tc.taikhoan = '" + pTaiKhoan.toSQL() + "' ";
                sql += "       AND   tc.loai IN ('pt','ttu','pttd','ttd') ";
                // Only the values 0 and 1 of pLoaiBL and pNoiTru append a condition here; any
                // other value appends nothing.
                if (pLoaiBL == 0) sql += "   AND  coalesce(bl.loai,0) = 0 "; else if (pLoaiBL == 1) sql += "   AND  coalesce(bl.loai,0) = 1 ";
                if (pNoiTru == 0) sql += "   AND tc.noitru IN (0) "; else if (pNoiTru == 1) sql += "   AND tc.noitru IN (1) ";
                // Exact match on soctbltong with null treated as '', so an empty pSoCTBLTong picks
                // rows that are not linked yet.
                sql += "       AND COALESCE(tc.soctbltong,'') = '" + pSoCTBLTong.toSQL() + "' ";
                sql += "       AND COALESCE(tc.nhathuoc,0) = 1 ";
                sql += "       AND COALESCE(bl.loai,0) = 5 ";
                sql += "  ORDER BY quyen, khct, sobl ";

                dt = Postgres.GetDataTable(sql);

                #endregion dmBenhNhan

                #region ChiTietThuoc

                // Reaches the item lines through pshdxn.soctvp = thuchi.soct and repeats the
                // header filters, except that the type tests use tc.loaibldv instead of the
                // dmquyenbl join. visa is read as a number after prefixing '0', so an empty or
                // null visa gives tax rate 0 and '10' gives 010, that is 10.
                sql = "";
                sql += " SELECT       hd.mahh, hh.tenhh, hh.dvt, hd.giaban AS dongia, SUM(hd.soluong) AS soluong, SUM(hd.thanhtien) AS thanhtien, ";
                sql += "              to_number('0'||COALESCE(hd.visa,''), '999') AS thuesuat ";
                sql += " FROM         current.thuchi tc ";
                sql += " INNER JOIN   current.pshdxn AS hd ON hd.soctvp = tc.soct AND hd.xoa = 0 ";
                sql += " LEFT JOIN    current.dmthuoc AS hh ON hh.mahh = hd.mahh ";
                sql += " WHERE        tc.xoa = 0 ";
                if (pSoCTBLTong == "")
                {
                    sql += "       AND     tc.ngayct >= " + Postgres.toCompareTimeStamp(pNgayBD) + " ";
                    sql += "       AND     tc.ngayct <= " + Postgres.toCompareTimeStamp(pNgayKT) + " ";
                }
                sql += "       AND     tc.thangkt = '" + pThangKT.toSQL() + "' ";
                sql += "       AND     tc.namkt = '" + pNamKT.toSQL() + "' ";
                if (pTaiKhoan != "") sql += "   AND   tc.taikhoan = '" + pTaiKhoan.toSQL() + "' ";
                sql += "       AND   tc.loai IN ('pt','ttu','pttd','ttd') ";
                if (pLoaiBL == 0) sql += "   AND  coalesce(tc.loaibldv,0) = 0 "; else if (pLoaiBL == 1) sql += "   AND  coalesce(tc.loaibldv,0) = 1 ";
                if (pNoiTru == 0) sql += "   AND tc.noitru IN (0) "; else if (pNoiTru == 1) sql += "   AND tc.noitru IN (1) ";
                sql += "       AND COALESCE(tc.soctbltong,'') = '" + pSoCTBLTong.toSQL() + "' ";
                sql += "       AND COALESCE(tc.nhathuoc,0) = 1 ";
                sql += "       AND COALESCE(tc.loaibldv,0) = 5 ";
                // Grouping by item, name, unit, price and tax rate means one item sold at two
                // prices yields two lines, each with its own summed soluong and thanhtien.
                sql += "   GROUP BY hd.mahh, hh.tenhh, hh.dvt, hd.giaban, to_number('0'||COALESCE(hd.visa,''), '999') ";

                dtChild = Postgres.GetDataTable(sql);

                #endregion ChiTietThuoc

                // Callers address the two tables by these names; no DataRelation links them.
                dt.TableName = "bienlai";
                dtChild.TableName = "thuoc";
                ds.Tables.Add(dt);
                ds.Tables.Add(dtChild);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Lists the distinct trimmed, lower-cased accounts that have nhathuoc = 1 and loaibldv = 5
        /// rows in the given month and year. The staff name is added when dmnhanvien matches the
        /// trimmed, not lower-cased, account.
        /// </summary>
        public static DataTable loadDSNhanVien(string pNamKT, string pThangKT)
        {
            sql = "";
            sql += " SELECT DISTINCT   LOWER(btrim(tc.taikhoan,' ')) as taikhoan, ";
            sql += "                   (nv.holot || ' ' || nv.ten) AS hoten ";
            sql += " FROM      current.thuchi tc ";
            sql += " LEFT JOIN current.dmnhanvien nv ON btrim(tc.taikhoan,' ') = nv.taikhoan";
            sql += " WHERE     tc.thangkt = '" + pThangKT.toSQL() + "' ";
            sql += "   AND     tc.namkt = '" + pNamKT.toSQL() + "' ";
            sql += "   AND     COALESCE(tc.nhathuoc,0) = 1 ";
            sql += "   AND     COALESCE(tc.loaibldv,0) = 5 ";
            sql += " ORDER BY  taikhoan ";
            DataTable dt = Postgres.GetDataTable(sql);

            // A new row can only be built once the fill has created the columns. The inserted
            // first row has an empty account, which loadDSBienLai treats as every account.
            if (dt != null && dt.Columns.Count > 0)
            {
                DataRow dr = dt.NewRow();
                dr["taikhoan"] = "";
                dr["hoten"] = "Tất cả";
                dt.Rows.InsertAt(dr, 0);
            }
            return dt;
        }

        /// <summary>
        /// Proposes the next monthly document number without reserving it. It reads the capsoct
        /// counter for this machine, month and year, adds one, and formats the result as
        /// machine.NNNNN/month. For example, pTenMay "M1", stored stt 41 and pThangKT "05" give
        /// "M1.00042/05". LuuThem advances the same counter row, so the number moves on only after
        /// a save succeeds.
        /// </summary>
        public static string GetSTTSoCT(string pNamKT, string pThangKT, string pTenMay)
        {
            sql = "";
            sql += " SELECT    stt ";
            sql += " FROM      current.capsoct ";
            sql += " WHERE     tenmay = '" + pTenMay.toSQL() + "' ";
            sql += "   AND     thangkt = '" + pThangKT.toSQL() + "' ";
            sql += "   AND     namkt = '" + pNamKT.toSQL() + "' ";
            sql += "   AND     loaixn = 'ttu' ";
            sql += "   AND     maloai = '20' ";
            string STT = Postgres.GetString(sql);
            // GetString yields "" both for a missing row and for a NULL stt, and either case
            // starts the sequence at 1.
            if (STT == "") STT = "1"; else STT = (Convert.ToDecimal(STT) + 1).ToString();
            return pTenMay + "." + STT.PadLeft(5, '0') + "/" + pThangKT;
        }

        /// <summary>
        /// Returns the last-used book, series and number stored under the machine name plus "DV",
        /// with empty month and year.
        /// </summary>
        public static DataTable GetSoBL(string pTenMay)
        {
            DataTable dt = new DataTable();
            try
            {
                sql = "";
                sql += " SELECT    loaixn as quyen, maloai as kyhieu, stt ";
                sql += " FROM      current.capsoct ";
                sql += " WHERE     tenmay = '" + pTenMay.toSQL() + "DV' ";
                sql += "   AND     thangkt = '' ";
                sql += "   AND     namkt = '' ";
                dt = Postgres.GetDataTable(sql);
                // LuuThem adds one row per new book and series under this key, so two or more rows
                // mean several were recorded. All of them are then deleted and an empty table is
                // returned, leaving the caller without a remembered number.
                if (dt != null && dt.Rows.Count > 1)
                {
                    sql = "";
                    sql += " DELETE FROM current.capsoct ";
                    sql += " WHERE     tenmay = '" + pTenMay.toSQL() + "DV'";
                    sql += "   AND     thangkt = ''";
                    sql += "   AND     namkt = ''";
                    Postgres.ExecuteSQL(sql);
                    dt = new DataTable();
                    return dt;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Saves a new summary row and, in the same batch, links the source rows, records the used
        /// receipt number and advances the monthly counter. ExecuteSQL runs the whole string in one
        /// transaction, so a failure in any statement leaves none of them applied. dtChiTiet is
        /// expected to carry the columns soct, mabn, makb, quyen, khct, sobl, thucthu and thuesuat,
        /// as the "bienlai" table from loadDSBienLai does.
        /// </summary>
        public static void LuuThem(string pSoCT, string pKyHieu, string pQuyen, string pSoBL
            , string pLyDo, string pNguoiGiao, string pNguoiNhan, decimal pThucThu, string pTaiKhoan
            , string pTenMay, string pThangKT, string pNamKT, string pDiaChi, string pMaSoThue, string pTenDonViBN, string pPhienBan
            , decimal pThueSuat, decimal pLoaiBLDV, string pTachHD, decimal pNhaThuoc
            , DataTable dtChiTiet)
        {
            sql = "";

            sql += " INSERT INTO  current.thuchi ";
            sql += "           (soct, loai, khct, ngayct, quyen, sobl, ";
            sql += "           mabn, makb, madt, noitru, madv, maphong, ";
            sql += "           lydo, nguoigiao, nguoinhan, tongtien, ptthu, ";
            sql += "           thucthu, thucthuct, psmato, psdabaocao, ";
            sql += "           taikhoan, tenmay, thangkt, namkt, xoa, diachi, ";
            sql += "           masothue, tendonvibn, phienban, ";
            sql += "           miengiam, thatthu, tuoi, dvttuoi, psptthu, psvanchuyen, ";
            sql += "           dain, thucthubh, thucthutp, ";
            sql += "           thuesuat, loaibldv, tachhd, ptthu_bh2, thucthubh_bh2, ";
            sql += "           psvanchuyen_bh2, solanin, ";
            sql += "           mienchitra, mienchitra_bh2, nhathuoc) ";
            sql += " VALUES    (";
            // The new row uses pSoCT as soct, mabn and makb, with loai 'ttu', the server's
            // CURRENT_TIMESTAMP and noitru 0, which are the conditions loadDSChungTu selects on.
            // pThucThu fills tongtien, thucthu, thucthuct and thucthutp with ptthu 100. solanin
            // starts at 0, so InChungTu's increment yields a number.
            sql += "           '" + pSoCT.toSQL() + "', 'ttu', '" + pKyHieu.toSQL() + "', CURRENT_TIMESTAMP, '" + pQuyen.toSQL() + "', '" + pSoBL.toSQL() + "', ";
            sql += "           '" + pSoCT.toSQL() + "', '" + pSoCT.toSQL() + "', NULL, 0, NULL, NULL, ";
            sql += "           '" + pLyDo.toSQL() + "', '" + pNguoiGiao.toSQL() + "', '" + pNguoiNhan.toSQL() + "', " + pThucThu.ToString() + ", 100, ";
            sql += "           " + pThucThu.ToString() + ", " + pThucThu.ToString() + ", '', NULL, ";
            sql += "           '" + pTaiKhoan.toSQL() + "', '" + pTenMay.toSQL() + "', '" + pThangKT.toSQL() + "', '" + pNamKT.toSQL() + "', 0, '" + pDiaChi.toSQL() + "', ";
            sql += "           '" + pMaSoThue.toSQL() + "', '" + pTenDonViBN.toSQL() + "', '" + pPhienBan.toSQL() + "',";
            sql += "           0, 0, 0, 0, 0, 0, ";
            sql += "           0, 0, " + pThucThu.ToString() + ", ";
            sql += "           " + pThueSuat.ToString() + ", " + pLoaiBLDV.ToString() + ", '" + pTachHD.toSQL() + "', 0, 0, ";
            sql += "           0, 0, ";
            sql += "           0, 0, " + pNhaThuoc.ToString() + ")";
            sql += " ; ";

            if (dtChiTiet != null && dtChiTiet.Rows.Count > 0)
            {
                // Each detail row becomes one UPDATE that sets soctbltong only on the active row
                // matching all its keys plus thucthu and thuesuat. A detail row that matches
                // nothing updates zero rows and raises no error.
                foreach (DataRow item in dtChiTiet.Rows)
                {
                    sql += " UPDATE    current.thuchi AS tc ";
                    sql += " SET       soctbltong = '" + pSoCT.toSQL() + "' ";
                    sql += " WHERE     tc.xoa = 0 ";
                    sql += "   AND     tc.loaibldv = 5 AND tc.nhathuoc = 1 ";
                    sql += "   AND     tc.soct = '" + item["soct"].ToString().toSQL() + "' ";
                    sql += "   AND     tc.mabn = '" + item["mabn"].ToString().toSQL() + "' ";
                    sql += "   AND     tc.makb = '" + item["makb"].ToString().toSQL() + "' ";
                    sql += "   AND     tc.quyen = '" + item["quyen"].ToString().toSQL() + "' ";
                    sql += "   AND     tc.khct = '" + item["khct"].ToString().toSQL() + "' ";
                    sql += "   AND     tc.sobl = '" + item["sobl"].ToString().toSQL() + "' ";
                    sql += "   AND     tc.thucthu = " + Ctrl.Number.ToDecimal(item["thucthu"]) + " ";
                    sql += "   AND     tc.thuesuat = " + Ctrl.Number.ToDecimal(item["thuesuat"]);
                    sql += ";";
                }
            }

            // Records pSoBL, stored as a number, as the last-used receipt number. The row for this
            // book and series under machine plus "DV" is created if missing, then stt is
            // overwritten on every "DV" row of the machine, which is what GetSoBL reads back.
            sql += " INSERT INTO current.capsoct (tenmay, thangkt, namkt, stt, loaixn, maloai) ";
            sql += " SELECT '" + pTenMay.toSQL() + "DV','',''," + Ctrl.Number.ToDecimal((object)pSoBL) + ", '" + pQuyen.toSQL() + "','" + pKyHieu.toSQL() + "' ";
            sql += " WHERE NOT EXISTS(SELECT tenmay FROM current.capsoct WHERE thangkt = '' AND namkt = '' ";
            sql += "                       AND loaixn = '" + pQuyen.toSQL() + "' AND maloai = '" + pKyHieu.toSQL() + "' AND tenmay = '" + pTenMay.toSQL() + "DV' ";
            sql += "                   ) ";
            sql += ";";

            sql += " UPDATE    current.capsoct SET stt = " + Ctrl.Number.ToDecimal((object)pSoBL) + " ";
            sql += " WHERE     tenmay = '" + pTenMay.toSQL() + "DV' ";
            sql += "   AND     thangkt = '' ";
            sql += "   AND     namkt = '' ";
            sql += " ;";

            // Creates the monthly counter at 0 when it is missing and then adds one. The first
            // save of a month therefore leaves stt 1, matching the 1 that GetSTTSoCT offered
            // before any row existed.
            sql += " INSERT INTO current.capsoct (tenmay, thangkt, namkt, stt, loaixn, maloai) ";
            sql += " SELECT '" + pTenMay.toSQL() + "','" + pThangKT.toSQL() + "','" + pNamKT.toSQL() + "', 0, 'ttu','20' ";
            sql += " WHERE NOT EXISTS(SELECT tenmay FROM current.capsoct WHERE thangkt = '" + pThangKT.toSQL() + "' AND namkt = '" + pNamKT.toSQL() + "' ";
            sql += "                       AND loaixn = 'ttu' AND maloai = '20' AND tenmay = '" + pTenMay.toSQL() + "' ";
            sql += "                   ) ";
            sql += ";";

            sql += " UPDATE    current.capsoct SET stt = stt + 1 ";
            sql += " WHERE     tenmay = '" + pTenMay.toSQL() + "' ";
            sql += "   AND     thangkt = '" + pThangKT.toSQL() + "' ";
            sql += "   AND     namkt = '" + pNamKT.toSQL() + "' ";
            sql += "   AND     loaixn = 'ttu' ";
            sql += "   AND     maloai = '20' ";

            sql += ";";
            Postgres.ExecuteSQL(sql);
        }
        /// <summary>
        /// Soft-deletes a summary row by setting xoa = 1 and clears soctbltong on every active
        /// nhathuoc = 1, loaibldv = 5 row linked to it. Those rows then show up again in
        /// loadDSBienLai when pSoCTBLTong is empty. Both updates run in one transaction.
        /// </summary>
        public static void Xoa(string pSoCT, string pKyHieu, string pQuyen, string pSoBL)
        {
            sql = "";

            sql += " UPDATE current.thuchi AS tc SET xoa = 1 ";
            sql += " WHERE tc.xoa = 0 ";
            sql += "   AND tc.soct = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.mabn = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.makb = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.khct = '" + pKyHieu.toSQL() + "'";
            sql += "   AND tc.quyen = '" + pQuyen.toSQL() + "'";
            sql += "   AND tc.sobl = '" + pSoBL.toSQL() + "'";
            sql += ";";

            sql += " UPDATE current.thuchi AS tc SET soctbltong = '' ";
            sql += " WHERE tc.xoa = 0 ";
            sql += "   AND tc.soctbltong = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.nhathuoc = 1 ";
            sql += "   AND tc.loaibldv = 5 ";
            sql += ";";

            Postgres.ExecuteSQL(sql);
        }
        /// <summary>
        /// Marks the summary row as printed and adds one to solanin. The match uses the same soct =
        /// mabn = makb key plus book, series and number as Xoa, and a soft-deleted row is left
        /// untouched.
        /// </summary>
        public static void InChungTu(string pSoCT, string pKyHieu, string pQuyen, string pSoBL)
        {
            sql = "";

            sql += " UPDATE current.thuchi AS tc SET dain = 1, solanin = solanin + 1 ";
            sql += " WHERE tc.xoa = 0 ";
            sql += "   AND tc.soct = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.mabn = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.makb = '" + pSoCT.toSQL() + "'";
            sql += "   AND tc.khct = '" + pKyHieu.toSQL() + "'";
            sql += "   AND tc.quyen = '" + pQuyen.toSQL() + "'";
            sql += "   AND tc.sobl = '" + pSoBL.toSQL() + "'";
            sql += ";";

            Postgres.ExecuteSQL(sql);
        }

        /// <summary>
        /// Rewrites the editable header fields of an active summary row found only by soct, mabn
        /// and makb, since the book, series and number are among the values being replaced. Amounts
        /// and the soctbltong links on source rows are not touched.
        /// </summary>
        public static void LuuChinh(string pSoCT, string pKyHieu, string pQuyen, string pSoBL
           , string pLyDo, string pNguoiGiao, string pNguoiNhan, string pTaiKhoan
           , string pDiaChi, string pMaSoThue, string pTenDonViBN, decimal pThueSuat)
        {
            sql = "";

            sql += " UPDATE current.thuchi AS tc SET ";
            sql += "       khct = '" + pKyHieu.toSQL() + "', ";
            sql += "       quyen = '" + pQuyen.toSQL() + "', ";
            sql += "       sobl = '" + pSoBL.toSQL() + "', ";
            sql += "       lydo = '" + pLyDo.toSQL() + "', ";
            sql += "       nguoigiao = '" + pNguoiGiao.toSQL() + "', ";
            sql += "       nguoinhan = '" + pNguoiNhan.toSQL() + "', ";
            sql += "       taikhoan = '" + pTaiKhoan.toSQL() + "', ";
            sql += "       diachi = '" + pDiaChi.toSQL() + "', ";
            sql += "       masothue = '" + pMaSoThue.toSQL() + "', ";
            sql += "       tendonvibn = '" + pTenDonViBN.toSQL() + "', ";
            sql += "       thuesuat = " + pThueSuat.ToString() + " ";
            sql += " WHERE tc.xoa = 0 ";
            sql += "   AND tc.soct = '" + pSoCT.toSQL() + "' ";
            sql += "   AND tc.mabn = '" + pSoCT.toSQL() + "' ";
            sql += "   AND tc.makb = '" + pSoCT.toSQL() + "' ";

            Postgres.ExecuteSQL(sql);
        }

        /// <summary>
        /// Returns the dmquyenbl entry for a series and book, with its tuso..denso number range and
        /// loai; an empty table means the pair is not defined.
        /// </summary>
        public static DataTable GetQuyenBL(string pKyHieu, string pQuyen)
        {
            sql = "";
            sql += " SELECT    kyhieu, quyen, tuso, denso, loai ";
            sql += " FROM      current.dmquyenbl ";
            sql += " WHERE     kyhieu = '" + pKyHieu.toSQL() + "' ";
            sql += "   AND     quyen = '" + pQuyen.toSQL() + "' ";
            return Postgres.GetDataTable(sql);
        }

        /// <summary>
        /// Lists the day's active summary rows (loai 'ttu', noitru 0, nhathuoc = 1, soct = mabn =
        /// makb) for the accounting month and year, ordered by time and then number.
        /// </summary>
        public static DataTable loadDSChungTu(string pNamKT, string pThangKT, DateTime pNgayLV)
        {
            sql = "";
            sql += " SELECT    tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, dv.tendv, ";
            sql += "           tc.mabn, tc.makb, tc.madt, tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
            sql += "           tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, COALESCE(tc.loaibldv,0) as loaibldv, ";
            // When the staff join finds nothing, holot || ' ' || ten is NULL, so the comparison is
            // not true and nguoinhan is shown. A staff row with empty holot and ten gives ' ',
            // which also falls back to nguoinhan.
            sql += "           COALESCE(tc.dain,0) as dain, CASE WHEN (nv.holot || ' ' || nv.ten) <> ' ' THEN (nv.holot || ' ' || nv.ten) ELSE tc.nguoinhan END AS nguoithu, ";
            sql += "           CASE WHEN tc.noitru = 0 THEN 'Ngoại trú' ELSE 'Nội trú' END AS noitru, ";
            sql += "           CAST(0 as boolean) as chon, tc.masothue, tc.tendonvibn, tc.diachi as diachidonvibn, ";
            sql += "           COALESCE(tc.miengiam,0) as miengiam, COALESCE(tc.thatthu,0) as thatthu, COALESCE(tc.tamung,0) as tamung, ";
            sql += "           thucthubh, thucthutp, thuesuat, ptthu_bh2, thucthubh_bh2, tc.solanin, tc.phienban ";
            sql += " FROM      current.thuchi as tc ";
            sql += " LEFT JOIN current.dmnhanvien AS nv ON nv.taikhoan = tc.taikhoan ";
            sql += " LEFT JOIN current.dmdonvi AS dv ON dv.madv = tc.madv ";
            sql += " WHERE     tc.xoa = 0 ";
            sql += "   AND     tc.loai IN ('ttu') ";
            sql += "   AND     tc.noitru = 0 ";
            sql += "   AND     COALESCE(tc.nhathuoc,0) = 1 ";
            sql += "   AND     tc.thangkt = '" + pThangKT.toSQL() + "' AND tc.namkt = '" + pNamKT.toSQL() + "' ";
            // ngayct is cast to date so that any time on that day matches.
            sql += "   AND     tc.ngayct::date = " + Postgres.toCompareDate(pNgayLV);
            sql += "   AND     tc.soct = tc.mabn AND tc.soct = tc.makb ";
            sql += " ORDER BY  ngayct, soct ";
            return Postgres.GetDataTable(sql);
        }

        /// <summary>
        /// True when the row identified by all six keys already carries a summary number in
        /// soctbltong. A missing row and an empty or NULL soctbltong both make GetString return "",
        /// and both return false. The row's xoa flag is not checked.
        /// </summary>
        public static bool DaLapBLTong(string pSoCT, string pMaBN, string pMaKB, string pKyHieu, string pQuyen, string pSoBL)
        {
            sql = "";
            sql += " SELECT COALESCE(soctbltong,'') AS soctbltong FROM current.thuchi ";
            sql += " WHERE soct = '" + pSoCT.toSQL() + "' AND mabn = '" + pMaBN.toSQL() + "' AND makb = '" + pMaKB.toSQL() + "' AND khct = '" + pKyHieu.toSQL() + "' AND quyen = '" + pQuyen.toSQL() + "' AND sobl = '" + pSoBL.toSQL() + "' ";
            if(Postgres.GetString(sql) == "") return false; else return true;
        }

        /// <summary>
        /// Shared by every method of the class; each method assigns "" first, so text from the
        /// previous call is not carried over.
        /// </summary>
        private static string sql = "";
    }

    /// <summary>
    /// Keeps one static connection and builds every command on it. The helpers run raw SQL, fill
    /// DataTables, read scalars as strings, and bind named parameters by matching ':name' tokens
    /// against a method's parameter list.
    /// </summary>
    public static class Postgres
    {
        #region Khai báo biến

        /// <summary>
        /// Captured once when the class is first used, so a later reassignment of
        /// ClsConnection.conn is not seen here. Nothing in this class opens it, so it must already
        /// be open before ExecuteScalar or BeginTransaction run.
        /// </summary>
        private static NpgsqlConnection conn = LibraryApp.ClsConnection.conn;
        /// <summary>
        /// Reused by both GetString overloads; the other helpers declare their own local command
        /// instead.
        /// </summary>
        private static NpgsqlCommand cmd;
        /// <summary>
        /// Set by the two ExecuteSQL overloads that open their own transaction; the overloads
        /// taking a transaction argument use that argument instead.
        /// </summary>
        private static NpgsqlTransaction trans;
        /// <summary>
        /// The .NET date pattern; toCompareDate upper-cases it into the matching PostgreSQL
        /// template DD/MM/YYYY.
        /// </summary>
        private static string _POSTGRES_DATE = "dd/MM/yyyy";

        #endregion Khai báo biến

        #region Extension

        /// <summary>
        /// Câu lệnh so sánh ngày cho Postgres
        /// </summary>
        public static string toCompareDate(this DateTime date)
        {
            // Produces a to_date(...) SQL expression, so the value is compared as a date and its
            // time part is dropped.
            return "to_date('" + date.ToString(_POSTGRES_DATE) + "','" + _POSTGRES_DATE.ToUpper() + "')";
        }

        public static string toCompareTimeStamp(this DateTime date)
        {
            // Uses the same approach with seconds precision; .NET HH and PostgreSQL HH24 both read
            // a 24-hour clock, so the two formats line up.
            return "to_timestamp('" + date.ToString("dd/MM/yyyy HH:mm:ss") + "','DD/MM/YYYY HH24:MI:SS')";
        }

        /// <summary>
        /// Thay thế ký tự đặc biệt là xem như string bình thường.
        /// </summary>
        public static string toSQL(this string text)
        {
            // Null and empty both return "", so callers can pass null fields without a check.
            // Otherwise each ' becomes '', so a'b becomes a''b and stays inside the surrounding
            // quoted literal. No other characters are changed.
            if (text == null || text == string.Empty) return "";

            return text.Replace(@"'", @"''");
        }

        #endregion Extension

        #region Thuộc tính

        /// <summary>
        /// Ngày hệ thống
        /// </summary>
        public static DateTime DATESYS
        {
            get
            {
                // Reads the database server's clock, not the local machine's, over the shared
                // connection.
                NpgsqlCommand cmd = new NpgsqlCommand(@"select CURRENT_TIMESTAMP", conn);
                return Convert.ToDateTime(cmd.ExecuteScalar());
            }
        }

        #endregion Thuộc tính

        #region Hàm

        /// <summary>
        /// Chuyển đổi hình sang Base64
        /// </summary>
        private static string ImageToBase64String(System.Drawing.Image image)
        {
            // Writes the image in its own raw format. An image built in memory reports MemoryBmp,
            // which has no encoder, so it is written as PNG instead. A null image returns "".
            if (image == null) return string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, image.RawFormat.Guid == System.Drawing.Imaging.ImageFormat.MemoryBmp.Guid ? System.Drawing.Imaging.ImageFormat.Png : image.RawFormat);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Get all types in namespace
        /// </summary>
        private static Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {
            // The namespace comparison is exact and case-sensitive.
            return assembly.GetTypes().Where(t => String.Equals(t.Namespace, nameSpace, StringComparison.Ordinal)).ToArray();
        }

        #endregion Hàm

        /// <summary>
        /// Thực thi câu lệnh SQL trả về DataTable
        /// </summary>
        public static DataTable GetDataTable(string sSQL)
        {
            // DataAdapter.Fill opens a closed connection for the call and closes it again. A query
            // with no rows still leaves a table with its columns, which loadDSNhanVien relies on.
            DataTable dt = new DataTable();
            NpgsqlDataAdapter adpt = new NpgsqlDataAdapter();
            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
            try
            {
                adpt.SelectCommand = cmd;
                adpt.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Thực thi câu lệnh SQL trả về DataTable, có truyền tham số
        /// </summary>
        public static DataTable GetDataTable(string sSQL, string pClassName, string pMethodsName, params object[] parameters)
        {
            // parameters must follow the order of the parameters of method pMethodsName in class
            // pClassName, whose names SetPARA matches against the ':name' placeholders.
            DataTable dt = new DataTable();
            NpgsqlDataAdapter adpt = new NpgsqlDataAdapter();
            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);

            // Tham số
            SetPARA(cmd, pClassName, pMethodsName, parameters);
            try
            {
                adpt.SelectCommand = cmd;
                adpt.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Thực thi câu lệnh SQL trả về String
        /// </summary>
        public static string GetString(string sSQL)
        {
            // Returns the first column of the first row as text. No rows (null) and a NULL value
            // (DBNull, whose ToString is "") both give "", so callers cannot tell the two apart.
            try
            {
                cmd = new NpgsqlCommand(sSQL, conn);
                return cmd.ExecuteScalar()?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Thực thi câu lệnh SQL trả về String, có truyền tham số
        /// </summary>
        public static string GetString(string sSQL, string pClassName, string pMethodsName, params object[] parameters)
        {
            // Behaves like GetString(string) but binds placeholders through SetPARA first, and it
            // also shares the static cmd field.
            try
            {
                cmd = new NpgsqlCommand(sSQL, conn);

                // Tham số
                SetPARA(cmd, pClassName, pMethodsName, parameters);
                return cmd.ExecuteScalar()?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Thực thi câu lệnh SQL
        /// </summary>
        public static void ExecuteSQL(string sSQL)
        {
            // PostgreSQL refuses CREATE DATABASE inside a transaction block, so text containing
            // that phrase (case-sensitive) runs alone without one. Everything else runs as one
            // command in a new transaction: it commits when the whole batch succeeds and otherwise
            // rolls back and rethrows. This is why callers pack several statements into one
            // string.
            if (sSQL.Contains("CREATE DATABASE"))
            {
                NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return;
            }
            trans = conn.BeginTransaction();
            NpgsqlCommand excute_command = new NpgsqlCommand(sSQL, conn);
            excute_command.Transaction = trans;
            try
            {
                excute_command.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Thực hiện câu lệnh, có truyền tham số.
        /// </summary>
        public static void ExecuteSQL(string sSQL, string pClassName, string pMethodsName, params object[] parameters)
        {
            // Behaves like ExecuteSQL(string) but binds placeholders inside the try, so a binding
            // failure also rolls back the transaction.
            trans = conn.BeginTransaction();
            NpgsqlCommand excute_command = new NpgsqlCommand(sSQL, conn);
            excute_command.Transaction = trans;
            try
            {
                SetPARA(excute_command, pClassName, pMethodsName, parameters);
                excute_command.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Thực hiện câu lệnh, có truyền tham số, có NpgsqlTransaction
        /// </summary>
        public static void ExecuteSQL(string sSQL, string pClassName, string pMethodsName, NpgsqlTransaction trans, params object[] parameters)
        {
            // Runs inside the caller's transaction and leaves commit or rollback to the caller;
            // the trans argument hides the static field of the same name.
            NpgsqlCommand excute_command = new NpgsqlCommand(sSQL, conn);
            SetPARA(excute_command, pClassName, pMethodsName, parameters);
            excute_command.Transaction = trans;
            try
            {
                excute_command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Thực hiện câu lệnh, có NpgsqlTransaction
        /// </summary>
        public static void ExecuteSQL(string sSQL, NpgsqlTransaction trans)
        {
            // Same as above without parameters; a failure is rethrown without a rollback, so the
            // caller must roll back.
            NpgsqlCommand excute_command = new NpgsqlCommand(sSQL, conn);
            excute_command.Transaction = trans;
            try
            {
                excute_command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Thêm tham số cho câu lệnh SQL
        /// </summary>
        public static void SetPARA(NpgsqlCommand pCMD, string pClassName, string pMethodsName, params object[] parameters)
        {
            // Finds the class to read parameter names from. The first loop keeps the types of the
            // first loaded assembly that has any type whose namespace is spelt exactly like
            // pClassName. The second loop picks from those the type whose name equals pClassName
            // ignoring case. If none matches, no parameters are added.
            Type[] list = GetTypesInNamespace(Assembly.GetExecutingAssembly(), ""); ;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                list = GetTypesInNamespace(asm, pClassName);
                if (list.Length != 0)
                {
                    break;
                }
            }
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i].Name.ToUpper() == pClassName.ToUpper())
                {
                    // GetMethod(string) looks only at public methods and throws when the name is
                    // overloaded. Each parameter name is stored upper-cased with its position,
                    // which becomes the index into parameters, so values must follow the method's
                    // parameter order.
                    ParameterInfo[] methodParams = list[i].GetMethod(pMethodsName).GetParameters();
                    // '::' casts become '_' so they do not count as placeholders, and spaces are
                    // put before ';' and ',' so a name ends there. Splitting on ':' then leaves
                    // each placeholder name at the start of a piece. For example, "WHERE a =
                    // :pMaBN, b = :pTen;" gives pieces starting "pMaBN ," and "pTen ;".
                    var paras = pCMD.CommandText.Replace("::", "_").Replace(";", " ;").Replace(",", " ,").Split(':');
                    Hashtable ht = new Hashtable();
                    foreach (ParameterInfo info in methodParams)
                    {
                        if (!ht.ContainsKey(info.Name)) ht.Add(info.Name.ToUpper(), info.Position);
                    }
                    if (paras != null && paras.Length > 0)
                    {
                        string param = "";
                        for (int j = 0; j < paras.Length; j++)
                        {
                            // The name ends at the first whitespace, then stray ',' and ')' are
                            // dropped and leading non-alphanumerics removed, so "pTen)" yields
                            // pTen. Pieces that match no method parameter, such as the text before
                            // the first colon, are ignored.
                            int sep = paras[j].IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
                            param = sep >= 0 ? paras[j].Remove(sep) : paras[j];
                            param = param.Replace(",", "");
                            param = param.Replace(")", "");
                            param = System.Text.RegularExpressions.Regex.Replace(param, "^[^A-Za-z0-9]*", "");
                            if (ht.ContainsKey(param.ToUpper()))
                            {
                                int index = Convert.ToInt32(ht[param.ToUpper()]);
                                // A null value is bound as DBNull. Otherwise the runtime type name
                                // picks the database type: Bitmap or Image as base64 Varchar,
                                // DateTime as Date, String as Varchar, and any other type, such as
                                // int or decimal, as Numeric.
                                if (parameters[index] == null) { pCMD.Parameters.Add(new NpgsqlParameter(param, DBNull.Value)); continue; }
                                switch (parameters[index].GetType().Name.ToUpper())
                                {
                                    case "BITMAP":
                                        pCMD.Parameters.Add(new NpgsqlParameter(param, NpgsqlDbType.Varchar)).Value =
                                            ImageToBase64String((System.Drawing.Image)parameters[index]);
                                        break;

                                    case "IMAGE":
                                        pCMD.Parameters.Add(new NpgsqlParameter(param, NpgsqlDbType.Varchar)).Value =
                                            ImageToBase64String((System.Drawing.Image)parameters[index]);
                                        break;

                                    case "DATETIME":
                                        pCMD.Parameters.Add(new NpgsqlParameter(param, NpgsqlDbType.Date)).Value =
                                            parameters[index];
                                        break;

                                    case "STRING":
                                        pCMD.Parameters.Add(new NpgsqlParameter(param, NpgsqlDbType.Varchar)).Value =
                                            parameters[index];
                                        break;

                                    default:
                                        pCMD.Parameters.Add(new NpgsqlParameter(param, NpgsqlDbType.Numeric)).Value =
                                            parameters[index];
                                        break;
                                }
                            }
                        }
                    }
                    // Stops after the first type whose name matches.
                    break;
                }
            }
        }
    }
}
