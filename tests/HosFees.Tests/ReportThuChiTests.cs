/*
 * Checks the income/expense, advance-fund and examination-fee reports of Report against one fixed
 * month of data. xUnit builds a new instance for every Fact, so the constructor reruns Rows() and
 * each test starts from the same rows. Rows a test adds, such as the retail sale BL1 or a system
 * setting, never reach the other tests. Each result is reduced with Sum or Col, so the checks rest
 * on totals and on sets of voucher numbers, not on row order.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Income/expense and advance reports of Report, over the March 2026 rows of Rows().</summary>
    public class ReportThuChiTests
    {
        /// <summary>
        /// BD and KT span 1 to 31 March 2026 and go with the strings "03" and "2026" on every call.
        /// They are internal static so other classes can reuse this period with Rows(). CT8, dated
        /// 27 February with thangkt '02', falls outside it.
        /// </summary>
        internal static readonly DateTime BD = new DateTime(2026, 3, 1), KT = new DateTime(2026, 3, 31);
        readonly Report report = new Report();

        public ReportThuChiTests()
        {
            Rows();
        }

        /// <summary>Outpatient receipts CT1 (tn1: test 40000 + visit 20000 + drug 60000 = 120000) and CT2 (tn2, insured 20%:
        /// 16000 + 7000 + 34000 = 57000); inpatient N1: advance TU3 500000 and settlement TT3 700000 with 200000 cash (tn1),
        /// refund PC3 100000 (tn2); a deleted and a February receipt; one unpaid visit; debts with loss and discount.</summary>
        internal static void Rows()
        {
            // The TRUNCATE list also empties system, dmquyenbl and chungtu, so settings, receipt
            // books and retail vouchers are absent unless a test inserts them. TT3 carries thucthu
            // 700000 but thucthuct 200000, and TU3 carries thucthuct 0. CT9 (xoa 1) and CT8
            // (thangkt '02') must drop out of every March total. The fifth chidinhcls row is the
            // unpaid CK order, with dathu 0 and soctvp null.
            Db.Exec(@"TRUNCATE current.thuchi, current.dmbenhnhan, current.dmnhanvien, current.dmdonvi, current.dmdoituong, current.psdangky,
                  current.bnnoitru, current.congno, current.chungtu, current.chidinhcls, current.dmcls, current.dmloaicls, current.dmchucai,
                  current.pshdxn, current.dmthuoc, current.dmkho, current.dmloaikhoql, current.dmquyenbl, current.system;
                INSERT INTO current.dmnhanvien (manv, taikhoan, holot, ten) VALUES ('NV1','tn1','Le','Thu'), ('NV2','tn2','Pham','Ngan');
                INSERT INTO current.dmdonvi (madv, tendv, loaidv, dieutri) VALUES ('K01','Khoa kham',1,1), ('K02','Khoa noi',1,1);
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('TP','Thu phi',0), ('BH','Bao hiem',1);
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi, gioitinh, ngaysinh) VALUES ('BN1','Nguyen Van','An','Hue',1,'1996-01-01'),
                  ('BN2','Tran Thi','Binh','Hue',0,'1986-01-01'), ('BN3','Le Van','Cuong','Hue',1,'1976-01-01');
                INSERT INTO current.psdangky (mabn, makb, maba, madv, madt, tuoi, dvttuoi, ngaydk, thangkt, namkt, xoa, macc) VALUES
                  ('BN1','KB1',null,'K01','TP',30,1,'2026-03-05','03','2026',0,''), ('BN2','KB2',null,'K01','BH',40,1,'2026-03-06','03','2026',0,''),
                  ('BN3','KB3','N1','K02','TP',50,1,'2026-03-01','03','2026',0,'');
                INSERT INTO current.bnnoitru (mabn, maba, madv, madt, namvien, ravien, ngayvv, ngayrv, thangrv, namrv, soluu, kqcdoan, macc, mathe) VALUES
                  ('BN3','N1','K02','TP',1,1,'2026-03-01','2026-03-20','03','2026','S1','Viem phoi','','');
                INSERT INTO current.dmchucai (macc, maql, moi, ptthu, vanchuyen) VALUES ('CA','A',1,100,0);
                INSERT INTO current.thuchi (soct, sobl, quyen, khct, mabn, makb, loai, xoa, noitru, ptthu, thucthu, thucthuct, tongtien, ngayct, thangkt, namkt, taikhoan, tenmay, madt, madv, lydo) VALUES
                  ('CT1','0001','Q1','AA','BN1','KB1','pt',0,0,100,120000,120000,120000,'2026-03-05 08:00','03','2026','tn1','MAY1','TP','K01','Vien phi'),
                  ('CT2','0002','Q1','AA','BN2','KB2','pt',0,0,20,57000,57000,57000,'2026-03-06 09:00','03','2026','tn2','MAY2','BH','K01','Vien phi'),
                  ('TU3','0003','Q1','AA','BN3','N1','tu',0,1,100,500000,0,500000,'2026-03-07 10:00','03','2026','tn1','MAY1','TP','K02','Tam ung'),
                  ('TT3','0004','Q1','AA','BN3','N1','ttu',0,1,100,700000,200000,700000,'2026-03-20 10:00','03','2026','tn1','MAY1','TP','K02','Thanh toan'),
                  ('PC3','0005','Q1','AA','BN3','N1','pc',0,1,100,100000,100000,100000,'2026-03-21 10:00','03','2026','tn2','MAY2','TP','K02','Hoan ung'),
                  ('CT9','0009','Q1','AA','BN1','KB1','pt',1,0,100,999,999,999,'2026-03-05 08:00','03','2026','tn1','MAY1','TP','K01','Da xoa'),
                  ('CT8','0008','Q1','AA','BN1','KB1','pt',0,0,100,888,888,888,'2026-02-27 08:00','02','2026','tn1','MAY1','TP','K01','Thang truoc');
                INSERT INTO current.dmloaicls (maloai, tenloai, kho) VALUES ('XN','Xet nghiem','XN'), ('KB','Kham benh','KB'), ('TT','Thu thuat','TT');
                INSERT INTO current.dmcls (macls, tencls, maloai, kho, macha, bhyt) VALUES ('C1','Cong thuc mau','XN','XN','',1), ('CK','Kham noi','KB','KB','',1),
                  ('C2','Choc dich','TT','TT','',0);
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, bhyt, dichvu, dathu, xoa, noitru, soctvp, loaixn, madv, maphong, ngaykcb, thangkt, namkt) VALUES
                  ('BN1','KB1',null,'C1','TP',40000,0,1,0,40000,0,0,1,0,0,'CT1','pt','K01','P01','2026-03-05','03','2026'),
                  ('BN1','KB1',null,'CK','TP',20000,0,1,0,20000,0,0,1,0,0,'CT1','pt','K01','P01','2026-03-05','03','2026'),
                  ('BN2','KB2',null,'C1','BH',40000,30000,1,10000,40000,1,1,1,0,0,'CT2','pt','K01','P01','2026-03-06','03','2026'),
                  ('BN2','KB2',null,'CK','BH',15000,10000,1,5000,15000,1,1,1,0,0,'CT2','pt','K01','P02','2026-03-06','03','2026'),
                  ('BN1','KB1',null,'CK','TP',20000,0,1,0,20000,0,0,0,0,0,null,null,'K01','P02','2026-03-05','03','2026'),
                  ('BN3','KB3','N1','C2','TP',300000,0,1,0,300000,0,0,1,0,1,'TT3','ttu','K02',null,'2026-03-15','03','2026');
                INSERT INTO current.dmloaikhoql (kho, diengiai) VALUES ('01','Thuoc');
                INSERT INTO current.dmthuoc (mahh, kho, tenhh) VALUES ('T1','01','Paracetamol');
                INSERT INTO current.dmkho (mahh, makho, bhyt) VALUES ('T1','NT',1);
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, thanhtien, bhyt, loaixn, xoa, noitru, khochan, madv, ngayhd, thangkt, namkt) VALUES
                  ('BN1','KB1','CT1','T1','TP',60000,0,'xbl',0,0,'NT','K01','2026-03-05','03','2026'),
                  ('BN2','KB2','CT2','T1','BH',170000,1,'xbl',0,0,'NT','K01','2026-03-06','03','2026'),
                  ('BN3','N1','TT3','T1','TP',400000,0,'xbb',0,1,'NT','K02','2026-03-15','03','2026');
                INSERT INTO current.congno (mabn, makb, maba, madv, tamung, psno, thu, chi, miengiam, thatthu, xoa, ngaytt, thangtt, namtt, ngaymg, thangmg, nammg) VALUES
                  ('BN3',null,'N1','K02',500000,700000,200000,100000,30000,50000,0,'2026-03-20','03','2026','2026-03-20','03','2026'),
                  ('BN1','KB1',null,'K01',0,135000,120000,0,5000,10000,0,'2026-03-05','03','2026','2026-03-05','03','2026');");
        }

        /// <summary>
        /// Counts DBNull as 0 and converts whatever numeric type the report returns to decimal. An
        /// empty table sums to 0.
        /// </summary>
        internal static decimal Sum(DataTable t, string col) => t.Rows.Cast<DataRow>().Sum(r => r[col] is DBNull ? 0m : Convert.ToDecimal(r[col]));
        /// <summary>
        /// Sorts before joining, so row order does not matter and duplicates stay visible: TT3 and
        /// CT1 give "CT1,TT3", and an empty table gives "".
        /// </summary>
        internal static string Col(DataTable t, string col) => string.Join(",", t.Rows.Cast<DataRow>().Select(r => r[col].ToString()).OrderBy(s => s));

        [Fact]
        public void IncomeExpenseAndAdvanceReportsAddUpTheMarchReceipts()
        {
            // Single() also checks that there is exactly one row. thuphi 20000 matches the paid
            // fee-paying CK order alone; the unpaid one of the same amount is left out. bhyt 5000
            // matches the chenhlech of BN2's insured CK order.
            DataRow ck = report.RptTienCK(BD, KT, "03", "2026").Rows.Cast<DataRow>().Single();
            Assert.Equal(new[] { 20000m, 5000m, 0m }, new[] { ck["thuphi"], ck["bhyt"], ck["ksk"] }.Select(Convert.ToDecimal));

            // Argument 0 with the pt/ttu list leaves CT1 and CT2: TT3 is ttu but noitru 1. That
            // gives 120000 + 57000 = 177000.
            DataTable ngoai = report.RptThuChi("", 0, "'pt','ttu'", BD, KT, "03", "2026").Tables["thuchi"];
            Assert.Equal("CT1,CT2", Col(ngoai, "soct"));
            Assert.Equal(177000m, Sum(ngoai, "thucthu"));
            // Inpatient: the settlement counts its cash part only.
            Assert.Equal(800000m, Sum(report.RptThuChi("", 1, "'tu','ttu','pc'", BD, KT, "03", "2026").Tables[0], "thucthu"));
            // With no outpatient/inpatient argument both sides count: 177000 plus TT3's thucthuct
            // 200000 gives 377000.
            Assert.Equal(377000m, Sum(report.RptThuChiTH("", "'pt','ttu'", BD, KT, "03", "2026").Tables[0], "thucthu"));

            foreach (DataTable t in new[] { report.RptTongHopThuChi("", 2, BD, KT, "03", "2026").Tables["thuchi"],
                                            report.RptBangKeThuChi("2026", "03", BD, KT, 2, "", "").Tables["thuchi"] })
            {
                Assert.Equal("CT1,CT2,PC3,TT3,TU3", Col(t, "soct"));
                // Amounts go into columns by voucher type. thucthu sums 120000 + 57000 + 200000 =
                // 377000 even though TU3 and PC3 store thucthu 500000 and 100000. Their amounts
                // show under tamung and chi instead.
                Assert.Equal(new[] { 377000m, 500000m, 100000m }, new[] { Sum(t, "thucthu"), Sum(t, "tamung"), Sum(t, "chi") });
            }

            // Fund = advances + receipts - refunds - payouts; the advance used by the settlement is shown apart.
            DataTable quy = report.RptQuyTamUng("2026", "03", BD, KT, 2, "").Tables["quytamung"];
            // Five rows, the March vouchers once CT9 and CT8 are left out.
            Assert.Equal(5, quy.Rows.Count);
            // TU3 500000 plus receipts 377000 minus PC3 100000 gives 777000.
            Assert.Equal(777000m, Sum(quy, "tongtien"));
            // ngayctchuoi is the date as dd/MM/yyyy text; 20/03/2026 is TT3's day.
            Assert.Equal(500000m, quy.Select("ngayctchuoi = '20/03/2026'")[0]["tongcantrutamung"]);

            // With dmquyenbl empty, last argument 0 yields one row. The same call yields none once
            // a receipt book is added.
            DataRow su = report.RptSuDungTamUngThuChi("", BD, KT, false, 1, "03", "2026", 0).Tables["thuchi"].Rows.Cast<DataRow>().Single();
            // 0004 is TT3's sobl.
            Assert.Equal(new object[] { "0004", 500000m, 500000m, 580000m }, new[] { su["sobl"], su["hieu"], su["sudungtamung"], su["tongtumgtt"] });

            // Mode 1 keeps the inpatient side: TU3's 500000 as tamung, TT3's cash 200000 as
            // thucthu, and PC3's 100000 as chi.
            DataTable test = report.TestRptTongHopThuChi("", 1, BD, KT, "03", "2026").Tables[0];
            Assert.Equal(new[] { 500000m, 200000m, 100000m }, new[] { Sum(test, "tamung"), Sum(test, "thucthu"), Sum(test, "chi") });
            Assert.Equal(177000m, Sum(report.TestRptThuChi("", 0, "'pt'", BD, KT, "03", "2026").Tables[0], "thucthu"));
        }

        /// <summary>
        /// Each report must keep only vouchers whose taikhoan matches. tn1 recorded CT1, TU3 and
        /// TT3; tn2 recorded CT2 and PC3.
        /// </summary>
        [Fact]
        public void AnAccountNarrowsEveryBranchToItsOwnReceipts()
        {
            // CT2 belongs to tn2, and TT3 is inpatient.
            Assert.Equal("CT1", Col(report.RptThuChi("tn1", 0, "'pt','ttu'", BD, KT, "03", "2026").Tables[0], "soct"));
            Assert.Equal("PC3", Col(report.RptThuChi("tn2", 1, "'tu','ttu','pc'", BD, KT, "03", "2026").Tables[0], "soct"));
            // TU3 is tn1's too, but loai tu is not in the list.
            Assert.Equal("CT1,TT3", Col(report.RptThuChiTH("tn1", "'pt','ttu'", BD, KT, "03", "2026").Tables[0], "soct"));
            Assert.Equal("CT2,PC3", Col(report.RptTongHopThuChi("tn2", 2, BD, KT, "03", "2026").Tables[0], "soct"));
            // An empty type list puts no limit on loai, so TU3 is listed.
            Assert.Equal("CT1,TT3,TU3", Col(report.RptBangKeThuChi("2026", "03", BD, KT, 2, "tn1", "").Tables[0], "soct"));
            // Several accounts are given as tn1','tn2.
            Assert.Equal("PC3", Col(report.RptBangKeThuChi("2026", "03", BD, KT, 2, "tn1','tn2", "'pc','pct'").Tables[0], "soct"));
            // tn2's fund: CT2's 57000 minus PC3's 100000 gives -43000.
            Assert.Equal(-43000m, Sum(report.RptQuyTamUng("2026", "03", BD, KT, 2, "tn2").Tables[0], "tongtien"));
            Assert.Equal("CT1", Col(report.TestRptThuChi("tn1", 0, "'pt'", BD, KT, "03", "2026").Tables[0], "soct"));
            // Both halves of the outpatient-and-inpatient ledger keep to the account.
            Assert.Equal("CT2,PC3", Col(report.TestRptTongHopThuChi("tn2", 0, BD, KT, "03", "2026").Tables[0], "soct"));
            // The only settlement, TT3, was recorded by tn1.
            Assert.Empty(report.RptSuDungTamUngThuChi("tn2", BD, KT, false, 2, "03", "2026", 2).Tables[0].Rows);
        }

        /// <summary>
        /// BL1 uses customer code KH1 as makb and mabn. KH1 has no dmbenhnhan row, only a chungtu
        /// row of loaixn xbl.
        /// </summary>
        [Fact]
        public void RetailSalesComeThroughTheirVoucherUnlessOnlyAdvancesAreListed()
        {
            Db.Exec(@"INSERT INTO current.thuchi (soct, sobl, quyen, khct, mabn, makb, loai, xoa, noitru, ptthu, thucthu, thucthuct, ngayct, thangkt, namkt, taikhoan, tenmay, madt, madv)
                  VALUES ('BL1','0006','Q1','AA','KH1','KH1','pt',0,0,100,30000,30000,'2026-03-08','03','2026','tn1','MAY1','TP','K01');
                INSERT INTO current.chungtu (makh, tenkhbl, diachibl, xoa, loaixn, ngayhd) VALUES ('KH1','Khach le','Hue',0,'xbl','2026-03-08');");
            DataTable ngoai = report.RptThuChi("", 0, "'pt'", BD, KT, "03", "2026").Tables[0];
            // 177000 from CT1 and CT2 plus BL1's 30000.
            Assert.Equal(207000m, Sum(ngoai, "thucthu"));
            // The name comes from chungtu.tenkhbl, as KH1 has no patient row.
            Assert.Equal("Khach le", ngoai.Select("soct = 'BL1'")[0]["hoten"]);
            Assert.Equal("BL1,CT1,CT2", Col(report.RptBangKeThuChi("2026", "03", BD, KT, 0, "", "").Tables[0], "soct"));
            // With the list 'tu', BL1 drops out along with every non-advance voucher.
            Assert.Equal("TU3", Col(report.RptBangKeThuChi("2026", "03", BD, KT, 2, "", "'tu'").Tables[0], "soct"));
            // Any other type list keeps the retail sales out as well.
            Assert.Equal("TT3", Col(report.RptBangKeThuChi("2026", "03", BD, KT, 2, "", "'ttu'").Tables[0], "soct"));
            // A type list with an unclosed quote is refused.
            Assert.Throws<ArgumentException>(() => report.RptThuChi("", 0, "'pt", BD, KT, "03", "2026"));
        }

        /// <summary>
        /// The KS category has bhyt 4. Its paid 30000 CK order for BN2 counts in ksk only once the
        /// system row dathutienck is '1'.
        /// </summary>
        [Fact]
        public void HealthCheckVisitsCountOnlyWhenTheParameterSaysSo()
        {
            Db.Exec(@"INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('KS','Kham suc khoe',4);
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, thanhtien, chenhlech, dathu, xoa, ngaykcb, thangkt, namkt)
                  VALUES ('BN2','KB2','CK','KS',30000,0,1,0,'2026-03-06','03','2026');");
            // No dathutienck row exists after the reset.
            Assert.Equal(0m, report.RptTienCK(BD, KT, "03", "2026").Rows[0]["ksk"]);
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('dathutienck','1')");
            DataRow ck = report.RptTienCK(BD, KT, "03", "2026").Rows[0];
            // thuphi stays 20000, so the KS order is not added to the fee-paying total.
            Assert.Equal(new[] { 20000m, 30000m }, new[] { ck["thuphi"], ck["ksk"] }.Select(Convert.ToDecimal));
        }

        /// <summary>
        /// The receipt book matches khct AA and quyen Q1 of every thuchi row. The calls then vary
        /// the account, the inpatient mode and the last argument.
        /// </summary>
        [Fact]
        public void AdvanceUseFollowsTheReceiptBookTypeAndInpatientSwitch()
        {
            Db.Exec("INSERT INTO current.dmquyenbl (kyhieu, quyen, loai) VALUES ('AA','Q1',1)");
            // The same call returned TT3 in the first test.
            Assert.Empty(report.RptSuDungTamUngThuChi("", BD, KT, false, 1, "03", "2026", 0).Tables[0].Rows);
            // Account tn1 with last argument 1 brings TT3 back.
            Assert.Equal("0004", Col(report.RptSuDungTamUngThuChi("tn1", BD, KT, false, 1, "03", "2026", 1).Tables[0], "sobl"));
            Assert.Equal("0004", Col(report.RptSuDungTamUngThuChi("", BD, KT, false, 2, "03", "2026", 2).Tables[0], "sobl"));
            // Mode 0 finds nothing, since TT3 is inpatient.
            Assert.Empty(report.RptSuDungTamUngThuChi("", BD, KT, false, 0, "03", "2026", 2).Tables[0].Rows);
        }
    }
}
