/*
 * Business-layer wrapper for the ChungTu adapter. Lookups forward their arguments and return the
 * adapter's DataTable, while AddChungTu, DeleteChungTu, UpdateChungTu, UpdateChungTuThuTuDo and
 * Print all act on the Entities.ChungTu held by this instance. The usual order is to fill or
 * assign that entity through chungtu and then call one of these methods. The entity is not cleared
 * afterwards, so a second call without changes sends the same values again. Overloads taking an
 * NpgsqlTransaction pass it to the adapter.
 */
using System;
using System.Data;
using HosFees.DataAccess;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using Npgsql;
using Adapters = HosFees.DataAccess.Adapters;
using Entities = HosFees.DataAccess.Entities;

namespace HosFees.BusinessLogic
{
    public class ChungTu
    {
        protected Adapters.ChungTu objChungTuAdapter = new Adapters.ChungTu();
        protected Entities.ChungTu objChungTu = new Entities.ChungTu();

        /// <summary>
        /// arrLoai is one string handed on as is, and noitru is an int with no range check.
        /// </summary>
        public DataTable GetChungTu(string mabn, string makb, string arrLoai, int noitru, string thangkt)
        {
            return this.objChungTuAdapter.GetChungTu(mabn, makb, arrLoai, noitru, thangkt);
        }
        public DataTable GetChungTuTamUngNoiTru(string mabn, string makb, string maba, string arrLoai, string thangkt)
        {
            return this.objChungTuAdapter.GetChungTuTamUngNoiTru(mabn, makb, maba, arrLoai, thangkt);
        }
        public DataTable GetChungTuThuNo(string makb, string arrLoai, int noitru, string thangkt)
        {
            return this.objChungTuAdapter.GetChungTuThuNo(makb, arrLoai, noitru, thangkt);
        }
        public DataTable GetChungTuTrungID(string mabn, string makb, string arrLoai, int noitru, string thangkt, DateTime ngaylv)
        {
            return this.objChungTuAdapter.GetChungTuTrungID(mabn, makb, arrLoai, noitru, thangkt, ngaylv);
        }
        public DataTable GetChungTuTrungIDTheoTyGia(string mabn, string makb, string arrLoai, int noitru, string thangkt, DateTime ngaylv)
        {
            return this.objChungTuAdapter.GetChungTuTrungIDTheoTyGia(mabn, makb, arrLoai, noitru, thangkt, ngaylv);
        }
        public void AddChungTu()
        {
            this.objChungTuAdapter.Insert(objChungTu);
        }
        public void AddChungTu(NpgsqlTransaction pTrans)
        {
            this.objChungTuAdapter.Insert(objChungTu, pTrans);
        }
        public void DeleteChungTu()
        {
            this.objChungTuAdapter.Delete(objChungTu);
        }
        public void DeleteChungTu(NpgsqlTransaction transs)
        {
            this.objChungTuAdapter.Delete(objChungTu, transs);
        }
        public void UpdateChungTu()
        {
            this.objChungTuAdapter.Update(objChungTu);
        }
        /// <summary>
        /// Has no transaction overload, unlike UpdateChungTu.
        /// </summary>
        public void UpdateChungTuThuTuDo()
        {
            this.objChungTuAdapter.UpdateThuTuDo(objChungTu);
        }
        public void UpdateChungTu(NpgsqlTransaction pTrans)
        {
            this.objChungTuAdapter.Update(objChungTu, pTrans);
        }
        /// <summary>
        /// Print also takes its data from the held entity rather than an argument, so it must
        /// follow filling chungtu.
        /// </summary>
        public void Print()
        {
            this.objChungTuAdapter.Print(objChungTu);
        }
        public Entities.ChungTu chungtu
        {
            get { return objChungTu; }
            set { objChungTu = value; }
        }

        /// <summary>
        /// Takes khct before quyen and does not use the held entity.
        /// </summary>
        public DataTable GetSoBLTheoQuyen(string khct, string quyen)
        {
            return this.objChungTuAdapter.GetSoBLTheoQuyen(khct, quyen);
        }
    }
}
