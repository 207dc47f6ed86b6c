/*
 * Fetches log rows through the adapter, either all of them or only those for one accounting month
 * and year given as strings.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;

namespace HosFees.BusinessLogic
{
    public class NhatKy
    {
        protected HosFees.DataAccess.Adapters.NhatKy objNhatKyAdapter = new HosFees.DataAccess.Adapters.NhatKy();

        public System.Data.DataTable GetNhatKy()
        {
            return objNhatKyAdapter.GetNhatKy();
        }
        /// <summary>
        /// Month comes before year here, and both strings are passed on unparsed.
        /// </summary>
        public System.Data.DataTable GetNhatKyTheoThang(string pThangKT, string pNamKT)
        {
            return objNhatKyAdapter.GetNhatKyTheoThang(pThangKT, pNamKT);
        }
    }
}
