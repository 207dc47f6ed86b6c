// Replacement for the maker's OTH.Entity.current.thuchi (one row of table current.thuchi, the receipts)
// and OTH.Entity.currentObj (shared instances whose property names give the column names, see O2.OfName).
namespace OTH.Entity.current
{
    public class thuchi
    {
        public long Oid { get; set; }
        public decimal thatthuchenhlech { get; set; }
        public string khct_hddt { get; set; }
        public string quyen_hddt { get; set; }
        public string sobl_hddt { get; set; }
        public string matracuu_hddt { get; set; }
        public string taikhoanthue { get; set; }
        public decimal solanin { get; set; }
        public string phienban { get; set; }
        public string hddt_dvt { get; set; }
        public decimal hddt_dongia { get; set; }
        public decimal hddt_soluong { get; set; }
        public decimal loaikh { get; set; }
        public string pay_qrid { get; set; }
        public string pay_payid { get; set; }
    }
}

namespace OTH.Entity
{
    public static class currentObj
    {
        public static readonly current.thuchi thuchi = new current.thuchi();
    }
}
