/*
 * Builds PostgreSQL report queries as strings, runs them through Npgsql on the existing conn, and
 * returns the results as a DataSet. RptThatThu picks one of four SELECTs over congno, or a UNION
 * ALL of two of them, from iFormThatThu, with date filters chosen by iTheoNgay. It then runs a
 * second query over thuchi for the maba values it found and adds that result as a second table.
 * TestRptTongHopThuChi lists thuchi rows for a date range and accounting month, optionally for one
 * taikhoan. Both methods reassign the instance members ds, da and cmd on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
	public partial class ReportAdapter
	{
		#region Bao cao thu tien tong hop
		/// <summary>
		/// Returns table "thatthu" with one row per congno record whose thatthu or miengiam is
		/// positive, plus table "colapphieuthu" when "thatthu" has rows. ngaybd and ngaykt bound
		/// the range inclusively by calendar day. thangkt and namkt are bound as varchar and only
		/// matter in the filters that name them.
		/// </summary>
		public DataSet RptThatThu(System.DateTime ngaybd, System.DateTime ngaykt, string thangkt, string namkt, int iFormThatThu, int iTheoNgay)
		{
			// Replacing ds here means a DataSet returned by an earlier call is no longer the one
			// this adapter holds.
			ds = new DataSet();
			da = new NpgsqlDataAdapter();
			string csql = "";
			// sql2 reads congno joined to its registration on mabn and makb. tongthu is tamung +
			// thu - chi with nulls as 0 (500 + 200 - 100 = 600). psno falls back to thatthu +
			// tamung - chi when the stored psno is 0 or null (300 + 500 - 100 = 700). Registration
			// date fills both ngayvv and ngayrv, and soluu and kqcdoan are empty, so the columns
			// line up with sql4.
			string sql2 = "";
			// sql3 mirrors sql2 but puts miengiam in the thatthu column and in the psno fallback,
			// keeping rows whose miengiam is positive.
			string sql3 = "";
			// sql4 starts from bnnoitru rows with namvien = 1 whose registration is not deleted
			// and has empty tiepnhan, then LEFT JOINs congno on maba. The final cn.thatthu > 0
			// drops patients with no matching congno row, because a NULL comparison is not true.
			// Its select list has the same order and aliases as sql2, which form 4's UNION ALL
			// relies on.
			string sql4 = "";
			// sql5 is sql4 with miengiam in place of thatthu, in the same column order as sql3.
			string sql5 = "";

			// where filters sql2 and sql3. iNgay3 is placed inside the inpatient subquery of sql4
			// and sql5, and iNgay5 goes into the ON clause of their congno join.
			string where = "";
			string iNgay3 = "";
			string iNgay5 = "";

			// Filters by registration date, and inpatient rows by ngayrv plus the thangrv/namrv
			// month. The ::date casts drop the time part, so a registration at 14:30 on ngaykt
			// still counts.
			if (iTheoNgay == 0)
			{
				where = "     dk.ngaydk::date >= :ngaybd " +
						" AND dk.ngaydk::date <= :ngaykt ";

				iNgay3 = " AND nt.ngayrv >= :ngaybd " +
						 " AND nt.ngayrv <= :ngaykt " +
						 " AND nt.thangrv = :thangkt " +
						 " AND nt.namrv = :namkt ";

				iNgay5 = "";

			}
			else if (iTheoNgay == 1)
			{
				// Forms 1, 3 and 5 select miengiam and filter on cn.ngaymg. Other values filter on
				// cn.ngaytt.
				if (iFormThatThu == 1 || iFormThatThu == 3 || iFormThatThu == 5)
				{
					where = "     cn.ngaymg::date >= :ngaybd " +
							" AND cn.ngaymg::date <= :ngaykt ";

					iNgay3 = " AND nt.thangrv = :thangkt " +
							 " AND nt.namrv = :namkt ";

					// This goes into the LEFT JOIN's ON clause. A congno row matches when its
					// month and year equal thangkt and namkt, or when both are null or empty. For
					// example, a null thangmg with an empty nammg passes.
					iNgay5 = " AND cn.ngaymg::date >= :ngaybd " +
							 " AND cn.ngaymg::date <= :ngaykt " +
							 " AND ((cn.thangmg = :thangkt AND cn.nammg = :namkt) OR (COALESCE(cn.thangmg,'') = '' AND COALESCE(cn.nammg,'') = ''))";
				}
				else
				{
					where = "     cn.ngaytt::date >= :ngaybd " +
							" AND cn.ngaytt::date <= :ngaykt ";

					iNgay3 = " AND nt.thangrv = :thangkt " +
							 " AND nt.namrv = :namkt ";

					iNgay5 = " AND cn.ngaytt::date >= :ngaybd " +
							 " AND cn.ngaytt::date <= :ngaykt " +
							 " AND ((cn.thangtt = :thangkt AND cn.namtt = :namkt) OR (COALESCE(cn.thangtt,'') = '' AND COALESCE(cn.namtt,'') = '')) ";
				}
			}

			// Under iTheoNgay 1, the inpatient subquery has no month or year filter. sql4 and sql5
			// are then narrowed only by the congno conditions in iNgay5 and the final WHERE.
			if (iTheoNgay == 1)
				iNgay3 = "";

			//Ct
			sql2 =
			@" SELECT  (bn.holot || ' ' || bn.ten) AS hoten," +
			@"       bn.diachi," +
			@"          (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu," +
			@"          (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam," +
			@"          (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0)-COALESCE(cn.chi,0)) as tongthu," +
			@"          CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.thatthu,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END" +
			@" AS psno," +
			@"          COALESCE(cn.thatthu,0) as thatthu," +
			@"          cn.makb as maba," +
			@" dk.ngaydk as ngayvv, dk.ngaydk as ngayrv," +
			@" '' as soluu, '' as kqcdoan, dk.madt, dt.tendt," +
			@"          dv.tendv" +
			@" FROM current.congno cn" +
			@" INNER JOIN current.dmbenhnhan bn ON (cn.mabn = bn.mabn)" +
			@" INNER JOIN current.psdangky dk ON (cn.mabn = dk.mabn AND cn.makb = dk.makb)" +
			@" INNER JOIN current.dmdoituong dt ON (dk.madt = dt.madt)" +
			@" INNER JOIN current.dmdonvi dv ON (dk.madv = dv.madv)" +
			@" WHERE " + where + "" +
			@"     AND COALESCE(cn.thatthu,0) > 0";

			//Mien giam
			sql3 =
			@" SELECT (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi," +
			@"         (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu," +
			@"         (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam," +
			@"         (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0) - COALESCE(cn.chi,0)) as tongthu," +
			@"         CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.miengiam,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END" +
			@" AS psno," +
			@"         COALESCE(cn.miengiam,0) as thatthu," +
			@"          cn.makb as maba," +
			@" dk.ngaydk as ngayvv, dk.ngaydk as ngayrv," +
			@" '' as soluu, '' as kqcdoan, dk.madt, dt.tendt," +
			@"          dv.tendv" +
			@" FROM current.congno cn" +
			@" INNER JOIN current.dmbenhnhan bn ON (cn.mabn = bn.mabn)" +
			@" INNER JOIN current.psdangky dk ON (cn.mabn = dk.mabn AND cn.makb = dk.makb)" +
			@" INNER JOIN current.dmdoituong dt ON (dk.madt = dt.madt)" +
			@" INNER JOIN current.dmdonvi dv ON (dk.madv = dv.madv)" +
			@" WHERE " + where + "" +
			@"     AND COALESCE(cn.miengiam,0) > 0";

			//Ct
			sql4 =
			@"  SELECT (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi," +
			@"       (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu," +
			@"       (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam," +
			@"       (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0)-COALESCE(cn.chi,0)) AS tongthu," +
			@"       CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.thatthu,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END" +
			@" AS psno," +
			@"       COALESCE(cn.thatthu,0) as thatthu," +
			@"       bn1.maba, bn1.ngayvv, bn1.ngayrv, bn1.soluu, bn1.kqcdoan, bn1.madt, bn1.tendt," +
			@"       dv.tendv " +
			@"  FROM " +
			@"      (SELECT nt.mabn, nt.maba, nt.ngayvv, nt.ngayrv, nt.soluu, nt.kqcdoan, " +
			@"          nt.madt, dt.tendt, nt.madv" +
			"       FROM current.bnnoitru nt, current.psdangky dk, current.dmdoituong dt" +
			@"       WHERE nt.mabn = dk.mabn " +
			"          AND nt.maba = dk.maba " +
			"          AND nt.namvien = 1 " +
			"          " + iNgay3 + "" +
			"          AND dk.madt = dt.madt" +
			@"           AND COALESCE(dk.tiepnhan,'')='' " +
			@"           AND dk.xoa = 0) bn1" +
			@"  LEFT JOIN current.congno cn ON bn1.maba = cn.maba " + iNgay5 + "" +
			@"  LEFT JOIN current.dmbenhnhan bn ON bn1.mabn = bn.mabn " +
			@"  INNER JOIN current.dmdonvi dv ON bn1.madv = dv.madv " +
			@"  WHERE cn.thatthu > 0";


			//Mien giam
			sql5 =
			@"  SELECT (bn.holot || ' ' || bn.ten) AS hoten,bn.diachi," +
			@"       (CASE WHEN bn.gioitinh = 0 THEN date_part('year', bn.ngaysinh) END) AS namsinhnu," +
			@"       (CASE WHEN bn.gioitinh = 1 THEN date_part('year', bn.ngaysinh) END) AS namsinhnam," +
			@"       (COALESCE(cn.tamung,0)+COALESCE(cn.thu,0) - COALESCE(cn.chi,0)) as tongthu," +
			@"       CASE WHEN COALESCE(cn.psno,0) = 0 THEN COALESCE(cn.miengiam,0) + COALESCE(cn.tamung,0) - COALESCE(cn.chi,0) ELSE COALESCE(cn.psno,0) END" +
			@" AS psno," +
			@"       COALESCE(cn.miengiam,0) as thatthu," +
			@"       bn1.maba, bn1.ngayvv, bn1.ngayrv, bn1.soluu, bn1.kqcdoan, bn1.madt, bn1.tendt," +
			@"       dv.tendv " +
			@"  FROM " +
			@"      (SELECT nt.mabn, nt.maba, nt.ngayvv, nt.ngayrv, nt.soluu, nt.kqcdoan, " +
			@"          nt.madt, dt.tendt, nt.madv" +
			@"       FROM current.bnnoitru nt, current.psdangky dk, current.dmdoituong dt" +
			@"       WHERE nt.mabn = dk.mabn " +
			"          AND nt.maba = dk.maba " +
			"          AND nt.namvien = 1 " +
			"          " + iNgay3 + "" +
			@"          AND dk.madt = dt.madt" +
			@"           AND COALESCE(dk.tiepnhan,'')='' " +
			@"           AND dk.xoa = 0) bn1" +
			@"  LEFT JOIN current.congno cn ON bn1.maba = cn.maba " + iNgay5 + "" +
			@"  LEFT JOIN current.dmbenhnhan bn ON bn1.mabn = bn.mabn " +
			@"  INNER JOIN current.dmdonvi dv ON bn1.madv = dv.madv " +
			@"  WHERE cn.miengiam > 0 ";

			// 0 and 1 are inpatient, 2 and 3 are registration-based, and 4 combines sql4 with
			// sql2. Every other value combines sql5 with sql3. Single-source forms sort by bn.ten.
			if (iFormThatThu == 0)
			{
				csql = sql4 + " ORDER BY bn.ten ";
			}
			else if (iFormThatThu == 1)
			{
				csql = sql5 + " ORDER BY bn.ten ";
			}
			else if (iFormThatThu == 2)
			{
				csql = sql2 + " ORDER BY bn.ten ";
			}
			else if (iFormThatThu == 3)
			{
				csql = sql3 + " ORDER BY bn.ten ";
			}
			else if (iFormThatThu == 4)
			{
				// The combined forms carry no ORDER BY, so row order is left to PostgreSQL. Both
				// halves must keep the same column count and types.
				csql = sql4 + " UNION ALL " + sql2;
			}
			else
			{
				csql = sql5 + " UNION ALL " + sql3;
			}

			#region Khoi tao

			// All four parameters are bound on every path and matched by name to the :ngaybd,
			// :ngaykt, :thangkt and :namkt placeholders.
			cmd = new NpgsqlCommand(csql, conn);
			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
			da.SelectCommand = cmd;
			try
			{
				da.Fill(ds, "thatthu");

				// The column is added with string type and this method leaves it null in every
				// row. AcceptChanges then marks the rows unchanged.
				ds.Tables["thatthu"].Columns.Add("colapphieuthu");
				ds.AcceptChanges();
			}
			catch (NpgsqlException ex)
			{
				throw ex;
			}

			// With no rows, ds holds only the empty "thatthu" table and no "colapphieuthu" table,
			// so readers must check for it.
			if (ds.Tables["thatthu"].Rows.Count > 0)
			{
				string cmabn = "";
				List<string> mabaList = new List<string>();
				for (int i = 0; i < ds.Tables["thatthu"].Rows.Count; i++)
				{
					// Builds one named placeholder per row. Three rows give
					// ":maba0,:maba1,:maba2," before the trailing comma is cut. Repeated maba
					// values each get their own slot.
					cmabn = cmabn + ":maba" + i + ",";
					// A DBNull maba becomes an empty string here and is sent like any other value.
					mabaList.Add(ds.Tables["thatthu"].Rows[i]["maba"].ToString());
				}
				if (cmabn.Length > 0)
				{
					cmabn = cmabn.Remove((cmabn.Length - 1), 1);

					// DISTINCT returns each maba once if it has at least one non-deleted thuchi
					// row with loai 'pt' or 'ttu', however many such rows exist.
					string csql3 = " select " +
								  "     distinct tc.makb as maba " +
								  "  from " +
								  "       current.thuchi tc " +
								  "  where " +
								  "       tc.xoa = 0 " +
								  "    and tc.makb in (" + cmabn + ")" +
								  "    and tc.loai in ('pt','ttu') ";
					cmd = new NpgsqlCommand(csql3,conn);
					for (int j = 0; j < mabaList.Count; j++)
					{
						// The name "maba" + j must follow the same numbering as the placeholders
						// built from i above.
						cmd.Parameters.Add(new NpgsqlParameter("maba" + j, NpgsqlDbType.Varchar)).Value = mabaList[j];
					}
					da = new NpgsqlDataAdapter();
					da.SelectCommand = cmd;
					// dt is an instance member. The table is added to ds as "colapphieuthu", the
					// same name as the column added to "thatthu".
					dt = new DataTable();
					try
					{
						da.Fill(dt);

						dt.TableName = "colapphieuthu";
						ds.Tables.Add(dt);
					}
					catch (Exception exx)
					{
						throw exx;
					}
				}

			}
			#endregion
			return ds;
		} 
		#endregion

		/*
		*  Báo cáo thu chi tiền mặt
		*  @Param        : taikhoan, noitru, ngaybd, ngaykt, thangkt, namkt
		*/
		public DataSet TestRptTongHopThuChi(string taikhoan, int noitru, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
		{
			// Fills table "thuchi" with non-deleted thuchi rows whose ngayct date lies in the
			// range and whose thangkt/namkt match. An empty taikhoan means no account filter.
			// Otherwise btrim strips spaces from the stored tc.taikhoan but not from the
			// parameter. noitru 1 returns inpatient rows only; any other value unions outpatient
			// and inpatient rows.
			ds = new DataSet();
			da = new NpgsqlDataAdapter();

			string csql = "";
			if (taikhoan == "")
			{
				if (noitru == 1)
				{
					// loai decides where an amount lands: 'tu' goes to tamung, 'ttu' puts
					// thucthuct in thucthu, and 'pc' goes to chi. Any other loai leaves all three
					// null. The CASE filter keeps a 'ttu' row with thucthu 0 and thucthuct 50.
					// tuoi adds a unit text for dvttuoi 2 or 3, e.g. 5 with dvttuoi 2 gives "5
					// Th".
					csql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
						   " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
						   " tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
						   " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
						   " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
						   " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " + 
						   " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " + 
						   " tc.tenmay " +
						   " FROM current.thuchi tc, current.dmbenhnhan bn, " +
						   "   current.psdangky dk, " +
						   "   current.dmdoituong dt, " +
						   "   current.dmdonvi dv " +
						   " WHERE tc.mabn = bn.mabn " +
						   "   AND tc.mabn = dk.mabn " +
						   "   AND tc.makb = dk.maba " +
						   "   AND tc.madt = dt.madt " +
						   "   AND tc.madv = dv.madv " +
						   "   AND tc.ngayct::date >= :ngaybd " +
						   "   AND tc.ngayct::date <= :ngaykt " +
						   "   AND tc.thangkt = :thangkt " +
						   "   AND tc.namkt = :namkt " +
						   "   AND tc.xoa = 0 " +
						   "   AND tc.noitru = 1 " +
						   "   AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END) " +
						   "  AND dk.xoa = 0 " +
						   "   AND COALESCE(dk.tiepnhan,'') = '' " +
						   "   AND COALESCE(dk.maba,'') <> '' " +
						   " ORDER BY tenmay, ngayct, soct ";
				}
				else
				{
					// Outpatient rows show tc.thucthu as is, with tamung and chi fixed at 0 and no
					// positive-amount condition. Age comes from a derived set built two ways. One
					// part is registrations of the thangkt/namkt month keyed by makb. The other is
					// registrations whose bnnoitru has toangoaitru = 1 inside the range, keyed by
					// maba. UNION removes duplicate rows, and because nt.toangoaitru is tested in
					// WHERE, that LEFT JOIN acts as an inner join.
					csql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi, tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
						   " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, 0 as tamung, tc.thucthu, 0 as chi, tc.tenmay " +
						   " FROM current.thuchi tc, current.dmbenhnhan bn, " +
						   "   (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
						   "        FROM current.psdangky dk " +
						   "        WHERE dk.xoa = 0 " +
						   "            AND COALESCE(dk.tiepnhan,'') = '' " +
						   "            AND dk.thangkt = :thangkt " +
						   "            AND dk.namkt = :namkt " +
						   "  UNION " +
						   "  SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
						   "        FROM current.psdangky dk " +
						   "        LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba " +
						   "        WHERE dk.xoa = 0 " +
						   "            AND COALESCE(dk.tiepnhan,'') = '' " +
						   "            AND nt.toangoaitru = 1 " +
						   "            AND nt.ngaytoangoaitru >= :ngaybd " +
						   "            AND nt.ngaytoangoaitru <= :ngaykt " +
						   " ) dk, " +
						   "   current.dmdoituong dt, " +
						   "   current.dmdonvi dv " +
						   " WHERE tc.mabn = bn.mabn " +
						   "   AND tc.makb = dk.makb " +
						   "   AND tc.mabn = dk.mabn " +
						   "   AND tc.madt = dt.madt " +
						   "   AND tc.madv = dv.madv " +
						   "   AND tc.ngayct::date >= :ngaybd " +
						   "   AND tc.ngayct::date <= :ngaykt " +
						   "   AND tc.thangkt = :thangkt " +
						   "   AND tc.namkt = :namkt " +
						   "   AND tc.xoa = 0 " +
						   "   AND tc.noitru = 0 " +
						   " UNION ALL  " +
						   " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
						   " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
						   " tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
						   " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
						   " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
						   " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " + 
						   " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " + 
						   " tc.tenmay " +
						   " FROM current.thuchi tc, current.dmbenhnhan bn, " +
						   "   current.psdangky dk, " +
						   "   current.dmdoituong dt, " +
						   "   current.dmdonvi dv " +
						   " WHERE tc.mabn = bn.mabn " +
						   "   AND tc.mabn = dk.mabn " +
						   "   AND tc.makb = dk.maba " +
						   "   AND tc.madt = dt.madt " +
						   "   AND tc.madv = dv.madv " +
						   "   AND tc.ngayct::date >= :ngaybd " +
						   "   AND tc.ngayct::date <= :ngaykt " +
						   "   AND tc.thangkt = :thangkt " +
						   "   AND tc.namkt = :namkt " +
						   "   AND tc.xoa = 0 " +
						   "   AND tc.noitru = 1 " +
						   "   AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END) " +
						   "  AND dk.xoa = 0 " +
						   "   AND COALESCE(dk.tiepnhan,'') = '' " +
						   "   AND COALESCE(dk.maba,'') <> '' " +
						   " ORDER BY tenmay, ngayct, soct ";
				}
			}
			else
			{
				// Same query shapes as above, with the btrim(tc.taikhoan) = :taikhoan condition in
				// each half.
				if (noitru == 1)
				{
					csql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
						   " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
						   " tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
						   " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
						   " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
						   " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " +
						   " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " +
						   " tc.tenmay " +
						   " FROM current.thuchi tc, current.dmbenhnhan bn, " +
						   "   current.psdangky dk, " +
						   "   current.dmdoituong dt, " +
						   "   current.dmdonvi dv " +
						   " WHERE tc.mabn = bn.mabn " +
						   "   AND tc.mabn = dk.mabn " +
						   "   AND tc.makb = dk.maba " +
						   "   AND tc.madt = dt.madt " +
						   "   AND tc.madv = dv.madv " +
						   "   AND tc.ngayct::date >= :ngaybd " +
						   "   AND tc.ngayct::date <= :ngaykt " +
						   "   AND tc.thangkt = :thangkt " +
						   "   AND tc.namkt = :namkt " +
						   "   AND tc.xoa = 0 " +
						   "   AND btrim(tc.taikhoan,' ') = :taikhoan " +
						   "   AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END) " +
						   "   AND tc.noitru = 1 " +
						   "   AND dk.xoa = 0 " +
						   "   AND COALESCE(dk.tiepnhan,'') = '' " +
						   "   AND COALESCE(dk.maba,'') <> '' " +
						   " ORDER BY tenmay, ngayct, soct ";
				}
				else
				{
					// The trailing ORDER BY sorts the whole UNION ALL result by the output names
					// tenmay, ngayct and soct. Outpatient and inpatient rows are therefore
					// interleaved, not kept in two blocks.
					csql = " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, dk.tuoi, tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
						   " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, 0 as tamung, tc.thucthu, 0 as chi, tc.tenmay " +
						   " FROM current.thuchi tc, current.dmbenhnhan bn, " +
						   "   (SELECT dk.mabn, dk.makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
						   "        FROM current.psdangky dk " +
						   "        WHERE dk.xoa = 0 " +
						   "            AND COALESCE(dk.tiepnhan,'') = '' " +
						   "            AND dk.thangkt = :thangkt " +
						   "            AND dk.namkt = :namkt " +
						   "  UNION " +
						   "  SELECT dk.mabn, dk.maba AS makb, dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi " +
						   "        FROM current.psdangky dk " +
						   "        LEFT JOIN current.bnnoitru nt ON dk.mabn = nt.mabn AND dk.maba = nt.maba " +
						   "        WHERE dk.xoa = 0 " +
						   "            AND COALESCE(dk.tiepnhan,'') = '' " +
						   "            AND nt.toangoaitru = 1 " +
						   "            AND nt.ngaytoangoaitru >= :ngaybd " +
						   "            AND nt.ngaytoangoaitru <= :ngaykt " +
						   " ) dk, " +
						   "   current.dmdoituong dt, " +
						   "   current.dmdonvi dv " +
						   " WHERE tc.mabn = bn.mabn " +
						   "   AND tc.makb = dk.makb " +
						   "   AND tc.mabn = dk.mabn " +
						   "   AND tc.madt = dt.madt " +
						   "   AND tc.madv = dv.madv " +
						   "   AND tc.ngayct::date >= :ngaybd " +
						   "   AND tc.ngayct::date <= :ngaykt " +
						   "   AND tc.thangkt = :thangkt " +
						   "   AND tc.namkt = :namkt " +
						   "   AND tc.xoa = 0 " +
						   "   AND btrim(tc.taikhoan,' ') = :taikhoan " +
						   "   AND tc.noitru = 0 " +
						   " UNION ALL " +
						   " SELECT tc.mabn, tc.makb, (bn.holot || ' ' || bn.ten) AS hoten, " +
						   " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi, " +
						   " tc.madt, dt.tendt, dt.bhyt, tc.madv, dv.tendv, " +
						   " tc.soct, tc.sobl, tc.loai, tc.ngayct::date, tc.lydo, " +
						   " (CASE WHEN tc.loai = 'tu' THEN tc.thucthu END) AS tamung, " +
						   " (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct END) AS thucthu, " + 
						   " (CASE WHEN tc.loai = 'pc' THEN tc.thucthu END) AS chi, " + 
						   " tc.tenmay " +
						   " FROM current.thuchi tc, current.dmbenhnhan bn, " +
						   "   current.psdangky dk, " +
						   "   current.dmdoituong dt, " +
						   "   current.dmdonvi dv " +
						   " WHERE tc.mabn = bn.mabn " +
						   "   AND tc.mabn = dk.mabn " +
						   "   AND tc.makb = dk.maba " +
						   "   AND tc.madt = dt.madt " +
						   "   AND tc.madv = dv.madv " +
						   "   AND tc.ngayct::date >= :ngaybd " +
						   "   AND tc.ngayct::date <= :ngaykt " +
						   "   AND tc.thangkt = :thangkt " +
						   "   AND tc.namkt = :namkt " +
						   "   AND tc.xoa = 0 " +
						   "   AND btrim(tc.taikhoan,' ') = :taikhoan " +
						   "   AND (CASE WHEN tc.loai = 'ttu' THEN tc.thucthuct > 0 ELSE tc.thucthu > 0 END) " +
						   "   AND tc.noitru = 1 " +
						   "  AND dk.xoa = 0 " +
						   "   AND COALESCE(dk.tiepnhan,'') = '' " +
						   "   AND COALESCE(dk.maba,'') <> '' " +
						   " ORDER BY tenmay, ngayct, soct ";
				}
			}
			#region Khoi tao

			// taikhoan is bound even when it is empty and the chosen SQL has no :taikhoan
			// placeholder.
			cmd = new NpgsqlCommand(csql, conn);
			cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;
			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;

			da.SelectCommand = cmd;
			try
			{
				// Only NpgsqlException is caught and rethrown; other exceptions reach the caller
				// directly.
				da.Fill(ds, "thuchi");
			}
			catch (NpgsqlException ex)
			{
				throw ex;
			}
			#endregion

			return ds;
		}
	}
}
