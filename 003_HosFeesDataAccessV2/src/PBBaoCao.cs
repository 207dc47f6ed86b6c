/*
 * Defines several IEntity property bags; most only store values, and a few derive text from their
 * state. TamUngMatPhieu, NhatKyXoaCT and MienGiamThatThu return fixed title literals, and the last
 * two choose theirs by an enum field. IN_CDTuDoIE and IN_BNNoIE copy columns out of a DataRow when
 * drSelect is assigned, so the row must be set before the copied properties are read. DMQuyenBL
 * keeps current and *Chinh values side by side, and SetNhatKy turns them into TacVu/NoiDung text.
 * GhiNhatKy renders its own TacVu/NoiDung as an INSERT into current.nhatky.
 */
using System;
using System.Data;

namespace HosFees.DataAccessV2
{
    /// <summary>
    /// Tam Ung Mat Phieu
    /// </summary>
    public class TamUngMatPhieu : IEntity
    {
        public string MaBN
        {
            get { return _MaBN; }
            set { _MaBN = value; }
        }
        public string SoID
        {
            get { return _SoID; }
            set { _SoID = value; }
        }
        /// <summary>
        /// TextForm and StrTieuDe are constant literals, and no state of the instance affects them.
        /// </summary>
        public string TextForm { get { return "Bảng kê mất phiếu tạm ứng"; } }

        public string StrTieuDe
        {
            get
            {
                return "BẢNG KÊ MẤT PHIẾU TẠM ỨNG";
            }
        }
        /// <summary>
        /// MaBN and SoID start as empty strings, so reading them before assignment gives "" and not
        /// null.
        /// </summary>
        private string _MaBN = "";
        private string _SoID = "";
        public TamUngMatPhieu()
        {
        }
    }

    /// <summary>
    /// This is a plain settings holder whose only derived member is Loai. Its string fields have no
    /// initializer, so they start as null, unlike the fields of several other classes in this file.
    /// </summary>
    public class IN_BienLaiTuInIE : IEntity
    {
        private v_Loai _vLoai;
        public v_Loai vLoai
        {
            get { return _vLoai; }
            set { _vLoai = value; }
        }
        private string _Reports;
        public string Reports
        {
            get { return _Reports; }
            set { _Reports = value; }
        }
        private string _DienGiai;
        public string DienGiai
        {
            get { return _DienGiai; }
            set { _DienGiai = value; }
        }
        private string _TenMay;
        public string TenMay
        {
            get { return _TenMay; }
            set { _TenMay = value; }
        }
        private string _TenMayW;

        public string TenMayW
        {
            get { return _TenMayW; }
            set { _TenMayW = value; }
        }
        private string _Module;

        public string Module
        {
            get { return _Module; }
            set { _Module = value; }
        }
        /// <summary>
        /// Maps vLoai to a one-character code: TheoCauHinhChung gives "0" and TheoTungMay gives
        /// "1". Only a value cast outside the enum reaches the empty-string branch. Because _vLoai
        /// defaults to TheoCauHinhChung, a new instance returns "0".
        /// </summary>
        public string Loai
        {
            get
            {
                if (_vLoai == v_Loai.TheoCauHinhChung) return "0";
                else if (_vLoai == v_Loai.TheoTungMay) return "1";
                else return "";
            }
        }
        private decimal _NoID;
        public decimal NoID
        {
            get { return _NoID; }
            set { _NoID = value; }
        }
        /// <summary>
        /// The field starts as a new RptCondition, so rptCon is non-null until a caller assigns
        /// null.
        /// </summary>
        private RptCondition _rptCon = new RptCondition();
        public RptCondition rptCon
        {
            get { return _rptCon; }
            set { _rptCon = value; }
        }

        public IN_BienLaiTuInIE()
        {

        }

        #region enum
        /// <summary>
        /// As enum values, TheoCauHinhChung is 0 and TheoTungMay is 1, the same digits Loai returns
        /// as text.
        /// </summary>
        public enum v_Loai { TheoCauHinhChung, TheoTungMay, }
        #endregion //enum
    }

    /// <summary>
    /// Form state for one patient record. The scalar properties are filled either directly or by
    /// assigning drSelect, and IN_CLSIE, IN_ChungTu and rptCon start as new instances.
    /// </summary>
    public class IN_CDTuDoIE : IEntity
    {
        private string _MaBN;
        private string _MaKB;
        private string _MaDV;
        private string _MaDT;
        private string _MaThe;
        private decimal _Tuyen;
        private decimal _Tuoi;
        private decimal _DVTTuoi;
        private DateTime _NgayDK;
        private string _ThangKT;
        private string _NamKT;
        private decimal _TongPS;
        private decimal _PTThu;
        private decimal _TongNo;
        private decimal _Thu;
        private decimal _ConNo;
        private decimal _DaThu;
        private string _SoCTVP;
        private DateTime _NgayCT;
        private string _LoaiXN;
        private string _TaiKhoanGhi;
        private string _TaiKhoanXoa;
        private decimal _Xoa;
        private DateTime _NgayXoa;

        public string MaBN { get { return _MaBN; } set { _MaBN = value; } }
        public string MaKB { get { return _MaKB; } set { _MaKB = value; } }
        public string MaDV { get { return _MaDV; } set { _MaDV = value; } }
        public string MaDT { get { return _MaDT; } set { _MaDT = value; } }
        public string MaThe { get { return _MaThe; } set { _MaThe = value; } }
        public decimal Tuyen { get { return _Tuyen; } set { _Tuyen = value; } }
        public decimal Tuoi { get { return _Tuoi; } set { _Tuoi = value; } }
        public decimal DVTTuoi { get { return _DVTTuoi; } set { _DVTTuoi = value; } }
        public DateTime NgayDK { get { return _NgayDK; } set { _NgayDK = value; } }
        public string ThangKT { get { return _ThangKT; } set { _ThangKT = value; } }
        public string NamKT { get { return _NamKT; } set { _NamKT = value; } }
        public decimal TongPS { get { return _TongPS; } set { _TongPS = value; } }
        public decimal PTThu { get { return _PTThu; } set { _PTThu = value; } }
        public decimal TongNo { get { return _TongNo; } set { _TongNo = value; } }
        public decimal Thu { get { return _Thu; } set { _Thu = value; } }
        public decimal ConNo { get { return _ConNo; } set { _ConNo = value; } }
        public decimal DaThu { get { return _DaThu; } set { _DaThu = value; } }
        public string SoCTVP { get { return _SoCTVP; } set { _SoCTVP = value; } }
        public DateTime NgayCT { get { return _NgayCT; } set { _NgayCT = value; } }
        public string LoaiXN { get { return _LoaiXN; } set { _LoaiXN = value; } }
        public string TaiKhoanGhi { get { return _TaiKhoanGhi; } set { _TaiKhoanGhi = value; } }
        public string TaiKhoanXoa { get { return _TaiKhoanXoa; } set { _TaiKhoanXoa = value; } }
        public decimal Xoa { get { return _Xoa; } set { _Xoa = value; } }
        public DateTime NgayXoa { get { return _NgayXoa; } set { _NgayXoa = value; } }

        private DataRow _drSelect;
        /// <summary>
        /// Assigning a row copies selected columns into the backing fields. Reading drSelect only
        /// returns the stored row, so later edits to that row do not reach the fields until the row
        /// is assigned again.
        /// </summary>
        public DataRow drSelect
        {
            get { return _drSelect; }
            set
            {
                _drSelect = value;
                // Only MaBN, MaKB, MaDV, MaDT, MaThe, Tuoi, DVTTuoi, NgayDK, TongPS, PTThu,
                // TongNo, DaThu, ThangKT, NamKT, HoLot and Ten are copied. Tuyen, Thu, ConNo,
                // SoCTVP, NgayCT and the remaining fields keep whatever they held before. Each
                // named column must exist in the row's table, since the DataRow indexer throws for
                // an unknown column name.
                if (_drSelect != null)
                {
                    // A DBNull cell gives "" because DBNull.ToString() returns the empty string;
                    // the ?? "" only matters for a null reference.
                    _MaBN = _drSelect["mabn"]?.ToString()??"";
                    _MaKB = _drSelect["makb"]?.ToString()??"";
                    _MaDV = _drSelect["madv"]?.ToString() ?? "";
                    _MaDT = _drSelect["madt"]?.ToString() ?? "";
                    _MaThe = _drSelect["mathe"]?.ToString() ?? "";
                    _Tuoi =  Ctrl.Number.ToDecimal( _drSelect["tuoi"]);
                    _DVTTuoi = Ctrl.Number.ToDecimal( _drSelect["dvttuoi"]);
                    // Convert.ToDateTime throws when ngaydk holds DBNull or text it cannot parse.
                    // That stops the setter after _drSelect and the earlier fields have already
                    // been assigned.
                    _NgayDK = Convert.ToDateTime(_drSelect["ngaydk"]);
                    _TongPS = Ctrl.Number.ToDecimal( _drSelect["tongps"]);
                    _PTThu = Ctrl.Number.ToDecimal( _drSelect["ptthu"]);
                    _TongNo = Ctrl.Number.ToDecimal( _drSelect["tongno"]);
                    _DaThu = Ctrl.Number.ToDecimal( _drSelect["dathu"]);
                    _ThangKT = _drSelect["thangkt"]?.ToString() ?? "";
                    _NamKT = _drSelect["namkt"]?.ToString() ?? "";
                    _HoLot = _drSelect["holot"]?.ToString() ?? "";
                    _Ten = _drSelect["ten"]?.ToString() ?? "";
                }
                else
                {
                    // Passes the current values of the properties in an array; what
                    // Ctrl.TextV2.Set does with them is defined there, and the backing fields are
                    // then set to empty strings here.
                    Ctrl.TextV2.Set(new string[] { MaBN, MaKB, HoLot, Ten }, "");
                    // Only these four fields are reset. MaDV, MaDT, MaThe and the numeric and date
                    // fields keep their last values after drSelect is set to null.
                    _MaBN = _MaKB = _HoLot = _Ten = "";
                }
            }
        }
        /// <summary>
        /// IN_CLSIE and IN_ChungTu are created eagerly, so both properties are non-null on a new
        /// instance.
        /// </summary>
        private CanLamSang _IN_CLSIE = new CanLamSang();


        private RptCondition _rptCon = new RptCondition();
        public RptCondition rptCon { get { return _rptCon; } set { _rptCon = value; } }

        private string _cond_KhoCLS;
        public string cond_KhoCLS { get { return _cond_KhoCLS; } set { _cond_KhoCLS = value; } }

        private string _HoLot;
        private string _Ten;
        public string HoLot { get { return _HoLot; } set { _HoLot = value; } }
        public string Ten { get { return _Ten; } set { _Ten = value; } }

        public CanLamSang IN_CLSIE { get { return _IN_CLSIE; } set { _IN_CLSIE = value; } }
        private ChungTu _IN_ChungTu = new ChungTu();
        public ChungTu IN_ChungTu { get { return _IN_ChungTu; } set { _IN_ChungTu = value; } }

        /// <summary>
        /// StatusForm defaults to Them, the first v_StatusForm member, until it is set.
        /// </summary>
        private v_StatusForm _StatusForm;
        public v_StatusForm StatusForm { get { return _StatusForm; } set { _StatusForm = value; } }

        public IN_CDTuDoIE()
        {
        }
        public enum v_StatusForm
        {
            Them, Chinh, Xoa,
        }
    }
    /// <summary>
    /// Has the same fields and drSelect behaviour as IN_CDTuDoIE, plus a DataTable slot and
    /// cond_NgayLV. It has no StatusForm and no nested entity objects.
    /// </summary>
    public class IN_BNNoIE : IEntity
    {
        private string _MaBN;
        private string _MaKB;
        private string _MaDV;
        private string _MaDT;
        private string _MaThe;
        private decimal _Tuyen;
        private decimal _Tuoi;
        private decimal _DVTTuoi;
        private DateTime _NgayDK;
        private string _ThangKT;
        private string _NamKT;
        private decimal _TongPS;
        private decimal _PTThu;
        private decimal _TongNo;
        private decimal _Thu;
        private decimal _ConNo;
        private decimal _DaThu;
        private string _SoCTVP;
        private DateTime _NgayCT;
        private string _LoaiXN;
        private string _TaiKhoanGhi;
        private string _TaiKhoanXoa;
        private decimal _Xoa;
        private DateTime _NgayXoa;

        public string MaBN { get { return _MaBN; } set { _MaBN = value; } }
        public string MaKB { get { return _MaKB; } set { _MaKB = value; } }
        public string MaDV { get { return _MaDV; } set { _MaDV = value; } }
        public string MaDT { get { return _MaDT; } set { _MaDT = value; } }
        public string MaThe { get { return _MaThe; } set { _MaThe = value; } }
        public decimal Tuyen { get { return _Tuyen; } set { _Tuyen = value; } }
        public decimal Tuoi { get { return _Tuoi; } set { _Tuoi = value; } }
        public decimal DVTTuoi { get { return _DVTTuoi; } set { _DVTTuoi = value; } }
        public DateTime NgayDK { get { return _NgayDK; } set { _NgayDK = value; } }
        public string ThangKT { get { return _ThangKT; } set { _ThangKT = value; } }
        public string NamKT { get { return _NamKT; } set { _NamKT = value; } }
        public decimal TongPS { get { return _TongPS; } set { _TongPS = value; } }
        public decimal PTThu { get { return _PTThu; } set { _PTThu = value; } }
        public decimal TongNo { get { return _TongNo; } set { _TongNo = value; } }
        public decimal Thu { get { return _Thu; } set { _Thu = value; } }
        public decimal ConNo { get { return _ConNo; } set { _ConNo = value; } }
        public decimal DaThu { get { return _DaThu; } set { _DaThu = value; } }
        public string SoCTVP { get { return _SoCTVP; } set { _SoCTVP = value; } }
        public DateTime NgayCT { get { return _NgayCT; } set { _NgayCT = value; } }
        public string LoaiXN { get { return _LoaiXN; } set { _LoaiXN = value; } }
        public string TaiKhoanGhi { get { return _TaiKhoanGhi; } set { _TaiKhoanGhi = value; } }
        public string TaiKhoanXoa { get { return _TaiKhoanXoa; } set { _TaiKhoanXoa = value; } }
        public decimal Xoa { get { return _Xoa; } set { _Xoa = value; } }
        public DateTime NgayXoa { get { return _NgayXoa; } set { _NgayXoa = value; } }

        private DataTable _dtBenhNhanNo;
        public DataTable dtBenhNhanNo { get { return _dtBenhNhanNo; } set { _dtBenhNhanNo = value; } }

        private DataRow _drSelect;
        /// <summary>
        /// Copies the same sixteen columns as IN_CDTuDoIE.drSelect, under the same rules. Fields
        /// that are not copied keep their old values, DBNull text becomes "", and a DBNull or
        /// unparsable ngaydk makes Convert.ToDateTime throw partway through.
        /// </summary>
        public DataRow drSelect
        {
            get { return _drSelect; }
            set
            {
                _drSelect = value;
                if (_drSelect != null)
                {
                    _MaBN = _drSelect["mabn"]?.ToString() ?? "";
                    _MaKB = _drSelect["makb"]?.ToString() ?? "";
                    _MaDV = _drSelect["madv"]?.ToString() ?? "";
                    _MaDT = _drSelect["madt"]?.ToString() ?? "";
                    _MaThe = _drSelect["mathe"]?.ToString() ?? "";
                    _Tuoi =  Ctrl.Number.ToDecimal( _drSelect["tuoi"]);
                    _DVTTuoi = Ctrl.Number.ToDecimal( _drSelect["dvttuoi"]);
                    _NgayDK = Convert.ToDateTime(_drSelect["ngaydk"]);
                    _TongPS = Ctrl.Number.ToDecimal( _drSelect["tongps"]);
                    _PTThu = Ctrl.Number.ToDecimal( _drSelect["ptthu"]);
                    _TongNo = Ctrl.Number.ToDecimal( _drSelect["tongno"]);
                    _DaThu = Ctrl.Number.ToDecimal( _drSelect["dathu"]);
                    _ThangKT = _drSelect["thangkt"]?.ToString() ?? "";
                    _NamKT = _drSelect["namkt"]?.ToString() ?? "";
                    _HoLot = _drSelect["holot"]?.ToString() ?? "";
                    _Ten = _drSelect["ten"]?.ToString() ?? "";
                }
                else
                {
                    // Clearing works as in IN_CDTuDoIE: the four name and code fields become ""
                    // and the rest keep their values.
                    Ctrl.TextV2.Set(new string[] { MaBN, MaKB, HoLot, Ten }, "");
                    _MaBN = _MaKB = _HoLot = _Ten = "";
                }
            }
        }

        /// <summary>
        /// cond_NgayLV has no initializer, so it reads DateTime.MinValue until assigned.
        /// </summary>
        private DateTime _cond_NgayLV;
        public DateTime cond_NgayLV
        {
            get { return _cond_NgayLV; }
            set { _cond_NgayLV = value; }
        }


        private RptCondition _rptCon = new RptCondition();
        public RptCondition rptCon { get { return _rptCon; } set { _rptCon = value; } }

        private string _HoLot;
        private string _Ten;
        public string HoLot { get { return _HoLot; } set { _HoLot = value; } }
        public string Ten { get { return _Ten; } set { _Ten = value; } }

        public IN_BNNoIE()
        {

        }
    }

    /// <summary>
    /// Carries the account, machine, task and content of one log entry and renders them as SQL
    /// text; the class runs nothing itself.
    /// </summary>
    public class GhiNhatKy : IEntity
    {
        #region Private index
        private string _TaiKhoanLV = "";
        private string _TenMay = "";
        private string _TacVu = "";
        private string _NoiDung = "";
        #endregion //Private index

        #region Public properties
        public string TaiKhoanLV { get { return _TaiKhoanLV; } set { _TaiKhoanLV = value; } }
        public string TenMay { get { return _TenMay; } set { _TenMay = value; } }
        public string TacVu { get { return _TacVu; } set { _TacVu = value; } }
        public string NoiDung { get { return _NoiDung; } set { _NoiDung = value; } }
        #endregion //Public properties

        #region GetSQL
        /// <summary>
        /// Returns "" when TacVu is empty, so an empty task yields no statement at all. Otherwise
        /// the text begins with ";" so it can follow an existing statement in one batch. For
        /// example, TaiKhoanLV "a", TenMay "m", TacVu "t" and NoiDung "x" give "; INSERT INTO
        /// current.nhatky ... VALUES ('a',current_timestamp,'m','t','4', 'x', '')" with extra
        /// padding spaces.
        /// </summary>
        public string GetSQLNhatKy
        {
            get
            {
                string result = "";
                if (_TacVu != "")
                {
                    result = result + ";";
                    result = result + " INSERT INTO current.nhatky ";
                    result = result + "           (taikhoan, ngaygio, tenmay, tacvu, module, noidung, hoadon) ";
                    result = result + " VALUES    ";
                    // ngaygio comes from the database's current_timestamp. The module column is
                    // always the literal '4', and hoadon is always an empty string.
                    result = result + "           ('" + SqlText(_TaiKhoanLV) + "',current_timestamp,'" + SqlText(_TenMay) + "','" + SqlText(_TacVu) + "','4',";
                    result = result + "            '" + SqlText(_NoiDung) + "', '') ";
                }
                return result;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside one SQL string literal; for example,
        /// a'b becomes a''b. A null value becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        #endregion //GetSQL

        #region Init Class
        public GhiNhatKy()
        {

        }
        #endregion //Init Class
    }

    /// <summary>
    /// Stores TaiKhoan, TenNV and a v_LoaiXoaCT choice. The backing fields are public, so they can
    /// be read and set with or without the properties.
    /// </summary>
    public class NhatKyXoaCT : IEntity
    {
        #region Private index
        public string _TaiKhoan = "";
        public string _TenNV = "";

        public v_LoaiXoaCT _vLoaiXoaCT;
        #endregion //Private index

        #region Public properties
        public v_LoaiXoaCT vLoaiXoaCT
        {
            get { return _vLoaiXoaCT; }
            set { _vLoaiXoaCT = value; }
        }
        public string TaiKhoan { get { return _TaiKhoan; } set { _TaiKhoan = value; } }
        public string TenNV { get { return _TenNV; } set { _TenNV = value; } }

        public string TextForm { get { return "Nhật ký xóa chứng từ"; } }

        /// <summary>
        /// Picks one fixed title literal for each v_LoaiXoaCT member. A value outside the three
        /// members falls to default and returns "". A new instance holds PhieuThu, so it returns
        /// the first title.
        /// </summary>
        public string StrTieuDe
        {
            get
            {
                string result = "";
                switch (_vLoaiXoaCT)
                {
                    case v_LoaiXoaCT.PhieuThu:
                        result = "BẢNG KÊ XÓA PHIẾU THU";
                        break;
                    case v_LoaiXoaCT.TamUng:
                        result = "BẢNG KÊ XÓA PHIẾU TẠM ỨNG";
                        break;
                    case v_LoaiXoaCT.PhieuChi:
                        result = "BẢNG KÊ XÓA PHIẾU CHI";
                        break;
                    default:
                        break;
                }

                return result;
            }
        }



        #endregion //Public properties

        #region enum
        public enum v_LoaiXoaCT
        {
            PhieuThu, TamUng, PhieuChi
        }
        #endregion //enum
    }

    /// <summary>
    /// Keeps two copies of a book's fields, the plain ones and the *Chinh ones. SetNhatKy compares
    /// the two for the Chinh task and writes its result into TacVu and NoiDung, overwriting
    /// anything set through those properties.
    /// </summary>
    public class DMQuyenBL : IEntity
    {

        private v_LoaiBL _EnumLoaiBL;
        private v_TacVu _EnumTacVu;

        public v_LoaiBL EnumLoaiBL { get { return _EnumLoaiBL; } set { _EnumLoaiBL = value; } }
        public v_TacVu EnumTacVu { get { return _EnumTacVu; } set { _EnumTacVu = value; } }
        private string _KyHieu = "";
        private string _Quyen = "";
        private string _TuSo = "";
        private string _DenSo = "";
        private string _SoHienTai = "";
        private string _TenLoaiBL = "";
        /// <summary>
        /// _LoaiBL is an int separate from EnumLoaiBL, and nothing in this class keeps the two in
        /// step.
        /// </summary>
        private int _LoaiBL = 0;

        private string _TenMay = "";
        private string _TaiKhoan = "";
        private string _TacVu = "";
        private string _NoiDung = "";

        private string _KyHieuChinh = "";
        private string _QuyenChinh = "";
        private string _TuSoChinh = "";
        private string _DenSoChinh = "";
        private string _SoHienTaiChinh = "";
        private string _TenLoaiBLChinh = "";
        private int _LoaiBLChinh = 0;

        public string KyHieu { get { return _KyHieu; } set { _KyHieu = value; } }
        public string Quyen { get { return _Quyen; } set { _Quyen = value; } }
        public string TuSo { get { return _TuSo; } set { _TuSo = value; } }
        public string DenSo { get { return _DenSo; } set { _DenSo = value; } }
        public string SoHienTai { get { return _SoHienTai; } set { _SoHienTai = value; } }
        public string TenLoaiBL { get { return _TenLoaiBL; } set { _TenLoaiBL = value; } }
        public int LoaiBL { get { return _LoaiBL; } set { _LoaiBL = value; } }
        public string TenMay { get { return _TenMay; } set { _TenMay = value; } }
        public string TaiKhoan { get { return _TaiKhoan; } set { _TaiKhoan = value; } }
        public string TacVu { get { return _TacVu; } set { _TacVu = value; } }
        public string NoiDung { get { return _NoiDung; } set { _NoiDung = value; } }

        public string KyHieuChinh { get { return _KyHieuChinh; } set { _KyHieuChinh = value; } }
        public string QuyenChinh { get { return _QuyenChinh; } set { _QuyenChinh = value; } }
        public string TuSoChinh { get { return _TuSoChinh; } set { _TuSoChinh = value; } }
        public string DenSoChinh { get { return _DenSoChinh; } set { _DenSoChinh = value; } }
        public string SoHienTaiChinh { get { return _SoHienTaiChinh; } set { _SoHienTaiChinh = value; } }
        public string TenLoaiBLChinh { get { return _TenLoaiBLChinh; } set { _TenLoaiBLChinh = value; } }
        public int LoaiBLChinh { get { return _LoaiBLChinh; } set { _LoaiBLChinh = value; } }

        /// <summary>
        /// Maps one of four literal type names to 0..3, in the order of the first four v_LoaiBL
        /// members. Any other text, including null or a name that differs in case or spelling, also
        /// returns 0. A result of 0 therefore cannot tell "Biên lai" apart from unknown input.
        /// </summary>
        public int GetLoaiBL(string pTenLoai)
        {
            int result = 0;
            if (pTenLoai == "Biên lai") result = 0;
            else if (pTenLoai == "Hóa đơn") result = 1;
            else if (pTenLoai == "Tạm ứng") result = 2;
            else if (pTenLoai == "Hoàn ứng") result = 3;
            else result = 0;
            return result;
        }

        /// <summary>
        /// Applies the same mapping as GetLoaiBL(string) to the TenLoaiBL field. It returns the
        /// number without storing it in LoaiBL.
        /// </summary>
        public int GetLoaiBL()
        {
            int result = 0;
            if (_TenLoaiBL == "Biên lai") result = 0;
            else if (_TenLoaiBL == "Hóa đơn") result = 1;
            else if (_TenLoaiBL == "Tạm ứng") result = 2;
            else if (_TenLoaiBL == "Hoàn ứng") result = 3;
            else result = 0;
            return result;
        }

        /// <summary>
        /// Clears only the current book fields. The *Chinh copies, TenMay, TaiKhoan, TacVu, NoiDung
        /// and both enum fields keep their values.
        /// </summary>
        public void SetNull()
        {
            _KyHieu = "";
            _Quyen = "";
            _TuSo = "";
            _DenSo = "";
            _SoHienTai = "";
            _TenLoaiBL = "";
            _LoaiBL = 0;
        }
        /// <summary>
        /// Builds the log task name and content from EnumTacVu and the fields. For Chinh, each
        /// field shows its *Chinh value, followed by "-&gt;" and the current value only when the
        /// two differ. Xoa, NgungSuDung, SuDungLai and Them list the current values under the same
        /// labels and differ only in TacVu.
        /// </summary>
        public void SetNhatKy()
        {
            // These locals shadow the TacVu and NoiDung properties, and the results reach the
            // fields only at the end. An enum value that matches no case therefore sets both
            // fields to "".
            string TacVu = "";
            string NoiDung = "";
            switch (_EnumTacVu)
            {
                case v_TacVu.Chinh:
                    TacVu = "Chỉnh quyển biên lai";
                    NoiDung = "";
                    // Example: QuyenChinh "01" and Quyen "02", with every other pair equal and
                    // KyHieu "AA", gives "Quyển [01->02]. Ký hiệu [AA]. ..." and ends with "]"
                    // after the Loại part.
                    NoiDung = NoiDung + "Quyển [" + QuyenChinh;
                    if (Quyen != QuyenChinh)
                    {
                        NoiDung = NoiDung + "->" + Quyen;
                    }

                    NoiDung = NoiDung + "]. Ký hiệu [" + KyHieuChinh;
                    if (KyHieu != KyHieuChinh)
                    {
                        NoiDung = NoiDung + "->" + KyHieu;
                    }

                    NoiDung = NoiDung + "]. Từ số [" + TuSoChinh;
                    if (TuSo != TuSoChinh)
                    {
                        NoiDung = NoiDung + "->" + TuSo;
                    }

                    NoiDung = NoiDung + "]. Đến số [" + DenSoChinh;
                    if (DenSo != DenSoChinh)
                    {
                        NoiDung = NoiDung + "->" + DenSo;
                    }

                    NoiDung = NoiDung + "]. Loại [" + TenLoaiBLChinh;
                    if (TenLoaiBL != TenLoaiBLChinh)
                    {
                        NoiDung = NoiDung + "->" + TenLoaiBL;
                    }
                    NoiDung = NoiDung + "]";
                    // If no pair differed, the text has no arrow, so NoiDung is emptied while
                    // TacVu stays set. An edit that changed nothing produces an empty content
                    // string.
                    if (NoiDung.Contains("->") == false) NoiDung = "";
                    break;

                case v_TacVu.Xoa:
                    TacVu = "Xóa quyển biên lai";
                    NoiDung = "";
                    NoiDung = NoiDung + "Quyển: " + Quyen;
                    NoiDung = NoiDung + ". Ký hiệu: " + KyHieu;
                    NoiDung = NoiDung + ". Từ số: " + TuSo;
                    NoiDung = NoiDung + ". Đến số: " + DenSo;
                    NoiDung = NoiDung + ". Loại: " + TenLoaiBL;
                    break;

                case v_TacVu.NgungSuDung:
                    TacVu = "Ngưng sử dụng quyển biên lai";
                    NoiDung = "";
                    NoiDung = NoiDung + "Quyển: " + Quyen;
                    NoiDung = NoiDung + ". Ký hiệu: " + KyHieu;
                    NoiDung = NoiDung + ". Từ số: " + TuSo;
                    NoiDung = NoiDung + ". Đến số: " + DenSo;
                    NoiDung = NoiDung + ". Loại: " + TenLoaiBL;
                    break;
                case v_TacVu.SuDungLai:
                    TacVu = "Sử dụng lại quyển biên lai";
                    NoiDung = "";
                    NoiDung = NoiDung + "Quyển: " + Quyen;
                    NoiDung = NoiDung + ". Ký hiệu: " + KyHieu;
                    NoiDung = NoiDung + ". Từ số: " + TuSo;
                    NoiDung = NoiDung + ". Đến số: " + DenSo;
                    NoiDung = NoiDung + ". Loại: " + TenLoaiBL;
                    break;
                case v_TacVu.Them:
                    TacVu = "Thêm quyển biên lai";
                    NoiDung = "";
                    NoiDung = NoiDung + "Quyển: " + Quyen;
                    NoiDung = NoiDung + ". Ký hiệu: " + KyHieu;
                    NoiDung = NoiDung + ". Từ số: " + TuSo;
                    NoiDung = NoiDung + ". Đến số: " + DenSo;
                    NoiDung = NoiDung + ". Loại: " + TenLoaiBL;
                    break;
            }
            _TacVu = TacVu;
            _NoiDung = NoiDung;
        }
        #region enum
        /// <summary>
        /// v_LoaiBL has seven members, three more than GetLoaiBL can return; BienLai through
        /// HoanUng have the values 0 through 3.
        /// </summary>
        public enum v_LoaiBL { BienLai, HoaDon, TamUng, HoanUng, BienLaiTong, PhieuThuNB, TatCa }
        public enum v_TacVu { Chinh, Xoa, NgungSuDung, SuDungLai, Them }
        #endregion //enum
    }
    public class MienGiamThatThu : IEntity
    {
        private v_Form _vForm;
        public v_Form vForm { get { return _vForm; } set { _vForm = value; } }
        /// <summary>
        /// Returns the MienGiam literal only for v_Form.MienGiam and the ThatThu literal for every
        /// other value, including casts outside the enum.
        /// </summary>
        public string strForm
        {
            get
            {
                if (_vForm == v_Form.MienGiam) return "Miễn giảm";
                else return "Thất thu";
            }
        }

        private v_TheoNgay _vTheoNgay;
        public v_TheoNgay vTheoNgay { get { return _vTheoNgay; } set { _vTheoNgay = value; } }
        #region enum
        public enum v_Form { MienGiam, ThatThu }
        /// <summary>
        /// Both enums default to their first members, so a new instance has MienGiam and
        /// TheoNgayRaVien.
        /// </summary>
        public enum v_TheoNgay { TheoNgayRaVien, TheoNgayLap }
        #endregion //enum
    }
    /// <summary>
    /// Pairs TaiKhoan and TenMay, both of which start as empty strings instead of null.
    /// </summary>
    public class NguoiLapBC : IEntity
    {
        #region Private index
        private string _TaiKhoan = "";
        private string _TenMay = "";
        #endregion //Private index
        #region Public properties
        public string TaiKhoan { get { return _TaiKhoan; } set { _TaiKhoan = value; } }
        public string TenMay { get { return _TenMay; } set { _TenMay = value; } }
        #endregion //Public properties
        public NguoiLapBC()
        {
        }
    }
}
