/*
 * Business-layer wrapper for the BenhNhanNo queries and writes, with no logic of its own. Each
 * method forwards its arguments unchanged to one data-access adapter held by the object and
 * returns what the adapter returns. The query methods return DataTable results, and Update and
 * Delete return nothing. There is no validation, conversion or caching here, so null or
 * out-of-range arguments reach the adapter exactly as given. The methods share no state other than
 * the adapter, so they can be called in any order.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Npgsql;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using HosFees.DataAccess;
namespace HosFees.BusinessLogic
{
    public class BenhNhanNo
    {
        /// <summary>
        /// One adapter is created with each wrapper instance and shared by every method below. It
        /// is protected, so subclasses can call the adapter directly or replace it.
        /// </summary>
        protected HosFees.DataAccess.Adapters.BenhNhanNo objBenhNhanNoAdapter = new HosFees.DataAccess.Adapters.BenhNhanNo();

        /// <summary>
        /// ptthanhtoan is a double here, while GetGhiNoCoNoiTruTronVienNew takes a decimal. Callers
        /// switching between the two must convert the value themselves.
        /// </summary>
        public DataTable GetGhiNo(DateTime ngaylv, string thangkt, string namkt, double ptthanhtoan, int DaThuTienCK)
        {
            return objBenhNhanNoAdapter.GetGhiNo(ngaylv, thangkt, namkt, ptthanhtoan, DaThuTienCK);
        }

        public DataTable GetThuNo(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBenhNhanNoAdapter.GetThuNo(ngaylv, thangkt, namkt);
        }

        public DataTable GetThuNoToanBo(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBenhNhanNoAdapter.GetThuNoToanBo(ngaylv, thangkt, namkt);
        }

        /// <summary>
        /// Changes a stored record identified by makb using the other three values. Any failure
        /// raised by the adapter propagates unchanged to the caller.
        /// </summary>
        public void Update(string makb, string soctvp, DateTime ngayct, string loaixn)
        {
            objBenhNhanNoAdapter.Update(makb, soctvp, ngayct, loaixn);
        }

        public void Delete(string makb)
        {
            objBenhNhanNoAdapter.Delete(makb);
        }

        /// <summary>
        /// Unlike GetThuNoToanBo, this takes an explicit start and end date plus the month and year
        /// strings, and passes all four through.
        /// </summary>
        public DataTable GetDaThuNoToanBo(DateTime pNgayBD, DateTime pNgayKT, string pThangKT, string pNamKT)
        {
            return objBenhNhanNoAdapter.GetDaThuNoToanBo(pNgayBD, pNgayKT, pThangKT, pNamKT);
        }

        public DataTable GetGhiNoCoNoiTruTronVien(DateTime ngaylv, string thangkt, string namkt, double ptthanhtoan, int DaThuTienCK)
        {
            return objBenhNhanNoAdapter.GetGhiNoCoNoiTruTronVien(ngaylv, thangkt, namkt, ptthanhtoan, DaThuTienCK);
        }

        /// <summary>
        /// This overload adds the extra percentage and two integer switches to the adapter call.
        /// Callers must pass decimals for both percentages.
        /// </summary>
        public DataTable GetGhiNoCoNoiTruTronVienNew(DateTime ngaylv, string thangkt, string namkt, decimal ptthanhtoan,
                                            int DaThuTienCK, decimal phantramtraituyen, int iNoiTru, int iGhiNoCLSThucHien)
        {
            return objBenhNhanNoAdapter.GetGhiNoCoNoiTruTronVienNew(ngaylv, thangkt, namkt, ptthanhtoan, DaThuTienCK, phantramtraituyen, iNoiTru, iGhiNoCLSThucHien);
        }

        public DataTable GetDaXoaNo(DateTime pNgayBD, DateTime pNgayKT, string pThangKT, string pNamKT)
        {
            return objBenhNhanNoAdapter.GetDaXoaNo(pNgayBD, pNgayKT, pThangKT, pNamKT);
        }

        public DataTable GetChiTietNo(string pMabn, string pMakb)
        {
            return objBenhNhanNoAdapter.GetChiTietNo(pMabn, pMakb);
        }
        /// <summary>
        /// pLoai is passed through as the only filter, so the adapter decides how true and false
        /// differ.
        /// </summary>
        public DataTable GetNhatKyXoaNo(bool pLoai)
        {
            return objBenhNhanNoAdapter.GetNhatKyXoaNo(pLoai);
        }
        public DataTable GetNhatKyXoaNoTheoThang(string pThangKT, string pNamKT, bool pLoai)
        {
            return objBenhNhanNoAdapter.GetNhatKyXoaNoTheoThang(pThangKT, pNamKT, pLoai);
        }

        public System.Data.DataTable GetBenhNhanXemChiTietNo(System.DateTime ngaykcb, string thangkt, string namkt, string pMaBN, string pMaKB)
        {
            return objBenhNhanNoAdapter.GetBenhNhanXemChiTietNo(ngaykcb, thangkt, namkt, pMaBN, pMaKB);
        }
        public System.Data.DataTable GetBenhNhanXemChiTietNoNoiTru(System.DateTime ngaykcb, string thangkt, string namkt,string pMaBN, string pMaKB)
        {
            return objBenhNhanNoAdapter.GetBenhNhanXemChiTietNoNoiTru(ngaykcb, thangkt, namkt, pMaBN, pMaKB);
        }
    }

}
