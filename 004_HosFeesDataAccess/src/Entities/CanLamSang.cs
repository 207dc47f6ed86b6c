/*
 * Carries one ordered paraclinical service line between the business layer and its adapter as a
 * plain property bag with no logic of its own. The text properties share one rule: a null field
 * reads as an empty string and any other value loses its trailing whitespace. The numeric and date
 * properties return exactly what was set.
 */
using System;
using System.Data;
namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Ordered paraclinical service of one visit (table current.chidinhcls); Chidinh holds the rows
	/// to write and Cls the row to delete.
	/// </summary>
	public class CanLamSang: IEntity
	{
		#region Fields
		/// <summary>
		/// Fields start null, and nothing is validated on set, so any length or content passes
		/// through to whoever writes the row.
		/// </summary>
		private string mabn;
		private string makb;
		private string maba;
		/// <summary>
		/// The decimal fields here and below (noitru, dath, dain, dathu, xoa) read 0 until set, and
		/// the class gives no other meaning to their values.
		/// </summary>
		private decimal noitru;
		private string madt;
		private string madv;
		private string maphong;
		/// <summary>
		/// An unset date reads as DateTime.MinValue, not null, so callers must test for that value
		/// to tell that a date is missing.
		/// </summary>
		private DateTime ngaykcb;
		private string manv;
		private string soctvp;
		private string loaixn;
		private decimal dath;
		private decimal dain;
		private decimal dathu;
		private string taikhoan;
		private string tenmay;
		private decimal xoa;
		private DateTime ngayxoa;
		private string thangkt;
		private string namkt;
		/// <summary>
		/// The table and the row are kept by reference, so changes the caller makes to them
		/// afterwards are seen through Chidinh and Cls, and either may be null.
		/// </summary>
		private DataTable chidinh;
		private DataRow cls;
		#endregion
		#region Constructors
		public CanLamSang()
		{
		}
		#endregion
		#region Properties
		public string Mabn
		{
			// Trailing spaces are cut on read, so a stored "BN01   " reads as "BN01" and a value
			// read back may not equal the one that was set.
			get { return this.mabn!=null ? this.mabn.TrimEnd() : string.Empty; }
			set { this.mabn = value; }
		}
		public string Makb
		{
			get { return this.makb!=null ? this.makb.TrimEnd() : string.Empty; }
			set { this.makb = value; }
		}
		public string Maba
		{
			get { return this.maba!=null ? this.maba.TrimEnd() : string.Empty; }
			set { this.maba = value; }
		}
		public decimal Noitru
		{
			get { return this.noitru; }
			set { this.noitru = value; }
		}
		public string Madt
		{
			get { return this.madt!=null ? this.madt.TrimEnd() : string.Empty; }
			set { this.madt = value; }
		}
		public string Madv
		{
			get { return this.madv!=null ? this.madv.TrimEnd() : string.Empty; }
			set { this.madv = value; }
		}
		public string Maphong
		{
			get { return this.maphong!=null ? this.maphong.TrimEnd() : string.Empty; }
			set { this.maphong = value; }
		}
		public DateTime Ngaykcb
		{
			get { return this.ngaykcb; }
			set { this.ngaykcb = value; }
		}
		public string Manv
		{
			get { return this.manv!=null ? this.manv.TrimEnd() : string.Empty; }
			set { this.manv = value; }
		}
		public string Soctvp
		{
			get { return this.soctvp!=null ? this.soctvp.TrimEnd() : string.Empty; }
			set { this.soctvp = value; }
		}
		public string Loaixn
		{
			get { return this.loaixn!=null ? this.loaixn.TrimEnd() : string.Empty; }
			set { this.loaixn = value; }
		}
		public decimal Dath
		{
			get { return this.dath; }
			set { this.dath = value; }
		}
		public decimal Dain
		{
			get { return this.dain; }
			set { this.dain = value; }
		}
		public decimal Dathu
		{
			get { return this.dathu; }
			set { this.dathu = value; }
		}
		public string Taikhoan
		{
			get { return this.taikhoan!=null ? this.taikhoan.TrimEnd() : string.Empty; }
			set { this.taikhoan = value; }
		}
		public string Tenmay
		{
			get { return this.tenmay!=null ? this.tenmay.TrimEnd() : string.Empty; }
			set { this.tenmay = value; }
		}
		public decimal Xoa
		{
			get { return this.xoa; }
			set { this.xoa = value; }
		}
		public DateTime Ngayxoa
		{
			get { return this.ngayxoa; }
			set { this.ngayxoa = value; }
		}
		public string Thangkt
		{
			get { return this.thangkt!=null ? this.thangkt.TrimEnd() : string.Empty; }
			set { this.thangkt = value; }
		}
		public string Namkt
		{
			get { return this.namkt!=null ? this.namkt.TrimEnd() : string.Empty; }
			set { this.namkt = value; }
		}
		public DataTable Chidinh
		{
			get { return this.chidinh; }
			set { this.chidinh = value; }
		}
		public DataRow Cls
		{
			get { return this.cls; }
			set { this.cls = value; }
		}
		#endregion
	}
}
