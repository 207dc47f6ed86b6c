/*
 * Builds one DataSet from two tables and links them with a "ChiTiet" relation on mabo, so each row
 * of tbl_dmbo leads to its detail rows. The detail rows come from tbl_bocls joined to tbl_dmcls.
 * The constructor points the inherited bsConn at the shared ClsConnection.conn before GetDmBo runs
 * its queries.
 */
using System.Data;

namespace HosFees.DataAccess.Adapters
{
    public class DmBoAdapter : PgFunctions
    {
        public DmBoAdapter()
        {
            bsConn = LibraryApp.ClsConnection.conn;
        }
        /// <summary>
        /// Lay loai bo va bo 
        /// </summary>
        public DataSet GetDmBo()
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            DataTable dt1 = new DataTable();
            // Copy detaches the table from the DataSet that GetTable returns. A DataTable that
            // belongs to one DataSet cannot be added to another, so the Tables.Add calls below
            // would throw without it.
            dt = GetTable(ClsTableName.tbl_dmbo, "").Tables[0].Copy();
            // COALESCE turns a null macha into a single space, and rows come back in thutu order.
            dt1 = GetTable(ClsTableName.tbl_bocls, " SELECT a.macls, tencls, dvt, giabh, giadan, giadv, maloai, kho, COALESCE(macha,' ')as macha, laybo, thutu, mabo, slmau " 
                                                   + "  ,giausd"
                                                   + "  FROM " + ClsTableName.tbl_bocls + " AS a "
                                                   + "    INNER JOIN " + ClsTableName.tbl_dmcls + " AS b "
                                                   + "    ON a.macls = b.macls ORDER by thutu").Tables[0].Copy();
            ds.Tables.Add(dt);
            ds.Tables.Add(dt1);
            ds.AcceptChanges();
            // Both tables need a mabo column. By default this relation also adds a unique
            // constraint on the parent mabo and a foreign key on the child mabo. A duplicate
            // parent mabo, or a detail mabo with no parent row, makes Relations.Add throw.
            DataRelation relation = new DataRelation("ChiTiet", ds.Tables[0].Columns["mabo"], ds.Tables[1].Columns["mabo"]);
            ds.Relations.Add(relation);
            return ds;
        }



        public bool Insert(IEntity entity)
        {
            return false;
        }

        public bool Update(IEntity entity)
        {
            return false;
        }

        public bool Delete(IEntity entity)
        {
            return false;
        }
    }
}
