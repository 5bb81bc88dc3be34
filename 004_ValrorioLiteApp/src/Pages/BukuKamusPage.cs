/*
 * Shows a dictionary book in a modal WebView, opened at the entry for one concept. The static Buka
 * method uses a static flag to keep a second copy from opening, finds a navigation stack from the
 * Shell or the first window, and pushes the page. When the page appears, LoadBookAsync takes a
 * cached index URL or prepares the book through EdukasiPage. While it does, a 250 ms dispatcher
 * timer polls the download byte counters and drives a spinner or progress bar. WebView navigation
 * events hide the loading overlay and route links, and failures show an error panel with close and
 * retry buttons.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using LabelStyle = Microsoft.Maui.Controls.Label;

namespace Valrorio.Lite.App.Pages
{
    public sealed class BukuKamusPage : ContentPage
    {
        /// <summary>
        /// One key used both to look up an already prepared index URL and to prepare the book when
        /// none exists.
        /// </summary>
        private const string BookKey = "BUKU-KAMUS";
        /// <summary>
        /// Static, so it spans instances. It is set before the modal push and cleared when the page
        /// disappears or the push throws. A Buka call while a page is showing therefore returns
        /// without opening another.
        /// </summary>
        private static bool isOpen;
        private readonly string conceptId;
        private readonly WebView webView;
        private readonly Grid loadingOverlay = new Grid();
        private readonly Label statusLabel = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly ActivityIndicator spinner = new ActivityIndicator();
        private readonly View errorPanel;
        private readonly LabelStyle errorLabel;
        /// <summary>
        /// Created in ShowLoadingOnMainThread and released by StopProgressTimer; null means nothing
        /// is polling.
        /// </summary>
        private IDispatcherTimer? progressTimer;
        /// <summary>
        /// Set when a load starts and cleared only on the failure paths. After a successful load it
        /// stays true, so OnAppearing firing again does not restart the load.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// Runs EdukasiPage.EnsureStaticInit before anything on this type is first used.
        /// </summary>
        static BukuKamusPage()
        {
            EdukasiPage.EnsureStaticInit();
        }
        /// <summary>
        /// Fire-and-forget entry point. It returns quietly on an empty id, while a page is already
        /// open, or when no navigation can be found.
        /// </summary>
        public static async void Buka(string idKonsep)
        {
            if (isOpen || string.IsNullOrEmpty(idKonsep))
            {
                return;
            }
            // Prefers Shell navigation and falls back to the root page of the first window.
            INavigation? navigation = Shell.Current != null ? Shell.Current.Navigation : null;
            if (navigation == null
                && Application.Current != null
                && Application.Current.Windows.Count > 0
                && Application.Current.Windows[0].Page != null)
            {
                navigation = Application.Current.Windows[0].Page!.Navigation;
            }
            if (navigation == null)
            {
                return;
            }
            // Set before the await, so calls made while the push is still running also bail out.
            isOpen = true;
            try
            {
                await navigation.PushModalAsync(new BukuKamusPage(idKonsep), false);
            }
            catch (Exception)
            {
                // The push failed, so the flag is reset to let a later call try again.
                isOpen = false;
            }
        }
        /// <summary>
        /// Private, so instances come only from Buka, which keeps the isOpen bookkeeping
        /// consistent.
        /// </summary>
        private BukuKamusPage(string idKonsep)
        {
            this.conceptId = idKonsep;
            Title = "Kamus Netname";
            BackgroundColor = Colors.Transparent;
            webView = new WebView
            {
                BackgroundColor = Theme.Current.PageBg,
                AutomationId = "valrorio-edukasi",
            };
            webView.Navigating += this.OnWebViewNavigating;
            webView.Navigated += this.OnWebViewNavigated;
            errorLabel = new LabelStyle
            {
                FontSize = 12,
                TextColor = Theme.Current.WarnAccent,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(20, 0, 20, 12),
            };
            errorPanel = BuildErrorPanel();
            errorPanel.IsVisible = false;
            // Later Grid children draw on top. The error panel therefore covers the loading
            // overlay, which covers the WebView.
            Grid contentGrid = new Grid { BackgroundColor = Theme.Current.PageBg };
            contentGrid.Add(webView);
            contentGrid.Add(BuildLoadingOverlay());
            contentGrid.Add(errorPanel);
            Button closeIconButton = new Button
            {
                Text = "✕",
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                WidthRequest = 34,
                HeightRequest = 34,
                CornerRadius = 17,
                Padding = new Thickness(0),
                BackgroundColor = Theme.Current.ControlQuiet,
                TextColor = Theme.Current.TextSecondary,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 8, 8, 0)
            };
            closeIconButton.Clicked += this.OnCloseIconClicked;
            // The close icon is added after the content so it stays clickable above the WebView,
            // the overlay and the error panel.
            Grid frameGrid = new Grid();
            frameGrid.Add(contentGrid);
            frameGrid.Add(closeIconButton);
            Border frameBorder = new Border
            {
                Content = frameGrid,
                BackgroundColor = Theme.Current.PageBg,
                Stroke = Theme.Current.SurfaceStroke,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 12
                },
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                MaximumWidthRequest = 920,
                MaximumHeightRequest = 720,
                Margin = new Thickness(40)
            };
            // A dark, semi-transparent backdrop fills the modal. The framed book is capped at
            // 920×720 inside a 40-unit margin.
            Grid backdrop = new Grid
            {
                BackgroundColor = Color.FromArgb("#CC000000")
            };
            backdrop.Add(frameBorder);
            Content = backdrop;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Skips starting a second load while one is running or has already succeeded.
            if (!isLoading)
            {
                _ = this.LoadBookAsync();
            }
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            StopProgressTimer();
            // Clearing the static flag here lets Buka open the page again later.
            isOpen = false;
        }
        /// <summary>
        /// Back first steps through the WebView history and closes the page only when there is
        /// none. Returning true stops the platform's default back handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (webView.CanGoBack)
            {
                webView.GoBack();
            }
            else
            {
                _ = this.ClosePageAsync();
            }
            return true;
        }
        private async Task LoadBookAsync()
        {
            isLoading = true;
            ShowLoading();
            try
            {
                // A cached URL skips preparation. Otherwise PrepareBookAsync returns a URL, or
                // null with detail text, and reports progress through ReportProgress.
                string? url = EdukasiPage.GetBookIndexUrl(BookKey);
                string detail = "";
                if (url == null)
                {
                    (url, detail) = await EdukasiPage.PrepareBookAsync(BookKey, ReportProgress);
                }
                if (url == null)
                {
                    isLoading = false;
                    // The detail text picks the message: a "rate_limited" or " 429" marker gives
                    // the wait-and-retry text. The raw detail is then shown in parentheses below
                    // the message.
                    string message = detail.Contains("rate_limited")
                                     || detail.Contains(" 429")
                            ? Bahasa.Translate("Server sedang membatasi permintaan karena terlalu sering. Tunggu sebentar, lalu tekan COBA LAGI.")
                            : Bahasa.Translate("Buku Kamus Netname belum bisa dibuka.");
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        HideLoading();
                        errorLabel.Text = message + "\n(" + detail + ")";
                        errorPanel.IsVisible = true;
                    });
                    return;
                }
                // Query parameters come first and the concept anchor comes last. For example,
                // concept "a b" in English with the light theme gives
                // "…?app=1&dari=info&lang=en&tema=light#/konsep/a%20b".
                url = url + "?app=1&dari=info&lang=" + (Bahasa.Inggris ? "en" : "id");
                if (Theme.BidangTerang) url = url + "&tema=light";
                url = url + "#/konsep/" + Uri.EscapeDataString(conceptId);
                // A local copy for the main-thread lambda to capture.
                string pageUrl = url;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Stops polling and switches to the indeterminate spinner with an opening
                    // message while the WebView loads.
                    StopProgressTimer();
                    SetProgress(-1, Bahasa.Translate("Membuka…"));
                    errorPanel.IsVisible = false;
                    webView.Source = new UrlWebViewSource { Url = pageUrl };
                    // Fallback that hides the overlay after 10 seconds even if Navigated never
                    // fires.
                    Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(10), HideLoading);
                });
            }
            catch (Exception failure)
            {
                // Clearing the flag lets retry or a later OnAppearing start a fresh load.
                isLoading = false;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    HideLoading();
                    errorLabel.Text = Bahasa.Translate("Buku Kamus Netname belum bisa dibuka.") + "\n" + failure.Message;
                    errorPanel.IsVisible = true;
                });
            }
        }
        /// <summary>
        /// Local file: and about: loads pass through. Every other navigation is cancelled before
        /// its scheme is handled.
        /// </summary>
        private void OnWebViewNavigating(object? sender, WebNavigatingEventArgs e)
        {
            string url = (e == null || e.Url == null) ? string.Empty : e.Url;
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return;
            if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            e!.Cancel = true;
            if (url.StartsWith("valrorio://", StringComparison.OrdinalIgnoreCase))
            {
                MainThread.BeginInvokeOnMainThread(this.CloseFromWebPage);
                return;
            }
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Web links open outside the app, and launcher failures are ignored. Any other
                // scheme stays cancelled and does nothing.
                try { _ = Launcher.OpenAsync(url); } catch (Exception) { }
            }
        }
        /// <summary>
        /// Pops only when this page is on top of the modal stack, so another modal is never popped
        /// by mistake. Exceptions from the pop are swallowed.
        /// </summary>
        private async Task ClosePageAsync()
        {
            try
            {
                INavigation? navigation = this.Navigation;
                if (navigation == null || navigation.ModalStack.Count <= 0
                    || !object.ReferenceEquals(
                           navigation.ModalStack[navigation.ModalStack.Count - 1], this))
                {
                    return;
                }
                await navigation.PopModalAsync(false);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Styles the shared overlay fields and returns the overlay hidden. ShowLoadingOnMainThread
        /// makes it visible.
        /// </summary>
        private View BuildLoadingOverlay()
        {
            this.statusLabel.FontSize = 13;
            this.statusLabel.TextColor = Theme.Current.TextPrimary;
            this.statusLabel.HorizontalTextAlignment = TextAlignment.Center;
            this.progressBar.ProgressColor = Theme.Current.Accent;
            this.progressBar.HeightRequest = 4;
            this.progressBar.WidthRequest = 300;
            this.progressBar.HorizontalOptions = LayoutOptions.Center;
            this.spinner.Color = Theme.Current.Accent;
            this.spinner.HeightRequest = 32;
            this.spinner.WidthRequest = 32;
            this.spinner.HorizontalOptions = LayoutOptions.Center;
            VerticalStackLayout stack = new VerticalStackLayout
            {
                Spacing = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            stack.Add(new Label
            {
                Text = "KAMUS NETNAME",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.TextSecondary,
                HorizontalTextAlignment = TextAlignment.Center
            });
            stack.Add(this.spinner);
            stack.Add(this.statusLabel);
            stack.Add(this.progressBar);
            this.loadingOverlay.BackgroundColor = Theme.Current.PageBg;
            this.loadingOverlay.IsVisible = false;
            this.loadingOverlay.Add(stack);
            return this.loadingOverlay;
        }
        private void ShowLoading()
        {
            MainThread.BeginInvokeOnMainThread(this.ShowLoadingOnMainThread);
        }
        /// <summary>
        /// A progress value from 0 to 1 shows the bar at that value. Anything else, such as -1,
        /// shows the running spinner instead. A null message keeps the current text.
        /// </summary>
        private void SetProgress(double progress, string? message)
        {
            if (message != null) this.statusLabel.Text = message;
            bool determinate = progress >= 0 && progress <= 1;
            if (determinate) this.progressBar.Progress = progress;
            this.progressBar.IsVisible = determinate;
            this.spinner.IsVisible = !determinate;
            this.spinner.IsRunning = !determinate;
        }
        /// <summary>
        /// Called from Navigated, from the 10-second fallback and from the failure paths. It stops
        /// polling along with hiding the overlay.
        /// </summary>
        private void HideLoading()
        {
            this.StopProgressTimer();
            this.loadingOverlay.IsVisible = false;
            this.spinner.IsRunning = false;
        }
        private void StopProgressTimer()
        {
            if (this.progressTimer == null) return;
            this.progressTimer.Stop();
            this.progressTimer = null;
        }
        /// <summary>
        /// For example, 5,242,880 bytes gives "5.0". Invariant culture keeps a dot as the decimal
        /// separator in every locale.
        /// </summary>
        private static string FormatMegabytes(long bytes)
        {
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture);
        }
        private View BuildErrorPanel()
        {
            Button retryButton = new Button
            {
                Text = Bahasa.Translate("COBA LAGI"),
                FontSize = 11,
                HeightRequest = 30,
                CornerRadius = 4,
                BackgroundColor = Theme.Current.Control,
                TextColor = Theme.Current.TextSecondary
            };
            retryButton.Clicked += this.OnRetryClicked;
            Button closeButton = new Button
            {
                Text = "◀  " + Bahasa.Translate("TUTUP"),
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                HeightRequest = 30,
                CornerRadius = 4,
                BackgroundColor = Theme.Current.ControlQuiet,
                TextColor = Theme.Current.TextSecondary
            };
            closeButton.Clicked += this.OnCloseButtonClicked;
            HorizontalStackLayout buttonRow = new HorizontalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.Center
            };
            // The close button is placed left of the retry button.
            buttonRow.Add(closeButton);
            buttonRow.Add(retryButton);
            VerticalStackLayout stack = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            stack.Add(new Label
            {
                Text = "KAMUS NETNAME",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.TextPrimary,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            stack.Add(this.errorLabel);
            stack.Add(buttonRow);
            Grid panel = new Grid
            {
                BackgroundColor = Theme.Current.PageBg
            };
            panel.Add(stack);
            return panel;
        }
        private void OnWebViewNavigated(object? sender, WebNavigatedEventArgs e)
        {
            this.HideLoading();
        }
        private void OnCloseIconClicked(object? sender, EventArgs e)
        {
            _ = this.ClosePageAsync();
        }
        /// <summary>
        /// Passed to PrepareBookAsync, which may call it off the main thread. It stops the poll
        /// timer, so values from the preparation step replace the polled counters.
        /// </summary>
        private void ReportProgress(double progress, string? message)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                StopProgressTimer();
                SetProgress(progress, message);
            });
        }
        private void CloseFromWebPage()
        {
            _ = this.ClosePageAsync();
        }
        /// <summary>
        /// Reached through ShowLoading. It hides any earlier error, shows the spinner with the
        /// preparing text and restarts the 250 ms poll. The old timer is stopped first so only one
        /// timer ever ticks.
        /// </summary>
        private void ShowLoadingOnMainThread()
        {
            this.errorPanel.IsVisible = false;
            this.SetProgress(-1, Bahasa.Translate("Menyiapkan buku…"));
            this.loadingOverlay.IsVisible = true;
            this.StopProgressTimer();
            this.progressTimer = this.Dispatcher.CreateTimer();
            this.progressTimer.Interval = TimeSpan.FromMilliseconds(250);
            this.progressTimer.Tick += this.OnProgressTimerTick;
            this.progressTimer.Start();
        }
        /// <summary>
        /// Reads the download counters from SumberKonten.Layanan and leaves the display alone until
        /// some bytes have been read.
        /// </summary>
        private void OnProgressTimerTick(object? sender, EventArgs e)
        {
            LayananKonten? service = SumberKonten.Layanan;
            if (service == null || service.EdukasiTerbaca <= 0)
            {
                return;
            }
            long bytesRead = service.EdukasiTerbaca;
            long bytesTotal = service.EdukasiSeluruh;
            // For example, 3,145,728 of 10,485,760 bytes reads "3.0 / 10.0 MB" with the bar at
            // 0.3. With an unknown total, only the bytes read are shown, next to the spinner.
            string message = Bahasa.Translate("Mengunduh materi & buku…")
                          + "  " + FormatMegabytes(bytesRead) + (bytesTotal > 0 ? " / " + FormatMegabytes(bytesTotal) : "") + " MB";
            // Min caps the bar at 1 when more bytes are read than the reported total.
            this.SetProgress(bytesTotal > 0 ? System.Math.Min(1.0, (double)bytesRead / (double)bytesTotal) : -1, message);
        }
        /// <summary>
        /// Retry can rerun the load because the failure path has already cleared isLoading.
        /// </summary>
        private void OnRetryClicked(object? sender, EventArgs e)
        {
            _ = this.LoadBookAsync();
        }
        private void OnCloseButtonClicked(object? sender, EventArgs e)
        {
            _ = this.ClosePageAsync();
        }
    }
}
