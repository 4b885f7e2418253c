using System.Security.Cryptography.X509Certificates;
using DingdingReminder.Core;
using DingdingServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DingdingReminder.Tests;

/// <summary>The stand-in server on free loopback ports, one for the whole run.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public WebApplication App = null!;
    public string Base = "";
    /// <summary>
    /// A temp folder unique to the run, where tests drop update zips for the server to offer.
    /// </summary>
    public string Updates = Path.Combine(Path.GetTempPath(), "dingding-updates-" + Guid.NewGuid().ToString("N"));
    public State State => App.Services.GetRequiredService<State>();
    public X509Certificate2 Cert => App.Services.GetRequiredService<X509Certificate2>();
    public readonly HttpClient Http = new();

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick free ports for both HTTP and HTTPS.
        App = Server.Build(new[] { "--urls", "http://127.0.0.1:0", "--https-port", "0", "--updates", Updates });
        await App.StartAsync();
        // The real port is known only after start, so it is read back from the bound HTTP address.
        Base = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First(a => a.StartsWith("http:")) + "/";
    }

    public async Task DisposeAsync() => await App.StopAsync();

    /// <summary>The app's objects joined as App.OnLaunched joins them, over a token store.</summary>
    public (ApiClient Api, AuthStore Auth, ReminderStore Store, MemoryTokens Tokens) Join(MemoryTokens? tokens = null)
    {
        var api = new ApiClient(Base);
        tokens ??= new MemoryTokens();
        var auth = new AuthStore(api, tokens);
        return (api, auth, new ReminderStore(api, auth), tokens);
    }

    /// <summary>Already logged in at start: a token for a new account, minted as a confirmed scan would.</summary>
    public async Task<(ApiClient Api, AuthStore Auth, ReminderStore Store, MemoryTokens Tokens)> LoggedInAsync()
    {
        // A random user name gives each test its own account, so tests do not see each other's
        // reminders.
        var s = new ScanSession { Ticket = State.NewSecret() };
        string token;
        // Confirm changes shared server state, so it runs under the Gate lock.
        lock (State.Gate) token = State.Confirm(s, "user-" + Guid.NewGuid().ToString("N")[..8]);
        var joined = Join(new MemoryTokens { Token = token });
        // A full load fills the account data before the test begins.
        await joined.Store.LoadAsync(full: true);
        return joined;
    }

    public Task<HttpResponseMessage> PostAsync(string path, string? token = null)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Base + path);
        // Stub endpoints that act on an account find it through the bearer token.
        if (token is not null) req.Headers.Authorization = new("Bearer", token);
        return Http.SendAsync(req);
    }
}

public sealed class MemoryTokens : ITokenStore
{
    public string? Token;
    public string? Read() => Token;
    public void Write(string token) => Token = token;
    public void Clear() => Token = null;
}

/// <summary>
/// Classes tagged with the "server" collection share this one fixture instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
