/*
 * Business-layer wrapper that writes ChungTuThuoc records using an entity it holds as state.
 * Callers first fill or replace that entity through the chungtuthuoc property. They then call an
 * Update, UpdateBanLe, UpdateNoi, Delete, DeleteBanLe or DeleteNoi overload, and each one passes
 * the current entity plus its own arguments to the adapter. Overloads that take an
 * NpgsqlTransaction run the adapter call inside the caller's transaction, so commit and rollback
 * stay with the caller. Overloads without one leave connection handling to the adapter. The entity
 * is never reset between calls, so one populated entity can be reused for several writes.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Npgsql;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using HosFees.DataAccess;
namespace HosFees.BusinessLogic
{
    public class ChungTuThuoc
    {
        protected HosFees.DataAccess.Adapters.ChungTuThuoc objChungTuThuocAdapter = new HosFees.DataAccess.Adapters.ChungTuThuoc();
        /// <summary>
        /// This is the entity sent with every write call. It starts as a default-constructed
        /// instance, so a write issued before the caller fills or replaces it sends default field
        /// values.
        /// </summary>
        protected HosFees.DataAccess.Entities.ChungTuThuoc objChungTuThuoc = new HosFees.DataAccess.Entities.ChungTuThuoc();

        public void Update(int taikham)
        {
            objChungTuThuocAdapter.Update(objChungTuThuoc, taikham);
        }

        /// <summary>
        /// Use this form when the change must commit or roll back together with other statements on
        /// the same transaction.
        /// </summary>
        public void Update(int taikham, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.Update(objChungTuThuoc, taikham, pTrans);
        }

        /// <summary>
        /// iNoiTru is passed through to the adapter as an extra switch alongside taikham.
        /// </summary>
        public void Update(int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.Update(objChungTuThuoc, taikham, iNoiTru, pTrans);
        }

        public void UpdateBanLe(int taikham)
        {
            objChungTuThuocAdapter.UpdateBanLe(objChungTuThuoc, taikham);
        }

        public void UpdateBanLe(int taikham, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.UpdateBanLe(objChungTuThuoc, taikham, pTrans);
        }

        /// <summary>
        /// This variant is keyed by a working date instead of taikham, but it still sends the held
        /// entity.
        /// </summary>
        public void UpdateNoi(DateTime ngaylv)
        {
            objChungTuThuocAdapter.UpdateNoi(objChungTuThuoc, ngaylv);
        }

        public void UpdateNoi(DateTime ngaylv, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.UpdateNoi(objChungTuThuoc, ngaylv, pTrans);
        }

        public void Delete(int taikham)
        {
            objChungTuThuocAdapter.Delete(objChungTuThuoc, taikham);
        }

        public void Delete(int taikham, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.Delete(objChungTuThuoc, taikham, pTrans);
        }

        /// <summary>
        /// Same pattern as the Update overloads: the entity, taikham and iNoiTru go to the adapter
        /// inside the caller's transaction.
        /// </summary>
        public void Delete(int taikham, int iNoiTru, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.Delete(objChungTuThuoc, taikham, iNoiTru, pTrans);
        }
        public void DeleteBanLe(int taikham)
        {
            objChungTuThuocAdapter.DeleteBanLe(objChungTuThuoc, taikham);
        }

        public void DeleteBanLe(int taikham, NpgsqlTransaction pTrans)
        {
            objChungTuThuocAdapter.DeleteBanLe(objChungTuThuoc, taikham, pTrans);
        }

        public void DeleteNoi(DateTime ngaylv)
        {
            objChungTuThuocAdapter.DeleteNoi(objChungTuThuoc, ngaylv);
        }

        public void DeleteNoi(DateTime ngaylv, NpgsqlTransaction transs)
        {
            objChungTuThuocAdapter.DeleteNoi(objChungTuThuoc, ngaylv, transs);
        }

        /// <summary>
        /// The setter stores the caller's reference itself. Later edits the caller makes to that
        /// object are therefore seen by the next write call.
        /// </summary>
        public HosFees.DataAccess.Entities.ChungTuThuoc chungtuthuoc
        {
            get
            {
                return this.objChungTuThuoc;
            }
            set
            {
                this.objChungTuThuoc = value;
            }
        }
    }
}
