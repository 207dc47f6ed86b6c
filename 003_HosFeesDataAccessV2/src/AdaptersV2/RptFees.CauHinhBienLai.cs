/*
 * Reads and rewrites receipt and invoice layout strings and a few fee settings kept in PostgreSQL
 * tables. A layout string is a run of dot-separated entries such as "pHoTen(False,0,0)". The two
 * CapNhat_ methods add missing entries to a layout string. They do this only when it has pHoTen
 * but lacks pTTCoDinh2, then write it back. The BLHD read and update pair chooses between a
 * per-machine row in current.cauhinhmay and a row in current.system, using the htThamSo value
 * "inbienlaitheomay". Most methods reuse the shared sql, cmd and rptFees fields, and methods
 * taking an IEntity cast it into rptFees before using it.
 */
using System;
using System.Text.RegularExpressions;
using LibraryApp;
using Npgsql;
using NpgsqlTypes;
using HosFees.DataAccessV2;
using OTH.XForms;
using HosFees.DataAccess;

namespace HosFees.DataAccessV2.AdaptersV2
{
    public partial class RptFees
    {
        #region Constructor
        #endregion

        #region Method for interface

        #endregion

        #region Method: Các hàm phụ trợ dùng chung

        /// <summary>
        /// Reads diengiai from the current.system row named pCauHinh; a missing row or a null value
        /// becomes "". The string is changed and written back only in the case tested below.
        /// </summary>
        public void CapNhat_CauHinhBienLai(string pCauHinh)
        {
            var sql = "";

            sql = " select diengiai from current.system where tents = :tents  ";
            NpgsqlCommand cmd = new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn);
            cmd.Parameters.Add(new NpgsqlParameter("tents", NpgsqlDbType.Varchar)).Value = pCauHinh ?? "";
            var pChuoi = cmd.ExecuteScalar()?.ToString() ?? "";
            // The upgrade runs once: the first pass always appends pTTCoDinh2, so a later call
            // fails this test and writes nothing. For example, "pHoTen(True,1,2)" gains all eleven
            // entries below, each prefixed with "." so it stays dot-separated.
            if(pChuoi.Contains("pHoTen") && (!pChuoi.Contains("pTTCoDinh2")))
            {
                if(!pChuoi.Contains("pTenDonViBN"))
                {
                    pChuoi += ".pTenDonViBN(False,0,0)";
                }
                if(!pChuoi.Contains("pDiaChiDonViBN"))
                {
                    pChuoi += ".pDiaChiDonViBN(False,0,0)";
                }
                if(!pChuoi.Contains("pMaSoThue"))
                {
                    pChuoi += ".pMaSoThue(False,0,0)";
                }
                if(!pChuoi.Contains("pTTCoDinh3"))
                {
                    pChuoi += ".pTTCoDinh3(False,0,0_)";
                }
                if(!pChuoi.Contains("pTTCoDinh2"))
                {
                    pChuoi += ".pTTCoDinh2(False,0,0_)";
                }
                if(!pChuoi.Contains("pTTCoDinh1"))
                {
                    pChuoi += ".pTTCoDinh1(False,0,0_)";
                }
                if(!pChuoi.Contains("pTienThue"))
                {
                    pChuoi += ".pTienThue(False,0,0)";
                }
                if(!pChuoi.Contains("pThucThuTThue2"))
                {
                    pChuoi += ".pThucThuTThue2(False,0,0)";
                }
                if(!pChuoi.Contains("pThucThuTThue1"))
                {
                    pChuoi += ".pThucThuTThue1(False,0,0)";
                }
                // The test looks for "pThucThuTThue(", so the two longer names above, which also
                // begin with "pThucThuTThue", do not satisfy it and this name is appended on its
                // own when it is missing.
                if(!pChuoi.Contains("pThucThuTThue("))
                {
                    pChuoi += ".pThucThuTThue(False,0,0)";
                }
                if(!pChuoi.Contains("pPTThue"))
                {
                    pChuoi += ".pPTThue(False,0,0)";
                }

                // The update uses the same tents value as the select, so it writes back to the row
                // that was read.
                sql = " update current.system set diengiai = :chuoi where tents = :tents  ";
                cmd = new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn);
                cmd.Parameters.Add(new NpgsqlParameter("chuoi", NpgsqlDbType.Varchar)).Value = pChuoi;
                cmd.Parameters.Add(new NpgsqlParameter("tents", NpgsqlDbType.Varchar)).Value = pCauHinh ?? "";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same upgrade as CapNhat_CauHinhBienLai, but applied to the column named pCauHinh in this
        /// machine's FEES row of current.cauhinhmay. That row is matched on pTenMay and on the
        /// Windows machine name.
        /// </summary>
        public void CapNhat_CauHinhBienLaiTheoMay(string pCauHinh, string pTenMay)
        {
            var sql = "";

            // The column name is spliced into the SQL text because identifiers cannot be bound as
            // parameters. The pattern therefore allows only a letter or underscore followed by
            // letters, digits or underscores. Null becomes "" and is rejected with
            // ArgumentException.
            if (!Regex.IsMatch(pCauHinh ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                throw new ArgumentException("pCauHinh");
            }

            // tenmay is compared exactly here, while GetCauHinhBLHD compares upper(tenmay). Only
            // tenmayw is matched case-insensitively, against the upper-cased machine name. If
            // several rows match, ExecuteScalar returns the first row's value.
            sql = " select " + pCauHinh + " from current.cauhinhmay  where tenmay = :tenmay and upper(tenmayw) = :tenmayw    and upper(module) = 'FEES'  ";
            NpgsqlCommand cmd = new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn);
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = pTenMay ?? "";
            cmd.Parameters.Add(new NpgsqlParameter("tenmayw", NpgsqlDbType.Varchar)).Value = Environment.MachineName.ToUpper();
            var pChuoi = cmd.ExecuteScalar()?.ToString() ?? "";
            // Same run-once rule as in CapNhat_CauHinhBienLai: a string that already has
            // pTTCoDinh2 is left untouched.
            if (pChuoi.Contains("pHoTen") && (!pChuoi.Contains("pTTCoDinh2")))
            {
                if (!pChuoi.Contains("pTenDonViBN"))
                {
                    pChuoi += ".pTenDonViBN(False,0,0)";
                }
                if (!pChuoi.Contains("pDiaChiDonViBN"))
                {
                    pChuoi += ".pDiaChiDonViBN(False,0,0)";
                }
                if (!pChuoi.Contains("pMaSoThue"))
                {
                    pChuoi += ".pMaSoThue(False,0,0)";
                }
                if (!pChuoi.Contains("pTTCoDinh3"))
                {
                    pChuoi += ".pTTCoDinh3(False,0,0_)";
                }
                if (!pChuoi.Contains("pTTCoDinh2"))
                {
                    pChuoi += ".pTTCoDinh2(False,0,0_)";
                }
                if (!pChuoi.Contains("pTTCoDinh1"))
                {
                    pChuoi += ".pTTCoDinh1(False,0,0_)";
                }
                if (!pChuoi.Contains("pTienThue"))
                {
                    pChuoi += ".pTienThue(False,0,0)";
                }
                if (!pChuoi.Contains("pThucThuTThue2"))
                {
                    pChuoi += ".pThucThuTThue2(False,0,0)";
                }
                if (!pChuoi.Contains("pThucThuTThue1"))
                {
                    pChuoi += ".pThucThuTThue1(False,0,0)";
                }
                if (!pChuoi.Contains("pThucThuTThue("))
                {
                    pChuoi += ".pThucThuTThue(False,0,0)";
                }
                if (!pChuoi.Contains("pPTThue"))
                {
                    pChuoi += ".pPTThue(False,0,0)";
                }

                // The update repeats the select's filters, so every matching row receives the
                // upgraded string.
                sql = " update current.cauhinhmay set " + pCauHinh + " = :chuoi  where tenmay = :tenmay and upper(tenmayw) = :tenmayw    and upper(module) = 'FEES'  ";
                cmd = new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn);
                cmd.Parameters.Add(new NpgsqlParameter("chuoi", NpgsqlDbType.Varchar)).Value = pChuoi;
                cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = pTenMay ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("tenmayw", NpgsqlDbType.Varchar)).Value = Environment.MachineName.ToUpper();
                cmd.ExecuteNonQuery();
            }
        }
              
        /// <summary>
        /// Returns the payment percentage for the hospital class held in htThamSo["hangbv"]. If no
        /// current.dmloaibv row matches, or the value is null, the result is 100. For example, a
        /// stored "80" returns 80 and no row returns 100.
        /// </summary>
        public decimal GetPtthanhtoan(IEntity entity)
        {
            // A direct cast, so an entity that is not an RptFees throws InvalidCastException.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            decimal ptBH;
            ptBH = 0;
            sql = "";
            sql += " SELECT ptthanhtoan ";
            sql += " FROM current.dmloaibv ";
            sql += " WHERE dmloaibv.maloai = :maloai ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add("maloai", NpgsqlDbType.Varchar).Value = rptFees.htThamSo["hangbv"]?.ToString() ?? "";
            var sPtthanhtoan = cmd.ExecuteScalar()?.ToString() ?? "";

            if (sPtthanhtoan == "") ptBH = 100;
            else ptBH = Ctrl.Number.ToDecimal(sPtthanhtoan);

            return ptBH;
        }
        #region Method: Cap nhat tab he thong

        /// <summary>
        /// Stores the new exchange rate in the system row named 'tygia'. The same command also
        /// appends the journal SQL from rptCondition, so both statements are sent together.
        /// </summary>
        public void CapNhatTYGIA(IEntity entity, decimal pTyGia)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            sql = "";
            sql += " UPDATE    current.system ";
            sql += " SET       giatri = :giatri ";
            sql += " WHERE     tents = 'tygia'; ";

            // TacVuNK and NoiDungNK are set before GetSQLNhatKy is read on the next statement.
            rptFees.rptCondition.TacVuNK    = "Cập nhật tỷ giá";            
            // GetThamSo reads the old rate before the update runs, so the message shows old->new.
            // With "###,###", 23500 prints as "23,500" and 0 prints as an empty string.
            rptFees.rptCondition.NoiDungNK  = "Tỷ giá [" + Ctrl.Number.ToDecimal(GetThamSo("tygia")).ToString("###,###") + "->" + pTyGia.ToString("###,###") + "]";
            
            sql += rptFees.rptCondition.GetSQLNhatKy;

            cmd = new NpgsqlCommand(sql, conn);
            // giatri is a varchar column, so the decimal is stored as its culture-formatted
            // string.
            cmd.Parameters.Add("giatri", NpgsqlDbType.Varchar).Value = pTyGia.ToString();

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns true when a current.thuchi row matches all five keys and its psdabaocao is null
        /// or '0'. The selected COALESCE value is then '0', which is never empty, so any such row
        /// yields true. Rows with another psdabaocao are filtered out and give false.
        /// </summary>
        public bool CheckTTPhiDaBC(string pSoCT, string pMaBN, string pMaKB, string pLoaiCT, DateTime pNgayCT)
        {
            sql = "";
            sql += " SELECT        COALESCE(tc.psdabaocao,'0') as psdabaocao ";
            sql += " FROM          current.thuchi tc ";
            sql += " WHERE             tc.soct = :soct ";
            sql += "   AND             tc.mabn = :mabn ";
            sql += "   AND             tc.makb = :makb ";
            sql += "   AND             tc.loai = :loaict ";
            // Only the date part of ngayct is compared, and the Date-typed parameter also drops
            // any time in pNgayCT.
            sql += "   AND             tc.ngayct::date = :ngayct ";
            sql += "   AND             COALESCE(tc.psdabaocao,'0') = '0' ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("soct", NpgsqlDbType.Varchar)).Value = pSoCT;
            cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = pMaBN;
            cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = pMaKB;
            cmd.Parameters.Add(new NpgsqlParameter("loaict", NpgsqlDbType.Varchar)).Value = pLoaiCT;
            cmd.Parameters.Add(new NpgsqlParameter("ngayct", NpgsqlDbType.Date)).Value = pNgayCT;

            if ((cmd.ExecuteScalar()?.ToString() ?? "") != "") return true;
            else return false;
        }

        /// <summary>
        /// Returns true when a receipt book with this kyhieu and quyen has a tuso..denso range that
        /// contains the receipt number.
        /// </summary>
        public bool CheckBLaiSoBL(string pKyHieu, string pQuyen, string pSoBL)
        {
            bool trongQuyen = false;
            sql = "";
            sql += " SELECT        quyen.quyen ";
            sql += " FROM          current.dmquyenbl AS quyen ";
            sql += " WHERE             quyen.kyhieu = :kyhieu ";
            sql += "   AND             quyen.quyen = :quyen ";
            // tuso and denso are cast to float8 so the numbers compare numerically rather than as
            // text. For example, tuso '1', denso '50' and pSoBL "7" give 1 <= 7 <= 50, which is
            // true.
            sql += "   AND             quyen.tuso::float8 <= :sobl ";
            sql += "   AND             quyen.denso::float8 >= :sobl ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlDbType.Varchar)).Value = pKyHieu;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = pQuyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Numeric)).Value = Ctrl.Number.ToDecimal(pSoBL);
            try
            {
                if ((cmd.ExecuteScalar()?.ToString() ?? "") != "") trongQuyen = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return trongQuyen;
        }

        /// <summary>
        /// Returns true when a current.thuchi row already uses this symbol, book and number. sobl
        /// is compared as text here, so "007" and "7" do not match. The local sql hides the shared
        /// field, but cmd is still the shared one.
        /// </summary>
        public bool CheckBLaiSoBLDaDung(string pKyHieu, string pQuyen, string pSoBL)
        {
            var sql = "";
            sql += " SELECT        tc.quyen ";
            sql += " FROM          current.thuchi AS tc ";
            sql += " WHERE             tc.khct = :kyhieu ";
            sql += "   AND             tc.quyen = :quyen ";
            sql += "   AND             tc.sobl = :sobl ";
            // Unless the setting is exactly "0" (a missing setting counts as ""), rows with a
            // nonzero xoa are skipped. Numbers on those deleted rows then count as free. With "0",
            // deleted rows still count as used.
            if((htThamSo["sudunglai_sobl_sohd"]?.ToString() ?? "") != "0")
            {
                sql += "   AND             COALESCE(tc.xoa,0) = 0 ";
            }
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("kyhieu", NpgsqlDbType.Varchar)).Value = pKyHieu;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlDbType.Varchar)).Value = pQuyen;
            cmd.Parameters.Add(new NpgsqlParameter("sobl", NpgsqlDbType.Varchar)).Value = pSoBL;

            if ((cmd.ExecuteScalar()?.ToString() ?? "") != "") return true;
            else return false;
        }

        /// <summary>
        /// Returns a normalised layout string. Per-machine mode reads the column named pCauHinhBLHD
        /// from this machine's FEES row; otherwise it reads diengiai from the system row named
        /// pCauHinhBLHD. An empty or missing value returns "".
        /// </summary>
        public string GetCauHinhBLHD(IEntity entity, string pCauHinhBLHD)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            string sCauHinh = "";
            if((rptFees.htThamSo["inbienlaitheomay"]?.ToString() ?? "") == "1")
            {
                // The column name is placed into the SQL text, so the same identifier pattern as
                // CapNhat_CauHinhBienLaiTheoMay guards it.
                if (!Regex.IsMatch(pCauHinhBLHD ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    throw new ArgumentException("pCauHinhBLHD");
                }

                sql = "";
                sql = sql + " SELECT DISTINCT COALESCE(" + pCauHinhBLHD + ",'') FROM current.cauhinhmay ";
                sql = sql + " WHERE upper(tenmay) = :tenmay";
                sql = sql + "   AND upper(tenmayw) = :tenmayw";
                sql += "   AND upper(module) = 'FEES' ";

                cmd = new NpgsqlCommand(sql, conn);
                // Both sides are upper-cased, so this machine-name match ignores case.
                cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.TenMay.ToUpper();
                cmd.Parameters.Add(new NpgsqlParameter("tenmayw", NpgsqlDbType.Varchar)).Value = Environment.MachineName.ToUpper();
            }
            else
            {
                sql = "";
                sql += " SELECT diengiai ";
                sql += " FROM      current.system ";
                sql = sql + " WHERE     upper(tents) = upper(:tents) ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("tents", NpgsqlDbType.Varchar)).Value = pCauHinhBLHD ?? "";
            }

            sCauHinh = cmd.ExecuteScalar()?.ToString() ?? "";

            // pHTTT is appended only to a non-empty string, so "" stays "".
            if ((sCauHinh != "") && (!sCauHinh.Contains("pHTTT")))
            {
                sCauHinh = sCauHinh + ".pHTTT(False,0,0_)";
            }

            if (sCauHinh.Length > 0)
            {
                // Rejoins entries written without a separator: "a(1)pB(2)" becomes "a(1).pB(2)". A
                // single trailing "." is then dropped, so "pHoTen(True,0,0)." loses its final dot.
                sCauHinh = sCauHinh.Replace(")p", ").p");
                if (sCauHinh[sCauHinh.Length - 1] == '.')
                {
                    sCauHinh = sCauHinh.Remove(sCauHinh.Length - 1, 1);
                }
            }

            // Renames entries to the names the rest of this code looks for. These are plain
            // substring replacements, so they apply wherever the text appears.
            sCauHinh = sCauHinh.Replace("pMST", "pMaSoThue");
            sCauHinh = sCauHinh.Replace("pTenDVChungTu", "pTenDV");
            sCauHinh = sCauHinh.Replace("pDVTinh", "pDVT");
            return sCauHinh;
        }

        /// <summary>
        /// Writes pCauHinh back to the store GetCauHinhBLHD reads from, chosen by the same
        /// "inbienlaitheomay" setting. Here the column or row name is fixed by BienLai.LoaiBL:
        /// cauhinhbienlai for receipts and cauhinhhoadon for invoices. The string is stored as
        /// given, without the normalisation GetCauHinhBLHD applies.
        /// </summary>
        public void CapNhatCauHinhBLHD(IEntity entity, string pCauHinh)
        {
            rptFees = (HosFees.DataAccessV2.RptFees)entity;

            if((rptFees.htThamSo["inbienlaitheomay"]?.ToString() ?? "") == "1")
            {
                sql = "";
                sql += " UPDATE    current.cauhinhmay ";

                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                {
                    sql = sql + " SET       cauhinhbienlai = :cauhinh ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sql = sql + " SET       cauhinhhoadon = :cauhinh ";
                }

                sql = sql + " WHERE upper(tenmay) = :tenmay";
                sql = sql + "   AND upper(tenmayw) = :tenmayw";
                sql += "   AND upper(module) = 'FEES' ";

                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlDbType.Varchar)).Value = rptFees.rptCondition.TenMay.ToUpper();
                cmd.Parameters.Add(new NpgsqlParameter("tenmayw", NpgsqlDbType.Varchar)).Value = Environment.MachineName.ToUpper();
            }
            else
            {
                sql = "";
                sql += " UPDATE    current.system  ";
                sql = sql + " SET       diengiai = :cauhinh ";

                if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.BienLai)
                {
                    sql += " WHERE     upper(tents) = upper('cauhinhbienlai') ";
                }
                else if (rptFees.BienLai.LoaiBL == BienLai.v_LoaiBL.HoaDon)
                {
                    sql += " WHERE     upper(tents) = upper('cauhinhhoadon') ";
                }

                cmd = new NpgsqlCommand(sql, conn);
            }

            // Both branches use :cauhinh, so it is bound once after the branch. Only the
            // per-machine branch also binds tenmay and tenmayw.
            cmd.Parameters.Add(new NpgsqlParameter("cauhinh", NpgsqlDbType.Varchar)).Value = pCauHinh ?? "";
            cmd.ExecuteNonQuery();
        }

        #endregion
        #endregion
    }
}
