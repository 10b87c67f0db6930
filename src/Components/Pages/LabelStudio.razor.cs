/*
 * Edits label templates. The left column picks a template from the catalog, renames it and sets
 * the selected element's bound field, position, size, font and colours. The right column draws the
 * template at double scale with a chosen product, or with sample data when none is chosen.
 * OnInitialized loads the catalog from LabelTemplateStore and opens its first entry, and Load
 * always works on a JSON clone, so edits touch only Template until Save. Save stores a further
 * clone in SavedTemplates, writes it to disk and reloads the catalog. Controls write straight into
 * Template or Element, and the preview reads those same objects, so it follows every edit on the
 * next render.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using IxveRo.Components.Shared;
using IxveRo.Data;
using IxveRo.Models;

namespace IxveRo.Components.Pages
{
    /// <summary>
    /// Tasarım Stüdyosu: bir şablonu yükler, öğelerini değiştirir, ürünle ön izler ve
    /// LabelTemplateStore'a kaydeder; etiket sayfası kayıtlı şablonları sunar.
    /// </summary>
    [Route("/label-studio")]
    public class LabelStudio : ComponentBase
    {
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;

        /// <summary>
        /// Preview scale factor, used both for the preview box size and by LabelPreview. For
        /// example, a template 50 mm wide is drawn 100 mm wide.
        /// </summary>
        private const double Zoom = 2;

        /// <summary>
        /// Choices for an element's bound field, as pairs of field name and caption. The empty
        /// field name is the static-text option, and the element list shows StaticText for it.
        /// </summary>
        private static readonly (string Field, string Text)[] Fields =
        {
            ("", "Sabit Metin"), ("Name", "Ürün Adı"), ("Description", "Açıklama"), ("Barcode", "Barkod"),
            ("BarcodeText", "Barkod Yazısı"), ("Unit", "Birim"), ("UnitPrice", "Birim Fiyatı"), ("VatRate", "KDV"),
            ("Origin", "Menşei"), ("ProductCode", "Ürün Kodu"), ("PriceChangeDate", "Fiyat Değişiklik Tarihi"),
            ("SalePrice", "Satış Fiyatı"), ("Date", "Tarih")
        };

        /// <summary>
        /// Templates offered in the selector, taken from LabelTemplateStore.GetCatalog and
        /// refreshed after each save.
        /// </summary>
        private List<LabelTemplate> Catalog = new();
        /// <summary>
        /// The working copy being edited; Load and Save keep it separate from the catalog and
        /// saved-list instances.
        /// </summary>
        private LabelTemplate Template = new();
        /// <summary>
        /// Element chosen in the element selector; null hides the element settings block. It points
        /// into Template.Elements, so edits made through it change the working template.
        /// </summary>
        private LabelElement? Element;
        /// <summary>
        /// Product used for the preview; null switches LabelPreview to sample data.
        /// </summary>
        private Product? PreviewProduct;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Tasarım Stüdyosu")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-shell pa-4 d-flex gap-4");

            // Sol: şablon ve öğe ayarları
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "d-flex flex-column gap-2");
            builder.AddAttribute(12, "style", "width: 360px;");
            builder.AddMarkupContent(13, "<h2 class=\"mud-typography mud-typography-h5\">Tasarım Stüdyosu</h2>");

            builder.OpenComponent<MudSelect<string>>(20);
            builder.AddComponentParameter(21, "Label", "Şablon");
            builder.AddComponentParameter(22, "Variant", Variant.Outlined);
            builder.AddComponentParameter(23, "Margin", Margin.Dense);
            // Choosing another template calls Load, which replaces Template and drops any unsaved
            // edits to the current copy.
            builder.AddComponentParameter(24, "Value", Template.Id);
            builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, Load));
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(select =>
            {
                foreach (var tpl in Catalog)
                {
                    select.OpenComponent<MudSelectItem<string>>(0);
                    select.AddComponentParameter(1, "Value", tpl.Id);
                    select.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(3, tpl.Name)));
                    select.CloseComponent();
                }
            }));
            builder.CloseComponent();

            AddField(builder, 30, "Şablon Adı", Template.Name, v => Template.Name = v);

            builder.OpenComponent<MudSelect<int>>(40);
            builder.AddComponentParameter(41, "Label", "Öğe");
            builder.AddComponentParameter(42, "Variant", Variant.Outlined);
            builder.AddComponentParameter(43, "Margin", Margin.Dense);
            // The element selector works by index: it shows the current element's position in
            // Template.Elements, or -1 when no element is selected.
            builder.AddComponentParameter(44, "Value", Element is null ? -1 : Template.Elements.IndexOf(Element));
            // Maps the chosen index back to the element object in the working template.
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<int>(this, i => Element = Template.Elements[i]));
            builder.AddComponentParameter(46, "ChildContent", (RenderFragment)(select =>
            {
                for (var i = 0; i < Template.Elements.Count; i++)
                {
                    var el = Template.Elements[i];
                    // The option text is the 1-based position, then the field name (or the static
                    // text for an unbound element), then the type in brackets. For example,
                    // element 0 bound to Name reads "1. Name (" followed by its type.
                    var text = $"{i + 1}. {(string.IsNullOrEmpty(el.FieldName) ? el.StaticText : el.FieldName)} ({el.Type})";
                    select.OpenComponent<MudSelectItem<int>>(0);
                    select.AddComponentParameter(1, "Value", i);
                    select.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(3, text)));
                    select.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // Element settings render only while an element is selected. The variable e captures
            // that element, so the callbacks below keep writing to the same object.
            if (Element is { } e)
            {
                builder.OpenComponent<MudSelect<string>>(50);
                builder.AddComponentParameter(51, "Label", "Alan");
                builder.AddComponentParameter(52, "Variant", Variant.Outlined);
                builder.AddComponentParameter(53, "Margin", Margin.Dense);
                builder.AddComponentParameter(54, "Value", e.FieldName);
                // A null value from the select is stored as "", which is the static-text option.
                builder.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, v => e.FieldName = v ?? ""));
                builder.AddComponentParameter(56, "ChildContent", (RenderFragment)(select =>
                {
                    foreach (var (field, text) in Fields)
                    {
                        select.OpenComponent<MudSelectItem<string>>(0);
                        select.AddComponentParameter(1, "Value", field);
                        select.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddContent(3, text)));
                        select.CloseComponent();
                    }
                }));
                builder.CloseComponent();

                AddField(builder, 60, "Sabit Metin", e.StaticText, v => e.StaticText = v ?? "");
                // AddField takes a block of sequence numbers starting at its start value, so the
                // starts are spaced eight apart and the blocks never overlap.
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "d-flex gap-2");
                AddField(builder, 72, "X (mm)", e.X, v => e.X = v);
                AddField(builder, 80, "Y (mm)", e.Y, v => e.Y = v);
                AddField(builder, 88, "Genişlik (mm)", e.Width, v => e.Width = v);
                AddField(builder, 96, "Yükseklik (mm)", e.Height, v => e.Height = v);
                builder.CloseElement();
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "d-flex gap-2");
                AddField(builder, 112, "Yazı Tipi", e.FontFamily, v => e.FontFamily = v ?? "");
                AddField(builder, 120, "Boyut (pt)", e.FontSize, v => e.FontSize = v);
                builder.CloseElement();
                builder.OpenComponent<MudSwitch<bool>>(130);
                builder.AddComponentParameter(131, "Label", "Kalın");
                builder.AddComponentParameter(132, "Color", Color.Primary);
                builder.AddComponentParameter(133, "Value", e.IsBold);
                builder.AddComponentParameter(134, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => e.IsBold = v));
                builder.CloseComponent();
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "d-flex gap-2");
                AddField(builder, 142, "Yazı Rengi", e.Color, v => e.Color = v ?? "");
                AddField(builder, 150, "Zemin Rengi", e.BackgroundColor, v => e.BackgroundColor = v ?? "");
                builder.CloseElement();
            }

            builder.OpenComponent<MudButton>(160);
            builder.AddComponentParameter(161, "Variant", Variant.Filled);
            builder.AddComponentParameter(162, "Color", Color.Primary);
            builder.AddComponentParameter(163, "StartIcon", Icons.Material.Filled.Save);
            builder.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddComponentParameter(165, "ChildContent", (RenderFragment)(t => t.AddContent(166, "Kaydet")));
            builder.CloseComponent();
            builder.CloseElement();

            // Sağ: ürünle ön izleme
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "flex-grow-1");
            builder.OpenComponent<MudAutocomplete<Product>>(172);
            builder.AddComponentParameter(173, "Label", "Ön İzleme Ürünü (Ad, Barkod)");
            builder.AddComponentParameter(174, "Variant", Variant.Outlined);
            builder.AddComponentParameter(175, "Margin", Margin.Dense);
            builder.AddComponentParameter(176, "Clearable", true);
            builder.AddComponentParameter(177, "Value", PreviewProduct);
            builder.AddComponentParameter(178, "ValueChanged", EventCallback.Factory.Create<Product>(this, p => PreviewProduct = p));
            // The autocomplete searches through SearchProducts with the token the component
            // supplies, and shows each item as its name followed by its barcode in brackets.
            builder.AddComponentParameter(179, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<Product>>>(SearchProducts));
            builder.AddComponentParameter(180, "ToStringFunc", new Func<Product, string?>(p => p is null ? null : $"{p.Name} ({p.Barcode})"));
            builder.CloseComponent();

            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "label-studio-preview");
            // The box size is the template size times Zoom, formatted by ShelfLabelSheet.Mm.
            // position: relative makes this box the reference for absolutely positioned content
            // inside it.
            builder.AddAttribute(192, "style",
                $"position: relative; margin-top: 16px; width: {ShelfLabelSheet.Mm(Template.Width * Zoom)}; height: {ShelfLabelSheet.Mm(Template.Height * Zoom)}; background: white; box-shadow: 0 4px 8px rgba(0,0,0,0.2);");
            builder.OpenComponent<LabelPreview>(193);
            builder.AddComponentParameter(194, "Template", Template);
            builder.AddComponentParameter(195, "Product", PreviewProduct);
            builder.AddComponentParameter(196, "UseSampleData", PreviewProduct is null);
            builder.AddComponentParameter(197, "Zoom", Zoom);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>Uses sequence numbers sequence to sequence+6.</summary>
        private void AddField<T>(RenderTreeBuilder builder, int sequence, string label, T value, Action<T> setValue)
        {
            // Generic text field bound to a value of type T, so mm and pt values are edited as
            // numbers and strings as text. setValue receives the converted value.
            builder.OpenComponent<MudTextField<T>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Label", label);
            builder.AddComponentParameter(sequence + 2, "Variant", Variant.Outlined);
            builder.AddComponentParameter(sequence + 3, "Margin", Margin.Dense);
            builder.AddComponentParameter(sequence + 4, "Value", value);
            builder.AddComponentParameter(sequence + 5, "ValueChanged", EventCallback.Factory.Create(this, setValue));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            Catalog = LabelTemplateStore.GetCatalog();
            // Opens the first catalog entry, so the page starts with a template and its first
            // element already selected.
            Load(Catalog[0].Id);
        }

        /// <summary>
        /// Edits a copy, so the catalog and the saved list change only on save.
        /// </summary>
        private void Load(string id)
        {
            // Catalog.First needs the id to be in the catalog, and the selector offers only
            // catalog ids.
            Template = Clone(Catalog.First(t => t.Id == id));
            // Selects the first element, or none when the template has no elements.
            Element = Template.Elements.FirstOrDefault();
        }

        /// <summary>
        /// A built-in is saved as a new template under a fresh Id; a saved one is replaced.
        /// </summary>
        private void Save()
        {
            // The check is made on the working copy's id. A template loaded from a built-in gets a
            // new id on its first save and keeps it, so later saves replace that saved entry
            // instead of adding another.
            if (LabelTemplateStore.IsBuiltIn(Template.Id))
                Template.Id = Guid.NewGuid().ToString();
            // Removing and then adding keeps one entry per id. A clone is stored, so further
            // editing does not touch the saved list until the next save.
            LabelTemplateStore.SavedTemplates.RemoveAll(t => t.Id == Template.Id);
            LabelTemplateStore.SavedTemplates.Add(Clone(Template));
            LabelTemplateStore.SaveToDisk();
            // Reloaded so the selector includes a newly created template; Template keeps the id it
            // was saved under.
            Catalog = LabelTemplateStore.GetCatalog();
            Snackbar.Add($"'{Template.Name}' şablonu kaydedildi.", Severity.Success);
        }

        /// <summary>
        /// Deep copy made by a System.Text.Json round trip, so only what that serializer writes and
        /// reads is carried over.
        /// </summary>
        private static LabelTemplate Clone(LabelTemplate template) =>
            JsonSerializer.Deserialize<LabelTemplate>(JsonSerializer.Serialize(template))!;

        private async Task<IEnumerable<Product>> SearchProducts(string value, CancellationToken ct)
        {
            // Empty input returns no suggestions without querying the database.
            if (string.IsNullOrEmpty(value)) return new List<Product>();
            var term = value.ToLower();
            // Returns at most 10 suggestions, and the token lets the autocomplete cancel a search
            // that a newer one has replaced.
            return await DbContext.Products.Where(p => p.Name.ToLower().Contains(term) || (p.Barcode != null && p.Barcode.Contains(term))).Take(10).ToListAsync(ct);
        }
    }
}
