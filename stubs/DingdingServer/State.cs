// Stand-in for the reminder server: in-memory accounts, reminders, scan sessions, send logs and store installs.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DingdingServer;

public sealed class Rem
{
    public long Id;
    public string User = "";
    public string Title = "";
    public string Type = "todo";
    public JsonElement Config = JsonDocument.Parse("{}").RootElement;
    public int AdvanceDays;
    public string Time = "09:00";
    public string[] Notification = Array.Empty<string>();
    public string Status = "active";
    /// <summary>一次性的提醒发出去之后算办完（进「已办」）。</summary>
    public bool Done;
    public long? InstallId;

    public Rem Copy() => (Rem)MemberwiseClone();
}

public sealed class Account
{
    public string Id = "";
    public DateTime RegisterTime;
    public bool Member;
    public bool WechatReady = true, EmailReady, PhoneReady;
    public HashSet<DateOnly> Checkins = new();
}

public sealed class ScanSession
{
    public string Ticket = "", Secret = "", Device = "", Status = "pending";
    public string? Token;
    public DateTime ExpiresUtc;
}

public sealed record LogRow(string User, string Title, string ChannelText, bool Success, string SentAt);

public sealed record Install(long Id, string User, string AppId, string Icon, string Title, string AppName, List<long> ReminderIds);

public sealed class State
{
    public readonly object Gate = new();
    public readonly Dictionary<string, Account> Accounts = new();
    public readonly Dictionary<string, string> Tokens = new();          // token → account id
    public readonly Dictionary<string, ScanSession> Sessions = new();
    public readonly List<Rem> Reminders = new();
    public readonly List<LogRow> Logs = new();
    public readonly List<Install> Installs = new();
    private long _nextId = 1;
    private DateTime _lastSend = Calendar.NowBj;

    public long NextId() => _nextId++;

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>手机确认：给这个账号发一个新 token（账号第一次登录时记注册时间）。</summary>
    public string Confirm(ScanSession s, string user)
    {
        if (!Accounts.ContainsKey(user)) Accounts[user] = new Account { Id = user, RegisterTime = DateTime.UtcNow };
        var token = NewSecret();
        Tokens[token] = user;
        s.Token = token;
        s.Status = "confirmed";
        return token;
    }

    private static readonly Regex Symbols = new(@"[\p{So}\p{Cs}\p{Co}\p{Sk}\u200D\uFE0F<>{}\[\]\\|^~`]");

    /// <summary>去掉标题里的特殊符号（表情、尖括号之类），返回 (新标题, 有没有去掉)。</summary>
    public static (string Title, bool Changed) Sanitize(string title)
    {
        var clean = Symbols.Replace(title, "").Trim();
        return (clean, clean != title.Trim());
    }

    public static string ChannelText(string key) => key switch
    {
        "wechat" => "微信", "email" => "邮件", "sms" => "短信", "voice" => "电话", _ => key,
    };

    /// <summary>通道准备好没有：微信通；邮件、手机没填；短信电话还要会员。</summary>
    public static bool Ready(Account a, string key) => key switch
    {
        "wechat" => a.WechatReady,
        "email" => a.EmailReady,
        "sms" or "voice" => a.Member && a.PhoneReady,
        _ => false,
    };

    /// <summary>后台「发送」：上一轮到这一轮之间到点的，每个通道记一条日志。</summary>
    public void SendDue()
    {
        var now = Calendar.NowBj;
        SendDue(_lastSend, now);
        _lastSend = now;
    }

    /// <summary>(from, to] 之间到点的各发一次（北京时间）。</summary>
    public void SendDue(DateTime from, DateTime to)
    {
        lock (Gate)
        {
            foreach (var r in Reminders.Where(x => x.Status == "active" && !x.Done))
            {
                if (Calendar.NextMoment(r, from) is not { } m || m > to) continue;
                var acc = Accounts[r.User];
                foreach (var ch in r.Notification)
                    Logs.Add(new LogRow(r.User, r.Title, ChannelText(ch), Ready(acc, ch), m.ToString("yyyy-MM-ddTHH:mm:ss")));
                if (Calendar.IsOneOff(r)) r.Done = true;
            }
        }
    }

    public object Json(Rem r)
    {
        var (fire, next) = Calendar.Dates(r, Calendar.NowBj);
        return new
        {
            r.Id, r.Title, r.Type, r.Config, AdvanceDays = r.AdvanceDays, r.Time, r.Notification,
            NextFireDate = fire?.ToString("yyyy-MM-dd"), NextDate = next?.ToString("yyyy-MM-dd"), IsDone = r.Done,
        };
    }

    public object Growth(Account a)
    {
        int n = a.Checkins.Count;
        var level = n >= 7 ? "老朋友" : n >= 3 ? "常客" : "新手";
        return new { LevelName = level, QuotaText = $"已签到 {n} 天，每天可发 {20 + n} 条提醒" };
    }
}
