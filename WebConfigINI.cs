/*
 * Builds SQL Server connection strings and reads settings from WebConfig.ini, which sits in the
 * folder above the web application. The path property derives that folder; DatabaseConnetion and
 * value open the file through IniParser on every call, map the SectionName and SettingName enums
 * to the file's section and key names, and return plain strings. checkWebConfigINI combines the
 * file check with a test open of the connection for callers that need a status message.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;

public static class WebConfigINI
{
    private static String _path = "";
    /// <summary>
    /// Parent of the application's physical folder, computed whenever _path is empty. Example:
    /// "C:\inetpub\WebOrder\" splits into C:, inetpub, WebOrder and an empty item; empties are
    /// dropped, the last part is removed and the rest is joined as "C:\inetpub". A leading "/" is
    /// put back for paths that start with one.
    /// </summary>
    public static String path
    {
        get
        {
            String returnValue = _path;
            if (returnValue.Trim().Equals(""))
            {
                String tempPath = HostingEnvironment.ApplicationPhysicalPath;
                String[] Arrpath = tempPath.Split('\\', '/');
                Arrpath = Arrpath.Where(item => item != string.Empty).ToArray();
                Arrpath = Arrpath.Take(Arrpath.Count() - 1).ToArray();
                foreach (string s in Arrpath)
                {
                    if (returnValue.Trim().Length > 0)
                    {
                        returnValue = returnValue + Path.DirectorySeparatorChar;
                    }
                    returnValue = returnValue + s;
                }
                if (tempPath.StartsWith("/"))
                {
                    returnValue = "/" + returnValue;
                }
            }
            return returnValue;
        }
    }

    /// <summary>
    /// Returns true only when the ini file exists, a connection string can be built, and a
    /// connection opens and closes. ConnectionError is set true just before opening, so it stays
    /// true only when opening or closing throws; an incomplete ini section returns false with empty
    /// Title and Content.
    /// </summary>
    public static Boolean checkWebConfigINI(SectionName sectionName, out String Title, out String Content, out Boolean ConnectionError)
    {
        Boolean ReturnValue = true;
        Title = "";
        Content = "";
        ConnectionError = false;
        try
        {
            if (!System.IO.File.Exists(path + "\\WebConfig.ini"))
            {
                Title = "Database Connection Checking";
                Content = "Config File Missing.";
                ReturnValue = false;
                return ReturnValue;
            }

            String constr = DatabaseConnetion(sectionName);
            if (constr.Trim().Equals(""))
            {
                ReturnValue = false;
                return ReturnValue;
            }
            ConnectionError = true;
            SqlConnection con = SQLConnection.open(constr);
            SQLConnection.close(con);
            ConnectionError = false;
        }
        catch (Exception ex)
        {
            Title = "Database Connection Error";
            Content = ex.Message;
            ReturnValue = false;
        }
        return ReturnValue;
    }

    /// <summary>
    /// Only WebReportConnection reads the WRConnection section; every other SectionName reads
    /// WOConnection. Server, Database, UserId and Password are required, and a blank one makes the
    /// method return an empty string.
    /// </summary>
    public static String DatabaseConnetion(SectionName sectionName)
    {
        string sectionStr = "WOConnection";
        if (sectionName.Equals(SectionName.WebReportConnection))
        {
            sectionStr = "WRConnection";
        }

        IniParser ini = new IniParser(path + "\\WebConfig.ini");

        string dataSource = ini.GetSetting(sectionStr, "Server");
        dataSource = dataSource == null ? "" : dataSource;
        if (dataSource.Trim().Equals(""))
        {
            return "";
        }

        string instance = ini.GetSetting(sectionStr, "Instance");
        instance = instance == null ? "" : instance;

        string port = ini.GetSetting(sectionStr, "Port");
        port = port == null ? "" : port;
        // A port of "0" counts as no port.
        port = port.Equals("0") ? "" : port;

        string initialCatalog = ini.GetSetting(sectionStr, "Database");
        initialCatalog = initialCatalog == null ? "" : initialCatalog;
        if (initialCatalog.Trim().Equals(""))
        {
            return "";
        }

        string userId = ini.GetSetting(sectionStr, "UserId");
        // UserId and Password are stored encrypted and pass through CryptoGraphy.DecryptText
        // before use.
        userId = CryptoGraphy.DecryptText(userId);
        userId = userId == null ? "" : userId;
        if (userId.Trim().Equals(""))
        {
            return "";
        }

        string password = ini.GetSetting(sectionStr, "Password");
        password = CryptoGraphy.DecryptText(password);
        password = password == null ? "" : password;
        if (password.Trim().Equals(""))
        {
            return "";
        }

        int connectionTimeOut = 0;
        string connectionTimeOutStr = ini.GetSetting(sectionStr, "ConnectionTimeOut");
        // A missing or non-numeric timeout leaves 0, so the builder's default timeout stays.
        Int32.TryParse(connectionTimeOutStr, out connectionTimeOut);
        SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
        // Example: Server db1, Instance SQLEXPRESS and Port 1433 give "db1\SQLEXPRESS,1433"; with
        // no instance or port, just "db1".
        connectionBuilder.DataSource = dataSource + (instance.Trim().Equals("") ? "" : "\\" + instance) + (port.Trim().Equals("") ? "" : "," + port);
        connectionBuilder.InitialCatalog = initialCatalog;
        connectionBuilder.UserID = userId;
        connectionBuilder.Password = password;
        if (connectionTimeOut > 0)
        {
            connectionBuilder.ConnectTimeout = connectionTimeOut;
        }
        connectionBuilder.ApplicationName = "EntityFramework";
        connectionBuilder.MultipleActiveResultSets = true;
        return connectionBuilder.ConnectionString;
    }

    /// <summary>
    /// Builds the same format from explicit values without checks; Instance and Port must not be
    /// null because they are trimmed.
    /// </summary>
    public static String DatabaseConnetion(String Server, String Instance, String Port, String Database, String UserId, String Password, int ConnectionTimeOut)
    {
        SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder();
        connectionBuilder.DataSource = Server + (Instance.Trim().Equals("") ? "" : "\\" + Instance) + (Port.Trim().Equals("") ? "" : "," + Port);
        connectionBuilder.InitialCatalog = Database;
        connectionBuilder.UserID = UserId;
        connectionBuilder.Password = Password;
        if (ConnectionTimeOut > 0)
        {
            connectionBuilder.ConnectTimeout = ConnectionTimeOut;
        }
        connectionBuilder.ApplicationName = "EntityFramework";
        connectionBuilder.MultipleActiveResultSets = true;
        return connectionBuilder.ConnectionString;
    }

    /// <summary>
    /// Only WebReportConfig and GeneralConfig change the section; every other SectionName reads
    /// WOConfig. A SettingName with no branch leaves the key as an empty string.
    /// </summary>
    public static String value(SectionName sectionName, SettingName settingName)
    {
        String sectionStr = "WOConfig";
        String settingStr = "";

        IniParser ini = new IniParser(path + "\\WebConfig.ini");
        if (sectionName.Equals(SectionName.WebReportConfig))
        {
            sectionStr = "WRConfig";
        }
        if (sectionName.Equals(SectionName.GeneralConfig))
        {
            sectionStr = "GeneralConfig";
        }
        if (settingName.Equals(SettingName.CrmUrl))
        {
            settingStr = "CrmUrl";
        }
        else if (settingName.Equals(SettingName.DBVersion))
        {
            settingStr = "DBVersion";
        }
        else if (settingName.Equals(SettingName.AppVersion))
        {
            settingStr = "AppVersion";
        }
        else if (settingName.Equals(SettingName.Maintenance))
        {
            settingStr = "Maintenance";
        }
        else if (settingName.Equals(SettingName.MaintenanceContent))
        {
            settingStr = "MaintenanceContent";
        }
        else if (settingName.Equals(SettingName.MaintenanceTitle))
        {
            settingStr = "MaintenanceTitle";
        }
        else if (settingName.Equals(SettingName.MaintenanceFooter))
        {
            settingStr = "MaintenanceFooter";
        }
        else if (settingName.Equals(SettingName.WriteLogDataCollection))
        {
            settingStr = "WriteLogDataCollection";
        }
        else if (settingName.Equals(SettingName.DataSyncMaxRows))
        {
            settingStr = "DataSyncMaxRows";
        }

        String returnvalue = ini.GetSetting(sectionStr, settingStr);
        // DataSyncMaxRows gets a default: null, blank or "0" become "2000", and any other text,
        // such as "500", is returned as it is.
        if (settingName.Equals(SettingName.DataSyncMaxRows))
        {
            returnvalue = (((returnvalue ?? "").Trim().Equals("") ? "0" : returnvalue).Equals("0")) ? "2000" : returnvalue;
        }
        return returnvalue;
    }
    /// <summary>
    /// WebOrderAbout and WebReportAbout have no branch in the shown methods, so value reads
    /// WOConfig and DatabaseConnetion reads WOConnection for them.
    /// </summary>
    public enum SectionName
    {
        WebOrderConnection = 1,
        WebReportConnection = 2,
        GeneralConfig = 3,
        WebOrderAbout = 4,
        WebReportAbout = 5,
        WebOrderConfig = 6,
        WebReportConfig = 7
    }
    public enum SettingName
    {
        CrmUrl = 0,
        DBVersion = 1,
        AppVersion = 2,
        Maintenance = 3,
        MaintenanceContent = 4,
        MaintenanceTitle = 5,
        MaintenanceFooter = 6,
        WriteLogDataCollection = 7,
        DataSyncMaxRows = 8
    }
}
