/*
 * Read-only wrapper whose two GetChuCai overloads pass two or three untyped filters to the adapter
 * and return its DataTable unchanged.
 */
using System.Data;
using Adapters = HosFees.DataAccess.Adapters;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for ChuCai
    /// </summary>
    public class ChuCai
    {
        protected Adapters.ChuCai objChuCaiAdapter = new Adapters.ChuCai();
        
        public DataTable GetChuCai(object filter1, object filter2)
        {
            return this.objChuCaiAdapter.GetChuCai(filter1, filter2);
        }
        /// <summary>
        /// The three-filter form calls a separate adapter overload; nothing here merges or checks
        /// the filters.
        /// </summary>
        public DataTable GetChuCai(object filter1, object filter2, object filter3)
        {
            return this.objChuCaiAdapter.GetChuCai(filter1, filter2, filter3);
        }
    }
}
