/*
 * Runs SQL text over one shared Npgsql connection. It can fill a DataTable, read the first cell as
 * a string, or execute statements either in a transaction it begins and ends itself or in one the
 * caller passes in. Overloads that take a class name, a method name and that method's arguments go
 * through SetPARA. SetPARA finds the method by reflection and binds each :name placeholder to the
 * argument at the position of the same-named parameter. The connection, the last GetString command
 * and the last self-managed transaction sit in static fields shared by all callers.
 */
using Npgsql;
using LibraryApp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Text.RegularExpressions;
using NpgsqlTypes;

namespace HosFees.DataAccess
{
    public static class Postgres
    {
        /// <summary>
        /// Captured once when the class is first initialized. If ClsConnection.conn is later
        /// assigned a different connection, this field still refers to the first one.
        /// </summary>
        private static NpgsqlConnection conn = ClsConnection.conn;
        /// <summary>
        /// Only the GetString overloads assign this field; the other helpers declare a local cmd
        /// that hides it.
        /// </summary>
        private static NpgsqlCommand cmd;
        /// <summary>
        /// Each ExecuteSQL overload that manages its own transaction overwrites this field. The
        /// overloads that take a transaction argument use that argument instead.
        /// </summary>
        private static NpgsqlTransaction trans;

        private static string ImageToBase64String(Image image)
        {
            if (image == null)
                return string.Empty;
            else
            {
                using (var stream = new MemoryStream())
                {
                    // Saves in the image's own RawFormat, so a JPEG is stored as JPEG bytes rather
                    // than re-encoded; in-memory bitmaps have no encoder and are saved as PNG.
                    image.Save(stream, image.RawFormat.Guid == ImageFormat.MemoryBmp.Guid ? ImageFormat.Png : image.RawFormat);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }
        private static Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {
            // The namespace match is exact and case-sensitive. Types in the global namespace have
            // a null Namespace, so they never match a non-null name.
            return assembly.GetTypes().Where(t => String.Equals(t.Namespace, nameSpace, StringComparison.Ordinal)).ToArray();
        }

        #region GetDataTable
        public static DataTable GetDataTable(string sSQL)
        {

            DataTable dt = new DataTable();
            NpgsqlDataAdapter da = new NpgsqlDataAdapter();

            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
            try
            {
                da.SelectCommand = cmd;
                // Fill opens the connection itself if it is closed and closes it again afterwards.
                // The ExecuteScalar and BeginTransaction helpers, by contrast, need it already
                // open.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        public static DataTable GetDataTable(string sSQL, string pClassName, string pMethodsName, params object[] parameters)
        {

            DataTable dt = new DataTable();
            NpgsqlDataAdapter da = new NpgsqlDataAdapter();

            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
            SetPARA(cmd, pClassName, pMethodsName, parameters);
            try
            {
                da.SelectCommand = cmd;
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return dt;
        }
        #endregion
        #region GetString
        public static string GetString(string sSQL)
        {
            try
            {
                cmd = new NpgsqlCommand(sSQL, conn);
                // ExecuteScalar returns the first column of the first row. No rows gives null,
                // which becomes "" here. An SQL NULL gives DBNull, whose ToString is also "", so
                // the caller cannot tell those two cases apart.
                return cmd.ExecuteScalar()?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static string GetString(string sSQL, string pClassName, string pMethodsName, params object[] parameters)
        {
            try
            {
                cmd = new NpgsqlCommand(sSQL, conn);
                SetPARA(cmd, pClassName, pMethodsName, parameters);
                return cmd.ExecuteScalar()?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region ExecuteSQL
        public static void ExecuteSQL(string sSQL)
        {
            // PostgreSQL refuses CREATE DATABASE inside a transaction block, so that text runs on
            // its own. The test is a case-sensitive substring match, so only the upper-case
            // spelling takes this branch.
            if (sSQL.Contains("CREATE DATABASE"))
            {
                NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                // The commit happens only if the statement succeeds; on failure the rollback
                // undoes it and the exception is rethrown.
                trans = conn.BeginTransaction();
                NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
                cmd.Transaction = trans;
                try
                {
                    cmd.ExecuteNonQuery();
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }
            }

        }
        public static void ExecuteSQL(string sSQL, string pClassName, string pMethodsName, params object[] parameters)
        {
            trans = conn.BeginTransaction();
            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
            cmd.Transaction = trans;
            try
            {
                // Binding happens inside the try, so a reflection or binding error also rolls the
                // transaction back.
                SetPARA(cmd, pClassName, pMethodsName, parameters);
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
        }
        /// <summary>
        /// Uses the caller's transaction and never commits or rolls it back, so the caller must end
        /// it. After a failure here, PostgreSQL rejects further commands in that transaction until
        /// the caller rolls it back.
        /// </summary>
        public static void ExecuteSQL(string sSQL, string pClassName, string pMethodsName, NpgsqlTransaction trans, params object[] parameters)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
            SetPARA(cmd, pClassName, pMethodsName, parameters);
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static void ExecuteSQL(string sSQL, NpgsqlTransaction trans)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sSQL, conn);
            cmd.Transaction = trans;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        /// <summary>
        /// The class is looked up as a namespace first. Only a type in the namespace pClassName
        /// whose own name is also pClassName (ignoring case) is used, for example class Foo inside
        /// namespace Foo. Values in parameters are picked by the matched method parameter's
        /// position, so they must follow the method's declared order.
        /// </summary>
        public static void SetPARA(NpgsqlCommand pCMD, string pClassName, string pMethodsName, params object[] parameters)
        {

            Type[] types = GetTypesInNamespace(Assembly.GetExecutingAssembly(), "");
            Assembly[] mAssembly = AppDomain.CurrentDomain.GetAssemblies();
            // The search stops at the first loaded assembly with any type in that namespace. If no
            // assembly has one, types ends up empty, and no parameters are added without any error
            // raised here.
            foreach (Assembly asm in mAssembly)
            {
                types = GetTypesInNamespace(asm, pClassName);
                if (types.Length > 0)
                    break;
            }
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i].Name.ToUpper() == pClassName.ToUpper())
                {
                    // GetMethod(string) finds only public methods and throws if the name is
                    // overloaded. A missing method gives null, and the GetParameters call then
                    // fails.
                    ParameterInfo[] par = types[i].GetMethod(pMethodsName).GetParameters();
                    // Replacing :: first stops PostgreSQL casts from being read as placeholders,
                    // and the space added before ; and , ends a name there. Only this local copy
                    // is changed, not CommandText. Example: "WHERE id = :pid AND d::date = :pday;"
                    // splits into "WHERE id = ", "pid AND d_date = " and "pday ;", which yields
                    // the names pid and pday.
                    string[] lst = pCMD.CommandText.Replace("::", "_").Replace(";", " ;").Replace(",", " ,")
                                                   .Split(new char[] { ':' });
                    Hashtable lspara = new Hashtable();
                    foreach (ParameterInfo para in par)
                    {
                        if (!lspara.ContainsKey(para.Name))
                            lspara.Add(para.Name.ToUpper(), para.Position);
                    }
                    if (lst != null)
                    {
                        string pname = "";
                        for (int j = 0; j < lst.Length; j++)
                        {

                            // The name ends at the first whitespace; commas and closing parentheses are
                            // stripped, and any leading non-alphanumeric characters are dropped.
                            int sep = lst[j].IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
                            if (sep >= 0)
                                pname = lst[j].Remove(sep);
                            else
                                pname = lst[j];
                            pname = pname.Replace(",", "");
                            pname = pname.Replace(")", "");
                            pname = Regex.Replace(pname, "^[^A-Za-z0-9]*", "");

                            if (lspara.ContainsKey(pname.ToUpper()))
                            {
                                int position = Convert.ToInt32(lspara[pname.ToUpper()]);
                                // The type is chosen from the runtime value; a null argument
                                // is sent as an untyped database null.
                                if (parameters[position] == null)
                                {
                                    pCMD.Parameters.Add(new NpgsqlParameter(pname, DBNull.Value));
                                    continue;
                                }
                                // The database type follows the runtime value's type: a string
                                // becomes varchar, a DateTime becomes date (so its time of day is
                                // not kept), and a Bitmap becomes its base64 text. Any other type,
                                // such as int or decimal, is sent as numeric.
                                switch (parameters[position].GetType().Name.ToUpper())
                                {
                                    case "BITMAP":
                                        pCMD.Parameters.Add(new NpgsqlParameter(pname, NpgsqlDbType.Varchar)).Value = ImageToBase64String((Image)parameters[position]);
                                        break;
                                    case "IMAGE":
                                        pCMD.Parameters.Add(new NpgsqlParameter(pname, NpgsqlDbType.Varchar)).Value = ImageToBase64String((Image)parameters[position]);
                                        break;
                                    case "DATETIME":
                                        pCMD.Parameters.Add(new NpgsqlParameter(pname, NpgsqlDbType.Date)).Value = (DateTime)parameters[position];
                                        break;
                                    case "STRING":
                                        pCMD.Parameters.Add(new NpgsqlParameter(pname, NpgsqlDbType.Varchar)).Value = (string)parameters[position];
                                        break;
                                    default:
                                        pCMD.Parameters.Add(new NpgsqlParameter(pname, NpgsqlDbType.Numeric)).Value = parameters[position];
                                        break;
                                }
                            }
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// THỜI GIAN HỆ THỐNG
        /// </summary>
        public static DateTime DATESYS
        {
            get
            {
                // Each read runs a query, so the value comes from the server clock. Inside an open
                // transaction, PostgreSQL returns that transaction's start time.
                NpgsqlCommand cmd = new NpgsqlCommand("select CURRENT_TIMESTAMP", conn);
                return Convert.ToDateTime(cmd.ExecuteScalar());
            }
        }

    }
}
