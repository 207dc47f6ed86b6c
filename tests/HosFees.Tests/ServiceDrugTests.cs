/*
 * Exercises three classes over shared voucher tables. ChungTuThuoc sets dathu on chungtu drug
 * vouchers, CanLamSang lists and stamps orders in chidinhcls, and Thuoc lists and stamps drug
 * lines in pshdxn. The constructor reruns for every Fact and resets the tables to visit KB1 and
 * inpatient record BA1 of patient BN1, so each test starts alike. Results are read back as a
 * sorted column through Col, or straight from the tables through Set with an ORDER BY. Overloads
 * that take a transaction run inside InTrans beside their plain forms, and their own row sets are
 * checked.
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
    /// <summary>Drug voucher lines, clinical services and drugs.</summary>
    public class ServiceDrugTests
    {
        /// <summary>
        /// 3 December 2026 is the day of the KB1 orders and lines. The BA1 rows are dated 2
        /// December.
        /// </summary>
        static readonly DateTime D = new DateTime(2026, 12, 3);

        public ServiceDrugTests()
        {
            // dmkhocls and dmkho are filled without a column list, so those inserts follow the
            // tables' column order. KB1's C1 is unpaid and not on a voucher: 2 × 50000 = 100000,
            // giabh 40000, dongiausd 2. KB1's C2 is already paid on CT1, with dongiausd 3. H1 is
            // insured outpatient T1 and H2 is retail xbl T1 with loaitoa 1. H3 is BA1's inpatient
            // T1, and H4 is T2 with toaxv 1.
            Db.Exec(@"TRUNCATE current.chidinhcls, current.dmcls, current.dmdoituong, current.dmkhocls, current.pshdxn, current.dmthuoc,
                      current.dmkhocp, current.dmkho, current.chungtu, current.system;
                INSERT INTO current.dmdoituong (madt, tendt, bhyt) VALUES ('BH','Bao hiem',1), ('TP','Thu phi',0);
                INSERT INTO current.dmcls (macls, tencls, dvt, maloai, kho, ldanh, bhyt) VALUES ('C1','Cong thuc mau','lan','XN','XN',0,1), ('C2','Sieu am','lan','SA','HA',1,1);
                INSERT INTO current.dmkhocls VALUES ('XN','Xet nghiem',1), ('HA','Hinh anh',1);
                INSERT INTO current.chidinhcls (mabn, makb, maba, noitru, madt, macls, ngaykcb, thangkt, namkt, xoa, dathu, soluong, dongia, giabh, chenhlech,
                    thanhtien, soctvp, soctvphd, loaixn, toacon, bhyt, dichvu, miengiam, manv, dongiausd, thanhtienusd, tygia, stt)
                  VALUES ('BN1','KB1','',0,'BH','C1','2026-12-03','12','2026',0,0,2,50000,40000,10000,100000,'','','',0,1,0,0,'BS1',2,4,25000,1),
                         ('BN1','KB1','',0,'BH','C2','2026-12-03','12','2026',0,1,1,80000,80000,0,80000,'CT1','CT1','xn',0,1,0,0,'BS1',3,3,25000,2),
                         ('BN1','BA1','BA1',1,'BH','C1','2026-12-02','12','2026',0,0,1,50000,40000,10000,50000,'','','',0,1,0,0,'BS1',2,2,25000,1);
                INSERT INTO current.dmthuoc (mahh, tenhh, dvt, kho) VALUES ('T1','Paracetamol','vien','K1'), ('T2','Vitamin C','vien','K1');
                INSERT INTO current.dmkhocp (khocp, khoaduoc, khocpc, loai) VALUES ('K1',1,'K1',1);
                INSERT INTO current.dmkho VALUES ('T1','K1',1), ('T2','K1',1);
                INSERT INTO current.pshdxn (sohd, makh, mabn, loaixn, ngayhd, thangkt, namkt, noitru, khochan, mahh, madt, soluong, giaban, giabhyt,
                    thanhtien, tienvat, bhyt, toacon, toaxv, xoa, soctvp, kyhieu, loaitoa, theodon)
                  VALUES ('H1','KB1','BN1','xbb','2026-12-03','12','2026',0,'K1','T1','BH',2,1000,900,2000,1800,1,0,0,0,'','',0,1),
                         ('H2','KB1','BN1','xbl','2026-12-03','12','2026',0,'K1','T1','TP',1,1000,900,1000,0,0,0,0,0,'','',1,1),
                         ('H3','BA1','BN1','xbb','2026-12-02','12','2026',1,'K1','T1','BH',3,1000,900,3000,2700,1,0,0,0,'','',0,1),
                         ('H4','KB1','BN1','xbb','2026-12-03','12','2026',0,'K1','T2','BH',1,500,500,500,500,1,0,1,0,'','',0,1);");
        }

        /// <summary>
        /// Joins the first column of each row with commas in the order the rows arrive, so
        /// multi-row queries need ORDER BY. No rows give "".
        /// </summary>
        static string Set(string sql)
        {
            // Both using blocks close the reader before the next command, since Npgsql allows one
            // open reader per connection.
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, Db.Conn))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
            {
                // The comma goes in only before the second and later values.
                string s = "";
                while (r.Read()) s += (s == "" ? "" : ",") + r.GetValue(0);
                return s;
            }
        }

        /// <summary>
        /// Runs every Update and Delete form of ChungTuThuoc over eight vouchers and checks the
        /// exact set each one touches. Every row is reset between steps, so each assertion sees
        /// only that call's effect.
        /// </summary>
        [Fact]
        public void DrugVoucherLines()
        {
            // X1 is BN1's outpatient xbb on D; each other voucher changes one or two things. X2 is
            // inpatient on 1 December and X3 is BN2's. X4 and X5 are retail, with X5 inpatient. X6
            // and X7 are earlier xtt, with X7 BN2's, and X8 is deleted.
            Db.Exec(@"INSERT INTO current.chungtu (sohd, makh, mabn, loaixn, ngayhd, thangkt, noitru, xoa, dathu, toatutruc) VALUES
                ('X1','KB1','BN1','xbb','2026-12-03','12',0,0,0,0), ('X2','KB1','BN1','xbb','2026-12-01','12',1,0,0,0),
                ('X3','KB1','BN2','xbb','2026-12-03','12',0,0,0,0), ('X4','KB1','BN1','xbl','2026-12-03','12',0,0,0,0),
                ('X5','KB1','BN1','xbl','2026-12-03','12',1,0,0,0), ('X6','KB1','BN1','xtt','2026-12-02','12',0,0,0,0),
                ('X7','KB1','BN2','xtt','2026-12-01','12',0,0,0,0), ('X8','KB1','BN1','xbb','2026-12-03','12',0,1,0,0)");
            // paid would show X8 if an Update marked it; unpaid leaves X8 out because reset(1)
            // marks it too.
            Func<string> paid = () => Set("SELECT sohd FROM current.chungtu WHERE dathu = 1 ORDER BY sohd");
            Func<string> unpaid = () => Set("SELECT sohd FROM current.chungtu WHERE dathu = 0 AND xoa = 0 ORDER BY sohd");
            // reset sets dathu on all eight rows, X8 included.
            Action<int> reset = v => Db.Exec("UPDATE current.chungtu SET dathu = @p0", v);
            ChungTuThuoc ct = new ChungTuThuoc();
            // The entity is named in full because ChungTuThuoc on the left is the business class.
            // Its Makh, Mabn, Ngayhd and Thangkt are what the calls match.
            ct.chungtuthuoc = new HosFees.DataAccess.Entities.ChungTuThuoc { Makh = "KB1", Mabn = "BN1", Ngayhd = D, Thangkt = "12" };

            // Flag 0 marks the outpatient xbb vouchers of both patients on D. X2 (inpatient, 1
            // December) and the deleted X8 are not marked.
            ct.Update(0); Assert.Equal("X1,X3", paid()); reset(0);
            // Marks BN1's X1 and X2, though X2 is inpatient and dated 1 December, but not BN2's
            // X3.
            InTrans(tr => ct.Update(1, tr)); Assert.Equal("X1,X2", paid()); reset(0);
            // The three-argument form narrows to X1.
            InTrans(tr => ct.Update(0, 0, tr)); Assert.Equal("X1", paid()); reset(0);
            // Both retail vouchers, whatever noitru.
            ct.UpdateBanLe(0); Assert.Equal("X4,X5", paid()); reset(0);
            // The transactional retail form with 1 marks only the outpatient X4.
            InTrans(tr => ct.UpdateBanLe(1, tr)); Assert.Equal("X4", paid()); reset(0);
            // With 2 December, X2, X6 and X7 are marked, all dated on or before it. X1 of 3
            // December is not.
            ct.UpdateNoi(new DateTime(2026, 12, 2)); Assert.Equal("X2,X6,X7", paid()); reset(0);
            // BN2's X7 is left out here.
            InTrans(tr => ct.UpdateNoi(new DateTime(2026, 12, 2), tr)); Assert.Equal("X2,X6", paid());

            // Equal flags do not pick the same sets as the Update forms: Delete(1) frees X1, X2
            // and X3.
            reset(1); ct.Delete(1); Assert.Equal("X1,X2,X3", unpaid());
            reset(1); ct.Delete(0); Assert.Equal("X1,X2", unpaid());
            // Delete(0, tr) frees X1 only, and Delete(1, 1, tr) frees X2 only.
            reset(1); InTrans(tr => ct.Delete(0, tr)); Assert.Equal("X1", unpaid());
            reset(1); InTrans(tr => ct.Delete(1, 1, tr)); Assert.Equal("X2", unpaid());
            // Both retail deletes free X4 and X5, though UpdateBanLe(1, tr) marked X4 alone.
            reset(1); ct.DeleteBanLe(0); Assert.Equal("X4,X5", unpaid());
            reset(1); InTrans(tr => ct.DeleteBanLe(1, tr)); Assert.Equal("X4,X5", unpaid());
            // As with UpdateNoi, BN2's X7 is reached only by the plain form.
            reset(1); ct.DeleteNoi(new DateTime(2026, 12, 2)); Assert.Equal("X2,X6,X7", unpaid());
            reset(1); InTrans(tr => ct.DeleteNoi(new DateTime(2026, 12, 2), tr)); Assert.Equal("X2,X6", unpaid());
        }

        /// <summary>
        /// With vptutrucnhathuoc set to '1', Update(0, 0, tr) marks only vouchers with toatutruc 1.
        /// </summary>
        [Fact]
        public void WardCabinetSettingLimitsTheInpatientMarkToCabinetVouchers()
        {
            Db.Exec(@"INSERT INTO current.chungtu (sohd, makh, mabn, loaixn, ngayhd, thangkt, noitru, xoa, dathu, toatutruc) VALUES
                ('X1','KB1','BN1','xbb','2026-12-03','12',0,0,0,0), ('X2','KB1','BN1','xbb','2026-12-03','12',0,0,0,1);
                INSERT INTO current.system (tents, giatri) VALUES ('vptutrucnhathuoc','1');");
            ChungTuThuoc ct = new ChungTuThuoc();
            ct.chungtuthuoc = new HosFees.DataAccess.Entities.ChungTuThuoc { Makh = "KB1", Mabn = "BN1", Ngayhd = D, Thangkt = "12" };
            // The same call marked X1 (toatutruc 0) when the setting was absent.
            InTrans(tr => ct.Update(0, 0, tr));
            Assert.Equal("X2", Set("SELECT sohd FROM current.chungtu WHERE dathu = 1"));
        }

        /// <summary>
        /// Duplicates are kept, so "C1,C2" also means one row per code.
        /// </summary>
        static string Col(DataTable t, string col) => string.Join(",", t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[col])).OrderBy(x => x));

        /// <summary>
        /// Reads each CanLamSang list against the fixture and checks the codes, amounts, prices or
        /// store names returned.
        /// </summary>
        [Fact]
        public void ClinicalServiceLists()
        {
            CanLamSang c = new CanLamSang();
            // Outpatient orders of the visit, not yet on a voucher; the code list excludes codes.
            Assert.Equal("C1,C2", Col(c.GetCLSBHYT("BN1", "KB1", "", 1, D, "12"), "macls"));
            // The exclusion list is SQL text of quoted codes.
            Assert.Equal("C1", Col(c.GetCLSBHYT("BN1", "KB1", "'C2'", 0, D, "12"), "macls"));
            Assert.Equal("C1,C2", Col(c.GetCLSBHYTChiDinhTuDo("BN1", "KB1", "", 1, D, "12"), "macls"));
            // Single() also checks that only C1 comes back. thanhtien is 2 × 50000 = 100000 and
            // thanhtienbh is 2 × giabh 40000 = 80000.
            DataRow r = c.GetCLS("BN1", "KB1", 0, "", D, "12").Rows.Cast<DataRow>().Single();
            Assert.Equal(100000m, r["thanhtien"]);
            Assert.Equal(80000m, r["thanhtienbh"]);
            // The TheoTyGia forms put dongiausd in dongia: 2 for C1 instead of 50000.
            Assert.Equal(2m, c.GetCLSTheoTyGia("BN1", "KB1", 0, "", D, "12").Rows[0]["dongia"]);
            // These two take makb before mabn, the reverse of GetCLS.
            Assert.Equal("C1", Col(c.GetCLSTPHangNgay("KB1", "BN1", 0, "", D, "12"), "macls"));
            Assert.Equal("C1", Col(c.GetCLSTPHangNgayTheoTyGia("KB1", "BN1", 0, "", D, "12"), "macls"));
            // By month: every patient of the visit.
            Assert.Equal("C1,C2", Col(c.GetCLSBHYTTheoThang("KB1", "", 0, D, "12"), "macls"));
            Assert.Equal("C1,C2", Col(c.GetCLSBHYTChiDinhTuDoTheoThang("KB1", "", 1, D, "12"), "macls"));
            // Only C1, the order not on a voucher, is listed.
            Assert.Equal("C1", Col(c.GetCLSTheoThang("KB1", 0, "", D, "12"), "macls"));
            // An order with no doctor keeps the catalogue's insurance flag in the BHYT list, not in the free-order list.
            Db.Exec("UPDATE current.chidinhcls SET manv = '' WHERE makb = 'KB1' AND macls = 'C1'");
            // With C2 excluded, the single value comes from C1, whose manv was just cleared.
            Assert.Equal("1", Col(c.GetCLSBHYTTheoThang("KB1", "'C2'", 0, D, "12"), "bhyt"));
            Assert.Equal("0", Col(c.GetCLSBHYTChiDinhTuDoTheoThang("KB1", "'C2'", 0, D, "12"), "bhyt"));
            // Every order had manv 'BS1', so this restores the fixture.
            Db.Exec("UPDATE current.chidinhcls SET manv = 'BS1'");
            // Orders on voucher CT1.
            foreach (int tk in new[] { 0, 1 })
            {
                // Both tk values are expected to give the same rows for voucher CT1 with loaixn
                // xn.
                Assert.Equal("C2", Col(c.GetCLSVP("BN1", "KB1", "CT1", "xn", 0, tk, D, "12"), "macls"));
                Assert.Equal("C2", Col(c.GetCLSVPChiDinhTuDo("BN1", "KB1", "CT1", "xn", 0, tk, D, "12"), "macls"));
                Assert.Equal("C2", Col(c.GetCLSVPChungTuDichVu("BN1", "KB1", "CT1", "xn", 0, tk, D, "12"), "macls"));
                // 3 is C2's dongiausd.
                Assert.Equal("3", Col(c.GetCLSVPTheoTyGia("BN1", "KB1", "CT1", "xn", 0, tk, D, "12"), "dongia"));
                Assert.Equal("C2", Col(c.GetCLSVPTheoThang("KB1", "CT1", "xn", 0, tk, D, "12"), "macls"));
            }
            // With voucher and type, only C2; with both empty, every KB1 order on D.
            Assert.Equal("C2", Col(c.GetChiDinhCLS("KB1", D, 0, "CT1", "xn"), "macls"));
            Assert.Equal("C1,C2", Col(c.GetChiDinhCLS("KB1", D, 0, "", ""), "macls"));
            // Inpatient record BA1: not yet on a voucher, with the store name.
            Assert.Equal("Xet nghiem", Col(c.GetCLSNoi("KB1", "BN1", "BA1", "", D), "diengiai"));
            Assert.Equal("C1", Col(c.GetCLSNoiChungTuDichVu("KB1", "BN1", "BA1", "", D), "macls"));
            // 2 is the dongiausd of BA1's C1.
            Assert.Equal("2", Col(c.GetCLSNoiTheoTyGia("KB1", "BN1", "BA1", "", D), "dongia"));
            Assert.Equal("C1", Col(c.GetCLSNoiTheoTyGiaChungTuDichVu("KB1", "BN1", "BA1", "", D), "macls"));
            // The TrungID forms take mabn before makb, unlike GetCLSNoi. They return the dmkhocls
            // name of C1's store XN.
            Assert.Equal("Xet nghiem", Col(c.GetCLSNoiTrungID("BN1", "KB1", "BA1", "", D), "diengiai"));
            Assert.Equal("Xet nghiem", Col(c.GetCLSNoiTrungIDChungTuDichVu("BN1", "KB1", "BA1", "", D), "diengiai"));
            Assert.Equal("Xet nghiem", Col(c.GetCLSNoiTrungIDTheoTyGia("BN1", "KB1", "BA1", "", D), "diengiai"));
            Assert.Equal("Xet nghiem", Col(c.GetCLSNoiTrungIDTheoTyGiaChungTuDichVu("BN1", "KB1", "BA1", "", D), "diengiai"));
            // BA1's order of 2 December is found with D but not with 1 December.
            Assert.Empty(c.GetCLSNoi("KB1", "BN1", "BA1", "", new DateTime(2026, 12, 1)).Rows);
            // The Temp and CoNgayHD forms look up by record and voucher, so BA1's order is first
            // put on CT2.
            Db.Exec("UPDATE current.chidinhcls SET soctvp = 'CT2' WHERE makb = 'BA1'");
            Assert.Equal("C1", Col(c.GetCLSNoiTemp("BA1", "CT2", D), "macls"));
            Assert.Equal("C1", Col(c.GetCLSNoiTempTheoTyGia("BA1", "CT2", D), "macls"));
            Assert.Equal("C1", Col(c.GetCLSNoiCoNgayHD("BA1", "BN1", "CT2", D), "macls"));
            Assert.Equal("C1", Col(c.GetCLSNoiTheoTyGiaCoNgayHD("BA1", "BN1", "CT2", D), "macls"));
        }

        /// <summary>
        /// Stamps orders with CT5 or CT6 and releases them, checking soctvp and dathu of every live
        /// order after each step.
        /// </summary>
        [Fact]
        public void ClinicalServiceVoucherMarks()
        {
            // KB1C1:CT51 reads as KB1's C1 on CT5 with dathu 1. BA1C1:0 is an empty soctvp with
            // dathu 0.
            Func<string> vp = () => Set("SELECT makb || macls || ':' || soctvp || dathu FROM current.chidinhcls WHERE xoa = 0 ORDER BY makb, macls");
            CanLamSang c = new CanLamSang();
            c.canlamsang = new HosFees.DataAccess.Entities.CanLamSang { Makb = "KB1", Mabn = "BN1", Maba = "", Soctvp = "CT5", Loaixn = "xn", Ngaykcb = D, Thangkt = "12" };
            // Only KB1's C1 changes; C2 on CT1 and BA1's order keep their values.
            c.UpdateCanLamSang("'C1'", 0);
            Assert.Equal("BA1C1:0,KB1C1:CT51,KB1C2:CT11", vp());
            // Clears CT5 and dathu from C1 and leaves C2's CT1.
            c.DeleteCanLamSang("CT5", "xn", 0, 0, 0);
            Assert.Equal("BA1C1:0,KB1C1:0,KB1C2:CT11", vp());
            InTrans(tr => c.UpdateCanLamSang("'C1'", 1, 0, tr));
            Assert.Equal("BA1C1:0,KB1C1:CT51,KB1C2:CT11", vp());
            InTrans(tr => c.DeleteCanLamSang("CT5", "xn", 0, 1, 0, tr));
            Assert.Equal("BA1C1:0,KB1C1:0,KB1C2:CT11", vp());
            // Inpatient record BA1: the list holds macls || category bhyt || order bhyt || toacon || dichvu.
            c.canlamsang = new HosFees.DataAccess.Entities.CanLamSang { Makb = "BA1", Mabn = "BN1", Maba = "BA1", Soctvp = "CT6", Loaixn = "xn", Ngaykcb = D, Thangkt = "12" };
            // 'C11100' is C1, then 1 from dmcls C1, 1 from the order's bhyt, and 0 each for toacon
            // and dichvu.
            c.UpdateCanLamSangNoi("'C11100'", D);
            // The BA1 row sorts first, so only its entry is checked.
            Assert.Equal("BA1C1:CT61", vp().Split(',')[0]);
            c.DeleteCanLamSangNoi("CT6", "xn", 1, D);
            InTrans(tr => c.UpdateCanLamSangNoi("'C11100'", D, tr));
            Assert.Equal("BA1C1:CT61", vp().Split(',')[0]);
            InTrans(tr => c.DeleteCanLamSangNoi("CT6", "xn", 1, D, tr));
            // The plain-code form also marks the inpatient order once Makb is BA1.
            InTrans(tr => c.UpdateCanLamSang("'C1'", 1, tr));
            Assert.Equal("BA1C1:CT61", vp().Split(',')[0]);
            c.DeleteCanLamSangNoi("CT6", "xn", 1, D);
            // Each stamp is released before the next form, so every form starts from an unpaid
            // row.
            Assert.Equal("BA1C1:0", vp().Split(',')[0]);
            // This form takes the full key with a date; its other overload takes the plain code
            // and a flag.
            c.UpdateCanLamSangBANgoaiTru("'C11100'", D);
            Assert.Equal("BA1C1:CT61", vp().Split(',')[0]);
            c.DeleteCanLamSangNoi("CT6", "xn", 1, D);
            c.UpdateCanLamSangBANgoaiTru("'C1'", 1);
            Assert.Equal("BA1C1:CT61", vp().Split(',')[0]);
            c.DeleteCanLamSangNoi("CT6", "xn", 1, D);
            // The daily form uses the order's own day, 2 December.
            c.UpdateCanLamSangNoiThuHangNgay("'C1'", new DateTime(2026, 12, 2));
            Assert.Equal("BA1C1:CT61", vp().Split(',')[0]);
            c.DeleteCanLamSangNoi("CT6", "xn", 1, D);
            // The service-only forms also stamp the empty service document number.
            c.UpdateCanLamSangNoiThuDichVuOnly("'C11100'", D);
            // soctvphd was empty and now holds CT6.
            Assert.Equal("CT6", Db.Scalar("SELECT soctvphd FROM current.chidinhcls WHERE makb = 'BA1'"));
            c.DeleteCanLamSangNoi("CT6", "xn", 1, D);
            // With soctvphd preset to HD9, the transactional form sets soctvp to CT6 and keeps
            // HD9.
            Db.Exec("UPDATE current.chidinhcls SET soctvphd = 'HD9' WHERE makb = 'BA1'");
            InTrans(tr => c.UpdateCanLamSangNoiThuDichVuOnly("'C11100'", D, tr));
            Assert.Equal("HD9", Db.Scalar("SELECT soctvphd FROM current.chidinhcls WHERE makb = 'BA1' AND soctvp = 'CT6'"));
        }

        /// <summary>
        /// Writes orders of visit KB2 from rows read off KB1, then edits and deletes them, using
        /// trangthai on each row.
        /// </summary>
        [Fact]
        public void ClinicalServiceOrdersWritten()
        {
            CanLamSang c = new CanLamSang();
            // KB1's orders on D serve as input rows for KB2.
            DataTable chiDinh = c.GetChiDinhCLS("KB1", D, 0, "", "");
            // Only this row, C1, is expected to be written; a second written row would add a value
            // to the check.
            chiDinh.Rows[0]["trangthai"] = 1;
            c.canlamsang = new HosFees.DataAccess.Entities.CanLamSang { Makb = "KB2", Mabn = "BN2", Madt = "BH", Ngaykcb = D, Thangkt = "12", Namkt = "2026", Taikhoan = "bs", Chidinh = chiDinh };
            Assert.True(c.Insert());
            // The stored C1 keeps KB1's quantity 2 and thanhtien 100000.
            Assert.Equal("C1:2:100000", Set("SELECT macls || ':' || soluong || ':' || thanhtien FROM current.chidinhcls WHERE makb = 'KB2'"));

            // trangthai 2: the stored order of that code and day is dropped and the edited one written.
            chiDinh = c.GetChiDinhCLS("KB2", D, 0, "", "");
            chiDinh.Rows[0]["trangthai"] = 2;
            chiDinh.Rows[0]["soluong"] = 3;
            c.canlamsang.Chidinh = chiDinh;
            Assert.True(c.Update());
            // The old row stays with xoa 1 and quantity 2, and the edited one has xoa 0 and
            // quantity 3. ORDER BY xoa DESC puts the old one first.
            Assert.Equal("1:2,0:3", Set("SELECT xoa || ':' || soluong FROM current.chidinhcls WHERE makb = 'KB2' ORDER BY xoa DESC"));

            // Cls takes the first KB2 row read back, and Ngayxoa gives the deletion day.
            c.canlamsang.Cls = c.GetChiDinhCLS("KB2", D, 0, "", "").Rows[0];
            c.canlamsang.Ngayxoa = D;
            Assert.True(c.Delete());
            // Both stored rows end with xoa 1.
            Assert.Equal("1,1", Set("SELECT xoa FROM current.chidinhcls WHERE makb = 'KB2'"));
        }

        /// <summary>
        /// Reads each Thuoc list for KB1 and BA1. It then adds a second store and a store 14 line
        /// to check duplicates and voucher filters.
        /// </summary>
        [Fact]
        public void DrugLists()
        {
            Thuoc t = new Thuoc();
            foreach (int tk in new[] { 0, 1 })
            {
                // Outpatient insured prescriptions of the visit (pharmacy store of the hospital).
                Assert.Equal("T1,T2", Col(t.GetThuocBHYT("BN1", "KB1", D, "12", "2026", tk), "mahh"));
                // Col keeps duplicates, so "T1,T2" means one T1 row. BA1's H3 is not read for KB1.
                Assert.Equal("T1,T2", Col(t.GetThuocBHYTChenhLechGiaThuoc("BN1", "KB1", D, "12", "2026", tk), "mahh"));
                Assert.Equal("T1,T2", Col(t.GetThuoc("BN1", "KB1", "", 0, tk, D, "12", "2026"), "mahh"));
                Assert.Equal("T1,T2", Col(t.GetThuocThuPhi1Lan("BN1", "KB1", "", 0, tk, D, "12", "2026"), "mahh"));
                Assert.Equal("T1,T2", Col(t.GetThuocChenhLechGiaThuoc("BN1", "KB1", "", 0, tk, D, "12", "2026"), "mahh"));
                Assert.Equal("T1,T2", Col(t.GetThuocTPHangNgay("BN1", "KB1", "", 0, tk, D, "12", "2026"), "mahh"));
                Assert.Equal("T1,T2", Col(t.GetThuocBHYTTheoThang("KB1", D, "12", "2026", tk), "mahh"));
                Assert.Equal("T1,T2", Col(t.GetThuocTheoThang("KB1", "", 0, tk, D, "12", "2026"), "mahh"));
            }
            // Without a voucher and with false, both codes are listed. With CT1 and true, only T9
            // is.
            Assert.Equal("T1,T2", Col(t.GetThuocNhaThuoc("BN1", "KB1", "", 0, D, "12", "2026", false), "mahh"));
            // H2 is the only retail xbl line.
            Assert.Equal("T1", Col(t.GetThuocBanLe("KB1", "", D, "12", "2026"), "mahh"));
            // Inpatient record BA1.
            Assert.Equal("T1", Col(t.GetThuocNoi("BN1", "BA1", "", D), "mahh"));
            // Each inpatient form returns H3's T1.
            Assert.Equal("T1", Col(t.GetThuocNoiCoNgayHD("BN1", "BA1", "", D), "mahh"));
            Assert.Equal("T1", Col(t.GetThuocNoiChenhLechGiaThuoc("BN1", "BA1", "", D), "mahh"));
            Assert.Equal("T1", Col(t.GetThuocNoiChenhLechGiaThuocCoNgayHD("BN1", "BA1", "", D), "mahh"));
            Assert.Equal("T1", Col(t.GetThuocNoiTemp("BN1", "BA1", "", D), "mahh"));
            // H3 is dated 2 December.
            Assert.Empty(t.GetThuocNoi("BN1", "BA1", "", new DateTime(2026, 12, 1)).Rows);
            // T1 stocked in a second pharmacy store too: each line is still listed, and summed, once.
            Db.Exec("INSERT INTO current.dmkhocp (khocp, khoaduoc, khocpc, loai) VALUES ('K3',1,'K3',1); INSERT INTO current.dmkho VALUES ('T1','K3',1);");
            // K3 is a second store holding T1, yet each list is expected to keep one T1 row.
            Assert.Equal("T1,T2", Col(t.GetThuocThuPhi1Lan("BN1", "KB1", "", 0, 0, D, "12", "2026"), "mahh"));
            Assert.Equal("T1", Col(t.GetThuocBanLe("KB1", "", D, "12", "2026"), "mahh"));
            // H3's 3 × 1000 stays 3000 rather than 6000.
            Assert.Equal("3000", Col(t.GetThuocNoiTemp("BN1", "BA1", "", D), "thanhtien"));
            Assert.Equal("3000", Col(t.GetThuocNoiCoNgayHD("BN1", "BA1", "", D), "thanhtien"));
            // Fee-paying (bhyt 0) lines of a voucher: pharmacy, ward cabinet, store 14.
            Db.Exec(@"UPDATE current.pshdxn SET madt = 'TP', soctvp = 'CT1' WHERE sohd = 'H1';
                      INSERT INTO current.dmkhocp (khocp, khoaduoc, khocpc, loai) VALUES ('14',2,'14',1);
                      INSERT INTO current.dmkho VALUES ('T9','14',0);
                      INSERT INTO current.dmthuoc (mahh, tenhh, dvt, kho) VALUES ('T9','Tu truc','vien','14');
                      INSERT INTO current.pshdxn (sohd, makh, mabn, loaixn, ngayhd, thangkt, namkt, noitru, khochan, mahh, madt, soluong, giaban, thanhtien, bhyt, toacon, toaxv, xoa, soctvp, kyhieu, loaitoa, toatutruc)
                        VALUES ('H9','KB1','BN1','xbb','2026-12-03','12','2026',0,'14','T9','TP',1,100,100,0,0,0,0,'CT1','',0,1);");
            // H1, now fee-paying on CT1, is listed and H9 is not.
            Assert.Equal("T1", Col(t.GetThuocDuoc("BN1", "KB1", "CT1", D, "12", "2026"), "mahh"));
            // H9 is a toatutruc 1 line of store 14, whose dmkhocp khoaduoc is 2.
            Assert.Equal("T9", Col(t.GetThuocTuTrucNhaThuoc("BN1", "KB1", "CT1", D, "12", "2026"), "mahh"));
            // The by-month form for CT1 returns T9, not T1.
            Assert.Equal("T9", Col(t.GetThuocDuocTheoThang("KB1", "CT1", D, "12", "2026"), "mahh"));
            Assert.Equal("T9", Col(t.GetThuocNhaThuoc("BN1", "KB1", "CT1", 0, D, "12", "2026", true), "mahh"));
        }

        /// <summary>
        /// Stamps drug lines with CT7 through each Thuoc update form and clears them, checking
        /// soctvp on every line.
        /// </summary>
        [Fact]
        public void DrugVoucherStamps()
        {
            // "H3:" means H3 carries no voucher.
            Func<string> vp = () => Set("SELECT sohd || ':' || soctvp FROM current.pshdxn ORDER BY sohd");
            Action clear = () => Db.Exec("UPDATE current.pshdxn SET soctvp = ''");
            Thuoc t = new Thuoc();
            t.thuoc = new HosFees.DataAccess.Entities.Thuoc { Makh = "KB1", Mabn = "BN1", Ngayhd = D, Thangkt = "12", Namkt = "2026", Soctvp = "CT7" };
            // Without a code list, KB1's H1 and H2 on D are stamped. H4 (toaxv 1) and BA1's H3 are
            // not.
            t.UpdateThuoc();
            Assert.Equal("H1:CT7,H2:CT7,H3:,H4:", vp()); clear();
            // With a code list, H4 is stamped and the retail H2 is not.
            t.UpdateThuoc("'T1','T2'", 0);
            Assert.Equal("H1:CT7,H2:,H3:,H4:CT7", vp());
            t.DeleteThuoc("CT7", 0);
            Assert.Equal("H1:,H2:,H3:,H4:", vp());
            InTrans(tr => t.UpdateThuoc("'T1'", 1, tr));
            Assert.Equal("H1:CT7,H2:,H3:,H4:", vp());
            InTrans(tr => t.DeleteThuoc("CT7", 1, tr));
            // 'T2' with 0, 0 stamps H4.
            InTrans(tr => t.UpdateThuoc("'T2'", 0, 0, tr));
            Assert.Equal("H1:,H2:,H3:,H4:CT7", vp());
            InTrans(tr => t.DeleteThuoc("CT7", 0, 0, tr));
            // The retail forms stamp H2 only, with or without a transaction.
            t.UpdateThuocBanLe("'T1'", 0);
            Assert.Equal("H1:,H2:CT7,H3:,H4:", vp()); clear();
            InTrans(tr => t.UpdateThuocBanLe("'T1'", 1, tr));
            Assert.Equal("H1:,H2:CT7,H3:,H4:", vp()); clear();
            // A retail sale recorded with its time of day is stamped as well.
            Db.Exec("UPDATE current.pshdxn SET ngayhd = '2026-12-03 10:00' WHERE sohd = 'H2'");
            t.UpdateThuocBanLe("'T1'", 0);
            Assert.Equal("H1:,H2:CT7,H3:,H4:", vp()); clear();
            InTrans(tr => t.UpdateThuocBanLe("'T1'", 0, tr));
            Assert.Equal("H1:,H2:CT7,H3:,H4:", vp()); clear();
            // Restores midnight so later steps see the fixture date.
            Db.Exec("UPDATE current.pshdxn SET ngayhd = '2026-12-03' WHERE sohd = 'H2'");
            // Only H4, the toaxv 1 line, is stamped even with T1 listed.
            t.UpdateThuocToaXuatVien("'T1','T2'", 0);
            Assert.Equal("H1:,H2:,H3:,H4:CT7", vp());
            t.DeleteThuocToaXuatVien("CT7", 0);
            InTrans(tr => t.UpdateThuocToaXuatVien("'T2'", 1, tr));
            Assert.Equal("H1:,H2:,H3:,H4:CT7", vp());
            InTrans(tr => t.DeleteThuocToaXuatVien("CT7", 1, tr));
            // Stamps the T1 lines H1 and H2 on D.
            t.UpdateThuocBANgoaiTru("'T1'", D);
            Assert.Equal("H1:CT7,H2:CT7,H3:,H4:", vp()); clear();
            // The daily form stamps the T2 line H4.
            t.UpdateBANgoaiTruThuHangNgay("'T2'", D);
            Assert.Equal("H1:,H2:,H3:,H4:CT7", vp()); clear();
            // Inpatient record: the list holds mahh || category bhyt || line bhyt || toacon.
            t.thuoc.Makh = "BA1";
            // 'T1110' is T1, 1 from T1's dmkho row, 1 for H3's bhyt and 0 for its toacon.
            t.UpdateThuocNoi("'T1110'", D);
            Assert.Equal("H1:,H2:,H3:CT7,H4:", vp());
            t.DeleteThuocNoi("CT7", D);
            InTrans(tr => t.UpdateThuocNoi("'T1110'", D, tr));
            Assert.Equal("H1:,H2:,H3:CT7,H4:", vp());
            InTrans(tr => t.DeleteThuocNoi("CT7", D, tr));
            Assert.Equal("H1:,H2:,H3:,H4:", vp());
            // A 'TMO' line of the record, which the inpatient reads leave out, is not marked paid.
            Db.Exec(@"INSERT INTO current.pshdxn (sohd, makh, mabn, loaixn, ngayhd, thangkt, namkt, noitru, khochan, mahh, madt, soluong, giaban, thanhtien, bhyt, toacon, xoa, soctvp, kyhieu, loaitoa)
                VALUES ('H5','BA1','BN1','xbb','2026-12-02','12','2026',1,'K1','T1','BH',3,1000,3000,1,0,0,'','TMO',0)");
            // H5 matches H3 on code, record, date, bhyt and toacon but carries kyhieu 'TMO'.
            t.UpdateThuocNoi("'T1110'", D);
            Assert.Equal("H1:,H2:,H3:CT7,H4:,H5:", vp());
        }

        /// <summary>
        /// A code list that is not quoted codes separated by commas throws ArgumentException. A
        /// valid call afterwards still writes.
        /// </summary>
        [Fact]
        public void MalformedCodeListIsRefusedBeforeAnyWrite()
        {
            CanLamSang c = new CanLamSang();
            c.canlamsang = new HosFees.DataAccess.Entities.CanLamSang { Makb = "KB1", Soctvp = "CT5", Loaixn = "xn", Ngaykcb = D, Thangkt = "12" };
            // C1 lacks quotes.
            Assert.Throws<ArgumentException>(() => c.UpdateCanLamSang("C1, 'C2'", 0));
            Thuoc t = new Thuoc();
            t.thuoc = new HosFees.DataAccess.Entities.Thuoc { Makh = "KB1", Ngayhd = D, Thangkt = "12", Namkt = "2026", Soctvp = "CT7" };
            // A trailing comma.
            Assert.Throws<ArgumentException>(() => t.UpdateThuoc("'T1',", 0));
            // No transaction was left open: the next write runs.
            c.UpdateCanLamSang("'C1'", 0);
            // CT5 on KB1's C1 shows that the valid call ran.
            Assert.Equal("CT5", Db.Scalar("SELECT soctvp FROM current.chidinhcls WHERE makb = 'KB1' AND macls = 'C1'"));
        }

        /// <summary>
        /// Settings hdthudichvu '4' and chenhlechgiathuoc '1' change which orders lose their paid
        /// mark and which key the inpatient drug stamp matches.
        /// </summary>
        [Fact]
        public void SettingsChangeWhatIsReleasedAndMatched()
        {
            // KB1's C1 becomes KH1, paid on CT1 with an empty soctvphd. C2 keeps soctvphd CT1 from
            // the fixture.
            Db.Exec(@"UPDATE current.chidinhcls SET macls = 'KH1', soctvp = 'CT1', loaixn = 'xn', dathu = 1, soctvphd = '' WHERE makb = 'KB1' AND macls = 'C1';
                      INSERT INTO current.system (tents, giatri) VALUES ('hdthudichvu','4'), ('chenhlechgiathuoc','1');");
            CanLamSang c = new CanLamSang();
            c.canlamsang = new HosFees.DataAccess.Entities.CanLamSang { Makb = "KB1" };
            // Examination fee with a difference keeps its paid mark when dathutienck is 1.
            InTrans(tr => c.DeleteCanLamSang("CT1", "xn", 0, 0, 1, tr));
            // C2 is released while KH1 keeps dathu 1.
            Assert.Equal("C2:0,KH1:1", Set("SELECT macls || ':' || dathu FROM current.chidinhcls WHERE makb = 'KB1' ORDER BY macls"));
            // hdthudichvu 4: an order already on a service document stays paid, the others return to unpaid.
            Db.Exec("UPDATE current.chidinhcls SET soctvp = 'CT1', loaixn = 'xn', dathu = 1 WHERE makb = 'KB1'");
            c.DeleteCanLamSang("CT1", "xn", 0, 0, 0);
            // Both lose soctvp, so C2 shows "1" with nothing after and KH1 shows "0". C2 keeps
            // dathu because its soctvphd is CT1; KH1's soctvphd is empty.
            Assert.Equal("C2:1,KH1:0", Set("SELECT macls || ':' || dathu || soctvp FROM current.chidinhcls WHERE makb = 'KB1' ORDER BY macls"));
            // chenhlechgiathuoc 1: the inpatient drug key leaves out the line bhyt.
            Thuoc t = new Thuoc();
            t.thuoc = new HosFees.DataAccess.Entities.Thuoc { Makh = "BA1", Soctvp = "CT7" };
            t.UpdateThuocNoi("'T1110'", D);
            // The four-part key no longer matches H3.
            Assert.Equal("", Db.Scalar("SELECT soctvp FROM current.pshdxn WHERE sohd = 'H3'"));
            // 'T110' is T1, dmkho 1 and toacon 0, with H3's bhyt left out.
            t.UpdateThuocNoi("'T110'", D);
            Assert.Equal("CT7", Db.Scalar("SELECT soctvp FROM current.pshdxn WHERE sohd = 'H3'"));
        }
    }
}
