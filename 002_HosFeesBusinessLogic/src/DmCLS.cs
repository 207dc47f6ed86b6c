/*
 * Passes CLS lookups straight to a DmCLSAdapter created with each instance, and keeps one DmCLS
 * entity that callers read or replace through dmcls.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;
namespace HosFees.BusinessLogic
{
    public class DmCLS
    {
        protected DmCLSAdapter objDmCLSAdapter = new DmCLSAdapter();

        protected HosFees.DataAccess.Entities.DmCLS objDmCLS = new HosFees.DataAccess.Entities.DmCLS();

        public HosFees.DataAccess.Entities.DmCLS dmcls
        {
            get
            {
                return objDmCLS;
            }
            set
            {
                objDmCLS = value;
            }
        }

        public DataTable GetCLS(int bhyt)
        {
            return objDmCLSAdapter.GetCLS(bhyt);
        }

        /// <summary>
        /// Both the code and the gender value go to GetCLSCon unchanged, and neither is checked
        /// here.
        /// </summary>
        public DataTable GetCLSCon(string pMaCls, int pGioiTinh)
        {
            return objDmCLSAdapter.GetCLSCon(pMaCls, pGioiTinh);
        }


    }
}
