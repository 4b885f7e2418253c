/*
 * Holds the signed-in user's reminder data, keeps it in step with the server through ApiClient,
 * and raises Changed after each update so views can redraw. LoadAsync is the one refresh path.
 * Behind a one-at-a-time semaphore it fetches the active list, the completed list and stats on
 * every call. The slower send logs, holidays, user, membership and check-in data are fetched only
 * on a full load or once 30 minutes have passed. Complete, reopen and remove drop the item locally
 * before calling the API, then reload to reconcile. Logging in starts a background sync loop, and
 * any other auth state cancels it and clears all data through Reset.
 */
using System.Linq;
using System.Text.Json;

namespace DingdingReminder.Core;

/// 提醒数据（快的接口进，慢的接口出）：列表 + 统计每刷都拉，账号/日志/节假日隔一阵子拉（对应 ReminderStore.swift）。
public sealed class ReminderStore
{
    private readonly ApiClient _api; private readonly AuthStore _auth;
    /// <summary>
    /// Cancellation source for the running auto-sync loop; StartAutoSync replaces it and
    /// StopAutoSync cancels it.
    /// </summary>
    private CancellationTokenSource? _autoCts;
    /// <summary>
    /// Last auth state seen, so OnAuthChanged can ignore Changed events that leave the state as it
    /// was.
    /// </summary>
    private AuthState _lastAuth;
    /// <summary>
    /// Only the not-done entries from the first page of up to 100 active reminders; each update
    /// replaces the whole list instead of mutating it.
    /// </summary>
    public IReadOnlyList<Reminder> Items { get; private set; } = Array.Empty<Reminder>();      // 待办/进行中
    public IReadOnlyList<Reminder> Completed { get; private set; } = Array.Empty<Reminder>();  // 已办（近 60 条）
    public IReadOnlyList<SendLog> Logs { get; private set; } = Array.Empty<SendLog>();
    public IReadOnlyList<Holiday> Holidays { get; private set; } = Array.Empty<Holiday>();
    public string? ErrorText { get; private set; }
    /// <summary>
    /// Set from the result of the most recent create or update call; it stays settable so the UI
    /// can clear it once the notice has been shown.
    /// </summary>
    public bool TitleSanitizedNotice { get; set; }
    public string Keyword { get; set; } = "";                      // 搜索框内容（当前视图级）
    public bool Loading { get; private set; }
    public UserInfo? Me { get; private set; }                      // 账号 = 用户信息（slow 才拉）

    public bool IsMember { get; private set; }
    public Growth? GrowthInfo { get; private set; }
    public ReminderStats? Stats { get; private set; }               // 统计 = 用户的，登录后底栏要
    public CheckinInfo? Checkin { get; private set; }
    /// <summary>
    /// Stays 0 when the user info has no register time or the time cannot be parsed.
    /// </summary>
    public int UsedDays { get; private set; }                       // 注册至今的天数，关于页的「使用 {n} 天」

    public ReminderStore(ApiClient api, AuthStore auth)
    {
        _api = api; _auth = auth;
        // Captured at construction, so the first Changed event only acts if the state really
        // differs.
        _lastAuth = _auth.State;
        _auth.Changed += OnAuthChanged;
    }

    /// 登录状态变了：登录后开自动同步；退出登录就停掉同步并清空数据。
    private void OnAuthChanged()
    {
        var a = _auth.State;
        // A repeated event with the same state neither restarts sync nor wipes data.
        if (a == _lastAuth) return;
        _lastAuth = a;
        // Every state other than LoggedIn is handled as logged out.
        if (a == AuthState.LoggedIn) { StartAutoSync(); return; }
        StopAutoSync();
        Reset();
        Notify();
    }

    /// 某个发送通道没准备好时给一句人话原因；nil 就是通（会员相关通道一并看会员身份，对应 Swift channelBlock）。
    public string? ChannelBlock(string key)
    {
        // Until user info has loaded (before the first slow pull, or after Reset), no channel is
        // reported as blocked.
        if (Me is null) return null;
        return key switch
        {
            "wechat" => Me.WechatReady ? null : "请去微信小程序「叮叮提醒」开通微信提醒",
            "email" => Me.EmailReady ? null : "还没填邮箱，请去微信小程序「叮叮提醒」设置",
            "sms" or "voice" => !IsMember
                ? "短信和电话是会员权益，请去微信小程序「叮叮提醒」开通会员"
                : (Me.PhoneReady ? null : "还没绑定手机号，请去微信小程序「叮叮提醒」绑定"),
            _ => null,
        };
    }

    /// <summary>
    /// The auto-sync loop runs LoadAsync inside Task.Run, so handlers can be invoked off the UI
    /// thread.
    /// </summary>
    public event Action? Changed;
    private void Notify() => Changed?.Invoke();

    public async Task LoadAsync(CancellationToken ct = default, bool full = false)
    {
        // The token is read once so that, after each await, a logout or account switch shows up as
        // a different token.
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return;
        // Calls queue instead of overlapping; if the wait is cancelled, nothing is touched, not
        // even Loading.
        try { await _gate.WaitAsync(ct); } catch { return; }  // 请求串行化（像后台 URLSession）
        Loading = true; Notify();
        try
        {
            // Both requests start before either is awaited, so they run concurrently.
            var active = _api.RemindersAsync(token, page: 1, pageSize: 100, ct);  // 待办/进行中：最多 100 条
            var done = _api.CompletedAsync(token, size: 60, ct);                  // 已办区：近 60 条（含已发送）
            await Task.WhenAll(active, done);
            // Returning here still runs the finally block, which clears Loading and releases the
            // gate.
            if (_auth.Token != token) return;   // 这期间退出/换了账号：不写回旧账号的数据
            // 待办区只留没完成的
            Items = active.Result.List.Where(x => !x.IsDone).ToList();
            Completed = done.Result.List;
            ErrorText = null;
            // A stats failure is silent and keeps the previous Stats.
            try { Stats = await _api.StatsAsync(token, ct); } catch { }

            // _slowAt is set before the slow calls run, so a failed slow pull waits the full 30
            // minutes before it is tried again. MinValue (also set by Reset) makes the first load always do it.
            if (_auth.Token == token && (full || DateTime.UtcNow - _slowAt > SlowGap))
            {
                _slowAt = DateTime.UtcNow;
                // Each slow call stands alone: any exception, including cancellation, is
                // swallowed, the old value is kept, and the remaining calls still run.
                try { var j = await _api.SendLogsAsync(token, ct: ct); Logs = ParseLogs(j); } catch { }
                try { var j = await _api.HolidaysAsync(token, ct); Holidays = ParseHolidays(j); } catch { }
                try { var j = await _api.MeAsync(token, ct); Me = JsonSerializer.Deserialize<UserInfo>(j.GetRawText()); } catch { }
                try { var m = await _api.MembershipAsync(token, ct); GrowthInfo = m.Growth; IsMember = m.IsMember; } catch { }
                try { Checkin = await _api.CheckinInfoAsync(token, ct); } catch { }
                // Uses whatever Me holds now, which is the previous value if MeAsync just failed.
                UsedDays = DaysSinceRegister(Me?.RegisterTime);
            }
        }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); }   // 未登录（或登录过期）→ 跳登录页
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }   // 停了自动同步（退出登录），不算出错
        catch (Exception e) { ErrorText = e.Message; }
        finally { Loading = false; _gate.Release(); Notify(); }
    }

    /// 完成一条（我知道了）：乐观移除 → 调 API → 静默刷新（对应 complete(_:)）。
    public async Task CompleteAsync(Reminder r, CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return;
        // Optimistic removal so the UI updates before the server answers.
        Items = Items.Where(x => x.Id != r.Id).ToList();
        Notify();
        try { await _api.SetStatusAsync(token, r.Id, "completed", ct); await LoadAsync(ct); }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); }
        catch (Exception e) { await LoadAsync(ct); ErrorText = e.Message; Notify(); }
    }

    /// 已完成提醒重新打开（对应 reopen(_:)）：乐观移掉，失败重拉。
    public async Task ReopenAsync(Reminder r, CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return;
        Completed = Completed.Where(x => x.Id != r.Id).ToList();
        Notify();
        try { await _api.SetStatusAsync(token, r.Id, "active", ct); await LoadAsync(ct); }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); }
        catch { await LoadAsync(ct); ErrorText = "恢复失败"; Notify(); }
    }

    /// 删掉一条（对应 remove(_:)）：乐观移除 + 解调度（服务端定闹钟；失败就重拉）。
    public async Task RemoveAsync(Reminder r, CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return;
        Items = Items.Where(x => x.Id != r.Id).ToList();
        Notify();
        // A successful delete does not reload; the local removal stands until the next sync.
        try { await _api.RemoveAsync(token, r.Id, ct); }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); }
        catch { await LoadAsync(ct); }
    }

    /// 编辑一条提醒；成功→重拉、返回 true；失败→报错、返回 false（对应 edit(...)）。
    public async Task<bool> EditAsync(Reminder r, string title, object? config, int? advanceDays,
                                      string time, string[] notification, CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return false;
        try
        {
            // The API result says whether the server changed the title, and the flag drives a
            // one-off notice.
            TitleSanitizedNotice = await _api.UpdateAsync(token, r.Id, title, config, advanceDays,
                                                          time, notification, ct);
            await LoadAsync(ct);
            return true;
        }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); return false; }
        catch (Exception e) { ErrorText = e.Message; Notify(); return false; }
    }

    /// ---- 后台/前台（对应 setForeground / startAutoSync / stopAutoSync）----

    public bool Foreground
    {
        get => _foreground;
        // Becoming foreground triggers an immediate fire-and-forget load. A delay already running
        // in the sync loop is not shortened; the new interval applies from the next wait.
        set { if (_foreground != value) { _foreground = value; if (value) _ = LoadAsync(); } }
    }

    /// 自动同步：前台 60s 拉一次 / 恢复即拉，后台 5 分钟（免唤醒醒不来）。
    public void StartAutoSync(TimeSpan? interval = null)
    {
        // Cancelling the previous loop keeps at most one sync loop active.
        _autoCts?.Cancel();
        _autoCts = new CancellationTokenSource();
        var ct = _autoCts.Token;
        // A supplied interval overrides both the foreground and the background period.
        var fg = interval ?? TimeSpan.FromSeconds(60);
        var bg = interval ?? TimeSpan.FromMinutes(5);
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await LoadAsync(ct);
                // _foreground is read on every pass, so the interval follows the current
                // foreground state.
                try { await Task.Delay(_foreground ? fg : bg, ct); }
                catch { break; }
            }
        }, ct);
    }

    public void StopAutoSync() => _autoCts?.Cancel();

    /// 极简闭环「+」：今天 ＋ 09:00 ＋ 微信（对应 quickAdd）。
    public async Task QuickAddAsync(string title, CancellationToken ct = default)
    {
        // The date comes from the Beijing calendar and is formatted year-month-day to match the
        // server's config.
        var date = BeijingClock.Shared.Today.ToString("yyyy-MM-dd");
        // The bool result is ignored; failures surface through ErrorText set in CreateAsync.
        await CreateAsync(title, ReminderType.Todo, new { date },
                          0, "09:00", new[] { "wechat" }, ct);
    }

    /// 登录前/切换账号时清空（对应 reset()）。
    public void Reset()
    {
        Items = Array.Empty<Reminder>(); Completed = Array.Empty<Reminder>(); Logs = Array.Empty<SendLog>();
        Holidays = Array.Empty<Holiday>(); Me = null; GrowthInfo = null; Stats = null;
        // Setting _slowAt to MinValue makes the next LoadAsync do the slow pull at once.
        Checkin = null; UsedDays = 0; ErrorText = null; _slowAt = DateTime.MinValue;
    }

    /// ---- 派生分区（一页，无 Tab：对应 HomeGroups / groups(...) / AnniversaryCountdown）----

    public HomeGroups Groups(int upcomingLimit = 5, int anniversaryLimit = 6)
    {
        // A reminder whose next date is before today goes into neither today nor upcoming. A
        // birthday lands in its date group and can also appear in the countdown.
        var today = BeijingClock.Shared.Today;
        var todays = new List<Reminder>();
        var upcoming = new List<(Reminder r, DateOnly d)>();
        var cds = new List<AnniversaryCountdown>();
        foreach (var r in Items)
        {
            var d = NextDate(r); if (d is null) continue;
            if (d == today) todays.Add(r);
            else if (d > today) upcoming.Add((r, d.Value));
            if (r.Type.GetValueOrDefault() == ReminderType.Birthday)
            {
                // Example: today is day-number 100 and the next birthday is 103, so dd is 3 and
                // the birthday shows a 3-day countdown.
                int dd = d.Value.DayNumber - today.DayNumber;
                if (dd >= 0 && dd <= 365) cds.Add(new AnniversaryCountdown(r, dd, AgeOf(r, d.Value)));
            }
        }
        // OrderBy is stable, so reminders on the same date keep their order from Items.
        var ups = upcoming.OrderBy(x => x.d).Take(upcomingLimit).Select(x => x.r).ToList();
        var anns = cds.OrderBy(x => x.Days).Take(anniversaryLimit).ToList();
        return new HomeGroups(todays, ups, anns);
    }

    /// 首页按类型分组（对应 byType）：分区顺序按 ReminderType 定义顺序，组内按下次提醒升序，无日期的沉底；
    /// 搜索框过滤。
    public IReadOnlyList<TypeSection> ByType()
    {
        var kw = Keyword.Trim();
        IEnumerable<Reminder> src = Items;
        if (kw.Length > 0) src = src.Where(r => r.Title.Contains(kw, StringComparison.OrdinalIgnoreCase));
        // A reminder with a null Type is grouped under the enum's default value.
        return src.GroupBy(r => r.Type.GetValueOrDefault())
                  .OrderBy(g => (int)g.Key)
                  .Select(g => new TypeSection(g.Key, g.Key.Label(),
                      g.OrderBy(r => NextDate(r) ?? DateOnly.MaxValue).ToList()))
                  .ToList();
    }

    /// 已完成区也按搜索框过滤。
    public IReadOnlyList<Reminder> VisibleCompleted()
    {
        var kw = Keyword.Trim();
        return kw.Length == 0 ? Completed : Completed.Where(r => r.Title.Contains(kw, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public IReadOnlyList<Reminder> OnDay(DateOnly day) => Items.Where(r => NextDate(r) == day).ToList();

    /// 拿当天的假期（仅节假日/调休，不含节气；对应 holidayOn(_:)）。
    public Holiday? HolidayOn(DateOnly day)
    {
        var s = day.ToString("yyyy-MM-dd");
        // Holidays are matched by their date string, formatted the same way as the day here.
        var hs = Holidays.Where(h => h.Date == s).ToList();
        // When a day has several entries, a real holiday beats a solar term; a lone solar term is
        // still returned.
        return hs.FirstOrDefault(h => !h.IsSolarTerm) ?? hs.FirstOrDefault();
    }

    public HashSet<DateOnly> DaysWithReminders()
        => Items.Select(NextDate).Where(d => d is not null).Select(d => d!.Value).ToHashSet();

    public async Task<bool> CreateAsync(string title, ReminderType type, object? config,
                                        int advanceDays, string time, string[] notification,
                                        CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return false;   // 没登录时「保存」菜单按钮在页面里已 disabled
        try
        {
            TitleSanitizedNotice = await _api.CreateAsync(token, title, type, config,
                                                          advanceDays, time, notification, ct);
            await LoadAsync(ct);
            return true;
        }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); return false; }
        catch (Exception e) { ErrorText = e.Message; Notify(); return false; }
    }

    /// 让服务器换出一个拉起微信小程序的协议链接（对应 openMiniProgram(page:query:)）。
    public async Task OpenMiniProgramAsync(string page, string query = "", CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            var j = await _api.MpSchemeAsync(token, page, query, ct);
            var url = j.TryGetProperty("url", out var u) ? u.GetString() : null;
            if (!string.IsNullOrEmpty(url))
            {
                // The shell's default handler opens the link; failures are only logged and never
                // set ErrorText.
                using var p = new System.Diagnostics.Process();
                p.StartInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                p.Start();
            }
        }
        catch (Exception e) { Log.W($"[mp] 打开小程序失败：{e.Message}"); }
    }

    /// 每日签到（对应 signIn()）。
    public async Task SignInAsync(CancellationToken ct = default)
    {
        var token = _auth.Token;
        if (string.IsNullOrEmpty(token)) return;
        // If check-in info has not loaded yet, Checkin is null and the sign-in still goes ahead.
        if (Checkin?.CheckedToday == true) return;
        // Check-in info is fetched again so CheckedToday and related counts reflect the server.
        try { await _api.DoCheckinAsync(token, ct); Checkin = await _api.CheckinInfoAsync(token, ct); Notify(); }
        catch (UnauthorizedException) { _auth.HandleUnauthorized(); }
        catch (Exception e) { ErrorText = e.Message; Notify(); }
    }

    /// sendLogs 返回 {list: [...]}（对应 ParseLogs）。
    private static IReadOnlyList<SendLog> ParseLogs(JsonElement el) => ParseList<SendLog>(el);

    /// holidays 返回 {list: [{date,name}]}（对应 ParseHolidays）。
    private static IReadOnlyList<Holiday> ParseHolidays(JsonElement el) => ParseList<Holiday>(el);

    /// <summary>
    /// Returns empty for a non-object or a missing "list", and a JSON null list also gives an empty
    /// list. Deserialization errors reach the caller, where LoadAsync swallows them per call.
    /// </summary>
    private static IReadOnlyList<T> ParseList<T>(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("list", out var arr)) return Array.Empty<T>();
        return JsonSerializer.Deserialize<List<T>>(arr.GetRawText()) ?? new List<T>();
    }

    // ---- 时间工具（Reminder 的方法）----

    /// 这条提醒「下一个会发生的日子」（北京日历；对应 Reminder.nextFireDate/nextDate 回退）。
    public static DateOnly? NextDate(Reminder r) => DateOnly.TryParse(r.NextFireDate ?? r.NextDate, out var d) ? d : null;

    /// 生日/纪念日「X周年」用的年数（对应 Reminder.ageOf(on:)）：下一个那天 − 出生年。
    /// 算得出来才返回正数，别乱猜。
    public static int AgeOf(Reminder r, DateOnly next)
    {
        // With no anniversary_kind, or a blank one, the reminder counts as a birthday; any other
        // kind returns 0.
        try
        {
            var cfg = r.Config;
            if (cfg.ValueKind != JsonValueKind.Object) return 0;
            if (cfg.TryGetProperty("anniversary_kind", out var kind)
                && kind.GetString() is { Length: > 0 } k && k != "birthday") return 0;
            if (!cfg.TryGetProperty("birth_year", out var by)) return 0;
            // birth_year may come as a JSON number or as a numeric string; anything else gives 0.
            int year = by.ValueKind == JsonValueKind.Number
                ? by.GetInt32()
                : (int.TryParse(by.GetString(), out var v) ? v : 0);
            if (year <= 0) return 0;
            // Example: a next date 31 years after birth_year returns 31; a result of zero or less
            // returns 0.
            int n = next.Year - year;
            return n > 0 ? n : 0;
        }
        catch { return 0; }
    }

    /// 首页右侧小徽章（对应 Reminder.elapsedText）：节日（非公历口径）/ 没到这一年的生日 / 日期解析不了为空。
    public static string ElapsedTextOf(Reminder r, DateOnly today)
    {
        // Text supplied by the server always wins over the local calculation.
        if (!string.IsNullOrEmpty(r.ElapsedText)) return r.ElapsedText;
        try
        {
            var cfg = r.Config;
            if (cfg.ValueKind != JsonValueKind.Object) return "";
            // 节日按公历日期算（口径两端一致）；农历/二十四节气的真正日期服务器算，客户端推回不来
            if (!cfg.TryGetProperty("anniversary_kind", out var kind)) return "";
            var k = kind.GetString();
            if (string.IsNullOrEmpty(k) || k == "birthday") return "";
            // Lunar dates cannot be computed on the client, so they show nothing.
            if (cfg.TryGetProperty("is_lunar", out var lun) && lun.ValueKind == JsonValueKind.True) return "";
            int IntOf(JsonElement el, string name)
            {
                if (!el.TryGetProperty(name, out var e)) return 0;
                return e.ValueKind == JsonValueKind.Number ? e.GetInt32() : (int.TryParse(e.GetString(), out var v) ? v : 0);
            }
            int y = IntOf(cfg, "birth_year"), m = IntOf(cfg, "month"), d = IntOf(cfg, "day");
            // Day is checked only against 1–31 here; Clamped then trims it to the month's length,
            // so day 31 in February becomes 28 or 29.
            if (y <= 0 || m < 1 || m > 12 || d < 1 || d > 31) return "";
            DateOnly Clamped(int yy, int mm, int dd) => new(yy, mm, Math.Min(dd, DateTime.DaysInMonth(yy, mm)));
            var bd = Clamped(y, m, d);
            // An anniversary date that is today or later has no elapsed time yet.
            if (bd >= today) return "";                          // 还没到这一年
            int age = today.Year - y;                            // 已满的整年数
            // Example: an anniversary on month 6 day 15, with today month 3 day 1 three years
            // later. Age starts at 3, this year's date is still ahead so age drops to 2, and rem
            // counts 259 days since the second anniversary, giving "2年259天".
            if (Clamped(today.Year, m, d) > today) age -= 1;
            // Within the first year only the day count is shown.
            if (age <= 0) return $"{today.DayNumber - bd.DayNumber}天";
            int rem = today.DayNumber - Clamped(y + age, m, d).DayNumber;
            return rem > 0 ? $"{age}年{rem}天" : $"{age}年";
        }
        catch { return ""; }
    }

    /// 「使用 {n} 天」（对应 HomeView.daysSinceRegister(_:)）：注册至今的整天数，按北京自然日算（1 起）。
    public static int DaysSinceRegister(string? registerTime)
    {
        if (string.IsNullOrWhiteSpace(registerTime)) return 0;
        try
        {
            DateTime? parsed = null;
            // RoundtripKind keeps any offset or kind in the string; the fallback treats a plain
            // time as UTC.
            if (DateTime.TryParse(registerTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                parsed = d;
            else if (DateTime.TryParse(registerTime, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var d2))
                parsed = d2.ToUniversalTime();
            if (parsed is null) return 0;
            // 按北京自然日（UTC+8）算
            double registerDay = Math.Floor((new DateTimeOffset(parsed.Value).ToUnixTimeSeconds() + BeijingClock.Offset.TotalSeconds) / 86400.0);
            double today = Math.Floor((DateTimeOffset.UtcNow.ToUnixTimeSeconds() + BeijingClock.Offset.TotalSeconds) / 86400.0);
            // Registering on the current Beijing day gives 1 and the day before gives 2; a future
            // time is raised to 1.
            return Math.Max(1, (int)(today - registerDay) + 1);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Time of the last slow pull, set before those calls run; read in LoadAsync against SlowGap.
    /// </summary>
    private DateTime _slowAt = DateTime.MinValue;
    private static readonly TimeSpan SlowGap = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Allows one LoadAsync at a time; LoadAsync always releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Starts true, so the sync loop uses the foreground interval until Foreground is set to false.
    /// </summary>
    private bool _foreground = true;
}
