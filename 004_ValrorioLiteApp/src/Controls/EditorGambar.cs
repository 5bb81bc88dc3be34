/*
 * Shows a picture in a zoomable, pannable canvas, lets the user draw arrows, boxes, ellipses,
 * freehand strokes and text over it, and saves picture plus marks as a PNG. A toolbar of tool,
 * colour and width buttons sits above a status line and a GraphicsView whose drawable,
 * CanvasViewport, fits the picture and maps screen points to image pixels. Pointer events from the
 * WinUI element behind that view build Mark objects in image-pixel coordinates. These collect in
 * one list that the painter reads by reference. After each change, Segarkan pushes the current
 * state into CanvasViewport and repaints, and TampilPesan rewrites the status line. Saving paints
 * the same marks through the shared GambarTanda routine at scale 1 via ExportDrawable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Controls
{
    /// <summary>
    /// Image Editor. One job: show a picture, let the user mark it, save the result as a NEW PNG file.
    ///
    /// Every mark lives in one list (<see cref="EditorGambar.ManaSich"/>). The mark being drawn is held apart until the stroke ends.
    ///
    /// SAVING: <see cref="EditorGambar.SimpanComoAsync"/> writes a PNG into <c>Documents\Valrorio\Image-capture\</c> from the picture and the
    /// marks, both at full resolution. The picture that was handed in is never changed.
    ///
    /// HOW WE KNOW A PICTURE IS OPEN: <see cref="EditorGambar.image"/>. Nothing else.
    /// </summary>
    public sealed class EditorGambar : ContentView
    {
        // The page that owns us. Every dialog this view shows goes through it.
        private Page? tuan;

        /// <summary>
        /// When Tuan is null, MessageBox and AskingBox complete at once and ConfirmBox answers
        /// false, so saving, placing text and deleting every mark stop without effect.
        /// </summary>
        public Page? Tuan { get => tuan; set => tuan = value; }

        // ---------------------------------------------------------------- colours, read from the LIVE theme
        //
        // Get-only properties over the live theme, so a theme switch repaints this view too. The mark colours further below are the user's
        // own pen colours and do not follow the theme.

        private static Color BgGelap => Theme.Current.PageBg;

        private static Color BgPanel => Theme.Current.Surface;

        private static Color BgTombol => Theme.Current.Control;

        private static Color BgNyala => Theme.Current.Selected;

        private static Color Teks => Theme.Current.TextSecondary;

        private static Color TeksRedup => Theme.Current.TextGhost;

        private static Color Garis => Theme.Current.Divider;

        /// <summary>
        /// Used only by TampilPesan, for a caption that begins with the warning sign while no
        /// picture is open.
        /// </summary>
        private static Color Kuning => Theme.Current.WarnAccent;

        // --------------------------------------------------------------------------------- tool set
        private static readonly Color[] Warna =
        {
            Color.FromArgb("#FF3B30"), Color.FromArgb("#FFC857"), Color.FromArgb("#3DDC84"),
            Color.FromArgb("#4FD8FF"), Color.FromArgb("#C77DFF"), Color.FromArgb("#FFFFFF"),
        };

        /// <summary>
        /// Stroke widths in image pixels. The constructor makes one button per entry in this order,
        /// labelled ▁ for up to 2, ▃ for up to 4 and ▇ above that. Isyarat matches TombolPenduan to
        /// these by index, and a text mark also derives its font size from the chosen width.
        /// </summary>
        private static readonly float[] Tebal = { 2f, 4f, 7f };

        /// <summary>
        /// Member order matters. Isyarat casts the current tool to int and compares it with the
        /// index in TombolIsyarat, and the six tool buttons are added as Select, Freehand, Arrow,
        /// Box, Ellipse, Text, so reordering either side moves the highlight to the wrong button.
        /// </summary>
        private enum MarkKind
        {
            /// <summary>
            /// Value 0 and therefore the default, so TetapAlatter starts on Select.
            /// </summary>
            Select,
            Freehand,
            Arrow,
            Box,
            Ellipse,
            Text,
        }

        // ---------------------------------------------------------------------------- per editor

        /// <summary>One editable mark.</summary>
        private sealed class Mark
        {
            /// <summary>
            /// Decides how Points is read: Freehand uses every point, Arrow, Box and Ellipse use
            /// the first two, and Text uses only the first, drawing Text there.
            /// </summary>
            public MarkKind Kind;
            public Color Color = Colors.Red;
            /// <summary>
            /// Width in image pixels. GambarTanda multiplies it by the view scale, and for a text
            /// mark the font size is Width × 4.5 with a floor of 9.
            /// </summary>
            public float Width = 4f;
            public string Text = "";

            // Points in the image's own pixels.
            public readonly List<PointF> Points = new List<PointF>(64);
        }

        // ----------------------------------------------------------------------------------- state

        // THE IMAGE. Not null means "there is a picture in here".
        private Microsoft.Maui.Graphics.IImage? image;

        // The caption shown in the status line; may be empty.
        private string judul = "";

        private string NamaUsul = "gambar";   // file name SUGGESTION, always non-empty; offered to the Save box

        /// <summary>
        /// Committed marks in drawing order: later entries paint over earlier ones and Buang
        /// removes from the end. The same list object is assigned to CanvasViewport.Marks and
        /// ExportDrawable.Marks, so both read the current contents.
        /// </summary>
        private readonly List<Mark> ManaSich = new List<Mark>();
        /// <summary>
        /// Built by Duplikasi on a left press and grown by moves. On release it is moved into
        /// ManaSich only if it has at least two points.
        /// </summary>
        private Mark? Kerja;      // mid-stroke
        /// <summary>
        /// Set only by a Select-tool press; cleared by Buang, Potong and PasangGambar.
        /// CanvasViewport outlines it only while it is still in ManaSich.
        /// </summary>
        private Mark? Terpilih;      // SELECT tool
        /// <summary>
        /// Changed only through TetapAlatan, so the toolbar highlight follows.
        /// </summary>
        private MarkKind TetapAlatter;
        /// <summary>
        /// Copied into new marks by Duplikasi, so picking another swatch never recolours existing
        /// marks. Isyarat compares it with each Warna entry to outline the matching swatch.
        /// </summary>
        private Color Warnaku = Warna[0];
        /// <summary>
        /// Isyarat compares it with Tebal entries within 0.01 rather than exactly, because both are
        /// floats.
        /// </summary>
        private float Penduan = Tebal[1];     // index 1 = the middle size
        /// <summary>
        /// Holds zoom, pan and the screen-to-image mapping. Its scale is derived from the area of
        /// the last paint, so before the first paint it is 0 and every point conversion returns
        /// null.
        /// </summary>
        private readonly CanvasViewport Bingkai = new CanvasViewport();
        /// <summary>
        /// Its WinUI platform element supplies the wheel and pointer events wired in AndaPenunjuk.
        /// </summary>
        private readonly GraphicsView Mainan;
        /// <summary>
        /// The three button lists are kept so Isyarat can recolour the tool, colour and width
        /// buttons by index.
        /// </summary>
        private readonly List<Button> TombolIsyarat = new List<Button>();
        private readonly List<Button> TombolWarnaku = new List<Button>();
        private readonly List<Button> TombolPenduan = new List<Button>();

        // The status line under the toolbar.
        private readonly Label pesanGambar;

        /// <summary>
        /// Builds the toolbar in a wrapping FlexLayout and stacks toolbar, divider, status line and
        /// canvas in a grid. It then sets the initial highlights, arranges for pointer input to be
        /// hooked once the platform view exists, and shows the empty-state status line.
        /// </summary>
        public EditorGambar()
        {
            BackgroundColor = BgGelap;

            Mainan = new GraphicsView
            {
                Drawable = Bingkai,
                BackgroundColor = BgGelap,
            };
            pesanGambar = new Label
            {
                TextColor = TeksRedup,
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                VerticalOptions = LayoutOptions.Center,
            };

            // The toolbar wraps, so a narrow window still reaches every button.
            var flexku = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row, AlignItems = FlexAlignItems.Start, AlignContent = FlexAlignContent.End };

            TambahJudulTombol("FILE", flexku);
            TambahTombol("\uF680", "Save the result as a NEW PNG file — the original is untouched.\nSaved in Documents\\Valrorio\\Image-capture",
                async (s, e) => await SimpanComoAsync(), flexku);

            TambahJudulTombol("EDIT", flexku);
            // Async because clearing every mark first asks for confirmation; deleting a selected
            // mark does not ask.
            TambahTombol("\uF34D", "Delete the selected mark — or ALL marks when none is selected", async (s, e) => await Potong(), flexku);
            TambahTombol("\uF19A", "Undo the last mark", (s, e) => Buang(), flexku);

            TambahJudulTombol("TOOLS", flexku);
            // These six must be added in MarkKind order, since Isyarat highlights TombolIsyarat by
            // casting the tool to an index.
            TombolIsyarat.Add(TambahTombol("\uE444", "Select — tap a mark to select it, drag to move it, the bin button deletes it",
                (s, e) => TetapAlatan(MarkKind.Select), flexku));
            TombolIsyarat.Add(TambahTombol("\uE8D8", "Freehand", (s, e) => TetapAlatan(MarkKind.Freehand), flexku));
            TombolIsyarat.Add(TambahTombol("\uF1A3", "Arrow", (s, e) => TetapAlatan(MarkKind.Arrow), flexku));
            TombolIsyarat.Add(TambahTombol("\uEA0A", "Box", (s, e) => TetapAlatan(MarkKind.Box), flexku));
            TombolIsyarat.Add(TambahTombol("\uF2BC", "Lingkaran", (s, e) => TetapAlatan(MarkKind.Ellipse), flexku));
            TombolIsyarat.Add(TambahTombol("\uED64", Bahasa.Translate("Teks — ketuk gambar lalu ketikkan kalimatnya"),
                (s, e) => TetapAlatan(MarkKind.Text), flexku));

            TambahJudulTombol("WARNA", flexku);
            // Each foreach iteration gets its own w in C#, so every swatch's click handler sets
            // the colour of that swatch.
            foreach (Color w in Warna)
            {
                Button z = new Button
                {
                    BackgroundColor = w,
                    WidthRequest = 26,
                    HeightRequest = 26,
                    CornerRadius = 4,
                    Margin = new Thickness(0, 2, 5, 2),
                };
                z.Clicked += (pengirim, e) =>
                {
                    Warnaku = w;
                    Isyarat();
                };
                flexku.Children.Add(z);
                TombolWarnaku.Add(z);
            }

            TambahJudulTombol("TEBAL", flexku);
            foreach (float t in Tebal)
            {
                float tTetap = t;
                Button z = new Button
                {
                    Text = t <= 2f ? "▁" : t <= 4f ? "▃" : "▇",
                    TextColor = Teks,
                    FontSize = 13,
                    BackgroundColor = BgTombol,
                    WidthRequest = 34,
                    Margin = new Thickness(0, 2, 5, 2),
                };
                z.Clicked += (s, e) =>
                {
                    Penduan = tTetap;
                    Isyarat();
                };
                flexku.Children.Add(z);
                TombolPenduan.Add(z);
            }

            TambahJudulTombol("TAMPILAN", flexku);
            // Restores the fitted view; it changes neither the marks nor the tool.
            Button pas = new Button { Text = Bahasa.Translate("Pas"), TextColor = Teks, FontSize = 12, BackgroundColor = BgTombol, Margin = new Thickness(0, 2, 6, 2) };
            ToolTipProperties.SetText(pas, "Fit again — zoom and pan are reset.\nMouse wheel: zoom at the cursor · press the wheel and drag: pan the image");
            pas.Clicked += (s, e) => ResetView();
            flexku.Children.Add(pas);

            Grid padangatas = new Grid { BackgroundColor = BgPanel, Padding = new Thickness(10, 6) };
            padangatas.Children.Add(flexku);

            Grid padangbawah = new Grid { BackgroundColor = Theme.Current.ControlQuiet, Padding = new Thickness(12, 5) };
            padangbawah.Children.Add(pesanGambar);

            // Toolbar, divider, status line; the picture canvas takes the rest.
            Grid lapuruh = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = 1 },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                },
            };
            // Row 3 is Star, so the canvas takes all remaining height; the rectangle it is drawn
            // in becomes the viewport area in CanvasViewport.Draw.
            lapuruh.Add(padangatas, 0, 0);
            lapuruh.Add(new BoxView { HeightRequest = 1, Color = Garis }, 0, 1);
            lapuruh.Add(padangbawah, 0, 2);
            lapuruh.Add(Mainan, 0, 3);

            Content = lapuruh;

            // Must run after all three button lists are filled, because it colours them by index.
            Isyarat();
            // Only subscribes to HandlerChanged here; the pointer handlers attach when the
            // platform view appears.
            AndaPenunjuk();
            TampilPesan();
        }

        #region ---------------------------------------------------------- opening a picture

        /// <summary>Puts a picture on the room and clears the marks from the one it replaces. <paramref name="gambar"/> is null to put the "nothing
        /// open" message back on screen.</summary>
        public void PasangGambar(Microsoft.Maui.Graphics.IImage? gambar, string judul, string namaUsul)
        {
            // Marks are stored in the previous picture's pixels, so they are cleared together with
            // the draft and the selection rather than carried over.
            image = gambar;
            this.judul = judul ?? "";
            ManaSich.Clear();
            Kerja = null;
            Terpilih = null;
            // Zoom and pan return to fit. The new scale is computed only on the next paint,
            // because the viewport size comes from Draw.
            Bingkai.ResetView();
            // A blank suggestion keeps the previous NamaUsul, which starts as "gambar", so the
            // Save prompt always has a base name.
            if (!string.IsNullOrWhiteSpace(namaUsul)) NamaUsul = namaUsul.Trim();
            Segarkan();
            TampilPesan();
        }

        /// <summary>
        /// With no owner page these helpers complete immediately: no message, a false confirmation,
        /// a null answer.
        /// </summary>
        private Task MessageBox(string title, string text)            => Tuan?.DisplayAlert(title, text, "OK") ?? Task.CompletedTask;
        private Task<bool> ConfirmBox(string title, string text, string yes, string no) => Tuan?.DisplayAlert(title, text, yes, no) ?? Task.FromResult(false);
        private Task<string?> AskingBox(string title, string text, string a, string b, string init = "")
            // The eighth argument is the initial value, so the Save prompt opens with the suggested name already in the box.
            => Tuan?.DisplayPromptAsync(title, text, a, b, null, -1, null, init) ?? Task.FromResult((string?)null);

        #endregion -------------------------------------------------- opening a picture

        /// <summary>
        /// Wires wheel zoom, middle-button panning and left-button selecting or drawing onto the
        /// WinUI element. The three flags and two anchor points are locals captured by every
        /// handler, so the handlers share one gesture state for as long as they stay attached.
        /// </summary>
        private void AndaPenunjuk()
        {
            ((Element)Mainan).HandlerChanged += (s, e) =>
            {
                // The wheel, the middle button and pointer capture are read through the WinUI element.
                if (((IElementHandler?)Mainan.Handler)?.PlatformView is not Microsoft.UI.Xaml.UIElement w) return;

                bool lambang = false;      // left button: drawing
                bool seretan = false;      // dragging the selected mark
                bool gerakMata = false;    // middle button: panning
                Microsoft.Maui.Graphics.PointF TitikSeret = default;
                Windows.Foundation.Point titikAwal = default;

                // Each wheel event zooms by a factor of 1.18 in or out around the cursor. Only the
                // sign of MouseWheelDelta is used, so a large delta zooms no further than a small
                // one.
                w.PointerWheelChanged += (pengirim, arg) =>
                {
                    if (image is null) return;
                    var titik = arg.GetCurrentPoint(w);
                    int roda = titik.Properties.MouseWheelDelta;
                    if (roda == 0) return;
                    // Wheel UP zooms in.
                    Bingkai.ZoomAt(roda > 0 ? 1.18f : 1f / 1.18f, (float)titik.Position.X, (float)titik.Position.Y);
                    Segarkan();
                    TampilPesan();
                    arg.Handled = true;
                };

                // The middle button starts panning whatever the tool. The left button picks a mark
                // with Select, asks for a sentence with Text, or otherwise starts a draft mark;
                // every path returns early when no picture is open.
                w.PointerPressed += async (pengirim, arg) =>
                {
                    if (image is null) return;       // nothing to mark without a picture
                    var titik = arg.GetCurrentPoint(w);
                    if (titik.Properties.IsMiddleButtonPressed)
                    {
                        gerakMata = true;
                        titikAwal = titik.Position;
                        // Capture keeps moves and the release coming to this element even after
                        // the cursor leaves it.
                        w.CapturePointer(arg.Pointer);
                        arg.Handled = true;
                        return;
                    }
                    if (!titik.Properties.IsLeftButtonPressed) return;
                    if (TetapAlatter == MarkKind.Select)
                    {
                        Microsoft.Maui.Graphics.PointF? pTitik = Bingkai.ToImagePoint((float)titik.Position.X, (float)titik.Position.Y);
                        if (pTitik is null) return;
                        PointF patut = pTitik.Value;
                        // Turns 8 screen pixels of slack into image pixels: at scale 0.5 the
                        // tolerance is 16, and the 0.05 floor caps it at 160. A miss sets Terpilih
                        // to null, so tapping empty space deselects.
                        Terpilih = Mencari(patut, 8f / MathF.Max(0.05f, Bingkai.Skala));
                        if (Terpilih is not null)
                        {
                            seretan = true;
                            // Drag anchor in image pixels. Each move shifts the mark by the change
                            // since the previous move, then advances the anchor.
                            TitikSeret = patut;
                            w.CapturePointer(arg.Pointer);
                        }
                        Segarkan();
                        TampilPesan();
                        arg.Handled = true;
                        return;
                    }
                    // Unlike Select, drawing needs a point on the picture itself; TryGetImagePoint
                    // returns null outside 0..Width and 0..Height.
                    Microsoft.Maui.Graphics.PointF? titikPeta = Bingkai.TryGetImagePoint((float)titik.Position.X, (float)titik.Position.Y);
                    if (titikPeta is null) return;   // empty margins around the picture
                    w.CapturePointer(arg.Pointer);
                    arg.Handled = true;
                    if (TetapAlatter == MarkKind.Text)
                    {
                        // The mark is created only after the prompt is answered, so it takes the
                        // tool, colour and width current at that moment.
                        string? kalimat = await AskingBox("Text", "The text to place here:", "Place", "Cancel", "");
                        // A cancelled or blank answer adds nothing.
                        if (string.IsNullOrWhiteSpace(kalimat)) return;
                        Mark tulisan = Duplikasi();
                        tulisan.Text = kalimat.Trim();
                        // A text mark holds exactly this one point, the left anchor that
                        // BingkaiRadar and GambarTanda place the text above.
                        tulisan.Points.Add(titikPeta.Value);
                        ManaSich.Add(tulisan);
                        Segarkan();
                        TampilPesan();
                        return;
                    }
                    lambang = true;
                    // The draft is kept outside ManaSich until release, so a stroke still in
                    // progress is never counted or saved.
                    Kerja = Duplikasi();
                    Kerja.Points.Add(titikPeta.Value);
                    Segarkan();
                };
                w.PointerMoved += (pengirim, arg) =>
                {
                    var titik = arg.GetCurrentPoint(w);
                    // titikAwal is advanced on every move, so each event pans by the screen
                    // distance since the previous one, and Hitung then clamps the result.
                    if (gerakMata)
                    {
                        Bingkai.Pan((float)(titik.Position.X - titikAwal.X), (float)(titik.Position.Y - titikAwal.Y));
                        titikAwal = titik.Position;
                        Segarkan();
                        arg.Handled = true;
                        return;
                    }
                    // Uses ToImagePoint rather than TryGetImagePoint, so a selected mark can be
                    // dragged partly or wholly past the picture edge.
                    if (seretan)
                    {
                        Mark? tandaku = Terpilih;
                        if (tandaku is null) return;
                        Microsoft.Maui.Graphics.PointF? petaSeret = Bingkai.ToImagePoint((float)titik.Position.X, (float)titik.Position.Y);
                        if (petaSeret is null) return;
                        Microsoft.Maui.Graphics.PointF patut = petaSeret.Value;
                        float gerakan = patut.X - TitikSeret.X, turun = patut.Y - TitikSeret.Y;
                        TitikSeret = patut;
                        // Every point moves by the same delta, keeping a shape's size and a
                        // freehand stroke's form.
                        for (int g = 0; g < tandaku.Points.Count; g++)
                            tandaku.Points[g] = new PointF(tandaku.Points[g].X + gerakan, tandaku.Points[g].Y + turun);
                        Segarkan();
                        arg.Handled = true;
                        return;
                    }
                    if (!lambang || Kerja is null) return;
                    Microsoft.UI.Input.PointerPoint titikWin = arg.GetCurrentPoint(w);
                    Microsoft.Maui.Graphics.PointF? titikPeta = Bingkai.TryGetImagePoint((float)titikWin.Position.X, (float)titikWin.Position.Y);
                    if (titikPeta is null) return;   // dragging past the picture edge keeps the last point inside it
                    Microsoft.Maui.Graphics.PointF titikBaru = titikPeta.Value;
                    // Freehand keeps every in-bounds move: a press at (10,10) followed by moves to
                    // (12,11) and (15,13) stores three points.
                    if (Kerja.Kind == MarkKind.Freehand)
                    {
                        Kerja.Points.Add(titikBaru);
                    }
                    else
                    {
                        // Arrow/Box/Ellipse hold ONLY their two endpoints; a drag REPLACES the second one so the shape follows the cursor.
                        if (Kerja.Points.Count < 2) Kerja.Points.Add(titikBaru); else Kerja.Points[1] = titikBaru;
                    }
                    Segarkan();
                    arg.Handled = true;
                };
                // Ends whichever gesture is active, on release or on loss of capture. The flags
                // are cleared before the capture is released, so a second call through the other
                // event returns at the first check. Only a drawing gesture commits, and a draft
                // with fewer than two points, such as a click without a move, is discarded.
                void JauhAkhirnya(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs ararg)
                {
                    if (!lambang && !seretan && !gerakMata) return;
                    bool tandaan = lambang;
                    lambang = seretan = gerakMata = false;
                    w.ReleasePointerCapture(ararg.Pointer);
                    if (tandaan)
                    {
                        Mark? mark = Kerja;
                        if (mark is not null && mark.Points.Count >= 2) ManaSich.Add(mark);
                        Kerja = null;
                    }
                    Segarkan();
                    TampilPesan();
                    ararg.Handled = true;
                }
                w.PointerReleased += JauhAkhirnya;
                w.PointerCaptureLost += JauhAkhirnya;
            };
        }

        #region ------------------------------------------------------------------ toolbar mechanics

        /// <summary>
        /// Adds a small non-clickable section caption into the toolbar flow.
        /// </summary>
        private static void TambahJudulTombol(string teks, FlexLayout flex)
        {
            flex.Children.Add(new Label
            {
                Text = teks,
                TextColor = TeksRedup,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 1,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(4, 2, 6, 2),
            });
        }

        /// <summary>
        /// Makes an icon-font glyph button with a tooltip and click handler, appends it to the flow
        /// and returns it so the tool buttons can be kept for highlighting.
        /// </summary>
        private static Button TambahTombol(string glyph, string tip, EventHandler handler, FlexLayout flex)
        {
            Button tombol = new Button
            {
                ImageSource = new FontImageSource { FontFamily = "FluentUI", Glyph = glyph, Size = 20, Color = Teks },
                BackgroundColor = BgTombol,
                Margin = new Thickness(0, 2, 6, 2),
            };
            ToolTipProperties.SetText(tombol, tip);
            tombol.Clicked += handler;
            flex.Children.Add(tombol);
            return tombol;
        }

        /// <summary>
        /// A new Mark carrying the current tool, colour and width; the caller fills in points and
        /// text.
        /// </summary>
        private Mark Duplikasi() => new Mark { Kind = TetapAlatter, Color = Warnaku, Width = Penduan };

        /// <summary>
        /// Switching tools leaves any selection in place.
        /// </summary>
        private void TetapAlatan(MarkKind a)
        {
            TetapAlatter = a;
            Isyarat();
        }

        /// <summary>Fits the whole picture inside the room -- zoom AND pan.</summary>
        private void ResetView()
        {
            Bingkai.ResetView();
            Segarkan();
            TampilPesan();
        }

        private void Buang()
        {
            // Undo removes exactly the mark that was drawn last -- nothing under it, nothing before it.
            if (ManaSich.Count == 0) return;
            // If the removed mark is the selected one, the selection is dropped so the status line
            // stops counting it.
            if (ManaSich.Count > 0 && ManaSich[ManaSich.Count - 1] == Terpilih) Terpilih = null;
            ManaSich.RemoveAt(ManaSich.Count - 1);
            Segarkan();
            TampilPesan();
        }

        /// <summary>
        /// With a selection, removes just that mark without asking. With none, asks before clearing
        /// the whole list, and with no marks it does nothing.
        /// </summary>
        private async Task Potong()
        {
            Mark? pilihan = Terpilih;
            if (pilihan is not null)
            {
                ManaSich.Remove(pilihan);
                Terpilih = null;
                Segarkan();
                TampilPesan();
                return;
            }
            if (ManaSich.Count == 0) return;
            if (await ConfirmBox("Delete every mark", $"{ManaSich.Count} mark(s) will be removed. The original image is untouched.", "Delete", "Cancel"))
            {
                ManaSich.Clear();
                Segarkan();
                TampilPesan();
            }
        }

        /// <summary>The mark whose box contains <paramref name="titik"/> (image pixels); of several, the smallest. The tolerance is scaled by
        /// the current zoom by the CALLER.</summary>
        private Mark? Mencari(Microsoft.Maui.Graphics.PointF titik, float tolerans)
        {
            // Each box is grown by the tolerance on every side before the test. For example, a 100
            // × 50 box with tolerance 16 becomes 132 × 82. Because the area comparison is <=, a
            // tie goes to the later mark, the one drawn on top.
            Mark? pilihan = null;
            float TerkecilD = float.MaxValue;
            foreach (Mark t in ManaSich)
            {
                Microsoft.Maui.Graphics.RectF bingkai = BingkaiRadar(t);
                Microsoft.Maui.Graphics.RectF d = new Microsoft.Maui.Graphics.RectF(bingkai.Left - tolerans, bingkai.Top - tolerans, bingkai.Width + tolerans * 2f, bingkai.Height + tolerans * 2f);
                if (!d.Contains(titik)) continue;
                float kuas = d.Width * d.Height;
                if (kuas <= TerkecilD)
                {
                    TerkecilD = kuas;
                    pilihan = t;
                }
            }
            return pilihan;
        }

        /// <summary>
        /// Axis-aligned bounds of a mark's points in image pixels, widened for text. Width and
        /// height are at least 1, so a single point or a perfectly horizontal line still has an
        /// area to hit.
        /// </summary>
        private static Microsoft.Maui.Graphics.RectF BingkaiRadar(Mark t)
        {
            if (t.Points.Count == 0) return new Microsoft.Maui.Graphics.RectF(0, 0, 0, 0);
            float kiri = t.Points[0].X, atas = t.Points[0].Y, kanan = kiri, bawah = atas;
            foreach (Microsoft.Maui.Graphics.PointF p in t.Points)
            {
                kiri = MathF.Min(kiri, p.X);
                atas = MathF.Min(atas, p.Y);
                kanan = MathF.Max(kanan, p.X);
                bawah = MathF.Max(bawah, p.Y);
            }
            if (t.Kind == MarkKind.Text)
            {
                // A text mark holds a single point; its box is estimated from the drawn font size and the text length.
                float size = MathF.Max(9f, t.Width * 4.5f);
                // Example: Width 4 gives size 18, so the text "Hi" is estimated at 2 × 18 × 0.55 =
                // 19.8 pixels wide and its box spans from 18 above the anchor down to it.
                kanan = kiri + MathF.Max(1f, t.Text.Length) * size * 0.55f;
                atas -= size;
            }
            return new Microsoft.Maui.Graphics.RectF(kiri, atas, MathF.Max(1f, kanan - kiri), MathF.Max(1f, bawah - atas));
        }

        #endregion ----------------------------------------------------------- toolbar mechanics

        /// <summary>Highlights the current tool, colour and size buttons.</summary>
        private void Isyarat()
        {
            // Example: with TetapAlatter on Arrow, (int) gives 2 and only the third tool button
            // takes the selected colour.
            for (int i = 0; i < TombolIsyarat.Count; i++) TombolIsyarat[i].BackgroundColor = (int)TetapAlatter == i ? BgNyala : BgTombol;
            for (int i = 0; i < TombolWarnaku.Count; i++)
            {
                bool terpilih = Warna[i] == Warnaku;
                TombolWarnaku[i].BorderColor = terpilih ? Colors.White : Colors.Transparent;
                TombolWarnaku[i].BorderWidth = terpilih ? 2 : 0;
            }
            // With Penduan 4, only the middle width button is highlighted.
            for (int i = 0; i < TombolPenduan.Count; i++) TombolPenduan[i].BackgroundColor = MathF.Abs(Tebal[i] - Penduan) < 0.01f ? BgNyala : BgTombol;
        }

        /// <summary>
        /// Copies the live state into CanvasViewport and requests a repaint. The drawable reads
        /// only what is copied in here, so every change to picture, marks, draft or selection must
        /// be followed by this call.
        /// </summary>
        private void Segarkan()
        {
            Bingkai.Image = image;
            Bingkai.Marks = ManaSich;
            Bingkai.draftMark = Kerja;
            Bingkai.selectedMark = Terpilih;
            Mainan.Invalidate();
        }

        // The status line: a warning caption or "no image" while empty, otherwise caption, size, zoom and mark count.
        private void TampilPesan()
        {
            if (image is null)
            {
                // While no picture is open, only a caption starting with ⚠ is shown, in the
                // warning colour; any other caption gives way to the fixed message.
                bool peringatan = judul.StartsWith("⚠", StringComparison.Ordinal);
                pesanGambar.Text = peringatan ? judul : "No image yet.";
                pesanGambar.TextColor = peringatan ? Kuning : TeksRedup;
                return;
            }
            StringBuilder pesan = new StringBuilder();
            pesan.Append(judul.Length > 0 ? judul : "(unnamed)");
            pesan.Append("   ·   ").Append((int)image.Width).Append(" × ").Append((int)image.Height).Append(" px");
            // Shows the effective scale, fit times Zoom: a 1600-pixel-wide picture fitted into 800
            // pixels reads 50% before any wheel zoom.
            pesan.Append("   ·   ").Append((int)MathF.Round(Bingkai.Skala * 100f)).Append('%');
            pesan.Append("   ·   ").Append(ManaSich.Count).Append(" marks");
            if (Terpilih is not null) pesan.Append(" (1 selected)");
            pesanGambar.Text = pesan.ToString();
            pesanGambar.TextColor = Teks;
        }

        // Documents\Valrorio\Image-capture, or the app's own data folder when that cannot be made.
        private static string FolderSimpan()
        {
            // An empty result from GetFolderPath, or any exception while creating the folder,
            // falls through to the app's data folder.
            try
            {
                string dokumen = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (dokumen.Length > 0)
                {
                    string folder = Path.Combine(dokumen, "Valrorio", "Image-capture");
                    // Also succeeds when the folder already exists, so the path is returned either
                    // way.
                    Directory.CreateDirectory(folder);
                    return folder;
                }
            }
            catch
            {
            }
            return FileSystem.AppDataDirectory;
        }

        /// <summary>
        /// Asks for a file name in the chosen folder, forces a .png ending and confirms before
        /// overwriting. It then renders the picture and marks at the picture's rounded pixel size
        /// through ExportDrawable and hands the result to Potret.SimpanPngAsync. Any exception on
        /// the way is shown as its type name and message rather than thrown.
        /// </summary>
        private async Task SimpanComoAsync()
        {
            if (image is null)
            {
                await MessageBox("No image yet", "This editor takes its image from Board View. Close this window, open the board, then press Image Editor again.");
                return;
            }
            try
            {
                string folder = FolderSimpan();
                string usul = NamaUsul;
                // The prompt opens with NamaUsul plus _edit.png, for example gambar_edit.png.
                string? nama = await AskingBox("Save as", "Saved in:\n" + folder, "Save", "Cancel", usul + "_edit.png");
                if (string.IsNullOrWhiteSpace(nama)) return;
                nama = nama.Trim();
                // The check ignores case, so shot.PNG is kept as it is and shot becomes shot.png.
                if (!nama.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) nama += ".png";
                string jalur = Path.Combine(folder, nama);
                if (File.Exists(jalur) && !await ConfirmBox("File already exists", nama + " is already in that folder.", "Overwrite", "Cancel")) return;
                // Rounded and held to at least 1, so a picture 1919.6 wide exports 1920 pixels
                // wide.
                int lebar = Math.Max(1, (int)Math.Round((double)image.Width));
                int tinggi = Math.Max(1, (int)Math.Round((double)image.Height));
                // Marks is the same list as ManaSich and is painted at scale 1 with no offset, so
                // the stored image-pixel coordinates land unchanged in the output.
                ExportDrawable lukisan = new ExportDrawable { Image = image, Marks = ManaSich, Width = lebar, Height = tinggi };
                await Potret.SimpanPngAsync(lukisan, lebar, tinggi, jalur);
                await MessageBox("Saved", nama + "\n\nSaved in:\n" + folder);
            }
            catch (Exception ex)
            {
                await MessageBox("Could not save", ex.GetType().Name + ": " + ex.Message);
            }
        }

        #region Paint

        /// <summary>
        /// Draws a dashed white outline 4 screen pixels outside the mark's bounds, mapped from
        /// image pixels with the view scale and origin. The dash pattern is reset afterwards so
        /// later strokes are solid.
        /// </summary>
        private static void GambarPilihan(ICanvas canvas, Mark mark, float skala, float offsetX, float offsetY)
        {
            RectF kotak = BingkaiRadar(mark);
            float x = offsetX + kotak.Left * skala;
            float y = offsetY + kotak.Top * skala;
            float lebar = kotak.Width * skala;
            float tinggi = kotak.Height * skala;
            canvas.StrokeColor = Colors.White;
            canvas.StrokeSize = 1f;
            canvas.StrokeDashPattern = new float[] { 4f, 3f };
            canvas.DrawRectangle(x - 4f, y - 4f, lebar + 8f, tinggi + 8f);
            canvas.StrokeDashPattern = null;
        }

        /// <summary>
        /// Paints marks in list order for both the screen and the export. Each point goes through
        /// offset + point × skala, and a kind without enough points for its shape is skipped.
        /// </summary>
        private static void GambarTanda(ICanvas canvas, List<Mark> marks, float skala, float offsetX, float offsetY)
        {
            foreach (Mark m in marks)
            {
                // Maps point n of the current mark from image pixels to canvas coordinates.
                PointF Ke(int n) => new PointF(offsetX + m.Points[n].X * skala, offsetY + m.Points[n].Y * skala);

                if (m.Points.Count == 0) continue;
                canvas.StrokeColor = m.Color;
                canvas.FillColor = m.Color;
                canvas.FontColor = m.Color;
                // Stroke width scales with the view but is at least 1: width 4 gives 1 at scale
                // 0.25, and would give 0.4 at 0.1, which is raised to 1.
                float tebal = MathF.Max(1f, m.Width * skala);
                canvas.StrokeSize = tebal;
                canvas.StrokeLineCap = LineCap.Round;
                canvas.StrokeLineJoin = LineJoin.Round;
                switch (m.Kind)
                {
                    case MarkKind.Freehand:
                    {
                        if (m.Points.Count < 2) break;
                        PathF jalur = new PathF();
                        PointF mula = Ke(0);
                        jalur.MoveTo(mula.X, mula.Y);
                        for (int i = 1; i < m.Points.Count; i++)
                        {
                            PointF p = Ke(i);
                            jalur.LineTo(p.X, p.Y);
                        }
                        canvas.DrawPath(jalur);
                        break;
                    }
                    case MarkKind.Box:
                    {
                        if (m.Points.Count < 2) break;
                        PointF awal = Ke(0);
                        PointF akhir = Ke(1);
                        // Min and Abs put the two corners in order, so dragging up-left draws the
                        // same box as dragging down-right.
                        canvas.DrawRectangle(MathF.Min(awal.X, akhir.X), MathF.Min(awal.Y, akhir.Y), MathF.Abs(akhir.X - awal.X), MathF.Abs(akhir.Y - awal.Y));
                        break;
                    }
                    case MarkKind.Ellipse:
                    {
                        if (m.Points.Count < 2) break;
                        PointF awal = Ke(0);
                        PointF akhir = Ke(1);
                        canvas.DrawEllipse(MathF.Min(awal.X, akhir.X), MathF.Min(awal.Y, akhir.Y), MathF.Abs(akhir.X - awal.X), MathF.Abs(akhir.Y - awal.Y));
                        break;
                    }
                    case MarkKind.Arrow:
                    {
                        if (m.Points.Count < 2) break;
                        PointF awal = Ke(0);
                        PointF akhir = Ke(1);
                        canvas.DrawLine(awal.X, awal.Y, akhir.X, akhir.Y);
                        float dx = akhir.X - awal.X;
                        float dy = akhir.Y - awal.Y;
                        float panjang = MathF.Sqrt(dx * dx + dy * dy);
                        // An arrow shorter than one pixel gets its line but no head, which also
                        // keeps the unit-vector division away from a near-zero length.
                        if (panjang < 1f) break;
                        // Head length is 3.2 times the scaled stroke, at least 8 pixels.
                        float kepala = MathF.Max(8f, tebal * 3.2f);
                        float ux = dx / panjang;
                        float uy = dy / panjang;
                        PathF ujung = new PathF();
                        ujung.MoveTo(akhir.X, akhir.Y);
                        // The two back corners sit one head length behind the tip, half a head
                        // length to either side. For a horizontal arrow ending at (100,0) with
                        // head 12.8, they are (87.2, 6.4) and (87.2, −6.4).
                        ujung.LineTo(akhir.X - ux * kepala - uy * kepala * 0.5f, akhir.Y - uy * kepala + ux * kepala * 0.5f);
                        ujung.LineTo(akhir.X - ux * kepala + uy * kepala * 0.5f, akhir.Y - uy * kepala - ux * kepala * 0.5f);
                        ujung.Close();
                        canvas.FillPath(ujung);
                        break;
                    }
                    case MarkKind.Text:
                    {
                        if (m.Text.Length == 0) break;
                        PointF titik = Ke(0);
                        // Scales with zoom but never drops below 9 canvas pixels, so at low zoom
                        // the text can look larger relative to the picture than in the saved PNG.
                        float ukuran = MathF.Max(9f, m.Width * 4.5f * skala);
                        canvas.FontSize = ukuran;
                        canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
                        // The layout box starts one font size above the anchor and is 1.6 font
                        // sizes tall, with the text centred vertically in it; the 4000-pixel width
                        // gives a single line ample room.
                        canvas.DrawString(m.Text, titik.X, titik.Y - ukuran, 4000f, ukuran * 1.6f,
                            Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Center, TextFlow.OverflowBounds, 0f);
                        // Sets the font back to the default after each text mark.
                        canvas.Font = Microsoft.Maui.Graphics.Font.Default;
                        break;
                    }
                }
            }
        }

        // Draws the picture and the marks at the picture's own size, for saving.
        private sealed class ExportDrawable : IDrawable
        {
            public Microsoft.Maui.Graphics.IImage? Image;
            public List<Mark>? Marks;
            public int Width;
            public int Height;

            /// <summary>
            /// Draws nothing without a picture; otherwise it stretches the picture to Width ×
            /// Height, which the caller sets to the picture's own rounded size.
            /// </summary>
            public void Draw(ICanvas canvas, RectF dirtyRect)
            {
                if (Image is null) return;
                canvas.Antialias = true;
                canvas.DrawImage(Image, 0f, 0f, Width, Height);
                List<Mark>? marks = Marks;
                if (marks is not null) GambarTanda(canvas, marks, 1f, 0f, 0f);
            }
        }

        // The on-screen canvas: fits the picture, applies zoom and pan, and maps screen points to image pixels.
        private sealed class CanvasViewport : IDrawable
        {
            public Microsoft.Maui.Graphics.IImage? Image;
            public List<Mark>? Marks;
            public Mark? draftMark;
            public Mark? selectedMark;

            private const float ZoomMin = 0.2f;
            private const float ZoomMax = 16f;
            private const float Tepi = 48f;    // how much of the picture must stay on screen when panning

            /// <summary>
            /// asalX and asalY are the screen position of the picture's top-left corner; geserX and
            /// geserY are the pan offset from the centred position. bidang is the rectangle of the
            /// last paint, and skala is screen pixels per image pixel, 0 when nothing can be shown.
            /// </summary>
            private float asalX;
            private float asalY;
            private float geserX;
            private float geserY;
            private RectF bidang;
            private float skala = 1f;

            /// <summary>
            /// User zoom applied on top of the fit scale, kept within 0.2 to 16 by ZoomAt.
            /// </summary>
            public float Zoom { get; private set; } = 1f;

            /// <summary>
            /// Effective scale used for hit tolerance and the status line's percentage.
            /// </summary>
            public float Skala => skala;

            /// <summary>
            /// Resets user zoom and pan. If no paint has happened yet, Hitung leaves skala at 0
            /// until the next Draw.
            /// </summary>
            public void ResetView()
            {
                Zoom = 1f;
                geserX = geserY = 0f;
                Hitung();
            }

            /// <summary>
            /// The offset is accumulated and then clamped by Hitung, so panning past a limit stores
            /// no overshoot.
            /// </summary>
            public void Pan(float dx, float dy)
            {
                geserX += dx;
                geserY += dy;
                Hitung();
            }

            /// <summary>
            /// Keeps the image pixel under (x, y) in place while zooming. Example: with asalX 200,
            /// skala 0.5 and the cursor at x 400, the image x is 400. Zooming by 1.18 makes skala
            /// 0.59, and the pan is shifted until asalX + 400 × 0.59 = 400, putting asalX at 164.
            /// The second Hitung re-applies the pan clamp, which can move the point near the
            /// limits.
            /// </summary>
            public void ZoomAt(float faktor, float x, float y)
            {
                if (Image is null || skala <= 0f) return;
                float ix = (x - asalX) / skala;
                float iy = (y - asalY) / skala;
                float baru = Math.Clamp(Zoom * faktor, ZoomMin, ZoomMax);
                // At a zoom limit the factor has no effect, so nothing is recomputed.
                if (MathF.Abs(baru - Zoom) < 0.0001f) return;
                Zoom = baru;
                Hitung();
                // Keep the image point under the cursor where it was.
                geserX += x - (asalX + ix * skala);
                geserY += y - (asalY + iy * skala);
                Hitung();
            }

            /// <summary>
            /// The fit scale is the smaller of the width and height ratios, capped at 1 so a small
            /// picture starts at actual size. The picture is centred, then offset by a pan clamped
            /// so at least Tepi pixels of it stay inside on each axis. Example: a 400 × 300 picture
            /// in an 800 × 600 area fits at 1, sits at left 200, and geserX is held to ±552.
            /// </summary>
            private void Hitung()
            {
                // An area under 8 pixels on a side sets skala to 0, which disables point
                // conversion and zoom.
                if (Image is null || bidang.Width < 8f || bidang.Height < 8f)
                {
                    skala = 0f;
                    return;
                }
                float pas = MathF.Min(bidang.Width / Image.Width, bidang.Height / Image.Height);
                pas = MathF.Min(pas, 1f);
                skala = pas * Zoom;
                float lebar = Image.Width * skala;
                float tinggi = Image.Height * skala;
                float kiri = bidang.Left + (bidang.Width - lebar) / 2f;
                float atas = bidang.Top + (bidang.Height - tinggi) / 2f;
                float minX = bidang.Left + Tepi - (kiri + lebar);
                float maxX = bidang.Right - Tepi - kiri;
                float minY = bidang.Top + Tepi - (atas + tinggi);
                float maxY = bidang.Bottom - Tepi - atas;
                // When the area is too small for the Tepi rule to give a valid range, the limits
                // cross and the pan on that axis is left as it is.
                if (minX <= maxX) geserX = Math.Clamp(geserX, minX, maxX);
                if (minY <= maxY) geserY = Math.Clamp(geserY, minY, maxY);
                asalX = kiri + geserX;
                asalY = atas + geserY;
            }

            /// <summary>
            /// Like ToImagePoint, but returns null outside the picture; the edges count as inside,
            /// so x equal to Width is accepted.
            /// </summary>
            public PointF? TryGetImagePoint(float x, float y)
            {
                if (Image is null) return null;
                PointF? titik = ToImagePoint(x, y);
                if (titik is null) return null;
                PointF p = titik.Value;
                if (p.X < 0f || p.Y < 0f || p.X > Image.Width || p.Y > Image.Height) return null;
                return p;
            }

            /// <summary>
            /// Inverse of the draw transform: image = (screen − origin) / skala. There is no bounds
            /// check, so the result can be negative or past the picture.
            /// </summary>
            public PointF? ToImagePoint(float x, float y)
            {
                if (Image is null || skala <= 0f) return null;
                return new PointF((x - asalX) / skala, (y - asalY) / skala);
            }

            /// <summary>
            /// Clears the area, then takes the draw rectangle as the viewport, so zoom, pan and hit
            /// tests use the size of the last paint. Committed marks, then the draft, then the
            /// selection outline are painted in that order, each above the one before.
            /// </summary>
            public void Draw(ICanvas canvas, RectF dirtyRect)
            {
                canvas.FillColor = BgGelap;
                canvas.FillRectangle(dirtyRect);
                if (Image is null || dirtyRect.Width < 8f || dirtyRect.Height < 8f) return;
                bidang = dirtyRect;
                Hitung();
                if (skala <= 0f) return;
                float lebar = Image.Width * skala;
                float tinggi = Image.Height * skala;
                canvas.Antialias = true;
                canvas.DrawImage(Image, asalX, asalY, lebar, tinggi);
                List<Mark>? marks = Marks;
                if (marks is not null) GambarTanda(canvas, marks, skala, asalX, asalY);
                Mark? draf = draftMark;
                // Wrapped in a one-item list so GambarTanda can paint the draft the same way as
                // committed marks.
                if (draf is not null) GambarTanda(canvas, new List<Mark> { draf }, skala, asalX, asalY);
                Mark? pilihan = selectedMark;
                if (pilihan is not null)
                {
                    List<Mark>? semua = Marks;
                    // The outline is drawn only while the selected mark is still in the list, so a
                    // mark removed elsewhere leaves no stale frame.
                    if (semua is not null && semua.Contains(pilihan)) GambarPilihan(canvas, pilihan, skala, asalX, asalY);
                }
            }
        }

        #endregion
    }
}
