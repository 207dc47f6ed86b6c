/*
 * Clears a given number out of fee rows in current.chidinhcls, advances or sets numbering counters
 * in current.capsoct, and posts amounts to a patient's row in current.congno. Each method first
 * casts the entity into the shared cphibenhnhan field and then reads its values from that field.
 * The methods run on the shared conn, and their writes are enlisted in the caller's transaction.
 * The capsoct and congno methods share one pattern: a SELECT checks whether a matching row exists,
 * then either an INSERT creates it or an UPDATE changes it in place.
 */
using System;
using Npgsql;
using NpgsqlTypes;
using OTH.Entity;
using OTH.Adapter;
using OTH.Common.Gas;

namespace HosFees.DataAccess.Adapters
{
	public partial class CPhiBenhNhan
	{
		/// <summary>
		/// Detaches the number in ChungTuV2.SoCT from matching chidinhcls rows of one patient, and
		/// picks which number column to match according to V_frmStatus.
		/// </summary>
		public void XoaCLS(IEntity entity, NpgsqlTransaction trans)
		{
			// The cast throws if the entity is not an Entities.CPhiBenhNhan; the result stays in
			// the shared field for later calls.
			cphibenhnhan = (Entities.CPhiBenhNhan)entity;

			// The filterCon fragments spliced into both SQL texts below are read after this call,
			// so it must stay ahead of the SQL building.
			SetFilterCLS(cphibenhnhan);

			string sql = "";

			// Takes this branch for XoaDVu, or for any status whose name contains "_DVU" ignoring
			// case; such rows are matched on soctvphd, all others on soctvp.
			if (cphibenhnhan.V_frmStatus ==
					Entities.CPhiBenhNhan.StatusEnum.XoaDVu ||
				cphibenhnhan.V_frmStatus.ToString().ToUpper().Contains("_DVU"))
			{
				sql = "";
				sql += " UPDATE    current.chidinhcls as ls ";
				sql += " SET           soctvphd = '', ";
				// soctvp is blanked only when it equals the same number. dathu and loaixn are
				// reset only when soctvp equals the number or is empty, so a row that still
				// carries a different soctvp keeps them. For example, soctvphd 'A' and soctvp 'B'
				// with :soctvp 'A' clears soctvphd only.
				sql += "               soctvp = CASE WHEN  COALESCE(soctvp,'') = :soctvp ";
				sql += "                             THEN '' ELSE soctvp END, ";
				sql += "               dathu = CASE WHEN (COALESCE(soctvp,'') = :soctvp OR COALESCE(soctvp,'') = '') ";
				sql += "                            THEN 0 ELSE dathu END, ";
				sql += "               loaixn = CASE WHEN (COALESCE(soctvp,'') = :soctvp OR COALESCE(soctvp,'') = '') ";
				sql += "                             THEN '' ELSE loaixn END ";
				sql += " FROM      current.dmdoituong as dt ";
				sql += " WHERE     ls.mabn = :mabn ";
				sql += "   AND     " + filterCon.Chidinhcls_load_makb;
				// Rows are selected by soctvphd in this branch, with NULL read as empty.
				sql += "   AND     COALESCE(ls.soctvphd,'') = :soctvp ";
				sql += "   AND     ls.noitru = :noitru ";
				sql += "   AND     ls.madt = dt.madt ";
				sql += "   AND     dt.bhyt IN (0,1,2,4) ";
				sql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
				sql += "   AND     ls.xoa = 0 ";
				// Rows whose dongia, giabh and chenhlech sum to zero or less are left untouched.
				sql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
				// toacon 0 or 2 always qualifies. toacon 1 qualifies only when the object's bhyt
				// is 0 or 4, or is 1 or 2 with a row bhyt of 0, or when the row has a positive
				// chenhlech.
				sql += "   AND     (toacon IN (0,2) OR (toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR COALESCE(ls.chenhlech,0) > 0)))";
			}
			else
			{
				sql = "";
				sql += " UPDATE    current.chidinhcls as ls ";
				sql += " SET           soctvp = '', ";
				// With TachHD_PS equal to 1, soctvphd is cleared along with soctvp and dathu is
				// forced to 0.
				if (cphibenhnhan.ChungTuV2.TachHD_PS == 1)
				{
					sql += "           soctvphd = '', ";
					sql += "           dathu = 0, ";
				}
				else
				{
					// Otherwise dathu becomes 0 when the row has no soctvphd and 1 when it still
					// has one.
					sql += "               dathu = CASE WHEN COALESCE(soctvphd,'') = '' THEN 0 ELSE 1 END, ";
				}
				sql += "               loaixn = '' ";
				sql += " FROM      current.dmdoituong as dt ";
				sql += " WHERE     ls.mabn = :mabn ";
				sql += "   AND     " + filterCon.Chidinhcls_load_makb;
				sql += "   AND     COALESCE(ls.soctvp,'') = :soctvp ";
				sql += "   AND     ls.noitru = :noitru ";
				sql += "   AND     ls.madt = dt.madt ";
				sql += "   AND     dt.bhyt IN (0,1,2,4) ";
				sql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
				sql += "   AND     ls.xoa = 0 ";
				sql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
				// The semicolon ends the first statement; the second UPDATE runs in the same
				// command, against the same parameters.
				sql += "   AND     (toacon IN (0,2) OR (toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR COALESCE(ls.chenhlech,0) > 0))) ;";

				// Removes the number from soctvpcl, but only on rows where the object's bhyt is 1
				// or 2, the row's bhyt is 1, chenhlech is positive and soctvpcl is not empty;
				// every other row keeps its value.
				sql += " UPDATE    current.chidinhcls as ls ";
				sql += " SET           soctvpcl = CASE WHEN (dt.bhyt IN (1,2) AND ls.bhyt = 1 AND ls.chenhlech > 0 ";
				sql += "                                      AND COALESCE(ls.soctvpcl,'') <> '') ";
				sql += "                                THEN ( ";
				// replace removes every occurrence of :soctvp. For example, soctvpcl 'X_' with
				// :soctvp 'X' leaves '_', which is stored as an empty string, while 'X_Y' leaves
				// '_Y' as it is.
				sql += "                                       CASE WHEN replace(COALESCE(ls.soctvpcl,''), :soctvp, '') = '_' ";
				sql += "                                            THEN '' ELSE replace(COALESCE(ls.soctvpcl,''), :soctvp, '') END ";
				sql += "                                     ) ";
				sql += "                                ELSE soctvpcl END ";
				sql += " FROM      current.dmdoituong as dt ";
				sql += " WHERE     ls.mabn = :mabn ";
				sql += "   AND     " + filterCon.Chidinhcls_load_makb;
				sql += "   AND     COALESCE(ls.soctvpcl,'') <> '' ";
				sql += "   AND     ls.noitru = :noitru ";
				sql += "   AND     ls.madt = dt.madt ";
				sql += "   AND     dt.bhyt IN (0,1,2,4) ";
				sql += "   AND     " + filterCon.Chidinhcls_load_ngaykcb;
				sql += "   AND     ls.xoa = 0 ";
				sql += "   AND     (ls.dongia + ls.giabh + ls.chenhlech) > 0 ";
				sql += "   AND     (toacon IN (0,2) OR (toacon = 1 AND ((dt.bhyt IN (1,2) AND ls.bhyt = 0) OR dt.bhyt IN (0,4) OR COALESCE(ls.chenhlech,0) > 0)))";
			}

			NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);

			// makb, maba, ngaylv, thangkt, namkt and loaixn are not named in the literal SQL, but
			// they are bound anyway, so any filterCon fragment that refers to them resolves.
			cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
			cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Makb;
			cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Maba;
			// noitru is 1 only when V_frm is 1; any other V_frm value gives 0.
			cmd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = cphibenhnhan.V_frm == 1 ? 1 : 0;
			cmd.Parameters.Add(new NpgsqlParameter("ngaylv", NpgsqlDbType.Date)).Value = cphibenhnhan.NgaySYS;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
			cmd.Parameters.Add(new NpgsqlParameter("soctvp", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
			cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Loai;

			cmd.Transaction = trans;
			try
			{
				cmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				// The exception returned by CommonMethod.LogException is the one thrown, together
				// with the current method and the entity.
				throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
			}
		}

		/// <summary>
		/// Advances the capsoct counter keyed by month, year, tenmay, loaixn and maloai. A first
		/// use creates the row with stt 1, and each later call adds 1.
		/// </summary>
		public void CapNhatSoCT(IEntity entity, NpgsqlTransaction trans)
		{
			cphibenhnhan = (Entities.CPhiBenhNhan)entity;

			string sql = "";
			sql += " SELECT    capsoct.tenmay ";
			sql += " FROM      current.capsoct ";
			sql += " WHERE     capsoct.thangkt = :thangkt ";
			sql += "   AND     capsoct.namkt = :namkt ";
			sql += "   AND     capsoct.tenmay = :tenmay ";
			sql += "   AND     capsoct.loaixn = :loaixn ";
			sql += "   AND     capsoct.maloai = :maloai";

			NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);

			// When Loai is TU or PC (ignoring case) and the soctnoiboTUHU setting is "1", the
			// uppercased Loai replaces Tenmay as the key. This makes every machine share one
			// counter. A missing setting reads as "" and keeps Tenmay.
			if (cphibenhnhan.Loai.ToUpper() == "TU" || cphibenhnhan.Loai.ToUpper() == "PC")
			{
				if ((cphibenhnhan.Htthamso["soctnoiboTUHU"]?.ToString() ?? "") == "1")
				{
					cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Loai.ToUpper());
				}
				else
				{
					cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
				}
			}
			else
			{
				cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
			}

			// Month and year come from the loadThemCT getters, not from Thangkt and Namkt. The
			// INSERT and UPDATE below use the same getters, so all three statements hit the same
			// key.
			cmd.Parameters.AddWithValue("thangkt", cphibenhnhan.loadThemCT_GetThangKT());
			cmd.Parameters.AddWithValue("namkt", cphibenhnhan.loadThemCT_GetNamKT());

			cmd.Parameters.AddWithValue("loaixn", cphibenhnhan.Loai);
			cmd.Parameters.AddWithValue("maloai", cphibenhnhan.Sttloai);

			// No value, or a NULL or empty tenmay, is treated as no row, so the INSERT branch
			// runs.
			if ((cmd.ExecuteScalar()?.ToString() ?? "") == "")
			{
				sql = "";
				sql += " INSERT INTO current.capsoct(thangkt, namkt, loaixn, ";
				sql += "                             tenmay, stt, maloai)";
				sql += " VALUES( :thangkt, :namkt, :loaixn, ";
				sql += "         :tenmay, :stt, :maloai )";

				cmd = new NpgsqlCommand(sql, conn);

				if (cphibenhnhan.Loai.ToUpper() == "TU" || cphibenhnhan.Loai.ToUpper() == "PC")
				{
					if ((cphibenhnhan.Htthamso["soctnoiboTUHU"]?.ToString() ?? "") == "1")
					{
						cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Loai.ToUpper());
					}
					else
					{
						cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
					}
				}
				else
				{
					cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
				}

				cmd.Parameters.AddWithValue("thangkt", cphibenhnhan.loadThemCT_GetThangKT());
				cmd.Parameters.AddWithValue("namkt", cphibenhnhan.loadThemCT_GetNamKT());

				cmd.Parameters.AddWithValue("loaixn", cphibenhnhan.Loai);
				cmd.Parameters.AddWithValue("maloai", cphibenhnhan.Sttloai);
				// The counter starts at 1 on first insert.
				cmd.Parameters.AddWithValue("stt", 1);

				cmd.Transaction = trans;
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
				}
			}
			else
			{
				sql = "";
				sql += " UPDATE    current.capsoct ";
				// The increment is matched on loaixn, tenmay, thangkt, namkt and maloai.
				sql += " SET       stt = stt+1 ";
				sql += " WHERE     loaixn = :loaixn ";
				sql += "   AND     tenmay = :tenmay ";
				sql += "   AND     thangkt = :thangkt ";
				sql += "   AND     namkt = :namkt ";
				sql += "   AND     maloai = :maloai ";

				cmd = new NpgsqlCommand(sql, conn);

				// tenmay is chosen exactly as for the SELECT; if this rule changes in only one
				// place, the increment will miss the row that was found.
				if (cphibenhnhan.Loai.ToUpper() == "TU" || cphibenhnhan.Loai.ToUpper() == "PC")
				{
					if ((cphibenhnhan.Htthamso["soctnoiboTUHU"]?.ToString() ?? "") == "1")
					{
						cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Loai.ToUpper());
					}
					else
					{
						cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
					}
				}
				else
				{
					cmd.Parameters.AddWithValue("tenmay", cphibenhnhan.Tenmay);
				}
				cmd.Parameters.AddWithValue("loaixn", cphibenhnhan.Loai);
				cmd.Parameters.AddWithValue("maloai", cphibenhnhan.Sttloai);

				cmd.Parameters.AddWithValue("thangkt", cphibenhnhan.loadThemCT_GetThangKT());
				cmd.Parameters.AddWithValue("namkt", cphibenhnhan.loadThemCT_GetNamKT());

				cmd.Transaction = trans;
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
				}
			}
		}

		/// <summary>
		/// Cap nhat BL theo Quyen va Ky Hieu Chung Tu
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="trans"></param>
		public void CapNhatSoBL(IEntity entity, NpgsqlTransaction trans)
		{
			// The counter row for this method is stored with empty thangkt and namkt, so it is not
			// split by month.
			cphibenhnhan = (Entities.CPhiBenhNhan)entity;

			//	Lay tenmay bo sung loai BL
			string tenTypeMANMACHINE = cphibenhnhan.Tenmay + cphibenhnhan.Themsoct.LoaiBL;

			string sql = "";
			sql += " SELECT    capsoct.tenmay ";
			sql += " FROM      current.capsoct ";
			sql += " WHERE     capsoct.thangkt = '' ";
			sql += "   AND     capsoct.namkt = '' ";
			sql += "   AND     capsoct.tenmay = :tenmay ";

			NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
			cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = tenTypeMANMACHINE;
			// quyen and kihieu are bound but not referenced by this SELECT; only tenmay and the
			// empty month and year decide the match.
			cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Quyen;
			cmd.Parameters.Add(new NpgsqlParameter("kihieu", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.KHCT;

			if ((cmd.ExecuteScalar()?.ToString() ?? "") == "")
			{
				sql = "";
				sql += " INSERT INTO current.capsoct(thangkt, namkt, loaixn, ";
				sql += "                             tenmay, stt, maloai)";
				sql += " VALUES( '', '', :quyen, ";
				sql += "         :tenmay, :stt, :kihieu )";

				cmd = new NpgsqlCommand(sql, conn);
				cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = tenTypeMANMACHINE;
				cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Quyen;
				cmd.Parameters.Add(new NpgsqlParameter("kihieu", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.KHCT;
				// stt is set to ChungTuV2.SoBL converted to a number; a non-numeric SoBL makes
				// Convert.ToDecimal throw before anything is written.
				cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlDbType.Integer)).Value = Convert.ToDecimal(cphibenhnhan.ChungTuV2.SoBL);
				cmd.Transaction = trans;

				// Failures in this method are not passed through CommonMethod.LogException; they
				// propagate as thrown.
				cmd.ExecuteNonQuery();
			}
			else
			{
				sql = "";
				sql += " UPDATE    current.capsoct ";
				// Unlike CapNhatSoCT, stt is overwritten with SoBL rather than incremented, and
				// quyen and kihieu replace the stored loaixn and maloai.
				sql += " SET       stt = :stt, loaixn = :quyen, maloai = :kihieu ";
				sql += " WHERE     tenmay = :tenmay ";
				sql += "   AND     thangkt = '' ";
				sql += "   AND     namkt = '' ";

				cmd = new NpgsqlCommand(sql, conn);
				cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = tenTypeMANMACHINE;
				cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlDbType.Integer)).Value = Convert.ToDecimal(cphibenhnhan.ChungTuV2.SoBL);
				cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Quyen;
				cmd.Parameters.Add(new NpgsqlParameter("kihieu", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.KHCT;
				cmd.Transaction = trans;

				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Adds this document's amounts to the patient's live congno row. The row is keyed by makb
		/// when V_frm is 0 and by maba otherwise; if no such row exists, one is created.
		/// </summary>
		public void CapNhatCongNo(IEntity entity, NpgsqlTransaction trans)
		{
			cphibenhnhan = (Entities.CPhiBenhNhan)entity;
			string sql = "";

			sql += " SELECT    cn.mabn ";
			sql += " FROM      current.congno as cn ";
			sql += " WHERE     cn.mabn = :mabn ";
			sql += "   AND     COALESCE(cn.makb,'') = :makb ";
			sql += "   AND     COALESCE(cn.maba,'') = :maba ";
			sql += "   AND     COALESCE(cn.xoa,0) = 0 ";

			NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
			cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
			// With V_frm 0 the key is (Makb, ""), otherwise ("", Maba), and NULL columns compare
			// as empty. The INSERT and UPDATE use the same pair, so they match the row this check
			// finds.
			cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0
					? cphibenhnhan.Makb : "";
			cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0
					? "" : cphibenhnhan.Maba;

			if ((cmd.ExecuteScalar()?.ToString() ?? "") == "")
			{
				sql = "";
				sql += " INSERT INTO current.congno ";
				sql += "       (mabn, makb, maba, nodk, psno, thu, chi,nock, xoa, ngayxoa, ";
				sql += "       thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, ngaymg, ";
				sql += "       ngaytt, taikhoanmg, taikhoantt, tuoi, dvttuoi, ngayvv, ngayrv, madv ) ";
				sql += " VALUES ";
				sql += "       (:mabn, :makb, :maba, 0, :psno, :thu, 0, 0, 0, null, ";
				sql += "       :thangkt, :namkt, 0, 0, 0, 0, null, ";
				sql += "       null, '', '', :tuoi, :dvttuoi, :ngayvv, :ngayrv, :madv ) ";
				sql += " ";

				cmd = new NpgsqlCommand(sql, conn);
				cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
				cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0
						? cphibenhnhan.Makb : "";
				cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0
						? "" : cphibenhnhan.Maba;
				// psno is ThucThu plus MienGiam plus ThatThu. For example, 100 + 20 + 5 gives 125,
				// while thu receives only the 100.
				cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu +
						(cphibenhnhan.ChungTuV2.MienGiam + cphibenhnhan.ChungTuV2.ThatThu);
				cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
				cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Thangkt;
				cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Namkt;
				// Any age above 1000 is stored as 0.
				cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000
						? 0
						: cphibenhnhan.ChungTuV2.Tuoi;
				cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
				// When V_frm is 0, both dates take NgayKB; otherwise they take NgayVV and NgayRV.
				cmd.Parameters.Add(new NpgsqlParameter("ngayvv", NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0
						? cphibenhnhan.ChungTuV2.NgayKB
						: cphibenhnhan.ChungTuV2.NgayVV;
				cmd.Parameters.Add(new NpgsqlParameter("ngayrv", NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0
						? cphibenhnhan.ChungTuV2.NgayKB
						: cphibenhnhan.ChungTuV2.NgayRV;
				cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;

				cmd.Transaction = trans;
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
				}
			}
			else
			{
				sql = "";
				sql += " UPDATE  current.congno  ";
				sql += " SET ";
				sql += "         psno = psno + (:psno), ";
				sql += "         thu = thu +(:thu), ";
				// Columns on the right of SET hold their pre-update values, so the new psno and
				// thu are rebuilt inline. For example, old psno 100, thu 60 and chi, tamung,
				// miengiam and thatthu all 0, with :psno 50 and :thu 30, give psno 150, thu 90 and
				// nock 60.
				sql += "         nock = ((psno + (:psno)) + chi) - (tamung + (thu + (:thu)) + miengiam + thatthu), ";
				sql += "         tuoi = :tuoi, dvttuoi = :dvttuoi, ngayvv = :ngayvv, ngayrv = :ngayrv, madv = :madv ";
				sql += " WHERE ";
				sql += "         coalesce(mabn,'') = :mabn ";
				sql += "   AND   coalesce(makb,'') = :makb ";
				sql += "   AND   coalesce(maba,'') = :maba ";
				// Only live rows (xoa 0 or NULL) are updated, the same rows the existence check above finds.
				sql += "   AND   coalesce(xoa,0) = 0 ";
				sql += " ";

				cmd = new NpgsqlCommand(sql, conn);
				cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
				cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0
						? cphibenhnhan.Makb : "";
				cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == 0
						? "" : cphibenhnhan.Maba;
				// The added psno uses the same sum as on insert. thu, however, uses ThucThuCT here
				// rather than the ThucThu used on insert.
				cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = (cphibenhnhan.ChungTuV2.ThucThu +
						cphibenhnhan.ChungTuV2.MienGiam) + cphibenhnhan.ChungTuV2.ThatThu;
				// Tong thu theo tung chung tu
				cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuCT;
				cmd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000
						? 0
						: cphibenhnhan.ChungTuV2.Tuoi;
				cmd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
				cmd.Parameters.Add(new NpgsqlParameter("ngayvv", NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0
						? cphibenhnhan.ChungTuV2.NgayKB
						: cphibenhnhan.ChungTuV2.NgayVV;
				cmd.Parameters.Add(new NpgsqlParameter("ngayrv", NpgsqlDbType.Timestamp)).Value = cphibenhnhan.V_frm == 0
						? cphibenhnhan.ChungTuV2.NgayKB
						: cphibenhnhan.ChungTuV2.NgayRV;
				cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;

				cmd.Transaction = trans;
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					// A failed update is rethrown through CommonMethod.LogException, as on the
					// insert path.
					throw CommonMethod.LogException(ex, new System.Diagnostics.StackFrame().GetMethod(), entity);
				}
			}
		}
	}
}
