/*
 * Reads active rows of tbl_dmcls for lookup lists, joined to the category table so each row
 * carries its tenloai. GetCLS returns the whole filtered list, and the "thongtu37" parameter
 * decides which set of price columns fills giabh, giadan and giadv. GetCLSCon returns only the
 * children of one macha for one gioitinh. Both methods replace the shared dt, cmd and da fields on
 * every call and run on bsConn, which the constructor sets from ClsConnection.conn.
 */
using System.Data;
using Npgsql;
using LibraryApp;
using OTH;
using OTH.Entity;

namespace HosFees.DataAccess.Adapters
{
    public class DmCLSAdapter : PgFunctions
    {
        /// <summary>
        /// These fields hold only the objects of the latest call. Each method assigns new
        /// instances, so a table already returned to a caller is not refilled by a later call.
        /// </summary>
        private NpgsqlDataAdapter da;
        private DataTable dt;
        private NpgsqlCommand cmd;

        public DmCLSAdapter()
        {
            bsConn = LibraryApp.ClsConnection.conn;
        }

        /// <summary>
        /// Get tat ca cac CLS
        /// </summary>
        public DataTable GetCLS(int bhyt)
        {
            dt  = new DataTable();
            try
            {
                // These are the default price columns, and each string ends with ", " so the next
                // fragment continues the select list. When thongtu37 is "1", the 03 columns are
                // aliased back to the default names. When it is "2", the 07 columns are used. Any
                // other value keeps the defaults, so callers always read giabh, giadan and giadv.
                string str = " dm.giabh, dm.giadan, dm.giadv, ";
                //Tra theo thongtu 37
                if (LibraryApp.ClsThamSo.GetThamSo("thongtu37") == "1")
                    str = " dm.giabh03 AS giabh, dm.giadan03 AS giadan, dm.giadv03 AS giadv, ";
                //Tra theo thongtu 07
                else if (LibraryApp.ClsThamSo.GetThamSo("thongtu37") == "2")
                    str = " dm.giabh07 AS giabh, dm.giadan07 AS giadan, dm.giadv07 AS giadv, ";
                string query1;
                if (bhyt == 1)
                {
                    // Keeps rows whose kho is not 'KB', whose ktcao is null or 0, and whose sudung
                    // is 1. The comma join on maloai drops rows with no matching category. thutu
                    // is the constant 1 and mabo is an empty string, and ldanh defaults to 0, so
                    // every detail column of GetDmBo is also present here.
                    query1 = " SELECT dm.macls, dm.tencls, dm.dvt, " 
                            +str 
                            + "dm.maloai, dm.kho, COALESCE(dm.macha,' ') as macha, dm.laybo,"
                            +" 1 as thutu, '' as mabo, dm.slmau " + "," + "dm.giausd, COALESCE(dm.ldanh,0) as ldanh, dm.bhyt, loai.tenloai "          
                            + "     FROM " + ClsTableName.tbl_dmcls + " dm , current.dmloaicls loai "
                            + "     WHERE dm.kho <> 'KB' "
                            + "     AND dm.maloai = loai.maloai "
                            + "     AND COALESCE(dm.ktcao,0) = 0 "
                            + "     AND dm.sudung = 1 ";
                }
                else
                {
                    query1 = " SELECT dm.macls, dm.tencls, dm.dvt, " + str +
                        " dm.maloai, dm.kho, COALESCE(dm.macha,' ') as macha, dm.laybo, 1 as thutu,"
                        + " '' as mabo, dm.slmau" + "," + "dm.giausd, COALESCE(dm.ldanh,0) as ldanh, dm.bhyt, loai.tenloai "
                        + "     FROM " + ClsTableName.tbl_dmcls + " dm , current.dmloaicls loai "
                        + "     WHERE dm.kho <> 'KB' "
                        + "     AND dm.maloai = loai.maloai "
                        + "     AND COALESCE(dm.ktcao,0) = 0 "
                        + "     AND dm.sudung = 1 ";
                }
                // If bsConn is closed, Fill opens it and closes it again afterwards. An already
                // open connection is left open.
                cmd = new NpgsqlCommand(query1, bsConn);
                da = new NpgsqlDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                // Only NpgsqlException passes through this handler. Other exception types
                // propagate directly.
                throw ex;
            }
            return dt;
        }
        /// <summary>
        /// Lay cas chi định cls con
        /// </summary>
        public DataTable GetCLSCon(string pMaCls, int pGioiTinh)
        {
            dt = new DataTable();            
            try
            {
                // Returns children whose macha equals pMaCls and whose gioitinh is either
                // pGioiTinh or 2. For example, pGioiTinh 0 matches rows with gioitinh 0 or 2.
                // Prices come from the base columns whatever thongtu37 says. The inner join drops
                // rows without a category, and rows are ordered by sttxn.
                string query1 = " SELECT b.macls, tencls, dvt, giabh, giadan, giadv, b.maloai, b.kho, COALESCE(macha,' ')as macha, laybo, 1 as thutu, '' as mabo, b.slmau " 
                                 + " , giausd, COALESCE(ldanh,0) as ldanh " 
                                 + " FROM " + ClsTableName.tbl_dmcls + " AS b "
                                 + " INNER JOIN " + ClsTableName.tbl_dmloaicls + " AS loai "
                                 + " ON b.maloai = loai.maloai "                                
                                 + " WHERE b.macha = :macls and b.gioitinh IN (:gioitinh,2) and b.kho <> 'KB' "
                                 + "     AND b.sudung = 1 "
                                 + " ORDER BY b.sttxn";
                cmd = new NpgsqlCommand(query1, bsConn);
                // Both values are sent as typed parameters bound by name to :macls and :gioitinh,
                // not spliced into the SQL text.
                cmd.Parameters.Add("macls", NpgsqlTypes.NpgsqlDbType.Varchar).Value = pMaCls;
                cmd.Parameters.Add("gioitinh", NpgsqlTypes.NpgsqlDbType.Integer).Value = pGioiTinh;
                da = new NpgsqlDataAdapter(cmd);
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return dt;
        }
    }
}
