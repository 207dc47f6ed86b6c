/*
 * Keeps numbering counters in current.capsoct, each row holding a stt under thangkt, namkt,
 * tenmay, loaixn and maloai. Month-keyed counters are read by GetCapSoct, created by Insert and
 * advanced by Update, while GenerateSoHD passes the same five values to current.generatesohd. The
 * BL methods use rows whose thangkt and namkt are empty strings: GetSoBL reads the next number,
 * while InsertBL and UpdateBL write it. Each write has two overloads, one that begins and commits
 * its own transaction and one that runs in the caller's pTrans and leaves commit or rollback to
 * the caller.
 */
using System;
using Npgsql;
using System.Data;
using PreMonth;
using HosFees.DataAccess.Entities;

using LibraryApp;

namespace HosFees.DataAccess.Adapters
{
    public class CapSoct : PgFunctions
    {
        /// <summary>
        /// Shared connection from ClsConnection.conn; transactions passed in as pTrans should be
        /// begun on it, since every command here runs on this connection.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        NpgsqlTransaction trans;
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataTable dt;
        Entities.CapSoct capsoct;

        /// <summary>
        /// Returns every column of the rows whose five key values equal the arguments exactly as
        /// strings, so a thangkt of "1" does not match a stored "01". With no row the counter does
        /// not exist yet: Update would then change nothing, and Insert is what creates it.
        /// </summary>
        public DataTable GetCapSoct (string pThangKT, string pNamKT, string pTenMay, string pLoaixn, string pMaLoai)
        {
            dt  = new DataTable ();
            da  = new NpgsqlDataAdapter ();

            String sql = ""
                        + " SELECT capsoct.* "
                        + "   FROM current.capsoct "
                        + "   WHERE capsoct.thangkt = :thangkt "
                        + "       AND capsoct.namkt = :namkt "
                        + "       AND capsoct.tenmay = :tenmay "
                        + "       AND capsoct.loaixn = :loaixn "
                        + "       AND capsoct.maloai = :maloai";
            cmd  = new NpgsqlCommand (sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pThangKT;
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pNamKT;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pTenMay;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pLoaixn;
            cmd.Parameters.Add(new NpgsqlParameter("maloai",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaLoai;
            da.SelectCommand  = cmd;
            try
            {
                da.Fill (dt);
            }
            catch (NpgsqlException e) { throw e; }
            return dt;
        }

        /// <summary>
        /// Writes a new counter row with stt exactly as given in the entity; nothing here checks
        /// for an existing row under the same key.
        /// </summary>
        public void Insert (IEntity entity)
        {
            trans              = conn.BeginTransaction ();
            this.capsoct  = (Entities.CapSoct) entity;
            String sql      = " INSERT INTO current.capsoct(thangkt, namkt, loaixn, "
                                + " tenmay, stt, maloai) "
                                + " VALUES( :thangkt, :namkt, :loaixn, "
                                + " :tenmay, :stt, :maloai )";

            cmd            = new NpgsqlCommand (sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Tenmay;
            cmd.Parameters.Add(new NpgsqlParameter("stt",NpgsqlTypes.NpgsqlDbType.Integer)).Value = capsoct.Stt;
            cmd.Parameters.Add(new NpgsqlParameter("maloai",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Maloai;
            cmd.Transaction    = trans;
            try
            {
                cmd.ExecuteNonQuery ();
                trans.Commit ();
            }catch (NpgsqlException e)
            {
                trans.Rollback ();
                throw e;
            }
        }
        /// <summary>
        /// Same insert without its own transaction: the caller's pTrans carries it, and an
        /// exception leaves rollback to the caller.
        /// </summary>
        public void Insert(IEntity entity, NpgsqlTransaction pTrans)
        {
            this.capsoct = (Entities.CapSoct)entity;
            String sql = " INSERT INTO current.capsoct(thangkt, namkt, loaixn, "
                                + " tenmay, stt, maloai) "
                                + " VALUES( :thangkt, :namkt, :loaixn, "
                                + " :tenmay, :stt, :maloai )";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Tenmay;
            cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlTypes.NpgsqlDbType.Integer)).Value = capsoct.Stt;
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Maloai;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException e)
            {
 
                throw e;
            }
        }
        /// <summary>
        /// Increments the one counter of this month, year, workstation, book and series.
        /// </summary>
        public void Update (IEntity entity)
        {
            // The increment is done by the database in one statement, so stt 41 becomes 42 without
            // a separate read. When no row matches, nothing changes and no error is raised. The
            // new value is not returned and has to be re-read with GetCapSoct.
            trans              = conn.BeginTransaction ();
            this.capsoct  = (Entities.CapSoct) entity;
            String sql      = " UPDATE current.capsoct "
                                + " SET stt = stt+1 "
                                + " WHERE loaixn = :loaixn AND tenmay = :tenmay "
                                + "       AND thangkt = :thangkt AND namkt = :namkt AND maloai = :maloai ";
            cmd  = new NpgsqlCommand (sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("loaixn",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Tenmay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("maloai",NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Maloai;
            cmd.Transaction    = trans;
            try
            {
                cmd.ExecuteNonQuery ();
                trans.Commit ();
            }catch (NpgsqlException e)
            {
                trans.Rollback ();
                throw e;
            }
        }
        /// <summary>
        /// Same increment inside the caller's pTrans; nothing is committed here.
        /// </summary>
        public void Update(IEntity entity, NpgsqlTransaction pTrans)
        {
            this.capsoct = (Entities.CapSoct)entity;
            String sql = " UPDATE current.capsoct "
                                + " SET stt = stt+1 "
                                + " WHERE loaixn = :loaixn AND tenmay = :tenmay "
                                + "       AND thangkt = :thangkt AND namkt = :namkt AND maloai = :maloai ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Loaixn;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Tenmay;
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Namkt;
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = capsoct.Maloai;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException e)
            {
                throw e;
            }
        }  
        /// <summary>
        /// Runs the stored function with the five strings as arguments in the order they are added.
        /// No transaction is set on the command.
        /// </summary>
        public object GenerateSoHD (String pThang, String pNam, String pTenmay, String pLoaixn, string pMaloai)
        {
            try {
                NpgsqlCommand command = new NpgsqlCommand ("current.generatesohd", conn);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue ("$1", pThang);
                command.Parameters.AddWithValue ("$2", pNam);
                command.Parameters.AddWithValue ("$3", pTenmay);
                command.Parameters.AddWithValue ("$4", pLoaixn);
                command.Parameters.AddWithValue ("$5", pMaloai);
                // ExecuteScalar yields the first column of the first row as an object. The caller
                // must convert it and handle null or DBNull.
                return command.ExecuteScalar ();
            } catch (Exception e) {
                throw e;
            }
        }

        /// <summary>
        /// For one tenmay, groups the rows with empty thangkt and namkt by loaixn and maloai and
        /// returns max(stt)+1 as giatri. Stored stt values 7 and 9 in one group give 10, and a
        /// group whose stt are all null gives 1. If the tenmay has no such rows, the table has no
        /// rows rather than one row with 1.
        /// </summary>
        public DataTable GetSoBL (string pTenMay)
        {
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            String sql = ""
                        + " SELECT COALESCE(max(stt),0)+1 as giatri, loaixn as quyen, maloai as kihieu"
                        + "   FROM current.capsoct"
                        + "   WHERE capsoct.tenmay = :tenmay "
                        + "       AND capsoct.thangkt = '' "
                        + "       AND capsoct.namkt = '' "
                        + "   GROUP BY loaixn, maloai ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pTenMay;
            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException e) { throw e; }
            return dt;
        }

        /// <summary>
        /// Creates a BL row with empty thangkt and namkt, which is what GetSoBL and UpdateBL select
        /// on. pStt is stored as given.
        /// </summary>
        public void InsertBL (string pLoaixn, string pMaLoai, string pTenMay, int pStt)
        {
            trans = conn.BeginTransaction();
            String sql = " INSERT INTO current.capsoct(thangkt, namkt, loaixn, "
                                + " tenmay, stt, maloai) "
                                + " VALUES( '', '', :loaixn, "
                                + " :tenmay, :stt, :maloai )";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pLoaixn;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pTenMay;
            cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlTypes.NpgsqlDbType.Integer)).Value = pStt;
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaLoai;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException e)
            {
                trans.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Same insert inside the caller's pTrans, without commit or rollback here.
        /// </summary>
        public void InsertBL(string pLoaixn, string pMaLoai, string pTenMay, int pStt, NpgsqlTransaction pTrans)
        {
            String sql = " INSERT INTO current.capsoct(thangkt, namkt, loaixn, "
                                + " tenmay, stt, maloai) "
                                + " VALUES( '', '', :loaixn, "
                                + " :tenmay, :stt, :maloai )";

            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("loaixn", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pLoaixn;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pTenMay;
            cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlTypes.NpgsqlDbType.Integer)).Value = pStt;
            cmd.Parameters.Add(new NpgsqlParameter("maloai", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pMaLoai;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Overwrites rather than increments. Every blank-month row of this tenmay gets the given
        /// stt, loaixn and maloai, so a row (A, X, 5) updated with ("B", "Y", 1) becomes (B, Y, 1).
        /// No matching row means no change and no error.
        /// </summary>
        public void UpdateBL (string pQuyen, string pKiHieu, string pTenMay, int pStt)
        {
            trans = conn.BeginTransaction();
            String sql = " UPDATE current.capsoct "
                                + " SET stt = :stt, loaixn = :quyen, maloai = :kihieu "
                                + " WHERE tenmay = :tenmay "
                                + "       AND thangkt = '' "
                                + "       AND namkt = '' ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlTypes.NpgsqlDbType.Integer)).Value = pStt;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pQuyen;
            cmd.Parameters.Add(new NpgsqlParameter("kihieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pKiHieu;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pTenMay;
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (NpgsqlException e)
            {
                trans.Rollback();
                throw e;
            }
        }

        /// <summary>
        /// Same overwrite inside the caller's pTrans, without commit or rollback here.
        /// </summary>
        public void UpdateBL(string pQuyen, string pKiHieu, string pTenMay, int pStt, NpgsqlTransaction pTrans)
        {
            String sql = " UPDATE current.capsoct "
                                + " SET stt = :stt, loaixn = :quyen, maloai = :kihieu "
                                + " WHERE tenmay = :tenmay "
                                + "       AND thangkt = '' "
                                + "       AND namkt = '' ";
            cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter("stt", NpgsqlTypes.NpgsqlDbType.Integer)).Value = pStt;
            cmd.Parameters.Add(new NpgsqlParameter("quyen", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pQuyen;
            cmd.Parameters.Add(new NpgsqlParameter("kihieu", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pKiHieu;
            cmd.Parameters.Add(new NpgsqlParameter("tenmay", NpgsqlTypes.NpgsqlDbType.Varchar)).Value = pTenMay;
            cmd.Transaction = pTrans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (NpgsqlException e)
            {
                throw e;
            }
        }
    }
}
