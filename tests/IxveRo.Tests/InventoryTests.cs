/*
 * Exercises the stock count page and the camera service behind it. The count test adds products by
 * barcode and by name search, types counted amounts and saves them only on confirmation, then
 * checks the stored stock and movement rows. The camera tests feed a generated barcode through a
 * fake video device, or push frames straight into BarcodeCameraService. The tests share the
 * products collection fixture, so each creates its own products.
 */
using IxveRo.Services.Shop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

[Collection("products")]
public class InventoryTests(ProductHost app)
{
    [Fact]
    public async Task A_count_of_two_products_sets_their_stock_once_it_is_confirmed()
    {
        var first = await app.ProductAsync("Sayım Çayı", "8692222222220", 5);
        var second = await app.ProductAsync("Sayım Şekeri", stock: 7);
        var page = await app.InsideAsync("/inventory");
        await Assertions.Expect(page.Locator("h1")).ToBeFocusedAsync(); // where the page puts the focus once it is shown
        var field = page.Locator(".cnt-barcode-field input");
        await field.FillAsync("8692222222220");
        await field.PressAsync("Enter");
        await page.Locator(".cnt-prod-name", new() { HasText = "Sayım Çayı" }).WaitForAsync();
        // A partial name finds the second product through the search dialog instead of the barcode
        // field.
        await field.FillAsync("ekeri");
        await page.ClickAsync(".cnt-btn-find");
        var picker = page.Locator(".mud-dialog", new() { HasText = "Sayıma Ürün Seç" });
        await picker.Locator("tbody tr", new() { HasText = "Sayım Şekeri" }).Locator("input[type=checkbox]").CheckAsync();
        await picker.GetByRole(AriaRole.Button, new() { Name = "Sayıma Ekle (1)" }).ClickAsync();
        var counted = page.Locator(".cnt-counted-input input");
        // Waiting for the second counted field makes sure both rows exist before typing into them
        // by position, in the order they were added.
        await counted.Nth(1).WaitForAsync();
        await counted.Nth(0).FillAsync("12");
        await counted.Nth(1).FillAsync("4");
        // Tab leaves the field so the last typed value is taken before saving.
        await counted.Nth(1).PressAsync("Tab");

        var box = page.Locator(".mud-dialog", new() { HasText = "Sayımı kaydet" });
        // The first pass cancels the confirmation and checks that stock is still 5 and 7; the
        // second pass confirms.
        foreach (var answer in new[] { "Vazgeç", "Evet, kaydet" })
        {
            await page.ClickAsync(".cnt-btn-save");
            await box.GetByRole(AriaRole.Button, new() { Name = answer }).ClickAsync();
            await box.WaitForAsync(new() { State = WaitForSelectorState.Detached });
            await using var db = app.Db();
            var stock = await db.Products.Where(p => p.Id == first.Id || p.Id == second.Id).OrderBy(p => p.Id).Select(p => p.StockQuantity).ToListAsync();
            if (answer == "Vazgeç") Assert.Equal([5m, 7m], stock);
        }
        // The counted rows go away once the save completes, so the database is read only after
        // that.
        await page.Locator(".cnt-prod-name").WaitForAsync(new() { State = WaitForSelectorState.Detached });
        await using var check = app.Db();
        Assert.Equal([12m, 4m], await check.Products.Where(p => p.Id == first.Id || p.Id == second.Id).OrderBy(p => p.Id).Select(p => p.StockQuantity).ToListAsync());
        var moves = await check.StockMovements.Where(m => m.ProductId == first.Id || m.ProductId == second.Id).OrderBy(m => m.ProductId).Select(m => new { m.StockBefore, m.StockAfter, m.Note }).ToListAsync();
        // Each product gets one movement from its old to its counted stock, 5 to 12 and 7 to 4,
        // both noted as a count; anonymous types compare by value, so the lists match field by
        // field.
        Assert.Equal([new { StockBefore = 5m, StockAfter = 12m, Note = (string?)"Sayım" }, new { StockBefore = 7m, StockAfter = 4m, Note = (string?)"Sayım" }], moves);
    }

    [Fact]
    public async Task A_barcode_shown_to_the_camera_reaches_the_count_page()
    {
        await app.ProductAsync("Kamera Ürünü", "8690000000029", 3);
        // Draws an EAN-13 image of the product's barcode at the video size, with a margin around
        // the bars.
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.EAN_13, Options = new() { Width = 640, Height = 480, Margin = 80 } }.Write("8690000000029");
        var video = Path.Combine(app.DataDir, "camera.y4m");
        await using (var file = File.Create(video))
        {
            // A single-frame 4:2:0 YUV4MPEG2 file: the luma plane takes the first byte of each
            // RGBA pixel, and the two chroma planes, a quarter of the luma size each, are filled
            // with 128 for no colour.
            file.Write("YUV4MPEG2 W640 H480 F10:1 Ip A1:1 C420jpeg\nFRAME\n"u8);
            for (var i = 0; i < 640 * 480; i++) file.WriteByte(pixels.Pixels[i * 4]);
            file.Write(Enumerable.Repeat((byte)128, 640 * 480 / 2).ToArray());
        }
        // A separate browser is launched with fake media flags, so the page's camera reads the
        // file instead of a real device.
        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Args = ["--no-sandbox", "--use-fake-ui-for-media-stream", "--use-fake-device-for-media-stream", "--use-file-for-fake-video-capture=" + video],
        });

        var page = await app.InsideAsync("/inventory", browser);
        await page.ClickAsync(".cnt-btn-cam");
        await page.Locator(".nx-webcam-hint", new() { HasText = "Okundu: 8690000000029" }).WaitForAsync();
        await page.Locator(".cnt-prod-name", new() { HasText = "Kamera Ürünü" }).WaitForAsync();
        await page.ClickAsync(".nx-webcam-close");
        // Cancelling the count leaves no counted products behind.
        await page.ClickAsync(".cnt-btn-danger:has-text('Sayımı İptal Et')");
        await page.Locator(".mud-dialog").GetByRole(AriaRole.Button, new() { Name = "İptal Et" }).ClickAsync();
        await page.Locator(".cnt-prod-name").WaitForAsync(new() { State = WaitForSelectorState.Detached });
    }

    [Fact]
    public async Task The_camera_reports_a_held_code_once_and_a_one_shot_read_goes_to_its_caller_only()
    {
        var camera = new BarcodeCameraService();
        var reads = new List<string>();
        camera.BarcodeRead += reads.Add;
        await camera.OpenAsync();
        // The repeated 111 reaches BarcodeRead once. The one-shot capture started afterwards takes
        // 333 for itself, keeps it out of BarcodeRead and closes the camera.
        foreach (var code in new[] { "111", "111", "222" }) camera.PushFrame(code);
        var capture = camera.CaptureOnceAsync(TimeSpan.FromSeconds(5));
        camera.PushFrame("333");
        Assert.Equal((true, "333", ""), await capture);
        Assert.Equal(["111", "222"], reads);
        Assert.False(camera.IsOpen);
    }
}
