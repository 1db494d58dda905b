/*
 * Appends timestamped, level-tagged lines to a per-run file under the app's Logs folder, and
 * optionally to a second file. The static constructor fixes both paths once. Every public method
 * goes through Write, which serializes appends under a lock and swallows I/O errors.
 */
using System.IO;

namespace Updater.Scripts.Log;

/// <summary>
/// 简易日志工具类。
/// </summary>
internal static class Logger
{
    private static readonly string LogFilePath;
    private static readonly string? DebugLogPath;
    private static readonly object WriteLock;

    static Logger()
    {
        WriteLock = new object();
        var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        Directory.CreateDirectory(logDir);
        // Naming by start time to the second gives each run its own file; two runs started within
        // the same second share one.
        var logFileName = $"updater_{DateTime.Now:yyyyMMdd_HHmmss}.log";
        LogFilePath = Path.Combine(logDir, logFileName);

        try
        {
            // Setting UPDATER_DEBUG_LOG to a file path copies every line there. Its folder is
            // created here, and any failure disables the copy instead of failing startup.
            DebugLogPath = Environment.GetEnvironmentVariable("UPDATER_DEBUG_LOG");
            if (!string.IsNullOrEmpty(DebugLogPath))
            {
                var dir = Path.GetDirectoryName(DebugLogPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
            }
        }
        catch
        {
            DebugLogPath = null;
        }
    }

    // ReSharper disable once UnusedMember.Global
    public static void Debug(string message) => Write("DEBUG", message);
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    // ReSharper disable once UnusedMember.Global
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}\n{ex}");

    private static void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
        lock (WriteLock)
        {
            try
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
                // The copy sits inside the outer try after the main append, so when the main file
                // cannot be written the copy is skipped too.
                if (!string.IsNullOrEmpty(DebugLogPath))
                {
                    try
                    {
                        File.AppendAllText(DebugLogPath, line + Environment.NewLine);
                    }
                    catch
                    {
                        // 忽略额外日志写入失败
                    }
                }
            }
            catch
            {
                // 忽略日志写入失败
            }
        }
    }
}
