/*
 * Loads one balance record into an entity held by this object, derives its closing balance, and
 * writes it back within the caller's transaction. GetcongnoV2 reads the first row the adapter
 * returns into the entity. If no row comes back, it zeroes every amount and sets BExist false.
 * GetcongnoTrongChungTu then fills the Tong totals, and its Tongtamung adds the Tungoaitru value
 * already in the entity, so it should run after GetcongnoV2. Insert and Update both recompute Nock
 * through SetNoCK just before calling the adapter, so any Nock set earlier is overwritten. Both
 * loaders stamp Mabn, Makb and Maba from their argument whatever the query returns.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Npgsql;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
using HosFees.DataAccess;

namespace HosFees.BusinessLogic
{
	public class CongNoV2
	{
		/// <summary>
		/// A single adapter and a single entity are shared by every method, so loads, the Nock
		/// calculation and writes all act on the same object.
		/// </summary>
		protected HosFees.DataAccess.Adapters.CongNoV2 objCongNoAdapterV2 = new HosFees.DataAccess.Adapters.CongNoV2();
		protected HosFees.DataAccess.Entities.CongNoV2 objCongNoV2 = new HosFees.DataAccess.Entities.CongNoV2();
		public CongNoV2()
		{
		}
		public HosFees.DataAccess.Entities.CongNoV2 congnov2
		{
			get
			{
				return this.objCongNoV2;
			}
			set
			{
				this.objCongNoV2 = value;
			}
		}

        /// <summary>
        /// Fills the held entity from the adapter result, using only the first row of the returned
        /// table.
        /// </summary>
        public void GetcongnoV2(CongNoV2Info entity)
        {
            DataTable dt = objCongNoAdapterV2.GetcongnoV2(entity);
            if (dt.Rows.Count > 0)
            {
                // Each DBNull becomes 0. Convert.ToInt32 rounds a fractional value to the nearest
                // integer with ties to even, so 2.5 becomes 2, and it throws OverflowException
                // above the Int32 range.
                objCongNoV2.Nodk = Convert.ToInt32(dt.Rows[0]["nodk"] == DBNull.Value ? 0 : dt.Rows[0]["nodk"]);
                objCongNoV2.Psno = Convert.ToInt32(dt.Rows[0]["psno"] == DBNull.Value ? 0 : dt.Rows[0]["psno"]);
                objCongNoV2.Thu = Convert.ToInt32(dt.Rows[0]["thu"] == DBNull.Value ? 0 : dt.Rows[0]["thu"]);
                objCongNoV2.Chi = Convert.ToInt32(dt.Rows[0]["chi"] == DBNull.Value ? 0 : dt.Rows[0]["chi"]);
                objCongNoV2.Nock = Convert.ToInt32(dt.Rows[0]["nock"] == DBNull.Value ? 0 : dt.Rows[0]["nock"]);
                objCongNoV2.Miengiam = Convert.ToInt32(dt.Rows[0]["miengiam"] == DBNull.Value ? 0 : dt.Rows[0]["miengiam"]);
                objCongNoV2.Tamung = Convert.ToInt32(dt.Rows[0]["tamung"] == DBNull.Value ? 0 : dt.Rows[0]["tamung"]);
                objCongNoV2.Thatthu = Convert.ToInt32(dt.Rows[0]["thatthu"] == DBNull.Value ? 0 : dt.Rows[0]["thatthu"]);
                objCongNoV2.Tungoaitru = Convert.ToInt32(dt.Rows[0]["tungoaitru"] == DBNull.Value ? 0 : dt.Rows[0]["tungoaitru"]);
                // DBNull.ToString() returns an empty string, so a database null date falls into
                // this branch and leaves Ngaymg null.
                if ((dt.Rows[0]["ngaymg"] != null ? dt.Rows[0]["ngaymg"].ToString() : "") == "")
                {
                    objCongNoV2.Ngaymg = null;
                }
                else
                {
                    objCongNoV2.Ngaymg = Convert.ToDateTime(dt.Rows[0]["ngaymg"]);
                }
                if ((dt.Rows[0]["ngaytt"] != null ? dt.Rows[0]["ngaytt"].ToString() : "") == "")
                {
                    objCongNoV2.Ngaytt = null;
                }
                else
                {
                    objCongNoV2.Ngaytt = Convert.ToDateTime(dt.Rows[0]["ngaytt"]);
                }
                objCongNoV2.Taikhoanmg = Convert.ToString(dt.Rows[0]["taikhoanmg"] == DBNull.Value ? "" : dt.Rows[0]["taikhoanmg"]);
                objCongNoV2.Taikhoantt = Convert.ToString(dt.Rows[0]["taikhoantt"] == DBNull.Value ? "" : dt.Rows[0]["taikhoantt"]);
                // BExist records whether a matching row was found, so callers can tell a real zero
                // balance from a missing record.
                objCongNoV2.BExist = true;
            }
            else
            {
                objCongNoV2.Nodk = 0;
                objCongNoV2.Psno = 0;
                objCongNoV2.Thu = 0;
                objCongNoV2.Chi = 0;
                objCongNoV2.Nock = 0;
                objCongNoV2.Miengiam = 0;
                objCongNoV2.Tamung = 0;
                objCongNoV2.Thatthu = 0;
                objCongNoV2.Tungoaitru = 0;
                objCongNoV2.Ngaymg = null;
                objCongNoV2.Ngaytt = null;
                objCongNoV2.Taikhoanmg = "";
                objCongNoV2.Taikhoantt = "";
                objCongNoV2.BExist = false;
            }
            // The keys are copied from the argument in both branches, so a later Insert targets
            // the requested record even when nothing was found.
            objCongNoV2.Mabn = entity.Mabn;
            objCongNoV2.Makb = entity.Makb;
            objCongNoV2.Maba = entity.Maba;
        }
        public void GetcongnoTrongChungTu(CongNoV2Info entity)
        {
            DataTable dt = objCongNoAdapterV2.GetCongNoTrongChungTu(entity);
            if (dt.Rows.Count > 0)
            {
                // Tungoaitru is taken from the last GetcongnoV2 load. Example: tongtamung 500 with
                // Tungoaitru 200 gives Tongtamung 700.
                objCongNoV2.Tongtamung = Convert.ToInt32(dt.Rows[0]["tongtamung"] == DBNull.Value ? 0 : dt.Rows[0]["tongtamung"]) + objCongNoV2.Tungoaitru;
                objCongNoV2.Tongchi = Convert.ToInt32(dt.Rows[0]["tongchi"] == DBNull.Value ? 0 : dt.Rows[0]["tongchi"]);
                objCongNoV2.Tongpsno = Convert.ToInt32(dt.Rows[0]["tongpsno"] == DBNull.Value ? 0 : dt.Rows[0]["tongpsno"]);
                objCongNoV2.Tongthu = Convert.ToInt32(dt.Rows[0]["tongthu"] == DBNull.Value ? 0 : dt.Rows[0]["tongthu"]);
            }
            else
            {
                // With no row, the total falls back to Tungoaitru alone rather than to 0.
                objCongNoV2.Tongtamung = objCongNoV2.Tungoaitru;
                objCongNoV2.Tongchi = 0;
                objCongNoV2.Tongpsno = 0;
                objCongNoV2.Tongthu = 0;
            }
            objCongNoV2.Mabn = entity.Mabn;
            objCongNoV2.Makb = entity.Makb;
            objCongNoV2.Maba = entity.Maba;
        }
        public void SetNoCK()
        {
            // Closing balance equals opening plus increases minus reductions. Example: Nodk 1000,
            // Psno 300, Chi 50, Tamung 200, Thu 400, Miengiam 100, Thatthu 0 gives 1350 - 700 =
            // 650. congnov2 returns the same object as objCongNoV2.
            objCongNoV2.Nock = congnov2.Nodk + objCongNoV2.Psno + objCongNoV2.Chi - (objCongNoV2.Tamung + objCongNoV2.Thu + objCongNoV2.Miengiam + objCongNoV2.Thatthu);
        }
		/// <summary>
		/// Nock is recomputed first so the stored closing balance matches the other amounts in the
		/// entity.
		/// </summary>
		public void Insert(NpgsqlTransaction pTran)
        {
            SetNoCK();
            objCongNoAdapterV2.InsertV2(objCongNoV2, pTran);
		}

		/// <summary>
		/// Like Insert, this recalculates Nock from the current amounts before the adapter writes
		/// the entity inside pTran.
		/// </summary>
		public void Update(NpgsqlTransaction pTran)
		{
            SetNoCK();
            objCongNoAdapterV2.UpdateV2(objCongNoV2, pTran);
		}
	}
}
