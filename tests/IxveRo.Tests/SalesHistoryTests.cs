/*
 * Checks the completed-sales screen and the sales history against a sale written straight into the
 * database. The test seeds an account sale of two units at 20 to a customer owing 40, and finds it
 * by a lowercase search. It prints the sale's copy with window.print replaced so the visible print
 * text can be read. It then cancels the sale from the history and reads back, through a fresh
 * context, what the cancel changed.
 */
using IxveRo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

[Collection("backoffice")]
public class SalesHistoryTests(BackOfficeApp app)
{
    [Fact]
    public async Task A_completed_sale_is_found_its_copy_prints_the_receipt_and_cancelling_an_account_sale_takes_back_debt_and_stock()
    {
        // The ids are kept so the rows can be found again from a new context after the browser has
        // changed them.
        int saleId, customerId, productId;
        await using (var db = app.Db())
        {
            var product = new Product { Name = "Su", SalePrice = 20m, StockQuantity = 8 };
            var customer = new Customer { Name = "Zeynep Ak", CurrentBalance = 40m };
            var sale = new Sale { Date = DateTime.Now, TotalAmount = 40m, PaymentMethod = PaymentMethod.CreditAccount, Customer = customer, LocalSaleId = "melvotro-t1" };
            sale.SaleItems.Add(new SaleItem { Product = product, ProductName = "Su", Quantity = 2, UnitPrice = 20m, TotalPrice = 40m });
            db.Sales.Add(sale);
            // Another of today's sales, which the search leaves out (cancelled, so no total counts it).
            db.Sales.Add(new Sale { Date = DateTime.Now, TotalAmount = 15m, IsCancelled = true, LocalSaleId = "melvotro-t2" });
            await db.SaveChangesAsync();
            (saleId, customerId, productId) = (sale.Id, customer.Id, product.Id);
        }

        var page = await app.InsideAsync("/completed-sales");
        var retail = page.Locator(".nx-cs-row", new() { HasText = "Perakende" });
        await retail.First.WaitForAsync();
        // The search is typed in lowercase and still finds the customer.
        await page.GetByPlaceholder("Fiş no veya müşteri ara...").FillAsync("zeynep");
        // The retail rows were waited for first, so their going away shows the filter has applied.
        await retail.First.WaitForAsync(new() { State = WaitForSelectorState.Detached });
        await page.ClickAsync(".nx-cs-row:has-text('Zeynep Ak')");
        await page.ClickAsync(".nx-cs-body button:has-text('Yazdır')");
        await page.Locator(".receipt-paper").WaitForAsync();
        // The browser's print is taken as it starts: what the print rules leave visible is what would print.
        await page.EmulateMediaAsync(new() { Media = Media.Print });
        // Replaces print so it stores the text of every visible leaf element under print media
        // instead of opening a dialog. Parts the print rules hide leave nothing.
        await page.EvaluateAsync(@"() => window.print = () => window.printed = [...document.querySelectorAll('body *')]
            .filter(e => getComputedStyle(e).visibility === 'visible' && e.children.length === 0).map(e => e.textContent.trim()).join(' ')");
        await page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Yazdır" }).ClickAsync();
        // Waits until the replaced print has run and set window.printed.
        var printed = await (await page.WaitForFunctionAsync("() => window.printed")).JsonValueAsync<string>();
        Assert.StartsWith("PELVAZA KOPYA FİŞ MALİ DEĞERİ YOKTUR", printed);
        Assert.Contains("MÜŞTERİ: ZEYNEP AK", printed);
        // The page's own heading must not print, only the receipt.
        Assert.DoesNotContain("Yapılan Satışlar", printed);
        await page.EmulateMediaAsync(new() { Media = Media.Screen });

        await ReportsApp.GoAsync(page, "/sales-history");
        await page.Locator(".sales-history-table tr", new() { HasText = "Zeynep Ak" }).GetByRole(AriaRole.Button, new() { Name = "İptal", Exact = true }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "İptal Et" }).ClickAsync();
        // The snackbar confirms the cancel before the database is read.
        await page.Locator(".mud-snackbar", new() { HasText = "Satış iptal edildi." }).WaitForAsync();
        await using (var db = app.Db())
        {
            Assert.True((await db.Sales.SingleAsync(s => s.Id == saleId)).IsCancelled);
            // The 40 debt is taken back: 40 − 40 = 0.
            Assert.Equal(0m, (await db.Customers.SingleAsync(c => c.Id == customerId)).CurrentBalance);
            var movement = await db.CustomerMovements.SingleAsync(m => m.CustomerId == customerId);
            Assert.Equal(("Satış İadesi", 40m, 0m), (movement.MovementType, movement.Credit, movement.Balance));
            // Stock gets the two sold units back: 8 + 2 = 10.
            Assert.Equal(10m, (await db.Products.SingleAsync(p => p.Id == productId)).StockQuantity);
        }
    }
}
