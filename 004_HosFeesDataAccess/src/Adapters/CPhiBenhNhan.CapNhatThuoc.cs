/*
 * Marks a patient's fee rows as billed against one receipt number, clears those marks, and
 * soft-deletes the receipt itself, all by building PostgreSQL UPDATE text and running it on the
 * shared connection inside the caller's transaction. Each method casts the entity into the shared
 * field cphibenhnhan, binds ChungTuV2.SoCT as the receipt number and picks the visit code and
 * inpatient flag from V_frm. CapNhatThuoc and XoaThuoc stamp or clear drug rows in pshdxn and then
 * recompute dathu on chungtu from those rows. CapNhatCLS stamps clinical-test rows in chidinhcls.
 * The drug and test methods call SetFilterThuoc or SetFilterCLS before splicing filterCon
 * fragments into their SQL.
 */
using System;
using Npgsql;
using NpgsqlTypes;
using HosFees.DataAccess.Entities;
using OTH.Common.Gas;
using OTH.Adapter;
using OTH.Common;
using System.Linq;
using System.Diagnostics;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Xóa phiếu thu chi
        /// </summary>
        public void XoaThuChi(IEntity entity, NpgsqlTransaction trans)
        {
            // Stored in the shared field rather than a local, so later calls on this instance see
            // this entity until another method replaces it.
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string sql = "";

            sql += " UPDATE    current.thuchi ";
            // Soft delete: the row stays and only its flags change. ngayxoa takes the server's
            // local time at execution, and taikhoan records ChungTuV2.TaiKhoan.
            sql += " SET       xoa = 1, ngayxoa = LOCALTIMESTAMP, taikhoan = :taikhoan ";
            sql += " WHERE     soct = :soct ";
            sql += "   AND     makb = :makb ";
            sql += "   AND     mabn = :mabn ";
            sql += "   AND     loai = :loai";
            sql += "   AND     noitru = :noitru ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
            command.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Loai;
            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // V_frm 0 selects Makb, and any other value selects Maba. noitru is 1 only for V_frm
            // 1, so V_frm 2 matches on Maba with noitru 0.
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            command.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            command.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TaiKhoan;

            // The command joins the caller's transaction, so commit or rollback stays with the
            // caller.
            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The exception returned by CommonMethod.LogException is thrown, with this method
                // and the entity passed along with it.
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }
        }

        /// <summary>
        /// Cập nhật thuốc trở thành hóa đơn
        /// </summary>
        public void CapNhatThuoc(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            // Runs before any filterCon fragment is read below.
            SetFilterThuoc(cphibenhnhan);

            NpgsqlCommand command = new NpgsqlCommand();
            string sql = "";

            // Every fragment starts with a space, so the concatenated pieces never run together.
            sql += " UPDATE        current.pshdxn as hd ";

            #region Cập nhật điều kiện update thuốc bhyt có thu viện phí
            // Only the two 4_0_DVu statuses set soctvphd as well as soctvp. Every other status
            // sets soctvp alone.
            if (cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ThemDVu_4_0_DVu || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ChinhDVu_4_0_DVu)
            {
                // An existing non-empty soctvphd is never replaced: both branches write :soctvp
                // only when it is empty. The first branch covers category bhyt 0 or 4, or 1/2 with
                // row bhyt 0 or null. The second needs row bhyt 1 and giabhyt above 0.
                sql += " SET       soctvphd = CASE WHEN (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND COALESCE(hd.bhyt,0) = 0)) ";
                sql += "                           THEN (CASE WHEN COALESCE(hd.soctvphd,'') = '' ";
                sql += "                                      THEN :soctvp ";
                sql += "                                      ELSE hd.soctvphd ";
                sql += "                                 END) ";
                sql += "                           ELSE (CASE WHEN (dt.bhyt IN (1,2) AND COALESCE(hd.bhyt,0) = 1 AND hd.giabhyt > 0 AND COALESCE(hd.soctvphd,'') = '') ";
                sql += "                                      THEN :soctvp ";
                sql += "                                      ELSE hd.soctvphd ";
                sql += "                                  END) ";
                sql += "                      END, ";
                // Example: dt.bhyt 1, hd.bhyt 1, giabhyt 0, empty soctvp. The first test fails,
                // and the inner test fails because neither dt.bhyt is 0/4 nor hd.bhyt is 0. soctvp
                // becomes '', and soctvphd stays as it was.
                sql += "           soctvp = CASE WHEN (dt.bhyt IN (1,2) AND COALESCE(hd.bhyt,0) = 1 AND hd.giabhyt > 0 ) THEN hd.soctvp ELSE (CASE WHEN COALESCE(hd.soctvp,'') = '' THEN (CASE WHEN dt.bhyt IN (0, 4) OR COALESCE(hd.bhyt,0) = 0 THEN :soctvp ELSE '' END) ELSE hd.soctvp END) END ";
            }
            else
                sql += " SET       soctvp = CASE WHEN COALESCE(hd.soctvp,'') = '' THEN :soctvp ELSE hd.soctvp END ";
            #endregion

            sql += " FROM          current.dmdoituong as dt, current.dmthuoc as hh ";
            sql += " WHERE         hd.mabn = :mabn ";
            sql += "       AND     hd.makh = :makh ";
            sql += "       AND     hd.noitru = :noitru ";
            sql += "       AND     hd.mahh = hh.mahh";
            // A row with empty or null madt passes this join against every dmdoituong row. The
            // code filter below then decides which of those pairings qualify.
            sql += "       AND     (hd.madt = dt.madt OR COALESCE(hd.madt,'') = '') ";
            // A null category bhyt counts as 0 here.
            sql += "       AND     COALESCE(dt.bhyt,0) IN (0,1,2,4) ";

            #region Cập nhật điều kiện update thuốc theo thời gian và loại trừ các thuốc in khoa, thuốc thanh toán
            // Only this fragment is preceded by AND. The loaixn and khochan fragments are appended
            // bare, so they must carry their own leading AND or be empty.
            sql += "       AND     " + filterCon.Pshdxn_loadthuoc_ngayhd;
            sql += "               " + filterCon.Pshdxn_loadthuoc_loaixn;
            sql += "       AND     COALESCE(hd.kyhieu,'') <> 'TMO' ";
            // Null kyhieu and loaitoa are coalesced before joining. Kyhieu 'TVT' with loaitoa 1
            // gives 'TVT1' and is skipped, while loaitoa 2 gives 'TVT2' and is kept.
            sql += "       AND     (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' ";
            // Soft-deleted drug rows are never stamped.
            sql += "       AND     hd.xoa = 0 ";
            sql += "               " + filterCon.Pshdxn_loadthuoc_khochan;
            #endregion

            #region Cập nhật mã thuốc được phép update
            // Builds the key mahh || flag || category bhyt and tests it against
            // ThuocV2.arrMaThuoc. For thuocsd 0 the flag is the row bhyt, forced to 0 for TVT with
            // loaitoa 2. For thuocsd 1 or 2 the row bhyt counts only when category bhyt is 2 or 1
            // respectively, otherwise 0.
            sql += "       AND     hd.mahh||";
            sql += "               CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END)";
            sql += "                    WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            sql += "                    WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE COALESCE(hd.bhyt,0) END) ELSE 0 END) ";
            // A thuocsd outside 0 to 2 leaves the CASE null, which nulls the whole key, so that
            // row never matches.
            sql += "                    END ||";
            // arrMaThuoc is spliced verbatim, so it must be a comma-separated list of SQL text
            // literals. Example: mahh 'A01', thuocsd 1, category bhyt 1, row bhyt 1 gives 'A01' ||
            // 0 || 1 = 'A011'.
            sql += "               COALESCE(dt.bhyt,0) IN (" + cphibenhnhan.ThuocV2.arrMaThuoc + ")";
            #endregion

            command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makh", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            command.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            // The fixed text uses none of ngaylv, thangkt or namkt. They are bound for the spliced
            // filterCon fragments.
            command.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
            command.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            command.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            command.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }

            #region Cài đặt trạng thái đã xuất hóa đơn của phiếu chỉ định cận lâm sàng
            // The second statement rebuilds chungtu.dathu from the drug rows just stamped, for the
            // same patient, visit and inpatient flag.
            sql = "";

            sql += " UPDATE        current.chungtu as ct ";
            sql += " SET			dathu = ps.dathu ";
            sql += " FROM 		    ";
            sql += " ( ";
            sql += "               SELECT      DISTINCT hd.sohd, hd.mabn, hd.makh, hd.loaixn, ";
            // MAX gives 1 when any non-deleted row in a sohd/loaixn group has soctvp or soctvphd
            // filled. Example: three rows, one stamped, gives dathu 1.
            sql += "                           MAX(CASE WHEN (COALESCE(hd.soctvp,'') <> '' OR COALESCE(hd.soctvphd,'') <> '') THEN 1 ELSE 0 END) as dathu ";
            sql += "               FROM		current.pshdxn as hd ";
            sql += "               WHERE		hd.mabn = :mabn ";
            sql += "                   AND 	hd.makh = :makh ";
            sql += "                   AND 	hd.xoa = 0 ";
            sql += "                   AND  	hd.noitru = :noitru ";
            sql += "               GROUP BY 	hd.sohd, hd.mabn, hd.makh, hd.loaixn ";
            sql += " ) as ps ";
            // Only chungtu rows with a matching group are touched. A chungtu row whose drug rows
            // are all deleted keeps its old dathu.
            sql += " WHERE 	ct.mabn = ps.mabn ";
            sql += "     AND	ct.makh = ps.makh ";
            sql += "     AND	ct.sohd = ps.sohd ";
            sql += "     AND    ct.loaixn = ps.loaixn ";
            sql += "     AND 	ct.mabn = :mabn ";
            sql += "     AND    ct.makh = :makh ";
            sql += "     AND 	ct.xoa = 0 ";
            sql += "     AND 	ct.noitru = :noitru ";

            command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makh", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            command.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;


            // Runs in the same transaction, so if this fails after the first update succeeded, the
            // caller's rollback undoes both.
            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }
            #endregion
        }

        /// <summary>
        /// Xóa phiếu thu của thuốc
        /// </summary>
        public void XoaThuoc(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            // The filterCon fragments below depend on this call, as in CapNhatThuoc.
            SetFilterThuoc(cphibenhnhan);

            NpgsqlCommand command = new NpgsqlCommand();
            string sql = "";

            sql += " UPDATE        current.pshdxn as hd ";
            // Only values equal to this receipt number are cleared. Example: a row with soctvp 'X'
            // and soctvphd 'Y', cleared with 'Y', keeps 'X' and gets an empty soctvphd.
            sql += " SET           soctvp = CASE WHEN hd.soctvp = :soctvp THEN '' ELSE hd.soctvp END, ";
            sql += "               soctvphd = CASE WHEN hd.soctvphd =:soctvp THEN '' ELSE hd.soctvphd END ";
            sql += " FROM          current.dmdoituong as dt ";
            sql += " WHERE         hd.mabn = :mabn ";
            sql += "       AND     hd.makh = :makh ";
            sql += "       AND     hd.noitru = :noitru ";
            // Null madt is coalesced to 'a', so those rows pass the join against every category
            // row.
            sql += "       AND     (hd.madt = dt.madt OR COALESCE(hd.madt,'a') = 'a')";
            // No COALESCE here, so categories with null bhyt or bhyt 4 are not matched. There is
            // no drug-code filter either, so every matching row holding this number is cleared.
            sql += "       AND     dt.bhyt IN (0,1,2) ";
            
            #region Cập nhật điều kiện update thuốc theo thời gian và loại trừ các thuốc in khoa, thuốc thanh toán
            sql += "       AND     " + filterCon.Pshdxn_loadthuoc_ngayhd;
            sql += "               " + filterCon.Pshdxn_loadthuoc_loaixn;
            sql += "       AND     COALESCE(hd.kyhieu,'') <> 'TMO' ";
            sql += "       AND     (coalesce(hd.kyhieu,'')||coalesce(hd.loaitoa,0)) <> 'TVT1' ";
            sql += "       AND     hd.xoa = 0 ";
            sql += "               " + filterCon.Pshdxn_loadthuoc_khochan;
            #endregion

            command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makh", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            command.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            command.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
            command.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            command.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            command.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }

            #region Cài đặt trạng thái đã xuất hóa đơn của phiếu chỉ định cận lâm sàng
            // The same dathu rebuild as in CapNhatThuoc. Groups left with no receipt number now
            // get dathu 0.
            sql = "";

            sql += " UPDATE        current.chungtu as ct ";
            sql += " SET			dathu = ps.dathu ";
            sql += " FROM 		    ";
            sql += " ( ";
            sql += "               SELECT      DISTINCT hd.sohd, hd.mabn, hd.makh, hd.loaixn, ";
            sql += "                           MAX(CASE WHEN (COALESCE(hd.soctvp,'') <> '' OR COALESCE(hd.soctvphd,'') <> '') THEN 1 ELSE 0 END) as dathu ";
            sql += "               FROM		current.pshdxn as hd ";
            sql += "               WHERE		hd.mabn = :mabn ";
            sql += "                   AND 	hd.makh = :makh ";
            sql += "                   AND 	hd.xoa = 0 ";
            sql += "                   AND  	hd.noitru = :noitru ";
            sql += "               GROUP BY 	hd.sohd, hd.mabn, hd.makh, hd.loaixn ";
            sql += " ) as ps ";
            sql += " WHERE 	ct.mabn = ps.mabn ";
            sql += "     AND	ct.makh = ps.makh ";
            sql += "     AND	ct.sohd = ps.sohd ";
            sql += "     AND    ct.loaixn = ps.loaixn ";
            sql += "     AND 	ct.mabn = :mabn ";
            sql += "     AND    ct.makh = :makh ";
            sql += "     AND 	ct.xoa = 0 ";
            sql += "     AND 	ct.noitru = :noitru ";

            command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makh", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            command.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;


            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }
            #endregion
        }

        /// <summary>
        /// Cập nhật cận lâm sàng trở thành hóa đơn
        /// </summary>
        public void CapNhatCLS(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            // Fills the filterCon fragments used by the WHERE clauses below.
            SetFilterCLS(cphibenhnhan);

            string sql = "";

            // The returned condition ends every statement this method builds.
            string sqlFilterMa = createSQLForMaUpdate(cphibenhnhan, false);

            NpgsqlCommand command;
            // The branch is chosen on the upper-cased enum name. ThemDVu_4_0_DVu becomes
            // THEMDVU_4_0_DVU, which contains _DVU, while a name without the underscore suffix
            // falls to the else branch.
            if (cphibenhnhan.V_frmStatus.ToString().ToUpper().Contains("_DVU"))
            {
                string priceForBHYT = "";
                #region 4_0_DVu
                if (cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ThemDVu_4_0_DVu
                    || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ChinhDVu_4_0_DVu
                    )
                {
                    priceForBHYT = "";
                    // The leading comma lets this text follow "dathu = 1" in the SET list. An
                    // empty string leaves that list ending at dathu.
                    priceForBHYT += " , ";
                    priceForBHYT += " soctvp = CASE WHEN (  (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 0))  AND COALESCE(ls.soctvp,'') = ''  )";
                    priceForBHYT += "               THEN :soctvp ";
                    priceForBHYT += "               ELSE soctvp END, ";
                    // SET expressions read the row's old values, so this test sees the same soctvp
                    // as the one above it. soctvp and loaixn therefore change together or not at
                    // all.
                    priceForBHYT += " loaixn = CASE WHEN (  (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 0))  AND COALESCE(ls.soctvp,'') = ''  )";
                    priceForBHYT += "               THEN :loaixn ";
                    priceForBHYT += "               ELSE loaixn END ";
                }
                #endregion
                #region 1_1,2_1,3_1_DVu
                else if (cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ThemDVu_1_1_DVu
                    || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ChinhDVu_1_1_DVu
                    || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ThemDVu_2_1_DVu
                    || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ChinhDVu_2_1_DVu
                    || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ThemDVu_3_1_DVu
                    || cphibenhnhan.V_frmStatus == Entities.CPhiBenhNhan.StatusEnum.ChinhDVu_3_1_DVu
                    )
                {
                    // These statuses add no columns, so only soctvphd and dathu are written.
                    priceForBHYT = "";
                }
                #endregion
                #region Sử dụng cho các trường hợp còn lại (8_0_DVu,...)
                else
                {
                    priceForBHYT = "";
                    priceForBHYT += " , ";
                    // Same as the 4_0 case, but limited to rows with dichvu = 1.
                    priceForBHYT += " soctvp = CASE WHEN (  (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 0))  AND COALESCE(ls.soctvp,'') = '' AND dichvu = 1 )";
                    priceForBHYT += "               THEN :soctvp ";
                    priceForBHYT += "               ELSE soctvp END, ";
                    priceForBHYT += " loaixn = CASE WHEN (  (dt.bhyt IN (0,4) OR (dt.bhyt IN (1,2) AND ls.bhyt = 0))  AND COALESCE(ls.soctvp,'') = '' AND dichvu = 1 )";
                    priceForBHYT += "               THEN :loaixn ";
                    priceForBHYT += "               ELSE loaixn END ";
                }
                #endregion

                sql = "";
                sql += " UPDATE    current.chidinhcls as ls ";
                // Assigned without a CASE, but the WHERE clause admits only rows whose soctvphd is
                // empty, so existing stamps survive.
                sql += " SET           soctvphd = :soctvp, ";
                sql += "               dathu = 1 ";
                sql +=                 priceForBHYT;
                sql += " FROM      current.dmdoituong as dt ";
                sql += " WHERE     ls.mabn = :mabn ";
                sql += "   AND     " + filterCon.Chidinhcls_load_makb;
                sql += "   AND     COALESCE(ls.soctvphd,'') = '' ";
                sql += "   AND     ls.noitru = :noitru ";
                sql += "   AND     ls.madt = dt.madt ";
                sql += "   AND     dt.bhyt IN ('0','1','2','4') ";
                sql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
                sql += "   AND     ls.xoa = 0 ";
                // Rows whose three price parts sum to zero are never stamped.
                sql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
                // Toacon 0 or 2 always qualifies. Toacon 1 qualifies only when the row is
                // uncovered under category 1/2, the category is 0 or 4, or chenhlech is positive.
                sql += "   AND     (toacon IN (0,2) OR (toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR COALESCE(ls.chenhlech,0) > 0)))";
                // Ends with a semicolon because the other branch may append a second statement.
                // The command then carries one or two statements run by a single ExecuteNonQuery.
                sql += "  AND     " + sqlFilterMa + " ; ";
            }
            else
            {
                sql = "";
                sql += " UPDATE    current.chidinhcls as ls ";
                sql += " SET           soctvp = :soctvp, ";

                #region Kiem tra khi la thu vien phi thi cap nhat phieu thu
                // When HDThuDichVu_PS is set, soctvphd gets the same number as soctvp.
                if(cphibenhnhan.HDThuDichVu_PS)
                {
                    sql += "           soctvphd = :soctvp, ";
                }
                #endregion

                sql += "               dathu = 1, ";
                sql += "               loaixn = :loaixn ";

                // True only when Benhnhantra is zero and the status text is exactly THEM or CHINH,
                // or passes CommonMethod.ContainsIgnoreCaseByAnd against THEM and NO.
                bool capNhatChenhLech = cphibenhnhan.Benhnhantra == Decimal.Zero;
                string status = ClsExtensionMethods.toVString(cphibenhnhan.V_frmStatus).ToUpper();
                capNhatChenhLech = capNhatChenhLech && (status == "THEM" || status == "CHINH"
                         || CommonMethod.ContainsIgnoreCaseByAnd(status, new string[] { "THEM", "NO" }));
                if (capNhatChenhLech)
                {
                    // Compared with '' and not coalesced, so a null soctvpcl is left alone.
                    // Example: SoCT 'PT001' writes 'PT001_'.
                    sql += "           ,soctvpcl = CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1 AND ls.chenhlech > 0 AND ls.soctvpcl = '') ";
                    sql += "                            THEN :soctvp||'_' ELSE ls.soctvpcl END ";
                }
                sql += " FROM      current.dmdoituong as dt ";
                sql += " WHERE     ls.mabn = :mabn ";
                sql += "   AND     " + filterCon.Chidinhcls_load_makb;
                // This branch filters on an empty soctvp, where the _DVU branch filters on an
                // empty soctvphd.
                sql += "   AND     COALESCE(ls.soctvp,'') = '' ";
                sql += "   AND     ls.noitru = :noitru ";
                sql += "   AND     ls.madt = dt.madt ";
                sql += "   AND     dt.bhyt IN ('0','1','2','4') ";
                sql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
                sql += "   AND     ls.xoa = 0 ";
                sql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
                sql += "   AND     (toacon IN (0,2) OR (toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR COALESCE(ls.chenhlech,0) > 0)))";
                sql += "  AND     " + sqlFilterMa + " ; ";

                if (!capNhatChenhLech)
                {
                    // Runs after the first statement and sees its changes. It appends the new
                    // number to rows whose soctvpcl is soctvp plus '_'. Example: soctvp 'PT001',
                    // soctvpcl 'PT001_', SoCT 'PT002' gives 'PT001_PT002'.
                    sql += " UPDATE    current.chidinhcls as ls ";
                    sql += " SET           soctvpcl = soctvpcl || :soctvp ";
                    sql += " FROM      current.dmdoituong as dt ";
                    sql += " WHERE     ls.mabn = :mabn ";
                    sql += "   AND     " + filterCon.Chidinhcls_load_makb;
                    sql += "   AND     COALESCE(ls.soctvp,'') <> '' AND COALESCE(ls.soctvp,'')||'_' = ls.soctvpcl ";
                    sql += "   AND     ls.noitru = :noitru ";
                    sql += "   AND     ls.madt = dt.madt ";
                    sql += "   AND     dt.bhyt IN (1,2) AND ls.chenhlech > 0 AND ls.bhyt = 1 ";
                    sql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
                    sql += "   AND     ls.xoa = 0 ";
                    sql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
                    sql += "   AND     (toacon IN (0,2) OR (toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR COALESCE(ls.chenhlech,0) > 0)))";
                    sql += "  AND     " + sqlFilterMa + " ; ";
                }
            }

            command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // Both visit codes are bound, although the fixed text references neither. They serve
            // the spliced Chidinhcls_load_makb fragment.
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
            command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Maba;
            command.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Integer)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
            command.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
            command.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            command.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            command.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
            // ChungTuV2.Loai feeds the loaixn assignments. The 1_1, 2_1 and 3_1 statuses build
            // text that does not reference it.
            command.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Loai;

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), new object[] { entity });
            }

        }
    }
}
