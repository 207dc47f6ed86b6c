/*
 * Exercises the outpatient, outpatient-record and inpatient business classes against the test
 * database. Each fact inserts its own visit, drug and test rows, reads the lists and settlement
 * tables back, and checks amounts on the store rows "01" (drugs) and "xn" (tests). Every expected
 * sum is worked from the inserted amounts, so changing a seed value means re-deriving the asserts
 * that use it. Some facts also write through the classes: payment flags, receipt stamps and
 * cancellations. Those effects are then read straight from the tables with Db.Scalar.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;
using Entities = HosFees.DataAccess.Entities;

namespace HosFees.Tests
{
    /// <summary>Outpatients, outpatient records and inpatients, on rows of March 2026.</summary>
    public class PatientTests
    {
        /// <summary>
        /// Working day passed to every list and settlement call. The "03" and "2026" strings passed
        /// beside it match this date and the thangkt/namkt of the inserted rows.
        /// </summary>
        static readonly DateTime Ngay = new DateTime(2026, 3, 10);

        /// <summary>
        /// xUnit builds a new instance for each fact, so DebtTests.Seed runs before every one of
        /// them.
        /// </summary>
        public PatientTests() => DebtTests.Seed();

        /// <summary>
        /// Picks the settlement row of one store by its kho code. Single throws when there are none
        /// or several, so each lookup also checks that the store appears exactly once.
        /// </summary>
        static DataRow Kho(DataTable t, string kho) => t.Select("kho = '" + kho + "'").Single();

        [Fact]
        public void BNNgoaiTru_ListsSettlementAndPayment()
        {
            // KB1: an insured visit on the day with an insured drug (200000, 180000 at the insured price),
            // a self-paid drug (30000) and an insured test (2 x 50000, 15000 difference each).
            Db.Exec(@"INSERT INTO current.psdangky (mabn, makb, maba, madt, tuyen, mathe, tuoi, dvttuoi, ngaydk, thangkt, namkt, xoa, madv, dathu)
                VALUES ('BN1','KB1','','BH',0,'DN4790000000001',40,1,'2026-03-10 08:00','03','2026',0,'K01',0);
                INSERT INTO current.khambenh (makb, mabn, ngaykcb, thangkt, namkt, xoa, kqcdoan, kqcdoanp, tinhtrang)
                VALUES ('KB1','BN1','2026-03-10 08:00','03','2026',0,'Cum','Ho',1);
                INSERT INTO current.pshdxn (mabn, makh, mahh, khochan, madt, xoa, noitru, toacon, loaixn, thanhtien, thanhtienbhyt, bhyt) VALUES
                ('BN1','KB1','T1','K1','BH',0,0,0,'xbb',200000,180000,1), ('BN1','KB1','T1','K1','BH',0,0,0,'xbb',30000,0,0);
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, xoa, noitru, bhyt, soluong, giabh, chenhlech, thanhtien)
                VALUES ('BN1','KB1','KB1','C1','BH',0,0,1,2,50000,15000,130000);
                INSERT INTO current.chungtu (makh, tenkhbl, loaixn, loaitoa, xoa, ngayhd, madv)
                VALUES ('BL1','Khach le','xbl',1,0,'2026-03-10 10:00','K01');");
            BNNgoaiTru bl = new BNNgoaiTru();
            Assert.Equal("BN1", bl.GetBNNgoaiTru(Ngay, "03", "2026", 0, false).Rows.Cast<DataRow>().Single()["mabn"]);
            // The diagnosis comes back as kqcdoan and kqcdoanp joined with " / ".
            Assert.Equal("Cum / Ho", bl.GetBenhNhanPK(Ngay, "03", "2026").Rows.Cast<DataRow>().Single()["kqcdoan"]);
            Assert.Equal("Cum / Ho", bl.GetBenhNhanPKTheoThang(Ngay, "03", "2026").Rows.Cast<DataRow>().Single()["kqcdoan"]);
            Assert.Equal("KB1", bl.GetBNNgoaiTruTheoThang(Ngay, "03", "2026").Rows.Cast<DataRow>().Single()["makb"]);

            // Worked figures for the drug row: psthuphi 30000 comes from the self-paid line, and
            // psbhyt 200000 is the insured line at its full amount. For the test row, psthuphi is
            // 2 x 15000 = 30000 and psbhyt is 2 x 50000 = 100000. There are only two rows, one per
            // store.
            DataTable kt = bl.KetToan("BN1", "KB1", "0", Ngay);
            Assert.Equal(2, kt.Rows.Count);
            Assert.Equal(30000m, Kho(kt, "01")["psthuphi"]);
            Assert.Equal(200000m, Kho(kt, "01")["psbhyt"]);
            Assert.Equal(30000m, Kho(kt, "xn")["psthuphi"]);
            Assert.Equal(100000m, Kho(kt, "xn")["psbhyt"]);
            Assert.Equal(200000m, Kho(kt, "01")["thanhtien"]);
            // In the price-difference form the insured drug counts at its insured price, so psbhyt
            // is 180000. The 20000 above that price joins the self-paid 30000, making psthuphi
            // 50000. The test row keeps its earlier figures.
            DataTable cl = bl.KetToanChenhLechGiaThuoc("BN1", "KB1", "0", Ngay);
            Assert.Equal(50000m, Kho(cl, "01")["psthuphi"]);
            Assert.Equal(180000m, Kho(cl, "01")["psbhyt"]);
            Assert.Equal(30000m, Kho(cl, "xn")["psthuphi"]);

            // Update and Delete act on the visit named by the entity's Makb. Update sets dathu to
            // 1 and Delete puts it back to 0.
            bl.psdangky = new Entities.PsDangKy { Makb = "KB1" };
            bl.Update();
            Assert.Equal(1m, Db.Scalar("SELECT dathu FROM current.psdangky WHERE makb = 'KB1'"));
            bl.Delete();
            Assert.Equal(0m, Db.Scalar("SELECT dathu FROM current.psdangky WHERE makb = 'KB1'"));
            // The second argument is expected in tienck and the third in tienskb of the same
            // visit.
            bl.UpdateTienCK("KB1", 5000, 12000);
            Assert.Equal(12000m, Db.Scalar("SELECT tienskb FROM current.psdangky WHERE makb = 'KB1' AND tienck = 5000"));
            // A failed update leaves no transaction open on the shared connection.
            Assert.ThrowsAny<Exception>(() => bl.UpdateTienCK(null, 5000, 12000));
            // This empty transaction is the check that the shared connection can still open a
            // transaction after the failed call above.
            Db.InTrans(t => { });
        }

        [Fact]
        public void BNNgoaiTru_RetailBuyersAnd48HourWindow()
        {
            // KB0 was seen two days before (tinhtrang 0); KB1 on the day; a retail sale BL1 on the day.
            Db.Exec(@"INSERT INTO current.psdangky (mabn, makb, madt, xoa) VALUES ('BN1','KB1','BH',0), ('BN2','KB0','TP',0);
                INSERT INTO current.khambenh (makb, mabn, ngaykcb, thangkt, namkt, xoa, tinhtrang) VALUES
                ('KB1','BN1','2026-03-10 08:00','03','2026',0,1), ('KB0','BN2','2026-03-08 08:00','03','2026',0,0);
                INSERT INTO current.chungtu (makh, tenkhbl, loaixn, loaitoa, xoa, ngayhd) VALUES ('BL1','Khach le','xbl',1,0,'2026-03-10 10:00');");
            BNNgoaiTru bl = new BNNgoaiTru();
            // A fourth argument of 1 adds the retail sale BL1. A fifth argument of true adds KB0,
            // seen on 8 March with tinhtrang 0, which the plain list leaves out.
            Assert.Equal(new[] { "KB1" }, Makb(bl.GetBNNgoaiTru(Ngay, "03", "2026", 0, false)));
            Assert.Equal(new[] { "BL1", "KB1" }, Makb(bl.GetBNNgoaiTru(Ngay, "03", "2026", 1, false)));
            Assert.Equal(new[] { "KB0", "KB1" }, Makb(bl.GetBNNgoaiTru(Ngay, "03", "2026", 0, true)));
            // Setting vpnhathuoc 1 takes retail sales of loaitoa 0 even without iBanLe.
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('vpnhathuoc','1')");
            // BL1 has loaitoa 1, so even with the setting on it stays out of the list when iBanLe
            // is 0.
            Assert.Equal(new[] { "KB1" }, Makb(bl.GetBNNgoaiTru(Ngay, "03", "2026", 0, false)));
        }

        /// <summary>
        /// Sorted, so the asserts do not depend on the row order the queries return.
        /// </summary>
        static string[] Makb(DataTable t) => t.Rows.Cast<DataRow>().Select(r => (string)r["makb"]).OrderBy(s => s).ToArray();

        [Fact]
        public void BANgoaiTru_RecordSettlesItsDrugsAndTests()
        {
            // Outpatient record BA2 (namvien 0): a self-paid drug of 40000 and a test of 60000 on receipt PT9 (HD9 for the service part).
            Db.Exec(@"INSERT INTO current.bnnoitru (maba, mabn, makb, madt, namvien, ravien, madv, mathe, tuyen, ngayvv)
                VALUES ('BA2','BN2','KB2','TP',0,0,'K01','',0,'2026-03-01');
                INSERT INTO current.psdangky (mabn, makb, maba, madt, xoa) VALUES ('BN2','KB2','BA2','TP',0);
                INSERT INTO current.congno (mabn, maba, nodk, psno, tamung, thu, chi, miengiam) VALUES ('BN2','BA2',0,300000,100000,0,0,0);
                INSERT INTO current.pshdxn (mabn, makh, mahh, khochan, madt, xoa, noitru, loaitoa, toacon, ngayhd, loaixn, thanhtien, soluong, giaban, bhyt, soctvp)
                VALUES ('BN2','BA2','T1','K1','TP',0,0,0,0,'2026-03-05','xbb',40000,4,10000,0,'');
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, xoa, noitru, ngaykcb, soluong, dongia, giabh, chenhlech, thanhtien, soctvp, soctvphd, loaixn, dathu)
                VALUES ('BN2','KB2','BA2','C1','TP',0,0,'2026-03-05 09:00',1,60000,50000,0,60000,'PT9','HD9','pt',1);");
            BANgoaiTru ba = new BANgoaiTru();
            // tamung is the 100000 from the record's congno row.
            Assert.Equal(100000m, ba.GetBANgoaiTru(Ngay, "03", "2026").Rows.Cast<DataRow>().Single()["tamung"]);
            DataTable kt = ba.KetToan("BA2", "0", Ngay);
            Assert.Equal(40000m, Kho(kt, "01")["psthuphi"]);
            Assert.Equal(40000m, Kho(kt, "01")["thanhtien"]);
            Assert.Equal(60000m, Kho(kt, "xn")["psthuphi"]);

            // Settling the drugs stamps the receipt on them; the record's drug list is then read by that receipt.
            ba.thuoc = new Entities.Thuoc { Soctvp = "PT9", Makh = "BA2" };
            // The item codes are passed already quoted, as a list. The receipt number and record
            // come from the thuoc entity set just above.
            ba.UpdateThuocNoi("'T1'", Ngay);
            Assert.Equal("PT9", Db.Scalar("SELECT soctvp FROM current.pshdxn WHERE makh = 'BA2'"));
            ThuocBANgoaiTru thuoc = new ThuocBANgoaiTru();
            Assert.Equal(40000m, thuoc.GetThuocBANgoaiTru("BN2", "BA2", "PT9", Ngay).Rows.Cast<DataRow>().Single()["thanhtien"]);
            // The daily forms read only the given day. 5 March, the drug's ngayhd, finds it, while
            // 10 March does not.
            Assert.Single(thuoc.GetThuocBANgoaiTruHangNgay("BN2", "BA2", "PT9", Ngay.AddDays(-5)).Rows);
            Assert.Empty(thuoc.GetThuocBANgoaiTruHangNgay("BN2", "BA2", "PT9", Ngay).Rows);

            CanLamSangBANgoaiTru cls = new CanLamSangBANgoaiTru();
            Assert.Equal(60000m, cls.GetCLSBANgoaiTru("BA2", "PT9", Ngay, "BN2").Rows.Cast<DataRow>().Single()["thanhtien"]);
            // The service-document forms find the test by its second receipt number HD9 rather
            // than PT9.
            Assert.Single(cls.GetCLSBANgoaiTruChungTuDichVu("BA2", "HD9", Ngay).Rows);
            Assert.Single(cls.GetCLSBANgoaiTruHangNgay("BA2", "PT9", Ngay.AddDays(-5)).Rows);
            Assert.Single(cls.GetCLSBANgoaiTruHangNgayChungTuDichVu("BA2", "HD9", Ngay.AddDays(-5)).Rows);
            // Cancelling the receipt frees the tests again.
            cls.canlamsang = new Entities.CanLamSang { Makb = "KB2" };
            // After cancellation the test's soctvp is blank and dathu is back to 0, which is how
            // the query below finds it.
            cls.DeleteCLSBANgoaiTru("PT9", "pt", 0, Ngay);
            Assert.Equal(0m, Db.Scalar("SELECT dathu FROM current.chidinhcls WHERE soctvp = '' AND makb = 'KB2'"));

            DataRow no = new ReportBANgoaiTru().RptCongNoBANgoaiTru("03", "2026").Tables["rptcongno"].Rows.Cast<DataRow>().Single();
            Assert.Equal("BA2", no["maba"]);
            // nock is psno 300000 less tamung 100000, giving 200000.
            Assert.Equal(200000m, no["nock"]);
        }

        [Fact]
        public void BNNoiTru_ListAndSettlement()
        {
            // Inpatient BA1 (insured): drug 100000 (80000 at the insured price), an insured return of 10000,
            // an insured child-prescription line (left out) and an insured test of 2 x 50000 with 15000 difference.
            Db.Exec(@"INSERT INTO current.bnnoitru (maba, mabn, makb, madt, namvien, ravien, ngayvv, tuyen, mathe, madv)
                VALUES ('BA1','BN1','KB3','BH',1,0,'2026-03-01',0,'DN4790000000001','K01');
                INSERT INTO current.psdangky (mabn, makb, maba, madt, xoa) VALUES ('BN1','KB3','BA1','BH',0);
                INSERT INTO current.congno (mabn, maba, tamung) VALUES ('BN1','BA1',500000);
                INSERT INTO current.pshdxn (mabn, makh, mahh, khochan, madt, xoa, noitru, toacon, ngayhd, loaixn, thanhtien, thanhtienbhyt, giabhyt, bhyt) VALUES
                ('BN1','BA1','T1','K1','BH',0,1,0,'2026-03-02','xbb',100000,80000,8000,1),
                ('BN1','BA1','T1','K1','BH',0,1,0,'2026-03-03','nkt',10000,10000,0,1),
                ('BN1','BA1','T1','K1','BH',0,1,1,'2026-03-03','xbb',77000,77000,0,1);
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, xoa, noitru, toacon, ngaykcb, bhyt, soluong, giabh, chenhlech, thanhtien)
                VALUES ('BN1','KB3','BA1','C1','BH',0,1,0,'2026-03-04 09:00',1,2,50000,15000,130000);");
            BNNoiTru bl = new BNNoiTru();
            Assert.Equal(500000m, bl.GetBNNoiTru(Ngay, "03", "2026", false).Rows.Cast<DataRow>().Single()["tamung"]);
            // Worked drug figures: psthuphi is 100000 - 80000 = 20000 and psbhyt is 80000. The
            // insured return gives trabhyt 10000 and lowers thanhtien to 100000 - 10000 = 90000.
            // The 77000 toacon 1 line adds nothing. The test gives psthuphi 2 x 15000 = 30000 and
            // psbhyt 2 x 50000 = 100000.
            DataTable kt = bl.KetToan("BN1", "BA1", "0", Ngay);
            Assert.Equal(20000m, Kho(kt, "01")["psthuphi"]);
            Assert.Equal(80000m, Kho(kt, "01")["psbhyt"]);
            Assert.Equal(10000m, Kho(kt, "01")["trabhyt"]);
            Assert.Equal(30000m, Kho(kt, "xn")["psthuphi"]);
            Assert.Equal(100000m, Kho(kt, "xn")["psbhyt"]);
            Assert.Equal(90000m, Kho(kt, "01")["thanhtien"]);
            // For this stay the price-difference form yields the same drug figures as KetToan.
            DataTable cl = bl.KetToanChenhLechGiaThuoc("BN1", "BA1", "0", Ngay);
            Assert.Equal(20000m, Kho(cl, "01")["psthuphi"]);
            Assert.Equal(80000m, Kho(cl, "01")["psbhyt"]);
            Assert.Equal(90000m, Kho(cl, "01")["thanhtien"]);
            // A second-category insured patient (bhyt 2) also pays the part above the insured price.
            Db.Exec(@"INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('B2','Bao hiem 2',2);
                INSERT INTO current.pshdxn (mabn, makh, mahh, khochan, madt, xoa, noitru, toacon, ngayhd, loaixn, thanhtien, thanhtienbhyt, giabhyt, bhyt)
                VALUES ('BN2','BA3','T1','K1','B2',0,1,0,'2026-03-02','xbb',100000,80000,8000,1);");
            // The same drug line under the bhyt 2 category still puts the 20000 above the insured
            // price into psthuphi: 100000 - 80000.
            Assert.Equal(20000m, Kho(bl.KetToan("BN2", "BA3", "0", Ngay), "01")["psthuphi"]);
            // Before the stay's first line nothing is settled.
            Assert.Empty(bl.KetToan("BN1", "BA1", "0", new DateTime(2026, 3, 1)).Rows);

            // The detail adds every drug line, the return and the child prescription included:
            // 100000 + 10000 + 77000 = 187000.
            DataTable ct = bl.ChiTietKetToan("BA1");
            Assert.Equal(187000m, ct.Select("tendv = 'Thuốc'").Single()["thanhtien"]);
            Assert.Equal(130000m, ct.Select("tendv = 'Xet nghiem'").Single()["thanhtien"]);

            // An insured child-prescription test is left out of the price-difference settlement too.
            Db.Exec(@"INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, xoa, noitru, toacon, ngaykcb, bhyt, soluong, giabh, chenhlech, thanhtien)
                VALUES ('BN1','KB3','BA1','C1','BH',0,1,1,'2026-03-04 09:00',1,1,40000,0,40000);");
            // psbhyt stays at 2 x 50000 = 100000, because the extra 40000 toacon 1 test does not
            // count.
            Assert.Equal(100000m, Kho(bl.KetToanChenhLechGiaThuoc("BN1", "BA1", "0", Ngay), "xn")["psbhyt"]);
        }

        [Fact]
        public void BNNoiTru_DischargedLastMonthOnlyOnRequest()
        {
            Db.Exec(@"INSERT INTO current.bnnoitru (maba, mabn, madt, namvien, ravien, ngayrv, thangrv, namrv) VALUES
                ('BA1','BN1','BH',1,1,'2026-02-20','02','2026'), ('BA2','BN2','TP',1,1,'2026-03-05','03','2026');
                INSERT INTO current.psdangky (mabn, makb, maba, madt, xoa) VALUES ('BN1','KB1','BA1','BH',0), ('BN2','KB2','BA2','TP',0);");
            BNNoiTru bl = new BNNoiTru();
            // BA1 left in February, so it appears only when the last argument is true. BA2,
            // discharged in March, appears in both lists.
            Assert.Equal(new[] { "BA2" }, bl.GetBNNoiTru(Ngay, "03", "2026", false).Rows.Cast<DataRow>().Select(r => (string)r["maba"]).ToArray());
            Assert.Equal(2, bl.GetBNNoiTru(Ngay, "03", "2026", true).Rows.Count);
        }
    }
}
