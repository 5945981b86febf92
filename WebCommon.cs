/*
 * Holds web order settings as static fields whose defaults stay in force until setConfigVariable
 * reads the configuration table. It also holds cookie names and a JSON-to-DataTable helper. The
 * settings are shared by every request in the process.
 */
using System;
using System.Data;
using Newtonsoft.Json;

public static class WebCommon
{
    public static String companyids = "1";
    public static int AllowExpiryDaysSA = 0;
    public static int WODontAllowdExpiryItem = 0;
    public static int maxItemAllowed = 0;

    public enum orderStatusLevel
    {
        none = 0,
        Open = 1,
        generationSuccess = 2,
        generationFiled = 3
    }

    /// <summary>Reads the web order settings of the configuration table, on the connection that WebConfig.ini names.</summary>
    public static void setConfigVariable()
    {
        Object companies = QueryExecuteObject.ExecuteScalar("select conf_company_id from configuration where conf_name='WOCompanyid' and conf_role_id=1");
        // A missing or blank company list falls back to "1", the same as the field's starting
        // value.
        companyids = companies == null || companies.ToString().Trim().Equals("") ? "1" : companies.ToString();
        DataTable dt = QueryExecuteObject.dataTable("select conf_name, conf_value from configuration where conf_name in ('AllowExpiryDaysSA','WODontAllowdExpiryItem','maxItemAllowed')");
        AllowExpiryDaysSA = setting(dt, "AllowExpiryDaysSA");
        WODontAllowdExpiryItem = setting(dt, "WODontAllowdExpiryItem");
        maxItemAllowed = setting(dt, "maxItemAllowed");
    }

    public static DataTable jsonToDataTable(String json)
    {
        return JsonConvert.DeserializeObject<DataTable>(json);
    }

    /// <summary>
    /// Returns 0 when name is absent. Names match without regard to case, and a later matching row
    /// overrides an earlier one. A value that isn't an integer gives 0, because TryParse sets value
    /// to 0 on failure.
    /// </summary>
    private static int setting(DataTable dt, String name)
    {
        int value = 0;
        foreach (DataRow dr in dt.Rows)
        {
            if (dr["conf_name"].ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(dr["conf_value"].ToString(), out value);
            }
        }
        return value;
    }
}

public static class cookiesNameSetting
{
    public static readonly String SessionValue = "WOSession";
    public static readonly String cookieName = "WOCart";
    public static readonly String placedOrderStatusCookieName = "WOOrderStatus";
}
