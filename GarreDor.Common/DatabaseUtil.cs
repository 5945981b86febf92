/*
 * Gives the rest of GarreDor.Common one place to run parameterized SQL Server commands against the
 * connection string held in the static GlobalVariables, which must be set before any call. Command
 * builds every SqlCommand from a list of KeyValuePair name/value pairs. GetValue reads one scalar,
 * Fill loads a DataSet for both query text and stored procedures, and ExecuteStatement runs
 * writes. Each call opens and disposes its own connection, so no connection or transaction is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace GarreDor.Common
{
    /// <summary>
    /// Process-wide values read by every DatabaseUtil and SaveData call; changing TranYear changes
    /// the year that new headers and bill numbers are counted under.
    /// </summary>
    public static class GlobalVariables
    {
        public static String ConnectionString = "";
        public static int companyCode = 0;
        public static String TranYear = "";
    }

    /// <summary>
    /// A parameter for Command: name carries the SQL parameter name including its @ sign, and a
    /// null value is sent as DBNull.
    /// </summary>
    public class KeyValuePair
    {
        public KeyValuePair(String name, Object value)
        {
            this.name = name;
            this.value = value;
        }
        public String name { get; set; }
        public Object value { get; set; }
    }

    /// <summary>
    /// Runs SQL on GlobalVariables.ConnectionString. With throwError false a failure is swallowed
    /// and the caller gets the default value (or null).
    /// </summary>
    public class DatabaseUtil
    {
        public Object GetValue(String query, Object defaultValue, Boolean throwError)
        {
            return GetValue(query, defaultValue, throwError, null);
        }

        public Object GetValue(String query, Object defaultValue, Boolean throwError, List<KeyValuePair> parameters)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(GlobalVariables.ConnectionString))
                using (SqlCommand cmd = Command(query, CommandType.Text, parameters, con))
                {
                    con.Open();
                    Object value = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when the query returns no rows and DBNull when the
                    // first cell is SQL NULL; both fall back to defaultValue.
                    return value == null || value == DBNull.Value ? defaultValue : value;
                }
            }
            catch
            {
                if (throwError)
                {
                    throw;
                }
                return defaultValue;
            }
        }

        public DataSet ExecuteDataSetProcedure(String procedureName, List<KeyValuePair> parameters, Boolean throwError)
        {
            return Fill(procedureName, CommandType.StoredProcedure, parameters, throwError);
        }

        public DataTable ExecuteQuery(String query, Boolean throwError)
        {
            DataSet ds = Fill(query, CommandType.Text, null, throwError);
            // An empty DataSet, from a swallowed failure or from a command that returns no result
            // set, gives null rather than an empty table.
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        public int ExecuteStatement(String statement)
        {
            return ExecuteStatement(statement, null);
        }

        /// <summary>
        /// There is no catch here, so a failure always reaches the caller; the result is the
        /// affected row count from ExecuteNonQuery.
        /// </summary>
        public int ExecuteStatement(String statement, List<KeyValuePair> parameters)
        {
            using (SqlConnection con = new SqlConnection(GlobalVariables.ConnectionString))
            using (SqlCommand cmd = Command(statement, CommandType.Text, parameters, con))
            {
                con.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        private static DataSet Fill(String commandText, CommandType type, List<KeyValuePair> parameters, Boolean throwError)
        {
            DataSet ds = new DataSet();
            try
            {
                using (SqlConnection con = new SqlConnection(GlobalVariables.ConnectionString))
                using (SqlDataAdapter adapter = new SqlDataAdapter(Command(commandText, type, parameters, con)))
                {
                    // Fill opens the closed connection itself and closes it again afterwards, so
                    // no explicit Open is needed here.
                    adapter.Fill(ds);
                }
            }
            catch
            {
                if (throwError)
                {
                    throw;
                }
            }
            return ds;
        }

        private static SqlCommand Command(String commandText, CommandType type, List<KeyValuePair> parameters, SqlConnection con)
        {
            SqlCommand cmd = new SqlCommand(commandText, con);
            cmd.CommandType = type;
            if (parameters != null)
            {
                foreach (KeyValuePair parameter in parameters)
                {
                    cmd.Parameters.AddWithValue(parameter.name, parameter.value ?? DBNull.Value);
                }
            }
            return cmd;
        }
    }
}
