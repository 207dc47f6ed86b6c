/*
 * Reads and edits patient debt rows in PostgreSQL over the connection shared through
 * ClsConnection. Each public method casts the given entity to IN_BNNoIE, builds one SQL string,
 * binds parameters from that entity and runs it. The cmd, da, dt, sql and IN_BNNo fields are
 * overwritten on every call, so one instance should not serve two calls at the same time.
 * GetDanhSachBN lists debts, GetChungTu returns the receipts linked to one debt, and XoaGhiNo
 * marks a debt deleted, resets the linked orders and appends a log statement, all in one command.
 */
using System;
using System.Data;
using LibraryApp;
using Npgsql;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public class IN_BNNoAD
    {
        /// <summary>
        /// The shared connection is never opened here. da.Fill opens and closes a closed connection
        /// by itself, but cmd.ExecuteNonQuery in XoaGhiNo needs it to be open already.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataTable dt;
        string sql;

        IN_BNNoIE IN_BNNo = new IN_BNNoIE();

        public IN_BNNoAD()
        {

        }


        /// <summary>
        /// Keeps debts that are not deleted and are either still uncollected (dathu = 0) or were
        /// collected on the working date cond_NgayLV, and only for units whose loaidv is 1. Inner
        /// joins drop any debt that has no matching patient, object or unit row.
        /// </summary>
        public DataTable GetDanhSachBN(IEntity entity)
        {
            IN_BNNo = (IN_BNNoIE)entity;
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            sql = "";
            sql += " SELECT    bnn.mabn, bnn.makb, bn.holot, bn.ten, bn.diachi, bn.ngaysinh, ";
            sql += "           bnn.madt, bnn.mathe, bnn.madv, dt.bhyt, bnn.tuoi, bnn.dvttuoi, bnn.ngaydk, dt.tendt, ";
            // Age label: tuoi 5 with dvttuoi 2 gives "5 Th", and with dvttuoi 3 gives "5 Ng". Any
            // other unit gives "5 " with a trailing space. A NULL tuoi makes the whole label NULL.
            sql += "           bnn.tuoi || ' ' || CASE WHEN bnn.dvttuoi = 2 THEN 'Th' WHEN bnn.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn,";
            // The route text is blank when bhyt is 0, 3 or 4. Otherwise tuyen 0 gives 'Cùng
            // tuyến', and any other value, NULL included, gives 'Trái tuyến'.
            sql += "           (CASE WHEN dt.bhyt IN (0,3,4) THEN '' ELSE (CASE bnn.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyenbn, ";
            sql += "           bnn.tongps, bnn.ptthu, bnn.tongno, ";
            // chon is always false, so the returned table carries a boolean column that callers
            // can set.
            sql += "           bnn.dathu, false AS chon, bnn.thangkt, bnn.namkt, ";
            sql += "           CASE WHEN bnn.dvttuoi = 2 THEN 'Tháng' WHEN bnn.dvttuoi = 3 THEN 'Ngày' ELSE '' END AS dvtuoi, ";
            // Only gioitinh 1 maps to 'Nam'. Every other value, NULL included, maps to 'Nữ'.
            sql += "           CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, dv.tendv ";
            sql += "  FROM     current.benhnhanno bnn, ";
            sql += "           current.dmbenhnhan bn, current.dmdoituong dt, current.dmdonvi dv ";
            sql += "  WHERE    bn.mabn = bnn.mabn ";
            sql += "   AND     bnn.madt = dt.madt ";
            sql += "   AND     ((bnn.dathu = 0) OR (bnn.ngayct::date = :ngaylv AND bnn.dathu = 1)) ";
            sql += "   AND     bnn.xoa = 0 ";
            sql += "   AND     bnn.madv = dv.madv AND dv.loaidv = 1 ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlTypes.NpgsqlDbType.Date)).Value = IN_BNNo.cond_NgayLV;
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

        /// <summary>
        /// Returns 'pt' receipts of one debt (makb, mabn) whose soct equals that debt's soctvp,
        /// sorted by receipt date, then number. A receipt whose taikhoan has no staff row is
        /// dropped by the inner join.
        /// </summary>
        public DataTable GetChungTu(IEntity entity)
        {
            IN_BNNo = (IN_BNNoIE)entity;
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            sql = "";
            sql += " SELECT    tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
            sql += "           tc.mabn, tc.makb, tc.madt, dv.tendv, ";
            sql += "           tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
            sql += "           tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
            // nguoithu is NULL when either holot or ten is NULL, because || with NULL yields NULL.
            sql += "           COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu, tc.masothue, ";
            sql += "           coalesce(tc.loaibldv,0) as loaibldv, tc.thuesuat, tc.thangkt, tc.namkt, tc.noitru, ";
            sql += "           tc.tendonvibn, tc.diachi AS diachidonvibn, tc.hinhthucthanhtoan, ";
            sql += "           COALESCE(tc.thucthu_thuong,0) AS thucthu_thuong,  COALESCE(tc.thucthu_dichvu,0) AS thucthu_dichvu ";
            sql += " FROM      current.thuchi tc, ";
            sql += "           current.dmnhanvien nv, ";
            sql += "           current.benhnhanno bnno, ";
            sql += "           current.dmdonvi dv ";
            sql += " WHERE     tc.makb = :makb ";
            sql += "   AND     tc.mabn = :mabn ";
            sql += "   AND     tc.taikhoan = nv.taikhoan ";
            // A debt with a NULL or blank soctvp matches no receipt.
            sql += "   AND     COALESCE(bnno.soctvp,'') <> '' ";
            sql += "   AND     COALESCE(bnno.soctvp,'') = tc.soct ";
            sql += "   AND     tc.mabn = bnno.mabn ";
            sql += "   AND     tc.makb = bnno.makb ";
            sql += "   AND     tc.loai IN ('pt') ";
            sql += "   AND     tc.xoa = 0 ";
            sql += "   AND     tc.madv = dv.madv AND dv.loaidv = 1 ";
            sql += " ORDER BY  tc.ngayct::date, tc.soct";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = IN_BNNo.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = IN_BNNo.MaBN;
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

        /// <summary>
        /// The first CTE marks the debt deleted only if it is still uncollected and ngaydk falls on
        /// NgayDK. The two order resets run only when that update returned a row. An already
        /// collected debt therefore leaves both order tables unchanged.
        /// </summary>
        public void XoaGhiNo(IEntity entity)
        {
            IN_BNNo = (IN_BNNoIE)entity;
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            sql = "";
            sql += " WITH bnno_xoa AS ( UPDATE    current.benhnhanno ";
            sql += " SET       xoa = 1, ";
            sql += "           ngayxoa = current_timestamp, ";
            sql += "           taikhoanxoa = :taikhoanxoa ";
            sql += " WHERE     makb = :makb ";
            sql += "   AND     mabn = :mabn ";
            sql += "   AND     dathu = 0 ";
            sql += "   AND     ngaydk::date = :ngaydk RETURNING makb ), cls_xoa AS ( ";
            sql += " UPDATE    current.chidinhcls ";
            sql += " SET       dathu = 0, ghino = 0 ";
            sql += " WHERE     mabn = :mabn ";
            sql += "   AND     makb = :makb ";
            sql += "   AND     dathu = 1";
            // Orders whose fee was recorded as collected by debt (dathu = 1 and ghino = 1) go back
            // to uncollected when the debt row above was marked deleted, so they can be charged again.
            sql += "   AND     ghino = 1 AND EXISTS (SELECT 1 FROM bnno_xoa) ) ";
            sql += " UPDATE    current.chungtu ";
            sql += " SET       dathu = 0, ghino = 0 ";
            sql += " WHERE     mabn = :mabn ";
            // chungtu stores the visit code in makh, so it is matched against :makb.
            sql += "   AND     makh = :makb ";
            sql += "   AND     dathu = 1";
            sql += "   AND     ghino = 1 AND EXISTS (SELECT 1 FROM bnno_xoa);";
            // The log fields are filled in before GetSQLNhatKy is read below.
            IN_BNNo.rptCon.TacVuNK = "Xóa ghi nợ";
            IN_BNNo.rptCon.NoiDungNK = "Họ tên[" + IN_BNNo.HoLot + " " + IN_BNNo.Ten + "]. Mã BN[" + IN_BNNo.MaBN + "]. ";
            // With a comma group separator, TongNo 1250000 prints as "1,250,000". A TongNo of 0
            // prints as an empty string.
            IN_BNNo.rptCon.NoiDungNK += "Mã KB[" + IN_BNNo.MaKB + "]. Nợ[" + IN_BNNo.TongNo.ToString("###,###") + "]";
            // The appended log SQL follows the terminating semicolon, so it runs as its own
            // statement whether or not a debt row was updated.
            sql += IN_BNNo.rptCon.GetSQLNhatKy;
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = IN_BNNo.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = IN_BNNo.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("ngaydk", NpgsqlTypes.NpgsqlDbType.Date)).Value = IN_BNNo.NgayDK;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoanxoa", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = IN_BNNo.TaiKhoanXoa;
            da.SelectCommand = cmd;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



    }
}
