/*
 * Defines the detail page's row and tab model types, plus two handlers: one switches the active
 * board tab, the other opens a meter page inside the banner panel. Baris is a bindable row whose
 * indent, font size and weight follow its level. BoardEntry holds each open tab's saved view
 * state, and NetEntry holds a web preview. ActivateTab saves the outgoing tab's state before
 * changing activeTab, then either reopens the reference or selects the item. StartProbeAsync
 * reuses lazily created meter pages and moves their content into the shared banner.
 */
using System.ComponentModel;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Valrorio.Lite.App.Multilayer;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>Satu baris di panel tengah.</summary>
    public sealed partial class Baris : INotifyPropertyChanged
    {
        public string Kunci              = "";
        public string Merek              = "";
        public string Tipe               = "";
        public string Model              = "";
        private string teks              = "";
        private string ket               = "";
        private Color  warna             = Colors.White;
        private Color  latar             = Colors.Transparent;
        /// <summary>
        /// The setter compares by color components, so assigning an equal but distinct Color
        /// instance raises no PropertyChanged.
        /// </summary>
        public Color  Latar               { get => latar; set { if (ColorsEqual(latar, value)) return; latar = value; RaisePropertyChanged(nameof(Latar)); } }
        /// <summary>
        /// The left inset grows by 16 per level: level 0 gives 10, and level 2 gives 10 + 32 = 42.
        /// </summary>
        public Thickness Sela            => new(10 + Tingkat * 16, 0, 8, 0);
        /// <summary>
        /// Top-level rows (Tingkat 0) use 14-point bold text, and deeper rows use 13-point regular
        /// text.
        /// </summary>
        public double Ukuran             => Tingkat == 0 ? 14 : 13;
        public FontAttributes Tebal      => Tingkat == 0 ? FontAttributes.Bold : FontAttributes.None;

        /// <summary>
        /// Two nulls or the same instance count as equal and one null as unequal; otherwise red,
        /// green, blue and alpha are compared exactly.
        /// </summary>
        private static bool ColorsEqual(Color a, Color b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue && a.Alpha == b.Alpha;
        }

        /// <summary>
        /// Explicit accessors route subscriptions to the propertyChanged delegate, which
        /// RaisePropertyChanged invokes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add    => propertyChanged += value;
            remove => propertyChanged -= value;
        }
        private void RaisePropertyChanged(string nama) => propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nama));
    }

    /// <summary>
    /// Holds the state of one web preview: its host border and WebView, the load, readiness and
    /// release flags, and the loaded url.
    /// </summary>
    private sealed class NetEntry
    {
        public Border  border;
        public WebView webView;
        public bool    isLoaded;
        public bool    isWebViewReady;
        public bool    isReleased;
        public string  url = "";
    }

    /// <summary>
    /// Holds the saved state of one open board tab, written by SaveActiveTabState and read back on
    /// activation; an empty Detail marks a reference tab rather than an item.
    /// </summary>
    private sealed class BoardEntry
    {
        public PaketPapan      package;
        public MultilayerView  multilayerView;
        public PaketPapan      secondaryPackage;
        public object          sourceCatalog;
        public BoardData       boardData;
        public bool            hasViewState;
        public int             detailLevel;
        public int             activeMode;
        public bool            hasBoardState;
        public float           scale;
        public float           offsetX;
        public float           offsetY;
        public double          yaw3D;
        public double          pitch3D;
        public double          xray;
        public bool            mirror;
        public bool            showComponents;
        public int             rotation;
        public int             highlightKind;
        public List<string>    highlightItems;
        public List<NetEntry>  previews;
        public NetEntry        selectedPreview;
        public string          Title    = "";
        public string          Subtitle = "";
        public string          Code     = "";
        public string          Detail   = "";
        public string          PackagePath = "";
        public int             viewMode = 1;
        public string          HighlightText = "";
        /// <summary>
        /// The four arrays are parallel with three slots each, so one index reads a stored position
        /// flag, a zoom and both pan offsets together.
        /// </summary>
        public readonly bool[]   hasPosition = new bool[3];
        public readonly double[] zooms       = new double[3];
        public readonly double[] panXs       = new double[3];
        public readonly double[] panYs       = new double[3];
    }

    private async void ActivateTab(BoardEntry target)
    {
        // Tabs that were closed or never opened are ignored.
        if (target == null || !openTabs.Contains(target)) return;

        bool isActive = target == activeTab;
        // Re-activating the current tab whose code is already highlighted and focused, last used,
        // or pending a reload in the current layout step only refreshes the UI and reloads the
        // item, without saving state or reopening.
        if (isActive && string.Equals(highlightedPath, target.Code, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(focusKey, target.Code, StringComparison.OrdinalIgnoreCase)
                || string.Equals(lastKey, target.Code, StringComparison.OrdinalIgnoreCase)
                || (reloadStep == layoutStep && string.Equals(reloadBoardKey, target.Code, StringComparison.OrdinalIgnoreCase))))
        {
            RebuildTabs();
            UpdateLayout();
            RefreshActiveMultilayer();
            if (target.Detail.Length > 0) LoadItemAsync(target);
            return;
        }

        if (isActive)
        {
            SaveActiveTabState();
        }
        else
        {
            // The counter lets a later activation cancel this one: after the await, if another
            // call has bumped it or the tab was closed, this call stops. For example, clicking A
            // then B quickly leaves A holding generation 1 behind B's 2, so only B proceeds.
            int generation = ++tabActivationGeneration;
            modeSwitchGeneration++;
            await RefreshPreviewAsync();
            if (generation != tabActivationGeneration || !openTabs.Contains(target)) return;
            // This runs before activeTab changes, so the outgoing tab's state is saved rather than
            // the target's.
            SaveActiveTabState();
        }

        activeTab = target;
        RebuildTabs();
        // An empty Detail means a reference tab, which is opened by Title and Subtitle; otherwise
        // the item is selected.
        if (target.Detail.Length == 0) OpenReferenceAsync(target.Title, target.Subtitle);
        else SelectItem(target);
        UpdateLayout();
        RefreshActiveMultilayer();
    }

    private async void StartProbeAsync(bool usePassiveMethod)
    {
        // The previous card and selection state are cleared before a new meter is shown.
        CloseMeterCard();
        PilihanSolusi.Lepas();
        PushNetSelection();
        try
        {
            var services = App.Services;
            // Without a service provider the method returns silently and no panel is shown.
            if (services == null) return;

            if (bannerBorder == null) BuildDetailPanel();

            // Each meter page is created once and reused on later calls.
            if (usePassiveMethod && diodeModePage == null)
            {
                diodeModePage = new PasiveMethodPage(services.GetRequiredService<ProbeService>(), services.GetRequiredService<ProbeReferenceCatalog>());
                AttachHeightListener(diodeModePage);
            }
            if (!usePassiveMethod && voltMeterPage == null)
            {
                voltMeterPage = new ActiveMethodPage(services.GetRequiredService<ProbeService>(), services.GetRequiredService<ProbeReferenceCatalog>());
                AttachHeightListener(voltMeterPage);
            }

            ContentPage page = usePassiveMethod ? diodeModePage : voltMeterPage;
            bannerView = page.Content;
            hostedMeterPage = page;
            // The view is detached from its page first because a MAUI view can have only one
            // parent at a time.
            page.Content = null;
            bannerContent.Content = bannerView;
            bannerLabel.Text = usePassiveMethod ? "DIODE MODE" : "VOLT METER";
            ApplyPanelHeight(page);
            bannerBorder.IsVisible = true;
            NotifyAppearing(hostedMeterPage);
        }
        catch (Exception ex)
        {
            // Any failure, such as GetRequiredService throwing for an unregistered service, is
            // shown in an alert with a translated title instead of escaping the async void method.
            await DisplayAlert(Bahasa.Translate("Alat ukur tidak terbuka"), ex.Message, "OK");
        }
    }
}
