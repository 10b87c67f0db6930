// Stands for what MAUI's XAML compiler generates from App.xaml when the XAML is loaded at run time.
namespace IxveRo
{
    public partial class App
    {
        private void InitializeComponent()
        {
            global::Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(this, typeof(App));
        }
    }
}
