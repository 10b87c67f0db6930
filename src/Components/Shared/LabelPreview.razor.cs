/*
 * Renders a label template as nested, absolutely positioned HTML, filled either from a product or
 * from fixed sample values. BuildRenderTree builds an outer wrapper, an optional safe-area card,
 * an inner wrapper and the sheet, then draws the background pattern, the design image and every
 * element in ascending ZIndex order. For each element the text is resolved first by GetPriceStr or
 * GetText. TextPointSize then shrinks the font to fit the element width, and ElementStyle turns
 * template coordinates into percentages of the template size. ShelfSafeInset switches the wrappers
 * between layout-neutral display: contents and an inset, scaled layout driven by ShelfLabelSheet
 * constants.
 */
using IxveRo.Models;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace IxveRo.Components.Shared
{
    public class LabelPreview : ComponentBase
    {
        [Parameter] public LabelTemplate Template { get; set; } = new();
        [Parameter] public Product? Product { get; set; }
        /// <summary>
        /// Multiplies every computed point size. TextPointSize treats a value of zero or below as
        /// 1.
        /// </summary>
        [Parameter] public double Zoom { get; set; } = 1;
        /// <summary>
        /// When true, sample strings replace product values even if Product is set. Elements with
        /// no FieldName still show their StaticText.
        /// </summary>
        [Parameter] public bool UseSampleData { get; set; }
        
        /// <summary>Raf etiketi: (2mm, 3mm) safe alanı ve ölçeklenmiş içerik.</summary>
        [Parameter] public bool ShelfSafeInset { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The outer, inner and sheet divs opened here stay open through the element loop and
            // are closed by the three CloseElement calls at the end, in reverse order.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", OuterStyle);

            // The safe card is a sibling placed before the inner wrapper, so it paints beneath the
            // scaled content (z-index 0 versus 1).
            if (ShelfSafeInset)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "style", SafeCardStyle);
                builder.CloseElement();
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", InnerStyle);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "nexalabel-sheet");
            builder.AddAttribute(8, "style",
                $"position: relative; width: 100%; height: 100%; overflow: hidden; background: {SheetBackgroundCss};");

            // The pattern is drawn only when the background is active and PatternType is anything
            // other than the exact string "None".
            if (Template.Background.IsActive && Template.Background.PatternType != "None")
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "style", PatternStyle);
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(Template.DesignImageUrl))
            {
                builder.OpenElement(11, "img");
                builder.AddAttribute(12, "src", Template.DesignImageUrl);
                builder.AddAttribute(13, "alt");
                builder.AddAttribute(14, "style",
                    "position: absolute; top: 0; left: 0; width: 100%; height: 100%; object-fit: fill; z-index: 0; pointer-events: none;");
                builder.CloseElement();
            }

            // OrderBy is a stable sort, so elements with equal ZIndex keep their list order. The
            // same value is also written as CSS z-index in ElementStyle.
            foreach (var el in Template.Elements.OrderBy(x => x.ZIndex))
            {
                // The text is resolved before sizing because both fitting heuristics depend on its
                // length or digit count.
                var text = el.Type == LabelElementType.Price ? GetPriceStr(el) : GetText(el);
                var pointSize = TextPointSize(el, text);
                // The ratio carries the main text's shrink onto the fraction. With FontSize 40,
                // Zoom 1 and a fitted pointSize of 19.77, the ratio is about 0.494, so a
                // FractionFontSize of 20 renders at about 9.88pt.
                var ratio = el.FontSize <= 0 ? 1 : pointSize / (el.FontSize * Zoom);
                var fractionSize = el.FractionFontSize * ratio * Zoom;

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "style", ElementStyle(el, pointSize));

                if (el.Type == LabelElementType.Text)
                {
                    builder.OpenElement(17, "div");
                    builder.AddAttribute(18, "style",
                        $"width: 100%; height: 100%; display: flex; align-items: center; justify-content: {Justify(el.TextAlign)}; white-space: nowrap; line-height: 1.05;");
                    builder.AddContent(19, text);
                    builder.CloseElement();
                }
                else if (el.Type == LabelElementType.Price)
                {
                    // The split happens at the first comma, and the comma stays with the fraction.
                    // "47,90 ₺" gives main "47" and fraction ",90 ₺". Text without a comma goes
                    // entirely to main, and the fraction span is left empty.
                    var comma = text.IndexOf(',');
                    var main = comma >= 0 ? text.Substring(0, comma) : text;
                    var fraction = comma >= 0 ? text.Substring(comma) : "";

                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "style",
                        $"display: flex; width: 100%; height: 100%; align-items: center; justify-content: {Justify(el.TextAlign)}; white-space: nowrap; line-height: 0.9;");
                    builder.OpenElement(22, "span");
                    builder.AddContent(23, main);
                    builder.CloseElement();
                    builder.AddMarkupContent(24, "\n");
                    builder.OpenElement(25, "span");
                    builder.AddAttribute(26, "style",
                        $"font-size: {fractionSize.ToString("0.###", CultureInfo.InvariantCulture)}pt; margin-top: 0.12em;");
                    builder.AddContent(27, fraction);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (el.Type == LabelElementType.Barcode)
                {
                    // A barcode is drawn only when one of the two checks accepts the text.
                    // Otherwise the element's div is rendered empty.
                    if (Ean13Check.IsValid(text) || Ean8Check.IsValid(text))
                    {
                        builder.OpenComponent<Ean13Barcode>(28);
                        builder.AddComponentParameter(29, "Value", text);
                        builder.CloseComponent();
                    }
                }
                else if (el.Type == LabelElementType.CampaignIcon)
                {
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "style",
                        $"width: 100%; height: 100%; background-color: {el.Color}; border-radius: 50%; color: white; display: flex; align-items: center; justify-content: center; font-weight: bold; text-align: center; padding: 2px;");
                    builder.AddContent(32, el.StaticText);
                    builder.CloseElement();
                }
                else if (el.Type == LabelElementType.Image && !string.IsNullOrEmpty(el.ImageUrl))
                {
                    builder.OpenElement(33, "img");
                    builder.AddAttribute(34, "src", el.ImageUrl);
                    builder.AddAttribute(35, "alt");
                    builder.AddAttribute(36, "style", "width: 100%; height: 100%; object-fit: contain;");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Layers the same 45-degree stripe gradient twice. String.Create with the invariant
        /// culture keeps opacity and size decimals written with a dot, as CSS requires.
        /// </summary>
        private string PatternStyle
        {
            get
            {
                var bg = Template.Background;
                var color = bg.PatternColor;
                var stripes =
                    $"repeating-linear-gradient(45deg, {color} 25%, transparent 25%, transparent 75%, {color} 75%, {color})";
                return string.Create(CultureInfo.InvariantCulture,
                    $"position: absolute; width: 100%; height: 100%; top: 0; left: 0; opacity: {bg.PatternOpacity}; z-index: 0; pointer-events: none; background-image: {stripes}, {stripes}; background-size: {bg.PatternSize}px {bg.PatternSize}px;");
            }
        }

        private string ElementStyle(LabelElement el, double pointSize)
        {
            // A border is emitted only for a positive width. Zero or a negative width yields
            // "none".
            var border = el.BorderWidth > 0
                ? el.BorderWidth.ToString(CultureInfo.InvariantCulture) + "px solid " + el.BorderColor
                : "none";
            var rotation = el.Rotation.ToString(CultureInfo.InvariantCulture);
            var fontSize = pointSize.ToString("0.###", CultureInfo.InvariantCulture);

            // Position, size and border radius are percentages of the template's width or height,
            // so the label scales with its container. Font size stays in absolute points.
            return $"position: absolute; left: {Pct(el.X, Template.Width)}; top: {Pct(el.Y, Template.Height)}; " +
                   $"width: {Pct(el.Width, Template.Width)}; height: {Pct(el.Height, Template.Height)}; " +
                   $"z-index: {el.ZIndex.ToString()}; transform: rotate({rotation}deg); transform-origin: center center; " +
                   $"font-family: {el.FontFamily}; font-size: {fontSize}pt; color: {el.Color}; " +
                   $"background-color: {el.BackgroundColor}; text-align: {el.TextAlign}; " +
                   $"font-weight: {(el.IsBold ? "bold" : "normal")}; font-style: {(el.IsItalic ? "italic" : "normal")}; " +
                   $"border: {border}; border-radius: {Pct(el.BorderRadius, Template.Width)}; " +
                   "box-sizing: border-box; overflow: hidden; line-height: 1; pointer-events: none;";
        }

        /// <summary>
        /// Without the inset, display: contents makes both wrappers layout-neutral, so the sheet
        /// sizes against whatever contains the component.
        /// </summary>
        private string OuterStyle =>
            ShelfSafeInset
                ? "position: absolute; inset: 0; overflow: hidden;"
                : "display: contents;";

        private string InnerStyle
        {
            get
            {
                // Only the inset layout scales the inner content, about its centre, by the
                // ShelfLabelSheet X and Y factors. Eight decimals are kept so the scale is not
                // rounded away.
                if (!ShelfSafeInset)
                    return "display: contents;";
                var x = ShelfLabelSheet.InnerContentScaleX
                    .ToString("0.########", CultureInfo.InvariantCulture);
                var y = ShelfLabelSheet.InnerContentScaleY
                    .ToString("0.########", CultureInfo.InvariantCulture);
                return
                    $"position: absolute; left: 0; top: 0; width: 100%; height: 100%; z-index: 1; transform: scale({x}, {y}); transform-origin: center center;";
            }
        }

        private string SafeCardStyle =>
            $"position: absolute; left: {ShelfLabelSheet.Mm(ShelfLabelSheet.ContentInsetLeftMm)}; top: {ShelfLabelSheet.Mm(ShelfLabelSheet.ContentInsetTopMm)}; width: {ShelfLabelSheet.Mm(ShelfLabelSheet.InnerCardWidthMm)}; height: {ShelfLabelSheet.Mm(ShelfLabelSheet.InnerCardHeightMm)}; z-index: 0; pointer-events: none; background: {DesignBackgroundCss}; -webkit-print-color-adjust: exact; print-color-adjust: exact;";

        /// <summary>
        /// In inset mode the sheet is transparent, so the design background shows only inside the
        /// safe card rather than across the full area.
        /// </summary>
        private string SheetBackgroundCss => ShelfSafeInset ? "transparent" : DesignBackgroundCss;

        private string DesignBackgroundCss
        {
            get
            {
                // An inactive background falls back to white. Any BackgroundType other than
                // "Solid" is treated as a gradient of Color1 and Color2 in GradientDirection.
                if (!Template.Background.IsActive)
                    return "#ffffff";
                if (Template.Background.BackgroundType == "Solid")
                    return Template.Background.Color1;
                return $"linear-gradient({Template.Background.GradientDirection}, {Template.Background.Color1}, {Template.Background.Color2})";
            }
        }

        /// <summary>
        /// A total of zero or below yields "0%" instead of dividing by it. For example, value 10
        /// with total 50 gives "20%".
        /// </summary>
        private static string Pct(double value, double total) =>
            ((total <= 0 ? 0 : value / total) * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Maps TextAlign to a flex justify value. Any value other than "center" or "right",
        /// including "left", aligns to the start.
        /// </summary>
        private static string Justify(string align) => align switch
        {
            "center" => "center",
            "right" => "flex-end",
            _ => "flex-start"
        };

        /// <summary>
        /// An empty FieldName means static text. Otherwise UseSampleData is checked before any
        /// product lookup.
        /// </summary>
        private string GetText(LabelElement el)
        {
            if (string.IsNullOrEmpty(el.FieldName))
                return el.StaticText ?? "";
            if (UseSampleData) return Sample(el.FieldName);
            return ProductField(el.FieldName);
        }

        private string GetPriceStr(LabelElement el)
        {
            if (string.IsNullOrEmpty(el.FieldName))
                return el.StaticText ?? "";
            if (UseSampleData)
                return "47,90 ₺";
            // Only the "SalePrice" field produces a real price. Any other field name on a price
            // element, or a missing Product, renders as an empty string.
            if (el.FieldName == "SalePrice" && Product != null)
                return FormatTry(Product.SalePrice);
            return "";
        }

        private string ProductField(string field)
        {
            if (Product == null)
                return "";

            // Unknown field names resolve to an empty string. "Date" is recognised only by Sample,
            // so with a real product it renders empty.
            return field switch
            {
                "Name" => Product.Name ?? "",
                "Description" => Product.Description ?? "",
                "Barcode" => Product.Barcode ?? "",
                "BarcodeText" => Product.Barcode ?? "",
                "Unit" => Product.Unit ?? "",
                "UnitPrice" => ProductPricing.FormatUnitPrice(
                    Product.SalePrice,
                    Product.NetQuantity,
                    Product.MeasureUnit),
                "VatRate" => $"%{Product.VatRate.ToString("0", CultureInfo.InvariantCulture)}",
                "Origin" => Product.Origin ?? "",
                "ProductCode" => Product.ProductCode ?? "",
                "PriceChangeDate" => ProductPricing.FormatPriceDate(Product.PriceChangedAt),
                "SalePrice" => FormatTry(Product.SalePrice),
                _ => ""
            };
        }

        private static string Sample(string field) => field switch
        {
            "Name" => "ÜRÜN ADI BURAYA",
            "Description" => "Ürün Açıklaması / Özellik",
            "Barcode" => "8691234567890",
            "BarcodeText" => "8691234567890",
            "UnitPrice" => "95,80 ₺/KG",
            "VatRate" => "%20",
            "Origin" => "Türkiye",
            "ProductCode" => "123456",
            "PriceChangeDate" => "01.01.2025",
            "Date" => "01.01.2025",
            "Unit" => "ADET",
            "SalePrice" => "47,90 ₺",
            _ => ""
        };

        /// <summary>
        /// Exposed publicly and delegates entirely to ProductPricing, so callers format prices the
        /// same way the preview does.
        /// </summary>
        public static string FormatTry(decimal value)
        {
            return ProductPricing.FormatTry(value);
        }

        /// <summary>
        /// Fitting runs in unzoomed points, and Zoom is applied last. Price elements are first
        /// scaled by digit count and then fitted, text elements are only fitted, and other types
        /// keep FontSize. The result is clamped to zero or above.
        /// </summary>
        private double TextPointSize(LabelElement el, string text)
        {
            var size = el.FontSize;
            if (el.Type == LabelElementType.Price)
                size = FitPrice(el, text, size * PriceScale(text));
            else if (el.Type == LabelElementType.Text)
                size = FitText(el, text, size);

            return Math.Max(0, size * (Zoom <= 0 ? 1 : Zoom));
        }

        private static double PriceScale(string price)
        {
            // Counts only digits before the first comma, so "1.234,50 ₺" counts 4 and scales by
            // 0.58, while "47,90 ₺" counts 2 and keeps scale 1.
            var liraDigits = price.Split(',')[0].Count(char.IsDigit);
            if (liraDigits >= 4)
                return 0.58;
            if (liraDigits >= 3)
                return 0.74;
            return 1;
        }

        private static double FitText(LabelElement el, string text, double size)
        {
            if (string.IsNullOrEmpty(text) || el.Width <= 1)
                return size;

            // The factor multiplies each character's estimated width. "Description" fields take
            // precedence, then font families containing "Black", then bold text.
            var factor = el.FieldName == "Description" ? 0.46 :
                (el.FontFamily?.Contains("Black") ?? false) ? 0.80 :
                el.IsBold ? 0.62 : 0.50;

            // Point size times 25.4/72 converts points to millimetres, so the estimate is compared
            // against el.Width in the same unit. For 20 bold characters at 12pt: 20 × 4.233 × 0.62
            // ≈ 52.5mm. A width of 40 then gives 12 × 40 / 52.5 ≈ 9.14pt.
            var estimatedMm = text.Length * (size * 25.4 / 72) * factor;
            return estimatedMm <= el.Width
                ? size
                : Math.Max(3.2, size * el.Width / estimatedMm);
        }

        private static double FitPrice(LabelElement el, string price, double scaledMain)
        {
            // An empty price, a width of 1 or less, or a non-positive starting size skips fitting
            // and returns the digit-scaled size unchanged.
            if (string.IsNullOrEmpty(price) || el.Width <= 1 || scaledMain <= 0)
                return scaledMain;

            var liraDigits = price.Split(',')[0].Count(char.IsDigit);
            liraDigits = Math.Max(1, liraDigits);
            // The fraction's share of the main size comes from the element's own sizes, with 0.55
            // used when FontSize is zero or below.
            var kurusScale = el.FontSize <= 0 ? 0.55 : el.FractionFontSize / el.FontSize;
            var mainMm = liraDigits * (scaledMain * 25.4 / 72) * 0.72;
            // The fraction is always estimated as five characters wide, whatever its actual text.
            var kurusMm = 5 * (scaledMain * kurusScale * 25.4 / 72) * 0.5;
            var estimatedMm = mainMm + kurusMm;
            // Only 96% of the width is treated as usable. For "1.234,50 ₺" at FontSize 40 with
            // FractionFontSize 20 and Width 30, scaledMain is 23.2, the estimate is about 23.57 +
            // 10.23 = 33.8mm against 28.8mm available, and the result is about 19.77pt. The floor
            // is 6pt.
            var availableMm = el.Width * 0.96;
            return estimatedMm <= availableMm
                ? scaledMain
                : Math.Max(6, scaledMain * availableMm / estimatedMm);
        }
    }
}
