// Replacement for the maker's LibraryApp.ClsCurrentTable: FDW_SQL, which points a report query at the
// tables that hold the given accounting months.
namespace LibraryApp
{
    public static class ClsCurrentTable
    {
        /// <summary>
        /// Returns the SQL to run for the months listed in pThangKT ('MM/yyyy' quoted, comma separated).
        /// The maker's setup could keep closed months in other databases reached through foreign tables;
        /// here every month lives in the one database's current schema, so the query already names the
        /// right tables and is returned as given.
        /// </summary>
        public static string FDW_SQL(this string sql, string pThangKT = "")
        {
            return sql ?? "";
        }
    }
}
