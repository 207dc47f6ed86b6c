namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Receipt book (table current.dmquyenbl); the string getters return the raw value, so an unset
	/// field reads as null.
	/// </summary>
	public class Dmquyenbl: IEntity
	{
		#region Fields
		private string kyhieu;
		private string quyen;
		private string tuso;
		private string denso;
		private decimal thuesuathddt;
		#endregion
		#region Constructors
		public Dmquyenbl()
		{
		}
		#endregion
		#region Properties
		public string Kyhieu
		{
			get { return this.kyhieu; }
			set { this.kyhieu = value; }
		}
		public string Quyen
		{
			get { return this.quyen; }
			set { this.quyen = value; }
		}
		public string Tuso
		{
			get { return this.tuso; }
			set { this.tuso = value; }
		}
		public string Denso
		{
			get { return this.denso; }
			set { this.denso = value; }
		}
		public decimal Thuesuathddt
		{
			get { return this.thuesuathddt; }
			set { this.thuesuathddt = value; }
		}
		#endregion
	}
}
