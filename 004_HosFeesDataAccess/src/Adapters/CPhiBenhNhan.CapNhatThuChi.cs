/*
 * Builds SQL filter text for loading ordered service rows and writes a receipt row into
 * current.thuchi, both driven by the fee entity passed in. SetFilterCLS casts the entity into the
 * shared cphibenhnhan field. It then writes two WHERE fragments into filterCon,
 * Chidinhcls_load_makb and Chidinhcls_load_ngaykcb, choosing them from V_frm, two Htthamso
 * settings, bntheongay and ThangBN. CapNhatThuChi also casts the entity into cphibenhnhan and
 * picks an INSERT or an UPDATE from the name of V_frmStatus. It binds one shared set of named
 * parameters from ChungTuV2 and runs the statement on conn inside the caller's transaction. The
 * fragments refer to :makb, :maba, :ngaylv, :thangkt and :namkt, which must be bound wherever the
 * filter is finally executed.
 */
using System;
using NpgsqlTypes;
using System.Reflection;
using Npgsql;
using System.Diagnostics;
using OTH.Common;
using OTH.Common.Gas;

using OTH.Entity;
using HosFees.DataAccess.Entities;
using PreMonth;
using System.Linq;

namespace HosFees.DataAccess.Adapters
{
    public partial class CPhiBenhNhan
    {
        /// <summary>
        /// Later steps overwrite filterCon.Chidinhcls_load_ngaykcb, so the last matching rule wins.
        /// An inpatient with a usable ThangBN ends with the month filter, whatever the thungay or
        /// phieuthubnchuaxv settings say.
        /// </summary>
        public void SetFilterCLS(IEntity entity)
        {
            // Replaces the shared cphibenhnhan field, so any member that reads it afterwards sees
            // this entity.
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            // pm is built from the entity's accounting year and month. Its Thang and Nam are only
            // read in the outpatient branch, as a second accepted period.
            PreMonth.PreMonth pm = new PreMonth.PreMonth(cphibenhnhan.Namkt, cphibenhnhan.Thangkt);

            // Default patient filter, kept for outpatient and for any V_frm other than Tatca or
            // NoiTru. It matches by makb and takes rows with no maba, or with a maba whose bant is
            // 1. COALESCE makes NULL maba count as empty and NULL bant count as 0.
            filterCon.Chidinhcls_load_makb = " ls.makb = :makb AND (COALESCE(ls.maba,'') = '' OR (COALESCE(ls.maba,'') <> '' AND COALESCE(ls.bant,0) = 1) )";

            // Both non-outpatient modes replace the makb filter with a maba match. Tatca also
            // requires bant to be 0 or NULL, which is the opposite of the default filter's bant =
            // 1 case.
            if (cphibenhnhan.V_frm != (int)CPhiBenhNhan.e_V_frmNT.NgoaiTru)
            {
                if (cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.Tatca)
                    filterCon.Chidinhcls_load_makb = " ls.maba = :maba AND COALESCE(ls.bant,0) = 0 ";
                else if (cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.NoiTru)
                    filterCon.Chidinhcls_load_makb = " ls.maba = :maba  ";
            }

            // The ?. and ?? turn a missing or null setting into an empty string, so only the exact
            // text "2" lifts the date limit.
            if ((cphibenhnhan.Htthamso["phieuthubnchuaxv"]?.ToString() ?? "") == "2")
            {
                // A tautology is used instead of an empty string, so the fragment can still be
                // joined with AND.
                filterCon.Chidinhcls_load_ngaykcb = " 1 = 1 ";
            }
            else
            {
                // Default date rule: ordered on or before the working date, compared as a date
                // only.
                filterCon.Chidinhcls_load_ngaykcb = " ls.ngaykcb::date <= :ngaylv ";
            }
            // Inpatient with thungay "1" narrows to the exact working date within the current
            // accounting month and year. This replaces whatever the phieuthubnchuaxv step chose.
            if ((cphibenhnhan.Htthamso["thungay"]?.ToString() ?? "") == "1" && cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.NoiTru)
            {
                filterCon.Chidinhcls_load_ngaykcb = " ls.ngaykcb::date = :ngaylv AND ls.thangkt = :thangkt AND ls.namkt = :namkt ";
            }
            else if (cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.NgoaiTru)
            {

                // Outpatient always resets to the on-or-before-date rule, so a phieuthubnchuaxv
                // value of "2" has no effect here.
                filterCon.Chidinhcls_load_ngaykcb = "";
                filterCon.Chidinhcls_load_ngaykcb += " ls.ngaykcb::date <= :ngaylv ";
                // When patients are not listed by day, rows must also fall in either the entity's
                // accounting period or pm's period. The two alternatives are grouped in
                // parentheses so the OR cannot escape the outer AND.
                if (!cphibenhnhan.dsBenhNhan.bntheongay)
                {
                    filterCon.Chidinhcls_load_ngaykcb += " AND (    (ls.thangkt = :thangkt AND ls.namkt = :namkt) ";
                    // pm's month and year are inlined as quoted SQL literals rather than bound as
                    // parameters.
                    filterCon.Chidinhcls_load_ngaykcb += "       OR (ls.thangkt = '" + pm.Thang + "' and ls.namkt = '" + pm.Nam + "' )";
                    filterCon.Chidinhcls_load_ngaykcb += "      )";
                }
            }
            if (cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.NoiTru)
            {
                // ThangBN must be non-empty, and both thangbn and nambn must exist on
                // current.chidinhcls before they are referenced. A null ThangBN passes the != ""
                // test, and the ?? below turns it into an empty literal.
                if (cphibenhnhan.ThangBN != "" && ExistsColumns("current", "chidinhcls", "thangbn") && ExistsColumns("current", "chidinhcls", "nambn"))
                {
                    // Replaces the whole date filter with a match on the stored month and year.
                    // Single quotes are doubled, so a value like 0'5 becomes '0''5' inside the
                    // literal.
                    filterCon.Chidinhcls_load_ngaykcb = " ls.thangbn = '" + (cphibenhnhan.ThangBN ?? "").Replace("'", "''") + "' AND ls.nambn = '" + (cphibenhnhan.NamBN ?? "").Replace("'", "''") + "' ";
                }
            }
        }

        /// <summary>
        /// Writes the receipt held in cphibenhnhan.ChungTuV2 to current.thuchi through the shared
        /// conn and the given transaction. If the status name contains neither THEM nor CHINH, sql
        /// stays empty.
        /// </summary>
        public void CapNhatThuChi(IEntity entity, NpgsqlTransaction trans)
        {
            cphibenhnhan = (HosFees.DataAccess.Entities.CPhiBenhNhan)entity;
            string sql = "";
            // The branch is chosen by substring of the enum member's name, upper-cased. Any status
            // whose name contains THEM inserts, and it is tested before CHINH.
            if (Enum.GetName(typeof(HosFees.DataAccess.Entities.CPhiBenhNhan.StatusEnum), cphibenhnhan.V_frmStatus).ToUpper().Contains("THEM"))
            {
                // A new random pay_qrid is created only on insert and stored back on the entity,
                // so the caller can read it afterwards. The UPDATE leaves the stored pay_qrid
                // unchanged.
                cphibenhnhan.ChungTuV2.Pay_qrid = OTH.Common.ClsExtensionMethods.RandomString(PAY_QRID_LENGTH); // Khởi tạo giá trị Pay_qrid

                #region Insert data
                // The column list here and the placeholder list under VALUES must stay in the same
                // order and count. The trailing counts on each line help keep the two lists
                // aligned.
                sql += " INSERT INTO  current.thuchi ";
                sql += "           (soct, loai, khct, ngayct, quyen, sobl, "; //6
                sql += "           mabn, makb, madt, noitru, madv, maphong, "; //6
                sql += "           lydo, nguoigiao, nguoinhan, tongtien, ptthu, thucthu, thucthuct, psmato, psdabaocao, "; //9
                sql += "           taikhoan, tenmay, thangkt, namkt, xoa, diachi, masothue, tendonvibn, phienban, "; //9
                sql += "           miengiam, thatthu, tuoi, dvttuoi, psptthu, psvanchuyen, dain, thucthubh, thucthutp, "; //9
                sql += "           thuesuat, loaibldv, tachhd, ptthu_bh2, thucthubh_bh2, psvanchuyen_bh2, solanin, "; //7
                sql += "           mienchitra, mienchitra_bh2, nhathuoc, lydo_thuong, lydo_dichvu, tachhd_ps, "; //6
                sql += "           thucthu_thuong, thucthu_dichvu, hinhthucthanhtoan, mgdongchitracls, thucthu_dongchitracls, "; //5

                // toVFormat fills {0} with the column name. This name comes from O2.OfName for
                // thatthuchenhlech, and the same expression names its placeholder and its bound
                // parameter below.
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", OTH.Common.O2.OfName<OTH.Entity.current.thuchi>(OTH.Entity.currentObj.thuchi, x=>x.thatthuchenhlech));
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "taikhoanthue");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "thucthu_dichvunt");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "lydo_dichvunt");

                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "nguonkhac");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "thucthu_pay");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "pay_payid");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "pay_qrid");
                
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "hddt_thaythe");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "cccd");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0}, ", "qhns");

                // Last column, so it has no trailing comma before the closing parenthesis.
                sql += "           thucthu_tienich "; // Thu tien ich
                sql += "           ) ";
                // Every placeholder must have a parameter of the same name added to comnd below.
                sql += " VALUES    (";
                sql += "           :soct, :loai, :khct, :ngayct, :quyen, :sobl, "; //6
                sql += "           :mabn, :makb, :madt, :noitru, :madv, :maphong, "; //6
                sql += "           :lydo, :nguoigiao, :nguoinhan, :tongtien, :ptthu, :thucthu, :thucthuct, :psmato, :psdabaocao, "; //9
                sql += "           :taikhoan, :tenmay, :thangkt, :namkt, :xoa, :diachi, :masothue, :tendonvibn, :phienban,"; //9
                sql += "           :miengiam, :thatthu, :tuoi, :dvttuoi, :psptthu, :psvanchuyen, :dain, :thucthubh, :thucthutp, "; //9
                sql += "           :thuesuat, :loaibldv, :tachhd, :ptthu_bh2, :thucthubh_bh2, :psvanchuyen_bh2, :solanin, "; //7
                sql += "           :mienchitra, :mienchitra_bh2, :nhathuoc, :lydo_thuong, :lydo_dichvu,:tachhd_ps,"; //6
                sql += "           :thucthu_thuong, :thucthu_dichvu, :hinhthucthanhtoan, :mgdongchitracls, :thucthu_dongchitracls, "; //5
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", OTH.Common.O2.OfName<OTH.Entity.current.thuchi>(OTH.Entity.currentObj.thuchi, x => x.thatthuchenhlech));
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "taikhoanthue");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "thucthu_dichvunt");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "lydo_dichvunt");

                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "nguonkhac");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "thucthu_pay");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "pay_payid");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "pay_qrid");

                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "hddt_thaythe");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "cccd");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           :{0}, ", "qhns");

                sql += "           :thucthu_tienich "; // Thu tien ich
                sql += "           ) ";
                #endregion
            }
            else if (Enum.GetName(cphibenhnhan.V_frmStatus.GetType(), cphibenhnhan.V_frmStatus).ToUpper().Contains("CHINH"))
            {
                // UPDATE path: it leaves loai, ngayct, mabn, makb, madt, noitru, madv, maphong,
                // thangkt, namkt, xoa, loaibldv and pay_qrid as stored.
                sql = "";
                #region Update data
                sql += " UPDATE    current.thuchi ";
                sql += " SET       quyen = :quyen, khct = :khct, sobl = :sobl, ";
                sql += "           lydo = :lydo, nguoigiao = :nguoigiao, nguoinhan = :nguoinhan, ";
                sql += "           tongtien = :tongtien, ptthu = :ptthu, thucthu = :thucthu, thucthuct = :thucthuct, psmato = :psmato, psdabaocao = :psdabaocao, ";
                sql += "           taikhoan = :taikhoan, tenmay = :tenmay, ";
                sql += "           diachi = :diachi, masothue = :masothue, tendonvibn = :tendonvibn, phienban = :phienban, ";
                sql += "           miengiam = :miengiam, thatthu = :thatthu, ";
                sql += "           tuoi = :tuoi, dvttuoi = :dvttuoi, psptthu = :psptthu, psvanchuyen = :psvanchuyen, dain = :dain, ";
                sql += "           thucthubh = :thucthubh, thucthutp = :thucthutp, thuesuat = :thuesuat, tachhd = :tachhd, ";
                sql += "           ptthu_bh2 = :ptthu_bh2, thucthubh_bh2 = :thucthubh_bh2, psvanchuyen_bh2 = :psvanchuyen_bh2, ";
                // solanin is incremented from its stored value, cast to numeric, rather than taken
                // from the entity. For example, a stored 2 becomes 3 on each update.
                sql += "           solanin = ((solanin::numeric)+1), mienchitra = :mienchitra, mienchitra_bh2 = :mienchitra_bh2,  ";
                sql += "           nhathuoc = :nhathuoc, lydo_thuong =:lydo_thuong, lydo_dichvu =:lydo_dichvu, tachhd_ps=:tachhd_ps, ";
                sql += "           thucthu_thuong = :thucthu_thuong, thucthu_dichvu = :thucthu_dichvu, hinhthucthanhtoan = :hinhthucthanhtoan, ";
                sql += "           mgdongchitracls=:mgdongchitracls, thucthu_dongchitracls = :thucthu_dongchitracls, ";
                // Same column-name expression as the insert, here used as both the column and its
                // placeholder.
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", OTH.Common.O2.OfName<OTH.Entity.current.thuchi>(OTH.Entity.currentObj.thuchi, x => x.thatthuchenhlech));
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "taikhoanthue");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "thucthu_dichvunt");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "lydo_dichvunt");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "nguonkhac");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "thucthu_pay");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "pay_payid");

                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "hddt_thaythe");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "cccd");
                sql += OTH.Common.ClsExtensionMethods.toVFormat("           {0} = :{0}, ", "qhns");

                sql += "           thucthu_tienich = :thucthu_tienich "; // Thu tien ich
                // The row is located by soct, makb, mabn, loai and thangkt. Each of these is bound
                // from the same values the insert uses.
                sql += " WHERE     soct = :soct ";
                sql += "   AND     makb = :makb ";
                sql += "   AND     mabn = :mabn ";
                sql += "   AND     loai = :loai";
                sql += "   AND     thangkt = :thangkt;";
                #endregion
            }

            // One parameter set serves both statements, because Npgsql matches parameters to
            // placeholders by name.
            NpgsqlCommand comnd = new NpgsqlCommand(sql, conn);
            comnd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoCT;
            comnd.Parameters.Add(new NpgsqlParameter("loai", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Loai;
            comnd.Parameters.Add(new NpgsqlParameter("khct", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.KHCT;
            // ngayct comes from GetDateTimeSys, not from ChungTuV2. The UPDATE never sets it, so
            // it keeps the time of the original insert.
            comnd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlDbType.Timestamp)).Value = this.GetDateTimeSys();
            comnd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Quyen;
            comnd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.SoBL;
            comnd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.Mabn;
            // The makb column holds Makb for outpatients and Maba in every other mode. The same
            // choice decides which row the UPDATE's WHERE matches.
            comnd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.NgoaiTru ? cphibenhnhan.Makb : cphibenhnhan.Maba;
            comnd.Parameters.Add(new NpgsqlParameter("madt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDT;
            // Only NoiTru stores 1; outpatient and Tatca both store 0.
            comnd.Parameters.Add(new NpgsqlParameter("noitru", NpgsqlDbType.Numeric)).Value = cphibenhnhan.V_frm == (int)CPhiBenhNhan.e_V_frmNT.NoiTru ? 1 : 0;
            comnd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaDV;
            comnd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaPhong;
            comnd.Parameters.Add(new NpgsqlParameter("lydo", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.LyDo;
            comnd.Parameters.Add(new NpgsqlParameter("nguoigiao", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NguoiGiao;
            comnd.Parameters.Add(new NpgsqlParameter("nguoinhan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NguoiNhan;
            comnd.Parameters.Add(new NpgsqlParameter("tongtien", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.TongTien;
            comnd.Parameters.Add(new NpgsqlParameter("ptthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PTThu;
            comnd.Parameters.Add(new NpgsqlParameter("thucthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu;
            comnd.Parameters.Add(new NpgsqlParameter("thucthuct", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuCT;
            comnd.Parameters.Add(new NpgsqlParameter("psmato", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PSMaTo;
            comnd.Parameters.Add(new NpgsqlParameter("psdabaocao", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PSDaBaoCao;
            comnd.Parameters.Add(new NpgsqlParameter("taikhoan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TaiKhoan;
            comnd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TenMay;
            comnd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.ThangKT;
            comnd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.NamKT;
            comnd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Xoa;
            comnd.Parameters.Add(new NpgsqlParameter("diachi", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.DiaChi;
            comnd.Parameters.Add(new NpgsqlParameter("masothue", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.MaSoThue;
            comnd.Parameters.Add(new NpgsqlParameter("tendonvibn", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TenDonViBN;
            comnd.Parameters.Add(new NpgsqlParameter("phienban", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.PhienBan;
            comnd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.MienGiam;
            comnd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThatThu;
            // Ages above 1000 are stored as 0. For example, 1200 is stored as 0, while 1000 is
            // kept as 1000.
            comnd.Parameters.Add(new NpgsqlParameter("tuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Tuoi > 1000 ? 0 : cphibenhnhan.ChungTuV2.Tuoi;
            comnd.Parameters.Add(new NpgsqlParameter("dvttuoi", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DVTTuoi;
            comnd.Parameters.Add(new NpgsqlParameter("psptthu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSPTThu;
            comnd.Parameters.Add(new NpgsqlParameter("psvanchuyen", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSVanChuyen;
            comnd.Parameters.Add(new NpgsqlParameter("dain", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.DaIn;
            comnd.Parameters.Add(new NpgsqlParameter("thucthubh", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuBH;
            comnd.Parameters.Add(new NpgsqlParameter("thucthutp", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuTP;
            comnd.Parameters.Add(new NpgsqlParameter("thuesuat", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThueSuat;
            comnd.Parameters.Add(new NpgsqlParameter("loaibldv", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.LoaiBLDV;
            comnd.Parameters.Add(new NpgsqlParameter("tachhd", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.TachHD;
            comnd.Parameters.Add(new NpgsqlParameter("ptthu_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Ptthu_BH2;
            comnd.Parameters.Add(new NpgsqlParameter("thucthubh_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThuBH_BH2;
            comnd.Parameters.Add(new NpgsqlParameter("psvanchuyen_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.PSVanChuyen_BH2;
            comnd.Parameters.Add(new NpgsqlParameter("solanin", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.SoLanIn;
            comnd.Parameters.Add(new NpgsqlParameter("mienchitra", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.MienChiTra;
            comnd.Parameters.Add(new NpgsqlParameter("mienchitra_bh2", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.MienChiTra_BH2;
            comnd.Parameters.Add(new NpgsqlParameter("nhathuoc", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.NhaThuoc;
            comnd.Parameters.Add(new NpgsqlParameter("lydo_thuong", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.LyDo_Thuong;
            comnd.Parameters.Add(new NpgsqlParameter("lydo_dichvu", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.LyDo_DichVu;
            comnd.Parameters.Add(new NpgsqlParameter("tachhd_ps", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.TachHD_PS;
            comnd.Parameters.Add(new NpgsqlParameter("thucthu_thuong", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu_Thuong;
            comnd.Parameters.Add(new NpgsqlParameter("thucthu_dichvu", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu_DichVu;
            comnd.Parameters.Add(new NpgsqlParameter("hinhthucthanhtoan", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.HinhThucThanhToan;
            comnd.Parameters.Add(new NpgsqlParameter("mgdongchitracls", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.MGDongChiTraCLS;
            comnd.Parameters.Add(new NpgsqlParameter("thucthu_dongchitracls", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu_DongChiTraCLS;

            // The parameter name is built with the same O2.OfName call as the column text, so it
            // always matches its :placeholder.
            comnd.Parameters.Add(new NpgsqlParameter(OTH.Common.O2.OfName<OTH.Entity.current.thuchi>(OTH.Entity.currentObj.thuchi, x => x.thatthuchenhlech), NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThatThuChenhLech;
            comnd.Parameters.Add(new NpgsqlParameter("taikhoanthue", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Taikhoanthue;
            comnd.Parameters.Add(new NpgsqlParameter("thucthu_dichvunt", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu_DichVuNT;
            comnd.Parameters.Add(new NpgsqlParameter("lydo_dichvunt", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.LyDo_DichVuNT;
            comnd.Parameters.Add(new NpgsqlParameter("nguonkhac", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Nguonkhac;
            comnd.Parameters.Add(new NpgsqlParameter("thucthu_pay", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu_Pay;
            comnd.Parameters.Add(new NpgsqlParameter("pay_payid", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Pay_payid;
            comnd.Parameters.Add(new NpgsqlParameter("pay_qrid", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.Pay_qrid;

            comnd.Parameters.Add(new NpgsqlParameter("hddt_thaythe", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.Hddt_thaythe;
            comnd.Parameters.Add(new NpgsqlParameter("cccd", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.CCCD;
            comnd.Parameters.Add(new NpgsqlParameter("qhns", NpgsqlDbType.Varchar)).Value = cphibenhnhan.ChungTuV2.QHNS;
            // Parameter for the last column, which closes both statement forms.
            comnd.Parameters.Add(new NpgsqlParameter("thucthu_tienich", NpgsqlDbType.Numeric)).Value = cphibenhnhan.ChungTuV2.ThucThu_TienIch; // Thu tien ich

            // Binding the caller's transaction ties this write to the caller's commit or rollback.
            comnd.Transaction = trans;
            try
            {
                comnd.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                // The exception is passed to CommonMethod.LogException together with the calling
                // method, taken from a new StackFrame, and the entity. Whatever it returns is then
                // thrown.
                throw CommonMethod.LogException(Ex, new StackFrame().GetMethod(), entity);
            }
        }        
    }
}
