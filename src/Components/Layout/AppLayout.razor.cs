/*
 * Hosts the app's root layout: it cascades itself to descendants, renders the MudBlazor providers
 * and a theme-classed wrapper, and holds the page body back behind a splash screen until start-up
 * finishes. OnInitializedAsync reads the saved theme mode and subscribes to OS theme and
 * navigation events. It then runs StartupAsync (database preparation, update check, optional
 * blocking update prompt), followed by the license gate, which may redirect to the activation or
 * expiry page. The _booting and _splashFading flags, flipped in that order, decide what
 * BuildRenderTree draws; once boot ends, the top bar, drawer, overlays and an error-bounded body
 * appear. UpdateTheme recomputes the theme from CurrentThemeMode and the clock, and Dispose
 * removes both event subscriptions.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxveRo.Components.Pages;
using IxveRo.Components.Pages.SalesComponents;
using IxveRo.Components.Shared;

namespace IxveRo.Components.Layout
{
    public class AppLayout : LayoutComponentBase, IDisposable
    {
        private bool _drawerOpen = false;
        /// <summary>
        /// Captured by reference from the ErrorBoundary around the body; it stays null until the
        /// post-boot tree has rendered once, which Retry tolerates through the null-conditional
        /// call.
        /// </summary>
        private ErrorBoundary? _errorBoundary;

        [Inject]
        private Services.Activation.ILicenseService LicenseService { get; set; } = null!;

        [Inject]
        private NavigationManager NavManager { get; set; } = null!;

        [Inject]
        private Data.IDatabaseInitializationService DbInit { get; set; } = null!;

        [Inject]
        private Services.Updates.IAppUpdateService UpdateService { get; set; } = null!;

        // Açılış: veritabanı hazırlanırken splash, ardından açılış güncelleme kontrolü, sonra lisans kapısının ekranı.
        private bool _booting = true;
        /// <summary>
        /// True for one 400 ms window after boot, so the splash renders with IsFading while the
        /// body is already drawn beneath it.
        /// </summary>
        private bool _splashFading;
        /// <summary>
        /// Non-null only while StartupAsync waits on the start-up update prompt; the prompt's
        /// OnContinue completes _startupUpdateClosed, which releases that wait.
        /// </summary>
        private Services.Updates.UpdateCheckResult? _startupUpdate;
        private TaskCompletionSource? _startupUpdateClosed;

        // Tema durumu için değişkenler
        private MudThemeProvider? _themeProvider;
        private bool _isDarkMode = false;
        private MudTheme _currentTheme = new MudTheme();
        /// <summary>
        /// Guards the one-time start-up sequence in OnInitializedAsync; it is set before the first
        /// await, so this instance does not enter the sequence again.
        /// </summary>
        private bool _licenseGateChecked;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Cascading this instance lets descendants reach CurrentThemeMode and SetThemeMode.
            builder.OpenComponent<CascadingValue<AppLayout>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudThemeProvider>(3);
                content.AddComponentParameter(4, "Theme", _currentTheme);
                content.AddComponentParameter(5, "IsDarkMode", _isDarkMode);
                content.AddComponentReferenceCapture(6, value => _themeProvider = (MudThemeProvider)value);
                content.CloseComponent();

                content.OpenElement(8, "div");
                // The melvotro-theme-light or melvotro-theme-dark class on this wrapper is what
                // theme-scoped CSS, such as AssistStatusStrip's pill colours, selects on.
                content.AddAttribute(9, "class", (_isDarkMode ? "melvotro-theme-dark" : "melvotro-theme-light") + " nx-app");

                content.OpenComponent<MudDialogProvider>(10);
                content.CloseComponent();
                content.OpenComponent<MudSnackbarProvider>(12);
                content.CloseComponent();
                content.OpenComponent<MudPopoverProvider>(14);
                content.CloseComponent();

                // Its own region keeps the start-up frames' sequence numbers ahead of the body's, so the body is not rebuilt when they go.
                content.OpenRegion(15);
                if (_startupUpdate != null)
                {
                    content.OpenComponent<AppUpdatePrompt>(0);
                    content.AddComponentParameter(1, "StartupGate", true);
                    content.AddComponentParameter(2, "PrefetchedResult", _startupUpdate);
                    // TrySetResult rather than SetResult, so a second OnContinue after the wait
                    // has been released does nothing instead of throwing.
                    content.AddComponentParameter(3, "OnContinue", EventCallback.Factory.Create(this, () => _startupUpdateClosed?.TrySetResult()));
                    content.CloseComponent();
                }
                if (_booting || _splashFading)
                {
                    content.OpenComponent<MelvotroSplashScreen>(4);
                    content.AddComponentParameter(5, "IsFading", _splashFading);
                    content.CloseComponent();
                }
                content.CloseRegion();
                // While booting, only the providers and the start-up region are drawn; closing the
                // wrapper div before the early return keeps the tree balanced, and Body is not
                // rendered until the license gate has run.
                if (_booting)
                {
                    content.CloseElement();
                    return;
                }

                content.OpenElement(16, "div");
                content.AddAttribute(17, "class", "nx-sales-chrome");
                content.OpenComponent<SalesTopBar>(18);
                content.AddComponentParameter(19, "OnMenuClick", EventCallback.Factory.Create(this, ToggleDrawer));
                content.CloseComponent();
                content.OpenComponent<MelvotroDrawer>(21);
                content.AddComponentParameter(22, "Open", _drawerOpen);
                // Two-way binding: the drawer reports its own open state back into _drawerOpen,
                // for instance when it closes itself.
                content.AddComponentParameter(23, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { _drawerOpen = value; }));
                content.CloseComponent();
                content.CloseElement();

                // A second AppUpdatePrompt, flagged ResumeOnly rather than StartupGate, stays
                // mounted alongside the body once boot ends.
                content.OpenComponent<AppUpdatePrompt>(25);
                content.AddComponentParameter(26, "ResumeOnly", true);
                content.CloseComponent();
                content.OpenComponent<OfflineBootNoticeOverlay>(28);
                content.CloseComponent();
                content.OpenComponent<AppExitStatusHost>(30);
                content.CloseComponent();

                content.OpenElement(34, "div");
                content.AddAttribute(35, "class", "app-body");
                content.OpenComponent<ErrorBoundary>(36);
                content.AddComponentParameter(37, "ChildContent", (RenderFragment)(body =>
                {
                    body.AddContent(38, Body);
                    // The overlay sits inside the boundary, so an exception from it also switches
                    // the body to the error screen.
                    body.OpenComponent<BarcodeCameraOverlay>(40);
                    body.CloseComponent();
                }));
                // ErrorContent shows the exception message and a retry button wired to Retry,
                // which asks the captured boundary to recover and render ChildContent again.
                content.AddComponentParameter(41, "ErrorContent", (RenderFragment<Exception>)(ex => error =>
                {
                    error.OpenElement(42, "div");
                    error.AddAttribute(43, "class", "nx-boot nx-fail");
                    error.AddMarkupContent(44, "<div class=\"nx-boot-name\">PelvaZa</div>");
                    error.AddMarkupContent(45, "<p class=\"nx-boot-text\">Bu ekran açılırken bir sorun oluştu.</p>");
                    error.OpenElement(46, "p");
                    error.AddAttribute(47, "class", "nx-boot-detail");
                    error.AddContent(48, ex.Message);
                    error.CloseElement();
                    error.OpenElement(50, "button");
                    error.AddAttribute(51, "type", "button");
                    error.AddAttribute(52, "class", "nx-fail-retry");
                    error.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
                    error.AddContent(54, "Yeniden dene");
                    error.CloseElement();
                    error.CloseElement();
                }));
                content.AddComponentReferenceCapture(55, value => _errorBoundary = (ErrorBoundary)value);
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void Retry() => _errorBoundary?.Recover();

        private void ToggleDrawer()
        {
            // Measures from the tap to the moment the new drawer state is applied; the elapsed
            // milliseconds go to SalesPerf.MarkMenuOpen.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The target state is fixed at tap time, so the deferred update applies the toggle
            // that was requested even if a render happens in between.
            var next = !_drawerOpen;

            _ = InvokeAsync(async () =>
            {
                // Ekran hemen otursun, bir-iki frame sonra drawer slide başlasın.
                await Task.Yield();
                _drawerOpen = next;
                Services.SalesPerf.MarkMenuOpen(sw.ElapsedMilliseconds);
                StateHasChanged();
            });
        }

        /// <summary>
        /// Holds "Auto", "Dark" or any other saved string; UpdateTheme treats every value other
        /// than "Auto" and "Dark" as light.
        /// </summary>
        public string CurrentThemeMode { get; private set; } = "Auto";

        protected override async Task OnInitializedAsync()
        {
            // Read from the ThemeMode preference that SetThemeMode writes, defaulting to "Auto"
            // when nothing has been saved.
            CurrentThemeMode = Microsoft.Maui.Storage.Preferences.Default.Get("ThemeMode", "Auto");

            if (Microsoft.Maui.Controls.Application.Current != null)
            {
                Microsoft.Maui.Controls.Application.Current.RequestedThemeChanged += OnMauiThemeChanged;
            }
            
            NavManager.LocationChanged += OnLocationChanged;
            UpdateTheme();

            if (!_licenseGateChecked)
            {
                _licenseGateChecked = true;
                // StartupAsync returns only after the database step, the update check and, if
                // shown, the start-up update prompt have finished, so the license gate below never
                // runs under that prompt.
                await StartupAsync();
                try
                {
                    // A pending purchase is resumed before the gate is resolved, so the gate sees
                    // the license state after that step; redirects use replace: true so back
                    // navigation does not return to the pre-gate page.
                    await Services.Payment.PayTrPurchaseResumeService.TryResumeAsync(LicenseService);
                    var gate = await LicenseService.ResolveStartupUiGateAsync();
                    if (gate.Route == Services.Activation.LicenseStartupRoute.Activation)
                        NavManager.NavigateTo("/activate", forceLoad: false, replace: true);
                    else if (gate.Route == Services.Activation.LicenseStartupRoute.LicenseExpired)
                        NavManager.NavigateTo("/license-expired", forceLoad: false, replace: true);
                }
                catch
                {
                    // Lisans özeti hatası boot'u kilitlemez.
                }
                // Boot ends here: clearing _booting and raising _splashFading in the same render
                // draws the body with the fading splash over it; after 400 ms the flag is cleared,
                // and the render that follows OnInitializedAsync completing removes the splash.
                _booting = false;
                _splashFading = true;
                StateHasChanged();
                await Task.Delay(400);
                _splashFading = false;
            }
        }

        /// <summary>
        /// Yeni açılış: splash veritabanı hazırlanana dek kalır; açılış kontrolü yeni sürüm bulursa kartı tam ekran
        /// gösterilir ve kapanana (Daha Sonra) dek beklenir.
        /// </summary>
        private async Task StartupAsync()
        {
            Services.Updates.AppUpdateSession.NotifyNewLaunch();
            // A failed database preparation is swallowed, so the update check and license gate
            // still run.
            try { await DbInit.EnsureInitializedAsync(); } catch { }
            var update = await UpdateService.CheckForUpdateAsync();
            Services.Updates.AppUpdateSession.MarkStartupCheckFinished();
            // Aynı anda tek güncelleme kartı açık olabilir; başka bir kart açıksa beklemeden devam edilir.
            if (!update.HasUpdate || Services.Updates.AppUpdateSession.PromptVisible)
                return;
            // The completion source is created before the prompt is rendered, so an OnContinue
            // from that prompt always finds it.
            _startupUpdateClosed = new TaskCompletionSource();
            _startupUpdate = update;
            StateHasChanged();
            await _startupUpdateClosed.Task;
            // The prompt leaves the tree at the next render, which happens after the license gate
            // in OnInitializedAsync.
            _startupUpdate = null;
        }

        private void OnMauiThemeChanged(object? sender, Microsoft.Maui.Controls.AppThemeChangedEventArgs e)
        {
            // Only Auto mode reacts. The OS theme value itself is ignored and the mode is
            // re-derived from the clock, and InvokeAsync routes the re-render through the
            // component's dispatcher.
            if (CurrentThemeMode == "Auto")
            {
                UpdateTheme();
                InvokeAsync(StateHasChanged);
            }
        }

        private void UpdateTheme()
        {
            if (CurrentThemeMode == "Auto")
            {
                // Auto is dark from 19:00 through 06:59 local time: hour 6 or 19 gives dark, hour
                // 7 or 18 gives light. It is re-evaluated only on init, on OS theme changes and in
                // SetThemeMode, not as the clock passes those hours.
                int hour = DateTime.Now.Hour;
                _isDarkMode = (hour >= 19 || hour < 7);
            }
            else
            {
                _isDarkMode = CurrentThemeMode == "Dark";
            }
        }

        public async Task SetThemeMode(string mode)
        {
            CurrentThemeMode = mode;
            // Stored under the same ThemeMode key read at init, so the choice survives restarts;
            // UpdateTheme and the re-render apply it immediately.
            Microsoft.Maui.Storage.Preferences.Default.Set("ThemeMode", mode);
            UpdateTheme();
            StateHasChanged();
        }

        private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            // Sayfa değiştiğinde, drawer açık kalmasın.
            if (_drawerOpen)
            {
                // Re-renders only when the drawer was actually open, so ordinary navigation costs
                // no extra render.
                _drawerOpen = false;
                _ = InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            NavManager.LocationChanged -= OnLocationChanged;
            // Mirrors the guarded subscription in OnInitializedAsync.
            if (Microsoft.Maui.Controls.Application.Current != null)
            {
                Microsoft.Maui.Controls.Application.Current.RequestedThemeChanged -= OnMauiThemeChanged;
            }
        }
    }
}
