/*
 * Shows a dialog for creating a product group, with a required name field and a sort-order field.
 * Both fields write straight into one `ProductGroup` instance. `MudForm` reports its validity back
 * into `isValid`, which enables or disables the save button. `Save` validates the form first, then
 * adds the group to the injected `DbContext` and commits it. On success it closes the dialog with
 * that same group as the result. On a `DbUpdateException` it detaches the group, shows an error
 * snackbar and keeps the dialog open, while `Cancel` dismisses the dialog without touching the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Web;

namespace IxveRo.Components.Pages.ProductsComponents
{
    /// <summary>
    /// Grup ekleme penceresi.
    /// </summary>
    public class GroupDialog : ComponentBase
    {
        /// <summary>
        /// Supplied as a cascading value when the component is shown inside a MudBlazor dialog;
        /// both `Cancel` and a successful `Save` end the dialog through it.
        /// </summary>
        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>
        /// The new group is added to and committed through this injected context, which is why a
        /// failed insert has to be detached from it before returning.
        /// </summary>
        [Inject]
        private PelvaZaDbContext DbContext { get; set; } = default!;

        [Inject]
        private ISnackbar Snackbar { get; set; } = default!;

        /// <summary>
        /// One instance backs both input fields and is the object returned in `DialogResult.Ok`, so
        /// the caller receives exactly what was saved.
        /// </summary>
        private ProductGroup groupModel = new ProductGroup();
        /// <summary>
        /// Assigned by the component reference capture while rendering, so `Save` can only use it
        /// after the first render has completed.
        /// </summary>
        private MudForm form = null!;
        /// <summary>
        /// Mirrors `MudForm`'s `IsValid` through two-way binding; it starts false, so the save
        /// button stays disabled until the form reports itself valid.
        /// </summary>
        private bool isValid;

        /// <summary>
        /// Dismisses the dialog with a cancelled result; nothing has been added to the context at
        /// that point.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// An invalid form returns without any database work and leaves the dialog open with the
        /// field errors shown.
        /// </summary>
        private async Task Save()
        {
            // Validation is awaited before `IsValid` is read so the check reflects the current
            // field values; for example, an empty name fails the required rule and `IsValid`
            // becomes false.
            await form.Validate();
            if (form.IsValid)
            {
                // The group is added only after validation passes, so an invalid form never
                // reaches the context.
                DbContext.ProductGroups.Add(groupModel);
                try
                {
                    // Only `DbUpdateException` is caught below; any other exception from the save
                    // propagates to the caller of `Save`.
                    await DbContext.SaveChangesAsync();
                }
                catch (DbUpdateException)
                {
                    // A rejected insert must not stay tracked in the shared context; the dialog stays open.
                    DbContext.Entry(groupModel).State = EntityState.Detached;
                    // Returning here keeps the dialog open for another attempt; because the entity
                    // was detached, the next `Save` adds it to the context again.
                    Snackbar.Add("Grup kaydedilemedi.", Severity.Error);
                    return;
                }
                // Reached only after `SaveChangesAsync` completes without a `DbUpdateException`.
                MudDialog.Close(DialogResult.Ok(groupModel));
            }
        }

        /// <summary>
        /// Builds a `MudDialog` with a form in `DialogContent` and two buttons in `DialogActions`,
        /// followed by a style block. The integer sequence numbers let Blazor's renderer match
        /// elements between renders, so they must stay fixed and unique within this method.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<MudDialog>(0);
            __builder.AddComponentParameter(1, "Gutters", false);
            __builder.AddComponentParameter(2, "Class", "nx-group-dialog");
            __builder.AddAttribute(3, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<MudForm>(4);
                __builder2.AddComponentParameter(5, "Class", "nx-gd-form");
                // Together with `IsValidChanged` this forms a two-way binding: the form pushes its
                // validity into `isValid`, and the re-render updates the save button's `Disabled`
                // state.
                __builder2.AddComponentParameter(6, "IsValid", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this.isValid));
                __builder2.AddComponentParameter(7, "IsValidChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, __value => isValid = __value, this.isValid))));
                __builder2.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(9, "div");
                    __builder3.AddAttribute(10, "class", "nx-gd-body");
                    __builder3.OpenElement(11, "div");
                    __builder3.AddAttribute(12, "class", "nx-gd-row-main");
                    // The name field is `Required`, so an empty name keeps the form invalid;
                    // `ValueChanged` writes each edit directly into `groupModel.Name`.
                    __builder3.OpenComponent<MudTextField<string>>(13); __builder3.AddComponentParameter(14, "Label", "Grup Adı"); __builder3.AddComponentParameter(15, "Required", true); __builder3.AddComponentParameter(16, "RequiredError", "Grup adı zorunludur"); __builder3.AddComponentParameter(17, "Variant", MudBlazor.Variant.Outlined); __builder3.AddComponentParameter(18, "Margin", MudBlazor.Margin.Dense); __builder3.AddComponentParameter(19, "Class", "nx-gd-field nx-gd-name"); __builder3.AddComponentParameter(20, "Value", groupModel.Name); __builder3.AddComponentParameter(21, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => groupModel.Name = __value, groupModel.Name))); __builder3.CloseComponent();
                    __builder3.AddMarkupContent(22, "\n                    ");
                    // The sort-order field has no required rule, so its default of 0 passes
                    // validation; edits go directly into `groupModel.SortOrder`.
                    __builder3.OpenComponent<MudNumericField<int>>(23); __builder3.AddComponentParameter(24, "Label", "Sıralama No"); __builder3.AddComponentParameter(25, "Variant", MudBlazor.Variant.Outlined); __builder3.AddComponentParameter(26, "Margin", MudBlazor.Margin.Dense); __builder3.AddComponentParameter(27, "HideSpinButtons", true); __builder3.AddComponentParameter(28, "Class", "nx-gd-field nx-gd-sort"); __builder3.AddComponentParameter(29, "Value", groupModel.SortOrder); __builder3.AddComponentParameter(30, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => groupModel.SortOrder = __value, groupModel.SortOrder))); __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }));
                // Sets the `form` field that `Save` calls `Validate` on.
                __builder2.AddComponentReferenceCapture(31, __value => this.form = (MudBlazor.MudForm)__value);
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(32, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(33, "div");
                __builder2.AddAttribute(34, "class", "nx-gd-actions");
                __builder2.OpenComponent<MudButton>(35);
                // Wires the cancel button to `Cancel`.
                __builder2.AddComponentParameter(36, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Cancel))));
                __builder2.AddComponentParameter(37, "Color", MudBlazor.Color.Error);
                __builder2.AddComponentParameter(38, "Variant", MudBlazor.Variant.Filled);
                __builder2.AddComponentParameter(39, "Class", "nx-gd-btn-cancel");
                __builder2.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddMarkupContent(41, "İptal");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(42, "\n            ");
                __builder2.OpenComponent<MudButton>(43);
                __builder2.AddComponentParameter(44, "Color", MudBlazor.Color.Primary);
                __builder2.AddComponentParameter(45, "Variant", MudBlazor.Variant.Filled);
                // Wrapping `Save` as a `Func<Task>` lets the event callback await the save before
                // re-rendering.
                __builder2.AddComponentParameter(46, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(Save))));
                // The save button is disabled whenever the form last reported itself invalid.
                __builder2.AddComponentParameter(47, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!this.isValid));
                __builder2.AddComponentParameter(48, "Class", "nx-gd-btn-save");
                __builder2.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(50, "Kaydet");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(51, "\n\n");
            // The name and sort columns share one grid row, with the sort column kept at least
            // 110px wide. Below 480px the row stacks into a single column, and `column-reverse`
            // places Save above Cancel, both at full width.
            __builder.AddMarkupContent(52, @"<style>
    .nx-group-dialog {
        width: min(520px, 94vw) !important;
        max-width: min(520px, 94vw) !important;
        border-radius: 16px !important;
        overflow: hidden !important;
        background: #ffffff !important;
    }
    .melvotro-theme-dark .nx-group-dialog {
        background: #2B3039 !important;
    }
    .nx-group-dialog .mud-dialog-title {
        padding: 12px 16px 6px !important;
        font-weight: 800 !important;
        font-size: 1.05rem !important;
    }
    .nx-group-dialog .mud-dialog-content {
        padding: 4px 16px 0 !important;
        overflow: hidden !important;
    }
    .nx-group-dialog .mud-dialog-actions {
        padding: 8px 16px 14px !important;
        margin: 0 !important;
    }

    .nx-gd-form { width: 100%; }
    .nx-gd-body {
        display: flex;
        flex-direction: column;
        gap: 10px;
        padding-bottom: 4px;
    }

    .nx-gd-row-main {
        display: grid;
        grid-template-columns: minmax(0, 1.7fr) minmax(110px, 0.7fr);
        gap: 10px;
        align-items: start;
        width: 100%;
        min-width: 0;
    }

    .nx-group-dialog .nx-gd-field.mud-input-control {
        margin-top: 0 !important;
        margin-bottom: 0 !important;
    }
    .nx-group-dialog .nx-gd-field .mud-input-control-input-container,
    .nx-group-dialog .nx-gd-field .mud-input,
    .nx-group-dialog .nx-gd-field .mud-input-outlined,
    .nx-group-dialog .nx-gd-field .mud-input-slot {
        min-height: 38px !important;
    }
    .nx-group-dialog .nx-gd-field .mud-input-outlined-border {
        border-radius: 10px !important;
    }
    .nx-group-dialog .nx-gd-field .mud-input-control-helper-container {
        display: none !important;
        height: 0 !important;
        margin: 0 !important;
        padding: 0 !important;
    }

    .nx-gd-actions {
        display: flex;
        justify-content: flex-end;
        gap: 10px;
        width: 100%;
    }
    .nx-gd-btn-cancel,
    .nx-gd-btn-save {
        min-width: 110px;
        min-height: 40px;
        font-weight: 800 !important;
        text-transform: none !important;
        border-radius: 10px !important;
    }
    .nx-gd-btn-cancel {
        background: #dc2626 !important;
        color: #ffffff !important;
    }
    .nx-gd-btn-cancel:hover { background: #b91c1c !important; }
    .nx-gd-btn-save {
        background: #087CFF !important;
        color: #ffffff !important;
    }
    .nx-gd-btn-save:hover { background: #0666d6 !important; }

    @media (max-width: 480px) {
        .nx-gd-row-main { grid-template-columns: 1fr; }
        .nx-gd-actions { flex-direction: column-reverse; }
        .nx-gd-btn-cancel,
        .nx-gd-btn-save { width: 100%; }
    }
</style>");
        }
    }
}
