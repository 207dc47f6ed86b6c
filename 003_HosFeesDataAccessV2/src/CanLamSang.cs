/*
 * Holds one CanLamSang record as private fields behind properties, and records in a single flag
 * whether any setter was ever given a value that differs from the stored one. String getters
 * return the stored text with trailing whitespace removed, and return an empty string for null.
 * Besides the tracked values, the class carries untracked containers that callers set: a
 * DataTable, a DataRow, a Hashtable and dtCapNhat. InitdtCapNhat builds dtCapNhat as an empty
 * table from the name array arrField, which must be assigned first.
 */
using System;
using System.Data;
using System.Collections;
using NpgsqlTypes;

namespace HosFees.DataAccessV2
{
    public class CanLamSang : IEntity
    {
        /// <summary>
        /// Every tracked setter ORs in whether the new value differs from the stored one, so once
        /// true the flag stays true; nothing in this class resets it, and it starts false on a new
        /// instance.
        /// </summary>
        bool isChanged;
        /// <summary>
        /// Read-only, so callers can observe the flag but cannot clear it.
        /// </summary>
        public bool IsChanged
        {
            get { return this.isChanged; }
        }
        #region Properties
        private string mabn;

        public string Mabn
        {
            // A null field reads back as an empty string and trailing whitespace is trimmed, e.g.
            // a stored "BN01  " returns "BN01"; the field itself keeps the untrimmed text.
            get { return this.mabn == null ? string.Empty : this.mabn.TrimEnd(); }
            set
            {
                // The comparison uses the raw stored text, not the trimmed getter value: storing
                // "BN01" over "BN01  " counts as a change even though Mabn reads the same, while
                // null over null does not. Assigning the current value again leaves the flag as it
                // was.
                isChanged |= (this.mabn != value);
                this.mabn = value;
            }
        }
        private string makb;

        public string Makb
        {
            get { return this.makb == null ? string.Empty : this.makb.TrimEnd(); }
            set
            {
                isChanged |= (this.makb != value);
                this.makb = value;
            }
        }
        private string maba;

        public string Maba
        {
            get { return this.maba == null ? string.Empty : this.maba.TrimEnd(); }
            set
            {
                isChanged |= (this.maba != value);
                this.maba = value;
            }
        }
        private decimal noitru;

        public decimal Noitru
        {
            get { return this.noitru; }
            set
            {
                // Decimal comparison is numeric, so storing 1.0 over 1.00 is not a change and
                // leaves isChanged alone.
                isChanged |= (this.noitru != value);
                this.noitru = value;
            }
        }
        private string madt;

        public string Madt
        {
            get { return this.madt == null ? string.Empty : this.madt.TrimEnd(); }
            set
            {
                isChanged |= (this.madt != value);
                this.madt = value;
            }
        }
        private string madv;

        public string Madv
        {
            get { return this.madv == null ? string.Empty : this.madv.TrimEnd(); }
            set
            {
                isChanged |= (this.madv != value);
                this.madv = value;
            }
        }
        private string maphong;

        public string Maphong
        {
            get { return this.maphong == null ? string.Empty : this.maphong.TrimEnd(); }
            set
            {
                isChanged |= (this.maphong != value);
                this.maphong = value;
            }
        }
        /// <summary>
        /// Holds DateTime.MinValue until set; the setter compares the full date and time, so the
        /// same day with another time counts as a change.
        /// </summary>
        private DateTime ngaykcb;

        public DateTime Ngaykcb
        {
            get { return this.ngaykcb; }
            set
            {
                isChanged |= (this.ngaykcb != value);
                this.ngaykcb = value;
            }
        }
        private string manv;

        public string Manv
        {
            get { return this.manv == null ? string.Empty : this.manv.TrimEnd(); }
            set
            {
                isChanged |= (this.manv != value);
                this.manv = value;
            }
        }
        private string soct;

        public string Soct
        {
            get { return this.soct == null ? string.Empty : this.soct.TrimEnd(); }
            set
            {
                isChanged |= (this.soct != value);
                this.soct = value;
            }
        }
        private string soctvp;

        public string Soctvp
        {
            get { return this.soctvp == null ? string.Empty : this.soctvp.TrimEnd(); }
            set
            {
                isChanged |= (this.soctvp != value);
                this.soctvp = value;
            }
        }
        private string loaixn;

        public string Loaixn
        {
            get { return this.loaixn == null ? string.Empty : this.loaixn.TrimEnd(); }
            set
            {
                isChanged |= (this.loaixn != value);
                this.loaixn = value;
            }
        }
        private string macls;

        public string Macls
        {
            get { return this.macls == null ? string.Empty : this.macls.TrimEnd(); }
            set
            {
                isChanged |= (this.macls != value);
                this.macls = value;
            }
        }
        private string makl;

        public string Makl
        {
            get { return this.makl == null ? string.Empty : this.makl.TrimEnd(); }
            set
            {
                isChanged |= (this.makl != value);
                this.makl = value;
            }
        }
        private string ketluan;

        public string Ketluan
        {
            get { return this.ketluan == null ? string.Empty : this.ketluan.TrimEnd(); }
            set
            {
                isChanged |= (this.ketluan != value);
                this.ketluan = value;
            }
        }
        /// <summary>
        /// Numeric fields start at 0 and read back exactly as stored; there is no null state, so 0
        /// and never-set look the same.
        /// </summary>
        private decimal soluong;

        public decimal Soluong
        {
            get { return this.soluong; }
            set
            {
                isChanged |= (this.soluong != value);
                this.soluong = value;
            }
        }
        private decimal dongia;

        public decimal Dongia
        {
            get { return this.dongia; }
            set
            {
                isChanged |= (this.dongia != value);
                this.dongia = value;
            }
        }
        private decimal giabh;

        public decimal Giabh
        {
            get { return this.giabh; }
            set
            {
                isChanged |= (this.giabh != value);
                this.giabh = value;
            }
        }
        private decimal chenhlech;

        public decimal Chenhlech
        {
            get { return this.chenhlech; }
            set
            {
                isChanged |= (this.chenhlech != value);
                this.chenhlech = value;
            }
        }
        private decimal miengiam;

        public decimal Miengiam
        {
            get { return this.miengiam; }
            set
            {
                isChanged |= (this.miengiam != value);
                this.miengiam = value;
            }
        }
        private decimal ptmiengiam;

        public decimal Ptmiengiam
        {
            get { return this.ptmiengiam; }
            set
            {
                isChanged |= (this.ptmiengiam != value);
                this.ptmiengiam = value;
            }
        }
        private decimal thanhtien;

        public decimal Thanhtien
        {
            get { return this.thanhtien; }
            set
            {
                isChanged |= (this.thanhtien != value);
                this.thanhtien = value;
            }
        }
        private decimal dath;

        public decimal Dath
        {
            get { return this.dath; }
            set
            {
                isChanged |= (this.dath != value);
                this.dath = value;
            }
        }
        private decimal dain;

        public decimal Dain
        {
            get { return this.dain; }
            set
            {
                isChanged |= (this.dain != value);
                this.dain = value;
            }
        }
        private decimal dathu;

        public decimal Dathu
        {
            get { return this.dathu; }
            set
            {
                isChanged |= (this.dathu != value);
                this.dathu = value;
            }
        }
        private string taikhoan;

        public string Taikhoan
        {
            get { return this.taikhoan == null ? string.Empty : this.taikhoan.TrimEnd(); }
            set
            {
                isChanged |= (this.taikhoan != value);
                this.taikhoan = value;
            }
        }
        private string tenmay;

        public string Tenmay
        {
            get { return this.tenmay == null ? string.Empty : this.tenmay.TrimEnd(); }
            set
            {
                isChanged |= (this.tenmay != value);
                this.tenmay = value;
            }
        }
        private decimal xoa;

        public decimal Xoa
        {
            get { return this.xoa; }
            set
            {
                isChanged |= (this.xoa != value);
                this.xoa = value;
            }
        }
        /// <summary>
        /// Follows the same DateTime rule as Ngaykcb, staying at MinValue until assigned.
        /// </summary>
        private DateTime ngayxoa;

        public DateTime Ngayxoa
        {
            get { return this.ngayxoa; }
            set
            {
                isChanged |= (this.ngayxoa != value);
                this.ngayxoa = value;
            }
        }
        private string thangkt;

        public string Thangkt
        {
            get { return this.thangkt == null ? string.Empty : this.thangkt.TrimEnd(); }
            set
            {
                isChanged |= (this.thangkt != value);
                this.thangkt = value;
            }
        }
        private string namkt;

        public string Namkt
        {
            get { return this.namkt == null ? string.Empty : this.namkt.TrimEnd(); }
            set
            {
                isChanged |= (this.namkt != value);
                this.namkt = value;
            }
        }
        private string maicd;

        public string Maicd
        {
            get { return this.maicd == null ? string.Empty : this.maicd.TrimEnd(); }
            set
            {
                isChanged |= (this.maicd != value);
                this.maicd = value;
            }
        }
        private string kqcdoan;

        public string Kqcdoan
        {
            get { return this.kqcdoan == null ? string.Empty : this.kqcdoan.TrimEnd(); }
            set
            {
                isChanged |= (this.kqcdoan != value);
                this.kqcdoan = value;
            }
        }
        #endregion

        /// <summary>
        /// The containers below are not tracked: replacing them never sets isChanged, and each
        /// setter keeps the reference it is given, null included.
        /// </summary>
        DataTable chidinh = null;
        public DataTable Chidinh
        {
            get { return chidinh; }
            set { chidinh = value;}
        }
        DataRow cls = null;
        public DataRow Cls
        {
            get { return cls; }
            set { cls = value; }
        }
        Hashtable khambenh = null;
        public Hashtable Khambenh
        {
            get { return khambenh; }
            set { khambenh = value; }
        }

        /// <summary>
        /// Only InitdtCapNhat builds this table, but the public setter lets a caller replace it
        /// with any table or with null.
        /// </summary>
        private DataTable _dtCapNhat;

        public DataTable dtCapNhat
        {
            get { return _dtCapNhat; }
            set { _dtCapNhat = value; }
        }

        /// <summary>
        /// Column names for dtCapNhat. It must be assigned before InitdtCapNhat runs, because the
        /// foreach there throws NullReferenceException on a null array.
        /// </summary>
        public String[] arrField ;
        public NpgsqlDbType[]  arrType ;
        /// <summary>
        /// Each call discards the previous dtCapNhat and builds a new empty table with one column
        /// per arrField entry, in array order; e.g. {"mabn","soluong"} gives two columns and no
        /// rows.
        /// </summary>
        public void InitdtCapNhat()
        {
            _dtCapNhat = new DataTable();
            foreach (string s in arrField)
            {
                // Columns are added by name only, so each gets the default string type; a repeated
                // name throws DuplicateNameException.
                _dtCapNhat.Columns.Add(s);
            }
        }
    }
}
