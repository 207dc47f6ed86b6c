using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using OTH.Common;
using OTH.Common.Gas;
using LibraryApp;
using HosFees.DataAccess.Entities;
using OTH.Entity;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Taken from ClsConnection.conn when the adapter is constructed, so every command here,
        /// and every transaction begun below, runs on that one connection.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Each public method overwrites this with the entity it was given, so step methods called
        /// afterwards read the most recent entity.
        /// </summary>
        Entities.CPhiBenhNhan cphibenhnhan = new Entities.CPhiBenhNhan();
        FilterCondition filterCon = new FilterCondition();
        OTH.Entity.HosFees.EOptionFees optionFees = null;

        #region Thanh toán
        /// <summary>
        /// Records a MienGiam or ThatThu amount on the patient's current.congno row that is not
        /// flagged deleted. The lookup decides the path: with no row it inserts one, otherwise it
        /// shifts the stored amount by the new value minus the one saved before. Both paths keep
        /// nock equal to (psno + chi) minus (tamung + thu + miengiam + thatthu).
        /// </summary>
        public void CapNhatMienGiamThatThu(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string strSql = "";

            strSql += " SELECT    cn.mabn ";
            strSql += " FROM      current.congno as cn ";
            strSql += " WHERE     cn.mabn = :mabn ";
            strSql += "   AND     COALESCE(cn.makb,'') = :makb ";
            strSql += "   AND     COALESCE(cn.maba,'') = :maba ";
            strSql += "   AND     COALESCE(cn.xoa,0) = 0 ";

            NpgsqlCommand cmd = new NpgsqlCommand(strSql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // The key not selected by V_frm is sent as an empty string so it matches the
            // COALESCE(...,'') filter; for example V_frm 1 sends makb '' together with the Maba
            // value.
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            // ExecuteScalar returns null when no row matches; the ?. and ?? turn that into an
            // empty string, which selects the insert path.
            if ((cmd.ExecuteScalar()?.ToString() ?? "") == "")
            {
                strSql = "";
                strSql += " INSERT INTO current.congno ";
                // A fresh row starts with every other amount at 0, so nock is just the negated
                // amount: miengiam 50000 gives nock -50000, and ngaymg is stamped with the
                // database time.
                if (cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.MienGiam)
                {
                    strSql += "       (mabn, makb, maba, nodk, psno, thu, chi,nock, xoa, ngayxoa, ";
                    strSql += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
                    strSql += "       ngaytt, taikhoanmg, taikhoantt, ";
                    strSql += "       thangmg, nammg, thangtt, namtt, ghichumg) ";

                    strSql += " VALUES ";
                    strSql += "       (:mabn, :makb, :maba, 0, 0, 0, 0, (0 - :miengiam), 0, null, ";
                    strSql += "       :thangkt, :namkt, :miengiam, 0, 0, 0, current_timestamp, ";
                    strSql += "       null, :taikhoanmg, '', ";
                    strSql += "       :thangmg, :nammg, null, null, :ghichumg ) ";
                    strSql += " ";
                }
                else if (cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.ThatThu)
                {
                    strSql += "       (mabn, makb, maba, nodk, psno, thu, chi,nock, xoa, ngayxoa, ";
                    strSql += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
                    strSql += "       ngaytt, taikhoanmg, taikhoantt, ";
                    strSql += "       thangmg, nammg, thangtt, namtt, ghichutt) ";

                    strSql += " VALUES ";
                    strSql += "       (:mabn, :makb, :maba, 0, 0, 0, 0, (0 - :thatthu), 0, null, ";
                    strSql += "       :thangkt, :namkt, 0, 0, :thatthu, 0, null, ";
                    strSql += "       current_timestamp, '', :taikhoantt, ";
                    strSql += "       null, null, :thangtt, :namtt, :ghichutt ) ";
                    strSql += " ";
                }

                cmd = new NpgsqlCommand(strSql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
                // Both amount parameters are bound whichever branch was built; each INSERT text
                // references only the names its own column list needs.
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.CNMienGiam.MienGiam;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.CNMienGiam.ThatThu;
                // thangmg and nammg carry the period only for MienGiam, and thangtt and namtt only
                // otherwise, matching the columns the chosen INSERT fills.
                cmd.Parameters.Add(new NpgsqlParameter("thangmg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.MienGiam ? cphibenhnhan.Thangkt : "";
                cmd.Parameters.Add(new NpgsqlParameter("nammg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.MienGiam ? cphibenhnhan.Namkt : "";
                cmd.Parameters.Add(new NpgsqlParameter("thangtt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.MienGiam ? "" : cphibenhnhan.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namtt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.MienGiam ? "" : cphibenhnhan.Namkt;
                
                cmd.Parameters.Add(new NpgsqlParameter("taikhoanmg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.TaiKhoanMG;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoantt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.TaiKhoanTT;
                cmd.Parameters.Add(new NpgsqlParameter("ghichumg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.GhiChuMG;
                cmd.Parameters.Add(new NpgsqlParameter("ghichutt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.GhiChuTT;

                // The insert joins the caller's transaction, so a later failure in the caller
                // rolls it back with everything else.
                cmd.Transaction = trans;
                try
                {
                    cmd.ExecuteNonQuery();                    
                }
                catch (Exception ex)
                {
                    // Whatever exception LogException returns is thrown, with this method, taken
                    // from the current stack frame, and the entity passed to it.
                    throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
                }
            }
            else
            {
                strSql = "";
                strSql += " UPDATE  current.congno  ";
                strSql += " SET ";
                // The stored amount moves by the new value minus the earlier one (miengiamchinh):
                // stored 30000, earlier 20000, new 50000 gives 60000. nock repeats that expression
                // instead of reading miengiam because in PostgreSQL every SET expression sees the
                // row's old values.
                if (cphibenhnhan.CNMienGiam.vMGForm == CNMienGiam.CNMGForm.MienGiam)
                {
                    strSql += "         miengiam = miengiam + (:miengiam) - (:miengiamchinh), ";
                    strSql += "         nock = (psno + chi) - (tamung + thu + (miengiam + (:miengiam) - (:miengiamchinh))  + thatthu), ";
                    strSql += "         ngaymg = :ngaymg, thangmg = :thangmg, nammg = :nammg, ";
                    strSql += "         taikhoanmg = :taikhoanmg, ghichumg = :ghichumg ";
                }
                else
                {
                    strSql += "         thatthu = thatthu + (:thatthu) - (:thatthuchinh), ";
                    strSql += "         nock = (psno + chi) - (tamung + thu + miengiam  + (thatthu + (:thatthu) - (:thatthuchinh))), ";
                    strSql += "         ngaytt = :ngaytt, thangtt = :thangtt, namtt = :namtt, ";
                    strSql += "         taikhoantt = :taikhoantt, ghichutt = :ghichutt ";
                }
                strSql += " WHERE ";
                strSql += "         coalesce(mabn,'') = :mabn ";
                strSql += "   AND   coalesce(makb,'') = :makb ";
                strSql += "   AND   coalesce(maba,'') = :maba ";
                // Only ledger rows not flagged as deleted are changed, the same rows the select above finds.
                strSql += "   AND   coalesce(xoa,0) = 0 ";
                strSql += " ";

                cmd = new NpgsqlCommand(strSql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.CNMienGiam.MienGiam;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.CNMienGiam.ThatThu;
                cmd.Parameters.Add(new NpgsqlParameter("miengiamchinh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.CNMienGiam.MienGiamChinh;
                cmd.Parameters.Add(new NpgsqlParameter("thatthuchinh", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.CNMienGiam.ThatThuChinh;
                // Period, account and timestamp values are blanked when their amount is 0. An
                // amount edited down to zero therefore also clears its period, date and account
                // columns. The SQL writes only the set belonging to the chosen branch.
                cmd.Parameters.Add(new NpgsqlParameter("thangmg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.MienGiam == 0 ? "" : cphibenhnhan.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("nammg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.MienGiam == 0 ? "" : cphibenhnhan.Namkt;
                // The DateTime? cast gives the conditional a nullable type; a null result is
                // replaced by DBNull.Value, which Npgsql sends as SQL NULL.
                cmd.Parameters.Add(new NpgsqlParameter("ngaymg", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = (object)(cphibenhnhan.CNMienGiam.MienGiam == 0 ? null : (DateTime?)cphibenhnhan.NgaySYS) ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("thangtt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.ThatThu == 0 ? "" : cphibenhnhan.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namtt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.ThatThu == 0 ? "" : cphibenhnhan.Namkt;
                cmd.Parameters.Add(new NpgsqlParameter("ngaytt", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = (object)(cphibenhnhan.CNMienGiam.ThatThu == 0 ? null : (DateTime?)cphibenhnhan.NgaySYS) ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoanmg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.MienGiam == 0 ? "" : cphibenhnhan.CNMienGiam.TaiKhoanMG;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoantt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.ThatThu == 0 ? "" : cphibenhnhan.CNMienGiam.TaiKhoanTT;
                cmd.Parameters.Add(new NpgsqlParameter("ghichumg", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.GhiChuMG;
                cmd.Parameters.Add(new NpgsqlParameter("ghichutt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.CNMienGiam.GhiChuTT;

                cmd.Transaction = trans;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs reports.bctonghopthuchi inside the caller's transaction for the patient and for the
        /// Makb or Maba chosen by V_frm. Null keys are sent as empty strings, the function's result
        /// is discarded, and errors propagate without LogException.
        /// </summary>
        public void CapNhatDaBCTongHop(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string mabn = cphibenhnhan.Mabn;
            string growID = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba ;
            string soct = cphibenhnhan.ChungTuV2.SoCT;
            NpgsqlCommand cmd = new NpgsqlCommand("SELECT reports.bctonghopthuchi (:mabn, :growid)", conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("growid", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = growID ?? "";
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Same call shape as CapNhatDaBCTongHop, but invokes reports.initbctonghopthuchi.
        /// </summary>
        public void CapNhatInitDaBCTongHop(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string mabn = cphibenhnhan.Mabn;
            string growID = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba ;
            string soct = cphibenhnhan.ChungTuV2.SoCT;
            NpgsqlCommand cmd = new NpgsqlCommand("SELECT reports.initbctonghopthuchi (:mabn, :growid)", conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = mabn ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("growid", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = growID ?? "";
            cmd.Transaction = trans;
            cmd.ExecuteNonQuery();
        }

        #region Bổ sung
        /// <summary>
        /// Saves a new record in one transaction. The drug and CLS steps run only when their code
        /// lists are not empty, and CapNhatBNDaThu only for V_frm 0. The SoCT, SoBL and congno
        /// steps run after the detail rows.
        /// </summary>
        public void LuuThem(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            try
            {
                trans = conn.BeginTransaction();

                CapNhatThuChi(cphibenhnhan, trans);
                if (cphibenhnhan.ThuocV2.arrMaThuoc != "")
                {
                    CapNhatThuoc(cphibenhnhan, trans);
                }
                if (cphibenhnhan.CanLamSangV2.arrMaCLS != "")
                {
                    CapNhatCLS(cphibenhnhan, trans);
                }

                CapNhatSoCT(cphibenhnhan, trans);
                CapNhatSoBL(cphibenhnhan,trans);
                CapNhatCongNo(cphibenhnhan, trans);

                if (cphibenhnhan.V_frm == 0)
                {
                    CapNhatBNDaThu(cphibenhnhan, trans);
                }
                
                trans.Commit();
            }
            catch (Exception ex)
            {
                // A failing rollback is swallowed, so the exception handed to LogException is the
                // one from the save steps, not from the rollback.
                try
                {
                    trans.Rollback();
                }
                catch
                {
                }

                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Edits an existing record. The thuchi row is rewritten, and XoaCongNoChinh, XoaThuoc and
        /// XoaCLS each run before their matching update step, all within one transaction so they
        /// succeed or fail together. GhiNhatKy is included, while SoCT and SoBL are not touched.
        /// </summary>
        public void LuuChinh(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            try
            {
                trans = conn.BeginTransaction();
                
                CapNhatThuChi(cphibenhnhan, trans);
                XoaCongNoChinh(cphibenhnhan, trans);

                XoaThuoc(cphibenhnhan, trans);
                if (cphibenhnhan.ThuocV2.arrMaThuoc != "")
                {
                    CapNhatThuoc(cphibenhnhan, trans);
                }
                XoaCLS(cphibenhnhan, trans);
                if (cphibenhnhan.CanLamSangV2.arrMaCLS != "")
                {
                    CapNhatCLS(cphibenhnhan, trans);
                }
                CapNhatCongNo(cphibenhnhan, trans);
                GhiNhatKy(cphibenhnhan, trans);
                trans.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    trans.Rollback();
                }
                catch
                {
                }
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Deletes the record's thuchi, drug, CLS and congno data in one transaction;
        /// CapNhatBNDaThu runs only for V_frm 0, as in LuuThem.
        /// </summary>
        public void XoaChungTu(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            try
            {
                trans = conn.BeginTransaction();


                XoaThuChi(cphibenhnhan, trans);
                XoaThuoc(cphibenhnhan, trans);
                XoaCLS(cphibenhnhan, trans);
                XoaCongNo(cphibenhnhan, trans);
                if (cphibenhnhan.V_frm == 0)
                {
                    CapNhatBNDaThu(cphibenhnhan, trans);
                }
                GhiNhatKy(cphibenhnhan, trans);
                
                trans.Commit();
                //Xóa chênhh lệch thực thu trong BNInfo nếu có
                if (cphibenhnhan.ChungTuV2.ThatThuChenhLech > 0)
                {
                    // This call runs after the commit and outside the transaction, so the deletion
                    // stays committed if it throws. The catch's rollback attempt on the finished
                    // transaction then fails and is swallowed before the exception is logged and
                    // rethrown.
                    OTH.XForms.HosFees.callForm.UpdateThatThuChenhLech(cphibenhnhan.Mabn, cphibenhnhan.Makb, cphibenhnhan.Maba, cphibenhnhan.ChungTuV2.ThatThuChenhLech * -OTH.Common.ClsExtensionMethods.toDecimal(1), "");
                }
            }
            catch (Exception ex)
            {
                try
                {
                    trans.Rollback();
                }
                catch
                {
                }
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Sets dain = 1 on the current.thuchi row whose soct equals soctvp and adds 1 to solanin,
        /// cast to numeric first. The makb column is matched against Makb or Maba according to
        /// V_frm. No transaction is begun here: the command uses whatever the trans field currently
        /// holds.
        /// </summary>
        public void InChungTu(IEntity entity, string soctvp)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string strSql = "";

            strSql += " UPDATE    current.thuchi  ";
            strSql += " SET ";
            strSql += "           dain = 1, solanin = ((solanin::numeric) + 1) ";
            strSql += " WHERE ";
            strSql += "           coalesce(mabn,'') = :mabn ";
            strSql += "   AND     coalesce(makb,'') = :makb ";
            strSql += "   AND     soct = :soct";
            strSql += " ";
            NpgsqlCommand cmd = new NpgsqlCommand(strSql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn; ;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : cphibenhnhan.Maba; 
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt; 
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt; 
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = soctvp;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Runs CapNhatMienGiamThatThu and GhiNhatKy in one transaction, so the congno change and
        /// its GhiNhatKy entry commit or roll back together.
        /// </summary>
        public void LuuMienGiamThatThu(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            try
            {
                trans = conn.BeginTransaction();
                CapNhatMienGiamThatThu(cphibenhnhan, trans);
                GhiNhatKy(cphibenhnhan, trans);
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        #endregion

        #region Tạm ứng
        /// <summary>
        /// Saves a new TU/HU record. The Htthamso setting decides whether the counter is advanced
        /// before the thuchi row, under serializable isolation with the number rebuilt, or after it
        /// at default isolation. SoBL is updated only when not empty. After commit, SoCTThaoTacLuu
        /// receives the number that was saved.
        /// </summary>
        public void LuuTUThem(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            try
            {

                // A null setting value reads as an empty string and falls to the else branch.
                if ((cphibenhnhan.Htthamso["soctnoiboTUHU"]?.ToString() ?? "") == "1")
                {
                    //Trường hợp lấy số chứng từ nội bộ bắt buộc phải cài đặt cho Tạm ứng (Tạm ứng và hoàn ứng)
                    //Trans vs số chứng từ để đảm bảo tính liên tục của số CT.
                    trans = conn.BeginTransaction(IsolationLevel.Serializable);
                    // After this update the number is rebuilt as prefix + Namkt without its first
                    // two characters + '.' + (GetSTTSoCT - 1) padded to five digits + '/' +
                    // Thangkt. The prefix is HU when Loai is pc in any letter case, otherwise TU.
                    // If GetSTTSoCT returns 13, the middle part is 00012. Namkt needs at least two
                    // characters or Remove throws.
                    CapNhatSoCT(cphibenhnhan, trans);
                    //Lấy Lại số CT sau khi đã EditStart, trong trường hợp nhiều quầy lấy số chứng từ giống nhau.
                    cphibenhnhan.ChungTuV2.SoCT = (cphibenhnhan.Loai.ToUpper() == "PC" ? "HU" : "TU") + cphibenhnhan.Namkt.Remove(0, 2) + "." +
                        ((Convert.ToDecimal(GetSTTSoCT(cphibenhnhan)) - 1).ToString().PadLeft(5, '0')) + "/" + cphibenhnhan.Thangkt;
                    // The thuchi row is written with the rebuilt number, so the row and the
                    // counter come from the same serializable transaction.
                    CapNhatTUThuChi(cphibenhnhan, trans);
                    if (cphibenhnhan.ChungTuV2.SoBL != "")
                    {
                        CapNhatSoBL(cphibenhnhan, trans);
                    }
                    CapNhatTUCongNo(cphibenhnhan, trans);
                }
                else
                {
                    //Trường hợp lấy số chứng từ nội bộ cho Tạm ứng không ràng buộc (chưa cài đặt - Tạm ứng thì tự tăng, còn hoàn ứng lấy lại tạm ứng).
                    trans = conn.BeginTransaction();

                    // Here the thuchi row is written before the counter moves, using the SoCT the
                    // entity already carries.
                    CapNhatTUThuChi(cphibenhnhan, trans);
                    CapNhatSoCT(cphibenhnhan, trans); //CongVan 1175
                    if (cphibenhnhan.ChungTuV2.SoBL != "")
                    {
                        CapNhatSoBL(cphibenhnhan, trans);
                    }
                    CapNhatTUCongNo(cphibenhnhan, trans);
                }


                trans.Commit();
                // Set only after a successful commit, so a failed save leaves SoCTThaoTacLuu
                // unchanged.
                cphibenhnhan.SoCTThaoTacLuu = cphibenhnhan.ChungTuV2.SoCT;
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Edits a TU/HU record without renumbering. It rewrites thuchi, runs XoaTUCongNoChinh
        /// before CapNhatTUCongNo and logs with GhiNhatKy, then sets SoCTThaoTacLuu after commit.
        /// </summary>
        public void LuuTUChinh(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            try
            {
                trans = conn.BeginTransaction();
                CapNhatTUThuChi(cphibenhnhan, trans);
                XoaTUCongNoChinh(cphibenhnhan, trans);
                CapNhatTUCongNo(cphibenhnhan, trans);
                GhiNhatKy(cphibenhnhan, trans);

                trans.Commit();
                cphibenhnhan.SoCTThaoTacLuu = cphibenhnhan.ChungTuV2.SoCT;
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Deletes a TU/HU record's thuchi and congno data and logs it in one transaction; no drug,
        /// CLS or counter step is involved.
        /// </summary>
        public void XoaTUChungTu(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            try
            {
                trans = conn.BeginTransaction();

                XoaThuChi(cphibenhnhan, trans);
                XoaTUCongNo(cphibenhnhan, trans);
                GhiNhatKy(cphibenhnhan, trans);

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }


        #endregion

        #region Thu nợ
        /// <summary>
        /// Saves a new record through thuchi, both counters and CapNhatBNNoDaThu; unlike LuuThem
        /// there is no congno, drug or CLS step and no V_frm condition.
        /// </summary>
        public void LuuThuNoThem(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;

            try
            {
                trans = conn.BeginTransaction();


                CapNhatThuChi(cphibenhnhan, trans);
                CapNhatSoCT(cphibenhnhan, trans);
                CapNhatSoBL(cphibenhnhan, trans);
                CapNhatBNNoDaThu(cphibenhnhan, trans);
                trans.Commit();

            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Editing here rewrites only the thuchi row and logs it; the counters and CapNhatBNNoDaThu
        /// are not rerun.
        /// </summary>
        public void LuuThuNoChinh(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            try
            {
                trans = conn.BeginTransaction();

                CapNhatThuChi(cphibenhnhan, trans);
                GhiNhatKy(cphibenhnhan, trans);
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// The same CapNhatBNNoDaThu step as in LuuThuNoThem runs after XoaThuChi inside the
        /// transaction, followed by GhiNhatKy.
        /// </summary>
        public void XoaThuNoChungTu(IEntity entity)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            try
            {
                trans = conn.BeginTransaction();

                XoaThuChi(cphibenhnhan, trans);
                CapNhatBNNoDaThu(cphibenhnhan, trans);
               
                GhiNhatKy(cphibenhnhan, trans);

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex.LogException(new System.Diagnostics.StackFrame().GetMethod(), entity);
            }
        }

        #endregion

        /// <summary>
        /// Returns 0 for null or for a value whose ToString() is empty, otherwise
        /// Convert.ToDecimal, which throws on non-numeric text. Null gives 0, "" gives 0, and
        /// "12.5" gives 12.5 under a culture using '.' as its decimal separator.
        /// </summary>
        private decimal ToDecimal(object o)
        {
            decimal returnValue = default(decimal);
            if ((o?.ToString() ?? "") != "")
            {
                returnValue = Convert.ToDecimal(o);
            }
            return returnValue;
        }
    }
}
