/*
 * Renders the left navigation drawer: a header, grouped navigation links, an exit entry and the
 * installed version at the bottom. The open state belongs to the parent and is passed through Open
 * and OpenChanged, so the drawer shows or hides as the parent decides. Link and Group are static
 * helpers that return render fragments, which lets the menu be declared as nested calls. The exit
 * entry runs ExitAsync, which hands confirmation and shutdown to AppExitPrompt.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services;
using IxveRo.Services.Device;

namespace IxveRo.Components.Shared;

/// <summary>
/// Sol çekmece menüsü: mevcut sayfalara bağlantılar (İlk Kullanım Kılavuzu'ndaki menü gruplarıyla),
/// Çıkış ve kurulum sürümü.
/// </summary>
public class MelvotroDrawer : ComponentBase
{
    /// <summary>
    /// These services are used only by ExitAsync, which passes them to AppExitPrompt.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ITabletExitService TabletExit { get; set; } = default!;
    [Inject] private CartStateService Cart { get; set; } = default!;

    /// <summary>
    /// Two-way bound by the parent. Both values go straight to MudDrawer, so a close by the drawer
    /// itself is reported through OpenChanged and the parent sets the new state.
    /// </summary>
    [Parameter] public bool Open { get; set; }

    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDrawer>(0);
        builder.AddComponentParameter(1, "Open", Open);
        builder.AddComponentParameter(2, "OpenChanged", OpenChanged);
        // Temporary makes the drawer overlay the page and close from outside, instead of reserving
        // layout space.
        builder.AddComponentParameter(3, "Variant", DrawerVariant.Temporary);
        builder.AddComponentParameter(4, "Anchor", Anchor.Start);
        builder.AddComponentParameter(5, "Elevation", 2);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.AddMarkupContent(7, "<div class=\"nx-drawer-head\">PelvaZa</div>");
            drawer.OpenComponent<MudNavMenu>(8);
            drawer.AddComponentParameter(9, "ChildContent", (RenderFragment)(menu =>
            {
                // Each link or group is a RenderFragment built by the helpers below and inserted
                // with AddContent.
                menu.AddContent(9, Link("/sales", "Satış", Icons.Material.Filled.PointOfSale));
                menu.AddContent(10, Group("Ürün ve Stok", Icons.Material.Filled.Inventory2,
                    Link("/products", "Ürünler", Icons.Material.Filled.Inventory),
                    Link("/product-groups", "Ürün Grupları", Icons.Material.Filled.Category),
                    Link("/stock-movement", "Stok Hareketi", Icons.Material.Filled.SwapVert),
                    Link("/inventory", "Sayım", Icons.Material.Filled.FactCheck)));
                menu.AddContent(11, Group("Müşteri ve Finans", Icons.Material.Filled.People,
                    Link("/customers", "Müşteriler", Icons.Material.Filled.Person),
                    Link("/banks", "Bankalar (POS)", Icons.Material.Filled.AccountBalance),
                    Link("/sales-history", "Satış Geçmişi", Icons.Material.Filled.ReceiptLong),
                    Link("/completed-sales", "Yapılan Satışlar", Icons.Material.Filled.Receipt)));
                menu.AddContent(11, Group("Raporlar", Icons.Material.Filled.BarChart,
                    Link("/reports", "Raporlar & Etiket", Icons.Material.Filled.Assessment),
                    Link("/shifts", "Vardiyalar", Icons.Material.Filled.Schedule),
                    Link("/labels", "Günlük Etiket Yazdır", Icons.Material.Filled.LocalOffer),
                    Link("/label-studio", "Tasarım Stüdyosu", Icons.Material.Filled.DesignServices)));
                // Three of these routes also appear as shortcut buttons on the Settings page, so a
                // route change has to be made in both places.
                menu.AddContent(12, Group("Yönetim", Icons.Material.Filled.Settings,
                    Link("/definitions", "Tanımlamalar", Icons.Material.Filled.Tune),
                    Link("/cash-register", "Yazarkasa POS", Icons.Material.Filled.Print),
                    Link("/cloud-connection", "Bulut Bağlantısı", Icons.Material.Filled.Cloud),
                    Link("/scale-settings", "Terazi Ayarları", Icons.Material.Filled.Scale),
                    Link("/settings", "Ayarlar", Icons.Material.Filled.SettingsApplications),
                    Link("/melvotro-ai", "Melvotro AI (Canlı Ses)", Icons.Material.Filled.RecordVoiceOver)));
                menu.AddContent(12, Group("Yardım", Icons.Material.Filled.HelpOutline,
                    Link("/support", "Destek Taleplerim", Icons.Material.Filled.SupportAgent)));
                // Exit is a nav link with an OnClick handler and no Href, so choosing it runs
                // ExitAsync instead of navigating.
                menu.OpenComponent<MudNavLink>(13);
                menu.AddComponentParameter(14, "Icon", Icons.Material.Filled.ExitToApp);
                menu.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitAsync));
                menu.AddComponentParameter(16, "ChildContent", (RenderFragment)(t => t.AddContent(17, "Çıkış")));
                menu.CloseComponent();
            }));
            drawer.CloseComponent();
            drawer.OpenElement(18, "div");
            drawer.AddAttribute(19, "class", "nx-drawer-version");
            // The Display text of the version class sits below the menu, outside the nav list.
            drawer.AddContent(20, PelvaZaVersion.Display);
            drawer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Group wraps the given link fragments in a MudNavGroup that is always rendered expanded, with
    /// the links in argument order.
    /// </summary>
    private static RenderFragment Group(string title, string icon, params RenderFragment[] links) => b =>
    {
        b.OpenComponent<MudNavGroup>(0);
        b.AddComponentParameter(1, "Title", title);
        b.AddComponentParameter(2, "Icon", icon);
        b.AddComponentParameter(3, "Expanded", true);
        b.AddComponentParameter(4, "ChildContent", (RenderFragment)(g =>
        {
            foreach (var link in links) g.AddContent(5, link);
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Link builds one MudNavLink fragment. Href does the navigation, so no click handler is
    /// needed.
    /// </summary>
    private static RenderFragment Link(string href, string text, string icon) => b =>
    {
        b.OpenComponent<MudNavLink>(0);
        b.AddComponentParameter(1, "Href", href);
        b.AddComponentParameter(2, "Icon", icon);
        b.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(4, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// Exit is delegated entirely to AppExitPrompt.ConfirmAndExitAsync, which receives the dialog,
    /// exit and snackbar services and the cart's HasAnyItems. This component keeps no exit state of
    /// its own.
    /// </summary>
    private Task ExitAsync() => AppExitPrompt.ConfirmAndExitAsync(DialogService, TabletExit, Snackbar, Cart.HasAnyItems);
}
