/*
 * Renders a confirmation dialog inside MudBlazor's dialog host and reports the user's choice back
 * to whoever opened it. The markup is built by hand in BuildRenderTree, which places
 * RenderDialogContent into MudDialog's content slot. The Tone and IconName parameters are turned
 * into CSS classes and inline SVG markup by the computed properties. Both buttons end the dialog
 * through the cascaded dialog instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace IxveRo.Components.Pages.InventoryComponents;

public class InventoryConfirmDialog : ComponentBase
{
    /// <summary>
    /// Cancel and Confirm call into this instance, so the component only works when it is shown as
    /// a dialog that cascades it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public string Title { get; set; } = "Onay";
    [Parameter] public string Message { get; set; } = string.Empty;
    [Parameter] public string? Hint { get; set; }
    [Parameter] public string ConfirmText { get; set; } = "Onayla";
    [Parameter] public string CancelText { get; set; } = "Vazgeç";
    /// <summary>
    /// "primary" and "warn" get their own styling; any other value, including null or a typo, falls
    /// back to the danger classes in ToneClass and ConfirmBtnClass.
    /// </summary>
    [Parameter] public string Tone { get; set; } = "danger";
    [Parameter] public string? IconName { get; set; }

    /// <summary>
    /// Each case is raw SVG child markup handed to MudIcon; a null or unrecognised IconName gets
    /// the last fragment.
    /// </summary>
    private string Icon => IconName switch
    {
        "save" => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
        "warn" => "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M12,5.99L19.53,19H4.47L12,5.99 M12,2L1,21h22L12,2L12,2z\"/><polygon points=\"13,16 11,16 11,18 13,18\"/><polygon points=\"13,10 11,10 11,15 13,15\"/></g></g></g>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z\"/>"
    };

    private string ToneClass => Tone switch
    {
        "primary" => "is-primary",
        "warn" => "is-warn",
        _ => "is-danger"
    };

    private string ConfirmBtnClass => Tone switch
    {
        "primary" => "primary",
        "warn" => "warn",
        _ => "danger"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames between renders;
        // keep each one unique and unchanged when editing.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Gutters", false);
        builder.AddComponentParameter(2, "Class", "cnt-confirm-modal");
        // The method group becomes a RenderFragment, so the body is built inside MudDialog's
        // content and reads the current parameter values on every render.
        builder.AddComponentParameter(3, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder content)
    {
        content.OpenElement(4, "div");
        content.AddAttribute(5, "class", "cnt-confirm-body");

        content.OpenElement(6, "div");
        content.AddAttribute(7, "class", "cnt-confirm-icon " + ToneClass);
        content.OpenComponent<MudIcon>(8);
        content.AddComponentParameter(9, "Icon", Icon);
        content.CloseComponent();
        content.CloseElement();

        // These whitespace strings only reproduce template spacing between inline elements.
        content.AddMarkupContent(10, "\n\n            ");
        content.OpenElement(11, "div");
        content.AddAttribute(12, "class", "cnt-confirm-title");
        content.AddContent(13, Title);
        content.CloseElement();

        content.AddMarkupContent(14, "\n            ");
        content.OpenElement(15, "div");
        content.AddAttribute(16, "class", "cnt-confirm-text");
        content.AddContent(17, Message);
        content.CloseElement();

        // The hint row is emitted only for text that is not null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(Hint))
        {
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "cnt-confirm-hint");
            content.AddContent(20, Hint);
            content.CloseElement();
        }

        content.OpenElement(21, "div");
        content.AddAttribute(22, "class", "cnt-confirm-actions");

        content.OpenElement(23, "button");
        content.AddAttribute(24, "type", "button");
        content.AddAttribute(25, "class", "cnt-confirm-btn ghost");
        // Creating the callback with this as receiver lets Blazor re-render this component after
        // the handler runs.
        content.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        content.AddContent(27, CancelText);
        content.CloseElement();

        content.AddMarkupContent(28, "\n                ");
        content.OpenElement(29, "button");
        content.AddAttribute(30, "type", "button");
        content.AddAttribute(31, "class", "cnt-confirm-btn " + ConfirmBtnClass);
        content.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        content.AddContent(33, ConfirmText);
        content.CloseElement();

        content.CloseElement();
        content.CloseElement();
    }

    private void Cancel() => MudDialog.Cancel();
    /// <summary>
    /// The caller awaiting the dialog result sees it not canceled, with Data set to true; Cancel
    /// gives a canceled result instead.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(true));
}
