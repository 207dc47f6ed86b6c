/*
 * Splits a table of CLS line items into unpaid and paid tables, works out many money totals from
 * the rows marked chon, and returns subsets of rows by voucher number. Assigning dtCLS adds two
 * computed columns and does the split, using the sysHDThuDichVu mode that is current at that
 * moment, so the mode must be set first. CalCLS takes a separate table, keeps it as _dtCLSCal and
 * fills the stored totals; the BH1/BH2 getters and dtCLSBH2Select read that same table afterwards.
 * Every filtering step sets the shared DefaultView.RowFilter of a table, copies the visible rows
 * and then clears the filter again.
 */
using OTH;
using OTH.Adapter;
using OTH.Common;
using OTH.Common.Gas;
using OTH.Entity;
using System;
using System.Data;
using System.Linq;

namespace HosFees.DataAccess.Entities
{
    /// <summary>
    /// Each row-based total is a DataTable.Compute SUM with a filter string. Rows count as insured
    /// when dtbhyt is 1 or 2 and bhyt is 1, and as self-paid when dtbhyt is 0 or 4, or dtbhyt is 1
    /// or 2 with bhyt 0. An empty soctvp means unpaid and a non-empty soctvp means paid.
    /// </summary>
    public class CanLamSangV2 : IEntity
    {
        /// <summary>
        /// Source table. Its setter fills _dtCLSChuaThu and _dtCLSDaThu, and dtCLSSelect and
        /// dtCLSSelectDVu filter it.
        /// </summary>
        DataTable _dtCLS;
        DataTable _dtCLSREFESH;
        DataTable _dtCLSChuaThu;
        DataTable _dtCLSDaThu;
        /// <summary>
        /// The table last passed to CalCLS. Later getters and dtCLSBH2Select read it, so they
        /// reflect that call and not the dtCLS table.
        /// </summary>
        DataTable _dtCLSCal;
        /// <summary>
        /// Quoted, comma-separated maupdate keys built by SetArrMaCLS, for example 'A','B'.
        /// </summary>
        string _arrMaCLS;
        /// <summary>
        /// Mode from "0" to "4" that picks the unpaid/paid filter in the dtCLS setter. CalCLS joins
        /// it with _sysHDThuDichVuTP to choose the service-total filter.
        /// </summary>
        string _sysHDThuDichVu = "0";
        string _sysHDThuDichVuTP = "0";
        string _sysHDThuDichVu_PS = "0";
        /// <summary>
        /// Stored totals. CalCLS overwrites them, and NullCLS or the empty-table branch of CalCLS
        /// sets them to zero.
        /// </summary>
        decimal _TotalCLS = 0;
        decimal _TotalCLSChuaThu = 0;
        decimal _TotalCLSDaThu = 0;
        decimal _TotalCLSUSD = 0;
        decimal _TotalCLSUSDChuaThu = 0;
        decimal _TotalCLSUSDDaThu = 0;
        decimal _TotalCLSBH = 0;
        decimal _TotalCLSBH_MienCT = 0;
        decimal _TotalCLSBHChuaThu = 0;
        decimal _TotalCLSBHChuaThu_BH1 = 0;
        decimal _TotalCLSBHChuaThu_BH2 = 0;
        decimal _TotalCLSBHChuaThu_BH1_MienCT = 0;
        decimal _TotalCLSBHChuaThu_BH2_MienCT = 0;
        decimal _TotalCLSBHDaThu = 0;
        decimal _TotalCLSTP = 0;
        decimal _TotalCLSTPChuaThu = 0;
        decimal _TotalCLSTPDaThu = 0;
        decimal _TotalThemCLS = 0;
        decimal _TotalThemCLSChuaThu = 0;
        decimal _TotalThemCLSDaThu = 0;
        decimal _TotalCLSKTCao = 0;
        decimal _TotalCLSKTCaoChuaThu = 0;
        decimal _TotalCLSKTCaoDaThu = 0;
        decimal _TotalCLSVChuyen = 0;
        decimal _TotalCLSVChuyenChuaThu = 0;
        decimal _TotalCLSVChuyenDaThu = 0;
        decimal _TotalCLSLDanhBH = 0;
        decimal _TotalCLSLDanhBHChuaThu = 0;
        decimal _TotalCLSLDanhBHDaThu = 0;
        decimal _TotalCLSLDanhTP = 0;
        decimal _TotalCLSLDanhTPChuaThu = 0;
        decimal _TotalCLSLDanhTPDaThu = 0;
        decimal _TotalCLS_DichVu = 0;
        /// <summary>
        /// Rows taken from other sources, split by maba_bh2. CalCLS sets these to null each time
        /// and creates them only when matching rows exist.
        /// </summary>
        private DataTable _dtCLSNguonkhac_bh1 = null;
        private DataTable _dtCLSNguonkhac_bh2 = null;
        public CanLamSangV2() { }
        
        public DataTable dtCLS
        {
            get
            {
                return _dtCLS;
            }
            set
            {
                // The split happens only here, on assignment, and only when the table has rows.
                // With null or an empty table, the old _dtCLSChuaThu and _dtCLSDaThu are kept.
                _dtCLS = value;
                if (_dtCLS != null && _dtCLS.Rows.Count > 0)
                {
                    // Expression columns are added only when missing, because adding a column
                    // whose name already exists throws. maupdate is the key that SetArrMaCLS
                    // collects, and thanhbhyt shows 'X' for insured rows.
                    if (_dtCLS.Columns.Contains("maupdate").IsFasle()) _dtCLS.Columns.Add("maupdate", typeof(string), "macls+bhyt+dtbhyt+dichvu");
                    if (_dtCLS.Columns.Contains("thanhbhyt").IsFasle()) _dtCLS.Columns.Add("thanhbhyt", typeof(string), "IIF(dtbhyt IN (1,2) AND bhyt = 1, 'X', '')");

                    //Không tính chiết khấu
                    if (_sysHDThuDichVu == "0")
                    {
                        // Mode "0": rows with an empty soctvp go to the unpaid copy and rows with
                        // a non-empty soctvp go to the paid copy. Each filter is cleared straight
                        // after copying so the view is not left filtered.
                        string x = "";
                        x += " soctvp = '' ";
                        _dtCLS.DefaultView.RowFilter = x;
                        _dtCLSChuaThu = _dtCLS.DefaultView.ToTable().Copy();
                        _dtCLS.DefaultView.RowFilter = "";
                        x = " soctvp <> '' ";
                        _dtCLS.DefaultView.RowFilter = x;
                        _dtCLSDaThu = _dtCLS.DefaultView.ToTable().Copy();
                        _dtCLS.DefaultView.RowFilter = "";
                    }
                    else //Có tính chiết khấu thu riêng
                    {
                        // Modes 1 to 4 treat a row as unpaid when soctvp and loaixn are both
                        // empty, or when soctvphd is empty and a mode-specific condition holds.
                        // Any other mode value leaves x empty, and an empty RowFilter shows every
                        // row, so all rows land in the unpaid table.
                        string x = "";
                        if (_sysHDThuDichVu == "1")
                        {
                            x = " (soctvp = '' AND loaixn = '' ) OR (soctvphd = '' AND dichvu = 1)  ";
                        }
                        else if (_sysHDThuDichVu == "2")
                        {
                            x = " (soctvp = '' AND loaixn = '' ) OR (soctvphd = '' AND (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 0)))  ";
                        }
                        else if (_sysHDThuDichVu == "3")
                        {
                            x = " (soctvp = '' and loaixn = '') OR (soctvphd = '' AND (dichvu = 1 OR (dtbhyt IN (1,2) AND chenhlech >0))) ";
                        }
                        else if (_sysHDThuDichVu == "4")
                        {
                            x = "(soctvp = '' and loaixn = '') OR (soctvphd = '' AND chenhlech > 0) ";
                        }

                        _dtCLS.DefaultView.RowFilter = x;
                        _dtCLSChuaThu = _dtCLS.DefaultView.ToTable().Copy();
                        _dtCLS.DefaultView.RowFilter = "";

                        // A paid row here needs both soctvp and soctvphd filled. In mode 1, a row
                        // with soctvp set, soctvphd empty and dichvu 1 is therefore unpaid.
                        x = " soctvp <> '' and soctvphd <> '' ";
                        _dtCLS.DefaultView.RowFilter = x;
                        _dtCLSDaThu = _dtCLS.DefaultView.ToTable().Copy();
                        _dtCLS.DefaultView.RowFilter = "";
                    }
                    //Xử lý khi xuất trả phần chênh lệch
                    if (_dtCLS.Columns.Contains("soctvpcl"))
                    {
                        // Picks insured rows with a positive chenhlech that already carry a
                        // soctvpcl voucher.
                        _dtCLS.DefaultView.RowFilter = " soctvpcl <> '' AND dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0 ";
                        DataTable dtChenhLech = _dtCLS.DefaultView.ToTable().Copy();
                        _dtCLS.DefaultView.RowFilter = "";
                        if (dtChenhLech != null && dtChenhLech.Rows.Count > 0)
                        {
                            foreach (DataRow item in dtChenhLech.Rows)
                            {
                                // A row is re-added as unpaid only when soctvpcl is exactly soctvp
                                // plus an underscore. For example, soctvp "HD01" matches soctvpcl
                                // "HD01_" but not "HD01_2". The zeroed chenhlech is written to the
                                // copied row, so _dtCLS keeps its original amount.
                                if (item["soctvp"].ToString() + "_" == (item["soctvpcl"].ToString() ?? ""))
                                {
                                    item["chenhlech"] = Convert.ToDecimal(0);
                                    _dtCLSChuaThu.ImportRow(item);
                                }
                            }
                        }
                    }
                }
            }
        }

        //Dữ liệu có không cho Gộp lại do sau khi tính lại DVKT hoặc hoàn ứng sẽ nhảy chứng từ lúc này sẽ bị sai
        public DataTable dtCLSREFESH
        {
            get
            {
                return _dtCLSREFESH;
            }
            set
            {
                // Unlike dtCLS, this only needs columns, not rows, and it adds the computed
                // columns without splitting into unpaid and paid tables.
                _dtCLSREFESH = value;
                if (_dtCLSREFESH != null && _dtCLSREFESH.Columns.Count > 0)
                {
                    if (_dtCLSREFESH.Columns.Contains("maupdate").IsFasle()) _dtCLSREFESH.Columns.Add("maupdate", typeof(string), "macls+bhyt+dtbhyt+dichvu");
                    if (_dtCLSREFESH.Columns.Contains("thanhbhyt").IsFasle()) _dtCLSREFESH.Columns.Add("thanhbhyt", typeof(string), "IIF(dtbhyt IN (1,2) AND bhyt = 1, 'X', '')");

                }
            }
        }

        /// <summary>
        /// Assigning this directly replaces the split table, and the next dtCLS assignment with
        /// rows overwrites it again.
        /// </summary>
        public DataTable dtCLSChuaThu
        {
            get
            {
                return _dtCLSChuaThu;
            }
            set
            {
                _dtCLSChuaThu = value;
            }
        }

        public DataTable dtCLSDaThu
        {
            get
            {
                return _dtCLSDaThu;
            }
            set
            {
                _dtCLSDaThu = value;
            }
        }

        /// <summary>
        /// Setting this does not recompute the stored totals as CalCLS does. Only the getters that
        /// compute live from _dtCLSCal see the new table.
        /// </summary>
        public DataTable dtCLSCal
        {
            get
            {
                return _dtCLSCal;
            }
            set
            {
                _dtCLSCal = value;
            }
        }

        /// <summary>
        /// Changing the mode after dtCLS is assigned does not split the rows again. The table has
        /// to be assigned again for the new mode to apply.
        /// </summary>
        public string sysHDThuDichVu
        {
            get
            {
                return _sysHDThuDichVu;
            }
            set
            {
                _sysHDThuDichVu = value;
            }
        }

        public string sysHDThuDichVuTP
        {
            get
            {
                return _sysHDThuDichVuTP;
            }
            set
            {
                _sysHDThuDichVuTP = value;
            }
        }

        /// <summary>
        /// Gives keys such as "2_1" for the switch in CalCLS.
        /// </summary>
        public string sysHDThuDichVu_sysHDThuDichVuTP
        {
            get
            {
                return sysHDThuDichVu + "_" + sysHDThuDichVuTP;
            }
        }

        /// <summary>
        /// When "1", dtCLSSelectDVu also matches rows by soctvpcl.
        /// </summary>
        public string sysHDThuDichVu_PS
        {
            get
            {
                return _sysHDThuDichVu_PS;
            }
            set
            {
                _sysHDThuDichVu_PS = value;
            }
        }

        public decimal TotalCLS
        {
            get
            {
                return _TotalCLS;
            }
            set
            {
                _TotalCLS = value;
            }
        }

        public decimal TotalCLSChuaThu
        {
            get
            {
                return _TotalCLSChuaThu;
            }
            set
            {
                _TotalCLSChuaThu = value;
            }
        }

        public decimal TotalCLSDaThu
        {
            get
            {
                return _TotalCLSDaThu;
            }
            set
            {
                _TotalCLSDaThu = value;
            }
        }

        /// <summary>
        /// CalCLS sets the USD totals to zero only when given an empty table. Otherwise they keep
        /// whatever a caller assigned.
        /// </summary>
        public decimal TotalCLSUSD
        {
            get
            {
                return _TotalCLSUSD;
            }
            set
            {
                _TotalCLSUSD = value;
            }
        }

        public decimal TotalCLSUSDChuaThu
        {
            get
            {
                return _TotalCLSUSDChuaThu;
            }
            set
            {
                _TotalCLSUSDChuaThu = value;
            }
        }

        public decimal TotalCLSUSDDaThu
        {
            get
            {
                return _TotalCLSUSDDaThu;
            }
            set
            {
                _TotalCLSUSDDaThu = value;
            }
        }

        /// <summary>
        /// After CalCLS, this excludes rows with cphi_mienct = 1, whose sum is kept separately in
        /// TotalCLSBH_MienCT.
        /// </summary>
        public decimal TotalCLSBH
        {
            get
            {
                return _TotalCLSBH;
            }
            set
            {
                _TotalCLSBH = value;
            }
        }

        public decimal TotalCLSBH_MienCT
        {
            get
            {
                return _TotalCLSBH_MienCT;
            }
            set
            {
                _TotalCLSBH_MienCT = value;
            }
        }

        /// <summary>
        /// Not reduced by the cphi_mienct rows, unlike the BH1 and BH2 unpaid totals below.
        /// </summary>
        public decimal TotalCLSBHChuaThu
        {
            get
            {
                return _TotalCLSBHChuaThu;
            }
            set
            {
                _TotalCLSBHChuaThu = value;
            }
        }

        public decimal TotalCLSBHChuaThu_BH1
        {
            get
            {
                return _TotalCLSBHChuaThu_BH1;
            }
            set
            {
                _TotalCLSBHChuaThu_BH1 = value;
            }
        }
        public decimal TotalCLSBHChuaThu_BH1_MienCT
        {
            get
            {
                return _TotalCLSBHChuaThu_BH1_MienCT;
            }
            set
            {
                _TotalCLSBHChuaThu_BH1_MienCT = value;
            }
        }
        public decimal TotalCLSBHChuaThu_BH2
        {
            get
            {
                return _TotalCLSBHChuaThu_BH2;
            }
            set
            {
                _TotalCLSBHChuaThu_BH2 = value;
            }
        }
        public decimal TotalCLSBHChuaThu_BH2_MienCT
        {
            get
            {
                return _TotalCLSBHChuaThu_BH2_MienCT;
            }
            set
            {
                _TotalCLSBHChuaThu_BH2_MienCT = value;
            }
        }

        public decimal TotalCLSBHDaThu
        {
            get
            {
                return _TotalCLSBHDaThu;
            }
            set
            {
                _TotalCLSBHDaThu = value;
            }
        }

        /// <summary>
        /// Computed again on each read from _dtCLSCal, over all selected insured rows with an empty
        /// maba_bh2, paid or not, with no cphi_mienct deduction. When no row matches, SUM returns
        /// DBNull and ToDecimal turns it into 0.
        /// </summary>
        public decimal TotalCLSBH_BH1
        {
            get
            {
                if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtCLSCal.Compute("SUM(thanhtienbh)"," dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND maba_bh2 = '' "));
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Same as TotalCLSBH_BH1, but for rows that have a maba_bh2.
        /// </summary>
        public decimal TotalCLSBH_BH2
        {
            get
            {
                if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtCLSCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND maba_bh2 <> '' "));
                }
                else
                {
                    return 0;
                }
            }
        }

        public decimal TotalCLSTP
        {
            get
            {
                return _TotalCLSTP;
            }
            set
            {
                _TotalCLSTP = value;
            }
        }

        public decimal TotalCLSTPChuaThu
        {
            get
            {
                return _TotalCLSTPChuaThu;
            }
            set
            {
                _TotalCLSTPChuaThu = value;
            }
        }

        public decimal TotalCLSTPDaThu
        {
            get
            {
                return _TotalCLSTPDaThu;
            }
            set
            {
                _TotalCLSTPDaThu = value;
            }
        }

        /// <summary>
        /// Sum of chenhlech, not thanhtien, over selected insured rows.
        /// </summary>
        public decimal TotalThemCLS
        {
            get
            {
                return _TotalThemCLS;
            }
            set
            {
                _TotalThemCLS = value;
            }
        }

        public decimal TotalThemCLSChuaThu
        {
            get
            {
                return _TotalThemCLSChuaThu;
            }
            set
            {
                _TotalThemCLSChuaThu = value;
            }
        }

        public decimal TotalThemCLSDaThu
        {
            get
            {
                return _TotalThemCLSDaThu;
            }
            set
            {
                _TotalThemCLSDaThu = value;
            }
        }

        /// <summary>
        /// Insured rows with ktcao = 1, excluding kho 'CV'.
        /// </summary>
        public decimal TotalCLSKTCao
        {
            get
            {
                return _TotalCLSKTCao;
            }
            set
            {
                _TotalCLSKTCao = value;
            }
        }

        public decimal TotalCLSKTCaoChuaThu
        {
            get
            {
                return _TotalCLSKTCaoChuaThu;
            }
            set
            {
                _TotalCLSKTCaoChuaThu = value;
            }
        }

        public decimal TotalCLSKTCaoDaThu
        {
            get
            {
                return _TotalCLSKTCaoDaThu;
            }
            set
            {
                _TotalCLSKTCaoDaThu = value;
            }
        }

        /// <summary>
        /// Computed live from _dtCLSCal, with the same filter as TotalCLSKTCao plus an empty
        /// maba_bh2.
        /// </summary>
        public decimal TotalCLSKTCao_BH1
        {
            get
            {
                if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtCLSCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND kho <> 'CV' AND chon = true AND maba_bh2 = '' "));
                }
                else
                {
                    return 0;
                }
            }
        }

        public decimal TotalCLSKTCao_BH2
        {
            get
            {
                if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtCLSCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND kho <> 'CV' AND chon = true AND maba_bh2 <> '' "));
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Insured rows with ktcao = 0 and kho 'CV'.
        /// </summary>
        public decimal TotalCLSVChuyen
        {
            get
            {
                return _TotalCLSVChuyen;
            }
            set
            {
                _TotalCLSVChuyen = value;
            }
        }

        public decimal TotalCLSVChuyenChuaThu
        {
            get
            {
                return _TotalCLSVChuyenChuaThu;
            }
            set
            {
                _TotalCLSVChuyenChuaThu = value;
            }
        }

        public decimal TotalCLSVChuyenDaThu
        {
            get
            {
                return _TotalCLSVChuyenDaThu;
            }
            set
            {
                _TotalCLSVChuyenDaThu = value;
            }
        }

        /// <summary>
        /// Computed live from _dtCLSCal and split by maba_bh2, like the other _BH1/_BH2 getters.
        /// </summary>
        public decimal TotalCLSVChuyen_BH1
        {
            get
            {
                if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtCLSCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 0 AND kho = 'CV' AND chon = true AND maba_bh2 = ''"));
                }
                else
                {
                    return 0;
                }
            }
        }

        public decimal TotalCLSVChuyen_BH2
        {
            get
            {
                if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtCLSCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 0 AND kho = 'CV' AND chon = true AND maba_bh2 <> ''"));
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// No code here sums the LDanh totals from rows. They are only zeroed by CalCLS on an empty
        /// table and by NullCLS, or assigned by callers.
        /// </summary>
        public decimal TotalCLSLDanhBH
        {
            get
            {
                return _TotalCLSLDanhBH;
            }
            set
            {
                _TotalCLSLDanhBH = value;
            }
        }

        public decimal TotalCLSLDanhBHChuaThu
        {
            get
            {
                return _TotalCLSLDanhBHChuaThu;
            }
            set
            {
                _TotalCLSLDanhBHChuaThu = value;
            }
        }

        public decimal TotalCLSLDanhBHDaThu
        {
            get
            {
                return _TotalCLSLDanhBHDaThu;
            }
            set
            {
                _TotalCLSLDanhBHDaThu = value;
            }
        }

        public decimal TotalCLSLDanhTP
        {
            get
            {
                return _TotalCLSLDanhTP;
            }
            set
            {
                _TotalCLSLDanhTP = value;
            }
        }

        public decimal TotalCLSLDanhTPChuaThu
        {
            get
            {
                return _TotalCLSLDanhTPChuaThu;
            }
            set
            {
                _TotalCLSLDanhTPChuaThu = value;
            }
        }

        public decimal TotalCLSLDanhTPDaThu
        {
            get
            {
                return _TotalCLSLDanhTPDaThu;
            }
            set
            {
                _TotalCLSLDanhTPDaThu = value;
            }
        }

        public string arrMaCLS
        {
            get
            {
                return _arrMaCLS;
            }
            set
            {
                _arrMaCLS = value;
            }
        }

        /// <summary>
        /// Sums over the whole dtCLS table, not _dtCLSCal, and does not check chon.
        /// </summary>
        public decimal TongBHLDanh
        {
            get
            {
                if(dtCLS.IsRowCountGreater0()) return ToDecimal(dtCLS.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ldanh = 1 ")); else return 0;
            }
        }

        public decimal TotalCLS_DichVu
        {
            get
            {
                return _TotalCLS_DichVu;
            }
            set
            {
                _TotalCLS_DichVu = value;
            }
        }

        public decimal TotalCLSNguonkhac
        {
            get
            {
                decimal rs = 0;
                // Sums thanhtien across both source tables. Either table adds nothing when it is
                // null or has no rows.
                if (DtCLSNguonkhac_bh1.IsRowCountGreater0()) rs = DtCLSNguonkhac_bh1.AsEnumerable().Sum(x => x["thanhtien"].toDecimalForce0());
                if (DtCLSNguonkhac_bh2.IsRowCountGreater0()) rs += DtCLSNguonkhac_bh2.AsEnumerable().Sum(x => x["thanhtien"].toDecimalForce0());
                return rs;
            }
        }

        public DataTable DtCLSNguonkhac_bh1
        {
            get
            {
                return _dtCLSNguonkhac_bh1;
            }
            set
            {
                _dtCLSNguonkhac_bh1 = value;
            }
        }

        public DataTable DtCLSNguonkhac_bh2
        {
            get
            {
                return _dtCLSNguonkhac_bh2;
            }
            set
            {
                _dtCLSNguonkhac_bh2 = value;
            }
        }

        /// <summary>
        /// Call this after choosing the modes, because the service total depends on
        /// sysHDThuDichVu_sysHDThuDichVuTP at call time.
        /// </summary>
        public void CalCLS(DataTable dt)
        {
            // Stored before the empty check, so an empty or null dt also makes the live getters
            // and dtCLSBH2Select return 0 or an empty table.
            _dtCLSCal = dt;
            _dtCLSNguonkhac_bh1 = null;
            _dtCLSNguonkhac_bh2 = null;
            if (dt != null && dt.Rows.Count > 0)
            {
                // Example: selected rows of 100 unpaid and 50 paid, plus an unselected row of 30,
                // give a total of 150, unpaid 100 and paid 50.
                _TotalCLS = ToDecimal(dt.Compute("SUM(thanhtien)", " chon = true "));
                _TotalCLSChuaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " chon = true AND soctvp = '' "));
                _TotalCLSDaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " chon = true AND soctvp <> '' "));
                //Sửa Tổng thanh toán BH

                _TotalCLSBH = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true "));
                // Example: 300 insured in all, with 80 on cphi_mienct rows, leaves TotalCLSBH at
                // 220 and TotalCLSBH_MienCT at 80.
                _TotalCLSBH_MienCT = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND cphi_mienct=1 "));
                _TotalCLSBH -= _TotalCLSBH_MienCT;

                _TotalCLSBHChuaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' "));
                _TotalCLSBHChuaThu_BH1 = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' AND maba_bh2 = '' "));
                _TotalCLSBHChuaThu_BH2 = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' AND maba_bh2 <> '' "));
                _TotalCLSBHChuaThu_BH1_MienCT = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' AND maba_bh2 = '' AND cphi_mienct=1 "));
                _TotalCLSBHChuaThu_BH2_MienCT = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' AND maba_bh2 <> '' AND cphi_mienct=1 "));
                // Only the BH1 and BH2 unpaid totals drop cphi_mienct rows. For example, BH1 of
                // 120 with 20 exempt becomes 100.
                _TotalCLSBHChuaThu_BH1 -= _TotalCLSBHChuaThu_BH1_MienCT;
                _TotalCLSBHChuaThu_BH2 -= _TotalCLSBHChuaThu_BH2_MienCT;

                _TotalCLSBHDaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp <> '' "));

                _TotalThemCLS = ToDecimal(dt.Compute("SUM(chenhlech)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true "));

                // Compares chon as text, ignoring case, and skips rows whose dtbhyt is 3.
                EnumerableRowCollection<DataRow> rows = dt.AsEnumerable().Where(row => row["chon"].toVString().EqualsIgnoreCase("true")
                                                   && row["psnguonkhac"].toDecimalForce0() == 1 && row["dtbhyt"].toDecimalForce0() != 3);
                if (rows.IsNotNullAndAny())
                {
                    // BH1 rows need an empty maba_bh2 and Sdnguonkhac 1, and BH2 rows need a
                    // maba_bh2 and Sdnguonkhac_bh2 1. The guard before each CopyToDataTable
                    // matters, because that method throws on an empty sequence.
                    EnumerableRowCollection<DataRow> rows1 = rows.Where(row => row["maba_bh2"].toVString().IsEmpty()
                                                       && row["Sdnguonkhac"].toDecimalForce0() == 1);
                    if (rows1.IsNotNullAndAny()) _dtCLSNguonkhac_bh1 = rows1.CopyToDataTable();
                    EnumerableRowCollection<DataRow> rows2 = rows.Where(row => row["maba_bh2"].toVString().IsNotEmpty()
                                                       && row["Sdnguonkhac_bh2"].toDecimalForce0() == 1);
                    if (rows2.IsNotNullAndAny()) _dtCLSNguonkhac_bh2 = rows2.CopyToDataTable();
                }

                // Keys not listed, such as "0_0", match no case and leave _TotalCLS_DichVu at the
                // value from an earlier call.
                switch (sysHDThuDichVu_sysHDThuDichVuTP)
                {
                    // Sums chenhlech on non-service rows and insured service rows that are unpaid
                    // or carry soctvpcl, leaving out chiphinb rows.
                    case "1_0":
                        _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", "  ((dichvu = 0 OR (dichvu = 1 AND dtbhyt IN (1,2) AND bhyt = 1)) and (soctvp = '' OR soctvpcl <> '')) AND chiphinb = 0 AND chon = true "));
                        break;
                    case "2_0":
                        _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", " (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chiphinb = 0 AND chon = true "));
                        break;
                    case "3_0":
                        _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", "  (dichvu = 1 OR (dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0)) AND chiphinb = 0 AND chon = true "));
                        break;
                    // Both TP settings under mode 4 use one filter: self-paid rows plus insured
                    // rows with a positive chenhlech.
                    case "4_0":
                    case "4_1":
                        _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0) OR (dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0)) AND chiphinb = 0 AND chon = true "));
                        break;

                    case "1_1":
                        // When the global mabvbh setting equals this literal, rows with chiphinb
                        // set are also counted.
                        if(OTH.Adapter.Common.HisSystemObj.mabvbh.EqualsIgnoreCase("92118")) _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", " dichvu = 1 AND chon = true "));
                        else _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", " dichvu = 1 AND chiphinb = 0 AND chon = true "));
                        break;
                    case "2_1":
                        _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", " ((dichvu = 1 AND chenhlech > 0) OR (dtbhyt IN (1,2) AND bhyt = 0 AND chenhlech > 0)) AND chiphinb = 0 AND chon = true "));
                        break;
                    case "3_1":
                        _TotalCLS_DichVu = ToDecimal(dt.Compute("SUM(chenhlech)", " ((dichvu = 1 OR chenhlech > 0)) AND chiphinb = 0 AND chon = true "));
                        break;
                }

                // These split TotalThemCLS by soctvp. Before any cphi_mienct deduction, unpaid and
                // paid add up to the total.
                _TotalThemCLSChuaThu = ToDecimal(dt.Compute("SUM(chenhlech)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' "));
                _TotalThemCLSDaThu = ToDecimal(dt.Compute("SUM(chenhlech)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp <> '' "));

                // The TP totals sum thanhtien over self-paid rows.
                _TotalCLSTP = ToDecimal(dt.Compute("SUM(thanhtien)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chon = true "));
                _TotalCLSTPChuaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chon = true AND soctvp = '' "));
                _TotalCLSTPDaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chon = true AND soctvp <> '' "));

                _TotalCLSKTCao = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND kho <> 'CV' AND chon = true "));
                _TotalCLSKTCaoChuaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND kho <> 'CV' AND chon = true AND soctvp = '' "));
                _TotalCLSKTCaoDaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1 AND kho <> 'CV' AND chon = true AND soctvp <> '' "));

                _TotalCLSVChuyen = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 0 AND kho = 'CV' AND chon = true "));
                _TotalCLSVChuyenChuaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 0 AND kho = 'CV' AND chon = true AND soctvp = '' "));
                _TotalCLSVChuyenDaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 0 AND kho = 'CV' AND chon = true AND soctvp <> '' "));
            }
            else
            {
                // Also clears _TotalCLS_DichVu and the cphi_mienct totals, which NullCLS leaves
                // untouched.
                _TotalCLS = 0;
                _TotalCLSChuaThu = 0;
                _TotalCLSDaThu = 0;
                _TotalCLSUSD = 0;
                _TotalCLSUSDChuaThu = 0;
                _TotalCLSUSDDaThu = 0;
                _TotalCLSBH = 0;
                _TotalCLSBHChuaThu = 0;
                _TotalCLSBHChuaThu_BH1 = 0;
                _TotalCLSBHChuaThu_BH2 = 0;
                _TotalCLSBHDaThu = 0;
                _TotalThemCLS = 0;
                _TotalThemCLSChuaThu = 0;
                _TotalThemCLSDaThu = 0;
                _TotalCLSTP = 0;
                _TotalCLSTPChuaThu = 0;
                _TotalCLSTPDaThu = 0;
                _TotalCLSKTCao = 0;
                _TotalCLSKTCaoChuaThu = 0;
                _TotalCLSKTCaoDaThu = 0;
                _TotalCLSVChuyen = 0;
                _TotalCLSVChuyenChuaThu = 0;
                _TotalCLSVChuyenDaThu = 0;
                _TotalCLSLDanhBH = 0;
                _TotalCLSLDanhBHChuaThu = 0;
                _TotalCLSLDanhBHDaThu = 0;
                _TotalCLSLDanhTP = 0;
                _TotalCLSLDanhTPChuaThu = 0;
                _TotalCLSLDanhTPDaThu = 0;
                _TotalCLS_DichVu = 0;
                _TotalCLSBH_MienCT = 0;
                _TotalCLSBHChuaThu_BH1_MienCT = 0;
                _TotalCLSBHChuaThu_BH2_MienCT = 0;
            }
        }

        /// <summary>
        /// Counts paid insured rows whose soctvp differs from soctvphd. It reads dtCLSDaThu, so it
        /// depends on the last split.
        /// </summary>
        public decimal SumThanhTienBHBydtCLSDaThu()
        {
            if (dtCLSDaThu.IsRowCountGreater0())
            {
                return dtCLSDaThu.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND soctvp <> '' AND soctvp <> soctvphd ").toDecimalForce0();
            }
            else return 0;
        }

        /// <summary>
        /// Returns a new table with no columns when _dtCLS is empty. Otherwise it returns the rows
        /// with this soctvp, plus difference rows imported afterwards.
        /// </summary>
        public DataTable dtCLSSelect(string soctvp)
        {
            DataTable myDt = new DataTable();
            if (_dtCLS != null && _dtCLS.Rows.Count > 0)
            {
                string x = " soctvp = '" + soctvp + "' ";
                _dtCLS.DefaultView.RowFilter = x;
                myDt = _dtCLS.DefaultView.ToTable().Copy();
                _dtCLS.DefaultView.RowFilter = "";
                //Xử lý khi xuất trả phần chênh lệch
                if (_dtCLS.Columns.Contains("soctvpcl"))
                {
                    // In a DataView LIKE, only * and % are wildcards, so soctvp "HD01" matches
                    // soctvpcl values ending in "_HD01", such as "A_HD01".
                    _dtCLS.DefaultView.RowFilter = " soctvpcl like '*_" + soctvp + "' AND dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0 ";
                    DataTable dtChenhLech = _dtCLS.DefaultView.ToTable().Copy();
                    _dtCLS.DefaultView.RowFilter = "";
                    if (dtChenhLech != null && dtChenhLech.Rows.Count > 0)
                    {
                        foreach (DataRow item in dtChenhLech.Rows)
                        {
                            // Zeroing the copied row keeps _dtCLS unchanged and makes the row
                            // carry only its thanhtien values into the result.
                            item["chenhlech"] = Convert.ToDecimal(0);
                            myDt.ImportRow(item);
                        }
                    }
                }
            }
            return myDt;
        }

        /// <summary>
        /// Selects rows by soctvphd. With sysHDThuDichVu_PS "1" and a soctvpcl column, it also
        /// takes rows whose soctvpcl contains soctvphd anywhere.
        /// </summary>
        public DataTable dtCLSSelectDVu(string soctvphd)
        {
            DataTable myDt = new DataTable();
            if (_dtCLS != null && _dtCLS.Rows.Count > 0)
            {
                string x = " soctvphd = '" + soctvphd + "' ";
                if (_dtCLS.Columns.Contains("soctvpcl") && sysHDThuDichVu_PS == "1")
                {
                    x = " soctvphd = '" + soctvphd + "' OR soctvpcl like '*" + soctvphd + "*' ";
                }
                _dtCLS.DefaultView.RowFilter = x;
                myDt = _dtCLS.DefaultView.ToTable().Copy();
                _dtCLS.DefaultView.RowFilter = "";
            }
            return myDt;
        }

        /// <summary>
        /// Reads _dtCLSCal, so it returns rows only after CalCLS has received a table with rows.
        /// </summary>
        public DataTable dtCLSBH2Select(string maba_bh2)
        {
            DataTable myDt = new DataTable();
            if (_dtCLSCal != null && _dtCLSCal.Rows.Count > 0)
            {
                string x = " maba_bh2 = '" + maba_bh2 + "' ";
                _dtCLSCal.DefaultView.RowFilter = x;
                myDt = _dtCLSCal.DefaultView.ToTable().Copy();
                _dtCLSCal.DefaultView.RowFilter = "";
            }
            return myDt;
        }

        /// <summary>
        /// Leaves _dtCLSCal, _dtCLSREFESH, the other-source tables, _arrMaCLS, _TotalCLS_DichVu and
        /// the BH1/BH2 and cphi_mienct totals as they are. The live BH1/BH2 getters keep returning
        /// values.
        /// </summary>
        public void NullCLS()
        {
            _dtCLS = null;
            _dtCLSChuaThu = null;
            _dtCLSDaThu = null;
            _TotalCLS = 0;
            _TotalCLSChuaThu = 0;
            _TotalCLSDaThu = 0;
            _TotalCLSUSD = 0;
            _TotalCLSUSDChuaThu = 0;
            _TotalCLSUSDDaThu = 0;
            _TotalCLSBH = 0;
            _TotalCLSBHChuaThu = 0;
            _TotalCLSBHDaThu = 0;
            _TotalCLSTP = 0;
            _TotalCLSTPChuaThu = 0;
            _TotalCLSTPDaThu = 0;
            _TotalThemCLS = 0;
            _TotalThemCLSChuaThu = 0;
            _TotalThemCLSDaThu = 0;
            _TotalCLSKTCao = 0;
            _TotalCLSKTCaoChuaThu = 0;
            _TotalCLSKTCaoDaThu = 0;
            _TotalCLSVChuyen = 0;
            _TotalCLSVChuyenChuaThu = 0;
            _TotalCLSVChuyenDaThu = 0;
            _TotalCLSLDanhBH = 0;
            _TotalCLSLDanhBHChuaThu = 0;
            _TotalCLSLDanhBHDaThu = 0;
            _TotalCLSLDanhTP = 0;
            _TotalCLSLDanhTPChuaThu = 0;
            _TotalCLSLDanhTPDaThu = 0;
        }

        /// <summary>
        /// Reads maupdate from the selected rows, so dt needs that column, which the dtCLS and
        /// dtCLSREFESH setters add.
        /// </summary>
        public void SetArrMaCLS(DataTable dt)
        {
            _arrMaCLS = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow[] row1 = dt.Select("chon = true");
                foreach (DataRow item in row1)
                {
                    _arrMaCLS += "'" + item["maupdate"].ToString() + "',";
                }
                if (_arrMaCLS != null && _arrMaCLS.Length > 0)
                {
                    // Drops the trailing comma, so keys A and B give 'A','B'. When no rows are
                    // selected, the string stays empty.
                    _arrMaCLS = _arrMaCLS.Substring(0, _arrMaCLS.Length - 1);
                }
                else
                {
                    _arrMaCLS = "";
                }
            }
            else
            {
                _arrMaCLS = "";
            }
        }

        /// <summary>
        /// Maps null, and DBNull (whose text is empty), to 0. Compute returns DBNull for a SUM that
        /// matches no rows. Any other value goes to Convert.ToDecimal, which throws on non-numeric
        /// text.
        /// </summary>
        public decimal ToDecimal(object o)
        {
            decimal d = 0;
            if ((o ?? "").ToString() == "")
            {
                o = "";
            }

            if (o.ToString() != "")
            {
                d = Convert.ToDecimal(o);
            }
            return d;
        }
    }
}
