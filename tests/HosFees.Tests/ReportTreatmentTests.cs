/*
 * Checks Report's outpatient, inpatient and combined summaries and its detail tables against the
 * March 2026 rows that ReportThuChiTests.Rows() loads. It also covers the service and clinic-fee
 * breakdowns and the loss report. xUnit builds a new instance for each test and the constructor
 * reloads the rows, so the UPDATE and INSERT statements a test runs to move a case do not reach
 * other tests. Summary totals are compared through Money, which adds the five payer columns of a
 * summary table.
 */
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;
using static HosFees.Tests.ReportThuChiTests;

namespace HosFees.Tests
{
    /// <summary>Outpatient and inpatient summaries and details of Report, over the rows of ReportThuChiTests.Rows().</summary>
    public class ReportTreatmentTests
    {
        readonly Report report = new Report();

        public ReportTreatmentTests()
        {
            // Reload before each test, because tests edit the shared rows in place.
            Rows();
        }

        /// <summary>
        /// Adds the five payer columns across all rows; for the outpatient summary this comes to
        /// 177000 over its KB, th and XN rows.
        /// </summary>
        static decimal Money(DataTable t) => new[] { "thuphi", "bhyt", "treem", "ksk", "khac" }.Sum(c => Sum(t, c));

        [Fact]
        public void SummariesAndDetailsAddUpTheReceipts()
        {
            // The last argument is the unit filter: empty keeps every unit, while the second test
            // narrows to 'K01' or 'K02'.
            DataTable ngoai = report.RptNgoaiTruTongHop(BD, KT, "03", "2026", "").Tables["rpttonghop"];
            Assert.Equal("KB,th,XN", Col(ngoai, "maloai"));
            Assert.Equal(177000m, Money(ngoai));
            // Insured drug at 20% of 170000.
            Assert.Equal(34000m, ngoai.Select("maloai = 'th'")[0]["bhyt"]);
            // Inpatient 700000 plus outpatient 177000 gives the combined 877000 checked on the
            // next line.
            Assert.Equal(700000m, Money(report.RptNoiTruTongHop(BD, KT, "03", "2026", "").Tables["rpttonghop"]));
            Assert.Equal(877000m, Money(report.RptTongHop(BD, KT, "03", "2026", "").Tables["rpttonghop"]));

            DataTable ct = report.RptNgoaiTruChiTiet(BD, KT, "03", "2026").Tables["rptchitiet"];
            DataRow ct1 = ct.Select("soct = 'CT1'").Single();
            // On receipt CT1 the test, transfer-fee and drug columns add up to the row's own total
            // of 120000.
            Assert.Equal(120000m, (decimal)ct1["xn"] + (decimal)ct1["tienck"] + (decimal)ct1["thuoc"]);
            Assert.Equal(120000m, ct1["tongtien"]);
            // The single inpatient detail row: services 300000 plus drugs 400000 give the total
            // 700000, next to collected 200000, advance 500000 and refund 100000.
            DataRow nt = report.RptNoiTruChiTiet(BD, KT, "03", "2026").Tables["rptchitiet"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "TT3", 300000m, 400000m, 700000m, 200000m, 500000m, 100000m },
                new[] { nt["soct"], nt["tt"], nt["thuoc"], nt["tongtien"], nt["thucthu"], nt["tamung"], nt["hoanung"] });

            // The services of the two outpatient receipts: 177000 less 94000 of drugs.
            Assert.Equal(83000m, Sum(report.RptChiTietCLS(0, BD, KT, "03", "2026", "").Tables["rpttonghop"], "tong"));
            // Switch 0 counts only paid clinic visits, here two CK visits for 25000 in all.
            DataRow kham = report.RptChiTietCongKham(BD, KT, "03", "2026", 0).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "CK", 2m, 25000m }, new[] { kham["mack"], kham["soluot"], kham["thanhtien"] });
            // Fee-paying and insured visits are counted separately, one each for 20000 and 5000;
            // the counts come back as long.
            DataRow thu = report.RptCongKhamThuPhi(BD, KT, "03", "2026", "", "").Rows[0];
            Assert.Equal(new object[] { 1L, 20000m, 1L, 5000m }, new[] { thu["slthuphi"], thu["thuphi"], thu["slbhyt"], thu["bhyt"] });

            // Form 4 with date basis 0 (registration date, as the third test shows) totals 60000
            // and lists KB1 and N1 in its receipt table.
            DataSet that = report.RptThatThu(BD, KT, "03", "2026", 4, 0);
            Assert.Equal(60000m, Sum(that.Tables["thatthu"], "thatthu"));
            Assert.Equal("KB1,N1", Col(that.Tables["colapphieuthu"], "maba"));

            // The service-type visit's difference counts once per unit: 20000 + 2 x 5000; the
            // insured visit's share is 20% of 2 x 10000 plus 2 x 5000.
            Db.Exec("UPDATE current.chidinhcls SET soluong = 2, thanhtien = 30000 WHERE mabn = 'BN2' AND macls = 'CK'");
            Assert.Equal(30000m, report.RptChiTietCongKham(BD, KT, "03", "2026", 0).Rows[0]["thanhtien"]);
            Assert.Equal(14000m, report.RptNgoaiTruTongHop(BD, KT, "03", "2026", "K01").Tables[0].Select("maloai = 'KB'")[0]["bhyt"]);
            // After the quantity change the combined total rises by 7000, from 877000 to 884000.
            Assert.Equal(884000m, Money(report.RptTongHop(BD, KT, "03", "2026", "").Tables[0]));
            // The clinic-fee report and RptTienCK both show the insured difference doubled, from
            // 5000 to 10000.
            Assert.Equal(10000m, report.RptCongKhamThuPhi(BD, KT, "03", "2026", "", "").Rows[0]["bhyt"]);
            Assert.Equal(10000m, report.RptTienCK(BD, KT, "03", "2026").Rows[0]["bhyt"]);
        }

        [Fact]
        public void UnitRoomTypeAndPaidSwitchNarrowTheReports()
        {
            // A free imaging line counts but has no money: its category is left out.
            Db.Exec(@"INSERT INTO current.dmloaicls (maloai, tenloai, kho) VALUES ('HA','Hinh anh','HA');
                INSERT INTO current.dmcls (macls, tencls, maloai, kho, macha, bhyt) VALUES ('C3','X quang','HA','HA','',0);
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, bhyt, dichvu, dathu, xoa, noitru, soctvp, loaixn, madv, ngaykcb, thangkt, namkt)
                  VALUES ('BN1','KB1','C3','TP',10000,0,1,0,0,0,0,1,0,0,'CT1','pt','K01','2026-03-05','03','2026');");
            // The category list is the same as before the C3 line was added.
            Assert.Equal("KB,th,XN", Col(report.RptNgoaiTruTongHop(BD, KT, "03", "2026", "").Tables[0], "maloai"));
            // Unit K02 has no outpatient rows and K01 has no inpatient ones, so the K01 combined
            // total equals the full outpatient 177000.
            Assert.Empty(report.RptNgoaiTruTongHop(BD, KT, "03", "2026", "K02").Tables[0].Rows);
            Assert.Equal(700000m, Money(report.RptNoiTruTongHop(BD, KT, "03", "2026", "K02").Tables[0]));
            Assert.Empty(report.RptNoiTruTongHop(BD, KT, "03", "2026", "K01").Tables[0].Rows);
            Assert.Equal(177000m, Money(report.RptTongHop(BD, KT, "03", "2026", "K01").Tables[0]));

            // The first argument picks the service group: 1 leaves only C2, 2 with category XN
            // sums to 56000, and 0 with category TT has no rows.
            Assert.Equal("C2", Col(report.RptChiTietCLS(1, BD, KT, "03", "2026", "").Tables[0], "macls"));
            Assert.Equal(56000m, Sum(report.RptChiTietCLS(2, BD, KT, "03", "2026", "XN").Tables[0], "tong"));
            Assert.Empty(report.RptChiTietCLS(0, BD, KT, "03", "2026", "TT").Tables[0].Rows);

            // Room P01 holds the fee-paying visit only.
            DataRow p01 = report.RptCongKhamThuPhi(BD, KT, "03", "2026", "K01", "P01").Rows[0];
            // The insured count is 0 in room P01, so the insured visit is recorded in another
            // room.
            Assert.Equal(new object[] { 20000m, 0L }, new[] { p01["thuphi"], p01["slbhyt"] });
            // Any switch but 0 also counts the unpaid visit.
            DataRow kham = report.RptChiTietCongKham(BD, KT, "03", "2026", 1).Rows[0];
            // Against switch 0 (2 visits for 25000), the unpaid visit adds one visit and 20000.
            Assert.Equal(new object[] { 3m, 45000m }, new[] { kham["soluot"], kham["thanhtien"] });
        }

        [Fact]
        public void LossAndDiscountFormsTakeTheirPatientsAndDates()
        {
            // The form argument decides which losses count: 50000 for form 0, 30000 for 1, only
            // KB1 for 2, 5000 for 3, and 35000 for form 5 on payment date.
            Assert.Equal(50000m, Sum(report.RptThatThu(BD, KT, "03", "2026", 0, 0).Tables[0], "thatthu"));
            Assert.Equal(30000m, Sum(report.RptThatThu(BD, KT, "03", "2026", 1, 0).Tables[0], "thatthu"));
            Assert.Equal("KB1", Col(report.RptThatThu(BD, KT, "03", "2026", 2, 0).Tables[0], "maba"));
            Assert.Equal(5000m, Sum(report.RptThatThu(BD, KT, "03", "2026", 3, 0).Tables[0], "thatthu"));
            DataSet giam = report.RptThatThu(BD, KT, "03", "2026", 5, 1);
            Assert.Equal(35000m, Sum(giam.Tables["thatthu"], "thatthu"));
            Assert.Equal("KB1,N1", Col(giam.Tables["colapphieuthu"], "maba"));

            // By payment date (1) a loss paid in April leaves March; by registration date (0) it stays.
            Db.Exec("UPDATE current.congno SET ngaytt = '2026-04-02', thangtt = '04' WHERE mabn = 'BN1'");
            // Same form 2 as the KB1 check above; only the date basis differs between this call
            // and the next.
            Assert.Empty(report.RptThatThu(BD, KT, "03", "2026", 2, 1).Tables[0].Rows);
            Assert.Equal("KB1", Col(report.RptThatThu(BD, KT, "03", "2026", 2, 0).Tables[0], "maba"));
        }
    }
}
