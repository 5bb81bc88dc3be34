/*
 * Builds and updates the device-connection UI of the shell: a tappable status banner, and a
 * floating device panel holding a port selector, Connect and Refresh buttons, a status line, and
 * activation and firmware sections. All displayed state is read from a ProbeService resolved from
 * App.Services. Its ActivationChanged event is sent to the dispatcher, where
 * OnConnectionStateCheck reduces the connection to three levels and repaints the banner only when
 * the level changes. EnsureInitialized performs the service lookup and the first reconnect once.
 * The Build methods create the controls and store them in fields, so the Update methods do nothing
 * until the matching Build method has run.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Hal;
using Valrorio.Lite.App.Controls;

namespace Valrorio.Lite.App
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Passed as the width argument when the tool window is first created in ShowDevicePanel.
        /// </summary>
        private const double DeviceWindowWidth = 360.0;

        /// <summary>
        /// Null until ConnectProbeServices resolves it. Every connection and session check in this
        /// class treats null as not connected.
        /// </summary>
        private ProbeService? probeService;
        private IProbeTransport? probeTransport;
        private Label? portLabel;
        private Label? portStatusLabel;
        private VerticalStackLayout? detailsStack;
        private Button? connectButton;
        private Button? portButton;
        private Label? statusLabel;
        private Border? statusBorder;
        private Image? statusIcon;
        private Label? statusText;
        /// <summary>
        /// Created on the first ShowDevicePanel call and reused after that, so the device panel's
        /// controls are built only once.
        /// </summary>
        private JendelaAlat? toolWindow;
        /// <summary>
        /// Appended to the connected banner text only when non-empty.
        /// </summary>
        private string? deviceName;
        /// <summary>
        /// Set while a registration is in flight. UpdateActivationPanel disables the license entry
        /// and both key buttons while it is true.
        /// </summary>
        private bool isBusy;
        private Entry? licenseEntry;
        private Button? registerButton;
        private Button? forgetKeyButton;
        private Label? activationTitle;
        private Label? activationHint;
        private Label? boardIdLabel;
        private View? activationPanel;
        private bool isRegistering;
        /// <summary>
        /// Guards EnsureInitialized so that the service lookup and first reconnect run once per
        /// shell instance.
        /// </summary>
        private bool isInitialized;
        private Label? firmwareVersionLabel;
        private Label? hardwareRevisionLabel;
        private Label? footerLabel;
        private Button? checkUpdatesButton;
        private Button? installButton;
        private ProgressBar? installProgressBar;
        private FirmwareManifest? firmwareManifest;
        private FirmwarePackage? firmwarePackage;
        private bool isDownloading;
        /// <summary>
        /// If VALRORIO_SERVER is set and non-empty, trailing slashes are trimmed before the path is
        /// appended, so a value ending in "/" or "//" still gives a single slash before "onion". If
        /// it is unset or empty, the built-in base is used.
        /// </summary>
        private static readonly string UpdateListUrl = (Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : "https://updates.vendor.example") + "/onion/update-list";
        private const int UpdateTimeoutSeconds = 30;
        private static readonly HttpClient SecureHttpClient;
        private const double PanelMaxWidth = 350.0;
        private const bool IsVerbose = false;
        private BoxView? dimmerBox;
        private ProbeService? sessionProbe;
        private IDispatcherTimer? pollTimer;
        private int frameBaseline;
        private int readPeriodUs;
        private Func<bool>? canProceed;
        private const bool IsDebugMode = false;
        private Label? brandLabel;
        private Label? seriesLabel;
        private Label? seriesCheck;
        private View? seriesRow;
        private static string? SeriesFilter;
        private const string AllSeriesLabel = "— ALL SERIES —";
        private Label? typeLabel;
        private Label? brandCheck;
        private Label? typeCheck;
        private const string NotSelectedText = "not selected";
        private static string? currentRoute;
        private readonly IServiceProvider? services;
        private bool faultPagesRegistered;
        private bool railPageAdded;
        private bool schematicsPageRegistered;
        private bool detailHpPageRegistered;
        private bool currentScopePageRegistered;
        private bool educationPageAdded;
        private bool officialBookPageRegistered;
        private static readonly string[] SectionKeys;
        private static readonly string[] SectionLabels;
        private static readonly Dictionary<Page, Grid> pageGrids;
        private const double MinimumRowHeight = 100.0;
        private const double IconSize = 18.0;
        private static bool isRailCollapsed;
        private static readonly List<object[]> RailRows;
        private static Grid? currentGrid;
        private static View? currentView;
        private static readonly List<object[]> ProgressOverlays;
        private const int PollIntervalMs = 1000;
        private const int MaxRetries = 40;
        private const int TimeoutMs = 2000;
        private static IDispatcherTimer? progressTimer;
        private static int timeoutTicks;
        private static DateTime loadedAt;
        private static bool isOpening;
        private static bool isOpeningLoaded;
        private static string? openingMessage;
        private static string? openingRoute;
        private const double ScaleFactor = 0.06;
        private bool kamusPageAdded;
        private bool boardPageAdded;
        private bool cellularPageAdded;
        private bool pinPageAdded;
        private bool bootPageAdded;
        private bool explorationPageAdded;
        private bool elearningPageAdded;
        private static readonly Form[] Screens;
        private static readonly BannerTile[] FeaturedItems;
        private static readonly BannerTile[] AllItems;
        private const string BlockDiagramScreen = "blokdiagram";
        private const string TreeRailScreen = "pohonrail";
        private const string SchemaLibraryScreen = "pustakaskema";
        private const string OfficialBookScreen = "officialbook";
        private const string PhoneDetailScreen = "detailhp";
        private const string ScopeScreen = "scope";
        private const string EducationScreen = "edukasi";
        private const string BoardScreen = "papan";
        private const string CellularScreen = "cellular";
        private const string PinoutScreen = "pinic";
        private const string BootRequirementsScreen = "syaratboot";
        private const string TroubleshootScreen = "troubleshoot";
        private const string ElearningScreen = "elearning";
        private const string NetNameGlossaryScreen = "kamusnetname";
        public static string? LayarSaatLahir;
        public const string LayarSkema = "pustakaskema";
        public const string LayarDetail = "detailhp";
        private View? contentHost;
        private Label? errorLabel;
        private ProgressBar? leftProgress;
        private bool isSectionOpening;
        private View? infoBlock;
        private Label? accountHintLabel;
        private Label? accountStatusLabel;
        private Grid? rootGrid;
        private View? errorPanel;
        private View? bottomView;
        private const double HeaderHeight = 300.0;
        private const double CardHeight = 152.0;
        private const double CardWidth = 340.0;
        private const float RowSpacing = 26f;
        private ContentView? ContentHost;
        private const double TileHeight = 132.0;
        private const int TileColumns = 6;
        private static readonly string[][] FeatureCards;
        private IDispatcherTimer? bannerTimer;
        private int tileIndex;
        private const double Gutter = 10.0;
        private const double IconMargin = 26.0;
        private const int MinTiles = 3;
        private const int MaxTiles = 3;
        private View? boardPanel;
        private View? blockDiagramPanel;
        private const double HeaderRowHeight = 56.0;
        private View? faultMappingTile;
        private View? boardViewTile;
        private Label? searchLabel;
        private const string ManualEntryHint = "NOT IN THE LIST — TYPE IT IN";
        private const bool AllowManual = false;
        private Label? demoLabel;
        private Border? demoBanner;
        private int manualIndex;
        private IDispatcherTimer? manualTimer;
        private const int StepConnect = 1;
        private const int StepRegister = 2;
        private const int StepVerify = 3;
        private const int StepDone = 4;
        private int currentStep;
        private bool isStepActive;
        private bool firstNavigationDone;
        private static ContentView? detailSection;
        private const string MenuGlyph = "\uE8B1";
        private const string CloseGlyph = "\uE8B6";
        private const string ShowRailKey = "rel.tampil";
        private static AppShell? instance;
        private const string AutoHideRelationKey = "rel.autosembunyi";
        private const bool IsAutoHideEnabled = false;
        private static readonly Dictionary<string, string> LocalizedText;
        private static readonly Dictionary<string, ImageSource> IconCache;
        private static readonly Dictionary<string, string> GlyphCache;

        /// <summary>
        /// Builds the banner as a rounded border around a two-column grid: an auto-width icon, then
        /// text that takes the remaining width and truncates at the tail. The icon, text and border
        /// are stored in fields for UpdateStatusBanner.
        /// </summary>
        private View BuildStatusBanner()
        {
            statusIcon = new Image
            {
                Aspect = Aspect.Center,
                WidthRequest = 18,
                HeightRequest = 18,
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Center
            };
            // Both children are input-transparent, so a tap anywhere on the row reaches the
            // border's gesture recognizer.
            statusText = new Label
            {
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 0.5,
                LineBreakMode = LineBreakMode.TailTruncation,
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Center
            };
            var row = new Grid
            {
                ColumnSpacing = 8,
                Padding = new Thickness(10, 0),
                HeightRequest = 34,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            row.Add(statusIcon, 0, 0);
            row.Add(statusText, 1, 0);
            var border = new Border
            {
                StrokeThickness = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 2, 4, 6),
                StrokeShape = new RoundRectangle { CornerRadius = 4 },
                Content = row
            };
            // Tapping the banner calls HideOverlayOnTap.
            var tap = new TapGestureRecognizer();
            tap.Tapped += HideOverlayOnTap;
            border.GestureRecognizers.Add(tap);
            statusBorder = border;
            // Paints the current state before the banner is returned, so it never appears blank or
            // with default colors.
            UpdateStatusBanner();
            return border;
        }

        /// <summary>
        /// Called on the UI thread after ActivationChanged. It compares the three-level state with
        /// the last painted one and skips the repaint when nothing changed.
        /// </summary>
        private void OnConnectionStateCheck()
        {
            var state = GetConnectionState();
            if (state == lastConnectionState)
            {
                return;
            }

            UpdateStatusBanner();
        }

        /// <summary>
        /// Maps the connection to 0 when there is no connected probe, 1 when connected but the last
        /// session is missing or not ready, and 2 when connected with a ready session.
        /// </summary>
        private int GetConnectionState()
        {
            if (!AlatTersambung)
            {
                return 0;
            }
            return !SesiAlatSiap ? 1 : 2;
        }

        /// <summary>
        /// Records the painted state and refreshes the USB indicators before the null check on
        /// statusBorder. This keeps the last-state value and the indicators current even before the
        /// banner has been built.
        /// </summary>
        private void UpdateStatusBanner()
        {
            lastConnectionState = GetConnectionState();
            RefreshUsbIndicators();
            if (statusBorder == null)
            {
                return;
            }

            // Colors by state: disconnected uses Control on TextSecondary, connected and ready
            // uses Accent, and connected but not ready uses WarnAccent. Both connected cases use
            // PageBg for the text and icon.
            var connected = AlatTersambung;
            var ready = SesiAlatSiap;
            var bg = !connected
                ? Theme.Current.Control
                : (ready ? Theme.Current.Accent : Theme.Current.WarnAccent);
            var fg = connected ? Theme.Current.PageBg : Theme.Current.TextSecondary;
            statusBorder.BackgroundColor = bg;
            // statusText and statusIcon are assigned in BuildStatusBanner together with
            // statusBorder, so they are non-null once the check above has passed.
            statusText!.TextColor = fg;
            // A new icon source is created on each update so the glyph color follows the
            // foreground color chosen above.
            statusIcon!.Source = new FontImageSource
            {
                FontFamily = "FluentUI",
                Glyph = "\uEDD0",
                Size = 18,
                Color = fg
            };
            // The device name is appended only when ready and non-empty, giving e.g. "VALRORIO
            // DEVICE CONNECTED · name"; with no name the bare text is shown without a trailing
            // separator.
            statusText.Text = !connected
                ? "CONNECT VALRORIO DEVICE"
                : (ready
                    ? "VALRORIO DEVICE CONNECTED" + (string.IsNullOrEmpty(deviceName) ? "" : " · " + deviceName)
                    : "CONNECTED — SESSION NOT AUTHENTICATED");
        }

        /// <summary>
        /// The flag is set before any work, so a re-entrant call made during the service lookup or
        /// reconnect returns at once. If the lookup fails, initialization is still treated as done.
        /// </summary>
        private void EnsureInitialized()
        {
            if (isInitialized)
            {
                return;
            }

            isInitialized = true;
            ConnectProbeServices();
            ReconnectAsync(true);
        }

        /// <summary>
        /// True only when a service was resolved and it reports IsConnected.
        /// </summary>
        private bool AlatTersambung => probeService != null && probeService.IsConnected;

        /// <summary>
        /// The probe is read once into a local, so the connection test and the session read use the
        /// same instance. The session must be non-null and Ready, and a disconnected probe's old
        /// session is ignored.
        /// </summary>
        private bool SesiAlatSiap
        {
            get
            {
                var probe = probeService;
                if (probe == null || !probe.IsConnected)
                {
                    return false;
                }
                var session = probe.LastSession;
                return session != null && session.Ready;
            }
        }

        /// <summary>
        /// Mounts the device panel on the given grid, or on the current page's grid when none is
        /// given. It returns without showing anything when no grid can be found.
        /// </summary>
        private void ShowDevicePanel(Grid? host = null)
        {
            var grid = host ?? ResolveHostGrid();
            if (grid == null)
            {
                return;
            }

            if (toolWindow == null)
            {
                toolWindow = new JendelaAlat("VALRORIO DEVICE", BuildDevicePanel(), DeviceWindowWidth);
            }
            // Pasang is called on every show with the current grid, while the window itself is
            // created only once.
            toolWindow.Pasang(grid);
            // The details list is collapsed each time the panel opens.
            if (detailsStack != null)
            {
                detailsStack.IsVisible = false;
            }
            // Ports and connection state are refreshed before Tampilkan, so the panel opens with
            // current data rather than what it held when last closed.
            RefreshPorts();
            UpdateConnectionState();
            toolWindow.Tampilkan();
        }

        /// <summary>
        /// Detaches a view from whatever holds it. For ContentView, Border, ScrollView and
        /// ContentPage it clears the single content slot, and for a Layout it removes just this
        /// view. A null view, a view with no parent, or any other parent type is left untouched.
        /// </summary>
        private static void DetachFromParent(View? view)
        {
            if (view == null)
            {
                return;
            }

            var parent = view.Parent;
            if (parent == null)
            {
                return;
            }

            switch (parent)
            {
                case ContentView contentParent:
                    contentParent.Content = null;
                    return;
                case Border borderParent:
                    borderParent.Content = null;
                    return;
                case ScrollView scrollParent:
                    scrollParent.Content = null;
                    return;
                case ContentPage pageParent:
                    pageParent.Content = null;
                    return;
                case Layout layoutParent:
                    layoutParent.Remove(view);
                    return;
            }
        }

        /// <summary>
        /// Returns null when there is no current Shell. A page that implements ITuanRumahJendela
        /// supplies its own GridAkar; any other page, including a null CurrentPage, is passed to
        /// GetPageGrid.
        /// </summary>
        private static Grid? ResolveHostGrid()
        {
            Shell? shell = Shell.Current;
            if (shell == null)
            {
                return null;
            }

            Page? halaman = shell.CurrentPage;
            if (halaman is ITuanRumahJendela bertuan)
            {
                return bertuan.GridAkar;
            }
            return GetPageGrid(halaman);
        }

        /// <summary>
        /// Lays out the panel top to bottom: a port card whose details start hidden, Connect,
        /// Refresh, the status line, then the activation and firmware sections. portLabel and
        /// portStatusLabel are filled through the out parameters of BuildSelectorRow.
        /// </summary>
        private View BuildDevicePanel()
        {
            var port = BuildSelectorRow("PORT", out portLabel, out portStatusLabel, OnPortButtonClicked);
            detailsStack = new VerticalStackLayout
            {
                Spacing = 3,
                Padding = new Thickness(8, 0, 8, 8),
                IsVisible = false
            };
            var header = new VerticalStackLayout { Spacing = 0 };
            header.Add(port);
            header.Add(detailsStack);
            var shell = new Border
            {
                StrokeThickness = 0,
                Padding = new Thickness(0),
                BackgroundColor = Theme.Current.Control,
                StrokeShape = new RoundRectangle { CornerRadius = 4 },
                Content = header
            };
            statusLabel = new Label
            {
                Text = "Not connected.",
                FontSize = 10,
                TextColor = Theme.Current.TextMuted,
                LineBreakMode = LineBreakMode.WordWrap,
                Margin = new Thickness(2, 2, 2, 0)
            };
            // The selector row's button calls OnPortButtonClicked, while the button labeled
            // Refresh and stored in portButton calls OnRefreshClicked.
            connectButton = CreateActionButton("Connect", Theme.Current.Accent, Theme.Current.PageBg, OnConnectRequestedAsync);
            portButton = CreateActionButton("Refresh", Theme.Current.Control, Theme.Current.TextSecondary, OnRefreshClicked);

            var col = new VerticalStackLayout { Spacing = 6 };
            col.Padding = new Thickness(10, 10, 10, 12);
            col.Add(shell);
            col.Add(connectButton);
            col.Add(portButton);
            col.Add(statusLabel);
            col.Add(BuildActivationPanel());
            col.Add(BuildFirmwarePanel());
            return col;
        }

        /// <summary>
        /// The controls start in a neutral state, with Register disabled and Forget hidden. The
        /// UpdateActivationPanel call at the end then sets their real visibility, text and enabled
        /// state from the current session.
        /// </summary>
        private View BuildActivationPanel()
        {
            activationTitle = new Label
            {
                Text = "BOARD ACTIVATION",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 0.5,
                TextColor = Theme.Current.TextPrimary,
                HorizontalTextAlignment = TextAlignment.Center
            };
            boardIdLabel = new Label
            {
                FontSize = 10,
                TextColor = Theme.Current.TextGhost,
                LineBreakMode = LineBreakMode.CharacterWrap,
                HorizontalTextAlignment = TextAlignment.Center
            };
            licenseEntry = new Entry
            {
                Placeholder = "board license code",
                FontSize = 12,
                HeightRequest = 34,
                BackgroundColor = Theme.Current.Control,
                TextColor = Theme.Current.TextPrimary,
                PlaceholderColor = Theme.Current.TextGhost,
                HorizontalOptions = LayoutOptions.Fill
            };
            registerButton = new Button
            {
                Text = "Register This Board",
                FontSize = 11,
                HeightRequest = 34,
                Padding = new Thickness(0),
                CornerRadius = 4,
                BackgroundColor = Theme.Current.Accent,
                TextColor = Theme.Current.PageBg,
                HorizontalOptions = LayoutOptions.Fill,
                IsEnabled = false
            };
            registerButton.Clicked += OnRegisterClicked;
            forgetKeyButton = new Button
            {
                Text = "Forget This Board's Key",
                FontSize = 11,
                HeightRequest = 34,
                Padding = new Thickness(0),
                CornerRadius = 4,
                BackgroundColor = Theme.Current.DangerControl,
                TextColor = Theme.Current.DangerControlText,
                HorizontalOptions = LayoutOptions.Fill,
                IsVisible = false
            };
            forgetKeyButton.Clicked += OnForgetKeyClicked;
            activationHint = new Label
            {
                FontSize = 11,
                TextColor = Theme.Current.TextMuted,
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill,
                MinimumHeightRequest = 30
            };

            var stack = new VerticalStackLayout
            {
                Spacing = 6,
                Padding = new Thickness(10, 8),
                BackgroundColor = Theme.Current.Surface,
                HorizontalOptions = LayoutOptions.Fill
            };
            stack.Add(activationTitle);
            stack.Add(boardIdLabel);
            stack.Add(licenseEntry);
            stack.Add(registerButton);
            stack.Add(forgetKeyButton);
            stack.Add(activationHint);

            var border = new Border
            {
                Stroke = Theme.Current.SurfaceStroke,
                StrokeThickness = 1,
                Padding = new Thickness(0),
                Content = stack,
                HorizontalOptions = LayoutOptions.Fill,
                StrokeShape = new RoundRectangle { CornerRadius = 4 }
            };
            activationPanel = border;
            UpdateActivationPanel();
            return border;
        }

        /// <summary>
        /// Shows the panel only for a connected probe whose last session is NotActivated,
        /// KeyRejected or AuthFailed. Because one status cannot match both groups, at most one of
        /// needsActivation and keyProblem is true.
        /// </summary>
        private void UpdateActivationPanel()
        {
            if (activationPanel == null)
            {
                return;
            }

            var probe = probeService;
            var session = probe?.LastSession;
            // session is non-null only when probe is non-null, so the null-forgiving probe access
            // is covered by the first condition.
            var hasSession = session != null && probe!.IsConnected;
            var needsActivation = hasSession && session!.Status == ProbeService.ActivationStatus.NotActivated;
            var keyProblem = hasSession
                && (session!.Status == ProbeService.ActivationStatus.KeyRejected
                    || session.Status == ProbeService.ActivationStatus.AuthFailed);
            activationPanel.IsVisible = needsActivation | keyProblem;

            // Levels: 0 hidden, 1 activation, 2 key problem. On a level change the hint is cleared
            // so the default text for the new level is written below. A message set while the
            // level stays the same is kept.
            var state = needsActivation ? 1 : (keyProblem ? 2 : 0);
            if (state != lastActivationState)
            {
                lastActivationState = state;
                if (activationHint != null)
                {
                    activationHint.Text = string.Empty;
                }
            }

            // A hidden panel skips the board id read and the per-control updates, so those
            // controls keep their last values until the panel is shown again.
            if (!activationPanel.IsVisible)
            {
                return;
            }

            // Worked case: the status moves from NotActivated to KeyRejected. The level goes from
            // 1 to 2 and the hint is cleared. The title becomes the key-problem text, the entry
            // and Register are hidden, Forget is shown, and the key-problem hint is written.
            var boardId = ReadBoardId();
            if (activationTitle != null)
            {
                activationTitle.Text = needsActivation ? "BOARD ACTIVATION" : "BOARD KEY PROBLEM";
            }
            if (boardIdLabel != null)
            {
                boardIdLabel.Text = string.IsNullOrEmpty(boardId) ? "board id unreadable" : "board id  " + boardId;
            }
            if (licenseEntry != null)
            {
                licenseEntry.IsVisible = needsActivation;
                licenseEntry.IsEnabled = !isRegistering;
            }
            if (registerButton != null)
            {
                registerButton.IsVisible = needsActivation;
                // Register and Forget both need a readable board id and no registration in
                // progress. The entry needs only the latter.
                registerButton.IsEnabled = !isRegistering && !string.IsNullOrEmpty(boardId);
            }
            if (forgetKeyButton != null)
            {
                forgetKeyButton.IsVisible = keyProblem;
                forgetKeyButton.IsEnabled = !isRegistering && !string.IsNullOrEmpty(boardId);
            }
            if (activationHint != null && string.IsNullOrEmpty(activationHint.Text))
            {
                SetHintText(
                    needsActivation
                        ? "This board is not registered for VALRORIO yet. Enter its license code and press Register."
                        : "The board would not authenticate this computer's session. Press Connect again; if it keeps failing, forget the stored key below and connect once more — the board will hand over a new one.",
                    Theme.Current.TextMuted);
            }
        }

        /// <summary>
        /// Returns the hex form of the device UUID. It returns null when there is no service or no
        /// device info, or when reading DeviceInfo or converting the UUID throws. Callers treat
        /// null and empty the same, as unreadable.
        /// </summary>
        private string? ReadBoardId()
        {
            var probe = probeService;
            if (probe == null)
            {
                return null;
            }

            try
            {
                var info = probe.DeviceInfo;
                return info == null ? null : ActivationService.UuidToHex(info.Uuid);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing before BuildActivationPanel has created the hint label.
        /// </summary>
        private void SetHintText(string message, Color color)
        {
            if (activationHint == null)
            {
                return;
            }

            activationHint.Text = message;
            activationHint.TextColor = color;
        }

        /// <summary>
        /// Shared style for the panel's action buttons. Each call attaches the handler to a new
        /// button, so a handler is never attached twice to the same button.
        /// </summary>
        private static Button CreateActionButton(string text, Color background, Color foreground, EventHandler onClicked)
        {
            var button = new Button
            {
                Text = text,
                FontSize = 11,
                HeightRequest = 32,
                Padding = new Thickness(0),
                CornerRadius = 4,
                BackgroundColor = background,
                TextColor = foreground
            };
            button.Clicked += onClicked;
            return button;
        }

        /// <summary>
        /// Places two views in equal-width star columns, left in column 0 and right in column 1,
        /// with 6 units between them.
        /// </summary>
        private static Grid CreateTwoColumnRow(View left, View right)
        {
            var grid = new Grid
            {
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            Grid.SetColumn(left, 0);
            Grid.SetColumn(right, 1);
            grid.Add(left);
            grid.Add(right);
            return grid;
        }

        /// <summary>
        /// Resolves the probe service and transport from the app container, and returns silently
        /// when there is no container. Any exception is swallowed, leaving the fields as they were
        /// at the throw. For example, if resolving the transport throws, probeService stays set but
        /// ActivationChanged is not subscribed.
        /// </summary>
        private void ConnectProbeServices()
        {
            var provider = App.Services;
            if (provider == null)
            {
                return;
            }

            try
            {
                probeService = provider.GetService<ProbeService>();
                probeTransport = provider.GetService<IProbeTransport>();
                if (probeService != null)
                {
                    // Subscribes on every call. EnsureInitialized's flag limits that path to a
                    // single subscription.
                    probeService.ActivationChanged += OnActivationChanged;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The service may raise this event off the UI thread, so the state check is queued on this
        /// shell's dispatcher. An exception from Dispatch itself is swallowed so it never
        /// propagates into the service's event invocation.
        /// </summary>
        private void OnActivationChanged(object? sender, EventArgs e)
        {
            try
            {
                Dispatcher.Dispatch(OnConnectionStateCheck);
            }
            catch (Exception)
            {
            }
        }
    }
}
