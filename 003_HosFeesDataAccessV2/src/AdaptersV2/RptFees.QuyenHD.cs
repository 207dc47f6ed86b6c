/*
 * Builds PostgreSQL report queries over the receipt rows in current.thuchi, grouped by quyen and
 * khct, and returns the results as DataSets or as a single sum. Each public method casts the
 * entity to RptFees and keeps it in shared instance fields, along with the SQL text, command,
 * adapter and DataSet. It then appends a loaibldv filter and one of three time filters and passes
 * the text through ClsCurrentTable.FDW_SQL before creating the command on conn. The OR-list time
 * filter uses :htthangN and :htnamN placeholders, which AddThangKTParameters binds by walking
 * htThangKT in the same order. Both book reports then rewrite blxoa in memory to list the numbers
 * in each row's range that are missing from the used list.
 */
namespace HosFees.DataAccessV2.AdaptersV2
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using Npgsql;
    using OTH.Common;
    using NpgsqlTypes;
    using HosFees.DataAccessV2;
    using LibraryApp;
    using Ctrl;
    using System.Collections;

    public partial class RptFees
    {
		/// <summary>
		/// Returns table quyenhd with one row per quyen and khct. Each row holds the first and last
		/// receipt number, the counts used and voided, the total collected and the unused tail of
		/// the book from dmquyenbl. After the fill, blxoa is rewritten from the used list into the
		/// list of gaps.
		/// </summary>
		public DataSet QuyenHD(IEntity entity)
		{
			// These assignments replace the shared fields, and AddThangKTParameters later reads
			// rptFees and cmd from them, so they belong to the current call.
			rptFees = (HosFees.DataAccessV2.RptFees)entity;
			ds = new DataSet();
			da = new NpgsqlDataAdapter();
			sql = "";

			#region

			// The unaliased aggregates come back as columns named min and max, and the loop after
			// the fill reads those names. Adding aliases here would break it.
			sql += " SELECT    tc.quyen, tc.khct, min(tongthu.min), max(tc.sobl), ";
			sql += "           (max(float8(tc.sobl)) - min(float8(tc.sobl)) + 1) as dung, ";
			sql += "           ( COALESCE(tongthu.dadung,0) ) as thucdung, ";
			// Voided count is the span from the lowest kept number to the highest number, minus
			// the kept count. Example: min 1, max 10, dadung 8 gives 10 - 1 - 8 + 1 = 2.
			sql += "           ((max(float8(tc.sobl)) - min(float8(tongthu.min)) + 0) - COALESCE(tongthu.dadung,0) + 1) as xoa, ";
			sql += "           tongthu.thucthu as tongtien, ";
			// With a highest number of 120 and denso 200, mincon is '0000121', maxcon is denso and
			// con is 80. At max 200, mincon and maxcon are null and con is 0.
			sql += "           CASE WHEN max(float8(tc.sobl))+1 > float8(bl.denso) ";
			sql += "                THEN null ";
			sql += "                ELSE lpad(text((max(float8(tc.sobl))+1)),7,'0') END as mincon, ";
			sql += "           CASE WHEN max(float8(tc.sobl))+1 > float8(bl.denso) THEN null ELSE bl.denso END as maxcon, ";
			sql += "           (float8(bl.denso) - max(float8(tc.sobl))) as con, ";
			// blxoa first carries the comma-joined kept numbers from tongthu. The post-processing
			// loop reads that list and replaces it with the missing numbers. thuoc is a zero
			// placeholder.
			sql += "           (tongthu.bldung) as blxoa, (0::decimal) as thuoc, (tongthu.thucthu) as cls  ";
			sql += " FROM          current.thuchi tc ";
			sql += " LEFT JOIN     current.dmquyenbl bl ON tc.quyen = bl.quyen AND tc.khct = bl.kyhieu ";
			// tongthu counts and sums only rows with xoa = 0, while the outer query also scans
			// deleted rows. So dung covers every number seen, but thucdung and tongtien count only
			// kept receipts.
			sql += " LEFT JOIN     (SELECT quyen, khct, sum(thucthu) as thucthu, count(sobl) as dadung, ";
			sql += "                       rtrim(current.sumtext((sobl) || ', '),', ') as bldung, ";
			sql += "                       min(tcc.sobl) as min ";
			sql += "                FROM   current.thuchi AS tcc ";
			sql += "                WHERE  xoa = 0 ";
			// BienLai keeps loaibldv 0 and HoaDon keeps loaibldv 1. Any other type adds no
			// loaibldv condition. The same choice is repeated on the outer query below.
			if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
			{   sql += "               AND tcc.loaibldv = 0 "; }
			else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
			{   sql += "               AND tcc.loaibldv = 1 "; }

			// The time filter is chosen in this order: login-based SQL from CreateSQLTimeBC, else
			// a date range plus month and year for monthly reports, else an OR list over
			// htThangKT.
			if (rptFees.rptCondition.UseTimeBCByLogin)
			{
				sql += "  AND "+rptFees.rptCondition.CreateSQLTimeBC("tcc.ngayct", "tcc.thangkt", "tcc.namkt");
			}
			else
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql += "                   AND tcc.ngayct::date >= :ngaybd ";
					sql += "                   AND tcc.ngayct::date <= :ngaykt ";
					sql += "                   AND tcc.thangkt = :thangkt ";
					sql += "                   AND tcc.namkt = :namkt ";
				}
				else
				{
					// With two entries this yields AND ( (tcc.thangkt = :htthang0 AND tcc.namkt =
					// :htnam0) OR (tcc.thangkt = :htthang1 AND tcc.namkt = :htnam1) ). The index
					// must match the one used in AddThangKTParameters.
					int count = 0;
					sql += " AND (";
					foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
					{
						// Only the last entry is left without a trailing OR, so the bracketed
						// condition stays valid SQL.
						if (count == rptFees.rptCondition.htThangKT.Count - 1)
						{
							sql += " (tcc.thangkt = :htthang" + count + " AND tcc.namkt = :htnam" + count + ") ";
						}
						else
						{
							sql += " (tcc.thangkt = :htthang" + count + " AND tcc.namkt = :htnam" + count + ") OR ";
						}
						count++;
					}
					sql += "   )";
				}
			}
			// Rows with loai 'tu', 'pc' or 'pct' are left out both here and in the outer query.
			sql += "                   AND tcc.loai NOT IN ('tu','pc','pct') ";
			sql += "                GROUP BY quyen, khct) tongthu ON tc.quyen = tongthu.quyen AND tc.khct = tongthu.khct ";
			// Rows with an empty sobl are skipped, because sobl is cast to float8 in the
			// aggregates above.
			sql += " WHERE     tc.sobl <> '' ";

			// This repeats the subquery's time filter with the branches in reverse order, so the
			// outer rows and tongthu cover the same period.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql += "     AND   tc.ngayct::date >= :ngaybd ";
					sql += "     AND   tc.ngayct::date <= :ngaykt ";
					sql += "     AND   tc.thangkt = :thangkt ";
					sql += "     AND   tc.namkt = :namkt ";
				}
				else
				{
					int count = 0;
					sql += " AND (";
					foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
					{
						if (count == rptFees.rptCondition.htThangKT.Count - 1)
						{
							sql += " (tc.thangkt = :htthang" + count + " AND tc.namkt = :htnam" + count + ") ";
						}
						else
						{
							sql += " (tc.thangkt = :htthang" + count + " AND tc.namkt = :htnam" + count + ") OR ";
						}
						count++;
					}
					sql += "   )";
				}
			}
			else
			{
				sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
			}

			sql += "     AND   tc.loai NOT IN ('tu','pc','pct') ";

			if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
			{
				sql += " AND tc.loaibldv = 0 ";
			}
			else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
			{
				sql += " AND tc.loaibldv = 1 ";
			}


			// The tongthu columns and bl.denso are grouped on so they can appear unaggregated in
			// the select list.
			sql += "   GROUP BY    tc.quyen, tc.khct, bl.denso, tongthu.thucthu, tongthu.dadung,tongthu.bldung ";
			sql += "   ORDER BY    tc.khct, tc.quyen ";

			#endregion ~ sql

			// FDW_SQL receives the finished text together with ThangKT_FDW. The command is built
			// from its return value, not from sql itself.
			cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
			
			// These four parameters are added whichever time filter branch was taken.
			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
			// This has to run after cmd is assigned, because it adds the htthang and htnam
			// parameters to that command.
			AddThangKTParameters();

			da.SelectCommand = cmd;
			try
			{
				da.Fill(ds, "quyenhd");
				DataTable dtable = ds.Tables["quyenhd"];
				foreach (DataRow row in dtable.Rows)
				{
					string blxoa = "";
					// Walks every number from min to max. Example: min 1, max 5 and a used list
					// '0000001, 0000002, 0000004' give blxoa '0000003, 0000005'.
					for (double i = Convert.ToDouble(Number.ToDecimal(row["min"])); i <= Convert.ToDouble(Number.ToDecimal(row["max"])); i++)
					{
						// The check is a substring search on the comma-joined used list, with the
						// candidate zero-padded to 7 digits to match lpad.
						if (!(row["blxoa"] + "").Contains(i.ToString().PadLeft(7, '0')))
						{
							blxoa += i.ToString().PadLeft(7, '0') + ", ";
						}
					}
					// Strips the final ", " separator. A range with no gaps gets an empty string.
					if (blxoa.Length > 0)
						row["blxoa"] = blxoa.Remove(blxoa.Length - 2);
					else
						row["blxoa"] = "";
				}
				// Marks the rewritten blxoa values as unchanged, so the returned DataSet shows no
				// pending edits.
				ds.AcceptChanges();
			}
			catch (Exception Ex)
			{
				throw Ex;
			}
			return ds;
		}

		/// <summary>
		/// Returns table quyenhd with each book split into blocks of 50 numbers and one row per
		/// block. A row gets the remaining-stock columns only if it holds the book's highest used
		/// number. After the fill, gaps between consecutive blocks are closed and blxoa is built
		/// per block.
		/// </summary>
		public DataSet QuyenHDChiTiet(IEntity entity)
		{
			rptFees = (HosFees.DataAccessV2.RptFees)entity;
			ds = new DataSet();
			da = new NpgsqlDataAdapter();
			sql = "";

			#region

			sql += " select \t\ttc1.khct, tc1.quyen, ";
			// min and max come back as 7-digit padded text, so ordering by min as text matches
			// numeric order for numbers up to 7 digits.
			sql += "               lpad(text(min(CAST(tc1.sobl as numeric))),7,'0') as min, ";
			sql += "               lpad(text(max(CAST(tc1.sobl as numeric))),7,'0') as max, ";
			sql += "               max(CAST(tc1.sobl as numeric)) - min(CAST(tc1.sobl as numeric)) + 1  as dung,  ";
			// Example: a block from 51 to 100 holding 47 kept receipts gives dung 50 and xoa 3.
			sql += "               max(CAST(tc1.sobl as numeric)) - min(CAST(tc1.sobl as numeric)) + 1 - count(tc1.khct) as xoa, ";
			sql += "               sum(tc1.thucthu) as tongtien, ";
			// The tail columns are filled only for the block whose max equals the book's
			// sohientai, and only while sohientai is below denso. All other blocks get null there.
			sql += "               case when ( max(CAST(tc1.sobl as numeric)) = max(bl1.sohientai) and max(bl1.sohientai) < max(cast(bl1.denso as numeric)) ) ";
			sql += "                    then lpad(text(max(bl1.sohientai) + 1),7,'0') else null end as mincon, ";
			sql += "               case when ( max(CAST(tc1.sobl as numeric)) = max(bl1.sohientai) and max(bl1.sohientai) < max(cast(bl1.denso as numeric)) ) ";
			sql += "                    then lpad(text(max(bl1.denso)),7,'0') else null end as maxcon, ";
			sql += "               case when ( max(CAST(tc1.sobl as numeric)) = max(bl1.sohientai) and max(bl1.sohientai) < max(cast(bl1.denso as numeric)) ) ";
			sql += "                    then max(CAST(bl1.denso as numeric)) - max(CAST(tc1.sobl as numeric)) else null end as con, ";
			// Div groups numbers 1–50 as 0 and 51–100 as 1, so the grouping on du below yields one
			// row per 50-number block.
			sql += "               (Div((CAST(tc1.sobl as numeric)-1),50)) as du,             ";
			sql += "               rtrim(current.sumtext(tc1.sobl||', '),', ') as bldung, ";
			// blxoa starts empty and is filled by the loop after the fill.
			sql += "               '' as blxoa, (0::decimal) as thuoc, sum(tc1.thucthu) as cls  ";
			sql += "   from  ";
			sql += "               ( ";
			sql += "               select \t\ttc.khct, tc.quyen, tc.sobl, tc.thucthu ";
			sql += "               from\t\tcurrent.thuchi tc ";
			// tc1 keeps only receipts with xoa = 0 and a non-empty sobl, so deleted numbers appear
			// only as gaps.
			sql += "               where \t\txoa = 0 ";
			if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
			{   sql += "                   AND tc.loaibldv = 0 "; }
			else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
			{   sql += "                   AND tc.loaibldv = 1 "; }
			sql += "                   and     tc.sobl <> '' ";

			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{

				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql += "                   and     ngayct::date >= :ngaybd ";
					sql += "                   and     ngayct::date <= :ngaykt ";
					sql += "                   and     thangkt = :thangkt ";
					sql += "                   and     namkt = :namkt ";
				}
				else
				{
					int count = 0;
					sql += " AND (";
					foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
					{
						if (count == rptFees.rptCondition.htThangKT.Count - 1)
						{
							sql += " (thangkt = :htthang" + count + " AND namkt = :htnam" + count + ") ";
						}
						else
						{
							sql += " (thangkt = :htthang" + count + " AND namkt = :htnam" + count + ") OR ";
						}
						count++;
					}
					sql += "   )";
				}
			}
			else
			{
				sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
			}


			sql += "                   and     tc.loai NOT IN ('tu','pc','pct') ";
			sql += "               order by\ttc.sobl ";
			sql += "               ) tc1 ";
			sql += "   inner join \t ";
			sql += "               ( ";
			// bl1 finds the highest used number per book under the same filters. The inner join to
			// dmquyenbl drops books that have no catalog entry.
			sql += "               select \t\ttc.khct, tc.quyen, max(cast(tc.sobl as numeric)) as sohientai, ";
			sql += "                           bl.tuso, bl.denso ";
			sql += "               from\t\tcurrent.thuchi tc ";
			sql += "               inner join \tcurrent.dmquyenbl bl on (bl.kyhieu = tc.khct and bl.quyen = tc.quyen) ";
			sql += "               where\t\ttc.xoa = 0 ";
			sql += "                   and     tc.sobl <> '' ";
			if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
			{
				sql += "                   AND tc.loaibldv = 0 ";
			}
			else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
			{
				sql += "                   AND tc.loaibldv = 1 ";
			}

			// Uses the same time filter as tc1, so sohientai is the highest number within the
			// report period.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql += "                   and     ngayct::date >= :ngaybd ";
					sql += "                   and     ngayct::date <= :ngaykt ";
					sql += "                   and     thangkt = :thangkt ";
					sql += "                   and     namkt = :namkt ";
				}
				else
				{
					int count = 0;
					sql += " AND (";
					foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
					{
						if (count == rptFees.rptCondition.htThangKT.Count - 1)
						{
							sql += " (thangkt = :htthang" + count + " AND namkt = :htnam" + count + ") ";
						}
						else
						{
							sql += " (thangkt = :htthang" + count + " AND namkt = :htnam" + count + ") OR ";
						}
						count++;
					}
					sql += "   )";
				}
			}
			else
			{
				sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
			}

			sql += "                   and     tc.loai NOT IN ('tu','pc','pct') ";

			sql += "               group by\ttc.khct, tc.quyen, bl.tuso, bl.denso ";
			sql += "               ) bl1 on (bl1.khct = tc1.khct and bl1.quyen = tc1.quyen) ";
			// tc1 is grouped by khct, quyen and block, so one book can produce several rows.
			sql += "   group by \ttc1.khct, tc1.quyen, du ";
			// Rows of the same book stay adjacent and ascending, which the gap-closing loop needs,
			// because it compares each row with the row just before it.
			sql += "   order by \tkhct, quyen, min ";
			sql += " ";

			#endregion ~ sql

			cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);

			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
			// The :htthangN and :htnamN names appear in both subqueries, and a single binding per
			// name serves both.
			AddThangKTParameters();

			da.SelectCommand = cmd;
			try
			{
				da.Fill(ds, "quyenhd");
				DataTable dtable = ds.Tables["quyenhd"];
				// dem is the index of the current row, used to reach the previous row.
				int dem = 0;
				foreach (DataRow row in dtable.Rows)
				{
					// From a book's second row on, a block whose lowest number is not one past the
					// previous row's highest is widened back to close the gap. The missing numbers
					// count as used and voided. Example: previous max 50, this min 53 gives min
					// 0000051, with dung and xoa each increased by 2.
					if (dem != 0 && dem != dtable.Rows.Count && row["khct"] + "" == dtable.Rows[dem - 1]["khct"] + "" && row["quyen"] + "" == dtable.Rows[dem - 1]["quyen"] + "")
					{
						// The previous row's max is read unmodified, because the loop only
						// rewrites min.
						double min1 = Convert.ToDouble(row["min"] + "");
						double max1 = Convert.ToDouble(dtable.Rows[dem - 1]["max"] + "");
						if (min1 != max1 + 1)
						{
							row["min"] = (max1 + 1).ToString().PadLeft(7, '0');
							row["dung"] = Convert.ToDouble(row["dung"]) + (min1 - (max1 + 1));
							row["xoa"] = Convert.ToDouble(row["xoa"]) + (min1 - (max1 + 1));
						}

					}
					dem++;

					// bldung holds only this block's kept numbers, so any numbers added by
					// widening min land in blxoa.
					string bldung = row["bldung"] + "";
					string blxoa = "";
					string sp = "";
					double min = Convert.ToDouble(row["min"] + "");
					double max = Convert.ToDouble(row["max"] + "");
					// Runs from the min that may have just been widened through max. It pads each
					// number to 7 digits to match the lpad output.
					for (double i = min; i <= max; i++)
					{
						sp = i.ToString().PadLeft(7, '0');

						if (!bldung.Contains(sp))
						{
							blxoa += sp + ", ";
						}
					}
					if (blxoa.Length > 0)
						row["blxoa"] = blxoa.Remove(blxoa.Length - 2);
					else
						row["blxoa"] = "";
				}
				// Commits the rewritten min, dung, xoa and blxoa values so the DataSet reports no
				// pending changes.
				ds.AcceptChanges();
			}
			catch (Exception Ex)
			{
				throw Ex;
			}
			return ds;
		}

		/// <summary>
		/// Returns table thuoc with one row per quyen and khct. Each row holds the drug cost summed
		/// from pshdxn lines linked to 'pt' and 'ttu' receipts in the report period. No loaibldv
		/// filter is applied here.
		/// </summary>
		public DataSet ChiPhiThuocTheoLai(IEntity entity)
		{
			rptFees = (HosFees.DataAccessV2.RptFees)entity;
			ds = new DataSet();

			#region

			sql = " ";
			// The inpatient and outpatient branches use the same formula. For insured subjects and
			// insured lines with giabhyt > 0, the cost is thanhtienbhyt times ptthu percent plus
			// the uncovered part. Example: 80 at 20% plus 20 gives 36.
			sql += " SELECT   tc.quyen, tc.khct, sum( ";
			sql += "          case when tc.noitru = 1 then ";
			sql += "                    ( ";
			sql += "                    case when dt.bhyt in (1,2) and hd.bhyt = 1 then ( ";
			sql += "                         case when hd.giabhyt > 0 then hd.thanhtienbhyt * 0.01 * tc.ptthu + (hd.thanhtien-hd.thanhtienbhyt) ";
			sql += "                                                  else hd.thanhtien * 0.01 * tc.ptthu end ";
			sql += "                                                                    ) ";
			sql += "                         else hd.thanhtien end ";
			sql += "                    ) ";
			sql += "               else (";
			sql += "                    case when dt.bhyt in (1,2) and hd.bhyt = 1 then ( ";
			sql += "                         case when hd.giabhyt > 0 then hd.thanhtienbhyt * 0.01 * tc.ptthu + (hd.thanhtien-hd.thanhtienbhyt) ";
			sql += "                                                  else hd.thanhtien * 0.01 * tc.ptthu end ";
			sql += "                                                                    ) ";
			sql += "                         else hd.thanhtien end ";
			sql += "                     ) ";
			// Lines with loaixn 'nkt' or 'ttt' are subtracted from the sum.
			sql += "               end * (case when hd.loaixn in ('nkt','ttt') then -1 else 1 end) ";
			sql += "          ) as thuoc ";
			sql += " FROM     current.thuchi tc,  ";
			sql += "          current.pshdxn hd, current.dmdoituong dt ";
			// Each invoice line is matched to its receipt through makh, mabn and soctvp, and both
			// sides must have xoa = 0.
			sql += " WHERE    tc.xoa = 0 and tc.loai in ('pt','ttu') ";
			sql += "      AND hd.madt = dt.madt ";
			sql += "      AND tc.makb = hd.makh and tc.mabn = hd.mabn and hd.xoa = 0  ";
			// Lines with kyhieu 'TMO' are left out, and so are 'TVT' lines with loaitoa = 1.
			// COALESCE lets null kyhieu rows pass.
			sql += "      AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
			sql += "      AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) ";
			sql += "      AND tc.soct = hd.soctvp ";

			// Applies the same three-way time filter as the book reports.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{


				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql += "      AND tc.thangkt = :thangkt ";
					sql += "      AND tc.namkt = :namkt ";
					sql += "      AND tc.ngayct::date >= :ngaybd ";
					sql += "      AND tc.ngayct::date <= :ngaykt ";
				}
				else
				{
					int count = 0;
					sql += " AND (";
					foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
					{
						if (count == rptFees.rptCondition.htThangKT.Count - 1)
						{
							sql += " (tc.thangkt = :htthang" + count + " AND tc.namkt = :htnam" + count + ") ";
						}
						else
						{
							sql += " (tc.thangkt = :htthang" + count + " AND tc.namkt = :htnam" + count + ") OR ";
						}
						count++;
					}
					sql += "   )";
				}
			}
			else
			{
				sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
			}

			sql += " GROUP BY tc.quyen, tc.khct ";

			#endregion ~ sql

			cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);

			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
			AddThangKTParameters();

			da = new NpgsqlDataAdapter();
			da.SelectCommand = cmd;
			try
			{
				// The result goes into table "thuoc".
				da.Fill(ds, "thuoc");
				ds.AcceptChanges();
			}
			catch (Exception Ex)
			{
				throw Ex;
			}
			return ds;
		}

		/// <summary>
		/// Returns the same drug-cost sum as the overload above, but for one quyen and khct,
		/// limited to receipt numbers from tuso to denso. It uses ExecuteScalar on conn instead of
		/// an adapter.
		/// </summary>
		public decimal ChiPhiThuocTheoLai(IEntity entity,string quyen,string khct,decimal tuso,decimal denso)
		{
			rptFees = (HosFees.DataAccessV2.RptFees)entity;
			decimal s = 0;

			#region

			sql = " ";
			sql += " SELECT   sum( ";
			sql += "          case when tc.noitru = 1 then ";
			sql += "                    ( ";
			sql += "                    case when dt.bhyt in (1,2) and hd.bhyt = 1 then ( ";
			sql += "                         case when hd.giabhyt > 0 then hd.thanhtienbhyt * 0.01 * tc.ptthu + (hd.thanhtien-hd.thanhtienbhyt) ";
			sql += "                                                  else hd.thanhtien * 0.01 * tc.ptthu end ";
			sql += "                                                                    ) ";
			sql += "                         else hd.thanhtien end ";
			sql += "                    ) ";
			sql += "               else (";
			sql += "                    case when dt.bhyt in (1,2) and hd.bhyt = 1 then ( ";
			sql += "                         case when hd.giabhyt > 0 then hd.thanhtienbhyt * 0.01 * tc.ptthu + (hd.thanhtien-hd.thanhtienbhyt) ";
			sql += "                                                  else hd.thanhtien * 0.01 * tc.ptthu end ";
			sql += "                                                                    ) ";
			sql += "                         else hd.thanhtien end ";
			sql += "                     ) ";
			sql += "               end * (case when hd.loaixn in ('nkt','ttt') then -1 else 1 end) ";
			sql += "          ) as thuoc ";
			sql += " FROM     current.thuchi tc,  ";
			sql += "          current.pshdxn hd, current.dmdoituong dt ";
			sql += " WHERE    tc.xoa = 0 and tc.loai in ('pt','ttu') ";
			sql += "      AND hd.madt = dt.madt ";
			sql += "      AND tc.makb = hd.makh and tc.mabn = hd.mabn and hd.xoa = 0  ";
			sql += "      AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
			sql += "      AND NOT (COALESCE(hd.kyhieu,'') = 'TVT' AND loaitoa = 1) ";
			sql += "      AND tc.soct = hd.soctvp ";
			sql += "      AND tc.quyen = :quyen AND tc.khct = :khct ";
			// sobl is compared as float8, so padded text such as '0000051' matches the numeric
			// bounds 51 and above.
			sql += "      AND float8(tc.sobl) <= :denso ";
			sql += "      AND float8(tc.sobl) >= :tuso ";

			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql += "      AND tc.thangkt = :thangkt ";
					sql += "      AND tc.namkt = :namkt ";
					sql += "      AND tc.ngayct::date >= :ngaybd ";
					sql += "      AND tc.ngayct::date <= :ngaykt ";
				}
				else
				{
					int count = 0;
					sql += " AND (";
					foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
					{
						if (count == rptFees.rptCondition.htThangKT.Count - 1)
						{
							sql += " (tc.thangkt = :htthang" + count + " AND tc.namkt = :htnam" + count + ") ";
						}
						else
						{
							sql += " (tc.thangkt = :htthang" + count + " AND tc.namkt = :htnam" + count + ") OR ";
						}
						count++;
					}
					sql += "   )";
				}
			}
			else
			{
				sql += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("tc.ngayct", "tc.thangkt", "tc.namkt");
			}

			#endregion ~ sql

			cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);

			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayBD;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = rptFees.rptCondition.NgayKT;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.ThangKT;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.NamKT;
			cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = quyen;
			cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = khct;
			// tuso and denso are sent as Numeric to match the numeric comparisons against
			// float8(tc.sobl).
			cmd.Parameters.Add(new NpgsqlParameter("tuso", NpgsqlDbType.Numeric)).Value = tuso;
			cmd.Parameters.Add(new NpgsqlParameter("denso", NpgsqlDbType.Numeric)).Value = denso;
			AddThangKTParameters();

			try
			{
				// ExecuteScalar gives DBNull when there are no rows, which counts as 0.
				s = Number.ToDecimal(cmd.ExecuteScalar());
			}
			catch (Exception Ex)
			{
				throw Ex;
			}
			return s;
		}

		/// <summary>
		/// Binds one htthangN and htnamN pair per htThangKT entry. It uses the same 0-based index
		/// and enumeration order as the SQL loops, so each placeholder gets its matching value.
		/// </summary>
		private void AddThangKTParameters()
		{
			// When htThangKT is null there is nothing to bind. The monthly and login-based filters
			// do not use these parameters.
			if (rptFees.rptCondition.htThangKT == null)
				return;
			int index = 0;
			foreach (DictionaryEntry entry in rptFees.rptCondition.htThangKT)
			{
				// The month is the part of the key before the first underscore, so key '07_1'
				// binds '07'. The year is the entry's value as a string.
				cmd.Parameters.Add(new NpgsqlParameter("htthang" + index, NpgsqlDbType.Varchar)).Value = entry.Key.ToString().Split('_')[0];
				cmd.Parameters.Add(new NpgsqlParameter("htnam" + index, NpgsqlDbType.Varchar)).Value = entry.Value + "";
				index++;
			}
		}
	}
}
