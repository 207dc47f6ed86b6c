-- A few catalogue rows and one deleted receipt for the example (example/), loaded after db/hosfees.sql.
INSERT INTO current.dmdonvi (madv, tendv, loaidv, dieutri) VALUES ('K01', 'Khoa Noi', 1, 1), ('K02', 'Khoa Ngoai', 1, 1);
INSERT INTO current.dmphong (maphong, tenphong, madv, noingoai) VALUES ('P01', 'Phong kham 1', 'K01', 0);
INSERT INTO current.dmdoituong (madt, tendt, bhyt, tienck, tienskb) VALUES ('BH', 'Bao hiem y te', 1, 0, 0), ('TP', 'Thu phi', 0, 30000, 0);
INSERT INTO current.dmloaibv (maloai, tenloai) VALUES ('P01', 'Benh vien hang 1');
INSERT INTO current.dmloaicls (maloai, tenloai, kho) VALUES ('XN', 'Xet nghiem', 'CLS'), ('CDHA', 'Chan doan hinh anh', 'CLS');
INSERT INTO current.dmcls (macls, tencls, dvt, giabh, giadan, giadv, maloai, kho) VALUES
  ('XN01', 'Cong thuc mau', 'lan', 40000, 45000, 60000, 'XN', 'CLS'), ('HA01', 'Sieu am bung', 'lan', 43000, 50000, 80000, 'CDHA', 'CLS');
INSERT INTO current.dmbo (mabo, tenbo) VALUES ('B01', 'Bo xet nghiem co ban');
INSERT INTO current.bocls (mabo, macls, thutu) VALUES ('B01', 'XN01', 1);
INSERT INTO current.dmnhanvien (manv, taikhoan, holot, ten) VALUES ('NV01', 'thungan1', 'Nguyen Thi', 'Lan');
INSERT INTO current.nhatky (taikhoan, ngaygio, tenmay, tacvu, noidung, module) VALUES ('thungan1', '2026-12-01 08:30', 'QUAY1', 'Them', 'Them bien lai 0000001', '4');
INSERT INTO current.dmbenhnhan (mabn, holot, ten, diachi) VALUES ('BN01', 'Tran Van', 'Binh', 'Hue');
INSERT INTO current.psdangky (mabn, makb, maba, tuoi, dvttuoi) VALUES ('BN01', 'KB01', '', 34, 1);
INSERT INTO current.thuchi (mabn, makb, madt, madv, soct, sobl, quyen, khct, loai, ngayct, lydo, tenmay, thucthu, ptthu,
  noitru, xoa, ngayxoa, taikhoan, thangkt, namkt)
  VALUES ('BN01', 'KB01', 'TP', 'K01', 'QUAY1.00001/12', '0000001', 'Q01', 'AA', 'pt', '2026-12-01 08:30', 'Thu vien phi',
          'QUAY1', 45000, 100, 0, 1, '2026-12-02 10:00', 'thungan1', '12', '2026');
