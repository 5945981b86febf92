/*
 * Runs plain SQL text against the database that WebConfigINI names for its WebOrderConnection
 * section. Each call opens a fresh connection through SQLConnection.open and disposes it when the
 * call ends. No parameters are supported, so the query text is sent as given.
 */
using System;
using System.Data;
using System.Data.SqlClient;

/// <summary>Runs SQL on the WebOrderConnection of WebConfig.ini.</summary>
public static class QueryExecuteObject
{
    public static Object ExecuteScalar(String query)
    {
        using (SqlConnection con = SQLConnection.open(WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection)))
        using (SqlCommand cmd = new SqlCommand(query, con))
        {
            Object value = cmd.ExecuteScalar();
            // A query with no rows already gives null, and SQL NULL is turned into null too, so
            // callers need to test only for null.
            return value == DBNull.Value ? null : value;
        }
    }

    public static DataTable dataTable(String query)
    {
        DataTable dt = new DataTable();
        using (SqlConnection con = SQLConnection.open(WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection)))
        using (SqlDataAdapter adapter = new SqlDataAdapter(query, con))
        {
            adapter.Fill(dt);
        }
        return dt;
    }
}

public static class SQLConnection
{
    public static SqlConnection open(String connectionString)
    {
        SqlConnection con = new SqlConnection(connectionString);
        con.Open();
        return con;
    }

    public static void close(SqlConnection con)
    {
        if (con != null)
        {
            con.Close();
        }
    }
}
