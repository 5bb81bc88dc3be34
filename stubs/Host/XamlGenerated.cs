// Stands in for the Windows XAML compiler's generated part of 004 src/WinUI/App.xaml (App.g.i.cs / XamlTypeInfo.g.cs):
// the program's Main and App.InitializeComponent. Compiled into 004 through a linked <Compile>.
namespace Valrorio.Lite.App.WinUI
{
    public partial class App
    {
        private bool _contentLoaded;

        /// <summary>InitializeComponent as generated for App.xaml: the file declares no resources, so it only marks the XAML loaded.</summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
        }
    }

    public static class Program
    {
        [global::System.STAThread]
        static void Main(string[] args)
        {
            global::Microsoft.UI.Xaml.Application.Start(_ => new global::Valrorio.Lite.App.WinUI.App());
        }
    }
}
