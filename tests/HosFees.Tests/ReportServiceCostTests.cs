/*
 * Checks Report's clinical-service cost reports, filter lists and deleted-voucher journal against
 * fixed sample rows. Each report returns a DataSet; the tests flatten one named table into sorted
 * "a|b,c|d" strings, so row order never matters. Every fact starts from the rows Rows() writes and
 * runs reports over the BD..KT range together with month and year strings. Several facts then
 * insert extra vouchers or remove a setting and run a report again, to show how the new case is
 * totalled or listed.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;
using static HosFees.Tests.ReportDebtReceiptTests;

namespace HosFees.Tests
{
    /// <summary>Clinical-service cost reports, report filters and the deleted-voucher journal of Report,
    /// over the March rows of ReportDebtReceiptTests.Rows().</summary>
    public class ReportServiceCostTests
    {
        /// <summary>
        /// A single Report instance serves every call in a fact, and xUnit creates a new one for
        /// each fact.
        /// </summary>
        readonly Report report = new Report();

        public ReportServiceCostTests()
        {
            // Runs before every fact, so rows inserted by one fact do not reach another.
            Rows();
        }

        /// <summary>
        /// Joins the named columns of one row with '|'; DBNull.ToString() is empty, which is why
        /// some expected values have nothing between bars or end in '|'.
        /// </summary>
        static string Line(DataRow r, params string[] cols) => string.Join("|", cols.Select(c => r[c].ToString()));
        /// <summary>
        /// Rows are sorted ordinally before they are joined with ',', so the expected strings
        /// follow byte order: '01' before 'KB', 'PT' before 'T', 'T' before 'XN'.
        /// </summary>
        static string Lines(DataTable t, params string[] cols) => string.Join(",", t.Rows.Cast<DataRow>().Select(r => Line(r, cols)).OrderBy(x => x, StringComparer.Ordinal));

        [Fact]
        public void SummaryFormsTotalServicesAndDrugsByGroup()
        {
            // On the settings db/hosfees.sql ships. Fee-paying lines count thanhtien less waiver, insured ones 20% of giabh
            // plus chenhlech: C1 for BN2 = 6000 + 10000.
            DataSet cls = report.RptChiPhiCLS(BD, KT, "03", "2026", "", 0, 0, "", "");
            // One row per service group, with fee-paying (thuphi) and insured (bhyt) totals; group
            // 01 holds the drugs, and its 4000 insured comes from BN2's drug line.
            Assert.Equal("01|60000|4000,KB|20000|0,PT|45000|0,XN|40000|16000", Lines(cls.Tables["rpttonghop"], "maloai", "thuphi", "bhyt"));
            // The per-department table holds four rows for this data.
            Assert.Equal(4, cls.Tables["rpttonghoptheokhoa"].Rows.Count);
            Assert.Equal("01|60000|4000", Lines(report.RptChiPhiCLS_Thuoc(BD, KT, "03", "2026", "", 0, 0, "", "").Tables["rpttonghop"], "maloai", "thuphi", "bhyt"));
            // Narrowing to patient BN1 and visit KB1 removes BN2's insured amounts, leaving bhyt 0
            // in every group.
            Assert.Equal("01|60000|0,KB|20000|0,PT|45000|0,XN|40000|0", Lines(report.RptChiPhiCLS(BD, KT, "03", "2026", "", 0, 0, "BN1", "KB1").Tables["rpttonghop"], "maloai", "thuphi", "bhyt"));
            // The drugs of one patient of the two: BN2's insured line alone.
            Assert.Equal("01|0|4000", Lines(report.RptChiPhiCLS_Thuoc(BD, KT, "03", "2026", "", 0, 0, "BN2", "KB2").Tables["rpttonghop"], "maloai", "thuphi", "bhyt"));
            // Room P03 holds only BN2's insured lines, so every fee-paying total there is 0.
            Assert.Equal("01|0|4000,XN|0|16000", Lines(report.RptChiPhiCLSTheoPhong(BD, KT, "03", "2026", "", 0, 0, "P03").Tables["rpttonghop"], "maloai", "thuphi", "bhyt"));
            // Filtering by receipt 0000001 gives the fee-paying groups of the first visit; the
            // book codes are passed as quyen Q1, then kyhieu AA.
            Assert.Equal("01|60000,KB|20000,PT|45000,XN|40000", Lines(report.RptChiPhiCLSTheoSoBL(BD, KT, "03", "2026", "", 0, "0000001", "Q1", "AA").Tables["rpttonghop"], "maloai", "thuphi"));
            // The XN detail lists C1 alone, with tong = 40000 + 16000 = 56000.
            Assert.Equal("C1|40000|16000|56000", Lines(report.RptChiPhiCLSChiTiet(BD, KT, "03", "2026", "XN", 0, 0, "").Tables["rpttonghop"], "macls", "thuphi", "bhyt", "tong"));
            // Inpatient settlement TT3 only shows under noitru 1.
            Assert.Equal("XN|300000", Lines(report.RptChiPhiCLSChiTiet(BD, KT, "03", "2026", "XN", 1, 0, "").Tables["rpttonghop"], "maloai", "thuphi"));

            // The profit form keys its rows by unit price; bhyt is null on the 300000 row and
            // prints empty between the bars.
            DataTable loi = report.RptLoiNhuanCLS(BD, KT, "03", "2026").Tables["rpttonghop"];
            Assert.Equal("300000|300000.00||10000.00,40000|40000.00|8000.00|12000.00", Lines(loi, "dongia", "thuphi", "bhyt", "vontong"));

            // A type code contained in one met before it ('T' after 'PT') keeps its own row in the per-room and per-receipt forms.
            Db.Exec(@"INSERT INTO current.dmloaicls (maloai, tenloai, kho) VALUES ('T','Thu thuat','PT');
                INSERT INTO current.dmcls (macls, tencls, maloai, kho, macha, bhyt) VALUES ('C4','Tiem','T','PT','',0);
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, thanhtienmg, bhyt, dichvu, dathu, xoa, noitru, toacon, soctvp, loaixn, madv, maphong, manv, ngaykcb, thangkt, namkt)
                  VALUES ('BN2','KB2','C4','TP',10000,0,1,0,10000,0,0,0,1,0,0,0,'CT2','pt','K01','P03','NV1','2026-03-06','03','2026'),
                         ('BN2','KB2','C3','TP',50000,0,1,0,50000,0,0,0,1,0,0,0,'CT2','pt','K01','P03','NV1','2026-03-06','03','2026');");
            // C4's 10000 stays under T and is not folded into PT, and PT shows only C3's 50000;
            // the groups that have insured lines alone show 0.
            Assert.Equal("01|0,PT|50000,T|10000,XN|0", Lines(report.RptChiPhiCLSTheoPhong(BD, KT, "03", "2026", "", 0, 0, "P03").Tables["rpttonghop"], "maloai", "thuphi"));
            // The new lines sit on receipt 0000002, so the per-receipt form lists the same groups
            // as the per-room one.
            Assert.Equal("01|0,PT|50000,T|10000,XN|0", Lines(report.RptChiPhiCLSTheoSoBL(BD, KT, "03", "2026", "", 0, "0000002", "Q1", "AA").Tables["rpttonghop"], "maloai", "thuphi"));

            // With the bctonghop setting absent the "0" form is used: the same lines as on the shipped setting.
            string shipped = Lines(report.RptChiPhiCLS(BD, KT, "03", "2026", "", 0, 0, "", "").Tables["rpttonghop"], "maloai", "thuphi", "bhyt");
            // Removing the setting row sends the report down its default path; the string captured
            // just before, on the same extra rows, must match.
            Db.Exec("DELETE FROM current.system WHERE tents = 'bctonghop'");
            Assert.Equal(shipped, Lines(report.RptChiPhiCLS(BD, KT, "03", "2026", "", 0, 0, "", "").Tables["rpttonghop"], "maloai", "thuphi", "bhyt"));
        }

        [Fact]
        public void PerPatientFormsListTheLinesOfEachReceipt()
        {
            // For C1, BN1 pays 40000 as a fee-paying patient and BN2 16000 as an insured one.
            Assert.Equal("BN1|40000,BN2|16000", Lines(report.RptChiPhiCLSChiTietTheoBN(BD, KT, "03", "2026", "XN", 0, 0, "C1", "").Tables["rpttonghop"], "mabn", "tongtien"));
            // Visit KB1, patient BN1 and receipt 0000001 together narrow group PT to C3.
            Assert.Equal("BN1|C3|45000", Lines(report.RptChiPhiCLSChiTietTheoBNCPhi(BD, KT, "03", "2026", "PT", 0, 0, "KB1", "BN1", "0000001").Tables["rpttonghop"], "mabn", "macls", "tongtien"));
            // madt is the patient group number (dmdoituong.bhyt); empty means every group.
            Assert.Equal("BN2|X|16000", Lines(report.RptChiPhiCLSChiTietTheoBNTheoDoiTuong(BD, KT, "03", "2026", "XN", 0, 0, "C1", "1", "").Tables["rpttonghop"], "mabn", "bhyt", "tongtien"));
            // An empty madt keeps both patients.
            Assert.Equal(2, report.RptChiPhiCLSChiTietTheoBNTheoDoiTuong(BD, KT, "03", "2026", "XN", 0, 0, "C1", "", "").Tables["rpttonghop"].Rows.Count);
            // Room P01 holds only BN1's C1 line, and gtinh comes back as text.
            Assert.Equal("BN1|Nam|40000", Lines(report.RptChiPhiCLSChiTietTheoBNTheoPhong(BD, KT, "03", "2026", "XN", "C1", 0, 0, "P01", "").Tables["rpttonghop"], "mabn", "gtinh", "tongtien"));
            Assert.Equal("BN2|Nữ|16000", Lines(report.RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong(BD, KT, "03", "2026", "XN", 0, 0, "C1", "P03", "", "1").Tables["rpttonghop"], "mabn", "gtinh", "tongtien"));

            // One row per visit split into buckets: CT1 = thuoc 60000 + xn 40000 + khac (C3) 45000 + gb (visit) 20000.
            DataSet form = report.RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN(BD, KT, "03", "2026", 0);
            // BN2's visit has no khac or gb amount, so those columns print empty, and its tongtien
            // is 4000 + 16000.
            Assert.Equal("BN1|60000|40000|45000|20000|165000,BN2|4000|16000|||20000", Lines(form.Tables["rptchitiet"], "mabn", "thuoc", "xn", "khac", "gb", "tongtien"));
            Assert.Equal(2, form.Tables["rptchitietchitietold"].Rows.Count);
            // The TestTongHop form must give the same patient totals as the detailed form.
            Assert.Equal(Lines(form.Tables["rptchitiet"], "mabn", "tongtien"),
                Lines(report.RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop(BD, KT, "03", "2026", 0, 0).Tables["rptchitiet"], "mabn", "tongtien"));

            // Walk-in and debt-settling receipts, whole receipt amounts.
            Assert.Equal("0000001|165000,0000005|50000", Lines(report.RptChiPhiCLSChiTietTheoBNThuTuDoThuNoTheoDoiTuong(BD, KT, "03", "2026", "", 0, 0, "", "", "", false, "0").Tables["rpttonghop"], "sobl", "tongtien"));
            // The range ends on its last day: TD6 of 09/03 is not in a range up to 08/03.
            Assert.Equal("0000001|165000", Lines(report.RptChiPhiCLSChiTietTheoBNThuTuDoThuNoTheoDoiTuong(BD, new DateTime(2026, 3, 8), "03", "2026", "", 0, 0, "", "", "", false, "0").Tables["rpttonghop"], "sobl", "tongtien"));
            // The same call with "1" as the last argument instead of "0" returns no rows.
            Assert.Empty(report.RptChiPhiCLSChiTietTheoBNThuTuDoThuNoTheoDoiTuong(BD, KT, "03", "2026", "", 0, 0, "", "", "", false, "1").Tables["rpttonghop"].Rows);
            // The summary counts 2 fee-paying receipts, 165000 + 50000 = 215000.
            Assert.Equal("2|215000", Lines(report.RptChiPhiCLSThuTuDoThuNo(BD, KT, "03", "2026", "", 0, 0, "").Tables["rpttonghopthutudothuno"], "slthuphi", "thuphi"));

            // A visit paid on two receipts with short numbers: the visit row lists both, and both receipt rows stay.
            Db.Exec(@"UPDATE current.thuchi SET sobl = '12' WHERE soct = 'CT1';
                INSERT INTO current.thuchi (soct, sobl, quyen, khct, mabn, makb, loai, xoa, noitru, ptthu, thucthu, thucthuct, tongtien, ngayct, thangkt, namkt, taikhoan, madt, madv, loaibldv)
                  VALUES ('CT7','13','Q1','AA','BN1','KB1','pt',0,0,100,40000,40000,40000,'2026-03-05 09:00','03','2026','tn1','TP','K01',0);
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, thanhtienmg, bhyt, dichvu, dathu, xoa, noitru, toacon, soctvp, loaixn, madv, maphong, manv, ngaykcb, thangkt, namkt)
                  VALUES ('BN1','KB1','C1','TP',40000,0,1,0,40000,0,0,0,1,0,0,0,'CT7','pt','K01','P01','NV1','2026-03-05','03','2026');");
            // The report is run again after CT1's receipt is renumbered '12' and a second receipt
            // '13' is added to the same visit KB1.
            form = report.RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN(BD, KT, "03", "2026", 0);
            // The visit row joins both receipt numbers with a comma.
            Assert.Equal("12,13", Row(form.Tables["rptchitiet"], "mabn", "BN1")["sobl"]);
            // The detail table keeps one row for each receipt.
            Assert.Equal("BN1|12,BN1|13", Lines(form.Tables["rptchitietchitiet"], "mabn", "sobl"));
            DataSet tongHop = report.RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop(BD, KT, "03", "2026", 0, 0);
            // The TestTongHop form must list the two receipts in the same way.
            Assert.Equal("12,13", Row(tongHop.Tables["rptchitiet"], "mabn", "BN1")["sobl"]);
            Assert.Equal("BN1|12,BN1|13", Lines(tongHop.Tables["rptchitietchitiet"], "mabn", "sobl"));
        }

        [Fact]
        public void DifferenceReportsShowInsuredSurchargesPerPatient()
        {
            // Only C1's insured line carries a surcharge, 10000, so bhyt and tong are both 10000.
            Assert.Equal("C1|10000|10000", Lines(report.RptChenhLechCLS(0, BD, KT, "03", "2026", "", "").Tables["rpttonghop"], "macls", "bhyt", "tong"));
            // The surcharge row is BN2's visit KB2, with gtinh given as text.
            Assert.Equal("KB2|Nữ|10000", Lines(report.RptChiTietThuDichVuTheoBN(0, BD, KT, "03", "2026", "C1").Tables["rptthuchenhlechtheobn"], "makb", "gtinh", "tongtien"));
            // Fee-paying: full price; insured: 20% of giabh 30000 plus chenhlech 10000.
            Assert.Equal("KB1|Nam|40000,KB2|Nữ|16000.00", Lines(report.RptChiTietCLSTheoBN(0, BD, KT, "03", "2026", "C1").Tables["rptthuchenhlechtheobn"], "makb", "gtinh", "tongtien"));

            // The same service charged alike on a second receipt of the visit is a second row, not merged into the first.
            Db.Exec(@"INSERT INTO current.thuchi (soct, sobl, quyen, khct, mabn, makb, loai, xoa, noitru, ptthu, thucthu, thucthuct, tongtien, ngayct, thangkt, namkt, taikhoan, madt, madv)
                  VALUES ('CT8','0000008','Q1','AA','BN2','KB2','pt',0,0,20,16000,16000,16000,'2026-03-07 09:00','03','2026','tn2','BH','K01');
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, dongia, giabh, soluong, chenhlech, thanhtien, thanhtienmg, bhyt, dichvu, dathu, xoa, noitru, toacon, soctvp, loaixn, madv, maphong, ngaykcb, thangkt, namkt)
                  VALUES ('BN2','KB2','C1','BH',40000,30000,1,10000,40000,0,1,1,1,0,0,0,'CT8','pt','K01','P03','2026-03-07','03','2026');");
            // CT8 charges the same C1 surcharge on a second receipt of KB2, which adds a second
            // 10000 row.
            Assert.Equal("KB2|10000,KB2|10000", Lines(report.RptChiTietThuDichVuTheoBN(0, BD, KT, "03", "2026", "C1").Tables["rptthuchenhlechtheobn"], "makb", "tongtien"));
            // The insured amounts print with two decimals and the fee-paying one without, so the
            // expected strings must match that exactly.
            Assert.Equal("KB1|40000,KB2|16000.00,KB2|16000.00", Lines(report.RptChiTietCLSTheoBN(0, BD, KT, "03", "2026", "C1").Tables["rptthuchenhlechtheobn"], "makb", "tongtien"));
        }

        [Fact]
        public void FiltersListUnitsRoomsAndStaff()
        {
            // The no-argument form lists only K01, GetDonVi(false) adds K02, and the list built
            // from recorded activity has both.
            Assert.Equal("K01", Lines(report.GetDonVi(), "madv"));
            Assert.Equal("K01,K02", Lines(report.GetDonVi(false), "madv"));
            Assert.Equal("K01,K02", Lines(report.GetDonViTheoPhatSinh(), "madv"));
            // Rooms are listed per department: K01 has P01 and P03, and K02 has P04 in its
            // activity list.
            Assert.Equal("P01,P03", Lines(report.GetPhongKham("K01"), "maphong"));
            Assert.Equal("P04", Lines(report.GetPhongKhamTheoPhatSinh("K02"), "maphong"));
            // Lists the accounts that wrote vouchers in the given month and year, each with a full
            // name.
            Assert.Equal("tn1|Le Thu,tn2|Pham Ngan", Lines(report.GetNhanVien("03", "2026"), "taikhoan", "hoten"));
            // The deletion list holds tn2 alone and the debt list tn1 alone, each for the same
            // month.
            Assert.Equal("tn2|Pham Ngan", Lines(report.GetNhanVienXoa("03", "2026"), "taikhoan", "hoten"));
            Assert.Equal("tn1|Le Thu", Lines(report.GetNhanVienGhiNo("03", "2026"), "taikhoan", "hoten"));
            // The account is lower-cased for the list but matched to the staff name as stored, so 'TN2' has no name.
            Assert.Equal("tn2|", Lines(report.GetNhanVienXoaNo("03", "2026"), "taikhoan", "hoten"));
            // A month with no vouchers gives an empty staff list.
            Assert.Empty(report.GetNhanVien("04", "2026").Rows);
        }

        [Fact]
        public void JournalListsVouchersDeletedThroughChungTu()
        {
            ChungTu ct = new ChungTu();
            ct.chungtu = new HosFees.DataAccess.Entities.ChungTu { SoCT = "CT2", MaKB = "KB2", MaBN = "BN2", Loai = "pt", NgayXoa = new DateTime(2026, 3, 12, 15, 0, 0), TaiKhoan = "tn1" };
            // Deletes CT2 through ChungTu, recording tn1 as the deleter and NgayXoa as the time,
            // so the journal has a deletion made inside the range.
            ct.DeleteChungTu();

            DataTable all = report.RptNhatKyXoaChungTu("", "pt", BD, KT, "03", "2026").Tables["thuchi"];
            // An empty account lists every deleter; taikhoanxoa shows the deleter's name, and CT9
            // is expected alongside CT2.
            Assert.Equal("CT2|Le Thu|57000,CT9|Pham Ngan|999", Lines(all, "soct", "taikhoanxoa", "thucthu"));
            // The type argument takes one bare code or a list of quoted codes; with account tn1
            // only CT2 is left.
            Assert.Equal("CT2", Lines(report.RptNhatKyXoaChungTu("tn1", "'pt','pttd'", BD, KT, "03", "2026").Tables["thuchi"], "soct"));
            // Other voucher types, or deletions outside the range, are not listed.
            Assert.Empty(report.RptNhatKyXoaChungTu("", "ttu", BD, KT, "03", "2026").Tables["thuchi"].Rows);
            // A range that starts the day after CT2 was deleted leaves it out.
            Assert.Empty(report.RptNhatKyXoaChungTu("", "pt", new DateTime(2026, 3, 13), KT, "03", "2026").Tables["thuchi"].Rows);
        }
    }
}
