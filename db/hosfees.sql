-- HosFees database schema: the tables, columns and functions the jobs' SQL reads and writes,
-- in their plainest form (types taken from how the code reads and writes them).
-- Loaded by db/pg-start.sh; it drops and recreates the schemas, so it can be loaded again.
SET client_min_messages = warning;
DROP SCHEMA IF EXISTS current CASCADE;
-- reports is built by the code itself (RptFees.UpNewReports) from current's tables; dropped so a reload starts clean.
DROP SCHEMA IF EXISTS reports CASCADE;
CREATE SCHEMA current;

-- System parameters (read by the parameter lookups: tents -> giatri).
CREATE TABLE current.system (id numeric, tents varchar(100), diengiai text, giatri text, loai varchar(20), module varchar(20));
-- Default settings, for the parameters the reports cannot do without: cphivanchuyentt is read with Convert.ToInt16,
-- bctonghop picks the column the report SQL selects as doituong/dtbhyt ("1" the split form, any other value the "0" form).
INSERT INTO current.system (tents, giatri) VALUES ('cphivanchuyentt', '0'), ('bctonghop', '0');

-- Catalogues
CREATE TABLE current.dmphong (maphong varchar(20) PRIMARY KEY, tenphong varchar(200), madv varchar(20), noingoai numeric);
CREATE TABLE current.dmdonvi (madv varchar(20) PRIMARY KEY, tendv varchar(200), loaidv numeric, dieutri numeric);
CREATE TABLE current.dmloaibv (maloai varchar(20) PRIMARY KEY, tenloai varchar(200), ptthanhtoan varchar);
CREATE TABLE current.dmdoituong (madt varchar(20) PRIMARY KEY, tendt varchar(200), bhyt numeric DEFAULT 0, tienck numeric, tienskb numeric);
CREATE TABLE current.dmloaicls (maloai varchar(20) PRIMARY KEY, tenloai varchar(200), kho varchar(20));
CREATE TABLE current.dmcls (macls varchar(20) PRIMARY KEY, tencls varchar(300), dvt varchar(50),
  giabh numeric DEFAULT 0, giadan numeric DEFAULT 0, giadv numeric DEFAULT 0, giausd numeric DEFAULT 0, giavon numeric DEFAULT 0,
  giabh03 numeric, giadan03 numeric, giadv03 numeric, giabh07 numeric, giadan07 numeric, giadv07 numeric,
  maloai varchar(20), kho varchar(20), macha varchar(20), laybo numeric DEFAULT 0, slmau numeric DEFAULT 0,
  ldanh numeric, bhyt numeric DEFAULT 0, ktcao numeric, sudung numeric DEFAULT 1, gioitinh numeric DEFAULT 2, sttxn numeric,
  maloaipt varchar(20), loaicpnoibo varchar(20), bc_tiendichvu numeric, covid19 numeric, thuchien numeric, lsbh numeric, lste numeric, lstp numeric);
CREATE TABLE current.dmbo (mabo varchar(20) PRIMARY KEY, tenbo varchar(200));
CREATE TABLE current.bocls (mabo varchar(20), macls varchar(20), thutu numeric);
CREATE TABLE current.dmchucai (macc varchar(20), maql varchar(20), moi numeric, ptthu numeric, tienthu numeric, dvktc numeric, vanchuyen numeric);
CREATE TABLE current.dmnhanvien (manv varchar(20), taikhoan varchar(50), holot varchar(100), ten varchar(50));
CREATE TABLE current.nhatky (taikhoan varchar(50), ngaygio timestamp, tenmay varchar(100), tacvu varchar(200), noidung text, module varchar(10), hoadon varchar(50));

-- Receipts, vouchers and numbering
-- oid (also in chidinhcls, pshdxn): row id the reports copy as psoid; PG 12+ has no system oid.
CREATE TABLE current.thuchi (sobl varchar, mabn varchar, taikhoan varchar, xoa numeric, soctbltong varchar,
  quyen varchar, soct varchar, makb varchar, thucthuct numeric, psdabaocao varchar, madt varchar, loai varchar,
  khct varchar, thangkt varchar, loaibldv numeric, nhathuoc numeric, solanin numeric DEFAULT 0, lydo varchar, madv varchar,
  ngayct timestamp, thucthu numeric, noitru numeric, dabctonghop numeric, psmato varchar, ngayxoa timestamp,
  dain numeric, nguoigiao varchar, namkt varchar, maphong varchar, nguoinhan varchar, phienban varchar, ptthu numeric,
  thuesuat numeric, diachi varchar, tongtien numeric, miengiam numeric, thucthu_dichvunt numeric, tuoi numeric,
  tenmay varchar, dvttuoi numeric, masothue varchar, thatthu numeric, tendonvibn varchar, theodoi varchar,
  tamung numeric, hinhthucthanhtoan varchar, psptthu numeric, thucthu_thuong numeric, psvanchuyen numeric,
  thucthu_dichvu numeric, thucthubh numeric, thucthutp numeric, tachhd varchar, hddt_dvt varchar, ptthu_bh2 numeric,
  hddt_dongia numeric, thucthubh_bh2 numeric, psvanchuyen_bh2 numeric, hddt_soluong numeric, pay_qrid varchar,
  loaikh numeric, thucthu_tienich numeric, chuyenptluu varchar, khct_hddt varchar, lydo_dichvu varchar,
  lydo_thuong varchar, mgdongchitracls numeric, mienchitra numeric, mienchitra_bh2 numeric, nammp varchar,
  ngaymp timestamp, oid bigserial, pay_payid varchar, quyen_hddt varchar, sobl_hddt varchar, tachhd_ps numeric,
  thangmp varchar, thucthu_dongchitracls numeric, thucthu_pay numeric,
  thatthuchenhlech numeric, matracuu_hddt varchar, taikhoanthue varchar,
  lydo_dichvunt varchar, nguonkhac numeric, hddt_thaythe numeric, cccd varchar, qhns varchar, synchddt numeric, sobl_hddt_old varchar);
CREATE TABLE current.chungtu (mabn varchar, makh varchar, dathu numeric, xoa numeric, loaixn varchar, ngayhd timestamp,
  ghino numeric, thangkt varchar, tenkhbl varchar, diachibl varchar, toatutruc numeric, noitru numeric, tuoibl numeric,
  dvttuoibl numeric, gioitinhbl numeric, loaitoa numeric, madv varchar, sohd varchar, taikham numeric);
CREATE TABLE current.capsoct (stt integer, loaixn varchar, tenmay varchar, thangkt varchar, namkt varchar,
  maloai varchar);
-- Updates go by (kyhieu, quyen); GetQuyenBL groups by it and selects sohientai.
CREATE TABLE current.dmquyenbl (kyhieu varchar, quyen varchar, loai integer, tuso varchar, sudung numeric,
  denso varchar, sohientai varchar, thuesuathddt numeric, PRIMARY KEY (kyhieu, quyen));
CREATE TABLE current.xtrareports (noid numeric, reports varchar, loai varchar, diengiai varchar, tenmay varchar,
  tenmayw varchar, module varchar);
CREATE TABLE current.cauhinhmay (tenmay varchar, cauhinhbienlai text, tenmayw varchar, module varchar,
  cauhinhhoadon text);

-- Registrations, visits and inpatients
CREATE TABLE current.psdangky (mabn varchar, madv varchar, makb varchar, maba varchar, dathu numeric, tienck numeric,
  thangkt varchar, madt varchar, tuoi numeric, tienskb numeric, namkt varchar, dvttuoi numeric, ngaydk timestamp,
  mathe varchar, xoa numeric, macc varchar, themoi numeric, tuyen numeric, tiepnhan varchar, luongtt numeric,
  tienthu numeric, psphaitra numeric, mabvdk varchar, maphong varchar, ttkham numeric, ngaytaikham timestamp,
  cbsv numeric, ptthu numeric, vanchuyen numeric, tienthu_ktc numeric, bant numeric, cv2384 numeric, dain numeric,
  mienchitra numeric, ngayinphieu timestamp, ngaymienct timestamp, ptngansach numeric, sdnguonkhac numeric,
  tuyenbv numeric);
CREATE TABLE current.khambenh (makb varchar, mabn varchar, ngaykcb timestamp, giokb timestamp, kqcdoan varchar,
  kqcdoanp varchar, maphong varchar, namkt varchar, thangkt varchar, tinhtrang numeric, xoa numeric);
CREATE TABLE current.bnnoitru (maba varchar, mabn varchar, makb varchar, soluu varchar, madt varchar, ngayvv timestamp,
  madv varchar, ravien numeric, ngayrv timestamp, mathe varchar, namvien numeric, kqcdoan varchar, macc varchar,
  thangrv varchar, tienthu numeric, tuyen numeric, namrv varchar, ptthu numeric, vanchuyen numeric, ptngansach numeric,
  mienchitra numeric, maxt varchar, ngaymienct timestamp, ngaymienct_ketthuc timestamp, bant numeric, cbsv numeric,
  cv2384 numeric, henrv numeric, mabvdk varchar, makq varchar, maphong varchar, namkt varchar, ngaykcb timestamp,
  ngaytoangoaitru timestamp, ptthuxv numeric, sdnguonkhac numeric, thangkt varchar, themoi numeric, tienhotro numeric,
  tienthu_ktc numeric, toangoaitru numeric, tthotro numeric, tuyenbv numeric, xoa numeric);
CREATE TABLE current.ttcon (mabnme varchar, mabame varchar, loaitt numeric, maba varchar, ptthu numeric,
  mienchitra numeric, ngaymienct timestamp, ngaymienct_ketthuc timestamp, mabvdk varchar, macc varchar, mathe varchar,
  ptngansach numeric, sdnguonkhac numeric, tienthu_ktc numeric, tuyen numeric, vanchuyen numeric);
CREATE TABLE current.chuyenphong (mabn varchar, makb varchar, maba varchar, madvn varchar, mapn varchar,
  ketthuc numeric);

-- Clinical-service orders, drug lines and stores
-- No kho column: the "GROUP BY ..., kho" queries need dmcls.kho to be the only kho.
CREATE TABLE current.chidinhcls (mabn varchar, xoa numeric, macls varchar, makb varchar, thanhtien numeric,
  dathu numeric, noitru numeric, maba varchar, soctvp varchar, madt varchar, soctvpbltong varchar, soctvphd varchar,
  soctvpcl varchar, ngaykcb timestamp, dongia numeric, soluong numeric, chenhlech numeric, giabh numeric,
  ghino numeric, madv varchar, thangkt varchar, bhyt numeric, manv varchar, ktcao numeric, loaixn varchar,
  dongiausd numeric, dichvu numeric, maphong varchar, namkt varchar, miengiam numeric, thanhtienmg numeric,
  tygia numeric, toacon numeric, stt numeric, pttraituyen numeric, ptmiengiam numeric, thanhtienusd numeric,
  ldanh numeric, dath numeric, dain numeric, taikhoan varchar, tenmay varchar, maicd varchar, kqcdoan varchar,
  bant numeric, chiphint numeric, macon varchar, mathe varchar, ngayxoa timestamp, oid bigserial, pay_payid varchar,
  sdnguonkhac numeric);
CREATE TABLE current.pshdxn (soctvp varchar, madt varchar, mahh varchar, makh varchar, xoa numeric, mabn varchar,
  sohd varchar, madv varchar, ngayhd timestamp, loaixn varchar, toacon numeric, thangkt varchar, khochan varchar,
  bhyt numeric, noitru numeric, namkt varchar, thanhtien numeric, kyhieu varchar, giaban numeric, loaitoa numeric,
  giabhyt numeric, toatutruc numeric, giavat numeric, toaxv numeric, soluong numeric, visa varchar,
  thanhtienbhyt numeric, soctvphd varchar, theodon numeric, macon varchar, oid bigserial, sdnguonkhac numeric,
  tienvat numeric, khole varchar, pay_payid varchar, sohdx varchar, dain numeric, giolap timestamp, maphong varchar,
  mathe varchar);
CREATE TABLE current.dmthuoc (mahh varchar, kho varchar, tenhh varchar, dvt varchar, thuocsd numeric, t_trantt numeric,
  stent numeric, viemganc numeric, covid19 numeric, tienich numeric, khoql varchar, manhom varchar, vatnhap numeric);
CREATE TABLE current.dmkho (mahh varchar, makho varchar, bhyt numeric);
CREATE TABLE current.dmkhocls (kho varchar, diengiai varchar, bhyt numeric);
CREATE TABLE current.dmkhocp (khocp varchar, khoaduoc numeric, khocpc varchar, loai numeric);
CREATE TABLE current.dmloaikhoql (diengiai varchar, kho varchar);
CREATE TABLE current.dmloaipt (maloai varchar, tenloai varchar);
CREATE TABLE current.dmloaicpnoibo (loaicpnoibo varchar, diengiai varchar);

-- Patients, debts and advances
CREATE TABLE current.dmbenhnhan (mabn varchar, holot varchar, ten varchar, diachi varchar, gioitinh numeric,
  ngaysinh timestamp, cmnd varchar, diachinoict varchar, dienthoai varchar, giayks varchar, maqg varchar, maxa varchar,
  mstnoict varchar, noict varchar, pay_pan varchar);
CREATE TABLE current.congno (mabn varchar, nodk numeric, nock numeric, tungoaitru numeric, maba varchar, makb varchar,
  xoa numeric, madv varchar, psno numeric, tamung numeric, ngayrv timestamp, mabant varchar, ngayvv timestamp,
  thu numeric, thangkt varchar, chi numeric, namkt varchar, miengiam numeric, ngayxoa timestamp, thatthu numeric,
  matphieu numeric, ngaymg timestamp, tuoi numeric, ngaytt timestamp, dvttuoi numeric, taikhoanmg varchar,
  taikhoantt varchar, thangmg varchar, nammg varchar, thangtt varchar, namtt varchar, ghichumg varchar,
  ghichutt varchar);
CREATE TABLE current.benhnhanno (mabn varchar, makb varchar, taikhoanghi varchar, taikhoanxoa varchar, dathu numeric,
  xoa numeric, thangkt varchar, ngaydk timestamp, soctvp varchar, namkt varchar, ngayxoa timestamp, ngayct timestamp,
  madt varchar, loaixn varchar, mathe varchar, madv varchar, tuoi numeric, dvttuoi numeric, tuyen numeric,
  tongps numeric, ptthu numeric, tongno numeric);
-- Amounts start at 0: the insert omits them and the update adds to them.
CREATE TABLE current.congnotu (mabn varchar, makb varchar, maba varchar, noitru numeric, tamung numeric DEFAULT 0,
  hoanung numeric DEFAULT 0, cuoiky numeric DEFAULT 0, dauky numeric DEFAULT 0, dvttuoi numeric, tuoi numeric);
CREATE TABLE current.pscongnotu (mabn varchar, makb varchar, maba varchar, noitru numeric, soct varchar,
  ngayct timestamp, loai varchar, tamung numeric, hoanung numeric, thangkt varchar, namkt varchar, namthang numeric);
CREATE TABLE current.quytamung (mabn varchar, makb varchar, hoten varchar, thucthu numeric, theodoi varchar);
CREATE TABLE current.tamungt05 (mabn varchar, makb varchar, thucthu numeric, theodoi varchar, hoten varchar);

-- Fee-collection teams and their reports
CREATE TABLE current.psdmtothuphi (ttpmato varchar, ttpquydauky numeric, ttpdiengiai varchar, ttpxoa numeric);
CREATE TABLE current.pstothuphi (ttptaikhoanlap varchar, ttptongcon numeric, ttpsoct varchar, ttpthangkt varchar,
  ttpmato varchar, ttptaikhoan varchar, ttpnamkt varchar, ttpxoa numeric, ttpngaylap timestamp, ttpdain numeric,
  ttpquydauky numeric, ttptongthucthu numeric, ttptongchi numeric, ttpquycuoiky numeric, ttptongnop numeric,
  ttpchitietnop varchar, ttpngayxoa timestamp);

-- A visit's actual-collection difference, lowered when a voucher that carried one is deleted.
CREATE TABLE current.bninfo (mabn varchar, makb varchar, maba varchar, thatthuchenhlech numeric);

-- Accounting periods and working days (thang is "MM/YYYY")
CREATE TABLE current.thangkt (ngaybd timestamp, ngaykt timestamp, thang varchar, dakhoa boolean, thangkt varchar,
  namkt varchar);
CREATE TABLE current.ngaylv (thang varchar, dakhoa boolean, ngay timestamp);

-- Relations read under an f prefix: plain views over the tables.
CREATE VIEW current.fchidinhcls AS SELECT * FROM current.chidinhcls;
CREATE VIEW current.fpsdangky AS SELECT * FROM current.psdangky;
CREATE VIEW current.fpshdxn AS SELECT * FROM current.pshdxn;

-- sumtext(text): concatenation of the group's values.
CREATE AGGREGATE current.sumtext(text) (SFUNC = textcat, STYPE = text, INITCOND = '');

-- generatesohd(month, year, machine/team, loaixn, maloai): next voucher number from current.capsoct,
-- tenmay.NNNNN/month (stt + 1, 1 when no counter); the counter itself is advanced by the callers.
-- Npgsql 4.1 calls it with named arguments "$1".."$5", hence those names (and SQL, as PL/pgSQL refuses them).
CREATE FUNCTION current.generatesohd("$1" text, "$2" text, "$3" text, "$4" text, "$5" text) RETURNS text LANGUAGE sql AS $$
  SELECT $3 || '.' || lpad((COALESCE(max(stt), 0) + 1)::text, 5, '0') || '/' || $1
    FROM current.capsoct WHERE thangkt = $1 AND namkt = $2 AND tenmay = $3 AND loaixn = $4 AND maloai = $5
$$;
