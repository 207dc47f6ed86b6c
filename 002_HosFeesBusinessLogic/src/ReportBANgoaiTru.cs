/*
 * Forwards the outpatient debt report request, with month and year as strings, to this instance's
 * adapter and returns that DataSet unchanged.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;
namespace HosFees.BusinessLogic
{
    public class ReportBANgoaiTru
    {
        protected ReportAdapterBANgoaiTru objReportAdapterBANgoaiTru = new ReportAdapterBANgoaiTru();

        #region " Cong no "
        public DataSet RptCongNoBANgoaiTru(string thangkt, string namkt)
        {
            return objReportAdapterBANgoaiTru.RptCongNoBANgoaiTru(thangkt, namkt);
        }
        #endregion
    }
}
