/*
 * Wraps one fee entity and one data adapter. The code fills the entity from call arguments or form
 * controls, then loads parameter, document, drug, paraclinical and debt tables into the entity's
 * sub-objects through the adapter. From those it works out how the selected charges split between
 * the insured part and the part the person pays, and builds the reason-for-collection text. Save,
 * delete and print calls go straight to the adapter with the same entity. Every method shares
 * objCPhiBenhNhan as its state, so InitCPhiBenhNhan and SetHtThamSo should run before loadChungTu,
 * loadThemCT, CalFees or GetLyDoThu, because these read entity fields and index Htthamso directly.
 * CalFees combines totals exposed by the entity's ThuocV2 and CanLamSangV2 objects with the dtCLS,
 * dtThuocCal and dtCLSCal tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using OTH.Adapter.Common;
using OTH.Common;
using OTH.Common.Gas;
using HosFees.BusinessLogic;
using HosFees.DataAccess;
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using OTH.ClsPostgres;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Holds exactly one adapter and one entity. Each public method reads or writes that entity, so
    /// one instance carries the state of one fee calculation between calls, and callers have to
    /// keep the order of loading, calculating and saving themselves.
    /// </summary>
    public class CPhiBenhNhan
    {
        /// <summary>
        /// Lý do thu tiên Thu Tổng ,Thu Phí, BHYT, Thu Dịch Vụ
        /// </summary>
        public string Lydothu { get; set; } = "";
        /// <summary>
        /// Set together with Lydothu by either GetLyDoThu overload when the reason table has
        /// entries, then passed through ReplaceViettac with the same expansion flag as Lydothu.
        /// </summary>
        public string Lydothu_Thuphi { get; set; } = "";
        public string Lydothu_BHYT { get; set; } = "";
        public string Lydothu_Dichvu { get; set; } = "";
        
        #region  Variable

        /// <summary>
        /// All database reads and writes go through this adapter. Most calls pass it the whole
        /// entity rather than single values, so the adapter sees whatever fields the earlier steps
        /// left on the entity.
        /// </summary>
        protected HosFees.DataAccess.Adapters.CPhiBenhNhan objCPhiBenhNhanAdapter = new HosFees.DataAccess.Adapters.CPhiBenhNhan();
        /// <summary>
        /// Shared state for every method. It is exposed as cpbenhnhan, and the property setter
        /// replaces it wholesale.
        /// </summary>
        protected HosFees.DataAccess.Entities.CPhiBenhNhan objCPhiBenhNhan = new HosFees.DataAccess.Entities.CPhiBenhNhan();
        #endregion

        #region Constructor and destructor

        /// <summary>
        /// The field initialisers already create the adapter and the entity, so the constructor has
        /// nothing left to set up.
        /// </summary>
        public CPhiBenhNhan()
        {
        }

        #endregion

        #region Copy

        /// <summary>
        /// MemberwiseClone copies every instance field, including the backing fields of the four
        /// reason strings. The adapter and entity fields are references, so the clone and this
        /// instance then share the same adapter and entity objects.
        /// </summary>
        public CPhiBenhNhan ShallowCopy()
        {
            return (CPhiBenhNhan)this.MemberwiseClone();
        }

        /// <summary>
        /// Unlike ShallowCopy, this carries over only the adapter and entity fields. The four
        /// reason strings keep their empty defaults on the new instance.
        /// </summary>
        public CPhiBenhNhan Copy()
        {
            CPhiBenhNhan _myClone = new CPhiBenhNhan();
            _myClone.objCPhiBenhNhanAdapter = objCPhiBenhNhanAdapter;
            _myClone.objCPhiBenhNhan = objCPhiBenhNhan;
            // Setting cpbenhnhan writes objCPhiBenhNhan again with the value already assigned on
            // the line above, so the result is the same.
            _myClone.cpbenhnhan = cpbenhnhan;
            return _myClone;
        }

        #endregion

        #region Property

        /// <summary>
        /// Plain access to the shared entity. Methods below read it through this property and
        /// through the field interchangeably, and both refer to the same object.
        /// </summary>
        public HosFees.DataAccess.Entities.CPhiBenhNhan cpbenhnhan
        {
            get
            {
                return objCPhiBenhNhan;
            }

            set
            {
                objCPhiBenhNhan = value;
            }
        }

        #endregion

        #region InitCPhiBenhNhan

        /// <summary>
        /// Copies the arguments onto the entity in one pass. The optional string parameters default
        /// to empty strings, so a caller that leaves them out overwrites any earlier values of
        /// those fields with "".
        /// </summary>
        public void InitCPhiBenhNhan(string mabn, string makb, string maba, decimal ptthu, string macc, decimal tienthu_ktc, decimal psvanchuyen, decimal tienthu, int v_frm, string thangkt, string namkt, DateTime ngaylv, int dtbhyt, int tuyen, string tenmay, string loai, HosFees.DataAccess.Entities.CPhiBenhNhan.LoaiBN v_LoaiBN, string MaQuocGia, string thangvv, string namvv, string thangrv, string namrv, string TaiKhoanLV, decimal ptthu_bh2, string macc_bh2, decimal tienthu_ktc_bh2, decimal psvanchuyen_bh2, decimal tienthu_bh2, int tuyen_bh2, string maba_bh2, DateTime ngaykcb_cuoi, string thangbn, string nambn, decimal mienchitra, decimal mienchitra_bh2, bool VPNhaThuoc, decimal cv2384, bool bHDThuDichVu_PS, decimal sdnguonkhac, decimal sdnguonkhac_bh2, string pay_pan = "", string ngaymienct = "", string thanglv = "", string namlv = "", string diachi = "", string ngaysinhStr = "", string donvi = "", string doituong = "", string dienthoai = "", string ngaymienct_ketthuc = "", string ngaymienct_bh2 = "", string ngaymienct_ketthuc_bh2 = "")
        {
            objCPhiBenhNhan.Mabn = mabn;
            objCPhiBenhNhan.Makb = makb;
            objCPhiBenhNhan.Maba = maba;

            objCPhiBenhNhan.Ptthu = ptthu;
            objCPhiBenhNhan.Macc = macc;
            objCPhiBenhNhan.Tienthu_ktc = tienthu_ktc;
            objCPhiBenhNhan.Psvanchuyen = psvanchuyen;
            objCPhiBenhNhan.Tienthu = tienthu;
            objCPhiBenhNhan.V_frm = v_frm;
            objCPhiBenhNhan.Thangkt = thangkt;
            objCPhiBenhNhan.Namkt = namkt;
            objCPhiBenhNhan.Ngaylv = ngaylv;
            objCPhiBenhNhan.Dtbhyt = dtbhyt;
            objCPhiBenhNhan.Tuyen = tuyen;
            objCPhiBenhNhan.Tenmay = tenmay;
            objCPhiBenhNhan.Loai = loai;
            objCPhiBenhNhan.v_LoaiBN = v_LoaiBN;
            objCPhiBenhNhan.MaQuocGia = MaQuocGia;
            objCPhiBenhNhan.ThangVV = thangvv;
            objCPhiBenhNhan.NamVV = namvv;
            objCPhiBenhNhan.ThangRV = thangrv;
            objCPhiBenhNhan.NamRV = namrv;
            objCPhiBenhNhan.TaiKhoanLV = TaiKhoanLV;

            // The second-card fields, with suffix _BH2, are written before NullCPhi is called and
            // before CoBHYT2 is derived from MaBA_BH2.
            objCPhiBenhNhan.Ptthu_BH2 = ptthu_bh2;
            objCPhiBenhNhan.Macc_BH2 = macc_bh2;
            objCPhiBenhNhan.Tienthu_ktc_BH2 = tienthu_ktc_bh2;
            objCPhiBenhNhan.Psvanchuyen_BH2 = psvanchuyen_bh2; ;
            objCPhiBenhNhan.Tienthu_BH2 = tienthu_bh2;
            objCPhiBenhNhan.Tuyen_BH2 = tuyen_bh2;
            objCPhiBenhNhan.MaBA_BH2 = maba_bh2;
            objCPhiBenhNhan.NullCPhi();
            // CoBHYT2 is true whenever MaBA_BH2 is not equal to "", so a null maba_bh2 also sets
            // it. CoBHYT2 chooses between the one-card and two-card branches in CalFees.
            if (objCPhiBenhNhan.MaBA_BH2 != "") { objCPhiBenhNhan.CoBHYT2 = true; }
            else { objCPhiBenhNhan.CoBHYT2 = false; }
            objCPhiBenhNhan.NgayKCB_Cuoi = ngaykcb_cuoi;
            objCPhiBenhNhan.ThangBN = thangbn;
            objCPhiBenhNhan.NamBN = nambn;
            objCPhiBenhNhan.MienChiTra = mienchitra;
            objCPhiBenhNhan.MienChiTra_BH2 = mienchitra_bh2;
            objCPhiBenhNhan.VPNhaThuoc = VPNhaThuoc;
            objCPhiBenhNhan.CV2384 = cv2384;

            objCPhiBenhNhan.HDThuDichVu_PS = bHDThuDichVu_PS;

            objCPhiBenhNhan.Sdnguonkhac = sdnguonkhac;
            objCPhiBenhNhan.Sdnguonkhac_bh2 = sdnguonkhac_bh2;
            objCPhiBenhNhan.Pay_pan = pay_pan;
            objCPhiBenhNhan.Ngaymienct = ngaymienct;
            objCPhiBenhNhan.ThangLV = thanglv;
            objCPhiBenhNhan.NamLV = namlv;
            objCPhiBenhNhan.diachi = diachi;
            objCPhiBenhNhan.ngaysinhStr = ngaysinhStr;
            objCPhiBenhNhan.donvi = donvi;
            objCPhiBenhNhan.doituong = doituong;
            objCPhiBenhNhan.dienthoai = dienthoai;

            objCPhiBenhNhan.ngaymienct_ketthuc = ngaymienct_ketthuc;
            objCPhiBenhNhan.ngaymienct_bh2 = ngaymienct_bh2;
            objCPhiBenhNhan.ngaymienct_ketthuc_bh2 = ngaymienct_ketthuc_bh2;
            
        }

        /// <summary>
        /// Overload for form controls. Each value is read by reflection from the control's Text or
        /// Value property, so every object passed must expose the named property; otherwise
        /// GetProperty returns null and the GetValue call throws.
        /// </summary>
        public void InitCPhiBenhNhan(object mabn, object makb, object maba, object ptthu, object macc, object tienthu_ktc, object psvanvanchuyen, object tienthu, int v_frm, string thangkt, string namkt, DateTime ngaylv, object dtbhyt, object tuyen, string tenmay, string loai, HosFees.DataAccess.Entities.CPhiBenhNhan.LoaiBN v_LoaiBN, string MaQuocGia, string thangvv, string namvv, string thangrv, string namrv, string TaiKhoanLV, decimal ptthu_bh2, string macc_bh2, decimal tienthu_ktc_bh2, decimal psvanchuyen_bh2, decimal tienthu_bh2, int tuyen_bh2, string maba_bh2, DateTime ngaykcb_cuoi, string thangbn, string nambn, decimal mienchitra, decimal mienchitra_bh2, bool VPNhaThuoc, decimal cv2384, bool bHDThuDichVu_PS, decimal sdnguonkhac, decimal sdnguonkhac_bh2, string pay_pan = "", string ngaymienct = "", string thanglv = "", string namlv = "", string diachi = "", string ngaysinhStr = "", string donvi = "", string doituong = "", string dienthoai = "", string ngaymienct_ketthuc = "", string ngaymienct_bh2 = "", string ngaymienct_ketthuc_bh2 = "")
        {
            // A null Text becomes an empty string, and any other Text is stored through ToString.
            // The property is looked up twice for each field.
            objCPhiBenhNhan.Mabn = mabn.GetType().GetProperty("Text").GetValue(mabn, null) is null ? "" : mabn.GetType().GetProperty("Text").GetValue(mabn, null).ToString();
            objCPhiBenhNhan.Makb = makb.GetType().GetProperty("Text").GetValue(makb, null) is null ? "" : makb.GetType().GetProperty("Text").GetValue(makb, null).ToString();
            objCPhiBenhNhan.Maba = maba.GetType().GetProperty("Text").GetValue(maba, null) is null ? "" : maba.GetType().GetProperty("Text").GetValue(maba, null).ToString();
            // Prefixing "0" lets a null Value convert to zero, because null concatenated with a
            // string gives just "0". A Value of 15 becomes "015", which converts to 15, and 12.5
            // becomes "012.5".
            objCPhiBenhNhan.Ptthu = Convert.ToDecimal("0" + ptthu.GetType().GetProperty("Value").GetValue(ptthu, null));
            objCPhiBenhNhan.Macc = macc.GetType().GetProperty("Text").GetValue(macc, null) is null ? "" : macc.GetType().GetProperty("Text").GetValue(macc, null).ToString();
            objCPhiBenhNhan.Tienthu_ktc = Convert.ToDecimal("0" + tienthu_ktc.GetType().GetProperty("Value").GetValue(tienthu_ktc, null));
            objCPhiBenhNhan.Psvanchuyen = Convert.ToDecimal("0" + psvanvanchuyen.GetType().GetProperty("Value").GetValue(psvanvanchuyen, null));
            objCPhiBenhNhan.Tienthu = Convert.ToDecimal("0" + tienthu.GetType().GetProperty("Value").GetValue(tienthu, null));
            objCPhiBenhNhan.V_frm = v_frm;
            objCPhiBenhNhan.Thangkt = thangkt;
            objCPhiBenhNhan.Namkt = namkt;
            objCPhiBenhNhan.Ngaylv = ngaylv;
            // Same "0"-prefix conversion, but to Int16, so a missing Value gives 0 for Dtbhyt.
            objCPhiBenhNhan.Dtbhyt = Convert.ToInt16("0" + dtbhyt.GetType().GetProperty("Value").GetValue(dtbhyt, null));
            // Tuyen becomes 1 only when the control's Text equals "Trái tuyến" exactly; any other
            // text, or a null Text, gives 0. The typed overload takes tuyen as a number instead.
            objCPhiBenhNhan.Tuyen = Convert.ToString(tuyen.GetType().GetProperty("Text").GetValue(tuyen, null) is null ? "" : tuyen.GetType().GetProperty("Text").GetValue(tuyen, null)).Equals("Trái tuyến") ? 1 : 0;
            objCPhiBenhNhan.Tenmay = tenmay;
            objCPhiBenhNhan.Loai = loai;
            objCPhiBenhNhan.v_LoaiBN = v_LoaiBN;
            objCPhiBenhNhan.MaQuocGia = MaQuocGia;
            objCPhiBenhNhan.ThangVV = thangvv;
            objCPhiBenhNhan.NamVV = namvv;
            objCPhiBenhNhan.ThangRV = thangrv;
            objCPhiBenhNhan.NamRV = namrv;
            objCPhiBenhNhan.TaiKhoanLV = TaiKhoanLV;

            objCPhiBenhNhan.Ptthu_BH2 = ptthu_bh2;
            objCPhiBenhNhan.Macc_BH2 = macc_bh2;
            objCPhiBenhNhan.Tienthu_ktc_BH2 = tienthu_ktc_bh2;
            objCPhiBenhNhan.Psvanchuyen_BH2 = psvanchuyen_bh2; ;
            objCPhiBenhNhan.Tienthu_BH2 = tienthu_bh2;
            objCPhiBenhNhan.Tuyen_BH2 = tuyen_bh2;
            objCPhiBenhNhan.MaBA_BH2 = maba_bh2;
            objCPhiBenhNhan.NullCPhi();

            // Same rule as in the typed overload: a non-empty MaBA_BH2 switches on the two-card
            // calculation.
            if (objCPhiBenhNhan.MaBA_BH2 != "") { objCPhiBenhNhan.CoBHYT2 = true; }
            else { objCPhiBenhNhan.CoBHYT2 = false; }
            objCPhiBenhNhan.NgayKCB_Cuoi = ngaykcb_cuoi;
            objCPhiBenhNhan.ThangBN = thangbn;
            objCPhiBenhNhan.NamBN = nambn;
            objCPhiBenhNhan.MienChiTra = mienchitra;
            objCPhiBenhNhan.MienChiTra_BH2 = mienchitra_bh2;
            objCPhiBenhNhan.VPNhaThuoc = VPNhaThuoc;
            objCPhiBenhNhan.CV2384 = cv2384;

            objCPhiBenhNhan.HDThuDichVu_PS = bHDThuDichVu_PS;

            objCPhiBenhNhan.Sdnguonkhac = sdnguonkhac;
            objCPhiBenhNhan.Sdnguonkhac_bh2 = sdnguonkhac_bh2;
            objCPhiBenhNhan.Pay_pan = pay_pan;
            objCPhiBenhNhan.Ngaymienct = ngaymienct;
            objCPhiBenhNhan.ThangLV = thanglv;
            objCPhiBenhNhan.NamLV = namlv;
            objCPhiBenhNhan.diachi = diachi;
            objCPhiBenhNhan.ngaysinhStr = ngaysinhStr;
            objCPhiBenhNhan.donvi = donvi;
            objCPhiBenhNhan.doituong = doituong;
            objCPhiBenhNhan.dienthoai = dienthoai;
            objCPhiBenhNhan.ngaymienct_ketthuc = ngaymienct_ketthuc;
            objCPhiBenhNhan.ngaymienct_bh2 = ngaymienct_bh2;
            objCPhiBenhNhan.ngaymienct_ketthuc_bh2 = ngaymienct_ketthuc_bh2;
        }
        #endregion

        #region RefeshBN

        /// <summary>
        /// Forwards the keys to the adapter and returns its Hashtable. Unlike most methods here it
        /// neither reads nor writes the shared entity.
        /// </summary>
        public Hashtable RefeshBN(string mabn, string makb, string maba, int V_frm)
        {
            return objCPhiBenhNhanAdapter.RefeshBN(mabn, makb, maba, V_frm);
        }

        #endregion RefeshBN

        #region SetHtthamso
        /// <summary>
        /// Loads the parameter table into Htthamso and copies the service-billing settings onto the
        /// CLS and drug sub-objects. loadChungTu, loadThemCT, CalFees and GetLyDoThu index Htthamso
        /// directly, so this must have run before them or those lookups hit a null table.
        /// </summary>
        public void SetHtThamSo()
        {
            try
            {
                objCPhiBenhNhan.Htthamso = objCPhiBenhNhanAdapter.GetHtThamSo();
                // If the adapter returns null or an empty table, the four sys fields keep whatever
                // values they already had.
                if (objCPhiBenhNhan.Htthamso != null && objCPhiBenhNhan.Htthamso.Count > 0)
                {
                    // The Hashtable indexer returns null for a missing key, and that null is
                    // turned into an empty string here rather than throwing.
                    objCPhiBenhNhan.CanLamSangV2.sysHDThuDichVu = objCPhiBenhNhan.Htthamso["hdthudichvu"] is null ? "" : objCPhiBenhNhan.Htthamso["hdthudichvu"].ToString();
                    objCPhiBenhNhan.CanLamSangV2.sysHDThuDichVuTP = objCPhiBenhNhan.Htthamso["hdthudichvutp"] is null ? "" : objCPhiBenhNhan.Htthamso["hdthudichvutp"].ToString();
                    objCPhiBenhNhan.CanLamSangV2.sysHDThuDichVu_PS = objCPhiBenhNhan.Htthamso["hdthudichvu_ps"] is null ? "" : objCPhiBenhNhan.Htthamso["hdthudichvu_ps"].ToString();
                    // ThuocV2 receives only the hdthudichvu setting; the tp and ps variants are
                    // copied to CanLamSangV2 alone.
                    objCPhiBenhNhan.ThuocV2.sysHDThuDichVu = objCPhiBenhNhan.Htthamso["hdthudichvu"] is null ? "" : objCPhiBenhNhan.Htthamso["hdthudichvu"].ToString();
                }

            }
            catch (Exception exx)
            {
                // The exception goes to CommonMethod.LogException together with this method's
                // information, and whatever that call returns is thrown to the caller.
                throw CommonMethod.LogException(exx, new StackFrame().GetMethod());
            }

        }

        #endregion SetHtthamso

        #region SetNgaySYS

        public void SetNgaySYS()
        {
            // NgaySYS comes from the adapter rather than from the local clock.
            objCPhiBenhNhan.NgaySYS = objCPhiBenhNhanAdapter.GetDateTimeSys();

        }
        #endregion SetNgaySYS

        #region LoadDsDonVi

        /// <summary>
        /// Replaces dtDsDonVi with the adapter's list and sets madv as its primary key, which lets
        /// callers use Rows.Find by madv. Setting the key throws if madv holds duplicate or null
        /// values.
        /// </summary>
        public void loadDsDonVi()
        {
            // A new empty table is assigned before the query, so if the adapter call throws, the
            // field holds an empty table rather than the previous list.
            objCPhiBenhNhan.dtDsDonVi = new DataTable();

            try
            {
                objCPhiBenhNhan.dtDsDonVi = objCPhiBenhNhanAdapter.GetDsDonVi();
                this.cpbenhnhan.dtDsDonVi.PrimaryKey = new DataColumn[] { cpbenhnhan.dtDsDonVi.Columns["madv"] };

            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadDsDonVi

        #region LoadDsBenhNhan

        /// <summary>
        /// Same pattern as loadDsDonVi: an empty table first, then the adapter's list built from
        /// the current entity.
        /// </summary>
        public void loadDsBenhNhan()
        {
            objCPhiBenhNhan.dtDsBenhNhan = new DataTable();

            try
            {
                objCPhiBenhNhan.dtDsBenhNhan = objCPhiBenhNhanAdapter.GetDsBenhNhan(objCPhiBenhNhan);

            }
            catch (Exception exx)
            {
                throw exx;

            }

        }

        #endregion LoadDsBenhNhan

        #region LoadChungTu

        /// <summary>
        /// Loads every document of the current record into dtChungTuAll, then keeps in dtChungTu
        /// only the rows that fit the VPNhaThuoc mode and the vpnhathuoc parameter.
        /// </summary>
        public void loadChungTu()
        {
            objCPhiBenhNhan.ChungTuV2.dtChungTu = new DataTable();
            objCPhiBenhNhan.ChungTuV2.MaBN = this.cpbenhnhan.Mabn;
            // With V_frm 0 the lookup key is Makb; any other V_frm uses Maba instead.
            objCPhiBenhNhan.ChungTuV2.MaKB = this.cpbenhnhan.V_frm == 0 ? cpbenhnhan.Makb : cpbenhnhan.Maba;
            try
            {

                objCPhiBenhNhan.ChungTuV2.dtChungTuAll = new DataTable();
                objCPhiBenhNhan.ChungTuV2.dtChungTu = new DataTable();
                objCPhiBenhNhan.ChungTuV2.dtChungTuAll = objCPhiBenhNhanAdapter.GetChungTu(objCPhiBenhNhan);

                // Clone copies the columns without any rows, so dtChungTu starts empty but with
                // the right schema. If no filter below keeps any row, it stays that way.
                if (objCPhiBenhNhan.ChungTuV2.dtChungTuAll.IsNotNull()) {
                    objCPhiBenhNhan.ChungTuV2.dtChungTu = objCPhiBenhNhan.ChungTuV2.dtChungTuAll.Clone();
                }

                if (objCPhiBenhNhan.ChungTuV2.dtChungTuAll.IsRowCountGreater0())
                {
                    // In VPNhaThuoc mode only rows whose nhathuoc value converts to 1 are kept.
                    if (objCPhiBenhNhan.VPNhaThuoc) {                        
                        EnumerableRowCollection<DataRow> rows =  objCPhiBenhNhan.ChungTuV2.dtChungTuAll.AsEnumerable().Where(row => row["nhathuoc"].toDecimal().Equals(1));
                        // CopyToDataTable throws on an empty sequence, so the Any check guards it.
                        // With no match, the schema-only clone from above remains.
                        if (rows.IsNotNullAndAny()) objCPhiBenhNhan.ChungTuV2.dtChungTu = rows.CopyToDataTable();
                    }
                    else if (!objCPhiBenhNhan.VPNhaThuoc && objCPhiBenhNhan.Htthamso["vpnhathuoc"].toVString().Equals("1")) {
                        // Outside VPNhaThuoc mode, a vpnhathuoc parameter of "1" keeps every row.
                        // Copy takes the rows as well as the schema.
                        objCPhiBenhNhan.ChungTuV2.dtChungTu = objCPhiBenhNhan.ChungTuV2.dtChungTuAll.Copy();
                    }
                    else {
                        // Any other case keeps only rows whose nhathuoc value converts to 0.
                        EnumerableRowCollection<DataRow> rows = objCPhiBenhNhan.ChungTuV2.dtChungTuAll.AsEnumerable().Where(row => row["nhathuoc"].toDecimal().Equals(0));
                        if (rows.IsNotNullAndAny()) objCPhiBenhNhan.ChungTuV2.dtChungTu = rows.CopyToDataTable();
                    }

                }
            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadChungTu

        #region LoadTUChungTu

        /// <summary>
        /// Fills the TamUng document table from the current entity, with the same empty-table-first
        /// pattern as the other load methods.
        /// </summary>
        public void loadTUChungTu()
        {
            objCPhiBenhNhan.TamUng.dtChungTu = new DataTable();
            try
            {
                objCPhiBenhNhan.TamUng.dtChungTu = objCPhiBenhNhanAdapter.GetTUChungTu(objCPhiBenhNhan);

            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadTUChungTu

        #region LoadThuoc

        /// <summary>
        /// Picks the retail query when v_LoaiBN is BanLe and the regular query otherwise; the
        /// result replaces dtThuoc.
        /// </summary>
        public void loadThuoc()
        {

            objCPhiBenhNhan.ThuocV2.dtThuoc = new DataTable();
            try
            {
                if (objCPhiBenhNhan.v_LoaiBN == HosFees.DataAccess.Entities.CPhiBenhNhan.LoaiBN.BanLe)
                {
                    objCPhiBenhNhan.ThuocV2.dtThuoc = objCPhiBenhNhanAdapter.GetThuocBanLe(objCPhiBenhNhan);
                }
                else
                {
                    objCPhiBenhNhan.ThuocV2.dtThuoc = objCPhiBenhNhanAdapter.GetThuoc(objCPhiBenhNhan);
                }

            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadThuoc

        #region LoadThuocREFESH

        /// <summary>
        /// Runs the same two queries as loadThuoc but writes the result to dtThuocREFESH, so
        /// dtThuoc is left as it was.
        /// </summary>
        public void loadThuocREFESH()
        {


            objCPhiBenhNhan.ThuocV2.dtThuocREFESH = new DataTable();
            try
            {
                if (objCPhiBenhNhan.v_LoaiBN == HosFees.DataAccess.Entities.CPhiBenhNhan.LoaiBN.BanLe)
                {
                    objCPhiBenhNhan.ThuocV2.dtThuocREFESH = objCPhiBenhNhanAdapter.GetThuocBanLe(objCPhiBenhNhan);
                }
                else
                {
                    objCPhiBenhNhan.ThuocV2.dtThuocREFESH = objCPhiBenhNhanAdapter.GetThuoc(objCPhiBenhNhan);
                }

            }
            catch (Exception exx)
            {
                throw exx;
            }
        }

        #endregion LoadThuocREFESH

        #region LoadThuocNT

        /// <summary>
        /// Always uses GetThuocNT, whatever v_LoaiBN is, and overwrites dtThuoc, replacing anything
        /// loadThuoc stored there.
        /// </summary>
        public void loadThuocNT()
        {

            objCPhiBenhNhan.ThuocV2.dtThuoc = new DataTable();
            try
            {
                objCPhiBenhNhan.ThuocV2.dtThuoc = objCPhiBenhNhanAdapter.GetThuocNT(objCPhiBenhNhan);
            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadThuocNT

        #region LoadThuocNTREFESH

        /// <summary>
        /// NT query again, this time writing dtThuocREFESH and leaving dtThuoc untouched.
        /// </summary>
        public void loadThuocNTREFESH()
        {


            objCPhiBenhNhan.ThuocV2.dtThuocREFESH = new DataTable();
            try
            {
                objCPhiBenhNhan.ThuocV2.dtThuocREFESH = objCPhiBenhNhanAdapter.GetThuocNT(objCPhiBenhNhan);
            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadThuocNTREFESH
         

        #region ExistThuocNT

        /// <summary>
        /// Runs a fresh query instead of reading dtThuoc. Returns true when the thanhtien values
        /// summed over rows with an empty soctvp come to more than zero.
        /// </summary>
        public bool ExistThuocNT()
        {
            bool kq = false;
            try
            {
                if (objCPhiBenhNhan.v_LoaiBN == HosFees.DataAccess.Entities.CPhiBenhNhan.LoaiBN.BanLe)
                {
                    // Compute returns DBNull when no row matches. DBNull concatenated with "" is
                    // an empty string, so ToDecimal gives 0 and the result stays false.
                    if (ToDecimal(objCPhiBenhNhanAdapter.GetThuocBanLe(objCPhiBenhNhan).Compute(" SUM(thanhtien) ", " soctvp = '' ")) > 0)
                    {
                        kq = true;
                    }
                }
                else
                {
                    // Records that are not BanLe are checked with the NT query instead of the
                    // regular drug query.
                    if (ToDecimal(objCPhiBenhNhanAdapter.GetThuocNT(objCPhiBenhNhan).Compute(" SUM(thanhtien) ", " soctvp = '' ")) > 0)
                    {
                        kq = true;
                    }
                }
            }
            catch (Exception exx)
            {
                throw exx;
            }
            return kq;
        }
        #endregion ExistThuocNT


        #region LoadCanLamSang

        /// <summary>
        /// Fills dtCLS. CalFees later runs Select on this table to find the ktcao rows.
        /// </summary>
        public void loadCanLamSang()
        {
            objCPhiBenhNhan.CanLamSangV2.dtCLS = new DataTable();
            try {
                objCPhiBenhNhan.CanLamSangV2.dtCLS = objCPhiBenhNhanAdapter.GetCanLamSang(objCPhiBenhNhan);
            }
            catch (Exception exx) {
                throw exx;
            }
        }

        #endregion LoadCanLamSang

        #region LoadCanLamSangREFESH

        /// <summary>
        /// Same query as loadCanLamSang, but the result goes to dtCLSREFESH and dtCLS is left
        /// unchanged.
        /// </summary>
        public void loadCanLamSangREFESH()
        {
            objCPhiBenhNhan.CanLamSangV2.dtCLSREFESH = new DataTable();
            try
            {
                objCPhiBenhNhan.CanLamSangV2.dtCLSREFESH = objCPhiBenhNhanAdapter.GetCanLamSang(objCPhiBenhNhan);     
            }
            catch (Exception exx)
            {
                throw exx;
            }

        }

        #endregion LoadCanLamSang

        #region LoadCongNo

        /// <summary>
        /// Fills the debt table on CongNoV3. GetNumThucThuCT calls this first and then reads the
        /// CongNoV3 values.
        /// </summary>
        public void loadCongNo()
        {
            objCPhiBenhNhan.CongNoV3.dtCongNo = new DataTable();
            try
            {
                objCPhiBenhNhan.CongNoV3.dtCongNo = objCPhiBenhNhanAdapter.GetCongNo(objCPhiBenhNhan);

            }
            catch (Exception exx)
            {
                throw exx;


            }

        }

        #endregion LoadCongNo

        #region Themchungtu

        /// <summary>
        /// Builds the next document number SoCT, then the next receipt number SoBL. Both ask the
        /// adapter for sequence data based on the current entity, so Loai, Tenmay and V_frm must
        /// already be set.
        /// </summary>
        public void loadThemCT()
        {
            try
            {

                // Loai is compared in upper case, so "tu" and "TU" act alike. PCT and PTTD pad the
                // sequence to 3 digits and the others to 5. When Loai matches none of the five
                // types, V_frm 0, 1 or 2 picks the separator ".", ".." or ","; any other V_frm
                // leaves SoCT unchanged.
                if (objCPhiBenhNhan.Loai.ToUpper() == "TU")
                {
                    // With soctnoiboTUHU equal to "1" the machine name is left out and the year is
                    // embedded. Remove(0, 2) drops the first two characters of the year, and a
                    // sequence of "12" pads to "00012", giving TU, the shortened year, ".00012/"
                    // and then the month.
                    if ((objCPhiBenhNhan.Htthamso["soctnoiboTUHU"] is null ? "" : objCPhiBenhNhan.Htthamso["soctnoiboTUHU"].ToString()) == "1")
                    {
                        objCPhiBenhNhan.Themsoct.SoCT = "TU" + objCPhiBenhNhan.loadThemCT_GetNamKT().Remove(0, 2) + "." + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                    }
                    else
                        objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + ".TU" + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                }
                else if (objCPhiBenhNhan.Loai.ToUpper() == "PC")
                {
                    // PC follows the same two layouts as TU, with the prefix HU.
                    if ((objCPhiBenhNhan.Htthamso["soctnoiboTUHU"] is null ? "" : objCPhiBenhNhan.Htthamso["soctnoiboTUHU"].ToString()) == "1")
                    {

                        objCPhiBenhNhan.Themsoct.SoCT = "HU" + objCPhiBenhNhan.loadThemCT_GetNamKT().Remove(0, 2) + "." + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                    }
                    else
                        objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + ".HU" + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                }
                else if (objCPhiBenhNhan.Loai.ToUpper() == "PCT")
                    objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + ".CT" + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(3, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                else if (objCPhiBenhNhan.Loai.ToUpper() == "PTTD")
                    objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + ".TK" + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(3, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                else if (objCPhiBenhNhan.Loai.ToUpper() == "TTD")
                    objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + ".T" + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                else if (objCPhiBenhNhan.V_frm == 0)
                    objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + "." + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                else if (objCPhiBenhNhan.V_frm == 1)
                    objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + ".." + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
                else if (objCPhiBenhNhan.V_frm == 2)
                    objCPhiBenhNhan.Themsoct.SoCT = objCPhiBenhNhan.Tenmay + "," + objCPhiBenhNhanAdapter.GetSTTSoCT(objCPhiBenhNhan).PadLeft(5, '0') + "/" + objCPhiBenhNhan.loadThemCT_GetThangKT();
            }
            catch (Exception exx)
            {

                // Numbering failures stop the method here, so no receipt number is read.
                throw exx;


            }
            // Second step, reached only when numbering succeeded: it reads the current receipt
            // book and fills KyHieu, Quyen and SoBL.
            try
            {
                DataTable dt = objCPhiBenhNhanAdapter.GetSoBL(objCPhiBenhNhan);
                // Only a single-row result is used. Zero rows or several rows clear KyHieu, Quyen
                // and SoBL to empty strings.
                if (dt != null && dt.Rows.Count == 1)
                {
                    objCPhiBenhNhan.Themsoct.KyHieu = dt.Rows[0]["kyhieu"] is null ? "" : dt.Rows[0]["kyhieu"].ToString();
                    objCPhiBenhNhan.Themsoct.Quyen = dt.Rows[0]["quyen"] is null ? "" : dt.Rows[0]["quyen"].ToString();
                    // SoBL is the stored stt plus one, padded with zeros to 7 characters: an stt
                    // of 41 gives "0000042".
                    objCPhiBenhNhan.Themsoct.SoBL = (Convert.ToDecimal(dt.Rows[0]["stt"] is null ? "" : dt.Rows[0]["stt"].ToString()) + 1).ToString().PadLeft(7, '0');

                    // For the listed mabvbh values only, SoBL is worked out again from MAX(sobl)
                    // in current.thuchi for the same quyen and khct, and it replaces the stt-based
                    // value whenever the query returns a non-empty string.
                    if ("60152|70072".forceContains(HisSystemObj.mabvbh)) {
                        var maxSoBL = Postgres.GetString("SELECT MAX(sobl) FROM current.thuchi WHERE quyen={0} AND khct={1}"
                            .toVFormat(
                                objCPhiBenhNhan.Themsoct.Quyen.toPgVAR(),
                                objCPhiBenhNhan.Themsoct.KyHieu.toPgVAR()
                            )
                        );
                        if (maxSoBL.IsNotEmpty())
                            objCPhiBenhNhan.Themsoct.SoBL = (maxSoBL.toDecimal() + 1).ToString().PadLeft(7, '0');
                    }
                    

                }
                else
                {
                    objCPhiBenhNhan.Themsoct.KyHieu = "";
                    objCPhiBenhNhan.Themsoct.Quyen = "";
                    objCPhiBenhNhan.Themsoct.SoBL = "";
                } 
            }
            catch (Exception exx)
            {

                throw exx;


            }
        }
        #endregion Themchungtu

        #region GetLoaiBL

        /// <summary>
        /// Passes the receipt book and symbol to the adapter and returns its answer unchanged.
        /// </summary>
        public string GetLoaiBL(string pQuyen, string pKyHieu)
        {
            return objCPhiBenhNhanAdapter.GetLoaiBL(pQuyen, pKyHieu);
        }

        #endregion GetLoaiBL

        #region GetNoCK

        /// <summary>
        /// Adapter call on the current entity; this class adds no logic of its own.
        /// </summary>
        public decimal GetNoCK()
        {
            return objCPhiBenhNhanAdapter.GetNoCK(objCPhiBenhNhan);
        }

        #endregion GetNoCK

        #region KetToanChenhLGT

        /// <summary>
        /// Returns the adapter's table for the current entity; nothing here changes the entity.
        /// </summary>
        public DataTable KetToanChenhLechGiaThuoc()
        {
            return objCPhiBenhNhanAdapter.KetToanChenhLechGiaThuoc(objCPhiBenhNhan);
        }

        #endregion KetToanChenhLGT

        #region KetToan

        /// <summary>
        /// Same pass-through shape as KetToanChenhLechGiaThuoc, with the adapter's KetToan query.
        /// </summary>
        public DataTable KetToan()
        {
            return objCPhiBenhNhanAdapter.KetToan(objCPhiBenhNhan);
        }
        #endregion KetToan

        #region KetToanStent2

        /// <summary>
        /// Adapter pass-through for KetToanStent2 using the current entity.
        /// </summary>
        public DataTable KetToanStent2()
        {
            return objCPhiBenhNhanAdapter.KetToanStent2(objCPhiBenhNhan);
        }
        #endregion KetToanStent2

        #region LoadQuyenBL

        /// <summary>
        /// Looks up receipt book rows by symbol and book number. Note that the argument order here
        /// is kyhieu first, then quyen.
        /// </summary>
        public DataTable GetQuyenBL(string kyhieu, string quyen)
        {
            return objCPhiBenhNhanAdapter.GetQuyenBL(kyhieu, quyen);
        }

        #endregion LoadQuyenBL
         
        #region TachCPhi
        /// <summary>
        /// Rebuilds the derived expression columns on the given table in place, so each row shows
        /// how its amount splits. Derived columns are dropped, missing source columns are added
        /// with constant defaults, and new IIF expressions are attached. A null table is ignored.
        /// </summary>
        public void TachCPhi(DataTable dtNguon)
        {
            if (dtNguon == null) return;
            // Dropping first lets the method run again on the same table; adding a column whose
            // name already exists would throw a DuplicateNameException.
            if (dtNguon.Columns.Contains("tongps") == true) { dtNguon.Columns.Remove("tongps"); }
            if (dtNguon.Columns.Contains("tongpsbh") == true) { dtNguon.Columns.Remove("tongpsbh"); }
            if (dtNguon.Columns.Contains("tongpsthem") == true) { dtNguon.Columns.Remove("tongpsthem"); }
            if (dtNguon.Columns.Contains("tongpsvanchuyen") == true) { dtNguon.Columns.Remove("tongpsvanchuyen"); }
            if (dtNguon.Columns.Contains("tongpsktcao") == true) { dtNguon.Columns.Remove("tongpsktcao"); }
            if (dtNguon.Columns.Contains("tongpsldanhbh") == true) { dtNguon.Columns.Remove("tongpsldanhbh"); }
            if (dtNguon.Columns.Contains("tongpsldanhtp") == true) { dtNguon.Columns.Remove("tongpsldanhtp"); }
            if (dtNguon.Columns.Contains("tongpstp") == true) { dtNguon.Columns.Remove("tongpstp"); }
            // Dependent columns are removed before their inputs: bntraktcao uses bhyttraktcao,
            // which uses thanhtien_ktc, tienthu_ktc and ptthu. A column that another column's
            // expression still refers to cannot be removed, so this order must stay.
            if (dtNguon.Columns.Contains("bntraktcao") == true) { dtNguon.Columns.Remove("bntraktcao"); }
            if (dtNguon.Columns.Contains("bhyttraktcao") == true) { dtNguon.Columns.Remove("bhyttraktcao"); }
            if (dtNguon.Columns.Contains("thanhtien_ktc") == true) { dtNguon.Columns.Remove("thanhtien_ktc"); }
            if (dtNguon.Columns.Contains("tienthu_ktc") == true) { dtNguon.Columns.Remove("tienthu_ktc"); }
            if (dtNguon.Columns.Contains("ptthu") == true) { dtNguon.Columns.Remove("ptthu"); }
            if (dtNguon.Columns.Contains("bntravanchuyen") == true) { dtNguon.Columns.Remove("bntravanchuyen"); }
            if (dtNguon.Columns.Contains("bhyttravanchuyen") == true) { dtNguon.Columns.Remove("bhyttravanchuyen"); }
            if (dtNguon.Columns.Contains("psvanchuyen") == true) { dtNguon.Columns.Remove("psvanchuyen"); }

            // Missing source columns are added as constant expression columns, so they are
            // read-only. For example, kho is always 'KXD', and the kho = 'CV' tests below never
            // match on such a table.
            if (dtNguon.Columns.Contains("kho") == false) { dtNguon.Columns.Add("kho", typeof(string), "'KXD'"); }
            if (dtNguon.Columns.Contains("kholydo") == false) { dtNguon.Columns.Add("kholydo", typeof(string), "'THUOC'"); }
            if (dtNguon.Columns.Contains("ktcao") == false) { dtNguon.Columns.Add("ktcao", typeof(Int16), "0"); }
            if (dtNguon.Columns.Contains("ldanh") == false) { dtNguon.Columns.Add("ldanh", typeof(Int16), "0"); }
            if (dtNguon.Columns.Contains("dichvu") == false) { dtNguon.Columns.Add("dichvu", typeof(long), "0"); }
            if (dtNguon.Columns.Contains("soctvphd") == false) { dtNguon.Columns.Add("soctvphd", typeof(string), "''"); }
            if (dtNguon.Columns.Contains("soctvp") == false) { dtNguon.Columns.Add("soctvp", typeof(string), "''"); }
            if (dtNguon.Columns.Contains("pttraituyen") == false) { dtNguon.Columns.Add("pttraituyen", typeof(long), "0"); }
           
            string sql = "";
            // tongps is thanhtien for rows with chon true and 0 otherwise. All derived amount
            // columns are typed long.
            sql = " IIF(chon = true, thanhtien, 0) ";
            dtNguon.Columns.Add("tongps", typeof(long), sql);

            // tongpsbh takes thanhtienbh only for selected rows matching dtbhyt 1 or 2 and bhyt 1.
            // The same filter recurs in most columns below.
            sql = " IIF(chon = true AND dtbhyt IN (1,2) AND bhyt = 1 , thanhtienbh, 0)";
            dtNguon.Columns.Add("tongpsbh", typeof(long), sql);

            // tongpstp takes the full thanhtien for rows with dtbhyt 0 or 4 or with bhyt 0. A row
            // with dtbhyt 3 and bhyt 1 falls into neither tongpsbh nor tongpstp.
            sql = " IIF(chon = true AND (dtbhyt IN (0,4) OR bhyt = 0), thanhtien, 0)";
            dtNguon.Columns.Add("tongpstp", typeof(long), sql);

            // tongpsthem holds chenhlech for the rows counted in tongpsbh.
            sql = " IIF(chon = true AND dtbhyt IN (1,2) AND bhyt = 1, chenhlech, 0)";
            dtNguon.Columns.Add("tongpsthem", typeof(long), sql);

            // tongpsvanchuyen is the tongpsbh amount limited to rows with kho 'CV'.
            sql = " IIF(chon = true AND dtbhyt IN (1,2) AND bhyt = 1 AND kho = 'CV', thanhtienbh, 0)";
            dtNguon.Columns.Add("tongpsvanchuyen", typeof(long), sql);

            // tongpsktcao is the tongpsbh amount limited to rows with ktcao 1.
            sql = " IIF(chon = true AND dtbhyt IN (1,2) AND bhyt = 1 AND ktcao = 1, thanhtienbh, 0)";
            dtNguon.Columns.Add("tongpsktcao", typeof(long), sql);

            // tongpsldanhbh is the tongpsbh amount limited to rows with ldanh 1.
            sql = " IIF(chon = true AND dtbhyt IN (1,2) AND bhyt = 1 AND ldanh = 1, thanhtienbh, 0)";
            dtNguon.Columns.Add("tongpsldanhbh", typeof(long), sql);

            // For ldanh rows, this takes chenhlech when the dtbhyt and bhyt filter holds and the
            // full thanhtien otherwise.
            sql = " IIF(chon = true AND ldanh = 1, IIF(dtbhyt IN (1,2) AND bhyt = 1, chenhlech, thanhtien), 0)";
            dtNguon.Columns.Add("tongpsldanhtp", typeof(long), sql);

            // The current Psvanchuyen value is written into the expression as a constant. Later
            // changes to the entity do not reach this column until TachCPhi runs again.
            sql = objCPhiBenhNhan.Psvanchuyen.ToString();
            dtNguon.Columns.Add("psvanchuyen", typeof(long), sql);
            // bhyttravanchuyen takes thanhtienbh only when psvanchuyen is 1; with any other value
            // it is 0.
            sql = "IIF( chon = true AND (dtbhyt = 1 OR dtbhyt = 2) AND bhyt = 1 AND  kho = 'CV' AND psvanchuyen = 1, thanhtienbh,0)";
            dtNguon.Columns.Add("bhyttravanchuyen", typeof(long), sql);
            // The rest of a CV row goes to bntravanchuyen. For thanhtien 500 and thanhtienbh 400:
            // psvanchuyen 1 gives 400 and 100, and psvanchuyen 0 gives 0 and 500.
            sql = "IIF( chon = true AND (dtbhyt = 1 OR dtbhyt = 2) AND bhyt = 1 AND  kho = 'CV', thanhtien - bhyttravanchuyen,0)";
            dtNguon.Columns.Add("bntravanchuyen", typeof(long), sql);

            // ptthu and tienthu_ktc are also written in as constants, read by the bhyttraktcao
            // expression below.
            sql = objCPhiBenhNhan.Ptthu.ToString();
            dtNguon.Columns.Add("ptthu", typeof(long), sql);
            sql = objCPhiBenhNhan.Tienthu_ktc.ToString();
            dtNguon.Columns.Add("tienthu_ktc", typeof(long), sql);

            sql = "IIF( chon = true AND (dtbhyt = 1 OR dtbhyt = 2) AND bhyt = 1 AND  ktcao = 1, thanhtienbh, 0)";
            // thanhtien_ktc is thanhtienbh for selected ktcao rows that pass the dtbhyt and bhyt
            // filter, and 0 for every other row.
            dtNguon.Columns.Add("thanhtien_ktc", typeof(long), sql);
            // When Macc is "QN", bhyttraktcao takes the whole thanhtienbh of ktcao rows and no cap
            // is applied.
            if (objCPhiBenhNhan.Macc == "QN")
            {
                sql = "IIF( chon = true AND (dtbhyt = 1 OR dtbhyt = 2) AND bhyt = 1 AND ktcao = 1, thanhtienbh, 0)";
                dtNguon.Columns.Add("bhyttraktcao", typeof(long), sql);
            }
            else
            {
                // Otherwise the (100-ptthu) share of thanhtien_ktc is capped at tienthu_ktc when
                // tienthu_ktc is positive. The fallback applies to every selected row, but on rows
                // that are not ktcao it multiplies a thanhtien_ktc of 0.
                sql = " IIF(  chon = true AND (dtbhyt = 1 OR dtbhyt = 2) AND bhyt = 1 AND ktcao = 1 "
                    + "       AND tienthu_ktc > 0 AND (thanhtien_ktc * ((100-ptthu)/100)) > tienthu_ktc "
                    + "    , tienthu_ktc, IIF(chon = true,(thanhtien_ktc * ((100-ptthu)/100)),0) )";
                dtNguon.Columns.Add("bhyttraktcao", typeof(long), sql);
            }
            // bntraktcao is what remains of thanhtien on ktcao rows once bhyttraktcao is taken
            // off; all other rows get 0.
            sql = " IIF(  chon = true AND (dtbhyt = 1 OR dtbhyt = 2) AND bhyt = 1 AND ktcao = 1     ,thanhtien - bhyttraktcao, 0)";
            dtNguon.Columns.Add("bntraktcao", typeof(long), sql);
        }

        #endregion TachCPhi

        #region CalPhiKTC

        /// <summary>
        /// Splits one ktcao amount into the two parts returned under the keys "bntraktcao" and
        /// "bhyttraktcao". In every branch the two parts add back to ktcao. CalFees calls this once
        /// per row.
        /// </summary>
        public Hashtable CphiKTC(decimal ktcao, decimal ptthu, decimal tienthu_ktc, string macc, decimal mienchitra)
        {
            Hashtable ht = new Hashtable();
            decimal bhyttraktcao = 0;
            decimal bntraktcao = 0;
            // Cap rule: when tienthu_ktc is positive and (100-ptthu)% of ktcao is greater than it,
            // bhyttraktcao is capped at tienthu_ktc. With ptthu 20, tienthu_ktc 1000 and ktcao
            // 2000, 1600 > 1000, so each part is 1000.
            if (tienthu_ktc > 0 && ktcao * ((100 - ptthu) / 100) > tienthu_ktc)
            {
                bntraktcao = ktcao - tienthu_ktc;
                bhyttraktcao = tienthu_ktc;
            }
            else
            {
                // Percentage split otherwise: ktcao 1000 at ptthu 20 gives bntraktcao 200 and
                // bhyttraktcao 800. When tienthu_ktc is 0, the cap never applies.
                bntraktcao = ktcao * (ptthu / 100);
                bhyttraktcao = ktcao * ((100 - ptthu) / 100);
            }

            // A mienchitra of 1 overrides the split above: up to tienthu_ktc goes to bhyttraktcao.
            // ktcao 2000 with tienthu_ktc 1500 gives 500 and 1500, and with tienthu_ktc 0 it gives
            // 2000 and 0.
            if (mienchitra == 1)
            {
                if (ktcao > tienthu_ktc)
                {
                    bntraktcao = ktcao - tienthu_ktc;
                    bhyttraktcao = tienthu_ktc;
                }
                else
                {
                    bntraktcao = 0;
                    bhyttraktcao = ktcao;
                }
            }

            // Macc "QN" is checked last and moves the whole amount to bhyttraktcao, whatever the
            // earlier branches chose.
            if (macc == "QN")
            {
                bhyttraktcao += bntraktcao;
                bntraktcao = 0;
            }

            ht.Add("bntraktcao", bntraktcao);
            ht.Add("bhyttraktcao", bhyttraktcao);
            return ht;
        }

        #endregion CalPhiKTC

        /// <summary>
        /// Returns the unrounded part of thanhtienbh left after taking off (100-ptthu)%.
        /// thanhtienbh 1234 at ptthu 20 gives 1234 - 987.2 = 246.8. CalFees sums these per row and
        /// rounds the sum once.
        /// </summary>
        public decimal tienbntra_lamtronCalRow(DataRow row, decimal ptthu) {
            decimal  phithu = row["thanhtienbh"].toDecimalForce0();
            decimal bhyttra = phithu * (100 - ptthu) * Convert.ToDecimal(0.01);
            return phithu - bhyttra; 
        }
             
        #region CalFees
        /// <summary>
        /// Computes the full split and writes every result onto the entity. It first takes CV and
        /// ktcao amounts out of the insured totals, then settles the percentages Calptthu and
        /// Calptthu_BH2, derives Benhnhantra, Bhyttra and Bntra, applies the per-row pttraituyen
        /// adjustment, splits Bntra into service and ordinary parts, and finally subtracts the
        /// other-source amount.
        /// </summary>
        public void CalFees(decimal ptthu, decimal ptthu_bh2)
        {
            // Every output is zeroed first. Several totals below are built with += and -=, so
            // without this reset a second call would add onto the first call's results.
            objCPhiBenhNhan.Thuthem = 0;
            objCPhiBenhNhan.Tongcp = 0;
            objCPhiBenhNhan.Tongcpbh = 0;
            objCPhiBenhNhan.Bntravanchuyen = 0; objCPhiBenhNhan.Bhyttravanchuyen = 0;
            objCPhiBenhNhan.Bntraktcao = 0; objCPhiBenhNhan.Bhyttraktcao = 0;
            objCPhiBenhNhan.Bntraktcao_BH1 = 0; objCPhiBenhNhan.Bhyttraktcao_BH1 = 0;
            objCPhiBenhNhan.Bntraktcao_BH2 = 0; objCPhiBenhNhan.Bhyttraktcao_BH2 = 0;
            objCPhiBenhNhan.Benhnhantra = 0;
            objCPhiBenhNhan.Bhyttra = 0;
            objCPhiBenhNhan.Bntra = 0;

            // TinhDuyet
            objCPhiBenhNhan.Tongcpbh_bh1 = 0;
            objCPhiBenhNhan.Tongcpbh_bh2 = 0;
            objCPhiBenhNhan.ChungTuV2.ThucThuBH = 0;
            objCPhiBenhNhan.ChungTuV2.ThucThuBH_BH2 = 0;
            objCPhiBenhNhan.Calptthu_BH2 = 0;
            objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc = 0;

            // The three totals are read from the drug and CLS sub-objects, which must already hold
            // the selected rows.
            objCPhiBenhNhan.Thuthem = objCPhiBenhNhan.ThuocV2.TotalThemThuoc + objCPhiBenhNhan.CanLamSangV2.TotalThemCLS;
            objCPhiBenhNhan.Tongcp = objCPhiBenhNhan.ThuocV2.TotalThuoc + objCPhiBenhNhan.CanLamSangV2.TotalCLS;
            objCPhiBenhNhan.Tongcpbh = objCPhiBenhNhan.ThuocV2.TotalThuocBH + objCPhiBenhNhan.CanLamSangV2.TotalCLSBH;
            // The setting is converted with a "0" prefix, so a missing value counts as 0 and
            // selects TotalThuocBHTheoThanhTien for the drug part.
            if (Convert.ToInt16("0" + OTH.Adapter.Common.HisSystemObj.FindGiaTriSYS("baohiem.tinhvuotmuc")).Equals(0))
            {
                objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc = objCPhiBenhNhan.ThuocV2.TotalThuocBHTheoThanhTien + objCPhiBenhNhan.CanLamSangV2.TotalCLSBH;
            }
            else
            {
                objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc = objCPhiBenhNhan.ThuocV2.TotalThuocBH + objCPhiBenhNhan.CanLamSangV2.TotalCLSBH;
            }


            // The per-card subtotals are filled only in two-card mode and stay 0 otherwise.
            if (objCPhiBenhNhan.CoBHYT2)// Duyet Master Card
            {
                objCPhiBenhNhan.Tongcpbh_bh1 = objCPhiBenhNhan.ThuocV2.TotalThuocBH_BH1 + objCPhiBenhNhan.CanLamSangV2.TotalCLSBH_BH1;
                objCPhiBenhNhan.Tongcpbh_bh2 = objCPhiBenhNhan.ThuocV2.TotalThuocBH_BH2 + objCPhiBenhNhan.CanLamSangV2.TotalCLSBH_BH2;               
            }

            //Mien CT
            objCPhiBenhNhan.Tongcpbh_mienct = 0;
            objCPhiBenhNhan.Tongcpbh_bh1_mienct = 0;
            objCPhiBenhNhan.Tongcpbh_bh2_mienct = 0;

            // CLS
            if (objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen > 0)
            {
                // CV amounts leave the insured totals and go wholly to one side: a Psvanchuyen of
                // 0 puts TotalCLSVChuyen on Bntravanchuyen, and any other value puts it on
                // Bhyttravanchuyen. A CV total of 300 with Psvanchuyen 0 lowers Tongcpbh by 300
                // and sets Bntravanchuyen to 300.
                if (!objCPhiBenhNhan.CoBHYT2)
                {
                    objCPhiBenhNhan.Tongcpbh -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen;
                    objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen;
                    if (objCPhiBenhNhan.Psvanchuyen == 0)
                    {
                        objCPhiBenhNhan.Bntravanchuyen = objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen;
                        objCPhiBenhNhan.Bhyttravanchuyen = 0;
                    }
                    else
                    {
                        objCPhiBenhNhan.Bntravanchuyen = 0;
                        objCPhiBenhNhan.Bhyttravanchuyen = objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen;
                    }
                }
                else
                {
                    // With two cards, each card's CV total is taken off Tongcpbh and off that
                    // card's own subtotal, and routed by that card's Psvanchuyen. The second
                    // card's part is added onto the first card's result.
                    objCPhiBenhNhan.Tongcpbh -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH1;
                    objCPhiBenhNhan.Tongcpbh_bh1 -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH1;
                    objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH1;
                    if (objCPhiBenhNhan.Psvanchuyen == 0)
                    {
                        objCPhiBenhNhan.Bntravanchuyen = objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH1;
                        objCPhiBenhNhan.Bhyttravanchuyen = 0;
                    }
                    else
                    {
                        objCPhiBenhNhan.Bntravanchuyen = 0;
                        objCPhiBenhNhan.Bhyttravanchuyen = objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH1;
                    }

                    objCPhiBenhNhan.Tongcpbh -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH2;
                    objCPhiBenhNhan.Tongcpbh_bh2 -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH2;
                    objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc -= objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH2;
                    if (objCPhiBenhNhan.Psvanchuyen_BH2 == 0)
                    {
                        objCPhiBenhNhan.Bntravanchuyen += objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH2;
                        objCPhiBenhNhan.Bhyttravanchuyen += 0;
                    }
                    else
                    {
                        objCPhiBenhNhan.Bntravanchuyen += 0;
                        objCPhiBenhNhan.Bhyttravanchuyen += objCPhiBenhNhan.CanLamSangV2.TotalCLSVChuyen_BH2;
                    }
                }
            }
            // Selected ktcao rows are taken off Tongcpbh and split through CphiKTC. The cap
            // applies to each row separately, so at ptthu 20 with a cap of 1000, two rows of 2000
            // give Bhyttraktcao 2000 in total.
            if (objCPhiBenhNhan.CanLamSangV2.TotalCLSKTCao > 0)
            {
                if (!objCPhiBenhNhan.CoBHYT2)
                {
                    // The column name thanhtienBH differs in case from thanhtienbh used elsewhere.
                    // DataRow lookup by name falls back to a case-insensitive match, so it finds
                    // the same column.
                    DataRow[] rows = objCPhiBenhNhan.CanLamSangV2.dtCLS.Select("bhyt = 1 and dtbhyt in (1, 2) and chon = true and ktcao = 1");
                    for (int i = 0; i < rows.Length; i++)
                    {
                        decimal CKTCao = ToDecimal(rows[i]["thanhtienBH"]);
                        objCPhiBenhNhan.Tongcpbh -= CKTCao;
                        Hashtable ht = CphiKTC(CKTCao, objCPhiBenhNhan.Ptthu, objCPhiBenhNhan.Tienthu_ktc, objCPhiBenhNhan.Macc, objCPhiBenhNhan.MienChiTra);
                        objCPhiBenhNhan.Bntraktcao += Convert.ToDecimal(ht["bntraktcao"]);
                        objCPhiBenhNhan.Bhyttraktcao += Convert.ToDecimal(ht["bhyttraktcao"]);
                    }
                }
                else
                {
                    // First-card rows are those with an empty maba_bh2 and use Ptthu, Tienthu_ktc,
                    // Macc and MienChiTra. The next Select repeats the loop for rows with maba_bh2
                    // set, using the _BH2 values.
                    DataRow[] rows = objCPhiBenhNhan.CanLamSangV2.dtCLS.Select("bhyt = 1 and dtbhyt in (1, 2) and chon = true and ktcao = 1 and maba_bh2 = '' ");
                    for (int i = 0; i < rows.Length; i++)
                    {
                        decimal CKTCao = ToDecimal(rows[i]["thanhtienBH"]);
                        objCPhiBenhNhan.Tongcpbh -= CKTCao;
                        objCPhiBenhNhan.Tongcpbh_bh1 -= CKTCao;
                        Hashtable ht = CphiKTC(CKTCao, objCPhiBenhNhan.Ptthu, objCPhiBenhNhan.Tienthu_ktc, objCPhiBenhNhan.Macc, objCPhiBenhNhan.MienChiTra);
                        objCPhiBenhNhan.Bntraktcao += Convert.ToDecimal(ht["bntraktcao"]);
                        objCPhiBenhNhan.Bntraktcao_BH1 += Convert.ToDecimal(ht["bntraktcao"]);
                        objCPhiBenhNhan.Bhyttraktcao += Convert.ToDecimal(ht["bhyttraktcao"]);
                        objCPhiBenhNhan.Bhyttraktcao_BH1 += Convert.ToDecimal(ht["bhyttraktcao"]);

                    }
                    rows = null;
                    rows = objCPhiBenhNhan.CanLamSangV2.dtCLS.Select("bhyt = 1 and dtbhyt in (1, 2) and chon = true and ktcao = 1 and maba_bh2 <> '' ");
                    for (int i = 0; i < rows.Length; i++)
                    {
                        decimal CKTCao = ToDecimal(rows[i]["thanhtienBH"]);
                        objCPhiBenhNhan.Tongcpbh -= CKTCao;
                        objCPhiBenhNhan.Tongcpbh_bh2 -= CKTCao;
                        Hashtable ht = CphiKTC(CKTCao, objCPhiBenhNhan.Ptthu_BH2, objCPhiBenhNhan.Tienthu_ktc_BH2, objCPhiBenhNhan.Macc_BH2, objCPhiBenhNhan.MienChiTra_BH2);
                        objCPhiBenhNhan.Bntraktcao += Convert.ToDecimal(ht["bntraktcao"]);
                        objCPhiBenhNhan.Bntraktcao_BH2 += Convert.ToDecimal(ht["bntraktcao"]);
                        objCPhiBenhNhan.Bhyttraktcao += Convert.ToDecimal(ht["bhyttraktcao"]);
                        objCPhiBenhNhan.Bhyttraktcao_BH2 += Convert.ToDecimal(ht["bhyttraktcao"]);

                    }
                }
            }

            // Any other ptthu, including 0, is taken as given for the first card, and ptthu_bh2
            // for the second, with no tests at all.
            if (ptthu == -1)// Neu thu phi = -1 : la tinh ma the ko can tinh ptthu minh cho vao
            {
                ThuocV2 thuoc = objCPhiBenhNhan.ThuocV2;
                CanLamSangV2 cls = objCPhiBenhNhan.CanLamSangV2;

                // DV tra chi phi
                if (!objCPhiBenhNhan.CoBHYT2)// Ko duyet MasterCard
                {
                    // A Tongcpbh at or below 0 after the deductions gives Calptthu 100. Above 0,
                    // Ptthu applies when any condition in the list holds, and Calptthu becomes 0
                    // when none does.
                    if (objCPhiBenhNhan.Tongcpbh > 0)
                    {
                        // The totals are rounded away from zero before comparing, so a Tongcpbh of
                        // 999.5 rounds to 1000 and meets a Tienthu of 1000. A positive Bntraktcao,
                        // a Tuyen of 1 or an earlier TongBHYT also picks Ptthu.
                        if (objCPhiBenhNhan.Bntraktcao > 0 || Math.Round(objCPhiBenhNhan.Tongcpbh, 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || Math.Round(objCPhiBenhNhan.TongcpbhByCalPtthu(), 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || Math.Round(objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc, 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || objCPhiBenhNhan.Tuyen == 1 || objCPhiBenhNhan.ChungTuV2.TongBHYT > 0
                            || (objCPhiBenhNhan.CanLamSangV2.TongBHLDanh >= objCPhiBenhNhan.Tienthu && (objCPhiBenhNhan.Htthamso["clsliendanh"] is null ? "" : objCPhiBenhNhan.Htthamso["clsliendanh"].ToString()) == "1")
                            || objCPhiBenhNhan.TongBHYTLDanh >  objCPhiBenhNhan.Tienthu)
                        {
                            objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.Ptthu;
                            // When Tuyen is 1, the total is below Tienthu and CV2384 is positive,
                            // CV2384 replaces Ptthu unless Tongcpbh plus TongBHYT*100/30 reaches
                            // Tienthu. Tongcpbh 500, TongBHYT 300, Tienthu 1000 gives 500 + 1000,
                            // so Ptthu is restored.
                            if (objCPhiBenhNhan.Tuyen == 1 && objCPhiBenhNhan.Tongcpbh < objCPhiBenhNhan.Tienthu && objCPhiBenhNhan.CV2384 > 0)
                            {
                                objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.CV2384;
                                if (objCPhiBenhNhan.Tongcpbh + objCPhiBenhNhan.ChungTuV2.TongBHYT * 100 / 30 >= objCPhiBenhNhan.Tienthu)
                                {
                                    objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.Ptthu;
                                }
                            }
                        }
                        else
                        {
                            objCPhiBenhNhan.Calptthu = 0;
                        }
                    }
                    else
                    {
                        objCPhiBenhNhan.Calptthu = 100;
                    }
                }
                else// Duyet MasterCard
                {
                    // Ptthu_BH1
                    if (objCPhiBenhNhan.Tongcpbh_bh1 > 0)
                    {
                        // The first-card test compares the sum of both card subtotals with
                        // Tienthu, has no TongBHYTLDanh condition, and compares TongBHLDanh with >
                        // rather than >=.
                        if (objCPhiBenhNhan.Bntraktcao_BH1 > 0 || objCPhiBenhNhan.Tongcpbh_bh1 + objCPhiBenhNhan.Tongcpbh_bh2 >= objCPhiBenhNhan.Tienthu
                            || Math.Round(objCPhiBenhNhan.TongcpbhByCalPtthu(), 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || Math.Round(objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc, 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || objCPhiBenhNhan.Tuyen == 1 || objCPhiBenhNhan.ChungTuV2.TongBHYT > 0
                            || (objCPhiBenhNhan.CanLamSangV2.TongBHLDanh > objCPhiBenhNhan.Tienthu && (objCPhiBenhNhan.Htthamso["clsliendanh"] is null ? "" : objCPhiBenhNhan.Htthamso["clsliendanh"].ToString()) == "1"))
                        {
                            objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.Ptthu;
                            if (objCPhiBenhNhan.Tuyen == 1 && objCPhiBenhNhan.Tongcpbh_bh1 < objCPhiBenhNhan.Tienthu && objCPhiBenhNhan.CV2384 > 0)
                            {
                                objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.CV2384;
                                if (objCPhiBenhNhan.Tongcpbh_bh1 + objCPhiBenhNhan.ChungTuV2.TongBHYT * 100 / 30 >= objCPhiBenhNhan.Tienthu)
                                {
                                    objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.Ptthu;
                                }
                            }
                        }
                        else
                        {
                            objCPhiBenhNhan.Calptthu = 0;
                        }
                    }
                    else
                    {
                        objCPhiBenhNhan.Calptthu = 100;
                    }


                    //Ptthu_BH2
                    if (objCPhiBenhNhan.Tongcpbh_bh2 > 0)
                    {
                        // The second-card test reads Bntraktcao_BH2, Tuyen_BH2 and TongBHYT_BH2 in
                        // its list, and sets Calptthu_BH2 to Ptthu_BH2, to CV2384, to 0, or to 100
                        // when Tongcpbh_bh2 is not positive.
                        if (objCPhiBenhNhan.Bntraktcao_BH2 > 0 || objCPhiBenhNhan.Tongcpbh_bh1 + objCPhiBenhNhan.Tongcpbh_bh2 >= objCPhiBenhNhan.Tienthu
                            || Math.Round(objCPhiBenhNhan.TongcpbhByCalPtthu(), 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || Math.Round(objCPhiBenhNhan.TongcpbhTheoThanhTienThuoc, 0, MidpointRounding.AwayFromZero) >= objCPhiBenhNhan.Tienthu
                            || objCPhiBenhNhan.Tuyen_BH2 == 1 || objCPhiBenhNhan.ChungTuV2.TongBHYT_BH2 > 0
                            || (objCPhiBenhNhan.CanLamSangV2.TongBHLDanh > objCPhiBenhNhan.Tienthu && (objCPhiBenhNhan.Htthamso["clsliendanh"] is null ? "" : objCPhiBenhNhan.Htthamso["clsliendanh"].ToString()) == "1"))
                        {
                            objCPhiBenhNhan.Calptthu_BH2 = objCPhiBenhNhan.Ptthu_BH2;
                            if (objCPhiBenhNhan.Tuyen == 1 & objCPhiBenhNhan.Tongcpbh_bh2 < objCPhiBenhNhan.Tienthu && objCPhiBenhNhan.CV2384 > 0)
                            {
                                objCPhiBenhNhan.Calptthu_BH2 = objCPhiBenhNhan.CV2384;
                                if (objCPhiBenhNhan.Tongcpbh_bh2 + objCPhiBenhNhan.ChungTuV2.TongBHYT * 100 / 30 >= objCPhiBenhNhan.Tienthu)
                                {
                                    objCPhiBenhNhan.Calptthu_BH2 = objCPhiBenhNhan.Ptthu_BH2;
                                }
                            }
                        }
                        else
                        {
                            objCPhiBenhNhan.Calptthu_BH2 = 0;
                        }
                    }
                    else
                    {
                        objCPhiBenhNhan.Calptthu_BH2 = 100;
                    }

                    // Ton tai 1 loai = 100% => Lay gia tri cua thg Con Lai
                    if (objCPhiBenhNhan.Calptthu.Equals(100) && (objCPhiBenhNhan.Calptthu_BH2.Equals(100).IsFasle()))
                        objCPhiBenhNhan.Calptthu = objCPhiBenhNhan.Calptthu_BH2;
                }
            }
            else
            {
                objCPhiBenhNhan.Calptthu = ptthu;
                objCPhiBenhNhan.Calptthu_BH2 = ptthu_bh2;
            }
              




            // Phan tinh Cau truc MaCard hay khong
            if (!objCPhiBenhNhan.CoBHYT2) // Ko Duyet MasterCard
            {
                // One card: Benhnhantra is Tongcpbh minus the rounded (100-Calptthu)% share.
                // Tongcpbh 1234 at Calptthu 20 gives 987.2, which rounds to 987, leaving 247.
                objCPhiBenhNhan.Benhnhantra = objCPhiBenhNhan.Tongcpbh - Math.Round(objCPhiBenhNhan.Tongcpbh * (100 - objCPhiBenhNhan.Calptthu)
                       * Convert.ToDecimal(0.01), 0, MidpointRounding.AwayFromZero);

                // With tienbntra_lamtron set to "1", that value is replaced by the per-row
                // remainders from dtThuocCal and dtCLSCal, summed and rounded once. Rows with
                // cphi_mienct 1 or chon false are left out.
                if ((objCPhiBenhNhan.Htthamso["tienbntra_lamtron"] is null ? "" : objCPhiBenhNhan.Htthamso["tienbntra_lamtron"].ToString()) == "1")
                { 
                    decimal tienbntra_thuoc_lamtron = 0;
                    if (objCPhiBenhNhan.ThuocV2.dtThuocCal != null && objCPhiBenhNhan.ThuocV2.dtThuocCal.Rows.Count > 0)
                    {
                        // Drug rows pass when their dtbhyt text is found inside "12" and their
                        // bhyt text inside "1", so dtbhyt "1" or "2" with bhyt "1" qualify.
                        var list2 = objCPhiBenhNhan.ThuocV2.dtThuocCal.AsEnumerable().Where(x => "12".Contains(x["dtbhyt"].toVString()) && "1".Contains(x["bhyt"].toVString()) && x["cphi_mienct"].toDecimalForce0() != 1 && x["chon"].toVString().toBool());
                        if (list2.IsNotNullAndAny()) tienbntra_thuoc_lamtron = list2.Sum(row => tienbntra_lamtronCalRow(row, objCPhiBenhNhan.Calptthu));
                    }
                    //======= CLS
                    decimal tienbntra_cls_lamtron = 0;
                    if (objCPhiBenhNhan.CanLamSangV2.dtCLSCal != null && objCPhiBenhNhan.CanLamSangV2.dtCLSCal.Rows.Count > 0)
                    {
                        // CLS rows also leave out kho CV and ktcao 1, because those amounts reach
                        // Bntra through Bntravanchuyen and Bntraktcao instead.
                        var list2 = objCPhiBenhNhan.CanLamSangV2.dtCLSCal.AsEnumerable().Where(x => "12".Contains(x["dtbhyt"].toVString()) && "1".Contains(x["bhyt"].toVString()) && !"CV".Contains(x["kho"].toVString()) && !"1".Contains(x["ktcao"].toVString()) && x["cphi_mienct"].toDecimalForce0() != 1   && x["chon"].toVString().toBool() );
                        if (list2.IsNotNullAndAny()) tienbntra_cls_lamtron = list2.Sum(row => tienbntra_lamtronCalRow(row, objCPhiBenhNhan.Calptthu));
                    }

                    objCPhiBenhNhan.Benhnhantra=(tienbntra_cls_lamtron+ tienbntra_thuoc_lamtron).toRound(0, MidpointRounding.AwayFromZero);
                }

                // ThucThuBH is the patient share plus the ktcao patient part. In this branch the
                // second card's figure is always 0.
                objCPhiBenhNhan.ChungTuV2.ThucThuBH = objCPhiBenhNhan.Benhnhantra;
                objCPhiBenhNhan.ChungTuV2.ThucThuBH += objCPhiBenhNhan.Bntraktcao;
                objCPhiBenhNhan.ChungTuV2.ThucThuBH_BH2 = 0;
            }
            else// Tinh Duyet MasterCard
            {
                // Two cards: the first card's remainder comes from Tongcpbh_bh1 at Calptthu, and
                // the second card's remainder is added to it further down.
                objCPhiBenhNhan.Benhnhantra = objCPhiBenhNhan.Tongcpbh_bh1 - Math.Round(objCPhiBenhNhan.Tongcpbh_bh1 * (100 - objCPhiBenhNhan.Calptthu)
                      * Convert.ToDecimal(0.01), 0, MidpointRounding.AwayFromZero); 

                if ((objCPhiBenhNhan.Htthamso["tienbntra_lamtron"] is null ? "" : objCPhiBenhNhan.Htthamso["tienbntra_lamtron"].ToString()) == "1")
                {
                  
                    //====== Thuoc

                    decimal tienbntra_thuoc_lamtron = 0;
                    if (objCPhiBenhNhan.ThuocV2.dtThuocCal != null && objCPhiBenhNhan.ThuocV2.dtThuocCal.Rows.Count > 0)
                    {
                        // Here dtbhyt and bhyt are converted to Int16 and looked up in "|1|2|" and
                        // "|1|". First-card rows must have an empty maba_bh2.
                        var list2 = objCPhiBenhNhan.ThuocV2.dtThuocCal.AsEnumerable().Where(x => "|1|2|".Contains((x["dtbhyt"].toInt16()).toVString()) && "|1|".Contains((x["bhyt"].toInt16()).toVString()) 
                          && x["maba_bh2"].toVString() == "" && x["cphi_mienct"].toDecimalForce0() != 1 && x["chon"].toVString().toBool());
                        if (list2.IsNotNullAndAny()) tienbntra_thuoc_lamtron = list2.Sum(row => tienbntra_lamtronCalRow(row, objCPhiBenhNhan.Calptthu));
                    }
                    //======= CLS
                    decimal tienbntra_cls_lamtron = 0;
                    if (objCPhiBenhNhan.CanLamSangV2.dtCLSCal != null && objCPhiBenhNhan.CanLamSangV2.dtCLSCal.Rows.Count > 0)
                    {
                        // Same test as for the first-card drug rows, plus the exclusion of kho CV
                        // and ktcao 1 that the one-card branch also applies.
                        var list2 = objCPhiBenhNhan.CanLamSangV2.dtCLSCal.AsEnumerable().Where(x => "|1|2|".Contains((x["dtbhyt"].toInt16()).toVString()) && "|1|".Contains((x["bhyt"].toInt16()).toVString())
                            && !"CV".Contains(x.Field<string>("kho").ToString()) && !"1".Contains(x["ktcao"].toInt16().toVString()) 
                            && x.Field<string>("maba_bh2").ToString() == ""
                            && x["cphi_mienct"].toDecimalForce0() != 1
                            && x["chon"].toVString().toBool());
                        if (list2.IsNotNullAndAny()) tienbntra_cls_lamtron = list2.Sum(row => tienbntra_lamtronCalRow(row, objCPhiBenhNhan.Calptthu));
                        
                    }
                   objCPhiBenhNhan.Benhnhantra = (tienbntra_cls_lamtron+ tienbntra_thuoc_lamtron).toRound(0, MidpointRounding.AwayFromZero);
                }
                //---------- Tinh Bhyt_Bh2
                if ((objCPhiBenhNhan.Htthamso["tienbntra_lamtron"] is null ? "" : objCPhiBenhNhan.Htthamso["tienbntra_lamtron"].ToString()) != "1")
                {
                    // Without the rounding setting, the second card adds its own remainder,
                    // Tongcpbh_bh2 minus the rounded (100-Calptthu_BH2)% share.
                    objCPhiBenhNhan.Benhnhantra += objCPhiBenhNhan.Tongcpbh_bh2 - Math.Round(objCPhiBenhNhan.Tongcpbh_bh2 * (100 - objCPhiBenhNhan.Calptthu_BH2) * Convert.ToDecimal(0.01), 0, MidpointRounding.AwayFromZero);
                }
                else
                {
                    //============ Thuoc
                    decimal tienbntra_thuoc_lamtron = 0;
                    if (objCPhiBenhNhan.ThuocV2.dtThuocCal != null && objCPhiBenhNhan.ThuocV2.dtThuocCal.Rows.Count > 0)
                    {
                        // Second-card rows are those with a non-empty maba_bh2. Their remainders
                        // use Calptthu_BH2.
                        var list2 = objCPhiBenhNhan.ThuocV2.dtThuocCal.AsEnumerable().Where(x => "|1|2|".Contains((x["dtbhyt"].toInt16()).toVString()) && "|1|".Contains((x["bhyt"].toInt16()).toVString()) && x.Field<string>("maba_bh2").ToString() != ""
                       && x["cphi_mienct"].toDecimalForce0() != 1 && x["chon"].toVString().toBool());
                        if (list2.IsNotNullAndAny()) tienbntra_thuoc_lamtron = list2.Sum(row => tienbntra_lamtronCalRow(row, objCPhiBenhNhan.Calptthu_BH2));
                    }
                    //======= CLS
                    decimal tienbntra_cls_lamtron = 0;
                    if (objCPhiBenhNhan.CanLamSangV2.dtCLSCal != null && objCPhiBenhNhan.CanLamSangV2.dtCLSCal.Rows.Count > 0)
                    {
                        var list2 = objCPhiBenhNhan.CanLamSangV2.dtCLSCal.AsEnumerable().Where(x => "|1|2|".Contains((x["dtbhyt"].toInt16()).toVString()) && "|1|".Contains((x["bhyt"].toInt16()).toVString())
                      && !"CV".Contains(x.Field<string>("kho").ToString()) && !"1".Contains(x["ktcao"].toInt16().toVString()) && x.Field<string>("maba_bh2").ToString() != ""
                      && x["cphi_mienct"].toDecimalForce0() != 1 && x["chon"].toVString().toBool());
                        if (list2.IsNotNullAndAny()) tienbntra_cls_lamtron = list2.Sum(row => tienbntra_lamtronCalRow(row, objCPhiBenhNhan.Calptthu_BH2));
                             
                    }
                    // The rounded second-card sum is added to the first card's Benhnhantra.
                    objCPhiBenhNhan.Benhnhantra += (tienbntra_cls_lamtron + tienbntra_thuoc_lamtron).toRound(0, MidpointRounding.AwayFromZero);
                }

                // ThucThuBH keeps the combined Benhnhantra plus Bntraktcao_BH1, even in two-card
                // mode.
                objCPhiBenhNhan.ChungTuV2.ThucThuBH = objCPhiBenhNhan.Benhnhantra;
                objCPhiBenhNhan.ChungTuV2.ThucThuBH += objCPhiBenhNhan.Bntraktcao_BH1;
                // ThucThuBH_BH2 is Calptthu_BH2% of Tongcpbh_bh2, rounded, plus Bntraktcao_BH2:
                // 1000 at 20 plus 50 gives 250.
                objCPhiBenhNhan.ChungTuV2.ThucThuBH_BH2 = Math.Round(objCPhiBenhNhan.Tongcpbh_bh2 * objCPhiBenhNhan.Calptthu_BH2
                            * Convert.ToDecimal(0.01), 0, MidpointRounding.AwayFromZero);
                objCPhiBenhNhan.ChungTuV2.ThucThuBH_BH2 += objCPhiBenhNhan.Bntraktcao_BH2;
            }

            // Remainders under 1 in size, such as 0.6 left from per-row sums, are set to zero.
            if (Math.Abs(objCPhiBenhNhan.Benhnhantra) < 1) objCPhiBenhNhan.Benhnhantra = 0;


            // With hdthudichvu set to "4", the ktcao patient part is moved into Benhnhantra and
            // Bntraktcao is cleared, so Bntra below still counts it only once.
            if ((objCPhiBenhNhan.Htthamso["hdthudichvu"] is null ? "" : objCPhiBenhNhan.Htthamso["hdthudichvu"].ToString()) == "4" && objCPhiBenhNhan.Bntraktcao > 0)
            {
                objCPhiBenhNhan.Benhnhantra = objCPhiBenhNhan.Benhnhantra + objCPhiBenhNhan.Bntraktcao;
                objCPhiBenhNhan.Bntraktcao = 0;
            }
            // ============================= CHI PHI BHYT DV TRA TIEN KHONG THU CUA BN =========================
            objCPhiBenhNhan.Bhyttra = objCPhiBenhNhan.Tongcpbh - objCPhiBenhNhan.Benhnhantra + objCPhiBenhNhan.Bhyttraktcao;
            // ==================================================   END DV BHYT TRA     =================================


            // DV BN THU TIEN
            objCPhiBenhNhan.Bntra = objCPhiBenhNhan.CanLamSangV2.TotalCLSTP + objCPhiBenhNhan.ThuocV2.TotalThuocTP + objCPhiBenhNhan.Thuthem + objCPhiBenhNhan.Bntravanchuyen + objCPhiBenhNhan.Bntraktcao + objCPhiBenhNhan.Benhnhantra;

            #region Bhyt Tra lai theo tyle cc*pttraituyen  

            // For Tuyen 1, each selected row with pttraituyen > 0 has its Calptthu share swapped
            // for its pttraituyen share. thanhtienbh 1000 at Calptthu 20 and pttraituyen 40 raises
            // Benhnhantra by 200. These changes are not rounded.
            if (objCPhiBenhNhan.Tuyen == 1)
            { 
                // dtCLS must have rows even though the adjustment reads its rows from dtCLSCal.
                if (objCPhiBenhNhan.CanLamSangV2.dtCLS != null && objCPhiBenhNhan.CanLamSangV2.dtCLS.Rows.Count > 0)
                {
                    if (objCPhiBenhNhan.CanLamSangV2.dtCLSCal != null && objCPhiBenhNhan.CanLamSangV2.dtCLSCal.Rows.Count > 0)
                    {
                        DataRow[] rows = objCPhiBenhNhan.CanLamSangV2.dtCLSCal.Select("chon = true AND bhyt = 1 AND dtbhyt IN (1,2) AND pttraituyen > 0 ");
                        decimal tienthanhtoanbh = 0;
                        for (int i = 0; i < rows.Length; i++)
                        {
                            tienthanhtoanbh = ToDecimal(rows[i]["thanhtienbh"]);

                            objCPhiBenhNhan.Benhnhantra -= tienthanhtoanbh * objCPhiBenhNhan.Calptthu * Convert.ToDecimal(0.01);

                            // cong phan con lai
                            objCPhiBenhNhan.Benhnhantra += tienthanhtoanbh * ToDecimal(rows[i]["pttraituyen"]) * Convert.ToDecimal(0.01);

                            //Tinh lai chi phi tong
                            objCPhiBenhNhan.Bhyttra = objCPhiBenhNhan.Tongcpbh - objCPhiBenhNhan.Benhnhantra + objCPhiBenhNhan.Bhyttraktcao;
                            // Bhyttra and Bntra are worked out again after each row with the same
                            // formulas used above, so after the loop they match the final
                            // Benhnhantra.
                            objCPhiBenhNhan.Bntra = objCPhiBenhNhan.CanLamSangV2.TotalCLSTP + objCPhiBenhNhan.ThuocV2.TotalThuocTP + objCPhiBenhNhan.Thuthem + objCPhiBenhNhan.Bntravanchuyen + objCPhiBenhNhan.Bntraktcao + objCPhiBenhNhan.Benhnhantra;
                        }

                    }
                }
            }           
            #endregion Bhyt Tra lai theo tyle cc*pttraituyen

            // Bntra splits into a service part, taken from TotalCLS_DichVu, and an ordinary part.
            // The ordinary part splits again into Benhnhantra and the rest.
            objCPhiBenhNhan.Bntra_DichVu = objCPhiBenhNhan.CanLamSangV2.TotalCLS_DichVu;
            objCPhiBenhNhan.Bntra_Thuong = objCPhiBenhNhan.Bntra - objCPhiBenhNhan.Bntra_DichVu;
            objCPhiBenhNhan.Bntra_Thuong_BHYT = objCPhiBenhNhan.Benhnhantra;
            objCPhiBenhNhan.Bntra_Thuong_TP = objCPhiBenhNhan.Bntra_Thuong - objCPhiBenhNhan.Bntra_Thuong_BHYT;
            objCPhiBenhNhan.Bntra_DichVuNT = 0;
            objCPhiBenhNhan.Bntra_TienIch = 0;
            // Drug rows with khoaduoc 2 and chon text "True" are summed into Bntra_DichVuNT. That
            // sum moves from the ordinary part to the service part only when vLoaibldvThuocNT is
            // NO.
            if (objCPhiBenhNhan.ThuocV2.dtThuocCal.IsRowCountGreater0())
            {
                objCPhiBenhNhan.Bntra_DichVuNT = objCPhiBenhNhan.ThuocV2.dtThuocCal.AsEnumerable().Where(x => x["khoaduoc"].toDecimal() == (decimal)2 && x["chon"].toVString().forceEqual("True")).Sum(x => x["thanhtien"].toDecimal());
                if (objCPhiBenhNhan.Bntra_DichVuNT > 0)
                {
                    if (this.objCPhiBenhNhanAdapter.OptionFees.vLoaibldvThuocNT == OTH.Entity.Enum.HosFees.v_LoaibldvThuocNT.NO)
                    {
                        objCPhiBenhNhan.Bntra_DichVu += objCPhiBenhNhan.Bntra_DichVuNT;
                        objCPhiBenhNhan.Bntra_Thuong -= objCPhiBenhNhan.Bntra_DichVuNT;
                    }
                    // Bntra_TienIch is the tienich 1 subset of those rows. Nothing is subtracted
                    // for it here.
                    objCPhiBenhNhan.Bntra_TienIch = objCPhiBenhNhan.ThuocV2.dtThuocCal.AsEnumerable().Where(x => x["khoaduoc"].toDecimal() == (decimal)2 && x["chon"].toVString().forceEqual("True") && x["tienich"].toVString().forceEqual("1")).Sum(x => x["thanhtien"].toDecimal());
                }
            }
            #region Tinh BH Bnhan Nguon Khac

            // Bntra_Nguonkhac is reset and then passed through four CalNguonkhac calls, one for
            // each card's drug table and CLS table, each at that card's rate. Whatever they leave
            // in it is subtracted next.
            objCPhiBenhNhan.Bntra_Nguonkhac = 0;
            objCPhiBenhNhan.CalNguonkhac(objCPhiBenhNhan.ThuocV2.DtThuocNguonkhac_bh1, objCPhiBenhNhan.Calptthu);
            objCPhiBenhNhan.CalNguonkhac(objCPhiBenhNhan.ThuocV2.DtThuocNguonkhac_bh2, objCPhiBenhNhan.Calptthu_BH2);
            objCPhiBenhNhan.CalNguonkhac(objCPhiBenhNhan.CanLamSangV2.DtCLSNguonkhac_bh1, objCPhiBenhNhan.Calptthu);
            objCPhiBenhNhan.CalNguonkhac(objCPhiBenhNhan.CanLamSangV2.DtCLSNguonkhac_bh2, objCPhiBenhNhan.Calptthu_BH2);
            // Only a positive amount is subtracted, and a Bntra within 5 of zero after that is set
            // to 0.
            if (objCPhiBenhNhan.Bntra_Nguonkhac > 0)
            {
                objCPhiBenhNhan.Bntra = objCPhiBenhNhan.Bntra - objCPhiBenhNhan.Bntra_Nguonkhac;
                if (Math.Abs(objCPhiBenhNhan.Bntra) < 5) objCPhiBenhNhan.Bntra = 0;
            }
            #endregion Tinh BH Bnhan Nguon Khac

            //Mien CT
            objCPhiBenhNhan.Bhyttra += (objCPhiBenhNhan.CanLamSangV2.TotalCLSBH_MienCT + objCPhiBenhNhan.ThuocV2.TotalThuocBH_MienCT);

        }

        #endregion CalFees

        #region LoadLyDoThu
        /// <summary>
        /// Builds the reason text for one card. CLS amounts come from htLyDoThu and drug amounts
        /// are added by key. Each key is then formatted into one of three groups by its suffix, and
        /// the groups are joined with " + ".
        /// </summary>
        public string GetLyDoThu(DataTable dtCLS, DataTable dtThuoc, decimal Calptthu, bool boolMGDongChiTraCLS = false)
        {
            Hashtable htLyDo = htLyDoThu(dtCLS, Calptthu, boolMGDongChiTraCLS);
            string result, lyDo_Thuphi, lyDo_Dichvu, thanhtienbhyt, tongthanhtienbhyt, tongthanhtienbhyt2;
            if (dtThuoc != null && dtThuoc.Rows.Count > 0)
            {
                // Rows with khoaduoc 2 are kept apart as the NT group. The others split into the
                // filtered thanhtienbh sum, their chenhlech, and the plain thanhtien of rows
                // outside the filter.
                decimal totalthanhtienbh = ToDecimal(dtThuoc.Compute("SUM(thanhtienbh)", " khoaduoc<>2 AND chon = true AND dtbhyt IN (1,2) AND bhyt = 1 "));
                decimal totalchenhle = ToDecimal(dtThuoc.Compute("SUM(chenhlech)", " khoaduoc<>2 AND chon = true AND dtbhyt IN (1,2) AND bhyt = 1 "));
                decimal totalthanhtien = ToDecimal(dtThuoc.Compute("SUM(thanhtien)", " khoaduoc<>2 AND chon = true AND (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0)) "));
                decimal totalthanhtien_nt = ToDecimal(dtThuoc.Compute("SUM(thanhtien)", " khoaduoc=2 AND chon = true"));
                decimal totalthanhtien_nt_tienich = ToDecimal(dtThuoc.Compute("SUM(thanhtien)", " khoaduoc=2 AND chon = true AND tienich=1"));
                // The drug thanhtienbh entry is recorded only when Calptthu > 0. chenhlech and the
                // plain amounts both go under THUOC-TP, where AddHtLyDoThu adds them together.
                if (Calptthu > 0)
                {
                    AddHtLyDoThu(htLyDo, "THUOC-BH", totalthanhtienbh);
                }

                AddHtLyDoThu(htLyDo, "THUOC-TP", totalchenhle);
                AddHtLyDoThu(htLyDo, "THUOC-TP", totalthanhtien);
                // The tienich portion is taken out of the NT total so that it is not counted under
                // both keys.
                if (totalthanhtien_nt_tienich > 0)
                {
                    AddHtLyDoThu(htLyDo, "THUOC-NT-TP-DICHVU-TIENICH", totalthanhtien_nt_tienich);
                    totalthanhtien_nt -= totalthanhtien_nt_tienich;
                }
                AddHtLyDoThu(htLyDo, "THUOC-NT-TP-DICHVU", totalthanhtien_nt);
            }
            result = "";
            lyDo_Thuphi = "";
            lyDo_Dichvu = "";
            thanhtienbhyt = "";
            tongthanhtienbhyt = "";
            tongthanhtienbhyt2 = "";
            // When no key collected a positive amount, the four reason properties are not
            // reassigned here and keep their previous values before the ReplaceViettac pass.
            if (htLyDo.Count > 0)
            {
                string strtientoquayNT = "";
                // Hashtable enumeration order is not defined, so the order of items within each
                // group can differ from call to call.
                foreach (DictionaryEntry item in htLyDo)
                {
                    string strkey = item.Key.ToString();
                    if (strkey.EndsWith("-TP-DICHVU"))
                    {
                        // The format {0:0,0} uses the current culture's group separator and shows
                        // at least two digits, so 5 appears as 05.
                        lyDo_Dichvu = lyDo_Dichvu + "; " + strkey.Replace("-TP-DICHVU", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                    }
                    else if (strkey.EndsWith("-TP-DICHVU-TIENICH"))
                    {
                        // Replace takes out only "-TP-DICHVU", so THUOC-NT-TP-DICHVU-TIENICH
                        // appears as THUOC-NT-TIENICH. This text is added inside the service
                        // brackets and appears only when that group is not empty.
                        strtientoquayNT = strtientoquayNT + "; " + strkey.Replace("-TP-DICHVU", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                    }
                    else if (strkey.EndsWith("-TP"))//thu phi
                    {
                        if (Convert.ToDouble(item.Value) > 0)
                        {
                            lyDo_Thuphi = lyDo_Thuphi + "; " + strkey.Replace("-TP", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                        }
                    }
                    else
                    {
                        if (Convert.ToDouble(item.Value) > 0)
                        {
                            // phantramlydothu "0" shows each amount as it stands. Any other
                            // setting scales it by the entity's Calptthu, so 1000 at 20 shows as
                            // 200.
                            if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "0")// ko ptram
                            {
                                thanhtienbhyt = thanhtienbhyt + "; " + strkey.Replace("-BH", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                            }
                            else// co ptram
                            {
                                thanhtienbhyt = thanhtienbhyt + "; " + strkey.Replace("-BH", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value) * objCPhiBenhNhan.Calptthu / 100);
                            }
                            // The running totals are kept as formatted strings and parsed again on
                            // each step. tongthanhtienbhyt holds the raw sum and
                            // tongthanhtienbhyt2 the scaled sum.
                            tongthanhtienbhyt = string.Format("{0:0,0}", Convert.ToDecimal(tongthanhtienbhyt == "" ? "0" : tongthanhtienbhyt) + Convert.ToDecimal(item.Value));
                            tongthanhtienbhyt2 = string.Format("{0:0,0}", Convert.ToDecimal(tongthanhtienbhyt2 == "" ? "0" : tongthanhtienbhyt2) + Convert.ToDecimal(item.Value) * objCPhiBenhNhan.Calptthu / 100);
                        }
                    }
                }
                // TrimStart(';') and then TrimStart() remove the leading "; " that the first
                // append left.
                lyDo_Dichvu = lyDo_Dichvu.TrimStart(';').TrimStart();
                lyDo_Thuphi = lyDo_Thuphi.TrimStart(';').TrimStart();
                thanhtienbhyt = thanhtienbhyt.TrimStart(';').TrimStart();
                if (lyDo_Dichvu.Length > 0)
                {
                    // The service group is prefixed with the entity's LyDo_DichVu, and the NT
                    // tienich items are placed inside the same brackets.
                    lyDo_Dichvu = objCPhiBenhNhan.LyDo_DichVu + "(" + lyDo_Dichvu+strtientoquayNT + ")";
                }

                if (lyDo_Thuphi.Length > 0)
                {
                    // The prefix comes from the system parameter lydothu_tiento_chiphiThuPhi, with
                    // "Thu phí" used when that parameter is empty.
                    string lyDoTiento = HOSSytem.GetThamSo("lydothu_tiento_chiphiThuPhi");
                    if (string.IsNullOrEmpty(lyDoTiento)) lyDoTiento = "Thu phí";
                    lyDo_Thuphi = lyDoTiento + "(" + lyDo_Thuphi + ")";
                    
                }

                // A phantramlydothu value outside 0 to 4 leaves the item list as it is, with no
                // prefix.
                if (thanhtienbhyt.Length > 0)
                {
                    //ptramtt = "0"=ko up%,"1"=ko up%, ,"2"= sum up%,"3"= sum ko%,"4"= Sum con lai%,
                    if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "0")
                    {
                        // For example, in mode 0 with Calptthu 20 the result reads "20%BHYT
                        // (XN:1,000)", before ReplaceViettac runs.
                        thanhtienbhyt = Calptthu.ToString() + "%BHYT (" + thanhtienbhyt + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "1")
                    {
                        thanhtienbhyt = "%BHYT (" + thanhtienbhyt + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "2")
                    {
                        thanhtienbhyt = Calptthu.ToString() + "%BHYT (" + tongthanhtienbhyt + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "3")
                    {
                        thanhtienbhyt = "%BHYT (" + tongthanhtienbhyt2 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "4")
                    {
                        thanhtienbhyt = "%BHYT (" + tongthanhtienbhyt2 + ").(%thu:" + Calptthu.ToString() + ")";
                    }
                }

                result = lyDo_Thuphi + " + " + thanhtienbhyt + " + " + lyDo_Dichvu;
                // Spaces and '+' characters are trimmed from the two ends of the joined text.
                result = result.Trim().TrimStart('+').TrimEnd('+').Trim();

                Lydothu = result;                
                Lydothu_Thuphi = lyDo_Thuphi;
                Lydothu_BHYT = thanhtienbhyt;
                Lydothu_Dichvu = lyDo_Dichvu;
            }
            bool isReplace = false;
            // Abbreviations are expanded only when Lydothu contains ';' and split gives at most 5
            // parts.
            if (Lydothu.Contains(";") && Lydothu.split(";").Length <=5 ) isReplace = true;
 
            // All four strings use the same flag, which is decided from Lydothu alone.
            Lydothu = ReplaceViettac(Lydothu,isReplace);
            Lydothu_Thuphi = ReplaceViettac(Lydothu_Thuphi, isReplace);
            Lydothu_BHYT = ReplaceViettac(Lydothu_BHYT, isReplace);
            Lydothu_Dichvu = ReplaceViettac(Lydothu_Dichvu, isReplace);
            return Lydothu;

        }


        /// <summary>
        /// Replaces short codes with labels by plain Replace calls, run in the listed order.
        /// Replace is case-sensitive and matches anywhere in the text. THUOC is expanded in both
        /// branches.
        /// </summary>
        private string ReplaceViettac( string sLyDoThu,bool isReplace)
        {
            if (sLyDoThu.Length > 0)
            {
                // The long list runs when isReplace is set and the mabvbh parameter differs from
                // the listed value; otherwise only HA is changed.
                if (isReplace && (objCPhiBenhNhan.Htthamso["mabvbh"] is null ? "" : objCPhiBenhNhan.Htthamso["mabvbh"].ToString()) != "92004")
                {
                    sLyDoThu = sLyDoThu.Replace("CN", "Thăm dò chức năng");
                    sLyDoThu = sLyDoThu.Replace("CV", "Chuyển viện");
                    sLyDoThu = sLyDoThu.Replace("CV2", "Chuyển viện");
                    sLyDoThu = sLyDoThu.Replace("DV:", "Dịch vụ:");
                    sLyDoThu = sLyDoThu.Replace("GB", "Giường bệnh");
                    sLyDoThu = sLyDoThu.Replace("HA", "Chẩn đoán hình ảnh");
                    sLyDoThu = sLyDoThu.Replace("KB", "Công khám");
                    sLyDoThu = sLyDoThu.Replace("MU", "Máu & chế phẩm");
                    sLyDoThu = sLyDoThu.Replace("PT", "Phẫu thuật");
                    sLyDoThu = sLyDoThu.Replace("SO", "Sổ khám bệnh");
                    sLyDoThu = sLyDoThu.Replace("TT", "Thủ thuật");
                    sLyDoThu = sLyDoThu.Replace("XN", "Xét nghiệm");
                    sLyDoThu = sLyDoThu.Replace("SA", "Siêu âm");
                    sLyDoThu = sLyDoThu.Replace("NS1", "Nọi soi");
                    sLyDoThu = sLyDoThu.Replace("XQ", "X-Quang");
                    sLyDoThu = sLyDoThu.Replace("DT", "Điện tim");
                    sLyDoThu = sLyDoThu.Replace("DN", "Điện não");
                    sLyDoThu = sLyDoThu.Replace("NS2", "Nọi soi TMH");
                    sLyDoThu = sLyDoThu.Replace("CCT", "Chụp CT");
                    sLyDoThu = sLyDoThu.Replace("MRI", "Chụp MRI");
                }else
                {
                    sLyDoThu = sLyDoThu.Replace("HA", "CĐHA");
                }
                sLyDoThu = sLyDoThu.Replace("THUOC", "Thuốc&VTYT");

            }
            return sLyDoThu;

        }

        // Tinh duyet
        public string GetLyDoThu(DataTable dtCLS, DataTable dtThuoc, decimal Calptthu_BH1, decimal Calptthu_BH2, bool boolMGDongChiTraCLS = false)
        {
            // Two-card variant. It builds the table itself and tags thanhtienbh entries -BH_BH1 or
            // -BH_BH2 by whether maba_bh2 is empty. It then formats each card's items separately
            // and joins the two texts with '+'.
            Hashtable htLyDo = new System.Collections.Hashtable();

            if (dtThuoc != null && dtThuoc.Rows.Count > 0)
            {
                decimal totalthanhtienbh = ToDecimal(dtThuoc.Compute("SUM(thanhtienbh)", " khoaduoc<>2 AND chon = true AND dtbhyt IN (1,2) AND bhyt = 1 AND maba_bh2 = ''"));
                decimal totalthanhtienbh_bh2 = ToDecimal(dtThuoc.Compute("SUM(thanhtienbh)", " khoaduoc<>2 AND chon = true AND dtbhyt IN (1,2) AND bhyt = 1 AND maba_bh2 <> ''  "));
                // chenhlech and plain amounts are not split by card; both go under THUOC-TP.
                decimal totalchenhle = ToDecimal(dtThuoc.Compute("SUM(chenhlech)", " khoaduoc<>2 AND chon = true AND dtbhyt IN (1,2) AND bhyt = 1  "));
                decimal totalthanhtien = ToDecimal(dtThuoc.Compute("SUM(thanhtien)", " khoaduoc<>2 AND chon = true AND (dtbhyt IN (0,4) OR (dtbhyt IN (1,2) AND bhyt = 0))  "));
                decimal totalthanhtien_nt = ToDecimal(dtThuoc.Compute("SUM(thanhtien)", " khoaduoc=2 AND chon = true "));

                if (Calptthu_BH1 > 0)
                {
                    AddHtLyDoThu(htLyDo, "THUOC-BH_BH1", totalthanhtienbh);
                }
                if (Calptthu_BH2 > 0)
                {
                    AddHtLyDoThu(htLyDo, "THUOC-BH_BH2", totalthanhtienbh_bh2);
                }
                AddHtLyDoThu(htLyDo, "THUOC-TP", totalchenhle);
                AddHtLyDoThu(htLyDo, "THUOC-TP", totalthanhtien);
                // Unlike the one-card version, NT tienich amounts are not kept apart here.
                if (totalthanhtien_nt > 0) AddHtLyDoThu(htLyDo, "THUOC-NT-TP-DICHVU", totalthanhtien_nt);
            }

            if (dtCLS != null && dtCLS.Rows.Count > 0)
            {
                string kholydo = "";
                for (int i = 0; i < dtCLS.Rows.Count; i++)
                {
                    // Convert.ToBoolean parses the text of chon, so a value other than "True" or
                    // "False" text throws a FormatException.
                    if (Convert.ToBoolean(dtCLS.Rows[i]["chon"] is null ? "" : dtCLS.Rows[i]["chon"].ToString()))
                    {
                        // Rows that pass the dtbhyt and bhyt filter but have kho CV or ktcao 1 add
                        // nothing to the text.
                        kholydo = dtCLS.Rows[i]["kholydo"] is null ? "" : dtCLS.Rows[i]["kholydo"].ToString();
                        //CLS
                        if (((dtCLS.Rows[i]["dtbhyt"] is null ? "" : dtCLS.Rows[i]["dtbhyt"].ToString()) == "1" || (dtCLS.Rows[i]["dtbhyt"] is null ? "" : dtCLS.Rows[i]["dtbhyt"].ToString()) == "2") && (dtCLS.Rows[i]["bhyt"] is null ? "" : dtCLS.Rows[i]["bhyt"].ToString()) == "1")
                        {
                            // Kho Cv Ko duyet theo %ptthu, ktcao tinh pan thu cua la BH_BH1
                            if ((dtCLS.Rows[i]["kho"] is null ? "" : dtCLS.Rows[i]["kho"].ToString()) != "CV" && (dtCLS.Rows[i]["ktcao"] is null ? "" : dtCLS.Rows[i]["ktcao"].ToString()) != "1")
                            {
                                // phantramlydothu "1" files every such row under -BH_BH1, whatever
                                // maba_bh2, the rates or boolMGDongChiTraCLS say.
                                if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "1")
                                {
                                    AddHtLyDoThu(htLyDo, kholydo + "-BH_BH1", ToDecimal(dtCLS.Rows[i]["thanhtienbh"]));
                                }
                                else
                                {
                                    if ((dtCLS.Rows[i]["maba_bh2"] is null ? "" : dtCLS.Rows[i]["maba_bh2"].ToString()) == "")
                                    {
                                        if (Calptthu_BH1 > 0 && !boolMGDongChiTraCLS)
                                        {
                                            AddHtLyDoThu(htLyDo, kholydo + "-BH_BH1", ToDecimal(dtCLS.Rows[i]["thanhtienbh"]));
                                        }
                                    }
                                    else
                                    {
                                        if (Calptthu_BH2 > 0 && !boolMGDongChiTraCLS)
                                        {
                                            AddHtLyDoThu(htLyDo, kholydo + "-BH_BH2", ToDecimal(dtCLS.Rows[i]["thanhtienbh"]));
                                        }
                                    }
                                }
                                // The chenhlech part goes to the service group when HDThuDichVu_PS
                                // is set, and to the fee group otherwise.
                                if (cpbenhnhan.HDThuDichVu_PS)
                                {
                                    AddHtLyDoThu(htLyDo, kholydo + "-TP-DICHVU", ToDecimal(dtCLS.Rows[i]["chenhlech"]));
                                }
                                else
                                {
                                    AddHtLyDoThu(htLyDo, kholydo + "-TP", ToDecimal(dtCLS.Rows[i]["chenhlech"]));
                                }
                            }
                        }
                        else // KHAC CLS
                        {
                            // For rows outside the filter, HDThuDichVu_PS sends chenhlech to the
                            // service group and the rest of thanhtien to fees: thanhtien 1000 with
                            // chenhlech 300 gives 300 and 700.
                            if (cpbenhnhan.HDThuDichVu_PS)
                            {
                                AddHtLyDoThu(htLyDo, kholydo + "-TP-DICHVU", ToDecimal(dtCLS.Rows[i]["chenhlech"]));

                                AddHtLyDoThu(htLyDo, kholydo + "-TP", ToDecimal(dtCLS.Rows[i]["thanhtien"]) - ToDecimal(dtCLS.Rows[i]["chenhlech"]));
                            }
                            else
                            {
                                AddHtLyDoThu(htLyDo, kholydo + "-TP", ToDecimal(dtCLS.Rows[i]["thanhtien"]));
                            }
                        }
                    }
                }
            }


            string result = "";
            string lyDo_Thuphi = "";
            string tongthanhtienbhyt2 = "";
            string lyDo_Dichvu = "";
            string thanhtienbhyt = "";
            string tongthanhtienbhyt = "";
            string tongthanhtienbhyt_bh2 = "";
            string thanhtienbhyt_bh1 = "";
            string thanhtienbhyt_bh2 = "";

            if (htLyDo.Count > 0)
            {
                foreach (DictionaryEntry item in htLyDo)
                {
                    string strkey = item.Key.ToString();
                    if (strkey.EndsWith("-TP-DICHVU"))
                    {
                        lyDo_Dichvu = lyDo_Dichvu + "; " + strkey.Replace("-TP-DICHVU", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                    }
                    else if (strkey.EndsWith("-TP"))//thu phi
                    {
                        if (Convert.ToDouble(item.Value) > 0)
                        {
                            lyDo_Thuphi = lyDo_Thuphi + "; " + strkey.Replace("-TP", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                        }
                    }
                    else
                    {
                        if (Convert.ToDouble(item.Value) > 0)
                        {
                            if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "0")// ko ptram
                            {
                                // Keys containing "BH1" go to the first-card list; every other key
                                // that reaches this branch goes to the second-card list.
                                if (strkey.Contains("BH1"))
                                {
                                    thanhtienbhyt_bh1 = thanhtienbhyt_bh1 + "; " + strkey.Replace("-BH_BH1", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                                }
                                else
                                {
                                    thanhtienbhyt_bh2 = thanhtienbhyt_bh2 + "; " + strkey.Replace("-BH_BH2", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value));
                                }
                            }
                            else// co ptram
                            {
                                if (strkey.Contains("BH1"))
                                {
                                    thanhtienbhyt_bh1 = thanhtienbhyt_bh1 + "; " + strkey.Replace("-BH_BH1", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value) * Calptthu_BH1 / 100);
                                }
                                else
                                {
                                    thanhtienbhyt_bh2 = thanhtienbhyt_bh2 + "; " + strkey.Replace("-BH_BH2", "") + ":" + string.Format("{0:0,0}", Convert.ToDecimal(item.Value) * Calptthu_BH2 / 100);
                                }
                            }
                            // tongthanhtienbhyt and tongthanhtienbhyt_bh2 hold raw per-card sums,
                            // while tongthanhtienbhyt2 holds the scaled amounts of both cards.
                            if (strkey.Contains("BH1"))
                            {
                                tongthanhtienbhyt = string.Format("{0:0,0}", Convert.ToDecimal(tongthanhtienbhyt == "" ? "0" : tongthanhtienbhyt) + Convert.ToDecimal(item.Value));
                                tongthanhtienbhyt2 = string.Format("{0:0,0}", Convert.ToDecimal(tongthanhtienbhyt2 == "" ? "0" : tongthanhtienbhyt2) + Convert.ToDecimal(item.Value) * Calptthu_BH1 / 100);
                            }
                            else
                            {
                                tongthanhtienbhyt_bh2 = string.Format("{0:0,0}", Convert.ToDecimal(tongthanhtienbhyt_bh2 == "" ? "0" : tongthanhtienbhyt_bh2) + Convert.ToDecimal(item.Value));
                                tongthanhtienbhyt2 = string.Format("{0:0,0}", Convert.ToDecimal(tongthanhtienbhyt2 == "" ? "0" : tongthanhtienbhyt2) + Convert.ToDecimal(item.Value) * Calptthu_BH2 / 100);
                            }
                        }
                    }
                }
                lyDo_Dichvu = lyDo_Dichvu.TrimStart(';').TrimStart();
                lyDo_Thuphi = lyDo_Thuphi.TrimStart(';').TrimStart();
                // Only the first-card list is trimmed here. The second-card list loses its leading
                // "; " through Remove(0, 2) further down.
                thanhtienbhyt_bh1 = thanhtienbhyt_bh1.TrimStart(';').TrimStart();
                if (lyDo_Dichvu.Length > 0)
                {
                    lyDo_Dichvu = objCPhiBenhNhan.LyDo_DichVu + "(" + lyDo_Dichvu + ")";

                }
                if (lyDo_Thuphi.Length > 0)
                {
                    string lyDoTiento = HOSSytem.GetThamSo("lydothu_tiento_chiphiThuPhi");
                    if (string.IsNullOrEmpty(lyDoTiento)) lyDoTiento = "Thu phí";
                    lyDo_Thuphi = lyDoTiento + "(" + lyDo_Thuphi + ")";
                  
                }
                if (thanhtienbhyt_bh1.Length > 0)
                {
                    if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "0")
                    {
                        // In this variant the prefix begins with "Thu ", for example "Thu
                        // 20%BHYT(XN:1,000)".
                        thanhtienbhyt_bh1 = "Thu " + Calptthu_BH1.ToString() + "%BHYT(" + thanhtienbhyt_bh1 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "1")
                    {
                        thanhtienbhyt_bh1 = "Thu %BHYT(" + thanhtienbhyt_bh1 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "2")
                    {
                        thanhtienbhyt_bh1 = "Thu " + Calptthu_BH1.ToString() + "%BHYT(" + tongthanhtienbhyt + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "3")
                    {
                        thanhtienbhyt_bh1 = "Thu %BHYT(" + tongthanhtienbhyt2 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "4")
                    {
                        thanhtienbhyt_bh1 = "Thu %BHYT(" + tongthanhtienbhyt2 + ").(%thu:" + Calptthu_BH1.ToString() + ")";
                    }
                }
                if (thanhtienbhyt_bh2.Length > 0)
                {
                    thanhtienbhyt_bh2 = thanhtienbhyt_bh2.Remove(0, 2);
                    if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "0")
                    {
                        thanhtienbhyt_bh2 = "Thu " + Calptthu_BH2.ToString() + "%BHYT(" + thanhtienbhyt_bh2 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "1")
                    {
                        thanhtienbhyt_bh2 = "Thu %BHYT(" + thanhtienbhyt_bh2 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "2")
                    {
                        thanhtienbhyt_bh2 = "Thu " + Calptthu_BH2.ToString() + "%BHYT(" + tongthanhtienbhyt_bh2 + ")";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "3")
                    {
                        // Modes 3 and 4 drop the second-card text. Its scaled amounts were already
                        // added into tongthanhtienbhyt2, which the first-card text shows.
                        thanhtienbhyt_bh2 = "";
                    }
                    else if ((objCPhiBenhNhan.Htthamso["phantramlydothu"] is null ? "" : objCPhiBenhNhan.Htthamso["phantramlydothu"].ToString()) == "4")
                    {
                        thanhtienbhyt_bh2 = "";
                    }
                }

                if (thanhtienbhyt_bh1.Length > 0)
                {
                    thanhtienbhyt = thanhtienbhyt_bh1;
                }
                // If only the second card has text, it stands alone; otherwise the two are joined
                // with "+".
                if (thanhtienbhyt_bh2.Length > 0)
                {
                    if (thanhtienbhyt == "")
                    {
                        thanhtienbhyt = thanhtienbhyt_bh2;
                    }
                    else
                    {
                        thanhtienbhyt = thanhtienbhyt + "+" + thanhtienbhyt_bh2;
                    }
                }

                result = lyDo_Thuphi + " + " + thanhtienbhyt + " + " + lyDo_Dichvu;
                result = result.Trim().TrimStart('+').TrimEnd('+').Trim();

                Lydothu = result;                
                Lydothu_Thuphi = lyDo_Thuphi;
                Lydothu_BHYT = thanhtienbhyt;
                Lydothu_Dichvu = lyDo_Dichvu;
            }
            bool isReplace = false;
            // Same expansion rule as the one-card overload: the flag depends only on Lydothu.
            if (Lydothu.Contains(";") && Lydothu.split(";").Length <= 5) isReplace = true;
                       
            Lydothu = ReplaceViettac(Lydothu, isReplace);
            Lydothu_Thuphi = ReplaceViettac(Lydothu_Thuphi, isReplace);
            Lydothu_BHYT = ReplaceViettac(Lydothu_BHYT, isReplace);
            Lydothu_Dichvu = ReplaceViettac(Lydothu_Dichvu, isReplace);
            return Lydothu;
        }

        #endregion

        #region HtLyDoThu
        /// <summary>
        /// Collects the selected CLS rows into amounts keyed by kholydo plus a suffix. GetLyDoThu
        /// groups the keys by that suffix: "-BH", "-TP" or "-TP-DICHVU".
        /// </summary>
        private Hashtable htLyDoThu(DataTable dt, decimal Calptthu,bool boolMGDongChiTraCLS = false)
        {
            Hashtable htLyDo = new Hashtable();

            if (dt != null && dt.Rows.Count > 0)
            {
                string kholydo = "";
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    if (Convert.ToBoolean(dt.Rows[i]["chon"] is null ? "" : dt.Rows[i]["chon"].ToString()))
                    {
                        kholydo = dt.Rows[i]["kholydo"] is null ? "" : dt.Rows[i]["kholydo"].ToString();
                        // For the listed mabvbh, rows whose kholydo matches PT or TT are labelled
                        // with their tencls instead.
                        if (OTH.Adapter.Common.HisSystemObj.mabvbh.EqualsIgnoreCase("96148") && (".PT.TT.").forceContains(kholydo))
                        {
                            kholydo = dt.Rows[i]["tencls"] is null ? "" : dt.Rows[i]["tencls"].ToString();
                        }
                        if (((dt.Rows[i]["dtbhyt"] is null ? "" : dt.Rows[i]["dtbhyt"].ToString()) == "1" || (dt.Rows[i]["dtbhyt"] is null ? "" : dt.Rows[i]["dtbhyt"].ToString()) == "2") && (dt.Rows[i]["bhyt"] is null ? "" : dt.Rows[i]["bhyt"].ToString()) == "1")//CLS
                        {
                            if (((dt.Rows[i]["kho"] is null ? "" : dt.Rows[i]["kho"].ToString()) != "CV" && (dt.Rows[i]["ktcao"] is null ? "" : dt.Rows[i]["ktcao"].ToString()) != "1"))
                            {
                                // Both boolMGDongChiTraCLS and a Calptthu of 0 suppress the -BH
                                // entries, while the chenhlech entries still go in.
                                if (Calptthu > 0 && !boolMGDongChiTraCLS)
                                {
                                    AddHtLyDoThu(htLyDo, kholydo + "-BH", ToDecimal(dt.Rows[i]["thanhtienbh"]));
                                }

                                if (cpbenhnhan.HDThuDichVu_PS)
                                {
                                    AddHtLyDoThu(htLyDo, kholydo + "-TP-DICHVU", ToDecimal(dt.Rows[i]["chenhlech"]));
                                }
                                else
                                {
                                    AddHtLyDoThu(htLyDo, kholydo + "-TP", ToDecimal(dt.Rows[i]["chenhlech"]));
                                }
                            }
                        }
                        else//KHAC CLS
                        {
                            if (cpbenhnhan.HDThuDichVu_PS)
                            {
                                AddHtLyDoThu(htLyDo, kholydo + "-TP-DICHVU", ToDecimal(dt.Rows[i]["chenhlech"]));

                                AddHtLyDoThu(htLyDo, kholydo + "-TP", ToDecimal(dt.Rows[i]["thanhtien"]) - ToDecimal(dt.Rows[i]["chenhlech"]));
                            }
                            else
                            {
                                AddHtLyDoThu(htLyDo, kholydo + "-TP", ToDecimal(dt.Rows[i]["thanhtien"]));
                            }
                        }
                    }

                }
            }

            return htLyDo;
        }

        #endregion

        #region AddHtLyDoThu
        /// <summary>
        /// Adds value to the key's running total and ignores zero or negative values. Since the
        /// reason tables are only filled through this method, no key in them ever holds a
        /// non-positive amount. Adding 300 and then 200 to THUOC-TP gives 500.
        /// </summary>
        private void AddHtLyDoThu(Hashtable ht, string key, decimal value)
        {
            if (value > 0)
            {
                if (ht.ContainsKey(key))
                {
                    ht[key] = ToDecimal(ht[key]) + value;
                }
                else
                {
                    ht.Add(key, value);
                }
            }
        }
        #endregion

        #region LuuThem

        /// <summary>
        /// Hands the entity, as the earlier steps left it, to the adapter's save; nothing is
        /// checked here first.
        /// </summary>
        public void LuuThem()
        {
            objCPhiBenhNhanAdapter.LuuThem(objCPhiBenhNhan);
        }
        #endregion LuuThem

        #region LuuChinh
        /// <summary>
        /// Same as LuuThem but calls the adapter's LuuChinh.
        /// </summary>
        public void LuuChinh()
        {
            objCPhiBenhNhanAdapter.LuuChinh(objCPhiBenhNhan);
        }
        #endregion LuuChinh

        #region XoaChungTu

        /// <summary>
        /// Deletion works from the entity's current fields; this method takes no key of its own.
        /// </summary>
        public void XoaChungTu()
        {

            objCPhiBenhNhanAdapter.XoaChungTu(objCPhiBenhNhan);
        }

        #endregion XoaChungTu

        #region InChungTu
        /// <summary>
        /// Only soctvp is passed separately; everything else the adapter reads comes from the
        /// entity.
        /// </summary>
        public void InChungTu(string soctvp)
        {
            objCPhiBenhNhanAdapter.InChungTu(objCPhiBenhNhan, soctvp);
        }
        #endregion InChungTu

        #region GetNumThucThuCT

        /// <summary>
        /// Reloads the debt table and returns the outstanding amount: opening and new debt plus the
        /// current document amounts, minus the net receipts. A result of zero or less returns 0.
        /// </summary>
        public decimal GetNumThucThuCT()
        {
            loadCongNo();
            decimal cn = 0;
            // Example: PSNo 1000, TamUng 300, Thu 200 and Chi 100, with every other term 0, gives
            // 1000 - (300 + 200 - 100) = 600.
            cn = objCPhiBenhNhan.CongNoV3.NoDK + objCPhiBenhNhan.CongNoV3.PSNo + objCPhiBenhNhan.ChungTuV2.ThucThu + objCPhiBenhNhan.ChungTuV2.MienGiam + objCPhiBenhNhan.ChungTuV2.ThatThu
                - (objCPhiBenhNhan.CongNoV3.TamUng - objCPhiBenhNhan.CongNoV3.MatPhieu + objCPhiBenhNhan.CongNoV3.Thu + objCPhiBenhNhan.CongNoV3.MienGiam + objCPhiBenhNhan.CongNoV3.ThatThu - objCPhiBenhNhan.CongNoV3.Chi);


            // When the text of V_frmStatus contains CHINH, in any case, the document's
            // ThucThuChinh minus ThucThuCTChinh is also subtracted.
            if (this.cpbenhnhan.V_frmStatus.ToString().ToUpper().Contains("CHINH"))
            {
                cn = cn - (cpbenhnhan.ChungTuV2.ThucThuChinh - cpbenhnhan.ChungTuV2.ThucThuCTChinh);
            }

            if (cn > 0)
                return cn;
            else
                return 0;
        }
        #endregion GetNumThucThu

        #region MienGiamThatThu

        /// <summary>
        /// Passes the entity to the adapter for the reduction and write-off save.
        /// </summary>
        public void LuuMienGiamThatThu()
        {
            objCPhiBenhNhanAdapter.LuuMienGiamThatThu(objCPhiBenhNhan);
        }

        #endregion LuuMienGiamThatThu

        #region TẠM ỨNG

        #region LuuThem

        /// <summary>
        /// The advance-payment saves and delete below follow the same pattern as the main ones,
        /// each calling its own adapter method with the whole entity.
        /// </summary>
        public void LuuTUThem()
        {

            objCPhiBenhNhanAdapter.LuuTUThem(objCPhiBenhNhan);
        }
        #endregion LuuThem

        #region LuuChinh
        public void LuuTUChinh()
        {
            objCPhiBenhNhanAdapter.LuuTUChinh(objCPhiBenhNhan);
        }
        #endregion LuuChinh


        #region XoaChungTu

        public void XoaTUChungTu()
        {
            objCPhiBenhNhanAdapter.XoaTUChungTu(objCPhiBenhNhan);
        }

        #endregion XoaChungTu

        #endregion TẠM ỨNG

        #region Thu nợ

        #region LuuThem

        /// <summary>
        /// The debt-collection saves and delete also pass the whole entity to their own adapter
        /// methods.
        /// </summary>
        public void LuuThuNoThem()
        {
            objCPhiBenhNhanAdapter.LuuThuNoThem(objCPhiBenhNhan);
        }
        #endregion LuuThem

        #region LuuChinh
        public void LuuThuNoChinh()
        {
            objCPhiBenhNhanAdapter.LuuThuNoChinh(objCPhiBenhNhan);
        }
        #endregion LuuChinh


        #region XoaChungTu

        public void XoaThuNoChungTu()
        {
            objCPhiBenhNhanAdapter.XoaThuNoChungTu(objCPhiBenhNhan);
        }

        #endregion XoaChungTu

        #endregion Thu nợ

        #region CalToDecimal

        /// <summary>
        /// null and DBNull both become an empty string when concatenated with "", so they return 0.
        /// Any other value goes to Convert.ToDecimal, where text that is not a number throws.
        /// </summary>
        public decimal ToDecimal(object o)
        {
            decimal d = 0;
            if (o + "" != "")
            {
                d = Convert.ToDecimal(o);
            }
            return d;
        }

        #endregion  CalToDecimal

    }
}
