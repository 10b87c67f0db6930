/*
 * Starts the MAUI application with one window that hosts MainPage. Each time the app resumes, it
 * looks up a CloudSyncCoordinator in the dependency-injection container and requests an immediate
 * sync. The window sets its title, an initial 1280 by 800 size and a 360 by 400 minimum.
 */
using Microsoft.Extensions.DependencyInjection;

namespace IxveRo
{
    /// <summary>
    /// Represents the entry point of the application.
    /// </summary>
    public partial class App : global::Microsoft.Maui.Controls.Application
    {
        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnResume()
        {
            base.OnResume();
            try
            {
                // Current can be null before the platform application is set up, and then resume
                // ends here without a sync.
                global::Microsoft.Maui.IPlatformApplication? platformApp = global::Microsoft.Maui.IPlatformApplication.Current;
                if (platformApp is null)
                {
                    return;
                }

                // GetService returns null when no coordinator is registered, so the
                // null-conditional call then skips the sync.
                global::IxveRo.Services.Cloud.CloudSyncCoordinator? cloudSync = platformApp.Services.GetService<global::IxveRo.Services.Cloud.CloudSyncCoordinator>();
                cloudSync?.RequestSyncNow();
            }
            catch
            {
                // cloud sync must not block app resume
            }
        }

        protected override global::Microsoft.Maui.Controls.Window? CreateWindow(
            global::Microsoft.Maui.IActivationState? activationState)
        {
            var window = new global::Microsoft.Maui.Controls.Window(new global::IxveRo.MainPage())
            {
                Title = "IxveRo",
                Width = 1280,
                Height = 800,
                MinimumWidth = 360,
                MinimumHeight = 400,
            };

            window.Destroying += async (_, _) =>
            {
            };

            return window;
        }
    }
}
