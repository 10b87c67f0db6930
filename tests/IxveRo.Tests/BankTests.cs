/*
 * Checks in the browser that a POS bank added on the banks page appears among the banks offered
 * for a card payment at a sale. Once a sale refers to the bank, deleting it is refused, and
 * switching it off removes it from that list. OfferedAsync walks a sale up to the bank choice and
 * reads the names, while the test seeds the referring sale directly through the database.
 */
using IxveRo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

[Collection("reports")]
public class BankTests(ReportsApp app)
{
    /// <summary>The names of the banks the card payment offers; the payment is then left.</summary>
    static async Task<IReadOnlyList<string>> OfferedAsync(IPage page)
    {
        await ReportsApp.GoAsync(page, "/sales");
        await SalesApp.CatalogueAsync(page);
        // The cart is emptied and one product is scanned by its barcode, so the payment opens with
        // a known cart whatever an earlier step left.
        await page.GetByRole(AriaRole.Button, new() { Name = "Temizle" }).ClickAsync();
        await page.Locator(".nx-topbar-search input").FillAsync("8690000000028");
        await page.Locator(".nx-topbar-search input").PressAsync("Enter");
        await page.GetByRole(AriaRole.Button, new() { Name = "ÖDEME AL" }).ClickAsync();
        await page.Locator(".nx-sales-pay button", new() { HasText = "KREDİ KARTI" }).ClickAsync();
        // Waiting for the first card makes the read happen only after the list has rendered;
        // Escape then leaves the payment without taking it.
        await page.Locator(".nx-pos-bank-card").First.WaitForAsync();
        var names = await page.Locator(".nx-pos-bank-card").AllInnerTextsAsync();
        await page.Keyboard.PressAsync("Escape");
        return names;
    }

    [Fact]
    public async Task A_bank_added_is_offered_at_a_card_sale_and_a_used_one_is_not_deleted_but_deactivated()
    {
        var page = await app.InsideAsync("/banks");
        await page.GetByRole(AriaRole.Button, new() { Name = "Yeni POS" }).ClickAsync();
        await page.GetByLabel("POS / Banka Adı").FillAsync("Halkbank POS");
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await page.Locator(".mud-snackbar", new() { HasText = "POS hesabı kaydedildi." }).WaitForAsync();
        // The bank was saved in mixed case, but the card text is matched in capitals.
        Assert.Contains(await OfferedAsync(page), n => n.Contains("HALKBANK POS"));

        await using (var db = app.Db())
        {
            var bank = await db.Banks.SingleAsync(b => b.Name == "Halkbank POS");
            // A credit-card sale pointing at the bank marks it as used. Saving before the banks
            // page reloads lets that page see the sale.
            db.Sales.Add(new Sale { Date = DateTime.Now.AddDays(-1), TotalAmount = 10m, PaymentMethod = PaymentMethod.CreditCard, BankId = bank.Id });
            await db.SaveChangesAsync();
        }
        await ReportsApp.GoAsync(page, "/banks");
        var row = page.Locator(".mud-paper", new() { HasText = "Halkbank POS" });
        await row.GetByRole(AriaRole.Button, new() { Name = "Sil" }).ClickAsync();
        await page.Locator(".mud-snackbar", new() { HasText = "silinemez" }).WaitForAsync();
        await row.GetByRole(AriaRole.Button, new() { Name = "Düzenle" }).ClickAsync();
        await page.Locator(".mud-switch input").UncheckAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await row.GetByText("Pasif").WaitForAsync();
        Assert.DoesNotContain(await OfferedAsync(page), n => n.Contains("HALKBANK POS"));
    }
}
