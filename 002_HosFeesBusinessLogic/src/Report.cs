/*
 * Acts as a facade over one ReportAdapter: each report and lookup method passes its arguments in
 * order to the adapter method of the same name and returns the DataTable or DataSet it gets back.
 * Only GetQuyenBLTuSoDenSo converts its inputs, and no method filters, caches or checks anything.
 * Most methods take a DateTime range together with thangkt and namkt strings, so callers supply
 * both the day span and the accounting month and year. The held Report entity is reached only
 * through the report property, and none of the query methods read it.
 */
using System;
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;

namespace HosFees.BusinessLogic
{
    public class Report
    {
        /// <summary>
        /// There is one adapter per Report object and every method below shares it, so any state
        /// the adapter keeps carries across calls on the same instance.
        /// </summary>
        protected ReportAdapter objReportAdapter = new ReportAdapter();

        protected HosFees.DataAccess.Entities.Report objReport = new HosFees.DataAccess.Entities.Report();

        /// <summary>
        /// The getter returns the held instance itself, so changes made through it persist; the
        /// setter swaps the reference without copying.
        /// </summary>
        public HosFees.DataAccess.Entities.Report report
        {
            get
            {
                return objReport;
            }
            set
            {
                objReport = value;
            }
        }

        #region " Doanh thu trong ngay"
        /// <summary>
        /// Both the DateTime span and the month and year strings are forwarded; this layer does not
        /// check that ngaybd precedes ngaykt or that the dates fall within thangkt and namkt.
        /// </summary>
        public DataTable RptTienCK(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptTienCK(ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion

        #region " Chi so thanh thu "
        /// <summary>
        /// arrLoai is one string passed whole, and any splitting into several types is left to the
        /// adapter; noitru goes on as an int, not a bool.
        /// </summary>
        public DataSet RptThuChi(string taikhoan, int noitru, string arrLoai, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptThuChi(taikhoan, noitru, arrLoai, ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion

        #region " Chi so thanh thu tong hop "
        /// <summary>
        /// Takes the same inputs as RptThuChi, minus noitru, in the same order.
        /// </summary>
        public DataSet RptThuChiTH(string taikhoan, string arrLoai, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptThuChiTH(taikhoan, arrLoai, ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion
        #region " Chi tiet doanh thu - chi phi "
        /// <summary>
        /// Unlike RptThuChi, it takes no arrLoai; the remaining arguments keep the same order.
        /// </summary>
        public DataSet RptTongHopThuChi(string taikhoan, int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptTongHopThuChi(taikhoan, noitru, ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion

        #region " Bang ke thu chi "
        /// <summary>
        /// The parameter order differs from its neighbours: year and month come first, then the
        /// dates, noitru, account and arrLoai. Because pNamKT and pThangKT are both strings,
        /// swapping them still compiles.
        /// </summary>
        public DataSet RptBangKeThuChi(string pNamKT, string pThangKT, DateTime pNgayBD, DateTime pNgayKT, int pNoiTru, string pTaiKhoan, string pArrLoai)
        {
            return objReportAdapter.RptBangKeThuChi(pNamKT, pThangKT, pNgayBD, pNgayKT, pNoiTru, pTaiKhoan, pArrLoai);
        }
        #endregion
        #region " Quy tam ung "
        /// <summary>
        /// Uses the same leading order as RptBangKeThuChi, without arrLoai.
        /// </summary>
        public DataSet RptQuyTamUng(string pNamKT, string pThangKT, DateTime pNgayBD, DateTime pNgayKT, int pNoiTru, string pTaiKhoan)
        {
            return objReportAdapter.RptQuyTamUng(pNamKT, pThangKT, pNgayBD, pNgayKT, pNoiTru, pTaiKhoan);
        }
        #endregion

        #region " Ngoai tru tong hop "
        /// <summary>
        /// Takes madv after thangkt and namkt; RptNoiTruTongHop and RptTongHop share this exact
        /// signature, so only the method name chooses the report.
        /// </summary>
        public DataSet RptNgoaiTruTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv)
        {
            return objReportAdapter.RptNgoaiTruTongHop(ngaybd, ngaykt, thangkt, namkt, madv);
        }
        #endregion
        #region " Chi tiet can lam sang "
        /// <summary>
        /// noitru comes first and maloai last; RptChenhLechCLS adds madonvi after maloai.
        /// </summary>
        public DataSet RptChiTietCLS(int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai)
        {
            return objReportAdapter.RptChiTietCLS(noitru, ngaybd, ngaykt, thangkt, namkt, maloai);
        }
        #endregion
        #region " Noi tru tong hop "
        public DataSet RptNoiTruTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv)
        {
            return objReportAdapter.RptNoiTruTongHop(ngaybd, ngaykt, thangkt, namkt, madv);
        }
        #endregion
        #region " BCTH "
        public DataSet RptTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv)
        {
            return objReportAdapter.RptTongHop(ngaybd, ngaykt, thangkt, namkt, madv);
        }
        #endregion
        #region " Ngoai tru chi tiet "
        /// <summary>
        /// The detail versions take no madv, unlike the summary versions.
        /// </summary>
        public DataSet RptNgoaiTruChiTiet(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptNgoaiTruChiTiet(ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion
        #region " Noi tru chi tiet "
        public DataSet RptNoiTruChiTiet(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptNoiTruChiTiet(ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion
        #region " Cong no "
        /// <summary>
        /// Uses only the accounting month and year; no date range is sent.
        /// </summary>
        public DataSet RptCongNo(string thangkt, string namkt)
        {
            return objReportAdapter.RptCongNo(thangkt, namkt);
        }
        /// <summary>
        /// Without dates, this calls the adapter overload that takes only month, year and
        /// pLoaiRaVien.
        /// </summary>
        public DataSet RptCongNoRaVien(string thangkt, string namkt, int pLoaiRaVien)
        {
            return objReportAdapter.RptCongNoRaVien(thangkt, namkt, pLoaiRaVien);
        }
        /// <summary>
        /// Adds a date range after pLoaiRaVien; overload resolution picks this form whenever two
        /// DateTime values are passed.
        /// </summary>
        public DataSet RptCongNoRaVien(string thangkt, string namkt, int pLoaiRaVien, DateTime ngaybd, DateTime ngaykt)
        {
            return objReportAdapter.RptCongNoRaVien(thangkt, namkt, pLoaiRaVien, ngaybd, ngaykt);
        }
        #endregion
        #region " Tron vien "
        /// <summary>
        /// ptthanhtoan is a decimal here and in RptRaVien but a double in RptTronVienNoNoiTru, so
        /// passing a double value here needs an explicit cast.
        /// </summary>
        public DataSet RptTronVien(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, decimal ptthanhtoan)
        {
            return objReportAdapter.RptTronVien(ngaybd, ngaykt, thangkt, namkt, ptthanhtoan);
        }
        #endregion
        #region " Ra vien "
        public DataSet RptRaVien(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, decimal ptthanhtoan)
        {
            return objReportAdapter.RptRaVien(ngaybd, ngaykt, thangkt, namkt, ptthanhtoan);
        }
        #endregion

        #region " Bao cao quyen hoa don "
        /// <summary>
        /// The account comes first, then the range and month and year; RptQuyenHDChiTiet takes the
        /// identical list.
        /// </summary>
        public DataSet RptQuyenHD(string taikhoan, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptQuyenHD(taikhoan, ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion
        #region " Bao cao quyen hoa don chi tiet "
        public DataSet RptQuyenHDChiTiet(string taikhoan, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptQuyenHDChiTiet(taikhoan, ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion

        #region " Bao cao quyen bien lai huyen "
        public DataTable GetQuyenBL(string thangkt, string namkt)
        {
            return objReportAdapter.GetQuyenBL(thangkt, namkt);
        }
        /// <summary>
        /// quyen and khct are forwarded as given, and this call applies no month or year filter.
        /// </summary>
        public DataSet RptBangKeBL(string quyen, string khct)
        {
            return objReportAdapter.RptBangKeBL(quyen, khct);
        }
        /// <summary>
        /// The object arguments are cast with (string), so a non-string value throws
        /// InvalidCastException here before the adapter runs, while null passes through as null.
        /// </summary>
        public DataTable GetQuyenBLTuSoDenSo(object filter1, object filter2)
        {
            return objReportAdapter.GetQuyenBLTuSoDenSo((string)filter1, (string)filter2);
        }
        public DataSet RptBangKeBLTheoNhanVien(string quyen, string khct, string manv)
        {
            return objReportAdapter.RptBangKeBLTheoNhanVien(quyen, khct, manv);
        }
        /// <summary>
        /// bBienLaiThuTuDo is a bool here, whereas RptBangKeBLTheoThuTuDoThuNo takes an argument of
        /// the same name as an int.
        /// </summary>
        public DataSet RptBangKeBLTheoNhanVienTheoNgay(string manv, DateTime ngaybd, DateTime ngaykt, bool bBienLaiThuTuDo, int iNoiTru, string thangkt, string namkt, int iLoaiBienLai)
        {
            return objReportAdapter.RptBangKeBLTheoNhanVienTheoNgay(manv, ngaybd, ngaykt, bBienLaiThuTuDo, iNoiTru, thangkt, namkt, iLoaiBienLai);
        }
        /// <summary>
        /// Its signature matches RptBangKeBLTheoNhanVienTheoNgay argument for argument, so a call
        /// site can switch between the two without other changes.
        /// </summary>
        public DataSet RptSuDungTamUngThuChi(string manv, DateTime ngaybd, DateTime ngaykt, bool bBienLaiThuTuDo, int iNoiTru, string thangkt, string namkt, int iLoaiBienLai)
        {
            return objReportAdapter.RptSuDungTamUngThuChi(manv, ngaybd, ngaykt, bBienLaiThuTuDo, iNoiTru, thangkt, namkt, iLoaiBienLai);
        }
        
        #endregion

        #region " Bao cao bang ke hoa don "
        /// <summary>
        /// This overload sends no flag and the next one sends bDieuTri; which rows each returns is
        /// decided by the adapter.
        /// </summary>
        public DataTable GetDonVi()
        {
            return objReportAdapter.GetDonVi();
        }
        /// <summary>
        /// Asks the adapter for the unit list with the given bDieuTri flag.
        /// </summary>
        public DataTable GetDonVi(bool bDieuTri)
        {
            return objReportAdapter.GetDonVi(bDieuTri);
        }
        public DataTable GetDonViTheoPhatSinh()
        {
            return objReportAdapter.GetDonViTheoPhatSinh();
        }
        /// <summary>
        /// madv is passed unchanged, and GetPhongKhamTheoPhatSinh takes the same single argument.
        /// </summary>
        public DataTable GetPhongKham(string madv)
        {
            return objReportAdapter.GetPhongKham(madv);
        }
        public DataTable GetPhongKhamTheoPhatSinh(string madv)
        {
            return objReportAdapter.GetPhongKhamTheoPhatSinh(madv);
        }
        #endregion

        #region " Loi nhuan can lam sang "
        public DataSet RptLoiNhuanCLS(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptLoiNhuanCLS(ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion

        #region " That thu "
        /// <summary>
        /// iFormThatThu and iTheoNgay are plain ints forwarded after the month and year, and their
        /// meaning is set by the adapter.
        /// </summary>
        public DataSet RptThatThu(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int iFormThatThu, int iTheoNgay)
        {
            return objReportAdapter.RptThatThu(ngaybd, ngaykt, thangkt, namkt, iFormThatThu, iTheoNgay);
        }
        #endregion
        #region " Bao cao tron vien (HOAN TOAN)"
        /// <summary>
        /// Takes only a start date with no end date, plus a double rate, unlike RptTronVien.
        /// </summary>
        public DataSet RptTronVienNoNoiTru(DateTime ngaybd, string thangkt, string namkt, double ptthanhtoan)
        {
            return objReportAdapter.RptTronVienNoNoiTru(ngaybd, thangkt, namkt, ptthanhtoan);
        }
        #endregion

        #region " Bao cao bang ke bien lai "
        /// <summary>
        /// GetNhanVien, GetNhanVienXoa and the GhiNo and XoaNo variants below all take month then
        /// year and return the adapter's DataTable directly.
        /// </summary>
        public DataTable GetNhanVien(string thangkt, string namkt)
        {
            return objReportAdapter.GetNhanVien(thangkt, namkt);
        }
        public DataTable GetNhanVienXoa(string thangkt, string namkt)
        {
            return objReportAdapter.GetNhanVienXoa(thangkt, namkt);
        }
        #endregion

        public DataTable GetNhanVienGhiNo(string thangkt, string namkt)
        {
            return objReportAdapter.GetNhanVienGhiNo(thangkt, namkt);
        }
        public DataTable GetNhanVienXoaNo(string thangkt, string namkt)
        {
            return objReportAdapter.GetNhanVienXoaNo(thangkt, namkt);
        }
        /// <summary>
        /// Mirrors the signature of RptTongHopThuChi exactly but calls the adapter's Test method
        /// instead.
        /// </summary>
        public DataSet TestRptTongHopThuChi(string taikhoan, int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.TestRptTongHopThuChi(taikhoan, noitru, ngaybd, ngaykt, thangkt, namkt);
        }

        /// <summary>
        /// Mirrors the signature of RptThuChi but calls TestRptThuChi on the adapter.
        /// </summary>
        public DataSet TestRptThuChi(string taikhoan, int noitru, string arrLoai, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.TestRptThuChi(taikhoan, noitru, arrLoai, ngaybd, ngaykt, thangkt, namkt);
        }

        #region " Bao cao cong kham tong hop theo don vi "
        /// <summary>
        /// Returns a DataTable, unlike most report methods here, which return a DataSet;
        /// pDaThuTienCK is an int forwarded after namkt.
        /// </summary>
        public DataTable RptChiTietCongKham(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int pDaThuTienCK)
        {
            return objReportAdapter.RptChiTietCongKham(ngaybd, ngaykt, thangkt, namkt, pDaThuTienCK);
        }
        #endregion
        #region " Bao cao chi tiet chi the "
        public DataSet RptBangKeChiTra(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptBangKeChiTra(ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion

        #region " RPT Cong kham thu phi "
        /// <summary>
        /// madv and maphong are both forwarded as strings, and the result is a DataTable.
        /// </summary>
        public DataTable RptCongKhamThuPhi(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, string maphong)
        {
            return objReportAdapter.RptCongKhamThuPhi(ngaybd, ngaykt, thangkt, namkt, madv, maphong);
        }
        #endregion
        #region " RPT Chi phi can lam sang "
        /// <summary>
        /// mabn and makb are the last two arguments; RptChiPhiCLS_Thuoc takes the same nine
        /// arguments in the same order.
        /// </summary>
        public DataSet RptChiPhiCLS(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string mabn, string makb)
        {
            return objReportAdapter.RptChiPhiCLS(ngaybd, ngaykt, thangkt, namkt, madv, iNoiTru, iLoaiBienLai, mabn, makb);
        }
        #region " RPT Chi phi can lam sang thuốc"
        public DataSet RptChiPhiCLS_Thuoc(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai,string mabn, string makb)
        {
            return objReportAdapter.RptChiPhiCLS_Thuoc(ngaybd, ngaykt, thangkt, namkt, madv, iNoiTru, iLoaiBienLai,mabn, makb);
        }
        #endregion
        /// <summary>
        /// Here and in RptChiPhiCLSThuTuDoThuNo, the eighth argument is maphong in place of mabn
        /// and makb, and both methods share one signature.
        /// </summary>
        public DataSet RptChiPhiCLSTheoPhong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string maphong)
        {
            return objReportAdapter.RptChiPhiCLSTheoPhong(ngaybd, ngaykt, thangkt, namkt, madv, iNoiTru, iLoaiBienLai, maphong);
        }
        public DataSet RptChiPhiCLSThuTuDoThuNo(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, int iNoiTru, int iLoaiBienLai, string maphong)
        {
            return objReportAdapter.RptChiPhiCLSThuTuDoThuNo(ngaybd, ngaykt, thangkt, namkt, madv, iNoiTru, iLoaiBienLai, maphong);
        }
        /// <summary>
        /// There is no iLoaiBienLai here; iNoiTru is followed by sobl, quyenbl and khct, all
        /// strings, so their order must match the adapter's.
        /// </summary>
        public DataSet RptChiPhiCLSTheoSoBL(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv,int iNoiTru, string sobl, string quyenbl, string khct)
        {
            return objReportAdapter.RptChiPhiCLSTheoSoBL(ngaybd, ngaykt, thangkt, namkt, madv, iNoiTru, sobl, quyenbl, khct);
        }
        /// <summary>
        /// Uses the same order as RptChiTietCLS, with madonvi appended after maloai.
        /// </summary>
        public DataSet RptChenhLechCLS(int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, string madonvi)
        {
            return objReportAdapter.RptChenhLechCLS(noitru, ngaybd, ngaykt, thangkt, namkt, maloai, madonvi);
        }
        /// <summary>
        /// RptChiTietThuDichVuTheoBN and RptChiTietCLSTheoBN share one signature ending in macls;
        /// only the adapter method called differs.
        /// </summary>
        public DataSet RptChiTietThuDichVuTheoBN(int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string macls)
        {
            return objReportAdapter.RptChiTietThuDichVuTheoBN(noitru, ngaybd, ngaykt, thangkt, namkt, macls);
        }
        public DataSet RptChiTietCLSTheoBN(int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string macls)
        {
            return objReportAdapter.RptChiTietCLSTheoBN(noitru, ngaybd, ngaykt, thangkt, namkt, macls);
        }
        /// <summary>
        /// Its fifth argument is named loai, not maloai, and madv comes last, after the two ints.
        /// </summary>
        public DataSet RptChiPhiCLSChiTiet(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string loai, int iNoiTru, int iLoaiBienLai, string madv)
        {
            return objReportAdapter.RptChiPhiCLSChiTiet(ngaybd, ngaykt, thangkt, namkt, loai, iNoiTru, iLoaiBienLai, madv);
        }
        /// <summary>
        /// macls precedes madv at the end, and all string codes pass through unvalidated.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBN(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, int iNoiTru, int iLoaiBienLai, string macls, string madv)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBN(ngaybd, ngaykt, thangkt, namkt, maloai, iNoiTru, iLoaiBienLai, macls, madv);
        }
        /// <summary>
        /// Ends with maid, mabn and sobl in place of the macls and madv pair used by the
        /// neighbouring methods.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNCPhi(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, int iNoiTru, int iLoaiBienLai, string maid, string mabn, string sobl)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNCPhi(ngaybd, ngaykt, thangkt, namkt, maloai, iNoiTru, iLoaiBienLai, maid, mabn, sobl);
        }
        /// <summary>
        /// Adds madt between macls and madv, compared with RptChiPhiCLSChiTietTheoBN.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNTheoDoiTuong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, int iNoiTru, int iLoaiBienLai, string macls, string madt, string madv)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNTheoDoiTuong(ngaybd, ngaykt, thangkt, namkt, maloai, iNoiTru, iLoaiBienLai, macls, madt, madv);
        }
        /// <summary>
        /// Takes no codes or receipt type, only the range, month and year, and iNoiTru; the
        /// TestTongHop variant below adds iLoaiBienLai.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int iNoiTru)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNFormChiTietTheoBN(ngaybd, ngaykt, thangkt, namkt, iNoiTru);
        }
        public DataSet RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, int iNoiTru, int iLoaiBienLai)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNFormChiTietTheoBNTestTongHop(ngaybd, ngaykt, thangkt, namkt, iNoiTru, iLoaiBienLai);
        }
        /// <summary>
        /// The order differs from its siblings: maloai and macls come before iNoiTru and
        /// iLoaiBienLai, followed by maphong and madv.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNTheoPhong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, string macls, int iNoiTru, int iLoaiBienLai, string maphong, string madv)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNTheoPhong(ngaybd, ngaykt, thangkt, namkt, maloai, macls, iNoiTru, iLoaiBienLai, maphong, madv);
        }
        /// <summary>
        /// Takes twelve arguments, with bChiTietCLS as a bool between madv and madt; all are
        /// forwarded by position, so reordering any pair of strings still compiles.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNThuTuDoThuNoTheoDoiTuong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string loai, int iNoiTru, int iLoaiBienLai, string macls, string maphong, string madv, bool bChiTietCLS, string madt)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNThuTuDoThuNoTheoDoiTuong(ngaybd, ngaykt, thangkt, namkt, loai, iNoiTru, iLoaiBienLai, macls, maphong, madv, bChiTietCLS, madt);
        }
        /// <summary>
        /// Uses the same codes as RptChiPhiCLSChiTietTheoBNTheoPhong, but iNoiTru and iLoaiBienLai
        /// come right after maloai and madt is appended last.
        /// </summary>
        public DataSet RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string maloai, int iNoiTru, int iLoaiBienLai, string macls, string maphong, string madv, string madt)
        {
            return objReportAdapter.RptChiPhiCLSChiTietTheoBNTheoPhongTheoDoiTuong(ngaybd, ngaykt, thangkt, namkt, maloai, iNoiTru, iLoaiBienLai, macls, maphong, madv, madt);
        }
        #endregion
        #region " Bao cao bang ke bien lai thu tu do - thu no "
        /// <summary>
        /// Apart from bBienLaiThuTuDo being an int, the argument order matches
        /// RptBangKeBLTheoNhanVienTheoNgay.
        /// </summary>
        public DataSet RptBangKeBLTheoThuTuDoThuNo(string manv, DateTime ngaybd, DateTime ngaykt, int bBienLaiThuTuDo, int iNoiTru, string thangkt, string namkt, int iLoaiBienLai)
        {
            return objReportAdapter.RptBangKeBLTheoThuTuDoThuNo(manv, ngaybd, ngaykt, bBienLaiThuTuDo, iNoiTru, thangkt, namkt, iLoaiBienLai);
        }
        #endregion
        #region " Bao cao bien lai khong lay thuoc "
        /// <summary>
        /// Accepts no employee, account or unit code, only the range and the month and year.
        /// </summary>
        public DataSet RptBangKeBLKhongLayThuoc(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptBangKeBLKhongLayThuoc(ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion
        #region " Bao cao nhat ky xoa chung tu "
        /// <summary>
        /// Takes the same argument list and order as RptThuChiTH: account, arrLoai, range, month,
        /// year.
        /// </summary>
        public DataSet RptNhatKyXoaChungTu(string taikhoan, string arrLoai, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            return objReportAdapter.RptNhatKyXoaChungTu(taikhoan, arrLoai, ngaybd, ngaykt, thangkt, namkt);
        }
        #endregion
    }
}
