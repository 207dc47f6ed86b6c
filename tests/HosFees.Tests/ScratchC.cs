using System;
using System.Data;
using Xunit;
using Xunit.Abstractions;
using Ad = HosFees.DataAccessV2.AdaptersV2.RptFees;
using En = HosFees.DataAccessV2.RptFees;

namespace HosFees.Tests
{
    public class ScratchC
    {
        readonly ITestOutputHelper o;
        public ScratchC(ITestOutputHelper o) { this.o = o; }

        void Try(string n, Func<object> f)
        {
            try { object r = f(); string s = r is DataTable t ? t.Rows.Count + " rows" : r is DataSet d ? d.Tables.Count + " tables " + (d.Tables.Count > 0 ? d.Tables[0].Rows.Count + " rows" : "") : "" + r; o.WriteLine(n + ": OK " + s); }
            catch (Exception e) { o.WriteLine(n + ": FAIL " + e.GetType().Name + " " + e.Message.Split('\n')[0] + " || " + (e.InnerException?.Message ?? "") + " @ " + e.StackTrace.Split('\n')[0]); }
        }

        [Fact]
        public void All()
        {
            Ad ad = new Ad();
            En rpt = new En();
            rpt.htThamSo = ad.GetHtThamSo();
            rpt.rptCondition.NgayBD = new DateTime(2026, 3, 1); rpt.rptCondition.NgayKT = new DateTime(2026, 3, 31);
            rpt.rptCondition.ThangKT = "03"; rpt.rptCondition.NamKT = "2026"; rpt.rptCondition.loadhtThangKT();
            rpt.rptCondition.NoiTru = HosFees.DataAccessV2.RptCondition.v_NoiTru.TatCa;
            Try("BKMienGiamThatThu", () => ad.BKMienGiamThatThu(rpt));
            Try("GetDsDonVi", () => ad.GetDsDonVi());
            Try("GetPhongKham", () => ad.GetPhongKham());
            Try("GetPhongKhamDV", () => ad.GetPhongKham("K01"));
            Try("GetDMLoaiCLS", () => ad.GetDMLoaiCLS());
            Try("GetCPhiBN", () => ad.GetCPhiBN(rpt));
            Try("BKTongHopDV", () => ad.BKTongHopDV(rpt));
            Try("BKTongHopDVV2", () => ad.BKTongHopDVV2(rpt));
            Try("BKChiTietBN", () => ad.BKChiTietBN(rpt));
            Try("ExcelTongHopDV", () => ad.ExcelTongHopDV(rpt));
            Try("CapNhatBKTongHopDV_HDThuDichVu", () => { ad.CapNhatBKTongHopDV_HDThuDichVu(rpt); return "void"; });
            Try("BKChenhLechCLS", () => ad.BKChenhLechCLS(rpt));
            Try("BKChenhLechCLSTheoBN", () => ad.BKChenhLechCLSTheoBN(rpt));
            Try("BKBenhNhanNo", () => ad.BKBenhNhanNo(rpt));
            Try("GetNhanVienBNNo", () => ad.GetNhanVienBNNo(rpt));
            foreach (HosFees.DataAccessV2.CongNoBN.v_Form f in Enum.GetValues(typeof(HosFees.DataAccessV2.CongNoBN.v_Form)))
            {
                rpt.CongNoBN.vForm = f;
                Try("BKCongNoBN2BHYT " + f, () => ad.BKCongNoBN2BHYT(rpt));
            }
            Try("BKCongNoTUBN", () => ad.BKCongNoTUBN(rpt));
            Try("BKCongNoTUBNTH", () => ad.BKCongNoTUBNTH(rpt));
            Try("BKCongNoTUBNTHV2", () => ad.BKCongNoTUBNTHV2(rpt));
        }
    }
}
