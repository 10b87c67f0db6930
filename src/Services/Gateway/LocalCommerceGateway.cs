/*
 * Serves device requests for products, product groups, stock, customers, customer accounts, sales
 * and a sync summary from the Entity Framework context, answering each with a status code and a
 * JSON body. ExecuteAsync is the single entry point: it makes sure the idempotency table exists,
 * then sends POST and PUT through WriteAsync and everything else straight to DispatchAsync.
 * DispatchAsync splits the path, parses the query string and hands off to one handler per area,
 * and list handlers share TryPage, Changed and Page for paging and change filtering. For a write
 * with a key, WriteAsync wraps the handler and the stored response in one database transaction, so
 * a repeated key replays the first answer and does not run the handler again.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Services.Gateway;

/// <summary>
/// Stateless apart from the injected context, so its lifetime and thread use follow the context it
/// is given.
/// </summary>
public sealed class LocalCommerceGateway
{
    private readonly PelvaZaDbContext _db;

    public LocalCommerceGateway(PelvaZaDbContext db)
    {
        _db = db;
    }

    public async Task<DeviceResponse> ExecuteAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        // The CREATE TABLE IF NOT EXISTS runs on every call, so WriteAsync can always read and
        // insert idempotency rows without a separate setup step.
        await EnsureTableAsync(cancellationToken);
        // IsWrite is false for a null method, so such a request falls to DispatchAsync, which
        // upper-cases the method for matching.
        var response = IsWrite(request.Method)
            ? await WriteAsync(request, cancellationToken)
            : await DispatchAsync(request, cancellationToken);
        // Set after either branch, so replayed, failed and fresh responses all carry the current
        // request's correlation id rather than a stored one.
        response.CorrelationId = request.CorrelationId;
        // Handlers that return no body, or only whitespace, still give the device valid JSON.
        if (string.IsNullOrWhiteSpace(response.Body)) response.Body = "{}";
        return response;
    }

    private async Task<DeviceResponse> WriteAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        // A whitespace-only key trims to empty and is treated as no key at all.
        var key = request.IdempotencyKey?.Trim();
        if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(key))
            return DeviceResponse.Fail(400, "idempotency_required", "Yazma isteklerinde Idempotency-Key zorunludur.");
        if (!string.IsNullOrEmpty(key) && key.Length > 128)
            return DeviceResponse.Fail(400, "validation_error", "Idempotency-Key en fazla 128 karakter olabilir.");
        if (string.IsNullOrEmpty(key)) return await DispatchAsync(request, cancellationToken);

        // The hash covers method, path, query and body, so reusing a key with any of these changed
        // is a conflict, not a replay.
        var hash = Fingerprint(request);
        // Opened before the lookup so the read, the handler's SaveChangesAsync calls and the
        // insert below all share one transaction; any return before the commit disposes it
        // uncommitted, which rolls it back.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        // An earlier answer stored under this key is looked up inside the transaction just opened.
        var stored = await ReadIdempotencyAsync(key, cancellationToken);
        if (stored is not null)
        {
            // Same key, different fingerprint: the stored answer is not revealed and nothing is
            // written.
            if (!string.Equals(stored.Value.Hash, hash, StringComparison.Ordinal))
                return DeviceResponse.Fail(409, "conflict", "Bu Idempotency-Key farklı bir işlem için kullanılmış.");
            // A replay returns the stored status and body unchanged, including stored 4xx answers,
            // because only 5xx results are kept out of the table.
            return new DeviceResponse { StatusCode = stored.Value.Status, Body = stored.Value.Body };
        }

        var result = await DispatchAsync(request, cancellationToken);
        // Returning here leaves the transaction uncommitted, so a 5xx answer is not stored and any
        // handler changes are rolled back, letting the same key be retried.
        if (result.StatusCode >= 500) return result;
        // Records the key, "METHOD /path", hash, status and body, with an ISO 8601 round-trip UTC
        // timestamp stored as text; the Key primary key allows one row per key.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO "GatewayIdempotency" ("Key", "Operation", "BodyHash", "StatusCode", "Body", "CreatedAt")
            VALUES ({key}, {request.Method + " " + request.Path}, {hash}, {result.StatusCode}, {result.Body}, {DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)});
            """,
            cancellationToken);
        // Committing makes the handler's changes and the stored answer durable together, so a
        // replay never points at changes that were rolled back.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    private async Task<DeviceResponse> DispatchAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        // Split drops anything after '?' and empty segments, so "/api/v1/products/7" becomes
        // ["api","v1","products","7"]; handlers later test parts.Length and parts[3] on this
        // array.
        var parts = Split(request.Path);
        // Both prefix segments and an area are required; "/api/v1" alone is a 404.
        if (parts.Length < 3 || !parts[0].Equals("api", StringComparison.OrdinalIgnoreCase) || !parts[1].Equals("v1", StringComparison.OrdinalIgnoreCase))
            return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
        var query = ParseQuery(request.Query);
        // The area and method are normalised here, so the handlers compare against exact
        // upper-case strings such as "GET".
        var area = parts[2].ToLowerInvariant();
        var method = request.Method.ToUpperInvariant();
        return area switch
        {
            "products" => await ProductsAsync(method, parts, query, request.Body, cancellationToken),
            "product-groups" => await GroupsAsync(method, parts, query, request.Body, cancellationToken),
            "stocks" => await StocksAsync(method, parts, query, request.Body, cancellationToken),
            "customers" => await CustomersAsync(method, parts, query, request.Body, cancellationToken),
            "accounts" => await AccountsAsync(method, parts, query, cancellationToken),
            "sales" => await SalesAsync(method, parts, query, cancellationToken),
            "sync" => await SyncAsync(query, cancellationToken),
            _ => DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.")
        };
    }

    private async Task<DeviceResponse> ProductsAsync(string method, string[] parts, Dictionary<string, string> query, string? body, CancellationToken cancellationToken)
    {
        // Routes are tested in order: list, barcode lookup, id lookup, create, update; "barcode"
        // is checked before int.TryParse so it is never read as an id.
        if (method == "GET" && parts.Length == 3)
            return await ListProductsAsync(query, cancellationToken);
        if (method == "GET" && parts.Length == 5 && parts[3].Equals("barcode", StringComparison.OrdinalIgnoreCase))
            return await ProductByBarcodeAsync(Uri.UnescapeDataString(parts[4]), cancellationToken);
        if (method == "GET" && parts.Length == 4 && int.TryParse(parts[3], out var id))
            return await ProductByIdAsync(id, cancellationToken);
        if (method == "POST" && parts.Length == 3)
            return await SaveProductAsync(null, body, cancellationToken);
        if (method == "PUT" && parts.Length == 4 && int.TryParse(parts[3], out var updateId))
            return await SaveProductAsync(updateId, body, cancellationToken);
        return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
    }

    private async Task<DeviceResponse> ListProductsAsync(Dictionary<string, string> query, CancellationToken cancellationToken)
    {
        // On failure TryPage has already built the 400 response, which is returned as is.
        if (!TryPage(query, out var page, out var pageSize, out var since, out var error)) return error!;
        // Include loads the group so MapProduct can fill GroupName; the since filter comes from
        // Changed.
        var source = Changed(_db.Products.AsNoTracking().Include(item => item.Group), since);
        // The total is counted on the filtered query before paging, so it reflects every match,
        // not just this page.
        var total = await source.CountAsync(cancellationToken);
        // The Id tiebreaker keeps the order stable between pages when names repeat. Example: page
        // 3 with pageSize 50 skips 100 rows and takes rows 101 to 150.
        var items = await source.OrderBy(item => item.Name).ThenBy(item => item.Id)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
        return DeviceResponse.Json(200, Page(page, pageSize, total, items.Select(MapProduct).ToList()));
    }

    private async Task<DeviceResponse> ProductByIdAsync(int id, CancellationToken cancellationToken)
    {
        var product = await _db.Products.AsNoTracking().Include(item => item.Group)
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        return product is null ? DeviceResponse.Fail(404, "not_found", "Ürün bulunamadı.") : DeviceResponse.Json(200, MapProduct(product));
    }

    private async Task<DeviceResponse> ProductByBarcodeAsync(string barcode, CancellationToken cancellationToken)
    {
        var product = await _db.Products.AsNoTracking().Include(item => item.Group)
            .FirstOrDefaultAsync(item => item.Barcode == barcode, cancellationToken);
        return product is null ? DeviceResponse.Fail(404, "not_found", "Barkod bulunamadı.") : DeviceResponse.Json(200, MapProduct(product));
    }

    private async Task<DeviceResponse> SaveProductAsync(int? id, string? body, CancellationToken cancellationToken)
    {
        // An empty body deserialises to null and fails the name check below with a 400.
        var input = Read<ProductWrite>(body);
        if (input is null || string.IsNullOrWhiteSpace(input.Name)) return DeviceResponse.Fail(400, "validation_error", "Ürün adı zorunludur.");
        var name = input.Name.Trim();
        if (name.Length > 200) return DeviceResponse.Fail(400, "validation_error", "Ürün adı en fazla 200 karakter olabilir.");
        // Over measures trimmed length, so these checks run before Clean; as a result Clean never
        // has to cut any of these fields.
        if (Over(input.Barcode, 50) || Over(input.ProductCode, 50) || Over(input.MeasureUnit, 10)) return DeviceResponse.Fail(400, "validation_error", "Barkod, ürün kodu veya ölçü birimi izin verilen uzunluğu aşıyor.");
        if (Over(input.Description, 500) || Over(input.Origin, 80)) return DeviceResponse.Fail(400, "validation_error", "Açıklama veya menşei izin verilen uzunluğu aşıyor.");
        var barcode = Clean(input.Barcode, 50);
        var productCode = Clean(input.ProductCode, 50);
        var description = Clean(input.Description, 500);
        var origin = Clean(input.Origin, 80);
        var measureUnit = Clean(input.MeasureUnit, 10);
        // A missing or blank unit defaults to "Adet".
        var unit = string.IsNullOrWhiteSpace(input.Unit) ? "Adet" : input.Unit.Trim();
        if (unit.Length > 20) return DeviceResponse.Fail(400, "validation_error", "Birim en fazla 20 karakter olabilir.");
        // MeasureUnits.Contains uses default string equality, so the unit must match a listed
        // value exactly, including case.
        if (measureUnit is not null && !MeasureUnits.Contains(measureUnit)) return DeviceResponse.Fail(400, "validation_error", "Ölçü birimi GR, KG, ML, LT veya Adet olmalıdır.");
        // The group id is only checked when supplied; null leaves the product ungrouped.
        if (input.ProductGroupId.HasValue && !await _db.ProductGroups.AnyAsync(item => item.Id == input.ProductGroupId, cancellationToken))
            return DeviceResponse.Fail(400, "validation_error", "Ürün grubu bulunamadı.");
        // On create id ?? 0 makes the comparison against Id 0; on update the product's own row is
        // excluded, so keeping its current barcode is not a conflict.
        if (barcode is not null && await _db.Products.AnyAsync(item => item.Barcode == barcode && item.Id != (id ?? 0), cancellationToken))
            return DeviceResponse.Fail(409, "conflict", "Bu barkod başka bir üründe kayıtlı.");
        if (productCode is not null && await _db.Products.AnyAsync(item => item.ProductCode == productCode && item.Id != (id ?? 0), cancellationToken))
            return DeviceResponse.Fail(409, "conflict", "Bu ürün kodu başka bir üründe kayıtlı.");
        Product product;
        if (id is null)
        {
            product = new Product { CreatedAt = DateTime.UtcNow, PriceChangedAt = DateTime.Now };
            _db.Products.Add(product);
        }
        else
        {
            // Loaded with tracking, since AsNoTracking is not used here, so the assignments below
            // are saved by SaveChangesAsync.
            var existing = await _db.Products.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
            if (existing is null) return DeviceResponse.Fail(404, "not_found", "Ürün bulunamadı.");
            product = existing;
            var priceChanged = product.SalePrice != input.SalePrice;
            product.UpdatedAt = DateTime.UtcNow;
            if (priceChanged) product.PriceChangedAt = DateTime.Now;
        }
        product.Barcode = barcode;
        product.ProductCode = productCode;
        product.Name = name;
        product.Description = description;
        product.Origin = origin;
        product.ProductGroupId = input.ProductGroupId;
        product.Unit = unit;
        product.SalePrice = input.SalePrice;
        product.PurchasePrice = input.PurchasePrice;
        product.VatRate = input.VatRate;
        // The stock quantity is replaced outright by the client's value, unlike the adjustments
        // route, which adds a delta.
        product.StockQuantity = input.StockQuantity;
        // Only a positive NetQuantity is kept; zero, negative or missing values are stored as
        // null.
        product.NetQuantity = input.NetQuantity is > 0 ? input.NetQuantity : null;
        product.MeasureUnit = measureUnit;
        product.IsWeighted = input.IsWeighted;
        product.IsAutoWeighing = input.IsAutoWeighing;
        product.IsActive = input.IsActive;
        product.ShowInQuickMenu = input.ShowInQuickMenu;
        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception.ToString().Contains("IX_Products_Barcode", StringComparison.Ordinal))
        {
            return DeviceResponse.Fail(409, "conflict", "Bu barkod başka bir üründe kayıtlı.");
        }
        // Re-read by id so the response includes the group name via Include; the id is set by
        // SaveChangesAsync for a new product. Only the status is replaced, 201 for create and 200
        // for update.
        var response = await ProductByIdAsync(product.Id, cancellationToken);
        response.StatusCode = id is null ? 201 : 200;
        return response;
    }

    private async Task<DeviceResponse> GroupsAsync(string method, string[] parts, Dictionary<string, string> query, string? body, CancellationToken cancellationToken)
    {
        // Only the list route takes GET; any other GET falls to the method check below and gets a
        // 404.
        if (method == "GET" && parts.Length == 3)
        {
            if (!TryPage(query, out var page, out var pageSize, out var since, out var error)) return error!;
            var source = Changed(_db.ProductGroups.AsNoTracking(), since);
            var total = await source.CountAsync(cancellationToken);
            // Ordered by SortOrder and then Name, with no Id tiebreaker.
            var items = await source.OrderBy(item => item.SortOrder).ThenBy(item => item.Name).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return DeviceResponse.Json(200, Page(page, pageSize, total, items.Select(MapGroup).ToList()));
        }
        // The body is validated before the path shape is checked, so a POST or PUT to a wrong
        // group path with an invalid body gets a 400, not a 404.
        if (method is not "POST" and not "PUT") return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
        var input = Read<GroupWrite>(body);
        if (input is null || string.IsNullOrWhiteSpace(input.Name)) return DeviceResponse.Fail(400, "validation_error", "Grup adı zorunludur.");
        var name = input.Name.Trim();
        if (name.Length > 100) return DeviceResponse.Fail(400, "validation_error", "Grup adı en fazla 100 karakter olabilir.");
        var created = method == "POST";
        ProductGroup entity;
        if (created)
        {
            if (parts.Length != 3) return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
            entity = new ProductGroup { CreatedAt = DateTime.UtcNow };
            _db.ProductGroups.Add(entity);
        }
        else
        {
            if (parts.Length != 4 || !int.TryParse(parts[3], out var id)) return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
            var existing = await _db.ProductGroups.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
            if (existing is null) return DeviceResponse.Fail(404, "not_found", "Ürün grubu bulunamadı.");
            entity = existing;
            // Only an update sets UpdatedAt, which Changed then prefers over CreatedAt for since
            // filtering.
            entity.UpdatedAt = DateTime.UtcNow;
        }
        entity.Name = name;
        entity.SortOrder = input.SortOrder;
        entity.IsActive = input.IsActive;
        entity.ShowInQuickMenu = input.ShowInQuickMenu;
        await _db.SaveChangesAsync(cancellationToken);
        // Mapped from the tracked entity after saving, so the id assigned by the database is
        // included.
        return DeviceResponse.Json(created ? 201 : 200, MapGroup(entity));
    }

    private async Task<DeviceResponse> StocksAsync(string method, string[] parts, Dictionary<string, string> query, string? body, CancellationToken cancellationToken)
    {
        if (method == "GET" && parts.Length == 3)
        {
            if (!TryPage(query, out var page, out var pageSize, out var since, out var error)) return error!;
            var source = Changed(_db.Products.AsNoTracking(), since);
            var total = await source.CountAsync(cancellationToken);
            // Ordered by name only; rows with equal names have no tiebreaker between pages.
            var items = await source.OrderBy(item => item.Name).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return DeviceResponse.Json(200, Page(page, pageSize, total, items.Select(MapStock).ToList()));
        }
        if (method == "GET" && parts.Length == 4 && int.TryParse(parts[3], out var productId))
        {
            var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(item => item.Id == productId, cancellationToken);
            return product is null ? DeviceResponse.Fail(404, "not_found", "Ürün bulunamadı.") : DeviceResponse.Json(200, MapStock(product));
        }
        // Adjustments are POST /api/v1/stocks/adjustments and change the stored quantity by a
        // delta instead of replacing it.
        if (method == "POST" && parts.Length == 4 && parts[3].Equals("adjustments", StringComparison.OrdinalIgnoreCase))
        {
            var input = Read<StockWrite>(body);
            if (input is null || input.ProductId <= 0) return DeviceResponse.Fail(400, "validation_error", "Ürün seçilmelidir.");
            // A zero delta is rejected; negative deltas are allowed, and no lower bound on the
            // resulting stock is checked. Example: stock 10 with delta -4 becomes 6.
            if (input.QuantityDelta == 0) return DeviceResponse.Fail(400, "validation_error", "Stok değişimi sıfır olamaz.");
            // The reason is cleaned only to echo it in the response; this method does not store it
            // on any entity.
            var reason = Clean(input.Reason, 200);
            // The length test uses the untrimmed input, so a reason over 200 characters is
            // rejected before the truncated copy is ever returned.
            if (input.Reason is not null && input.Reason.Trim().Length > 200) return DeviceResponse.Fail(400, "validation_error", "Açıklama en fazla 200 karakter olabilir.");
            var product = await _db.Products.FirstOrDefaultAsync(item => item.Id == input.ProductId, cancellationToken);
            if (product is null) return DeviceResponse.Fail(404, "not_found", "Ürün bulunamadı.");
            // Updating UpdatedAt with the quantity makes the product count as changed for
            // since-filtered lists and sync.
            product.StockQuantity += input.QuantityDelta;
            product.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);
            return DeviceResponse.Json(200, new { ProductId = product.Id, QuantityDelta = input.QuantityDelta, StockQuantity = product.StockQuantity, Reason = reason });
        }
        return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
    }

    private async Task<DeviceResponse> CustomersAsync(string method, string[] parts, Dictionary<string, string> query, string? body, CancellationToken cancellationToken)
    {
        if (method == "GET" && parts.Length == 3)
        {
            if (!TryPage(query, out var page, out var pageSize, out var since, out var error)) return error!;
            var source = Changed(_db.Customers.AsNoTracking(), since);
            var total = await source.CountAsync(cancellationToken);
            var items = await source.OrderBy(item => item.Name).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return DeviceResponse.Json(200, Page(page, pageSize, total, items.Select(MapCustomer).ToList()));
        }
        if (method == "GET" && parts.Length == 4 && int.TryParse(parts[3], out var id))
        {
            var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
            return customer is null ? DeviceResponse.Fail(404, "not_found", "Müşteri bulunamadı.") : DeviceResponse.Json(200, MapCustomer(customer));
        }
        if (method is not "POST" and not "PUT") return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
        var input = Read<CustomerWrite>(body);
        // ValidateCustomer returns a 400 for null input, so the fallback after ?? does not run;
        // the null test lets the compiler treat input as non-null below.
        var error2 = ValidateCustomer(input);
        if (error2 is not null || input is null) return error2 ?? DeviceResponse.Fail(400, "validation_error", "Müşteri adı zorunludur.");
        var created = method == "POST";
        Customer entity;
        if (created)
        {
            if (parts.Length != 3) return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
            entity = new Customer { CreatedAt = DateTime.UtcNow };
            _db.Customers.Add(entity);
        }
        else
        {
            if (parts.Length != 4 || !int.TryParse(parts[3], out var updateId)) return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
            var existing = await _db.Customers.FirstOrDefaultAsync(item => item.Id == updateId, cancellationToken);
            if (existing is null) return DeviceResponse.Fail(404, "not_found", "Müşteri bulunamadı.");
            entity = existing;
            entity.UpdatedAt = DateTime.UtcNow;
        }
        // The name is known to be non-blank because ValidateCustomer passed.
        entity.Name = input.Name!.Trim();
        // Length limits were already checked by ValidateCustomer, so Clean here only trims and
        // turns blank values into null.
        entity.Phone = Clean(input.Phone, 50);
        entity.Email = Clean(input.Email, 100);
        entity.Address = Clean(input.Address, 500);
        entity.TaxOffice = Clean(input.TaxOffice, 50);
        entity.TaxNumber = Clean(input.TaxNumber, 50);
        entity.CreditLimit = input.CreditLimit;
        // The balance is set directly from the request; no change is made through sales here.
        entity.CurrentBalance = input.CurrentBalance;
        entity.IsActive = input.IsActive;
        await _db.SaveChangesAsync(cancellationToken);
        return DeviceResponse.Json(created ? 201 : 200, MapCustomer(entity));
    }

    private async Task<DeviceResponse> AccountsAsync(string method, string[] parts, Dictionary<string, string> query, CancellationToken cancellationToken)
    {
        // Accepts /api/v1/accounts/{customerId} and /api/v1/accounts/{customerId}/movements, GET
        // only.
        if (method != "GET" || parts.Length < 4 || !int.TryParse(parts[3], out var customerId))
            return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
        var customer = await _db.Customers.AsNoTracking().FirstOrDefaultAsync(item => item.Id == customerId, cancellationToken);
        if (customer is null) return DeviceResponse.Fail(404, "not_found", "Müşteri bulunamadı.");
        // RemainingLimit is shown only when a limit exists. Example: limit 1000 and balance 250
        // give 750; a limit of 0 gives null.
        if (parts.Length == 4)
            return DeviceResponse.Json(200, new { CustomerId = customer.Id, customer.Name, CreditLimit = customer.CreditLimit, CurrentBalance = customer.CurrentBalance, RemainingLimit = customer.CreditLimit > 0 ? customer.CreditLimit - customer.CurrentBalance : (decimal?)null });
        if (parts.Length == 5 && parts[4].Equals("movements", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryPage(query, out var page, out var pageSize, out var since, out var error)) return error!;
            // Movements are only the customer's sales paid on credit account; since filters on the
            // sale date, not on CreatedAt or UpdatedAt.
            var sales = _db.Sales.AsNoTracking().Where(item => item.CustomerId == customerId && item.PaymentMethod == PaymentMethod.CreditAccount);
            if (since.HasValue) sales = sales.Where(item => item.Date >= since);
            var total = await sales.CountAsync(cancellationToken);
            // Newest first, with Id breaking ties between sales at the same time.
            var items = await sales.OrderByDescending(item => item.Date).ThenByDescending(item => item.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return DeviceResponse.Json(200, Page(page, pageSize, total, items.Select(item => new { SaleId = item.Id, item.Date, Type = "Veresiye", item.TotalAmount, item.Id, Description = "Veresiye satış #" + item.Id.ToString(CultureInfo.InvariantCulture) }).ToList()));
        }
        return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
    }

    private async Task<DeviceResponse> SalesAsync(string method, string[] parts, Dictionary<string, string> query, CancellationToken cancellationToken)
    {
        // Sales are read-only through this gateway; any non-GET method is a 404.
        if (method != "GET") return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
        if (parts.Length == 3)
        {
            if (!TryPage(query, out var page, out var pageSize, out var since, out var error)) return error!;
            var source = _db.Sales.AsNoTracking().Include(item => item.Customer).AsQueryable();
            if (since.HasValue) source = source.Where(item => item.Date >= since);
            var total = await source.CountAsync(cancellationToken);
            var items = await source.OrderByDescending(item => item.Date).ThenByDescending(item => item.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);
            return DeviceResponse.Json(200, Page(page, pageSize, total, items.Select(MapSale).ToList()));
        }
        if (parts.Length == 4 && int.TryParse(parts[3], out var id))
        {
            var sale = await _db.Sales.AsNoTracking().Include(item => item.Customer).FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
            return sale is null ? DeviceResponse.Fail(404, "not_found", "Satış bulunamadı.") : DeviceResponse.Json(200, MapSale(sale));
        }
        if (parts.Length == 5 && int.TryParse(parts[3], out var saleId) && parts[4].Equals("items", StringComparison.OrdinalIgnoreCase))
        {
            // Checking the sale first lets a missing sale give 404, while an existing sale with no
            // items gives an empty array.
            if (!await _db.Sales.AsNoTracking().AnyAsync(item => item.Id == saleId, cancellationToken)) return DeviceResponse.Fail(404, "not_found", "Satış bulunamadı.");
            // Items are returned in full, not paged, ordered by Id.
            var items = await _db.SaleItems.AsNoTracking().Where(item => item.SaleId == saleId).OrderBy(item => item.Id).ToListAsync(cancellationToken);
            return DeviceResponse.Json(200, items.Select(item => new { item.Id, item.ProductId, item.ProductName, item.Quantity, item.UnitPrice, item.TotalPrice }).ToList());
        }
        return DeviceResponse.Fail(404, "not_found", "İstenen işlem bulunamadı.");
    }

    private async Task<DeviceResponse> SyncAsync(Dictionary<string, string> query, CancellationToken cancellationToken)
    {
        // TryPage also validates page and pageSize, so bad values still give a 400 even though
        // only since is used here.
        if (!TryPage(query, out _, out _, out var since, out var error)) return error!;
        // ServerTime is the current UTC clock, read before counting, so callers can pass it back
        // as the next since value.
        var serverTime = DateTime.UtcNow;
        // Each count applies the same filter the matching list route uses, so the counts show how
        // many rows a since-based pull of each list would return.
        var products = await Changed(_db.Products.AsNoTracking(), since).CountAsync(cancellationToken);
        var groups = await Changed(_db.ProductGroups.AsNoTracking(), since).CountAsync(cancellationToken);
        var customers = await Changed(_db.Customers.AsNoTracking(), since).CountAsync(cancellationToken);
        // Sales have no CreatedAt/UpdatedAt filter in Changed; they are counted by their Date, as
        // in the sales list.
        var sales = await (since.HasValue ? _db.Sales.AsNoTracking().Where(item => item.Date >= since) : _db.Sales.AsNoTracking()).CountAsync(cancellationToken);
        return DeviceResponse.Json(200, new { ServerTime = serverTime, Products = products, Groups = groups, Customers = customers, Sales = sales });
    }

    /// <summary>
    /// Filters to rows changed at or after since: UpdatedAt when set, else CreatedAt. Example with
    /// since at 10:00: a row created at 09:00 and updated at 10:30 is kept, and a row created at
    /// 09:00 and never updated is dropped. Types other than the three listed pass through
    /// unfiltered.
    /// </summary>
    private static IQueryable<T> Changed<T>(IQueryable<T> source, DateTime? since) where T : class
    {
        if (!since.HasValue) return source;
        var value = since.Value;
        // The double cast through object lets the generic query use the Product properties and
        // still be returned as IQueryable<T>.
        if (typeof(T) == typeof(Product)) return (IQueryable<T>)(object)((IQueryable<Product>)(object)source).Where(item => item.UpdatedAt != null && item.UpdatedAt >= value || item.UpdatedAt == null && item.CreatedAt >= value);
        if (typeof(T) == typeof(ProductGroup)) return (IQueryable<T>)(object)((IQueryable<ProductGroup>)(object)source).Where(item => item.UpdatedAt != null && item.UpdatedAt >= value || item.UpdatedAt == null && item.CreatedAt >= value);
        if (typeof(T) == typeof(Customer)) return (IQueryable<T>)(object)((IQueryable<Customer>)(object)source).Where(item => item.UpdatedAt != null && item.UpdatedAt >= value || item.UpdatedAt == null && item.CreatedAt >= value);
        return source;
    }

    /// <summary>
    /// Idempotent: IF NOT EXISTS makes repeat calls do nothing once the table exists. Key is the
    /// primary key, so one row is kept per key.
    /// </summary>
    private async Task EnsureTableAsync(CancellationToken cancellationToken)
        => await _db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "GatewayIdempotency" (
                "Key" TEXT NOT NULL CONSTRAINT "PK_GatewayIdempotency" PRIMARY KEY,
                "Operation" TEXT NOT NULL,
                "BodyHash" TEXT NOT NULL,
                "StatusCode" INTEGER NOT NULL,
                "Body" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken);

    /// <summary>
    /// Uses raw ADO.NET against the context's own connection, returning null when the key has no
    /// row.
    /// </summary>
    private async Task<(string Hash, int Status, string Body)?> ReadIdempotencyAsync(string key, CancellationToken cancellationToken)
    {
        var connection = _db.Database.GetDbConnection();
        // The connection is opened only if it is closed; an open one is reused as is.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Enlists the command in the transaction WriteAsync opened; with no current transaction
        // the command runs without one.
        command.Transaction = _db.Database.CurrentTransaction?.GetDbTransaction();
        // The key is passed as a parameter, not built into the SQL text.
        command.CommandText = """SELECT "BodyHash", "StatusCode", "Body" FROM "GatewayIdempotency" WHERE "Key" = @key LIMIT 1""";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "@key";
        parameter.Value = key;
        command.Parameters.Add(parameter);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? (reader.GetString(0), reader.GetInt32(1), reader.GetString(2)) : null;
    }

    /// <summary>
    /// Shares the allowed measure units with ProductPricing, so SaveProductAsync accepts what that
    /// list holds.
    /// </summary>
    private static readonly string[] MeasureUnits = ProductPricing.MeasureUnits;

    /// <summary>
    /// GroupName is null when the product has no group or the query did not Include it.
    /// </summary>
    private static object MapProduct(Product product) => new
    {
        product.Id,
        product.Barcode,
        product.Name,
        product.ProductGroupId,
        GroupName = product.Group?.Name,
        product.Unit,
        product.SalePrice,
        product.PurchasePrice,
        product.VatRate,
        product.StockQuantity,
        product.IsWeighted,
        product.IsAutoWeighing,
        product.IsActive,
        product.ShowInQuickMenu,
        Description = product.Description,
        Origin = product.Origin,
        product.ProductCode,
        NetQuantity = product.NetQuantity,
        MeasureUnit = product.MeasureUnit,
        PriceChangedAt = product.PriceChangedAt,
        product.CreatedAt,
        product.UpdatedAt
    };
    /// <summary>
    /// Request shape for product create and update; omitted numbers default to 0, an omitted name
    /// to "", which fails the name check.
    /// </summary>
    private sealed class ProductWrite
    {
        public string? Barcode { get; set; }
        public string Name { get; set; } = "";
        public int? ProductGroupId { get; set; }
        public string? Description { get; set; }
        public string? Origin { get; set; }
        public string? Unit { get; set; }
        public decimal SalePrice { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal VatRate { get; set; }
        public decimal StockQuantity { get; set; }
        public decimal? NetQuantity { get; set; }
        public string? MeasureUnit { get; set; }
        public bool IsWeighted { get; set; }
        public bool IsAutoWeighing { get; set; }
        /// <summary>
        /// Omitting IsActive creates or updates the product as active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool ShowInQuickMenu { get; set; }
        public string? ProductCode { get; set; }
    }
    /// <summary>
    /// Request shape for group writes; an omitted IsActive means active.
    /// </summary>
    private sealed class GroupWrite
    {
        public string? Name { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public bool ShowInQuickMenu { get; set; }
    }
    /// <summary>
    /// Request shape for stock adjustments; an omitted ProductId stays 0 and is rejected.
    /// </summary>
    private sealed class StockWrite
    {
        public int ProductId { get; set; }
        public decimal QuantityDelta { get; set; }
        public string? Reason { get; set; }
    }
    /// <summary>
    /// Request shape for customer writes; the limit and balance default to 0 when omitted.
    /// </summary>
    private sealed class CustomerWrite
    {
        public string? Name { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? TaxOffice { get; set; }
        public string? TaxNumber { get; set; }
        public decimal CreditLimit { get; set; }
        public decimal CurrentBalance { get; set; }
        public bool IsActive { get; set; } = true;
    }
    private static object MapGroup(ProductGroup group) => new { group.Id, group.Name, group.SortOrder, group.IsActive, group.ShowInQuickMenu, group.CreatedAt, group.UpdatedAt };
    private static object MapStock(Product product) => new { product.Id, product.Barcode, product.Name, product.Unit, product.StockQuantity, product.IsWeighted, product.UpdatedAt };
    private static object MapCustomer(Customer customer) => new { customer.Id, customer.Name, customer.Phone, customer.Email, customer.Address, customer.TaxOffice, customer.TaxNumber, customer.CreditLimit, customer.CurrentBalance, customer.IsActive, customer.CreatedAt, customer.UpdatedAt };
    /// <summary>
    /// PaymentMethod is sent as the enum name, not its number; CustomerName needs the Include used
    /// by SalesAsync.
    /// </summary>
    private static object MapSale(Sale sale) => new { sale.Id, sale.Date, sale.TotalAmount, sale.TaxAmount, PaymentMethod = sale.PaymentMethod.ToString(), sale.CustomerId, CustomerName = sale.Customer?.Name, sale.CashAmount, sale.CreditCardAmount, sale.ShiftId, sale.BankId };
    /// <summary>
    /// Common paging envelope: the page and page size requested, the total count of all matches,
    /// and the items on this page.
    /// </summary>
    private static object Page<T>(int page, int pageSize, int total, List<T> items) => new { Page = page, PageSize = pageSize, TotalCount = total, Items = items };
    /// <summary>
    /// Returns the first failing rule as a 400, or null when the input is valid; only CreditLimit
    /// is checked for sign.
    /// </summary>
    private static DeviceResponse? ValidateCustomer(CustomerWrite? input)
    {
        if (input is null || string.IsNullOrWhiteSpace(input.Name)) return DeviceResponse.Fail(400, "validation_error", "Müşteri adı zorunludur.");
        if (input.Name.Trim().Length > 200) return DeviceResponse.Fail(400, "validation_error", "Müşteri adı en fazla 200 karakter olabilir.");
        if (input.CreditLimit < 0) return DeviceResponse.Fail(400, "validation_error", "Veresiye limiti negatif olamaz.");
        if (Over(input.Phone, 50) || Over(input.TaxOffice, 50) || Over(input.TaxNumber, 50)) return DeviceResponse.Fail(400, "validation_error", "Telefon, vergi dairesi ve vergi numarası en fazla 50 karakter olabilir.");
        if (Over(input.Email, 100)) return DeviceResponse.Fail(400, "validation_error", "E-posta en fazla 100 karakter olabilir.");
        if (Over(input.Address, 500)) return DeviceResponse.Fail(400, "validation_error", "Adres en fazla 500 karakter olabilir.");
        return null;
    }
    /// <summary>
    /// Blank values are never over the limit, and length is measured after trimming. Example: "
    /// abc  " with max 3 is not over.
    /// </summary>
    private static bool Over(string? value, int max) => !string.IsNullOrWhiteSpace(value) && value.Trim().Length > max;
    /// <summary>
    /// Blank becomes null, otherwise the trimmed text is cut to max characters. Example: "  abcdef
    /// " with max 4 gives "abcd".
    /// </summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        return text.Length <= max ? text : text[..max];
    }
    /// <summary>
    /// A blank body gives default, which is null for the request classes; malformed JSON makes the
    /// serializer throw.
    /// </summary>
    private static T? Read<T>(string? body) => string.IsNullOrWhiteSpace(body) ? default : System.Text.Json.JsonSerializer.Deserialize<T>(body, GatewayJson.Options);
    /// <summary>
    /// Defaults are page 1 and pageSize 50; page must be at least 1 and pageSize 1 to 100. On
    /// failure it returns false with error set; since stays null when absent or blank.
    /// </summary>
    private static bool TryPage(Dictionary<string, string> query, out int page, out int pageSize, out DateTime? since, out DeviceResponse? error)
    {
        page = 1; pageSize = 50; since = null; error = null;
        // A failed parse overwrites page, but the method returns false at once, so that value is
        // never used.
        if (query.TryGetValue("page", out var rawPage) && !int.TryParse(rawPage, NumberStyles.Integer, CultureInfo.InvariantCulture, out page))
        { error = DeviceResponse.Fail(400, "validation_error", "page sayı olmalıdır."); return false; }
        if (query.TryGetValue("pageSize", out var rawSize) && !int.TryParse(rawSize, NumberStyles.Integer, CultureInfo.InvariantCulture, out pageSize))
        { error = DeviceResponse.Fail(400, "validation_error", "pageSize sayı olmalıdır."); return false; }
        if (page < 1 || pageSize is < 1 or > 100)
        { error = DeviceResponse.Fail(400, "validation_error", "page 1 veya daha büyük, pageSize 1 ile 100 arasında olmalıdır."); return false; }
        if (query.TryGetValue("since", out var rawSince) && !string.IsNullOrWhiteSpace(rawSince))
        {
            // RoundtripKind keeps the kind in the text: a trailing "Z" yields a UTC value, while
            // no offset leaves the kind unspecified and the value as written.
            if (!DateTime.TryParse(rawSince, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            { error = DeviceResponse.Fail(400, "validation_error", "since tarihi geçersiz."); return false; }
            since = parsed;
        }
        return true;
    }
    /// <summary>
    /// Keys are matched case-insensitively and a repeated key keeps its last value. Example:
    /// "page=2&amp;pageSize=20&amp;flag" gives page "2", pageSize "20" and flag "".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string? query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query)) return values;
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = part.IndexOf('=');
            // Uri.UnescapeDataString decodes percent escapes but leaves '+' as is.
            if (index < 0) values[Uri.UnescapeDataString(part)] = "";
            else values[Uri.UnescapeDataString(part[..index])] = Uri.UnescapeDataString(part[(index + 1)..]);
        }
        return values;
    }
    /// <summary>
    /// A null path becomes empty, giving an empty array and a 404 from DispatchAsync.
    /// </summary>
    private static string[] Split(string path) => (path ?? "").Split('?', 2)[0].Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// Matches POST and PUT in any letter case; every other method, including null, is treated as a
    /// read.
    /// </summary>
    private static bool IsWrite(string? method) => method is not null && (method.Equals("POST", StringComparison.OrdinalIgnoreCase) || method.Equals("PUT", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns an upper-case hex SHA-256 of the four fields joined by newlines; a change in method
    /// case, path, query or body changes the hash.
    /// </summary>
    private static string Fingerprint(DeviceRequest request)
    {
        var raw = request.Method + "\n" + request.Path + "\n" + request.Query + "\n" + request.Body;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
