/*
 * Checks the debt and advance reports of the data-access RptFees adapter against the rows
 * RptFeesSeed loads before each test. The helper CongNo sets the form on the entity and runs
 * BKCongNoBN2BHYT, so one adapter and entity pair can be run under each branch in turn. Form
 * values set on the entity stay in place for later calls in the same test. Some tests change the
 * seeded rows with Db.Exec before building the adapter, and a month argument to
 * RptFeesSeed.Adapter moves the period to May or February.
 */
using System.Data;
using System.Linq;
using HosFees.DataAccessV2;
using Xunit;
using RptFeesAd = HosFees.DataAccessV2.AdaptersV2.RptFees;

namespace HosFees.Tests
{
    /// <summary>Debt reports, on the rows of RptFeesSeed.</summary>
    public class RptFeesDebtTests
    {
        /// <summary>
        /// Reload for every test, since tests insert, update and delete the seeded rows.
        /// </summary>
        public RptFeesDebtTests() { RptFeesSeed.Load(); }

        /// <summary>
        /// Writes the form onto the shared entity, so it stays set for any later call on rpt in the
        /// same test.
        /// </summary>
        static DataTable CongNo(RptFeesAd ad, HosFees.DataAccessV2.RptFees rpt, CongNoBN.v_Form form)
        {
            rpt.CongNoBN.vForm = form;
            return ad.BKCongNoBN2BHYT(rpt).Tables["rptcongno"];
        }

        [Fact]
        public void DebtReportsListDebtsAdvancesAndTheirVouchers()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);

            // The staff list for debts has an empty account first, then thungan.
            Assert.Equal(new[] { "", "thungan" }, ad.GetNhanVienBNNo(rpt).Rows.Cast<DataRow>().Select(r => (string)r["taikhoan"]));
            DataRow ghiNo = ad.BKBenhNhanNo(rpt).Rows.Cast<DataRow>().Single();
            // Under the default form there is one debt row: BN1 with 100000 paid.
            Assert.Equal(("BN1", 100000m), ((string)ghiNo["mabn"], (decimal)ghiNo["bntra"]));
            // Switching to XoaGhiNo lists the cleared debt, BN2, instead.
            rpt.BenhNhanNo.vForm = BenhNhanNo.v_Form.XoaGhiNo;
            DataRow xoa = ad.BKBenhNhanNo(rpt).Rows.Cast<DataRow>().Single();
            Assert.Equal(("BN2", "Le Thu"), ((string)xoa["mabn"], (string)xoa["hoten"]));

            // BKCongNoTUBN reads the CongNoBN form; NoiTru gives the single stay BA1.
            rpt.CongNoBN.vForm = CongNoBN.v_Form.NoiTru;
            DataSet tu = ad.BKCongNoTUBN(rpt);
            DataRow tuRow = tu.Tables["rptcongno"].Rows.Cast<DataRow>().Single();
            // Advance 500000 + receipts 350000 - refund 100000 against charges 400000.
            Assert.Equal(("BA1", 350000m), ((string)tuRow["soid"], (decimal)tuRow["condu"]));
            // Three voucher rows hang under the stay through the ChiTiet relation.
            Assert.Equal(3, tuRow.GetChildRows("ChiTiet").Length);

            DataRow th = ad.BKCongNoTUBNTH(rpt).Tables["rptcongno"].Rows.Cast<DataRow>().Single();
            // The summary keeps the balance of 350000 and reports hoanung 150000.
            Assert.Equal(("BA1", 350000m, 150000m), ((string)th["soid"], (decimal)th["condu"], (decimal)th["hoanung"]));

            DataSet v2 = ad.BKCongNoTUBNTHV2(rpt);
            DataRow v2Row = RptFeesSeed.Row(v2.Tables["rptcongno"], "BN2");
            // In-month advance 500000; refund 100000 plus the settled receipt 350000 + its uncollected 50000.
            Assert.Equal((500000m, 500000m, 0m), ((decimal)v2Row["tamungtrongthang"], (decimal)v2Row["hoanung"], (decimal)v2Row["condu"]));
            // sobl holds receipt numbers joined by commas; trimming the commas leaves the single
            // number 0000002.
            Assert.Equal("0000002", v2Row["sobl"].ToString().Trim(','));
            // The report first fills the stay's department and dates into the debt row.
            Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM current.congno WHERE mabn = 'BN1' AND ngayvv = '2026-03-10 09:00'"));

            // For the same stay, BKCongNoBN2BHYT reports condu 400000.
            DataTable cn = CongNo(ad, rpt, CongNoBN.v_Form.NoiTru);
            Assert.Equal(400000m, RptFeesSeed.Row(cn, "BN2")["condu"]);

            // Two equal advance transfers of 100000 from BN2's visit K2 to the stay BA1 (stamped by the report) both count.
            Db.Exec("INSERT INTO current.congno (mabn, makb, xoa, nock, thangkt, namkt) VALUES ('BN2','K2',1,100000,'03','2026'), ('BN2','K2',1,100000,'03','2026')");
            DataTable moved = ad.BKCongNoTUBNTHV2(rpt).Tables["rptcongno"];
            // BA1's in-month advance drops from 500000 to 300000 and K2 shows 200000, so neither
            // of the two identical rows is merged away.
            Assert.Equal(new[] { 300000m, 200000m }, new[] { "BA1", "K2" }.Select(id => (decimal)moved.Select("soid = '" + id + "'").Single()["tamungtrongthang"]));
        }

        [Fact]
        public void PatientDebtFormPicksItsBranch()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);

            // Outpatient: lines 100000 + 30000 against receipt 80000 and waiver 20000.
            DataRow ngoai = CongNo(ad, rpt, CongNoBN.v_Form.NgoaiTru).Rows.Cast<DataRow>().Single();
            // bntra 130000 less the receipt 80000 and waiver 20000 leaves conno 30000.
            Assert.Equal(("BN1", "K1", 130000m, 30000m), ((string)ngoai["mabn"], (string)ngoai["soid"], (decimal)ngoai["bntra"], (decimal)ngoai["conno"]));
            // The outpatient-record branch returns only BN3's record N1, with 60000 owed.
            DataRow ba = CongNo(ad, rpt, CongNoBN.v_Form.BANgoaiTru).Rows.Cast<DataRow>().Single();
            Assert.Equal(("BN3", "N1", 60000m), ((string)ba["mabn"], (string)ba["soid"], (decimal)ba["conno"]));
            // The inpatient branch returns BN2's stay BA1, with charges of 400000 and nothing
            // owed.
            DataRow noi = CongNo(ad, rpt, CongNoBN.v_Form.NoiTru).Rows.Cast<DataRow>().Single();
            Assert.Equal(("BN2", "BA1", 400000m, 0m), ((string)noi["mabn"], (string)noi["soid"], (decimal)noi["bntra"], (decimal)noi["conno"]));

            // TatCa; the table's DataSet is kept so the detail table beside it can be read too.
            DataSet all = CongNo(ad, rpt, CongNoBN.v_Form.TatCa).DataSet;
            Assert.Equal(new[] { "BN1", "BN2", "BN3" }, all.Tables["rptcongno"].Rows.Cast<DataRow>().Select(r => (string)r["mabn"]).OrderBy(s => s));
            Assert.Equal(400000m, RptFeesSeed.Row(all.Tables["rptcongno"], "BN2")["condu"]);
            // Each visit's charges count once, as in its own form.
            DataTable t = all.Tables["rptcongno"];
            // The combined form gives the same charges and debts as the NgoaiTru and BANgoaiTru
            // branches above.
            Assert.Equal((130000m, 30000m, 60000m), ((decimal)RptFeesSeed.Row(t, "BN1")["bntra"], (decimal)RptFeesSeed.Row(t, "BN1")["conno"], (decimal)RptFeesSeed.Row(t, "BN3")["conno"]));
            // The detail table holds six rows for the three patients.
            Assert.Equal(6, all.Tables["rptcongnochitiet"].Rows.Count);
        }

        [Fact]
        public void StentLinesOfAStayAddTheirShareOnceAndAloneGiveNoRow()
        {
            // Two insured stent-2 lines on BN2's stay BA1, 1,000,000 each (route 0: the patient pays the half above the insured base).
            Db.Exec(@"TRUNCATE current.dmthuoc, current.dmkhocp, current.dmloaikhoql;
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('BH','Bao hiem',1);
                INSERT INTO current.dmloaikhoql VALUES ('Thuoc','TH');
                INSERT INTO current.dmkhocp (khocp, khocpc, khoaduoc, loai) VALUES ('KHO1','KHO1',1,1);
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt, kho, stent, t_trantt) VALUES ('S1','Stent','cai','TH',2,1000000);
                INSERT INTO current.pshdxn (sohd, mabn, makh, mahh, madt, noitru, xoa, loaixn, bhyt, toacon, khochan, ngayhd, thangkt, namkt,
                    soluong, giaban, giabhyt, thanhtien, thanhtienbhyt, kyhieu, loaitoa)
                  VALUES ('HS1','BN2','BA1','S1','BH',1,0,'xbb',1,0,'KHO1','2026-03-06','03','2026',1,1000000,1000000,1000000,1000000,'',0),
                         ('HS2','BN2','BA1','S1','BH',1,0,'xbb',1,0,'KHO1','2026-03-07','03','2026',1,1000000,1000000,1000000,1000000,'',0);");
            // The adapter is built after the inserts so the report runs over them.
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);
            // Service 400000 plus the stay's stent share 2 x 1,000,000, counted once for the stay.
            Assert.Equal(2400000m, CongNo(ad, rpt, CongNoBN.v_Form.NoiTru).Rows.Cast<DataRow>().Single()["bntra"]);

            // With only the stent lines left in the period, the report runs and has no row.
            Db.Exec("DELETE FROM current.chidinhcls WHERE maba = 'BA1'");
            Assert.Empty(CongNo(ad, rpt, CongNoBN.v_Form.NoiTru).Rows);
        }

        [Fact]
        public void SmallBalanceCountsAsSettledAndAnEmptyPeriodGivesNoRows()
        {
            // Raises BN1's receipt from 80000 to 109800.
            Db.Exec("UPDATE current.congno SET thu = 109800 WHERE mabn = 'BN1'");
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);
            DataRow r = CongNo(ad, rpt, CongNoBN.v_Form.NgoaiTru).Rows.Cast<DataRow>().Single();
            // conno is expected at 0, and bntra at 129800 rather than 130000.
            Assert.Equal((0m, 129800m), ((decimal)r["conno"], (decimal)r["bntra"]));

            // No seeded activity falls in May, so both the debt form and the debt list come back
            // empty.
            ad = RptFeesSeed.Adapter(out rpt, 5);
            Assert.Empty(CongNo(ad, rpt, CongNoBN.v_Form.NgoaiTru).Rows);
            Assert.Empty(ad.BKBenhNhanNo(rpt).Rows);
            // February, before any advance or receipt.
            ad = RptFeesSeed.Adapter(out rpt, 2);
            Assert.Empty(ad.BKCongNoTUBNTHV2(rpt).Tables["rptcongno"].Rows);
        }

        [Fact]
        public void DebtListForAnotherAccountIsEmpty()
        {
            RptFeesAd ad = RptFeesSeed.Adapter(out HosFees.DataAccessV2.RptFees rpt);
            // The debt list filters on the cashier account: an unknown account gives no rows,
            // while thungan gives its single row.
            rpt.BenhNhanNo.TaiKhoan = "khac";
            Assert.Empty(ad.BKBenhNhanNo(rpt).Rows);
            rpt.BenhNhanNo.TaiKhoan = "thungan";
            Assert.Single(ad.BKBenhNhanNo(rpt).Rows);
        }
    }
}
