/*
 * Runs as a separate process. It waits for every process with the app's executable name to exit,
 * extracts the update zip over the app folder, then starts the app again. Exit code 2 means bad
 * arguments and 1 means any exception.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace DingdingReminder.Updater;

/// <summary>
/// updater &lt;zip&gt; &lt;app-exe&gt;：等主程序退出 → 解压 zip 覆盖到 exe 所在目录 → 重新启动 exe。
/// 参数错或失败：非 0 退出码 + stderr 一行。
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("用法：updater <zip> <app-exe>");
            return 2;
        }
        try
        {
            var (zipPath, appExe) = (Path.GetFullPath(args[0]), Path.GetFullPath(args[1]));
            var appDir = Path.GetDirectoryName(appExe)!;

            // 主程序调 InstallAndRestart 后才退出，等它的所有进程都走完
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appExe)))
                using (p) p.WaitForExit();

            // 正在运行的 updater 自己覆盖不了（Windows 锁文件），跳过
            var self = new[] { Environment.ProcessPath, typeof(Program).Assembly.Location };
            // Each entry path is resolved against the app folder. Entries with an empty Name are
            // directory entries and only get their folder created.
            using (var zip = ZipFile.OpenRead(zipPath))
                foreach (var entry in zip.Entries)
                {
                    var dest = Path.GetFullPath(Path.Combine(appDir, entry.FullName));
                    // The comparison ignores case, as Windows paths do, so the updater's own files
                    // are skipped even when the zip spells them differently.
                    if (self.Contains(dest, StringComparer.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    if (entry.Name.Length > 0) entry.ExtractToFile(dest, overwrite: true);
                }

            // The returned Process is disposed at once; the updater does not wait for the
            // restarted app.
            Process.Start(new ProcessStartInfo(appExe) { UseShellExecute = false, WorkingDirectory = appDir })?.Dispose();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"updater：{ex.Message}");
            return 1;
        }
    }
}
