/*
 * Lists reminder scenarios fetched from the server, filters them by category chip, and opens a
 * form built from each scenario's field definitions. Every field control writes its current value
 * into the shared _values dictionary and calls SchedulePreview. SchedulePreview waits briefly,
 * copies the values and asks the server for a preview on a background task, then posts the result
 * back through the DispatcherQueue. Install sends a snapshot of the values plus the selected
 * channel keys, reloads App.Store and returns to the list, where LoadAsync fetches again so the
 * cards show the new state. The installed section offers uninstall through the same reload path,
 * and a static field lets Open reuse one window.
 */
using System.Text.Json;
using DingdingReminder.App.Platform;
using DingdingReminder.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using WinRT.Interop;

namespace DingdingReminder.App.Views;

/// <summary>
/// Ding Store, desktop. List, form, preview, install, uninstall, without leaving the
/// app. The fields are real controls; what is sent to the server is a snapshot of
/// their values, and the server is the only thing that validates it.
/// </summary>
public sealed partial class StoreDialog : Window
{
    /// <summary>
    /// Channel keys paired with their button labels; buttons appear in this order, and each key is
    /// passed to App.Store.ChannelBlock to decide whether it starts selected.
    /// </summary>
    private static readonly (string key, string name)[] ChannelDefs =
    {
        ("wechat", "微信"), ("email", "邮件"), ("sms", "短信"), ("voice", "电话"),
    };

    /// <summary>
    /// The one window Open reuses; cleared by the Closed handler registered in Open, and only if it
    /// still points at the window that closed.
    /// </summary>
    private static StoreDialog? _open;

    public static void Open()
    {
        // A recorded window is brought forward instead of creating another. If Activate throws,
        // the window is treated as gone: the field is cleared and a new one is built below.
        if (_open is { } d)
        {
            try { d.Activate(); return; }
            catch { _open = null; }
        }
        var win = new StoreDialog();
        _open = win;
        // Comparing before clearing stops a late Closed from an older window wiping the reference
        // to a newer one.
        win.Closed += (_, _) => { if (_open == win) _open = null; };
        win.Activate();
    }

    private StoreList? _data; // apps plus the categories they are grouped by
    private StoreApp? _current; // the app whose form is open
    /// <summary>
    /// Selected category id; empty means the all-categories chip, which RenderApps treats as no
    /// filter.
    /// </summary>
    private string _cat = "";
    /// <summary>
    /// Field key to current value for the open form. OpenForm empties it and each Make* builder
    /// fills it; depending on the field type a value is a string, int, double, bool, string[] or
    /// int[].
    /// </summary>
    private readonly Dictionary<string, object?> _values = new();
    /// <summary>
    /// Channel keys selected for the open form; sent as an array on install, and OnInstall refuses
    /// an empty set.
    /// </summary>
    private readonly HashSet<string> _channels = new();
    /// <summary>
    /// Token for the latest pending preview; each SchedulePreview cancels the previous one so only
    /// the newest request can update the preview box.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Stops OnInstall from starting a second request while one is in flight.
    /// </summary>
    private bool _busy;

    public StoreDialog()
    {
        InitializeComponent();
        Title = "Ding Store";

        // Content draws under the title bar, so TitleBarArea becomes the drag region and the
        // caption buttons are made transparent to blend with it.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBarArea);
        var tb = AppWindow.TitleBar;
        tb.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        tb.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        tb.ButtonForegroundColor = Microsoft.UI.Colors.White;
        tb.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF);
        tb.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;

        // Same size and centring as every other Ding window.
        const int w = 440;
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Height is capped at 680 but shrinks to leave 80 px of the work area free; a 700 px tall
        // work area gives 620.
        int h = Math.Min(680, area.Height - 80);
        AppWindow.Resize(new(w, h));
        // Centres within the work area, offset by its X and Y so it lands on the right monitor;
        // Math.Max keeps the top edge from rising above the work area.
        AppWindow.Move(new(area.X + (area.Width - w) / 2, area.Y + Math.Max(0, (area.Height - h) / 2)));

        if (AppWindow.Presenter is OverlappedPresenter op) { op.IsMaximizable = false; op.IsMinimizable = false; }

        var hwnd = WindowNative.GetWindowHandle(this);
        // Applied once now and again after every resize, using the native handle of this window.
        WindowCorner.Apply(hwnd);
        AppWindow.Changed += (_, e) => { if (e.DidSizeChange) WindowCorner.Apply(hwnd); };

        // Started without awaiting; LoadAsync catches its own errors and reports them through
        // ListHint.
        LoadAsync();
    }

    /// <summary>
    /// Fetches the list, marks installed apps, renders chips and cards, then loads the installed
    /// section. Runs at construction and again after back, install and uninstall, so every render
    /// clears its container first.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var token = App.Auth.Token;
            // With no token nothing is requested and the hint stays visible with a sign-in prompt.
            if (string.IsNullOrEmpty(token)) { ListHint.Text = "请先登录"; return; }
            _data = await App.Api.StoreListAsync(token);
            // A card that already does the job stops saying so.
            var installed = new HashSet<string>(_data.Installed ?? new List<string>());
            foreach (var a in _data.Apps) a.Installed = installed.Contains(a.Id);
            // The hint hides only once the list has arrived; on failure the catch replaces its
            // text instead.
            ListHint.Visibility = Visibility.Collapsed;
            RenderCats();
            RenderApps();
            await LoadMineAsync();
        }
        catch (Exception ex)
        {
            Log.W("store list failed: " + ex.Message);
            ListHint.Text = "没能加载场景列表，稍后重试";
        }
    }

    /// <summary>
    /// What is already running in my account, listed under the store so it can be
    /// uninstalled from here.
    /// </summary>
    private async Task LoadMineAsync()
    {
        try
        {
            var token = App.Auth.Token;
            if (string.IsNullOrEmpty(token)) return;
            var mine = await App.Api.StoreMineAsync(token);
            // Cleared before the emptiness check, so a reload after the last uninstall leaves no
            // stale rows.
            MineList.Children.Clear();
            // Null or an empty list hides the whole section.
            if (mine is null || mine.Count == 0) { MineBox.Visibility = Visibility.Collapsed; return; }
            MineTitle.Text = $"我添加的（{mine.Count}）";
            foreach (var m in mine) MineList.Children.Add(MakeMineRow(m));
            MineBox.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.W("store mine failed: " + ex.Message);
            // On failure the section is hidden rather than left showing rows from an earlier load.
            MineBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// One row: title and detail in a star column that trims long text, with the uninstall button
    /// in an auto-width column on the right.
    /// </summary>
    private Grid MakeMineRow(StoreInstalled m)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var col = new StackPanel { Spacing = 2 };
        col.Children.Add(new TextBlock
        {
            Text = m.Icon + " " + m.Title,
            FontSize = 12.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        // The detail line starts with the app name. It adds the per-round reminder count only when
        // it is above one, and the next fire date only when present, joined by " · ". FireTimes 1
        // with no date leaves just the name.
        var bits = m.AppName;
        if (m.FireTimes > 1) bits += $" · 每轮提醒 {m.FireTimes} 次";
        if (!string.IsNullOrEmpty(m.NextFireDate)) bits += " · " + m.NextFireDate;
        col.Children.Add(new TextBlock { Text = bits, FontSize = 10.5, Opacity = 0.5 });
        Grid.SetColumn(col, 0);
        row.Children.Add(col);

        var del = new Button
        {
            Content = new TextBlock { Text = "卸载", FontSize = 11 },
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Captures this row's record, so the button uninstalls exactly that item.
        del.Click += async (_, _) => await UninstallAsync(m);
        Grid.SetColumn(del, 1);
        row.Children.Add(del);
        return row;
    }

    /// <summary>
    /// Asks for confirmation, then uninstalls by installed id. It reloads App.Store first and then
    /// reruns LoadAsync, so the cards and the installed list reflect the removal.
    /// </summary>
    private async Task UninstallAsync(StoreInstalled m)
    {
        var dlg = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "卸载这个场景？",
            Content = $"会删掉「{m.Title}」这条提醒，之后就不会再提醒你了。",
            PrimaryButtonText = "卸载",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };
        // Anything other than the primary button, including dismissing the dialog, stops here with
        // nothing sent.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            var token = App.Auth.Token; if (string.IsNullOrEmpty(token)) return;
            await App.Api.StoreUninstallAsync(token, m.Id);
            // The app-wide store is reloaded before this window's own lists are rebuilt.
            await App.Store.LoadAsync(default, false);
            await LoadAsync();
        }
        catch (Exception ex) { Log.W("store uninstall failed: " + ex.Message); }
    }

    // ------------------------------------------------------------------ list

    private void RenderCats()
    {
        // Rebuilt from scratch on every selection, so exactly one chip is highlighted.
        CatBar.Children.Clear();
        // "全部" plus one chip per category the server says it has.
        CatBar.Children.Add(MakeChip("全部", _cat.Length == 0, () => { _cat = ""; RenderCats(); RenderApps(); }));
        foreach (var c in _data!.Cats)
        {
            // Copying the id into a local gives each click handler its own value rather than the
            // loop variable.
            var id = c.Id;
            CatBar.Children.Add(MakeChip($"{c.Icon} {c.Name}", _cat == id, () => { _cat = id; RenderCats(); RenderApps(); }));
        }
    }

    /// <summary>
    /// The on flag picks the highlighted background and foreground; onClick is the only behaviour
    /// attached.
    /// </summary>
    private Button MakeChip(string text, bool on, Action onClick)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 12 },
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(on ? Windows.UI.Color.FromArgb(255, 108, 99, 255) : Windows.UI.Color.FromArgb(255, 242, 243, 247)),
            Foreground = new SolidColorBrush(on ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(255, 85, 85, 102)),
            BorderThickness = new Thickness(0),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void RenderApps()
    {
        AppList.Children.Clear();
        // An empty _cat passes every app; otherwise only apps whose Cat equals it exactly.
        var apps = _data!.Apps.Where(a => _cat.Length == 0 || a.Cat == _cat).ToList();
        // A category with no apps gets a placeholder line instead of an empty panel.
        if (apps.Count == 0)
        {
            AppList.Children.Add(new TextBlock { Text = "这个分类下还没有场景", Opacity = 0.5, FontSize = 12 });
            return;
        }
        foreach (var app in apps) AppList.Children.Add(MakeAppCard(app));
    }

    /// <summary>
    /// Three columns: icon, then name and description, then the added or add label. The middle
    /// column takes the remaining width, so long descriptions trim instead of pushing the label
    /// off.
    /// </summary>
    private Border MakeAppCard(StoreApp app)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock { Text = app.Icon, FontSize = 24, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0); grid.Children.Add(icon);

        var col = new StackPanel { Margin = new Thickness(11, 0, 8, 0), Spacing = 2 };
        col.Children.Add(new TextBlock { Text = app.Name, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        col.Children.Add(new TextBlock { Text = app.Desc, FontSize = 11, Opacity = 0.55, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
        Grid.SetColumn(col, 1); grid.Children.Add(col);

        // Label text and colour depend only on Installed as set in LoadAsync.
        var add = new TextBlock { Text = app.Installed ? "已添加" : "添加", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(app.Installed ? Windows.UI.Color.FromArgb(255, 153, 153, 165) : Windows.UI.Color.FromArgb(255, 108, 99, 255)) };
        Grid.SetColumn(add, 2); grid.Children.Add(add);

        var card = new Border
        {
            Child = grid, Padding = new Thickness(13, 11, 13, 11), CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 250, 250, 253)),
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 236, 236, 243)),
        };
        // The whole card opens the form, whether or not the app is already installed.
        card.PointerPressed += (_, _) => OpenForm(app);
        return card;
    }

    // ------------------------------------------------------------------ form

    private void OpenForm(StoreApp app)
    {
        // Clears state left by any previous form. The builders below then refill _values with
        // defaults and BuildChannels refills _channels, so this clearing must come before them or
        // the defaults would be lost.
        _current = app; _values.Clear(); _channels.Clear();
        FormError.Visibility = Visibility.Collapsed;
        PreviewBox.Visibility = Visibility.Collapsed;
        FormIcon.Text = app.Icon;
        FormName.Text = app.Name;
        FormDesc.Text = app.Desc;
        TitleText.Text = app.Name;
        BackButton.Visibility = Visibility.Visible;
        ListPage.Visibility = Visibility.Collapsed;
        FormPage.Visibility = Visibility.Visible;

        BuildFields(app);
        BuildChannels();
        // Requests a preview for the defaults straight away, without waiting for an edit.
        SchedulePreview();
    }

    /// <summary>
    /// Switches back to the list page and reloads it; OnInstall also calls this directly after a
    /// successful install.
    /// </summary>
    private void OnBack(object? sender, RoutedEventArgs e)
    {
        FormPage.Visibility = Visibility.Collapsed;
        ListPage.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        TitleText.Text = "Ding Store";
        LoadAsync(); // a card still reading "添加" would make the user wonder
    }

    /// <summary>
    /// Builds one block per field in server order: the label, starred when required, then the
    /// control chosen by f.Type, then an optional hint.
    /// </summary>
    private void BuildFields(StoreApp app)
    {
        FieldHost.Children.Clear();
        foreach (var f in app.Fields)
        {
            var box = new StackPanel { Spacing = 6 };
            box.Children.Add(new TextBlock
            {
                Text = f.Required ? f.Label + " *" : f.Label,
                FontSize = 12, Opacity = 0.65,
            });
            // Unknown type names produce null, which is handled just below.
            FrameworkElement? control = f.Type switch
            {
                "text" => MakeText(f),
                "number" => MakeNumber(f),
                "date" => MakeDate(f),
                "time" => MakeTime(f),
                "times" => MakeTimes(f),
                "select" => MakeSelect(f),
                "weekdays" => MakeWeekdays(f),
                _ => null,
            };
            if (control is null)
            {
                // A field type from a server newer than this client. Saying so beats a
                // form that silently submits without it.
                box.Children.Add(new TextBlock
                {
                    Text = "这一项在电脑版还不支持，请到手机小程序里添加",
                    FontSize = 11, Opacity = 0.5, TextWrapping = TextWrapping.Wrap,
                });
            }
            else box.Children.Add(control);

            if (!string.IsNullOrWhiteSpace(f.Hint))
                box.Children.Add(new TextBlock { Text = f.Hint, FontSize = 11, Opacity = 0.42, TextWrapping = TextWrapping.Wrap });
            FieldHost.Children.Add(box);
        }
    }

    private TextBox MakeText(StoreField f)
    {
        // The default is shown as text and works for string or numeric defaults; any other kind
        // gives an empty box.
        var tb = new TextBox { PlaceholderText = f.Placeholder ?? "", Text = StrOf(f.Default) };
        // With no default the key stays out of _values until the user types. Once edited it stays,
        // holding an empty string if cleared.
        if (tb.Text.Length > 0) _values[f.Key] = tb.Text;
        tb.TextChanged += (_, _) => { _values[f.Key] = tb.Text; SchedulePreview(); };
        return tb;
    }

    private NumberBox MakeNumber(StoreField f)
    {
        // The range falls back to 0..999 when Min or Max is missing. The start value is a numeric
        // default if there is one, else Min, else 0.
        var nb = new NumberBox
        {
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            Minimum = f.Min ?? 0, Maximum = f.Max ?? 999,
            Value = f.Default.ValueKind == JsonValueKind.Number ? f.Default.GetDouble() : (f.Min ?? 0),
        };
        // Stored as an int, dropping any fraction: 2.7 becomes 2.
        _values[f.Key] = (int)nb.Value;
        // The value is NaN when the box is emptied; the last number then stays in _values and no
        // preview is sent.
        nb.ValueChanged += (_, _) => { if (!double.IsNaN(nb.Value)) { _values[f.Key] = (int)nb.Value; SchedulePreview(); } };
        return nb;
    }

    private CalendarDatePicker MakeDate(StoreField f)
    {
        // A required date starts at today; an optional one starts empty.
        var dp = new CalendarDatePicker { PlaceholderText = "选择日期", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Today is written into _values directly because DateChanged is attached only after this
        // line, so setting Date here raises no update.
        if (f.Required) { dp.Date = DateTimeOffset.Now; _values[f.Key] = DateTimeOffset.Now.ToString("yyyy-MM-dd"); }
        dp.DateChanged += (_, _) =>
        {
            // Clearing the picker removes the key, so an optional date is left out of the payload
            // rather than sent empty.
            if (dp.Date is { } d) _values[f.Key] = d.ToString("yyyy-MM-dd");
            else _values.Remove(f.Key);
            SchedulePreview();
        };
        return dp;
    }

    private TimePicker MakeTime(StoreField f)
    {
        var def = StrOf(f.Default);
        var tp = new TimePicker { ClockIdentifier = "24HourClock", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The default is used only if TryParseHm accepts it. Otherwise the picker keeps its own
        // initial time, and the key stays out of _values until the user changes it.
        if (TryParseHm(def, out var ts)) { tp.Time = ts; _values[f.Key] = def; }
        // Zero-padded 24-hour HH:mm, so 7:05 becomes "07:05".
        tp.TimeChanged += (_, _) => { _values[f.Key] = $"{tp.Time.Hours:D2}:{tp.Time.Minutes:D2}"; SchedulePreview(); };
        return tp;
    }

    /// <summary>
    /// A repeatable list of HH:mm times, up to six, sent to the server as an array.
    /// </summary>
    private StackPanel MakeTimes(StoreField f)
    {
        var list = new List<string>();
        if (f.Default.ValueKind == JsonValueKind.Array)
            foreach (var e in f.Default.EnumerateArray()) list.Add(e.GetString() ?? "08:00");
        // The list always holds at least one time.
        if (list.Count == 0) list.Add("08:00");
        // ToArray stores a new array after each change, so a snapshot never shares the list being
        // edited.
        _values[f.Key] = list.ToArray();

        var host = new StackPanel { Spacing = 6 };

        // Redraws every row from list. It runs again after each add or remove, because removing
        // shifts the indices captured by the other rows.
        void Sync()
        {
            host.Children.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                // Each row's handlers close over their own index; the full rebuild after a removal
                // keeps those indices lined up with list.
                int idx = i;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var tp = new TimePicker { ClockIdentifier = "24HourClock", HorizontalAlignment = HorizontalAlignment.Stretch };
                if (TryParseHm(list[idx], out var ts)) tp.Time = ts;
                tp.TimeChanged += (_, _) => { list[idx] = $"{tp.Time.Hours:D2}:{tp.Time.Minutes:D2}"; _values[f.Key] = list.ToArray(); SchedulePreview(); };
                Grid.SetColumn(tp, 0); row.Children.Add(tp);
                // The last remaining time gets no delete button, so the list can never become
                // empty.
                if (list.Count > 1)
                {
                    var del = new Button { Content = "×", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(9, 4, 9, 4) };
                    del.Click += (_, _) => { list.RemoveAt(idx); _values[f.Key] = list.ToArray(); Sync(); SchedulePreview(); };
                    Grid.SetColumn(del, 1); row.Children.Add(del);
                }
                host.Children.Add(row);
            }
            // The add button appears only while there are fewer than six times; each new entry
            // starts at 12:00.
            if (list.Count < 6)
            {
                var add = new Button { Content = "+ 加一次", Padding = new Thickness(10, 4, 10, 4) };
                add.Click += (_, _) => { list.Add("12:00"); _values[f.Key] = list.ToArray(); Sync(); SchedulePreview(); };
                host.Children.Add(add);
            }
        }
        Sync();
        return host;
    }

    private ComboBox MakeSelect(StoreField f)
    {
        var cb = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        var opts = f.Options ?? new List<StoreFieldOption>();
        // Only labels go into the box; opts keeps the values at the same indices, which is how the
        // selection handler maps back to a value.
        foreach (var o in opts) cb.Items.Add(o.Label);

        // The default is matched by value, not by position, so a store that reorders
        // its options does not silently change what the form submits.
        var def = StrOf(f.Default);
        // RawOf gives strings unquoted and numbers as their JSON text, matching StrOf for those
        // kinds, so a default of 2 matches an option value of 2. With no match, the first option
        // is selected.
        int idx = opts.FindIndex(o => RawOf(o.Value) == def);
        cb.SelectedIndex = idx >= 0 ? idx : 0;
        // With no options, nothing is stored for this key.
        if (opts.Count > 0) _values[f.Key] = JsonValue(opts[cb.SelectedIndex].Value);

        cb.SelectionChanged += (_, _) =>
        {
            // The bounds check skips -1, which the box reports when nothing is selected.
            if (cb.SelectedIndex >= 0 && cb.SelectedIndex < opts.Count)
            {
                _values[f.Key] = JsonValue(opts[cb.SelectedIndex].Value);
                SchedulePreview();
            }
        };
        return cb;
    }

    private StackPanel MakeWeekdays(StoreField f)
    {
        // Index 0 is the first button, and the index is also the number stored; defaults outside
        // 0..6 or not integers are ignored.
        string[] names = { "日", "一", "二", "三", "四", "五", "六" };
        var on = new bool[7];
        if (f.Default.ValueKind == JsonValueKind.Array)
            foreach (var e in f.Default.EnumerateArray())
                if (e.TryGetInt32(out int d) && d is >= 0 and <= 6) on[d] = true;

        // Stores the selected indices in ascending order as a new int[]; turning on 1 and 5 gives
        // [1, 5]. It is called once here so the defaults are stored even if no button is ever
        // clicked.
        void Commit() => _values[f.Key] = Enumerable.Range(0, 7).Where(i => on[i]).ToArray();
        Commit();

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        for (int i = 0; i < 7; i++)
        {
            int d = i;
            var btn = new Button
            {
                Content = names[i],
                Padding = new Thickness(10, 5, 10, 5),
                MinWidth = 38,
            };
            // Each button gets its own Paint, closing over that button and its day index.
            void Paint() => btn.Background = new SolidColorBrush(on[d]
                ? Windows.UI.Color.FromArgb(255, 108, 99, 255)
                : Windows.UI.Color.FromArgb(255, 242, 243, 247));
            Paint();
            btn.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black);
            btn.Click += (_, _) => { on[d] = !on[d]; Paint(); Commit(); SchedulePreview(); };
            row.Children.Add(btn);
        }
        return row;
    }

    // ------------------------------------------------------------------ channels

    private void BuildChannels()
    {
        // A channel starts selected exactly when ChannelBlock returns null for it; a non-null
        // result is the message shown when that channel is clicked.
        ChannelHost.Children.Clear();
        foreach (var (key, name) in ChannelDefs)
        {
            // A channel with no address behind it is shown off rather than hidden, and
            // clicking it says why.
            var block = App.Store.ChannelBlock(key);
            var on = block is null;
            if (on) _channels.Add(key);

            var b = new Button
            {
                Content = name,
                Padding = new Thickness(14, 5, 14, 5),
                Background = new SolidColorBrush(on ? Windows.UI.Color.FromArgb(255, 108, 99, 255) : Windows.UI.Color.FromArgb(255, 242, 243, 247)),
                Foreground = new SolidColorBrush(on ? Microsoft.UI.Colors.Black : Windows.UI.Color.FromArgb(255, 187, 187, 196)),
            };
            b.Click += (_, _) =>
            {
                // The block is checked again at click time, so a blocked channel stays off and its
                // message appears in FormError.
                if (App.Store.ChannelBlock(key) is { } msg) { Fail(msg); return; }
                // Remove returns false when the key is absent, so this one line toggles
                // membership.
                if (!_channels.Remove(key)) _channels.Add(key);
                var paint = _channels.Contains(key) ? Windows.UI.Color.FromArgb(255, 108, 99, 255) : Windows.UI.Color.FromArgb(255, 242, 243, 247);
                b.Background = new SolidColorBrush(paint);
            };
            ChannelHost.Children.Add(b);
        }
    }

    // ------------------------------------------------------------------ preview

    /// <summary>
    /// Asks the server what these values will produce before anything is created.
    /// Debounced, and a failed preview just leaves the box hidden: the server re-checks
    /// at install.
    /// </summary>
    private void SchedulePreview()
    {
        // Cancelling the previous token aborts its delay or request, so any edit within 400 ms
        // replaces the pending call.
        _previewCts?.Cancel();
        var cts = new CancellationTokenSource();
        _previewCts = cts;
        var values = Snapshot();   // copied here on the UI thread, where the form edits _values
        // Runs off the UI thread; every control change inside goes through DispatcherQueue.
        _ = Task.Run(async () =>
        {
            try
            {
                // On cancellation the delay throws OperationCanceledException, which the first
                // catch below swallows.
                await Task.Delay(400, cts.Token); // let the user finish typing
                var token = App.Auth.Token;
                // No token or no open form ends the attempt quietly, leaving the preview box as it
                // was.
                if (string.IsNullOrEmpty(token) || _current is null) return;
                var p = await App.Api.StorePreviewAsync(token, _current.Id, values, cts.Token);
                // Checked again after the request, so a preview superseded while in flight is
                // dropped.
                if (cts.IsCancellationRequested) return;
                DispatcherQueue.TryEnqueue(() =>
                {
                    PreviewTitle.Text = p.Title;
                    // The first fire date, or a dash if there is none. The per-round count is
                    // added only when above one, and the number of reminders to be created only
                    // when above one.
                    var bits = "首次提醒：" + (p.FirstFireDate ?? "—");
                    if (p.FireTimes > 1) bits += $"　每轮提醒 {p.FireTimes} 次";
                    if (p.Count > 1) bits += $"　会创建 {p.Count} 条";
                    PreviewDate.Text = bits;
                    PreviewBox.Visibility = Visibility.Visible;
                });
            }
            catch (OperationCanceledException) { }
            catch
            {
                // No preview is safe, nothing gets created until Install. Hide whatever
                // the previous values left there, because that preview described inputs
                // the user has already changed and a confident wrong date is worse.
                if (!cts.IsCancellationRequested)
                    DispatcherQueue.TryEnqueue(() => PreviewBox.Visibility = Visibility.Collapsed);
            }
        });
    }

    /// <summary>
    /// A shallow copy: arrays inside are shared, but the builders always replace arrays in _values
    /// rather than change them in place.
    /// </summary>
    private Dictionary<string, object?> Snapshot() => new(_values);

    /// <summary>
    /// Checks locally only that a form is open, no install is running and a channel is chosen. All
    /// checking of the field values is left to the server.
    /// </summary>
    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (_busy || _current is null) return;
        if (_channels.Count == 0) { Fail("选一个提醒方式，一个都不选的话到点了没法通知你。"); return; }
        // The flag and the disabled button are set before the first await; finally restores both
        // on every path, including the early return below.
        _busy = true; InstallButton.IsEnabled = false; FormError.Visibility = Visibility.Collapsed;
        try
        {
            var token = App.Auth.Token;
            if (string.IsNullOrEmpty(token)) { Fail("登录已失效，请重新扫码登录"); return; }
            // The server gets a fresh snapshot, and ToArray copies the channel set.
            await App.Api.StoreInstallAsync(token, _current.Id, Snapshot(), _channels.ToArray());
            await App.Store.LoadAsync(default, false);
            // OnBack reloads the list, so the card now shows it as added.
            OnBack(this, new RoutedEventArgs()); // back to the list, which now reads 已添加
        }
        catch (ApiException ex) { Fail(ex.Message); }
        catch (Exception ex) { Log.W("store install failed: " + ex.Message); Fail("添加失败，请稍后重试"); }
        finally { _busy = false; InstallButton.IsEnabled = true; }
    }

    /// <summary>
    /// Shows the message in FormError; OpenForm hides it again, and so does each new install
    /// attempt.
    /// </summary>
    private void Fail(string msg) { FormError.Text = msg; FormError.Visibility = Visibility.Visible; }

    // ------------------------------------------------------------------ helpers

    private static string StrOf(JsonElement e) => e.ValueKind switch { JsonValueKind.String => e.GetString() ?? "", JsonValueKind.Number => e.ToString(), _ => "" };
    /// <summary>
    /// Unlike StrOf, every kind other than string becomes text through ToString, so numbers compare
    /// by their JSON form: 3 gives "3".
    /// </summary>
    private static string RawOf(JsonElement e) => e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : e.ToString();
    /// <summary>
    /// Turns an option value into what the payload carries: whole numbers that fit an int stay int,
    /// other numbers become double (1.5), booleans stay bool, and any other kind is read as a
    /// string with null giving an empty string.
    /// </summary>
    private static object? JsonValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt32(out int n) ? (object)n : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => e.GetString() ?? "",
    };
    /// <summary>
    /// Accepts hours:minutes with hours 0–23 and minutes 0–59. "7:5" parses to 07:05, while
    /// "24:00", "08:00:00" and null fail and leave ts at zero.
    /// </summary>
    private static bool TryParseHm(string s, out TimeSpan ts)
    {
        ts = default;
        var p = (s ?? "").Split(':');
        if (p.Length != 2 || !int.TryParse(p[0], out var h) || !int.TryParse(p[1], out var m)) return false;
        if (h is < 0 or > 23 || m is < 0 or > 59) return false;
        ts = new TimeSpan(h, m, 0);
        return true;
    }
}
