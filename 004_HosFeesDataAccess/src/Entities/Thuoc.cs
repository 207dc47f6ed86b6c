namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Drug invoice rows (table current.pshdxn) of one visit and day, with the fee voucher number
	/// (soctvp) the Thuoc adapter stamps on them.
	/// </summary>
	public class Thuoc: ChungTuThuoc
	{
		#region Fields
		private string soctvp;
		#endregion
		#region Constructors
		public Thuoc()
		{
		}
		#endregion
		#region Properties
		public string Soctvp
		{
			get { return this.soctvp!=null ? this.soctvp.TrimEnd() : string.Empty; }
			set { this.soctvp = value; }
		}
		#endregion
	}
}
