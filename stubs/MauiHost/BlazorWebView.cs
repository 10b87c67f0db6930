// Stand-in for MAUI's BlazorWebView and the WinUI WebView2 it wraps: instead of an embedded browser, the host page and
// its root components are served with ASP.NET Core (Blazor Server, interactive) on 127.0.0.1, and any browser shows them.
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public Microsoft.UI.Xaml.Controls.WebView2 WebView { get; internal set; } = null!;
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        /// <summary>
        /// StartPath is never read in this stub, so the page opens at whatever address the browser
        /// asks for. MAUI's BlazorWebView navigates to StartPath when it first loads.
        /// </summary>
        public string StartPath { get; set; } = "/";
        public ObservableCollection<RootComponent> RootComponents { get; } = new();
        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
        /// <summary>As in MAUI 10: every request of the page passes here first; a handler may answer it.</summary>
        public event EventHandler<WebViewWebResourceRequestedEventArgs>? WebResourceRequested;

        internal void RaiseWebResourceRequested(WebViewWebResourceRequestedEventArgs e) => WebResourceRequested?.Invoke(this, e);

        /// <summary>
        /// Each raise hands out a new WebView2 whose CoreWebView2 stays null. In MAUI on Windows,
        /// the event arguments carry the control's own WebView2 with its CoreWebView2 already set
        /// up.
        /// </summary>
        internal void RaiseInitialized()
            => BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = new Microsoft.UI.Xaml.Controls.WebView2() });
    }

    public interface IMauiBlazorWebViewBuilder
    {
        IServiceCollection Services { get; }
    }

    /// <summary>Maps the web view's host page, its root components, the Blazor hub and the static files onto the app's web host.</summary>
    internal static class BlazorWebViewServer
    {
        const string HostScript = """
            <script src="_framework/blazor.server.js" autostart="false"></script>
            <script>
              window.mauiHost = {
                open: url => { window.open(url, '_blank'); },
                pickFile: accept => new Promise(resolve => {
                  const input = document.createElement('input');
                  input.type = 'file';
                  if (accept) input.accept = accept;
                  input.addEventListener('cancel', () => resolve(null));
                  input.addEventListener('change', async () => {
                    const file = input.files[0];
                    if (!file) { resolve(null); return; }
                    const r = await fetch('_host/upload?name=' + encodeURIComponent(file.name), { method: 'POST', body: file });
                    resolve(r.ok ? await r.text() : null);
                  });
                  input.click();
                })
              };
              Blazor.start().then(() => {
            %ROOTS%
              });
            </script>
            """;

        internal static readonly List<(Type Type, string Id)> Registered = new();

        internal static void Map(WebApplication web, BlazorWebView view)
        {
            var roots = new List<string>();
            foreach (var rc in view.RootComponents)
            {
                if (rc.ComponentType is null || string.IsNullOrEmpty(rc.Selector)) continue;
                var id = "root" + Registered.Count;
                Registered.Add((rc.ComponentType, id));
                // RootComponent.Parameters is never read here, and every root is added with an
                // empty parameter object. MAUI passes a root component's Parameters to the
                // component.
                roots.Add($"    Blazor.rootComponents.add(document.querySelector('{rc.Selector}'), '{id}', {{}});");
            }

            var hostPath = (view.HostPage ?? "wwwroot/index.html").Replace('\\', '/');
            if (hostPath.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase)) hostPath = hostPath["wwwroot/".Length..];
            var env = web.Services.GetRequiredService<IWebHostEnvironment>();
            string HostPage()
            {
                var file = env.WebRootFileProvider.GetFileInfo(hostPath);
                using var reader = new StreamReader(file.CreateReadStream());
                var html = reader.ReadToEnd();
                var script = HostScript.Replace("%ROOTS%", string.Join("\n", roots));
                var tag = System.Text.RegularExpressions.Regex.Match(html, "<script[^>]*_framework/blazor\\.webview\\.js[^>]*>\\s*</script>");
                return tag.Success ? html.Replace(tag.Value, script) : html.Replace("</body>", script + "\n</body>");
            }

            web.Use(async (ctx, next) =>
            {
                var e = new WebViewWebResourceRequestedEventArgs(new Uri(Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(ctx.Request)), ctx.Request.Method);
                view.RaiseWebResourceRequested(e);
                if (!e.Handled) { await next(); return; }
                ctx.Response.StatusCode = e.Response.Code;
                if (e.Response.ContentType is not null) ctx.Response.ContentType = e.Response.ContentType;
                if (e.Response.Content is { } body) await using (body) await body.CopyToAsync(ctx.Response.Body);
            });
            web.UseStaticFiles();
            web.UseRouting();
            web.MapBlazorHub();
            web.MapGet("/_framework/blazor.server.js", () => Results.Stream(
                typeof(BlazorWebViewServer).Assembly.GetManifestResourceStream("blazor.server.js")!, "text/javascript"));
            web.MapPost("/_host/upload", async (HttpContext ctx, string name) =>
            {
                var dir = Path.Combine(FileSystem.CacheDirectory, "picked", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, Path.GetFileName(name));
                await using (var file = File.Create(path)) await ctx.Request.Body.CopyToAsync(file);
                return Results.Text(path);
            });
            web.MapGet("/_host/file/{token}/{name}", (string token) =>
                Microsoft.Maui.BrowserBridge.Served.TryGetValue(token, out var f) && File.Exists(f.Path)
                    ? Results.File(f.Path, f.ContentType, enableRangeProcessing: true)
                    : Results.NotFound());
            web.MapFallback(() => Results.Content(HostPage(), "text/html; charset=utf-8"));
        }
    }
}

namespace Microsoft.Maui.Controls
{
    public class WebViewWebResourceRequestedEventArgs(Uri uri, string method) : EventArgs
    {
        public Uri Uri { get; } = uri;
        public string Method { get; } = method;
        public bool Handled { get; set; }
        internal (int Code, string? ContentType, Stream? Content) Response;

        public void SetResponse(int code, string reason, string? contentType, Stream? content) => Response = (code, contentType, content);
    }
}

namespace Microsoft.Maui
{
    /// <summary>Reaches the browser of the circuit opened last: Launcher, Share and FilePicker work through it.</summary>
    public static class BrowserBridge
    {
        internal static readonly ConcurrentDictionary<string, (string Path, string ContentType)> Served = new();
        internal static IJSRuntime? _js;

        /// <summary>A URL under which the host serves the file.</summary>
        public static string ServeFile(string path, string? contentType)
        {
            var token = Guid.NewGuid().ToString("N");
            Served[token] = (path, contentType ?? "application/octet-stream");
            return $"_host/file/{token}/{Uri.EscapeDataString(Path.GetFileName(path))}";
        }

        public static async Task<bool> OpenAsync(string url)
        {
            if (_js is null) return false;
            try { await _js.InvokeVoidAsync("mauiHost.open", url); return true; }
            catch (Exception e) when (e is JSException or JSDisconnectedException or InvalidOperationException) { return false; }
        }

        public static async Task<FileResult?> PickFileAsync(PickOptions? options)
        {
            if (_js is null) return null;
            var accept = options?.FileTypes is { } types ? string.Join(",", types.Value) : null;
            var path = await _js.InvokeAsync<string?>("mauiHost.pickFile", TimeSpan.FromMinutes(10), accept);
            return string.IsNullOrEmpty(path) ? null : new FileResult(path);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Microsoft.AspNetCore.Components.WebView.Maui;

    public static class BlazorWebViewServiceCollectionExtensions
    {
        sealed record Builder(IServiceCollection Services) : IMauiBlazorWebViewBuilder;

        public static IMauiBlazorWebViewBuilder AddMauiBlazorWebView(this IServiceCollection services)
        {
            // A web view passes messages of any size; camera frames reach a few MB.
            services.AddServerSideBlazor().AddHubOptions(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);
            // A circuit whose root components the page adds gets no circuit handlers: its JS runtime is caught as it is made.
            var js = services.Last(d => d.ServiceType == typeof(IJSRuntime)).ImplementationType!;
            services.AddScoped(sp => Microsoft.Maui.BrowserBridge._js = (IJSRuntime)ActivatorUtilities.CreateInstance(sp, js));
            services.AddOptions<CircuitOptions>().Configure(o =>
            {
                foreach (var (type, id) in BlazorWebViewServer.Registered) o.RootComponents.RegisterForJavaScript(type, id);
            });
            // As BlazorWebView does: [SupplyParameterFromQuery] values come from the address.
            Microsoft.AspNetCore.Components.SupplyParameterFromQueryProviderServiceCollectionExtensions.AddSupplyValueFromQueryProvider(services);
            return new Builder(services);
        }

        public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services)
        {
            // In MAUI this turns on the web view's browser developer tools. In this stub it only
            // turns on detailed circuit errors, which send server exception details to the
            // browser.
            services.AddOptions<CircuitOptions>().Configure(o => o.DetailedErrors = true);
            return services;
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public class CoreWebView2InitializedEventArgs : EventArgs;

    /// <summary>Only exists: the browser that shows the app is not embedded.</summary>
    public class WebView2
    {
        public Microsoft.Web.WebView2.Core.CoreWebView2? CoreWebView2 { get; internal set; }
        /// <summary>
        /// This event is never raised and CoreWebView2 is never set. In WinUI the event fires once
        /// the control's CoreWebView2 has been created.
        /// </summary>
        public event TypedEventHandler<WebView2, CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; init; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>Only exists: the browser that shows the app asks for permissions itself.</summary>
    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    }
}

namespace BarcodeScanning
{
    /// <summary>The native camera-scanning plug-in has nothing to set up here: the web camera path reads barcodes.</summary>
    public static class Methods
    {
        public static Microsoft.Maui.Hosting.MauiAppBuilder UseBarcodeScanning(this Microsoft.Maui.Hosting.MauiAppBuilder builder) => builder;
    }
}
