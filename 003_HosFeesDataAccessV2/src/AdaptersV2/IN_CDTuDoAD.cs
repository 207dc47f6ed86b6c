/*
 * Reads catalog and receipt data from PostgreSQL and writes receipt and order rows, all through
 * Npgsql on the connection held by ClsConnection.conn. Each public method casts its IEntity
 * argument to IN_CDTuDoIE and stores it in the IN_CDTuDo field. It then builds its SQL in the
 * shared sql field and runs it through the shared cmd and da fields, so one instance must not
 * serve two calls at once. A returned DataTable or DataSet is the same object the dt or ds field
 * holds until the next call replaces it. GetDMCLS and GetDMBoCLS return parent and child tables
 * joined by a DataSet relation named "ChiTiet", and GetDMLoaiCLS returns a flat list with a
 * leading placeholder row. CapNhatThuChi and CapNhatCLS only enlist in the transaction the caller
 * passes, so the caller decides when to commit or roll back.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using OTH.Entity;
using OTH.XControl;
using LibraryApp;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public class IN_CDTuDoAD
    {
        /// <summary>
        /// Captured once when the instance is built, so a later change to ClsConnection.conn is not
        /// seen here, while GetDateTimeSys reads ClsConnection.conn afresh on every call.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;

        /// <summary>
        /// Scratch objects shared by all methods and overwritten by every call; none of them is
        /// disposed here.
        /// </summary>
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataTable dt;
        DataSet ds;
        string sql;

        #region CLASSES

        /// <summary>
        /// Replaced by the cast argument at the start of every public method; the instance created
        /// here only lasts until the first call.
        /// </summary>
        IN_CDTuDoIE IN_CDTuDo = new IN_CDTuDoIE();

        #endregion

        #region PUBLICS

        public IN_CDTuDoAD()
        {
        }

        /// <summary>
        /// Loads every in-use row of current.dmcls outside kho 'KB', together with its loai and kho
        /// names, and splits the rows into a parent table and a child table. A row whose macha is a
        /// single space is a parent, and any other macha names the macls of its parent. For
        /// example, a row with macha 'A' is shown under the parent row whose macls is 'A'. The
        /// inner joins drop any row whose maloai or kho has no catalog entry. An entity of any type
        /// other than IN_CDTuDoIE makes the cast throw InvalidCastException.
        /// </summary>
        public DataSet GetDMCLS(IEntity entity)
        {
            IN_CDTuDo = ((IN_CDTuDoIE)entity);
            dt = new DataTable(); ds = new DataSet();
            da = new NpgsqlDataAdapter();
            sql = "";
            sql += " SELECT        dm.macls, dm.tencls, dm.dvt, dm.giabh, dm.giadan, dm.giadv, giausd, ";
            sql += "               dm.maloai, loai.tenloai, kho.diengiai, dm.macha, dm.ldanh, dm.laybo, dm.kho";
            sql += " FROM          current.dmcls AS dm ";
            sql += " INNER JOIN    current.dmloaicls loai ON loai.maloai = dm.maloai ";
            sql += " INNER JOIN    current.dmkhocls kho ON kho.kho = dm.kho ";
            sql += " WHERE         dm.sudung = 1 ";
            sql += "       AND     dm.kho <> 'KB' ";
            sql += " ORDER BY      dm.kho, dm.maloai ";

            cmd = new NpgsqlCommand(sql, conn);
            da.SelectCommand = cmd;
            try
            {
                // Ordering by kho and maloai carries into both split tables, because ToTable keeps
                // the view's row order.
                da.Fill(dt);
                if (dt != null)
                {
                    // The filter on the default view stays set on dt after this method returns;
                    // the second filter below replaces this one, so dt ends up showing only
                    // parents.
                    dt.DefaultView.RowFilter = "macha <> ' '";
                    DataTable dtChild = dt.DefaultView.ToTable();

                    dt.DefaultView.RowFilter = "macha = ' '";
                    DataTable dtParent = dt.DefaultView.ToTable();

                    // Parents must be added first, because the relation below refers to them as
                    // Tables[0] and to the children as Tables[1].
                    ds.Tables.Add(dtParent); ds.Tables.Add(dtChild);
                    // Passing false for createConstraints adds no unique or foreign-key
                    // constraint, so duplicate parent macls values or a child whose parent is
                    // absent do not throw; such a child simply has no parent row in the relation.
                    DataRelation drltChiTiet = new DataRelation("ChiTiet", ds.Tables[0].Columns["macls"], ds.Tables[1].Columns["macha"], false); ds.Relations.Add(drltChiTiet);
                    // Marks every row Unchanged, so an adapter Update on these tables would find
                    // no pending inserts.
                    ds.AcceptChanges();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return ds;
        }

        /// <summary>
        /// Returns the maloai list joined with its kho name, sorted by tenloai, with a placeholder
        /// row at index 0. Rows from kho 'CV2' get ' 2' appended to tenloai, so tenloai 'X' is
        /// returned as 'X 2'.
        /// </summary>
        public DataTable GetDMLoaiCLS(IEntity entity)
        {
            IN_CDTuDo = ((IN_CDTuDoIE)entity);
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            sql = "";
            sql += " SELECT        loai.maloai, CASE WHEN khocls.kho = 'CV2' THEN loai.tenloai ||' 2' ELSE loai.tenloai END AS tenloai, ";
            sql += "               loai.kho, khocls.diengiai as tenkho ";
            sql += " FROM          current.dmloaicls loai ";
            sql += " INNER JOIN    current.dmkhocls khocls ON loai.kho = khocls.kho ";
            // With an empty cond_KhoCLS no kho filter is added and every kind is returned.
            // Otherwise the condition becomes part of the INNER JOIN's ON clause, which for an
            // inner join keeps the same rows as a WHERE filter would.
            if (IN_CDTuDo.cond_KhoCLS != "")
            {
                sql += "   AND     khocls.kho = :khocls ";
            }
            sql += " ORDER BY      loai.tenloai ";

            cmd = new NpgsqlCommand(sql, conn);
            // The parameter is bound even when the SQL does not reference it.
            cmd.Parameters.Add("khocls", NpgsqlDbType.Varchar).Value = IN_CDTuDo.cond_KhoCLS;

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
                // Makes sure the four columns exist so that the placeholder row below can be
                // filled even when the fill produced no schema.
                if (dt == null || dt.Columns.Count == 0)
                {
                    dt.Columns.Add("maloai");
                    dt.Columns.Add("tenloai");
                    dt.Columns.Add("kho");
                    dt.Columns.Add("tenkho");
                }
                
                // The placeholder has empty codes and only a display label; callers can read an
                // empty maloai as selecting no particular kind.
                DataRow dr = dt.NewRow();
                dr["maloai"] = "";
                dr["tenloai"] = "---Tất cả---";
                dr["kho"] = "";
                dr["tenkho"] = "";

                // Inserting at index 0 puts the placeholder ahead of the rows sorted by tenloai.
                dt.Rows.InsertAt(dr, 0);

                // Leaves the placeholder Unchanged, like the loaded rows, so it is not treated as
                // a pending insert.
                dt.AcceptChanges();
            }
            catch (Exception e)
            {
                throw e;
            }
            return dt;
        }

        /// <summary>
        /// Builds a DataSet whose first table lists every mabo in current.dmbo and whose second
        /// lists the in-use dmcls items of each bo, ordered by mabo and then by thutu. The two
        /// queries run one after the other on the same connection, and either failure propagates to
        /// the caller.
        /// </summary>
        public DataSet GetDMBoCLS(IEntity entity)
        {
            IN_CDTuDo = ((IN_CDTuDoIE)entity);
            DataTable dtParent = new DataTable();
            DataTable dtChild = new DataTable();
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            sql = "";
            sql += " SELECT        dmbo.mabo, dmbo.tenbo ";
            sql += " FROM          current.dmbo dmbo ";
            sql += " ORDER BY      dmbo.mabo ";

            cmd = new NpgsqlCommand(sql, conn);
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dtParent);
            }
            catch (Exception e)
            {
                throw e;
            }

            sql = "";
            sql += " SELECT        dm.macls, dm.tencls, dm.dvt, dm.giabh, dm.giadan, dm.giadv, ";
            // Null macha values are returned as a single space, the same value GetDMCLS uses to
            // mark parent rows.
            sql += "               dm.maloai, dm.kho, COALESCE(dm.macha,' ')as macha, dm.laybo, ";
            sql += "               bocls.thutu, bocls.mabo, dm.slmau, dm.giausd ";
            sql += " FROM          current.bocls bocls ";
            // Putting sudung = 1 in the ON clause of this inner join leaves out bocls entries
            // whose item is no longer in use.
            sql += " INNER JOIN    current.dmcls dm ON dm.macls = bocls.macls AND dm.sudung = 1 ";
            sql += " ORDER BY      bocls.mabo, bocls.thutu ";
            sql += " ";


            cmd = new NpgsqlCommand(sql, conn);
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dtChild);
            }
            catch (Exception e)
            {
                throw e;
            }

            try
            {
                ds.Tables.Add(dtParent); ds.Tables.Add(dtChild);
                ds.AcceptChanges();
                // This overload creates constraints, so it adds a unique constraint on the parent
                // mabo and a foreign key on the child mabo. Adding the relation throws if dmbo
                // holds a duplicate mabo, or if a bocls row refers to a mabo that is not in dmbo.
                DataRelation drltChiTiet = new DataRelation("ChiTiet", ds.Tables[0].Columns["mabo"], ds.Tables[1].Columns["mabo"]);
                ds.Relations.Add(drltChiTiet);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ds;
        }
        
        /// <summary>
        /// Lists the live 'ttd' receipts (xoa = 0) of one patient in one visit, identified by MaBN
        /// and MaKB. They are ordered by the date part of ngayct and then by soct, so receipts from
        /// the same day sort by soct whatever their time.
        /// </summary>
        public DataTable GetChungTu(IEntity entity)
        {
            IN_CDTuDo = ((IN_CDTuDoIE)entity);
            dt = new DataTable();
            da = new NpgsqlDataAdapter();
            sql = "";
            sql += " SELECT    tc.soct, tc.loai, tc.ngayct, tc.khct, tc.quyen, tc.sobl, ";
            sql += "           tc.mabn, tc.makb, tc.madt, dv.tendv, ";
            sql += "           tc.lydo, tc.nguoigiao, tc.nguoinhan, ";
            sql += "           tc.tongtien, tc.ptthu, tc.thucthu, tc.thucthuct, ";
            // In PostgreSQL, || with a NULL operand yields NULL, so nguoithu is NULL when either
            // name part is missing. The COALESCE calls here and below turn a NULL dain or loaibldv
            // into 0.
            sql += "           COALESCE(tc.dain,0) as dain, (nv.holot || ' ' || nv.ten) AS nguoithu, tc.masothue, ";
            sql += "           coalesce(tc.loaibldv,0) as loaibldv, tc.thuesuat, tc.thangkt, tc.namkt, tc.noitru, ";
            sql += "           tc.tendonvibn, tc.diachi AS diachidonvibn ";
            // These comma joins act as inner joins: a receipt whose taikhoan has no dmnhanvien
            // row, or whose madv has no dmdonvi row with loaidv 1, is not returned.
            sql += " FROM      current.thuchi tc, ";
            sql += "           current.dmnhanvien nv, ";
            sql += "           current.dmdonvi dv ";
            sql += " WHERE     tc.makb = :makb ";
            sql += "   AND     tc.mabn = :mabn ";
            sql += "   AND     tc.taikhoan = nv.taikhoan ";
            sql += "   AND     tc.loai IN ('ttd') ";
            sql += "   AND     tc.xoa = 0 ";
            sql += "   AND     tc.madv = dv.madv AND dv.loaidv = 1 ";
            sql += " ORDER BY  tc.ngayct::date, tc.soct";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.MaBN;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (Exception e)
            {
                throw e;
            }
            return dt;
        }

        /// <summary>
        /// Reads the clock from the database server, not the client machine, and returns it as a
        /// nullable DateTime. The command is not given a transaction.
        /// </summary>
        public DateTime? GetDateTimeSys()
        {
            NpgsqlCommand cmd = new NpgsqlCommand("select LOCALTIMESTAMP", ClsConnection.conn);
            return Convert.ToDateTime(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Inserts a current.thuchi row when StatusForm is Them, and updates one when it is Chinh.
        /// Both statements share the single parameter list bound below.
        /// </summary>
        public void CapNhatThuChi(IEntity entity, NpgsqlTransaction trans)
        {
            IN_CDTuDo = ((IN_CDTuDoIE)entity);
            if (IN_CDTuDo.StatusForm == IN_CDTuDoIE.v_StatusForm.Them)
            {
                sql = "";
                sql += " INSERT INTO  current.thuchi ";
                sql += "           (soct, loai, khct, ngayct, quyen, sobl, ";
                sql += "           mabn, makb, madt, noitru, madv, maphong, ";
                sql += "           lydo, nguoigiao, nguoinhan, tongtien, ptthu, thucthu, thucthuct, psmato, psdabaocao, ";
                sql += "           taikhoan, tenmay, thangkt, namkt, xoa, diachi, masothue, tendonvibn, phienban, ";
                sql += "           miengiam, thatthu, tuoi, dvttuoi, psptthu, psvanchuyen, dain, thucthubh, thucthutp, ";
                sql += "           thuesuat, loaibldv, tachhd, ptthu_bh2, thucthubh_bh2, psvanchuyen_bh2 ";
                sql += "           ) ";
                sql += " VALUES    (";
                sql += "           :soct, :loai, :khct, :ngayct, :quyen, :sobl, ";
                sql += "           :mabn, :makb, :madt, :noitru, :madv, :maphong, ";
                sql += "           :lydo, :nguoigiao, :nguoinhan, :tongtien, :ptthu, :thucthu, :thucthuct, :psmato, :psdabaocao, ";
                sql += "           :taikhoan, :tenmay, :thangkt, :namkt, :xoa, :diachi, :masothue, :tendonvibn, :phienban,";
                sql += "           :miengiam, :thatthu, :tuoi, :dvttuoi, :psptthu, :psvanchuyen, :dain, :thucthubh, :thucthutp, ";
                sql += "           :thuesuat, :loaibldv, :tachhd, :ptthu_bh2, :thucthubh_bh2, :psvanchuyen_bh2 ";
                sql += "           )";

            }
            else if (IN_CDTuDo.StatusForm == IN_CDTuDoIE.v_StatusForm.Chinh)
            {
                sql = "";
                // The UPDATE leaves ngayct, madt, noitru, madv, maphong, namkt, xoa and loaibldv
                // as stored. It matches on soct, makb, mabn, loai and thangkt, so the entity's
                // thangkt must equal the stored one.
                sql += " UPDATE    current.thuchi ";
                sql += " SET       quyen = :quyen, khct = :khct, sobl = :sobl, ";
                sql += "           lydo = :lydo, nguoigiao = :nguoigiao, nguoinhan = :nguoinhan, ";
                sql += "           tongtien = :tongtien, ptthu = :ptthu, thucthu = :thucthu, thucthuct = :thucthuct, psmato = :psmato, psdabaocao = :psdabaocao, ";
                sql += "           taikhoan = :taikhoan, tenmay = :tenmay, ";
                sql += "           diachi = :diachi, masothue = :masothue, tendonvibn = :tendonvibn, phienban = :phienban, ";
                sql += "           miengiam = :miengiam, thatthu = :thatthu, ";
                sql += "           tuoi = :tuoi, dvttuoi = :dvttuoi, psptthu = :psptthu, psvanchuyen = :psvanchuyen, dain = :dain, ";
                sql += "           thucthubh = :thucthubh, thucthutp = :thucthutp, thuesuat = :thuesuat, tachhd = :tachhd, ";
                sql += "           ptthu_bh2 = :ptthu_bh2, thucthubh_bh2 = :thucthubh_bh2, psvanchuyen_bh2 = :psvanchuyen_bh2 ";
                sql += " WHERE     soct = :soct ";
                sql += "   AND     makb = :makb ";
                sql += "   AND     mabn = :mabn ";
                sql += "   AND     loai = :loai";
                sql += "   AND     thangkt = :thangkt;";
            }

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.SoCT;
            cmd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.Loai;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.KHCT;
            // ngayct is stamped with the server time at the moment of saving, whatever date the
            // entity holds; the UPDATE does not use it.
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlDbType.Timestamp)).Value = GetDateTimeSys();
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.Quyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.SoBL;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.MaBN;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.MaKB;
            cmd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.MaDT;
            // noitru is always written as 0, whatever the entity holds.
            cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = 0;
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.MaDV;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.MaPhong;
            cmd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.LyDo;
            cmd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.NguoiGiao;
            cmd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.NguoiNhan;
            cmd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.TongTien;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.PTThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThucThu;
            cmd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThucThuCT;
            cmd.Parameters.Add(new NpgsqlParameter("psmato", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.PSMaTo;
            cmd.Parameters.Add(new NpgsqlParameter("psdabaocao", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.PSDaBaoCao;
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.TaiKhoan;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.TenMay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.ThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.NamKT;
            cmd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.Xoa;
            cmd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.DiaChi;
            cmd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.MaSoThue;
            cmd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.TenDonViBN;
            cmd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.PhienBan;
            cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.MienGiam;
            cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThatThu;
            // Any age above 1000 is stored as 0. For example, Tuoi 1200 is sent as 0, and Tuoi 45
            // is sent unchanged.
            cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlDbType.Numeric)).Value = (IN_CDTuDo.IN_ChungTu.Tuoi > 1000 ? 0 : IN_CDTuDo.IN_ChungTu.Tuoi);
            cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.DVTTuoi;
            cmd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.PSPTThu;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.PSVanChuyen;
            cmd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.DaIn;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThucThuBH;
            cmd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThucThuTP;
            cmd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThueSuat;
            cmd.Parameters.Add(new NpgsqlParameter("loaibldv", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.LoaiBLDV;
            cmd.Parameters.Add(new NpgsqlParameter("tachhd", NpgsqlDbType.Varchar)).Value = IN_CDTuDo.IN_ChungTu.TachHD;
            cmd.Parameters.Add(new NpgsqlParameter("ptthu_bh2", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.Ptthu_BH2;
            cmd.Parameters.Add(new NpgsqlParameter("thucthubh_bh2", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.ThucThuBH_BH2;
            cmd.Parameters.Add(new NpgsqlParameter("psvanchuyen_bh2", NpgsqlDbType.Numeric)).Value = IN_CDTuDo.IN_ChungTu.PSVanChuyen_BH2;

            // Enlisting in the caller's transaction lets this row commit or roll back together
            // with the other writes in that transaction.
            cmd.Transaction = trans;
            try
            {
                // The affected-row count is discarded, so an UPDATE that matches no row returns
                // normally.
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Inserts one current.chidinhcls row from IN_CLSIE, inside the caller's transaction. The
        /// SQL is built only when StatusForm is Them.
        /// </summary>
        public void CapNhatCLS(IEntity entity, NpgsqlTransaction trans)
        {
            IN_CDTuDo = ((IN_CDTuDoIE)entity);
            if (IN_CDTuDo.StatusForm == IN_CDTuDoIE.v_StatusForm.Them)
            {
                sql = "";
                sql += " INSERT INTO  current.chidinhcls ";
                sql += "           (";
                sql += "           mabn, makb, noitru, madt, madv, maphong, ngaykcb, manv, soctvp, loaixn, stt, macls, ";
                sql += "           soluong, dongia, giabh, chenhlech, dichvu, miengiam, ptmiengiam, thanhtien, dath, dain, dathu,";
                sql += "           taikhoan, tenmay, xoa, thangkt, namkt, maicd, kqcdoan, dongiausd, thanhtienusd, tygia";
                sql += "           ) ";
                sql += " VALUES    (";
                sql += "           :mabn, :makb, :noitru, :madt, :madv, :maphong, :ngaykcb, :manv, :soctvp, :loaixn, :stt, :macls, ";
                sql += "           :soluong, :dongia, :giabh, :chenhlech, :dichvu, :miengiam, :ptmiengiam, :thanhtien, :dath, :dain, :dathu,";
                sql += "           :taikhoan, :tenmay, :xoa, :thangkt, :namkt, :maicd, :kqcdoan, :dongiausd, :thanhtienusd, :tygia";
                sql += "           )";
            }
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add("mabn", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Mabn;
            cmd.Parameters.Add("makb", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Makb;
            // noitru and stt are written as the fixed value 0, whatever the entity holds.
            cmd.Parameters.Add("noitru", NpgsqlDbType.Numeric).Value = 0;
            cmd.Parameters.Add("madt", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Madt;
            cmd.Parameters.Add("madv", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Madv;
            cmd.Parameters.Add("maphong", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Maphong;
            // Unlike CapNhatThuChi, which stamps its date from the server clock, ngaykcb here
            // comes straight from the entity.
            cmd.Parameters.Add("ngaykcb", NpgsqlDbType.Timestamp).Value = IN_CDTuDo.IN_CLSIE.Ngaykcb;
            cmd.Parameters.Add("manv", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Manv;
            cmd.Parameters.Add("soctvp", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Soctvp;
            cmd.Parameters.Add("loaixn", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Loaixn;
            cmd.Parameters.Add("stt", NpgsqlDbType.Numeric).Value = 0;
            cmd.Parameters.Add("macls", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Macls;
            cmd.Parameters.Add("soluong", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Soluong;
            cmd.Parameters.Add("dongia", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Dongia;
            cmd.Parameters.Add("giabh", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Giabh;
            cmd.Parameters.Add("chenhlech", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Chenhlech;
            cmd.Parameters.Add("miengiam", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Miengiam;
            cmd.Parameters.Add("ptmiengiam", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Ptmiengiam;
            cmd.Parameters.Add("thanhtien", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Thanhtien;
            cmd.Parameters.Add("dath", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Dath;
            cmd.Parameters.Add("dain", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Dain;
            cmd.Parameters.Add("dathu", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Dathu;
            cmd.Parameters.Add("taikhoan", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Taikhoan;
            cmd.Parameters.Add("tenmay", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Tenmay;
            cmd.Parameters.Add("xoa", NpgsqlDbType.Numeric).Value = IN_CDTuDo.IN_CLSIE.Xoa;
            cmd.Parameters.Add("thangkt", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Thangkt;
            cmd.Parameters.Add("namkt", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Namkt;
            cmd.Parameters.Add("maicd", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Maicd;
            cmd.Parameters.Add("kqcdoan", NpgsqlDbType.Varchar).Value = IN_CDTuDo.IN_CLSIE.Kqcdoan;
            // The order entity carries no service flag and no foreign-currency amounts, so these
            // are stored as NULL.
            cmd.Parameters.Add("dichvu", NpgsqlDbType.Numeric).Value = DBNull.Value;
            cmd.Parameters.Add("dongiausd", NpgsqlDbType.Numeric).Value = DBNull.Value;
            cmd.Parameters.Add("thanhtienusd", NpgsqlDbType.Numeric).Value = DBNull.Value;
            cmd.Parameters.Add("tygia", NpgsqlDbType.Numeric).Value = DBNull.Value;
            // The insert commits or rolls back with the caller's transaction, so it can be grouped
            // with a CapNhatThuChi call that uses the same transaction.
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        #endregion
    }
}
