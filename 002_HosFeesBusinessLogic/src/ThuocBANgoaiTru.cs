/*
 * Passes mabn, maba, soct and ngaylv unchanged to a data-access adapter created with each instance
 * and returns its DataTable; the two methods differ only in which adapter query they call.
 */
using System;
using System.Data;
using HosFees.DataAccess.Entities;

namespace HosFees.BusinessLogic
{
    public class ThuocBANgoaiTru
    {
        protected HosFees.DataAccess.Adapters.ThuocBANgoaiTru objThuocBANgoaiTruAdapter = new HosFees.DataAccess.Adapters.ThuocBANgoaiTru();
        public DataTable GetThuocBANgoaiTru(string mabn, string maba, string soct,  DateTime ngaylv)
        {
            return objThuocBANgoaiTruAdapter.GetThuocBANgoaiTru(mabn, maba, soct, ngaylv);
        }

        public DataTable GetThuocBANgoaiTruHangNgay(string mabn, string maba, string soct, DateTime ngaylv)
        {
            return objThuocBANgoaiTruAdapter.GetThuocBANgoaiTruHangNgay(mabn, maba, soct, ngaylv);
        }
    }
}
