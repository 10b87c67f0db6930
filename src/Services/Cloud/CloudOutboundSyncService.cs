/*
 * Pushes locally pending categories, products, customers, sales, returns and customer collections
 * from the local database to the cloud API. It works in fixed-size batches ordered by local Id.
 * Each record's CloudSyncStatus (or CloudReturnStatus for returns) is set from the API answer.
 * Earlier steps store cloud ids that later steps read: categories before products, customers
 * before sales, and synced sales before their returns. An offline answer ends the current step
 * without changing that record's status. A non-offline failure marks the record Failed so a later
 * run picks it up again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Services.Cloud;

/// <summary>
/// Holds no per-run state; the DbContext and credentials are passed into every call, so one
/// instance can serve several runs as long as each run brings its own context.
/// </summary>
public sealed class CloudOutboundSyncService
{
    /// <summary>
    /// Every cloud call here returns a result with Ok, Offline, Error and Value, and each push step
    /// branches on those four in the same way.
    /// </summary>
    private readonly OmniMarketApiClient _api;
    private readonly ILogger<CloudOutboundSyncService> _logger;

    public CloudOutboundSyncService(OmniMarketApiClient api, ILogger<CloudOutboundSyncService> logger)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// A failing step does not stop the run: its message is only logged and the next step still
    /// executes, so products are attempted even if categories failed.
    /// </summary>
    public async Task<string?> PushAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        // The order matters: products read CloudCategoryId written by the category step, sales
        // read CloudCariId written by the customer step, and returns only pick up sales already
        // marked Synced by the sales step.
        var catErr = await PushCategoriesAsync(db, creds, cancellationToken);
        if (catErr != null)
            _logger.LogWarning("Kategori outbound senkron uyarısı: {Error}", catErr);
        var prodErr = await PushProductsAsync(db, creds, cancellationToken);
        if (prodErr != null)
            _logger.LogWarning("Ürün outbound senkron uyarısı: {Error}", prodErr);
        var custErr = await PushCustomersAsync(db, creds, cancellationToken);
        if (custErr != null)
            _logger.LogWarning("Müşteri outbound senkron uyarısı: {Error}", custErr);
        var saleErr = await PushSalesAsync(db, creds, cancellationToken);
        if (saleErr != null)
            _logger.LogWarning("Satış outbound senkron uyarısı: {Error}", saleErr);
        var retErr = await PushReturnsAsync(db, creds, cancellationToken);
        if (retErr != null)
            _logger.LogWarning("İade outbound senkron uyarısı: {Error}", retErr);
        // Only the collection step's result reaches the caller, and it is always null; problems
        // from all steps show up only in the log and in the records' Failed status.
        return await PushCollectionsAsync(db, creds, cancellationToken);
    }

    /// <summary>
    /// Sends up to 40 groups in a single bulk request and returns null when nothing is pending,
    /// when the API is offline, or after a successful save; otherwise it returns the API's error
    /// text.
    /// </summary>
    private async Task<string?> PushCategoriesAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        // Ordering by Id makes the batch deterministic, so with more than 40 pending groups the
        // lowest ids go first and the rest wait for later runs.
        var pending = await db.ProductGroups
            .Where(g => g.CloudSyncStatus == "Pending" || g.CloudSyncStatus == "Failed")
            .OrderBy(g => g.Id)
            .Take(40)
            .ToListAsync(cancellationToken);
        if (pending.Count == 0)
            return null;

        // A group that has never been synced, or whose stored id does not parse or is the empty
        // Guid, is sent with a null CategoryId, which lets the server create it instead of
        // updating.
        var request = new OmniCategoryUpsertRequest
        {
            Categories = pending.Select(g => new OmniCategoryUpsertItem
            {
                CategoryId = Guid.TryParse(g.CloudCategoryId, out var gid) && gid != Guid.Empty ? gid : null,
                LocalCategoryId = g.Id.ToString(CultureInfo.InvariantCulture),
                Name = g.Name,
                IsActive = g.IsActive
            }).ToList()
        };

        var result = await _api.UpsertCategoriesAsync(creds, request, cancellationToken);
        // On failure no group is marked Failed; every group in the batch keeps its current status
        // and is selected again next run.
        if (!result.Ok)
            return result.Offline ? null : result.Error;
        if (result.Value == null || !result.Value.Success)
            return result.Value?.Message ?? "Ürün grupları buluta gönderilemedi.";

        // Results are matched back by the invariant-culture string of the local Id, so a group
        // with Id 12 matches only an item whose LocalCategoryId is "12".
        foreach (var item in result.Value.Items)
        {
            var group = pending.FirstOrDefault(g => g.Id.ToString(CultureInfo.InvariantCulture) == item.LocalCategoryId);
            // Groups the server did not echo back, or echoed with an empty id, keep their Pending
            // or Failed status.
            if (group == null || item.CategoryId == Guid.Empty)
                continue;
            group.CloudCategoryId = item.CategoryId.ToString("D");
            group.CloudSyncStatus = "Synced";
            group.CloudSyncedAt = DateTime.UtcNow;
        }

        // All successful groups in the batch are committed together in this one save.
        await db.SaveChangesAsync(cancellationToken);
        return null;
    }

    /// <summary>
    /// Same batch-of-40 bulk upsert as the category step, plus an image upload for each product the
    /// server accepts.
    /// </summary>
    private async Task<string?> PushProductsAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var pending = await db.Products
            .Where(p => p.CloudSyncStatus == "Pending" || p.CloudSyncStatus == "Failed")
            .OrderBy(p => p.Id)
            .Take(40)
            .ToListAsync(cancellationToken);
        if (pending.Count == 0)
            return null;

        // Groups are loaded once for the whole batch, which avoids one lookup per product.
        var groupIds = pending
            .Where(p => p.ProductGroupId.HasValue)
            .Select(p => p.ProductGroupId!.Value)
            .Distinct()
            .ToList();
        var groups = await db.ProductGroups
            .Where(g => groupIds.Contains(g.Id))
            .ToListAsync(cancellationToken);

        var request = new OmniProductUpsertRequest
        {
            Products = pending.Select(p =>
            {
                Guid? categoryId = null;
                var group = p.ProductGroupId.HasValue
                    ? groups.FirstOrDefault(g => g.Id == p.ProductGroupId)
                    : null;
                // A product is linked to a category only when its group already holds a valid
                // cloud id; otherwise it is sent without one and keeps no link until a later push.
                if (group != null && Guid.TryParse(group.CloudCategoryId, out var cg) && cg != Guid.Empty)
                    categoryId = cg;

                Guid? productId = null;
                if (Guid.TryParse(p.CloudProductId, out var pg) && pg != Guid.Empty)
                    productId = pg;

                // IsDeleted is always sent as false, and alternative barcodes travel in the packed
                // form turned into a list by SplitAlternativeBarcodes.
                return new OmniProductUpsertItem
                {
                    ProductId = productId,
                    LocalProductId = p.Id.ToString(CultureInfo.InvariantCulture),
                    ProductName = p.Name,
                    Barcode = p.Barcode,
                    SalePrice = p.SalePrice,
                    SalePrice2 = p.SalePrice2,
                    SalePrice3 = p.SalePrice3,
                    StockQuantity = p.StockQuantity,
                    VatRate = p.VatRate,
                    IsActive = p.IsActive,
                    IsDeleted = false,
                    IsScaleProduct = p.IsWeighted,
                    AutoScaleEnabled = p.IsAutoWeighing,
                    CategoryId = categoryId,
                    UnitName = p.Unit,
                    AlternativeBarcodes = SplitAlternativeBarcodes(p.AlternativeBarcodes)
                };
            }).ToList()
        };

        // Error handling mirrors the category step: offline returns null and leaves every status
        // alone; other failures return a message without touching the batch.
        var result = await _api.UpsertProductsAsync(creds, request, cancellationToken);
        if (!result.Ok)
            return result.Offline ? null : result.Error;
        if (result.Value == null || !result.Value.Success)
            return result.Value?.Message ?? "Ürünler buluta gönderilemedi.";

        foreach (var item in result.Value.Items)
        {
            // Matching uses the same invariant-culture Id string as LocalProductId in the request.
            var product = pending.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == item.LocalProductId);
            if (product == null || item.ProductId == Guid.Empty)
                continue;
            product.CloudProductId = item.ProductId.ToString("D");
            product.CloudSyncStatus = "Synced";
            product.CloudSyncedAt = DateTime.UtcNow;
            // The upload runs before the batch is saved, and its outcome is not checked, so a
            // failed upload does not keep the product from being marked Synced.
            await TryUploadProductImageAsync(product, item.ProductId, creds, cancellationToken);
        }

        await db.SaveChangesAsync(cancellationToken);
        return null;
    }

    /// <summary>
    /// Sends a product's local image to the cloud after its cloud id is known, but skips the empty
    /// Guid, an image ProductImageStore reports as cloud cache for this id, and a missing or empty
    /// file.
    /// </summary>
    private async Task TryUploadProductImageAsync(
        Product product,
        Guid cloudProductId,
        OmniApiCredentials creds,
        CancellationToken cancellationToken)
    {
        if (cloudProductId == Guid.Empty)
            return;
        // When IsCloudCache returns true for this path and id, nothing is uploaded, so the same
        // image is not sent back to the cloud.
        if (ProductImageStore.IsCloudCache(product.ImagePath, cloudProductId))
            return;

        var bytes = ProductImageStore.TryReadBytes(product.ImagePath);
        if (bytes == null || bytes.Length == 0)
            return;

        await _api.UploadProductImageAsync(creds, cloudProductId, bytes, cancellationToken);
    }

    /// <summary>
    /// Never returns null despite the nullable return type: null, empty or whitespace input gives
    /// an empty list.
    /// </summary>
    private static List<OmniAlternativeBarcodeDto>? SplitAlternativeBarcodes(string? packed)
    {
        var list = new List<OmniAlternativeBarcodeDto>();
        if (string.IsNullOrWhiteSpace(packed))
            return list;
        // Splitting "111| 222 ||333" on '|' with trimming and empty entries removed gives three
        // entries, "111", "222" and "333", each with Multiplier 1.
        foreach (var part in packed.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Length == 0)
                continue;
            list.Add(new OmniAlternativeBarcodeDto { Barcode = part, Multiplier = 1 });
        }
        return list;
    }

    /// <summary>
    /// Unlike categories and products, customers go one per request, and each result is saved right
    /// away, so progress survives a failure later in the batch.
    /// </summary>
    private async Task<string?> PushCustomersAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var pending = await db.Customers
            .Where(c => c.CloudSyncStatus == "Pending" || c.CloudSyncStatus == "Failed")
            .OrderBy(c => c.Id)
            .Take(40)
            .ToListAsync(cancellationToken);

        // With an empty batch the loop does not run and the method returns null.
        foreach (var customer in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Guid? cloudCariId = null;
            if (Guid.TryParse(customer.CloudCariId, out var existing) && existing != Guid.Empty)
                cloudCariId = existing;

            var result = await _api.PostCustomerAsync(creds, new OmniCustomerRequest
            {
                LocalCustomerId = customer.Id.ToString(CultureInfo.InvariantCulture),
                CloudCariId = cloudCariId,
                CariKodu = customer.CariKodu,
                FullName = customer.Name,
                Phone = customer.Phone,
                Email = customer.Email,
                Address = customer.Address,
                IsActive = customer.IsActive,
                Balance = customer.CurrentBalance
            }, cancellationToken);

            if (!result.Ok)
            {
                // Offline stops the whole step at once; this customer and all later ones in the
                // batch keep their status for the next run.
                if (result.Offline)
                    return null;
                // A non-offline error marks only this customer Failed and moves on to the next
                // one.
                customer.CloudSyncStatus = "Failed";
                await db.SaveChangesAsync(cancellationToken);
                continue;
            }

            // A Duplicate answer counts as success, so resending a customer the server already has
            // still ends Synced.
            if (result.Value is { Success: true } or { Duplicate: true })
            {
                // The cloud cari id is read from the response's CloudSaleId field; an absent or
                // empty value keeps the stored id.
                if (result.Value.CloudSaleId is { } id && id != Guid.Empty)
                    customer.CloudCariId = id.ToString("D");
                customer.CloudSyncStatus = "Synced";
                customer.CloudSyncedAt = DateTime.UtcNow;
                // When the server returns a document number, it replaces the local CariKodu.
                if (!string.IsNullOrWhiteSpace(result.Value.CloudDocumentNo))
                    customer.CariKodu = result.Value.CloudDocumentNo;
            }
            else
            {
                customer.CloudSyncStatus = "Failed";
            }

            await db.SaveChangesAsync(cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Pushes a credit sale's customer on demand so the sale can reference its cloud cari id.
    /// Failures are not reported or stored here; false tells the caller to keep the sale back.
    /// </summary>
    private async Task<bool> EnsureCreditCustomerPushedAsync(
        PelvaZaDbContext db,
        OmniApiCredentials creds,
        Customer customer,
        CancellationToken cancellationToken)
    {
        Guid? cloudCariId = null;
        if (Guid.TryParse(customer.CloudCariId, out var existing) && existing != Guid.Empty)
            cloudCariId = existing;

        var result = await _api.PostCustomerAsync(creds, new OmniCustomerRequest
        {
            LocalCustomerId = customer.Id.ToString(CultureInfo.InvariantCulture),
            CloudCariId = cloudCariId,
            CariKodu = customer.CariKodu,
            FullName = customer.Name,
            Phone = customer.Phone,
            Email = customer.Email,
            Address = customer.Address,
            IsActive = customer.IsActive,
            Balance = customer.CurrentBalance
        }, cancellationToken);

        // The pattern binds tighter than &&, so this reads as Ok && (Success or Duplicate). Any
        // other outcome leaves the customer untouched.
        if (result.Ok && result.Value is { Success: true } or { Duplicate: true })
        {
            if (result.Value.CloudSaleId is { } id && id != Guid.Empty)
                customer.CloudCariId = id.ToString("D");
            if (!string.IsNullOrWhiteSpace(result.Value.CloudDocumentNo))
                customer.CariKodu = result.Value.CloudDocumentNo;
            customer.CloudSyncStatus = "Synced";
            customer.CloudSyncedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Pushes up to 25 pending or failed sales of the active tenant, one request each, and returns
    /// null in every case.
    /// </summary>
    private async Task<string?> PushSalesAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        // The tenant is compared trimmed and upper-cased, so " abc " in the credentials matches a
        // sale stamped "ABC".
        var activeTenantUpper = creds.FirmaId.Trim().ToUpperInvariant();
        // Sales with no tenant stamp are included and get stamped with the active tenant further
        // down.
        var pending = await db.Sales
            .Include(s => s.SaleItems)
            .Include(s => s.Customer)
            .Where(s => s.CloudSyncStatus == "Pending" || s.CloudSyncStatus == "Failed")
            .Where(s => s.TenantFirmaId == null || s.TenantFirmaId.Trim() == ""
                        || s.TenantFirmaId.Trim().ToUpper() == activeTenantUpper)
            .OrderBy(s => s.Id)
            .Take(25)
            .ToListAsync(cancellationToken);
        if (pending.Count == 0)
            return null;

        // Products for every line in the batch are loaded in one query and reused for each sale's
        // lines.
        var productIds = pending.SelectMany(s => s.SaleItems)
            .Where(i => i.ProductId.HasValue)
            .Select(i => i.ProductId!.Value)
            .Distinct()
            .ToList();
        var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToListAsync(cancellationToken);

        foreach (var sale in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A sale stamped with another tenant is skipped without a status change; the query
            // above already leaves such sales out of the batch.
            if (!string.IsNullOrWhiteSpace(sale.TenantFirmaId) &&
                !string.Equals(sale.TenantFirmaId.Trim(), creds.FirmaId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Satış tenant uyuşmazlığı nedeniyle atlandı (cross-tenant koruması). SaleId={SaleId}, SaleTenant={SaleTenant}, ActiveTenant={ActiveTenant}",
                    sale.Id, sale.TenantFirmaId, creds.FirmaId);
                continue;
            }

            var tenantUpdated = false;
            // LocalSaleId and the tenant are saved before the POST, so a retried push sends the
            // same id (for example "melvotro-17") and the server can answer Duplicate instead of
            // creating a second sale.
            if (string.IsNullOrWhiteSpace(sale.LocalSaleId))
            {
                sale.LocalSaleId = "melvotro-" + sale.Id.ToString(CultureInfo.InvariantCulture);
                tenantUpdated = true;
            }
            if (string.IsNullOrWhiteSpace(sale.TenantFirmaId))
            {
                sale.TenantFirmaId = creds.FirmaId.Trim();
                tenantUpdated = true;
            }
            if (tenantUpdated)
                await db.SaveChangesAsync(cancellationToken);

            // Only credit-account sales need the customer in the cloud first, and only when no
            // cloud cari id is stored yet. A sale whose customer the cloud did not take waits for a
            // later run: sent without it, the cloud would keep the sale without its customer.
            if (sale.PaymentMethod == PaymentMethod.CreditAccount && sale.Customer != null
                && string.IsNullOrWhiteSpace(sale.Customer.CloudCariId)
                && !await EnsureCreditCustomerPushedAsync(db, creds, sale.Customer, cancellationToken))
            {
                continue;
            }

            // From here on LocalSaleId is non-empty, because it was filled and saved above when
            // missing.
            var localSaleId = sale.LocalSaleId;
            // The sale-level payment type comes from PaymentMethod alone, even when the cash and
            // card amounts would say otherwise.
            var paymentType = MapSalePaymentType(sale);

            Guid? cloudCustomerId = null;
            if (sale.Customer != null && Guid.TryParse(sale.Customer.CloudCariId, out var cc) && cc != Guid.Empty)
                cloudCustomerId = cc;

            // For example, a Cash sale with no recorded cash or card amount and TotalAmount 75
            // reports PaidTotal 75, while the same sale on credit account reports 0.
            var paidTotal = (sale.CashAmount ?? 0) + (sale.CreditCardAmount ?? 0);
            if (paidTotal <= 0)
                paidTotal = sale.PaymentMethod == PaymentMethod.CreditAccount ? 0 : sale.TotalAmount;
            var calculatedGrossTotal = 0m;
            var calculatedDiscountTotal = 0m;

            // The lambda adds to the two running totals as it goes; ToList runs it right away, so
            // the totals are complete before they are read further down.
            var lines = sale.SaleItems.Select(line =>
            {
                var vat = 0m;
                Guid? cloudProductId = null;
                string? barcode = null;
                if (line.ProductId is { } pid)
                {
                    var product = products.FirstOrDefault(p => p.Id == pid);
                    if (product != null)
                    {
                        vat = product.VatRate;
                        barcode = product.Barcode;
                        if (Guid.TryParse(product.CloudProductId, out var cpg) && cpg != Guid.Empty)
                            cloudProductId = cpg;
                    }
                }

                // Gross is rounded to cents with midpoint away from zero; 3 × 2.335 = 7.005
                // becomes 7.01.
                var grossLine = Math.Round(line.Quantity * line.UnitPrice, 2, MidpointRounding.AwayFromZero);
                var discountLine = ResolveLineDiscount(line, grossLine);
                calculatedGrossTotal += grossLine;
                calculatedDiscountTotal += discountLine;

                // A VAT rate stored on the line wins over the product's current rate, so a later
                // change to the product's rate does not alter what a past sale reports.
                if (line.VatRate is { } stored)
                    vat = stored;

                // Discount is the resolved amount, while LineTotal is the line's own TotalPrice
                // unchanged, so the server receives both gross-minus-discount inputs and the
                // stored net.
                return new OmniSaleLineRequest
                {
                    LocalLineId = line.Id.ToString(CultureInfo.InvariantCulture),
                    ProductId = cloudProductId,
                    Barcode = barcode,
                    ProductName = line.ProductName,
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    Discount = discountLine,
                    LineTotal = line.TotalPrice,
                    VatRate = vat,
                    Multiplier = 1m
                };
            }).ToList();

            // A sale with no lines, or lines all worth zero, falls back to TotalAmount as its
            // gross.
            var grossTotalForSync = calculatedGrossTotal > 0 ? calculatedGrossTotal : sale.TotalAmount;
            // A sale-level discount above zero is preferred; otherwise the sum of per-line
            // resolved discounts is used.
            var discountTotalForSync = sale.DiscountTotal > 0 ? sale.DiscountTotal : calculatedDiscountTotal;
            var netTotalForSync = sale.TotalAmount;

            Guid? cloudPersonnelId = null;
            // When the sale has no personnel id, the id stored in app preferences under
            // "CurrentPersonnelCloudId" is used; an unparsable or empty value sends null.
            var personnelCloudId = !string.IsNullOrWhiteSpace(sale.PersonnelCloudId)
                ? sale.PersonnelCloudId
                : Microsoft.Maui.Storage.Preferences.Default.Get("CurrentPersonnelCloudId", string.Empty);
            if (Guid.TryParse(personnelCloudId, out var ppg) && ppg != Guid.Empty)
                cloudPersonnelId = ppg;

            // A blank cashier name falls back to the preference "CurrentUserFullName", or the
            // literal default if that preference is unset.
            var cashierName = !string.IsNullOrWhiteSpace(sale.CashierName)
                ? sale.CashierName.Trim()
                : Microsoft.Maui.Storage.Preferences.Default.Get("CurrentUserFullName", "Kasiyer");

            // SaleDate is formatted without a time zone offset, so the server receives the local
            // timestamp as stored.
            var request = new OmniSaleRequest
            {
                LocalSaleId = localSaleId,
                LocalDocumentNo = localSaleId,
                SaleDate = sale.Date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                PaymentType = paymentType,
                CustomerId = cloudCustomerId,
                CustomerName = sale.Customer?.Name,
                CariKodu = sale.Customer?.CariKodu,
                LocalCustomerId = sale.CustomerId?.ToString(CultureInfo.InvariantCulture),
                PersonnelCloudId = cloudPersonnelId,
                CashierName = cashierName,
                GrossTotal = grossTotalForSync,
                DiscountTotal = discountTotalForSync,
                NetTotal = netTotalForSync,
                PaidTotal = paidTotal,
                ChangeTotal = 0,
                AllowNegativeStock = true,
                Lines = lines,
                Payments = BuildPayments(sale)
            };

            var result = await _api.PostSaleAsync(creds, request, cancellationToken);
            if (!result.Ok)
            {
                // Çevrimdışıysa satışların durumu değiştirilmeden bırakılır.
                if (result.Offline)
                    return null;

                // The error text is capped by TrimError before it is stored; the full text still
                // goes to the log.
                sale.CloudSyncStatus = "Failed";
                sale.CloudSyncError = TrimError(result.Error);
                await db.SaveChangesAsync(cancellationToken);
                _logger.LogWarning("Satış senkronu başarısız. SaleId={SaleId} LocalSaleId={LocalSaleId} {Error}",
                    sale.Id, localSaleId, result.Error);
                continue;
            }

            // As with customers, a Duplicate answer is treated as success, which makes a retried
            // POST with the same LocalSaleId settle as Synced.
            if (result.Value is { Success: true } or { Duplicate: true })
            {
                sale.CloudSyncStatus = "Synced";
                sale.CloudSyncedAt = DateTime.UtcNow;
                sale.CloudSyncError = null;
                if (result.Value.CloudSaleId is { } id && id != Guid.Empty)
                    sale.CloudSaleId = id.ToString("D");
                if (!string.IsNullOrWhiteSpace(result.Value.CloudDocumentNo))
                    sale.CloudDocumentNo = result.Value.CloudDocumentNo;
                if (!string.IsNullOrWhiteSpace(localSaleId))
                {
                    // Satışa bağlı cari hareketleri satışın CloudSaleId'sini alır.
                    var linkedMovements = await db.CustomerMovements
                        .Where(m => m.DocumentNo == localSaleId && m.CloudSyncStatus != "Synced")
                        .ToListAsync(cancellationToken);
                    foreach (var m in linkedMovements)
                    {
                        m.CloudSyncStatus = "Synced";
                        if (result.Value.CloudSaleId is { } sid && sid != Guid.Empty)
                            m.CloudMovementId = sid.ToString("D");
                    }
                }
                if (result.Value.Duplicate)
                {
                    // Buluttan "zaten var" yanıtı geldi — Synced'a alınır, ancak loglanır.
                    _logger.LogInformation("Satış bulutta zaten kayıtlı (idempotent duplicate doğrulandı). SaleId={SaleId}, LocalSaleId={LocalSaleId}, CloudSaleId={CloudSaleId}",
                        sale.Id, localSaleId, sale.CloudSaleId);
                }
            }
            else
            {
                sale.CloudSyncStatus = "Failed";
                sale.CloudSyncError = TrimError(result.Value?.Message);
            }
            // One save commits the sale's status together with any linked movement updates, so
            // they are stored together.
            await db.SaveChangesAsync(cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Sends returns and cancellations for up to 20 sales whose original sale is already Synced,
    /// one request each, and returns null in every case.
    /// </summary>
    private async Task<string?> PushReturnsAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        // Requiring CloudSyncStatus Synced means a return is never sent before its original sale,
        // and a null CloudReturnStatus means the return was never attempted.
        var pending = await db.Sales
            .Include(s => s.SaleItems)
            .Where(s => (s.IsReturn || s.IsCancelled)
                        && s.CloudSyncStatus == "Synced"
                        && (s.CloudReturnStatus == null || s.CloudReturnStatus == "Pending" || s.CloudReturnStatus == "Failed"))
            .OrderBy(s => s.Id)
            .Take(20)
            .ToListAsync(cancellationToken);
        if (pending.Count == 0)
            return null;

        var productIds = pending.SelectMany(s => s.SaleItems)
            .Where(i => i.ProductId.HasValue)
            .Select(i => i.ProductId!.Value)
            .Distinct()
            .ToList();
        var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToListAsync(cancellationToken);

        foreach (var sale in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // If the stored cloud sale id does not parse, the return is sent with only
            // OriginalLocalSaleId to identify the sale.
            Guid? cloudOriginalSaleId = null;
            if (Guid.TryParse(sale.CloudSaleId, out var origCloud) && origCloud != Guid.Empty)
                cloudOriginalSaleId = origCloud;

            // Quantities and totals are sent as absolute values, so a line stored as -2 at -19.80
            // goes out as 2 at 19.80; no discount is sent for return lines.
            var lines = sale.SaleItems.Select(line =>
            {
                var vat = 0m;
                Guid? cloudProductId = null;
                string? barcode = null;
                if (line.ProductId is { } pid)
                {
                    var product = products.FirstOrDefault(p => p.Id == pid);
                    if (product != null)
                    {
                        vat = product.VatRate;
                        barcode = product.Barcode;
                        if (Guid.TryParse(product.CloudProductId, out var cpg) && cpg != Guid.Empty)
                            cloudProductId = cpg;
                    }
                }
                if (line.VatRate is { } stored)
                    vat = stored;

                return new OmniSaleLineRequest
                {
                    LocalLineId = line.Id.ToString(CultureInfo.InvariantCulture),
                    ProductId = cloudProductId,
                    Barcode = barcode,
                    ProductName = line.ProductName,
                    Quantity = Math.Abs(line.Quantity),
                    UnitPrice = line.UnitPrice,
                    LineTotal = Math.Abs(line.TotalPrice),
                    VatRate = vat,
                    Multiplier = 1m
                };
            }).ToList();

            // The return id is derived from the sale's local id, for example "ret-melvotro-17", so
            // resends stay the same and can be deduplicated.
            var localReturnId = $"ret-{sale.LocalSaleId ?? sale.Id.ToString(CultureInfo.InvariantCulture)}";

            // Unlike the sales step, there is no fallback to the preference value: a sale without
            // a personnel id sends null.
            Guid? cloudPersonnelId = null;
            if (Guid.TryParse(sale.PersonnelCloudId, out var ppg) && ppg != Guid.Empty)
                cloudPersonnelId = ppg;

            // ReturnDate is the current UTC time at push, not the sale's date, so a resend carries
            // a new timestamp under the same LocalReturnId.
            var request = new OmniReturnRequest
            {
                LocalReturnId = localReturnId,
                OriginalLocalSaleId = sale.LocalSaleId ?? "",
                CloudSaleId = cloudOriginalSaleId,
                ReturnDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                Reason = sale.IsCancelled ? "POS iptal" : "POS iade",
                CashierName = sale.CashierName,
                PersonnelCloudId = cloudPersonnelId,
                GrossTotal = Math.Abs(sale.TotalAmount),
                NetTotal = Math.Abs(sale.TotalAmount),
                Lines = lines,
                Payments = BuildPayments(sale)
            };

            var result = await _api.PostReturnAsync(creds, request, cancellationToken);
            if (!result.Ok)
            {
                // Çevrimdışıysa iadelerin durumu değiştirilmeden bırakılır.
                if (result.Offline)
                    return null;

                sale.CloudReturnStatus = "Failed";
                sale.CloudSyncError = TrimError(result.Error);
                await db.SaveChangesAsync(cancellationToken);
                _logger.LogWarning("İade senkronu başarısız. SaleId={SaleId} LocalReturnId={LocalReturnId} {Error}",
                    sale.Id, localReturnId, result.Error);
                continue;
            }

            // Success or Duplicate alone is not enough here: the response must also carry a
            // non-empty id, which is stored as CloudReturnId.
            if (result.Value is { Success: true } or { Duplicate: true } && result.Value.CloudSaleId is { } cr && cr != Guid.Empty)
            {
                sale.CloudReturnStatus = "Synced";
                sale.CloudReturnId = cr.ToString("D");
                sale.CloudSyncError = null;
            }
            else
            {
                // Başarı + CloudId birlikte gelmezse iade Synced kabul edilmez.
                sale.CloudReturnStatus = "Failed";
                sale.CloudSyncError = TrimError(result.Value?.Message ?? "İade sunucuda doğrulanamadı.");
                _logger.LogWarning("İade yanıtı satış tamamı sayılmadı. SaleId={SaleId} LocalReturnId={LocalReturnId}",
                    sale.Id, localReturnId);
            }
            // The return outcome shares CloudSyncError with the sale push, so a return failure
            // overwrites any earlier sale error text.
            await db.SaveChangesAsync(cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Sends up to 40 pending or failed customer collections one request each, updating linked
    /// customer movements on success, and returns null in every case.
    /// </summary>
    private async Task<string?> PushCollectionsAsync(PelvaZaDbContext db, OmniApiCredentials creds, CancellationToken cancellationToken)
    {
        var pending = await db.CustomerCollections
            .Include(c => c.Customer)
            .Where(c => c.CloudSyncStatus == "Pending" || c.CloudSyncStatus == "Failed")
            .OrderBy(c => c.Id)
            .Take(40)
            .ToListAsync(cancellationToken);
        // Each send and response is also written through SalesPerf.LogRaw, alongside the regular
        // logger.
        if (pending.Count > 0)
            SalesPerf.LogRaw($"syncPushCollections pendingCount={pending.Count}");

        foreach (var collection in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A collection whose customer has no valid cloud cari id is still sent, with a null
            // CloudCariId plus local id and name.
            Guid? cloudCustomerId = null;
            if (collection.Customer != null && Guid.TryParse(collection.Customer.CloudCariId, out var cc) && cc != Guid.Empty)
                cloudCustomerId = cc;

            Guid? cloudPersonnelId = null;
            if (!string.IsNullOrWhiteSpace(collection.PersonnelCloudId)
                && Guid.TryParse(collection.PersonnelCloudId, out var ppg)
                && ppg != Guid.Empty)
                cloudPersonnelId = ppg;

            SalesPerf.LogRaw($"syncPushCollections send id={collection.Id} doc={collection.CollectionId} amt={collection.TotalAmount}");
            // CollectionId doubles as the dedup key on the server and as the DocumentNo used below
            // to find linked movements.
            var result = await _api.PostCollectionAsync(creds, new OmniCollectionRequest
            {
                ClientApp = "IxveRo",
                PersonnelCloudId = cloudPersonnelId,
                LocalCollectionId = collection.CollectionId,
                LocalCustomerId = collection.CustomerId.ToString(CultureInfo.InvariantCulture),
                CloudCariId = cloudCustomerId,
                CustomerName = collection.Customer?.Name,
                Amount = collection.TotalAmount,
                PaymentType = MapCollectionPaymentType(collection.PaymentType),
                CollectedAt = collection.Date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                CollectedBy = collection.CollectedBy
            }, cancellationToken);

            SalesPerf.LogRaw($"syncPushCollections resp id={collection.Id} ok={result.Ok} dup={result.Value?.Duplicate} err={result.Error}");
            if (!result.Ok)
            {
                // Çevrimdışıysa tahsilatların durumu değiştirilmeden bırakılır.
                if (result.Offline)
                    return null;

                // As in the sales step, a non-offline error marks only this collection Failed and
                // the loop goes on.
                collection.CloudSyncStatus = "Failed";
                collection.CloudSyncError = TrimError(result.Error);
                await db.SaveChangesAsync(cancellationToken);
                continue;
            }

            if (result.Value is { Success: true } or { Duplicate: true })
            {
                collection.CloudSyncStatus = "Synced";
                collection.CloudSyncedAt = DateTime.UtcNow;
                collection.CloudSyncError = null;
                // CloudPaymentId is preferred, and CloudSaleId is used when it is absent; an empty
                // Guid from either yields no payment id.
                var cloudPaymentGuid = result.Value.CloudPaymentId ?? result.Value.CloudSaleId;
                var paymentIdStr = (cloudPaymentGuid is { } pid && pid != Guid.Empty) ? pid.ToString("D") : null;
                if (!string.IsNullOrWhiteSpace(paymentIdStr))
                    collection.CloudPaymentId = paymentIdStr;
                if (!string.IsNullOrWhiteSpace(result.Value.CloudDocumentNo))
                    collection.CloudDocumentNo = result.Value.CloudDocumentNo.Trim();

                // All movements with this document number are updated, including ones already
                // Synced, so a resend refreshes their payment id and document number.
                var linkedMovements = await db.CustomerMovements
                    .Where(m => m.DocumentNo == collection.CollectionId)
                    .ToListAsync(cancellationToken);
                foreach (var movement in linkedMovements)
                {
                    movement.CloudSyncStatus = "Synced";
                    if (!string.IsNullOrWhiteSpace(paymentIdStr))
                    {
                        movement.CloudPaymentId = paymentIdStr;
                        // An existing CloudMovementId is kept; only an empty one is filled with
                        // the payment id.
                        if (string.IsNullOrWhiteSpace(movement.CloudMovementId))
                            movement.CloudMovementId = paymentIdStr;
                    }
                    if (!string.IsNullOrWhiteSpace(result.Value.CloudDocumentNo))
                        movement.CloudDocumentNo = result.Value.CloudDocumentNo.Trim();
                }

                if (result.Value.Duplicate)
                {
                    // Buluttan "zaten var" yanıtı geldi — Synced'a alınır, ancak loglanır.
                    _logger.LogInformation("Tahsilat bulutta zaten kayıtlı (idempotent duplicate doğrulandı). CollectionId={CollectionId}",
                        collection.CollectionId);
                }
            }
            else
            {
                collection.CloudSyncStatus = "Failed";
                collection.CloudSyncError = TrimError(result.Value?.Message);
            }
            // Each collection is saved on its own, together with its linked movements.
            await db.SaveChangesAsync(cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Returns the line discount in the range 0 to lineGross, using an explicit DiscountAmount when
    /// it rounds above zero and otherwise deriving it from gross minus TotalPrice.
    /// </summary>
    private static decimal ResolveLineDiscount(SaleItem line, decimal lineGross)
    {
        var explicitDiscount = Math.Round(line.DiscountAmount, 2, MidpointRounding.AwayFromZero);
        // An explicit discount larger than the gross is capped; 40.00 on a 30.00 line gives 30.00.
        if (explicitDiscount > 0)
            return explicitDiscount > lineGross ? lineGross : explicitDiscount;

        // DiscountAmount yoksa iskonto, brüt satır tutarı ile TotalPrice farkından türetilir.
        var derived = lineGross > line.TotalPrice
            ? Math.Round(lineGross - line.TotalPrice, 2, MidpointRounding.AwayFromZero)
            : 0m;
        return derived > lineGross ? lineGross : derived;
    }

    /// <summary>
    /// Builds the payment list sent with sales and returns; credit-account sales get an empty list,
    /// and the method never returns null.
    /// </summary>
    private static List<OmniPaymentRequest>? BuildPayments(Sale sale)
    {
        var payments = new List<OmniPaymentRequest>();
        if (sale.PaymentMethod == PaymentMethod.CreditAccount)
            return payments;

        var cash = sale.CashAmount ?? 0m;
        var card = sale.CreditCardAmount ?? 0m;
        // When no amounts were recorded, the whole TotalAmount is assigned to the method's own
        // tender: a Cash sale of 120 with null amounts yields one Cash payment of 120.
        if (sale.PaymentMethod == PaymentMethod.Cash && cash <= 0 && card <= 0)
            cash = sale.TotalAmount;
        if (sale.PaymentMethod == PaymentMethod.CreditCard && card <= 0 && cash <= 0)
            card = sale.TotalAmount;
        // Meal-card sales put their amount in the card slot, and the card entry is then labelled
        // MealVoucher instead of Card.
        if (sale.PaymentMethod == PaymentMethod.MealCard && card <= 0 && cash <= 0)
            card = sale.TotalAmount;

        // A sale with both amounts above zero, such as 50 cash and 70 card, yields two entries.
        if (cash > 0)
            payments.Add(new OmniPaymentRequest { PaymentType = "Cash", Amount = cash });
        if (card > 0)
        {
            var isVoucher = sale.PaymentMethod == PaymentMethod.MealCard;
            payments.Add(new OmniPaymentRequest { PaymentType = isVoucher ? "MealVoucher" : "Card", Amount = card });
        }

        // When every amount is zero but TotalAmount is above zero, for example a Partial sale of
        // 80 with nothing recorded, one entry of type "Mixed" for 80 is added; a zero total leaves
        // the list empty.
        if (payments.Count == 0 && sale.TotalAmount > 0)
            payments.Add(new OmniPaymentRequest { PaymentType = MapSalePaymentType(sale), Amount = sale.TotalAmount });

        return payments;
    }

    /// <summary>
    /// Every method not listed, Cash included, maps to "Cash".
    /// </summary>
    private static string MapSalePaymentType(Sale sale) => sale.PaymentMethod switch
    {
        PaymentMethod.CreditCard => "Card",
        PaymentMethod.Partial => "Mixed",
        PaymentMethod.CreditAccount => "Credit",
        PaymentMethod.MealCard => "MealVoucher",
        _ => "Cash"
    };

    /// <summary>
    /// Turns a free-text collection payment type into "Card", "Mixed" or "Cash"; null, empty and
    /// unknown text map to "Cash".
    /// </summary>
    private static string MapCollectionPaymentType(string? paymentType)
    {
        var t = (paymentType ?? "").Trim();
        // The card check runs first, so a text containing both a card word and a mixed word, or
        // "Kredi Kartı", maps to "Card".
        if (t.Contains("Kart", StringComparison.CurrentCultureIgnoreCase) ||
            t.Contains("Card", StringComparison.OrdinalIgnoreCase))
            return "Card";
        if (t.Contains("Parçalı", StringComparison.CurrentCultureIgnoreCase) ||
            t.Contains("Karma", StringComparison.CurrentCultureIgnoreCase))
            return "Mixed";
        return "Cash";
    }

    /// <summary>
    /// Normalizes error text for storage: blank becomes null, and the rest is trimmed and cut to at
    /// most 500 characters.
    /// </summary>
    private static string? TrimError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return null;
        var trimmed = error.Trim();
        // A 620-character message after trimming keeps its first 500 characters; anything of 500
        // or fewer is stored whole.
        return trimmed.Length <= 500 ? trimmed : trimmed[..500];
    }
}
