/*
 * Forwards two groups of operations to one adapter. The DMToThuPhi object carries the state for
 * GetDMToThuPhi and for the add, delete and update calls. The BCToThuPhi object carries the state
 * for GetCTBaoCaoQuy and for the BC add and delete calls. Callers set values on the matching
 * object before each call. ExitsMaTo, GetBaoCaoQuy, GenerateSoHD and GetQuyDauKy take their inputs
 * as arguments and read neither object.
 */
using System;
using System.Data;
using HosFees.DataAccessV2;
using HosFees.DataAccessV2.AdaptersV2;

namespace HosFees.BusinessLogicV2
{
    public class ToThuPhi
    {
        protected HosFees.DataAccessV2.AdaptersV2.ToThuPhi objToThuPhiAd = new HosFees.DataAccessV2.AdaptersV2.ToThuPhi();
        protected HosFees.DataAccessV2.ToThuPhi objToThuPhi = new HosFees.DataAccessV2.ToThuPhi();
        /// <summary>
        /// A second state object, kept separate so report rows and catalogue rows can be filled
        /// independently.
        /// </summary>
        protected HosFees.DataAccessV2.BCToThuPhi objBCToThuPhi = new HosFees.DataAccessV2.BCToThuPhi();

        public ToThuPhi() 
        {
        }

        #region Property
        public HosFees.DataAccessV2.ToThuPhi DMToThuPhi
        {
            get { return objToThuPhi; }
            set { objToThuPhi = value; }
        }


        public HosFees.DataAccessV2.BCToThuPhi BCToThuPhi
        {
            get { return objBCToThuPhi; }
            set { objBCToThuPhi = value; }
        }
        
        #endregion

        public DataTable GetDMToThuPhi()
        {
            return objToThuPhiAd.GetDMToThuPhi(objToThuPhi); 
        }

        /// <summary>
        /// Uses only pMaTo. ThemDMToThuPhi below does not call it, so a check for an existing code
        /// must be made by the caller first.
        /// </summary>
        public bool ExitsMaTo(string pMaTo)
        {
            return objToThuPhiAd.ExitsMaTo(pMaTo); 
        }

        public void ThemDMToThuPhi()
        {
            objToThuPhiAd.ThemDMToThuPhi(objToThuPhi); 
        }

        public void XoaDMToThuPhi()
        {
            objToThuPhiAd.XoaDMToThuPhi(objToThuPhi);
        }

        public void CapNhatDMToThuPhi()
        {
            objToThuPhiAd.CapNhatDMToThuPhi(objToThuPhi);
        }

        /// <summary>
        /// Reads from BCToThuPhi, unlike GetBaoCaoQuy below, which takes pMaTo and pSoCT directly.
        /// </summary>
        public DataTable GetCTBaoCaoQuy()
        {
            return objToThuPhiAd.GetCTBaoCaoQuy(objBCToThuPhi);
        }

        public DataTable GetBaoCaoQuy(string pMaTo, string pSoCT)
        {
            return objToThuPhiAd.GetBaoCaoQuy(pMaTo, pSoCT);
            
        }

        /// <summary>
        /// Returns whatever the adapter returns as a plain object, so callers must cast or convert
        /// it themselves.
        /// </summary>
        public Object GenerateSoHD(string pThang, string pNam, string pTenmay, string pLoaixn, string pMaloai)
        {
            return objToThuPhiAd.GenerateSoHD(pThang, pNam, pTenmay, pLoaixn, pMaloai);
        }

        /// <summary>
        /// Takes pMaTo as an argument and reads neither state object.
        /// </summary>
        public decimal GetQuyDauKy(string pMaTo)
        {
            return objToThuPhiAd.GetQuyDauKy(pMaTo);
        }

        /// <summary>
        /// ThemBCToThuPhi and XoaBCToThuPhi pass BCToThuPhi, not DMToThuPhi, so the report object
        /// must be filled before these calls.
        /// </summary>
        public void ThemBCToThuPhi()
        {
            objToThuPhiAd.ThemBCToThuPhi(objBCToThuPhi);
        }

        public void XoaBCToThuPhi()
        {
            objToThuPhiAd.XoaBCToThuPhi(objBCToThuPhi);
        }

    }
}
