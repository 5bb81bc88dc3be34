/*
 * Runs a probe meter page. A reading that keeps meeting the trigger for an 800 ms window is
 * averaged and stored in a target cell, and the target then moves to the next empty cell. A 50 ms
 * dispatcher timer calls Poll, which drains readings from ProbeService, passes them through a
 * chain of gates and feeds the averaging window; StoreReading writes the slot, plays a tone and
 * picks the next target. In memory mode the cells follow the work list held by SetNetPapan, and
 * stored values are remapped by net name when that list changes. In reference mode the cells
 * follow the points of a ReferenceSet chosen with the brand, type and problem pickers, and each
 * cell is painted by a tolerance verdict. The slot array is shared: the layout builders attach
 * views to it, the measuring code writes values into it, and every rebuild detaches the old views
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Services;
using Valrorio.Hal;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Valrorio.Reference;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Shared base for the probe meter pages.
///
/// A reading that meets the trigger condition is averaged over a fixed
/// window and stored in the target cell. In memory mode the cells are
/// M1..M24, or the nets of the current work list. In reference mode each
/// cell is one point of the selected reference entry, coloured by how far
/// the stored value is from its reference value.
/// </summary>
public abstract class MemoryMeterPage : ContentPage, IJedaSiap
{
    /// <summary>
    /// Settings each derived page passes to the base constructor. UseReference and UseProcedure are
    /// copied once at construction; every other field is read live while the page runs.
    /// </summary>
    protected sealed class MeterSpec
    {
        /// <summary>
        /// Tool requested from the probe when the page appears and on every connected tick.
        /// JedaSiap compares it with the tool the probe reports as applied. DiodeMode also enables
        /// the continuity button, the diode reference column and the diode result kind.
        /// </summary>
        public Valrorio.Core.Model.ToolKind TipTool = Valrorio.Core.Model.ToolKind.VoltMeter;
        public string ToolTitle;
        public string NoticeTitle;
        public string NoticeBody;
        public Color ReadingColor;
        public double ChartMaxVolts;

        /// <summary>
        /// Sets the direction of MeetsTrigger: true fills while the reading is strictly above the
        /// threshold, false while it is strictly below.
        /// </summary>
        public bool TriggerWhenAbove;
        /// <summary>
        /// When set, a reading that fails the trigger shows as OL instead of a number, and the idle
        /// and re-arm messages refer to returning to OL.
        /// </summary>
        public bool ShowOpenCircuit;
        /// <summary>
        /// A value here fixes the threshold and the threshold picker is not built. Null builds that
        /// picker from ThresholdCaption, ThresholdLabels, ThresholdValues and ThresholdIndex, and
        /// also selects the wider control column through KendaliAsli.
        /// </summary>
        public double? ThresholdLocked;
        public string ThresholdCaption;
        public string[] ThresholdLabels;
        public double[] ThresholdValues;
        public int ThresholdIndex;

        /// <summary>
        /// When set, three things use it: a live reading at or below it sounds a one-shot alert, a
        /// stored value at or below it flashes a warning, and an uncompared cell holding such a
        /// value gets a danger stroke.
        /// </summary>
        public double? ShortAlertVolts;

        // ── Extra panel in the fixed header ────────────────────────────
        // Every hook is optional; a page that only wants the meter leaves
        // all of them null.
        //
        //   ExtraHeaderPanel       the view set into the header row, left of
        //                          the reading. null = no extra column.
        //   ExtraHeaderRefresh     called every tick with the probe.
        //   ExtraHeaderAppearing,
        //   ExtraHeaderDisappearing  paired with OnAppearing/OnDisappearing.
        //   ExtraHeaderBindStatus  called once when the page appears, with a
        //                          way of writing the page's status line.
        public View ExtraHeaderPanel;
        public Action<ProbeService> ExtraHeaderRefresh;
        public Action ExtraHeaderAppearing;
        public Action ExtraHeaderDisappearing;
        public Action<Action<string>> ExtraHeaderBindStatus;

        // ── Reference list ─────────────────────────────────────────────
        public bool UseReference;

        /// <summary>The method name inside the board pack, e.g. ACTIVE or PASIVE.</summary>
        public string ReferenceMethodFolder;

        // ── Procedure stage (the power-up stage a value was taken at) ───
        // When on, the picker row shows a Proc field instead of the
        // reference status text.
        public bool UseProcedure;
    }

    /// <summary>
    /// Upper bound on cells in any mode. The reference grid has seven columns, so 35 cells fill at
    /// most five rows, and ReferenceSet.ParseText is given this as its point limit.
    /// </summary>
    protected const int SlotCount = 35;
    /// <summary>
    /// Cell count in memory mode. The free grid lays these out as MemoryColumns by MemoryRows (6 ×
    /// 4), and the net list caps its rows at this count.
    /// </summary>
    protected const int MemorySlotCount = 24;
    private const int ReferenceColumns = 7;
    private const int MemoryColumns = 6;
    private const int MemoryRows = 4;
    /// <summary>
    /// With the 50 ms Tick, conditions are requested on every fourth tick, about once every 200 ms.
    /// </summary>
    private const int ConditionsEveryTicks = 4;
    /// <summary>
    /// Sample period in microseconds. It is sent with every RequestTool call and reported by
    /// PeriodeDituntutUs.
    /// </summary>
    private const int PeriodUs = 500;
    /// <summary>
    /// Capacity of the trace collected during one window. RecordHistory thins it by half and
    /// doubles its stride whenever it fills.
    /// </summary>
    private const int HistorySize = 256;
    /// <summary>
    /// How long the reading must keep meeting the trigger before its average is stored. At one poll
    /// per 50 ms tick that is about 16 polls.
    /// </summary>
    private const double WindowMs = 800;
    private const double PickerRowHeight = 26;
    /// <summary>
    /// Prefix of the per-tool preference key that remembers whether the page last ran in reference
    /// mode.
    /// </summary>
    private const string ModeKeyPrefix = "valrorio.meter.mode.";
    private const string ToleranceCaption = "TOL % GREEN/BLUE";
    private const int DefaultToleranceIndex = 0;
    private const int NetColumns = 1;
    private const double NetRowHeight = 36;
    private const double NetRowSpacing = 3;
    private const double MaxContentHeight = 800;
    /// <summary>
    /// The short alert re-arms only when the live reading rises above this multiple of
    /// ShortAlertVolts. With a 0.05 V limit that means above 0.15 V.
    /// </summary>
    private const double ShortRearmFactor = 3;
    /// <summary>
    /// How long, in milliseconds, a FlashStatus message blocks ordinary SetStatus updates.
    /// </summary>
    private const long StatusHoldMs = 1800;

    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(50);
    private static readonly Color CellBg = Theme.Current.Surface;
    private static readonly Color CellMeasuringBg = Theme.Current.Selected;
    private static readonly Color ReadingDim = Theme.Current.TextFaint;

    /// <summary>
    /// The three tolerance tables are parallel, and ToleranceIndex picks one column from each.
    /// Label 10/25 pairs a low fraction of 0.10 with a high fraction of 0.25. The picker itself
    /// carries the low fractions; the high fraction is found through the shared index.
    /// </summary>
    private static readonly string[] ToleranceLabels        = { "5/15", "10/25", "15/35", "20/50", "30/70" };
    private static readonly double[] ToleranceLowFractions  = { 0.05,  0.10,  0.15,  0.20,  0.30 };
    private static readonly double[] ToleranceHighFractions = { 0.15,  0.25,  0.35,  0.50,  0.70 };

    private readonly ProbeService _ble;
    private readonly ProbeReferenceCatalog _catalog;
    private readonly MeterSpec _spec;

    /// <summary>
    /// Current mode, which the toggle can change at run time. _useReference only says whether this
    /// page supports reference mode at all.
    /// </summary>
    private bool _referenceMode;
    private readonly bool _useReference;
    private readonly bool _useProcedure;

    private readonly Label _readingLabel = new Label();
    private readonly Label _readingCaption = new Label();
    private readonly Label _statusLabel = new Label();
    private readonly ContentView _readingHost = new ContentView();
    private readonly SegmentToggle _modeToggle = new SegmentToggle();
    /// <summary>
    /// The reference picker row. It is null on pages without reference support, so
    /// UpdateModeVisibility checks it before use.
    /// </summary>
    private View _pemilihRujukan;

    /// <summary>
    /// Per-tick timing instruments. OnTimerTick resets the section times, Poll fills them around
    /// its costly steps, and each peak window keeps the last 64 tick values.
    /// </summary>
    private readonly FrameMeter _frameMeter = new FrameMeter();
    private readonly Label _warningLabel = new Label();
    private readonly GcPeakWindow _gcPeak = new GcPeakWindow();
    private readonly PeakWindow _restPeak = new PeakWindow();
    private readonly PeakWindow _extraPeak = new PeakWindow();
    private readonly PeakWindow _conditionsPeak = new PeakWindow();
    private readonly PeakWindow _drainPeak = new PeakWindow();
    private readonly PeakWindow _displayPeak = new PeakWindow();
    private readonly Stopwatch _sectionWatch = new Stopwatch();
    private double _conditionsMs;
    private double _drainMs;
    private double _displayMs;
    private double _extraMs;
    /// <summary>
    /// GC collection counts taken at the start of a tick. The differences at its end are stored
    /// alongside that tick's work time.
    /// </summary>
    private int _gen0Start;
    private int _gen1Start;
    private int _gen2Start;

    private readonly DomainUpDown _thresholdPicker = new DomainUpDown();
    private readonly DomainUpDown _tolerancePicker = new DomainUpDown();
    /// <summary>
    /// Live cells of the current mode, indexed by cell position. Each slot holds its measured value
    /// and history plus the views of the current layout; DetachSlotViews clears those views before
    /// every rebuild.
    /// </summary>
    private readonly MemorySlot[] _slots = new MemorySlot[SlotCount];
    /// <summary>
    /// Values and histories of the mode not currently shown, exchanged with _slots by SwapSlotSets.
    /// These snapshots hold no views.
    /// </summary>
    private readonly SlotSnapshot[] _otherModeSlots = new SlotSnapshot[SlotCount];

    private readonly Label _brandLabel = new Label();
    private readonly Label _deviceLabel = new Label();
    private readonly Label _problemLabel = new Label();
    private readonly Label _procedureLabel = new Label();
    private IList<string> _brands = new List<string>();
    private IList<string> _deviceTypes = new List<string>();
    private IList<string> _problems = new List<string>();
    /// <summary>
    /// Selection indexes into the three lists. -1 means there is nothing to select, and ItemAt
    /// turns it into null.
    /// </summary>
    private int _brandIndex = -1;
    private int _deviceIndex = -1;
    private int _problemIndex = -1;
    /// <summary>
    /// Which picker pane currently replaces the body. While it is set, Poll holds filling and cell
    /// taps are ignored.
    /// </summary>
    private PickerKind? _openPicker;
    /// <summary>
    /// True when the loaded entries use chipset brands. Brands, types and problems then come from
    /// TipeChipset and chipset keys instead of plain entry fields.
    /// </summary>
    private bool _chipsetCatalog;
    /// <summary>
    /// Whether the current list came from the demo catalog. It is compared with DemoMode.Active to
    /// detect that demo mode changed since the last load.
    /// </summary>
    private bool _demoLoaded;
    private IList<ReferenceEntry> _entries = new List<ReferenceEntry>();
    /// <summary>
    /// Parsed points of the selected entry. It is null when nothing is selected or the entry could
    /// not be read or parsed, and in reference mode that blocks filling.
    /// </summary>
    private ReferenceSet _reference;
    /// <summary>
    /// Problem text reported by the catalog for the last non-demo load. BuildNoReference shows it
    /// in place of the entry count.
    /// </summary>
    private string _catalogProblem;

    private IDispatcherTimer _timer;
    private int _tickCount;
    /// <summary>
    /// Latest tip reading in volts; NaN means there is no reading.
    /// </summary>
    private double _liveVolts = double.NaN;
    /// <summary>
    /// The cell the next window fills. A value equal to ActiveLimit means every active cell is
    /// filled.
    /// </summary>
    private int _targetSlot;
    /// <summary>
    /// Window start in Environment.TickCount64 milliseconds. It is followed by the running sum and
    /// count of fresh readings in the current window.
    /// </summary>
    private long _windowStart;
    private double _windowSum;
    private int _windowCount;
    /// <summary>
    /// Trace of the current window, thinned by RecordHistory. SaveHistory copies it into the slot
    /// when a value is stored.
    /// </summary>
    private readonly double[] _history = new double[HistorySize];
    private int _historyCount;
    private int _historyStride = 1;
    private long _historySeen;
    /// <summary>
    /// True from the first poll that passes every gate until the window is stored or cancelled.
    /// </summary>
    private bool _measuring;
    /// <summary>
    /// Cleared after each store so a probe still resting on the same point does not fill the next
    /// cell at once. It is set again when the reading fails the trigger, disappears or the link
    /// drops.
    /// </summary>
    private bool _armed = true;
    /// <summary>
    /// One-shot latch for the short alert, reset by CheckShortAlert once the reading rises well
    /// above the limit.
    /// </summary>
    private bool _shortArmed = true;

    private readonly Button _continuityButton = new Button();
    private string _referenceStatusText = string.Empty;
    private Color _referenceStatusColor = Theme.Current.TextMuted;
    private Label _referenceStatusLabel;
    private readonly ContentView _bodyHost = new ContentView();
    private ScrollView _bodyScroll;

    /// <summary>
    /// Starts at -1 so the first height check always raises TinggiIsiBerubah.
    /// </summary>
    private double _lastHeight = -1;
    /// <summary>
    /// Last target that ScrollToTarget tried, so scrolling is attempted once per target change.
    /// </summary>
    private int _lastScrolledSlot = -1;
    /// <summary>
    /// Guards OnAppearing and OnDisappearing against repeated calls.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Generation of the last reading added to the window. A reading still present on later ticks
    /// is not summed twice.
    /// </summary>
    private int _lastGeneration = -1;
    /// <summary>
    /// Tick time until which SetStatus is blocked; 0 means no hold.
    /// </summary>
    private long _statusHoldUntil;
    /// <summary>
    /// _lastNetCap and _lastMode let SyncWorkList skip cheaply. _lastRequestCap tracks the last net
    /// request handled. _layoutKey holds the mode and net names of the layout now shown, which
    /// RemapMemory compares.
    /// </summary>
    private int _lastNetCap;
    private int _lastMode = -1;
    private int _lastRequestCap;
    private string _layoutKey = "";
    /// <summary>
    /// Alerts raised while the page is hidden wait in _pendingAlerts until OnAppearing flushes
    /// them.
    /// </summary>
    private bool _alertsReady;
    private readonly Queue<KeyValuePair<string, string>> _pendingAlerts = new Queue<KeyValuePair<string, string>>();

    /// <summary>
    /// Raised by RaiseHeightChangedIfNeeded when the height the page wants changes.
    /// </summary>
    public event EventHandler TinggiIsiBerubah;

    /// <summary>
    /// Toggled by the continuity button; the button colours follow it.
    /// </summary>
    public bool Continuity { get; set; }

    /// <summary>
    /// Validates the arguments, restores the saved mode, builds the whole layout and, in reference
    /// mode, starts loading the list without awaiting it. The timer is not created until
    /// OnAppearing.
    /// </summary>
    protected MemoryMeterPage(ProbeService probe, ProbeReferenceCatalog catalog, MeterSpec spec)
    {
        if (probe == null)
        {
            throw new ArgumentNullException(nameof(probe));
        }

        if (catalog == null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        if (spec == null)
        {
            throw new ArgumentNullException(nameof(spec));
        }

        _ble = probe;
        _catalog = catalog;
        _spec = spec;
        _useReference = spec.UseReference;
        // Reference mode is restored only for pages that support it. LoadReferenceMode defaults to
        // true, so a supporting page opens in reference mode the first time.
        _referenceMode = _useReference && LoadReferenceMode(spec.ToolTitle);
        _useProcedure = _useReference && spec.UseProcedure;

        // Checked before any layout is built, so a misconfigured spec fails before it touches the
        // UI.
        if (_useReference && string.IsNullOrEmpty(spec.ReferenceMethodFolder))
        {
            throw new ArgumentException("MeterSpec.UseReference is on but ReferenceMethodFolder is empty. Without a method name, this page would read reference entries belonging to another method — a different quantity with the same unit and range. (The name still says 'Folder' because the value is still ACTIVE/PASIVE; since Sprint 12 it picks the method inside the board pack, not a subfolder on disk.)", nameof(spec));
        }

        // Both slot sets are filled up front, so swapping, painting and clearing never meet a null
        // slot.
        for (int i = 0; i < SlotCount; i++)
        {
            _slots[i] = new MemorySlot();
            _otherModeSlots[i] = new SlotSnapshot();
        }

        Title = spec.ToolTitle;
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(8);
        // Content is built before the list load starts, so ApplyList finds the picker labels and
        // the body host already in place.
        Content = BangunLayar();

        if (_referenceMode)
        {
            // Fire and forget. Failures reach Alert, which queues them until the page appears.
            _ = ReloadListAsync();
        }

        // Sets the initial picker visibility, reading text and status. No hold is active yet, so
        // the waiting message shows at once.
        UpdateModeVisibility();
        UpdateReading();
        SetStatus(Bahasa.Translate("Menunggu probe tersambung."));
    }

    /// <summary>
    /// Both read the shared PilihanSolusi.Mode. Value 2 keeps the target on the same cell after
    /// each store; value 0 allows the free M1..M24 grid when no work list exists.
    /// </summary>
    private static bool TraceMode => PilihanSolusi.Mode == 2;

    private static bool ModeBebas => PilihanSolusi.Mode == 0;

    /// <summary>
    /// -1 when no reference is loaded.
    /// </summary>
    private int ProcedureIndex => _reference != null ? _reference.Procedure : -1;

    /// <summary>
    /// Empty unless the catalog is chipset-based; otherwise asks TipeChipset for the chipset of the
    /// selected brand and type.
    /// </summary>
    private string ChipsetFor()
    {
        if (!_chipsetCatalog)
        {
            return string.Empty;
        }

        return TipeChipset.ChipsetUntuk(ItemAt(_brands, _brandIndex), ItemAt(_deviceTypes, _deviceIndex));
    }

    /// <summary>
    /// Returns true at the first entry whose brand matches ChipsetPola.Cari, so one match switches
    /// the whole catalog to chipset pickers. A null or empty list gives false.
    /// </summary>
    private static bool HasChipsetBrands(IList<ReferenceEntry> entries)
    {
        if (entries == null)
        {
            return false;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            if (ChipsetPola.Cari(entries[i].Brand) != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gives one of three source notes: demo, no loaded pack, or the pack's generation, entry count
    /// and publish time converted to local time.
    /// </summary>
    private string ReferenceSourceNote
    {
        get
        {
            if (DemoMode.Active)
            {
                return "DEMO · sample list, not taken from any board.";
            }

            PackReferenceSource source = _catalog == null ? null : _catalog.Source;
            if (source == null)
            {
                return "The reference list is stored ON THE BOARD, not on this computer.";
            }

            return "Loaded from the board · generation " + source.Generation.ToString() +
                   " · " + source.EntryCount.ToString() +
                   " entries, published " + source.Published.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  SIZE — what this page wants the window to be
    // ════════════════════════════════════════════════════════════════

    private bool TriggerConfigurable
    {
        // Decides whether the right-hand control column is shown and sized. Diode pages show it
        // even with a locked threshold because the continuity button lives there.
        get { return KendaliAsli || PakaiContinuity; }
    }

    private bool KendaliAsli
    {
        // True for reference pages and for pages with an adjustable threshold. It selects the 200
        // px control column and the taller header.
        get { return _useReference || !_spec.ThresholdLocked.HasValue; }
    }

    private double KolomKendaliLebar
    {
        get { return KendaliAsli ? 200 : 84; }
    }

    private double HeaderHeight
    {
        // Fixed header heights chosen by which controls the header holds. The continuity button
        // adds 32 to the 161 of a full control column; a narrow column uses 100, or 110 with an
        // extra panel.
        get
        {
            if (KendaliAsli)
            {
                return PakaiContinuity ? 193 : 161;
            }

            return _spec.ExtraHeaderPanel != null ? 110 : 100;
        }
    }

    /// <summary>
    /// Header height plus fixed allowances of 24 and 16, so 161 becomes 201.
    /// </summary>
    private double HeightWithoutMemory => HeaderHeight + 24 + 16;

    /// <summary>How tall this page wants its content to be, in DIPs.</summary>
    public double TinggiIsiDiinginkan
    {
        // Reference mode asks for the full 800. Memory mode adds the cell area to
        // HeightWithoutMemory and caps the result at 800.
        get
        {
            if (_referenceMode)
            {
                return MaxContentHeight;
            }

            // Only 24 rows can show, so more nets are cut to 24, matching BuildNetList.
            int rows = SetNetPapan.Baris.Count;
            if (rows > MemorySlotCount)
            {
                rows = MemorySlotCount;
            }

            // 20 extra when nets exceed the cells, matching the note BuildNetList adds below the
            // list.
            double overflowNote = SetNetPapan.Baris.Count > MemorySlotCount ? 20 : 0;
            double memory;
            if (rows <= 0 && ModeBebas)
            {
                memory = 137;
            }
            else if (rows <= 0)
            {
                memory = 62;
            }
            else
            {
                // With one net column, lines equal rows. Rows are 36 high with 3 between them, so
                // 5 nets give 5 × 36 + 4 × 3 = 192.
                int lines = (rows + NetColumns - 1) / NetColumns;
                memory = lines * NetRowHeight + (lines - 1) * NetRowSpacing;
            }

            double height = HeightWithoutMemory + memory + overflowNote;
            // Example with the full control column and no continuity: 201 + 192 = 393 for 5 nets.
            // With 30 nets the cells need 24 × 36 + 23 × 3 = 933, plus 20 for the note, so the
            // total of 1154 is capped at 800.
            return height > MaxContentHeight ? MaxContentHeight : height;
        }
    }

    private void RaiseHeightChangedIfNeeded()
    {
        // Compared with the last value, so the event fires only on a real change. RebuildBody
        // calls this in memory mode only.
        double height = TinggiIsiDiinginkan;
        if (height == _lastHeight)
        {
            return;
        }

        _lastHeight = height;
        TinggiIsiBerubah?.Invoke(this, EventArgs.Empty);
    }

    // ════════════════════════════════════════════════════════════════
    //  LAYOUT
    // ════════════════════════════════════════════════════════════════

    private View BangunLayar()
    {
        // Five rows: notice, header, reference picker row, status row and a star-sized scrolling
        // body that takes the remaining height. The picker row exists only on reference pages and
        // starts hidden outside reference mode.
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        grid.Add(BangunPeringatan(), 0, 0);
        grid.Add(BangunKepala(), 0, 1);

        if (_useReference)
        {
            _pemilihRujukan = BangunPemilihRujukan();
            _pemilihRujukan.IsVisible = _referenceMode;
            grid.Add(_pemilihRujukan, 0, 2);
        }

        grid.Add(BuildStatusRow(), 0, 3);
        grid.Add(BuildBody(), 0, 4);
        return grid;
    }

    private View BangunKepala()
    {
        // Columns are added left to right, and the running kolom index places the reading and
        // controls correctly whether or not the extra panel column exists.
        var grid = new Grid { ColumnSpacing = 8 };
        var kolomKiri = _spec.ExtraHeaderPanel != null;

        if (kolomKiri)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        // A configurable page gets a fixed-width control column. Otherwise the column is
        // auto-sized and its stack is hidden, so the reading takes the width.
        var kendali = TriggerConfigurable;
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = kendali ? new GridLength(KolomKendaliLebar) : GridLength.Auto
        });

        var kolom = 0;

        if (kolomKiri)
        {
            grid.Add(_spec.ExtraHeaderPanel, kolom, 0);
            kolom += 1;
        }

        grid.Add(BangunBacaan(), kolom, 0);
        kolom += 1;

        var rangkaian = BuatRangkaian();
        rangkaian.IsVisible = kendali;
        grid.Add(rangkaian, kolom, 0);
        return grid;
    }

    private View BangunBacaan()
    {
        // The reading label sits inside _readingHost, which fills the star row while the label is
        // centred vertically within it; the caption sits in the auto row below.
        _readingLabel.FontSize = 56;
        _readingLabel.FontAttributes = FontAttributes.Bold;
        _readingLabel.HorizontalTextAlignment = TextAlignment.Center;
        _readingLabel.MaxLines = 1;
        _readingLabel.LineBreakMode = LineBreakMode.NoWrap;

        _readingCaption.FontSize = 16;
        _readingCaption.TextColor = Theme.Current.TextMuted;
        _readingCaption.HorizontalTextAlignment = TextAlignment.Center;

        _readingHost.Content = _readingLabel;
        _readingHost.HorizontalOptions = LayoutOptions.Fill;
        _readingHost.VerticalOptions = LayoutOptions.Fill;
        _readingLabel.VerticalOptions = LayoutOptions.Center;

        var grid = new Grid { RowSpacing = 0 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Add(_readingHost, 0, 0);
        grid.Add(_readingCaption, 0, 1);

        return new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.Surface,
            Padding = new Thickness(10, 4),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            VerticalOptions = LayoutOptions.Fill,
            Content = grid,
        };
    }

    /// <summary>
    /// Diode pages get the continuity button, the diode reference value in the net list and the
    /// diode result kind when storing.
    /// </summary>
    private bool PakaiContinuity => _spec.TipTool == Valrorio.Core.Model.ToolKind.DiodeMode;

    private void UpdateContinuityButton()
    {
        // Accent colours mark Continuity on; control colours mark it off.
        _continuityButton.BackgroundColor = Continuity ? Theme.Current.Accent : Theme.Current.Control;
        _continuityButton.TextColor = Continuity ? Theme.Current.AccentText : Theme.Current.TextSecondary;
    }

    private View BuildContinuityButton()
    {
        // Non-diode pages get an empty placeholder, so the control stack keeps the same children.
        if (!PakaiContinuity)
        {
            return new ContentView();
        }

        // Against the narrow 84 px column the button becomes a tall block (76 high) with a 9-point
        // font and no letter spacing.
        bool compact = !KendaliAsli;
        _continuityButton.Text = "CONTINUITY";
        _continuityButton.FontSize = compact ? 9 : 11;
        _continuityButton.FontAttributes = FontAttributes.Bold;
        _continuityButton.CharacterSpacing = compact ? 0 : 1;
        _continuityButton.HeightRequest = compact ? 76 : 30;
        _continuityButton.Padding = new Thickness(0);
        _continuityButton.CornerRadius = 4;
        _continuityButton.HorizontalOptions = LayoutOptions.Fill;
        // The handler is attached each time this runs; it runs once, through the constructor's
        // layout build.
        _continuityButton.Clicked += OnContinuityClicked;
        UpdateContinuityButton();
        return _continuityButton;
    }

    private View BuatRangkaian()
    {
        // The toggle is configured and wired only on reference pages. Its starting side comes from
        // the mode restored in the constructor.
        if (_useReference)
        {
            _modeToggle.HorizontalOptions = LayoutOptions.Fill;
            _modeToggle.SetIcons(
                string.Empty,
                "\uF462", "Memory — record into M1..M24, no reference and no comparison",
                "\uF8FD", "Compare — check each point against the stored values",
                _referenceMode);
            _modeToggle.Changed += OnModeToggled;
        }

        // The threshold picker exists as a control only when the spec leaves the threshold open.
        // ThresholdVolts reads its value live.
        if (!_spec.ThresholdLocked.HasValue)
        {
            _thresholdPicker.HorizontalOptions = LayoutOptions.Fill;
            _thresholdPicker.SetDomain(_spec.ThresholdCaption, _spec.ThresholdLabels, _spec.ThresholdValues, _spec.ThresholdIndex);
            _thresholdPicker.ValueChanged += OnThresholdChanged;
        }

        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
        };
        // The stack always gets three children, some of which may be empty placeholders;
        // BangunKepala hides the whole stack when nothing is configurable.
        stack.Add(BuildModeToggle());
        stack.Add(BuildContinuityButton());
        stack.Add(BuildKendaliRingkas());
        return stack;
    }

    private View BuildModeToggle()
    {
        // Pages without reference support get an empty placeholder in the toggle's place.
        if (!_useReference)
        {
            return new ContentView();
        }

        _modeToggle.HorizontalOptions = LayoutOptions.Fill;
        return _modeToggle;
    }

    private void OnModeToggled(object sender, EventArgs e)
    {
        // The new mode is written to preferences under this tool's key before ApplyMode reshapes
        // the page.
        _referenceMode = _modeToggle.IsSecond;
        SaveReferenceMode();
        ApplyMode();
    }

    private void ApplyMode()
    {
        // Visibility and the slot swap come before RebuildBody, so the rebuilt cells show the
        // values of the mode being entered.
        UpdateModeVisibility();
        SwapSlotSets();

        // A picker pane takes priority in RebuildBody, so leaving reference mode must close it or
        // the picker would keep covering the memory cells.
        if (!_referenceMode)
        {
            _openPicker = null;
        }

        RebuildBody();
        RestartFill();

        // Reloads when entering reference mode with an empty list, or when demo mode changed since
        // the last load.
        if (_referenceMode && (_entries.Count == 0 || _demoLoaded != DemoMode.Active))
        {
            _ = ReloadListAsync();
        }

        SetStatus(_referenceMode
            ? "Reference mode. Pick brand, type and problem to load the comparison points."
            : "Memory mode. " + MemorySlotCount.ToString() + " cells, no comparison — readings are stored as measured.");
    }

    private void UpdateModeVisibility()
    {
        if (_pemilihRujukan != null)
        {
            _pemilihRujukan.IsVisible = _referenceMode;
        }

        // The tolerance picker only affects verdict colours, so it is hidden in memory mode.
        _tolerancePicker.IsVisible = _referenceMode;
    }

    // Each mode keeps its own readings: switching swaps the live set with
    // the one the other mode left behind.
    private void SwapSlotSets()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            MemorySlot slot = _slots[i];
            SlotSnapshot other = _otherModeSlots[i];

            // Only values and histories move. The views stay on _slots and are replaced by the
            // following RebuildBody.
            double volts = slot.MeasuredVolts;
            double[] history = slot.History;
            int historyCount = slot.HistoryCount;
            double measureMs = slot.MeasureMs;

            slot.MeasuredVolts = other.MeasuredVolts;
            slot.History = other.History;
            slot.HistoryCount = other.HistoryCount;
            slot.MeasureMs = other.MeasureMs;

            other.MeasuredVolts = volts;
            other.History = history;
            other.HistoryCount = historyCount;
            other.MeasureMs = measureMs;
        }
    }

    private static string ModeKey(string toolTitle)
    {
        // Pages without a title share the key ending in "?".
        return ModeKeyPrefix + (string.IsNullOrEmpty(toolTitle) ? "?" : toolTitle);
    }

    private static bool LoadReferenceMode(string toolTitle)
    {
        try
        {
            // Any preferences failure falls back to reference mode, the same as a missing key.
            return Preferences.Get(ModeKey(toolTitle), true);
        }
        catch (Exception)
        {
            return true;
        }
    }

    private void SaveReferenceMode()
    {
        // A failed save is ignored; the in-memory mode still applies for this session.
        try
        {
            Preferences.Set(ModeKey(_spec.ToolTitle), _referenceMode);
        }
        catch (Exception)
        {
        }
    }

    private View BuildKendaliRingkas()
    {
        // The tolerance picker is always built and wired; UpdateModeVisibility decides whether it
        // shows. With a locked threshold it stands alone, otherwise it shares a row with the 100
        // px threshold picker.
        _tolerancePicker.HorizontalOptions = LayoutOptions.Fill;
        _tolerancePicker.SetDomain(ToleranceCaption, ToleranceLabels, ToleranceLowFractions, DefaultToleranceIndex);
        _tolerancePicker.ValueChanged += OnToleranceChanged;

        if (_spec.ThresholdLocked.HasValue)
        {
            return _tolerancePicker;
        }

        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        grid.Add(_thresholdPicker, 0, 0);
        grid.Add(_tolerancePicker, 1, 0);

        return grid;
    }

    // ── Reference picker row: reload · brand · type · problem · status/proc ──

    private View BangunPemilihRujukan()
    {
        // The reload button sits in the 28 px first column. The row's last, star-sized column
        // holds either the procedure field or the reference status label, never both.
        var reload = new Button
        {
            Text = "⟳",
            FontSize = 12,
            WidthRequest = 28,
            HeightRequest = PickerRowHeight,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
        };
        reload.Clicked += OnReloadClicked;

        var grid = new Grid { ColumnSpacing = 6, HeightRequest = PickerRowHeight };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        grid.Add(reload, 0, 0);
        grid.Add(BuildPickerField(_brandLabel, PickerKind.Brand), 1, 0);
        grid.Add(BuildPickerField(_deviceLabel, PickerKind.DeviceType), 2, 0);
        grid.Add(BuildPickerField(_problemLabel, PickerKind.Problem), 3, 0);

        if (_useProcedure)
        {
            grid.Add(BuildProcedureField(), 4, 0);
        }
        else
        {
            grid.Add(BuildReferenceStatusLabel(), 4, 0);
        }

        // Filled now so the row shows dashes before any list arrives.
        UpdatePickerLabels();
        return grid;
    }

    private Label BuildReferenceStatusLabel()
    {
        // Each call creates a new label and makes it the target of UpdateReferenceStatusLabel.
        // With procedure support the label is rebuilt inside the grid footer on every reference
        // layout.
        var label = new Label
        {
            FontSize = 9,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        _referenceStatusLabel = label;
        UpdateReferenceStatusLabel();
        return label;
    }

    private void UpdateReferenceStatusLabel()
    {
        // Null while no status label is attached, such as between RebuildBody clearing it and the
        // footer creating a new one.
        if (_referenceStatusLabel == null)
        {
            return;
        }

        _referenceStatusLabel.Text = _referenceStatusText;
        _referenceStatusLabel.TextColor = _referenceStatusColor;
    }

    private View BuildPickerField(Label label, PickerKind kind)
    {
        label.FontSize = 10;
        label.LineBreakMode = LineBreakMode.TailTruncation;
        label.VerticalTextAlignment = TextAlignment.Center;
        label.HorizontalTextAlignment = TextAlignment.Center;

        var field = new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.SurfaceStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.Control,
            Padding = new Thickness(6, 0),
            HeightRequest = PickerRowHeight,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = label,
        };

        var tap = new TapGestureRecognizer();
        // The kind is captured per field, so each field opens its own picker pane.
        tap.Tapped += (sender, e) => OpenPicker(kind);
        field.GestureRecognizers.Add(tap);
        return field;
    }

    private View BuildProcedureField()
    {
        _procedureLabel.FontSize = 10;
        _procedureLabel.LineBreakMode = LineBreakMode.TailTruncation;
        _procedureLabel.VerticalTextAlignment = TextAlignment.Center;
        _procedureLabel.HorizontalTextAlignment = TextAlignment.Center;

        var field = new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.CellStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.Surface,
            Padding = new Thickness(6, 0),
            HeightRequest = PickerRowHeight,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = _procedureLabel,
        };

        var tap = new TapGestureRecognizer();
        // Tapping the Proc field shows the steps for the loaded file's stage.
        tap.Tapped += OnProcedureTapped;
        field.GestureRecognizers.Add(tap);
        return field;
    }

    private async void ShowProcedureSteps()
    {
        // A file with several stages gets the combined list. Otherwise an unknown stage gets a
        // notice listing every stage, and a known stage gets its own steps.
        if (_reference != null && _reference.ProcedureVaries)
        {
            await ShowMultiStageStepsAsync();
            return;
        }

        int procedure = ProcedureIndex;
        if (!MeasureProcedure.IsKnown(procedure))
        {
            await DisplayAlert(
                "Stage not stated",
                "The reference file in use does not name a procedure stage, so there are no steps to show here.\n\nThe five stages are:\n\n" + ProcedureList(),
                "Got it");
            return;
        }

        await DisplayAlert(MeasureProcedure.LabelFor(procedure), MeasureProcedure.StepsFor(procedure), "Got it");
    }

    private async Task ShowMultiStageStepsAsync()
    {
        var text = new StringBuilder(2048);
        text.Append("This file uses more than one stage, so there is no single way to do all of its points. Work stage by stage, and measure only the points whose stage is currently in effect.\n");

        // Stages without a point in the loaded file are skipped, so the text lists only stages the
        // user has to work through.
        for (int stage = 0; stage < MeasureProcedure.Count; stage++)
        {
            if (!HasPointsAtProcedure(stage))
            {
                continue;
            }

            text.Append("\n────────────────────────────────\n");
            text.Append(MeasureProcedure.Labels[stage]).Append('\n');
            text.Append("Points: ").Append(PointsAtProcedure(stage)).Append("\n\n");
            text.Append(MeasureProcedure.Steps[stage]).Append('\n');
        }

        await DisplayAlert("File uses several stages", text.ToString(), "Got it");
    }

    private bool HasPointsAtProcedure(int procedure)
    {
        // False without a reference, so the multi-stage text lists nothing in that case.
        if (_reference == null)
        {
            return false;
        }

        for (int i = 0; i < _reference.Points.Count; i++)
        {
            if (_reference.Points[i].Procedure == procedure)
            {
                return true;
            }
        }

        return false;
    }

    private string PointsAtProcedure(int procedure)
    {
        // Called only after HasPointsAtProcedure returned true, so _reference is not null here.
        // The names are joined with commas, or a dash if none match.
        var names = new StringBuilder();
        for (int i = 0; i < _reference.Points.Count; i++)
        {
            if (_reference.Points[i].Procedure != procedure)
            {
                continue;
            }

            if (names.Length > 0)
            {
                names.Append(", ");
            }

            names.Append(_reference.Points[i].Label);
        }

        return names.Length != 0 ? names.ToString() : "—";
    }

    private static string ProcedureList()
    {
        var list = new StringBuilder();
        // Each stage label on its own indented line, for the notice shown when the file names no
        // stage.
        for (int i = 0; i < MeasureProcedure.Count; i++)
        {
            list.Append("  ").Append(MeasureProcedure.Labels[i]).Append('\n');
        }

        return list.ToString();
    }

    private void UpdatePickerLabels()
    {
        SetPickerText(_brandLabel, null, ItemAt(_brands, _brandIndex));
        // The type field appends the chipset in brackets when the catalog is chipset-based, so a
        // type with chipset X reads "type   [X]".
        string chipset = ChipsetFor();
        SetPickerText(_deviceLabel, null, chipset.Length == 0
            ? ItemAt(_deviceTypes, _deviceIndex)
            : ItemAt(_deviceTypes, _deviceIndex) + "   [" + chipset + "]");
        SetPickerText(_problemLabel, null, ItemAt(_problems, _problemIndex));

        if (_useProcedure)
        {
            SetPickerText(_procedureLabel, "Proc", ProcedureText());
        }
    }

    private string ProcedureText()
    {
        // Null shows as a dash. Several stages show the MIXED text instead of one label.
        if (_reference == null)
        {
            return null;
        }

        if (_reference.ProcedureVaries)
        {
            return "MIXED — file states >1 stage";
        }

        return MeasureProcedure.LabelFor(_reference.Procedure);
    }

    private static string ItemAt(IList<string> items, int index)
    {
        // Null for a null list or an out-of-range index, including the -1 used for "nothing
        // selected".
        if (items == null || index < 0 || index >= items.Count)
        {
            return null;
        }

        return items[index];
    }

    private static void SetPickerText(Label label, string caption, string value)
    {
        // The FormattedString is rebuilt on each call. A caption is prefixed only when given, and
        // a null value shows a dash in the faint colour.
        Span captionSpan = null;
        if (!string.IsNullOrEmpty(caption))
        {
            captionSpan = new Span
            {
                Text = caption + ": ",
                FontSize = 10,
                TextColor = Theme.Current.TextDim,
            };
        }

        var valueSpan = new Span
        {
            Text = value ?? "—",
            FontSize = 10,
            TextColor = value == null ? Theme.Current.TextFaint : Theme.Current.TextPrimary,
            FontAttributes = FontAttributes.Bold,
        };

        var text = new FormattedString();
        if (captionSpan != null)
        {
            text.Spans.Add(captionSpan);
        }

        text.Spans.Add(valueSpan);
        label.FormattedText = text;
    }

    private static View BuildLegend()
    {
        var legend = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
        };
        // The legend uses the same three verdict text colours that VerdictColors applies to cell
        // values.
        legend.Add(BuildLegendItem(Theme.Current.VerdictWithin, "Match"));
        legend.Add(BuildLegendItem(Theme.Current.VerdictDeviating, "Deviating"));
        legend.Add(BuildLegendItem(Theme.Current.VerdictOutside, "Far"));
        return legend;
    }

    private static View BuildLegendItem(Color color, string text)
    {
        var swatch = new Border
        {
            WidthRequest = 9,
            HeightRequest = 9,
            BackgroundColor = color,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 0,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 2 },
        };

        var label = new Label
        {
            Text = text,
            FontSize = 9,
            TextColor = Theme.Current.TextMuted,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.NoWrap,
        };

        var item = new HorizontalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center,
        };
        item.Add(swatch);
        item.Add(label);
        return item;
    }

    private View BangunPeringatan()
    {
        // Notice card built from NoticeTitle and NoticeBody; it is created hidden.
        var title = new Label
        {
            Text = _spec.NoticeTitle,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = Theme.Current.WarnAccent,
        };

        var body = new Label
        {
            Text = _spec.NoticeBody,
            FontSize = 10,
            TextColor = Theme.Current.WarnBody,
        };

        var stack = new VerticalStackLayout { Spacing = 3 };
        stack.Add(title);
        stack.Add(body);

        return new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.WarnStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.WarnBg,
            Padding = new Thickness(10, 6),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = stack,
            IsVisible = false,
        };
    }

    private View BuildStatusRow()
    {
        // Status and warning texts stack in the star column, with the record and reset buttons to
        // their right. The status label wraps, so long messages grow the row.
        _statusLabel.FontSize = 10.5;
        _statusLabel.TextColor = Theme.Current.TextSecondary;
        _statusLabel.LineBreakMode = LineBreakMode.WordWrap;
        _statusLabel.IsVisible = true;

        _warningLabel.FontSize = 10;
        _warningLabel.TextColor = Theme.Current.WarnAccent;
        _warningLabel.LineBreakMode = LineBreakMode.WordWrap;
        _warningLabel.IsVisible = false;

        var texts = new VerticalStackLayout { Spacing = 1 };
        texts.Add(_statusLabel);
        texts.Add(_warningLabel);

        var reset = new Button
        {
            Text = "RESET",
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            HeightRequest = 28,
            Padding = new Thickness(10, 0),
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
            VerticalOptions = LayoutOptions.Start,
        };
        // The reset button clears every cell and restarts filling at the first one.
        ToolTipProperties.SetText(reset, Bahasa.Translate("Kosongkan semua sel memori, mulai lagi dari sel pertama"));
        reset.Clicked += OnResetClicked;

        var record = new Button
        {
            Text = Bahasa.Translate("CATAT"),
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            HeightRequest = 28,
            Padding = new Thickness(10, 0),
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Accent,
            TextColor = Theme.Current.AccentText,
            VerticalOptions = LayoutOptions.Start,
        };
        // The record button stores the displayed reading into the target cell immediately,
        // skipping the trigger and the window.
        ToolTipProperties.SetText(record, Bahasa.Translate("Simpan bacaan yang tampil ke sel aktif sekarang juga — termasuk 0 V, yang tidak pernah memicu sendiri"));
        record.Clicked += OnRecordClicked;

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Add(texts, 0, 0);
        grid.Add(record, 1, 0);
        grid.Add(reset, 2, 0);
        return grid;
    }

    private int ActiveLimit
    {
        get
        {
            if (!_referenceMode)
            {
                // A work list of 1 to 24 nets limits the cells to that count; an empty list, or
                // one with more than 24 nets, uses all 24 cells.
                int nets = SetNetPapan.Baris.Count;
                if (nets > 0 && nets <= MemorySlotCount)
                {
                    return nets;
                }

                return MemorySlotCount;
            }

            // Without a loaded reference all 35 cells count, though Poll does not fill in that
            // state.
            if (_reference == null)
            {
                return SlotCount;
            }

            int points = _reference.Points.Count;
            // A reference with no points still gives one cell, so there is always a target to
            // point at.
            if (points < 1)
            {
                return 1;
            }

            // Points beyond 35 are cut off: 40 points give 35, while 12 give 12.
            return points <= SlotCount ? points : SlotCount;
        }
    }

    private View BuildBody()
    {
        // The scroll view is kept so ScrollToTarget can bring the target cell into view.
        var scroll = new ScrollView { Content = _bodyHost };
        _bodyScroll = scroll;
        RebuildBody();
        return scroll;
    }

    private void ScrollToTarget()
    {
        if (_targetSlot == _lastScrolledSlot)
        {
            return;
        }

        // Recorded before the checks, so each target is tried once, even when its cell is not in
        // the current layout.
        _lastScrolledSlot = _targetSlot;
        if (_bodyScroll == null || _targetSlot < 0 || _targetSlot >= SlotCount)
        {
            return;
        }

        Border cell = _slots[_targetSlot].Cell;
        if (cell == null)
        {
            return;
        }

        try
        {
            // Not awaited, and a synchronous failure is ignored, because scrolling is cosmetic and
            // must not stop the tick.
            _ = _bodyScroll.ScrollToAsync(cell, ScrollToPosition.MakeVisible, true);
        }
        catch
        {
        }
    }

    private void RebuildBody()
    {
        // With procedure support the status label lives in the footer about to be rebuilt, so the
        // old reference is dropped until BuildReferenceFooter makes a new one.
        if (_useProcedure)
        {
            _referenceStatusLabel = null;
        }

        // An open picker replaces the whole body and takes priority over both modes.
        if (_openPicker.HasValue)
        {
            _bodyHost.Content = BuildPickerPane(_openPicker.Value);
            return;
        }

        // Memory mode shows the net list when a work list exists, the free M1..M24 grid in free
        // mode, and otherwise a notice that nothing is listed.
        if (!_referenceMode)
        {
            if (SetNetPapan.Ada)
            {
                _bodyHost.Content = BuildNetList();
            }
            else if (ModeBebas)
            {
                _bodyHost.Content = BuildMemoryGrid();
            }
            else
            {
                _bodyHost.Content = BuildNoWorkList();
            }

            RaiseHeightChangedIfNeeded();
            return;
        }

        // Reference mode wants a fixed height, so no height event is raised on this path.
        _bodyHost.Content = _reference == null ? BuildNoReference() : BuildReferenceGrid();
    }

    private View BuildNoWorkList()
    {
        // Views are detached because this notice has no cells; later painting then skips every
        // slot.
        DetachSlotViews();

        var title = new Label
        {
            Text = Bahasa.Translate("BELUM ADA DAFTAR KERJA"),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = Theme.Current.TextMuted,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        var body = new Label
        {
            Text = Bahasa.Translate("Pilih net yang mau diukur: di Board Diagnostics SHIFT+klik pad di papan, di Troubleshooting atau Detail HP ketuk baris net atau pad. Selnya dinamai menurut net itu."),
            FontSize = 11,
            TextColor = Theme.Current.TextDim,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(12, 8),
            VerticalOptions = LayoutOptions.Center,
        };
        stack.Add(title);
        stack.Add(body);
        return stack;
    }

    private View BuildNoReference()
    {
        var title = new Label
        {
            Text = _demoLoaded
                ? "DEMO MODE — SAMPLE LIST, NO REFERENCE VALUES"
                : _entries.Count == 0 ? "NO REFERENCE FILE LOADED" : "THE SELECTED FILE CANNOT BE USED",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = Theme.Current.WarnAccent,
        };

        var source = new Label
        {
            Text = ReferenceSourceNote,
            FontSize = 11,
            TextColor = Theme.Current.TextPrimary,
        };

        var detail = new Label
        {
            Text = _catalogProblem != null
                ? _catalogProblem
                : _demoLoaded
                    ? _entries.Count.ToString() + " sample entries, same for Pasive and Active."
                    : _entries.Count.ToString() + " entries read for method " + _spec.ReferenceMethodFolder + ".",
            FontSize = 10,
            TextColor = _catalogProblem != null ? Theme.Current.WarnAccent : Theme.Current.TextMuted,
        };

        var explanation = new Label
        {
            Text = _demoLoaded
                ? "These sample entries have NO values, so there is nothing to compare and no cell is colored. What is demonstrated is the workflow: picking a brand narrows the type, picking a type narrows the problem."
                : "The list lives ON THE BOARD and is pulled into memory when the app opens; not one file is stored on this computer. One entry holds one measurement point per line, semicolon-separated — VLCD;0.489.",
            FontSize = 10,
            TextColor = Theme.Current.TextMuted,
        };

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Add(title);
        stack.Add(source);
        stack.Add(detail);
        stack.Add(explanation);

        var card = new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.WarnStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.WarnBg,
            Padding = new Thickness(10, 8),
            VerticalOptions = LayoutOptions.Start,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = stack,
        };

        // Detached after the card is built; the card itself never touches the slots.
        DetachSlotViews();
        return card;
    }

    private View BuildReferenceGrid()
    {
        DetachSlotViews();
        int count = ActiveLimit;
        // Rows are rounded up: 10 points give (10 + 6) / 7 = 2 rows.
        int rows = (count + ReferenceColumns - 1) / ReferenceColumns;

        var grid = new Grid { RowSpacing = 3, ColumnSpacing = 4 };
        for (int r = 0; r < rows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int c = 0; c < ReferenceColumns; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }

        for (int i = 0; i < count; i++)
        {
            // Cells fill row by row, so point 8 (index 7) lands in column 0 of row 1.
            int column = i % ReferenceColumns;
            int row = i / ReferenceColumns;

            var name = new Label
            {
                Text = _reference.LabelAt(i),
                FontSize = 9,
                TextColor = Theme.Current.Accent,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
            };

            var referenceVolts = new Label
            {
                Text = _reference.VoltsAt(i).ToString("0.000"),
                FontSize = 11,
                TextColor = Theme.Current.TextDim,
                LineBreakMode = LineBreakMode.NoWrap,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
            };

            var value = new Label
            {
                FontSize = 16,
                TextColor = Theme.Current.TextPrimary,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
            };

            var inner = new Grid { RowSpacing = 0, ColumnSpacing = 3 };
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.Add(name, 0, 0);
            inner.Add(referenceVolts, 1, 0);
            inner.Add(value, 0, 1);
            Grid.SetColumnSpan(value, 2);

            var cell = new Border
            {
                Stroke = new SolidColorBrush(Theme.Current.CellStroke),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                BackgroundColor = CellBg,
                HeightRequest = 38,
                Padding = new Thickness(4, 2),
                Content = inner,
            };

            grid.Add(cell, column, row);
            AttachCellTap(cell, i);

            // The new views are registered on the slot so StoreReading and PaintSlot can update
            // them later.
            _slots[i].Cell = cell;
            _slots[i].ValueLabel = value;
            _slots[i].NameLabel = name;
            _slots[i].VoltsLabel = referenceVolts;

            // A value stored before the rebuild is shown again; an empty slot keeps a blank value.
            if (!double.IsNaN(_slots[i].MeasuredVolts))
            {
                value.Text = _slots[i].MeasuredVolts.ToString("0.000");
            }

            // Painted after registration, because PaintSlot skips slots without views.
            PaintSlot(i);
        }

        var stack = new VerticalStackLayout { Spacing = 6 };
        stack.Add(grid);
        stack.Add(BuildReferenceFooter());
        return stack;
    }

    private View BuildReferenceFooter()
    {
        // Without procedure support the status text stays in the picker row, so the footer is just
        // the legend.
        if (!_useProcedure)
        {
            return BuildLegend();
        }

        Label status = BuildReferenceStatusLabel();
        status.HorizontalTextAlignment = TextAlignment.End;
        status.VerticalTextAlignment = TextAlignment.Center;

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.Add(BuildLegend(), 0, 0);
        grid.Add(status, 1, 0);
        return grid;
    }

    private void DetachSlotViews()
    {
        // Clears the view references on all 35 slots, so updates made after a rebuild never reach
        // views that have left the screen. PaintSlot returns early when Cell or ValueLabel is
        // null.
        for (int i = 0; i < SlotCount; i++)
        {
            _slots[i].Cell = null;
            _slots[i].ValueLabel = null;
            _slots[i].NameLabel = null;
            _slots[i].VoltsLabel = null;
        }
    }

    private View BuildMemoryGrid()
    {
        DetachSlotViews();

        var grid = new Grid { RowSpacing = 3, ColumnSpacing = 4 };
        for (int r = 0; r < MemoryRows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int c = 0; c < MemoryColumns; c++)
        {
            // Each memory column is a pair, an auto name column and a star cell column, so cell i
            // sits at grid column 2 × (i % 6) + 1.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }

        for (int i = 0; i < MemorySlotCount; i++)
        {
            // Cells fill row by row; M8 (index 7) is column 1, row 1, so its name goes to grid
            // column 2 and its cell to grid column 3.
            int column = i % MemoryColumns;
            int row = i / MemoryColumns;

            var name = new Label
            {
                Text = "M" + (i + 1).ToString(),
                FontSize = 14,
                TextColor = Theme.Current.Accent,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                WidthRequest = 32,
            };

            var value = new Label
            {
                FontSize = 16,
                TextColor = Theme.Current.TextPrimary,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                Margin = new Thickness(3, 0),
            };

            var cell = new Border
            {
                Stroke = new SolidColorBrush(Theme.Current.CellStroke),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                BackgroundColor = CellBg,
                HeightRequest = 32,
                Padding = new Thickness(0),
                Content = value,
            };

            grid.Add(name, column * 2, row);
            grid.Add(cell, column * 2 + 1, row);
            AttachCellTap(cell, i);

            _slots[i].Cell = cell;
            _slots[i].ValueLabel = value;
            _slots[i].NameLabel = name;

            if (!double.IsNaN(_slots[i].MeasuredVolts))
            {
                value.Text = _slots[i].MeasuredVolts.ToString("0.000");
            }

            PaintSlot(i);
        }

        return grid;
    }

    private View BuildNetList()
    {
        DetachSlotViews();
        int count = ActiveLimit;
        // The net list never exceeds the 24 memory cells, even when ActiveLimit would allow more.
        if (count > MemorySlotCount)
        {
            count = MemorySlotCount;
        }

        int rows = (count + NetColumns - 1) / NetColumns;
        var grid = new Grid { RowSpacing = NetRowSpacing, ColumnSpacing = 4 };
        for (int r = 0; r < rows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int c = 0; c < NetColumns; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }

        for (int i = 0; i < count; i++)
        {
            int column = i % NetColumns;
            int row = i / NetColumns;
            // SetNetPapan.Di can give null; the name then falls back to M plus the cell number and
            // the colour dot is hidden.
            BarisNet net = SetNetPapan.Di(i);

            var name = new Label
            {
                Text = net != null ? net.Nama : "M" + (i + 1).ToString(),
                FontSize = 16,
                TextColor = Theme.Current.TextPrimary,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
            };
            if (net != null)
            {
                ToolTipProperties.SetText(name, net.Komponen.Length > 0
                    ? net.Nama + Bahasa.Translate("  ·  titik ukur ") + net.Komponen
                    : net.Nama);
            }

            var value = new Label
            {
                FontSize = 20,
                TextColor = Theme.Current.TextPrimary,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
                FontAttributes = FontAttributes.Bold,
                WidthRequest = 64,
            };

            var dot = new BoxView
            {
                WidthRequest = 10,
                HeightRequest = 10,
                CornerRadius = new CornerRadius(2),
                Color = NetColor(net),
                VerticalOptions = LayoutOptions.Center,
                IsVisible = net != null,
            };

            var line = new Grid { ColumnSpacing = 6 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Add(dot, 0, 0);
            line.Add(name, 1, 0);
            line.Add(value, 3, 0);

            bool diode = PakaiContinuity;
            // Diode pages show the net's diode reference, other pages its voltage reference. A
            // missing net gives an empty string and no reference label.
            string reference = net == null ? "" : diode ? net.Dioda : net.Volt;
            if (reference.Length > 0)
            {
                var referenceLabel = new Label
                {
                    Text = (diode ? "D " : "V ") + reference,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Theme.Current.WarnAccent,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.End,
                    MaximumWidthRequest = 84,
                    LineBreakMode = LineBreakMode.TailTruncation,
                };
                ToolTipProperties.SetText(referenceLabel,
                    (diode ? Bahasa.Translate("Nilai dioda acuan: ") : Bahasa.Translate("Tegangan acuan: ")) + reference);
                line.Add(referenceLabel, 2, 0);
            }

            var cell = new Border
            {
                Stroke = new SolidColorBrush(Theme.Current.CellStroke),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                BackgroundColor = CellBg,
                HeightRequest = NetRowHeight,
                Padding = new Thickness(6, 3),
                Content = line,
            };

            grid.Add(cell, column, row);
            AttachCellTap(cell, i);

            _slots[i].Cell = cell;
            _slots[i].ValueLabel = value;
            _slots[i].NameLabel = name;

            if (!double.IsNaN(_slots[i].MeasuredVolts))
            {
                value.Text = _slots[i].MeasuredVolts.ToString("0.000");
            }

            PaintSlot(i);
        }

        // Counts nets that did not fit: 30 nets with 24 cells give a note about 6 hidden nets.
        int hidden = SetNetPapan.Baris.Count - count;
        if (hidden > 0)
        {
            var note = new Label
            {
                Text = string.Format(Bahasa.Translate("{0} net lain tidak ditampilkan — tabel ini hanya {1} sel."), hidden, count),
                FontSize = 10,
                TextColor = Theme.Current.WarnAccent,
                HorizontalTextAlignment = TextAlignment.Center,
            };

            var stack = new VerticalStackLayout { Spacing = 4 };
            stack.Add(grid);
            stack.Add(note);
            return stack;
        }

        return grid;
    }

    // ════════════════════════════════════════════════════════════════
    //  READINESS (IJedaSiap)
    // ════════════════════════════════════════════════════════════════

    private bool BoardRejected()
    {
        // Only an explicit rejected, unauthenticated or unregistered session counts. A
        // disconnected probe, demo mode or a missing session give false, leaving those cases to
        // other checks.
        if (_ble == null || !_ble.IsConnected)
        {
            return false;
        }

        if (DemoMode.Active)
        {
            return false;
        }

        ProbeService.SessionOutcome session = _ble.LastSession;
        if (session == null)
        {
            return false;
        }

        return session.Status == ProbeService.ActivationStatus.Rejected
            || session.Status == ProbeService.ActivationStatus.Unauthenticated
            || session.Status == ProbeService.ActivationStatus.NotRegistered;
    }

    public bool JedaSiap()
    {
        // Ready needs a connected probe with this page's tool applied and a board session that has
        // not been rejected.
        if (_ble == null || !_ble.IsConnected)
        {
            return false;
        }

        if (_ble.AppliedTool != _spec.TipTool)
        {
            return false;
        }

        if (BoardRejected())
        {
            return false;
        }

        // Blocks only in reference mode with no reference loaded and a loaded list whose demo flag
        // differs from the current demo mode, as after demo mode was switched off.
        if (_referenceMode && _demoLoaded != DemoMode.Active && _reference == null)
        {
            return false;
        }

        return true;
    }

    public int PeriodeDituntutUs()
    {
        // The fixed 500 µs period that this page also sends with every tool request.
        return PeriodUs;
    }

    public bool TegakkanKonfigurasi()
    {
        // Returns the result of RequestTool, or false when there is no probe.
        return _ble != null && _ble.RequestTool(_spec.TipTool, PeriodUs);
    }

    public string JedaMenunggu()
    {
        // Returns the first blocking reason in order: probe, board session, tool change (with its
        // own text for diode pages), reference data. Rejection is checked before the tool, unlike
        // in JedaSiap. An empty string means nothing blocks.
        if (_ble == null || !_ble.IsConnected)
        {
            return Bahasa.Translate("menunggu probe");
        }

        if (BoardRejected())
        {
            return Bahasa.Translate("menunggu sesi papan diautentikasi");
        }

        if (_ble.AppliedTool != _spec.TipTool)
        {
            if (_spec.TipTool != Valrorio.Core.Model.ToolKind.DiodeMode)
            {
                return Bahasa.Translate("menunggu tool tip berpindah");
            }

            return Bahasa.Translate("menunggu sumber uji (GPIO0) mantap");
        }

        if (_referenceMode && _demoLoaded != DemoMode.Active && _reference == null)
        {
            return Bahasa.Translate("memuat data acuan");
        }

        return "";
    }

    // ════════════════════════════════════════════════════════════════
    //  LIFECYCLE
    // ════════════════════════════════════════════════════════════════

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // A second call without a disappearance in between changes nothing.
        if (_active)
        {
            return;
        }

        _active = true;
        // The status writer is bound before the appearing hook, so the extra panel can already
        // write status while it appears.
        _spec.ExtraHeaderBindStatus?.Invoke(SetStatus);
        _spec.ExtraHeaderAppearing?.Invoke();

        if (_timer == null)
        {
            // The timer is created once and reused across appearances; only its running state
            // changes.
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = Tick;
            _timer.Tick += OnTimerTick;
        }

        // Pending refusals are cleared and the tool requested before the first tick, so the first
        // poll sees a fresh configuration.
        _ble.ClearNak();
        _ble.RequestTool(_spec.TipTool, PeriodUs);

        if (!_timer.IsRunning)
        {
            _timer.Start();
        }

        // Alerts raised from here on are shown directly; those queued while hidden are flushed at
        // the end.
        _alertsReady = true;

        if (_referenceMode && _demoLoaded != DemoMode.Active)
        {
            _ = ReloadListAsync();
        }

        // Picks up work-list changes made elsewhere while the page was hidden.
        SyncWorkList();
        FlushPendingAlerts();
    }

    protected override void OnDisappearing()
    {
        // Stopping the timer, restoring the probe's wave tool and cancelling any window mean a
        // half-filled window is dropped, never stored.
        base.OnDisappearing();
        if (!_active)
        {
            return;
        }

        _active = false;
        _alertsReady = false;
        _spec.ExtraHeaderDisappearing?.Invoke();
        _timer?.Stop();
        _ble.RestoreCurrentWaveTool();
        CancelWindow();
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // Section times start at zero each tick, so a section that did not run counts as 0 ms.
        _conditionsMs = 0;
        _drainMs = 0;
        _displayMs = 0;
        _extraMs = 0;
        _gen0Start = GC.CollectionCount(0);
        _gen1Start = GC.CollectionCount(1);
        _gen2Start = GC.CollectionCount(2);
        _frameMeter.Tick();

        try
        {
            Poll(sender, e);
        }
        finally
        {
            // The finally block records the tick even if Poll throws, so the peak windows still
            // advance.
            _frameMeter.EndTick();
            _conditionsPeak.Add(_conditionsMs);
            _drainPeak.Add(_drainMs);
            _displayPeak.Add(_displayMs);
            _extraPeak.Add(_extraMs);

            // The remainder is work not covered by a section: a 12 ms tick with sections of 3, 2,
            // 4 and 1 ms leaves 2 ms. A negative result is clamped to 0.
            double measured = _conditionsMs + _drainMs + _displayMs + _extraMs;
            double rest = _frameMeter.LastWorkMs - measured;
            _restPeak.Add(rest < 0 ? 0 : rest);
            _gcPeak.Add(
                _frameMeter.LastWorkMs,
                GC.CollectionCount(0) - _gen0Start,
                GC.CollectionCount(1) - _gen1Start,
                GC.CollectionCount(2) - _gen2Start);
        }
    }

    private void Poll(object sender, EventArgs e)
    {
        // A tick that arrives after the page has disappeared stops the timer itself.
        if (!_active)
        {
            _timer?.Stop();
            return;
        }

        _tickCount++;
        // The work list, net requests, highlight and scrolling are handled before the connection
        // check, so list changes show even while disconnected.
        SyncWorkList();
        FollowNetRequest();
        SetNetPapan.Soroti(_targetSlot);
        ScrollToTarget();

        // Without a link the reading is cleared, any window is dropped and the trigger is
        // re-armed; the extra panel still refreshes.
        if (!_ble.IsConnected)
        {
            _liveVolts = double.NaN;
            CancelWindow();
            _armed = true;
            UpdateReading();
            _spec.ExtraHeaderRefresh?.Invoke(_ble);
            SetStatus(Bahasa.Translate("Tidak tersambung. Tidak ada yang bisa diukur."));
            return;
        }

        // Requested on every connected tick, so the probe returns to this tool whatever changed it
        // in between.
        _ble.RequestTool(_spec.TipTool, PeriodUs);

        // Conditions every fourth tick, timed as their own section.
        if (_tickCount % ConditionsEveryTicks == 0)
        {
            _sectionWatch.Restart();
            _ble.RequestConditions();
            _conditionsMs = _sectionWatch.Elapsed.TotalMilliseconds;
        }

        if (_spec.ExtraHeaderRefresh != null)
        {
            _sectionWatch.Restart();
            _spec.ExtraHeaderRefresh(_ble);
            _extraMs = _sectionWatch.Elapsed.TotalMilliseconds;
        }

        _sectionWatch.Restart();
        // Drain is timed together with reading the tip value.
        _ble.Drain(4000);

        double freshSum = 0;
        int freshCount = 0;
        // A reading counts as fresh only when its generation changed. If generation 7 stays
        // current over three ticks, 1.20 V is summed once, though the live value stays 1.20 on all
        // three ticks.
        if (_ble.HasTipReading)
        {
            _liveVolts = _ble.TipMilliVolts / 1000d;
            int generation = _ble.TipReadingGeneration;
            if (generation != _lastGeneration)
            {
                _lastGeneration = generation;
                freshSum = _liveVolts;
                freshCount = 1;
            }
        }
        else
        {
            _liveVolts = double.NaN;
        }

        _drainMs = _sectionWatch.Elapsed.TotalMilliseconds;

        _sectionWatch.Restart();
        UpdateReading();
        _displayMs = _sectionWatch.Elapsed.TotalMilliseconds;

        // Checked before the filling gates, so the short alert can sound while a picker is open or
        // all cells are filled.
        CheckShortAlert();

        // The gates below run in order; each stops filling for this tick and sets the status. All
        // but the last two cancel a running window.
        if (_openPicker.HasValue)
        {
            CancelWindow();
            SetStatus(Bahasa.Translate("Sedang memilih. Pengisian ditahan sampai daftarnya ditutup."));
            return;
        }

        if (_referenceMode && _reference == null)
        {
            CancelWindow();
            SetStatus(Bahasa.Translate("Belum ada berkas acuan dimuat. Tidak ada titik yang bisa diisi; lihat catatan di bawah."));
            return;
        }

        if (!_referenceMode && !SetNetPapan.Ada && !ModeBebas)
        {
            CancelWindow();
            SetStatus(Bahasa.Translate("Belum ada daftar kerja. Pilih net di papan (SHIFT+klik) atau ketuk baris net — selnya dinamai menurut net itu."));
            return;
        }

        // With every active cell filled, nothing is measured until a cell is tapped or RESET is
        // pressed.
        if (_targetSlot >= ActiveLimit)
        {
            CancelWindow();
            SetStatus(FullMessage());
            return;
        }

        if (BoardRejected())
        {
            CancelWindow();
            string nak = _ble.LastNakTextLekat;
            SetStatus(string.IsNullOrEmpty(nak)
                ? Bahasa.Translate("Papan ini belum terdaftar, atau sesinya belum diautentikasi — papan menolak semua perintah perangkat keras dan sumber uji tetap padam. Buka tombol USB dan periksa BOARD ACTIVATION di sana.")
                : Bahasa.Translate("Papan tidak bisa dipakai mengukur — ") + nak);
            return;
        }

        if (double.IsNaN(_liveVolts))
        {
            string nak = _ble.LastNakTextLekat;
            SetStatus(string.IsNullOrEmpty(nak)
                ? Bahasa.Translate("Belum ada bacaan tegangan dari probe.")
                : Bahasa.Translate("Belum ada bacaan tegangan, dan papan menolak sebuah perintah — ") + nak);

            if (_measuring)
            {
                CancelWindow();
            }

            // Losing the reading re-arms the trigger, as lifting the probe does.
            _armed = true;
            return;
        }

        // Leaving the trigger condition mid-window discards the window, so only a complete window
        // stores a value.
        if (!MeetsTrigger(_liveVolts))
        {
            if (_measuring)
            {
                CancelWindow();
                SetStatus(SlotName(_targetSlot) + Bahasa.Translate(": bacaan keluar dari syarat pemicu sebelum jendela tuntas. Tidak ada yang disimpan — pengukuran dicatat hanya kalau durasinya penuh."));
            }
            else
            {
                SetStatus(IdleMessage());
            }

            _armed = true;
            return;
        }

        // After a store the reading must leave the trigger condition once before the next cell can
        // start.
        if (!_armed)
        {
            SetStatus(string.Format(
                Bahasa.Translate("Bacaan masih memenuhi syarat pemicu dari pengukuran terakhir. {0} dulu sebelum {1} diisi."),
                RearmHint(), SlotName(_targetSlot)));
            return;
        }

        // The pause gate is consulted only before a window starts; a running window is not
        // interrupted by it.
        if (!_measuring && GerbangJeda.Menahan)
        {
            SetStatus(Bahasa.Translate("Gerbang jeda masih menahan — konfigurasi alat belum terbukti."));
            return;
        }

        // Starting a window plays the contact tone, restarts the clock and trace, and paints the
        // target in the measuring colour.
        if (!_measuring)
        {
            _measuring = true;
            _ble.PlayTone(Tones.Contact());
            ResetWindow();
            PaintTarget();
        }

        // The sum and count take only fresh readings, while the trace records the live value on
        // every tick.
        _windowSum += freshSum;
        _windowCount += freshCount;
        RecordHistory(_liveVolts);
        AdvanceWindow();
    }

    // Keeps at most HistorySize samples: when full, every second one is
    // dropped and the sampling stride doubles.
    private void RecordHistory(double volts)
    {
        if (double.IsNaN(volts))
        {
            return;
        }

        _historySeen++;
        // Keeps one sample per stride: with stride 2, the 257th sample (seen - 1 = 256) is kept
        // and the 258th skipped.
        if ((_historySeen - 1) % _historyStride != 0)
        {
            return;
        }

        _history[_historyCount] = volts;
        _historyCount++;
        if (_historyCount < HistorySize)
        {
            return;
        }

        // Keeps the even positions: 256 samples become 128, indexes 0, 2, ..., 254 moved to
        // 0..127, and the stride doubles.
        int kept = 0;
        for (int i = 0; i < _historyCount; i += 2)
        {
            _history[kept] = _history[i];
            kept++;
        }

        _historyCount = kept;
        _historyStride *= 2;
    }

    private void AdvanceWindow()
    {
        double windowMs = WindowMs;
        // Milliseconds since the window started; the window is still filling until 800 have
        // passed.
        long elapsed = Environment.TickCount64 - _windowStart;
        if (elapsed < windowMs)
        {
            SetStatus(string.Format(
                Bahasa.Translate("Mengisi {0} — {1} dari {2} ms, {3} bacaan terkumpul."),
                SlotName(_targetSlot), elapsed, windowMs.ToString("0"), _windowCount));
            return;
        }

        // A full window with no fresh reading stores nothing and starts a new window on the same
        // cell.
        if (_windowCount == 0)
        {
            ReleaseStatus();
            SetStatus(string.Format(
                Bahasa.Translate("{0}: jendela {1} ms tuntas tanpa satu pun bacaan tegangan. Tidak ada yang disimpan; jendelanya diulang. Periksa kontak probe kalau ini terus terjadi."),
                SlotName(_targetSlot), windowMs.ToString("0")));
            ResetWindow();
            return;
        }

        // The stored value is the mean of the fresh readings: 1.20, 1.22 and 1.24 give 1.22 V over
        // 3 samples.
        StoreReading(_windowSum / _windowCount, _windowCount, windowMs);
    }

    private void StoreReading(double volts, int samples, double durationMs)
    {
        int slot = _targetSlot;
        _slots[slot].MeasuredVolts = volts;
        // Memory-mode values also go to the work list, with a kind chosen by PakaiContinuity, and
        // to the measurement results file.
        if (!_referenceMode)
        {
            SetNetPapan.CatatHasil(slot, volts, PakaiContinuity ? 1 : 2);
            SaveNetResult(slot, volts);
        }
        // The trace is copied before ResetWindow clears it further down.
        SaveHistory(slot, durationMs);
        _ble.PlayTone(Tones.Stored());

        if (_slots[slot].ValueLabel != null)
        {
            _slots[slot].ValueLabel.Text = volts.ToString("0.000");
        }

        // Trace mode keeps measuring the same cell. Otherwise the target moves to the next empty
        // cell, or to ActiveLimit when none is left.
        _targetSlot = TraceMode ? slot : NextEmptyAfter(slot);
        _measuring = false;
        // Disarmed, so the probe must leave the trigger condition before the next cell fills.
        _armed = false;
        ResetWindow();
        PaintSlot(slot);
        PaintTarget();
        UpdateReading();

        string name = SlotName(slot);
        // The hold is released so the result replaces any flashed message.
        ReleaseStatus();

        if (_targetSlot >= ActiveLimit)
        {
            SetStatus(name + " = " + volts.ToString("0.000") + " V" + ComparisonText(slot) + " " + FullMessage());
            return;
        }

        SetStatus(name + " = " + volts.ToString("0.000")
            + string.Format(Bahasa.Translate(" V, rata-rata {0} bacaan selama {1} ms."), samples, durationMs.ToString("0"))
            + ComparisonText(slot) + " "
            + string.Format(Bahasa.Translate("{0} untuk mengisi {1}."), RearmHint(), SlotName(_targetSlot)));

        // A stored value at or below the short limit is flashed after the normal result text.
        if (_spec.ShortAlertVolts.HasValue && volts <= _spec.ShortAlertVolts.Value)
        {
            FlashStatus(name + Bahasa.Translate(" = HUBUNG SINGKAT — ") + volts.ToString("0.000") + " V");
        }
    }

    private void CancelWindow()
    {
        _measuring = false;
        ResetWindow();
        // Repaints the target so the measuring colour goes away.
        PaintSlot(_targetSlot);
    }

    private void RestartFill()
    {
        _measuring = false;
        // Restarts at the first empty cell, or at ActiveLimit when all are filled.
        _targetSlot = FirstEmpty();
        PaintAll();
        ResetWindow();
        UpdateReading();
    }

    private void ResetWindow()
    {
        // The trace is reset together with the window, so each stored history covers one window
        // only.
        _windowStart = Environment.TickCount64;
        _windowSum = 0;
        _windowCount = 0;
        _historyCount = 0;
        _historyStride = 1;
        _historySeen = 0;
    }

    private void SaveHistory(int slot, double measureMs)
    {
        if (slot < 0 || slot >= SlotCount)
        {
            return;
        }

        // A value stored without any trace, such as by the record button, keeps no history but
        // still records its duration.
        if (_historyCount < 1)
        {
            _slots[slot].History = null;
            _slots[slot].HistoryCount = 0;
            _slots[slot].MeasureMs = measureMs;
            return;
        }

        // Copies exactly the kept samples, so the slot owns an array that later windows do not
        // overwrite.
        var history = new double[_historyCount];
        for (int i = 0; i < _historyCount; i++)
        {
            history[i] = _history[i];
        }

        _slots[slot].History = history;
        _slots[slot].HistoryCount = _historyCount;
        _slots[slot].MeasureMs = measureMs;
    }

    private int NextEmptyAfter(int slot)
    {
        // Guard for a limit below 1, which ActiveLimit does not produce in the shown code.
        int limit = ActiveLimit;
        if (limit < 1)
        {
            return 0;
        }

        for (int step = 1; step <= limit; step++)
        {
            // Searches forward with wrap-around. With limit 6, slot 4 just stored and slot 5
            // filled, candidate 5 is skipped and 0 is returned if it is empty. The last candidate
            // is the slot itself, which was just filled.
            int candidate = (slot + step) % limit;
            if (double.IsNaN(_slots[candidate].MeasuredVolts))
            {
                return candidate;
            }
        }

        // ActiveLimit is returned as the "all filled" marker that Poll and ReadingCaption test
        // for.
        return limit;
    }

    private int FirstEmpty()
    {
        int limit = ActiveLimit;
        for (int i = 0; i < limit; i++)
        {
            if (double.IsNaN(_slots[i].MeasuredVolts))
            {
                return i;
            }
        }

        // The same "all filled" marker as NextEmptyAfter.
        return limit;
    }

    private string FullMessage()
    {
        int limit = ActiveLimit;
        if (_referenceMode && _reference != null)
        {
            // Reference mode names the point count and the entry; memory mode names the last and
            // first cells.
            return string.Format(
                Bahasa.Translate("Semua {0} titik di {1} sudah terisi. Ketuk sel untuk mengukur titik itu lagi, atau tekan RESET untuk mulai dari titik pertama."),
                limit, _reference.Name);
        }

        return string.Format(
            Bahasa.Translate("Memori penuh ({0}). Ketuk sel untuk mengukurnya lagi, atau tekan RESET untuk mulai dari {1}."),
            SlotName(limit - 1), SlotName(0));
    }

    private double ThresholdVolts
    {
        get
        {
            if (!_spec.ThresholdLocked.HasValue)
            {
                // An open threshold is read live from the picker, so a change takes effect on the
                // next tick.
                return _thresholdPicker.Value;
            }

            return _spec.ThresholdLocked.Value;
        }
    }

    private bool MeetsTrigger(double volts)
    {
        if (!_spec.TriggerWhenAbove)
        {
            // Both directions are strict: with threshold 0.5 V, 0.5 V never triggers while 0.49 V
            // triggers a below-trigger and 0.51 V an above-trigger. A 0 V reading can meet an
            // above-trigger only with a negative threshold, so the record button is the usual way
            // to store it.
            return volts < ThresholdVolts;
        }

        return volts > ThresholdVolts;
    }

    // Sounds once when the tip drops to the short limit; re-armed only after
    // the reading has risen well above it.
    private void CheckShortAlert()
    {
        if (!_spec.ShortAlertVolts.HasValue)
        {
            return;
        }

        double limit = _spec.ShortAlertVolts.Value;
        // No reading changes neither the latch nor the alert.
        if (double.IsNaN(_liveVolts))
        {
            return;
        }

        // Rising above three times the limit re-arms. Between the limit and three times the limit
        // the latch keeps its state, so hovering near a short does not re-sound.
        if (_liveVolts > limit * ShortRearmFactor)
        {
            _shortArmed = true;
            return;
        }

        if (_liveVolts > limit)
        {
            return;
        }

        if (!_shortArmed)
        {
            return;
        }

        // Disarmed before sounding, so later ticks at the same short stay silent.
        _shortArmed = false;
        _ble.PlayTone(Tones.ShortCircuit());
        FlashStatus(Bahasa.Translate("HUBUNG SINGKAT — ") + _liveVolts.ToString("0.000")
            + Bahasa.Translate(" V pada ujung probe, di bawah ambang ") + limit.ToString("0.000")
            + Bahasa.Translate(" V. Peringatan ini berbunyi sekali; angkat probe lalu colok lagi untuk memeriksa titik berikutnya."));
    }

    private string IdleMessage()
    {
        if (_spec.ShowOpenCircuit)
        {
            // Open-circuit pages phrase the idle hint as lowering the reading below the threshold;
            // other pages as raising it above.
            return string.Format(
                Bahasa.Translate("OL — siaga. Turunkan bacaan di bawah {0} untuk memicu pengisian {1}."),
                FormatVolts(ThresholdVolts), SlotName(_targetSlot));
        }

        return string.Format(
            Bahasa.Translate("Di bawah ambang. Naikkan bacaan di atas {0} untuk memicu pengisian {1}."),
            FormatVolts(ThresholdVolts), SlotName(_targetSlot));
    }

    private string RearmHint()
    {
        // The re-arm hint matches the trigger style: drop below the threshold, or return to OL.
        if (!_spec.ShowOpenCircuit)
        {
            return Bahasa.Translate("Turun lagi di bawah ") + FormatVolts(ThresholdVolts);
        }

        return Bahasa.Translate("Kembali ke OL");
    }

    private static string FormatVolts(double volts)
    {
        // Up to two decimals with no trailing zeros: 0.5 gives "0.5 V", 1.234 gives "1.23 V".
        return volts.ToString("0.##") + " V";
    }

    private void OnThresholdChanged(object sender, EventArgs e)
    {
        // A threshold change cancels a running window, because its readings were judged against
        // the old threshold.
        CancelWindow();
        UpdateReading();
        SetStatus(string.Format(
            Bahasa.Translate("Ambang diubah ke {0}. Jendela yang sedang berjalan dibatalkan."),
            FormatVolts(ThresholdVolts)));
    }

    private void OnToleranceChanged(object sender, EventArgs e)
    {
        // Only the verdict colours are recomputed; stored values stay unchanged.
        RepaintVerdicts();
        SetStatus(string.Format(
            Bahasa.Translate("Toleransi sekarang {0} persen (hijau/biru). Warna dihitung ulang; tidak ada angka yang berubah."),
            ToleranceLabels[ToleranceIndex]));
    }

    private void OnRecordClicked(object sender, EventArgs e)
    {
        // Stores the live reading as one sample over 0 ms, skipping the trigger, the arming and
        // the window.
        if (double.IsNaN(_liveVolts))
        {
            SetStatus(Bahasa.Translate("Belum ada bacaan yang bisa dicatat."));
            return;
        }

        if (_targetSlot >= ActiveLimit)
        {
            SetStatus(FullMessage());
            return;
        }

        // A running window is cancelled first, which also empties its trace, so the stored value
        // has no history.
        if (_measuring)
        {
            CancelWindow();
        }

        StoreReading(_liveVolts, 1, 0);
    }

    private void OnResetClicked(object sender, EventArgs e)
    {
        // Clears the current mode's cells and the work list's results. The other mode's saved set
        // is untouched.
        ClearSlots();
        SetNetPapan.HapusHasil();
        RestartFill();
        SetStatus(string.Format(
            Bahasa.Translate("{0} sel dikosongkan. Pengisian mulai lagi dari {1}."),
            ActiveLimit, SlotName(0)));
    }

    private void UpdateReading()
    {
        // No reading shows a dash. A failed trigger on an open-circuit page shows OL. Otherwise
        // the number is shown in the spec colour when triggered and dimmed when not.
        if (double.IsNaN(_liveVolts))
        {
            _readingLabel.Text = "—";
            _readingLabel.TextColor = ReadingDim;
            _readingCaption.Text = ReadingCaption();
            return;
        }

        bool triggered = MeetsTrigger(_liveVolts);
        if (!triggered && _spec.ShowOpenCircuit)
        {
            _readingLabel.Text = "OL";
            _readingLabel.TextColor = ReadingDim;
            _readingCaption.Text = Bahasa.Translate("Rangkaian terbuka — tidak ada nilai masuk");
            return;
        }

        _readingLabel.Text = _liveVolts.ToString("0.000");
        _readingLabel.TextColor = triggered ? _spec.ReadingColor : ReadingDim;
        _readingCaption.Text = ReadingCaption();
    }

    private string ReadingCaption()
    {
        // The caption follows the target: "all filled", the stored or missing value in memory
        // mode, or the point label with its stored value in reference mode.
        if (_targetSlot >= ActiveLimit)
        {
            return Bahasa.Translate("Semua titik terisi");
        }

        if (!_referenceMode)
        {
            double stored = _slots[_targetSlot].MeasuredVolts;
            if (!double.IsNaN(stored))
            {
                return Bahasa.Translate("tersimpan ") + stored.ToString("0.000");
            }

            return Bahasa.Translate("belum diukur");
        }

        // Falls back to the plain unit when no reference is loaded or the target has no label.
        if (_reference == null)
        {
            return "Volt";
        }

        string label = _reference.LabelAt(_targetSlot);
        if (label == null)
        {
            return "Volt";
        }

        double measured = _slots[_targetSlot].MeasuredVolts;
        if (double.IsNaN(measured))
        {
            return label + " - " + Bahasa.Translate("belum diukur");
        }

        return label + " - " + Bahasa.Translate("tersimpan ") + measured.ToString("0.000");
    }

    private void PaintTarget()
    {
        PaintSlot(_targetSlot);
    }

    private void AttachCellTap(Border cell, int index)
    {
        // The index is captured per cell, so each tap selects its own slot.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (sender, e) => SelectSlot(index);
        cell.GestureRecognizers.Add(tap);
    }

    private void SelectSlot(int index)
    {
        // Taps are ignored while a picker covers the body or when the index is beyond the active
        // cells.
        if (_openPicker.HasValue)
        {
            return;
        }

        if (index < 0 || index >= ActiveLimit)
        {
            return;
        }

        // The target cannot move during a window, so a measurement is never split between two
        // cells.
        if (_measuring)
        {
            FlashStatus(string.Format(
                Bahasa.Translate("Sasaran tidak bisa dipindah selagi {0} sedang diukur. Tunggu jendelanya tuntas, atau angkat probe untuk membatalkannya — lalu ketuk lagi."),
                SlotName(_targetSlot)));
            return;
        }

        int previous = _targetSlot;
        _targetSlot = index;
        // Restarts the window clock and trace for the new target, then repaints both the old and
        // the new target so the accent stroke moves.
        ResetWindow();
        PaintSlot(previous);
        PaintSlot(index);
        UpdateReading();
        FlashStatus(SelectedMessage(index));
    }

    private string SelectedMessage(int index)
    {
        string name = SlotName(index);
        // Selecting a filled cell warns that measuring it again replaces its value and history.
        if (double.IsNaN(_slots[index].MeasuredVolts))
        {
            return name + Bahasa.Translate(" dipilih. ") + IdleMessage();
        }

        return string.Format(
            Bahasa.Translate("{0} dipilih — sudah berisi {1} V. Mengukurnya lagi MENGGANTI nilai itu beserta rekamannya. "),
            name, _slots[index].MeasuredVolts.ToString("0.000")) + IdleMessage();
    }

    private void PaintAll()
    {
        // Paints all 35 slots; slots without views return early.
        for (int i = 0; i < SlotCount; i++)
        {
            PaintSlot(i);
        }
    }

    private void PaintSlot(int index)
    {
        if (index < 0 || index >= SlotCount)
        {
            return;
        }

        MemorySlot slot = _slots[index];
        // Slots without views in the current layout are skipped.
        if (slot.Cell == null || slot.ValueLabel == null)
        {
            return;
        }

        bool isTarget = index == _targetSlot;
        // The measuring target gets the measuring background and plain stroke, and no verdict is
        // shown until the value is stored.
        if (_measuring && isTarget)
        {
            slot.Cell.BackgroundColor = CellMeasuringBg;
            slot.Cell.Stroke = new SolidColorBrush(Theme.Current.CellStroke);
            return;
        }

        PointVerdict verdict = VerdictFor(index);
        if (verdict == PointVerdict.NotCompared)
        {
            // Uncompared cells keep the plain background. The target gets the accent stroke, and a
            // shorted value gets a danger stroke and danger text.
            bool shorted = _spec.ShortAlertVolts.HasValue
                && !double.IsNaN(slot.MeasuredVolts)
                && slot.MeasuredVolts <= _spec.ShortAlertVolts.Value;
            slot.Cell.BackgroundColor = CellBg;
            slot.Cell.Stroke = new SolidColorBrush(isTarget
                ? Theme.Current.Accent
                : shorted ? Theme.Current.Danger : Theme.Current.CellStroke);
            slot.ValueLabel.TextColor = shorted ? Theme.Current.Danger : Theme.Current.TextPrimary;
            return;
        }

        VerdictColors(verdict, out Color background, out Color stroke, out Color text);
        slot.Cell.BackgroundColor = background;
        // The target keeps its accent stroke even when it carries a verdict.
        slot.Cell.Stroke = new SolidColorBrush(isTarget ? Theme.Current.Accent : stroke);
        slot.ValueLabel.TextColor = text;
    }

    private PointVerdict VerdictFor(int index)
    {
        // Memory mode and a missing reference give NotCompared, which paints plain cells.
        if (!_referenceMode || _reference == null)
        {
            return PointVerdict.NotCompared;
        }

        if (index < 0 || index >= SlotCount)
        {
            return PointVerdict.NotCompared;
        }

        // Classifies the stored value against the point's reference, using the low and high
        // fractions from the current tolerance column.
        return VerdictRule.Classify(
            _slots[index].MeasuredVolts,
            _reference.VoltsAt(index),
            ToleranceLowFractions[ToleranceIndex],
            ToleranceHighFractions[ToleranceIndex]);
    }

    private static void VerdictColors(PointVerdict verdict, out Color background, out Color stroke, out Color text)
    {
        if (verdict == PointVerdict.Within)
        {
            background = Theme.Current.VerdictWithinBg;
            stroke = Theme.Current.VerdictWithinStroke;
            text = Theme.Current.VerdictWithin;
            return;
        }

        if (verdict == PointVerdict.Deviating)
        {
            background = Theme.Current.VerdictDeviatingBg;
            stroke = Theme.Current.VerdictDeviatingStroke;
            text = Theme.Current.VerdictDeviating;
            return;
        }

        background = Theme.Current.VerdictOutsideBg;
        stroke = Theme.Current.VerdictOutsideStroke;
        text = Theme.Current.VerdictOutside;
    }

    private int ToleranceIndex
    {
        get
        {
            // An unset or out-of-range picker index falls back to column 0, the 5/15 pair.
            int index = _tolerancePicker.SelectedIndex;
            if (index >= 0 && index < ToleranceLowFractions.Length)
            {
                return index;
            }

            return 0;
        }
    }

    // A flashed message holds the status line for StatusHoldMs; ordinary
    // updates wait until it has expired.
    private void SetStatus(string text)
    {
        // A flash at tick 10 000 holds until 11 800; a SetStatus at 11 000 is dropped, and one at
        // 12 000 clears the hold and shows.
        if (_statusHoldUntil != 0)
        {
            if (Environment.TickCount64 < _statusHoldUntil)
            {
                return;
            }

            _statusHoldUntil = 0;
        }

        _statusLabel.Text = text ?? string.Empty;
    }

    private void FlashStatus(string text)
    {
        // A new flash replaces any earlier one and starts its own 1800 ms hold.
        _statusHoldUntil = 0;
        _statusLabel.Text = text ?? string.Empty;
        _statusHoldUntil = Environment.TickCount64 + StatusHoldMs;
    }

    private void ReleaseStatus()
    {
        // Lets the next SetStatus through at once, as StoreReading does before its result text.
        _statusHoldUntil = 0;
    }

    private void ClearSlots()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            // Clears all 35 slots of the current set. Labels still attached are blanked; detached
            // slots keep nothing to blank.
            _slots[i].MeasuredVolts = double.NaN;
            _slots[i].History = null;
            _slots[i].HistoryCount = 0;
            _slots[i].MeasureMs = 0;

            if (_slots[i].ValueLabel != null)
            {
                _slots[i].ValueLabel.Text = string.Empty;
            }
        }
    }

    private bool AnyStored()
    {
        // Checks all 35 slots, not just the active ones, so readings beyond the current limit
        // still count.
        for (int i = 0; i < SlotCount; i++)
        {
            if (!double.IsNaN(_slots[i].MeasuredVolts))
            {
                return true;
            }
        }

        return false;
    }

    private static Color NetColor(BarisNet net)
    {
        // Accepts only a seven-character string starting with "#" as a net colour. Anything else,
        // or a parse failure, uses the accent colour.
        if (net == null || net.Warna == null || net.Warna.Length != 7 || net.Warna[0] != '#')
        {
            return Theme.Current.Accent;
        }

        try
        {
            return Color.FromArgb(net.Warna);
        }
        catch
        {
            return Theme.Current.Accent;
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  WORK LIST (nets picked elsewhere in the app)
    // ════════════════════════════════════════════════════════════════

    private void FollowNetRequest()
    {
        // A change of CapMinta signals a new net request from elsewhere in the app.
        int cap = SetNetPapan.CapMinta;
        if (cap == _lastRequestCap)
        {
            return;
        }

        // While measuring, the request is left unrecorded, so a later tick retries it after the
        // window ends.
        if (_measuring)
        {
            return;
        }

        _lastRequestCap = cap;
        // Recorded but ignored in reference mode or when no work list exists.
        if (_referenceMode || !SetNetPapan.Ada)
        {
            return;
        }

        int previous = _targetSlot;
        SelectSlot(SetNetPapan.Minta);
        // When the selection did not move, because the net was already the target or the selection
        // was refused, the list is asked to highlight again.
        if (_targetSlot == previous)
        {
            SetNetPapan.SorotUlang();
        }
    }

    private static string NetNames()
    {
        // Net names joined with the ASCII record separator, so a name containing a comma or space
        // still splits back correctly.
        var names = new StringBuilder();
        IReadOnlyList<BarisNet> rows = SetNetPapan.Baris;
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0)
            {
                names.Append('\u001E');
            }

            names.Append(rows[i].Nama);
        }

        return names.ToString();
    }

    // Keeps each stored reading with its net when the work list changes.
    private void RemapMemory(string oldKey, string newKey)
    {
        string[] oldNames = NamesFromKey(oldKey);
        string[] newNames = NamesFromKey(newKey);
        // Without names on both sides there is nothing to match, so all cells are cleared.
        if (oldNames.Length == 0 || newNames.Length == 0)
        {
            ClearSlots();
            return;
        }

        int count = Math.Min(MemorySlotCount, _slots.Length);
        // Snapshots are taken before any slot is written, so a value moving from slot 1 to slot 0
        // is not lost when slot 0 is overwritten.
        var moved = new SlotSnapshot[count];
        for (int i = 0; i < count && i < newNames.Length; i++)
        {
            // Matched by exact name. With old "A, B" and new "B, C", B's value moves to cell 0 and
            // cell 1 (C) becomes empty.
            int from = Array.IndexOf(oldNames, newNames[i]);
            if (from >= 0 && from < count)
            {
                moved[i] = new SlotSnapshot
                {
                    MeasuredVolts = _slots[from].MeasuredVolts,
                    History = _slots[from].History,
                    HistoryCount = _slots[from].HistoryCount,
                    MeasureMs = _slots[from].MeasureMs,
                };
            }
        }

        for (int i = 0; i < count; i++)
        {
            SlotSnapshot snapshot = moved[i];
            // Cells without a match, and cells past the new list, are emptied.
            _slots[i].MeasuredVolts = snapshot == null ? double.NaN : snapshot.MeasuredVolts;
            _slots[i].History = snapshot == null ? null : snapshot.History;
            _slots[i].HistoryCount = snapshot == null ? 0 : snapshot.HistoryCount;
            _slots[i].MeasureMs = snapshot == null ? 0 : snapshot.MeasureMs;
        }
    }

    private static string[] NamesFromKey(string key)
    {
        // The key is the mode, a unit separator, then the names; everything after the first
        // separator is the name list.
        int separator = key.IndexOf('\u001F');
        string names = separator < 0 ? "" : key.Substring(separator + 1);
        if (names.Length != 0)
        {
            return names.Split('\u001E', StringSplitOptions.None);
        }

        return new string[0];
    }

    private void SyncWorkList()
    {
        // Skips while the work-list counter and mode are unchanged, which is the case on most
        // ticks.
        int cap = SetNetPapan.Cap;
        int mode = PilihanSolusi.Mode;
        if (cap == _lastNetCap && mode == _lastMode)
        {
            return;
        }

        // In reference mode it returns before recording the counter, so changes made meanwhile are
        // applied after returning to memory mode.
        if (_referenceMode)
        {
            return;
        }

        _lastNetCap = cap;
        _lastMode = mode;

        string key = mode.ToString() + "\u001F" + NetNames();
        // The same mode and names as the layout already shown need no rebuild, even if the counter
        // moved.
        if (key == _layoutKey)
        {
            return;
        }

        // In free mode stored values follow their nets; other modes start with empty cells.
        if (mode == 0)
        {
            RemapMemory(_layoutKey, key);
        }
        else
        {
            ClearSlots();
        }

        _layoutKey = key;
        // The body is rebuilt for the new list and filling restarts at the first empty cell.
        RebuildBody();
        RestartFill();
    }

    private string SlotName(int index)
    {
        // A work-list net names the cell with its position; in reference mode the point label is
        // used; otherwise M plus the number, so index 0 is M1.
        BarisNet net = _referenceMode ? null : SetNetPapan.Di(index);
        if (net != null)
        {
            return net.Nama + Bahasa.Translate(" (sel ") + (index + 1).ToString() + ")";
        }

        string label = !_referenceMode || _reference == null ? null : _reference.LabelAt(index);
        if (label != null)
        {
            return label + " (point " + (index + 1).ToString() + ")";
        }

        return "M" + (index + 1).ToString();
    }

    private string ComparisonText(int index)
    {
        // Memory mode adds no comparison to the result text.
        if (!_referenceMode)
        {
            return string.Empty;
        }

        if (_reference == null)
        {
            return " No reference file yet, so this number is not compared.";
        }

        double reference = _reference.VoltsAt(index);
        // A NaN reference means the cell lies beyond the file's points.
        if (double.IsNaN(reference))
        {
            return " File " + _reference.Name + " holds only " + _reference.Points.Count.ToString() + " points, so this cell is not compared.";
        }

        double deviation = VerdictRule.Deviation(_slots[index].MeasuredVolts, reference);
        string verdictText;
        switch (VerdictFor(index))
        {
            case PointVerdict.Within:
                verdictText = "within range";
                break;
            case PointVerdict.Deviating:
                verdictText = "deviating";
                break;
            case PointVerdict.Outside:
                verdictText = "far out of range";
                break;
            default:
                return string.Empty;
        }

        // The deviation is shown in percent with one decimal: 0.123 becomes "12.3 percent".
        return " Reference " + reference.ToString("0.000") + " V, deviation " + (deviation * 100).ToString("0.#") + " percent — " + verdictText + ".";
    }

    // ════════════════════════════════════════════════════════════════
    //  REFERENCE LIST: brand → type → problem
    // ════════════════════════════════════════════════════════════════

    private async Task ReloadListAsync()
    {
        try
        {
            // Demo mode only yields, so ApplyList still runs after the caller continues. Otherwise
            // the catalog is loaded with no cancellation.
            if (DemoMode.Active)
            {
                await Task.Yield();
            }
            else
            {
                await _catalog.EnsureAsync(CancellationToken.None);
            }

            // ApplyList changes views, so it is moved to the UI thread when the continuation runs
            // elsewhere.
            if (Dispatcher.IsDispatchRequired)
            {
                Dispatcher.Dispatch(ApplyList);
            }
            else
            {
                ApplyList();
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves the lists as they were and is reported through Alert, which waits
            // while the page is hidden.
            Alert("List failed to load", "Nothing could be pulled from the board, so all three pickers stay empty. Check the probe cable, then reload.\n\n" + ex.Message);
        }
    }

    private void ApplyList()
    {
        _demoLoaded = DemoMode.Active;
        // A demo load clears the catalog problem; a real load copies it for BuildNoReference and
        // the empty-list alert.
        _catalogProblem = _demoLoaded ? null : _catalog.Problem;

        // The current names are captured before the lists are replaced, so the same brand, type
        // and problem stay selected if they still exist.
        string brand = ItemAt(_brands, _brandIndex);
        string device = ItemAt(_deviceTypes, _deviceIndex);
        string problem = ItemAt(_problems, _problemIndex);

        PackReferenceSource source = _catalog.Source;
        if (_demoLoaded)
        {
            _entries = DemoReferenceCatalog.Build();
        }
        else if (source != null)
        {
            // Only entries of this page's method are listed from the pack.
            _entries = source.List(_spec.ReferenceMethodFolder);
        }
        else
        {
            _entries = new List<ReferenceEntry>();
        }

        // The demo list never uses chipset pickers.
        _chipsetCatalog = !_demoLoaded && HasChipsetBrands(_entries);
        _brands = _chipsetCatalog ? ChipsetBrands() : ReferenceLibrary.Brands(_entries);
        // IndexOf falls back to the first item when the old name is gone, and to -1 when the list
        // is empty.
        _brandIndex = IndexOf(_brands, brand);
        RefreshDeviceTypes(device);
        RefreshProblems(problem);
        // Loading the entry rebuilds the body and status, so a reload also refreshes the
        // comparison.
        LoadSelectedEntry();

        // An empty list explains the expected entry format, including the optional stage column.
        if (_entries.Count == 0)
        {
            Alert("No list yet",
                (_catalogProblem == null ? "The board holds no entry for method " + _spec.ReferenceMethodFolder + "." : _catalogProblem)
                + "\n\nNothing is read from files on this device. The list lives on the board, and this app pulls it into memory every time it opens.\n\nOne entry holds one measurement point per line, semicolon-separated —\nname;value, or name;value;procedure.\n\nVPROC;0.512;3\nVDDQ;0.331;3\nVLCD;0.489;4\n\nThe third column states at which power-up stage that value was measured, and it fills the Proc field on screen. Valid: "
                + MeasureProcedure.Allowed
                + ". An entry without a third column still reads; its stage is simply not stated.");
        }
    }

    private IList<string> ChipsetBrands()
    {
        var brands = new List<string>();
        IList<string> all = TipeChipset.Merek();
        // Keeps only brands that have at least one type with a matching chipset entry, so every
        // offered brand leads somewhere.
        for (int i = 0; i < all.Count; i++)
        {
            if (ChipsetTypesFor(all[i]).Count > 0)
            {
                brands.Add(all[i]);
            }
        }

        return brands;
    }

    private IList<string> ChipsetTypesFor(string brand)
    {
        var types = new List<string>();
        IList<string> all = TipeChipset.TipeMilik(brand);
        for (int i = 0; i < all.Count; i++)
        {
            // A type is offered only when its chipset is known and an entry exists under that
            // chipset key.
            string chipset = TipeChipset.ChipsetUntuk(brand, all[i]);
            if (chipset.Length != 0 && ReferenceLibrary.PunyaKunci(_entries, chipset))
            {
                types.Add(all[i]);
            }
        }

        return types;
    }

    private void RefreshDeviceTypes(string keep)
    {
        // Types depend on the selected brand, so this runs after any brand change.
        _deviceTypes = _chipsetCatalog
            ? ChipsetTypesFor(ItemAt(_brands, _brandIndex))
            : ReferenceLibrary.DeviceTypes(_entries, ItemAt(_brands, _brandIndex));
        _deviceIndex = IndexOf(_deviceTypes, keep);
    }

    private void RefreshProblems(string keep)
    {
        // Chipset catalogs list problems by chipset; others by brand and type.
        _problems = _chipsetCatalog
            ? ReferenceLibrary.Nama(_entries, ChipsetFor())
            : ReferenceLibrary.ProblemsFor(_entries, ItemAt(_brands, _brandIndex), ItemAt(_deviceTypes, _deviceIndex));
        _problemIndex = IndexOf(_problems, keep);
    }

    private static int IndexOf(IList<string> items, string value)
    {
        // An empty list gives -1, nothing selected. Otherwise a case-insensitive match wins, and a
        // null or unmatched value gives 0: keeping "galaxy" finds "Galaxy", while null selects the
        // first item.
        if (items == null || items.Count == 0)
        {
            return -1;
        }

        if (value != null)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (string.Equals(items[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return 0;
    }

    private void LoadSelectedEntry()
    {
        // Chipset catalogs look up the entry by chipset and problem; others by brand, type and
        // problem.
        ReferenceEntry entry = _chipsetCatalog
            ? ReferenceLibrary.CariNama(_entries, ChipsetFor(), ItemAt(_problems, _problemIndex))
            : ReferenceLibrary.Find(_entries, ItemAt(_brands, _brandIndex), ItemAt(_deviceTypes, _deviceIndex), ItemAt(_problems, _problemIndex));
        PackReferenceSource source = _demoLoaded ? null : _catalog.Source;

        // No entry, or a real list without a pack source, clears the reference and shows the
        // no-reference card.
        if (entry == null || (source == null && !_demoLoaded))
        {
            _reference = null;
            AfterReferenceChanged();
            return;
        }

        string error = null;
        // The demo catalog supplies sample text per method; a real entry is read from the pack,
        // which reports an error on failure.
        string text = _demoLoaded
            ? DemoReferenceCatalog.TextFor(_spec.ReferenceMethodFolder)
            : source.ReadText(entry, out error);
        if (text == null)
        {
            _reference = null;
            AfterReferenceChanged();
            Alert("Reference entry cannot be read", error);
            return;
        }

        // The name gets a .dat suffix for parsing, and no more points than the 35 cells are read.
        ReferenceSet set = ReferenceSet.ParseText(entry.Name + ".dat", text, SlotCount, out error);
        if (set == null)
        {
            _reference = null;
            AfterReferenceChanged();
            Alert("Reference entry cannot be used", error);
            return;
        }

        // Demo sets are marked unsealed, which UpdateReferenceStatus shows in the warning colour.
        set.Sealed = !_demoLoaded;
        _reference = set;
        AfterReferenceChanged();

        // A set that parsed with complaints is still used, and the complaints are shown together.
        if (set.Complaints.Count > 0)
        {
            Alert("Entry " + set.Name + " read with notes", string.Join("\n\n", set.Complaints));
        }
    }

    private void AfterReferenceChanged()
    {
        // Rebuild first so the cells exist, then restart filling, then refresh the reading, picker
        // labels and status that depend on the new set.
        RebuildBody();
        RestartFill();
        UpdateReading();
        UpdatePickerLabels();
        UpdateReferenceStatus();
    }

    private void RepaintVerdicts()
    {
        // Repaints all slots and refreshes the reading after a tolerance change.
        for (int i = 0; i < SlotCount; i++)
        {
            PaintSlot(i);
        }

        UpdateReading();
    }

    private void UpdateReferenceStatus()
    {
        if (!_referenceMode)
        {
            return;
        }

        // An empty list reports either that no pack arrived or that it has no entries for this
        // method.
        if (_entries.Count == 0)
        {
            _referenceStatusText = _catalog.Source == null
                ? "no list from the board yet"
                : "no pack entries for " + _spec.ReferenceMethodFolder;
            _referenceStatusColor = Theme.Current.WarnAccent;
            UpdateReferenceStatusLabel();
            return;
        }

        if (_reference == null)
        {
            _referenceStatusText = _demoLoaded ? "DEMO · no reference values" : "file not readable";
            _referenceStatusColor = Theme.Current.WarnAccent;
            UpdateReferenceStatusLabel();
            return;
        }

        // The text names the entry and point count. Complaints or an unsealed set switch it to the
        // warning colour.
        string unsealed = !_reference.Sealed ? " · NOT SEALED" : string.Empty;
        _referenceStatusText = _reference.Name + " · " + _reference.Points.Count.ToString() + " points" + unsealed;
        _referenceStatusColor = _reference.Complaints.Count > 0 || unsealed.Length > 0
            ? Theme.Current.WarnAccent
            : Theme.Current.TextMuted;
        UpdateReferenceStatusLabel();
    }

    private void OnReloadClicked(object sender, EventArgs e)
    {
        // Outside demo mode the catalog is told to Forget before the reload starts.
        if (!DemoMode.Active)
        {
            _catalog.Forget();
        }

        _ = ReloadListAsync();
    }

    private void OpenPicker(PickerKind kind)
    {
        // Any window is cancelled before the picker covers the cells.
        CancelWindow();
        _openPicker = kind;
        RebuildBody();
    }

    private void ClosePicker()
    {
        _openPicker = null;
        RebuildBody();
        // Closing rebuilds the cells and restarts filling at the first empty cell.
        RestartFill();
    }

    private IList<string> OptionsFor(PickerKind kind)
    {
        if (kind == PickerKind.Brand)
        {
            return _brands;
        }

        if (kind == PickerKind.DeviceType)
        {
            return _deviceTypes;
        }

        return _problems;
    }

    private int SelectedIndexFor(PickerKind kind)
    {
        if (kind == PickerKind.Brand)
        {
            return _brandIndex;
        }

        if (kind == PickerKind.DeviceType)
        {
            return _deviceIndex;
        }

        return _problemIndex;
    }

    private static string PickerTitle(PickerKind kind)
    {
        if (kind == PickerKind.Brand)
        {
            return "PICK BRAND";
        }

        if (kind == PickerKind.DeviceType)
        {
            return "PICK PHONE TYPE";
        }

        return "PICK PROBLEM";
    }

    private void Pick(PickerKind kind, int index)
    {
        // Picking the item already selected just closes the pane, and the readings are kept.
        if (index == SelectedIndexFor(kind))
        {
            ClosePicker();
            return;
        }

        // Any real change wipes the readings first, because the point order of the new file
        // defines the cells.
        ClearForNewReference();

        if (kind == PickerKind.Brand)
        {
            _brandIndex = index;
            // A new brand resets type and problem to their first items; a new type resets the
            // problem.
            RefreshDeviceTypes(null);
            RefreshProblems(null);
        }
        else if (kind == PickerKind.DeviceType)
        {
            _deviceIndex = index;
            RefreshProblems(null);
        }
        else
        {
            _problemIndex = index;
        }

        // The pane closes before the entry loads, so LoadSelectedEntry rebuilds the cell layout
        // rather than the pane.
        ClosePicker();
        LoadSelectedEntry();
    }

    private View BuildPickerPane(PickerKind kind)
    {
        DetachSlotViews();
        IList<string> options = OptionsFor(kind);
        int selected = SelectedIndexFor(kind);

        var title = new Label
        {
            Text = (_demoLoaded ? "DEMO · " : string.Empty) + PickerTitle(kind),
            FontSize = 10,
            CharacterSpacing = 1,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.Accent,
            VerticalTextAlignment = TextAlignment.Center,
        };

        var cancel = new Button
        {
            Text = "Cancel",
            FontSize = 11,
            HeightRequest = 26,
            WidthRequest = 70,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
        };
        cancel.Clicked += OnCancelPicker;

        var top = new Grid { ColumnSpacing = 6 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Add(title, 0, 0);
        top.Add(cancel, 1, 0);

        var optionsGrid = new Grid { RowSpacing = 4, ColumnSpacing = 6 };
        // Options fill three columns row by row: 7 options need (7 + 2) / 3 = 3 rows.
        int rows = (options.Count + 3 - 1) / 3;
        for (int r = 0; r < rows; r++)
        {
            optionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int c = 0; c < 3; c++)
        {
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }

        for (int i = 0; i < options.Count; i++)
        {
            optionsGrid.Add(BuildOption(kind, i, options[i], i == selected), i % 3, i / 3);
        }

        var scroll = new ScrollView { Content = optionsGrid };

        var layout = new Grid { RowSpacing = 5 };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        layout.Add(top, 0, 0);
        // An empty list shows the source note instead of an empty grid.
        layout.Add(options.Count == 0 ? BuildNoChoices() : scroll, 0, 1);

        return new Border
        {
            Stroke = new SolidColorBrush(Theme.Current.AccentStroke),
            StrokeThickness = 1,
            BackgroundColor = Theme.Current.AccentSurface,
            Padding = new Thickness(8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = layout,
        };
    }

    private View BuildNoChoices()
    {
        return new Label
        {
            Text = "No choices. " + ReferenceSourceNote,
            FontSize = 10,
            TextColor = Theme.Current.WarnAccent,
        };
    }

    private View BuildOption(PickerKind kind, int index, string text, bool selected)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = selected ? Theme.Current.AccentText : Theme.Current.TextPrimary,
            FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None,
        };

        var option = new Border
        {
            Stroke = new SolidColorBrush(selected ? Theme.Current.Accent : Theme.Current.CellStroke),
            StrokeThickness = 1,
            BackgroundColor = selected ? Theme.Current.Selected : Theme.Current.Control,
            Padding = new Thickness(8, 0),
            HeightRequest = 28,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = label,
        };

        var tap = new TapGestureRecognizer();
        // The kind and index are captured per option, so each tap makes its own Pick call.
        tap.Tapped += (sender, e) => Pick(kind, index);
        option.GestureRecognizers.Add(tap);
        return option;
    }

    // The point order of the reference file defines every cell, so a new
    // file invalidates all readings.
    private void ClearForNewReference()
    {
        bool hadReadings = AnyStored();
        // Counted before clearing, and only within ActiveLimit, so the message reports the
        // readings lost from the active cells.
        int cleared = MeasuredCount();
        ClearSlots();
        // Re-armed so the first point of the new file can fill without lifting the probe first.
        _armed = true;
        RestartFill();

        if (hadReadings)
        {
            SetStatus(cleared.ToString() + " readings cleared: the reference file changed, and the point order in the file defines what every cell means.");
        }
    }

    // Alerts raised while the page is not shown are queued and displayed
    // when it appears.
    private void Alert(string title, string message)
    {
        // The queue is locked on both sides, so an enqueue cannot interleave with a flush.
        if (!_alertsReady)
        {
            lock (_pendingAlerts)
            {
                _pendingAlerts.Enqueue(new KeyValuePair<string, string>(title, message));
            }

            return;
        }

        // Shown on the UI thread with a single acknowledge button.
        Dispatcher.Dispatch(async () => await DisplayAlert(title, message, "Got it"));
    }

    private void FlushPendingAlerts()
    {
        List<KeyValuePair<string, string>> pending;
        lock (_pendingAlerts)
        {
            if (_pendingAlerts.Count == 0)
            {
                return;
            }

            // Copied and cleared under the lock, then shown outside it, one after another.
            pending = new List<KeyValuePair<string, string>>(_pendingAlerts);
            _pendingAlerts.Clear();
        }

        Dispatcher.Dispatch(async () =>
        {
            for (int i = 0; i < pending.Count; i++)
            {
                await DisplayAlert(pending[i].Key, pending[i].Value, "Got it");
            }
        });
    }

    private int MeasuredCount()
    {
        // Counts stored values among the active cells only.
        int limit = ActiveLimit;
        int count = 0;
        for (int i = 0; i < limit; i++)
        {
            if (!double.IsNaN(_slots[i].MeasuredVolts))
            {
                count++;
            }
        }

        return count;
    }

    private void SaveNetResult(int index, double volts)
    {
        // Memory results go to the measurement file for the work list's brand and type, as a diode
        // or a voltage value by PakaiContinuity. Any failure is ignored so that storing a cell is
        // not interrupted.
        try
        {
            BarisNet net = SetNetPapan.Di(index);
            if (net == null || string.IsNullOrEmpty(net.Nama))
            {
                return;
            }

            HasilUkur.Buka(SetNetPapan.Merek, SetNetPapan.Tipe);
            string file = PilihanSolusi.Berkas;
            if (PakaiContinuity)
            {
                HasilUkur.CatatDioda(file, net.Nama, volts);
            }
            else
            {
                HasilUkur.CatatVolt(file, net.Nama, volts);
            }
        }
        catch (Exception)
        {
        }
    }

    private void OnContinuityClicked(object sender, EventArgs e)
    {
        // Flips the property and recolours the button.
        Continuity = !Continuity;
        UpdateContinuityButton();
    }

    private void OnProcedureTapped(object sender, TappedEventArgs e)
    {
        ShowProcedureSteps();
    }

    private void OnCancelPicker(object sender, EventArgs e)
    {
        ClosePicker();
    }

    // ════════════════════════════════════════════════════════════════
    //  NESTED TYPES
    // ════════════════════════════════════════════════════════════════

    private sealed class PeakWindow
    {
        /// <summary>
        /// Ring of the last 64 tick values; once full, the oldest value is overwritten.
        /// </summary>
        private const int Size = 64;
        private readonly double[] _values = new double[Size];
        private int _next;
        private int _count;

        public void Add(double value)
        {
            _values[_next] = value;
            _next = (_next + 1) % Size;
            if (_count < Size)
            {
                _count++;
            }
        }

        public double Peak
        {
            // Maximum of the values held, or 0 when empty. The filled entries are the first _count
            // positions, so the scan covers exactly them.
            get
            {
                double peak = 0;
                for (int i = 0; i < _count; i++)
                {
                    if (_values[i] > peak)
                    {
                        peak = _values[i];
                    }
                }

                return peak;
            }
        }
    }

    private sealed class GcPeakWindow
    {
        /// <summary>
        /// Ring of the last 64 tick work times with the GC counts of the same tick.
        /// </summary>
        private const int Size = 64;
        private readonly double[] _values = new double[Size];
        private readonly int[] _gen0 = new int[Size];
        private readonly int[] _gen1 = new int[Size];
        private readonly int[] _gen2 = new int[Size];
        private int _next;
        private int _count;

        public void Add(double value, int gen0, int gen1, int gen2)
        {
            _values[_next] = value;
            _gen0[_next] = gen0;
            _gen1[_next] = gen1;
            _gen2[_next] = gen2;
            _next = (_next + 1) % Size;
            if (_count < Size)
            {
                _count++;
            }
        }

        /// <summary>
        /// The GC counts returned come from the tick with the largest work time.
        /// </summary>
        public double Peak => _values[PeakIndex()];

        public int PeakGen0 => _gen0[PeakIndex()];

        public int PeakGen1 => _gen1[PeakIndex()];

        public int PeakGen2 => _gen2[PeakIndex()];

        private int PeakIndex()
        {
            int index = 0;
            // Starting below zero makes the first entry a candidate, and ties keep the earlier
            // index. An empty window gives index 0.
            double peak = -1;
            for (int i = 0; i < _count; i++)
            {
                if (_values[i] > peak)
                {
                    peak = _values[i];
                    index = i;
                }
            }

            return index;
        }
    }

    /// <summary>
    /// One cell: its measured value and history, which persist across layouts, plus the views of
    /// the current layout, which DetachSlotViews drops.
    /// </summary>
    private sealed class MemorySlot
    {
        public Border Cell;
        public Label ValueLabel;
        public Label NameLabel;
        public Label VoltsLabel;
        public double[] History;
        public int HistoryCount;
        public double MeasureMs;
        /// <summary>
        /// NaN marks an empty cell for FirstEmpty, NextEmptyAfter, AnyStored and the painting code.
        /// </summary>
        public double MeasuredVolts = double.NaN;
    }

    /// <summary>
    /// Value part of a slot without views, used for the mode not shown and by RemapMemory.
    /// </summary>
    private sealed class SlotSnapshot
    {
        public double[] History;
        public int HistoryCount;
        public double MeasureMs;
        public double MeasuredVolts = double.NaN;
    }

    /// <summary>
    /// Selects which list, index and title a picker pane uses.
    /// </summary>
    private enum PickerKind
    {
        Brand,
        DeviceType,
        Problem
    }
}
