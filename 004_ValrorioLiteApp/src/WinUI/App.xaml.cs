using PmicDiagram;

namespace Valrorio.Lite.App.WinUI;

/// <summary>The WinUI application class. The crash log is armed before anything else runs.</summary>
public partial class App : Microsoft.Maui.MauiWinUIApplication
{
    public App()
    {
        // Installed before InitializeComponent, so a failure while the XAML loads is recorded too.
        CrashLogger.Install();
        // An exception that reaches the UI thread's handler is recorded with its stack
        // trace, not just its message.
        UnhandledException += static (_, e) =>
        {
            // The handler leaves e.Handled alone, so the exception is recorded and then carries on
            // to terminate as it otherwise would.
            if (e == null)
            {
                return;
            }

            CrashLogger.WriteEntry("UNHANDLED (WinUI): " + e.Message, e.Exception);
        };

        this.InitializeComponent();
    }

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
