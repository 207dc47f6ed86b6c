/*
 * Builds a PostgreSQL "reports" schema that copies current.chidinhcls and current.pshdxn rows into
 * tables split by accounting month, and answers small lookups about system parameters, working
 * days and month bounds. UpNewReports must run first: it installs the schema, tables, trigger and
 * plpgsql functions that CapNhatNewReports100Row later calls for each mabn/makb pair. The copy
 * functions are generated with the reports tables' current column lists written into their text.
 * Commands built here use the connection taken from ClsConnection.conn, and several methods reuse
 * the cmd, da, dt and sql fields, so calls on one instance overwrite each other's command state.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Text;
using Npgsql;
using OTH;
using OTH.Adapter;
using OTH.Entity;
using HosFees.DataAccess;
using LibraryApp;

namespace HosFees.DataAccessV2.AdaptersV2
{
    /// <summary>
    /// Summary description for RptFees.
    /// </summary>	
    public partial class RptFees
    {
        /// <summary>
        /// Shared by GetThamSo, CheckNgayLV, CheckLockNgayLV and GetSandEofMonth, each of which
        /// replaces it; UpNewReports and DateSYS declare their own local command instead.
        /// </summary>
        private NpgsqlCommand cmd;
        private NpgsqlDataAdapter da;
        private DataTable dt;
        private DataSet ds;
        private string sql;
        /// <summary>
        /// Taken from ClsConnection.conn when the instance is made; DateSYS reads
        /// ClsConnection.conn directly, and none of the methods here opens or closes the
        /// connection.
        /// </summary>
        private NpgsqlConnection conn = ClsConnection.conn;

        /// <summary>
        /// Cache behind htThamSo; null until first read.
        /// </summary>
        private Hashtable _htThamSo;

        /// <summary>
        /// Holds the report entity; GetSandEofMonth replaces it with the entity passed in and reads
        /// its rptCondition.
        /// </summary>
        private HosFees.DataAccessV2.RptFees rptFees = new HosFees.DataAccessV2.RptFees();


        public RptFees()
        {

        }

        /// <summary>
        /// METHOD: GET THAM SO
        /// </summary>
        /// <returns></returns>
        public Hashtable GetHtThamSo()
        {
            Hashtable hashtable = new Hashtable();
            dt = new DataTable();
            da = new NpgsqlDataAdapter();

            try
            {
                DataTable dataTable = Postgres.GetDataTable("SELECT tents, giatri FROM current.system");
                if (dataTable.Rows.Count > 0)
                {
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        // When a tents value occurs more than once, the first row read keeps its
                        // value and later duplicates are skipped. Keys compare case-sensitively,
                        // unlike GetThamSo's upper() match, and a NULL giatri becomes "" through
                        // DBNull.ToString().
                        if (!hashtable.ContainsKey(dataTable.Rows[i]["tents"].ToString()))
                        {
                            hashtable.Add(dataTable.Rows[i]["tents"].ToString(), dataTable.Rows[i]["giatri"].ToString());
                        }
                    }
                }
                return hashtable;
            }
            catch (Exception er)
            {
                throw er;
            }
        }

        public Hashtable htThamSo
        {
            get
            {
                // Reloads when the cache is empty as well as null, so while current.system has no
                // rows every read queries the database again.
                if (_htThamSo == null || _htThamSo.Count == 0)
                    _htThamSo = GetHtThamSo();
                return _htThamSo;
            }
        }

        /// <summary>
        /// Get System Date
        /// </summary>
        /// <returns></returns>
        public DateTime DateSYS()
        {
            // Returns the database server's local time without time zone rather than the client
            // clock.
            NpgsqlCommand cmd = new NpgsqlCommand("select LOCALTIMESTAMP", ClsConnection.conn);
            return Convert.ToDateTime(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Works in two batches: the first creates the schema, trigger function, helper functions,
        /// tables and triggers; the second builds the copy functions from the column lists of the
        /// tables the first made. On a rerun, existing tables and triggers are skipped and the
        /// functions are replaced.
        /// </summary>
        public void UpNewReports()
        {
            string sql = "";
            sql += " CREATE SCHEMA IF NOT EXISTS reports; ";
            sql += " CREATE OR REPLACE FUNCTION reports.create_partition_and_insert_thangkt() ";
            sql += " RETURNS trigger AS ";
            sql += " $BODY$ ";
            sql += " DECLARE ";
            sql += " partition VARCHAR(255); ";
            sql += " BEGIN ";
            // Partition name is the parent table name, an underscore, then namtc and thangtc
            // joined with no separator; for example namtc 7 and thangtc 3 on chidinhclstc give
            // chidinhclstc_73.
            sql += " partition := TG_RELNAME || '_' || NEW.namtc ||''|| NEW.thangtc; ";
            // On the first row for a month the child table is created inheriting from the parent,
            // with a CHECK on namtc/thangtc, an index on (thangtc, namtc) and psoid as primary
            // key.
            sql += " IF NOT EXISTS(SELECT relname FROM pg_class WHERE relname=partition) THEN ";
            sql += " RAISE NOTICE 'A partition has been created %',partition; ";
            sql += "     EXECUTE 'CREATE TABLE reports.' || partition || ' (check (namtc = ''' || NEW.namtc || ''' AND thangtc = ''' || NEW.thangtc || ''')) INHERITS (reports.' || TG_RELNAME || ');'; ";
            sql += "     EXECUTE 'CREATE INDEX '||partition||'_thangtc_idx ON reports.' || partition || ' USING btree (thangtc, namtc);';   ";
            sql += "     EXECUTE 'ALTER TABLE reports.'||partition||'  ADD CONSTRAINT '||partition||'_idx1 PRIMARY KEY (psoid);';";
            sql += " END IF; ";
            // Deleting the same psoid before inserting makes a repeated insert replace the earlier
            // copy instead of failing on the primary key.
            sql += "     EXECUTE 'DELETE FROM reports.' ||partition || ' WHERE psoid = ' || NEW.psoid || ';';";
            // The NEW row is written as a literal and cast back to the parent's row type, so all
            // its columns go into the child table.
            sql += "     EXECUTE 'INSERT INTO reports.' || partition || ' SELECT(reports.' || TG_RELNAME || ' ' || quote_literal(NEW) || ').*;'; ";
            // Returning NULL from this BEFORE INSERT trigger cancels the insert into the parent,
            // so rows are stored only in the month child tables.
            sql += " RETURN NULL; ";
            sql += " END; ";
            sql += " $BODY$ ";
            sql += " LANGUAGE plpgsql VOLATILE ";
            sql += " COST 100; ";
            // addcol adds a column only when information_schema shows it missing, so the call that
            // follows can run on every start.
            sql += " create or replace function reports.addcol(schemaname varchar, tablename varchar, colname varchar, coltype varchar)";
            sql += " returns void ";
            sql += " language 'plpgsql'";
            sql += " as $body$";
            sql += " declare ";
            sql += "     col_name varchar;";
            sql += " begin ";
            sql += "       execute 'select column_name from information_schema.columns  where  table_schema = ' || ";
            sql += "       quote_literal(schemaname)||' and table_name='|| quote_literal(tablename) || '   and    column_name= '|| quote_literal(colname)    ";
            sql += "       into   col_name ;   ";
            sql += " ";
            sql += "       raise info  ' the val : % ', col_name;";
            sql += "       if(col_name is null ) then ";
            sql += "           col_name := colname;";
            sql += "           execute 'alter table ' ||schemaname|| '.'|| tablename || ' add column '|| colname || '  ' || coltype; ";
            sql += "       else";
            sql += "            col_name := colname ||' Already exist';";
            sql += "       end if;";
            sql += " end;$body$;";
            sql += " SELECT reports.addcol('current','thuchi','dabctonghop', 'numeric (1)');";
            sql += " CREATE OR REPLACE FUNCTION reports.create_chidinhclstc () ";
            sql += " RETURNS text AS ";
            sql += " $_$ ";
            sql += " BEGIN ";
            sql += " ";
            sql += " IF EXISTS ( ";
            sql += "     SELECT * ";
            sql += "     FROM   pg_catalog.pg_tables ";
            sql += "     WHERE    schemaname||'.'||tablename  = 'reports.chidinhclstc' ";
            sql += "     ) THEN ";
            sql += "    RETURN 'EXISTS';";
            sql += " ELSE ";
            // WHERE 1=0 copies only the structure of current.chidinhcls, adding psoid from its oid
            // and thangtc/namtc from thangkt/namkt; the table starts empty, is made once, and
            // later calls return 'EXISTS'.
            sql += "    EXECUTE ' CREATE TABLE reports.chidinhclstc AS ' || ";
            sql += "            ' SELECT oid AS psoid, cd.*, cd.thangkt AS thangtc, cd.namkt AS namtc  ' || ";
            sql += "            ' FROM current.chidinhcls AS cd  ' || ";
            sql += "            ' WHERE 1=0; '; ";
            sql += "    EXECUTE ' CREATE INDEX chidinhclstc_idx ON reports.chidinhclstc USING btree (thangtc, namtc); '; ";
            sql += "    EXECUTE ' ALTER TABLE reports.chidinhclstc  ADD CONSTRAINT chidinhclstc_psoid_pkey PRIMARY KEY (psoid); '; ";
            sql += "    RETURN '';";
            sql += " END IF;";
            sql += " ";
            sql += " END; ";
            sql += " $_$ LANGUAGE plpgsql; ";
            sql += "  SELECT reports.create_chidinhclstc();";
            sql += " CREATE OR REPLACE FUNCTION reports.create_pshdxntc () ";
            sql += " RETURNS text AS ";
            sql += " $_$ ";
            sql += " BEGIN ";
            sql += " ";
            sql += " IF EXISTS ( ";
            sql += "     SELECT * ";
            sql += "     FROM   pg_catalog.pg_tables ";
            sql += "     WHERE    schemaname||'.'||tablename  = 'reports.pshdxntc' ";
            sql += "     ) THEN ";
            sql += "    RETURN 'EXISTS';";
            sql += " ELSE ";
            // Same empty-copy pattern for current.pshdxn.
            sql += "    EXECUTE ' CREATE TABLE reports.pshdxntc AS ' || ";
            sql += "            ' SELECT oid AS psoid, ps.*, ps.thangkt AS thangtc, ps.namkt AS namtc  ' || ";
            sql += "            ' FROM current.pshdxn AS ps  ' || ";
            sql += "            ' WHERE 1=0; '; ";
            sql += "    EXECUTE ' CREATE INDEX pshdxntc_idx ON reports.pshdxntc USING btree (thangtc, namtc); '; ";
            sql += "    EXECUTE ' ALTER TABLE reports.pshdxntc  ADD CONSTRAINT pshdxntc_psoid_pkey PRIMARY KEY (psoid); '; ";
            sql += "    RETURN '';";
            sql += " END IF;";
            sql += " ";
            sql += " END; ";
            sql += " $_$ LANGUAGE plpgsql; ";
            sql += "  SELECT reports.create_pshdxntc();";
            // CREATE TRIGGER is appended only when pg_trigger has no trigger of this name, so a
            // second run does not fail on an existing trigger; the check runs before the batch is
            // sent.
            if ((new NpgsqlCommand("select tgrelid from pg_trigger  where tgname='chidinhclstc_insert_trigger'", conn).ExecuteScalar()?.ToString() ?? "") == "")
            {
                sql += " CREATE TRIGGER chidinhclstc_insert_trigger ";
                sql += " BEFORE INSERT ON reports.chidinhclstc";
                sql += " FOR EACH ROW EXECUTE PROCEDURE reports.create_partition_and_insert_thangkt() ; ";
                sql += " ";
            }
            if ((new NpgsqlCommand("select tgrelid from pg_trigger  where tgname='pshdxntc_insert_trigger'", conn).ExecuteScalar()?.ToString() ?? "") == "")
            {
                sql += " CREATE TRIGGER pshdxntc_insert_trigger ";
                sql += " BEFORE INSERT ON reports.pshdxntc ";
                sql += " FOR EACH ROW EXECUTE PROCEDURE reports.create_partition_and_insert_thangkt() ; ";
                sql += " ";
            }
            // The reports tables are made now, so the column lists read below find them on a first run too.
            new NpgsqlCommand(sql, conn).ExecuteNonQuery();
            // Second batch. The column lists read below are fixed into the function text when it
            // is built, so if the reports tables' columns change this method has to run again for
            // bctonghopthuchi to copy them.
            sql = "";
            sql += " CREATE OR REPLACE FUNCTION reports.bctonghopthuchi ( ";
            sql += "  	mabn varchar, ";
            sql += "  	makb varchar ";
            sql += " ) ";
            sql += " RETURNS void AS ";
            sql += " $body$ ";
            sql += " DECLARE ";
            sql += " BEGIN ";
            // The query forms 'cd.' plus each column name plus ', ', combined by current.sumtext
            // with the last separator trimmed; psoid, thangtc and namtc are left out because the
            // insert supplies them. The same list with "cd." removed names the insert's target
            // columns.
            var fieldsChidinhcls = (Postgres.GetString("SELECT rtrim(current.sumtext('cd.'||column_name||', '), ', ') FROM information_schema.columns WHERE table_schema||'.'||table_name = 'reports.chidinhclstc' AND column_name NOT IN ('psoid', 'thangtc','namtc') ")); ;
            sql += " ";

            sql += "  	EXECUTE 	' INSERT INTO reports.chidinhclstc (psoid, thangtc, namtc, " + fieldsChidinhcls.Replace("cd.", "") + ")' || ";
            // thangtc/namtc come from the receipt's thangkt/namkt, not the order's, so the trigger
            // routes each copy to the partition chosen by the thuchi row.
            sql += "  	          	' SELECT cd.oid AS psoid, tc.thangkt AS thangtc, tc.namkt AS namtc, " + fieldsChidinhcls + " ' || ";
            sql += "  	          	' FROM current.thuchi AS tc, current.chidinhcls AS cd ' || ";
            sql += "  	          	' WHERE cd.mabn = tc.mabn ' || ";
            // For noitru 1 or a makb starting with 'N' the order is matched through cd.maba,
            // otherwise through cd.makb; only orders whose soctvp or soctvphd equals the receipt's
            // soct are copied.
            sql += "  	          	' AND  CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = ''N'') THEN cd.maba = tc.makb ' || ";
            sql += "  	          	' 	ELSE cd.makb = tc.makb	END ' || ";
            sql += "  	          	' AND (cd.soctvp = tc.soct OR cd.soctvphd = tc.soct) ' || ";
            sql += "                 ' AND tc.mabn = ' || quote_literal(mabn) || "; 
            sql += "                 ' AND tc.makb = ' || quote_literal(makb) || "; 
            sql += "  	          	' ;'; ";
            sql += " ";
            var fieldsPshdxn = (Postgres.GetString("SELECT rtrim(current.sumtext('ps.'||column_name||', '), ', ') FROM information_schema.columns WHERE table_schema||'.'||table_name = 'reports.pshdxntc' AND column_name NOT IN ('psoid', 'thangtc','namtc')"));
            sql += " ";
            sql += "  	EXECUTE  	' INSERT INTO reports.pshdxntc (psoid, thangtc, namtc, " + fieldsPshdxn.Replace("ps.", "") + ")' || ";
            sql += "  	         	' SELECT ps.oid as psoid, tc.thangkt AS thangtc, tc.namkt as namtc, " + fieldsPshdxn + " ' || ";
            sql += "  	         	' FROM current.thuchi as tc, current.pshdxn as ps ' || ";
            // pshdxn rows are matched on mabn, makh against makb and noitru, without the soct
            // condition used for chidinhcls.
            sql += "  	         	' WHERE tc.mabn = ps.mabn AND tc.makb = ps.makh AND tc.noitru = ps.noitru ' || ";
                        sql += "                 ' AND tc.mabn = ' || quote_literal(mabn) || "; 
            sql += "                 ' AND tc.makb = ' || quote_literal(makb) || "; 
            sql += "                 ' ; ';";
            sql += " ";
            // Setting dabctonghop = 1 drops this pair from CapNhatNewReports100Row's next
            // selection; only rows with xoa 0 are marked, which are the only ones that selection
            // reads.
            sql += "  	EXECUTE  	' UPDATE current.thuchi AS tc SET dabctonghop = 1 ' || ";
            sql += "  	         	' WHERE tc.mabn = ' || quote_literal(mabn) || "; 
            sql += "                 ' AND tc.makb = ' || quote_literal(makb) || "; 
            sql += "                 ' AND tc.xoa = 0 ' || ";
            sql += "  	         	' ;'; ";
            sql += " ";
            // Copies with neither soctvp nor soctvphd (both null or empty) are removed across all
            // patients, not only the pair passed in; a DELETE on the parent also reaches its
            // inheriting month tables, where the rows are stored.
            sql += "  	EXECUTE  	' DELETE FROM reports.chidinhclstc AS cd ' || ";  
            sql += "  	         	' WHERE COALESCE(cd.soctvp,'''')||COALESCE(cd.soctvphd,'''') = ''''' || ";
            sql += "  	         	' ;'; ";
            sql += " ";
            sql += "  	EXECUTE  	' DELETE FROM reports.pshdxntc AS ps ' || ";
            sql += "  	         	' WHERE COALESCE(ps.soctvp,'''')||COALESCE(ps.soctvphd,'''') = ''''' || ";
            sql += "  	         	' ;'; ";
            sql += " END; ";
            sql += " $body$ ";
            sql += " LANGUAGE 'plpgsql' ";
            sql += " VOLATILE ";
            sql += " CALLED ON NULL INPUT ";
            sql += " SECURITY INVOKER ";
            sql += " COST 100; ";
            sql += " CREATE OR REPLACE FUNCTION reports.initbctonghopthuchi ( ";
            sql += "  	mabn varchar, ";
            sql += "  	makb varchar ";
            sql += " ) ";
            sql += " RETURNS void AS ";
            sql += " $body$ ";
            sql += " DECLARE ";
            sql += " BEGIN ";
            // initbctonghopthuchi removes earlier copies for a pair by psoid so bctonghopthuchi
            // can rebuild them; this match has no soct condition.
            sql += "  	EXECUTE 	' DELETE FROM reports.chidinhclstc AS cdrpt WHERE cdrpt.psoid IN (' || ";
            sql += "  	          	' SELECT cd.oid AS psoid ' || ";
            sql += "  	          	' FROM current.thuchi AS tc, current.chidinhcls AS cd ' || ";
            sql += "  	          	' WHERE cd.mabn = tc.mabn ' || ";
            sql += "  	          	' AND  CASE WHEN (tc.noitru = 1 OR substring(tc.makb from 1 for 1) = ''N'') THEN cd.maba = tc.makb ' || ";
            sql += "  	          	' 	ELSE cd.makb = tc.makb	END ' || ";
            sql += "                 ' AND tc.mabn = ' || quote_literal(mabn) || "; 
            sql += "                 ' AND tc.makb = ' || quote_literal(makb) || "; 
            sql += "  	          	' )' || ";
            sql += "  	          	' ;'; ";
            sql += " ";
            sql += "  	EXECUTE 	' DELETE FROM reports.pshdxntc AS psrpt WHERE psrpt.psoid IN (' || ";
            sql += "  	         	' SELECT ps.oid AS psoid ' || ";
            sql += "  	         	' FROM current.thuchi AS tc, current.pshdxn AS ps ' || ";
            sql += "  	         	' WHERE ps.mabn = tc.mabn ' || ";
            // pshdxn rows are matched on mabn and makh only, without the noitru condition used
            // when copying.
            sql += "  	         	' AND tc.makb = ps.makh '|| "; 
            sql += "                 ' AND tc.mabn = ' || quote_literal(mabn) || "; 
            sql += "                 ' AND tc.makb = ' || quote_literal(makb) || "; 
            sql += "  	         	' )' || ";
            sql += "  	         	' ;'; ";
            sql += " END; ";
            sql += " $body$ ";
            sql += " LANGUAGE 'plpgsql' ";
            sql += " VOLATILE ";
            sql += " CALLED ON NULL INPUT ";
            sql += " SECURITY INVOKER ";
            sql += " COST 100; ";

            // Sent only after the first batch has succeeded, since an error there throws before
            // this point.
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);

            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception er)
            {
                throw er;
            }
        }

        /// <summary>
        /// Handles up to 50 distinct mabn/makb pairs of thuchi rows with xoa 0, dabctonghop unset
        /// or 0, and loai 'ttu' or 'pt'. Repeated calls work through the backlog because
        /// bctonghopthuchi marks each pair's rows.
        /// </summary>
        public void CapNhatNewReports100Row()
        {
            try
            {
                DataTable dt = Postgres.GetDataTable("SELECT DISTINCT mabn, makb FROM current.thuchi WHERE xoa = 0 AND COALESCE(dabctonghop,0) = 0 AND loai IN ('ttu', 'pt') LIMIT 50;");

                string sqlThuChi = "";

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        sqlThuChi = "";
                        // Quotes are doubled because the values are written straight into the SQL
                        // text as string literals.
                        string mabn = row["mabn"].ToString().Replace("'", "''");
                        string makb = row["makb"].ToString().Replace("'", "''");

                        // Each pair runs as one batch, clearing before rebuilding so old copies do
                        // not remain; an error on any pair stops the loop and leaves later pairs
                        // for the next call.
                        sqlThuChi = " SELECT reports.initbctonghopthuchi('" + mabn + "','" + makb + "');";
                        sqlThuChi += " SELECT reports.bctonghopthuchi('" + mabn + "','" + makb + "');";
                        Postgres.ExecuteSQL(sqlThuChi);
                    }
                }
            }
            catch (Exception er)
            {
                throw er;
            }
        }

        /// <summary>
        /// METHOD: GET THAM SO
        /// </summary>
        /// <param name="pTenTS"></param>
        /// <returns></returns>
        public string GetThamSo(string pTenTS)
        {
            string sql = "";
            sql += " SELECT    giatri ";
            sql += " FROM      current.system ";
            // Name matching ignores case and LIMIT 1 picks one row if several match; a missing
            // name and a NULL value both give "".
            sql += " WHERE     upper(tents) = upper(:tents) ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add("tents", NpgsqlTypes.NpgsqlDbType.Varchar).Value = pTenTS;

            return cmd.ExecuteScalar()?.ToString() ?? "";
        }

        /// <summary>
        /// True only when the 'ngaylv' system parameter holds exactly pNgayLV as two-digit day,
        /// two-digit month and four-digit year; the "/" in the format is the current culture's date
        /// separator, and any other text form of the same date gives false.
        /// </summary>
        public bool CheckNgayLV(DateTime pNgayLV)
        {
            sql = "";
            sql += " SELECT    giatri ";
            sql += " FROM      current.system ";
            sql += " WHERE     upper(tents) = upper(:tents) ";
            sql += "   AND     upper(giatri) = upper(:giatri) ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add("tents", NpgsqlTypes.NpgsqlDbType.Varchar).Value = "ngaylv";
            cmd.Parameters.Add("giatri", NpgsqlTypes.NpgsqlDbType.Varchar).Value = pNgayLV.ToString("dd/MM/yyyy");

            if ((cmd.ExecuteScalar()?.ToString() ?? "") == "")
                return false;
            else
                return true;
        }

        public bool CheckLockNgayLV(string pNamKT, string pThangKT, DateTime pNgayLV)
        {
            sql = "";
            // True when either the month in current.thangkt or that day in current.ngaylv has
            // dakhoa set; COALESCE treats unset flags as false.
            sql += " SELECT        COALESCE(thangkt.dakhoa,false) OR COALESCE(ngaylv.dakhoa,false) ";
            sql += " FROM 	        current.thangkt AS thangkt";
            sql += " INNER JOIN    current.ngaylv AS ngaylv ON ngaylv.thang = thangkt.thang";
            sql += " WHERE         thangkt.thang = :thangnam ";
            sql += "   AND         ngaylv.ngay::date = :ngaylv ";
            sql += " LIMIT 1 ";

            cmd = new NpgsqlCommand(sql, conn);

            cmd.Parameters.Add("ngaylv", NpgsqlTypes.NpgsqlDbType.Date).Value = pNgayLV;
            // thangkt.thang is compared with month, "/", year exactly as passed; for example "3"
            // and "7" give "3/7", so callers must match the padding stored in the table.
            cmd.Parameters.Add("thangnam", NpgsqlTypes.NpgsqlDbType.Varchar).Value = pThangKT + "/" + pNamKT;

            // With no matching month and day row ExecuteScalar returns null and
            // Convert.ToBoolean(null) gives false, so an unknown day counts as unlocked.
            return Convert.ToBoolean(cmd.ExecuteScalar());
        }

        /// <summary>
        /// METHOD: GET START AND END OF MONTH
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public DateTime[] GetSandEofMonth(IEntity entity)
        {
            // The cast throws InvalidCastException for any other IEntity type; the field keeps the
            // passed entity after the call.
            rptFees = (HosFees.DataAccessV2.RptFees)entity;
            dt = new DataTable();

            sql = "";
            sql += " SELECT  ngaybd,ngaykt ";
            sql += " FROM    current.thangkt ";
            // ThangKT and NamKT are converted to text and matched as strings, with quotes doubled
            // since they are placed straight in the SQL.
            sql += " WHERE   thangkt = '" + Convert.ToString(rptFees.rptCondition.ThangKT).Replace("'", "''") + "'";
            sql += "   AND   namkt   = '" + Convert.ToString(rptFees.rptCondition.NamKT).Replace("'", "''") + "'";
            sql += "  ";
            cmd = new NpgsqlCommand(sql, conn);
            da = new NpgsqlDataAdapter();
            da.SelectCommand = cmd;

            try
            {
                da.Fill(dt);
            }
            catch (Exception er)
            {
                throw er;
            }

            DateTime _StartDate, _EndDate;
            if (dt != null && dt.Rows.Count > 0)
            {
                _StartDate = Convert.ToDateTime(dt.Rows[0]["ngaybd"]);

                // A NULL ngaykt gives "" through DBNull.ToString(), so the end falls back to
                // rptCondition.NgayLV.
                if( (dt.Rows[0]["ngaykt"]?.ToString() ?? "") != "")
                {
                    _EndDate = Convert.ToDateTime(dt.Rows[0]["ngaykt"]);
                }
                else
                {
                    _EndDate = rptFees.rptCondition.NgayLV;
                }
            }
            else
            {
                // When no month row matches, both ends are NgayLV, so callers get a one-day range
                // rather than an error.
                _StartDate = rptFees.rptCondition.NgayLV;
                _EndDate = rptFees.rptCondition.NgayLV;
            }

            // Return Date
            return new DateTime[] { _StartDate, _EndDate };
        }

    }
}
