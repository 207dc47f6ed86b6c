/*
 * Each test empties the catalogue tables, refills them with a small fixed set of rows, then calls
 * the business-logic look-up classes and checks the rows or values they return. xUnit builds a new
 * instance for every fact, so the constructor's refill runs before each one and neither fact sees
 * the other's writes. One fact checks that each look-up returns the row of its code, including
 * values expected back in place of stored nulls. The other checks that a code or period matching
 * nothing gives an empty table.
 */
using System.Data;
using System.Linq;
using HosFees.BusinessLogic;
using Xunit;

namespace HosFees.Tests
{
    /// <summary>Catalogue look-ups through the business-logic classes.</summary>
    public class CatalogueTests
    {
        public CatalogueTests()
        {
            // TRUNCATE empties every table the look-ups read in one statement, current.system
            // included, so the counts asserted below depend only on these INSERTs. C1 is the
            // parent of C2 and C3, which differ only in gioitinh (1 and 0), while C1 itself has 2.
            Db.Exec(@"TRUNCATE current.dmphong, current.dmdonvi, current.dmloaibv, current.dmdoituong, current.dmloaicls,
                      current.dmcls, current.dmbo, current.bocls, current.dmchucai, current.nhatky, current.dmnhanvien, current.system;
                INSERT INTO current.dmphong VALUES ('P01','Phong kham 1','K01',0);
                INSERT INTO current.dmdonvi VALUES ('K01','Khoa noi','1');
                INSERT INTO current.dmloaibv VALUES ('L1','Hang 1');
                INSERT INTO current.dmdoituong (madt, tendt, bhyt, tienck, tienskb) VALUES ('BH','Bao hiem',1,5000,null);
                INSERT INTO current.dmloaicls VALUES ('XN','Xet nghiem','CLS');
                INSERT INTO current.dmcls (macls, tencls, dvt, giabh, giadan, giadv, maloai, kho, macha, gioitinh, sttxn)
                  VALUES ('C1','Cong thuc mau','lan',30000,40000,50000,'XN','CLS',null,2,1),
                         ('C2','Hong cau','lan',1,2,3,'XN','CLS','C1',1,2), ('C3','Hong cau nu','lan',1,2,3,'XN','CLS','C1',0,3);
                INSERT INTO current.dmbo VALUES ('B1','Bo xet nghiem');
                INSERT INTO current.bocls VALUES ('B1','C1',1);
                INSERT INTO current.dmchucai (macc, maql, moi, ptthu, tienthu) VALUES ('A','A',0,100,0), ('B','A',1,20,5);
                INSERT INTO current.dmnhanvien VALUES ('NV1','thungan','Nguyen Van','An');
                INSERT INTO current.nhatky VALUES ('thungan','2026-11-03 08:00','MAY1','Xoa','xoa chung tu','4',null),
                                                  ('thungan','2026-12-01 09:00','MAY1','Sua','sua chung tu','4',null),
                                                  ('khac','2026-12-01 09:00','MAY2','Sua','phan he khac','2',null);");
        }

        [Fact]
        public void LookUpsReturnTheRowsOfTheirCode()
        {
            // Rows[0] is read directly because the fixture holds exactly one row for each code.
            Assert.Equal("Phong kham 1", new DmPhong().GetPhong("P01").Rows[0]["tenphong"]);
            Assert.Equal("Khoa noi", new DmDonVi().GetDonVi("K01").Rows[0]["tendv"]);
            Assert.Equal("Hang 1", new DmLoaiBv().GetLoaiBv("L1").Rows[0]["tenloai"]);
            // Single() also asserts that BH has exactly one row; tienskb was inserted as null and
            // is expected back as 0, and tienck as the decimal 5000.
            DataRow doiTuong = new DoiTuong().GetDoiTuong("BH").Rows.Cast<DataRow>().Single();
            Assert.Equal(5000m, doiTuong["tienck"]);
            Assert.Equal(0m, doiTuong["tienskb"]);
            Assert.Equal("XN", new DmLoaiCLS().GetLoaiCLS().Rows[0]["maloai"]);

            DataTable cls = new DmCLS().GetCLS(1);
            Assert.Equal(30000m, cls.Select("macls = 'C1'")[0]["giabh"]);
            // C1 was stored with a null macha, and the expected value is a single space.
            Assert.Equal(" ", cls.Select("macls = 'C1'")[0]["macha"]);
            // Sub-items of C1 for a man (gioitinh 1): his own and the ones for both (2), not the woman's.
            Assert.Equal(new[] { "C2" }, new DmCLS().GetCLSCon("C1", 1).Rows.Cast<DataRow>().Select(r => (string)r["macls"]).ToArray());

            // The first table holds the sets, and a relation named ChiTiet links them to their
            // items; B1 has the single item C1.
            DataSet bo = new DmBo().GetDmBo();
            Assert.Single(bo.Tables[0].Rows[0].GetChildRows("ChiTiet"));

            // Both rows share maql 'A' and differ in moi, so the second argument decides which row
            // comes back: 1 gives row B with ptthu 20, and 0 gives row A.
            Assert.Equal(20m, new ChuCai().GetChuCai("A", 1).Rows[0]["ptthu"]);
            Assert.Equal("A", new ChuCai().GetChuCai("A", 0).Rows[0]["macc"]);

            // Three journal rows exist but only two are expected; the first carries the staff
            // name, holot and ten joined by a space, found through the account thungan.
            DataTable nhatKy = new NhatKy().GetNhatKy();
            Assert.Equal(2, nhatKy.Rows.Count);
            Assert.Equal("Nguyen Van An", nhatKy.Rows[0]["nhanvien"]);
            // Month and year are passed as strings; only 'sua chung tu' is expected, although the
            // 'phan he khac' row falls in the same month.
            Assert.Equal("sua chung tu", new NhatKy().GetNhatKyTheoThang("12", "2026").Rows.Cast<DataRow>().Single()["noidung"]);
        }

        [Fact]
        public void FilterThatMatchesNothingGivesNoRows()
        {
            // A code or period that matches nothing yields an empty table, not null and not an
            // exception.
            Assert.Empty(new DmPhong().GetPhong("XX").Rows);
            Assert.Empty(new DoiTuong().GetDoiTuong("XX").Rows);
            Assert.Empty(new DmCLS().GetCLSCon("XX", 1).Rows);
            Assert.Empty(new NhatKy().GetNhatKyTheoThang("1", "2020").Rows);
        }
    }
}
