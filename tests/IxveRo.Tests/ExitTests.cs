/*
 * Starts the program with a cart file left from an earlier session and checks that leaving through
 * the menu first warns about the unfinished sale, then stops the server. ExitHost writes that file
 * before the program starts, so the warning depends on the program reading it at its start.
 */
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program on a data folder that holds a cart the last session left pending.</summary>
public sealed class ExitHost : AppHost
{
    protected override async Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
    {
        // The first of four carts holds one line and is active, so a pending sale exists when the
        // menu's exit runs.
        await File.WriteAllTextAsync(Path.Combine(DataDir, "cart_state.json"),
            """{"Carts":[[{"ProductId":1,"Name":"Ekmek","Quantity":1,"UnitPrice":10}],[],[],[]],"ActiveCartIndex":0}""");
        return new Dictionary<string, object>();
    }
}

[CollectionDefinition("exit")]
public sealed class ExitCollection : ICollectionFixture<ExitHost>;

[Collection("exit")]
public class ExitTests(ExitHost app)
{
    [Fact]
    public async Task Leaving_with_a_pending_cart_asks_first_and_ends_the_program()
    {
        var page = await app.OpenAsync("/activate");
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", "/sales");
        await page.GetByText("Kasiyer Girişi").WaitForAsync();
        await page.ClickAsync("[aria-label='Menü']");
        await page.Locator(".mud-drawer--open").WaitForAsync();
        await page.GetByText("Çıkış", new() { Exact = true }).ClickAsync();
        await page.GetByText("Sepetlerinizde tamamlanmamış satış bulunuyor.").WaitForAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Evet, Çıkış Yap" }).ClickAsync();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // Polls until a request fails to connect, which means the server is gone. A timeout counts
        // as still running, and after 60 tries 500 ms apart the test fails.
        for (var tries = 0; ; tries++)
        {
            try { await http.GetAsync(app.BaseUrl); }
            catch (HttpRequestException) { break; }
            catch (TaskCanceledException) { }
            Assert.True(tries < 60, "the program still serves");
            await Task.Delay(500);
        }
    }
}
