/*
 * Holds three report choices (a v_Form scope, a v_RaVien status and a v_TheBHYTThu2 option) and
 * turns the first two into report text and SQL condition fragments. TextForm, StrForm and
 * StrRaVien give labels, and StrTieuDe joins a status phrase with the upper-cased StrForm.
 * FilterRaVien and FilterRaVienQuiNam give PostgreSQL conditions over a table aliased nt. Every
 * getter reads the current fields on each call, so changing a choice changes all later outputs,
 * and no member here reads vTheBHYTThu2.
 */
using System;

namespace HosFees.DataAccessV2
{
    public class CongNoBN:IEntity
    {
        public enum v_Form
        {
            NgoaiTru = 0,
            BANgoaiTru = 1,
            NoiTru = 2,
            TatCa = 3
        }
        /// <summary>
        /// A new member needs its own case in StrRaVien, StrTieuDe, FilterRaVien and
        /// FilterRaVienQuiNam; otherwise their default branches give no label, no title phrase and
        /// no filter.
        /// </summary>
        public enum v_RaVien
        {
            TatCa = 0,
            DieuTri = 1,
            RaVienTatCa = 2,
            RaVienXuatVien = 3,
            RaVienTronVien = 4,
            RaVienTuVong = 5,
            RaVienChuyenVien = 6
        }
        public enum v_TheBHYTThu2
        {
            BH1 = 0,
            BH2 = 1,
            CaHai = 2
        }
        /// <summary>
        /// These are public fields as well as properties; left unset, they start at the zero
        /// members NgoaiTru, TatCa and BH1.
        /// </summary>
        public v_Form _vForm;
        public v_RaVien _vRaVien;
        public v_TheBHYTThu2 _vTheBHYTThu2;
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
        public v_RaVien vRaVien
        {
            get
            {
                return _vRaVien;
            }

            set
            {
                _vRaVien = value;
            }
        }
        public v_TheBHYTThu2 vTheBHYTThu2
        {
            get
            {
                return _vTheBHYTThu2;
            }

            set
            {
                _vTheBHYTThu2 = value;
            }
        }
        public string TextForm
        {
            get
            {
                // TatCa and any value outside the enum fall through to the last branch.
                if (_vForm == v_Form.NgoaiTru)
                    return "Theo dõi chi phí bệnh nhân ngoại trú";
                else if (_vForm == v_Form.BANgoaiTru)
                    return "Theo dõi chi phí bệnh nhân BA ngoại trú";
                else if (_vForm == v_Form.NoiTru)
                    return "Theo dõi chi phí bệnh nhân nội trú";
                else
                    return "Theo dõi chi phí bệnh nhân tổng hợp";
            }
        }
        /// <summary>
        /// Branches the same way as TextForm but with shorter labels; StrTieuDe upper-cases this
        /// text.
        /// </summary>
        public string StrForm
        {
            get
            {
                if (_vForm == v_Form.NgoaiTru)
                    return "Ngoại trú";
                else if (_vForm == v_Form.BANgoaiTru)
                    return "Bệnh án Ngoại trú";
                else if (_vForm == v_Form.NoiTru)
                    return "Nội trú";
                else
                    return "Tổng hợp";
            }
        }

        public string StrRaVien
        {
            get
            {
                string vRaVien = "";
                // TatCa and unknown values both give an empty string, so the caller gets no label
                // text for them.
                switch (_vRaVien)
                {
                    case v_RaVien.TatCa:
                        vRaVien = "";
                        break;
                    case v_RaVien.DieuTri:
                        vRaVien = "Đang điều trị";
                        break;
                    case v_RaVien.RaVienTatCa:
                        vRaVien = "Ra viện";
                        break;
                    case v_RaVien.RaVienXuatVien:
                        vRaVien = "Xuất viện";
                        break;
                    case v_RaVien.RaVienTronVien:
                        vRaVien = "Trốn viện";
                        break;
                    case v_RaVien.RaVienTuVong:
                        vRaVien = "Tử vong";
                        break;
                    case v_RaVien.RaVienChuyenVien:
                        vRaVien = "Chuyển viện";
                        break;
                    default:
                        vRaVien = "";
                        break;
                }
                return vRaVien;
            }
        }
        public string StrTieuDe
        {
            get
            {
                // Starts with the fixed prefix, adds a status phrase that ends in a space, then
                // appends StrForm in upper case. For example, DieuTri with NoiTru gives "THEO DÕI
                // CHI PHÍ BỆNH NHÂN ĐANG ĐIỀU TRỊ NỘI TRÚ", while TatCa with TatCa gives "THEO DÕI
                // CHI PHÍ TỔNG HỢP".
                string vRaVien = "THEO DÕI CHI PHÍ ";
                switch (_vRaVien)
                {
                    case v_RaVien.TatCa:
                        break;
                    case v_RaVien.DieuTri:
                        vRaVien += "BỆNH NHÂN ĐANG ĐIỀU TRỊ ";
                        break;
                    case v_RaVien.RaVienTatCa:
                        vRaVien += "BỆNH NHÂN RA VIỆN ";
                        break;
                    case v_RaVien.RaVienXuatVien:
                        vRaVien += "BỆNH NHÂN XUẤT VIỆN ";
                        break;
                    case v_RaVien.RaVienTronVien:
                        vRaVien += "BỆNH NHÂN TRỐN VIỆN ";
                        break;
                    case v_RaVien.RaVienTuVong:
                        vRaVien += "BỆNH NHÂN TỬ VONG ";
                        break;
                    case v_RaVien.RaVienChuyenVien:
                        vRaVien += "BỆNH NHÂN CHUYỂN VIỆN ";
                        break;
                    default:
                        break;

                }
                return vRaVien + StrForm.ToUpper();
            }
        }


        public string FilterRaVien
        {
            get
            {

                // Returns a bare condition with no leading AND or WHERE, and an empty string for
                // TatCa or unknown values, so the caller decides how to join it.
                string vRaVien = "";
                switch (_vRaVien)
                {
                    case v_RaVien.TatCa:
                        vRaVien = "";
                        break;
                    case v_RaVien.DieuTri:
                        vRaVien = " nt.ravien = 0 ";
                        break;
                    case v_RaVien.RaVienTatCa:
                        // The discharge cases use :ngaybd and :ngaykt, so the command must supply
                        // both, while DieuTri uses neither. Casting ngayrv to date makes both ends
                        // inclusive by whole day, so a discharge at 23:59 on the ngaykt day still
                        // matches.
                        vRaVien = " nt.ravien <> 0 AND nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt ";
                        break;
                    case v_RaVien.RaVienXuatVien:
                        // Each specific status maps to a stored ravien code two below its enum
                        // number; for example, RaVienTuVong is 5 and tests ravien = 3.
                        vRaVien = " nt.ravien = 1 AND nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt  ";
                        break;
                    case v_RaVien.RaVienTronVien:
                        vRaVien = " nt.ravien = 2 AND nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt  ";
                        break;
                    case v_RaVien.RaVienTuVong:
                        vRaVien = " nt.ravien = 3 AND nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt  ";
                        break;
                    case v_RaVien.RaVienChuyenVien:
                        vRaVien = " nt.ravien = 4 AND nt.ngayrv::date >= :ngaybd AND nt.ngayrv::date <= :ngaykt  ";
                        break;
                    default :
                        vRaVien = "";
                        break;
                }
                return vRaVien;
            }
        }
        public string FilterRaVienQuiNam
        {
            get
            {

                // Uses the same status tests as FilterRaVien but without the date range, so it
                // needs no date parameters.
                string vRaVien = "";
                switch (_vRaVien)
                {
                    case v_RaVien.TatCa:
                        vRaVien = "";
                        break;
                    case v_RaVien.DieuTri:
                        vRaVien = " nt.ravien = 0 ";
                        break;
                    case v_RaVien.RaVienTatCa:
                        // Unlike in FilterRaVien, every row with a nonzero ravien matches here,
                        // whatever ngayrv holds.
                        vRaVien = " nt.ravien <> 0 ";
                        break;
                    case v_RaVien.RaVienXuatVien:
                        vRaVien = " nt.ravien = 1 ";
                        break;
                    case v_RaVien.RaVienTronVien:
                        vRaVien = " nt.ravien = 2 ";
                        break;
                    case v_RaVien.RaVienTuVong:
                        vRaVien = " nt.ravien = 3 ";
                        break;
                    case v_RaVien.RaVienChuyenVien:
                        vRaVien = " nt.ravien = 4 ";
                        break;

                    default:
                        vRaVien = "";
                        break;
                }
                return vRaVien;
            }
        }
    }
}
