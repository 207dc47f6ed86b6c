namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Room (table current.dmphong); the business layer only holds it.
	/// </summary>
	public class DmPhong: IEntity
	{
	}
}
