/*
 * Tests register payment flows. RegisterApp starts CashRegistersApp, an in-process web app serving
 * the register devices on a loopback address of its own. It then starts the program with a cashier
 * and the register switch preset, and seeds two products and a customer. Tests choose the active
 * brand on the settings page, ring up carts on one shared page, and compare the saved Sale with
 * what the device recorded; device flags force paper-out or a declined card. RegisterRuleTests
 * call the payment services directly against the same devices. Both classes share the "registers"
 * collection, so they run one after another on one fixture.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CashRegisters;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Payment.Hugin;
using IxveRo.Services.Payment.Pavo;
using IxveRo.Services.Payment.ProPay;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>
/// The program with the register stand-ins (stubs/CashRegisters) on their own loopback address, a cashier logged in,
/// the register switch on, two products and a customer with an account code. Which brand is active, and where it is,
/// each test sets through the Yazarkasa POS page as a user does.
/// </summary>
public sealed class RegisterApp : AppHost, IAsyncLifetime
{
    public const string Ip = "127.0.0.41";

    WebApplication _registers = null!;
    IPage? _page;

    /// <summary>
    /// Each property calls FreePort once when the fixture is built, so its port is fixed for the
    /// whole run.
    /// </summary>
    public int HuginPort { get; } = FreePort();
    public int ProPayPort { get; } = FreePort();
    /// <summary>
    /// Resolved from the devices app's container, so tests read and set the state of the very
    /// device objects that answer the program.
    /// </summary>
    public HuginDevice Hugin => _registers.Services.GetRequiredService<HuginDevice>();
    public PavoDevice Pavo => _registers.Services.GetRequiredService<PavoDevice>();
    public ProPayDevice ProPay => _registers.Services.GetRequiredService<ProPayDevice>();

    /// <summary>The data folder of the services the rule tests run in this process (their stores and counters).</summary>
    readonly string _serviceDataDir = Directory.CreateTempSubdirectory("pelvaza-registers-").FullName;
    /// <summary>
    /// Saved so DisposeAsync can put the variable back, because InitializeAsync changes it for the
    /// whole test process.
    /// </summary>
    readonly string? _previousDataDir = Environment.GetEnvironmentVariable("PELVAZA_DATA_DIR");

    protected override Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
        => Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>
        {
            ["CurrentUserFullName"] = "Kasiyer 1",
            ["melvotro.pos.is_enabled"] = true,
        });

    /// <summary>
    /// Uses a plain Data Source connection, and every context made here has
    /// SuppressCloudPendingStamp set.
    /// </summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Data Source={Path.Combine(DataDir, "PelvaZa.db3")}").Options) { SuppressCloudPendingStamp = true };

    /// <summary>
    /// Declared new rather than override. Because the class lists IAsyncLifetime again, xUnit calls
    /// this method, which in turn calls the base one itself.
    /// </summary>
    public new async Task InitializeAsync()
    {
        // Set first, so the rule tests' services in this process keep their stores and counters in
        // _serviceDataDir rather than in the program's folder.
        Environment.SetEnvironmentVariable("PELVAZA_DATA_DIR", _serviceDataDir);
        // The devices start before the program. One device gets a fixed port, and the other two
        // get the free ports found above.
        _registers = CashRegistersApp.Create(["--hugin", $"https://{Ip}:{HuginPort}", "--pavo", $"https://{Ip}:4567", "--propay", $"https://{Ip}:{ProPayPort}"]);
        await _registers.StartAsync();
        await base.InitializeAsync();
        await using var db = Db();
        // Waits up to 60 tries of 500 ms (30 s) for the program to create and seed its tables,
        // then throws.
        for (var i = 0; !await SeededAsync(db); i++)
        {
            if (i == 60) throw new TimeoutException("The database was not initialised.");
            await Task.Delay(500);
        }
        // Prices are 12.50 at 20% VAT and 10 at 1%; the sale tests check printed totals and VAT
        // against these.
        db.Products.AddRange(
            new Product { Name = "Elma Suyu", Barcode = "8690000000011", SalePrice = 12.50m, VatRate = 20, StockQuantity = 50 },
            new Product { Name = "Ekmek", Barcode = "8690000000028", SalePrice = 10m, VatRate = 1, StockQuantity = 50 });
        db.Customers.Add(new Customer { Name = "Ali Veli", CariKodu = "C-001" });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns false while the tables are missing (SqliteException) or no user row exists yet.
    /// </summary>
    static async Task<bool> SeededAsync(PelvaZaDbContext db)
    {
        try { return await db.AppUsers.AnyAsync(); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
    }

    static int FreePort()
    {
        // Binds port 0 on the devices' address so the system picks a free port, then reads it and
        // releases it for a device to take.
        var listener = new TcpListener(IPAddress.Parse(Ip), 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>One page for every test (the carts are the program's singletons), past the licence gate.</summary>
    public async Task<IPage> PageAsync()
    {
        if (_page is null)
        {
            // The first call waits up to 30 s for the redirect to /activate; later calls reuse
            // this page and move around with Blazor.navigateTo.
            _page = await OpenAsync("/sales");
            await _page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        }
        return _page;
    }

    /// <summary>
    /// On the Yazarkasa POS page: the brand's tab, its address (the stand-in unless given), pairing where the brand has
    /// it, then Ayarları Kaydet, which makes it the active brand.
    /// </summary>
    public async Task<IPage> UseBrandAsync(string tab, string ip = Ip, bool pair = true)
    {
        var page = await PageAsync();
        await page.EvaluateAsync("Blazor.navigateTo('/cash-register')");
        await SelectTabAsync(page, tab);
        // The address defaults to the devices' own; another value can point the brand at an
        // address where nothing listens.
        await FillAsync(page, "IP Adresi", ip);
        // Port fields are filled only for the two brands whose devices listen on the free ports,
        // and one of them also gets a SoftwareId.
        if (tab == "Hugin")
        {
            await FillAsync(page, "Port", HuginPort.ToString());
            await FillAsync(page, "SoftwareId / VKN", "1234567890");
        }
        if (tab == "ProPay")
            await FillAsync(page, "Port", ProPayPort.ToString());
        if (pair)
        {
            await page.GetByRole(AriaRole.Button, new() { Name = "Eşleştir" }).ClickAsync();
            await page.Locator(".mud-alert", new() { HasText = "Eşleştirme başarılı" }).WaitForAsync();
        }
        await page.GetByRole(AriaRole.Button, new() { Name = "Ayarları Kaydet" }).ClickAsync();
        // Uses Last because the same text from an earlier save can still be on screen.
        await page.GetByText(tab + " ayarları kaydedildi").Last.WaitForAsync();
        return page;
    }

    /// <summary>Clicks the brand's tab until it stays selected (a click while the tabs first render can be lost).</summary>
    public static async Task SelectTabAsync(IPage page, string tab)
    {
        var header = page.GetByRole(AriaRole.Tab, new() { Name = tab, Exact = true });
        await page.GetByRole(AriaRole.Button, new() { Name = "Ayarları Kaydet" }).WaitForAsync();
        // The i == 0 term forces at least one click even when the tab already reads as selected.
        // After 20 clicks, about 6 s, it gives up with a TimeoutException.
        for (var i = 0; await header.GetAttributeAsync("aria-selected") != "true" || i == 0; i++)
        {
            if (i == 20) throw new TimeoutException(tab + " sekmesi seçilemedi.");
            await header.ClickAsync();
            await page.WaitForTimeoutAsync(300);
        }
    }

    public static async Task FillAsync(IPage page, string label, string value)
    {
        // Matches the label exactly, because a loose match for "Ad" would also hit "Soyad" and "IP
        // Adresi".
        var field = page.GetByLabel(label, new() { Exact = true });
        await field.FillAsync(value);
        // Tab moves focus out, so the field takes its value before the next action.
        await field.PressAsync("Tab");
    }

    /// <summary>The sales screen with an empty cart and these barcodes scanned.</summary>
    public async Task<IPage> CartAsync(params string[] barcodes)
    {
        var page = await PageAsync();
        await page.EvaluateAsync("Blazor.navigateTo('/sales')");
        await SalesApp.CatalogueAsync(page);
        // Temizle empties the shared cart that an earlier test may have left.
        await page.GetByRole(AriaRole.Button, new() { Name = "Temizle" }).ClickAsync();
        foreach (var code in barcodes)
            await SalesApp.ScanAsync(page, code);
        // Waits for the line at index (distinct barcodes − 1), so each distinct code is expected
        // on a line of its own; two codes wait for the second line.
        await page.Locator(".nx-sale-line").Nth(barcodes.Distinct().Count() - 1).WaitForAsync();
        return page;
    }

    /// <summary>The payment panel stays open after a payment that did not go through.</summary>
    public static Task PayAgainAsync(IPage page, string method) => page.Locator(".nx-sales-pay button", new() { HasText = method }).ClickAsync();

    public static async Task PickBankAsync(IPage page)
    {
        await page.Locator(".nx-pos-bank-card", new() { HasText = "GARANT" }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Seç ve Devam Et" }).ClickAsync();
    }

    public static async Task MenuAsync(IPage page, string item)
    {
        await page.GetByRole(AriaRole.Button, new() { Name = "Diğer" }).ClickAsync();
        await page.GetByText(item, new() { Exact = true }).ClickAsync();
    }

    public async Task<Sale> LastSaleAsync(IPage page)
    {
        // The empty-cart text shows once the payment has finished and the cart is cleared. Only
        // then is the newest sale, by highest Id, read.
        await page.Locator(".nx-sales-lines").GetByText("Sepet boş.").WaitForAsync();
        await using var db = Db();
        return await db.Sales.OrderBy(s => s.Id).LastAsync();
    }

    public async Task<int> SaleCountAsync()
    {
        await using var db = Db();
        return await db.Sales.CountAsync();
    }

    /// <summary>A column of the brand's row in CashRegisterConfigs, as text.</summary>
    public async Task<string?> ConfigAsync(string brand, string column)
    {
        await using var db = Db();
        var connection = db.Database.GetDbConnection();
        await connection.OpenAsync();
        using var command = connection.CreateCommand();
        // The column name goes into the SQL as given, in quotes, while the brand is passed as the
        // $brand parameter. The result is the scalar as text, null when no row matches, so a
        // stored true reads as "1".
        command.CommandText = $"SELECT \"{column}\" FROM \"CashRegisterConfigs\" WHERE \"Brand\" = $brand";
        var parameter = command.CreateParameter();
        (parameter.ParameterName, parameter.Value) = ("$brand", brand);
        command.Parameters.Add(parameter);
        return (await command.ExecuteScalarAsync())?.ToString();
    }

    public override async Task DisposeAsync()
    {
        // Stops the program first, then the devices, then restores the environment variable and
        // removes the service folder, ignoring IOException.
        await base.DisposeAsync();
        await _registers.DisposeAsync();
        Environment.SetEnvironmentVariable("PELVAZA_DATA_DIR", _previousDataDir);
        try { Directory.Delete(_serviceDataDir, recursive: true); } catch (IOException) { }
    }
}

[CollectionDefinition("registers")]
public sealed class RegisterCollection : ICollectionFixture<RegisterApp>;

[Collection("registers")]
public class RegisterTests(RegisterApp app)
{
    const string Juice = "8690000000011", Bread = "8690000000028";

    [Fact]
    public async Task The_settings_page_tests_pairs_and_saves_each_brand_and_the_saved_tab_becomes_the_active_brand()
    {
        // Saves each brand in turn. The order matters, because the last one saved becomes the
        // active brand checked at the end.
        var page = await app.UseBrandAsync("PAVO");
        await page.GetByRole(AriaRole.Button, new() { Name = "Bağlantı Testi" }).ClickAsync();
        await page.Locator(".mud-alert", new() { HasText = "Cihaz hazır." }).WaitForAsync();

        // This brand is saved without pairing, and its connection test must still pass.
        await app.UseBrandAsync("ProPay", pair: false);
        await page.GetByRole(AriaRole.Button, new() { Name = "Bağlantı Testi" }).ClickAsync();
        await page.Locator(".mud-alert", new() { HasText = "ProPay bağlantısı başarılı." }).WaitForAsync();

        // This brand has no device here, so only its fields are filled and saved, with no pairing
        // or connection test.
        await RegisterApp.SelectTabAsync(page, "Ödeal");
        await RegisterApp.FillAsync(page, "Terminal ID", "T-42");
        await RegisterApp.FillAsync(page, "API Anahtarı", "gizli-anahtar");
        await page.GetByRole(AriaRole.Button, new() { Name = "Ayarları Kaydet" }).ClickAsync();
        await page.GetByText("Ödeal ayarları kaydedildi").WaitForAsync();

        await app.UseBrandAsync("Hugin");
        await page.GetByRole(AriaRole.Button, new() { Name = "Bağlantı Testi" }).ClickAsync();
        await page.Locator(".mud-alert", new() { HasText = "Hugin bağlı. Durum: IDLE" }).WaitForAsync();

        // Pairing stored the device's serial number, with IsPaired as 1, in that brand's
        // CashRegisterConfigs row.
        Assert.Equal((app.Hugin.SerialNo, "1"), (await app.ConfigAsync("Hugin", "SerialNo"), await app.ConfigAsync("Hugin", "IsPaired")));
        Assert.Equal((app.Pavo.SerialNumber, "1"), (await app.ConfigAsync("Pavo", "SerialNo"), await app.ConfigAsync("Pavo", "IsPaired")));
        Assert.Equal(app.ProPayPort.ToString(), await app.ConfigAsync("ProPay", "Port"));
        Assert.Equal("T-42", await app.ConfigAsync("Odeal", "TerminalId"));
        // The API key goes to secure_storage.json rather than the database row, and the active
        // brand goes to preferences.json.
        Assert.Equal("gizli-anahtar", (string?)JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(app.DataDir, "secure_storage.json")))!["melvotro.pos.secret.Odeal"]);
        Assert.Equal("Hugin", (string?)JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(app.DataDir, "preferences.json")))!["melvotro.pos.active_brand"]);
    }

    [Fact]
    public async Task A_cash_and_a_card_sale_print_on_Hugin_and_each_sale_keeps_its_document_and_receipt_number()
    {
        await app.UseBrandAsync("Hugin");
        var page = await app.CartAsync(Juice, Bread);
        // The total is 12.50 + 10 = 22.50. VAT taken out of the inclusive prices is 12.50 × 20/120
        // ≈ 2.08 plus 10 × 1/101 ≈ 0.10, the 2.18 checked below.
        await SalesApp.PayAsync(page, "NAKİT");
        var cash = await app.LastSaleAsync(page);
        var printed = app.Hugin.Documents[^1];
        Assert.Equal(("SUCCESS", 22.50m, 2.18m, "CASH"), (printed.Status, printed.Total, printed.VatTotal, printed.Payments.Single().Type));
        // The sale keeps the device's document id and receipt number.
        Assert.Equal((printed.Id, printed.ReceiptNo), (cash.HuginDocumentId, cash.HuginReceiptNo));

        page = await app.CartAsync(Bread);
        await SalesApp.PayAsync(page, "KREDİ KARTI");
        await RegisterApp.PickBankAsync(page);
        var card = await app.LastSaleAsync(page);
        printed = app.Hugin.Documents[^1];
        Assert.Equal(("EFT_POS", 10m), (printed.Payments.Single().Type, printed.Payments.Single().Amount));
        Assert.Equal((PaymentMethod.CreditCard, printed.ReceiptNo), (card.PaymentMethod, card.HuginReceiptNo));
    }

    [Fact]
    public async Task An_account_sale_prints_as_open_account_on_Hugin_and_the_account_slip_prints_the_customers_statement()
    {
        await app.UseBrandAsync("Hugin");
        var page = await app.CartAsync(Bread);
        await SalesApp.PayAsync(page, "VERESİYE");
        await page.Locator(".mud-dialog").GetByText("Ali Veli").ClickAsync();
        var sale = await app.LastSaleAsync(page);
        Assert.Equal(("OPEN_ACCOUNT", sale.HuginReceiptNo), (app.Hugin.Documents[^1].Payments.Single().Type, app.Hugin.Documents[^1].ReceiptNo));

        await RegisterApp.MenuAsync(page, "Cari Bilgi Fişi");
        await page.GetByRole(AriaRole.Button, new() { Name = "Müşteri Seç" }).ClickAsync();
        await page.Locator(".mud-dialog").GetByText("Ali Veli").Last.ClickAsync();
        // Before printing, the statement lists the sale just made by its Id.
        await page.GetByText("Ekstre: " + sale.Id).WaitForAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Yazdır" }).ClickAsync();
        await page.GetByText("Cari tahsilat bilgi fişi yazdırıldı").WaitForAsync();
        var slip = app.Hugin.Documents[^1];
        // The slip is a separate document whose total is the 10 from the account sale above.
        Assert.Equal(("CHARGE_ACCOUNT", "SUCCESS", 10m, "CARİ TAHSİLAT"), (slip.Category, slip.Status, slip.Total, slip.FooterNotes.Single()));
    }

    [Fact]
    public async Task Out_of_paper_the_sale_waits_unsaved_and_the_next_try_resumes_the_same_document_instead_of_printing_another()
    {
        await app.UseBrandAsync("Hugin");
        var page = await app.CartAsync(Juice);
        var sales = await app.SaleCountAsync();
        // The device answers as out of paper until this flag is cleared.
        app.Hugin.PaperOut = true;
        await SalesApp.PayAsync(page, "NAKİT");
        // Bekle stops the sale: the document stays open and flagged as waiting for paper, nothing
        // is saved, and the cart keeps its line.
        await page.GetByRole(AriaRole.Button, new() { Name = "Bekle" }).ClickAsync();
        await page.GetByText("Kâğıt takılmadan satış durduruldu").WaitForAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Tamam" }).ClickAsync();
        // waiting is the object in the device's own list, so its Status read at the end shows what
        // became of that same document.
        var waiting = app.Hugin.Documents[^1];
        Assert.Equal(("OPEN", true, sales), (waiting.Status, waiting.WaitingForPaper, await app.SaleCountAsync()));
        Assert.Contains("Elma Suyu", await page.Locator(".nx-sales-lines").InnerTextAsync());

        await RegisterApp.PayAgainAsync(page, "NAKİT");
        await page.GetByText("Yazarkasa Kâğıdı Bitti").WaitForAsync();
        app.Hugin.PaperOut = false;
        // Once paper is back, continuing completes the open document instead of printing a new
        // one, so the last document's Id is still waiting's.
        await page.GetByRole(AriaRole.Button, new() { Name = "İşleme Devam Et" }).ClickAsync();
        var sale = await app.LastSaleAsync(page);
        Assert.Equal(waiting.Id, app.Hugin.Documents[^1].Id);
        Assert.Equal(("SUCCESS", waiting.ReceiptNo), (waiting.Status, sale.HuginReceiptNo));
    }

    [Fact]
    public async Task A_declined_card_cancels_the_slip_and_keeps_the_cart_or_is_charged_again_on_the_same_document()
    {
        await app.UseBrandAsync("Hugin");
        var page = await app.CartAsync(Juice);
        var sales = await app.SaleCountAsync();
        // Set again before the second try, so both card attempts meet a decline.
        app.Hugin.DeclineNextCard = true;
        await SalesApp.PayAsync(page, "KREDİ KARTI");
        await RegisterApp.PickBankAsync(page);
        // Cancelling the slip leaves the document CANCELLED, saves no sale and keeps the cart as
        // it was.
        await page.GetByRole(AriaRole.Button, new() { Name = "Fişi İptal Et" }).ClickAsync();
        await page.GetByText("Açık fiş iptal edildi").WaitForAsync();
        Assert.Equal(("CANCELLED", sales), (app.Hugin.Documents[^1].Status, await app.SaleCountAsync()));
        Assert.Contains("Elma Suyu", await page.Locator(".nx-sales-lines").InnerTextAsync());

        app.Hugin.DeclineNextCard = true;
        await RegisterApp.PayAgainAsync(page, "KREDİ KARTI");
        await RegisterApp.PickBankAsync(page);
        // Charges again on the same open document and completes it for the full 12.50.
        await page.GetByRole(AriaRole.Button, new() { Name = "Yeniden Ödeme Al" }).ClickAsync();
        var sale = await app.LastSaleAsync(page);
        var printed = app.Hugin.Documents[^1];
        Assert.Equal(("SUCCESS", 12.50m, printed.ReceiptNo), (printed.Status, printed.Payments.Single().Amount, sale.HuginReceiptNo));
    }

    [Fact]
    public async Task An_unreachable_register_shows_the_offline_dialog_and_keeps_the_cart_unsaved()
    {
        await app.UseBrandAsync("Hugin");
        await app.UseBrandAsync("Hugin", ip: "127.0.0.42", pair: false);
        var page = await app.CartAsync(Bread);
        var sales = await app.SaleCountAsync();
        await SalesApp.PayAsync(page, "NAKİT");
        await page.GetByText("Hugin yazarkasaya bağlanılamadı").WaitForAsync();
        await page.GetByText("Satış gönderilmedi, sepet korundu.").WaitForAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Tamam" }).ClickAsync();
        Assert.Contains("Ekmek", await page.Locator(".nx-sales-lines").InnerTextAsync());
        Assert.Equal(sales, await app.SaleCountAsync());
    }

    [Fact]
    public async Task A_cash_and_a_card_sale_go_through_PAVO_the_sale_keeps_the_receipt_and_the_local_save_is_marked()
    {
        await app.UseBrandAsync("PAVO");
        var page = await app.CartAsync(Juice, Bread);
        await SalesApp.PayAsync(page, "NAKİT");
        var cash = await app.LastSaleAsync(page);
        var printed = app.Pavo.Sales[^1];
        // StatusId, total and payment Mediator are checked as raw values: the cash payment's
        // mediator is 1 here, and the card's is 2 below.
        Assert.Equal((4, 22.50m, 1), (printed.StatusId, printed.Total, printed.Payments.Single().Mediator));
        // The sale number and receipt number go into the same sale columns the other brand fills.
        Assert.Equal((printed.SaleNumber, printed.ReceiptNo), (cash.HuginDocumentId, cash.HuginReceiptNo));
        // After the local save, the transaction store file marks that save as consumed.
        Assert.True((bool?)JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(app.DataDir, "pavo-txn.json")))!["LocalSaveConsumed"]);

        page = await app.CartAsync(Bread);
        await SalesApp.PayAsync(page, "KREDİ KARTI");
        await RegisterApp.PickBankAsync(page);
        var card = await app.LastSaleAsync(page);
        Assert.Equal((2, app.Pavo.Sales[^1].ReceiptNo), (app.Pavo.Sales[^1].Payments.Single().Mediator, card.HuginReceiptNo));
    }

    [Fact]
    public async Task An_invoice_sale_carries_the_customer_party_and_a_meal_card_sale_uses_the_meal_card_the_cashier_picks()
    {
        await app.UseBrandAsync("PAVO");
        var page = await app.CartAsync(Bread);
        await RegisterApp.MenuAsync(page, "Faturalı Satış");
        await AppHost.DialogReadyAsync(page.Locator(".mud-dialog"));
        // The tax number entered here reaches the device inside the customer party JSON.
        await RegisterApp.FillAsync(page, "TCKN", "12345678901");
        await RegisterApp.FillAsync(page, "Ad", "Ayşe");
        await RegisterApp.FillAsync(page, "Soyad", "Yılmaz");
        await page.GetByRole(AriaRole.Button, new() { Name = "SATIŞI BAŞLAT" }).ClickAsync();
        // After SATIŞI BAŞLAT the payment panel is already open, so cash is clicked in it
        // directly.
        await RegisterApp.PayAgainAsync(page, "NAKİT");
        await app.LastSaleAsync(page);
        Assert.Contains("\"TaxNumber\":\"12345678901\"", app.Pavo.Sales[^1].CustomerParty);

        page = await app.CartAsync(Bread);
        await SalesApp.PayAsync(page, "YEMEK KARTI");
        await page.Locator(".mud-dialog .mud-select").First.ClickAsync();
        await page.GetByText("YEMEK KARTI (Multinet)").ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Seç", Exact = true }).ClickAsync();
        var meal = await app.LastSaleAsync(page);
        Assert.Equal((PaymentMethod.MealCard, app.Pavo.Sales[^1].ReceiptNo), (meal.PaymentMethod, meal.HuginReceiptNo));
        // The meal card is sent with mediator 4 and, unlike the invoice sale, with no customer
        // party.
        Assert.Equal((4, null), (app.Pavo.Sales[^1].Payments.Single().Mediator, app.Pavo.Sales[^1].CustomerParty));
    }

    [Fact]
    public async Task A_finished_PAVO_sale_is_cancelled_by_its_invoice_number_and_the_sale_query_shows_it()
    {
        await app.UseBrandAsync("PAVO");
        var page = await app.CartAsync(Juice);
        await SalesApp.PayAsync(page, "NAKİT");
        await app.LastSaleAsync(page);
        var printed = app.Pavo.Sales[^1];

        await RegisterApp.MenuAsync(page, "Fiş İptal");
        // The cancel dialog arrives filled with the last sale's invoice number.
        Assert.Equal(printed.InvoiceNo, await page.GetByLabel("Fatura No").InputValueAsync());
        await page.GetByRole(AriaRole.Button, new() { Name = "İPTAL ET" }).ClickAsync();
        await page.GetByText("Satış iptal edildi.").WaitForAsync();
        // printed is the device's own object, so its StatusId shows the cancel.
        Assert.Equal(7, printed.StatusId);

        await RegisterApp.MenuAsync(page, "Satış Sorgula");
        await page.Locator(".mud-dialog", new() { HasText = "PAVO Satış Sorgula" }).GetByText(printed.SaleNumber).First.WaitForAsync();
    }

    [Fact]
    public async Task A_ProPay_sale_completes_and_the_sale_keeps_the_fiscal_receipt_number()
    {
        await app.UseBrandAsync("ProPay", pair: false);
        var page = await app.CartAsync(Juice);
        await SalesApp.PayAsync(page, "NAKİT");
        var sale = await app.LastSaleAsync(page);
        var printed = app.ProPay.Sales[^1];
        // The order number sent is the sale's LocalSaleId, and the device's fiscal receipt number
        // is stored as the sale's receipt number.
        Assert.Equal((sale.LocalSaleId, 12.50m, printed.FiscalReceiptNo), (printed.OrderNo, printed.Total, sale.HuginReceiptNo));
    }
}

/// <summary>The rules the register services check, run on the services themselves against the stand-ins.</summary>
[Collection("registers")]
public class RegisterRuleTests(RegisterApp app)
{
    [Fact]
    public async Task Hugin_refuses_a_sale_whose_lines_or_split_do_not_make_the_total_before_opening_a_document()
    {
        // The service is built directly with a null logger, outside the program, against the same
        // device; the document count below shows that a refused sale opens nothing.
        var hugin = new HuginPcLinkService(NullLogger<HuginPcLinkService>.Instance);
        var config = new CashRegisterConfig { IpAddress = RegisterApp.Ip, Port = app.HuginPort, SoftwareId = "1", HardwareId = "2", SerialNo = app.Hugin.SerialNo };
        var documents = app.Hugin.Documents.Count;
        // The lines make 2 × 5 = 10 plus 5.50, a total of 15.50.
        List<HuginReceiptLine> lines = [new() { Name = "A", Quantity = 2, UnitPrice = 5m, LineTotal = 10m }, new() { Name = "B", UnitPrice = 5.50m, LineTotal = 5.50m }];

        // 15.51 differs from the lines' 15.50 by 0.01, giving TOTAL_MISMATCH. The split request
        // has the right total, but cash 5 + card 9.50 = 14.50, giving SPLIT_MISMATCH.
        var total = await hugin.ExecuteSaleAsync(config, new HuginReceiptRequest { ToplamTutar = 15.51m, Lines = lines });
        var split = await hugin.ExecuteSaleAsync(config, new HuginReceiptRequest { OdemeTipi = "PARCALI", ToplamTutar = 15.50m, NakitToplam = 5m, KartToplam = 9.50m, Lines = lines });

        Assert.Equal(("TOTAL_MISMATCH", "SPLIT_MISMATCH"), (total.ErrorCode, split.ErrorCode));
        Assert.Equal(documents, app.Hugin.Documents.Count);
    }

    [Fact]
    public async Task A_PAVO_retry_with_the_same_request_id_or_cart_gets_its_receipt_back_until_the_local_save_is_marked()
    {
        var pavo = new PavoRestService(NullLogger<PavoRestService>.Instance);
        var config = new CashRegisterConfig { Brand = CashRegisterBrand.Pavo, IpAddress = RegisterApp.Ip, ConnectionType = PavoConfigExtras.SchemeHttps };
        await pavo.PairDeviceAsync(config);
        // Each request is one line of 3 × 2.50 = 7.50 paid in cash, with OrderNo and
        // FiscalRequestId both set to the given id.
        static PavoReceiptRequest Sale(string id) => new()
        {
            OrderNo = id, FiscalRequestId = id, PaymentMethod = "Nakit", TotalAmount = 7.50m, CashAmount = 7.50m,
            Items = [new() { Name = "Çay", Quantity = 3, UnitPrice = 2.50m, TotalPrice = 7.50m, VatRate = 10, UnitCode = "C62" }],
        };
        var sales = app.Pavo.Sales.Count;

        var first = await pavo.ProcessFiscalSaleAsync(config, Sale("rule-1"));
        var retry = await pavo.ProcessFiscalSaleAsync(config, Sale("rule-1"));
        // A new id with an identical cart, sent before the local save is marked, still gets the
        // first receipt.
        var sameCart = await pavo.ProcessFiscalSaleAsync(config, Sale("rule-2"));
        // After this mark in the process's transaction store, the same cart counts as a new sale.
        PavoRestTransactionStore.MarkLocalSaveConsumed();
        var next = await pavo.ProcessFiscalSaleAsync(config, Sale("rule-3"));

        Assert.True(first.Success);
        Assert.Equal((first.ReceiptNo, first.ReceiptNo), (retry.ReceiptNo, sameCart.ReceiptNo));
        Assert.NotEqual(first.ReceiptNo, next.ReceiptNo);
        // Only first and next reached the device; the retry and the same-cart call were answered
        // without a new device sale.
        Assert.Equal(sales + 2, app.Pavo.Sales.Count);
    }

    [Fact]
    public async Task A_ProPay_retry_of_the_same_order_is_answered_from_the_store_not_sent_again()
    {
        var propay = new ProPayService(NullLogger<ProPayService>.Instance);
        var config = new CashRegisterConfig { Brand = CashRegisterBrand.ProPay, IpAddress = RegisterApp.Ip, Port = app.ProPayPort, ConnectionType = "WebSocket (WSS)" };
        var sale = new ProPayReceiptRequest
        {
            OrderNo = "rule-" + Guid.NewGuid().ToString("N"), PaymentMethod = "Nakit", TotalAmount = 7.50m, CashAmount = 7.50m,
            Items = [new() { Name = "Çay", Quantity = 3, UnitPrice = 2.50m, TotalPrice = 7.50m, VatRate = 10 }],
        };

        var first = await propay.ProcessSaleAsync(config, sale);
        // The identical request is answered from the store, with the same receipt numbers and no
        // new print.
        var retry = await propay.ProcessSaleAsync(config, sale);

        Assert.Equal(("Fiş yazdırıldı.", "Satış daha önce tamamlandı."), (first.DeviceMessage, retry.DeviceMessage));
        Assert.Equal((first.ReceiptNo, first.FiscalReceiptNo), (retry.ReceiptNo, retry.FiscalReceiptNo));
    }
}
