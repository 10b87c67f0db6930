/*
 * Asks the user to confirm closing the shift identified by `ShiftCode` and returns the answer
 * through the MudBlazor dialog instance. Confirming closes the dialog with an Ok result carrying
 * true, and declining cancels it. The component itself performs no data access; the explanatory
 * text is only displayed, and the opener decides what to do with the result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace IxveRo.Components.Pages.SalesComponents
{
    /// <summary>
    /// Vardiya kapatma onay penceresi.
    /// </summary>
    public class ShiftCloseConfirmDialog : ComponentBase
    {

        /// <summary>
        /// Provided as a cascading value by the MudBlazor dialog host; both `Submit` and `Cancel`
        /// end the dialog through it.
        /// </summary>
        [CascadingParameter]
        IMudDialogInstance MudDialog { get; set; } = null!;
        /// <summary>
        /// Set by the code that opens the dialog and shown in bold inside the confirmation
        /// sentence.
        /// </summary>
        [Parameter] public string ShiftCode { get; set; } = null!;

        /// <summary>
        /// The payload is always true, so callers tell a confirmation from a refusal by whether the
        /// result was cancelled.
        /// </summary>
        void Submit() => MudDialog.Close(DialogResult.Ok(true));
        /// <summary>
        /// Produces a cancelled result, which is how the "Hayır" button signals a refusal.
        /// </summary>
        void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// Renders a title, a sentence containing the shift code, a note and two action buttons.
        /// The sequence numbers must stay fixed and unique so the renderer can diff between
        /// renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudDialog>(0);
            __builder.AddComponentParameter(1, "Gutters", false);
            __builder.AddComponentParameter(2, "Class", "rounded-lg");
            __builder.AddAttribute(3, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "class", "px-6 py-2");
                // Keeps the content at least 400px wide regardless of how short the shift code is.
                __builder2.AddAttribute(6, "style", "min-width: 400px;");
                __builder2.OpenComponent<MudText>(7);
                __builder2.AddComponentParameter(8, "Typo", MudBlazor.Typo.h6);
                __builder2.AddComponentParameter(9, "Class", "fw-bold mb-3");
                __builder2.AddComponentParameter(10, "Style", "color: #1e293b;");
                __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(12, "\n                Vardiyayı Kapat\n            ");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(13, "\n            \n            ");
                __builder2.OpenComponent<MudText>(14);
                __builder2.AddComponentParameter(15, "Typo", MudBlazor.Typo.body2);
                __builder2.AddComponentParameter(16, "Style", "color: #475569; line-height: 1.6;");
                __builder2.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(18, "strong");
                    __builder3.AddAttribute(19, "style", "color: #0f172a;");
                    // Added as text content rather than markup, so the shift code is HTML-encoded
                    // and cannot inject elements.
                    __builder3.AddContent(20, ShiftCode);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(21, " numaralı vardiyayı kapatmak istiyor musunuz?\n            ");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(22, "\n            \n            ");
                __builder2.OpenComponent<MudText>(23);
                __builder2.AddComponentParameter(24, "Typo", MudBlazor.Typo.body2);
                __builder2.AddComponentParameter(25, "Style", "color: #64748b; margin-top: 8px;");
                __builder2.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // This note is static text only; nothing in this component summarises sales or
                    // creates a report.
                    __builder3.AddMarkupContent(27, "\n                Bu vardiyadaki satışlar özetlenecek ve Z-Raporu oluşturulacaktır.\n            ");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.AddAttribute(28, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(29, "div");
                __builder2.AddAttribute(30, "class", "px-6 pb-4 w-100 d-flex justify-end gap-2");
                __builder2.OpenComponent<MudButton>(31);
                __builder2.AddComponentParameter(32, "Variant", MudBlazor.Variant.Text);
                __builder2.AddComponentParameter(33, "Color", MudBlazor.Color.Default);
                // The text-style button maps to `Cancel`.
                __builder2.AddComponentParameter(34, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Cancel))));
                __builder2.AddComponentParameter(35, "Style", "text-transform: none; font-weight: 500;");
                __builder2.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(37, "Hayır");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(38, "\n            ");
                __builder2.OpenComponent<MudButton>(39);
                __builder2.AddComponentParameter(40, "Variant", MudBlazor.Variant.Filled);
                __builder2.AddComponentParameter(41, "Color", MudBlazor.Color.Success);
                // The filled success-coloured button maps to `Submit`, the only path that yields
                // an Ok result.
                __builder2.AddComponentParameter(42, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Submit))));
                __builder2.AddComponentParameter(43, "Style", "text-transform: none; font-weight: 500; padding: 6px 16px;");
                __builder2.AddAttribute(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(45, "Evet, Kapat");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }
}
