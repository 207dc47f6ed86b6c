/*
 * Seeds one month of fee data into the current schema and checks the waiver, uncollected,
 * patient-cost and service-summary reports that the adapter builds from those rows. The test class
 * constructor calls RptFeesSeed.Load, and because xUnit makes a new instance for each Fact, every
 * Fact starts from the same rows. RptFeesSeed.Adapter builds the adapter together with a report
 * entity whose condition spans a whole month. Each Fact then changes options on the entity's
 * sub-objects, calls an adapter method and reads back rows. Some Facts also check columns that the
 * call wrote into chidinhcls.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.DataAccessV2;
using Xunit;
using RptFeesAd = HosFees.DataAccessV2.AdaptersV2.RptFees;

namespace HosFees.Tests
{
    /// <summary>Rows shared by the waiver, patient-cost and debt report tests: March 2026, one outpatient (BN1, visit K1),
    /// one inpatient (BN2, stay BA1) and one outpatient record (BN3, N1).</summary>
    static class RptFeesSeed
    {
        /// <summary>
        /// Truncates every table the reports below read, then reinserts a fixed set of rows, so
        /// leftovers from another test class cannot change the counts that Single and Empty assert.
        /// </summary>
        public static void Load()
        {
            Db.ShippedSettings();
            Db.Exec(@"TRUNCATE current.dmdonvi, current.dmphong, current.dmdoituong, current.dmbenhnhan, current.dmloaicls, current.dmcls,
                  current.dmkhocls, current.psdangky, current.bnnoitru, current.chidinhcls, current.thuchi, current.congno, current.benhnhanno,
                  current.dmnhanvien, current.pshdxn;
              INSERT INTO current.dmdonvi VALUES ('K01','Khoa noi',1,1), ('K02','Khoa duoc',2,0);
              INSERT INTO current.dmphong VALUES ('P01','Phong kham 1','K01',0), ('P02','Phong kham 2','K02',1), ('P03','Kho','K01',2);
              INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('TP','Thu phi',0);
              INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi, gioitinh, ngaysinh) VALUES
                ('BN1','Nguyen Van','An','Hue',1,'1980-05-01'), ('BN2','Tran Thi','Binh','Hue',0,'1990-01-01'), ('BN3','Pham','Cuong','Hue',1,'1970-01-01');
              INSERT INTO current.dmloaicls VALUES ('XN','Xet nghiem','CLS');
              INSERT INTO current.dmcls (macls, tencls, dvt, maloai, kho) VALUES ('C1','Cong thuc mau','lan','XN','CLS');
              INSERT INTO current.dmkhocls VALUES ('CLS','Can lam sang',0);
              INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Le','Thu');
              INSERT INTO current.psdangky (mabn, makb, maba, madv, madt, ngaydk, thangkt, namkt, xoa, tuoi, dvttuoi, tuyen) VALUES
                ('BN1','K1',null,'K01','TP','2026-03-10 09:00','03','2026',0,46,1,0), ('BN2','K2','BA1','K01','TP','2026-03-01 08:00','03','2026',0,36,1,0),
                ('BN3','K3','N1','K01','TP','2026-03-03 08:00','03','2026',0,56,1,0);
              INSERT INTO current.bnnoitru (maba, mabn, makb, madt, madv, ngayvv, ngayrv, ravien, namvien, thangrv, namrv, soluu, kqcdoan, tuyen) VALUES
                ('BA1','BN2','K2','TP','K01','2026-03-01 08:00','2026-03-15 10:00',1,1,'03','2026','L1','Viem phoi',0),
                ('N1','BN3','K3','TP','K01','2026-03-03','2026-03-08',1,0,'03','2026',null,null,0);
              INSERT INTO current.chidinhcls (mabn, makb, maba, macls, xoa, noitru, soctvp, loaixn, madt, madv, dongia, soluong, thanhtien, toacon, bhyt,
                  ngaykcb, manv, dichvu, dathu) VALUES
                ('BN1','K1',null,'C1',0,0,'CT1','pt','TP','K01',100000,1,100000,0,0,'2026-03-10','NV1',1,1),
                ('BN1','K1',null,'C1',0,0,'HD1','pt','TP','K01',30000,1,30000,0,0,'2026-03-10','NV1',0,1),
                ('BN2',null,'BA1','C1',0,1,'CT2','ttu','TP','K01',200000,2,400000,0,0,'2026-03-05','NV1',0,1),
                ('BN3','K3','N1','C1',0,0,'CT3','ttu','TP','K01',60000,1,60000,0,0,'2026-03-04','NV1',0,1);
              INSERT INTO current.thuchi (soct, loai, mabn, makb, noitru, xoa, ngayct, thangkt, namkt, loaibldv, thucthu, tachhd, khct, quyen, sobl,
                  taikhoan, miengiam, thatthu, thucthuct, tuoi, dvttuoi) VALUES
                ('CT1','pt','BN1','K1',0,0,'2026-03-10 10:00','03','2026',0,80000,'0','AA','Q1','0000001','thungan',20000,0,0,46,1),
                ('HD1','pt','BN1','K1',0,0,'2026-03-10 10:00','03','2026',1,30000,'1','HD','Q2','0000001','thungan',0,0,0,46,1),
                ('TU1','tu','BN2','BA1',1,0,'2026-03-02 10:00','03','2026',0,500000,'0','AA','Q1','0000002','thungan',0,0,0,36,1),
                ('CT2','ttu','BN2','BA1',1,0,'2026-03-15 10:00','03','2026',0,350000,'0','AA','Q1','0000003','thungan',0,50000,0,36,1),
                ('PC1','pc','BN2','BA1',1,0,'2026-03-15 11:00','03','2026',0,100000,'0','AA','Q1','0000004','thungan',0,0,0,36,1),
                ('CT3','ttu','BN3','N1',0,0,'2026-03-08','03','2026',0,60000,'0','AA','Q1','0000005','thungan',0,0,0,56,1);
              INSERT INTO current.congno (mabn, makb, maba, xoa, nodk, psno, tamung, thu, chi, miengiam, thatthu, ngaymg, thangmg, nammg,
                  ngaytt, thangtt, namtt, thangkt, namkt, madv) VALUES
                ('BN1','K1','',0,0,100000,0,80000,0,20000,0,'2026-03-10','03','2026',null,null,null,'03','2026','K01'),
                ('BN2','','BA1',0,0,400000,500000,350000,100000,0,50000,null,null,null,'2026-03-15','03','2026','03','2026','K01');
              INSERT INTO current.benhnhanno (mabn, makb, taikhoanghi, taikhoanxoa, dathu, xoa, thangkt, namkt, ngaydk, ngayxoa, madt, madv, tuoi,
                  dvttuoi, tuyen, tongps, ptthu, tongno) VALUES
                ('BN1','K1','thungan',null,0,0,'03','2026','2026-03-10 09:00',null,'TP','K01',46,1,0,100000,0,100000),
                ('BN2','K2','thungan','thungan',0,1,'03','2026','2026-03-01 09:00','2026-03-20 09:00','TP','K01',36,1,0,50000,0,50000);");
        }

        /// <summary>The adapter and entity the business-logic RptFees builds (its constructor stops at the licence check).</summary>
        public static RptFeesAd Adapter(out HosFees.DataAccessV2.RptFees rpt, int thang = 3)
        {
            // The adapter is built first because the entity's htThamSo has to be read through it
            // before any report runs.
            RptFeesAd ad = new RptFeesAd();
            rpt = new HosFees.DataAccessV2.RptFees();
            // Reports read their settings from this dictionary, so it has to be loaded again
            // whenever a Fact changes current.system, as later Facts do.
            rpt.htThamSo = ad.GetHtThamSo();
            RptCondition c = rpt.rptCondition;
            c.NgayBD = new DateTime(2026, thang, 1);
            // Gives the last day of the chosen month: for thang 3, the first of April minus one
            // day is the 31st.
            c.NgayKT = c.NgayBD.AddMonths(1).AddDays(-1);
            // The accounting and working month are set to the same value, so reports keyed on
            // either one select the same period.
            c.ThangKT = c.ThangLV = thang.ToString("00");
            c.NamKT = c.NamLV = "2026";
            // Runs only after ThangKT and NamKT are set, so it sees this month and year.
            c.loadhtThangKT();
            // Starts with both inpatient and outpatient rows in scope; individual Facts narrow it.
            c.NoiTru = RptCondition.v_NoiTru.TatCa;
            return ad;
        }

        /// <summary>
        /// Single throws when the report has no row for the patient or has more than one, so each
        /// lookup also checks that the patient appears exactly once.
        /// </summary>
        public static DataRow Row(DataTable t, string mabn) => t.Rows.Cast<DataRow>().Single(r => (string)r["mabn"] == mabn);
    }

    /// <summary>Waived and uncollected; patient costs and service summaries.</summary>
    public class RptFeesServiceTests
    {
        /// <summary>
        /// Reseeding here, rather than once per class, keeps the updates a Fact makes from reaching
        /// the next one.
        /// </summary>
        public RptFeesServiceTests() { RptFeesSeed.Load(); }

        [Fact]
        public void WaivedAndUncollectedReportsListTheVisitsOfEachKind()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);

            rpt.MienGiamThatThu.vForm = MienGiamThatThu.v_Form.MienGiam;
            // In waiver mode only BN1's ledger row qualifies, because it is the one congno row
            // with miengiam above zero; BN2 has only an uncollected amount.
            DataRow mg = ad.BKMienGiamThatThu(rpt).Tables["thatthu"].Rows.Cast<DataRow>().Single();
            // The waived 20000 appears in the thatthu column, and maba carries the visit code K1
            // for this outpatient; tongthu 80000 and psno 100000 come straight from the ledger's
            // thu and psno.
            Assert.Equal(("BN1", "K1", 20000m, 80000m, 100000m), ((string)mg["mabn"], (string)mg["maba"], (decimal)mg["thatthu"], (decimal)mg["tongthu"], (decimal)mg["psno"]));

            rpt.MienGiamThatThu.vForm = MienGiamThatThu.v_Form.ThatThu;
            // Switching to the uncollected mode and restricting to inpatients leaves only BN2's
            // stay, the congno row with thatthu 50000.
            rpt.rptCondition.NoiTru = RptCondition.v_NoiTru.NoiTru;
            DataRow tt = ad.BKMienGiamThatThu(rpt).Tables["thatthu"].Rows.Cast<DataRow>().Single();
            // Inpatient stay: advance 500000 + receipts 350000 - refund 100000; the ledger's uncollected part is on a receipt.
            Assert.Equal(("BN2", "BA1", "L1", 50000m, 750000m, 50000m), ((string)tt["mabn"], (string)tt["maba"], (string)tt["soluu"],
                (decimal)tt["thatthu"], (decimal)tt["tongthu"], (decimal)tt["thatthu_bienlai"]));
        }

        [Fact]
        public void WaiverByEntryDateFollowsTheWaiverMonthNotTheVisit()
        {
            // Moves BN1's waiver into the next month while the visit and receipts stay in the
            // seeded month.
            Db.Exec("UPDATE current.congno SET ngaymg = '2026-04-02', thangmg = '04' WHERE mabn = 'BN1'");
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);
            rpt.MienGiamThatThu.vTheoNgay = MienGiamThatThu.v_TheoNgay.TheoNgayLap;
            // Filtered by entry date, the seeded month no longer holds the waiver, so the report
            // is empty.
            Assert.Empty(ad.BKMienGiamThatThu(rpt).Tables["thatthu"].Rows);
            rpt.MienGiamThatThu.vTheoNgay = MienGiamThatThu.v_TheoNgay.TheoNgayRaVien;
            // Filtered by discharge date, the visit still falls in the seeded month, so BN1 is
            // listed again.
            Assert.Equal("BN1", ad.BKMienGiamThatThu(rpt).Tables["thatthu"].Rows[0]["mabn"]);
            // A fresh adapter for month 4 shows that the entry-date filter follows thangmg/ngaymg
            // into the later month.
            ad = RptFeesSeed.Adapter(out rpt, 4);
            rpt.MienGiamThatThu.vTheoNgay = MienGiamThatThu.v_TheoNgay.TheoNgayLap;
            Assert.Equal("BN1", ad.BKMienGiamThatThu(rpt).Tables["thatthu"].Rows[0]["mabn"]);
        }

        [Fact]
        public void PatientCostsAndServiceSummariesComeFromTheReceiptsOfThePeriod()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);

            // Each lookup list begins with a row whose code is empty; K02, whose last column is 0,
            // is not listed.
            Assert.Equal(new[] { "", "K01" }, ad.GetDsDonVi().Rows.Cast<DataRow>().Select(r => (string)r["madv"]));
            // P03, whose last column is 2, is left out of the room list.
            Assert.Equal(new[] { "", "P01", "P02" }, ad.GetPhongKham().Rows.Cast<DataRow>().Select(r => (string)r["maphong"]));
            // Passing a unit code narrows the rooms to that unit, here P02 of K02.
            Assert.Equal(new[] { "", "P02" }, ad.GetPhongKham("K02").Rows.Cast<DataRow>().Select(r => (string)r["maphong"]));
            Assert.Equal(new[] { "", "XN" }, ad.GetDMLoaiCLS().Rows.Cast<DataRow>().Select(r => (string)r["maloai"]));

            // Receipts (loaibldv 0) only: the CT1, CT2 and CT3 lines, not BN1's invoice HD1.
            DataTable cphi = ad.GetCPhiBN(rpt);
            // OrderBy makes the comparison independent of the order the query returns rows in.
            Assert.Equal(new[] { "CT1", "CT2", "CT3" }, cphi.Rows.Cast<DataRow>().Select(r => (string)r["soct"]).OrderBy(s => s));
            // BN2's line is 2 × 200000 = 400000.
            Assert.Equal(400000m, RptFeesSeed.Row(cphi, "BN2")["thanhtien"]);
            // GetCPhiBN first ran CapNhatBKTongHopDV_HDThuDichVu: the service invoice HD1 now carries its number on the line.
            Assert.Equal("HD1", Db.Scalar("SELECT soctvphd FROM current.chidinhcls WHERE soctvp = 'HD1'"));
            // The receipt line CT1 keeps a null invoice number; only the line whose soctvp is an
            // invoice gets one.
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT soctvphd FROM current.chidinhcls WHERE soctvp = 'CT1'"));
            // Clearing the column and calling the update directly shows it rebuilds the same
            // single invoice link and marks no receipt line.
            Db.Exec("UPDATE current.chidinhcls SET soctvphd = null");
            ad.CapNhatBKTongHopDV_HDThuDichVu(rpt);
            Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM current.chidinhcls WHERE soctvphd IS NOT NULL"));

            // Default view links to patients: one row per patient and visit.
            Assert.Equal(100000m, RptFeesSeed.Row(ad.BKTongHopDV(rpt), "BN1")["tongtien"]);
            // The V2 summary and the Excel export give the same 400000 for BN2's stay as the
            // patient-cost list.
            Assert.Equal(400000m, RptFeesSeed.Row(ad.BKTongHopDVV2(rpt), "BN2")["tongtien"]);
            Assert.Equal(400000m, RptFeesSeed.Row(ad.ExcelTongHopDV(rpt), "BN2")["tongthu"]);

            // The patient-detail form without links returns a DataSet with a detail table and a
            // receipt-number table.
            rpt.TongHopDV.LoaiFormBC = TongHopDV.v_LoaiFormBC.FrmChiTietBN;
            rpt.TongHopDV.XemLink = TongHopDV.v_XemLink.Khong;
            DataSet chiTiet = ad.BKChiTietBN(rpt);
            DataRow bn2 = RptFeesSeed.Row(chiTiet.Tables["rptchitiet"], "BN2");
            // tamung 500000 is the advance TU1 and hoanung 100000 is the refund PC1, reported next
            // to the 400000 of ordered services.
            Assert.Equal((400000m, 500000m, 100000m), ((decimal)bn2["tongtien"], (decimal)bn2["tamung"], (decimal)bn2["hoanung"]));
            // The receipt-number table lists BN2's receipt CT2, whose sobl is 0000003.
            Assert.Equal("0000003", RptFeesSeed.Row(chiTiet.Tables["rptchitietsobl"], "BN2")["sobl"]);

            // Price-difference reports cover service lines (dichvu 1): BN1's CT1 line.
            DataRow cl = ad.BKChenhLechCLS(rpt).Rows.Cast<DataRow>().Single();
            // Only CT1's line has dichvu 1, so there is one row: quantity 1 and amount 100000.
            Assert.Equal(("C1", 1m, 100000m), ((string)cl["macls"], (decimal)cl["slthuphi"], (decimal)cl["tong"]));
            // Only the fee-paying category has lines; the empty ones count as 0 in the total quantity.
            Assert.Equal(1m, cl["sltong"]);
            // MaCLS narrows the per-patient variant to one item; its single row is BN1's visit K1.
            rpt.TongHopDV.MaCLS = "C1";
            DataRow clbn = ad.BKChenhLechCLSTheoBN(rpt).Rows.Cast<DataRow>().Single();
            Assert.Equal(("K1", 100000m), ((string)clbn["makb"], (decimal)clbn["tongtien"]));
        }

        [Fact]
        public void SummaryByDepartmentAddsQuantitiesAndAmountsPerGroup()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);
            // With links and the other option turned off, the lines collapse into one row per
            // group and unit.
            rpt.TongHopDV.XemLink = TongHopDV.v_XemLink.Khong;
            rpt.TongHopDV.CoTTDVaTN = TongHopDV.v_CoTTDVaTN.Khong;
            DataRow r = ad.BKTongHopDV(rpt).Rows.Cast<DataRow>().Single();
            // Quantities 1 (CT1) + 2 (CT2) + 1 (CT3) = 4 and amounts 100000 + 400000 + 60000 =
            // 560000; the invoice line HD1 (30000) is not counted.
            Assert.Equal(("XN", "Khoa noi", 4m, 560000m, 560000m), ((string)r["maloai"], (string)r["tendv"], (decimal)r["slthuphi"], (decimal)r["thuphi"], (decimal)r["tong"]));
        }

        [Fact]
        public void ReceiptKindAndPharmacyChoicesNarrowThePatientCosts()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);
            // The invoice kind keeps only lines billed on loaibldv 1, so only HD1 remains.
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.HoaDon;
            Assert.Equal("HD1", ad.GetCPhiBN(rpt).Rows.Cast<DataRow>().Single()["soct"]);
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.BienLai;
            rpt.BienLai.NhaThuoc = BienLai.v_NhaThuoc.NhaThuoc;
            // No seeded receipt is flagged for the pharmacy, so the pharmacy choice returns
            // nothing until CT1 is.
            Assert.Empty(ad.GetCPhiBN(rpt).Rows);
            Db.Exec("UPDATE current.thuchi SET nhathuoc = 1 WHERE soct = 'CT1'");
            Assert.Equal("CT1", ad.GetCPhiBN(rpt).Rows.Cast<DataRow>().Single()["soct"]);
            rpt.BienLai.NhaThuoc = BienLai.v_NhaThuoc.VienPhi;
            // With CT1 now flagged for the pharmacy, the other choice keeps only the two remaining
            // receipts.
            Assert.Equal(new[] { "CT2", "CT3" }, ad.GetCPhiBN(rpt).Rows.Cast<DataRow>().Select(r => (string)r["soct"]).OrderBy(s => s));

            // Internal receipts (loaibldv 5): there are none, so a drug line on the ordinary receipt CT1 stays out too.
            Db.Exec(@"TRUNCATE current.dmthuoc, current.dmkhocp;
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt) VALUES ('T1','Paracetamol','vien');
                INSERT INTO current.dmkhocp (khocp, khocpc, khoaduoc, loai) VALUES ('KHO1','KHO1',1,1);
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, madv, khochan, noitru, xoa, toacon, loaixn, soluong, giaban, thanhtien, ngayhd, thangkt, namkt)
                  VALUES ('BN1','K1','CT1','T1','TP','K01','KHO1',0,0,0,'xbb',2,10000,20000,'2026-03-10','03','2026')");
            // Both choices are reset so that only the receipt kind decides the next result.
            rpt.BienLai.NhaThuoc = BienLai.v_NhaThuoc.TatCa;
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.PhieuThuNB;
            // Db.Col reads the soct column, so an empty result means no line of any kind came
            // back, including the drug line tied to CT1.
            Assert.Empty(Db.Col(ad.GetCPhiBN(rpt), "soct"));

            // Summary setting, group 0 chosen: an insured patient's ttd service line and uninsured drug line are shown under group 0, so both are kept,
            // whether the period comes from the month fields or from the login block.
            Db.Exec(@"INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('BH','Bao hiem',1);
                INSERT INTO current.chidinhcls (mabn, makb, macls, xoa, noitru, soctvp, loaixn, madt, madv, dongia, soluong, thanhtien, toacon, bhyt, manv)
                  VALUES ('BN1','K1','C1',0,0,'TD1','ttd','BH','K01',5000,1,5000,0,1,'NV1');
                INSERT INTO current.thuchi (soct, loai, mabn, makb, noitru, xoa, ngayct, thangkt, namkt, loaibldv, tachhd)
                  VALUES ('TD1','ttd','BN1','K1',0,0,'2026-03-11','03','2026',0,'0');
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, madv, khochan, noitru, xoa, toacon, loaixn, soluong, giaban, thanhtien, bhyt)
                  VALUES ('BN1','K1','TD1','T1','BH','K01','KHO1',0,0,0,'xbb',1,10000,10000,0)");
            // The summary checks below apply to ordinary receipts, so the receipt kind goes back
            // to BienLai.
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.BienLai;
            // Turns on the summary setting and chooses group 0; DtBHYT is given as a parenthesised
            // list.
            rpt.htThamSo["bctonghop"] = "1"; rpt.TongHopDV.DtBHYT = "(0)";
            // Runs the same check twice, first with the period from the month fields and then
            // after SetLoginBC sets it from a login block for the same month.
            foreach (bool login in new[] { false, true })
            {
                if (login) rpt.rptCondition.SetLoginBC(new RptFeesReceiptTests.TimeControl { Time = RptFeesReceiptTests.Month("03") });
                // Of TD1's lines in group 0, the service line appears under C1 and the drug line
                // under VTTH; both are expected on each pass of the loop.
                Assert.Equal(new[] { "C1", "VTTH" }, ad.GetCPhiBN(rpt).Rows.Cast<DataRow>().Where(r => (string)r["soct"] == "TD1" && (decimal)r["dtbhyt"] == 0).Select(r => (string)r["macls"]).OrderBy(m => m));
            }
        }
    }
}
