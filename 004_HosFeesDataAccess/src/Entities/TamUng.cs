/*
 * Holds data as plain get/set properties with no logic: two mode values from the nested enums,
 * patient and visit details, the amounts TongTU, TongHU and PSTamUng, and a DataTable in
 * dtChungTu. vForm chooses TamUng or HoanUng, and vStatusForm chooses one of Them, Chinh, Xoa or
 * Xem. Nothing in the class reads either mode, so their meaning and any checks belong to the
 * callers.
 */
using System;
using System.Data;
using System.Data.SqlClient;



namespace HosFees.DataAccess.Entities
{
    public class TamUng  : IEntity
    {
        // Thuộc tính bổ sung interface
        private TUForm _vForm;
        private StatusTUForm _vStatusForm;

        // Các thuộc tính bệnh nhân
        private String _HoLot;
        private String _Ten;
        /// <summary>
        /// Tuoi and DVTuoi are decimals while DVTTuoi is a string. The class keeps all three
        /// independent, so keeping them consistent is left to the caller.
        /// </summary>
        private decimal _Tuoi;
        private decimal _DVTuoi;
        private String _DVTTuoi;
        private String _GioiTinh;
        private String _TenDT;
        private String _TheBHYT;
        private String _MaDT;
        private String _MaDV;
        private String _MaPhong;
        private String _DiaChiBN;
        private String _TenDV;
        /// <summary>
        /// The three visit dates are nullable, so null means no date was set; readers must check
        /// HasValue before using them.
        /// </summary>
        private DateTime? _NgayVV;
        private DateTime? _NgayRV;
        private DateTime? _NgayKB;

        // Các thuộc tính phát sinh
        private decimal _TongTU;
        /// <summary>
        /// The amounts default to 0 and are stored exactly as given. The class does not derive
        /// TongTU, TongHU or PSTamUng from dtChungTu or from each other.
        /// </summary>
        private decimal _TongHU;
        /// <summary>
        /// Null until assigned. The property hands back the same DataTable object it was given, so
        /// changes made through either reference show up in the other.
        /// </summary>
        private DataTable _dtChungTu;

        private decimal _PSTamUng;

        public TamUng()
        {
        }

        
        public TUForm vForm
        {
            get { return _vForm; }
            set { _vForm = value; }
        }
        public StatusTUForm vStatusForm
        {
            get { return _vStatusForm; }
            set { _vStatusForm = value; }
        }
        public String HoLot
        {
            get { return _HoLot; }
            set { _HoLot = value; }
        }
        public String Ten
        {
            get { return _Ten; }
            set { _Ten = value; }
        }
        public Decimal Tuoi
        {
            get { return _Tuoi; }
            set { _Tuoi = value; }
        }
        public Decimal DVTuoi
        {
            get { return _DVTuoi; }
            set { _DVTuoi = value; }
        }
        public String DVTTuoi
        {
            get { return _DVTTuoi; }
            set { _DVTTuoi = value; }
        }
        public String GioiTinh
        {
            get { return _GioiTinh; }
            set { _GioiTinh = value; }
        }
        public String TenDT
        {
            get { return _TenDT; }
            set { _TenDT = value; }
        }

        public String TheBHYT
        {
            get { return _TheBHYT; }
            set { _TheBHYT = value; }
        }
        public String MaDT
        {
            get { return _MaDT; }
            set { _MaDT = value; }
        }
        public String MaDV
        {
            get { return _MaDV; }
            set { _MaDV = value; }
        }
        public String MaPhong
        {
            get { return _MaPhong; }
            set { _MaPhong = value; }
        }
        public String DiaChiBN
        {
            get { return _DiaChiBN; }
            set { _DiaChiBN = value; }
        }
        public String TenDV
        {
            get { return _TenDV; }
            set { _TenDV = value; }
        }
        public DateTime? NgayVV
        {
            get { return _NgayVV; }
            set { _NgayVV = value; }
        }
        public DateTime? NgayRV
        {
            get { return _NgayRV; }
            set { _NgayRV = value; }
        }
        public DateTime? NgayKB
        {
            get { return _NgayKB; }
            set { _NgayKB = value; }
        }
        public DataTable dtChungTu
        {
            get { return _dtChungTu; }
            set { _dtChungTu = value; }
        }
        public Decimal PSTamUng
        {
            get { return _PSTamUng; }
            set { _PSTamUng = value; }
        }
        public Decimal TongTU
        {
            get { return _TongTU; }
            set { _TongTU = value; }
        }
        public Decimal TongHU
        {
            get { return _TongHU; }
            set { _TongHU = value; }
        }
        /// <summary>
        /// These are the values for vStatusForm; the class places no rule on moving from one to
        /// another.
        /// </summary>
        public enum StatusTUForm
        {
            Them,
            Chinh,
            Xoa,
            Xem
        }
        // Phan tam ung(TamUng) or Hoan ung(HoanUng)
        public enum TUForm
        {
            TamUng,
            HoanUng
        }
    }
}
