/*
 * Builds a SQL filter fragment, starting with " AND", on the nhathuoc column according to the
 * receipt's NhaThuoc setting.
 */
namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// tcFix is the table alias placed before each column name.
        /// </summary>
        public string GetSQLVPNhathuoc(DataAccessV2.RptFees rptFees, string tcFix = "tc")
        {
            // COALESCE counts NULL nhathuoc as 0.
            if (rptFees.BienLai.NhaThuoc == DataAccessV2.BienLai.v_NhaThuoc.TatCa)
                return " AND COALESCE(" + tcFix + ".nhathuoc,0) IN (0,1) ";
            else if (rptFees.BienLai.NhaThuoc == DataAccessV2.BienLai.v_NhaThuoc.VienPhi)
                return " AND COALESCE(" + tcFix + ".nhathuoc,0) = 0 ";
            else if (rptFees.BienLai.NhaThuoc == DataAccessV2.BienLai.v_NhaThuoc.NhaThuoc)
                return " AND (COALESCE(" + tcFix + ".nhathuoc,0) = 1 OR COALESCE(" + tcFix + ".thucthu_dichvunt,0) > 0) ";
            else return "";
        }
    }
}
