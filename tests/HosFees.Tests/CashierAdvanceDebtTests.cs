/*
 * Runs the cashier's advance, refund and debt-collection vouchers against the database that
 * CashierTests.Seed rebuilds in each test's constructor, so every test starts from visit BN1/KB1
 * with no vouchers. Advance gets a cashier ready with an advance form, status and amount. The
 * tests then save, edit and delete in order, because each later step reads the rows the earlier
 * saves wrote. They check receipts, the debt rows, the voucher counters and the balance that
 * GetNoCK returns.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;
using E = HosFees.DataAccess.Entities;
using static HosFees.Tests.CashierTests;

namespace HosFees.Tests
{
    /// <summary>Advances and debt collection of the cashier CPhiBenhNhan.</summary>
    public class CashierAdvanceDebtTests
    {
        public CashierAdvanceDebtTests() { Seed(); }

        /// <summary>
        /// A new cashier is opened with kind "tu" for an advance and "pc" for a refund. Passing c
        /// reuses the cashier, so an edit works on the voucher that was just saved. Only an add
        /// (Them) calls loadThemCT for a fresh number, so an edit keeps the saved SoCT.
        /// </summary>
        static CPhiBenhNhan Advance(E.TamUng.TUForm form, E.TamUng.StatusTUForm status, decimal amount, CPhiBenhNhan c = null)
        {
            c = c ?? Open(form == E.TamUng.TUForm.TamUng ? "tu" : "pc");
            E.CPhiBenhNhan e = c.cpbenhnhan;
            e.TamUng.vForm = form;
            e.TamUng.vStatusForm = status;
            if (status == E.TamUng.StatusTUForm.Them) c.loadThemCT();
            // This copies ThucThu before Fill overwrites it, so on an edit ThucThuChinh holds the
            // amount before the change, for example 500000 before the 300000 edit.
            e.ChungTuV2.ThucThuChinh = e.ChungTuV2.ThucThu;
            // Any status other than Them is treated as an edit (Chinh) of the cashier.
            Fill(e, status == E.TamUng.StatusTUForm.Them ? E.CPhiBenhNhan.StatusEnum.Them : E.CPhiBenhNhan.StatusEnum.Chinh, amount);
            e.TacVu = status.ToString(); e.NoiDungTacVu = "tam ung";
            return c;
        }

        [Fact]
        public void AdvanceIsSavedChangedAndDeletedOnTheDebtRow()
        {
            CPhiBenhNhan c = Advance(E.TamUng.TUForm.TamUng, E.TamUng.StatusTUForm.Them, 500000);
            E.CPhiBenhNhan e = c.cpbenhnhan;
            Assert.Equal("MAY1.TU00001/" + Thang, e.ChungTuV2.SoCT);
            c.LuuTUThem();
            Assert.Equal(e.ChungTuV2.SoCT, e.SoCTThaoTacLuu);
            c.loadTUChungTu();
            Assert.Equal(500000m, e.TamUng.dtChungTu.Rows.Cast<DataRow>().Single()["thucthu"]);
            Assert.Equal(500000m, Db.Scalar("SELECT tamung FROM current.congno WHERE mabn = 'BN1' AND makb = 'KB1'"));
            Assert.Equal(-500000m, c.GetNoCK());
            // Book Q01's counter for MAY1 was seeded at 41; 42 shows that the advance used one
            // receipt number.
            Assert.Equal(42, Db.Scalar("SELECT stt FROM current.capsoct WHERE tenmay = 'MAY1' AND thangkt = ''"));
            // The running advance balance and its detail row of the month.
            Db.InTrans(t => new HosFees.DataAccess.Adapters.CPhiBenhNhan().CapNhatCongNoTU(e, t));
            // The monthly detail row is found by namthang, the year and month joined as yyyyMM and
            // compared as a decimal.
            Assert.Equal(500000m, Db.Scalar("SELECT cuoiky FROM current.congnotu JOIN current.pscongnotu USING (mabn, makb) WHERE mabn = 'BN1' AND makb = 'KB1' AND namthang = @p0", Convert.ToDecimal(Nam + Thang)));

            // The edit reuses c and its saved SoCT, so 300000 replaces 500000 on the same receipt
            // and the balance follows.
            Advance(E.TamUng.TUForm.TamUng, E.TamUng.StatusTUForm.Chinh, 300000, c);
            c.LuuTUChinh();
            Assert.Equal(300000m, Db.Scalar("SELECT thucthu FROM current.thuchi WHERE soct = @p0", e.ChungTuV2.SoCT));
            Assert.Equal(-300000m, c.GetNoCK());

            // After the delete, the advance list is empty and the balance is back to 0.
            c.XoaTUChungTu();
            c.loadTUChungTu();
            Assert.Empty(e.TamUng.dtChungTu.Rows);
            Assert.Equal(0m, c.GetNoCK());
        }

        [Fact]
        public void SharedNumberingAndRefundBranch()
        {
            // soctnoiboTUHU = 1: advances of every desk share one counter (tenmay 'TU'), numbered TUyy.NNNNN.
            Db.Exec("INSERT INTO current.system (tents, giatri) VALUES ('soctnoiboTUHU','1')");
            CPhiBenhNhan c = Advance(E.TamUng.TUForm.TamUng, E.TamUng.StatusTUForm.Them, 200000);
            c.LuuTUThem();
            c = Advance(E.TamUng.TUForm.TamUng, E.TamUng.StatusTUForm.Them, 100000);
            c.LuuTUThem();
            // The shared counter has no desk prefix; the second advance gets 00002 after the
            // two-digit year.
            Assert.Equal("TU" + Nam.Substring(2) + ".00002/" + Thang, c.cpbenhnhan.SoCTThaoTacLuu);
            Assert.Equal(2, Db.Scalar("SELECT stt FROM current.capsoct WHERE tenmay = 'TU' AND loaixn = 'tu'"));

            // A refund (pc) of 50000 keeps the HU number it was shown, raises chi and the debt; the refund list shows only it.
            c = Advance(E.TamUng.TUForm.HoanUng, E.TamUng.StatusTUForm.Them, 50000);
            // Refunds count on their own, so the first refund is numbered 00001 even after two
            // advances.
            Assert.Equal("HU" + Nam.Substring(2) + ".00001/" + Thang, c.cpbenhnhan.ChungTuV2.SoCT);
            c.LuuTUThem();
            Assert.Equal("HU" + Nam.Substring(2) + ".00001/" + Thang, c.cpbenhnhan.SoCTThaoTacLuu);
            // -250000 is -(200000 + 100000) + 50000, because the refund pays back part of the
            // advances.
            Assert.Equal(-250000m, c.GetNoCK());
            c.loadTUChungTu();
            Assert.Equal(50000m, c.cpbenhnhan.TamUng.dtChungTu.Rows.Cast<DataRow>().Single()["thucthu"]);
        }

        [Fact]
        public void CollectedDebtLeavesTheDebtListUntilItsVoucherIsDeleted()
        {
            DateTime truoc = Today.AddMonths(-1);
            Db.Exec(@"TRUNCATE current.benhnhanno;
                INSERT INTO current.benhnhanno (mabn, makb, madt, thangkt, namkt, dathu, xoa, tongps, ptthu, tongno, soctvp, ngaydk)
                  VALUES ('BN1','KB1','BH',@p0,@p1,0,0,40000,20,8000,'',@p2)", truoc.ToString("MM"), truoc.ToString("yyyy"), truoc);
            // Counts the rows that GetThuNo still lists as owed for today's month.
            Func<int> owed = () => new BenhNhanNo().GetThuNo(Today, Thang, Nam).Rows.Count;
            Assert.Equal(1, owed());

            CPhiBenhNhan c = Open("pt");
            E.CPhiBenhNhan e = c.cpbenhnhan;
            c.loadThemCT();
            Fill(e, E.CPhiBenhNhan.StatusEnum.Them, 8000);
            e.ChungTuV2.LyDo = "Thu no";
            c.LuuThuNoThem();
            // Collecting the 8000 writes the voucher number into soctvp and sets dathu 1, which
            // takes the row off the list.
            Assert.Equal(e.ChungTuV2.SoCT, Db.Scalar("SELECT soctvp FROM current.benhnhanno WHERE dathu = 1"));
            Assert.Equal(0, owed());

            Fill(e, E.CPhiBenhNhan.StatusEnum.Chinh, 7000);
            e.TacVu = "Sua"; e.NoiDungTacVu = "sua thu no";
            c.LuuThuNoChinh();
            Assert.Equal(7000m, Db.Scalar("SELECT thucthu FROM current.thuchi WHERE soct = @p0", e.ChungTuV2.SoCT));

            // The status is reset to None before the delete, as the other delete tests do.
            e.V_frmStatus = E.CPhiBenhNhan.StatusEnum.None;
            c.XoaThuNoChungTu();
            // The delete only flags the receipt with xoa 1, and the debt row comes back on the
            // list.
            Assert.Equal(1m, Db.Scalar("SELECT xoa FROM current.thuchi WHERE soct = @p0", e.ChungTuV2.SoCT));
            Assert.Equal(1, owed());
        }
    }
}
