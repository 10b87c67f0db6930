// Stands for what the WinUI XAML compiler generates from WinUI/App.xaml: InitializeComponent (the file holds no
// resources) and the Main that creates the application and launches it.
namespace IxveRo.WinUI
{
    public partial class App
    {
        private void InitializeComponent()
        {
        }
    }

    public static class Program
    {
        [global::System.STAThread]
        public static void Main(string[] args)
        {
            global::Microsoft.UI.Xaml.Application.Start(p => new App());
        }
    }
}
