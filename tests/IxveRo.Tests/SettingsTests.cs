/*
 * Checks that a theme choice survives a restart. The first host's settings page writes
 * preferences.json in its data folder, and a second host started on that file's text must open in
 * the dark theme.
 */
using System.Text.Json;

namespace IxveRo.Tests;

[CollectionDefinition("settings")]
public sealed class SettingsCollection : ICollectionFixture<AppHost>;

[Collection("settings")]
public class SettingsTests(AppHost app)
{
    /// <summary>The program started again on the preferences another run saved.</summary>
    sealed class Restarted(string preferences) : AppHost
    {
        /// <summary>
        /// Returns the saved JSON as a dictionary with one JsonElement value per top-level key,
        /// replacing the preferences the base host would supply.
        /// </summary>
        protected override Task<IReadOnlyDictionary<string, object>> PreferencesAsync() =>
            Task.FromResult<IReadOnlyDictionary<string, object>>(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(preferences)!
                .ToDictionary(p => p.Key, p => (object)p.Value));
    }

    [Fact]
    public async Task The_theme_switched_to_Dark_stays_Dark_after_a_restart()
    {
        var page = await app.OpenAsync("/activate");
        await page.EvaluateAsync("p => Blazor.navigateTo(p)", "/settings");
        // From a light screen first: Otomatik is dark at night, and then only the switch shows that the choice was taken.
        await page.GetByLabel("Açık", new() { Exact = true }).CheckAsync();
        await page.Locator(".melvotro-theme-light").WaitForAsync();
        await page.GetByLabel("Koyu").CheckAsync();
        await page.Locator(".melvotro-theme-dark").WaitForAsync();
        await page.GotoAsync("about:blank");
        // The file's raw text is checked for the Dark value and then handed whole to the restarted
        // host.
        var saved = await File.ReadAllTextAsync(Path.Combine(app.DataDir, "preferences.json"));
        Assert.Contains("\"ThemeMode\":\"Dark\"", saved);

        var restarted = new Restarted(saved);
        try
        {
            // The finally block disposes the second host even when the assertion fails.
            await restarted.InitializeAsync();
            var again = await restarted.OpenAsync("/activate");
            // Exactly one dark-theme element must be present on the first page the restarted
            // program serves.
            Assert.Equal(1, await again.Locator(".melvotro-theme-dark").CountAsync());
        }
        finally { await restarted.DisposeAsync(); }
    }
}
