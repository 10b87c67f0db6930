/*
 * Tests the licence gate, activation and renewal purchase flows against a licence server started
 * in this process. LicenceHost passes that server's URL in the preferences and lets tests change
 * the running program's preferences file directly. Each test sets the licence state it needs and
 * clears it in finally for the tests that follow. The two theories call LicenseGatePolicy directly
 * to pin how lookup results and local state decide the start route.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using IxveRo.Services.Activation;
using LicenseServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program pointed at the licence cloud's stand-in, which runs in this process on 127.0.0.2.</summary>
public sealed class LicenceHost : AppHost
{
    WebApplication? _cloud;
    public string CloudUrl { get; private set; } = "";

    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // Port 0 picks a free port; the actual URL is read after the start and kept in CloudUrl so
        // tests can restore it.
        _cloud = LicenseServerApp.Create(["--urls", "http://127.0.0.2:0"]);
        await _cloud.StartAsync();
        CloudUrl = _cloud.Urls.First();
        return new Dictionary<string, object> { ["melvotro.license.cloud_url"] = CloudUrl };
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        if (_cloud is not null) await _cloud.DisposeAsync();
    }

    string PrefsFile => Path.Combine(DataDir, "preferences.json");

    /// <summary>Changes the running program's preferences (it reads the file on every access); null removes a key.</summary>
    public void SetPreferences(params (string Key, object? Value)[] values)
    {
        // Reads the whole file, or starts empty when none exists, applies each change in order and
        // writes it all back, so keys not named are kept.
        var all = File.Exists(PrefsFile) ? JsonNode.Parse(File.ReadAllText(PrefsFile))!.AsObject() : new JsonObject();
        foreach (var (key, value) in values)
            if (value is null) all.Remove(key); else all[key] = JsonSerializer.SerializeToNode(value);
        File.WriteAllText(PrefsFile, all.ToJsonString());
    }

    /// <summary>
    /// Reads a key as a string; a missing key gives null.
    /// </summary>
    public string? Preference(string key) => JsonNode.Parse(File.ReadAllText(PrefsFile))![key]?.GetValue<string>();

    public async Task<IPage> NewPageAsync(string path)
    {
        var page = await Browser.NewPageAsync(new() { ViewportSize = new() { Width = 1280, Height = 800 } });
        await page.GotoAsync(BaseUrl + path);
        return page;
    }
}

[CollectionDefinition("licence")]
public sealed class LicenceCollection : ICollectionFixture<LicenceHost>;

[Collection("licence")]
public class LicenceTests(LicenceHost app)
{
    const string KeyPref = "melvotro.license.key", VerifiedPref = "melvotro.license.verified", UntilPref = "melvotro.license.valid_until_utc";

    static async Task ActivateAsync(IPage page)
    {
        await page.GetByLabel("Ad Soyad").FillAsync("Ayşe Yılmaz");
        await page.GetByLabel("İşletme Adı").FillAsync("Yılmaz Market");
        await page.GetByLabel("Yönetici E-postası").FillAsync("ayse@yilmazmarket.com");
        await page.GetByLabel("Telefon (0 555 1234567)").FillAsync("0555 123 45 67");
        await page.GetByRole(AriaRole.Button, new() { Name = "CİHAZI ETKİNLEŞTİR" }).ClickAsync();
    }

    [Fact]
    public async Task A_new_device_is_sent_to_activation_where_the_server_refuses_it()
    {
        // A device with no licence that asks for a protected page is sent to activation. The
        // server answers that no record exists, the page shows that code, and no key is stored.
        var page = await app.NewPageAsync("/products");
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await ActivateAsync(page);
        var alert = page.Locator(".mud-alert-filled-error, .mud-alert-text-error");
        await alert.WaitForAsync(new() { Timeout = 30000 });
        Assert.Contains("Bu cihaz için lisans kaydı bulunamadı. (HTTP 404, license_not_found)", await alert.InnerTextAsync());
        Assert.Null(app.Preference(KeyPref));
    }

    [Fact]
    public async Task Activation_without_the_licence_server_shows_a_network_failure()
    {
        // Points the program at a port where the test expects nothing to answer, so the activation
        // request fails to connect; finally puts the server URL back.
        app.SetPreferences(("melvotro.license.cloud_url", "http://127.0.0.2:9"));
        try
        {
            var page = await app.NewPageAsync("/activate");
            await ActivateAsync(page);
            var alert = page.Locator(".mud-alert-text-warning");
            await alert.WaitForAsync(new() { Timeout = 30000 });
            Assert.Contains("Lisans sunucusuna bağlanılamadı", await alert.InnerTextAsync());
        }
        finally { app.SetPreferences(("melvotro.license.cloud_url", app.CloudUrl)); }
    }

    [Fact]
    public async Task A_lapsed_licence_is_sent_to_the_expired_page_with_the_device_data_and_prices()
    {
        // A verified key whose valid-until time has passed sends the start to the expired page,
        // which shows the key and this device's serial.
        app.SetPreferences((KeyPref, "IXV-LAPSED-0001"), (VerifiedPref, true), (UntilPref, "2024-03-01T12:00:00.0000000Z"));
        try
        {
            var page = await app.NewPageAsync("/products");
            await page.WaitForURLAsync("**/license-expired", new() { Timeout = 30000 });
            // Waiting for the price text makes sure the offers have loaded before the card text is
            // read.
            await page.GetByText("4.800,00 TL").First.WaitForAsync();
            var text = await page.InnerTextAsync(".expired-card");
            Assert.Contains("IXV-LAPSED-0001", text);
            Assert.Contains(app.Preference("melvotro.license.device_serial")!, text);
            Assert.Contains("Melvotro AI Pro", text);
        }
        finally { app.SetPreferences((KeyPref, null), (VerifiedPref, null), (UntilPref, null)); }
    }

    [Fact]
    public async Task The_card_purchase_stays_unpaid()
    {
        var page = await app.NewPageAsync("/license-expired");
        await page.GetByText("WhatsApp Aylık").ClickAsync();
        await page.GetByText("ÖDEMEYE GEÇ • 5.200,00 TL").ClickAsync();
        var form = page.FrameLocator("#paytriframe");
        await form.GetByText("ödeme alınmadı").WaitForAsync(new() { Timeout = 30000 });
        // The four second wait shows the payment frame stays open while no payment arrives, and
        // the pending purchase is stored as PendingPayment.
        await page.WaitForTimeoutAsync(4000);
        Assert.True(await page.Locator("#paytriframe").IsVisibleAsync());
        Assert.Contains("\"Status\":\"PendingPayment\"", app.Preference("melvotro.paytr.pending_purchase_v1"));
        await page.GetByTitle("Kapat").ClickAsync();
        await page.Locator("#paytriframe").WaitForAsync(new() { State = WaitForSelectorState.Detached });
    }

    [Fact]
    public async Task A_paid_purchase_waits_for_activation_and_is_resumed_at_the_next_start()
    {
        // Sets the device serial so the purchase is made for a known device; finally removes it
        // with the pending purchase.
        app.SetPreferences(("melvotro.license.device_serial", "MELVOTRO-PAIDTEST0001"));
        try
        {
            var page = await app.NewPageAsync("/license-expired");
            await page.GetByText("ÖDEMEYE GEÇ • 4.800,00 TL").ClickAsync();
            await page.FrameLocator("#paytriframe").GetByText("ödeme alınmadı").WaitForAsync(new() { Timeout = 30000 });
            // The pending purchase stored by the page carries the order id that the callback and
            // the status check use.
            var oid = JsonNode.Parse(app.Preference("melvotro.paytr.pending_purchase_v1")!)!["MerchantOid"]!.GetValue<string>();
            using var http = new HttpClient();
            // PayTR's notification, as only a test sends it to the stand-in.
            (await http.PostAsync(app.CloudUrl + "/api/v1/payment/paytr-callback",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["merchant_oid"] = oid, ["status"] = "success" }))).EnsureSuccessStatusCode();

            // No licence comes of it: the recheck still finds none, and the next start (AppLayout) resumes the purchase.
            await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
            var status = "";
            // Polls the status up to 40 times, 250 ms apart, until it reports the failed
            // activation.
            for (var i = 0; i < 40 && !status.Contains("Aktivasyon başarısız"); i++, await Task.Delay(250))
                status = await http.GetStringAsync(app.CloudUrl + "/api/v1/payment/check-status/" + oid);
            Assert.Contains("Aktivasyon başarısız: lisans kaydı bulunamadı", status);
            // The stored purchase is kept as paid and awaiting activation, and still no key is
            // saved.
            Assert.Contains("\"Status\":\"PaidAwaitingActivation\"", app.Preference("melvotro.paytr.pending_purchase_v1"));
            Assert.Null(app.Preference(KeyPref));
        }
        finally { app.SetPreferences(("melvotro.license.device_serial", null), ("melvotro.paytr.pending_purchase_v1", null)); }
    }

    /// <summary>
    /// Each row gives record missing, transient outage, server valid, server expired, locally
    /// verified, local licence valid and clock tampered, then the route. A missing record with no
    /// verified local licence goes to activation, but with one verified and valid it goes to
    /// cashier login, and a tampered clock during an outage goes to the expired page.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, false, false, true, false, LicenseStartupRoute.Activation)]
    [InlineData(true, false, false, false, true, true, false, LicenseStartupRoute.CashierLogin)]
    [InlineData(false, true, false, false, true, true, true, LicenseStartupRoute.LicenseExpired)]
    [InlineData(false, true, false, false, true, false, false, LicenseStartupRoute.LicenseExpired)]
    [InlineData(false, false, true, false, false, false, false, LicenseStartupRoute.CashierLogin)]
    [InlineData(false, false, false, true, true, true, false, LicenseStartupRoute.LicenseExpired)]
    public void The_gate_routes_by_record_outage_server_answer_local_licence_and_clock(bool missing, bool transient, bool valid,
        bool expired, bool verified, bool localValid, bool clockTampered, LicenseStartupRoute route)
        => Assert.Equal(route, LicenseGatePolicy.Resolve(missing, transient, valid, expired, verified, localValid, clockTampered));

    /// <summary>
    /// A refusal counts as definite only when the body carries a not found code, even with status
    /// 200; an HTML 404, no answer (status 0) or a busy 503 counts as transient.
    /// </summary>
    [Theory]
    [InlineData(404, "{\"code\":\"license_not_found\"}", true, false)]
    [InlineData(200, "{\"success\":false,\"code\":\"device_not_found\"}", true, false)]
    [InlineData(404, "<html>Not Found</html>", false, true)]
    [InlineData(0, null, false, true)]
    [InlineData(503, "{\"code\":\"busy\"}", false, true)]
    public void Only_a_not_found_code_is_a_definite_refusal(int status, string? body, bool definite, bool transient)
    {
        Assert.Equal(definite, LicenseGatePolicy.IsDefiniteRecordMissing(status, null, body));
        Assert.Equal(transient, LicenseGatePolicy.IsTransientLookupFailure(status, null, body));
    }
}
