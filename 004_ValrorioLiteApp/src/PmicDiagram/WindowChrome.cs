/*
 * Customises the native Windows window behind the MAUI app: it maximises it, colours the system
 * title bar and the named title-bar elements from the current theme, adds a brand strip, and
 * provides dragging, always-on-top and whole-window opacity. Attach must run first; it caches the
 * window handle, AppWindow, presenter and WinUI window in static fields that every later call
 * reads. Until then, the members that need these fields return early or report false.
 * ReapplyChrome repeats the theme and content styling from the cached fields, and every styling
 * step can be repeated without stacking duplicates. Most platform calls ignore their exceptions,
 * so a failed step leaves the window as it was.
 */
using Valrorio.Lite.App;
using Microsoft.Maui.Graphics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using WinUIWindow = Microsoft.UI.Xaml.Window;
using WinUIPanel = Microsoft.UI.Xaml.Controls.Panel;
using WinUITextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using WinUIStackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using WinUIBorder = Microsoft.UI.Xaml.Controls.Border;
namespace PmicDiagram
{
    internal static class WindowChrome
    {
        private const uint WmSysCommand = 0x0112;
        private const int GwlExStyle = -20;
        private const int WsExLayered = 0x00080000;
        private const uint LwaAlpha = 0x00000002;
        private const byte TransparentAlpha = 204;
        /// <summary>
        /// Passed as wParam with WmSysCommand in DragWindow.
        /// </summary>
        private static readonly nint ScMoveCaption = new(0xF012);
        /// <summary>
        /// Set by Attach and never reset; Ready, DragWindow and SetWindowTransparency treat Zero as
        /// "not attached yet".
        /// </summary>
        private static IntPtr windowHandle = IntPtr.Zero;
        /// <summary>
        /// Null when the AppWindow's presenter is not an OverlappedPresenter; the maximise,
        /// always-on-top and SedangMaksimum members then do nothing or report false.
        /// </summary>
        private static OverlappedPresenter? presenter = null;
        private static AppWindow? appWindow = null;
        private static WinUIWindow? platformWindow = null;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(
            IntPtr hWnd,
            uint Msg,
            IntPtr wParam,
            IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte bAlpha, uint dwFlags);


        /// <summary>
        /// True only after Attach has stored a handle; a handle found by GetMainWindowHandle does
        /// not make this true.
        /// </summary>
        public static bool Ready => windowHandle != IntPtr.Zero;

        /// <summary>
        /// Returns the handle cached by Attach if there is one, otherwise looks it up from the
        /// first MAUI window without caching it.
        /// </summary>
        public static IntPtr GetMainWindowHandle()
        {
            if (windowHandle != IntPtr.Zero)
                return windowHandle;
            try
            {
                Microsoft.Maui.Controls.Application? application = Microsoft.Maui.Controls.Application.Current;

                // Before the app or its first window exists, Zero is returned instead of an
                // exception.
                if (application == null ||
                    application.Windows == null ||
                    application.Windows.Count == 0)
                    return IntPtr.Zero;

                Microsoft.Maui.Controls.Window? mauiWindow = application.Windows[0];

                if (mauiWindow == null ||
                    mauiWindow.Handler == null)
                    return IntPtr.Zero;

                object? platformView = mauiWindow.Handler.PlatformView;

                // A window whose handler has not yet produced a WinUI window also yields Zero.
                if (platformView is not WinUIWindow)
                    return IntPtr.Zero;

                return WindowNative.GetWindowHandle(platformView);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
         
        /// <summary>
        /// Does nothing if the window has no handler yet, so it must be called after the MAUI
        /// window has been realised on the platform.
        /// </summary>
        public static void Attach(Microsoft.Maui.Controls.Window? mauiWindow)
        {
            if (mauiWindow == null ||
                mauiWindow.Handler == null)
                return;

            object? platformView = mauiWindow.Handler.PlatformView;

            if (platformView is not WinUIWindow window)
                return;

            // Stored before the try, so ReapplyChrome can still restyle content even if getting
            // the handle or AppWindow throws later.
            platformWindow = window;

            try
            {
                AppWindow currentAppWindow;
                windowHandle = WindowNative.GetWindowHandle(window);

                currentAppWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(windowHandle));
                appWindow = currentAppWindow;

                if (currentAppWindow != null)
                {
                    // Title-bar colours are applied only when this cast succeeds;
                    // ApplyWindowContent runs either way.
                    presenter = currentAppWindow.Presenter as OverlappedPresenter;

                    if (presenter != null)
                    {
                        presenter.IsMinimizable = true;
                        presenter.IsMaximizable = true;
                        presenter.IsResizable = true;
                        try
                        {
                            // Wrapped separately so a failed maximise does not skip the colouring
                            // and content styling below.
                            presenter.Maximize();
                        }
                        catch (Exception ex)
                        {
                        }
                        ApplyTitleBarColors(currentAppWindow);
                    }
                }

                ApplyWindowContent(window);
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Terapkan ulang setelah halaman pertama diload (theme lazy).
        /// </summary>
        public static void ReapplyChrome()
        {
            try
            {
                if (appWindow != null)
                    ApplyTitleBarColors(appWindow);
                if (platformWindow != null)
                    ApplyWindowContent(platformWindow);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Maps theme colours onto both the active and inactive states of the title bar and its
        /// caption buttons; a window without a TitleBar is left unchanged.
        /// </summary>
        private static void ApplyTitleBarColors(AppWindow window)
        {
            try
            {
                AppWindowTitleBar? titleBar = window.TitleBar;
                if (titleBar == null)
                    return;

                titleBar.BackgroundColor = ToWinColor(Theme.Current.Surface);
                titleBar.InactiveBackgroundColor = ToWinColor(Theme.Current.Surface);
                titleBar.ForegroundColor = ToWinColor(Theme.Current.TextSecondary);
                titleBar.InactiveForegroundColor = ToWinColor(Theme.Current.TextFaint);

                titleBar.ButtonBackgroundColor = ToWinColor(Theme.Current.Surface);
                titleBar.ButtonInactiveBackgroundColor = ToWinColor(Theme.Current.Surface);
                titleBar.ButtonForegroundColor = ToWinColor(Theme.Current.TextSecondary);
                titleBar.ButtonInactiveForegroundColor = ToWinColor(Theme.Current.TextFaint);
                titleBar.ButtonHoverBackgroundColor = ToWinColor(Theme.Current.Control);
                titleBar.ButtonHoverForegroundColor = ToWinColor(Theme.Current.TextPrimary);
                titleBar.ButtonPressedBackgroundColor = ToWinColor(Theme.Current.AccentDeep);
                titleBar.ButtonPressedForegroundColor = ToWinColor(Theme.Current.AccentText);
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Only content that is a FrameworkElement is styled; the page background is set only when
        /// the root is a Panel, then both named title-bar elements are searched from the root.
        /// </summary>
        private static void ApplyWindowContent(WinUIWindow window)
        {
            FrameworkElement? content = window.Content as FrameworkElement;
            if (content == null)
                return;

            if (content is WinUIPanel contentPanel)
                contentPanel.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToWinColor(Theme.Current.PageBg));

            StyleNamedElement(content, "AppTitleBarContainer");
            StyleNamedElement(content, "AppTitleBar");
        }

        /// <summary>Rekursif cari elemen bernama lalu rapikan teks, tinggi, background, dan drag region.</summary>
        private static void StyleNamedElement(Microsoft.UI.Xaml.DependencyObject? node, string elementName)
        {
            if (node == null)
                return;

            // On a match the method returns without visiting the element's children, so a
            // same-named element nested inside it is not styled.
            if (node is FrameworkElement element && element.Name == elementName)
            {
                element.Height = UiMode.WindowsHeaderHeight;

                WinUIPanel? panel = element as WinUIPanel;

                if (panel != null)
                    panel.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToWinColor(Theme.Current.Surface));

                if (elementName == "AppTitleBar")
                {
                    // If the title-bar element is not itself a Panel, the brand goes into its
                    // first descendant Panel; with none, no brand is added.
                    WinUIPanel? brandHost = panel ?? FindFirstPanel(element);
                    if (brandHost != null)
                        ApplyBrand(brandHost);
                }

                WinUIBorder? border = element as WinUIBorder;
                if (border != null)
                    border.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToWinColor(Theme.Current.Surface));

                // The shared delegate is created once and reused, so removing before adding leaves
                // exactly one handler even when ReapplyChrome styles the same element again.
                element.PointerPressed -= PointerHandlers.PressedHandler ??= OnTitleBarPointerPressed;
                element.PointerPressed += PointerHandlers.PressedHandler ??= OnTitleBarPointerPressed;
                return;
            }

            // Depth-first search through the visual tree; every branch is visited, so several
            // elements with the same name are all styled.
            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
            for (int index = 0;(index < childCount);index++)
                StyleNamedElement(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, index), elementName);
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first Panel below the given node (the
        /// node itself is not tested), or null if there is none.
        /// </summary>
        private static WinUIPanel? FindFirstPanel(Microsoft.UI.Xaml.DependencyObject? node)
        {
            if (node == null)
                return null;

            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
            for (int index = 0;(index < childCount);index++)
            {
                Microsoft.UI.Xaml.DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, index);
                if (child is WinUIPanel found)
                    return found;
                found = FindFirstPanel(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        private static void ApplyBrand(WinUIPanel host)
        {
            try
            {
                // Walks backwards so RemoveAt does not shift an unvisited child into the current
                // index; this removes any brand left by an earlier call before a new one is added.
                for (int index = host.Children.Count - 1;(index >= 0);index--)
                {
                    FrameworkElement? child = host.Children[index] as FrameworkElement;
                    if (child != null && child.Name == "OnionMerek")
                        host.Children.RemoveAt(index);
                }

                // Hides every existing text block directly in the host, so only the added brand
                // shows as title text.
                for (int index = 0;(index < host.Children.Count);index++)
                {
                    WinUITextBlock? textBlock = host.Children[index] as WinUITextBlock;
                    if (textBlock != null)
                        textBlock.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                }

                // Not hit-test visible, so pointer presses over the brand are not taken by these
                // text blocks and can still start a drag through the title-bar handler.
                WinUIStackPanel brand = new WinUIStackPanel
                {
                    Name = "OnionMerek",
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                    Margin = new Microsoft.UI.Xaml.Thickness(16, 0, 0, 0),
                    IsHitTestVisible = false
                };

                // Each text's left margin spaces it from the previous one: 0, then 6, then 16
                // before the separator and 16 before the tagline.
                brand.Children.Add(CreateBrandText("ONION", Theme.Current.TextPrimary, 14, true, 0));
                brand.Children.Add(CreateBrandText("FIXIT", Theme.Current.Accent, 14, true, 6));
                brand.Children.Add(CreateBrandText("|", Theme.Current.TextFaint, 12, false, 16));
                brand.Children.Add(CreateBrandText("PEEL DEEPER. REACH THE NEXT LEVEL.", Theme.Current.TextDim, 11, false, 16));
                host.Children.Add(brand);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds one vertically centred text block; semiBold picks SemiBold over Normal, and
        /// leftMargin becomes the left Thickness.
        /// </summary>
        private static WinUITextBlock CreateBrandText(string text, Microsoft.Maui.Graphics.Color color, double fontSize, bool semiBold, double leftMargin)
        {
            return new WinUITextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = semiBold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ToWinColor(color)),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Margin = new Microsoft.UI.Xaml.Thickness(leftMargin, 0, 0, 0)
            };
        }

        private static void OnTitleBarPointerPressed(object? sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            DragWindow();
        }

        /// <summary>
        /// Always produces an opaque colour, dropping the MAUI alpha; null becomes opaque black.
        /// Channels are scaled from 0–1 and rounded half to even, so 0.5 gives 127.5 and then 128.
        /// </summary>
        private static Windows.UI.Color ToWinColor(Microsoft.Maui.Graphics.Color? color)
        {
            if (color == null)
                return Windows.UI.Color.FromArgb(255, 0, 0, 0);
            return Windows.UI.Color.FromArgb(
                255,
                (byte)Math.Round(color.Red * 255.0),
                (byte)Math.Round(color.Green * 255.0),
                (byte)Math.Round(color.Blue * 255.0));
        }

        /// <summary>
        /// Does nothing before Attach. Releasing the mouse capture held by the pressed XAML element
        /// and then sending the move system command hands the drag to Windows, which moves the
        /// window with the pointer.
        /// </summary>
        public static void DragWindow()
        {
            if (windowHandle == IntPtr.Zero)
                return;

            try
            {
                ReleaseCapture();
                SendMessage(windowHandle, WmSysCommand, ScMoveCaption, IntPtr.Zero);
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// False when there is no presenter or reading its state throws, so callers cannot tell
        /// "not maximised" from "unknown".
        /// </summary>
        public static bool SedangMaksimum
        {
            get
            {
                if (presenter == null)
                    return false;
                try
                {
                    return presenter.State == OverlappedPresenterState.Maximized;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Does nothing if there is no presenter; a failed maximise is ignored.
        /// </summary>
        public static void MaximizeWindow()
        {
            if (presenter == null)
                return;
            try
            {
                presenter.Maximize();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing if there is no presenter.
        /// </summary>
        public static void SetAlwaysOnTop(bool alwaysOnTop)
        {
            if (presenter == null)
                return;

            try
            {
                presenter.IsAlwaysOnTop = alwaysOnTop;
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// The extended style is read once and then changed with OR and AND-NOT, so only the
        /// layered bit changes. Alpha 204 of 255 is about 80% opacity. SetLayeredWindowAttributes
        /// is called only while the layered bit is set: after setting it when turning transparency
        /// on, and before clearing it when restoring full opacity.
        /// </summary>
        public static void SetWindowTransparency(bool transparent)
        {
            if (windowHandle == IntPtr.Zero)
                return;

            try
            {
                int exStyle = GetWindowLong(windowHandle, GwlExStyle);

                if (transparent)
                {
                    SetWindowLong(windowHandle, GwlExStyle, exStyle | WsExLayered);
                    SetLayeredWindowAttributes(windowHandle, 0, TransparentAlpha, LwaAlpha);
                }
                else
                {
                    SetLayeredWindowAttributes(windowHandle, 0, 255, LwaAlpha);
                    SetWindowLong(windowHandle, GwlExStyle, exStyle & ~WsExLayered);
                }
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Holds the single handler instance that StyleNamedElement detaches and re-attaches, so
        /// the removal matches the delegate added earlier.
        /// </summary>
        private static class PointerHandlers
        {
            public static Microsoft.UI.Xaml.Input.PointerEventHandler? PressedHandler;
        }
    }
}
