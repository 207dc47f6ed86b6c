using System;
using System.Data;
using System.Linq;
using HosFees.DataAccessV2;
using OTH.Entity.Common;
using OTH.XControl;
using Xunit;
using Ad = HosFees.DataAccessV2.AdaptersV2.RptFees;

namespace HosFees.Tests
{
    /// <summary>Jobs V6a and V6c: receipt listings, receipt books and drug cost, run behind the licence check.</summary>
    public class RptFeesReceiptTests
    {
        public RptFeesReceiptTests()
        {
            Db.Exec(@"TRUNCATE current.thuchi, current.dmquyenbl, current.dmbenhnhan, current.dmnhanvien, current.congno,
                      current.pshdxn, current.dmthuoc, current.dmkhocp, current.dmdoituong, current.psdangky, current.dmkho,
                      current.chungtu, current.system;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi) VALUES ('BN1','Tran','Binh','Hue'), ('BN2','Le','Chi','Da Nang');
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('TP','Thu phi',0), ('BH','Bao hiem',1);
                INSERT INTO current.dmquyenbl (kyhieu, quyen, loai, tuso, denso, sohientai) VALUES ('AA','Q1',0,'0000001','0000060','0000003');
                INSERT INTO current.thuchi (sobl, quyen, khct, mabn, makb, soct, loai, xoa, noitru, loaibldv, nhathuoc, ptthu,
                    thucthu, thucthuct, ngayct, thangkt, namkt, taikhoan, tenmay, madt, madv, tuoi, dvttuoi)
                  VALUES ('0000001','Q1','AA','BN1','KB1','CT1','pt',0,0,0,0,100,100000,100000,'2026-03-05','03','2026','thungan','MAY1','TP','K01',30,1),
                         ('0000003','Q1','AA','BN2','KB2','CT2','pt',0,0,0,0,20,50000,50000,'2026-03-06','03','2026','thungan','MAY2','BH','K01',40,1),
                         ('0000002','Q1','AA','BN2','KB3','CT3','pt',1,0,0,0,100,70000,70000,'2026-03-06','03','2026','thungan','MAY2','BH','K01',40,1);
                INSERT INTO current.pshdxn (mabn, makh, soctvp, mahh, madt, bhyt, giabhyt, thanhtien, thanhtienbhyt, giaban, soluong, loaixn, xoa, noitru, khochan, kyhieu)
                  VALUES ('BN1','KB1','CT1','T1','TP',0,0,30000,0,3000,10,'xbl',0,0,'NT1',''),
                         ('BN2','KB2','CT2','T1','BH',1,3000,12000,10000,3000,4,'xbl',0,0,'NT1','');
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt) VALUES ('T1','Paracetamol','vien');
                INSERT INTO current.dmkhocp (khocp, khocpc, khoaduoc, loai) VALUES ('NT1','NT1',2,1);");
        }

        static (Ad, RptFees) Report()
        {
            Ad ad = new Ad();
            RptFees rpt = new RptFees { htThamSo = ad.GetHtThamSo() };
            rpt.rptCondition.LoaiBC = RptCondition.v_LoaiBC.Thang;
            rpt.rptCondition.NgayBD = new DateTime(2026, 3, 1);
            rpt.rptCondition.NgayKT = new DateTime(2026, 3, 31);
            rpt.rptCondition.ThangKT = "03";
            rpt.rptCondition.NamKT = "2026";
            rpt.rptCondition.NoiTru = RptCondition.v_NoiTru.TatCa;
            rpt.BienLai.MaNV = "";
            rpt.BienLai.LoaiBL = BienLai.v_LoaiBL.TatCa;
            rpt.rptCondition.LoginBC.timeBC = new ETimeBC { loaibc = OTH.Entity.Enum.Hos.v_LoaiBC.Thang, thangbc = "03", nambc = "2026",
                tungay = new DateTime(2026, 3, 1), denngay = new DateTime(2026, 3, 31) };
            return (ad, rpt);
        }

        [Fact]
        public void Smoke()
        {
            var (ad, rpt) = Report();
            void Try(string name, Func<object> f)
            {
                try { object o = f(); Console.WriteLine("OK " + name + ": " + Describe(o)); }
                catch (Exception e) { Console.WriteLine("FAIL " + name + ": " + e.GetType().Name + " " + e.Message); }
            }
            Try("GetNVBangKeBL", () => ad.GetNVBangKeBL(rpt));
            Try("BangKeBL", () => ad.BangKeBL(rpt));
            Try("BKChuaHoanTatTU", () => ad.BKChuaHoanTatTU(rpt));
            Try("BangKeBLThuocNT", () => ad.BangKeBLThuocNT(rpt));
            Try("RptBangKeBLKhongLayThuoc2", () => ad.RptBangKeBLKhongLayThuoc2(rpt));
            Try("GetQuyenBL", () => ad.GetQuyenBL(rpt));
            rpt.BienLai.QuyenBL = "Q1"; rpt.BienLai.KHCT = "AA";
            Try("BangKeBLTheoQuyen", () => ad.BangKeBLTheoQuyen(rpt));
            Try("QuyenHD", () => ad.QuyenHD(rpt));
            Try("QuyenHDChiTiet", () => ad.QuyenHDChiTiet(rpt));
            Try("CheckBLaiSoBL", () => ad.CheckBLaiSoBL("AA", "Q1", "0000005"));
            Try("CheckBLaiSoBLDaDung", () => ad.CheckBLaiSoBLDaDung("AA", "Q1", "0000001"));
            Try("ChiPhiThuocTheoLai", () => ad.ChiPhiThuocTheoLai(rpt));
            Try("ChiPhiThuocTheoLai2", () => ad.ChiPhiThuocTheoLai(rpt, "Q1", "AA", 1, 60));
            Try("BangKeThuChi", () => ad.BangKeThuChi(rpt));
            rpt.ThuChi.LoaiThuChi = ThuChi.v_LoaiThuChi.PhieuChi;
            Try("BangKePhieuChiLaGi", () => ad.BangKePhieuChiLaGi(rpt));
            Try("BangKeTonTamUngLaGi", () => ad.BangKeTonTamUngLaGi(rpt));
            Try("TienCK", () => ad.TienCK(rpt));
            Try("BangKeTienCK", () => ad.BangKeTienCK(rpt));
            Try("BangKeHoanUngNotPhieuThu", () => ad.BangKeHoanUngNotPhieuThu(rpt));
            Try("QuyTamUng", () => ad.QuyTamUng(rpt));
            Try("QuyTamUngBN", () => ad.QuyTamUngBN(rpt));
            Try("BKTamUngMatPhieu", () => ad.BKTamUngMatPhieu(rpt));
        }

        static string Describe(object o)
        {
            if (o is DataSet ds) return string.Join("; ", ds.Tables.Cast<DataTable>().Select(t => t.TableName + "=" + t.Rows.Count));
            if (o is DataTable dt) return "rows=" + dt.Rows.Count;
            return "" + o;
        }
    }
}
