/*
 * Plays the bundled ding.wav from the program folder without blocking, and does nothing when the
 * file is missing or the native call throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DingdingReminder.App.Platform;

/// <summary>
/// 叮一声。必须异步播（SND_ASYNC）——同步播会卡死托盘回调线程，表现为左键点击托盘后托盘图标消失。
/// Assets\ding.wav 是内置的，放在程序目录即可。
/// </summary>
public static class DingPlayer
{
    private const uint SND_ASYNC    = 0x0001;
    private const uint SND_FILENAME = 0x00020000;
    private const uint SND_NODEFAULT = 0x0002;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string pszSound, IntPtr hmod, uint fdwSound);

    private static string? _path;

    public static void Play()
    {
        // The path is built once and cached, but the existence check runs on every call.
        _path ??= Path.Combine(AppContext.BaseDirectory, "Assets", "ding.wav");
        if (!File.Exists(_path)) return;
        try { PlaySound(_path, IntPtr.Zero, SND_ASYNC | SND_FILENAME | SND_NODEFAULT); } catch { }
    }
}
