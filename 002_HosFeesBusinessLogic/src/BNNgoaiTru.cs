/*
 * Business-layer pass-through for the BNNgoaiTru adapter. Query methods return the adapter's
 * DataTable unchanged, and Update and Delete send the PsDangKy entity held in this instance.
 * Callers fill that entity through the psdangky property first, then call Update or Delete. The
 * overloads taking an NpgsqlTransaction hand it on so the write can be part of the caller's
 * transaction. UpdateTienCK and the KetToan queries take their keys as arguments and do not touch
 * the held entity.
 */
using System;
using System.Data;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using Npgsql;
using Adapters = HosFees.DataAccess.Adapters;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for BNNgoaiTru
    /// </summary>

    public class BNNgoaiTru
    {
        protected Adapters.BNNgoaiTru objBNNgoaiTruAdapter = new Adapters.BNNgoaiTru();
        /// <summary>
        /// Starts as a new, empty entity; Update and Delete send it as created unless psdangky has
        /// been assigned or filled first.
        /// </summary>
        protected PsDangKy objPsDangKy = new PsDangKy();

        public BNNgoaiTru()
        {

        }
        public DataTable GetBNNgoaiTru(DateTime ngaykcb, string thangkt, string namkt, int iBanLe, bool cc48gio)
        {
            return objBNNgoaiTruAdapter.GetBenhNhan(ngaykcb, thangkt, namkt, iBanLe, cc48gio);
        }
        public DataTable GetBenhNhanPK(DateTime ngaykcb, string thangkt, string namkt)
        {
            return objBNNgoaiTruAdapter.GetBenhNhanPK(ngaykcb, thangkt, namkt);
        }
        public void Update()
        {
            this.objBNNgoaiTruAdapter.Update(objPsDangKy);
        }

        /// <summary>
        /// Same write as Update(), but passes the caller's transaction to the adapter instead of
        /// running without one.
        /// </summary>
        public void Update(NpgsqlTransaction pTrans)
        {
            this.objBNNgoaiTruAdapter.Update(objPsDangKy, pTrans);
        }

        public void Delete()
        {
            this.objBNNgoaiTruAdapter.Delete(objPsDangKy);
        }

        public void Delete(NpgsqlTransaction pTrans)
        {
            this.objBNNgoaiTruAdapter.Delete(objPsDangKy, pTrans);
        }

        public PsDangKy psdangky
        {
            get { return objPsDangKy; }
            set { objPsDangKy = value; }
        }
        public DataTable GetBenhNhanPKTheoThang(DateTime ngaykcb, string thangkt, string namkt)
        {
            return objBNNgoaiTruAdapter.GetBenhNhanPKTheoThang(ngaykcb, thangkt, namkt);
        }
        public DataTable GetBNNgoaiTruTheoThang(DateTime ngaykcb, string thangkt, string namkt)
        {
            return objBNNgoaiTruAdapter.GetBenhNhanTheoThang(ngaykcb, thangkt, namkt);
        }

        public DataTable KetToan(string mabn, string maba, string tuyen, DateTime ngaylv)
        {
            return objBNNgoaiTruAdapter.KetToan(mabn, maba, tuyen, ngaylv);
        }
        public DataTable KetToanChenhLechGiaThuoc(string mabn, string maba, string tuyen, DateTime ngaylv)
        {
            return objBNNgoaiTruAdapter.KetToanChenhLechGiaThuoc(mabn, maba, tuyen, ngaylv);
        }
        /// <summary>
        /// Works only from its three arguments; the held PsDangKy is not read or changed.
        /// </summary>
        public void UpdateTienCK(string makb, decimal tienck, decimal tienskb)
        {
            this.objBNNgoaiTruAdapter.UpdateTienCK(makb, tienck, tienskb);
        }

    }
}
