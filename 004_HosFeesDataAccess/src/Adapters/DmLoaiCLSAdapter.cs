/*
 * Returns the first table of whatever the inherited GetTable yields for tbl_dmloaicls with an
 * empty second argument. GetDmBo copies its tables, but this result is not copied and stays
 * attached to that DataSet.
 */
using System.Data;
using Npgsql;
using LibraryApp;
using OTH;

namespace HosFees.DataAccess.Adapters
{
    public class DmLoaiCLSAdapter : PgFunctions
    {
        public DmLoaiCLSAdapter()
        {
            bsConn = ClsConnection.conn;
        }
        public DataTable GetLoaiCLS()
        {
            return GetTable("" + ClsTableName.tbl_dmloaicls + "", "").Tables[0];
        }
    }
}
