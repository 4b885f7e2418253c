/*
 * Runs the window that creates a new reminder or edits an existing one, and allows at most one
 * such window open at a time. The constructor sizes and centres the window, generates the type
 * grid, segment, chip and channel buttons inside grids declared in XAML, then copies an existing
 * reminder's JSON config into the controls when editing. The instance fields hold the current
 * selections; click handlers change them and call the matching Paint method, which recolours
 * buttons by overriding their theme resources. OnCreate validates the input, turns it into a
 * per-type anonymous config through BuildConfig, and submits it through App.Store's CreateAsync or
 * EditAsync. The window closes only after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DingdingReminder.App.Platform;
using DingdingReminder.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace DingdingReminder.App.Views
{
    /// <summary>
    /// 添加提醒弹窗：类型、标题、类型各自的时间设置、
    /// 提前、渠道。窗口管自己的创建状态，不碰首页。
    /// </summary>
    public sealed partial class NewReminderDialog : Window
    {
        // 同一时刻只允许一个添加窗口——连点三下“待办”不能开出三个。
        private static NewReminderDialog? _open;

        /// <summary>打开添加提醒窗口。若已有一个在开着，就把它顶到最前，不再开新的。</summary>
        public static void Open(Reminder? edit = null)
        {
            // Activate on a window that is already gone can throw. The catch clears the stale
            // reference and falls through, so a fresh window is created instead.
            if (_open is { } existing)
            {
                try { existing.Activate(); return; }
                catch { _open = null; }   // 窗口被手动关掉后引用会失效，此时按没有处理
            }

            var win = new NewReminderDialog(edit);
            _open = win;
            // The Closed handler clears _open only while it still points at this window. A later
            // window registered in _open is therefore not forgotten when an older one closes.
            win.Closed += (_, _) =>
            {
                if (ReferenceEquals(_open, win)) _open = null;
            };
            win.Activate();
        }

        /// <summary>
        /// Font family used for every glyph icon in the type grid and the channel chips.
        /// </summary>
        private const string IconFontName = "Segoe MDL2 Assets";

        /// <summary>
        /// Array order decides grid placement: entry i goes to column i % 3 and row i / 3, so the
        /// six entries fill two rows of three. For example, Weekly is at index 3 and lands in
        /// column 0, row 1. Each button's Tag carries the ReminderType.
        /// </summary>
        private static readonly (ReminderType Type, string Icon, string Label)[] TypeDefs =
        {
            (ReminderType.Todo, "\uE8FB", "待办"),
            (ReminderType.Birthday, "\uE735", "纪念日"),
            (ReminderType.Annual, "\uE895", "周期"),
            (ReminderType.Weekly, "\uE787", "星期"),
            (ReminderType.Countdown, "\uE916", "倒计时"),
            (ReminderType.Health, "\uE95E", "健康"),
        };

        /// <summary>
        /// Values are days. AdvanceBox items are added in the same order, so
        /// AdvanceBox.SelectedIndex indexes this array both when prefilling and when submitting.
        /// The value 0 is shown as the same-day option.
        /// </summary>
        private static readonly int[] AdvanceOptions = { 0, 1, 2, 3, 5, 7, 14, 30 };

        /// <summary>
        /// Key is used as the button Tag, checked against App.Store.ChannelBlock, stored in
        /// _channels and sent as the notification list. Name is only the visible label.
        /// </summary>
        private static readonly (string Key, string Name)[] Channels =
        {
            ("wechat", "微信"), ("email", "邮件"), ("sms", "短信"), ("voice", "电话"),
        };

        /// <summary>
        /// These fields are the single source of truth for the form. Click handlers write them, the
        /// Paint methods read them to colour buttons, and BuildConfig reads them to produce the
        /// submitted config.
        /// </summary>
        private ReminderType _type = ReminderType.Todo;
        private bool _lunar;
        /// <summary>
        /// Holds one of the WeeklySeg keys. BuildConfig treats any value other than all, workday or
        /// interval as custom.
        /// </summary>
        private string _weeklyMode = "all";
        /// <summary>
        /// Backs the month chips of the Annual type. The constructor seeds it, and _days, with
        /// today's month and day. Birthday reads MonthBox and DayBox instead.
        /// </summary>
        private readonly HashSet<int> _months = new();
        private readonly HashSet<int> _days = new();
        /// <summary>
        /// Weekday numbers run 0–6, with 0 shown by WeekdayName as the first label. The default 1–5
        /// is the same set that the workday mode sends.
        /// </summary>
        private readonly HashSet<int> _weekdays = new() { 1, 2, 3, 4, 5 };
        /// <summary>
        /// Default selection for new reminders. PrefillEdit replaces it with the edited reminder's
        /// notification list.
        /// </summary>
        private readonly HashSet<string> _channels = new() { "wechat" };

        // 健康：一天里要在哪几个时刻提醒（可加多次）。默认 08:00 / 20:00。
        private readonly List<string> _healthTimes = new() { "08:00", "20:00" };

        // 非空表示这是「编辑」而不是创建：窗口的标题、按钮文案、预填、提交方式都跟着变。
        private readonly Reminder? _editTarget;
        private bool IsEdit => _editTarget is not null;

        /// <summary>
        /// Delegates to create mode with no reminder to edit.
        /// </summary>
        public NewReminderDialog() : this(null) { }

        public NewReminderDialog(Reminder? edit)
        {
            // Must be assigned before anything reads IsEdit, because the relabelling below and
            // PrefillEdit both depend on it.
            _editTarget = edit;
            InitializeComponent();

            if (IsEdit)
            {
                Title = "编辑提醒";
                HeaderText.Text = "编辑提醒";
                CreateBtn.Content = "保存";
            }

            // The content extends into the title bar and HeaderBar becomes the drag region. The
            // caption buttons are recoloured next so they sit on the dialog's own background.
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(HeaderBar);
            // 标题栏按钮：底色透明，前景与 hover 色跟弹窗配色一致。
            var titleBar = AppWindow.TitleBar;
            titleBar.ButtonBackgroundColor = Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
            titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 42, 42, 62);
            titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 236, 234, 245);    // #ECEAF5
            titleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 42, 42, 62);       // #2A2A3E

            // Work area of the display the window is on, falling back to the primary display.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            var width = 440;
            // 高度最多 660，且给工作区上下留出 80px。
            var height = Math.Min(660, area.Height - 80);
            AppWindow.Resize(new SizeInt32(width, height));
            // Centres the window inside the work area. For example, a work area 1920 px wide at X
            // = 0 gives X = (1920 − 440) / 2 = 740.
            AppWindow.Move(new PointInt32(
                area.X + (area.Width - width) / 2,
                area.Y + (area.Height - height) / 2));

            // Maximize and minimize are turned off only when the presenter is an
            // OverlappedPresenter; other presenters are left unchanged.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            // 圆角走 HWND 级别的 DWM 属性。
            var hwnd = WindowNative.GetWindowHandle(this);
            WindowCorner.Apply(hwnd);
            // 尺寸变化后重新应用一次。
            AppWindow.Changed += (_, args) =>
            {
                if (args.DidSizeChange) WindowCorner.Apply(hwnd);
            };

            // Today's date, taken from BeijingClock, preselects the Annual chips, the birthday
            // combo boxes and the date picker. MinDate is also set to today, so earlier dates
            // cannot be picked.
            var today = BeijingClock.Shared.Today;
            _months.Add(today.Month);
            _days.Add(today.Day);

            DatePick.Date = new DateTimeOffset(today.Year, today.Month, today.Day, 0, 0, 0, BeijingClock.Offset);
            DatePick.MinDate = new DateTimeOffset(today.Year, today.Month, today.Day, 0, 0, 0, BeijingClock.Offset);

            // Defaults for a new reminder: 09:00 for the reminder time, and 12:00 as the starting
            // value of the picker used to add health times.
            TimePick.Time = new TimeSpan(9, 0, 0);
            HealthTimePick.Time = new TimeSpan(12, 0, 0);

            // Item index equals month − 1 or day − 1. PrefillEdit subtracts 1 when loading and
            // BuildConfig adds 1 back when submitting.
            for (int m = 1; m <= 12; m++) MonthBox.Items.Add($"{m} 月");
            for (int d = 1; d <= 31; d++) DayBox.Items.Add($"{d} 日");
            MonthBox.SelectedIndex = today.Month - 1;
            DayBox.SelectedIndex = today.Day - 1;

            foreach (var d in AdvanceOptions) AdvanceBox.Items.Add(d == 0 ? "当天提醒" : $"提前 {d} 天");
            AdvanceBox.SelectedIndex = 0;

            // The generated controls are built before PrefillEdit runs, because PrefillEdit
            // repaints them from the values it loads.
            BuildTypeGrid();

            // BuildSeg receives a getter and a setter closure over the field. Switching calendar
            // also relabels the birthday date caption.
            BuildSeg(LunarSeg, new[] { ("false", "阳历"), ("true", "阴历") },
                () => _lunar ? "true" : "false",
                v => { _lunar = v == "true"; BirthDateLabel.Text = _lunar ? "阴历日期" : "阳历日期"; });

            // Changing the weekly mode only toggles the custom-weekday and interval sub-panes.
            BuildSeg(WeeklySeg, new[] { ("all", "每天"), ("workday", "工作日"), ("custom", "自选"), ("interval", "每隔几天") },
                () => _weeklyMode, v => { _weeklyMode = v; SyncWeekly(); });

            // The chip grids hold the sets by reference. Clicks mutate _months, _days and
            // _weekdays directly, and BuildConfig reads the same sets.
            BuildChips(MonthChips, Enumerable.Range(1, 12).ToArray(), 6,
                i => $"{i}月", _months);
            BuildChips(DayChips, Enumerable.Range(1, 31).ToArray(), 8,
                i => i.ToString(), _days);
            BuildChips(WeekChips, Enumerable.Range(0, 7).ToArray(), 7,
                WeekdayName, _weekdays);

            BuildChannels();

            // 健康的「每天时刻」本质上是一串自定义条目，所以胶囊条目可以增删。
            BuildHealthChips();

            SyncPanes();
            PrefillEdit();
            // 预填可能换了类型，按新类型再刷一次面板
            SyncPanes();

            // 再刷一次类型九宫的外观。
            PaintTypeGrid();
        }

        /// <summary>
        /// Maps weekday numbers 0–6 to chip labels. Any index outside that range throws.
        /// </summary>
        private static string WeekdayName(int i) => new[] { "日", "一", "二", "三", "四", "五", "六" }[i];

        /// <summary>编辑时把已有提醒的内容填进控件。不碰「创建」那条路径。</summary>
        private void PrefillEdit()
        {
            var e = _editTarget;
            if (e is null) return;
            TitleBox.Text = e.Title;
            _type = e.Type ?? ReminderType.Todo;

            var cfg = e.Config;
            // Only an object config is read; any other JSON kind leaves every control at its
            // default. Each key is optional and handled independently.
            if (cfg.ValueKind == JsonValueKind.Object)
            {
                // date, target_date and anchor_date all write DatePick. If more than one is
                // present, the last one read wins.
                if (cfg.TryGetProperty("date", out var d) && DateOnly.TryParse(d.GetString(), out var date))
                    DatePick.Date = new DateTimeOffset(date.Year, date.Month, date.Day, 0, 0, 0, BeijingClock.Offset);
                if (cfg.TryGetProperty("target_date", out var t) && DateOnly.TryParse(t.GetString(), out var tg))
                    DatePick.Date = new DateTimeOffset(tg.Year, tg.Month, tg.Day, 0, 0, 0, BeijingClock.Offset);
                // True for a JSON true, or for a number that fits in a byte and is nonzero.
                // Examples: 1 gives true, 0 gives false, and 300 gives false because TryGetByte
                // fails.
                if (cfg.TryGetProperty("is_lunar", out var lu))
                    _lunar = lu.ValueKind == JsonValueKind.True
                             || (lu.ValueKind == JsonValueKind.Number && lu.TryGetByte(out var lb) && lb != 0);
                // Stored months 1–12 become combo indexes 0–11. The day box works the same way for
                // days 1–31.
                if (cfg.TryGetProperty("month", out var mo) && mo.TryGetInt32(out var m1)) MonthBox.SelectedIndex = m1 - 1;
                if (cfg.TryGetProperty("day", out var da) && da.TryGetInt32(out var d1)) DayBox.SelectedIndex = d1 - 1;
                if (cfg.TryGetProperty("mode", out var mode) && mode.GetString() is { } wm) _weeklyMode = wm;
                // 周期的月份/日期、自选星期：存着的数组替换默认值；每隔几天的间隔和起算日
                LoadInts("months", _months); LoadInts("days", _days); LoadInts("weekdays", _weekdays);
                // The interval is taken only when it is a JSON number that fits in an int.
                if (cfg.TryGetProperty("interval", out var itv) && itv.ValueKind == JsonValueKind.Number && itv.TryGetInt32(out var n1)) IntervalBox.Value = n1;
                if (cfg.TryGetProperty("anchor_date", out var an) && DateOnly.TryParse(an.GetString(), out var anchor))
                    DatePick.Date = new DateTimeOffset(anchor.Year, anchor.Month, anchor.Day, 0, 0, 0, BeijingClock.Offset);
                // A set is replaced only when its key holds an array. Non-integer elements are
                // skipped, so an empty or all-invalid array leaves the set empty. BuildConfig then
                // rejects that set for Annual and custom Weekly.
                void LoadInts(string name, HashSet<int> set)
                {
                    if (!cfg.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
                    set.Clear();
                    foreach (var x in arr.EnumerateArray())
                        if (x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var v)) set.Add(v);
                }
                // 纪念日种类
                if (cfg.TryGetProperty("anniversary_kind", out var ak) && ak.GetString() is { } kind)
                    AnniKindBox.SelectedIndex = kind switch { "wedding" => 1, "love" => 2, "job" => 3, "other" => 4, _ => 0 };
                // birth_year may be stored as a number or as a non-empty string. Either form is
                // shown as text in the year box.
                if (cfg.TryGetProperty("birth_year", out var by))
                {
                    if (by.ValueKind == JsonValueKind.Number && by.TryGetInt32(out var year))
                        BirthYearBox.Text = year.ToString();
                    else if (by.GetString() is { Length: > 0 } ys)
                        BirthYearBox.Text = ys;
                }
                // Stored health times replace the defaults. Non-string items are skipped and the
                // rest are sorted so the chips appear in order.
                if (cfg.TryGetProperty("intervals", out var iv) && iv.ValueKind == JsonValueKind.Array)
                {
                    _healthTimes.Clear();
                    foreach (var item in iv.EnumerateArray())
                        if (item.GetString() is { } s) _healthTimes.Add(s);
                    _healthTimes.Sort();
                }
            }

            // Reads a stored time such as "07:30" into the picker. A blank or unparsable time
            // keeps the 09:00 default.
            if (!string.IsNullOrWhiteSpace(e.Time) && TimeSpan.TryParse(e.Time, out var ts))
                TimePick.Time = ts;
            // IndexOf returns −1 for a value not in AdvanceOptions, and the clamp turns that into
            // index 0. For example, 7 selects index 5, while 4 falls back to the same-day option.
            AdvanceBox.SelectedIndex = Math.Clamp(Array.IndexOf(AdvanceOptions, e.AdvanceDays), 0, AdvanceOptions.Length - 1);

            // The notification list is copied as is, including channels the store currently
            // blocks. PaintChannels draws those as unselected, and OnCreate drops them before
            // submitting.
            _channels.Clear();
            foreach (var c in e.Notification) _channels.Add(c);

            // 把刚读进来的值刷到控件上（BuildSeg/BuildChips 那时候初值是空的，要重染一次）
            BirthDateLabel.Text = _lunar ? "阴历日期" : "阳历日期";
            PaintSeg(LunarSeg, () => _lunar ? "true" : "false");
            PaintSeg(WeeklySeg, () => _weeklyMode);
            PaintChips(MonthChips, _months);
            PaintChips(DayChips, _days);
            PaintChips(WeekChips, _weekdays);
            PaintChannels();
            // The health time list may have been replaced, so the chips are rebuilt rather than
            // repainted.
            BuildHealthChips();
        }

        // ── 类型九宫 ──

        private void BuildTypeGrid()
        {
            for (int i = 0; i < TypeDefs.Length; i++)
            {
                var (type, icon, label) = TypeDefs[i];
                var btn = new Button
                {
                    Tag = type, HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(0, 14, 0, 14), CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(1.5),
                    Content = new StackPanel
                    {
                        Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new FontIcon { Glyph = icon, FontSize = 20,
                                FontFamily = new FontFamily(IconFontName), HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock { Text = label, FontSize = 11,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                FontWeight = FontWeights.Medium },
                        },
                    },
                };
                // A click stores the type from the button's Tag, then SyncPanes repaints the grid
                // and switches the visible panes.
                btn.Click += (s, _) =>
                {
                    _type = (ReminderType)((Button)s!).Tag;
                    SyncPanes();
                };
                Grid.SetColumn(btn, i % 3);
                Grid.SetRow(btn, i / 3);
                TypeGrid.Children.Add(btn);
            }
            PaintTypeGrid();
        }

        /// <summary>
        /// Colours each type button by overriding the standard Button theme resource keys on that
        /// button alone. The selected type gets an accent border and foreground; the others get a
        /// transparent border.
        /// </summary>
        private void PaintTypeGrid()
        {
            var onBg = new SolidColorBrush(ColorHelper.FromArgb(255, 240, 238, 255));     // #F0EEFF
            var onHover = new SolidColorBrush(ColorHelper.FromArgb(255, 232, 229, 255));  // #E8E5FF
            var accent = new SolidColorBrush(ColorHelper.FromArgb(255, 108, 99, 255));    // #6C63FF
            var restBg = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 246, 250));   // #F5F6FA
            var restHover = new SolidColorBrush(ColorHelper.FromArgb(255, 239, 240, 245)); // #EFF0F5
            var transparent = new SolidColorBrush(Colors.Transparent);
            foreach (var child in TypeGrid.Children)
            {
                if (child is not Button btn || btn.Tag is not ReminderType type) continue;
                var on = type == _type;
                var resources = btn.Resources;
                resources["ButtonBackground"] = on ? onBg : restBg;
                resources["ButtonBackgroundPointerOver"] = on ? onHover : restHover;
                resources["ButtonBackgroundPressed"] = on ? onHover : restHover;
                resources["ButtonBorderBrush"] = on ? accent : transparent;
                resources["ButtonBorderBrushPointerOver"] = on ? accent : transparent;
                resources["ButtonBorderBrushPressed"] = on ? accent : transparent;
                resources["ButtonForeground"] = on
                    ? accent
                    : new SolidColorBrush(ColorHelper.FromArgb(255, 102, 102, 102));
                // Hover and press reuse the resting foreground brush, so text colour changes only
                // with selection.
                resources["ButtonForegroundPointerOver"] = resources["ButtonForeground"];
                resources["ButtonForegroundPressed"] = resources["ButtonForeground"];
                // 图标和文字跟着选中状态换色。
                var stack = btn.Content as StackPanel;
                // Relies on the content layout built in BuildTypeGrid: child 0 is the icon and
                // child 1 is the label. Both are coloured directly, and the selected label is also
                // made bolder.
                if (stack?.Children.Count >= 2)
                {
                    var restIconBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 136, 136, 136));
                    if (stack.Children[0] is FontIcon icon) icon.Foreground = on ? accent : restIconBrush;
                    if (stack.Children[1] is TextBlock label)
                    {
                        label.Foreground = on ? accent : restIconBrush;
                        label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Medium;
                    }
                }
            }
        }

        // ── 分段控件（仅剩阳/阴历 + 周期模式——九宫没走这里）──
        private void BuildSeg(Grid host, (string key, string label)[] items,
            Func<string> get, Action<string> set)
        {
            // Clearing first lets the same host be rebuilt. Each item gets a star column, so
            // segments share the width equally.
            host.ColumnDefinitions.Clear();
            host.Children.Clear();
            for (int i = 0; i < items.Length; i++)
            {
                host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var (key, label) = items[i];
                var btn = new Button
                {
                    Content = new TextBlock { Text = label, FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center },
                    Tag = key, HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(0, 8, 0, 8),
                    CornerRadius = new CornerRadius(8),
                };
                // The click writes the Tag through the setter, then repaints from the getter. The
                // highlight therefore follows the stored value, not merely the button that was
                // clicked.
                btn.Click += (s, _) =>
                {
                    set(((Button)s!).Tag.ToString()!);
                    PaintSeg(host, get);
                };
                Grid.SetColumn(btn, i);
                host.Children.Add(btn);
            }
            PaintSeg(host, get);
        }

        /// <summary>
        /// A segment counts as selected when its Tag string equals the getter's current value.
        /// Because keys within one control are distinct, at most one segment is highlighted.
        /// </summary>
        private static void PaintSeg(Grid host, Func<string> get)
        {
            // 分段控件内部：选中紫色，未选中浅灰，hover 加深
            var onBg = new SolidColorBrush(ColorHelper.FromArgb(255, 108, 99, 255));
            var onHover = new SolidColorBrush(ColorHelper.FromArgb(255, 125, 117, 255));
            var onPressed = new SolidColorBrush(ColorHelper.FromArgb(255, 90, 82, 224));
            var onFg = new SolidColorBrush(Colors.White);
            var restBg = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 246, 250));
            var restHover = new SolidColorBrush(ColorHelper.FromArgb(255, 236, 237, 243));
            var restPressed = new SolidColorBrush(ColorHelper.FromArgb(255, 227, 228, 234));
            var restFg = new SolidColorBrush(ColorHelper.FromArgb(255, 102, 102, 102));
            var transparent = new SolidColorBrush(Colors.Transparent);

            var cur = get();
            foreach (var child in host.Children)
            {
                if (child is not Button btn) continue;
                var on = btn.Tag?.ToString() == cur;
                var resources = btn.Resources;
                resources["ButtonBackground"] = on ? onBg : restBg;
                resources["ButtonBackgroundPointerOver"] = on ? onHover : restHover;
                resources["ButtonBackgroundPressed"] = on ? onPressed : restPressed;
                resources["ButtonForeground"] = on ? onFg : restFg;
                resources["ButtonForegroundPointerOver"] = on ? onFg : restFg;
                resources["ButtonForegroundPressed"] = on ? onFg : restFg;
                resources["ButtonBorderBrush"] = transparent;
                resources["ButtonBorderBrushPointerOver"] = transparent;
                resources["ButtonBorderBrushPressed"] = transparent;
                // Borders are removed outright, so segments are told apart only by fill and text
                // weight.
                btn.BorderThickness = new Thickness(0);
                // 选中时字重加粗
                if (btn.Content is TextBlock tb)
                    tb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        // ── 自选星期 / 自选日期（统一的胶囊选择器）──
        private void BuildChips(Grid host, int[] values, int perRow,
            Func<int, string> label, HashSet<int> selected)
        {
            // Rebuilds the chip grid from scratch with perRow equal-width columns.
            host.ColumnDefinitions.Clear();
            host.RowDefinitions.Clear();
            host.Children.Clear();
            for (int i = 0; i < perRow; i++)
                host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Ceiling division gives the row count. Examples: 31 days at 8 per row gives (31 + 7)
            // / 8 = 4 rows, the last holding 7 chips; 12 months at 6 per row gives 2 rows; 7
            // weekdays give 1 row.
            for (int r = 0; r < (values.Length + perRow - 1) / perRow; r++)
                host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < values.Length; i++)
            {
                var v = values[i];
                var btn = new Button
                {
                    Content = new TextBlock { Text = label(v), FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center },
                    Tag = v, HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(2), Padding = new Thickness(0, 8, 0, 8),
                    CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5), MinWidth = 0,
                };
                // Toggle: Remove returns false when the value was absent, and only then is it
                // added.
                btn.Click += (s, _) =>
                {
                    var key = (int)((Button)s!).Tag;
                    if (!selected.Remove(key)) selected.Add(key);
                    PaintChips(host, selected);
                };
                // Chips flow left to right; for example, day 9 (index 8) sits at column 0 of row
                // 1.
                Grid.SetColumn(btn, i % perRow);
                Grid.SetRow(btn, i / perRow);
                host.Children.Add(btn);
            }
            PaintChips(host, selected);
        }

        /// <summary>
        /// 胶囊：选中紫底白字 + 紫边；未选中白底灰边、hover 加深。
        /// </summary>
        private static void PaintChips(Grid host, HashSet<int> selected)
        {
            var onBg = new SolidColorBrush(ColorHelper.FromArgb(255, 108, 99, 255));
            var onHover = new SolidColorBrush(ColorHelper.FromArgb(255, 125, 117, 255));
            var onPressed = new SolidColorBrush(ColorHelper.FromArgb(255, 90, 82, 224));
            var accentBorder = onBg;
            var onFg = new SolidColorBrush(Colors.White);
            var restBg = new SolidColorBrush(Colors.White);
            // hover 底色 #F5F6FA
            var restHover = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 246, 250));
            var restPressed = new SolidColorBrush(ColorHelper.FromArgb(255, 236, 237, 243));
            var restBorder = new SolidColorBrush(ColorHelper.FromArgb(255, 208, 208, 208));
            var restFg = new SolidColorBrush(ColorHelper.FromArgb(255, 51, 51, 51));

            foreach (var child in host.Children)
            {
                // Only buttons with an int Tag are painted, and their state comes straight from
                // the shared set.
                if (child is not Button btn || btn.Tag is not int i) continue;
                var on = selected.Contains(i);
                var resources = btn.Resources;
                resources["ButtonBackground"] = on ? onBg : restBg;
                resources["ButtonBackgroundPointerOver"] = on ? onHover : restHover;
                resources["ButtonBackgroundPressed"] = on ? onPressed : restPressed;
                resources["ButtonForeground"] = on ? onFg : restFg;
                resources["ButtonForegroundPointerOver"] = on ? onFg : restFg;
                resources["ButtonForegroundPressed"] = on ? onFg : restFg;
                resources["ButtonBorderBrush"] = on ? accentBorder : restBorder;
                resources["ButtonBorderBrushPointerOver"] = on ? accentBorder : restBorder;
                resources["ButtonBorderBrushPressed"] = on ? accentBorder : restBorder;
                // 字重加粗
                if (btn.Content is TextBlock tb)
                    tb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        /// <summary>
        /// Each channel becomes a pill with an icon and its name, placed in the column that matches
        /// its position in Channels. Clicks go to OnChannelClick.
        /// </summary>
        private void BuildChannels()
        {
            var glyph = new Dictionary<string, string>
            {
                ["wechat"] = "\uE8F2",
                ["email"] = "\uE715",
                ["sms"] = "\uEC42",
                ["voice"] = "\uE717",
            };
            ChannelChips.Children.Clear();
            for (int i = 0; i < Channels.Length; i++)
            {
                var (key, name) = Channels[i];
                var btn = new Button
                {
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new FontIcon { Glyph = glyph[key], FontSize = 14,
                                FontFamily = new FontFamily(IconFontName) },
                            new TextBlock { Text = name, FontSize = 12 },
                        },
                    },
                    Tag = key, HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 7, 8, 7),
                    CornerRadius = new CornerRadius(20), BorderThickness = new Thickness(1.5),
                    MinWidth = 0,
                };
                btn.Click += OnChannelClick;
                Grid.SetColumn(btn, i);
                ChannelChips.Children.Add(btn);
            }
            PaintChannels();
        }

        /// <summary>
        /// Toggles a channel unless the store reports a block reason for it.
        /// </summary>
        private void OnChannelClick(object sender, RoutedEventArgs e)
        {
            var key = (string)((Button)sender).Tag;

            // 服务端拒绝过的渠道：当场告诉用户原因，别让他建一条永远送不到的提醒
            if (App.Store.ChannelBlock(key) is { } reason)
            {
                // A blocked channel shows the store's reason in ChannelTip and returns early,
                // leaving _channels unchanged.
                ChannelTip.Text = reason;
                ChannelTip.Visibility = Visibility.Visible;
                return;
            }

            // 改动之后把旧提示藏起来——它写的是上一次的判断
            if (!_channels.Remove(key)) _channels.Add(key);
            // After any successful toggle, a tip left from an earlier blocked click is hidden.
            ChannelTip.Visibility = Visibility.Collapsed;
            PaintChannels();
        }

        private void PaintChannels()
        {
            var accent = new SolidColorBrush(ColorHelper.FromArgb(255, 108, 99, 255));       // #6C63FF
            // Selected pills use the accent colour at partial alpha (33, 46 and 61 out of 255) for
            // rest, hover and press. The pill deepens on interaction while the accent text stays
            // readable.
            var onBg = new SolidColorBrush(ColorHelper.FromArgb(33, 108, 99, 255));
            var onHover = new SolidColorBrush(ColorHelper.FromArgb(46, 108, 99, 255));
            var onPressed = new SolidColorBrush(ColorHelper.FromArgb(61, 108, 99, 255));
            var accentBorder = new SolidColorBrush(ColorHelper.FromArgb(89, 108, 99, 255));
            var restBg = new SolidColorBrush(Colors.White);
            var restHover = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 246, 250)); // #F5F6FA
            var restBorder = new SolidColorBrush(ColorHelper.FromArgb(255, 208, 208, 208));
            var restFg = new SolidColorBrush(ColorHelper.FromArgb(255, 102, 102, 102));      // #666666

            foreach (var child in ChannelChips.Children)
            {
                if (child is not Button btn || btn.Tag is not string key) continue;
                // Blocked state is asked of the store on every repaint. A channel that becomes
                // blocked after being selected is drawn off even while it is still in _channels.
                var blocked = App.Store.ChannelBlock(key) is not null;
                var on = _channels.Contains(key) && !blocked;
                var resources = btn.Resources;
                resources["ButtonBackground"] = on ? onBg : restBg;
                resources["ButtonBackgroundPointerOver"] = on ? onHover : restHover;
                resources["ButtonBackgroundPressed"] = on ? onPressed : restBg;
                resources["ButtonForeground"] = on ? accent : restFg;
                resources["ButtonForegroundPointerOver"] = on ? accent : restFg;
                resources["ButtonForegroundPressed"] = on ? accent : restFg;
                resources["ButtonBorderBrush"] = on ? accentBorder : restBorder;
                resources["ButtonBorderBrushPointerOver"] = on ? accentBorder : restBorder;
                resources["ButtonBorderBrushPressed"] = on ? accentBorder : restBorder;
                // 被服务端拒绝的渠道画淡一点，让人一眼看出这个格子现在用不了。
                btn.Opacity = blocked ? 0.4 : 1;
                // 字重加粗
                if (btn.Content is TextBlock tb)
                    tb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        // ── 健康：每天时刻（可加多次）──

        private void BuildHealthChips()
        {
            // The health chips are rebuilt in full on every change instead of being patched.
            HealthChips.Children.Clear();
            // With no times left, only a hint text is shown. BuildConfig refuses to submit Health
            // with an empty list.
            if (_healthTimes.Count == 0)
            {
                HealthChips.Children.Add(new TextBlock { Text = "还没有添加时刻", FontSize = 12,
                    Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 155, 149, 181)) });   // #9B95B5
                return;
            }
            var accentBg = new SolidColorBrush(ColorHelper.FromArgb(255, 108, 99, 255));
            var accentHover = new SolidColorBrush(ColorHelper.FromArgb(255, 125, 117, 255));
            var accentPressed = new SolidColorBrush(ColorHelper.FromArgb(255, 90, 82, 224));
            var white = new SolidColorBrush(Colors.White);
            var transparent = new SolidColorBrush(Colors.Transparent);
            // Each chip's Tag is its time string. Because OnAddHealthTime never adds duplicates,
            // removing by that string deletes exactly the clicked entry.
            foreach (var t in _healthTimes)
            {
                var chip = new Button
                {
                    Content = new TextBlock { Text = $"{t}  ✕", FontSize = 12 },
                    Tag = t, Padding = new Thickness(14, 6, 14, 6),
                    CornerRadius = new CornerRadius(20), BorderThickness = new Thickness(0), MinWidth = 0,
                };
                ToolTipService.SetToolTip(chip, "点一下删掉这个时刻");
                chip.Click += (s, _) =>
                {
                    _healthTimes.Remove(((Button)s!).Tag.ToString()!);
                    BuildHealthChips();
                };
                chip.Resources["ButtonBackground"] = accentBg;
                chip.Resources["ButtonBackgroundPointerOver"] = accentHover;
                chip.Resources["ButtonBackgroundPressed"] = accentPressed;
                chip.Resources["ButtonForeground"] = white;
                chip.Resources["ButtonForegroundPointerOver"] = white;
                chip.Resources["ButtonForegroundPressed"] = white;
                chip.Resources["ButtonBorderBrush"] = transparent;
                chip.Resources["ButtonBorderBrushPointerOver"] = transparent;
                chip.Resources["ButtonBorderBrushPressed"] = transparent;
                HealthChips.Children.Add(chip);
            }
        }

        /// <summary>
        /// Formats the picker value as zero-padded HH:mm, for example 7 h 5 min becomes "07:05".
        /// Zero padding keeps the string sort chronological. A time that is already listed is
        /// ignored, but the chips are still rebuilt.
        /// </summary>
        private void OnAddHealthTime(object sender, RoutedEventArgs e)
        {
            var t = HealthTimePick.Time;
            var s = $"{t.Hours:D2}:{t.Minutes:D2}";
            if (!_healthTimes.Contains(s)) { _healthTimes.Add(s); _healthTimes.Sort(); }
            BuildHealthChips();
        }

        /// <summary>
        /// Shows the pane belonging to _type and hides the others. The placeholder text and the
        /// date caption also follow the type.
        /// </summary>
        private void SyncPanes()
        {
            PaintTypeGrid();
            TitleBox.PlaceholderText = _type switch
            {
                ReminderType.Birthday => "纪念什么？",
                ReminderType.Countdown => "倒数什么？",
                ReminderType.Health => "吃什么药 / 做什么",
                _ => "要提醒什么？",
            };
            DatePane.Visibility = _type is ReminderType.Todo or ReminderType.Countdown
                ? Visibility.Visible : Visibility.Collapsed;
            DateLabel.Text = _type == ReminderType.Countdown ? "目标日期" : "哪一天";
            BirthdayPane.Visibility = _type == ReminderType.Birthday
                ? Visibility.Visible : Visibility.Collapsed;
            AnnualPane.Visibility = _type == ReminderType.Annual
                ? Visibility.Visible : Visibility.Collapsed;
            WeeklyPane.Visibility = _type == ReminderType.Weekly
                ? Visibility.Visible : Visibility.Collapsed;
            HealthPane.Visibility = _type == ReminderType.Health
                ? Visibility.Visible : Visibility.Collapsed;
            // Health hides the single-time row because its reminder times come from the chip list.
            TimeRow.Visibility = _type == ReminderType.Health ? Visibility.Collapsed : Visibility.Visible;
            // Weekly and Health hide the advance row, and its selection is then not user-visible.
            AdvanceRow.Visibility = _type is ReminderType.Weekly or ReminderType.Health
                ? Visibility.Collapsed : Visibility.Visible;
            // Weekly is the only type with sub-panes, so its mode is re-applied whenever the type
            // changes to it.
            if (_type == ReminderType.Weekly) SyncWeekly();
        }

        private void SyncWeekly()
        {
            WeekdayPane.Visibility = _weeklyMode == "custom" ? Visibility.Visible : Visibility.Collapsed;
            IntervalPane.Visibility = _weeklyMode == "interval" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Validation order: a non-empty trimmed title, then a config from BuildConfig, then at
        /// least one unblocked channel. Only after all three pass does it submit.
        /// </summary>
        private async void OnCreate(object sender, RoutedEventArgs args)
        {
            var title = TitleBox.Text?.Trim() ?? "";
            if (title.Length == 0) { Fail("提醒内容不能为空"); return; }
            object config;
            // BuildConfig reports missing selections by throwing a plain Exception, whose message
            // is shown through Fail.
            try { config = BuildConfig(); }
            catch (Exception e) { Fail(e.Message); return; }
            _channels.RemoveWhere(c => App.Store.ChannelBlock(c) is not null);   // 被拒的渠道画成没选，也就不提交
            // For example, if SMS is the only selection and the store blocks it, the line above
            // empties _channels and this check fails. The removal is kept in _channels even when
            // the check fails.
            if (_channels.Count == 0) { Fail("至少选一种提醒方式"); return; }

            // Health sends a fixed 09:00 because its time row is hidden; the actual daily moments
            // travel in the config's intervals array.
            var time = _type == ReminderType.Health ? "09:00"
                : $"{TimePick.Time.Hours:D2}:{TimePick.Time.Minutes:D2}";
            // A SelectedIndex of −1 (nothing selected) is clamped to 0, which means same-day.
            var advance = AdvanceOptions[Math.Clamp(AdvanceBox.SelectedIndex, 0, AdvanceOptions.Length - 1)];

            // The button stays disabled across the await, and after a save until the window
            // closes, so a second click cannot submit twice.
            // When editing, the title is compared after trimming, so adding only spaces counts as
            // unchanged.
            CreateBtn.IsEnabled = false;

            // 编辑时标题没改就按 null 传
            var ok = IsEdit
                ? await App.Store.EditAsync(_editTarget!,
                      title == _editTarget!.Title ? null : title,
                      config, advance, time, _channels.ToArray(), default)
                : await App.Store.CreateAsync(
                      title,
                      _type, config, advance, time, _channels.ToArray(), default);
            // The button is re-enabled only when the save failed, so the user can correct the form
            // and retry.
            CreateBtn.IsEnabled = !ok;

            if (ok)
            {
                // 保存时去掉了标题里的特殊符号，要告诉用户一声，
                // 否则他打的和保存的不是同一句话。
                if (App.Store.TitleSanitizedNotice)
                {
                    // The flag is cleared here so the notice appears once per sanitized save.
                    App.Store.TitleSanitizedNotice = false;
                    Notice("标题中的特殊符号已自动去除");
                    await Task.Delay(1600);     // 让人看清楚再关，否则这句话还没读完弹窗就没了
                }
                // Reached only on success. Closing fires the Closed handler from Open, which
                // releases the single-window slot.
                Close();
            }
            else
                Fail(App.Store.ErrorText ?? (IsEdit ? "保存失败，请重试" : "创建失败，请重试"));
        }

        /// <summary>
        /// Shows an error in the shared message area under the form.
        /// </summary>
        private void Fail(string msg)
        {
            ErrText.Text = msg;
            ErrBorder.Visibility = Visibility.Visible;
        }

        private void Notice(string msg)
        {
            // Reuses the same text block and border as Fail, but turns the text gray so the
            // message reads as information, not an error.
            ErrText.Text = msg;
            ErrText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128));  // #6b7280 灰
            ErrBorder.Visibility = Visibility.Visible;
        }

        /// <summary>按当前类型收集各自控件里的设置，生成提交用的配置。</summary>
        private object BuildConfig()
        {
            // Falls back to today when the picker has no date. .Date drops the time of day and the
            // value is formatted as yyyy-MM-dd. The same string serves as date, target_date or
            // anchor_date depending on the type.
            var date = (DatePick.Date?.DateTime ?? DateTime.Today).Date;
            var iso = date.ToString("yyyy-MM-dd");
            switch (_type)
            {
                case ReminderType.Todo:
                    return new { date = iso };
                case ReminderType.Countdown:
                    return new { target_date = iso };
                case ReminderType.Birthday:
                {
                    var m = MonthBox.SelectedIndex + 1;
                    var d = DayBox.SelectedIndex + 1;
                    // Mirrors the index mapping in PrefillEdit. Index 0, or any index without a
                    // match, yields birthday.
                    var kind = AnniKindBox.SelectedIndex switch
                    {
                        1 => "wedding", 2 => "love", 3 => "job", 4 => "other", _ => "birthday",
                    };
                    // 出生年可空：没填或不合理就不带 birth_year
                    var year = int.TryParse(BirthYearBox.Text?.Trim(), out var y) && y > 1900 ? y : 0;
                    // Four object shapes exist so that birth_year is left out entirely when no
                    // valid year was given. For example, "1985" is included, while "1900", "abc"
                    // or an empty box yields 0 and is omitted.
                    if (_lunar)
                        return year > 0
                            ? (object)new { is_lunar = true, month = m, day = d, birth_year = year, anniversary_kind = kind }
                            : new { is_lunar = true, month = m, day = d, anniversary_kind = kind };
                    return year > 0
                        ? (object)new { is_lunar = false, month = m, day = d, birth_year = year, anniversary_kind = kind }
                        : new { is_lunar = false, month = m, day = d, anniversary_kind = kind };
                }
                case ReminderType.Annual:
                    if (_months.Count == 0) throw new Exception("至少选一个月份");
                    if (_days.Count == 0) throw new Exception("至少选一个日期");
                    // Sets have no order, so they are sorted ascending before sending; months
                    // clicked as 12 then 3 are sent as [3, 12].
                    return new { months = _months.OrderBy(x => x).ToArray(), days = _days.OrderBy(x => x).ToArray() };
                case ReminderType.Weekly:
                    switch (_weeklyMode)
                    {
                        // The all and workday modes send fixed weekday lists and ignore the custom
                        // selection in _weekdays.
                        case "all": return new { mode = "all", weekdays = new[] { 0, 1, 2, 3, 4, 5, 6 } };
                        case "workday": return new { mode = "workday", weekdays = new[] { 1, 2, 3, 4, 5 } };
                        case "interval":
                            // An empty number box gives NaN, which becomes 2. Any other value is
                            // truncated by the cast, so 3.7 is sent as 3. The anchor is the picked
                            // date.
                            var n = double.IsNaN(IntervalBox.Value) ? 2 : (int)IntervalBox.Value;
                            return new { mode = "interval", interval = n, anchor_date = iso };
                        // Covers custom and any mode string that is not recognized.
                        default:
                            if (_weekdays.Count == 0) throw new Exception("至少选一个星期");
                            return new { mode = "custom", weekdays = _weekdays.OrderBy(x => x).ToArray() };
                    }
                case ReminderType.Health:
                    // 健康：按列出的每天时刻提醒。
                    if (_healthTimes.Count == 0) throw new Exception("至少加一个提醒时刻");
                    return new { intervals = _healthTimes.ToArray() };
                default:
                    return new { date = iso };
            }
        }
    }
}
