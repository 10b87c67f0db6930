/*
 * Draws an EAN-13 or EAN-8 barcode as SVG, with one rect per dark module and the digits printed
 * under the bars. OnParametersSet gives Value to GtinSymbols.TryEncode, which supplies the module
 * pattern, the digit string and the kind, and BuildRenderTree reads only these three. A value that
 * can't be encoded clears them, leaving an empty white container.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using IxveRo.Models;

namespace IxveRo.Components.Shared;

// Saf SVG olarak çizilir — normal EAN etiketi görünümü
public class Ean13Barcode : ComponentBase
{
    private const string FontFamily = "Arial, Helvetica, sans-serif";

    [Parameter] public string Value { get; set; } = string.Empty;

    private string Kind { get; set; } = "";
    private string Digits { get; set; } = "";
    /// <summary>
    /// One flag per module, true for dark; the guard ranges below follow the standard 95-module
    /// EAN-13 and 67-module EAN-8 layouts.
    /// </summary>
    private bool[] Bars { get; set; } = Array.Empty<bool>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "width: 100%; height: 100%; display: flex; flex-direction: column; align-items: center; justify-content: flex-end; background-color: white; position: relative;");

        if (Kind == "ean13")
        {
            builder.OpenElement(2, "svg");
            // The 95 modules are drawn at x 10 to 105, which leaves 10 units on each side, the
            // left side holding the first digit.
            builder.AddAttribute(3, "viewBox", "0 0 115 100");
            builder.AddAttribute(4, "preserveAspectRatio", "none");
            builder.AddAttribute(5, "style", "width: 100%; height: 100%; display: block;");

            for (var i = 0; i < Bars.Length; i++)
            {
                if (!Bars[i])
                    continue;
                // kılavuz çubuklar (başlangıç, orta, bitiş) daha uzun
                double height = i < 3 || (i > 45 && i < 50) || i > 91 ? 100 : 85;
                AddBar(builder, i + 10, height);
            }

            for (var i = 0; i < 13; i++)
            {
                // Each digit is centred over its 7 modules. Digit 1 covers modules 3 to 9, which
                // is x 13 to 20, centre 16.5. Digit 7 starts at module 50, which is x 60, centre
                // 63.5. Digit 0 sits alone in the left margin.
                double x = i == 0 ? 5 : i <= 6 ? 16.5 + 7 * (i - 1) : 63.5 + 7 * (i - 7);
                AddDigit(builder, x, "14", Digits.Substring(i, 1));
            }

            builder.CloseElement();
        }
        else if (Kind == "ean8")
        {
            builder.OpenElement(10, "svg");
            // The 67 modules occupy x 7 to 74, with 7 units of margin on each side.
            builder.AddAttribute(11, "viewBox", "0 0 81 100");
            builder.AddAttribute(12, "preserveAspectRatio", "none");
            builder.AddAttribute(13, "style", "width: 100%; height: 100%; display: block;");

            for (var i = 0; i < Bars.Length; i++)
            {
                if (!Bars[i])
                    continue;
                double height = i < 3 || (i >= 31 && i <= 35) || i >= 64 ? 100 : 84;
                AddBar(builder, i + 7, height);
            }

            for (var i = 0; i < 8; i++)
            {
                // Digit 0 covers modules 3 to 9, which is x 10 to 17, centre 13.5; digit 4 starts
                // at module 36, which is x 43, centre 46.5.
                double x = i <= 3 ? 13.5 + 7 * i : 46.5 + 7 * (i - 4);
                AddDigit(builder, x, "13", Digits.Substring(i, 1));
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static void AddBar(RenderTreeBuilder builder, int x, double height)
    {
        builder.OpenElement(20, "rect");
        // One viewBox unit equals one module, and preserveAspectRatio none stretches the drawing
        // to fill the container.
        builder.AddAttribute(21, "x", x);
        builder.AddAttribute(22, "y", "0");
        builder.AddAttribute(23, "width", "1");
        builder.AddAttribute(24, "height", height);
        builder.AddAttribute(25, "fill", "black");
        builder.CloseElement();
    }

    private static void AddDigit(RenderTreeBuilder builder, double x, string fontSize, string digit)
    {
        builder.OpenElement(30, "text");
        // Invariant culture keeps 16.5 written with a dot in cultures whose decimal separator is a
        // comma.
        builder.AddAttribute(31, "x", x.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(32, "y", "98");
        builder.AddAttribute(33, "font-family", FontFamily);
        builder.AddAttribute(34, "font-size", fontSize);
        builder.AddAttribute(35, "text-anchor", "middle");
        builder.AddAttribute(36, "fill", "black");
        builder.AddContent(37, digit);
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // On failure all three are reset, so the bars of an earlier valid value don't remain.
        if (!GtinSymbols.TryEncode(Value, out var bars, out var digits, out var kind))
        {
            Kind = ""; Digits = ""; Bars = Array.Empty<bool>();
            return;
        }
        Kind = kind; Digits = digits; Bars = bars;
    }
}
