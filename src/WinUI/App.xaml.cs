using System;
using System.IO;
using Microsoft.UI.Xaml;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace IxveRo.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        // WebView2 kullanıcı veri klasörünü Windows uygulamasının erişim hakkı
        // olduğu bir konuma al. Program Files altında çalışmak erişim hatasına yol açabilir.
        var webView2Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaZa",
            "WebView2");
        // Creating the folder first means WebView2 never gets a path that does not exist yet.
        Directory.CreateDirectory(webView2Folder);
        // Must be set before InitializeComponent, because the embedded browser reads this variable
        // when it starts.
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webView2Folder);

        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
