/*
 * Forwards four lookups to an IN_CDTuDoAD adapter, and each one passes the single IN_CDTuDoIE
 * object held here. GetDMCLS and GetDMBoCLS return DataSets, while GetDMLoaiCLS and GetChungTu
 * return single DataTables.
 */
using System.Data;
using HosFees.DataAccessV2;
using HosFees.DataAccessV2.AdaptersV2;

namespace HosFees.BusinessLogicV2
{
    public class IN_CDTuDoBL
    {
        protected IN_CDTuDoAD objIN_CDTuDoAd = new IN_CDTuDoAD();
        protected IN_CDTuDoIE objIN_CDTuDo = new IN_CDTuDoIE();
        public IN_CDTuDoBL() 
        {
        }

        #region Property

        /// <summary>
        /// Set or fill this before a lookup to change what the next call passes.
        /// </summary>
        public IN_CDTuDoIE IN_CDTuDoIE
        {
            get { return objIN_CDTuDo; }
            set { objIN_CDTuDo = value; }
        }

        #endregion

        public DataSet GetDMCLS()
        {
            return objIN_CDTuDoAd.GetDMCLS(objIN_CDTuDo);
        }

        public DataTable GetDMLoaiCLS()
        {
            return objIN_CDTuDoAd.GetDMLoaiCLS(objIN_CDTuDo);
        }

        public DataSet GetDMBoCLS()
        {
            return objIN_CDTuDoAd.GetDMBoCLS(objIN_CDTuDo);
        }

        public DataTable GetChungTu()
        {
            return objIN_CDTuDoAd.GetChungTu(objIN_CDTuDo); 
        }
    }
}
