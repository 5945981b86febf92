/*
 * Appends timestamped text entries to InfoLog.txt and ErrorLog.txt under the application's Log
 * folder. Both writers ask logFileAppend first, which starts a file over once it passes 5 MB, so
 * each log stays bounded.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;

public static class Log
{
    #region public

    /// <summary>
    /// Returns false, meaning overwrite, only when the size in whole megabytes exceeds 5; the
    /// divisions are on long values, so 6,291,455 bytes gives 5 and appends while 6,291,456 bytes
    /// gives 6 and overwrites.
    /// </summary>
    public static Boolean logFileAppend(String logFile)
    {
        try
        {
            FileInfo fi = new FileInfo(logFile);
            double fileSize = fi.Length / 1024 / 1024;
            if (fileSize > 5)
            {
                return false;
            }
            return true;
        }
        catch
        {
            // Any failure to read the size, such as a missing file, means append; StreamWriter
            // then creates the file.
            return true;
        }
    }

    /// <summary>
    /// Unlike writeLog, this has no catch, so a missing Log folder or a locked file throws to the
    /// caller.
    /// </summary>
    public static void writeInformation(String info)
    {
        String logFile = "Log/InfoLog.txt";
        logFile = Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, logFile);
        Boolean writeAppend = logFileAppend(logFile);

        using (StreamWriter streamWriter = new StreamWriter(logFile, writeAppend))
        {
            streamWriter.WriteLine("********** {0} **********", DateTime.Now);
            streamWriter.Write("Information : ");
            streamWriter.WriteLine(info);
            streamWriter.Close();
        }
    }

    /// <summary>
    /// Swallows every exception, including a null exc, so logging never throws to the caller; the
    /// inner exception's details are written before the outer one's.
    /// </summary>
    public static void writeLog(Exception exc)
    {
        try
        {
            String logFile = "Log/ErrorLog.txt";
            logFile = Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, logFile);
            Boolean writeAppend = logFileAppend(logFile);
            using (StreamWriter streamWriter = new StreamWriter(logFile, writeAppend))
            {
                streamWriter.WriteLine("********** {0} **********", DateTime.Now);
                if (exc.InnerException != null)
                {
                    streamWriter.Write("Inner Exception Type: ");
                    streamWriter.WriteLine(exc.InnerException.GetType().ToString());
                    streamWriter.Write("Inner Exception: ");
                    streamWriter.WriteLine(exc.InnerException.Message);
                    streamWriter.Write("Inner Source: ");
                    streamWriter.WriteLine(exc.InnerException.Source);
                    if (exc.InnerException.StackTrace != null)
                    {
                        streamWriter.WriteLine("Inner Stack Trace: ");
                        streamWriter.WriteLine(exc.InnerException.StackTrace);
                    }
                }
                streamWriter.Write("Exception Type: ");
                streamWriter.WriteLine(exc.GetType().ToString());
                streamWriter.WriteLine("Exception: " + exc.Message);
                if (exc.StackTrace != null)
                {
                    streamWriter.WriteLine("Stack Trace: ");
                    streamWriter.WriteLine(exc.StackTrace);
                    streamWriter.WriteLine();
                }
                streamWriter.Close();
            }
        }
        catch { }  
    }
    #endregion

}
