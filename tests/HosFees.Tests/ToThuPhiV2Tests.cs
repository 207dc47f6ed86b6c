/*
 * Drives HosFees.BusinessLogicV2.ToThuPhi through a team's life: adding, editing and deleting a
 * team, then numbering, saving, listing and deleting its reports. The fields of DMToThuPhi and
 * BCToThuPhi act as parameters of the next bl call, so a value set for one call is still there for
 * the following ones. A saved report takes the thuchi lines named in arrSoCT out of the list
 * GetBaoCaoQuy returns for an empty report number, and its remaining balance becomes the team's
 * opening fund.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Fee-collection teams and their reports through HosFees.BusinessLogicV2.ToThuPhi.</summary>
    public class ToThuPhiV2Tests
    {
        /// <summary>
        /// Each test starts from empty team, report, line, counter and log tables; the staff row
        /// lets listings show account thungan as Nguyen Van An.
        /// </summary>
        public ToThuPhiV2Tests()
        {
            Db.Exec(@"TRUNCATE current.psdmtothuphi, current.pstothuphi, current.thuchi, current.capsoct, current.nhatky, current.dmnhanvien;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');");
        }

        /// <summary>
        /// Joins account, machine and text of the nhatky entry written for the given tacvu.
        /// </summary>
        static string Log(string tacvu) => (string)Db.Scalar("SELECT taikhoan || '|' || tenmay || '|' || noidung FROM current.nhatky WHERE tacvu = @p0", tacvu);

        [Fact]
        public void TeamAndQuarterlyReportLifeCycle()
        {
            HosFees.BusinessLogicV2.ToThuPhi bl = new HosFees.BusinessLogicV2.ToThuPhi();
            HosFees.DataAccessV2.ToThuPhi to = bl.DMToThuPhi;
            to.TTPMaTo = "t1"; to.TTPDienGiai = "To 1"; to.TTPQuyDauKy = 500000; to.TaiKhoanLV = "thungan"; to.TenMay = "MAY1";
            // The team is added as "t1" but looked up as "T1": ExitsMaTo finds it, while the log
            // keeps the code as typed.
            Assert.False(bl.ExitsMaTo("T1"));
            bl.ThemDMToThuPhi();
            Assert.True(bl.ExitsMaTo("T1"));
            Assert.Equal("thungan|MAY1|Mã tổ thu phí [t1] - To 1", Log("Thêm tổ thu phí"));

            // The *Chinh fields hold the stored description and fund, the plain fields the new
            // ones.
            to.TTPMaTo = "T1"; to.TTPDienGiaiChinh = "To 1"; to.TTPQuyDauKyChinh = 500000; to.TTPDienGiai = "To mot"; to.TTPQuyDauKy = 600000;
            bl.CapNhatDMToThuPhi();
            DataRow dm = bl.GetDMToThuPhi().Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "T1", "To mot", 600000m }, new[] { dm["mato"], dm["diengiai"], dm["quydauky"] });
            Assert.StartsWith("thungan|MAY1|Mã tổ thu phí [T1]", Log("Chỉnh tổ thu phí"));
            Assert.Equal(600000m, bl.GetQuyDauKy("T1"));

            // Only PT1 and PC1 are unreported live lines; PT2 already belongs to BC9 and PT3 is
            // deleted (xoa 1), so both stay out of the list.
            Db.Exec(@"INSERT INTO current.thuchi (soct, mabn, makb, loai, sobl, quyen, khct, ngayct, thucthu, thucthuct, taikhoan, xoa, psmato, psdabaocao) VALUES
                ('PT1','BN1','KB1','pt','0000001','Q01','AA','2026-03-02',100000,0,'thungan',0,'T1','0'),
                ('PC1','BN2','KB2','pc','0000002','Q01','AA','2026-03-02',20000,0,'thungan',0,'T1','0'),
                ('PT2','BN3','KB3','pt','0000003','Q01','AA','2026-03-02',7,0,'thungan',0,'T1','BC9'),
                ('PT3','BN4','KB4','pt','0000004','Q01','AA','2026-03-02',8,0,'thungan',1,'T1','0')");
            DataTable chua = bl.GetBaoCaoQuy("T1", "");
            Assert.Equal(new[] { "PT1", "PC1" }, chua.Rows.Cast<DataRow>().Select(r => (string)r["soct"]).ToArray());
            // A receipt fills thu and leaves chi null, quyenbl joins book and symbol as "Q01-AA",
            // and taikhoan becomes the staff name.
            Assert.Equal(new object[] { 100000m, DBNull.Value, "Q01-AA", "Nguyen Van An" }, new[] { chua.Rows[0]["thu"], chua.Rows[0]["chi"], chua.Rows[0]["quyenbl"], chua.Rows[0]["taikhoan"] });
            Assert.Equal("Tạm ứng & Hoàn ứng", chua.Rows[1]["quyenbl"]);

            string soct = (string)bl.GenerateSoHD("03", "2026", "T1", "ttp", "ttp");
            // Team code, a five-digit counter and the month: T1.00001/03 for the first March
            // report.
            Assert.Equal("T1.00001/03", soct);
            HosFees.DataAccessV2.BCToThuPhi bc = bl.BCToThuPhi;
            bc.TTPSoCT = soct; bc.TTPMaTo = "T1"; bc.TTPThangKT = "03"; bc.TTPNamKT = "2026"; bc.TTPTaiKhoanLap = "thungan";
            // The balance follows from the fund: 600000 + 100000 − 20000 = 680000 for TTPTongCon.
            bc.TTPQuyDauKy = 600000; bc.TTPTongThucThu = 100000; bc.TTPTongChi = 20000; bc.TTPTongNop = 1500000; bc.TTPTongCon = 680000;
            bc.TaiKhoanLV = "thungan"; bc.TenMay = "MAY1";
            // One quoted arrsoct value per listed line, comma-separated; the next test shows one
            // such value as 'PT1BN1KB1'.
            bc.arrSoCT = string.Join(",", chua.Rows.Cast<DataRow>().Select(r => "'" + r["arrsoct"] + "'"));
            bl.ThemBCToThuPhi();
            Assert.Equal(new[] { "PT1", "PC1" }, bl.GetBaoCaoQuy("T1", soct).Rows.Cast<DataRow>().Select(r => (string)r["soct"]).ToArray());
            Assert.Empty(bl.GetBaoCaoQuy("T1", "").Rows);
            Assert.Equal("thungan|MAY1|Mã tổ thu phí [T1]. Số CT [T1.00001/03]. Số tiền nộp [1,500,000]", Log("Lập báo cáo tổ thu phí"));
            // Saving moved the March counter, so the next number is 00002, and the opening fund is
            // now the report's 680000.
            Assert.Equal("T1.00002/03", bl.GenerateSoHD("03", "2026", "T1", "ttp", "ttp"));
            Assert.Equal(680000m, bl.GetQuyDauKy("T1"));

            bc.TieuChiBC = HosFees.DataAccessV2.BCToThuPhi.v_TieuChiBC.TheoThangLV; bc.ThangLV = "03"; bc.NamLV = "2026";
            DataRow rp = bl.GetCTBaoCaoQuy().Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { soct, "Nguyen Van An", "To mot", 680000m }, new[] { rp["ttpsoct"], rp["ttptaikhoanlap"], rp["ttpdiengiai"], rp["ttptongcon"] });
            // ttpngaylap gets a known day so the TheoNgayLV filter can be checked on both sides:
            // the 31st matches, the 30th does not.
            Db.Exec("UPDATE current.pstothuphi SET ttpngaylap = '2026-03-31 10:00'");
            bc.TieuChiBC = HosFees.DataAccessV2.BCToThuPhi.v_TieuChiBC.TheoNgayLV; bc.NgayLV = new DateTime(2026, 3, 31);
            Assert.Single(bl.GetCTBaoCaoQuy().Rows);
            bc.NgayLV = new DateTime(2026, 3, 30);
            Assert.Empty(bl.GetCTBaoCaoQuy().Rows);
            // NgayLV goes back to the 31st so the empty result after the delete comes from the
            // deletion, not from the day filter.
            bc.NgayLV = new DateTime(2026, 3, 31);

            bl.XoaBCToThuPhi();
            Assert.Empty(bl.GetCTBaoCaoQuy().Rows);
            // PT1 and PC1 return to the unreported list, while PT2 keeps BC9, which this report
            // never claimed.
            Assert.Equal(2, bl.GetBaoCaoQuy("T1", "").Rows.Count);
            Assert.Equal("BC9", Db.Scalar("SELECT psdabaocao FROM current.thuchi WHERE soct = 'PT2'"));
            // A deleted report no longer gives the opening balance.
            Assert.Equal(600000m, bl.GetQuyDauKy("T1"));

            bl.XoaDMToThuPhi();
            Assert.Empty(bl.GetDMToThuPhi().Rows);
            // A deleted team's code stays taken.
            Assert.True(bl.ExitsMaTo("T1"));
        }

        [Fact]
        public void SecondReportAdvancesTheCounterAndLeavesClaimedLines()
        {
            // Team T2 starts with fund 100, its line PT1 is already claimed by R1, and its March
            // counter stands at 7.
            Db.Exec(@"INSERT INTO current.psdmtothuphi VALUES ('T2', 100, 'To 2', 0);
                INSERT INTO current.thuchi (soct, mabn, makb, loai, thucthu, xoa, psmato, psdabaocao) VALUES ('PT1','BN1','KB1','pt',5,0,'T2','R1');
                INSERT INTO current.capsoct (stt, loaixn, tenmay, thangkt, namkt, maloai) VALUES (7,'ttp','T2','03','2026','ttp')");
            HosFees.BusinessLogicV2.ToThuPhi bl = new HosFees.BusinessLogicV2.ToThuPhi();
            Assert.Equal(100m, bl.GetQuyDauKy("T2"));
            Assert.Equal(0m, bl.GetQuyDauKy("XX"));
            HosFees.DataAccessV2.BCToThuPhi bc = bl.BCToThuPhi;
            bc.TTPMaTo = "T2"; bc.TTPThangKT = "04"; bc.TTPNamKT = "2026";
            bc.TTPSoCT = "R2"; bl.ThemBCToThuPhi();
            // R3 names PT1 in arrSoCT although R1 already holds it.
            bc.TTPSoCT = "R3"; bc.arrSoCT = "'PT1BN1KB1'"; bl.ThemBCToThuPhi();
            // Only this month's counter moves; March's stays where it was.
            Assert.Equal(2, Db.Scalar("SELECT stt FROM current.capsoct WHERE tenmay = 'T2' AND thangkt = '04'"));
            Assert.Equal(7, Db.Scalar("SELECT stt FROM current.capsoct WHERE tenmay = 'T2' AND thangkt = '03'"));
            // A line already in a report is not taken over by a later one.
            Assert.Equal("R1", Db.Scalar("SELECT psdabaocao FROM current.thuchi"));
            // count(*) is bigint in PostgreSQL, hence the long literal.
            Assert.Equal(2L, Db.Scalar("SELECT count(*) FROM current.pstothuphi WHERE ttpmato = 'T2' AND ttpxoa = 0"));
        }
    }
}
