/*
 * Checks the adapter calls behind the fee reports that are not reports of money themselves: the
 * journal, document locks and working-day checks, accounting-period bounds, system parameters,
 * receipt layouts, and the upgrade of the reports schema. The constructor truncates the tables
 * these calls read, seeds a November period with one live and one deleted receipt, and builds a
 * single adapter and report entity that every Fact shares. Facts change the entity's condition or
 * the seeded rows, call the adapter, and then read current tables through Db to see what each call
 * wrote. Most Facts depend only on the constructor's rows; the reports-store Fact leaves the
 * reports schema in place for later tests.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.DataAccessV2;
using Xunit;
using RptFeesAd = HosFees.DataAccessV2.AdaptersV2.RptFees;

namespace HosFees.Tests
{
    /// <summary>
    /// Journal, locks and periods, system parameters and receipt configuration, and the reports store,
    /// run behind the licence check through the adapter, as HosFees.BusinessLogicV2.RptFees calls it.
    /// </summary>
    public class RptFeesSystemTests
    {
        /// <summary>
        /// Built once per test instance and reused by every call in a Fact.
        /// </summary>
        readonly RptFeesAd ad;
        readonly HosFees.DataAccessV2.RptFees rpt = new HosFees.DataAccessV2.RptFees();
        /// <summary>
        /// The working day stored in current.system is the 5th, and day 6 is the one seeded as
        /// locked in ngaylv.
        /// </summary>
        static readonly DateTime Ngay5 = new DateTime(2026, 11, 5), Ngay6 = new DateTime(2026, 11, 6);

        public RptFeesSystemTests()
        {
            // The system rows include the settings the Facts depend on: hangbv H1, tygia 23000,
            // hdthudichvu 4, inbienlaitheomay 0 and the stored receipt layout.
            Db.Exec(@"TRUNCATE current.system, current.nhatky, current.dmnhanvien, current.thuchi, current.dmbenhnhan,
                      current.thangkt, current.ngaylv, current.chidinhcls, current.pshdxn, current.dmdoituong, current.dmloaibv,
                      current.cauhinhmay;
                INSERT INTO current.system (id, tents, diengiai, giatri) VALUES (1,'ngaylv','','05/11/2026'), (2,'hangbv','','H1'),
                  (3,'tygia','','23000'), (4,'hdthudichvu','','4'), (5,'inbienlaitheomay','','0'),
                  (6,'cauhinhbienlai','pHoTen(True,1,1)pMST(True,2,2).','');
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, ngaysinh) VALUES ('BN1','Tran Thi','Binh','1980-02-03');
                INSERT INTO current.nhatky VALUES ('thungan','2026-11-05 08:00','MAY1','Sua','sua chung tu','4',null),
                                                  ('thungan','2026-11-05 09:00','MAY1','Sua','phan he khac','2',null),
                                                  ('thungan','2026-10-30 09:00','MAY1','Sua','thang truoc','4',null);
                INSERT INTO current.thuchi (soct, mabn, makb, loai, thangkt, namkt, ngayct, xoa, dain, sobl, quyen, khct, thucthu,
                                            thucthuct, noitru, taikhoan, ngayxoa, nguoigiao)
                  VALUES ('CT1','BN1','KB1','pt','11','2026','2026-11-05 10:00',0,0,'0001','Q1','AA/26',150000,200000,0,'thungan',null,'Tran Thi Binh'),
                         ('CT2','BN1','KB1','pt','11','2026','2026-11-05 11:00',1,0,'0002','Q1','AA/26',50000,50000,0,'thungan','2026-11-06 07:00','Tran Thi Binh');
                INSERT INTO current.thangkt VALUES ('2026-11-01','2026-11-30','11/2026',false,'11','2026'), (null,null,'12/2026',true,'12','2026');
                INSERT INTO current.ngaylv VALUES ('11/2026',false,'2026-11-05'), ('11/2026',true,'2026-11-06'), ('12/2026',false,'2026-12-01');");
            ad = new RptFeesAd();
            // Settings are read after the seed, so htThamSo holds the values above.
            rpt.htThamSo = ad.GetHtThamSo();
            RptCondition c = rpt.rptCondition;
            c.LoaiBC = RptCondition.v_LoaiBC.Thang;
            // NgayLV is the 5th, the day with journal entries and receipts, and it matches the
            // system's working day.
            c.NgayBD = new DateTime(2026, 11, 1); c.NgayKT = new DateTime(2026, 11, 30); c.NgayLV = Ngay5;
            c.ThangKT = c.ThangLV = "11"; c.NamKT = c.NamLV = "2026";
            // Account and machine appear both on the condition and on the report author, the
            // second being what the lock and parameter updates record in the journal.
            c.TaiKhoan = "thungan"; c.TenMay = "MAY1";
            rpt.NguoiLapBC.TaiKhoan = "thungan"; rpt.NguoiLapBC.TenMay = "MAY1";
        }

        [Fact]
        public void TheBusinessLogicClassEndsInTheLicenceRefusal()
        {
            // The business-logic constructor throws with this message, which is why every other
            // Fact goes through the adapter directly.
            Assert.Contains("No licence", Assert.Throws<InvalidOperationException>(() => new HosFees.BusinessLogicV2.RptFees()).Message);
        }

        [Fact]
        public void JournalLocksAndPeriods()
        {
            DataTable nk = ad.NhatKyChung(rpt);
            // Of the three journal rows, one has a different code in its last text column and one
            // falls in the previous month, leaving one.
            Assert.Equal("sua chung tu", nk.Rows.Cast<DataRow>().Single()["noidung"]);
            // The account is resolved to the employee's holot and ten joined by a space.
            Assert.Equal("Nguyen Van An", nk.Rows[0]["nhanvien"]);

            // CT2 is the only receipt with xoa 1; the deleting account is shown by employee name.
            DataRow xoa = ad.BKNhatKyXoaCT(rpt).Rows.Cast<DataRow>().Single();
            Assert.Equal("CT2", xoa["soct"]);
            Assert.Equal("Nguyen Van An", xoa["taikhoanxoa"]);

            // The list follows the chosen accounting month, not the working month.
            rpt.rptCondition.ThangLV = "12";
            // CT1 is the only live receipt and is not yet locked.
            DataRow ct = ad.MoKhoaCT(rpt).Rows.Cast<DataRow>().Single();
            Assert.Equal(false, ct["dain"]);
            // The first call locks CT1 (dain 1) and writes a lock entry to the journal naming the
            // document.
            ad.SetMoKhoaCT(rpt, ct);
            Assert.Equal(1m, Db.Scalar("SELECT dain FROM current.thuchi WHERE soct = 'CT1'"));
            Assert.Equal("Khóa chứng từ", Db.Scalar("SELECT tacvu FROM current.nhatky WHERE noidung LIKE '%Số CT: CT1%'"));
            // The row is read again so it carries dain true; the second call unlocks.
            ad.SetMoKhoaCT(rpt, ad.MoKhoaCT(rpt).Rows[0]);
            Assert.Equal(0m, Db.Scalar("SELECT dain FROM current.thuchi WHERE soct = 'CT1'"));

            // Day 5 has ngaylv flag false and counts as unlocked; day 6 has flag true.
            Assert.False(ad.CheckLockNgayLV("2026", "11", Ngay5));
            Assert.True(ad.CheckLockNgayLV("2026", "11", Ngay6));
            // CheckNgayLV gives the opposite answers for the same two days.
            Assert.True(ad.CheckNgayLV(Ngay5));
            Assert.False(ad.CheckNgayLV(Ngay6));
            // Returns true for CT1 as seeded, before psdabaocao is set.
            Assert.True(ad.CheckTTPhiDaBC("CT1", "BN1", "KB1", "pt", Ngay5.AddHours(15)));

            // The bounds come from the thangkt row for month 11.
            Assert.Equal(new[] { new DateTime(2026, 11, 1), new DateTime(2026, 11, 30) }, ad.GetSandEofMonth(rpt));
            // The database clock is compared with the local clock with five minutes of tolerance
            // either way.
            Assert.InRange(ad.DateSYS(), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
        }

        [Fact]
        public void SeveralMonthsAndFiltersOfTheJournals()
        {
            RptCondition c = rpt.rptCondition;
            // A quarter ending in November with NgayBD in October, after loadhtThangKT, covers
            // both months.
            c.LoaiBC = RptCondition.v_LoaiBC.Qui4;
            c.NgayBD = new DateTime(2026, 10, 1);
            c.loadhtThangKT();
            // The previous month's journal entry with the same code is now included: 2 rows, while
            // the entry with the other code is still left out.
            Assert.Equal(2, ad.NhatKyChung(rpt).Rows.Count);
            Assert.Equal("CT1", ad.MoKhoaCT(rpt).Rows.Cast<DataRow>().Single()["soct"]);
            Assert.Single(ad.BKNhatKyXoaCT(rpt).Rows);
            // CT2 is of kind pt, so the deletion log filtered to the other kind is empty.
            rpt.NhatKyXoaCT.vLoaiXoaCT = NhatKyXoaCT.v_LoaiXoaCT.PhieuChi;
            Assert.Empty(ad.BKNhatKyXoaCT(rpt).Rows);
            rpt.NhatKyXoaCT.vLoaiXoaCT = NhatKyXoaCT.v_LoaiXoaCT.PhieuThu;
            // The deletion log is also filtered by the deleting account, and no deletion was made
            // by this one.
            rpt.NhatKyXoaCT.TaiKhoan = "khac";
            Assert.Empty(ad.BKNhatKyXoaCT(rpt).Rows);
        }

        [Fact]
        public void LockedMonthReportedReceiptAndPeriodsWithoutBounds()
        {
            // Month 12's thangkt row is flagged, so its first day reports as locked although its
            // ngaylv row is not.
            Assert.True(ad.CheckLockNgayLV("2026", "12", new DateTime(2026, 12, 1)));
            // Day 7 has no ngaylv row, and November is not flagged, so it is not locked.
            Assert.False(ad.CheckLockNgayLV("2026", "11", new DateTime(2026, 11, 7)));

            // Marks every receipt as reported and adds a January period that has a start but no
            // end.
            Db.Exec("UPDATE current.thuchi SET psdabaocao = '1'; INSERT INTO current.thangkt VALUES ('2027-01-01',null,'01/2027',false,'01','2027')");
            Assert.False(ad.CheckTTPhiDaBC("CT1", "BN1", "KB1", "pt", Ngay5));
            rpt.rptCondition.ThangKT = "01"; rpt.rptCondition.NamKT = "2027";
            // The missing end falls back to the working day, the 5th.
            Assert.Equal(new[] { new DateTime(2027, 1, 1), Ngay5 }, ad.GetSandEofMonth(rpt));
            rpt.rptCondition.ThangKT = "02";
            // Month 2 has no period row, so both bounds fall back to the working day.
            Assert.Equal(new[] { Ngay5, Ngay5 }, ad.GetSandEofMonth(rpt));
        }

        [Fact]
        public void SystemParametersAndReceiptConfiguration()
        {
            Db.Exec(@"INSERT INTO current.dmdoituong (madt, bhyt) VALUES ('DV',0), ('BH',1);
                INSERT INTO current.dmloaibv VALUES ('H1','Hang 1','80');
                INSERT INTO current.chidinhcls (mabn, makb, macls, xoa, soctvp, madt, bhyt, thangkt, namkt)
                  VALUES ('BN1','KB1','C1',0,'CT1','DV',0,'11','2026'), ('BN1','KB1','C2',0,'CT1','BH',1,'11','2026');
                INSERT INTO current.cauhinhmay VALUES ('MAY1','pHoTen(True,1,1)',@p0,'fees',null);", Environment.MachineName);
            rpt.SystemHT.TenTS = "tsmoi"; rpt.SystemHT.DienGiai = "Tham so moi"; rpt.SystemHT.GiaTri = "7"; rpt.SystemHT.Loai = "1";
            // The new parameter gets id 7, the next number after the six seeded rows.
            ad.AddThamSoHT(rpt);
            // The library lookup finds it under the upper-case name as well.
            Assert.Equal("7", LibraryApp.ClsThamSo.GetThamSo("TSMOI"));
            Assert.Equal("7", ad.GetThamSo("tsmoi"));
            Assert.Equal(7m, Db.Scalar("SELECT id FROM current.system WHERE tents = 'tsmoi'"));
            rpt.htThamSo = ad.GetHtThamSo();
            Assert.Equal("7", rpt.htThamSo["tsmoi"]);
            // A second add with the same name leaves one row.
            ad.AddThamSoHT(rpt);
            Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM current.system WHERE tents = 'tsmoi'"));
            rpt.SystemHT.DienGiai = "Da sua";
            ad.CapNhatDienGiaiThamSoHT(rpt);
            Assert.Equal("Da sua", Db.Scalar("SELECT diengiai FROM current.system WHERE tents = 'tsmoi'"));
            ad.XoaThamSoHT(rpt);
            // After deletion, GetThamSo returns an empty string rather than throwing.
            Assert.Equal("", ad.GetThamSo("tsmoi"));

            // With hdthudichvu 4, only the line of a category with bhyt 0 gets the receipt number.
            ad.CapNhat_HDTHUDICHVU4(rpt);
            Assert.Equal("CT1", Db.Scalar("SELECT soctvphd FROM current.chidinhcls WHERE macls = 'C1'"));
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT soctvphd FROM current.chidinhcls WHERE macls = 'C2'"));

            // Appends each layout entry missing from the stored string; a second run finds nothing
            // missing and leaves it unchanged.
            ad.CapNhat_CauHinhBienLai("cauhinhbienlai");
            string cauHinh = (string)Db.Scalar("SELECT diengiai FROM current.system WHERE tents = 'cauhinhbienlai'");
            Assert.Equal("pHoTen(True,1,1)pMST(True,2,2)..pTenDonViBN(False,0,0).pDiaChiDonViBN(False,0,0).pMaSoThue(False,0,0)"
                + ".pTTCoDinh3(False,0,0_).pTTCoDinh2(False,0,0_).pTTCoDinh1(False,0,0_).pTienThue(False,0,0)"
                + ".pThucThuTThue2(False,0,0).pThucThuTThue1(False,0,0).pThucThuTThue(False,0,0).pPTThue(False,0,0)", cauHinh);
            ad.CapNhat_CauHinhBienLai("cauhinhbienlai");
            Assert.Equal(cauHinh, Db.Scalar("SELECT diengiai FROM current.system WHERE tents = 'cauhinhbienlai'"));
            ad.CapNhat_CauHinhBienLaiTheoMay("cauhinhbienlai", "MAY1");
            // The per-machine call extends the cauhinhbienlai column of cauhinhmay in the same
            // way.
            Assert.Contains(".pPTThue(False,0,0)", (string)Db.Scalar("SELECT cauhinhbienlai FROM current.cauhinhmay"));

            // With inbienlaitheomay 0 the layout comes from current.system; the stored pMST entry
            // is returned as pMaSoThue and a pHTTT entry is appended.
            string doc = ad.GetCauHinhBLHD(rpt, "cauhinhbienlai");
            Assert.StartsWith("pHoTen(True,1,1).pMaSoThue(True,2,2)..pTenDonViBN", doc);
            Assert.EndsWith(".pPTThue(False,0,0).pHTTT(False,0,0_)", doc);
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.BienLai;
            // Writing replaces the whole layout; reading by the upper-case name returns it with
            // pHTTT appended.
            ad.CapNhatCauHinhBLHD(rpt, "pHoTen(True,5,5)");
            Assert.Equal("pHoTen(True,5,5).pHTTT(False,0,0_)", ad.GetCauHinhBLHD(rpt, "CAUHINHBIENLAI"));

            // The percentage is read from the dmloaibv row matching hangbv H1.
            Assert.Equal(80m, ad.GetPtthanhtoan(rpt));
            ad.CapNhatTYGIA(rpt, 24500m);
            Assert.Equal("24500", ad.GetThamSo("tygia"));
            // The exchange-rate change is journaled with the old and new value separated by an
            // arrow.
            Assert.Contains("->", (string)Db.Scalar("SELECT noidung FROM current.nhatky WHERE tacvu = 'Cập nhật tỷ giá'"));

            ad.CapNhat_ThucThuCT_ThuChi(rpt);
            // CT1's thucthuct goes from 200000 to its thucthu of 150000.
            Assert.Equal(150000m, Db.Scalar("SELECT thucthuct FROM current.thuchi WHERE soct = 'CT1'"));
        }

        [Fact]
        public void LayoutPerMachineAndWhatTheSettingsHoldBack()
        {
            // Switches to per-machine layouts and sets hdthudichvu to 2; the machine row is
            // registered for this host under the upper-case application name.
            Db.Exec(@"UPDATE current.system SET giatri = '1' WHERE tents = 'inbienlaitheomay';
                UPDATE current.system SET giatri = '2' WHERE tents = 'hdthudichvu';
                INSERT INTO current.dmdoituong (madt, bhyt) VALUES ('DV',0);
                INSERT INTO current.chidinhcls (mabn, makb, macls, xoa, soctvp, madt, bhyt, thangkt, namkt) VALUES ('BN1','KB1','C1',0,'CT1','DV',0,'11','2026');
                INSERT INTO current.cauhinhmay VALUES ('MAY1','pHoTen(True,1,1)pDVTinh(True,1,1)',@p0,'FEES',null);", Environment.MachineName);
            rpt.htThamSo = ad.GetHtThamSo();
            // The lower-case name still matches the MAY1 row.
            rpt.rptCondition.TenMay = "may1";
            // The stored pDVTinh entry is returned as pDVT, with pHTTT appended.
            Assert.Equal("pHoTen(True,1,1).pDVT(True,1,1).pHTTT(False,0,0_)", ad.GetCauHinhBLHD(rpt, "cauhinhbienlai"));
            // The machine row has no invoice layout, so the read returns an empty string.
            Assert.Equal("", ad.GetCauHinhBLHD(rpt, "cauhinhhoadon"));
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.HoaDon;
            // With the invoice kind chosen, the write goes to the cauhinhhoadon column of the
            // machine row.
            ad.CapNhatCauHinhBLHD(rpt, "pSoHD(True,1,1)");
            Assert.Equal("pSoHD(True,1,1)", Db.Scalar("SELECT cauhinhhoadon FROM current.cauhinhmay"));
            // Column names containing a semicolon or starting with a digit are rejected with
            // ArgumentException before any query runs.
            Assert.Throws<ArgumentException>(() => ad.GetCauHinhBLHD(rpt, "cauhinhbienlai; --"));
            Assert.Throws<ArgumentException>(() => ad.CapNhat_CauHinhBienLaiTheoMay("1cot", "MAY1"));

            // With hdthudichvu 2 no line is given an invoice number.
            ad.CapNhat_HDTHUDICHVU4(rpt);
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT soctvphd FROM current.chidinhcls"));
            // dmloaibv is empty in this Fact, and the percentage comes back as 100.
            Assert.Equal(100m, ad.GetPtthanhtoan(rpt));
        }

        [Fact]
        public void ReportsStoreUpgradeRunsTwice()
        {
            // No reports schema, as on a first run: the summary function must work right after the first upgrade.
            // The inpatient receipt CT3 joins its order on maba; the advance CT4 and the order of another receipt (CT9) stay out.
            Db.Exec(@"DROP SCHEMA IF EXISTS reports CASCADE;
                INSERT INTO current.thuchi (soct, mabn, makb, loai, thangkt, namkt, ngayct, xoa, noitru) VALUES ('CT3','BN2','N01','pt','11','2026','2026-11-05',0,1),
                  ('CT4','BN3','KB3','tu','11','2026','2026-11-05',0,0);
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, xoa, soctvp, thangkt, namkt) VALUES ('BN1','KB1',null,'C1',0,'CT1','11','2026'),
                  ('BN2','KB2','N01','C2',0,'CT3','11','2026'), ('BN3','KB3',null,'C3',0,'CT4','11','2026'), ('BN1','KB1',null,'C4',0,'CT9','11','2026');
                INSERT INTO current.pshdxn (mabn, makh, mahh, xoa, noitru, soctvp, thangkt, namkt, soluong) VALUES ('BN1','KB1','T1',0,0,'CT1','11','2026',2);");
            // The finally block empties the reports tables even when an assertion fails, so later
            // tests start without rows.
            try
            {
                ad.UpNewReports();
                ad.CapNhatNewReports100Row();
                // Rows land in the monthly table for November, leaving none directly in the
                // parent, as ONLY checks.
                Assert.Equal("C1,C2", Db.Scalar("SELECT string_agg(macls, ',' ORDER BY macls) FROM reports.chidinhclstc_202611"));
                Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM ONLY reports.chidinhclstc"));
                Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM reports.pshdxntc WHERE mahh = 'T1' AND thangtc = '11' AND namtc = '2026'"));
                // The advance CT4 is not flagged as summarised, so its order stays out.
                Assert.Equal("CT1,CT3", Db.Scalar("SELECT string_agg(soct, ',' ORDER BY soct) FROM current.thuchi WHERE dabctonghop = 1"));

                // Clearing the flags makes the second upgrade reprocess the same receipts; the
                // unchanged counts show that the rerun adds no duplicates.
                Db.Exec("UPDATE current.thuchi SET dabctonghop = 0");
                ad.UpNewReports();
                ad.CapNhatNewReports100Row();
                Assert.Equal(2L, Db.Scalar("SELECT count(*) FROM reports.chidinhclstc"));
                Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM reports.pshdxntc"));
            }
            finally
            {
                // The reports schema and its functions stay for the other tests; its rows go.
                Db.Exec("TRUNCATE reports.chidinhclstc, reports.pshdxntc");
            }
        }
    }
}
