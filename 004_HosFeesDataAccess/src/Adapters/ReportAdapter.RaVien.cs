/*
 * Builds two PostgreSQL reports of inpatient fees and balances for patients discharged within a
 * date range and a given month and year, each returned as a DataSet. RptTronVien does the whole
 * calculation in one nested query, then evens out small outstanding balances with computed
 * DataColumns. RptRaVien sums drug and service charges per patient in SQL, adds the amounts from
 * RptRaVienBH2 and from per-row Stent2 results, and then works out the balance and filters the
 * rows in memory. Both methods reassign the ds, da and cmd members and run on conn, so each call
 * replaces what the previous call left there.
 */
using HosFees.DataAccess.Entities;
using Npgsql;
using OTH.Common;
using System;
using System.Data;
using System.Linq;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns one table, "rpttronvien", with a row for each discharged inpatient whose debt
        /// (conno) or credit (condu) is not zero. Amounts that are zero come back as nulls because
        /// of NULLIF. ptthanhtoan is bound as a parameter, but the SQL text below never references
        /// it.
        /// </summary>
        public DataSet RptTronVien(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, decimal ptthanhtoan)
        {
            // A fresh DataSet and adapter are made on each call, so rows from an earlier report
            // never carry into this one.
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            string sql;
            // The query nests from the inside out. bn1 picks the patients and joins their debt
            // ledger, department and registration. The thuoc and cls subqueries total drug and
            // service charges per patient. bn2 drops patients with no activity. bn3 computes psno,
            // then conno or condu. bn4 keeps rows with payments or charges. The outer level keeps
            // rows whose conno plus condu is above zero and rejoins bnnoitru for the dates.
            sql = "  SELECT bn4.maba, bn4.mabn, bn4.hoten, bn4.diachi, bn4.madv, bn4.tendv, bn4.ptthu, bn4.tuyen, " +
                  "	NULLIF(bn4.nodk,0) AS nodk, NULLIF(bn4.tamung,0) AS tamung, NULLIF(bn4.thu,0) AS thu, " +
                  "   NULLIF(bn4.miengiam,0) AS miengiam, NULLIF(bn4.chi,0) AS chi, NULLIF(bn4.psno,0) AS psno, " +
                  "   NULLIF(bn4.condu,0) AS condu, NULLIF(bn4.conno,0) AS conno, " +
                  "   to_char(ngayvv,'dd/mm/yyyy') as ngayvv, to_char(nt.ngayrv,'dd/mm/yyyy') as ngayrv" +
                  " FROM " +
                  " (SELECT maba, mabn, hoten, diachi, madv, tendv," +
                  "	nodk, tamung, thu, miengiam, chi, " +
                  "  mathe, tuyen, ptthu, tongcp, psno, " +
                  "	CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) " +
                  "      THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END AS conno, " +
                  "   CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) " +
                  "      THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END AS condu" +

                  "	FROM " +
                  "	 (SELECT maba, mabn, hoten, diachi, madv, tendv, " +
                  "		nodk, tamung, thu, miengiam, chi, " +
                  "    	mathe, tuyen, ptthu, (thuoctp + thuocbh + thuocte + lstp + lsbh + lste) AS tongcp, " +
                  "		CASE " +
                  "    	WHEN tuyen = 0 AND thuocbh + lsbh >= tienthu THEN thuoctp + lstp + round((thuocbh + lsbh) - round(((thuocbh + lsbh)*((100-ptthu)/100)),0),0) " +
                  "    	WHEN tuyen = 0 AND thuocbh + lsbh < tienthu THEN thuoctp + lstp " +
                  "    	WHEN tuyen = 1 THEN thuoctp + lstp + round((thuocbh +thuocte + lsbh + lste)* ptthu /100,0) " +
                  "		ELSE thuoctp + lstp " +
                  "		END AS psno " +
                  "	FROM " +
                  "		(SELECT bn1.mabn, bn1.maba, bn1.hoten, bn1.diachi, " +
                  "			bn1.nodk, bn1.tamung, bn1.thu, bn1.chi, bn1.miengiam, " +
                  "    		bn1.madv, bn1.tendv, bn1.mathe, bn1.tuyen, bn1.tienthu, COALESCE(bn1.ptthu,0) AS ptthu, " +
                  "			COALESCE(thuoc.thuocbh,0) As thuocbh, COALESCE(thuoc.thuocte, 0) As thuocte, COALESCE(thuoc.thuoctp,0) As thuoctp, " +
                  "    		COALESCE(cls.lstp,0) AS lstp, COALESCE(cls.lsbh,0) AS lsbh, COALESCE(cls.lste,0) As lste " +
                  "		FROM " +
                  "			(SELECT nt.mabn, nt.maba, (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, " +
                  "				COALESCE(cn.nodk,0) AS nodk, COALESCE(cn.tamung,0) AS tamung, " +

                  "				COALESCE(cn.thu,0) AS thu, COALESCE(cn.chi,0) AS chi, COALESCE(cn.miengiam,0) AS miengiam, " +
                  "			dvi.madv, dvi.tendv, dk.mathe, dk.tuyen, dk.tienthu, COALESCE(nt.ptthu,0)-COALESCE(nt.ptngansach,0) AS ptthu " +
                  "			FROM current.bnnoitru nt " +
                  "			LEFT JOIN " +
                  "				(SELECT nt.mabn, nt.maba, nt.madv, dv.tendv " +
                  " 			FROM current.bnnoitru nt, current.dmdonvi dv " +
                  " 			WHERE nt.madv = dv.madv and dv.loaidv = 1) dvi ON nt.maba = dvi.maba and nt.mabn = dvi.mabn " +
                  "			LEFT JOIN current.congno cn ON nt.maba = cn.maba and nt.mabn = cn.mabn " +
                  "			LEFT JOIN current.dmbenhnhan bn ON nt.mabn = bn.mabn  " +
                  "			LEFT JOIN current.psdangky dk ON nt.mabn = dk.mabn AND nt.maba = dk.maba " +
                  "			WHERE nt.namvien = 1 " +
                  "				AND nt.maxt = '08'" +
                "                AND nt.ngayrv::date >= :ngaybd" +
                "                AND nt.ngayrv::date <= :ngaykt " +
                "				AND nt.thangrv = :thangkt " +
                "				AND nt.namrv = :namkt ) bn1 " +
                "		LEFT JOIN " +
                "			(SELECT hd.mabn, hd.makh AS maba, " +
                "				COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND hd.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN dt.bhyt = 1 AND hd.bhyt = 1 AND loaixn in ('nkt','ttt') THEN hd.thanhtien END),0) as thuocbh,   " +
                "				COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND hd.bhyt = 1 AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN dt.bhyt = 2 AND hd.bhyt = 1 AND loaixn in ('nkt','ttt') THEN hd.thanhtien END),0) as thuocte, " +
                "				COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR hd.bhyt = 0) AND loaixn = 'xbb' THEN hd.thanhtien END),0) - COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR hd.bhyt = 0) AND loaixn in ('nkt','ttt') THEN hd.thanhtien END),0)as thuoctp" +
                "           FROM current.pshdxn hd" +
                "           LEFT JOIN current.dmdoituong dt ON hd.madt = dt.madt" +
                "           LEFT JOIN" +
                "           (SELECT DISTINCT ON (hh.mahh) hh.mahh, hh.kho, COALESCE(kho.bhyt,1) AS bhyt, loaikho.diengiai" +
                "               FROM current.dmthuoc hh" +
                "               LEFT JOIN current.dmkho kho ON hh.mahh = kho.mahh" +
                "               LEFT JOIN current.dmkhocp khocp ON khocp.khocp = kho.makho" +
                "               LEFT JOIN current.dmloaikhoql loaikho ON hh.kho = loaikho.kho" +
                "               WHERE khocp.khoaduoc = 1 and khocp.loai = 1 ) hh1 ON hd.mahh = hh1.mahh" +
                "           WHERE hd.makh IN" +
                "				(SELECT nt.maba " +
                " 			FROM current.bnnoitru nt " +
                " 			WHERE nt.namvien = 1" +
                "                AND nt.maxt = '08'" +
                "                AND nt.ngayrv::date >= :ngaybd" +
                "                AND nt.ngayrv::date <= :ngaykt" +

                " 				AND nt.thangrv = :thangkt" +
                " 				AND nt.namrv = :namkt)" +
                "				AND hd.madt = dt.madt" +
                "				AND hd.noitru = 1" +
                "				AND hd.xoa = 0 " +
                "				AND COALESCE(hd.kyhieu,'') <> 'TMO' " +
                "			GROUP BY hd.mabn, hd.makh) thuoc ON bn1.mabn = thuoc.mabn AND bn1.maba = thuoc.maba " +
                "		LEFT JOIN " +
                "			(SELECT ls.mabn, ls.maba, " +
                "				COALESCE(SUM(CASE WHEN (dt.bhyt = 0 OR ls.bhyt = 0) THEN ls.thanhtien ELSE ls.soluong*ls.chenhlech END),0) as lstp, " +
                "				COALESCE(SUM(CASE WHEN (dt.bhyt = 1 AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as lsbh, " +
                "				COALESCE(SUM(CASE WHEN (dt.bhyt = 2 AND ls.bhyt = 1) THEN ls.soluong*ls.giabh END),0) as lste " +
                "			FROM current.chidinhcls ls, current.dmdoituong dt, " +
                "				current.dmcls dmls, current.dmkhocls kho " +
                "			WHERE ls.maba IN " +
                "				(SELECT nt.maba " +
                " 			FROM current.bnnoitru nt " +
                " 			WHERE nt.namvien = 1 " +
                "				AND nt.maxt = '08'" +
                "                AND nt.ngayrv::date >= :ngaybd" +
                "                AND nt.ngayrv::date <= :ngaykt" +
                " 				AND nt.thangrv = :thangkt" +
                " 				AND nt.namrv = :namkt ) " +
                "					AND ls.madt = dt.madt " +
                "					AND ls.macls = dmls.macls " +
                "   			AND dmls.kho = kho.kho " +
                "   			AND ls.noitru = 1 " +
                "   			AND ls.xoa = 0 " +
                "			GROUP BY ls.mabn, ls.maba) cls ON bn1.mabn = cls.mabn AND bn1.maba = cls.maba " +
                "		) bn2 " +
                "	WHERE (tamung + thu + chi + thuoctp + thuocbh + thuocte + lstp + lsbh + lste)> 0 ) bn3 WHERE (tamung + thu + chi + psno) > 0 " +
                " ) bn4 " +
                " LEFT JOIN current.bnnoitru nt ON nt.mabn = bn4.mabn AND nt.maba = bn4.maba " +
                " WHERE (bn4.condu + bn4.conno) > 0 ";
            // The named parameters are used several times in the SQL. Npgsql binds each name once
            // for every place it appears.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            cmd.Parameters.Add(new NpgsqlParameter("ptthanhtoan", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = ptthanhtoan;
            da.SelectCommand = cmd;
            try
            {
                // Fill creates the columns from the query result. The renaming below needs the
                // conno and psno columns to exist, which is why the Columns.Count check comes
                // first.
                da.Fill(ds, "rpttronvien");
                if (ds != null && ds.Tables.Count > 0 && ds.Tables["rpttronvien"] != null && ds.Tables["rpttronvien"].Columns.Count > 0)
                {
                    // The raw SQL values are kept under new names so that computed columns can
                    // take over the names conno and psno that callers read.
                    ds.Tables["rpttronvien"].Columns["conno"].ColumnName = "conno_init";
                    ds.Tables["rpttronvien"].Columns["psno"].ColumnName = "psno_init";
                    // When the SQL balance lies strictly between -5 and 5 it is treated as zero.
                    // For example, conno_init 3 gives conno 0, while conno_init 7 keeps 7.
                    ds.Tables["rpttronvien"].Columns.Add("conno", typeof(decimal)
                        , "IIF([conno_init] > -5 AND [conno_init] < 5,0,[conno_init])");
                    // When the balance is rounded away, the same small amount is taken off the
                    // charge so the two stay consistent. For example, psno_init 100 with
                    // conno_init 3 gives psno 97. A conno_init of 7 leaves psno at 100.
                    ds.Tables["rpttronvien"].Columns.Add("psno", typeof(decimal)
                        , "IIF([conno_init] > -5 AND [conno_init] < 5,[psno_init]-[conno_init],[psno_init])");
                }

            }
            catch (NpgsqlException ex)
            {
                // Npgsql errors are rethrown to the caller, and no partial DataSet is returned.
                throw ex;
            }
            return ds;
        }
        /// <summary>
        /// Returns a new DataSet holding one table: the patients discharged in the range whose
        /// computed debt is above 5. psno includes the amounts added by RptRaVienBH2 and by the
        /// stent pass.
        /// </summary>
        public DataSet RptRaVien(DateTime ngaybd, DateTime ngaykt, string thangkt
            , string namkt, decimal ptthanhtoan)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            string sql = "";
            string sqlFrom = "";
            // The outer SELECT collapses the cphi rows for each patient (episode maba, patient
            // mabn) into one row. psno is the co-payment share only when the insured total is
            // above tienthu. Example: insured 1,000,000, tienthu 500,000, ptthu 20, exempt 0,
            // self-pay 100,000 gives 200,000 + 100,000 = 300,000. Otherwise psno is the self-pay
            // amount alone. miengiam includes thatthu.
            sql = "  SELECT " +
                "            cphi.maba, cphi.mabn, cphi.hoten, cphi.tienthu, cphi.ptthu, cphi.madv, dv.tendv, cphi.diachi, cphi.ngayvv, cphi.ngayrv, " +
                "            SUM(COALESCE(cphi.thuoc, 0)) as thuoc," +
                "            SUM(COALESCE(cphi.thuocbh, 0)) as thuocbh,  " +
                "            SUM(COALESCE(cphi.thuoctp, 0)) as thuoctp," +
                "            SUM(COALESCE(cphi.thuocbh_mienct,0)) as thuocbh_mienct," +
                "            SUM(COALESCE(cphi.cls, 0)) as cls, " +
                "            SUM(COALESCE(cphi.clsbh, 0)) as clsbh,  " +
                "            SUM( COALESCE(cphi.clstp, 0)) as clstp," +
                "            SUM(COALESCE(cphi.clsbh_mienct,0)) AS clsbh_mienct," +
                "            (SUM(COALESCE(cphi.thuocbh, 0)) + SUM(COALESCE(cphi.clsbh, 0)) ) as psnobh,  " +
                "            (SUM(COALESCE(cphi.thuoctp, 0)) + SUM(COALESCE(cphi.clstp, 0))) as psnotp," +
                "            CASE WHEN (SUM(COALESCE(cphi.thuocbh, 0)) + SUM(COALESCE(cphi.clsbh, 0))) > COALESCE(cphi.tienthu, 0) " +
                "                THEN 0.01 * cphi.ptthu * (SUM(COALESCE(cphi.thuocbh, 0)) + SUM(COALESCE(cphi.clsbh, 0))) " +
                "                    - 0.01 * cphi.ptthu * (SUM(COALESCE(cphi.thuocbh_mienct, 0)) + SUM(COALESCE(cphi.clsbh_mienct, 0)))" +
                "                        + (SUM(COALESCE(cphi.thuoctp, 0)) + SUM(COALESCE(cphi.clstp, 0)))" +
                "                ELSE (SUM(COALESCE(cphi.thuoctp, 0)) + SUM(COALESCE(cphi.clstp, 0))) END as psno, " +
                "            COALESCE(cn.tamung, 0) as tamung, COALESCE(cn.thu, 0) as thu, COALESCE(cn.chi, 0) as chi, " +
                "            (COALESCE(cn.miengiam, 0) + COALESCE(cn.thatthu, 0)) as miengiam, COALESCE(cn.nodk, 0) as nodk " +
                "        FROM " +
                "        (SELECT " +
                "                nt.maba, nt.mabn, (bn.holot || ' ' || bn.ten) as hoten, nt.tienthu,     " +
                "                COALESCE(nt.ptthu, 0) - COALESCE(nt.ptngansach, 0) AS ptthu, " +
                "                nt.madv, bn.diachi, to_char(nt.ngayvv, 'dd/mm/yyyy') as ngayvv, to_char(nt.ngayrv, 'dd/mm/yyyy') as ngayrv, " +
                "                SUM(CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ElSE - hd.thanhtien END) as thuoc, " +
                "                SUM(CASE WHEN dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN (CASE WHEN hd.loaixn = 'xbb' THEN 1 ElSE -1 END)*(CASE WHEN hd.giabhyt = 0 THEN hd.thanhtien ELSE hd.thanhtienbhyt END) END) as thuocbh," +
                "                CASE WHEN nt.mienchitra = 1 AND dt.bhyt IN (1,2) AND hd.bhyt = 1 THEN " +
                "                (SUM(CASE WHEN dt.bhyt in (1,2) AND hd.bhyt = 1 AND hd.ngayhd::date >= nt.ngaymienct::date AND hd.ngayhd::date <= nt.ngaymienct_ketthuc::date " +
                "                        THEN (CASE WHEN hd.loaixn = 'xbb' THEN 1 ElSE -1 END)*(CASE WHEN hd.giabhyt = 0 THEN hd.thanhtien ELSE hd.thanhtienbhyt END) ELSE 0 END)) " +
                "                        ELSE 0 END as thuocbh_mienct, " +
                "SUM(" +
                "           COALESCE((CASE WHEN dt.bhyt IN (0, 4) OR hd.bhyt = 0 THEN (CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ElSE - hd.thanhtien END) END), 0) + " +
                "           COALESCE((CASE WHEN dt.bhyt IN (1, 2) AND hd.bhyt = 1 AND hd.giabhyt > 0 THEN (hd.thanhtien - hd.thanhtienbhyt) * (CASE WHEN hd.loaixn = 'xbb' THEN 1 ElSE -1 END) ELSE 0 END), 0)) as thuoctp, " +
                "                (0) as cls, " +
                "                (0) as clsbh, " +
                "                (0) as clsbh_mienct, " +
                "                (0) as clstp    ";
            // This FROM/WHERE clause is shared by the main drug query and by sql2 below, so a
            // change here affects both. The items are: issued drugs ('xbb', counted positive) and
            // returns ('nkt', 'ttt', counted negative). Objects with bhyt 3 are left out.
            // Sub-prescriptions count only when not insured. Insured items flagged covid19 with
            // sdnguonkhac 1, which give the strings '1111' or '2111', are excluded.
            sqlFrom += "            FROM " +
                   "      current.bnnoitru nt " +
                   "      INNER JOIN current.dmbenhnhan bn ON bn.mabn = nt.mabn " +
                   "      INNER JOIN current.pshdxn hd ON hd.mabn = nt.mabn " +
                   "                                  AND hd.makh = nt.maba " +
                   "                                  AND COALESCE(hd.kyhieu, '') <> 'TMO' " +
                   "                                  AND hd.noitru = 1 " +
                   "                                  AND hd.xoa = 0 " +
                   "                                  AND hd.loaixn IN ('xbb', 'nkt', 'ttt') " +
                   "                INNER JOIN current.dmthuoc AS thuoc ON thuoc.mahh = hd.mahh " +
                   "                INNER JOIN current.dmdoituong dt ON dt.madt = hd.madt" +
                   "                                  AND dt.bhyt <> 3 " +
                   "            WHERE " +
                   "                nt.namvien = 1 " +
                   "                AND nt.ravien <> 0 " +
                   "              AND nt.ngayrv :: date >= :ngaybd " +
                   "              AND nt.ngayrv :: date <= :ngaykt" +
                   "                AND nt.thangrv = :thangkt " +
                   "                AND nt.namrv = :namkt " +
                   "                AND (hd.toacon IN (0) OR (hd.toacon = 1 AND (dt.bhyt = 0 OR hd.bhyt = 0))) " +
                   "                AND (COALESCE(dt.bhyt, 0):: text || COALESCE(hd.bhyt, 0):: text || COALESCE(thuoc.covid19, 0):: text || COALESCE(hd.sdnguonkhac, 0):: text) NOT IN ('1111', '2111') ";
            // The stent condition is added after the shared clause. The main query therefore takes
            // every drug except stent type 2, and sql2 takes only stent type 2.
            sql += sqlFrom;
            // dt.bhyt, hd.bhyt and nt.mienchitra appear in the GROUP BY because the exemption CASE
            // reads them outside an aggregate. As a result one patient can yield several cphi
            // rows, which the outer query sums again.
            sql += "                AND COALESCE(thuoc.stent,0)<> 2 " +
                "            GROUP BY " +
                "                nt.maba, nt.mabn, hoten, nt.tienthu, " +
                "                nt.ptthu, nt.ngayvv, nt.ngayrv, nt.madv, " +
                "                bn.diachi, nt.ptngansach , nt.mienchitra, dt.bhyt, hd.bhyt" +
                "            UNION ALL " +
                "            SELECT " +
                "                nt.maba, nt.mabn, (bn.holot || ' ' || bn.ten) as hoten, nt.tienthu,      " +
                   "                COALESCE(nt.ptthu, 0) - COALESCE(nt.ptngansach, 0) AS ptthu, " +
                   "                nt.madv, bn.diachi, to_char(nt.ngayvv, 'dd/mm/yyyy') as ngayvv, to_char(nt.ngayrv, 'dd/mm/yyyy') as ngayrv, " +
                   "                (0) as thuoc, " +
                   "                (0) as thuocbh, " +
                   "                (0) as thuocbh_mienct, " +
                   "                (0) as thuoctp, " +
                   "                SUM(cd.thanhtien) as cls, " +
                "                SUM(CASE WHEN dt.bhyt IN (1,2) AND cd.bhyt = 1 AND dmls.kho <> 'CV' THEN cd.giabh * cd.soluong END) as clsbh, " +
                "                CASE WHEN nt.mienchitra = 1 AND dt.bhyt IN (1,2) AND cd.bhyt = 1 THEN (SUM(CASE WHEN dt.bhyt IN (1,2) AND cd.bhyt = 1 AND dmls.kho <> 'CV' AND cd.ngaykcb::date >= nt.ngaymienct AND cd.ngaykcb::date <= nt.ngaymienct_ketthuc THEN cd.giabh * cd.soluong END)) ELSE 0 END AS clsbh_mienct, " +
                "                SUM(CASE WHEN dt.bhyt IN (0, 4) OR cd.bhyt = 0 THEN cd.thanhtien - (COALESCE(cd.thanhtienmg, 0) * COALESCE(cd.miengiam, 0)) " +
                "						WHEN dt.bhyt IN (1, 2) AND cd.bhyt = 1 AND (dmls.kho = 'CV' AND nt.vanchuyen = 0) THEN cd.thanhtien ELSE COALESCE(cd.chenhlech, 0) * cd.soluong END) as clstp" +
                "            FROM " +
                "                current.bnnoitru nt " +
                "                INNER JOIN current.dmbenhnhan bn ON bn.mabn = nt.mabn " +
                "                INNER JOIN current.chidinhcls cd ON cd.mabn = nt.mabn " +
                "                AND cd.maba = nt.maba " +
                "                AND cd.xoa = 0 " +
                "                AND cd.dongia + cd.giabh + cd.chenhlech > 0" +
                "                AND cd.noitru = 1 " +
                "                INNER JOIN current.dmdoituong dt ON dt.madt = cd.madt " +
                "                AND dt.bhyt <> 3 " +
                "                INNER JOIN current.dmcls AS dmls ON dmls.macls = cd.macls " +
                "            WHERE " +
                "                nt.namvien = 1 " +
                "                AND (COALESCE(cd.toacon, 0) IN (0) OR (COALESCE(cd.toacon, 0) = 1 AND (dt.bhyt IN (0, 4) OR cd.bhyt = 0))) " +
                "                AND nt.ravien <> 0 " +
                   "                 AND nt.ngayrv :: date >= :ngaybd " +
                   "                 AND nt.ngayrv :: date <= :ngaykt" +
                   "                AND nt.thangrv = :thangkt " +
                   "                AND nt.namrv = :namkt " +
                   "                AND (COALESCE(dt.bhyt, 0):: text || COALESCE(cd.bhyt, 0):: text || COALESCE(dmls.covid19, 0):: text || COALESCE(cd.sdnguonkhac, 0):: text) NOT IN ('1111', '2111') ";
            // The inner join to dmdonvi with loaidv 1 drops patients whose department is not of
            // that type. The left join to congno keeps patients with no ledger row; their payment
            // columns then become 0 through COALESCE.
            sql += "            GROUP BY " +
                "                nt.maba, nt.mabn, hoten, nt.tienthu, nt.ptthu, nt.mienchitra," +
                "                nt.ngayvv, nt.ngayrv, nt.madv, bn.diachi, nt.ptngansach, dt.bhyt, cd.bhyt  ) cphi " +
                "            LEFT JOIN current.congno cn ON cn.mabn = cphi.mabn " +
                "            AND cn.maba = cphi.maba " +
                "            INNER JOIN current.dmdonvi dv ON dv.madv = cphi.madv " +
                "            AND dv.loaidv = 1 " +
                "        GROUP BY " +
                "            cphi.maba, cphi.mabn, cphi.hoten," +
                "            cphi.tienthu, cphi.ptthu, cphi.ngayvv, " +
                "            cphi.ngayrv, cn.tamung, cn.thu, cn.chi, " +
                "            cn.miengiam, cn.thatthu, cphi.madv, " +
                "            dv.tendv, cphi.diachi, cn.nodk " +
                "        ORDER BY " +
                "            cphi.maba";
            // These bindings are the same four as in sqlFrom. The drug branch and the service
            // branch of the UNION each use them.
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            // result receives only the filtered copy at the end, so the working tables in ds never
            // reach the caller.
            DataSet result = new DataSet();
            DataSet ds2 = new DataSet();

            try
            {
                ds = new DataSet();
                // The main table is filled first, so ds.Tables[0] is "rpttronvien" in every later
                // step.
                da.Fill(ds, "rpttronvien");
                ds2 = new DataSet();
                // The first table from RptRaVienBH2 is merged row by row, with mabn plus maba as
                // the key.
                ds2 = RptRaVienBH2(ngaybd, ngaykt, thangkt, namkt, ptthanhtoan);
                if (ds2 != null && ds2.Tables.Count > 0)
                {
                    if (ds2.Tables[0] != null && ds2.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow ro in ds2.Tables[0].Rows)
                        {
                            // Select finds rows through a filter string built from the key values.
                            // If a key occurs more than once, only the first match is updated.
                            DataRow[] rows = ds.Tables[0].Select("mabn = '" + ro["mabn"].ToString() + "' and maba = '" + ro["maba"].ToString() + "' ");
                            if (rows != null && rows.Length > 0)
                            {
                                // ToDecimal turns DBNull into 0, so a null on either side still
                                // adds up. Example: 100 plus DBNull gives 100.
                                rows[0]["thuoc"] = ToDecimal(rows[0]["thuoc"]) + ToDecimal(ro["thuoc"]);
                                rows[0]["thuocbh"] = ToDecimal(rows[0]["thuocbh"]) + ToDecimal(ro["thuocbh"]);
                                rows[0]["thuocbh_mienct"] = ToDecimal(rows[0]["thuocbh_mienct"]) + ToDecimal(ro["thuocbh_mienct"]);
                                rows[0]["thuoctp"] = ToDecimal(rows[0]["thuoctp"]) + ToDecimal(ro["thuoctp"]);
                                rows[0]["cls"] = ToDecimal(rows[0]["cls"]) + ToDecimal(ro["cls"]);
                                rows[0]["clsbh"] = ToDecimal(rows[0]["clsbh"]) + ToDecimal(ro["clsbh"]);
                                rows[0]["clsbh_mienct"] = ToDecimal(rows[0]["clsbh_mienct"]) + ToDecimal(ro["clsbh_mienct"]);
                                rows[0]["clstp"] = ToDecimal(rows[0]["clstp"]) + ToDecimal(ro["clstp"]);
                                rows[0]["psnobh"] = ToDecimal(rows[0]["psnobh"]) + ToDecimal(ro["psnobh"]);
                                rows[0]["psnotp"] = ToDecimal(rows[0]["psnotp"]) + ToDecimal(ro["psnotp"]);
                                rows[0]["psno"] = ToDecimal(rows[0]["psno"]) + ToDecimal(ro["psno"]);
                            }
                            else
                            {
                                // A patient found only in the second result is added as a new row.
                                // Its values are copied as they are, without being combined with
                                // anything.
                                ds.Tables[0].ImportRow(ro);
                            }
                        }
                    }
                }

                DataSet ds3 = new DataSet();
                string sql2 = "";

                // sql2 lists stent-type-2 drugs for each patient, grouped by price, ceiling and
                // exemption flag. Each row of the result is a separate input to Stent2.
                sql2 += " SELECT COALESCE(nt.tuyen,0) AS benhnhanTuyen, ";
                sql2 += "        hd.giabhyt, SUM((CASE WHEN hd.loaixn IN ('nkt','ttt') THEN -1 ELSE 1 END)*hd.soluong) AS soluong, ";
                sql2 += "        hd.giaban, thuoc.t_trantt, ";
                // cphi_mienct is 1 only for insured items dated within the exemption period; a missing
                // end date leaves the period open, as in Stent2. Comparing YYYYMMDD strings orders the
                // dates the same way the dates themselves would.
                sql2 += "        CASE WHEN dt.bhyt IN (1,2) AND hd.bhyt=1 AND nt.mienchitra=1 AND TO_CHAR(hd.ngayhd,'YYYYMMDD')>= TO_CHAR(nt.ngaymienct,'YYYYMMDD') AND TO_CHAR(hd.ngayhd,'YYYYMMDD')<= COALESCE(TO_CHAR(nt.ngaymienct_ketthuc,'YYYYMMDD'),'99999999') THEN 1 ELSE 0 END AS cphi_mienct, ";
                sql2 += "        hd.mabn, hd.makh AS maba, ";
                sql2 += "        '' AS chuan_sql ";
                // Reusing sqlFrom applies the same patient, date and item filters that the main
                // drug query uses.
                sql2 += sqlFrom;
                sql2 += "    AND     COALESCE(thuoc.stent,0)=2 ";
                sql2 += " GROUP BY benhnhanTuyen, hd.giabhyt, hd.giaban, thuoc.t_trantt, cphi_mienct, hd.mabn, hd.makh, chuan_sql";



                cmd = new NpgsqlCommand(sql2, conn);
                cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
                cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
                cmd.Parameters.Add(new NpgsqlParameter("ptthanhtoan", NpgsqlTypes.NpgsqlDbType.Numeric)).Value = ptthanhtoan;
                da.SelectCommand = cmd;
                // The stent rows go into a second table named "stent2" in the same ds. The main
                // table stays at index 0.
                da.Fill(ds, "stent2");

                if (ds.Tables["stent2"].IsRowCountGreater0())
                {
                    ds.Tables["stent2"].AsEnumerable().ForEachIfNotNull(row =>
                    {
                        // Clone copies only the schema, so each Stent2 receives a table with
                        // exactly this one row.
                        var import = ds.Tables["stent2"].Clone();
                        import.ImportRow(row);

                        // The patient's tuyen value from bnnoitru, defaulting to 0 in SQL, is
                        // passed along with the row.
                        var kq = new Stent2(import, row["benhnhanTuyen"].toInt16());
                        // Only a positive Bntra changes the report. A zero or negative value
                        // leaves psno as it is.
                        if (kq.Bntra > 0)
                        {
                            // The row is matched by name to "rpttronvien" using mabn and maba, and
                            // Bntra is added to the first match. If there is no match, the amount
                            // is dropped.
                            var findbntra = ds.Tables["rpttronvien"].Select(@"mabn='" + row["mabn"].toVString() + "' AND maba='" + row["maba"].toVString() + "'");
                            if (findbntra.IsNotNullAndAny())
                                findbntra[0]["psno"] = findbntra[0]["psno"].toDecimalForce0() + kq.Bntra;
                        }
                    });
                }
                // conno is added as an expression column after every psno change, so it reflects
                // the merged and stent-adjusted charge. Example: psno 300,000 with tamung 200,000
                // and the other amounts 0 gives conno 100,000.
                ds.Tables[0].Columns.Add("conno", typeof(decimal)
                    , "psno - (tamung + thu + miengiam - chi)");
                // psnobhbntra is the ptthu percentage of the insured total, less the same
                // percentage of the exempt part. Example: ptthu 20, psnobh 1,000,000 and exempt 0
                // give 200,000. The stent additions do not change it.
                ds.Tables[0].Columns.Add("psnobhbntra", typeof(decimal)
                    , "(0.01 * ptthu * psnobh) - (0.01 * ptthu * (thuocbh_mienct + clsbh_mienct)) ");
                // Rows are kept only when the debt is strictly above 5. A debt of 5 or less, or
                // any credit, leaves the row out.
                ds.Tables[0].DefaultView.RowFilter = " conno > 5 ";
                // ToTable materializes the view, applying the filter and turning the computed
                // columns into plain values.
                result.Tables.Add(ds.Tables[0].DefaultView.ToTable().Copy());

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return result;
        }
        /// <summary>
        /// Converts a cell value to decimal. null, DBNull and empty strings all give 0, and any
        /// other value goes through Convert.ToDecimal.
        /// </summary>
        public decimal ToDecimal(object o)
        {
            decimal result = 0;
            if (o == null)
                o = "";
            // DBNull.ToString() returns an empty string, so database nulls stop here and give 0.
            // Text that is not numeric makes Convert.ToDecimal throw.
            if (o.ToString() != "")
                result = Convert.ToDecimal(o);
            return result;
        }
    }
}
