/*
 * Holds the values of one ChungTu record as plain properties, together with a child table,
 * dtChungTu, whose rows are summed on demand. Setters store values without checks or conversion,
 * so strings can be null and decimals and dates keep their defaults until assigned. The five Tong
 * properties rerun DataTable.Compute on every read, sum one named column over all rows, and pass
 * the result through ToDecimalOrZero, so they reflect later edits to the table. They never read
 * the scalar fields with similar names, so for example ThucThuCT and TongThucThuCT can disagree.
 */
using System;
using System.Data;

namespace HosFees.DataAccessV2
{
    public class ChungTu : IEntity
    {
        /// <summary>
        /// The constructor sets nothing, so every string starts null, every decimal 0 and every
        /// date DateTime.MinValue until a caller fills it.
        /// </summary>
        public ChungTu()
        {
        }
        #region Properties
        /// <summary>
        /// From here to TamUngChinh the properties are plain stores: each setter keeps what it gets
        /// with no trimming, rounding or checks, and touches no other field.
        /// </summary>
        private string _soct;
        public string SoCT
        {
            get { return _soct; }
            set { _soct = value; }
        }
        private string _loai;
        public string Loai
        {
            get { return _loai; }
            set { _loai = value; }
        }
        private string _quyen;
        public string Quyen
        {
            get { return _quyen; }
            set { _quyen = value; }
        }
        private string _khct;
        public string KHCT
        {
            get { return _khct; }
            set { _khct = value; }
        }
        private string _sobl;
        public string SoBL
        {
            get { return _sobl; }
            set { _sobl = value; }
        }
        /// <summary>
        /// NgayCT and NgayXoa stay at DateTime.MinValue until set; nothing here tells an unset date
        /// apart from a real one.
        /// </summary>
        private DateTime _ngayct;
        public DateTime NgayCT
        {
            get { return _ngayct; }
            set { _ngayct = value; }
        }
        private string _mabn;
        public string MaBN
        {
            get { return _mabn; }
            set { _mabn = value; }
        }
        private string _makb;
        public string MaKB
        {
            get { return _makb; }
            set { _makb = value; }
        }
        private string _madt;
        public string MaDT
        {
            get { return _madt; }
            set { _madt = value; }
        }
        private decimal _noitru;
        public decimal NoiTru
        {
            get { return _noitru; }
            set { _noitru = value; }
        }
        private string _madv;
        public string MaDV
        {
            get { return _madv; }
            set { _madv = value; }
        }
        private string _maphong;
        public string MaPhong
        {
            get { return _maphong; }
            set { _maphong = value; }
        }
        private string _lydo;
        public string LyDo
        {
            get { return _lydo; }
            set { _lydo = value; }
        }
        private string _nguoigiao;
        public string NguoiGiao
        {
            get { return _nguoigiao; }
            set { _nguoigiao = value; }
        }
        private string _nguoinhan;
        public string NguoiNhan
        {
            get { return _nguoinhan; }
            set { _nguoinhan = value; }
        }
        /// <summary>
        /// TongTien is a stored value and is not derived from the rows of dtChungTu or from the
        /// other amounts.
        /// </summary>
        private decimal _tongtien;
        public decimal TongTien
        {
            get { return _tongtien; }
            set { _tongtien = value; }
        }
        private decimal _ptthu;
        public decimal PTThu
        {
            get { return _ptthu; }
            set { _ptthu = value; }
        }
        private decimal _thucthu;
        public decimal ThucThu
        {
            get { return _thucthu; }
            set { _thucthu = value; }
        }
        private decimal _thucthuct;
        public decimal ThucThuCT
        {
            get { return _thucthuct; }
            set { _thucthuct = value; }
        }
        private decimal _dain;
        public decimal DaIn
        {
            get { return _dain; }
            set { _dain = value; }
        }
        private string _taikhoan;
        public string TaiKhoan
        {
            get { return _taikhoan; }
            set { _taikhoan = value; }
        }
        private string _tenmay;
        public string TenMay
        {
            get { return _tenmay; }
            set { _tenmay = value; }
        }
        private decimal _xoa;
        public decimal Xoa
        {
            get { return _xoa; }
            set { _xoa = value; }
        }
        private DateTime _ngayxoa;
        public DateTime NgayXoa
        {
            get { return _ngayxoa; }
            set { _ngayxoa = value; }
        }
        private string _thangkt;
        public string ThangKT
        {
            get { return _thangkt; }
            set { _thangkt = value; }
        }
        private string _namkt;
        public string NamKT
        {
            get { return _namkt; }
            set { _namkt = value; }
        }
        private string _psmato;
        public string PSMaTo
        {
            get { return _psmato; }
            set { _psmato = value; }
        }

        private string _psdabaocao;
        public string PSDaBaoCao
        {
            get { return _psdabaocao; }
            set { _psdabaocao = value; }
        }
        private decimal _tygia;
        public decimal TyGia
        {
            get { return _tygia; }
            set { _tygia = value; }
        }
        private decimal _loaibldv;
        public decimal LoaiBLDV
        {
            get { return _loaibldv; }
            set { _loaibldv = value; }
        }
        private string _soctbltong;
        public string SoCTBLTong
        {
            get { return _soctbltong; }
            set { _soctbltong = value; }
        }
        private string _diachi;
        public string DiaChi
        {
            get { return _diachi; }
            set { _diachi = value; }
        }
        private string _masothue;
        public string MaSoThue
        {
            get { return _masothue; }
            set { _masothue = value; }
        }
        private string _tendonvibn;
        public string TenDonViBN
        {
            get { return _tendonvibn; }
            set { _tendonvibn = value; }
        }
        private string _phienban;
        public string PhienBan
        {
            get { return _phienban; }
            set { _phienban = value; }
        }
        private decimal _miengiam;
        public decimal MienGiam
        {
            get { return _miengiam; }
            set { _miengiam = value; }
        }
        private decimal _thatthu;
        public decimal ThatThu
        {
            get { return _thatthu; }
            set { _thatthu = value; }
        }

        private decimal _tamung;
        public decimal TamUng
        {
            get { return _tamung; }
            set { _tamung = value; }
        }
        private decimal _tuoi;
        public decimal Tuoi
        {
            get { return _tuoi; }
            set { _tuoi = value; }
        }
        private decimal _dvttuoi;
        public decimal DVTTuoi
        {
            get { return _dvttuoi; }
            set { _dvttuoi = value; }
        }
        private decimal _psptthu;
        public decimal PSPTThu
        {
            get { return _psptthu; }
            set { _psptthu = value; }
        }
        private decimal _psvanchuyen;
        public decimal PSVanChuyen
        {
            get { return _psvanchuyen; }
            set { _psvanchuyen = value; }
        }
        private decimal _thucthubh;
        public decimal ThucThuBH
        {
            get { return _thucthubh; }
            set { _thucthubh = value; }
        }
        private decimal _thucthutp;
        public decimal ThucThuTP
        {
            get { return _thucthutp; }
            set { _thucthutp = value; }
        }

        private decimal _thuesuat;
        public decimal ThueSuat
        {
            get { return _thuesuat; }
            set { _thuesuat = value; }
        }
        private string _tachhd;
        public string TachHD
        {
            get { return _tachhd; }
            set { _tachhd = value; }
        }
        /// <summary>
        /// The three _BH2 fields are set to 0 explicitly, which equals the default a decimal field
        /// gets anyway.
        /// </summary>
        private decimal _ptthu_bh2 = 0;
        public decimal Ptthu_BH2
        {
            get { return _ptthu_bh2; }
            set { _ptthu_bh2 = value; }
        }
        private decimal _thucthubh_bh2 = 0;
        public decimal ThucThuBH_BH2
        {
            get { return _thucthubh_bh2; }
            set { _thucthubh_bh2 = value; }
        }
        private decimal _psvanchuyen_bh2 = 0;
        public decimal PSVanChuyen_BH2
        {
            get { return _psvanchuyen_bh2; }
            set { _psvanchuyen_bh2 = value; }
        }
        /// <summary>
        /// The Chinh fields are stored apart from ThucThu, ThucThuCT, MienGiam, ThatThu and TamUng;
        /// this class never copies values between the two sets.
        /// </summary>
        private decimal _thucthuChinh;
        public decimal ThucThuChinh
        {
            get { return _thucthuChinh; }
            set { _thucthuChinh = value; }
        }
        private decimal _thucthuctChinh;
        public decimal ThucThuCTChinh
        {
            get { return _thucthuctChinh; }
            set { _thucthuctChinh = value; }
        }
        private decimal _miengiamChinh;
        public decimal MienGiamChinh
        {
            get { return _miengiamChinh; }
            set { _miengiamChinh = value; }
        }
        private decimal _thatthuChinh;
        public decimal ThatThuChinh
        {
            get { return _thatthuChinh; }
            set { _thatthuChinh = value; }
        }

        private decimal _tamungChinh;
        public decimal TamUngChinh
        {
            get { return _tamungChinh; }
            set { _tamungChinh = value; }
        }
        /// <summary>
        /// Source rows for the Tong totals. The class keeps the caller's table reference, so edits
        /// made to that table later show up in the next total that is read.
        /// </summary>
        private DataTable _dtChungTu;
        public DataTable dtChungTu
        {
            get { return _dtChungTu; }
            set { _dtChungTu = value; }
        }
        /// <summary>
        /// Recomputed on every read by summing the thucthu column across the rows of dtChungTu. For
        /// rows holding 100, 250 and DBNull the result is 350.
        /// </summary>
        public decimal TongThucThuCT
        {
            get
            {
                Decimal _value = 0;
                // A null table, or one with no rows, skips Compute and yields 0; a table that has
                // rows must contain the named column, or Compute throws.
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // Compute returns DBNull when every value is null, and that is taken as 0.
                    // Any other sum, negative ones included, is converted as it is.
                    _value = ToDecimalOrZero(_dtChungTu.Compute("SUM(thucthu)", ""));
                }
                else _value = Decimal.Zero;
                return _value;
            }
        }

        /// <summary>
        /// Reads only the miengiam column of the table; MienGiam and MienGiamChinh play no part.
        /// </summary>
        public decimal TongMienGiamCT
        {
            get
            {
                Decimal _value = 0;
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // The empty filter string passes every row to SUM, as in the other totals.
                    _value = ToDecimalOrZero(_dtChungTu.Compute("SUM(miengiam)", ""));
                }
                else _value = Decimal.Zero;
                return _value;
            }
        }

        public decimal TongThatThuCT
        {
            get
            {
                Decimal _value = 0;
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // Sums thatthu the same way, independently of the scalar ThatThu and
                    // ThatThuChinh fields.
                    _value = ToDecimalOrZero(_dtChungTu.Compute("SUM(thatthu)", ""));
                }
                else _value = Decimal.Zero;
                return _value;
            }
        }

        public decimal TongBHYT
        {
            get
            {
                Decimal _value = 0;
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // Sums thucthubh across the rows; the scalar ThucThuBH and ThucThuBH_BH2 are
                    // not included.
                    _value = ToDecimalOrZero(_dtChungTu.Compute("SUM(thucthubh)", ""));
                }
                else _value = Decimal.Zero;
                return _value;
            }
        }

        public decimal TongTP
        {
            get
            {
                Decimal _value = 0;
                if (_dtChungTu != null && _dtChungTu.Rows.Count > 0)
                {
                    // Sums thucthutp, and gives 0 for a missing table, an empty table or a column
                    // whose values are all null.
                    _value = ToDecimalOrZero(_dtChungTu.Compute("SUM(thucthutp)", ""));
                }
                else _value = Decimal.Zero;
                return _value;
            }
        }
        #endregion

        /// <summary>
        /// Used by all five totals: null or DBNull becomes 0, and anything else goes through
        /// Convert.ToDecimal, so a long sum of 350 becomes 350m; a value Convert cannot turn into a
        /// decimal throws.
        /// </summary>
        private static decimal ToDecimalOrZero(object value)
        {
            return value == null || value == DBNull.Value ? Decimal.Zero : Convert.ToDecimal(value);
        }
    }
}
