/*
 * Writes and reads rows of the current.thuchi table for a ChungTu entity. All work runs on one
 * shared Npgsql connection, and rows are returned as DataTables. Insert, Delete and Update each
 * come in two forms: one opens, commits or rolls back its own transaction, and the other enlists
 * in a transaction the caller passes in and leaves the commit to the caller. Deleting only sets
 * xoa = 1. Every reader except GetSoBLTheoQuyen then keeps only rows with xoa = 0, so a deleted
 * row still exists in the table. Comma-separated type lists pass through TachDanhSachLoai into a
 * varchar array that the SQL matches with ANY. Instance fields such as cmd, da and dt are
 * overwritten by each call.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using System.Data;
using LibraryApp;
using OTH.Common;

using HosFees.DataAccess.Entities;
using OTH.ClsPostgres;

namespace HosFees.DataAccess.Adapters
{
    /// <summary>
    /// Each writer takes an IEntity and casts it to the entities ChungTu type, so passing any other
    /// entity type throws InvalidCastException at that cast. Every public method replaces cmd, and
    /// the self-transacting writers also replace trans. An instance therefore holds the working
    /// state of its latest call only, and two overlapping calls on one instance would overwrite
    /// each other's command.
    /// </summary>
    public class ChungTu
    {
        /// <summary>
        /// Read from ClsConnection.conn once, when the object is constructed, and every command
        /// here is created on it. Writers call BeginTransaction and ExecuteNonQuery on it directly,
        /// and neither of those opens a closed connection, so it has to be open before a writer
        /// runs.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Holds the transaction begun by Insert, Delete, Update, UpdateThuTuDo or Print when they
        /// are called without a transaction argument. It is committed or rolled back within that
        /// same call and is not read by any other method. The overloads that take a transaction
        /// argument leave this field alone.
        /// </summary>
        private NpgsqlTransaction trans;
        private NpgsqlCommand cmd;
        /// <summary>
        /// Replaced with a fresh adapter by each DataTable reader except GetSoBLTheoQuyen.
        /// GetChungTuTamUngNoiTru points it at a second SelectCommand halfway through its work.
        /// </summary>
        private NpgsqlDataAdapter da;
        /// <summary>
        /// Each reader assigns a new DataTable here and returns that same object. A table returned
        /// earlier is not refilled by a later call, but after that call this field points at the
        /// newer table.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// Typed view of the entity passed to the latest writer. It is read only while that call
        /// binds its parameters.
        /// </summary>
        private HosFees.DataAccess.Entities.ChungTu chungtu;

        /// <summary>
        /// Inserts one row holding every column this class maps and commits it in a transaction of
        /// its own. On an NpgsqlException it rolls back and rethrows, so the caller still sees the
        /// failure. Compared with the overload that takes a transaction, it also writes tamung,
        /// nhathuoc, thucthu_thuong, thucthu_dichvu and loaikh, and it sets solanin to 0.
        /// </summary>
        public void Insert(IEntity entity)
        {
            // Npgsql allows one open transaction per connection. Calling this overload while a
            // caller already holds a transaction on conn therefore fails here, before any SQL
            // runs.
            trans = conn.BeginTransaction();
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;

            // The column name sits in one variable and is spliced into the column list, into the
            // ":thucthu_dichvunt" placeholder and into the parameter name further down. Changing
            // it here keeps all three in step.
            string loKhamChuaBenh = "thucthu_dichvunt";
            // Placeholders are matched to parameters by name, but columns are paired with values
            // by position. The VALUES list must keep exactly the order of the column list. solanin
            // gets the literal 0 rather than a placeholder, so a new row starts its counter at 0
            // and the first Print raises it to 1.
            string comm = " INSERT INTO current.thuchi" +
                "(soct, loai, khct, ngayct, quyen, sobl, " +
                " mabn, makb, madt, noitru, madv, maphong, " +
                " lydo, nguoigiao, nguoinhan, tongtien, ptthu, thucthu, thucthuct, " +
                " taikhoan, tenmay, thangkt, namkt, xoa, diachi, masothue, tendonvibn, phienban, " +
                " miengiam, thatthu, tamung, tuoi, dvttuoi, psptthu, psvanchuyen, dain, thucthubh, thucthutp, " +
                " thuesuat, solanin, nhathuoc,hinhthucthanhtoan," + loKhamChuaBenh + ", thucthu_thuong, " +
                " thucthu_dichvu, " +
                " hddt_dvt, " +
                " hddt_dongia, " +
                " hddt_soluong, " +
                " loaikh, " +
                " thucthu_tienich " +
                " )" +
                " VALUES(:soct, :loai, :khct, :ngayct, :quyen, :sobl, " +
                " :mabn, :makb, :madt, :noitru, :madv, :maphong, " +
                " :lydo, :nguoigiao, :nguoinhan, :tongtien, :ptthu, :thucthu, :thucthuct, " +
                " :taikhoan, :tenmay, :thangkt, :namkt, :xoa, " +
                " :diachi, :masothue, :tendonvibn, :phienban, " +
                " :miengiam, :thatthu, :tamung, :tuoi, :dvttuoi, :psptthu, :psvanchuyen, :dain, " +
                " :thucthubh, :thucthutp, :thuesuat, 0, :nhathuoc,:hinhthucthanhtoan,:" + loKhamChuaBenh + ", " +
                " :thucthu_thuong, " +
                " :thucthu_dichvu, " +
                " :hddt_dvt, " +
                " :hddt_dongia, " +
                " :hddt_soluong, " +
                " :loaikh, " +
                " :thucthu_tienich " +
                " )";
            // Each parameter name is its placeholder without the colon. Because binding is by
            // name, the order of the Add calls does not matter; the hddt parameters, for example,
            // are added in a different order from their columns.
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.KHCT;
            // NgayCT is sent as a Timestamp, so its time-of-day part is stored as well.
            // GetChungTuTrungID later sorts on ngayct::date, which drops that part.
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = chungtu.NgayCT;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaDT;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.NoiTru;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaDV;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaPhong;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Xoa;
            // Picks DiaChiDVBN unless IsEmpty reports it empty, and falls back to DiaChi
            // otherwise. Example: DiaChiDVBN "" with DiaChi "X" stores "X"; DiaChiDVBN "B" with
            // DiaChi "A" stores "B". The transactional Insert gives priority the other way round.
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChiDVBN.IsEmpty() ? chungtu.DiaChi : chungtu.DiaChiDVBN;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("hinhthucthanhtoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.HinhThucThanhToan;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThatThu;
            cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.TamUng;
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("nhathuoc", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.NhaThuoc;
            // Bound under the same variable used in the SQL text, so the name matches the
            // ":thucthu_dichvunt" placeholder. The value comes from ThucThu_DichVuNT.
            cmd.Parameters.Add(new NpgsqlParameter(loKhamChuaBenh, NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_DichVuNT;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu_thuong", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_Thuong;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu_dichvu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_DichVu;

            // LoaiKH passes through toDecimalForce0 before it is bound as Numeric. Only this
            // method and UpdateThuTuDo write the loaikh column.
            cmd.Parameters.Add(new NpgsqlParameter("loaikh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.LoaiKH.toDecimalForce0();

            cmd.Parameters.Add(new NpgsqlParameter("hddt_dongia", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.hddt_dongia;
            cmd.Parameters.Add(new NpgsqlParameter("hddt_soluong", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.hddt_soluong;
            cmd.Parameters.Add(new NpgsqlParameter("hddt_dvt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.hddt_dvt;

            cmd.Parameters.Add(new NpgsqlParameter("thucthu_tienich", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_TienIch;
            // Enlisting the command in trans is what lets the Rollback in the catch block undo the
            // insert.
            cmd.Transaction = trans;

            try
            {
                // Commit runs only after ExecuteNonQuery returns, so a failed insert never reaches
                // it.
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                // Only an NpgsqlException leads to this rollback. The same exception object is
                // then thrown on to the caller.
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Inserts a row inside the caller's transaction and neither commits nor rolls back. On an
        /// NpgsqlException it rethrows and leaves the transaction open for the caller to end. The
        /// row exists for others only once the caller commits. Its column list leaves out tamung,
        /// solanin, nhathuoc, thucthu_thuong, thucthu_dichvu and loaikh, so those columns take
        /// whatever the table gives them by default.
        /// </summary>
        public void Insert(IEntity entity, NpgsqlTransaction pTrans)
        {
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;

            string loKhamChuaBenh = "thucthu_dichvunt";
            // The same positional pairing rule holds here: the n-th column in the list receives
            // the n-th placeholder in VALUES. Adding a column means inserting it at the same
            // position in both lists and binding a parameter of that name.
            string comm = " INSERT INTO current.thuchi(soct, loai, khct, ngayct, quyen, sobl,  mabn, makb, madt, noitru, madv, maphong,  lydo, nguoigiao, nguoinhan, tongtien, ptthu, thucthu, thucthuct,  taikhoan, tenmay, thangkt, namkt, xoa, diachi, masothue, tendonvibn, phienban,  miengiam, thatthu, tuoi, dvttuoi, psptthu, psvanchuyen, dain, thucthubh, thucthutp,  thuesuat, hinhthucthanhtoan," + loKhamChuaBenh + ",  hddt_dvt,  hddt_dongia,  hddt_soluong,  thucthu_tienich ) VALUES(:soct, :loai, :khct, :ngayct, :quyen, :sobl,  :mabn, :makb, :madt, :noitru, :madv, :maphong,  :lydo, :nguoigiao, :nguoinhan, :tongtien, :ptthu, :thucthu, :thucthuct,  :taikhoan, :tenmay, :thangkt, :namkt, :xoa,  :diachi, :masothue, :tendonvibn, :phienban,  :miengiam, :thatthu, :tuoi, :dvttuoi, :psptthu, :psvanchuyen, :dain,  :thucthubh, :thucthutp, :thuesuat, :hinhthucthanhtoan,:" + loKhamChuaBenh + ",  :hddt_dvt,  :hddt_dongia,  :hddt_soluong,  :thucthu_tienich  )";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.KHCT;
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = chungtu.NgayCT;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaDT;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.NoiTru;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaDV;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaPhong;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Xoa;
            // Priority is reversed compared with the other Insert: DiaChi wins unless IsEmpty
            // reports it empty, and only then is DiaChiDVBN used. Example: DiaChi "A" with
            // DiaChiDVBN "B" stores "A" here, while the self-transacting Insert would store "B".
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChi.IsEmpty() ? chungtu.DiaChiDVBN : chungtu.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("hinhthucthanhtoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.HinhThucThanhToan;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThatThu;
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter(loKhamChuaBenh, NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_DichVuNT;

            cmd.Parameters.Add(new NpgsqlParameter("hddt_dongia", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.hddt_dongia;
            cmd.Parameters.Add(new NpgsqlParameter("hddt_soluong", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.hddt_soluong;
            cmd.Parameters.Add(new NpgsqlParameter("hddt_dvt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.hddt_dvt;

            cmd.Parameters.Add(new NpgsqlParameter("thucthu_tienich", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_TienIch;
            // The command runs in pTrans, so a later rollback by the caller also removes this row.
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Soft-deletes by setting xoa = 1 and stamping ngayxoa on every row that matches soct,
        /// makb, loai and mabn, and commits in its own transaction. The readers then skip the row,
        /// but it stays in the table and still shows up in GetSoBLTheoQuyen.
        /// </summary>
        public void Delete(IEntity entity)
        {
            trans = conn.BeginTransaction();
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;

            // comm1 holds an optional SET fragment. Both branches below overwrite the initial
            // single space.
            string comm1 = " ";

            // The comparison is with "" exactly, so a null TaiKhoan takes the else branch.
            // Example: TaiKhoan "" gives "SET xoa = 1, ngayxoa = :ngayxoa  WHERE ..." with five
            // parameters; TaiKhoan "abc" appends ",taikhoan = :taikhoan" and binds a sixth.
            if (chungtu.TaiKhoan == "")
            {
                comm1 = "";
            }
            else
            {
                comm1 = " ,taikhoan = :taikhoan ";
            }
            string comm = " UPDATE current.thuchi " +
                " SET xoa = 1, ngayxoa = :ngayxoa " + comm1 +
                " WHERE soct = :soct " +
                "   AND makb = :makb " +
                "   AND loai = :loai " +
                "   AND mabn = :mabn ";
                cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngayxoa", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = chungtu.NgayXoa;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            // The parameter is added under the same test that added the placeholder, so the bound
            // parameters and the SQL text agree in both branches.
            if (comm1 != "")
            {
                cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TaiKhoan;
            }

            cmd.Transaction = trans;

            try
            {
                // The match count is not read. When no row matches, zero rows change and the
                // transaction still commits without an error.
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Soft-deletes inside the caller's transaction. Besides xoa and ngayxoa it also writes
        /// phienban, and it never writes taikhoan. The row is matched on the same four columns as
        /// the other Delete.
        /// </summary>
        public void Delete(IEntity entity, NpgsqlTransaction transs)
        {
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;
            string strSql = " UPDATE current.thuchi " +
                " SET xoa = 1, ngayxoa = :ngayxoa, phienban = :phienban " +
                " WHERE soct = :soct " +
                "   AND makb = :makb " +
                "   AND loai = :loai " +
                "   AND mabn = :mabn ";
            cmd = new NpgsqlCommand(strSql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngayxoa", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = chungtu.NgayXoa;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.PhienBan;

            cmd.Transaction = transs;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                // Unlike the Insert and Update overloads that take a transaction, this one rolls
                // back the caller's transaction itself before rethrowing. All earlier work in
                // transs is undone, and the caller gets back a transaction that has already ended.
                transs.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Rewrites the text and amount columns of the rows matching soct, makb, loai and thangkt,
        /// in a transaction of its own. mabn is not part of the match, so every row sharing those
        /// four values changes. ngayct, noitru, nhathuoc, tamung, loaikh, the hddt columns and
        /// thucthu_tienich are left as they were.
        /// </summary>
        public void Update(IEntity entity)
        {
            trans = conn.BeginTransaction();
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;

            string loKhamChuaBenh = "thucthu_dichvunt";
            // thangkt is compared as text. A row stored under a different month string than the
            // entity's ThangKT, for example "7" against "07", is not updated.
            string comm = " UPDATE current.thuchi " +
                " SET quyen = :quyen, khct = :khct, sobl = :sobl, " +
                "          lydo = :lydo, nguoigiao = :nguoigiao, nguoinhan = :nguoinhan, " +
                "          tongtien = :tongtien, ptthu = :ptthu, thucthu = :thucthu, thucthuct = :thucthuct, " +
                "          taikhoan = :taikhoan, tenmay = :tenmay, " +
                "          diachi = :diachi, masothue = :masothue, tendonvibn = :tendonvibn, phienban = :phienban, " +
                "          miengiam = :miengiam, thatthu = :thatthu, " +
                "          tuoi = :tuoi, dvttuoi = :dvttuoi, psptthu = :psptthu, psvanchuyen = :psvanchuyen, dain =:dain, " +
                "          thucthubh = :thucthubh, thucthutp = :thucthutp, thuesuat = :thuesuat, " +
                "          hinhthucthanhtoan=:hinhthucthanhtoan," +
                "         " + loKhamChuaBenh + "=:" + loKhamChuaBenh + " " +
                " WHERE soct = :soct " +
                " AND makb = :makb " +
                " AND loai = :loai AND thangkt = :thangkt";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.KHCT;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThatThu;
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChiDVBN.IsEmpty() ? chungtu.DiaChi : chungtu.DiaChiDVBN;
            cmd.Parameters.Add(new NpgsqlParameter("hinhthucthanhtoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.HinhThucThanhToan;
            cmd.Parameters.Add(new NpgsqlParameter(loKhamChuaBenh, NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_DichVuNT;
            // The SQL and its parameters are both complete at this point; the transaction only
            // decides whether the change is kept or undone.
            cmd.Transaction = trans;

            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Writes the same SET list as the other Update but adds mabn to the match, so it changes
        /// only rows of that one patient. It runs in pTrans and leaves both commit and rollback to
        /// the caller.
        /// </summary>
        public void Update(IEntity entity, NpgsqlTransaction pTrans)
        {
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;

            string loKhamChuaBenh = "thucthu_dichvunt";
            string comm = " UPDATE current.thuchi " +
                " SET    quyen = :quyen, khct = :khct, sobl = :sobl, " +
                "        lydo = :lydo, nguoigiao = :nguoigiao, nguoinhan = :nguoinhan, " +
                "        tongtien = :tongtien, ptthu = :ptthu, thucthu = :thucthu, thucthuct = :thucthuct, " +
                "        taikhoan = :taikhoan, tenmay = :tenmay, " +
                "        diachi = :diachi, masothue = :masothue, tendonvibn = :tendonvibn, phienban = :phienban, " +
                "        miengiam = :miengiam, thatthu = :thatthu, " +
                "        tuoi = :tuoi, dvttuoi = :dvttuoi, psptthu = :psptthu, psvanchuyen = :psvanchuyen, dain = :dain, " +
                "        thucthubh = :thucthubh, thucthutp = :thucthutp, thuesuat = :thuesuat, " +
                "        hinhthucthanhtoan=:hinhthucthanhtoan," +
                "       " + loKhamChuaBenh + "=:" + loKhamChuaBenh + " " +
                " WHERE soct = :soct " +
                " AND makb = :makb " +
                " AND mabn = :mabn " +
                " AND loai = :loai AND thangkt = :thangkt";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.KHCT;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThatThu;
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChiDVBN.IsEmpty() ? chungtu.DiaChi : chungtu.DiaChiDVBN;
            cmd.Parameters.Add(new NpgsqlParameter("hinhthucthanhtoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.HinhThucThanhToan;
            cmd.Parameters.Add(new NpgsqlParameter(loKhamChuaBenh, NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_DichVuNT;
            // Nothing is kept unless the caller later commits pTrans.
            cmd.Transaction = pTrans;

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Updates the matched rows in a transaction of its own. Rows are matched on soct, makb,
        /// loai and thangkt, as in Update. The SET list is broader: noitru, nhathuoc, the hddt
        /// unit, price and quantity, loaikh and thucthu_tienich are written as well.
        /// hinhthucthanhtoan is not in this SET list, so its stored value stays.
        /// </summary>
        public void UpdateThuTuDo(IEntity entity)
        {
            trans = conn.BeginTransaction();
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;

            string loKhamChuaBenh = "thucthu_dichvunt";
            // loaikh is handled like loKhamChuaBenh. One variable supplies the column name, the
            // placeholder and the parameter name.
            string loaiKhachHang = "loaikh";
            string comm = " UPDATE   current.thuchi " +
                "          SET quyen = :quyen, khct = :khct, sobl = :sobl, " +
                "          lydo = :lydo, nguoigiao = :nguoigiao, nguoinhan = :nguoinhan, " +
                "          tongtien = :tongtien, ptthu = :ptthu, thucthu = :thucthu, thucthuct = :thucthuct, " +
                "          taikhoan = :taikhoan, tenmay = :tenmay, noitru = :noitru, " +
                "          diachi = :diachi, masothue = :masothue, tendonvibn = :tendonvibn, phienban = :phienban, " +
                "          miengiam = :miengiam, thatthu = :thatthu, " +
                "          tuoi = :tuoi, dvttuoi = :dvttuoi, psptthu = :psptthu, psvanchuyen = :psvanchuyen, dain = :dain, " +
                "          thucthubh = :thucthubh, thucthutp = :thucthutp, thuesuat = :thuesuat, nhathuoc = :nhathuoc, " +
                "         " + loKhamChuaBenh + "=:" + loKhamChuaBenh + ", " +
                "         hddt_dvt=:hddt_dvt, " +
                "         hddt_dongia=:hddt_dongia, " +
                "         hddt_soluong=:hddt_soluong, " +
                "         " + loaiKhachHang + "=:" + loaiKhachHang + ", " +
                "         thucthu_tienich=:thucthu_tienich " +
                " WHERE    soct = :soct " +
                " AND   makb = :makb " +
                " AND   loai = :loai AND   thangkt = :thangkt";

            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.KHCT;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.NoiTru;
            // Here the address comes straight from DiaChi, without the DiaChiDVBN fallback that
            // the inserts use.
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThatThu;
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.Tuoi;
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("nhathuoc", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.NhaThuoc;
            cmd.Parameters.Add(new NpgsqlParameter(loKhamChuaBenh, NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_DichVuNT;
            // The same toDecimalForce0 conversion as Insert, so both methods store loaikh the same
            // way.
            cmd.Parameters.Add(new NpgsqlParameter(loaiKhachHang, NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.LoaiKH.toDecimalForce0();
            cmd.Parameters.Add(new NpgsqlParameter("hddt_dvt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.hddt_dvt;
            cmd.Parameters.Add(new NpgsqlParameter("hddt_dongia", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.hddt_dongia;
            cmd.Parameters.Add(new NpgsqlParameter("hddt_soluong", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.hddt_soluong;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu_tienich", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = chungtu.ThucThu_TienIch;
            cmd.Transaction = trans;

            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Returns the non-deleted rows of one patient (mabn) under makb whose loai is in arrLoai
        /// and whose noitru equals the argument. Each row also carries the staff full name, the
        /// unit name tendv, a text label in place of noitru, and a constant false column chon.
        /// Inner joins to dmnhanvien and dmdonvi drop any row with no matching taikhoan or madv.
        /// </summary>
        public DataTable GetChungTu(string mabn, string makb, string arrLoai, int noitru, string thangkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string extend = "";
            // A month filter is added only when noitru is 0. It keeps rows from thangkt or from
            // the month that PreMonth works out from thangkt. For any other noitru value there is
            // no month filter, and rows from every month are returned.
            if (noitru == 0)
            {
                PreMonth.PreMonth m = new PreMonth.PreMonth(thangkt);
                // m.Thang is written into the SQL text as a quoted literal; thangkt goes in as a
                // parameter.
                extend = " AND (tc.thangkt = :thangkt or tc.thangkt = '" + m.Thang + "') ";
            }
            // The ORDER BY at the end sits behind "--", so PostgreSQL treats it as a comment and
            // rows come back in no guaranteed order. GetChungTuTrungID, by contrast, sorts its
            // rows.
            string comm = " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, " +
                " dv.tendv, " +
                "       tc.mabn, tc.makb, tc.madt, " +
                "       tc.lydo, tc.nguoigiao, tc.nguoinhan, " +
                "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, " +
                "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu, " +
                "       COALESCE(tc.loaibldv,0) as loaibldv, " +
                "       CASE WHEN tc.noitru = 0 THEN 'Ngoại trú' ELSE 'Nội trú' END AS noitru, " +
                "       cast(0 as boolean) as chon, tc.masothue, tc.tendonvibn, tc.diachi as diachidonvibn, " +
                "       coalesce(tc.miengiam,0) as miengiam, coalesce(tc.thatthu,0) as thatthu, coalesce(tc.tamung,0) as tamung, " +
                "       thucthubh, thucthutp, thuesuat " +
                " FROM current.thuchi tc, current.dmnhanvien nv , current.dmdonvi dv " +
                " WHERE tc.makb = :makb AND tc.mabn = :mabn " +
                " AND tc.taikhoan = nv.taikhoan " +
                " AND tc.madv = dv.madv " +
                " AND tc.loai = ANY(:arrloai) " +
                " AND tc.noitru = :noitru " +
                " AND tc.xoa = 0" + extend + " " +
                " -- ORDER BY ngayct::date, soct";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            // arrLoai is parsed into a string array. A null or empty list gives an empty array,
            // and loai = ANY of an empty array is false for every row, so the result is empty.
            cmd.Parameters.Add(new NpgsqlParameter("arrloai", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = TachDanhSachLoai(arrLoai);
            // Bound even when no month filter was added. In that case the SQL text has no :thangkt
            // placeholder and the value is not used.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill executes cmd without assigning any transaction to it. DbDataAdapter.Fill
                // opens the connection itself if it is closed and returns it to that state
                // afterwards.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns the non-deleted rows with noitru = 1 for one patient whose loai is in arrLoai.
        /// When arrLoai mentions "tu" and the patient has a positive tungoaitru in current.congno,
        /// it also appends one extra row carrying that amount.
        /// </summary>
        public DataTable GetChungTuTamUngNoiTru(string mabn, string makb, string maba, string arrLoai, string thangkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            // The makb column is compared with the maba argument. The makb and thangkt arguments
            // are bound below but appear nowhere in this text, and the noitru = 1 filter is fixed.
            string comm = " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, " +
                " dv.tendv, " +
                "       tc.mabn, tc.makb, tc.madt, " +
                "       tc.lydo, tc.nguoigiao, tc.nguoinhan, " +
                "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, " +
                "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu, " +
                "       COALESCE(tc.loaibldv,0) as loaibldv, " +
                "       CASE WHEN tc.noitru = 0 THEN 'Ngoại trú' ELSE 'Nội trú' END AS noitru, thuesuat " +
                " FROM current.thuchi tc, current.dmnhanvien nv , current.dmdonvi dv " +
                " WHERE tc.makb = :maba AND tc.mabn = :mabn " +
                " AND tc.taikhoan = nv.taikhoan " +
                " AND tc.madv = dv.madv " +
                " AND tc.loai = ANY(:arrloai) " +
                " AND tc.noitru = 1 " +
                " AND tc.xoa = 0 ";

            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("arrloai", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = TachDanhSachLoai(arrLoai);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }

            // COALESCE turns a null tungoaitru into 0, so the Convert.ToDecimal further down never
            // receives DBNull. A null xoa also counts as not deleted.
            string comm2 = " SELECT COALESCE(tungoaitru,0) AS tungoaitru FROM current.congno WHERE mabn = :mabn and maba = :maba AND COALESCE(xoa,0) = 0";

            cmd = new NpgsqlCommand(comm2, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = maba;
            // The same adapter now runs the second query, and its result goes into dt1. dt keeps
            // the rows from the first Fill.
            da.SelectCommand = cmd;
            DataTable dt1 = new DataTable();
            try
            {
                da.Fill(dt1);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // Contains is a substring test on the raw list string, not on the parsed items.
            // "'tu','hu'" qualifies, and so does any list in which "tu" appears anywhere.
            if (arrLoai.Contains("tu"))
            {
                // Only the first congno row is read. Example: tungoaitru 0 adds nothing; 150000
                // adds one row whose thucthu is 150000.
                if (dt1.Rows.Count > 0)
                {
                    if (Convert.ToDecimal(dt1.Rows[0]["tungoaitru"]) > 0)
                    {
                        // The new row sets only thucthu and noitru, so soct, loai, ngayct and the
                        // other columns are DBNull. Its label is the same text the SQL CASE gives
                        // when noitru = 0.
                        DataRow dr = dt.NewRow();
                        dr["thucthu"] = dt1.Rows[0]["tungoaitru"];
                        dr["noitru"] = "Ngoại trú";
                        dt.Rows.Add(dr);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Marks the matched rows as printed and adds 1 to solanin, in a transaction of its own.
        /// The match uses soct, makb and loai only, because the thangkt condition sits behind "--"
        /// in the SQL. Rows from every month with those three values are therefore changed.
        /// </summary>
        public void Print(IEntity entity)
        {
            trans = conn.BeginTransaction();
            chungtu = (HosFees.DataAccess.Entities.ChungTu)entity;
            // solanin::numeric + 1 follows SQL null rules: a row whose solanin is NULL keeps NULL.
            // A row created by the self-transacting Insert starts at 0, becomes 1 on the first
            // Print and 2 on the second.
            string comm = " UPDATE current.thuchi " +
                " SET dain = 1, solanin = ((solanin::numeric) + 1) " +
                " WHERE soct = :soct " +
                " AND makb = :makb " +
                " AND loai = :loai " +
                " --AND thangkt = :thangkt";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.Loai;
            // The thangkt parameter is bound, but the SQL text has no live :thangkt placeholder,
            // so its value does not reach the query.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = chungtu.ThangKT;
            cmd.Transaction = trans;

            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException ex)
            {
                trans.Rollback();
                throw ex;
            }
        }

        /// <summary>
        /// Returns the sobl of every row with the given khct and quyen. There is no xoa filter, so
        /// soft-deleted rows are included; there is no DISTINCT or ORDER BY, so values can repeat
        /// and come in any order. The command goes to CmdPgSQL.GetDataTableByNpgsqlCommand, so this
        /// method leaves the da and dt fields untouched.
        /// </summary>
        public DataTable GetSoBLTheoQuyen(string khct, string quyen)
        {
            string sql = " SELECT sobl " +
                " FROM current.thuchi tc " +
                " WHERE tc.khct = :khct " +
                " AND tc.quyen = :quyen ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = khct;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = quyen;
            try
            {
                return CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Selects like GetChungTu, except that masothue is coalesced to '' and rows are sorted by
        /// the date part of ngayct and then by soct. The previous month is also computed here
        /// rather than taken from PreMonth.
        /// </summary>
        public DataTable GetChungTuTrungID(string mabn, string makb, string arrLoai, int noitru, string thangkt, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string extend = "";
            if (noitru == 0)
            {
                string thangTruoc = "";
                // Convert.ToInt32 throws FormatException for a non-numeric thangkt before any SQL
                // runs. Examples: "01" or "1" gives "12"; "07" gives "06"; "11" gives "10". Only
                // thangkt is compared, not namkt, so January also matches rows stored with thangkt
                // '12' whatever their year.
                if (Convert.ToInt32(thangkt) == 1)
                {
                    thangTruoc = "12";
                }
                else
                {
                    // PadLeft makes the previous month two characters long while :thangkt is
                    // compared exactly as passed. A caller passing "7" matches rows stored as "06"
                    // but not rows stored as "07".
                    thangTruoc = (Convert.ToInt32(thangkt) - 1).ToString().PadLeft(2, '0');
                }
                // thangTruoc always comes from integer formatting, so it holds only digits when it is
                // placed in the SQL text.
                extend = " AND (tc.thangkt = :thangkt or tc.thangkt = '" + thangTruoc + "') ";
            }
            string comm = " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, " +
                "       tc.mabn, tc.makb, tc.madt, " +
                "       tc.lydo, tc.nguoigiao, tc.nguoinhan, " +
                "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, " +
                "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu , dv.tendv" +
                "       , COALESCE(tc.loaibldv,0) as loaibldv" +
                "       , COALESCE(tc.miengiam,0) as miengiam, COALESCE(tc.thatthu,0) as thatthu" +
                "       , COALESCE(tc.masothue,'') as masothue" +
                "       , cast (0 as boolean) as chon, tc.tendonvibn, tc.diachi as diachidonvibn, " +
                "       thucthubh, thucthutp, thuesuat " +
                " FROM current.thuchi tc, current.dmnhanvien nv , current.dmdonvi dv " +
                " WHERE tc.makb = :makb " +
                " AND tc.taikhoan = nv.taikhoan " +
                " AND tc.madv = dv.madv " +
                " AND tc.loai = ANY(:arrloai) " +
                " AND tc.mabn = :mabn " +
                " AND tc.noitru = :noitru " +
                " AND tc.xoa = 0" + extend + "" +
                " ORDER BY ngayct::date, soct";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            // ngaylv is bound as a Date, but the SQL has no :ngaylv placeholder, so it does not
            // affect the result.
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("arrloai", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = TachDanhSachLoai(arrLoai);

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Builds the same query as GetChungTuTrungID, differing only in whitespace. It computes
        /// the previous month the same way and returns the same rows and columns in the same order
        /// for the same arguments.
        /// </summary>
        public DataTable GetChungTuTrungIDTheoTyGia(string mabn, string makb, string arrLoai, int noitru, string thangkt, DateTime ngaylv)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            string extend = "";
            if (noitru == 0)
            {
                string thangTruoc = "";
                if (Convert.ToInt32(thangkt) == 1)
                {
                    thangTruoc = "12";
                }
                else
                {
                    thangTruoc = (Convert.ToInt32(thangkt) - 1).ToString().PadLeft(2, '0');
                }
                // Same two-digit previous month as in GetChungTuTrungID. Example: thangkt "03"
                // adds the filter "tc.thangkt = :thangkt or tc.thangkt = '02'".
                extend = " AND (tc.thangkt = :thangkt or tc.thangkt = '" + thangTruoc + "') ";
            }
            string comm = " SELECT tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, " +
                "       tc.mabn, tc.makb, tc.madt, " +
                "       tc.lydo, tc.nguoigiao, tc.nguoinhan, " +
                "       tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, " +
                "       COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu , dv.tendv" +
                "       , COALESCE(tc.loaibldv,0) as loaibldv" +
                "       , COALESCE(tc.miengiam,0) as miengiam, COALESCE(tc.thatthu,0) as thatthu" +
                "       , COALESCE(tc.masothue,'') as masothue" +
                "       ,cast(0 as boolean) as chon, tc.tendonvibn, tc.diachi as diachidonvibn, " +
                "       thucthubh, thucthutp, thuesuat " +
                " FROM current.thuchi tc, current.dmnhanvien nv , current.dmdonvi dv " +
                " WHERE tc.makb = :makb " +
                " AND tc.taikhoan = nv.taikhoan " +
                " AND tc.madv = dv.madv " +
                " AND tc.loai = ANY(:arrloai) " +
                " AND tc.mabn = :mabn " +
                " AND tc.noitru = :noitru " +
                " AND tc.xoa = 0" + extend + "" +
                " ORDER BY ngayct::date, soct";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaylv;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn;
            cmd.Parameters.Add(new NpgsqlParameter("arrloai", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = TachDanhSachLoai(arrLoai);

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Returns non-deleted rows under makb, for every patient, that are linked to
        /// current.benhnhanno through soctvp = soct with the same mabn and makb. The join yields
        /// one output row per matching benhnhanno row, so a thuchi row linked twice appears twice.
        /// dmdonvi is not joined, so there is no tendv column here.
        /// </summary>
        public DataTable GetChungTuThuNo(string makb, string arrLoai, int noitru, string thangkt)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            // extend is never changed in this method, so no month filter is ever added. The noitru
            // and thangkt values bound below have no placeholder in the text and do not narrow the
            // result.
            string extend = "";
            string comm = "";
            comm += " SELECT    tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
            comm += "           tc.mabn, tc.makb, tc.madt, ";
            comm += "           tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
            comm += "           tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
            comm += "           COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu, tc.masothue, ";
            comm += "           coalesce(tc.loaibldv,0) as loaibldv, tc.thuesuat ";
            comm += " FROM      current.thuchi tc, ";
            comm += "           current.dmnhanvien nv, ";
            comm += "           current.benhnhanno bnno ";
            comm += " WHERE tc.makb = :makb ";
            comm += " AND tc.taikhoan = nv.taikhoan ";
            // Excluding null and empty soctvp keeps a benhnhanno row with an empty soctvp from
            // pairing with a thuchi row whose soct is also ''.
            comm += " AND COALESCE(bnno.soctvp,'') <> '' ";
            comm += " AND COALESCE(bnno.soctvp,'') = tc.soct ";
            comm += " AND tc.mabn = bnno.mabn ";
            comm += " AND tc.makb = bnno.makb ";
            comm = comm + " AND tc.loai = ANY(:arrloai) ";
            comm = comm + " AND tc.xoa = 0" + extend;
            // This ORDER BY is a SQL comment, so rows come back unordered.
            comm += " -- ORDER BY ngayct::date, soct";
            cmd = new NpgsqlCommand(comm, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = makb;
            cmd.Parameters.Add(new NpgsqlParameter("arrloai", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Varchar)).Value = TachDanhSachLoai(arrLoai);
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = noitru;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Turns a comma-separated list of optionally single-quoted codes into the string array
        /// used for ANY(:arrloai). Example: "'tu', 'hu' ,,'o''k'" gives ["tu", "hu", "o'k"]. A null
        /// argument is treated as "" and gives an empty array.
        /// </summary>
        private static string[] TachDanhSachLoai(string arrLoai)
        {
            List<string> loai = new List<string>();
            // The split happens on every comma, including commas inside quotes. "'a,b'" becomes
            // the items "'a" and "b'", and since neither starts and ends with a quote, both keep
            // their quote characters.
            foreach (string item in (arrLoai ?? "").Split(','))
            {
                string v = item.Trim();
                // Quotes are stripped only when the trimmed item is at least two characters long
                // and both starts and ends with a quote; a doubled quote inside then becomes a
                // single one. A lone "'" stays as it is, and "''" becomes "" and is dropped below.
                // Unquoted items are kept as trimmed.
                if (v.Length >= 2 && v[0] == '\'' && v[v.Length - 1] == '\'')
                {
                    v = v.Substring(1, v.Length - 2).Replace("''", "'");
                }
                // Empty items are skipped, so a list with stray or trailing commas adds no blank
                // code to the array.
                if (v.Length > 0)
                {
                    loai.Add(v);
                }
            }
            // The array can be empty. The readers pass it straight to ANY, where an empty array
            // matches no row.
            return loai.ToArray();
        }
    }
}
