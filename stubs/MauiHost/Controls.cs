// Stand-in for MAUI Controls, MAUI hosting and the WinUI application on a machine without MAUI: the app, its window,
// its page and the few views that MainPage.xaml holds. Nothing is drawn here; the BlazorWebView serves the app to a browser.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IApplication;

    public interface IActivationState
    {
        IServiceProvider Services { get; }
    }

    public interface IPlatformApplication
    {
        static IPlatformApplication? Current { get; set; }
        IServiceProvider Services { get; }
        IApplication Application { get; }
    }

    /// <summary>What the Windows head's application does at launch: build the MAUI app, open its window, show its page.</summary>
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        sealed record ActivationState(IServiceProvider Services) : IActivationState;

        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        protected override void OnLaunched()
        {
            IPlatformApplication.Current = this;
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            var app = (Controls.Application)Application;
            var window = app.OpenWindow(new ActivationState(Services));
            var webView = window.Page is null ? null : Element.Descendants(window.Page).OfType<Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView>().FirstOrDefault()
                ?? throw new InvalidOperationException("The window's page holds no BlazorWebView.");
            mauiApp.Run(webView);
        }
    }
}

namespace Microsoft.UI.Xaml
{
    public class ApplicationInitializationCallbackParams;

    /// <summary>The WinUI application: Start creates it and launches it, as the generated Main does.</summary>
    public abstract class Application
    {
        public static Application? Current { get; private set; }

        protected Application() => Current = this;

        public static void Start(Action<ApplicationInitializationCallbackParams> callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            // No UI thread or message loop starts here, unlike WinUI. The callback and OnLaunched
            // run on the calling thread, and for MauiWinUIApplication, OnLaunched returns only
            // once the web host has shut down.
            Current?.OnLaunched();
        }

        protected virtual void OnLaunched() { }
    }
}

namespace Microsoft.Maui.Hosting
{
    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    /// <summary>Builds the app on ASP.NET Core's builder, so that the very service collection the app fills serves it.</summary>
    public sealed class MauiAppBuilder
    {
        sealed class FontCollection : IFontCollection
        {
            /// <summary>
            /// Both arguments are ignored and no font is registered. MAUI registers the font file
            /// under the alias.
            /// </summary>
            public IFontCollection AddFont(string filename, string? alias = null) => this;
        }

        internal WebApplicationBuilder Web { get; }

        internal MauiAppBuilder(string applicationName)
        {
            Web = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = applicationName,
                ContentRootPath = AppContext.BaseDirectory,
            });
            // The app's wwwroot and its packages' _content, from the build's static web assets manifest.
            Web.WebHost.UseStaticWebAssets();
            // PELVAZA_HOST_PORT sets the port on 127.0.0.1; 0 picks a free one.
            var port = Web.Configuration["PELVAZA_HOST_PORT"] is { Length: > 0 } p ? p : "5180";
            Web.WebHost.UseUrls($"http://127.0.0.1:{port}");
            // A MAUI app logs to no console: here only the web host's own warnings are shown.
            Web.Logging.ClearProviders();
            Web.Logging.AddConsole().AddFilter((category, level) => level >= LogLevel.Warning && category?.StartsWith("Microsoft.AspNetCore") == true);
        }

        public IServiceCollection Services => Web.Services;
        public ILoggingBuilder Logging => Web.Logging;
        public ConfigurationManager Configuration => Web.Configuration;

        public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configure)
        {
            configure(new FontCollection());
            return this;
        }

        public MauiApp Build() => new(Web.Build());
    }

    public sealed class MauiApp : IDisposable, IAsyncDisposable
    {
        readonly WebApplication _web;

        internal MauiApp(WebApplication web) => _web = web;

        public IServiceProvider Services => _web.Services;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MauiAppBuilder CreateBuilder() => new(System.Reflection.Assembly.GetCallingAssembly().GetName().Name!);

        /// <summary>Serves the web view's host page and root components, starts the hosted services, and runs until the app quits.</summary>
        internal void Run(Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView webView)
        {
            Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebViewServer.Map(_web, webView);
            _web.Start();
            Console.WriteLine($"IxveRo: {string.Join(" ", _web.Urls)}");
            webView.RaiseInitialized();
            Controls.Application.Stopping = _web.StopAsync;
            _web.WaitForShutdown();
        }

        public void Dispose() => ((IDisposable)_web).Dispose();
        public ValueTask DisposeAsync() => _web.DisposeAsync();
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : Application
        {
            builder.Services.AddSingleton<TApp>();
            builder.Services.AddSingleton<IApplication>(sp => sp.GetRequiredService<TApp>());
            return builder;
        }
    }
}

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcherTimer
    {
        TimeSpan Interval { get; set; }
        bool IsRepeating { get; set; }
        bool IsRunning { get; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }

    public interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
        bool DispatchDelayed(TimeSpan delay, Action action);
        IDispatcherTimer CreateTimer();
    }

    /// <summary>Runs work on the thread pool; its timer is a thread-pool timer.</summary>
    public sealed class Dispatcher : IDispatcher
    {
        sealed class Timer : IDispatcherTimer
        {
            System.Threading.Timer? _timer;
            public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer is not null;
            public event EventHandler? Tick;

            public void Start()
            {
                Stop();
                _timer = new System.Threading.Timer(_ =>
                {
                    if (!IsRepeating) Stop();
                    Tick?.Invoke(this, EventArgs.Empty);
                }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                Interlocked.Exchange(ref _timer, null)?.Dispose();
            }
        }

        /// <summary>
        /// Every call returns a new Dispatcher, on any thread. MAUI gives null on a thread that has
        /// no dispatcher.
        /// </summary>
        public static IDispatcher? GetForCurrentThread() => new Dispatcher();
        /// <summary>
        /// This is always false, even off any UI thread. MAUI reports true there.
        /// </summary>
        public bool IsDispatchRequired => false;
        /// <summary>
        /// Actions are queued to the thread pool, so successive ones may run at the same time and
        /// out of order. MAUI runs them one at a time, in order, on the UI thread.
        /// </summary>
        public bool Dispatch(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => new Timer();
    }
}

namespace Microsoft.Maui.Controls
{
    public enum AppTheme { Unspecified, Light, Dark }

    public class AppThemeChangedEventArgs(AppTheme appTheme) : EventArgs
    {
        public AppTheme RequestedTheme { get; } = appTheme;
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public abstract class Element
    {
        public Element? Parent { get; internal set; }
        internal Dictionary<string, object> Names { get; } = new();

        internal virtual IEnumerable<Element> LogicalChildren => [];

        internal static IEnumerable<Element> Descendants(Element root)
        {
            foreach (var child in root.LogicalChildren)
            {
                yield return child;
                foreach (var d in Descendants(child)) yield return d;
            }
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => element.Names.TryGetValue(name, out var v) ? (T)v : default!;
    }

    public abstract class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public string? BackgroundColor { get; set; }
    }

    public abstract class View : VisualElement
    {
        public string? HorizontalOptions { get; set; }
        public string? VerticalOptions { get; set; }
        public string? Margin { get; set; }
    }

    [ContentProperty(nameof(Children))]
    public class Grid : View
    {
        public IList<View> Children { get; } = new ObservableCollection<View>();
        internal override IEnumerable<Element> LogicalChildren => Children;
    }

    public class Button : View
    {
        public string? Text { get; set; }
        public event EventHandler? Clicked;
        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public abstract class Page : VisualElement
    {
        public string? Title { get; set; }
        protected virtual bool OnBackButtonPressed() => false;
        public bool SendBackButtonPressed() => OnBackButtonPressed();
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        public View? Content { get; set; }
        internal override IEnumerable<Element> LogicalChildren => Content is null ? [] : [Content];
    }

    public class Window
    {
        public Window() { }
        public Window(Page page) => Page = page;
        public Page? Page { get; set; }
        public string? Title { get; set; }
        /// <summary>
        /// Width, Height and the minimum sizes are only stored in this stub. MAUI on Windows
        /// applies them to the native window.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public double MinimumWidth { get; set; }
        public double MinimumHeight { get; set; }
        public event EventHandler? Destroying;
        internal void SendDestroying() => Destroying?.Invoke(this, EventArgs.Empty);
    }

    public class ResourceDictionary : Dictionary<string, object>;

    public class Application : Element, IApplication
    {
        readonly List<Window> _windows = new();

        internal static Func<CancellationToken, Task>? Stopping { get; set; }

        public Application() => Current = this;

        public static Application? Current { get; set; }
        public IReadOnlyList<Window> Windows => _windows;
        public ResourceDictionary Resources { get; set; } = new();
        public IDispatcher Dispatcher { get; } = new Dispatching.Dispatcher();
        /// <summary>
        /// This is always Light, and setting UserAppTheme changes nothing. MAUI reports the user's
        /// chosen theme when one is set, and the platform's theme otherwise.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppTheme UserAppTheme { get; set; }
        public event EventHandler<AppThemeChangedEventArgs>? RequestedThemeChanged;

        [Obsolete("MainPage stands for the first window's page.")]
        public Page? MainPage
        {
            get => _windows.Count > 0 ? _windows[0].Page : null;
            // With no window open, a page set here is dropped, and the default CreateWindow always
            // throws. When CreateWindow is not overridden, MAUI keeps a page set before launch and
            // opens the first window on it.
            set { if (_windows.Count > 0) _windows[0].Page = value; }
        }

        protected virtual Window CreateWindow(IActivationState? activationState) => throw new NotImplementedException();
        protected virtual void OnStart() { }
        /// <summary>
        /// OnSleep and OnResume are never called in this stub. MAUI calls them when the app goes to
        /// the background and when it comes back.
        /// </summary>
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        internal Window OpenWindow(IActivationState state)
        {
            var window = CreateWindow(state);
            _windows.Add(window);
            OnStart();
            return window;
        }

        /// <summary>Closes the window and stops the host.</summary>
        public void Quit()
        {
            foreach (var w in _windows) w.SendDestroying();
            Stopping?.Invoke(CancellationToken.None);
        }

        internal void SendThemeChanged(AppTheme theme) => RequestedThemeChanged?.Invoke(this, new(theme));
    }
}
