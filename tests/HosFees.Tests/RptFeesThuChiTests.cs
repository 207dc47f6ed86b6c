/*
 * Runs the income, expense and advance report methods of the object returned by Report() and
 * checks row order, column values and totals, then how the reporting period is chosen. Each test
 * mutates the same rpt step by step, setting ThuChi.LoaiThuChi, rptCondition or BienLai.MaNV, so
 * every query sees all criteria set earlier in that test. Rows written with Exec mid-test stay for
 * the assertions after them, so steps cannot be reordered freely.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.DataAccessV2;
using OTH.Entity.Common;
using Xunit;
using static HosFees.Tests.Db;
using static HosFees.Tests.RptFeesReceiptTests;

namespace HosFees.Tests
{
    /// <summary>
    /// Income/expense and advance reports, run behind the licence check through the data-access
    /// RptFees exactly as HosFees.BusinessLogicV2.RptFees calls it (rows: RptFeesReceiptTests.Rows).
    /// </summary>
    public class RptFeesThuChiTests
    {
        /// <summary>
        /// xUnit builds a new instance for every Fact, so Rows() runs again before each test
        /// instead of once for the class.
        /// </summary>
        public RptFeesThuChiTests()
        {
            Rows();
        }

        /// <summary>
        /// Enumerable.Single throws when no row or several rows have the given mabn, so a patient
        /// listed twice fails the test instead of passing on the first match.
        /// </summary>
        static DataRow Single(DataTable t, string mabn) => t.Rows.Cast<DataRow>().Single(r => r["mabn"].ToString() == mabn);

        [Fact]
        public void IncomeExpenseAndAdvances()
        {
            var (ad, rpt) = Report();

            DataTable thuChi = ad.BangKeThuChi(rpt).Tables["thuchi"];
            Assert.Equal(new[] { "0000001", "0000003", "" }, Col(thuChi, "sobl"));
            // The 35000 on the receipt-less third row matches the CK1 thanhtien checked further
            // down: 30000 thuphi plus 5000 bhyt.
            Assert.Equal(new[] { "100000", "50000", "35000" }, Col(thuChi, "thucthu"));
            Assert.Equal("Tiền công khám", thuChi.Rows[2]["lydo"]);

            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.PhieuChi;
            DataTable chi = ad.BangKePhieuChiLaGi(rpt).Tables["thuchi"];
            Assert.Equal(new[] { "TT3", "PC4" }, Col(chi, "soct"));
            Assert.Equal(new[] { "500000", "200000" }, Col(chi, "chi"));

            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.TamUng;
            DataRow ton = ad.BangKeTonTamUngLaGi(rpt).Tables["thuchi"].Rows.Cast<DataRow>().Single();
            // The amounts carry the m suffix because object arrays are compared with Equals, and a
            // boxed int never equals a boxed decimal of the same value.
            Assert.Equal(new object[] { "BN5", 300000m }, new[] { ton["mabn"], ton["thucthu"] });

            DataRow ck = ad.TienCK(rpt).Rows[0];
            Assert.Equal(new object[] { 30000m, 5000m, 0m, 0m }, new[] { ck["thuphi"], ck["bhyt"], ck["treem"], ck["ksk"] });
            DataRow bkCk = ad.BangKeTienCK(rpt).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "CK1", 2m, 35000m }, new[] { bkCk["mack"], bkCk["soluot"], bkCk["thanhtien"] });
            // The insured difference counts once per unit.
            Exec("UPDATE current.chidinhcls SET soluong = 2 WHERE mabn = 'BN2'");
            // The update stays for the rest of the test: with two units bhyt doubles from 5000 to
            // 10000, and thanhtien becomes 30000 + 10000 = 40000.
            Assert.Equal(10000m, ad.TienCK(rpt).Rows[0]["bhyt"]);
            Assert.Equal(40000m, ad.BangKeTienCK(rpt).Rows[0]["thanhtien"]);

            DataRow hoanUng = ad.BangKeHoanUngNotPhieuThu(rpt).Rows.Cast<DataRow>().Single();
            // BN4's refund equals its whole 200000 advance, matching the 0 shown for BN4 in
            // QuyTamUngBN below.
            Assert.Equal(new object[] { "BN4", 200000m, 200000m }, new[] { hoanUng["mabn"], hoanUng["hoanung"], hoanUng["tamung"] });

            DataTable quy = ad.QuyTamUng(rpt).Tables["quytamung"];
            // The sums add each column over all seven rows, and the (decimal) cast throws on a
            // DBNull cell, so every row must hold a value in these four columns.
            Assert.Equal(7, quy.Rows.Count);
            Assert.Equal(new[] { 1000000m, 400000m, 200000m, 150000m },
                new[] { "tongtamung", "tongcantrutamung", "tonghoanung", "tongbienlai" }.Select(c => quy.Rows.Cast<DataRow>().Sum(r => (decimal)r[c])).ToArray());

            DataTable quyBN = ad.QuyTamUngBN(rpt).Tables["quytamung"];
            Assert.Equal(new[] { 100000m, 0m, 300000m }, new[] { "BN3", "BN4", "BN5" }.Select(bn => (decimal)Single(quyBN, bn)["tongtien"]).ToArray());

            DataRow mat = ad.BKTamUngMatPhieu(rpt).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "TU5", new DateTime(2026, 3, 15) }, new[] { mat["soct"], mat["ngayxoa"] });

            // A walk-in customer's service receipt (mabn = makb, noitru 2) is an outpatient receipt as well.
            Exec(@"INSERT INTO current.chungtu (makh, xoa, loaixn, tenkhbl) VALUES ('KL1',0,'xbl','Khach le');
                   INSERT INTO current.thuchi (sobl, quyen, khct, mabn, makb, soct, loai, xoa, noitru, loaibldv, ptthu, thucthu, thucthuct,
                       ngayct, thangkt, namkt, taikhoan, tenmay, madt, madv)
                     VALUES ('0000006','Q1','AA','KL1','KL1','CT9','pt',0,2,0,100,60000,60000,'2026-03-07','03','2026','thungan','MAY1','TP','K01')");
            // rpt still holds TamUng from earlier, so LoaiThuChi goes back to PhieuThu before the
            // KL1 receipt can appear.
            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.PhieuThu;
            // Convert.ToDecimal reads the cell whatever numeric type the column has; 60000 is the
            // inserted row's thucthu.
            Assert.Equal(60000m, Convert.ToDecimal(Single(ad.BangKeThuChi(rpt).Tables["thuchi"], "KL1")["thucthu"]));
        }

        [Fact]
        public void PeriodComesFromTheLoginBlockWhenAttachedElseFromTheMonthFields()
        {
            // With dathutienck set to '0' before Report(), the March listing loses the
            // receipt-less third row that IncomeExpenseAndAdvances sees.
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('dathutienck','0')");
            var (ad, rpt) = Report();
            Assert.Equal(new[] { "0000001", "0000003" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));

            // Month fields still say March; the attached login block (April) wins.
            rpt.rptCondition.SetLoginBC(new TimeControl { Time = Month("04") });
            Assert.True(rpt.rptCondition.UseTimeBCByLogin);
            Assert.Equal(new[] { "0000005" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));
            Assert.Equal("Tháng 04/2026", rpt.rptCondition.strThoiGianBC);

            rpt.rptCondition.LoginBC.timeBC = new ETimeBC { loaibc = OTH.Entity.Enum.Hos.v_LoaiBC.ChonKhoangThoiGian,
                tungay = new DateTime(2026, 3, 6), denngay = new DateTime(2026, 4, 30) };
            // A 6 March to 30 April range on the attached block keeps 0000003 and April's 0000005
            // but leaves 0000001 out, so the block still sets the period.
            Assert.Equal(new[] { "0000003", "0000005" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));
        }

        [Fact]
        public void QuarterInTheMonthFieldsTakesEachMonthOfItsList()
        {
            var (ad, rpt) = Report();
            // Qui1 with a January start: loadhtThangKT fills htThangKT with the quarter's three
            // months, and each query then covers all of them.
            rpt.rptCondition.LoaiBC = RptCondition.v_LoaiBC.Qui1;
            rpt.rptCondition.NgayBD = new DateTime(2026, 1, 1);
            rpt.rptCondition.loadhtThangKT();
            Assert.Equal(3, rpt.rptCondition.htThangKT.Count);

            Assert.Equal(new[] { "0000001", "0000003", "" }, Col(ad.BangKeThuChi(rpt).Tables["thuchi"], "sobl"));
            Assert.Equal(30000m, ad.TienCK(rpt).Rows[0]["thuphi"]);
            Assert.Equal("BN4", ad.BangKeHoanUngNotPhieuThu(rpt).Rows.Cast<DataRow>().Single()["mabn"]);
            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.PhieuChi;
            Assert.Equal(new[] { "TT3", "PC4" }, Col(ad.BangKePhieuChiLaGi(rpt).Tables["thuchi"], "soct"));

            // loadhtThangKT runs again after the dates change; the second quarter yields no
            // payment slips and no CK fee, though April holds receipt 0000005.
            rpt.rptCondition.NgayBD = new DateTime(2026, 4, 1);
            rpt.rptCondition.NgayKT = new DateTime(2026, 6, 30);
            rpt.rptCondition.loadhtThangKT();
            Assert.Empty(ad.BangKePhieuChiLaGi(rpt).Tables["thuchi"].Rows);
            Assert.Equal(0m, ad.TienCK(rpt).Rows[0]["thuphi"]);
        }

        [Fact]
        public void PaymentSlipsOfOneVisitKeepTheAdvanceTotalOnTheFirstRowOnly()
        {
            // A second slip for BN4's visit NB4 under account thungan, and one for BN3 under
            // account khac.
            Db.Exec(@"INSERT INTO current.thuchi (mabn, makb, soct, loai, xoa, noitru, thucthu, ngayct, thangkt, namkt, taikhoan, madt)
                        VALUES ('BN4','NB4','PC4B','pc',0,1,50000,'2026-03-11','03','2026','thungan','TP'),
                               ('BN3','NB3','PC3X','pc',0,1,9000,'2026-03-12','03','2026','khac','TP')");
            var (ad, rpt) = Report();
            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.PhieuChi;
            // MaNV limits the listing to slips of account thungan, which is what leaves PC3X out.
            rpt.BienLai.MaNV = "thungan";
            DataTable chi = ad.BangKePhieuChiLaGi(rpt).Tables["thuchi"];
            // Which slip of the visit comes first is not fixed (ORDER BY mabn, makb): one holds the total.
            DataRow[] bn4 = chi.Select("mabn = 'BN4'");
            // Sorting descending makes the check independent of row order: one BN4 slip carries
            // 200000, the other 0.
            Assert.Equal(new[] { 200000m, 0m }, bn4.Select(r => (decimal)r["tongtamung"]).OrderByDescending(v => v).ToArray());
            Assert.DoesNotContain("PC3X", Col(chi, "soct"));
        }

        [Fact]
        public void AdvanceListingsTakeNoClinicFeeRowAndInpatientsOnlyTheirSlips()
        {
            var (ad, rpt) = Report();
            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.TamUng;
            DataTable tamUng = ad.BangKeThuChi(rpt).Tables["thuchi"];
            Assert.Equal(new[] { "500000", "200000", "300000" }, Col(tamUng, "tamung"));

            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.TongHop;
            // TongHop with NoiTru limits the listing to inpatient slips; soct is sorted because
            // row order is not under test.
            rpt.rptCondition.NoiTru = RptCondition.v_NoiTru.NoiTru;
            DataTable noiTru = ad.BangKeThuChi(rpt).Tables["thuchi"];
            // The settlement TT3 paid nothing in cash (thucthuct 0), so it is not listed.
            Assert.Equal(new[] { "PC4", "TU3", "TU4", "TU5" }, Col(noiTru, "soct").OrderBy(s => s).ToArray());
            Assert.DoesNotContain("Tiền công khám", Col(noiTru, "lydo"));
        }
    }
}
