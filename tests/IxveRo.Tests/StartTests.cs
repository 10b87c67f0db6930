namespace IxveRo.Tests;

[Collection("app")]
public class StartTests(AppHost app)
{
    [Fact]
    public async Task Start_serves_the_app_and_the_licence_gate_sends_a_new_device_to_activation()
    {
        var page = await app.OpenAsync("/products");
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        Assert.True(await page.Locator(".mud-appbar").IsVisibleAsync());
    }
}
