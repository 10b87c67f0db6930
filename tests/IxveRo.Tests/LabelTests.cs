/*
 * Checks the label pages end to end: picking products, previewing them and printing labels to PDF
 * with readable barcodes, saving a template in the studio, and the check digit rules that decide
 * which barcodes are drawn. LabelHost starts the program with the template folder redirected into
 * the data folder and a template saved beforehand. It then builds a second host from MauiProgram
 * on the same data folder to seed products through its registered services. Printed barcodes are
 * read back from screenshots with ZXing, so a test passes only if the drawn bars decode.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;
using IxveRo.Data;
using IxveRo.Models;
using ZXing;

namespace IxveRo.Tests;

/// <summary>
/// The program with its label template folder (XDG_DATA_HOME) inside the data folder, one template saved
/// before the start, a cashier signed in, and products seeded through the services as MauiProgram
/// registers them, on the program's own SQLite file.
/// </summary>
public class LabelHost : AppHost, IAsyncLifetime
{
    public Microsoft.Maui.Hosting.MauiApp App { get; private set; } = null!;

    protected override Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
        => Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object> { ["CurrentUserFullName"] = "Test Kasiyer" });

    async Task IAsyncLifetime.InitializeAsync()
    {
        // XDG_DATA_HOME is changed only around the program's start and restored in finally, so the
        // rest of the test process keeps its own value.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        try
        {
            // The first built-in template, renamed and given its own id, is written to the
            // template file before the start, so the program has a saved template to list.
            var before = LabelTemplateStore.GetBuiltInTemplates()[0];
            before.Id = "saved-before";
            before.Name = "Önceki Şablon";
            await File.WriteAllTextAsync(Path.Combine(DataDir, "pelvaza_label_templates.json"), JsonSerializer.Serialize(new[] { before }));
            await InitializeAsync();
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }

        var dataDir = Environment.GetEnvironmentVariable("PELVAZA_DATA_DIR");
        // PELVAZA_DATA_DIR points MauiProgram's services at the same data folder, so the products
        // seeded here land in the SQLite file the running program reads.
        Environment.SetEnvironmentVariable("PELVAZA_DATA_DIR", DataDir);
        try
        {
            App = MauiProgram.CreateMauiApp();
            // The database is set up before a scope is taken, so the context finds its tables.
            await App.Services.GetRequiredService<IDatabaseInitializationService>().EnsureInitializedAsync();
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PelvaZaDbContext>();
            // Two products have barcodes and two have only product codes, one of them sold by
            // weight in kilograms.
            db.Products.AddRange(
                new Product { Name = "Beyaz Peynir", Barcode = "8690504001232", SalePrice = 189.90m },
                new Product { Name = "Çay 500 g", Barcode = "96385074", SalePrice = 74.50m },
                new Product { Name = "Domates", ProductCode = "1001", Unit = "KG", IsWeighted = true, SalePrice = 39.90m },
                new Product { Name = "Ekmek", ProductCode = "2002", SalePrice = 10m });
            await db.SaveChangesAsync();
        }
        finally { Environment.SetEnvironmentVariable("PELVAZA_DATA_DIR", dataDir); }
    }

    /// <summary>Lands on the licence gate as the start does, then goes inside the app to the path.</summary>
    public async Task<IPage> OpenInsideAsync(string path)
    {
        // Renders at three times the pixel density, so screenshots of the barcodes have finer bars
        // to decode.
        var page = await Browser.NewPageAsync(new() { ViewportSize = new() { Width = 1600, Height = 900 }, DeviceScaleFactor = 3 });
        await page.GotoAsync(BaseUrl + "/activate");
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.WaitForSelectorAsync("#app .mud-layout, #app main", new() { Timeout = 30000 });
        // The layout re-creates the page when its splash goes, so go inside only after that.
        await page.Locator(".nx-splash-stage").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", path);
        await page.WaitForURLAsync("**" + path);
        return page;
    }

    public override async Task DisposeAsync()
    {
        if (App is not null) await App.DisposeAsync();
        await base.DisposeAsync();
    }
}

[CollectionDefinition("labels")]
public sealed class LabelCollection : ICollectionFixture<LabelHost>;

[Collection("labels")]
public class LabelTests(LabelHost app)
{
    [Fact]
    public async Task Labels_for_two_products_are_previewed_and_printed_to_pdf_with_prices_and_barcodes()
    {
        var page = await app.OpenInsideAsync("/labels");
        await page.ClickAsync("button:has-text('Listeden Ürün Seç')");
        foreach (var name in new[] { "Beyaz Peynir", "Çay 500 g" })
            await page.Locator(".mud-dialog tr", new() { HasText = name }).Locator("input[type=checkbox]").CheckAsync();
        await page.ClickAsync("button:has-text('SEÇİLENLERİ EKLE')");
        // Waiting for the second visible label makes sure both selected products were added before
        // counting.
        await page.Locator(".print-label:visible").Nth(1).WaitForAsync();
        Assert.Equal(2, await page.Locator(".print-label:visible").CountAsync());

        // The page asks the browser to print; the PDF is then made from the same print view.
        await page.EvaluateAsync("window.print = () => window.printAsked = true");
        await page.ClickAsync(".page-heading button:has-text('A4 Yazdır / PDF')");
        await page.ClickAsync(".mud-dialog button:has-text('Yazdır')");
        // Waits until the stubbed print is called, which shows the dialog's print button went
        // through.
        await page.WaitForFunctionAsync("window.printAsked");
        await page.EmulateMediaAsync(new() { Media = Media.Print });
        // Latin1 maps each byte to one character, so the binary PDF can be searched as a string.
        var pdf = Encoding.Latin1.GetString(await page.PdfAsync(new() { PreferCSSPageSize = true, PrintBackground = true }));
        Assert.StartsWith("%PDF", pdf);
        // The media box pins the page size and orientation that the print view's CSS asks for.
        Assert.Contains("/MediaBox [0 0 841.91998 594.95996]", pdf);

        var labels = page.Locator("#print-area .print-label");
        Assert.Equal(2, await labels.CountAsync());
        // Line breaks are removed because the price may be split across lines in the label's text.
        Assert.Contains("189,90 ₺", (await labels.Nth(0).InnerTextAsync()).Replace("\n", ""));
        Assert.Contains("74,50 ₺", (await labels.Nth(1).InnerTextAsync()).Replace("\n", ""));
        Assert.Equal("8690504001232", await ReadBarcodeAsync(page, labels.Nth(0).Locator("svg")));
        Assert.Equal("96385074", await ReadBarcodeAsync(page, labels.Nth(1).Locator("svg")));
    }

    [Fact]
    public async Task Template_changed_and_saved_in_the_studio_is_offered_by_the_label_page()
    {
        var page = await app.OpenInsideAsync("/label-studio");
        await page.GetByLabel("Şablon Adı").FillAsync("Stüdyo Şablonu");
        await page.GetByLabel("Yazı Rengi").FillAsync("#0000ff");
        await page.GetByLabel("X (mm)").FillAsync("12");
        await page.Keyboard.PressAsync("Tab");
        // The preview element's inline position changes once the new X value is applied after Tab,
        // so this wait shows the studio took it.
        await page.Locator(".label-studio-preview .nexalabel-sheet > div[style*='left: 15%; top: 3.947%']").WaitForAsync();
        await page.ClickAsync("button:has-text('Kaydet')");
        await page.Locator(".mud-snackbar", new() { HasText = "kaydedildi" }).WaitForAsync();

        await page.EvaluateAsync("Blazor.navigateTo('/labels')");
        await page.ClickAsync("[aria-label='Şablon Seç']");
        await page.Locator(".mud-popover-open .mud-list-item").First.WaitForAsync();
        var offered = await page.Locator(".mud-popover-open .mud-list-item").AllInnerTextsAsync();
        // The template list offers exactly the template saved before the start and the new one, in
        // that order.
        Assert.Equal(new[] { "Önceki Şablon", "Stüdyo Şablonu" }, offered);
    }

    [Theory]
    [InlineData("8690504001232", true, false)]
    [InlineData("8690504001233", false, false)]
    [InlineData("96385074", false, true)]
    [InlineData("96385075", false, false)]
    [InlineData("869050400123", false, false)]
    public void Check_digits_decide_which_barcodes_are_drawn(string code, bool ean13, bool ean8)
    {
        // Each valid code passes only the check for its own length, a changed last digit fails
        // both checks, and a 12-digit code passes neither; TryEncode succeeds exactly when one
        // check passes.
        Assert.Equal(ean13, Ean13Check.IsValid(code));
        Assert.Equal(ean8, Ean8Check.IsValid(code));
        Assert.Equal(ean13 || ean8, GtinSymbols.TryEncode(code, out _, out _, out _));
    }

    /// <summary>Reads the barcode from the print view's pixels, as a scanner would.</summary>
    static async Task<string?> ReadBarcodeAsync(IPage page, ILocator svg)
    {
        // The SVG's screenshot goes to the browser as base64 PNG; the browser draws it with 20
        // white pixels on each side and returns the RGBA bytes with the canvas size.
        var png = Convert.ToBase64String(await svg.ScreenshotAsync());
        var r = await page.EvaluateAsync<JsonElement>(@"async png => {
            const img = new Image(); img.src = 'data:image/png;base64,' + png; await img.decode();
            const c = document.createElement('canvas'); c.width = img.width + 40; c.height = img.height;
            const g = c.getContext('2d'); g.fillStyle = '#fff'; g.fillRect(0, 0, c.width, c.height); g.drawImage(img, 20, 0);
            const d = g.getImageData(0, 0, c.width, c.height).data; let s = '';
            for (let i = 0; i < d.length; i += 8192) s += String.fromCharCode(...d.subarray(i, i + 8192));
            return [btoa(s), c.width, c.height]; }", png);
        // The bytes come back base64-encoded, built in 8192-byte slices so each
        // String.fromCharCode call stays within argument limits. ZXing then decodes with
        // TryHarder, and null means no barcode was found.
        var source = new RGBLuminanceSource(Convert.FromBase64String(r[0].GetString()!), r[1].GetInt32(), r[2].GetInt32(), RGBLuminanceSource.BitmapFormat.RGBA32);
        return new BarcodeReaderGeneric { Options = { TryHarder = true } }.Decode(source)?.Text;
    }
}
