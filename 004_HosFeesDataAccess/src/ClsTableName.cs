/*
 * Holds the schema-qualified PostgreSQL table names that data-access code builds its SQL from, as
 * public static strings that need no instance. The names fall into three runs. The first is
 * unprefixed fields naming tables in the current schema. The second is tbl_c_ fields, also in the
 * current schema. The third is tbl_s_ fields that repeat the tbl_c_ table names, in the same
 * order, in the store schema. The class also carries one protected flag for derived classes.
 */
using Npgsql;
using LibraryApp;

namespace HosFees.DataAccess
{
    /// <summary>
    /// The class can be instantiated and is not sealed, so other classes can derive from it to
    /// reach bThangKetChuyen. The table-name fields are static and are read through the class name,
    /// for example ClsTableName.tbl_dmthuoc, without creating an object.
    /// </summary>
    public class ClsTableName
    {
        #region Khai báo biến dùng chung DataAccess
        /// <summary>
        /// Nothing in this class assigns the flag, so it keeps the bool default of false unless a
        /// derived class sets it. Being protected, it is visible only to this class and its
        /// subclasses. Unlike the static names below, each instance has its own copy.
        /// </summary>
        protected bool bThangKetChuyen;

        /// <summary>
        /// Takes no arguments and sets no state. The static fields below are initialized once for
        /// the type, not per instance, so creating objects has no effect on them.
        /// </summary>
        public ClsTableName() { }

        /// <summary>
        /// Each value is written as schema.table, so PostgreSQL looks the table up in the named
        /// schema whatever the session search_path is. The fields are static but neither readonly
        /// nor const. Any code that assigns one changes the table that every later query in the
        /// process uses. Because they are not const, callers read the current value at run time
        /// instead of having it copied in at compile time.
        /// </summary>
        public static string tbl_cauhinhba = "current.cauhinhba";
        public static string tbl_cauhinhmay = "current.cauhinhmay";
        public static string tbl_chucnang = "current.chucnang";
        public static string tbl_dmautotext = "current.dmautotext";
        public static string tbl_dmbenhly = "current.dmbenhly";
        public static string tbl_dmbenhnhan = "current.dmbenhnhan";
        public static string tbl_dmbenhvien = "current.dmbenhvien";
        public static string tbl_dmbienchung = "current.dmbienchung";
        public static string tbl_dmbophan = "current.dmbophan";
        public static string tbl_dmcachdt = "current.dmcachdt";
        public static string tbl_dmcapdo = "current.dmcapdo";
        public static string tbl_dmchamsoc = "current.dmchamsoc";
        public static string tbl_dmchidinh = "current.dmchidinh";
        public static string tbl_dmchucai = "current.dmchucai";
        public static string tbl_dmchucvu = "current.dmchucvu";
        public static string tbl_dmchuyenkhoa = "current.dmchuyenkhoa";
        /// <summary>
        /// In this first run the field name is tbl_ followed by the exact table name, so tbl_dmbo
        /// maps to current.dmbo and tbl_bocls to current.bocls. Not every table here starts with
        /// dm.
        /// </summary>
        public static string tbl_dmbo = "current.dmbo";
        public static string tbl_bocls = "current.bocls";
        public static string tbl_dmcls = "current.dmcls";
        public static string tbl_dmdanhgia = "current.dmdanhgia";
        public static string tbl_dmdantoc = "current.dmdantoc";
        public static string tbl_dmdapung = "current.dmdapung";
        public static string tbl_dmdbtn = "current.dmdbtn";
        public static string tbl_dmdiadiem = "current.dmdiadiem";
        public static string tbl_dmdoituong = "current.dmdoituong";
        public static string tbl_dmdolot = "current.dmdolot";
        public static string tbl_dmdonvi = "current.dmdonvi";
        public static string tbl_dmdvt = "current.dmdvt";
        public static string tbl_dmgoithau = "current.dmgoithau";
        public static string tbl_dmhsba = "current.dmhsba";
        public static string tbl_dmhspa = "current.dmhspa";
        public static string tbl_dmhuyen = "current.dmhuyen";
        public static string tbl_dmicd = "current.dmicd";
        public static string tbl_dmkho = "current.dmkho";
        public static string tbl_dmkhocp = "current.dmkhocp";
        public static string tbl_dmkhoql = "current.dmkhoql";
        public static string tbl_dmloaibv = "current.dmloaibv";
        public static string tbl_dmloaick = "current.dmloaick";
        public static string tbl_dmloaicls = "current.dmloaicls";
        public static string tbl_dmloaidt = "current.dmloaidt";
        public static string tbl_dmloaidv = "current.dmloaidv";
        public static string tbl_dmloaikhoql = "current.dmloaikhoql";
        public static string tbl_dmloainv = "current.dmloainv";
        public static string tbl_dmloaipt = "current.dmloaipt";
        public static string tbl_dmloaiql = "current.dmloaiql";
        public static string tbl_dmloaitm = "current.dmloaitm";
        public static string tbl_dmloaixn = "current.dmloaixn";
        public static string tbl_dmmauda = "current.dmmauda";
        public static string tbl_dmmaytinh = "current.dmmaytinh";
        public static string tbl_dmmotabenhly = "current.dmmotabenhly";
        public static string tbl_dmnghe = "current.dmnghe";
        public static string tbl_dmngodoc = "current.dmngodoc";
        public static string tbl_dmnhanvien = "current.dmnhanvien";
        public static string tbl_dmnhomicd = "current.dmnhomicd";
        public static string tbl_dmnhommau = "current.dmnhommau";
        public static string tbl_dmnhomnd = "current.dmnhomnd";
        public static string tbl_dmnhomsp = "current.dmnhomsp";
        public static string tbl_dmnntn = "current.dmnntn";
        public static string tbl_dmnuoiduong = "current.dmnuoiduong";
        public static string tbl_dmoivo = "current.dmoivo";
        public static string tbl_dmphanicd = "current.dmphanicd";
        public static string tbl_dmphanung = "current.dmphanung";
        public static string tbl_dmphong = "current.dmphong";
        public static string tbl_dmplbenh = "current.dmplbenh";
        public static string tbl_dmppde = "current.dmppde";
        public static string tbl_dmppdt = "current.dmppdt";
        public static string tbl_dmpphoisinh = "current.dmpphoisinh";
        public static string tbl_dmppvc = "current.dmppvc";
        public static string tbl_dmquocgia = "current.dmquocgia";
        public static string tbl_dmsinhthiet = "current.dmsinhthiet";
        public static string tbl_dmsoyt = "current.dmsoyt";
        public static string tbl_dmtacvu = "current.dmtacvu";
        public static string tbl_dmtaibien = "current.dmtaibien";
        public static string tbl_dmtgsinhhoat = "current.dmtgsinhhoat";
        public static string tbl_dmtgtv = "current.dmtgtv";
        public static string tbl_dmthanhtoan = "current.dmthanhtoan";
        public static string tbl_dmthebhyt = "current.dmthebhyt";
        public static string tbl_dmthuoc = "current.dmthuoc";
        public static string tbl_dmtiemchung = "current.dmtiemchung";
        public static string tbl_dmtienthai = "current.dmtienthai";
        public static string tbl_dmtinh = "current.dmtinh";
        public static string tbl_dmtinhtrangkh = "current.dmtinhtrangkh";
        public static string tbl_dmtinhtrangoi = "current.dmtinhtrangoi";
        public static string tbl_dmtoathuoc = "current.dmtoathuoc";
        public static string tbl_dmtongiao = "current.dmtongiao";
        public static string tbl_dmtrinhdo = "current.dmtrinhdo";
        public static string tbl_dmttdt = "current.dmttdt";
        public static string tbl_dmttkhisinh = "current.dmttkhisinh";
        public static string tbl_dmtttv = "current.dmtttv";
        public static string tbl_dmxa = "current.dmxa";
        public static string tbl_dmxutri = "current.dmxutri";
        /// <summary>
        /// The eight entries from here to tbl_lichtruc complete the 99 unprefixed fields. Like the
        /// rest of that run, they live only in the current schema and have no tbl_s_ counterpart in
        /// the store run further down.
        /// </summary>
        public static string tbl_system = "current.system";
        public static string tbl_thangkt = "current.thangkt";
        public static string tbl_psndnhom = "current.psndnhom";
        public static string tbl_psquyennhom = "current.psquyennhom";
        public static string tbl_pssdmay = "current.pssdmay";
        public static string tbl_icdbacsi = "current.icdbacsi";
        public static string tbl_icdchuyenkhoa = "current.icdchuyenkhoa";
        public static string tbl_lichtruc = "current.lichtruc";
        /// <summary>
        /// From here on, the field names carry a c_ marker that is not part of the table name:
        /// tbl_c_bamat maps to current.bamat, not current.c_bamat. Each of these 66 fields has a
        /// twin in the store run with the same table name. Pointing a query at the store schema
        /// instead of the current one therefore means reading the s_ field in place of the c_ one.
        /// </summary>
        public static string tbl_c_bamat = "current.bamat";
        public static string tbl_c_bangoai = "current.bangoai";
        public static string tbl_c_barhm = "current.barhm";
        public static string tbl_c_batmh = "current.batmh";
        public static string tbl_c_bnnoitru = "current.bnnoitru";
        public static string tbl_c_bnsankhoa = "current.bnsankhoa";
        public static string tbl_c_bntruyenmau = "current.bntruyenmau";
        public static string tbl_c_capsoct = "current.capsoct";
        public static string tbl_c_chidinhcls = "current.chidinhcls";
        public static string tbl_c_chitietxn = "current.chitietxn";
        public static string tbl_c_chungtu = "current.chungtu";
        public static string tbl_c_chuyenphong = "current.chuyenphong";
        public static string tbl_c_congno = "current.congno";
        public static string tbl_c_ekippt = "current.ekippt";
        public static string tbl_c_hbcnsinhhoat = "current.hbcnsinhhoat";
        public static string tbl_c_hbdichte = "current.hbdichte";
        public static string tbl_c_hbhoisinh = "current.hbhoisinh";
        public static string tbl_c_hbphukhoa = "current.hbphukhoa";
        public static string tbl_c_hbqtkythai = "current.hbqtkythai";
        public static string tbl_c_hbqtsinhtruong = "current.hbqtsinhtruong";
        public static string tbl_c_hbsankhoa = "current.hbsankhoa";
        public static string tbl_c_hbtresosinh = "current.hbtresosinh";
        public static string tbl_c_hbtsbenh = "current.hbtsbenh";
        public static string tbl_c_kbdieuduong = "current.kbdieuduong";
        public static string tbl_c_kbhuyethoc = "current.kbhuyethoc";
        public static string tbl_c_kbmat = "current.kbmat";
        public static string tbl_c_kbmatgl = "current.kbmatgl";
        public static string tbl_c_kbmatlvn = "current.kbmatlvn";
        public static string tbl_c_kbmatte = "current.kbmatte";
        public static string tbl_c_kbphukhoa = "current.kbphukhoa";
        public static string tbl_c_kbrhm = "current.kbrhm";
        public static string tbl_c_kbsan = "current.kbsan";
        public static string tbl_c_kbthankinh = "current.kbthankinh";
        public static string tbl_c_kbtmh = "current.kbtmh";
        public static string tbl_c_kbtongquat = "current.kbtongquat";
        public static string tbl_c_kbtqmat = "current.kbtqmat";
        public static string tbl_c_kbtresosinh = "current.kbtresosinh";
        public static string tbl_c_kehoach = "current.kehoach";
        public static string tbl_c_khambenh = "current.khambenh";
        public static string tbl_c_ngaylv = "current.ngaylv";
        public static string tbl_c_nhatky = "current.nhatky";
        public static string tbl_c_phauthuat = "current.phauthuat";
        public static string tbl_c_psbnbienchung = "current.psbnbienchung";
        public static string tbl_c_psbntaibien = "current.psbntaibien ";
        public static string tbl_c_psdangky = "current.psdangky";
        public static string tbl_c_psdmtk = "current.psdmtk";
        public static string tbl_c_pshdxn = "current.pshdxn";
        public static string tbl_c_pshinhanh = "current.pshinhanh";
        public static string tbl_c_pshspa = "current.pshspa";
        public static string tbl_c_pskehoachct = "current.pskehoachct";
        public static string tbl_c_pskhamha = "current.pskhamha";
        public static string tbl_c_pskhamxn = "current.pskhamxn";
        public static string tbl_c_psmotabenhly = "current.psmotabenhly";
        public static string tbl_c_psmotaxn = "current.psmotaxn";
        public static string tbl_c_pssttcls = "current.pssttcls";
        public static string tbl_c_psthuocthau = "current.psthuocthau";
        public static string tbl_c_pstonkho = "current.pstonkho";
        public static string tbl_c_psttthuoc = "current.psttthuoc";
        public static string tbl_c_qtdieutri = "current.qtdieutri";
        public static string tbl_c_soba = "current.soba";
        public static string tbl_c_sobn = "current.sobn";
        public static string tbl_c_sokb = "current.sokb";
        public static string tbl_c_tainan = "current.tainan";
        public static string tbl_c_thuchi = "current.thuchi";
        public static string tbl_c_tksanbd = "current.tksanbd";
        /// <summary>
        /// This is the last entry of the current-schema c_ run. The store run that follows starts
        /// again from bamat and repeats this list entry for entry.
        /// </summary>
        public static string tbl_c_tongketba = "current.tongketba";
        /// <summary>
        /// Store run: the same 66 table names as the tbl_c_ run, in the same order, but under the
        /// store schema, so tbl_s_bamat maps to store.bamat. Keeping the two lists in step means
        /// every table added to or removed from one run is matched in the other at the same place.
        /// </summary>
        public static string tbl_s_bamat = "store.bamat";
        public static string tbl_s_bangoai = "store.bangoai";
        public static string tbl_s_barhm = "store.barhm";
        public static string tbl_s_batmh = "store.batmh";
        public static string tbl_s_bnnoitru = "store.bnnoitru";
        public static string tbl_s_bnsankhoa = "store.bnsankhoa";
        public static string tbl_s_bntruyenmau = "store.bntruyenmau";
        public static string tbl_s_capsoct = "store.capsoct";
        public static string tbl_s_chidinhcls = "store.chidinhcls";
        public static string tbl_s_chitietxn = "store.chitietxn";
        public static string tbl_s_chungtu = "store.chungtu";
        public static string tbl_s_chuyenphong = "store.chuyenphong";
        public static string tbl_s_congno = "store.congno";
        public static string tbl_s_ekippt = "store.ekippt";
        public static string tbl_s_hbcnsinhhoat = "store.hbcnsinhhoat";
        public static string tbl_s_hbdichte = "store.hbdichte";
        public static string tbl_s_hbhoisinh = "store.hbhoisinh";
        public static string tbl_s_hbphukhoa = "store.hbphukhoa";
        public static string tbl_s_hbqtkythai = "store.hbqtkythai";
        public static string tbl_s_hbqtsinhtruong = "store.hbqtsinhtruong";
        public static string tbl_s_hbsankhoa = "store.hbsankhoa";
        public static string tbl_s_hbtresosinh = "store.hbtresosinh";
        public static string tbl_s_hbtsbenh = "store.hbtsbenh";
        public static string tbl_s_kbdieuduong = "store.kbdieuduong";
        public static string tbl_s_kbhuyethoc = "store.kbhuyethoc";
        public static string tbl_s_kbmat = "store.kbmat";
        public static string tbl_s_kbmatgl = "store.kbmatgl";
        public static string tbl_s_kbmatlvn = "store.kbmatlvn";
        public static string tbl_s_kbmatte = "store.kbmatte";
        public static string tbl_s_kbphukhoa = "store.kbphukhoa";
        public static string tbl_s_kbrhm = "store.kbrhm";
        public static string tbl_s_kbsan = "store.kbsan";
        public static string tbl_s_kbthankinh = "store.kbthankinh";
        public static string tbl_s_kbtmh = "store.kbtmh";
        public static string tbl_s_kbtongquat = "store.kbtongquat";
        public static string tbl_s_kbtqmat = "store.kbtqmat";
        public static string tbl_s_kbtresosinh = "store.kbtresosinh";
        public static string tbl_s_kehoach = "store.kehoach";
        public static string tbl_s_khambenh = "store.khambenh";
        public static string tbl_s_ngaylv = "store.ngaylv";
        public static string tbl_s_nhatky = "store.nhatky";
        public static string tbl_s_phauthuat = "store.phauthuat";
        public static string tbl_s_psbnbienchung = "store.psbnbienchung";
        public static string tbl_s_psbntaibien = "store.psbntaibien ";
        public static string tbl_s_psdangky = "store.psdangky";
        public static string tbl_s_psdmtk = "store.psdmtk";
        public static string tbl_s_pshdxn = "store.pshdxn";
        public static string tbl_s_pshinhanh = "store.pshinhanh";
        public static string tbl_s_pshspa = "store.pshspa";
        public static string tbl_s_pskehoachct = "store.pskehoachct";
        public static string tbl_s_pskhamha = "store.pskhamha";
        public static string tbl_s_pskhamxn = "store.pskhamxn";
        public static string tbl_s_psmotabenhly = "store.psmotabenhly";
        public static string tbl_s_psmotaxn = "store.psmotaxn";
        public static string tbl_s_pssttcls = "store.pssttcls";
        public static string tbl_s_psthuocthau = "store.psthuocthau";
        public static string tbl_s_pstonkho = "store.pstonkho";
        public static string tbl_s_psttthuoc = "store.psttthuoc";
        public static string tbl_s_qtdieutri = "store.qtdieutri";
        public static string tbl_s_soba = "store.soba";
        public static string tbl_s_sobn = "store.sobn";
        public static string tbl_s_sokb = "store.sokb";
        public static string tbl_s_tainan = "store.tainan";
        public static string tbl_s_thuchi = "store.thuchi";
        public static string tbl_s_tksanbd = "store.tksanbd";
        /// <summary>
        /// The store run ends here, matching the last current-schema entry, tbl_c_tongketba, one
        /// for one.
        /// </summary>
        public static string tbl_s_tongketba = "store.tongketba";
        #endregion
    }
}
