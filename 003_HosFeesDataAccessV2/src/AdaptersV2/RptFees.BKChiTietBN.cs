/*
 * Builds a report DataSet of patient charges by pivoting each patient's payable amount (bntra)
 * into category columns. Fee rows from GetCPhiBN are filtered first. Stent rows (stent = 2) are
 * then split off and merged per item, and the remaining rows are merged when the
 * "tienbntra_lamtron" setting is "1". CPhiDataTable runs on the main table before the priced stent
 * rows are appended as THUOC rows. The combined table then feeds per-visit and per-receipt pivots
 * and, when mabvbh is "87115", a separate breakdown. The work uses the class fields rptFees, dt
 * and ds, so each call overwrites what the previous call left in them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OTH.Entity;
using Npgsql;
using OTH.Adapter;
using OTH.Adapter.Common;
using OTH.Common;
using OTH;
using OTH.Entity.HosFees.Reports;
using OTH.Common.Gas;
using HosFees.DataAccess.Entities;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region Công Nợ
        /// <summary>
        /// Always returns a DataSet with four tables named rptchitiet, rptchitietchitiet,
        /// rptchitietsobl and rptchitietsobl87115. A table that the chosen branch does not fill is
        /// still added, empty, so callers can look tables up by name.
        /// </summary>
        public DataSet BKChiTietBN(IEntity entity)
        {
            // The cast throws InvalidCastException when entity is not this report's parameter
            // type. The cast value is kept in the rptFees field and read again below for the form
            // and link options.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            dt = GetCPhiBN(rptFees);
            //Lọc bỏ các dịch vụ miễn đồng chi trả
            if (dt.IsRowCountGreater0())
            {
                // A row with cphi_mienct other than 1 is kept. An exempt row (cphi_mienct = 1) is
                // kept only if it is a stent row (stent = 2) or has a positive chenhlech. Example:
                // cphi_mienct 1, stent 0, chenhlech 0 is dropped, but the same row with chenhlech
                // 15000 is kept.
                dt.DefaultView.RowFilter = "[cphi_mienct]<>1 OR ([cphi_mienct]=1 AND [stent]=2) OR ([cphi_mienct]=1 AND [chenhlech]>0)";
                // ToTable copies the filtered view into a new table, so later code that walks
                // dt.Rows sees only the kept rows.
                dt = dt.DefaultView.ToTable();
            }
            DataTable dtStent2 = null;
            if (dt.IsRowCountGreater0())
            {
                // The query is bound to the table dt holds at this point, so it still yields the
                // stent rows after dt is replaced below. It is deferred and runs once at Any and
                // again at GroupBy.
                var rowsStent2 = dt.AsEnumerable().Where(r => r["stent"].toVString() == "2");
                if (rowsStent2.Any())
                {
                    // Removes the stent rows from the main table. They come back later only
                    // through the priced rows built from dtStent2.
                    dt.DefaultView.RowFilter = "[stent]<>2";
                    dt = dt.DefaultView.ToTable();
                    // Stent rows are grouped by one string that joins mabn, makb, stent_mahh,
                    // cphi_mienct, benhnhanTuyen, giaban, t_trantt and giabhyt. The first row of
                    // each group stands for the group, and its soluong is overwritten with the
                    // group's total stent_soluong. Example: two rows for the same item with
                    // stent_soluong 1 and 2 become one row with soluong 3. CopyToDataTable then
                    // copies these rows into a new table.
                    dtStent2 = rowsStent2.GroupBy(r => r["mabn"]?.ToString() + r["makb"]?.ToString() + r["stent_mahh"]?.ToString() + r["cphi_mienct"]?.ToString() + r["benhnhanTuyen"]?.ToString() + r["giaban"]?.ToString() + r["t_trantt"]?.ToString() + r["giabhyt"]?.ToString()).Select(grp=> {
                        var firstRow = grp.First();
                        firstRow["soluong"] = grp.Sum(r=>r["stent_soluong"].toDecimalForce0());
                        return firstRow;
                    }).CopyToDataTable();
                }
            }
            // When the setting equals "1" (case ignored), rows that are equal in every listed
            // descriptive field collapse into one row.
            if (HisSystemObj.FindGiaTriSYS("tienbntra_lamtron").toVString().EqualsIgnoreCase("1"))
            {
                // Turns the rows into EBKCPhiBN objects, so the grouping below sees only what
                // those objects carry.
                var dt2 = dt.ToListByNewtonJson<EBKCPhiBN>();
                // The key covers the descriptive fields, and chenhlech, soluong, thanhtien and
                // thanhtienbh are summed. Any EBKCPhiBN property that is neither in the key nor
                // summed keeps its default in the new objects. Example: two identical lines with
                // soluong 1 and thanhtien 20000 each become one line with soluong 2 and thanhtien
                // 40000.
                dt2 = dt2.GroupBy(x => new
                {
                    mabn = x.mabn,
                    makb = x.makb,
                    macls = x.macls,
                    sobl = x.sobl,
                    soct = x.soct,
                    soctvp = x.soctvp,
                    soctvpcl = x.soctvpcl,
                    soctvphd = x.soctvphd,
                    bhyt = x.bhyt,
                    diachi = x.diachi,
                    dichvu = x.dichvu,
                    diengiai = x.diengiai,
                    dtbhyt = x.dtbhyt,
                    dvt = x.dvt,
                    giabh = x.giabh,
                    gtinh = x.gtinh,
                    hoadon = x.hoadon,
                    hoanung = x.hoanung,
                    hoten = x.hoten,
                    kho = x.kho,
                    khogroup = x.khogroup,
                    ktcao = x.ktcao,
                    kyhieu = x.kyhieu,
                    macc = x.macc,
                    madv = x.madv,
                    maloai = x.maloai,
                    mathe = x.mathe,
                    maxa = x.maxa,
                    mienchitra = x.mienchitra,
                    miengiam = x.miengiam,
                    ngayct = x.ngayct,
                    ngayrv = x.ngayrv,
                    ngayvv = x.ngayvv,
                    psvanchuyen = x.psvanchuyen,
                    ptdathu = x.ptdathu,
                    ptthu_ktc = x.ptthu_ktc,
                    pttraituyen = x.pttraituyen,
                    quyen = x.quyen,
                    soct_mabn_makb = x.soct_mabn_makb,
                    tachhd = x.tachhd,
                    tamung = x.tamung,
                    tencls = x.tencls,
                    tendt=x.tendt,
                    tendt2 = x.tendt2,
                    tendv = x.tendv,
                    tendv2 = x.tendv2,
                    tenloaicls=x.tenloaicls,
                    tenloaipt=x.tenloaipt,
                    thatthu = x.thatthu,
                    thucthu = x.thucthu,
                    tienthu_ktc = x.tienthu_ktc,
                    tuoi=x.tuoi,
                    tuyen=x.tuyen

                }).Select(grp=>new EBKCPhiBN {
                    mabn = grp.Key.mabn,
                    makb = grp.Key.makb,
                    macls = grp.Key.macls,
                    sobl = grp.Key.sobl,
                    soct = grp.Key.soct,
                    soctvp = grp.Key.soctvp,
                    soctvpcl = grp.Key.soctvpcl,
                    soctvphd = grp.Key.soctvphd,
                    bhyt = grp.Key.bhyt,
                    chenhlech=grp.Sum(x=>x.chenhlech),
                    diachi = grp.Key.diachi,
                    dichvu = grp.Key.dichvu,
                    diengiai = grp.Key.diengiai,
                    dtbhyt = grp.Key.dtbhyt,
                    dvt = grp.Key.dvt,
                    giabh = grp.Key.giabh,
                    gtinh = grp.Key.gtinh,
                    hoadon = grp.Key.hoadon,
                    hoanung = grp.Key.hoanung,
                    hoten = grp.Key.hoten,
                    kho = grp.Key.kho,
                    khogroup = grp.Key.khogroup,
                    ktcao = grp.Key.ktcao,
                    kyhieu = grp.Key.kyhieu,
                    macc = grp.Key.macc,
                    madv = grp.Key.madv,
                    maloai = grp.Key.maloai,
                    mathe = grp.Key.mathe,
                    maxa = grp.Key.maxa,
                    mienchitra = grp.Key.mienchitra,
                    miengiam = grp.Key.miengiam,
                    ngayct = grp.Key.ngayct,
                    ngayrv = grp.Key.ngayrv,
                    ngayvv = grp.Key.ngayvv,
                    psvanchuyen = grp.Key.psvanchuyen,
                    ptdathu = grp.Key.ptdathu,
                    ptthu_ktc = grp.Key.ptthu_ktc,
                    pttraituyen = grp.Key.pttraituyen,
                    quyen = grp.Key.quyen,
                    soct_mabn_makb = grp.Key.soct_mabn_makb,
                    soluong=grp.Sum(x=>x.soluong),
                    tachhd = grp.Key.tachhd,
                    tamung = grp.Key.tamung,
                    tencls = grp.Key.tencls,
                    tendt = grp.Key.tendt,
                    tendt2 = grp.Key.tendt2,
                    tendv = grp.Key.tendv,
                    tendv2 = grp.Key.tendv2,
                    tenloaicls = grp.Key.tenloaicls,
                    tenloaipt = grp.Key.tenloaipt,
                    thanhtien=grp.Sum(x=>x.thanhtien),
                    thanhtienbh=grp.Sum(x=>x.thanhtienbh),
                    thatthu = grp.Key.thatthu,
                    thucthu = grp.Key.thucthu,
                    tienthu_ktc = grp.Key.tienthu_ktc,
                    tuoi = grp.Key.tuoi,
                    tuyen = grp.Key.tuyen
                 }
                ).ToList();
                // dt is replaced by a table built from the merged objects.
                dt = dt2.LINQToDataTable();
            }

            // Its result is not kept, so any effect must be on dt in place. It runs before the
            // stent rows are appended, so those rows get only the values set for them below.
            CPhiDataTable(dt);
            if (dtStent2.IsRowCountGreater0())
            {
                // Both tables are rebuilt through a JSON serialize and deserialize round trip
                // before values are copied between them.
                dt = dt.ToJsonNewtonSerialize().ToJsonNewtonDeSerializeIgnoreError<DataTable>();
                dtStent2 = dtStent2.ToJsonNewtonSerialize().ToJsonNewtonDeSerializeIgnoreError<DataTable>();
                // The main table's column list drives the copy, so each appended row has dt's
                // shape. Columns that exist only in dtStent2 are not carried over.
                List<string> columnNames = dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
                dtStent2.AsEnumerable().ForEachIfNotNull(row =>
                {
                    // A one-row clone gives Stent2 a table holding just this stent line, and
                    // benhnhanTuyen is passed as an Int16.
                    DataTable rows = dtStent2.Clone();
                    rows.ImportRow(row);
                    var dr = new Stent2(rows, row["benhnhanTuyen"].toInt16());
                    // Only stent lines for which Stent2 gives a positive amount become rows. Zero
                    // or negative results add nothing.
                    if (dr.Bntra > 0)
                    {
                        var addRow = dt.NewRow();
                        columnNames.ForEach(columnName =>
                        {
                            if (columnName != "bntra")
                            {
                                // Reading a column that dtStent2 lacks, or storing a value the
                                // target column cannot take, throws. The catch writes the error to
                                // the console and leaves that cell at its default, so one bad
                                // column does not stop the row.
                                try
                                {
                                    addRow[columnName] = row[columnName];
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(ex.ToString());
                                }
                            }
                        });
                        // bntra and bntra_ both take the Stent2 amount. Setting khotheobn to
                        // "THUOC" places the stent in the THUOC bucket of the pivots below.
                        addRow["bntra"] = dr.Bntra;
                        addRow["bntra_"] = dr.Bntra;
                        addRow["khotheobn"] ="THUOC";
                        dt.Rows.Add(addRow);
                    }
                });
            }
            // Each output table starts empty, so all four can be added at the end whichever branch
            // runs.
            ds = new DataSet();
            var dt2024 = new DataTable();
            var dt3 = new DataTable();
            var dtThuocDmbhyt = new DataTable();
            var dt87115 = new DataTable();
            // Only the FrmChiTietBN form fills the tables. For any other form the DataSet holds
            // four empty tables.
            if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
            {
                if (rptFees.TongHopDV.XemLink == TongHopDV.v_XemLink.Khong)
                {
                    #region 2024 thông tư 06
                    // ToTable with distinct set to true gives one row per distinct combination of
                    // these columns. If one of them, such as tamung, differs between rows of the
                    // same mabn and makb, that visit appears on more than one row, and each of
                    // those rows gets the same totals below.
                    dt2024 = dt.DefaultView.ToTable(true, new String[]{
               "mabn","makb","hoten","diachi","ngayvv","ngayrv","tendv2","tendt2","tamung","thucthu","miengiam","thatthu","hoanung","maxa"
                });
                    // The report reads tendv and tendt, so the tendv2 and tendt2 values are
                    // renamed to those names.
                    dt2024.Columns["tendv2"].ColumnName = "tendv";
                    dt2024.Columns["tendt2"].ColumnName = "tendt";
                    // The same patient columns plus sobl and ngayct, which gives one row per
                    // receipt within a visit.
                    dt3 = dt.DefaultView.ToTable(true, new String[]{
                    "mabn","makb","hoten","diachi","ngayvv","ngayrv","sobl","tendv2","tendt2","maxa","ngayct"
                });
                    dt3.Columns["tendv2"].ColumnName = "tendv";
                    dt3.Columns["tendt2"].ColumnName = "tendt";
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // Keys join values with "__". Example: mabn "A1", makb "K2" and khotheobn
                        // "XN" give "A1__K2__XN" in tpt2024, and adding sobl "S9" gives
                        // "A1__K2__S9__XN" in tpt3. tpt2024_sobl takes a sobl under "A1__K2". Each
                        // dt row's bntra is passed to AddHashTable under both keys, and the
                        // lookups below read the per-bucket values back.
                        System.Collections.Hashtable tpt2024 = new System.Collections.Hashtable();
                        System.Collections.Hashtable tpt2024_sobl = new System.Collections.Hashtable();
                        System.Collections.Hashtable tpt3 = new System.Collections.Hashtable();
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            AddHashTableSoBL(tpt2024_sobl, dt.Rows[i]["mabn"]?.ToString() + "__" + dt.Rows[i]["makb"]?.ToString(), dt.Rows[i]["sobl"]);
                            AddHashTable(tpt2024, dt.Rows[i]["mabn"]?.ToString() + "__" + dt.Rows[i]["makb"]?.ToString() + "__" + dt.Rows[i]["khotheobn"]?.ToString(), dt.Rows[i]["bntra"]);
                            AddHashTable(tpt3, dt.Rows[i]["mabn"]?.ToString() + "__" + dt.Rows[i]["makb"]?.ToString() + "__" + dt.Rows[i]["sobl"]?.ToString()+"__"+ dt.Rows[i]["khotheobn"]?.ToString(), dt.Rows[i]["bntra"]);
                        }
                        // Only the eight khotheobn values named here are read back. A bntra filed
                        // under any other khotheobn value reaches no bucket column and no
                        // tongtien.
                        dt2024.Columns.Add("THUOC", typeof(System.Decimal));
                        dt2024.Columns.Add("XN", typeof(System.Decimal));
                        dt2024.Columns.Add("HA", typeof(System.Decimal));
                        dt2024.Columns.Add("TT", typeof(System.Decimal));
                        dt2024.Columns.Add("VTTH", typeof(System.Decimal));
                        dt2024.Columns.Add("GB", typeof(System.Decimal));
                        dt2024.Columns.Add("KB", typeof(System.Decimal));
                        dt2024.Columns.Add("KHAC", typeof(System.Decimal));
                        dt2024.Columns.Add("sobl", typeof(System.String));
                        dt3.Columns.Add("THUOC", typeof(System.Decimal));
                        dt3.Columns.Add("XN", typeof(System.Decimal));  
                        dt3.Columns.Add("HA", typeof(System.Decimal));
                        dt3.Columns.Add("TT", typeof(System.Decimal));
                        dt3.Columns.Add("VTTH", typeof(System.Decimal));
                        dt3.Columns.Add("GB", typeof(System.Decimal));
                        dt3.Columns.Add("KB", typeof(System.Decimal));
                        dt3.Columns.Add("KHAC", typeof(System.Decimal));
                        var mabn_makb = "";
                        foreach (DataRow row in dt3.Rows)
                        {
                            // This receipt-level key matches tpt3's keys once the bucket suffix is
                            // added.
                            mabn_makb = row["mabn"]?.ToString() + "__" + row["makb"]?.ToString() + "__" + row["sobl"]?.ToString();
                            row["THUOC"] = ToDecimal(tpt3[mabn_makb + "__THUOC"]);
                            row["XN"] = ToDecimal(tpt3[mabn_makb + "__XN"]);
                            row["HA"] = ToDecimal(tpt3[mabn_makb + "__HA"]);
                            row["TT"] = ToDecimal(tpt3[mabn_makb + "__TT"]);
                            row["VTTH"] = ToDecimal(tpt3[mabn_makb + "__VTTH"]);
                            row["GB"] = ToDecimal(tpt3[mabn_makb + "__GB"]);
                            row["KB"] = ToDecimal(tpt3[mabn_makb + "__KB"]);
                            row["KHAC"] = ToDecimal(tpt3[mabn_makb + "__KHAC"]);
                        }
                        // An expression column that is computed from the eight buckets whenever it
                        // is read. The copy below carries it along.
                        dt3.Columns.Add("tongtien", typeof(System.Decimal), "THUOC+XN+HA+TT+VTTH+GB+KB+KHAC");
                        // The copy is taken after dt3 is fully filled. Rows are later removed from
                        // the copy only, so dt3 keeps every receipt.
                        dtThuocDmbhyt = dt3.Copy();//danh sách thuốc cho dmbhyt
                        foreach (DataRow row in dt2024.Rows)
                        {
                            mabn_makb = row["mabn"]?.ToString() + "__" + row["makb"]?.ToString();
                            row["THUOC"] = ToDecimal(tpt2024[mabn_makb + "__THUOC"]);
                            row["XN"] = ToDecimal(tpt2024[mabn_makb + "__XN"]);
                            row["HA"] = ToDecimal(tpt2024[mabn_makb + "__HA"]);
                            row["TT"] = ToDecimal(tpt2024[mabn_makb + "__TT"]);
                            row["VTTH"] = ToDecimal(tpt2024[mabn_makb + "__VTTH"]);
                            row["GB"] = ToDecimal(tpt2024[mabn_makb + "__GB"]);
                            row["KB"] = ToDecimal(tpt2024[mabn_makb + "__KB"]);
                            row["KHAC"] = ToDecimal(tpt2024[mabn_makb + "__KHAC"]);
                            // A visit with no recorded sobl gets an empty string.
                            row["sobl"] = tpt2024_sobl[mabn_makb]?.ToString() ?? "";
                            // When the sobl recorded for the visit is exactly seven characters
                            // long, every receipt row with that sobl is removed from
                            // dtThuocDmbhyt. Other lengths leave it untouched. Select returns an
                            // array, so removing its rows inside the loop is allowed.
                            if (tpt2024_sobl[mabn_makb].ToString().Length == 7)
                            {
                                var rows = dtThuocDmbhyt.Select("sobl = '"+ tpt2024_sobl[mabn_makb].ToString() + "'");
                                if(rows!=null && rows.Length>0)
                                
                                {
                                    foreach(var row2 in rows)
                                    {
                                        dtThuocDmbhyt.Rows.Remove(row2);
                                    }                                    
                                }
                            }    
                        }
                        // The same total as in dt3, here per visit.
                        dt2024.Columns.Add("tongtien", typeof(System.Decimal), "THUOC+XN+HA+TT+VTTH+GB+KB+KHAC");
                    }
                    #endregion
                }
                else if (rptFees.TongHopDV.XemLink == TongHopDV.v_XemLink.Co)
                {
                    // Only KHAC rows are passed on, and the table XemChiTietBN returns becomes
                    // rptchitiet. dt3 and dtThuocDmbhyt stay empty in this branch. The filter
                    // stays set on dt's view, but the code below reads dt through AsEnumerable, so
                    // the breakdown still sees every row.
                    dt.DefaultView.RowFilter = "khotheobn = 'KHAC'";
                    DataTable rpt_tmp = dt.DefaultView.ToTable().Copy();
                    dt2024 = XemChiTietBN(rpt_tmp);
                }
                // Runs after either XemLink branch, when dt has rows and the system's mabvbh value
                // is "87115".
                if (dt.IsRowCountGreater0() && HisSystemObj.mabvbh=="87115")
                {
                    // Text columns are copied from each group's first row. Every name must exist
                    // in dt, or the read throws.
                    var columns = new List<string>
                    {
                        //1. Thông tin bệnh nhân
                        "mabn","makb","hoten","diachi","ngayvv","ngayrv","sobl","tendv2","tendt2","maxa","ngayct","tendv","tendt"
                    };
                    // Bucket columns. Their sum is subtracted from the total to give 87115khac.
                    var numberColumns = new List<string>
                    {
                        //2. Khám bệnh
                        "87115kb",
                        //3. Xét nghiệm
                        "87115xn",
                        //4. CĐHA
                        "87115ha",
                        //5. Chẩn Đoán
                        "87115cn",
                        //6. Thủ thuật - PT
                        "87115pttt",
                        //7. Giường bệnh
                        "87115gb",
                        //10. Giường bệnh - Dịch vụ
                        "87115gbdichvu",
                        //8. Công vận chuyển - CV2
                        "87115cvcv2",
                        //9. TT50_Mã_KHO_02
                        "87115maukho02",
                        //9. TT50_Mã_KHO_03
                        "87115vtytkho03",
                        //9. TT50_Oxy_KHO_01_NHOM_30
                        "87115oxykho01nhom30",
                        //10. Thuốc
                        "87115thuoc",
                    };
                    // Kept out of numberColumns so that they are not part of that sum.
                    var excludeColumns = new List<string>
                    {
                        //11. Vật Tư khác
                        "87115khac","87115tongtien"
                    };

                    //1. Tạo hình dạng dt cho dt87115
                    var dtTemplate = new DataTable();
                    columns.ForEach(x =>
                    {
                        dtTemplate.Columns.Add(x);
                    });
                    numberColumns.ForEach(x =>
                    {
                        dtTemplate.Columns.Add(x,typeof(decimal));
                    });
                    excludeColumns.ForEach(x =>
                    {
                        dtTemplate.Columns.Add(x,typeof(decimal));
                    });

                    // Groups rows per receipt by these text values. The tendv and tendt keys come
                    // from tendv2 and tendt2, but the tendv and tendt cells copied below come from
                    // dt's own tendv and tendt columns.
                    var rows = dt.AsEnumerable().GroupBy(r => new
                    {
                        mabn =r["mabn"].toVString(),
                        makb = r["makb"].toVString(),
                        hoten = r["hoten"].toVString(),
                        diachi = r["diachi"].toVString(),
                        ngayvv = r["ngayvv"].toVString(),
                        ngayrv = r["ngayrv"].toVString(),
                        sobl = r["sobl"].toVString(),
                        tendv2 = r["tendv2"].toVString(),
                        tendv = r["tendv2"].toVString(),
                        tendt2 = r["tendt2"].toVString(),
                        tendt = r["tendt2"].toVString(),
                        maxa = r["maxa"].toVString(),
                        ngayct = r["ngayct"].toVString(),
                    }).Select(grp=> {
                        // Rows are created from the template but never added to it.
                        // CopyToDataTable below copies them into a new table with the template's
                        // schema.
                        var row = dtTemplate.NewRow();
                        columns.ForEach(name =>
                        {
                            row[name] = grp.First()[name];
                        });
                        // Each bucket sums bntra over the group's rows that have that kho value.
                        row["87115kb"] = grp.Where(r=>r["kho"].toVString()=="KB").Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115xn"] = grp.Where(r=>r["kho"].toVString()=="XN").Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115ha"] = grp.Where(r=>r["kho"].toVString()=="HA").Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115cn"] = grp.Where(r=>r["kho"].toVString()=="CN").Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115pttt"] = grp.Where(r=>("|PT|TT|").forceContains(r["kho"].toVString())).Sum(r=>r["bntra"].toDecimalForce0());
                        // Bed rows are split by dichvu: a value of exactly 1 goes to
                        // 87115gbdichvu, and any other value goes to 87115gb.
                        row["87115gb"] = grp.Where(r=>r["kho"].toVString()=="GB" && r["dichvu"].toDecimalForce0()!=1).Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115gbdichvu"] = grp.Where(r => r["kho"].toVString() == "GB"  && r["dichvu"].toDecimalForce0() ==1).Sum(r => r["bntra"].toDecimalForce0());
                        row["87115cvcv2"] = grp.Where(r=>("|CV|CV2|").forceContains(r["kho"].toVString())).Sum(r=>r["bntra"].toDecimalForce0());
                        // The drug buckets test dmthuoc_kho, not kho, so one row can count in both
                        // a kho bucket and a drug bucket.
                        row["87115maukho02"] = grp.Where(r=>r["dmthuoc_kho"].toVString()=="02").Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115vtytkho03"] = grp.Where(r=>r["dmthuoc_kho"].toVString()=="03").Sum(r=>r["bntra"].toDecimalForce0());
                        row["87115oxykho01nhom30"] = grp.Where(r=>r["dmthuoc_kho"].toVString()=="01" && r["dmthuoc_manhom"].toVString()=="30").Sum(r=>r["bntra"].toDecimalForce0());
                        // thuoc sums every row with a non-empty dmthuoc_kho. The three drug
                        // buckets above are subtracted so they are not counted twice. Example:
                        // bntra 100 (kho 01, group 10), 50 (kho 02) and 30 (kho 01, group 30) give
                        // thuoc 180; subtracting 50 + 0 + 30 leaves 87115thuoc at 100.
                        var thuoc = grp.Where(r => r["dmthuoc_kho"].toVString() != "").Sum(r => r["bntra"].toDecimalForce0());
                        row["87115thuoc"] = thuoc- new decimal[] { row["87115maukho02"].toDecimalForce0(), row["87115vtytkho03"].toDecimalForce0(), row["87115oxykho01nhom30"].toDecimalForce0() }.toSUMDecimal();
                        // The total of every row in the group, whichever bucket it fell into.
                        row["87115tongtien"] = grp.Sum(r=>r["bntra"].toDecimalForce0());
                        decimal allNumberColumns = 0;
                        numberColumns.ForEach(x =>
                        {
                            allNumberColumns += row[x].toDecimalForce0();
                        });
                        // 87115khac takes whatever the buckets left: a tongtien of 500 and a
                        // bucket sum of 420 give 80. A row counted in two buckets lowers it by
                        // that row's amount and can make it negative.
                        row["87115khac"] = row["87115tongtien"].toDecimalForce0()- allNumberColumns;
                        return row;
                    });
                    // rows is deferred, so Any and CopyToDataTable each run the projection. The
                    // Any check is needed because CopyToDataTable throws InvalidOperationException
                    // on an empty sequence.
                    if (rows.IsNotNull() && rows.Any())
                    {
                        dt87115 = rows.CopyToDataTable();
                    }

                }
            }
            // The relation below looks two of these tables up by these names.
            dt2024.TableName = "rptchitiet";
            dtThuocDmbhyt.TableName = "rptchitietchitiet";
            dt3.TableName = "rptchitietsobl";
            dt87115.TableName = "rptchitietsobl87115";
            // DefaultView.ToTable adds a new table that keeps the name rptchitiet. The other three
            // tables are added as they are, and a DataTable can belong to only one DataSet.
            ds.Tables.Add(dt2024.DefaultView.ToTable());
            ds.Tables.Add(dtThuocDmbhyt);
            ds.Tables.Add(dt3);
            ds.Tables.Add(dt87115);
            // Marks every row of every table as unchanged.
            ds.AcceptChanges();
            // Both tables have makb only on the path that builds them from dt. Otherwise no
            // relation is added.
            if (dt2024.Columns.Contains("makb") && dtThuocDmbhyt.Columns.Contains("makb"))
            {
                // With createConstraints set to false, no unique or foreign key constraint is
                // created. Duplicate makb values in rptchitiet and child rows with no parent
                // therefore do not throw.
                DataRelation rel = new DataRelation("ChiTiet",
                ds.Tables["rptchitiet"].Columns["makb"],
                ds.Tables["rptchitietchitiet"].Columns["makb"], false);
                ds.Relations.Add(rel);
            }
            return ds;
        }
        #endregion
    }
}
