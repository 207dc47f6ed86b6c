/*
 * Loads one fixed set of receipt, advance, drug and clinic-fee rows for March and April 2026. It
 * then checks the receipt listings, the receipt-book reports, the receipt-number checks and drug
 * cost by margin from the data-access RptFees adapter. Report builds the adapter and entity with a
 * monthly March 2026 condition. When given a period, Report also attaches it through SetLoginBC
 * with TimeControl, which copies it onto the login. Tests change rows or entity filters between
 * calls and compare listed receipt numbers, totals and book blocks.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.DataAccessV2;
using OTH.Entity.Common;
using OTH.XControl;
using Xunit;
using static HosFees.Tests.Db;
using Ad = HosFees.DataAccessV2.AdaptersV2.RptFees;
using LoaiBC = OTH.Entity.Enum.Hos.v_LoaiBC;

namespace HosFees.Tests
{
    /// <summary>
    /// Receipt listings and books and drug cost by margin, run behind the licence check
    /// through the data-access RptFees exactly as HosFees.BusinessLogicV2.RptFees calls it.
    /// </summary>
    public class RptFeesReceiptTests
    {
        public RptFeesReceiptTests()
        {
            // Reload before each test, because tests insert rows and settings.
            Rows();
        }

        /// <summary>
        /// March 2026, book AA/Q1 (numbers 1-60): receipts 1 (MAY1, TP) and 3 (MAY2, BH), 2 deleted, settlement 4
        /// of inpatient BN3's advance; advances of BN3 (partly used), BN4 (refunded, pc) and BN5 (lost slip);
        /// receipt 5 in April. Drugs on receipts 1 and 3, one not taken on 3; two clinic fees not on a receipt.
        /// </summary>
        internal static void Rows()
        {
            // Empties every table the rows touch, system included, so a setting such as
            // sudunglai_sobl_sohd or dathutienck added by one test is gone in the next. Receipt
            // 0000002 is marked deleted (xoa 1); the tu and pc rows have no receipt number; and
            // 0000005 falls in April.
            Db.Exec(@"TRUNCATE current.thuchi, current.dmquyenbl, current.dmbenhnhan, current.dmnhanvien, current.congno, current.dmdonvi,
                      current.pshdxn, current.dmthuoc, current.dmkhocp, current.dmdoituong, current.psdangky, current.dmkho,
                      current.chidinhcls, current.dmcls, current.bnnoitru, current.chungtu, current.system;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmdonvi VALUES ('K01','Khoa noi','1');
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi) VALUES ('BN1','Tran','Binh','Hue'), ('BN2','Le','Chi','Da Nang'),
                  ('BN3','Pham','Dung','Hue'), ('BN4','Vo','Em','Hue'), ('BN5','Ho','Gia','Hue');
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('TP','Thu phi',0), ('BH','Bao hiem',1);
                INSERT INTO current.dmquyenbl (kyhieu, quyen, loai, tuso, denso) VALUES ('AA','Q1',0,'0000001','0000060');
                INSERT INTO current.thuchi (sobl, quyen, khct, mabn, makb, soct, loai, xoa, noitru, loaibldv, nhathuoc, ptthu,
                    thucthu, thucthuct, ngayct, thangkt, namkt, taikhoan, tenmay, madt, madv, nguoigiao, thangmp, nammp, ngaymp)
                  VALUES ('0000001','Q1','AA','BN1','KB1','CT1','pt',0,0,0,0,100,100000,100000,'2026-03-05','03','2026','thungan','MAY1','TP','K01','Tran Binh',null,null,null),
                         ('0000003','Q1','AA','BN2','KB2','CT2','pt',0,0,0,0,20,50000,50000,'2026-03-06','03','2026','thungan','MAY2','BH','K01','Le Chi',null,null,null),
                         ('0000002','Q1','AA','BN2','KB3','CT3','pt',1,0,0,0,100,70000,70000,'2026-03-06','03','2026','thungan','MAY2','BH','K01','Le Chi',null,null,null),
                         ('0000004','Q1','AA','BN3','NB3','TT3','ttu',0,1,0,0,100,400000,0,'2026-03-20','03','2026','thungan','MAY1','TP','K01','Pham Dung',null,null,null),
                         (null,'','','BN3','NB3','TU3','tu',0,1,0,0,100,500000,0,'2026-03-02','03','2026','thungan','MAY1','TP','K01','Pham Dung',null,null,null),
                         (null,'','','BN4','NB4','TU4','tu',0,1,0,0,100,200000,0,'2026-03-03','03','2026','thungan','MAY1','TP','K01','Vo Em',null,null,null),
                         (null,'','','BN4','NB4','PC4','pc',0,1,0,0,100,200000,0,'2026-03-10','03','2026','thungan','MAY1','TP','K01','Vo Em',null,null,null),
                         (null,'','','BN5','NB5','TU5','tu',0,1,0,0,100,300000,0,'2026-03-04','03','2026','thungan','MAY2','TP','K01','Ho Gia','03','2026','2026-03-15'),
                         ('0000005','Q1','AA','BN1','KB6','CT6','pt',0,0,0,0,100,80000,80000,'2026-04-02','04','2026','thungan','MAY1','TP','K01','Tran Binh',null,null,null);
                INSERT INTO current.congno (mabn, maba, makb, madv, tamung, psno, thu, chi, nock, xoa) VALUES
                  ('BN3','NB3','X3','K01',500000,400000,0,0,-100000,0), ('BN4','NB4','X4','K01',200000,0,0,200000,0,0),
                  ('BN5','NB5','X5','K01',300000,0,0,0,-300000,0);
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, bhyt, giabhyt, thanhtien, thanhtienbhyt, giaban, soluong, theodon, dain, loaixn, xoa, noitru, khochan, sohd, ngayhd)
                  VALUES ('BN1','KB1','CT1','T1','TP',0,0,30000,0,3000,10,10,1,'xbl',0,0,'NT1','HD1','2026-03-05'),
                         ('BN2','KB2','CT2','T1','BH',1,3000,12000,10000,3000,4,4,1,'xbl',0,0,'NT1','HD2','2026-03-06'),
                         ('BN2','KB2','CT2','T2','BH',0,0,0,0,2000,0,5,2,'xbl',0,0,'KL1','HD2','2026-03-06');
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt) VALUES ('T1','Paracetamol','vien'), ('T2','Vitamin C','vien');
                INSERT INTO current.dmkho (mahh, makho) VALUES ('T2','KL1');
                INSERT INTO current.dmkhocp (khocp, khocpc, khoaduoc, loai) VALUES ('NT1','NT1',2,1);
                INSERT INTO current.psdangky (mabn, makb, tuoi, dvttuoi, ngaydk, thangkt, namkt, xoa) VALUES
                  ('BN1','KB1',30,1,'2026-03-05','03','2026',0), ('BN2','KB2',40,1,'2026-03-06','03','2026',0);
                INSERT INTO current.dmcls (macls, tencls, kho) VALUES ('CK1','Kham noi','KB');
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, thanhtien, chenhlech, soluong, dichvu, dathu, xoa, soctvp, ngaykcb, thangkt, namkt)
                  VALUES ('BN1','KB1','CK1','TP',30000,0,1,0,1,0,null,'2026-03-05','03','2026'),
                         ('BN2','KB2','CK1','BH',30000,5000,1,1,1,0,'','2026-03-06','03','2026');");
        }

        /// <summary>Time control of a report form: fills the login's period block (RptCondition.SetLoginBC calls it).</summary>
        internal class TimeControl
        {
            /// <summary>
            /// The period CreateTimeBCOfLogin copies onto the login.
            /// </summary>
            public ETimeBC Time;
            public void CreateTimeBCOfLogin(ELogin login) { login.timeBC = Time; }
        }

        /// <summary>
        /// Builds a monthly period for the given month of 2026, from the 1st to the last day: '03'
        /// gives 1 to 31 March and '02' gives 1 to 28 February, because the end is one month on
        /// less one day.
        /// </summary>
        internal static ETimeBC Month(string thang)
        {
            DateTime dau = new DateTime(2026, int.Parse(thang), 1);
            return new ETimeBC { loaibc = LoaiBC.Thang, thangbc = thang, nambc = "2026", tungay = dau, denngay = dau.AddMonths(1).AddDays(-1) };
        }

        /// <summary>The adapter and entity the business-logic RptFees holds, set for March 2026 in the month fields;
        /// with login, the period block of a time control is attached as well.</summary>
        internal static (Ad, RptFees) Report(ETimeBC login = null)
        {
            Ad ad = new Ad();
            // Settings are read once here, so a test that adds a setting row must call GetHtThamSo
            // again, as the sector test does.
            RptFees rpt = new RptFees { htThamSo = ad.GetHtThamSo() };
            // Monthly March 2026 in both the date and month fields; TatCa keeps inpatient and
            // outpatient rows and all receipt types, and MaNV is left empty.
            rpt.rptCondition.LoaiBC = RptCondition.v_LoaiBC.Thang;
            rpt.rptCondition.NgayBD = new DateTime(2026, 3, 1);
            rpt.rptCondition.NgayKT = new DateTime(2026, 3, 31);
            rpt.rptCondition.ThangKT = rpt.rptCondition.ThangLV = "03";
            rpt.rptCondition.NamKT = rpt.rptCondition.NamLV = "2026";
            rpt.rptCondition.NoiTru = RptCondition.v_NoiTru.TatCa;
            rpt.BienLai.MaNV = "";
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.TatCa;
            // A period is attached only when one is given; without it, the month fields alone set
            // the period.
            if (login != null) rpt.rptCondition.SetLoginBC(new TimeControl { Time = login });
            return (ad, rpt);
        }

        [Fact]
        public void ReceiptListingsAndBooks()
        {
            var (ad, rpt) = Report(Month("03"));

            DataTable nv = ad.GetNVBangKeBL(rpt);
            // The cashier list starts with the all-entry, then NV1's full name.
            Assert.Equal(new[] { "---Tất cả---", "Nguyen Van An" }, Col(nv, "hoten"));

            DataTable bl = ad.BangKeBL(rpt).Tables["thuchi"];
            // Deleted 0000002, the unnumbered advances and April's 0000005 are left out; the
            // settlement 0000004 is listed.
            Assert.Equal(new[] { "0000001", "0000003", "0000004" }, Col(bl, "sobl"));
            // On the settlement row, tongtumgtt is BN3's advance of 500000.
            Assert.Equal(500000m, bl.Rows[2]["tongtumgtt"]);
            Assert.Equal("Nguyen Van An", bl.Rows[0]["hotennhanvienthu"]);

            DataRow tu = ad.BKChuaHoanTatTU(rpt).Tables["thuchi"].Rows.Cast<DataRow>().Single();
            Assert.Equal("BN3", tu["mabn"]);
            // BN3 advanced 500000 against 400000 settled, which leaves 100000; BN4's refunded
            // advance and BN5's advance give no row.
            Assert.Equal(100000m, tu["conno"]);

            DataSet thuoc = ad.BangKeBLThuocNT(rpt);
            DataRow t1 = thuoc.Tables["thuoc_blnhathuoc"].Rows.Cast<DataRow>().Single();
            // Drug T1 from store NT1 over receipts 1 and 3: 10 + 4 = 14 units and 30000 + 12000 =
            // 42000.
            Assert.Equal(14m, t1["soluong"]);
            Assert.Equal(42000m, t1["thanhtien"]);
            // The receipt table of this set holds two rows.
            Assert.Equal(2, thuoc.Tables["thuoc_bienlai"].Rows.Count);

            DataSet khong = ad.RptBangKeBLKhongLayThuoc2(rpt);
            DataRow kl = khong.Tables["khonglaythuoc"].Rows.Cast<DataRow>().Single();
            // The untaken line is T2 on receipt 3: theodon 5 at giaban 2000 matches the tienthuoc
            // of 10000.
            Assert.Equal(10000m, kl["tienthuoc"]);
            Assert.Equal("Vitamin C", kl.GetChildRows("ChiTiet").Single()["tenhh"]);

            // Book Q1 is the only book in the catalogue.
            Assert.Equal(new[] { "Q1" }, Col(ad.GetQuyenBL(rpt), "quyen"));

            // Selects book AA/Q1 for the per-book reports below.
            rpt.BienLai.QuyenBL = "Q1";
            rpt.BienLai.KHCT = "AA";
            DataSet theoQuyen = ad.BangKeBLTheoQuyen(rpt);
            DataTable khoi = theoQuyen.Tables["tonghop50lai"];
            // The catalogue range 1-60 splits into blocks of 50: 1-50 and 51-60.
            Assert.Equal(new[] { "0000001", "0000051" }, Col(khoi, "tuso"));
            // The first block totals the live receipts 100000 + 50000 + 400000 + 80000 = 630000;
            // April's 0000005 counts here, and deleted 0000002 does not.
            Assert.Equal(630000m, Convert.ToDecimal(khoi.Rows[0]["thucthu"]));
            // laixoa lists the numbers without a live receipt: 0000002, then 0000006 onward; all
            // 10 numbers of the second block are listed.
            Assert.StartsWith("0000002,0000006,", (string)khoi.Rows[0]["laixoa"]);
            Assert.Equal(10, ((string)khoi.Rows[1]["laixoa"]).Split(',').Length);
            // Every receipt falls in 1-50, so every detail row carries the first block's label.
            Assert.All(Col(theoQuyen.Tables["chitiet50lai"], "group"), g => Assert.Equal("Từ số 0000001 đến 0000050", g));

            DataRow quyen = ad.QuyenHD(rpt).Tables["quyenhd"].Rows.Cast<DataRow>().Single();
            // March used 4 numbers: 3 live and 1 deleted. tongtien is 100000 + 50000 + 400000 =
            // 550000, the lowest number not used in March is 0000005, and 60 - 4 = 56 remain.
            Assert.Equal(new object[] { 4m, 3m, 1m, 550000m, "0000002", "0000005", 56m },
                new[] { "dung", "thucdung", "xoa", "tongtien", "blxoa", "mincon", "con" }.Select(c => quyen[c] is string ? quyen[c] : Convert.ToDecimal(quyen[c])).ToArray());
            DataRow chiTiet = ad.QuyenHDChiTiet(rpt).Tables["quyenhd"].Rows.Cast<DataRow>().Single();
            // Used numbers are joined with a comma and a space.
            Assert.Equal("0000001, 0000003, 0000004", chiTiet["bldung"]);
            Assert.Equal("0000002", chiTiet["blxoa"]);

            // 0000060 lies within the book's range, and 0000003 is a live receipt.
            Assert.True(ad.CheckBLaiSoBL("AA", "Q1", "0000060"));
            Assert.True(ad.CheckBLaiSoBLDaDung("AA", "Q1", "0000003"));

            // Without free and debt collections: a settled debt recorded without a visit code does not empty the listing.
            Exec("TRUNCATE current.benhnhanno; INSERT INTO current.benhnhanno (mabn, makb, soctvp, xoa, dathu, ngayct) VALUES ('BN5', NULL, 'CT7', 0, 1, '2026-03-10')");
            // With free and debt collections left out, the listing is the same three receipts as
            // before.
            rpt.BienLai.LoadLoaiThu = BienLai.v_LoadLoaiThu.KhongCoThuTuDoThuNo;
            Assert.Equal(new[] { "0000001", "0000003", "0000004" }, Col(ad.BangKeBL(rpt).Tables["thuchi"], "sobl"));

            // A second book: its first block keeps its own range, whatever the previous book ended at.
            Exec(@"INSERT INTO current.dmquyenbl (kyhieu, quyen, loai, tuso, denso) VALUES ('AA','Q2',0,'0000001','0000050');
                INSERT INTO current.thuchi (sobl, quyen, khct, soct, loai, xoa, loaibldv, thucthu, ngayct, thangkt, namkt)
                  VALUES ('0000002','Q2','AA','CT9','pt',0,0,10000,'2026-03-07','03','2026')");
            DataTable books = ad.QuyenHDChiTiet(rpt).Tables["quyenhd"];
            // Q2's only receipt 0000002 gives min 0000002 and dung 1, while Q1 keeps 0000001 and
            // 4; dung comes back as text.
            Assert.Equal(new[] { "0000001", "0000002" }, Col(books, "min"));
            Assert.Equal(new[] { "4", "1" }, Col(books, "dung"));
        }

        [Fact]
        public void DrugCostByMargin()
        {
            // Built without a period, so only the month fields set March.
            var (ad, rpt) = Report();
            // Receipt 1: full price 30000; receipt 3 (insured, 20%): 10000 * 20% + 2000 above the insured price.
            DataRow row = ad.ChiPhiThuocTheoLai(rpt).Tables["thuoc"].Rows.Cast<DataRow>().Single();
            // 30000 + 2000 + 2000 = 34000 for book Q1/AA.
            Assert.Equal(new object[] { "Q1", "AA", 34000m }, new[] { row["quyen"], row["khct"], row["thuoc"] });
            // This overload sums receipts within a number range: 1-60 gives 34000, 2-60 keeps only
            // receipt 3's 4000, and 6-60 gives nothing.
            Assert.Equal(34000m, ad.ChiPhiThuocTheoLai(rpt, "Q1", "AA", 1, 60));
            Assert.Equal(4000m, ad.ChiPhiThuocTheoLai(rpt, "Q1", "AA", 2, 60));
            Assert.Equal(0m, ad.ChiPhiThuocTheoLai(rpt, "Q1", "AA", 6, 60));

            // A drug return (nkt) counts against its receipt, so a range can come to less than nothing.
            Db.Exec(@"INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, bhyt, thanhtien, loaixn, xoa, noitru)
                        VALUES ('BN2','KB2','CT2','T1','TP',0,20000,'nkt',0,0)");
            // The 20000 return lowers the total to 34000 - 20000 = 14000, and the range from 2 to
            // 4000 - 20000 = -16000.
            Assert.Equal(14000m, ad.ChiPhiThuocTheoLai(rpt).Tables["thuoc"].Rows[0]["thuoc"]);
            Assert.Equal(-16000m, ad.ChiPhiThuocTheoLai(rpt, "Q1", "AA", 2, 60));
        }

        [Fact]
        public void ReceiptNumberChecksAnswerForTheBookRangeAndUsedNumbers()
        {
            Ad ad = new Ad();
            // 0000061 is past the book's end of 0000060, and series BB has no book Q1.
            Assert.False(ad.CheckBLaiSoBL("AA", "Q1", "0000061"));
            Assert.False(ad.CheckBLaiSoBL("BB", "Q1", "0000010"));
            // 0000006 has no receipt.
            Assert.False(ad.CheckBLaiSoBLDaDung("AA", "Q1", "0000006"));
            // A deleted number may be used again unless sudunglai_sobl_sohd is 0.
            Assert.False(ad.CheckBLaiSoBLDaDung("AA", "Q1", "0000002"));
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('sudunglai_sobl_sohd','0')");
            // With the setting at 0, the deleted 0000002 counts as used; the check runs on an
            // adapter built after the setting row is added.
            Assert.True(new Ad().CheckBLaiSoBLDaDung("AA", "Q1", "0000002"));
        }

        [Fact]
        public void BookListingWithoutCatalogueRowUsesTheNumbersSeenAndEmptyBookGivesOnlyTheList()
        {
            Db.Exec("DELETE FROM current.dmquyenbl");
            var (ad, rpt) = Report();
            rpt.BienLai.QuyenBL = "Q1";
            rpt.BienLai.KHCT = "AA";
            DataRow khoi = ad.BangKeBLTheoQuyen(rpt).Tables["tonghop50lai"].Rows.Cast<DataRow>().Single();
            // With no catalogue row, the block runs from the lowest to the highest number seen,
            // 0000001 to 0000005, and the only gap listed is the deleted 0000002.
            Assert.Equal(new object[] { "0000001", "0000005", "0000002" }, new[] { khoi["tuso"], khoi["denso"], khoi["laixoa"] });

            rpt.BienLai.QuyenBL = "Q9";
            DataSet none = ad.BangKeBLTheoQuyen(rpt);
            // Book Q9 has no receipts, so only the thuchi table comes back and no block tables.
            Assert.Equal(new[] { "thuchi" }, none.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray());
        }

        [Fact]
        public void SectorAndCategoryFiltersNarrowTheListingsAndUnsetKeepAll()
        {
            var (ad, rpt) = Report(Month("03"));
            // The setting takes effect only after the settings are read again on the next line.
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('dathutienck','0')");
            rpt.htThamSo = ad.GetHtThamSo();
            // Unlike BangKeBL, BangKeThuChi lists receipts 1 and 3 without the settlement 0000004.
            Assert.Equal(new[] { "0000001", "0000003" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));

            rpt.xPhankhu = new XCheckCombobox();
            rpt.xPhankhu.CheckedValues.Add("MAY1");
            // Sector MAY1 keeps receipt 1 here and receipts 1 and 4 in BangKeBL, since receipt 3
            // was taken on MAY2.
            Assert.Equal(new[] { "0000001" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));
            Assert.Equal(new[] { "0000001", "0000004" }, Col(ad.BangKeBL(rpt).Tables["thuchi"], "sobl"));

            rpt.xDoituong = new XCheckCombobox();
            rpt.xDoituong.CheckedValues.Add("BH");
            // Object BH combined with sector MAY1 matches no receipt.
            Assert.Empty(ad.BangKeThuChi(rpt).Tables["thuchi"].Rows);
            rpt.xPhankhu = null;
            // With the sector filter removed, BH leaves only receipt 3.
            Assert.Equal(new[] { "0000003" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));
            rpt.xDoituong.CheckedValues.Clear();
            // A combobox with nothing checked filters nothing, so both receipts come back.
            Assert.Equal(2, ad.BangKeThuChi(rpt).Tables["thuchi"].Rows.Count);
        }
    }
}
