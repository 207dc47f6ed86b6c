namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Form mode held in the entity's V_frm: 0 outpatient visit, 1 inpatient record, 2 every
        /// visit of an outpatient record.
        /// </summary>
        public enum e_V_frmNT
        {
            NgoaiTru = 0,
            NoiTru = 1,
            Tatca = 2
        }
    }
}
