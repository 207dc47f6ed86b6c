/*
 * Builds and runs two PostgreSQL queries for a per-case fee and payment report, and returns them
 * in one DataSet as the tables "rptcongno" and "rptcongnochitiet". SQL text is assembled for three
 * case groups: registrations from current.psdangky, current.bnnoitru cases with namvien = 0 whose
 * maba starts with 'N', and bnnoitru cases with namvien = 1 whose maba does not. Each group has a
 * charge query, which is a UNION ALL of a chidinhcls branch and a pshdxn branch, and a thuchi
 * voucher query. CongNoBN.vForm picks one group or combines all three. Period filters come from
 * rptCondition, either as named parameters or as text from CreateSQLTimeBC. GetCPhiCongNoBN stores
 * the entity in the shared rptFees field first, because AddThangKTParameters later reads the same
 * conditions to bind the :thangqN/:namqN names that the building loops wrote into the text.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Npgsql;
using NpgsqlTypes;
using OTH.Entity;
using OTH.Entity.Enum;
using OTH.Adapter;
using LibraryApp;
using OTH.XForms;
using HosFees.DataAccess;
using OTH.XControl;
using OTH.Common;

namespace HosFees.DataAccessV2.AdaptersV2
{
	public partial class RptFees
    {
		/// <summary>
		/// Returns the shared ds field with the charge rows and the voucher rows for the chosen
		/// form and period. All six query fragments are built on every call, but only those chosen
		/// by CongNoBN.vForm are executed. The two fills run one after the other, so an exception
		/// in the second fill propagates after "rptcongno" has already been added to ds.
		/// </summary>
		public DataSet GetCPhiCongNoBN(IEntity entity)
        {
			// The cast throws InvalidCastException when entity is not a
			// HosFees.DataAccessV2.RptFees. Storing it in the field is what makes the conditions
			// visible to AddThangKTParameters further down.
			rptFees = (HosFees.DataAccessV2.RptFees)entity;
			dt = new DataTable();
			DataTable dt1 = new DataTable();
			// A new DataSet is created on each call, so tables filled by an earlier call never
			// appear in this result.
			ds = new DataSet();
			sql = "";
			// sql1 starts as the registration voucher query. vForm replaces it for the case-based
			// and inpatient forms, and the combined form extends it in place.
			var sql1 = "";
			// NgoaiTru, BANgoaiTru and NoiTru hold charge queries that all select the same 36
			// columns in the same order. sql1, BANgoaiTru1 and NoiTru1 share a separate ten-column
			// list. Both lists must stay aligned for the UNION ALLs built at the end.
			var NgoaiTru = "";
			var NoiTru = "";
			var NoiTru1 = "";
			var BANgoaiTru = "";
			var BANgoaiTru1 = "";
			#region BNNgoaiTru
			// First registration branch: one row for each qualifying chidinhcls line of a
			// registration. The row is keyed by mabn and by makb, which is exposed as soid.
			NgoaiTru += " SELECT      dk.mabn, dk.makb AS soid, ";
			NgoaiTru += "             bn.holot || ' ' || bn.ten AS hoten, ";
			// Any gioitinh other than 1, including NULL, falls to the second label.
			NgoaiTru += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
			NgoaiTru += "             dk.madt, dt.tendt, dk.madv, dv.tendv, ";
			// A registration row has a single date, so ngaydk fills both ngayvv and ngayrv.
			NgoaiTru += "             dk.ngaydk::date AS ngayvv, dk.ngaydk::date AS ngayrv, ";
			// Age text joins tuoi with a suffix chosen by dvttuoi. For example, tuoi 5 with
			// dvttuoi 2 gives "5 Th", and any dvttuoi other than 2 or 3 gives "5 " with an empty
			// suffix.
			NgoaiTru += "             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
			// ptthu, ptdathu and ptthu_ktc all hold ptthu minus ptngansach with NULLs read as 0.
			// For example, ptthu 80 with a NULL ptngansach gives 80 in each column.
			NgoaiTru += "             dk.tuyen, dk.tienthu_ktc, dk.macc, COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptthu, dk.vanchuyen AS psvanchuyen, ";
			NgoaiTru += "             COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptdathu, COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptthu_ktc, dk.tienthu,";
			NgoaiTru += "              COALESCE(dk.mienchitra,0) AS mienchitra, ";
			// bhyt is 0 when the order has no manv (NULL is coalesced to the marker 'aaa') and its
			// dmcls kho differs from 'KB'. Otherwise it is the order's bhyt, defaulting to 1. When
			// no dmcls row matches, ls.kho is NULL, the comparison is not true, and the ELSE arm
			// applies.
			NgoaiTru += "             CASE WHEN COALESCE(cd.manv,'aaa') = 'aaa' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
			NgoaiTru += "             COALESCE(cd.ktcao,0) as ktcao, ";
			NgoaiTru += "             dt2.bhyt AS dtbhyt, ls.kho, ";
			// A negative per-unit chenhlech is clamped to 0; otherwise it is multiplied by the
			// quantity. For example, soluong 2 with chenhlech 15000 gives 30000, while chenhlech
			// -5 gives 0.
			NgoaiTru += "             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
			// The line amount is thanhtien minus thanhtienmg, with NULLs read as 0.
			NgoaiTru += "             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
			// thanhtienBH is soluong times giabh with no NULL guard, so a NULL in either column
			// gives NULL.
			NgoaiTru += "             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
			// The congno amounts are joined per registration. They fall back to 0 when no congno
			// row matches, and the same values repeat on every charge row of that registration.
			NgoaiTru += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
			NgoaiTru += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
			// This branch has no source for stent, so it is fixed at 0 and cast to NUMERIC to
			// match the type of the pshdxn branch in the UNION ALL.
			NgoaiTru += "             0::NUMERIC AS stent ";
			NgoaiTru += " FROM        current.psdangky AS dk ";
			NgoaiTru += " INNER JOIN  current.dmbenhnhan AS bn    ON  bn.mabn = dk.mabn ";
			NgoaiTru += " INNER JOIN  current.dmdoituong AS dt    ON  dt.madt = dk.madt ";
			// This is an inner join, so a registration with no live chidinhcls line produces no
			// row in this branch.
			NgoaiTru += " INNER JOIN  current.chidinhcls AS cd    ON  cd.xoa = 0 ";
			NgoaiTru += "                                         AND cd.mabn = dk.mabn ";
			NgoaiTru += "                                         AND cd.makb = dk.makb ";
			// Only orders with noitru = 0 are taken. Those with an empty maba qualify, and those
			// with a non-empty maba qualify only when bant = 1.
			NgoaiTru += "                                         AND cd.noitru = 0 AND (COALESCE(cd.maba,'') = '' OR (COALESCE(cd.maba,'') <> '' AND COALESCE(cd.bant,0) = 1)) ";
			// Lines whose dongia, giabh and chenhlech add up to zero or less are dropped. For
			// example, 0 + 0 + 0 is excluded, and 0 + 100 + -150 is excluded too.
			NgoaiTru += "                                         AND COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
			NgoaiTru += " INNER JOIN  current.dmdoituong AS dt2   ON  dt2.madt = cd.madt ";
			// A left join, so orders whose macls has no dmcls row are kept, with a NULL kho.
			NgoaiTru += " LEFT JOIN   current.dmcls AS ls         ON  ls.macls = cd.macls ";
			// Registration debt rows are matched on makb with an empty maba and must not be
			// deleted.
			NgoaiTru += " LEFT JOIN   current.congno AS cn        ON  cn.mabn = dk.mabn AND cn.makb = dk.makb AND COALESCE(cn.maba,'') = '' AND cn.xoa = 0 ";
			NgoaiTru += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = dk.madv ";
			// Only registrations with an empty or NULL tiepnhan and xoa = 0 are reported.
			NgoaiTru += " WHERE       COALESCE(dk.tiepnhan,'') = '' ";
			NgoaiTru += "     AND     dk.xoa = 0 ";
			// When the login time setting is off, month reports bind four named parameters, and
			// other report types build an OR list over htThangKT. When it is on, the whole
			// condition comes as text from CreateSQLTimeBC.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					NgoaiTru += "     AND     dk.ngaydk::date >= :ngaybd ";
					NgoaiTru += "     AND     dk.ngaydk::date <= :ngaykt ";
					NgoaiTru += "     AND     dk.thangkt = :thangkt ";
					NgoaiTru += "     AND     dk.namkt = :namkt ";
				}
				else
				{
					// The counter l numbers the parameter names. With three htThangKT entries the
					// text becomes (… :thangq0 … :namq0) OR (… :thangq1 …) OR (… :thangq2 …), and
					// AddThangKTParameters binds the same names in the same enumeration order.
					var l = 0;
					// The opening and closing parentheses are written whatever the entry count, so
					// a non-month report relies on htThangKT holding at least one entry.
					NgoaiTru += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						// Only the last entry omits the trailing OR, which keeps the grouped
						// expression well formed.
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							NgoaiTru += " (dk.thangkt = :thangq" + l + " AND dk.namkt = :namq" + l + ") ";
						}
						else
						{
							NgoaiTru += " (dk.thangkt = :thangq" + l + " AND dk.namkt = :namq" + l + ") OR ";
						}
						l++;
					}
					NgoaiTru += "   )";
				}
			}
			else
			{
				// In login mode the registration date, month and year columns are passed to
				// CreateSQLTimeBC, which returns the whole condition as text.
				NgoaiTru += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt");
			}
			// UNION ALL keeps duplicate rows from both branches. Each column's position and type
			// must match the chidinhcls branch above.
			NgoaiTru += " UNION ALL ";
			NgoaiTru += " SELECT      dk.mabn, dk.makb AS soid, ";
			NgoaiTru += "             bn.holot || ' ' || bn.ten AS hoten, ";
			NgoaiTru += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
			NgoaiTru += "             dk.madt, dt.tendt, dk.madv, dv.tendv, ";
			NgoaiTru += "             dk.ngaydk::date AS ngayvv, dk.ngaydk::date AS ngayrv, ";
			NgoaiTru += "             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
			NgoaiTru += "             dk.tuyen, dk.tienthu_ktc, dk.macc, COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptthu, dk.vanchuyen AS psvanchuyen, ";
			NgoaiTru += "             COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptdathu, COALESCE(dk.ptthu,0) - COALESCE(dk.ptngansach,0) AS ptthu_ktc, ";
			NgoaiTru += "             dk.tienthu, COALESCE(dk.mienchitra,0) AS mienchitra, ";
			// The bhyt flag depends on thuocsd from dmthuoc. With 0, hd.bhyt is used. With 1, it
			// is used only when the case's dt.bhyt is 2. With 2, it is used only when dt.bhyt is
			// 1. In every used case, kyhieu 'TVT' with loaitoa 2 forces 0. Any other thuocsd
			// yields NULL, since the CASE has no ELSE.
			NgoaiTru += "             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
			NgoaiTru += "                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
			NgoaiTru += "                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
			NgoaiTru += "                  END as bhyt, ";
			// Dispensing rows carry no ktcao, so 0 is cast to NUMERIC to match the chidinhcls
			// branch.
			NgoaiTru += "             0::NUMERIC AS ktcao, ";
			// Every dispensing row gets the literal kho 'THUOC', whereas chidinhcls rows take kho
			// from dmcls.
			NgoaiTru += "             dt2.bhyt AS dtbhyt, 'THUOC' AS kho, ";
			// giabh is thanhtienbhyt when giabhyt > 0, dt.bhyt is 1 or 2 and hd.bhyt = 1;
			// otherwise it is thanhtien. It is negated for loaixn 'nkt' and 'ttt'. For example,
			// thanhtien 120 and thanhtienbhyt 100 give 100, or -100 for 'nkt'.
			NgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NgoaiTru += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			// soluong is fixed at 1 because giabh already holds the full line amount, so later
			// code that multiplies price by quantity leaves it unchanged.
			NgoaiTru += "                   END) as giabh, 1::NUMERIC AS soluong,  ";
			// chenhlech is thanhtien minus thanhtienbhyt only for qualifying rows of loaixn 'xbb'
			// (positive) or 'nkt'/'ttt' (negated), and 0 otherwise. With the same 120/100 line,
			// 'xbb' gives 20, 'ttt' gives -20, and any other loaixn gives 0.
			NgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN -(hd.thanhtien - hd.thanhtienbhyt) ";
			NgoaiTru += "                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN  (hd.thanhtien - hd.thanhtienbhyt) ";
			NgoaiTru += "                   ELSE 0::NUMERIC END) as chenhlech, ";
			// Both inner arms return hd.thanhtien, so the column is thanhtien, negated for 'nkt'
			// and 'ttt'.
			NgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
			NgoaiTru += "                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
			NgoaiTru += "                   END) as thanhtien, ";
			// thanhtienBH uses the same expression as giabh, which is consistent with soluong
			// being 1.
			NgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NgoaiTru += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NgoaiTru += "                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
			NgoaiTru += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
			NgoaiTru += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
			// stent comes from dmthuoc and defaults to 0.
			NgoaiTru += "             COALESCE(hh.stent,0) AS stent ";
			NgoaiTru += " FROM        current.psdangky AS dk ";
			NgoaiTru += " INNER JOIN  current.dmbenhnhan AS bn    ON  bn.mabn = dk.mabn ";
			NgoaiTru += " INNER JOIN  current.dmdoituong AS dt    ON  dt.madt = dk.madt ";
			// Only live pshdxn rows are joined, and kyhieu 'TMO' is excluded, with a NULL kyhieu
			// read as empty.
			NgoaiTru += " INNER JOIN  current.pshdxn AS hd        ON  hd.xoa = 0 ";
			NgoaiTru += "                                         AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
			// kyhieu and loaitoa are concatenated and compared as text. For example, 'TVT' with
			// loaitoa 1 gives 'TVT1' and is excluded, while loaitoa 2 gives 'TVT2' and is kept,
			// with bhyt forced to 0 above.
			NgoaiTru += "                                         AND (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
			// Dispensing rows reference the registration through makh, matched against dk.makb.
			NgoaiTru += "                                         AND hd.mabn = dk.mabn AND hd.makh = dk.makb ";
			NgoaiTru += "                                         AND hd.noitru = 0 ";
			// The dispensing store (khochan) must appear in dmkhocp with loai = 1. The khoaduoc
			// values allowed are chosen from htThamSo just below.
			NgoaiTru += "                                         AND hd.khochan IN (SELECT   khocp2.khocpc ";
			NgoaiTru += "                                                            FROM     current.dmkhocp khocp2 ";
			NgoaiTru += "                                                            WHERE    khocp2.loai = 1";
			// For this branch thuphi1lan takes precedence: "1" allows khoaduoc 2 only, otherwise
			// vpnhathuoc "1" allows 1 and 2, and otherwise only 1. A NULL setting is treated as
			// not "1".
			if ((rptFees.htThamSo["thuphi1lan"]?.ToString() ?? "") == "1")
			{
				NgoaiTru += "                                                         AND      khocp2.khoaduoc = 2 ";
			}
			else if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1")
			{
				NgoaiTru += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
			}
			else
			{
				NgoaiTru += "                                                         AND      khocp2.khoaduoc = 1 ";
			}
			// Closes the IN subquery. It has to follow whichever khoaduoc line was appended.
			NgoaiTru += "                                                             )";
			NgoaiTru += " INNER JOIN  current.dmdoituong AS dt2   ON  dt2.madt = hd.madt ";
			// This is an inner join, so in this branch a dispensing line without a dmthuoc row is
			// dropped.
			NgoaiTru += " INNER JOIN   current.dmthuoc AS hh       ON  hh.mahh = hd.mahh  ";
			NgoaiTru += " LEFT JOIN   current.congno AS cn        ON  cn.mabn = dk.mabn AND cn.makb = dk.makb AND COALESCE(cn.maba,'') = '' AND cn.xoa = 0 ";
			NgoaiTru += " INNER JOIN  current.dmdonvi AS dv       ON  dv.madv = dk.madv ";
			NgoaiTru += " WHERE       COALESCE(dk.tiepnhan,'') = '' ";
			NgoaiTru += "     AND     dk.xoa = 0 ";
			// The second branch repeats the period filter of the first. Without it, the UNION ALL
			// would add dispensing rows from every period.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					NgoaiTru += "     AND     dk.ngaydk::date >= :ngaybd ";
					NgoaiTru += "     AND     dk.ngaydk::date <= :ngaykt ";
					NgoaiTru += "     AND     dk.thangkt = :thangkt ";
					NgoaiTru += "     AND     dk.namkt = :namkt ";
				}
				else
				{
					var l = 0;
					NgoaiTru += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							NgoaiTru += " (dk.thangkt = :thangq" + l + " AND dk.namkt = :namq" + l + ") ";
						}
						else
						{
							NgoaiTru += " (dk.thangkt = :thangq" + l + " AND dk.namkt = :namq" + l + ") OR ";
						}
						l++;
					}
					NgoaiTru += "   )";
				}
			}
			else
			{
				NgoaiTru += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt");
			}

			#endregion

			#region BNGiaoDich
			// Voucher query for registrations: one row for each live thuchi row with noitru = 0
			// that matches mabn and makb.
			sql1 += " SELECT        dk.mabn, dk.makb AS soid, ";
			sql1 += "               tc.soct, ";
			// The voucher label is chosen from tc.loai. 'tu' maps to the first label, 'pc' and
			// 'pct' map to the second, and any other value, including NULL, maps to the third.
			sql1 += "               case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
			sql1 += "                    when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai, ";
			sql1 += "               tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
			// The staff join is a left join, so vouchers with an unknown taikhoan still appear.
			// Their nhanvien is NULL, because concatenating with NULL yields NULL.
			sql1 += "               tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien ";
			sql1 += " FROM          current.psdangky AS dk ";
			sql1 += " INNER JOIN    current.thuchi AS tc    ON   tc.mabn = dk.mabn ";
			sql1 += "                                       AND  tc.makb = dk.makb ";
			sql1 += "                                       AND  tc.xoa = 0 AND tc.noitru = 0 ";
			sql1 += " LEFT JOIN     current.dmnhanvien AS nv ON  nv.taikhoan = tc.taikhoan ";
			sql1 += " WHERE         COALESCE(dk.tiepnhan,'') = '' ";
			sql1 += "     AND       dk.xoa = 0 ";
			// The period filter applies to the registration date and month, not to the voucher's
			// ngayct.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					sql1 += "     AND     dk.ngaydk::date >= :ngaybd ";
					sql1 += "     AND     dk.ngaydk::date <= :ngaykt ";
					sql1 += "     AND     dk.thangkt = :thangkt ";
					sql1 += "     AND     dk.namkt = :namkt ";
				}
				else
				{
					var l = 0;
					sql1 += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							sql1 += " (dk.thangkt = :thangq" + l + " AND dk.namkt = :namq" + l + ") ";
						}
						else
						{
							sql1 += " (dk.thangkt = :thangq" + l + " AND dk.namkt = :namq" + l + ") OR ";
						}
						l++;
					}
					sql1 += "   )";
				}
			}
			else
			{
				sql1 += "  AND " + rptFees.rptCondition.CreateSQLTimeBC("dk.ngaydk", "dk.thangkt", "dk.namkt");
			}
			#endregion

			#region BANgoaiTru
			// Case-based branch over bnnoitru. soid is the case's maba, and dates, tuyen and
			// payment shares come from the case rather than from the registration.
			BANgoaiTru += " SELECT      nt.mabn, nt.maba AS soid, ";
			BANgoaiTru += "             bn.holot || ' ' || bn.ten AS hoten, ";
			BANgoaiTru += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
			BANgoaiTru += "             nt.madt, dt.tendt, nt.madv, dv.tendv, ";
			BANgoaiTru += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
			// Age still comes from psdangky, which is joined through maba.
			BANgoaiTru += "             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
			BANgoaiTru += "             nt.tuyen, ";
			BANgoaiTru += "             nt.tienthu_ktc, ";
			BANgoaiTru += "             nt.macc, ";
			BANgoaiTru += "             COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu, ";
			BANgoaiTru += "             nt.vanchuyen AS psvanchuyen, ";
			BANgoaiTru += "             COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptdathu, ";
			BANgoaiTru += "             COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu_ktc, nt.tienthu, ";
			// mienchitra is 1 only when the case flag is 1, the order date falls within
			// ngaymienct..ngaymienct_ketthuc inclusive, the order's madt has dmdoituong bhyt 1 or
			// 2, and the order's bhyt is 1. Any NULL among these gives 0.
			BANgoaiTru += "             CASE WHEN nt.mienchitra = 1 AND cd.ngaykcb :: date >= nt.ngaymienct AND cd.ngaykcb :: date <= nt.ngaymienct_ketthuc ";
			BANgoaiTru += "                       AND cd.madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt in (1, 2)) AND cd.bhyt = 1 THEN 1 ELSE 0 END AS mienchitra, ";
			BANgoaiTru += "             CASE WHEN COALESCE(cd.manv,'aaa') = 'aaa' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
			BANgoaiTru += "             COALESCE(cd.ktcao,0) as ktcao, ";
			BANgoaiTru += "             dt2.bhyt AS dtbhyt, ls.kho, ";
			BANgoaiTru += "             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
			BANgoaiTru += "             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
			BANgoaiTru += "             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
			BANgoaiTru += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
			BANgoaiTru += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
			BANgoaiTru += "             0::NUMERIC AS stent ";
			BANgoaiTru += " FROM        current.bnnoitru AS nt ";
			BANgoaiTru += " INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = nt.mabn ";
			BANgoaiTru += " INNER JOIN  current.dmdoituong AS dt    ON dt.madt = nt.madt ";
			// Registrations are matched by mabn and maba, so a case with several psdangky rows
			// yields each charge row once per matching registration.
			BANgoaiTru += " INNER JOIN  current.psdangky AS dk      ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
			BANgoaiTru += " INNER JOIN  current.chidinhcls AS cd    ON  cd.xoa = 0 ";
			BANgoaiTru += "                                         AND cd.mabn = nt.mabn ";
			BANgoaiTru += "                                         AND cd.maba = nt.maba ";
			// Orders must carry a maba starting with 'N' and noitru = 0.
			BANgoaiTru += "                                         AND cd.noitru = 0 AND substring(cd.maba from 1 for 1) = 'N' ";
			BANgoaiTru += "                                         AND COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
			BANgoaiTru += " INNER JOIN  current.dmdoituong AS dt2   ON  dt2.madt = cd.madt ";
			BANgoaiTru += " LEFT JOIN   current.dmcls AS ls         ON  ls.macls = cd.macls ";
			// Case debt rows are matched on maba with an empty makb. The 'N' prefix test repeats
			// the WHERE rule inside the join.
			BANgoaiTru += " LEFT JOIN   current.congno AS cn        ON  cn.mabn = nt.mabn AND cn.maba = nt.maba AND COALESCE(cn.makb,'') = '' ";
			BANgoaiTru += "                                         AND substring(nt.maba from 1 for 1) = 'N' AND cn.xoa = 0 ";
			BANgoaiTru += " INNER JOIN  current.dmdonvi AS dv       ON  dv.madv = nt.madv ";
			BANgoaiTru += " WHERE       COALESCE(dk.tiepnhan,'') = '' ";
			BANgoaiTru += "     AND     dk.xoa = 0 ";
			// This group is limited to cases with namvien = 0 and a maba starting with 'N'.
			BANgoaiTru += "     AND     nt.namvien = 0 ";
			BANgoaiTru += "     AND     substring(nt.maba from 1 for 1) = 'N' ";
			// The period filter for a case applies to its discharge month and year (thangrv/namrv)
			// and is combined with the discharge-status choice in CongNoBN.vRaVien.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					// TatCa keeps every case still open (ravien = 0) regardless of period, plus
					// cases discharged in the report month.
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						// DieuTri keeps only open cases and ignores the month and year parameters
						// entirely.
						BANgoaiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						// Any other vRaVien inserts the text of CongNoBN.FilterRaVien and requires
						// the discharge month and year to match.
						BANgoaiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
					}
				}
				else
				{
					// For non-month reports, each htThangKT entry becomes one OR term, and each
					// term repeats FilterRaVienQuiNam alongside that entry's :thangqN/:namqN pair.
					var l = 0;
					BANgoaiTru += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							BANgoaiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") ";
						}
						else
						{
							BANgoaiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") OR ";
						}
						l++;
					}
					BANgoaiTru += "   )";
				}
			}
			else
			{
				// This test is true when the login report type is Thang, Tuan, Ngay or Quy. For
				// example, Tuan makes the inner conjunction false, so its negation is true. Any
				// other type takes the FilterRaVienQuiNam arm below.
				if (!(rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Thang && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Tuan
					 && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Ngay)
					 || rptFees.rptCondition.LoginBC.timeBC.loaibc == Hos.v_LoaiBC.Quy)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						BANgoaiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
					}

				}
				else
				{
					// For the remaining login report types, the discharge-period text from
					// CreateSQLTimeBC is combined with FilterRaVienQuiNam.
					BANgoaiTru += "  AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
				}
			}
			// Dispensing branch for the same cases. It keeps the column order of the chidinhcls
			// branch above.
			BANgoaiTru += " UNION ALL ";
			BANgoaiTru += " SELECT      nt.mabn, nt.maba AS soid, ";
			BANgoaiTru += "             bn.holot || ' ' || bn.ten AS hoten, ";
			BANgoaiTru += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
			BANgoaiTru += "             nt.madt, dt.tendt, nt.madv, dv.tendv, ";
			BANgoaiTru += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
			BANgoaiTru += "             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
			BANgoaiTru += "             nt.tuyen, ";
			BANgoaiTru += "             nt.tienthu_ktc, ";
			BANgoaiTru += "             nt.macc, ";
			BANgoaiTru += "             COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu, ";
			BANgoaiTru += "             nt.vanchuyen AS psvanchuyen, ";
			BANgoaiTru += "             COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptdathu, ";
			BANgoaiTru += "             COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu_ktc, nt.tienthu, ";
			// Same exemption rule as the order branch, but tested against the dispensing date
			// ngayhd and the dispensing row's madt and bhyt.
			BANgoaiTru += "             CASE WHEN nt.mienchitra = 1 AND hd.ngayhd :: date >= nt.ngaymienct AND hd.ngayhd :: date <= nt.ngaymienct_ketthuc ";
			BANgoaiTru += "               AND hd.madt IN (SELECT madt FROM current.dmdoituong WHERE bhyt in (1, 2))  AND hd.bhyt = 1 THEN 1 ELSE 0 END AS mienchitra, ";
			BANgoaiTru += "             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
			BANgoaiTru += "                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
			BANgoaiTru += "                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
			BANgoaiTru += "                  END as bhyt, ";
			BANgoaiTru += "             0::NUMERIC AS ktcao, ";
			BANgoaiTru += "             dt2.bhyt AS dtbhyt, 'THUOC' AS kho, ";
			BANgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			BANgoaiTru += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			BANgoaiTru += "                   END) as giabh, 1::NUMERIC AS soluong,  ";
			BANgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN -(hd.thanhtien - hd.thanhtienbhyt) ";
			BANgoaiTru += "                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN  (hd.thanhtien - hd.thanhtienbhyt) ";
			BANgoaiTru += "                   ELSE 0::NUMERIC END) as chenhlech, ";
			BANgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
			BANgoaiTru += "                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
			BANgoaiTru += "                   END) as thanhtien, ";
			BANgoaiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			BANgoaiTru += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			BANgoaiTru += "                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
			BANgoaiTru += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
			BANgoaiTru += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
			BANgoaiTru += "             COALESCE(hh.stent,0) AS stent ";
			BANgoaiTru += " FROM        current.bnnoitru AS nt ";
			BANgoaiTru += " INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = nt.mabn ";
			BANgoaiTru += " INNER JOIN  current.dmdoituong AS dt    ON dt.madt = nt.madt ";
			BANgoaiTru += " INNER JOIN  current.psdangky AS dk      ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
			BANgoaiTru += " INNER JOIN  current.pshdxn AS hd        ON  hd.xoa = 0 ";
			BANgoaiTru += "                                         AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
			BANgoaiTru += "                                         AND (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
			// Dispensing rows are tied to the case through makh = maba, with noitru = 0 and an 'N'
			// prefix on makh.
			BANgoaiTru += "                                         AND hd.mabn = dk.mabn AND hd.makh = nt.maba ";
			BANgoaiTru += "                                         AND hd.noitru = 0 AND substring(hd.makh from 1 for 1) = 'N' ";
			BANgoaiTru += "                                         AND hd.khochan IN (SELECT   khocp2.khocpc ";
			BANgoaiTru += "                                                            FROM     current.dmkhocp khocp2 ";
			BANgoaiTru += "                                                            WHERE    khocp2.loai = 1";
			// Here vpnhathuoc is checked first: "1" allows khoaduoc 1 and 2, otherwise thuphi1lan
			// "1" allows 2 only, and otherwise only 1.
			if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1")
			{
				BANgoaiTru += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
			}
			else if (rptFees.htThamSo["thuphi1lan"]?.ToString() == "1")
			{
				BANgoaiTru += "                                                         AND      khocp2.khoaduoc = 2 ";
			}
			else
			{
				BANgoaiTru += "                                                         AND      khocp2.khoaduoc = 1 ";
			}
			BANgoaiTru += "                                                         )";
			BANgoaiTru += " INNER JOIN  current.dmdoituong AS dt2   ON dt2.madt = hd.madt ";
			// A left join here, unlike the registration branch, so a line without a dmthuoc row is
			// kept. Its thuocsd then reads as 0 and its stent as 0.
			BANgoaiTru += " LEFT JOIN   current.dmthuoc AS hh       ON hh.mahh = hd.mahh ";
			BANgoaiTru += " LEFT JOIN   current.congno AS cn        ON  cn.mabn = nt.mabn AND cn.maba = nt.maba AND COALESCE(cn.makb,'') = '' ";
			BANgoaiTru += "                                         AND substring(nt.maba from 1 for 1) = 'N' AND cn.xoa = 0 ";
			BANgoaiTru += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = nt.madv ";
			BANgoaiTru += " WHERE       COALESCE(dk.tiepnhan,'') = '' ";
			BANgoaiTru += "     AND     dk.xoa = 0 ";
			BANgoaiTru += "     AND     nt.namvien = 0 ";
			BANgoaiTru += "     AND     substring(nt.maba from 1 for 1) = 'N' ";
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						BANgoaiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
					}
				}
				else
				{
					var l = 0;
					BANgoaiTru += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							BANgoaiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") ";
						}
						else
						{
							BANgoaiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") OR ";
						}
						l++;
					}
					BANgoaiTru += "   )";
				}
			}
			else
			{
				if (!(rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Thang && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Tuan
					 && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Ngay)
					 || rptFees.rptCondition.LoginBC.timeBC.loaibc == Hos.v_LoaiBC.Quy)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						BANgoaiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						BANgoaiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
					}
				}
				else
				{
					BANgoaiTru += "  AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
				}
			}
			#endregion

			#region BANgoaiTruGiaoDich
			// Voucher query for the case-based group, matching thuchi rows by mabn and makb = maba
			// with an 'N' prefix and noitru = 0.
			BANgoaiTru1 += " SELECT        nt.mabn, nt.maba AS soid, ";
			BANgoaiTru1 += "               tc.soct, ";
			BANgoaiTru1 += "               case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
			BANgoaiTru1 += "                    when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai, ";
			BANgoaiTru1 += "               tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
			BANgoaiTru1 += "               tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien ";
			BANgoaiTru1 += " FROM          current.bnnoitru AS nt ";
			BANgoaiTru1 += " INNER JOIN    current.psdangky AS dk  ON   dk.mabn = nt.mabn AND dk.maba = nt.maba ";
			BANgoaiTru1 += " INNER JOIN    current.thuchi AS tc    ON   tc.mabn = nt.mabn ";
			BANgoaiTru1 += "                                       AND  tc.makb = nt.maba AND substring(tc.makb from 1 for 1) = 'N' ";
			BANgoaiTru1 += "                                       AND  tc.xoa = 0 AND tc.noitru = 0 ";
			BANgoaiTru1 += " LEFT JOIN     current.dmnhanvien AS nv ON  nv.taikhoan = tc.taikhoan ";
			BANgoaiTru1 += " WHERE         COALESCE(dk.tiepnhan,'') = '' ";
			BANgoaiTru1 += "     AND       dk.xoa = 0 ";
			BANgoaiTru1 += "     AND       nt.namvien = 0 ";
			BANgoaiTru1 += "     AND       substring(nt.maba from 1 for 1) = 'N' ";
			// The voucher rows use the same case and discharge filters as the charge rows, so the
			// detail table covers the same cases.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						BANgoaiTru1 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						BANgoaiTru1 += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						BANgoaiTru1 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
					}
				}
				else
				{
					var l = 0;
					BANgoaiTru1 += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							BANgoaiTru1 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") ";
						}
						else
						{
							BANgoaiTru1 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") OR ";
						}
						l++;
					}
					BANgoaiTru1 += "   )";
				}
			}
			else
			{
				if (!(rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Thang && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Tuan
					 && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Ngay)
					 || rptFees.rptCondition.LoginBC.timeBC.loaibc == Hos.v_LoaiBC.Quy)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						BANgoaiTru1 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						BANgoaiTru1 += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						BANgoaiTru1 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
					}
				}
				else
				{
					BANgoaiTru1 += "  AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
				}
			}
			#endregion

			#region BNNoiTru
			// Inpatient branch for cases with namvien = 1 whose maba does not start with 'N'.
			// Orders with toacon = 2 take several values from the matching ttcon row instead of
			// from the case.
			NoiTru += " SELECT      nt.mabn, nt.maba AS soid, ";
			NoiTru += "             bn.holot || ' ' || bn.ten AS hoten, ";
			NoiTru += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
			NoiTru += "             nt.madt, dt.tendt, nt.madv, dv.tendv, ";
			NoiTru += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
			NoiTru += "             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
			// tuyen is 0 when tuyenbv is 3 and the admission day, formatted as YYYYMMDD, sorts
			// after the fixed cutoff. Text comparison of eight-digit day strings follows calendar
			// order. Otherwise it comes from ttcon for toacon 2 and from the case for everything
			// else.
			NoiTru += "             CASE WHEN COALESCE(nt.tuyenbv,0)=3 AND TO_CHAR(nt.ngayvv,'YYYYMMDD')>'20210101' THEN 0 ELSE (CASE WHEN cd.toacon = 2 THEN tcon.tuyen ELSE nt.tuyen END) END AS tuyen,";
			// When toacon = 2 and no ttcon row matched, these columns come out NULL, because ttcon
			// is left joined.
			NoiTru += "             CASE WHEN cd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END AS tienthu_ktc, ";
			NoiTru += "             CASE WHEN cd.toacon = 2 THEN tcon.macc ELSE nt.macc END AS macc, ";
			NoiTru += "             CASE WHEN cd.toacon = 2 THEN COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) ELSE COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) END AS ptthu, ";
			NoiTru += "             CASE WHEN cd.toacon = 2 THEN tcon.vanchuyen ELSE nt.vanchuyen END AS psvanchuyen, ";
			NoiTru += "             CASE WHEN cd.toacon = 2 THEN COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) ELSE COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) END AS ptdathu, ";
			NoiTru += "             CASE WHEN cd.toacon = 2 THEN COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) ELSE COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) END AS ptthu_ktc, nt.tienthu,";
			// Inpatient exemption also requires cd.miengiam = 0 and checks the case's dt.bhyt
			// directly, with the date window taken from ttcon or from the case according to
			// toacon.
			NoiTru += "             CASE WHEN cd.toacon = 2 ";
			NoiTru += "             THEN(CASE WHEN tcon.mienchitra = 1";
			NoiTru += "             AND cd.ngaykcb::date >= tcon.ngaymienct::date";
			NoiTru += "             AND cd.ngaykcb::date <= tcon.ngaymienct_ketthuc::date";
			NoiTru += "             AND dt.bhyt in (1, 2) AND cd.bhyt = 1";
			NoiTru += "             AND cd.miengiam = 0";
			NoiTru += "             THEN 1 ELSE 0 END)";
			NoiTru += "             ELSE(CASE WHEN nt.mienchitra = 1";
			NoiTru += "             AND cd.ngaykcb::date >= nt.ngaymienct::date";
			NoiTru += "             AND cd.ngaykcb::date <= nt.ngaymienct_ketthuc::date";
			NoiTru += "             AND dt.bhyt in (1, 2) AND cd.bhyt = 1";
			NoiTru += "             AND cd.miengiam = 0";
			NoiTru += "             THEN 1 ELSE 0 END) END AS mienchitra,";
			NoiTru += "             CASE WHEN COALESCE(cd.manv,'aaa') = 'aaa' AND ls.kho <> 'KB' THEN 0 ELSE COALESCE(cd.bhyt,1) END as bhyt, ";
			NoiTru += "             COALESCE(cd.ktcao,0) as ktcao, ";
			NoiTru += "             dt2.bhyt AS dtbhyt, ls.kho, ";
			NoiTru += "             cd.giabh, cd.soluong, CASE WHEN cd.chenhlech < 0 THEN 0 ELSE cd.soluong * cd.chenhlech END as chenhlech, ";
			NoiTru += "             COALESCE(cd.thanhtien,0) - COALESCE(cd.thanhtienmg,0) AS thanhtien, ";
			NoiTru += "             cd.soluong * cd.giabh AS thanhtienBH, COALESCE(cd.pttraituyen,0) AS pttraituyen, ";
			NoiTru += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
			NoiTru += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
			NoiTru += "             0::NUMERIC AS stent ";
			NoiTru += " FROM        current.bnnoitru AS nt ";
			NoiTru += " INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = nt.mabn ";
			NoiTru += " INNER JOIN  current.dmdoituong AS dt    ON dt.madt = nt.madt ";
			NoiTru += " INNER JOIN  current.psdangky AS dk      ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
			// Only ttcon rows with loaitt = 1 that point back to this mabn and maba are joined.
			// Several such rows would repeat each charge row.
			NoiTru += " LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = nt.mabn AND tcon.mabame = nt.maba AND tcon.loaitt = 1 ";
			NoiTru += " INNER JOIN  current.chidinhcls AS cd    ON  cd.xoa = 0 ";
			NoiTru += "                                         AND cd.mabn = nt.mabn ";
			NoiTru += "                                         AND cd.maba = nt.maba ";
			// Orders must have noitru = 1 and a maba that does not start with 'N'.
			NoiTru += "                                         AND cd.noitru = 1 AND substring(cd.maba from 1 for 1) <> 'N' ";
			// vTheBHYTThu2 restricts toacon. BH1 keeps toacon 0, toacon 1 when dt.bhyt is 0 or 4,
			// and toacon 1 when dt.bhyt is 1 or 2 with order bhyt 0. BH2 keeps toacon 2 only.
			// CaHai keeps the BH1 set plus toacon 2. Any other value adds no toacon condition.
			if (rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.BH1)
			{
				NoiTru += "                                         AND (cd.toacon IN (0) OR (cd.toacon = 1 AND dt.bhyt IN (0,4)) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 0)) ";
			}
			else if (rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.BH2)
			{
				NoiTru += "                                         AND (cd.toacon IN (2)) ";
			}
			else if (rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.CaHai)
			{
				NoiTru += "                                         AND (cd.toacon IN (0,2) OR (cd.toacon = 1 AND dt.bhyt IN (0,4)) OR (cd.toacon = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 0)) ";
			}
			// The price test is appended after the toacon condition, so both stay inside the
			// chidinhcls join's ON clause.
			NoiTru += "                                         AND COALESCE(cd.dongia,0) + COALESCE(cd.giabh,0) + COALESCE(cd.chenhlech,0) > 0 ";
			NoiTru += " INNER JOIN  current.dmdoituong AS dt2    ON dt2.madt = cd.madt ";
			NoiTru += " LEFT JOIN   current.dmcls AS ls         ON  ls.macls = cd.macls ";
			NoiTru += " LEFT JOIN   current.congno AS cn        ON  cn.mabn = nt.mabn AND cn.maba = nt.maba AND COALESCE(cn.makb,'') = '' ";
			NoiTru += "                                         AND substring(nt.maba from 1 for 1) <> 'N' AND cn.xoa = 0 ";
			NoiTru += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = nt.madv ";
			NoiTru += " WHERE       COALESCE(dk.tiepnhan,'') = '' ";
			NoiTru += "     AND     dk.xoa = 0 ";
			// This group covers only namvien = 1 cases, which keeps it apart from the 'N' cases in
			// BANgoaiTru.
			NoiTru += "     AND     nt.namvien = 1 ";
			NoiTru += "     AND     substring(nt.maba from 1 for 1) <> 'N' ";
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						NoiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						NoiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						NoiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
					}
				}
				else
				{
					var l = 0;
					NoiTru += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							NoiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") ";
						}
						else
						{
							NoiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") OR ";
						}
						l++;
					}
					NoiTru += "   )";
				}
			}
			else
			{
				if (!(rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Thang && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Tuan
					 && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Ngay)
					 || rptFees.rptCondition.LoginBC.timeBC.loaibc == Hos.v_LoaiBC.Quy)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						NoiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						NoiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						NoiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
					}
				}
				else
				{
					NoiTru += "  AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
				}
			}
			NoiTru += " UNION ALL ";
			NoiTru += " SELECT      nt.mabn, nt.maba AS soid, ";
			NoiTru += "             bn.holot || ' ' || bn.ten AS hoten, ";
			NoiTru += "             CASE WHEN bn.gioitinh = 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
			NoiTru += "             nt.madt, dt.tendt, nt.madv, dv.tendv, ";
			NoiTru += "             nt.ngayvv::date AS ngayvv, nt.ngayrv::date AS ngayrv, ";
			NoiTru += "             dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
			// Same tuyen and ttcon switch as the order branch, but driven by the dispensing row's
			// toacon.
			NoiTru += "             CASE WHEN COALESCE(nt.tuyenbv,0)=3 AND TO_CHAR(nt.ngayvv,'YYYYMMDD')>'20210101' THEN 0 ELSE (CASE WHEN hd.toacon = 2 THEN tcon.tuyen ELSE nt.tuyen END) END AS tuyen,";
			NoiTru += "             CASE WHEN hd.toacon = 2 THEN tcon.tienthu_ktc ELSE nt.tienthu_ktc END AS tienthu_ktc, ";
			NoiTru += "             CASE WHEN hd.toacon = 2 THEN tcon.macc ELSE nt.macc END AS macc, ";
			NoiTru += "             CASE WHEN hd.toacon = 2 THEN COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) ELSE COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) END AS ptthu, ";
			NoiTru += "             CASE WHEN hd.toacon = 2 THEN tcon.vanchuyen ELSE nt.vanchuyen END AS psvanchuyen, ";
			NoiTru += "             CASE WHEN hd.toacon = 2 THEN COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) ELSE COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) END AS ptdathu, ";
			NoiTru += "             CASE WHEN hd.toacon = 2 THEN COALESCE(tcon.ptthu,0) - COALESCE(tcon.ptngansach,0) ELSE COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) END AS ptthu_ktc, nt.tienthu, ";
			// For dispensing rows, exemption additionally requires an empty or NULL kyhieu.
			NoiTru += "             CASE WHEN hd.toacon = 2 ";
			NoiTru += "                  THEN(CASE WHEN tcon.mienchitra = 1";
			NoiTru += "                           AND hd.ngayhd::date >= tcon.ngaymienct::date";
			NoiTru += "                           AND hd.ngayhd::date <= tcon.ngaymienct_ketthuc::date";
			NoiTru += "                           AND dt.bhyt in (1, 2) AND hd.bhyt = 1";
			NoiTru += "                           AND COALESCE(hd.kyhieu, '') = ''";
			NoiTru += "                       THEN 1 ELSE 0 END)  ";
			NoiTru += "                       ELSE(CASE WHEN nt.mienchitra = 1";
			NoiTru += "                           AND hd.ngayhd::date >= nt.ngaymienct::date";
			NoiTru += "                           AND hd.ngayhd::date <= nt.ngaymienct_ketthuc::date";
			NoiTru += "                           AND dt.bhyt in (1, 2) AND hd.bhyt = 1";
			NoiTru += "                           AND COALESCE(hd.kyhieu, '') = ''";
			NoiTru += "                       THEN 1 ELSE 0 END) END AS mienchitra,";

			NoiTru += "             CASE WHEN COALESCE(hh.thuocsd,0) = 0 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END)";
			NoiTru += "                  WHEN COALESCE(hh.thuocsd,0) = 1 THEN (CASE WHEN dt.bhyt = 2 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
			NoiTru += "                  WHEN COALESCE(hh.thuocsd,0) = 2 THEN (CASE WHEN dt.bhyt = 1 THEN (CASE WHEN hd.kyhieu = 'TVT' AND hd.loaitoa = 2 THEN 0 ELSE hd.bhyt END) ELSE 0 END) ";
			NoiTru += "                  END as bhyt, ";
			NoiTru += "             0::NUMERIC AS ktcao, ";
			NoiTru += "             dt2.bhyt AS dtbhyt, 'THUOC' AS kho, ";
			NoiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NoiTru += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NoiTru += "                   END) as giabh, 1::NUMERIC AS soluong,  ";
			NoiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN -(hd.thanhtien - hd.thanhtienbhyt) ";
			NoiTru += "                   WHEN hd.loaixn in ('xbb')       AND ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN  (hd.thanhtien - hd.thanhtienbhyt) ";
			NoiTru += "                   ELSE 0::NUMERIC END) as chenhlech, ";
			NoiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN -   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END)  ";
			NoiTru += "                                                   ELSE     (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtien ELSE hd.thanhtien END) ";
			NoiTru += "                   END) as thanhtien, ";
			NoiTru += "             (CASE WHEN hd.loaixn in ('nkt','ttt') THEN - (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NoiTru += "                                                   ELSE   (CASE WHEN ( hd.giabhyt > 0 AND dt.bhyt in (1,2) AND hd.bhyt = 1 ) THEN hd.thanhtienbhyt ELSE hd.thanhtien end) ";
			NoiTru += "                   END) as thanhtienBH, 0::NUMERIC AS pttraituyen, ";
			NoiTru += "             COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.thu,0) AS thucthu, COALESCE(cn.miengiam,0) AS miengiam, ";
			NoiTru += "             COALESCE(cn.thatthu,0) AS thatthu, COALESCE(cn.chi,0) AS hoanung, ";
			NoiTru += "             COALESCE(hh.stent,0) AS stent ";
			NoiTru += " FROM        current.bnnoitru AS nt ";
			NoiTru += " INNER JOIN  current.dmbenhnhan AS bn    ON bn.mabn = nt.mabn ";
			NoiTru += " INNER JOIN  current.dmdoituong AS dt    ON dt.madt = nt.madt ";
			NoiTru += " INNER JOIN  current.psdangky AS dk      ON dk.mabn = nt.mabn AND dk.maba = nt.maba ";
			NoiTru += " LEFT JOIN   current.ttcon AS tcon       ON tcon.mabnme = nt.mabn AND tcon.mabame = nt.maba AND tcon.loaitt = 1  ";
			NoiTru += " INNER JOIN  current.pshdxn AS hd        ON  hd.xoa = 0 ";
			NoiTru += "                                         AND COALESCE(hd.kyhieu,'') <> 'TMO' ";
			NoiTru += "                                         AND (COALESCE(hd.kyhieu,'')||COALESCE(hd.loaitoa,0)) <> 'TVT1' ";
			NoiTru += "                                         AND hd.mabn = dk.mabn AND hd.makh = nt.maba ";
			// Dispensing rows must be inpatient (noitru = 1), linked by makh = maba without an 'N'
			// prefix.
			NoiTru += "                                         AND hd.noitru = 1 AND substring(hd.makh from 1 for 1) <> 'N' ";
			NoiTru += "                                         AND hd.khochan IN (SELECT   khocp2.khocpc ";
			NoiTru += "                                                            FROM     current.dmkhocp khocp2 ";
			NoiTru += "                                                            WHERE    khocp2.loai = 1";
			// In this group either flag being "1" allows khoaduoc 1 and 2, and otherwise only 1 is
			// allowed.
			if ((rptFees.htThamSo["thuphi1lan"]?.ToString() ?? "") == "1")
			{
				NoiTru += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
			}
		  else if ((rptFees.htThamSo["vpnhathuoc"]?.ToString() ?? "") == "1")
			{
				NoiTru += "                                                         AND      khocp2.khoaduoc IN (1,2) ";
			}
			else
			{
				NoiTru += "                                                         AND      khocp2.khoaduoc = 1 ";
			}

			NoiTru += "                                                         )";
			// The toacon condition is appended after the subquery's closing parenthesis, so it
			// joins the pshdxn ON clause rather than the subquery.
			if (rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.BH1)
			{
				NoiTru += "                                         AND (hd.toacon IN (0) OR (hd.toacon = 1 AND dt.bhyt IN (0,4)) OR (hd.toacon = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 0)) ";
			}
			else if (rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.BH2)
			{
				NoiTru += "                                         AND (hd.toacon IN (2)) ";
			}
			else if (rptFees.CongNoBN.vTheBHYTThu2 == CongNoBN.v_TheBHYTThu2.CaHai)
			{
				NoiTru += "                                         AND (hd.toacon IN (0,2) OR (hd.toacon = 1 AND dt.bhyt IN (0,4)) OR (hd.toacon = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 0)) ";
			}
			// This join has to follow the toacon text, so that the ON clause of pshdxn ends before
			// dmdoituong is joined.
			NoiTru += " INNER JOIN  current.dmdoituong AS dt2   ON dt2.madt = hd.madt ";
			NoiTru += " LEFT JOIN   current.dmthuoc AS hh       ON hh.mahh = hd.mahh ";
			NoiTru += " LEFT JOIN   current.congno AS cn        ON  cn.mabn = nt.mabn AND cn.maba = nt.maba AND COALESCE(cn.makb,'') = '' ";
			NoiTru += "                                         AND substring(nt.maba from 1 for 1) <> 'N' AND cn.xoa = 0 ";
			NoiTru += " INNER JOIN  current.dmdonvi AS dv       ON dv.madv = nt.madv ";
			NoiTru += " WHERE       COALESCE(dk.tiepnhan,'') = '' ";
			NoiTru += "     AND     dk.xoa = 0 ";
			NoiTru += "     AND     nt.namvien = 1 ";
			NoiTru += "     AND     substring(nt.maba from 1 for 1) <> 'N' ";
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						NoiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						NoiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						NoiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
					}
				}
				else
				{
					var l = 0;
					NoiTru += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							NoiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") ";
						}
						else
						{
							NoiTru += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") OR ";
						}
						l++;
					}
					NoiTru += "   )";
				}
			}
			else
			{
				if (!(rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Thang && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Tuan
					 && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Ngay)
					 || rptFees.rptCondition.LoginBC.timeBC.loaibc == Hos.v_LoaiBC.Quy)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						NoiTru += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						NoiTru += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						NoiTru += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
					}
				}
				else
				{
					NoiTru += "  AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
				}
			}
			#endregion

			#region BNNoiTruGiaoDich
			// Voucher query for inpatient cases: thuchi rows with noitru = 1 and makb equal to a
			// maba without an 'N' prefix.
			NoiTru1 += " SELECT        nt.mabn, nt.maba AS soid, ";
			NoiTru1 += "               tc.soct, ";
			NoiTru1 += "               case when tc.loai = 'tu' then 'Phiếu tạm ứng' ";
			NoiTru1 += "                    when tc.loai in ('pc', 'pct') then 'Phiếu chi' else 'Phiếu thu' end as loai, ";
			NoiTru1 += "               tc.quyen, tc.khct, tc.sobl, tc.thucthu, ";
			NoiTru1 += "               tc.ngayct::date as ngayct, (nv.holot || ' ' || nv.ten) as nhanvien ";
			NoiTru1 += " FROM          current.bnnoitru AS nt ";
			NoiTru1 += " INNER JOIN    current.psdangky AS dk  ON   dk.mabn = nt.mabn AND dk.maba = nt.maba ";
			NoiTru1 += " INNER JOIN    current.thuchi AS tc    ON   tc.mabn = nt.mabn ";
			NoiTru1 += "                                       AND  tc.makb = nt.maba AND substring(tc.makb from 1 for 1) <> 'N' ";
			NoiTru1 += "                                       AND  tc.xoa = 0 AND tc.noitru = 1 ";
			NoiTru1 += " LEFT JOIN     current.dmnhanvien AS nv ON  nv.taikhoan = tc.taikhoan ";
			NoiTru1 += " WHERE         COALESCE(dk.tiepnhan,'') = '' ";
			NoiTru1 += "     AND       dk.xoa = 0 ";
			NoiTru1 += "     AND       nt.namvien = 1 ";
			NoiTru1 += "     AND       substring(nt.maba from 1 for 1) <> 'N' ";
			// The inpatient vouchers repeat the inpatient case filters, so the detail table lines
			// up with the NoiTru charge rows.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle())
			{
				if (rptFees.rptCondition.LoaiBC == RptCondition.v_LoaiBC.Thang)
				{
					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						NoiTru1 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						NoiTru1 += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						NoiTru1 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND nt.thangrv = :thangkt AND nt.namrv = :namkt)";
					}
				}
				else
				{
					var l = 0;
					NoiTru1 += " AND (";
					foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
					{
						if (l == (rptFees.rptCondition.htThangKT.Count - 1))
						{
							NoiTru1 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") ";
						}
						else
						{
							NoiTru1 += " (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND nt.thangrv = :thangq" + l + " AND nt.namrv = :namq" + l + ") OR ";
						}
						l++;
					}
					NoiTru1 += "   )";
				}
			}
			else
			{
				if (!(rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Thang && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Tuan
					 && rptFees.rptCondition.LoginBC.timeBC.loaibc != Hos.v_LoaiBC.Ngay)
					 || rptFees.rptCondition.LoginBC.timeBC.loaibc == Hos.v_LoaiBC.Quy)
				{

					if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.TatCa)
					{
						NoiTru1 += "     AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + ")) ";
					}
					else if (rptFees.CongNoBN.vRaVien == CongNoBN.v_RaVien.DieuTri)
					{
						NoiTru1 += "     AND    (nt.ravien = 0 ) ";
					}
					else
					{
						NoiTru1 += "     AND    (" + rptFees.CongNoBN.FilterRaVien + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
					}
				}
				else
				{
					NoiTru1 += "  AND (" + rptFees.CongNoBN.FilterRaVienQuiNam + " AND " + rptFees.rptCondition.CreateSQLTimeBC("", "nt.thangrv", "nt.namrv") + " )";
				}
			}
			#endregion

			// vForm picks the group. NgoaiTru keeps the registration voucher query already held in
			// sql1. BANgoaiTru and NoiTru replace both queries. Any other value combines all three
			// groups.
			if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.NgoaiTru)
			{
				sql = NgoaiTru;
			}
			else if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.BANgoaiTru)
			{
				sql = BANgoaiTru;
				sql1 = BANgoaiTru1;
			}
			else if (rptFees.CongNoBN.vForm == CongNoBN.v_Form.NoiTru)
			{
				sql = NoiTru;
				sql1 = NoiTru1;
			}
			else
			{
				// The combined form joins the three charge queries and the three voucher queries
				// with UNION ALL. This works only while each family keeps identical column lists.
				sql = NgoaiTru + " UNION ALL " + BANgoaiTru + " UNION ALL " + NoiTru;
				sql1 = sql1 + " UNION ALL " + BANgoaiTru1 + " UNION ALL " + NoiTru1;
			}
			// The charge text goes through ClsCurrentTable.FDW_SQL with ThangKT_FDW before it
			// becomes the command text on the shared connection.
			cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql, rptFees.rptCondition.ThangKT_FDW), conn);
			// Period values default to the report condition, and both commands receive the same
			// four values.
			var p1 = rptFees.rptCondition.NgayBD;
			var p2 = rptFees.rptCondition.NgayKT;
			var p3 = rptFees.rptCondition.ThangKT;
			var p4 = rptFees.rptCondition.NamKT;
			// In login mode, the four values come from LoginBC.timeBC instead.
			if (rptFees.rptCondition.UseTimeBCByLogin)
			{
				p1 = rptFees.rptCondition.LoginBC.timeBC.tungay;
				p2 = rptFees.rptCondition.LoginBC.timeBC.denngay;
				p3 = rptFees.rptCondition.LoginBC.timeBC.thangbc;
				p4 = rptFees.rptCondition.LoginBC.timeBC.nambc;
			}

			// The dates are bound as Date, while month and year are bound as Varchar, so thangkt
			// and namkt are compared with the stored columns as text.
			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = p1;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = p2;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = p3;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = p4;
			// The quarter and year pair parameters are added only when the building loops wrote
			// their names into the text.
			AddThangKTParameters(cmd);

			// The shared adapter runs the charge query through this command.
			da.SelectCommand = cmd;
			try
			{
				DataTable dt11 = new DataTable();
				da.Fill(dt11);

				// The filter is skipped for an empty table, which keeps the filled schema as it
				// is.
				if (dt11.IsNotNull() && dt11.IsRowCountGreater0())
				{
					// Rows whose dtbhyt is 3 are removed. ToTable copies the remaining rows into a
					// new table, which replaces dt11. Only "rptcongno" gets this filter.
					dt11.DefaultView.RowFilter = "[dtbhyt]<>3";
					dt11 = dt11.DefaultView.ToTable();
				}
				// The name is set after any replacement, so the table added to ds is always called
				// "rptcongno".
				dt11.TableName = "rptcongno";
				ds.Tables.Add(dt11);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			// The voucher query gets a new command, because parameters belong to a single
			// command's collection.
			cmd = new NpgsqlCommand(ClsCurrentTable.FDW_SQL(sql1, rptFees.rptCondition.ThangKT_FDW), conn);
			cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = p1;
			cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = p2;
			cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = p3;
			cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = p4;
			// The quarter and year pairs have to be bound again for this command, in the same
			// order as the loops that wrote sql1.
			AddThangKTParameters(cmd);
			da.SelectCommand = cmd;
			try
			{
				// Fill creates the table "rptcongnochitiet" in ds and loads the voucher rows into
				// it.
				da.Fill(ds, "rptcongnochitiet");
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return ds;
		}

		/// <summary>
		/// Binds one :thangqN/:namqN pair for each htThangKT entry on the given command. It reads
		/// the conditions stored in rptFees, so it only works after GetCPhiCongNoBN has set that
		/// field.
		/// </summary>
		private void AddThangKTParameters(NpgsqlCommand command)
		{
			// The test matches the one that chose the OR list while building the text, so
			// parameters are added exactly when their names appear in the text.
			if (rptFees.rptCondition.UseTimeBCByLogin.IsFasle() && rptFees.rptCondition.LoaiBC != RptCondition.v_LoaiBC.Thang)
			{
				// Numbering starts at 0 and follows the enumeration order of the dictionary. The
				// dictionary is not changed between the building loops and this one, so each index
				// pairs with the same entry.
				var l = 0;
				foreach (DictionaryEntry item in rptFees.rptCondition.htThangKT)
				{
					// The month is the part of the key before the first underscore. For example,
					// key "3_q" gives "3", and a key without an underscore is used whole.
					command.Parameters.Add(new NpgsqlParameter("thangq" + l, NpgsqlDbType.Varchar)).Value = item.Key.ToString().Split('_')[0];
					// The year is the entry's value as text, or an empty string when the value is
					// NULL.
					command.Parameters.Add(new NpgsqlParameter("namq" + l, NpgsqlDbType.Varchar)).Value = item.Value?.ToString() ?? "";
					l++;
				}
			}
		}
	}
}
