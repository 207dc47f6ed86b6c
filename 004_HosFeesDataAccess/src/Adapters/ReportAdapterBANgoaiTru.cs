/*
 * Reads current.congno rows with a positive tamung, adding each patient's name and address and the
 * unit from bnnoitru. It keeps only records whose bnnoitru row has namvien 0 and either ravien 0
 * or a thangrv and namrv equal to the given month and year. Results come back as a DataSet table
 * "rptcongno" ordered by the patient's ten. The command, adapter and DataSet fields are replaced
 * on each call, so each call returns a new DataSet.
 */
using LibraryApp;
using Npgsql;
using NpgsqlTypes;
using OTH;
using OTH.Adapter;
using OTH.Common;
using OTH.Entity;
using System.Data;
using System.Data.SqlClient;

namespace HosFees.DataAccess.Adapters
{
    public class ReportAdapterBANgoaiTru
    {
        /// <summary>
        /// Taken from ClsConnection.conn once, when the instance is created; Fill opens it if
        /// closed and restores its state afterwards.
        /// </summary>
        NpgsqlConnection conn = ClsConnection.conn;
        NpgsqlCommand cmd;
        NpgsqlDataAdapter da;
        DataSet ds;

        /// <summary>
        /// thangkt and namkt are used only to admit records with a nonzero ravien; records with
        /// ravien 0 are listed whatever month is passed.
        /// </summary>
        public DataSet RptCongNoBANgoaiTru(string thangkt, string namkt)
        {
            ds = new DataSet();
            da = new NpgsqlDataAdapter();
            // NULLIF turns a zero into NULL, so zero amounts show as blank cells. Only one of nock
            // and condu can be non-null. For example, with nodk 0, psno 500, tamung 300, thu 100,
            // miengiam 50 and chi 0, the paid side is 300 + 100 + 50 - 0 = 450, so nock is 50 and
            // condu is NULL.
            string chuoi = @"  SELECT (bn.holot || ' ' || bn.ten) AS hoten, cn.maba, bn.diachi, 
                                   NULLIF(cn.nodk,0) AS nodk, NULLIF(cn.tamung,0) AS tamung, NULLIF(cn.psno,0) AS psno, 
                                   NULLIF(cn.thu,0) As thu, NULLIF(cn.chi,0) AS chi, NULLIF(cn.miengiam,0) AS miengiam , 
		                            NULLIF(CASE WHEN (nodk + psno) > (tamung + thu + miengiam - chi) THEN (nodk + psno) - (tamung + thu + miengiam - chi) ELSE 0 END,0) AS nock, 
                                   NULLIF(CASE WHEN (nodk + psno) <= (tamung + thu + miengiam - chi) THEN (tamung + thu + miengiam - chi) - (nodk + psno) ELSE 0 END,0) AS condu,
                                   dvi.madv, initcap(dvi.tendv) as tendv 
                               FROM current.congno cn 
                               LEFT JOIN current.bnnoitru nt ON cn.maba = nt.maba 
                               LEFT JOIN current.dmbenhnhan bn ON cn.mabn = bn.mabn 
                               LEFT JOIN 
                                   (SELECT nt.maba, nt.madv, dv.tendv
                                    FROM current.bnnoitru nt, current.dmdonvi dv
                                    WHERE nt.madv = dv.madv ) dvi
                                    ON cn.maba = dvi.maba
                              WHERE nt.namvien = 0 
                                AND (nt.ravien = 0 OR (nt.ravien <> 0 AND nt.thangrv = :thangkt AND nt.namrv = :namkt))
                               AND cn.tamung > 0 
                                ORDER BY bn.ten ";
            cmd = new NpgsqlCommand(chuoi, conn);
            cmd.Parameters.Add(new NpgsqlParameter("thangkt", NpgsqlDbType.Varchar)).Value = thangkt;
            cmd.Parameters.Add(new NpgsqlParameter("namkt", NpgsqlDbType.Varchar)).Value = namkt;
            da.SelectCommand = cmd;
            try
            {
                // Fill creates the "rptcongno" table in the new DataSet; an NpgsqlException from
                // the query is thrown on to the caller.
                da.Fill(ds, "rptcongno");
            }
            catch (NpgsqlException ex)
            {
                throw ex;
            }
            return ds;
        }


    }
}
