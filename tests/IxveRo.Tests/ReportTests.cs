/*
 * Runs a day of sales through the program's screens in a browser and checks that the sales
 * history, the shift list, the reports page and its report dialogs agree. ReportsApp waits for the
 * program to create its database, then adds two products. Its helpers enter the app past the
 * licence gate, move between pages without reloading, sell a basket with a chosen payment, and
 * read a report dialog's text as one line. The single test relies on being the only one selling in
 * this fixture's database. It sells three baskets, cancels one, returns another, closes the shift
 * and reads the stored shift directly.
 */
using IxveRo.Data;
using IxveRo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program with a cashier logged in and two products (12,50 and 10,00), for a day of sales.</summary>
public sealed class ReportsApp : AppHost, IAsyncLifetime
{
    /// <summary>
    /// Stores a current user under the key the login itself writes to preferences.json, so the
    /// program starts with the cashier signed in.
    /// </summary>
    protected override Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
        => Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object> { ["CurrentUserFullName"] = "Kasiyer 1" });

    /// <summary>
    /// Each call returns a new context on the program's own SQLite file, which the caller disposes.
    /// It opens with a shared cache and a 15-second default timeout because the running program
    /// uses the same file at the same time.
    /// </summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Filename={Path.Combine(DataDir, "PelvaZa.db3")};Cache=Shared;Default Timeout=15").Options);

    /// <summary>
    /// Hides the base method so this one serves IAsyncLifetime. The program starts first, and the
    /// products are added only after it has seeded.
    /// </summary>
    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await using var db = Db();
        // The program creates its tables and seeds its user at start; the products go in after that.
        for (var i = 0; !await SeededAsync(db); i++)
        {
            // Polls every 500 ms and gives up on the sixty-first check, about 30 seconds in.
            if (i == 60) throw new TimeoutException("The database was not initialised.");
            await Task.Delay(500);
        }
        // These prices give the test's totals: two of the first make 25,00, and one of each makes
        // 22,50.
        db.Products.AddRange(
            new Product { Name = "Elma Suyu", Barcode = "8690000000011", SalePrice = 12.50m, VatRate = 20, StockQuantity = 50 },
            new Product { Name = "Ekmek", Barcode = "8690000000028", SalePrice = 10m, VatRate = 1, StockQuantity = 50 });
        await db.SaveChangesAsync();
    }

    static async Task<bool> SeededAsync(PelvaZaDbContext db)
    {
        // Any SQLite error, such as tables the program has not created yet, counts as not seeded
        // and keeps the poll going.
        try { return await db.AppUsers.AnyAsync(); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return false; }
    }

    /// <summary>A page past the licence gate's landing, moved inside the app to the path.</summary>
    public Task<IPage> InsideAsync(string path) => InsideAsync(this, path);

    /// <summary>The layout draws the page anew when its splash goes, so the move waits for that.</summary>
    public static async Task<IPage> InsideAsync(AppHost app, string path)
    {
        var page = await app.OpenAsync(path);
        // Any path first lands on the licence gate at /activate. Up to 30 s are allowed while the
        // program starts.
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.Locator(".nx-premium-splash-screen").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        // The move to the wanted path happens only once the splash is gone.
        await GoAsync(page, path);
        return page;
    }

    public static async Task GoAsync(IPage page, string path)
    {
        // Blazor.navigateTo changes page inside the running app without a reload, so in-memory
        // state survives. The path is passed as an argument rather than pasted into the script.
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", path);
        await page.WaitForURLAsync("**" + path);
    }

    /// <summary>Scans the barcodes on the sales screen and pays; a card part is put on the bank named.</summary>
    public static async Task SellAsync(IPage page, string method, string? bank, params string[] barcodes)
    {
        await GoAsync(page, "/sales");
        await SalesApp.CatalogueAsync(page);
        // Empties the active cart so lines left from an earlier sale are not paid again.
        await page.GetByRole(AriaRole.Button, new() { Name = "Temizle" }).ClickAsync();
        foreach (var code in barcodes)
        {
            // Filling the search box and pressing Enter is how a barcode scan is entered.
            await page.Locator(".nx-topbar-search input").FillAsync(code);
            await page.Locator(".nx-topbar-search input").PressAsync("Enter");
        }
        // Repeated barcodes merge into one line with a larger quantity, so the wait is for the
        // line at the distinct count minus one. For example, two scans of the same code give one
        // line, Nth(0).
        await page.Locator(".nx-sale-line").Nth(barcodes.Distinct().Count() - 1).WaitForAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "ÖDEME AL" }).ClickAsync();
        await page.Locator(".nx-sales-pay button", new() { HasText = method }).ClickAsync();
        // The split dialog's keys type 10 and put it on cash, then put the rest on card. With a
        // 22,50 basket that is 10,00 cash and 12,50 card.
        if (method == "PARÇALI ÖDEME")
        {
            var dialog = page.Locator(".mud-dialog");
            foreach (var key in new[] { "1", "0", "NAKİT", "TÜMÜ", "KREDİ KARTI", "ÖDEMEYİ TAMAMLA" })
                await dialog.GetByRole(AriaRole.Button, new() { Name = key, Exact = true }).ClickAsync();
        }
        // A card part asks for the POS bank; a pure cash sale passes null and gets no bank choice.
        if (bank != null)
        {
            await page.Locator(".nx-pos-bank-card", new() { HasText = bank }).ClickAsync();
            await page.GetByRole(AriaRole.Button, new() { Name = "Seç ve Devam Et" }).ClickAsync();
        }
        // An empty cart is the sign the sale was saved, so the next sale or page does not race it.
        await page.Locator(".nx-sales-lines").GetByText("Sepet boş.").WaitForAsync();
    }

    /// <summary>Opens a report from the reports page's dialog and returns the text of the report shown.</summary>
    public static async Task<string> ReportAsync(IPage page, string button)
    {
        await page.GetByRole(AriaRole.Button, new() { Name = "Rapor Al" }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = button, Exact = true }).ClickAsync();
        // The report opens as a second dialog over the chooser, so the last .mud-dialog is the
        // report.
        var report = page.Locator(".mud-dialog").Last;
        // This line shows once the report has rendered, so the text is not read half drawn.
        await report.GetByText("MALİ DEĞERİ YOKTUR").WaitForAsync();
        var text = await report.InnerTextAsync();
        // The report closes first and then the chooser, each checked by the dialog count (1, then
        // 0). This way the next call starts with no dialog open.
        await report.GetByRole(AriaRole.Button, new() { Name = "Kapat", Exact = true }).ClickAsync();
        await Assertions.Expect(page.Locator(".mud-dialog")).ToHaveCountAsync(1);
        await page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Kapat", Exact = true }).ClickAsync();
        await Assertions.Expect(page.Locator(".mud-dialog")).ToHaveCountAsync(0);
        // Flattening lets callers match whole phrases across table cells and line breaks.
        return Flat(text);
    }

    /// <summary>Text with each run of white space made one space.</summary>
    public static string Flat(string text) => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>
/// Every class in the "reports" collection shares one ReportsApp instance, with one program and one
/// database.
/// </summary>
[CollectionDefinition("reports")]
public sealed class ReportsCollection : ICollectionFixture<ReportsApp>;

[Collection("reports")]
public class ReportTests(ReportsApp app)
{
    [Fact]
    public async Task Three_sales_show_in_the_history_the_shift_and_the_day_end_and_x_reports_and_a_cancel_and_a_return_leave_them()
    {
        // A new shift is opened first so that the three sales fall inside it.
        var page = await app.InsideAsync("/shifts");
        await page.ClickAsync("button:has-text('Yeni Vardiya Aç')");
        await page.GetByRole(AriaRole.Button, new() { Name = "Tamam" }).ClickAsync();
        await ReportsApp.SellAsync(page, "NAKİT", null, "8690000000011", "8690000000011"); // 25,00
        await ReportsApp.SellAsync(page, "KREDİ KARTI", "GARANT", "8690000000028");       // 10,00
        await ReportsApp.SellAsync(page, "PARÇALI ÖDEME", "GARANT", "8690000000011", "8690000000028"); // 10,00 + 12,50

        await ReportsApp.GoAsync(page, "/sales-history");
        var rows = page.Locator(".sales-history-table tbody tr");
        // Waiting for the third row means all three sales are listed before the text is read.
        await rows.Nth(2).WaitForAsync();
        var history = ReportsApp.Flat(await page.Locator(".sales-history-table tbody").InnerTextAsync());
        // Each row is checked on its own, so the order of the rows is not tested.
        foreach (var row in new[] { "₺22,50 Parçalı", "₺10,00 Kredi Kartı", "₺25,00 Nakit" })
            Assert.Contains("Perakende Müşteri " + row, history);

        await ReportsApp.GoAsync(page, "/shifts");
        // On the shift row: cash 25,00 + 10,00 = 35,00, card 10,00 + 12,50 = 22,50, total 57,50.
        Assert.Contains("₺35,00 ₺22,50 ₺57,50", ReportsApp.Flat(await page.Locator(".mud-table-body tr", new() { HasText = "VRD-" }).InnerTextAsync()));

        await ReportsApp.GoAsync(page, "/reports");
        await Assertions.Expect(page.Locator(".page-shell")).ToContainTextAsync("Toplam Satış ₺57,50 Nakit ₺35,00 Kredi Kartı ₺22,50 Veresiye ₺0,00 İşlem Adedi 3", new() { UseInnerText = true });
        // The day end and X reports must show the same figures, with the card total also split by
        // POS bank.
        const string day = "TOPLAM SATIŞ TUTARI ₺57,50 NAKİT TAHSİLAT ₺35,00 KREDİ KARTI ₺22,50 - Garanti POS ₺22,50 VERESİYE (AÇIK) ₺0,00 TOPLAM İŞLEM ADEDİ 3";
        Assert.Contains(day, await ReportsApp.ReportAsync(page, "Gün Sonu"));
        Assert.Contains(day, await ReportsApp.ReportAsync(page, "X raporu"));

        await ReportsApp.GoAsync(page, "/sales-history");
        // The 25,00 cash sale is cancelled and the 10,00 card sale returned. For each, the action
        // button leaving that row is the sign it took effect.
        foreach (var (total, action) in new[] { ("₺25,00", "İptal"), ("₺10,00", "İade") })
        {
            // rows is a lazy locator, so it finds the rows of the freshly loaded history page.
            await rows.Filter(new() { HasText = total }).GetByRole(AriaRole.Button, new() { Name = action, Exact = true }).ClickAsync();
            await page.GetByRole(AriaRole.Button, new() { Name = action + " Et" }).ClickAsync();
            await rows.Filter(new() { HasText = total }).GetByRole(AriaRole.Button, new() { Name = action, Exact = true }).WaitForAsync(new() { State = WaitForSelectorState.Detached });
        }

        await ReportsApp.GoAsync(page, "/reports");
        // Only the split sale is left: 22,50 = 10,00 cash + 12,50 card, in one transaction.
        Assert.Contains("TOPLAM SATIŞ TUTARI ₺22,50 NAKİT TAHSİLAT ₺10,00 KREDİ KARTI ₺12,50 - Garanti POS ₺12,50 VERESİYE (AÇIK) ₺0,00 TOPLAM İŞLEM ADEDİ 1",
            await ReportsApp.ReportAsync(page, "X raporu"));
        var cancelled = await ReportsApp.ReportAsync(page, "İptal Satışlar");
        // Both undone sales appear in the cancelled-sales report: 25,00 + 10,00 = 35,00 over 2.
        Assert.Matches(@"İptal ₺25,00 .* İade ₺10,00 TOPLAM \(2\) ₺35,00", cancelled);
        Assert.Contains("GENEL TOPLAM ₺22,50", await ReportsApp.ReportAsync(page, "Ürün Satış Raporu"));

        await ReportsApp.GoAsync(page, "/shifts");
        await page.ClickAsync("button:has-text('Vardiyayı Kapat')");
        await page.GetByRole(AriaRole.Button, new() { Name = "Evet, Kapat" }).ClickAsync();
        // Closing the shift shows a Z report, which is waited for before the database is read.
        await page.Locator(".mud-dialog").GetByText("Z Raporu", new() { Exact = true }).WaitForAsync();
        await using var db = app.Db();
        // Single holds because this database has only the shift opened above.
        var shift = await db.Shifts.SingleAsync();
        Assert.Equal((false, 22.50m, 10m, 12.50m), (shift.IsActive, shift.TotalSales, shift.CashSales, shift.CreditSales));
        // All three sales, including the cancelled and returned ones, stay linked to the shift.
        Assert.Equal(3, await db.Sales.CountAsync(s => s.ShiftId == shift.Id));
    }
}
