/*
 * Renders the sales screen's top bar by hand in BuildRenderTree: a menu button that raises
 * OnMenuClick, a search field bound both ways to the shared SalesSearchBridge, camera and
 * favorites buttons that call the bridge's triggers, a microphone button for the live assistant,
 * and the unread-support notifier. The search text lives in the bridge rather than in the
 * component, so every component reading SearchQuery sees each keystroke. The component subscribes
 * to the assistant's OnStateChanged when it initializes and unsubscribes when it is disposed, so
 * the mic icon, color and tooltip follow the assistant's state. After the first render it hands
 * the JS runtime and the navigation manager to the assistant and asks it to auto-start.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services;

namespace IxveRo.Components.Shared;

/// <summary>
/// Üst çubuk: menü düğmesi, arama alanı, kamera, favoriler ve okunmamış destek yanıtları. Yazılan metin
/// SalesSearchBridge.SearchQuery'ye, Enter ile gönderilen metin barkod olarak SubmitBarcode'a gider.
/// </summary>
public class SalesTopBar : ComponentBase, IDisposable
{
    [Inject] private SalesSearchBridge SearchBridge { get; set; } = default!;

    [Parameter] public EventCallback OnMenuClick { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, one per position, so Blazor's diffing can match frames
    /// between renders. A new element needs numbers that stay unique and constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-topbar");
        builder.OpenComponent<MudIconButton>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.Menu);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMenuClick.InvokeAsync()));
        builder.AddComponentParameter(5, "UserAttributes", new Dictionary<string, object> { ["aria-label"] = "Menü" });
        builder.CloseComponent();
        builder.OpenComponent<MudTextField<string>>(6);
        // Value is read from the bridge on every render, so a change made elsewhere, such as
        // OnKeyDown clearing the text, appears only after a rerender.
        builder.AddComponentParameter(7, "Value", SearchBridge.SearchQuery);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchBridge.SearchQuery = value));
        // Immediate raises ValueChanged on each keystroke rather than on blur, so SearchQuery
        // already holds the typed text when Enter reaches OnKeyDown.
        builder.AddComponentParameter(9, "Immediate", true);
        builder.AddComponentParameter(10, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddComponentParameter(11, "Placeholder", "Ürün ara veya barkod okutun...");
        builder.AddComponentParameter(12, "Adornment", Adornment.Start);
        builder.AddComponentParameter(13, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Margin", Margin.Dense);
        builder.AddComponentParameter(16, "Class", "nx-topbar-search");
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(17);
        builder.AddComponentParameter(18, "Icon", Icons.Material.Filled.QrCodeScanner);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchBridge.TriggerBarcodeScan));
        builder.AddComponentParameter(20, "UserAttributes", new Dictionary<string, object> { ["aria-label"] = "Kamera ile barkod okut" });
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(21);
        builder.AddComponentParameter(22, "Icon", Icons.Material.Filled.Star);
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchBridge.TriggerFavorites));
        builder.AddComponentParameter(24, "UserAttributes", new Dictionary<string, object> { ["aria-label"] = "Favoriler" });
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(25);
        // Icon follows IsActive and color follows IsConnected independently, so an active
        // assistant that is not connected shows Mic in the default color.
        builder.AddComponentParameter(26, "Icon", Live.IsActive ? Icons.Material.Filled.Mic : Icons.Material.Filled.MicOff);
        builder.AddComponentParameter(27, "Color", Live.IsConnected ? Color.Primary : Color.Default);
        builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleVoiceAsync));
        builder.AddComponentParameter(29, "UserAttributes", new Dictionary<string, object> { ["aria-label"] = "Melvotro AI", ["title"] = Live.StatusMessage });
        builder.CloseComponent();
        builder.OpenComponent<SupportUnreadNotifier>(30);
        builder.CloseComponent();
        builder.CloseElement();
    }

    [Inject] private IxveRo.Services.Gemini.GeminiLiveService Live { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Pairs with Dispose. Without the unsubscribe, the long-lived service would keep calling
    /// Refresh on a component that is gone.
    /// </summary>
    protected override void OnInitialized() => Live.OnStateChanged += Refresh;

    /// <summary>
    /// The assistant is a singleton: it works through the circuit that shows the app, attached here before the
    /// once-per-app auto-start.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only once, after the first render, when JS interop for this circuit is usable.
        if (!firstRender) return;
        Live.AttachJSRuntime(JS);
        Live.AttachNavigationManager(Nav);
        await Live.TryAutoStartAsync(JS);
    }

    /// <summary>Melvotro AI on/off; a refused start (add-on off, no key) shows its reason.</summary>
    private async Task ToggleVoiceAsync()
    {
        // Re-attached before every toggle, so a manual start also uses this circuit's navigation
        // manager.
        Live.AttachNavigationManager(Nav);
        // A warning appears only when the toggle returns false, ManuallyDisabled is not set and an
        // ErrorMessage exists. Any other outcome shows nothing.
        if (!await Live.ToggleAsync(JS) && !Live.ManuallyDisabled && Live.ErrorMessage is { } error)
            Snackbar.Add(error, Severity.Warning);
    }

    /// <summary>
    /// InvokeAsync moves the rerender onto the renderer's dispatcher, because OnStateChanged may be
    /// raised from another thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose() => Live.OnStateChanged -= Refresh;

    private void OnKeyDown(KeyboardEventArgs e)
    {
        // Enter on an empty or whitespace-only field does nothing. Other keys change the text only
        // through ValueChanged.
        if (e.Key != "Enter" || string.IsNullOrWhiteSpace(SearchBridge.SearchQuery)) return;
        // For example, "  8690001  " is submitted as "8690001".
        var code = SearchBridge.SearchQuery.Trim();
        // The field is emptied so the next scan does not append to this one.
        SearchBridge.SearchQuery = "";
        SearchBridge.SubmitBarcode(code);
    }
}
