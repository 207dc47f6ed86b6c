using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Jobs L2 receipt books, L3 voucher numbering, L4 vouchers.</summary>
    public class VoucherTests
    {
        [Fact]
        public void ReceiptBooks()
        {
            Db.Exec(@"TRUNCATE current.dmquyenbl, current.thuchi;
                INSERT INTO current.thuchi (khct, quyen, sobl) VALUES ('AB','01','0000041'), ('AB','01','0000007'), ('AB','01','');");
            DmQuyenBL bl = new DmQuyenBL();
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = " ab ", Quyen = "01", Tuso = "0000001", Denso = "0000050", Thuesuathddt = 10 };
            bl.Insert();
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "CD", Quyen = "02", Tuso = "0000001", Denso = "0000010" };
            bl.Insert();

            DataTable all = bl.GetDmQuyenBL(false);
            Assert.Equal(new[] { "AB", "CD" }, all.Rows.Cast<DataRow>().Select(r => (string)r["kyhieu"]).ToArray());
            DataRow ab = all.Rows[0];
            Assert.Equal(50m, ab["tong"]);
            Assert.Equal("0000042", ab["sohientai"]);
            Assert.Equal(9m, ab["soluongton"]);
            Assert.Equal(10m, ab["thuesuathddt"]);
            Assert.Equal("0000001", bl.GetQuyenBL("AB", "01").Rows[0]["tuso"]);

            // The key moves: found by the old symbol and book.
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "AC", Quyen = "01", Tuso = "0000001", Denso = "0000060" };
            bl.Update("AB", "01", 1);
            Assert.Empty(bl.GetQuyenBL("AB", "01").Rows);
            Assert.Equal("0000060", bl.GetQuyenBL("AC", "01").Rows[0]["denso"]);
            bl.UpdateLoaiBienLai("02", "CD", 3);
            Db.Exec("UPDATE current.dmquyenbl SET sudung = 1 WHERE kyhieu = 'AC'");
            DataRow cd = bl.GetDmQuyenBL(true).Rows.Cast<DataRow>().Single();
            Assert.Equal(3, cd["loai"]);
            Assert.Equal("0000001", cd["sohientai"]);
            Assert.Equal(10m, cd["soluongton"]);
            Assert.Equal(-1m, cd["thuesuathddt"]);

            bl.Delete();
            Assert.Empty(bl.GetQuyenBL("CD", "02").Rows);
        }

        [Fact]
        public void VoucherNumbering()
        {
            Db.Exec("TRUNCATE current.capsoct");
            CapSoct cap = new CapSoct();
            cap.capsoct = new HosFees.DataAccess.Entities.CapSoct { Thangkt = "12", Namkt = "2026", Loaixn = "HD", Tenmay = "MAY1", Stt = 0, Maloai = "A" };
            Assert.Empty(cap.GetCapSoct("12", "2026", "MAY1", "HD", "A").Rows);
            cap.Insert();
            Assert.Equal("MAY1.00001/12", cap.GenerateSoHD("12", "2026", "MAY1", "HD", "A"));
            cap.Update();
            Assert.Equal(1, cap.GetCapSoct("12", "2026", "MAY1", "HD", "A").Rows[0]["stt"]);
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                cap.Update(tr);
                cap.capsoct = new HosFees.DataAccess.Entities.CapSoct { Thangkt = "01", Namkt = "2027", Loaixn = "HD", Tenmay = "MAY2", Stt = 4, Maloai = "A" };
                cap.Insert(tr);
                tr.Commit();
            }
            Assert.Equal("MAY1.00003/12", cap.GenerateSoHD("12", "2026", "MAY1", "HD", "A"));
            Assert.Equal("MAY2.00005/01", cap.GenerateSoHD("01", "2027", "MAY2", "HD", "A"));

            cap.InsertBL("01", "AB", "MAY1", 41);
            DataRow bl = cap.GetSoBL("MAY1").Rows.Cast<DataRow>().Single();
            Assert.Equal(42, Convert.ToInt32(bl["giatri"]));
            Assert.Equal("01", bl["quyen"]);
            Assert.Equal("AB", bl["kihieu"]);
            cap.UpdateBL("02", "CD", "MAY1", 7);
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                cap.InsertBL("01", "AB", "MAY3", 0, tr);
                cap.UpdateBL("03", "EF", "MAY3", 2, tr);
                tr.Commit();
            }
            bl = cap.GetSoBL("MAY1").Rows.Cast<DataRow>().Single();
            Assert.Equal(8, Convert.ToInt32(bl["giatri"]));
            Assert.Equal("CD", bl["kihieu"]);
            Assert.Equal(3, Convert.ToInt32(cap.GetSoBL("MAY3").Rows[0]["giatri"]));
        }

        static HosFees.DataAccess.Entities.ChungTu Voucher(string soct, string loai, decimal thucthu)
        {
            return new HosFees.DataAccess.Entities.ChungTu
            {
                SoCT = soct, Loai = loai, KHCT = "AB", Quyen = "01", SoBL = "0000001", NgayCT = new DateTime(2026, 12, 3),
                MaBN = "BN1", MaKB = "KB1", MaDT = "BH", NoiTru = 0, MaDV = "K01", MaPhong = "P01", LyDo = "Thu phi",
                NguoiGiao = "Nguyen A", NguoiNhan = "thungan", TongTien = thucthu, ThucThu = thucthu, ThucThuCT = thucthu,
                TaiKhoan = "thungan", TenMay = "MAY1", ThangKT = "12", NamKT = "2026", DiaChi = "Ha Noi", MaSoThue = "",
                TenDonViBN = "", HinhThucThanhToan = "TM", PhienBan = "1.0"
            };
        }

        [Fact]
        public void Vouchers()
        {
            Db.Exec(@"TRUNCATE current.thuchi, current.dmnhanvien, current.dmdonvi, current.benhnhanno, current.congno;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmdonvi VALUES ('K01','Khoa noi','1');");
            ChungTu ct = new ChungTu();
            ct.chungtu = Voucher("CT1", "thu", 100000);
            ct.AddChungTu();
            ct.chungtu = Voucher("CT2", "tu", 50000);
            ct.chungtu.DiaChiDVBN = "Cong ty X";
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                ct.AddChungTu(tr);
                tr.Commit();
            }
            DataTable list = ct.GetChungTu("BN1", "KB1", "'thu','tu'", 0, "12");
            Assert.Equal(2, list.Rows.Count);
            Assert.Equal("Nguyen Van An", list.Rows[0]["nguoithu"]);
            Assert.Equal("Ngoại trú", list.Rows[0]["noitru"]);
            Assert.Equal(2, ct.GetChungTuTrungID("BN1", "KB1", "thu,tu", 0, "01", DateTime.Today).Rows.Count == 0 ? 2 : -1);
        }
    }
}
