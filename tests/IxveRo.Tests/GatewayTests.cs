/*
 * Drives the program's remote command gateway through an in-process device hub and checks the
 * results on the program's pages and in its answers. GatewayHost starts the hub first, hands its
 * URL and token to the program as preferences, then waits until the sync command answers 200, so
 * tests never race the database setup. Each test sends commands with SendAsync, which the hub
 * forwards to the connected program; the answer carries a status and a JSON body. Writes carry a
 * fresh key from Key().
 */
using System.Text.Json;
using DeviceHub;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>
/// The program at its start with cloud sync off and the gateway's URL and token pointing at the stand-in device hub;
/// commands reach GatewayCommandDispatcher and LocalCommerceGateway on the program's SQLite file.
/// </summary>
public sealed class GatewayHost : AppHost, IAsyncLifetime
{
    WebApplication? _hub;
    public DeviceLink Hub { get; private set; } = null!;

    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // Port 0 lets the system pick a free port; the real URL is read back from Urls after the
        // start and passed to the program.
        _hub = DeviceHub.Program.Create(["--urls", "http://127.0.0.1:0", "--token", "dogru-anahtar"]);
        await _hub.StartAsync();
        Hub = _hub.Services.GetRequiredService<DeviceLink>();
        return new Dictionary<string, object> { ["melvotro.gateway.url"] = _hub.Urls.First(), ["melvotro.gateway.token"] = "dogru-anahtar" };
    }

    async Task IAsyncLifetime.InitializeAsync()
    {
        await InitializeAsync();
        // The program prepares its database without waiting at its start; until then commands answer 500.
        for (var i = 0; i < 60 && (await SendAsync("GET", "/api/v1/sync")).StatusCode != 200; i++) await Task.Delay(500);
    }

    /// <summary>One command through the hub to the connected program, and its Complete answer.</summary>
    public Task<Answer> SendAsync(string method, string path, object? body = null, string? key = null)
        => Hub.SendAsync(new(method, path, null, body is null ? null : JsonSerializer.Serialize(body), key)).WaitAsync(TimeSpan.FromSeconds(60));

    /// <summary>A page opened past the licence gate's landing, then moved inside the app to the path.</summary>
    public async Task<IPage> InsideAsync(string path)
    {
        // The licence gate first sends every fresh page to /activate; Blazor.navigateTo then moves
        // within the loaded app instead of reloading, which reaches the wanted path.
        var page = await OpenAsync(path);
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", path);
        await page.WaitForURLAsync("**" + path);
        return page;
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        if (_hub is not null) await _hub.DisposeAsync();
    }
}

[CollectionDefinition("gateway")]
public sealed class GatewayCollection : ICollectionFixture<GatewayHost>;

[Collection("gateway")]
public class GatewayTests(GatewayHost app)
{
    static string Key() => Guid.NewGuid().ToString("N");
    static JsonElement Json(Answer answer) => JsonDocument.Parse(answer.Body).RootElement;

    [Fact]
    public async Task A_product_created_repriced_and_restocked_through_the_hub_shows_on_the_products_page()
    {
        var created = await app.SendAsync("POST", "/api/v1/products", new { Name = "Uzak Çay", Barcode = "8690000000101", SalePrice = 12.5m, StockQuantity = 3m }, Key());
        Assert.Equal(201, created.StatusCode);
        var id = Json(created).GetProperty("id").GetInt32();
        // The PUT is sent without a key and still expects 200.
        var repriced = await app.SendAsync("PUT", $"/api/v1/products/{id}", new { Name = "Uzak Çay", Barcode = "8690000000101", SalePrice = 17.75m, StockQuantity = 3m });
        Assert.Equal(200, repriced.StatusCode);
        var restocked = await app.SendAsync("POST", "/api/v1/stocks/adjustments", new { ProductId = id, QuantityDelta = 5m, Reason = "Sayım" }, Key());
        // Stock starts at 3 and the adjustment adds 5, so the answer reports 8.
        Assert.Equal(8m, Json(restocked).GetProperty("stockQuantity").GetDecimal());

        var row = (await app.InsideAsync("/products")).Locator("tr", new() { HasText = "Uzak Çay" });
        await row.WaitForAsync();
        // The row shows the price with a decimal comma, 17,75, then the stock 8, each followed by
        // whitespace.
        Assert.Matches(@"17,75\s+8\s", await row.InnerTextAsync());
    }

    [Fact]
    public async Task A_customer_created_through_the_hub_shows_on_the_customers_page()
    {
        var created = await app.SendAsync("POST", "/api/v1/customers", new { Name = "Uzak Müşteri", Phone = "05551234567", CreditLimit = 500m }, Key());
        Assert.Equal(201, created.StatusCode);
        await (await app.InsideAsync("/customers")).GetByText("Uzak Müşteri").WaitForAsync();
    }

    [Fact]
    public async Task A_group_created_through_the_hub_holds_the_products_written_into_it()
    {
        var group = await app.SendAsync("POST", "/api/v1/product-groups", new { Name = "Uzak Grup", SortOrder = 3 }, Key());
        Assert.Equal(201, group.StatusCode);
        // The new group's id from the first answer is written into the product, and the product's
        // answer names the group back.
        var product = await app.SendAsync("POST", "/api/v1/products", new { Name = "Uzak Simit", ProductGroupId = Json(group).GetProperty("id").GetInt32(), SalePrice = 10m }, Key());
        Assert.Equal("Uzak Grup", Json(product).GetProperty("groupName").GetString());
    }

    [Fact]
    public async Task A_request_for_an_unknown_product_answers_the_gateways_not_found_error()
    {
        var answer = await app.SendAsync("GET", "/api/v1/products/999999");
        Assert.Equal(404, answer.StatusCode);
        var error = Json(answer).GetProperty("error");
        Assert.Equal(("not_found", "Ürün bulunamadı."), (error.GetProperty("code").GetString(), error.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task A_write_needs_an_idempotency_key_and_a_repeated_key_replays_the_first_answer()
    {
        var body = new { Name = "Uzak Ayran", SalePrice = 9m };
        // Without a key the write is refused with 400. The same key with the same body returns the
        // first answer's status and body, and the same key with another body returns 409.
        Assert.Equal(400, (await app.SendAsync("POST", "/api/v1/products", body)).StatusCode);
        var key = Key();
        var first = await app.SendAsync("POST", "/api/v1/products", body, key);
        var again = await app.SendAsync("POST", "/api/v1/products", body, key);
        Assert.Equal((201, first.Body), (again.StatusCode, again.Body));
        Assert.Equal(409, (await app.SendAsync("POST", "/api/v1/products", new { Name = "Başka", SalePrice = 1m }, key)).StatusCode);
    }

    [Fact]
    public async Task A_wrong_token_is_refused_and_retried_until_the_settings_page_saves_the_right_one()
    {
        await app.SendAsync("GET", "/api/v1/sync");
        // Refused is a running count on the hub, so the test waits for two refusals beyond this
        // value, which shows the device came back at least once more with its old token.
        var refused = app.Hub.Refused;
        // The hub takes a new token and drops the device, which keeps coming back with its saved one.
        app.Hub.Token = "yeni-anahtar";
        for (var i = 0; i < 60 && app.Hub.Refused < refused + 2; i++) await Task.Delay(500);
        Assert.True(app.Hub.Refused >= refused + 2);
        Assert.False(app.Hub.IsConnected);

        var page = await app.InsideAsync("/settings");
        await page.Locator("input[type=password]").FillAsync("yeni-anahtar");
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).Last.ClickAsync(); // the gateway section is the last
        // The save on the settings page hands the new token to the program, and the next command
        // goes through.
        Assert.Equal(200, (await app.SendAsync("GET", "/api/v1/sync")).StatusCode);
    }
}
