using System.Text.Json;
using DingdingReminder.Core;

namespace DingdingReminder.Tests;

/// <summary>Each job of the core, run through AuthStore, ReminderStore and ApiClient against the stand-in server.</summary>
[Collection("server")]
public class ReminderJobTests(ServerFixture server)
{
    /// <summary>
    /// Read once from the Beijing clock, so every date built below is relative to the Beijing day
    /// rather than the machine's local day.
    /// </summary>
    private static readonly DateOnly Today = BeijingClock.Shared.Today;
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// Starts a login, then polls the server's sessions up to 50 times at 100 ms, about five
    /// seconds, until a pending session appears and the store already holds a QR code. It then
    /// plays the phone, accepting or rejecting that ticket, and gives the login ten seconds to
    /// finish.
    /// </summary>
    private async Task LoginWithPhoneAsync(AuthStore auth, bool accept)
    {
        var login = auth.StartLoginAsync();
        var ticket = "";
        for (int i = 0; i < 50 && ticket.Length == 0; i++)
        {
            await Task.Delay(100);
            // Sessions are shared server state, so they are read under its Gate lock.
            lock (server.State.Gate)
                ticket = server.State.Sessions.Values.FirstOrDefault(s => s.Status == "pending" && auth.QrcodeBase64 is not null)?.Ticket ?? "";
        }
        Assert.Equal(AuthState.WaitingScan, auth.State);
        (await server.PostAsync($"stub/scan/{ticket}?accept={accept}")).EnsureSuccessStatusCode();
        await login.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Scan_login_confirmed_stores_the_token()
    {
        // Join gives objects over an empty token store, so the login starts from logged out.
        var (_, auth, _, tokens) = server.Join();
        await LoginWithPhoneAsync(auth, accept: true);
        Assert.Equal(AuthState.LoggedIn, auth.State);
        Assert.NotNull(tokens.Token);
        // The token written to the store must be the one AuthStore now holds.
        Assert.Equal(tokens.Token, auth.Token);
    }

    [Fact]
    public async Task Scan_login_rejected_on_the_phone_logs_out_with_notice()
    {
        var (_, auth, _, tokens) = server.Join();
        await LoginWithPhoneAsync(auth, accept: false);
        Assert.Equal(AuthState.LoggedOut, auth.State);
        // A rejection on the phone leaves the cancel notice, and nothing is written to the token
        // store.
        Assert.Equal("已在手机上取消登录", auth.Notice);
        Assert.Null(tokens.Token);
    }

    [Fact]
    public async Task Login_cancelled_while_creating_the_session_leaves_the_newer_state()
    {
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);   // takes the connection, never answers
        silent.Start();
        // Pointed at the silent listener, so creating the session hangs until a later start or a
        // logout cancels it.
        var auth = new AuthStore(new ApiClient($"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/"), new MemoryTokens());
        var first = auth.StartLoginAsync();
        var second = auth.StartLoginAsync();   // a newer start cancels the first
        // The cancelled first call ends without overwriting state: what remains is the second
        // start's WaitingScan with no notice.
        await first;
        Assert.Equal((AuthState.WaitingScan, null), (auth.State, auth.Notice));
        // Logout cancels the pending second start, which then finishes leaving LoggedOut and no
        // notice.
        auth.Logout();
        await second;
        Assert.Equal((AuthState.LoggedOut, null), (auth.State, auth.Notice));
        silent.Stop();
    }

    [Fact]
    public async Task Logout_then_login_again_reloads_the_account()
    {
        var (_, auth, store, _) = await server.LoggedInAsync();
        (await server.PostAsync("stub/member?on=true", auth.Token)).EnsureSuccessStatusCode();
        // Only a full load picks up the membership just switched on at the server.
        await store.LoadAsync(full: true);
        Assert.True(store.IsMember);
        auth.Logout();
        await LoginWithPhoneAsync(auth, accept: true);   // another account, within 30 minutes
        await store.LoadAsync();
        store.StopAutoSync();
        // The plain load after the second login must replace Me and drop the first account's
        // membership.
        Assert.NotNull(store.Me);
        Assert.False(store.IsMember);
    }

    [Fact]
    public async Task Load_fills_items_completed_stats_logs_holidays_me_and_used_days()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        Assert.True(await store.CreateAsync("交房租", ReminderType.Todo, new { date = Iso(Today.AddDays(1)) }, 0, "10:00", new[] { "wechat", "sms" }));
        Assert.True(await store.CreateAsync("旧事", ReminderType.Todo, new { date = Iso(Today.AddDays(2)) }, 0, "10:00", new[] { "wechat" }));
        await store.CompleteAsync(store.Items.Single(r => r.Title == "旧事"));
        // Beijing wall time, taken from UTC plus eight hours, as the start of the window SendDue
        // covers.
        var now = DateTime.UtcNow.AddHours(8);
        server.State.SendDue(now, now.AddDays(2));   // a day passes on the server: 交房租 is sent
        await store.LoadAsync(full: true);

        Assert.DoesNotContain(store.Items, r => r.Title == "交房租");   // sent, so done
        Assert.Contains(store.Completed, r => r.Title == "交房租");
        Assert.Contains(store.Completed, r => r.Title == "旧事");
        Assert.Equal(2, store.Stats!.Completed);
        Assert.Equal(1, store.Stats.Sent);
        Assert.Contains(store.Logs, l => l.Title == "交房租" && l.ChannelText == "微信" && l.Success);
        // The same send records a failed SMS line beside the successful WeChat one.
        Assert.Contains(store.Logs, l => l.ChannelText == "短信" && !l.Success);
        Assert.Contains(store.Holidays, h => h.Date == "2026-10-01" && h.Name == "国庆");
        Assert.True(store.Me!.WechatReady);
        Assert.False(store.Me.EmailReady);
        // A fresh account registered today counts as day 1, since days since registration count
        // from one.
        Assert.Equal(1, store.UsedDays);
        Assert.Equal("新手", store.GrowthInfo!.LevelName);
        Assert.Null(store.ErrorText);
    }

    [Fact]
    public async Task Each_type_comes_back_with_its_next_date()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        // Birthday, annual and weekly dates fall on distinct future days, so each OnDay check
        // below finds its own item.
        var birthday = Today.AddDays(10);
        var annual = Today.AddDays(5);
        var weekly = Today.AddDays(2);
        var ch = new[] { "wechat" };
        Assert.True(await store.CreateAsync("待办", ReminderType.Todo, new { date = Iso(Today.AddDays(3)) }, 0, "09:00", ch));
        Assert.True(await store.CreateAsync("妈妈生日", ReminderType.Birthday,
            new { is_lunar = false, month = birthday.Month, day = birthday.Day, birth_year = birthday.Year - 60, anniversary_kind = "birthday" }, 0, "09:00", ch));
        Assert.True(await store.CreateAsync("还款", ReminderType.Annual, new { months = new[] { annual.Month }, days = new[] { annual.Day } }, 0, "09:00", ch));
        // The weekday is sent as its DayOfWeek number, where Sunday is 0.
        Assert.True(await store.CreateAsync("健身", ReminderType.Weekly, new { mode = "custom", weekdays = new[] { (int)weekly.DayOfWeek } }, 0, "09:00", ch));
        // Three days of advance notice on a target twenty days away fires on day 17.
        Assert.True(await store.CreateAsync("考试", ReminderType.Countdown, new { target_date = Iso(Today.AddDays(20)) }, 3, "09:00", ch));
        // A 23:59 interval keeps the health item in today's group for almost any run time.
        Assert.True(await store.CreateAsync("喝水", ReminderType.Health, new { intervals = new[] { "23:59" } }, 0, "09:00", ch));

        // ByType yields one labelled section for each of the six types, in this order.
        Assert.Equal(new[] { "待办", "纪念日", "周期", "星期", "倒计时", "健康" }, store.ByType().Select(s => s.Label));
        Assert.Contains(store.OnDay(Today.AddDays(3)), r => r.Title == "待办");
        Assert.Contains(store.OnDay(annual), r => r.Title == "还款");
        Assert.Contains(store.OnDay(weekly), r => r.Title == "健身");
        Assert.Contains(store.OnDay(Today.AddDays(17)), r => r.Title == "考试");   // 3 days ahead of the target
        Assert.Contains(store.Groups().Today, r => r.Title == "喝水");
        var ann = Assert.Single(store.Groups().Anniversaries);
        // Title, 10 days until the birthday, and an age of 60 from the birth year.
        Assert.Equal(("妈妈生日", 10, 60), (ann.Item.Title, ann.Days, ann.Age));
        Assert.Contains(birthday, store.DaysWithReminders());
    }

    [Fact]
    public async Task Lunar_birthday_falls_on_the_lunar_date()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        Assert.True(await store.CreateAsync("春节", ReminderType.Birthday, new { is_lunar = true, month = 1, day = 1 }, 0, "09:00", new[] { "wechat" }));
        // NextDate turns the lunar new year into a solar date. The label check confirms it is the
        // first day of the first lunar month, and the range check that it lies ahead within 400
        // days.
        var next = ReminderStore.NextDate(store.Items.Single())!.Value;
        Assert.Equal("正月", LunarLabel.Of(next));
        Assert.True(next > Today && next <= Today.AddDays(400));
    }

    [Fact]
    public async Task QuickAdd_adds_a_todo_for_today()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        await store.QuickAddAsync("买牛奶🥛");
        var r = Assert.Single(store.Groups().Today);
        Assert.Equal("买牛奶", r.Title);
        Assert.True(store.TitleSanitizedNotice);
        Assert.Equal(new[] { "wechat" }, r.Notification);
    }

    [Fact]
    public async Task Edit_changes_config_and_keeps_title_when_null()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        await store.CreateAsync("看牙", ReminderType.Todo, new { date = Iso(Today.AddDays(1)) }, 0, "09:00", new[] { "wechat" });
        var r = store.Items.Single();
        // A null title keeps the old one; an advance of 1 on a date four days out moves the next
        // fire date to day 3.
        Assert.True(await store.EditAsync(r, null!, new { date = Iso(Today.AddDays(4)) }, 1, "15:30", new[] { "wechat", "email" }));
        var e = store.Items.Single();
        Assert.Equal(("看牙", "15:30", 1), (e.Title, e.Time, e.AdvanceDays));
        Assert.Equal(Iso(Today.AddDays(3)), e.NextFireDate);
        Assert.True(await store.EditAsync(e, "看牙医", e.Config, 0, "15:30", new[] { "wechat" }));
        Assert.Equal("看牙医", store.Items.Single().Title);
        // Editing an id the server does not know returns false and puts the server's message in
        // ErrorText.
        Assert.False(await store.EditAsync(new Reminder { Id = 999999 }, "x", null, 0, "09:00", new[] { "wechat" }));
        Assert.Equal("提醒不存在", store.ErrorText);
    }

    [Fact]
    public async Task Complete_then_reopen_moves_between_lists()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        await store.CreateAsync("寄快递", ReminderType.Todo, new { date = Iso(Today.AddDays(1)) }, 0, "09:00", new[] { "wechat" });
        // Completing moves the item from Items to Completed, and reopening moves it back.
        await store.CompleteAsync(store.Items.Single());
        Assert.Empty(store.Items);
        var done = Assert.Single(store.Completed);
        await store.ReopenAsync(done);
        Assert.Equal("寄快递", store.Items.Single().Title);
        Assert.Empty(store.Completed);
    }

    [Fact]
    public async Task Remove_deletes_on_the_server()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        await store.CreateAsync("删掉我", ReminderType.Todo, new { date = Iso(Today.AddDays(1)) }, 0, "09:00", new[] { "wechat" });
        // The reload afterwards shows the delete reached the server, not only the local list.
        await store.RemoveAsync(store.Items.Single());
        Assert.Empty(store.Items);
        await store.LoadAsync();
        Assert.Empty(store.Items);
    }

    [Fact]
    public async Task SignIn_checks_in_once_a_day()
    {
        var (api, auth, store, _) = await server.LoggedInAsync();
        Assert.False(store.Checkin!.CheckedToday);
        // SignInAsync records today's check-in; a second check-in straight through the API must
        // not add a day, so the count stays at 1.
        await store.SignInAsync();
        Assert.True(store.Checkin!.CheckedToday);
        await api.DoCheckinAsync(auth.Token!);
        Assert.Equal(1, (await api.CheckinInfoAsync(auth.Token!)).Days);
    }

    [Fact]
    public async Task ChannelBlock_follows_membership_and_account()
    {
        var (_, auth, store, _) = await server.LoggedInAsync();
        // For a new non-member account WeChat is open, email is blocked for lack of a bound
        // mailbox, and SMS for lack of membership.
        Assert.Null(store.ChannelBlock("wechat"));
        Assert.Contains("邮箱", store.ChannelBlock("email"));
        Assert.Contains("会员", store.ChannelBlock("sms"));
        Assert.False(store.IsMember);
        (await server.PostAsync("stub/member?on=true", auth.Token)).EnsureSuccessStatusCode();
        await store.LoadAsync(full: true);
        // With membership on, voice is still blocked, now for lack of a phone number.
        Assert.Contains("手机号", store.ChannelBlock("voice"));
    }

    [Fact]
    public async Task Unknown_token_logs_out_with_notice()
    {
        var (_, auth, store, tokens) = await server.LoggedInAsync();
        (await server.PostAsync("stub/revoke", auth.Token)).EnsureSuccessStatusCode();
        // The revoked token makes the next load log out, clear the token store and drop Me.
        await store.LoadAsync();
        Assert.Equal(AuthState.LoggedOut, auth.State);
        Assert.StartsWith("登录已失效", auth.Notice);
        Assert.Null(tokens.Token);
        Assert.Null(store.Me);
    }

    [Fact]
    public async Task Keyword_filters_sections_and_completed()
    {
        var (_, _, store, _) = await server.LoggedInAsync();
        var ch = new[] { "wechat" };
        await store.CreateAsync("Buy Milk", ReminderType.Todo, new { date = Iso(Today.AddDays(1)) }, 0, "09:00", ch);
        await store.CreateAsync("交电费", ReminderType.Todo, new { date = Iso(Today.AddDays(1)) }, 0, "09:00", ch);
        await store.CreateAsync("milk 已买", ReminderType.Countdown, new { target_date = Iso(Today.AddDays(1)) }, 0, "09:00", ch);
        await store.CompleteAsync(store.Items.Single(r => r.Title == "milk 已买"));
        await store.CompleteAsync(store.Items.Single(r => r.Title == "交电费"));
        // The keyword is trimmed and matched without regard to case, so it finds both milk titles,
        // one open and one completed.
        store.Keyword = "  MILK ";
        var s = Assert.Single(store.ByType());
        Assert.Equal("Buy Milk", s.Items.Single().Title);
        Assert.Equal("milk 已买", store.VisibleCompleted().Single().Title);
        store.Keyword = "";
        // An empty keyword shows both completed items again.
        Assert.Equal(2, store.VisibleCompleted().Count);
    }
}
