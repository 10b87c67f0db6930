// Stand-in for the OmniMarket (OblaLia) back-office cloud that the app reaches at the address saved on its
// "Bulut Bağlantısı" page (CloudSyncSettingsStore): the POS REST API under /api/pos/... and the SignalR hub
// /hubs/pos-catalog. Each firm lives in memory under its tenant and firm id with its own API key; every POS call and the
// hub connection must carry that firm's X-Api-Key, X-Tenant-Id and X-Firma-Id. Per firm it keeps the catalogue,
// customers, sales, returns, collections, customer movements, personnel, the work permit, the quick menu and support
// tickets. The /admin API stands for the back office's own screens (no key): it adds or changes firms, adds products,
// customers, personnel, a quick menu and support replies, and deletes products; its catalogue, customer, personnel and
// menu changes reach the firm's connected devices as hub events.
// Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.3:5300 --firm 1:1:demo-anahtar
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace CloudServer;

public static class CloudServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<CloudStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<CloudStore>();
        var hub = app.Services.GetRequiredService<IHubContext<PosCatalogHub>>();
        if (app.Configuration["firm"]?.Split(':') is [var t, var f, var key, ..] seed)
            store.Upsert(new FirmRequest(int.Parse(t), int.Parse(f), key, seed.Length > 3 ? seed[3] : null));

        // Every POS call and the hub connection must name a known firm and carry its key.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api/pos") || ctx.Request.Path.StartsWithSegments("/hubs/pos-catalog"))
            {
                var (firm, status, message) = store.Authorize(ctx.Request.Headers);
                if (firm is null)
                {
                    ctx.Response.StatusCode = status;
                    await ctx.Response.WriteAsJsonAsync(new { success = false, message });
                    return;
                }
                ctx.Items[nameof(Firm)] = firm;
            }
            await next();
        });
        app.MapHub<PosCatalogHub>("/hubs/pos-catalog");

        var pos = app.MapGroup("/api/pos");
        pos.MapGet("/firm/status", (Firm firm) => Results.Ok(new
        {
            isActive = firm.IsActive, message = firm.IsActive ? null : "Firma pasife alınmış.", tenantId = firm.TenantId, firmaId = firm.FirmaId,
        }));
        pos.MapGet("/scope", (Firm firm) => Results.Ok(new
        {
            success = true, tenantId = firm.TenantId, firmaId = firm.FirmaId, firmaName = firm.Name, useBranches = false,
        }));
        pos.MapPost("/work-permit/validate", (Firm firm, PermitRequest r) => firm.Lock(() => store.Permit(firm, r)));
        pos.MapGet("/personnel", (Firm firm, string? since) => firm.Lock(() => Results.Ok(new
        {
            success = true, data = firm.Personnel.Where(p => Since(since) is not { } s || p.UpdatedAt > s).ToList(), serverUtc = Now(),
        })));

        pos.MapGet("/categories/changes", (Firm firm, string? since) => firm.Lock(() => Results.Ok(new
        {
            success = true,
            data = firm.Categories.Values.Where(c => Since(since) is { } s ? c.UpdatedAt > s : !c.IsDeleted).ToList(),
        })));

        // Keyset pages in product id order. A version cursor wins over a time cursor; with neither the whole live catalogue
        // is read, and a boundary version holds the walk to the catalogue as it stood on its first page.
        pos.MapGet("/products/changes", (Firm firm, HttpRequest request, string? since, int? pageSize, Guid? afterId, long? sinceVersion, long? boundaryVersion) => firm.Lock(() =>
        {
            firm.ApplyReportedStock(Device(request));
            var from = Since(since);
            var rows = firm.Products.Values
                .Where(p => sinceVersion is { } v ? p.Version > v : from is { } s ? p.UpdatedAt > s : !p.IsDeleted)
                .Where(p => boundaryVersion is not { } b || p.Version <= b)
                .Where(p => afterId is not { } a || p.ProductId.CompareTo(a) > 0)
                .OrderBy(p => p.ProductId)
                .ToList();
            var page = rows.Take(Math.Clamp(pageSize ?? 200, 1, 500)).ToList();
            var hasMore = rows.Count > page.Count;
            foreach (var p in page)
                p.DeviceStock[Device(request)] = p.StockQuantity;
            return Results.Ok(new
            {
                success = true, data = page, hasMore, afterId = hasMore ? page[^1].ProductId : (Guid?)null,
                nextCursor = Now(), serverUtc = Now(), nextChangeVersion = firm.Version, changeTracking = true,
            });
        }));
        pos.MapGet("/products/{id:guid}/image", (Firm firm, Guid id) => firm.Lock(() =>
            firm.Products.TryGetValue(id, out var p) && !p.IsDeleted && p.Image is { } image ? Results.File(image, "image/png") : Results.NotFound()));
        pos.MapPut("/products/{id:guid}/image", async (Firm firm, Guid id, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            return firm.Lock(() =>
            {
                if (!firm.Products.TryGetValue(id, out var p))
                    return Fail(404, "Ürün bulunamadı.");
                p.Image = body.ToArray();
                firm.Touch(p);
                return Results.Ok(new { success = true });
            });
        });
        pos.MapGet("/quick-menu", (Firm firm) => firm.Lock(() => Results.Ok(new { success = true, data = firm.QuickMenu })));
        pos.MapGet("/customers", (Firm firm) => firm.Lock(() => Results.Ok(new { success = true, data = firm.Customers.Values.ToList() })));
        pos.MapGet("/sales/feed", (Firm firm, string? since) => firm.Lock(() => Results.Ok(new
        {
            success = true, data = firm.Sales.Where(s => Since(since) is not { } f || s.UpdatedAt > f).ToList(),
        })));
        // Ordered by change time, then payment id: a page starts after the (since, afterId) position it is given.
        pos.MapGet("/collections/changes", (Firm firm, string? since, int? pageSize, Guid? afterId) => firm.Lock(() =>
        {
            var from = Since(since) ?? DateTime.MinValue;
            var rows = firm.Collections
                .Where(c => c.ChangedAt > from || (c.ChangedAt == from && afterId is { } a && c.CloudPaymentId.CompareTo(a) > 0))
                .OrderBy(c => c.ChangedAt).ThenBy(c => c.CloudPaymentId)
                .ToList();
            var page = rows.Take(Math.Clamp(pageSize ?? 200, 1, 500)).ToList();
            return Results.Ok(new { success = true, data = page, hasMore = rows.Count > page.Count });
        }));
        pos.MapGet("/customer-movements/changes", (Firm firm, string? since) => firm.Lock(() => Results.Ok(new
        {
            success = true, data = firm.Movements.Where(m => Since(since) is not { } s || m.CreatedAt > s).ToList(),
        })));

        pos.MapPost("/categories/upsert", (Firm firm, CategoryUpsert r) => firm.Lock(() => Denied(firm) ?? Results.Ok(new
        {
            success = true,
            items = r.Categories.Where(c => !string.IsNullOrWhiteSpace(c.Name)).Select(c =>
            {
                var row = (c.CategoryId is { } id ? firm.Categories.GetValueOrDefault(id) : null)
                    ?? firm.Categories.Values.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.Name, c.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));
                var created = row is null;
                if (row is null)
                {
                    row = new CategoryRow { Id = Guid.NewGuid() };
                    firm.Categories[row.Id] = row;
                }
                row.Name = c.Name.Trim();
                row.IsActive = c.IsActive;
                row.UpdatedAt = DateTime.UtcNow;
                return new { categoryId = row.Id, localCategoryId = c.LocalCategoryId, created };
            }).ToList(),
        })));

        pos.MapPost("/products/upsert", (Firm firm, HttpRequest request, ProductUpsert r) => firm.Lock(() => Denied(firm) ?? Results.Ok(new
        {
            success = true,
            items = r.Products.Where(p => !string.IsNullOrWhiteSpace(p.ProductName)).Select(p =>
            {
                var barcode = string.IsNullOrWhiteSpace(p.Barcode) ? null : p.Barcode.Trim();
                var row = (p.ProductId is { } id ? firm.Products.GetValueOrDefault(id) : null)
                    ?? firm.Products.Values.FirstOrDefault(x => !x.IsDeleted && barcode != null && x.Barcode == barcode);
                var created = row is null;
                row ??= firm.Add(new ProductRow { LocalProductId = p.LocalProductId });
                row.ProductName = p.ProductName.Trim();
                row.Barcode = barcode;
                row.CategoryId = p.CategoryId is { } c && firm.Categories.ContainsKey(c) ? c : null;
                row.CategoryName = row.CategoryId is { } cid ? firm.Categories[cid].Name : null;
                row.SalePrice = p.SalePrice;
                row.SalePrice2 = p.SalePrice2 ?? 0;
                row.SalePrice3 = p.SalePrice3 ?? 0;
                row.VatRate = p.VatRate;
                // A figure from a device that has not held this product yet (a new one, or one kept from its own
                // catalogue) is the stock; any other is applied later as a change.
                if (row.DeviceStock.ContainsKey(Device(request)))
                    row.ReportedStock[Device(request)] = p.StockQuantity;
                else
                    row.StockQuantity = row.DeviceStock[Device(request)] = p.StockQuantity;
                row.IsActive = p.IsActive;
                row.IsDeleted = p.IsDeleted;
                row.IsScaleProduct = p.IsScaleProduct;
                row.AutoScaleEnabled = p.AutoScaleEnabled;
                row.UnitName = p.UnitName;
                row.AlternativeBarcodes = p.AlternativeBarcodes ?? [];
                firm.Touch(row);
                return new { productId = row.ProductId, localProductId = p.LocalProductId, created };
            }).ToList(),
        })));

        pos.MapPost("/customers", (Firm firm, CustomerPost r) => firm.Lock(() =>
        {
            if (Denied(firm) is { } denied)
                return denied;
            if (string.IsNullOrWhiteSpace(r.FullName))
                return Fail(400, "Cari adı zorunludur.");
            var row = (r.CloudCariId is { } id ? firm.Customers.GetValueOrDefault(id) : null) ?? firm.CustomerOf(r.LocalCustomerId);
            if (row is null)
            {
                row = new CustomerRow { Id = Guid.NewGuid(), LocalCustomerId = r.LocalCustomerId };
                row.CariKodu = string.IsNullOrWhiteSpace(r.CariKodu) ? $"C{firm.Customers.Count + 1:00000}" : r.CariKodu.Trim();
                firm.Customers[row.Id] = row;
            }
            row.CariAdi = r.FullName.Trim();
            row.Telefon = r.Phone;
            row.Email = r.Email;
            row.Adres = r.Address;
            row.Durum = r.IsActive;
            return Results.Ok(new { success = true, cloudCariId = row.Id, cloudDocumentNo = row.CariKodu });
        }));

        pos.MapPost("/sales", async (Firm firm, HttpRequest request, SalePost r) =>
        {
            var (result, ack) = firm.Lock<(IResult, SaleRow?)>(() =>
            {
                if (Denied(firm) is { } denied)
                    return (denied, null);
                if (string.IsNullOrWhiteSpace(r.LocalSaleId) || r.Lines is not { Count: > 0 })
                    return (Fail(400, "Satış numarası ve en az bir satır zorunludur."), null);
                if (firm.Sales.FirstOrDefault(s => s.LocalSaleId == r.LocalSaleId) is { } known)
                    return (Results.Ok(new { success = true, duplicate = true, cloudSaleId = known.CloudSaleId, cloudDocumentNo = known.CloudDocumentNo }), null);
                var customer = (r.CustomerId is { } cid ? firm.Customers.GetValueOrDefault(cid) : null) ?? firm.CustomerOf(r.LocalCustomerId);
                var sale = new SaleRow
                {
                    CloudSaleId = Guid.NewGuid(), LocalSaleId = r.LocalSaleId, CloudDocumentNo = $"SF{firm.Next():000000}",
                    SaleDate = DateTime.TryParse(r.SaleDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.UtcNow,
                    GrossTotal = r.GrossTotal, DiscountTotal = r.DiscountTotal, NetTotal = r.NetTotal, PaymentType = r.PaymentType ?? "Cash",
                    CustomerId = customer?.Id, CustomerName = customer?.CariAdi ?? r.CustomerName, UpdatedAt = DateTime.UtcNow,
                    Lines = r.Lines.Select(l => new FeedLine(l.ProductId, l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal, l.VatRate)).ToList(),
                };
                firm.Sales.Add(sale);
                firm.MoveStock(sale.Lines, -1, Device(request));
                if (customer is not null && sale.PaymentType == "Credit")
                    firm.Move(customer, "SatisFaturasi", sale.LocalSaleId, sale.NetTotal, 0, "POS veresiye satış");
                return (Results.Ok(new { success = true, cloudSaleId = sale.CloudSaleId, cloudDocumentNo = sale.CloudDocumentNo }), sale);
            });
            if (ack is not null)
                await hub.Clients.Group(firm.Group).SendAsync("SaleAcknowledged", ack.LocalSaleId, ack.CloudDocumentNo);
            return result;
        });

        // A return or cancellation marks its original sale, puts the stock back and credits an account sale's customer.
        pos.MapPost("/returns", (Firm firm, HttpRequest request, ReturnPost r) => firm.Lock(() =>
        {
            if (Denied(firm) is { } denied)
                return denied;
            if (string.IsNullOrWhiteSpace(r.LocalReturnId))
                return Fail(400, "İade numarası zorunludur.");
            if (firm.Returns.TryGetValue(r.LocalReturnId, out var known))
                return Results.Ok(new { success = true, duplicate = true, cloudSaleId = known });
            var sale = firm.Sales.FirstOrDefault(s => s.CloudSaleId == r.CloudSaleId || s.LocalSaleId == r.OriginalLocalSaleId);
            if (sale is null)
                return Fail(400, "Orijinal satış bulunamadı.");
            var id = firm.Returns[r.LocalReturnId] = Guid.NewGuid();
            if (r.Reason?.Contains("iptal", StringComparison.CurrentCultureIgnoreCase) == true)
                sale.IsDeleted = true;
            else
                sale.IsReturn = true;
            sale.UpdatedAt = DateTime.UtcNow;
            firm.MoveStock(sale.Lines, +1, Device(request));
            if (sale.CustomerId is { } cid && sale.PaymentType == "Credit")
                firm.Move(firm.Customers[cid], "SatisIadesi", sale.LocalSaleId, 0, sale.NetTotal, r.Reason);
            return Results.Ok(new { success = true, cloudSaleId = id, cloudDocumentNo = $"IA{firm.Next():000000}" });
        }));

        pos.MapPost("/collections", (Firm firm, CollectionPost r) => firm.Lock(() =>
        {
            if (Denied(firm) is { } denied)
                return denied;
            if (string.IsNullOrWhiteSpace(r.LocalCollectionId) || r.Amount <= 0)
                return Fail(400, "Tahsilat numarası ve pozitif tutar zorunludur.");
            if (firm.Collections.FirstOrDefault(c => c.LocalCollectionId == r.LocalCollectionId) is { } known)
                return Results.Ok(new { success = true, duplicate = true, cloudPaymentId = known.CloudPaymentId, cloudDocumentNo = known.BelgeNo });
            var customer = (r.CloudCariId is { } cid ? firm.Customers.GetValueOrDefault(cid) : null) ?? firm.CustomerOf(r.LocalCustomerId);
            if (customer is null)
                return Fail(400, "Cari bulunamadı.");
            var row = new CollectionRow
            {
                CloudPaymentId = Guid.NewGuid(), LocalCollectionId = r.LocalCollectionId, CariId = customer.Id, CustomerName = customer.CariAdi,
                Amount = r.Amount, PaymentType = r.PaymentType ?? "Cash", BelgeNo = $"TH{firm.Next():000000}", ChangedAt = DateTime.UtcNow,
                CollectedAt = DateTime.TryParse(r.CollectedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.UtcNow,
            };
            firm.Collections.Add(row);
            firm.Move(customer, "Tahsilat", row.BelgeNo, 0, row.Amount, "POS tahsilat", row.CloudPaymentId);
            return Results.Ok(new { success = true, cloudPaymentId = row.CloudPaymentId, cloudDocumentNo = row.BelgeNo });
        }));

        pos.MapGet("/support/tickets", (Firm firm) => firm.Lock(() => Results.Ok(new
        {
            success = true, items = firm.Tickets.OrderByDescending(t => t.UpdatedAt).Select(t => t.Summary()).ToList(),
        })));
        pos.MapPost("/support/tickets", (Firm firm, TicketPost r) => firm.Lock(() =>
        {
            if (string.IsNullOrWhiteSpace(r.Subject) || string.IsNullOrWhiteSpace(r.Description))
                return Fail(400, "Konu ve mesaj zorunludur.");
            var ticket = new Ticket
            {
                Id = Guid.NewGuid(), Subject = r.Subject.Trim(), Type = r.Type ?? "Other", Priority = r.Priority ?? "Normal",
                Description = r.Description.Trim(), CreatedAt = DateTime.UtcNow,
            };
            ticket.Add(ticket.Description, staff: false, null);
            firm.Tickets.Add(ticket);
            return Results.Ok(new { success = true, ticketId = ticket.Id });
        }));
        // Reading a thread marks the support team's messages read; this answer still shows which ones were new.
        pos.MapGet("/support/tickets/{id:guid}/messages", (Firm firm, Guid id) => firm.Lock(() =>
            firm.Tickets.FirstOrDefault(t => t.Id == id) is { } t ? Results.Ok(t.Thread()) : Fail(404, "Destek talebi bulunamadı.")));
        pos.MapPost("/support/tickets/{id:guid}/messages", (Firm firm, Guid id, MessagePost r) => firm.Lock(() =>
        {
            if (firm.Tickets.FirstOrDefault(t => t.Id == id) is not { } t)
                return Fail(404, "Destek talebi bulunamadı.");
            if (string.IsNullOrWhiteSpace(r.Message))
                return Fail(400, "Mesaj boş olamaz.");
            t.Add(r.Message.Trim(), staff: false, null);
            return Results.Ok(t.Thread());
        }));
        pos.MapGet("/support/unread-count", (Firm firm) => firm.Lock(() => Results.Ok(new
        {
            success = true, count = firm.Tickets.Sum(t => t.UnreadCount),
        })));

        var admin = app.MapGroup("/admin/firms");
        admin.MapPost("/", (FirmRequest r) =>
        {
            store.Upsert(r);
            return Results.Ok(new { success = true });
        });
        admin.MapGet("/{t:int}/{f:int}", (int t, int f) => store.Find(t, f) is { } firm
            ? Results.Ok(firm.Lock(() => JsonSerializer.SerializeToElement(firm, JsonSerializerOptions.Web)))
            : Results.NotFound());
        admin.MapPost("/{t:int}/{f:int}/products", async (int t, int f, AdminProduct r) =>
        {
            if (store.Find(t, f) is not { } firm)
                return Results.NotFound();
            var row = firm.Lock(() =>
            {
                var p = firm.Add(new ProductRow
                {
                    ProductName = r.ProductName, Barcode = r.Barcode, SalePrice = r.SalePrice, StockQuantity = r.StockQuantity, VatRate = r.VatRate,
                    Image = r.ImageBase64 is { } image ? Convert.FromBase64String(image) : null,
                });
                firm.Touch(p);
                return p;
            });
            await hub.Clients.Group(firm.Group).SendAsync("ProductsChanged", "product-created");
            return Results.Ok(new { productId = row.ProductId });
        });
        admin.MapDelete("/{t:int}/{f:int}/products/{id:guid}", async (int t, int f, Guid id) =>
        {
            if (store.Find(t, f) is not { } firm || !firm.Lock(() => firm.Products.TryGetValue(id, out var p) && firm.Touch(p, deleted: true)))
                return Results.NotFound();
            await hub.Clients.Group(firm.Group).SendAsync("ProductsChanged", "product-deleted");
            return Results.Ok(new { success = true });
        });
        admin.MapPost("/{t:int}/{f:int}/customers", async (int t, int f, AdminCustomer r) =>
        {
            if (store.Find(t, f) is not { } firm)
                return Results.NotFound();
            var row = firm.Lock(() =>
            {
                var c = new CustomerRow { Id = Guid.NewGuid(), CariAdi = r.CariAdi, Telefon = r.Telefon };
                firm.Customers[c.Id] = c;
                c.CariKodu = r.CariKodu ?? $"C{firm.Customers.Count:00000}";
                if (r.OpeningBalance != 0)
                    firm.Move(c, "AcilisBakiyesi", c.CariKodu, Math.Max(r.OpeningBalance, 0), Math.Max(-r.OpeningBalance, 0), "Açılış bakiyesi");
                return c;
            });
            await hub.Clients.Group(firm.Group).SendAsync("CustomersChanged", "customer-created");
            return Results.Ok(new { cariId = row.Id });
        });
        admin.MapPost("/{t:int}/{f:int}/personnel", async (int t, int f, AdminPersonnel r) =>
        {
            if (store.Find(t, f) is not { } firm)
                return Results.NotFound();
            firm.Lock(() =>
            {
                firm.Personnel.RemoveAll(p => p.KullaniciAdi == r.KullaniciAdi);
                firm.Personnel.Add(new PersonnelRow
                {
                    KullaniciId = firm.Next(), KullaniciAdi = r.KullaniciAdi, AdSoyad = r.AdSoyad, Rol = r.Rol ?? "Kasiyer", EmployeeId = Guid.NewGuid(),
                    PosPinHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(r.Pin.Trim()))), UpdatedAt = DateTime.UtcNow,
                });
            });
            await hub.Clients.Group(firm.Group).SendAsync("PersonnelChanged", "personnel-saved");
            return Results.Ok(new { success = true });
        });
        admin.MapPut("/{t:int}/{f:int}/quick-menu", async (int t, int f, AdminQuickMenu r) =>
        {
            if (store.Find(t, f) is not { } firm)
                return Results.NotFound();
            firm.Lock(() => firm.QuickMenu = new QuickMenu(true, r.Name, firm.QuickMenu.Revision + 1,
                r.Groups.Select((g, i) => new QuickMenuGroup(Guid.NewGuid(), g.Name, i + 1, g.ProductIds)).ToList(), DateTime.UtcNow));
            await hub.Clients.Group(firm.Group).SendAsync("QuickMenuChanged", "quick-menu-saved");
            return Results.Ok(new { success = true });
        });
        admin.MapPost("/{t:int}/{f:int}/tickets/{id:guid}/replies", (int t, int f, Guid id, AdminReply r) =>
            store.Find(t, f) is { } firm && firm.Lock(() => firm.Tickets.FirstOrDefault(x => x.Id == id)) is { } ticket
                ? Results.Ok(firm.Lock(() => ticket.Add(r.Message, staff: true, r.SenderName ?? "Destek Ekibi")))
                : Results.NotFound());
        return app;
    }

    /// <summary>A time cursor; unreadable values and years before 2001 mean "from the start".</summary>
    static DateTime? Since(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) && d.Year >= 2001
            ? d
            : null;

    static string Device(HttpRequest request) => request.Headers["X-Device-Code"].ToString();

    static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

    static IResult Fail(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);

    /// <summary>Writes from a device need the firm's work permit.</summary>
    static IResult? Denied(Firm firm) => firm.WorkPermit ? null : Fail(403, "Cihazın çalışma izni yok.");
}

/// <summary>The catalogue hub: a connection joins its firm's group and only listens.</summary>
public sealed class PosCatalogHub : Hub
{
    Firm Firm => (Firm)Context.GetHttpContext()!.Items[nameof(Firm)]!;

    public override Task OnConnectedAsync()
    {
        Interlocked.Increment(ref Firm.Connections);
        return Groups.AddToGroupAsync(Context.ConnectionId, Firm.Group);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        Interlocked.Decrement(ref Firm.Connections);
        return Task.CompletedTask;
    }
}

public sealed class CloudStore
{
    /// <summary>
    /// Firms and everything kept for them live only in this dictionary and are lost when the
    /// process stops, unlike the real back office, which keeps them.
    /// </summary>
    readonly ConcurrentDictionary<(int, int), Firm> _firms = new();
    readonly byte[] _permitKey = RandomNumberGenerator.GetBytes(32);

    public Firm? Find(int tenantId, int firmaId) => _firms.GetValueOrDefault((tenantId, firmaId));

    /// <summary>Adds a firm or changes its key, name, active flag and work permit.</summary>
    public Firm Upsert(FirmRequest r)
    {
        var firm = _firms.GetOrAdd((r.TenantId, r.FirmaId), _ => new Firm(r.TenantId, r.FirmaId));
        firm.Lock(() =>
        {
            firm.ApiKey = r.ApiKey;
            firm.Name = r.Name ?? firm.Name;
            firm.IsActive = r.IsActive ?? firm.IsActive;
            firm.WorkPermit = r.WorkPermit ?? firm.WorkPermit;
        });
        return firm;
    }

    public (Firm? Firm, int Status, string Message) Authorize(IHeaderDictionary headers)
    {
        var key = headers["X-Api-Key"].ToString();
        if (key.Length == 0 || !int.TryParse(headers["X-Tenant-Id"], out var tenantId) || !int.TryParse(headers["X-Firma-Id"], out var firmaId))
            return (null, 401, "Kimlik başlıkları eksik (X-Api-Key, X-Tenant-Id, X-Firma-Id).");
        if (Find(tenantId, firmaId) is not { } firm)
            return (null, 404, "Firma bulunamadı.");
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(firm.ApiKey))
            ? (firm, 200, "")
            : (null, 401, "Geçersiz API anahtarı.");
    }

    /// <summary>A signed permit for a day; a firm without a permit gets a refusal.</summary>
    public IResult Permit(Firm firm, PermitRequest r)
    {
        var now = DateTime.UtcNow;
        var data = new PermitData($"WP-{firm.TenantId}-{firm.FirmaId}", Guid.NewGuid().ToString("N"), firm.TenantId.ToString(CultureInfo.InvariantCulture),
            firm.FirmaId.ToString(CultureInfo.InvariantCulture), r.DeviceCode ?? "", now, now, now.AddDays(1), firm.WorkPermit, firm.WorkPermit);
        var payload = JsonSerializer.Serialize(data, JsonSerializerOptions.Web);
        data = data with { Payload = payload, Signature = Convert.ToBase64String(HMACSHA256.HashData(_permitKey, Encoding.UTF8.GetBytes(payload))) };
        return Results.Ok(new { success = firm.WorkPermit, message = firm.WorkPermit ? "Çalışma izni geçerli." : "Cihazın çalışma izni yok.", data });
    }
}

public sealed class Firm(int tenantId, int firmaId)
{
    readonly object _gate = new();
    long _version;
    int _counter;
    public int Connections;

    public int TenantId => tenantId;
    public int FirmaId => firmaId;
    [System.Text.Json.Serialization.JsonIgnore] public string ApiKey { get; set; } = "";
    public string Name { get; set; } = $"Firma {firmaId}";
    public bool IsActive { get; set; } = true;
    public bool WorkPermit { get; set; } = true;
    public long Version => _version;
    public Dictionary<Guid, CategoryRow> Categories { get; } = [];
    public Dictionary<Guid, ProductRow> Products { get; } = [];
    public Dictionary<Guid, CustomerRow> Customers { get; } = [];
    public List<SaleRow> Sales { get; } = [];
    public Dictionary<string, Guid> Returns { get; } = [];
    public List<CollectionRow> Collections { get; } = [];
    public List<MovementRow> Movements { get; } = [];
    public List<PersonnelRow> Personnel { get; } = [];
    public QuickMenu QuickMenu { get; set; } = new(false, null, 0, [], null);
    public List<Ticket> Tickets { get; } = [];
    internal string Group => $"{tenantId}/{firmaId}";

    /// <summary>The firm the auth middleware found for this request.</summary>
    public static ValueTask<Firm?> BindAsync(HttpContext ctx) => ValueTask.FromResult(ctx.Items[nameof(Firm)] as Firm);

    public T Lock<T>(Func<T> work)
    {
        lock (_gate) return work();
    }

    public void Lock(Action work)
    {
        lock (_gate) work();
    }

    internal int Next() => ++_counter;

    internal ProductRow Add(ProductRow p)
    {
        p.ProductId = Guid.NewGuid();
        return Products[p.ProductId] = p;
    }

    /// <summary>Stamps a change with the next version; a deleted product keeps its row as a tombstone.</summary>
    internal bool Touch(ProductRow p, bool deleted = false)
    {
        p.IsDeleted |= deleted;
        p.Version = ++_version;
        p.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    internal CustomerRow? CustomerOf(string? localCustomerId) =>
        string.IsNullOrWhiteSpace(localCustomerId) ? null : Customers.Values.FirstOrDefault(c => c.LocalCustomerId == localCustomerId);

    /// <summary>A device's sale or return moves the stock, and the figure that device holds moves with it.</summary>
    internal void MoveStock(IEnumerable<FeedLine> lines, int sign, string device)
    {
        foreach (var line in lines)
        {
            if (line.ProductId is { } id && Products.TryGetValue(id, out var p))
            {
                p.StockQuantity += sign * line.Quantity;
                if (p.DeviceStock.ContainsKey(device))
                    p.DeviceStock[device] += sign * line.Quantity;
                Touch(p);
            }
        }
    }

    /// <summary>
    /// An upsert reports the device's whole stock figure, which already holds its sales and returns of that push; those
    /// come after it as sales and returns of their own. So when the push is over, at the device's next catalogue read,
    /// only the rest is added: the reported figure less the one the device held, that is its stock movements.
    /// </summary>
    internal void ApplyReportedStock(string device)
    {
        foreach (var p in Products.Values)
        {
            if (!p.ReportedStock.Remove(device, out var reported))
                continue;
            var change = reported - p.DeviceStock[device];
            p.DeviceStock[device] = reported;
            if (change != 0)
            {
                p.StockQuantity += change;
                Touch(p);
            }
        }
    }

    internal void Move(CustomerRow c, string type, string? documentNo, decimal debit, decimal credit, string? description, Guid? id = null)
    {
        c.ResolvedBalance += debit - credit;
        Movements.Add(new MovementRow
        {
            Id = id ?? Guid.NewGuid(), CariId = c.Id, DocumentNo = documentNo, Debit = debit, Credit = credit, Balance = c.ResolvedBalance,
            CreatedAt = DateTime.UtcNow, Date = DateTime.Now, MovementType = type, Description = description,
        });
    }
}

public sealed class CategoryRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class ProductRow
{
    public Guid ProductId { get; set; }
    public string? LocalProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public Guid? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public decimal SalePrice { get; set; }
    public decimal SalePrice2 { get; set; }
    public decimal SalePrice3 { get; set; }
    public decimal VatRate { get; set; }
    public decimal StockQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsScaleProduct { get; set; }
    public bool AutoScaleEnabled { get; set; }
    public string? UnitName { get; set; }
    public bool HasImage => Image is not null;
    public bool IsDeleted { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<AltBarcode> AlternativeBarcodes { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public long Version { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public byte[]? Image { get; set; }
    /// <summary>Per device, the stock figure it holds as far as the cloud knows, and its reported figure not yet applied.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public Dictionary<string, decimal> DeviceStock { get; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public Dictionary<string, decimal> ReportedStock { get; } = [];
}

public sealed class CustomerRow
{
    public Guid Id { get; set; }
    public string? LocalCustomerId { get; set; }
    public string CariAdi { get; set; } = "";
    public string? CariKodu { get; set; }
    public string? Telefon { get; set; }
    public string? Email { get; set; }
    public string? Adres { get; set; }
    public bool Durum { get; set; } = true;
    public decimal ResolvedBalance { get; set; }
}

public sealed class SaleRow
{
    public Guid CloudSaleId { get; set; }
    public string LocalSaleId { get; set; } = "";
    public string CloudDocumentNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public decimal GrossTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal NetTotal { get; set; }
    public string PaymentType { get; set; } = "Cash";
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsReturn { get; set; }
    public string PosSource { get; set; } = "POS";
    public DateTime UpdatedAt { get; set; }
    public List<FeedLine> Lines { get; set; } = [];
}

public sealed class CollectionRow
{
    public Guid CloudPaymentId { get; set; }
    public string? LocalCollectionId { get; set; }
    public Guid CariId { get; set; }
    public string? CustomerName { get; set; }
    public decimal Amount { get; set; }
    public string PaymentType { get; set; } = "Cash";
    public DateTime CollectedAt { get; set; }
    public DateTime ChangedAt { get; set; }
    public string BelgeNo { get; set; } = "";
}

public sealed class MovementRow
{
    public Guid Id { get; set; }
    public Guid CariId { get; set; }
    public string? DocumentNo { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime Date { get; set; }
    public string MovementType { get; set; } = "";
    public string? Description { get; set; }
    public string Source { get; set; } = "Cloud";
}

public sealed class PersonnelRow
{
    public int KullaniciId { get; set; }
    public string KullaniciAdi { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string Rol { get; set; } = "";
    public Guid EmployeeId { get; set; }
    public List<string> Permissions { get; set; } = [];
    public bool AllowDesktopLogin { get; set; } = true;
    public string? PosPinHash { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class Ticket
{
    public Guid Id { get; set; }
    public string Subject { get; set; } = "";
    public string Type { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Status { get; set; } = "Open";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<TicketMessage> Messages { get; } = [];
    public int UnreadCount => Messages.Count(m => m.IsStaff && !m.IsRead);

    /// <summary>A reply from the support team leaves the ticket answered; one from the device opens it again.</summary>
    public TicketMessage Add(string message, bool staff, string? sender)
    {
        var m = new TicketMessage { Id = Guid.NewGuid(), Message = message, IsStaff = staff, SenderName = sender, CreatedAt = DateTime.UtcNow };
        Messages.Add(m);
        Status = staff ? "Answered" : "Open";
        UpdatedAt = m.CreatedAt;
        return m;
    }

    public object Summary() => new { Id, Subject, Status, UnreadCount, UpdatedAt };

    public object Thread()
    {
        var items = Messages.Select(m => new { m.Id, m.Message, m.IsStaff, m.SenderName, m.CreatedAt, m.IsRead }).ToList();
        Messages.ForEach(m => m.IsRead = true);
        return new { success = true, ticket = new { Id, Subject, Type, Priority, Status, Description, CreatedAt }, items };
    }
}

public sealed class TicketMessage
{
    public Guid Id { get; set; }
    public string Message { get; set; } = "";
    public bool IsStaff { get; set; }
    public string? SenderName { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsRead { get; set; }
}

public sealed record AltBarcode(string Barcode, decimal Multiplier = 1, string? UnitName = null);
public sealed record FeedLine(Guid? ProductId, string? ProductName, decimal Quantity, decimal UnitPrice, decimal LineTotal, decimal? VatRate);
public sealed record QuickMenuGroup(Guid Id, string Name, int Sort, List<Guid> ProductIds);
public sealed record QuickMenu(bool Exists, string? Name, long Revision, List<QuickMenuGroup> Groups, DateTime? UpdatedAt);

public sealed record FirmRequest(int TenantId, int FirmaId, string ApiKey, string? Name = null, bool? IsActive = null, bool? WorkPermit = null);
public sealed record PermitData(string LicenseId, string Nonce, string TenantId, string FirmaId, string DeviceCode, DateTime ServerUtc,
    DateTime IssuedAtUtc, DateTime ValidUntilUtc, bool Active, bool Ok, string Payload = "", string Signature = "");
public sealed record PermitRequest(string? TenantId, string? FirmaId, string? DeviceCode);
public sealed record CategoryItem(Guid? CategoryId, string? LocalCategoryId, string Name, bool IsActive);
public sealed record CategoryUpsert(List<CategoryItem> Categories);
public sealed record ProductItem(Guid? ProductId, string? LocalProductId, string ProductName, string? Barcode, decimal SalePrice, decimal? SalePrice2,
    decimal? SalePrice3, decimal StockQuantity, decimal VatRate, bool IsScaleProduct, bool AutoScaleEnabled, bool IsActive, bool IsDeleted,
    Guid? CategoryId, string? UnitName, List<AltBarcode>? AlternativeBarcodes);
public sealed record ProductUpsert(List<ProductItem> Products);
public sealed record CustomerPost(string? LocalCustomerId, Guid? CloudCariId, string? CariKodu, string? FullName, string? Phone, string? Email, string? Address, bool IsActive);
public sealed record SaleLine(Guid? ProductId, string? ProductName, decimal Quantity, decimal UnitPrice, decimal LineTotal, decimal VatRate);
public sealed record SalePost(string? LocalSaleId, string? SaleDate, Guid? CustomerId, string? CustomerName, string? LocalCustomerId,
    decimal GrossTotal, decimal DiscountTotal, decimal NetTotal, string? PaymentType, List<SaleLine>? Lines);
public sealed record ReturnPost(string? LocalReturnId, string? OriginalLocalSaleId, Guid? CloudSaleId, string? Reason);
public sealed record CollectionPost(string? LocalCollectionId, string? LocalCustomerId, Guid? CloudCariId, decimal Amount, string? PaymentType, string? CollectedAt);
public sealed record TicketPost(string? Subject, string? Type, string? Priority, string? Description);
public sealed record MessagePost(string? Message);
public sealed record AdminProduct(string ProductName, string? Barcode, decimal SalePrice, decimal StockQuantity, decimal VatRate = 20, string? ImageBase64 = null);
public sealed record AdminCustomer(string CariAdi, string? CariKodu = null, string? Telefon = null, decimal OpeningBalance = 0);
public sealed record AdminPersonnel(string KullaniciAdi, string AdSoyad, string Pin, string? Rol = null);
public sealed record AdminQuickMenuGroup(string Name, List<Guid> ProductIds);
public sealed record AdminQuickMenu(string Name, List<AdminQuickMenuGroup> Groups);
public sealed record AdminReply(string Message, string? SenderName = null);
