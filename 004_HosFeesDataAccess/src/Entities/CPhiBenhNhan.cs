/*
 * Holds the inputs, settings and running money totals for one CPhiBenhNhan record, together with
 * child objects (ChungTuV2, ThuocV2, CanLamSangV2, CongNoV3, CNMienGiam, TamUng, ThemSoCT,
 * DsBenhNhan) that field initializers create before any constructor body runs. Most field-backed
 * setters OR a "value differs" test into a shared isChanged flag that IsChanged exposes, and most
 * string getters turn null into "" and trim trailing whitespace. A few setters push values into
 * children: Tuyen into ThuocV2, HDThuDichVu_PS into ChungTuV2. The htThamSo Hashtable is read by
 * the dtDsBenhNhan setter and by setConTheoThang, so it has to be assigned before either is used.
 * setConTheoThang builds month-by-month query condition text, and CalNguonkhac adds amounts from a
 * DataTable onto Bntra_Nguonkhac.
 */
using OTH.Common;
using OTH.Common.Gas;
using System;
using System.Collections;
using System.Data;

namespace HosFees.DataAccess.Entities
{
    public class CPhiBenhNhan : IEntity
    {
        /// <summary>
        /// These eight string auto-properties start as "" and only store values; unlike the
        /// field-backed strings further down, they neither trim nor touch isChanged.
        /// </summary>
        public string diachi { get; set; } = "";
        public string ngaysinhStr { get; set; } = "";
        public string donvi { get; set; } = "";
        public string doituong { get; set; } = "";
        public string dienthoai { get; set; } = "";
        public string ngaymienct_ketthuc { get; set; } = "";
        public string ngaymienct_bh2 { get; set; } = "";
        public string ngaymienct_ketthuc_bh2 { get; set; } = "";

        public DataRow drChungTuSelect { get; set; } = null;

        /// <summary>
        /// Change flag behind IsChanged. Both constructors set it to true, and setters only OR
        /// differences into it, so within this class it is never set back to false.
        /// </summary>
        private bool isChanged;

        /// <summary>
        /// htThamSo stays null here, so an htThamSo lookup in the dtDsBenhNhan setter (table with
        /// rows) or in setConTheoThang (past its first test) throws until Htthamso is assigned;
        /// v_frm stays 0, which equals (int)StatusEnum.Xem.
        /// </summary>
        public CPhiBenhNhan()
        {
            this.isChanged = true;
        }

        /// <summary>
        /// Writes the backing fields directly, so no setter logic runs: ChungTuV2.TachHD_PS is not
        /// updated from bHDThuDichVu_PS and ThuocV2.benhnhanTuyen is not touched. The last four
        /// parameters default to "" so callers may omit them.
        /// </summary>
        public CPhiBenhNhan(string mabn, string makb, string maba, decimal ptthu, string macc, decimal tienthu_ktc, decimal psvanchuyen, decimal tienthu, int v_frm, string thangkt, string namkt, Hashtable htThamSo, DateTime ngaylv, string soctvpSelect, int dtbhyt, string maquocgia, string thangvv, string namvv, string thangrv, string namrv, string taikhoanlv, DateTime ngaykcb_cuoi, bool bHDThuDichVu_PS, string pay_pan = "", string ngaymienct="",string thanglv="",string namlv="")
        {
            this.isChanged = true;
            this.mabn = mabn;
            this.makb = makb;
            this.maba = maba;
            this.ptthu = ptthu;
            this.macc = macc;
            this.tienthu_ktc = tienthu_ktc;
            this.psvanchuyen = psvanchuyen;
            this.tienthu = tienthu;
            this.v_frm = v_frm;
            this.thangkt = thangkt;
            this.namkt = namkt;
            this.htThamSo = htThamSo;
            this.ngaylv = ngaylv;
            this.soctvpSelect = soctvpSelect;
            this.dtbhyt = dtbhyt;
            this._MaQuocGia = maquocgia;
            this._ThangVV = thangvv;
            this._NamVV = namvv;
            this._ThangRV = thangrv;
            this._NamRV = namrv;
            this._TaiKhoanLV = taikhoanlv;
            this._NgayKCB_Cuoi = ngaykcb_cuoi;
            this._HDThuDichVu_PS = bHDThuDichVu_PS;
            this.pay_pan = pay_pan;
            this.ngaymienct = ngaymienct;
            // ThangLV and NamLV are plain auto-properties, so these two go through their setters
            // without affecting isChanged.
            ThangLV = thanglv;
            NamLV = namlv;
        }

        public String ThangLV { get; set; } = "";

        public String NamLV { get; set; } = "";

        /// <summary>
        /// Prefers ThangLV; when that is empty it falls back to the trimmed Thangkt, e.g. ThangLV
        /// "" and thangkt "05 " give "05". The year method below follows the same rule with NamLV
        /// and Namkt.
        /// </summary>
        public String loadThemCT_GetThangKT()
        {
            return ThangLV.IsEmpty() ? this.Thangkt : ThangLV;
        }
        public String loadThemCT_GetNamKT()
        {
            return NamLV.IsEmpty() ? this.Namkt : NamLV;
        }

        #region IEntity Members

        /// <summary>
        /// Read-only view of isChanged; the class offers no way to clear it.
        /// </summary>
        public bool IsChanged
        {
            get { return this.isChanged; }
        }

        #endregion

        /// <summary>
        /// Numeric form mode. It is stored apart from v_frmStatus, so setting V_frm does not change
        /// V_frmStatus and vice versa.
        /// </summary>
        private int v_frm;

        /// <summary>
        /// Members take implicit values counting up from 0, so Xem is 0. setConTheoThang compares
        /// the int v_frm with (int)StatusEnum.Xem, which means inserting or reordering members
        /// above Xem would change that check.
        /// </summary>
        public enum StatusEnum
        {
            Xem,
            Them,
            ThemLDanh_NoLDanh,
            ThemDVu,
            ThemCLSKhongThanh,
            ThemThuocNT,
            ThemDVuOnly,
            ThemLDanh_LDanh,
            ThemDVu_1_0_DVu,
            ThemDVu_1_0_NoDVu,
            ThemDVu_2_0_DVu,
            ThemDVu_2_0_NoDVu,
            ThemDVu_3_0_DVu,
            ThemDVu_3_0_NoDVu,
            ThemDVu_4_0_DVu,
            ThemDVu_4_0_NoDVu,
            ThemDVu_1_1_DVu,
            ThemDVu_1_1_NoDVu,
            ThemDVu_2_1_DVu,
            ThemDVu_2_1_NoDVu,
            ThemDVu_3_1_DVu,
            ThemDVu_3_1_NoDVu,
            Chinh,
            ChinhLDanh,
            ChinhDVu,
            ChinhCLSKhongThanh,
            ChinhThuocNT,
            ChinhDVuOnly,
            ChinhDVu_1_0_DVu,
            ChinhDVu_1_0_NoDVu,
            ChinhDVu_2_0_DVu,
            ChinhDVu_2_0_NoDVu,
            ChinhDVu_3_0_DVu,
            ChinhDVu_3_0_NoDVu,
            ChinhDVu_4_0_DVu,
            ChinhDVu_4_0_NoDVu,
            ChinhDVu_1_1_DVu,
            ChinhDVu_1_1_NoDVu,
            ChinhDVu_2_1_DVu,
            ChinhDVu_2_1_NoDVu,
            ChinhDVu_3_1_DVu,
            ChinhDVu_3_1_NoDVu,
            XoaDVu,
            None,
        }

        public int V_frm
        {
            get { return this.v_frm; }
            // Pattern shared by most setters: isChanged becomes true if the new value differs and
            // is never turned off here, e.g. setting 2 over 2 leaves the flag as it was, setting 3
            // over 2 sets it.
            set { this.isChanged |= (this.v_frm != value); this.v_frm = value; }
        }

        private CPhiBenhNhan.StatusEnum v_frmStatus;

        public CPhiBenhNhan.StatusEnum V_frmStatus
        {
            get { return this.v_frmStatus; }
            set { this.isChanged |= (this.v_frmStatus != value); this.v_frmStatus = value; }
        }

        public enum LoaiBN
        {
            BinhThuong,
            BanLe,
            ToaXuatVien
        }

        /// <summary>
        /// Unlike most fields, assigning through v_LoaiBN does not touch isChanged.
        /// </summary>
        private CPhiBenhNhan.LoaiBN _LoaiBN;

        public CPhiBenhNhan.LoaiBN v_LoaiBN
        {
            get { return this._LoaiBN; }
            set { this._LoaiBN = value; }
        }

        private string loai;

        public string Loai
        {
            // TrimEnd with an empty char array removes trailing whitespace, so "pt  " reads as
            // "pt" and a null field reads as "". Leading whitespace is kept.
            get { return this.loai != null ? this.loai.TrimEnd(new char[0]) : string.Empty; }
            // The setter compares the raw, untrimmed value, so writing "pt " over "pt" marks a
            // change even though the getter returns the same text.
            set { this.isChanged |= this.loai != value; this.loai = value; }
        }

        /// <summary>
        /// Maps the trimmed Loai code to a fixed code string by exact, case-sensitive comparison;
        /// "pt" gives "18", "PT" or any code not listed gives "".
        /// </summary>
        public string Sttloai
        {
            get {
                if (Loai == "pt")
                    return "18";
                else if (Loai == "pc")
                    return "17";
                else if (Loai == "tu")
                    return "19"; //Tạm ứng
                else if (Loai == "ttu")
                    return "20"; //trả trước
                else if (Loai == "ttd")
                    return "22";
                else
                    return "";
            }
        }

        private string tenmay;

        public string Tenmay
        {
            get { return this.tenmay != null ? this.tenmay.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.tenmay != value; this.tenmay = value; }
        }

        private string mabn;

        public string Mabn
        {
            get { return this.mabn != null ? this.mabn.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.mabn != value; this.mabn = value; }
        }

        private string pay_pan;

        public string Pay_pan
        {
            get { return this.pay_pan != null ? this.pay_pan.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.pay_pan != value; this.pay_pan = value; }
        }

        private string ngaymienct;

        public string Ngaymienct
        {
            get { return this.ngaymienct != null ? this.ngaymienct.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.ngaymienct != value; this.ngaymienct = value; }
        }

        private string makb;

        public string Makb
        {
            get { return this.makb != null ? this.makb.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.makb != value; this.makb = value; }
        }

        private string maba;

        public string Maba
        {
            get { return this.maba != null ? this.maba.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.maba != value; this.maba = value; }
        }

        private DateTime ngaylv;

        public DateTime Ngaylv
        {
            get { return this.ngaylv; }
            set { this.isChanged |= this.ngaylv != value; this.ngaylv = value; }
        }

        private string thangkt;

        public string Thangkt
        {
            get { return this.thangkt != null ? this.thangkt.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.thangkt != value; this.thangkt = value; }
        }

        private string namkt;

        public string Namkt
        {
            get { return this.namkt != null ? this.namkt.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.namkt != value; this.namkt = value; }
        }

        private string _MaQuocGia;
        public string MaQuocGia
        {
            get { return this._MaQuocGia != null ? this._MaQuocGia.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this._MaQuocGia != value; this._MaQuocGia = value; }
        }

        private decimal ptthu;

        public decimal Ptthu
        {
            get { return this.ptthu; }
            set { this.isChanged |= this.ptthu != value; this.ptthu = value; }
        }

        private string macc;

        public string Macc
        {
            get { return this.macc != null ? this.macc.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.macc != value; this.macc = value; }
        }

        private decimal tienthu_ktc;

        public decimal Tienthu_ktc
        {
            get { return this.tienthu_ktc; }
            set { this.isChanged |= this.tienthu_ktc != value; this.tienthu_ktc = value; }
        }

        private decimal psvanchuyen;

        public decimal Psvanchuyen
        {
            get { return this.psvanchuyen; }
            set { this.isChanged |= this.psvanchuyen != value; this.psvanchuyen = value; }
        }

        private decimal tienthu;

        public decimal Tienthu
        {
            get { return this.tienthu; }
            set { this.isChanged |= this.tienthu != value; this.tienthu = value; }
        }

        private decimal calptthu;

        public decimal Calptthu
        {
            get { return this.calptthu; }
            set { this.isChanged |= this.calptthu != value; this.calptthu = value; }
        }
        private decimal calptthu_bh2;

        public decimal Calptthu_BH2
        {
            get { return this.calptthu_bh2; }
            set { this.isChanged |= this.calptthu_bh2 != value; this.calptthu_bh2 = value; }
        }

        private decimal tongcp;

        public decimal Tongcp
        {
            get { return this.tongcp; }
            set { this.isChanged |= this.tongcp != value; this.tongcp = value; }
        }

        private decimal tongcpbh;

        public decimal Tongcpbh
        {
            get { return this.tongcpbh; }
            set { this.isChanged |= this.tongcpbh != value; this.tongcpbh = value; }
        }

        /// <summary>
        /// Adds Tongcpbh to the values returned by ThuocV2.SumThanhTienBHBydtThuocDaThu and
        /// CanLamSangV2.SumThanhTienBHBydtCLSDaThu. It is recomputed on every call and stores
        /// nothing.
        /// </summary>
        public decimal TongcpbhByCalPtthu()
        {
            return Tongcpbh + this.ThuocV2.SumThanhTienBHBydtThuocDaThu()
                + this.CanLamSangV2.SumThanhTienBHBydtCLSDaThu();
        }

        /// <summary>
        /// Plain auto-property; assigning it does not affect isChanged.
        /// </summary>
        public decimal TongcpbhTheoThanhTienThuoc { get; set; }

        private decimal tongcpbh_bh1;

        public decimal Tongcpbh_bh1
        {
            get { return this.tongcpbh_bh1; }
            set { this.isChanged |= this.tongcpbh_bh1 != value; this.tongcpbh_bh1 = value; }
        }
        private decimal tongcpbh_bh2;

        public decimal Tongcpbh_bh2
        {
            get { return this.tongcpbh_bh2; }
            set { this.isChanged |= this.tongcpbh_bh2 != value; this.tongcpbh_bh2 = value; }
        }

        /// <summary>
        /// DebuggerBrowsable Never hides the three _mienct backing fields in debugger views so only
        /// their properties show. These properties do not touch isChanged.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private decimal tongcpbh_mienct=(decimal)0;
        public decimal Tongcpbh_mienct
        {
            get => tongcpbh_mienct;
            set => tongcpbh_mienct = value;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private decimal tongcpbh_bh1_mienct =(decimal)0;
        public decimal Tongcpbh_bh1_mienct
        {
            get => tongcpbh_bh1_mienct;
            set => tongcpbh_bh1_mienct = value;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private decimal tongcpbh_bh2_mienct=(decimal)0;
        public decimal Tongcpbh_bh2_mienct
        {
            get => tongcpbh_bh2_mienct;
            set => tongcpbh_bh2_mienct = value;
        }

        private decimal bhyttra;

        public decimal Bhyttra
        {
            get { return this.bhyttra; }
            set { this.isChanged |= this.bhyttra != value; this.bhyttra = value; }
        }

        private decimal bhyttraktcao;

        public decimal Bhyttraktcao
        {
            get { return this.bhyttraktcao; }
            set { this.isChanged |= this.bhyttraktcao != value; this.bhyttraktcao = value; }
        }
        private decimal bhyttraktcao_bh1;

        public decimal Bhyttraktcao_BH1
        {
            get { return this.bhyttraktcao_bh1; }
            set { this.isChanged |= this.bhyttraktcao_bh1 != value; this.bhyttraktcao_bh1 = value; }
        }
        private decimal bhyttraktcao_bh2;

        public decimal Bhyttraktcao_BH2
        {
            get { return this.bhyttraktcao_bh2; }
            set { this.isChanged |= this.bhyttraktcao_bh2 != value; this.bhyttraktcao_bh2 = value; }
        }

        private decimal bhyttravanchuyen;

        public decimal Bhyttravanchuyen
        {
            get { return this.bhyttravanchuyen; }
            set { this.isChanged |= this.bhyttravanchuyen != value; this.bhyttravanchuyen = value; }
        }

        private decimal benhnhantra;

        public decimal Benhnhantra
        {
            get { return this.benhnhantra; }
            set { this.isChanged |= this.benhnhantra != value; this.benhnhantra = value; }
        }

        private decimal bntra;

        public decimal Bntra
        {
            get { return this.bntra; }
            set { this.isChanged |= this.bntra != value; this.bntra = value; }
        }

        private decimal bntravanchuyen;

        public decimal Bntravanchuyen
        {
            get { return this.bntravanchuyen; }
            set { this.isChanged |= this.bntravanchuyen != value; this.bntravanchuyen = value; }
        }

        private decimal bntraktcao;

        public decimal Bntraktcao
        {
            get { return this.bntraktcao; }
            set { this.isChanged |= this.bntraktcao != value; this.bntraktcao = value; }
        }
        private decimal bntraktcao_bh1;

        public decimal Bntraktcao_BH1
        {
            get { return this.bntraktcao_bh1; }
            set { this.isChanged |= this.bntraktcao_bh1 != value; this.bntraktcao_bh1 = value; }
        }
        private decimal bntraktcao_bh2;

        public decimal Bntraktcao_BH2
        {
            get { return this.bntraktcao_bh2; }
            set { this.isChanged |= this.bntraktcao_bh2 != value; this.bntraktcao_bh2 = value; }
        }

        private decimal bntra_dichvu;

        public decimal Bntra_DichVu
        {
            get { return this.bntra_dichvu; }
            set { this.isChanged |= this.bntra_dichvu != value; this.bntra_dichvu = value; }
        }

        private decimal bntra_dichvunt;

        public decimal Bntra_DichVuNT
        {
            get { return this.bntra_dichvunt; }
            set { this.isChanged |= this.bntra_dichvunt != value; this.bntra_dichvunt = value; }
        }

        private decimal bntra_tienich;

        public decimal Bntra_TienIch
        {
            get { return this.bntra_tienich; }
            set { this.isChanged |= this.bntra_tienich != value; this.bntra_tienich = value; }
        }

        private decimal bntra_nguonkhac;

        public decimal Bntra_Nguonkhac
        {
            get { return this.bntra_nguonkhac; }
            set { this.isChanged |= this.bntra_nguonkhac != value; this.bntra_nguonkhac = value; }
        }

        private decimal bntra_thuong;

        public decimal Bntra_Thuong
        {
            get { return this.bntra_thuong; }
            set { this.isChanged |= this.bntra_thuong != value; this.bntra_thuong = value; }
        }
        private decimal bntra_thuong_TP;

        public decimal Bntra_Thuong_TP
        {
            get { return this.bntra_thuong_TP; }
            set { this.isChanged |= this.bntra_thuong_TP != value; this.bntra_thuong_TP = value; }
        }
        private decimal bntra_thuong_BHYT;

        public decimal Bntra_Thuong_BHYT
        {
            get { return this.bntra_thuong_BHYT; }
            set { this.isChanged |= this.bntra_thuong_BHYT != value; this.bntra_thuong_BHYT = value; }
        }

        private decimal thuthem;

        public decimal Thuthem
        {
            get { return this.thuthem; }
            set { this.isChanged |= this.thuthem != value; this.thuthem = value; }
        }

        /// <summary>
        /// From here on many properties (TongBHYTLDanh, VPNhaThuoc, CV2384 and the _BH2 group among
        /// them) are plain storage and do not affect isChanged.
        /// </summary>
        private decimal _tongbhytldanh = (decimal)0;
        public decimal TongBHYTLDanh
        {
            get { return this._tongbhytldanh; }
            set { this._tongbhytldanh = value; }
        }

        private int tuyen;

        public int Tuyen
        {
            get { return this.tuyen; }
            set
            {
                this.isChanged |= (this.tuyen != value); this.tuyen = value;
                // Keeps ThuocV2.benhnhanTuyen equal to tuyen, but only at assignment time:
                // replacing ThuocV2 afterwards leaves the new object's benhnhanTuyen unchanged
                // until Tuyen is assigned again.
                if (this.ThuocV2.IsNotNull()) { this.ThuocV2.benhnhanTuyen = value; }
            }
        }

        private bool _VPNhaThuoc = false;
        public bool VPNhaThuoc
        {
            get { return this._VPNhaThuoc; }
            set { this._VPNhaThuoc = value; }
        }

        private decimal _CV2384 = (decimal)0;

        public decimal CV2384
        {
            get { return _CV2384; }
            set { _CV2384 = value; }
        }

        public string LyDo_DichVu
        {
            get
            {
                // Reads the parameter on every access, with no caching; a null or "" result falls
                // back to the built-in text.
                string sv = OTH.Common.HOSSytem.GetThamSo("lydothu_tiento_chiphiDichVu");
                if ((sv ?? "") == "")
                    return "Chi phí dịch vụ";
                else
                    return sv;
            }
        }

        private bool _HDThuDichVu_PS = false;
        /// <summary>
        /// Mirrors the flag into ChungTuV2.TachHD_PS as 1 or 0. The copy happens only in this
        /// setter, so replacing ChungTuV2 afterwards, or setting the flag through the constructor,
        /// leaves TachHD_PS as it was.
        /// </summary>
        public bool HDThuDichVu_PS { get { return this._HDThuDichVu_PS; } set { this._HDThuDichVu_PS = value; if (this._HDThuDichVu_PS) this.ChungTuV2.TachHD_PS = 1; else this.ChungTuV2.TachHD_PS = 0; } }

        /// <summary>
        /// Created once per instance by the field initializer. Replacing it through the setter does
        /// not affect isChanged.
        /// </summary>
        private ChungTuV2 _ChungTuV2 = new ChungTuV2();

        public ChungTuV2 ChungTuV2
        {
            get { return _ChungTuV2; }
            set { _ChungTuV2 = value; }
        }

        private ThuocV2 _ThuocV2 = new ThuocV2();

        public ThuocV2 ThuocV2
        {
            get { return _ThuocV2; }
            set { _ThuocV2 = value; }
        }

        private ThemSoCT themsoct = new ThemSoCT();

        public ThemSoCT Themsoct
        {
            get { return this.themsoct; }
            // Change detection here compares references, so mutating the same ThemSoCT object is
            // not flagged; only assigning a different instance is. dsBenhNhan and Htthamso follow
            // the same rule.
            set { this.isChanged |= (!object.ReferenceEquals(this.themsoct, value)); this.themsoct = value; }
        }

        private DsBenhNhan _dsBenhNhan = new DsBenhNhan();

        public DsBenhNhan dsBenhNhan
        {
            get { return this._dsBenhNhan; }
            set { this.isChanged |= (!object.ReferenceEquals(this._dsBenhNhan, value)); this._dsBenhNhan = value; }
        }
        private CanLamSangV2 _CanLamSangV2 = new CanLamSangV2();

        public CanLamSangV2 CanLamSangV2
        {
            get { return _CanLamSangV2; }
            set { _CanLamSangV2 = value; }
        }

        private CongNoV3 _CongNoV3 = new CongNoV3();

        public CongNoV3 CongNoV3
        {
            get { return _CongNoV3; }
            set { _CongNoV3 = value; }
        }

        private CNMienGiam _cnMienGiam = new CNMienGiam();

        public CNMienGiam CNMienGiam
        {
            get { return this._cnMienGiam; }
            set { this._cnMienGiam = value; }
        }

        private TamUng _TamUng = new TamUng();

        public TamUng TamUng
        {
            get { return _TamUng; }
            set { _TamUng = value; }
        }

        private DataTable _dtDsBenhNhan;

        public DataTable dtDsBenhNhan
        {
            get { return _dtDsBenhNhan; }
            // Stores the table, then rewrites its "diachi" column in place, so the caller's
            // DataTable object is changed too.
            set
            {
                _dtDsBenhNhan = value;
                // A null or empty table is stored as given, with no column swap, so its "diachi"
                // column keeps the original data.
                if (_dtDsBenhNhan != null && _dtDsBenhNhan.Rows.Count > 0)
                {
                    // Any existing diachibienlai column is dropped first so the Add below cannot
                    // fail on a duplicate name.
                    if (_dtDsBenhNhan.Columns.Contains("diachibienlai"))
                    {
                        _dtDsBenhNhan.Columns.Remove("diachibienlai");
                    }
                    // The htThamSo "diachibienlai" setting picks the expression for the new
                    // computed column: "0" gives a single space, "1" copies diachi, "2" copies
                    // noict, "3" joins noict and diachinoict with " - ", and any other value,
                    // including a missing key, copies diachi. The table must contain the columns
                    // the chosen expression names.
                    if ((htThamSo["diachibienlai"]?.ToString() ?? "") == "0")
                    {
                        _dtDsBenhNhan.Columns.Add("diachibienlai", typeof(string), "' '");
                    }
                    else if ((htThamSo["diachibienlai"]?.ToString() ?? "") == "1")
                    {
                        _dtDsBenhNhan.Columns.Add("diachibienlai", typeof(string), "diachi");
                    }
                    else if ((htThamSo["diachibienlai"]?.ToString() ?? "") == "2")
                    {
                        _dtDsBenhNhan.Columns.Add("diachibienlai", typeof(string), "noict");
                    }
                    else if ((htThamSo["diachibienlai"]?.ToString() ?? "") == "3")
                    {
                        _dtDsBenhNhan.Columns.Add("diachibienlai", typeof(string), "noict + ' - ' + diachinoict");
                    }
                    else
                    {
                        _dtDsBenhNhan.Columns.Add("diachibienlai", typeof(string), "diachi");
                    }
                    // Swaps names so readers of "diachi" get the computed column while the stored
                    // data moves to "diachi_bak". The table must have a "diachi" column, and the
                    // name "diachi_bak" must be free for the rename to succeed.
                    _dtDsBenhNhan.Columns["diachi"].ColumnName = "diachi_bak";
                    _dtDsBenhNhan.Columns["diachibienlai"].ColumnName = "diachi";
                }
            }
        }

        /// <summary>
        /// Parameter table read by key in the dtDsBenhNhan setter ("diachibienlai") and in
        /// setConTheoThang ("thanglv").
        /// </summary>
        private Hashtable htThamSo;

        public Hashtable Htthamso
        {
            get { return htThamSo; }
            set { this.isChanged |= (!object.ReferenceEquals(this.htThamSo, value)); this.htThamSo = value; }
        }

        private DateTime? _NgaySYS;

        public DateTime? NgaySYS
        {
            get { return _NgaySYS; }
            set { _NgaySYS = value; }
        }

        private string soctvpSelect;

        public string SoctvpSelect
        {
            get { return this.soctvpSelect != null ? this.soctvpSelect.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this.soctvpSelect != value; this.soctvpSelect = value; }
        }

        private string _ThangVV = "";
        public string ThangVV
        {
            get { return this._ThangVV != null ? this._ThangVV.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this._ThangVV != value; this._ThangVV = value; }
        }
        
        private string _NamVV = "";
        public string NamVV
        {
            get { return this._NamVV != null ? this._NamVV.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this._NamVV != value; this._NamVV = value; }
        }
        
        private string _ThangRV = "";
        public string ThangRV
        {
            get { return this._ThangRV != null ? this._ThangRV.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this._ThangRV != value; this._ThangRV = value; }
        }
        
        private string _NamRV = "";
        public string NamRV
        {
            get { return this._NamRV != null ? this._NamRV.TrimEnd(new char[0]) : string.Empty; }
            set { this.isChanged |= this._NamRV != value; this._NamRV = value; }
        }

        private DateTime _NgayKCB_Cuoi;
        public DateTime NgayKCB_Cuoi
        {
            get { return _NgayKCB_Cuoi; }
            set { _NgayKCB_Cuoi = value; }
        }

        /// <summary>
        /// Month filter for the "hd" alias; ChidinhclsTheoThang below builds the same text for the
        /// "ls" alias. Both are rebuilt on every read.
        /// </summary>
        public string PshdxnTheoThang
        {
            get { return setConTheoThang("hd"); }
        }

        public string ChidinhclsTheoThang
        {
            get { return setConTheoThang("ls"); }
        }

        private string _TaiKhoanLV = "";
        public string TaiKhoanLV
        {
            get { return _TaiKhoanLV; }
            set { _TaiKhoanLV = value; }
        }

        private string _TacVu = "";
        public string TacVu
        {
            get { return _TacVu; }
            set { _TacVu = value; }
        }
        private string _NoiDungTacVu = "";
        public string NoiDungTacVu
        {
            get { return _NoiDungTacVu; }
            set { _NoiDungTacVu = value; }
        }
        private string _SoCTThaoTacLuu = "";
        public string SoCTThaoTacLuu
        {
            get { return _SoCTThaoTacLuu; }
            set { _SoCTThaoTacLuu = value; }
        }

        private string _ChiTietMaBN = "";
        public string ChiTietMaBN
        {
            get { return _ChiTietMaBN; }
            set { _ChiTietMaBN = value; }
        }
        private string _ChiTietMaKB = "";
        public string ChiTietMaKB
        {
            get { return _ChiTietMaKB; }
            set { _ChiTietMaKB = value; }
        }
        private string _ChiTietMaBA = "";
        public string ChiTietMaBA
        {
            get { return _ChiTietMaBA; }
            set { _ChiTietMaBA = value; }
        }
        private bool _bChiTiet = false;
        public bool bChiTiet
        {
            get { return _bChiTiet; }
            set { _bChiTiet = value; }
        }

        private string _MaBA_BH2 = "";
        public string MaBA_BH2
        {
            get { return _MaBA_BH2; }
            set { _MaBA_BH2 = value; }
        }
        private string _TheBHYT_BH2 = "";
        public string TheBHYT_BH2
        {
            get { return _TheBHYT_BH2; }
            set { _TheBHYT_BH2 = value; }
        }
        private decimal _Ptthu_BH2 = (decimal)0;
        public decimal Ptthu_BH2
        {
            get { return _Ptthu_BH2; }
            set { _Ptthu_BH2 = value; }
        }
        private string _Macc_BH2 = "";
        public string Macc_BH2
        {
            get { return _Macc_BH2; }
            set { _Macc_BH2 = value; }
        }
        private decimal _Tienthu_ktc_BH2 = (decimal)0;
        public decimal Tienthu_ktc_BH2
        {
            get { return _Tienthu_ktc_BH2; }
            set { _Tienthu_ktc_BH2 = value; }
        }
        private decimal _Psvanchuyen_BH2 = (decimal)0;
        public decimal Psvanchuyen_BH2
        {
            get { return _Psvanchuyen_BH2; }
            set { _Psvanchuyen_BH2 = value; }
        }
        private decimal _Tienthu_BH2 = (decimal)0;
        public decimal Tienthu_BH2
        {
            get { return _Tienthu_BH2; }
            set { _Tienthu_BH2 = value; }
        }
        private int _Tuyen_BH2 = 0;
        public int Tuyen_BH2
        {
            get { return _Tuyen_BH2; }
            set { _Tuyen_BH2 = value; }
        }

        private bool _bCoBHYT2 = false;
        public bool CoBHYT2
        {
            get { return _bCoBHYT2; }
            set { _bCoBHYT2 = value; }
        }
        private string _ThangBN = "";
        public string ThangBN
        {
            get { return _ThangBN; }
            set { _ThangBN = value; }
        }
        private string _NamBN = "";
        public string NamBN
        {
            get { return _NamBN; }
            set { _NamBN = value; }
        }

        /// <summary>
        /// Builds a query condition fragment that names every month from ThangVV/NamVV up to an end
        /// month, as thangkt/namkt columns under the alias given in hd. It returns "" when the
        /// start month is not set or when v_frm is Xem.
        /// </summary>
        public string setConTheoThang(string hd)
        {
            string s = "";
            // Tests the raw fields, not the trimmed properties, so whitespace-only values count as
            // set.
            if (_ThangVV != "" && _NamVV != "" && v_frm != (int)StatusEnum.Xem)
            {
                s = "";
                // The "0" prefix turns an empty string into 0 for Convert.ToInt32. The day is
                // fixed at 1 so that only months are compared.
                DateTime dt = new DateTime(Convert.ToInt32("0" + _NamVV), Convert.ToInt32("0" + _ThangVV), 1);
                DateTime dt2;
                // The end month comes from htThamSo["thanglv"], split on '/' as month then year,
                // unless both ThangRV and NamRV are set. The text needs a '/' followed by a year,
                // or s2[1] is out of range.
                if (_ThangRV == "" || _NamRV == "")
                {
                    string[] s2 = (htThamSo["thanglv"]?.ToString() ?? "").Split('/');
                    dt2 = new DateTime(Convert.ToInt32("0" + s2[1]), Convert.ToInt32("0" + s2[0]), 1);
                }
                else
                {
                    // When ThangRV and NamRV are both set, their values are not used. The end
                    // becomes the month after NgayKCB_Cuoi, which keeps NgayKCB_Cuoi's day rather
                    // than day 1; only year and month matter below.
                    dt2 = _NgayKCB_Cuoi.AddMonths(1);
                }
                // Counts whole months between start and end, e.g. ThangVV "11" and thanglv "02/"
                // of the following year give (12 + 2) - 11 = 3.
                int so_thang = dt2.Year * 12 + dt2.Month - (dt.Year * 12 + dt.Month);
                // With a zero gap, the ThangVV and NamVV text is written as stored, without
                // padding, whereas the loop pads months to two digits.
                if (so_thang == 0)
                {
                    s = " " + hd + ".thangkt = '" + _ThangVV + "' AND " + hd + ".namkt = '" + _NamVV + "'  ";
                }
                else
                {
                    DateTime dt3 = dt;
                    // The loop runs so_thang + 1 times, so a gap of 3 gives four (thangkt AND
                    // namkt) groups joined by OR, with no OR after the last. A negative gap skips
                    // the loop and leaves s empty.
                    for (int i = 0; i <= so_thang; i++)
                    {
                        if (i == so_thang)
                        {
                            s += " (" + hd + ".thangkt = '" + dt3.Month.ToString().PadLeft(2, '0') + "' AND " + hd + ".namkt = '" + dt3.Year.ToString() + "' )  ";
                        }
                        else
                        {
                            s += " (" + hd + ".thangkt = '" + dt3.Month.ToString().PadLeft(2, '0') + "' AND " + hd + ".namkt = '" + dt3.Year.ToString() + "' ) OR ";
                        }
                        dt3 = dt3.AddMonths(1);
                    }
                }
                // The fragment is prefixed with " AND " so callers can append it directly to an
                // existing WHERE clause; an empty s is returned as "".
                if (s != "") { s = " AND (" + s + ")"; }
            }
            else
            {
                s = "";
            }
            return s;
        }

        private int dtbhyt;

        public int Dtbhyt
        {
            get { return this.dtbhyt; }
            set { this.isChanged |= (this.dtbhyt != value); this.dtbhyt = value; }
        }

        private DataTable _dtDsDonVi;

        public DataTable dtDsDonVi
        {
            get { return _dtDsDonVi; }
            set { _dtDsDonVi = value; }
        }

        /// <summary>
        /// Clears ThuocV2 and CanLamSangV2 through their own methods, then zeroes the main totals
        /// through the fields, so isChanged is not touched. The _bh1, _bh2, _BH2 and _mienct
        /// variants, calptthu_bh2 and the Bntra_* split totals keep their values.
        /// </summary>
        public void NullCPhi()
        {
            this._ThuocV2.NullThuoc(); _CanLamSangV2.NullCLS();
            calptthu = 0; tongcp = 0; tongcpbh = 0; bhyttra = 0; bhyttraktcao = 0;
            bhyttravanchuyen = 0; benhnhantra = 0; bntra = 0; bntravanchuyen = 0;
            bntraktcao = 0; thuthem = 0;
        }

        private decimal _MienChiTra = (decimal)0;
        public decimal MienChiTra
        {
            get { return _MienChiTra; }
            set { _MienChiTra = value; }
        }
        private decimal _MienChiTra_BH2 = (decimal)0;
        public decimal MienChiTra_BH2
        {
            get { return _MienChiTra_BH2; }
            set { _MienChiTra_BH2 = value; }
        }

        private decimal _sdnguonkhac = (decimal)0;
        public decimal Sdnguonkhac
        {
            get { return _sdnguonkhac; }
            set { _sdnguonkhac = value; }
        }
        private decimal _sdnguonkhac_bh2 = (decimal)0;
        public decimal Sdnguonkhac_bh2
        {
            get { return _sdnguonkhac_bh2; }
            set { _sdnguonkhac_bh2 = value; }
        }
        /// <summary>
        /// Adds to bntra_nguonkhac instead of replacing it, and neither this method nor NullCPhi
        /// resets it, so each call adds again on top of the earlier result. The ptthu parameter,
        /// not the ptthu field, sets the percentage. A table with no rows adds nothing.
        /// </summary>
        public void CalNguonkhac(DataTable dtChiphiNguonkhac, decimal ptthu)
        {
            if (dtChiphiNguonkhac.IsRowCountGreater0())
            {
                dtChiphiNguonkhac.AsEnumerable().ForEachIfNotNull(row =>
                {
                    // A row takes the split path only if its dtbhyt text is found inside "|1|2|"
                    // (so "1" and "2" match) and its bhyt value is 1; any other row adds its full
                    // thanhtien.
                    if ("|1|2|".ContainsIgnoreCase(row["dtbhyt"].toVString()) && row["bhyt"].toDecimalForce0() == 1)
                    {
                        // Takes the (100 - ptthu) percent share of thanhtienbh and rounds it to a
                        // whole number with ties away from zero, e.g. thanhtienbh 33333 and ptthu
                        // 85 give 33333 × 15 × 0.01 = 4999.95, which rounds to 5000.
                        decimal bntranguonkhac = (Math.Round(row["thanhtienbh"].toDecimalForce0() * (100 - ptthu) * (decimal)0.01, 0, MidpointRounding.AwayFromZero));
                        // Adds thanhtien minus that share, e.g. thanhtien 120000 with a 5000 share
                        // adds 115000.
                        this.bntra_nguonkhac += row["thanhtien"].toDecimalForce0() - bntranguonkhac;
                    }
                    else
                    {
                        this.bntra_nguonkhac += row["thanhtien"].toDecimalForce0();
                    }
                });
            }
        }
    }
}
