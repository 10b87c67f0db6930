/*
 * Drives a Blazor page for defining how weighing-scale barcodes (EAN-13, per the fixed type) are
 * split into a product code and a weight or amount, and previews the result on a printed-label
 * mock-up. The component builds its UI directly with a RenderTreeBuilder, and every render reads
 * the same private fields: the saved brand list, the editable copy in _currentSetting, the sample
 * barcode and its SVG, and the last resolution result. OnInitializedAsync loads the saved brands
 * through IScaleBarcodeService and selects the active one, or else the first, which copies it into
 * the form. Button handlers then change those fields and Blazor re-renders after each handler.
 * Saving and deleting go through the service and then reload the list, which reselects a brand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Models;
using IxveRo.Services.Scale;
using System.Globalization;

namespace IxveRo.Components.Pages
{
    /// <summary>
    /// The page is reachable at /scale-settings; because the class overrides BuildRenderTree
    /// itself, no .razor markup exists for it and all structure lives in the Build methods below.
    /// </summary>
    [Route("/scale-settings")]
    public class ScaleSettings : ComponentBase
    {
        /// <summary>
        /// The Turkish culture uses a comma as the decimal separator, so the debug panel shows 0.2
        /// formatted with N3 as 0,200; it also formats the label timestamp.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// SVG inner markup handed to MudIcon's Icon parameter through AddIcon; each of these
        /// constants is only ever passed as an icon.
        /// </summary>
        private const string ScaleIconPath = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M14,11V8c4.56-0.58,8-3.1,8-6H2c0,2.9,3.44,5.42,8,6l0,3c-3.68,0.73-8,3.61-8,11h6v-2H4.13c0.93-6.83,6.65-7.2,7.87-7.2 s6.94,0.37,7.87,7.2H16v2h6C22,14.61,17.68,11.73,14,11z M12,22c-1.1,0-2-0.9-2-2c0-0.55,0.22-1.05,0.59-1.41 C11.39,17.79,16,16,16,16s-1.79,4.61-2.59,5.41C13.05,21.78,12.55,22,12,22z\"/></g>";
        private const string TuneIconPath = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z\"/>";
        private const string AddIconPath = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string QrScanIconPath = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M22,7h-2V4h-3V2h5V7z M22,22v-5h-2v3h-3v2 H22z M2,22h5v-2H4v-3H2V22z M2,2v5h2V4h3V2H2z\"/>";
        private const string BoltIconPath = "<path d=\"M11 21h-1l1-7H7.5c-.58 0-.57-.32-.38-.66.19-.34.05-.08.07-.12C8.48 10.94 10.42 7.54 13 3h1l-1 7h3.5c.49 0 .56.33.47.51l-.07.15C12.96 17.55 11 21 11 21z\"/>";
        private const string SaveIconPath = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";
        private const string DeleteIconPath = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
        private const string ReceiptIconPath = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H3v3c0,1.66,1.34,3,3,3h12c1.66,0,3-1.34,3-3V2 L19.5,3.5z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H8V5h11V19z\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"7\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"7\"/><rect height=\"2\" width=\"6\" x=\"9\" y=\"10\"/><rect height=\"2\" width=\"2\" x=\"16\" y=\"10\"/></g>";
        private const string SuccessIconPath = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
        private const string ErrorIconPath = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
        private const string WarningIconPath = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M12,5.99L19.53,19H4.47L12,5.99 M12,2L1,21h22L12,2L12,2z\"/><polygon points=\"13,16 11,16 11,18 13,18\"/><polygon points=\"13,10 11,10 11,15 13,15\"/></g></g></g>";

        /// <summary>
        /// Used only by DeleteCurrentBrandAsync for the yes/cancel confirmation box.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Supplies the saved settings, saving and deleting, EAN-13 SVG generation and product
        /// resolution; every data operation on this page goes through it.
        /// </summary>
        [Inject] private IScaleBarcodeService ScaleService { get; set; } = default!;

        /// <summary>
        /// Holds the rows from the last LoadSettingsAsync; the form never edits these objects
        /// directly, because SelectBrand copies a row into _currentSetting.
        /// </summary>
        private List<ScaleBrandSetting> _savedBrands = new();
        /// <summary>
        /// The first saved brand with IsActive set, or null when none is; the header badge switches
        /// between brand name and a warning on this.
        /// </summary>
        private ScaleBrandSetting? _activeSetting = null;
        /// <summary>
        /// The editable form model. Its Id of 0 marks an unsaved brand, which hides the delete
        /// button. With the 1-based positions the form's helper text labels, the sample
        /// 2901001002001 gives product code 01001 (digits 3 to 7) and raw value 00200 (digits 8 to
        /// 12), and 200 / 1000 gives 0.200 kg.
        /// </summary>
        private ScaleBrandSetting _currentSetting = new()
        {
            BrandName = "CAS",
            BarcodeType = "EAN-13",
            Prefix = "29",
            ProductCodeStart = 3,
            ProductCodeLength = 5,
            ValueStart = 8,
            ValueLength = 5,
            ValueType = ScaleValueType.Weight,
            Divisor = 1000,
            CheckDigitEnabled = true,
            IsActive = true,
            SampleBarcode = "2901001002001"
        };
        /// <summary>
        /// Compared against each chip's Id to add the selected class; 0 matches no saved brand
        /// because CreateNewBrand uses it for an unsaved form.
        /// </summary>
        private int _selectedBrandId = 0;

        /// <summary>
        /// Bound to the sample barcode text field; kept separate from
        /// _currentSetting.SampleBarcode, which only receives a trimmed copy when parsing or
        /// saving.
        /// </summary>
        private string _sampleBarcode = "2901001002001";
        /// <summary>
        /// Raw SVG markup from the service, inserted unescaped into the label; an empty string
        /// renders nothing until a brand is selected or a sample is parsed.
        /// </summary>
        private string _barcodeSvg = "";
        /// <summary>
        /// Null means nothing has been parsed since the last brand change; the label and debug
        /// panel fall back to fixed text, and the status chip is hidden.
        /// </summary>
        private ScaleResolutionResult? _lastResolution = null;
        /// <summary>
        /// True only between the two re-renders inside ParseSample, where it shows the sweep
        /// animation and the pulsing label.
        /// </summary>
        private bool _isScanning = false;
        /// <summary>
        /// Captured once at construction and refreshed on each parse, formatted as day.month.year
        /// hours:minutes under the Turkish culture.
        /// </summary>
        private string _labelDate = DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr);

        /// <summary>
        /// Sequence numbers are fixed literals per source position so Blazor's diff can match
        /// frames between renders; each Build helper owns its own numeric range, and the shared
        /// helpers take a base and add offsets.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle sets the browser tab title from its child content.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Terazi Barkod Ayarları | PelvaZa")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "nx-scale-shell");
            // Header first, then a grid holding the form card and preview card side by side;
            // BuildHeader uses the 10–29 range so it never overlaps 0–6 here.
            BuildHeader(builder);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "nx-scale-grid");
            BuildFormCard(builder);
            BuildPreviewCard(builder);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders the page title block and, on the right, either the active brand with its prefix
        /// or an amber warning that no scale is active.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "header");
            builder.AddAttribute(11, "class", "nx-scale-header");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "nx-scale-brand");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "nx-settings-icon-badge");
            // AddIcon consumes sequences 16 to 19 (component, Icon, Size, Class), which is why the
            // next markup starts at 20.
            AddIcon(builder, 16, ScaleIconPath, "nx-primary-text");
            builder.CloseElement();
            builder.AddMarkupContent(20, "<div class=\"min-width-0\"><div class=\"d-flex align-center gap-2 flex-wrap\"><h1 class=\"nx-settings-title nx-scale-title\">Terazi Barkod Ayarları</h1> <span class=\"nx-settings-tag\">EAN-13</span></div> <span class=\"nx-settings-sub nx-scale-sub\">Tartım etiketleri satış ekranında ağırlık veya tutar ile sepete eklenir.</span></div>");
            builder.CloseElement();

            // Driven by _activeSetting, which comes from the saved list, so unsaved edits to the
            // IsActive switch do not change this badge until a save reloads the list.
            if (_activeSetting != null)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "nx-scale-active-badge");
                builder.AddMarkupContent(23, "<span class=\"nx-status-dot green\"></span> ");
                builder.OpenElement(24, "span");
                builder.AddContent(25, "Aktif Terazi: ");
                builder.OpenElement(26, "strong");
                builder.AddContent(27, _activeSetting.BrandName);
                builder.CloseElement();
                builder.AddContent(28, $" ({_activeSetting.Prefix})");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(29, "<div class=\"nx-scale-active-badge is-warn\"><span class=\"nx-status-dot amber\"></span> <span>Aktif terazi seçilmedi</span></div>");
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Left card: header with a New Brand shortcut, then chips, the definition fields, the
        /// format fields and the action buttons, in that order.
        /// </summary>
        private void BuildFormCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(40, "section");
            builder.AddAttribute(41, "class", "nx-card nx-scale-left-card");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "nx-card-header");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "d-flex align-center gap-2 min-width-0");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "nx-card-icon-wrap");
            AddIcon(builder, 48, TuneIconPath, "nx-primary-text");
            builder.CloseElement();
            builder.AddMarkupContent(52, "<div><div class=\"nx-card-title\">Marka ve Barkod Formatı</div> <div class=\"nx-card-sub\">Kayıtlı teraziler ve EAN-13 ayrıştırma</div></div>");
            builder.CloseElement();
            // AddActionButton uses ten sequences (53 to 62), so the card body resumes at 63.
            AddActionButton(builder, 53, "nx-grp-btn-outline nx-scale-header-btn", "Formu temizle ve yeni marka oluştur", AddIconPath, "Yeni Marka",
                EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewBrand));
            builder.CloseElement();

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "nx-card-body nx-scale-form");
            BuildBrandChips(builder);
            BuildDefinitionGroup(builder);
            BuildFormatGroup(builder);
            BuildActions(builder);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders one clickable chip per saved brand; when the list is null or empty nothing at
        /// all is emitted, not even the group title.
        /// </summary>
        private void BuildBrandChips(RenderTreeBuilder builder)
        {
            if (_savedBrands == null || _savedBrands.Count == 0)
            {
                return;
            }

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "nx-scale-brands");
            builder.AddMarkupContent(72, "<span class=\"nx-scale-group-title\">Kayıtlı Markalar</span>");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "nx-scale-chip-row");

            // The loop reuses sequences 75–85 on every iteration; without keys Blazor matches
            // chips by position, which is fine here because each chip is rebuilt from the current
            // list.
            foreach (var brand in _savedBrands)
            {
                // A chip can be both selected and active; the two flags add independent classes.
                var isSelected = _selectedBrandId == brand.Id;
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                // Unused flags leave an empty string, so the class may hold extra spaces, which
                // browsers ignore.
                builder.AddAttribute(77, "class", "nx-scale-brand-chip " + (isSelected ? "selected" : "") + " " + (brand.IsActive ? "is-active-brand" : ""));
                // foreach gives each iteration its own brand variable, so every lambda captures
                // the Id of its own chip.
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectBrand(brand.Id)));
                builder.OpenElement(79, "span");
                builder.AddContent(80, brand.BrandName);
                builder.CloseElement();
                builder.AddMarkupContent(81, " ");
                builder.OpenElement(82, "span");
                builder.AddAttribute(83, "class", "nx-scale-chip-prefix");
                builder.AddContent(84, $"({brand.Prefix})");
                builder.CloseElement();
                // Adds a dot only for brands saved as active; more than one dot can appear if
                // several saved rows have IsActive set.
                if (brand.IsActive)
                {
                    builder.AddMarkupContent(85, "<span class=\"nx-chip-active-dot\" title=\"Aktif Terazi\"></span>");
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Brand name, fixed barcode type and the active switch; each field writes straight into
        /// _currentSetting through its ValueChanged callback.
        /// </summary>
        private void BuildDefinitionGroup(RenderTreeBuilder builder)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "nx-scale-group");
            builder.AddMarkupContent(102, "<span class=\"nx-scale-group-title\">Terazi Tanımı</span>");

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "nx-scale-row-2");

            builder.OpenComponent<MudTextField<string>>(105);
            builder.AddComponentParameter(106, "Label", "Terazi Markası");
            builder.AddComponentParameter(107, "Placeholder", "CAS, DIGI, DIBAL, TEM, BIZERBA");
            builder.AddComponentParameter(108, "Variant", Variant.Outlined);
            builder.AddComponentParameter(109, "Margin", Margin.Dense);
            // Immediate makes the brand name update on every keystroke rather than when the field
            // loses focus.
            builder.AddComponentParameter(110, "Immediate", true);
            builder.AddComponentParameter(111, "Class", "nx-custom-input");
            builder.AddComponentParameter(112, "Value", _currentSetting.BrandName);
            builder.AddComponentParameter(113, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _currentSetting.BrandName = value));
            builder.CloseComponent();

            // ReadOnly stops the user from typing, so BarcodeType keeps whatever SelectBrand or
            // CreateNewBrand put there.
            builder.OpenComponent<MudTextField<string>>(114);
            builder.AddComponentParameter(115, "Label", "Barkod Tipi");
            builder.AddComponentParameter(116, "ReadOnly", true);
            builder.AddComponentParameter(117, "Variant", Variant.Outlined);
            builder.AddComponentParameter(118, "Margin", Margin.Dense);
            builder.AddComponentParameter(119, "Class", "nx-custom-input");
            builder.AddComponentParameter(120, "Value", _currentSetting.BarcodeType);
            builder.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _currentSetting.BarcodeType = value));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "nx-scale-switch");
            // Toggling this only changes the in-memory copy; it reaches the saved list and the
            // header badge after SaveCurrentBrandAsync reloads.
            builder.OpenComponent<MudSwitch<bool>>(124);
            builder.AddComponentParameter(125, "Color", MudBlazor.Color.Success);
            builder.AddComponentParameter(126, "Label", "Aktif Terazi");
            builder.AddComponentParameter(127, "Class", "m-0 nx-blue-switch");
            builder.AddComponentParameter(128, "Value", _currentSetting.IsActive);
            builder.AddComponentParameter(129, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _currentSetting.IsActive = value));
            builder.CloseComponent();
            builder.AddMarkupContent(130, "<span class=\"nx-scale-hint\">Satış ekranı bu formatı kullanır.</span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Sample barcode input plus the parsing parameters: prefix, value type, the four position
        /// fields, the divisor with quick buttons, and the check-digit toggle.
        /// </summary>
        private void BuildFormatGroup(RenderTreeBuilder builder)
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "nx-scale-group");
            builder.AddMarkupContent(142, "<span class=\"nx-scale-group-title\">Barkod Formatı</span>");

            builder.OpenComponent<MudTextField<string>>(143);
            builder.AddComponentParameter(144, "Label", "Örnek Barkod");
            builder.AddComponentParameter(145, "Placeholder", "2901001002001");
            builder.AddComponentParameter(146, "Variant", Variant.Outlined);
            builder.AddComponentParameter(147, "Margin", Margin.Dense);
            builder.AddComponentParameter(148, "Immediate", true);
            // Limits typing to 13 characters, the full length of an EAN-13 code including its
            // check digit.
            builder.AddComponentParameter(149, "MaxLength", 13);
            builder.AddComponentParameter(150, "Adornment", Adornment.End);
            builder.AddComponentParameter(151, "AdornmentIcon", QrScanIconPath);
            // Clicking the end adornment runs the same ParseSample as the Parse button.
            builder.AddComponentParameter(152, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, ParseSample));
            builder.AddComponentParameter(153, "Class", "nx-custom-input");
            builder.AddComponentParameter(154, "Value", _sampleBarcode);
            builder.AddComponentParameter(155, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _sampleBarcode = value));
            builder.CloseComponent();

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "nx-scale-params");

            // Without Immediate, MudTextField commits the prefix when the field loses focus or
            // Enter is pressed, not per keystroke.
            builder.OpenComponent<MudTextField<string>>(162);
            builder.AddComponentParameter(163, "Label", "Başlangıç Kodu");
            builder.AddComponentParameter(164, "Placeholder", "29");
            builder.AddComponentParameter(165, "Variant", Variant.Outlined);
            builder.AddComponentParameter(166, "Margin", Margin.Dense);
            builder.AddComponentParameter(167, "HelperText", "29, 27, 28");
            builder.AddComponentParameter(168, "Class", "nx-custom-input");
            builder.AddComponentParameter(169, "Value", _currentSetting.Prefix);
            builder.AddComponentParameter(170, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _currentSetting.Prefix = value));
            builder.CloseComponent();

            // The two items map the enum to weight or amount; the chosen value decides which label
            // fields can show the parsed number.
            builder.OpenComponent<MudSelect<ScaleValueType>>(171);
            builder.AddComponentParameter(172, "Label", "Değer Türü");
            builder.AddComponentParameter(173, "Variant", Variant.Outlined);
            builder.AddComponentParameter(174, "Margin", Margin.Dense);
            builder.AddComponentParameter(175, "Class", "nx-custom-input");
            builder.AddComponentParameter(176, "Value", _currentSetting.ValueType);
            builder.AddComponentParameter(177, "ValueChanged", EventCallback.Factory.Create<ScaleValueType>(this, value => _currentSetting.ValueType = value));
            builder.AddComponentParameter(178, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudSelectItem<ScaleValueType>>(179);
                items.AddComponentParameter(180, "Value", ScaleValueType.Weight);
                items.AddComponentParameter(181, "ChildContent", (RenderFragment)(text => text.AddContent(182, "Ağırlık (Kg/Gr)")));
                items.CloseComponent();

                items.OpenComponent<MudSelectItem<ScaleValueType>>(183);
                items.AddComponentParameter(184, "Value", ScaleValueType.Amount);
                items.AddComponentParameter(185, "ChildContent", (RenderFragment)(text => text.AddContent(186, "Tutar (TL)")));
                items.CloseComponent();
            }));
            builder.CloseComponent();

            // Start fields allow 1 to 12 and length fields 1 to 10. Each AddNumberField call uses
            // ten sequences, so the bases step by 10 from 190 to 220 and the next element begins
            // at 230.
            AddNumberField(builder, 190, "Ürün Kodu Başlangıcı", 12, "1-tabanlı", _currentSetting.ProductCodeStart, value => _currentSetting.ProductCodeStart = value);
            AddNumberField(builder, 200, "Ürün Kodu Uzunluğu", 10, "Hane", _currentSetting.ProductCodeLength, value => _currentSetting.ProductCodeLength = value);
            AddNumberField(builder, 210, "Değer Başlangıcı", 12, "1-tabanlı", _currentSetting.ValueStart, value => _currentSetting.ValueStart = value);
            AddNumberField(builder, 220, "Değer Uzunluğu", 10, "Hane", _currentSetting.ValueLength, value => _currentSetting.ValueLength = value);

            // The divisor turns the raw integer into the displayed value, for example 200 / 1000 =
            // 0.2 kg or 1500 / 100 = 15.00 TL, as the helper text describes.
            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "nx-scale-divisor");
            builder.OpenComponent<MudNumericField<decimal>>(232);
            builder.AddComponentParameter(233, "Label", "Bölen");
            // Min keeps the field above zero, and the format shows up to four decimals, so 0.0001
            // is the smallest value the field accepts.
            builder.AddComponentParameter(234, "Min", 0.0001m);
            builder.AddComponentParameter(235, "Format", "0.####");
            builder.AddComponentParameter(236, "Variant", Variant.Outlined);
            builder.AddComponentParameter(237, "Margin", Margin.Dense);
            builder.AddComponentParameter(238, "HelperText", "g→kg 1000 · ¢→TL 100");
            builder.AddComponentParameter(239, "Class", "nx-custom-input");
            builder.AddComponentParameter(240, "Value", _currentSetting.Divisor);
            builder.AddComponentParameter(241, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => _currentSetting.Divisor = value));
            builder.CloseComponent();

            // AddDivisorButton uses sequences base to base+4, so bases 244, 250 and 256 leave a
            // gap of six and end at 260.
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "nx-scale-mini-row");
            AddDivisorButton(builder, 244, 1000m);
            AddDivisorButton(builder, 250, 100m);
            AddDivisorButton(builder, 256, 1m);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(262, "div");
            builder.AddAttribute(263, "class", "nx-scale-check");
            // Controls whether the setting asks for the EAN-13 check digit; the debug panel still
            // shows actual and expected digits either way.
            builder.OpenComponent<MudCheckBox<bool>>(264);
            builder.AddComponentParameter(265, "Label", "EAN-13 Kontrol Hanesi");
            builder.AddComponentParameter(266, "Color", MudBlazor.Color.Primary);
            builder.AddComponentParameter(267, "Dense", true);
            builder.AddComponentParameter(268, "Value", _currentSetting.CheckDigitEnabled);
            builder.AddComponentParameter(269, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _currentSetting.CheckDigitEnabled = value));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Four buttons at bases 282, 292, 302 and 312, each taking ten sequences through
        /// AddActionButton.
        /// </summary>
        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "nx-scale-actions");

            AddActionButton(builder, 282, "nx-grp-btn-outline", "Formu temizle ve yeni marka oluştur", AddIconPath, "Yeni Marka",
                EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewBrand));
            AddActionButton(builder, 292, "nx-scale-btn-parse", "Örnek barkodu tanımlı formata göre ayrıştır", BoltIconPath, "Ayrıştır",
                EventCallback.Factory.Create<MouseEventArgs>(this, ParseSample));
            AddActionButton(builder, 302, "nx-action-btn-primary", "Marka ayarlarını SQLite'a kaydet", SaveIconPath, "Kaydet",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveCurrentBrandAsync));

            // Only saved brands carry a positive Id, so a fresh form from CreateNewBrand or the
            // default model has no delete button.
            if (_currentSetting.Id > 0)
            {
                AddActionButton(builder, 312, "nx-action-btn-danger", "Kayıtlı markayı sil", DeleteIconPath, "Sil",
                    EventCallback.Factory.Create<MouseEventArgs>(this, DeleteCurrentBrandAsync));
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Right card: header with a success or error chip, then an optional sweep overlay, an
        /// optional error box, the label mock-up and the debug grid.
        /// </summary>
        private void BuildPreviewCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(400, "section");
            builder.AddAttribute(401, "class", "nx-card nx-scale-right-card");

            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "class", "nx-card-header");
            builder.OpenElement(404, "div");
            builder.AddAttribute(405, "class", "d-flex align-center gap-2 min-width-0");
            builder.OpenElement(406, "div");
            builder.AddAttribute(407, "class", "nx-card-icon-wrap");
            AddIcon(builder, 408, ReceiptIconPath, "nx-primary-text");
            builder.CloseElement();
            builder.AddMarkupContent(412, "<div><div class=\"nx-card-title\">Gerçek Terazi Etiketi Önizlemesi</div> <div class=\"nx-card-sub\">Barkod, ağırlık, fiyat ve tutar</div></div>");
            builder.CloseElement();

            // The chip appears only after a parse; both branches use their own sequence ranges
            // (413–419 and 420–426) so the diff can tell them apart.
            if (_lastResolution != null)
            {
                if (_lastResolution.Success)
                {
                    builder.OpenElement(413, "span");
                    builder.AddAttribute(414, "class", "nx-chip nx-chip-success");
                    AddIcon(builder, 415, SuccessIconPath);
                    builder.AddMarkupContent(419, "<span>Başarılı</span>");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(420, "span");
                    builder.AddAttribute(421, "class", "nx-chip nx-chip-danger");
                    AddIcon(builder, 422, ErrorIconPath);
                    builder.AddMarkupContent(426, "<span>Hata</span>");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(430, "div");
            builder.AddAttribute(431, "class", "nx-card-body nx-scale-preview");

            // Rendered only during the 500 ms delay in ParseSample, between its two
            // StateHasChanged calls.
            if (_isScanning)
            {
                builder.AddMarkupContent(432, "<div class=\"nx-laser-sweep\"></div>");
            }

            // ErrorMessage is added as text content, so any markup in the message is escaped
            // rather than interpreted.
            if (_lastResolution != null && !_lastResolution.Success)
            {
                builder.OpenElement(433, "div");
                builder.AddAttribute(434, "class", "nx-scale-error");
                AddIcon(builder, 435, WarningIconPath);
                builder.OpenElement(439, "div");
                builder.AddMarkupContent(440, "<strong>Ayrıştırma başarısız:</strong> ");
                builder.OpenElement(441, "span");
                builder.AddContent(442, _lastResolution.ErrorMessage);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            BuildLabel(builder);
            BuildDebugInfo(builder);

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Fills the label from the last resolution, falling back step by step to the parse result
        /// and then to fixed text, so the mock-up is never blank.
        /// </summary>
        private void BuildLabel(RenderTreeBuilder builder)
        {
            builder.OpenElement(450, "div");
            builder.AddAttribute(451, "class", "nx-scale-label-wrap " + (_isScanning ? "is-pulsing" : ""));
            builder.OpenElement(452, "div");
            builder.AddAttribute(453, "class", "nx-scale-label");

            builder.OpenElement(454, "div");
            builder.AddAttribute(455, "class", "nx-label-header");
            builder.OpenElement(456, "div");
            builder.AddAttribute(457, "class", "nx-label-product-name");
            // A product name wins; a failed resolution without a product shows the not-found text;
            // with no resolution at all the label shows its fixed name.
            if (_lastResolution?.Product != null)
            {
                builder.AddContent(458, _lastResolution.Product.Name.ToUpperInvariant());
            }
            else if (_lastResolution != null && !_lastResolution.Success)
            {
                builder.AddMarkupContent(459, "<span class=\"text-danger\">ÜRÜN BULUNAMADI</span>");
            }
            else
            {
                builder.AddMarkupContent(460, "<span>ERZİNCAN BİDON TULUM</span>");
            }
            builder.CloseElement();
            builder.OpenElement(461, "div");
            builder.AddAttribute(462, "class", "nx-label-date");
            builder.AddContent(463, _labelDate);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(464, "div");
            builder.AddAttribute(465, "class", "nx-label-mid-grid");

            builder.OpenElement(466, "div");
            builder.AddAttribute(467, "class", "nx-label-col");
            builder.AddMarkupContent(468, "<span class=\"nx-label-sub-title\">AĞIRLIK</span>");
            builder.OpenElement(469, "span");
            builder.AddAttribute(470, "class", "nx-label-mid-val");
            // WeightKg from the resolution takes priority; otherwise a successful weight-type
            // parse shows CalculatedValue, formatted N3 under the thread's current culture.
            if (_lastResolution?.WeightKg.HasValue == true)
            {
                builder.AddContent(471, $"{_lastResolution.WeightKg.Value:N3} KG");
            }
            else if (_lastResolution?.ParseResult?.Success == true && _lastResolution.ParseResult.ValueType == ScaleValueType.Weight)
            {
                builder.AddContent(472, $"{_lastResolution.ParseResult.CalculatedValue:N3} KG");
            }
            else
            {
                builder.AddMarkupContent(473, "<span>0,200 KG</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(474, "<div class=\"nx-label-divider-v\"></div>");

            builder.OpenElement(475, "div");
            builder.AddAttribute(476, "class", "nx-label-col text-right");
            builder.AddMarkupContent(477, "<span class=\"nx-label-sub-title\">FİYAT / KG</span>");
            builder.OpenElement(478, "span");
            builder.AddAttribute(479, "class", "nx-label-mid-val");
            // Only a resolved product supplies a unit price; the fixed text is shown even when
            // parsing succeeded but no product was found.
            if (_lastResolution?.Product != null)
            {
                builder.AddContent(480, $"{_lastResolution.Product.SalePrice:N2} TL");
            }
            else
            {
                builder.AddMarkupContent(481, "<span>750,00 TL</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(482, "div");
            builder.AddAttribute(483, "class", "nx-label-bottom-grid");

            builder.OpenElement(484, "div");
            builder.AddAttribute(485, "class", "nx-label-barcode-col");
            builder.OpenElement(486, "div");
            builder.AddAttribute(487, "class", "nx-barcode-svg-container");
            // Cast to MarkupString so the SVG is rendered as elements rather than as escaped text.
            builder.AddContent(488, (MarkupString)_barcodeSvg);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(489, "div");
            builder.AddAttribute(490, "class", "nx-label-total-col");
            builder.AddMarkupContent(491, "<span class=\"nx-label-total-title\">TUTAR</span>");
            builder.OpenElement(492, "span");
            builder.AddAttribute(493, "class", "nx-label-total-amount");
            // A successful resolution shows TotalPrice; a failed one with a successful amount-type
            // parse shows the parsed amount instead.
            if (_lastResolution != null && _lastResolution.Success)
            {
                builder.AddContent(494, $"{_lastResolution.TotalPrice:N2} TL");
            }
            else if (_lastResolution?.ParseResult?.Success == true && _lastResolution.ParseResult.ValueType == ScaleValueType.Amount)
            {
                builder.AddContent(495, $"{_lastResolution.ParseResult.CalculatedValue:N2} TL");
            }
            else
            {
                builder.AddMarkupContent(496, "<span>150,00 TL</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the raw parts of the parse result; it appears whenever a ParseResult exists,
        /// including when product lookup failed afterwards.
        /// </summary>
        private void BuildDebugInfo(RenderTreeBuilder builder)
        {
            var parseResult = _lastResolution?.ParseResult;
            if (parseResult == null)
            {
                return;
            }

            builder.OpenElement(500, "div");
            builder.AddAttribute(501, "class", "nx-scale-debug");

            AddDebugItem(builder, 502, "Barkod", "nx-debug-v font-monospace", parseResult.Barcode);
            AddDebugItem(builder, 508, "Ürün Kodu", "nx-debug-v font-monospace fw-bold", parseResult.ProductCode);
            AddDebugItem(builder, 514, "Ham Değer", "nx-debug-v", parseResult.RawValue);
            // Unlike the label, this formats with the Turkish culture, so 0.2 reads 0,200 (Kg);
            // the unit follows the parse result's ValueType, not the form's current choice.
            AddDebugItem(builder, 520, "Hesaplanan", "nx-debug-v fw-bold",
                $"{parseResult.CalculatedValue.ToString("N3", Tr)} ({(parseResult.ValueType == ScaleValueType.Weight ? "Kg" : "TL")})");

            builder.OpenElement(526, "div");
            builder.AddAttribute(527, "class", "nx-debug-item nx-debug-wide");
            builder.AddMarkupContent(528, "<span class=\"nx-debug-k\">Kontrol Hanesi</span>");
            builder.OpenElement(529, "span");
            builder.AddAttribute(530, "class", "nx-debug-v");
            builder.AddContent(531, $"{parseResult.ActualCheckDigit} / {parseResult.ExpectedCheckDigit}");
            // The verdict only compares the two digits; for example actual 1 against expected 1
            // reads valid, and 1 against 7 reads invalid.
            if (parseResult.ActualCheckDigit == parseResult.ExpectedCheckDigit)
            {
                builder.AddMarkupContent(532, "<span class=\"text-success ms-1\">Geçerli</span>");
            }
            else
            {
                builder.AddMarkupContent(533, "<span class=\"text-danger ms-1\">Hatalı</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Takes four sequence slots starting at the given base, even when the optional class is
        /// left out, so callers reserve base to base+3.
        /// </summary>
        private static void AddIcon(RenderTreeBuilder builder, int sequence, string icon, string? cssClass = null)
        {
            builder.OpenComponent<MudIcon>(sequence);
            builder.AddComponentParameter(sequence + 1, "Icon", icon);
            builder.AddComponentParameter(sequence + 2, "Size", MudBlazor.Size.Small);
            // Omitting the parameter leaves MudIcon's own default class in place.
            if (cssClass != null)
            {
                builder.AddComponentParameter(sequence + 3, "Class", cssClass);
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits a plain button with type=button, so it never submits a surrounding form, followed
        /// by an icon and the caption. It uses base to base+9, which is why callers space buttons
        /// ten apart.
        /// </summary>
        private static void AddActionButton(RenderTreeBuilder builder, int sequence, string cssClass, string title, string icon, string text, EventCallback<MouseEventArgs> onClick)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "type", "button");
            builder.AddAttribute(sequence + 2, "class", cssClass);
            builder.AddAttribute(sequence + 3, "onclick", onClick);
            builder.AddAttribute(sequence + 4, "title", title);
            // The icon takes base+5 to base+8, leaving base+9 for the caption.
            AddIcon(builder, sequence + 5, icon);
            // The caption goes in as raw markup; every caller passes fixed text.
            builder.AddMarkupContent(sequence + 9, $"<span>{text}</span>");
            builder.CloseElement();
        }

        /// <summary>
        /// Builds an integer field with a lower bound of 1 and the given upper bound; setValue
        /// writes the new number back into the matching _currentSetting property.
        /// </summary>
        private void AddNumberField(RenderTreeBuilder builder, int sequence, string label, int max, string helperText, int value, Action<int> setValue)
        {
            builder.OpenComponent<MudNumericField<int>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Label", label);
            builder.AddComponentParameter(sequence + 2, "Min", 1);
            builder.AddComponentParameter(sequence + 3, "Max", max);
            builder.AddComponentParameter(sequence + 4, "Variant", Variant.Outlined);
            builder.AddComponentParameter(sequence + 5, "Margin", Margin.Dense);
            builder.AddComponentParameter(sequence + 6, "HelperText", helperText);
            builder.AddComponentParameter(sequence + 7, "Class", "nx-custom-input");
            builder.AddComponentParameter(sequence + 8, "Value", value);
            // The Action<int> overload produces an EventCallback<int> bound to this component, so
            // each change triggers a re-render.
            builder.AddComponentParameter(sequence + 9, "ValueChanged", EventCallback.Factory.Create(this, setValue));
            builder.CloseComponent();
        }

        /// <summary>
        /// One quick-pick button; it carries the active class when the form's divisor equals this
        /// value exactly, so 1000.0 and 1000 both match.
        /// </summary>
        private void AddDivisorButton(RenderTreeBuilder builder, int sequence, decimal divisor)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "type", "button");
            builder.AddAttribute(sequence + 2, "class", "nx-scale-mini " + (_currentSetting.Divisor == divisor ? "active" : ""));
            // Each button captures its own divisor, so clicking it replaces whatever was typed in
            // the numeric field.
            builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _currentSetting.Divisor = divisor));
            // Invariant formatting keeps the captions as 1000, 100 and 1 regardless of culture.
            builder.AddContent(sequence + 4, divisor.ToString(CultureInfo.InvariantCulture));
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequences base to base+5; the key is written as raw markup while the value goes
        /// through AddContent, so the value is escaped and a null value renders nothing.
        /// </summary>
        private static void AddDebugItem(RenderTreeBuilder builder, int sequence, string key, string valueClass, object? value)
        {
            builder.OpenElement(sequence, "div");
            builder.AddAttribute(sequence + 1, "class", "nx-debug-item");
            builder.AddMarkupContent(sequence + 2, $"<span class=\"nx-debug-k\">{key}</span>");
            builder.OpenElement(sequence + 3, "span");
            builder.AddAttribute(sequence + 4, "class", valueClass);
            builder.AddContent(sequence + 5, value);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Blazor awaits this before the first full render with data, so the chips and the selected
        /// brand are in place once loading completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadSettingsAsync();
        }

        /// <summary>
        /// Replaces the list, recomputes the active brand, then selects the active brand or else
        /// the first one; after a save or delete the form therefore shows that brand, which may
        /// differ from the one just edited.
        /// </summary>
        private async Task LoadSettingsAsync()
        {
            _savedBrands = await ScaleService.GetAllSettingsAsync();
            // FirstOrDefault picks the first active row in list order, so with several active rows
            // only the first one drives the header badge.
            _activeSetting = _savedBrands.FirstOrDefault(s => s.IsActive);

            // On an empty list, only the sample barcode and its SVG are reset; _currentSetting
            // keeps whatever it held before.
            if (_savedBrands.Count > 0)
            {
                var firstOrActive = _activeSetting ?? _savedBrands[0];
                SelectBrand(firstOrActive.Id);
            }
            else
            {
                _sampleBarcode = "2901001002001";
                _barcodeSvg = ScaleService.GenerateEan13Svg(_sampleBarcode);
            }
        }

        /// <summary>
        /// Loads a saved brand into the form by copying every field into a new object, so editing
        /// the form leaves the list entry untouched until a save and reload.
        /// </summary>
        private void SelectBrand(int id)
        {
            var brand = _savedBrands.FirstOrDefault(s => s.Id == id);
            // An Id that is not in the list changes nothing, including the selection highlight.
            if (brand != null)
            {
                _selectedBrandId = brand.Id;
                _currentSetting = new ScaleBrandSetting
                {
                    Id = brand.Id,
                    BrandName = brand.BrandName,
                    BarcodeType = brand.BarcodeType,
                    Prefix = brand.Prefix,
                    ProductCodeStart = brand.ProductCodeStart,
                    ProductCodeLength = brand.ProductCodeLength,
                    ValueStart = brand.ValueStart,
                    ValueLength = brand.ValueLength,
                    ValueType = brand.ValueType,
                    Divisor = brand.Divisor,
                    CheckDigitEnabled = brand.CheckDigitEnabled,
                    IsActive = brand.IsActive,
                    SampleBarcode = brand.SampleBarcode,
                    CreatedAt = brand.CreatedAt,
                    UpdatedAt = brand.UpdatedAt
                };

                // Uses the brand's stored sample when it has one; a null, empty or whitespace-only
                // sample falls back to the default code.
                _sampleBarcode = !string.IsNullOrWhiteSpace(brand.SampleBarcode) ? brand.SampleBarcode : "2901001002001";
                _barcodeSvg = ScaleService.GenerateEan13Svg(_sampleBarcode);
                // Clearing the result returns the label and debug panel to their fixed text, since
                // the old result belonged to the previous format.
                _lastResolution = null;
            }
        }

        /// <summary>
        /// Resets the form to the default format with an empty brand name and Id 0, which hides the
        /// delete button and deselects every chip.
        /// </summary>
        private void CreateNewBrand()
        {
            _selectedBrandId = 0;
            // IsActive starts true only when no brand is saved yet; with existing brands the new
            // one starts inactive.
            _currentSetting = new ScaleBrandSetting
            {
                Id = 0,
                BrandName = "",
                BarcodeType = "EAN-13",
                Prefix = "29",
                ProductCodeStart = 3,
                ProductCodeLength = 5,
                ValueStart = 8,
                ValueLength = 5,
                ValueType = ScaleValueType.Weight,
                Divisor = 1000,
                CheckDigitEnabled = true,
                IsActive = _savedBrands.Count == 0,
                SampleBarcode = "2901001002001"
            };
            _sampleBarcode = "2901001002001";
            _barcodeSvg = ScaleService.GenerateEan13Svg(_sampleBarcode);
            _lastResolution = null;
        }

        /// <summary>
        /// Parses the sample against the current, possibly unsaved, form settings, shows the
        /// outcome on the label and reports it in a snackbar.
        /// </summary>
        private async Task ParseSample()
        {
            // Empty or whitespace input stops here with a warning and leaves the previous result
            // and SVG in place.
            if (string.IsNullOrWhiteSpace(_sampleBarcode))
            {
                Snackbar.Add("Lütfen ayrıştırılacak örnek bir barkod giriniz.", Severity.Warning);
                return;
            }

            // The first StateHasChanged shows the scanning effect and the new timestamp before the
            // 500 ms delay; without it the overlay would not appear until the handler finished.
            _isScanning = true;
            _labelDate = DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr);
            StateHasChanged();
            await Task.Delay(500);

            // Only the stored sample is trimmed; this lets a later save keep the barcode the user
            // last parsed.
            _currentSetting.SampleBarcode = _sampleBarcode.Trim();
            _barcodeSvg = ScaleService.GenerateEan13Svg(_sampleBarcode);

            // The unsaved _currentSetting is passed in, so format changes can be tested before
            // saving.
            _lastResolution = await ScaleService.ResolveProductAsync(_sampleBarcode, _currentSetting);

            // The second StateHasChanged renders the result before the snackbar is queued.
            _isScanning = false;
            StateHasChanged();

            // The success message shows Quantity with three decimals and a Kg unit, and TotalPrice
            // with two decimals; a failure uses the service's message or a generic fallback.
            if (_lastResolution.Success)
            {
                Snackbar.Add($"Ayrıştırma başarılı: {_lastResolution.Product?.Name} ({_lastResolution.Quantity:N3} Kg - ₺{_lastResolution.TotalPrice:N2})", Severity.Success);
            }
            else
            {
                Snackbar.Add(_lastResolution.ErrorMessage ?? "Ayrıştırma başarısız oldu.", Severity.Warning);
            }
        }

        /// <summary>
        /// Requires a brand name and a prefix, copies the trimmed sample into the setting, saves it
        /// and reloads the list.
        /// </summary>
        private async Task SaveCurrentBrandAsync()
        {
            // Validation stops at the first missing field, so at most one warning appears per
            // click.
            if (string.IsNullOrWhiteSpace(_currentSetting.BrandName))
            {
                Snackbar.Add("Lütfen terazi marka adını giriniz.", Severity.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_currentSetting.Prefix))
            {
                Snackbar.Add("Lütfen başlangıç kodunu giriniz (Örn: 29).", Severity.Warning);
                return;
            }

            // The null-conditional keeps the call valid if the bound field ever passes a null
            // value back.
            _currentSetting.SampleBarcode = _sampleBarcode?.Trim();

            try
            {
                // Any exception from the service is caught below and shown with its message, and
                // the list is then not reloaded.
                await ScaleService.SaveSettingAsync(_currentSetting);
                Snackbar.Add($"'{_currentSetting.BrandName}' terazi ayarları kaydedildi.", Severity.Success);
                // Reloading replaces _currentSetting with a fresh copy of the active or first
                // brand, which also gives a newly saved brand its Id once the list contains it.
                await LoadSettingsAsync();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the form keeps the user's unsaved edits.
                Snackbar.Add($"Kayıt hatası: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Deletes the brand in the form after confirmation, then reloads so the chips and header
        /// reflect the removal.
        /// </summary>
        private async Task DeleteCurrentBrandAsync()
        {
            // Unsaved forms have Id 0, so there is nothing to delete; the button is hidden in that
            // case too.
            if (_currentSetting.Id <= 0)
            {
                return;
            }

            // The no-button text is null, so the box offers only the confirm and cancel buttons.
            var confirmed = await DialogService.ShowMessageBoxAsync(
                "Marka Ayarını Sil",
                $"'{_currentSetting.BrandName}' terazi markasını silmek istediğinize emin misiniz?",
                "Evet, Sil", null, "Vazgeç", null);

            // Only an explicit true continues; cancelling or dismissing the box returns false or
            // null and nothing is deleted.
            if (confirmed == true)
            {
                try
                {
                    await ScaleService.DeleteSettingAsync(_currentSetting.Id);
                    Snackbar.Add($"Terazi ayarı silindi.", Severity.Info);
                    // If no brands remain, LoadSettingsAsync only resets the sample, so the form
                    // keeps showing the deleted brand's values and Id.
                    await LoadSettingsAsync();
                }
                catch (Exception ex)
                {
                    Snackbar.Add($"Silme hatası: {ex.Message}", Severity.Error);
                }
            }
        }
    }
}
