/*
 * Declares GhiChu, an empty internal class with only a parameterless constructor.
 */
using Npgsql;
using NpgsqlTypes;
using LibraryApp;

namespace HosFees.DataAccessV2.AdaptersV2
{
    internal class GhiChu
    {
        public GhiChu()
        {
            
        }
    }
}
