namespace HosFees.DataAccess.Entities.Enum
{
	/// <summary>
	/// Form mode held in CPhiBenhNhan.V_frm: 0 outpatient, 1 inpatient.
	/// </summary>
	public enum offModule
	{
		Ngoaitru = 0,
		Noitru = 1
	}
}
