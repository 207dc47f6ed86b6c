#region System
//----
using System;
using System.Data;
//----
using Npgsql;
using NpgsqlTypes;
//----
using OTH.Entity;
using OTH.Common;
//----
using HosFees.DataAccessV2;
//----
using LibraryApp;
using System.Collections;
#endregion

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        /// <summary>
        /// Applies five fixed corrections in one round trip: three set soluong on single
        /// current.chidinhcls rows, and one pair renames a voucher number in current.thuchi and in
        /// the current.chidinhcls rows that point to it. The rptFees field is assigned from entity,
        /// but the SQL takes no values from it.
        /// </summary>
        public void CapNhatUngBuouThang12(IEntity entity)
        {
            // The cast throws InvalidCastException if entity is not a
            // HosFees.DataAccessV2.RptFees. Every method below that takes an IEntity starts with
            // the same cast.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            string strSql = "";
            // Each WHERE pins one row by exact key values and also requires soluong = 0. Once a
            // statement has run, its row no longer matches, so running the batch again changes
            // nothing.
            strSql += " update    current.chidinhcls set soluong = 1  ";
            strSql += " where     mabn = '2013036528' and makb = '1312002053' and maba = '010074' ";
            strSql += "   and     soctvp = 'VP2..03684/12' and xoa = 0 and soluong = 0 ";
            strSql += "   and     thangkt = '12' and namkt = '2013' and macls = 'NG18' and thanhtien = 35000; ";
            strSql += " ";
            strSql += " update    current.chidinhcls set soluong = 2  ";
            strSql += " where     mabn = '2013034814' and makb = '1311005743' and maba = '009670' ";
            strSql += "   and     soctvp = 'VP2..01433/12' and xoa = 0 and soluong = 0 ";
            strSql += "   and     thangkt = '12' and namkt = '2013' and macls = 'NG18' and thanhtien = 70000; ";
            strSql += " ";
            // This statement and the next must stay together. The first renames soct in
            // current.thuchi, and the second gives the matching current.chidinhcls rows the same
            // new soctvp. After both run, neither WHERE matches the old value 'IT9.00001/12' any
            // more.
            strSql += " update    current.thuchi set soct = 'IT9.00001_T12_0/12' ";
            strSql += " where     mabn = '2013035940' and makb = '1312000003' and soct = 'IT9.00001/12' ";
            strSql += "   and     thangkt = '12' and namkt = '2013' and xoa = 0 ";
            strSql += "   and     sobl = '0085306' and khct = 'AA/2012' and loai = 'ttu';";
            strSql += " update    current.chidinhcls set soctvp = 'IT9.00001_T12_0/12' ";
            strSql += " where     mabn = '2013035940' and makb = '1312000003' and soctvp = 'IT9.00001/12'";
            strSql += "   and     thangkt = '12' and namkt = '2013' and xoa = 0 ";
            strSql += "   and     macls = 'SI29' and  thanhtien = 35000;";
            strSql += " ";
            strSql += " update    current.chidinhcls set soluong = 1  ";
            strSql += " where     mabn = '2013037443' and makb = '1312003216' and maba = '010222' ";
            strSql += "   and     soctvp = 'IT9..04463/12' and xoa = 0 and soluong = 0 ";
            strSql += "   and     thangkt = '12' and namkt = '2013' and macls = 'NG18' and thanhtien = 35000; ";
            strSql += " ";
            // All statements are sent as one semicolon-separated command on ClsConnection.conn,
            // not on the conn field that the report methods use.
            NpgsqlCommand cmd = new NpgsqlCommand(strSql, ClsConnection.conn);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }
        }
        /// <summary>
        /// Builds the ledger for rows in current.benhnhanno. vForm picks the listing: XoaGhiNo
        /// lists rows with xoa = 1 by ngayxoa, and GhiNo lists rows with xoa = 0 by ngaydk. The
        /// time filter, the account filter and the parameters are added on top of that choice, and
        /// the filled table is returned.
        /// </summary>
        public DataTable BKBenhNhanNo(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            // dt and sql are fields shared by every method in this class, so each call resets them
            // before building its own query.
            dt = new DataTable();
            sql = "";

            // This branch takes the account from taikhoanxoa. It uses an inner join to
            // current.dmnhanvien to produce hoten, so a row whose taikhoanxoa has no match in
            // dmnhanvien is left out of the result.
            if (rptFees.BenhNhanNo.vForm == BenhNhanNo.v_Form.XoaGhiNo)
            {
                sql += " SELECT    bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, nv.holot || ' ' || nv.ten as hoten, bnn.taikhoanxoa as taikhoan, ";
                sql += "           bnn.madt, dt.tendt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk, ";
                sql += "           CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'ngay' ELSE '' END AS dvtuoi,";
                sql += "           bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,";
                // tuyenbn is empty when dt.bhyt is 0, 3 or 4. Otherwise it is 'Cùng tuyến' when
                // bnn.tuyen = 0, and 'Trái tuyến' for any other tuyen.
                sql += "           (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn, ";
                sql += "           bnn.tongps, bnn.ptthu, bnn.tongno as bntra, ";
                sql += "           bnn.dathu, 'Bệnh nhân ngoại trú' as loaibn, ";
                sql += "           bnn.ngaydk as ngayno ";
                sql += " FROM  current.benhnhanno bnn, ";
                sql += "       current.dmbenhnhan bn, ";
                sql += "       current.dmdoituong dt, ";
                sql += "       current.dmnhanvien nv ";
                sql += " WHERE bn.mabn = bnn.mabn ";
                sql += "   AND bnn.taikhoanxoa = nv.taikhoan ";
                sql += "   AND bnn.madt = dt.madt ";

                // There are two ways to filter by time. When UseTimeBCByLogin is false, the filter
                // is built here from LoaiBC. Otherwise CreateSQLTimeBC writes the whole predicate
                // from the condition object.
                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
                {
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        // In monthly mode this branch filters only on the ngayxoa date range.
                        // Unlike the GhiNo branch, it adds no thangkt or namkt test.
                        sql += "   AND bnn.ngayxoa::date >= :ngaybd ";
                        sql += "   AND bnn.ngayxoa::date <= :ngaykt ";
                    }
                    else
                    {
                        // Each htThangKT entry becomes one bracketed month-and-year test, and the
                        // tests are joined by OR. The last entry is found by comparing index with
                        // Count - 1, so it gets no trailing OR. For example, key "11_a" with value
                        // "2013" and key "12_b" with value "2013" give ( (month '11', year '2013')
                        // OR (month '12', year '2013') ).
                        int index = 0;
                        sql += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (index == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                // The month is the part of the key before its first '_', and the
                                // year is the entry's value. Both are compared as text with
                                // to_char, so they must match its 'MM' and 'YYYY' form: "03"
                                // matches, "3" does not.
                                sql += " (to_char(bnn.ngayxoa,'MM') = '" + d.Key.ToString().Split('_')[0] + "' AND to_char(bnn.ngayxoa,'YYYY')  = '" + d.Value + "') ";
                            }
                            else
                            {
                                sql += " (to_char(bnn.ngayxoa,'MM')  = '" + d.Key.ToString().Split('_')[0] + "' AND to_char(bnn.ngayxoa,'YYYY') = '" + d.Value + "') OR ";
                            }
                            index++;
                        }
                        sql += "   )";
                    }
                }
                else
                {
                    // The first argument is the date column. This branch passes empty strings for
                    // the month and year columns because benhnhanno is filtered here by ngayxoa
                    // alone.
                    sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("bnn.ngayxoa", "", "");
                }

                // Only rows with xoa = 1 are listed here; the GhiNo branch lists rows with xoa =
                // 0.
                sql += "   AND bnn.xoa = 1 ";
                // An empty TaiKhoan means no account filter. This matches the leading "---Tất
                // cả---" row that GetNhanVienBNNo puts first with taikhoan "". A null TaiKhoan is
                // not equal to "", so it adds the filter and then binds as "" through the ??
                // below.
                if (rptFees.BenhNhanNo.TaiKhoan != "")
                {
                    sql += " AND bnn.taikhoanxoa = :taikhoan";
                }
                sql += " ORDER BY bnn.ngaydk ";
            }
            else if (rptFees.BenhNhanNo.vForm == BenhNhanNo.v_Form.GhiNo)
            {
                // The GhiNo listing takes the account from taikhoanghi and does not join
                // dmnhanvien, so it has no hoten column. It also adds a dathubn flag.
                sql += " SELECT    bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, bnn.taikhoanghi as taikhoan, ";
                sql += "           bnn.madt, dt.tendt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.ngaydk, ";
                sql += "           CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS dvtuoi,";
                sql += "           bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,";
                sql += "           (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn, ";
                sql += "           bnn.tongps, bnn.ptthu, bnn.tongno as bntra, ";
                sql += "           bnn.dathu, 'Bệnh nhân ngoại trú' as loaibn, ";
                sql += "           bnn.ngaydk as ngayno,  ";
                // dathubn is 'X' only when dathu = 1; any other value, including NULL, gives ''.
                sql += "           CASE WHEN bnn.dathu = 1 THEN 'X' ELSE '' END AS dathubn ";
                sql += " FROM  current.benhnhanno bnn, ";
                sql += "       current.dmbenhnhan bn, ";
                sql += "       current.dmdoituong dt ";
                sql += " WHERE bn.mabn = bnn.mabn ";
                sql += "   AND bnn.madt = dt.madt ";

                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
                {
                    if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                    {
                        // In monthly mode this branch requires both the ngaydk date range and an
                        // exact thangkt and namkt match, so a row must satisfy both to appear.
                        sql += "   AND bnn.ngaydk::date >= :ngaybd ";
                        sql += "   AND bnn.ngaydk::date <= :ngaykt ";
                        sql += "   AND bnn.thangkt = :thangkt ";
                        sql += "   AND bnn.namkt = :namkt ";
                    }
                    else
                    {
                        int index = 0;
                        sql += " AND (";
                        foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                        {
                            if (index == rptFees.rptCondition.htThangKT.Count - 1)
                            {
                                // Here the month from the key and the year from the value are
                                // compared directly with the stored thangkt and namkt text
                                // columns, not taken from a date.
                                sql += " (bnn.thangkt = '" + d.Key.ToString().Split('_')[0] + "' AND bnn.namkt = '" + d.Value + "') ";
                            }
                            else
                            {
                                sql += " (bnn.thangkt = '" + d.Key.ToString().Split('_')[0] + "' AND bnn.namkt = '" + d.Value + "') OR ";
                            }
                            index++;
                        }
                        sql += "   )";
                    }
                }
                else
                {
                    // GhiNo passes all three columns to CreateSQLTimeBC: the date column, then the
                    // month column, then the year column.
                    sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("bnn.ngaydk", "bnn.thangkt", "bnn.namkt");
                }

                // Only rows with xoa = 0 are listed here.
                sql += "   AND bnn.xoa = 0 ";
                if (rptFees.BenhNhanNo.TaiKhoan != "")
                {
                    sql += " AND bnn.taikhoanghi = :taikhoan";
                }
                sql += " ORDER BY bnn.ngaydk ";
            }

            // The built text is passed through ClsCurrentTable.FDW_SQL together with ThangKT_FDW
            // before the command is created. All five parameters are added whether or not the
            // chosen branch uses them; XoaGhiNo, for example, never refers to :thangkt or :namkt.
            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangLV;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamLV;
            // The ?? turns a null TaiKhoan into "" so the parameter always has a string value.
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = rptFees.BenhNhanNo.TaiKhoan ?? "";
            // A new adapter is created and stored in the shared da field. BKNhatKyXoaCT and
            // BKTamUngMatPhieu reuse that field without creating their own.
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }
            return dt;
        }
        /// <summary>
        /// Returns the accounts found in current.benhnhanno for the vForm in use, to fill an
        /// account picker. A leading "all" row is added on top.
        /// </summary>
        public DataTable GetNhanVienBNNo(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            dt = new DataTable();
            sql = "";

            if (rptFees.BenhNhanNo.vForm == BenhNhanNo.v_Form.XoaGhiNo)
            {
                // Accounts are trimmed with btrim and lowercased, and DISTINCT then folds variants
                // such as " Abc" and "abc" into one row. The join to dmnhanvien uses the trimmed
                // value but not the lowercased one.
                sql += " SELECT DISTINCT LOWER(btrim(bnn.taikhoanxoa,' ')) as taikhoan, (nv.holot || ' ' || nv.ten) AS hoten ";
                sql += " FROM      current.benhnhanno bnn ";
                // The LEFT JOIN keeps accounts that have no matching dmnhanvien row. For those,
                // hoten is NULL, because concatenating with NULL yields NULL in PostgreSQL.
                sql += " LEFT JOIN current.dmnhanvien nv ON btrim(bnn.taikhoanxoa,' ')= nv.taikhoan";
                sql += " WHERE  bnn.xoa = 1 ";
            }
            else
            {
                sql += " SELECT DISTINCT LOWER(btrim(bnn.taikhoanghi,' ')) as taikhoan, (nv.holot || ' ' || nv.ten) AS hoten ";
                sql += " FROM      current.benhnhanno bnn ";
                sql += " LEFT JOIN current.dmnhanvien nv ON btrim(bnn.taikhoanghi,' ')= nv.taikhoan";
                sql += " WHERE  bnn.xoa = 0 ";
            }
            // Rows are sorted by the output alias taikhoan, which is the lowercased account.
            sql += " ORDER BY taikhoan";

            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
                if (dt != null && dt.Rows.Count >= 0)
                {
                    // A placeholder row with taikhoan "" and hoten "---Tất cả---" is put at index
                    // 0, ahead of the sorted accounts. Callers pass "" back as TaiKhoan to mean no
                    // account filter.
                    DataRow dr = dt.NewRow();
                    dr["taikhoan"] = "";
                    dr["hoten"] = "---Tất cả---";
                    dt.Rows.InsertAt(dr, 0);
                    // AcceptChanges marks the inserted row as unchanged, so the table has no
                    // pending changes.
                    dt.AcceptChanges();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }
            return dt;
        }
        /// <summary>
        /// Lists current.thuchi rows with xoa = 1. The listing is filtered by ngayxoa or by
        /// accounting month, optionally by tc.taikhoan, and optionally by the kind of document
        /// chosen in vLoaiXoaCT.
        /// </summary>
        public DataTable BKNhatKyXoaCT(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            dt = new DataTable();
            sql = "";

            sql += " SELECT        tc.mabn, tc.makb, ";
            // For loai 'pc' or 'pct' the name comes from nguoinhan; for every other loai it comes
            // from nguoigiao.
            sql += "               CASE WHEN tc.loai IN ('pc','pct') THEN tc.nguoinhan ELSE tc.nguoigiao END AS hoten, ";
            sql += "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END as tuoi, ";
            sql += "               tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, ";
            sql += "               tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, tc.thucthu, ";
            sql += "               (tc.quyen || '-' || tc.khct) as quyenbl, ";
            // ptthu becomes NULL when it is 100 or 0, and text otherwise. For example, 80.4 is
            // rounded to 80 and shown as '80%'.
            sql += "               CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu, ";
            sql += "               bn.diachi, tc.noitru, tc.ngayxoa, (nv.holot ||' '|| nv.ten) as taikhoanxoa, ";
            sql += "               tc.khct_hddt, tc.quyen_hddt, tc.sobl_hddt ";
            // All four lookups are LEFT JOINs, so a thuchi row still appears when its patient,
            // madt, madv or account has no match. The looked-up columns are then NULL.
            sql += " FROM      current.thuchi AS tc ";
            sql += " LEFT JOIN current.dmbenhnhan AS bn    ON  bn.mabn = tc.mabn ";
            sql += " LEFT JOIN current.dmdoituong AS dt    ON  dt.madt = tc.madt ";
            sql += " LEFT JOIN current.dmdonvi AS dv       ON  dv.madv = tc.madv ";
            sql += " LEFT JOIN current.dmnhanvien AS nv    ON  nv.taikhoan = tc.taikhoan ";
            sql += " WHERE         tc.xoa = 1 ";

            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "   AND     tc.ngayxoa::date >= :ngaybd ";
                    sql += "   AND     tc.ngayxoa::date <= :ngaykt ";
                    // In monthly mode the ngayxoa range and an exact thangkt and namkt match must
                    // both hold.
                    sql += "   AND     tc.thangkt = :thangkt ";
                    sql += "   AND     tc.namkt = :namkt ";
                }
                else
                {
                    int index = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                    {
                        if (index == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (tc.thangkt = '" + d.Key.ToString().Split('_')[0] + "' AND tc.namkt   = '" + d.Value + "') ";
                        }
                        else
                        {
                            sql += " (tc.thangkt = '" + d.Key.ToString().Split('_')[0] + "' AND tc.namkt  = '" + d.Value + "') OR ";
                        }
                        index++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayxoa", "tc.thangkt", "tc.namkt");
            }

            // As in BKBenhNhanNo, an empty TaiKhoan leaves the account unfiltered.
            if (rptFees.NhatKyXoaCT.TaiKhoan != "")
            {
                sql += " AND   tc.taikhoan = :taikhoan ";
            }

            // Each vLoaiXoaCT value maps to a fixed set of loai codes: PhieuChi gives pc and pct;
            // PhieuThu gives pt, ttu, pttd and ttd; TamUng gives tu. Any other value adds no loai
            // filter.
            if (rptFees.NhatKyXoaCT.vLoaiXoaCT == NhatKyXoaCT.v_LoaiXoaCT.PhieuChi)
            {
                sql += " AND   tc.loai IN ('pc','pct') ";
            }
            else if (rptFees.NhatKyXoaCT.vLoaiXoaCT == NhatKyXoaCT.v_LoaiXoaCT.PhieuThu)
            {
                sql += " AND   tc.loai IN ('pt', 'ttu', 'pttd', 'ttd') ";
            }
            else if (rptFees.NhatKyXoaCT.vLoaiXoaCT == NhatKyXoaCT.v_LoaiXoaCT.TamUng)
            {
                sql += " AND   tc.loai IN ('tu') ";
            }

            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangLV;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamLV;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = rptFees.NhatKyXoaCT.TaiKhoan ?? "";
            // No adapter is created here; the one already in the da field is reused. da must
            // therefore have been assigned before this method runs, for example by BKBenhNhanNo or
            // GetNhanVienBNNo.
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }

            return dt;
        }

        /// <summary>
        /// Lists current.thuchi rows with loai 'tu' that are not deleted (xoa = 0) and have a
        /// non-empty thangmp. The filter works on ngaymp, thangmp and nammp in place of the
        /// deletion columns.
        /// </summary>
        public DataTable BKTamUngMatPhieu(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            dt = new DataTable();
            sql = "";

            sql += " SELECT        tc.mabn, tc.makb, ";
            sql += "               CASE WHEN tc.loai IN ('pc','pct') THEN tc.nguoinhan ELSE tc.nguoigiao END AS hoten, ";
            sql += "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END as tuoi, ";
            sql += "               tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, ";
            sql += "               tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, tc.tenmay, tc.thucthu, ";
            sql += "               (tc.quyen || '-' || tc.khct) as quyenbl, ";
            sql += "               CASE WHEN tc.ptthu = 100 OR tc.ptthu = 0 THEN NULL ELSE ROUND(tc.ptthu,0)||'%'  END as ptthu, ";
            // ngaymp is aliased to ngayxoa, so the output names match BKNhatKyXoaCT's output
            // except for the three _hddt columns, which are not selected here.
            sql += "               bn.diachi, tc.noitru, tc.ngaymp AS ngayxoa, (nv.holot ||' '|| nv.ten) as taikhoanxoa ";
            sql += " FROM      current.thuchi AS tc ";
            sql += " LEFT JOIN current.dmbenhnhan AS bn    ON  bn.mabn = tc.mabn ";
            sql += " LEFT JOIN current.dmdoituong AS dt    ON  dt.madt = tc.madt ";
            sql += " LEFT JOIN current.dmdonvi AS dv       ON  dv.madv = tc.madv ";
            sql += " LEFT JOIN current.dmnhanvien AS nv    ON  nv.taikhoan = tc.taikhoan ";
            sql += " WHERE         tc.xoa = 0 ";
            // COALESCE turns a NULL thangmp into '', so a NULL and an empty string are both
            // excluded.
            sql += "       AND     COALESCE(tc.thangmp,'') <> '' ";

            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
            {
                if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
                {
                    sql += "   AND     tc.ngaymp::date >= :ngaybd ";
                    sql += "   AND     tc.ngaymp::date <= :ngaykt ";
                    // The shared :thangkt and :namkt parameters are bound here to thangmp and
                    // nammp, not to thangkt and namkt.
                    sql += "   AND     tc.thangmp = :thangkt ";
                    sql += "   AND     tc.nammp = :namkt ";
                }
                else
                {
                    int index = 0;
                    sql += " AND (";
                    foreach (DictionaryEntry d in rptFees.rptCondition.htThangKT)
                    {
                        if (index == rptFees.rptCondition.htThangKT.Count - 1)
                        {
                            sql += " (tc.thangmp = '" + d.Key.ToString().Split('_')[0] + "' AND tc.nammp   = '" + d.Value + "') ";
                        }
                        else
                        {
                            sql += " (tc.thangmp = '" + d.Key.ToString().Split('_')[0] + "' AND tc.nammp  = '" + d.Value + "') OR ";
                        }
                        index++;
                    }
                    sql += "   )";
                }
            }
            else
            {
                sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngaymp", "tc.thangmp", "tc.nammp");
            }

            // Only loai 'tu' is listed, whatever the other conditions are.
            sql += " AND   tc.loai IN ('tu') ";

            cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangLV;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamLV;
            // Unlike the other reports, this one adds no taikhoan parameter. It reuses the adapter
            // in da without creating one, so da must already be set.
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {

            }

            return dt;
        }
        /// <summary>
        /// Builds a new table with the same column names and data types as dtNguon and the same row
        /// values. A null dtNguon gives an empty table with no columns. The result is also stored
        /// in the shared dt field.
        /// </summary>
        public DataTable CopyDataTable(DataTable dtNguon)
        {
            dt = new DataTable();

            if (dtNguon != null)
            {
                #region "Định nghĩa Columns"

                for (int i = 0; i < dtNguon.Columns.Count; i++)
                {
                    // Only each column's name and DataType are copied. Keys, defaults, expressions
                    // and constraints of the source are not carried over.
                    dt.Columns.Add(dtNguon.Columns[i].ColumnName, dtNguon.Columns[i].DataType);
                }

                #endregion

                #region "Định nghĩa Rows"

                foreach (DataRow dr in dtNguon.Rows)
                {
                    // Rows.Add(ItemArray) adds new rows whose values are copied from the source
                    // row. Each new row is in Added state, whatever state the source row was in.
                    dt.Rows.Add(dr.ItemArray);
                }

                #endregion
            }

            return dt;
        }
        /// <summary>
        /// Caps thucthuct at thucthu for active 'pt' and 'ttu' rows in current.thuchi within the
        /// report period. A LIMIT 1 probe runs first, so the UPDATE is sent only when at least one
        /// row would change.
        /// </summary>
        public void CapNhat_ThucThuCT_ThuChi(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            string strSql = "";
            strSql += " SELECT    makb ";
            strSql += " FROM      current.thuchi ";
            // The probe and the UPDATE below use the same WHERE conditions. They must be kept
            // identical, or the probe can approve an update that touches different rows.
            strSql += " WHERE     thucthuct > thucthu ";
            strSql += "   AND     xoa = 0 ";
            strSql += "   AND     loai IN ('pt','ttu') ";

            // When UseTimeBCByLogin is false the period is the ThangLV and NamLV pair. Otherwise
            // CreateSQLTimeBC builds it, with an empty date column because only the month and year
            // columns are used.
            if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
                strSql += "   AND     thangkt = :thangkt AND namkt = :namkt ";
            else
                strSql += "   AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "thangkt", "namkt") + ") ";
            // LIMIT 1 returns at most one makb; the probe only needs to know whether any row
            // exists.
            strSql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(strSql, conn);
            cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.ThangLV;
            cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.NamLV;
            object obj = cmd.ExecuteScalar();
            // When no row is found, ExecuteScalar returns null, which counts as "" here and skips
            // the update.
            if ((obj != null ? obj.ToString() : "") != "")
            {
                try
                {
                    strSql = "";
                    strSql += " UPDATE    current.thuchi SET ";
                    // For example, thucthuct 120000 with thucthu 100000 becomes 100000. Rows where
                    // thucthuct is already at or below thucthu are untouched.
                    strSql += "           thucthuct = thucthu ";
                    strSql += " WHERE     thucthuct > thucthu ";
                    strSql += "   AND     xoa = 0 ";
                    strSql += "   AND     loai IN ('pt','ttu') ";

                    if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
                        strSql += "   AND     thangkt = :thangkt AND namkt = :namkt ";
                    else
                        strSql += "   AND (" + rptFees.rptCondition.CreateSQLTimeBC("", "thangkt", "namkt") + ") ";

                    cmd = new NpgsqlCommand(strSql, conn);
                    cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.ThangLV;
                    cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.NamLV;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {

                }
            }



        }
        /// <summary>
        /// Inserts a current.system row for SystemHT.TenTS only when htThamSo does not already hold
        /// that name. htThamSo is not updated here, so calling again with the same in-memory
        /// dictionary inserts the name again.
        /// </summary>
        public void AddThamSoHT(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            // The existence check uses the htThamSo dictionary held in memory, not the database.
            // It is only as current as that dictionary was when it was loaded.
            if (!rptFees.htThamSo.ContainsKey(rptFees.SystemHT.TenTS))
            {
                #region "Thêm mới"

                sql = " ";
                sql += " INSERT INTO   current.system ";
                sql += "               (id, tents, diengiai, giatri, loai, module) ";
                // The new id is computed inside the same INSERT as the current max(id) + 1. For
                // example, with ids 1 to 40 the new row gets 41.
                sql += " VALUES        ((select max(id) + 1 from current.system), :tents, :diengiai, :giatri, :loai, :module) ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add("tents", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.TenTS;
                cmd.Parameters.Add("diengiai", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.DienGiai;
                cmd.Parameters.Add("giatri", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.GiaTri;
                cmd.Parameters.Add("loai", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.Loai;
                cmd.Parameters.Add("module", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.Module;

                try
                {
                    // ExecuteScalar is used to run the INSERT; its return value is ignored.
                    cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                #endregion
            }
        }
        /// <summary>
        /// Updates the description of every current.system row with this name. It runs only when
        /// the name is in htThamSo.
        /// </summary>
        public void CapNhatDienGiaiThamSoHT(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            // This is the same in-memory htThamSo check as in AddThamSoHT, inverted so that only
            // names already present are updated.
            if (rptFees.htThamSo.ContainsKey(rptFees.SystemHT.TenTS))
            {
                #region "Sửa"

                sql = " ";
                sql += " UPDATE    current.system ";
                sql += " SET       diengiai = :diengiai ";
                // The match is on tents alone, so if several rows share the name, all of them get
                // the new diengiai.
                sql += " WHERE     tents = :tents ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add("tents", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.TenTS;
                cmd.Parameters.Add("diengiai", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.DienGiai;

                try
                {
                    cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                #endregion
            }
        }
        /// <summary>
        /// Deletes every current.system row with this name. It runs only when the name is in
        /// htThamSo.
        /// </summary>
        public void XoaThamSoHT(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            if (rptFees.htThamSo.ContainsKey(rptFees.SystemHT.TenTS))
            {
                #region "Xóa"

                sql = " ";
                sql += " DELETE FROM current.system ";
                // The match is on tents alone, so every row with that name is deleted.
                sql += " WHERE     tents = :tents ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add("tents", NpgsqlDbType.Varchar).Value = rptFees.SystemHT.TenTS;

                try
                {
                    cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                #endregion
            }
        }
        /// <summary>
        /// Runs only when the hdthudichvu setting is "4". It copies soctvp into an empty soctvphd
        /// for non-deleted current.chidinhcls rows in the period that pass the bhyt test, after a
        /// LIMIT 1 probe confirms that at least one such row exists.
        /// </summary>
        public void CapNhat_HDTHUDICHVU4(IEntity entity)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            // For any other setting value, the method returns without querying.
            if (ClsThamSo.GetThamSo("hdthudichvu") == "4")
            {
                string strSql = "";
                strSql += " SELECT cd.mabn ";
                strSql += " FROM current.chidinhcls as cd,";
                strSql += "      current.dmdoituong as dt";
                strSql += " WHERE 	cd.xoa = 0";
                // soctvp must be set, and soctvphd must be NULL or ''. After the update copies
                // soctvp into soctvphd, these rows no longer match, so running the method again
                // does nothing to them.
                strSql += "     AND   cd.soctvp <> '' AND coalesce(cd.soctvphd,'') = ''";
                strSql += "     AND   cd.madt = dt.madt";
                // A row qualifies when its dmdoituong bhyt is 0 or 4, or when that bhyt is 1 or 2
                // and the row's own cd.bhyt is 0. For example, madt with bhyt 2 and cd.bhyt 1 is
                // skipped.
                strSql += "     AND   (dt.bhyt in (0,4) OR (dt.bhyt in (1,2) AND cd.bhyt = 0))";

                if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
                    strSql += "     AND   cd.thangkt = :thangkt AND cd.namkt = :namkt";
                else
                    strSql += " AND  (" + rptFees.rptCondition.CreateSQLTimeBC("", "cd.thangkt", "cd.namkt") + ")";
                strSql += " LIMIT 1";

                // This probe and the update both run on ClsConnection.conn, not on the conn field
                // that the reports use.
                cmd = new NpgsqlCommand(strSql, ClsConnection.conn);
                cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.ThangLV;
                cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.NamLV;
                object obj = cmd.ExecuteScalar();

                if ((obj != null ? obj.ToString() : "") != "")
                {
                    strSql = "";
                    // UPDATE ... FROM joins dmdoituong in PostgreSQL form. Its WHERE repeats the
                    // probe's conditions so that the same rows are changed.
                    strSql += " UPDATE    current.chidinhcls AS cd SET soctvphd = soctvp";
                    strSql += " FROM      current.dmdoituong as dt";
                    strSql += " WHERE 	cd.xoa = 0";
                    strSql += "     AND   cd.soctvp <> '' AND coalesce(cd.soctvphd,'') = ''";
                    strSql += "     AND   cd.madt = dt.madt";
                    strSql += "     AND   (dt.bhyt in (0,4) OR (dt.bhyt in (1,2) AND cd.bhyt = 0))";

                    if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() == true)
                        strSql += "     AND   cd.thangkt = :thangkt AND cd.namkt = :namkt";
                    else
                        strSql += " AND  (" + rptFees.rptCondition.CreateSQLTimeBC("", "cd.thangkt", "cd.namkt") + ")";

                    cmd = new NpgsqlCommand(strSql, ClsConnection.conn);
                    cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.ThangLV;
                    cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = rptFees.rptCondition.NamLV;
                    try
                    {
                        // ExecuteScalar runs the UPDATE here; its result is not read.
                        cmd.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }
    }
}
