/*
 * Renders a shelf-label printing page as a hand-written Blazor render tree. The left column is a
 * product list with per-product quantities, the middle column picks the template and layout, and
 * the right column is a scaled A4 preview. Products enter PrintItems through the search box or a
 * selection dialog, and both paths go through OnProductSelected. The template chosen by id is
 * resolved into SelectedTemplate by the property setter. Each render expands the quantities into
 * one product per label and lays them out row by row on a Columns × Rows grid from LayoutProfile.
 * This happens twice: once as a one-page preview and once as a hidden multi-page print area. Print
 * asks for confirmation and then calls the browser print dialog, where the embedded print CSS
 * hides everything except that print area.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using MudBlazor;
using IxveRo.Data;
using IxveRo.Models;
using IxveRo.Components.Shared;
using System.Globalization;

namespace IxveRo.Components.Pages
{
    /// <summary>
    /// Both routes resolve to this same component, so the page behaves the same whichever address
    /// is used.
    /// </summary>
    [Route("/labels-backup")]
    [Route("/labels")]
    public class Labels_backup : ComponentBase
    {
        /// <summary>
        /// Injected services are assigned by the framework before any lifecycle method runs; the
        /// null! initialisers only silence nullable warnings.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        /// <summary>
        /// Used only by SearchProducts, which queries the Products set.
        /// </summary>
        [Inject] private PelvaZaDbContext DbContext { get; set; } = null!;

        /// <summary>
        /// The label cart. Each entry holds one product and how many labels to print for it, and
        /// OnProductSelected keeps at most one entry per product Id.
        /// </summary>
        private List<PrintItem> PrintItems = new();
        /// <summary>
        /// Filled in OnInitialized. It must be populated before SelectedTemplateId is assigned, or
        /// the setter finds no match.
        /// </summary>
        private List<LabelTemplate> AvailableTemplates = new();
        private string _selectedTemplateId = "";

        /// <summary>
        /// The select box binds to this id, while rendering uses the resolved SelectedTemplate
        /// object.
        /// </summary>
        public string SelectedTemplateId
        {
            get => _selectedTemplateId;
            set
            {
                _selectedTemplateId = value;
                // Find and assign the actual template object to SelectedTemplate
                SelectedTemplate = AvailableTemplates.FirstOrDefault(x => x.Id == value);
            }
        }

        /// <summary>
        /// Null until a matching template id is set. Every label-rendering path checks for null
        /// first.
        /// </summary>
        private LabelTemplate? SelectedTemplate;
        /// <summary>
        /// Supplies the grid (Rows, Columns), the label size, the margins and the gaps that
        /// RenderLabel uses to place each label in millimetres.
        /// </summary>
        private A4LayoutProfile LayoutProfile = new A4LayoutProfile();

        /// <summary>
        /// Shared by the left and middle columns so both keep a fixed 350px width and scroll on
        /// their own.
        /// </summary>
        private const string SidebarStyle = "width: 350px; flex-shrink: 0; border-right: 1px solid var(--mud-palette-lines-default); background-color: var(--mud-palette-surface); overflow-y: auto;";

        private const string PrintStyles = @"<style>
    .selected-element {
        z-index: 10;
        box-shadow: 0 0 0 2px rgba(25, 118, 210, 0.5);
    }
    #print-area {
        display: none;
    }
    @media print {
        body * {
            visibility: hidden;
        }
        #print-area, #print-area * {
            visibility: visible;
        }
        #print-area {
            display: block !important;
            position: absolute;
            left: 0;
            top: 0;
            width: 100%;
        }
        .a4-page {
            width: 297mm;
            height: 210mm;
            background: white;
            position: relative;
            page-break-after: always;
            box-sizing: border-box;
        }
        .print-label {
            position: absolute;
            overflow: hidden;
        }
        @page {
            size: A4 landscape;
            margin: 0;
        }
    }
</style>";

        /// <summary>
        /// Builds the whole page by hand. The sequence numbers passed to the builder let Blazor's
        /// diff match elements between renders, so helper calls are spaced ten apart to leave room
        /// for their internal offsets.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Etiket Tasarım ve Baskı Merkezi")));
            builder.CloseComponent();

            // Outer page shell, closed at the end of the preview section. The print area and its
            // styles are emitted after it as siblings.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "page-shell h-100 d-flex flex-column");
            builder.AddAttribute(4, "style", "overflow: hidden;");

            // Header
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "page-heading pa-4 flex-shrink-0 d-flex justify-space-between align-center");
            builder.OpenElement(7, "div");
            // AddMudText uses offsets up to sequence+4 and AddMudButton up to sequence+8, which is
            // why the header calls use 10, 20, 40, 50.
            AddMudText(builder, 10, Typo.h5, null, "fw-bold", t => t.AddContent(0, "Etiket Tasarım ve Baskı Merkezi"));
            AddMudText(builder, 20, Typo.body2, Color.Secondary, null, t => t.AddContent(0, "Ürünlerinize özel raf etiketleri tasarlayın, ön izleyin ve yazdırın."));
            builder.CloseElement();
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "d-flex gap-2");
            // This button has an Href and no click handler, so it navigates instead of running
            // code.
            AddMudButton(builder, 40, Variant.Outlined, null, Icons.Material.Filled.Edit, null, "/label-studio", Size.Small, null, "Tasarım Stüdyosu'nu Aç");
            AddMudButton(builder, 50, Variant.Filled, Color.Primary, Icons.Material.Filled.Print, null, null, Size.Small, Print, "A4 Yazdır / PDF");
            builder.CloseElement();
            builder.CloseElement();

            // Main Layout
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "d-flex flex-grow-1");
            builder.AddAttribute(62, "style", "overflow: hidden;");

            // Left Sidebar: Product Selector / Cart
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "d-flex flex-column border-r pa-4");
            builder.AddAttribute(72, "style", SidebarStyle);
            AddMudText(builder, 80, Typo.subtitle1, null, "mb-4 fw-bold", t => t.AddContent(0, "1. Ürünleri Seç"));

            // Product search box. Selecting a result adds it to the cart through
            // OnProductSelected.
            builder.OpenComponent<MudAutocomplete<Product>>(90);
            builder.AddComponentParameter(91, "Label", "Ürün Ara (Ad, Barkod)");
            // Clearing the Clearable box also raises ValueChanged, with a null product, which
            // OnProductSelected ignores.
            builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<Product>(this, OnProductSelected));
            builder.AddComponentParameter(93, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<Product>>>(SearchProducts));
            // Text shown for the chosen item, for example "Milk (8690000000000)"; a null product
            // gives null text.
            builder.AddComponentParameter(94, "ToStringFunc", new Func<Product, string?>(p => p is null ? null : $"{p.Name} ({p.Barcode})"));
            builder.AddComponentParameter(95, "Variant", Variant.Outlined);
            builder.AddComponentParameter(96, "Margin", Margin.Dense);
            builder.AddComponentParameter(97, "Class", "mb-3");
            builder.AddComponentParameter(98, "Clearable", true);
            // Custom dropdown row: name in bold, with the barcode and the price (current-culture
            // currency format) side by side underneath.
            builder.AddAttribute(99, "ItemTemplate", (RenderFragment<Product>)(p => fragment =>
            {
                fragment.OpenElement(0, "div");
                fragment.AddAttribute(1, "class", "d-flex flex-column");
                AddMudText(fragment, 10, Typo.body2, null, "fw-bold", t => t.AddContent(0, p.Name));
                fragment.OpenElement(20, "div");
                fragment.AddAttribute(21, "class", "d-flex justify-space-between");
                AddMudText(fragment, 30, Typo.caption, Color.Secondary, null, t =>
                {
                    t.AddContent(0, "Barkod: ");
                    t.AddContent(1, p.Barcode);
                });
                AddMudText(fragment, 40, Typo.caption, Color.Primary, "fw-bold", t => t.AddContent(0, p.SalePrice.ToString("C2")));
                fragment.CloseElement();
                fragment.CloseElement();
            }));
            builder.CloseComponent();
            // Opens LabelProductSelectionDialog for choosing many products at once. See
            // SelectProducts.
            AddMudButton(builder, 240, Variant.Outlined, Color.Primary, Icons.Material.Filled.Checklist, "mb-2", null, Size.Small, SelectProducts, "Listeden Ürün Seç");

            // The header count is the total number of labels, not products. Items with quantities
            // 2 and 3 show 5.
            AddMudText(builder, 100, Typo.caption, Color.Secondary, null, t =>
            {
                t.AddContent(0, "Seçili Ürünler (");
                t.AddContent(1, PrintItems.Sum(x => x.Quantity));
                t.AddContent(2, " Etiket)");
            });

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "flex-grow-1 mt-2");
            builder.AddAttribute(112, "style", "overflow-y: auto; max-height: 400px; border: 1px solid var(--mud-palette-lines-default); border-radius: 4px;");
            // Cart list. Each row has the product name, a quantity field and a delete button.
            builder.OpenComponent<MudList<PrintItem>>(113);
            builder.AddComponentParameter(114, "Dense", true);
            builder.AddComponentParameter(115, "Padding", false);
            builder.AddAttribute(116, "ChildContent", (RenderFragment)(list =>
            {
                // The foreach variable is a fresh capture on each iteration, so each row's
                // quantity and delete lambdas act on their own PrintItem.
                foreach (var item in PrintItems)
                {
                    list.OpenComponent<MudListItem<PrintItem>>(0);
                    list.AddComponentParameter(1, "Class", "border-b");
                    list.AddComponentParameter(2, "Style", "border-bottom: 1px solid var(--mud-palette-lines-default) !important;");
                    list.AddAttribute(3, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenElement(0, "div");
                        row.AddAttribute(1, "class", "d-flex justify-space-between align-center");
                        row.OpenElement(2, "div");
                        row.AddAttribute(3, "class", "text-truncate");
                        row.AddAttribute(4, "style", "max-width: 150px; font-size: 0.85rem;");
                        row.AddContent(5, item.Product.Name);
                        row.CloseElement();
                        row.OpenElement(6, "div");
                        row.AddAttribute(7, "class", "d-flex align-center gap-1");
                        row.OpenComponent<MudNumericField<int>>(8);
                        // The field keeps user entries between 1 and 999. Quantities raised by
                        // OnProductSelected are set directly and do not pass through this field.
                        row.AddComponentParameter(9, "Min", 1);
                        row.AddComponentParameter(10, "Max", 999);
                        row.AddComponentParameter(11, "Margin", Margin.Dense);
                        row.AddComponentParameter(12, "Variant", Variant.Outlined);
                        row.AddComponentParameter(13, "Style", "width: 60px;");
                        row.AddComponentParameter(14, "HideSpinButtons", true);
                        row.AddComponentParameter(15, "Value", item.Quantity);
                        // Creating the callback with this as receiver makes the component
                        // re-render after the change, so the label count and both layouts update.
                        row.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { item.Quantity = value; }));
                        row.CloseComponent();
                        row.OpenComponent<MudIconButton>(17);
                        row.AddComponentParameter(18, "Icon", Icons.Material.Filled.Delete);
                        row.AddComponentParameter(19, "Color", Color.Error);
                        row.AddComponentParameter(20, "Size", Size.Small);
                        // Removing the item during a click is fine because the foreach above only
                        // runs again during the next render.
                        row.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PrintItems.Remove(item); }));
                        row.CloseComponent();
                        row.CloseElement();
                        row.CloseElement();
                    }));
                    list.CloseComponent();
                }
                // Placeholder shown only when the cart is empty.
                if (!PrintItems.Any())
                {
                    list.AddMarkupContent(4, "<div class=\"pa-3 text-center text-muted\" style=\"font-size: 0.85rem;\">Henüz ürün seçilmedi.</div>");
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Middle Sidebar: Settings
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "d-flex flex-column border-r pa-4");
            builder.AddAttribute(122, "style", SidebarStyle);
            AddMudText(builder, 130, Typo.subtitle1, null, "mb-4 fw-bold", t => t.AddContent(0, "2. Şablon ve Profil"));

            // Template picker. Its value is the template Id, and writing it back through
            // SelectedTemplateId also resolves SelectedTemplate.
            builder.OpenComponent<MudSelect<string>>(140);
            builder.AddComponentParameter(141, "Label", "Şablon Seç");
            builder.AddComponentParameter(142, "Variant", Variant.Outlined);
            builder.AddComponentParameter(143, "Margin", Margin.Dense);
            builder.AddComponentParameter(144, "Class", "mb-4");
            builder.AddComponentParameter(145, "Value", SelectedTemplateId);
            builder.AddComponentParameter(146, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { SelectedTemplateId = value; }));
            builder.AddAttribute(147, "ChildContent", (RenderFragment)(select =>
            {
                foreach (var tpl in AvailableTemplates)
                {
                    AddSelectItem(select, 0, tpl.Id, tpl.Name);
                }
            }));
            builder.CloseComponent();

            // The layout picker lists a single item and binds no Value or ValueChanged, so
            // choosing it never changes LayoutProfile.
            builder.OpenComponent<MudSelect<string>>(150);
            builder.AddComponentParameter(151, "Label", "Matbaa A4 Profili");
            builder.AddComponentParameter(152, "Variant", Variant.Outlined);
            builder.AddComponentParameter(153, "Margin", Margin.Dense);
            builder.AddComponentParameter(154, "Class", "mb-4");
            builder.AddAttribute(155, "ChildContent", (RenderFragment)(select => AddSelectItem(select, 0, "1", LayoutProfile.Name)));
            builder.CloseComponent();

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "mt-4");
            builder.OpenComponent<MudAlert>(162);
            builder.AddComponentParameter(163, "Severity", Severity.Info);
            builder.AddComponentParameter(164, "Variant", Variant.Filled);
            builder.AddComponentParameter(165, "Dense", true);
            builder.AddComponentParameter(166, "Class", "mb-3");
            // With no template selected, the null-conditional values render as empty text around
            // the fixed words.
            builder.AddAttribute(167, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(0, "Seçilen şablon (");
                alert.AddContent(1, SelectedTemplate?.Name);
                alert.AddContent(2, ") ");
                alert.AddContent(3, SelectedTemplate?.Width);
                alert.AddContent(4, "x");
                alert.AddContent(5, SelectedTemplate?.Height);
                alert.AddContent(6, "mm boyutlarındadır.");
            }));
            builder.CloseComponent();
            // TestPrint only raises a browser alert. No page is rendered for printing.
            AddMudButton(builder, 170, Variant.Filled, Color.Secondary, null, "w-100 mb-2", null, null, TestPrint, "Test Baskısı Çıkar");
            AddMudButton(builder, 180, Variant.Filled, Color.Primary, Icons.Material.Filled.Print, "w-100", null, null, Print, "A4 Yazdır / PDF Al");
            builder.CloseElement();
            builder.CloseElement();

            // Right Panel: Live Preview
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "d-flex flex-column flex-grow-1");
            builder.AddAttribute(192, "style", "min-width: 0; background-color: var(--mud-palette-background);");
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "pa-2 border-b");
            builder.AddAttribute(195, "style", "background-color: var(--mud-palette-surface); border-bottom: 1px solid var(--mud-palette-lines-default);");
            AddMudText(builder, 200, Typo.subtitle1, null, "fw-bold", t => t.AddContent(0, "3. Canlı A4 Ön İzleme"));
            builder.CloseElement();
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "flex-grow-1 overflow-auto d-flex pa-4");
            builder.AddAttribute(212, "style", "justify-content: safe center; background: #e0e0e0;");
            builder.OpenElement(213, "div");
            // The preview box has the real A4 landscape size in millimetres and is then scaled to
            // 60% from the top centre. Label positions therefore match the printed sheet, while
            // the box takes less screen space.
            builder.AddAttribute(214, "style", "width: 297mm; height: 210mm; flex-shrink: 0; background: white; position: relative; box-shadow: 0 4px 8px rgba(0,0,0,0.2); transform: scale(0.6); transform-origin: top center;");
            if (SelectedTemplate != null)
            {
                // Expands quantities into one product per label and keeps only the first page.
                // With 3 columns × 8 rows (24 slots), items of quantity 20 and 10 give 30 labels;
                // the preview shows all 20 of the first and 4 of the second.
                var labelsToPrint = PrintItems.SelectMany(i => Enumerable.Repeat(i.Product, i.Quantity)).Take(LayoutProfile.Columns * LayoutProfile.Rows).ToList();

                for (int row = 0; row < LayoutProfile.Rows; row++)
                {
                    for (int col = 0; col < LayoutProfile.Columns; col++)
                    {
                        // Row-major slot index. With 3 columns, row 1 col 2 is index 5, the sixth
                        // label.
                        int index = row * LayoutProfile.Columns + col;
                        // Slots past the last label stay empty, so a partly filled page leaves
                        // blank positions at the end.
                        if (index < labelsToPrint.Count)
                        {
                            // The final true adds a dashed guide border that only the preview
                            // shows.
                            RenderLabel(builder, SelectedTemplate, labelsToPrint[index], row, col, true);
                        }
                    }
                }
            }
            // These five closes end, in order, the A4 box, the scroll container, the right panel,
            // the three-column row and the page shell.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Print CSS & Hidden Print Area
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "id", "print-area");
            if (SelectedTemplate != null)
            {
                // Unlike the preview, this keeps every label so all pages are printed.
                var labelsToPrint = PrintItems.SelectMany(i => Enumerable.Repeat(i.Product, i.Quantity)).ToList();
                int labelsPerPage = LayoutProfile.Columns * LayoutProfile.Rows;
                // Rounds up so a partial last page still gets a page. 30 labels at 24 per page
                // give 2 pages, the second holding 6 labels; an empty cart gives 0 pages.
                int totalPages = (int)Math.Ceiling(labelsToPrint.Count / (double)labelsPerPage);

                for (int page = 0; page < totalPages; page++)
                {
                    // Each page restarts row and column numbering at zero, so every page uses the
                    // same grid positions.
                    var pageLabels = labelsToPrint.Skip(page * labelsPerPage).Take(labelsPerPage).ToList();
                    builder.OpenElement(222, "div");
                    builder.AddAttribute(223, "class", "a4-page");
                    for (int row = 0; row < LayoutProfile.Rows; row++)
                    {
                        for (int col = 0; col < LayoutProfile.Columns; col++)
                        {
                            int index = row * LayoutProfile.Columns + col;
                            if (index < pageLabels.Count)
                            {
                                // false omits the guide border so the dashed lines do not appear
                                // on paper.
                                RenderLabel(builder, SelectedTemplate, pageLabels[index], row, col, false);
                            }
                        }
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            // The style block is rendered as raw markup after the print area, so both the screen
            // and print rules are present on every render.
            builder.AddMarkupContent(230, PrintStyles);
        }

        /// <summary>
        /// Emits one absolutely positioned label for one product: background, optional pattern and
        /// design image, then the template's elements in ZIndex order, each placed in millimetres
        /// inside the label.
        /// </summary>
        private void RenderLabel(RenderTreeBuilder builder, LabelTemplate template, Product prod, int row, int col, bool showGuide)
        {
            var background = template.Background;
            // An active "Solid" background uses Color1. Any other active type becomes a linear
            // gradient from Color1 to Color2 in GradientDirection. An inactive background is plain
            // white.
            var labelBackground = background.IsActive
                ? (background.BackgroundType == "Solid" ? background.Color1 : $"linear-gradient({background.GradientDirection}, {background.Color1}, {background.Color2})")
                : "#ffffff";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "print-label");
            // The offset is margin plus whole label-plus-gap steps. With MarginLeft 10, LabelWidth
            // 60 and HorizontalGap 5, column 2 starts at 10 + 2 × 65 = 140mm. Rows are placed the
            // same way with the vertical values.
            builder.AddAttribute(2, "style",
                $"position: absolute; left: {ShelfLabelSheet.Mm(LayoutProfile.MarginLeft + col * (LayoutProfile.LabelWidth + LayoutProfile.HorizontalGap))}; " +
                $"top: {ShelfLabelSheet.Mm(LayoutProfile.MarginTop + row * (LayoutProfile.LabelHeight + LayoutProfile.VerticalGap))}; " +
                $"width: {ShelfLabelSheet.Mm(LayoutProfile.LabelWidth)}; height: {ShelfLabelSheet.Mm(LayoutProfile.LabelHeight)}; " +
                (showGuide ? "border: 1px dashed #ccc; " : "") +
                $"overflow: hidden; background: {labelBackground};");

            // Pattern Overlay
            if (background.IsActive && background.PatternType != "None")
            {
                // The overlay stacks two identical 45-degree repeating gradients in PatternColor,
                // tiled every PatternSize pixels and faded by PatternOpacity. pointer-events none
                // keeps it from catching clicks.
                var color = background.PatternColor;
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "style",
                    $"position: absolute; width: 100%; height: 100%; top: 0; left: 0; opacity: {background.PatternOpacity}; z-index: 0; pointer-events: none; " +
                    $"background-image: repeating-linear-gradient(45deg, {color} 25%, transparent 25%, transparent 75%, {color} 75%, {color}), " +
                    $"repeating-linear-gradient(45deg, {color} 25%, transparent 25%, transparent 75%, {color} 75%, {color}); " +
                    $"background-size: {background.PatternSize}px {background.PatternSize}px;");
                builder.CloseElement();
            }

            // The design image is stretched with object-fit fill to cover the whole label, under
            // the elements.
            if (!string.IsNullOrEmpty(template.DesignImageUrl))
            {
                builder.OpenElement(47, "img");
                builder.AddAttribute(48, "src", template.DesignImageUrl);
                builder.AddAttribute(49, "style", "position: absolute; top: 0; left: 0; width: 100%; height: 100%; object-fit: fill; z-index: 0; pointer-events: none;");
                builder.CloseElement();
            }

            // Ascending ZIndex puts higher elements later in the DOM, and each element also gets
            // its ZIndex as a CSS z-index.
            foreach (var el in template.Elements.OrderBy(x => x.ZIndex))
            {
                // Maps TextAlign to flex alignment: "center" to center, "right" to flex-end,
                // anything else to flex-start.
                var justify = el.TextAlign == "center" ? "center" : el.TextAlign == "right" ? "flex-end" : "flex-start";

                builder.OpenElement(5, "div");
                // Formatting with the invariant culture keeps decimals such as 12.5 written with a
                // point. A culture using a comma would otherwise produce CSS values the browser
                // cannot read.
                builder.AddAttribute(6, "style", string.Create(CultureInfo.InvariantCulture,
                    $"position: absolute; left: {el.X}mm; top: {el.Y}mm; width: {el.Width}mm; height: {el.Height}mm; z-index: {el.ZIndex}; " +
                    $"transform: rotate({el.Rotation}deg); transform-origin: center center; font-family: {el.FontFamily}; font-size: {el.FontSize}pt; " +
                    $"color: {el.Color}; background-color: {el.BackgroundColor}; text-align: {el.TextAlign}; " +
                    $"font-weight: {(el.IsBold ? "bold" : "normal")}; font-style: {(el.IsItalic ? "italic" : "normal")}; " +
                    $"border: {(el.BorderWidth > 0 ? el.BorderWidth.ToString(CultureInfo.InvariantCulture) + $"px solid {el.BorderColor}" : "none")}; " +
                    $"border-radius: {el.BorderRadius}mm; box-sizing: border-box; overflow: hidden;"));

                // Text elements pick their content by FieldName. Unrecognised names fall back to
                // the element's StaticText, and the sequence numbers step by two because AddSpan
                // uses two.
                if (el.Type == LabelElementType.Text)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "style", $"width: 100%; height: 100%; display: flex; align-items: center; justify-content: {justify};");
                    if (el.FieldName == "Name") { AddSpan(builder, 12, prod.Name); }
                    else if (el.FieldName == "BarcodeText") { AddSpan(builder, 14, prod.Barcode); }
                    else if (el.FieldName == "Unit") { AddSpan(builder, 16, prod.Unit); }
                    else if (el.FieldName == "Date") { AddSpan(builder, 18, DateTime.Now.ToString("dd.MM.yyyy")); }
                    else if (el.FieldName == "SalePrice") { AddSpan(builder, 20, prod.SalePrice.ToString("N2") + " ₺"); }
                    else if (el.FieldName == "Description") { builder.AddMarkupContent(22, "<span></span>"); }
                    else if (el.FieldName == "VatRate") { AddSpan(builder, 23, "%" + prod.VatRate.ToString("0")); }
                    else { AddSpan(builder, 25, el.StaticText); }
                    builder.CloseElement();
                }
                else if (el.Type == LabelElementType.Price && el.FieldName == "SalePrice")
                {
                    // F2 uses the current culture. Under a comma-decimal culture, 12.5 gives
                    // "12,50", which splits into "12" and "50". With no comma in the text, the
                    // whole string becomes the integer part and the fraction defaults to "00".
                    var parts = prod.SalePrice.ToString("F2").Split(',');
                    var integerPart = parts[0];
                    var fractionPart = parts.Length > 1 ? parts[1] : "00";
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "style", $"display: flex; width: 100%; height: 100%; align-items: center; justify-content: {justify}");
                    AddSpan(builder, 32, integerPart);
                    builder.OpenElement(34, "span");
                    // The fraction gets FractionFontSize and a small top offset of a tenth of the
                    // main font size in pixels; a 30pt price moves it down 3px.
                    builder.AddAttribute(35, "style", string.Create(CultureInfo.InvariantCulture, $"font-size: {el.FractionFontSize}pt; margin-top: {el.FontSize * 0.1}px;"));
                    builder.AddContent(36, "," + fractionPart + " ₺");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (el.Type == LabelElementType.Barcode)
                {
                    // The barcode component receives only the product's Barcode value. Element
                    // sizing comes from the wrapping div.
                    builder.OpenComponent<Ean13Barcode>(37);
                    builder.AddComponentParameter(38, "Value", prod.Barcode);
                    builder.CloseComponent();
                }
                else if (el.Type == LabelElementType.CampaignIcon)
                {
                    // The campaign badge is a circle filled with the element's Color, with bold
                    // white StaticText centred inside.
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "style", string.Create(CultureInfo.InvariantCulture, $"width: 100%; height: 100%; background-color: {el.Color}; border-radius: 50%; color: white; display: flex; align-items: center; justify-content: center; font-weight: bold; font-size: {el.FontSize}pt; text-align: center; padding: 2px;"));
                    builder.AddContent(43, el.StaticText);
                    builder.CloseElement();
                }
                else if (el.Type == LabelElementType.Image)
                {
                    // object-fit contain keeps the image's aspect ratio inside the element box.
                    builder.OpenElement(44, "img");
                    builder.AddAttribute(45, "src", el.ImageUrl);
                    builder.AddAttribute(46, "style", "width: 100%; height: 100%; object-fit: contain;");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence and sequence+1, so callers must leave a gap of at least two between calls.
        /// </summary>
        private static void AddSpan(RenderTreeBuilder builder, int sequence, string? text)
        {
            builder.OpenElement(sequence, "span");
            builder.AddContent(sequence + 1, text);
            builder.CloseElement();
        }

        /// <summary>
        /// Optional parameters are added only when given, but each keeps a fixed offset. Sequence
        /// numbers therefore stay stable whether or not color or class is passed.
        /// </summary>
        private static void AddMudText(RenderTreeBuilder builder, int sequence, Typo typo, Color? color, string? cssClass, RenderFragment content)
        {
            builder.OpenComponent<MudText>(sequence);
            builder.AddComponentParameter(sequence + 1, "Typo", typo);
            if (color.HasValue) builder.AddComponentParameter(sequence + 2, "Color", color.Value);
            if (cssClass != null) builder.AddComponentParameter(sequence + 3, "Class", cssClass);
            builder.AddAttribute(sequence + 4, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Each optional parameter has its own fixed offset up to +8. The click handler is wrapped
        /// in an EventCallback with this as receiver, so the page re-renders after the handler
        /// finishes.
        /// </summary>
        private void AddMudButton(RenderTreeBuilder builder, int sequence, Variant variant, Color? color, string? icon, string? cssClass, string? href, Size? size, Func<Task>? onClick, string text)
        {
            builder.OpenComponent<MudButton>(sequence);
            builder.AddComponentParameter(sequence + 1, "Variant", variant);
            if (color.HasValue) builder.AddComponentParameter(sequence + 2, "Color", color.Value);
            if (cssClass != null) builder.AddComponentParameter(sequence + 3, "Class", cssClass);
            if (icon != null) builder.AddComponentParameter(sequence + 4, "StartIcon", icon);
            if (href != null) builder.AddComponentParameter(sequence + 5, "Href", href);
            if (size.HasValue) builder.AddComponentParameter(sequence + 6, "Size", size.Value);
            if (onClick != null) builder.AddComponentParameter(sequence + 7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(sequence + 8, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence through sequence+2. Inside a loop the same numbers repeat for each item,
        /// which the diff accepts for siblings in a loop.
        /// </summary>
        private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, string text)
        {
            builder.OpenComponent<MudSelectItem<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads templates and preselects the first one so the preview has something to render on
        /// first display.
        /// </summary>
        protected override void OnInitialized()
        {
            AvailableTemplates = LabelTemplateStore.SavedTemplates.ToList(); // clone to not modify store directly
            if (!AvailableTemplates.Any())
            {
                // With no saved templates, the built-in set is used instead.
                AvailableTemplates.AddRange(LabelTemplateStore.GetBuiltInTemplates());
            }
            if (AvailableTemplates.Any())
            {
                // Setting the property, not the field, also resolves SelectedTemplate from the
                // list just loaded.
                SelectedTemplateId = AvailableTemplates.First().Id;
            }
        }

        /// <summary>
        /// An empty search term returns no results without querying. Otherwise the name is matched
        /// case-insensitively by lower-casing both sides, the barcode by a plain contains, and at
        /// most 10 products come back, honouring the cancellation token.
        /// </summary>
        private async Task<IEnumerable<Product>> SearchProducts(string value, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(value)) return new List<Product>();
            var term = value.ToLower();
            return await DbContext.Products.Where(p => p.Name.ToLower().Contains(term) || (p.Barcode != null && p.Barcode.Contains(term))).Take(10).ToListAsync(ct);
        }

        private void OnProductSelected(Product product)
        {
            // A null product arrives when the autocomplete is cleared and must not add anything.
            if (product == null) return;
            // Products are matched by Id, so choosing the same product again raises its quantity
            // instead of adding a second row. Selecting it three times gives one row with quantity
            // 3.
            var existing = PrintItems.FirstOrDefault(x => x.Product.Id == product.Id);
            if (existing == null)
            {
                PrintItems.Add(new PrintItem { Product = product, Quantity = 1 });
            }
            else
            {
                existing.Quantity++;
            }
        }

        /// <summary>
        /// The cart is updated only when the dialog closes without cancelling and its data is a
        /// List&lt;Product&gt;. Each product goes through OnProductSelected, so products already in
        /// the cart get their quantity raised.
        /// </summary>
        private async Task SelectProducts()
        {
            var dialog = await DialogService.ShowAsync<LabelProductSelectionDialog>("Etiket İçin Ürün Seç", new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
            if (await dialog.Result is { Canceled: false, Data: List<Product> products }) products.ForEach(OnProductSelected);
        }

        private async Task TestPrint()
        {
            await JSRuntime.InvokeVoidAsync("alert", "Hizalama testi yazıcıya gönderildi. (Simülasyon)");
        }

        private async Task Print()
        {
            // Both guards show a warning toast and stop before the confirmation dialog.
            if (!PrintItems.Any())
            {
                Snackbar.Add("Lütfen yazdırmak için en az 1 ürün seçin.", Severity.Warning);
                return;
            }
            if (SelectedTemplate == null)
            {
                Snackbar.Add("Lütfen bir şablon seçin.", Severity.Warning);
                return;
            }

            // productCount counts cart rows and totalLabels sums their quantities. Two products
            // with quantities 3 and 4 give 2 and 7.
            int productCount = PrintItems.Count;
            int totalLabels = PrintItems.Sum(x => x.Quantity);
            bool? confirmed = await DialogService.ShowMessageBoxAsync(
                "Baskı Onayı",
                $"Toplam {productCount} farklı ürün için {totalLabels} adet etiket yazdırılacak. Devam etmek istiyor musunuz?",
                yesText: "Yazdır",
                cancelText: "İptal");

            // The message box returns null when dismissed, so only an explicit yes prints.
            if (confirmed == true)
            {
                // The browser prints the current page. The print CSS then shows only the already
                // rendered print area, one A4 landscape sheet per page.
                await JSRuntime.InvokeVoidAsync("window.print");
            }
        }
    }
}
