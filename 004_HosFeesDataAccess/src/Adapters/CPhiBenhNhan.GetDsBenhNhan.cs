/*
 * Builds and runs PostgreSQL queries over current.dmbenhnhan and related tables, plus a plain
 * lookup of current.dmdonvi. GetDsBenhNhan picks one of three query shapes from dsBenhNhan.VForm
 * and reads its filters from the entity passed in, which it stores in the shared cphibenhnhan
 * field. It assembles the SQL text from condition fragments and binds date, month and code values
 * as named parameters on conn. The result goes through CmdPgSQL and then gains computed columns,
 * plus, for NoiTru, a set of empty columns. If the pay_pan column is missing, it is added with
 * ALTER TABLE and the whole method runs again.
 */
namespace HosFees.DataAccess.Adapters
{
    using LibraryApp;
    using Npgsql;
    using NpgsqlTypes;
    using OTH.Adapter;
    using OTH.ClsPostgres;
    using OTH.Common;
    using OTH.Common.Gas;
    using System;
    using System.Collections;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;

    public partial class CPhiBenhNhan
    {
        #region public region BenhNhan

        /// <summary>
        /// Returns one DataTable whose columns depend on VForm, since NgoaiTru, NoiTru and
        /// BANgoaiTru each build their own SELECT. When bChiTiet is set, the date and month filters
        /// are dropped and rows are narrowed by ChiTietMaBN together with ChiTietMaKB or
        /// ChiTietMaBA.
        /// </summary>
        public DataTable GetDsBenhNhan(IEntity entity)
        {
            // Kept in the class field cphibenhnhan; every later step reads its settings from this
            // field rather than from entity.
            cphibenhnhan = entity as Entities.CPhiBenhNhan;
            string sql = "";
            NpgsqlCommand cmd = new NpgsqlCommand();

            string strDieuKien = "";
            string strWhereA = "";

            // In detail mode, strDieuKien narrows the psdangky/khambenh part by mabn and makb, and
            // strWhereA narrows bnnoitru rows by mabn and maba. Otherwise both stay empty, so
            // appending them adds nothing.
            if (cphibenhnhan.bChiTiet)
            {
                strDieuKien = " AND dk.mabn = :mabnchitiet AND dk.makb = :makbchitiet ";
                strWhereA = " AND nt.mabn = :mabnchitiet AND nt.maba = :mabachitiet ";
            }
            //NGOẠI TRÚ
            if (cphibenhnhan.dsBenhNhan.VForm == Entities.DsBenhNhan.vForm.NgoaiTru)
            {
                // sUnion stays empty unless the settings below enable the chungtu branch.
                string sUnion = "";

                // Prefixing "0" lets a null or empty setting parse as 0 instead of throwing; "1"
                // becomes "01", which parses as 1.
                int _vpnhathuoc = Convert.ToInt16("0" + cphibenhnhan.Htthamso["vpnhathuoc"]);
                int _khobhytbanle = Convert.ToInt16("0" + cphibenhnhan.Htthamso["khobhytbanle"]);

                // ct.loaitoa filter for chungtu rows, 1 by default. When vpnhathuoc is 1 or
                // VPNhaThuoc is set, it becomes 0, or both 0 and 1 if khobhytbanle is also 1.
                // Example: vpnhathuoc 0, VPNhaThuoc false and khobhytbanle 1 keep loaitoa = 1
                // while still adding the UNION ALL below.
                string strDKCT = " AND ct.loaitoa = 1 ";
                if (_vpnhathuoc == 1 || cphibenhnhan.VPNhaThuoc)
                {
                    if (_khobhytbanle.Equals(1))
                        strDKCT = " AND ct.loaitoa IN (0,1) ";
                    else
                        strDKCT = " AND ct.loaitoa = 0 ";
                }

                // Under these settings, chungtu rows with loaixn 'xbl' are appended as a second
                // SELECT. It must list the same number of columns in the same order as the main
                // SELECT, because UNION ALL matches columns by position and takes their names from
                // the first SELECT; that is why makh fills mabn, makb and the maba slot.
                if ((_khobhytbanle == 1 || _vpnhathuoc == 1) || cphibenhnhan.VPNhaThuoc)
                {
                    sUnion += " UNION ALL ";

                    // Columns not taken from chungtu are filled with constants. banle is 1 here
                    // and 0 in the main SELECT, which tells the two sources apart in the result.
                    sUnion += " SELECT    ct.makh as mabn, ct.makh as makb, ct.makh as makb, '06' as madt, 'Thu phí' AS tendt, 1 AS ravien, 0 as bhyt, ";
                    // Splits tenkhbl at its last space: holot is everything before it and ten is
                    // the last word. For "AB CD EF" (length 8, last word "EF" of length 2), holot
                    // is substr(1, 8-2-1=5) = "AB CD" and ten starts at 8-2+1=7, giving "EF". With
                    // no space, holot is '' and ten is the whole trimmed string.
                    sUnion += "           CASE WHEN strpos(trim(ct.tenkhbl),' ') = 0 THEN '' ELSE substr(trim(ct.tenkhbl), 1, length(trim(ct.tenkhbl))- length(regexp_replace(trim(ct.tenkhbl), '.*' || ' ','')) - 1) END AS holot, ";
                    sUnion += "           CASE WHEN strpos(trim(ct.tenkhbl),' ') = 0 THEN trim(ct.tenkhbl) ELSE substr(trim(ct.tenkhbl), length(trim(ct.tenkhbl))- length(regexp_replace(trim(ct.tenkhbl), '.*' || ' ',''))+1) END AS ten, ct.diachibl, ";
                    sUnion += "           ct.gioitinhbl,  CASE ct.gioitinhbl WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh,";
                    sUnion += "           ct.tuoibl || ' ' || CASE WHEN ct.dvttuoibl = 2 THEN 'Th' WHEN ct.dvttuoibl = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                    sUnion += "           ct.tuoibl as tuoi, ct.dvttuoibl as dvttuoi, 0 AS luongtt, 0 AS tienthu, 1 AS psphaitra, ";
                    sUnion += "           '' as mathe, '' as macc, 1 AS themoi,  ";
                    sUnion += "           '' AS tuyen, ";

                    sUnion += "           '' AS mabvdk, ct.madv, '' AS maphong, '' AS kqcdoan, COALESCE(ct.dathu,0) as dathu, 0 AS ttkham, ct.taikham, cast(0 AS boolean) AS toangoaitru, ";
                    sUnion += "           'VN' AS maqg, 1 AS banle, ct.ngayhd as ngaykb, 0 as cbsv, 100 as ptthu, 0 as vanchuyen, ";
                    sUnion += "           0 as tienthu_ktc,   ' ' as noict, ct.diachibl as diachinoict, '' as tenphong, 0 AS mienchitra, ";
                    sUnion += "           0 AS cv2384, ";

                    sUnion += "          0 AS sdnguonkhac, ";
                    sUnion += "           ''::text AS pay_pan, ";
                    sUnion += "          ''::text AS ngaymienct, ";

                    sUnion += "          0::numeric AS db_tuyenbv, ";
                    sUnion += "          NULL::date AS ngaysinh, ";
                    sUnion += "          '' AS mstnoict, ";
                    sUnion += "          '' AS dienthoai, ";
                    sUnion += "          '' AS cmnd, ";
                    sUnion += "          '' AS chuan_sql ";

                    sUnion += " FROM      current.chungtu ct ";
                    sUnion += " WHERE     ct.xoa = 0 ";
                    sUnion += "   AND     ct.loaixn = 'xbl' ";
                    sUnion += "   " + strDKCT;
                    // In detail mode the chungtu row is matched by makh against the requested
                    // mabn, but the ngayhd date test below still applies.
                    if (cphibenhnhan.bChiTiet)
                        sUnion += "   AND     ct.makh = :mabnchitiet ";
                    sUnion += "   AND     ct.ngayhd::date = :ngaykcb ";
                }

                string sWhereKB = "";
                if (cphibenhnhan.dsBenhNhan.cc48gio)
                {
                    // With cc48gio, rows with tinhtrang = 1 must fall on the working day, while
                    // other rows may fall on any day from ngaykcbcc onward, which is NgayLV minus
                    // 48 hours; for NgayLV on the 10th, that is the 8th.
                    sWhereKB = " AND CASE WHEN kb.tinhtrang = 1 THEN kb.ngaykcb::date = :ngaykcb ELSE kb.ngaykcb::date >= :ngaykcbcc END ";
                }//Nếu khám CC đủ 48h thì mới lấy
                else if (ClsThamSo.GetThamSo("ratoatruoc") == "1")
                {
                    // When the ratoatruoc setting is "1", the date of giokb decides whenever it is
                    // present, and ngaykcb is used only when giokb is NULL.
                    sWhereKB = " AND CASE WHEN kb.giokb is NULL THEN kb.ngaykcb::date = :ngaykcb ELSE kb.giokb::date = :ngaykcb END ";
                }
                else
                {
                    sWhereKB = " AND kb.ngaykcb::date = :ngaykcb ";
                }

                string sWhereKT = "";
                // pre supplies the thangktpre/namktpre values, computed from NamLV and ThangLV;
                // they are bound as parameters even when sWhereKT does not use them.
                PreMonth.PreMonth pre = new PreMonth.PreMonth(cphibenhnhan.dsBenhNhan.NamLV, cphibenhnhan.dsBenhNhan.ThangLV);

                // Under cc48gio or bntheongay, a khambenh row may carry either the working
                // thangkt/namkt or the pair computed by pre; otherwise only the working pair
                // matches.
                if (cphibenhnhan.dsBenhNhan.cc48gio || cphibenhnhan.dsBenhNhan.bntheongay)
                {
                    sWhereKT = "";
                    sWhereKT += " AND (     (kb.thangkt  = :thangkt AND kb.namkt = :namkt) ";
                    sWhereKT += "           or ";
                    sWhereKT += "           (kb.thangkt  = :thangktpre AND kb.namkt = :namktpre) ";
                    sWhereKT += "      ) ";
                }
                else
                {
                    sWhereKT = " AND kb.thangkt  = :thangkt AND kb.namkt = :namkt ";
                }
                // Outer SELECT DISTINCT over the dk1 subquery; its column order is the layout the
                // UNION ALL branch must follow.
                sql += " SELECT DISTINCT   bn.mabn, dk1.makb, dk1.maba, dk1.madt, dt.tendt, 1 AS ravien, ";
                sql += "                   dt.bhyt, bn.holot, bn.ten, bn.diachi,";
                sql += "                   bn.gioitinh, CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, ";
                sql += "                   dk1.tuoibn, dk1.tuoi, dk1.dvttuoi, dk1.luongtt, dk1.tienthu, COALESCE(dk1.psphaitra,0) AS psphaitra, ";
                // An empty mathe falls back to bn.giayks.
                sql += "                   (CASE WHEN dk1.mathe = '' THEN bn.giayks ELSE dk1.mathe END) AS mathe, dk1.macc, dk1.themoi, ";
                // tuyen is '' for dt.bhyt 0 or 4; otherwise dk1.tuyen 0 gives 'Cùng tuyến' and any
                // other value gives 'Trái tuyến'.
                sql += "                   (CASE WHEN dt.bhyt IN (0,4) THEN '' ELSE (CASE dk1.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                sql += "                   dk1.mabvdk, dk1.madv, dk1.maphong, kqcdoan, dk1.dathu, dk1.ttkham, dk1.taikham, dk1.toangoaitru, ";
                // ptthu is reported net of ptngansach, with NULLs counted as 0: ptthu 80 and
                // ptngansach 20 give 60.
                sql += "                   bn.maqg, 0 AS banle, dk1.ngaykb, dk1.cbsv, COALESCE(dk1.ptthu,0) - COALESCE(dk1.ptngansach,0) AS ptthu, dk1.vanchuyen, ";
                sql += "                   dk1.tienthu_ktc,  bn.noict, bn.diachinoict, dmphong.tenphong, dk1.mienchitra,   ";
                sql += "                   dk1.cv2384, ";
                //Bổ sung thêm cộng thêm miễn cùng chi trả cho nguồn khác
                sql += "                  COALESCE(dk1.sdnguonkhac,0) AS sdnguonkhac, ";
                sql += "                   COALESCE(bn.pay_pan,'') AS pay_pan, ";
                sql += "                  ''::text AS ngaymienct, ";
                sql += "                  COALESCE(dk1.db_tuyenbv,0) AS db_tuyenbv, ";
                sql += "                  bn.ngaysinh AS ngaysinh, ";
                sql += "                  bn.mstnoict AS mstnoict, ";
                sql += "                  bn.dienthoai AS dienthoai, ";
                sql += "                  COALESCE(bn.cmnd,'') AS cmnd, ";
                sql += "                  '' AS chuan_sql ";
                sql += " FROM ";
                // First dk1 branch: psdangky rows with their khambenh visits, grouped so each
                // registration yields one row. ngaykb takes the latest ngaykcb. kqcdoan feeds each
                // visit's kqcdoan and kqcdoanp through the aggregate current.sumtext, and rtrim
                // then strips trailing commas and spaces.
                sql += "       (SELECT     dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
                sql += "                   dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong, ";
                sql += "                   dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, ";
                sql += "                   cast(0 AS boolean) AS toangoaitru, max(kb.ngaykcb) as ngaykb, coalesce(dk.cbsv,0) as cbsv, ";
                sql += "                   dk.ptthu, dk.vanchuyen, coalesce(dk.tienthu_ktc,0) as tienthu_ktc, ";
                sql += "                   rtrim(current.sumtext((coalesce(kb.kqcdoan,'') || ', ' || coalesce(kb.kqcdoanp,'')) || ', '),', ') as kqcdoan, ";
                sql += "                   COALESCE(dk.mienchitra,0) AS mienchitra, COALESCE(dk.ptngansach,0) AS ptngansach, ";
                // cv2384 is 30 only when tuyenbv = 2 and cv2384 = 1, otherwise 0; the second
                // branch always reports 0.
                sql += "                   CASE WHEN dk.tuyenbv = 2 AND dk.cv2384 = 1 THEN 30 ELSE 0 END AS cv2384, ";
                //Bổ sung thêm cộng thêm miễn cùng chi trả cho nguồn khác cho ngoại trú
                sql += "                  COALESCE(dk.sdnguonkhac,0) AS sdnguonkhac, ";
                sql += "                  COALESCE(dk.tuyenbv,0) AS db_tuyenbv, ";
                sql += "                  '' AS chuan_sql ";
                sql += "        FROM       current.psdangky dk ";
                sql += "        LEFT JOIN  current.khambenh kb ON dk.makb = kb.makb AND dk.mabn = kb.mabn ";
                sql += "        WHERE      COALESCE(dk.tiepnhan,'')='' ";
                sql += "            AND    dk.xoa = 0 ";
                // Date and month filters apply only outside detail mode; in detail mode
                // strDieuKien restricts rows by code instead.
                if (!cphibenhnhan.bChiTiet)
                {
                    sql += "            " + sWhereKB;
                    sql += "            " + sWhereKT;
                }
                sql += "            " + strDieuKien;
                // Because this kb.xoa test sits in WHERE rather than in the LEFT JOIN condition, a
                // psdangky row without a matching khambenh row has NULL kb.xoa and is dropped.
                sql += "            AND    kb.xoa = 0 ";
                // The GROUP BY must list every non-aggregated dk column of the SELECT, with the
                // COALESCE expressions in the same form, so adding a column above means adding it
                // here too.
                sql += "        GROUP BY    dk.mabn, dk.makb, dk.maba, dk.madt, dk.mathe, dk.macc, dk.tuoi, dk.dvttuoi, ";
                sql += "                    dk.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, dk.tuyen, dk.mabvdk, dk.madv, dk.maphong, ";
                sql += "                    dk.dathu, dk.ttkham, dk.ngaytaikham, dk.cbsv, dk.ptthu, dk.vanchuyen, ";
                sql += "                    dk.tienthu_ktc, COALESCE(dk.mienchitra,0), COALESCE(dk.ptngansach,0), dk.tuyenbv, dk.cv2384, ";
                sql += "                   COALESCE(dk.sdnguonkhac,0) ";
                // UNION removes rows that are identical across both branches. The second branch
                // takes bnnoitru rows with toangoaitru = 1 and namvien = 1, dated on the working
                // day, and reports nt.maba as makb.
                sql += "     UNION ";
                sql += "     SELECT        nt.mabn, nt.maba as makb, nt.maba, nt.madt, nt.mathe, nt.macc, dk.tuoi, dk.dvttuoi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
                sql += "                   nt.themoi, dk.luongtt, dk.tienthu, dk.psphaitra, nt.tuyen, nt.mabvdk, nt.madv, dk.maphong, ";
                sql += "                   dk.dathu, dk.ttkham, (CASE WHEN dk.ngaytaikham NOTNULL THEN 1 ELSE 0 END) AS taikham, ";
                // toangoaitru is cast through integer to boolean so that its type matches the
                // cast(0 AS boolean) of the first branch, as UNION requires.
                sql += "                   cast(toangoaitru::integer AS boolean) AS toangoaitru, nt.ngaytoangoaitru as ngaykb, 0 as cbsv, ";
                sql += "                   nt.ptthuxv AS ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc, ";
                sql += "                   '' as kqcdoan, COALESCE(nt.mienchitra,0) AS mienchitra, COALESCE(nt.ptngansach,0) AS ptngansach, 0 AS cv2384, ";
                sql += "                  COALESCE(nt.sdnguonkhac,0) AS sdnguonkhac, ";
                sql += "                  COALESCE(nt.tuyenbv,0) AS db_tuyenbv, ";
                sql += "                  '' AS chuan_sql ";
                sql += "        FROM       current.psdangky dk, current.bnnoitru nt ";

                sql += "        WHERE      dk.mabn = nt.mabn ";
                sql += "            AND    dk.maba = nt.maba ";
                sql += "            AND    COALESCE(dk.tiepnhan,'')= '' ";
                sql += "            AND    dk.xoa = 0 ";
                sql += "            AND    nt.toangoaitru = 1 ";
                sql += "            AND    nt.ngaytoangoaitru = :ngaykcb ";
                sql += "            AND    nt.xoa = 0 ";
                sql += "            AND    nt.namvien = 1 ";
                sql += "            " + strWhereA;
                sql += "    ) dk1 ";
                // RIGHT JOIN keeps every dmbenhnhan row, but the dt.bhyt test below removes rows
                // with no dk1 match, because dt.bhyt is then NULL; only rows with dt.bhyt 0, 1, 2
                // or 4 remain.
                sql += "    RIGHT JOIN     current.dmbenhnhan bn ON dk1.mabn = bn.mabn ";
                sql += "    LEFT JOIN      current.dmdoituong dt ON dk1.madt = dt.madt ";
                sql += "    LEFT JOIN      current.dmphong as dmphong ON dmphong.maphong = dk1.maphong ";
                sql += " WHERE dt.bhyt in (0,1,2,4) ";
                // The optional UNION ALL branch comes after this WHERE, so ORDER BY ten sorts the
                // combined rows.
                sql += sUnion;
                sql += " ORDER BY ten ";

                // Every parameter is bound whichever fragments made it into sql.
                cmd = new NpgsqlCommand(sql, conn);

                cmd.Parameters.Add(new NpgsqlParameter("ngaykcb", NpgsqlDbType.Date)).Value = cphibenhnhan.dsBenhNhan.NgayLV;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.dsBenhNhan.ThangLV;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.dsBenhNhan.NamLV;
                cmd.Parameters.Add(new NpgsqlParameter("thangktpre", NpgsqlDbType.Varchar)).Value = pre.Thang.ToString();
                cmd.Parameters.Add(new NpgsqlParameter("namktpre", NpgsqlDbType.Varchar)).Value = pre.Nam.ToString();
                // Bound as Date, so only the day part of NgayLV minus 48 hours reaches the query.
                cmd.Parameters.Add(new NpgsqlParameter("ngaykcbcc", NpgsqlDbType.Date)).Value = cphibenhnhan.dsBenhNhan.NgayLV.AddHours(-48);
                cmd.Parameters.Add(new NpgsqlParameter("mabnchitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaBN;
                cmd.Parameters.Add(new NpgsqlParameter("makbchitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaKB;
                cmd.Parameters.Add(new NpgsqlParameter("mabachitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaBA;
            }
            else if (cphibenhnhan.dsBenhNhan.VForm == Entities.DsBenhNhan.vForm.NoiTru)
            {
                // NoiTru: bnnoitru rows with namvien = 1 joined to dmbenhnhan; a stay with NULL
                // ngayrv reports current_date as ngayrv.
                sql += " SELECT    bn.mabn, nt.maba, nt.soluu, nt.ravien, ";
                sql += "           nt.ngayvv, (CASE WHEN nt.ngayrv is null THEN current_date ELSE nt.ngayrv END) as ngayrv, ";
                sql += "           dk.makb, nt.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, ";
                sql += "           CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, bn.diachi, ";
                sql += "           dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'Ng' ELSE '' END AS tuoibn, ";
                sql += "           dk.dvttuoi, dk.tuoi, dk.luongtt,  ";
                sql += "           nt.mabvdk, (CASE WHEN nt.mathe = '' THEN bn.giayks ELSE nt.mathe END) AS mathe, nt.themoi, ";
                sql += "           nt.madv, nt.maphong, bn.maqg, COALESCE(nt.henrv,0) as henrv, coalesce(nt.cbsv,0) as cbsv, ";
                sql += "           bn.noict, bn.diachinoict, nt.kqcdoan, ";
                sql += "           COALESCE(nt.thangkt,'') as thangvv, COALESCE(nt.namkt,'') as namvv, COALESCE(thangrv,'') as thangrv, COALESCE(namrv,'') as namrv, ";
                sql += "           nt.tienthu AS tienthu_BH2,  ";
                sql += "           CASE WHEN nt.tuyenbv = 2 AND nt.cv2384 = 1 THEN 30 ELSE 0 END AS cv2384, ";
                //Bổ sung thêm cộng thêm miễn cùng chi trả cho nguồn khác
                sql += "          COALESCE(nt.sdnguonkhac,0) AS sdnguonkhac, ";
                sql += "           COALESCE(bn.pay_pan,'') AS pay_pan, ";
                // ngaymienct is formatted as YYYYMMDD only when mienchitra is 1 and the date is
                // present, and is '' otherwise.
                sql += "          CASE WHEN COALESCE(nt.mienchitra,0) = 1 AND nt.ngaymienct IS NOT NULL THEN TO_CHAR(nt.ngaymienct,'YYYYMMDD') ELSE '' END AS ngaymienct, ";
                sql += "          COALESCE(nt.tuyenbv,0) AS db_tuyenbv, ";
                sql += "          bn.ngaysinh AS ngaysinh, ";
                sql += "          bn.mstnoict AS mstnoict, ";
                sql += "          bn.dienthoai AS dienthoai, ";
                sql += "          COALESCE(bn.cmnd,'') AS cmnd, ";
                sql += "           '' AS chuan_sql ";
                sql += " FROM current.bnnoitru AS nt ";
                sql += " INNER JOIN current.dmbenhnhan AS bn ON bn.mabn = nt.mabn ";
                // Although psdangky is LEFT JOINed, the dk.xoa = 0 test below needs a matching
                // row, so bnnoitru rows without a psdangky row are not returned.
                sql += " LEFT JOIN current.psdangky AS dk ON dk.mabn = nt.mabn AND dk.maba = nt.maba AND COALESCE(dk.tiepnhan,'')='' ";
                sql += " LEFT JOIN current.dmdoituong AS dt ON dt.madt = nt.madt ";
                sql += " WHERE     1 = 1 ";
                sql += "    AND    nt.namvien = 1 ";
                if (!cphibenhnhan.bChiTiet)
                {
                    // Outside detail mode, rows with ravien = 0 are kept whatever their dates, and
                    // other rows only when thangrv/namrv equal the working month and year.
                    sql += "    AND    (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt))";
                }
                sql += "    AND    dk.xoa = 0 ";

                sql += "    " + strWhereA;

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.dsBenhNhan.ThangLV;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.dsBenhNhan.NamLV;
                cmd.Parameters.Add(new NpgsqlParameter("mabnchitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaBN;
                cmd.Parameters.Add(new NpgsqlParameter("makbchitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaKB;
                cmd.Parameters.Add(new NpgsqlParameter("mabachitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaBA;

            }
            else if (cphibenhnhan.dsBenhNhan.VForm == Entities.DsBenhNhan.vForm.BANgoaiTru)
            {
                // BANgoaiTru: bnnoitru rows with namvien = 0 and bant 0 or NULL, matched to
                // psdangky on mabn, makb and maba, with dt.bhyt limited to 0, 1 or 2.
                sql += " SELECT DISTINCT   bn.mabn, nt.maba, nt.soluu, nt.ravien, nt.ngayvv, ";
                sql += "                   (CASE WHEN nt.ngayrv is null THEN current_date ELSE nt.ngayrv END) as ngayrv, ";
                sql += "                   dk.makb, nt.madt, dt.tendt, dt.bhyt, bn.holot, bn.ten, ";
                sql += "                   CASE bn.gioitinh WHEN 1 THEN 'Nam' ELSE 'Nữ' END AS gtinh, bn.diachi, ";
                sql += "                   dk.tuoi || ' ' || CASE WHEN dk.dvttuoi = 2 THEN 'Th' WHEN dk.dvttuoi = 3 THEN 'ngay' ELSE '' END AS tuoibn, ";
                sql += "                   dk.tuoi, dk.dvttuoi, COALESCE(cn.tamung,0) AS tamung, dk.luongtt, dk.tienthu, ";
                sql += "                   nt.mabvdk, (CASE WHEN nt.mathe = '' THEN bn.giayks ELSE nt.mathe END) AS mathe, nt.macc, nt.themoi, ";
                // tuyen is '' only when both nt.mathe and bn.giayks are empty.
                sql += "                   (CASE WHEN nt.mathe ='' AND bn.giayks = '' THEN '' ELSE (CASE nt.tuyen WHEN 0 THEN 'Cùng tuyến' ELSE 'Trái tuyến' END) END) AS tuyen, ";
                sql += "                   nt.madv, nt.maphong, bn.maqg, COALESCE(nt.ptthu,0) - COALESCE(nt.ptngansach,0) AS ptthu, nt.vanchuyen, coalesce(nt.tienthu_ktc,0) as tienthu_ktc, ";
                sql += "                   bn.noict, bn.diachinoict, nt.kqcdoan, coalesce(nt.cbsv,0) as cbsv, ";
                sql += "                   COALESCE(nt.thangkt,'') as thangvv, COALESCE(nt.namkt,'') as namvv, COALESCE(thangrv,'') as thangrv, COALESCE(namrv,'') as namrv, ";
                sql += "                   nt.ngaykcb AS ngaykcb_cuoi, COALESCE(nt.mienchitra,0) AS mienchitra, ";
                sql += "                   CASE WHEN nt.tuyenbv = 2 AND nt.cv2384 = 1 THEN 30 ELSE 0 END AS cv2384, ";
                sql += "                  COALESCE(nt.sdnguonkhac,0) AS sdnguonkhac, ";
                sql += "                   COALESCE(bn.pay_pan,'') AS pay_pan, ";
                sql += "                  CASE WHEN COALESCE(nt.mienchitra,0) = 1 AND nt.ngaymienct IS NOT NULL THEN TO_CHAR(nt.ngaymienct,'YYYYMMDD') ELSE '' END AS ngaymienct, ";
                sql += "                  COALESCE(nt.tuyenbv,0) AS db_tuyenbv, ";
                sql += "                  bn.ngaysinh AS ngaysinh, ";
                sql += "                  bn.mstnoict AS mstnoict, ";
                sql += "                  bn.dienthoai AS dienthoai, ";
                sql += "                   '' AS chuan_sql ";
                // In PostgreSQL the LEFT JOIN binds only to bnnoitru, the last item of the comma
                // list, so its ON clause can refer only to nt and cn; moving nt earlier in the
                // list would break it. tamung comes from congno and is 0 when no congno row
                // exists.
                sql += " FROM      current.dmbenhnhan bn, ";
                sql += "           current.psdangky dk, ";
                sql += "           current.dmdoituong dt, ";
                sql += "           current.bnnoitru nt ";
                sql += " LEFT JOIN current.congno cn ON (nt.maba = cn.maba and nt.mabn  = cn.mabn) ";
                sql += " WHERE     nt.mabn = bn.mabn ";
                sql += "    AND    nt.mabn = dk.mabn ";
                sql += "    AND    nt.makb = dk.makb ";
                sql += "    AND    nt.maba = dk.maba ";
                sql += "    AND    nt.namvien = 0 ";

                if (!cphibenhnhan.bChiTiet)
                {
                    // Same rule as NoiTru, except that a finished row needs ravien = 1 exactly;
                    // other nonzero ravien values are excluded.
                    sql += "    AND    (nt.ravien = 0 OR (nt.ravien = 1 AND nt.thangrv = :thangkt AND nt.namrv = :namkt)) ";
                }
                sql += "    AND    dt.bhyt in (0,1,2) ";
                sql += "    AND    nt.madt = dt.madt ";
                sql += "    AND    COALESCE(dk.tiepnhan,'')='' ";
                sql += "    AND    dk.xoa = 0 ";

                sql += "    " + strWhereA;
                sql += "    AND    COALESCE(nt.bant,0) = 0 ";
                sql += " ORDER BY  bn.ten ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.dsBenhNhan.ThangLV;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.dsBenhNhan.NamLV;
                cmd.Parameters.Add(new NpgsqlParameter("mabnchitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaBN;
                cmd.Parameters.Add(new NpgsqlParameter("makbchitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaKB;
                cmd.Parameters.Add(new NpgsqlParameter("mabachitiet", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChiTietMaBA;
            }
            try
            {
                // A null table is returned unchanged, without the extra columns.
                DataTable dtTable = CmdPgSQL.GetDataTableByNpgsqlCommand(cmd);
                if (dtTable != null)
                {
                    // The NoiTru SELECT does not return these columns, so they are added here with
                    // no values, and every row holds DBNull in them.
                    if (cphibenhnhan.dsBenhNhan.VForm == Entities.DsBenhNhan.vForm.NoiTru)
                    {
                        dtTable.Columns.Add("macc", typeof(string));
                        dtTable.Columns.Add("ptthu", typeof(decimal));
                        dtTable.Columns.Add("vanchuyen", typeof(decimal));
                        dtTable.Columns.Add("tienthu_ktc", typeof(decimal));
                        dtTable.Columns.Add("tienthu", typeof(decimal));
                        dtTable.Columns.Add("tuyen", typeof(string));

                        dtTable.Columns.Add("ptthu_BH2", typeof(decimal));
                        dtTable.Columns.Add("macc_BH2", typeof(string));
                        dtTable.Columns.Add("tienthu_ktc_BH2", typeof(decimal));
                        dtTable.Columns.Add("vanchuyen_BH2", typeof(decimal));
                        dtTable.Columns.Add("tuyen_BH2", typeof(string));
                        dtTable.Columns.Add("mienchitra", typeof(decimal));
                        dtTable.Columns.Add("mienchitra_bh2", typeof(decimal));
                        dtTable.Columns.Add("mathe_BH2", typeof(string));
                        dtTable.Columns.Add("mabvdk_BH2", typeof(string));
                        dtTable.Columns.Add("maba_bh2", typeof(string));
                        dtTable.Columns.Add("tamung", typeof(decimal));

                        dtTable.Columns.Add("sdnguonkhac_bh2", typeof(decimal));
                    }
                    // dvtuoi is a computed column that DataTable evaluates from dvttuoi: 3 gives
                    // 'Ng', 2 gives 'Th', and anything else gives ''. It relies on the dvttuoi
                    // column, which each of the three SELECTs returns.
                    dtTable.Columns.Add("dvtuoi", typeof(string), "IIF(dvttuoi = 3,'Ng',IIF(dvttuoi = 2,'Th',''))");
                    // hotenbn joins holot and ten with a space, and is added only when the
                    // hosfees.timtenbenhnhan setting passes forceEqual("1").
                    if (HOSSytem.GetThamSo("hosfees.timtenbenhnhan").forceEqual("1"))
                        dtTable.Columns.Add("hotenbn", typeof(string), "[holot]+' '+[ten]");
                }
                return dtTable;
            }
            catch (Exception ex)
            {
                // The exception text and the message are both upper-cased, so any casing of
                // "pay_pan does not exist" matches.
                if (ex.ToString().ToUpper().Contains("pay_pan does not exist".ToUpper()))
                {
                    // Adds pay_pan to current.dmbenhnhan, then reruns the whole method with the
                    // same entity, which rebuilds the SQL from scratch.
                    CmdPgSQL.ExecuteSQL("ALTER TABLE current.dmbenhnhan ADD COLUMN pay_pan VARCHAR(20);", (Hashtable)null);
                    return this.GetDsBenhNhan(entity);
                }
                // Any other failure is passed to LogException with this method's frame, and
                // whatever that returns is thrown.
                throw ex.LogException(new StackFrame().GetMethod());
            }
        }

        /// <summary>
        /// Returns madv and tendv of current.dmdonvi rows with loaidv = 1, ordered by madv, through
        /// Postgres.GetDataTable rather than CmdPgSQL; the query takes no parameters.
        /// </summary>
        public DataTable GetDsDonVi()
        {
            try
            {
                string sql = "";
                sql += " SELECT    madv, tendv ";
                sql += " FROM      current.dmdonvi dv ";
                sql += " WHERE     loaidv = 1 ";
                sql += " ORDER BY  madv ";

                return Postgres.GetDataTable(sql);
            }
            catch (Exception ex)
            {
                throw ex.LogException(new StackFrame().GetMethod());
            }
        }

        #endregion public region BenhNhan
    }
}
