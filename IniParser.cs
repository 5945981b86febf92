using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Reads an ini file of [Section] and Key=Value lines; names are case-insensitive.</summary>
public class IniParser
{
    private readonly Dictionary<String, String> settings = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

    public IniParser(String iniPath)
    {
        String section = "";
        foreach (String rawLine in File.ReadAllLines(iniPath))
        {
            String line = rawLine.Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
            }
            else if (line.Contains("=") && !line.StartsWith(";"))
            {
                int split = line.IndexOf('=');
                settings[section + "\\" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }
    }

    /// <summary>The value of a key, or null when the section or key is missing.</summary>
    public String GetSetting(String sectionName, String settingName)
    {
        String value;
        return settings.TryGetValue(sectionName + "\\" + settingName, out value) ? value : null;
    }
}
