/*
 * Checks DmQuyenBL, CapSoct and ChungTu from HosFees.BusinessLogic against the database: receipt
 * books and the columns GetDmQuyenBL derives from thuchi, per-workstation counters that become
 * voucher numbers, and thuchi vouchers from adding and listing through editing, printing and
 * voiding. Each business object holds one entity (dmquyenbl, capsoct or chungtu) that the test
 * fills before calling a writer. Most writers have an overload taking an NpgsqlTransaction, whose
 * effect is checked only after Commit. Each test first truncates the tables it reads.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Receipt books, voucher numbering and vouchers.</summary>
    public class VoucherTests
    {
        [Fact]
        public void ReceiptBooks()
        {
            Db.Exec(@"TRUNCATE current.dmquyenbl, current.thuchi;
                INSERT INTO current.thuchi (khct, quyen, sobl) VALUES ('AB','01','0000041'), ('AB','01','0000007'), ('AB','01','');");
            DmQuyenBL bl = new DmQuyenBL();
            // The symbol is stored trimmed and upper-cased, so " ab " is listed and looked up as
            // "AB".
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = " ab ", Quyen = "01", Tuso = "0000001", Denso = "0000050", Thuesuathddt = 10 };
            bl.Insert();
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "CD", Quyen = "02", Tuso = "0000001", Denso = "0000010" };
            bl.Insert();

            DataTable all = bl.GetDmQuyenBL(false);
            Assert.Equal(new[] { "AB", "CD" }, all.Rows.Cast<DataRow>().Select(r => (string)r["kyhieu"]).ToArray());
            DataRow ab = all.Rows[0];
            // tong counts the book's numbers: 50 − 1 + 1 = 50.
            Assert.Equal(50m, ab["tong"]);
            // sohientai is one past the highest number used, 41 + 1; the empty sobl and 0000007 do
            // not change it.
            Assert.Equal("0000042", ab["sohientai"]);
            // soluongton is what remains after the highest used number: 50 − 41 = 9.
            Assert.Equal(9m, ab["soluongton"]);
            Assert.Equal(10m, ab["thuesuathddt"]);
            Assert.Equal("0000001", bl.GetQuyenBL("AB", "01").Rows[0]["tuso"]);

            // The key moves: found by the old symbol and book.
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "AC", Quyen = "01", Tuso = "0000001", Denso = "0000060" };
            bl.Update("AB", "01", 1);
            Assert.Empty(bl.GetQuyenBL("AB", "01").Rows);
            Assert.Equal("0000060", bl.GetQuyenBL("AC", "01").Rows[0]["denso"]);
            // UpdateLoaiBienLai takes the book before the symbol, the reverse of GetQuyenBL.
            bl.UpdateLoaiBienLai("02", "CD", 3);
            Db.Exec("UPDATE current.dmquyenbl SET sudung = 1 WHERE kyhieu = 'AC'");
            // With sudung set on AC, GetDmQuyenBL(true) returns only CD, while the false call
            // further down still lists AC.
            DataRow cd = bl.GetDmQuyenBL(true).Rows.Cast<DataRow>().Single();
            Assert.Equal(3, cd["loai"]);
            // No thuchi line uses CD, so sohientai is null and soluongton is its whole 10; an
            // unset tax rate reads 0.
            Assert.Equal(DBNull.Value, cd["sohientai"]);
            Assert.Equal(10m, cd["soluongton"]);
            Assert.Equal(0m, cd["thuesuathddt"]);

            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "CD", Quyen = "02" };
            bl.Delete();
            Assert.Empty(bl.GetQuyenBL("CD", "02").Rows);
            Assert.Single(bl.GetDmQuyenBL(false).Rows);

            // A book saved before its last number is filled in is refused; once filled in, it saves.
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "EF", Quyen = "03", Tuso = "0000001" };
            // ThrowsAny accepts any exception type, since only the refusal matters.
            Assert.ThrowsAny<Exception>(() => bl.Insert());
            // The same entity, now carrying Denso, is inserted again.
            bl.dmquyenbl.Denso = "0000010";
            bl.Insert();
            Assert.Equal("0000010", bl.GetQuyenBL("EF", "03").Rows[0]["denso"]);
        }

        [Fact]
        public void VoucherNumbering()
        {
            Db.Exec("TRUNCATE current.capsoct");
            CapSoct cap = new CapSoct();
            // The counter starts at Stt 0; GenerateSoHD offers Stt + 1 as workstation.NNNNN/month
            // without moving the counter, which is why stt is still 1 after the single Update
            // below.
            cap.capsoct = new HosFees.DataAccess.Entities.CapSoct { Thangkt = "12", Namkt = "2026", Loaixn = "HD", Tenmay = "MAY1", Stt = 0, Maloai = "A" };
            Assert.Empty(cap.GetCapSoct("12", "2026", "MAY1", "HD", "A").Rows);
            cap.Insert();
            Assert.Equal("MAY1.00001/12", cap.GenerateSoHD("12", "2026", "MAY1", "HD", "A"));
            // The workstation's counters of another month and of another series do not move with it.
            Db.Exec("INSERT INTO current.capsoct (thangkt, namkt, loaixn, tenmay, stt, maloai) VALUES ('11','2026','HD','MAY1',0,'A'), ('12','2026','HD','MAY1',0,'B')");
            // Update adds one only to the counter matching month, year, type, workstation and
            // series; sum(stt) is bigint, hence 0L.
            cap.Update();
            Assert.Equal(0L, Db.Scalar("SELECT sum(stt) FROM current.capsoct WHERE tenmay = 'MAY1' AND (thangkt = '11' OR maloai = 'B')"));
            Assert.Equal(1, cap.GetCapSoct("12", "2026", "MAY1", "HD", "A").Rows[0]["stt"]);
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                // This update takes MAY1 to 2, so the next number is 00003; the new MAY2 counter
                // starts at 4, giving 00005.
                cap.Update(tr);
                cap.capsoct = new HosFees.DataAccess.Entities.CapSoct { Thangkt = "01", Namkt = "2027", Loaixn = "HD", Tenmay = "MAY2", Stt = 4, Maloai = "A" };
                cap.Insert(tr);
                tr.Commit();
            }
            Assert.Equal("MAY1.00003/12", cap.GenerateSoHD("12", "2026", "MAY1", "HD", "A"));
            Assert.Equal("MAY2.00005/01", cap.GenerateSoHD("01", "2027", "MAY2", "HD", "A"));

            // giatri is read back as the given number plus one: 41 gives 42, UpdateBL with 7 gives
            // 8, and with 2 gives 3.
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
            // No counter yet for that month: the first number.
            Assert.Equal("MAY1.00001/05", cap.GenerateSoHD("05", "2027", "MAY1", "HD", "A"));
        }

        /// <summary>
        /// SoBL is six zeros plus soct from its third character on, so "CT1" gives "0000001";
        /// Substring throws if soct is shorter than two characters. All these vouchers share book
        /// AB/01, patient BN1, visit KB1 and month 12.
        /// </summary>
        static HosFees.DataAccess.Entities.ChungTu Voucher(string soct, string loai, decimal thucthu)
        {
            return new HosFees.DataAccess.Entities.ChungTu
            {
                SoCT = soct, Loai = loai, KHCT = "AB", Quyen = "01", SoBL = "000000" + soct.Substring(2), NgayCT = new DateTime(2026, 12, 3),
                MaBN = "BN1", MaKB = "KB1", MaDT = "BH", NoiTru = 0, MaDV = "K01", MaPhong = "P01", LyDo = "Thu phi",
                NguoiGiao = "Nguyen A", NguoiNhan = "thungan", TongTien = thucthu, ThucThu = thucthu, ThucThuCT = thucthu,
                TaiKhoan = "thungan", TenMay = "MAY1", ThangKT = "12", NamKT = "2026", DiaChi = "Ha Noi", MaSoThue = "",
                TenDonViBN = "", HinhThucThanhToan = "TM", PhienBan = "1.0"
            };
        }

        [Fact]
        public void Vouchers()
        {
            // The congno row gives BN1's BA1 a tungoaitru of 30000, and benhnhanno links visit KB1
            // to voucher CT2; the advance and debt listings below read them.
            Db.Exec(@"TRUNCATE current.thuchi, current.dmnhanvien, current.dmdonvi, current.benhnhanno, current.congno;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmdonvi VALUES ('K01','Khoa noi','1');
                INSERT INTO current.congno (mabn, maba, tungoaitru, xoa) VALUES ('BN1','BA1',30000,0);
                INSERT INTO current.benhnhanno (mabn, makb, soctvp) VALUES ('BN1','KB1','CT2');");
            ChungTu ct = new ChungTu();
            ct.chungtu = Voucher("CT1", "thu", 100000);
            ct.chungtu.DiaChiDVBN = "Cong ty X";
            ct.AddChungTu();
            ct.chungtu = Voucher("CT2", "tu", 50000);
            // CT2 is dated 1 December and saved through a transaction; CT3 is an inpatient advance
            // under BA1.
            ct.chungtu.NgayCT = new DateTime(2026, 12, 1);
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                ct.AddChungTu(tr);
                tr.Commit();
            }
            ct.chungtu = Voucher("CT3", "tu", 70000);
            ct.chungtu.NoiTru = 1;
            ct.chungtu.MaKB = "BA1";
            ct.AddChungTu();
            // A voucher with only its keys set is written too (unset text fields go in empty).
            ct.chungtu = new HosFees.DataAccess.Entities.ChungTu { SoCT = "CT4", Loai = "thu", MaBN = "BN1", MaKB = "KB1", TaiKhoan = "thungan", MaDV = "K01", ThangKT = "11" };
            ct.AddChungTu();

            // Month 12 with the quoted type list returns CT1, CT2 and CT4, CT4 being from the
            // month before; noitru 0 leaves inpatient CT3 out.
            DataTable list = ct.GetChungTu("BN1", "KB1", "'thu','tu'", 0, "12");
            Assert.Equal(3, list.Rows.Count);
            Assert.Equal("Nguyen Van An", list.Rows[0]["nguoithu"]);
            // noitru comes back as text rather than the stored 0.
            Assert.Equal("Ngoại trú", list.Rows[0]["noitru"]);
            Assert.Equal("Cong ty X", list.Select("soct = 'CT1'")[0]["diachidonvibn"]);
            // The type list is accepted unquoted here, giving the same three vouchers.
            Assert.Equal(new[] { "CT4", "CT2", "CT1" }, ct.GetChungTuTrungID("BN1", "KB1", "thu,tu", 0, "12", DateTime.Today).Rows.Cast<DataRow>().Select(r => (string)r["soct"]).ToArray());
            // Only "tu" is asked for, so the one outpatient advance, CT2, is returned.
            Assert.Single(ct.GetChungTuTrungIDTheoTyGia("BN1", "KB1", "tu", 0, "12", DateTime.Today).Rows);
            // The 70000 row is CT3; the 30000 row matches the congno tungoaitru for BA1.
            DataTable tamUng = ct.GetChungTuTamUngNoiTru("BN1", "KB1", "BA1", "'tu'", "12");
            Assert.Equal(2, tamUng.Rows.Count);
            Assert.Equal(70000m, tamUng.Rows[0]["thucthu"]);
            Assert.Equal(30000m, tamUng.Rows[1]["thucthu"]);
            // GetChungTuThuNo returns the voucher that benhnhanno names for visit KB1.
            Assert.Equal("CT2", ct.GetChungTuThuNo("KB1", "tu", 0, "12").Rows.Cast<DataRow>().Single()["soct"]);

            ct.chungtu = Voucher("CT1", "thu", 120000);
            ct.chungtu.LyDo = "Thu them";
            ct.UpdateChungTu();
            ct.chungtu = Voucher("CT2", "tu", 55000);
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                ct.UpdateChungTu(tr);
                tr.Commit();
            }
            // CT4 was added without a receipt number; this update writes the Voucher values,
            // including sobl 0000004, nhathuoc and hddt_dvt.
            ct.chungtu = Voucher("CT4", "thu", 9000);
            ct.chungtu.ThangKT = "11";
            ct.chungtu.NhaThuoc = 1;
            ct.chungtu.hddt_dvt = "lan";
            ct.UpdateChungTuThuTuDo();
            Assert.Equal(120000m, Db.Scalar("SELECT thucthu FROM current.thuchi WHERE soct = 'CT1'"));
            Assert.Equal("Thu them", Db.Scalar("SELECT lydo FROM current.thuchi WHERE soct = 'CT1'"));
            Assert.Equal(55000m, Db.Scalar("SELECT thucthu FROM current.thuchi WHERE soct = 'CT2'"));
            Assert.Equal("lan", Db.Scalar("SELECT hddt_dvt FROM current.thuchi WHERE soct = 'CT4' AND nhathuoc = 1"));

            ct.chungtu = Voucher("CT1", "thu", 0);
            ct.Print();
            ct.Print();
            // Each Print adds one to solanin and sets dain, so two calls leave solanin at 2.
            Assert.Equal(2m, Db.Scalar("SELECT solanin FROM current.thuchi WHERE soct = 'CT1' AND dain = 1"));
            // The numbers are sorted because order is not under test; 0000004 exists only after
            // the UpdateChungTuThuTuDo call.
            Assert.Equal(new[] { "0000001", "0000002", "0000003", "0000004" }, ct.GetSoBLTheoQuyen("AB", "01").Rows.Cast<DataRow>().Select(r => (string)r["sobl"]).OrderBy(x => x).ToArray());

            ct.chungtu.NgayXoa = new DateTime(2026, 12, 5);
            ct.chungtu.TaiKhoan = "nguoixoa";
            // Voiding sets xoa 1 and writes chungtu.TaiKhoan, so CT1 now shows nguoixoa; the CT2
            // void also stores PhienBan 2.0.
            ct.DeleteChungTu();
            ct.chungtu = Voucher("CT2", "tu", 0);
            ct.chungtu.PhienBan = "2.0";
            using (Npgsql.NpgsqlTransaction tr = Db.Conn.BeginTransaction())
            {
                ct.DeleteChungTu(tr);
                tr.Commit();
            }
            Assert.Equal("nguoixoa", Db.Scalar("SELECT taikhoan FROM current.thuchi WHERE soct = 'CT1' AND xoa = 1"));
            Assert.Equal("2.0", Db.Scalar("SELECT phienban FROM current.thuchi WHERE soct = 'CT2' AND xoa = 1"));
            // After both voids only CT4 remains, and the unquoted list still works.
            Assert.Equal(new[] { "CT4" }, ct.GetChungTu("BN1", "KB1", "thu,tu", 0, "12").Rows.Cast<DataRow>().Select(r => r["soct"]).ToArray());
        }

        [Fact]
        public void BookAlreadyThereIsRefusedAndRolledBack()
        {
            Db.Exec("TRUNCATE current.dmquyenbl; INSERT INTO current.dmquyenbl (kyhieu, quyen, tuso, denso) VALUES ('AB','01','0000001','0000050')");
            DmQuyenBL bl = new DmQuyenBL();
            bl.dmquyenbl = new HosFees.DataAccess.Entities.Dmquyenbl { Kyhieu = "ab", Quyen = "01", Tuso = "0000001", Denso = "0000009" };
            // "ab" is upper-cased into the existing AB/01, so the insert breaks a unique key:
            // 23505 is PostgreSQL's unique_violation.
            Assert.Equal("23505", Assert.Throws<Npgsql.PostgresException>(() => bl.Insert()).SqlState);
            // The connection still takes commands after the failure, and denso stays 0000050, so
            // the refused insert changed nothing.
            bl.UpdateLoaiBienLai("01", "AB", 2);
            Assert.Equal("0000050:2", Db.Scalar("SELECT denso || ':' || loai FROM current.dmquyenbl"));
        }

        [Fact]
        public void VoucherListsFollowMonthAndTypeRules()
        {
            // CT1 is December and CT2 November, both outpatient; CT3 and CT4 are inpatient October
            // vouchers under visits KB1 and BA1.
            Db.Exec(@"TRUNCATE current.thuchi, current.dmnhanvien, current.dmdonvi, current.congno;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmdonvi VALUES ('K01','Khoa noi','1');
                INSERT INTO current.congno (mabn, maba, tungoaitru, xoa) VALUES ('BN1','BA1',30000,0);
                INSERT INTO current.thuchi (soct, loai, mabn, makb, taikhoan, madv, noitru, xoa, thangkt, ngayct) VALUES
                  ('CT1','thu','BN1','KB1','thungan','K01',0,0,'12','2026-12-30'), ('CT2','thu','BN1','KB1','thungan','K01',0,0,'11','2026-11-30'),
                  ('CT3','thu','BN1','KB1','thungan','K01',1,0,'10','2026-10-30'), ('CT4','thu','BN1','BA1','thungan','K01',1,0,'10','2026-10-30');");
            ChungTu ct = new ChungTu();
            // Outpatient: the month and the one before it (January takes December); inpatient: any month.
            Assert.Equal("CT1", ct.GetChungTuTrungID("BN1", "KB1", "thu", 0, "01", DateTime.Today).Rows.Cast<DataRow>().Single()["soct"]);
            // Only CT3 comes back because CT4 belongs to BA1, not KB1.
            Assert.Equal("CT3", ct.GetChungTu("BN1", "KB1", "thu", 1, "01").Rows.Cast<DataRow>().Single()["soct"]);
            // The outpatient advance row is added only when the type list asks for advances.
            Assert.Equal("CT4", ct.GetChungTuTamUngNoiTru("BN1", "KB1", "BA1", "thu", "01").Rows.Cast<DataRow>().Single()["soct"]);
            // Voiding with an empty account keeps the cashier who took it.
            ct.chungtu = new HosFees.DataAccess.Entities.ChungTu { SoCT = "CT1", Loai = "thu", MaBN = "BN1", MaKB = "KB1", NgayXoa = DateTime.Today };
            ct.DeleteChungTu();
            Assert.Equal("thungan", Db.Scalar("SELECT taikhoan FROM current.thuchi WHERE soct = 'CT1' AND xoa = 1"));
        }
    }
}
