/*
 * Forwards room lookups by filter string to this instance's adapter and exposes a held DmPhong
 * entity through dmphong.
 */
namespace HosFees.BusinessLogic
{
    public class DmPhong
    {
        protected HosFees.DataAccess.Adapters.DmPhong objDmPhongAdapter = new HosFees.DataAccess.Adapters.DmPhong();
        protected HosFees.DataAccess.Entities.DmPhong objDmPhong = new HosFees.DataAccess.Entities.DmPhong();
        public System.Data.DataTable GetPhong(string filter)
        {
            return objDmPhongAdapter.GetPhong(filter);
        }
        public HosFees.DataAccess.Entities.DmPhong dmphong
        {
            get
            {
                return objDmPhong;
            }
            // Accepts any value, null included, and the getter then returns that value as is.
            set
            {
                objDmPhong = value;
            }
        }
    }
}
