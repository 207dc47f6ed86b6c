/*
 * Writes a patient's advance and refund receipts to PostgreSQL through Npgsql, inside a
 * transaction the caller supplies. CapNhatTUThuChi inserts or updates the receipt row in
 * current.thuchi, choosing by the form state held on the entity's TamUng. CapNhatCongNoTU keeps a
 * running balance per patient key in current.congnotu and appends a movement row to
 * current.pscongnotu. Both methods first store the cast entity in the shared cphibenhnhan field
 * and run on the shared conn connection, so that field holds the last entity passed until the next
 * call. A database error is logged with the entity and rethrown; neither method commits or rolls
 * back, leaving that to the caller that owns the transaction.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Npgsql;
using NpgsqlTypes;
using OTH.Adapter;
using OTH.Common;
using OTH;
using OTH.Common.Gas;
using OTH.Entity;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Saves one receipt as a single statement: a new row when the form state is Them, or an
        /// in-place update of the matching row when it is Chinh. The cast throws
        /// InvalidCastException before any SQL runs if the entity is not a CPhiBenhNhan.
        /// </summary>
        public void CapNhatTUThuChi(IEntity entity, NpgsqlTransaction trans)
        {
            // cast entity
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            // Write SQL
            string str = "";
            // New receipt path. The column list and the placeholder list are kept in the same
            // order, 47 names each; a column added to one must be added to the other and given a
            // parameter below.
            if (cphibenhnhan.TamUng.vStatusForm == HosFees.DataAccess.Entities.TamUng.StatusTUForm.Them)
            {
                // A fresh random pay_qrid of PAY_QRID_LENGTH characters is written into the entity
                // itself before the insert, so the caller can read the generated value afterwards;
                // the update path changes neither the stored value nor the entity's value.
                cphibenhnhan.ChungTuV2.Pay_qrid = ClsExtensionMethods.RandomString(PAY_QRID_LENGTH);
                str = "";
                str += " INSERT INTO  current.thuchi ";
                str += "           (soct, loai, khct, ngayct, quyen, sobl, ";
                str += "           mabn, makb, madt, noitru, madv, maphong, ";
                str += "           lydo, nguoigiao, nguoinhan, tongtien, ptthu, thucthu, thucthuct, psmato, psdabaocao, ";
                str += "           taikhoan, tenmay, thangkt, namkt, xoa, diachi, masothue, tendonvibn, phienban, ";
                str += "           miengiam, thatthu, tuoi, dvttuoi, psptthu, psvanchuyen, dain, thucthubh, thucthutp, ";
                str += "           thuesuat, loaibldv, tachhd, ptthu_bh2, psvanchuyen_bh2, solanin, hinhthucthanhtoan, ";
                str += "           pay_qrid) ";
                str += " VALUES    (";
                str += "           :soct, :loai, :khct, :ngayct, :quyen, :sobl, ";
                str += "           :mabn, :makb, :madt, :noitru, :madv, :maphong, ";
                str += "           :lydo, :nguoigiao, :nguoinhan, :tongtien, :ptthu, :thucthu, :thucthuct, :psmato, :psdabaocao, ";
                str += "           :taikhoan, :tenmay, :thangkt, :namkt, :xoa, :diachi, :masothue, :tendonvibn, :phienban,";
                str += "           :miengiam, :thatthu, :tuoi, :dvttuoi, :psptthu, :psvanchuyen, :dain, :thucthubh, :thucthutp, ";
                str += "           :thuesuat, :loaibldv, :tachhd, :ptthu_bh2, :psvanchuyen_bh2, :solanin, :hinhthucthanhtoan, ";
                str += "           :pay_qrid)";
            }
            else if (cphibenhnhan.TamUng.vStatusForm == HosFees.DataAccess.Entities.TamUng.StatusTUForm.Chinh)
            {
                // Edit path. The row is found by soct, makb, mabn, loai and thangkt, which are
                // never changed here, so changing one of them on the entity makes the update match
                // a different row or none; a zero-row update raises no error, and the count
                // ExecuteNonQuery returns is discarded.
                str = "";
                str += " UPDATE    current.thuchi ";
                str += " SET       quyen = :quyen, khct = :khct, sobl = :sobl, ";
                str += "           lydo = :lydo, nguoigiao = :nguoigiao, nguoinhan = :nguoinhan, ";
                str += "           tongtien = :tongtien, ptthu = :ptthu, thucthu = :thucthu, thucthuct = :thucthuct, psmato = :psmato, psdabaocao = :psdabaocao, ";
                str += "           taikhoan = :taikhoan, tenmay = :tenmay, ";
                str += "           diachi = :diachi, masothue = :masothue, tendonvibn = :tendonvibn, phienban = :phienban, ";
                str += "           miengiam = :miengiam, thatthu = :thatthu, ";
                str += "           tuoi = :tuoi, dvttuoi = :dvttuoi, psptthu = :psptthu, psvanchuyen = :psvanchuyen, dain = :dain, ";
                str += "           thucthubh = :thucthubh, thucthutp = :thucthutp, thuesuat = :thuesuat, tachhd = :tachhd, ";
                // solanin is counted up from the stored value, cast to numeric before adding 1,
                // rather than taken from the entity. Example: a stored 2 becomes 3 on this edit,
                // whatever the entity's SoLanIn holds.
                str += "           ptthu_bh2 = :ptthu_bh2, psvanchuyen_bh2 = :psvanchuyen_bh2, solanin = ((solanin::numeric)+1), ";
                str += "           hinhthucthanhtoan = :hinhthucthanhtoan ";
                str += " WHERE     soct = :soct ";
                str += "   AND     makb = :makb ";
                str += "   AND     mabn = :mabn ";
                str += "   AND     loai = :loai";
                // ngayct, madt, noitru, madv, maphong, namkt, xoa, loaibldv and pay_qrid are left
                // out of the SET list, so an edit keeps the values written at insert time.
                str += "   AND     thangkt = :thangkt;";

            }
            // SQL Command
            NpgsqlCommand cmd = new NpgsqlCommand(str, conn);
            // One parameter list serves both statements; the insert references all of these names,
            // while the update references only a subset.
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.KHCT;
            // ngayct comes from GetDateTimeSys, not from the entity, so the receipt date is the
            // time of saving; only the insert writes it.
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlDbType.Timestamp)).Value = GetDateTimeSys();
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // makb holds the entity's Makb only when V_frm is 0; any other V_frm stores Maba in
            // that column. Example: V_frm 1 gives makb = Maba and noitru = 1, while V_frm 2 gives
            // makb = Maba but noitru = 0.
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDT;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaPhong;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("psmato", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PSMaTo;
            cmd.Parameters.Add(new NpgsqlParameter("psdabaocao", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PSDaBaoCao;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Xoa;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThatThu;
            // Ages above 1000 are written as 0; 1000 itself is kept. Example: Tuoi 1500 stores 0,
            // Tuoi 35 stores 35.
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000 ? 0 : cphibenhnhan.ChungTuV2.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("loaibldv", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.LoaiBLDV;
            cmd.Parameters.Add(new NpgsqlParameter("tachhd", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TachHD;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Ptthu_BH2;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSVanChuyen_BH2;
            // Used by the insert only; the update computes solanin in SQL from the stored value.
            cmd.Parameters.Add(new NpgsqlParameter("solanin", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.SoLanIn;
            cmd.Parameters.Add(new NpgsqlParameter("hinhthucthanhtoan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.HinhThucThanhToan;
            cmd.Parameters.Add(new NpgsqlParameter("pay_qrid", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Pay_qrid;
            // Attaching the caller's transaction makes this write commit or roll back together
            // with the caller's other work on conn.
            cmd.Transaction = trans;

            try
            {
                // Execute command
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The StackFrame built here names this method, so the log records which write
                // failed along with the entity; the exception LogException returns is thrown, so
                // the caller still sees the failure.
                throw CommonMethod.LogException(ex, (new StackFrame()).GetMethod(), new Object[] { entity });
            }
        }
        /// <summary>
        /// Posts one advance or refund to the running balance of a patient key and records it as a
        /// movement, as three statements sent in one command so they share the caller's
        /// transaction.
        /// </summary>
        public void CapNhatCongNoTU(IEntity entity, NpgsqlTransaction trans)
        {
            // cast entity
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;

            // Write SQL
            string str = "";

            // Creates the balance row for the key (mabn, makb, maba, noitru) only when none exists
            // yet, so the UPDATE below finds a row on the first receipt for a key. The COALESCE
            // calls let stored NULLs match empty-string parameters and a NULL noitru match 0, so
            // such a row is found instead of a second one being inserted.
            str += " INSERT INTO current.congnotu (mabn, makb, maba, noitru, tuoi, dvttuoi) ";
            str += " SELECT :mabn, :makb, :maba, :noitru, :tuoi, :dvttuoi ";
            str += " WHERE NOT EXISTS ( ";
            str += "   SELECT  mabn, makb, maba FROM current.congnotu ";
            str += "   WHERE   COALESCE(mabn,'') = :mabn AND COALESCE(makb,'') = :makb AND COALESCE(maba,'') = :maba ";
            str += "      AND  COALESCE(noitru,0) = :noitru ";
            str += " ); ";

            // Must run after the insert above. Inside SET every column reference reads the value
            // from before this update, so cuoiky repeats the additions instead of reading the new
            // tamung and hoanung. Example: dauky 100, tamung 500, hoanung 50 and an advance of 200
            // give tamung 700, hoanung 50 and cuoiky 100 + 700 - 50 = 750.
            str += " UPDATE current.congnotu SET ";
            str += "   tamung = tamung + :tamung, ";
            str += "   hoanung = hoanung + :hoanung, ";
            str += "   cuoiky = dauky + (tamung + :tamung) - (hoanung + :hoanung), ";
            // Age fields are overwritten with this receipt's values on every post.
            str += "   tuoi = :tuoi, dvttuoi = :dvttuoi ";
            str += " WHERE  COALESCE(mabn,'') = :mabn AND COALESCE(makb,'') = :makb AND COALESCE(maba,'') = :maba ";
            str += "   AND  COALESCE(noitru,0) = :noitru; ";

            // Appends one movement row per call with no existence check, so calling this twice for
            // the same receipt posts the amount twice, both to the balance and to the movement
            // history.
            str += " INSERT INTO current.pscongnotu(  mabn,  makb,  maba,  noitru, ";
            str += "   soct,  ngayct,  loai,  tamung,  hoanung,  thangkt,  namkt,  namthang) ";
            str += " VALUES (  :mabn,  :makb,  :maba,  :noitru, ";
            str += "   :soct,  :ngayct,  :loai,  :tamung,  :hoanung,  :thangkt,  :namkt,  :namthang); ";

            // SQL Command
            NpgsqlCommand cmd = new NpgsqlCommand(str, conn);
            // The full receipt field list is bound as in CapNhatTUThuChi, though these statements
            // reference only mabn, makb, maba, noitru, soct, ngayct, loai, thangkt, namkt, tuoi,
            // dvttuoi, tamung, hoanung and namthang.
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.KHCT;
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlDbType.Timestamp)).Value = GetDateTimeSys();
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // makb follows the same V_frm rule as the receipt row; for any V_frm other than 0,
            // both makb and maba carry Maba.
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Maba;
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDT;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaPhong;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("psmato", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PSMaTo;
            cmd.Parameters.Add(new NpgsqlParameter("psdabaocao", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PSDaBaoCao;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Xoa;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThatThu;
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000 ? 0 : cphibenhnhan.ChungTuV2.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("loaibldv", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.LoaiBLDV;
            cmd.Parameters.Add(new NpgsqlParameter("tachhd", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TachHD;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Ptthu_BH2;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSVanChuyen_BH2;
            cmd.Parameters.Add(new NpgsqlParameter("solanin", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.SoLanIn;
            // The amount is an advance or a refund by the form the receipt is saved from.
            cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = cphibenhnhan.TamUng.vForm == HosFees.DataAccess.Entities.TamUng.TUForm.TamUng ? cphibenhnhan.ChungTuV2.ThucThu : 0;
            // At most one of tamung and hoanung is nonzero per call. A vForm that is neither
            // leaves both at 0, so the balance is unchanged and only the age fields and a zero
            // movement row are written. Example: a refund with ThucThu 300 binds tamung 0 and
            // hoanung 300.
            cmd.Parameters.Add(new NpgsqlParameter("hoanung", NpgsqlDbType.Numeric)).Value = cphibenhnhan.TamUng.vForm == HosFees.DataAccess.Entities.TamUng.TUForm.HoanUng ? cphibenhnhan.ChungTuV2.ThucThu : 0;
            // namthang is Convert.ToDecimal of NamKT + ThangKT. This conversion runs before the
            // try block, so a value it cannot convert throws directly without passing through
            // LogException.
            cmd.Parameters.Add(new NpgsqlParameter("namthang", NpgsqlDbType.Numeric)).Value = Convert.ToDecimal(cphibenhnhan.ChungTuV2.NamKT + cphibenhnhan.ChungTuV2.ThangKT);
            // Joins the caller's transaction, so all three statements commit or roll back with the
            // rest of the caller's work.
            cmd.Transaction = trans;

            try
            {
                // Execute command
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Same logging and rethrow as CapNhatTUThuChi, with this method named in the log;
                // a failure in any of the three statements surfaces here.
                throw CommonMethod.LogException(ex, (new StackFrame()).GetMethod(), new Object[] { entity });
            }
        }
    }
}
