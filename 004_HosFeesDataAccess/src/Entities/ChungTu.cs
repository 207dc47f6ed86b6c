namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Fee voucher (table current.thuchi) as the ChungTu adapter writes it: the voucher of
	/// ChungTuV2 plus the invoice address and the e-invoice line fields.
	/// </summary>
	public class ChungTu: ChungTuV2
	{
		#region Fields
		private string diachidvbn = "";
		private string loaikh = "";
		private string hddt_dvt_ = "";
		private decimal hddt_dongia_;
		private decimal hddt_soluong_;
		#endregion
		#region Constructors
		public ChungTu()
		{
			// The adapter binds every text field; Npgsql 4.1 refuses an unset (null) value, so they start empty.
			SoCT = Loai = Quyen = KHCT = SoBL = MaBN = MaKB = MaDT = MaDV = MaPhong = LyDo = NguoiGiao = NguoiNhan = "";
			TaiKhoan = TenMay = ThangKT = NamKT = DiaChi = MaSoThue = TenDonViBN = HinhThucThanhToan = PhienBan = "";
		}
		#endregion
		#region Properties
		public string DiaChiDVBN
		{
			get { return this.diachidvbn; }
			set { this.diachidvbn = value; }
		}
		public string LoaiKH
		{
			get { return this.loaikh; }
			set { this.loaikh = value; }
		}
		public string hddt_dvt
		{
			get { return this.hddt_dvt_; }
			set { this.hddt_dvt_ = value; }
		}
		public decimal hddt_dongia
		{
			get { return this.hddt_dongia_; }
			set { this.hddt_dongia_ = value; }
		}
		public decimal hddt_soluong
		{
			get { return this.hddt_soluong_; }
			set { this.hddt_soluong_ = value; }
		}
		#endregion
	}
}
