/*
 * Produces the tables behind several fee reports. Two methods collapse detailed charge rows into
 * one row per distinct combination of grouping columns; they sum quantities and amounts and join
 * receipt numbers into comma lists. Three methods build PostgreSQL queries with Npgsql and fill
 * tables from them. The collapsing methods use AddHashTable for sums and AddHashTableSoBL for
 * lists; when the mabvbh setting has one particular value and the form is not FrmChiTietBN, they
 * pass their result to BoSungPhongKhamCuoi, which runs GetPhongKhamCuoi once per row. The methods
 * share the class fields rptFees, dt, sql, cmd, da and conn; XemChiTietBN only reads rptFees, so a
 * caller must set it first.
 */
using LibraryApp;
using Npgsql;
using NpgsqlTypes;
using OTH.Entity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using OTH.Common;
using OTH.XForms;
using System.Collections;
namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region func
        /// <summary>
        /// Collapses dtNguon to one row per distinct grouping key and fills each row with totals
        /// gathered from every source row with that key. The grouping columns depend on the form
        /// type. For example, two source rows with the same key, soluong 1 and 2 and bntra 50000
        /// and 30000, give soluong 3 and tongtien 80000.
        /// </summary>
        public DataTable XemChiTietBN(DataTable dtNguon)
        {
            DataTable dtResult;
            
            // FrmChiTietBN groups by service group and patient category. Any other form groups by
            // patient, visit and service, so only that branch has the mabn and makb columns that
            // BoSungPhongKhamCuoi needs.
            if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
            {
                dtResult = dtNguon.DefaultView.ToTable(true, "macls", "tencls", "tendt", "bhyt", "diengiai", "dtbhyt");
            }
            else
            {
                dtResult = dtNguon.DefaultView.ToTable(true, "mabn", "makb", "hoten", "tuoi", "gtinh", "mathe", "diachi", "tendv", "tendt");
            }
            // These five columns start empty. The second pass over dtResult fills them; it leaves
            // them unset when the source has no rows.
            dtResult.Columns.Add("tongtien", typeof(decimal));
            dtResult.Columns.Add("soluong", typeof(decimal));
            dtResult.Columns.Add("sobl", typeof(string));
            dtResult.Columns.Add("soct", typeof(string));
            dtResult.Columns.Add("ngayct", typeof(string));
            if (dtNguon != null && dtNguon.Rows.Count > 0)
            {
                Hashtable htTT = new Hashtable();
                Hashtable htBL = new Hashtable();
                // The key joins the grouping fields with "__". It must list the same columns in
                // the same order as keyResult below, or the lookups will miss.
                string key = "";
                for (int i = 0; i < dtNguon.Rows.Count; i++)
                {
                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN) {
                        key = dtNguon.Rows[i]["macls"]?.ToString() + "__"
                        + dtNguon.Rows[i]["tencls"]?.ToString() + "__"
                        + dtNguon.Rows[i]["tendt"]?.ToString() + "__"
                        + dtNguon.Rows[i]["bhyt"]?.ToString() + "__"
                        + dtNguon.Rows[i]["diengiai"]?.ToString() + "__"
                        + dtNguon.Rows[i]["dtbhyt"]?.ToString();
                    }
                    else
                    {
                        key = dtNguon.Rows[i]["mabn"]?.ToString() + "__"
                        + dtNguon.Rows[i]["makb"]?.ToString() + "__"
                        + dtNguon.Rows[i]["hoten"]?.ToString() + "__"
                        + dtNguon.Rows[i]["tuoi"]?.ToString() + "__"
                        + dtNguon.Rows[i]["gtinh"]?.ToString() + "__"
                        + dtNguon.Rows[i]["mathe"]?.ToString() + "__"
                        + dtNguon.Rows[i]["diachi"]?.ToString() + "__"
                        + dtNguon.Rows[i]["tendv"]?.ToString() + "__"
                        + dtNguon.Rows[i]["tendt"]?.ToString();
                    }
                    // Quantity and amount go into one table under the suffixes __SL and __TT;
                    // receipt data goes into a separate table. AddHashTable skips zero values, so
                    // a key whose values are all zero has no entry, and ToDecimal is then given
                    // null.
                    AddHashTable(htTT, key + "__SL", dtNguon.Rows[i]["soluong"]);
                    AddHashTable(htTT, key + "__TT", dtNguon.Rows[i]["bntra"]);
                    AddHashTableSoBL(htBL, key + "__SoBL", dtNguon.Rows[i]["sobl"]);
                    AddHashTableSoBL(htBL, key + "__SoCT", dtNguon.Rows[i]["soct"]);
                    // Every source row must hold a convertible date in ngayct, because
                    // Convert.ToDateTime is applied without a check. The dates are stored as
                    // dd/MM/yyyy text so that repeated dates collapse in the list.
                    AddHashTableSoBL(htBL, key + "__NgayCT", Convert.ToDateTime(dtNguon.Rows[i]["ngayct"]).ToString("dd/MM/yyyy"));

                }
                string keyResult = "";
                // Each distinct row rebuilds its key from its own grouping columns and reads the
                // totals gathered above.
                foreach (DataRow dr in dtResult.Rows)
                {
                    if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
                    {
                        keyResult = dr["macls"]?.ToString() + "__"
                        + dr["tencls"]?.ToString() + "__"
                        + dr["tendt"]?.ToString() + "__"
                        + dr["bhyt"]?.ToString() + "__"
                        + dr["diengiai"]?.ToString() + "__"
                        + dr["dtbhyt"]?.ToString();
                    }
                    else
                    {
                        keyResult = dr["mabn"]?.ToString() + "__"
                        + dr["makb"]?.ToString() + "__"
                        + dr["hoten"]?.ToString() + "__"
                        + dr["tuoi"]?.ToString() + "__"
                        + dr["gtinh"]?.ToString() + "__"
                        + dr["mathe"]?.ToString() + "__"
                        + dr["diachi"]?.ToString() + "__"
                        + dr["tendv"]?.ToString() + "__"
                        + dr["tendt"]?.ToString();
                    }
                    dr["tongtien"] = ToDecimal(htTT[keyResult + "__TT"]);
                    dr["soluong"] = ToDecimal(htTT[keyResult + "__SL"]);
                    // A Hashtable returns null for a key it never stored, which happens when every
                    // source sobl for this key was empty.
                    dr["sobl"] = htBL[keyResult + "__SoBL"];
                    dr["soct"] = htBL[keyResult + "__SoCT"];
                    dr["ngayct"] = htBL[keyResult + "__NgayCT"];
                }

            }
            if (rptFees.TongHopDV.LoaiFormBC == TongHopDV.v_LoaiFormBC.FrmChiTietBN)
            {
                // The source bhyt value is kept under bhyt_init so a computed string column can
                // take the name bhyt. The computed column is placed last.
                dtResult.Columns["bhyt"].ColumnName = "bhyt_init";
                // Shows 'X' only when dtbhyt is 1 or 2 and bhyt_init is 1. For example, dtbhyt 2
                // with bhyt_init 1 gives 'X', and dtbhyt 0 gives an empty string.
                dtResult.Columns.Add("bhyt",typeof(string), "IIF(dtbhyt IN (1,2), IIF(bhyt_init = 1,'X',''), '')");
            }
            if ((rptFees.htThamSo["mabvbh"]?.ToString() ?? "") == "92115" && rptFees.TongHopDV.LoaiFormBC != TongHopDV.v_LoaiFormBC.FrmChiTietBN) {
                BoSungPhongKhamCuoi(dtResult);
            }

            return dtResult;
        }
        /// <summary>
        /// Casts entity to RptFees and stores it in the shared field. It loads charge rows through
        /// GetCPhiBN and CPhiDataTable, then collapses them by patient, visit, service group,
        /// surgery type and unit. Patient pay and insurance pay are summed separately.
        /// </summary>
        public DataTable ExcelTongHopDV(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            dt = GetCPhiBN(rptFees);
            CPhiDataTable(dt);
            // The distinct columns here include tencls and tenloaipt and leave out diachi and
            // tendt, so the key below is built from matching fields.
            DataTable dtResult = dt.DefaultView.ToTable(true, "mabn", "makb", "hoten", "tuoi", "gtinh", "mathe", "tencls", "tenloaipt", "tendv");
            dtResult.Columns.Add("tongthu", typeof(decimal));
            dtResult.Columns.Add("bhytthanh", typeof(decimal));
            dtResult.Columns.Add("soluong", typeof(decimal));
            dtResult.Columns.Add("sobl", typeof(string));
            dtResult.Columns.Add("soct", typeof(string));
            dtResult.Columns.Add("ngayct", typeof(string));
            if (dt != null && dt.Rows.Count > 0)
            {
                Hashtable htTT = new Hashtable();
                Hashtable htBL = new Hashtable();
                string key = "";
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // The key is reset on each row because it is built by appending. It ends with
                    // tenloaipt, matching the order used for keyResult.
                    key = "";
                    key += dt.Rows[i]["mabn"]?.ToString() + "__";
                    key += dt.Rows[i]["makb"]?.ToString() + "__";
                    key += dt.Rows[i]["hoten"]?.ToString() + "__";
                    key += dt.Rows[i]["tuoi"]?.ToString() + "__";
                    key += dt.Rows[i]["gtinh"]?.ToString() + "__";
                    key += dt.Rows[i]["mathe"]?.ToString() + "__";
                    key += dt.Rows[i]["tencls"]?.ToString() + "__";
                    key += dt.Rows[i]["tendv"]?.ToString() + "__";
                    key += dt.Rows[i]["tenloaipt"]?.ToString();

                    AddHashTable(htTT, key + "__SL", dt.Rows[i]["soluong"]);
                    AddHashTable(htTT, key + "__TT", dt.Rows[i]["bntra"]);
                    // The insurance share gets its own suffix __TTBHYT and fills bhytthanh. bntra
                    // fills tongthu.
                    AddHashTable(htTT, key + "__TTBHYT", dt.Rows[i]["bhyttra"]);
                    AddHashTableSoBL(htBL, key + "__SoBL", dt.Rows[i]["sobl"]);
                    AddHashTableSoBL(htBL, key + "__SoCT", dt.Rows[i]["soct"]);
                    AddHashTableSoBL(htBL, key + "__NgayCT", Convert.ToDateTime(dt.Rows[i]["ngayct"]).ToString("dd/MM/yyyy"));

                }
                string keyResult = "";
                foreach (DataRow dr in dtResult.Rows)
                {
                    keyResult = "";
                    keyResult += dr["mabn"]?.ToString() + "__";
                    keyResult += dr["makb"]?.ToString() + "__";
                    keyResult += dr["hoten"]?.ToString() + "__";
                    keyResult += dr["tuoi"]?.ToString() + "__";
                    keyResult += dr["gtinh"]?.ToString() + "__";
                    keyResult += dr["mathe"]?.ToString() + "__";
                    keyResult += dr["tencls"]?.ToString() + "__";
                    keyResult += dr["tendv"]?.ToString() + "__";
                    keyResult += dr["tenloaipt"]?.ToString();
                    dr["soluong"] = ToDecimal(htTT[keyResult + "__SL"]);
                    dr["tongthu"] = ToDecimal(htTT[keyResult + "__TT"]);
                    dr["bhytthanh"] = ToDecimal(htTT[keyResult + "__TTBHYT"]);
                    dr["sobl"] = htBL[keyResult + "__SoBL"];
                    dr["soct"] = htBL[keyResult + "__SoCT"];
                    dr["ngayct"] = htBL[keyResult + "__NgayCT"];
                }

            }
            if ((rptFees.htThamSo["mabvbh"]?.ToString() ?? "") == "92115" && rptFees.TongHopDV.LoaiFormBC != TongHopDV.v_LoaiFormBC.FrmChiTietBN) {
                BoSungPhongKhamCuoi(dtResult);
            }

            return dtResult;
        }
        /// <summary>
        /// Adds value to the running total stored under the key's text; a null key becomes "". The
        /// first value is stored as given; later values are summed through ToDecimal. For example,
        /// 2 then 3 stores 5.
        /// </summary>
        public void AddHashTable(Hashtable ht, object key, object value)
        {
            // Zero amounts are never stored, so a key whose values are all zero stays absent from
            // the table.
            if (ToDecimal(value) != 0)
            {
                if (ht.ContainsKey(key?.ToString() ?? "") == true)
                {
                    ht[key?.ToString() ?? ""] = ToDecimal(ht[key?.ToString() ?? ""]) + ToDecimal(value);
                }
                else
                {
                    ht.Add(key?.ToString() ?? "", value);
                }
            }
        }
        /// <summary>
        /// Appends value to a comma list under key and ignores null or empty values. A value
        /// already present as an item of the stored list is not appended again. For example, "B1" then "B2"
        /// then "B1" gives "B1,B2".
        /// </summary>
        public void AddHashTableSoBL(Hashtable ht, object key, object value)
        {
            if ((value?.ToString() ?? "") != "")
            {
                if (ht.ContainsKey(key?.ToString() ?? "") == true)
                {
                    string val = ht[key?.ToString() ?? ""].ToString();
                    // Matching is exact against each comma-separated item, so "B1" is not treated
                    // as already present in "B10".
                    if (!val.Split(',').Contains(value?.ToString() ?? ""))
                    {
                        ht[key?.ToString() ?? ""] = ht[key?.ToString() ?? ""]?.ToString() + "," + (value?.ToString() ?? "");
                    }
                }
                else
                {
                    ht.Add(key?.ToString() ?? "", value?.ToString() ?? "");
                }
            }
        }
        /// <summary>
        /// Sums collected amounts and receipt counts per patient category (dt.bhyt values 0, 1, 2
        /// and 4) and per unit, filtered by period, receipt type, unit and inpatient or outpatient
        /// status.
        /// </summary>
        public DataTable GetTTDVaTNBKTongHopDV(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            Dictionary<string, string> paramThangKT = new Dictionary<string, string>();

            #region Sql

            sql = " ";
            sql += " SELECT ";
            // dt.bhyt is part of the GROUP BY, so in each result row only one category pair holds
            // a count and sum. The other pairs are 0, and a unit appears once for each category it
            // has.
            sql += "        (case when dt.bhyt = 0 then count(tc.madt) else 0 end) as slthuphi, (case when dt.bhyt = 0 then sum(tc.thucthu) else 0 end) as thuphi, ";
            sql += "        (case when dt.bhyt = 1 then count(tc.madt) else 0 end) as slbhyt, (case when dt.bhyt = 1 then sum(tc.thucthu) else 0 end) as bhyt, ";
            sql += "        (case when dt.bhyt = 2 then count(tc.madt) else 0 end) as sltreem,(case when dt.bhyt = 2 then sum(tc.thucthu) else 0 end) as treem, ";
            sql += "        (case when dt.bhyt = 4 then count(tc.madt) else 0 end) as slksk, (case when dt.bhyt = 4 then sum(tc.thucthu) else 0 end) as ksk, ";
            // slkhac and khac are always zero, typed as numbers so the column set matches the
            // other categories.
            sql += "        to_number('0', '99G999D9S') as slkhac, to_number('0', '99G999D9S') as khac, ";
            sql += "        count(tc.madt) as sltong, sum(tc.thucthu) as tong, dv.tendv ";
            sql += " FROM current.thuchi tc, current.dmdoituong dt, current.dmquyenbl bl, current.dmdonvi dv ";
            // Rows of type 'pttd' are always taken. Rows of type 'pt' are taken only when their
            // soct is a voucher in benhnhanno that is not deleted and is marked paid.
            sql += " WHERE (tc.loai IN ('pttd') OR ";
            sql += "                             ( ";
            sql += "                              tc.loai IN ('pt') AND tc.soct IN (SELECT bnn.soctvp ";
            sql += "                              FROM current.benhnhanno bnn ";
            sql += "                              WHERE bnn.xoa = 0 ";
            #region Thời gian
            // Only the monthly report limits the debt subquery by date. The month-list mode adds
            // no date condition here.
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += " AND bnn.ngayct::date >= :ngaybd AND bnn.ngayct::date <= :ngaykt ";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("bnn.ngayct", "", "");
            }

            #endregion
            sql += "                              AND bnn.dathu = 1  ";
            sql += "                     \t\t\t\t\t\t\t               ) ";
            sql += "                              ) ";
            sql += "        ) ";
            sql += "   AND tc.madt = dt.madt ";
            sql += "   AND tc.madv = dv.madv AND dv.loaidv = 1 ";
            // Adds a machine or zone restriction on tc. columns built by GetSQLInTenmayPhanKhu
            // from xPhankhu.
            sql += OTH.XForms.HosFees.callForm.GetSQLInTenmayPhanKhu(rptFees.xPhankhu, "tc.", true);
            #region Thời gian
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "   AND tc.ngayct::date >= :ngaybd AND tc.ngayct::date <= :ngaykt ";
                    sql += "   AND tc.thangkt = :thangkt AND tc.namkt = :namkt ";
                }
                else
                {
                    // Builds one parameter pair per htThangKT entry. The month is the key's text
                    // before the first '_' and the year is the entry's value. With two entries the
                    // clause reads "((tc.thangkt = :thangkt0 AND tc.namkt = :namkt0) OR
                    // (tc.thangkt = :thangkt1 AND tc.namkt = :namkt1))".
                    int x = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        paramThangKT.Add("thangkt" + x, item.Key.ToString().Split('_')[0]);
                        paramThangKT.Add("namkt" + x, item.Value?.ToString() ?? "");
                        // The last pair gets no trailing OR, so the parentheses close on a
                        // complete condition.
                        if(x == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (tc.thangkt = :thangkt" + x + " AND tc.namkt = :namkt" + x + ") ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = :thangkt" + x + " AND tc.namkt = :namkt" + x + ") OR ";
                        }
                        x++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
            }
            #endregion
            sql += "   AND tc.xoa = 0 ";
            sql += "   AND (tc.khct = bl.kyhieu AND tc.quyen = bl.quyen) ";
            // The receipt type maps to loaibldv 0 or 1. Any other LoaiBL value leaves receipt type
            // unfiltered.
            if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
            {
                sql += " AND tc.loaibldv = 0 ";
            }
            else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
            {
                sql += " AND tc.loaibldv = 1 ";
            }
            // An empty MaDV means all units. The madv parameter is still bound below either way.
            if (rptFees.TongHopDV.MaDV != "")
            {
                sql += " AND tc.madv = :madv ";
            }
            // COALESCE makes a null noitru count as outpatient. Any other NoiTru value keeps both
            // inpatient and outpatient rows.
            if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NgoaiTru)
            {
                sql += " AND COALESCE(tc.noitru,0) = 0 ";
            }
            else if (rptFees.rptCondition.NoiTru == RptCondition.v_NoiTru.NoiTru)
            {
                sql += " AND COALESCE(tc.noitru,0) = 1";
            }
            sql += " GROUP BY dt.bhyt, dv.tendv ";
            sql += " ";
            #endregion

            // All fixed parameters are bound whatever the branch, followed by the generated
            // thangkt and namkt pairs from the month list.
            cmd = new NpgsqlCommand(sql.FDW_SQL(rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add("madv", NpgsqlDbType.Varchar).Value = rptFees.TongHopDV.MaDV;
            cmd.Parameters.Add("ngaybd", NpgsqlDbType.Date).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add("ngaykt", NpgsqlDbType.Date).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.NamKT;
            foreach (KeyValuePair<string, string> item in paramThangKT)
            {
                cmd.Parameters.Add(item.Key, NpgsqlDbType.Varchar).Value = item.Value;
            }
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Returns a copy holding only rows that differ in at least one column value.
        /// CopyToDataTable throws when no rows remain, so an empty input table fails here.
        /// </summary>
        private DataTable RemoveDuplicatesRecords(DataTable dt)
        {
            var Unique = dt.AsEnumerable().Distinct(DataRowComparer.Default);
            DataTable dt2 = Unique.CopyToDataTable();
            return dt2;
        }
        /// <summary>
        /// Looks up a visit's registration unit and room and, through a finished room transfer with
        /// no maba, the receiving unit and room. A missing transfer gives empty strings rather than
        /// nulls. It assigns the shared sql field but uses its own command and adapter on
        /// ClsConnection.conn.
        /// </summary>
        private DataTable GetPhongKhamCuoi(string pMaBN, string pMaKB) {
            sql = " ";
            sql = " ";
            sql += " select        dk.mabn, dk.makb, ";
            sql += "               dk.madv, dk.maphong, dv.tendv, phong.tenphong, ";
            sql += "               coalesce(cp.madvn,'') as madvn, coalesce(cp.mapn,'') as mapn, ";
            sql += "               coalesce(dvnhan.tendv,'') as tendvn, coalesce(phongnhan.tenphong,'') as tenphongn ";
            sql += " from          current.psdangky as dk ";
            sql += " inner join    current.dmdonvi as dv on dk.madv = dv.madv and loaidv = 1 ";
            sql += " inner join    current.dmphong as phong on dk.maphong = phong.maphong ";
            sql += " left join     current.chuyenphong as cp on cp.mabn = dk.mabn and cp.makb = dk.makb ";
            sql += "                                         and coalesce(cp.maba,'') = '' and cp.ketthuc = 1 ";
            sql += " left join     current.dmdonvi as dvnhan on cp.madvn = dvnhan.madv and dvnhan.loaidv = 1 ";
            sql += " left join     current.dmphong as phongnhan on cp.mapn = phongnhan.maphong ";
            sql += " where         dk.mabn = :mabn and dk.makb = :makb  ";
            sql += " ";
            NpgsqlCommand cmd1 = new NpgsqlCommand(sql, ClsConnection.conn);
            cmd1.Parameters.Add("mabn", NpgsqlDbType.Varchar).Value = pMaBN;
            cmd1.Parameters.Add("makb", NpgsqlDbType.Varchar).Value = pMaKB;
            NpgsqlDataAdapter da1 = new NpgsqlDataAdapter();
            da1.SelectCommand = cmd1;
            DataTable dt1 = new DataTable();
            try
            {
                da1.Fill(dt1);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt1;
        }
        /// <summary>
        /// Adds first and last unit and room names to each row, using one query per row. The table
        /// must have mabn, makb and tendv and must not already have the four new columns, or
        /// Columns.Add throws.
        /// </summary>
        private void BoSungPhongKhamCuoi(DataTable dt) {
            if (dt.Rows.Count > 0) {
                dt.Columns.Add("tendv_dau", typeof(string));
                dt.Columns.Add("tendv_cuoi", typeof(string));
                dt.Columns.Add("tenphong_dau", typeof(string));
                dt.Columns.Add("tenphong_cuoi", typeof(string));
                // The ExcelTongHopDV result has no tendt column, so it is added there. The
                // XemChiTietBN result already has one.
                if (!dt.Columns.Contains("tendt")) {
                    dt.Columns.Add("tendt", typeof(string));
                }
                for (int i = 0; i < dt.Rows.Count; i++) {
                    // Only the first returned row is used when a visit has several transfer
                    // matches.
                    DataTable dtPK = GetPhongKhamCuoi(dt.Rows[i]["mabn"]?.ToString() ?? "", dt.Rows[i]["makb"]?.ToString() ?? "");
                    if (dtPK.Rows.Count > 0) {
                        dt.Rows[i]["tendv_dau"] = dtPK.Rows[0]["tendv"]?.ToString() ?? "";
                        // When there is no receiving unit or room, the last value falls back to
                        // the registration value. A visit with no transfer therefore shows the
                        // same first and last names.
                        dt.Rows[i]["tendv_cuoi"] = (dtPK.Rows[0]["tendvn"]?.ToString() ?? "") != "" ? dtPK.Rows[0]["tendvn"]?.ToString() ?? "" : dtPK.Rows[0]["tendv"]?.ToString() ?? "";
                        dt.Rows[i]["tenphong_dau"] = dtPK.Rows[0]["tenphong"]?.ToString() ?? "";
                        dt.Rows[i]["tenphong_cuoi"] = (dtPK.Rows[0]["tenphongn"]?.ToString() ?? "") != "" ? dtPK.Rows[0]["tenphongn"]?.ToString() ?? "" : dtPK.Rows[0]["tenphong"]?.ToString() ?? "";
                    }
                    else {
                        // With no matching registration row, the row's own tendv fills both unit
                        // columns and both room columns get the fixed text "(Nội trú)".
                        dt.Rows[i]["tendv_dau"] = dt.Rows[i]["tendv"]?.ToString() ?? "";
                        dt.Rows[i]["tendv_cuoi"] = dt.Rows[i]["tendv"]?.ToString() ?? "";
                        dt.Rows[i]["tenphong_dau"] = "(Nội trú)";
                        dt.Rows[i]["tenphong_cuoi"] = "(Nội trú)";
                    }
                }
            }
        }
        /// <summary>
        /// Sums visits and amounts per specialty for clinic charges (kho 'KB'). Service-type orders
        /// (dichvu not 0) count only the difference, soluong times chenhlech, not the full thanhtien.
        /// </summary>
        public DataTable BangKeTienCK(IEntity entity)
        {
            // Casts entity to RptFees, stores it in the shared field and fills the shared dt with
            // one row per specialty code, ordered by code.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();
            Dictionary<string, string> paramThangKT = new Dictionary<string, string>();
            #region Xây dựng Sql
            sql = "";
            sql += " SELECT DISTINCT   ls.macls as mack, dm.tencls as tenck, ";
            sql += "                   SUM (ls.soluong) as soluot, ";
            sql += "                   SUM (CASE WHEN ls.dichvu = 0 THEN ls.thanhtien ELSE ls.soluong*ls.chenhlech END) as thanhtien ";
            sql += " FROM      current.chidinhcls AS ls, current.dmcls AS dm, current.psdangky AS dk ";
            sql += " WHERE     ls.macls = dm.macls ";
            sql += "   AND     dm.kho = 'KB' ";
            sql += "   AND     ls.xoa = 0 ";
            // When the dathutienck setting is "0", only paid orders count. Any other value,
            // including a missing setting, counts unpaid orders too.
            if ((rptFees.htThamSo["dathutienck"]?.ToString() ?? "") == "0")
            {
                sql += " AND   ls.dathu = 1 ";
            }
            // The join to psdangky lets the period filter check both the registration date and the
            // order date.
            sql += "   AND dk.mabn = ls.mabn AND dk.makb = ls.makb ";
            #region Thời gian
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "   AND dk.ngaydk::date >= :ngaybd ";
                    sql += "   AND dk.ngaydk::date <= :ngaykt ";
                    sql += "   AND ls.ngaykcb::date >= :ngaybd ";
                    sql += "   AND ls.ngaykcb::date <= :ngaykt ";
                    sql += "   AND ls.thangkt = :thangkt ";
                    sql += "   AND ls.namkt = :namkt ";
                }
                else
                {
                    // In month-list mode only the order's thangkt and namkt are checked, and the
                    // registration date is not limited. This builds the same OR clause as in
                    // GetTTDVaTNBKTongHopDV.
                    int x = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
                    {
                        paramThangKT.Add("thangkt" + x, item.Key.ToString().Split('_')[0]);
                        paramThangKT.Add("namkt" + x, item.Value?.ToString() ?? "");
                        if (x == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (ls.thangkt = :thangkt" + x + " AND ls.namkt = :namkt" + x + ") ";
                        }
                        else
                        {
                            sql += " (ls.thangkt = :thangkt" + x + " AND ls.namkt = :namkt" + x + ") OR ";
                        }
                        x++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                // With the login-based period, CreateSQLTimeBC builds separate conditions for the
                // registration date and for the order's date, month and year.
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "", "");
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("ls.ngaykcb", "ls.thangkt", "ls.namkt");
            }
            #endregion
            sql += " GROUP BY  ls.macls, dm.tencls ";
            sql += " ORDER BY  ls.macls ";

            #endregion
            // The ngaybd, ngaykt, thangkt and namkt parameters are always bound, even in branches
            // whose SQL does not use them.
            cmd = new NpgsqlCommand(sql.FDW_SQL(rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add("ngaybd", NpgsqlDbType.Date).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add("ngaykt", NpgsqlDbType.Date).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.ThangKT;
            cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.NamKT;
            foreach (KeyValuePair<string, string> item in paramThangKT)
            {
                cmd.Parameters.Add(item.Key, NpgsqlDbType.Varchar).Value = item.Value;
            }
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        #endregion
    }
}
