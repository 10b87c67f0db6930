/*
 * Creates or edits a product group in a dialog. OnInitialized copies the given Group into a
 * separate editModel, or fills defaults for a new group, and Save later writes that model. Save
 * validates the form, then either updates the stored row with the same Id or adds editModel as a
 * new row. After saving, it notifies the sales warmup service that the catalog changed and closes
 * the dialog with a true result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Services.Shop;

namespace IxveRo.Components.Pages.InventoryComponents
{
    public partial class ProductGroupDialog : ComponentBase
    {
        [Inject] private SalesWarmupService SalesWarmup { get; set; } = null!;
        [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;
        [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

        [Parameter] public ProductGroup Group { get; set; } = null!;

        private MudForm form = null!;
        private bool isValid;
        private ProductGroup editModel = new();
        /// <summary>
        /// A null Group or one with Id 0 or below means a new group is being created.
        /// </summary>
        private bool isEditMode => Group != null && Group.Id > 0;

        protected override void OnInitialized()
        {
            if (isEditMode)
            {
                // Changes are made on a copy, so the caller's Group object is left as it was if
                // the dialog is cancelled.
                editModel = new ProductGroup
                {
                    Id = Group!.Id,
                    Name = Group.Name,
                    SortOrder = Group.SortOrder,
                    ShowInQuickMenu = Group.ShowInQuickMenu,
                    ShowProductImages = Group.ShowProductImages,
                    IsActive = Group.IsActive
                };
            }
            else
            {
                editModel = new ProductGroup
                {
                    SortOrder = Group?.SortOrder ?? 1,
                    ShowInQuickMenu = true,
                    ShowProductImages = true,
                    IsActive = true
                };
            }
        }

        private void OnValidChanged(bool valid) { isValid = valid; }
        private void Cancel() => MudDialog!.Cancel();

        private async Task Save()
        {
            await form.Validate();
            // If the form is invalid, nothing is saved and the dialog stays open.
            if (form.IsValid)
            {
                if (isEditMode)
                {
                    var existing = await DbContext.ProductGroups.FindAsync(editModel.Id);
                    // If no row has this Id, nothing is updated, but the save still runs and the
                    // dialog still closes with Ok.
                    if (existing != null)
                    {
                        existing.Name = editModel.Name;
                        existing.SortOrder = editModel.SortOrder;
                        existing.ShowInQuickMenu = editModel.ShowInQuickMenu;
                        existing.ShowProductImages = editModel.ShowProductImages;
                        existing.IsActive = editModel.IsActive;
                        existing.UpdatedAt = DateTime.UtcNow;
                        DbContext.ProductGroups.Update(existing);
                    }
                }
                else
                {
                    editModel.CreatedAt = DateTime.UtcNow;
                    DbContext.ProductGroups.Add(editModel);
                }
                await DbContext.SaveChangesAsync();
                // Any exception from the notification is ignored, so the dialog closes once the
                // data is saved.
                try { SalesWarmup.PublishCatalogChanged(false); } catch { }
                MudDialog!.Close(DialogResult.Ok(true));
            }
        }
    }
}
