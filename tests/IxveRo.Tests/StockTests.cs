/*
 * Checks stock entries and issues on two levels. One test goes through the stock screen: the
 * product's movement history, the StockMovements rows with before and after quantities, and the
 * stock on the products page. The other drives StockDraftService and ShopCommandService directly:
 * an issue above the current stock must write nothing, and a repeated operation key must count
 * only once.
 */
using IxveRo.Models;
using IxveRo.Services.Shop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;

namespace IxveRo.Tests;

[Collection("products")]
public class StockTests(ProductHost app)
{
    [Fact]
    public async Task Stock_in_and_out_show_in_the_product_movements_beside_its_sales_with_before_and_after_and_on_the_products_page()
    {
        var product = await app.ProductAsync("Nohut", stock: 8);
        await using (var db = app.Db())
        {
            // The sale goes straight into the database and leaves StockQuantity at 8. It still
            // appears in the history as Satış at 8 Adet, but has no StockMovements row.
            db.Sales.Add(new Sale { Date = DateTime.Now.AddHours(-1), TotalAmount = 20m, SaleItems = [new SaleItem { ProductId = product.Id, ProductName = "Nohut", Quantity = 2, UnitPrice = 10m, TotalPrice = 20m }] });
            await db.SaveChangesAsync();
        }

        // The products page is seen first: the session's context holds the row from before the entries.
        var page = await app.InsideAsync("/products");
        var listed = page.Locator("tr", new() { HasText = "Nohut" }).Locator(".nx-prod-stock");
        await Assertions.Expect(listed).ToHaveTextAsync("8");
        await page.EvaluateAsync($"Blazor.navigateTo('/stock-movement?ProductId={product.Id}')");
        // The first pass adds 5, starting from the stock screen opened with ProductId. The second
        // removes 3, reaching the same screen through the button on the movements page.
        foreach (var (direction, qty, button) in new[] { ("Stok Giriş", "5", "Girişi Kaydet"), ("Stok Çıkış", "3", "Çıkışı Kaydet") })
        {
            if (direction == "Stok Çıkış")
            {
                await page.EvaluateAsync($"Blazor.navigateTo('/products/{product.Id}/movements')");
                await page.ClickAsync("button:has-text('Stok Hareketi Yap')");
            }
            await page.Locator(".stk-cart-name", new() { HasText = "Nohut" }).WaitForAsync();
            await Assertions.Expect(page.Locator(".stk-search-field input")).ToBeFocusedAsync(); // the page's last step once loaded
            await page.ClickAsync($".stk-dir-opt:has-text('{direction}')");
            if (direction == "Stok Çıkış")
            {
                // Switching to an issue opens a dialog. Değiştir confirms it, and the quantity is
                // typed only after the dialog has gone.
                await page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Değiştir" }).ClickAsync();
                await page.Locator(".mud-dialog").WaitForAsync(new() { State = WaitForSelectorState.Detached });
            }
            await page.Locator(".stk-qty-input").FillAsync(qty);
            // Tab moves focus out of the quantity field before the submit button is clicked.
            await page.Locator(".stk-qty-input").PressAsync("Tab");
            await page.ClickAsync($".stk-btn-submit:has-text('{button}')");
            await page.Locator(".stk-cart-empty", new() { HasText = "Barkod okutun" }).WaitForAsync(); // the emptied cart, not the empty history
        }

        await page.EvaluateAsync($"Blazor.navigateTo('/products/{product.Id}/movements')");
        await page.Locator("tbody tr").Nth(2).WaitForAsync();
        // Takes cells 1 and 7 of each history row: the movement type and the stock shown with it.
        var rows = await page.Locator("tbody tr").EvaluateAllAsync<string[][]>("rows => rows.map(r => [r.cells[1].innerText, r.cells[7].innerText])");
        // Newest first: 8 + 5 = 13 after the entry and 13 − 3 = 10 after the issue, while the sale
        // row shows the untouched 8.
        Assert.Equal([["Stok Çıkışı", "10 Adet"], ["Stok Girişi", "13 Adet"], ["Satış", "8 Adet"]], rows);
        await using var check = app.Db();
        var moves = await check.StockMovements.Where(m => m.ProductId == product.Id).OrderBy(m => m.Id).Select(m => new { m.StockBefore, m.StockAfter }).ToListAsync();
        // Only the two screen commits wrote movement rows, in order 8→13 and then 13→10.
        Assert.Equal([new { StockBefore = 8m, StockAfter = 13m }, new { StockBefore = 13m, StockAfter = 10m }], moves);
        await page.EvaluateAsync("Blazor.navigateTo('/products')");
        // The same locator as before must now read 10, not the 8 the page showed before the
        // entries.
        await Assertions.Expect(listed).ToHaveTextAsync("10");
    }

    [Fact]
    public async Task An_issue_above_stock_writes_nothing_and_an_operation_key_counts_once()
    {
        var product = await app.ProductAsync("Mercimek", stock: 2);
        await using var services = app.Services();
        // Both services come from one scope. CommitStockFromScreenAsync commits whatever that
        // scope's StockDraftService holds.
        var shop = services.GetRequiredService<ShopCommandService>();
        var draft = services.GetRequiredService<StockDraftService>();

        draft.Inbound = false;
        draft.AddOrIncrement(product, 3);
        // An issue of 3 against a stock of 2 must be refused.
        var refused = await shop.CommitStockFromScreenAsync();
        Assert.False(refused.Success);
        Assert.Contains("mevcut stoktan fazla olamaz", refused.Message);

        // Clearing the cart keeps the refused line out of the entry that follows.
        draft.ClearCart();
        draft.Inbound = true;
        var key = draft.AddOrIncrement(product, 4).OperationKey;
        Assert.True((await shop.CommitStockFromScreenAsync()).Success);
        // A new line that reuses the committed line's operation key is accepted but counts 0
        // products. Stock therefore ends at 2 + 4 = 6 with one movement, and the refused issue
        // wrote none.
        draft.AddOrIncrement(product, 4).OperationKey = key;
        var repeat = await shop.CommitStockFromScreenAsync();
        Assert.Equal("0 ürün için stok girişi kaydedildi.", repeat.Message);

        await using var db = app.Db();
        Assert.Equal(6m, (await db.Products.SingleAsync(p => p.Id == product.Id)).StockQuantity);
        Assert.Equal(1, await db.StockMovements.CountAsync(m => m.ProductId == product.Id));
    }
}
