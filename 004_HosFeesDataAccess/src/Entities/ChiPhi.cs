/*
 * Empty class with no members; it declares only the type.
 */
using OTH.Adapter.Common;


namespace HosFees.DataAccess.Entities
{
    public class ChiPhi
    {
      
    }
}
