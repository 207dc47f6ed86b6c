/*
 * Holds four option values for one report family: a v_Group grouping, a v_LoaiThuChi type, a
 * v_NhaThuoc filter and a TenNV string. All are plain get/set storage with no validation.
 */
namespace HosFees.DataAccessV2 {
    public class ThuChi : IEntity
    {
        public enum v_Group
        {
            TenDT = 0,
            TenDV = 1,
            LoaiBienLai = 2,
            QuyenBL = 3,
            DongChiTraBHYT = 4
        }

        public enum v_LoaiThuChi
        {
            PhieuThu = 0,
            TamUng = 1,
            PhieuChi = 2,
            TongHop = 3
        }

        public enum v_NhaThuoc
        {
            TatCa = 0,
            VienPhi = 1,
            NhaThuoc = 2
        }

        /// <summary>
        /// Group and LoaiThuChi start at their zero members, TenDT and PhieuThu, until assigned.
        /// </summary>
        private v_Group _Group;
        /// <summary>
        /// Set explicitly to TatCa, which is also the enum's zero value.
        /// </summary>
        private v_NhaThuoc _NhaThuoc = v_NhaThuoc.TatCa;
        /// <summary>
        /// Null until assigned, with no empty-string fallback in the getter.
        /// </summary>
        private string _TenNV;
        private v_LoaiThuChi _LoaiThuChi;

        public v_Group Group
        {
            get
            {
                return this._Group;
            }
            set
            {
                this._Group = value;
            }
        }

        public v_NhaThuoc NhaThuoc
        {
            get
            {
                return this._NhaThuoc;
            }
            set
            {
                this._NhaThuoc = value;
            }
        }

        public string TenNV
        {
            get
            {
                return this._TenNV;
            }
            set
            {
                this._TenNV = value;
            }
        }

        public v_LoaiThuChi LoaiThuChi
        {
            get
            {
                return this._LoaiThuChi;
            }
            set
            {
                this._LoaiThuChi = value;
            }
        }
    }
}
