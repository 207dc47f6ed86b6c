/*
 * Drives the cashier CPhiBenhNhan through fee sharing, voucher saving, editing, printing and
 * deletion against a database that Seed resets before each test. Seed builds one insured
 * outpatient visit with two services and a drug. Open repeats the screen's setup order, Compute
 * loads the lines and runs CalFees, and Fill sets the voucher fields a save reads. The tests
 * assert on the entity's computed shares and on rows in current.thuchi, congno, capsoct and the
 * order tables. CashierAdvanceDebtTests reuses Today, Thang, Nam, Seed, Open and Fill through a
 * static import.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;
using E = HosFees.DataAccess.Entities;

namespace HosFees.Tests
{
    /// <summary>The cashier's fee pass through CPhiBenhNhan, on an outpatient of our own.</summary>
    public class CashierTests
    {
        /// <summary>
        /// These are read once per run, and every seeded row and expected voucher number uses them,
        /// so month and year agree across all the tests.
        /// </summary>
        internal static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// Thang has two digits and Nam four; Nam.Substring(2) gives the two-digit year used in
        /// shared advance numbers.
        /// </summary>
        internal static readonly string Thang = Today.ToString("MM"), Nam = Today.ToString("yyyy");

        public CashierTests() { Seed(); }

        /// <summary>Outpatient BN1/KB1 of today, insured at 20%: services C1 (insured), C2 (not), drug T1; receipt book Q01 at 41.</summary>
        internal static void Seed()
        {
            // TRUNCATE empties every listed table first, so vouchers and counters from an earlier
            // test never carry over. Thang, Nam and Today are passed for @p0, @p1 and @p2. The
            // visit is insured at ptthu 20 with tienthu 0, so no threshold applies. Receipt book
            // Q01 on MAY1 starts at 41, and the drug T1 is issued from store K1, whose khoaduoc is
            // 1.
            Db.Exec(@"TRUNCATE current.system, current.dmdoituong, current.dmbenhnhan, current.psdangky, current.khambenh,
                      current.chidinhcls, current.dmcls, current.dmkhocls, current.pshdxn, current.dmthuoc, current.dmkhocp,
                      current.chungtu, current.thuchi, current.congno, current.congnotu, current.pscongnotu, current.capsoct, current.dmdonvi, current.nhatky, current.dmnhanvien;
                INSERT INTO current.system (tents, giatri) VALUES ('hdthudichvu','0'), ('hdthudichvutp','0'), ('phantramlydothu','0');
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('BH','Bao hiem',1), ('TP','Thu phi',0);
                INSERT INTO current.dmdonvi VALUES ('K01','Khoa kham',1,0);
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi, gioitinh, giayks, maqg) VALUES ('BN1','Tran Van','Binh','Ha Noi',1,'','VN');
                INSERT INTO current.psdangky (mabn, makb, maba, madt, madv, mathe, macc, ptthu, tienthu, tienthu_ktc, vanchuyen, tuyen,
                    thangkt, namkt, tuoi, dvttuoi, xoa, dathu, tiepnhan, ngaydk)
                  VALUES ('BN1','KB1','','BH','K01','HT1','A',20,0,0,0,0,@p0,@p1,40,1,0,0,'',@p2);
                INSERT INTO current.khambenh (makb, mabn, ngaykcb, thangkt, namkt, xoa, kqcdoan) VALUES ('KB1','BN1',@p2,@p0,@p1,0,'Cum');
                INSERT INTO current.dmkhocls VALUES ('XN','Xet nghiem',1);
                INSERT INTO current.dmcls (macls, tencls, dvt, kho, maloai) VALUES ('C1','Cong thuc mau','lan','XN','XN'), ('C2','Sieu am','lan','XN','XN');
                -- C1 insured: 30000 covered, 10000 above the insured price; C2 not covered: 50000.
                INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, noitru, xoa, dathu, bhyt, dichvu, toacon, ngaykcb, thangkt, namkt,
                    soluong, dongia, giabh, chenhlech, thanhtien, manv, soctvp, soctvphd, soctvpcl, loaixn)
                  VALUES ('BN1','KB1','','C1','BH',0,0,0,1,0,0,@p2,@p0,@p1,1,40000,30000,10000,40000,'NV1','','','',''),
                         ('BN1','KB1','','C2','BH',0,0,0,0,0,0,@p2,@p0,@p1,1,50000,0,0,50000,'NV1','','','','');
                INSERT INTO current.capsoct (stt, loaixn, tenmay, thangkt, namkt, maloai) VALUES (41,'Q01','MAY1','','','AA/24');
                INSERT INTO current.dmkhocp (khocp, khoaduoc, khocpc, loai) VALUES ('K1',1,'K1',1);
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt, kho) VALUES ('T1','Paracetamol','vien','TH');
                -- T1 insured: 10000 covered, 2000 above.
                INSERT INTO current.pshdxn (sohd, mabn, makh, mahh, madt, noitru, xoa, loaixn, bhyt, toacon, khochan, khole, ngayhd, thangkt, namkt,
                    soluong, giaban, giabhyt, thanhtien, thanhtienbhyt, soctvp, soctvphd, kyhieu, loaitoa)
                  VALUES ('HD1','BN1','KB1','T1','BH',0,0,'xbb',1,0,'K1','K1',@p2,@p0,@p1,10,1200,1000,12000,10000,'','','',0);",
                Thang, Nam, Today);
        }

        /// <summary>The cashier set up as the screen does: init from RefeshBN, parameters, system date, lists.</summary>
        internal static CPhiBenhNhan Open(string loai, int vfrm = 0, string maba = "", string maba_bh2 = "")
        {
            CPhiBenhNhan c = new CPhiBenhNhan();
            // RefeshBN returns the visit's registration values as a Hashtable. Its ptthu, macc,
            // tienthu_ktc, vanchuyen, tienthu and tuyen go straight into InitCPhiBenhNhan.
            Hashtable bn = c.RefeshBN("BN1", "KB1", maba, vfrm);
            // The out-of-route flag is 1 only when tuyen reads "Trái tuyến". The machine is MAY1
            // and the user is thungan. The inpatient test passes vfrm 1 with maba "NT1", and
            // maba_bh2 names the stay of a second card.
            c.InitCPhiBenhNhan("BN1", "KB1", maba, Convert.ToDecimal(bn["ptthu"]), (string)bn["macc"], Convert.ToDecimal(bn["tienthu_ktc"]),
                Convert.ToDecimal(bn["vanchuyen"]), Convert.ToDecimal(bn["tienthu"]), vfrm, Thang, Nam, Today, 1, (string)bn["tuyen"] == "Trái tuyến" ? 1 : 0,
                "MAY1", loai, E.CPhiBenhNhan.LoaiBN.BinhThuong, "VN", "", "", "", "", "thungan",
                0, "", 0, 0, 0, 0, maba_bh2, Today, "", "", 0, 0, false, 0, false, 0, 0);
            // Parameters and the system date are read after init, in this order.
            c.SetHtThamSo();
            c.SetNgaySYS();
            return c;
        }

        [Fact]
        public void CashierPassSavesEditsPrintsAndDeletesTheVoucher()
        {
            CPhiBenhNhan c = Open("pt");
            E.CPhiBenhNhan e = c.cpbenhnhan;
            c.loadDsDonVi();
            // Rows.Find works on the list's primary key, here madv K01.
            Assert.Equal("Khoa kham", e.dtDsDonVi.Rows.Find("K01")["tendv"]);
            // dsBenhNhan must be set before loadDsBenhNhan, because it carries the year, month and
            // date that the list is read for.
            e.dsBenhNhan = new E.DsBenhNhan(Nam, Thang, Today);
            c.loadDsBenhNhan();
            Assert.Equal("BN1", e.dtDsBenhNhan.Rows.Cast<DataRow>().Single()["mabn"]);

            c.loadThuoc();
            c.loadCanLamSang();
            c.loadChungTu();
            c.loadCongNo();
            Assert.Empty(e.ChungTuV2.dtChungTu.Rows);
            e.ThuocV2.CalThuoc(e.ThuocV2.dtThuoc);
            e.CanLamSangV2.CalCLS(e.CanLamSangV2.dtCLS);
            // CalFees runs after CalThuoc and CalCLS have totalled the drug and service lines it
            // combines.
            c.CalFees(-1, 0);
            // Insured base 30000 + 10000 = 40000 at 20%: patient 8000, insurer 32000;
            // on top the patient pays 50000 (not covered) + 10000 + 2000 (above insured price).
            Assert.Equal(20m, e.Calptthu);
            Assert.Equal(8000m, e.Benhnhantra);
            Assert.Equal(32000m, e.Bhyttra);
            // 70000 is 8000 + 50000 + 10000 + 2000.
            Assert.Equal(70000m, e.Bntra);
            // Tongcp is 40000 + 50000 + 12000 = 102000, which equals 70000 + 32000.
            Assert.Equal(e.Tongcp, e.Bntra + e.Bhyttra);
            string lydo = c.GetLyDoThu(e.CanLamSangV2.dtCLS, e.ThuocV2.dtThuoc, e.Calptthu);
            Assert.Contains("BHYT", lydo);

            c.loadThemCT();
            // This is the first voucher of the month on MAY1. The receipt number is book Q01's 41
            // plus one, padded to seven digits.
            Assert.Equal("MAY1.00001/" + Thang, e.Themsoct.SoCT);
            Assert.Equal("0000042", e.Themsoct.SoBL);
            Fill(e, E.CPhiBenhNhan.StatusEnum.Them, e.Bntra);
            c.LuuThem();
            Assert.Equal(70000m, Db.Scalar("SELECT thucthu FROM current.thuchi WHERE soct = @p0 AND xoa = 0", e.ChungTuV2.SoCT));
            // Both service lines, including the uncovered C2, now carry the voucher number and
            // dathu 1.
            Assert.Equal(2L, Db.Scalar("SELECT count(*) FROM current.chidinhcls WHERE soctvp = @p0 AND dathu = 1", e.ChungTuV2.SoCT));
            Assert.Equal(e.ChungTuV2.SoCT, Db.Scalar("SELECT soctvp FROM current.pshdxn WHERE mahh = 'T1'"));
            Assert.Equal(70000m, Db.Scalar("SELECT nock + thu FROM current.congno WHERE mabn = 'BN1' AND makb = 'KB1'"));
            Assert.Equal(1m, Db.Scalar("SELECT dathu FROM current.psdangky WHERE makb = 'KB1'"));
            // Two counters moved: the book row (thangkt '') went from 41 to 42, and MAY1's row for
            // this month now holds 1.
            Assert.Equal(42, Db.Scalar("SELECT stt FROM current.capsoct WHERE tenmay = 'MAY1' AND thangkt = ''"));
            Assert.Equal(1, Db.Scalar("SELECT stt FROM current.capsoct WHERE tenmay = 'MAY1' AND thangkt = @p0", Thang));
            c.loadChungTu();
            Assert.Equal(e.ChungTuV2.SoCT, e.ChungTuV2.dtChungTu.Rows.Cast<DataRow>().Single()["soct"]);

            c.InChungTu(e.ChungTuV2.SoCT);
            // Printing sets dain to 1 on the receipt.
            Assert.Equal(1m, Db.Scalar("SELECT dain FROM current.thuchi WHERE soct = @p0", e.ChungTuV2.SoCT));

            // Both "Chinh" fields hold the saved 70000 before Fill applies the new amount, so the
            // edit goes from 70000 to 65000 and congno.thu ends at 65000.
            e.ChungTuV2.ThucThuChinh = e.ChungTuV2.ThucThuCTChinh = 70000;
            Fill(e, E.CPhiBenhNhan.StatusEnum.Chinh, 65000);
            e.TacVu = "Sua"; e.NoiDungTacVu = "sua phieu thu";
            c.LuuChinh();
            Assert.Equal(65000m, Db.Scalar("SELECT thu FROM current.congno WHERE mabn = 'BN1'"));
            Assert.Equal(65000m, Db.Scalar("SELECT thucthu FROM current.thuchi WHERE soct = @p0", e.ChungTuV2.SoCT));

            e.V_frmStatus = E.CPhiBenhNhan.StatusEnum.None;
            e.TacVu = "Xoa";
            c.XoaChungTu();
            // The delete flags the receipt with xoa 1. It also clears soctvp on the services and
            // the drug and sets thu and dathu back to 0.
            Assert.Equal(1m, Db.Scalar("SELECT xoa FROM current.thuchi WHERE soct = @p0", e.ChungTuV2.SoCT));
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM current.chidinhcls WHERE soctvp <> ''"));
            Assert.Equal("", Db.Scalar("SELECT soctvp FROM current.pshdxn WHERE mahh = 'T1'"));
            Assert.Equal(0m, Db.Scalar("SELECT thu FROM current.congno WHERE mabn = 'BN1'"));
            Assert.Equal(0m, Db.Scalar("SELECT dathu FROM current.psdangky WHERE makb = 'KB1'"));
        }

        /// <summary>
        /// Loads the drugs and services, totals all service lines or only the unpaid ones
        /// (dtCLSChuaThu), then runs CalFees. It returns the entity so tests can read the shares.
        /// </summary>
        static E.CPhiBenhNhan Compute(CPhiBenhNhan c, bool unpaidOnly = false)
        {
            E.CPhiBenhNhan e = c.cpbenhnhan;
            c.loadThuoc();
            c.loadCanLamSang();
            e.ThuocV2.CalThuoc(e.ThuocV2.dtThuoc);
            e.CanLamSangV2.CalCLS(unpaidOnly ? e.CanLamSangV2.dtCLSChuaThu : e.CanLamSangV2.dtCLS);
            c.CalFees(-1, 0);
            return e;
        }

        [Fact]
        public void CoPayFollowsThresholdHighTechCapAndRounding()
        {
            // Below the registration's threshold (tienthu) the patient pays nothing of the insured part.
            Db.Exec("UPDATE current.psdangky SET tienthu = 100000");
            E.CPhiBenhNhan e = Compute(Open("pt"));
            // The insured total of 40000 is below the 100000 threshold, so the rate drops to 0 and
            // the insurer pays all 40000.
            Assert.Equal(0m, e.Calptthu);
            Assert.Equal(0m, e.Benhnhantra);
            Assert.Equal(40000m, e.Bhyttra);
            // Fees of the unpaid lines: an insured service already paid on an earlier receipt counts toward the threshold.
            Db.Exec("INSERT INTO current.chidinhcls (mabn, makb, maba, macls, madt, noitru, xoa, dathu, bhyt, dichvu, toacon, ngaykcb, thangkt, namkt, soluong, dongia, giabh, chenhlech, thanhtien, manv, soctvp, soctvphd, soctvpcl, loaixn) " +
                "SELECT mabn, makb, maba, macls, madt, noitru, xoa, 1, bhyt, dichvu, toacon, ngaykcb, thangkt, namkt, 2, 40000, 40000, 0, 80000, manv, 'CT0', '', '', 'pt' FROM current.chidinhcls WHERE macls = 'C1'");
            // The paid copy (2 x 40000) lifts the insured total past 100000. The rate is back to
            // 20 even though CalCLS saw only the unpaid lines.
            Assert.Equal(20m, Compute(Open("pt"), true).Calptthu);
            // Removing the copy lets the later steps start from the seeded lines again.
            Db.Exec("DELETE FROM current.chidinhcls WHERE soctvp = 'CT0'");

            // High-tech C1 (30000 insured) under a 20000 cap: insurer pays the cap, patient the rest; drug 10000 at 20%.
            Db.Exec("UPDATE current.psdangky SET tienthu = 0, tienthu_ktc = 20000; UPDATE current.chidinhcls SET ktcao = 1 WHERE macls = 'C1'");
            CPhiBenhNhan c = Open("pt");
            e = Compute(c);
            Assert.Equal(10000m, e.Bntraktcao);
            Assert.Equal(20000m, e.Bhyttraktcao);
            Assert.Equal(2000m, e.Benhnhantra);
            Assert.Equal(28000m, e.Bhyttra);
            // Bhyttra is 20000 (the cap) + 8000 (80% of 10000). Bntra is 10000 + 2000 + 50000 +
            // 10000 + 2000 = 74000.
            Assert.Equal(74000m, e.Bntra);
            // Called directly with the same amounts, card group "A" leaves 10000 to the patient
            // and "QN" leaves 0.
            Assert.Equal(10000m, c.CphiKTC(30000, 20, 20000, "A", 0)["bntraktcao"]);
            Assert.Equal(0m, c.CphiKTC(30000, 20, 20000, "QN", 0)["bntraktcao"]);
            c.TachCPhi(e.CanLamSangV2.dtCLS);
            c.TachCPhi(e.CanLamSangV2.dtCLS); // a refresh splits the same table again
            DataRow c1 = e.CanLamSangV2.dtCLS.Select("macls = 'C1'")[0];
            // C1's split columns are read after the second TachCPhi, so splitting again must give
            // the same values. They compare as long, since these columns hold Int64.
            Assert.Equal(20000L, c1["bhyttraktcao"]);
            Assert.Equal(20000L, c1["bntraktcao"]);

            // With a second card (C1 stays on the first), a recalculation counts the high-tech share once.
            c = Open("pt", maba_bh2: "NT2");
            e = Compute(c);
            // CalFees runs a second time on the same entity; Bntraktcao_BH1 must still be 10000,
            // not 20000.
            c.CalFees(-1, 0);
            Assert.Equal(10000m, e.Bntraktcao_BH1);
            Assert.Equal(e.Benhnhantra + 10000m, e.ChungTuV2.ThucThuBH);

            // Out of route (tuyen 1) with C2 insured (50000) at a 40% out-of-route rate: the insurer keeps its high-tech 20000.
            Db.Exec("UPDATE current.psdangky SET tuyen = 1; UPDATE current.chidinhcls SET bhyt = 1, giabh = 50000, pttraituyen = 40 WHERE macls = 'C2'");
            e = Compute(Open("pt"));
            Assert.Equal(58000m, e.Bhyttra);
            Assert.Equal(e.Tongcp, e.Bntra + e.Bhyttra);
            // Restores the route and C2, but C1 keeps ktcao 1 until the next update.
            Db.Exec("UPDATE current.psdangky SET tuyen = 0; UPDATE current.chidinhcls SET bhyt = 0, giabh = 0, pttraituyen = 0 WHERE macls = 'C2'");

            // 5% of 12330 + 10000: the insurer's share is rounded (21213.5 -> 21214, patient 1116);
            // with tienbntra_lamtron the patient's own shares are summed then rounded (1116.5 -> 1117).
            Db.Exec("UPDATE current.psdangky SET ptthu = 5, tienthu_ktc = 0; UPDATE current.chidinhcls SET ktcao = 0, giabh = 12330, dongia = 12330, chenhlech = 0, thanhtien = 12330 WHERE macls = 'C1'");
            // Insured total 12330 + 10000 = 22330. The insurer's 95% is 21213.5, rounded to 21214,
            // leaving 22330 - 21214 = 1116.
            Assert.Equal(1116m, Compute(Open("pt")).Benhnhantra);
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('tienbntra_lamtron','1')");
            e = Compute(Open("pt"));
            // With tienbntra_lamtron, 5% of 12330 (616.5) plus 5% of 10000 (500) gives 1116.5,
            // which rounds to 1117.
            Assert.Equal(1117m, e.Benhnhantra);
            // Recomputed over an empty list, no unpaid insured total is left over.
            e.CanLamSangV2.CalCLS(null);
            Assert.Equal(0m, e.CanLamSangV2.TotalCLSBHChuaThu_BH1);
        }

        [Fact]
        public void InpatientStentsComeOutOfTheDrugTotal()
        {
            // Inpatient stay NT1, insured at 20%: two 32,000,000 stents and one 150,000 drug.
            Db.Exec(@"TRUNCATE current.bnnoitru, current.dmloaikhoql;
                INSERT INTO current.dmloaikhoql VALUES ('Thuoc','TH');
                INSERT INTO current.bnnoitru (maba, mabn, makb, madt, mathe, macc, ptthu, tienthu, tienthu_ktc, vanchuyen, tuyen)
                  VALUES ('NT1','BN1','KB1','BH','HT1','A',20,0,0,0,0);
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt, kho, stent) VALUES ('T2','Stent','cai','TH',2);
                INSERT INTO current.pshdxn (sohd, mabn, makh, mahh, madt, noitru, xoa, loaixn, bhyt, toacon, khochan, khole, ngayhd, thangkt, namkt,
                    soluong, giaban, giabhyt, thanhtien, thanhtienbhyt, soctvp, soctvphd, kyhieu, loaitoa)
                  VALUES ('HD4','BN1','NT1','T2','BH',1,0,'xbb',1,0,'K1','K1',@p2,@p0,@p1,2,32000000,32000000,64000000,64000000,'','','',0),
                         ('HD5','BN1','NT1','T1','BH',1,0,'xbb',1,0,'K1','K1',@p2,@p0,@p1,1,150000,150000,150000,150000,'','','',0);", Thang, Nam, Today);
            // vfrm 1 with maba NT1 opens the cashier on the stay inserted above.
            CPhiBenhNhan c = Open("pt", 1, "NT1");
            E.CPhiBenhNhan e = Compute(c);
            // The stent lines (dmthuoc.stent 2) stay out of TotalThuoc, which holds only the
            // 150000 drug; dtStent2 lists the stents separately.
            Assert.Equal(150000m, e.ThuocV2.TotalThuoc);
            Assert.Equal(2, e.ThuocV2.dtStent2.Rows.Count);
            // KetToanStent2 gives one row with quantity 2 at an insured unit price of 32,000,000.
            DataRow stent = c.KetToanStent2().Rows.Cast<DataRow>().Single();
            Assert.Equal(new[] { 2m, 32000000m }, new[] { stent["soluong"], stent["giabhyt"] }.Select(Convert.ToDecimal));
            // Priced from the stay's own line (quantity 2, each 2 x 32,000,000): every share counts both units.
            E.Stent2 s = new E.Stent2();
            s.PgCalStent2ForNoitru("BN1", "NT1");
            Assert.Equal(new[] { 128000000m, 128000000m }, new[] { s.THANH_TIEN, s.TotalThuocBH });
        }

        [Fact]
        public void SettlementBooksWaiversAndBalance()
        {
            // Book AA/24 Q01 runs from 0000001 to 0000100. Store K2 has khoaduoc 2. T3 is
            // uninsured (madt TP) and issued from K2, and T2 is a stent at 900000 with 800000
            // insured.
            Db.Exec(@"TRUNCATE current.dmquyenbl, current.dmkho, current.dmloaikhoql;
                INSERT INTO current.dmquyenbl (kyhieu, quyen, loai, tuso, denso) VALUES ('AA/24','Q01',1,'0000001','0000100');
                INSERT INTO current.dmkho VALUES ('T1','K1',1), ('T2','K1',1);
                INSERT INTO current.dmloaikhoql VALUES ('Thuoc','TH');
                INSERT INTO current.dmkhocp (khocp, khoaduoc, khocpc, loai) VALUES ('K2',2,'K2',1);
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt, kho, stent) VALUES ('T2','Stent','cai','TH',2), ('T3','Vitamin','hop','TH',0);
                INSERT INTO current.pshdxn (sohd, mabn, makh, mahh, madt, noitru, xoa, loaixn, bhyt, toacon, khochan, khole, ngayhd, thangkt, namkt,
                    soluong, giaban, giabhyt, thanhtien, thanhtienbhyt, soctvp, soctvphd, kyhieu, loaitoa)
                  VALUES ('HD2','BN1','KB1','T2','BH',0,0,'xbb',1,0,'K1','K1',@p2,@p0,@p1,1,900000,800000,900000,800000,'','','',0),
                         ('HD3','BN1','KB1','T3','TP',0,0,'xbb',0,0,'K2','K2',@p2,@p0,@p1,1,30000,0,30000,0,'','','',0);", Thang, Nam, Today);
            CPhiBenhNhan c = Open("pt");
            // GetLoaiBL returns the book's loai as text.
            Assert.Equal("1", c.GetLoaiBL("Q01", "AA/24"));
            Assert.Equal("0000100", c.GetQuyenBL("AA/24", "Q01").Rows[0]["denso"]);

            // Settlement by store: services (C1 30000 insured + 10000 above, C2 50000) and drugs (T1 10000 + 2000); the stent apart.
            DataTable kt = c.KetToan();
            DataRow xn = kt.Select("kho = 'xn'").Single(), th = kt.Select("kho = 'TH'").Single();
            // For services, psthuphi is 60000 = 50000 + 10000 and psbhyt is 30000. For drugs,
            // psthuphi is T1's 2000 and psbhyt its 10000.
            Assert.Equal(new[] { 60000m, 30000m, 2000m, 10000m }, new[] { xn["psthuphi"], xn["psbhyt"], th["psthuphi"], th["psbhyt"] }.Select(Convert.ToDecimal));
            Assert.Equal(12000m, Convert.ToDecimal(th["thanhtien"])); // T1 issued for 12000, nothing returned
            // KetToanStent2 reports the stent apart from the drug store's totals, with its 800000
            // insured price.
            Assert.Equal(800000m, c.KetToanStent2().Rows.Cast<DataRow>().Single()["giabhyt"]);
            // With the stent counted in: its 100000 above the insured price goes to the patient's part.
            DataRow thuoc = c.KetToanChenhLechGiaThuoc().Select("kho = 'TH'").Single();
            // 102000 is 2000 + 100000 (900000 - 800000), and 810000 is 10000 + 800000.
            Assert.Equal(new[] { 102000m, 810000m }, new[] { thuoc["psthuphi"], thuoc["psbhyt"] }.Select(Convert.ToDecimal));

            // Pharmacy-shop drugs (store K2) load apart from the ward's.
            c.loadThuocNT();
            Assert.Equal("T3", c.cpbenhnhan.ThuocV2.dtThuoc.Rows.Cast<DataRow>().Single()["mahh"]);
            // A line from store K2 exists, so ExistThuocNT is true.
            Assert.True(c.ExistThuocNT());
            c.loadThuocREFESH();
            c.loadCanLamSangREFESH();
            Assert.Equal(2, c.cpbenhnhan.ThuocV2.dtThuocREFESH.Rows.Count);
            Assert.Equal(2, c.cpbenhnhan.CanLamSangV2.dtCLSREFESH.Rows.Count);

            // A waiver opens the debt row below zero, a write-off adds to it; the balance to collect nets them off.
            E.CPhiBenhNhan e = c.cpbenhnhan;
            e.CNMienGiam.vMGForm = E.CNMienGiam.CNMGForm.MienGiam;
            e.CNMienGiam.MienGiam = 10000; e.CNMienGiam.TaiKhoanMG = "thungan"; e.CNMienGiam.GhiChuMG = "ho ngheo"; e.CNMienGiam.GhiChuTT = e.CNMienGiam.TaiKhoanTT = "";
            e.TacVu = "MienGiam"; e.NoiDungTacVu = "mien giam";
            c.LuuMienGiamThatThu();
            // A waiver of 10000 gives a balance of -10000.
            Assert.Equal(-10000m, c.GetNoCK());
            e.CNMienGiam.vMGForm = E.CNMienGiam.CNMGForm.ThatThu;
            e.CNMienGiam.MienGiam = 0; e.CNMienGiam.ThatThu = 5000; e.CNMienGiam.TaiKhoanTT = "thungan";
            c.LuuMienGiamThatThu();
            // The write-off of 5000 lowers the balance to -15000, while congno.miengiam still
            // holds only the 10000 waiver.
            Assert.Equal(-15000m, c.GetNoCK());
            Assert.Equal(10000m, Db.Scalar("SELECT miengiam FROM current.congno WHERE mabn = 'BN1'"));
            e.ChungTuV2.ThucThu = 70000;
            // 70000 - 10000 - 5000 = 55000 is left to collect.
            Assert.Equal(55000m, c.GetNumThucThuCT());
            Db.Exec("UPDATE current.congno SET tamung = 100000");
            // The 100000 advance exceeds 55000; the result is 0, not -45000.
            Assert.Equal(0m, c.GetNumThucThuCT());
        }

        [Fact]
        public void DoubledReceiptBookIsDroppedAndTheFailedSaveLeavesNothing()
        {
            // Adds a second book, Q02, for the same machine MAY1.
            Db.Exec("INSERT INTO current.capsoct (stt, loaixn, tenmay, thangkt, namkt, maloai) VALUES (7,'Q02','MAY1','','','BB/24')");
            CPhiBenhNhan c = Open("pt");
            E.CPhiBenhNhan e = Compute(c);
            c.loadThemCT();
            // With two books open on MAY1, loadThemCT gives no receipt number and removes all of
            // the machine's counters.
            Assert.Equal("", e.Themsoct.SoBL);
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM current.capsoct WHERE tenmay = 'MAY1'"));
            Fill(e, E.CPhiBenhNhan.StatusEnum.Them, e.Bntra);
            // The save throws, and the checks below show that none of its writes remained: no
            // receipt, and no order line tied to a voucher.
            Assert.ThrowsAny<Exception>(() => c.LuuThem());
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM current.thuchi"));
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM current.chidinhcls WHERE soctvp <> ''"));
        }

        [Fact]
        public void ReceiptAfterTheVisitsDebtRowWasDeletedOpensALiveOne()
        {
            // The visit's only debt row was deleted (xoa 1); the next receipt must land on a live row.
            Db.Exec("INSERT INTO current.congno (mabn, makb, maba, psno, thu, xoa) VALUES ('BN1','KB1','',999,0,1)");
            CPhiBenhNhan c = Open("pt");
            E.CPhiBenhNhan e = Compute(c);
            c.loadThemCT();
            Fill(e, E.CPhiBenhNhan.StatusEnum.Them, e.Bntra);
            c.LuuThem();
            // The 70000 lands on a row with xoa 0, not on the deleted row that holds 999.
            Assert.Equal(70000m, Db.Scalar("SELECT nock + thu FROM current.congno WHERE mabn = 'BN1' AND makb = 'KB1' AND xoa = 0"));
        }

        /// <summary>The voucher fields the screen fills before a save.</summary>
        internal static void Fill(E.CPhiBenhNhan e, E.CPhiBenhNhan.StatusEnum status, decimal thucthu)
        {
            // The status is set first; the SoCT line below reads it.
            e.V_frmStatus = status;
            E.ChungTuV2 ct = e.ChungTuV2;
            // The screen fills every text field of the voucher; the ones this test has no value for are blank.
            foreach (var p in typeof(E.ChungTuV2).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(ct) == null))
                p.SetValue(ct, "");
            // Only an add takes the new number from Themsoct; an edit keeps the voucher's saved
            // SoCT.
            if (status == E.CPhiBenhNhan.StatusEnum.Them) ct.SoCT = e.Themsoct.SoCT;
            ct.Loai = e.Loai; ct.KHCT = e.Themsoct.KyHieu; ct.Quyen = e.Themsoct.Quyen; ct.SoBL = e.Themsoct.SoBL;
            ct.MaDT = "BH"; ct.MaDV = "K01"; ct.LyDo = "Thu vien phi"; ct.NguoiNhan = "thungan"; ct.TaiKhoan = "thungan";
            ct.TenMay = e.Tenmay; ct.ThangKT = e.Thangkt; ct.NamKT = e.Namkt; ct.NgayKB = Today;
            // TongTien, ThucThu and ThucThuCT all get the same amount, and the rate comes from the
            // last CalFees.
            ct.TongTien = ct.ThucThu = ct.ThucThuCT = thucthu; ct.PTThu = e.Calptthu;
            // These run last, on the drug and service tables loaded so far, so the save sees the
            // current lines.
            e.ThuocV2.SetArrMaThuoc(e.ThuocV2.dtThuoc);
            e.CanLamSangV2.SetArrMaCLS(e.CanLamSangV2.dtCLS);
        }
    }
}
