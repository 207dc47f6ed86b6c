// Replacement for the maker's OTH.Entity.HosFees.EOptionFees and its option enums
// (class OTH.Entity.Enum.HosFees): the fee module's options, loaded by OTH.Adapter.Common.HisObj.
namespace OTH.Entity.Enum
{
    public static partial class HosFees
    {
        /// <summary>On-duty pharmacy cabinet: No, Yes, or YesNotExists (inpatient billing then hides no store).</summary>
        public enum v_TutrucNhathuoc { No = 0, Yes = 1, YesNotExists = 2 }

        /// <summary>Whether pharmacy (khoaduoc 2) drugs get their own service receipt kind; NO moves them into the service total.</summary>
        public enum v_LoaibldvThuocNT { NO = 0, YES = 1 }
    }
}

namespace OTH.Entity.HosFees
{
    public class EOptionFees
    {
        public OTH.Entity.Enum.HosFees.v_TutrucNhathuoc vTutrucNhathuoc { get; set; }
        public OTH.Entity.Enum.HosFees.v_LoaibldvThuocNT vLoaibldvThuocNT { get; set; }
    }
}
