/*
 * Shows a confirmation dialog inside MudBlazor's dialog system, building its render tree by hand
 * instead of from markup. Each render emits an inline style block, then a MudDialog whose content
 * is a card made of a header, a body of paragraphs and a row of two or three buttons. The
 * parameters given by whoever opens the dialog set all visible text, the icon and the confirm
 * button's accent. Every button closes the dialog through the cascaded dialog instance, so the
 * component must be shown through the MudBlazor dialog service. A caller gets back "replace" or
 * "keep" when an alternate button is offered, otherwise true, or a cancelled result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace IxveRo.Components.Pages
{
    public class CloudCatalogTransitionDialog : ComponentBase
    {
        /// <summary>
        /// Emitted as raw markup at the start of every render, ahead of the dialog itself. The warn
        /// rule overrides only the gradient and shadow of the base confirm button class and keeps
        /// its size and layout.
        /// </summary>
        private const string DialogStyles = @"<style>
    .nx-cloud-dialog-card {
        padding: clamp(18px, 2.8vw, 28px);
        max-width: 520px;
        box-sizing: border-box;
        display: flex;
        flex-direction: column;
        gap: 16px;
        background: #16191D;
        border: 1px solid #374151;
        border-radius: 16px;
        box-shadow: 0 25px 50px rgba(0, 0, 0, 0.7), 0 0 20px rgba(245, 158, 11, 0.12);
        color: #F8FAFC;
    }

    .nx-cloud-dialog-head {
        display: flex;
        align-items: center;
        gap: 14px;
    }

    .nx-cloud-dialog-icon {
        width: 52px;
        height: 52px;
        border-radius: 50%;
        background: rgba(245, 158, 11, 0.15);
        border: 2px solid rgba(245, 158, 11, 0.4);
        display: flex;
        align-items: center;
        justify-content: center;
        flex-shrink: 0;
        color: #F59E0B;
    }

    .nx-cloud-dialog-title {
        font-size: clamp(1.1rem, 2.2vw, 1.3rem);
        font-weight: 700;
        color: #F8FAFC;
        line-height: 1.25;
        margin: 0;
    }

    .nx-cloud-dialog-sub {
        font-size: 0.78rem;
        color: #F59E0B;
        font-weight: 600;
        text-transform: uppercase;
        letter-spacing: 0.04em;
        margin-top: 2px;
    }

    .nx-cloud-dialog-body {
        display: flex;
        flex-direction: column;
        gap: 12px;
        font-size: 0.92rem;
        line-height: 1.6;
        color: #E2E8F0;
        background: #111827;
        padding: clamp(12px, 2vw, 16px);
        border-radius: 12px;
        border: 1px solid #374151;
    }

    .nx-cloud-dialog-body p {
        margin: 0;
        color: #E2E8F0;
    }

    .nx-cloud-dialog-body strong {
        color: #F8FAFC;
    }

    .nx-cloud-dialog-actions {
        display: flex;
        align-items: center;
        gap: 12px;
        margin-top: 6px;
        flex-wrap: wrap;
    }

    .nx-cloud-btn-cancel {
        flex: 1;
        min-width: 120px;
        height: 44px;
        font-weight: 600;
        text-transform: none !important;
        border-radius: 10px !important;
        color: #F8FAFC !important;
        border: 1px solid #64748B !important;
        background: transparent !important;
    }

    .nx-cloud-btn-alternate {
        flex: 1;
        min-width: 140px;
        height: 44px;
        font-weight: 600;
        text-transform: none !important;
        border-radius: 10px !important;
        color: #E2E8F0 !important;
        border: 1px solid #475569 !important;
        background: #1F2937 !important;
    }

    .nx-cloud-btn-confirm {
        flex: 1.5;
        min-width: 160px;
        height: 44px;
        font-weight: 700;
        text-transform: none !important;
        border-radius: 10px !important;
        color: #FFFFFF !important;
        background: linear-gradient(135deg, #2563EB 0%, #1D4ED8 100%) !important;
        box-shadow: 0 4px 14px rgba(37, 99, 235, 0.4) !important;
        border: none !important;
    }

    .nx-cloud-btn-confirm.nx-cloud-btn-warn {
        background: linear-gradient(135deg, #D97706 0%, #B45309 100%) !important;
        box-shadow: 0 4px 14px rgba(217, 119, 6, 0.35) !important;
    }
</style>

";

        /// <summary>
        /// Supplied by the dialog service when the component is opened as a dialog. Confirm,
        /// ChooseAlternate and Cancel all dereference it, so rendering the component on a plain
        /// page leaves these clicks without a dialog to close.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

        [Parameter] public string Title { get; set; } = "Bulut Senkronizasyonu";
        [Parameter] public string Subtitle { get; set; }
        /// <summary>
        /// A null or empty list makes RenderBody fall back to two fixed paragraphs. Entries are
        /// added as text, not markup, so any HTML tags in them appear literally.
        /// </summary>
        [Parameter] public List<string> Paragraphs { get; set; }
        [Parameter] public string ConfirmText { get; set; } = "Onayla";
        [Parameter] public string CancelText { get; set; } = "Vazgeç";
        /// <summary>
        /// Non-blank text adds a middle button and also changes the confirm result from the bool
        /// true to the string "replace".
        /// </summary>
        [Parameter] public string AlternateText { get; set; }
        /// <summary>
        /// Only compared with Warning to choose the CSS class. It is not passed to MudButton's
        /// Color parameter.
        /// </summary>
        [Parameter] public MudBlazor.Color ConfirmColor { get; set; } = MudBlazor.Color.Primary;
        [Parameter] public MudBlazor.Color AlternateColor { get; set; }
        /// <summary>
        /// Inner SVG markup passed straight to MudIcon's Icon parameter.
        /// </summary>
        [Parameter] public string Icon { get; set; } =
            @"<g><rect fill=""none"" height=""24"" width=""24""/></g><g><g><path d=""M21.5,14.98c-0.02,0-0.03,0-0.05,0.01C21.2,13.3,19.76,12,18,12c-1.4,0-2.6,0.83-3.16,2.02C13.26,14.1,12,15.4,12,17 c0,1.66,1.34,3,3,3l6.5-0.02c1.38,0,2.5-1.12,2.5-2.5S22.88,14.98,21.5,14.98z M10,4.26v2.09C7.67,7.18,6,9.39,6,12 c0,1.77,0.78,3.34,2,4.44V14h2v6H4v-2h2.73C5.06,16.54,4,14.4,4,12C4,8.27,6.55,5.15,10,4.26z M20,6h-2.73 c1.43,1.26,2.41,3.01,2.66,5l-2.02,0C17.68,9.64,16.98,8.45,16,7.56V10h-2V4h6V6z""/></g></g>";
        [Parameter] public MudBlazor.Color IconColor { get; set; } = MudBlazor.Color.Warning;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Turning off gutters removes MudDialog's own content padding, so the card class's
            // padding is the only spacing.
            builder.AddMarkupContent(0, DialogStyles);
            builder.OpenComponent<MudBlazor.MudDialog>(1);
            builder.AddComponentParameter(2, "Gutters", false);
            // The method group is cast to RenderFragment so MudDialog calls back into RenderCard
            // when it renders its content slot.
            builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderCard);
            builder.CloseComponent();
        }

        private void RenderCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "nx-cloud-dialog-card");

            RenderHeader(builder);
            RenderBody(builder);
            RenderActions(builder);

            builder.CloseElement();
        }

        private void RenderHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "nx-cloud-dialog-head");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "nx-cloud-dialog-icon");
            builder.OpenComponent<MudIcon>(10);
            builder.AddComponentParameter(11, "Icon", Icon);
            builder.AddComponentParameter(12, "Color", IconColor);
            builder.AddComponentParameter(13, "Size", MudBlazor.Size.Medium);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "nx-cloud-dialog-title");
            builder.AddContent(18, Title);
            builder.CloseElement();
            // The title is always rendered, even when null, but the subtitle element exists only
            // for non-blank text.
            if (!string.IsNullOrWhiteSpace(Subtitle))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "nx-cloud-dialog-sub");
                builder.AddContent(21, Subtitle);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "nx-cloud-dialog-body");
            // Sequence numbers 25 and 26 repeat on every loop pass, which Blazor accepts for
            // elements produced in a loop.
            if (Paragraphs != null && Paragraphs.Count > 0)
            {
                foreach (var paragraph in Paragraphs)
                {
                    builder.OpenElement(25, "p");
                    builder.AddContent(26, paragraph);
                    builder.CloseElement();
                }
            }
            else
            {
                // Unlike caller paragraphs, these fixed strings are added as markup, so their p
                // tags become real elements.
                builder.AddMarkupContent(27, "<p>OblaLia bulut bağlantısı kapatıldığında tabletiniz mevcut yerel kayıtlarla çalışmaya devam eder.</p>");
                builder.AddMarkupContent(28, "<p>Satış geçmişiniz, müşterileriniz ve tahsilatlarınız korunur.</p>");
            }
            builder.CloseElement();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "nx-cloud-dialog-actions");

            // Each button uses six sequence numbers, from base to base+5. The bases 32, 38 and 44
            // therefore never overlap, and the confirm button keeps the same numbers whether or
            // not the alternate button is rendered.
            RenderButton(builder, 32, Variant.Outlined, "nx-cloud-btn-cancel", Cancel, CancelText);

            if (!string.IsNullOrWhiteSpace(AlternateText))
                RenderButton(builder, 38, Variant.Outlined, "nx-cloud-btn-alternate", ChooseAlternate, AlternateText);

            // With ConfirmColor Warning the class becomes "nx-cloud-btn-confirm
            // nx-cloud-btn-warn". Any other color leaves only the base class, which gives the blue
            // gradient.
            var confirmClass = "nx-cloud-btn-confirm" + (ConfirmColor == MudBlazor.Color.Warning ? " nx-cloud-btn-warn" : "");
            RenderButton(builder, 44, Variant.Filled, confirmClass, Confirm, ConfirmText);

            builder.CloseElement();
        }

        private void RenderButton(RenderTreeBuilder builder, int sequence, Variant variant, string cssClass, Action onClick, string text)
        {
            builder.OpenComponent<MudButton>(sequence);
            builder.AddComponentParameter(sequence + 1, "Variant", variant);
            builder.AddComponentParameter(sequence + 2, "Class", cssClass);
            // The callback's receiver is this component, so a click triggers a re-render here. The
            // parameterless Action ignores the MouseEventArgs.
            builder.AddComponentParameter(sequence + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            // The lambda captures text and sequence, so each button's child content shows its own
            // label at base+5.
            builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 5, text)));
            builder.CloseComponent();
        }

        private void Confirm()
        {
            // The result type depends on whether an alternate button is offered. With one,
            // confirming returns the string "replace", which the caller tells apart from "keep".
            // Without one, it returns the bool true.
            if (!string.IsNullOrWhiteSpace(AlternateText))
                MudDialog.Close(MudBlazor.DialogResult.Ok<string>("replace"));
            else
                MudDialog.Close(MudBlazor.DialogResult.Ok<bool>(true));
        }

        private void ChooseAlternate()
        {
            // Only reachable when AlternateText is non-blank, since only then is this button
            // rendered.
            MudDialog.Close(MudBlazor.DialogResult.Ok<string>("keep"));
        }

        /// <summary>
        /// Closes with a cancelled DialogResult carrying no data, which differs from both confirm
        /// results.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();
    }
}
