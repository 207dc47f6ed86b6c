/*
 * Holds one catalog record of text fields plus three integer fields, with a change flag shared by
 * every setter. Unlike the other entities, getters return stored strings untouched: no trimming,
 * and null comes back as null. Two fields start with non-empty defaults, khoaduoc at 0 and dieutri
 * at "1".
 */
using Npgsql;
namespace HosFees.DataAccess.Entities
{
	public class DmDonVi: IEntity
	{
		#region Fields
		/// <summary>
		/// Set to true by the two shorter constructors and left false by the full one. After that,
		/// only a setter with a differing value changes it, and it never goes back to false.
		/// </summary>
		private bool isChanged = false;
		private string madv;
		private string tendv;
		private string diachi;
		private string dienthoai;
		private string fax;
		private string mathue;
		private string nguoidd;
		private string dienthoaidd;
		private string baocao;
		private string vietngan;
		private int loaidv;
		private int trangthai;
		private int khoaduoc = 0;
		/// <summary>
		/// The string "1" is kept by both shorter constructors and is replaced only by the full
		/// constructor or the setter.
		/// </summary>
		private string dieutri = "1";
		#endregion
		#region Constructors
		public DmDonVi()
		{
			this.isChanged = true;
		}
		/// <summary>
		/// Only the code and this integer are filled in; the other strings stay null and dieutri
		/// stays "1". The instance starts flagged as changed.
		/// </summary>
		public DmDonVi(string madv, int khoaduoc)
		{
			this.isChanged = true;
			this.madv = madv;
			this.khoaduoc = khoaduoc;
		}
		/// <summary>
		/// Assigns fields directly, so IsChanged starts false. A null dieutri passed here replaces
		/// the "1" default.
		/// </summary>
		public DmDonVi(string madv, string tendv, string diachi, string dienthoai, string fax, string mathue, string nguoidd, string dienthoaidd, string baocao, string vietngan, int loaidv, int trangthai, int khoaduoc, string dieutri)
		{
			this.madv = madv;
			this.tendv = tendv;
			this.diachi = diachi;
			this.dienthoai = dienthoai;
			this.fax = fax;
			this.mathue = mathue;
			this.nguoidd = nguoidd;
			this.dienthoaidd = dienthoaidd;
			this.baocao = baocao;
			this.vietngan = vietngan;
			this.loaidv = loaidv;
			this.trangthai = trangthai;
			this.khoaduoc = khoaduoc;
			this.dieutri = dieutri;
		}
		#endregion
		#region Properties
		public bool IsChanged
		{
			get { return this.isChanged;}
		}
		public string Madv
		{
			// Returns the raw stored value, so padding is preserved and an unset code comes back
			// null.
			get { return this.madv; }
			set { this.isChanged |= this.madv != value; this.madv = value; }
		}
		public string Tendv
		{
			get { return this.tendv; }
			set { this.isChanged |= this.tendv != value; this.tendv = value; }
		}
		public string Diachi
		{
			get { return this.diachi; }
			set { this.isChanged |= this.diachi != value; this.diachi = value; }
		}
		public string Dienthoai
		{
			get { return this.dienthoai; }
			set { this.isChanged |= this.dienthoai != value; this.dienthoai = value; }
		}
		public string Fax
		{
			get { return this.fax; }
			set { this.isChanged |= this.fax != value; this.fax = value; }
		}
		public string Mathue
		{
			get { return this.mathue; }
			set { this.isChanged |= this.mathue != value; this.mathue = value; }
		}
		public string Nguoidd
		{
			get { return this.nguoidd; }
			set { this.isChanged |= this.nguoidd != value; this.nguoidd = value; }
		}
		public string Dienthoaidd
		{
			get { return this.dienthoaidd; }
			set { this.isChanged |= this.dienthoaidd != value; this.dienthoaidd = value; }
		}
		public string Baocao
		{
			get { return this.baocao; }
			set { this.isChanged |= this.baocao != value; this.baocao = value; }
		}
		public string Vietngan
		{
			get { return this.vietngan; }
			set { this.isChanged |= this.vietngan != value; this.vietngan = value; }
		}
		public int Loaidv
		{
			get { return this.loaidv; }
			// Integer comparison. Assigning the same number leaves the flag as it was.
			set { this.isChanged |= this.loaidv != value; this.loaidv = value; }
		}
		public int Trangthai
		{
			get { return this.trangthai; }
			set { this.isChanged |= this.trangthai != value; this.trangthai = value; }
		}
		public int Khoaduoc
		{
			get { return this.khoaduoc; }
			set { this.isChanged |= this.khoaduoc != value; this.khoaduoc = value; }
		}
		public string Dieutri
		{
			get { return this.dieutri; }
			set { this.isChanged |= this.dieutri != value; this.dieutri = value; }
		}
		#endregion
	}
}
