/*
 * Hosts the Blazor web view and connects it to the native platform. Matching image requests are
 * answered with local streams, and the underlying WebView2 grants camera and microphone access.
 * The constructor exposes the page through a static Current property. The camera overlay closes
 * either through a registered barcode camera service or by hiding its host directly. Opening a
 * camera for barcodes returns a fixed message instead of scanning.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;

namespace IxveRo
{
    /// <summary>
    /// The MainPage of the application. This is the main page of the application.
    /// </summary>
    public partial class MainPage : global::Microsoft.Maui.Controls.ContentPage
    {
        public static MainPage? Current { get; private set; }

        public event System.Action<string>? BarcodeDetected;

        public MainPage()
        {
            // Each construction overwrites Current, so it refers to the most recently created
            // page.
            Current = this;
            this.InitializeComponent();
            // Product images under /_melvotro_img/ are answered from the app data folder.
            blazorWebView.WebResourceRequested += (_, e) =>
            {
                // When no stored image matches, the request stays unhandled and goes on to default
                // processing.
                if (global::IxveRo.Services.ProductImageStore.TryOpenServeStream(e.Uri.ToString(), out var stream, out var mime))
                {
                    e.Handled = true;
                    e.SetResponse(200, "OK", mime, stream);
                }
            };
            blazorWebView.BlazorWebViewInitialized += (_, e) =>
            {
                // CoreWebView2 may not exist yet when the Blazor view reports initialization. In
                // that case, configuration waits for CoreWebView2Initialized.
                if (e.WebView is Microsoft.UI.Xaml.Controls.WebView2 wv)
                {
                    if (wv.CoreWebView2 is { } core)
                    {
                        ConfigureWebView2(core);
                    }
                    else
                    {
                        wv.CoreWebView2Initialized += (sender2, args2) =>
                        {
                            if (wv.CoreWebView2 is { } c2)
                            {
                                ConfigureWebView2(c2);
                            }
                        };
                    }
                }
            };
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        public async System.Threading.Tasks.Task<string?> OpenBarcodeCameraAsync()
        {
            await System.Threading.Tasks.Task.CompletedTask;
            // The method never opens a camera. It completes at once and always returns this fixed
            // text.
            return "Bu cihazda kamera ile barkod tarama yok. Ürün adı veya harici barkod okuyucu kullanın.";
        }

        public void CloseBarcodeCamera()
        {
            MainThread.BeginInvokeOnMainThread(() => cameraHost.IsVisible = false);
        }

        void CloseCameraClicked(object sender, System.EventArgs e)
        {
            // A registered barcode camera service takes over closing, and the local hide below is
            // skipped. Without one, the host is hidden directly on the main thread.
            var camera = global::Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<global::IxveRo.Services.Shop.IBarcodeCamera>();
            if (camera is not null)
            {
                camera.CloseAsync();
                return;
            }

            CloseBarcodeCamera();
        }

        internal static void ConfigureWebView2(Microsoft.Web.WebView2.Core.CoreWebView2 core)
        {
            core.PermissionRequested += (sender, args) =>
            {
                if (args.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Camera ||
                    args.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone)
                {
                    // Only camera and microphone requests are granted automatically. Other
                    // permission kinds are left to default handling.
                    args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
                    args.Handled = true;
                }
            };
        }
    }
}
