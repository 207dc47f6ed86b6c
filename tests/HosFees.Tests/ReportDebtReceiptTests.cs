/*
 * Checks the Report queries against one fixed March 2026 data set. They cover inpatient debts,
 * discharges, absconded patients, receipt books and per-staff receipt listings. Rows rebuilds that
 * set before every fact, and each expected figure is derived from it. Changing a seeded amount,
 * date or flag therefore means re-tracing every assert that reads it. Col joins a whole column
 * into one string, so row order is part of each expectation.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Debts, discharged and absconded patients, receipt books and listings of Report.</summary>
    public class ReportDebtReceiptTests
    {
        /// <summary>
        /// First and last day of March 2026, the range given to the dated reports. Being internal,
        /// they can be reached from other classes of the test assembly.
        /// </summary>
        internal static readonly DateTime BD = new DateTime(2026, 3, 1), KT = new DateTime(2026, 3, 31);
        readonly Report report = new Report();

        public ReportDebtReceiptTests()
        {
            // xUnit creates a fresh instance per fact, so the data set is rebuilt before each one.
            Rows();
        }

        /// <summary>March 2026, book Q1/AA: CT1 (BN1, tn1, 165000: C1 40000 + CK 20000 + C3 50000 less 5000 waived + drug 60000,
        /// settles a debt), CT2 (BN2 insured 20%, tn2, 57000), TU3/TT3 (inpatient N1 of BN3: advance 500000, settlement 700000),
        /// TD6 walk-in 50000, CT9 deleted 10/03 by tn2, CH5 payout 30000; N1 discharged 20/03 owing 70000, N4 still in with 200000 credit.</summary>
        internal static void Rows()
        {
            // The shipped settings are applied first; the tables below are then emptied and
            // refilled, and hdthudichvu is set to '0'.
            Db.ShippedSettings();
            // N1's congno row holds psno 700000, tamung 500000, thu 200000, chi 100000 and
            // miengiam 30000. N4 has 300000 advanced against 100000 incurred. CT9 has xoa 1, CH5
            // is a pct payout and TD6 a pttd walk-in receipt. The BN1 benhnhanno row with dathu 1
            // ties CT1 to a recorded debt. CT2's drug line has theodon 20 but soluong 0.
            Db.Exec(@"TRUNCATE current.thuchi, current.dmbenhnhan, current.dmnhanvien, current.dmdonvi, current.dmphong, current.dmdoituong, current.psdangky,
                  current.bnnoitru, current.congno, current.chungtu, current.chidinhcls, current.dmcls, current.dmloaicls, current.dmkhocls, current.dmkhocp,
                  current.pshdxn, current.dmthuoc, current.dmkho, current.dmloaikhoql, current.dmquyenbl, current.benhnhanno;
                INSERT INTO current.system (tents, giatri) VALUES ('hdthudichvu','0');
                INSERT INTO current.dmnhanvien (manv, taikhoan, holot, ten) VALUES ('NV1','tn1','Le','Thu'), ('NV2','tn2','Pham','Ngan');
                INSERT INTO current.dmdonvi (madv, tendv, loaidv, dieutri) VALUES ('K01','khoa kham',1,1), ('K02','khoa noi',1,0), ('K09','Phong hanh chinh',2,1);
                INSERT INTO current.dmphong (maphong, tenphong, madv, noingoai) VALUES ('P01','Phong 1','K01',0), ('P02','Phong 2','K01',2), ('P03','Phong 3','K01',1), ('P04','Phong 4','K02',1);
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('TP','Thu phi',0), ('BH','Bao hiem',1);
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi, gioitinh) VALUES ('BN1','Nguyen Van','An','Hue',1), ('BN2','Tran Thi','Binh','Hue',0),
                  ('BN3','Le Van','Cuong','Hue',1), ('BN4','Do Thi','Dung','Hue',0);
                INSERT INTO current.psdangky (mabn, makb, maba, madv, madt, tuoi, dvttuoi, ngaydk, thangkt, namkt, xoa, tiepnhan, macc, tuyen, tienthu) VALUES
                  ('BN1','KB1',null,'K01','TP',30,1,'2026-03-05','03','2026',0,'','',0,0), ('BN2','KB2',null,'K01','BH',40,1,'2026-03-06','03','2026',0,'','',0,0),
                  ('BN3','KB3','N1','K02','TP',50,1,'2026-03-01','03','2026',0,'','',0,0), ('BN4','KB4','N4','K02','TP',60,1,'2026-03-02','03','2026',0,'','',0,0);
                INSERT INTO current.bnnoitru (mabn, maba, makb, madv, madt, namvien, ravien, ngayvv, ngayrv, thangrv, namrv, maxt, ptthu, tienthu, vanchuyen) VALUES
                  ('BN3','N1','KB3','K02','TP',1,1,'2026-03-01','2026-03-20 09:00','03','2026','08',100,0,0),
                  ('BN4','N4','KB4','K02','TP',1,0,'2026-03-02',null,null,null,null,100,0,0);
                INSERT INTO current.congno (mabn, maba, makb, madv, nodk, tamung, psno, thu, chi, miengiam, thatthu, xoa) VALUES
                  ('BN3','N1',null,'K02',0,500000,700000,200000,100000,30000,0,0), ('BN4','N4',null,'K02',0,300000,100000,0,0,0,0,0),
                  ('BN1',null,'KB1','K01',0,0,120000,120000,0,0,0,0);
                INSERT INTO current.dmquyenbl (kyhieu, quyen, loai, tuso, denso, sudung) VALUES ('AA','Q1',0,'0000001','0000050',1);
                INSERT INTO current.thuchi (soct, sobl, quyen, khct, mabn, makb, loai, xoa, noitru, ptthu, thucthu, thucthuct, tongtien, ngayct, ngayxoa, thangkt, namkt, taikhoan, tenmay, madt, madv, lydo, nguoigiao, dain, tuoi, dvttuoi, loaibldv) VALUES
                  ('CT1','0000001','Q1','AA','BN1','KB1','pt',0,0,100,165000,165000,165000,'2026-03-05 08:00',null,'03','2026','tn1','MAY1','TP','K01','Vien phi','Nguyen Van An',1,30,1,0),
                  ('CT2','0000002','Q1','AA','BN2','KB2','pt',0,0,20,57000,57000,57000,'2026-03-06 09:00',null,'03','2026','tn2','MAY2','BH','K01','Vien phi','Tran Thi Binh',1,40,1,0),
                  ('TU3','0000003','Q1','AA','BN3','N1','tu',0,1,100,500000,0,500000,'2026-03-07 10:00',null,'03','2026','tn1','MAY1','TP','K02','Tam ung','Le Van Cuong',1,50,1,0),
                  ('TT3','0000004','Q1','AA','BN3','N1','ttu',0,1,100,700000,200000,700000,'2026-03-20 10:00',null,'03','2026','tn1','MAY1','TP','K02','Thanh toan','Le Van Cuong',1,50,1,0),
                  ('CT9','0000006','Q1','AA','BN1','KB1','pt',1,0,100,999,999,999,'2026-03-05 08:30','2026-03-10 11:00','03','2026','tn2','MAY2','TP','K01','Da xoa','Nguyen Van An',1,30,1,0),
                  ('CH5','0000007','Q1','AA','BN2','KB2','pct',0,2,100,30000,30000,30000,'2026-03-08 10:00',null,'03','2026','tn2','MAY2','BH','K01','Chi tra','Tran Thi Binh',1,40,1,0),
                  ('TD6','0000005','Q1','AA','BN1','KB1','pttd',0,0,100,50000,50000,50000,'2026-03-09 10:00',null,'03','2026','tn1','MAY1','TP','K01','Thu tu do','Nguyen Van An',1,30,1,0);
                INSERT INTO current.dmloaicls (maloai, tenloai, kho) VALUES ('XN','Xet nghiem','XN'), ('KB','Kham benh','KB'), ('PT','Phau thuat','PT');
                INSERT INTO current.dmkhocls (kho, diengiai, bhyt) VALUES ('XN','Xet nghiem',1), ('KB','Kham',1), ('PT','Phau thuat',1);
                INSERT INTO current.dmcls (macls, tencls, maloai, kho, macha, bhyt, giavon) VALUES ('C1','Cong thuc mau','XN','XN','',1,10000), ('CK','Kham noi','KB','KB','',1,0), ('C3','Bo bot','PT','PT','',0,0);
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, thanhtienmg, bhyt, dichvu, dathu, xoa, noitru, toacon, soctvp, loaixn, madv, maphong, manv, ngaykcb, thangkt, namkt) VALUES
                  ('BN1','KB1',null,'C1','TP',40000,0,1,0,40000,0,0,0,1,0,0,0,'CT1','pt','K01','P01','NV1','2026-03-05','03','2026'),
                  ('BN1','KB1',null,'CK','TP',20000,0,1,0,20000,0,0,0,1,0,0,0,'CT1','pt','K01','P01','NV1','2026-03-05','03','2026'),
                  ('BN1','KB1',null,'C3','TP',50000,0,1,0,50000,5000,0,0,1,0,0,0,'CT1','pt','K01','P01','NV1','2026-03-05','03','2026'),
                  ('BN2','KB2',null,'C1','BH',40000,30000,1,10000,40000,0,1,1,1,0,0,0,'CT2','pt','K01','P03','NV1','2026-03-06','03','2026'),
                  ('BN3','KB3','N1','C1','TP',300000,0,1,0,300000,0,0,0,1,0,1,0,'TT3','ttu','K02','P04','NV1','2026-03-15','03','2026');
                INSERT INTO current.dmloaikhoql (kho, diengiai) VALUES ('01','Thuoc');
                INSERT INTO current.dmkhocp (khocp, khocpc, khoaduoc, loai) VALUES ('NT','NT',1,1);
                INSERT INTO current.dmthuoc (mahh, kho, tenhh, dvt) VALUES ('T1','01','Paracetamol','vien');
                INSERT INTO current.dmkho (mahh, makho, bhyt) VALUES ('T1','NT',1);
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, giaban, theodon, soluong, thanhtien, bhyt, loaixn, xoa, noitru, toacon, khochan, madv, maphong, ngayhd, thangkt, namkt, sohd) VALUES
                  ('BN1','KB1','CT1','T1','TP',1000,60,60,60000,0,'xbl',0,0,0,'NT','K01','P01','2026-03-05','03','2026','HD1'),
                  ('BN2','KB2','CT2','T1','BH',1000,20,0,20000,1,'xbl',0,0,0,'NT','K01','P03','2026-03-06','03','2026','HD2'),
                  ('BN3','N1','TT3','T1','TP',1000,400,400,400000,0,'xbb',0,1,0,'NT','K02','P04','2026-03-15','03','2026','HD3');
                INSERT INTO current.benhnhanno (mabn, makb, soctvp, taikhoanghi, taikhoanxoa, dathu, xoa, ngayct, ngaydk, thangkt, namkt) VALUES
                  ('BN1','KB1','CT1','tn1 ',null,1,0,'2026-03-05','2026-03-05','03','2026'), ('BN2','KB2','CTX','tn1','TN2',0,1,'2026-03-06','2026-03-06','03','2026');");
        }

        /// <summary>
        /// Joins one column in row order, so the asserts fix the order too; DBNull becomes an empty
        /// field.
        /// </summary>
        internal static string Col(DataTable t, string col) => string.Join(",", t.Rows.Cast<DataRow>().Select(r => r[col].ToString()));
        /// <summary>
        /// Single throws unless exactly one row holds the value.
        /// </summary>
        internal static DataRow Row(DataTable t, string col, string value) => t.Rows.Cast<DataRow>().Single(r => r[col].ToString() == value);

        [Fact]
        public void DebtAndDischargeReportsBalanceTheInpatients()
        {
            DataSet cn = report.RptCongNo("03", "2026");
            DataTable t = cn.Tables["rptcongno"];
            Assert.Equal("N1,N4", Col(t, "maba"));
            // N1 owes 70000 and, being discharged, shows no credit. soravien is its discharge date
            // written as yyyyMMdd, 20260320.
            Assert.Equal(new object[] { 70000m, DBNull.Value, 20260320 }, new[] { t.Rows[0]["nock"], t.Rows[0]["condu"], t.Rows[0]["soravien"] });
            // N4 is still in hospital, so it has no debt, a 200000 credit (300000 - 100000) and a
            // soravien of 0.
            Assert.Equal(new object[] { DBNull.Value, 200000m, 0 }, new[] { t.Rows[1]["nock"], t.Rows[1]["condu"], t.Rows[1]["soravien"] });
            // Ordinal ordering keeps this check independent of the culture.
            Assert.Equal("TT3:Phiếu thu,TU3:Phiếu tạm ứng", string.Join(",", t.Rows[0].GetChildRows("ChiTiet").Select(r => r["soct"] + ":" + r["loai"]).OrderBy(x => x, StringComparer.Ordinal)));

            // In the RaVien forms the waiver counts on the paid side: 700000 - (500000 + 200000 + 30000 - 100000).
            DataTable rv = report.RptCongNoRaVien("03", "2026", 0).Tables["rptcongno"];
            Assert.Equal("N1", Col(rv, "maba"));
            Assert.Equal(70000m, rv.Rows[0]["nock"]);
            // A third argument of 99 lists the patient still in hospital instead of the discharged
            // one.
            Assert.Equal("N4", Col(report.RptCongNoRaVien("03", "2026", 99).Tables["rptcongno"], "maba"));
            DataTable rvDated = report.RptCongNoRaVien("03", "2026", 0, BD, KT).Tables["rptcongno"];
            Assert.Equal("N1", Col(rvDated, "maba"));
            Assert.Equal(70000m, rvDated.Rows[0]["nock"]);
            // The detailed form of the dated report returns two detail rows.
            Assert.Equal(2, report.RptCongNoRaVien("03", "2026", 1, BD, KT).Tables["rptcongnochitiet"].Rows.Count);

            DataRow tv = report.RptTronVien(BD, KT, "03", "2026", 100m).Tables["rpttronvien"].Rows.Cast<DataRow>().Single();
            // N1 leaves owing 70000 of psno 700000, so it is the only absconded row.
            Assert.Equal(new object[] { "N1", 70000m, 700000m }, new[] { tv["maba"], tv["conno"], tv["psno"] });
            DataRow ra = report.RptRaVien(BD, KT, "03", "2026", 100m).Tables[0].Rows.Cast<DataRow>().Single();
            // thuoc is the 400000 drug line and cls the 300000 test, with psno 700000 their sum.
            Assert.Equal(new object[] { 400000m, 300000m, 700000m, 70000m }, new[] { ra["thuoc"], ra["cls"], ra["psno"], ra["conno"] });
            // The day given is N1's discharge date, with 80 as the last argument.
            DataRow nn = report.RptTronVienNoNoiTru(new DateTime(2026, 3, 20), "03", "2026", 80).Tables["rpttronvien"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "N1", 700000m, 70000m }, new[] { nn["maba"], nn["psno"], nn["conno"] });

            // A second-card (toacon 2) service with no ttcon row still adds its self-paid 20000 to the patient's share.
            Db.Exec(@"INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, bhyt, dichvu, dathu, xoa, noitru, toacon, macon, ngaykcb, thangkt, namkt)
                VALUES ('BN3','KB3','N1','C1','BH',120000,100000,1,20000,120000,1,0,0,0,1,2,'NX','2026-03-15','03','2026')");
            // The new line's 20000 difference lifts psno from 700000 to 720000.
            Assert.Equal(720000m, report.RptRaVien(BD, KT, "03", "2026", 100m).Tables[0].Rows.Cast<DataRow>().Single()["psno"]);
        }

        [Fact]
        public void DischargeRangeAndSmallBalancesNarrowTheDebtReports()
        {
            // Still-in-hospital patients have no discharge date, so the dated form finds none; nor does a range after the discharge.
            Assert.Empty(report.RptCongNoRaVien("03", "2026", 99, BD, KT).Tables["rptcongno"].Rows);
            Assert.Empty(report.RptCongNoRaVien("03", "2026", 0, new DateTime(2026, 3, 21), KT).Tables["rptcongno"].Rows);
            // A patient discharged on another day, or already booked as a debtor that day, is not absconded.
            Assert.Empty(report.RptTronVienNoNoiTru(new DateTime(2026, 3, 19), "03", "2026", 80).Tables["rpttronvien"].Rows);
            Db.Exec("INSERT INTO current.benhnhanno (mabn, makb, xoa, ngaydk) VALUES ('BN3','N1',0,'2026-03-20')");
            Assert.Empty(report.RptTronVienNoNoiTru(new DateTime(2026, 3, 20), "03", "2026", 80).Tables["rpttronvien"].Rows);

            // 3 left owing: written off in RptTronVien (psno lowered to match), dropped by RptRaVien (keeps conno > 5).
            Db.Exec("UPDATE current.congno SET thu = 269997 WHERE maba = 'N1'");
            // Worked: thu 269997 leaves 700000 - (500000 + 269997 + 30000 - 100000) = 3, the
            // conno_init checked below.
            DataRow tv = report.RptTronVien(BD, KT, "03", "2026", 100m).Tables["rpttronvien"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { 3m, 0m, 699997m }, new[] { tv["conno_init"], tv["conno"], tv["psno"] });
            Assert.Empty(report.RptRaVien(BD, KT, "03", "2026", 100m).Tables[0].Rows);
        }

        [Fact]
        public void ReceiptBookReportsCountUsedAndMissingNumbers()
        {
            DataRow q = report.RptQuyenHD("", BD, KT, "03", "2026").Tables["quyenhd"].Rows.Cast<DataRow>().Single();
            // tongtien 972000 is CT1 165000 + CT2 57000 + TT3 700000 + TD6 50000, the four counted
            // in thucdung. con 44 is the book's 50 numbers less the 6 used.
            Assert.Equal(new object[] { 6d, 4L, 2d, 972000m, "0000007", 44d }, new[] { q["dung"], q["thucdung"], q["xoa"], q["tongtien"], q["mincon"], q["con"] });
            DataRow q2 = report.RptQuyenHD("tn2", BD, KT, "03", "2026").Tables["quyenhd"].Rows.Cast<DataRow>().Single();
            // For tn2 the range starts at its first receipt, 0000002, and only CT2's 57000 is
            // counted.
            Assert.Equal(new object[] { "0000002", 5d, 1L, 57000m }, new[] { q2["min"], q2["dung"], q2["thucdung"], q2["tongtien"] });
            DataRow ct = report.RptQuyenHDChiTiet("", BD, KT, "03", "2026").Tables["quyenhd"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { 5m, 1m, "0000001, 0000002, 0000004, 0000005", "0000006" }, new[] { ct["dung"], ct["xoa"], ct["bldung"], ct["mincon"] });

            Assert.Equal("Q1/AA", string.Join(",", report.GetQuyenBL("03", "2026").Rows.Cast<DataRow>().Select(r => r["quyen"] + "/" + r["khct"])));
            // 0000003 (TU3) and 0000006 (the deleted CT9) are not in the book listing.
            Assert.Equal("0000001,0000002,0000004,0000005,0000007", Col(report.RptBangKeBL("Q1", "AA").Tables["thuchi"], "sobl"));
            DataRow tuden = report.GetQuyenBLTuSoDenSo("Q1", "AA").Rows.Cast<DataRow>().Single();
            Assert.Equal("0000001-0000050", tuden["tuso"] + "-" + tuden["denso"]);
            // tn1's listing takes its four receipts, TU3 included. 0000002 and 0000007 belong to
            // tn2.
            Assert.Equal("0000001,0000003,0000004,0000005", Col(report.RptBangKeBLTheoNhanVien("Q1", "AA", "tn1").Tables["thuchi"], "sobl"));

            DataTable kl = report.RptBangKeBLKhongLayThuoc(BD, KT, "03", "2026").Tables["khonglaythuoc"];
            // CT2's drug line was prescribed 20 but dispensed 0. 4000 is its 20% share (ptthu 20)
            // of the 20000 line.
            Assert.Equal(new object[] { "KB2", 4000m }, new[] { kl.Rows[0]["makb"], kl.Rows[0]["tienthuoc"] });
            Assert.Equal("T1", kl.Rows[0].GetChildRows("ChiTiet").Single()["mahh"]);
            // A range ending on the receipt's own day takes it in.
            Assert.Equal("KB2", Col(report.RptBangKeBLKhongLayThuoc(BD, new DateTime(2026, 3, 6), "03", "2026").Tables["khonglaythuoc"], "makb"));
            DataRow chi = report.RptBangKeChiTra(BD, KT, "03", "2026").Tables["chitra"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "CH5", 30000m }, new[] { chi["soct"], chi["thucthu"] });

            // A second undispensed receipt of the same visit is listed too.
            Db.Exec(@"INSERT INTO current.thuchi (soct, sobl, quyen, khct, mabn, makb, loai, xoa, noitru, ptthu, thucthu, thucthuct, tongtien, ngayct, thangkt, namkt, taikhoan, madt, madv, lydo)
                  VALUES ('CT8','0000008','Q1','AA','BN2','KB2','pt',0,0,20,1000,1000,1000,'2026-03-07 09:00','03','2026','tn2','BH','K01','Vien phi');
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, giaban, theodon, soluong, thanhtien, bhyt, loaixn, xoa, noitru, toacon, khochan, madv, maphong, ngayhd, thangkt, namkt)
                  VALUES ('BN2','KB2','CT8','T1','BH',1000,1,0,1000,1,'xbl',0,0,0,'NT','K01','P03','2026-03-07','03','2026');");
            // Db.Col is used instead of this class's Col so the numbers can be sorted one by one.
            Assert.Equal(new[] { "0000002", "0000008" }, Db.Col(report.RptBangKeBLKhongLayThuoc(BD, KT, "03", "2026").Tables["khonglaythuoc"], "sobl").OrderBy(s => s));
        }

        [Fact]
        public void StaffListingsSplitWalkInAndDebtSettlingReceipts()
        {
            // Without free receipts, CT1 (it settled a recorded debt) is left out; with them the walk-in TD6 comes in too.
            Assert.Equal("0000002", Col(report.RptBangKeBLTheoNhanVienTheoNgay("", BD, KT, false, 0, "03", "2026", 0).Tables["thuchi"], "sobl"));
            // Without free receipts only CT2 is listed. With them, CT1 and the walk-in TD6 join
            // it.
            Assert.Equal("0000001,0000002,0000005", Col(report.RptBangKeBLTheoNhanVienTheoNgay("", BD, KT, true, 0, "03", "2026", 0).Tables["thuchi"], "sobl"));
            // For tn1, with 1 after the flag and 2 as the last argument, only the inpatient
            // settlement TT3 (0000004) is listed.
            Assert.Equal("0000004", Col(report.RptBangKeBLTheoNhanVienTheoNgay("tn1", BD, KT, true, 1, "03", "2026", 2).Tables["thuchi"], "sobl"));
            // A last argument of 1 gives no rows in this data set.
            Assert.Empty(report.RptBangKeBLTheoNhanVienTheoNgay("", BD, KT, true, 0, "03", "2026", 1).Tables["thuchi"].Rows);

            // The number after the dates picks the form: 0 lists the walk-in TD6.
            Assert.Equal("0000005", Col(report.RptBangKeBLTheoThuTuDoThuNo("tn1", BD, KT, 0, 0, "03", "2026", 0).Tables["thuchi"], "sobl"));
            // A form of 1 lists CT1, the receipt that settled BN1's recorded debt.
            Assert.Equal("0000001", Col(report.RptBangKeBLTheoThuTuDoThuNo("tn1", BD, KT, 1, 0, "03", "2026", 0).Tables["thuchi"], "sobl"));
            // A form of 2 with no staff filter lists both.
            Assert.Equal("0000001,0000005", Col(report.RptBangKeBLTheoThuTuDoThuNo("", BD, KT, 2, 0, "03", "2026", 0).Tables["thuchi"], "sobl"));
            // For inpatients the walk-in form likewise lists the walk-in receipt only, not the settlement TT3.
            Db.Exec("UPDATE current.thuchi SET noitru = 1 WHERE soct = 'TD6'");
            Assert.Equal("0000005", Col(report.RptBangKeBLTheoThuTuDoThuNo("tn1", BD, KT, 0, 1, "03", "2026", 0).Tables["thuchi"], "sobl"));
            // Book filters take strings: anything else is refused by the cast.
            Assert.Throws<InvalidCastException>(() => report.GetQuyenBLTuSoDenSo(1, "AA"));
        }
    }
}
