/*
 * Runs one PostgreSQL aggregate query that counts and sums paid, non-deleted service records whose
 * dmcls entry has kho 'KB', split by the bhyt value of each record's dmdoituong row, and returns
 * the result as a DataTable. Optional madv and maphong filters are added to the WHERE clause only
 * when their argument is not an empty string. The method builds its adapter, table and command in
 * the class's da, dt and cmd members and runs against conn, so conn must be set before the call.
 */
using System;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace HosFees.DataAccess.Adapters
{
    public partial class ReportAdapter
    {
        /// <summary>
        /// Thống kê doanh thu khám bệnh
        /// </summary>
        public DataTable RptCongKhamThuPhi(DateTime ngaybd, DateTime ngaykt, string thangkt, string namkt, string madv, string maphong)
        {
            // Each call assigns a new adapter and table, so a DataTable returned by an earlier
            // call is left as it was and not refilled.
            da = new NpgsqlDataAdapter();
            dt = new DataTable();

            string _dv = "";
            // Only an exact empty string drops the filter; a null madv adds it with a null value,
            // and ls.madv = NULL is never true in SQL, so no rows match.
            if (madv == "")
            {
                _dv = "";
            }
            else
            {
                // The leading and trailing spaces keep the fragment apart from the SQL text it is
                // joined to.
                _dv = " AND ls.madv = :madv ";
            }

            string _pkb = "";
            if (maphong == "")
            {
                _pkb = "";
            }
            else
            {
                _pkb = " AND ls.maphong = :maphong ";
            }
            
            // Aggregates with no GROUP BY, so exactly one row always comes back. COALESCE turns an
            // empty sum into 0, while COUNT is already 0. For bhyt 1 and 2 only rows with
            // chenhlech > 0 count, and soluong times chenhlech is summed; for bhyt 0 and 4 thanhtien is summed.
            // Any other bhyt value is left out.
            string s = " SELECT COUNT(CASE WHEN dt.bhyt = 0 THEN ls.macls END) as slthuphi, "
                        + @"        COALESCE(SUM(CASE WHEN dt.bhyt = 0 THEN ls.thanhtien END),0) as thuphi,    
                                    COUNT(CASE WHEN (dt.bhyt = 1 AND ls.chenhlech > 0) THEN ls.macls END) as slbhyt,    
                                    COALESCE(SUM(CASE WHEN (dt.bhyt = 1 AND ls.chenhlech > 0) THEN  ls.soluong*ls.chenhlech END),0) as bhyt,    
                                    COUNT(CASE WHEN (dt.bhyt = 2 AND ls.chenhlech > 0) THEN ls.macls END) as sltreem,    
                                    COALESCE(SUM(CASE WHEN (dt.bhyt = 2 AND ls.chenhlech > 0) THEN  ls.soluong*ls.chenhlech END),0) as treem,    
                                    COUNT(CASE WHEN dt.bhyt = 4 THEN ls.macls END) as slksk,    
                                    COALESCE(SUM(CASE WHEN dt.bhyt = 4 THEN ls.thanhtien END),0) as ksk  
                              FROM current.chidinhcls ls, current.dmdoituong dt, current.dmcls dmls, current.psdangky dk  
                              WHERE ls.madt = dt.madt " + _dv + _pkb + @"
                                 AND ls.xoa = 0  
                                 AND ls.dathu = 1  
                                 AND ls.macls = dmls.macls  
                                 AND dmls.kho= 'KB'  
                                 AND ls.ngaykcb::date >= :ngaybd  
                                 AND ls.ngaykcb::date <= :ngaykt  
                                 AND ls.thangkt = :thangkt  
                                 AND ls.namkt = :namkt
                                 AND ls.mabn = dk.mabn AND ls.makb = dk.makb AND dk.thangkt = :thangkt AND dk.namkt = :namkt
                                 AND dk.ngaydk::date >= :ngaybd AND dk.ngaydk::date <= :ngaykt ";

            cmd = new NpgsqlCommand(s, conn);
            // Each date bounds both ls.ngaykcb and dk.ngaydk, both compared as dates, so a record
            // counts only if its service date and its registration date both fall in the range.
            cmd.Parameters.Add(new NpgsqlParameter("ngaybd", NpgsqlDbType.Date)).Value = ngaybd;
            cmd.Parameters.Add(new NpgsqlParameter("ngaykt", NpgsqlDbType.Date)).Value = ngaykt;
            // thangkt and namkt are each used twice, once on chidinhcls and once on psdangky.
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            // madv and maphong are bound on every call, whether or not their filter text was
            // added.
            cmd.Parameters.Add(new NpgsqlParameter("madv", NpgsqlDbType.Varchar)).Value = madv;
            cmd.Parameters.Add(new NpgsqlParameter("maphong", NpgsqlDbType.Varchar)).Value = maphong;

            da.SelectCommand = cmd;
            try
            {
                da.Fill(dt);
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            // Holds one row of eight columns, pairs of count and sum for bhyt 0, 1, 2 and 4, all
            // zero when nothing matches.
            return dt;
        }
    }
}
