/*
 * Wraps Windows App SDK notifications. Register must succeed before Show or SendTestAsync do
 * anything, and Unregister undoes it. Every toast is muted, and the ding is played separately
 * through DingPlayer depending on the Sound and Panel preferences. Failures are logged, not
 * thrown.
 */
using System;
using System.IO;
using DingdingReminder.Core;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace DingdingReminder.App.Platform;

/// <summary>
/// Windows toast。用 AppNotificationBuilder 的 builder 版 API 和 AppNotificationManager。
/// toast 自带的声音关掉，声音自己播。
/// </summary>
public static class Toast
{
    private static bool _ready;

    public static void Register()
    {
        // Calls after a successful registration do nothing, while a failed one leaves _ready false
        // so a later call can try again.
        if (_ready) return;
        try
        {
            AppNotificationManager.Default.Register();  // 无参版
            _ready = true;
        }
        catch (Exception ex)
        {
            Log.W("[toast] 注册失败：" + ex.Message);
            _ready = false;
        }
    }

    /// <summary>
    /// 弹条提醒。
    /// </summary>
    public static void Show(string title, string body)
    {
        // Checked on every call, so toggling Enabled takes effect at once, and nothing is kept
        // back while it is off.
        if (!_ready || !NotifyPrefs.Enabled) return;
        try
        {
            var builder = new AppNotificationBuilder()
                .AddText(title)
                .AddText(body);
            var logo = Path.Combine(AppContext.BaseDirectory, "Assets", "app-256.png");
            if (File.Exists(logo)) builder.SetAppLogoOverride(new Uri(logo));
            builder.MuteAudio();
            // 开了提醒面板就不要再响一遍，面板那边会自己叮一声；面板关了才由这里播。
            if (NotifyPrefs.Sound && !NotifyPrefs.Panel) DingPlayer.Play();
            AppNotificationManager.Default.Show(builder.BuildNotification());
        }
        catch (Exception ex)
        {
            Log.W("[toast] 发送失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 设置页"测试通知"用的：延迟 5 秒再发，方便用户点过按钮后切走看效果（否则发的时候焦点还在设置窗口上，没法判断）。
    /// </summary>
    public static async Task SendTestAsync()
    {
        if (!_ready) { Log.W("[toast] 未注册，发不了测试通知"); return; }
        try
        {
            var builder = new AppNotificationBuilder()
                .AddText("叮叮提醒")
                .AddText("这是一条测试通知，说明通知能正常弹出");
            var logo = Path.Combine(AppContext.BaseDirectory, "Assets", "app-256.png");
            if (File.Exists(logo)) builder.SetAppLogoOverride(new Uri(logo));
            builder.MuteAudio();
            var n = builder.BuildNotification();
            // The notification is built before the delay so only the showing waits. The test
            // ignores the Enabled and Panel preferences and plays the ding itself when Sound is
            // on.
            await Task.Delay(TimeSpan.FromSeconds(5));
            AppNotificationManager.Default.Show(n);
            if (NotifyPrefs.Sound) DingPlayer.Play();
            Log.W("[toast] 测试通知已发送");
        }
        catch (Exception ex) { Log.W("[toast] 测试通知失败：" + ex.Message); }
    }

    public static void Unregister()
    {
        try { AppNotificationManager.Default.Unregister(); } catch { }
    }
}
