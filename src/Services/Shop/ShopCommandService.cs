/*
 * Routes voice, text, camera and button requests into changes to an in-memory count cart and stock
 * draft, and then into database writes. Each public Task-returning action runs through Run, whose
 * one-slot semaphore handles requests one at a time. The state they share is the current mode, a
 * single pending item with its message, and the injected cart and draft. Product lookups go
 * through ResolveProductAsync, which returns either a product or a reply already published. Count
 * and stock saves are staged, confirmed through a pending item, then written in one transaction
 * each. Most replies pass through Publish, which sets a status text and raises Changed.
 */
namespace IxveRo.Services.Shop;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using IxveRo.Components.Shared;
using IxveRo.Data;
using IxveRo.Models;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Executes shop actions independently of the floating assist component.
/// Voice, text, camera and page buttons all converge here.
/// </summary>
public sealed class ShopCommandService
{
    /// <summary>
    /// Each database operation opens its own async scope, so a fresh PelvaZaDbContext is used and
    /// disposed per operation and no context or tracked entity outlives a call.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly CountCartService _cart;
    private readonly StockDraftService _stock;
    private readonly IBarcodeCamera _camera;
    /// <summary>
    /// Initial and maximum count of 1: only one gated action at a time can read or change _mode,
    /// _pending and the carts. Waiting is asynchronous, so callers queue without blocking threads.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Decides what SelectOnly does with a product found without a quantity, and lets
    /// ResolveProductAsync prefer the stock draft's product when no name is given.
    /// </summary>
    private enum AssistMode
    {
        None,
        Count,
        Stock
    }

    /// <summary>
    /// One outstanding question. The kinds used are "duplicate", "choice", "save-count" and
    /// "save-stock". Each kind fills only its own fields: ProductId and Quantity for duplicate and
    /// save-stock, and Quantity, HasQuantity, Unit and Mode for choice.
    /// </summary>
    private sealed class PendingWork
    {
        public string Kind { get; init; } = string.Empty;
        public int ProductId { get; init; }
        public decimal Quantity { get; init; }
        /// <summary>
        /// Separates "no quantity given" from a real zero, because Quantity is stored as 0 when the
        /// request carried none.
        /// </summary>
        public bool HasQuantity { get; init; }
        public string? Unit { get; init; }
        public string? Mode { get; init; }
    }

    /// <summary>
    /// At most one item is pending. Any action that sets a new one replaces the previous one
    /// silently.
    /// </summary>
    private PendingWork? _pending;
    private AssistMode _mode = AssistMode.None;

    public ShopCommandService(
        IServiceScopeFactory scopes,
        CountCartService cart,
        StockDraftService stock,
        IBarcodeCamera camera)
    {
        _scopes = scopes;
        _cart = cart;
        _stock = stock;
        _camera = camera;
        // Scanned codes go through AnnounceBarcodeAsync and so through the same gated lookup as a
        // typed barcode. The reply is then spoken.
        _camera.BarcodeRead += code => AnnounceBarcodeAsync(code);
    }

    /// <summary>
    /// Optional speech callback used only for camera-read replies. Exceptions it throws are
    /// swallowed.
    /// </summary>
    public Func<string, Task>? Announce { get; set; }
    public string? PendingKind => _pending?.Kind;
    /// <summary>
    /// Set together with _pending and reset with it in ClearPending, so the UI can show the
    /// question that is waiting for an answer.
    /// </summary>
    public string? PendingMessage { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Not gated. Only the mode changes, and pending work and carts are left untouched.
    /// </summary>
    public void FocusCount() => _mode = AssistMode.Count;
    public void FocusStock() => _mode = AssistMode.Stock;

    public Task<ShopReply> OpenCountAsync() => Run(async () =>
    {
        // The draft id is created lazily as a 32-hex-character "N" Guid. It later seeds CountKey,
        // so saving the same draft again reuses the same movement keys.
        if (string.IsNullOrEmpty(_cart.DraftId))
            _cart.DraftId = Guid.NewGuid().ToString("N");
        _mode = AssistMode.Count;
        return Publish(ShopReply.Ok("Ürün sayımını açtım."));
    });

    public Task<ShopReply> OpenStockAsync(bool inbound) => Run(async () =>
    {
        _mode = AssistMode.Stock;
        _stock.Inbound = inbound;
        // Any pending confirmation is dropped, so a save-stock prepared before the direction
        // changed cannot be confirmed after it.
        ClearPending();
        var message = inbound
            ? "Stok hareketi ekranını açtım. Stok girişi seçildi."
            : "Stok hareketi ekranını açtım. Stok çıkışı seçildi.";
        return Publish(ShopReply.Ok(message), stock: true);
    });

    public Task<ShopReply> CountItemAsync(string? name, string? barcode, decimal? quantity, string? unit, string? mode)
        => Run(() => CountItemCoreAsync(name, barcode, quantity, unit, mode));

    public Task<ShopReply> SetCountQuantityAsync(decimal quantity, string? name)
        => Run(async () =>
        {
            // Negative counts are rejected before lookup. Zero is accepted and means none were
            // counted.
            if (quantity < 0)
                return Publish(ShopReply.Fail("Sayılan miktar negatif olamaz."));
            // With no name, resolution falls back to the current product. The null quantity means
            // that a multi-match stores a choice with HasQuantity false, so accepting it later
            // only selects the product and drops this quantity.
            var target = await ResolveProductAsync(name, null, null, null, null);
            if (target.Item2 is not null)
                return target.Item2;
            var line = _cart.Lines.FirstOrDefault(item => item.ProductId == target.Item1!.Id);
            // The product is not in the cart yet. It is made current and delegated with mode
            // "set"; CountItemCoreAsync switches to Count mode first, so the null name resolves to
            // this id and a new line gets the quantity.
            if (line is null)
            {
                _cart.CurrentProductId = target.Item1!.Id;
                return await CountItemCoreAsync(null, null, quantity, null, "set");
            }
            if (!ShopVoiceLogic.UnitsMatch(line.Unit, null))
                return Publish(ShopReply.Fail($"Bu ürünün birimi {line.Unit}."));
            line.CountedQty = quantity;
            _cart.CurrentProductId = line.ProductId;
            ClearPending();
            return Publish(ShopReply.Ok($"Sayılan miktar {ShopVoiceLogic.Qty(quantity)} {line.Unit} olarak güncellendi."));
        });

    public Task<ShopReply> RemoveLastAsync() => Run(() =>
    {
        if (_cart.Lines.Count == 0)
            return Task.FromResult(Publish(ShopReply.Fail("Silinecek ürün yok.")));
        // New lines are appended and increments don't move them, so this removes the most recently
        // added product, not the most recently changed one.
        var removed = _cart.Lines[^1];
        _cart.Lines.RemoveAt(_cart.Lines.Count - 1);
        // The current product moves to the new last line only when the removed line was current.
        // An emptied cart leaves it null.
        if (_cart.CurrentProductId == removed.ProductId)
            _cart.CurrentProductId = _cart.Lines.LastOrDefault()?.ProductId;
        ClearPending();
        return Task.FromResult(Publish(ShopReply.Ok("Son eklenen ürün silindi.")));
    });

    public Task<ShopReply> ShowCountAsync() => Run(async () =>
    {
        if (_cart.Lines.Count == 0)
            return Publish(ShopReply.Ok("Sayım sepeti boş."));
        var items = string.Join(", ", _cart.Lines.Select(line => $"{line.Name} {ShopVoiceLogic.Qty(line.CountedQty)} {line.Unit}"));
        return Publish(ShopReply.Ok($"Sayım sepetinde {_cart.Lines.Count} ürün var: {items}."));
    });

    public Task<ShopReply> RequestSaveCountAsync() => Run(async () =>
    {
        if (_cart.Lines.Count == 0)
            return Publish(ShopReply.Fail("Sayım sepeti boş."));
        // Each line's SystemQty is refreshed from the database so the question reflects current
        // stock. WriteCountAsync reads stock again inside its transaction anyway.
        await RefreshSnapshotsAsync();
        // The pending item carries no data. Confirming writes whatever the cart holds at
        // confirmation time.
        _pending = new PendingWork { Kind = "save-count" };
        PendingMessage = $"Sayım sepetinde {_cart.Lines.Count} ürün bulunuyor. Sayılan miktarlar mevcut stokların yerine geçecek. Emin misiniz?";
        return Publish(ShopReply.Confirm(PendingMessage));
    });

    public Task<ShopReply> CancelCountAsync() => Run(async () =>
    {
        _cart.Clear();
        ClearPending();
        // Count mode is kept, so products found after cancelling are added to a new count.
        _mode = AssistMode.Count;
        return Publish(ShopReply.Ok("Sayım iptal edildi. Stok değişmedi."));
    });

    public Task<ShopReply> PrepareStockAsync(decimal quantity, string? unit)
        => Run(() => PrepareStockCoreAsync(quantity, unit));

    public Task<ShopReply> ConfirmPendingAsync() => Run(ConfirmCoreAsync);

    public Task<ShopReply> CancelPendingAsync() => Run(async () =>
    {
        // Cancelling with nothing pending is reported as success, not failure.
        if (_pending is null)
            return Publish(ShopReply.Ok("Bekleyen işlem yok."));
        ClearPending();
        return Publish(ShopReply.Ok("İşlem iptal edildi. Stok değişmedi."));
    });

    public Task<ShopReply> ResolveDuplicateAsync(string? mode)
        => Run(() => ResolveDuplicateCoreAsync(mode));

    public Task<ShopReply> AcceptChoiceAsync(int productId)
        => Run(() => AcceptChoiceCoreAsync(productId));

    public Task<ShopReply> FindProductAsync(string? name, string? barcode)
        => Run(() => FindCoreAsync(name, barcode));

    /// <summary>
    /// Barcodes take the find path with no name, so the current mode decides whether the product is
    /// counted, added to the stock draft or only announced.
    /// </summary>
    public Task<ShopReply> HandleBarcodeAsync(string code)
        => Run(() => FindCoreAsync(null, code));

    public Task<ShopReply> OpenCameraAsync() => Run(async () =>
    {
        var reply = await _camera.OpenAsync();
        Changed?.Invoke();
        // A failed open is returned unpublished, so status texts keep their old value, although
        // Changed has already fired.
        return reply.Ok ? Publish(ShopReply.Ok(reply.Message)) : ShopReply.Fail(reply.Message);
    });

    public Task<ShopReply> CloseCameraAsync() => Run(async () =>
    {
        await _camera.CloseAsync();
        Changed?.Invoke();
        return ShopReply.Ok("Kamerayı kapattım.");
    });

    public Task<ShopReply> ReadNextBarcodeAsync() => Run(async () =>
    {
        // The camera is opened on demand. The next read is armed only if the open succeeded.
        if (!_camera.IsOpen)
        {
            var open = await _camera.OpenAsync();
            Changed?.Invoke();
            if (!open.Ok)
                return Publish(ShopReply.Fail(open.Message));
        }
        _camera.ArmNext();
        return Publish(ShopReply.Ok("Sonraki barkodu gösterin."));
    });

    public Task<ShopReply> CommitStockFromScreenAsync() => Run(async () =>
    {
        // Any pending save-stock is dropped first, so it cannot be confirmed later and written a
        // second time. This path skips the product and quantity match that ConfirmCoreAsync
        // checks.
        ClearPending();
        return await WriteStockAsync();
    });

    /// <summary>
    /// Writes without a confirmation step and leaves _pending as it is. A leftover save-count
    /// confirmed after a successful write meets an empty cart and fails.
    /// </summary>
    public Task<ShopReply> CommitCountFromScreenAsync() => Run(WriteCountAsync);

    /// <summary>
    /// Not gated. It raises Changed only when something was actually dropped.
    /// </summary>
    public void InvalidatePending()
    {
        if (_pending is null)
            return;
        ClearPending();
        Changed?.Invoke();
    }

    /// <summary>
    /// Shared by direct counting, by SetCountQuantityAsync for new lines and by
    /// AcceptChoiceCoreAsync. Resolution happens after Count mode is set, so a null name targets
    /// the cart's current product.
    /// </summary>
    private async Task<ShopReply> CountItemCoreAsync(string? name, string? barcode, decimal? quantity, string? unit, string? mode)
    {
        if (string.IsNullOrEmpty(_cart.DraftId))
            _cart.DraftId = Guid.NewGuid().ToString("N");
        _mode = AssistMode.Count;
        var target = await ResolveProductAsync(name, barcode, quantity, unit, mode);
        if (target.Item2 is not null)
            return target.Item2;
        var product = target.Item1!;
        // No quantity means a plain scan. Since the mode is now Count, SelectOnly adds one unit or
        // increments the existing line.
        if (quantity is null)
            return SelectOnly(product);
        if (quantity < 0)
            return Publish(ShopReply.Fail("Sayılan miktar negatif olamaz."));
        if (!ShopVoiceLogic.UnitsMatch(product.Unit, unit))
            return Publish(ShopReply.Fail($"Bu ürünün birimi {product.Unit}. {unit} ile kaydedemem."));

        var existing = _cart.Lines.FirstOrDefault(item => item.ProductId == product.Id);
        var choice = ShopCommandService.NormalizeMode(mode);
        // The product is already counted and no add/set word was given. The quantity is parked as
        // a "duplicate" question and the line stays unchanged until ResolveDuplicateCoreAsync gets
        // an answer.
        if (existing is not null && choice is null)
        {
            _pending = new PendingWork
            {
                Kind = "duplicate",
                ProductId = product.Id,
                Quantity = quantity.Value,
                Unit = unit
            };
            PendingMessage = "Bu ürün sayım sepetinde. Miktarı değiştirmek mi yoksa eklemek mi istiyorsunuz?";
            _cart.CurrentProductId = product.Id;
            return Publish(ShopReply.Choice(PendingMessage));
        }

        // Example with an existing line of 3 and a quantity of 2: "ekle" adds, giving 5; "yap" or
        // "set" replaces, giving 2. With no existing line and no mode, a new line of 2 is created.
        return ApplyCount(product, existing, quantity.Value, choice == "add", replacing: choice != "add");
    }

    private async Task<ShopReply> ResolveDuplicateCoreAsync(string? mode)
    {
        // Only a "duplicate" question is answered here. Other pending kinds make this fail and are
        // left in place.
        if (_pending?.Kind != "duplicate")
            return Publish(ShopReply.Fail("Değiştirme veya ekleme bekleyen bir ürün yok."));
        var action = ShopCommandService.NormalizeMode(mode);
        // An unrecognised word keeps the question pending and asks again.
        if (action is null)
            return Publish(ShopReply.Choice("Miktarı değiştirmek mi yoksa eklemek mi istediğinizi söyleyin."));
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        // The product is re-read so that a line removed since the question can be recreated with
        // current stock and unit, and so that a deleted product ends the question.
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(item => item.Id == _pending.ProductId);
        if (product is null)
        {
            ClearPending();
            return Publish(ShopReply.Fail("Ürün bulunamadı."));
        }
        var quantity = _pending.Quantity;
        // The line is looked up again because the cart may have changed between the question and
        // the answer.
        var line = _cart.Lines.FirstOrDefault(item => item.ProductId == product.Id);
        ClearPending();
        return ApplyCount(product, line, quantity, add: action == "add", replacing: action != "add");
    }

    private async Task<ShopReply> AcceptChoiceCoreAsync(int productId)
    {
        // The id must be one of the choices offered by the last multi-match, which
        // ResolveProductAsync stored.
        var choice = _cart.Choices.FirstOrDefault(item => item.Id == productId);
        if (choice is null)
            return Publish(ShopReply.Fail("Seçilen ürün listede yok."));
        // Quantity comes from the pending item only if it is a "choice". Unit and mode are used
        // only when hasQuantity is set, which also requires a "choice".
        decimal? quantity = _pending?.Kind == "choice" ? _pending.Quantity : null;
        var unit = _pending?.Unit;
        var mode = _pending?.Mode;
        var hasQuantity = _pending?.Kind == "choice" && _pending.HasQuantity;
        ClearPending();
        _cart.Choices.Clear();
        // Without a parked quantity the chosen product is treated like a scan, so its effect
        // depends on the mode.
        if (!hasQuantity)
        {
            await using var scope = _scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            var product = await db.Products.AsNoTracking().FirstAsync(item => item.Id == productId);
            return SelectOnly(product);
        }
        // The chosen product is made current and resolved by its id, so the name is not searched
        // again.
        _cart.CurrentProductId = choice.Id;
        return await CountItemCoreAsync(null, null, quantity, unit, mode);
    }

    private async Task<ShopReply> FindCoreAsync(string? name, string? barcode)
    {
        var target = await ResolveProductAsync(name, barcode, null, null, null);
        if (target.Item2 is not null)
            return target.Item2;
        return SelectOnly(target.Item1!);
    }

    /// <summary>
    /// Handles a product found without a quantity. It makes the product current and clears earlier
    /// choices; what else happens depends on the mode.
    /// </summary>
    private ShopReply SelectOnly(Product product)
    {
        _cart.Choices.Clear();
        _cart.CurrentProductId = product.Id;
        if (_mode == AssistMode.Stock)
        {
            ClearPending();
            // The product goes to the stock draft with no quantity; the quantity is set later
            // through PrepareStockAsync.
            _stock.AddOrIncrement(product, null);
            _stock.StatusText = $"{product.Name} stok sepetine eklendi.";
            return Publish(ShopReply.Ok(_stock.StatusText), stock: true);
        }

        if (_mode == AssistMode.Count)
        {
            ClearPending();
            if (string.IsNullOrEmpty(_cart.DraftId))
                _cart.DraftId = Guid.NewGuid().ToString("N");
            // Reading a product without a quantity adds one physical counted
            // item. If it is already present, scanning increments it. Stock is
            // deliberately not changed until the user saves the count.
            var existing = _cart.Lines.FirstOrDefault(item => item.ProductId == product.Id);
            if (existing is null)
            {
                // The status text is overwritten after ApplyCount has published, so the screen
                // shows this text while the returned reply carries ApplyCount's message.
                var added = ApplyCount(product, null, 1, false, false);
                _cart.StatusText = $"{product.Name} sayım sepetine eklendi. Stok henüz değişmedi.";
                return added;
            }
            // Example: an existing line of 2 becomes 3, and the status text reports 3.
            var incremented = ApplyCount(product, existing, 1, true, false);
            _cart.StatusText = $"{product.Name} sayılan miktar {ShopVoiceLogic.Qty(existing.CountedQty)} {existing.Unit}.";
            return incremented;
        }

        // Mode None only reports the find. The product was still made current above, so later
        // commands without a name target it.
        return Publish(ShopReply.Ok($"{product.Name} bulundu."));
    }

    /// <summary>
    /// A new line gets the database stock as SystemQty and the quantity as its count. An existing
    /// line either adds the quantity or replaces the count. The replacing flag only chooses the
    /// wording.
    /// </summary>
    private ShopReply ApplyCount(Product product, CountLine? line, decimal quantity, bool add, bool replacing)
    {
        var added = line is null;
        if (line is null)
        {
            line = new CountLine
            {
                ProductId = product.Id,
                Name = product.Name,
                Barcode = product.Barcode,
                Unit = product.Unit,
                SystemQty = product.StockQuantity,
                CountedQty = quantity
            };
            _cart.Lines.Add(line);
        }
        else if (add)
            line.CountedQty += quantity;
        else
            line.CountedQty = quantity;
        _cart.CurrentProductId = product.Id;
        _cart.Choices.Clear();
        string text;
        if (added)
            text = $"{ShopVoiceLogic.Qty(quantity)} {line.Unit} sayım sepetine eklendi.";
        else if (add)
            text = $"{ShopVoiceLogic.Qty(quantity)} {line.Unit} eklendi. Yeni sayılan miktar {ShopVoiceLogic.Qty(line.CountedQty)} {line.Unit}.";
        else if (replacing)
            text = $"Sayılan miktar {ShopVoiceLogic.Qty(line.CountedQty)} {line.Unit} olarak değiştirildi.";
        else
            text = $"{ShopVoiceLogic.Qty(line.CountedQty)} {line.Unit} sayım sepetine eklendi.";
        return Publish(ShopReply.Ok(text));
    }

    /// <summary>
    /// Stages a single-product stock movement and asks for confirmation. Nothing is written until
    /// ConfirmCoreAsync or a screen commit.
    /// </summary>
    private async Task<ShopReply> PrepareStockCoreAsync(decimal quantity, string? unit)
    {
        _mode = AssistMode.Stock;
        if (_stock.Product is null)
            return Publish(ShopReply.Fail("Önce ürünü seçin veya barkodu okutun."), stock: true);
        // Unlike counts, stock movements need a strictly positive quantity.
        if (quantity <= 0)
            return Publish(ShopReply.Fail("Miktar sıfırdan büyük olmalıdır."), stock: true);
        if (!ShopVoiceLogic.UnitsMatch(_stock.Product.Unit, unit))
            return Publish(ShopReply.Fail($"Bu ürünün birimi {_stock.Product.Unit}. {unit} ile kaydedemem."), stock: true);

        // Prepare against the actual persisted stock, never a stale screen
        // value. Two devices may have changed stock since the product opened.
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        var fresh = await db.Products.AsNoTracking().FirstOrDefaultAsync(item => item.Id == _stock.Product.Id);
        if (fresh is null)
            return Publish(ShopReply.Fail("Ürün bulunamadı."), stock: true);
        // The draft product is updated with the database values so the screen and later checks use
        // them.
        _stock.Product.StockQuantity = fresh.StockQuantity;
        _stock.Product.Unit = fresh.Unit;
        // Example: with stock 5, an outbound 7 is rejected; an outbound 5 is allowed and leaves 0.
        if (!_stock.Inbound && quantity > fresh.StockQuantity)
            return Publish(ShopReply.Fail($"Stok çıkışı mevcut stoktan fazla olamaz. Mevcut stok: {ShopVoiceLogic.Qty(fresh.StockQuantity)} {fresh.Unit}."), stock: true);

        // ConfirmCoreAsync compares this against the pending quantity to detect edits made after
        // preparing.
        _stock.Quantity = quantity;
        var line = _stock.Lines.FirstOrDefault(l => l.ProductId == fresh.Id);
        if (line is null)
        {
            // The quantity is set again after AddOrIncrement so the line holds exactly this
            // quantity. On an existing line the quantity is replaced, not added.
            line = _stock.AddOrIncrement(fresh, quantity);
            line.Quantity = quantity;
        }
        else
        {
            line.Quantity = quantity;
            line.StockQuantity = fresh.StockQuantity;
        }
        // Example with stock 10 and quantity 4: inbound gives 14 and outbound gives 6.
        var after = _stock.Inbound ? fresh.StockQuantity + quantity : fresh.StockQuantity - quantity;
        var action = _stock.Inbound ? "stok girişi" : "stok çıkışı";
        _pending = new PendingWork { Kind = "save-stock", ProductId = fresh.Id, Quantity = quantity };
        PendingMessage = $"{ShopVoiceLogic.Qty(quantity)} {fresh.Unit} {action} hazır. İşlem sonrası stok {ShopVoiceLogic.Qty(after)} {fresh.Unit} olacak. Kaydedeyim mi?";
        _stock.StatusText = PendingMessage;
        return Publish(ShopReply.Confirm(PendingMessage), stock: true);
    }

    private async Task<ShopReply> ConfirmCoreAsync()
    {
        var pending = _pending;
        var question = PendingMessage;
        if (pending is null)
            return Publish(ShopReply.Fail("Onay bekleyen işlem yok."));
        // Cleared before acting, so a failed write leaves nothing to confirm. The "duplicate" and
        // "choice" kinds are restored right away because they need an answer, not a yes.
        ClearPending();
        if (pending.Kind is "duplicate" or "choice")
        {
            _pending = pending;
            PendingMessage = question;
            var message = pending.Kind == "duplicate" ? "Miktarı değiştirmek mi yoksa eklemek mi istediğinizi söyleyin." : question ?? "Listeden ürünü seçin.";
            return Publish(ShopReply.Choice(message));
        }
        if (pending.Kind == "save-count")
            return await WriteCountAsync();
        if (pending.Kind == "save-stock")
        {
            // If the draft product or quantity changed since preparing, the confirmation is
            // refused. Since pending is already cleared, the movement must be prepared again.
            if (_stock.Product?.Id != pending.ProductId || _stock.Quantity != pending.Quantity)
                return Publish(ShopReply.Fail("Onay, değişen işlemle eşleşmiyor. Yeniden hazırlayın."), stock: true);
            return await WriteStockAsync();
        }
        return Publish(ShopReply.Fail("Bu onay artık geçerli değil."));
    }

    private async Task<ShopReply> WriteCountAsync()
    {
        if (_cart.Lines.Count == 0)
            return Publish(ShopReply.Fail("Sayım sepeti boş."));
        // Without a draft id a new Guid is used, so its keys will not match those of any retry.
        var draftId = string.IsNullOrEmpty(_cart.DraftId) ? Guid.NewGuid().ToString("N") : _cart.DraftId;
        // A copied list, so both passes below work on the same lines and in the same order.
        var lines = _cart.Lines.ToList();
        if (lines.Any(line => line.CountedQty < 0))
            return Publish(ShopReply.Fail("Sayılan miktar negatif olamaz."));

        // One transaction. A deterministic key per count draft and product
        // makes retries harmless and keeps stock/history consistent.
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        await using var tx = await db.Database.BeginTransactionAsync();
        var entities = new List<Product>();
        // The first pass loads every tracked product before any change. If one is missing, the
        // method returns and the transaction is disposed uncommitted.
        foreach (var line in lines)
        {
            var entity = await db.Products.FirstOrDefaultAsync(item => item.Id == line.ProductId);
            if (entity is null)
                return Publish(ShopReply.Fail("Sayım kaydedilemedi. Ürün bulunamadı. Stok değişmedi."));
            entities.Add(entity);
        }
        // The count replaces stock rather than adjusting it. Example: stock 10 counted as 7 gives
        // an outbound movement of 3 with before 10 and after 7; counted as 12, it gives an inbound
        // movement of 2.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var entity = entities[i];
            var before = entity.StockQuantity;
            var after = line.CountedQty;
            entity.StockQuantity = after;
            entity.UpdatedAt = DateTime.UtcNow;
            var difference = after - before;
            // With no difference, stock and UpdatedAt are still assigned, but no movement is
            // recorded.
            if (difference == 0)
                continue;
            var key = ShopCommandService.CountKey(draftId, entity.Id);
            // An existing movement with this key is not added again. The stock assignment above
            // still stands.
            if (await db.StockMovements.AnyAsync(item => item.OperationKey == key))
                continue;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = entity.Id,
                IsInbound = difference > 0,
                Quantity = Math.Abs(difference),
                StockBefore = before,
                StockAfter = after,
                Note = "Sayım",
                OperationKey = key,
                CreatedAt = DateTime.Now
            });
        }

        try
        {
            // Commit only once stock and its movement history are stable.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        catch
        {
            // Any exception from saving or committing ends here before the cart is cleared. The
            // transaction is disposed uncommitted, and the cart stays, so a retry reuses the draft
            // id and keys.
            return Publish(ShopReply.Fail("Sayım kaydedilemedi. Stok değişmedi."));
        }
        _cart.Clear();
        _cart.StatusText = "Sayım başarıyla kaydedildi.";
        return Publish(ShopReply.Ok("Sayım başarıyla kaydedildi."));
    }

    /// <summary>
    /// Writes every positive stock-draft line in one transaction, all in the draft's single
    /// direction.
    /// </summary>
    private async Task<ShopReply> WriteStockAsync()
    {
        var inbound = _stock.Inbound;
        var note = string.IsNullOrWhiteSpace(_stock.Note) ? null : _stock.Note.Trim();
        var lines = _stock.Lines.Where(l => l.Quantity > 0).ToList();
        // Falls back to a one-line cart built from the draft product when no line has a quantity.
        // Its key comes from the draft or from a new Guid.
        if (lines.Count == 0 && _stock.Product is not null && _stock.Quantity > 0)
        {
            lines.Add(new StockCartLine
            {
                ProductId = _stock.Product.Id,
                Name = _stock.Product.Name,
                Barcode = _stock.Product.Barcode,
                ProductCode = _stock.Product.ProductCode,
                Unit = string.IsNullOrWhiteSpace(_stock.Product.Unit) ? "Adet" : _stock.Product.Unit,
                ImagePath = _stock.Product.ImagePath,
                StockQuantity = _stock.Product.StockQuantity,
                Quantity = _stock.Quantity,
                IsWeighted = StockDraftService.IsDecimalUnit(_stock.Product),
                OperationKey = string.IsNullOrWhiteSpace(_stock.OperationKey) ? Guid.NewGuid().ToString("N") : _stock.OperationKey
            });
        }
        if (lines.Count == 0)
        {
            return Publish(ShopReply.Fail("Sepet boş. Önce ürün ekleyin."), stock: true);
        }

        // One write, one transaction, one snapshot evaluation.
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        await using var tx = await db.Database.BeginTransactionAsync();
        // Products are loaded in one tracked query and mapped by id for both passes.
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToListAsync();
        var productMap = products.ToDictionary(p => p.Id);
        // Every line is validated before any stock changes, so one bad line rejects the whole
        // batch.
        foreach (var line in lines)
        {
            if (!productMap.TryGetValue(line.ProductId, out var product))
            {
                return Publish(ShopReply.Fail($"Ürün bulunamadı: {line.Name}. Stok değişmedi."), stock: true);
            }
            if (line.Quantity <= 0)
            {
                return Publish(ShopReply.Fail($"{product.Name} için miktar sıfırdan büyük olmalıdır."), stock: true);
            }
            if (!inbound && line.Quantity > product.StockQuantity)
            {
                // The database stock is copied onto the line so the screen can show what is really
                // there.
                line.StockQuantity = product.StockQuantity;
                return Publish(ShopReply.Fail($"Stok çıkışı mevcut stoktan fazla olamaz. {product.Name} — mevcut: {ShopVoiceLogic.Qty(product.StockQuantity)} {product.Unit}."), stock: true);
            }
        }

        var written = 0;
        foreach (var line in lines)
        {
            var product = productMap[line.ProductId];
            // A line whose key already has a movement is skipped and not counted. Example: three
            // lines with one already recorded report 2 products.
            if (await db.StockMovements.AnyAsync(item => item.OperationKey == line.OperationKey))
                continue;
            var before = product.StockQuantity;
            var after = inbound ? before + line.Quantity : before - line.Quantity;
            product.StockQuantity = after;
            product.UpdatedAt = DateTime.UtcNow;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = product.Id,
                IsInbound = inbound,
                Quantity = line.Quantity,
                StockBefore = before,
                StockAfter = after,
                Note = note,
                OperationKey = line.OperationKey,
                CreatedAt = DateTime.Now
            });
            written++;
        }

        try
        {
            // Commit only once stock and its movement history are stable.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        catch
        {
            return Publish(ShopReply.Fail("Hareket kaydedilemedi. Stok değişmedi."), stock: true);
        }
        // The draft cart is cleared only after the commit succeeded.
        _stock.ClearCart();
        var message = inbound ? $"{written} ürün için stok girişi kaydedildi." : $"{written} ürün için stok çıkışı kaydedildi.";
        _stock.StatusText = message;
        return Publish(ShopReply.Ok(message), stock: true);
    }

    /// <summary>
    /// Runs through the gated HandleBarcodeAsync. Speech errors are ignored so that a failing
    /// announcer never faults the scan handler.
    /// </summary>
    private async Task AnnounceBarcodeAsync(string code)
    {
        var reply = await HandleBarcodeAsync(code);
        if (Announce is not null && !string.IsNullOrWhiteSpace(reply.Message))
        {
            try { await Announce(reply.Message); } catch { }
        }
    }

    /// <summary>
    /// Only the SystemQty snapshots of the cart lines change. Lines whose product no longer exists
    /// keep their old value.
    /// </summary>
    private async Task RefreshSnapshotsAsync()
    {
        if (_cart.Lines.Count == 0) return;
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        var ids = _cart.Lines.Select(line => line.ProductId).ToList();
        var products = await db.Products.AsNoTracking().Where(item => ids.Contains(item.Id)).ToListAsync();
        foreach (var line in _cart.Lines)
        {
            var product = products.FirstOrDefault(item => item.Id == line.ProductId);
            if (product is not null)
                line.SystemQty = product.StockQuantity;
        }
    }

    /// <summary>
    /// Priority: a barcode first, then with no name the current product, else a name search.
    /// Exactly one tuple item is non-null, and a returned reply is already published.
    /// </summary>
    private async Task<(Product?, ShopReply?)> ResolveProductAsync(string? name, string? barcode, decimal? quantity, string? unit, string? mode)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        if (!string.IsNullOrWhiteSpace(barcode))
        {
            // Exact match on the trimmed barcode. The first row found is taken.
            var code = barcode.Trim();
            var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(item => item.Barcode == code);
            if (product is null)
                return (null, Publish(ShopReply.Fail("Bu barkoda ait ürün bulunamadı.")));
            return (product, null);
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            // In Stock mode the selected/prepared product is in _stock.Product.
            var currentId = _mode == AssistMode.Stock && _stock.Product is not null
                ? _stock.Product.Id
                : _cart.CurrentProductId ?? _stock.Product?.Id;
            if (currentId is null)
                return (null, Publish(ShopReply.Fail("Ürün seçin.")));
            var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(item => item.Id == currentId);
            return product is null ? (null, Publish(ShopReply.Fail("Ürün bulunamadı."))) : (product, null);
        }

        // All products are loaded and filtered in memory with Turkish culture rules, so the
        // case-insensitive contains test follows Turkish casing. Matches are ordered by name and
        // capped at 8.
        var term = name.Trim();
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var rows = await db.Products.AsNoTracking().ToListAsync();
        var matches = rows
            .Where(item => culture.CompareInfo.IndexOf(item.Name, term, System.Globalization.CompareOptions.IgnoreCase) >= 0)
            .OrderBy(item => item.Name)
            .Take(8)
            .ToList();
        if (matches.Count == 0)
            return (null, Publish(ShopReply.Fail("Bu ada uygun ürün bulunamadı.")));
        if (matches.Count == 1)
            return (matches[0], null);

        // With several matches, the choices and a "choice" question are stored. The question
        // carries quantity, unit and mode for AcceptChoiceCoreAsync and replaces any other pending
        // item.
        _cart.Choices.Clear();
        _cart.Choices.AddRange(matches.Select(item => new ProductChoice
        {
            Id = item.Id,
            Name = item.Name,
            Barcode = item.Barcode,
            StockQuantity = item.StockQuantity,
            Unit = item.Unit
        }));
        _pending = new PendingWork
        {
            Kind = "choice",
            Quantity = quantity ?? 0m,
            HasQuantity = quantity is not null,
            Unit = unit,
            Mode = mode
        };
        PendingMessage = "Birden fazla ürün bulundu: " + string.Join(", ", matches.Select(item => item.Name)) + ". Hangisini seçeyim?";
        return (null, Publish(ShopReply.Choice(PendingMessage)));
    }

    private ShopReply Publish(ShopReply reply, bool stock = false)
    {
        // Stock replies set the draft's status text and count replies the cart's. The cart is
        // touched in both cases.
        if (stock) _stock.StatusText = reply.Message;
        else _cart.StatusText = reply.Message;
        _cart.Touch();
        if (stock) _stock.Touch();
        Changed?.Invoke();
        return reply;
    }

    private void ClearPending()
    {
        _pending = null;
        PendingMessage = null;
    }

    /// <summary>
    /// The semaphore does not re-enter. Code running inside an action must call the Core methods,
    /// not public actions, or it waits on itself.
    /// </summary>
    private async Task<ShopReply> Run(Func<Task<ShopReply>> action)
    {
        await _gate.WaitAsync();
        try { return await action(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Lower-cases, folds Turkish letters to ASCII and maps synonyms. Example: "Değiştir" becomes
    /// "degistir", which maps to "set". Unknown words give null.
    /// </summary>
    private static string? NormalizeMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
            return null;
        var value = mode.Trim().ToLowerInvariant()
            .Replace("ğ", "g").Replace("ı", "i").Replace("ş", "s")
            .Replace("ü", "u").Replace("ö", "o").Replace("ç", "c");
        return value switch
        {
            "add" or "ekle" or "topla" => "add",
            "set" or "yap" or "degistir" or "guncelle" => "set",
            _ => null
        };
    }

    /// <summary>
    /// SHA-256 of "count|draft|product" in UTF-8, as uppercase hex cut to 32 characters. The same
    /// draft and product always give the same key.
    /// </summary>
    private static string CountKey(string draftId, int productId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"count|{draftId}|{productId}")))[..32];
}
