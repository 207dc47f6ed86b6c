namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Service category; the business layer only holds it.
	/// </summary>
	public class DmLoaiCLS: IEntity
	{
	}
}
