// Replacement for the maker's OTH.Entity.Common.ELogin and its report period block (timeBC), with the
// report-kind enums of OTH.Entity.Enum.Hos and the service-summary choices (hosfeesbc).
using System;
using System.Globalization;
using v_LoaiBC = OTH.Entity.Enum.Hos.v_LoaiBC;
using v_LoaiKCB = OTH.Entity.Enum.Hos.v_LoaiKCB;
using v_TheHien = OTH.Entity.Enum.HosFees.Reports.TongHopDV.v_TheHien;
using v_LoaiTongHop = OTH.Entity.Enum.HosFees.Reports.TongHopDV.v_LoaiTongHop;
using v_CoTDvTN = OTH.Entity.Enum.HosFees.Reports.TongHopDV.v_CoTDvTN;

namespace OTH.Entity.Enum
{
    public static class Hos
    {
        /// <summary>Report period kinds: the day-based ones cover tungay..denngay, Thang the month thangbc/nambc, Quy the months of tungay..denngay.</summary>
        public enum v_LoaiBC { NgayThuong = 0, Ngay = 1, Tuan = 2, Tuan_MayKhung = 3, ChonKhoangThoiGian = 4, Thang = 5, Quy = 6 }

        public enum v_LoaiKCB { TatCa = 0, NgoaiTru = 1, NoiTru = 2 }
    }

    public static partial class HosFees
    {
        public static class Reports
        {
            public static class TongHopDV
            {
                public enum v_TheHien { TuBienLai = 0 }
                public enum v_LoaiTongHop { ChiTiet = 0 }
                public enum v_CoTDvTN { Khong = 0, Co = 1 }
            }
        }
    }
}

namespace OTH.Entity.Common
{
    public class ETimeBC
    {
        public v_LoaiBC loaibc { get; set; }
        public DateTime tungay { get; set; }
        public DateTime denngay { get; set; }
        public string thangbc { get; set; }
        public string nambc { get; set; }

        private bool TheoNgay
        {
            get { return loaibc != v_LoaiBC.Thang && loaibc != v_LoaiBC.Quy; }
        }

        /// <summary>Period as a heading, e.g. "Từ ngày 01/03/2024 đến ngày 31/03/2024" or "Tháng 03/2024".</summary>
        public string xINThoiGianBC
        {
            get
            {
                if (loaibc != v_LoaiBC.Thang) return "Từ ngày " + tungay.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " đến ngày " + denngay.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                return "Tháng " + thangbc + "/" + nambc;
            }
        }

        /// <summary>
        /// SQL condition for the period on the given columns: the date column between tungay and denngay for
        /// day-based kinds (or when no month columns are given); otherwise the month and year columns: equal
        /// to thangbc/nambc for Thang, within the months of tungay..denngay for the other kinds.
        /// </summary>
        public string xCreateConditionLoaiBC(string colNgayBC, string colThangBC, string colNamBC)
        {
            bool coNgay = !string.IsNullOrEmpty(colNgayBC);
            bool coThang = !string.IsNullOrEmpty(colThangBC) && !string.IsNullOrEmpty(colNamBC);
            if (coNgay && (TheoNgay || !coThang))
                return " " + colNgayBC + "::date BETWEEN '" + tungay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                     + "'::date AND '" + denngay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'::date ";
            if (coThang)
            {
                if (loaibc != v_LoaiBC.Thang)
                    return " (" + colNamBC + " || " + colThangBC + ") BETWEEN '" + tungay.ToString("yyyyMM", CultureInfo.InvariantCulture)
                         + "' AND '" + denngay.ToString("yyyyMM", CultureInfo.InvariantCulture) + "' ";
                return " " + colThangBC + " = '" + (thangbc ?? "").Replace("'", "''") + "' AND " + colNamBC + " = '" + (nambc ?? "").Replace("'", "''") + "' ";
            }
            return " 1 = 1 ";
        }
    }

    public class EHosFeesBC
    {
        public v_TheHien vTheHien { get; set; }
        public v_LoaiKCB vLoaiKCB { get; set; }
        public v_LoaiTongHop vLoaiTongHop { get; set; }
        public v_CoTDvTN vCoTDvTN { get; set; }
    }

    public class ELogin
    {
        /// <summary>Report period chosen at login; null until a time control fills it.</summary>
        public ETimeBC timeBC { get; set; }
        public EHosFeesBC hosfeesbc { get; } = new EHosFeesBC();
    }
}
