/*
 * Small nested classes each capture a few values, such as the shell, a tile, a route or an index,
 * and expose one method that is wired up as an event handler or run later as a deferred action.
 * The banner context rotates tiles on a timer by crossfading two views whose roles swap after each
 * fade. The navigation helpers retry a route and reset shell flags (isSectionOpening,
 * isStepActive) that keep navigations from overlapping. The remaining tap and checkbox handlers
 * forward to shell methods or static helpers with their captured values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Valrorio.Lite.App
{
	public partial class AppShell : Shell
	{
		private sealed partial class BannerContext
		{
			/// <summary>
			/// Runs on each timer tick. Once Border has no handler or window, the timer is stopped
			/// so rotation ends after the banner leaves the screen.
			/// </summary>
			internal async void LoadStatusAsync(object? sender, EventArgs e)
			{
				if (Border.Handler == null || Border.Window == null)
				{
					Timer.Stop();
					return;
				}

				try
				{
					// The interval is re-read on every tick, so a changed BannerIntervalSeconds
					// value applies from the next tick. It is assigned only when it differs.
					var interval = TimeSpan.FromSeconds(BannerIntervalSeconds());
					if (Timer.Interval != interval) Timer.Interval = interval;

					int count = CountBanners();
					// With fewer than two tiles there is nothing to rotate. The index resets to 0
					// and the view now shown is refreshed with slide 0, with no fade.
					if (count < 2)
					{
						Shell.tileIndex = 0;
						UpdateBannerSlide(IsPulsing ? FirstView : SecondView, 0);
						return;
					}

					// The index wraps, so with 3 tiles an index of 2 becomes 0. A stale index also
					// lands back in range: 5 with 3 tiles becomes 0.
					Shell.tileIndex = (Shell.tileIndex + 1) % count;
					View incoming = IsPulsing ? SecondView : FirstView;
					View outgoing = IsPulsing ? FirstView : SecondView;
					UpdateBannerSlide(incoming, Shell.tileIndex);
					// Both 500 ms fades run together. IsPulsing flips only after both finish, so
					// the next tick swaps which view fades in.
					await Task.WhenAll(
						incoming.FadeTo(1, 500, Easing.CubicOut),
						outgoing.FadeTo(0, 500, Easing.CubicIn));
					IsPulsing = !IsPulsing;
				}
				catch (Exception)
				{
					// Any failure stops the timer instead of retrying on later ticks.
					Timer.Stop();
				}
			}
		}

		private sealed class BannerImageContext
		{
			public byte[] Data = null!;

			/// <summary>
			/// Each call wraps Data in a new stream positioned at the start, so the image can be
			/// opened more than once.
			/// </summary>
			internal Stream OpenStream() => new MemoryStream(Data);
		}

		private sealed class GraphicsRedrawHandler
		{
			public GraphicsView View = null!;

			internal void HandleTapRedraw(object? sender, EventArgs e) => View.Invalidate();

			internal void HandleRedraw(object? sender, EventArgs e) => View.Invalidate();
		}

		private sealed class MenuItemTapState
		{
			public AppShell Shell = null!;
			public BannerTile Item = null!;

			internal void HandleTap(object? sender, TappedEventArgs e) => Shell.OpenSectionAsync(Item);
		}

		private sealed class IconTapState
		{
			public AppShell Shell = null!;
			public BannerTile Item = null!;

			internal void HandleTap(object? sender, TappedEventArgs e) => Shell.OpenSectionAsync(Item);
		}

		private sealed class DeferredNavigation
		{
			public AppShell Shell = null!;
			public string Route = null!;

			internal void Run()
			{
				try
				{
					// Navigation errors are swallowed here.
					Shell.NavigateWithRetry(Route, 3);
				}
				catch (Exception)
				{
				}
				finally
				{
					// The guard is cleared even when navigation throws.
					Shell.isSectionOpening = false;
				}
			}
		}

		private sealed class EventRelay
		{
			public EventHandler Handler = null!;
			public AppShell Sender = null!;

			/// <summary>
			/// Turns a tap into a call to Handler with the shell as sender, dropping the tap's own
			/// arguments.
			/// </summary>
			internal void Relay(object? sender, TappedEventArgs e) => Handler.Invoke(Sender, EventArgs.Empty);
		}

		private sealed class TabOpenHandler
		{
			public string TabName = null!;

			internal void HandleTap(object? sender, TappedEventArgs e) => MintaBukaTab(TabName);
		}

		private sealed class RouteDialogHandler
		{
			public string RouteName = null!;
			public string DialogTitle = null!;

			internal async void OnTapped(object? sender, TappedEventArgs e)
			{
				// An empty message opens the tab directly. Otherwise only the message is shown and
				// the tab stays closed.
				string message = PesanSyaratRute(RouteName);
				if (message.Length <= 0)
				{
					MintaBukaTab(RouteName);
					return;
				}

				Page? page = Shell.Current?.CurrentPage;
				try
				{
					// The alert is skipped when there is no current page, and errors from the
					// dialog are swallowed.
					if (page != null)
						await page.DisplayAlert(DialogTitle, message, "CLOSE");
				}
				catch (Exception)
				{
				}
			}
		}

		private sealed class ModeSelectionHandler
		{
			public int ModeIndex;

			internal void HandleTap(object? sender, TappedEventArgs e) => PilihanSolusi.PasangMode(ModeIndex);
		}

		private sealed class FaultToolHandler
		{
			public int FaultIndex;

			internal void HandleTap(object? sender, TappedEventArgs e)
			{
				// Disabled instruments ignore the tap.
				if (!IsInstrumentEnabled(FaultIndex)) return;
				AlatFault.Minta(FaultIndex);
			}
		}

		private sealed class ConditionOptionsProvider
		{
			public string BoardName = null!;

			internal string?[]? GetOptions(string option)
			{
				KondisiPapan? kondisi = KatalogKondisi.Untuk(BoardName, option);
				// The lookup above has already run, but the free-text entry returns null.
				if (string.Equals(option, "NOT IN THE LIST — TYPE IT IN", StringComparison.Ordinal))
					return null;
				string schematic = KatalogPapan.BerkasSkema(BoardName, option).Length > 0
					? TandaMutu.SkemaAda
					: TandaMutu.SkemaTiada;
				// Holds four entries. The first three are null when no condition is found. The
				// last is a schematic mark that depends on whether BerkasSkema returns a non-empty
				// value.
				return new string?[] { kondisi?.NetnameTampil, kondisi?.DiodaTampil, kondisi?.KomponenTampil, schematic };
			}
		}

		private sealed class RetryNavigationRunner
		{
			public AppShell Shell = null!;
			public int ExpectedIndex;
			public string Route = null!;

			internal async void Start()
			{
				// This check sits outside the try, so a start that is already active returns
				// without clearing the flag.
				if (Shell.isStepActive) return;

				try
				{
					try
					{
						string location = Shell.CurrentState?.Location?.ToString() ?? string.Empty;
						// Nothing happens when the location already maps to ExpectedIndex or when
						// LapisPemilihBerdiri is set.
						if (TabIndexFromRoute(location) == ExpectedIndex) return;
						if (Shell.LapisPemilihBerdiri) return;

						Shell.isStepActive = true;
						Shell.NavigateTo(Route);
						await Shell.GoToAsync("//" + Route);

						// Up to three more tries, 180 ms apart, for at most four GoToAsync calls
						// in total.
						for (int attempt = 0; attempt < 3 && !Shell.IsCurrentRoute(Route); attempt++)
						{
							// ConfigureAwait(true) resumes on the captured context for the next
							// navigation call.
							await Task.Delay(180).ConfigureAwait(true);
							if (Shell.IsCurrentRoute(Route)) break;
							Shell.NavigateTo(Route);
							await Shell.GoToAsync("//" + Route);
						}
					}
					catch (Exception)
					{
					}
				}
				finally
				{
					// Cleared on every path past the first check, including the early returns and
					// any exception.
					Shell.isStepActive = false;
				}
			}
		}

		private sealed class CheckboxHandler
		{
			public Action<bool> Callback = null!;

			internal void HandleCheckedChanged(object? sender, CheckedChangedEventArgs e) => Callback.Invoke(e.Value);
		}

		private sealed class DelayCheckAdapter
		{
			public IJedaSiap Service = null!;

			internal bool CheckDelay() => Service.JedaSiap();
		}

		private sealed class RouteOpenRequest
		{
			public AppShell Shell = null!;
			public string Route = null!;

			internal void Run()
			{
				try
				{
					// Unlike DeferredNavigation, this leaves isSectionOpening untouched.
					Shell.NavigateWithRetry(Route, 3);
				}
				catch (Exception)
				{
				}
			}
		}

		private sealed partial class RailItemBuilder
		{
			public AppShell Owner = null!;
			public DataTemplate ItemTemplate = null!;
			public AppShell Host = null!;
			public INameScope ResourceScope = null!;
		}
	}
}
