using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DingdingReminder.Core;

/// <summary>
/// 启动新版本检查、下载、装好、重启。
///
/// 完整流程：
///   后台线程 ApiClient.LatestAsync → 版本比对 → 显示"发现新版本" →
///   用户点按钮 → 下载 zip 到 %TEMP%\DingdingReminderUpdate → sha256 → 启动 updater.exe →
///   用户主程序 exit → updater 覆盖 + relaunch。
///
/// 没装 updater.exe 就提示用户手动下载安装。
///
/// 后台周期轮询：StartAutoCheck() 拉起一条后台线程，每 6 小时自动 CheckAsync 一次。
/// 下载好的更新包不会被自动拉起（防止未经用户同意动文件），
/// 只记录"已就位"状态等用户点"安装并重启"。
/// </summary>
public sealed class UpdateChecker
{
    private readonly ApiClient _api;
    private readonly HttpClient _http;

    public UpdateManifest? Latest { get; private set; }
    public UpdateStage Stage { get; private set; } = UpdateStage.Idle;
    public bool Checking { get; private set; }
    public string StatusText { get; private set; } = "";
    public string? ReadyZip { get; private set; }

    public UpdateChecker(ApiClient api, HttpClient? http = null)
    {
        _api = api;
        // 大文件下载，timeout 默认太短
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public static string CurrentVersion =>
        typeof(UpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>只检查、不下载。返回 true 表示"发现新版本"。</summary>
    public async Task<bool> CheckAsync(CancellationToken ct = default)
    {
        Checking = true;
        try
        {
            Latest = await _api.LatestAsync(ct);
            if (Latest == null)
            {
                StatusText = "检查更新失败";
                return false;
            }
            // Only a strictly greater server version counts as new, so an equal or older manifest
            // reports up to date.
            bool newer = CompareVersion(Latest.Version, CurrentVersion) > 0;
            StatusText = newer ? $"发现新版本 {Latest.Version}" : "已是最新版本";
            return newer;
        }
        catch (Exception ex)
        {
            StatusText = $"检查更新失败：{ex.Message}";
            return false;
        }
        finally { Checking = false; }
    }

    /// <summary>下载 zip + sha256 校验。返回下载好的 zip 路径，失败返 null。</summary>
    public async Task<string?> PrepareAsync(UpdateManifest? m, CancellationToken ct = default)
    {
        var manifest = m ?? Latest;
        if (manifest == null)
        {
            Stage = UpdateStage.Failed;
            StatusText = "没有可安装的更新";
            return null;
        }
        // 防 MITM：服务端可能返回 http:// 链接（生产配了反代走 http 时常见）
        // 我们强制 https，不然中间人能篡改更新包
        if (!manifest.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Stage = UpdateStage.Failed;
            StatusText = "升级包地址不是 https，已拒绝";
            Log.W($"[update] url={manifest.Url} 不是 https，拒绝");
            return null;
        }

        Stage = UpdateStage.Downloading;
        try
        {
            var tmpDir = Path.Combine(Path.GetTempPath(), "DingdingReminderUpdate");
            Directory.CreateDirectory(tmpDir);
            // The file name depends only on the version, so downloading the same version again
            // overwrites the earlier file.
            var zipPath = Path.Combine(tmpDir, $"dingding-reminder-{manifest.Version}.zip");

            // The file is fully written and closed before the size and hash checks reopen it for
            // reading.
            await using (var resp = await _http.GetStreamAsync(manifest.Url, ct))
            await using (var fs = File.Create(zipPath))
                await resp.CopyToAsync(fs, ct);

            Stage = UpdateStage.Verifying;
            // 先 size 再 sha256 —— size 便宜，先筛掉一遍
            if (manifest.Size > 0 && new FileInfo(zipPath).Length != manifest.Size)
            {
                // A rejected package is deleted so it can never become ReadyZip.
                File.Delete(zipPath);
                Stage = UpdateStage.Failed;
                StatusText = "更新包大小对不上，已放弃";
                Log.W($"[update] size 不符 期望={manifest.Size}");
                return null;
            }

            var hash = await Sha256Async(zipPath, ct);
            // The hash is lowercase hex, so the manifest value matches in either case.
            if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zipPath);
                Stage = UpdateStage.Failed;
                StatusText = "更新包校验失败，已放弃";
                Log.W($"[update] sha256 不符 期望={manifest.Sha256}");
                return null;
            }

            ReadyZip = zipPath;
            Stage = UpdateStage.Ready;
            StatusText = "新版本已就位，重启生效";
            return zipPath;
        }
        catch (Exception ex)
        {
            Stage = UpdateStage.Failed;
            StatusText = $"下载失败：{ex.Message}";
            Log.W($"[update] 下载失败：{ex.Message}");
            return null;
        }
    }

    /// <summary>调 updater.exe 装新版。当前进程由调用方退出，updater 自己 relaunch 新版。</summary>
    public void InstallAndRestart()
    {
        var zipPath = ReadyZip;
        // ReadyZip is only set after both checks pass, and the file must still exist when install
        // runs.
        if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) { Log.W("[update] InstallAndRestart 被调但 ReadyZip 为空"); return; }

        // The running exe path goes to the updater so it knows what to replace and relaunch.
        var selfExe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(selfExe)) { Log.W("[update] 拿不到主 exe 路径，放弃"); return; }

        var updaterPath = Path.Combine(AppContext.BaseDirectory, "updater.exe");
        if (!File.Exists(updaterPath))
        {
            Log.W($"[update] 找不到 {updaterPath}，放弃自动安装");
            Stage = UpdateStage.Failed;
            StatusText = "更新器丢失，请手动下载安装";
            return;
        }

        try
        {
            // 用 ArgumentList（.NET 6+）数组传参，自动处理空格和引号转义
            var psi = new ProcessStartInfo(updaterPath)
            {
                UseShellExecute = false,
                ArgumentList = { zipPath, selfExe }
            };
            // Errors here only mark Failed; ReadyZip stays set, so install can be retried.
            Process.Start(psi);
            Log.W($"[update] 已启动更新器 zip={zipPath} main={selfExe}");
            // **不在这里 Exit**。调用方决定何时退出自己。
        }
        catch (Exception ex)
        {
            Log.W($"[update] 启动更新器失败：{ex.Message}");
            Stage = UpdateStage.Failed;
            StatusText = "启动更新器失败";
        }
    }

    /// <summary>
    /// 启动一条后台线程：每 interval 周期 CheckAsync 一次，
    /// 发现新版本就 PrepareAsync（下载+sha 校验）。
    /// 装机动作不在这里——留给用户手动触发，
    /// 防止用户没明白发生什么就被重启。
    /// </summary>
    public void StartAutoCheck(TimeSpan? interval = null)
    {
        var gap = interval ?? TimeSpan.FromHours(6);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Preparing only from Idle means a Ready, Failed or in-progress download is
                    // never repeated automatically; after a failure only a manual PrepareAsync
                    // call retries.
                    if (await CheckAsync() && Latest != null && Stage == UpdateStage.Idle)
                        await PrepareAsync(Latest);
                }
                catch (Exception ex) { Log.W($"[update] 自动检查失败：{ex.Message}"); }
                // The delay comes after each check, so the first check runs at once, and with no
                // cancellation the loop runs for the life of the process.
                await Task.Delay(gap);
            }
        });
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        // 异步哈希：不阻塞 UI 线程
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>版本号比较 — 拆成数字段，每段各自用 int 比（避免 "1.10 < 1.9" 的错判）。</summary>
    public static int CompareVersion(string a, string b)
    {
        // Only a lowercase leading 'v' is stripped. A segment that does not parse, such as
        // "3-beta", counts as 0.
        var pa = a.TrimStart('v').Split('.');
        var pb = b.TrimStart('v').Split('.');
        // Missing segments count as 0, so "1.2" equals "1.2.0", and "1.10" beats "1.9" because 10
        // > 9.
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length && int.TryParse(pa[i], out var v1) ? v1 : 0;
            int y = i < pb.Length && int.TryParse(pb[i], out var v2) ? v2 : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    public enum UpdateStage { Idle, Downloading, Verifying, Ready, Failed }
}
