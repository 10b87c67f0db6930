/*
 * Provides a simpler layout with the same theme handling as AppLayout but no start-up splash,
 * drawer or error boundary. It cascades itself, renders the MudBlazor providers, and places Body
 * inside MudLayout and MudMainContent with zero padding, followed by the offline-boot and
 * exit-status hosts. OnInitialized reads the shared ThemeMode preference and subscribes to OS
 * theme changes. UpdateTheme turns the mode and the current hour into _isDarkMode, which
 * BuildRenderTree applies to both MudThemeProvider and the wrapper's theme class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using IxveRo.Components.Shared;

namespace IxveRo.Components.Layout
{
    public class MainLayout : LayoutComponentBase
    {
            private MudThemeProvider? _themeProvider;
            private bool _isDarkMode = false;
            private MudTheme _currentTheme = new MudTheme();

            protected override void BuildRenderTree(RenderTreeBuilder builder)
            {
                // Cascading this instance gives pages under this layout access to CurrentThemeMode
                // and SetThemeMode.
                builder.OpenComponent<CascadingValue<MainLayout>>(0);
                builder.AddComponentParameter(1, "Value", this);
                builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudThemeProvider>(3);
                    content.AddComponentParameter(4, "Theme", _currentTheme);
                    content.AddComponentParameter(5, "IsDarkMode", _isDarkMode);
                    content.AddComponentReferenceCapture(6, value => _themeProvider = (MudThemeProvider)value);
                    content.CloseComponent();

                    content.OpenComponent<MudDialogProvider>(8);
                    content.CloseComponent();
                    content.OpenComponent<MudSnackbarProvider>(10);
                    content.CloseComponent();
                    content.OpenComponent<MudPopoverProvider>(12);
                    content.CloseComponent();

                    content.OpenElement(14, "div");
                    // Unlike AppLayout's wrapper, this one carries only the theme class, which
                    // theme-scoped CSS uses as its ancestor selector.
                    content.AddAttribute(15, "class", _isDarkMode ? "melvotro-theme-dark" : "melvotro-theme-light");
                    content.OpenComponent<MudLayout>(16);
                    content.AddComponentParameter(17, "ChildContent", (RenderFragment)(layout =>
                    {
                        layout.OpenComponent<MudMainContent>(18);
                        layout.AddComponentParameter(19, "Class", "pa-0");
                        layout.AddComponentParameter(20, "ChildContent", (RenderFragment)(main =>
                        {
                            main.AddContent(21, Body);
                        }));
                        layout.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.OpenComponent<OfflineBootNoticeOverlay>(23);
                    content.CloseComponent();
                    content.OpenComponent<AppExitStatusHost>(25);
                    content.CloseComponent();
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }

            public string CurrentThemeMode { get; private set; } = "Auto";

            protected override void OnInitialized()
            {
                // Shares the ThemeMode key with AppLayout, so a mode saved from either layout is
                // picked up by the other when it next initializes.
                CurrentThemeMode = Microsoft.Maui.Storage.Preferences.Default.Get("ThemeMode", "Auto");

                if (Microsoft.Maui.Controls.Application.Current != null)
                {
                    Microsoft.Maui.Controls.Application.Current.RequestedThemeChanged += OnMauiThemeChanged;
                }

            UpdateTheme();
        }

        private void OnMauiThemeChanged(object? sender, Microsoft.Maui.Controls.AppThemeChangedEventArgs e)
        {
            // Only Auto mode follows OS theme events, and it does so by re-reading the clock
            // rather than the OS value.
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
                int hour = DateTime.Now.Hour;
                // Dark from 19:00 to 06:59: hour 22 gives dark and hour 12 gives light; any mode
                // other than Auto or Dark is light.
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
            // Saved before UpdateTheme, so the persisted mode and the displayed mode agree.
            Microsoft.Maui.Storage.Preferences.Default.Set("ThemeMode", mode);
            UpdateTheme();
            StateHasChanged();
        }

    }
}
