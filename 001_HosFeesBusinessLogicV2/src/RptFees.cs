/*
 * Forwards report queries and fee updates to one data-access adapter, sharing a single parameter
 * object, rpt, across the calls. Construction first reads system parameters into rpt.htThamSo
 * through the adapter, then stores the xPhankhu combobox on rpt. Callers set further values on
 * rpt, directly or through SetPhanKhu and SetXCheckComboboxDoituong, before asking for a report,
 * because most methods hand that same object to the adapter. Hospital header strings come from
 * LicSupport and are cached on the first non-empty read. Three smaller wrappers are built with
 * each instance and exposed as properties, so a form can reach them through one object.
 */
using System;
using System.Data;
using HosFees.DataAccessV2;
using HosFees.DataAccessV2.AdaptersV2;
using License;
using OTH.XControl;

namespace HosFees.BusinessLogicV2
{
    public class RptFees
    {
        /// <summary>
        /// Adapter and parameter object; the report methods below pass objRptFees as the first
        /// argument.
        /// </summary>
        protected HosFees.DataAccessV2.AdaptersV2.RptFees objRptFeesAd = new HosFees.DataAccessV2.AdaptersV2.RptFees();
        protected HosFees.DataAccessV2.RptFees objRptFees = new HosFees.DataAccessV2.RptFees();

        /// <summary>
        /// Caches for the header properties below; "" marks a value not yet read from LicSupport.
        /// </summary>
        string _TenSYT = "";
        string _TenBV = "";
        string _DiaChiBV = "";
        string _MSThue = "";
        string _SoFax = "";
        string _Email = "";
        string _DienThoai = "";

        /// <summary>
        /// Built with each RptFees, and each one creates its own adapter and state object in its
        /// field initializers.
        /// </summary>
        protected IN_BNNoBL objIN_BenhNhanNoAD = new IN_BNNoBL();
        protected IN_CDTuDoBL objIN_CDTuDoAD = new IN_CDTuDoBL();
        protected IN_BienLaiTuINBL objIN_BienLaiTuInAD = new IN_BienLaiTuINBL();

        #region Constructor
        /// <summary>
        /// Loads htThamSo first so that later calls see system parameters. This form sets xPhankhu
        /// to null until SetPhanKhu is called.
        /// </summary>
        public RptFees()
        {
            objRptFees.htThamSo = objRptFeesAd.GetHtThamSo(); 
            // LicSupport is used through static members, so this flag is set for the whole
            // process, not just this instance.
            LicSupport.bNOTCHECK_LICENSED = false;
            string s = LicSupport.TenBV;
            rpt.xPhankhu = null; 
        }

        /// <summary>
        /// Same setup as the parameterless constructor, but it stores the given combobox at once,
        /// so SetPhanKhu is only needed to change it.
        /// </summary>
        public RptFees(XCheckCombobox xPhankhu)
        {
            objRptFees.htThamSo = objRptFeesAd.GetHtThamSo(); 
            LicSupport.bNOTCHECK_LICENSED = false;
            string s = LicSupport.TenBV;
            rpt.xPhankhu = xPhankhu;
        }
        #endregion

        #region Property

        /// <summary>
        /// Not cached: each read goes through the adapter, so two reads can return different times.
        /// </summary>
        public DateTime DateSYS
        {
            get { return objRptFeesAd.DateSYS(); }
        }

        /// <summary>
        /// Copies LicSupport.TenSYT on the first read. An empty source value is read again on every
        /// access. A null source value is stored, and because null does not equal "", it is then
        /// returned on every later read without reading again. The six properties below follow the
        /// same pattern with their own LicSupport member.
        /// </summary>
        public string TenSYT
        {
            get { if (_TenSYT == "") _TenSYT = LicSupport.TenSYT; return _TenSYT; }
        }

        public string TenBV
        {
            get { if (_TenBV == "") _TenBV = LicSupport.TenBV; return _TenBV; }
        }

        public string DiaChiBV
        {
            get { if (_DiaChiBV == "") _DiaChiBV = LicSupport.DiaChi; return _DiaChiBV; }
        }

        public string MSThue
        {
            get { if (_MSThue == "") _MSThue = LicSupport.MSThue; return _MSThue; }
        }

        public string SoFax
        {
            get { if (_SoFax == "") _SoFax = LicSupport.SoFax; return _SoFax; }
        }

        public string Email
        {
            get { if (_Email == "") _Email = LicSupport.Email; return _Email; }
        }

        public string DienThoai
        {
            get { if (_DienThoai == "") _DienThoai = LicSupport.DienThoai; return _DienThoai; }
        }

        /// <summary>
        /// The shared parameter object. Replacing it drops the htThamSo, xPhankhu and xDoituong set
        /// on the old one unless the new object already carries them.
        /// </summary>
        public HosFees.DataAccessV2.RptFees rpt
        {
            get { return objRptFees; }
            set { objRptFees = value; }
        }

        /// <summary>
        /// Writes to whichever object rpt holds now, so call it after replacing rpt, not before.
        /// </summary>
        public void SetPhanKhu(XCheckCombobox xPhankhu)
        {
            rpt.xPhankhu = xPhankhu;
        }

        /// <summary>
        /// Same pattern as SetPhanKhu, for the xDoituong member of rpt.
        /// </summary>
        public void SetXCheckComboboxDoituong(XCheckCombobox xDoituong)
        {
            rpt.xDoituong = xDoituong;
        }

        /// <summary>
        /// These setters swap which wrapper, and so which state object, later calls through the
        /// property reach.
        /// </summary>
        public IN_BNNoBL IN_BNNoAD
        {
            get { return objIN_BenhNhanNoAD; }
            set { objIN_BenhNhanNoAD = value; }
        }

        public IN_CDTuDoBL IN_CDTuDoAD
        {
            get { return objIN_CDTuDoAD; }
            set { objIN_CDTuDoAD = value; }
        }

        public IN_BienLaiTuINBL IN_BienLaiTuInAD
        {
            get { return objIN_BienLaiTuInAD; }
            set { objIN_BienLaiTuInAD = value; }
        }

        #endregion

        #region Common
        /// <summary>
        /// Like most methods here, it hands the whole rpt object to the adapter, so the values set
        /// on rpt before the call decide the result.
        /// </summary>
        public DateTime[] GetSandEofMonth()
        {
            return objRptFeesAd.GetSandEofMonth(objRptFees);
        }

        /// <summary>
        /// Takes its inputs as arguments and does not pass rpt, unlike the report methods around
        /// it.
        /// </summary>
        public bool CheckLockNgayLV(string pNamKT, string pThangKT, DateTime pNgayLV)
        {
            return objRptFeesAd.CheckLockNgayLV(pNamKT, pThangKT, pNgayLV);
        }

        public DataTable GetNVBangKeBL()
        {
            return objRptFeesAd.GetNVBangKeBL(objRptFees);
        }

        public DataSet BangKeBL()
        {
            return objRptFeesAd.BangKeBL(objRptFees);
        }

        public DataSet BKChuaHoanTatTU()
        {
            return objRptFeesAd.BKChuaHoanTatTU(objRptFees);
        }

        public DataSet BangKeBLThuocNT()
        {
            return objRptFeesAd.BangKeBLThuocNT(objRptFees);
        }
        #endregion

        #region Chung tu viet trên Win Form
        public DataSet RptBangKeBLKhongLayThuoc2()
        {
            return objRptFeesAd.RptBangKeBLKhongLayThuoc2(objRptFees);
        }
        #endregion  //Chung tu viet trên Win Form

        #region Quyen hoa don
        public DataTable GetQuyenBL()
        {
            return objRptFeesAd.GetQuyenBL(objRptFees);
        }

        public DataSet BangKeBLTheoQuyen()
        {
            return objRptFeesAd.BangKeBLTheoQuyen(objRptFees);
        }

        public DataSet QuyenHD()
        {
            return objRptFeesAd.QuyenHD(objRptFees);
        }

        public DataSet QuyenHDChiTiet()
        {
            return objRptFeesAd.QuyenHDChiTiet(objRptFees);
        }

        public DataSet ChiPhiThuocTheoLai()
        {
            return objRptFeesAd.ChiPhiThuocTheoLai(objRptFees);
        }

        /// <summary>
        /// Overload that returns one Decimal instead of a DataSet. The quyen and khct values and
        /// the tuso-to-denso range are passed next to rpt rather than read from it.
        /// </summary>
        public Decimal ChiPhiThuocTheoLai(string quyen, string khct, decimal tuso, decimal denso)
        {
            return objRptFeesAd.ChiPhiThuocTheoLai(objRptFees, quyen, khct, tuso, denso);
        }

        public DataSet BangKeThuChi()
        {
            return objRptFeesAd.BangKeThuChi(objRptFees);
        }

        public DataSet BangKePhieuChiLaGi()
        {
            return objRptFeesAd.BangKePhieuChiLaGi(objRptFees);
        }

        public DataSet BangKeTonTamUngLaGi()
        {
            return objRptFeesAd.BangKeTonTamUngLaGi(objRptFees);
        }

        public DataTable TienCK()
        {
            return objRptFeesAd.TienCK(objRptFees);
        }

        public DataTable BangKeHoanUngNotPhieuThu()
        {
            return objRptFeesAd.BangKeHoanUngNotPhieuThu(objRptFees);
        }
        #endregion  //Quyen hoa don

        #region Bao cao quan tri
        /// <summary>
        /// UpNewReports and CapNhatNewReports100Row pass no rpt and return nothing; they only start
        /// adapter work.
        /// </summary>
        public void UpNewReports()
        {
            objRptFeesAd.UpNewReports();
        }

        public void CapNhatNewReports100Row()
        {
            objRptFeesAd.CapNhatNewReports100Row();
        }

        public DataSet QuyTamUng()
        {
            return objRptFeesAd.QuyTamUng(objRptFees);
        }

        public DataSet QuyTamUngBN()
        {
            return objRptFeesAd.QuyTamUngBN(objRptFees);
        }

        public DataSet BKMienGiamThatThu()
        {
            return objRptFeesAd.BKMienGiamThatThu(objRptFees);
        }

        /// <summary>
        /// These lookups pass nothing from rpt, so values set on it do not change their results.
        /// </summary>
        public DataTable GetDsDonVi()
        {
            return objRptFeesAd.GetDsDonVi();
        }

        public DataTable GetPhongKham()
        {
            return objRptFeesAd.GetPhongKham();
        }

        public DataTable GetDMLoaiCLS()
        {
            return objRptFeesAd.GetDMLoaiCLS();
        }

        /// <summary>
        /// Overload that passes madv to the adapter, where the parameterless GetPhongKham above
        /// passes nothing.
        /// </summary>
        public DataTable GetPhongKham(string madv)
        {
            return objRptFeesAd.GetPhongKham(madv);
        }

        public DataTable GetCPhiBN()
        {
            return objRptFeesAd.GetCPhiBN(objRptFees);
        }

        public DataTable BKTongHopDV()
        {
            return objRptFeesAd.BKTongHopDV(objRptFees);
        }

        public DataTable BKTongHopDVV2()
        {
            return objRptFeesAd.BKTongHopDVV2(objRptFees);
        }

        public DataSet BKChiTietBN()
        {
            return objRptFeesAd.BKChiTietBN(objRptFees);
        }

        public DataTable ExcelTongHopDV()
        {
            return objRptFeesAd.ExcelTongHopDV(objRptFees);
        }

        public DataTable BangKeTienCK()
        {
            return objRptFeesAd.BangKeTienCK(objRptFees);
        }

        public DataTable BKChenhLechCLS()
        {
            return objRptFeesAd.BKChenhLechCLS(objRptFees);
        }

        public DataTable BKChenhLechCLSTheoBN()
        {
            return objRptFeesAd.BKChenhLechCLSTheoBN(objRptFees);
        }

        public DataTable NhatKyChung()
        {
            return objRptFeesAd.NhatKyChung(objRptFees);
        }

        public DataTable MoKhoaCT()
        {
            return objRptFeesAd.MoKhoaCT(objRptFees);
        }

        /// <summary>
        /// Passes dr together with rpt. The row's required columns are decided by the adapter; a
        /// row from the MoKhoaCT result is the shape this class itself provides.
        /// </summary>
        public void SetMoKhoaCT(DataRow dr)
        {
            objRptFeesAd.SetMoKhoaCT(objRptFees, dr);
        }

        public void CapNhatBKTongHopDV_HDThuDichVu()
        {
            objRptFeesAd.CapNhatBKTongHopDV_HDThuDichVu(objRptFees);
        }

        public DataTable BKBenhNhanNo()
        {
            return objRptFeesAd.BKBenhNhanNo(objRptFees);
        }

        public DataTable GetNhanVienBNNo()
        {
            return objRptFeesAd.GetNhanVienBNNo(objRptFees);
        }

        /// <summary>
        /// Forwards to the adapter's BKCongNoBN2BHYT, not to a method of the same name.
        /// </summary>
        public DataSet BKCongNoBN()
        {
            return objRptFeesAd.BKCongNoBN2BHYT(objRptFees);
        }
        public DataSet BKCongNoTUBNTH()
        {
            return objRptFeesAd.BKCongNoTUBNTH(objRptFees);
        }
        public DataSet BKCongNoTUBNTHV2()
        {
            return objRptFeesAd.BKCongNoTUBNTHV2(objRptFees);
        }

        public DataSet BKCongNoTUBN()
        {
            return objRptFeesAd.BKCongNoTUBN(objRptFees);
        }

        public DataTable BKNhatKyXoaCT()
        {
            return objRptFeesAd.BKNhatKyXoaCT(objRptFees);
        }

        public DataTable BKTamUngMatPhieu()
        {
            return objRptFeesAd.BKTamUngMatPhieu(objRptFees);
        }
        #endregion

        public void CapNhat_ThucThuCT_ThuChi()
        {
            objRptFeesAd.CapNhat_ThucThuCT_ThuChi(objRptFees);
        }

        /// <summary>
        /// Adding, relabelling or deleting a parameter does not reassign the htThamSo held on rpt
        /// in this class; call LoadThamSoHT afterwards to read it again.
        /// </summary>
        public void AddThamSoHT()
        {
            objRptFeesAd.AddThamSoHT(objRptFees);
        }

        public void CapNhatDienGiaiThamSoHT()
        {
            objRptFeesAd.CapNhatDienGiaiThamSoHT(objRptFees);
        }

        public void XoaThamSoHT()
        {
            objRptFeesAd.XoaThamSoHT(objRptFees);
        }

        /// <summary>
        /// Within this class, only this method and the constructors assign htThamSo.
        /// </summary>
        public void LoadThamSoHT()
        {
            objRptFees.htThamSo = objRptFeesAd.GetHtThamSo();
        }

        public void CapNhat_HDTHUDICHVU4()
        {
            objRptFeesAd.CapNhat_HDTHUDICHVU4(objRptFees);
        }

        /// <summary>
        /// Both configuration writers take plain text and do not pass rpt; the per-machine variant
        /// also passes pTenMay.
        /// </summary>
        public void CapNhat_CauHinhBienLai(string pCauHinh)
        {
            objRptFeesAd.CapNhat_CauHinhBienLai(pCauHinh);
        }

        public void CapNhat_CauHinhBienLaiTheoMay(string pCauHinh, string pTenMay)
        {
            objRptFeesAd.CapNhat_CauHinhBienLaiTheoMay(pCauHinh, pTenMay);
        }

        public decimal GetPtthanhtoan()
        {
            return objRptFeesAd.GetPtthanhtoan(objRptFees);
        }

        /// <summary>
        /// Looks up one parameter by name through the adapter, not from the htThamSo held on rpt.
        /// </summary>
        public string GetThamSo(string pTenTS)
        {
            return objRptFeesAd.GetThamSo(pTenTS);
        }

        public bool CheckNgayLV(DateTime pNgayLV)
        {
            return objRptFeesAd.CheckNgayLV(pNgayLV);
        }

        public void CapNhatTYGIA(decimal pTyGia)
        {
            objRptFeesAd.CapNhatTYGIA(objRptFees, pTyGia);
        }

        public bool CheckTTPhiDaBC(string pSoCT, string pMaBN, string pMaKB, string pLoaiCT, DateTime pNgayCT)
        {
            return objRptFeesAd.CheckTTPhiDaBC(pSoCT, pMaBN, pMaKB, pLoaiCT, pNgayCT);
        }

        /// <summary>
        /// CheckBLaiSoBL and CheckBLaiSoBLDaDung take the same three values and do not pass rpt.
        /// </summary>
        public bool CheckBLaiSoBL(string pKyHieu, string pQuyen, string pSoBL)
        {
            return objRptFeesAd.CheckBLaiSoBL(pKyHieu, pQuyen, pSoBL);
        }

        public bool CheckBLaiSoBLDaDung(string pKyHieu, string pQuyen, string pSoBL)
        {
            return objRptFeesAd.CheckBLaiSoBLDaDung(pKyHieu, pQuyen, pSoBL);
        }

        /// <summary>
        /// Passes pCauHinhBLHD together with rpt; CapNhatCauHinhBLHD below passes pCauHinh the same
        /// way.
        /// </summary>
        public string GetCauHinhBLHD(string pCauHinhBLHD)
        {
            return objRptFeesAd.GetCauHinhBLHD(objRptFees, pCauHinhBLHD);
        }

        public void CapNhatCauHinhBLHD(string pCauHinh)
        {
            objRptFeesAd.CapNhatCauHinhBLHD(objRptFees, pCauHinh);
        }

    }
}
