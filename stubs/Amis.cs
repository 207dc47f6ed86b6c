// Replacement for the maker's OTH.Entity.Misa.Amis (Option, CustomerInvoiceInfo): a plain stand-in for the
// outside accounting service. No network: it builds the voucher from the customer, drug and service tables
// it is given and answers with a reference computed from them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using OTH.Common;

namespace OTH.Entity.Misa.Amis
{
    public class CustomerInvoiceInfo
    {
        public string MaKhachHang { get; set; }
    }

    public class Option
    {
        /// <summary>
        /// Builds the documents and returns their reference, documents separated by ";":
        /// "BH:{customer}:{lines}:{total}" the sales voucher (drug and service lines; a line with bhyt = 1 only
        /// when GuiPhieuBanHangBHYT); "XK:{customer}:{drug lines}:{drug total}" the stock issue for the drug
        /// lines when KemPhieuXuatKho, as its own document when PhieuXuatKhoRieng, else joined to the sales
        /// voucher with "+"; "HD:{customer}:{total}" the invoice when KemHoaDon. Totals sum column
        /// thanhtien, written with two decimals. No lines gives "".
        /// </summary>
        public string VoucherOutSync(bool KemHoaDon, bool KemPhieuXuatKho, bool PhieuXuatKhoRieng, bool GuiPhieuBanHangBHYT,
                                     CustomerInvoiceInfo CustomerInfo, DataTable dtThuoc, DataTable dtCLS)
        {
            string khach = CustomerInfo == null ? "" : (CustomerInfo.MaKhachHang ?? "");
            List<DataRow> thuoc = Lines(dtThuoc, GuiPhieuBanHangBHYT);
            List<DataRow> cls = Lines(dtCLS, GuiPhieuBanHangBHYT);
            if (thuoc.Count + cls.Count == 0) return "";

            decimal tongThuoc = Total(thuoc);
            decimal tong = tongThuoc + Total(cls);
            string banHang = "BH:" + khach + ":" + (thuoc.Count + cls.Count) + ":" + Money(tong);
            List<string> docs = new List<string>();
            if (KemPhieuXuatKho && thuoc.Count > 0)
            {
                string xuatKho = "XK:" + khach + ":" + thuoc.Count + ":" + Money(tongThuoc);
                if (PhieuXuatKhoRieng) { docs.Add(banHang); docs.Add(xuatKho); }
                else docs.Add(banHang + "+" + xuatKho);
            }
            else docs.Add(banHang);
            if (KemHoaDon) docs.Add("HD:" + khach + ":" + Money(tong));
            return string.Join(";", docs);
        }

        private static List<DataRow> Lines(DataTable dt, bool guiBHYT)
        {
            if (dt == null) return new List<DataRow>();
            bool coBhyt = dt.Columns.Contains("bhyt");
            return dt.Rows.Cast<DataRow>()
                     .Where(r => r.RowState != DataRowState.Deleted && (guiBHYT || !coBhyt || r["bhyt"].toDecimalForce0() != 1))
                     .ToList();
        }

        private static decimal Total(List<DataRow> rows)
        {
            return rows.Sum(r => r.Table.Columns.Contains("thanhtien") ? r["thanhtien"].toDecimalForce0() : 0m);
        }

        private static string Money(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
