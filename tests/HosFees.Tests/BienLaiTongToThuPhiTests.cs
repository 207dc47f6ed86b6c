/*
 * Runs the summary-receipt (BienLaiTong) and fee-collection-team (ToThuPhi) business classes
 * against a live PostgreSQL database through the Db helpers: Exec seeds, Scalar reads one value
 * back, InTrans runs calls in a transaction and Col returns one column as strings. xUnit creates a
 * fresh instance for each test, so the constructor wipes and reseeds the shared tables first, and
 * the tests can run in any order. The BienLaiTong tests list receipts and examination fees that
 * are still free, mark them with a summary receipt, then delete that receipt to release them. The
 * ToThuPhi tests take a team from catalogue entry through receipt assignment, fund report,
 * printing and deletion.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Npgsql;
using Xunit;
using static HosFees.Tests.Db;

namespace HosFees.Tests
{
    /// <summary>Summary receipts (BienLaiTong) and fee-collection teams (ToThuPhi).</summary>
    public class BienLaiTongToThuPhiTests
    {
        /// <summary>
        /// Query day: PT1, PT2 and BLT1 fall on it, but PT3 (dated 2026-03-06) does not.
        /// </summary>
        static readonly DateTime Ngay = new DateTime(2026, 3, 5);

        /// <summary>
        /// Runs before every test. Employee NV1 links account "thungan" to the name "Nguyen Van An"
        /// that the nguoithu and taikhoan columns show. BN1's age 5 with unit 2 is what later reads
        /// "5 Th".
        /// </summary>
        public BienLaiTongToThuPhiTests()
        {
            Db.Exec(@"TRUNCATE current.thuchi, current.chidinhcls, current.dmbenhnhan, current.psdangky, current.dmnhanvien,
                      current.dmcls, current.dmdoituong, current.psdmtothuphi, current.pstothuphi, current.capsoct;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi) VALUES ('BN1','Tran','Binh','Hue'), ('BN2','Le','Chi','Hue');
                INSERT INTO current.psdangky (mabn, makb, tuoi, dvttuoi) VALUES ('BN1','KB1',5,2), ('BN2','KB2',30,1);");
        }

        /// <summary>
        /// Each row tests one filter. PT2 is already printed (dain 1), PT3 is the next day and BLT1
        /// is itself a summary receipt. Among the fees, BH (bhyt 1), the XN01 test and the
        /// zero-amount row are all left out, which leaves BN1's 30000 TP fee and BN2's 40000 KSK
        /// fee.
        /// </summary>
        void SeedBienLaiTong()
        {
            Db.Exec(@"INSERT INTO current.thuchi (soct, mabn, makb, loai, quyen, khct, sobl, ngayct, thangkt, namkt, thucthu, lydo, taikhoan, xoa, dain, noitru, madt, madv) VALUES
                ('PT1','BN1','KB1','pt','Q01','AA','0000002','2026-03-05 09:00','03','2026',100000,'Kham benh','thungan',0,null,0,'BH','K01'),
                ('PT2','BN2','KB2','pt','Q01','AA','0000003','2026-03-05 10:00','03','2026',50000,'Da in','thungan',0,1,0,'BH','K01'),
                ('PT3','BN2','KB2','pt','Q01','AA','0000004','2026-03-06 10:00','03','2026',70000,'Hom sau','thungan',0,0,0,'BH','K01'),
                ('BLT1','','','blt','Q02','BB','0000009','2026-03-05 11:00','03','2026',130000,'Bien lai tong','thungan',0,0,0,null,null);
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('TP','Thu phi',0), ('KSK','Kham suc khoe',4), ('BH','Bao hiem',1);
                INSERT INTO current.dmcls (macls, tencls, maloai, kho) VALUES ('KB01','Cong kham','KB','KB'), ('XN01','Xet nghiem','XN','CLS');
                INSERT INTO current.chidinhcls (mabn, makb, macls, madt, thanhtien, ngaykcb, thangkt, namkt, noitru, xoa, madv) VALUES
                ('BN1','KB1','KB01','TP',30000,'2026-03-05 08:00','03','2026',0,0,'K01'),
                ('BN2','KB2','KB01','KSK',40000,'2026-03-05 08:30','03','2026',0,0,'K01'),
                ('BN2','KB2','KB01','BH',9000,'2026-03-05 08:30','03','2026',0,0,'K01'),
                ('BN2','KB2','XN01','TP',8000,'2026-03-05 08:30','03','2026',0,0,'K01'),
                ('BN1','KB1','KB01','TP',0,'2026-03-05 08:00','03','2026',0,0,'K01');");
        }

        [Fact]
        public void SummaryReceiptGathersMarksAndReleasesItsLines()
        {
            SeedBienLaiTong();
            BienLaiTong bl = new BienLaiTong();
            // Only the undated, unprinted, not yet summed receipt of the day; never a summary receipt itself.
            DataRow pt = bl.GetChungTuBHYT(Ngay, "03", "2026").Tables["thuchi"].Rows.Cast<DataRow>().Single();
            // quyenbl joins book and series as "Q01-AA", and chon true means the line starts
            // ticked.
            Assert.Equal(new object[] { "PT1", "Tran Binh", "5 Th", "Q01-AA", "Nguyen Van An", true },
                         new[] { pt["soct"], pt["hoten"], pt["tuoi"], pt["quyenbl"], pt["nguoithu"], pt["chon"] });
            // Examination fees of the day with a charge: fee-paying (bhyt 0) and health-check (bhyt 4) patients apart.
            DataRow tp = bl.GetCongKhamTP(Ngay, "03", "2026").Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "BN1", "Cong kham", 30000m }, new[] { tp["mabn"], tp["lydo"], tp["thucthu"] });
            Assert.Equal(new[] { "40000" }, Col(bl.GetCongKhamKSK(Ngay, "03", "2026").Tables[0], "thucthu"));
            DataRow blt = bl.GetChungTuBLTong(Ngay, "03", "2026").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "BLT1", "Nguyen Van An", 0m }, new[] { blt["soct"], blt["nguoithu"], blt["dain"] });
            // The single row returned may belong to either seeded patient, so both are accepted.
            Assert.Contains(bl.GetOneRowThuChi().Rows.Cast<DataRow>().Single()["mabn"].ToString(), new[] { "BN1", "BN2" });

            // Both marks share one transaction, so they commit together once the lambda returns.
            InTrans(t =>
            {
                bl.UpdateSoCTBienLaiTongBHYT("BLT1", "BN1", "KB1", "Q01", "AA", "0000002", "PT1", t);
                bl.UpdateSoCTBienLaiTongCongKham("BLT1", "BN1", "KB1", "KB01", "TP", t);
            });
            // Marking sets soctbltong and also dain 1, and with it PT1 drops out of both candidate
            // lists.
            Assert.Equal("BLT1|1", Db.Scalar("SELECT soctbltong || '|' || dain FROM current.thuchi WHERE soct = 'PT1'"));
            Assert.Empty(bl.GetChungTuBHYT(Ngay, "03", "2026").Tables[0].Rows);
            Assert.Empty(bl.GetCongKhamTP(Ngay, "03", "2026").Tables[0].Rows);

            // The delete is soft: the row keeps existing with xoa 1 and ngayxoa set. PT1 and BN1's
            // fee show again afterwards, so deleting undoes the marks it owned.
            bl.DeleteChungTuBLTong("BLT1", "Q02", "BB", "0000009");
            Assert.Equal(1m, Db.Scalar("SELECT xoa FROM current.thuchi WHERE soct = 'BLT1' AND ngayxoa IS NOT NULL"));
            Assert.Empty(bl.GetChungTuBLTong(Ngay, "03", "2026").Rows);
            Assert.Equal(new[] { "PT1" }, Col(bl.GetChungTuBHYT(Ngay, "03", "2026").Tables[0], "soct"));
            Assert.Equal(new[] { "BN1" }, Col(bl.GetCongKhamTP(Ngay, "03", "2026").Tables[0], "mabn"));
        }

        [Fact]
        public void SummaryReceiptMarksFollowTheCallersTransactionAndKey()
        {
            SeedBienLaiTong();
            BienLaiTong bl = new BienLaiTong();
            // The caller rolls back: nothing is marked.
            InTrans(t => bl.UpdateSoCTBienLaiTongBHYT("BLT1", "BN1", "KB1", "Q01", "AA", "0000002", "PT1", t), false);
            Assert.Single(bl.GetChungTuBHYT(Ngay, "03", "2026").Tables[0].Rows);
            // A receipt of another book, or a fee of another patient type, is not the one named: left free.
            InTrans(t =>
            {
                // Book Q09 does not match PT1's Q01, and category KSK does not match BN1's TP fee.
                // Neither call throws; each simply changes no row.
                bl.UpdateSoCTBienLaiTongBHYT("BLT1", "BN1", "KB1", "Q09", "AA", "0000002", "PT1", t);
                bl.UpdateSoCTBienLaiTongCongKham("BLT1", "BN1", "KB1", "KB01", "KSK", t);
            });
            Assert.Single(bl.GetChungTuBHYT(Ngay, "03", "2026").Tables[0].Rows);
            Assert.Single(bl.GetCongKhamTP(Ngay, "03", "2026").Tables[0].Rows);
        }

        /// <summary>
        /// PT1 is a 100000 receipt paid by Tran Binh, PC1 a 20000 payout to Le Chi with no receipt
        /// book, and PT2 a 7000 receipt.
        /// </summary>
        void SeedToThuPhi()
        {
            Db.Exec(@"INSERT INTO current.thuchi (soct, mabn, makb, loai, quyen, khct, sobl, ngayct, thangkt, namkt, thucthu, thucthuct, taikhoan, xoa, lydo, nguoigiao, nguoinhan) VALUES
                ('PT1','BN1','KB1','pt','Q01','AA','0000001','2026-03-02','03','2026',100000,0,'thungan',0,'Vien phi','Tran Binh',null),
                ('PC1','BN2','KB2','pc','',   '',  '',       '2026-03-02','03','2026',20000,0,'thungan',0,'Chi tra',null,'Le Chi'),
                ('PT2','BN2','KB2','pt','Q01','AA','0000003','2026-03-03','03','2026',7000,0,'thungan',0,'Vien phi','Le Chi',null)");
        }

        [Fact]
        public void TeamAndFundReportLifeCycle()
        {
            ToThuPhi bl = new ToThuPhi();
            // The team is inserted as "t1" but stored and found as "T1". The catalogue also shows
            // the description capitalised: "to thu phi 1" reads back as "To thu phi 1".
            Assert.False(bl.checkMaTo("t1"));
            bl.Insert("t1", "to mot", 500000);
            Assert.True(bl.checkMaTo("t1"));
            bl.Update("T1", "to thu phi 1", 600000);
            DataRow dm = bl.GetDanhMucToThuPhi().Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "T1", "To thu phi 1", 600000m }, new[] { dm["mato"], dm["diengiai"], dm["quydauky"] });
            // A team shows as open only while it has receipts not yet reported.
            Assert.Empty(bl.GetDmToThuPhi("T1").Rows);

            SeedToThuPhi();
            bl.UpdateMaToThuPhi("BN1", "KB1", "PT1", "pt", "T1", 0);
            bl.UpdateMaToThuPhi("BN2", "KB2", "PC1", "pc", "T1", 0);
            // PT2 is passed as type "pc" although its row is "pt", so it is not assigned: the type
            // has to match as well.
            bl.UpdateMaToThuPhi("BN2", "KB2", "PT2", "pc", "T1", 0);
            Assert.Equal("T1|0", Db.Scalar("SELECT psmato || '|' || psdabaocao FROM current.thuchi WHERE soct = 'PT1'"));
            Assert.Equal(DBNull.Value, Db.Scalar("SELECT psmato FROM current.thuchi WHERE soct = 'PT2'"));
            Assert.Equal(600000m, bl.GetDmToThuPhi("T1").Rows.Cast<DataRow>().Single()["quydauky"]);
            Assert.Equal(new[] { "thungan" }, Col(bl.GetTaiKhoanThuocTo("T1"), "taikhoan"));
            // The report key "0" selects lines not yet reported, ordered PC1 then PT1. A payout
            // fills chi, takes its name from nguoinhan and, having no book, gets the label "Tạm
            // ứng & Hoàn ứng". A receipt fills thu, takes nguoigiao as its name and shows the
            // account as the staff name.
            DataTable lines = bl.GetBaoCaoQuy("T1", "0");
            Assert.Equal(new[] { "PC1", "PT1" }, Col(lines, "soct"));
            Assert.Equal(new object[] { DBNull.Value, 20000m, "Tạm ứng & Hoàn ứng", "Le Chi" },
                         new[] { lines.Rows[0]["thu"], lines.Rows[0]["chi"], lines.Rows[0]["quyenbl"], lines.Rows[0]["hoten"] });
            Assert.Equal(new object[] { 100000m, DBNull.Value, "Q01-AA", "Tran Binh", "Nguyen Van An" },
                         new[] { lines.Rows[1]["thu"], lines.Rows[1]["chi"], lines.Rows[1]["quyenbl"], lines.Rows[1]["hoten"], lines.Rows[1]["taikhoan"] });

            // The report number comes from the database function; this team and month give
            // "T1.00001/03".
            string soct = (string)Db.Scalar("SELECT current.generatesohd('03','2026','T1','ttp','ttp')");
            // The figures follow 600000 opening + 100000 collected − 20000 paid out = 680000, the
            // balance that GetTongTienCon returns later.
            bl.InsertToThuPhi(soct, "thungan", Ngay, 600000, 100000, 680000, 20000, 0, 680000, "", "03", "2026", "thungan", "T1");
            // The line list is passed as ready-quoted SQL literals, and claiming stamps psdabaocao
            // with the report number.
            bl.UpdateChungTuBaoCaoQuy(soct, "T1", "03", "2026", "'PT1', 'PC1'");
            Assert.Equal(new[] { "PC1", "PT1" }, Col(bl.GetBaoCaoQuy("T1", soct), "soct"));
            Assert.Empty(bl.GetBaoCaoQuy("T1", "0").Rows);
            Assert.Empty(bl.GetDmToThuPhi("T1").Rows);

            // The first filter "5" and an empty filter both find the report, while "6" finds none.
            DataRow bc = bl.GetChungTuBaoCaoQuy("5", "03", "2026").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "T1.00001/03", "To thu phi 1", "Nguyen Van An", 680000m, 0m },
                         new[] { bc["ttpsoct"], bc["ttpdiengiai"], bc["ttptaikhoanlap"], bc["ttptongcon"], bc["ttpdain"] });
            Assert.Single(bl.GetChungTuBaoCaoQuy("", "03", "2026").Rows);
            Assert.Empty(bl.GetChungTuBaoCaoQuy("6", "03", "2026").Rows);
            Assert.Equal(680000m, bl.GetTongTienCon("T1", "03", "2026"));
            // Printing sets ttpdain to 1.
            bl.PrintChungTu(soct, "T1", "03", "2026");
            Assert.Equal(1m, bl.GetChungTuBaoCaoQuy("", "03", "2026").Rows[0]["ttpdain"]);

            // Deleting the report removes it from the list, drops the balance to 0 and returns
            // both lines to the unreported key "0".
            bl.DeleteChungTuBaoCaoQuy(soct, "03", "2026");
            Assert.Empty(bl.GetChungTuBaoCaoQuy("", "03", "2026").Rows);
            Assert.Equal(0m, bl.GetTongTienCon("T1", "03", "2026"));
            Assert.Equal(new[] { "PC1", "PT1" }, Col(bl.GetBaoCaoQuy("T1", "0"), "soct"));

            bl.Delete("T1");
            Assert.Empty(bl.GetDanhMucToThuPhi().Rows);
            Assert.False(bl.checkMaTo("T1"));
        }

        [Fact]
        public void EmptyDescriptionIsRefusedAndLeavesTheTeamAndConnectionUsable()
        {
            ToThuPhi bl = new ToThuPhi();
            bl.Insert("T1", "To 1", 100);
            // An empty description throws and leaves quydauky at 100.
            Assert.Throws<ArgumentOutOfRangeException>(() => bl.Update("T1", "", 200));
            Assert.Equal(100m, bl.GetDanhMucToThuPhi().Rows[0]["quydauky"]);
            // The refused update's transaction is rolled back: the shared connection takes the next write.
            bl.Insert("T2", "To 2", 0);
            Assert.True(bl.checkMaTo("T2"));
        }

        [Fact]
        public void ReportClaimsOnlyListedUnreportedLinesOfItsTeamAndMonth()
        {
            ToThuPhi bl = new ToThuPhi();
            bl.Insert("T1", "To 1", 0);
            bl.Insert("T2", "To 2", 0);
            SeedToThuPhi();
            // Every seeded line starts out as T1 and unreported, except PT2, which already belongs
            // to report BC9. PT4 belongs to team T2, PT5 to month 04, and "O'K" tests a quote
            // inside a key.
            Db.Exec(@"UPDATE current.thuchi SET psmato = 'T1', psdabaocao = '0';
                      UPDATE current.thuchi SET psdabaocao = 'BC9' WHERE soct = 'PT2';
                      INSERT INTO current.thuchi (soct, loai, thangkt, namkt, thucthu, xoa, psmato, psdabaocao) VALUES
                        ('PT4','pt','03','2026',5,0,'T2','0'), ('PT5','pt','04','2026',6,0,'T1','0'), ('O''K','pt','03','2026',9,0,'T1','0')");
            // No list: nothing is claimed.
            bl.UpdateChungTuBaoCaoQuy("BC1", "T1", "03", "2026", null);
            Assert.Equal(0L, Db.Scalar("SELECT count(*) FROM current.thuchi WHERE psdabaocao = 'BC1'"));
            // Another team's line, another month's line and a line already in report BC9 keep their stamp.
            bl.UpdateChungTuBaoCaoQuy("BC1", "T1", "03", "2026", "'PT1','PT2','PT4','PT5','O''K'");
            // The order is not fixed here, so the keys are sorted ordinally before comparing.
            Assert.Equal(new[] { "O'K", "PT1" }, Col(bl.GetBaoCaoQuy("T1", "BC1"), "soct").OrderBy(s => s, StringComparer.Ordinal).ToArray());
            Assert.Equal(new[] { "PC1", "PT5" }, Col(bl.GetBaoCaoQuy("T1", "0"), "soct"));
            Assert.Equal("BC9", Db.Scalar("SELECT psdabaocao FROM current.thuchi WHERE soct = 'PT2'"));

            // The balance comes from the report with the greatest number of the team's month.
            bl.InsertToThuPhi("BC1", "thungan", Ngay, 0, 0, 11, 0, 0, 11, "", "03", "2026", "thungan", "T1");
            bl.InsertToThuPhi("BC2", "thungan", Ngay, 0, 0, 22, 0, 0, 22, "", "03", "2026", "thungan", "T1");
            bl.InsertToThuPhi("BC3", "thungan", Ngay, 0, 0, 33, 0, 0, 33, "", "03", "2026", "thungan", "T2");
            // BC2 is T1's greatest March report number, so the balance is 22. BC1's 11 loses to
            // it, and BC3's 33 belongs to T2.
            Assert.Equal(22m, bl.GetTongTienCon("T1", "03", "2026"));
            // Deleting BC1 frees its lines only; printing a deleted report changes nothing.
            bl.DeleteChungTuBaoCaoQuy("BC1", "03", "2026");
            bl.PrintChungTu("BC1", "T1", "03", "2026");
            // BC1's row still exists after deletion, and printing it leaves ttpdain at 0.
            Assert.Equal(0m, Db.Scalar("SELECT ttpdain FROM current.pstothuphi WHERE ttpsoct = 'BC1'"));
            Assert.Equal(new[] { "O'K", "PC1", "PT1", "PT5" }, Col(bl.GetBaoCaoQuy("T1", "0"), "soct").OrderBy(s => s, StringComparer.Ordinal).ToArray());
            // BC2 still has the greatest number, so the balance stays 22.
            Assert.Equal(22m, bl.GetTongTienCon("T1", "03", "2026"));
        }
    }
}
