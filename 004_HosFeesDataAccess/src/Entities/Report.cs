namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Report entity; the business layer only holds it, the report methods take their own arguments.
	/// </summary>
	public class Report: IEntity
	{
	}
}
