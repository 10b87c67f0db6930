// Stands for what MAUI's XAML compiler generates from MainPage.xaml when the XAML is loaded at run time.
namespace IxveRo
{
    public partial class MainPage
    {
        private global::Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView blazorWebView = null!;
        private global::Microsoft.Maui.Controls.Grid cameraHost = null!;

        private void InitializeComponent()
        {
            global::Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(this, typeof(MainPage));
            blazorWebView = global::Microsoft.Maui.Controls.NameScopeExtensions.FindByName<global::Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView>(this, "blazorWebView");
            cameraHost = global::Microsoft.Maui.Controls.NameScopeExtensions.FindByName<global::Microsoft.Maui.Controls.Grid>(this, "cameraHost");
        }
    }
}
