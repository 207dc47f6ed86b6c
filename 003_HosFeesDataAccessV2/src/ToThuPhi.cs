/*
 * Stores the current and the "Chinh" values of one TTP record, plus the account and machine, and
 * builds a change text from them in NhatKyChinh. For each pair, NhatKyChinh passes the Chinh field
 * as the first argument and its plain counterpart as the second to Ctrl.Other.GetDiff, with a
 * label.
 */
namespace HosFees.DataAccessV2 {
    public class ToThuPhi : IEntity
    {
        /// <summary>
        /// Every field starts as an empty string or 0, so NhatKyChinh can format them before
        /// anything is assigned.
        /// </summary>
        private string _TTPMaTo = "";
        private string _TTPDienGiai = "";
        private decimal _TTPXoa = 0M;
        private decimal _TTPQuyDauKy = 0M;
        private string _TTPDienGiaiChinh = "";
        private decimal _TTPQuyDauKyChinh = 0M;
        private string _TaiKhoanLV = "";
        private string _TenMay = "";

        public string TTPMaTo
        {
            get
            {
                return this._TTPMaTo;
            }
            set
            {
                this._TTPMaTo = value;
            }
        }
        public string TTPDienGiai
        {
            get
            {
                return this._TTPDienGiai;
            }
            set
            {
                this._TTPDienGiai = value;
            }
        }
        public decimal TTPXoa
        {
            get
            {
                return this._TTPXoa;
            }
            set
            {
                this._TTPXoa = value;
            }
        }


        public decimal TTPQuyDauKy
        {
            get
            {
                return this._TTPQuyDauKy;
            }
            set
            {
                this._TTPQuyDauKy = value;
            }
        }

        public string TTPDienGiaiChinh
        {
            get
            {
                return this._TTPDienGiaiChinh;
            }
            set
            {
                this._TTPDienGiaiChinh = value;
            }
        }

        public decimal TTPQuyDauKyChinh
        {
            get
            {
                return this._TTPQuyDauKyChinh;
            }
            set
            {
                this._TTPQuyDauKyChinh = value;
            }
        }

        public string TaiKhoanLV
        {
            get
            {
                return this._TaiKhoanLV;
            }
            set
            {
                this._TaiKhoanLV = value;
            }
        }
        public string TenMay
        {
            get
            {
                return this._TenMay;
            }
            set
            {
                this._TenMay = value;
            }
        }
        /// <summary>
        /// Starts with the TTPMaTo code in brackets, then appends the GetDiff result for the
        /// DienGiai pair followed by the one for the QuyDauKy pair.
        /// </summary>
        public string NhatKyChinh
        {
            get
            {
                string sNhatKy = "Mã tổ thu phí [" + this._TTPMaTo + "] ";
                sNhatKy += Ctrl.Other.GetDiff(this._TTPDienGiaiChinh, this._TTPDienGiai, "Diễn giải");
                // Both amounts use "###,###", which prints 0 as an empty string and rounds away
                // fractions: 1234567.6 becomes 1,234,568, with the current culture's group
                // separator.
                sNhatKy += Ctrl.Other.GetDiff(this._TTPQuyDauKyChinh.ToString("###,###"), this._TTPQuyDauKy.ToString("###,###"), "Quỹ đầu kỳ");
                return sNhatKy;
            }
        }
    }
}
