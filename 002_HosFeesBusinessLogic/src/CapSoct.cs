/*
 * Wraps the CapSoct adapter for reading and writing numbering records. Insert and Update send the
 * Entities.CapSoct held by this instance, so callers fill it through capsoct before calling.
 * GenerateSoHD, GetSoBL, InsertBL and UpdateBL instead take every value as an argument and leave
 * the held entity alone. Each write comes in two forms, with and without an NpgsqlTransaction, and
 * the transaction form only hands it on.
 */
using System;
using System.Data;
using HosFees.DataAccess;
using Npgsql;
using Adapters = HosFees.DataAccess.Adapters;
using Entities = HosFees.DataAccess.Entities;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for CapSoct
    /// </summary>
    public class CapSoct
    {
        protected Adapters.CapSoct objCapSoctAdapter = new Adapters.CapSoct();
        protected Entities.CapSoct objCapSoct = new Entities.CapSoct();

        public DataTable GetCapSoct(string pThangKT, string pNamKT, string pTenMay, string pLoaixn, string pMaLoai)
        {
            return this.objCapSoctAdapter.GetCapSoct(pThangKT, pNamKT, pTenMay, pLoaixn, pMaLoai);
        }
        public void Insert()
        {
            this.objCapSoctAdapter.Insert(objCapSoct);
        }

        public void Insert(NpgsqlTransaction pTrans)
        {
            this.objCapSoctAdapter.Insert(objCapSoct, pTrans);
        }

        public void Update()
        {
            this.objCapSoctAdapter.Update(objCapSoct);
        }

        public void Update(NpgsqlTransaction pTrans)
        {
            this.objCapSoctAdapter.Update(objCapSoct, pTrans);
        }

        public Entities.CapSoct capsoct
        {
            get { return objCapSoct; }
            set { objCapSoct = value; }
        }

        /// <summary>
        /// Returns the adapter's result as a plain object; callers must cast or convert it, and its
        /// type and any null pass through unchanged.
        /// </summary>
        public Object GenerateSoHD(string pThang, string pNam, string pTenmay, string pLoaixn, string pMaloai)
        {
            return this.objCapSoctAdapter.GenerateSoHD(pThang, pNam, pTenmay, pLoaixn, pMaloai);

        }
        public DataTable GetSoBL(string pTenMay)
        {
            return this.objCapSoctAdapter.GetSoBL(pTenMay);

        }

        /// <summary>
        /// pStt is an int while the other keys are strings. InsertBL takes loaixn and maloai,
        /// whereas UpdateBL takes quyen and kihieu, so the two method pairs are not
        /// interchangeable.
        /// </summary>
        public void InsertBL(string pLoaixn, string pMaLoai, string pTenMay, int pStt)
        {
            this.objCapSoctAdapter.InsertBL(pLoaixn, pMaLoai, pTenMay, pStt);
        }

        public void InsertBL(string pLoaixn, string pMaLoai, string pTenMay, int pStt, NpgsqlTransaction pTrans)
        {
            this.objCapSoctAdapter.InsertBL(pLoaixn, pMaLoai, pTenMay, pStt, pTrans);
        }

        public void UpdateBL(string pQuyen, string pKiHieu, string pTenMay, int pStt)
        {
            this.objCapSoctAdapter.UpdateBL(pQuyen, pKiHieu, pTenMay, pStt);
        }

        public void UpdateBL(string pQuyen, string pKiHieu, string pTenMay, int pStt, NpgsqlTransaction pTrans)
        {
            this.objCapSoctAdapter.UpdateBL(pQuyen, pKiHieu, pTenMay, pStt, pTrans);
        }
    }
}
