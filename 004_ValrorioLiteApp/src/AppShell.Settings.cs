/*
 * Handles the shell's settings actions: signing out of an account, forgetting a stored board key,
 * changing language or theme, connecting, and checking for and downloading a firmware image. The
 * shared flags isRegistering, isBusy and isDownloading stop a handler from running again while its
 * earlier call is still going. Each handler that disables controls turns them back on in a catch
 * or finally block. Language and theme changes are stored and the app quits once the user
 * confirms.
 */
using Valrorio.App.Akun;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Hal;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App;

public partial class AppShell
{
	/// <summary>
	/// Disables the button and shows a hint, then clears both stored records through HapusAsync and
	/// LupakanAsync and opens AkunPage as a modal page. If any step throws, the button comes back
	/// on and the error appears in the hint label.
	/// </summary>
	private async void ApplyAccountState(ISecretStore secretStore, Button button, Label label)
	{
		// The updater keeps the button, label and store so it can refresh them after the page
		// closes.
		var statusUpdater = new SecretStatusUpdater { ActionButton = button, Shell = this, StatusLabel = label, SecretStore = secretStore };
		if (button != null)
		{
			button.IsEnabled = false;
		}
		if (accountHintLabel != null)
		{
			accountHintLabel.Text = Bahasa.Translate("Keluar…");
			accountHintLabel.IsVisible = true;
		}
		try
		{
			await new SimpananSesi(secretStore).HapusAsync();
			await new SimpananResi(secretStore).LupakanAsync();
			var halaman = new AkunPage(secretStore);
			// Subscribed before the push so that closing the page always triggers the refresh.
			halaman.Disappearing += statusUpdater.RefreshSecretStatus;
			await Navigation.PushModalAsync(halaman);
		}
		catch (Exception ex)
		{
			// On success this method leaves the button disabled.
			if (button != null) button.IsEnabled = true;
			if (accountHintLabel != null)
			{
				accountHintLabel.Text = Bahasa.Translate("Gagal keluar:") + " " + ex.Message;
				accountHintLabel.TextColor = Theme.Current.WarnAccent;
				accountHintLabel.IsVisible = true;
			}
		}
	}

	/// <summary>
	/// Returns early while a registration is running or when there is no probe service. Otherwise
	/// it asks the probe to drop the key for the board id it reads.
	/// </summary>
	private async Task ForgetBoardKeyAsync()
	{
		if (isRegistering) return;
		// A local copy keeps the same probe instance across the await even if the field changes
		// meanwhile.
		var probe = probeService;
		if (probe == null) return;
		var boardId = ReadBoardId();
		if (string.IsNullOrEmpty(boardId))
		{
			SetHintText("The board id could not be read, so there is nothing to forget yet. Press Connect again.", Theme.Current.WarnAccent);
			return;
		}
		// The flag is set before the panel update so the panel shows the busy state. The finally
		// block clears it and refreshes again.
		isRegistering = true;
		UpdateActivationPanel();
		try
		{
			await probe.ForgetActivationAsync(boardId).ConfigureAwait(true);
			SetHintText("This computer forgot the key for that board. Press Connect again — the board will be asked for a new one.", Theme.Current.AccentText);
			SetStatusText("Board key forgotten on this computer. Press Connect again.");
		}
		catch (Exception ex)
		{
			SetHintText("The key could not be forgotten: " + ex.Message, Theme.Current.DangerSoft);
		}
		finally
		{
			isRegistering = false;
			UpdateActivationPanel();
			UpdateConnectionState();
		}
	}

	/// <summary>
	/// Updates the bar and then waits 24 ms, which gives the UI a chance to draw between progress
	/// steps.
	/// </summary>
	private async Task SetLeftProgressAsync(double value)
	{
		if (leftProgress != null)
		{
			leftProgress.Progress = value;
		}
		await Task.Delay(24).ConfigureAwait(true);
	}

	/// <summary>
	/// Returns null when the prompt is cancelled or the trimmed text is empty. Other input comes
	/// back trimmed and upper-cased, so " ab1 " becomes "AB1". Input is capped at 40 characters.
	/// </summary>
	private async Task<string?> FetchTextAsync(string title, string message, string initialText)
	{
		var text = await DisplayPromptAsync(title, message, "SAVE", "CANCEL", "", 40, null, initialText);
		if (text == null) return null;
		text = text.Trim().ToUpperInvariant();
		return text.Length == 0 ? null : text;
	}

	private async void ApplyLanguageAsync(BahasaKind kind)
	{
		try
		{
			if (Bahasa.Kini == kind) return;
			// The alert goes on the topmost modal page if one is open, otherwise on the shell, so
			// it shows above any open modal.
			bool konfirmasi = await (Navigation != null && Navigation.ModalStack != null && Navigation.ModalStack.Count > 0 ? Navigation.ModalStack[Navigation.ModalStack.Count - 1] : this).DisplayAlert(
				Bahasa.Translate("Ganti bahasa"),
				Bahasa.Translate("Bahasa berlaku waktu ONION FIXIT dibuka lagi, jadi ONION FIXIT harus ditutup sekarang.\n\nTutup ONION FIXIT? Yang belum disimpan — daftar kerja dan hasil ukur yang masih di memori — akan hilang."),
				Bahasa.Translate("Tutup ONION FIXIT"), Bahasa.Translate("Batal")).ConfigureAwait(true);
			if (!konfirmasi) return;
			Bahasa.Pakai(kind);
			// The choice is stored first and then the app quits.
			Microsoft.Maui.Controls.Application.Current?.Quit();
		}
		catch (Exception) { }
	}

	private async void ApplyThemeAsync(ThemeKind kind)
	{
		try
		{
			if (Theme.Kind == kind) return;
			bool konfirmasi = await (Navigation != null && Navigation.ModalStack != null && Navigation.ModalStack.Count > 0 ? Navigation.ModalStack[Navigation.ModalStack.Count - 1] : this).DisplayAlert(
				Bahasa.Translate("Ganti tema"),
				Bahasa.Translate("Tema berlaku waktu ONION FIXIT dibuka lagi, jadi ONION FIXIT harus ditutup sekarang.\n\nTutup ONION FIXIT? Yang belum disimpan — daftar kerja dan hasil ukur yang masih di memori — akan hilang."),
				Bahasa.Translate("Tutup ONION FIXIT"), Bahasa.Translate("Batal")).ConfigureAwait(true);
			if (!konfirmasi) return;
			// The app's resource dictionary is passed along with the chosen kind.
			Theme.Pakai(kind, Microsoft.Maui.Controls.Application.Current?.Resources);
			Microsoft.Maui.Controls.Application.Current?.Quit();
		}
		catch (Exception) { }
	}

	/// <summary>
	/// An async void wrapper so the connect logic can be started without awaiting it.
	/// </summary>
	private async void ReconnectAsync(bool force)
	{
		await ConnectAsync(force).ConfigureAwait(true);
	}

	private async void OnRegisterClicked(object? sender, EventArgs e)
	{
		await RegisterBoardAsync().ConfigureAwait(true);
	}

	/// <summary>
	/// The same button toggles the connection: while connected it disconnects, otherwise it probes
	/// the board.
	/// </summary>
	private async void OnConnectClicked(object? sender, EventArgs e)
	{
		if (isBusy) return;
		if (probeService != null && probeService.IsConnected)
		{
			OnDisconnectClicked(sender, e);
			return;
		}
		await ProbeBoardAsync().ConfigureAwait(true);
	}

	private async void OnCheckUpdatesClicked(object? sender, EventArgs e)
	{
		if (isDownloading) return;
		isDownloading = true;
		checkUpdatesButton.IsEnabled = false;
		installButton.IsEnabled = false;
		// Clearing the previous package means a failed check leaves nothing to install.
		firmwarePackage = null;
		try
		{
			SetLicenseWarning("Asking for the latest release…", Theme.Current.TextMuted);
			var client = new LicenseClient(LicenseServer.Url, null);
			firmwareManifest = await client.LatestFirmwareAsync(HardwarePapan, CancellationToken.None);
			if (firmwareManifest == null || string.IsNullOrEmpty(firmwareManifest.Version))
			{
				hardwareRevisionLabel.Text = "Server: —";
				SetLicenseWarning("Server did not answer, or no release has been published yet.", Theme.Current.WarnAccent);
				return;
			}
			// Size is shown in KB rounded up, so 1025 bytes gives (1025+1023)/1024 = 2 KB.
			hardwareRevisionLabel.Text = "Server: " + firmwareManifest.Version
				+ (firmwareManifest.Size <= 0 ? string.Empty : "  ·  " + ((firmwareManifest.Size + 1023) / 1024).ToString() + " KB");
			var versiPapan = VersiPapan;
			// Versions are compared after trimming and ignoring case, so "V1.2 " matches "v1.2".
			if (!string.IsNullOrEmpty(versiPapan) && string.Equals(versiPapan.Trim(), firmwareManifest.Version.Trim(), StringComparison.OrdinalIgnoreCase))
			{
				SetLicenseWarning("Board already runs this version. Nothing to install.", Theme.Current.VerdictWithin);
				return;
			}
			SetLicenseWarning("Downloading image…", Theme.Current.TextMuted);
			var image = await client.DownloadFirmwareAsync(firmwareManifest, CancellationToken.None);
			if (image == null)
			{
				SetLicenseWarning("Image could not be downloaded from the server.", Theme.Current.WarnAccent);
				return;
			}
			var signature = FirmwarePackage.SignatureFromHex(firmwareManifest.SignatureHex);
			// The package is built from the image and the hex signature, then checked against the
			// manifest MD5 and SHA-256, and against the size when it is positive. Any exception
			// from these steps ends in the catch block.
			var package = FirmwarePackage.FromBytes(image, signature);
			package.RequireMatches(firmwareManifest.Size <= 0 ? (int?)null : firmwareManifest.Size, firmwareManifest.Md5, firmwareManifest.Sha256);
			// An unsigned package is still stored and can be installed, but a warning is shown.
			if (!package.IsSigned)
			{
				SetLicenseWarning("This release is NOT signed. A production board will reject it at the last step, after the whole image has been sent.", Theme.Current.WarnAccent);
			}
			else
			{
				SetLicenseWarning("Ready to install" + (string.IsNullOrEmpty(firmwareManifest.Notes) ? "." : ". " + firmwareManifest.Notes), Theme.Current.VerdictWithin);
			}
			firmwarePackage = package;
			installButton.IsEnabled = true;
		}
		catch (Exception ex)
		{
			SetLicenseWarning("Check failed: " + ex.Message, Theme.Current.WarnAccent);
		}
		finally
		{
			// Only the check button is re-enabled here. The install button stays as set above.
			isDownloading = false;
			checkUpdatesButton.IsEnabled = true;
		}
	}
}
