/*
 * Shows a modal dialog that reports a failed cash-register connection, using the optional Detail
 * text or a default message, with one button that closes it. It keeps no state: the text comes
 * from the Detail parameter, and the close goes through the cascaded dialog instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace IxveRo.Components.Pages.SalesComponents;

public class HuginOfflineDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup given to MudIcon as the header icon, shown in the error color.
    /// </summary>
    private const string CloudOffIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4c-1.48 0-2.85.43-4.01 1.17l1.46 1.46C10.21 6.23 11.08 6 12 6c3.04 0 5.5 2.46 5.5 5.5v.5H19c1.66 0 3 1.34 3 3 0 1.13-.64 2.11-1.56 2.62l1.45 1.45C23.16 18.16 24 16.68 24 15c0-2.64-2.05-4.78-4.65-4.96zM3 5.27l2.75 2.74C2.56 8.15 0 10.77 0 14c0 3.31 2.69 6 6 6h11.730l2 2L21 20.73 4.27 4 3 5.27zM7.73 10l8 8H6c-2.21 0-4-1.790-4-4s1.79-4 4-4h1.73z\"/>";

    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Text set by the caller; when it is null or whitespace the body shows the built-in default
    /// message instead.
    /// </summary>
    [Parameter] public string? Detail { get; set; }

    /// <summary>
    /// Content and actions go into MudDialog's two separate fragments, so the button renders in the
    /// dialog's action area below the message.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Gutters", false);
        builder.AddComponentParameter(2, "Class", "rounded-lg");
        builder.AddAttribute(3, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "div");
            content.AddAttribute(5, "class", "px-6 py-3");
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "d-flex align-center mb-3");
            content.OpenComponent<MudIcon>(8);
            content.AddComponentParameter(9, "Icon", CloudOffIcon);
            content.AddComponentParameter(10, "Color", Color.Error);
            content.AddComponentParameter(11, "Class", "mr-2");
            content.CloseComponent();
            content.OpenComponent<MudText>(13);
            content.AddComponentParameter(14, "Typo", Typo.h6);
            content.AddComponentParameter(15, "Class", "fw-bold");
            content.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, "Hugin yazarkasaya bağlanılamadı")));
            content.CloseComponent();
            content.CloseElement();
            content.OpenComponent<MudText>(19);
            content.AddComponentParameter(20, "Typo", Typo.body1);
            content.AddComponentParameter(21, "Color", Color.Secondary);
            content.AddComponentParameter(22, "Style", "line-height: 1.6;");
            content.AddAttribute(23, "ChildContent", (RenderFragment)(text =>
                text.AddContent(24, string.IsNullOrWhiteSpace(Detail) ? "Cihaz yanıt vermedi. Satış gönderilmedi, sepet korundu." : Detail)));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.AddAttribute(25, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenElement(26, "div");
            actions.AddAttribute(27, "class", "px-6 pb-4 w-100 d-flex justify-end");
            actions.OpenComponent<MudButton>(28);
            actions.AddComponentParameter(29, "Variant", Variant.Filled);
            actions.AddComponentParameter(30, "Color", Color.Primary);
            actions.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            actions.AddComponentParameter(32, "Style", "text-transform: none; font-weight: 600;");
            actions.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, "Tamam")));
            actions.CloseComponent();
            actions.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Closes with a plain OK result; the dialog returns no data and has no cancel path other than
    /// this button.
    /// </summary>
    private void Close() => MudDialog?.Close();
}
