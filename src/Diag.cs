/*
 * Appends timestamped lines to a per-day UTF-8 log under the user's application data folder, and
 * turns an exception and its inner exceptions into one entry. The path is built once, on first
 * use, and kept for the rest of the process, so the date in the file name is the date of that
 * first use. Writes are serialized by one lock, and the first write also deletes week-old logs.
 * Every I/O failure is swallowed, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace FilterLab;

/// <summary>
/// 诊断日志 —— 启动失败时留一份可读记录。
/// 日志写到 %AppData%\FilterLab\logs\filterlab-日期.log。
/// </summary>
internal static class Diag
{
    private static readonly object Gate = new object();
    /// <summary>
    /// No byte order mark is written, so the log holds plain UTF-8 text.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

    private static string _logPath;
    /// <summary>
    /// Set by the first cleanup so the directory scan runs at most once per process.
    /// </summary>
    private static bool _cleaned;

    public static string LogPath => _logPath ?? (_logPath = BuildLogPath());

    private static string BuildLogPath()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FilterLab", "logs");
        // A failure here is ignored because Write creates the directory again before each append.
        try { Directory.CreateDirectory(dir); } catch { }
        return Path.Combine(dir, "filterlab-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
    }

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                string dir = Path.GetDirectoryName(LogPath);
                Directory.CreateDirectory(dir);
                CleanupOldLogs(dir);
                File.AppendAllText(LogPath,
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine,
                    Utf8NoBom);
            }
        }
        catch { }
    }

    public static void WriteException(string context, Exception ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine(context);
        int depth = 0;
        Exception current = ex;
        // At most ten levels of the chain are logged, and only the outermost gets a stack trace;
        // an exception with one inner exception yields [0] with a trace and [1] without.
        while (current != null && depth < 10)
        {
            sb.AppendLine("  [" + depth + "] " + current.GetType().FullName);
            sb.AppendLine("      Message: " + current.Message);
            if (depth == 0) sb.AppendLine("      StackTrace: " + current.StackTrace);
            current = current.InnerException;
            depth++;
        }
        Write(sb.ToString());
    }

    private static void CleanupOldLogs(string dir)
    {
        if (_cleaned) return;
        _cleaned = true;
        try
        {
            // Age comes from the last write time, not the name; a log last written eight days ago
            // is deleted, and files outside the filterlab-*.log pattern are kept.
            DateTime cutoff = DateTime.Now.AddDays(-7);
            foreach (string f in Directory.GetFiles(dir, "filterlab-*.log"))
            {
                if (File.GetLastWriteTime(f) < cutoff)  File.Delete(f);
            }
        }
        catch { }
    }
}
