/*
 * Checks scale-label barcodes from start to finish. The settings page saves a format and previews
 * a sample. The registered IScaleBarcodeService turns a label into a product, a quantity and
 * prices, and the sales screen sells a scanned label. Each test either saves an active format
 * first or passes one straight to ResolveProductAsync, so none depends on a format left behind by
 * an earlier test.
 */
using Microsoft.Extensions.DependencyInjection;
using IxveRo.Models;
using IxveRo.Services.Scale;

namespace IxveRo.Tests;

[Collection("labels")]
public class ScaleTests(LabelHost app)
{
    /// <summary>
    /// Resolved from the running program's own service provider each time it is used.
    /// </summary>
    IScaleBarcodeService Scale => app.App.Services.GetRequiredService<IScaleBarcodeService>();

    /// <summary>The page's default layout, 29 CCCCC VVVVV K.</summary>
    static ScaleBrandSetting Format(ScaleValueType type, decimal divisor) =>
        new() { BrandName = "CAS", ValueType = type, Divisor = divisor, IsActive = true };

    [Fact]
    public async Task Scale_format_is_saved_a_sample_parses_and_a_wrong_length_sample_is_refused()
    {
        var page = await app.OpenInsideAsync("/scale-settings");
        await page.Locator(".nx-barcode-svg-container svg").WaitForAsync(); // the saved format is loaded
        await page.GetByLabel("Terazi Markası").FillAsync("CAS");
        // Under the 29 CCCCC VVVVV K layout, this sample splits into 29, 01001, 01250 and the
        // check digit 5. Dividing 01250 by 1000 gives the 1,250 KG the preview must show.
        await page.GetByLabel("Örnek Barkod").FillAsync("2901001012505");
        await page.ClickAsync("button:has-text('Kaydet')");
        await page.Locator(".mud-snackbar", new() { HasText = "terazi ayarları kaydedildi" }).WaitForAsync();
        await page.ClickAsync("button:has-text('Ayrıştır')");
        await page.Locator(".nx-chip-success").WaitForAsync();
        var preview = await page.Locator(".nx-scale-preview").InnerTextAsync();
        Assert.Contains("DOMATES", preview);
        Assert.Contains("1,250 KG", preview);

        // This sample has twelve digits, one short of the thirteen the layout needs, so parsing
        // must fail with the length message.
        await page.GetByLabel("Örnek Barkod").FillAsync("290100101250");
        await page.ClickAsync("button:has-text('Ayrıştır')");
        await page.Locator(".nx-chip-danger").WaitForAsync();
        Assert.Contains("Barkod uzunluğu hatalı", await page.Locator(".nx-scale-preview").InnerTextAsync());
        // Only the earlier Kaydet saved a sample. The wrong one was parsed but never saved, so the
        // stored active setting keeps the thirteen-digit sample.
        Assert.Contains(await Scale.GetAllSettingsAsync(), s => s.IsActive && s.SampleBarcode == "2901001012505");
    }

    [Fact]
    public async Task Scale_label_resolves_to_the_weighed_product_and_its_weight_through_the_registered_service()
    {
        await Scale.SaveSettingAsync(Format(ScaleValueType.Weight, 1000m));
        var sale = await Scale.ResolveProductAsync("2901001012505");
        Assert.True(sale.Success, sale.ErrorMessage);
        // 1.250 kg at 39.90 per kg is 49.875, which appears here as the total 49.88, rounded to
        // two places.
        Assert.Equal(("Domates", 1.250m, 39.90m, 49.88m), (sale.Product!.Name, sale.Quantity, sale.UnitPrice, sale.TotalPrice));
    }

    [Fact]
    public async Task Scale_label_sells_the_weight_on_the_sales_screen()
    {
        await Scale.SaveSettingAsync(Format(ScaleValueType.Weight, 1000m));
        var page = await app.OpenInsideAsync("/sales");
        var search = page.Locator(".nx-topbar input").First;
        await search.FillAsync("2901001012505");
        await search.PressAsync("Enter");
        // The total 49,88 appears once the scanned label is in the sale, and the page must then
        // show the weight as 1,25 KG.
        await page.GetByText("₺49,88").First.WaitForAsync();
        Assert.Contains("1,25 KG", await page.Locator("body").InnerTextAsync());
    }

    /// <summary>
    /// The Amount row carries 04988, which divided by 100 is 49.88. At the unit price of 39.90 that
    /// gives back 1.250 kg, so both value types must produce the same sale.
    /// </summary>
    [Theory]
    [InlineData(ScaleValueType.Weight, 1000, "2901001012505")]
    [InlineData(ScaleValueType.Amount, 100, "2901001049884")]
    public async Task Each_value_type_gives_the_weight_and_the_amount(ScaleValueType type, int divisor, string barcode)
    {
        var sale = await Scale.ResolveProductAsync(barcode, Format(type, divisor));
        Assert.Equal((1.250m, 49.88m), (sale.Quantity, sale.TotalPrice));
    }

    /// <summary>
    /// Each row changes one part of the good label: the last digit (the check digit), the leading
    /// 28, the unknown code 09999, and code 02002, whose product is refused as not sold by weight.
    /// </summary>
    [Theory]
    [InlineData("2901001012506", "kontrol hanesi hatalı")]
    [InlineData("2801001012508", "başlangıcı uyuşmuyor")]
    [InlineData("2909999012507", "Ürün bulunamadı")]
    [InlineData("2902002012501", "tartılı ürün değil")]
    public async Task Wrong_scale_labels_are_refused(string barcode, string reason)
    {
        var sale = await Scale.ResolveProductAsync(barcode, Format(ScaleValueType.Weight, 1000m));
        Assert.False(sale.Success);
        Assert.Contains(reason, sale.ErrorMessage);
    }
}
