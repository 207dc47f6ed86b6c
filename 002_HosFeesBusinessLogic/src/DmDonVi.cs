/*
 * Forwards unit queries, including the filter string, to this instance's adapter and exposes a
 * single DmDonVi entity through dmdonvi.
 */
namespace HosFees.BusinessLogic
{
    public class DmDonVi
    {
        protected HosFees.DataAccess.Adapters.DmDonVi objDmDonViAdapter = new HosFees.DataAccess.Adapters.DmDonVi();
        protected HosFees.DataAccess.Entities.DmDonVi objDmDonVi = new HosFees.DataAccess.Entities.DmDonVi();
        public System.Data.DataTable GetDonVi(string filter)
        {
            return objDmDonViAdapter.GetDonVi(filter);
        }
        /// <summary>
        /// The getter hands out the same instance, so edits made through it stay in the held
        /// entity.
        /// </summary>
        public HosFees.DataAccess.Entities.DmDonVi dmdonvi
        {
            get
            {
                return objDmDonVi;
            }
            set
            {
                objDmDonVi = value;
            }
        }
    }
}
