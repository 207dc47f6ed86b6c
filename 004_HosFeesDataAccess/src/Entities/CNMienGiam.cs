/*
 * Holds one record as plain get/set properties with no logic or validation. It groups month, year,
 * account and note strings by the MG and TT suffixes, and it carries five decimal amounts and
 * patient details. The nested CNMGForm enum, stored in vMGForm, lets a caller mark the record as
 * MienGiam or ThatThu. Nothing in the class reads that value, so every rule about what the mark
 * means lives with the callers.
 */
using System;

namespace HosFees.DataAccess.Entities
{
    public class CNMienGiam : IEntity
    {
        /// <summary>
        /// Month and year are kept as strings, not as a DateTime, and nothing here checks their
        /// format, so each caller has to agree on one layout.
        /// </summary>
        private string _ThangMG;
        private string _NamMG;

        private string _ThangTT;
        private string _NamTT;

        private CNMGForm _vMGForm;

        /// <summary>
        /// All five amounts start at zero, so an unset amount reads as 0 and needs no null check.
        /// </summary>
        private decimal _MienGiam = 0;
        private decimal _ThatThu = 0;

        private decimal _MienGiamChinh = 0;
        private decimal _ThatThuChinh = 0;

        private decimal _PSMienGiam = 0;

        private string _TaiKhoanMG;
        private string _TaiKhoanTT;

        /// <summary>
        /// Only the two note fields start as empty strings; HoLot, Ten, DVTTuoi, GioiTinh, TenDT,
        /// TheBHYT and the month, year and account strings start null.
        /// </summary>
        private string _GhiChuMG = "";
        private string _GhiChuTT = "";
        private string _HoLot;
        private string _Ten;
        /// <summary>
        /// Tuoi is a decimal, and its unit is held separately as text in DVTTuoi; the class does
        /// not tie the two together.
        /// </summary>
        private decimal _Tuoi;
        private string _DVTTuoi;
        private string _GioiTinh;
        private string _TenDT;
        private string _TheBHYT;

        public CNMienGiam()
        {
        }
        public String ThangMG
        {
            get { return _ThangMG; }
            set { _ThangMG = value; }
        }
        public String NamMG
        {
            get { return _NamMG; }
            set { _NamMG = value; }
        }
        public String ThangTT
        {
            get { return _ThangTT; }
            set { _ThangTT = value; }
        }
        public String NamTT
        {
            get { return _NamTT; }
            set { _NamTT = value; }
        }
        /// <summary>
        /// When never assigned, this holds MienGiam, the first member of CNMGForm.
        /// </summary>
        public CNMGForm vMGForm
        {
            get { return _vMGForm; }
            set { _vMGForm = value; }
        }
        public Decimal MienGiam
        {
            get { return _MienGiam; }
            set { _MienGiam = value; }
        }
        public Decimal ThatThu
        {
            get { return _ThatThu; }
            set { _ThatThu = value; }
        }
        public Decimal MienGiamChinh
        {
            get { return _MienGiamChinh; }
            set { _MienGiamChinh = value; }
        }
        public Decimal ThatThuChinh
        {
            get { return _ThatThuChinh; }
            set { _ThatThuChinh = value; }
        }
        public Decimal PSMienGiam
        {
            get { return _PSMienGiam; }
            set { _PSMienGiam = value; }
        }
        public String TaiKhoanMG
        {
            get { return _TaiKhoanMG; }
            set { _TaiKhoanMG = value; }
        }
        public String TaiKhoanTT
        {
            get { return _TaiKhoanTT; }
            set { _TaiKhoanTT = value; }
        }
        public String GhiChuMG
        {
            get { return _GhiChuMG; }
            set { _GhiChuMG = value; }
        }
        public String GhiChuTT
        {
            get { return _GhiChuTT; }
            set { _GhiChuTT = value; }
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
        public enum CNMGForm
        {
            MienGiam,
            ThatThu
        }
    }
}
