/*
 * Exposes fixed application version, database version and release date as read-only static
 * strings.
 */
using System;
using System.Web;

public class About
{
    public About()
    {
    }
    public readonly static string Version = "5000.00";
    public readonly static string DatabaseVersion = "3002.00";
    public readonly static string ReleaseDate = "08-01-2019";
}
