/*
 * End-to-end and unit tests for the voice assistant. VoiceHost starts a local Gemini Live server
 * on a free port, points the app at it through preferences, seeds two products into the app's
 * SQLite database, and offers helpers that drive the browser page and the server's control
 * endpoints. Tests open the AI page, open or close a session, post tool calls through the control
 * endpoint, and check the app's replies and the stock in the database. One host is shared by every
 * test in the collection, so saved settings and the count basket carry over between tests.
 * ShopVoiceLogic's parsing rules are tested directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Shop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>
/// The program pointed at the Gemini Live stand-in (stubs/GeminiLive) with a key and auto-start off, and two products
/// in its database.
/// </summary>
public sealed class VoiceHost : AppHost, IAsyncLifetime
{
    /// <summary>
    /// Null until PreferencesAsync runs, which is why DisposeAsync checks it before disposing.
    /// </summary>
    Microsoft.AspNetCore.Builder.WebApplication? _live;
    readonly HttpClient _http = new();

    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // Port 0 lets the OS choose a free port, so the real address is only known from Urls after
        // StartAsync.
        _live = GeminiLive.GeminiLiveApp.Create(["--urls", "http://127.0.0.1:0"]);
        await _live.StartAsync();
        _http.BaseAddress = new Uri(_live.Urls.First());
        return new Dictionary<string, object>
        {
            ["Gemini_Live_Endpoint"] = "ws" + _live.Urls.First()[4..] + GeminiLive.GeminiLiveApp.SessionPath,
            ["Gemini_Live_ApiKey"] = "test-key",
            ["Gemini_Live_AutoStart"] = false,
        };
    }

    async Task IAsyncLifetime.InitializeAsync()
    {
        await InitializeAsync();
        // The program prepares its database after it starts serving.
        for (var i = 0; ; i++)
        {
            // Retries while the app's database is not ready yet. Failures at i = 0 to 49 wait 200
            // ms each, about 10 seconds in total, and the 51st failure propagates because the
            // filter no longer matches.
            try
            {
                await using var db = Db();
                db.Products.AddRange(
                    new Product { Name = "Test Süt", Barcode = "8690000000011", StockQuantity = 7, SalePrice = 10 },
                    new Product { Name = "Ayran", Barcode = "8690000000028", StockQuantity = 4, SalePrice = 5 });
                await db.SaveChangesAsync();
                return;
            }
            catch (Exception) when (i < 50) { await Task.Delay(200); }
        }
    }

    /// <summary>
    /// Opens the same database file the app uses in DataDir, so the tests see the app's committed
    /// writes. The 15 s default timeout lets commands wait on locks held by the running app.
    /// </summary>
    PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Filename={Path.Combine(DataDir, "PelvaZa.db3")};Cache=Shared;Default Timeout=15").Options);

    public decimal Stock(string name)
    {
        using var db = Db();
        // A fresh context on every call avoids cached values. Single throws if the name is missing
        // or appears more than once.
        return db.Products.Single(p => p.Name == name).StockQuantity;
    }

    /// <summary>The Melvotro AI page, reached inside the app after the licence gate's landing, once it has rendered.</summary>
    public async Task<IPage> AiPageAsync()
    {
        // The licence gate redirects this URL to /activate. Blazor.navigateTo then reaches the AI
        // page client-side, without a full reload that would hit the gate again.
        var page = await OpenAsync("/sales-history");
        await Assertions.Expect(page).ToHaveURLAsync(new Regex("/activate$"), new() { Timeout = 30000 });
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", "/melvotro-ai");
        await page.Locator(".nx-ai-shell").WaitForAsync();
        return page;
    }

    /// <summary>The top bar switch, then a wait until the stand-in holds (true) or has closed (false) the session.</summary>
    public async Task SwitchAsync(IPage page, bool open)
    {
        await page.ClickAsync("[aria-label='Melvotro AI']");
        // Polls up to 100 times at 100 ms until whether any session is open equals the requested
        // state. It does not throw on timeout, so callers assert on Sessions afterwards.
        for (var i = 0; i < 100 && (await Sessions()).Any(s => s.GetProperty("open").GetBoolean()) != open; i++)
            await Task.Delay(100);
    }

    public async Task<List<JsonElement>> Sessions()
        => (await _http.GetFromJsonAsync<JsonElement>("/control/sessions")).EnumerateArray().ToList();

    /// <summary>The stand-in sends the tool call to the open session; the app's tool response comes back.</summary>
    public async Task<JsonElement> ToolAsync(string name, object? args = null, string? id = null)
    {
        // args defaults to an empty object so the request always carries one. id is sent as given,
        // which lets a test repeat a call id on purpose.
        var sent = await _http.PostAsJsonAsync("/control/tool-calls", new { name, args = args ?? new { }, id });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        return (await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("response");
    }

    /// <summary>
    /// The app is disposed before the Gemini Live server it connects to.
    /// </summary>
    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        if (_live is not null) await _live.DisposeAsync();
        _http.Dispose();
    }
}

/// <summary>
/// All VoiceTests share a single VoiceHost instance, and with it one app, one database and one
/// Gemini Live server.
/// </summary>
[CollectionDefinition("voice")]
public sealed class VoiceCollection : ICollectionFixture<VoiceHost>;

[Collection("voice")]
public class VoiceTests(VoiceHost app)
{
    /// <summary>
    /// Throws if the reply has no message property.
    /// </summary>
    static string Message(JsonElement response) => response.GetProperty("message").GetString()!;

    [Fact]
    public async Task Page_starts_a_session_answers_a_typed_message_applies_saved_settings_and_stops()
    {
        var page = await app.AiPageAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Başlat", Exact = true }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Durdur", Exact = true }).WaitForAsync();
        await page.FillAsync(".nx-ai-send input", "Rafta kaç süt var?");
        await page.GetByRole(AriaRole.Button, new() { Name = "Gönder", Exact = true }).ClickAsync();
        // The test expects the assistant's reply bubble to contain the typed text.
        await page.Locator(".nx-ai-msg.is-assistant", new() { HasText = "Rafta kaç süt var?" }).WaitForAsync();

        await page.ClickAsync("[aria-label='Ayarlar']");
        await page.GetByLabel("Model").FillAsync("models/test-live");
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet", Exact = true }).ClickAsync();
        // Saving a new model is expected to reopen the session with that model. The loop polls for
        // up to about 5 seconds, then the assertion reports a failure.
        for (var i = 0; i < 50 && !(await app.Sessions()).Any(s => s.GetProperty("open").GetBoolean() && s.GetProperty("model").GetString() == "models/test-live"); i++)
            await Task.Delay(100);
        Assert.Contains(await app.Sessions(), s => s.GetProperty("open").GetBoolean() && s.GetProperty("model").GetString() == "models/test-live");

        await page.GetByRole(AriaRole.Button, new() { Name = "Durdur", Exact = true }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Başlat", Exact = true }).WaitForAsync();
        await page.CloseAsync();
    }

    [Fact]
    public async Task A_start_with_the_placeholder_key_shows_the_missing_key_message()
    {
        var page = await app.AiPageAsync();
        await page.ClickAsync("[aria-label='Ayarlar']");
        await page.GetByLabel("API anahtarı").FillAsync("YOUR_GEMINI_API_KEY");
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet", Exact = true }).ClickAsync();
        // The finally block restores the working key, so later tests on the shared host can still
        // open sessions.
        try
        {
            await page.GetByRole(AriaRole.Button, new() { Name = "Başlat", Exact = true }).ClickAsync();
            await page.GetByText("Gemini API anahtarı ayarlanmamış. Lütfen Ayarlar sayfasından anahtarınızı kaydedin.").WaitForAsync();
            Assert.DoesNotContain(await app.Sessions(), s => s.GetProperty("open").GetBoolean());
        }
        finally
        {
            await page.GetByLabel("API anahtarı").FillAsync("test-key");
            await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet", Exact = true }).ClickAsync();
            await page.CloseAsync();
        }
    }

    [Fact]
    public async Task Top_bar_switch_runs_a_navigation_and_a_count_tool_call()
    {
        var page = await app.AiPageAsync();
        await app.SwitchAsync(page, open: true);

        Assert.True((await app.ToolAsync("navigate_app_page", new { page = "urunler" })).GetProperty("success").GetBoolean());
        await Assertions.Expect(page).ToHaveURLAsync(new Regex("/products$"));

        // Mode "set" counts Test Süt by barcode at 3. open_count must then show that line on
        // /inventory.
        Assert.Equal("3 Adet sayım sepetine eklendi.", Message(await app.ToolAsync("count_item", new { barcode = "8690000000011", quantity = 3, mode = "set" })));
        await app.ToolAsync("open_count");
        await Assertions.Expect(page).ToHaveURLAsync(new Regex("/inventory$"));
        await page.Locator("tr", new() { HasText = "Test Süt" }).WaitForAsync();

        await app.SwitchAsync(page, open: false);
        Assert.DoesNotContain(await app.Sessions(), s => s.GetProperty("open").GetBoolean());
        await page.CloseAsync();
    }

    [Fact]
    public async Task Count_tool_calls_ask_before_doubling_or_saving_and_refuse_a_wrong_unit()
    {
        var page = await app.AiPageAsync();
        await app.SwitchAsync(page, open: true);
        // Clears any count basket left by another test on this host, so the totals below start
        // from zero.
        await app.ToolAsync("cancel_count");

        // "ayran" in lower case still finds Ayran. A second count of the same product, with its
        // quantity sent as the string "3", asks for a choice instead of changing the basket.
        Assert.Equal("2 Adet sayım sepetine eklendi.", Message(await app.ToolAsync("count_item", new { product_name = "ayran", quantity = 2 })));
        var again = await app.ToolAsync("count_item", new { product_name = "Ayran", quantity = "3" });
        Assert.True(again.GetProperty("needs_choice").GetBoolean());
        // While the replace-or-add choice is open, confirm_pending only repeats the question.
        // "ekle" then adds the 3 to the existing 2, which gives 5.
        Assert.Equal("Miktarı değiştirmek mi yoksa eklemek mi istediğinizi söyleyin.", Message(await app.ToolAsync("confirm_pending")));
        Assert.Equal("3 Adet eklendi. Yeni sayılan miktar 5 Adet.", Message(await app.ToolAsync("resolve_duplicate", new { mode = "ekle" }, id: "same-call")));
        // The model repeating a call id gets the first answer; the count is not added twice.
        Assert.Equal("3 Adet eklendi. Yeni sayılan miktar 5 Adet.", Message(await app.ToolAsync("resolve_duplicate", new { mode = "ekle" }, id: "same-call")));
        // "kilo" does not match Ayran's unit, so the count is refused.
        Assert.False((await app.ToolAsync("count_item", new { product_name = "Ayran", quantity = 1, unit = "kilo" })).GetProperty("success").GetBoolean());

        // Saving needs confirmation. Stock stays at the seeded 4 until confirm_pending, then it
        // becomes the counted 5 rather than 4 + 5.
        Assert.True((await app.ToolAsync("request_save_count")).GetProperty("needs_confirmation").GetBoolean());
        Assert.Equal(4, app.Stock("Ayran"));
        Assert.Equal("Sayım başarıyla kaydedildi.", Message(await app.ToolAsync("confirm_pending")));
        Assert.Equal(5, app.Stock("Ayran"));

        // open_stock without a direction asks which one to open, and an unknown page name gets a
        // not-found message.
        Assert.Equal("Stok girişi mi yoksa çıkışı mı açayım?", Message(await app.ToolAsync("open_stock")));
        Assert.Equal("'mutfak' ekranı bulunamadı.", Message(await app.ToolAsync("navigate_app_page", new { page = "mutfak" })));
        await app.SwitchAsync(page, open: false);
        await page.CloseAsync();
    }

    /// <summary>
    /// A space as group separator gives 1500, a comma or a dot gives the decimal 2.5, and negative
    /// numbers or words are rejected.
    /// </summary>
    [Theory]
    [InlineData("1 500", true, 1500)]
    [InlineData("2,5", true, 2.5)]
    [InlineData("2.5", true, 2.5)]
    [InlineData("-1", false, 0)]
    [InlineData("iki", false, 0)]
    public void Spoken_quantities_are_read_in_Turkish_and_never_negative(string text, bool ok, decimal expected)
    {
        Assert.Equal(ok, ShopVoiceLogic.TryParseQuantity(text, out var quantity));
        if (ok) Assert.Equal(expected, quantity);
    }

    /// <summary>
    /// A spoken alias matches the product's unit whatever its letter case. No spoken unit always
    /// matches, and a different unit does not.
    /// </summary>
    [Theory]
    [InlineData("Kg", "Kilo", true)]
    [InlineData("Adet", "tane", true)]
    [InlineData("Adet", null, true)]
    [InlineData("Adet", "litre", false)]
    public void Spoken_units_match_the_product_unit_by_alias(string productUnit, string? spoken, bool match)
        => Assert.Equal(match, ShopVoiceLogic.UnitsMatch(productUnit, spoken));
}
