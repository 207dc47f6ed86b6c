/*
 * Drives the receipt-book object DMQuyenBL through adding, finding, editing, listing, retiring,
 * re-enabling and deleting a book, and checks the stored rows and the journal line each step
 * writes. The constructor empties the book, receipt and journal tables before every fact. Every
 * call reads its input from the fields of dmQuyenBL as they stand at that moment, so the order of
 * the assignments and calls matters. An edit needs both the new values and the ...Chinh fields
 * holding the values to compare against, and a journal line is written only where they differ.
 */
using System;
using System.Data;
using System.Linq;
using HosFees.BusinessLogicV2;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Receipt books through HosFees.BusinessLogicV2.DMQuyenBL.</summary>
    public class ReceiptBookV2Tests
    {
        public ReceiptBookV2Tests()
        {
            Db.Exec("TRUNCATE current.dmquyenbl, current.thuchi, current.nhatky");
        }

        /// <summary>
        /// Builds an unsaved book with lower-case codes 'aa' and 'q01', numbered 0000001 to
        /// 0000050; nothing reaches the database until LuuThem.
        /// </summary>
        static DMQuyenBL NewBook()
        {
            DMQuyenBL bl = new DMQuyenBL();
            bl.dmQuyenBL.KyHieu = "aa"; bl.dmQuyenBL.Quyen = "q01";
            bl.dmQuyenBL.TuSo = "0000001"; bl.dmQuyenBL.DenSo = "0000050";
            bl.dmQuyenBL.TenLoaiBL = "Hóa đơn"; bl.dmQuyenBL.TaiKhoan = "thungan"; bl.dmQuyenBL.TenMay = "MAY1";
            return bl;
        }

        /// <summary>
        /// ctid orders entries that share a timestamp, so two log lines written in the same instant
        /// still give a single latest one.
        /// </summary>
        static string LastLog() => (string)Db.Scalar("SELECT tacvu || ': ' || noidung FROM current.nhatky ORDER BY ngaygio DESC, ctid DESC LIMIT 1");

        [Fact]
        public void ReceiptBookLifeCycle()
        {
            DMQuyenBL bl = NewBook();
            // The existence check takes quyen first, then kyhieu.
            Assert.False(bl.QuyenBLExists("Q01", "AA"));
            bl.LuuThem();
            // Stored in upper case: only the upper-case form finds it.
            Assert.True(bl.QuyenBLExists("Q01", "AA"));
            // The lower-case pair misses, so the check compares case-sensitively against the
            // stored codes.
            Assert.False(bl.QuyenBLExists("q01", "aa"));
            // The journal line records the codes as they were entered, in lower case, even though
            // the row is stored in upper case.
            Assert.Equal("Thêm quyển biên lai: Quyển: q01. Ký hiệu: aa. Từ số: 0000001. Đến số: 0000050. Loại: Hóa đơn", LastLog());

            DataRow row = bl.GetQuyenBL().Rows.Cast<DataRow>().Single();
            // tong and soluongton come back as doubles: 0000001 to 0000050 gives 50 numbers, all
            // still unused, and sohientai starts at tuso.
            Assert.Equal(new object[] { "AA", "Q01", 50d, "0000001", 50d, 1, "Hóa đơn" },
                new[] { row["kyhieu"], row["quyen"], row["tong"], row["sohientai"], row["soluongton"], row["loai"], row["tenloaibl"] });

            // The ...Chinh fields must hold the stored values; only DenSo differs, so only that
            // field is updated and logged as old->new.
            bl.dmQuyenBL.KyHieu = "AA"; bl.dmQuyenBL.Quyen = "Q01";
            bl.dmQuyenBL.KyHieuChinh = "AA"; bl.dmQuyenBL.QuyenChinh = "Q01"; bl.dmQuyenBL.TuSoChinh = "0000001";
            bl.dmQuyenBL.DenSoChinh = "0000050"; bl.dmQuyenBL.TenLoaiBLChinh = "Hóa đơn";
            bl.dmQuyenBL.DenSo = "0000100";
            bl.LuuChinh();
            Assert.Equal("0000100", Db.Scalar("SELECT denso FROM current.dmquyenbl"));
            Assert.Contains("Đến số [0000050->0000100]", LastLog());

            bl.dmQuyenBL.EnumLoaiBL = HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.HoaDon;
            // For a given type, two tables come back: every book of that type (tatca) and the
            // books still in use (dangsd); soluongton follows the widened range and is now 100.
            DataSet ds = bl.GetDMQuyenBL();
            Assert.Equal(new[] { "tatca", "dangsd" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray());
            Assert.Equal("AA_Q01", ds.Tables["dangsd"].Rows[0]["kyhieu_quyen"]);
            Assert.Equal(100d, ds.Tables["tatca"].Rows[0]["soluongton"]);

            // Unused: next number is the book's current number; then one past the highest receipt, deleted ones too.
            Assert.False(bl.DaSuDung);
            // While no receipt uses the book, the next number is just SoHienTai.
            bl.dmQuyenBL.SoHienTai = "0000001";
            Assert.Equal("0000001", bl.GetSoBLHienTai());
            // Receipts 0000007 and 0000012 (the second one deleted) are added; the next number
            // becomes 0000012 + 1 = 0000013, padded to seven digits, so deleted receipts still
            // hold their numbers.
            Db.Exec("INSERT INTO current.thuchi (quyen, khct, sobl, xoa) VALUES ('Q01','AA','0000007',0), ('Q01','AA','0000012',1)");
            Assert.True(bl.DaSuDung);
            Assert.Equal("0000013", bl.GetSoBLHienTai());

            // Retiring drops the book from dangsd and re-enabling brings it back; each step writes
            // its own journal line.
            bl.NgungSuDung();
            Assert.Empty(bl.GetDMQuyenBL().Tables["dangsd"].Rows);
            Assert.StartsWith("Ngưng sử dụng quyển biên lai", LastLog());
            bl.SuDungLai();
            Assert.Single(bl.GetDMQuyenBL().Tables["dangsd"].Rows);
            Assert.StartsWith("Sử dụng lại quyển biên lai", LastLog());

            // The fields now hold the upper-case codes, so the deletion is logged as Q01.
            bl.Xoa();
            Assert.False(bl.QuyenBLExists("Q01", "AA"));
            Assert.StartsWith("Xóa quyển biên lai: Quyển: Q01", LastLog());
        }

        [Fact]
        public void DuplicateBookIsRefusedAndUnchangedEditIsNotLogged()
        {
            NewBook().LuuThem();
            long logs = (long)Db.Scalar("SELECT count(*) FROM current.nhatky");
            // The second LuuThem with the same codes fails with a database exception and leaves
            // the journal count unchanged.
            Assert.ThrowsAny<Npgsql.NpgsqlException>(() => NewBook().LuuThem());
            Assert.Equal(logs, (long)Db.Scalar("SELECT count(*) FROM current.nhatky"));

            DMQuyenBL bl = NewBook();
            // The new values equal the ...Chinh ones, so LuuChinh finds no difference and writes
            // no journal line.
            bl.dmQuyenBL.KyHieu = bl.dmQuyenBL.KyHieuChinh = "AA"; bl.dmQuyenBL.Quyen = bl.dmQuyenBL.QuyenChinh = "Q01";
            bl.dmQuyenBL.TuSoChinh = "0000001"; bl.dmQuyenBL.DenSoChinh = "0000050"; bl.dmQuyenBL.TenLoaiBLChinh = "Hóa đơn";
            bl.LuuChinh();
            Assert.Equal(logs, (long)Db.Scalar("SELECT count(*) FROM current.nhatky"));
        }

        [Fact]
        public void BookListFiltersByType()
        {
            // There are three books of types 0, 2 and 4; TU's sohientai equals its denso of 10.
            Db.Exec(@"INSERT INTO current.dmquyenbl (kyhieu, quyen, loai, tuso, denso, sohientai, sudung) VALUES
                ('BL','1',0,'1','10','1',0), ('TU','2',2,'1','10','10',0), ('TG','3',4,'1','10','1',0)");
            DMQuyenBL bl = new DMQuyenBL();
            // With TamUng selected, only the TU book is listed.
            bl.dmQuyenBL.EnumLoaiBL = HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.TamUng;
            DataSet ds = bl.GetDMQuyenBL();
            Assert.Equal("TU", ds.Tables["tatca"].Rows.Cast<DataRow>().Single()["kyhieu"]);
            // At its last number, that number is still to be issued: still in use.
            Assert.Equal("TU", ds.Tables["dangsd"].Rows.Cast<DataRow>().Single()["kyhieu"]);
            bl.dmQuyenBL.EnumLoaiBL = HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.TatCa;
            // TatCa removes the type filter, so all three books are listed.
            Assert.Equal(3, bl.GetDMQuyenBL().Tables["tatca"].Rows.Count);
            bl.dmQuyenBL.EnumLoaiBL = HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.PhieuThuNB;
            // With PhieuThuNB selected, GetQuyenBL still returns TG, and its type is named 'Biên
            // lai tổng'.
            Assert.Equal("Biên lai tổng", bl.GetQuyenBL().Select("kyhieu = 'TG'")[0]["tenloaibl"]);
            // For HoanUng the DataSet has no tables at all, so a caller looking up 'tatca' by name
            // would get null.
            Assert.Empty(new DMQuyenBL { dmQuyenBL = { EnumLoaiBL = HosFees.DataAccessV2.DMQuyenBL.v_LoaiBL.HoanUng } }.GetDMQuyenBL().Tables);
        }
    }
}
