/*
 * Business-layer wrapper that forwards each call unchanged to a data-access adapter of the same
 * name. Each instance creates its own adapter and its own drug entity. The two queries return the
 * adapter's DataTable as is, while UpdateThuocNoi hands over whatever entity the thuoc property
 * holds at that moment, so callers fill or assign it before calling.
 */
using System;
using System.Data;
using HosFees.DataAccess;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using Adapters = HosFees.DataAccess.Adapters;
using Entities = HosFees.DataAccess.Entities;

/// <summary>
/// Summary description for BANgoaiTru
/// </summary>
/// 
namespace HosFees.BusinessLogic
{
    public class BANgoaiTru
    {
        protected Adapters.BANgoaiTru objBANgoaiTruAdapter = new Adapters.BANgoaiTru();
        protected Entities.Thuoc objThuoc = new Entities.Thuoc();

        public BANgoaiTru()
        {

        }
        public DataTable GetBANgoaiTru(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBANgoaiTruAdapter.GetBenhNhanBA(ngaylv, thangkt, namkt);
        }
        public DataTable KetToan(string maba, string tuyen, DateTime ngaylv)
        {
            return objBANgoaiTruAdapter.KetToan(maba, tuyen, ngaylv);
        }
        /// <summary>
        /// Sends this instance's own drug entity (set it through thuoc: Soctvp and Makh).
        /// </summary>
        public void UpdateThuocNoi(object condition, DateTime ngaylv)
        {
            this.objBANgoaiTruAdapter.UpdateNoi(objThuoc, condition, ngaylv);
        }
        /// <summary>
        /// The setter stores the reference as given without copying or checking it, so a null
        /// assigned here is what the next UpdateThuocNoi sends.
        /// </summary>
        public Entities.Thuoc thuoc
        {
            get { return objThuoc; }
            set { objThuoc = value; }
        }
    }

}
