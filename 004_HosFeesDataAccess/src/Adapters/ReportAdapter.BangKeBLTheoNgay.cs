/*
 * Builds PostgreSQL report queries over the current.thuchi receipt table and its lookup tables,
 * runs them through Npgsql and returns the rows as a DataSet or DataTable. The two receipt
 * listings assemble SQL text from optional WHERE fragments chosen by their arguments, pick one
 * SELECT variant (or a UNION ALL of two) by iNoiTru, and bind the same five named parameters. The
 * lookup methods return staff accounts, units and rooms, and RptLoiNhuanCLS aggregates amounts and
 * cost per item and patient category before filtering the rows in memory. Every method writes its
 * command, adapter and result into class members instead of locals, so calls on one instance
 * replace each other's, and each needs conn to hold a usable connection first.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

using Npgsql;

namespace  HosFees.DataAccess.Adapters
{
public partial class ReportAdapter
{
 #region "Private Property"

    #endregion
    
   /// <summary>
   /// Does no setup of its own, so conn must be assigned before any report method runs, because
   /// each method passes it straight into its NpgsqlCommand.
   /// </summary>
   public ReportAdapter()
   {
   }

   #region RptBangKeBLTheoNhanVienTheoNgay
   /// <summary>
   /// Lists receipts for one accounting month and year within a date range, optionally for one
   /// cashier account, with rows ordered by book, series and receipt number. The SQL text is joined
   /// from fragments below, and only the values go in as parameters.
   /// </summary>
   public DataSet RptBangKeBLTheoNhanVienTheoNgay(string manv, DateTime ngaybd , DateTime ngaykt, bool bBienLaiThuTuDo, int iNoiTru, string thangkt, string namkt, int iLoaiBienLai)
   {

       // A new DataSet is built on every call, so a set returned by an earlier call is not
       // refilled or cleared.
       ds = new DataSet();

       String strWhereOne = "";
       // Only the exact empty string turns the cashier filter off; a string of spaces still
       // filters and will match only accounts equal to it.
       if (manv == "")
       {
           strWhereOne = "";
       }
       else
       {
           // Refers to the :manv parameter that is always bound further down, whether or not this
           // fragment ends up in the query.
           strWhereOne = "   AND tc.taikhoan = :manv ";
       }

       String strWhereOne2 = "";
       // The flag widens the set of receipt kinds; when false, 'pttd' is left out and receipts
       // already settled through current.benhnhanno are removed.
       if (bBienLaiThuTuDo)
       {
           strWhereOne2 = "   AND tc.loai IN ('pt','ttu','pttd','ttd') ";
       }
       else
       {
           // Drops any receipt whose soct appears as soctvp on a live, paid benhnhanno row dated
           // in the same :ngaybd to :ngaykt range, so the subquery reuses the date parameters of
           // the outer query.
           strWhereOne2 = "   AND tc.loai IN ('pt','ttu','ttd')" +
                           "   AND tc.soct NOT IN (SELECT bnn.soctvp" +
                           "                        FROM current.benhnhanno bnn" +
                           "                        WHERE bnn.xoa = 0" +
                           "                          AND bnn.ngayct >= :ngaybd AND bnn.ngayct <= :ngaykt" +
                           "                          AND bnn.dathu = 1" +
                           "                          AND bnn.soctvp IS NOT NULL" +
                           "                        )";
       }

       String strWhereLoaiBL = "";
       // Receipt book type filter: 0 keeps books with loai 0 or with no matching dmquyenbl row,
       // since coalesce turns the null from the left join into 0; 1 keeps only loai 1; any other
       // value applies no filter.
       if (iLoaiBienLai == 0)
           strWhereLoaiBL = " AND  coalesce(bl.loai,0) = 0 ";
       else if (iLoaiBienLai == 1)
           strWhereLoaiBL = " AND  coalesce(bl.loai,0) = 1 ";
       else
           strWhereLoaiBL = " ";

       string strSelect = " ";
       // Receipts paid by the same party they are recorded for: the WHERE requires tc.mabn and
       // tc.makb to both equal ct.makh, so every row has tc.mabn = tc.makb, and name and address
       // come from the chungtu row. Columns not tracked here, such as miengiam and tonghop, are
       // constant 0 so the list lines up with strNTDuocTam in the UNION ALL.
       strSelect = "  SELECT        tc.nguoigiao as hoten, ct.diachibl as diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct,"
                        + "                tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct, tc.taikhoan,"
                        + "                (tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END) AS tuoi,"
                        + "                tc.loai, tc.mabn,tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon,"
                        + "                tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (0) as tongtumgtt,"
                        + "                (0) as miengiam, (0) as thatthu, (0) as miengiamthatthu, (0) as tonghop,"
                        + "                (0) as khonglaythuoc, case when tc.ptthu = 0 then 100 else tc.ptthu end as ptthu, coalesce(tc.thuesuat,0) as thuesuat"
                        + "  FROM          current.thuchi tc"
                        + "  LEFT JOIN     current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.loaixn = 'xbl' AND ct.xoa = 0)"
                        + "  LEFT JOIN     current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen"
                        + "  WHERE         tc.xoa = 0  "
                        + strWhereOne
                        + strWhereOne2
                        + strWhereLoaiBL
                        + "   AND         tc.noitru = 0"
                        + "   AND         tc.ngayct >= :ngaybd"
                        + "   AND         tc.ngayct <= :ngaykt"
                        + "   AND         tc.thangkt = :thangkt"
                        + "   AND         tc.namkt = :namkt"
                        + "   AND         (tc.mabn = ct.makh AND tc.makb = ct.makh)"
                        + "   AND         tc.loai = 'pt'  "
                  ;

       // Receipts for noitru 0 or 2 where tc.mabn differs from tc.makb, so no row can also appear
       // in strSelect, which needs them equal. The congno join picks cn.maba when makb starts with
       // 'N' and cn.makb otherwise; tonghop adds relief and loss to the cash, e.g. 300000 + 50000
       // + 0 gives 350000.
       string strNTDuocTam = " SELECT       (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct,"
                        + "               tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct,          tc.taikhoan,"
                        + "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,"
                        + "               tc.loai, tc.mabn,tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon,"
                        + "               tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt,"
                        + "               coalesce(tc.miengiam,0) as miengiam, coalesce(tc.thatthu,0) as thatthu, coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as miengiamthatthu, "
                        + "                tc.thucthu + coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as tonghop, "
                        + "                (0) as khonglaythuoc, case when tc.ptthu = 0 then 100 else tc.ptthu end as ptthu, "
                        + "                coalesce(tc.thuesuat,0) as thuesuat"
                        + "  FROM current.thuchi tc"
                        + "  LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn "
                        + "  LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen "
                        + "  LEFT JOIN current.congno cn ON tc.mabn = cn.mabn  AND cn.xoa = 0         "
                        + "                               AND CASE WHEN substring(tc.makb from 1 for 1) = 'N' THEN tc.makb = cn.maba ElSE tc.makb = cn.makb END"
                        + "  WHERE tc.xoa = 0 "
                        + strWhereOne
                        + "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt "
                        + "   AND tc.thangkt = :thangkt "
                        + "   AND tc.namkt = :namkt "
                        + "   AND (tc.noitru = 0 OR tc.noitru = 2) " 
                        + strWhereOne2
                        + strWhereLoaiBL
                        + "   AND tc.mabn <> tc.makb "
                        ;


       // Receipts for noitru 1 only, with a fixed set of kinds instead of strWhereOne2, so
       // bBienLaiThuTuDo has no effect on this variant. congno is joined through maba alone.
       string strNTNoiTru = " SELECT         (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl,"
                            + " tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct,         tc.taikhoan,    "
                            + "                tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,"
                            + "               tc.loai, tc.mabn,tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon,"
                            + "               tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt,"
                            + "               coalesce(tc.miengiam,0) as miengiam, coalesce(tc.thatthu,0) as thatthu, coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as miengiamthatthu, " 
                            + "                tc.thucthu + coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as tonghop, "
                            + "                (0) as khonglaythuoc, case when tc.ptthu = 0 then 100 else tc.ptthu end as ptthu, "
                            + "                coalesce(tc.thuesuat,0) as thuesuat"
                            + "  FROM current.thuchi tc "
                            + "  LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn  "
                            + "  LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen "
                            + "  LEFT JOIN current.congno cn ON tc.mabn = cn.mabn AND tc.makb = cn.maba AND cn.xoa = 0"
                            + "  WHERE tc.xoa = 0 "
                            + strWhereOne
                            + "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt "
                            + "   AND tc.thangkt = :thangkt "
                            + "   AND tc.namkt = :namkt "
                            + "   AND tc.noitru = 1"
                            + "   AND tc.loai IN ('pt','ttu','pttd') "
                            + strWhereLoaiBL
                 ;

       // No noitru filter, so every noitru value is returned; when tc.mabn equals tc.makb the name
       // and address come from the chungtu row, otherwise from dmbenhnhan. Shared columns: ptthu
       // shows 100 when stored as 0, e.g. 0 gives 100 and 80 stays 80; tuoi adds 'Th' for dvttuoi
       // 2 and 'Ng' for 3, so 5 with unit 2 reads '5 Th'.
       string strNTSuDung = " SELECT       case when tc.mabn = tc.makb then tc.nguoigiao else (bn.holot || ' ' || bn.ten) end AS hoten,"
                            + "               case when tc.mabn = tc.makb then ct.diachibl else bn.diachi end as diachi, tc.lydo, tc.thucthu,"
                            + "               (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl,"
                            + "               tc.quyen,tc.khct, tc.taikhoan "
                            + "               ,tc.loai, tc.mabn,tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon,"
                            + "               tc.tuoi || ' ' || CASE WHEN tc.dvttuoi = 2 THEN 'Th' WHEN tc.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoi,"
                            + "               tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt,"
                            + "               coalesce(tc.miengiam,0) as miengiam, coalesce(tc.thatthu,0) as thatthu, coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as miengiamthatthu, " 
                            + "                tc.thucthu + coalesce(tc.miengiam,0) + coalesce(tc.thatthu,0) as tonghop, "
                            + "                (0) as khonglaythuoc, case when tc.ptthu = 0 then 100 else tc.ptthu end as ptthu, "
                            + "                coalesce(tc.thuesuat,0) as thuesuat"
                            + "  FROM         current.thuchi tc"
                            + "  LEFT JOIN    current.dmbenhnhan bn on tc.mabn = bn.mabn"
                            + "  LEFT JOIN    current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen"
                            + "  LEFT JOIN    current.congno cn ON tc.mabn = cn.mabn AND tc.makb = cn.maba AND cn.xoa = 0"
                            + "  LEFT JOIN    current.chungtu ct ON (tc.mabn = ct.makh AND tc.makb = ct.makh AND ct.loaixn = 'xbl' AND ct.xoa = 0)"
                            + "  WHERE tc.xoa = 0 "
                            + strWhereOne
                            + "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt "
                            + "   AND tc.thangkt = :thangkt "
                            + "   AND tc.namkt = :namkt "
                            + "   " + strWhereOne2
                            + strWhereLoaiBL
                 ;

       string strQuery = "";
       // UNION ALL pairs columns by position, so strNTDuocTam and strSelect must keep the same
       // column order and compatible types. The ORDER BY after it sorts the whole combined result
       // by output column names.
       if (iNoiTru == 0)//: THU CUA NGUOI KHAM
       {
           strQuery = strNTDuocTam + " UNION ALL " + strSelect + " ORDER BY quyen, khct,sobl ";
       }
       else if (iNoiTru == 1)//: THU CUA NGUOI SU DUNG
       {
           strQuery = strNTNoiTru + " ORDER BY quyen, khct, sobl ";
       }
       else
       {
           // Any iNoiTru other than 0 or 1, including negatives, falls through to strNTSuDung.
           strQuery = strNTSuDung + " ORDER BY quyen, khct, sobl ";
       }

       // All five parameters are added every time, even when manv is empty and the text has no
       // :manv placeholder.
       cmd = new NpgsqlCommand(strQuery,conn);
       cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = manv;
       // Bound as Timestamp, so tc.ngayct <= :ngaykt compares full times; if ngaykt holds
       // midnight, entries later that same day are excluded.
       cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaybd;
       cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaykt;
       cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
       cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           // Fill opens conn if it is closed and closes it again afterwards, and it creates the
           // result table under the name "thuchi", which callers look up by that name.
           da.Fill(ds, "thuchi");
       }
       catch (NpgsqlException exp)
       {
           // Only NpgsqlException is caught here and it is thrown again, so callers still receive
           // every database error; other exceptions pass through untouched.
           throw exp;
       }
       return ds;
   }
   #endregion
   
   #region RptSuDungTamUngThuChi
   /// <summary>
   /// Lists advance-payment receipts of kinds pt and ttu for one accounting month and year, whose
   /// recorded portion thucthuct is below the paid amount thucthu, ordered by book, series and
   /// receipt number. bBienLaiThuTuDo is not referred to anywhere in this method.
   /// </summary>
   public DataSet RptSuDungTamUngThuChi(string manv, DateTime ngaybd, DateTime ngaykt, bool bBienLaiThuTuDo, int iNoiTru, string thangkt, string namkt, int iLoaiBienLai)
   {

       ds = new DataSet();

       String strWhereOne = "";
       if (manv == "")
       {
           strWhereOne = "";
       }
       else
       {
           strWhereOne = "   AND tc.taikhoan = :manv ";
       }


      // Same book type rule as the first report: 0 also keeps receipts with no dmquyenbl match, 1
      // keeps loai 1, anything else keeps all.
      String strWhereLoaiBL = "";
       // Both SELECT variants below take age from the psdangky registration row rather than from
       // tc, and PostgreSQL's || yields null when dk.tuoi is null, so tuoi is empty for receipts
       // with no matching registration. sudungtamung is the congno advance when thucthuct is
       // positive and the full thucthu otherwise; e.g. thucthu 500000 with thucthuct 200000 keeps
       // the row with hieu 300000 and sudungtamung from cn.tamung, while thucthuct equal to
       // thucthu drops the row.
       if (iLoaiBienLai == 0)
           strWhereLoaiBL = " AND  coalesce(bl.loai,0) = 0 ";
       else if (iLoaiBienLai == 1)
           strWhereLoaiBL = " AND  coalesce(bl.loai,0) = 1 ";
       else
           strWhereLoaiBL = " ";
 
       // Thu cua nguoi kham
       string strNTDuocTam = " SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct, "
                           + " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,tc.taikhoan  "
                           + " ,tc.loai, tc.mabn,tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon, "
                           + " tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt, "
                           + " case     when tc.loai = 'pc' then tc.thucthu "
                           + "           else (case when tc.thucthuct > 0 then coalesce(cn.tamung,0) else tc.thucthu end) "
                           + "           end as sudungtamung "
                           + " FROM current.thuchi tc  "
                           + " LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn  "
                           + " LEFT JOIN current.psdangky  dk ON  tc.mabn = dk.mabn "
                           + "                                 AND CASE WHEN substring(tc.makb from 1 for 1) = 'N' THEN tc.makb = dk.maba ELSE tc.makb = dk.makb END"
                           + " LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen  "
                           + " LEFT JOIN current.congno cn ON tc.mabn = cn.mabn  AND cn.xoa = 0 "
                           + "                              AND CASE WHEN substring(tc.makb from 1 for 1) = 'N' THEN tc.makb = cn.maba ElSE tc.makb = cn.makb END"
                           + " WHERE tc.xoa = 0 "
                           + strWhereOne
                           + "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt "
                           + "   AND tc.thangkt = :thangkt "
                           + "   AND tc.namkt = :namkt "
                           + "   AND (tc.noitru = 0 OR tc.noitru = 2)  "
                           + "   AND tc.loai in ('pt','ttu')  "
                           + "   AND case when tc.loai <> 'pc' then tc.thucthuct < tc.thucthu else tc.thucthuct = tc.thucthu end "
                            + strWhereLoaiBL
                            ;

       // Thu cua nguoi dang su dung dich vu noi tru
       string strNTNoiTru = " SELECT (bn.holot || ' ' || bn.ten) AS hoten, bn.diachi, tc.lydo, tc.thucthu, (to_char(tc.ngayct,'DD/MM/YYYY')) as ngayct, tc.sobl, tc.quyen ||'-'|| tc.khct AS quyenbl, tc.quyen,tc.khct, "
                           + " dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoi,tc.taikhoan  "
                           + " ,tc.loai, tc.mabn,tc.makb, tc.noitru, tc.thangkt, tc.namkt, cast(0 as boolean) as chon, "
                           + " tc.thucthuct, (tc.thucthu - tc.thucthuct) as hieu, (coalesce(cn.tamung,0) + coalesce(cn.miengiam,0) + coalesce(cn.thatthu,0)) as tongtumgtt, "
                           + " case     when tc.loai = 'pc' then tc.thucthu "
                           + "           else (case when tc.thucthuct > 0 then coalesce(cn.tamung,0) else tc.thucthu end) "
                           + "           end as sudungtamung "
                           + " FROM current.thuchi tc  "
                           + " LEFT JOIN current.dmbenhnhan bn on tc.mabn = bn.mabn  "
                           + " LEFT JOIN current.psdangky  dk ON tc.makb = dk.maba AND tc.mabn = dk.mabn  "
                           + " LEFT JOIN current.dmquyenbl bl ON tc.khct = bl.kyhieu AND tc.quyen = bl.quyen  "
                           + " LEFT JOIN current.congno cn ON tc.mabn = cn.mabn AND tc.makb = cn.maba AND cn.xoa = 0"
                           + " WHERE tc.xoa = 0 "
                           + strWhereOne
                           + "   AND tc.ngayct >= :ngaybd AND tc.ngayct <= :ngaykt "
                           + "   AND tc.thangkt = :thangkt "
                           + "   AND tc.namkt = :namkt "
                           + "   AND tc.noitru = 1"
                           + "   AND tc.loai IN ('pt','ttu')"
                           + "   AND case when tc.loai <> 'pc' then tc.thucthuct < tc.thucthu else tc.thucthuct = tc.thucthu  end  "
                           + strWhereLoaiBL
                 ;

       // Outpatient rows (noitru 0 or 2) join psdangky and congno by maba or makb depending on a
       // leading 'N' in tc.makb; inpatient rows (noitru 1) always join through maba.
       string strQuery = "";
       if (iNoiTru == 0)//: THU CUA NGUOI KHAM
       {
           strQuery = strNTDuocTam + " ORDER BY quyen, khct,sobl ";
       }
       else if (iNoiTru == 1)//: THU CUA NGUOI SU DUNG
       {
           strQuery = strNTNoiTru + " ORDER BY quyen, khct, sobl ";
       }
       else
       {
           // For any other iNoiTru both variants are combined; their column lists have the same
           // order, which UNION ALL depends on.
           strQuery = strNTDuocTam + " UNION ALL " + strNTNoiTru + " ORDER BY quyen, khct, sobl ";
       }

       // Parameter binding matches the first report, including :manv when the filter is off and
       // Timestamp comparison for the date bounds.
       cmd = new NpgsqlCommand(strQuery, conn);
       cmd.Parameters.Add(new NpgsqlParameter("manv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = manv;
       cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaybd;
       cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Timestamp)).Value = ngaykt;
       cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
       cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           // The result table is again named "thuchi" in the new DataSet.
           da.Fill(ds, "thuchi");
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return ds;
   }
   #endregion
   
   #region GetNhanVien
   /// <summary>
   /// Returns one row per distinct cashier account seen in current.thuchi for the month and year,
   /// deleted entries included, with the staff name from dmnhanvien when one matches.
   /// </summary>
   public DataTable GetNhanVien(string thangkt, string namkt)
   {
       dt = new DataTable();

       // Accounts are trimmed of spaces and lowered before DISTINCT, so ' AB' and 'ab' collapse
       // into one account when their joined names are also equal; the join itself matches the
       // trimmed but not lowered value. Every row also gets a boolean column named check set to
       // false.
       string strQuery = " SELECT DISTINCT LOWER(btrim(tc.taikhoan,' ')) as taikhoan, (nv.holot || ' ' || nv.ten) AS hoten, " +
                      "                      cast(0::integer as boolean) as check " +
                      " FROM current.thuchi tc " +
                      " LEFT JOIN current.dmnhanvien nv ON btrim(tc.taikhoan,' ')= nv.taikhoan" +
                      " WHERE tc.thangkt = :thangkt " +
                      "  AND tc.namkt = :namkt ";                         

       // Only the month and year are parameters; no date range or cashier filter applies here.
       cmd = new NpgsqlCommand(strQuery,conn);
       cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
       cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
     
       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           // Fill creates the table's columns from the query result, so a fresh DataTable is
           // enough.
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }
   #endregion

   /// <summary>
   /// Same account list as GetNhanVien but only from entries marked xoa = 1, and without the check
   /// column.
   /// </summary>
   public DataTable GetNhanVienXoa(string thangkt, string namkt)
   {
       dt = new DataTable();

       string strQuery = " SELECT DISTINCT LOWER(btrim(tc.taikhoan,' ')) as taikhoan, (nv.holot || ' ' || nv.ten) AS hoten " +
                      " FROM current.thuchi tc " +
                      " LEFT JOIN current.dmnhanvien nv ON btrim(tc.taikhoan,' ')= nv.taikhoan" +
                      " WHERE tc.thangkt = :thangkt " +
                      "  AND tc.namkt = :namkt " +
                      "  AND tc.xoa = 1 ";

       cmd = new NpgsqlCommand(strQuery, conn);
       cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
       cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }
   #region Lay don vi
   /// <summary>
   /// Returns units with loaidv 1 and dieutri '1', ordered by madv.
   /// </summary>
   public DataTable GetDonVi()
   {
       dt = new DataTable();

       string strQuery = " SELECT madv, tendv"+
      "   FROM current.dmdonvi dv"+
      "  WHERE loaidv = 1"+
      "   AND dieutri = '1'"+
      "  ORDER BY madv ";

       cmd = new NpgsqlCommand(strQuery,conn);

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }

   /// <summary>
   /// Differs from the parameterless overload only by dropping the dieutri condition, so it returns
   /// every unit with loaidv 1; the bDieuTri argument does not change the query.
   /// </summary>
   public DataTable GetDonVi(bool bDieuTri)
   {
       dt = new DataTable();

       string strQuery = " SELECT madv, tendv"+
      "   FROM current.dmdonvi dv"+
      "  WHERE loaidv = 1"+
      "  ORDER BY madv ";

       cmd = new NpgsqlCommand(strQuery,conn);
       
      da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
          da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }

   /// <summary>
   /// Returns units that appear in chidinhcls or pshdxn and exist in dmdonvi with loaidv 1.
   /// </summary>
   public DataTable GetDonViTheoPhatSinh()
   {
       dt = new DataTable();

       // UNION ALL can repeat a code found in both tables, and the outer DISTINCT removes that
       // repeat; the inner join drops codes not in dmdonvi. No ORDER BY is given, so row order is
       // not fixed.
       string strQuery = " SELECT DISTINCT psdv.madv, dv.tendv" +
                         "  FROM" +
                         "	(" +
                         "       SELECT DISTINCT madv FROM current.chidinhcls" +
                         "       UNION ALL" +
                         "       SELECT DISTINCT madv FROM current.pshdxn" +
                         "       ) psdv" +
                         "  INNER JOIN current.dmdonvi dv ON (dv.madv = psdv.madv AND loaidv = 1)";

       cmd = new NpgsqlCommand(strQuery, conn);

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }

   #endregion

   #region GetPhongKham
   /// <summary>
   /// Returns rooms of one unit whose noingoai is 0 or 1, ordered by room code.
   /// </summary>
   public DataTable GetPhongKham(string madv)
   {
       dt = new DataTable();

       string strQuery = " SELECT phong.maphong as maphong, phong.tenphong as tenphong "+
      "  FROM current.dmphong phong"+
      "  WHERE phong.noingoai IN (0,1)"+
      "    and phong.madv = :madv"+
      "  ORDER BY phong.maphong ";
                            

       cmd = new NpgsqlCommand(strQuery,conn);
       // A null or unknown madv simply yields an empty table, since the query compares phong.madv
       // to it.
       cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }
   #endregion

   #region GetPhongKham Theo Phat Sinh
   /// <summary>
   /// Returns rooms of one unit that appear in chidinhcls or pshdxn and also exist in dmphong,
   /// ordered by room code.
   /// </summary>
   public DataTable GetPhongKhamTheoPhatSinh(string madv)
   {
       dt = new DataTable();

       // UNION here already removes duplicate room codes across the two sources; :madv appears
       // twice in the text but is bound by the single parameter below.
       string strQuery = " SELECT DISTINCT psmaphong.maphong AS maphong, phong.tenphong AS tenphong"+
                         "  FROM (" +
                         "         SELECT DISTINCT maphong FROM current.chidinhcls WHERE madv = :madv" +
                         "         UNION" +
                         "         SELECT DISTINCT maphong FROM current.pshdxn WHERE madv = :madv" +
                         "       ) AS psmaphong" +
                         "  INNER JOIN current.dmphong AS phong ON (phong.maphong = psmaphong.maphong)"+
      "  ORDER BY psmaphong.maphong ";


       cmd = new NpgsqlCommand(strQuery, conn);
       cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = madv;

       da = new NpgsqlDataAdapter();
       da.SelectCommand = cmd;
       try
       {
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       return dt;
   }
   #endregion
   #region Loi nhuan CLS 
   /// <summary>
   /// Builds a per-item summary of lab charges and cost for printed, non-deleted receipts in the
   /// date range and accounting month, split by patient category column dt.bhyt into five groups.
   /// The result is a DataSet holding one table named "rpttonghop".
   /// </summary>
   public DataSet RptLoiNhuanCLS(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt)
   {
       // Each call replaces ds, da, dt and dtTemp, so tables returned by an earlier call are left
       // as they were.
       ds = new DataSet();
       da = new NpgsqlDataAdapter();
       dt = new DataTable();
       dtTemp = new DataTable();
       // The inner query groups chidinhcls lines by item and unit price; amounts are thanhtien
       // scaled by tc.ptthu percent, e.g. 200000 at 80 gives 200000 * 80 * 0.01 = 160000, and cost
       // uses dmls.giavon * soluong the same way. For bhyt 0 the scaling applies only when the
       // line's madt equals the receipt's madt. Rows with bhyt 3 match none of the five groups, so
       // they add to no column but can still create a group row. The outer query turns zero
       // per-group values into null with NULLIF, while sltong, tong and vontong add the unmodified
       // inner values, which COUNT and COALESCE keep from being null.
       String strsql = " SELECT maloai, tenloai, kho, macls, tencls, dongia,  "

           + "	NULLIF(slthuphi,0) AS slthuphi, NULLIF(thuphi,0) AS thuphi, NULLIF(vonthuphi,0) AS vonthuphi, "

           + "	NULLIF(slbhyt,0) AS slbhyt, NULLIF(bhyt,0) AS bhyt, NULLIF(vonbhyt,0) AS vonbhyt,  "

           + "	NULLIF(sltreem,0) AS sltreem, NULLIF(treem,0) AS treem, NULLIF(vontreem,0) AS vontreem,  "

           + "	NULLIF(slksk,0) AS slksk, NULLIF(ksk,0) AS ksk, NULLIF(vonksk,0) AS vonksk,  "

           + "	NULLIF(slkhac,0) AS slkhac, NULLIF(khac,0) AS khac, NULLIF(vonkhac,0) AS vonkhac,  "

           + "	slthuphi + slbhyt + sltreem + slksk + slkhac AS sltong,  "

           + "	thuphi + bhyt + treem + ksk + khac AS tong,  "

           + "	vonthuphi + vonbhyt + vontreem + vonksk + vonkhac AS vontong "

           + "FROM (  "

           + "	SELECT dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia,  "

           + "		   COUNT(CASE WHEN dt.bhyt = 0 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS slthuphi,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN  "

           + "                             CASE WHEN ls.madt = tc.madt THEN ls.thanhtien*tc.ptthu*0.01  "

           + "                             ELSE ls.thanhtien END  "

           + "                        END),0) AS thuphi,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN  "

           + "                             CASE WHEN ls.madt = tc.madt THEN dmls.giavon*ls.soluong*tc.ptthu*0.01  "

           + "                             ELSE dmls.giavon*ls.soluong END  "

           + "                        END),0) AS vonthuphi,  "

           + "		   COUNT(CASE WHEN dt.bhyt = 1 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS slbhyt,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS bhyt,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 1 THEN dmls.giavon*ls.soluong*tc.ptthu*0.01 END),0) AS vonbhyt,  "

           + "		   COUNT(CASE WHEN dt.bhyt = 2 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS sltreem,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS treem,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 2 THEN dmls.giavon*ls.soluong*tc.ptthu*0.01 END),0) AS vontreem,  "

           + "		   COUNT(CASE WHEN dt.bhyt = 4 AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) as slksk,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS ksk,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN dmls.giavon*ls.soluong*tc.ptthu*0.01 END),0) AS vonksk,  "

           + "		   COUNT(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) AND (dmls.macha = '' OR ls.dongia > 0) THEN ls.macls END) AS slkhac,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN ls.thanhtien*tc.ptthu*0.01 END),0) AS khac,  "

           + "		   COALESCE(SUM(CASE WHEN dt.bhyt NOT IN (0,1,2,3,4) THEN dmls.giavon*ls.soluong*tc.ptthu*0.01 END),0) AS vonkhac  "

           + "	FROM current.chidinhcls ls, current.thuchi tc,  "
           + "          current.dmdoituong dt, current.dmcls dmls, current.dmloaicls loai  "
           + "	WHERE ls.soctvp = tc.soct  "
           + "	    AND ls.loaixn = tc.loai  "
           + "	    AND ls.madt = dt.madt  "
           + "	    AND ls.macls = dmls.macls  "
           + "     AND ls.xoa = 0  "
           + "	    AND dmls.maloai = loai.maloai  "
           + "		AND dmls.kho = 'XN'  "
           + "	    AND ls.mabn = tc.mabn  "
           + "		AND tc.xoa = 0  "
           + "		AND tc.dain = 1  "
           + "		AND tc.ngayct::date >= :ngaybd "
           + "		AND tc.ngayct::date <= :ngaykt "
           + "		AND tc.thangkt = :thangkt  "
           + "		AND tc.namkt = :namkt  "
           + "	GROUP BY dmls.maloai, loai.tenloai, loai.kho, ls.macls, dmls.tencls, ls.dongia  "
           + ") chitiet ";

       // The query text is fixed; only the four values below are bound.
       cmd = new NpgsqlCommand(strsql, conn);
       // Bound as Date and compared with tc.ngayct::date, so unlike the receipt listings the whole
       // last day is included whatever time ngaykt carries.
       cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaybd;
       cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlTypes.NpgsqlDbType.Date)).Value = ngaykt;
       cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = thangkt;
       cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = namkt;
       // The adapter created at the top of the method is reused here, unlike the other methods,
       // which create theirs right before Fill.
       da.SelectCommand = cmd;
       try
       {
           // The query is filled into dt first because the final table is produced from its
           // filtered view below.
           da.Fill(dt);
       }
       catch (NpgsqlException exp)
       {
           throw exp;
       }
       // Keeps rows where any of the five revenue columns is nonzero; those columns hold null
       // rather than 0 after NULLIF.
       dt.DefaultView.RowFilter = "thuphi <> 0 OR bhyt <> 0 OR treem <> 0 OR ksk <> 0 OR khac <> 0";
       // ToTable copies only the rows visible through the filter into a new table, leaving dt
       // itself unchanged.
       dtTemp = dt.DefaultView.ToTable();
       // Callers and the report find the table by the name "rpttonghop".
       dtTemp.TableName = "rpttonghop";
       ds.Tables.Add(dtTemp);
       // The returned DataSet holds only the filtered copy; dt is not added to it.
       return ds;
   }
   #endregion

}
}
