/*
 * Shows an update's version and notes on a page that counts down from 30 seconds, then pops itself
 * from the modal stack and runs the supplied callback. A thread-pool timer drives the countdown.
 * The restart button and the final tick both call KonfirmasiDanRestart, where an atomic flag lets
 * the pop and callback run at most once. Label updates and navigation are marshalled to the main
 * thread because ticks arrive off it.
 */
using System;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages
{
    /// <summary>Notification-driven update prompt with countdown before restart.</summary>
    public sealed class NotifUpdatePage : ContentPage
    {
        /// <summary>
        /// May be null, in which case confirming only closes the page.
        /// </summary>
        private readonly Action? _onKonfirmasi;
        private readonly Label _labelHitung;
        private System.Threading.Timer? _timer;
        private int _sisaDetik = 30; // countdown seconds
        /// <summary>
        /// Flipped from 0 to 1 with Interlocked.Exchange, so it acts as a once-only gate across
        /// threads.
        /// </summary>
        private int _sudahRestart; // 1 once the restart path has started

        public NotifUpdatePage(string versi, string catatan, Action? onKonfirmasi)
        {
            _onKonfirmasi = onKonfirmasi;
            BackgroundColor = Theme.Current.Surface;

            // The starting text "30" must match the initial value of _sisaDetik, or the first
            // second shows a mismatched number.
            _labelHitung = new Label
            {
                Text = "30",
                FontSize = 40,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.Accent,
                HorizontalOptions = LayoutOptions.Center,
            };

            var btnRestart = new Button
            {
                Text = "Restart Sekarang",
                BackgroundColor = Theme.Current.Accent,
                TextColor = Theme.Current.AccentText,
                CornerRadius = 8,
                HorizontalOptions = LayoutOptions.Fill,
            };
            btnRestart.Clicked += (_, _) => KonfirmasiDanRestart();

            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Padding = new Thickness(32),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                Children =
                {
                    new Label
                    {
                        Text = $"Pembaruan ONION FIXIT {versi}",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Theme.Current.TextPrimary,
                    },
                    new Label
                    {
                        Text = string.IsNullOrWhiteSpace(catatan) ? "" : catatan,
                        FontSize = 14,
                        TextColor = Theme.Current.TextMuted,
                    },
                    new BoxView { HeightRequest = 1, Color = Theme.Current.Divider },
                    new Label
                    {
                        Text = "Aplikasi akan restart otomatis dalam:",
                        FontSize = 14,
                        TextColor = Theme.Current.TextMuted,
                    },
                    _labelHitung,
                    new Label
                    {
                        Text = "detik",
                        FontSize = 12,
                        TextColor = Theme.Current.TextMuted,
                        HorizontalOptions = LayoutOptions.Center,
                    },
                    btnRestart,
                },
            };

            // The first tick comes after 1 second and then every second, so the 30th tick brings
            // the count to 0.
            _timer = new System.Threading.Timer(_ => HitungMundur(), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        private void HitungMundur()
        {
            _sisaDetik--;
            // The lambda reads the field when it runs, so it may show a later count than this tick
            // produced.
            MainThread.BeginInvokeOnMainThread(() => _labelHitung.Text = _sisaDetik.ToString());

            // Using <= means a tick that slips in before disposal still reaches the guard instead
            // of counting into negatives unnoticed.
            if (_sisaDetik <= 0)
            {
                KonfirmasiDanRestart();
            }
        }

        private void KonfirmasiDanRestart()
        {
            // Exchange returns the previous value, so only the first caller sees 0. If a button
            // tap and the last tick race, exactly one proceeds.
            if (System.Threading.Interlocked.Exchange(ref _sudahRestart, 1) != 0) return;
            _timer?.Dispose();
            _timer = null;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // The page is popped without animation before the callback, so the callback runs
                // after the page is gone.
                await Navigation.PopModalAsync(false);
                _onKonfirmasi?.Invoke();
            });
        }
    }
}
