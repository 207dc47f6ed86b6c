/*
 * Reads and writes rows of current.congno through the connection in ClsConnection.conn, binding
 * the string and numeric properties of an Entities.CongNo to named parameters. Insert and Update
 * each come in two forms. One opens and commits its own transaction on that connection. The other
 * runs inside a transaction the caller passes in and leaves commit and rollback to the caller.
 * Rows carry a soft-delete flag, xoa: inserts write 0, and updates and reads only match rows where
 * it is 0 or null. Command, adapter, table, transaction and entity live in instance fields that
 * each call overwrites, so calls on one instance share them.
 */
using Npgsql;
using NpgsqlTypes;
using System.Data;
using LibraryApp;
using HosFees.DataAccess.Entities;

namespace HosFees.DataAccess.Adapters
{
    public class CongNo
    {
        /// <summary>
        /// Read once, when the instance is created, so a later change to ClsConnection.conn is not
        /// seen here. No method opens it, so the write paths need it already open.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Only the self-committing Insert and Update assign this; the overloads that take a
        /// transaction never touch it.
        /// </summary>
        NpgsqlTransaction trans;
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataTable dt;
        /// <summary>
        /// Holds the entity from the most recent write call; each Insert or Update replaces it.
        /// </summary>
        Entities.CongNo congno;

        public void Insert(IEntity entity) {
            try {
                // This overload owns its transaction: it commits on success and rolls back on any
                // exception, including a failed cast of entity, before rethrowing it.
                trans = conn.BeginTransaction();
                // Any IEntity that is not an Entities.CongNo throws InvalidCastException here,
                // which the general catch below handles.
                congno = (Entities.CongNo)entity;
                // xoa is written as 0 and ngayxoa as NULL, so the new row passes the
                // COALESCE(xoa,0) = 0 filter that Update and both readers apply.
                string sql = " INSERT INTO current.congno(mabn, makb, maba, nodk, psno, thu, chi, tamung, miengiam, thatthu, nock, thangkt, namkt,xoa,ngayxoa) " +
                    " VALUES(:mabn,:makb, :maba, :nodk, :psno,  :thu, :chi, :tamung, :miengiam, :thatthu, :nock, :thangkt, :namkt,0,NULL)";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = congno.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = congno.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = congno.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("nodk", NpgsqlDbType.Numeric)).Value = congno.Nodk;
                cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = congno.Psno;
                cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = congno.Thu;
                cmd.Parameters.Add(new NpgsqlParameter("chi", NpgsqlDbType.Numeric)).Value = congno.Chi;
                cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = congno.Tamung;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = congno.Miengiam;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = congno.Thatthu;
                cmd.Parameters.Add(new NpgsqlParameter("nock", NpgsqlDbType.Numeric)).Value = congno.Nock;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = congno.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = congno.Namkt;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            } catch (NpgsqlException ne) {
                trans.Rollback();
                throw ne;
            } catch (System.Exception) {
                // The null checks skip the rollback when trans was never assigned or no longer has
                // a connection.
                if (trans?.Connection != null) trans.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Runs inside pTrans, which must belong to the same connection. The method neither commits
        /// nor rolls back, so the caller decides whether this row is kept together with its other
        /// work.
        /// </summary>
        public void Insert(IEntity entity, NpgsqlTransaction pTrans) {
            try {
                // A failed cast here is not an NpgsqlException, so it passes through the catch
                // untouched and reaches the caller as it is.
                congno = (Entities.CongNo)entity;
                string sql = " INSERT INTO current.congno(mabn, makb, maba, nodk, psno, thu, chi, tamung, miengiam, thatthu, nock, thangkt, namkt,xoa,ngayxoa) " +
                    " VALUES(:mabn,:makb, :maba, :nodk, :psno,  :thu, :chi, :tamung, :miengiam, :thatthu, :nock, :thangkt, :namkt,0,NULL)";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = congno.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = congno.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = congno.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("nodk", NpgsqlDbType.Numeric)).Value = congno.Nodk;
                cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = congno.Psno;
                cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = congno.Thu;
                cmd.Parameters.Add(new NpgsqlParameter("chi", NpgsqlDbType.Numeric)).Value = congno.Chi;
                cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = congno.Tamung;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = congno.Miengiam;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = congno.Thatthu;
                cmd.Parameters.Add(new NpgsqlParameter("nock", NpgsqlDbType.Numeric)).Value = congno.Nock;
                cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = congno.Thangkt;
                cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = congno.Namkt;
                cmd.Transaction = pTrans;
                cmd.ExecuteNonQuery();
            } catch (NpgsqlException ne) {
                throw ne;
            }
        }
        public void Update(IEntity entity) {
            try {
                trans = conn.BeginTransaction();
                congno = (Entities.CongNo)entity;
                string where = "";
                // Picks the row key. Only an exactly empty Maba selects the makb branch; a null
                // Maba is not equal to "" and takes the maba branch. For example, Maba "" with
                // Makb "K1" gives WHERE makb = :makb and mabn = :mabn, bound to "K1" and the
                // entity's Mabn.
                if (congno.Maba == "") {
                    where = " WHERE makb = :makb and mabn = :mabn ";
                } else {
                    where = " WHERE maba = :maba and mabn = :mabn ";
                }
                // Only the amount columns change; nodk, thangkt, namkt and the key columns keep
                // their stored values. If no undeleted row matches, nothing is updated and no
                // error is raised, because the affected-row count from ExecuteNonQuery is
                // discarded.
                string sql = " UPDATE current.congno " +
                    " SET psno = :psno, thu = :thu, chi = :chi, tamung = :tamung,  miengiam = :miengiam, thatthu = :thatthu, nock = :nock " +
                    where + " AND COALESCE(xoa,0) = 0  ";
                cmd = new NpgsqlCommand(sql, conn);
                // All three key parameters are bound whichever WHERE clause was chosen, so one
                // parameter list serves both branches.
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = congno.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = congno.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = congno.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = congno.Psno;
                cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = congno.Thu;
                cmd.Parameters.Add(new NpgsqlParameter("chi", NpgsqlDbType.Numeric)).Value = congno.Chi;
                cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = congno.Tamung;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = congno.Miengiam;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = congno.Thatthu;
                cmd.Parameters.Add(new NpgsqlParameter("nock", NpgsqlDbType.Numeric)).Value = congno.Nock;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
            } catch (NpgsqlException ne) {
                trans.Rollback();
                throw ne;
            } catch (System.Exception) {
                if (trans?.Connection != null) trans.Rollback();
                throw;
            }
        }
        /// <summary>
        /// Same statement and key choice as the self-committing Update, but it runs in transs and
        /// leaves commit and rollback to the caller.
        /// </summary>
        public void Update(IEntity entity, NpgsqlTransaction transs) {
            try {
                congno = (Entities.CongNo)entity;
                string where = "";
                if (congno.Maba == "") {
                    where = " WHERE makb = :makb and mabn = :mabn ";
                } else {
                    where = " WHERE maba = :maba and mabn = :mabn ";
                }
                string sql = " UPDATE current.congno " +
                    " SET psno = :psno, thu = :thu, chi = :chi, tamung = :tamung,  miengiam = :miengiam, thatthu = :thatthu, nock = :nock " +
                    where + " AND COALESCE(xoa,0) = 0  ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = congno.Maba;
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = congno.Mabn;
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = congno.Makb;
                cmd.Parameters.Add(new NpgsqlParameter("psno", NpgsqlDbType.Numeric)).Value = congno.Psno;
                cmd.Parameters.Add(new NpgsqlParameter("thu", NpgsqlDbType.Numeric)).Value = congno.Thu;
                cmd.Parameters.Add(new NpgsqlParameter("chi", NpgsqlDbType.Numeric)).Value = congno.Chi;
                cmd.Parameters.Add(new NpgsqlParameter("tamung", NpgsqlDbType.Numeric)).Value = congno.Tamung;
                cmd.Parameters.Add(new NpgsqlParameter("miengiam", NpgsqlDbType.Numeric)).Value = congno.Miengiam;
                cmd.Parameters.Add(new NpgsqlParameter("thatthu", NpgsqlDbType.Numeric)).Value = congno.Thatthu;
                cmd.Parameters.Add(new NpgsqlParameter("nock", NpgsqlDbType.Numeric)).Value = congno.Nock;
                cmd.Transaction = transs;
                cmd.ExecuteNonQuery();
            } catch (NpgsqlException ne) {
                throw ne;
            }
        }
        /// <summary>
        /// filter must be a string holding the maba value. The cast happens before the try, so any
        /// other type throws InvalidCastException straight to the caller. The result holds the
        /// undeleted rows for that maba and mabn, and is empty when none match.
        /// </summary>
        public DataTable GetCongNo(object filter,string mabn) {
            string maba = (string)filter;
            // A new table on each call means a table already returned to a caller is not refilled
            // by the next read; only the field reference moves.
            dt = new DataTable();
            try {
                // Nulls in the amount columns come back as 0. tongthu adds the coalesced thu and
                // tamung, so a null thu with tamung 200 gives tongthu 200.
                string sql = " SELECT cn.maba, COALESCE(cn.nodk,0) AS nodk, COALESCE(cn.tamung,0) AS tamung, COALESCE(cn.psno,0) AS psno, " +
                    "        COALESCE(cn.thu,0) AS thu, (COALESCE(cn.thu,0) + COALESCE(cn.tamung,0)) as tongthu, " +
                    "        COALESCE(cn.chi,0) AS chi, COALESCE(cn.miengiam,0) AS miengiam, COALESCE(cn.thatthu,0) AS thatthu, " +
                    "        COALESCE(cn.nock,0) AS nock " +
                    " FROM current.congno cn " +
                    " WHERE cn.maba = :maba AND cn.mabn = :mabn AND COALESCE(cn.xoa,0) = 0 ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = maba;
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                // DbDataAdapter.Fill opens the connection if it is closed and closes it again
                // afterwards, so the readers do not need the connection open the way the write
                // paths do.
                da.Fill(dt);
            } catch (NpgsqlException ne) {
                throw ne;
            }
            return dt;
        }
        /// <summary>
        /// Same columns and filters as GetCongNo, except rows are matched on makb instead of maba
        /// and the first column returned is makb. This is the same key Update uses when Maba is
        /// empty.
        /// </summary>
        public DataTable GetCongNoNgoaiTru(object filter, string mabn) {
            // A filter that is not a string throws here, before the try block.
            string makb = (string)filter;
            dt = new DataTable();
            try {
                string sql = " SELECT cn.makb, COALESCE(cn.nodk,0) as nodk, COALESCE(cn.tamung,0) as tamung, COALESCE(cn.psno,0) as psno, " +
                    "COALESCE(cn.thu,0) as thu, (COALESCE(cn.thu,0) + COALESCE(cn.tamung,0)) as tongthu, " +
                    "     COALESCE(cn.chi,0) as chi, COALESCE(cn.miengiam,0) as miengiam, COALESCE(cn.thatthu,0) AS thatthu, " +
                    "COALESCE(cn.nock,0) as nock " +
                    " FROM current.congno cn " +
                    " WHERE cn.makb = :makb AND cn.mabn = :mabn AND COALESCE(cn.xoa,0) = 0 ";
                cmd = new NpgsqlCommand(sql, conn);
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = makb;
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = mabn;
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
            } catch (NpgsqlException ne) {
                throw ne;
            }
            return dt;
        }
    }
}
