/*
 * Holds one receipt record as a flat set of get/set properties, plus two DataTables whose rows are
 * summed into read-only totals. The scalar properties only store and return their backing fields,
 * with no validation or change tracking, so callers fill them in any order. The totals at the end
 * are worked out again on every read by running DataTable.Compute over whatever table is assigned
 * at that moment. Miễn giảm and thất thu totals prefer dtChungTuAll when it has rows; the other
 * totals read dtChungTu only. A private helper builds a SUM query text over current.thuchi for the
 * same patient and visit codes.
 */
using System;
using System.Data;
using OTH.Adapter;
using OTH;
using OTH.XForms;
using OTH.Common;

namespace HosFees.DataAccess.Entities
{
    /// <summary>
    /// Nothing here loads or saves data: fields start at their initializers and change only through
    /// the setters, and the totals read only the two DataTable fields.
    /// </summary>
    public class ChungTuV2 : IEntity
    {
        /// <summary>
        /// String fields without an initializer start as null, so readers of SoCT, LyDo, MaBN and
        /// the like must allow for null until they are set.
        /// </summary>
        private string _soct;
        private string _loai;
        private string _quyen;
        private string _khct;
        private string _sobl;
        private DateTime _ngayct;
        private string _mabn;
        private string _makb;
        private string _madt;
        private decimal _noitru;
        private string _madv;
        private string _maphong;
        private string _lydo;
        private string _nguoigiao;
        private string _nguoinhan;
        private decimal _tongtien;
        private decimal _ptthu;
        private decimal _thucthu;
        private decimal _thucthuct;
        /// <summary>
        /// An explicit zero is the same as the default for a decimal; the fields below with "= 0"
        /// behave the same as those without it.
        /// </summary>
        private decimal _dain = 0;
        private string _taikhoan;
        private string _tenmay;
        private decimal _xoa;
        private DateTime _ngayxoa;
        private string _thangkt;
        private string _namkt;
        private string _psmato;
        private string _psdabaocao;
        private decimal _tygia;
        private decimal _loaibldv;
        private string _soctbltong;
        private string _diachi;
        private string _masothue;
        private string _tendonvibn;
        private string _hinhthucthanhtoan;
        private string _taikhoanthue;
        private string _phienban;
        private decimal _miengiam;
        private decimal _thatthu;
        private decimal _tamung;
        private decimal _tuoi;
        private decimal _dvttuoi;
        /// <summary>
        /// The three visit and exam dates are nullable, so an unset value reads as null, unlike
        /// NgayCT and NgayXoa.
        /// </summary>
        private DateTime? _ngayvv;
        private DateTime? _ngayrv;
        private DateTime? _ngaykb;
        private decimal _psptthu;
        private decimal _psvanchuyen;
        private decimal _thucthubh;
        private decimal _thucthutp;
        private decimal _thuesuat;
        private string _tachhd;
        private decimal _ptthu_bh2 = 0;
        private decimal _thucthubh_bh2 = 0;
        private decimal _psvanchuyen_bh2 = 0;
        private decimal _thucthuChinh;
        private decimal _thucthuctChinh;
        private decimal _miengiamChinh;
        private decimal _thatthuChinh;
        private decimal _tamungChinh;
        private decimal _SoLanIn = 0;
        private decimal _MienChiTra = 0;
        private decimal _MienChiTra_BH2 = 0;
        private decimal _NhaThuoc = 0;
        /// <summary>
        /// These reason strings start as empty strings, not null, so string calls on them are safe
        /// before any assignment, unlike LyDo.
        /// </summary>
        private string _lydo_thuong = "";
        private string _lydo_dichvu = "";
        private decimal _tachhd_ps = 0;
        private decimal _thucthu_thuong = 0;
        private decimal _thucthu_dichvu = 0;
        private decimal _mgdongchitracls = 0;
        private decimal _thucthu_dongchitracls = 0;
        private decimal _thucthu_dichvunt = 0;
        private decimal _thucthu_tienich = 0;
        private decimal _thucthu_pay = 0;        
        private string _lydo_dichvunt = "";
        private string _pay_payid = "";
        private decimal nguonkhac = 0;
        private string _pay_qrid = "";
        private decimal _hddt_thaythe = 0;

        private string _cccd = "";
        private string _qhns = "";

        private decimal fThatThuChenhLech = 0;
        /// <summary>
        /// Source rows for TongThucThuCT, TongBHYT, TongBHYT_BH2 and TongTP, and the fallback
        /// source for the miễn giảm and thất thu totals.
        /// </summary>
        private DataTable _dtChungTu;
        /// <summary>
        /// When this table has rows, it takes priority over _dtChungTu for TongMienGiamCT and
        /// TongThatThuCT only.
        /// </summary>
        private DataTable _dtChungTuAll;

        /// <summary>
        /// Leaves every field at its initializer: strings without one are null, the listed reason
        /// and id strings are empty, numbers are zero and both tables are null.
        /// </summary>
        public ChungTuV2()
        {
        }


        public string SoCT
        {
            get { return _soct; }
            set { _soct = value; }
        }

        public string Loai
        {
            get { return _loai; }
            set { _loai = value; }
        }

        public string Quyen
        {
            get { return _quyen; }
            set { _quyen = value; }
        }

        public string KHCT
        {
            get { return _khct; }
            set { _khct = value; }
        }

        public string SoBL
        {
            get { return _sobl; }
            set { _sobl = value; }
        }

        /// <summary>
        /// A non-nullable DateTime, so an unset NgayCT reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime NgayCT
        {
            get { return _ngayct; }
            set { _ngayct = value; }
        }

        public string MaBN
        {
            get { return _mabn; }
            set { _mabn = value; }
        }

        public string MaKB
        {
            get { return _makb; }
            set { _makb = value; }
        }

        public string MaDT
        {
            get { return _madt; }
            set { _madt = value; }
        }

        public decimal NoiTru
        {
            get { return _noitru; }
            set { _noitru = value; }
        }

        public string MaDV
        {
            get { return _madv; }
            set { _madv = value; }
        }

        public string MaPhong
        {
            get { return _maphong; }
            set { _maphong = value; }
        }

        public string LyDo
        {
            get { return _lydo; }
            set { _lydo = value; }
        }

        public string NguoiGiao
        {
            get { return _nguoigiao; }
            set { _nguoigiao = value; }
        }

        public string NguoiNhan
        {
            get { return _nguoinhan; }
            set { _nguoinhan = value; }
        }

        public decimal TongTien
        {
            get { return _tongtien; }
            set { _tongtien = value; }
        }

        public decimal PTThu
        {
            get { return _ptthu; }
            set { _ptthu = value; }
        }

        public decimal ThucThu
        {
            get { return _thucthu; }
            set { _thucthu = value; }
        }

        public decimal ThucThuCT
        {
            get { return _thucthuct; }
            set { _thucthuct = value; }
        }

        public decimal DaIn
        {
            get { return _dain; }
            set { _dain = value; }
        }

        public string TaiKhoan
        {
            get { return _taikhoan; }
            set { _taikhoan = value; }
        }

        public string TenMay
        {
            get { return _tenmay; }
            set { _tenmay = value; }
        }

        /// <summary>
        /// Stored as a decimal flag; the query helper below filters current.thuchi rows with xoa=0,
        /// so a zero here matches rows that query counts.
        /// </summary>
        public decimal Xoa
        {
            get { return _xoa; }
            set { _xoa = value; }
        }

        /// <summary>
        /// Like NgayCT, an unset NgayXoa reads as DateTime.MinValue, so callers cannot use null to
        /// tell "never deleted".
        /// </summary>
        public DateTime NgayXoa
        {
            get { return _ngayxoa; }
            set { _ngayxoa = value; }
        }

        public string ThangKT
        {
            get { return _thangkt; }
            set { _thangkt = value; }
        }

        public string NamKT
        {
            get { return _namkt; }
            set { _namkt = value; }
        }

        public string PSMaTo
        {
            get { return _psmato; }
            set { _psmato = value; }
        }

        public string PSDaBaoCao
        {
            get { return _psdabaocao; }
            set { _psdabaocao = value; }
        }

        public decimal TyGia
        {
            get { return _tygia; }
            set { _tygia = value; }
        }

        public decimal LoaiBLDV
        {
            get { return _loaibldv; }
            set { _loaibldv = value; }
        }

        public string SoCTBLTong
        {
            get { return _soctbltong; }
            set { _soctbltong = value; }
        }

        public string DiaChi
        {
            get { return _diachi; }
            set { _diachi = value; }
        }

        public string MaSoThue
        {
            get { return _masothue; }
            set { _masothue = value; }
        }

        public string TenDonViBN
        {
            get { return _tendonvibn; }
            set { _tendonvibn = value; }
        }

        public string HinhThucThanhToan
        {
            get { return _hinhthucthanhtoan; }
            set { _hinhthucthanhtoan = value; }
        }

        public string Taikhoanthue
        {
            get { return _taikhoanthue; }
            set { _taikhoanthue = value; }
        }

        public string PhienBan
        {
            get { return _phienban; }
            set { _phienban = value; }
        }

        public decimal MienGiam
        {
            get { return _miengiam; }
            set { _miengiam = value; }
        }

        public decimal ThatThu
        {
            get { return _thatthu; }
            set { _thatthu = value; }

        }

        public decimal TamUng
        {
            get { return _tamung; }
            set { _tamung = value; }
        }

        public decimal Tuoi
        {
            get { return _tuoi; }
            set { _tuoi = value; }
        }

        public decimal DVTTuoi
        {
            get { return _dvttuoi; }
            set { _dvttuoi = value; }
        }

        public DateTime? NgayVV
        {
            get { return _ngayvv; }
            set { _ngayvv = value; }
        }

        public DateTime? NgayRV
        {
            get { return _ngayrv; }
            set { _ngayrv = value; }
        }

        public DateTime? NgayKB
        {
            get { return _ngaykb; }
            set { _ngaykb = value; }
        }

        public decimal PSPTThu
        {
            get { return _psptthu; }
            set { _psptthu = value; }
        }

        public decimal PSVanChuyen
        {
            get { return _psvanchuyen; }
            set { _psvanchuyen = value; }
        }

        public decimal ThucThuBH
        {
            get { return _thucthubh; }
            set { _thucthubh = value; }
        }

        public decimal ThucThuTP
        {
            get { return _thucthutp; }
            set { _thucthutp = value; }
        }

        public decimal ThueSuat
        {
            get { return _thuesuat; }
            set { _thuesuat = value; }
        }

        public string TachHD
        {
            get { return _tachhd; }
            set { _tachhd = value; }
        }

        public decimal Ptthu_BH2
        {
            get { return _ptthu_bh2; }
            set { _ptthu_bh2 = value; }
        }

        public decimal ThucThuBH_BH2
        {
            get { return _thucthubh_bh2; }
            set { _thucthubh_bh2 = value; }
        }

        public decimal PSVanChuyen_BH2
        {
            get { return _psvanchuyen_bh2; }
            set { _psvanchuyen_bh2 = value; }
        }

        public decimal ThucThuChinh
        {
            get { return _thucthuChinh; }
            set { _thucthuChinh = value; }
        }

        public decimal ThucThuCTChinh
        {
            get { return _thucthuctChinh; }
            set { _thucthuctChinh = value; }
        }

        public decimal MienGiamChinh
        {
            get { return _miengiamChinh; }
            set { _miengiamChinh = value; }
        }

        public decimal ThatThuChinh
        {
            get { return _thatthuChinh; }
            set { _thatthuChinh = value; }
        }

        public decimal TamUngChinh
        {
            get { return _tamungChinh; }
            set { _tamungChinh = value; }
        }

        public decimal SoLanIn
        {
            get { return _SoLanIn; }
            set { _SoLanIn = value; }
        }

        public decimal MienChiTra
        {
            get { return _MienChiTra; }
            set { _MienChiTra = value; }
        }

        public decimal MienChiTra_BH2
        {
            get { return _MienChiTra_BH2; }
            set { _MienChiTra_BH2 = value; }
        }

        public decimal NhaThuoc
        {
            get { return _NhaThuoc; }
            set { _NhaThuoc = value; }
        }

        public string LyDo_Thuong
        {
            get { return _lydo_thuong; }
            set { _lydo_thuong = value; }
        }

        public string LyDo_DichVu
        {
            get { return _lydo_dichvu; }
            set { _lydo_dichvu = value; }
        }

        public decimal TachHD_PS
        {
            get { return _tachhd_ps; }
            set { _tachhd_ps = value; }
        }

        /// <summary>
        /// thu tien trên công nợ bệnh nhân
        /// </summary>
        public decimal ThucThu_Thuong
        {
            get { return _thucthu_thuong; }
            set { _thucthu_thuong = value; }
        }

        /// <summary>
        /// đóng tiền dịch vụ
        /// </summary>
        public decimal ThucThu_DichVu
        {
            get { return _thucthu_dichvu; }
            set { _thucthu_dichvu = value; }
        }

        public decimal MGDongChiTraCLS
        {
            get { return _mgdongchitracls; }
            set { _mgdongchitracls = value; }
        }

        public decimal ThucThu_DongChiTraCLS
        {
            get { return _thucthu_dongchitracls; }
            set { _thucthu_dongchitracls = value; }
        }

        public decimal ThatThuChenhLech
        {
            get { return fThatThuChenhLech; }
            set { fThatThuChenhLech = value; }
        }

        public decimal ThucThu_DichVuNT
        {
            get { return _thucthu_dichvunt; }
            set { _thucthu_dichvunt = value; }
        }

        public decimal ThucThu_TienIch
        {
            get { return _thucthu_tienich; }
            set { _thucthu_tienich = value; }
        }

        public string LyDo_DichVuNT
        {
            get { return _lydo_dichvunt; }
            set { _lydo_dichvunt = value; }
        }

        public decimal Nguonkhac
        {
            get { return nguonkhac; }
            set { nguonkhac = value; }
        }

        public decimal ThucThu_Pay
        {
            get { return _thucthu_pay; }
            set { _thucthu_pay = value; }
        }

        public string Pay_payid
        {
            get { return _pay_payid; }
            set { _pay_payid = value; }
        }

        public string Pay_qrid
        {
            get { return _pay_qrid; }
            set { _pay_qrid = value; }
        }

        public decimal Hddt_thaythe
        {
            get { return _hddt_thaythe; }
            set { _hddt_thaythe = value; }
        }

        public string CCCD
        {
            get { return _cccd; }
            set { _cccd = value; }
        }

        public string QHNS
        {
            get { return _qhns; }
            set { _qhns = value; }
        }

        /// <summary>
        /// Stores the caller's DataTable reference as is, so later row changes in that table show
        /// up in the next read of any total.
        /// </summary>
        public DataTable dtChungTu
        {
            get { return _dtChungTu; }
            set { _dtChungTu = value; }
        }

        /// <summary>
        /// Setting this to a table with rows changes what TongMienGiamCT and TongThatThuCT return,
        /// even while dtChungTu stays the same.
        /// </summary>
        public DataTable dtChungTuAll
        {
            get { return _dtChungTuAll; }
            set { _dtChungTuAll = value; }
        }

        #region TINH TONG LOC DU LIEU TU DS CHUNGTU

        /// <summary>
        /// Sums the thucthu column over every row of _dtChungTu and returns zero when the table is
        /// null or has no rows.
        /// </summary>
        public decimal TongThucThuCT
        {
            get
            {
                // The null and row-count guard comes first, so Compute is never called on a
                // missing table, and an empty table gives zero without a query.
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // Compute throws if the table has no thucthu column, so any table set through
                    // dtChungTu must carry that column.
                    return _dtChungTu.Compute("SUM(thucthu)", "").toDecimal();
                }
                return 0;
            }
        }

        /// <summary>
        /// Builds a single SUM query over current.thuchi for the current MaBN and MaKB, with
        /// colName as the summed column.
        /// </summary>
        String createSQLTongMGTT(String colName, DataTable dtChungtu)
        {
            // With no patient code it returns an empty string instead of a query, so callers must
            // check for an empty result before running it.
            if (MaBN.IsEmpty()) return "";
            String sql = "";
            // colName fills the placeholder as given. For example, "miengiam" yields SELECT
            // SUM(miengiam) followed by the FROM and WHERE parts below.
            sql += " SELECT SUM({0}) ".toVFormat(colName);
            sql += " FROM current.thuchi ";
            // Only rows with xoa=0 and a loai of 'pt', 'ttu' or 'ttd' are counted.
            sql += " WHERE xoa=0 AND loai IN ('pt','ttu','ttd') ";
            // Both filters take the values returned by toPgVAR for MaBN and MaKB, so the sum
            // covers only that patient and visit pair.
            sql += "     AND mabn={0} ".toVFormat(MaBN.toPgVAR());
            sql += "     AND makb={0} ".toVFormat(MaKB.toPgVAR());

            return sql;
        }

        /// <summary>
        /// Sums the miengiam column, choosing one table by priority rather than adding the two
        /// together.
        /// </summary>
        public decimal TongMienGiamCT
        {
            get
            {
                // For example, if _dtChungTuAll has two rows with miengiam 100 and 50, the result
                // is 150, whatever rows _dtChungTu holds. Only when _dtChungTuAll has no rows is
                // _dtChungTu read.
                if(_dtChungTuAll.IsRowCountGreater0())
                {
                    return _dtChungTuAll.Compute("SUM(miengiam)", "").toDecimal();
                }
                else if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // Fallback path, reached only when _dtChungTuAll has no rows but _dtChungTu
                    // does.
                    return _dtChungTu.Compute("SUM(miengiam)", "").toDecimal();
                }
                // Zero when neither table has rows.
                return 0;
            }
        }

        /// <summary>
        /// Same priority as TongMienGiamCT, applied to the thatthu column: _dtChungTuAll first,
        /// then _dtChungTu, then zero.
        /// </summary>
        public decimal TongThatThuCT
        {
            get
            {
                // Each table read here needs a thatthu column, or Compute throws on the table
                // being summed.
                if (_dtChungTuAll.IsRowCountGreater0())
                {
                    return _dtChungTuAll.Compute("SUM(thatthu)", "").toDecimal();
                }
                else if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    return _dtChungTu.Compute("SUM(thatthu)", "").toDecimal();
                }
                return 0;
            }
        }

        /// <summary>
        /// Sums thucthubh over _dtChungTu only; rows in _dtChungTuAll never count here, even when
        /// that table is set.
        /// </summary>
        public decimal TongBHYT
        {
            get
            {
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    return _dtChungTu.Compute("SUM(thucthubh)", "").toDecimal();
                }
                return 0;
            }
        }

        /// <summary>
        /// Same as TongBHYT but over the thucthubh_bh2 column, which must exist in _dtChungTu
        /// whenever that table has rows.
        /// </summary>
        public decimal TongBHYT_BH2
        {
            get
            {
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    return _dtChungTu.Compute("SUM(thucthubh_bh2)", "").toDecimal();
                }
                return 0;
            }
        }

        /// <summary>
        /// Sums thucthutp over _dtChungTu only, with the same null and empty guard that returns
        /// zero.
        /// </summary>
        public decimal TongTP
        {
            get
            {
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    return _dtChungTu.Compute("SUM(thucthutp)", "").toDecimal();
                }
                return 0;
            }
        }

        #endregion
    }
}
