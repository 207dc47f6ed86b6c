/*
 * Passes one IN_BienLaiTuInIE object and a caller-given path to its adapter for LuuFILE and
 * GetFILE. Neither returns a value, so any effect happens inside the adapter, on the object or at
 * the path.
 */
using HosFees.DataAccessV2;
using HosFees.DataAccessV2.AdaptersV2;

namespace HosFees.BusinessLogicV2
{
    public class IN_BienLaiTuINBL
    {
        protected IN_BienLaiTuInAD objIN_BienLaiTuInAd = new IN_BienLaiTuInAD();
        protected IN_BienLaiTuInIE objIN_BienLaiTuIn = new IN_BienLaiTuInIE();

        public IN_BienLaiTuINBL()
        {
        }
        #region Property

        public IN_BienLaiTuInIE IN_BienLaiTuInIE
        {
            get { return objIN_BienLaiTuIn; }
            set { objIN_BienLaiTuIn = value; }
        }

        #endregion

        /// <summary>
        /// path is passed through unchanged, with no checks in this class.
        /// </summary>
        public void LuuFILE(string path)
        {
            objIN_BienLaiTuInAd.LuuFILE(objIN_BienLaiTuIn, path);
        }

        public void GetFILE(string path)
        {
            objIN_BienLaiTuInAd.GetFILE(objIN_BienLaiTuIn, path);
        }
    }
}
