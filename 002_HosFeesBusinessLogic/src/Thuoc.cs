/*
 * Exposes medication charge lookups and writes as a thin layer over a data-access adapter. Each
 * Get method passes its arguments to the adapter method of the same name and returns that
 * DataTable unchanged, with no checks or conversion here. Writes work on one entity held in a
 * field: a caller fills it through the thuoc property, then calls an Update or Delete overload,
 * which hands that entity plus the condition or filter to the adapter. Overloads ending in an
 * NpgsqlTransaction pass it on, so the caller can group several writes and decide when to commit
 * or roll back.
 */
using System;
using System.Data;
using HosFees.DataAccess;
using Npgsql;

namespace HosFees.BusinessLogic
{
    public class Thuoc
    {
        /// <summary>
        /// One adapter is created per Thuoc instance and every query and write in this class goes
        /// through it, so two Thuoc objects never share an adapter.
        /// </summary>
        protected HosFees.DataAccess.Adapters.Thuoc objThuocAdapter=new HosFees.DataAccess.Adapters.Thuoc();
        /// <summary>
        /// This is the entity that every Update and Delete overload sends to the adapter; until the
        /// thuoc property is set, those calls send this freshly constructed entity rather than
        /// caller data.
        /// </summary>
        protected HosFees.DataAccess.Entities.Thuoc objThuoc=new HosFees.DataAccess.Entities.Thuoc();
        public Thuoc()
        {
        }
        /// <summary>
        /// Argument order differs across these getters, with taikham first or last and ngaylv
        /// before or after soct; each one forwards in its own order, so check the signature rather
        /// than copying a call from a sibling method.
        /// </summary>
        public DataTable GetThuocBHYT(string mabn, string makb, DateTime ngaylv, string thangkt, string namkt, int taikham)
        {
            return objThuocAdapter.GetThuocBHYT(mabn, makb, ngaylv, thangkt, namkt, taikham);
        }
        public DataTable GetThuocBHYTChenhLechGiaThuoc(string mabn, string makb, DateTime ngaylv, string thangkt, string namkt, int taikham)
        {
            return objThuocAdapter.GetThuocBHYTChenhLechGiaThuoc(mabn, makb, ngaylv, thangkt, namkt, taikham);
        }
        public DataTable GetThuoc(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuoc(mabn, makb, soct, noitru, taikham, ngaylv, thangkt, namkt);
        }
        public DataTable GetThuocThuPhi1Lan(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocThuPhi1Lan(mabn, makb, soct, noitru, taikham, ngaylv, thangkt, namkt);
        }
        /// <summary>
        /// The Boolean flag is forwarded untouched, and unlike GetThuoc with the same leading
        /// parameters this method takes no taikham.
        /// </summary>
        public DataTable GetThuocNhaThuoc(string mabn, string makb, string soct, int noitru, DateTime ngaylv, string thangkt, string namkt, Boolean bNhaThuoc)
        {
            return objThuocAdapter.GetThuocNhaThuoc(mabn, makb, soct, noitru, ngaylv, thangkt, namkt, bNhaThuoc);
        }
        public DataTable GetThuocBanLe(string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocBanLe(makb, soct, ngaylv, thangkt, namkt);
        }
        public DataTable GetThuocChenhLechGiaThuoc(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocChenhLechGiaThuoc(mabn, makb, soct, noitru, taikham, ngaylv, thangkt, namkt);
        }
        public DataTable GetThuocDuoc(string mabn, string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocDuoc(mabn, makb, soct, ngaylv, thangkt, namkt);
        }
        public DataTable GetThuocTuTrucNhaThuoc(string mabn, string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocTuTrucNhaThuoc(mabn, makb, soct, ngaylv, thangkt, namkt);
        }       
        public DataTable GetThuocNoi(string mabn, string maba, string soct, DateTime ngaylv)
        {
            return objThuocAdapter.GetThuocNoi(mabn,  maba,  soct, ngaylv);
        }
        public DataTable GetThuocNoiCoNgayHD(string mabn, string maba, string soct, DateTime ngaylv)
        {
            return objThuocAdapter.GetThuocNoiCoNgayHD(mabn, maba, soct, ngaylv);
        }

        public DataTable GetThuocNoiChenhLechGiaThuoc(string mabn, string maba, string soct, DateTime ngaylv)
        {
            return objThuocAdapter.GetThuocNoiChenhLechGiaThuoc(mabn, maba, soct, ngaylv);
        }
        public DataTable GetThuocNoiChenhLechGiaThuocCoNgayHD(string mabn, string maba, string soct, DateTime ngaylv)
        {
            return objThuocAdapter.GetThuocNoiChenhLechGiaThuocCoNgayHD(mabn, maba, soct, ngaylv);
        }
        public DataTable GetThuocNoiTemp(string mabn, string maba, string soct, DateTime ngaylv)
        {
            return objThuocAdapter.GetThuocNoiTemp(mabn, maba, soct, ngaylv);
        }

        /// <summary>
        /// Sends the held entity with no condition, taikham or transaction; the other overloads add
        /// those values and leave their use to the adapter.
        /// </summary>
        public void UpdateThuoc()
        {
            objThuocAdapter.Update(objThuoc);
        }
        public void UpdateThuoc(object condition, int taikham)
        {
            objThuocAdapter.Update(objThuoc, condition, taikham);
        }
        /// <summary>
        /// Pass the same pTrans to every write of one unit of work; nothing here commits or rolls
        /// back, so ending the transaction stays with the caller.
        /// </summary>
        public void UpdateThuoc(object condition, int taikham, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.Update(objThuoc, condition, taikham, pTrans);
        }
        /// <summary>
        /// taikham and iNoiTru are both int, so their order must match the adapter's Update
        /// overload, because a swap at either call would still compile.
        /// </summary>
        public void UpdateThuoc(object condition, int taikham,int iNoiTru, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.Update(objThuoc, condition, taikham, iNoiTru, pTrans);
        }
        public void UpdateThuocBanLe(object condition, int taikham)
        {
            objThuocAdapter.UpdateBanLe(objThuoc, condition, taikham);
        }
        public void UpdateThuocBanLe(object condition, int taikham, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.UpdateBanLe(objThuoc, condition, taikham, pTrans);
        }
        public void UpdateThuocToaXuatVien(object condition, int taikham)
        {
            objThuocAdapter.UpdateToaXuatVien(objThuoc, condition, taikham);
        }
        public void UpdateThuocToaXuatVien(object condition, int taikham, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.UpdateToaXuatVien(objThuoc, condition, taikham, pTrans);
        }
        /// <summary>
        /// The Noi writes take a working date in place of taikham and reach a different adapter
        /// family (UpdateNoi, DeleteNoi) that receives no taikham value.
        /// </summary>
        public void UpdateThuocNoi(object condition, DateTime ngaylv)
        {
            objThuocAdapter.UpdateNoi(objThuoc, condition, ngaylv);
        }
        public void UpdateThuocNoi(object condition, DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.UpdateNoi(objThuoc, condition, ngaylv, pTrans);
        }

        /// <summary>
        /// Neither this method nor UpdateBANgoaiTruThuHangNgay has a transaction overload, so they
        /// cannot join a caller's NpgsqlTransaction through this class.
        /// </summary>
        public void UpdateThuocBANgoaiTru(object condition, DateTime ngaylv)
        {
            objThuocAdapter.UpdateBANgoaiTru(objThuoc, condition, ngaylv);
        }

        public void UpdateBANgoaiTruThuHangNgay(object condition, DateTime ngaylv)
        {
            objThuocAdapter.UpdateBANgoaiTruThuHangNgay(objThuoc, condition, ngaylv);
        }

        /// <summary>
        /// A delete also sends the held entity along with the filter, so whatever the entity
        /// currently holds reaches the adapter.
        /// </summary>
        public void DeleteThuoc(object filter, int taikham)
        {
            objThuocAdapter.Delete(objThuoc, filter, taikham);
        }
        public void DeleteThuoc(object filter, int taikham, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.Delete(objThuoc, filter, taikham, pTrans);
        }
        /// <summary>
        /// taikham and iNoitru are both int, so keep their order aligned with the adapter's Delete
        /// overload, because a swap compiles without warning.
        /// </summary>
        public void DeleteThuoc(object filter, int taikham, int iNoitru, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.Delete(objThuoc, filter, taikham, iNoitru, pTrans);
        }
        public void DeleteThuocToaXuatVien(object filter, int taikham)
        {
            objThuocAdapter.DeleteToaXuatVien(objThuoc, filter, taikham);
        }
        public void DeleteThuocToaXuatVien(object filter, int taikham, NpgsqlTransaction pTrans)
        {
            objThuocAdapter.DeleteToaXuatVien(objThuoc, filter, taikham, pTrans);
        }
        public void DeleteThuocNoi(object filter, DateTime ngaylv)
        {
            objThuocAdapter.DeleteNoi(objThuoc, filter, ngaylv);
        }
        public void DeleteThuocNoi(object filter, DateTime ngaylv, NpgsqlTransaction transs)
        {
            objThuocAdapter.DeleteNoi(objThuoc, filter, ngaylv, transs);
        }

        /// <summary>
        /// Setting this replaces the entity used by every later Update and Delete call on this
        /// instance; the value is stored as given, with no null check.
        /// </summary>
        public HosFees.DataAccess.Entities.Thuoc thuoc
        {
            get
            {
                return this.objThuoc;
            }
            set
            {
                this.objThuoc=value;
            }
        }

        public DataTable GetThuocTPHangNgay(string mabn, string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocTPHangNgay(mabn, makb, soct, noitru, taikham, ngaylv, thangkt, namkt);
        }

        /// <summary>
        /// The TheoThang getters take no mabn, only makb and period values, and forward them as
        /// given.
        /// </summary>
        public DataTable GetThuocBHYTTheoThang(string makb, DateTime ngaylv, string thangkt, string namkt, int taikham)
        {
            return objThuocAdapter.GetThuocBHYTTheoThang(makb, ngaylv, thangkt, namkt,taikham);
        }

        public DataTable GetThuocTheoThang(string makb, string soct, int noitru, int taikham, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocTheoThang(makb, soct , noitru , taikham, ngaylv, thangkt, namkt);
        }

        public DataTable GetThuocDuocTheoThang(string makb, string soct, DateTime ngaylv, string thangkt, string namkt)
        {
            return objThuocAdapter.GetThuocDuocTheoThang(makb, soct, ngaylv, thangkt, namkt);
        }
    }
}
