/*
 * Wraps the CongNo adapter: two lookups take an untyped filter plus mabn and return its DataTable,
 * and the add and update methods send the Entities.CongNo held by this instance, with or without a
 * caller's NpgsqlTransaction. Callers set that entity through congno before writing.
 */
using System.Data;
using HosFees.DataAccess;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using Npgsql;
using Adapters = HosFees.DataAccess.Adapters;
using Entities = HosFees.DataAccess.Entities;
namespace HosFees.BusinessLogic
{
    public class CongNo
    {
        protected Adapters.CongNo objCongNoAdapter = new Adapters.CongNo();
        /// <summary>
        /// Starts as a new, empty entity; a write made before congno is filled sends it as created.
        /// </summary>
        protected Entities.CongNo objCongNo = new Entities.CongNo();
        public DataTable GetCongNo(object filter, string mabn)
        {
            return this.objCongNoAdapter.GetCongNo(filter, mabn);
        }
        public DataTable GetCongNoNgoaiTru(object filter, string mabn)
        {
            return this.objCongNoAdapter.GetCongNoNgoaiTru(filter, mabn);
        }
        public void AddCongNo()
        {
            this.objCongNoAdapter.Insert(objCongNo);
        }
        public void AddCongNo(NpgsqlTransaction pTrans)
        {
            this.objCongNoAdapter.Insert(objCongNo, pTrans);
        }
        public void UpdateCongNo()
        {
            this.objCongNoAdapter.Update(objCongNo);
        }
        public void UpdateCongNo(NpgsqlTransaction transs)
        {
            this.objCongNoAdapter.Update(objCongNo, transs);
        }
        public Entities.CongNo congno
        {
            get { return objCongNo; }
            set { objCongNo = value; }
        }
    }
}
