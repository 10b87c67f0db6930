/*
 * Runs the program against an in-process cloud server and checks that catalogue, customers, sales,
 * personnel and stock move both ways between the local SQLite database and the cloud. CloudHost
 * starts the cloud inside PreferencesAsync, so its URL is known before it returns the program's
 * starting preferences and writes its secure storage. Tests read the local database through Db and
 * the cloud firm through InCloud. They wait for sync through UntilAsync, which also nudges the
 * program with hub events. Each collection shares one program and one cloud, so tests see each
 * other's rows and query only by their own ids. CloudMergeRuleTests run without a host, directly
 * against the matching and merging helpers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudServer;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>
/// The back-office cloud's stand-in, in this process on 127.0.0.3 with firm 7/3, and the program on its own data
/// folder, started with that connection saved.
/// </summary>
public class CloudHost : AppHost
{
    /// <summary>
    /// The key the cloud registers for firm 7/3 and the one written into secure storage. Tests that
    /// change the cloud's key post this one back in a finally block.
    /// </summary>
    public const string ApiKey = "anahtar-7-3";
    /// <summary>
    /// Null until PreferencesAsync runs. Firm, Hub and the disposal below all use it after that
    /// point.
    /// </summary>
    WebApplication? _cloud;
    /// <summary>
    /// Read from the server's first bound URL after start, because port 0 lets the operating system
    /// choose the port.
    /// </summary>
    public string CloudUrl { get; private set; } = "";
    /// <summary>
    /// Client aimed at the cloud server itself, used to change the cloud from outside the program:
    /// admin routes and the POS sale route.
    /// </summary>
    public HttpClient Admin { get; private set; } = null!;
    /// <summary>
    /// Resolved from the cloud's CloudStore on every use. The null-forgiving operator relies on the
    /// --firm argument having registered 7/3.
    /// </summary>
    public Firm Firm => _cloud!.Services.GetRequiredService<CloudStore>().Find(7, 3)!;
    /// <summary>
    /// Clients of the catalogue hub, so a test can send an event to every program connected to the
    /// cloud.
    /// </summary>
    public IHubClients Hub => _cloud!.Services.GetRequiredService<IHubContext<PosCatalogHub>>().Clients;

    /// <summary>
    /// When false, the cloud still starts, but the program is given no saved connection.
    /// </summary>
    protected virtual bool StartsConnected => true;

    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // The --firm argument registers tenant 7, firm 3 and the key as one colon-joined value.
        // Setting the log level to Warning keeps test output short.
        _cloud = CloudServerApp.Create(["--urls", "http://127.0.0.3:0", "--firm", "7:3:" + ApiKey, "--Logging:LogLevel:Default=Warning"]);
        await _cloud.StartAsync();
        CloudUrl = _cloud.Urls.First();
        Admin = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        // An unconnected start returns empty preferences, so the connection must be entered on the
        // page.
        if (!StartsConnected)
            return new Dictionary<string, object>();
        // The key goes into secure_storage.json rather than the preferences, under the same name
        // the tests later read back.
        await File.WriteAllTextAsync(Path.Combine(DataDir, "secure_storage.json"), JsonSerializer.Serialize(new Dictionary<string, string> { ["melvotro.omni.apiKey"] = ApiKey }));
        // Tenant and firm ids are stored as strings, as the connection page saves them.
        return new Dictionary<string, object>
        {
            ["melvotro.omni.enabled"] = true, ["melvotro.omni.url"] = CloudUrl, ["melvotro.omni.tenantId"] = "7", ["melvotro.omni.firmaId"] = "3",
        };
    }

    public override async Task DisposeAsync()
    {
        // The base host is disposed first. The cloud is disposed only if PreferencesAsync created
        // it.
        await base.DisposeAsync();
        if (_cloud is not null) await _cloud.DisposeAsync();
    }

    /// <summary>
    /// Each call opens a new context on the program's own database file, and callers dispose it.
    /// The shared cache and a 15 second busy timeout let test reads and writes wait out the
    /// program's own access.
    /// </summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Filename={Path.Combine(DataDir, "PelvaZa.db3")};Cache=Shared;Default Timeout=15").Options);

    /// <summary>The program's preferences or secure storage file; a read that meets the program's write is tried again.</summary>
    public JsonObject Stored(string file)
    {
        // Reads at most six times. Attempts 0 to 4 swallow a JSON or IO error and sleep 50 ms. On
        // attempt 5 the filter is false, so the error propagates after about 250 ms of waiting in
        // total.
        for (var i = 0; ; i++)
        {
            // AsObject fails when the root is not an object. That error is outside the filter and
            // is never retried.
            try { return JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, file)))!.AsObject(); }
            catch (Exception e) when (i < 5 && e is JsonException or IOException) { Thread.Sleep(50); }
        }
    }

    /// <summary>Waits until the program's first catalogue transition with the cloud is done.</summary>
    public Task FirstSyncAsync() =>
        UntilAsync(() => Task.FromResult(Stored("preferences.json").ContainsKey("melvotro.omni.initialCatalogTransition")), poke: false);

    /// <summary>
    /// The read runs inside the firm's Lock call. Callers copy what they need out, with ToList, a
    /// scalar or a single record, instead of returning the cloud's live collections.
    /// </summary>
    public T InCloud<T>(Func<Firm, T> read) => Firm.Lock(() => read(Firm));

    /// <summary>
    /// A page opened past the licence gate's landing, then moved inside the app to the path once the splash is gone
    /// (a page opened while it fades loses what is typed into it).
    /// </summary>
    public async Task<IPage> InsideAsync(string path)
    {
        // Whatever the path, the program first lands on the activation route. That landing and the
        // splash's removal are both awaited before moving on.
        var page = await OpenAsync(path);
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.Locator(".nx-premium-splash-screen").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        // Blazor.navigateTo moves inside the running app, so the activation landing is not passed
        // through again.
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", path);
        // The leading ** lets the pattern match any origin and port.
        await page.WaitForURLAsync("**" + path);
        return page;
    }

    /// <summary>Waits for the condition; a hub event asks the program for a sync cycle every few seconds meanwhile.</summary>
    public async Task UntilAsync(Func<Task<bool>> done, bool poke = true)
    {
        // 120 rounds of 500 ms give the 60 seconds named in the failure message. The condition is
        // checked before the first delay, so a state that is already true returns at once.
        for (var i = 0; i < 120; i++)
        {
            if (await done())
                return;
            // With poke on, CatalogChanged goes out on rounds 0, 10, 20 and so on, roughly every
            // five seconds plus the time the condition takes.
            if (poke && i % 10 == 0)
                await Hub.All.SendAsync("CatalogChanged", "test");
            await Task.Delay(500);
        }
        // Assert.Fail throws, so a caller never carries on after a timeout.
        Assert.Fail("Beklenen durum 60 saniyede oluşmadı.");
    }
}

/// <summary>The same, started without a cloud connection.</summary>
public sealed class CloudPageHost : CloudHost
{
    /// <summary>
    /// Only the saved connection differs; the cloud is still started.
    /// </summary>
    protected override bool StartsConnected => false;
}

/// <summary>
/// One CloudHost serves every class in this collection, so CloudSyncTests share one program, one
/// database and one cloud.
/// </summary>
[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudHost>;

/// <summary>
/// A separate host, so the connection page test starts from a program with no connection saved.
/// </summary>
[CollectionDefinition("cloud-page")]
public sealed class CloudPageCollection : ICollectionFixture<CloudPageHost>;

[Collection("cloud-page")]
public class CloudConnectionTests(CloudPageHost app)
{
    [Fact]
    public async Task The_connection_is_saved_the_first_sync_shows_its_progress_and_the_kept_local_catalogue_reaches_the_cloud()
    {
        // Two local products without cloud ids exist before connecting, so keeping the local
        // catalogue has something to upload.
        await using (var db = app.Db())
        {
            db.Products.AddRange(new Product { Name = "Simit", Barcode = "8690001" }, new Product { Name = "Ayran", Barcode = "8690002" });
            await db.SaveChangesAsync();
        }

        var page = await app.InsideAsync("/cloud-connection");
        await Assertions.Expect(page.Locator("h1")).ToBeFocusedAsync(); // where the page puts the focus once it is shown
        await page.GetByLabel("API Adresi").FillAsync(app.CloudUrl);
        await page.GetByLabel("Tenant ID").FillAsync("7");
        await page.GetByLabel("Firma ID").FillAsync("3");
        await page.GetByLabel("X-Api-Key").FillAsync(CloudHost.ApiKey);
        // Saving opens a dialog about the existing catalogue. Choosing to keep it is what sends
        // the two seeded products up.
        await page.ClickAsync("button:has-text('Kaydet ve Bağlan')");
        await page.ClickAsync(".mud-dialog button:has-text('Yerel kataloğu koru')");
        await page.Locator(".nx-cloud-progress :text('Senkron tamamlandı.')").WaitForAsync(new() { Timeout = 60000 });

        // The finished progress text still contains the download step, which shows that step was
        // reported along the way.
        Assert.Contains("Ürünler indiriliyor", await page.InnerTextAsync(".nx-cloud-progress"));
        // A background cycle may still hold the gate when the interactive one reports; the status follows when it ends.
        await page.Locator(".nx-cloud-status :text('Bulut Online')").WaitForAsync(new() { Timeout = 60000 });
        // The URL typed on the page is the one stored in preferences.
        Assert.Equal(app.CloudUrl, app.Stored("preferences.json")["melvotro.omni.url"]!.GetValue<string>());
        await using var check = app.Db();
        var local = await check.Products.OrderBy(p => p.Barcode).ToListAsync();
        // Every local row, the two seeded products included, ends up Synced.
        Assert.All(local, p => Assert.Equal("Synced", p.CloudSyncStatus));
        // Cloud products with a LocalProductId came from this program. Their ids in "D" form must
        // equal the CloudProductId strings stored locally, compared after sorting because neither
        // side has a fixed order.
        var sent = app.InCloud(f => f.Products.Values.Where(p => p.LocalProductId != null).Select(p => p.ProductId.ToString("D")).ToList());
        Assert.Equal(local.Select(p => p.CloudProductId).Order(), sent.Order());
    }
}

[Collection("cloud")]
public class CloudSyncTests(CloudHost app)
{
    [Fact]
    public async Task A_local_product_customer_and_sale_reach_the_cloud_and_are_marked_synced_with_cloud_ids()
    {
        // Captured after saving, because the key is only assigned by SaveChanges.
        int saleId;
        await using (var db = app.Db())
        {
            // A full batch of older sales stamped with another firm waits ahead of it and is never sent.
            db.Sales.AddRange(Enumerable.Range(0, 25).Select(_ => new Sale { Date = DateTime.Now, TotalAmount = 5, TenantFirmaId = "99", CloudSyncStatus = "Pending" }));
            // Saved in its own call so these rows are written before the sale below.
            await db.SaveChangesAsync();
            var product = new Product { Name = "Peynir", Barcode = "8691001", SalePrice = 90, CloudSyncStatus = "Pending" };
            var customer = new Customer { Name = "Ayşe Yılmaz", Phone = "0555 111 22 33", CloudSyncStatus = "Pending" };
            // The sale, its customer and its product are all new and Pending. The cloud sale can
            // only reference them once the customer and product have cloud ids of their own.
            var sale = new Sale { Date = DateTime.Now, TotalAmount = 180, PaymentMethod = PaymentMethod.CreditAccount, Customer = customer, CloudSyncStatus = "Pending" };
            // Two units at 90 make the 180 total of the sale.
            sale.SaleItems.Add(new SaleItem { Product = product, ProductName = "Peynir", Quantity = 2, UnitPrice = 90, TotalPrice = 180 });
            db.Sales.Add(sale);
            await db.SaveChangesAsync();
            saleId = sale.Id;
        }

        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            return await db.Sales.AnyAsync(s => s.Id == saleId && s.CloudSyncStatus == "Synced");
        });

        await using var check = app.Db();
        var synced = await check.Sales.Include(s => s.Customer).Include(s => s.SaleItems).ThenInclude(i => i.Product).SingleAsync(s => s.Id == saleId);
        // The cloud sale is found by the LocalSaleId read back from the synced local row.
        var cloudSale = app.InCloud(f => f.Sales.Single(s => s.LocalSaleId == synced.LocalSaleId));
        // Cloud Guids are compared in "D" form, the form in which the program stores them.
        Assert.Equal(cloudSale.CloudSaleId.ToString("D"), synced.CloudSaleId);
        Assert.Equal(synced.Customer!.CloudCariId, cloudSale.CustomerId?.ToString("D"));
        Assert.Equal(synced.SaleItems.Single().Product!.CloudProductId, cloudSale.Lines.Single().ProductId?.ToString("D"));
        Assert.Equal("Synced", synced.Customer.CloudSyncStatus);
        // A new customer with one 180 credit sale has a resolved cloud balance of exactly 180.
        Assert.Equal(180m, app.InCloud(f => f.Customers[cloudSale.CustomerId!.Value].ResolvedBalance));
    }

    /// <summary>Waits for a customer added now to reach the cloud, so that a whole push and pull have run since.</summary>
    async Task LaterCycleAsync()
    {
        await using var db = app.Db();
        // A random six-character suffix keeps each call's customer distinct inside the shared
        // fixture.
        var customer = new Customer { Name = "Tur " + Guid.NewGuid().ToString("N")[..6], CloudSyncStatus = "Pending" };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        await app.UntilAsync(async () =>
        {
            await using var check = app.Db();
            return await check.Customers.AnyAsync(c => c.Id == customer.Id && c.CloudSyncStatus == "Synced");
        });
    }

    /// <summary>A local product, pushed: its id and its cloud id.</summary>
    async Task<(int Id, Guid CloudId)> PushedAsync(Product product)
    {
        await using (var db = app.Db())
        {
            // Callers need not set the status. The Id assigned by SaveChanges is what the later
            // queries use.
            product.CloudSyncStatus = "Pending";
            db.Products.Add(product);
            await db.SaveChangesAsync();
        }
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            return await db.Products.AnyAsync(p => p.Id == product.Id && p.CloudSyncStatus == "Synced");
        });
        await using var check = app.Db();
        // Read after the wait, once the row is Synced and carries the cloud id to parse.
        return (product.Id, Guid.Parse((await check.Products.SingleAsync(p => p.Id == product.Id)).CloudProductId!));
    }

    /// <summary>
    /// Returns local stock, cloud stock and local status together, so a test can compare all three
    /// with one tuple.
    /// </summary>
    async Task<(decimal Local, decimal Cloud, string Status)> StockAsync(int id)
    {
        await using var db = app.Db();
        var product = await db.Products.SingleAsync(p => p.Id == id);
        // The cloud product is found by parsing the local row's cloud id.
        return (product.StockQuantity, app.InCloud(f => f.Products[Guid.Parse(product.CloudProductId!)].StockQuantity), product.CloudSyncStatus!);
    }

    [Fact]
    public async Task A_pushed_product_is_sent_once_and_a_sale_on_the_sales_screen_takes_its_stock_off_once_on_both_sides()
    {
        // Its prices and alternative barcodes read back from the cloud as they are, so no pull marks it Synced again.
        var (id, cloudId) = await PushedAsync(new Product
        {
            Name = "Çay 500 g", Barcode = "8693001", SalePrice = 30, SalePrice2 = 28, SalePrice3 = 26, AlternativeBarcodes = "", StockQuantity = 40,
        });
        // The cloud version right after the push. It must be unchanged after a later full cycle,
        // so the product was not sent a second time.
        var sent = app.InCloud(f => f.Products[cloudId].Version);
        await LaterCycleAsync();
        Assert.Equal(sent, app.InCloud(f => f.Products[cloudId].Version));
        // Nothing has changed stock yet: 40 on both sides.
        Assert.Equal((40m, 40m, "Synced"), await StockAsync(id));

        var page = await app.InsideAsync("/sales");
        var user = page.GetByLabel("Kullanıcı Adı");
        // Waits for either the login form or the sales screen, so the test works whether or not an
        // operator is already signed in.
        await user.Or(page.Locator(".nx-sales")).WaitForAsync();
        if (await user.IsVisibleAsync())
        {
            await user.FillAsync("Kasiyer 1");
            await page.GetByLabel("Şifre").FillAsync("1234");
            await page.GetByRole(AriaRole.Button, new() { Name = "GİRİŞ YAP" }).ClickAsync();
        }
        await page.Locator(".nx-sale-card", new() { HasText = "Çay 500 g" }).WaitForAsync();
        // Each scan adds one unit of the barcode; the second scan brings the line to "2 Adet".
        await SalesApp.ScanAsync(page, "8693001");
        await page.Locator(".nx-sales-lines", new() { HasText = "Çay 500 g" }).WaitForAsync();
        await SalesApp.ScanAsync(page, "8693001");
        await page.Locator(".nx-sales-lines", new() { HasText = "2 Adet" }).WaitForAsync();
        await SalesApp.PayAsync(page, "NAKİT");
        // The basket empties only once the cash payment has completed the sale.
        await page.Locator(".nx-sales-lines").GetByText("Sepet boş.").WaitForAsync();

        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            // Any synced sale holding this product, because the sale's id is not known to the
            // test.
            return await db.Sales.AnyAsync(s => s.SaleItems.Any(i => i.ProductId == id) && s.CloudSyncStatus == "Synced");
        });
        await LaterCycleAsync();
        // 40 − 2 = 38 on both sides, and still 38 after another cycle, so the sale was taken off
        // only once.
        Assert.Equal((38m, 38m, "Synced"), await StockAsync(id));
    }

    [Fact]
    public async Task A_stock_entry_here_and_a_sale_on_another_device_each_change_the_cloud_stock_once()
    {
        // Starts with 20 in stock.
        var (id, cloudId) = await PushedAsync(new Product { Name = "Şeker 1 kg", Barcode = "8693002", SalePrice = 45, StockQuantity = 20 });
        await using (var db = app.Db())
        {
            var product = await db.Products.SingleAsync(p => p.Id == id);
            // What the stock page saves: the new figure, marked for the next push.
            product.StockQuantity += 5;
            product.CloudSyncStatus = "Pending";
            await db.SaveChangesAsync();
        }
        // A sale of 3 units posted straight to the POS route, as another device would send it.
        using (var request = new HttpRequestMessage(HttpMethod.Post, "/api/pos/sales")
        {
            Content = JsonContent.Create(new
            {
                localSaleId = "kasa2-1", netTotal = 135m, paymentType = "Cash",
                lines = new[] { new { productId = cloudId, productName = "Şeker 1 kg", quantity = 3m, unitPrice = 45m, lineTotal = 135m } },
            }),
        })
        {
            // The key, tenant, firm and device code all travel as headers; the device code marks
            // this as a different till.
            foreach (var (name, value) in new[] { ("X-Api-Key", CloudHost.ApiKey), ("X-Tenant-Id", "7"), ("X-Firma-Id", "3"), ("X-Device-Code", "KASA-2") })
                request.Headers.Add(name, value);
            (await app.Admin.SendAsync(request)).EnsureSuccessStatusCode();
        }

        // 20 + 5 from the local entry − 3 from the other device = 22 on both sides, with the local
        // row Synced.
        await app.UntilAsync(async () => (await StockAsync(id)) == (22m, 22m, "Synced"));
        await LaterCycleAsync();
        // Still 22 after another full cycle, so neither change was applied twice.
        Assert.Equal((22m, 22m, "Synced"), await StockAsync(id));
    }

    [Fact]
    public async Task A_row_the_cloud_refuses_is_marked_failed_and_a_later_cycle_sends_it_again()
    {
        int id;
        string localSaleId;
        await using (var db = app.Db())
        {
            // A name of one space, which the cloud refuses, so the customer is expected to end up
            // Failed.
            var customer = new Customer { Name = " ", CloudSyncStatus = "Pending" };
            // A credit sale to it waits for it: sent before, it would stay in the cloud without its customer.
            var sale = new Sale { Date = DateTime.Now, TotalAmount = 15, PaymentMethod = PaymentMethod.CreditAccount, Customer = customer, CloudSyncStatus = "Pending" };
            // A line with no Product, carried by its name alone.
            sale.SaleItems.Add(new SaleItem { ProductName = "Simit", Quantity = 1, UnitPrice = 15, TotalPrice = 15 });
            db.Sales.Add(sale);
            await db.SaveChangesAsync();
            (id, localSaleId) = (customer.Id, sale.LocalSaleId!);
        }
        // The refusal shows only as the customer's Failed status.
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            return await db.Customers.AnyAsync(c => c.Id == id && c.CloudSyncStatus == "Failed");
        });

        await using (var db = app.Db())
        {
            (await db.Customers.SingleAsync(c => c.Id == id)).Name = "Mehmet Demir";
            // The status is left as Failed. The later cycle must pick the row up again on its own.
            await db.SaveChangesAsync();
        }
        // First the customer gets a cloud id, then the sale that waited on it is sent.
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            return await db.Customers.AnyAsync(c => c.Id == id && c.CloudSyncStatus == "Synced" && c.CloudCariId != null);
        });
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            return await db.Sales.AnyAsync(s => s.LocalSaleId == localSaleId && s.CloudSyncStatus == "Synced");
        });
        var cloudSale = app.InCloud(f => f.Sales.Single(s => s.LocalSaleId == localSaleId));
        // Guid.Empty stands in for a sale without a customer, so the lookup gives null and the
        // assertion fails instead of throwing.
        Assert.Equal("Mehmet Demir", app.InCloud(f => f.Customers.GetValueOrDefault(cloudSale.CustomerId ?? Guid.Empty)?.CariAdi));
    }

    [Fact]
    public async Task Products_and_customers_added_in_the_cloud_arrive_and_a_product_deleted_there_is_deactivated()
    {
        // A connected hub client is required, because only the hub's events start these pulls.
        await app.UntilAsync(() => Task.FromResult(app.Firm.Connections > 0), poke: false);
        // The product carries image data, which later shows locally as an ImagePath.
        var added = await app.Admin.PostAsJsonAsync("/admin/firms/7/3/products", new
        {
            productName = "Zeytin", barcode = "8692001", salePrice = 120m, stockQuantity = 15m,
            imageBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==",
        });
        // The new cloud id in "D" form, to compare with the local CloudProductId.
        var productId = (await added.Content.ReadFromJsonAsync<JsonObject>())!["productId"]!.GetValue<Guid>().ToString("D");
        // The customer starts with an opening balance of 250, which must arrive as its local
        // current balance.
        await app.Admin.PostAsJsonAsync("/admin/firms/7/3/customers", new { cariAdi = "Veli Kaya", openingBalance = 250m });

        // Only the hub's events start these cycles: none is asked for here, and the loop's own wait is 45 seconds.
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            // The product counts only once it is active with an image stored, and the customer
            // only once its balance is 250.
            return await db.Products.AnyAsync(p => p.CloudProductId == productId && p.IsActive && p.ImagePath != null)
                && (await db.Customers.FirstOrDefaultAsync(c => c.Name == "Veli Kaya"))?.CurrentBalance == 250m;
        }, poke: false);

        // Deleting in the cloud must leave the local row in place but inactive.
        await app.Admin.DeleteAsync("/admin/firms/7/3/products/" + productId);
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            return await db.Products.AnyAsync(p => p.CloudProductId == productId && !p.IsActive);
        }, poke: false);
    }

    [Fact]
    public async Task SaleAcknowledged_from_the_hub_marks_the_sale_synced()
    {
        string localSaleId;
        await using (var db = app.Db())
        {
            // Stamped with another firm, the sale is never sent, so only the notice can mark it.
            var sale = new Sale { Date = DateTime.Now, TotalAmount = 40, TenantFirmaId = "99", CloudSyncStatus = "Pending" };
            db.Sales.Add(sale);
            await db.SaveChangesAsync();
            localSaleId = sale.LocalSaleId!;
        }
        // A hub message sent to All reaches only clients already connected, so the program must be
        // connected before the notice goes out.
        await app.UntilAsync(() => Task.FromResult(app.Firm.Connections > 0), poke: false);

        // The arguments are the local sale id and the cloud document number to record.
        await app.Hub.All.SendAsync("SaleAcknowledged", localSaleId, "SF-ONAY-1");

        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            // Both the status and the document number from the notice must be stored.
            return await db.Sales.AnyAsync(s => s.LocalSaleId == localSaleId && s.CloudSyncStatus == "Synced" && s.CloudDocumentNo == "SF-ONAY-1");
        }, poke: false);
    }

    [Fact]
    public async Task Cloud_personnel_fill_the_operators_and_the_work_permit_is_checked_online_each_cycle()
    {
        // Personnel created in the cloud with a login, full name and PIN.
        await app.Admin.PostAsJsonAsync("/admin/firms/7/3/personnel", new { kullaniciAdi = "kasiyer2", adSoyad = "Zeynep Ak", pin = "4321" });
        await app.UntilAsync(async () =>
        {
            await using var db = app.Db();
            // The operator's PIN is compared through the same hash helper, so the stored value is
            // the hash of the PIN.
            return await db.PosOperators.AnyAsync(o => o.Login == "kasiyer2" && o.IsCloudUser && o.PinHash == PosPinHashHelper.ComputeHash("4321"));
        });
        // Once personnel have synced, secure storage holds a work-permit entry.
        Assert.Contains("melvotro.omni.workPermit", app.Stored("secure_storage.json").Select(x => x.Key));

        // Re-posting the firm with the permit off makes a later online check remove the program's
        // entry.
        await app.Admin.PostAsJsonAsync("/admin/firms", new { tenantId = 7, firmaId = 3, apiKey = CloudHost.ApiKey, workPermit = false });
        try
        {
            await app.UntilAsync(() => Task.FromResult(!app.Stored("secure_storage.json").ContainsKey("melvotro.omni.workPermit")));
        }
        finally
        {
            // Restored whatever happens, because the other tests share this firm.
            await app.Admin.PostAsJsonAsync("/admin/firms", new { tenantId = 7, firmaId = 3, apiKey = CloudHost.ApiKey, workPermit = true });
        }
    }

    [Fact]
    public async Task A_wrong_api_key_shows_the_clouds_error_and_the_rows_stay_pending()
    {
        // Waits out the first catalogue transition, so the refusal below comes from the attempt
        // this test starts.
        await app.FirstSyncAsync();
        // The cloud now expects another key, while the program still holds the old one.
        await app.Admin.PostAsJsonAsync("/admin/firms", new { tenantId = 7, firmaId = 3, apiKey = "yeni-anahtar" });
        try
        {
            int id;
            await using (var db = app.Db())
            {
                var customer = new Customer { Name = "Bekleyen Müşteri", CloudSyncStatus = "Pending" };
                db.Customers.Add(customer);
                await db.SaveChangesAsync();
                id = customer.Id;
            }

            var page = await app.InsideAsync("/cloud-connection");
            await Assertions.Expect(page.GetByLabel("X-Api-Key")).ToHaveValueAsync(CloudHost.ApiKey); // the saved connection is loaded
            // Saving again makes an interactive connection attempt, which the cloud refuses with
            // this key.
            await page.ClickAsync("button:has-text('Kaydet ve Bağlan')");
            await page.Locator(".nx-cloud-status:has-text('Geçersiz API anahtarı.')").WaitForAsync(new() { Timeout = 60000 });

            await using var check = app.Db();
            // A refused key leaves the row Pending, not Failed, so it can still be sent once the
            // key is right.
            Assert.Equal("Pending", (await check.Customers.SingleAsync(c => c.Id == id)).CloudSyncStatus);
        }
        finally
        {
            // Puts the original key back for the rest of the shared fixture.
            await app.Admin.PostAsJsonAsync("/admin/firms", new { tenantId = 7, firmaId = 3, apiKey = CloudHost.ApiKey });
        }
    }

    [Fact]
    public async Task After_the_full_catalogue_the_product_cursor_takes_the_catch_up_position_and_the_boundary_is_dropped()
    {
        await app.FirstSyncAsync();
        var prefs = app.Stored("preferences.json");
        // The change version is stored as a string that parses as a long.
        Assert.True(long.TryParse(prefs["melvotro.omni.productsChangeVersion"]!.GetValue<string>(), out _));
        // The since timestamp is a parsed real value, not an empty or default one.
        Assert.True(DateTime.Parse(prefs["melvotro.omni.productsSinceUtc"]!.GetValue<string>()).Year > 2001);
        // The boundary cursor and keyset markers of the full download are removed once it
        // completes.
        Assert.False(prefs.ContainsKey("melvotro.omni.catalogBoundaryCursor"));
        Assert.False(prefs.ContainsKey("melvotro.omni.catalogKeysetDone"));
    }
}

/// <summary>
/// Pure rule tests with no program or cloud.
/// </summary>
public class CloudMergeRuleTests
{
    /// <summary>
    /// The row shape Find works on, read through the two selectors passed to it.
    /// </summary>
    record Row(string? CloudId, string? Barcode);

    [Fact]
    public void A_cloud_product_matches_its_linked_row_first_and_a_barcode_only_among_unlinked_rows()
    {
        var id = Guid.NewGuid();
        // The linked row stores the Guid in upper case and still matches, so the cloud id text is
        // compared regardless of case.
        var linked = new Row(id.ToString("D").ToUpperInvariant(), "1");
        var other = new Row(Guid.NewGuid().ToString("D"), "2");
        // A barcode padded with spaces, which must still match "2".
        var unlinked = new Row(null, " 2 ");
        Row[] rows = [other, unlinked, linked];

        // The id matches the linked row even though barcode "2" also fits another row, so the link
        // wins.
        Assert.Same(linked, CloudProductMatch.Find(rows, id, "2", r => r.CloudId, r => r.Barcode));
        // For an unknown id, the other row's barcode also equals "2", but that row is linked to
        // another cloud id; only the unlinked row qualifies.
        Assert.Same(unlinked, CloudProductMatch.Find(rows, Guid.NewGuid(), "2", r => r.CloudId, r => r.Barcode));
        // Barcode "1" belongs only to a linked row, so there is no match.
        Assert.Null(CloudProductMatch.Find(rows, Guid.NewGuid(), "1", r => r.CloudId, r => r.Barcode));
        // An empty cloud id gives no match, even with a fitting barcode.
        Assert.Null(CloudProductMatch.Find(rows, Guid.Empty, "2", r => r.CloudId, r => r.Barcode));
    }

    [Fact]
    public void A_cloud_sale_or_collection_keeps_its_local_id_unless_taken_and_its_stamp_and_payment_name_are_read()
    {
        var id = Guid.NewGuid();
        // The local id is trimmed and kept while it is not taken. A taken one becomes "cloud-"
        // plus the cloud id in "N" form, and an empty cloud id gives "".
        Assert.Equal("melvotro-5", CloudSaleMerge.ResolveLocalSaleId(" melvotro-5 ", id, false));
        Assert.Equal("cloud-" + id.ToString("N"), CloudSaleMerge.ResolveLocalSaleId("melvotro-5", id, true));
        Assert.Equal("", CloudSaleMerge.ResolveLocalSaleId("melvotro-5", Guid.Empty, false));
        // A blank local collection id is replaced by the generated one.
        Assert.Equal("cloud-" + id.ToString("N"), CloudCollectionMerge.ResolveLocalCollectionId("  ", id, false));
        Assert.Equal("", CloudCollectionMerge.ResolveLocalCollectionId("T-1", Guid.Empty, false));
        // Known payment names map to their methods; an unknown name falls back to Cash.
        Assert.Equal(PaymentMethod.CreditCard, CloudSaleMerge.MapPaymentType("Kredi Kartı"));
        Assert.Equal(PaymentMethod.CreditAccount, CloudSaleMerge.MapPaymentType("Veresiye"));
        Assert.Equal(PaymentMethod.Cash, CloudSaleMerge.MapPaymentType("bilinmeyen"));
        var collected = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        // A default change stamp falls back to the collection time, while a set stamp is kept.
        Assert.Equal(collected, CloudCollectionMerge.ResolveChangeStamp(default, collected));
        Assert.Equal(collected.AddHours(1), CloudCollectionMerge.ResolveChangeStamp(collected.AddHours(1), collected));
    }
}
