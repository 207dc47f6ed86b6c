/*
 * Holds the filter settings for one report run: a date range, a v_LoaiBC period type, a v_NoiTru
 * choice and logging fields. It turns them into display text, SQL fragments and a month list. The
 * period can come from the NgayBD/NgayKT/ThangKT/NamKT values set directly, or from the timeBC of
 * an ELogin object prepared through SetLoginBC. strThoiGianBC and CreateSQLTimeBC prefer timeBC
 * when it exists, and GetThangKT/GetNamKT switch on UseTimeBCByLogin. loadhtThangKT must run after
 * both dates are set, because it rebuilds htThangKT and the quoted month list that ThangKT_FDW
 * returns.
 */
namespace HosFees.DataAccessV2 {
    using OTH.Entity.Common;
    using OTH.Common;
    using System;
    using System.Collections;
    using System.Data;

    public class RptCondition : IEntity
    {
        /// <summary>
        /// Period type that strThoiGianBC, LoaiBCToString and ToLoaiBC each branch on; a new
        /// instance starts at Thang because it is the zero value.
        /// </summary>
        public enum v_LoaiBC
        {
            Thang = 0,
            Qui1 = 1,
            Qui2 = 2,
            Qui3 = 3,
            Qui4 = 4,
            SauThangDau = 5,
            SauThangCuoi = 6,
            ChinThang = 7,
            Nam = 8,
            ThangTheoGio = 9
        }

        /// <summary>
        /// strNoiTru gives text only for NgoaiTru and NoiTru; TatCa yields an empty string.
        /// </summary>
        public enum v_NoiTru
        {
            NgoaiTru = 0,
            NoiTru = 1,
            TatCa = 2
        }

        /// <summary>
        /// Khong is the zero value, so an unset QuyTamUngChitiet_Vphi_Nthuoc reads as Khong.
        /// </summary>
        public enum v_QuyTamUngChitiet_Vphi_Nthuoc
        {
            Co = 1,
            Khong = 0
        }

        /// <summary>
        /// NgayBD and NgayKT bound the report range and stay DateTime.MinValue until assigned;
        /// loadhtThangKT and strThoiGianBC read them directly.
        /// </summary>
        private DateTime _NgayBD;
        private DateTime _NgayKT;
        private DateTime _NgayLV;
        private string _NamKT;
        private string _NamLV;
        private string _ThangKT;
        /// <summary>
        /// Quoted month list for SQL; while it is empty, ThangKT_FDW falls back to a single month
        /// built from _ThangKT and _NamKT.
        /// </summary>
        private string _ThangKT_FDW = "";
        private string _ThangLV;
        /// <summary>
        /// Logging fields read by GetSQLNhatKy; they start empty, so an unset TacVuNK produces no
        /// log statement.
        /// </summary>
        private string _TaiKhoan = "";
        private string _TenMay = "";
        private string _NoiDungNK = "";
        private string _TacVuNK = "";
        private string _HoaDonNK = "";
        /// <summary>
        /// Stays null until loadhtThangKT builds it or a caller assigns it.
        /// </summary>
        private Hashtable _htThangKT;
        private RptCondition.v_LoaiBC _LoaiBC;
        private RptCondition.v_NoiTru _NoiTru;
        private v_QuyTamUngChitiet_Vphi_Nthuoc fQuyTamUngChitiet_Vphi_Nthuoc;

        /// <summary>
        /// SetLoginBC sets this to true; when it is true, GetThangKT and GetNamKT read
        /// m_LoginBC.timeBC instead of ThangKT and NamKT.
        /// </summary>
        public bool UseTimeBCByLogin { get; set; } = false;
        /// <summary>
        /// Shared login object, created on demand by the LoginBC getter or SetLoginBC, so it stays
        /// null if neither is used.
        /// </summary>
        private ELogin m_LoginBC = null;

        public RptCondition()
        {
        }

        public string NamKT
        {
            get
            {
                return this._NamKT;
            }
            set
            {
                this._NamKT = value;
            }
        }

        public string NamLV
        {
            get
            {
                return this._NamLV;
            }
            set
            {
                this._NamLV = value;
            }
        }

        public string ThangKT
        {
            get
            {
                return this._ThangKT;
            }
            set
            {
                this._ThangKT = value;
            }
        }

        public string ThangLV
        {
            get
            {
                return this._ThangLV;
            }
            set
            {
                this._ThangLV = value;
            }
        }

        public DateTime NgayLV
        {
            get
            {
                return this._NgayLV;
            }
            set
            {
                this._NgayLV = value;
            }
        }

        public DateTime NgayKT
        {
            get
            {
                return this._NgayKT;
            }
            set
            {
                this._NgayKT = value;
            }
        }

        public DateTime NgayBD
        {
            get
            {
                return this._NgayBD;
            }
            set
            {
                this._NgayBD = value;
            }
        }

        public RptCondition.v_LoaiBC LoaiBC
        {
            get
            {
                return this._LoaiBC;
            }
            set
            {
                this._LoaiBC = value;
            }
        }

        public RptCondition.v_NoiTru NoiTru
        {
            get
            {
                return this._NoiTru;
            }
            set
            {
                this._NoiTru = value;
            }
        }

        public v_QuyTamUngChitiet_Vphi_Nthuoc QuyTamUngChitiet_Vphi_Nthuoc { get => fQuyTamUngChitiet_Vphi_Nthuoc; set => fQuyTamUngChitiet_Vphi_Nthuoc = value; }

        public string strNoiTru
        {
            get
            {
                if (this._NoiTru == RptCondition.v_NoiTru.NgoaiTru)
                    return "Ngoại trú";
                if (this._NoiTru == RptCondition.v_NoiTru.NoiTru)
                    return "Nội trú";
                return "";
            }
        }

        public Hashtable htThangKT
        {
            get
            {
                return this._htThangKT;
            }
            set
            {
                this._htThangKT = value;
            }
        }

        /// <summary>
        /// When the login object carries a timeBC, its text is returned and the branches below are
        /// skipped.
        /// </summary>
        public string strThoiGianBC
        {
            get
            {
                string res = "";
                if (m_LoginBC.IsNotNull() && m_LoginBC.timeBC.IsNotNull())
                    return m_LoginBC.timeBC.xINThoiGianBC;
                switch (this._LoaiBC)
                {
                    case RptCondition.v_LoaiBC.Thang:
                        // The dates are compared through their dd/MM/yyyy text, so two times on
                        // the same calendar day print one date: 05/03/2024 08:00 to 05/03/2024
                        // 17:00 gives the single-date form, while 05/03/2024 to 06/03/2024 gives
                        // the from/to form.
                        if (this._NgayBD.ToString("dd/MM/yyyy") == this._NgayKT.ToString("dd/MM/yyyy"))
                        {
                            res = "NGÀY " + this._NgayBD.ToString("dd/MM/yyyy");
                        }
                        else
                        {
                            res = "TỪ NGÀY " + this._NgayBD.ToString("dd/MM/yyyy") + " ĐẾN NGÀY " + this._NgayKT.ToString("dd/MM/yyyy");
                        }
                        break;
                    // Only this type keeps the time of day, printing both ends with HH:mm:ss.
                    case RptCondition.v_LoaiBC.ThangTheoGio:
                        res = "TỪ NGÀY " + this._NgayBD.ToString("dd/MM/yyyy HH:mm:ss") + " ĐẾN NGÀY " + this._NgayKT.ToString("dd/MM/yyyy HH:mm:ss");
                        break;
                    // The quarter, half-year, nine-month and year cases print a label chosen by
                    // LoaiBC plus month/year ends taken from NgayBD and NgayKT; the dates are not
                    // checked against the label, so the range must be set to match.
                    case RptCondition.v_LoaiBC.Qui1:
                        res = " QUÍ 1, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.Qui2:
                        res = " QUÍ 2, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.Qui3:
                        res = " QUÍ 3, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.Qui4:
                        res = " QUÍ 4, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.SauThangDau:
                        res = " SÁU THÁNG, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.SauThangCuoi:
                        res = " SÁU THÁNG, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.ChinThang:
                        res = " CHÍN THÁNG, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    case RptCondition.v_LoaiBC.Nam:
                        res = " BÁO CÁO NĂM, ";
                        res = res + "TỪ THÁNG " + this._NgayBD.ToString("MM/yyyy") + " ĐẾN THÁNG " + this._NgayKT.ToString("MM/yyyy");
                        break;
                    // Reached only for values cast into the enum outside its declared members.
                    default:
                        res = "";
                        break;
                }
                return res;
            }
        }

        /// <summary>
        /// Example: with ThangKT "05", NamKT "2024" and no list loaded, this returns '05/2024' with
        /// the quotes included; after loadhtThangKT it returns the full comma-separated list.
        /// </summary>
        public string ThangKT_FDW
        {
            get
            {
                if (_ThangKT_FDW == "")
                    return "'" + this._ThangKT + "/" + this._NamKT + "'";
                else return _ThangKT_FDW;
            }
            // A non-empty value assigned here replaces the fallback until loadhtThangKT clears it.
            set
            {
                _ThangKT_FDW = value;
            }
        }

        public string TaiKhoan
        {
            get
            {
                return this._TaiKhoan;
            }
            set
            {
                this._TaiKhoan = value;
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

        public string NoiDungNK
        {
            get
            {
                return this._NoiDungNK;
            }
            set
            {
                this._NoiDungNK = value;
            }
        }

        public string TacVuNK
        {
            get
            {
                return this._TacVuNK;
            }
            set
            {
                this._TacVuNK = value;
            }
        }

        public string HoaDonNK
        {
            get
            {
                return this._HoaDonNK;
            }
            set
            {
                this._HoaDonNK = value;
            }
        }

        public ELogin LoginBC
        {
            get
            {
                // Creates the object on first read, so this getter never returns null, and later
                // reads share the instance that strThoiGianBC and CreateSQLTimeBC check.
                if (m_LoginBC.IsNull())
                    m_LoginBC = new ELogin();
                return m_LoginBC;
            }
            set
            {
                m_LoginBC = value;
            }
        }
        /// <summary>
        /// Sets the login-driven flag, then passes the shared m_LoginBC to the control's public
        /// CreateTimeBCOfLogin through reflection, so no compile-time control type is needed here.
        /// The control must expose that method with one parameter that accepts an ELogin. With a
        /// null control, only the flag and an empty login object are set.
        /// </summary>
        public void SetLoginBC(object XRptTimeControl)
        {
            this.UseTimeBCByLogin = true;
            if (m_LoginBC.IsNull())
                m_LoginBC = new ELogin();
            if (XRptTimeControl.IsNotNull())
            {
                var tControl = XRptTimeControl.GetType();
                var tCreateTimeBCOfLogin = tControl.GetMethod("CreateTimeBCOfLogin");
                tCreateTimeBCOfLogin.Invoke(XRptTimeControl, new object[] { m_LoginBC });
            }
        }
        /// <summary>
        /// Returns the condition that timeBC builds from the three column names. Without a timeBC
        /// it shows an error box and returns an empty string, which callers must handle.
        /// </summary>
        public string CreateSQLTimeBC(string colNgayBC, string colThangBC, string colNameBC)
        {
            if (m_LoginBC.IsNotNull() && m_LoginBC.timeBC.IsNotNull())
                return m_LoginBC.timeBC.xCreateConditionLoaiBC(colNgayBC, colThangBC, colNameBC);
            XMsgBox.Error("Lỗi lấy thời gian báo cáo. Vui lòng liên hệ bộ phận phát triển phần mềm.");
            return "";
        }

        /// <summary>
        /// When the flag is true this branch reads m_LoginBC.timeBC without a null check, so
        /// SetLoginBC must have supplied it first; the same holds for GetNamKT.
        /// </summary>
        public string GetThangKT()
        {
            if (UseTimeBCByLogin)
                return m_LoginBC.timeBC.thangbc;
            else return ThangKT;
        }
        public string GetNamKT()
        {
            if (UseTimeBCByLogin)
                return m_LoginBC.timeBC.nambc;
            else return NamKT;
        }

        /// <summary>
        /// Builds a fresh two-column table on each read, with one row per v_LoaiBC member in value
        /// order 0 through 9, pairing each member with its text from LoaiBCToString.
        /// </summary>
        public DataTable dtLoaiBC
        {
            get
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("loaibc");
                dt.Columns.Add("diengiai");
                DataRow r;
                foreach (v_LoaiBC loaibc in Enum.GetValues(typeof(v_LoaiBC)))
                {
                    r = dt.NewRow();
                    r["loaibc"] = loaibc;
                    r["diengiai"] = this.LoaiBCToString(loaibc);
                    dt.Rows.Add(r);
                }
                return dt;
            }
        }

        /// <summary>
        /// A value outside the declared members returns the same text as Thang.
        /// </summary>
        public string LoaiBCToString(v_LoaiBC value)
        {
            switch (value)
            {
                case v_LoaiBC.Thang:
                    return "BC Tháng";
                case v_LoaiBC.Qui1:
                    return "Quí 1";
                case v_LoaiBC.Qui2:
                    return "Quí 2";
                case v_LoaiBC.Qui3:
                    return "Quí 3";
                case v_LoaiBC.Qui4:
                    return "Quí 4";
                case v_LoaiBC.SauThangDau:
                    return "6 tháng đầu năm";
                case v_LoaiBC.SauThangCuoi:
                    return "6 tháng cuối năm";
                case v_LoaiBC.ChinThang:
                    return "9 tháng";
                case v_LoaiBC.Nam:
                    return "BC Năm";
                case v_LoaiBC.ThangTheoGio:
                    return "BC Tháng theo giờ";
            }
            return "BC Tháng";
        }

        /// <summary>
        /// Matches exact, case-sensitive member names; "Thang", null and every unmatched string all
        /// map to Thang.
        /// </summary>
        public v_LoaiBC ToLoaiBC(string value)
        {
            switch (value)
            {
                case "Qui1":
                    return v_LoaiBC.Qui1;
                case "Qui2":
                    return v_LoaiBC.Qui2;
                case "Qui3":
                    return v_LoaiBC.Qui3;
                case "Qui4":
                    return v_LoaiBC.Qui4;
                case "SauThangDau":
                    return v_LoaiBC.SauThangDau;
                case "SauThangCuoi":
                    return v_LoaiBC.SauThangCuoi;
                case "ChinThang":
                    return v_LoaiBC.ChinThang;
                case "Nam":
                    return v_LoaiBC.Nam;
                case "ThangTheoGio":
                    return v_LoaiBC.ThangTheoGio;
            }
            return v_LoaiBC.Thang;
        }

        public void SetLoaiBC(string value)
        {
            this._LoaiBC = this.ToLoaiBC(value);
        }

        /// <summary>
        /// Rebuilds htThangKT and _ThangKT_FDW from the months spanned by NgayBD and NgayKT; call
        /// it after both dates are set and before reading ThangKT_FDW or htThangKT.
        /// </summary>
        public void loadhtThangKT()
        {
            this._htThangKT = new Hashtable();
            this._ThangKT_FDW = "";
            // Counts the months between the two dates as year*12+month; for 15/11/2023 to
            // 02/02/2024 this is 24290 - 24287 = 3, so four months are listed.
            int khThang = (this._NgayKT.Year * 12 + this._NgayKT.Month) - (this._NgayBD.Year * 12 + this._NgayBD.Month);
            // A single month stores a key of just MM (for example "05"), unlike the MM_yyyy keys
            // of the multi-month branch, so readers of htThangKT meet both key forms.
            if (khThang == 0)
            {
                this._htThangKT.Add(this._NgayBD.Month.ToString().PadLeft(2, '0'), this._NgayBD.Year.ToString());
                this._ThangKT_FDW = "'" + this._NgayBD.Month.ToString().PadLeft(2, '0') + "/" + this._NgayBD.Year.ToString() + "'";
            }
            else
            {
                DateTime tNgay = this._NgayBD;
                // For the example above this adds keys 11_2023, 12_2023, 01_2024 and 02_2024 and
                // builds '11/2023','12/2023','01/2024','02/2024'; each key is a distinct month, so
                // Add never meets a duplicate.
                for (int i = 0; i <= khThang; ++i)
                {
                    this._htThangKT.Add(tNgay.Month.ToString().PadLeft(2, '0') + "_" + tNgay.Year.ToString(), tNgay.Year.ToString());
                    this._ThangKT_FDW = this._ThangKT_FDW + "'" + tNgay.Month.ToString().PadLeft(2, '0') + "/" + tNgay.Year.ToString() + "',";
                    tNgay = tNgay.AddMonths(1);
                }
                // If NgayKT falls in an earlier month than NgayBD, the count is negative and the
                // loop adds nothing. The list stays empty and ThangKT_FDW falls back to
                // ThangKT/NamKT.
                this._ThangKT_FDW = this._ThangKT_FDW.TrimEnd(',');
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal; null becomes
        /// an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns an empty string unless TacVuNK is non-empty. Otherwise it returns an insert into
        /// current.nhatky that begins with a semicolon so it can follow another statement. The
        /// insert takes its time from current_timestamp on the database side, writes module '4' and
        /// leaves hoadon empty.
        /// </summary>
        public string GetSQLNhatKy
        {
            get
            {
                string sSqlNhatKy = "";
                if (this.TacVuNK != "")
                {
                    sSqlNhatKy = sSqlNhatKy + ";";
                    sSqlNhatKy += " INSERT INTO current.nhatky ";
                    sSqlNhatKy += "           (taikhoan, ngaygio, tenmay, tacvu, module, noidung, hoadon) ";
                    sSqlNhatKy += " VALUES    ";
                    sSqlNhatKy = sSqlNhatKy + "           ('" + SqlText(this.TaiKhoan) + "',current_timestamp,'" + SqlText(this.TenMay) + "','" + SqlText(this.TacVuNK) + "','4',";
                    sSqlNhatKy = sSqlNhatKy + "            '" + SqlText(this.NoiDungNK) + "', '') ";
                }
                return sSqlNhatKy;
            }
        }
    }
}
