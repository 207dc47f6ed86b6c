/*
 * Business-layer front for the CanLamSang adapter, covering clinical-service lookups and writes.
 * Get methods forward their arguments unchanged and return the adapter's DataTable, in variants
 * marked by suffixes such as TheoTyGia, ChungTuDichVu, TrungID, TheoThang and HangNgay. Every
 * update, delete and insert sends the single Entities.CanLamSang this instance holds, so callers
 * fill it through the canlamsang property before calling. That object is reused across calls and
 * never reset here. Overloads ending in an NpgsqlTransaction pass it to the adapter so several
 * writes can share one transaction.
 */
using System;
using System.Data;
using HosFees.DataAccess;
using Npgsql;
using Adapters = HosFees.DataAccess.Adapters;
using Entities = HosFees.DataAccess.Entities;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for CanLamSang
    /// </summary>
    public class CanLamSang
    {
        /// <summary>
        /// Unlike the entity, the adapter is created in the constructor rather than by a field
        /// initializer; either way each instance gets its own.
        /// </summary>
        protected Adapters.CanLamSang objCanLamSangAdapter;
        protected Entities.CanLamSang objCanLamSang = new Entities.CanLamSang();

        public CanLamSang()
        {
            this.objCanLamSangAdapter = new Adapters.CanLamSang();
        }

        /// <summary>
        /// arrayMaCLS is a single string passed through as given; how it is split or matched is
        /// left to the adapter.
        /// </summary>
        public DataTable GetCLSBHYT(string mabn, string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSBHYT(mabn, makb, arrayMaCLS, taikham, ngaylv, thangkt);
        }

        /// <summary>
        /// noitru is an int, not a bool, and is forwarded without range checks; GetCLSTheoTyGia
        /// below takes the same six arguments in the same order.
        /// </summary>
        public DataTable GetCLS(string mabn, string makb, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLS(mabn, makb, noitru, arrayMaCLS, ngaykcb, thangkt);
        }
        public DataTable GetCLSTheoTyGia(string mabn, string makb, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSTheoTyGia(mabn, makb, noitru, arrayMaCLS, ngaykcb, thangkt);
        }

        /// <summary>
        /// Argument order differs from GetCLS and GetCLSBHYT: makb comes before mabn here. Swapping
        /// them still compiles because both are strings, so callers must match this order.
        /// </summary>
        public DataTable GetCLSNoi(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoi(makb, mabn, maba, soct, ngaylv);
        }
        /// <summary>
        /// The CoNgayHD variants take no maba, unlike GetCLSNoi.
        /// </summary>
        public DataTable GetCLSNoiCoNgayHD(string makb, string mabn, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiCoNgayHD(makb, mabn, soct, ngaylv);
        }
        public DataTable GetCLSNoiChungTuDichVu(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiChungTuDichVu(makb, mabn, maba, soct, ngaylv);
        }

        public DataTable GetCLSNoiTheoTyGia(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTheoTyGia(makb, mabn, maba, soct, ngaylv);
        }
        public DataTable GetCLSNoiTheoTyGiaCoNgayHD(string makb, string mabn, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTheoTyGiaCoNgayHD(makb, mabn, soct, ngaylv);
        }
        public DataTable GetCLSNoiTheoTyGiaChungTuDichVu(string makb, string mabn, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTheoTyGiaChungTuDichVu(makb, mabn, maba, soct, ngaylv);
        }

        /// <summary>
        /// The Temp variants take only makb, soct and ngaylv; no patient key is passed.
        /// </summary>
        public DataTable GetCLSNoiTemp(string makb, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTemp(makb, soct, ngaylv);
        }

        public DataTable GetCLSNoiTempTheoTyGia(string makb, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTempTheoTyGia(makb, soct, ngaylv);
        }

        /// <summary>
        /// The four GetCLSVP methods share one eight-argument signature, so a caller can switch
        /// between them by name alone.
        /// </summary>
        public DataTable GetCLSVP(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSVP(mabn, makb, soct, loaixn, noitru, taikham, ngaykcb, thangkt);
        }
        public DataTable GetCLSVPChiDinhTuDo(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSVPChiDinhTuDo(mabn, makb, soct, loaixn, noitru, taikham, ngaykcb, thangkt);
        }
        public DataTable GetCLSVPChungTuDichVu(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSVPChungTuDichVu(mabn, makb, soct, loaixn, noitru, taikham, ngaykcb, thangkt);
        }
        public DataTable GetCLSVPTheoTyGia(string mabn, string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSVPTheoTyGia(mabn, makb, soct, loaixn, noitru, taikham, ngaykcb, thangkt);
        }

        /// <summary>
        /// Arguments are forwarded in the order they arrive, including pNoitru before pSoctvp.
        /// </summary>
        public DataTable GetChiDinhCLS(string pMaKB, DateTime pNgayKCB, int pNoitru, string pSoctvp, string pLoaixn)
        {
            return this.objCanLamSangAdapter.GetChiDinhCLS(pMaKB, pNgayKCB, pNoitru, pSoctvp, pLoaixn);
        }
        /// <summary>
        /// condition is an untyped object passed straight through; its expected type is defined by
        /// the adapter and is not checked here.
        /// </summary>
        public void UpdateCanLamSang(object condition, int taikham)
        {
            this.objCanLamSangAdapter.Update(objCanLamSang, condition, taikham);
        }
        /// <summary>
        /// This overload and the DateTime overload below differ only in their second argument, and
        /// they reach different adapter overloads.
        /// </summary>
        public void UpdateCanLamSangBANgoaiTru(object condition, int taikham)
        {
            this.objCanLamSangAdapter.UpdateBANgoaiTru(objCanLamSang, condition, taikham);
        }

        /// <summary>
        /// Unlike the taikham overload above, which passes no transaction, this one hands pTrans on
        /// so the write can join the caller's transaction.
        /// </summary>
        public void UpdateCanLamSang(object condition, int taikham, NpgsqlTransaction pTrans)
        {
            this.objCanLamSangAdapter.Update(objCanLamSang, condition, taikham, pTrans);
        }
        /// <summary>
        /// Adds iNoiTru between taikham and the transaction; the arguments reach the adapter in
        /// this same order.
        /// </summary>
        public void UpdateCanLamSang(object condition, int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            this.objCanLamSangAdapter.Update(objCanLamSang, condition, taikham, iNoiTru, pTrans);
        }

        /// <summary>
        /// The Noi updates take a working date instead of taikham.
        /// </summary>
        public void UpdateCanLamSangNoi(object condition, DateTime ngaylv)
        {
            this.objCanLamSangAdapter.UpdateNoi(objCanLamSang, condition, ngaylv);
        }
        public void UpdateCanLamSangBANgoaiTru(object condition, DateTime ngaylv)
        {
            this.objCanLamSangAdapter.UpdateBANgoaiTru(objCanLamSang, condition, ngaylv);
        }
        public void UpdateCanLamSangNoi(object condition, DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            this.objCanLamSangAdapter.UpdateNoi(objCanLamSang, condition, ngaylv, pTrans);
        }

        /// <summary>
        /// The ThuDichVuOnly variants call a separate adapter method; what they restrict is decided
        /// there, not here.
        /// </summary>
        public void UpdateCanLamSangNoiThuDichVuOnly(object condition, DateTime ngaylv)
        {
            this.objCanLamSangAdapter.UpdateNoiThuDichVuOnly(objCanLamSang, condition, ngaylv);
        }
        public void UpdateCanLamSangNoiThuDichVuOnly(object condition, DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            this.objCanLamSangAdapter.UpdateNoiThuDichVuOnly(objCanLamSang, condition, ngaylv, pTrans);
        }

        /// <summary>
        /// There is no transaction overload for this update.
        /// </summary>
        public void UpdateCanLamSangNoiThuHangNgay(object condition, DateTime ngaylv)
        {
            this.objCanLamSangAdapter.UpdateNoiThuHangNgay(objCanLamSang, condition, ngaylv);
        }

        /// <summary>
        /// filter1 to filter3 are untyped and forwarded in order, followed by taikham and then
        /// dathutienck, both plain ints.
        /// </summary>
        public void DeleteCanLamSang(object filter1, object filter2, object filter3, int taikham, int dathutienck)
        {
            this.objCanLamSangAdapter.Delete(objCanLamSang, filter1, filter2, filter3, taikham, dathutienck);
        }
        public void DeleteCanLamSang(object filter1, object filter2, object filter3, int taikham, int dathutienck, NpgsqlTransaction transs)
        {
            this.objCanLamSangAdapter.Delete(objCanLamSang, filter1, filter2, filter3, taikham, dathutienck, transs);
        }
        public void DeleteCanLamSangNoi(object filter1, object filter2, object filter3, DateTime ngaylv)
        {
            this.objCanLamSangAdapter.DeleteNoi(objCanLamSang, filter1, filter2, filter3, ngaylv);
        }
        public void DeleteCanLamSangNoi(object filter1, object filter2, object filter3, DateTime ngaylv, NpgsqlTransaction transs)
        {
            this.objCanLamSangAdapter.DeleteNoi(objCanLamSang, filter1, filter2, filter3, ngaylv, transs);
        }
        /// <summary>
        /// Insert, Update and Delete return the adapter's bool unchanged. Update and Delete call
        /// the adapter's UpdateCLS and DeleteCLS, not the condition-based Update and Delete used by
        /// the methods above.
        /// </summary>
        public bool Insert()
        {
            return this.objCanLamSangAdapter.Insert(objCanLamSang);
        }
        public bool Update()
        {
            return this.objCanLamSangAdapter.UpdateCLS(objCanLamSang);
        }
        public bool Delete()
        {
            return this.objCanLamSangAdapter.DeleteCLS(objCanLamSang);
        }
        /// <summary>
        /// Assigning a new entity changes what every later write sends; the setter stores the
        /// reference as given.
        /// </summary>
        public Entities.CanLamSang canlamsang
        {
            get { return objCanLamSang; }
            set { objCanLamSang = value; }
        }

        /// <summary>
        /// The TrungID lookups take mabn before makb, the reverse of GetCLSNoi with otherwise
        /// matching arguments.
        /// </summary>
        public DataTable GetCLSNoiTrungID(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTrungID(mabn, makb, maba, soct, ngaylv);
        }
        public DataTable GetCLSNoiTrungIDChungTuDichVu(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTrungIDChungTuDichVu(mabn, makb, maba, soct, ngaylv);
        }

        public DataTable GetCLSNoiTrungIDTheoTyGia(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTrungIDTheoTyGia(mabn, makb, maba, soct, ngaylv);
        }
        public DataTable GetCLSNoiTrungIDTheoTyGiaChungTuDichVu(string mabn, string makb, string maba, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangAdapter.GetCLSNoiTrungIDTheoTyGiaChungTuDichVu(mabn, makb, maba, soct, ngaylv);
        }

        /// <summary>
        /// Same arguments, in the same order, as GetCLSBHYT.
        /// </summary>
        public DataTable GetCLSBHYTChiDinhTuDo(string mabn, string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSBHYTChiDinhTuDo(mabn, makb, arrayMaCLS, taikham, ngaylv, thangkt);
        }
        /// <summary>
        /// The HangNgay lookups take makb before mabn, while GetCLS with the same other arguments
        /// takes mabn first.
        /// </summary>
        public DataTable GetCLSTPHangNgay(string makb, string mabn, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSTPHangNgay(makb, mabn, noitru, arrayMaCLS, ngaykcb, thangkt);
        }
        public DataTable GetCLSTPHangNgayTheoTyGia(string makb, string mabn, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSTPHangNgayTheoTyGia(makb, mabn, noitru, arrayMaCLS, ngaykcb, thangkt);
        }

        /// <summary>
        /// The TheoThang lookups drop mabn and keep the remaining arguments in the order of their
        /// non-monthly counterparts.
        /// </summary>
        public DataTable GetCLSBHYTChiDinhTuDoTheoThang(string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSBHYTChiDinhTuDoTheoThang(makb, arrayMaCLS, taikham, ngaylv, thangkt);
        }
        public DataTable GetCLSBHYTTheoThang(string makb, string arrayMaCLS, int taikham, DateTime ngaylv, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSBHYTTheoThang(makb, arrayMaCLS, taikham, ngaylv, thangkt);
        }
        public DataTable GetCLSTheoThang(string makb, int noitru, string arrayMaCLS, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSTheoThang(makb, noitru, arrayMaCLS, ngaykcb, thangkt);
        }
        public DataTable GetCLSVPTheoThang(string makb, string soct, string loaixn, int noitru, int taikham, DateTime ngaykcb, string thangkt)
        {
            return this.objCanLamSangAdapter.GetCLSVPTheoThang(makb, soct, loaixn, noitru, taikham, ngaykcb, thangkt);
        }

    }
}
