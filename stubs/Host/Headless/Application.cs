// Stands in for the WinUI application (Microsoft.UI.Xaml.Application) and MAUI's WinUI head
// (Microsoft.Maui.MauiWinUIApplication). Application.Start does the host's part on this machine: it makes the
// app through the callback, as the XAML compiler's Main does, and runs it in the headless host.
namespace Microsoft.UI.Xaml
{
    public sealed class ApplicationInitializationCallbackParams
    {
    }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class Application
    {
        public static Application? Current { get; private set; }

        public event UnhandledExceptionEventHandler? UnhandledException;

        protected Application() { Current = this; }

        /// <summary>Starts the app: the callback makes the Application, then the headless host runs it on this
        /// thread over the console, until quit or the end of input.</summary>
        public static void Start(ApplicationInitializationCallback callback)
            => Valrorio.Stubs.Host.HeadlessHost.Run(callback, Console.In, Console.Out);

        /// <summary>An exception the host caught on the UI thread: handlers see it, and it is rethrown unless one
        /// marked it handled.</summary>
        internal bool Laporkan(Exception ex)
        {
            var e = new UnhandledExceptionEventArgs(ex);
            UnhandledException?.Invoke(this, e);
            return e.Handled;
        }
    }
}

namespace Microsoft.Maui
{
    using Microsoft.Maui.Hosting;

    /// <summary>MAUI's WinUI application: the app class gives its MauiApp through CreateMauiApp.</summary>
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; protected set; } = null!;
        public IApplication Application { get; protected set; } = null!;

        /// <summary>What OnLaunched does first on Windows: builds the MauiApp and resolves the MAUI Application.</summary>
        internal MauiApp Luncurkan()
        {
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            IPlatformApplication.Current = this;
            Application = (IApplication)Services.GetService(typeof(IApplication))!;
            return mauiApp;
        }
    }
}
