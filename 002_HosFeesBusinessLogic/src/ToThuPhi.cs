/*
 * Wraps a data-access adapter for ToThuPhi records: lookups return the adapter's DataTable,
 * Boolean or decimal as is, and inserts, updates, deletes and printing are forwarded with their
 * arguments unchanged. Nothing here validates input or calls one method from another, so any
 * required sequence of calls must come from the caller.
 */
using System;
using System.Data;

namespace HosFees.BusinessLogic
{
    public class ToThuPhi
    {
        /// <summary>
        /// One adapter is created per ToThuPhi instance, and every method below delegates to it.
        /// </summary>
        protected HosFees.DataAccess.Adapters.ToThuPhi objToThuPhi = new HosFees.DataAccess.Adapters.ToThuPhi();
        public ToThuPhi()
        {
        }

       
        public DataTable GetDmToThuPhi(string pMaTo)
        {
            return objToThuPhi.GetDmToThuPhi(pMaTo);
        }

        public DataTable GetDanhMucToThuPhi()
        {
            return objToThuPhi.GetDanhMucToThuPhi();
        }

        public void Insert(string pMaTo, string pDienGiai, decimal pQuyDauKy)
        {
            objToThuPhi.Insert(pMaTo, pDienGiai, pQuyDauKy);
        }

        /// <summary>
        /// Returns the adapter's Boolean as is; this class never calls it itself, so Insert and
        /// Update run whether or not the caller checked first.
        /// </summary>
        public Boolean checkMaTo(string pMaTo)
        {
            return objToThuPhi.checkMaTo(pMaTo);
        }

        public void Delete(string pMaTo)
        {
            objToThuPhi.Delete(pMaTo);
        }

        public void Update(string pMaTo, string pDienGiai, decimal pQuyDauKy)
        {
            objToThuPhi.Update(pMaTo, pDienGiai, pQuyDauKy);
        }

        public void UpdateMaToThuPhi(string pMabn, string pMakb, string pSoct, string pLoai, string pMaTo, int pDaBaoCao)
        {
            objToThuPhi.UpdateMaToThuPhi(pMabn, pMakb, pSoct, pLoai, pMaTo, pDaBaoCao);
        }

        /// <summary>
        /// pMaTo and pSoct go to the adapter unchanged; this layer does not trim or verify them.
        /// </summary>
        public DataTable GetBaoCaoQuy(string pMaTo, string pSoct)
        {
            
            return objToThuPhi.GetBaoCaoQuy(pMaTo, pSoct);
        }

        public DataTable GetTaiKhoanThuocTo(string pMaTo)
        {
            
            return objToThuPhi.GetTaiKhoanThuocTo(pMaTo);
        }

        /// <summary>
        /// All fourteen values are forwarded in their declared order; many are adjacent decimals or
        /// strings, so an argument swapped at the call site compiles and is passed on unnoticed.
        /// </summary>
        public void InsertToThuPhi(string pTTPsoct, string pTTPtaikhoan, DateTime pTTPngaylap, decimal pTTPquydauky, decimal pTTPtongthucthu, decimal pTTPtongtamung, decimal pTTPtongchi, decimal pTTPtongnop, decimal pTTPquycuoiky, string pTTPchitietnop, string pTTPthangkt, string pTTPnamkt, string pTTPtaikhoanlap, string pTTPmato)
        {
            objToThuPhi.InsertToThuPhi(pTTPsoct, pTTPtaikhoan, pTTPngaylap, pTTPquydauky, pTTPtongthucthu, pTTPtongtamung, pTTPtongchi, pTTPtongnop, pTTPquycuoiky, pTTPchitietnop, pTTPthangkt, pTTPnamkt, pTTPtaikhoanlap, pTTPmato);
        }

        /// <summary>
        /// pNgayLV is a string here, unlike the DateTime ngaylv in the Thuoc wrappers, and it is
        /// passed on without parsing.
        /// </summary>
        public DataTable GetChungTuBaoCaoQuy(string pNgayLV, string pThangKT, string pNamKT)
        {
            return objToThuPhi.GetChungTuBaoCaoQuy(pNgayLV, pThangKT, pNamKT);
        }

        public void DeleteChungTuBaoCaoQuy(string pSoct, string pThangKT, string pNamKT)
        {
            objToThuPhi.DeleteChungTuBaoCaoQuy(pSoct, pThangKT, pNamKT);
        }

        /// <summary>
        /// condition is an untyped object handed straight to the adapter, so its expected form is
        /// decided there.
        /// </summary>
        public void UpdateChungTuBaoCaoQuy(string pSoct, string pMaTo, string pThangKT, string pNamKT, object condition)
        {
            objToThuPhi.UpdateChungTuBaoCaoQuy(pSoct, pMaTo, pThangKT, pNamKT, condition);
        }

        /// <summary>
        /// Returns the adapter's decimal directly, with no default or rounding applied here.
        /// </summary>
        public decimal GetTongTienCon(string pMaTo, string pThangKT, string pNamKT)
        {
            return objToThuPhi.GetTongTienCon(pMaTo, pThangKT, pNamKT);
        }

        /// <summary>
        /// Returns nothing; any output the print produces happens inside the adapter call.
        /// </summary>
        public void PrintChungTu(string pSoct, string pMaTo, string pThangKT, string pNamKT)
        {
            objToThuPhi.PrintChungTu(pSoct, pMaTo, pThangKT, pNamKT);
        }
    }
}
