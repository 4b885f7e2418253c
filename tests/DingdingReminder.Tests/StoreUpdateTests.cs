using System.IO.Compression;
using DingdingReminder.Core;

namespace DingdingReminder.Tests;

/// <summary>Ding Store, the update package and the mini program, through the core against the stand-in server.</summary>
[Collection("server")]
public class StoreUpdateTests(ServerFixture server)
{
    /// <summary>
    /// Field values for the exam app: a name and a date thirty days ahead.
    /// </summary>
    private static readonly Dictionary<string, object?> Exam = new() { ["name"] = "六级", ["date"] = BeijingClock.Shared.Today.AddDays(30).ToString("yyyy-MM-dd") };

    [Fact]
    public async Task Store_list_preview_install_mine_uninstall()
    {
        var (api, auth, store, _) = await server.LoggedInAsync();
        var token = auth.Token!;
        var list = await api.StoreListAsync(token);
        // Between them, the catalogue's fields cover these seven types, compared as sorted sets.
        Assert.Equal(new[] { "text", "number", "date", "time", "times", "select", "weekdays" }.Order(),
            list.Apps.SelectMany(a => a.Fields).Select(f => f.Type).Distinct().Order());
        Assert.Contains(list.Cats, c => c.Id == list.Apps.First().Cat);
        // A fresh account has nothing installed.
        Assert.Empty(list.Installed!);

        var p = await api.StorePreviewAsync(token, "exam", Exam);
        // The preview gives the title, a count of 2 and FireTimes of 1; its first fire date is day
        // 23, a week before the exam on day 30.
        Assert.Equal(("六级", 2, 1), (p.Title, p.Count, p.FireTimes));
        Assert.Equal(BeijingClock.Shared.Today.AddDays(23).ToString("yyyy-MM-dd"), p.FirstFireDate);
        Assert.Empty(store.Items);   // a preview creates nothing

        await api.StoreInstallAsync(token, "exam", Exam, new[] { "wechat" });
        await store.LoadAsync();
        // Installing creates the exam reminder and a companion review reminder.
        Assert.Equal(new[] { "六级", "六级：该复习了" }, store.Items.Select(r => r.Title).Order());
        Assert.Contains("exam", (await api.StoreListAsync(token)).Installed!);

        var mine = Assert.Single(await api.StoreMineAsync(token));
        // The install shows up under the account with the app's name and the previewed first fire
        // date.
        Assert.Equal(("六级", "考试倒计时", p.FirstFireDate), (mine.Title, mine.AppName, mine.NextFireDate));

        // Uninstalling by that id removes both reminders and the listed install.
        await api.StoreUninstallAsync(token, mine.Id);
        await store.LoadAsync();
        Assert.Empty(store.Items);
        Assert.Empty(await api.StoreMineAsync(token));
    }

    [Fact]
    public async Task Store_install_with_required_field_missing_gives_the_server_message()
    {
        var (api, auth, _, _) = await server.LoggedInAsync();
        // Without the required name field, the install throws ApiException carrying the server's
        // message.
        var e = await Assert.ThrowsAsync<ApiException>(() =>
            api.StoreInstallAsync(auth.Token!, "exam", new() { ["date"] = "2027-06-12" }, new[] { "wechat" }));
        Assert.Equal("请填写「什么考试」", e.Message);
    }

    [Fact]
    public async Task Update_is_found_downloaded_and_verified_and_a_bad_hash_is_refused()
    {
        // Two zips are placed, 9.9.0 and a copy named 1.0.0, and the check must pick 9.9.0.
        var zip = Path.Combine(server.Updates, "dingding-reminder-9.9.0.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("readme.txt").Open())) w.Write("新版本");
        File.Copy(zip, Path.Combine(server.Updates, "dingding-reminder-1.0.0.zip"));
        // This client accepts only the certificate whose thumbprint matches the fixture's server.
        var trusting = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == server.Cert.Thumbprint,
        });
        var checker = new UpdateChecker(new ApiClient(server.Base), trusting);

        Assert.True(await checker.CheckAsync());
        Assert.Equal("9.9.0", checker.Latest!.Version);
        Assert.StartsWith("https://", checker.Latest.Url);
        // A null manifest prepares the package the check just found, and the file must match the
        // server's zip byte for byte.
        var path = await checker.PrepareAsync(null);
        Assert.Equal(UpdateChecker.UpdateStage.Ready, checker.Stage);
        Assert.Equal(path, checker.ReadyZip);
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(path!));

        // A manifest whose Sha256 does not match the package is refused: PrepareAsync returns
        // null, the stage is Failed and no 9.9.1 file is left behind.
        var bad = new UpdateManifest { Version = "9.9.1", Url = checker.Latest.Url, Size = checker.Latest.Size, Sha256 = new string('0', 64) };
        Assert.Null(await checker.PrepareAsync(bad));
        Assert.Equal(UpdateChecker.UpdateStage.Failed, checker.Stage);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DingdingReminderUpdate", "dingding-reminder-9.9.1.zip")));

        // The same package offered over plain http is refused with this status text.
        var plain = new UpdateManifest { Version = "9.9.2", Url = checker.Latest.Url.Replace("https://", "http://"), Sha256 = checker.Latest.Sha256 };
        Assert.Null(await checker.PrepareAsync(plain));
        Assert.Equal("升级包地址不是 https，已拒绝", checker.StatusText);
    }

    [Fact]
    public async Task MpQrcode_is_a_png_and_scheme_carries_page_and_query()
    {
        var body = await new ApiClient(server.Base).MpQrcodeAsync();
        var url = body.GetProperty("qrcode").GetString()!;
        Assert.StartsWith("data:image/png;base64,", url);
        // The base64 after the comma is decoded. The first eight bytes are the PNG signature, and
        // bytes 12 to 15 name the first chunk, IHDR, after its 4-byte length.
        var png = Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));

        var (api, auth, _, _) = await server.LoggedInAsync();
        // The page path and the query are URL-encoded inside the returned scheme URL.
        var scheme = (await api.MpSchemeAsync(auth.Token!, "pages/index/index", "from=pc")).GetProperty("url").GetString();
        Assert.Contains("pages%2Findex%2Findex", scheme);
        Assert.Contains("from%3Dpc", scheme);
    }
}
