// Replacement for the maker's OTH.Entity.HosFees.Reports.EBKCPhiBN: one line of the patient cost listing
// (bảng kê chi phí), filled from the listing's columns of the same names.
using System;

namespace OTH.Entity.HosFees.Reports
{
    /// <summary>
    /// A plain settable property bag with no logic of its own: texts as strings, amounts as
    /// decimals and the three dates as nullable DateTime.
    /// </summary>
    public class EBKCPhiBN
    {
        public string mabn { get; set; }
        public string makb { get; set; }
        public string macls { get; set; }
        public string sobl { get; set; }
        public string soct { get; set; }
        public string soctvp { get; set; }
        public string soctvpcl { get; set; }
        public string soctvphd { get; set; }
        public string soct_mabn_makb { get; set; }
        public string quyen { get; set; }
        public string kyhieu { get; set; }
        public decimal bhyt { get; set; }
        public decimal chenhlech { get; set; }
        public string diachi { get; set; }
        public decimal dichvu { get; set; }
        public string diengiai { get; set; }
        public decimal dtbhyt { get; set; }
        public string dvt { get; set; }
        public decimal giabh { get; set; }
        public string gtinh { get; set; }
        public decimal hoadon { get; set; }
        public decimal hoanung { get; set; }
        public string hoten { get; set; }
        public string kho { get; set; }
        public string khogroup { get; set; }
        public decimal ktcao { get; set; }
        public string macc { get; set; }
        public string madv { get; set; }
        public string maloai { get; set; }
        public string mathe { get; set; }
        public string maxa { get; set; }
        public decimal mienchitra { get; set; }
        public decimal miengiam { get; set; }
        public DateTime? ngayct { get; set; }
        public DateTime? ngayrv { get; set; }
        public DateTime? ngayvv { get; set; }
        public decimal psvanchuyen { get; set; }
        public decimal ptdathu { get; set; }
        public decimal ptthu_ktc { get; set; }
        public decimal pttraituyen { get; set; }
        public decimal soluong { get; set; }
        public decimal tachhd { get; set; }
        public decimal tamung { get; set; }
        public string tencls { get; set; }
        public string tendt { get; set; }
        public string tendt2 { get; set; }
        public string tendv { get; set; }
        public string tendv2 { get; set; }
        public string tenloaicls { get; set; }
        public string tenloaipt { get; set; }
        public decimal thanhtien { get; set; }
        public decimal thanhtienbh { get; set; }
        public decimal thatthu { get; set; }
        public decimal thucthu { get; set; }
        public decimal tienthu_ktc { get; set; }
        public string tuoi { get; set; }
        public decimal tuyen { get; set; }
    }
}
