/*
 * Shows help for a tapped net name in two stages. First a small "i" bubble appears near the tap;
 * tapping the bubble opens a draggable description panel built from the KamusNet dictionary. Both
 * are placed in an overlay layer inside the host's root Grid, which is found through
 * ITuanRumahJendela. The shared static fields hold the current root, overlay, bubble and panel.
 * AttachRoot must run before anything is added to the overlay, and switching roots closes
 * everything first. A serial counter cancels the bubble's delayed auto-close, and a drag offset
 * remembers where the user last put the panel in that root. PanelTetap and PanelKonsep build the
 * same content as standalone views that do not use the overlay state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Controls
{
    /// <summary>
    /// Info tentang suatu netname: gelembung "i" di dekat net yang diketuk,
    /// panel uraian yang dapat digeser, serta panel tetap dan panel konsep.
    /// </summary>
    public static class InfoNet
    {
        /// <summary>
        /// Panel width. It is used both as the panel's width cap and in every placement formula,
        /// such as the bubble-to-panel offset, KiriDari and KananAtas.
        /// </summary>
        private const double LebarPanel = 300;
        /// <summary>
        /// Minimum margin kept between overlay items and the overlay or root edges. It is also the
        /// gap left when stepping a panel around a WebView.
        /// </summary>
        private const double Jarak = 8;
        private const int JarakPanelNet = 8;
        private const string PrefKeyAktif = "info_netname_aktif";

        /// <summary>
        /// Root Grid that currently owns the overlay. AttachRoot replaces it, and TutupSemua clears
        /// it, so the next offer or open attaches again.
        /// </summary>
        private static Grid activeRoot;
        private static Grid overlay;            // lapis overlay tanpa tangkapan
        private static View offerBubble;        // gelembung (tawaran) aktif
        private static View openPanel;          // panel terbuka
        /// <summary>
        /// Incremented on every offer and every close. A delayed auto-close compares this value
        /// with the one it captured, so a stale timer never removes a newer bubble.
        /// </summary>
        private static int offerSerial;         // token: kedaluwarsa bila berubah
        /// <summary>
        /// Expansion states live in static fields so the next panel opens sections the way the user
        /// last left them. The MakeCollapsible callbacks write them.
        /// </summary>
        private static bool bilaExpanded;       // BILA BERMASALAH terbuka?
        private static bool langkahExpanded = true;   // LANGKAH ANALISA & UKUR terbuka?
        /// <summary>
        /// Stored as overlay-local translation, not root coordinates. It is reapplied only when a
        /// panel reopens in the same root, which dragRoot records weakly.
        /// </summary>
        private static Point? dragOffset;       // lokasi terakhir panel hasil geser manual
        private static WeakReference<Grid> dragRoot;
        /// <summary>
        /// One overlay Grid per multi-cell root, created once and reused. The weak table does not
        /// keep a closed root alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Grid, Grid> OverlayByRoot = new();
        /// <summary>
        /// Used as a weak set of views marked by TetapDiAtas. The value is a dummy object, and
        /// overlay items are inserted before these views so the pinned ones draw on top.
        /// </summary>
        private static readonly ConditionalWeakTable<View, object> PinnedViews = new();
        /// <summary>
        /// Matches the whole trimmed name: NC, N.C, N.C., N/C, DNC, DNU, NOCONNECT or NO_CONNECT,
        /// with an optional suffix of digits (for example "NC_3" or "NC12") or of underscore, one
        /// or two letters and digits (for example "NC_AB12"). Case is ignored, so "nc_a1" matches
        /// but "NCP" does not.
        /// </summary>
        private static readonly Regex NcPattern = new(
            @"^(NC|N\.C\.?|N/C|DNC|DNU|NO_?CONNECT)(_?\d+|_[A-Z]{1,2}\d+)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Read from preferences on every access, with a default of true. Setting it to false also
        /// closes any bubble and panel immediately.
        /// </summary>
        public static bool Aktif
        {
            get => Preferences.Default.Get(PrefKeyAktif, true, null);
            set
            {
                Preferences.Default.Set(PrefKeyAktif, value, null);
                if (!value) TutupSemua();
            }
        }

        public static void Tawarkan(Element sumber, TappedEventArgs e, string net,
                                    Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                                    Action<string> sorot)
        {
            // The tap has no anchor view, so the bubble is positioned relative to the tap point
            // alone.
            TawarkanDi(FindRoot(sumber), e, null, net, konteks, sorot);
        }

        /// <summary>
        /// Converts a tap into root coordinates. When an anchor view is given, the tap's position
        /// inside the anchor is subtracted from its position in the root to get the anchor's
        /// top-left corner in the root. For example, a tap at (300,120) in the root and (40,10) in
        /// a 120x24 anchor gives bounds (260,110,120,24).
        /// </summary>
        public static void TawarkanDi(Grid akar, TappedEventArgs e, View jangkar, string net,
                                      Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                                      Action<string> sorot)
        {
            if (akar is null) return;
            Point? point = null;
            Rect? bounds = null;
            try
            {
                point = e?.GetPosition(akar);
                Point? inAnchor = (e != null && jangkar != null) ? e.GetPosition(jangkar) : null;
                // Bounds are built only when both positions resolved and the anchor has been laid
                // out. Otherwise the offer falls back to the bare point.
                if (point.HasValue && inAnchor.HasValue && jangkar.Width > 0 && jangkar.Height > 0)
                    bounds = new Rect(point.Value.X - inAnchor.Value.X, point.Value.Y - inAnchor.Value.Y,
                                      jangkar.Width, jangkar.Height);
            }
            catch (Exception) { }
            // If GetPosition threw, point is still null and Offer centres the bubble in the root.
            Offer(akar, point, bounds, net, konteks, sorot);
        }

        /// <summary>
        /// Builds a synthetic 26-high rectangle from the element's position in the root. With kiri,
        /// the rectangle is zero-width, starts 2 left of the element and sits 8 lower. Otherwise it
        /// spans the element's width, 2 lower. The point passed on is the rectangle's top-right
        /// corner.
        /// </summary>
        public static void TawarkanDiElemen(VisualElement elemen, string net,
                                            Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                                            Action<string> sorot, bool kiri)
        {
            Grid root = FindRoot(elemen);
            if (root is null || elemen is null) return;
            Point position = PositionIn(elemen, root);
            Rect bounds = kiri
                ? new Rect(position.X - 2, position.Y + 8, 0, 26)
                : new Rect(position.X, position.Y + 2, Math.Max(0, elemen.Width), 26);
            Offer(root, new Point(bounds.Right, bounds.Y), bounds, net, konteks, sorot);
        }

        private static void Offer(Grid root, Point? point, Rect? bounds, string net,
                                  Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                                  Action<string> sorot)
        {
            // Every offer path ends here: filter, attach, replace the bubble, place it, then arm
            // the timer.
            if (root is null) return;
            if (!Aktif)
            {
                TutupTawaran();
                return;
            }
            // Any name containing GND anywhere (such as "PGND" or "GND_SENSE") is filtered out, as
            // are blank and no-connect names. Each of these also removes a bubble that is already
            // showing.
            if (string.IsNullOrWhiteSpace(net) ||
                net.IndexOf("GND", StringComparison.OrdinalIgnoreCase) >= 0 ||
                NcPattern.IsMatch(net.Trim()))
            {
                TutupTawaran();
                return;
            }
            // Attaching first matters. If the root changed, everything in the old overlay is
            // closed and overlay now points at the new root's layer, so TutupTawaran below acts on
            // the right layer.
            AttachRoot(root);
            TutupTawaran();

            // Without a tap point, the root's centre is used as the anchor.
            Point anchor = point ?? new Point(root.Width / 2, root.Height / 2);
            bool exact = bounds.HasValue;
            // With exact bounds, the panel later opens with its right edge on the bounds' right
            // edge and 4 below their bottom. For example, right 380 and bottom 134 give a panel
            // origin of (80,138).
            Point panelPoint = exact
                ? new Point(bounds.Value.Right - LebarPanel, bounds.Value.Bottom + 4)
                : anchor;
            View bubble = CreateBubble(net, panelPoint, exact, konteks, sorot);
            offerBubble = bubble;
            AddToOverlay(bubble);
            // First placement uses the 22x22 fallback size. The SizeChanged handler places the
            // bubble again with its measured size, but only while it is still the current bubble.
            PlaceBubble(bubble, anchor, bounds);
            bubble.SizeChanged += (sender, args) =>
            {
                if (offerBubble != bubble) return;
                PlaceBubble(bubble, anchor, bounds);
                AvoidWebViews(bubble);
            };
            // The 8-second close fires only if no other offer or close has changed the serial in
            // the meantime.
            int serial = ++offerSerial;
            // If neither dispatcher exists, no timer is set and the bubble stays until closed some
            // other way.
            IDispatcher dispatcher = bubble.Dispatcher ?? Application.Current?.Dispatcher;
            dispatcher?.DispatchDelayed(TimeSpan.FromSeconds(8), () =>
            {
                if (serial == offerSerial) TutupTawaran();
            });
        }

        private static void PlaceBubble(View bubble, Point anchor, Rect? bounds)
        {
            // The bubble has not been measured yet on its first call, so its requested size of 22
            // stands in.
            double width = bubble.Width > 0 ? bubble.Width : 22;
            double height = bubble.Height > 0 ? bubble.Height : 22;
            if (bounds.HasValue)
            {
                Rect rect = bounds.Value;
                // With bounds, the bubble sits inside the rectangle's right end, 6 from the edge
                // and vertically centred. For example, a rect of (260,110,120,24) gives (352,111).
                // MoveTo may still clamp it.
                MoveTo(bubble, rect.Right - width - 6, rect.Y + (rect.Height - height) / 2);
                return;
            }
            // Without bounds, the bubble goes 14 right of and above the anchor. It flips to the
            // left if it would cross the right margin, and moves 18 below the anchor if it would
            // go above the top margin.
            double x = anchor.X + 14;
            double y = anchor.Y - height - 14;
            if (activeRoot != null && x + width > activeRoot.Width - Jarak)
                x = anchor.X - width - 14;
            if (y < Jarak)
                y = anchor.Y + 18;
            MoveTo(bubble, x, y);
        }

        public static void Buka(Element sumber, string net, Point? titikDiAkar,
                                Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                                Action<string> sorot, bool tepat = false)
        {
            Grid root = FindRoot(sumber);
            if (root is null) return;
            // Opens a panel directly, with no bubble. With tepat, the given point is used as the
            // panel's top-left corner without offsets or flipping.
            OpenPanel(root, net, titikDiAkar, konteks, sorot, tepat);
        }

        public static Point? KiriDari(VisualElement v)
        {
            Grid root = FindRoot(v);
            if (root is null || v is null) return null;
            Point position = PositionIn(v, root);
            // A panel of width LebarPanel placed here with tepat ends 6 left of the element and
            // starts 12 below its top.
            return new Point(position.X - LebarPanel - 6, position.Y + 12);
        }

        public static Point? KananAtas(VisualElement v)
        {
            Grid root = FindRoot(v);
            if (root is null || v is null) return null;
            Point position = PositionIn(v, root);
            // Puts the panel's right edge 30 inside the element's right edge, 12 below its top.
            return new Point(position.X + v.Width - LebarPanel - 30, position.Y + 12);
        }

        public static void TetapDiAtas(View v)
        {
            // Marking affects only later InsertBelowPinned calls; views already in a root are not
            // reordered.
            if (v is null) return;
            if (!PinnedViews.TryGetValue(v, out _))
                PinnedViews.Add(v, new object());
        }

        public static void TutupTawaran()
        {
            // The serial advances even when no bubble exists, which cancels any pending
            // auto-close.
            offerSerial++;
            if (offerBubble != null && overlay != null)
                overlay.Remove(offerBubble);
            offerBubble = null;
        }

        public static void TutupSemua()
        {
            TutupTawaran();
            if (openPanel != null && overlay != null)
                overlay.Remove(openPanel);
            openPanel = null;
            // The overlay Grid itself stays in its root and in OverlayByRoot. Only the references
            // are dropped, so the next call attaches again.
            activeRoot = null;
            overlay = null;
        }

        private static Grid FindRoot(Element element)
        {
            // Walks up the Parent chain to the first window host. It returns null when the element
            // is not, or not yet, inside one, and callers then do nothing.
            for (Element current = element; current != null; current = current.Parent)
            {
                if (current is ITuanRumahJendela dialogPapan)
                    return dialogPapan.GridAkar;
            }
            return null;
        }

        private static void AttachRoot(Grid root)
        {
            // TutupSemua must run before the assignment because it nulls activeRoot and overlay
            // itself.
            if (activeRoot == root) return;
            TutupSemua();
            activeRoot = root;
            overlay = GetOverlay(root);
        }

        private static Grid GetOverlay(Grid root)
        {
            // A root with at most one row and one column already stacks its children, so it is
            // used directly as the overlay and the offsets become zero.
            if (root.RowDefinitions.Count <= 1 && root.ColumnDefinitions.Count <= 1)
                return root;
            if (OverlayByRoot.TryGetValue(root, out Grid layer)) return layer;

            // InputTransparent with non-cascading transparency lets taps on empty overlay area
            // reach the content below, while the bubble and panel inside still get input.
            layer = new Grid { InputTransparent = true };
            layer.CascadeInputTransparent = false;
            // The layer sits in the last row and spans every column. For example, a root with 3
            // rows and 2 columns gets row 2 with a column span of 2.
            Grid.SetRow(layer, Math.Max(0, root.RowDefinitions.Count - 1));
            InsertBelowPinned(root, layer);
            Grid.SetColumnSpan(layer, Math.Max(1, root.ColumnDefinitions.Count));
            OverlayByRoot.Add(root, layer);
            return layer;
        }

        /// <summary>
        /// Sisipkan di bawah elemen yang ditandai lewat TetapDiAtas.
        /// </summary>
        private static void InsertBelowPinned(Grid root, View view)
        {
            // The insert index is the first pinned child, or the end if none is pinned. Later
            // children draw over earlier ones, so pinned views stay above the inserted view.
            int index = root.Children.Count;
            for (int i = 0; i < root.Children.Count; i++)
            {
                if (root.Children[i] is View child &&
                    PinnedViews.TryGetValue(child, out _))
                {
                    index = i; break;
                }
            }
            root.Children.Insert(index, view);
        }

        private static double OverlayOffsetX()
        {
            // Converts root coordinates to overlay-local coordinates by the overlay's laid-out
            // position. This is zero when the root is its own overlay.
            if (overlay is null || overlay == activeRoot) return 0;
            return overlay.X;
        }

        private static double OverlayOffsetY()
        {
            if (overlay is null || overlay == activeRoot) return 0;
            return overlay.Y;
        }

        private static void AddToOverlay(View view)
        {
            view.HorizontalOptions = LayoutOptions.Start;
            view.VerticalOptions = LayoutOptions.Start;
            // Start alignment pins the view's layout origin to the overlay's top-left, so its
            // translation equals its local position.
            InsertBelowPinned(overlay, view);
        }

        private static void MoveTo(View view, double x, double y)
        {
            // Positions arrive in root coordinates. The view is not moved until an overlay is
            // attached.
            if (overlay is null) return;
            // Posisi diberikan dalam ruang akar; kurangi letak lapis overlay.
            double localX = x - OverlayOffsetX();
            double localY = y - OverlayOffsetY();

            // An unmeasured view counts as width and height 0, so only the left and top limits
            // bind. Math.Max keeps the upper bound at or above Jarak so Math.Clamp never gets a
            // minimum larger than its maximum. For example, an 800-wide overlay and a 300-wide
            // view give maxX 492, so x 700 becomes 492.
            double maxX = Math.Max(Jarak, overlay.Width - Jarak - (view.Width > 0 ? view.Width : 0)),
                   maxY = Math.Max(Jarak, overlay.Height - Jarak - (view.Height > 0 ? view.Height : 0));
            view.TranslationX = Math.Clamp(localX, Jarak, maxX);
            view.TranslationY = Math.Clamp(localY, Jarak, maxY);
        }

        private static Point PositionIn(VisualElement element, VisualElement ancestor)
        {
            // Sums each element's X, Y and translation up to the ancestor, subtracting scroll
            // offsets of any ScrollView on the way. If the ancestor is not in the chain, the sum
            // runs to the first non-visual parent.
            double x = 0, y = 0;
            Element current = element;
            while (current is VisualElement visual && visual != ancestor)
            {
                x += visual.X + visual.TranslationX;
                y += visual.Y + visual.TranslationY;
                if (visual is ScrollView scroll)
                {
                    x -= scroll.ScrollX;
                    y -= scroll.ScrollY;
                }
                current = visual.Parent;
            }
            return new Point(x, y);
        }

        private static View CreateBubble(string net, Point panelPoint, bool exact,
                              Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                              Action<string> sorot)
        {
            // The bubble captures panelPoint and exact, so tapping it opens the panel where the
            // original offer computed.
            Label icon = new()
            {
                Text = "i",
                FontSize = 13, FontAttributes = FontAttributes.Bold | FontAttributes.Italic,
                FontFamily = "serif",
                TextColor = Microsoft.Maui.Graphics.Colors.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            Border bubble = new()
            {
                WidthRequest = 22, HeightRequest = 22, Padding = 0,
                BackgroundColor = Theme.Current.Accent,
                Stroke = new SolidColorBrush(Microsoft.Maui.Graphics.Colors.White.WithAlpha(0.7f)),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 11 },
                Content = icon
            };
            ToolTipProperties.SetText(bubble, "Info " + net);

            // Ketukan menutup gelembungnya sendiri lalu membuka panel.
            TapGestureRecognizer tap = new();
            tap.Tapped += (sender, args) =>
            {
                // The root is read at tap time from the shared state, not captured when the bubble
                // was made.
                Grid root = activeRoot;
                TutupTawaran();
                if (root is not null) OpenPanel(root, net, panelPoint, konteks, sorot, exact);
            };
            bubble.GestureRecognizers.Add(tap);
            return bubble;
        }

        // =====================================================================
        // Panel
        // =====================================================================

        private static void OpenPanel(Grid root, string net, Point? point,
                              Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                              Action<string> sorot, bool exact = false)
        {
            // Only one panel exists at a time: any previous panel is removed before the new one is
            // added.
            if (root is null || string.IsNullOrWhiteSpace(net) || !Aktif) return;
            AttachRoot(root);
            if (openPanel != null) overlay.Remove(openPanel);

            View panel;
            // Any exception while building turns into an error panel, so a request always shows
            // something.
            try { panel = CreatePanel(root, net.Trim(), konteks, sorot); }
            catch (Exception error) { panel = CreateErrorPanel(net, error); }
            openPanel = panel;
            AddToOverlay(panel);

            // Without a point, the panel starts near the root's top-right, 24 from the right edge
            // and 24 from the top.
            Point at = point ?? new Point(root.Width - LebarPanel - 24, 24);
            // A non-exact panel goes 14 right of and 30 above the point. It flips left if it would
            // pass the right margin. For example, with a root 1000 wide and at.X 800, x is 814,
            // which overflows, so x becomes max(8, min(486, 692)) = 486.
            double x = at.X + 14, y = at.Y - 30;
            if (exact)
            {
                x = at.X;
                y = at.Y;
            }
            else if (x + LebarPanel > root.Width - 8)
                x = Math.Max(8, Math.Min(at.X - LebarPanel - 14, root.Width - LebarPanel - 8));
            MoveTo(panel, x, y);
            // A remembered drag position in the same root overrides the computed one. It is stored
            // as translation, so the overlay offset is added back because MoveTo subtracts it.
            if (dragOffset is Point offset && dragRoot != null &&
                dragRoot.TryGetTarget(out Grid lastRoot) && lastRoot == root)
                MoveTo(panel, offset.X + OverlayOffsetX(), offset.Y + OverlayOffsetY());
            // Once the real size is known, the panel is clamped again at its current spot and
            // stepped aside from any WebView, unless a newer panel has replaced it.
            panel.SizeChanged += (sender, args) =>
            {
                if (openPanel != panel) return;
                MoveTo(panel, panel.TranslationX + OverlayOffsetX(), panel.TranslationY + OverlayOffsetY());
                AvoidWebViews(panel);
            };
        }

        private static View CreateErrorPanel(string net, Exception error)
        {
            // The error panel has the same width as a normal panel, shows the net, the exception
            // type and the message, and closes everything.
            VerticalStackLayout content = new()
            {
                Spacing = 6, Padding = new Thickness(12, 10)
            };
            content.Add(MakeLabel(net, 14, Theme.Current.TextPrimary));
            content.Add(MakeLabel(Bahasa.Translate("Info tidak dapat disusun: ") + error.GetType().Name + " · " + error.Message,
                11, Theme.Current.WarnAccent));
            Button close = new()
            {
                Text = "✕", FontSize = 12, Padding = new Thickness(8, 2),
                HorizontalOptions = LayoutOptions.End
            };
            close.Clicked += (sender, args) => TutupSemua();
            content.Add(close);

            return new Border
            {
                Stroke = new SolidColorBrush(Theme.Current.WarnAccent), StrokeThickness = 1,
                BackgroundColor = Theme.Current.PageBg,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                WidthRequest = LebarPanel,
                Content = content
            };
        }

        private static string MonoFont() => "Consolas";

        private static View CreatePanel(Grid root, string net,
                              Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                              Action<string> sorot)
        {
            // When the dictionary is not ready, the body shows KamusNet.Masalah instead of a
            // description.
            Valrorio.Lite.App.Analysis.KamusNet.Uraian uraian = Valrorio.Lite.App.Analysis.KamusNet.Siap() ?
                Valrorio.Lite.App.Analysis.KamusNet.Urai(net, konteks) : null;

            Label title = new()
            {
                Text = net, FontFamily = MonoFont(), FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.TextPrimary,
                LineBreakMode = LineBreakMode.CharacterWrap,
                VerticalTextAlignment = TextAlignment.Center
            };
            Button close = new()
            {
                Text = "✕", FontSize = 12, Padding = new Thickness(8, 2),
                MinimumWidthRequest = 28, MinimumHeightRequest = 24,
                BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary
            };
            close.Clicked += (sender, args) => TutupSemua();

            Grid header = new()
            {
                ColumnSpacing = 8, BackgroundColor = Theme.Current.Surface,
                Padding = new Thickness(10, 5, 5, 5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            header.Add(title, 0); header.Add(close, 1);

            VerticalStackLayout body = new()
            {
                Spacing = 6, Padding = new Thickness(10, 8, 10, 10)
            };
            if (uraian is null) body.Children.Add(MakeLabel(Valrorio.Lite.App.Analysis.KamusNet.Masalah, 11, Theme.Current.WarnAccent));
            else FillContent(body, root, uraian, konteks, sorot, false, false);

            // The body scrolls in the star row so the header stays visible when the content
            // exceeds MaximumHeightRequest.
            ScrollView scroll = new() { Content = body };
            Grid layout = new()
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } }
            };
            layout.Add(header, 0, 0); layout.Add(scroll, 0, 1);

            // Height cap: min(460, root height − 16) once the root is laid out, otherwise 420,
            // never below 160. Width: min(300, max(200, root width − 16)). For example, a root 250
            // wide gives 234, and an unmeasured root gives 200.
            double maxHeight = root.Height > 0 ? Math.Min(460, root.Height - 16) : 420;
            Border panel = new()
            {
                Stroke = new SolidColorBrush(Theme.Current.Accent),
                StrokeThickness = 1,
                BackgroundColor = Theme.Current.PageBg.WithAlpha(0.97f),
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                WidthRequest = Math.Min(LebarPanel, Math.Max(200, root.Width - 16)),
                MaximumHeightRequest = Math.Max(160, maxHeight),
                Content = layout
            };
            // The header is the drag handle for the whole panel.
            EnableDrag(header, panel);
            return panel;
        }

        // =====================================================================
        // Geser panel (drag) — pegangannya header panel
        // =====================================================================

        private static void DragBy(View panel, double dx, double dy)
        {
            // Converts the current translation back to root coordinates so MoveTo's clamp applies
            // to the drag. The position is recorded after clamping.
            if (overlay is null || activeRoot is null) return;
            MoveTo(panel, panel.TranslationX + dx + OverlayOffsetX(), panel.TranslationY + dy + OverlayOffsetY());
            dragOffset = new Point(panel.TranslationX, panel.TranslationY);
            dragRoot = new WeakReference<Grid>(activeRoot);
        }

        private static void EndDrag(View panel)
        {
            // After a real drag ends, the panel is stepped off any WebView first, then the final
            // spot is remembered. A panel that is no longer current is ignored.
            if (overlay is null || activeRoot is null || openPanel != panel) return;
            AvoidWebViews(panel);
            dragOffset = new Point(panel.TranslationX, panel.TranslationY);
            dragRoot = new WeakReference<Grid>(activeRoot);
        }

        private static void EnableDrag(View header, View panel)
        {
            // Pointer events are hooked only once, on the first handler whose native view is a
            // WinUI UIElement. Where that type does not match, the header is not draggable.
            bool hooked = false;
            header.HandlerChanged += (sender, args) =>
            {
                if (hooked) return;
                if (header.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement platformView) return;
                hooked = true;
                bool pressed = false, moved = false;
                double startX = 0, startY = 0, lastX = 0, lastY = 0;
                platformView.PointerPressed += (s, e) =>
                {
                    // Points are in window coordinates; only differences between them are used.
                    Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(null);
                    if (!point.Properties.IsLeftButtonPressed) return;
                    pressed = true; moved = false;
                    startX = lastX = point.Position.X; startY = lastY = point.Position.Y;
                    // Belum ditangkap; penunjuk baru ditangkap setelah seret nyata.
                };
                platformView.PointerMoved += (s, e) =>
                {
                    if (!pressed) return;
                    Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(null);
                    if (!point.Properties.IsLeftButtonPressed)
                    {
                        pressed = moved = false; return;
                    }
                    double x = point.Position.X, y = point.Position.Y;
                    if (!moved)
                    {
                        // Movement under 3 px, measured as |dx|+|dy|, is not treated as a drag,
                        // and the pointer is not captured. For example, (2,1) is ignored but (2,2)
                        // starts a drag.
                        if (Math.Abs(x - startX) + Math.Abs(y - startY) < 3) return;
                        moved = true;
                        platformView.CapturePointer(e.Pointer);
                        // The last position is reset at the moment of capture, so the first DragBy
                        // moves by 0 and the panel does not jump by the threshold distance.
                        lastX = x; lastY = y;
                    }
                    DragBy(panel, x - lastX, y - lastY);
                    lastX = x; lastY = y;
                };
                // Release and capture loss both end the drag; EndDrag runs only if the press
                // actually moved.
                platformView.PointerReleased += (s, e) => { if (moved) EndDrag(panel); pressed = moved = false; };
                platformView.PointerCaptureLost += (s, e) => { if (moved) EndDrag(panel); pressed = moved = false; };
            };
        }

        /// <summary>
        /// Bila panel menimpa WebView, pindahkan ke sisi yang bebas bila ada.
        /// </summary>
        private static void AvoidWebViews(View view)
        {
            // Finds the first WebView rectangle the view overlaps. It then tries the positions
            // left, right, above and below that WebView, in that order, with a Jarak gap. It takes
            // the first one that fits inside the root margins and hits no WebView. If none
            // qualifies, the view stays put.
            if (overlay is null || activeRoot is null || view is null || view.Width <= 0) return;
            List<Rect> blocked = new();
            // Any failure while walking the tree leaves the view where it is.
            try { CollectWebViewRects(activeRoot, blocked); }
            catch (Exception) { return; }
            if (blocked.Count == 0) return;

            double width = view.Width,
                   height = view.Height > 0 ? view.Height : 22;
            // Current bounds in root coordinates. The height falls back to 22 for an unmeasured
            // view.
            Rect current = new(view.TranslationX + OverlayOffsetX(),
                               view.TranslationY + OverlayOffsetY(), width, height);
            Rect hit = Rect.Zero;
            bool found = false;
            foreach (Rect rect in blocked)
            {
                if (!current.IntersectsWith(rect)) continue;
                hit = rect; found = true; break;
            }
            if (!found) return;

            Point[] candidates = new[]
            {
                new Point(hit.Left - width - Jarak, current.Y), new Point(hit.Right + Jarak, current.Y),
                new Point(current.X, hit.Top - height - Jarak), new Point(current.X, hit.Bottom + Jarak)
            };
            foreach (Point candidate in candidates)
            {
                // For example, with a 300-wide view and a WebView whose left edge is at 250, the
                // left candidate x is −58, below Jarak, so the right side is tried next.
                if (candidate.X < Jarak || candidate.Y < Jarak ||
                    candidate.X + width > activeRoot.Width - Jarak ||
                    candidate.Y + height > activeRoot.Height - Jarak)
                    continue;
                Rect target = new(candidate.X, candidate.Y, width, height);
                bool free = true;
                foreach (Rect rect in blocked)
                {
                    if (target.IntersectsWith(rect)) { free = false; break; }
                }
                if (free) { MoveTo(view, candidate.X, candidate.Y); return; }
            }
        }

        /// <summary>
        /// Kumpulkan kotak WebView yang terlihat, dalam koordinat akar aktif.
        /// </summary>
        private static void CollectWebViewRects(IVisualTreeElement parent, List<Rect> rects)
        {
            foreach (IVisualTreeElement child in parent.GetVisualChildren())
            {
                // Invisible subtrees and the overlay itself are skipped. A WebView's children are
                // not searched.
                if (child is not VisualElement visual || !visual.IsVisible || visual == overlay)
                    continue;
                if (visual is WebView)
                {
                    if (visual.Width > 0 && visual.Height > 0)
                    {
                        // Rectangles are in activeRoot coordinates to match the positions compared
                        // in AvoidWebViews.
                        Point position = PositionIn(visual, activeRoot);
                        rects.Add(new Rect(position.X, position.Y, visual.Width, visual.Height));
                    }
                    continue;
                }
                CollectWebViewRects(child, rects);
            }
        }

        private static void FillContent(VerticalStackLayout target, Grid root,
                              Valrorio.Lite.App.Analysis.KamusNet.Uraian uraian,
                              Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                              Action<string> sorot, bool dariKonsep = false,
                              bool tanpaBuku = false)
        {
            // The sections are added in this order: diode reading, summary grid, name and role (or
            // a not-found note), active and measure notes, the symptoms section, the steps
            // section, the book reference, then the read button.
            Valrorio.Lite.App.Analysis.KamusNet.Konsep konsep = uraian.Konsep;
            // teks is only dereferenced on the branches where konsep is non-null.
            Valrorio.Lite.App.Analysis.KamusNet.Teks teks = konsep?.LocalText;

            if (uraian.Dioda.Length > 0)
            {
                Grid diodeRow = new()
                {
                    ColumnSpacing = 10,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = GridLength.Star }
                    }
                };
                Label diodeTitle = MakeLabel(Bahasa.Translate("DIODA ACUAN"), 11, Theme.Current.TextDim);
                diodeTitle.FontAttributes = FontAttributes.Bold;
                diodeTitle.VerticalOptions = LayoutOptions.Center;
                Label diodeValue = MakeLabel(uraian.Dioda, 20, Theme.Current.DiodeReading);
                diodeValue.FontAttributes = FontAttributes.Bold;
                diodeValue.FontFamily = MonoFont();
                diodeRow.Add(diodeTitle, 0, 0);
                diodeRow.Add(diodeValue, 1, 0);
                target.Add(diodeRow);
            }

            View summary = CreateSummary(uraian);
            if (summary != null) target.Add(summary);

            // A net without a name gets a different note from one that is simply missing from the
            // dictionary.
            if (konsep is null)
                target.Add(MakeLabel(uraian.TanpaNama ?
                    Bahasa.Translate("Net tanpa nama. Perannya tidak bisa dibaca dari nama.")
                    : Bahasa.Translate("Belum ada di kamus."),
                    11, Theme.Current.WarnAccent));
            else
            {
                Label name = MakeLabel(teks.Nama ?? "", 13, Theme.Current.Accent);
                name.FontAttributes = FontAttributes.Bold;
                target.Add(name);
                // Adds a note when the description was matched by something other than the net's
                // name.
                if (uraian.Asal != Valrorio.Lite.App.Analysis.KamusNet.Asal.Nama)
                    target.Add(MakeLabel(
                        Bahasa.Translate("Uraian umum menurut fungsinya, bukan dari nama khusus."),
                        11, Theme.Current.TextDim));
                target.Add(MakeLabel(teks.Peran ?? "", 12, Theme.Current.TextPrimary));

                if (!string.IsNullOrWhiteSpace(teks.Aktif))
                {
                    target.Add(MakeSectionTitle(Bahasa.Translate("AKTIF KETIKA")));
                    target.Add(MakeLabel(teks.Aktif.Trim(), 11, Theme.Current.TextPrimary));
                }
                if (!string.IsNullOrWhiteSpace(teks.Ukur))
                {
                    target.Add(MakeSectionTitle(Bahasa.Translate("KONDISI UKUR")));
                    Label measure = MakeLabel(teks.Ukur.Trim(), 12, Theme.Current.TextPrimary);
                    measure.FontAttributes = FontAttributes.Bold;
                    target.Add(measure);
                }
            }

            if (konsep is not null)
            {
                List<string> gejala = teks.Gejala;
                List<string> langkah = teks.Langkah;
                // Concepts with variants show a per-active table; others show complaint chips,
                // which can be null when there are none.
                View keluhan = konsep.Bervarian ? CreateVariants(konsep) : MakeComplaintChips(konsep.Keluhan);
                // The section appears when there are symptoms or complaints. With complaints only,
                // the body is an empty stack. The complaints are passed as the extra view, which
                // stays visible when the section is collapsed.
                if ((gejala != null && gejala.Count > 0) || keluhan != null)
                {
                    target.Add(MakeCollapsible(Bahasa.Translate("BILA BERMASALAH"),
                        (gejala != null && gejala.Count > 0) ? MakeList(gejala, false) : new VerticalStackLayout(),
                        bilaExpanded, open => bilaExpanded = open, keluhan));
                }
                if (langkah != null && langkah.Count > 0)
                {
                    target.Add(MakeCollapsible(Bahasa.Translate("LANGKAH ANALISA & UKUR"),
                        MakeList(langkah, true), langkahExpanded, open => langkahExpanded = open));
                }
                // tanpaBuku suppresses both the book reference text and the read button.
                if (!tanpaBuku && !string.IsNullOrEmpty(konsep.BukuT))
                    target.Add(MakeLabel(
                        Bahasa.Translate("Baca: ") + konsep.BukuT, 11, Theme.Current.TextDim));
            }

            FlexLayout actions = new() { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start };
            if (!tanpaBuku && konsep != null && !string.IsNullOrEmpty(konsep.Id)) actions.Add(CreateReadButton(konsep.Id));
            // The actions row is added only when it holds at least one button.
            if (actions.Children.Count > 0) target.Add(actions);
        }

        private static View CreateReadButton(string id)
        {
            Button button = new()
            {
                Text = Bahasa.Translate("Baca lengkap") + "  ▶", FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Theme.Current.Accent,
                TextColor = Microsoft.Maui.Graphics.Colors.White,
                Padding = new Thickness(12, 4), MinimumHeightRequest = 30,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Opens the dictionary book page at this concept id.
            button.Clicked += (sender, args) => Pages.BukuKamusPage.Buka(id);
            return button;
        }

        private static View CreateRelated(Grid root, Valrorio.Lite.App.Analysis.KamusNet.Konsep konsep,
                              Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks, Action<string> sorot)
        {
            // Returns null when there are no related ids, or when none of them resolve to a
            // concept (checked at 766).
            if (konsep.Terkait == null || konsep.Terkait.Count == 0) return null;

            VerticalStackLayout section = new() { Spacing = 6,
                Children = { MakeSectionTitle(Bahasa.Translate("TERKAIT")) } };
            FlexLayout chips = new() { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start };

            VerticalStackLayout results = new() { Spacing = 4 };
            // Net names are collected once when the section is built. Each chip tap searches that
            // list again.
            List<string> netnames = CollectNetnames(konteks);
            foreach (string related in konsep.Terkait)
            {
                Valrorio.Lite.App.Analysis.KamusNet.Konsep relatedKonsep = Valrorio.Lite.App.Analysis.KamusNet.Per(related);
                if (relatedKonsep is null) continue;
                View chip = MakeChip(relatedKonsep.LocalText.Nama ?? related, Theme.Current.ControlQuiet, Theme.Current.Accent);
                TapGestureRecognizer tap = new();
                tap.Tapped += (sender, args) =>
                {
                    // Each tap replaces the previous results. At most 12 matching net names are
                    // listed, in sorted order.
                    results.Children.Clear();
                    List<string> matches = new();
                    foreach (string netname in netnames)
                    {
                        if (!Valrorio.Lite.App.Analysis.KamusNet.Cocok(relatedKonsep, netname)) continue;
                        matches.Add(netname);
                        if (matches.Count >= 12) break;
                    }
                    results.Children.Add(MakeLabel((relatedKonsep.LocalText.Nama ?? related) + ": " +
                        (matches.Count == 0 ? Bahasa.Translate("tidak ditemukan di papan ini")
                                            : Bahasa.Translate("ketuk netname untuk membuka infonya")),
                        11, Theme.Current.TextDim));
                    if (matches.Count == 0) return;

                    FlexLayout found = new() { Wrap = FlexWrap.Wrap };
                    foreach (string netname in matches)
                    {
                        View netChip = MakeChip(netname, Theme.Current.Control, Theme.Current.TextPrimary);
                        TapGestureRecognizer netTap = new();
                        netTap.Tapped += (s, e) =>
                        {
                            // The new panel's point is the current panel's root origin, shifted 14
                            // left and 30 down. OpenPanel's non-exact offsets (+14, −30) cancel
                            // this, so before any flip the new panel replaces the old one in the
                            // same spot.
                            Point? at = openPanel is null ? null :
                                new Point(openPanel.TranslationX + OverlayOffsetX() - 14,
                                          openPanel.TranslationY + OverlayOffsetY() + 30);
                            OpenPanel(root, netname, at, konteks, sorot, false);
                            if (sorot != null)
                            {
                                // A failing highlight callback is ignored so the newly opened
                                // panel stays.
                                try { sorot(netname); }
                                catch (Exception) { }
                            }
                        };
                        netChip.GestureRecognizers.Add(netTap);
                        found.Add(netChip);
                    }
                    results.Children.Add(found);
                };
                chip.GestureRecognizers.Add(tap);
                chips.Add(chip);
            }
            if (chips.Children.Count == 0) return null;

            section.Add(chips);
            section.Add(results);
            return section;
        }

        private static List<string> CollectNetnames(Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks)
        {
            // Board nets take priority; without a board, PMIC rails come first, then rows.
            // Duplicates are dropped case-insensitively, keeping the first spelling, so "VCC_3V3"
            // and "vcc_3v3" give one entry. A null context gives an empty list. Board ground and
            // NC nets are left out.
            List<string> names = new();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            if (konteks == null) return names;
            if (konteks.Papan != null)
            {
                foreach (NetInfo net in konteks.Papan.Nets.Values)
                {
                    if (net == null || net.Name.Length == 0 || net.IsGround ||
                        net.IsNc || !seen.Add(net.Name)) continue;
                    names.Add(net.Name);
                }
            }
            else if (konteks.Pmic != null)
            {
                if (konteks.Pmic.Rail != null)
                    foreach (Valrorio.Lite.App.Analysis.BerkasPmic.Rail rail in konteks.Pmic.Rail)
                    {
                        if (rail == null || string.IsNullOrEmpty(rail.Net) || !seen.Add(rail.Net)) continue;
                        names.Add(rail.Net);
                    }
                if (konteks.Pmic.Baris != null)
                    foreach (Valrorio.Lite.App.Analysis.BerkasPmic.Baris baris in konteks.Pmic.Baris)
                    {
                        if (baris == null || string.IsNullOrEmpty(baris.Netname) || !seen.Add(baris.Netname)) continue;
                        names.Add(baris.Netname);
                    }
            }
            // Sorting is case-insensitive.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Null text becomes empty, and long text wraps at word boundaries.
        /// </summary>
        private static Label MakeLabel(string text, double size, Microsoft.Maui.Graphics.Color color) => new()
        {
            Text = text ?? "", FontSize = size, TextColor = color,
            LineBreakMode = LineBreakMode.WordWrap
        };

        private static Label MakeSectionTitle(string text) => new()
        {
            Text = text, FontSize = 11, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1, TextColor = Theme.Current.TextDim,
            Margin = new Thickness(0, 4, 0, 0)
        };

        private static View CreateSummary(Valrorio.Lite.App.Analysis.KamusNet.Uraian uraian)
        {
            // Each row is added only when its value is non-empty, and row counts them. When no row
            // is added, null is returned and the caller adds nothing.
            Grid grid = new()
            {
                ColumnSpacing = 10, RowSpacing = 4, Padding = new Thickness(10, 8),
                BackgroundColor = Theme.Current.Surface,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(64) },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            int row = 0;

            string kelompok = Valrorio.Lite.App.Analysis.KamusNet.LabelKelompok(uraian.Kelompok);
            if (kelompok.Length > 0 || uraian.Sub.Length > 0)
            {
                Border dot = new()
                {
                    WidthRequest = 10, HeightRequest = 10,
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = 5 },
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(
                        Valrorio.Lite.App.Analysis.KamusNet.WarnaKelompok(uraian.Kelompok)),
                    VerticalOptions = LayoutOptions.Center
                };
                // Group and sub-group are joined by a middle dot only when both exist; otherwise
                // whichever exists is shown alone.
                Label category = MakeLabel((kelompok.Length > 0 ? kelompok : "") +
                    (kelompok.Length > 0 && uraian.Sub.Length > 0 ? "  ·  " : "") + uraian.Sub,
                    12, Theme.Current.TextPrimary);
                category.FontAttributes = FontAttributes.Bold;
                HorizontalStackLayout line = new() { Spacing = 7, Children = { dot, category } };
                AddRow(grid, row++, Bahasa.Translate("Kategori"), line);
            }
            if (uraian.Nilai.Length > 0)
                AddRow(grid, row++, Bahasa.Translate("Nilai"), MakeLabel(
                    uraian.Nilai + (uraian.NilaiDariNama ? Bahasa.Translate("  (dari nama net)") : ""),
                    11, Theme.Current.TextPrimary));
            if (uraian.Aktif.Length > 0)
            {
                // The known meaning of the active value, if any, is appended after a dash.
                string arti = Valrorio.Lite.App.Analysis.KamusNet.ArtiAktif(uraian.Aktif);
                AddRow(grid, row++, Bahasa.Translate("Aktif"), MakeLabel(uraian.Aktif +
                    (arti.Length > 0 ? "  —  " + arti : ""), 11, Theme.Current.TextPrimary));
            }
            if (uraian.Jalur.Length > 0)
                AddRow(grid, row++, Bahasa.Translate("Jalur"), MakeLabel(uraian.Jalur, 11, Theme.Current.TextPrimary));

            return row == 0 ? null :
                new Border
                {
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = 8 },
                    Content = grid
                };
        }

        private static void AddRow(Grid grid, int row, string caption, View value)
        {
            // Adds one Auto row per call. Callers pass consecutive row indexes through row++, so
            // the definitions and the children stay in step.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Label label = MakeLabel(caption, 11, Theme.Current.TextDim);
            label.VerticalOptions = LayoutOptions.Start;
            label.Margin = new Thickness(0, 1, 0, 0);
            grid.Add(label, 0, row); grid.Add(value, 1, row);
        }

        private static View MakeChip(string text, Microsoft.Maui.Graphics.Color background, Microsoft.Maui.Graphics.Color foreground) => new Border
        {
            BackgroundColor = background, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 9 },
            Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 6),
            Content = new Label { Text = text, FontSize = 11, TextColor = foreground }
        };

        /// <summary>
        /// Each item gets a fixed 18-wide marker column: "1.", "2." and so on when numbered,
        /// otherwise a bullet.
        /// </summary>
        private static View MakeList(List<string> items, bool numbered)
        {
            VerticalStackLayout list = new() { Spacing = 5 };
            for (int index = 0; index < items.Count; index++)
            {
                Grid line = new()
                {
                    ColumnSpacing = 6,
                    ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(18) }, new ColumnDefinition { Width = GridLength.Star } }
                };
                line.Add(MakeLabel(numbered ? (index + 1) + "." : "•", 11, Theme.Current.Accent), 0, 0);
                line.Add(MakeLabel(items[index], 11, Theme.Current.TextPrimary), 1, 0);
                list.Add(line);
            }
            return list;
        }

        private static View MakeComplaintChips(List<string> keluhan)
        {
            // Returns null for no complaints so callers can skip the view entirely.
            if (keluhan == null || keluhan.Count == 0) return null;
            FlexLayout chips = new() { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start, Margin = new Thickness(0, 2, 0, 0) };
            foreach (string item in keluhan) chips.Add(MakeChip(Valrorio.Lite.App.Analysis.KamusNet.LabelKeluhan(item), Theme.Current.WarnBg, Theme.Current.WarnAccent));
            return chips;
        }

        private static View CreateVariants(Valrorio.Lite.App.Analysis.KamusNet.Konsep konsep)
        {
            VerticalStackLayout section = new()
            {
                Spacing = 2, Margin = new Thickness(0, 2, 0, 0),
                Children = { MakeLabel(Bahasa.Translate("Akibatnya tergantung kapan rail ini aktif:"), 11, Theme.Current.TextSecondary) }
            };

            Grid grid = new()
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            int row = 0;
            // Entries whose value does not resolve to a concept are skipped without using a row.
            foreach (var entry in konsep.PerAktif)
            {
                Valrorio.Lite.App.Analysis.KamusNet.Konsep variant =
                    Valrorio.Lite.App.Analysis.KamusNet.Per(entry.Value);
                if (variant is null) continue;

                // The id is copied to a local so each row's tap opens its own variant's book page.
                string variantId = variant.Id;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Label key = MakeLabel(entry.Key + "  ▸", 11, Theme.Current.Accent);
                key.FontAttributes = FontAttributes.Bold;
                key.Margin = new Thickness(0, 3, 0, 0);
                TapGestureRecognizer tap = new();
                tap.Tapped += (sender, args) => Pages.BukuKamusPage.Buka(variantId);
                key.GestureRecognizers.Add(tap);
                grid.Add(key, 0, row);

                View chips = MakeComplaintChips(variant.Keluhan);
                if (chips != null) grid.Add(chips, 1, row);
                row++;
            }

            // The tap hint appears only when at least one variant row was added. The how-to-tell
            // text follows whenever it is not blank.
            if (row > 0)
            {
                section.Add(grid);
                section.Add(MakeLabel(Bahasa.Translate("Ketuk aktifnya untuk membaca cara mengukurnya."),
                    10, Theme.Current.TextDim));
            }

            string caraTahu = konsep.CaraTahuT;
            if (!string.IsNullOrWhiteSpace(caraTahu))
                section.Add(MakeLabel(caraTahu.Trim(), 11, Theme.Current.TextDim));
            return section;
        }

        /// <summary>
        /// Bagian yang bisa dilipat dengan judul yang diketuk; keadaan terbuka
        /// dilaporkan lewat callback agar diingat untuk panel berikutnya.
        /// </summary>
        private static View MakeCollapsible(string title, View body, bool expanded,
                              Action<bool> onToggled, View extra = null)
        {
            // The arrow in the header always mirrors the body's visibility. The extra view sits
            // between the header and the body and is never hidden by the toggle.
            Label header = new()
            {
                Text = (expanded ? "▾  " : "▸  ") + title, FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 1,
                TextColor = Theme.Current.Accent,
                Padding = new Thickness(0, 6, 0, 2)
            };
            body.IsVisible = expanded;
            TapGestureRecognizer tap = new();
            tap.Tapped += (sender, args) =>
            {
                body.IsVisible = !body.IsVisible;
                header.Text = (body.IsVisible ? "▾  " : "▸  ") + title;
                // Reports the new state so the caller's static field keeps it for the next panel.
                if (onToggled != null) onToggled(body.IsVisible);
            };
            header.GestureRecognizers.Add(tap);

            VerticalStackLayout section = new() { Spacing = 4, Children = { header } };
            if (extra != null) section.Children.Add(extra);
            section.Children.Add(body);
            return section;
        }

        public static View PanelTetap(string net,
                                      Valrorio.Lite.App.Analysis.KamusNet.Konteks konteks,
                                      Action tutup)
        {
            // A null net becomes empty. This standalone view does not touch the overlay, the
            // bubble or the drag state.
            net = (net ?? "").Trim();
            Label title = new()
            {
                Text = net, FontFamily = MonoFont(), FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.TextPrimary,
                LineBreakMode = LineBreakMode.CharacterWrap,
                VerticalTextAlignment = TextAlignment.Center
            };
            Button close = new()
            {
                Text = "✕", FontSize = 12, Padding = new Thickness(8, 2),
                MinimumWidthRequest = 28, MinimumHeightRequest = 24,
                BackgroundColor = Theme.Current.ControlQuiet,
                TextColor = Theme.Current.TextPrimary
            };
            close.Clicked += (sender, args) => tutup?.Invoke();

            Grid header = new()
            {
                ColumnSpacing = 8, BackgroundColor = Theme.Current.Control,
                Padding = new Thickness(10, 5, 5, 5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            header.Add(title, 0, 0);
            // The close button is added only when a close action is supplied.
            if (tutup != null) header.Add(close, 1, 0);

            VerticalStackLayout body = new()
            {
                Spacing = 6, Padding = new Thickness(10, 8, 10, 10)
            };
            try
            {
                Valrorio.Lite.App.Analysis.KamusNet.Uraian uraian =
                    Valrorio.Lite.App.Analysis.KamusNet.Siap() ?
                    Valrorio.Lite.App.Analysis.KamusNet.Urai(net, konteks) : null;
                // Root and highlight are null here; any build error is shown inline instead of
                // escaping.
                if (uraian != null) FillContent(body, null, uraian, konteks, null, false, false);
                else body.Children.Add(MakeLabel(Valrorio.Lite.App.Analysis.KamusNet.Masalah,
                    11, Theme.Current.WarnAccent));
            }
            catch (Exception error)
            {
                body.Children.Add(MakeLabel(Bahasa.Translate("Info tidak dapat disusun: ") + error.GetType().Name +
                    " · " + error.Message, 11, Theme.Current.WarnAccent));
            }

            Grid layout = new()
            {
                BackgroundColor = Theme.Current.PageBg,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            layout.Add(header, 0, 0);
            layout.Add(new ScrollView { Content = body }, 0, 1);
            return layout;
        }

        public static View PanelKonsep(Valrorio.Lite.App.Analysis.KamusNet.Konsep k,
                                       bool tanpaBuku = false)
        {
            // The title uses the concept's local name, falls back to its id, and is empty for a
            // null concept.
            Label title = new()
            {
                Text = k == null ? "" : (!string.IsNullOrEmpty(k.LocalText.Nama) ? k.LocalText.Nama : k.Id),
                FontSize = 14, FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.TextPrimary,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid header = new()
            {
                Padding = new Thickness(12, 8),
                BackgroundColor = Theme.Current.Control, Children = { title }
            };

            VerticalStackLayout body = new()
            {
                Spacing = 6, Padding = new Thickness(12, 10, 12, 12)
            };
            try
            {
                // A null concept shows KamusNet.Masalah. Otherwise the description comes from the
                // concept itself, with no net context, and tanpaBuku is passed through.
                if (k == null)
                    body.Children.Add(MakeLabel(Valrorio.Lite.App.Analysis.KamusNet.Masalah,
                        11, Theme.Current.WarnAccent));
                else FillContent(body, null, Valrorio.Lite.App.Analysis.KamusNet.UraianKonsep(k),
                    null, null, true, tanpaBuku);
            }
            catch (Exception error)
            {
                body.Children.Add(MakeLabel(Bahasa.Translate("Info tidak dapat disusun: ") + error.GetType().Name +
                    " · " + error.Message, 11, Theme.Current.WarnAccent));
            }

            // Unlike PanelTetap, this view has no close button and no ScrollView; the host decides
            // scrolling.
            VerticalStackLayout layout = new()
            {
                Spacing = 0, BackgroundColor = Theme.Current.PageBg,
                Children = { header, body }
            };
            return layout;
        }
    }
}
