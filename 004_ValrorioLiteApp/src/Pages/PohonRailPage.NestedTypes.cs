/*
 * Nested helper types for the rail page: row models and section records that the page fills and
 * binds, plus small objects that each capture some state (owner page, index, net name, action) and
 * forward an event or deferred call to a page method. Most helpers reach directly into the owner
 * page's fields (mainGrid, gambar, gambarGuide, generation, selectedBoard, labels), so they share
 * the page's state rather than keeping their own. The WinUI pointer helpers handle sidebar
 * dragging and mouse-wheel zoom, and need the MAUI control's platform view to exist first. The
 * MAUI gesture helpers pan, pinch and tap the guide canvas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using MauiColor = Microsoft.Maui.Graphics.Color;
using MauiGraphicsView = Microsoft.Maui.Controls.GraphicsView;
using MauiLabel = Microsoft.Maui.Controls.Label;
using MauiPreferences = Microsoft.Maui.Storage.Preferences;
using MauiThickness = Microsoft.Maui.Thickness;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    private sealed partial class NetLineIndex
    {
        /// <summary>
        /// Starts empty rather than null, so string operations on a fresh index need no null check.
        /// </summary>
        public string KeyFilter = "";

        public string SourceText = "";

        public string SelectedLabel = "";

        /// <summary>
        /// Keys compare ordinal ignoring case, so "VCC" and "vcc" map to one entry; the dictionary
        /// itself is readonly, but its contents can be replaced.
        /// </summary>
        public readonly Dictionary<string, IList<BarisNet>> LinesByNet = new Dictionary<string, IList<BarisNet>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Info pin: pin, net, dan kategori berikut warnanya.
    /// </summary>
    public sealed class BarisPinInfo
    {
        /// <summary>
        /// Board pad behind this row; the row templates below bind only the string and color
        /// properties, not this field.
        /// </summary>
        public Pad Pad;

        /// <summary>
        /// Bound by name ("Pin") in BuildPinRow, so renaming this property silently breaks the
        /// binding rather than the build.
        /// </summary>
        public string Pin
        {
            get
            {
                return pinText;
            }
            set
            {
                pinText = value;
            }
        }

        public string Net
        {
            get
            {
                return netText;
            }
            set
            {
                netText = value;
            }
        }

        /// <summary>
        /// Bound as "Kategori" for the text of the small label next to the colored dot.
        /// </summary>
        public string Kategori
        {
            get
            {
                return kategoriText;
            }
            set
            {
                kategoriText = value;
            }
        }

        /// <summary>
        /// Drives both the dot color and the category text color in BuildPinRow, so the two always
        /// match; gray until set.
        /// </summary>
        public MauiColor WarnaKategori
        {
            get; set;
        } = Colors.Gray;

        /// <summary>
        /// Backing fields start as "", so an unset row shows empty text instead of binding to null.
        /// </summary>
        private string pinText = "";
        private string netText = "";
        private string kategoriText = "";
    }

    /// <summary>
    /// State for one collapsible diagram section: its border, its WebView, and flags for expanded,
    /// loaded, busy and visible.
    /// </summary>
    private sealed class MapItem
    {
        public Microsoft.Maui.Controls.Border SectionBorder;

        public Microsoft.Maui.Controls.WebView DiagramView;

        public bool IsExpanded;

        public bool IsLoaded;

        public bool IsBusy;

        public int RowIndex;

        public bool IsVisible;

        public string HeaderText = "";
    }

    /// <summary>
    /// A group of diagram sections with its title, key and note; ActiveSection names the section
    /// within Sections currently in focus.
    /// </summary>
    private sealed class LoadEntry
    {
        public MapItem ActiveSection;

        public bool IsOpen;

        public string GroupTitle = "";

        public string GroupKey = "";

        public string GroupNote = "";

        /// <summary>
        /// Readonly reference: the list is filled and cleared in place, never swapped.
        /// </summary>
        public readonly List<MapItem> Sections = new List<MapItem>();
    }

    /// <summary>
    /// Holds static fields whose delegate types match the instance methods below, plus the single
    /// shared Instance those methods run on.
    /// </summary>
    [Serializable]
    private sealed class ClickHandlerCache
    {
        public static readonly ClickHandlerCache Instance = new ClickHandlerCache();

        public static EventHandler BackToSelectionHandler;

        public static EventHandler<TappedEventArgs> OpenToolFormHandler;

        /// <summary>
        /// Signature matches ComparePinNames: a comparison over (TmField, IntName) pairs.
        /// </summary>
        public static Comparison<(string TmField, string IntName)> PinNameComparer;

        public static Func<object> BuildPinRowFactory;

        public static Func<object> BuildNetRowFactory;

        /// <summary>
        /// Signature matches CompareNetCounts: orders (net, count) pairs.
        /// </summary>
        public static Comparison<(BoardViewer.NetInfo net, int n)> NetCountComparer;

        public static Comparison<PetaBoot.Stasiun> StationNumberComparer;

        public static EventHandler ClearAnalysisHandler;

        internal void OnBackToSelectionClicked(object sender, EventArgs e)
        {
            // Ignores sender and args; any click simply returns to the selection screen through
            // the shell.
            AppShell.KembaliKePilihan();
        }

        internal void OnOpenToolFormTapped(object sender, TappedEventArgs e)
        {
            // Does nothing when the current shell is not an AppShell, for example before the shell
            // is set up.
            if (Microsoft.Maui.Controls.Shell.Current is AppShell appShell)
            {
                appShell.MintaBukaFormAlat();
            }
        }

        internal int ComparePinNames((string TmField, string IntName) x, (string TmField, string IntName) y)
        {
            // Orders by TmField alone using ordinal (culture-free, case-sensitive) comparison;
            // IntName plays no part, so pairs with equal TmField compare as 0.
            return string.CompareOrdinal(x.TmField, y.TmField);
        }

        internal object BuildPinRow()
        {
            // Three columns: a fixed 44-unit pin column, a star net column that takes the
            // remaining width, and an auto-sized category column.
            Grid row = new Grid
            {
                Padding = new MauiThickness(4.0, 3.0),
                ColumnSpacing = 4.0,
                ColumnDefinitions =
                {
                    new ColumnDefinition(44.0),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            MauiLabel pinLabel = new MauiLabel
            {
                FontFamily = "Consolas",
                FontSize = 12.0,
                TextColor = Theme.ThemeColors.TextPrimary
            };
            pinLabel.SetBinding(MauiLabel.TextProperty, "Pin");

            MauiLabel netLabel = new MauiLabel
            {
                FontFamily = "Consolas",
                FontSize = 12.0,
                TextColor = Theme.ThemeColors.Accent,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Tail truncation keeps long net names on one line inside the star column instead of
            // pushing the category column out.
            netLabel.SetBinding(MauiLabel.TextProperty, "Net");

            // A 7x7 box with corner radius 3.5 (half its size) draws as a circle.
            BoxView dot = new BoxView
            {
                WidthRequest = 7.0,
                HeightRequest = 7.0,
                CornerRadius = 3.5,
                VerticalOptions = LayoutOptions.Center
            };
            dot.SetBinding(BoxView.ColorProperty, "WarnaKategori");

            MauiLabel kategoriLabel = new MauiLabel
            {
                FontSize = 10.0,
                VerticalOptions = LayoutOptions.Center
            };
            kategoriLabel.SetBinding(MauiLabel.TextProperty, "Kategori");
            kategoriLabel.SetBinding(MauiLabel.TextColorProperty, "WarnaKategori");

            Microsoft.Maui.Controls.HorizontalStackLayout kategoriStack = new Microsoft.Maui.Controls.HorizontalStackLayout
            {
                Spacing = 4.0,
                VerticalOptions = LayoutOptions.Center
            };
            kategoriStack.Add(dot);
            kategoriStack.Add(kategoriLabel);

            row.Add(pinLabel, 0, 0);
            row.Add(netLabel, 1, 0);
            row.Add(kategoriStack, 2, 0);

            // The Selected state gives the row the theme's Control background when a
            // CollectionView selects it; the empty Normal state returns it to the default
            // background when it is deselected.
            VisualStateGroup commonStates = new VisualStateGroup
            {
                Name = "CommonStates"
            };
            VisualState normalState = new VisualState
            {
                Name = "Normal"
            };
            VisualState selectedState = new VisualState
            {
                Name = "Selected"
            };
            selectedState.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = Theme.ThemeColors.Control
            });
            commonStates.States.Add(normalState);
            commonStates.States.Add(selectedState);

            VisualStateGroupList groups = new VisualStateGroupList();
            groups.Add(commonStates);
            // The groups are attached to the row itself, so every row built by this method gets
            // its own copy of the states.
            VisualStateManager.SetVisualStateGroups(row, groups);
            return row;
        }

        /// <summary>
        /// Two columns: a star net name and an auto-sized pin count.
        /// </summary>
        internal object BuildNetRow()
        {
            Grid row = new Grid
            {
                Padding = new MauiThickness(6.0, 3.0),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            MauiLabel nameLabel = new MauiLabel
            {
                FontFamily = "Consolas",
                FontSize = 12.0,
                TextColor = Theme.ThemeColors.Accent,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            nameLabel.SetBinding(MauiLabel.TextProperty, "Name");

            MauiLabel countLabel = new MauiLabel
            {
                FontSize = 10.0,
                TextColor = Theme.ThemeColors.TextDim,
                VerticalOptions = LayoutOptions.Center
            };
            // Binds through the item's Pads collection; a net with 5 pads shows "5 pin".
            countLabel.SetBinding(MauiLabel.TextProperty, "Pads.Count", stringFormat: "{0} pin");

            row.Add(nameLabel, 0, 0);
            row.Add(countLabel, 1, 0);
            return row;
        }

        /// <summary>
        /// Sorts ascending by count; equal counts fall back to name length, so (A,3) comes before
        /// (BB,3) and (X,2) before both.
        /// </summary>
        internal int CompareNetCounts((BoardViewer.NetInfo net, int n) x, (BoardViewer.NetInfo net, int n) y)
        {
            if (x.n == y.n)
            {
                return x.net.Name.Length.CompareTo(y.net.Name.Length);
            }

            return x.n.CompareTo(y.n);
        }

        internal int CompareStations(PetaBoot.Stasiun x, PetaBoot.Stasiun y)
        {
            // Orders stations by their No value, ascending.
            return x.No.CompareTo(y.No);
        }

        internal void OnClearAnalysisClicked(object sender, EventArgs e)
        {
            // Any exception from clearing the analysis result is caught and discarded, so the
            // click never raises an error to the UI.
            try
            {
                HasilAnalisa.Kosongkan();
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Defers attaching resize handlers until HostGrid has loaded.
    /// </summary>
    private sealed class LayoutRefresher
    {
        public PohonRailPage OwnerPage;

        public Microsoft.Maui.Controls.Grid HostGrid;

        internal void OnHostLoaded(object sender, EventArgs e)
        {
            // Runs on the grid's Loaded event, when the grid is part of the visual tree.
            OwnerPage.AttachResizeHandlers(HostGrid);
        }
    }

    /// <summary>
    /// Tracks a left-button drag of the sidebar splitter on Windows; the press records a baseline
    /// and each move resizes the panel relative to it.
    /// </summary>
    private sealed class PointerDragContext
    {
        public PohonRailPage OwnerPage;

        public bool IsDragging;

        public double DragStartX;

        public double PanelStartWidth;

        public Microsoft.UI.Xaml.UIElement CaptureElement;

        internal void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Only the left button starts a drag; other buttons are ignored.
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                // Positions are measured against the main grid's native element, so without it no
                // drag starts and no baseline is taken.
                if (!(OwnerPage.mainGrid?.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement rootElement))
                {
                    return;
                }

                IsDragging = true;
                DragStartX = e.GetCurrentPoint(rootElement).Position.X;
                PanelStartWidth = OwnerPage.LebarPanelKiri;
                // Capturing the pointer keeps move and release events on CaptureElement even when
                // the cursor leaves it mid-drag.
                CaptureElement.CapturePointer(e.Pointer);
            }
        }

        internal void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!IsDragging)
            {
                return;
            }

            // If the button came up without a release reaching here, the drag ends without saving
            // the width.
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                IsDragging = false;
                return;
            }

            if (!(OwnerPage.mainGrid?.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement rootElement))
            {
                return;
            }

            // New width = start width + horizontal travel; a 300-wide panel pressed at X 500 and
            // moved to X 540 becomes 340, and to X 460 becomes 260.
            OwnerPage.ApplyLeftPanelWidth(PanelStartWidth + e.GetCurrentPoint(rootElement).Position.X - DragStartX);
        }

        internal void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (IsDragging)
            {
                IsDragging = false;
                // Only a normal release stores the width: it saves sidebarWidth under
                // KunciLebarKiri in preferences, then requests a layout refresh.
                MauiPreferences.Default.Set(OwnerPage.KunciLebarKiri, OwnerPage.sidebarWidth);
                OwnerPage.RequestLayoutRefresh();
            }
        }

        internal void OnPointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Losing capture ends the drag without saving the width or refreshing the layout.
            IsDragging = false;
        }
    }

    /// <summary>
    /// Captures a MemoryMeterPage so an event handler can pass it to the page's height-change
    /// handler.
    /// </summary>
    private sealed class HeightChangeContext
    {
        public PohonRailPage OwnerPage;

        public MemoryMeterPage MemoryPage;

        internal void OnOpenMemoryMeter(object sender, EventArgs e)
        {
            OwnerPage.OnContentHeightChanged(MemoryPage);
        }
    }

    /// <summary>
    /// Holds a candidate list and index so a name can be tested against one chosen candidate.
    /// </summary>
    private sealed class CandidateMatcher
    {
        public IList<string> Candidates;

        public int CandidateIndex;

        public Predicate<string> MatchPredicate;

        internal bool MatchesCandidate(string name)
        {
            // Case-insensitive equality with Candidates[CandidateIndex]; the index must be within
            // the list.
            return string.Equals(name, Candidates[CandidateIndex], StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Binds tab actions and net selection to the page; tabs 0 to 3 are overview, pin, net and
    /// summary.
    /// </summary>
    private sealed class MultilayerLauncher
    {
        public PohonRailPage OwnerPage;

        public BoardInfo ExpectedTab;

        internal void ShowOverviewTab()
        {
            OwnerPage.ShowBlockAsync(0);
        }

        internal void ShowPinTab()
        {
            OwnerPage.ShowBlockAsync(1);
        }

        internal void ShowNetTab()
        {
            OwnerPage.ShowBlockAsync(2);
        }

        internal void ShowSummaryTab()
        {
            OwnerPage.ShowBlockAsync(3);
        }

        internal void OnNetSelected(string net, string component)
        {
            // Ignores empty or null nets, and ignores selections that arrive after the user has
            // switched away from ExpectedTab.
            if (!string.IsNullOrEmpty(net) && OwnerPage.selectedBoard == ExpectedTab)
            {
                // The diagram is updated first, then the net info panel, both for the same net.
                OwnerPage.ShowNetInDiagramAsync(net, component);
                OwnerPage.ShowNetInfo(net);
            }
        }
    }

    /// <summary>
    /// Tests a net for equality with TargetNet using the == operator.
    /// </summary>
    private sealed class NetMatchHelper
    {
        public NetInfo TargetNet;

        internal bool IsTargetNet(NetInfo net)
        {
            return net == TargetNet;
        }
    }

    /// <summary>
    /// Parses board JSON held in memory; JsonName is passed to the loader with the stream.
    /// </summary>
    private sealed class BoardJsonReader
    {
        public string JsonName;

        public byte[] JsonBytes;

        internal BoardData LoadBoard()
        {
            // A non-writable stream over the byte array, disposed when loading ends, whether it
            // returns or throws.
            using (MemoryStream stream = new MemoryStream(JsonBytes, writable: false))
            {
                return BoardLoader.LoadBoardJson(stream, JsonName);
            }
        }
    }

    /// <summary>
    /// Carries one progress update to apply later on the page's progress bar and status labels.
    /// </summary>
    private sealed class DelayedUpdateClosure
    {
        public double ProgressValue;

        public PohonRailPage OwnerPage;

        public string StatusText;

        internal void ApplyProgress()
        {
            // Values outside 0 to 1 leave the bar unchanged, so a caller can send -1 to update
            // only the text.
            if (ProgressValue >= 0.0 && ProgressValue <= 1.0)
            {
                OwnerPage.loadProgress.Progress = ProgressValue;
            }

            // Null or empty text leaves both labels as they are.
            if (string.IsNullOrEmpty(StatusText))
            {
                return;
            }

            // The same text goes to both the progress label and the status label.
            OwnerPage.progressLabel.Text = StatusText;
            OwnerPage.statusLabel.Text = StatusText;
        }
    }

    /// <summary>
    /// Holds a board canvas so a deferred call can redraw it.
    /// </summary>
    private sealed class BoardViewClosure
    {
        public MauiGraphicsView Canvas;

        internal void Redraw()
        {
            Canvas.Invalidate();
        }
    }

    /// <summary>
    /// Subscribes mouse-wheel zoom on the board canvas once its native WinUI element exists.
    /// </summary>
    private sealed class HandlerChangedClosure
    {
        public MauiGraphicsView Canvas;

        public bool IsHooked;

        public PohonRailPage OwnerPage;

        internal void OnCanvasHandlerAttached(object sender, EventArgs e)
        {
            // A new wheel handler is built on every call, but only one is ever subscribed.
            WheelZoomHandler wheelHandler = new WheelZoomHandler();
            wheelHandler.Hooker = this;
            object platformView = Canvas.Handler?.PlatformView;
            wheelHandler.Element = platformView as Microsoft.UI.Xaml.UIElement;
            // No native UIElement yet (or a non-WinUI platform): leave IsHooked false so a later
            // handler change can still hook.
            if (wheelHandler.Element == null)
            {
                return;
            }

            // IsHooked prevents a second subscription when the handler changes again, which would
            // double every zoom step.
            if (IsHooked)
            {
                return;
            }

            IsHooked = true;
            wheelHandler.Element.PointerWheelChanged += wheelHandler.OnPointerWheel;
        }
    }

    /// <summary>
    /// Turns wheel notches on the board canvas into zoom about the cursor.
    /// </summary>
    private sealed class WheelZoomHandler
    {
        public Microsoft.UI.Xaml.UIElement Element;

        public HandlerChangedClosure Hooker;

        internal void OnPointerWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            Microsoft.UI.Input.PointerPoint currentPoint = e.GetCurrentPoint(Element);
            int mouseWheelDelta = currentPoint.Properties.MouseWheelDelta;
            // Zero delta (for example a horizontal-only or empty wheel event) changes nothing and
            // leaves the event unhandled.
            if (mouseWheelDelta == 0)
            {
                return;
            }

            // One notch of 120 multiplies the scale by 1.3924, two notches by about 1.939, and
            // -120 divides by 1.3924 (about 0.718); half notches scale by the square root.
            double zoomFactor = Math.Pow(1.3924, (double)mouseWheelDelta / 120.0);
            // The cursor position relative to the canvas is the zoom anchor, so the point under
            // the cursor stays put.
            Hooker.OwnerPage.ZoomAt((float)currentPoint.Position.X, (float)currentPoint.Position.Y, Hooker.OwnerPage.gambar.Scale * (float)zoomFactor);
            // Marking the event handled keeps the wheel from also scrolling a parent view.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Carries a hint text to show later in the pin message label.
    /// </summary>
    private sealed class DelayedNameClosure
    {
        public PohonRailPage OwnerPage;

        public string HintText;

        internal void ApplyHint()
        {
            // Skipped when the label has not been created yet or the hint is null or empty.
            if (OwnerPage.pinMessageLabel != null && !string.IsNullOrEmpty(HintText))
            {
                OwnerPage.pinMessageLabel.Text = HintText;
            }
        }
    }

    /// <summary>
    /// Source texts for PMIC data, its edits and optional RF data, parsed together by
    /// LoadPmicAndRf.
    /// </summary>
    private sealed class PinPairArgs
    {
        public string PmicSource;

        public string EditSource;

        public string RfSource;

        internal object[] LoadPmicAndRf()
        {
            BerkasPmic.Isi isi = BerkasPmic.Urai(PmicSource);
            // If the PMIC text cannot be parsed, the whole load returns null and the edits and RF
            // data are not read.
            if (isi == null)
            {
                return null;
            }

            // Edits are parsed from EditSource and applied to the parsed PMIC content before it is
            // returned.
            BerkasPmic.Terap(isi, BerkasPmic.UraiSunting(EditSource));
            // Always two slots: [0] the PMIC content, [1] the parsed RF data, or null when
            // RfSource is null or empty.
            return new object[2] { isi, string.IsNullOrEmpty(RfSource) ? null : BerkasRf.Urai(RfSource) };
        }
    }

    /// <summary>
    /// Captures the arguments for a deferred call that highlights nets for a source, pin list and
    /// filter.
    /// </summary>
    private sealed class AnalysisStarter
    {
        public PohonRailPage OwnerPage;

        public string SourceName;

        public IList<string> PinList;

        public string FilterText;

        internal void RunAnalysis()
        {
            OwnerPage.ShowHighlightedNets(SourceName, PinList, FilterText);
        }
    }

    /// <summary>
    /// Captures one complaint so a tap can open it on the page.
    /// </summary>
    private sealed class ComplaintEntry
    {
        public BerkasDiagnosa.Keluhan Complaint;

        public PohonRailPage OwnerPage;

        internal void OpenComplaint()
        {
            OwnerPage.OpenComplaint(Complaint);
        }
    }

    /// <summary>
    /// Captures a gate; opening it starts a direct route from the gate's title, route and entry.
    /// </summary>
    private sealed class GateEntry
    {
        public BerkasDiagnosa.Gerbang Gate;

        public PohonRailPage OwnerPage;

        internal void OpenGate()
        {
            OwnerPage.OpenDirectRoute(Gate.Judul, Gate.Rute, Gate.Masuk);
        }
    }

    /// <summary>
    /// Captures a route and current step so buttons can move one step back or forward.
    /// </summary>
    private sealed class RouteStepper
    {
        public PohonRailPage OwnerPage;

        public BerkasDiagnosa.Rute Route;

        public string RouteName;

        public int StepIndex;

        internal void ShowRoute()
        {
            OwnerPage.ReturnToComplaint(Route);
        }

        internal void OnPreviousStep(object sender, EventArgs e)
        {
            // Passes StepIndex - 1 even at step 0, so this class applies no range limit of its
            // own.
            OwnerPage.ShowRouteStep(RouteName, Route, StepIndex - 1);
        }

        internal void OnNextStep(object sender, EventArgs e)
        {
            OwnerPage.ShowRouteStep(RouteName, Route, StepIndex + 1);
        }
    }

    /// <summary>
    /// Adapts an EventHandler-shaped event to a parameterless Action, ignoring sender and args.
    /// </summary>
    private sealed class ActionButton
    {
        public Action Action;

        internal void OnInvoke(object sender, EventArgs e)
        {
            Action();
        }
    }

    /// <summary>
    /// Captures a group name and its item list so an event can highlight those nets together.
    /// </summary>
    private sealed class ItemSelector
    {
        public PohonRailPage OwnerPage;

        public string GroupName;

        public List<string> Items;

        internal void OnItemsSelected(object sender, EventArgs e)
        {
            OwnerPage.HighlightNets(GroupName, Items);
        }
    }

    /// <summary>
    /// Requests one net by name, reaching the page through its Selector.
    /// </summary>
    private sealed class ItemLookup
    {
        public string ItemName;

        public ItemSelector Selector;

        internal void LookupItem()
        {
            Selector.OwnerPage.OnNetRequested(ItemName);
        }
    }

    /// <summary>
    /// Adapts a tap gesture to a parameterless Action; the tap position is not used.
    /// </summary>
    private sealed class TapInvoker
    {
        public Action TapAction;

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            TapAction();
        }
    }

    /// <summary>
    /// Same as TapInvoker, for a second tap gesture on the same row.
    /// </summary>
    private sealed class AltTapInvoker
    {
        public Action AltTapAction;

        internal void OnAltTapped(object sender, TappedEventArgs e)
        {
            AltTapAction();
        }
    }

    /// <summary>
    /// Captures a variant index for a deferred call to select that variant.
    /// </summary>
    private sealed class IndexDispatcher
    {
        public int Index;

        public PohonRailPage OwnerPage;

        internal void DispatchIndex()
        {
            OwnerPage.SelectVariant(Index);
        }
    }

    /// <summary>
    /// Another EventHandler-to-Action adapter, ignoring sender and args.
    /// </summary>
    private sealed class EventActionInvoker
    {
        public Action Action;

        internal void OnEventInvoke(object sender, EventArgs e)
        {
            Action();
        }
    }

    /// <summary>
    /// Another EventHandler-to-Action adapter, ignoring sender and args.
    /// </summary>
    private sealed class ActionRelay
    {
        public Action Action;

        internal void OnRelay(object sender, EventArgs e)
        {
            Action();
        }
    }

    /// <summary>
    /// Tap, pan and pinch handling for the guide canvas; pan state lives on the page in
    /// isGuideDragging and guideOffsetX/Y.
    /// </summary>
    private sealed class CanvasGestureHandler
    {
        public PohonRailPage OwnerPage;

        public MauiGraphicsView Canvas;

        internal void OnCanvasTapped(object sender, TappedEventArgs e)
        {
            // Taps only act while a guide page is selected and it is not a nets page.
            if (OwnerPage.selectedGuidePage != null && !PohonRailPage.IsNetsPage(OwnerPage.selectedGuidePage))
            {
                Point? position = e.GetPosition(Canvas);
                if (position.HasValue)
                {
                    IList<Valrorio.Lite.App.Analysis.BerkasGuide.Titik> points = OwnerPage.GetVariantPointList();
                    // Hit-tests the tap in canvas coordinates; a negative index means no point was
                    // hit and the tap does nothing.
                    int index = OwnerPage.gambarGuide.TitikDi(points, (float)position.Value.X, (float)position.Value.Y);
                    if (index >= 0)
                    {
                        OwnerPage.SelectTitik(points[index]);
                        // Net info goes to the footer panel when a footer grid exists and either
                        // basic troubleshooting is allowed or board view is allowed without
                        // explore; otherwise a popup is offered at the board container.
                        if (OwnerPage.footerHostGrid != null && (OwnerPage.allowBasicTs || (OwnerPage.allowBoardview && !OwnerPage.allowExplore)))
                        {
                            OwnerPage.ShowNetInfo(points[index].Nama);
                        }
                        else
                        {
                            InfoNet.TawarkanDi(OwnerPage.boardContainer, e, null, points[index].Nama, OwnerPage.BuildNetContext(), null);
                        }
                    }
                }
            }
        }

        internal void OnCanvasPan(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                // Started only marks that the next Running update is the first of this gesture.
                case GestureStatus.Started:
                    OwnerPage.isGuideDragging = true;
                    break;
                case GestureStatus.Running:
                    // The first Running update records the current totals as a baseline and does
                    // not move, so the jump from gesture start to first report is dropped.
                    if (OwnerPage.isGuideDragging)
                    {
                        OwnerPage.isGuideDragging = false;
                        OwnerPage.guideOffsetX = e.TotalX;
                        OwnerPage.guideOffsetY = e.TotalY;
                    }
                    else
                    {
                        // Later updates add only the change since the previous update: TotalX
                        // going from 10 to 25 moves the guide by 15.
                        OwnerPage.gambarGuide.OffsetX += (float)(e.TotalX - OwnerPage.guideOffsetX);
                        OwnerPage.gambarGuide.OffsetY += (float)(e.TotalY - OwnerPage.guideOffsetY);
                        OwnerPage.guideOffsetX = e.TotalX;
                        OwnerPage.guideOffsetY = e.TotalY;
                        Canvas.Invalidate();
                    }
                    // Completed and Canceled are not handled, so the offsets stay where the last
                    // Running update left them.
                    break;
            }
        }

        internal void OnCanvasPinch(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Running)
            {
                // ScaleOrigin is a 0 to 1 fraction of the canvas, so it is multiplied by the
                // canvas size; at 0.5 on a 400-wide canvas the anchor X is 200. e.Scale is the
                // change since the last update, multiplied onto the current scale.
                OwnerPage.ZoomGuideAt((float)(e.ScaleOrigin.X * Canvas.Width), (float)(e.ScaleOrigin.Y * Canvas.Height), OwnerPage.gambarGuide.Scale * (float)e.Scale);
            }
        }
    }

    /// <summary>
    /// Subscribes wheel zoom on the guide canvas once its native WinUI element exists, at most
    /// once.
    /// </summary>
    private sealed class GuideHandlerSetup
    {
        public MauiGraphicsView Canvas;

        public bool IsHooked;

        public PohonRailPage OwnerPage;

        internal void OnGuideCanvasHandlerAttached(object sender, EventArgs e)
        {
            GuideWheelHandler wheelHandler = new GuideWheelHandler();
            wheelHandler.Hooker = this;
            object platformView = Canvas.Handler?.PlatformView;
            // No native UIElement yet: return without setting IsHooked so a later handler change
            // can hook.
            wheelHandler.Element = platformView as Microsoft.UI.Xaml.UIElement;
            if (wheelHandler.Element == null)
            {
                return;
            }

            // Prevents a second wheel subscription when the handler changes again.
            if (IsHooked)
            {
                return;
            }

            IsHooked = true;
            wheelHandler.Element.PointerWheelChanged += wheelHandler.OnGuideWheel;
        }
    }

    /// <summary>
    /// Turns wheel notches on the guide canvas into zoom about the cursor.
    /// </summary>
    private sealed class GuideWheelHandler
    {
        public Microsoft.UI.Xaml.UIElement Element;

        public GuideHandlerSetup Hooker;

        internal void OnGuideWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            Microsoft.UI.Input.PointerPoint currentPoint = e.GetCurrentPoint(Element);
            int mouseWheelDelta = currentPoint.Properties.MouseWheelDelta;
            // Zoom needs a non-zero delta and a selected guide page; otherwise the event is left
            // unhandled so it can bubble.
            if (mouseWheelDelta != 0 && Hooker.OwnerPage.selectedGuidePage != null)
            {
                // Gentler than the board zoom: one notch of 120 multiplies the scale by 1.15 and
                // -120 divides by 1.15.
                float scaleFactor = (float)Math.Pow(1.15, (double)mouseWheelDelta / 120.0);
                Hooker.OwnerPage.ZoomGuideAt((float)currentPoint.Position.X, (float)currentPoint.Position.Y, Hooker.OwnerPage.gambarGuide.Scale * scaleFactor);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Tests names against TargetName for case-insensitive equality; "Net1" matches "NET1".
    /// </summary>
    private sealed class CacheKeyHolder
    {
        public string TargetName;

        internal bool MatchesName(string name)
        {
            return string.Equals(name, TargetName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Relays a detached window's attach and detach events to the page's static window helpers.
    /// </summary>
    private sealed class WindowEventRelay
    {
        public PohonRailPage OwnerPage;

        public MauiWindow Window;

        internal void OnWindowAttached(object sender, EventArgs e)
        {
            ConfigureWindow(Window);
        }

        internal void OnWindowDetached(object sender, EventArgs e)
        {
            // The size is saved before the panel is restored, so it is captured from the window
            // being closed.
            SaveWindowSize(Window);
            // Only the window the page still tracks as detached restores the panel.
            if (OwnerPage.detachedWindow == Window)
            {
                OwnerPage.RestorePanel(true);
            }
        }
    }

    /// <summary>
    /// A deferred refresh that runs only if the page generation is unchanged since it was
    /// scheduled.
    /// </summary>
    private sealed class DelayedRefresher
    {
        public int ExpectedVersion;

        public PohonRailPage OwnerPage;

        internal void RefreshIfCurrent()
        {
            // A generation change means newer work has started, so this stale refresh does
            // nothing.
            if (ExpectedVersion != OwnerPage.generation)
            {
                return;
            }

            try
            {
                OwnerPage.RefreshLayoutState();
                // When the schematic cannot be shown and a net is remembered, that net is shown in
                // the diagram again with its component.
                if (!OwnerPage.CanShowSchematic() && OwnerPage.netRef != null && !string.IsNullOrEmpty(OwnerPage.netRef.Net))
                {
                    OwnerPage.ShowNetInDiagramAsync(OwnerPage.netRef.Net, OwnerPage.netRef.Komponen);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Captures a mode index so a tap selects that mode.
    /// </summary>
    private sealed class IndexTapHandler
    {
        public int Index;

        public PohonRailPage OwnerPage;

        internal void OnIndexTapped(object sender, TappedEventArgs e)
        {
            OwnerPage.SelectModeAsync(Index);
        }
    }

    /// <summary>
    /// Reapplies the title bar theme to a WinUI window and its AppWindow each time activation
    /// changes, deactivation included.
    /// </summary>
    private sealed class WindowActivationHandler
    {
        public Microsoft.UI.Xaml.Window Window;

        public Microsoft.UI.Windowing.AppWindow AppWindow;

        internal void OnWindowActivation(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
        {
            ApplyTitleBarTheme(Window, AppWindow);
        }
    }

    /// <summary>
    /// Adapts a tap gesture to a parameterless Action, ignoring sender and args.
    /// </summary>
    private sealed class ClickHandlerState
    {
        public Action Action;

        internal void OnTapAction(object sender, TappedEventArgs e)
        {
            Action();
        }
    }

    /// <summary>
    /// Checks whether usable PMIC text exists for a board package or, when there is no package, for
    /// FallbackText.
    /// </summary>
    private sealed class ContentSourceCheck
    {
        public Valrorio.App.Konten.PaketPapan Package;

        public string FallbackText;

        internal bool HasValidContent()
        {
            // The fallback text is read only when Package is null; a package with no PMIC text
            // does not fall back.
            string text = ((Package != null) ? SumberKonten.TeksPmic(Package) : FallbackText);
            // Null or empty text is reported as invalid without being parsed.
            if (!string.IsNullOrEmpty(text))
            {
                // Content counts as valid only if it parses to a non-null result.
                return BerkasPmic.Urai(text) != null;
            }

            return false;
        }
    }

    private sealed partial class CategoryCounter
    {
        /// <summary>
        /// Maps a category name to how many times it occurs.
        /// </summary>
        public Dictionary<string, int> Counts;
    }
}
