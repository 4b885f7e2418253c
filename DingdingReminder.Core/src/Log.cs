/*
 * Appends timestamped lines to one log file under a lock and creates the folder on every write.
 * Timestamps use local machine time, not Beijing time. Any I/O error is dropped, so logging can be
 * called from catch blocks and background threads.
 */
namespace DingdingReminder.Core;

/// <summary>日志：追加到 %LOCALAPPDATA%\DingdingReminder\app.log，绝不抛异常。</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DingdingReminder", "app.log");

    public static void W(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
                File.AppendAllText(PathName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
