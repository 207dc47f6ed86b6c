/*
 * Holds one fee-collection report record as plain get/set properties: the stored TTP* values, the
 * TTPMaTo code, the working values NgayLV, ThangLV, NamLV, TaiKhoanLV and TenMay, and a TieuChiBC
 * switch between the two v_TieuChiBC members. Nothing here reads or checks the values, and
 * NhatKyChinh is the only derived member.
 */
using System;

namespace HosFees.DataAccessV2
{
    public class BCToThuPhi : IEntity
    {
        #region Private index
        /// <summary>
        /// String fields start as empty strings, so unset text reads as "" rather than null.
        /// Decimal fields start at 0 and DateTime fields at DateTime.MinValue.
        /// </summary>
        private string _TTPSoCT = "";
        private string _TTPTaiKhoan = "";
        private DateTime _TTPNgayLap;
        private decimal _TTPQuyDauKy;
        private decimal _TTPTongThucThu;
        private decimal _TTPTongCon;
        private decimal _TTPTongChi;
        private decimal _TTPTongNop;
        private decimal _TTPQuyCuoiKy;
        private string _TTPChiTietNop = "";
        private string _TTPThangKT = "";
        private string _TTPNamKT = "";
        private string _TTPTaiKhoanLap = "";
        private decimal _TTPXoa;
        private DateTime _TTPNgayXoa;
        private decimal _TTPDaIn;

        private string _TTPMaTo = "";
        /// <summary>
        /// This enum field defaults to its first member, TheoNgayLV, when it is never set.
        /// </summary>
        private v_TieuChiBC _TieuChiBC;
        private DateTime _NgayLV;
        private string _ThangLV = "";
        private string _NamLV = "";
        /// <summary>
        /// _arrSoCT holds one string; nothing in this class splits or parses it.
        /// </summary>
        private string _arrSoCT = "";
        private string _TaiKhoanLV = "";
        private string _TenMay = "";
        #endregion

        #region Public properties
        public string TTPSoCT { get { return _TTPSoCT; } set { _TTPSoCT = value; } }
        public string TTPTaiKhoan { get { return _TTPTaiKhoan; } set { _TTPTaiKhoan = value; } }
        public DateTime TTPNgayLap { get { return _TTPNgayLap; } set { _TTPNgayLap = value; } }
        public decimal TTPQuyDauKy { get { return _TTPQuyDauKy; } set { _TTPQuyDauKy = value; } }
        public decimal TTPTongThucThu { get { return _TTPTongThucThu; } set { _TTPTongThucThu = value; } }
        public decimal TTPTongCon { get { return _TTPTongCon; } set { _TTPTongCon = value; } }
        public decimal TTPTongChi { get { return _TTPTongChi; } set { _TTPTongChi = value; } }
        public decimal TTPTongNop { get { return _TTPTongNop; } set { _TTPTongNop = value; } }
        public decimal TTPQuyCuoiKy { get { return _TTPQuyCuoiKy; } set { _TTPQuyCuoiKy = value; } }
        public string TTPChiTietNop { get { return _TTPChiTietNop; } set { _TTPChiTietNop = value; } }
        public string TTPThangKT { get { return _TTPThangKT; } set { _TTPThangKT = value; } }
        public string TTPNamKT { get { return _TTPNamKT; } set { _TTPNamKT = value; } }
        public string TTPTaiKhoanLap { get { return _TTPTaiKhoanLap; } set { _TTPTaiKhoanLap = value; } }
        public decimal TTPXoa { get { return _TTPXoa; } set { _TTPXoa = value; } }
        public DateTime TTPNgayXoa { get { return _TTPNgayXoa; } set { _TTPNgayXoa = value; } }
        public decimal TTPDaIn { get { return _TTPDaIn; } set { _TTPDaIn = value; } }

        public string TTPMaTo { get { return _TTPMaTo; } set { _TTPMaTo = value; } }
        public v_TieuChiBC TieuChiBC { get { return _TieuChiBC; } set { _TieuChiBC = value; } }
        public DateTime NgayLV { get { return _NgayLV; } set { _NgayLV = value; } }
        public string ThangLV { get { return _ThangLV; } set { _ThangLV = value; } }
        public string NamLV { get { return _NamLV; } set { _NamLV = value; } }
        public string arrSoCT { get { return _arrSoCT; } set { _arrSoCT = value; } }
        public string TaiKhoanLV { get { return _TaiKhoanLV; } set { _TaiKhoanLV = value; } }
        public string TenMay { get { return _TenMay; } set { _TenMay = value; } }

        /// <summary>
        /// Builds a log label from TTPMaTo alone. For TTPMaTo "T01" it yields "Mã tổ thu phí [T01]
        /// " with a trailing space, and with the default empty code it yields "Mã tổ thu phí [] ".
        /// </summary>
        public string NhatKyChinh
        {
            get
            {
                return "Mã tổ thu phí [" + _TTPMaTo + "] ";
            }
        }
        #endregion //Public properties

        #region Init Class
        public BCToThuPhi() { }

        #endregion //Init Class
        #region enum
        /// <summary>
        /// The members take the values 0 and 1, so a new BCToThuPhi reports TheoNgayLV until
        /// TieuChiBC is set.
        /// </summary>
        public enum v_TieuChiBC
        {
            TheoNgayLV, TheoThangLV,
        }

        #endregion //enum
    }
}
