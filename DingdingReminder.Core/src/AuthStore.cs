/*
 * Keeps the saved login token and runs a QR-code login against the API. The constructor loads any
 * stored token and starts as LoggedIn if one exists. A login first cancels any earlier polling and
 * requests a session. It then shows that session's QR code and expiry and polls every two seconds
 * until confirmation, rejection, expiry or cancellation. A confirmed token is written to the
 * store, while logout or an unauthorized response cancels polling and clears it. Each state change
 * raises Changed so listeners can reread Token, State, Notice and the QR code.
 */
namespace DingdingReminder.Core;

/// <summary>Token storage + login flow.</summary>
public sealed class AuthStore
{
    private readonly ApiClient _api;
    private readonly ITokenStore _store;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Holds 0 or 1, and CompareExchange lets only one EnsureLoginStartedAsync caller launch a
    /// login until that login finishes.
    /// </summary>
    private int _starting;

    public AuthStore(ApiClient api, ITokenStore store)
    {
        _api = api;
        _store = store;
        Token = _store.Read();
        State = !string.IsNullOrEmpty(Token) ? AuthState.LoggedIn : AuthState.LoggedOut;
    }
    public string? Token { get; private set; }
    public AuthState State { get; private set; }

    public string? Notice { get; private set; }
    public string? QrcodeBase64 { get; private set; }
    public int ExpiresIn { get; private set; }

    public event Action? Changed;
    private void Notify() => Changed?.Invoke();

    public Task EnsureLoginStartedAsync()
    {
        // A WaitingScan state with no QR code yet, meaning the session request is still in flight,
        // falls through to the flag check.
        if (State == AuthState.LoggedIn || (State == AuthState.WaitingScan && !string.IsNullOrEmpty(QrcodeBase64)))
            return Task.CompletedTask;
        if (Interlocked.CompareExchange(ref _starting, 1, 0) != 0) return Task.CompletedTask;
        return StartAndClear();
    }

    private async Task StartAndClear()
    {
        // The finally resets the flag even when StartLoginAsync throws, so a later call can start
        // again.
        try { await StartLoginAsync(); }
        finally { Volatile.Write(ref _starting, 0); }
    }

    public async Task StartLoginAsync(CancellationToken ct = default)
    {
        // Cancelling the previous source makes an older StartLoginAsync run return without
        // touching state, and linking to ct lets the caller cancel this run too.
        _pollCts?.Cancel();
        _pollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _pollCts.Token;

        State = AuthState.WaitingScan;
        QrcodeBase64 = null;
        Notify();

        Log.W("login: creating session");
        DesktopSession session;
        try
        {
            session = await _api.CreateSessionAsync(AppConfig.DeviceName, AppConfig.PlatformName, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }   // a newer start or a logout took over
        catch (Exception e)
        {
            Log.W("login: create session FAILED " + e.GetType().Name + " " + e.Message);
            Notice = $"取登录码失败：{e.Message}";
            State = AuthState.LoggedOut;
            Notify();
            return;
        }

        Log.W($"login: session ok, qr_len={session.Qrcode?.Length ?? 0}, expires={session.ExpiresIn}, secret_len={session.PollSecret?.Length ?? 0}");
        QrcodeBase64 = session.Qrcode;
        ExpiresIn = session.ExpiresIn;
        Notify();

        // For ExpiresIn = 120, polling lasts about two minutes, or roughly 60 polls at two seconds
        // each plus request time.
        var deadline = DateTime.UtcNow.AddSeconds(session.ExpiresIn);
        while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
        {
            PollResult res;
            try
            {
                // The delay comes before each poll, so the first poll happens about two seconds
                // after the QR code is shown.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                res = await _api.PollAsync(session.Ticket, session.PollSecret, token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                Log.W("poll: EXCEPTION " + e.GetType().Name + " " + e.Message);
                // A failed poll is logged and retried after the next delay, until the deadline or
                // cancellation.
                continue;
            }
            if (token.IsCancellationRequested) return;   // cancelled while the poll returned

            Log.W($"poll: raw='{res.StatusRaw}' mapped={res.Status} hasToken={!string.IsNullOrEmpty(res.Token)}");

            switch (res.Status)
            {
                // A Confirmed result without a token, like any status not handled here, leaves the
                // loop polling.
                case PollStatus.Confirmed when !string.IsNullOrEmpty(res.Token):
                    SetToken(res.Token);
                    return;
                case PollStatus.Rejected:
                    Notice = "已在手机上取消登录";
                    State = AuthState.LoggedOut;
                    Notify();
                    return;
                case PollStatus.Expired:
                    Notice = "登录码已过期，请刷新";
                    State = AuthState.LoggedOut;
                    Notify();
                    return;
            }
        }
        // This check leaves a LoggedIn or LoggedOut state set elsewhere, or a newer session's, unchanged.
        if (!token.IsCancellationRequested && State == AuthState.WaitingScan)
        {
            Notice = "登录码已过期，请刷新";
            State = AuthState.LoggedOut;
            Notify();
        }
    }

    private void SetToken(string token)
    {
        Log.W("login: SUCCESS, switching to LoggedIn");
        Token = token;
        // The token is persisted before State changes, so listeners woken by Notify see a stored
        // token.
        _store.Write(token);
        State = AuthState.LoggedIn;
        Notice = null;
        Notify();
    }

    public void HandleUnauthorized()
    {
        // Cancelling stops any running poll loop, so its later result cannot overwrite this
        // logged-out state.
        _pollCts?.Cancel();
        Token = null;
        _store.Clear();
        State = AuthState.LoggedOut;
        Notice = "登录已失效——可能是这台电脑被移除了，请重新扫码";
        Notify();
    }

    public void Logout()
    {
        // Differs from HandleUnauthorized only in clearing Notice instead of setting a message.
        _pollCts?.Cancel();
        Token = null;
        _store.Clear();
        State = AuthState.LoggedOut;
        Notice = null;
        Notify();
    }
}
