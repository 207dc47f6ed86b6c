// Replacement for the maker's OTH.Adapter.NpgsqlHelper and CreateParameters: run a statement inside the
// caller's transaction with parameters built from a (name, value) table.
using System;
using System.Data;
using Npgsql;

namespace OTH.Adapter
{
    public static class NpgsqlHelper
    {
        /// <summary>Runs the command on the transaction's connection and returns the rows affected; the caller commits.</summary>
        public static int ExecuteNonQuery(NpgsqlTransaction trans, CommandType commandType, string commandText, params NpgsqlParameter[] parameters)
        {
            using (NpgsqlCommand cmd = new NpgsqlCommand(commandText, trans.Connection, trans))
            {
                cmd.CommandType = commandType;
                if (parameters != null) cmd.Parameters.AddRange(parameters);
                return cmd.ExecuteNonQuery();
            }
        }
    }

    public static class CreateParameters
    {
        /// <summary>One parameter per row of val: { name, value }; a null value is sent as a database null.</summary>
        public static NpgsqlParameter[] ParamArray(object[,] val)
        {
            int n = val.GetLength(0);
            NpgsqlParameter[] result = new NpgsqlParameter[n];
            for (int i = 0; i < n; i++)
                result[i] = new NpgsqlParameter(Convert.ToString(val[i, 0]), val[i, 1] ?? DBNull.Value);
            return result;
        }
    }
}
