/*
 * Shows a modal notice that the device has no internet connection whenever the injected
 * IOfflineBootNoticeService reports IsVisible, and always emits the style block the notice uses.
 * The component subscribes to the service's Changed event when it initialises and re-renders
 * through InvokeAsync, so the event can be raised from outside the renderer's dispatcher. The OK
 * button calls the service's Dismiss. After the click the component re-renders and reads IsVisible
 * again. Dispose removes the event subscription, which ties the service's event to this
 * component's lifetime.
 */
using System;
using Microsoft.AspNetCore.Components;
using IxveRo.Services.Device;

namespace IxveRo.Components.Shared;

/// <summary>
/// Implementing IDisposable makes Blazor call Dispose when the component leaves the render tree.
/// That is where the Changed subscription is released.
/// </summary>
public class OfflineBootNoticeOverlay : ComponentBase, IDisposable
{
    /// <summary>
    /// Resolved from dependency injection before OnInitialized runs. If the service is not
    /// registered, creating the component fails.
    /// </summary>
    [Inject]
    private IOfflineBootNoticeService Notice { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // IsVisible is read on every render, and nothing about it is cached here. When it is
        // false, only the style block at sequence 28 is emitted.
        if (Notice.IsVisible)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "offline-boot-backdrop");
            __builder.AddAttribute(2, "role", "dialog");
            // Points at the id of the heading inside the card, so assistive technology names the
            // dialog by that heading.
            __builder.AddAttribute(3, "aria-labelledby", "offline-boot-title");
            __builder.AddAttribute(4, "aria-modal", "true");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "offline-boot-card");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "d-flex align-center gap-3 mb-3");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "offline-boot-icon-bubble");
            // MudIcon takes raw SVG path markup as a string through its Icon parameter. The string
            // is passed through as is and is wrapped in a bubble element for sizing.
            __builder.OpenComponent<global::MudBlazor.MudIcon>(11);
            __builder.AddComponentParameter(12, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M24 .01c0-.01 0-.01 0 0L0 0v24h24V.01zM0 0h24v24H0V0zm0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22.99 9C19.15 5.16 13.8 3.76 8.84 4.78l2.52 2.52c3.47-.17 6.99 1.05 9.63 3.7l2-2zm-4 4c-1.29-1.29-2.84-2.13-4.49-2.56l3.53 3.53.96-.97zM2 3.05L5.07 6.1C3.6 6.82 2.22 7.78 1 9l1.99 2c1.24-1.24 2.67-2.16 4.2-2.77l2.24 2.24C7.81 10.89 6.27 11.73 5 13v.01L6.99 15c1.36-1.36 3.14-2.04 4.92-2.06L18.98 20l1.27-1.26L3.29 1.79 2 3.05zM9 17l3 3 3-3c-1.65-1.66-4.34-1.66-6 0z\"/>"));
            __builder.AddComponentParameter(13, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Large));
            __builder.AddComponentParameter(14, "Class", (object)"offline-boot-icon");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n                ");
            // Static heading with fixed Turkish text and a subtitle. Its id must stay in sync with
            // the dialog's aria-labelledby value above.
            __builder.AddMarkupContent(16, "<div><h3 id=\"offline-boot-title\" class=\"offline-boot-title\">İnternet Bağlantısı Yok</h3>\n                    <span class=\"offline-boot-subtitle\">PelvaZa POS</span></div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n\n            ");
            // Fixed message paragraph telling the user the tablet is offline and that app updates
            // cannot be received without a connection.
            __builder.AddMarkupContent(18, "<div class=\"offline-boot-msg-box\"><p class=\"offline-boot-main-text\">Tabletiniz internete bağlı değil. İnternet bağlantınızı kontrol edin. Bağlantı olmadığı için uygulama güncellemelerini alamazsınız.</p></div>\n\n            ");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "d-flex justify-end mt-4");
            __builder.OpenComponent<global::MudBlazor.MudButton>(21);
            __builder.AddComponentParameter(22, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
            __builder.AddComponentParameter(23, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
            __builder.AddComponentParameter(24, "Class", (object)"offline-boot-ok");
            // The callback is created with this component as its receiver. After Dismiss runs,
            // Blazor therefore re-renders this component and re-reads IsVisible, even if the
            // service never raises Changed.
            __builder.AddComponentParameter(25, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Dismiss)));
            // The button label is a static child fragment. It uses its own builder parameter so it
            // does not shadow the outer builder.
            __builder.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.AddMarkupContent(27, "\n                    Tamam\n                ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            // Closes the button row, the card and the backdrop, in reverse order of opening. This
            // keeps the tree balanced inside the IsVisible branch.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Placed outside the visibility check, so the style block is present on every render. Its
        // sequence number stays stable whichever branch was taken.
        __builder.AddMarkupContent(28, "<style>\n    .offline-boot-backdrop {\n        position: fixed;\n        inset: 0;\n        z-index: 9996;\n        background: rgba(0, 0, 0, 0.75);\n        backdrop-filter: blur(5px);\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        padding: 20px;\n    }\n\n    .offline-boot-card {\n        background: #16191D;\n        border: 1px solid #374151;\n        border-radius: 16px;\n        padding: 28px;\n        max-width: 520px;\n        width: 92%;\n        box-shadow: 0 25px 50px rgba(0, 0, 0, 0.7), 0 0 20px rgba(56, 189, 248, 0.12);\n        color: #F8FAFC;\n    }\n\n    .offline-boot-icon-bubble {\n        width: 52px;\n        height: 52px;\n        background: rgba(56, 189, 248, 0.15);\n        border-radius: 14px;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        flex-shrink: 0;\n    }\n\n    .offline-boot-icon {\n        color: #38BDF8 !important;\n    }\n\n    .offline-boot-title {\n        margin: 0;\n        font-size: 1.15rem;\n        font-weight: 700;\n        color: #F8FAFC;\n        line-height: 1.3;\n    }\n\n    .offline-boot-subtitle {\n        font-size: 0.78rem;\n        color: #94A3B8;\n        font-weight: 600;\n    }\n\n    .offline-boot-msg-box {\n        background: rgba(15, 23, 42, 0.65);\n        border: 1px solid #334155;\n        border-radius: 12px;\n        padding: 14px 16px;\n    }\n\n    .offline-boot-main-text {\n        margin: 0;\n        font-size: 0.95rem;\n        line-height: 1.5;\n        color: #E2E8F0;\n    }\n\n    .offline-boot-ok {\n        font-weight: 700;\n        padding: 10px 28px;\n        border-radius: 8px;\n        min-width: 120px;\n    }\n</style>");
    }

    /// <summary>
    /// Subscribes once per component instance. Dispose pairs with this and removes exactly this
    /// handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Notice.Changed += OnNoticeChanged;
    }

    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the renderer's dispatcher, so the event can fire from
    /// any thread. The returned Task is not awaited, and the handler returns immediately.
    /// </summary>
    private void OnNoticeChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only delegates to the service. Whether the notice then disappears depends on the IsVisible
    /// value the service reports on the re-render that follows the click.
    /// </summary>
    private void Dismiss() => Notice.Dismiss();

    /// <summary>
    /// Without this unsubscription, the service's event would keep a reference to a removed
    /// component and keep calling StateHasChanged on it.
    /// </summary>
    public void Dispose()
    {
        Notice.Changed -= OnNoticeChanged;
    }
}
