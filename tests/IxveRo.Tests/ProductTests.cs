/*
 * Exercises the product screens end to end. ProductHost runs the program on its own data folder,
 * and each test opens a fresh page past the licence gate. The tests drive the product and group
 * dialogs with Playwright, then check both the rendered list and the SQLite file directly. Helpers
 * that write straight to the database first wait until the program has built its tables. All tests
 * share one host through the "products" collection, so rows from one test stay visible to the
 * next, and assertions pick rows by name, barcode or prefix.
 */
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Shop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program on its own data folder, for products, groups, stock and counts.</summary>
public sealed class ProductHost : AppHost
{
    /// <summary>
    /// Raw PNG bytes, used both as the uploaded file and as the expected body when the stored image
    /// is fetched back.
    /// </summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Points at the same database file the program uses in DataDir, with a shared cache and a 15 s
    /// default command timeout.
    /// </summary>
    string Connection => $"Filename={Path.Combine(DataDir, "PelvaZa.db3")};Cache=Shared;Default Timeout=15";

    /// <summary>
    /// Makes a new context on each call; the caller disposes it.
    /// </summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>().UseSqlite(Connection).Options);

    /// <summary>The shop services as MauiProgram registers them, on the program's SQLite file.</summary>
    public ServiceProvider Services() => new ServiceCollection()
        .AddDbContext<PelvaZaDbContext>(o => o.UseSqlite(Connection))
        .AddSingleton<CountCartService>().AddSingleton<StockDraftService>()
        .AddSingleton<IBarcodeCamera, BarcodeCameraService>().AddSingleton<ShopCommandService>()
        .BuildServiceProvider();

    /// <summary>A product written once the program has created its tables.</summary>
    public async Task<Product> ProductAsync(string name, string? barcode = null, decimal stock = 0)
    {
        await using var db = Db();
        // Polls every 500 ms until AppUsers has a row, which shows the program has built its
        // tables. A SqliteException from missing tables is swallowed for the first 60 tries (about
        // 30 s) and rethrown after that.
        for (var i = 0; ; i++)
        {
            try { if (await db.AppUsers.AnyAsync()) break; }
            catch (Microsoft.Data.Sqlite.SqliteException) when (i < 60) { }
            await Task.Delay(500);
        }
        // Sets price 10 and the given stock; the barcode stays null unless one is given.
        var product = new Product { Name = name, Barcode = barcode, SalePrice = 10m, StockQuantity = stock };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product;
    }

    /// <summary>
    /// A page that lands on the licence gate as the start does, then goes inside the app to the path. Earlier pages are
    /// closed first: the camera and the file picker answer in the page of the app, as the one web view does.
    /// </summary>
    public async Task<IPage> InsideAsync(string path, IBrowser? browser = null)
    {
        // Closes every context of the host's browser, even when another browser is passed, so only
        // the new page can receive the camera or the file chooser.
        foreach (var context in Browser.Contexts.ToList()) await context.CloseAsync();
        var page = await (browser ?? Browser).NewPageAsync(new() { ViewportSize = new() { Width = 1280, Height = 800 } });
        await page.GotoAsync(BaseUrl + "/products");
        // Asking for /products first must end on /activate, within 30 s while the program starts.
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.Locator(".nx-premium-splash-screen").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        // Navigates client-side from there, because a full load of the path would hit the gate
        // again, as the first load did.
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", path);
        return page;
    }
}

[CollectionDefinition("products")]
public sealed class ProductCollection : ICollectionFixture<ProductHost>;

[Collection("products")]
public class ProductTests(ProductHost app)
{
    [Fact]
    public async Task Products_are_added_with_an_image_edited_and_found_and_an_empty_name_is_refused()
    {
        var page = await app.InsideAsync("/products");
        var dialog = page.Locator(".nx-product-dialog");
        var save = dialog.GetByRole(AriaRole.Button, new() { Name = "Kaydet" });
        // Adds two products; only the first gets an image, through the file chooser.
        foreach (var (name, barcode) in new[] { ("Elma Sirkesi", "8691111111116"), ("Bezelye Konservesi", "8691111111123") })
        {
            await page.ClickAsync("button:has-text('Yeni Ürün')");
            await AppHost.DialogReadyAsync(dialog);
            if (name == "Elma Sirkesi")
            {
                var chooser = await page.RunAndWaitForFileChooserAsync(() => dialog.GetByRole(AriaRole.Button, new() { Name = "Görsel Seç" }).ClickAsync());
                await chooser.SetFilesAsync(new FilePayload { Name = "sirke.png", MimeType = "image/png", Buffer = ProductHost.Png });
                // Before saving, the preview switches to a data URL of the picked PNG.
                await dialog.Locator("img.nx-pd-preview[src^='data:image/png']").WaitForAsync();
            }
            await dialog.GetByLabel("Barkod").FillAsync(barcode);
            // With only a barcode filled, Kaydet stays disabled because the name is empty.
            Assert.True(await save.IsDisabledAsync());
            await dialog.GetByLabel("Ürün Adı").FillAsync(name);
            // The price uses a decimal comma, and an edited price of 35 later shows as ₺35,00.
            await dialog.GetByLabel("Fiyat 1 (₺)").FillAsync("42,5");
            // Moving focus off the price field lets it take its value before Kaydet is clicked.
            await dialog.GetByLabel("Barkod").FocusAsync();
            await save.ClickAsync();
            await page.Locator(".nx-prod-name", new() { HasText = name }).WaitForAsync();
        }
        Assert.StartsWith("data:image/png", await page.Locator("tr:has-text('Elma Sirkesi') img.nx-prod-thumb").GetAttributeAsync("src"));

        await page.ClickAsync("button:has-text('Yeni Ürün')");
        await AppHost.DialogReadyAsync(dialog);
        // Typing and then clearing the name marks the field as touched, so the required-name
        // message shows and Kaydet stays disabled.
        await dialog.GetByLabel("Ürün Adı").FillAsync("x");
        await dialog.GetByLabel("Ürün Adı").FillAsync("");
        await dialog.GetByLabel("Barkod").FocusAsync();
        await dialog.GetByText("Ürün adı zorunludur").WaitForAsync(new() { State = WaitForSelectorState.Attached });
        Assert.True(await save.IsDisabledAsync());
        await dialog.GetByRole(AriaRole.Button, new() { Name = "İptal" }).ClickAsync();

        await page.ClickAsync("tr:has-text('Bezelye Konservesi')");
        await page.ClickAsync("button:has-text('Düzenle')");
        await AppHost.DialogReadyAsync(dialog);
        await dialog.GetByLabel("Fiyat 1 (₺)").FillAsync("35");
        await dialog.GetByLabel("Barkod").FocusAsync();
        await save.ClickAsync();
        await page.Locator("tr:has-text('Bezelye Konservesi') .nx-prod-price", new() { HasText = "₺35,00" }).WaitForAsync();

        var search = page.GetByPlaceholder("Ürün adı veya barkod...");
        // Lower-case "sirke" still finds "Elma Sirkesi", so the search ignores case. Waiting for
        // the other row to leave first keeps the list below from being read mid-update.
        await search.FillAsync("sirke");
        await page.Locator(".nx-prod-name", new() { HasText = "Bezelye" }).WaitForAsync(new() { State = WaitForSelectorState.Detached });
        Assert.Equal(["Elma Sirkesi"], await page.Locator(".nx-prod-name").AllInnerTextsAsync());
        // Searching by the full barcode finds the other product.
        await search.FillAsync("8691111111123");
        await page.Locator(".nx-prod-name", new() { HasText = "Sirkesi" }).WaitForAsync(new() { State = WaitForSelectorState.Detached });
        Assert.Equal(["Bezelye Konservesi"], await page.Locator(".nx-prod-name").AllInnerTextsAsync());

        // The picked file is kept by ProductImageStore and served under /_melvotro_img/, and only from its folder.
        await using var db = app.Db();
        var image = (await db.Products.SingleAsync(p => p.Name == "Elma Sirkesi")).ImagePath!;
        Assert.StartsWith("appdata:", image);
        // Strips the appdata: prefix to get the file name under the image route; the v query does
        // not change which file is served.
        var served = await page.APIRequest.GetAsync($"{app.BaseUrl}/_melvotro_img/{image["appdata:".Length..]}?v=1");
        Assert.Equal("image/png", served.Headers["content-type"]);
        Assert.Equal(ProductHost.Png, await served.BodyAsync());
        // An encoded ../ that would reach preferences.json in the data folder gets a 404.
        Assert.Equal(404, (await page.APIRequest.GetAsync($"{app.BaseUrl}/_melvotro_img/..%2Fpreferences.json")).Status);
    }

    [Fact]
    public async Task The_new_barcode_and_new_entries_open_the_new_product_form_and_the_saved_product_shows_in_the_list()
    {
        // The newBarcode query pre-fills the barcode field and new=1 opens an empty form. In both
        // cases the query is dropped from the URL once the dialog opens.
        foreach (var (path, barcode, name) in new[] { ("/products?newBarcode=8690000000999", "8690000000999", "Kuru Kayısı"), ("/products?new=1", "", "Kuru İncir") })
        {
            var page = await app.InsideAsync(path);
            await page.WaitForURLAsync("**/products");
            var dialog = page.Locator(".nx-product-dialog");
            await AppHost.DialogReadyAsync(dialog);
            Assert.Equal(barcode, await dialog.GetByLabel("Barkod").InputValueAsync());
            await dialog.GetByLabel("Ürün Adı").FillAsync(name);
            await dialog.GetByLabel("Fiyat 1 (₺)").FillAsync("60");
            await dialog.GetByLabel("Barkod").FocusAsync();
            await dialog.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
            await page.Locator(".nx-prod-name", new() { HasText = name }).WaitForAsync();
        }
    }

    [Fact]
    public async Task Groups_are_added_and_edited_a_product_goes_into_one_and_a_group_with_products_is_kept()
    {
        // Written to the database before the page opens, so the product is already in the list.
        await app.ProductAsync("Pul Biber");
        var page = await app.InsideAsync("/product-groups");
        var groupDialog = page.Locator(".nx-group-dialog");
        await page.ClickAsync("button:has-text('Yeni Grup')");
        await AppHost.DialogReadyAsync(groupDialog);
        await groupDialog.GetByLabel("Grup Adı").FillAsync("Baharat");
        // Focusing the next field commits the group name before Kaydet is clicked.
        await groupDialog.GetByLabel("Sıralama No").FocusAsync();
        await groupDialog.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        var card = page.Locator(".nx-group-card", new() { HasText = "Baharat" });
        await card.GetByRole(AriaRole.Button, new() { Name = "Düzenle" }).ClickAsync();
        await AppHost.DialogReadyAsync(groupDialog);
        await groupDialog.GetByLabel("Grup Adı").FillAsync("Baharatlar");
        await groupDialog.GetByLabel("Sıralama No").FocusAsync();
        await groupDialog.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await page.Locator(".nx-group-card", new() { HasText = "Baharatlar" }).WaitForAsync();

        // The product dialog's own quick group (GroupDialog) is added and picked at once.
        await page.EvaluateAsync("Blazor.navigateTo('/products')");
        await page.ClickAsync("tr:has-text('Pul Biber')");
        await page.ClickAsync("button:has-text('Düzenle')");
        await page.ClickAsync(".nx-pd-add-group");
        await AppHost.DialogReadyAsync(groupDialog);
        await groupDialog.GetByLabel("Grup Adı").FillAsync("Kuru Gıda");
        await groupDialog.GetByLabel("Sıralama No").FocusAsync();
        await groupDialog.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        // The new group is selected in the product dialog at once, with no separate pick.
        await page.Locator(".nx-product-dialog div.nx-pd-select", new() { HasText = "Kuru Gıda" }).WaitForAsync();
        await page.Locator(".nx-product-dialog").GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await page.Locator("tr:has-text('Pul Biber') .nx-prod-group", new() { HasText = "Kuru Gıda" }).WaitForAsync();

        await page.EvaluateAsync("Blazor.navigateTo('/product-groups')");
        card = page.Locator(".nx-group-card", new() { HasText = "Kuru Gıda" });
        // The card counts the one product now in the group, so deleting the group must be refused
        // and its row kept.
        await card.GetByText("1 ürün").WaitForAsync();
        await card.GetByRole(AriaRole.Button, new() { Name = "Sil" }).ClickAsync();
        await page.GetByText("Bu grupta ürün olduğu için silinemez.", new() { Exact = false }).WaitForAsync();
        await using var db = app.Db();
        Assert.True(await db.ProductGroups.AnyAsync(g => g.Name == "Kuru Gıda"));
    }

    [Fact]
    public async Task The_demo_catalogue_adds_pictured_products_once()
    {
        var page = await app.InsideAsync("/products");
        // Loads twice: 48 products the first time, then a message that the catalogue is already
        // there.
        for (var run = 0; run < 2; run++)
        {
            await page.ClickAsync("button:has-text('Demo Ürünleri Yükle')");
            await page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Yükle" }).ClickAsync();
            await page.GetByText(run == 0 ? "48 demo ürün eklendi" : "Demo katalog zaten yüklü", new() { Exact = false }).WaitForAsync();
        }
        Assert.StartsWith("data:image/svg+xml", await page.Locator("tr:has-text('Domates') img.nx-prod-thumb").GetAttributeAsync("src"));
        await using var db = app.Db();
        // Counts by the NXD barcode prefix, so products that other tests add do not change the
        // number. A count of 48 proves the second load added none.
        Assert.Equal(48, await db.Products.CountAsync(p => p.Barcode!.StartsWith("NXD")));
    }

    [Fact]
    public async Task A_product_with_sales_is_kept_and_one_without_goes_with_its_movements_and_image()
    {
        var sold = await app.ProductAsync("Satılmış Ürün");
        var other = await app.ProductAsync("Silinecek Ürün", stock: 3);
        // DataDir/product-images/silinecek.png is the file that the ImagePath
        // "appdata:silinecek.png", set below, refers to.
        var file = Path.Combine(app.DataDir, "product-images", "silinecek.png");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file, ProductHost.Png);
        await using (var db = app.Db())
        {
            // A sale line on the first product makes it undeletable; the second product has only a
            // stock movement and an image.
            db.Sales.Add(new Sale { Date = DateTime.Now, TotalAmount = 10m, SaleItems = [new SaleItem { ProductId = sold.Id, ProductName = sold.Name, Quantity = 1, UnitPrice = 10m, TotalPrice = 10m }] });
            db.StockMovements.Add(new StockMovement { ProductId = other.Id, IsInbound = true, Quantity = 3, StockAfter = 3, OperationKey = "del-test" });
            (await db.Products.FindAsync(other.Id))!.ImagePath = "appdata:silinecek.png";
            await db.SaveChangesAsync();
        }

        var page = await app.InsideAsync("/products");
        await page.ClickAsync("tr:has-text('Satılmış Ürün')");
        await page.ClickAsync(".nx-acc-btn-delete");
        await page.GetByText("satışlarda kayıtlı olduğu için silinemez", new() { Exact = false }).WaitForAsync();

        await page.ClickAsync("tr:has-text('Silinecek Ürün')");
        await page.ClickAsync(".nx-acc-btn-delete");
        // The deletable product reaches a confirmation dialog, whose Sil button removes it.
        await page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "Sil" }).ClickAsync();
        await page.GetByText("Ürün silindi.").WaitForAsync();
        await using var check = app.Db();
        Assert.True(await check.Products.AnyAsync(p => p.Id == sold.Id));
        Assert.False(await check.Products.AnyAsync(p => p.Id == other.Id));
        // Deleting the product also removes its stock movements and its image file.
        Assert.False(await check.StockMovements.AnyAsync(m => m.ProductId == other.Id));
        Assert.False(File.Exists(file));
    }
}
