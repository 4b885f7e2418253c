/*
 * Reads and writes notification settings as DWORD values under one HKCU key, and falls back to
 * each setting's default when the key or value is missing or is not an int. Login autostart is
 * handled separately through the HKCU Run key. A firstRunDone flag makes ApplyFirstRunDefaults
 * turn autostart on only once.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace DingdingReminder.App.Platform;

/// <summary>
/// 主动提醒的开关，存 HKCU 注册表。
/// </summary>
public static class NotifyPrefs
{
    private const string Key = @"Software\DingdingReminder";

    public static bool Enabled  { get => Get("enabled", true);  set => Set("enabled", value); }
    public static bool Sound    { get => Get("sound",   true);  set => Set("sound", value); }
    /// <summary>弹出详细提醒面板。</summary>
    public static bool Panel    { get => Get("panel",   true);  set => Set("panel", value); }
    /// <summary>面板停留秒数。</summary>
    public static int PanelSeconds { get => Get("panelSeconds", 20);  set => Set("panelSeconds", value); }

    public static bool LaunchAtLogin
    {
        get { using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
              // Autostart counts as on whenever the Run value is a non-empty string, and its
              // content is not compared with the current exe path.
              return (k?.GetValue("DingdingReminder") as string) is { Length: > 0 }; }
        set {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (value)
            {
                // exe 的完整路径
                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                // If the module path is unavailable, enabling writes nothing, so the getter keeps
                // returning false.
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                    k.SetValue("DingdingReminder", $"\"{exe}\"");
            }
            else k.DeleteValue("DingdingReminder", false);
        }
    }

    /// <summary>
    /// 首次运行：开机启动默认开，静默写一次。
    /// </summary>
    public static void ApplyFirstRunDefaults()
    {
        if (Get("firstRunDone", false)) return;
        // The flag is written before autostart is attempted, so a failed registry write is not
        // retried on later launches.
        Set("firstRunDone", true);
        try { LaunchAtLogin = true; } catch { }  // 注册表写不进去也不影响其余功能
    }

    private static bool Get(string name, bool def)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key, false);
        // A bool is stored as 1 or 0, and any nonzero int reads as true.
        return k?.GetValue(name) is int i ? i != 0 : def;
    }
    private static int Get(string name, int def)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key, false);
        return k?.GetValue(name) is int i ? i : def;
    }
    private static void Set(string name, bool value) => Set(name, value ? 1 : 0);
    private static void Set(string name, int value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(Key, true);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }
}
