/*
 * Smoke tests for the shell: the licence gate redirects a first route to /activate, and every
 * drawer link must render without either error marker.
 */
namespace IxveRo.Tests;

[Collection("app")]
public class StartTests(AppHost app)
{
    [Fact]
    public async Task Start_serves_the_shell_on_the_route_the_licence_gate_picks()
    {
        var page = await app.OpenAsync("/products");
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        Assert.True(await page.Locator(".nx-topbar").IsVisibleAsync());
    }

    [Fact]
    public async Task Drawer_opens_each_page_without_the_error_panel()
    {
        var page = await app.OpenAsync("/activate");
        await page.ClickAsync("[aria-label='Menü']");
        // Reads the raw href attributes and feeds them to Blazor.navigateTo, so each page opens
        // inside the same session.
        var hrefs = await page.Locator(".mud-drawer a[href]").EvaluateAllAsync<string[]>("links => links.map(a => a.getAttribute('href'))");
        Assert.NotEmpty(hrefs);
        foreach (var href in hrefs)
        {
            await page.EvaluateAsync("href => Blazor.navigateTo(href)", href);
            // A fixed 1.5 s pause gives each page time to render or fail before both error markers
            // are checked.
            await page.WaitForTimeoutAsync(1500);
            Assert.False(await page.Locator(".nx-fail").IsVisibleAsync(), $"{href} shows the error boundary");
            Assert.False(await page.Locator("#blazor-error-ui").IsVisibleAsync(), $"{href} shows the error panel");
        }
    }
}
