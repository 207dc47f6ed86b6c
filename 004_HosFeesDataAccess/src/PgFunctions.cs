using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace HosFees.DataAccess
{
    /// <summary>
    /// Base for table-specific data access classes. Subclasses supply bsConn, and TableName,
    /// arrField and arrType for the argument-light PgInsert/PgUpdate. Most members run commands on
    /// bsConn as it stands, so callers must open it first. Only DBDelete, ExecuteNonReader and
    /// ExecuteReaderQuery open it themselves.
    /// </summary>
    public abstract class PgFunctions
    {
        protected NpgsqlConnection bsConn;
        protected string TableName;
        /// <summary>
        /// Parallel arrays: arrType[i] is the parameter type for arrField[i]. arrType starts null,
        /// so PgInsert(values) and PgUpdate(key, values) throw until a subclass assigns it.
        /// </summary>
        protected string[] arrField;
        protected NpgsqlDbType[] arrType = null;

        public DataSet GetTable(string tableName, string pSelectString)
        {
            // Only an empty pSelectString falls back to selecting the whole table.
            string selectStatement = "";
            if (pSelectString != "")
                selectStatement = pSelectString;
            else
            {
                selectStatement = "SELECT * FROM " + tableName;
            }
            NpgsqlCommand selectCommand = new NpgsqlCommand(selectStatement, bsConn);
            NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(selectCommand);
            DataSet ds = new DataSet();
            // The DataTable is named tableName in upper case, even when a custom select string is
            // used.
            adapter.Fill(ds, tableName.ToUpper());
            return ds;
        }

        public object Find(string field, string tableName, string criteria)
        {
            // A null criteria returns null without querying. An empty criteria drops the WHERE, so
            // the value comes from whichever row the table returns first.
            if (criteria == null)
                return null;
            string selectStatement = "SELECT " + field + " FROM " + tableName;
            if (criteria != "")
            {
                selectStatement += " WHERE " + criteria + " ";
            }
            return GetOneValue(selectStatement, field);
        }
        //Sử dụng hàm này trả 1 giá trị
        public object GetOneValue(string selectStatement, string field)
        {

            // Returns field from the first row only. The result is null when there are no rows and
            // DBNull when the value is SQL NULL.
            object result = null;
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);

                NpgsqlDataReader PgapterReader = myCommand.ExecuteReader();

                if (PgapterReader.Read())
                    result = PgapterReader[field];

                PgapterReader.Close();
                PgapterReader.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            return result;
        }

        public object GetOneValue(string selectStatement, string pField, NpgsqlDbType pType, object pValue)
        {
            object result = null;
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                // The statement must use :pField as its placeholder. The value is read from column
                // 0, not by name.
                myCommand.Parameters.Add(":" + pField, pType).Value = pValue;
                NpgsqlDataReader PgapterReader = myCommand.ExecuteReader();

                if (PgapterReader.Read())
                {
                    result = PgapterReader[0];
                }
                PgapterReader.Close();
                PgapterReader.Dispose();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            return result;
        }
        /// <summary>
        /// Trả về nhiều giá trị thuộc Field trong table
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <param name="field"></param>
        /// <returns ></returns>
        public ArrayList GetMultValues(string selectStatement, string field)
        {
            // One entry per row, in the order read; DBNull is kept as is. Any error returns null,
            // so an empty list means the query ran and matched nothing.
            ArrayList result = new ArrayList();
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                NpgsqlDataReader PgapterReader = myCommand.ExecuteReader();
                while (PgapterReader.Read())
                {
                    // field is used as the reader column name, so it must match the returned
                    // column name exactly, including any alias.
                    result.Add(PgapterReader[field]);
                }
                PgapterReader.Close();
            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một dòng
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public ArrayList GetOneRow(string selectStatement)
        {
            ArrayList result = new ArrayList();
            // Returns the first row's values in column order. When no row matches, Rows[0] throws
            // and is caught, so null means either no row or a failed query.
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    result.Add(dt.Rows[0][i]);
                }

            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một dòng
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public ArrayList GetOneRow(string selectStatement, NpgsqlTransaction pTrans)
        {
            ArrayList result = new ArrayList();
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
                // The transaction is set on the command before Fill, so the read runs inside
                // pTrans.
                myCommand.Transaction = pTrans;
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    result.Add(dt.Rows[0][i]);
                }

            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một dòng
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public ArrayList GetOneRow(string selectStatement, string field, string criteria)
        {
            ArrayList result = new ArrayList();
            try
            {
                // selectStatement must not already have a WHERE clause. Example: "SELECT * FROM t"
                // with field "mahh" becomes "SELECT * FROM t WHERE mahh=:mahh", and criteria is
                // bound as Varchar.
                selectStatement = selectStatement + " WHERE " + field + "=:" + field;
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                myCommand.Parameters.Add(new NpgsqlParameter(field, NpgsqlDbType.Varchar)).Value = criteria;
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    result.Add(dt.Rows[0][i]);
                }

            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một dòng
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public ArrayList GetOneRow(string selectStatement, string field, string criteria, string criteriaAnd)
        {
            ArrayList result = new ArrayList();
            try
            {
                // criteriaAnd is raw SQL joined with AND after the parameterised match; an empty
                // string adds nothing.
                selectStatement = selectStatement + " WHERE " + field + "=:" + field;
                if (criteriaAnd != "")
                    selectStatement = selectStatement + " AND " + criteriaAnd;

                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                myCommand.Parameters.Add(new NpgsqlParameter(field, NpgsqlDbType.Varchar)).Value = criteria;
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    result.Add(dt.Rows[0][i]);
                }

            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// trả về một hash table giá trị chuyển sang hashtab, giá trị thứ nhất là key của hash giá trị thứ hai là value của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetColToH(string selectStatement)
        {
            // Column 0 of each row becomes the key and column 1 the value. A duplicate key, or a
            // result with fewer than two columns, throws inside the loop and the whole call
            // returns null.
            Hashtable result = new Hashtable();
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter();
                PgapterReader.SelectCommand = myCommand;
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Rows.Count && dt.Rows.Count > 0; i++)
                {
                    if (dt.Rows.Count > 0)
                        result.Add(dt.Rows[i][0], dt.Rows[i][1]);
                    else
                        result.Add(dt.Rows[i][0], "");
                }
            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một hash table giá trị chuyển sang hashtab, giá trị column name của hash giá trị tương ứng của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetOneRowH(string selectStatement)
        {
            // Maps column name to the first row's value. With no rows the loop does not run, so
            // the result is an empty Hashtable rather than null; null means the query failed.
            Hashtable result = new Hashtable();
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter();
                PgapterReader.SelectCommand = myCommand;
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count && dt.Rows.Count > 0; i++)
                {
                    if (dt.Rows.Count > 0)
                        result.Add(dt.Columns[i].ColumnName, dt.Rows[0][i]);
                    else
                        result.Add(dt.Columns[i].ColumnName, "");
                }
            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một hash table giá trị chuyển sang hashtab, giá trị column name của hash giá trị tương ứng của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetOneRowH(string selectStatement, Npgsql.NpgsqlTransaction pTrans)
        {
            Hashtable result = new Hashtable();
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter();
                PgapterReader.SelectCommand = myCommand;
                myCommand.Transaction = pTrans;
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count && dt.Rows.Count > 0; i++)
                {
                    if (dt.Rows.Count > 0)
                        result.Add(dt.Columns[i].ColumnName, dt.Rows[0][i]);
                    else
                        result.Add(dt.Columns[i].ColumnName, "");
                }
            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một hash table giá trị chuyển sang hashtab, giá trị column name của hash giá trị tương ứng của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetOneRowH(string selectStatement, string field, string value)
        {
            Hashtable result = new Hashtable();
            try
            {
                selectStatement = selectStatement + " WHERE " + field + "=:" + field;
                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                myCommand.Parameters.Add(new NpgsqlParameter(field, NpgsqlDbType.Varchar)).Value = value;
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count && dt.Rows.Count > 0; i++)
                {
                    if (dt.Rows.Count > 0)
                        result.Add(dt.Columns[i].ColumnName, dt.Rows[0][i]);
                    else
                        result.Add(dt.Columns[i].ColumnName, "");
                }

            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về một hash table giá trị chuyển sang hashtab, giá trị column name của hash giá trị tương ứng của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetOneRowH(string selectStatement, string field, DateTime value)
        {
            // Appends " and ", not WHERE, so selectStatement must already contain a WHERE clause.
            // There is no try/catch here, unlike the string overload, so failures propagate.
            selectStatement = selectStatement + " and  " + field + "=:" + field;
            Hashtable result = new Hashtable();
            NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
            // NpgsqlDbType.Date binds only the date part of value.
            myCommand.Parameters.Add(new NpgsqlParameter(field, NpgsqlDbType.Date)).Value = value;
            NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
            DataTable dt = new DataTable();
            PgapterReader.Fill(dt);
            for (int i = 0; i < dt.Columns.Count && dt.Rows.Count > 0; i++)
            {
                if (dt.Rows.Count > 0)
                    result.Add(dt.Columns[i].ColumnName, dt.Rows[0][i]);
                else
                    result.Add(dt.Columns[i].ColumnName, "");
            }

            return result;
        }
        /// <summary>
        /// Trả về một hash table giá trị chuyển sang hashtab, giá trị column name của hash giá trị tương ứng của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetOneRowH(string selectStatement, string[] fields, NpgsqlDbType[] types, object[] values)
        {
            //kiểm tra nếu không bằng nhau thì return null;
            if (fields.Length != values.Length)
                return null;
            string findstr = "";
            for (int i = 0; i < fields.Length; i++)
            {
                // The first field is always compared with a plain "=". Later Date fields are
                // compared as field::date. Example: {"mahh","ngay"} with {Varchar, Date} gives "
                // WHERE mahh = :mahh AND ngay::date = :ngay". An empty fields array adds no WHERE
                // at all.
                if (findstr == "")
                    findstr = " WHERE " + fields[i] + " = :" + fields[i];
                else
                {
                    if (types[i] == NpgsqlDbType.Date)
                        findstr = findstr + " AND " + fields[i] + "::date = :" + fields[i];
                    else
                        findstr = findstr + " AND " + fields[i] + " = :" + fields[i];
                }
            }
            selectStatement += findstr;
            Hashtable result = new Hashtable();
            NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
            for (int i = 0; i < fields.Length; i++)
            {
                myCommand.Parameters.Add(":" + fields[i], types[i]).Value = values[i];
            }
            NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
            DataTable dt = new DataTable();
            PgapterReader.Fill(dt);
            for (int i = 0; i < dt.Columns.Count && dt.Rows.Count > 0; i++)
            {
                if (dt.Rows.Count > 0)
                    result.Add(dt.Columns[i].ColumnName, dt.Rows[0][i]);
                else
                    result.Add(dt.Columns[i].ColumnName, "");
            }

            return result;
        }
        /// <summary>
        /// Trả về một hash table giá trị chuyển sang hashtab, giá trị column name của hash giá trị tương ứng của hash
        /// </summary>
        /// <param name="selectStatement"></param>
        /// <returns></returns>
        public Hashtable GetOneRowH(string selectStatement, string field, string value, string criteriaAnd)
        {
            Hashtable result = new Hashtable();
            try
            {
                selectStatement = selectStatement + " WHERE " + field + "=:" + field;
                if (criteriaAnd != "")
                    selectStatement = selectStatement + " AND " + criteriaAnd;

                NpgsqlCommand myCommand = new NpgsqlCommand(selectStatement, bsConn);
                myCommand.Parameters.Add(new NpgsqlParameter(field, NpgsqlDbType.Varchar)).Value = value;
                NpgsqlDataAdapter PgapterReader = new NpgsqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                PgapterReader.Fill(dt);
                for (int i = 0; i < dt.Columns.Count && dt.Rows.Count > 0; i++)
                {
                    if (dt.Rows.Count > 0)
                        result.Add(dt.Columns[i].ColumnName, dt.Rows[0][i]);
                    else
                        result.Add(dt.Columns[i].ColumnName, "");
                }
            }
            catch
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Trả về nhiều giá trị cùng lúc thuộc Field tương ứng 
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public ArrayList FindMult(string field, string table)
        {
            string selectStatement = "SELECT [" + field + "] FROM [" + table + "]";

            return GetMultValues(selectStatement, field);
        }
        /// <summary>
        /// Trả về nhiều giá trị cùng lúc thuộc Field tương ứng 
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public ArrayList FindMult(string field, string table, string criteria)
        {
            if (criteria == null)
                return null;
            string selectStatement = "SELECT [" + field + "] FROM [" + table + "] WHERE (" + criteria + ")";

            return GetMultValues(selectStatement, field);
        }
        /// <summary>
        /// Trả về nhiều giá trị cùng lúc thuộc Field tương ứng 
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public ArrayList FindMult(string field, string table, string criteria, string sortField)
        {
            if (criteria == null)
                return null;
            string selectStatement = "SELECT [" + field + "] FROM [" + table + "] WHERE (" + criteria + ") ORDER BY " + sortField;

            return GetMultValues(selectStatement, field);
        }
        //Trả về giá trị
        public object DLookup(string field, string table, Guid primaryKey)
        {
            if (primaryKey.Equals(null))
                return null;
            string selectStatement = "SELECT [" + field + "] FROM [" + table + "] WHERE ([" + GetKeyField(table) + "] = '" + primaryKey.ToString() + "')";
            return GetOneValue(selectStatement, field);
        }
        /// <summary>
        /// Trả lại phần tử có giá trị lơn nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public double DMax(string field, string table)
        {
            return DMax(field, table, null);
        }
        /// <summary>
        /// Trả lại phần tử có giá trị lơn nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public double DMax(string field, string table, string criteria)
        {
            // -1 is kept only when the list is null or empty. If a value is found but does not
            // parse, TryParse sets the result to 0, not -1.
            double result = -1;
            ArrayList valueMaxArr = DMax(field, table, criteria, 1, "[" + field + "]");
            if (valueMaxArr != null && valueMaxArr.Count > 0)
                double.TryParse(valueMaxArr[0].ToString(), out result);
            return result;
        }

        /// <summary>
        /// Trả lại phần tử có giá trị lơn nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <param name="criteria"></param>
        /// <param name="howMany"></param>
        /// <param name="orderField"></param>
        /// <returns></returns>
        public System.Collections.ArrayList DMax(string field, string table, string criteria, int howMany, string orderField)
        {

            string selectStatement = "SELECT TOP " + howMany.ToString() + " [" + field + "] FROM [" + table + "]";
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;
            selectStatement = selectStatement + " ORDER BY " + orderField + " DESC";

            return GetMultValues(selectStatement, field);
        }

        /// <summary>
        /// Trả lại phần tử có giá trị lơn nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public double PgMax(string field, string table)
        {
            return PgMax(field, table, null);
        }
        /// <summary>
        /// Trả lại phần tử có giá trị lơn nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public double PgMax(string field, string table, string criteria)
        {
            // The result is 0 when the query fails, when no row matches, or when the top value
            // does not parse as a double. TryParse writes 0 on failure, so a DBNull top value
            // (ToString gives "") also gives 0.
            double result = 0;
            ArrayList valueMaxArr = PgMax(field, table, criteria, 1, field);
            if (valueMaxArr == null)
                return result;
            if (valueMaxArr.Count > 0)
                double.TryParse(valueMaxArr[0].ToString(), out result);
            return result;
        }

        /// <summary>
        /// Trả lại phần tử có giá trị lơn nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <param name="criteria"></param>
        /// <param name="howMany"></param>
        /// <param name="orderField"></param>
        /// <returns></returns>
        public System.Collections.ArrayList PgMax(string field, string table, string criteria, int howMany, string orderField)
        {
            // Example: ("soluong","T","loaixn='N'",1,"soluong") gives " SELECT soluong FROM T
            // WHERE loaixn='N' ORDER BY soluong DESC LIMIT 1". In PostgreSQL, DESC puts NULLs
            // first, so a NULL in orderField comes back as the first value.
            string selectStatement = " SELECT " + field + " FROM " + table;
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;
            selectStatement = selectStatement + " ORDER BY " + orderField + " DESC";
            selectStatement = selectStatement + " LIMIT " + howMany.ToString();
            return GetMultValues(selectStatement, field);
        }



        /// <summary>
        /// Trả lại phần tử có giá trị nhỏ nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public double DMin(string field, string table)
        {
            return DMin(field, table, null);
        }

        /// <summary>
        /// Trả lại phần tử có giá trị nhỏ nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public double DMin(string field, string table, string criteria)
        {
            // As in DMax: -1 means no value came back, while an unparseable value (including
            // DBNull) yields 0.
            double result = -1;
            ArrayList valueMaxArr = DMin(field, table, criteria, 1, "[" + field + "]");
            if (valueMaxArr != null && valueMaxArr.Count > 0) double.TryParse(valueMaxArr[0].ToString(), out result); return result;
        }

        /// <summary>
        /// Trả lại phần tử có giá trị nhỏ nhất
        /// </summary>
        /// <param name="field"></param>
        /// <param name="table"></param>
        /// <param name="criteria"></param>
        /// <param name="howMany"></param>
        /// <param name="orderField"></param>
        /// <returns></returns>
        public System.Collections.ArrayList DMin(string field, string table, string criteria, int howMany, string orderField)
        {
            string selectStatement = "SELECT TOP " + howMany.ToString() + " " + field + " FROM " + table;
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;
            selectStatement = selectStatement + " ORDER BY " + orderField;
            return GetMultValues(selectStatement, field);
        }

        public Guid DFirst(string table)
        {
            return new Guid(DFirst(null, table, null).ToString());
        }

        public object DFirst(string field, string table)
        {
            return DFirst(field, table, null);
        }

        public object DFirst(string field, string table, string criteria)
        {
            // Taking [0] throws when no row matches (empty list) or when the query failed (null
            // list).
            return DFirst(field, table, criteria, 1)[0];
        }

        public ArrayList DFirst(string field, string table, string criteria, int howMany)
        {
            if (field == null)
                field = GetKeyField(table);
            string selectStatement = "SELECT TOP " + howMany.ToString() + " [" + field + "] FROM [" + table + "]";
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;

            return GetMultValues(selectStatement, field);
        }

        public Guid DLast(string table)
        {

            return new Guid(DLast(null, table, null).ToString());
        }

        public object DLast(string field, string table)
        {
            return DLast(field, table, null);
        }

        public object DLast(string field, string table, string criteria)
        {
            // Taking [0] throws when no row matches or the query failed, as in DFirst.
            return DLast(field, table, criteria, 1)[0];
        }

        public System.Collections.ArrayList DLast(string field, string table, string criteria, int howMany)
        {
            if (field == null)
                field = GetKeyField(table);
            string selectStatement = "SELECT TOP " + howMany.ToString() + " [" + field + "] FROM [" + table + "]";
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;
            selectStatement += " ORDER BY [AutoNumber] DESC";

            return GetMultValues(selectStatement, field);
        }

        public double DSum(string field, string table)
        {
            return DSum(field, table, null);
        }

        public double DSum(string field, string table, string criteria)
        {
            string selectStatement = "SELECT ISNULL(SUM([" + field + "]),0) AS SumField FROM [" + table + "]";
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;
            return double.Parse(GetOneValue(selectStatement, "SumField").ToString());
        }

        public double DAverage(string field, string table)
        {
            return DAverage(field, table, null);
        }

        public double DAverage(string field, string table, string criteria)
        {
            string selectStatement = "SELECT isnull(AVG([" + field + "]),0) AS AvgField FROM [" + table + "]";
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;
            return double.Parse(GetOneValue(selectStatement, "AvgField").ToString());
        }

        public int DCount(string table)
        {
            return DCount("*", table, null);
        }

        public int DCount(string field, string table)
        {
            return DCount(field, table, null);
        }

        public int DCount(string field, string table, string criteria)
        {
            // "*" is passed through unbracketed so COUNT(*) counts every row; any other field is
            // bracketed.
            if (!field.Equals("*"))
                field = "[" + field + "]";
            string selectStatement = "SELECT isnull(COUNT(" + field + "),0) AS CountField FROM [" + table + "]";
            if (criteria != null)
                selectStatement = selectStatement + " WHERE " + criteria;

            return int.Parse(GetOneValue(selectStatement, "CountField").ToString());
        }

        /// <summary>
        /// newValue is pasted into the SQL verbatim, so a text value must carry its own quotes.
        /// Returns the number of affected rows.
        /// </summary>
        public int DUpdate(string field, string table, string criteria, string newValue)
        {
            int result = -1;
            string updateCommand = "UPDATE [" + table + "] SET [" + field + "] = " + newValue;
            if (criteria != null)
                updateCommand = updateCommand + " WHERE (" + criteria + ")";
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(updateCommand, bsConn);

                result = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;

            }
            return result;
        }
        /// <summary>
        /// update 1 dòng trong bảng tên bảng là tablename và 
        /// tên trường update theo criteria là pkeyupdate
        /// </summary>
        /// <param name="pKeyUpdate">tên trường criteria </param>
        /// <param name="values">mảng các giá trị</param>
        /// <return>nếu thành công là true nếu không là false</return>
        public bool PgUpdate(string pKeyUpdate, object[] values)
        {
            // Builds the UPDATE from the subclass's arrField/arrType. Returns false only when
            // values and arrField differ in length; any database error propagates.
            try
            {
                if (arrField.Length != values.Length)//kiểm tra nếu không bằng nhau thì return false;
                    return false;
                string field = "";
                for (int i = 0; i < arrField.Length; i++)
                {
                    // The key column is left out of SET but is still bound in the parameter loop,
                    // so pKeyUpdate must be one of arrField and its value must sit at the same
                    // index in values. Example: arrField {"mahh","ten","gia"} with key "mahh"
                    // gives "update T set ten = :ten,gia = :gia where mahh = :mahh".
                    if (arrField[i].ToUpper() == pKeyUpdate.ToUpper())
                    { }
                    else
                        if (field == "")
                        {
                            field = arrField[i] + " = :" + arrField[i];
                        }
                        else
                        {
                            field = field + "," + arrField[i] + " = :" + arrField[i];
                        }
                }
                string strcm = "update " + TableName + " set " + field + " where " + pKeyUpdate + " = :" + pKeyUpdate;
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < arrField.Length; i++)
                {
                    mycom.Parameters.Add(":" + arrField[i], arrType[i]).Value = values[i];
                }
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// update 1 dòng trong bảng tên bảng là tablename và 
        /// tên trường update theo criteria là pkeyupdate
        /// </summary>
        /// <param name="pKeyUpdate">tên trường criteria </param>
        /// <param name="values">mảng các giá trị</param>
        /// <return>nếu thành công là true nếu không là false</return>
        public bool PgUpdate(string pTableName, string pKeyUpdate, string[] fieldsname, NpgsqlDbType[] pType, object[] values)
        {
            // Same as the two-argument form, but there is no length check. fieldsname, pType and
            // values must be the same length, and pKeyUpdate must be among fieldsname so that its
            // parameter gets bound.
            try
            {
                string field = "";
                for (int i = 0; i < fieldsname.Length; i++)
                {
                    if (fieldsname[i].ToUpper() == pKeyUpdate.ToUpper())
                    { }
                    else
                        if (field == "")
                        {
                            field = fieldsname[i] + " = :" + fieldsname[i];
                        }
                        else
                        {
                            field = field + "," + fieldsname[i] + " = :" + fieldsname[i];
                        }
                }
                string strcm = "update " + pTableName + " set " + field + " where " + pKeyUpdate + " = :" + pKeyUpdate;
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < fieldsname.Length; i++)
                {
                    mycom.Parameters.Add(":" + fieldsname[i], pType[i]).Value = values[i];
                }
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// update 1 dòng trong bảng tên bảng là tablename và 
        /// tên trường update theo criteria là pkeyupdate
        /// </summary>
        /// <param name="pKeyUpdate">tên trường criteria </param>
        /// <param name="values">mảng các giá trị</param>
        /// <return>nếu thành công là true nếu không là false</return>
        public bool PgUpdate(string pTableName,string[] pKeyUpdate, string[] fieldsname, NpgsqlDbType[] pType, object[] values, NpgsqlTransaction pTrans)
        {
            // pKeyUpdate[i] must equal fieldsname[i] (ignoring case) for each key, so the keys
            // come first in fieldsname in the same order. Any mismatch returns false and nothing
            // is run.
            try
            {
                string pkeyup = "";
                for (int i = 0; i < pKeyUpdate.Length; i++)
                {
                    if (fieldsname[i].ToUpper() == pKeyUpdate[i].ToUpper())
                    {
                        if (pkeyup == "")
                        {
                            pkeyup = pKeyUpdate[i] + " = :" + pKeyUpdate[i];
                        }
                        else
                        {
                            pkeyup = pkeyup + " and " + pKeyUpdate[i] + " = :" + pKeyUpdate[i];
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // Unlike the other PgUpdate overloads, the key fields stay in the SET list and are
                // assigned their own bound value. Example: keys {"mahh","sohd"} with fields
                // {"mahh","sohd","soluong"} give "update T set mahh =:mahh , sohd =:sohd , soluong
                // =:soluong where mahh = :mahh and sohd = :sohd".
                string field = "";
                for (int i = 0; i < fieldsname.Length; i++)
                {
                    if (field == "")
                    {
                        field = fieldsname[i] + " =:" + fieldsname[i];
                    }
                    else
                    {
                        field = field + " , " + fieldsname[i] + " =:" + fieldsname[i];
                    }
                }
                string strcm = "update " + pTableName + " set " + field + " where " + pkeyup;
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < fieldsname.Length; i++)
                {
                    mycom.Parameters.Add(":" + fieldsname[i], pType[i]).Value = values[i];
                }
                mycom.Transaction = pTrans;
                mycom.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// update 1 dòng trong bảng tên bảng là tablename và 
        /// tên trường update theo criteria là pkeyupdate
        /// </summary>
        /// <param name="pKeyUpdate">tên trường criteria </param>
        /// <param name="values">mảng các giá trị</param>
        /// <return>nếu thành công là true nếu không là false</return>
        public bool PgUpdateTonKho(string pTableName,string[] pKeyUpdate, string[] fieldsname, NpgsqlDbType[] pType, object[] values, NpgsqlTransaction pTrans)
        {
            // Same key layout as the transactional PgUpdate: the keys must be the leading entries
            // of fieldsname, or it returns false before touching the database.
            try
            {
                string pkeyup = "";
                for (int i = 0; i < pKeyUpdate.Length; i++)
                {
                    if (fieldsname[i].ToUpper() == pKeyUpdate[i].ToUpper())
                    {
                        if (pkeyup == "")
                        {
                            pkeyup = pKeyUpdate[i] + " = :" + pKeyUpdate[i];
                        }
                        else
                        {
                            pkeyup = pkeyup + " and " + pKeyUpdate[i] + " = :" + pKeyUpdate[i];
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                string field = "";
                for (int i = 0; i < fieldsname.Length; i++)
                {
                    if (field == "")
                    {
                        // A field named toncuoi (any case) is lowered by its bound value instead
                        // of assigned. Example: value 5 gives "toncuoi = toncuoi - :toncuoi",
                        // reducing stock by 5. Every other field, including the key fields, is
                        // assigned directly.
                        if (fieldsname[i].ToLower() == "toncuoi")
                            field = fieldsname[i] + " = toncuoi - :" + fieldsname[i];
                        else
                            field = fieldsname[i] + " = :" + fieldsname[i];
                    }
                    else
                    {
                        if (fieldsname[i].ToLower() == "toncuoi")
                            field = field + "," + fieldsname[i] + " = toncuoi - :" + fieldsname[i];
                        else
                            field = field + "," + fieldsname[i] + " = :" + fieldsname[i];
                    }
                }
                string strcm = "update " + pTableName + " set " + field + " where " + pkeyup;
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < fieldsname.Length; i++)
                {
                    mycom.Parameters.Add(":" + fieldsname[i], pType[i]).Value = values[i];
                }
                mycom.Transaction = pTrans;
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// update 1 dòng trong bảng tên bảng là tablename và 
        /// tên trường update theo criteria là pkeyupdate
        /// </summary>
        /// <param name="pKeyUpdate">tên trường criteria </param>
        /// <param name="values">mảng các giá trị</param>
        /// <return>nếu thành công là true nếu không là false</return>
        public bool PgTraTonKho(
            string pTableNameFather, string pTableNameYoung,
            string[] pKeyUpdateFather, string[] pKeyUpdateYoung,
            string[] pFieldsname, NpgsqlDbType[] pType,
            object[] pValues, NpgsqlTransaction pTrans)
        {
            // Adds to toncuoi in pTableNameFather the SUM(soluong) of the matching rows in
            // pTableNameYoung. pKeyUpdateYoung and pKeyUpdateFather must each equal the leading
            // entries of pFieldsname, in the same order and ignoring case; otherwise it returns
            // false and runs nothing.
            try
            {
                string pkeyup = "";
                string groupby = "";
                for (int i = 0; i < pKeyUpdateYoung.Length; i++)
                {
                    if (pFieldsname[i].ToUpper() == pKeyUpdateYoung[i].ToUpper())
                    {
                        if (pkeyup == "")
                        {
                            pkeyup = pKeyUpdateYoung[i] + " = :" + pKeyUpdateYoung[i];
                        }
                        else
                        {
                            pkeyup = pkeyup + " and " + pKeyUpdateYoung[i] + " = :" + pKeyUpdateYoung[i];
                        }
                        if (groupby == "")
                        {
                            groupby = pKeyUpdateYoung[i];
                        }
                        else
                        {
                            groupby = groupby + "," + pKeyUpdateYoung[i];
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                // Each young key is pinned to one value and is also a GROUP BY column, so the
                // subquery forms at most one group. Example: young keys {"mahh","sohd"} give
                // "(SELECT SUM(soluong) FROM Y WHERE mahh = :mahh and sohd = :sohd GROUP BY
                // mahh,sohd)".
                pkeyup = " (SELECT SUM(soluong) FROM " + pTableNameYoung +
                    " WHERE " + pkeyup + " GROUP BY " + groupby + ")";

                string pkeyupFather = "";
                for (int i = 0; i < pKeyUpdateFather.Length; i++)
                {
                    if (pFieldsname[i].ToUpper() == pKeyUpdateFather[i].ToUpper())
                    {
                        if (pkeyupFather == "")
                        {
                            pkeyupFather = pKeyUpdateFather[i] + " = :" + pKeyUpdateFather[i];
                        }
                        else
                        {
                            pkeyupFather = pkeyupFather + " and " + pKeyUpdateFather[i] + " = :" + pKeyUpdateFather[i];
                        }
                    }
                    else
                    {
                        return false;
                    }
                }

                // Father and young keys with the same name bind to the same :name parameter, so
                // both tables are matched on one value. Example: father key {"mahh"} gives "
                // UPDATE F SET toncuoi = toncuoi + (subquery) WHERE mahh = :mahh".
                string strcm = " UPDATE " + pTableNameFather + " SET toncuoi = toncuoi + " +
                    pkeyup + " WHERE " + pkeyupFather;
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                // Every entry of pFieldsname gets a parameter, including ones the statement never
                // references; pType and pValues are read by the same index.
                for (int i = 0; i < pFieldsname.Length; i++)
                {
                    mycom.Parameters.Add(":" + pFieldsname[i], pType[i]).Value = pValues[i];
                }
                mycom.Transaction = pTrans;
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Thêm một bản ghi với fieldNames là tên các trường values là giá trị đưa vào 
        /// Có chứa UserID và RegDate là FieldName (Người thêm và ngày giờ thêm)
        /// Khi thêm một bản ghi đồng thời lưu lại dấu tích của người tạo ra nó
        /// </summary>
        /// <param name="fieldNames"> Tên các trường</param>
        /// <param name="table"> Tên bảng</param>
        /// <param name="values"> Giá trị tương ứng với tên trường</param>
        /// <param name="userID"> ID nguời dùng</param>
        /// <returns> Nếu thành công trả lại Guid tương ứng với khóa chính vừa tạo</returns>
        public Guid DBInsert(string[] fieldNames, string table, object[] values, Guid userID)
        {
            // Returns an empty Guid when the arrays differ in length or the insert does not affect
            // exactly one row. Exceptions from the insert are only written to the console.
            int result = -1;

            // Kiểm tra mảng giá trị và tên trường có bằng nhau hay không
            if (fieldNames.Length != values.Length)
                return new Guid();

            // Tạo chuỗi thêm mới StringBuilder hoặc String
            string valueNamesArr = "";
            string valuesArr = "";

            // Đưa các giá trị Field và giá trị thuộc Field của trường vào hai chuỗi
            for (int i = 0; i < fieldNames.Length; i++)
            {
                // Nếu Field là [User] và RegDate sẽ không thêm vào lệnh Insert;
                if (fieldNames[i] != "[User]" && fieldNames[i] != "RegDate")
                {
                    valueNamesArr = valueNamesArr + "[" + fieldNames[i] + "], ";
                    // Strings are quoted with embedded single quotes doubled, and Guids are quoted
                    // as their text form. Every other value is inserted as its ToString() text.
                    if (values[i].GetType() == typeof(string))
                        valuesArr = valuesArr + "N'" + values[i].ToString().Replace("'", "''") + "', ";
                    else if (values[i].GetType() == typeof(Guid))
                        valuesArr = valuesArr + "'" + values[i].ToString() + "', ";
                    else
                        valuesArr = valuesArr + values[i].ToString() + ", ";
                }
            }
            // Thêm User vào lệnh Insert
            valueNamesArr = valueNamesArr + "[User]";
            // Thêm User cụ thể vào lệnh Insert
            valuesArr = valuesArr + "'" + userID.ToString() + "'";

            // Tạo lệnh Insert
            string insertCommand = "INSERT INTO [" + table + "] (" + valueNamesArr + ") VALUES (" + valuesArr + ")";

            // Thực hiện thêm mới bản ghi
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(insertCommand, bsConn);

                result = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "\nInsert Command was: " + insertCommand);
            }

            if (result == 1)
                return DLast(table);
            else
                return new Guid();
        }
        /// <summary>
        /// Thêm một kết quả trong một bảng nguồn vào bảng đích
        /// </summary>
        /// <param name="pDich">Bảng đích</param>
        /// <param name="pNguon">Bảng nguồn</param>
        /// <param name="pField_criteria">giá trị thuộc tính trong giá trị thuộc tính của pField_criteria nằm trong criteria</param>
        /// <param name="pValue_criteria">giá trị thuộc tính của pField_criteria nằm trong criteria</param>
        /// <param name="pTrans">Chuyển dổi , thực hiện theo kết quả của chuyển đổi</param>
        /// <returns>bool</returns>
        public bool PgInsertInTo(string pDich, string pNguon, string pField_criteria, string pValue_criteria, NpgsqlTransaction pTrans)
        {
            try
            {

                string wherestr = "";
                if (pField_criteria != "")
                    wherestr = " where " + pNguon + "." + pField_criteria + "=:" + pField_criteria;
                // Columns are copied by position, so the source's giaban lands in the target's
                // giaxuat; the other columns keep their names. An empty pField_criteria copies
                // every row of pNguon.
                string strcm = " insert into " + pDich + " (mahh, giavat, giaxuat, handung, soluong, sohd, loaixn, tenmay, cachuong) " +
                       " select mahh, giavat, giaban, handung, soluong, sohd, loaixn, tenmay, cachuong from " + pNguon + wherestr;

                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                // The parameter name is the bare field name, matching the ":" + pField_criteria
                // placeholder in the WHERE clause. It is bound only when that clause exists.
                if (pField_criteria != "")
                    mycom.Parameters.Add(new NpgsqlParameter(pField_criteria, NpgsqlDbType.Varchar)).Value = pValue_criteria;
                mycom.Transaction = pTrans;
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Thêm một bản ghi với fieldNames là tên các trường hay là tên tham số được gắn kèm với ":" và values là giá trị đưa vào trong trường tương ứng
        /// </summary>
        /// <param name="values"> Giá trị tương ứng với tên trường hay là tên tham số được gắn kèm với ":" </param>
        /// <returns> Nếu thành công trả lại true ngược lại là false</returns>
        public bool PgInsert(object[] values)
        {
            try
            {
                // Returns false only on a length mismatch between values and arrField. Every other
                // failure propagates.
                if (arrField.Length != values.Length)//kiểm tra nếu không bằng nhau thì return false;
                    return false;
                string strfield = "";
                string strvalue = "";
                string strcm = "";
                for (int i = 0; i < arrField.Length; i++)
                {
                    if (i == 0)
                    {
                        strfield = arrField[i];
                        strvalue = ":" + arrField[i];
                    }
                    else
                    {
                        strfield = strfield + "," + arrField[i];
                        strvalue = strvalue + ",:" + arrField[i];
                    }
                }
                strcm = "insert into " + TableName + "(" + strfield + ") values (" + strvalue + ")";
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < arrField.Length; i++)
                {
                    mycom.Parameters.Add(":" + arrField[i], arrType[i]).Value = values[i];
                }
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Thêm một bản ghi với fieldNames là tên các trường hay là tên tham số được gắn kèm với ":" và values là giá trị đưa vào trong trường tương ứng
        /// </summary>
        /// <param name="values"> Giá trị tương ứng với tên trường hay là tên tham số được gắn kèm với ":" </param>
        /// <returns> Nếu thành công trả lại true ngược lại là false</returns>
        public bool PgInsert(string tableName, string[] fieldNames, NpgsqlDbType[] fieldTypes, object[] values)
        {
            try
            {
                // Returns false only when fieldNames and values differ in length. fieldTypes is
                // indexed alongside them without a check.
                if (fieldNames.Length != values.Length)//kiểm tra nếu không bằng nhau thì return false;
                    return false;
                string strfield = "";
                string strvalue = "";
                string strcm = "";
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    if (i == 0)
                    {
                        strfield = fieldNames[i];
                        strvalue = ":" + fieldNames[i];
                    }
                    else
                    {
                        strfield = strfield + "," + fieldNames[i];
                        strvalue = strvalue + ",:" + fieldNames[i];
                    }
                }
                strcm = "insert into " + tableName + "(" + strfield + ") values (" + strvalue + ")";
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    mycom.Parameters.Add(":" + fieldNames[i], fieldTypes[i]).Value = values[i];
                }
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Thêm một bản ghi với fieldNames là tên các trường hay là tên tham số được gắn kèm với ":" và values là giá trị đưa vào trong trường tương ứng
        /// </summary>
        /// <param name="values"> Giá trị tương ứng với tên trường hay là tên tham số được gắn kèm với ":" </param>
        /// <returns> Nếu thành công trả lại true ngược lại là false</returns>
        public bool PgInsert(string tableName, string[] fieldNames, NpgsqlDbType[] fieldTypes, object[] values, NpgsqlTransaction pTrans)
        {
            try
            {
                // No length check in this overload: fieldNames, fieldTypes and values must all be
                // the same length.
                string strfield = "";
                string strvalue = "";
                string strcm = "";
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    if (i == 0)
                    {
                        strfield = fieldNames[i];
                        strvalue = ":" + fieldNames[i];
                    }
                    else
                    {
                        strfield = strfield + "," + fieldNames[i];
                        strvalue = strvalue + ",:" + fieldNames[i];
                    }
                }
                strcm = "insert into " + tableName + "(" + strfield + ") values (" + strvalue + ");";
                NpgsqlCommand mycom = new NpgsqlCommand(strcm, bsConn);
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    // A null value is sent as DBNull, so it is stored as SQL NULL.
                    mycom.Parameters.Add(fieldNames[i], fieldTypes[i]).Value = values[i] ?? DBNull.Value;
                }
                mycom.Transaction = pTrans;
                mycom.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Xóa một bản ghi thông qua primary key của bản ghi
        /// </summary>
        /// <param name="primaryKey">Khóa chính</param>
        /// <param name="table">Tên bảng</param>
        /// <returns>Trả lại số dòng xóa được</returns>
        public int DBDelete(Guid primaryKey, string table)
        {
            int result = -1;

            if (string.IsNullOrEmpty(table))
                return result;
            string deleteCommand = "DELETE FROM [" + table + "] WHERE [" + GetKeyField(table) + "] = '" + primaryKey.ToString() + "'";
            bool opened = false;

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(deleteCommand, bsConn);

                // bsConn is opened only when it is not already open, and it is closed in finally
                // only if this call opened it. A caller's open connection and its transaction stay
                // open.
                if (bsConn.State != ConnectionState.Open)
                {
                    bsConn.Open();
                    opened = true;
                }
                result = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (opened)
                    bsConn.Close();
            }

            return result;
        }

        /// <summary>
        /// Xóa nhiều bản ghi thông qua PrimaryKeys của các bản ghi theo PrimaryKeys
        /// </summary>
        /// <param name="primaryKeys">Mảng khóa chính cần xóa</param>
        /// <param name="table">Tên bản cần xóa</param>
        /// <returns>Trả lại số dòng xóa được</returns>
        public int DBDelete(Guid[] primaryKeys, string table)
        {

            int result = -1;

            // An empty array returns -1 before the statement is built. This keeps the trailing-"
            // OR" trim from cutting into "WHERE".
            if (primaryKeys.Length < 1 || string.IsNullOrEmpty(table))
                return result;
            string keyField = GetKeyField(table);
            string deleteCommand = "DELETE FROM " + table + " WHERE";
            foreach (Guid adoi in primaryKeys)
                deleteCommand = deleteCommand + " (" + keyField + " = '" + adoi.ToString() + "') OR";

            // Drops the final " OR" (3 characters). Example: two keys give "DELETE FROM t WHERE
            // (id = 'a') OR (id = 'b')".
            deleteCommand = deleteCommand.Substring(0, deleteCommand.Length - 3);
            bool opened = false;

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(deleteCommand, bsConn);

                if (bsConn.State != ConnectionState.Open)
                {
                    bsConn.Open();
                    opened = true;
                }
                result = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (opened)
                    bsConn.Close();
            }

            return result;
        }
        /// <summary>
        /// Xóa bản ghi theo điều kiện
        /// </summary>
        /// <param name="criteria">điều kiện tham chiếu</param>
        /// <param name="table">Tên bảng</param>
        /// <returns>Trả lại số dòng xóa được</returns>
        public int DBDelete(string criteria, string table)
        {
            int result = -1;

            // An empty or null criteria returns -1, so this overload never issues a DELETE without
            // a WHERE.
            if (string.IsNullOrEmpty(criteria) || string.IsNullOrEmpty(table))
                return result;
            string deleteCommand = "DELETE FROM " + table + " WHERE " + criteria;
            bool opened = false;

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(deleteCommand, bsConn);

                if (bsConn.State != ConnectionState.Open)
                {
                    bsConn.Open();
                    opened = true;
                }
                result = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (opened)
                    bsConn.Close();
            }

            return result;
        }

        /// <summary>
        /// Xóa theo giá trị của một trường 
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="field"></param>
        /// <param name="valueDelete"></param>
        /// <returns></returns>
        public bool PgDelete(string tableName, string field, string valueDelete)
        {
            bool bResult = false;
            // Single quotes in valueDelete are doubled, and a null value is treated as "",
            // matching rows where field is the empty string. The method returns true or throws; it
            // never returns false.
            string deleteCm = "DELETE FROM " + tableName + " WHERE " + field + " = '" + (valueDelete ?? "").Replace("'", "''") + "'";

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(deleteCm, bsConn);
                myCommand.ExecuteNonQuery();
                bResult = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return bResult;
        }
        /// <summary>
        /// Xóa theo giá trị của một trường 
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="field"></param>
        /// <param name="valueDelete"></param>
        /// <returns></returns>
        public bool PgDelete(string tableName, string field, string valueDelete, NpgsqlTransaction pTrans)
        {
            bool bResult = false;
            string deleteCm = "DELETE FROM " + tableName + " WHERE " + field + " = '" + (valueDelete ?? "").Replace("'", "''") + "'";

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(deleteCm, bsConn);
                myCommand.Transaction = pTrans;
                myCommand.ExecuteNonQuery();
                bResult = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return bResult;
        }
        /// <summary>
        /// Xóa theo giá trị của một trường 
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="field"></param>
        /// <param name="valueDelete"></param>
        /// <returns></returns>
        public bool PgDelete(string tableName, string[] field, object[] valueDelete, NpgsqlTransaction pTrans)
        {
            bool bResult = false;
            string pkeyup = "";
            // All fields are ANDed. valueDelete[i] is bound to field[i], with its type inferred
            // from the value.
            for (int i = 0; i < field.Length; i++)
            {
                if (pkeyup == "")
                {
                    pkeyup = field[i] + " = :" + field[i];
                }
                else
                {
                    pkeyup = pkeyup + " and " + field[i] + " = :" + field[i];
                }
            }
            string deleteCm = "DELETE FROM " + tableName + " WHERE " + pkeyup;

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(deleteCm, bsConn);
                for (int i = 0; i < field.Length; i++)
                {
                    myCommand.Parameters.AddWithValue(field[i], valueDelete[i]);
                }
                myCommand.Transaction = pTrans;
                myCommand.ExecuteNonQuery();
                bResult = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return bResult;
        }

        /// <summary>
        /// Lấy tên trường là khóa chính trong bảng
        /// </summary>
        /// <param name="tableName">Tên bảng</param>
        /// <returns>Tên trường khóa chính</returns>
        public string GetKeyField(string tableName)
        {
            // Single quotes in tableName are doubled before embedding, and null is treated as an
            // empty name.
            return this.GetOneValue("(SELECT c.name AS COLUMN_NAME FROM sys.key_constraints AS k INNER JOIN sys.tables AS t ON t.object_id = k.parent_object_id INNER JOIN sys.index_columns AS ic ON ic.object_id = t.object_id AND ic.index_id = k.unique_index_id INNER JOIN sys.columns AS c ON c.object_id = t.object_id AND c.column_id = ic.column_id WHERE (t.name = N'" + (tableName ?? "").Replace("'", "''") + "'))", "COLUMN_NAME").ToString();
        }

        public ArrayList ExecuteReaderQuery(string commandText)
        {
            ArrayList result = new ArrayList();
            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(commandText, bsConn);

                // Opens bsConn unconditionally, so the connection must be closed on entry. If Open
                // throws, the error is logged and an empty list is returned. CloseConnection
                // closes bsConn again when the reader closes.
                bsConn.Open();

                NpgsqlDataReader PgapterReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                while (PgapterReader.Read())
                {
                    // Each row becomes column name to ToString() text, and DBNull becomes "". A
                    // duplicate column name makes Add throw; the error is logged and the rows read
                    // so far are returned.
                    Dictionary<string, string> objResult = new Dictionary<string, string>(PgapterReader.FieldCount);
                    for (int i = 0; i < PgapterReader.FieldCount; i++)
                        objResult.Add(PgapterReader.GetName(i), PgapterReader[i].ToString());
                    result.Add(objResult);
                }
                PgapterReader.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }

        public int ExecuteNonReader(string commandText)
        {
            int result = -1;
            // An empty or null command returns -1 without touching the connection.
            if (string.IsNullOrEmpty(commandText))
                return result;
            bool opened = false;

            try
            {
                NpgsqlCommand myCommand = new NpgsqlCommand(commandText, bsConn);

                // Opens bsConn only if needed and closes it only if this call opened it, so a
                // caller's open connection is left as it was.
                if (bsConn.State != ConnectionState.Open)
                {
                    bsConn.Open();
                    opened = true;
                }
                result = myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (opened)
                    bsConn.Close();
            }

            return result;
        }

    }
}
