/*
 * Stores a v_Form choice plus TaiKhoan and TenNV strings, and turns the choice into one of two
 * fixed Vietnamese titles through TextForm.
 */
namespace HosFees.DataAccessV2
{
    public class BenhNhanNo : IEntity
    {
        public enum v_Form
        {
            GhiNo = 0,
            XoaGhiNo = 1
        }
        /// <summary>
        /// Has no initializer, so it starts at GhiNo, the zero member, and a new instance yields
        /// the first title.
        /// </summary>
        private v_Form _vForm;
        public v_Form vForm
        {
            get
            {
                return _vForm;
            }

            set
            {
                _vForm = value;
            }
        }
        /// <summary>
        /// Exposed as a public field as well as through the property, and starts as an empty string
        /// rather than null, as does _TenNV.
        /// </summary>
        public string _TaiKhoan = "";
        public string TaiKhoan
        {
            get
            {
                return _TaiKhoan;
            }

            set
            {
                _TaiKhoan = value;
            }
        }
        public string _TenNV = "";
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
        public string TextForm
        {
            get
            {
                // Only GhiNo gives the first title; XoaGhiNo and any other integer cast into
                // v_Form give the second.
                if (_vForm == v_Form.GhiNo)
                    return "Bảng kê bệnh nhân nợ";
                else
                    return "Bảng kê bệnh nhân xóa ghi nợ";
            }
        }
    }
}
