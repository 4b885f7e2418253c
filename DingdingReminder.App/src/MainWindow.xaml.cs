/*
 * Main window of a tray app. It sizes itself to fit the display work area, draws its own title
 * bar, and hides instead of closing, so the exposed commands can reopen it. Its visibility is
 * copied into App.Store.Foreground. QuitApp takes down the tray icon and toast registration before
 * ending the process.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using DingdingReminder.App.Platform;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;

namespace DingdingReminder.App;

public sealed partial class MainWindow : Window
{
    public ICommand ToggleCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand QuitCommand { get; }

    public MainWindow()
    {
        // These get-only properties raise no change notification, so they are assigned before
        // InitializeComponent builds the markup that uses them.
        ToggleCommand = new RelayCommand(ToggleVisible);
        OpenCommand = new RelayCommand(() => { AppWindow.Show(); Activate(); });
        RefreshCommand = new RelayCommand(() => App.Store.LoadAsync(full: true));
        QuitCommand = new RelayCommand(QuitApp);
        InitializeComponent();

        Title = "叮叮提醒";
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);

        var wa = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Height is 700, or the work area minus 60 on short screens: a work area of 1040 gives
        // 700, and one of 680 gives 620.
        int h = Math.Min(700, wa.Height - 60);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(380, h));
        var pos = AppWindow.Position;
        // Clamps the top edge so the window stays 8 px inside the work area. For example, wa.Y 0,
        // height 1040 and h 700 give maxY 332, so a pos.Y of 500 becomes 332.
        int maxY = wa.Y + wa.Height - h - 8;
        AppWindow.Move(new Windows.Graphics.PointInt32(pos.X, Math.Max(wa.Y + 8, Math.Min(pos.Y, maxY))));

        // 自绘标题条。
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragStrip);
        if (AppWindow.Presenter is OverlappedPresenter op) op.IsMaximizable = false;
        var titleBar = AppWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = Colors.White;
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonHoverForegroundColor = Colors.White;
        titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonPressedForegroundColor = Colors.White;

        var hwnd = WindowNative.GetWindowHandle(this);
        // Applied now and again on every size change.
        WindowCorner.Apply(hwnd);
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidSizeChange) WindowCorner.Apply(hwnd);
            if (e.DidVisibilityChange) App.Store.Foreground = AppWindow.IsVisible;
        };

        // Closing is cancelled and the window only hidden; QuitApp ends the process with
        // Environment.Exit.
        Closed += (_, e) => { e.Handled = true; AppWindow.Hide(); };
    }

    private void ToggleVisible()
    {
        if (AppWindow.IsVisible) { AppWindow.Hide(); return; }
        AppWindow.Show();
        Activate();
        BringToFront();
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);

    public void BringToFront()
    {
        try { SetForegroundWindow(WindowNative.GetWindowHandle(this)); } catch { }
    }

    public void QuitApp()
    {
        // Each step has its own try, so one failure doesn't skip the later steps. Environment.Exit
        // runs last and ends the process even if Application.Exit throws.
        try { if (Tray is { } t) t.Visibility = Visibility.Collapsed; } catch { }
        try { Tray?.Dispose(); } catch { }
        try { Toast.Unregister(); } catch { }
        try { Application.Current.Exit(); } catch { }
        Environment.Exit(0);
    }
}
