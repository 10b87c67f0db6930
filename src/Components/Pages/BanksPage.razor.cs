/*
 * Lists the POS / bank accounts, with an inline form that creates or edits one account and a
 * delete that is refused once any sale refers to the account. The list is loaded without tracking
 * and sorted by name. The form edits a detached copy held in _edit, and saving looks up the
 * tracked entity by Id, or inserts a new one when the Id is 0. Every successful save or delete
 * reloads the whole list, so the rows always reflect the database.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages;

/// <summary>
/// Bankalar (POS): kartlı satışta BankSelectionDialog'un listelediği aktif POS / banka hesapları.
/// Satışta kullanılmış hesap silinmez, pasife alınır.
/// </summary>
[Route("/banks")]
public class BanksPage : ComponentBase
{
    [Inject] private PelvaZaDbContext DbContext { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Read with AsNoTracking, so these objects are for display only; saves and deletes fetch the
    /// entity again by Id.
    /// </summary>
    private List<Bank> _banks = new();
    /// <summary>
    /// The form's working copy: null hides the form, and an Id of 0 means a new account.
    /// </summary>
    private Bank? _edit;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Bankalar (POS)")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell pa-4");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-heading mb-3 d-flex justify-space-between align-center flex-wrap gap-2");
        builder.AddMarkupContent(6, "<div><h5 class=\"mud-typography mud-typography-h5 fw-bold\">Bankalar (POS)</h5><p class=\"mud-typography mud-typography-body2 mud-secondary-text\">Kredi kartı satışında seçilen POS / banka hesapları.</p></div>");
        // A blank Bank has Id 0, which SaveAsync takes as an insert; it starts with whatever
        // IsActive default the model gives.
        Button(builder, 7, "Yeni POS", Icons.Material.Filled.Add, Variant.Filled, () => Edit(new Bank()));
        builder.CloseElement();

        if (_edit != null)
        {
            builder.OpenComponent<MudPaper>(8);
            builder.AddComponentParameter(9, "Class", "pa-4 mb-4 d-flex gap-3 align-center flex-wrap");
            builder.AddComponentParameter(10, "Outlined", true);
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)BuildForm);
            builder.CloseComponent();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex flex-column gap-2");
        foreach (var bank in _banks)
        {
            builder.OpenComponent<MudPaper>(14);
            // Keyed by Id, so rows keep their identity when the list is reloaded and reordered by
            // name.
            builder.SetKey(bank.Id);
            builder.AddComponentParameter(15, "Class", "pa-3 d-flex gap-2 align-center");
            builder.AddComponentParameter(16, "Outlined", true);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudText>(0);
                row.AddComponentParameter(1, "Typo", Typo.subtitle1);
                row.AddComponentParameter(2, "Class", "flex-grow-1");
                row.AddComponentParameter(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, bank.Name)));
                row.CloseComponent();
                row.OpenComponent<MudChip<string>>(4);
                row.AddComponentParameter(5, "Size", Size.Small);
                row.AddComponentParameter(6, "Color", bank.IsActive ? Color.Success : Color.Default);
                row.AddComponentParameter(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, bank.IsActive ? "Aktif" : "Pasif")));
                row.CloseComponent();
                // Edits a copy, so typing in the form does not change the listed row; the row
                // changes only when a save reloads the list.
                Button(row, 8, "Düzenle", Icons.Material.Filled.Edit, Variant.Outlined, () => Edit(new Bank { Id = bank.Id, Name = bank.Name, IsActive = bank.IsActive }));
                // The sale check and the confirmation both happen inside DeleteAsync.
                Button(row, 9, "Sil", Icons.Material.Filled.Delete, Variant.Text, () => DeleteAsync(bank));
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildForm(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", "POS / Banka Adı");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "Immediate", true);
        b.AddComponentParameter(5, "Value", _edit!.Name);
        // Immediate pushes each keystroke into _edit; a null value becomes "" so that Trim in
        // SaveAsync always has a string.
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _edit.Name = v ?? ""));
        b.CloseComponent();
        b.OpenComponent<MudSwitch<bool>>(7);
        b.AddComponentParameter(8, "Label", "Aktif Hesap");
        b.AddComponentParameter(9, "Color", Color.Success);
        b.AddComponentParameter(10, "Value", _edit.IsActive);
        b.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _edit.IsActive = v));
        b.CloseComponent();
        Button(b, 12, "Kaydet", Icons.Material.Filled.Save, Variant.Filled, SaveAsync);
        Button(b, 13, "İptal", Icons.Material.Filled.Close, Variant.Outlined, () => Edit(null));
    }

    /// <summary>
    /// OpenRegion gives each button its own sequence range, so the inner numbers 0–6 can repeat for
    /// every button in the same builder, including inside the foreach.
    /// </summary>
    private void Button(RenderTreeBuilder builder, int seq, string text, string icon, Variant variant, Func<Task> onClick)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        // Colour is chosen by the visible text: only the button labelled "Sil" gets the error
        // colour.
        builder.AddComponentParameter(2, "Color", text == "Sil" ? Color.Error : Color.Primary);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "Style", "text-transform: none;");
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Replaces the list wholesale; called on load and after every save or delete.
    /// </summary>
    private async Task LoadAsync() => _banks = await DbContext.Banks.AsNoTracking().OrderBy(b => b.Name).ToListAsync();

    private Task Edit(Bank? bank)
    {
        _edit = bank;
        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        // A name of only spaces counts as empty, which matches the Trim applied before saving.
        if (string.IsNullOrWhiteSpace(_edit!.Name))
        {
            Snackbar.Add("POS / Banka adı zorunludur.", Severity.Warning);
            return;
        }

        // For Id 0 the new Bank is added and tracked at once; otherwise FindAsync returns null
        // when the row no longer exists.
        var entity = _edit.Id == 0 ? DbContext.Banks.Add(new Bank()).Entity : await DbContext.Banks.FindAsync(_edit.Id);
        if (entity is null)
        {
            Snackbar.Add("Hesap bulunamadı.", Severity.Error);
            return;
        }
        // Copies only the name and flag onto the tracked entity; the name is stored trimmed, so "
        // X " is saved as "X".
        entity.Name = _edit.Name.Trim();
        entity.IsActive = _edit.IsActive;
        await DbContext.SaveChangesAsync();
        // Closing the form before the reload means the render after this handler shows only the
        // refreshed list.
        _edit = null;
        await LoadAsync();
        Snackbar.Add("POS hesabı kaydedildi.", Severity.Success);
    }

    private async Task DeleteAsync(Bank bank)
    {
        // Checked before asking, so an account used by any sale never reaches the confirmation;
        // the message points to deactivating it instead.
        if (await DbContext.Sales.AnyAsync(s => s.BankId == bank.Id))
        {
            Snackbar.Add("Bu hesap satışta kullanıldığı için silinemez. Hesabı pasif yapabilirsiniz.", Severity.Warning);
            return;
        }

        var confirm = await DialogService.ShowMessageBoxAsync("POS hesabını sil", bank.Name + " silinsin mi?", yesText: "Sil", cancelText: "Vazgeç");
        // Compared with true, so both "Vazgeç" and a dismissed box (null) cancel.
        if (confirm != true)
            return;

        // Looked up again because the listed object is untracked; if the row is already gone,
        // nothing is removed and the list is just reloaded.
        var entity = await DbContext.Banks.FindAsync(bank.Id);
        if (entity is not null)
        {
            DbContext.Banks.Remove(entity);
            await DbContext.SaveChangesAsync();
            Snackbar.Add("POS hesabı silindi.", Severity.Success);
        }
        await LoadAsync();
    }
}
