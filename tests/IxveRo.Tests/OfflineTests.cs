/*
 * Runs the built program and Chromium inside a new network namespace that has only loopback up,
 * then lets a test add live interfaces to it. OfflineHost runs every namespace step through `ip`,
 * reads the program's address from its output, and gives tests that address and a Playwright
 * browser. The one test checks that the no-connection notice appears, then waits for it to go once
 * interfaces come up.
 */
using System.Diagnostics;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>
/// The program started in a network namespace of its own with only loopback up (no network at the start), with the
/// browser in the same namespace (Playwright drives it over a pipe). AppHost starts both in the machine's network, so
/// this fixture starts them itself (needs root for `ip netns`).
/// </summary>
public sealed class OfflineHost : IAsyncLifetime
{
    /// <summary>
    /// Eight hex characters of a new Guid keep namespace names apart between runs.
    /// </summary>
    readonly string _ns = "pelvaza-" + Guid.NewGuid().ToString("N")[..8];
    readonly string _dataDir = Directory.CreateTempSubdirectory("pelvaza-test-").FullName;
    Process? _process;
    IPlaywright? _playwright;
    public string BaseUrl { get; private set; } = "";
    public IBrowser Browser { get; private set; } = null!;

    /// <summary>
    /// Any non-zero exit of `ip` becomes an exception, so a failed namespace step stops the
    /// fixture.
    /// </summary>
    void Ip(string args)
    {
        using var ip = Process.Start("ip", args);
        ip.WaitForExit();
        if (ip.ExitCode != 0) throw new InvalidOperationException("ip " + args + " failed");
    }

    /// <summary>The network returns: an interface other than loopback comes up in the namespace.</summary>
    public void NetworkReturns()
    {
        // Makes a veth pair inside the namespace and brings both ends up. The names are fixed, so
        // a second call on one host makes `ip` fail.
        Ip($"-n {_ns} link add v0 type veth peer name v1");
        Ip($"-n {_ns} link set v0 up");
        Ip($"-n {_ns} link set v1 up");
    }

    public async Task InitializeAsync()
    {
        Ip($"netns add {_ns}");
        Ip($"-n {_ns} link set lo up");
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "IxveRo.csproj"))) dir = dir.Parent!;
        // Uses Release when the test output path contains /Release/, and Debug otherwise.
        var dll = Path.Combine(dir.FullName, "src", "bin", AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net10.0", "IxveRo.dll");
        var start = new ProcessStartInfo("ip", $"netns exec {_ns} dotnet \"{dll}\"") { RedirectStandardOutput = true, WorkingDirectory = _dataDir };
        start.Environment["PELVAZA_DATA_DIR"] = _dataDir;
        start.Environment["PELVAZA_HOST_PORT"] = "0";
        _process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (BaseUrl.Length == 0)
        {
            // Waits at most 60 s in all. A null line means the program closed its output, having
            // exited before it printed its address.
            var line = await _process.StandardOutput.ReadLineAsync(timeout.Token) ?? throw new InvalidOperationException("The program ended before it served.");
            if (line.StartsWith("IxveRo: ")) BaseUrl = line["IxveRo: ".Length..].Trim();
        }
        // Keeps draining the output so the program never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();

        var chromium = Path.Combine(_dataDir, "chromium.sh");
        // Playwright launches the executable directly, so this script re-runs Chromium under `ip
        // netns exec` with Playwright's arguments. That puts the browser where the program's
        // loopback address is reachable.
        await File.WriteAllTextAsync(chromium, $"#!/bin/sh\nexec ip netns exec {_ns} /usr/bin/chromium \"$@\"\n");
        File.SetUnixFileMode(chromium, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        _playwright = await Playwright.CreateAsync();
        Browser = await _playwright.Chromium.LaunchAsync(new() { ExecutablePath = chromium, Args = ["--no-sandbox", "--disable-gpu"] });
    }

    public async Task DisposeAsync()
    {
        if (Browser is not null) await Browser.DisposeAsync();
        _playwright?.Dispose();
        // The started process is `ip netns exec` with dotnet beneath it, hence the whole tree.
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        Ip($"netns del {_ns}");
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }
}

[CollectionDefinition("offline")]
public sealed class OfflineCollection : ICollectionFixture<OfflineHost>;

[Collection("offline")]
public class OfflineTests(OfflineHost app)
{
    [Fact]
    public async Task No_network_at_the_start_shows_the_notice_until_the_network_returns()
    {
        var page = await app.Browser.NewPageAsync();
        await page.GotoAsync(app.BaseUrl + "/activate");
        var notice = page.Locator(".offline-boot-card");
        await notice.WaitForAsync(new() { Timeout = 30000 });
        Assert.Contains("İnternet Bağlantısı Yok", await notice.InnerTextAsync());
        app.NetworkReturns();
        await notice.WaitForAsync(new() { State = WaitForSelectorState.Detached, Timeout = 15000 });
    }
}
