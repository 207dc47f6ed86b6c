/*
 * Read-only wrapper over the ChiTra adapter: each method forwards its arguments in the same order
 * and returns the adapter's DataTable unchanged. No entity or other state is kept apart from the
 * adapter created with the instance.
 */
using System;
using System.Data;
using Adapters = HosFees.DataAccess.Adapters;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for ChiTra
    /// </summary>
    public class ChiTra
    {
        protected Adapters.ChiTra objChiTraAdapter = new Adapters.ChiTra();

        public DataTable GetBenhNhanChiTra(string thangkt, string namkt, DateTime ngaylv)
        {
            return this.objChiTraAdapter.GetBenhNhanChiTra(thangkt, namkt, ngaylv);
        }

        /// <summary>
        /// The day, month and year arrive as separate strings rather than a DateTime and are passed
        /// on without parsing or checking.
        /// </summary>
        public DataTable GetChungTuChiTra(string makb, string mabn, string ngaydk, string thangdk, string namdk, string thangkt, string namkt)
        {
            return this.objChiTraAdapter.GetChungTuChiTra(makb, mabn, ngaydk, thangdk, namdk, thangkt, namkt);
        }

        public DataTable GetCLSChiTra(string soct, string thangkt, string namkt)
        {
            return this.objChiTraAdapter.GetCLSChiTra(soct, thangkt, namkt);
        }
        /// <summary>
        /// This is the only method whose date is nullable; a null ngaylv reaches the adapter as
        /// null.
        /// </summary>
        public DataTable GetBenhNhanThuTuDo(DateTime? ngaylv, string thangkt, string namkt)
        {
            return this.objChiTraAdapter.GetBenhNhanThuTuDo(ngaylv, thangkt, namkt);
        }

        /// <summary>
        /// Month and year come before the date here and in GetBenhNhanChiTra, the reverse of
        /// GetBenhNhanThuTuDo, so arguments must not be reordered by habit.
        /// </summary>
        public DataTable GetBenhNhanChiHoTro(string thangkt, string namkt, DateTime ngaylv)
        {
            return this.objChiTraAdapter.GetBenhNhanChiHoTro(thangkt, namkt, ngaylv);
        }

        public DataTable GetChungTuChiHoTro(string mabn, string makb)
        {
            return this.objChiTraAdapter.GetChungTuChiHoTro(mabn, makb);
        }

        public DataTable GetThuocChiTra(string soct, string mabn, string makb)
        {
            return this.objChiTraAdapter.GetThuocChiTra(soct, mabn, makb);
        }

    }
}
