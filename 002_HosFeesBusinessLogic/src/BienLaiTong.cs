/*
 * Thin wrapper over the BienLaiTong adapter. Three Get methods return DataSets and two return
 * DataTables straight from the adapter, and the update and delete methods pass their string keys
 * through without checks. No entity is held, so every write is described entirely by its
 * arguments.
 */
using System;
using System.Data;
using HosFees.DataAccess.Adapters;
using Npgsql;
using Adapters = HosFees.DataAccess.Adapters;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for BienLaiTong
    /// </summary>
    public class BienLaiTong
    {
        protected Adapters.BienLaiTong objBienLaiTongAdapter = new Adapters.BienLaiTong();

        public BienLaiTong()
        {

        }
        public DataSet GetChungTuBHYT(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBienLaiTongAdapter.GetChungTuBHYT(ngaylv, thangkt, namkt);
        }
        public DataSet GetCongKhamTP(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBienLaiTongAdapter.GetCongKhamTP(ngaylv, thangkt, namkt);
        }
        public DataSet GetCongKhamKSK(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBienLaiTongAdapter.GetCongKhamKSK(ngaylv, thangkt, namkt);
        }
        /// <summary>
        /// There is no overload without a transaction, so this update is always called inside a
        /// caller's transaction, which is handed on unchanged.
        /// </summary>
        public void UpdateSoCTBienLaiTongBHYT(string pSoCTBLTong, string pMaBN, string pMaKB, string pQuyen, string pKHCT, 
                                              string pSoBL, string pSoCT, NpgsqlTransaction trans)
        {
            objBienLaiTongAdapter.UpdateSoCTBienLaiTongBHYT(pSoCTBLTong, pMaBN, pMaKB, pQuyen, pKHCT, pSoBL, pSoCT, trans);
        }
        public void UpdateSoCTBienLaiTongCongKham(string pSoCTBLTong, string pMaBN, string pMaKB, string pMaCLS, string pMaDT, NpgsqlTransaction trans)
        {
            objBienLaiTongAdapter.UpdateSoCTBienLaiTongCongKham(pSoCTBLTong, pMaBN, pMaKB, pMaCLS, pMaDT, trans);
        }
        public DataTable GetChungTuBLTong(DateTime ngaylv, string thangkt, string namkt)
        {
            return objBienLaiTongAdapter.GetChungTuBLTong(ngaylv, thangkt, namkt);
        }
        /// <summary>
        /// Unlike the two updates, this delete takes no transaction, so it runs without a
        /// caller-supplied one even when the caller has a transaction open.
        /// </summary>
        public void DeleteChungTuBLTong(string pSoCT, string pQuyen, string pKHCT, string pSoBL)
        {
            objBienLaiTongAdapter.DeleteChungTuBLTong(pSoCT, pQuyen, pKHCT, pSoBL);
        }
        /// <summary>
        /// Takes no arguments; which row comes back is decided by the adapter.
        /// </summary>
        public DataTable GetOneRowThuChi()
        {
            return objBienLaiTongAdapter.GetOneRowThuChi();
        }
    }
}
