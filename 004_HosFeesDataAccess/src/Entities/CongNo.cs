/*
 * Holds one record of account balance amounts keyed by three codes, with accounting month and year
 * strings and a deletion date. Setters compare each new value with the stored one and turn on a
 * shared change flag only when they differ. String getters trim trailing whitespace and turn null
 * into an empty string.
 */
using System;
using Npgsql;
namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Implements IEntity with the same change-tracking property pattern as ChungTuThuoc, but it
	/// has no SetParameter method of its own.
	/// </summary>
	public class CongNo: IEntity
	{
		#region Fields
		/// <summary>
		/// Only the parameterless constructor sets this to true. The full constructor leaves it
		/// false, and no shown member clears it.
		/// </summary>
		private bool isChanged = false;
		private string mabn;
		private string makb;
		private string maba;
		private decimal nodk;
		private decimal psno;
		private decimal thu;
		private decimal chi;
		private decimal tamung;
		private decimal miengiam;
		private decimal thatthu;
		private decimal nock;
		private decimal xoa;
		private DateTime ngayxoa;
		private string thangkt;
		private string namkt;
		#endregion
		#region Constructors
		/// <summary>
		/// Strings stay null, decimals stay zero and ngayxoa stays DateTime.MinValue. The object
		/// starts flagged as changed.
		/// </summary>
		public CongNo()
		{
			this.isChanged = true;
		}
		/// <summary>
		/// Assigns fields directly, bypassing the setter comparisons, so the instance starts with
		/// IsChanged false.
		/// </summary>
		public CongNo(string mabn, string makb, string maba, decimal nodk, decimal psno, decimal thu, decimal chi, decimal tamung, decimal miengiam, decimal thatthu, decimal nock, decimal xoa, DateTime ngayxoa, string thangkt, string namkt)
		{
			this.mabn = mabn;
			this.makb = makb;
			this.maba = maba;
			this.nodk = nodk;
			this.psno = psno;
			this.thu = thu;
			this.chi = chi;
			this.tamung = tamung;
			this.miengiam = miengiam;
			this.thatthu = thatthu;
			this.nock = nock;
			this.xoa = xoa;
			this.ngayxoa = ngayxoa;
			this.thangkt = thangkt;
			this.namkt = namkt;
		}
		#endregion
		#region Properties
		public bool IsChanged
		{
			get { return this.isChanged;}
		}
		/// <summary>
		/// An unset code reads as an empty string here, while the field itself stays null.
		/// </summary>
		public string Mabn
		{
			get { return this.mabn!=null ? this.mabn.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.mabn != value; this.mabn = value; }
		}
		public string Makb
		{
			get { return this.makb!=null ? this.makb.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.makb != value; this.makb = value; }
		}
		public string Maba
		{
			get { return this.maba!=null ? this.maba.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.maba != value; this.maba = value; }
		}
		/// <summary>
		/// Decimal comparison is by value, so assigning 5.0m over 5m does not set the flag.
		/// </summary>
		public decimal Nodk
		{
			get { return this.nodk; }
			set { this.isChanged |= this.nodk != value; this.nodk = value; }
		}
		public decimal Psno
		{
			get { return this.psno; }
			set { this.isChanged |= this.psno != value; this.psno = value; }
		}
		public decimal Thu
		{
			get { return this.thu; }
			set { this.isChanged |= this.thu != value; this.thu = value; }
		}
		public decimal Chi
		{
			get { return this.chi; }
			set { this.isChanged |= this.chi != value; this.chi = value; }
		}
		public decimal Tamung
		{
			get { return this.tamung; }
			set { this.isChanged |= this.tamung != value; this.tamung = value; }
		}
		public decimal Miengiam
		{
			get { return this.miengiam; }
			set { this.isChanged |= this.miengiam != value; this.miengiam = value; }
		}
		public decimal Thatthu
		{
			get { return this.thatthu; }
			set { this.isChanged |= this.thatthu != value; this.thatthu = value; }
		}
		public decimal Nock
		{
			get { return this.nock; }
			set { this.isChanged |= this.nock != value; this.nock = value; }
		}
		public decimal Xoa
		{
			get { return this.xoa; }
			set { this.isChanged |= this.xoa != value; this.xoa = value; }
		}
		/// <summary>
		/// DateTime comparison uses ticks; an unset value compares as DateTime.MinValue.
		/// </summary>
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
		#endregion
	}
}
