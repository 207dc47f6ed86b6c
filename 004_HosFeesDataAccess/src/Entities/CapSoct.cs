/*
 * Holds one counter row for number allocation as a property bag: each text property reads null as
 * an empty string and trims trailing spaces, and nothing is checked on set.
 */
namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Receipt/invoice number counter of one workstation (table current.capsoct).
	/// </summary>
	public class CapSoct: IEntity
	{
		#region Fields
		private string thangkt;
		private string namkt;
		private string loaixn;
		private string tenmay;
		/// <summary>
		/// Stt is a plain int that starts at 0 and is neither bounded nor incremented here; any
		/// stepping of the counter is done by whoever reads and writes it.
		/// </summary>
		private int stt;
		private string maloai;
		#endregion
		#region Constructors
		public CapSoct()
		{
		}
		#endregion
		#region Properties
		public string Thangkt
		{
			get { return this.thangkt!=null ? this.thangkt.TrimEnd() : string.Empty; }
			set { this.thangkt = value; }
		}
		public string Namkt
		{
			get { return this.namkt!=null ? this.namkt.TrimEnd() : string.Empty; }
			set { this.namkt = value; }
		}
		public string Loaixn
		{
			get { return this.loaixn!=null ? this.loaixn.TrimEnd() : string.Empty; }
			set { this.loaixn = value; }
		}
		public string Tenmay
		{
			get { return this.tenmay!=null ? this.tenmay.TrimEnd() : string.Empty; }
			set { this.tenmay = value; }
		}
		public int Stt
		{
			get { return this.stt; }
			set { this.stt = value; }
		}
		public string Maloai
		{
			get { return this.maloai!=null ? this.maloai.TrimEnd() : string.Empty; }
			set { this.maloai = value; }
		}
		#endregion
	}
}
