/*
 * Wrapper over the CanLamSangBANgoaiTru adapter with four lookups that return its DataTable as is
 * and one delete. The delete sends the Entities.CanLamSang held by this instance together with
 * three untyped filters, so callers set that entity through canlamsang first. The class declares
 * no constructor; both fields are built by their initializers whenever an instance is created.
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
    /// <summary>
    /// Summary description for CanLamSangBANgoaiTru
    /// </summary>
    public class CanLamSangBANgoaiTru
    {
        protected Adapters.CanLamSangBANgoaiTru objCanLamSangBANgoaiTruAdapter = new Adapters.CanLamSangBANgoaiTru();
        protected Entities.CanLamSang objCanLamSang = new Entities.CanLamSang();

        /// <summary>
        /// Only this lookup takes mabn, and it comes last, after ngaylv.
        /// </summary>
        public DataTable GetCLSBANgoaiTru(string makb, string soct, DateTime ngaylv, string mabn)
        {
            return this.objCanLamSangBANgoaiTruAdapter.GetCLSBANgoaiTru(makb, soct, ngaylv, mabn);
        }
        public DataTable GetCLSBANgoaiTruChungTuDichVu(string makb, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangBANgoaiTruAdapter.GetCLSBANgoaiTruChungTuDichVu(makb, soct, ngaylv);
        }
        /// <summary>
        /// There is no transaction overload, so this delete runs without a caller-supplied
        /// transaction.
        /// </summary>
        public void DeleteCLSBANgoaiTru(object filter1, object filter2, object filter3, DateTime ngaylv)
        {
            this.objCanLamSangBANgoaiTruAdapter.DeleteBANgoaiTru(objCanLamSang, filter1, filter2, filter3, ngaylv);
        }

        public Entities.CanLamSang canlamsang
        {
            get { return objCanLamSang; }
            set { objCanLamSang = value; }
        }

        public DataTable GetCLSBANgoaiTruHangNgay(string makb, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangBANgoaiTruAdapter.GetCLSBANgoaiTruHangNgay(makb, soct, ngaylv);
        }
        public DataTable GetCLSBANgoaiTruHangNgayChungTuDichVu(string makb, string soct, DateTime ngaylv)
        {
            return this.objCanLamSangBANgoaiTruAdapter.GetCLSBANgoaiTruHangNgayChungTuDichVu(makb, soct, ngaylv);
        }
    }
}
