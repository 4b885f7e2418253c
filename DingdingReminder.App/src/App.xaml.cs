/*
 * Builds the shared core objects once at launch and exposes them as static properties, so pages
 * and platform code reach them through App. The construction order matters: ApiClient feeds
 * AuthStore, both feed ReminderStore, and the scheduler needs the main window's DispatcherQueue,
 * so the window is created before it. Sync and update checks are started only after the window is
 * activated.
 */
using DingdingReminder.App.Platform;
using DingdingReminder.Core;
using Microsoft.UI.Xaml;

namespace DingdingReminder.App;

/// <summary>启动：建好核心对象、托盘主窗口、本地提醒排期，然后开同步和更新检查。</summary>
public partial class App : Application
{
    /// <summary>
    /// These are assigned in OnLaunched; the null! initializers mean any read before launch sees
    /// null.
    /// </summary>
    public static ApiClient Api { get; private set; } = null!;
    public static AuthStore Auth { get; private set; } = null!;
    public static ReminderStore Store { get; private set; } = null!;
    public static UpdateChecker Updater { get; private set; } = null!;
    public static ReminderScheduler? Scheduler { get; private set; }

    private static MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        NotifyPrefs.ApplyFirstRunDefaults();
        Toast.Register();
        Api = new ApiClient(AppConfig.ApiBase);
        Auth = new AuthStore(Api, new DpapiTokenStore());
        Store = new ReminderStore(Api, Auth);
        Updater = new UpdateChecker(Api);

        _window = new MainWindow();
        Scheduler = new ReminderScheduler(Store, _window.DispatcherQueue);
        _window.Activate();

        // 登录状态变了 ReminderStore 自己会开同步；启动时已经登录就得在这里开。
        if (Auth.State == AuthState.LoggedIn) Store.StartAutoSync();
        Updater.StartAutoCheck();
    }

    /// <summary>到点弹的提醒面板（几秒后自己关）。要在 UI 线程调。</summary>
    public static void ShowAlert(string title, string body, int seconds) => AlertPanel.Show(title, body, seconds);

    public static void QuitApp() => _window?.QuitApp();
}
