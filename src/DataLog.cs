using System;
using System.IO;

public class DataLog
{
    private static readonly object logLock = new object();
    public string strPrefix = "";

    /// <summary>
    /// Appends the line to the day's log file of strPrefix under LogPath, for example
    /// Logs/Success_20260801.txt.
    /// </summary>
    public void GeneralLog(string strLog)
    {
        lock (logLock)
        {
            Directory.CreateDirectory(Util.getApp("LogPath"));
            File.AppendAllText(Path.Combine(Util.getApp("LogPath"), strPrefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), strLog + Environment.NewLine);
        }
    }
}
