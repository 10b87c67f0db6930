/*
 * Runs the program against a local licence server that holds version 1.0.2, then checks the
 * start-up update card and the update download. UpdateHost starts the server inside
 * PreferencesAsync, publishes the shared file, and returns the server's URL as the program's cloud
 * preference. Tests call PublishAsync again to set or replace the file under the same version
 * before StartAsync opens a page. The server is disposed after the program host.
 */
using System.Security.Cryptography;
using LicenseServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program pointed at the licence cloud's stand-in, which holds a newer version (1.0.2, code 2; the program is code 1).</summary>
public sealed class UpdateHost : AppHost
{
    WebApplication? _cloud;
    string _cloudUrl = "";
    /// <summary>
    /// One shared set of 300,000 random bytes, so a download can be compared with the published
    /// file byte for byte.
    /// </summary>
    public static readonly byte[] Apk = RandomNumberGenerator.GetBytes(300_000);

    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // Port 0 lets the system pick a free port, and the real URL is read back from Urls
        // afterwards.
        _cloud = LicenseServerApp.Create(["--urls", "http://127.0.0.2:0"]);
        await _cloud.StartAsync();
        _cloudUrl = _cloud.Urls.First();
        await PublishAsync(Apk);
        // The only preference supplied is the cloud URL, which points the program at this server.
        return new Dictionary<string, object> { ["melvotro.license.cloud_url"] = _cloudUrl };
    }

    /// <summary>Publishes version 1.0.2 with the given file (again: the file changes under the same version).</summary>
    public async Task PublishAsync(byte[] file)
    {
        using var http = new HttpClient();
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(file), "file", "pelvaza.apk" }, { new StringContent("IxveRo"), "appCode" },
            { new StringContent("1.0.2"), "versionName" }, { new StringContent("2"), "versionCode" },
            { new StringContent("Hızlı satış iyileştirmeleri"), "releaseNotes" },
        };
        (await http.PostAsync(_cloudUrl + "/api/app-updates/releases", form)).EnsureSuccessStatusCode();
    }

    /// <summary>A page at the start, once the start-up update card shows.</summary>
    public async Task<IPage> StartAsync()
    {
        var page = await Browser.NewPageAsync();
        await page.GotoAsync(BaseUrl + "/products");
        await page.Locator(".nx-upd-backdrop.is-startup").WaitForAsync(new() { Timeout = 30000 });
        return page;
    }

    public override async Task DisposeAsync()
    {
        // The program host is disposed first and the licence server after it.
        await base.DisposeAsync();
        if (_cloud is not null) await _cloud.DisposeAsync();
    }
}

[CollectionDefinition("updates")]
public sealed class UpdateCollection : ICollectionFixture<UpdateHost>;

/// <summary>Each test leaves its page for about:blank, which ends its circuit and frees the one update card.</summary>
[Collection("updates")]
public class UpdateTests(UpdateHost app)
{
    /// <summary>
    /// The expected download location: the data folder's cache/updates, with a file named for
    /// version 1.0.2.
    /// </summary>
    string Downloaded => Path.Combine(app.DataDir, "cache", "updates", "pelvaza_V1.0.2.apk");

    [Fact]
    public async Task The_start_shows_the_splash_then_the_update_card_then_the_screen_the_licence_gate_picks()
    {
        var page = await app.Browser.NewPageAsync();
        await page.GotoAsync(app.BaseUrl + "/products");
        await page.Locator(".nx-premium-splash-screen").WaitForAsync(new() { Timeout = 30000 });
        await page.Locator(".nx-upd-backdrop.is-startup").WaitForAsync(new() { Timeout = 30000 });
        // The card must compare the current V1.0 with the new V1.0.2.
        Assert.Equal("Mevcut: V1.0 · Yeni: V1.0.2", await page.Locator(".nx-upd-sub").InnerTextAsync());
        // Daha Sonra dismisses the card. The start then goes on to the gate's /activate, and the
        // splash must be gone.
        await page.GetByRole(AriaRole.Button, new() { Name = "Daha Sonra" }).ClickAsync();
        await page.WaitForURLAsync("**/activate");
        await page.Locator(".nx-premium-splash-screen").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        Assert.True(await page.Locator(".nx-topbar").IsVisibleAsync());
        await page.GotoAsync("about:blank");
    }

    [Fact]
    public async Task The_update_downloads_passes_the_SHA256_check_and_ends_in_the_installers_message()
    {
        // Republishes the shared bytes first, because the refusal test may have left random bytes
        // under 1.0.2 and test order is not fixed.
        await app.PublishAsync(UpdateHost.Apk);
        var page = await app.StartAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Güncelle", Exact = true }).ClickAsync();
        // The download passes its check and only the install step fails on this device, so the
        // error shows the installer's message and the file stays.
        await page.Locator(".nx-upd-error").WaitForAsync(new() { Timeout = 30000 });
        Assert.Equal("Bu cihazda APK kurulumu desteklenmiyor.", await page.Locator(".nx-upd-error").InnerTextAsync());
        // The cached file must be exactly the published bytes.
        Assert.Equal(UpdateHost.Apk, await File.ReadAllBytesAsync(Downloaded));
        await page.GotoAsync("about:blank");
    }

    [Fact]
    public async Task A_file_that_does_not_match_the_versions_SHA256_is_refused_and_removed()
    {
        await app.PublishAsync(UpdateHost.Apk);
        var page = await app.StartAsync();
        // Replacing the file under the same version after the card has appeared makes the
        // downloaded bytes fail the SHA-256 check.
        await app.PublishAsync(RandomNumberGenerator.GetBytes(300_000));
        await page.GetByRole(AriaRole.Button, new() { Name = "Güncelle", Exact = true }).ClickAsync();
        await page.Locator(".nx-upd-error").WaitForAsync(new() { Timeout = 30000 });
        Assert.Equal("Güvenlik hatası: APK dosyasının bütünlüğü doğrulanamadı.", await page.Locator(".nx-upd-error").InnerTextAsync());
        // The file that failed the check must have been deleted from the cache.
        Assert.False(File.Exists(Downloaded));
        await page.GotoAsync("about:blank");
    }
}
