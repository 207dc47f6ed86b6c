/*
 * Runs read-only PostgreSQL report queries over charges for discharged inpatients and over
 * receipt-book usage, and returns the rows as ADO.NET DataSet or DataTable objects. Every method
 * follows the same path: build the SQL text, bind named parameters on a new NpgsqlCommand over the
 * shared conn, fill through a new NpgsqlDataAdapter, and let NpgsqlException reach the caller.
 * Each call overwrites the instance fields da and cmd, and also ds or dt, so conn must be open or
 * openable before any call. GetQuyenBL returns trimmed book and symbol pairs that RptBangKeBL and
 * RptBangKeBLTheoNhanVien can take back, since both trim the stored values before comparing.
 * GetQuyenBLTuSoDenSo gives the number range of one book.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Returns one row per discharged inpatient episode in table "rpttronvien", with drug and
        /// lab charges split into total, insured, exempt-window and self-paid parts, plus the
        /// patient share psno and the balances from congno. ngaybd and ngaykt bound the discharge
        /// date inclusively, and thangkt and namkt must also match the stored discharge month and
        /// year.
        /// </summary>
        public DataSet RptRaVienBH2(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, decimal ptthanhtoan)
        {
            DataSet dsresult = new DataSet();
            // Replaces the shared da field; cmd is replaced below, so after the call both refer to
            // this report's adapter and command.
            da = new NpgsqlDataAdapter();
            string sSql = "";
            // The outer query sums the per-branch rows of subquery cphi again. This merges the
            // drug row and the lab row of an episode only when every grouped column matches, ptthu
            // included, so differing ttcon matches in the two branches give two output rows.
            sSql = " SELECT ";
            sSql += "   cphi.maba, cphi.mabn, cphi.hoten, cphi.tienthu, cphi.ptthu, ";
            sSql += "     cphi.madv, dv.tendv, cphi.diachi, cphi.ngayvv, cphi.ngayrv, ";
            sSql += "     SUM(COALESCE(cphi.thuoc, 0)) as thuoc, ";
            sSql += "     SUM(COALESCE(cphi.thuocbh, 0)) as thuocbh, ";
            sSql += "     SUM(COALESCE(cphi.thuocbh_mienct, 0)) as thuocbh_mienct, ";
            sSql += "     SUM(COALESCE(cphi.thuoctp, 0)) as thuoctp, ";
            sSql += "     SUM(COALESCE(cphi.cls, 0)) as cls, ";
            sSql += "     SUM(COALESCE(cphi.clsbh, 0)) as clsbh, ";
            sSql += "     SUM(COALESCE(cphi.clsbh_mienct, 0)) as clsbh_mienct, ";
            sSql += "     SUM(COALESCE(cphi.clstp, 0)) as clstp, ";
            // psnobh is the insured total and psnotp the self-paid total. The psno CASE below
            // reuses the same sums.
            sSql += "     (SUM(COALESCE(cphi.thuocbh, 0)) + SUM(COALESCE(cphi.clsbh, 0))) as psnobh, ";
            sSql += "     (SUM(COALESCE(cphi.thuoctp, 0)) + SUM(COALESCE(cphi.clstp, 0))) as psnotp, ";
            // Patient share (psno). When the insured total is above tienthu, psno is ptthu percent
            // of the insured total, minus ptthu percent of the exempt part, plus the self-paid
            // amounts. Otherwise psno is only the self-paid amounts. Example: thuocbh 1,000,000,
            // clsbh 500,000, ptthu 20, exempt 300,000, self-paid 200,000 gives 300,000 - 60,000 +
            // 200,000 = 440,000. ptthu comes from a LEFT JOIN; with no matching ttcon row it is 0,
            // so psno is the self-paid amounts.
            sSql += "     CASE WHEN (SUM(COALESCE(cphi.thuocbh, 0)) + SUM(COALESCE(cphi.clsbh, 0))) > COALESCE(cphi.tienthu, 0)";
            sSql += "     THEN 0.01 * cphi.ptthu * (SUM(COALESCE(cphi.thuocbh, 0)) + SUM(COALESCE(cphi.clsbh, 0)))";
            sSql += "             - 0.01 * cphi.ptthu * (COALESCE(sum(cphi.thuocbh_mienct), 0) + COALESCE(sum(cphi.clsbh_mienct), 0))";
            sSql += "             + (SUM(COALESCE(cphi.thuoctp, 0)) + SUM(COALESCE(cphi.clstp, 0)))";
            sSql += "     ELSE(SUM(COALESCE(cphi.thuoctp, 0)) + SUM(COALESCE(cphi.clstp, 0))) END as psno,";
            // congno is LEFT JOINed, so an episode with no congno row reports 0 for tamung, thu,
            // chi, miengiam and nodk.
            sSql += "     COALESCE(cn.tamung, 0) as tamung,";
            sSql += "     COALESCE(cn.thu, 0) as thu,";
            sSql += "     COALESCE(cn.chi, 0) as chi,";
            // The reported miengiam is the sum of the stored miengiam and thatthu. A NULL in
            // either counts as 0.
            sSql += "     (COALESCE(cn.miengiam, 0) + COALESCE(cn.thatthu, 0)) as miengiam,";
            sSql += "     COALESCE(cn.nodk, 0) as nodk";
            sSql += "   FROM";
            sSql += "     (";
            sSql += "       SELECT";
            // Drug branch. ptthu comes from ttcon, matched on hd.macon and hd.makh, and is 0 when
            // no ttcon row matches.
            sSql += "         nt.maba, nt.mabn, (bn.holot || ' ' || bn.ten) as hoten, nt.tienthu, COALESCE(con.ptthu, 0) AS ptthu,";
            sSql += "         nt.madv, bn.diachi, to_char(nt.ngayvv, 'dd/mm/yyyy') as ngayvv, to_char(nt.ngayrv, 'dd/mm/yyyy') as ngayrv,";
            // loaixn 'xbb' adds thanhtien and 'nkt' or 'ttt' subtracts it. For example, issuing
            // 200,000 and taking back 50,000 gives thuoc 150,000.
            sSql += "         SUM(CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ElSE - hd.thanhtien END) as thuoc,";
            // thuocbh counts only rows where both the dmdoituong bhyt (1 or 2) and the line's bhyt
            // (1) apply. It uses thanhtienbhyt, or thanhtien when giabhyt is 0. Rows matching
            // neither this nor the thuoctp conditions count only toward thuoc.
            sSql += "         SUM(CASE WHEN dt.bhyt IN(1, 2) AND hd.bhyt = 1 THEN(CASE WHEN hd.loaixn = 'xbb' THEN 1 ElSE - 1 END) * (CASE WHEN hd.giabhyt = 0 THEN hd.thanhtien ELSE hd.thanhtienbhyt END) END) as thuocbh,";
            // The CASE stays outside SUM because con.mienchitra is a GROUP BY column. With
            // mienchitra not 1 the exempt part is 0. Otherwise the invoice date must fall inside
            // ngaymienct to ngaymienct_ketthuc, both inclusive.
            sSql += "         CASE WHEN con.mienchitra = 1 THEN";
            sSql += "         SUM(CASE WHEN dt.bhyt IN(1, 2) AND hd.bhyt = 1 AND hd.ngayhd::date >= con.ngaymienct AND hd.ngayhd::date <= con.ngaymienct_ketthuc  THEN(CASE WHEN hd.loaixn = 'xbb' THEN 1 ElSE - 1 END)";
            sSql += "         * (CASE WHEN hd.giabhyt = 0 THEN hd.thanhtien ELSE hd.thanhtienbhyt END) END) ELSE 0 END as thuocbh_mienct,";
            // thuoctp adds the full signed amount of uninsured lines and, for insured lines with
            // giabhyt above 0, the gap thanhtien minus thanhtienbhyt. For example, an 'xbb' line
            // of thanhtien 120,000 and thanhtienbhyt 100,000 gives thuocbh 100,000 and thuoctp
            // 20,000. The same line as 'nkt' gives -100,000 and -20,000.
            sSql += "         SUM(COALESCE((CASE WHEN dt.bhyt IN(0, 4) OR hd.bhyt = 0 THEN(CASE WHEN hd.loaixn = 'xbb' THEN hd.thanhtien ElSE - hd.thanhtien END) END), 0)";
            sSql += "         + COALESCE((CASE WHEN dt.bhyt IN(1, 2) AND hd.bhyt = 1 AND hd.giabhyt > 0 THEN(hd.thanhtien - hd.thanhtienbhyt) * (CASE WHEN hd.loaixn = 'xbb' THEN 1 ElSE - 1 END) ELSE 0 END), 0)) as thuoctp, ";
            sSql += "         (0) as cls, ";
            sSql += "         (0) as clsbh, ";
            sSql += "         (0) as clsbh_mienct, ";
            sSql += "         (0) as clstp";
            sSql += "       FROM";
            sSql += "         current.bnnoitru nt";
            sSql += "         INNER JOIN current.dmbenhnhan bn ON bn.mabn = nt.mabn";
            sSql += "         INNER JOIN current.pshdxn hd ON hd.mabn = nt.mabn";
            sSql += "         AND hd.makh = nt.maba";
            // COALESCE keeps invoice lines whose kyhieu is NULL, which a plain <> comparison would
            // drop.
            sSql += "         AND COALESCE(hd.kyhieu, '') <> 'TMO'";
            sSql += "         AND hd.noitru = 1";
            sSql += "         AND hd.xoa = 0";
            sSql += "         AND hd.loaixn IN ('xbb', 'nkt', 'ttt') ";
            sSql += "         INNER JOIN current.dmdoituong dt ON dt.madt = hd.madt";
            sSql += "         LEFT JOIN current.ttcon AS con ON con.maba = hd.macon";
            sSql += "         AND con.mabame = hd.makh";
            sSql += "       WHERE";
            // Both branches apply the same episode filter. An episode needs namvien 1 and a
            // nonzero ravien, and its ngayrv must pass the date range and the month and year test
            // together.
            sSql += "         nt.namvien = 1";
            sSql += "         AND nt.ravien <> 0";
            sSql += "         AND nt.ngayrv::date >= :ngaybd";
            sSql += "         AND nt.ngayrv::date <= :ngaykt AND nt.thangrv = :thangkt AND nt.namrv = :namkt";
            sSql += "         AND (";
            // Because hd is INNER JOINed, only invoice lines with toacon 2 contribute. Episodes
            // with none of them produce no drug row.
            sSql += "           hd.toacon IN (2)";
            sSql += "         )";
            sSql += "       GROUP BY";
            sSql += "         nt.maba, nt.mabn, (bn.holot || ' ' || bn.ten), nt.tienthu, nt.ptthu, ";
            sSql += "         nt.ngayvv, nt.ngayrv, nt.madv, bn.diachi, con.ptthu, con.mienchitra";
            sSql += "       UNION ALL";
            // Lab branch, built from chidinhcls and dmcls. It emits zeros for the drug columns so
            // its shape matches the first SELECT for UNION ALL.
            sSql += "       SELECT";
            sSql += "         nt.maba, nt.mabn, (bn.holot || ' ' || bn.ten) as hoten, nt.tienthu, COALESCE(con.ptthu, 0) AS ptthu,";
            sSql += "         nt.madv, bn.diachi, to_char(nt.ngayvv, 'dd/mm/yyyy') as ngayvv, to_char(nt.ngayrv, 'dd/mm/yyyy') as ngayrv, ";
            sSql += "         (0) as thuoc, ";
            sSql += "         (0) as thuocbh, ";
            sSql += "         (0) as thuocbh_mienct,";
            sSql += "         (0) as thuoctp, ";
            sSql += "         SUM(cd.thanhtien) as cls, ";
            // clsbh is giabh times soluong for insured lines whose dmcls kho is not 'CV'. For
            // example, giabh 50,000 with soluong 2 gives 100,000.
            sSql += "         SUM(CASE WHEN dt.bhyt IN(1, 2) AND cd.bhyt = 1 AND dmls.kho <> 'CV' THEN cd.giabh * cd.soluong END) as clsbh,";
            sSql += "         CASE WHEN con.mienchitra = 1 THEN";
            sSql += "                  SUM(CASE WHEN dt.bhyt IN(1, 2) AND cd.bhyt = 1 AND dmls.kho <> 'CV' AND cd.ngaykcb::date >= con.ngaymienct AND cd.ngaykcb::date <= con.ngaymienct_ketthuc";
            sSql += "                        THEN cd.giabh * cd.soluong END) ELSE 0 END as clsbh_mienct,            ";
            // clstp has three cases. Uninsured lines give thanhtien minus thanhtienmg times
            // miengiam, with NULLs as 0. Insured 'CV' lines of an episode with vanchuyen 0 give
            // the full thanhtien. Every other line gives chenhlech times soluong, for example
            // 10,000 times 2 = 20,000.
            sSql += "         SUM(CASE WHEN dt.bhyt IN(0, 4) OR cd.bhyt = 0 THEN cd.thanhtien - (COALESCE(cd.thanhtienmg, 0) * COALESCE(cd.miengiam, 0))";
            sSql += "         WHEN dt.bhyt IN(1, 2) AND cd.bhyt = 1 AND dmls.kho = 'CV' AND nt.vanchuyen = 0 THEN cd.thanhtien ELSE COALESCE(cd.chenhlech, 0) * cd.soluong END) as clstp";
            sSql += "       FROM";
            sSql += "         current.bnnoitru nt";
            sSql += "         INNER JOIN current.dmbenhnhan bn ON bn.mabn = nt.mabn";
            sSql += "         INNER JOIN current.chidinhcls cd ON cd.mabn = nt.mabn";
            sSql += "         AND cd.maba = nt.maba";
            sSql += "         AND cd.xoa = 0";
            // If dongia, giabh or chenhlech is NULL the sum is NULL, the comparison is not true,
            // and the line is excluded.
            sSql += "         AND cd.dongia + cd.giabh + cd.chenhlech > 0";
            sSql += "         AND cd.noitru = 1";
            sSql += "         INNER JOIN current.dmdoituong dt ON dt.madt = cd.madt";
            sSql += "         INNER JOIN current.dmcls dmls ON dmls.macls = cd.macls";
            sSql += "         LEFT JOIN current.ttcon AS con ON con.maba = cd.macon";
            sSql += "         AND con.mabame = cd.maba";
            sSql += "       WHERE";
            sSql += "         nt.namvien = 1";
            sSql += "         AND nt.ravien <> 0";
            sSql += "         AND nt.ngayrv::date >= :ngaybd";
            sSql += "         AND nt.ngayrv::date <= :ngaykt AND nt.thangrv = :thangkt AND nt.namrv = :namkt";
            sSql += "         AND(";
            // A NULL toacon becomes 0 and so fails IN(2), the same result the drug branch gets
            // without COALESCE.
            sSql += "           COALESCE(cd.toacon, 0) IN(2)";
            sSql += "         )";
            sSql += "       GROUP BY";
            sSql += "         nt.maba, nt.mabn, (bn.holot || ' ' || bn.ten), nt.tienthu, ";
            sSql += "         nt.ptthu, nt.ngayvv, nt.ngayrv, nt.madv, bn.diachi, con.ptthu, con.mienchitra";
            sSql += "     ) cphi";
            sSql += "     LEFT JOIN current.congno cn ON cn.mabn = cphi.mabn";
            sSql += "     AND cn.maba = cphi.maba";
            // The INNER JOIN keeps only episodes whose madv matches a dmdonvi row with loaidv 1,
            // and supplies tendv.
            sSql += "     INNER JOIN current.dmdonvi dv ON dv.madv = cphi.madv";
            sSql += "     AND dv.loaidv = 1";
            sSql += "   GROUP BY";
            sSql += "     cphi.maba, cphi.mabn, cphi.hoten, cphi.tienthu, cphi.ptthu, ";
            sSql += "     cphi.ngayvv, cphi.ngayrv, cn.tamung, cn.thu, cn.chi, cn.miengiam, ";
            sSql += "     cn.thatthu, cphi.madv, dv.tendv, cphi.diachi, cn.nodk";
            sSql += "   ORDER BY";
            sSql += "     cphi.maba";
            cmd = new NpgsqlCommand(sSql, conn);
            // The date parameters are bound as Date to match the ::date casts. thangkt and namkt
            // are bound as text and compared to thangrv and namrv as stored.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt; 	
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt; 	
            da.SelectCommand = cmd;
            try         {
                dsresult = new DataSet(); 
                // On success the rows are in the "rpttronvien" table of the new DataSet. Npgsql
                // errors leave the method through the catch below.
                da.Fill(dsresult, "rpttronvien");
            }
            catch (NpgsqlException ex)         {
                throw ex;
            }
            return dsresult;
        }

        /// <summary>
        /// Summarises each receipt book (quyen plus khct) used in the period. It reports the number
        /// range used, how many receipts are live, how many numbers are missing or deleted, the
        /// total collected and what remains in the book. Rows with loai 'tu', 'pc' or 'pct' are
        /// left out.
        /// </summary>
        public DataSet RptQuyenHD(string taikhoan, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            string sqlFilter;
            string sqlFilter2;
            // An empty taikhoan reports all accounts. taikhoan must not be null, since Equals is
            // called on it.
            if (taikhoan.Equals(""))
            {
                sqlFilter = "";
                sqlFilter2 = "";
            }
            else
            {
                // Two filter strings are needed because the outer query refers to thuchi through
                // alias tc while the tongthu subquery uses no alias.
                sqlFilter = " AND tc.taikhoan = :taikhoan ";
                sqlFilter2 = " AND taikhoan = :taikhoan ";
            }

            // The outer rows are not filtered on xoa, so deleted receipts still widen min and max,
            // while tongthu counts only live ones. For example, numbers 0000101 to 0000150 with 47
            // live receipts give dung 50, thucdung 47 and xoa 3. The float8 casts need sobl to be
            // numeric text. blxoa holds the list of live numbers, each suffixed with ', ' for
            // current.sumtext, with the trailing separator stripped by rtrim.
            string sqlquyentj =
@" SELECT tc.quyen, 
          tc.khct, 
          min(tc.sobl), 
          max(tc.sobl),           
          (max(float8(tc.sobl)) - min(float8(tc.sobl)) + 1) as dung, 
          ( COALESCE(tongthu.dadung,0) ) as thucdung,           
          ((max(float8(tc.sobl)) - min(float8(tc.sobl)) + 1) - COALESCE(tongthu.dadung,0)) as xoa,           
          tongthu.thucthu as tongtien,           
          CASE WHEN max(float8(tc.sobl))+1 > float8(bl.denso) THEN null ELSE lpad(text((max(float8(tc.sobl))+1)),7,'0') END as mincon,           
          CASE WHEN max(float8(tc.sobl))+1 > float8(bl.denso) THEN null ELSE bl.denso END as maxcon,           
          (float8(bl.denso) - max(float8(tc.sobl))) as con,
          (tongthu.bldung) as blxoa, (0::decimal) as thuoc, (tongthu.thucthu) as cls     
    FROM current.thuchi tc    
    LEFT JOIN current.dmquyenbl bl ON tc.quyen = bl.quyen AND tc.khct = bl.kyhieu    
    LEFT JOIN (SELECT quyen, khct, sum(thucthu) as thucthu, count(sobl) as dadung, rtrim(current.sumtext((sobl) || ', '),', ') as bldung
               FROM current.thuchi
               WHERE xoa = 0
                 AND ngayct::date >= :ngaybd
                 AND ngayct::date <= :ngaykt
                 AND thangkt = :thangkt
                 AND namkt = :namkt
                 AND loai NOT IN ('tu','pc','pct') " + sqlFilter2 + @" 
              GROUP BY quyen, khct) tongthu ON tc.quyen = tongthu.quyen AND tc.khct = tongthu.khct
    WHERE tc.sobl <> ''
      AND tc.ngayct::date >= :ngaybd
      AND tc.ngayct::date <= :ngaykt
      AND tc.thangkt = :thangkt
      AND tc.namkt = :namkt
      AND tc.loai NOT IN ('tu','pc','pct') " + sqlFilter + @"
   GROUP BY tc.quyen, tc.khct, bl.denso, tongthu.thucthu, tongthu.dadung,tongthu.bldung    
    ORDER BY tc.khct, tc.quyen 
    ";
            // The query above computes mincon as the next number padded to 7 digits, with maxcon
            // as denso, unless that number is past denso. For example, max 150 and denso 200 give
            // '0000151', 200 and con 50. With denso 150, mincon and maxcon are NULL and con is 0.
            // With no dmquyenbl row, the CASE falls to ELSE, so mincon is filled while maxcon and
            // con are NULL.
            cmd = new NpgsqlCommand(sqlquyentj, conn);
            // taikhoan is bound even when the filter strings are empty.
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "quyenhd");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Like RptQuyenHD, but it uses only live receipts and splits each book into blocks of 50
        /// numbers. It returns one row per block, and books without a dmquyenbl row are dropped by
        /// the inner join.
        /// </summary>
        public DataSet RptQuyenHDChiTiet(string taikhoan, DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();

            // du is (sobl - 1) divided by 50 as an integer, so 1 to 50 fall in block 0 and 51 to
            // 100 in block 1. For example, sobl 0000073 gives Div(72, 50) = 1. min and max are
            // padded to 7 digits, so the text ORDER BY on min follows numeric order for numbers up
            // to 7 digits.
            string sqlquyentj =
@" select 		tc1.khct, tc1.quyen,
                lpad(text(min(CAST(tc1.sobl as numeric))),7,'0') as min,
                lpad(text(max(CAST(tc1.sobl as numeric))),7,'0') as max,
                max(CAST(tc1.sobl as numeric)) - min(CAST(tc1.sobl as numeric)) + 1  as dung, 
                max(CAST(tc1.sobl as numeric)) - min(CAST(tc1.sobl as numeric)) + 1 - count(tc1.khct) as xoa,
                sum(tc1.thucthu) as tongtien,
                case when ( max(CAST(tc1.sobl as numeric)) = max(bl1.sohientai) and max(bl1.sohientai) < max(cast(bl1.denso as numeric)) ) 
                    then lpad(text(max(bl1.sohientai) + 1),7,'0') else null end as mincon, 
                case when ( max(CAST(tc1.sobl as numeric)) = max(bl1.sohientai) and max(bl1.sohientai) < max(cast(bl1.denso as numeric)) ) 
                    then lpad(text(max(bl1.denso)),7,'0') else null end as maxcon, 
                case when ( max(CAST(tc1.sobl as numeric)) = max(bl1.sohientai) and max(bl1.sohientai) < max(cast(bl1.denso as numeric)) ) 
                    then max(CAST(bl1.denso as numeric)) - max(CAST(tc1.sobl as numeric)) else null end as con, 
                (Div((CAST(tc1.sobl as numeric)-1),50)) as du,
                           rtrim(current.sumtext(tc1.sobl||', '),', ') as bldung,
                '' as blxoa, (0::decimal) as thuoc, sum(tc1.thucthu) as cls
    from 
                (
                select 		tc.khct, tc.quyen, tc.sobl, tc.thucthu
                from		current.thuchi tc
                where 		xoa = 0
                    and     tc.sobl <> ''
                    and     ngayct::date >= :ngaybd
                    and     ngayct::date <= :ngaykt
                    and     thangkt = :thangkt
                    and     namkt = :namkt
                    and     tc.loai NOT IN ('tu','pc','pct')
                order by 	tc.sobl
                ) tc1
    inner join 	
                (
                select 		tc.khct, tc.quyen, max(cast(tc.sobl as numeric)) as sohientai,
                            bl.tuso, bl.denso
                from		current.thuchi tc
                inner join 	current.dmquyenbl bl on (bl.kyhieu = tc.khct and bl.quyen = tc.quyen)
                where		tc.xoa = 0
                    and     tc.sobl <> ''
                    and     ngayct::date >= :ngaybd
                    and     ngayct::date <= :ngaykt
                    and     thangkt = :thangkt
                    and     namkt = :namkt
                    and     tc.loai NOT IN ('tu','pc','pct')
                group by 	tc.khct, tc.quyen, bl.tuso, bl.denso
                ) bl1 on (bl1.khct = tc1.khct and bl1.quyen = tc1.quyen)
    group by 	tc1.khct, tc1.quyen, du
    order by 	khct, quyen, min 
            ";
            // In the query above, bl1 holds the highest number used in the period, sohientai. Only
            // the block that contains it, and only while it is below denso, gets mincon, maxcon
            // and con. For example, a book of 1 to 200 used up to 73 gives block 1 mincon
            // '0000074' and con 127, while block 0 gets NULLs.
            cmd = new NpgsqlCommand(sqlquyentj, conn);
            cmd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = taikhoan;
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // The table is named "quyenhd", as in RptQuyenHD, so both results expose the same
                // table name.
                da.Fill(ds, "quyenhd");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Lists each distinct book and symbol pair with live receipts in the given month and year,
        /// trimmed and sorted by quyen.
        /// </summary>
        public DataTable GetQuyenBL(string thangkt, string namkt)
        {
            dt = new DataTable();
            // The empty checks are on the stored values, while the output is trimmed. RptBangKeBL
            // trims the stored side before comparing, so these values can be passed to it
            // unchanged.
            string strSql =
@" SELECT DISTINCT btrim(tc.quyen) AS quyen, btrim(tc.khct) AS khct
  FROM current.thuchi tc
  WHERE tc.xoa = 0 
   AND tc.thangkt = :thangkt 
   AND tc.namkt = :namkt
  AND tc.quyen != ''
   AND tc.khct != ''
  ORDER BY quyen 
 ";
            cmd = new NpgsqlCommand(strSql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        
        /// <summary>
        /// Lists every live receipt of one book regardless of date, in table "thuchi" sorted by
        /// sobl. The arguments are compared with trimmed stored quyen and khct. Only loai 'tu' and
        /// 'pc' are excluded, so 'pct' rows that RptQuyenHD leaves out can appear here.
        /// </summary>
        public DataSet RptBangKeBL(string quyen, string khct)
        {
            ds = new DataSet();
            // Three branches are used. Outpatient rows with mabn equal to makb take the name from
            // nguoigiao and the address and age from the 'xbl' chungtu of that code. Other
            // outpatient rows take the patient from dmbenhnhan and the age from psdangky by makb.
            // Inpatient rows match psdangky on maba instead.
            string sqlbangke =
@"  SELECT       (tc.nguoigiao) AS hoten,
               ct.diachibl as diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl,
               (ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'Ng' ELSE '' END) AS tuoi ,tc.taikhoan
  FROM         current.thuchi tc
  LEFT JOIN    current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.xoa = 0 AND ct.loaixn = 'xbl')
  WHERE        tc.xoa = 0
       AND     btrim(tc.quyen) = :quyen
       AND     btrim(tc.khct) = :khct
       AND     tc.noitru in ('0','2')
       AND     tc.loai NOT IN ('tu','pc')
       AND     tc.mabn = tc.makb

  UNION ALL
  SELECT       (bn.holot || ' ' || bn.ten) AS hoten,
               bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl,
               dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,tc.taikhoan
  FROM         current.thuchi tc 
  LEFT JOIN   current.dmbenhnhan bn on tc.mabn = bn.mabn
  LEFT JOIN   current.psdangky  dk ON tc.makb = dk.makb AND tc.mabn = dk.mabn
  WHERE        tc.xoa = 0
       AND     btrim(tc.quyen) = :quyen
       AND     btrim(tc.khct) = :khct
       AND     tc.noitru in ('0','2')
       AND     tc.loai NOT IN ('tu','pc')
       AND     tc.mabn <> tc.makb

  UNION ALL
  SELECT       (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl,
               dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,tc.taikhoan
  FROM         current.thuchi tc 
  LEFT JOIN   current.dmbenhnhan bn on tc.mabn = bn.mabn
  LEFT JOIN   current.psdangky  dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn
  WHERE        tc.xoa = 0
       AND     btrim(tc.quyen) = :quyen
       AND     btrim(tc.khct) = :khct
       AND     tc.noitru = 1
       AND     tc.loai NOT IN ('tu','pc')
  ORDER BY sobl
 ";
            // The age suffix is 'Th' for unit 2, 'Ng' for unit 3 and nothing otherwise, so age 5
            // with unit 2 reads '5 Th'. With PostgreSQL ||, a NULL age or a missing psdangky row
            // gives a NULL tuoi.
            cmd = new NpgsqlCommand(sqlbangke, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = quyen;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = khct;
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }

        /// <summary>
        /// Returns the tuso and denso range of one book from dmquyenbl. filter1 is the book quyen
        /// and filter2 the symbol kyhieu, matched exactly and untrimmed.
        /// </summary>
        public DataTable GetQuyenBLTuSoDenSo(object filter1, object filter2)
        {
            // Both filters must be strings or null. Any other type throws InvalidCastException
            // before the try block is reached.
            string sKHCT = (string)filter2;
            string sQuyen = (string)filter1;
            dt = new DataTable();
            try
            {
                string strSql =
 @" SELECT kyhieu, quyen, tuso, denso
   FROM current.dmquyenbl
  WHERE kyhieu = :kyhieu 
   AND quyen = :quyen
 ";
                cmd = new NpgsqlCommand(strSql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlDbType.Varchar)).Value = sKHCT;
                cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = sQuyen;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // Here the command setup and Fill share one try block. Only NpgsqlException is
                // caught and rethrown.
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
        
        /// <summary>
        /// Lists the receipts of one book written by one cashier (manv). It covers outpatient
        /// receipts with noitru 0 only, plus inpatient ones. Both branches trim the stored quyen
        /// and khct before matching.
        /// </summary>
        public DataSet RptBangKeBLTheoNhanVien(string quyen, string khct, string manv)
        {
            // The age suffix for unit 3 is 'ngay' here, not the 'Ng' used in RptBangKeBL.
            ds = new DataSet();
            // The manv argument is matched against thuchi.taikhoan. There is no date filter, so
            // the whole book's history for that account is returned, sorted by sobl across both
            // branches.
            string sqlbangke =
@" SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl,
 dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,tc.taikhoan
  FROM current.thuchi tc 
  LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn
  LEFT JOIN current.psdangky  dk ON tc.makb = dk.makb AND tc.mabn = dk.mabn
  WHERE tc.xoa = 0
   AND btrim(tc.quyen) = :quyen
   AND btrim(tc.khct) = :khct
  AND tc.taikhoan = :manv 
   AND tc.noitru = 0

  UNION ALL
  SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, tc.ngayct, tc.sobl,
 dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,tc.taikhoan
  FROM current.thuchi tc 
  LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn
  LEFT JOIN current.psdangky  dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn
  WHERE tc.xoa = 0
   AND btrim(tc.quyen) = :quyen
   AND btrim(tc.khct) = :khct
  AND tc.taikhoan = :manv 
   AND tc.noitru = 1
  ORDER BY sobl
 ";
            // Three parameters are bound. :quyen and :khct each appear in both branches of the
            // UNION ALL and share one bound value.
            cmd = new NpgsqlCommand(sqlbangke, conn);
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = quyen;
            cmd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = khct;
            cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlDbType.Varchar)).Value = manv;
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;
            try
            {
                // Rows go into table "thuchi", the name RptBangKeBL uses, so both reports can feed
                // the same consumer.
                da.Fill(ds, "thuchi");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }
    }
}
