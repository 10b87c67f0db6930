/*
 * Shows a generic modal that asks the user for one text value and returns it through the hosting
 * MudBlazor dialog instance. The caller supplies the title, message, field label and
 * confirm-button text. OnInitialized seeds the field from InitialValue, and the text field's
 * ValueChanged callback keeps _value current. Ok closes the dialog with the trimmed text, while
 * Cancel closes it with a cancelled result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace IxveRo.Components.Pages.SalesComponents
{
    public class PavoPromptDialog : ComponentBase
    {
        /// <summary>
        /// Set by the enclosing MudDialog; Cancel and Ok both act through it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Parameter] public string Title { get; set; } = "PAVO";
        [Parameter] public string Message { get; set; } = string.Empty;
        [Parameter] public string Label { get; set; } = "Değer";
        [Parameter] public string ConfirmText { get; set; } = "Tamam";
        /// <summary>
        /// Null is treated the same as an empty string when the field is seeded.
        /// </summary>
        [Parameter] public string? InitialValue { get; set; }

        /// <summary>
        /// Holds the text exactly as typed; trimming happens only when the dialog closes with Ok.
        /// </summary>
        private string _value = string.Empty;

        /// <summary>
        /// Runs once per instance, so InitialValue is read only when the dialog opens.
        /// </summary>
        protected override void OnInitialized()
        {
            _value = InitialValue ?? string.Empty;
        }

        private void Cancel() => MudDialog.Cancel();
        private void Ok()
        {
            // Empty or whitespace-only input keeps the dialog open, so the confirm button then has
            // no effect.
            if (string.IsNullOrWhiteSpace(_value)) return;
            // Leading and trailing spaces are removed from the result, so "  42 " comes back as
            // "42"; spaces inside the text stay.
            MudDialog.Close(DialogResult.Ok(_value.Trim()));
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Gutters", false);
            builder.AddComponentParameter(2, "Class", "rounded-lg");
            builder.AddComponentParameter(3, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(4, "div");
                content.AddAttribute(5, "class", "px-6 py-3");

                content.OpenComponent<MudText>(6);
                content.AddComponentParameter(7, "Typo", Typo.h6);
                content.AddComponentParameter(8, "Class", "fw-bold mb-2");
                // Title and Message are added with AddContent, which encodes them, so caller text
                // is shown literally and never parsed as HTML.
                content.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, Title)));
                content.CloseComponent();

                content.OpenComponent<MudText>(12);
                content.AddComponentParameter(13, "Typo", Typo.body2);
                content.AddComponentParameter(14, "Color", Color.Secondary);
                content.AddComponentParameter(15, "Class", "mb-3");
                content.AddComponentParameter(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, Message)));
                content.CloseComponent();

                content.OpenComponent<MudTextField<string>>(19);
                content.AddComponentParameter(20, "Label", Label);
                content.AddComponentParameter(21, "Variant", Variant.Outlined);
                content.AddComponentParameter(22, "Margin", Margin.Dense);
                // Focus lands in the field as soon as the dialog opens.
                content.AddComponentParameter(23, "AutoFocus", true);
                content.AddComponentParameter(24, "Value", _value);
                // The callback is bound to this component, so after each change the dialog
                // re-renders and feeds _value back in as Value.
                content.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _value = value));
                content.CloseComponent();

                content.CloseElement();
            }));
            builder.AddComponentParameter(26, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenElement(27, "div");
                actions.AddAttribute(28, "class", "px-6 pb-4 w-100 d-flex justify-end gap-2");

                actions.OpenComponent<MudButton>(29);
                actions.AddComponentParameter(30, "Variant", Variant.Text);
                actions.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddComponentParameter(32, "Style", "text-transform: none;");
                actions.AddComponentParameter(33, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(34, "Vazgeç")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(36);
                actions.AddComponentParameter(37, "Variant", Variant.Filled);
                actions.AddComponentParameter(38, "Color", Color.Primary);
                actions.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Ok));
                actions.AddComponentParameter(40, "Style", "text-transform: none; font-weight: 600;");
                // ConfirmText comes from the caller and is added encoded, while the fixed cancel
                // label above is added as markup.
                actions.AddComponentParameter(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, ConfirmText)));
                actions.CloseComponent();

                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
