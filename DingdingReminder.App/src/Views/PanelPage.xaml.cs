/*
 * Code-behind for the main panel. Render picks the login pane or the main pane from the auth
 * state, then refills every list and label from App.Store, App.Auth and App.Updater on each call.
 * Store and auth change events arrive off the UI thread and are queued back onto the
 * DispatcherQueue before rendering. The page keeps only three pieces of local state: the shown
 * month, the picked day and the last QR string. User actions call store or auth methods and then
 * either rely on the resulting Changed event or call Render directly.
 */
using DingdingReminder.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace DingdingReminder.App.Views;

/// <summary>
/// 主面板：没登录是扫码页；登录后是搜索、快速添加、月历、今天/即将/纪念日、按类型分区、已完成、
/// 发送记录和底栏。数据全从 App.Store / App.Auth 取，它们一变（在后台线程）就回 UI 线程重画。
/// </summary>
public sealed partial class PanelPage : UserControl
{
    private DateOnly _month;          // 月历显示的那个月的 1 号
    private DateOnly? _picked;        // 月历上点中的那天
    /// <summary>
    /// Holds the last QR string turned into an image. RenderLogin compares against it so the bitmap
    /// is decoded only when a new code arrives.
    /// </summary>
    private string? _shownQr;
    /// <summary>
    /// Set on the first Loaded, so a later Loaded does not subscribe the handlers a second time;
    /// nothing unsubscribes them.
    /// </summary>
    private bool _hooked;

    public PanelPage()
    {
        InitializeComponent();
        var today = BeijingClock.Shared.Today;
        _month = new DateOnly(today.Year, today.Month, 1);
        WeekHeader.ItemsSource = "日一二三四五六".Select(c => new TextBlock
        {
            Text = c.ToString(), Width = 48, FontSize = 11, Opacity = 0.5, TextAlignment = TextAlignment.Center,
        }).ToList();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_hooked) return;
        _hooked = true;
        App.Store.Changed += () => DispatcherQueue.TryEnqueue(Render);
        App.Auth.Changed += () => DispatcherQueue.TryEnqueue(OnAuthChanged);
        Render();
        // The returned task is discarded, so OnLoaded does not wait for the login request.
        _ = App.Auth.EnsureLoginStartedAsync();
    }

    private void OnAuthChanged()
    {
        Render();
        // 退出登录后直接换一张新码；带着提示（过期、被拒、失效）的等用户点刷新。
        if (App.Auth.State == AuthState.LoggedOut && App.Auth.Notice is null) _ = App.Auth.EnsureLoginStartedAsync();
    }

    private void Render()
    {
        bool loggedIn = App.Auth.State == AuthState.LoggedIn;
        LoginPane.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        MainPane.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (loggedIn) RenderMain(); else RenderLogin();
    }

    // ---- 扫码登录 ----

    private void RenderLogin()
    {
        var auth = App.Auth;
        var qr = auth.QrcodeBase64;
        QrLoading.IsActive = qr is null && auth.State == AuthState.WaitingScan;
        if (qr != _shownQr)
        {
            _shownQr = qr;
            // A null code, or one that Bitmap cannot decode, leaves the image empty.
            QrImage.Source = qr is null ? null : Bitmap(qr);
        }
        // A notice from AuthStore takes precedence; otherwise a scan hint appears while waiting,
        // and the text is blank in any other logged-out state.
        NoticeText.Text = auth.Notice ?? (auth.State == AuthState.WaitingScan ? "扫码后在手机上点「确认登录」" : "");
    }

    private static BitmapImage? Bitmap(string base64)
    {
        try
        {
            var bmp = new BitmapImage();
            // Convert.FromBase64String throws FormatException on bad input, which lands in the
            // catch below, so a bad code is logged instead of breaking the render.
            using var ms = new MemoryStream(Convert.FromBase64String(base64));
            bmp.SetSource(ms.AsRandomAccessStream());
            return bmp;
        }
        catch (Exception ex) { Log.W("[login] 登录码显示失败：" + ex.Message); return null; }
    }

    private void OnRefreshLogin(object sender, RoutedEventArgs e) => _ = App.Auth.StartLoginAsync();

    // ---- 登录后 ----

    private void RenderMain()
    {
        var s = App.Store;
        var today = BeijingClock.Shared.Today;
        ErrorLabel.Text = s.ErrorText ?? "";
        LoadingRing.IsActive = s.Loading;
        UpdateBar.Visibility = App.Updater.Stage == UpdateChecker.UpdateStage.Ready ? Visibility.Visible : Visibility.Collapsed;
        UpdateText.Text = App.Updater.StatusText;

        MonthText.Text = $"{_month.Year} 年 {_month.Month} 月";
        var marked = s.DaysWithReminders();
        // Backs up to the Sunday on or before the 1st (DayOfWeek Sunday is 0), and 42 cells, six
        // weeks, always cover a whole month. For example, if the 1st is a Wednesday (3), the grid
        // starts three days earlier with the previous month's tail.
        var first = _month.AddDays(-(int)_month.DayOfWeek);   // 周日开头，六行
        DayGrid.ItemsSource = Enumerable.Range(0, 42).Select(i => first.AddDays(i))
            .Select(d => new DayVm(d, d.Month == _month.Month, d == today, d == _picked, marked.Contains(d), s.HolidayOn(d)))
            .ToList();

        // The detail pane follows the picked day, and its lists are refilled only while a day is
        // picked.
        DayPane.Visibility = _picked is null ? Visibility.Collapsed : Visibility.Visible;
        if (_picked is { } p)
        {
            DayTitle.Text = $"{p.Month} 月 {p.Day} 日 {LunarLabel.WeekdayName(p)}";
            var onDay = s.OnDay(p);
            DayEmpty.Visibility = Shown(onDay.Count == 0);
            DayList.ItemsSource = Rows(onDay, today);
        }

        var g = s.Groups();
        TodayEmpty.Visibility = Shown(g.Today.Count == 0);
        TodayList.ItemsSource = Rows(g.Today, today);
        UpcomingPane.Visibility = Shown(g.Upcoming.Count > 0);
        UpcomingList.ItemsSource = Rows(g.Upcoming, today);
        AnnPane.Visibility = Shown(g.Anniversaries.Count > 0);
        AnnList.ItemsSource = g.Anniversaries.Select(a => new AnnVm(a)).ToList();
        SectionList.ItemsSource = s.ByType().Select(x => new SectionVm(x, today)).ToList();
        var done = s.VisibleCompleted();
        CompletedPane.Visibility = Shown(done.Count > 0);
        CompletedList.ItemsSource = Rows(done, today);
        LogPane.Visibility = Shown(s.Logs.Count > 0);
        LogList.ItemsSource = s.Logs.Select(l => new LogVm(l)).ToList();

        // The counts prefix appears only once Stats has loaded; the used-days figure is always
        // shown.
        StatsText.Text = (s.Stats is { } st ? $"进行中 {st.Active} · 已完成 {st.Completed} · 已发送 {st.Sent} · " : "")
                         + $"使用 {s.UsedDays} 天";
        bool checkedIn = s.Checkin?.CheckedToday == true;
        CheckinBtn.Content = new TextBlock { Text = checkedIn ? "今日已签到" : "签到", FontSize = 12 };
        CheckinBtn.IsEnabled = !checkedIn;
        Skin.Chip(CheckinBtn, checkedIn);
        GrowthBtn.Content = new TextBlock { Text = s.GrowthInfo?.LevelName ?? "成长", FontSize = 12 };
        GrowthBtn.IsEnabled = s.GrowthInfo is not null;
        // The growth button stays disabled and dimmed until GrowthInfo loads, and OnGrowth checks
        // it again before opening the card.
        Skin.Chip(GrowthBtn, false, dim: s.GrowthInfo is null);
        Skin.Chip(MpBtn, false);
        Skin.Chip(MpQrBtn, false);
    }

    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private static List<RowVm> Rows(IEnumerable<Reminder> items, DateOnly today) => items.Select(r => new RowVm(r, today)).ToList();

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Stores the keyword on ReminderStore, then re-renders right away rather than waiting for
        // a Changed event.
        App.Store.Keyword = SearchBox.Text;
        Render();
    }

    /// <summary>
    /// Enter on a blank box is ignored and left unhandled. Otherwise the box is cleared before the
    /// await, so pressing Enter again during the request does not resubmit the same title.
    /// </summary>
    private async void OnQuickKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        var title = QuickBox.Text.Trim();
        if (title.Length == 0) return;
        e.Handled = true;
        QuickBox.Text = "";
        await App.Store.QuickAddAsync(title);
    }

    private void OnAdd(object sender, RoutedEventArgs e) => NewReminderDialog.Open();

    private void OnStore(object sender, RoutedEventArgs e) => StoreDialog.Open();

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        await ShowDialog(new SettingsDialog());
        Render();   // 设置里可能下好了更新，亮出「立即重启」
    }

    private void OnRestart(object sender, RoutedEventArgs e)
    {
        App.Updater.InstallAndRestart();
        // 更新器没起来（Stage 变成 Failed）就不退出，留在这里显示原因。
        if (App.Updater.Stage == UpdateChecker.UpdateStage.Ready) App.QuitApp();
        else Render();
    }

    /// <summary>
    /// AddMonths on the 1st of a month stays on the 1st, which keeps _month pointing at a month
    /// start.
    /// </summary>
    private void OnPrevMonth(object sender, RoutedEventArgs e) { _month = _month.AddMonths(-1); Render(); }

    private void OnNextMonth(object sender, RoutedEventArgs e) { _month = _month.AddMonths(1); Render(); }

    private void OnDayClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DayVm d) return;
        // 再点一次同一天就收起。
        _picked = _picked == d.Date ? null : d.Date;
        // Moves the calendar to the clicked day's month, so clicking a grey overflow cell from a
        // neighbouring month switches months.
        _month = new DateOnly(d.Date.Year, d.Date.Month, 1);
        Render();
    }

    private async void OnRowClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RowVm r) await ShowDialog(new ReminderDetail(r.Item));
    }

    private async void OnReopenClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RowVm r) await App.Store.ReopenAsync(r.Item);
    }

    private async void OnCheckin(object sender, RoutedEventArgs e) => await App.Store.SignInAsync();

    private async void OnGrowth(object sender, RoutedEventArgs e)
    {
        if (App.Store.GrowthInfo is { } g) await ShowDialog(new GrowthCard(g));
    }

    private async void OnMiniProgram(object sender, RoutedEventArgs e) => await App.Store.OpenMiniProgramAsync("pages/index/index");

    private async void OnMiniProgramQr(object sender, RoutedEventArgs e) => await ShowDialog(new MiniProgramQrDialog());

    /// <summary>ContentDialog 要先挂到这一页的 XamlRoot；同一时刻只能开一个，开不了就记一笔。</summary>
    private async Task ShowDialog(ContentDialog dialog)
    {
        dialog.XamlRoot = XamlRoot;
        // The catch matters because every caller is an async void event handler, where an escaping
        // exception would go to the app's unhandled-exception path.
        try { await dialog.ShowAsync(); }
        catch (Exception ex) { Log.W("[panel] 对话框打不开：" + ex.Message); }
    }
}
