namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Clinic registration (table current.psdangky), identified by the visit code.
	/// </summary>
	public class PsDangKy: IEntity
	{
		#region Fields
		private string makb;
		#endregion
		#region Constructors
		public PsDangKy()
		{
		}
		#endregion
		#region Properties
		public string Makb
		{
			get { return this.makb!=null ? this.makb.TrimEnd() : string.Empty; }
			set { this.makb = value; }
		}
		#endregion
	}
}
