/*
 * Passes the filter object untyped to the adapter's GetLoaiBv and returns its DataTable as is.
 */
using System.Data;
namespace HosFees.BusinessLogic
{
    public class DmLoaiBv
    {
        protected HosFees.DataAccess.Adapters.DmLoaiBv objChuCaiAdapter = new HosFees.DataAccess.Adapters.DmLoaiBv();

        public System.Data.DataTable GetLoaiBv(object filter)
        {
            return objChuCaiAdapter.GetLoaiBv(filter);
        }
    }
}
