/*
 * Tests the debt business classes (CongNo, CongNoV2, BenhNhanNo and ChiTra) against the live
 * database. Each test starts from the rows that Seed loads, adds its own rows with plain SQL
 * through Db, then calls business methods and checks the DataTables they return or values read
 * back with Db.Scalar. Writes made inside a transaction are committed before anything is read
 * back. All of it goes through the one shared connection in Db.Conn.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using CongNoV2Info = HosFees.DataAccess.Entities.CongNoV2Info;
using Npgsql;
using Xunit;
using Entities = HosFees.DataAccess.Entities;

namespace HosFees.Tests
{
    /// <summary>Debts, the patient debt book and payouts, on rows of March 2026.</summary>
    public class DebtTests
    {
        /// <summary>
        /// The reference day, 10 March 2026. The seeded and inserted rows use month '03' and year
        /// '2026' so that they fall on it.
        /// </summary>
        static readonly DateTime Ngay = new DateTime(2026, 3, 10);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from the freshly seeded
        /// tables.
        /// </summary>
        public DebtTests() => Seed();

        /// <summary>Empties the debt, debt-book, payout and patient tables and loads two patients, two categories, a cashier, a drug and a test.</summary>
        public static void Seed()
        {
            // One batch: TRUNCATE clears every table the tests touch, current.system included, and
            // it is not refilled here. Category BH is marked bhyt 1 and TP bhyt 0. The cashier
            // account 'thungan' is the one later joined to give the name "Nguyen Van An".
            Db.Exec(@"TRUNCATE current.congno, current.thuchi, current.benhnhanno, current.dmbenhnhan, current.dmdoituong,
                current.dmnhanvien, current.psdangky, current.khambenh, current.bnnoitru, current.pshdxn, current.chidinhcls,
                current.dmthuoc, current.dmkho, current.dmkhocp, current.dmloaikhoql, current.dmcls, current.dmkhocls,
                current.dmchucai, current.dmdonvi, current.system, current.chungtu;
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, gioitinh, diachi, giayks) VALUES
                ('BN1','Tran Thi','Mai',0,'Hue',''), ('BN2','Le Van','Nam',1,'Hue','');
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('BH','Bao hiem',1), ('TP','Thu phi',0);
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmloaikhoql VALUES ('Thuoc','01');
                INSERT INTO current.dmthuoc (mahh, kho, tenhh, dvt) VALUES ('T1','01','Paracetamol','vien');
                INSERT INTO current.dmkho VALUES ('T1','K1',1);
                INSERT INTO current.dmkhocp VALUES ('K1',1,'K1',1);
                INSERT INTO current.dmkhocls VALUES ('XN','Xet nghiem',1);
                INSERT INTO current.dmcls (macls, tencls, kho, bhyt) VALUES ('C1','Cong thuc mau','XN',1);");
        }

        static void Debt(string makb, string ngaydk, int dathu, int xoa, string ngayxoa)
        {
            Db.Exec(@"INSERT INTO current.benhnhanno (mabn, makb, taikhoanghi, taikhoanxoa, dathu, xoa, thangkt, namkt, ngaydk,
                ngayxoa, madt, tuyen, tongps, ptthu, tongno, tuoi, dvttuoi)
                VALUES ('BN1', @p0, 'thungan', CASE WHEN @p2 = 1 THEN 'thungan' END, @p1, @p2, '03', '2026', @p3::timestamp,
                        @p4::timestamp, 'BH', 1, 300000, 30, 90000, 40, 1)", makb, dathu, xoa, ngaydk, ngayxoa);
        }

        [Fact]
        public void CongNo_AddUpdateAndRead()
        {
            // Outpatient rows are keyed by Mabn and Makb with an empty Maba.
            CongNo bl = new CongNo();
            bl.congno = new Entities.CongNo { Mabn = "BN1", Makb = "KB1", Maba = "", Psno = 500000, Thu = 100000, Nock = 400000 };
            // AddCongNo and UpdateCongNo without arguments run outside any transaction. The
            // overloads at 115 and 117 take one.
            bl.AddCongNo();
            bl.congno.Thu = 300000;
            bl.congno.Nock = 200000;
            bl.UpdateCongNo();
            // The update must have replaced thu and nock on the one row, not added a second row,
            // or Single would throw.
            DataRow ngoai = bl.GetCongNoNgoaiTru("KB1", "BN1").Rows.Cast<DataRow>().Single();
            Assert.Equal(300000m, ngoai["thu"]);
            Assert.Equal(200000m, ngoai["nock"]);

            // An inpatient ledger keyed by Maba 'BA1' is read back through GetCongNo rather than
            // the outpatient reader.
            bl.congno = new Entities.CongNo { Mabn = "BN1", Makb = "KB2", Maba = "BA1", Psno = 800000, Tamung = 200000, Thu = 50000 };
            using (NpgsqlTransaction t = Db.Conn.BeginTransaction()) { bl.AddCongNo(t); t.Commit(); }
            bl.congno.Miengiam = 10000;
            using (NpgsqlTransaction t = Db.Conn.BeginTransaction()) { bl.UpdateCongNo(t); t.Commit(); }
            DataRow noi = bl.GetCongNo("BA1", "BN1").Rows.Cast<DataRow>().Single();
            // tongthu 250000 equals the advance Tamung 200000 plus Thu 50000.
            Assert.Equal(250000m, noi["tongthu"]);
            Assert.Equal(10000m, noi["miengiam"]);
            // The same case code under another patient returns nothing, so the read filters on
            // both codes.
            Assert.Empty(bl.GetCongNo("BA1", "BN2").Rows);
        }

        [Fact]
        public void CongNo_DeletedRowIsNeitherReadNorUpdated()
        {
            // A ledger row already flagged xoa 1 with thu 0.
            Db.Exec("INSERT INTO current.congno (mabn, makb, maba, psno, thu, xoa) VALUES ('BN1','KB1','',500000,0,1)");
            CongNo bl = new CongNo();
            bl.congno = new Entities.CongNo { Mabn = "BN1", Makb = "KB1", Maba = "", Thu = 999 };
            // The update hits no live row, so thu stays 0 and the reader returns no rows.
            bl.UpdateCongNo();
            Assert.Empty(bl.GetCongNoNgoaiTru("KB1", "BN1").Rows);
            Assert.Equal(0m, Db.Scalar("SELECT thu FROM current.congno"));
        }

        [Fact]
        public void CongNoV2_InsertComputesNoCKThenUpdates()
        {
            CongNoV2 bl = new CongNoV2();
            CongNoV2Info key = new CongNoV2Info("BN1", "KB1", "");
            // Reading a key with no row leaves BExist false, which is what makes the following
            // call an Insert.
            bl.GetcongnoV2(key);
            Assert.False(bl.congnov2.BExist);
            bl.congnov2.Psno = 500000;
            bl.congnov2.Tamung = 100000;
            using (NpgsqlTransaction t = Db.Conn.BeginTransaction()) { bl.Insert(t); t.Commit(); }

            bl = new CongNoV2();
            bl.GetcongnoV2(key);
            Assert.True(bl.congnov2.BExist);
            // Insert worked out Nock as Psno 500000 minus Tamung 100000, giving 400000. Ngaymg
            // stays null because it was never set.
            Assert.Equal(400000, bl.congnov2.Nock);
            Assert.Null(bl.congnov2.Ngaymg);

            // Two live rows ('pt' and 'tu') and a 'pt' row flagged xoa 1 whose 70000 must not be
            // counted.
            Db.Exec(@"INSERT INTO current.thuchi (mabn, makb, loai, thucthu, thucthuct, xoa) VALUES
                ('BN1','KB1','pt',150000,120000,0), ('BN1','KB1','tu',100000,100000,0), ('BN1','KB1','pt',70000,70000,1)");
            bl.GetcongnoTrongChungTu(key);
            // Tongthu sums thucthuct of the live 'pt' rows (120000), and Tongpsno sums their
            // thucthu (150000). Tongtamung comes from the 'tu' row (100000).
            Assert.Equal(120000, bl.congnov2.Tongthu);
            Assert.Equal(150000, bl.congnov2.Tongpsno);
            Assert.Equal(100000, bl.congnov2.Tongtamung);

            bl.congnov2.Thu = bl.congnov2.Tongthu;
            bl.congnov2.Ngaytt = Ngay;
            bl.congnov2.Taikhoantt = "thungan";
            using (NpgsqlTransaction t = Db.Conn.BeginTransaction()) { bl.Update(t); t.Commit(); }
            // nock 280000 is Psno 500000 less Tamung 100000 less Thu 120000. This shows Update
            // recomputes it from the values set just before.
            Assert.Equal(280000m, Db.Scalar("SELECT nock FROM current.congno WHERE mabn = 'BN1'"));
            Assert.Equal("thungan", Db.Scalar("SELECT taikhoantt FROM current.congno"));
        }

        [Fact]
        public void CongNoV2_RowWithoutDeleteFlagIsUpdated()
        {
            // A ledger row stored with xoa NULL is read as live, so the update saves on it too.
            Db.Exec("INSERT INTO current.congno (mabn, makb, maba, psno, tamung, thu) VALUES ('BN1','KB1','',500000,100000,0)");
            // The row from the previous insert has no xoa value, yet GetcongnoV2 reports it as
            // existing.
            CongNoV2 bl = new CongNoV2();
            bl.GetcongnoV2(new CongNoV2Info("BN1", "KB1", ""));
            Assert.True(bl.congnov2.BExist);
            bl.congnov2.Thu = 50000;
            // Db.InTrans commits by default, so the new thu is visible to the next query.
            Db.InTrans(t => bl.Update(t));
            Assert.Equal(50000m, Db.Scalar("SELECT thu FROM current.congno"));
        }

        [Fact]
        public void CongNoV2_InpatientTotalsAreReadByCaseCode()
        {
            // For a case code the 'ttu' row feeds the totals, the 'pt' row of 1 is left out of
            // Tongthu, and 'pc' is paid out.
            Db.Exec(@"INSERT INTO current.thuchi (mabn, makb, loai, thucthu, thucthuct, xoa) VALUES
                ('BN1','BA1','ttu',400000,350000,0), ('BN1','BA1','pt',1,1,0), ('BN1','BA1','pc',20000,20000,0)");
            CongNoV2 bl = new CongNoV2();
            bl.GetcongnoTrongChungTu(new CongNoV2Info("BN1", "", "BA1"));
            // Tongthu 350000 comes from thucthuct of 'ttu', Tongpsno 400000 from its thucthu, and
            // Tongchi 20000 from the 'pc' row.
            Assert.Equal(350000, bl.congnov2.Tongthu);
            Assert.Equal(400000, bl.congnov2.Tongpsno);
            Assert.Equal(20000, bl.congnov2.Tongchi);
            // With neither a visit nor a case code nothing is read: only the outpatient advance counts.
            bl.congnov2.Tungoaitru = 30000;
            bl.GetcongnoTrongChungTu(new CongNoV2Info("BN1", "", ""));
            Assert.Equal(30000, bl.congnov2.Tongtamung);
            // The earlier 350000 is reset to 0 by this call, not kept from the previous read.
            Assert.Equal(0, bl.congnov2.Tongthu);
        }

        [Fact]
        public void BenhNhanNo_DebtBook()
        {
            // Visit KB1 on the day: an insured drug (200000) and an insured test (100000 + 10000 difference), tuyen 1.
            Db.Exec(@"INSERT INTO current.psdangky (mabn, makb, maba, madt, tuyen, tienthu, mathe, tuoi, dvttuoi, ngaydk, thangkt, namkt, xoa, madv)
                VALUES ('BN1','KB1','','BH',1,0,'DN4790000000001',40,1,'2026-03-10 08:00','03','2026',0,'K01');
                INSERT INTO current.khambenh (makb, mabn, ngaykcb, thangkt, namkt, xoa) VALUES ('KB1','BN1','2026-03-10 08:00','03','2026',0);
                INSERT INTO current.pshdxn (mabn, makh, mahh, khochan, madt, soctvp, xoa, noitru, loaixn, ngayhd, thangkt, namkt, thanhtien, soluong, bhyt)
                VALUES ('BN1','KB1','T1','K1','BH','',0,0,'xbb','2026-03-10','03','2026',200000,10,1);
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, dathu, xoa, noitru, ngaykcb, thangkt, namkt, soluong, giabh, chenhlech, thanhtien, miengiam, dongia, bhyt)
                VALUES ('BN1','KB1','C1','BH',0,0,0,'2026-03-10 09:00','03','2026',1,100000,10000,110000,0,110000,1);");
            // The last two arguments are 0. The drug and test rows are not flagged as collected,
            // so the visit shows as an unrecorded debt.
            BenhNhanNo bl = new BenhNhanNo();
            DataRow ghi = bl.GetGhiNo(Ngay, "03", "2026", 0, 0).Rows.Cast<DataRow>().Single();
            Assert.Equal(100000m, ghi["bntra"]);
            // tongps 310000 is the drug's 200000 plus the test's thanhtien 110000, which includes
            // the 10000 difference.
            Assert.Equal(310000m, ghi["tongps"]);
            // Passing 30 as the fourth argument leaves bntra for this outpatient at 100000.
            Assert.Equal(100000m, bl.GetGhiNoCoNoiTruTronVien(Ngay, "03", "2026", 30, 0).Rows.Cast<DataRow>().Single()["bntra"]);
            // A visit under an outpatient record (maba starting with N) is not listed there.
            Db.Exec("UPDATE current.psdangky SET maba = 'N26.001' WHERE makb = 'KB1'");
            Assert.Empty(bl.GetGhiNoCoNoiTruTronVien(Ngay, "03", "2026", 30, 0).Rows);
            Db.Exec("UPDATE current.psdangky SET maba = '' WHERE makb = 'KB1'");
            // The newer list takes five numeric options. With all of them 0 it still lists the
            // outpatient visit.
            DataRow moi = bl.GetGhiNoCoNoiTruTronVienNew(Ngay, "03", "2026", 0, 0, 0, 0, 0).Rows.Cast<DataRow>().Single();
            Assert.Equal("KB1", moi["makb"]);
            // The per-patient detail list filters on the day, the month and both codes, and
            // matches the single visit.
            Assert.Equal(1, bl.GetBenhNhanXemChiTietNo(Ngay, "03", "2026", "BN1", "KB1").Rows.Count);
            DataTable chiTiet = bl.GetChiTietNo("BN1", "KB1");
            // Test charges are listed under their own name, while drugs are gathered under the
            // label 'Thuốc'.
            Assert.Equal(110000m, chiTiet.Select("tencls = 'Cong thuc mau'")[0]["thanhtien"]);
            Assert.Equal(200000m, chiTiet.Select("tencls = 'Thuốc'")[0]["thanhtien"]);

            // The debt is recorded, collected, then the collection is undone.
            Debt("KB1", "2026-03-10 10:00", 0, 0, null);
            // Once a live benhnhanno row exists the visit leaves the to-record list and moves to
            // the to-collect list.
            Assert.Empty(bl.GetGhiNo(Ngay, "03", "2026", 0, 0).Rows);
            Assert.Equal("KB1", bl.GetThuNo(Ngay, "03", "2026").Rows.Cast<DataRow>().Single()["makb"]);
            // Collecting stores the receipt number and time with the kind 'pt', and sets dathu to
            // 1.
            bl.Update("KB1", "PT.00001/03", Ngay.AddHours(11), "pt");
            Assert.Equal(1m, Db.Scalar("SELECT dathu FROM current.benhnhanno WHERE makb = 'KB1'"));
            Assert.Equal(1, bl.GetThuNoToanBo(Ngay, "03", "2026").Rows.Count);
            // The following day lists nothing, so GetThuNoToanBo is limited to the given day.
            Assert.Empty(bl.GetThuNoToanBo(Ngay.AddDays(1), "03", "2026").Rows);
            Assert.Equal("X", bl.GetDaThuNoToanBo(Ngay, Ngay, "03", "2026").Rows[0]["dathubn"]);
            // Delete reverses the collection: dathu goes back to 0 and soctvp is cleared to an
            // empty string.
            bl.Delete("KB1");
            Assert.Equal("", Db.Scalar("SELECT soctvp FROM current.benhnhanno WHERE makb = 'KB1' AND dathu = 0"));

            // A debt deleted (xoa 1) shows in the deletion log, the recorded one in the recording log.
            Debt("KB9", "2026-03-05 10:00", 0, 1, "2026-03-11 15:00");
            // KB9 was recorded on 5 March but deleted on 11 March. It is found in the 10 to 11
            // March range, which matches the deletion date.
            Assert.Equal("KB9", bl.GetDaXoaNo(Ngay, Ngay.AddDays(1), "03", "2026").Rows.Cast<DataRow>().Single()["makb"]);
            DataRow xoa = bl.GetNhatKyXoaNo(false).Rows.Cast<DataRow>().Single();
            Assert.Equal("KB9", xoa["makb"]);
            // hoten is joined from dmnhanvien through the deleting account 'thungan'.
            Assert.Equal("Nguyen Van An", xoa["hoten"]);
            // With true the log lists recorded debts, which here is only KB1, since KB9 is
            // deleted.
            Assert.Equal("KB1", bl.GetNhatKyXoaNo(true).Rows.Cast<DataRow>().Single()["makb"]);
            Assert.Equal("KB9", bl.GetNhatKyXoaNoTheoThang("03", "2026", false).Rows.Cast<DataRow>().Single()["makb"]);
            // April has no entries, so the monthly log filters on thangkt and namkt.
            Assert.Empty(bl.GetNhatKyXoaNoTheoThang("04", "2026", false).Rows);

            // A deleted debt row beside the recorded one repeats no charge.
            Debt("KB1", "2026-03-10 09:30", 0, 1, "2026-03-10 09:45");
            chiTiet = bl.GetChiTietNo("BN1", "KB1");
            // Still two rows with the drug at 200000, so the deleted row is not joined into the
            // charges.
            Assert.Equal(2, chiTiet.Rows.Count);
            Assert.Equal(200000m, chiTiet.Select("tencls = 'Thuốc'")[0]["thanhtien"]);
        }

        [Fact]
        public void BenhNhanNo_AbscondedInpatientIsListedWithItsDebt()
        {
            // BA1 (insured, tuyen 1) ran away (maxt 08) on the day: 300000 insured drugs less a 50000 return, 20000 advance.
            Db.Exec(@"INSERT INTO current.bnnoitru (maba, mabn, makb, madt, namvien, maxt, ravien, ngayrv, thangrv, namrv, madv, mathe, tuyen, ptthu)
                VALUES ('BA1','BN2','KB7','BH',1,'08',2,'2026-03-10 07:00','03','2026','K01','DN4790000000002',1,20);
                INSERT INTO current.psdangky (mabn, makb, maba, madt, tuyen, tienthu, mathe, tuoi, dvttuoi, xoa) VALUES ('BN2','KB7','BA1','BH',1,0,'DN4790000000002',60,1,0);
                INSERT INTO current.congno (mabn, maba, nodk, tamung, thu, chi, miengiam, xoa) VALUES ('BN2','BA1',0,20000,0,0,0,0);
                INSERT INTO current.pshdxn (mabn, makh, mahh, khochan, madt, xoa, noitru, loaixn, ngayhd, thanhtien, soluong, bhyt) VALUES
                ('BN2','BA1','T1','K1','BH',0,1,'xbb','2026-03-08',300000,30,1), ('BN2','BA1','T1','K1','BH',0,1,'nkt','2026-03-09',50000,5,1);");
            BenhNhanNo bl = new BenhNhanNo();
            // Patient share: round(250000 * ptthanhtoan 30 / 100) = 75000, less the advance.
            DataRow r = bl.GetGhiNoCoNoiTruTronVien(Ngay, "03", "2026", 30, 0).Rows.Cast<DataRow>().Single();
            // loaibn 1 marks the row as an inpatient stay rather than an outpatient visit.
            Assert.Equal(1, r["loaibn"]);
            Assert.Equal(55000m, r["bntra"]);
            // The newer list takes inpatients only when asked (iNoiTru 1), with the stay's ptthu 20%.
            Assert.Empty(bl.GetGhiNoCoNoiTruTronVienNew(Ngay, "03", "2026", 0, 0, 0, 0, 0).Rows);
            r = bl.GetGhiNoCoNoiTruTronVienNew(Ngay, "03", "2026", 0, 0, 0, 1, 0).Rows.Cast<DataRow>().Single();
            Assert.Equal("BA1", r["makb"]);
            // 50000 is 20% of the net 250000.
            Assert.Equal(50000m, r["bntra"]);
            // The inpatient detail list matches BN2 and BA1 on that day.
            Assert.Equal(1, bl.GetBenhNhanXemChiTietNoNoiTru(Ngay, "03", "2026", "BN2", "BA1").Rows.Count);
        }

        [Fact]
        public void BenhNhanNo_ThuNoKeepsLastMonthsOpenDebtsAndSkipsDeletedOnes()
        {
            // KA is December and open, KB December and collected, KC March and open, KD January
            // and deleted.
            Debt("KA", "2025-12-20 10:00", 0, 0, null);
            Debt("KB", "2025-12-21 10:00", 1, 0, null);
            Debt("KC", "2026-03-01 10:00", 0, 0, null);
            Debt("KD", "2026-01-05 10:00", 0, 1, "2026-01-06 10:00");
            Db.Exec("UPDATE current.benhnhanno SET thangkt = '12', namkt = '2025' WHERE makb IN ('KA','KB')");
            Db.Exec("UPDATE current.benhnhanno SET thangkt = '01' WHERE makb = 'KD'");
            BenhNhanNo bl = new BenhNhanNo();
            // On 15 January, month 01, only the open December debt KA is listed. The collected KB
            // and the deleted KD are not.
            Assert.Equal("KA", bl.GetThuNo(new DateTime(2026, 1, 15), "01", "2026").Rows.Cast<DataRow>().Single()["makb"]);
            // 31 March already booked to April: March's open debt is listed.
            Assert.Equal("KC", bl.GetThuNo(new DateTime(2026, 3, 31), "04", "2026").Rows.Cast<DataRow>().Single()["makb"]);
            // Collecting a deleted debt changes nothing, so dathu stays 0.
            bl.Update("KD", "PT9", Ngay, "pt");
            Assert.Equal(0m, Db.Scalar("SELECT dathu FROM current.benhnhanno WHERE makb = 'KD'"));
        }

        [Fact]
        public void ChiTra_Payouts()
        {
            // BN1's visit KB1 is registered in March and BN2's stay BA1 in February. Both are
            // under category TP, with no insurance.
            Db.Exec(@"INSERT INTO current.psdangky (mabn, makb, maba, madt, tuoi, dvttuoi, ngaydk, thangkt, namkt, madv, xoa)
                VALUES ('BN1','KB1','','TP',40,1,'2026-03-10 08:00','03','2026','K01',0),
                ('BN2','KB7','BA1','TP',60,1,'2026-02-20 08:00','02','2026','K01',0);
                INSERT INTO current.thuchi (soct, loai, mabn, makb, madt, madv, taikhoan, ngayct, thangkt, namkt, xoa, thucthu, thucthuct, tongtien) VALUES
                ('PT1','pt','BN1','KB1','TP','K01','thungan','2026-03-10 09:00','03','2026',0,150000,150000,150000),
                ('PC1','pct','BN1','KB1','TP','K01','thungan','2026-03-12 09:00','03','2026',0,20000,20000,20000),
                ('PC2','pct','BN2','BA1','TP','K01','thungan','2026-03-15 09:00','03','2026',0,500000,500000,500000);
                INSERT INTO current.chidinhcls (mabn, makb, macls, soctvp, xoa, thangkt, namkt, dongia, soluong, thanhtien)
                VALUES ('BN1','KB1','C1','PT1',0,'03','2026',50000,2,100000);
                INSERT INTO current.pshdxn (mabn, makh, mahh, soctvp, giaban, soluong, thanhtien) VALUES
                ('BN1','KB1','T1','PT1',1000,20,20000), ('BN1','KB1','T1','PT1',1000,30,30000);
                INSERT INTO current.bnnoitru (maba, mabn, makb, madt, madv, namvien, ravien, ngayvv, ngayrv, thangrv, namrv, tienhotro, tthotro)
                VALUES ('BA1','BN2','KB7','TP','K01',1,1,'2026-02-20','2026-03-14','03','2026',500000,1);");
            ChiTra bl = new ChiTra();
            // Only BN1 has a 'pct' payout receipt on a visit, so only BN1 is listed.
            DataRow bn = bl.GetBenhNhanChiTra("03", "2026", Ngay).Rows.Cast<DataRow>().Single();
            Assert.Equal("BN1", bn["mabn"]);
            Assert.Equal("KB1", bn["makb"]);
            // The day and month are passed as strings ("10", "3") alongside the booking month.
            // Both the charge receipt PT1 and the payout PC1 are returned, and they are sorted
            // here because the order is not checked.
            Assert.Equal(new[] { "PC1", "PT1" }, bl.GetChungTuChiTra("KB1", "BN1", "10", "3", "2026", "03", "2026").Rows.Cast<DataRow>().Select(r => (string)r["soct"]).OrderBy(s => s).ToArray());
            Assert.Equal(2m, bl.GetCLSChiTra("PT1", "03", "2026").Rows[0]["soluong"]);
            // With an empty month the test line is still found by receipt number and year.
            Assert.Equal(1, bl.GetCLSChiTra("PT1", "", "2026").Rows.Count);
            DataRow thuoc = bl.GetThuocChiTra("PT1", "BN1", "KB1").Rows.Cast<DataRow>().Single();
            // The two drug lines on PT1 (20 and 30) come back as one row with soluong 50.
            Assert.Equal(50m, thuoc["soluong"]);
            Assert.Equal("Paracetamol", thuoc["tenhh"]);
            Assert.Equal("BN1", bl.GetBenhNhanThuTuDo(Ngay, "03", "2026").Rows.Cast<DataRow>().Single()["mabn"]);
            // A null date and an empty month list every patient of the year, which here is both.
            Assert.Equal(2, bl.GetBenhNhanThuTuDo(null, "", "2026").Rows.Count);
            Assert.Equal("BN2", bl.GetBenhNhanThuTuDo(null, "02", "2026").Rows.Cast<DataRow>().Single()["mabn"]);
            // BA1 is discharged on 14 March with tienhotro 500000 and tthotro 1, and is listed for
            // support payouts.
            Assert.Equal("BA1", bl.GetBenhNhanChiHoTro("03", "2026", Ngay).Rows.Cast<DataRow>().Single()["makb"]);
            // The support payout PC2 is found by the patient and case codes.
            Assert.Equal("PC2", bl.GetChungTuChiHoTro("BN2", "BA1").Rows.Cast<DataRow>().Single()["soct"]);
        }
    }
}
