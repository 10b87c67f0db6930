/*
 * Drives the customer pages through a browser against the program's own database, and checks the
 * ledger builder on its own. CustomerHost seeds customers with account sales straight into SQLite,
 * and opens pages past the licence gate. Tests then act on the page and check both the screen and
 * the stored rows. Every test in the "customers" collection shares one host and database, so each
 * creates its own named customer and queries by its id.
 */
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Customers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program on its own data folder, for the customer pages.</summary>
public sealed class CustomerHost : AppHost
{
    /// <summary>The program's database, opened as MauiProgram registers it.</summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Filename={Path.Combine(DataDir, "PelvaZa.db3")};Cache=Shared;Default Timeout=15").Options);

    /// <summary>A page opened past the licence gate's landing, then moved inside the app to the path.</summary>
    public async Task<IPage> InsideAsync(string path)
    {
        // Each page gets a fixed 1280×800 viewport.
        var page = await Browser.NewPageAsync(new() { ViewportSize = new() { Width = 1280, Height = 800 } });
        await page.GotoAsync(BaseUrl + path);
        // Whatever the path, the program first lands on the activation route. The page moves
        // inside the app only after the splash has detached.
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.Locator(".nx-premium-splash-screen").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", path);
        await page.WaitForURLAsync("**" + path);
        return page;
    }

    /// <summary>A customer with an account sale, written as the sales screen's readers read it.</summary>
    public async Task<int> AccountSaleAsync(string name, decimal total)
    {
        // The customer is saved first, so its Id exists for the sale's CustomerId.
        await using var db = Db();
        var customer = new Customer { Name = name, Phone = "0532 000 00 00" };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        // Dated five minutes back, so collections a test takes afterwards come after it by date.
        var sale = new Sale { Date = DateTime.Now.AddMinutes(-5), TotalAmount = total, PaymentMethod = PaymentMethod.CreditAccount, CustomerId = customer.Id };
        db.Sales.Add(sale);
        // Raising the balance by the total means a 250 sale leaves the customer owing 250.
        customer.CurrentBalance += total;
        await db.SaveChangesAsync();
        // Written after the sale is saved. It takes the sale's LocalSaleId as document number and
        // the raised balance as its running balance.
        db.CustomerMovements.Add(new CustomerMovement
        {
            CustomerId = customer.Id, Date = sale.Date, MovementType = "Veresiye Satış", DocumentNo = sale.LocalSaleId,
            Description = "Veresiye satış", Debit = total, Balance = customer.CurrentBalance,
        });
        await db.SaveChangesAsync();
        return customer.Id;
    }
}

/// <summary>
/// One CustomerHost for every class in this collection.
/// </summary>
[CollectionDefinition("customers")]
public sealed class CustomerAppCollection : ICollectionFixture<CustomerHost>;

[Collection("customers")]
public class CustomerTests(CustomerHost app)
{
    [Fact]
    public async Task Customers_are_added_edited_deactivated_and_searched_and_an_empty_name_is_refused()
    {
        var page = await app.InsideAsync("/customers");
        var dialog = page.Locator(".mud-dialog");
        var save = dialog.GetByRole(AriaRole.Button, new() { Name = "Kaydet" });
        foreach (var name in new[] { "Ayşe Yılmaz", "Mehmet Demir" })
        {
            await page.ClickAsync("button:has-text('Yeni Müşteri')");
            await AppHost.DialogReadyAsync(dialog);
            // A phone without a name: Save must stay disabled while the name is empty.
            await dialog.GetByLabel("Telefon").FillAsync("0212 000 00 00");
            Assert.True(await save.IsDisabledAsync());
            await dialog.GetByLabel("Müşteri / Firma Adı").FillAsync(name);
            // Moving focus off the name field lets it validate before Save is clicked.
            await dialog.GetByLabel("Telefon").FocusAsync();
            await save.ClickAsync();
            await page.Locator(".nx-acc-name", new() { HasText = name }).WaitForAsync();
        }

        await page.ClickAsync(".nx-acc-head:has-text('Mehmet Demir')");
        await page.ClickAsync(".nx-acc.is-open button:has-text('Düzelt')");
        await AppHost.DialogReadyAsync(dialog);
        await dialog.GetByLabel("Müşteri / Firma Adı").FillAsync("");
        await dialog.GetByLabel("Telefon").FocusAsync();
        await dialog.GetByText("Müşteri adı zorunludur").WaitForAsync();
        // Force skips Playwright's enabled check. The error message remains and nothing is saved.
        await save.ClickAsync(new() { Force = true });
        Assert.True(await dialog.GetByText("Müşteri adı zorunludur").IsVisibleAsync());
        await dialog.GetByLabel("Müşteri / Firma Adı").FillAsync("Mehmet Demir Ltd.");
        await dialog.GetByLabel("Telefon").FillAsync("0555 123 45 67");
        await dialog.GetByLabel("Aktif Müşteri").UncheckAsync();
        await save.ClickAsync();
        // The header must show the new name, the new phone and the inactive tag together.
        await page.Locator(".nx-acc-head:has-text('Mehmet Demir Ltd.'):has-text('0555 123 45 67'):has-text('Pasif')").WaitForAsync();

        // A phone prefix search, after which only the edited customer remains listed.
        await page.GetByPlaceholder("Ad, telefon veya e-posta ara...").FillAsync("0555 123");
        await page.Locator(".nx-acc-name", new() { HasText = "Ayşe Yılmaz" }).WaitForAsync(new() { State = WaitForSelectorState.Detached });
        Assert.Equal(["Mehmet Demir Ltd."], await page.Locator(".nx-acc-name").AllInnerTextsAsync());

        await using var db = app.Db();
        // Exactly two rows, so the edit changed the existing row instead of adding one.
        Assert.Equal(2, await db.Customers.CountAsync(c => c.Name == "Ayşe Yılmaz" || c.Name == "Mehmet Demir Ltd."));
        Assert.False(await db.Customers.AnyAsync(c => c.Name == ""));
    }

    [Fact]
    public async Task An_account_sale_and_a_collection_show_in_the_movements_and_the_statement_opens_in_the_browser()
    {
        // Starts owing 250, shown with the (B) suffix.
        var id = await app.AccountSaleAsync("Veli Kaya", 250m);
        var page = await app.InsideAsync($"/customers/{id}/movements");
        await page.Locator(".nx-ledger tbody tr:has-text('Veresiye Satış'):has-text('250,00 TL (B)')").WaitForAsync();

        await page.ClickAsync("button:has-text('Tahsilat Al')");
        var amount = page.Locator(".hugin-collection-modal input");
        // The amount field has focus as soon as the modal opens.
        await Assertions.Expect(amount).ToBeFocusedAsync();
        await amount.FillAsync("100");
        await page.ClickAsync(".hugin-col-btn.cash");
        // Newest first, so the top row is the new collection: 250 − 100 = 150 still owed.
        var collection = page.Locator(".nx-ledger tbody tr").First;
        await collection.Locator(".nx-tag-collect").WaitForAsync();
        Assert.Contains("150,00 TL (B)", await collection.InnerTextAsync());
        Assert.Contains("150,00 TL (B)", await page.Locator(".nx-sums").InnerTextAsync());

        await page.ClickAsync("button:has-text('Hareketleri Yazdır')");
        // Printing opens the statement in a new page, which is captured here.
        var opened = await page.Context.RunAndWaitForPageAsync(() => page.ClickAsync("button:has-text('Hemen Yazdır')"));
        await opened.WaitForLoadStateAsync();
        var statement = await opened.InnerTextAsync("body");
        Assert.Contains("MÜŞTERİ CARİ HESAP EKSTRESİ", statement);
        Assert.Contains("Veli Kaya", statement);
        // Whitespace is stripped so the label and figures compare as one string, however the page
        // breaks them up.
        Assert.Contains("GÜNCELBAKİYE:150,00TL(B)", string.Concat(statement.Where(c => !char.IsWhiteSpace(c))));

        await using var db = app.Db();
        Assert.Equal(150m, (await db.Customers.SingleAsync(c => c.Id == id)).CurrentBalance);
        Assert.Equal(100m, (await db.CustomerCollections.SingleAsync(c => c.CustomerId == id)).CashAmount);
    }

    [Fact]
    public async Task A_collection_amount_typed_key_by_key_keeps_its_decimals_with_a_comma_or_a_dot()
    {
        // Starts owing 10.
        var id = await app.AccountSaleAsync("Elif Kurt", 10m);
        var page = await app.InsideAsync($"/customers/{id}/movements");
        foreach (var typed in new[] { "7,25", "1.5" })
        {
            await page.ClickAsync("button:has-text('Tahsilat Al')");
            var amount = page.Locator(".hugin-collection-modal input");
            await Assertions.Expect(amount).ToBeFocusedAsync();
            await amount.PressSequentiallyAsync(typed, new() { Delay = 100 }); // as a cashier types, one key after the other
            await page.ClickAsync(".hugin-col-btn.cash");
            // The modal's removal is awaited before the next round opens it again.
            await amount.WaitForAsync(new() { State = WaitForSelectorState.Detached });
        }

        await using var db = app.Db();
        Assert.Equal([7.25m, 1.5m], await db.CustomerCollections.Where(c => c.CustomerId == id).OrderBy(c => c.Id).Select(c => c.CashAmount).ToListAsync());
        // 10 − 7.25 − 1.5 = 1.25 still owed.
        Assert.Equal(1.25m, (await db.Customers.SingleAsync(c => c.Id == id)).CurrentBalance);
    }

    [Fact]
    public async Task The_collection_dialog_picks_an_active_customer_by_search_and_adds_a_new_one()
    {
        var id = await app.AccountSaleAsync("Hasan Çelik", 40m);
        await using (var db = app.Db())
        {
            // An active and an inactive customer share one search word.
            db.Customers.AddRange(new Customer { Name = "Zehra Aksoy" }, new Customer { Name = "Zehra Pasif", IsActive = false });
            await db.SaveChangesAsync();
        }
        var page = await app.InsideAsync($"/customers/{id}/movements");
        await page.ClickAsync("button:has-text('Tahsilat Al')");
        var picker = page.Locator(".nx-picker");
        await page.ClickAsync("button:has-text('Müşteri Seç')");
        var hasan = picker.Locator("tbody tr", new() { HasText = "Hasan Çelik" });
        await hasan.WaitForAsync();
        await AppHost.DialogReadyAsync(page.Locator(".mud-dialog").Last);
        // The lower-case search still finds the active customer; the inactive one is left out.
        await picker.GetByPlaceholder("Müşteri ara (ad, tel)...").FillAsync("zehra");
        await hasan.WaitForAsync(new() { State = WaitForSelectorState.Detached });
        Assert.Equal(["Zehra Aksoy"], await picker.Locator("tbody tr td:first-child").AllInnerTextsAsync());
        await picker.GetByText("Zehra Aksoy").ClickAsync();
        await page.Locator(".hugin-col-customer", new() { HasText = "Zehra Aksoy" }).WaitForAsync();

        await page.ClickAsync("button:has-text('Müşteri Seç')");
        // A customer added from the picker becomes the one selected for the collection.
        await picker.GetByRole(AriaRole.Button, new() { Name = "YENİ EKLE" }).ClickAsync();
        await AppHost.DialogReadyAsync(page.Locator(".mud-dialog").Last);
        await page.GetByLabel("Müşteri / Firma Adı").Last.FillAsync("Can Öztürk");
        await page.Locator(".mud-dialog").Last.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await page.Locator(".hugin-col-customer", new() { HasText = "Can Öztürk" }).WaitForAsync();
    }
}

public class CustomerLedgerTests
{
    /// <summary>
    /// Every movement falls at 10:00 on the given day of one month, so the day alone sets their
    /// order.
    /// </summary>
    static CustomerMovement M(int id, int day, string type, decimal debit, decimal credit, string? doc = null, string? cloudDoc = null)
        => new() { Id = id, Date = new DateTime(2026, 3, day, 10, 0, 0), MovementType = type, Debit = debit, Credit = credit, DocumentNo = doc, CloudDocumentNo = cloudDoc };

    [Fact]
    public void The_running_balance_follows_the_order_and_collections_come_off_the_sales()
    {
        // Two sales of 100 and 50, then collections of 120 and 40.
        var ledger = CustomerLedger.Build([
            M(1, 1, "Veresiye Satış", 100m, 0m, "melvotro-a"),
            M(2, 2, "Veresiye Satış", 50m, 0m, "melvotro-b", "SF-7"),
            M(3, 3, "Tahsilat", 0m, 120m),
            M(4, 4, "Tahsilat", 0m, 40m, "MELVOTRO-COL-1")]);

        // 100, 100 + 50 = 150, 150 − 120 = 30, 30 − 40 = −10.
        Assert.Equal([100m, 150m, 30m, -10m], ledger.Chronological.Select(l => l.RunningBalance));
        Assert.Equal([4, 3, 2, 1], ledger.NewestFirst.Select(l => l.Movement.Id));
        Assert.Equal((150m, 160m, -10m), (ledger.TotalDebit, ledger.TotalCredit, ledger.Balance));
        // A positive balance reads (B) and a negative one its absolute value with (A), so −10
        // shows as 10,00 TL (A).
        Assert.Equal(["100,00 TL (B)", "150,00 TL (B)", "30,00 TL (B)", "10,00 TL (A)"], ledger.Chronological.Select(l => l.FormattedBalance));
        // The cloud document number is preferred over the local one, and "-" shows when there is
        // neither.
        Assert.Equal(["melvotro-a", "SF-7", "-", "MELVOTRO-COL-1"], ledger.Chronological.Select(l => l.DisplayDocumentNo));
        Assert.Equal(["Borçlu", "Alacaklı", "Bakiye yok"], new[] { 30m, -10m, 0m }.Select(CustomerLedger.BalanceSide));
    }
}
