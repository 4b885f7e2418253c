// Stand-in for the reminder server: every route ApiClient calls, answered from the in-memory State.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using QRCoder;

namespace DingdingServer;

public static class Server
{
    /// <summary>
    /// 选项：--urls（http，默认 http://localhost:5080）、--https-port（发更新包，默认 5443，0 = 随便一个）、
    /// --updates（放更新 zip 的目录）。
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var http = new Uri((builder.Configuration["urls"] ?? "http://localhost:5080").Split(';')[0].Replace("*", "localhost").Replace("+", "localhost"));
        int httpsPort = int.TryParse(builder.Configuration["https-port"], out var hp) ? hp : 5443;
        var cert = SelfSigned();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, http.Port);
            k.Listen(IPAddress.Loopback, httpsPort, o => o.UseHttps(cert));
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton(cert);
        builder.Services.AddSingleton<State>();
        var app = builder.Build();

        var st = app.Services.GetRequiredService<State>();
        var updates = builder.Configuration["updates"] ?? Path.Combine(AppContext.BaseDirectory, "updates");
        Directory.CreateDirectory(updates);
        File.WriteAllBytes(Path.Combine(updates, "stub-cert.cer"), cert.Export(X509ContentType.Cert));
        var holidays = Holidays(Path.Combine(AppContext.BaseDirectory, "holidays.json"));
        var store = StoreCatalog.Load(Path.Combine(AppContext.BaseDirectory, "store.json"));
        var sending = new CancellationTokenSource();
        app.Lifetime.ApplicationStopping.Register(sending.Cancel);
        _ = Task.Run(async () =>
        {
            while (!sending.IsCancellationRequested)
            {
                try { await Task.Delay(1000, sending.Token); } catch { break; }
                st.SendDue();
            }
        });

        IResult Unauthorized() => Err("未登录", 401);
        // 认 token：返回账号，或 null（→ 401）
        Account? Who(HttpContext c)
        {
            var h = c.Request.Headers.Authorization.ToString();
            var token = h.StartsWith("Bearer ") ? h[7..] : "";
            return st.Tokens.TryGetValue(token, out var user) ? st.Accounts[user] : null;
        }
        IResult Authed(HttpContext c, Func<Account, IResult> f)
        {
            lock (st.Gate) return Who(c) is { } a ? f(a) : Unauthorized();
        }

        // ---- 扫码登录（登录服务的替身；手机那一侧是测试者发的 /stub/scan 调用）----
        app.MapPost("/api/desktop/session", (HttpContext c, JsonElement body) =>
        {
            var s = new ScanSession
            {
                Ticket = State.NewSecret(), Secret = State.NewSecret(), Device = Calendar.Str(body, "device_name") ?? "",
                ExpiresUtc = DateTime.UtcNow.AddSeconds(120),
            };
            lock (st.Gate) st.Sessions[s.Ticket] = s;
            var png = PngByteQRCodeHelper.GetQRCode($"dingding://login?ticket={s.Ticket}", QRCodeGenerator.ECCLevel.M, 6);
            Console.WriteLine($"[scan] {s.Device} 新登录码；手机确认：curl -X POST '{c.Request.Scheme}://{c.Request.Host}/stub/scan/{s.Ticket}?accept=true'（拒绝用 accept=false）");
            return Results.Json(new { s.Ticket, PollSecret = s.Secret, Qrcode = Convert.ToBase64String(png), ExpiresIn = 120 });
        });
        app.MapGet("/api/desktop/poll", (string ticket, string secret) =>
        {
            lock (st.Gate)
            {
                if (!st.Sessions.TryGetValue(ticket, out var s) || s.Secret != secret) return Err("登录码不存在", 404);
                if (s.Status == "pending" && DateTime.UtcNow > s.ExpiresUtc) s.Status = "expired";
                return Results.Json(new { s.Status, s.Token });
            }
        });
        app.MapPost("/stub/scan/{ticket}", (string ticket, bool accept = true, string? user = null) =>
        {
            lock (st.Gate)
            {
                if (!st.Sessions.TryGetValue(ticket, out var s) || s.Status != "pending") return Err("登录码不存在或已用过", 404);
                if (accept) st.Confirm(s, user ?? "u1"); else s.Status = "rejected";
                return Results.Json(new { s.Status });
            }
        });
        // 测试自己的调用：开/关会员（计费服务的替身，默认不是会员）；让这台电脑的 token 失效
        app.MapPost("/stub/member", (HttpContext c, bool on) => Authed(c, a => { a.Member = on; return Results.Json(new { a.Member }); }));
        app.MapPost("/stub/revoke", (HttpContext c) =>
        {
            lock (st.Gate) st.Tokens.Remove(c.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return Results.Json(new { });
        });

        // ---- 提醒 ----
        app.MapGet("/api/reminders", (HttpContext c, int page = 1, int page_size = 100) => Authed(c, a =>
        {
            var mine = st.Reminders.Where(r => r.User == a.Id && r.Status == "active").ToList();
            var list = mine.Skip(Math.Max(0, page - 1) * page_size).Take(page_size).Select(st.Json);
            return Results.Json(new { List = list, Total = mine.Count });
        }));
        app.MapGet("/api/reminders/completed", (HttpContext c, int size = 60) => Authed(c, a =>
        {
            var done = st.Reminders.Where(r => r.User == a.Id && (r.Status == "completed" || r.Done)).Reverse().ToList();
            return Results.Json(new { List = done.Take(size).Select(st.Json), Total = done.Count });
        }));
        app.MapPost("/api/reminders", (HttpContext c, JsonElement body) => Authed(c, a =>
        {
            var r = new Rem { Id = st.NextId(), User = a.Id };
            var (bad, sanitized) = Apply(r, body, true);
            if (bad is not null) return bad;
            st.Reminders.Add(r);
            return Results.Json(new { r.Id, TitleSanitized = sanitized });
        }));
        app.MapPut("/api/reminders/{id:long}", (HttpContext c, long id, JsonElement body) => Authed(c, a =>
        {
            if (st.Reminders.FirstOrDefault(x => x.Id == id && x.User == a.Id) is not { } r) return Err("提醒不存在", 404);
            var copy = r.Copy();
            var (bad, sanitized) = Apply(copy, body, false);
            if (bad is not null) return bad;
            st.Reminders[st.Reminders.IndexOf(r)] = copy;
            return Results.Json(new { r.Id, TitleSanitized = sanitized });
        }));
        app.MapPost("/api/reminders/{id:long}/status", (HttpContext c, long id, JsonElement body) => Authed(c, a =>
        {
            if (st.Reminders.FirstOrDefault(x => x.Id == id && x.User == a.Id) is not { } r) return Err("提醒不存在", 404);
            var s = Calendar.Str(body, "status");
            if (s is not ("completed" or "active")) return Err("状态只能是 completed 或 active");
            r.Status = s;
            if (s == "active") r.Done = false;
            return Results.Json(new { r.Id, r.Status });
        }));
        app.MapDelete("/api/reminders/{id:long}", (HttpContext c, long id) => Authed(c, a =>
            st.Reminders.RemoveAll(x => x.Id == id && x.User == a.Id) > 0 ? Results.Json(new { id }) : Err("提醒不存在", 404)));
        app.MapGet("/api/stats", (HttpContext c) => Authed(c, a =>
        {
            var mine = st.Reminders.Where(r => r.User == a.Id).ToList();
            return Results.Json(new
            {
                Active = mine.Count(r => r.Status == "active" && !r.Done),
                Completed = mine.Count(r => r.Status == "completed" || r.Done),
                Sent = st.Logs.Count(l => l.User == a.Id && l.Success),
            });
        }));

        // ---- 日志 / 节假日 / 账号 / 会员 / 签到 ----
        app.MapGet("/api/send-logs", (HttpContext c, int page = 1, int size = 50) => Authed(c, a =>
            Results.Json(new { List = st.Logs.Where(l => l.User == a.Id).Reverse().Skip(Math.Max(0, page - 1) * size).Take(size) })));
        app.MapGet("/api/holidays", (HttpContext c) => Authed(c, _ => Results.Json(new { List = holidays })));
        app.MapGet("/api/me", (HttpContext c) => Authed(c, a => Results.Json(new
        {
            a.WechatReady, a.EmailReady, a.PhoneReady,
            RegisterTime = new DateTimeOffset(a.RegisterTime).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-ddTHH:mm:sszzz"),
        })));
        app.MapGet("/api/membership", (HttpContext c) => Authed(c, a => Results.Json(new { IsMember = a.Member, Growth = st.Growth(a) })));
        app.MapGet("/api/checkin", (HttpContext c) => Authed(c, a =>
            Results.Json(new { CheckedToday = a.Checkins.Contains(DateOnly.FromDateTime(Calendar.NowBj)), Days = a.Checkins.Count })));
        app.MapPost("/api/checkin", (HttpContext c) => Authed(c, a =>
            Results.Json(new { Added = a.Checkins.Add(DateOnly.FromDateTime(Calendar.NowBj)), Days = a.Checkins.Count })));

        // ---- 小程序 ----
        app.MapGet("/api/mp/scheme", (HttpContext c, string page, string? query) => Authed(c, _ =>
            Results.Json(new { Url = $"weixin://dl/business/?path={Uri.EscapeDataString(page)}&query={Uri.EscapeDataString(query ?? "")}" })));
        app.MapGet("/api/mp/qrcode", () => Results.Json(new
        {
            Qrcode = "data:image/png;base64," + Convert.ToBase64String(
                PngByteQRCodeHelper.GetQRCode("dingding://mp/pages/index/index", QRCodeGenerator.ECCLevel.M, 6)),
        }));

        // ---- 更新：目录里版本最新的 zip，只走 https ----
        app.MapGet("/api/update/latest", () =>
        {
            var zip = Directory.GetFiles(updates, "*.zip").Select(f => (f, v: VersionOf(f))).Where(x => x.v is not null)
                .OrderByDescending(x => x.v).FirstOrDefault();
            if (zip.f is null) return Err("没有可用的版本", 404);
            var https = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First(a => a.StartsWith("https"));
            using var fs = File.OpenRead(zip.f);
            return Results.Json(new
            {
                Version = zip.v!.ToString(), Url = $"{https}/updates/{Path.GetFileName(zip.f)}",
                Size = fs.Length, Sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(),
            });
        });
        app.MapGet("/updates/{file}", (HttpContext c, string file) =>
        {
            var path = Path.Combine(updates, Path.GetFileName(file));
            return c.Request.IsHttps && File.Exists(path) ? Results.File(path, "application/zip") : Err("没有这个文件", 404);
        });

        // ---- Ding Store ----
        app.MapGet("/api/store/apps", (HttpContext c) => Authed(c, a => Results.Json(new
        {
            Apps = store.Apps.Select(x => new { x.Id, x.Name, x.Desc, x.Icon, x.Cat, x.Fields }),
            store.Cats,
            Installed = st.Installs.Where(i => i.User == a.Id).Select(i => i.AppId).Distinct(),
        })));
        app.MapPost("/api/store/preview", (HttpContext c, StoreRequest req) => Authed(c, a =>
        {
            if (store.Apps.FirstOrDefault(x => x.Id == req.AppId) is not { } def) return Err("没有这个场景", 404);
            List<Rem> rems;
            try { rems = StoreCatalog.Build(def, req.Values, a.Id, req.Channels ?? Array.Empty<string>()); }
            catch (Exception) { return Err("还没填完"); }
            var now = Calendar.NowBj;
            return Results.Json(new
            {
                Title = StoreCatalog.TitleOf(def, req.Values),
                FirstFireDate = rems.Select(r => Calendar.Dates(r, now).Fire).Where(d => d is not null).Min()?.ToString("yyyy-MM-dd"),
                FireTimes = FireTimes(rems), Count = rems.Count,
            });
        }));
        app.MapPost("/api/store/install", (HttpContext c, StoreRequest req) => Authed(c, a =>
        {
            if (store.Apps.FirstOrDefault(x => x.Id == req.AppId) is not { } def) return Err("没有这个场景", 404);
            if (StoreCatalog.Missing(def, req.Values) is { } msg) return Err(msg);
            if (req.Channels is not { Length: > 0 }) return Err("至少选一个提醒方式");
            List<Rem> rems;
            try { rems = StoreCatalog.Build(def, req.Values, a.Id, req.Channels); }
            catch (Exception) { return Err("填的内容不对，请检查一下"); }
            var inst = new Install(st.NextId(), a.Id, def.Id, def.Icon, StoreCatalog.TitleOf(def, req.Values), def.Name, new());
            foreach (var r in rems) { r.Id = st.NextId(); r.InstallId = inst.Id; inst.ReminderIds.Add(r.Id); st.Reminders.Add(r); }
            st.Installs.Add(inst);
            return Results.Json(new { inst.Id, Count = rems.Count });
        }));
        app.MapGet("/api/store/mine", (HttpContext c) => Authed(c, a =>
        {
            var now = Calendar.NowBj;
            return Results.Json(new
            {
                List = st.Installs.Where(i => i.User == a.Id).Select(i =>
                {
                    var rems = st.Reminders.Where(r => i.ReminderIds.Contains(r.Id)).ToList();
                    var next = rems.Select(r => Calendar.Dates(r, now).Fire).Where(d => d is not null).Min();
                    return new { i.Id, i.Icon, i.Title, i.AppName, FireTimes = FireTimes(rems), NextFireDate = next?.ToString("yyyy-MM-dd") };
                }),
            });
        }));
        app.MapDelete("/api/store/installs/{id:long}", (HttpContext c, long id) => Authed(c, a =>
        {
            if (st.Installs.FirstOrDefault(i => i.Id == id && i.User == a.Id) is not { } inst) return Err("没有这个场景", 404);
            st.Installs.Remove(inst);
            st.Reminders.RemoveAll(r => inst.ReminderIds.Contains(r.Id));
            return Results.Json(new { id });
        }));
        return app;
    }

    /// <summary>把请求里的字段写进提醒；出错返回 400。创建时 title 和 type 必须有，修改时缺的保持原样。</summary>
    /// <summary>出错的回答：{message}，ApiClient 把它变成 ApiException。</summary>
    private static IResult Err(string message, int status = 400) => Results.Json(new { message }, statusCode: status);

    private static (IResult? Error, bool Sanitized) Apply(Rem r, JsonElement b, bool create)
    {
        bool sanitized = false;
        if (Calendar.Str(b, "title") is { } title)
        {
            (r.Title, sanitized) = State.Sanitize(title);
            if (r.Title.Length == 0) return (Err("提醒内容不能为空"), false);
        }
        else if (create) return (Err("提醒内容不能为空"), false);
        if (Calendar.Str(b, "type") is { } type)
        {
            if (type is not ("todo" or "birthday" or "annual" or "weekly" or "countdown" or "health"))
                return (Err($"不认识的提醒类型：{type}"), false);
            r.Type = type;
        }
        else if (create) return (Err("缺少提醒类型"), false);
        if (b.TryGetProperty("config", out var cfg)) r.Config = cfg.Clone();
        if (b.TryGetProperty("advance_days", out var adv) && adv.TryGetInt32(out var n)) r.AdvanceDays = Math.Max(0, n);
        if (Calendar.Str(b, "time") is { } time) r.Time = time;
        if (b.TryGetProperty("notification", out var nt) && nt.ValueKind == JsonValueKind.Array)
            r.Notification = Calendar.Strs(b, "notification").ToArray();
        return (null, sanitized);
    }

    private static int FireTimes(List<Rem> rems)
        => rems.Count == 0 ? 0 : rems.Max(r => r.Type == "health" ? Math.Max(1, Calendar.Strs(r.Config, "intervals").Count()) : 1);

    private static Version? VersionOf(string file)
        => System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(file), @"\d+(\.\d+)+") is { Success: true } m
            && Version.TryParse(m.Value, out var v) ? v : null;

    private static List<object> Holidays(string path)
    {
        // holidays.json：{date 或 from/to, name, kind: holiday | workday | term}
        var list = new List<object>();
        foreach (var e in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray())
        {
            var from = DateOnly.Parse(Calendar.Str(e, "date") ?? Calendar.Str(e, "from")!);
            var to = Calendar.Date(e, "to") ?? from;
            var kind = Calendar.Str(e, "kind");
            for (var d = from; d <= to; d = d.AddDays(1))
                list.Add(new { Date = d.ToString("yyyy-MM-dd"), Name = Calendar.Str(e, "name"), IsSolarTerm = kind == "term" });
        }
        return list;
    }

    /// <summary>自签证书（localhost / 127.0.0.1），每次启动新做一张；导出到更新目录的 stub-cert.cer。</summary>
    private static X509Certificate2 SelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}

public sealed record StoreRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("app_id")] string AppId,
    [property: System.Text.Json.Serialization.JsonPropertyName("values")] Dictionary<string, JsonElement> Values,
    [property: System.Text.Json.Serialization.JsonPropertyName("channels")] string[]? Channels);
