/*
 * Runs the point-of-sale screen: a cashier login, then a filter rail, a product grid and a cart
 * panel for whichever cart CartState marks as active. Product taps, barcodes from the search
 * bridge and camera reads all go into the active cart through AddToCart. CartState then notifies
 * subscribers, and this page re-renders through Refresh. Payment goes through PayAsync, which
 * collects the dialogs the method needs and prints on the enabled register via PrintFiscalAsync.
 * Only after that does SaveSaleAsync write the sale, its lines, stock and the account balance in
 * one transaction. Event subscriptions made in OnInitializedAsync are removed in Dispose, because
 * the services outlive the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using MudBlazor;
using IxveRo.Components.Pages.SalesComponents;
using IxveRo.Components.Shared;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services;
using IxveRo.Services.Cloud;
using IxveRo.Services.Device;
using IxveRo.Services.Payment;
using IxveRo.Services.Payment.Hugin;
using IxveRo.Services.Payment.Pavo;
using IxveRo.Services.Payment.ProPay;
using IxveRo.Services.Scale;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Pages;

/// <summary>
/// Satış (POS) ekranı: kasiyer girişi, ürün ızgarası, dört sepet ve ödeme. Yazarkasa açıksa fiş
/// önce cihazda kesilir; satış, satırları, stok ve cari ancak ondan sonra tek işlemde kaydedilir.
/// </summary>
[Route("/")]
[Route("/sales")]
public class Sales : ComponentBase, IDisposable
{
    [Inject] private CartStateService CartState { get; set; } = default!;
    [Inject] private SalesSearchBridge Bridge { get; set; } = default!;
    [Inject] private SalesWarmupService Warmup { get; set; } = default!;
    [Inject] private IScaleBarcodeService ScaleBarcode { get; set; } = default!;
    [Inject] private IBarcodeCamera Camera { get; set; } = default!;
    [Inject] private ICashRegisterService CashRegister { get; set; } = default!;
    [Inject] private IHuginPcLinkService Hugin { get; set; } = default!;
    [Inject] private IPavoRestService Pavo { get; set; } = default!;
    [Inject] private IProPayService ProPay { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private CloudSyncCoordinator CloudSync { get; set; } = default!;
    [Inject] private ITabletExitService TabletExit { get; set; } = default!;

    /// <summary>
    /// Set at start-up from the stored cashier name and by LoginAsync; nothing in this class sets
    /// it back to false.
    /// </summary>
    private bool _loggedIn;
    private string _username = "";
    private string _password = "";
    private List<ProductGroup> _categories = new();
    private List<SalesProductCardDto> _products = new();
    private List<QuickMenuGroupRow> _quickMenu = new();
    /// <summary>"" tümü, "fav" favoriler, "g{Id}" ürün grubu, "q{CloudGroupId}" hızlı menü grubu.</summary>
    private string _filter = "";
    private string _search = "";
    /// <summary>
    /// Re-read at the start of every payment, so a register enabled or disabled in settings takes
    /// effect on the next sale.
    /// </summary>
    private CashRegisterMasterSettings _master = new();
    private Customer? _customer;
    /// <summary>PAVO faturalı satışın müşterisi; bir sonraki satışla gönderilir.</summary>
    private PavoCustomerParty? _party;
    /// <summary>
    /// Shows the pay buttons. It is closed by switching or clearing carts and after a completed
    /// sale.
    /// </summary>
    private bool _payOpen;
    /// <summary>
    /// Set only around the device and save steps. While it is true, the pay buttons are disabled
    /// and further PayAsync calls return immediately.
    /// </summary>
    private bool _paying;
    /// <summary>
    /// The Id of the last sale this page instance saved; while it is null the receipt-copy menu
    /// item stays disabled.
    /// </summary>
    private int? _lastSaleId;

    /// <summary>
    /// Looked up on every access, so after a tab switch it returns the newly active cart's list.
    /// </summary>
    private List<CartItem> Cart => CartState.Carts[CartState.ActiveCartIndex];

    private bool MealCardOffered => _master.IsEnabled && _master.ActiveBrand == CashRegisterBrand.Pavo;

    /// <summary>
    /// Emitted as markup on every render. It sets up the three-column layout: a 150px rail, the
    /// flexible product grid and a 380px cart panel.
    /// </summary>
    private const string Style = @"<style>
    .nx-sales { display: grid; grid-template-columns: 150px 1fr 380px; gap: 10px; padding: 10px; height: calc(100vh - 60px); box-sizing: border-box; }
    .nx-sales-rail, .nx-sales-grid, .nx-sales-lines { overflow-y: auto; }
    .nx-sales-rail { display: flex; flex-direction: column; gap: 6px; }
    .nx-sales button { border: 1px solid var(--mud-palette-lines-default); border-radius: 8px; background: var(--mud-palette-surface); color: inherit; cursor: pointer; font: inherit; }
    .nx-sales-rail button, .nx-sales-tabs button { padding: 10px 8px; text-align: left; font-weight: 600; }
    .nx-sales button.is-active { background: var(--mud-palette-primary); color: var(--mud-palette-primary-text); }
    .nx-sales-grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(140px, 1fr)); gap: 8px; align-content: start; }
    .nx-sale-card { display: flex; flex-direction: column; justify-content: space-between; gap: 6px; min-height: 90px; padding: 10px; text-align: left; font-weight: 600; }
    .nx-sale-card img { width: 100%; height: 70px; object-fit: contain; }
    .nx-sale-card-price { color: var(--mud-palette-primary); font-weight: 800; }
    .nx-sales-cart { display: flex; flex-direction: column; gap: 8px; min-height: 0; padding: 10px; border-radius: 12px; background: var(--mud-palette-surface); }
    .nx-sales-tabs { display: grid; grid-template-columns: repeat(4, 1fr); gap: 4px; }
    .nx-sales-lines { flex: 1; }
    .nx-sale-line { display: flex; align-items: center; gap: 6px; padding: 6px 0; border-bottom: 1px solid var(--mud-palette-lines-default); }
    .nx-sale-line-name { flex: 1; min-width: 0; }
    .nx-sale-line small { display: block; color: var(--mud-palette-text-secondary); }
    .nx-sale-line button { min-width: 32px; height: 32px; }
    .nx-sales-total { display: flex; justify-content: space-between; font-size: 1.4rem; font-weight: 800; }
    .nx-sales-pay { display: grid; grid-template-columns: 1fr 1fr; gap: 6px; }
    .nx-sales .nx-sales-pay button { min-height: 52px; border: 0; color: #fff; font-weight: 800; }
    .nx-sales-pay .cash { background: #16a34a; } .nx-sales-pay .card { background: #0ea5e9; }
    .nx-sales-pay .account { background: #f59e0b; } .nx-sales-pay .split { background: #7c3aed; } .nx-sales-pay .meal { background: #db2777; }
    .nx-login { max-width: 360px; margin: 8vh auto; padding: 24px; display: flex; flex-direction: column; gap: 12px; }
</style>";

    protected override async Task OnInitializedAsync()
    {
        // Any non-blank stored full name counts as logged in, so the cashier stays logged in
        // across page visits and app restarts.
        _loggedIn = !string.IsNullOrWhiteSpace(Preferences.Default.Get("CurrentUserFullName", ""));
        // Picks up search text typed before the page opened; later changes arrive through
        // OnSearchChanged.
        _search = Bridge.SearchQuery;
        // Servisler sayfadan uzun yaşar; her abonelik Dispose'da kaldırılır. İlk await'ten önce abone olunur:
        // sayfa o await sırasında bırakılırsa Dispose zaten çalışmıştır ve sonradan eklenen abonelik kalırdı.
        CartState.OnStateChanged += Refresh;
        Warmup.CatalogChanged += OnCatalogChanged;
        Bridge.SearchQueryChanged += OnSearchChanged;
        Bridge.BarcodeSubmitted += OnBarcode;
        Bridge.BarcodeClicked += OnCameraClicked;
        Bridge.FavoritesClicked += OnFavoritesClicked;
        Camera.BarcodeRead += OnBarcode;
        // Until these awaits finish, the page renders with an empty catalog and default settings,
        // which hides the register-specific menu items.
        await CartState.LoadStateAsync();
        _master = await CashRegister.GetMasterSettingsAsync();
        await LoadCatalogAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Satış | PelvaZa")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, Style);
        // Before login, only the title, the style block and the login form are rendered.
        if (!_loggedIn)
        {
            builder.AddContent(4, LoginForm());
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "nx-sales");

        builder.OpenElement(7, "nav");
        builder.AddAttribute(8, "class", "nx-sales-rail");
        builder.AddContent(9, FilterButton("", "Tümü"));
        builder.AddContent(10, FilterButton("fav", "Favoriler"));
        // Every button in the loop reuses sequence 11 and has no key, so the diff matches buttons
        // by position.
        foreach (var group in _categories)
            builder.AddContent(11, FilterButton("g" + group.Id, group.Name));
        foreach (var menu in _quickMenu)
            builder.AddContent(12, FilterButton("q" + menu.CloudGroupId, menu.Name));
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "nx-sales-grid");
        // Filtering runs on every render from the current search text and filter key.
        foreach (var product in VisibleProducts())
            builder.AddContent(15, ProductCard(product));
        builder.CloseElement();

        builder.AddContent(16, CartPanel());
        builder.CloseElement();
    }

    private RenderFragment LoginForm() => b =>
    {
        b.OpenComponent<MudPaper>(0);
        b.AddComponentParameter(1, "Class", "nx-login");
        b.AddComponentParameter(2, "Elevation", 3);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudText>(4);
            form.AddComponentParameter(5, "Typo", Typo.h5);
            form.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(7, "Kasiyer Girişi")));
            form.CloseComponent();
            form.OpenComponent<MudTextField<string>>(8);
            form.AddComponentParameter(9, "Label", "Kullanıcı Adı");
            form.AddComponentParameter(10, "Value", _username);
            // Immediate updates on every keystroke, so the Enter handler below reads the password
            // as typed so far.
            form.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _username = v ?? ""));
            form.AddComponentParameter(12, "Immediate", true);
            form.AddComponentParameter(13, "Variant", Variant.Outlined);
            form.CloseComponent();
            form.OpenComponent<MudTextField<string>>(14);
            form.AddComponentParameter(15, "Label", "Şifre");
            form.AddComponentParameter(16, "InputType", InputType.Password);
            form.AddComponentParameter(17, "Value", _password);
            form.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _password = v ?? ""));
            form.AddComponentParameter(19, "Immediate", true);
            form.AddComponentParameter(20, "Variant", Variant.Outlined);
            // Only Enter starts a login; other keys return a completed task.
            form.AddComponentParameter(21, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? LoginAsync() : Task.CompletedTask));
            form.CloseComponent();
            form.OpenComponent<MudButton>(22);
            form.AddComponentParameter(23, "Variant", Variant.Filled);
            form.AddComponentParameter(24, "Color", Color.Primary);
            form.AddComponentParameter(25, "Size", Size.Large);
            form.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginAsync));
            form.AddComponentParameter(27, "ChildContent", (RenderFragment)(t => t.AddContent(28, "GİRİŞ YAP")));
            form.CloseComponent();
        }));
        b.CloseComponent();
    };

    private RenderFragment FilterButton(string key, string text) => b =>
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", _filter == key ? "is-active" : "");
        // Setting the key is enough: the callback's receiver is this page, so it re-renders with
        // the new filter. Search text still overrides the filter.
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _filter = key));
        b.AddContent(4, text);
        b.CloseElement();
    };

    private RenderFragment ProductCard(SalesProductCardDto product) => b =>
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "nx-sale-card");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            AddToCart(product.Id, product.Name, product.IsWeighted, product.Unit, 1m, product.SalePrice, product.ImagePath)));
        // The image is drawn only when a resolved URL exists. The cart line stores ImagePath, not
        // the resolved URL.
        if (!string.IsNullOrWhiteSpace(product.ResolvedImageUrl))
        {
            b.OpenElement(4, "img");
            b.AddAttribute(5, "src", product.ResolvedImageUrl);
            b.AddAttribute(6, "alt", "");
            b.CloseElement();
        }
        b.OpenElement(7, "span");
        b.AddContent(8, product.Name);
        b.CloseElement();
        b.OpenElement(9, "span");
        b.AddAttribute(10, "class", "nx-sale-card-price");
        b.AddContent(11, Money(product.SalePrice));
        b.CloseElement();
        b.CloseElement();
    };

    private RenderFragment CartPanel() => b =>
    {
        // Captures the active cart once, so the whole panel in this render describes the same
        // list.
        var cart = Cart;
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "nx-sales-cart");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "nx-sales-tabs");
        for (var i = 0; i < CartState.Carts.Length; i++)
        {
            // Copies the loop counter because a for loop shares one variable; without the copy
            // every tab would select index Carts.Length.
            var index = i;
            var count = CartState.Carts[i].Count;
            b.OpenElement(4, "button");
            b.AddAttribute(5, "type", "button");
            b.AddAttribute(6, "class", index == CartState.ActiveCartIndex ? "is-active" : "");
            b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCart(index)));
            // The count is the number of lines, not the total quantity. For example, the second
            // cart holding three lines reads "Sepet 2 (3)".
            b.AddContent(8, count > 0 ? $"Sepet {index + 1} ({count})" : $"Sepet {index + 1}");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "nx-sales-lines");
        if (cart.Count == 0)
            b.AddMarkupContent(11, "<p>Sepet boş.</p>");
        foreach (var line in cart)
            b.AddContent(12, CartLine(line));
        b.CloseElement();

        if (_customer != null)
        {
            b.OpenElement(13, "div");
            b.AddContent(14, "Müşteri: " + _customer.Name + " ");
            b.OpenElement(15, "button");
            b.AddAttribute(16, "type", "button");
            // Removing the customer here does not affect the party chosen for an invoiced sale,
            // which is held separately in _party.
            b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _customer = null));
            b.AddContent(18, "Kaldır");
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "nx-sales-total");
        b.AddMarkupContent(21, "<span>TOPLAM</span>");
        b.OpenElement(22, "span");
        // Shown as the sum of per-line rounded totals, the same way PayAsync computes the amount
        // it charges.
        b.AddContent(23, Money(cart.Sum(LineTotal)));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "d-flex gap-2");
        b.OpenComponent<MudButton>(26);
        b.AddComponentParameter(27, "Variant", Variant.Outlined);
        b.AddComponentParameter(28, "Color", Color.Error);
        b.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCart));
        b.AddComponentParameter(30, "ChildContent", (RenderFragment)(t => t.AddContent(31, "Temizle")));
        b.CloseComponent();
        b.AddContent(32, OtherMenu());
        b.OpenComponent<MudButton>(33);
        b.AddComponentParameter(34, "Variant", Variant.Filled);
        b.AddComponentParameter(35, "Color", Color.Success);
        b.AddComponentParameter(36, "FullWidth", true);
        // The panel cannot be opened on an empty cart, and the block below also checks for a
        // non-empty cart.
        b.AddComponentParameter(37, "Disabled", cart.Count == 0);
        b.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _payOpen = !_payOpen));
        b.AddComponentParameter(39, "ChildContent", (RenderFragment)(t => t.AddContent(40, "ÖDEME AL")));
        b.CloseComponent();
        b.CloseElement();

        if (_payOpen && cart.Count > 0)
        {
            b.OpenElement(41, "div");
            b.AddAttribute(42, "class", "nx-sales-pay");
            b.AddContent(43, PayButton("cash", "NAKİT", PaymentMethod.Cash));
            b.AddContent(44, PayButton("card", "KREDİ KARTI", PaymentMethod.CreditCard));
            b.AddContent(45, PayButton("account", "VERESİYE", PaymentMethod.CreditAccount));
            b.AddContent(46, PayButton("split", "PARÇALI ÖDEME", PaymentMethod.Partial));
            // The meal-card button appears only under the same condition as MealCardOffered.
            if (MealCardOffered)
                b.AddContent(47, PayButton("meal", "YEMEK KARTI", PaymentMethod.MealCard));
            b.CloseElement();
        }
        b.CloseElement();
    };

    private RenderFragment CartLine(CartItem line) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-sale-line");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "nx-sale-line-name");
        b.AddContent(4, line.Name);
        b.OpenElement(5, "small");
        // The "0.###" format drops trailing zeros: 1.250 kg shows as "1.25 kg", and one unit shows
        // as "1".
        b.AddContent(6, $"{line.Quantity:0.###} {line.Unit} × {Money(line.UnitPrice)}");
        b.CloseElement();
        b.CloseElement();
        // Subtracting 1 from a weighted line below one unit, for example 0.350 kg, makes it
        // negative, and ChangeQuantity then removes the line.
        b.AddContent(7, LineButton("−", () => ChangeQuantity(line, -1m)));
        b.AddContent(8, LineButton("+", () => ChangeQuantity(line, 1m)));
        b.OpenElement(9, "strong");
        b.AddContent(10, Money(LineTotal(line)));
        b.CloseElement();
        // Adding the negated quantity brings the line to exactly 0, which ChangeQuantity treats as
        // removal.
        b.AddContent(11, LineButton("Sil", () => ChangeQuantity(line, -line.Quantity)));
        b.CloseElement();
    };

    private RenderFragment LineButton(string text, Action onClick) => b =>
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddContent(3, text);
        b.CloseElement();
    };

    private RenderFragment PayButton(string css, string text, PaymentMethod method) => b =>
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", css);
        // Blazor omits a boolean attribute whose value is false, so the buttons are disabled only
        // while _paying is true.
        b.AddAttribute(3, "disabled", _paying);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PayAsync(method)));
        b.AddContent(5, text);
        b.CloseElement();
    };

    private RenderFragment OtherMenu() => b =>
    {
        b.OpenComponent<MudMenu>(0);
        b.AddComponentParameter(1, "Label", "Diğer");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(menu =>
        {
            menu.AddContent(4, MenuItem("Müşteri", SelectCustomerAsync));
            // Passes the currently selected customer, which may be null. The dialog's result is
            // ignored.
            menu.AddContent(5, MenuItem("Tahsilat", () => ShowAsync<CustomerCollectionDialog>("", new() { { "PreselectedCustomer", _customer } })));
            menu.AddContent(6, MenuItem("İade", () => { Nav.NavigateTo("/sales-history"); return Task.CompletedTask; }));
            // Disabled until this page instance has saved a sale, since it needs _lastSaleId.
            menu.AddContent(7, MenuItem("Fiş Kopyası", () => ShowAsync<ReceiptCopyDialog>("Fiş Kopyası", new() { { "SaleId", _lastSaleId } }), _lastSaleId == null));
            menu.AddContent(8, MenuItem("Raporlar", () => ShowAsync<ReportsDialog>("")));
            // Register-specific items are offered only when the master settings enable that brand;
            // the menu reflects _master as last read.
            if (_master.IsEnabled && _master.ActiveBrand == CashRegisterBrand.Pavo)
            {
                menu.AddContent(9, MenuItem("Faturalı Satış", PickPartyAsync));
                menu.AddContent(10, MenuItem("Fiş İptal", PavoCancelAsync));
                menu.AddContent(11, MenuItem("Satış Sorgula", PavoQueryAsync));
            }
            if (_master.IsEnabled && _master.ActiveBrand == CashRegisterBrand.Hugin)
            {
                menu.AddContent(12, MenuItem("Cari Bilgi Fişi", () => ShowAsync<HuginChargeAccountDialog>("", new() { { "MealSlip", false } })));
                menu.AddContent(13, MenuItem("Yemek Kartı Bilgi Fişi", () => ShowAsync<HuginChargeAccountDialog>("", new() { { "MealSlip", true } })));
            }
            // Receives whether any cart still holds items, for its exit confirmation.
            menu.AddContent(14, MenuItem("Çıkış", () => AppExitPrompt.ConfirmAndExitAsync(DialogService, TabletExit, Snackbar, CartState.HasAnyItems)));
        }));
        b.CloseComponent();
    };

    private RenderFragment MenuItem(string text, Func<Task> onClick, bool disabled = false) => b =>
    {
        b.OpenComponent<MudMenuItem>(0);
        b.AddComponentParameter(1, "Disabled", disabled);
        b.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// Önce yerel kullanıcılar (şifre tohumdaki gibi SHA-256 Base64), sonra masaüstü girişine açık
    /// POS operatörlerinin PIN'i denenir.
    /// </summary>
    private async Task LoginAsync()
    {
        // Only the user name is trimmed; the password is checked exactly as typed.
        var name = _username.Trim();
        // Each login uses its own scope and context instead of a context shared with the page.
        await using var scope = ScopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        string? fullName = null, personnelId = null;
        var user = await db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.IsActive && u.Username == name);
        // If the user row exists but the password does not match, the operator lookup still runs
        // with the same name. An operator sharing that login can therefore still sign in.
        if (user != null && PosPinHashHelper.VerifyPin(_password, user.Password))
            fullName = string.IsNullOrWhiteSpace(user.FullName) ? name : user.FullName;
        else
        {
            // An operator must be active, not deleted and allowed to sign in on the desktop.
            var op = await db.PosOperators.AsNoTracking()
                .FirstOrDefaultAsync(o => o.IsActive && !o.IsDeleted && o.AllowDesktopLogin && o.Login == name);
            if (op != null && PosPinHashHelper.VerifyPin(_password, op.PinHash))
                (fullName, personnelId) = (op.DisplayName, op.CloudPersonelId);
        }

        if (fullName == null)
        {
            Snackbar.Add("Kullanıcı adı veya şifre hatalı.", Severity.Error);
            return;
        }

        // These values persist beyond the page. SaveSaleAsync reads the full name and personnel Id
        // back when it writes each sale.
        Preferences.Default.Set("CurrentUserName", name);
        Preferences.Default.Set("CurrentUserFullName", fullName);
        Preferences.Default.Set("CurrentPersonnelCloudId", personnelId ?? "");
        // The password is cleared after a successful login, while the user name stays in the
        // field.
        _password = "";
        _loggedIn = true;
    }

    private async Task LoadCatalogAsync()
    {
        // The warmup cache is used when filled; otherwise the data is fetched and awaited.
        if (!Warmup.TryGetCached(out var categories, out var products))
            (categories, products) = await Warmup.GetDataAsync();
        _categories = categories;
        _products = products;
        // The quick menu comes only from the cache; on a cache miss the previous list, empty at
        // first, is kept.
        if (Warmup.TryGetCachedQuickMenu(out var menu))
            _quickMenu = menu;
    }

    /// <summary>Arama metni varken filtre yok sayılır; ad veya tam barkod eşleşir.</summary>
    private IEnumerable<SalesProductCardDto> VisibleProducts()
    {
        var q = _search.Trim();
        if (q.Length > 0)
            return _products.Where(p => p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || p.Barcode == q);
        if (_filter == "fav")
            return _products.Where(p => p.ShowInQuickMenu);
        // A product with no group produces "g", which never equals a "g{Id}" key, so it appears
        // only under Tümü, Favoriler or search. For example, filter "g12" shows the products of
        // group 12.
        if (_filter.StartsWith('g'))
            return _products.Where(p => "g" + p.ProductGroupId == _filter);
        if (_filter.StartsWith('q'))
        {
            // An unknown quick-menu key gives an empty Id list, so the grid shows nothing.
            // Products without a cloud Id never appear in quick-menu groups.
            var ids = _quickMenu.FirstOrDefault(m => "q" + m.CloudGroupId == _filter)?.ProductCloudIds ?? [];
            return _products.Where(p => p.CloudProductId != null && ids.Contains(p.CloudProductId));
        }
        return _products;
    }

    /// <summary>Aynı ürün aynı fiyatla varsa miktarı artar, yoksa yeni satır eklenir.</summary>
    private void AddToCart(int productId, string name, bool weighted, string unit, decimal quantity, decimal price, string? image)
    {
        // Lines merge only on the same product and the same unit price. Two taps at 10.00 give one
        // line with quantity 2, while a scale label at another price opens a separate line. Two
        // weighted scans at the same price add up, for example 0.5 + 0.3 = 0.8.
        var line = Cart.FirstOrDefault(i => i.ProductId == productId && i.UnitPrice == price);
        if (line != null)
            line.Quantity += quantity;
        else
            Cart.Add(new CartItem { ProductId = productId, Name = name, IsWeighted = weighted, Quantity = quantity, Unit = unit, UnitPrice = price, ImagePath = image });
        // The line list belongs to CartState; the notification lets every subscriber, this page
        // included, re-render.
        CartState.NotifyStateChanged();
    }

    /// <summary>
    /// Önce ürün barkodu, sonra terazi etiketi (miktar/tutar etiketten gelir); bilinmeyen barkod
    /// Ürünler ekranında yeni ürün olarak tanıtılabilir.
    /// </summary>
    private async Task AddBarcodeAsync(string code)
    {
        code = code.Trim();
        // Codes arriving before login, or blank after trimming, are ignored.
        if (!_loggedIn || code.Length == 0) return;
        var product = _products.FirstOrDefault(p => p.Barcode == code);
        if (product != null)
        {
            AddToCart(product.Id, product.Name, product.IsWeighted, product.Unit, 1m, product.SalePrice, product.ImagePath);
            return;
        }

        // The scale lookup runs only after the catalog has no exact barcode match. The label's
        // quantity and unit price then replace the catalog defaults.
        var scale = await ScaleBarcode.ResolveProductAsync(code);
        if (scale.Success && scale.Product is { } p)
        {
            AddToCart(p.Id, p.Name, p.IsWeighted, p.Unit, scale.Quantity, scale.UnitPrice, p.ImagePath);
            return;
        }

        var register = await DialogService.ShowMessageBoxAsync("Bilinmeyen Barkod",
            code + " barkodlu ürün bulunamadı. Yeni ürün olarak tanıtılsın mı?", yesText: "EVET, TANIT", cancelText: "Vazgeç");
        if (register == true)
            Nav.NavigateTo("/products?newBarcode=" + Uri.EscapeDataString(code));
    }

    private void ChangeQuantity(CartItem line, decimal delta)
    {
        line.Quantity += delta;
        // Zero or negative quantity removes the line, so the cart never keeps an empty or negative
        // line.
        if (line.Quantity <= 0)
            Cart.Remove(line);
        CartState.NotifyStateChanged();
    }

    private void SelectCart(int index)
    {
        CartState.ActiveCartIndex = index;
        // Closing the pay panel means the pay buttons for the previous cart are never shown for
        // the new one.
        _payOpen = false;
        CartState.NotifyStateChanged();
    }

    private void ClearCart()
    {
        Cart.Clear();
        _payOpen = false;
        CartState.NotifyStateChanged();
    }

    private async Task SelectCustomerAsync()
    {
        // Only a Customer result replaces the selection; cancelling keeps the previous customer.
        if (await ShowAsync<CustomerSelectionDialog>("") is Customer customer)
            _customer = customer;
    }

    /// <summary>Diyaloğu açar; vazgeçilirse null, yoksa sonucun verisini döndürür.</summary>
    private async Task<object?> ShowAsync<T>(string title, DialogParameters? parameters = null, MaxWidth width = MaxWidth.Small) where T : IComponent
    {
        // An empty title also hides the dialog header.
        var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = width, FullWidth = true, NoHeader = title.Length == 0 };
        var dialog = await DialogService.ShowAsync<T>(title, parameters ?? new DialogParameters(), options);
        var result = await dialog.Result;
        // Callers pattern-match the returned object on type, so a result of an unexpected type
        // behaves like a cancel.
        return result == null || result.Canceled ? null : result.Data;
    }

    /// <summary>
    /// Ödeme: yöntemin istediği diyaloglar (banka, müşteri, parçalı tutarlar), açıksa yazarkasa,
    /// sonra kayıt. Kayıttan sonra önbellekteki stok düşülür, sepet boşaltılır, bulut senkronu istenir.
    /// </summary>
    private async Task PayAsync(PaymentMethod method)
    {
        var index = CartState.ActiveCartIndex;
        // A new list of the positive-quantity lines is taken before any dialog opens. PayAsync
        // prices, prints and saves from it.
        var lines = CartState.Carts[index].Where(l => l.Quantity > 0).ToList();
        if (_paying) return;
        if (lines.Count == 0)
        {
            Snackbar.Add("Sepet boş, ödeme alınamaz.", Severity.Warning);
            return;
        }

        // Each line is rounded before summing. For example, 2 × 12.50 = 25.00 plus 0.333 × 30 =
        // 9.99 gives 34.99.
        var total = lines.Sum(LineTotal);
        // Cash and card sales put the whole total on their side; open account and meal card start
        // at 0/0, and a split payment fills both from its dialog.
        decimal cash = method == PaymentMethod.Cash ? total : 0m;
        decimal card = method == PaymentMethod.CreditCard ? total : 0m;
        int? bankId = null;
        var customer = _customer;
        if (method == PaymentMethod.Partial)
        {
            // The split dialog must return a two-element decimal array of cash then card. Anything
            // else ends the payment with no message.
            if (await ShowAsync<PartialPaymentDialog>("", new() { { "TotalAmount", total } }, MaxWidth.Large) is not decimal[] { Length: 2 } parts)
                return;
            (cash, card) = (parts[0], parts[1]);
        }
        // A bank is required whenever any card part is positive; a cancelled or non-int result
        // ends the payment.
        if (card > 0 && (bankId = await ShowAsync<BankSelectionDialog>("") as int?) == null)
            return;
        // The selected customer is used, or one is asked for. The dialog's pick goes only into the
        // local variable, so _customer itself is not changed here.
        if (method == PaymentMethod.CreditAccount && (customer ??= await ShowAsync<CustomerSelectionDialog>("") as Customer) == null)
        {
            Snackbar.Add("Veresiye satış için müşteri seçin.", Severity.Warning);
            return;
        }

        _paying = true;
        try
        {
            // Cihaz isteğinin kimliği de budur; aynı satışın yeniden denenmesi cihazda tekrar fiş kesmez.
            var localSaleId = "melvotro-" + Guid.NewGuid().ToString("N");
            string? documentId = null, receiptNo = null;
            _master = await CashRegister.GetMasterSettingsAsync();
            if (_master.IsEnabled)
            {
                var fiscal = await PrintFiscalAsync(_master.ActiveBrand, localSaleId, lines, method, total, cash, card);
                // Returning inside try still runs finally, so _paying is reset. The cart, customer
                // and party stay as they were.
                if (!fiscal.Ok) return;
                (documentId, receiptNo) = (fiscal.DocumentId, fiscal.ReceiptNo);
            }

            // An exception from the device step or the save lands in the catch below; the cart is
            // then not cleared.
            _lastSaleId = await SaveSaleAsync(localSaleId, lines, method, total, cash, card, bankId, customer, documentId, receiptNo);
            if (_master.IsEnabled && _master.ActiveBrand == CashRegisterBrand.Pavo)
                PavoRestTransactionStore.MarkLocalSaveConsumed();
            // Each line becomes a negative stock delta on the cached catalog, so the grid reflects
            // the sale without a reload.
            Warmup.PatchProductStockDeltas(lines.Select(l => (l.ProductId, -l.Quantity)).ToList());
            // Clears the cart index captured at the start, so the paid cart is emptied even if the
            // cashier switched tabs during the dialogs.
            CartState.Carts[index].Clear();
            CartState.NotifyStateChanged();
            _customer = null;
            _party = null;
            _payOpen = false;
            // Sync errors are swallowed so they cannot turn a saved sale into a failure message.
            try { CloudSync.RequestSyncNow(); } catch { }
            Snackbar.Add("Satış tamamlandı: " + Money(total), Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Satış kaydedilemedi: " + ex.Message, Severity.Error);
        }
        finally
        {
            _paying = false;
        }
    }

    /// <summary>
    /// Satır toplamları KDV dahildir; KDV = satır × oran / (100 + oran). Nakit ve kart tutarları
    /// yalnız parçalı satışta yazılır, çünkü raporlar nakit/kart satışların toplamını bunların
    /// üstüne ekler. Satış için StockMovement yazılmaz: ürün hareketleri çıkışı SaleItems'tan kurar.
    /// </summary>
    private async Task<int> SaveSaleAsync(string localSaleId, List<CartItem> lines, PaymentMethod method, decimal total,
        decimal cash, decimal card, int? bankId, Customer? customer, string? documentId, string? receiptNo)
    {
        // The save uses its own scope, context and transaction. If anything throws before
        // CommitAsync, disposing the transaction discards every change.
        await using var scope = ScopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
        await using var tx = await db.Database.BeginTransactionAsync();
        var personnelId = Preferences.Default.Get("CurrentPersonnelCloudId", "");
        // ShiftId comes from the first active shift, or null if there is none. VAT is taken out of
        // VAT-inclusive line totals and rounded once after summing: 118.00 at 18% gives 118 × 18 /
        // 118 = 18.00.
        var sale = new Sale
        {
            LocalSaleId = localSaleId,
            Date = DateTime.Now,
            ShiftId = (await db.Shifts.AsNoTracking().FirstOrDefaultAsync(s => s.IsActive))?.Id,
            TotalAmount = total,
            TaxAmount = Math.Round(lines.Sum(l => LineTotal(l) * Vat(l) / (100m + Vat(l))), 2),
            PaymentMethod = method,
            BankId = bankId,
            CashAmount = method == PaymentMethod.Partial ? cash : null,
            CreditCardAmount = method == PaymentMethod.Partial ? card : null,
            CustomerId = customer?.Id,
            CashierName = Preferences.Default.Get("CurrentUserFullName", ""),
            PersonnelCloudId = string.IsNullOrWhiteSpace(personnelId) ? null : personnelId,
            HuginDocumentId = documentId,
            HuginReceiptNo = receiptNo
        };
        var ids = lines.Select(l => l.ProductId).ToList();
        // The products are loaded with tracking, so the stock decrements below are written by the
        // same SaveChangesAsync as the sale.
        var products = await db.Products.Where(p => ids.Contains(p.Id)).ToListAsync();
        // A line whose product row no longer exists still becomes a sale item, but no stock is
        // reduced for it.
        foreach (var line in lines)
        {
            sale.SaleItems.Add(new SaleItem
            {
                ProductId = line.ProductId,
                ProductName = line.Name,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                TotalPrice = LineTotal(line),
                VatRate = Vat(line)
            });
            // Stok eksiye düşebilir.
            foreach (var product in products.Where(p => p.Id == line.ProductId))
                product.StockQuantity -= line.Quantity;
        }
        // The sale items are attached through the navigation collection, so adding the sale
        // inserts them too.
        db.Sales.Add(sale);

        if (method == PaymentMethod.CreditAccount && customer != null)
        {
            // FirstAsync throws if the customer row is missing; the sale is then never saved and
            // the exception reaches PayAsync's catch.
            var c = await db.Customers.FirstAsync(x => x.Id == customer.Id);
            // An open-account sale raises the balance by the total. The movement records the new
            // balance: 200 + 50 gives Balance 250 with Debit 50.
            c.CurrentBalance += total;
            c.UpdatedAt = DateTime.Now;
            db.CustomerMovements.Add(new CustomerMovement
            {
                CustomerId = c.Id,
                MovementType = "Veresiye Satış",
                DocumentNo = localSaleId,
                Description = "Veresiye Satış",
                Debit = total,
                Credit = 0,
                Balance = c.CurrentBalance,
                Source = "Local",
                CloudSyncStatus = "Pending"
            });
        }

        // One SaveChangesAsync writes everything and fills sale.Id, which is returned after the
        // commit.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return sale.Id;
    }

    /// <summary>
    /// Etkin yazarkasada fişi keser (CustomerCollectionDialog ile aynı sıra: önce cihaz, sonra
    /// kayıt). Başarısız her sonuçta sepet korunur ve hiçbir şey kaydedilmez. Satışta belge kimliği
    /// (Hugin belgesi / PAVO satış no) ile fiş numarası saklanır. Ödeal için yalnız ayarlar vardır.
    /// </summary>
    private async Task<(bool Ok, string? DocumentId, string? ReceiptNo)> PrintFiscalAsync(CashRegisterBrand brand,
        string localSaleId, List<CartItem> lines, PaymentMethod method, decimal total, decimal cash, decimal card)
    {
        // This brand needs an IP address and either a pairing or a serial number; otherwise
        // nothing is sent.
        if (brand == CashRegisterBrand.Hugin)
        {
            var config = await CashRegister.GetConfigAsync(CashRegisterBrand.Hugin);
            if (string.IsNullOrWhiteSpace(config.IpAddress) || (!config.IsPaired && string.IsNullOrWhiteSpace(config.SerialNo)))
            {
                Snackbar.Add("Hugin yazarkasa bağlı veya eşleşmiş değil. Satış kaydedilmedi.", Severity.Warning);
                return (false, null, null);
            }
            if (method == PaymentMethod.MealCard)
            {
                Snackbar.Add("Hugin ile yemek kartı satışı yapılamaz.", Severity.Warning);
                return (false, null, null);
            }

            // Every other method, cash included, maps to the default "NAKIT" value. Meal card
            // never reaches this point.
            var result = await RunHuginSaleAsync(config, new HuginReceiptRequest
            {
                FiscalRequestId = localSaleId,
                SiparisId = localSaleId,
                OdemeTipi = method switch
                {
                    PaymentMethod.CreditCard => "KREDI_KARTI",
                    PaymentMethod.Partial => "PARCALI",
                    PaymentMethod.CreditAccount => "OPEN_ACCOUNT",
                    _ => "NAKIT"
                },
                NakitToplam = cash,
                KartToplam = card,
                ToplamTutar = total,
                Lines = lines.Select(l => new HuginReceiptLine
                {
                    Name = l.Name,
                    Quantity = l.Quantity,
                    Unit = l.Unit,
                    VatRate = (int)Vat(l),
                    UnitPrice = l.UnitPrice,
                    LineTotal = LineTotal(l)
                }).ToList()
            });
            return (result.Success, result.DocumentId, result.ReceiptNo);
        }

        if (brand == CashRegisterBrand.Pavo)
        {
            var config = await CashRegister.GetConfigAsync(CashRegisterBrand.Pavo);
            // False here means the cashier cancelled the mediator choice, and the sale stops
            // before anything is sent.
            if (method == PaymentMethod.MealCard && !await PickMealMediatorAsync(config))
                return (false, null, null);
            // Card approval is requested whenever there is a card part or a meal-card payment.
            // Open account maps to the default "Nakit".
            var result = await Pavo.ProcessFiscalSaleAsync(config, new PavoReceiptRequest
            {
                OrderNo = localSaleId,
                FiscalRequestId = localSaleId,
                PaymentMethod = method switch
                {
                    PaymentMethod.CreditCard => "Kredi Kartı",
                    PaymentMethod.MealCard => "Yemek Kartı",
                    PaymentMethod.Partial => "Parçalı",
                    _ => "Nakit"
                },
                TotalAmount = total,
                CashAmount = cash,
                CardAmount = card,
                MealAmount = method == PaymentMethod.MealCard ? total : 0m,
                CheckCardApproval = card > 0 || method == PaymentMethod.MealCard,
                // Yemek kartı faturalı satış değildir (PavoManualTestHelper.IsInvoiceKind).
                CustomerParty = method == PaymentMethod.MealCard ? null : _party,
                Items = lines.Select(l => new PavoReceiptLine
                {
                    Name = l.Name,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    GrossPrice = l.UnitPrice,
                    TotalPrice = LineTotal(l),
                    VatRate = (int)Vat(l),
                    // Birim kodu boş kalırsa servis KGM gönderir; adet ürünler C62 (adet) olarak gider.
                    UnitCode = l.IsWeighted ? "KGM" : "C62"
                }).ToList()
            });
            // Servis seri no / donanım kimliğini yalnız bellekte değiştirir.
            await CashRegister.SaveConfigAsync(config);
            // Success also needs a non-blank receipt number. A reported success without one is
            // treated as a failure, and the cart is kept.
            var ok = result.Success && !string.IsNullOrWhiteSpace(result.ReceiptNo);
            if (!ok)
                Snackbar.Add(string.IsNullOrWhiteSpace(result.Message) ? "PAVO satışı tamamlanamadı, sepet korundu." : result.Message, Severity.Error);
            // The sale number is stored as the sale's document Id.
            return (ok, result.SaleNumber, result.ReceiptNo);
        }

        if (brand == CashRegisterBrand.ProPay)
        {
            var config = await CashRegister.GetConfigAsync(CashRegisterBrand.ProPay);
            // Open account and meal card fall to the default "Nakit" mapping here.
            var result = await ProPay.ProcessSaleAsync(config, new ProPayReceiptRequest
            {
                OrderNo = localSaleId,
                PaymentMethod = method switch
                {
                    PaymentMethod.CreditCard => "Kredi Kartı",
                    PaymentMethod.Partial => "Parçalı",
                    _ => "Nakit"
                },
                TotalAmount = total,
                CashAmount = cash,
                CardAmount = card,
                Items = lines.Select(l => new ProPayReceiptItem
                {
                    Name = l.Name,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    TotalPrice = LineTotal(l),
                    VatRate = (int)Vat(l)
                }).ToList()
            });
            if (!result.IsSuccess)
                Snackbar.Add(string.IsNullOrWhiteSpace(result.ErrorMessage) ? "ProPay satışı tamamlanamadı, sepet korundu." : result.ErrorMessage, Severity.Error);
            // The fiscal receipt number is preferred and the plain receipt number is the fallback.
            // No document Id is returned for this brand.
            return (result.IsSuccess, null, string.IsNullOrWhiteSpace(result.FiscalReceiptNo) ? result.ReceiptNo : result.FiscalReceiptNo);
        }

        // Ödeal için yalnız varsayılan ayarlar ve gizli anahtar var; cihaz veya bulut istemcisi yok.
        Snackbar.Add("Ödeal ile satış bu sürümde yapılamaz (yalnız ayarları kaydedilir). Satış kaydedilmedi, sepet korundu.", Severity.Warning);
        return (false, null, null);
    }

    /// <summary>
    /// Escape, backdrop clicks and the close button are all off, so device dialogs close only from
    /// code or their own buttons.
    /// </summary>
    private static readonly DialogOptions DeviceDialog = new()
    {
        CloseOnEscapeKey = false,
        BackdropClick = false,
        CloseButton = false,
        MaxWidth = MaxWidth.Large,
        FullWidth = true,
        NoHeader = true
    };

    /// <summary>
    /// Hugin satışı ilerleme diyaloğuyla (CustomerCollectionDialog'daki sıra): kâğıt bitince aynı belge
    /// sürdürülür; kart reddinde aynı belgede yeniden ödeme ya da fiş iptali sorulur; cihaza
    /// ulaşılamazsa HuginOfflineDialog gösterilir. Sonuç ne olursa olsun sepet çağıranda kalır.
    /// </summary>
    private async Task<HuginCompleteResult> RunHuginSaleAsync(CashRegisterConfig config, HuginReceiptRequest request)
    {
        // The same state object is passed to the progress dialog, so SetBusy and Complete calls
        // show up in the open dialog.
        var progress = new HuginProgressState();
        if (request.KartToplam > 0)
            progress.SetBusy("Kart Ödemesi", "Yazarkasada kart işlemi bekleniyor...");
        var dialog = await DialogService.ShowAsync<HuginProgressDialog>("", new DialogParameters { { "State", progress } }, DeviceDialog);
        // The first attempt goes through the paper-out loop before any decline check, and so does
        // every card retry.
        var result = await ResumeIfPaperAsync(config, await Hugin.ExecuteSaleAsync(config, request), progress);
        // Before the choice, the progress dialog is closed; on retry a new one opens with new
        // state.
        while (IsCardDecline(result))
        {
            dialog.Close(DialogResult.Ok(false));
            var choice = await (await DialogService.ShowAsync<HuginCardDeclineDialog>("", DeviceDialog)).Result;
            // A dismissed dialog or non-string data gives an empty action, which the check below
            // treats as giving up.
            var action = choice?.Data as string ?? "";
            if (action == "cancel")
            {
                // Başarısız bir iptalde ret diyaloğu yeniden açılır; iptal edilen ya da belirsiz kalan fiş kaydedilmez.
                var cancel = await Hugin.CancelDocumentAsync(config);
                if (!cancel.Success && !cancel.Uncertain && !string.Equals(cancel.ErrorCode, "CARD_CAPTURED", StringComparison.OrdinalIgnoreCase))
                    continue;
                Snackbar.Add(cancel.Success ? "Açık fiş iptal edildi. Satış kaydedilmedi, sepet korundu." : cancel.ErrorMessage ?? "Fiş iptal edilemedi.",
                    cancel.Success ? Severity.Info : Severity.Error);
                // The result returned carries only the cancel's error code and message, so the
                // caller does not save the sale.
                return new HuginCompleteResult { ErrorCode = cancel.ErrorCode, ErrorMessage = cancel.ErrorMessage };
            }
            // Any action other than cancel or retry returns the declined result, and the caller
            // keeps the cart.
            if (action != "retry")
                return result;

            progress = new HuginProgressState();
            progress.SetBusy("Kart Ödemesi", "Aynı belge üzerinden yeniden kart ödemesi bekleniyor...");
            dialog = await DialogService.ShowAsync<HuginProgressDialog>("", new DialogParameters { { "State", progress } }, DeviceDialog);
            // The retry uses the result's document Id, then the stored transaction's, then an
            // empty string.
            var docId = result.DocumentId ?? HuginPcLinkTransactionStore.Current.DocumentId ?? "";
            result = await ResumeIfPaperAsync(config, await Hugin.RetryCardPaymentOnOpenDocumentAsync(config, docId, request), progress);
        }

        if (result.Unreachable || result.TimedOut)
        {
            dialog.Close(DialogResult.Ok(false));
            // Zaman aşımında sonuç belirsizdir; servisin mesajı varsayılan "gönderilmedi" metninin yerine geçer.
            await (await DialogService.ShowAsync<HuginOfflineDialog>("", new DialogParameters { { "Detail", result.TimedOut ? result.ErrorMessage : null } }, DeviceDialog)).Result;
            return result;
        }

        // A message from the device takes precedence even on success. Without one, success reads
        // "Fiş yazdırıldı." and failure reads the "not sent" text. The method then waits for the
        // cashier to close the dialog.
        progress.Complete(result.Success, result.ErrorMessage ?? (result.Success ? "Fiş yazdırıldı." : "Satış gönderilmedi, sepet korundu."), result.ReceiptNo);
        await dialog.Result;
        return result;
    }

    /// <summary>
    /// Kâğıt bitti / kapak açık oldukça aynı belge sürdürülür; kasiyer beklemeyi seçerse satış
    /// kaydedilmez (belge cihazda açık kalır, sonraki denemede yeniden sürdürülür).
    /// </summary>
    private async Task<HuginCompleteResult> ResumeIfPaperAsync(CashRegisterConfig config, HuginCompleteResult result, HuginProgressState progress)
    {
        // The loop continues while the device asks for a resume or reports paper out, so one sale
        // can pass through several paper changes.
        while (result.NeedsResume || string.Equals(result.ErrorCode, "PAPER_OUT", StringComparison.OrdinalIgnoreCase))
        {
            progress.SetBusy("Kâğıt Bitti", "Yazarkasaya yeni kâğıt takın. Aynı satış belgesi devam edecek.");
            var choice = await (await DialogService.ShowAsync<HuginPaperOutDialog>("", DeviceDialog)).Result;
            if (choice == null || choice.Canceled)
            {
                // The cashier's stop is written into the result object itself, so the caller sees
                // a failure with this message.
                result.Success = false;
                result.ErrorMessage = "Kâğıt takılmadan satış durduruldu. Satış kaydedilmedi, sepet korundu.";
                break;
            }

            progress.SetBusy("Devam Ediliyor", "Belge kaldığı yerden yazdırılıyor...");
            // Resumes the document the device reported, or an empty Id if it gave none.
            result = await Hugin.ResumeDocumentAsync(config, result.DocumentId ?? "");
        }

        return result;
    }

    /// <summary>Yalnız kesin ret; belirsiz, zaman aşımı ve ulaşılamayan sonuçlar ret sayılmaz.</summary>
    private static bool IsCardDecline(HuginCompleteResult result) =>
        !result.Success && !result.Uncertain && !result.TimedOut && !result.Unreachable &&
        (result.CanRetryCardOnSameDocument || result.CardDeclined || string.Equals(result.ErrorCode, "CARD_DECLINED", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Kayıtlı yemek kartı aracı yoksa cihazın araçları okunur; birden fazla yemek kartı varsa
    /// kasiyer seçer ve seçim ayarlarla birlikte kaydedilir. Tek araç varsa servis onu kendisi bulur.
    /// </summary>
    private async Task<bool> PickMealMediatorAsync(CashRegisterConfig config)
    {
        // A stored meal-card mediator skips the device query entirely.
        if (!string.IsNullOrWhiteSpace(PavoConfigExtras.GetStoredMediator(config, "YEMEK_KARTI")))
            return true;
        var meals = (await Pavo.GetPaymentMediatorsAsync(config)).Mediators
            .Where(m => PavoManualTestHelper.IsMealMediatorName(m.Name) || m.PaymentTypeId == "3").ToList();
        // With zero or one matching mediator, no choice is needed and the sale continues.
        if (meals.Count < 2)
            return true;
        if (await ShowAsync<PavoMealMediatorDialog>("", new() { { "Mediators", meals } }) is not string id)
            return false;
        // The choice changes only the config object. The SaveConfigAsync call after the sale
        // request in PrintFiscalAsync persists it.
        PavoConfigExtras.SetMediator(config, "YEMEK_KARTI", id);
        return true;
    }

    /// <summary>Faturalı satışın müşterisi (VKN/TCKN); bir sonraki PAVO satışıyla gönderilir.</summary>
    private async Task PickPartyAsync()
    {
        if (await ShowAsync<PavoCustomerPartyDialog>("", null, MaxWidth.Medium) is not PavoCustomerParty party)
            return;
        // The party stays set until a sale completes; a failed or abandoned payment keeps it for
        // the next attempt.
        _party = party;
        // The pay panel opens only when the active cart has lines.
        _payOpen = Cart.Count > 0;
        Snackbar.Add("Faturalı satış: ödeme yöntemini seçin.", Severity.Info);
    }

    /// <summary>Tamamlanmış PAVO satışı fatura numarasıyla iptal edilir; öneri son satışın faturasıdır.</summary>
    private async Task PavoCancelAsync()
    {
        var parameters = new DialogParameters
        {
            { "Title", "Fiş İptal" },
            { "Message", "Tamamlanmış PAVO satışı fatura numarasıyla cihazda iptal edilir." },
            { "Label", "Fatura No" },
            { "ConfirmText", "İPTAL ET" },
            { "InitialValue", PavoRestTransactionStore.Load()?.InvoiceNo }
        };
        if (await ShowAsync<PavoPromptDialog>("", parameters) is not string invoiceNo)
            return;
        var config = await CashRegister.GetConfigAsync(CashRegisterBrand.Pavo);
        var result = await Pavo.CancelCompletedSaleByInvoiceNoAsync(config, invoiceNo);
        // The config is saved after the call, whatever its outcome.
        await CashRegister.SaveConfigAsync(config);
        Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Error);
    }

    /// <summary>Cihazın son işlediği satış ve kayıtlı son satışın güncel sonucu.</summary>
    private async Task PavoQueryAsync()
    {
        var config = await CashRegister.GetConfigAsync(CashRegisterBrand.Pavo);
        var results = new List<(string Source, PavoOperationResult Result)> { ("Son işlenen satış", await Pavo.QueryLastProcessedSaleAsync(config)) };
        // Concatenating the two values checks that at least one of sale number and order number is
        // present.
        if (PavoRestTransactionStore.Load() is { } txn && !string.IsNullOrWhiteSpace(txn.SaleNumber + txn.OrderNo))
            results.Add(("Kayıtlı son satış", await Pavo.RefreshKnownSaleAsync(config, txn.SaleNumber, txn.OrderNo)));
        await CashRegister.SaveConfigAsync(config);
        // Results with neither a sale number nor an order number are dropped. The status is
        // completed on success, pending when the phase is "PAYMENT", and not completed otherwise.
        var rows = results.Where(r => !string.IsNullOrWhiteSpace(r.Result.SaleNumber + r.Result.OrderNo)).Select(r => new PavoSaleQueryRow
        {
            Source = r.Source,
            Status = r.Result.Success ? "Tamamlandı" : r.Result.Phase == "PAYMENT" ? "Askıda" : "Tamamlanmadı",
            ReceiptNo = r.Result.ReceiptNo,
            InvoiceNo = r.Result.InvoiceNo,
            SaleNumber = r.Result.SaleNumber,
            OrderNo = r.Result.OrderNo,
            Message = r.Result.Message
        }).ToList();
        // FirstOrDefault on this tuple list returns a default tuple with a null Result when every
        // call was reachable, so the ?. yields null.
        var unreachable = results.FirstOrDefault(r => !r.Result.Reachable).Result?.Message;
        await ShowAsync<PavoSaleQueryDialog>("", new() { { "Rows", rows }, { "ApiMessage", unreachable } }, MaxWidth.Medium);
    }

    /// <summary>
    /// VAT comes from the cached catalog, with 20 used when the product is no longer in it.
    /// </summary>
    private decimal Vat(CartItem line) => _products.FirstOrDefault(p => p.Id == line.ProductId)?.VatRate ?? 20m;

    /// <summary>
    /// Rounded per line with decimal Math.Round (banker's rounding): 0.125 × 10.02 = 1.2525 gives
    /// 1.25.
    /// </summary>
    private static decimal LineTotal(CartItem line) => Math.Round(line.Quantity * line.UnitPrice, 2);

    /// <summary>
    /// The currency symbol is fixed; only the digit grouping and decimal separator follow the
    /// current culture.
    /// </summary>
    private static string Money(decimal value) => "₺" + value.ToString("N2");

    /// <summary>
    /// Service events can fire off the renderer's context, so every handler marshals through
    /// InvokeAsync before touching state or rendering.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private void OnCatalogChanged() => InvokeAsync(async () =>
    {
        await LoadCatalogAsync();
        StateHasChanged();
    });

    private void OnSearchChanged(string query) => InvokeAsync(() =>
    {
        _search = query;
        StateHasChanged();
    });

    /// <summary>
    /// Handles both search-bar submissions and camera reads, which share the same barcode path.
    /// </summary>
    private void OnBarcode(string code) => InvokeAsync(() => AddBarcodeAsync(code));

    private void OnFavoritesClicked() => InvokeAsync(() =>
    {
        _filter = "fav";
        StateHasChanged();
    });

    private void OnCameraClicked() => InvokeAsync(async () =>
    {
        // Opening the camera only starts reading; scanned codes arrive later through BarcodeRead.
        var reply = await Camera.OpenAsync();
        if (!reply.Ok)
            Snackbar.Add(reply.Message, Severity.Warning);
    });

    public void Dispose()
    {
        // Each unsubscription mirrors one subscription made in OnInitializedAsync; a new event
        // handler needs a matching line here.
        CartState.OnStateChanged -= Refresh;
        Warmup.CatalogChanged -= OnCatalogChanged;
        Bridge.SearchQueryChanged -= OnSearchChanged;
        Bridge.BarcodeSubmitted -= OnBarcode;
        Bridge.BarcodeClicked -= OnCameraClicked;
        Bridge.FavoritesClicked -= OnFavoritesClicked;
        Camera.BarcodeRead -= OnBarcode;
    }
}
