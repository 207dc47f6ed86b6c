/*
 * Holds one debt and payment summary record as decimal amounts, nullable dates and strings, filled
 * from a DataTable. Assigning dtCongNo copies the columns of that table's single row into the
 * properties, using ToDecimal for amounts and text parsing for dates. Any other table (null, empty
 * or with several rows) resets every field to zero, null or an empty string. The properties are
 * plain fields, so changing them later does not write back to the held table.
 */
using System;
using System.Data;
using OTH.Entity;

namespace HosFees.DataAccess.Entities
{
    public class CongNoV3 : IEntity
    {
        private decimal _NoDK = 0;
        private decimal _PSNo = 0;
        private decimal _Thu = 0;
        private decimal _Chi = 0;
        private decimal _NoCK = 0;
        private decimal _MienGiam = 0;
        private decimal _TamUng = 0;
        private decimal _ThatThu = 0;
        private decimal _TUNgoaiTru = 0;
        private DateTime? _NgayMG = null;
        private DateTime? _NgayTT = null;
        private string _TaiKhoanMG = "";
        private string _TaiKhoanTT = "";
        private string _ThangKT = "";
        private string _NamKT = "";
        private decimal _Xoa = 0;
        private DateTime? _NgayXoa = null;
        /// <summary>
        /// Unlike the other string fields, these three start as null rather than an empty string;
        /// assigning any table to dtCongNo turns them into strings.
        /// </summary>
        private string _MaBN;
        private string _MaKB;
        private string _MaBA;
        private decimal _MatPhieu = 0;
        private string _GhiChuMG = "";
        private string _GhiChuTT = "";
        /// <summary>
        /// Keeps the last table assigned, even when that table did not populate the fields.
        /// </summary>
        private DataTable _dtCongNo;

        public CongNoV3()
        {
        }

        public decimal NoDK { get => _NoDK; set => _NoDK = value; }
        public decimal PSNo { get => _PSNo; set => _PSNo = value; }
        public decimal Thu { get => _Thu; set => _Thu = value; }
        public decimal Chi { get => _Chi; set => _Chi = value; }
        public decimal NoCK { get => _NoCK; set => _NoCK = value; }
        public decimal MienGiam { get => _MienGiam; set => _MienGiam = value; }
        public decimal TamUng { get => _TamUng; set => _TamUng = value; }
        public decimal ThatThu { get => _ThatThu; set => _ThatThu = value; }
        public decimal TUNgoaiTru { get => _TUNgoaiTru; set => _TUNgoaiTru = value; }
        public DateTime? NgayMG { get => _NgayMG; set => _NgayMG = value; }
        public DateTime? NgayTT { get => _NgayTT; set => _NgayTT = value; }
        public string TaiKhoanMG { get => _TaiKhoanMG; set => _TaiKhoanMG = value; }
        public string TaiKhoanTT { get => _TaiKhoanTT; set => _TaiKhoanTT = value; }
        public string ThangKT { get => _ThangKT; set => _ThangKT = value; }
        public string NamKT { get => _NamKT; set => _NamKT = value; }
        public decimal Xoa { get => _Xoa; set => _Xoa = value; }
        public DateTime? NgayXoa { get => _NgayXoa; set => _NgayXoa = value; }
        public string MaBN { get => _MaBN; set => _MaBN = value; }
        public string MaKB { get => _MaKB; set => _MaKB = value; }
        public string MaBA { get => _MaBA; set => _MaBA = value; }
        public decimal MatPhieu { get => _MatPhieu; set => _MatPhieu = value; }
        public string GhiChuMG { get => _GhiChuMG; set => _GhiChuMG = value; }
        public string GhiChuTT { get => _GhiChuTT; set => _GhiChuTT = value; }
        public DataTable dtCongNo
        {
            get { return _dtCongNo; }
            set
            {
                _dtCongNo = value;
                // Only exactly one row fills the fields, so a table with two or more rows takes
                // the reset branch rather than using its first row. A missing column name makes
                // the DataRow indexer throw ArgumentException after _dtCongNo has already been
                // replaced, leaving the fields partly updated.
                if (_dtCongNo != null && _dtCongNo.Rows.Count == 1)
                {
                    NoDK = ToDecimal(_dtCongNo.Rows[0]["nodk"]);
                    PSNo = ToDecimal(_dtCongNo.Rows[0]["psno"]);
                    Thu = ToDecimal(_dtCongNo.Rows[0]["thu"]);
                    Chi = ToDecimal(_dtCongNo.Rows[0]["chi"]);
                    NoCK = ToDecimal(_dtCongNo.Rows[0]["nock"]);
                    MienGiam = ToDecimal(_dtCongNo.Rows[0]["miengiam"]);
                    TamUng = ToDecimal(_dtCongNo.Rows[0]["tamung"]);
                    ThatThu = ToDecimal(_dtCongNo.Rows[0]["thatthu"]);
                    TUNgoaiTru = ToDecimal(_dtCongNo.Rows[0]["tungoaitru"]);
                    // A database null cell gives DBNull, whose ToString is empty, so it maps to a
                    // null date. Any other value goes through its text and Convert.ToDateTime,
                    // which parses with the current culture and throws FormatException on text it
                    // cannot read.
                    NgayMG = (_dtCongNo.Rows[0]["ngaymg"]?.ToString() ?? "") == "" ? (DateTime?)null : Convert.ToDateTime(_dtCongNo.Rows[0]["ngaymg"]?.ToString() ?? "");
                    NgayTT = (_dtCongNo.Rows[0]["ngaytt"]?.ToString() ?? "") == "" ? (DateTime?)null : Convert.ToDateTime(_dtCongNo.Rows[0]["ngaytt"]?.ToString() ?? "");
                    // String columns use the cell's text, and a database null cell becomes an
                    // empty string.
                    TaiKhoanMG = _dtCongNo.Rows[0]["taikhoanmg"]?.ToString() ?? "";
                    TaiKhoanTT = _dtCongNo.Rows[0]["taikhoantt"]?.ToString() ?? "";
                    ThangKT = _dtCongNo.Rows[0]["thangkt"]?.ToString() ?? "";
                    NamKT = _dtCongNo.Rows[0]["namkt"]?.ToString() ?? "";
                    Xoa = ToDecimal(_dtCongNo.Rows[0]["xoa"]);
                    NgayXoa = (_dtCongNo.Rows[0]["ngayxoa"]?.ToString() ?? "") == "" ? (DateTime?)null : Convert.ToDateTime(_dtCongNo.Rows[0]["ngayxoa"]?.ToString() ?? "");
                    MaBN = _dtCongNo.Rows[0]["mabn"]?.ToString() ?? "";
                    MaKB = _dtCongNo.Rows[0]["makb"]?.ToString() ?? "";
                    MaBA = _dtCongNo.Rows[0]["maba"]?.ToString() ?? "";
                    MatPhieu = ToDecimal(_dtCongNo.Rows[0]["matphieu"]);
                    GhiChuMG = _dtCongNo.Rows[0]["ghichumg"]?.ToString() ?? "";
                    GhiChuTT = _dtCongNo.Rows[0]["ghichutt"]?.ToString() ?? "";
                }
                else
                {
                    // This branch runs for a null table and for any row count other than one. It
                    // puts every field back to its declared default, except the three codes, which
                    // become empty strings instead of null.
                    NoDK = 0;
                    PSNo = 0;
                    Thu = 0;
                    Chi = 0;
                    NoCK = 0;
                    MienGiam = 0;
                    TamUng = 0;
                    ThatThu = 0;
                    TUNgoaiTru = 0;
                    NgayMG = null;
                    NgayTT = null;
                    TaiKhoanMG = "";
                    TaiKhoanTT = "";
                    ThangKT = "";
                    NamKT = "";
                    Xoa = 0;
                    NgayXoa = null;
                    MaBN = "";
                    MaKB = "";
                    MaBA = "";
                    MatPhieu = 0;
                    GhiChuMG = "";
                    GhiChuTT = "";
                }
            }
        }
        /// <summary>
        /// Turns a cell value into a decimal, giving 0 for null or for a value whose text is empty,
        /// such as DBNull. For example, an int cell holding 3 gives 3m. Text like "abc", or a
        /// single space (which is not empty), reaches Convert.ToDecimal and throws FormatException.
        /// </summary>
        public decimal ToDecimal(object o)
        {
            decimal _decimal = 0;
            string text = o?.ToString();
            // A null object has no text, so null is treated like an empty value and the result
            // stays 0.
            if (text == null)
            {
                text = "";
            }
            if (text != "")
            {
                // The original object is converted, not text. This lets numeric cell types convert
                // directly without passing through text.
                _decimal = Convert.ToDecimal(o);
            }
            // Returns 0 unless the conversion above ran.
            return _decimal;
        }
    }
}
