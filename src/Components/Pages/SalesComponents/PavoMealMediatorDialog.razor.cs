/*
 * Shows a modal picker for choosing one entry from a list of PavoMediatorItem entries, and hands
 * the chosen entry's Id back through the hosting MudBlazor dialog instance. OnInitialized
 * preselects the first entry. The select's ValueChanged callback keeps _selected current as the
 * user picks. Ok closes the dialog with that Id as its data, while Cancel closes it with a
 * cancelled result. The markup is built directly with RenderTreeBuilder calls, so each numbered
 * sequence argument marks a fixed position in the output tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Services.Payment.Pavo;
namespace IxveRo.Components.Pages.SalesComponents
{
    public class PavoMealMediatorDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the surrounding MudDialog when the component is opened as a dialog, and both
        /// Cancel and Ok act through it; without that cascade it stays null.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
        /// <summary>
        /// Each item's Id is the value the select binds to and the value Ok returns. The shown text
        /// joins Id and Name with two spaces, so Id "2" and Name "Card" appear as "2  Card".
        /// </summary>
        [Parameter] public List<PavoMediatorItem> Mediators { get; set; } = new();

        /// <summary>
        /// Holds the Id currently chosen. It stays empty when Mediators is empty, which keeps Ok
        /// from closing the dialog.
        /// </summary>
        private string _selected = string.Empty;

        /// <summary>
        /// Runs once, so the preselection uses only the list given when the dialog opens; a list
        /// passed in later leaves _selected unchanged.
        /// </summary>
        protected override void OnInitialized()
        {
            if (Mediators.Count > 0)
                _selected = Mediators[0].Id;
        }

        private void Cancel() => MudDialog.Cancel();
        private void Ok()
        {
            // A blank selection leaves the dialog open, so with no mediators the user can only
            // leave through Cancel.
            if (string.IsNullOrWhiteSpace(_selected)) return;
            // The caller receives only the chosen Id as the result data, so two items sharing an
            // Id can't be told apart here.
            MudDialog.Close(DialogResult.Ok(_selected));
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
                content.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(10, "Yemek Kartı")));
                content.CloseComponent();

                content.OpenComponent<MudText>(12);
                content.AddComponentParameter(13, "Typo", Typo.body2);
                content.AddComponentParameter(14, "Color", Color.Secondary);
                content.AddComponentParameter(15, "Class", "mb-3");
                content.AddComponentParameter(16, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(17, "Cihazda birden fazla yemek kartı var. Kullanılacak aracı seçin.")));
                content.CloseComponent();

                content.OpenComponent<MudSelect<string>>(19);
                content.AddComponentParameter(20, "Label", "Ödeme aracı");
                content.AddComponentParameter(21, "Variant", Variant.Outlined);
                content.AddComponentParameter(22, "Margin", Margin.Dense);
                content.AddComponentParameter(23, "Value", _selected);
                // Together with Value, this binds the select both ways. The callback is created
                // with this as its receiver, so the dialog re-renders after each pick and passes
                // the new _selected back in as Value.
                content.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selected = value));
                content.AddComponentParameter(25, "ChildContent", (RenderFragment)(items =>
                {
                    // The sequence numbers inside the loop repeat for every item; Blazor expects
                    // this, since they mark a position in the code and not an item.
                    foreach (var item in Mediators)
                    {
                        items.OpenComponent<MudSelectItem<string>>(26);
                        items.AddComponentParameter(27, "Value", item.Id);
                        // AddContent encodes the text, so any characters in Id or Name show
                        // literally instead of being read as markup.
                        items.AddComponentParameter(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, item.Id + "  " + item.Name)));
                        items.CloseComponent();
                    }
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            builder.AddComponentParameter(30, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenElement(31, "div");
                actions.AddAttribute(32, "class", "px-6 pb-4 w-100 d-flex justify-end gap-2");

                actions.OpenComponent<MudButton>(33);
                actions.AddComponentParameter(34, "Variant", Variant.Text);
                actions.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddComponentParameter(36, "Style", "text-transform: none;");
                actions.AddComponentParameter(37, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(38, "Vazgeç")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(40);
                actions.AddComponentParameter(41, "Variant", Variant.Filled);
                actions.AddComponentParameter(42, "Color", Color.Primary);
                // Because Ok returns early on a blank selection, clicking this button with nothing
                // selected leaves the dialog open.
                actions.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Ok));
                actions.AddComponentParameter(44, "Style", "text-transform: none; font-weight: 600;");
                actions.AddComponentParameter(45, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(46, "Seç")));
                actions.CloseComponent();

                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
