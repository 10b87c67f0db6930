/*
 * Drives the sales screen in a browser against a catalogue seeded into the program's own database,
 * and checks what each sale writes back. SalesApp waits for the program to seed itself, adds
 * products, a scale label format, a customer and an open shift. It keeps one browser page for
 * every test, and OpenSalesAsync must start each test so the cart is empty. Tests search, scan and
 * pay by cash, split or account, then LastSaleAsync waits for the cart to empty before reading the
 * newest sale. A separate fixture with no stored user tests the login itself.
 */
using IxveRo.Data;
using IxveRo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>
/// The program with a cashier already logged in and a small catalogue in its own SQLite file: two piece
/// products, one sold by weight (product code 00123), an active scale label format (29 + code + grams),
/// an open shift and a customer (the banks are the context's seed).
/// </summary>
public sealed class SalesApp : AppHost, IAsyncLifetime
{
    public const string ScaleLabel = "2900123012509"; // 1.250 kg of product 00123

    /// <summary>
    /// Id of the seeded open shift, read after saving; sales made in the tests must carry it.
    /// </summary>
    public int ShiftId { get; private set; }

    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // The carts of the last run: the sales page that the gate leaves at the start is still reading them back.
        await File.WriteAllTextAsync(Path.Combine(DataDir, "cart_state.json"), "{\"Carts\":[[],[],[],[]],\"ActiveCartIndex\":0}");
        // The stored user makes the program start signed in as the cashier.
        return new Dictionary<string, object> { ["CurrentUserFullName"] = "Kasiyer 1" };
    }

    /// <summary>
    /// Each call returns a new context on the file the program uses, for the caller to dispose.
    /// SuppressCloudPendingStamp is set on every one.
    /// </summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Data Source={Path.Combine(DataDir, "PelvaZa.db3")}").Options) { SuppressCloudPendingStamp = true };

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await using var db = Db();
        // The program creates its tables and seeds its user at start; the catalogue goes in before any sales page loads it.
        for (var i = 0; !await SeededAsync(db); i++)
        {
            // Polls every 500 ms and fails after sixty tries, about 30 seconds.
            if (i == 60) throw new TimeoutException("The database was not initialised.");
            await Task.Delay(500);
        }
        // The weighted product has stock 1, so selling 1.25 kg of it drives stock to −0.25. Its
        // code 00123 is the one the scale label carries.
        db.Products.AddRange(
            new Product { Name = "Elma Suyu", Barcode = "8690000000011", SalePrice = 12.50m, VatRate = 20, StockQuantity = 50 },
            new Product { Name = "Ekmek", Barcode = "8690000000028", SalePrice = 10m, VatRate = 1, StockQuantity = 50 },
            new Product { Name = "Kaşar Peyniri", ProductCode = "00123", Unit = "Kg", IsWeighted = true, SalePrice = 80m, VatRate = 10, StockQuantity = 1 });
        db.ScaleBrandSettings.Add(new ScaleBrandSetting { BrandName = "Test", Prefix = "29", IsActive = true });
        db.Customers.Add(new Customer { Name = "Ali Veli" });
        var shift = new Shift { IsActive = true };
        db.Shifts.Add(shift);
        await db.SaveChangesAsync();
        // The id is known only after SaveChanges.
        ShiftId = shift.Id;
    }

    static async Task<bool> SeededAsync(PelvaZaDbContext db)
    {
        // A SQLite error, such as tables not created yet, counts as not seeded.
        try { return await db.AppUsers.AnyAsync(); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
    }

    /// <summary>
    /// Created on the first OpenSalesAsync and kept for every later test in the collection.
    /// </summary>
    IPage? _page;

    /// <summary>
    /// The sales screen with an empty active cart, reached from the start at /. One browser page serves every test: the
    /// carts and the search bridge are the program's singletons, so a sales screen left open in another page would take
    /// each scan too.
    /// </summary>
    public async Task<IPage> OpenSalesAsync()
    {
        // Only the first call opens the app and waits up to 30 s for the licence gate; later calls
        // reuse the page.
        if (_page is null)
        {
            _page = await OpenAsync("/");
            await _page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        }
        await _page.EvaluateAsync("Blazor.navigateTo('/sales')");
        await CatalogueAsync(_page);
        // Clearing the active cart keeps a previous test's lines out of this one.
        await _page.GetByRole(AriaRole.Button, new() { Name = "Temizle" }).ClickAsync();
        return _page;
    }

    /// <summary>Waits for the sales screen's product cards: they show once it has read back the carts and the catalogue.</summary>
    public static Task CatalogueAsync(IPage page) => page.Locator(".nx-sale-card").First.WaitForAsync();

    public static async Task ScanAsync(IPage page, string code)
    {
        var search = page.Locator(".nx-topbar-search input");
        // Typing a code and pressing Enter stands in for a scanner. A known barcode adds the
        // product, a scale label adds its weight, and an unknown code offers a new product.
        await search.FillAsync(code);
        await search.PressAsync("Enter");
    }

    public static async Task PayAsync(IPage page, string method)
    {
        await page.GetByRole(AriaRole.Button, new() { Name = "ÖDEME AL" }).ClickAsync();
        // Only the method is picked here. Any dialog that follows, such as the split, the bank or
        // the customer choice, is left to the caller.
        await page.Locator(".nx-sales-pay button", new() { HasText = method }).ClickAsync();
    }

    public async Task<Sale> LastSaleAsync(IPage page)
    {
        // The cart empties once the sale is saved, so waiting first keeps the query from returning
        // the previous sale.
        await page.Locator(".nx-sales-lines").GetByText("Sepet boş.").WaitForAsync();
        await using var db = Db();
        // The highest id is the newest sale, loaded with its lines.
        return await db.Sales.Include(s => s.SaleItems).OrderBy(s => s.Id).LastAsync();
    }

    public async Task<decimal> StockAsync(string name)
    {
        await using var db = Db();
        // Names are unique in this catalogue, so Single holds.
        return (await db.Products.SingleAsync(p => p.Name == name)).StockQuantity;
    }
}

[CollectionDefinition("sales")]
public sealed class SalesCollection : ICollectionFixture<SalesApp>;

/// <summary>
/// Uses the plain host with no stored user, so the program shows its login form.
/// </summary>
[CollectionDefinition("sales-login")]
public sealed class SalesLoginCollection : ICollectionFixture<AppHost>;

[Collection("sales-login")]
public class SalesLoginTests(AppHost app)
{
    [Fact]
    public async Task The_seeded_cashier_logs_in_with_the_password_as_the_seed_stores_it_and_a_wrong_one_is_refused()
    {
        var page = await app.OpenAsync("/");
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        // Past the gate, a move to / shows the login form.
        await page.EvaluateAsync("Blazor.navigateTo('/')");
        await page.GetByLabel("Kullanıcı Adı").FillAsync("Kasiyer 1");
        await page.GetByLabel("Şifre").FillAsync("0000");
        await page.GetByRole(AriaRole.Button, new() { Name = "GİRİŞ YAP" }).ClickAsync();
        // The first password is refused; the second attempt below reaches the sales screen.
        await page.GetByText("Kullanıcı adı veya şifre hatalı.").WaitForAsync();

        await page.GetByLabel("Şifre").FillAsync("1234");
        await page.GetByRole(AriaRole.Button, new() { Name = "GİRİŞ YAP" }).ClickAsync();
        await page.Locator(".nx-sales").WaitForAsync();
        // A successful login stores the cashier's name in preferences.json.
        Assert.Contains("\"CurrentUserFullName\":\"Kasiyer 1\"", await File.ReadAllTextAsync(Path.Combine(app.DataDir, "preferences.json")));
    }
}

[Collection("sales")]
public class SalesTests(SalesApp app)
{
    [Fact]
    public async Task Products_come_into_the_cart_by_search_barcode_and_scale_label_the_cart_is_kept_and_an_unknown_barcode_offers_a_new_product()
    {
        var page = await app.OpenSalesAsync();
        var search = page.Locator(".nx-topbar-search input");
        // Each typed fragment must narrow the cards to one before that card is clicked into the
        // cart.
        foreach (var (typed, name) in new[] { ("elma", "Elma Suyu"), ("ekm", "Ekmek") })
        {
            await search.FillAsync(typed);
            await Assertions.Expect(page.Locator(".nx-sale-card")).ToHaveCountAsync(1); // the filtered list
            await page.Locator(".nx-sale-card", new() { HasText = name }).ClickAsync();
        }
        // Scanning Ekmek again joins the clicked one on the same line, making 2 Adet.
        await SalesApp.ScanAsync(page, "8690000000028");
        await SalesApp.ScanAsync(page, SalesApp.ScaleLabel);

        await page.Locator(".nx-sale-line", new() { HasText = "1,25 Kg × ₺80,00" }).WaitForAsync();
        Assert.Contains("2 Adet × ₺10,00", await page.Locator(".nx-sales-lines").InnerTextAsync());
        // 12,50 + 2 × 10,00 + 1,25 × 80,00 = 12,50 + 20,00 + 100,00 = 132,50.
        Assert.Equal("₺132,50", await page.Locator(".nx-sales-total span").Last.InnerTextAsync());
        await Task.Delay(500); // the cart is written 120 ms after a change
        // The weighed line is stored with its decimal quantity.
        Assert.Contains("\"Quantity\":1.25", await File.ReadAllTextAsync(Path.Combine(app.DataDir, "cart_state.json")));

        // A barcode not in the catalogue offers to add it. Accepting opens the products page with
        // the code in the query.
        await SalesApp.ScanAsync(page, "4000000000006");
        await page.GetByRole(AriaRole.Button, new() { Name = "EVET, TANIT" }).ClickAsync();
        await page.WaitForURLAsync("**/products?newBarcode=4000000000006");
    }

    [Fact]
    public async Task A_cash_sale_saves_sale_lines_vat_shift_and_cashier_lowers_stock_below_zero_clears_the_cart_and_the_receipt_copy_prints_whole()
    {
        var page = await app.OpenSalesAsync();
        // With an empty cart the pay button is disabled.
        await Assertions.Expect(page.GetByRole(AriaRole.Button, new() { Name = "ÖDEME AL" })).ToBeDisabledAsync();
        // Stock is read first because earlier tests in the collection may already have sold this
        // product.
        var before = await app.StockAsync("Elma Suyu");
        await SalesApp.ScanAsync(page, "8690000000011");
        await SalesApp.ScanAsync(page, "8690000000011");
        await SalesApp.ScanAsync(page, SalesApp.ScaleLabel);
        // Waiting for the weighed line makes sure all three scans landed before paying.
        await page.Locator(".nx-sale-line", new() { HasText = "Kaşar" }).WaitForAsync();
        await SalesApp.PayAsync(page, "NAKİT");

        var sale = await app.LastSaleAsync(page);
        Assert.Equal((PaymentMethod.Cash, 125m, 13.26m), (sale.PaymentMethod, sale.TotalAmount, sale.TaxAmount)); // 25×20/120 + 100×10/110
        // A plain cash sale leaves both split amounts empty.
        Assert.Equal((null, null), (sale.CashAmount, sale.CreditCardAmount));
        Assert.Equal((app.ShiftId, "Kasiyer 1"), (sale.ShiftId, sale.CashierName));
        Assert.StartsWith("melvotro-", sale.LocalSaleId);
        // Lines in insertion order: two at 12,50 = 25 with 20 % VAT, then 1.25 kg at 80 = 100 with
        // 10 %.
        Assert.Equal([(2m, 25m, 20m), (1.25m, 100m, 10m)], sale.SaleItems.OrderBy(i => i.Id).Select(i => (i.Quantity, i.TotalPrice, i.VatRate ?? 0)));
        Assert.Equal(before - 2, await app.StockAsync("Elma Suyu"));
        // Stock may go negative: 1 − 1.25 = −0.25.
        Assert.Equal(-0.25m, await app.StockAsync("Kaşar Peyniri"));

        await page.GetByRole(AriaRole.Button, new() { Name = "Diğer" }).ClickAsync();
        await page.GetByText("Fiş Kopyası").ClickAsync();
        // Printed as Yazdır prints it (printPaper in app.js marks the body), to a PDF.
        await page.Locator(".receipt-paper").WaitForAsync();
        await page.EvaluateAsync("document.body.classList.add('nx-printing')");
        // The page is printed to PDF and its words are read back in order with PdfPig.
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(await page.PdfAsync());
        var printed = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        // ARA TOPLAM is the total less VAT: 125,00 − 13,26 = 111,74.
        Assert.EndsWith("ÜRÜN TUTAR Elma Suyu 25,00 2 x 12,50 Kaşar Peyniri 100,00 1,25 x 80,00 ARA TOPLAM 111,74 KDV 13,26 GENEL TOPLAM 125,00 ÖDEME: NAKİT 125,00 Bizi tercih ettiğiniz için teşekkür ederiz.", printed);
        await page.GetByRole(AriaRole.Button, new() { Name = "Kapat" }).ClickAsync();
    }

    [Fact]
    public async Task A_partial_sale_keeps_the_cash_and_card_parts_and_the_bank_of_the_card_part()
    {
        var page = await app.OpenSalesAsync();
        await SalesApp.ScanAsync(page, "8690000000011");
        await SalesApp.ScanAsync(page, "8690000000028");
        await page.Locator(".nx-sale-line", new() { HasText = "Ekmek" }).WaitForAsync();
        await SalesApp.PayAsync(page, "PARÇALI ÖDEME");
        var dialog = page.Locator(".mud-dialog");
        // Keys 1 and 0 enter 10, which NAKİT puts on cash. TÜMÜ with KREDİ KARTI then puts the
        // rest on card: 22,50 − 10,00 = 12,50.
        await dialog.GetByRole(AriaRole.Button, new() { Name = "1", Exact = true }).ClickAsync();
        await dialog.GetByRole(AriaRole.Button, new() { Name = "0", Exact = true }).ClickAsync();
        await dialog.GetByRole(AriaRole.Button, new() { Name = "NAKİT" }).ClickAsync();
        await dialog.GetByRole(AriaRole.Button, new() { Name = "TÜMÜ" }).ClickAsync();
        await dialog.GetByRole(AriaRole.Button, new() { Name = "KREDİ KARTI" }).ClickAsync();
        await dialog.GetByRole(AriaRole.Button, new() { Name = "ÖDEMEYİ TAMAMLA" }).ClickAsync();
        // The card part then asks for its bank, which is stored as the sale's BankId.
        await page.Locator(".nx-pos-bank-card", new() { HasText = "GARANT" }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Seç ve Devam Et" }).ClickAsync();

        var sale = await app.LastSaleAsync(page);
        await using var db = app.Db();
        // The bank comes from the context's seed, so it is looked up by name.
        var bank = await db.Banks.SingleAsync(b => b.Name == "Garanti POS");
        Assert.Equal((PaymentMethod.Partial, 22.50m, 10m, 12.50m, bank.Id), (sale.PaymentMethod, sale.TotalAmount, sale.CashAmount, sale.CreditCardAmount, sale.BankId));
    }

    [Fact]
    public async Task An_account_sale_asks_for_a_customer_raises_the_balance_and_writes_the_movement()
    {
        var page = await app.OpenSalesAsync();
        await using var db = app.Db();
        // This tracked read, taken before the sale, gives the starting balance.
        var balance = (await db.Customers.SingleAsync()).CurrentBalance;
        await SalesApp.ScanAsync(page, "8690000000028");
        await page.Locator(".nx-sale-line", new() { HasText = "Ekmek" }).WaitForAsync();
        await SalesApp.PayAsync(page, "VERESİYE");
        await page.Locator(".mud-dialog").GetByText("Ali Veli").ClickAsync();

        var sale = await app.LastSaleAsync(page);
        // This context already tracks the customer from the read above. A tracked query would hand
        // back that same instance with its old balance, so AsNoTracking is needed.
        var customer = await db.Customers.AsNoTracking().SingleAsync();
        // The movement is tied to the sale by the sale's local id, used as its document number.
        var movement = await db.CustomerMovements.SingleAsync(m => m.DocumentNo == sale.LocalSaleId);
        Assert.Equal((PaymentMethod.CreditAccount, customer.Id), (sale.PaymentMethod, sale.CustomerId));
        Assert.Equal(balance + 10m, customer.CurrentBalance);
        // A debit of 10, and the movement's balance equals the customer's new balance.
        Assert.Equal(("Veresiye Satış", 10m, 0m, customer.CurrentBalance), (movement.MovementType, movement.Debit, movement.Credit, movement.Balance));
    }

    [Fact]
    public async Task Account_sales_the_cancel_of_an_earlier_one_and_a_collection_in_one_session_each_start_from_the_stored_balance()
    {
        int customerId, earlierId;
        decimal before;
        await using (var db = app.Db())
        {
            var customer = await db.Customers.SingleAsync();
            before = customer.CurrentBalance;
            // An account sale five minutes old is seeded with its balance rise and its movement.
            var earlier = new Sale { Date = DateTime.Now.AddMinutes(-5), TotalAmount = 5m, PaymentMethod = PaymentMethod.CreditAccount, CustomerId = customer.Id, LocalSaleId = "melvotro-earlier" };
            db.Sales.Add(earlier);
            customer.CurrentBalance += 5m;
            db.CustomerMovements.Add(new CustomerMovement { CustomerId = customer.Id, MovementType = "Veresiye Satış", DocumentNo = earlier.LocalSaleId, Debit = 5m, Balance = customer.CurrentBalance });
            await db.SaveChangesAsync();
            (customerId, earlierId) = (customer.Id, earlier.Id);
        }

        // The sales screen writes in a scope of its own; the other screens share the session's context.
        async Task<IPage> AccountSaleAsync()
        {
            var page = await app.OpenSalesAsync();
            await SalesApp.ScanAsync(page, "8690000000028");
            await page.Locator(".nx-sale-line", new() { HasText = "Ekmek" }).WaitForAsync();
            await SalesApp.PayAsync(page, "VERESİYE");
            await page.Locator(".mud-dialog").GetByText("Ali Veli").ClickAsync();
            await app.LastSaleAsync(page);
            return page;
        }
        // This sale adds 10.
        var page = await AccountSaleAsync();
        await page.EvaluateAsync("Blazor.navigateTo('/sales-history')");
        // History rows show the sale id as six digits, e.g. id 7 as 000007.
        await page.Locator(".sales-history-table tr", new() { HasText = earlierId.ToString("D6") }).GetByRole(AriaRole.Button, new() { Name = "İptal", Exact = true }).ClickAsync();
        // Cancelling the earlier sale takes its 5 back off.
        await page.GetByRole(AriaRole.Button, new() { Name = "İptal Et" }).ClickAsync();
        await page.Locator(".mud-snackbar", new() { HasText = "Satış iptal edildi." }).WaitForAsync();
        // Another 10 is added, through a fresh trip to the sales screen on the same page.
        await AccountSaleAsync();
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", $"/customers/{customerId}/movements");
        await page.ClickAsync("button:has-text('Tahsilat Al')");
        var amount = page.Locator(".hugin-collection-modal input");
        // The amount box is focused as soon as the collection modal opens.
        await Assertions.Expect(amount).ToBeFocusedAsync();
        await amount.FillAsync("1");
        // Takes the 1 in cash.
        await page.ClickAsync(".hugin-col-btn.cash");
        var newest = page.Locator(".nx-ledger tbody tr").First;
        // The newest ledger row is on top, and its collection tag shows the collection was
        // recorded.
        await newest.Locator(".nx-tag-collect").WaitForAsync();

        // A new context reads the balance as stored, not a copy cached earlier.
        await using var check = app.Db();
        var balance = (await check.Customers.SingleAsync()).CurrentBalance;
        // before + 5 + 10 − 5 + 10 − 1 = before + 19. This holds only if each step started from
        // the stored balance.
        Assert.Equal(before + 5m + 10m - 5m + 10m - 1m, balance);
        // The ledger row shows the same balance in Turkish format, e.g. 1234,5 as 1.234,50,
        // followed by " TL (B)".
        Assert.Contains(balance.ToString("N2", new System.Globalization.CultureInfo("tr-TR")) + " TL (B)", await newest.InnerTextAsync());
    }
}
