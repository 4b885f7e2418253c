/*
 * Sends every server call through one transport method. Each public method builds a relative path
 * and an optional JSON body and calls SendAsync. SendAsync adds the bearer token when one is
 * given, sends the request, and returns a typed result or throws one of two exceptions. A 401
 * becomes UnauthorizedException, which keeps the re-login case separate. Any other HTTP failure,
 * network error, timeout or unparsable body becomes ApiException with a readable message.
 * Endpoints whose reply is ignored still deserialize into JsonElement, so a malformed body is
 * reported the same way.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DingdingReminder.Core;

/// <summary>服务器返回 401：token 不认了，要重新扫码。</summary>
public sealed class UnauthorizedException(string message) : Exception(message);

/// <summary>其余失败；Message 是服务器给的那句话（或网络错误）。</summary>
public sealed class ApiException(string message, int status = 0) : Exception(message)
{
    /// <summary>
    /// Status is 0 when no HTTP response was received or the body could not be parsed, and is the
    /// HTTP code otherwise.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// 和提醒服务器说话：JSON over HTTP，token 放 Authorization: Bearer。
/// 所有路径都在这里，stubs/DingdingServer 照着这一份实现。
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;

    public ApiClient(string baseUrl, HttpClient? http = null)
    {
        // Only the default client gets the 20-second timeout; an injected client keeps its own. An
        // injected client must not have sent a request yet, because HttpClient refuses BaseAddress
        // changes after that.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // The trailing slash matters because relative paths resolve under the base's last segment.
        // A base ending in /v1 without the slash would send api/stats to /api/stats instead of
        // /v1/api/stats.
        _http.BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
    }

    // ---- 扫码登录 ----
    public Task<DesktopSession> CreateSessionAsync(string deviceName, string platformName, CancellationToken ct = default)
        => SendAsync<DesktopSession>(HttpMethod.Post, "api/desktop/session", null,
            new { device_name = deviceName, platform = platformName }, ct);

    /// <summary>
    /// Ticket and secret are escaped because they go in the query string, and no bearer token is
    /// attached.
    /// </summary>
    public Task<PollResult> PollAsync(string ticket, string pollSecret, CancellationToken ct = default)
        => SendAsync<PollResult>(HttpMethod.Get, $"api/desktop/poll?ticket={Esc(ticket)}&secret={Esc(pollSecret)}", null, null, ct);

    // ---- 提醒 ----
    public Task<ReminderPage> RemindersAsync(string token, int page = 1, int pageSize = 100, CancellationToken ct = default)
        => SendAsync<ReminderPage>(HttpMethod.Get, $"api/reminders?page={page}&page_size={pageSize}", token, null, ct);

    public Task<ReminderPage> CompletedAsync(string token, int size = 60, CancellationToken ct = default)
        => SendAsync<ReminderPage>(HttpMethod.Get, $"api/reminders/completed?size={size}", token, null, ct);

    public Task<ReminderStats> StatsAsync(string token, CancellationToken ct = default)
        => SendAsync<ReminderStats>(HttpMethod.Get, "api/stats", token, null, ct);

    public Task SetStatusAsync(string token, long id, string status, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, $"api/reminders/{id}/status", token, new { status }, ct);

    public Task RemoveAsync(string token, long id, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"api/reminders/{id}", token, null, ct);

    /// <summary>返回 true 表示服务器去掉了标题里的特殊符号。</summary>
    public async Task<bool> CreateAsync(string token, string title, ReminderType type, object? config, int advanceDays,
                                        string time, string[] notification, CancellationToken ct = default)
    {
        // The dictionary keeps the snake_case keys exactly as written, and a null config is sent
        // as an explicit JSON null.
        var body = new Dictionary<string, object?>
        {
            ["title"] = title, ["type"] = type, ["config"] = config, ["advance_days"] = advanceDays,
            ["time"] = time, ["notification"] = notification,
        };
        return Sanitized(await SendAsync<JsonElement>(HttpMethod.Post, "api/reminders", token, body, ct));
    }

    /// <summary>title 为 null 表示标题不变，不发这个字段。</summary>
    public async Task<bool> UpdateAsync(string token, long id, string? title, object? config, int? advanceDays,
                                        string time, string[] notification, CancellationToken ct = default)
    {
        // Unlike CreateAsync, title and advance_days are omitted rather than sent as null when not
        // given, while config is always sent even when null.
        var body = new Dictionary<string, object?> { ["config"] = config, ["time"] = time, ["notification"] = notification };
        if (title is not null) body["title"] = title;
        if (advanceDays is not null) body["advance_days"] = advanceDays;
        return Sanitized(await SendAsync<JsonElement>(HttpMethod.Put, $"api/reminders/{id}", token, body, ct));
    }

    /// <summary>
    /// Only a literal JSON true counts. A missing field, a string value or a non-object reply all
    /// give false.
    /// </summary>
    private static bool Sanitized(JsonElement j)
        => j.ValueKind == JsonValueKind.Object && j.TryGetProperty("title_sanitized", out var s) && s.ValueKind == JsonValueKind.True;

    // ---- 账号 / 日志 / 节假日 / 会员 / 签到 ----
    public Task<JsonElement> SendLogsAsync(string token, int page = 1, int size = 50, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, $"api/send-logs?page={page}&size={size}", token, null, ct);

    public Task<JsonElement> HolidaysAsync(string token, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, "api/holidays", token, null, ct);

    public Task<JsonElement> MeAsync(string token, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, "api/me", token, null, ct);

    public Task<Membership> MembershipAsync(string token, CancellationToken ct = default)
        => SendAsync<Membership>(HttpMethod.Get, "api/membership", token, null, ct);

    public Task<CheckinInfo> CheckinInfoAsync(string token, CancellationToken ct = default)
        => SendAsync<CheckinInfo>(HttpMethod.Get, "api/checkin", token, null, ct);

    public Task DoCheckinAsync(string token, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "api/checkin", token, null, ct);

    // ---- 小程序 ----
    public Task<JsonElement> MpSchemeAsync(string token, string page, string query, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, $"api/mp/scheme?page={Esc(page)}&query={Esc(query)}", token, null, ct);

    /// <summary>小程序码是公开的，不带 token。</summary>
    public Task<JsonElement> MpQrcodeAsync(CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Get, "api/mp/qrcode", null, null, ct);

    // ---- 更新 ----
    /// <summary>没有可用的版本（404）返回 null。</summary>
    public async Task<UpdateManifest?> LatestAsync(CancellationToken ct = default)
    {
        // Only a 404 becomes null; every other failure propagates as usual.
        try { return await SendAsync<UpdateManifest>(HttpMethod.Get, "api/update/latest", null, null, ct); }
        catch (ApiException e) when (e.Status == 404) { return null; }
    }

    // ---- Ding Store ----
    public Task<StoreList> StoreListAsync(string token, CancellationToken ct = default)
        => SendAsync<StoreList>(HttpMethod.Get, "api/store/apps", token, null, ct);

    /// <summary>
    /// Unwraps the list field; a reply without list yields an empty list, because the property
    /// starts as a new list.
    /// </summary>
    public async Task<List<StoreInstalled>> StoreMineAsync(string token, CancellationToken ct = default)
        => (await SendAsync<StoreMine>(HttpMethod.Get, "api/store/mine", token, null, ct)).List;

    public Task<StorePreview> StorePreviewAsync(string token, string appId, Dictionary<string, object?> values, CancellationToken ct = default)
        => SendAsync<StorePreview>(HttpMethod.Post, "api/store/preview", token, new { app_id = appId, values }, ct);

    public Task StoreInstallAsync(string token, string appId, Dictionary<string, object?> values, string[] channels, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "api/store/install", token, new { app_id = appId, values, channels }, ct);

    public Task StoreUninstallAsync(string token, long id, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"api/store/installs/{id}", token, null, ct);

    private sealed class StoreMine { [System.Text.Json.Serialization.JsonPropertyName("list")] public List<StoreInstalled> List { get; set; } = new(); }

    // ---- 传输 ----
    private static string Esc(string s) => Uri.EscapeDataString(s ?? "");

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        // Both the request and the response are disposed when SendAsync finishes, after the body
        // has been read.
        using var req = new HttpRequestMessage(method, path);
        // A null or empty token means no Authorization header, which is how the public endpoints
        // are called.
        if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new("Bearer", token);
        if (body is not null) req.Content = JsonContent.Create(body);
        HttpResponseMessage resp;
        // HttpClient reports its own timeout as TaskCanceledException. The filter separates that
        // case from cancellation by the caller, which is rethrown unchanged.
        try { resp = await _http.SendAsync(req, ct); }
        catch (HttpRequestException e) { throw new ApiException($"连不上服务器：{e.Message}"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException("服务器没有响应"); }
        using (resp)
        {
            // The body is read before the status checks so that error replies can supply their
            // message.
            var text = await resp.Content.ReadAsStringAsync(ct);
            // The 401 check comes before the general failure branch, so a 401 never becomes an
            // ApiException.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedException(MessageOf(text) ?? "未登录");
            if (!resp.IsSuccessStatusCode)
                throw new ApiException(MessageOf(text) ?? $"服务器出错（{(int)resp.StatusCode}）", (int)resp.StatusCode);
            // An empty success body is parsed as an empty object, so a reply with no content still
            // deserializes into JsonElement or a record.
            try { return JsonSerializer.Deserialize<T>(text.Length == 0 ? "{}" : text)!; }
            catch (JsonException e) { throw new ApiException($"服务器返回的数据不对：{e.Message}"); }
        }
    }

    /// <summary>
    /// Reads a top-level message field from an error body. A non-JSON body, a non-object root or a
    /// non-string message all throw inside the try and give null, so callers fall back to their own
    /// text.
    /// </summary>
    private static string? MessageOf(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch { return null; }
    }
}
