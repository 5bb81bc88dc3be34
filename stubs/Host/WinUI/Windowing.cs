// Stands in for Microsoft.UI.Windowing (Windows App SDK): AppWindow, its title bar and the overlapped presenter.
// Plain state; an id of zero (no window) has no AppWindow.
namespace Microsoft.UI.Windowing
{
    public enum OverlappedPresenterState { Maximized = 0, Minimized = 1, Restored = 2 }

    public class AppWindowPresenter
    {
    }

    public sealed class OverlappedPresenter : AppWindowPresenter
    {
        public bool IsMinimizable { get; set; } = true;
        public bool IsMaximizable { get; set; } = true;
        public bool IsResizable { get; set; } = true;
        public bool IsAlwaysOnTop { get; set; }
        public OverlappedPresenterState State { get; private set; } = OverlappedPresenterState.Restored;

        /// <summary>
        /// Only records the new state in this stub; the real OverlappedPresenter.Maximize also
        /// maximizes the window on screen.
        /// </summary>
        public void Maximize() => State = OverlappedPresenterState.Maximized;
    }

    public sealed class AppWindowTitleBar
    {
        public Windows.UI.Color? BackgroundColor { get; set; }
        public Windows.UI.Color? InactiveBackgroundColor { get; set; }
        public Windows.UI.Color? ForegroundColor { get; set; }
        public Windows.UI.Color? InactiveForegroundColor { get; set; }
        public Windows.UI.Color? ButtonBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonInactiveBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonForegroundColor { get; set; }
        public Windows.UI.Color? ButtonInactiveForegroundColor { get; set; }
        public Windows.UI.Color? ButtonHoverBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonHoverForegroundColor { get; set; }
        public Windows.UI.Color? ButtonPressedBackgroundColor { get; set; }
        public Windows.UI.Color? ButtonPressedForegroundColor { get; set; }
    }

    public sealed class AppWindow
    {
        private static readonly Dictionary<ulong, AppWindow> jendela = new();

        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();
        public AppWindowTitleBar TitleBar { get; } = new();
        public bool IsVisible { get; private set; } = true;

        public static AppWindow? GetFromWindowId(WindowId windowId)
        {
            if (windowId.Value == 0) return null;
            lock (jendela)
            {
                if (!jendela.TryGetValue(windowId.Value, out var w))
                    jendela[windowId.Value] = w = new AppWindow();
                return w;
            }
        }

        /// <summary>
        /// Only sets IsVisible in this stub, ignoring activateWindow; the real AppWindow.Show(true)
        /// also activates the window.
        /// </summary>
        public void Show(bool activateWindow) => IsVisible = true;
        public void Hide() => IsVisible = false;
    }
}
