/*
 * Holds one catalog row of codes, prices, display order and range values. Setters compare each new
 * value with the stored one and turn on a shared change flag when they differ. Getters trim
 * trailing whitespace from strings. Both constructors leave the flag false.
 */
using System;
using Npgsql;
namespace HosFees.DataAccess.Entities
{
	public class DmCLS: IEntity
	{
		#region Fields
		/// <summary>
		/// Never set to true by either constructor. It becomes true only after a setter receives a
		/// differing value, and nothing shown here clears it.
		/// </summary>
		private bool isChanged = false;
		private string macls;
		private string macha;
		private string tencls;
		private string dvt;
		private decimal bhyt;
		private decimal giabh;
		private decimal giadan;
		private decimal giadv;
		private decimal giausd;
		private decimal stt;
		private decimal mau;
		private string mabl;
		private string maloai;
		private string kho;
		private string trisobt;
		private string ketqua;
		private decimal min;
		private decimal max;
		private decimal gioitinh;
		private decimal laybo;
		#endregion
		#region Constructors
		/// <summary>
		/// Fills every string with "" and every decimal with 0 instead of leaving null defaults.
		/// Because of this, Macls, which reads its field without a null fallback, returns "" on a
		/// fresh instance. IsChanged starts false here, unlike the parameterless constructors in
		/// the other entities.
		/// </summary>
		public DmCLS()
		{
			macls = "";
			macha = "";
			tencls = "";
			dvt = "";
			bhyt = 0;
			giabh = 0;
			giadan = 0;
			giadv = 0;
			giausd = 0;
			stt = 0;
			mau = 0;
			mabl = "";
			maloai = "";
			kho = "";
			trisobt = "";
			ketqua = "";
			min = 0;
			max = 0;
			gioitinh = 0;
			laybo = 0;
		}
		/// <summary>
		/// Copies arguments straight into fields, with no setter comparison and no change flag. A
		/// null passed for macls stays null in the field.
		/// </summary>
		public DmCLS(string macls, string macha, string tencls, string dvt, decimal bhyt, decimal giabh, decimal giadan, decimal giadv, decimal giausd, decimal stt, decimal mau, string mabl, string maloai, string kho, string trisobt, string ketqua, decimal min, decimal max, decimal gioitinh, decimal laybo)
		{
			this.macls = macls;
			this.macha = macha;
			this.tencls = tencls;
			this.dvt = dvt;
			this.bhyt = bhyt;
			this.giabh = giabh;
			this.giadan = giadan;
			this.giadv = giadv;
			this.giausd = giausd;
			this.stt = stt;
			this.mau = mau;
			this.mabl = mabl;
			this.maloai = maloai;
			this.kho = kho;
			this.trisobt = trisobt;
			this.ketqua = ketqua;
			this.min = min;
			this.max = max;
			this.gioitinh = gioitinh;
			this.laybo = laybo;
		}
		#endregion
		#region Properties
		public bool IsChanged
		{
			get { return this.isChanged;}
		}
		/// <summary>
		/// Trims trailing whitespace from the code. It relies on the field holding a string, which
		/// the parameterless constructor provides with "".
		/// </summary>
		public string Macls
		{
			get { return this.macls.TrimEnd(); }
			// Comparison uses the raw field, so assigning "X" over a stored "X " sets the flag.
			set { this.isChanged |= this.macls != value; this.macls = value; }
		}
		public string Macha
		{
			get { return this.macha!=null ? this.macha.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.macha != value; this.macha = value; }
		}
		public string Tencls
		{
			get { return this.tencls!=null ? this.tencls.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.tencls != value; this.tencls = value; }
		}
		public string Dvt
		{
			get { return this.dvt!=null ? this.dvt.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.dvt != value; this.dvt = value; }
		}
		public decimal Bhyt
		{
			get { return this.bhyt; }
			set { this.isChanged |= this.bhyt != value; this.bhyt = value; }
		}
		public decimal Giabh
		{
			get { return this.giabh; }
			set { this.isChanged |= this.giabh != value; this.giabh = value; }
		}
		public decimal Giadan
		{
			get { return this.giadan; }
			set { this.isChanged |= this.giadan != value; this.giadan = value; }
		}
		public decimal Giadv
		{
			get { return this.giadv; }
			set { this.isChanged |= this.giadv != value; this.giadv = value; }
		}
		public decimal Giausd
		{
			get { return this.giausd; }
			set { this.isChanged |= this.giausd != value; this.giausd = value; }
		}
		public decimal Stt
		{
			get { return this.stt; }
			set { this.isChanged |= this.stt != value; this.stt = value; }
		}
		public decimal Mau
		{
			get { return this.mau; }
			set { this.isChanged |= this.mau != value; this.mau = value; }
		}
		public string Mabl
		{
			get { return this.mabl!=null ? this.mabl.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.mabl != value; this.mabl = value; }
		}
		public string Maloai
		{
			get { return this.maloai!=null ? this.maloai.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.maloai != value; this.maloai = value; }
		}
		public string Kho
		{
			get { return this.kho!=null ? this.kho.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.kho != value; this.kho = value; }
		}
		public string Trisobt
		{
			get { return this.trisobt!=null ? this.trisobt.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.trisobt != value; this.trisobt = value; }
		}
		public string Ketqua
		{
			get { return this.ketqua!=null ? this.ketqua.TrimEnd() : string.Empty; }
			set { this.isChanged |= this.ketqua != value; this.ketqua = value; }
		}
		/// <summary>
		/// Stores any value as given. No relation between Min and Max is enforced in this class, so
		/// Min may exceed Max.
		/// </summary>
		public decimal Min
		{
			get { return this.min; }
			set { this.isChanged |= this.min != value; this.min = value; }
		}
		public decimal Max
		{
			get { return this.max; }
			set { this.isChanged |= this.max != value; this.max = value; }
		}
		public decimal Gioitinh
		{
			get { return this.gioitinh; }
			set { this.isChanged |= this.gioitinh != value; this.gioitinh = value; }
		}
		/// <summary>
		/// Decimal comparison is by value; assigning 0.0m over 0 leaves the flag unchanged.
		/// </summary>
		public decimal Laybo
		{
			get { return this.laybo; }
			set { this.isChanged |= this.laybo != value; this.laybo = value; }
		}
		#endregion
	}
}
