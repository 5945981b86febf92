// Stand-in for a service pack that the download site (CrmUrl) offers: it only leaves a mark of its
// run, WOServicePack.log, in the folder it was started in.
using System;
using System.IO;

public static class Program
{
    public static void Main()
    {
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "WOServicePack.log"), "Service pack applied " + DateTime.Now.ToString("s") + Environment.NewLine);
    }
}
