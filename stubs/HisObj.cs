// Replacement for the maker's OTH.Adapter.Common.HisObj, HisSystemObj and OTH.Common.HOSSytem: system
// parameters (table current.system, read through LibraryApp.ClsThamSo), the fee options built from them,
// and SQL store lists built from current.dmkhocp.
using System;
using LibraryApp;
using OTH.Entity.HosFees;

namespace OTH.Adapter.Common
{
    public static class HisSystemObj
    {
        public static string FindGiaTriSYS(string pTenTS)
        {
            return ClsThamSo.GetThamSo(pTenTS);
        }

        /// <summary>The hospital's insurance code (parameter mabvbh).</summary>
        public static string mabvbh
        {
            get { return ClsThamSo.GetThamSo("mabvbh"); }
        }
    }

    public static class HisObj
    {
        private static EOptionFees _optionFees;

        /// <summary>The accounting-service (MISA AMIS) options used to send vouchers.</summary>
        public static OTH.Entity.Misa.Amis.Option OptionMisaAmis { get; set; } = new OTH.Entity.Misa.Amis.Option();

        /// <summary>
        /// Reads the fee options: vptutrucnhathuoc "1" gives Yes and "2" YesNotExists (else No);
        /// hosfees.loaibldvthuocnt "1" gives YES (else NO).
        /// </summary>
        public static EOptionFees GetOptionFees()
        {
            EOptionFees option = new EOptionFees();
            string tutruc = ClsThamSo.GetThamSo("vptutrucnhathuoc").Trim();
            option.vTutrucNhathuoc = tutruc == "1" ? OTH.Entity.Enum.HosFees.v_TutrucNhathuoc.Yes : tutruc == "2" ? OTH.Entity.Enum.HosFees.v_TutrucNhathuoc.YesNotExists : OTH.Entity.Enum.HosFees.v_TutrucNhathuoc.No;
            option.vLoaibldvThuocNT = ClsThamSo.GetThamSo("hosfees.loaibldvthuocnt").Trim() == "1" ? OTH.Entity.Enum.HosFees.v_LoaibldvThuocNT.YES : OTH.Entity.Enum.HosFees.v_LoaibldvThuocNT.NO;
            return option;
        }

        /// <summary>The fee options, read once and kept.</summary>
        public static EOptionFees OptionFees
        {
            get
            {
                if (_optionFees == null) _optionFees = GetOptionFees();
                return _optionFees;
            }
        }

        /// <summary>Sub-query for "khole IN (...)": the pharmacy shops' stores (dmkhocp.khoaduoc 2).</summary>
        public static string SQLInKhoLeIsNhathuoc
        {
            get { return "SELECT khocpc FROM current.dmkhocp WHERE khoaduoc = 2"; }
        }

        /// <summary>Sub-query for "khole IN (...)": the pharmacy department's stores (dmkhocp.khoaduoc 1).</summary>
        public static string SQLInKhoLeIsKhoaduoc
        {
            get { return "SELECT khocpc FROM current.dmkhocp WHERE khoaduoc = 1"; }
        }
    }
}

namespace OTH.Common
{
    public static class HOSSytem
    {
        public static string GetThamSo(string pTenTS)
        {
            return ClsThamSo.GetThamSo(pTenTS);
        }

        public static string mabvbh
        {
            get { return ClsThamSo.GetThamSo("mabvbh"); }
        }
    }
}
