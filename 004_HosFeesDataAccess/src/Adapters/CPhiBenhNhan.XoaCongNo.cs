/*
 * Posts and reverses amounts on the live row of current.congno, sets the dathu flags in
 * current.psdangky and current.benhnhanno, and appends a row to current.nhatky, with every write
 * joining the caller's NpgsqlTransaction on the shared conn field. Every method first casts its
 * IEntity into the cphibenhnhan field, so that field holds whichever entity was passed last, and
 * an entity of another runtime type fails before any SQL runs. The congno methods pick their row
 * by mabn plus either makb (when V_frm is 0) or maba (for any other V_frm). CapNhatTUCongNo adds
 * to tamung or chi, and XoaTUCongNo and XoaTUCongNoChinh subtract from the same columns, so a
 * reversal must use the same vForm, key and amount as the posting it undoes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CommonMethod = OTH.Common.Gas.CommonMethod;
using HosFees.DataAccess.Entities;
using Npgsql;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        #region update Cong no

        /// <summary>
        /// Finds the live congno row for the key, then either inserts a new row seeded with this
        /// receipt or adds the receipt to the row it found; the SELECT result alone decides which
        /// path runs. On both paths vForm TamUng puts ChungTuV2.ThucThu into tamung and lowers nock
        /// by it, and vForm HoanUng puts ThucThu into chi and raises nock by it.
        /// </summary>
        public void CapNhatTUCongNo(IEntity entity, NpgsqlTransaction trans)
        {
            // The entity stays in the shared field for the rest of the call; an entity of any
            // other runtime type throws InvalidCastException here.
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " SELECT    cn.mabn ";
            sql += " FROM      current.congno as cn ";
            sql += " WHERE     cn.mabn = :mabn ";
            // COALESCE makes a NULL makb or maba equal to '', which is the value bound below for
            // whichever half of the key V_frm leaves unused.
            sql += "   AND     COALESCE(cn.makb,'') = :makb ";
            sql += "   AND     COALESCE(cn.maba,'') = :maba ";
            // Rows with xoa other than 0 are ignored, so if only a deleted row exists for the key,
            // the insert path runs and a new live row is created.
            sql += "   AND     COALESCE(cn.xoa,0) = 0 ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // V_frm picks the key: with V_frm 0, makb carries Makb and maba is ''; with any other
            // value, makb is '' and maba carries Maba. Every congno command in this file repeats
            // the same choice, so they all address the same row.
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            // ExecuteScalar yields null when no row matches, and the null-conditional plus ?? turn
            // that into ''. Any mabn that is found sends control to the UPDATE branch.
            string mabnCongNo = command.ExecuteScalar()?.ToString() ?? "";

            if (mabnCongNo == "")
            {

                sql = "";
                if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
                {
                    sql += " INSERT INTO current.congno ";
                    sql += "       (mabn, makb, maba, nodk, psno, thu, chi, nock, xoa, ngayxoa, ";
                    sql += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
                    sql += "       ngaytt, taikhoanmg, taikhoantt, tuoi, dvttuoi, ngayvv, ngayrv, madv ) ";
                    sql += " VALUES ";
                    // nock starts at 0 minus tamung, so a first receipt of 500000 stores tamung
                    // 500000 and nock -500000; the other money columns start at 0.
                    sql += "       (:mabn, :makb, :maba, 0, 0, 0, 0, 0 -(:tamung), 0, null, ";
                    sql += "       :thangkt, :namkt, 0, :tamung, 0, 0, null, ";
                    sql += "       null, '', '', :tuoi, :dvttuoi, :ngayvv, :ngayrv, :madv ) ";
                }
                else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
                {
                    sql += " INSERT INTO current.congno ";
                    sql += "       (mabn, makb, maba, nodk, psno, thu, chi, nock, xoa, ngayxoa, ";
                    sql += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
                    sql += "       ngaytt, taikhoanmg, taikhoantt, tuoi, dvttuoi, ngayvv, ngayrv, madv ) ";
                    sql += " VALUES ";
                    // For HoanUng the amount goes into chi and nock starts at +chi. For example,
                    // chi 200000 gives nock 200000, while tamung stays 0.
                    sql += "       (:mabn, :makb, :maba, 0, 0, 0, :chi, 0 + (:chi), 0, null, ";
                    sql += "       :thangkt, :namkt, 0, 0, 0, 0, null, ";
                    sql += "       null, '', '', :tuoi, :dvttuoi, :ngayvv, :ngayrv, :madv ) ";
                }
                sql += " ";

                command = new NpgsqlCommand(sql, conn);
                command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
                command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;
                command.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
                command.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
                // Ages above 1000 are stored as 0; 1000 itself and any lower value pass through
                // unchanged.
                command.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000 ? 0 : cphibenhnhan.ChungTuV2.Tuoi;
                command.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
                // With V_frm 0, both ngayvv and ngayrv take NgayKB; otherwise they take NgayVV and
                // NgayRV respectively.
                command.Parameters.Add(new NpgsqlParameter("ngayvv", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.ChungTuV2.NgayKB : cphibenhnhan.ChungTuV2.NgayVV;
                command.Parameters.Add(new NpgsqlParameter("ngayrv", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.ChungTuV2.NgayKB : cphibenhnhan.ChungTuV2.NgayRV;
                command.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;

                // Only the amount parameter that the chosen SQL text names is added, tamung for
                // TamUng or chi for HoanUng, and both are bound from ThucThu.
                if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
                {
                    command.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
                }
                else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
                {
                    command.Parameters.Add(new NpgsqlParameter("chi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
                }

                // The insert joins the caller's transaction here, so if the caller rolls back, the
                // new row is removed along with the rest of its work.
                command.Transaction = trans;
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // LogException receives the exception, the current method taken from a fresh
                    // StackFrame, and the entity; the exception it returns is what propagates to
                    // the caller.
                    throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
                }
            }
            else
            {
                sql = "";
                sql += " UPDATE  current.congno  ";
                sql += " SET ";

                // The increments apply to the stored values. For example, tamung 300000 and nock
                // -100000 plus a new TamUng of 50000 become tamung 350000 and nock -150000, while
                // a HoanUng of 50000 would instead add 50000 to both chi and nock.
                if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
                {
                    sql += "         tamung = tamung +(:tamung), ";
                    sql += "         nock = nock + (0 - :tamung), ";
                    // Age, age unit, dates and madv are overwritten with this receipt's values,
                    // while thangkt and namkt keep the values the row was inserted with.
                    sql += "         tuoi = :tuoi, dvttuoi = :dvttuoi, ngayvv = :ngayvv, ngayrv = :ngayrv, madv = :madv ";
                }
                else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
                {
                    sql += "         chi = chi + (:chi), ";
                    sql += "         nock = nock + (0 + :chi), ";
                    sql += "         tuoi = :tuoi, dvttuoi = :dvttuoi, ngayvv = :ngayvv, ngayrv = :ngayrv, madv = :madv ";
                }
                sql += " WHERE ";
                sql += "         coalesce(mabn,'') = :mabn ";
                sql += "   AND   coalesce(makb,'') = :makb ";
                sql += "   AND   coalesce(maba,'') = :maba ";
                // Only live rows (xoa 0 or NULL) are touched. If no live row matches, the update changes
                // nothing and raises no error.
                sql += "   AND   coalesce(xoa,0) = 0 ";
                sql += " ";

                command = new NpgsqlCommand(sql, conn);
                command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
                command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
                command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;
                command.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000 ? 0 : cphibenhnhan.ChungTuV2.Tuoi;
                command.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
                command.Parameters.Add(new NpgsqlParameter("ngayvv", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.ChungTuV2.NgayKB : cphibenhnhan.ChungTuV2.NgayVV;
                command.Parameters.Add(new NpgsqlParameter("ngayrv", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.ChungTuV2.NgayKB : cphibenhnhan.ChungTuV2.NgayRV;
                command.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;

                if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
                {
                    command.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
                }
                else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
                {
                    command.Parameters.Add(new NpgsqlParameter("chi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
                }

                command.Transaction = trans;
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
                }
            }
        }

        /// <summary>
        /// Takes a receipt back out of the live congno row: psno drops by ThucThu + MienGiam +
        /// ThatThu, thu drops by ThucThuCT, and nock is recomputed from the whole row rather than
        /// shifted by a delta.
        /// </summary>
        public void XoaCongNo(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " UPDATE  current.congno  ";
            sql += " SET ";
            sql += "         psno = psno - (:psno), ";
            sql += "         thu = thu - (:thu), ";
            // PostgreSQL evaluates every SET expression against the row as it stood before the
            // UPDATE, so the nock formula cannot read the new psno and thu and must repeat the
            // subtractions. For example, psno 1000, thu 600, chi 0, tamung 200, miengiam 100 and
            // thatthu 0, with psno parameter 350 and thu parameter 250, give psno 650, thu 350 and
            // nock 650 - (200 + 350 + 100 + 0) = 0.
            sql += "         nock = ((psno - (:psno)) + chi) - (tamung + (thu - (:thu)) + miengiam + thatthu) ";
            sql += " WHERE ";
            sql += "         coalesce(mabn,'') = :mabn ";
            sql += "   AND   coalesce(makb,'') = :makb ";
            sql += "   AND   coalesce(maba,'') = :maba ";
            // Rows marked deleted keep their totals; the reversal lands only on the live row for
            // the key.
            sql += "   AND   coalesce(xoa,0) = 0 ";

            sql += " ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            // MienGiam and ThatThu are added into the psno amount, so psno loses the gross value
            // of the receipt while thu loses only ThucThuCT.
            command.Parameters.Add(new NpgsqlParameter("psno", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu + cphibenhnhan.ChungTuV2.MienGiam + cphibenhnhan.ChungTuV2.ThatThu;
            command.Parameters.Add(new NpgsqlParameter("thu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuCT;

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }
        /// <summary>
        /// Undoes what CapNhatTUCongNo's update added for the same vForm: TamUng lowers tamung and
        /// raises nock by ThucThu, and HoanUng lowers both chi and nock by ThucThu. For example,
        /// tamung 350000 and nock -150000 with ThucThu 50000 return to 300000 and -100000. No row
        /// is ever inserted here.
        /// </summary>
        public void XoaTUCongNo(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " UPDATE  current.congno  ";
            sql += " SET ";
            if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
            {
                sql += "         tamung = tamung - (:tamung), ";
                // Both SET right sides read the pre-update columns, so nock moves by exactly the
                // amount tamung moves, in the opposite direction.
                sql += "         nock = nock + (:tamung) ";
            }
            else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
            {
                sql += "         chi = chi - (:chi), ";
                sql += "         nock = nock - (:chi) ";
            }

            sql += " WHERE ";
            sql += "         coalesce(mabn,'') = :mabn ";
            sql += "   AND   coalesce(makb,'') = :makb ";
            sql += "   AND   coalesce(maba,'') = :maba ";
            sql += "   AND   coalesce(xoa,0) = 0 ";

            sql += " ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
            {
                command.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
            }
            else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
            {
                command.Parameters.Add(new NpgsqlParameter("chi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
            }

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }
        /// <summary>
        /// Performs the same psno and thu reversal and nock recomputation as XoaCongNo, but takes
        /// the amounts directly from ThucThuChinh and ThucThuCTChinh, with no MienGiam or ThatThu
        /// added to psno.
        /// </summary>
        public void XoaCongNoChinh(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " UPDATE  current.congno  ";
            sql += " SET ";
            sql += "         psno = psno - (:psno), ";
            sql += "         thu = thu - (:thu), ";
            // As in XoaCongNo, the subtractions are repeated because SET reads pre-update values.
            // For example, psno 800, thu 500, chi 100 and tamung, miengiam and thatthu all 0, with
            // both parameters 200, give psno 600, thu 300 and nock (600 + 100) - 300 = 400.
            sql += "         nock = ((psno - (:psno)) + chi) - (tamung + (thu - (:thu)) + miengiam + thatthu) ";
            sql += " WHERE ";
            sql += "         coalesce(mabn,'') = :mabn ";
            sql += "   AND   coalesce(makb,'') = :makb ";
            sql += "   AND   coalesce(maba,'') = :maba ";
            sql += "   AND   coalesce(xoa,0) = 0 ";
            sql += " ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            command.Parameters.Add(new NpgsqlParameter("psno", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuChinh;
            command.Parameters.Add(new NpgsqlParameter("thu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuCTChinh;

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }
        /// <summary>
        /// Mirrors XoaTUCongNo on the same columns and with the same direction of change, but takes
        /// the amount from ThucThuChinh instead of ThucThu for either vForm.
        /// </summary>
        public void XoaTUCongNoChinh(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " UPDATE  current.congno  ";
            sql += " SET ";
            if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
            {
                sql += "         tamung = tamung - (:tamung), ";
                sql += "         nock = nock + (:tamung) ";
            }
            else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
            {
                sql += "         chi = chi - (:chi), ";
                sql += "         nock = nock - (:chi) ";
            }

            sql += " WHERE ";
            sql += "         coalesce(mabn,'') = :mabn ";
            sql += "   AND   coalesce(makb,'') = :makb ";
            sql += "   AND   coalesce(maba,'') = :maba ";
            sql += "   AND   coalesce(xoa,0) = 0 ";
            sql += " ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? cphibenhnhan.Makb : "";
            command.Parameters.Add(new NpgsqlParameter("maba", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0 ? "" : cphibenhnhan.Maba;

            if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.TamUng)
            {
                command.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuChinh;
            }
            else if (cphibenhnhan.TamUng.vForm == Entities.TamUng.TUForm.HoanUng)
            {
                command.Parameters.Add(new NpgsqlParameter("chi", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuChinh;
            }

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }
        #endregion

        #region update BN Da Thu
        /// <summary>
        /// Sets dathu on current.psdangky rows for mabn, makb and the accounting month and year.
        /// Unlike the congno methods, it always keys on Makb whatever V_frm holds.
        /// </summary>
        public void CapNhatBNDaThu(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " UPDATE    current.psdangky  ";
            sql += " SET ";
            sql += "           dathu = :dathu ";
            sql += " WHERE ";
            sql += "           coalesce(mabn,'') = :mabn ";
            sql += "   AND     coalesce(makb,'') = :makb ";
            // thangkt and namkt are compared without COALESCE, so a row with NULL in either column
            // never matches.
            sql += "   AND     thangkt = :thangkt ";
            sql += "   AND     namkt = :namkt ";
            sql += " ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
            command.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            command.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            // The status is matched by substring after its ToString text is upper-cased: any name
            // containing THEM or CHINH writes 1, and every other status writes 0.
            if (cphibenhnhan.V_frmStatus.ToString().ToUpper().Contains("THEM") || cphibenhnhan.V_frmStatus.ToString().ToUpper().Contains("CHINH"))
            {
                command.Parameters.Add(new NpgsqlParameter("dathu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = 1;
            }
            else
            {
                command.Parameters.Add(new NpgsqlParameter("dathu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = 0;
            }

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }

        /// <summary>
        /// Marks or clears current.benhnhanno rows for mabn and makb. The WHERE clause has no month
        /// or year test, so every row with that pair is changed regardless of period.
        /// </summary>
        public void CapNhatBNNoDaThu(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " UPDATE    current.benhnhanno  ";
            sql += " SET ";
            sql += "           dathu = :dathu,  ";
            sql += "           soctvp = :soctvp, ";
            sql += "           ngayct = :ngayct ";
            sql += " WHERE ";
            sql += "           coalesce(mabn,'') = :mabn ";
            sql += "   AND     coalesce(makb,'') = :makb ";
            sql += " ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            command.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
            command.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
            command.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
            // Only a status containing THEM sets the flag here, so a status that contains CHINH
            // but not THEM takes the clearing branch, unlike in CapNhatBNDaThu.
            if (cphibenhnhan.V_frmStatus.ToString().ToUpper().Contains("THEM"))
            {
                command.Parameters.Add(new NpgsqlParameter("dathu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = 1;
                command.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
                // The marking branch stores the voucher's SoCT and the value GetDateTimeSys
                // returns as ngayct.
                command.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = GetDateTimeSys();
            }
            else
            {
                // Clearing writes dathu 0, an empty soctvp and a NULL ngayct via DBNull.Value, so
                // no voucher number or date is left on the row.
                command.Parameters.Add(new NpgsqlParameter("dathu", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = 0;
                command.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = "";
                command.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = DBNull.Value;
            }

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }
        #endregion

        /// <summary>
        /// Appends one row to current.nhatky from TaiKhoanLV, Tenmay, TacVu and NoiDungTacVu, with
        /// the module column fixed to the literal '4'. Because it runs inside trans, the row is
        /// kept only if the caller commits.
        /// </summary>
        public void GhiNhatKy(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (Entities.CPhiBenhNhan)entity;
            string sql = "";
            sql += " INSERT INTO current.nhatky ";
            sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
            sql += " VALUES    ";
            // In PostgreSQL, current_timestamp is the start time of the current transaction, so
            // every log row written in one transaction carries the same ngaygio.
            sql += "           (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);

            command.Parameters.Add(new NpgsqlParameter(":taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.TaiKhoanLV;
            command.Parameters.Add(new NpgsqlParameter(":tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.Tenmay;
            command.Parameters.Add(new NpgsqlParameter(":tacvu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.TacVu;
            command.Parameters.Add(new NpgsqlParameter(":noidung", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = cphibenhnhan.NoiDungTacVu;

            command.Transaction = trans;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw CommonMethod.LogException(ex, new StackFrame().GetMethod(), entity);
            }
        }
    }
}
