/*
 * Groups the selection options for a BienLai listing: three filter enums, a display toggle, a bool
 * flag and several strings, each behind a property that reads or writes only its own private
 * field. Nothing here derives or checks values, so the starting values decide what an unconfigured
 * instance selects. The enum fields start at BienLai, TatCa, TatCa and Co, VPNhaThuoc starts at
 * false, and every string starts at null.
 */
namespace HosFees.DataAccessV2
{
    public class BienLai : IEntity
    {
        /// <summary>
        /// TatCa is 0, which matches the initializer on _LoadLoaiThu, so an unset instance selects
        /// TatCa.
        /// </summary>
        public enum v_LoadLoaiThu
        {
            TatCa = 0,
            ThuTuDo = 1,
            ThuNo = 2,
            KhongCoThuTuDoThuNo = 3,
            ChiThuTuDoThuNo = 4
        }
        public enum v_LoaiBL
        {
            BienLai = 0,
            HoaDon = 1,
            TatCa = 2,
            /// <summary>
            /// The numbers are explicit and skip 3 and 4, so stored or cast integers must use 5 for
            /// PhieuThuNB; casting 3 or 4 gives a value that matches no member.
            /// </summary>
            PhieuThuNB = 5
        }
        public enum v_NhaThuoc
        {
            TatCa = 0,
            VienPhi = 1,
            NhaThuoc = 2
        }
        public enum v_ShowNVAndKhoaDTri
        {
            Co = 0,
            Khong = 1
        }
        /// <summary>
        /// Unlike the strings in BenhNhanNo, these string fields have no initializer and start as
        /// null.
        /// </summary>
        private string _MaNV;
        public string MaNV
        {
            get
            {
                return _MaNV;
            }

            set
            {
                _MaNV = value;
            }
        }
        private string _TenNV;
        public string TenNV
        {
            get
            {
                return _TenNV;
            }

            set
            {
                _TenNV = value;
            }
        }
        /// <summary>
        /// The initializer names BienLai, the zero member, so it gives the same result as leaving
        /// the field unset.
        /// </summary>
        private v_LoaiBL _LoaiBL = v_LoaiBL.BienLai;
        public v_LoaiBL LoaiBL
        {
            get
            {
                return _LoaiBL;
            }

            set
            {
                _LoaiBL = value;
            }
        }

        /// <summary>
        /// Has no initializer, so it starts at Co, the zero member of its enum.
        /// </summary>
        private v_ShowNVAndKhoaDTri _vShowNVAndKhoaDTri;
        public v_ShowNVAndKhoaDTri vShowNVAndKhoaDTri
        {
            get
            {
                return _vShowNVAndKhoaDTri;
            }

            set
            {
                _vShowNVAndKhoaDTri = value;
            }
        }
        private string _TenLoaiBL;
        public string TenLoaiBL
        {
            get
            {
                return _TenLoaiBL;
            }

            set
            {
                _TenLoaiBL = value;
            }
        }
        private v_LoadLoaiThu _LoadLoaiThu = v_LoadLoaiThu.TatCa;
        public v_LoadLoaiThu LoadLoaiThu
        {
            get
            {
                return _LoadLoaiThu;
            }

            set
            {
                _LoadLoaiThu = value;
            }
        }
        private string _TenLoaiThu;
        public string TenLoaiThu
        {
            get
            {
                return _TenLoaiThu;
            }

            set
            {
                _TenLoaiThu = value;
            }
        }
        /// <summary>
        /// TatCa is 0 here too, so an unset instance selects it.
        /// </summary>
        private v_NhaThuoc _NhaThuoc = v_NhaThuoc.TatCa;
        public v_NhaThuoc NhaThuoc
        {
            get
            {
                return _NhaThuoc;
            }

            set
            {
                _NhaThuoc = value;
            }
        }
        private string _QuyenBL;
        public string QuyenBL
        {
            get
            {
                return _QuyenBL;
            }

            set
            {
                _QuyenBL = value;
            }
        }
        private string _KHCT;
        public string KHCT
        {
            get
            {
                return _KHCT;
            }

            set
            {
                _KHCT = value;
            }
        }

        /// <summary>
        /// Stored separately from the NhaThuoc enum; nothing in this class keeps the two in step.
        /// </summary>
        private bool _VPNhaThuoc = false;
        public bool VPNhaThuoc
        {
            get
            {
                return _VPNhaThuoc;
            }

            set
            {
                _VPNhaThuoc = value;
            }
        }


    }
}
