/*
 * Exercises the V2 business classes for patients carrying a debt, the self-print receipt layout
 * file, and free-order catalogues and receipts. Each class is driven through its IE object: the
 * fact sets conditions and the selected row on it, calls the business method, then checks the
 * tables directly. The layout file is stored as a PostgreSQL large object whose id sits in
 * current.xtrareports. The facts therefore count pg_largeobject_metadata to see that a re-save
 * replaces the object rather than adding one, and that a failed save leaves none behind.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using HosFees.BusinessLogicV2;
using HosFees.DataAccessV2;
using Xunit;
using static HosFees.Tests.Db;

namespace HosFees.Tests
{
    /// <summary>Patients in debt, the receipt print file as a large object, free-order lists.</summary>
    public class PrintV2Tests
    {
        /// <summary>
        /// xUnit runs this before each fact, so each one starts from these tables, one staff member
        /// and two units.
        /// </summary>
        public PrintV2Tests()
        {
            // Large objects live apart from table rows. The ones referenced by xtrareports.noid
            // are therefore unlinked while the table still holds their ids, and only then is it
            // truncated.
            Db.Exec(@"TRUNCATE current.benhnhanno, current.dmbenhnhan, current.dmdoituong, current.dmdonvi, current.thuchi,
                    current.dmnhanvien, current.chidinhcls, current.chungtu, current.nhatky, current.dmcls, current.dmloaicls,
                    current.dmkhocls, current.dmbo, current.bocls;
                SELECT lo_unlink(oid) FROM pg_largeobject_metadata WHERE oid IN (SELECT noid::bigint::oid FROM current.xtrareports WHERE noid > 0);
                TRUNCATE current.xtrareports;
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.dmdonvi (madv, tendv, loaidv) VALUES ('K01','Khoa kham',1), ('K02','Khoa noi tru',0);");
        }

        [Fact]
        public void PatientsInDebtListedWithReceiptsThenDebtDeleted()
        {
            Db.Exec(@"INSERT INTO current.dmbenhnhan (mabn, holot, ten, gioitinh) VALUES ('BN1','Tran','Binh',1), ('BN2','Le','Cuc',0), ('BN3','Do','Dung',1), ('BN4','Ha','Em',0);
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('BH','Bao hiem',1), ('TP','Thu phi',0);
                INSERT INTO current.benhnhanno (mabn, makb, madt, madv, tuyen, tuoi, dvttuoi, ngaydk, ngayct, tongps, ptthu, tongno, dathu, xoa, soctvp, thangkt, namkt) VALUES
                  ('BN1','KB1','BH','K01',1,5,2,'2026-03-02 08:00',null,2000000,80,1500000,0,0,'CT1','03','2026'),
                  ('BN2','KB2','TP','K01',0,30,1,'2026-03-01 08:00','2026-03-04 09:00',100,100,100,1,0,'CT2','03','2026'),
                  ('BN3','KB3','TP','K02',0,30,1,'2026-03-01 08:00',null,100,100,100,0,0,null,'03','2026'),
                  ('BN4','KB4','TP','K01',0,40,1,'2026-03-01 08:00','2026-03-05 10:00',100,100,100,1,0,'CT4','03','2026');
                INSERT INTO current.thuchi (soct, loai, ngayct, mabn, makb, madv, taikhoan, xoa, thucthu) VALUES
                  ('CT1','pt','2026-03-03','BN1','KB1','K01','thungan',0,500000), ('CT9','pt','2026-03-03','BN1','KB1','K01','thungan',0,1),
                  ('CT1','pt','2026-03-03','BN1','KB1','K01','thungan',1,2);
                INSERT INTO current.chidinhcls (mabn, makb, macls, dathu, ghino) VALUES ('BN1','KB1','C1',1,1), ('BN1','KB1','C2',1,0);
                INSERT INTO current.chungtu (mabn, makh, dathu, ghino) VALUES ('BN1','KB1',1,1);");
            IN_BNNoBL bl = new IN_BNNoBL();
            // The working day decides which settled debts are still listed.
            bl.IN_BNNoIE.cond_NgayLV = new DateTime(2026, 3, 5);
            // Unpaid, or settled on the working day; units with loaidv 1 only.
            DataTable ds = bl.GetDanhSachBN();
            // Worked: BN1 is unpaid in K01, and BN4 was settled on 5 March, the working day, so
            // both stay. BN2 was settled on 4 March, another day, so it drops out. BN3 drops out
            // because it belongs to K02, whose loaidv is 0.
            Assert.Equal(new[] { "BN1", "BN4" }, Col(ds, "mabn").OrderBy(s => s).ToArray());
            DataRow bn1 = ds.Select("mabn = 'BN1'")[0];
            // tuoi 5 with dvttuoi 2 prints as "5 Th", tuyen 1 as "Trái tuyến" and gioitinh 1 as
            // "Nam". BN4, with tuyen 0, gets an empty tuyenbn.
            Assert.Equal(new object[] { "5 Th", "Trái tuyến", "Nam", "Khoa kham" }, new[] { bn1["tuoibn"], bn1["tuyenbn"], bn1["gtinh"], bn1["tendv"] });
            Assert.Equal("", ds.Select("mabn = 'BN4'")[0]["tuyenbn"]);

            bl.IN_BNNoIE.drSelect = bn1;
            // Only the live CT1 line of 500000 comes back: CT9 carries another number and the
            // second CT1 line has xoa 1. nguoithu comes from the staff row whose taikhoan matches
            // the receipt.
            DataTable ct = bl.GetChungTu();
            Assert.Equal(500000m, ct.Rows.Cast<DataRow>().Single()["thucthu"]);
            Assert.Equal("Nguyen Van An", ct.Rows[0]["nguoithu"]);

            bl.IN_BNNoIE.TaiKhoanXoa = "thungan";
            bl.IN_BNNoIE.rptCon.TaiKhoan = "thungan";
            // Deleting the debt marks its row xoa 1 with the deleting account. It clears dathu and
            // ghino on the voucher and on orders flagged ghino 1, while C2 (ghino 0) keeps dathu
            // 1. The journal line shows the debt 1500000 with comma grouping.
            bl.XoaGhiNo();
            Assert.Equal("1 thungan", Db.Scalar("SELECT xoa || ' ' || taikhoanxoa FROM current.benhnhanno WHERE mabn = 'BN1'"));
            Assert.Equal("0 0,1 0", Db.Scalar("SELECT string_agg(dathu || ' ' || ghino, ',' ORDER BY macls) FROM current.chidinhcls"));
            Assert.Equal("0 0", Db.Scalar("SELECT dathu || ' ' || ghino FROM current.chungtu"));
            Assert.Equal("Họ tên[Tran Binh]. Mã BN[BN1]. Mã KB[KB1]. Nợ[1,500,000]", Db.Scalar("SELECT noidung FROM current.nhatky WHERE tacvu = 'Xóa ghi nợ' AND taikhoan = 'thungan'"));
            // Once deleted, BN1 is no longer listed.
            Assert.Equal(new[] { "BN4" }, Col(bl.GetDanhSachBN(), "mabn"));

            // A debt already collected stays.
            // Its orders and vouchers keep their collected marks too.
            Db.Exec(@"INSERT INTO current.chidinhcls (mabn, makb, macls, dathu, ghino) VALUES ('BN4','KB4','C3',1,1);
                INSERT INTO current.chungtu (mabn, makh, dathu, ghino) VALUES ('BN4','KB4',1,1);");
            // BN4's debt has dathu 1, so XoaGhiNo changes nothing for it.
            bl.IN_BNNoIE.drSelect = ds.Select("mabn = 'BN4'")[0];
            bl.XoaGhiNo();
            Assert.Equal(0m, Db.Scalar("SELECT xoa FROM current.benhnhanno WHERE mabn = 'BN4'"));
            Assert.Equal("1 1", Db.Scalar("SELECT dathu || ' ' || ghino FROM current.chidinhcls WHERE mabn = 'BN4'"));
            Assert.Equal("1 1", Db.Scalar("SELECT dathu || ' ' || ghino FROM current.chungtu WHERE mabn = 'BN4'"));
        }

        [Fact]
        public void ReceiptPrintFileComesBackByteForByte()
        {
            // 300000 bytes, where byte i is i * 7 mod 256. Since 7 is odd the pattern runs through
            // all 256 values, so a truncated or shifted copy would not compare equal.
            byte[] data = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 256)).ToArray();
            // Both temp files are removed in the finally block whatever the outcome.
            string src = Path.GetTempFileName(), dst = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(src, data);
                IN_BienLaiTuINBL bl = new IN_BienLaiTuINBL();
                IN_BienLaiTuInIE ie = bl.IN_BienLaiTuInIE;
                ie.Reports = "BienLai.repx"; ie.DienGiai = "Bien lai tu in"; ie.TenMay = "MAY1"; ie.TenMayW = "WMAY1"; ie.Module = "4";
                // The shared layout is stored with loai "0", as checked below.
                ie.vLoai = IN_BienLaiTuInIE.v_Loai.TheoCauHinhChung;
                bl.LuuFILE(src);
                bl.GetFILE(dst);
                Assert.Equal(data, File.ReadAllBytes(dst));
                Assert.Equal("0", Db.Scalar("SELECT loai FROM current.xtrareports"));
                Assert.Equal("Cập nhật biên lai tự in", Db.Scalar("SELECT tacvu FROM current.nhatky"));

                // Saving again replaces the object (the old one is unlinked) and repoints the row.
                long objects = (long)Db.Scalar("SELECT count(*) FROM pg_largeobject_metadata");
                // The count is taken after the first save, so the next save can be shown to leave
                // it unchanged.
                File.WriteAllBytes(src, new byte[] { 1, 2, 3 });
                bl.LuuFILE(src);
                bl.GetFILE(dst);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dst));
                Assert.Equal(objects, (long)Db.Scalar("SELECT count(*) FROM pg_largeobject_metadata"));
                Assert.Equal(1L, Db.Scalar("SELECT count(*) FROM current.xtrareports"));

                // Per machine: none saved yet, so the file is left alone; then saved twice beside the shared one,
                // found by machine names in any case, and the shared file stays as it was.
                ie.vLoai = IN_BienLaiTuInIE.v_Loai.TheoTungMay;
                File.WriteAllBytes(dst, new byte[] { 9 });
                // No per-machine layout exists yet, so GetFILE leaves the file's single byte 9 in
                // place.
                bl.GetFILE(dst);
                Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(dst));
                File.WriteAllBytes(src, new byte[] { 4, 5 });
                bl.LuuFILE(src);
                File.WriteAllBytes(src, new byte[] { 6 });
                bl.LuuFILE(src);
                // Lowercase names still find the per-machine row saved under MAY1/WMAY1, and it
                // holds the second save, byte 6.
                ie.TenMay = "may1"; ie.TenMayW = "wmay1";
                bl.GetFILE(dst);
                Assert.Equal(new byte[] { 6 }, File.ReadAllBytes(dst));
                ie.vLoai = IN_BienLaiTuInIE.v_Loai.TheoCauHinhChung;
                bl.GetFILE(dst);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dst));
                // One object more than after the shared saves: the per-machine one, while the
                // shared object is kept.
                Assert.Equal(objects + 1, (long)Db.Scalar("SELECT count(*) FROM pg_largeobject_metadata"));

                // A missing file: nothing recorded, the new object rolled back.
                Assert.Throws<FileNotFoundException>(() => bl.LuuFILE(src + ".none"));
                // The object count stays where it was, and only the shared and per-machine rows
                // exist in xtrareports.
                Assert.Equal(objects + 1, (long)Db.Scalar("SELECT count(*) FROM pg_largeobject_metadata"));
                Assert.Equal(2L, Db.Scalar("SELECT count(*) FROM current.xtrareports"));
            }
            finally { File.Delete(src); File.Delete(dst); }
        }

        [Fact]
        public void FreeOrderCataloguesAndReceipts()
        {
            Db.Exec(@"INSERT INTO current.dmkhocls (kho, diengiai) VALUES ('CLS','Kho CLS'), ('CV2','Kho CV2'), ('KB','Kham benh');
                INSERT INTO current.dmloaicls VALUES ('XN','Xet nghiem','CLS'), ('XN2','Xet nghiem','CV2'), ('KB','Kham','KB');
                INSERT INTO current.dmcls (macls, tencls, maloai, kho, macha, sudung) VALUES
                  ('C1','Cong thuc mau','XN','CLS','',1), ('C2','Hong cau','XN','CLS','C1',1), ('C3','Cu','XN','CLS','',0),
                  ('C4','Sieu am','XN2','CV2','',1), ('K1','Kham','KB','KB','',1);
                INSERT INTO current.dmbo VALUES ('B1','Bo xet nghiem'), ('B2','Bo cu');
                INSERT INTO current.bocls VALUES ('B1','C2',2), ('B1','C1',1), ('B2','C3',1);
                INSERT INTO current.thuchi (soct, loai, ngayct, mabn, makb, madv, taikhoan, xoa, thucthu) VALUES
                  ('T2','ttd','2026-03-04','BN1','KB1','K01','thungan',0,20), ('T1','ttd','2026-03-03','BN1','KB1','K01','thungan',0,10),
                  ('T3','pt','2026-03-03','BN1','KB1','K01','thungan',0,30), ('T4','ttd','2026-03-03','BN1','KB1','K01','thungan',1,40),
                  ('T5','ttd','2026-03-03','BN1','KB1','K02','thungan',0,50);");
            IN_CDTuDoBL bl = new IN_CDTuDoBL();
            // In use and not in the KB store; sub-items hang under their parent.
            DataSet cls = bl.GetDMCLS();
            // C1 and C4 are top level, and C2 hangs under C1 through the ChiTiet relation. C3 is
            // out of use and K1 sits in the KB store.
            Assert.Equal(new[] { "C1", "C4" }, Col(cls.Tables[0], "macls"));
            Assert.Equal("C2", cls.Tables[0].Rows[0].GetChildRows("ChiTiet").Single()["macls"]);

            bl.IN_CDTuDoIE.cond_KhoCLS = "";
            // An empty store condition gives every type, with the "---Tất cả---" row first.
            DataTable loai = bl.GetDMLoaiCLS();
            Assert.Equal(new[] { "---Tất cả---", "Kham", "Xet nghiem", "Xet nghiem 2" }, Col(loai, "tenloai"));
            bl.IN_CDTuDoIE.cond_KhoCLS = "CV2";
            // Restricted to CV2, the list is the all row with an empty maloai, then XN2.
            Assert.Equal(new[] { "", "XN2" }, Col(bl.GetDMLoaiCLS(), "maloai"));

            DataSet bo = bl.GetDMBoCLS();
            // B1 lists C1 then C2, though bocls was filled with C2 first. B2's only item, C3, is
            // out of use, so B2 has no children.
            Assert.Equal(new[] { "C1", "C2" }, bo.Tables[0].Rows[0].GetChildRows("ChiTiet").Select(r => (string)r["macls"]).ToArray());
            Assert.Empty(bo.Tables[0].Rows[1].GetChildRows("ChiTiet"));

            bl.IN_CDTuDoIE.MaBN = "BN1"; bl.IN_CDTuDoIE.MaKB = "KB1";
            // Only T1 and T2 remain: T3 is a pt receipt, T4 is deleted and T5 belongs to K02.
            DataTable ct = bl.GetChungTu();
            Assert.Equal(new[] { "T1", "T2" }, Col(ct, "soct"));
            Assert.Equal("Nguyen Van An", ct.Rows[0]["nguoithu"]);

            // A new free order is written in the caller's transaction, with its amounts.
            bl.IN_CDTuDoIE.StatusForm = IN_CDTuDoIE.v_StatusForm.Them;
            CanLamSang o = bl.IN_CDTuDoIE.IN_CLSIE;
            o.Mabn = "BN1"; o.Makb = "KB1"; o.Macls = "C1"; o.Soluong = 2; o.Dongia = 15; o.Thanhtien = 30; o.Thangkt = "03";
            // CapNhatCLS writes the order held in IN_CLSIE in Them mode, using the transaction
            // that InTrans hands it.
            InTrans(t => new HosFees.DataAccessV2.AdaptersV2.IN_CDTuDoAD().CapNhatCLS(bl.IN_CDTuDoIE, t));
            Assert.Equal(30m, Scalar("SELECT thanhtien FROM current.chidinhcls WHERE mabn = 'BN1' AND macls = 'C1' AND soluong = 2 AND thangkt = '03'"));
        }
    }
}
