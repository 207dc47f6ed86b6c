/*
 * Carries a set of values as plain properties with no logic: year and month as strings plus a
 * separate DateTime, and a VForm mode choosing NgoaiTru, NoiTru or BANgoaiTru. It also holds three
 * identifiers, MaBN, MaKB and MaBA, and two boolean switches. The three-argument constructor fills
 * only the date fields, leaving the identifiers null, both flags false and VForm at NgoaiTru.
 */
using System;

namespace HosFees.DataAccess.Entities
{
    public class DsBenhNhan : IEntity
    {
        /// <summary>
        /// NamLV and ThangLV are independent of NgayLV; nothing keeps the strings and the date in
        /// agreement.
        /// </summary>
        private string _NamLV;
        private string _ThangLV;
        private DateTime _NgayLV;

        private vForm _vForm;

        private string _MaBN;
        private string _MaKB;
        private string _MaBA;

        private bool _cc48gio;
        private bool _bntheongay;

        public DsBenhNhan()
        {
        }
        public DsBenhNhan(string pNamLV, string pThangLV, DateTime pNgayLV)
        {
            _NamLV = pNamLV;
            _ThangLV = pThangLV;
            _NgayLV = pNgayLV;
        }
        public string ThangLV
        {
            get { return _ThangLV; }
            set { _ThangLV = value; }
        }
        public string NamLV
        {
            get { return _NamLV; }
            set { _NamLV = value; }
        }
        public DateTime NgayLV
       {
           get { return _NgayLV; }
           set { _NgayLV = value; }
       }
        public vForm VForm
       {
           get { return _vForm; }
           set { _vForm = value; }
       }
        public string MaBN
       {
           get { return _MaBN; }
           set { _MaBN = value; }
       }
        public string MaKB
       {
           get { return _MaKB; }
           set { _MaKB = value; }
       }
        public string MaBA
       {
           get { return _MaBA; }
           set { _MaBA = value; }
       }
        public bool cc48gio
       {
           get { return _cc48gio; }
           set { _cc48gio = value; }
       }
        public bool bntheongay
       {
           get { return _bntheongay; }
           set { _bntheongay = value; }
       }
        /// <summary>
        /// NgoaiTru is the first member, so it is the value VForm returns when never set.
        /// </summary>
        public enum vForm
        {
            NgoaiTru,
            NoiTru,
            BANgoaiTru
        }
    }
}
