/*
 * Looks up rows by the madt code through this instance's adapter and keeps one DoiTuong entity
 * that callers read or replace through doituong.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;

namespace HosFees.BusinessLogic
{
    public class DoiTuong
    {
        protected HosFees.DataAccess.Adapters.DoiTuong objDoiTuongAdapter = new HosFees.DataAccess.Adapters.DoiTuong();

        protected HosFees.DataAccess.Entities.DoiTuong objDoiTuong = new HosFees.DataAccess.Entities.DoiTuong();

        /// <summary>
        /// madt is passed through untouched, so null or empty values reach the adapter as given.
        /// </summary>
        public DataTable GetDoiTuong(string madt)
        {
            return objDoiTuongAdapter.GetDoiTuong(madt);
        }


    public HosFees.DataAccess.Entities.DoiTuong doituong
        {
            get
            {
                return objDoiTuong;
            }
            set
            {
                objDoiTuong = value;
            }
        }


    }
}
