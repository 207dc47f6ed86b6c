namespace HosFees.DataAccess
{
    /// <summary>
    /// Marks an entity that the adapters take; every entity of the data access parts implements it.
    /// </summary>
    public interface IEntity
    {
    }
}
