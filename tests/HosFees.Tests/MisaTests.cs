using System.Data;
using HosFees.BusinessLogic;
using Npgsql;
using OTH.Entity.Misa.Amis;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Misa.VoucherOutSync through the stand-in of the outside accounting service.</summary>
    public class MisaTests
    {
        readonly CustomerInvoiceInfo khach;
        readonly DataTable thuoc, cls;

        public MisaTests()
        {
            Db.Exec(@"TRUNCATE current.pshdxn, current.chidinhcls, current.dmbenhnhan;
                INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi) VALUES ('BN1','Tran','Binh','Hue');
                INSERT INTO current.pshdxn (sohd, mabn, mahh, soluong, giaban, thanhtien, bhyt, xoa) VALUES
                  ('HD1','BN1','T01',2,6000,12000,0,0), ('HD1','BN1','T02',1,3000,3000,1,0);
                INSERT INTO current.chidinhcls (mabn, makb, macls, soluong, dongia, thanhtien, bhyt, xoa) VALUES
                  ('BN1','KB1','XN01',1,30000,30000,0,0), ('BN1','KB1','XN02',1,9000,9000,1,0);");
            khach = new CustomerInvoiceInfo { MaKhachHang = "BN1" };
            thuoc = Load("SELECT mahh, soluong, giaban, thanhtien, bhyt FROM current.pshdxn WHERE mabn = 'BN1' AND xoa = 0 ORDER BY mahh");
            cls = Load("SELECT macls, soluong, dongia, thanhtien, bhyt FROM current.chidinhcls WHERE mabn = 'BN1' AND xoa = 0 ORDER BY macls");
        }

        static DataTable Load(string sql)
        {
            DataTable dt = new DataTable();
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(sql, Db.Conn)) da.Fill(dt);
            return dt;
        }

        [Fact]
        public void SendsSalesVoucherWithStockIssueAndInvoice()
        {
            // Insurance lines included; the stock issue rides on the sales voucher; the invoice follows.
            Assert.Equal("BH:BN1:4:54000.00+XK:BN1:2:15000.00;HD:BN1:54000.00",
                         new Misa().VoucherOutSync(true, true, false, true, khach, thuoc, cls));
        }

        [Fact]
        public void FlagsChangeWhatIsBuilt()
        {
            Misa bl = new Misa();
            // Without insurance lines, the stock issue as its own document, no invoice.
            Assert.Equal("BH:BN1:2:42000.00;XK:BN1:1:12000.00", bl.VoucherOutSync(false, true, true, false, khach, thuoc, cls));
            // No stock issue asked for: PhieuXuatKhoRieng alone adds nothing; services only give no stock issue.
            Assert.Equal("BH:BN1:4:54000.00", bl.VoucherOutSync(false, false, true, true, khach, thuoc, cls));
            Assert.Equal("BH:BN1:2:39000.00;HD:BN1:39000.00", bl.VoucherOutSync(true, true, true, true, khach, null, cls));
            // Nothing left to send once the insurance lines are held back.
            thuoc.Rows[0].Delete();
            cls.Rows[0].Delete();
            Assert.Equal("", bl.VoucherOutSync(true, true, false, false, khach, thuoc, cls));
            // The option is read on each send; without one the failure reaches the caller.
            Option option = OTH.Adapter.Common.HisObj.OptionMisaAmis;
            try
            {
                OTH.Adapter.Common.HisObj.OptionMisaAmis = null;
                Assert.Throws<System.NullReferenceException>(() => bl.VoucherOutSync(true, true, false, true, khach, thuoc, cls));
            }
            finally { OTH.Adapter.Common.HisObj.OptionMisaAmis = option; }
        }
    }
}
