/*
 * Holds six enum-typed display options and eleven string filter values for one report family. Each
 * string property turns a stored null into string.Empty, so callers can concatenate or compare
 * without null checks. Each enum property starts at its enum's zero member; vTheBHYTThu2 is set
 * explicitly to BH1, which is also zero.
 */
namespace HosFees.DataAccessV2
{
    public class TongHopDV : IEntity
    {
        /// <summary>
        /// These backing fields start null; only the property getters map null to empty.
        /// </summary>
        private string _MaDV;
        private string _TenDV;
        private string _MaLoaiCLS;
        private string _MaCLS;
        private string _MaPhong;
        private string _TenPhong;
        private string _TenLoaiCLS;
        private string _SoID;
        private string _MaBN;
        private string _SoBL;
        private string _DtBHYT;

        /// <summary>
        /// CoThemTTDTN is the zero value, so an unset CoTTDVaTN selects it rather than Khong.
        /// </summary>
        public enum v_CoTTDVaTN
        {
            CoThemTTDTN = 0,
            Khong = 1
        }

        /// <summary>
        /// FrmTongHopDV, the zero value, is what an unset LoaiFormBC reports.
        /// </summary>
        public enum v_LoaiFormBC
        {
            FrmTongHopDV = 0,
            FrmChiTietCLSDV = 1,
            FrmChiTietBN = 2
        }

        public enum v_TheBHYTThu2
        {
            BH1 = 0,
            BH2 = 1,
            CaHai = 2
        }

        public enum v_TheHienGroup
        {
            TheoDoiTuong = 0,
            TheoDonVi = 1
        }

        /// <summary>
        /// Co is zero here, the reverse of RptCondition's v_QuyTamUngChitiet_Vphi_Nthuoc where
        /// Khong is zero, so compare against members rather than numbers.
        /// </summary>
        public enum v_XemLink
        {
            Co = 0,
            Khong = 1
        }

        /// <summary>
        /// TheoKhoa is what an unset XemTheoKhoa reports.
        /// </summary>
        public enum v_XemTheoKhoa
        {
            TheoKhoa = 0,
            KhongTheoKhoa = 1
        }

        private v_XemTheoKhoa _XemTheoKhoa;
        private v_CoTTDVaTN _CoTTDVaTN;
        private v_LoaiFormBC _LoaiFormBC;
        private v_XemLink _XemLink;
        private v_TheHienGroup _TheHienGroup;
        /// <summary>
        /// Public, and also exposed through vTheBHYTThu2, so writes through either one are visible
        /// to both.
        /// </summary>
        public v_TheBHYTThu2 _vTheBHYTThu2 = v_TheBHYTThu2.BH1;

        public v_XemTheoKhoa XemTheoKhoa
        {
            get
            {
                return this._XemTheoKhoa;
            }
            set
            {
                this._XemTheoKhoa = value;
            }
        }

        public v_CoTTDVaTN CoTTDVaTN
        {
            get
            {
                return this._CoTTDVaTN;
            }

            set
            {
                this._CoTTDVaTN = value;
            }
        }

        public v_LoaiFormBC LoaiFormBC
        {
            get
            {
                return this._LoaiFormBC;
            }

            set
            {
                this._LoaiFormBC = value;
            }
        }

        public v_XemLink XemLink
        {
            get
            {
                return this._XemLink;
            }

            set
            {
                this._XemLink = value;
            }
        }

        public v_TheHienGroup TheHienGroup
        {
            get
            {
                return this._TheHienGroup;
            }

            set
            {
                this._TheHienGroup = value;
            }
        }
        public v_TheBHYTThu2 vTheBHYTThu2
        {
            get
            {
                return this._vTheBHYTThu2;
            }

            set
            {
                this._vTheBHYTThu2 = value;
            }
        }

        public string MaDV
        {
            get
            {
                // A stored null comes back as string.Empty, so this getter never yields null; the
                // same rule holds for every string property below.
                return ((this._MaDV != null) ? this._MaDV : string.Empty);
            }
            set
            {
                this._MaDV = value;
            }
        }

        public string TenDV
        {
            get
            {
                return ((this._TenDV != null) ? this._TenDV : string.Empty);
            }
            set
            {
                this._TenDV = value;
            }
        }

        public string MaLoaiCLS
        {
            get
            {
                return ((this._MaLoaiCLS != null) ? this._MaLoaiCLS : string.Empty);
            }
            set
            {
                this._MaLoaiCLS = value;
            }
        }

        public string MaCLS
        {
            get
            {
                return ((this._MaCLS != null) ? this._MaCLS : string.Empty);
            }
            set
            {
                this._MaCLS = value;
            }
        }

        public string MaPhong
        {
            get
            {
                return ((this._MaPhong != null) ? this._MaPhong : string.Empty);
            }
            set
            {
                this._MaPhong = value;
            }
        }

        public string TenPhong
        {
            get
            {
                return ((this._TenPhong != null) ? this._TenPhong : string.Empty);
            }
            set
            {
                this._TenPhong = value;
            }
        }

        public string TenLoaiCLS
        {
            get
            {
                return ((this._TenLoaiCLS != null) ? this._TenLoaiCLS : string.Empty);
            }
            set
            {
                this._TenLoaiCLS = value;
            }
        }

        public string SoID
        {
            get
            {
                return ((this._SoID != null) ? this._SoID : string.Empty);
            }
            set
            {
                this._SoID = value;
            }
        }

        public string MaBN
        {
            get
            {
                return ((this._MaBN != null) ? this._MaBN : string.Empty);
            }
            set
            {
                this._MaBN = value;
            }
        }

        public string SoBL
        {
            get
            {
                return ((this._SoBL != null) ? this._SoBL : string.Empty);
            }
            set
            {
                this._SoBL = value;
            }
        }

        public string DtBHYT
        {
            get
            {
                // Because of the null-to-empty mapping, a caller cannot tell an unset DtBHYT from
                // one assigned an empty string.
                return ((this._DtBHYT != null) ? this._DtBHYT : string.Empty);
            }
            set
            {
                this._DtBHYT = value;
            }
        }
    }
}
