/*
 * Reads and writes debt rows in the PostgreSQL table current.congno and sums rows from
 * current.thuchi, all through Npgsql on one connection taken from ClsConnection.conn. InsertV2 and
 * UpdateV2 cast the entity to Entities.CongNoV2, bind each column as a typed parameter and run
 * inside the caller's transaction. The two readers cast to CongNoV2Info and fill a new DataTable
 * with no transaction attached. Rows are keyed by mabn, makb and maba, and a row counts as live
 * only while coalesce(xoa,0) is 0. Each call replaces the instance fields cmd and da, so calls on
 * one instance share that state.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using HosFees.DataAccess.Entities;
using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public class CongNoV2
    {
        /// <summary>
        /// Read once when the instance is built, so a later reassignment of ClsConnection.conn is
        /// not seen by this instance; no method here opens or closes it.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Reassigned by every method, so it only ever holds the command built by the most recent
        /// call.
        /// </summary>
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;

        /// <summary>
        /// Insert record : CongNoV2
        /// </summary>
        /// <param name="entity"></param>

        public void InsertV2 (IEntity entity,NpgsqlTransaction pTran)
        {
            // Adds one new congno row; if the entity is not an Entities.CongNoV2 the cast throws
            // InvalidCastException, which this NpgsqlException handler does not catch.
            try
            {
                Entities.CongNoV2 entityInfo = (Entities.CongNoV2)entity;
                // The column list and the VALUES list are in the same order, and each :name
                // placeholder is matched by name to a parameter added below, so adding a column
                // needs an entry in all three places.
                string str_Query = " INSERT INTO current.congno" +
                                   "(mabn, makb, maba, nodk, psno, thu, chi," +
                                   "nock, xoa, ngayxoa, " +
                                   "                            thangkt, namkt, miengiam, tamung, thatthu, tungoaitru, " +
                                   "ngaymg, ngaytt, taikhoanmg, taikhoantt, " +
                                   "                            thangmg, nammg, thangtt, namtt) " +
                                   " VALUES (:mabn, :makb, :maba, :nodk, :psno, :thu, :chi," +
                                   ":nock, :xoa, :ngayxoa, " +
                                   "                            :thangkt, :namkt, :miengiam, :tamung, :thatthu, :tungoaitru, " +
                                   ":ngaymg, :ngaytt, :taikhoanmg, :taikhoantt ," +
                                   "                            :thangmg, :nammg, :thangtt, :namtt)  ";
                cmd = new NpgsqlCommand(str_Query, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = entityInfo.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = entityInfo.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = entityInfo.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("nodk", NpgsqlDbType.Numeric)).Value = entityInfo.Nodk;
                cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = entityInfo.Psno;
                cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = entityInfo.Thu;
                cmd.Parameters.Add(new NpgsqlParameter("chi", NpgsqlDbType.Numeric)).Value = entityInfo.Chi;
                cmd.Parameters.Add(new NpgsqlParameter("nock", NpgsqlDbType.Numeric)).Value = entityInfo.Nock;
                cmd.Parameters.Add(new NpgsqlParameter("xoa", NpgsqlDbType.Numeric)).Value = entityInfo.Xoa;
                // Only the timestamp columns turn a null into DBNull.Value, so a missing date is
                // stored as SQL NULL.
                cmd.Parameters.Add(new NpgsqlParameter("ngayxoa", NpgsqlDbType.Timestamp)).Value = (object)entityInfo.Ngayxoa ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = entityInfo.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = entityInfo.Namkt;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = entityInfo.Miengiam;
                cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = entityInfo.Tamung;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = entityInfo.Thatthu;
                cmd.Parameters.Add(new NpgsqlParameter("tungoaitru", NpgsqlDbType.Numeric)).Value = entityInfo.Tungoaitru;
                cmd.Parameters.Add(new NpgsqlParameter("ngaymg", NpgsqlDbType.Timestamp)).Value = (object)entityInfo.Ngaymg ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("ngaytt", NpgsqlDbType.Timestamp)).Value = (object)entityInfo.Ngaytt ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoanmg", NpgsqlDbType.Varchar)).Value = entityInfo.Taikhoanmg;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoantt", NpgsqlDbType.Varchar)).Value = entityInfo.Taikhoantt;
                cmd.Parameters.Add(new NpgsqlParameter("thangmg", NpgsqlDbType.Varchar)).Value = entityInfo.ThangMG;
                cmd.Parameters.Add(new NpgsqlParameter("nammg", NpgsqlDbType.Varchar)).Value = entityInfo.NamMG;
                cmd.Parameters.Add(new NpgsqlParameter("thangtt", NpgsqlDbType.Varchar)).Value = entityInfo.ThangTT;
                cmd.Parameters.Add(new NpgsqlParameter("namtt", NpgsqlDbType.Varchar)).Value = entityInfo.NamTT;

                // Binding pTran makes the insert commit or roll back together with the caller's
                // other statements; ExecuteNonQuery does not open the connection, so it must
                // already be open.
                cmd.Transaction=pTran;
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException ex)
            {
                // Passes any database error on to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// Returns the live congno rows for one mabn/makb/maba key; each amount is coalesced to 0
        /// so callers read 0 instead of DBNull, while the dates and account columns come back as
        /// stored and may be NULL.
        /// </summary>
        public DataTable GetcongnoV2(IEntity entity)
        {
            DataTable dt = new DataTable();

            CongNoV2Info entityInfo = (CongNoV2Info)entity;
            try
            {
                // Comparing coalesce(col,'') with the parameter lets an empty-string key match
                // both '' and NULL in the table; for example makb '' selects rows whose makb is
                // NULL or ''. Nothing limits the result to one row, so duplicate live rows for a
                // key all come back.
                string str_Query =" SELECT " +
                        "        coalesce(cn.nodk,0) as nodk,coalesce(cn.psno,0) as psno, coalesce(cn.thu,0) as thu, coalesce(cn.chi,0) as chi, coalesce(cn.nock,0) as nock, " +
                        "        coalesce(cn.miengiam,0) as miengiam, coalesce(cn.tamung,0) as tamung, coalesce(cn.thatthu,0) as thatthu, coalesce(cn.tungoaitru,0) as tungoaitru, " +
                        "        ngaymg, ngaytt, taikhoanmg, taikhoantt " +
                        " FROM " +
                        "        current.congno cn " +
                        " WHERE " +
                        "        coalesce(cn.mabn,'') = :mabn " +
                        "    AND coalesce(cn.makb,'') = :makb " +
                        "    AND coalesce(cn.maba,'') = :maba " +
                        "    AND coalesce(cn.xoa,0) = 0 ";
                 cmd = new NpgsqlCommand(str_Query, conn);
                 cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = entityInfo.Mabn;
                 cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = entityInfo.Makb;
                 cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = entityInfo.Maba;
                 
                 da = new NpgsqlDataAdapter();
                 da.SelectCommand = cmd;
                 // DbDataAdapter.Fill opens the connection if it is closed and closes it again
                 // afterwards, so this reader works whether or not the connection is open.
                 da.Fill(dt);
               
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            // An empty table means no live row matched the key.
            return dt;
        }



        /// <summary>
        /// Sums thuchi rows for one mabn and one makb value into tongtamung, tongthu, tongchi and
        /// tongpsno, choosing which loai codes count by whether Makb or Maba is filled.
        /// </summary>
        public DataTable GetCongNoTrongChungTu(IEntity entity)
        {
            DataTable dt = new DataTable();

            CongNoV2Info entityInfo = (CongNoV2Info)entity;
            try
            {
                string str_Query = " ";
                // A non-empty Makb takes the first branch even when Maba is also set, and a null
                // Makb also counts as non-empty here; only an empty Makb with a non-empty Maba
                // reaches the second branch.
                if (entityInfo.Makb != "")
                {
                    // Here loai 'pt' feeds both tongthu (from thucthuct) and tongpsno (from
                    // thucthu), while 'tu' and 'pc' feed tongtamung and tongchi from thucthu; any
                    // other loai adds 0. Because of GROUP BY, no matching rows gives no result row
                    // rather than a row of zeros.
                    str_Query = "  SELECT " +
                        "        sum(case when tc.loai = 'tu' then (coalesce(tc.thucthu,0)) else 0 end) as tongtamung, " +
                        "        sum(case when tc.loai = 'pt' then (coalesce(tc.thucthuct,0)) else 0 end) as tongthu, " +
                        "        sum(case when tc.loai = 'pc' then (coalesce(tc.thucthu,0)) else 0 end) as tongchi, " +
                        "        sum(case when tc.loai = 'pt' then (coalesce(tc.thucthu,0)) else 0 end) as tongpsno " +
                        " FROM " +
                        "        current.thuchi tc " +
                        " WHERE " +
                        "        coalesce(tc.mabn,'') = :mabn " +
                        "    AND coalesce(tc.makb,'') = :makb " +
                        "    AND coalesce(tc.xoa,0) = 0 " +
                        " GROUP BY " +
                        "        tc.mabn, tc.makb ";
                }
                else if (entityInfo.Maba != "")
                {
                    // Same shape as the first branch, but tongthu and tongpsno read loai 'ttu'
                    // instead of 'pt'. This query still filters on the makb column, and the Maba
                    // value reaches it through the makb parameter set below.
                    str_Query = "  SELECT " +
                        "        sum(case when tc.loai = 'tu' then (coalesce(tc.thucthu,0)) else 0 end) as tongtamung, " +
                        "        sum(case when tc.loai = 'ttu' then (coalesce(tc.thucthuct,0)) else 0 end) as tongthu, " +
                        "        sum(case when tc.loai = 'pc' then (coalesce(tc.thucthu,0)) else 0 end) as tongchi, " +
                        "        sum(case when tc.loai = 'ttu' then (coalesce(tc.thucthu,0)) else 0 end) as tongpsno " +
                        " FROM " +
                        "        current.thuchi tc " +
                        " WHERE " +
                        "        coalesce(tc.mabn,'') = :mabn " +
                        "    AND coalesce(tc.makb,'') = :makb " +
                        "    AND coalesce(tc.xoa,0) = 0 " +
                        " GROUP BY " +
                        "        tc.mabn, tc.makb ";
                }
                cmd = new NpgsqlCommand(str_Query, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = entityInfo.Mabn;
                // Mirrors the branch choice: with Makb '' and Maba 'B7', :makb is bound to 'B7',
                // so thuchi rows whose makb is 'B7' are summed.
                if (entityInfo.Makb == "")
                {
                    cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = entityInfo.Maba;
                }
                else
                {
                    cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = entityInfo.Makb;
                }

                

                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // Grouping is on the raw columns while filtering uses coalesce, so rows holding
                // NULL and rows holding '' for the same key land in separate result rows.
                da.Fill(dt);

            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }



        #region UPDATE CONG NO

        /// <summary>
        /// update congno : CongNoV2
        /// </summary>
        /// <param name="entity"></param>

        public void UpdateV2(IEntity entity,NpgsqlTransaction pTran)
        {
            // Overwrites the amount, exemption and payment columns of live congno rows matching
            // the key; mabn, makb, maba, xoa, ngayxoa, thangkt and namkt are left as they are.
            try
            {
                Entities.CongNoV2 entityInfo = (Entities.CongNoV2)entity;

                // The WHERE clause matches keys the same way GetcongnoV2 does, so every live row
                // with that key is updated. When no row matches, nothing changes and no error is
                // raised.
                string str_Query = " UPDATE " +
                    " current.congno " +
                    "  SET " +
                    "         nodk = :nodk, " +
                    "         psno = :psno, " +
                    "         thu = :thu, " +
                    "         chi = :chi, " +
                    "         nock = :nock, " +
                    "         miengiam = :miengiam, " +
                    "         tamung = :tamung, " +
                    "         thatthu = :thatthu, " +
                    "         tungoaitru = :tungoaitru, " +
                    "         ngaymg = :ngaymg, taikhoanmg = :taikhoanmg, " +
                    "         ngaytt = :ngaytt, taikhoantt = :taikhoantt, " +
                    "         thangmg =:thangmg, nammg = :nammg, " +
                    "         thangtt =:thangtt, namtt = :namtt " +
                    " WHERE " +
                    "         coalesce(mabn,'') = :mabn " +
                    "   AND   coalesce(makb,'') = :makb " +
                    "   AND   coalesce(maba,'') = :maba " +
                    "   AND   coalesce(xoa,0) = 0  ";
                cmd = new NpgsqlCommand(str_Query, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = entityInfo.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = entityInfo.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = entityInfo.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("nodk", NpgsqlDbType.Numeric)).Value = entityInfo.Nodk;
                cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = entityInfo.Psno;
                cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = entityInfo.Thu;
                cmd.Parameters.Add(new NpgsqlParameter("chi", NpgsqlDbType.Numeric)).Value = entityInfo.Chi;
                cmd.Parameters.Add(new NpgsqlParameter("nock", NpgsqlDbType.Numeric)).Value = entityInfo.Nock;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = entityInfo.Miengiam;
                cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = entityInfo.Tamung;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = entityInfo.Thatthu;
                cmd.Parameters.Add(new NpgsqlParameter("tungoaitru", NpgsqlDbType.Numeric)).Value = entityInfo.Tungoaitru;
                // As in InsertV2, only ngaymg and ngaytt turn null into SQL NULL.
                cmd.Parameters.Add(new NpgsqlParameter("ngaymg", NpgsqlDbType.Timestamp)).Value = (object)entityInfo.Ngaymg ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoanmg", NpgsqlDbType.Varchar)).Value = entityInfo.Taikhoanmg;
                cmd.Parameters.Add(new NpgsqlParameter("ngaytt", NpgsqlDbType.Timestamp)).Value = (object)entityInfo.Ngaytt ?? DBNull.Value;
                cmd.Parameters.Add(new NpgsqlParameter("taikhoantt", NpgsqlDbType.Varchar)).Value = entityInfo.Taikhoantt;
                cmd.Parameters.Add(new NpgsqlParameter("thangmg", NpgsqlDbType.Varchar)).Value = entityInfo.ThangMG;
                cmd.Parameters.Add(new NpgsqlParameter("nammg", NpgsqlDbType.Varchar)).Value = entityInfo.NamMG;
                cmd.Parameters.Add(new NpgsqlParameter("thangtt", NpgsqlDbType.Varchar)).Value = entityInfo.ThangTT;
                cmd.Parameters.Add(new NpgsqlParameter("namtt", NpgsqlDbType.Varchar)).Value = entityInfo.NamTT;

                
                cmd.Transaction=pTran; 
                // The affected-row count is discarded, so this method gives callers no way to tell
                // whether any row was updated.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this one catches every exception type, including a
                // failed cast, and rethrows it.
                throw ex;
            }
        }
        #endregion
    }
}
