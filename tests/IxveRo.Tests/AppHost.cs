using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

// The program's settings live in process-wide state (its data folder, the stand-ins' ports): collections run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveRo.Tests;

/// <summary>
/// Starts the program as its start does (IxveRo.WinUI.Program.Main) on a fresh data folder and a free port,
/// and opens it in headless Chromium.
/// </summary>
public class AppHost : IAsyncLifetime
{
    Process? _process;
    IPlaywright? _playwright;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("pelvaza-test-").FullName;
    public string BaseUrl { get; private set; } = "";
    public IBrowser Browser { get; private set; } = null!;

    static string AppDll()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "src", "IxveRo.csproj"))) dir = dir.Parent;
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        return Path.Combine(dir!.FullName, "src", "bin", config, "net10.0", "IxveRo.dll");
    }

    /// <summary>Preferences the program finds at its start (settings that point it at a stand-in).</summary>
    protected virtual Task<IReadOnlyDictionary<string, object>> PreferencesAsync()
        => Task.FromResult<IReadOnlyDictionary<string, object>>(new Dictionary<string, object>());

    public async Task InitializeAsync()
    {
        var prefs = await PreferencesAsync();
        if (prefs.Count > 0)
            await File.WriteAllTextAsync(Path.Combine(DataDir, "preferences.json"), System.Text.Json.JsonSerializer.Serialize(prefs));
        var start = new ProcessStartInfo("dotnet", $"\"{AppDll()}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = DataDir,
        };
        start.Environment["PELVAZA_DATA_DIR"] = DataDir;
        start.Environment["PELVAZA_HOST_PORT"] = "0";
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (BaseUrl.Length == 0)
        {
            var line = await _process.StandardOutput.ReadLineAsync(timeout.Token) ?? throw new InvalidOperationException("The program ended before it served.");
            var m = Regex.Match(line, @"^IxveRo: (http://127\.0\.0\.1:\d+)");
            if (m.Success) BaseUrl = m.Groups[1].Value;
        }
        _ = _process.StandardOutput.ReadToEndAsync();
        // The database is prepared without being awaited at the start; its last step stamps the schema in the preferences.
        var prefsFile = Path.Combine(DataDir, "preferences.json");
        while (!File.Exists(prefsFile) || !(await File.ReadAllTextAsync(prefsFile, timeout.Token)).Contains("melvotro.db.schemaStamp"))
            await Task.Delay(100, timeout.Token);

        _playwright = await Playwright.CreateAsync();
        Browser = await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"],
        });
    }

    /// <summary>A new page, opened at the given path, once Blazor has rendered into it.</summary>
    public async Task<IPage> OpenAsync(string path = "/")
    {
        var page = await Browser.NewPageAsync(new() { ViewportSize = new() { Width = 1280, Height = 800 } });
        await page.GotoAsync(BaseUrl + path);
        await page.WaitForSelectorAsync("#app .melvotro-theme-light, #app .melvotro-theme-dark", new() { Timeout = 30000 });
        await page.WaitForSelectorAsync(".nx-premium-splash-screen", new() { State = WaitForSelectorState.Detached, Timeout = 30000 });
        return page;
    }

    /// <summary>Waits for a dialog to take the focus, as it does once it is shown: keys typed before that may go astray.</summary>
    public static Task DialogReadyAsync(ILocator dialog) => Assertions.Expect(dialog.Locator(":focus")).ToHaveCountAsync(1);

    public virtual async Task DisposeAsync()
    {
        if (Browser is not null) await Browser.DisposeAsync();
        _playwright?.Dispose();
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppHost>;
