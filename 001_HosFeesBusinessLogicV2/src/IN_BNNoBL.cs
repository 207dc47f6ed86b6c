/*
 * Pairs an IN_BNNoAD adapter with one IN_BNNoIE object. GetDanhSachBN, GetChungTu and XoaGhiNo all
 * pass that same object, so callers set its values, or swap it through the property, before each
 * call.
 */
using System.Data;
using HosFees.DataAccessV2;
using HosFees.DataAccessV2.AdaptersV2;

namespace HosFees.BusinessLogicV2
{
   public class IN_BNNoBL
    {
       protected IN_BNNoAD objIN_BenhNhanNoAd = new IN_BNNoAD();
       protected IN_BNNoIE objIN_BenhNhanNo = new IN_BNNoIE();

        public IN_BNNoBL() 
        { 
        }

        #region Property

        /// <summary>
        /// A swap takes effect on the next call; the old object is no longer used here.
        /// </summary>
        public IN_BNNoIE IN_BNNoIE
        {
            get { return objIN_BenhNhanNo; }
            set { objIN_BenhNhanNo = value; }
        }

        #endregion

        public DataTable GetDanhSachBN()
        {
            return objIN_BenhNhanNoAd.GetDanhSachBN(objIN_BenhNhanNo);
        }

        public DataTable GetChungTu()
        {
            return objIN_BenhNhanNoAd.GetChungTu(objIN_BenhNhanNo);
        }

        public void XoaGhiNo()
        {
            objIN_BenhNhanNoAd.XoaGhiNo(objIN_BenhNhanNo);
        }
    }
}
