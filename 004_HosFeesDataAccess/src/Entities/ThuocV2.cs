/*
 * Keeps one patient's drug lines as DataTables and works out the bill totals from them. Assigning
 * dtThuoc adds two computed columns and splits the rows into unpaid and paid tables. The split
 * depends on sysHDThuDichVu, so set that first. CalThuoc takes the stent rows out into a Stent2
 * object, keeps the remaining rows as dtThuocCal, and fills every Total* field from those rows.
 * The select methods and on-demand totals then read dtThuoc or dtThuocCal, with
 * DefaultView.RowFilter always reset to empty after each use.
 */
using OTH.Common;
using OTH.Common.Gas;
using System;
using System.Data;
using System.Linq;
namespace HosFees.DataAccess.Entities
{
    /// <summary>
    /// Holds the drug tables and totals between the dtThuoc assignment, the CalThuoc call and the
    /// later reads.
    /// </summary>
    public class ThuocV2 : IEntity
    {
        /// <summary>
        /// The system value passed here is read by the dtThuoc setter and by CalThuoc, so it must
        /// be in place before either runs.
        /// </summary>
        public ThuocV2(string sysHDThuDichVu)
        {
            _sysHDThuDichVu = sysHDThuDichVu;
        }
        public ThuocV2() { }

        /// <summary>
        /// "4" switches both the unpaid/paid split and the HDDichVu totals to the mode that also
        /// counts insured price differences; any other value uses the plain soctvp rule.
        /// </summary>
        private string _sysHDThuDichVu = "0"; //Tham so he thong

        public string sysHDThuDichVu 
        { 
            get => _sysHDThuDichVu;
            set => _sysHDThuDichVu = value;
        }
        /// <summary>
        /// Passed to the Stent2 constructor inside CalThuoc, so set it before calling CalThuoc.
        /// </summary>
        private int _benhnhanTuyen = -1; //Tham so he thong
        public int benhnhanTuyen
        {
            get => _benhnhanTuyen;
            set => _benhnhanTuyen = value;
        }
        /// <summary>
        /// Assigning a table changes that table: it gains two columns and has its unpaid and paid
        /// views copied out. A null or empty table leaves dtThuocChuaThu and dtThuocDaThu holding
        /// whatever they held before.
        /// </summary>
        public DataTable dtThuoc
        {
            get { return _dtThuoc; }
            set
            {
                _dtThuoc = value;

                // The maupdate column is added only if missing, so assigning the same table again
                // does not fail on a duplicate column. SetArrMaThuoc and the Stent2 grouping read
                // maupdate, and the grouping also reads thanhbhyt.
                if (_dtThuoc != null && _dtThuoc.Rows.Count > 0)
                {
                    if (_dtThuoc.Columns.Contains("maupdate").IsFasle())
                        _dtThuoc.Columns.Add("maupdate", typeof(String), "mahh+bhyt+dtbhyt");
                    // thanhbhyt is 'X' only when dtbhyt is 1 or 2 and bhyt is 1, the same insured
                    // test used by the BH totals in CalThuoc.
                    if (_dtThuoc.Columns.Contains("thanhbhyt").IsFasle())
                        _dtThuoc.Columns.Add("thanhbhyt", typeof(String), "IIF(dtbhyt IN (1,2) AND bhyt = 1, 'X', '')");
                    if (_sysHDThuDichVu == "4")
                    {
                        // In mode "4" a row counts as unpaid if it has no soctvp, or if it is
                        // insured, has a positive chenhlech and no soctvphd yet. So a line whose
                        // insured part is already on a receipt but whose price difference is not
                        // yet invoiced stays in the unpaid table.
                        var filter = " soctvp = '' OR (soctvphd = '' AND dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0) ";
                        _dtThuoc.DefaultView.RowFilter = filter;
                        _dtThuocChuaThu = _dtThuoc.DefaultView.ToTable().Copy();
                        // DefaultView is shared by everything that reads this table, so the filter
                        // is cleared after each copy. Otherwise bound views and the select methods
                        // would only see the filtered rows.
                        _dtThuoc.DefaultView.RowFilter = "";
                        // This filter is the logical negation of the first one, so a row with
                        // non-null values lands in exactly one of the two tables.
                        filter = " soctvp <> '' AND NOT (soctvphd = '' AND dtbhyt IN (1,2) AND bhyt = 1 AND chenhlech > 0) ";
                        _dtThuoc.DefaultView.RowFilter = filter;
                        _dtThuocDaThu = _dtThuoc.DefaultView.ToTable().Copy();
                        _dtThuoc.DefaultView.RowFilter = "";
                    }
                    else
                    {
                        // Outside mode "4", an empty soctvp alone means unpaid and a non-empty
                        // soctvp means paid.
                        var filter = " soctvp = '' ";
                        _dtThuoc.DefaultView.RowFilter = filter;
                        _dtThuocChuaThu = _dtThuoc.DefaultView.ToTable().Copy();
                        _dtThuoc.DefaultView.RowFilter = "";
                        filter = " soctvp <> '' ";
                        _dtThuoc.DefaultView.RowFilter = filter;
                        _dtThuocDaThu = _dtThuoc.DefaultView.ToTable().Copy();
                        _dtThuoc.DefaultView.RowFilter = "";
                    }

                }

            }
        }
        /// <summary>
        /// Gets the same two computed columns as dtThuoc but is not split. The test is on column
        /// count, so an empty table that only has a schema still gets the columns.
        /// </summary>
        public DataTable dtThuocREFESH
        {
            get { return _dtThuocREFESH; }
            set
            {
                _dtThuocREFESH = value;

                if (_dtThuocREFESH != null && _dtThuocREFESH.Columns.Count > 0)
                {
                    if (_dtThuocREFESH.Columns.Contains("maupdate").IsFasle())
                        _dtThuocREFESH.Columns.Add("maupdate", typeof(String), "mahh+bhyt+dtbhyt");
                    if (_dtThuocREFESH.Columns.Contains("thanhbhyt").IsFasle())
                        _dtThuocREFESH.Columns.Add("thanhbhyt", typeof(String), "IIF(dtbhyt IN (1,2) AND bhyt = 1, 'X', '')");
                }


            }
        }
        /// <summary>
        /// Filled by the dtThuoc setter; the setter assigns to the backing field directly, so
        /// nothing here recomputes totals.
        /// </summary>
        public DataTable dtThuocChuaThu
        {
            get { return _dtThuocChuaThu; }
            set { _dtThuocChuaThu = value; }
        }
        public DataTable dtThuocDaThu
        {
            get { return _dtThuocDaThu; }
            set { _dtThuocDaThu = value; }
        }
        /// <summary>
        /// Set by CalThuoc to the table with stent rows removed. TotalThuocBH_BH1, TotalThuocBH_BH2
        /// and dtThuocBH2Select read it.
        /// </summary>
        public DataTable dtThuocCal
        {
            get { return _dtThuocCal; }
            set { _dtThuocCal = value; }
        }
        private DataTable _dtThuoc;
        private DataTable _dtThuocREFESH;
        private DataTable _dtThuocChuaThu;
        private DataTable _dtThuocDaThu;
        private DataTable _dtThuocCal;

        /// <summary>
        /// Sums thanhtienbh or thanhtien over insured selected rows, depending on the
        /// "chenhlechgiathuoc" system value read in CalThuoc.
        /// </summary>
        public decimal TotalThuocBHTheoThanhTien;

        public decimal TotalThuoc
        {
            get { return _TotalThuoc; }
            set { _TotalThuoc = value; }
        }
        public decimal TotalThuocChuaThu
        {
            get { return _TotalThuocChuaThu; }
            set { _TotalThuocChuaThu = value; }
        }
        public decimal TotalThuocDaThu
        {
            get { return _TotalThuocDaThu; }
            set { _TotalThuocDaThu = value; }
        }
        /// <summary>
        /// After CalThuoc this excludes rows with cphi_mienct = 1; that part is kept apart in
        /// TotalThuocBH_MienCT.
        /// </summary>
        public decimal TotalThuocBH
        {
            get { return _TotalThuocBH; }
            set { _TotalThuocBH = value; }
        }
        
        public decimal TotalThuocBH_MienCT
        {
            get { return _TotalThuocBH_MienCT; }
            set { _TotalThuocBH_MienCT = value; }
        }
        public decimal TotalThuocBHChuaThu
        {
            get { return _TotalThuocBHChuaThu; }
            set { _TotalThuocBHChuaThu = value; }
        }
        public decimal TotalThuocBHDaThu
        {
            get { return _TotalThuocBHDaThu; }
            set { _TotalThuocBHDaThu = value; }
        }


        /// <summary>
        /// Computed on each read from dtThuocCal, so it reflects the last CalThuoc call. It counts
        /// insured selected rows that have no maba_bh2 and are not exempt (cphi_mienct = 0).
        /// </summary>
        public decimal TotalThuocBH_BH1
        {
            get
            {
                if (_dtThuocCal != null && _dtThuocCal.Rows.Count > 0)
                {
                    // Compute returns DBNull when no row matches; ToDecimal turns that into 0.
                    return ToDecimal(_dtThuocCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND maba_bh2 = '' AND cphi_mienct=0 "));
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// The same as TotalThuocBH_BH1, but for rows that have a maba_bh2, which splits the
        /// insured amount between the two insurance records.
        /// </summary>
        public decimal TotalThuocBH_BH2
        {
            get
            {
                if (_dtThuocCal != null && _dtThuocCal.Rows.Count > 0)
                {
                    return ToDecimal(_dtThuocCal.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND maba_bh2 <> '' AND cphi_mienct=0 "));
                }
                else
                {
                    return 0;
                }
            }
        }

        public decimal TotalThuocTP
        {
            get { return _TotalThuocTP; }
            set { _TotalThuocTP = value; }
        }
        public decimal TotalThuocNT
        {
            get { return _TotalThuocNT; }
            set { _TotalThuocNT = value; }
        }
        public decimal TotalThuocTienich
        {
            get { return _TotalThuocTienich; }
            set { _TotalThuocTienich = value; }
        }
        public decimal TotalThuocTPChuaThu
        {
            get { return _TotalThuocTPChuaThu; }
            set { _TotalThuocTPChuaThu = value; }
        }
        public decimal TotalThuocTPDaThu
        {
            get { return _TotalThuocTPDaThu; }
            set { _TotalThuocTPDaThu = value; }
        }
        public decimal TotalThemThuoc
        {
            get { return _TotalThemThuoc; }
            set { _TotalThemThuoc = value; }
        }
        public decimal TotalThemThuocChuaThu
        {
            get { return _TotalThemThuocChuaThu; }
            set { _TotalThemThuocChuaThu = value; }
        }
        public decimal TotalThemThuocDaThu
        {
            get { return _TotalThemThuocDaThu; }
            set { _TotalThemThuocDaThu = value; }
        }
        /// <summary>
        /// Filled by CalThuoc only in mode "4", as the self-pay total plus the insured price
        /// difference; otherwise it is 0.
        /// </summary>
        public decimal TotalThuocHDDichVu
        {
            get { return _ToTalThuocHDDichVu; }
            set { _ToTalThuocHDDichVu = value; }
        }
        public decimal TotalThuocHDDichVuChuaThu
        {
            get { return _TotalThuocHDDichVuChuaThu; }
            set { _TotalThuocHDDichVuChuaThu = value; }
        }
        public decimal TotalThuocHDDichVuDaThu
        {
         get { return _TotalThuocHDDichVuDaThu; }
            set { _TotalThuocHDDichVuDaThu = value; }
        }

        private decimal _TotalThuoc = 0;
        private decimal _TotalThuocChuaThu = 0;
        private decimal _TotalThuocDaThu = 0;
        private decimal _TotalThuocBH = 0;
        private decimal _TotalThuocBH_MienCT = 0;
        private decimal _TotalThuocBHChuaThu = 0;
        private decimal _TotalThuocBHDaThu = 0;
        private decimal _TotalThuocTP = 0;
        private decimal _TotalThuocNT = 0;
        private decimal _TotalThuocTienich = 0;
        private decimal _TotalThuocTPChuaThu = 0;
        private decimal _TotalThuocTPDaThu = 0;
        private decimal _TotalThemThuoc = 0;
        private decimal _TotalThemThuocChuaThu = 0;
        private decimal _TotalThemThuocDaThu = 0;
        private decimal _ToTalThuocHDDichVu = 0;
        private decimal _TotalThuocHDDichVuChuaThu = 0;
        private decimal _TotalThuocHDDichVuDaThu = 0;


        /// <summary>
        /// Quoted, comma-joined maupdate values built by SetArrMaThuoc.
        /// </summary>
        private string _arrMaThuoc;

        public string arrMaThuoc
        {
            get { return _arrMaThuoc; }
            set { _arrMaThuoc = value; }
        }
        private DataTable _dtThuocNguonkhac_bh1 = null;
        private DataTable _dtThuocNguonkhac_bh2 = null;
        /// <summary>
        /// Adds thanhtien over both other-source tables that CalThuoc builds. A table that is null
        /// or empty adds nothing, so the result is 0 before CalThuoc or when no row qualifies.
        /// </summary>
        public decimal TotalThuocNguonkhac
        {
            get
            {
                decimal _return = 0;
                if (DtThuocNguonkhac_bh1.IsRowCountGreater0())
                    _return = DtThuocNguonkhac_bh1.AsEnumerable().Sum(x => x["thanhtien"].toDecimalForce0());
                if (DtThuocNguonkhac_bh2.IsRowCountGreater0())
                    _return += DtThuocNguonkhac_bh2.AsEnumerable().Sum(x => x["thanhtien"].toDecimalForce0());
                return _return;
            }
        }
        public DataTable DtThuocNguonkhac_bh1
        {
            get { return _dtThuocNguonkhac_bh1; }
            set { _dtThuocNguonkhac_bh1 = value; }
        }
        public DataTable DtThuocNguonkhac_bh2
        {
            get { return _dtThuocNguonkhac_bh2; }
            set { _dtThuocNguonkhac_bh2 = value; }
        }
        private DataTable _dtStent2;
        public DataTable dtStent2
        {
            get { return _dtStent2; }
            set { _dtStent2 = value; }
        }
        /// <summary>
        /// Expands each row into soluong rows of quantity 1 and divides the money columns evenly
        /// among them. For example, soluong 3 with thanhtien 300 gives three rows of 100 each. A
        /// row with soluong 0 or less produces no rows, so the division by zero is never reached.
        /// </summary>
        private DataTable TachDongTheoSoluong(DataTable dt)
        {
            DataTable _dt = dt.Clone();
            foreach (DataRow row in dt.Rows)
            {
                // Convert.ToInt32 throws on null or non-numeric values, so every row needs a
                // quantity.
                int soluong = Convert.ToInt32(row["Soluong"]);
                for (int a = 0; a < soluong; a++)
                {
                    DataRow rowDest = _dt.NewRow();
                    foreach (DataColumn col in dt.Columns)
                    {
                        // Only thanhtien, thanhtienbh and chenhlech are divided; all other columns
                        // are copied as they are.
                        if (col.ColumnName == "soluong") rowDest[col.ColumnName] = 1;
                        else
                        if ("|thanhtien|thanhtienbh|chenhlech|".Contains(col.ColumnName))
                            rowDest[col.ColumnName] = row[col.ColumnName].toDecimalForce0()/ soluong;
                        else
                            rowDest[col.ColumnName] = row[col.ColumnName];
                    }
                    _dt.Rows.Add(rowDest);
                }
            }
            return _dt;
        }
        Stent2 _stent2 = null;
        /// <summary>
        /// Moves the rows that Stent2.RowIsStent2 accepts out of the drug list and into _dtStent2,
        /// then returns the remaining rows. The rows are read from dtThuoc; the argument is used
        /// only for the row-count check and as the return value when no stent rows exist.
        /// </summary>
        private DataTable SplitAndSetStent2(DataTable dt)
        {
            // Cleared first, so a call with no rows or no stent rows leaves _dtStent2 null and the
            // new Stent2 built below gets null.
            _dtStent2 = null;
            if (dt.IsRowCountGreater0())
            {
                var thuocstent2 = dtThuoc.
                    AsEnumerable().
                    Where(x => Stent2.RowIsStent2(x));

                if (thuocstent2.Any())
                {
                    _dtStent2 = thuocstent2.CopyToDataTable();
                    // Merges stent rows that share drug, price, insurance and exemption values
                    // into one row with summed quantity and amounts. For example, two rows of
                    // soluong 1 and thanhtien 100 become one row of soluong 2 and thanhtien 200.
                    // Groups whose summed quantity is 0 or less are dropped.
                    var dt_gom_stent2 = this._dtStent2.AsEnumerable().
                        GroupBy(x => new {
                            dtbhyt = x["dtbhyt"].toVString(),
                            mahh = x["mahh"].toVString(),
                            tenhh = x["tenhh"].toVString(),
                            dvt = x["dvt"].toVString(),
                            giaban = x["giaban"].toDecimalForce0(),
                            chon = x["chon"].toVString(),
                            bhyt = x["bhyt"].toDecimalForce0(),
                            t_trantt = x["t_trantt"].toDecimalForce0(),
                            giabhyt = x["giabhyt"].toDecimalForce0(),
                            cphi_mienct = x["cphi_mienct"].toDecimalForce0(),
                        }).
                        Select(grp =>                        
                        {
                            var rowDest = this._dtStent2.NewRow();
                            rowDest["dtbhyt"] = grp.Key.dtbhyt;
                            rowDest["mahh"] = grp.Key.mahh;
                            rowDest["tenhh"] = grp.Key.tenhh;
                            rowDest["dvt"] = grp.Key.dvt;
                            rowDest["giaban"] = grp.Key.giaban;
                            rowDest["chon"] = grp.Key.chon;
                            rowDest["bhyt"] = grp.Key.bhyt;
                            rowDest["t_trantt"] = grp.Key.t_trantt;
                            rowDest["giabhyt"] = grp.Key.giabhyt;
                            rowDest["cphi_mienct"] = grp.Key.cphi_mienct;
                            //Tong cac cot
                            rowDest["soluong"] = grp.Sum(x => x["soluong"].toDecimalForce0());
                            rowDest["thanhtien"] = grp.Sum(x => x["thanhtien"].toDecimalForce0());
                            rowDest["thanhtienbh"] = grp.Sum(x => x["thanhtienbh"].toDecimalForce0());
                            rowDest["chenhlech"] = grp.Sum(x => x["chenhlech"].toDecimalForce0());
                            //lay phan tu dau.
                            rowDest["maba_bh2"] = grp.First()["maba_bh2"].toVString();
                            rowDest["chiphinb"] = grp.First()["chiphinb"].toVString();
                            rowDest["stent"] = grp.First()["stent"].toVString();
                            rowDest["nogroupstent2"] = grp.First()["nogroupstent2"].toVString();
                            rowDest["khoaduoc"] = grp.First()["khoaduoc"];
                            rowDest["psnguonkhac"] = grp.First()["psnguonkhac"];
                            rowDest["chuan_sql"] = grp.First()["chuan_sql"];

                            rowDest["Sdnguonkhac"] = grp.First()["Sdnguonkhac"];
                            rowDest["Sdnguonkhac_bh2"] = grp.First()["Sdnguonkhac_bh2"];

                            rowDest["maupdate"] = grp.First()["maupdate"];
                            rowDest["thanhbhyt"] = grp.First()["thanhbhyt"];
                            return rowDest;
                        }).
                        Where(x => x["soluong"].toDecimalForce0() > 0);
                    
                    // The merged rows are then split back into one row per unit, so each stent
                    // unit can be handled on its own row.
                    if (dt_gom_stent2.Any())
                    {
                        this._dtStent2 = dt_gom_stent2.CopyToDataTable();
                        this._dtStent2 = TachDongTheoSoluong(this._dtStent2);
                    }
                    else
                    {
                        this._dtStent2 = null;
                    }

                    // When every row is a stent, the returned table is an empty clone that keeps
                    // the columns, so the Compute calls in CalThuoc still work.
                    thuocstent2 = dtThuoc.
                        AsEnumerable().
                        Where(x => !Stent2.RowIsStent2(x));

                    if (thuocstent2.Any())
                        dt = thuocstent2.CopyToDataTable();
                    else
                        dt = dt.Clone();
                }
            }//if (dt.IsRowCountGreater0())
            // A new Stent2 is built on every call, even when _dtStent2 is null, so the Stent2
            // property is replaced each time.
            _stent2 = new Stent2(this._dtStent2, benhnhanTuyen);
            return dt;
        }

        /// <summary>
        /// Null until CalThuoc first runs.
        /// </summary>
        public Stent2 Stent2
        {
            get
            {
                return this._stent2;
            }
            set
            {
                this._stent2 = value;
            }
        }
        /// <summary>
        /// Recomputes every total from the given drug table. Call it after sysHDThuDichVu and
        /// benhnhanTuyen are set, and after dtThuoc is assigned, since the stent split reads
        /// dtThuoc.
        /// </summary>
        public void CalThuoc(DataTable dt)
        {
            // Stent rows are removed before any sum, so none of the totals below include them.
            dt = SplitAndSetStent2(dt);
            _dtThuocCal = dt;
            // Cleared here so that other-source tables from an earlier call do not remain when no
            // row qualifies this time.
            this._dtThuocNguonkhac_bh1 = null;
            this._dtThuocNguonkhac_bh2 = null;
            if (dt != null && dt.Rows.Count > 0)
            {
                TotalThuoc = ToDecimal(dt.Compute("SUM(thanhtien)", " chon = true "));
                TotalThuocChuaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " chon = true AND soctvp = '' "));
                TotalThuocDaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " chon = true AND soctvp <> '' "));
                // Insured means dtbhyt 1 or 2 with bhyt = 1; each BH total below uses this same
                // test.
                TotalThuocBH = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true "));
                TotalThuocBH_MienCT = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND cphi_mienct=1 "));

                // The exempt part is taken out of the insured total. For example, 500 insured with
                // 120 of it exempt leaves TotalThuocBH at 380.
                TotalThuocBH = TotalThuocBH - TotalThuocBH_MienCT;
                // The system value "chenhlechgiathuoc" equal to "1" makes the sum use thanhtienbh;
                // any other value uses thanhtien.
                string field = OTH.Adapter.Common.HisSystemObj.FindGiaTriSYS("chenhlechgiathuoc").toVString() == "1" ? "thanhtienbh" : "thanhtien";

                TotalThuocBHTheoThanhTien = ToDecimal(dt.Compute("SUM(" + field + ")", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true "));
                TotalThuocBHChuaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' "));
                TotalThuocBHDaThu = ToDecimal(dt.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp <> '' "));
                // Self-pay rows are those with dtbhyt 0 or 4, plus rows with dtbhyt 1 or 2 whose
                // bhyt is 0.
                TotalThuocTP = ToDecimal(dt.Compute("SUM(thanhtien)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chon = true ")?.ToString() + 0.ToString("###,###"));
                TotalThuocTPChuaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chon = true AND soctvp = '' "));
                TotalThuocTPDaThu = ToDecimal(dt.Compute("SUM(thanhtien)", " (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) AND chon = true AND soctvp <> '' "));
                TotalThuocNT = dt.Compute("SUM(thanhtien)", " (khoaduoc=2 AND chon = true) ").toDecimal();
                TotalThuocTienich = dt.Compute("SUM(thanhtien)", " (tienich=1 AND chon = true) ").toDecimal();
                //-----------------------------------------------------------------
                var rows = dt.AsEnumerable().
                                        Where(row => CommonMethod.EqualsIgnoreCase(row["chon"].toVString(), "true") &&
                                        row["psnguonkhac"].toDecimalForce0() == 1 &&
                                        row["dtbhyt"].toDecimalForce0() != 3);

                // Other-source rows are selected rows, matched on chon as "true" ignoring case,
                // with psnguonkhac = 1 and dtbhyt other than 3. They go to the first table when
                // maba_bh2 is empty and Sdnguonkhac = 1, and to the second when maba_bh2 is set
                // and Sdnguonkhac_bh2 = 1.
                if (rows.IsNotNullAndAny<DataRow>())
                {
                    var rows_bh1 = rows.Where(row => row["maba_bh2"].toVString().IsEmpty() &&
                                    row["Sdnguonkhac"].toDecimalForce0() == 1);

                    if (rows_bh1.IsNotNullAndAny<DataRow>())
                        this._dtThuocNguonkhac_bh1 = rows_bh1.CopyToDataTable();

                    var rows_bh2 = rows.Where(row => row["maba_bh2"].toVString().IsNotEmpty() &&
                                  row["Sdnguonkhac_bh2"].toDecimalForce0() == 1);

                    if (rows_bh2.IsNotNullAndAny<DataRow>())
                        this._dtThuocNguonkhac_bh2 = rows_bh2.CopyToDataTable();
                }
                //-----------------------------------------------------------------
                TotalThemThuoc = ToDecimal(dt.Compute("SUM(chenhlech)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true "));
                TotalThemThuocChuaThu = ToDecimal(dt.Compute("SUM(chenhlech)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp = '' "));
                TotalThemThuocDaThu = ToDecimal(dt.Compute("SUM(chenhlech)", " dtbhyt IN (1,2) AND bhyt = 1 AND chon = true AND soctvp <> '' "));
                // In mode "4" the service-invoice total is the self-pay amount plus the insured
                // price difference. For example, TP 200 plus chenhlech 50 gives 250, and the
                // unpaid and paid parts are added the same way.
                if (_sysHDThuDichVu == "4")
                {
                    TotalThuocHDDichVu = TotalThuocTP + TotalThemThuoc;
                    TotalThuocHDDichVuChuaThu = TotalThuocTPChuaThu + TotalThemThuocChuaThu;
                    TotalThuocHDDichVuDaThu = TotalThuocTPDaThu + TotalThemThuocDaThu;
                }
                else
                {
                    TotalThuocHDDichVu = 0;
                    TotalThuocHDDichVuChuaThu = 0;
                    TotalThuocHDDichVuDaThu = 0;
                }

            }
            else
            {
                // With no rows left after the stent split, all stored totals go back to 0.
                // TotalThuocBH_BH1, TotalThuocBH_BH2 and TotalThuocNguonkhac are computed on read
                // and also give 0 here.
                TotalThuoc = 0;
                TotalThuocChuaThu = 0;
                TotalThuocDaThu = 0;
                TotalThuocBH = 0;
                TotalThuocBHChuaThu = 0;
                TotalThuocBHDaThu = 0;
                TotalThuocTP = 0;
                TotalThuocNT = 0;
                TotalThuocTPChuaThu = 0;
                TotalThuocTPDaThu = 0;
                TotalThemThuoc = 0;
                TotalThemThuocChuaThu = 0;
                TotalThuocHDDichVu = 0;
                TotalThuocHDDichVuChuaThu = 0;
                TotalThuocHDDichVuDaThu = 0;
                TotalThemThuocDaThu = 0;
                TotalThuocBH_MienCT = 0;
                TotalThuocBHTheoThanhTien = 0;
                TotalThuocTienich = 0;
            }
        }


        /// <summary>
        /// Sums the insured amount over the paid table made by the dtThuoc setter, not over
        /// dtThuocCal, so stent rows are included.
        /// </summary>
        public decimal SumThanhTienBHBydtThuocDaThu()
        {
            if (dtThuocDaThu.IsRowCountGreater0())
            {
                return dtThuocDaThu.Compute("SUM(thanhtienbh)", " dtbhyt IN (1,2) AND bhyt = 1 AND soctvp <> '' ").toDecimalForce0();
            }
            else
                return 0;
        }

        /// <summary>
        /// Returns copies of the dtThuoc rows with the given soctvp. When dtThuoc is null or empty
        /// the result is a new table with no columns.
        /// </summary>
        public DataTable dtThuocSelect(string soctvp)
        {
            DataTable dt = new DataTable();
            if (_dtThuoc != null && _dtThuoc.Rows.Count > 0)
            {
                // The value is placed directly inside quotes in the filter expression.
                string filter = " soctvp = '" + soctvp + "' ";
                _dtThuoc.DefaultView.RowFilter = filter;
                dt = _dtThuoc.DefaultView.ToTable().Copy();
                _dtThuoc.DefaultView.RowFilter = "";
            }

            return dt;
        }
        /// <summary>
        /// Matches rows where the value appears as either soctvphd or soctvp, so a service invoice
        /// picks up both the lines it covers and the receipt with the same number.
        /// </summary>
        public DataTable dtThuocSelectDVu(string soctvphd)
        {
            DataTable dt = new DataTable();
            if (_dtThuoc != null && _dtThuoc.Rows.Count > 0)
            {
                string filter = " soctvphd = '" + soctvphd + "' OR soctvp = '" + soctvphd + "' ";
                _dtThuoc.DefaultView.RowFilter = filter;
                dt = _dtThuoc.DefaultView.ToTable().Copy();
                _dtThuoc.DefaultView.RowFilter = "";
            }

            return dt;
        }
        /// <summary>
        /// Filters dtThuocCal, so only the non-stent rows from the last CalThuoc call are
        /// considered.
        /// </summary>
        public DataTable dtThuocBH2Select(string maba_bh2)
        {
            DataTable dt = new DataTable();
            if (_dtThuocCal != null && _dtThuocCal.Rows.Count > 0)
            {
                string filter = " maba_bh2 = '" + maba_bh2 + "' ";
                _dtThuocCal.DefaultView.RowFilter = filter;
                dt = _dtThuocCal.DefaultView.ToTable().Copy();
                _dtThuocCal.DefaultView.RowFilter = "";
            }

            return dt;
        }
        /// <summary>
        /// Clears the drug table, its unpaid and paid copies, the stored totals and the stent
        /// table. dtThuocCal, the other-source tables and the Stent2 object are left as they are.
        /// </summary>
        public void NullThuoc()
        {
            _dtThuoc = null;
            _dtThuocChuaThu = null;
            _dtThuocDaThu = null;

            _TotalThuoc = 0;
            _TotalThuocChuaThu = 0;
            _TotalThuocDaThu = 0;

            _TotalThuocBH = 0;
            _TotalThuocBHChuaThu = 0;
            _TotalThuocBHDaThu = 0;

            _TotalThuocTP = 0;
            _TotalThuocNT = 0;
            _TotalThuocTPChuaThu = 0;
            _TotalThuocTPDaThu = 0;

            _TotalThemThuoc = 0;
            _TotalThemThuocChuaThu = 0;
            _TotalThemThuocDaThu = 0;

            _ToTalThuocHDDichVu = 0;
            _TotalThuocHDDichVuChuaThu = 0;
            _TotalThuocHDDichVuDaThu = 0;
            this._dtStent2 = null;
        }
        /// <summary>
        /// Builds a list of quoted values such as 'A11','B10' from the maupdate of selected rows.
        /// With no rows or no selected rows it is empty. The table must already have the maupdate
        /// column that the setters add.
        /// </summary>
        public void SetArrMaThuoc(DataTable dt)
        {
            _arrMaThuoc = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow[] rows = dt.Select("chon = true");
                foreach (DataRow row in rows)
                {
                    // Each value gets a trailing comma, and the last one is cut off below.
                    _arrMaThuoc = _arrMaThuoc + "'" + row["maupdate"].ToString() + "',";
                }
                if (_arrMaThuoc != null && _arrMaThuoc.Length > 0)
                {
                    // Removes the one extra comma after the last value.
                    _arrMaThuoc = _arrMaThuoc.Substring(0, _arrMaThuoc.Length - 1);
                }
                else
                {
                    _arrMaThuoc = "";
                }
            }
            else
            {
                _arrMaThuoc = "";
            }
        }
        /// <summary>
        /// Returns 0 for null and DBNull, which is what Compute gives when no row matches; any
        /// other value goes to Convert.ToDecimal, which throws if it is not numeric.
        /// </summary>
        public decimal ToDecimal(object o)
        {
            decimal value = 0;
            // Concatenating with an empty string turns null and DBNull into "", which is how those
            // two cases are detected.
            string val = "" + o;
            if (val != "")
            {
                value = Convert.ToDecimal(o);
            }
            return value;
        }
    }
}
