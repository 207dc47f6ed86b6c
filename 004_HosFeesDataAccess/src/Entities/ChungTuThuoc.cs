/*
 * Holds one record of fields read from or written to a data store. The record is mostly codes,
 * amounts and dates, and it tracks whether any of them has been modified since it was built. Every
 * setter compares the new value with the stored one and sets a shared change flag when they
 * differ. String getters strip trailing whitespace before handing values out. SetParameter reads
 * every property back into a name/value table, so what it returns is the trimmed, null-free view
 * rather than the raw fields.
 */
using System;
using Npgsql;
namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Implements IEntity and keeps one private field per column plus a single change flag. All
	/// public access goes through the properties below.
	/// </summary>
	public class ChungTuThuoc: IEntity
	{
		#region Fields
		/// <summary>
		/// Shared by every setter and only ever switched on, never back off, in this class. The two
		/// shorter constructors start it at true, while the full constructor leaves it at this
		/// false initializer.
		/// </summary>
		private bool isChanged = false;
		private string sohd;
		private DateTime ngayhd;
		private DateTime ngaylap;
		private string loaixn;
		private string kyhieu;
		private string thanhtoan;
		private string mabn;
		private string makh;
		private string madt;
		private string manv;
		private string madv;
		private string maphong;
		/// <summary>
		/// A zero initializer on a decimal equals its default value. This one and the ones on dain,
		/// nhanct, xoa, solanin, gioitinhbl, tuoibl and toatutruc change nothing at runtime.
		/// </summary>
		private decimal noitru = 0;
		private string khochan;
		private string khole;
		private decimal tientvat;
		private decimal tienvat;
		private decimal tienck;
		private decimal thanhtien;
		private decimal ngayuong;
		private decimal dathu;
		private decimal dain = 0;
		private string chedoan;
		private string sinhhoat;
		private decimal boan;
		private decimal benhnang;
		private decimal tresot;
		private decimal thobt;
		private decimal phancm;
		private decimal trekhat;
		private string ghichu;
		private string maicd;
		private string kqcdoan;
		private string maicdp;
		private string kqcdoanp;
		private decimal nhanct = 0;
		private string manvg;
		private string manvn;
		private string taikhoan;
		private string tenmay;
		private decimal xoa = 0;
		/// <summary>
		/// DateTime fields left unset by the chosen constructor hold DateTime.MinValue.
		/// SetParameter passes that value through unchanged as 0001-01-01.
		/// </summary>
		private DateTime ngayxoa;
		private string thangkt;
		private string namkt;
		private decimal taikham;
		private string soctnb;
		private decimal loaitoa;
		private decimal solanin = 0;
		private string userin;
		private string tenkhbl;
		private decimal gioitinhbl = 0;
		private decimal tuoibl = 0;
		/// <summary>
		/// Unlike the other numeric fields, this one starts at 1 rather than 0. An instance built
		/// with the default or single-argument constructor reports Dvttuoibl as 1 until something
		/// assigns it.
		/// </summary>
		private decimal dvttuoibl = 1;
		private DateTime ngaysinhbl;
		private string diachibl;
		private string tenbsbl;
		private string dondathang;
		private string tutruc;
		private decimal toatutruc = 0;
		private string mathe;
		private DateTime ngayth;
		private string iddienbien;
		private string kho;
		#endregion
		#region Constructors
		/// <summary>
		/// Every field keeps its initializer: null for strings, zero or the listed literal for
		/// decimals, MinValue for dates. The object starts flagged as changed, so IsChanged is true
		/// before any setter runs.
		/// </summary>
		public ChungTuThuoc()
		{
			this.isChanged = true;
		}
		/// <summary>
		/// Same starting state as the parameterless constructor, but with the key field filled in.
		/// The change flag is still set to true.
		/// </summary>
		public ChungTuThuoc(string sohd)
		{
			this.isChanged = true;
			this.sohd = sohd;
		}
		/// <summary>
		/// Assigns every field directly instead of going through the setters, so no comparison
		/// runs. isChanged keeps its false initializer. An instance built here reports IsChanged
		/// false until a setter receives a different value.
		/// </summary>
		public ChungTuThuoc(string sohd, DateTime ngayhd, DateTime ngaylap, string loaixn, string kyhieu, string thanhtoan, string mabn, string makh, string madt, string manv, string madv, string maphong, decimal noitru, string khochan, string khole, decimal tientvat, decimal tienvat, decimal tienck, decimal thanhtien, decimal ngayuong, decimal dathu, decimal dain, string chedoan, string sinhhoat, decimal boan, decimal benhnang, decimal tresot, decimal thobt, decimal phancm, decimal trekhat, string ghichu, string maicd, string kqcdoan, string maicdp, string kqcdoanp, decimal nhanct, string manvg, string manvn, string taikhoan, string tenmay, decimal xoa, DateTime ngayxoa, string thangkt, string namkt, decimal taikham, string soctnb, decimal loaitoa, decimal solanin, string userin, string tenkhbl, decimal gioitinhbl, decimal tuoibl, decimal dvttuoibl, DateTime ngaysinhbl, string diachibl, string tenbsbl, string dondathang, string tutruc, decimal toatutruc, string mathe, DateTime ngayth, string iddienbien, string kho)
		{
			this.sohd = sohd;
			this.ngayhd = ngayhd;
			this.ngaylap = ngaylap;
			this.loaixn = loaixn;
			this.kyhieu = kyhieu;
			this.thanhtoan = thanhtoan;
			this.mabn = mabn;
			this.makh = makh;
			this.madt = madt;
			this.manv = manv;
			this.madv = madv;
			this.maphong = maphong;
			this.noitru = noitru;
			this.khochan = khochan;
			this.khole = khole;
			this.tientvat = tientvat;
			this.tienvat = tienvat;
			this.tienck = tienck;
			this.thanhtien = thanhtien;
			this.ngayuong = ngayuong;
			this.dathu = dathu;
			this.dain = dain;
			this.chedoan = chedoan;
			this.sinhhoat = sinhhoat;
			this.boan = boan;
			this.benhnang = benhnang;
			this.tresot = tresot;
			this.thobt = thobt;
			this.phancm = phancm;
			this.trekhat = trekhat;
			this.ghichu = ghichu;
			this.maicd = maicd;
			this.kqcdoan = kqcdoan;
			this.maicdp = maicdp;
			this.kqcdoanp = kqcdoanp;
			this.nhanct = nhanct;
			this.manvg = manvg;
			this.manvn = manvn;
			this.taikhoan = taikhoan;
			this.tenmay = tenmay;
			this.xoa = xoa;
			this.ngayxoa = ngayxoa;
			this.thangkt = thangkt;
			this.namkt = namkt;
			this.taikham = taikham;
			this.soctnb = soctnb;
			this.loaitoa = loaitoa;
			this.solanin = solanin;
			this.userin = userin;
			this.tenkhbl = tenkhbl;
			this.gioitinhbl = gioitinhbl;
			this.tuoibl = tuoibl;
			this.dvttuoibl = dvttuoibl;
			this.ngaysinhbl = ngaysinhbl;
			this.diachibl = diachibl;
			this.tenbsbl = tenbsbl;
			this.dondathang = dondathang;
			this.tutruc = tutruc;
			this.toatutruc = toatutruc;
			this.mathe = mathe;
			this.ngayth = ngayth;
			this.iddienbien = iddienbien;
			this.kho = kho;
		}
		#endregion
		#region Properties
		/// <summary>
		/// Read-only; no member shown here resets it to false. Once any setter has flipped it, it
		/// stays true for the life of the object.
		/// </summary>
		public bool IsChanged
		{
			get { return this.isChanged;}
		}
		/// <summary>
		/// Returns the stored number with trailing whitespace removed. The setter stores the
		/// assigned string exactly as given, trailing spaces included.
		/// </summary>
		public string Sohd
		{
			get { return this.sohd.TrimEnd(); }
			// The |= keeps an earlier true. For example, set "A1" over "A0" and the flag becomes
			// true; set "A0" back and the flag stays true. The string != operator compares
			// contents, not references.
			set { this.isChanged |= this.sohd != value; this.sohd = value; }
		}
		public DateTime Ngayhd
		{
			get { return this.ngayhd; }
			// DateTime != compares the tick counts. Two values at the same instant but with
			// different Kind count as equal and do not set the flag.
			set { this.isChanged |= this.ngayhd != value; this.ngayhd = value; }
		}
		public DateTime Ngaylap
		{
			get { return this.ngaylap; }
			set { this.isChanged |= this.ngaylap != value; this.ngaylap = value; }
		}
		/// <summary>
		/// Null is returned as an empty string, and other values lose trailing whitespace. The
		/// setter compares against the raw stored text, so assigning "AB" over a stored "AB  "
		/// still counts as a change even though the getter already showed "AB". Every string
		/// property below except Sohd follows this same pattern.
		/// </summary>
		public string Loaixn
		{
			get { return this.loaixn!=null ? this.loaixn.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.loaixn != value; this.loaixn = value; }
		}
		public string Kyhieu
		{
			get { return this.kyhieu!=null ? this.kyhieu.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.kyhieu != value; this.kyhieu = value; }
		}
		public string Thanhtoan
		{
			get { return this.thanhtoan!=null ? this.thanhtoan.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.thanhtoan != value; this.thanhtoan = value; }
		}
		public string Mabn
		{
			get { return this.mabn!=null ? this.mabn.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.mabn != value; this.mabn = value; }
		}
		public string Makh
		{
			get { return this.makh!=null ? this.makh.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.makh != value; this.makh = value; }
		}
		public string Madt
		{
			get { return this.madt!=null ? this.madt.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.madt != value; this.madt = value; }
		}
		public string Manv
		{
			get { return this.manv!=null ? this.manv.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.manv != value; this.manv = value; }
		}
		public string Madv
		{
			get { return this.madv!=null ? this.madv.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.madv != value; this.madv = value; }
		}
		public string Maphong
		{
			get { return this.maphong!=null ? this.maphong.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.maphong != value; this.maphong = value; }
		}
		/// <summary>
		/// Decimal != compares numeric value, not scale. Assigning 1.00m over a stored 1m leaves
		/// the flag untouched, and the stored scale becomes 1.00. Every decimal property below
		/// follows this same pattern.
		/// </summary>
		public decimal Noitru
		{
			get { return this.noitru; }
			set { this.isChanged |= this.noitru != value; this.noitru = value; }
		}
		public string Khochan
		{
			get { return this.khochan!=null ? this.khochan.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.khochan != value; this.khochan = value; }
		}
		public string Khole
		{
			get { return this.khole!=null ? this.khole.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.khole != value; this.khole = value; }
		}
		public decimal Tientvat
		{
			get { return this.tientvat; }
			set { this.isChanged |= this.tientvat != value; this.tientvat = value; }
		}
		public decimal Tienvat
		{
			get { return this.tienvat; }
			set { this.isChanged |= this.tienvat != value; this.tienvat = value; }
		}
		public decimal Tienck
		{
			get { return this.tienck; }
			set { this.isChanged |= this.tienck != value; this.tienck = value; }
		}
		public decimal Thanhtien
		{
			get { return this.thanhtien; }
			set { this.isChanged |= this.thanhtien != value; this.thanhtien = value; }
		}
		public decimal Ngayuong
		{
			get { return this.ngayuong; }
			set { this.isChanged |= this.ngayuong != value; this.ngayuong = value; }
		}
		public decimal Dathu
		{
			get { return this.dathu; }
			set { this.isChanged |= this.dathu != value; this.dathu = value; }
		}
		public decimal Dain
		{
			get { return this.dain; }
			set { this.isChanged |= this.dain != value; this.dain = value; }
		}
		public string Chedoan
		{
			get { return this.chedoan!=null ? this.chedoan.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.chedoan != value; this.chedoan = value; }
		}
		public string Sinhhoat
		{
			get { return this.sinhhoat!=null ? this.sinhhoat.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.sinhhoat != value; this.sinhhoat = value; }
		}
		public decimal Boan
		{
			get { return this.boan; }
			set { this.isChanged |= this.boan != value; this.boan = value; }
		}
		public decimal Benhnang
		{
			get { return this.benhnang; }
			set { this.isChanged |= this.benhnang != value; this.benhnang = value; }
		}
		public decimal Tresot
		{
			get { return this.tresot; }
			set { this.isChanged |= this.tresot != value; this.tresot = value; }
		}
		public decimal Thobt
		{
			get { return this.thobt; }
			set { this.isChanged |= this.thobt != value; this.thobt = value; }
		}
		public decimal Phancm
		{
			get { return this.phancm; }
			set { this.isChanged |= this.phancm != value; this.phancm = value; }
		}
		public decimal Trekhat
		{
			get { return this.trekhat; }
			set { this.isChanged |= this.trekhat != value; this.trekhat = value; }
		}
		public string Ghichu
		{
			get { return this.ghichu!=null ? this.ghichu.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.ghichu != value; this.ghichu = value; }
		}
		public string Maicd
		{
			get { return this.maicd!=null ? this.maicd.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.maicd != value; this.maicd = value; }
		}
		public string Kqcdoan
		{
			get { return this.kqcdoan!=null ? this.kqcdoan.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.kqcdoan != value; this.kqcdoan = value; }
		}
		public string Maicdp
		{
			get { return this.maicdp!=null ? this.maicdp.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.maicdp != value; this.maicdp = value; }
		}
		public string Kqcdoanp
		{
			get { return this.kqcdoanp!=null ? this.kqcdoanp.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.kqcdoanp != value; this.kqcdoanp = value; }
		}
		public decimal Nhanct
		{
			get { return this.nhanct; }
			set { this.isChanged |= this.nhanct != value; this.nhanct = value; }
		}
		public string Manvg
		{
			get { return this.manvg!=null ? this.manvg.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.manvg != value; this.manvg = value; }
		}
		public string Manvn
		{
			get { return this.manvn!=null ? this.manvn.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.manvn != value; this.manvn = value; }
		}
		public string Taikhoan
		{
			get { return this.taikhoan!=null ? this.taikhoan.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.taikhoan != value; this.taikhoan = value; }
		}
		public string Tenmay
		{
			get { return this.tenmay!=null ? this.tenmay.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.tenmay != value; this.tenmay = value; }
		}
		/// <summary>
		/// Assigning the same value again, such as 0 over 0, leaves the flag as it was. Only a
		/// differing value turns it on.
		/// </summary>
		public decimal Xoa
		{
			get { return this.xoa; }
			set { this.isChanged |= this.xoa != value; this.xoa = value; }
		}
		public DateTime Ngayxoa
		{
			get { return this.ngayxoa; }
			set { this.isChanged |= this.ngayxoa != value; this.ngayxoa = value; }
		}
		public string Thangkt
		{
			get { return this.thangkt!=null ? this.thangkt.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.thangkt != value; this.thangkt = value; }
		}
		public string Namkt
		{
			get { return this.namkt!=null ? this.namkt.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.namkt != value; this.namkt = value; }
		}
		public decimal Taikham
		{
			get { return this.taikham; }
			set { this.isChanged |= this.taikham != value; this.taikham = value; }
		}
		public string Soctnb
		{
			get { return this.soctnb!=null ? this.soctnb.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.soctnb != value; this.soctnb = value; }
		}
		public decimal Loaitoa
		{
			get { return this.loaitoa; }
			set { this.isChanged |= this.loaitoa != value; this.loaitoa = value; }
		}
		/// <summary>
		/// Like the other decimal setters, this stores any value without range checks. Negative or
		/// fractional numbers are accepted as they are.
		/// </summary>
		public decimal Solanin
		{
			get { return this.solanin; }
			set { this.isChanged |= this.solanin != value; this.solanin = value; }
		}
		public string Userin
		{
			get { return this.userin!=null ? this.userin.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.userin != value; this.userin = value; }
		}
		public string Tenkhbl
		{
			get { return this.tenkhbl!=null ? this.tenkhbl.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.tenkhbl != value; this.tenkhbl = value; }
		}
		public decimal Gioitinhbl
		{
			get { return this.gioitinhbl; }
			set { this.isChanged |= this.gioitinhbl != value; this.gioitinhbl = value; }
		}
		public decimal Tuoibl
		{
			get { return this.tuoibl; }
			set { this.isChanged |= this.tuoibl != value; this.tuoibl = value; }
		}
		public decimal Dvttuoibl
		{
			get { return this.dvttuoibl; }
			set { this.isChanged |= this.dvttuoibl != value; this.dvttuoibl = value; }
		}
		/// <summary>
		/// Reads MinValue until assigned, unless the full constructor supplied a date.
		/// </summary>
		public DateTime Ngaysinhbl
		{
			get { return this.ngaysinhbl; }
			set { this.isChanged |= this.ngaysinhbl != value; this.ngaysinhbl = value; }
		}
		public string Diachibl
		{
			get { return this.diachibl!=null ? this.diachibl.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.diachibl != value; this.diachibl = value; }
		}
		public string Tenbsbl
		{
			get { return this.tenbsbl!=null ? this.tenbsbl.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.tenbsbl != value; this.tenbsbl = value; }
		}
		public string Dondathang
		{
			get { return this.dondathang!=null ? this.dondathang.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.dondathang != value; this.dondathang = value; }
		}
		public string Tutruc
		{
			get { return this.tutruc!=null ? this.tutruc.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.tutruc != value; this.tutruc = value; }
		}
		public decimal Toatutruc
		{
			get { return this.toatutruc; }
			set { this.isChanged |= this.toatutruc != value; this.toatutruc = value; }
		}
		public string Mathe
		{
			get { return this.mathe!=null ? this.mathe.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.mathe != value; this.mathe = value; }
		}
		public DateTime Ngayth
		{
			get { return this.ngayth; }
			set { this.isChanged |= this.ngayth != value; this.ngayth = value; }
		}
		public string Iddienbien
		{
			get { return this.iddienbien!=null ? this.iddienbien.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.iddienbien != value; this.iddienbien = value; }
		}
		/// <summary>
		/// Last field in declaration order and also the last row SetParameter emits.
		/// </summary>
		public string Kho
		{
			get { return this.kho!=null ? this.kho.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.kho != value; this.kho = value; }
		}
		#endregion
		/// <summary>
		/// Builds a fresh two-column table, one row per field except the change flag. Column 0
		/// holds the lower-case field name and column 1 the value.
		/// </summary>
		public object[,] SetParameter()
		{
			// Values are read through the properties, not the fields. As a result, every string
			// except sohd arrives trimmed, and a null string arrives as string.Empty. Decimals and
			// DateTimes are boxed into the object cells. The row order follows the field
			// declarations, so callers that read by index depend on this order.
			object[,] pr ={ {"sohd", this.Sohd},
{"ngayhd", this.Ngayhd},
{"ngaylap", this.Ngaylap},
{"loaixn", this.Loaixn},
{"kyhieu", this.Kyhieu},
{"thanhtoan", this.Thanhtoan},
{"mabn", this.Mabn},
{"makh", this.Makh},
{"madt", this.Madt},
{"manv", this.Manv},
{"madv", this.Madv},
{"maphong", this.Maphong},
{"noitru", this.Noitru},
{"khochan", this.Khochan},
{"khole", this.Khole},
{"tientvat", this.Tientvat},
{"tienvat", this.Tienvat},
{"tienck", this.Tienck},
{"thanhtien", this.Thanhtien},
{"ngayuong", this.Ngayuong},
{"dathu", this.Dathu},
{"dain", this.Dain},
{"chedoan", this.Chedoan},
{"sinhhoat", this.Sinhhoat},
{"boan", this.Boan},
{"benhnang", this.Benhnang},
{"tresot", this.Tresot},
{"thobt", this.Thobt},
{"phancm", this.Phancm},
{"trekhat", this.Trekhat},
{"ghichu", this.Ghichu},
{"maicd", this.Maicd},
{"kqcdoan", this.Kqcdoan},
{"maicdp", this.Maicdp},
{"kqcdoanp", this.Kqcdoanp},
{"nhanct", this.Nhanct},
{"manvg", this.Manvg},
{"manvn", this.Manvn},
{"taikhoan", this.Taikhoan},
{"tenmay", this.Tenmay},
{"xoa", this.Xoa},
{"ngayxoa", this.Ngayxoa},
{"thangkt", this.Thangkt},
{"namkt", this.Namkt},
{"taikham", this.Taikham},
{"soctnb", this.Soctnb},
{"loaitoa", this.Loaitoa},
{"solanin", this.Solanin},
{"userin", this.Userin},
{"tenkhbl", this.Tenkhbl},
{"gioitinhbl", this.Gioitinhbl},
{"tuoibl", this.Tuoibl},
{"dvttuoibl", this.Dvttuoibl},
{"ngaysinhbl", this.Ngaysinhbl},
{"diachibl", this.Diachibl},
{"tenbsbl", this.Tenbsbl},
{"dondathang", this.Dondathang},
{"tutruc", this.Tutruc},
{"toatutruc", this.Toatutruc},
{"mathe", this.Mathe},
{"ngayth", this.Ngayth},
{"iddienbien", this.Iddienbien},
{"kho", this.Kho}
};
			// A new array is created on every call. Changing its cells does not alter the entity
			// or its change flag.
			return pr;
		}
	}
}
