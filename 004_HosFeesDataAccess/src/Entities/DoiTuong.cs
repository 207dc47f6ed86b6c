namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Patient group (table current.dmdoituong); the business layer only holds it.
	/// </summary>
	public class DoiTuong: IEntity
	{
	}
}
