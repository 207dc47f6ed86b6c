/*
 * Reads and changes rows of current.dmquyenbl, each identified by the pair kyhieu and quyen, with
 * a number range tuso to denso, a current number sohientai, a type loai and an in-use flag sudung,
 * and checks those pairs against current.thuchi. Each public method casts its IEntity argument to
 * HosFees.DataAccessV2.DMQuyenBL, keeps it in dmQuyenBL, and builds its SQL in the shared sql,
 * cmd, da, dt and ds fields, so each call overwrites what the previous one left there. All
 * commands run on one shared connection that must already be open. The write methods run their
 * change and a current.nhatky log insert in one transaction, committing after both and rolling
 * back and rethrowing on any exception.
 */
using System;
using LibraryApp;
using System.Data;
using Npgsql;

namespace HosFees.DataAccessV2.AdaptersV2 
{
    /// <summary>
    /// Quyền biên lai
    /// </summary>
    public class DMQuyenBL
    {
        /// <summary>
        /// Working objects reused by every method; each call replaces them, so after a call they
        /// hold that call's command, adapter, table, transaction and SQL text.
        /// </summary>
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;
        private DataSet ds;
        private NpgsqlTransaction trans;
        private string sql;

        /// <summary>
        /// Copied from ClsConnection.conn when the instance is created, so a later reassignment of
        /// ClsConnection.conn is not seen here; no method opens or closes it.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;

        /// <summary>
        /// Holds the entity from the latest call; each method replaces it with its argument before
        /// reading any of its properties.
        /// </summary>
        private HosFees.DataAccessV2.DMQuyenBL _dmQuyenBL = new HosFees.DataAccessV2.DMQuyenBL();
        public HosFees.DataAccessV2.DMQuyenBL dmQuyenBL
        {
            get { return _dmQuyenBL; }
            set { _dmQuyenBL = value; }
        }

        /// <summary>
        /// Lay ra thong tin quyen bien lai
        /// </summary>
        public DataTable GetQuyenBL(IEntity entity)
        {
            // The cast throws InvalidCastException if entity is not a
            // HosFees.DataAccessV2.DMQuyenBL.
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);
            
            dt = new DataTable();
            sql = "";
            // tong counts the range inclusively: tuso 1 and denso 50 give 50 - 1 + 1 = 50. Both
            // columns are cast to float8 for the arithmetic, so the result is a floating-point
            // value.
            sql += " SELECT bl.kyhieu, bl.quyen, bl.tuso, bl.denso, (bl.denso::float8 - bl.tuso::float8 + 1) as tong, ";
            sql += "        bl.sohientai as sohientai, (bl.denso::float8 - bl.sohientai::float8 + 1) as soluongton, ";
            // tenloaibl maps loai 0 to 3 to fixed labels; every other loai, including 4 and NULL,
            // falls into the ELSE label.
            sql += "        bl.loai, CASE WHEN bl.loai = 0 THEN 'Biên lai' ";
            sql += "                      WHEN bl.loai = 1 THEN 'Hóa đơn' ";
            sql += "                      WHEN bl.loai = 2 THEN 'Tạm ứng' ";
            sql += "                      WHEN bl.loai = 3 THEN 'Hoàn ứng' ";
            sql += "                                       ELSE 'Biên lai tổng' ";
            sql += "                      END AS tenloaibl ";
            sql += "  FROM current.dmquyenbl bl ";
            sql += "  GROUP BY bl.kyhieu, bl.quyen, bl.tuso, bl.denso, bl.loai ";
            // There is no WHERE clause, so rows of every loai are returned, ordered by kyhieu then
            // quyen.
            sql += "  ORDER BY kyhieu, quyen ";

            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                // Fill adds one DataRow per result row; when nothing matches, an empty table is
                // returned, not null.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            return dt;
        }

        /// <summary>
        /// Lay ra toan bo quyen bien lai
        /// </summary>
        public DataSet GetDMQuyenBL(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);
            ds = new System.Data.DataSet();
            sql = "";
            sql += " SELECT bl.kyhieu, bl.quyen, bl.tuso, bl.denso, (bl.denso::float8 - bl.tuso::float8 + 1) as tong, ";
            // Here soluongton also adds 1, so denso 50 and sohientai 1 give 50 left.
            sql += "        COALESCE(bl.sohientai,'') as sohientai, (bl.denso::float8 - bl.sohientai::float8 + 1) as soluongton, ";
            sql += "        bl.loai, CASE WHEN bl.loai = 0 THEN 'Biên lai' ";
            sql += "                      WHEN bl.loai = 1 THEN 'Hóa đơn' ";
            sql += "                      WHEN bl.loai = 2 THEN 'Tạm ứng' ";
            sql += "                      WHEN bl.loai = 3 THEN 'Hoàn ứng' ";
            sql += "                                       ELSE 'Biên lai tổng' ";
            sql += "                      END AS tenloaibl, ";
            // kyhieu_quyen joins the two identifying columns with an underscore: kyhieu AB and
            // quyen 01 give AB_01.
            sql += "       bl.sudung, bl.kyhieu||'_'||bl.quyen AS kyhieu_quyen";
            sql += "  FROM current.dmquyenbl bl ";

            // Only the five listed EnumLoaiBL values add a filter on loai; any other value leaves
            // the query without a WHERE, so rows of all types are returned.
            if (dmQuyenBL.EnumLoaiBL == HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.BienLai)
            {
                sql += " WHERE bl.loai = 0 ";
            }
            else if (dmQuyenBL.EnumLoaiBL == HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.HoaDon)
            {
                sql += " WHERE bl.loai = 1 ";
            }
            else if (dmQuyenBL.EnumLoaiBL == HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.TamUng)
            {
                sql += " WHERE bl.loai = 2 ";
            }
            else if (dmQuyenBL.EnumLoaiBL == HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.HoanUng)
            {
                sql += " WHERE bl.loai = 3 ";
            }
            else if (dmQuyenBL.EnumLoaiBL == HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.BienLaiTong)
            {
                sql += " WHERE bl.loai = 4 ";
            }

            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                dt = new DataTable();
                da.Fill(dt);
                // When no row comes back, the DataSet is returned with no tables, so callers must
                // check ds.Tables.Count before reading tatca or dangsd.
                if(dt!=null && dt.Rows.Count > 0)
                {
                    // tatca is copied before the filter is set, so it keeps every row the query
                    // returned.
                    DataTable dt_Full = dt.Copy();
                    dt_Full.TableName = "tatca";

                    // Keeps rows with sudung = 0 that either have numbers left (soluongton above
                    // 0) or whose sohientai differs from denso; rows with sudung 1, as set by
                    // NgungSuDung, never pass.
                    string sFilter = " (soluongton > 0 AND sudung = 0) OR (sudung = 0 AND sohientai <> denso) ";
                    dt.DefaultView.RowFilter = sFilter;

                    // ToTable builds a new table from only the rows the view shows, so dangsd is
                    // the filtered subset, while dt itself still holds all rows, with the filter
                    // left on its default view.
                    DataTable dt_sd = dt.DefaultView.ToTable().Copy();
                    dt_sd.TableName = "dangsd";

                    ds.Tables.Add(dt_Full);
                    ds.Tables.Add(dt_sd);

                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
            return ds;
        }

        /// <summary>
        /// Kiem tra Quyen Bien Lai da su dung hay chua
        /// </summary>
        public bool QuyenBLDaSD(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);
          
            dt = new DataTable();
            bool bFlag = false;
            sql = "";
            // Looks for a row in current.thuchi with this quyen, with khct equal to kyhieu, and
            // with xoa = 0; LIMIT 1 stops at the first match, since only existence is used.
            sql += " SELECT    tc.quyen, tc.khct ";
            sql += " FROM      current.thuchi tc ";
            sql += " WHERE     tc.quyen = :quyen ";
            sql += "   AND     tc.khct = :kyhieu ";
            sql += "   AND     tc.xoa = 0 ";
            sql += " LIMIT 1 ";
            cmd = new NpgsqlCommand(sql, conn);
            // A null Quyen or KyHieu is sent as an empty string, so it matches only rows whose
            // value is empty, not rows holding NULL.
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu ?? "";
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
                // The flag is true when at least one such row came back and stays false otherwise.
                if (dt.Rows.Count > 0)
                {
                    bFlag = true;
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }


            return bFlag;
        }

        /// <summary>
        /// Kiem tra Quyen Bien Lai đã tồn tại hay chưa
        /// </summary>
        public bool QuyenBLExists(string pQuyen, string pKyHieu)
        {
            dt = new DataTable();
            bool bFlag = false;
            sql = "";
            sql += " SELECT    bl.quyen, bl.kyhieu ";
            sql += " FROM      current.dmquyenbl bl ";
            // Matching is exact on both values, while LuuThem stores them upper-cased, so a
            // lower-case argument does not find a row that LuuThem saved.
            sql += " WHERE     bl.quyen = :quyen ";
            sql += "   AND     bl.kyhieu = :kyhieu ";
            sql += " LIMIT 1 ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pQuyen ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pKyHieu ?? "";
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    bFlag = true;
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }


            return bFlag;
        }

        /// <summary>
        /// Xoa quyen bien lai
        /// </summary>
        public void Xoa(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);

            #region Xoa Quyen
            try
            {
                // The delete and the log insert both join this transaction; if either throws, the
                // catch rolls back, so neither change is kept.
                trans = conn.BeginTransaction();

                // Xoa Quyen
                sql = "";
                // Deletes every row with this kyhieu and quyen; if none match, nothing is removed,
                // but the log row below is still written and committed.
                sql += " DELETE FROM   current.dmquyenbl ";
                sql += " WHERE     kyhieu = :kyhieu ";
                sql += "      AND  quyen = :quyen ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                // het Xoa

                // Insert Nhat Ky
                dmQuyenBL.EnumTacVu = HosFees.DataAccessV2.DMQuyenBL.v_TacVu.Xoa;
                // EnumTacVu is set just before SetNhatKy, and the insert below reads TacVu and
                // NoiDung after that call, so the log row reflects this action.
                dmQuyenBL.SetNhatKy();

                sql = "";
                sql += " INSERT INTO current.nhatky ";
                sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                sql += " VALUES    ";
                // ngaygio comes from PostgreSQL's current_timestamp, which is the start time of
                // the transaction and is taken from the database, not the client clock.
                sql += "           (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter(":taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TaiKhoan;
                cmd.Parameters.Add(new NpgsqlParameter(":tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TenMay;
                cmd.Parameters.Add(new NpgsqlParameter(":tacvu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TacVu;
                cmd.Parameters.Add(new NpgsqlParameter(":noidung", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.NoiDung;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw (ex);
            }
            #endregion
        }

        /// <summary>
        /// Luu Them moi
        /// </summary>
        public void LuuThem(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);

            #region Insert
            try
            {
                trans = conn.BeginTransaction();

                sql = "";
                sql += " INSERT INTO current.dmquyenbl(kyhieu, quyen, tuso, denso, loai, sohientai, sudung) ";
                // kyhieu and quyen are upper-cased by the database, sudung starts at 0, and
                // sohientai is set from TuSo, so a new row starts with its current number at the
                // start of its range.
                sql += " VALUES(UPPER(:kyhieu), UPPER(:quyen), :tuso, :denso, :loai, :sohientai, 0) ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen;
                cmd.Parameters.Add(new NpgsqlParameter("tuso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TuSo;
                cmd.Parameters.Add(new NpgsqlParameter("denso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.DenSo;
                // loai is bound as an integer from GetLoaiBL, while tuso and denso are bound as
                // strings.
                cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Integer)).Value = dmQuyenBL.GetLoaiBL();
                cmd.Parameters.Add(new NpgsqlParameter("sohientai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TuSo;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                // het chen moi

                // Insert Nhat Ky
                dmQuyenBL.EnumTacVu = HosFees.DataAccessV2.DMQuyenBL.v_TacVu.Them;
                dmQuyenBL.SetNhatKy();

                // Unlike Xoa, NgungSuDung and SuDungLai, this writes the log row only when NoiDung
                // is not an empty string; the insert above is committed either way.
                if (dmQuyenBL.NoiDung != "")
                {
                    sql = "";
                    sql += " INSERT INTO current.nhatky ";
                    sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                    sql += " VALUES    ";
                    sql += "           (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                    cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.Add(new NpgsqlParameter(":taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TaiKhoan;
                    cmd.Parameters.Add(new NpgsqlParameter(":tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TenMay;
                    cmd.Parameters.Add(new NpgsqlParameter(":tacvu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TacVu;
                    cmd.Parameters.Add(new NpgsqlParameter(":noidung", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.NoiDung;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw (ex);
            }
            #endregion
        }

        /// <summary>
        /// Luu chinh sua
        /// </summary>
        public void LuuChinh(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);

            #region Chinh sua
            try
            {
                trans = conn.BeginTransaction();

                sql = "";
                sql += " UPDATE    current.dmquyenbl ";
                sql += " SET       tuso = :tuso, ";
                sql += "           denso = :denso, ";
                sql += "           kyhieu = :kyhieu, ";
                sql += "           quyen = :quyen, ";
                sql += "           loai = :loai ";
                // The WHERE uses the previous pair from KyHieuChinh and QuyenChinh, so kyhieu and
                // quyen themselves can be changed; if the old pair matches no row, nothing changes
                // and no error is raised.
                sql += " WHERE     kyhieu = :kyhieu_old ";
                sql += "      AND  quyen = :quyen_old ";

                cmd = new NpgsqlCommand(sql, conn);
                // The new kyhieu and quyen are stored as given, not upper-cased as in LuuThem;
                // sohientai and sudung are left untouched.
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen;
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu_old", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieuChinh;
                cmd.Parameters.Add(new NpgsqlParameter("quyen_old", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.QuyenChinh;
                cmd.Parameters.Add(new NpgsqlParameter("tuso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TuSo;
                cmd.Parameters.Add(new NpgsqlParameter("denso", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.DenSo;
                cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlTypes.NpgsqlDbType.Integer)).Value = dmQuyenBL.GetLoaiBL();

                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                // Insert Nhat Ky
                dmQuyenBL.EnumTacVu = HosFees.DataAccessV2.DMQuyenBL.v_TacVu.Chinh;
                dmQuyenBL.SetNhatKy();

                if (dmQuyenBL.NoiDung != "")
                {
                    sql = "";
                    sql += " INSERT INTO current.nhatky ";
                    sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                    sql += " VALUES    ";
                    sql += "           (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                    cmd = new NpgsqlCommand(sql, conn);
                    cmd.Parameters.Add(new NpgsqlParameter(":taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TaiKhoan;
                    cmd.Parameters.Add(new NpgsqlParameter(":tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TenMay;
                    cmd.Parameters.Add(new NpgsqlParameter(":tacvu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TacVu;
                    cmd.Parameters.Add(new NpgsqlParameter(":noidung", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.NoiDung;
                    cmd.Transaction = trans;
                    cmd.ExecuteNonQuery();
                }

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw (ex);
            }
            #endregion
        }

        /// <summary>
        /// Sets sudung to 1 for the row with this kyhieu and quyen and always writes a log row,
        /// both in one transaction; such rows then drop out of the dangsd table built by
        /// GetDMQuyenBL.
        /// </summary>
        public void NgungSuDung(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);

            try
            {
                trans = conn.BeginTransaction();

                sql = "";
                sql += " UPDATE    current.dmquyenbl ";
                sql += " SET       sudung = 1 ";
                sql += " WHERE     kyhieu = :kyhieu ";
                sql += "      AND  quyen = :quyen ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen;

                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                // Insert Nhat Ky
                dmQuyenBL.EnumTacVu = HosFees.DataAccessV2.DMQuyenBL.v_TacVu.NgungSuDung;
                dmQuyenBL.SetNhatKy();

                sql = "";
                sql += " INSERT INTO current.nhatky ";
                sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                sql += " VALUES    ";
                sql += "           (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter(":taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TaiKhoan;
                cmd.Parameters.Add(new NpgsqlParameter(":tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TenMay;
                cmd.Parameters.Add(new NpgsqlParameter(":tacvu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TacVu;
                cmd.Parameters.Add(new NpgsqlParameter(":noidung", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.NoiDung;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw (ex);
            }
        }

        /// <summary>
        /// Reverses NgungSuDung by setting sudung back to 0, which lets the row pass the dangsd
        /// filter again, and always logs the action in the same transaction.
        /// </summary>
        public void SuDungLai(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);

            try
            {
                trans = conn.BeginTransaction();

                sql = "";
                sql += " UPDATE    current.dmquyenbl ";
                sql += " SET       sudung = 0 ";
                sql += " WHERE     kyhieu = :kyhieu ";
                sql += "      AND  quyen = :quyen ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen;

                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                // Insert Nhat Ky
                dmQuyenBL.EnumTacVu = HosFees.DataAccessV2.DMQuyenBL.v_TacVu.SuDungLai;
                dmQuyenBL.SetNhatKy();

                sql = "";
                sql += " INSERT INTO current.nhatky ";
                sql += "           (taikhoan,ngaygio,tenmay,tacvu,module,noidung) ";
                sql += " VALUES    ";
                sql += "           (:taikhoan,current_timestamp,:tenmay,:tacvu,'4',:noidung) ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter(":taikhoan", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TaiKhoan;
                cmd.Parameters.Add(new NpgsqlParameter(":tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TenMay;
                cmd.Parameters.Add(new NpgsqlParameter(":tacvu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.TacVu;
                cmd.Parameters.Add(new NpgsqlParameter(":noidung", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.NoiDung;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();

                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw (ex);
            }
        }

        /// <summary>
        /// Returns the next number for this kyhieu and quyen: one past the highest sobl recorded in
        /// current.thuchi, or the entity's SoHienTai or TuSo when none is recorded.
        /// </summary>
        public string GetSoBLHienTai(IEntity entity)
        {
            dmQuyenBL = ((HosFees.DataAccessV2.DMQuyenBL)entity);

            dt = new DataTable();
            string sRet = "";

            sql = "";
            // sobl is cast to float8 so that MAX compares numerically: '9' and '10' give 10, where
            // a text comparison would give '9'. Unlike QuyenBLDaSD, rows with xoa set are counted
            // too.
            sql += " SELECT    MAX(tc.sobl::float8) ";
            sql += " FROM      current.thuchi tc ";
            sql += " WHERE     tc.quyen = :quyen ";
            sql += "   AND     tc.khct = :kyhieu ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.Quyen ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = dmQuyenBL.KyHieu ?? "";
            // Runs outside any transaction. MAX over no rows yields NULL, which comes back as
            // DBNull, whose ToString is empty, so sRet is empty when no thuchi row matches.
            sRet = cmd.ExecuteScalar()?.ToString() ?? "";

            //  Neu chua dung
            if (sRet == "")
            {
                // Falls back to SoHienTai, or to TuSo when SoHienTai is empty; a null SoHienTai is
                // not equal to an empty string, so null is returned.
                sRet = dmQuyenBL.SoHienTai != "" ? dmQuyenBL.SoHienTai : dmQuyenBL.TuSo;
            }
            else
            {
                // Adds one and pads to 7 digits: a maximum of 41 gives 42 and then 0000042.
                // Results longer than 7 digits are not cut.
                sRet = (Convert.ToInt64(sRet) + 1).ToString().PadLeft(7, '0');
            }


            return sRet;
        }
    }
}
