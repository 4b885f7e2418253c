/*
 * Shows a small self-closing alert window for a due reminder. Show builds a fresh instance each
 * time and activates it, so several alerts can be open at once and each closes on its own. The
 * constructor lays out the text, then sizes and docks the window and pins it on top. It plays the
 * sound if enabled and finally arms a one-shot timer that closes the window.
 */
using DingdingReminder.App.Views;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace DingdingReminder.App.Platform;

/// <summary>
/// 到点的提醒面板：右下角置顶的小窗，标题 + 内容，过几秒自己关；开了提示音就自己叮一声
/// （Toast 那边开着面板就不响）。
/// </summary>
public sealed class AlertPanel : Window
{
    private const int W = 320, H = 150;

    public static void Show(string title, string body, int seconds) => new AlertPanel(title, body, seconds).Activate();

    private AlertPanel(string title, string body, int seconds)
    {
        Title = "叮叮提醒";
        var close = new Button { Content = "知道了", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(18, 14, 18, 14) };
        stack.Children.Add(new TextBlock { Text = "叮叮提醒", FontSize = 12, Foreground = Palette.Ink2 });
        stack.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Palette.Ink, TextWrapping = TextWrapping.Wrap, MaxLines = 2 });
        stack.Children.Add(new TextBlock { Text = body, FontSize = 12, Foreground = Palette.Ink2 });
        stack.Children.Add(close);
        Content = new Grid { Background = Palette.White, Children = { stack } };

        ExtendsContentIntoTitleBar = true;
        AppWindow.Resize(new SizeInt32(W, H));
        var wa = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Docks the window to the bottom-right of the work area of its display, or the primary
        // display if none, with a 12-pixel margin. For example, a 1920x1040 work area at the
        // origin puts the top-left corner at (1588, 878).
        AppWindow.Move(new PointInt32(wa.X + wa.Width - W - 12, wa.Y + wa.Height - H - 12));
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsAlwaysOnTop = true;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
            op.IsResizable = false;
        }
        WindowCorner.Apply(WindowNative.GetWindowHandle(this));

        if (NotifyPrefs.Sound) DingPlayer.Play();
        var timer = DispatcherQueue.CreateTimer();
        // The interval is clamped to at least one second, so a zero or negative setting still
        // shows the panel briefly.
        timer.Interval = TimeSpan.FromSeconds(Math.Max(1, seconds));
        timer.IsRepeating = false;
        timer.Tick += (_, _) => Close();
        timer.Start();
        // Stops the timer when the user closes the window early, so no tick arrives after the
        // window is gone.
        Closed += (_, _) => timer.Stop();
    }
}
