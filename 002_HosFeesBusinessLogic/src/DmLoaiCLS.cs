/*
 * Returns the adapter's CLS type table unchanged and keeps one DmLoaiCLS entity, created with the
 * object, that callers read or swap through dmloaicls.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;

namespace HosFees.BusinessLogic
{
   public class DmLoaiCLS
    {
        protected DmLoaiCLSAdapter objDmLoaiCLSAdapter = new DmLoaiCLSAdapter();

        protected HosFees.DataAccess.Entities.DmLoaiCLS objDmLoaiCLS = new HosFees.DataAccess.Entities.DmLoaiCLS();

        public DataTable GetLoaiCLS()
        {
            return objDmLoaiCLSAdapter.GetLoaiCLS();
        }


    /// <summary>
    /// Assigning replaces the held reference outright, with no copy and no validation.
    /// </summary>
    public HosFees.DataAccess.Entities.DmLoaiCLS dmloaicls
        {
            get
            {
                return objDmLoaiCLS;
            }
            set
            {
                objDmLoaiCLS = value;
            }
        }


    }
}
