// Replacement for the maker's OTH.Common.PostgreSQLConvert: reads a number from a PostgreSQL value.
namespace OTH.Common
{
    public static class PostgreSQLConvert
    {
        /// <summary>Null, DBNull and blank give 0.</summary>
        public static decimal ToDecimal(object value)
        {
            return value.toDecimal();
        }
    }
}
