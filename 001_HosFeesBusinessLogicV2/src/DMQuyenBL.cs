/*
 * Wraps one data-access adapter and one state object that both share this class's name in other
 * namespaces. Every method except QuyenBLExists passes that state object to the adapter, so the
 * values set on dmQuyenBL before a call decide what is read, saved, deleted or switched on or off.
 */
using System.Data;
using HosFees.DataAccessV2;
using HosFees.DataAccessV2.AdaptersV2;

namespace HosFees.BusinessLogicV2
{
    public class DMQuyenBL
    {
        /// <summary>
        /// Both fields use full namespace paths because each type is also named DMQuyenBL.
        /// </summary>
        protected HosFees.DataAccessV2.AdaptersV2.DMQuyenBL objDMQuyenBLAd = new HosFees.DataAccessV2.AdaptersV2.DMQuyenBL();
        protected HosFees.DataAccessV2.DMQuyenBL objDMQuyenBL = new HosFees.DataAccessV2.DMQuyenBL();

        public DMQuyenBL()
        {
        }

        #region Property
        /// <summary>
        /// Replacing the object changes what every later call passes to the adapter; nothing is
        /// copied.
        /// </summary>
        public HosFees.DataAccessV2.DMQuyenBL dmQuyenBL
        {
            get { return objDMQuyenBL; }
            set { objDMQuyenBL = value; }
        }

        #endregion

        public DataTable GetQuyenBL()
        {
            return objDMQuyenBLAd.GetQuyenBL(objDMQuyenBL);
        }

        public DataSet GetDMQuyenBL()
        {
            return objDMQuyenBLAd.GetDMQuyenBL(objDMQuyenBL);
        }

        /// <summary>
        /// Not cached: each read asks the adapter again, so the answer follows the current
        /// dmQuyenBL values.
        /// </summary>
        public bool DaSuDung
        {
            get { return objDMQuyenBLAd.QuyenBLDaSD(objDMQuyenBL); }
        }

        /// <summary>
        /// Uses only its arguments, so a pQuyen and pKyHieu pair can be checked before LuuThem
        /// without filling dmQuyenBL.
        /// </summary>
        public bool QuyenBLExists(string pQuyen, string pKyHieu)
        {
            return objDMQuyenBLAd.QuyenBLExists(pQuyen, pKyHieu);
        }

        public void Xoa()
        {
            objDMQuyenBLAd.Xoa(objDMQuyenBL);
        }

        public void LuuThem()
        {
            objDMQuyenBLAd.LuuThem(objDMQuyenBL); 
        }

        public void LuuChinh()
        {
            objDMQuyenBLAd.LuuChinh(objDMQuyenBL);
        }

        public void NgungSuDung()
        {
            objDMQuyenBLAd.NgungSuDung(objDMQuyenBL);
        }

        public void SuDungLai()
        {
            objDMQuyenBLAd.SuDungLai(objDMQuyenBL);
        }

        public string GetSoBLHienTai()
        {
            return objDMQuyenBLAd.GetSoBLHienTai(objDMQuyenBL);
        }
    }
}
