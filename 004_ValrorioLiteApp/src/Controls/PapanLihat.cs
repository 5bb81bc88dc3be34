/*
 * Hosts a reusable circuit-board viewer: a GraphicsView draws through a BoardDrawable, and pan,
 * pinch, mouse-wheel zoom and middle-button orbit write that drawable's offset, scale and 3D
 * angles. Callers load a board with Pasang, then highlight nets with Sorot or one part with
 * SorotKomponen. Both highlights frame their pads through Arahkan, which waits until the canvas
 * has a size and is replayed from the SizeChanged handler. Net highlighting looks up each net's
 * source pin from PMIC and port data and spreads to nets reached through series parts. The tool
 * buttons only raise events; the caller fills the floating sheet with PasangAlat and hides it with
 * LepasAlat, while a dispatcher timer advances the flow phase only when flow can be shown and the
 * view is neither paused nor closed.
 */
#nullable disable

using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using JalurSeri = Valrorio.Lite.App.BoardViewer.JalurSeri;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Papan sirkuit yang bisa DIPAKAI BERSAMA — Board Viewer / IC Info / Hasil Diagnosis.
///
/// Pan (geser) + zoom (cubit/roda mouse) + putar 3D dengan roda mouse ditekan.
/// </summary>
public sealed class PapanLihat : ContentView
{
    static readonly Color WarnaLatar = Color.FromArgb("#F7F8FA");

    /// <summary>
    /// Each 120-unit wheel notch multiplies the scale by this factor: +120 gives ×1.3924, −120
    /// divides by it (about ×0.718), and +240 gives 1.3924² ≈ 1.94.
    /// </summary>
    const double ZoomPerTakik = 1.3924;
    /// <summary>
    /// Upper clamp used by ZoomDi; Arahkan applies its own tighter cap of 800.
    /// </summary>
    const float SkalaMaks = 3200f;
    /// <summary>
    /// Passed to JalurSeri.Lanjutan as the component filter when Sorot spreads from a net to its
    /// neighbours.
    /// </summary>
    const string FilterSeri = "resistor,induktor";
    /// <summary>
    /// Sorot skips any neighbour net reported deeper than this many series hops.
    /// </summary>
    const int MaksDalamSeri = 2;
    /// <summary>
    /// Cap on extra nets across all requested nets in one Sorot call, not per net.
    /// </summary>
    const int MaksNetTambahan = 48;
    /// <summary>
    /// GambarNama draws nothing below this scale. Diode labels also need a scale within
    /// SkalaDiodaMin..SkalaDiodaMaks, so at 100 both kinds show, while at 60 or 200 only names
    /// show.
    /// </summary>
    const float SkalaNamaMin = 50f;
    const float SkalaDiodaMin = 80f;
    const float SkalaDiodaMaks = 150f;
    /// <summary>
    /// When more components than this are on screen, no names are drawn at all rather than a
    /// partial set; MaksLabelDioda works the same way for diode labels.
    /// </summary>
    const int MaksLabelNama = 150;
    const int MaksLabelDioda = 250;
    /// <summary>
    /// Degrees; UbahProyeksi converts them to radians when switching into 3D.
    /// </summary>
    const double YawAwal = -35;
    const double PitchAwal = 38;
    /// <summary>
    /// Each tick advances the phase by 33/400 = 0.0825, so one full flow cycle takes about 12
    /// ticks, roughly 400 ms.
    /// </summary>
    const int IntervalAliranMs = 33;
    const double PeriodeAliranMs = 400;

    readonly GraphicsView kanvas = new();
    readonly BoardDrawable gambar = new();
    readonly Label labelKosong = new();

    /// <summary>
    /// Null means no board, and every gesture, zoom, highlight and flow method returns early in
    /// that case.
    /// </summary>
    BoardData? dataPapan;
    /// <summary>
    /// Case-insensitive name lookup that Pasang rebuilds for every board; Sorot resolves names only
    /// through it.
    /// </summary>
    Dictionary<string, NetInfo> netPerNama = new(StringComparer.OrdinalIgnoreCase);
    bool sudahDiarahkan;   // sudah dapat patokan awal (viewport > 0)
    /// <summary>
    /// Pasang sets this when a board arrives, and TandaiTurun clears it once the canvas has a size.
    /// </summary>
    bool belumDiturunkan;   // belum diturunkan — boleh tunggu viewport
    bool jeda;   // kanvas tak tampak — diam
    bool tertutup;   // halaman tak di kanvas — diam
    Grid akar;
    /// <summary>
    /// Pads that Arahkan could not frame yet because the canvas had no size; OnUkuranBerubah
    /// replays them with pakaiTertunda.
    /// </summary>
    List<Pad> sorotTertunda;
    float pakaiTertunda = 0.8f;

    /// <summary>
    /// Static, so the flow toggle is one value shared by every PapanLihat instance.
    /// </summary>
    static bool aliranAktif;
    IDispatcherTimer timerAliran;
    BerkasPmic.BoardDocument pmic;
    bool seretTerpasang;
    /// <summary>
    /// Holds the platform view that already has wheel and orbit handlers, so a repeated
    /// HandlerChanged for the same view does not attach them twice.
    /// </summary>
    object rodaTerpasang;

    /// <summary>Kanvas diam selagi tak tampak.</summary>
    public bool Jeda
    {
        get => jeda;
        set
        {
            jeda = value;
            // The flow state is re-evaluated on every change, so the timer stops as soon as the
            // canvas is hidden and restarts when it is shown again.
            PerbaruiAliran();
        }
    }

    /// <summary>Halaman tak di layar — animasi berhenti.</summary>
    public bool Tertutup
    {
        get => tertutup;
        set
        {
            tertutup = value;
            PerbaruiAliran();
        }
    }

    /// <summary>Data PMIC yang dipakai untuk mencari kaki sumber.</summary>
    public BerkasPmic.BoardDocument Pmic
    {
        get => pmic;
        set => pmic = value;
    }

    #region Alat bersama — tampil di ketiga viewer

    readonly Button tombolDioda = new();   // DIODE
    readonly Button tombolVolt = new();   // VOLTMETER
    readonly Button tombol3D = new();   // 2D / 3D VIEW
    readonly Button tombolAliran = new();   // FLOW — animasi aliran

    /// <summary>
    /// The constructor hands this to the drawable as MintaGambarUlang so the drawable can request
    /// its own redraws.
    /// </summary>
    void GambarUlang() => kanvas.Invalidate();

    /// <summary>
    /// Tombol alat diantar ke pemakai — viewer tidak tahu buka-bukuan alat.
    /// </summary>
    public event Action<bool> MintaAlat;

    /// <summary>
    /// Minta alat ditutup. Yang menutupnya adalah pemakai.
    /// </summary>
    public event Action TutupAlatDiminta;

    View BuatDeretAlat()
    {
        GayaTombol(tombolDioda, Bahasa.Inggris ? "DIODE" : "DIODA");
        GayaTombol(tombolVolt, "VOLTMETER");
        GayaTombol(tombol3D, "2D VIEW");
        GayaTombol(tombolAliran, Bahasa.Inggris ? "FLOW" : "ANIMASI");
        // The viewer never opens a tool itself: true asks the host for the diode tool and false
        // for the voltmeter; the host then calls PasangAlat and WarnaiAlat.
        tombolDioda.Clicked += (_, _) => MintaAlat?.Invoke(true);
        tombolVolt.Clicked += (_, _) => MintaAlat?.Invoke(false);
        // Flips the current projection: UbahProyeksi(true) enters the tilted 3D view and false
        // returns to flat.
        tombol3D.Clicked += (_, _) => UbahProyeksi(!gambar.Proyeksi3DAktif);
        tombolAliran.Clicked += (_, _) =>
        {
            // Flips the shared static flag, then recolours this button and starts or stops this
            // viewer's timer.
            aliranAktif = !aliranAktif;
            WarnaiAliran();
            PerbaruiAliran();
        };
        ToolTipProperties.SetText(tombolAliran, Bahasa.Inggris
            ? "Flow animation on the lit net, from the source pin to the loads. Nets whose source is unknown stay still."
            : "Animasi aliran di net yang menyala, dari kaki sumber ke beban. Net yang sumbernya tidak diketahui tetap diam.");
        ToolTipProperties.SetText(tombol3D, Bahasa.Translate("Tukar tampilan 2D / 3D. Untuk memutar bebas di 3D: TEKAN RODA MOUSE lalu seret — porosnya di kursor."));

        var deret = new HorizontalStackLayout
        {
            Spacing = 4,
            Margin = new Thickness(0, 8, 8, 0),
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Children = { tombol3D, tombolAliran, tombolDioda, tombolVolt },
        };
        // Colours are applied once the buttons exist, so they start in the off state and the 3D
        // button text matches the drawable's current projection.
        WarnaiAlat(false, false);
        Warnai3D();
        WarnaiAliran();
        return deret;
    }

    /// <summary>
    /// Shared look for the four tool buttons; their colours are set separately by the Warnai
    /// methods.
    /// </summary>
    static void GayaTombol(Button bt, string teks)
    {
        bt.Text = teks;
        bt.FontSize = 11;
        bt.FontAttributes = FontAttributes.Bold;
        bt.CharacterSpacing = 0.5;
        bt.HeightRequest = 28;
        bt.Padding = new Thickness(12, 0);
        bt.CornerRadius = 4;
        bt.BorderWidth = 1;
        bt.BorderColor = Theme.Current.SurfaceStroke;
    }

    /// <summary>Alat yang sedang terbuka — menyalakan tombol halaman yang punya alat itu.</summary>
    public void WarnaiAlat(bool dioda, bool volt)
    {
        // The host passes the full state every time, so any tool not flagged here turns off.
        tombolDioda.BackgroundColor = dioda ? Theme.Current.AccentSurface : Theme.Current.Control;
        tombolDioda.TextColor = dioda ? Theme.Current.Accent : Theme.Current.TextPrimary;
        tombolVolt.BackgroundColor = volt ? Theme.Current.AccentSurface : Theme.Current.Control;
        tombolVolt.TextColor = volt ? Theme.Current.Accent : Theme.Current.TextPrimary;
    }

    void WarnaiAliran()
    {
        tombolAliran.BackgroundColor = aliranAktif ? Theme.Current.AccentSurface : Theme.Current.Control;
        tombolAliran.TextColor = aliranAktif ? Theme.Current.Accent : Theme.Current.TextPrimary;
    }

    /// <summary>Nyalakan atau hentikan animasi aliran sesuai keadaan.</summary>
    void PerbaruiAliran()
    {
        // Flow shows only with the toggle on, a board loaded and the drawable reporting AdaAliran;
        // AliranNyala follows this result even while the view is paused.
        var nyala = aliranAktif && dataPapan != null && gambar.AdaAliran;
        gambar.AliranNyala = nyala;
        // When flow is off, paused or closed, the phase is reset to 0 so the next start begins a
        // fresh cycle, and the canvas is redrawn with that phase.
        if (!nyala || jeda || tertutup)
        {
            Berhenti();
            gambar.FaseAliran = 0;
            kanvas.Invalidate();
            return;
        }

        // The timer is created once per instance and reused; later calls only start it again if it
        // has stopped.
        if (timerAliran == null)
        {
            timerAliran = Dispatcher.CreateTimer();
            timerAliran.Interval = TimeSpan.FromMilliseconds(IntervalAliranMs);
            timerAliran.Tick += OnDetakAliran;
        }
        if (!timerAliran.IsRunning) timerAliran.Start();
    }

    /// <summary>
    /// Also runs on Unloaded. It leaves the phase untouched, so PerbaruiAliran on Loaded resumes
    /// from the same point.
    /// </summary>
    public void Berhenti()
    {
        if (timerAliran != null && timerAliran.IsRunning) timerAliran.Stop();
    }

    void OnDetakAliran(object? s, EventArgs e)
    {
        gambar.FaseAliran += (float)(IntervalAliranMs / PeriodeAliranMs);
        // After 12 ticks the phase is 0.99; the 13th tick gives 1.0725, which wraps to 0.0725, so
        // the phase stays in [0, 1).
        if (gambar.FaseAliran >= 1) gambar.FaseAliran -= 1;
        kanvas.Invalidate();
    }

    #endregion

    #region Kertas alat — tetap melayang di kanvas yang berputar

    Border kertas;
    Label judulKertas;
    ContentView isiKertas;
    Grid bingkaiIsi;

    /// <summary>
    /// Isi kertas disusun selebar 480 lalu ditampilkan pada skala 72%.
    /// </summary>
    const double LebarKertas = 480;
    const double SkalaKertas = 0.72;
    /// <summary>
    /// PanUpdated reports totals measured from the start of the gesture, so the sheet's starting
    /// translation is kept here.
    /// </summary>
    double awalGeserX, awalGeserY;   // posisi kertas saat sentuhan pertama

    /// <summary>
    /// Dipanggil pemakai setelah memilih alat — judul + isinya.
    /// Viewer tidak tahu alat apa yang baru terbuka.
    /// </summary>
    public void PasangAlat(string judul, View isi, double tinggiIsi)
    {
        // The sheet is built lazily on the first tool; this relies on akar, which the constructor
        // has already set and BuatKertas adds the sheet to.
        if (kertas == null) BuatKertas();

        judulKertas.Text = judul;
        isiKertas.Content = isi;
        isiKertas.HeightRequest = tinggiIsi;
        // The content is laid out at full height and scaled to 72%, so the clipping frame gets the
        // scaled height: 300 becomes 216, and the sheet becomes 216 + 32 = 248 to fit the title
        // row.
        bingkaiIsi.HeightRequest = tinggiIsi * SkalaKertas;
        kertas.HeightRequest = tinggiIsi * SkalaKertas + 32;   // judul + spasi
        kertas.IsVisible = true;
    }

    public void LepasAlat()
    {
        // Only the content is detached; the hidden sheet stays in akar for the next PasangAlat to
        // reuse.
        isiKertas?.Content = null;
        if (kertas != null) kertas.IsVisible = false;
    }

    void BuatKertas()
    {
        judulKertas = new Label
        {
            FontSize = 12, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1,
            TextColor = Theme.Current.Accent, VerticalOptions = LayoutOptions.Center,
        };
        var tutup = new Button
        {
            Text = "✕", FontSize = 12, Padding = new Thickness(8, 2),
            MinimumWidthRequest = 32, BackgroundColor = Theme.Current.AccentDeep, TextColor = Theme.Current.AccentText,
        };
        // The close button only raises the event; the host decides and then calls LepasAlat.
        tutup.Clicked += (_, _) => TutupAlatDiminta?.Invoke();

        var judul = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 4), BackgroundColor = Theme.Current.Surface };
        judul.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        judul.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        judul.Add(judulKertas, 0, 0);
        judul.Add(tutup, 1, 0);

        // Seret dari judulnya.
        var seret = new PanGestureRecognizer();
        seret.PanUpdated += (_, e) =>
        {
            if (e.StatusType == GestureStatus.Started)
            {
                awalGeserX = kertas.TranslationX;
                awalGeserY = kertas.TranslationY;
            }
            else if (e.StatusType == GestureStatus.Running)
            {
                // Totals are added to the start position rather than the current one, so repeated
                // Running updates do not accumulate.
                GeserKertas(awalGeserX + e.TotalX, awalGeserY + e.TotalY);
            }
        };
        judul.GestureRecognizers.Add(seret);

        // Anchored at the top-left, so Scale shrinks the content toward that corner and it stays
        // aligned with the clipping frame.
        isiKertas = new ContentView
        {
            WidthRequest = LebarKertas, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start,
            AnchorX = 0, AnchorY = 0, Scale = SkalaKertas,
        };
        bingkaiIsi = new Grid
        {
            WidthRequest = LebarKertas * SkalaKertas,
            IsClippedToBounds = true,
            Children = { isiKertas },
        };

        // Di Windows judulnya juga bisa diseret langsung dengan mouse.
        judul.HandlerChanged += (_, _) => PasangSeretKertas(judul);

        var lembar = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        lembar.Add(judul, 0, 0);
        lembar.Add(bingkaiIsi, 0, 1);

        kertas = new Border
        {
            Stroke = Theme.Current.Accent, StrokeThickness = 1,
            BackgroundColor = Theme.Current.PageBg.WithAlpha(0.9f),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = lembar, WidthRequest = LebarKertas * SkalaKertas,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start,
            TranslationX = 12, TranslationY = 44,
            IsVisible = false,
        };
        akar.Add(kertas);
    }

    void GeserKertas(double x, double y)
    {
        // The top-left corner stays within the viewer size minus 120 px across and 40 px down, so
        // part of the title stays reachable. In a 400×300 viewer X is clamped to 0..280 and Y to
        // 0..260; Max(0, …) keeps the range valid in smaller viewers.
        var kebatasX = Math.Max(0, akar.Width  - 120);
        var kebatasY = Math.Max(0, akar.Height - 40);
        kertas.TranslationX = Math.Clamp(x, 0, kebatasX);
        kertas.TranslationY = Math.Clamp(y, 0, kebatasY);
    }

    void PasangSeretKertas(View kerja)
    {
        // The flag is set only after a platform view is found, so a HandlerChanged that arrives
        // before the view exists can still attach later.
        if (seretTerpasang) return;   // sekali cukup — handler ini hidup seumur kertas
        var asli = kerja.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
        if (asli == null) return;
        seretTerpasang = true;

        bool tekan = false, bergerak = false;
        double dx = 0, dy = 0, aw = 0, ak = 0;

        asli.PointerPressed += (_, e) =>
        {
            // Positions are relative to the window (null), so they stay comparable while the sheet
            // moves under the pointer.
            var p = e.GetCurrentPoint(null);
            if (!p.Properties.IsLeftButtonPressed) return;
            tekan = true; bergerak = false;
            dx = aw = p.Position.X; dy = ak = p.Position.Y;
        };

        asli.PointerMoved += (_, e) =>
        {
            if (!tekan || kertas == null) return;
            var p = e.GetCurrentPoint(null);
            if (!p.Properties.IsLeftButtonPressed) { tekan = bergerak = false; return; }   // tombol sudah dilepas

            var x = p.Position.X;
            var y = p.Position.Y;
            if (!bergerak)
            {
                // Distance is |dx| + |dy| from the press point: 2 px across and 0 down is still a
                // tap, while 2 across and 1 down starts the drag.
                if (Math.Abs(x - aw) + Math.Abs(y - ak) < 3) return;   // masih isyarat tap — UI sendiri yang urus
                bergerak = true;
                // Capture keeps move events arriving even after the pointer leaves the title.
                asli.CapturePointer(e.Pointer);
                // The reference is reset here, so the first few pixels of motion are not applied
                // to the sheet.
                dx = x; dy = y;
            }

            // The sheet moves by the delta since the last event, and the new point becomes the
            // reference; GeserKertas clamps each step.
            GeserKertas(kertas.TranslationX + x - dx, kertas.TranslationY + y - dy);
            dx = x; dy = y;
        };

        // Akhirnya — sah atau batal, status ini tak boleh tertinggal.
        asli.PointerReleased += (_, e) => { tekan = bergerak = false; };
        asli.PointerCaptureLost += (_, e) => { tekan = bergerak = false; };
    }

    #endregion

    /// <summary>
    /// The wheel and orbit handlers need the native WinUI element, which only exists once the
    /// canvas handler is created.
    /// </summary>
    void PasangRodaSaatSiap() => kanvas.HandlerChanged += OnKanvasHandlerChanged;

    /// <summary>Roda mouse untuk zoom dan tombol tengah untuk memutar 3D.</summary>
    void OnKanvasHandlerChanged(object? s, EventArgs e)
    {
        var asli = kanvas.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
        // If the canvas later gets a different native view, that view receives its own fresh set
        // of handlers.
        if (asli == null || ReferenceEquals(rodaTerpasang, asli)) return;
        rodaTerpasang = asli;

        asli.PointerWheelChanged += (_, a) =>
        {
            var p = a.GetCurrentPoint(asli);
            // One notch is 120, and ZoomDi receives scale × 1.3924^(delta/120), so a 60-unit delta
            // from a fine-grained wheel gives about ×1.18.
            var takik = p.Properties.MouseWheelDelta;
            if (takik == 0 || dataPapan == null) return;
            ZoomDi((float)p.Position.X, (float)p.Position.Y,
                   gambar.Scale * (float)Math.Pow(ZoomPerTakik, takik / 120d));
            // Marking the routed event handled stops it from reaching further handlers up the
            // element tree.
            a.Handled = true;
        };
        PasangOrbit(asli);
    }

    /// <summary>Tekan roda mouse lalu seret — papan berputar dengan poros di kursor.</summary>
    void PasangOrbit(Microsoft.UI.Xaml.UIElement asli)
    {
        // These locals are captured by the closures below, giving one set of orbit state per
        // platform view.
        var putar = false;
        double lastX = 0, lastY = 0;
        float porosLayarX = 0, porosLayarY = 0;
        double porosX = 0, porosY = 0;

        asli.PointerPressed += (_, a) =>
        {
            var p = a.GetCurrentPoint(asli);
            if (!p.Properties.IsMiddleButtonPressed || dataPapan == null) return;
            putar = true;
            // Components are shown throughout the drag, even when it starts from flat; release
            // restores them from Proyeksi3DAktif.
            gambar.ShowKomponen = true;
            lastX = p.Position.X;
            lastY = p.Position.Y;
            porosLayarX = (float)p.Position.X;
            porosLayarY = (float)p.Position.Y;
            (porosX, porosY) = gambar.ScreenToWorld(porosLayarX, porosLayarY);
            asli.CapturePointer(a.Pointer);
            a.Handled = true;
        };

        asli.PointerMoved += (_, a) =>
        {
            if (!putar) return;
            var p = a.GetCurrentPoint(asli);
            var geserX = p.Position.X - lastX;
            var geserY = p.Position.Y - lastY;
            lastX = p.Position.X;
            lastY = p.Position.Y;
            // 0.55 degrees per pixel: a 100 px horizontal drag adds 55° to yaw, and vertical
            // motion changes pitch the same way.
            gambar.Yaw3D = gambar.Yaw3D + geserX * 0.55 * Math.PI / 180;
            gambar.Pitch3D = gambar.Pitch3D + geserY * 0.55 * Math.PI / 180;
            gambar.TahanTitikDiLayar(porosX, porosY, porosLayarX, porosLayarY);
            // Runs on every move, so the 3D button text and colours follow Proyeksi3DAktif as it
            // stands after the new angles.
            Warnai3D();
            kanvas.Invalidate();
            a.Handled = true;
        };

        // One handler serves both release and capture loss, so losing capture ends the orbit just
        // like letting go.
        Microsoft.UI.Xaml.Input.PointerEventHandler lepas = (_, a) =>
        {
            if (!putar) return;
            putar = false;
            asli.ReleasePointerCapture(a.Pointer);
            gambar.ShowKomponen = gambar.Proyeksi3DAktif;
            Warnai3D();
            kanvas.Invalidate();
        };
        asli.PointerReleased += lepas;
        asli.PointerCaptureLost += lepas;
    }

    public PapanLihat()
    {
        // Starts flat with components hidden, labels and net lines on, and no cards, cursor or
        // highlighted part; Reset3D sets the angles.
        gambar.ShowKomponen = false;
        gambar.ShowLabels = true;
        gambar.ShowNetLines = true;
        gambar.TampilSemuaKartu = false;
        gambar.KartuTerpaku = null;
        gambar.KomponenSorot = null;
        gambar.PosisiKursor = null;
        gambar.Reset3D();
        gambar.Xray = 0;

        gambar.MintaGambarUlang = GambarUlang;

        // The nested drawable paints gambar first and then this viewer's name and diode labels.
        kanvas.Drawable = new BoardViewDrawable(this);
        kanvas.BackgroundColor = WarnaLatar;
        // Size changes drive deferred framing; see OnUkuranBerubah.
        kanvas.SizeChanged += OnUkuranBerubah;

        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnGeser;
        kanvas.GestureRecognizers.Add(pan);

        var cubit = new PinchGestureRecognizer();
        cubit.PinchUpdated += OnCubit;
        kanvas.GestureRecognizers.Add(cubit);

        PasangRodaSaatSiap();

        labelKosong.FontSize = 12;
        labelKosong.TextColor = Color.FromArgb("#66738A");
        labelKosong.HorizontalTextAlignment = TextAlignment.Center;
        labelKosong.HorizontalOptions = LayoutOptions.Center;
        labelKosong.VerticalOptions = LayoutOptions.Center;
        labelKosong.Margin = new Thickness(24);
        // Input-transparent, so gestures over the empty-board message still reach the canvas
        // beneath it.
        labelKosong.InputTransparent = true;

        // Children stack in order: the canvas at the bottom, the empty message over it, and the
        // tool buttons on top; BuatKertas later adds the floating sheet above them all.
        var kf = new Grid
        {
            // Tingginya diatur pemakai.
            BackgroundColor = WarnaLatar,
            IsClippedToBounds = true,
            Children = { kanvas, labelKosong, BuatDeretAlat() },
        };
        akar = kf;
        Content = kf;

        // Unloading stops the timer, and loading re-evaluates whether it should run.
        Unloaded += OnUnloaded;
        Loaded += OnLoaded;
    }

    void OnUnloaded(object? s, EventArgs e) => Berhenti();

    void OnLoaded(object? s, EventArgs e) => PerbaruiAliran();

    /// <summary>
    /// Ganti papannya — dipakai pemakai begitu sumber data berubah.
    /// Sorotan lama ikut hilang supaya tak menyala di papan yang salah.
    /// </summary>
    public void Pasang(BoardData? baru, string kalimatKosong)
    {
        dataPapan = baru;
        // Rebuilt on every call, including null, so names from the previous board never resolve.
        netPerNama = new Dictionary<string, NetInfo>(StringComparer.OrdinalIgnoreCase);

        gambar.Board = baru;
        gambar.PatokNomorWarna(null);
        gambar.SelectedNet = null;
        gambar.SelectedComponent = null;
        gambar.SelectedPad = null;
        // Every selection is cleared here, so highlights from the old board never show on the new
        // one.
        gambar.CabutPilIc();
        sudahDiarahkan = false;
        sorotTertunda = null;
        belumDiturunkan = baru != null;   // ada papan untuk diturunkan

        // With no board the caller's sentence is shown (null becomes empty); with a board the
        // message is emptied and hidden.
        labelKosong.Text = baru == null ? kalimatKosong ?? "" : "";
        labelKosong.IsVisible = baru == null;

        if (baru != null)
        {
            foreach (var (_, net) in baru.Nets)
            {
                // When two nets share a name ignoring case, the first one enumerated wins and the
                // later ones cannot be reached by name.
                if (!string.IsNullOrEmpty(net.Name) && !netPerNama.ContainsKey(net.Name))
                    netPerNama[net.Name] = net;
            }

            // Fits the whole board at once if the canvas already has a size; otherwise
            // sudahDiarahkan stays false and OnUkuranBerubah fits it later.
            MuatPenuh();
        }

        // Runs after the board is set, so the flow timer stops when the board is removed.
        PerbaruiAliran();

        kanvas.Invalidate();
    }

    /// <summary>Sudah punya papan untuk dilihat?</summary>
    public bool AdaPapan => dataPapan != null;

    /// <summary>
    /// Kaki sumber sebuah net: dari data PMIC (IC yang diminta dulu), lalu
    /// dari port USB/baterai.
    /// </summary>
    Pad? CariSumber(NetInfo net, string refSumber, bool refDaya)
    {
        // Search order: first the requested IC's output rows in the PMIC data, then, only when
        // refDaya is set, any pad of the component named refSumber on this net. If both fail, or
        // no refSumber is given, any PMIC output row for the net is tried, then a USB or battery
        // port pad; null if nothing matches.
        if (net == null) return null;
        if (!string.IsNullOrEmpty(refSumber))
        {
            var kaki = SumberDariPmic(net, refSumber) ?? (refDaya ? KakiBernama(net, refSumber) : null);
            if (kaki != null) return kaki;
        }
        return SumberDariPmic(net, null) ?? SumberDariLuar(net);
    }

    /// <summary>Kaki keluaran IC yang di data PMIC tercatat mengeluarkan net ini.</summary>
    Pad? SumberDariPmic(NetInfo net, string ic)
    {
        // A row matches only if it has pins, names this net ignoring case, names the requested IC
        // when ic is given, and has a direction that BerkasPmic.Baru turns into "out". The first
        // pad on the net that belongs to that row's IC and matches a listed pin by number or name
        // is returned.
        var isi = Pmic;
        if (isi == null || isi.Baris == null) return null;
        foreach (var baris in isi.Baris)
        {
            if (baris == null || baris.Kaki == null || baris.Kaki.Count == 0) continue;
            if (!string.Equals(baris.Netname ?? "", net.Name, StringComparison.OrdinalIgnoreCase)) continue;
            if (ic != null && !string.Equals(baris.Ic ?? "", ic, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(BerkasPmic.Baru((baris.Arah ?? "").Trim()), "out", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var kaki in net.Pads)
            {
                if (kaki.Component == null ||
                    !string.Equals(kaki.Component.Name ?? "", baris.Ic ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var pin in baris.Kaki)
                    if (PinSama(kaki.Pin, pin) || PinSama(kaki.PinName, pin)) return kaki;
            }
        }
        return null;
    }

    /// <summary>Kaki port USB atau baterai yang memasok net ini (VBUS / Battery +).</summary>
    Pad? SumberDariLuar(NetInfo net)
    {
        // USB ports are searched before batteries. A port counts only if one of its pads is on
        // this net with a role of exactly "VBUS" or "Battery +" (case-sensitive); the result is
        // the net's first pad of the component named by the port's Ref.
        var isi = Pmic;
        if (isi == null || isi.Luar == null) return null;
        var port = new List<BerkasPmic.Luar>();
        if (isi.Luar.Usb != null) port.AddRange(isi.Luar.Usb);
        if (isi.Luar.Baterai != null) port.AddRange(isi.Luar.Baterai);
        foreach (var luar in port)
        {
            if (luar == null || luar.Pad == null) continue;
            foreach (var padLuar in luar.Pad)
            {
                if (padLuar == null || !string.Equals(padLuar.Net ?? "", net.Name, StringComparison.OrdinalIgnoreCase)) continue;
                if (padLuar.Peran != "VBUS" && padLuar.Peran != "Battery +") continue;
                var kaki = KakiBernama(net, luar.Ref);
                if (kaki != null) return kaki;
            }
        }
        return null;
    }

    /// <summary>
    /// Bila sumber berada di balik komponen seri pada net yang lebih kecil,
    /// kaki komponen seri di net ini yang jadi titik masuknya.
    /// </summary>
    static Pad? GeserKeSeri(NetInfo? net, Pad? pad)
    {
        // Looks for a pad of a class-3 component whose opposite pad, found by JalurSeri.Seberang,
        // lies on a different and smaller net that also holds a pad of the source component. The
        // first such pad becomes the entry point; for example, a source on a 5-pad net behind a
        // part whose other side is on this 20-pad net yields that part's pad. Otherwise the source
        // pad is returned unchanged, including null.
        if (net == null || pad == null || pad.Component == null) return pad;
        foreach (var kaki in net.Pads)
        {
            var kk = kaki.Component;
            if (kk == null || BoardDrawable.ClassifyComponent(kk.Name) != 3) continue;
            var seberang = JalurSeri.Seberang(kk, kaki);
            if (seberang?.Net == null || ReferenceEquals(seberang.Net, net) ||
                seberang.Net.Pads.Count >= net.Pads.Count || KakiKomponen(seberang.Net, pad.Component) == null) continue;
            return kaki;
        }
        return pad;
    }

    /// <summary>
    /// Titik sumber di net lapis berikutnya: bila net itu lebih kecil dari
    /// seberang komponen seri, pakai kaki IC sumber di net itu.
    /// </summary>
    static Pad? SumberLapis(Pad? masuk, NetInfo net, ComponentInfo sumber)
    {
        // For a neighbour net reached through masuk, the source component's own pad here is used
        // only if masuk belongs to a class-3 part and this net has fewer pads than the net across
        // masuk. For example, 4 pads here against 10 across gives the source pad, while 10 against
        // 4 keeps masuk.
        if (masuk == null || masuk.Component == null || net == null) return masuk;
        if (BoardDrawable.ClassifyComponent(masuk.Component.Name) != 3) return masuk;
        var kawan = KakiKomponen(net, sumber);
        if (kawan == null) return masuk;
        var seberang = JalurSeri.Seberang(masuk.Component, masuk);
        if (seberang?.Net == null) return masuk;
        if (net.Pads.Count >= seberang.Net.Pads.Count) return masuk;
        return kawan;
    }

    static Pad? KakiKomponen(NetInfo net, ComponentInfo? kk)
    {
        if (net == null || kk == null) return null;
        foreach (var kaki in net.Pads) if (ReferenceEquals(kaki.Component, kk)) return kaki;
        return null;
    }

    static Pad? KakiBernama(NetInfo net, string? nama)
    {
        if (net == null || string.IsNullOrEmpty(nama)) return null;
        foreach (var kaki in net.Pads)
            if (kaki.Component != null && string.Equals(kaki.Component.Name ?? "", nama,
                    StringComparison.OrdinalIgnoreCase)) return kaki;
        return null;
    }

    static bool PinSama(string? hp, string? mesin)
    {
        // Both sides are trimmed and compared ignoring case, then compared as integers, so "07"
        // matches "7" and " a1" matches "A1"; an empty or null side never matches.
        var suntingan = (hp ?? "").Trim();
        var utama = (mesin ?? "").Trim();
        if (suntingan.Length == 0 || utama.Length == 0) return false;
        if (string.Equals(suntingan, utama, StringComparison.OrdinalIgnoreCase)) return true;
        return long.TryParse(suntingan, out var l) && long.TryParse(utama, out var e) && l == e;
    }

    /// <summary>Sorot satu komponen dan arahkan kamera ke kaki-kakinya.</summary>
    public bool SorotKomponen(string nama)
    {
        // Returns false and changes nothing when there is no board, the name is unknown or the
        // part has no pads.
        if (dataPapan == null || string.IsNullOrEmpty(nama)) return false;
        if (!dataPapan.Components.TryGetValue(nama, out var kk)) return false;
        if (kk.Pads.Count == 0) return false;

        // The net highlight is cleared before the part is selected, and the flow is re-evaluated
        // against that empty selection.
        gambar.PilihNet(new List<NetInfo>());
        gambar.PatokNomorWarna(null);
        gambar.SelectedPad = null;
        PerbaruiAliran();
        // In 3D SelectedComponent stays null; PasangPilIc is called in both projections.
        gambar.SelectedComponent = gambar.Proyeksi3DAktif ? null : kk;
        gambar.PasangPilIc(kk, kk.Name, "");
        // A fraction of 0.45 leaves more margin around a single part than the 0.8 used for nets.
        Arahkan(new List<Pad>(kk.Pads), .45f);
        return true;
    }

    /// <summary>
    /// Sorot net-net yang diinginkan dan arahkan kamera pada kaki-kakinya.
    /// Net yang tersambung lewat resistor/induktor (sampai dua lapis) ikut
    /// disorot dengan warna net asalnya. Dipakai oleh Hasil Diagnosis dan Info IC.
    /// </summary>
    public void Sorot(IList<string> nama, string? refSumber = null, bool refDaya = false)
    {
        if (dataPapan == null || nama == null) return;

        var liputan = new List<NetInfo>();
        var injak = new List<Pad>();

        foreach (var n in nama)
        {
            if (string.IsNullOrEmpty(n)) continue;
            if (!netPerNama.TryGetValue(n, out var net)) continue;
            // Ground nets, padless nets, unknown names and repeats are skipped; if nothing is
            // left, the highlight is cleared and the method returns.
            if (net.IsGround || net.Pads.Count == 0) continue;
            if (liputan.Contains(net)) continue;

            liputan.Add(net);
            injak.AddRange(net.Pads);
        }

        if (liputan.Count == 0)
        {
            gambar.PilihNet(new List<NetInfo>());
            gambar.PatokNomorWarna(null);
            gambar.SelectedPad = null;
            PerbaruiAliran();
            kanvas.Invalidate();
            return;
        }

        // Parallel lists indexed by position in lapik: the first liputan.Count entries are the
        // requested nets and later ones are neighbours. Each entry's colour index is the requested
        // net it came from, and requested nets have depth 0.
        var lapik     = new List<NetInfo>(liputan);
        var nomorWarna = new List<int>();   // net asal tiap lapik — menentukan warnanya
        var dalam     = new List<int>();
        var padSumber = new List<Pad?>();
        var sumber    = new List<Pad?>();
        for (var i = 0; i < liputan.Count; i++)
        {
            nomorWarna.Add(i);
            dalam.Add(0);
            // The raw source stays in sumber for neighbour lookups, while padSumber receives it
            // after GeserKeSeri has moved it onto a series part's pad.
            var pt = CariSumber(liputan[i], refSumber, refDaya);
            sumber.Add(pt);
            padSumber.Add(GeserKeSeri(liputan[i], pt));
        }

        var banyakLapik = 0;
        for (var i = 0; i < liputan.Count && banyakLapik < MaksNetTambahan; i++)
        {
            // Neighbours are gathered per requested net in request order, so once the cap of 48 is
            // reached, later requested nets get fewer neighbours or none.
            foreach (var tepi in JalurSeri.Lanjutan(dataPapan, liputan[i], FilterSeri, 24, true))
            {
                if (banyakLapik >= MaksNetTambahan) break;
                var layak = tepi.Net;
                // A net is skipped if it is too deep, null or already listed (requested nets
                // included), so each net appears once, coloured by the first requested net that
                // reached it.
                if (tepi.Dalam > MaksDalamSeri || layak == null || lapik.Contains(layak)) continue;
                lapik.Add(layak);
                nomorWarna.Add(i);
                dalam.Add(tepi.Dalam);
                injak.AddRange(layak.Pads);
                // A neighbour whose originating net has no source gets no source either.
                padSumber.Add(sumber[i] == null ? null : SumberLapis(tepi.Masuk, layak, sumber[i].Component));
                banyakLapik++;
            }
        }

        gambar.CabutPilIc();
        gambar.SelectedComponent = null;
        gambar.PilihNet(lapik);
        gambar.PatokNomorWarna(nomorWarna);
        gambar.PatokDalamSeri(dalam);
        gambar.PatokPadSumber(padSumber);
        gambar.NetSolo = -1;   // dari luar tak mengubah kekuasaan sorot — net lain tetap bisa dipilih
        // The first requested net's first pad becomes the selected pad; Pads[0] exists because
        // padless nets were filtered out above.
        gambar.SelectedPad = liputan[0].Pads[0];
        PerbaruiAliran();
        // Pads of requested and neighbour nets are framed together.
        Arahkan(injak, 0.8f);
    }

    /// <summary>Skala dan pindahkan pandangan ke sekitar semua kaki.</summary>
    void Arahkan(List<Pad> kawasan, float pakai = .8f)
    {
        // An empty pad list leaves the view, and any pending framing, unchanged.
        if (kawasan.Count == 0) return;

        // Viewport belum punya ukuran — simpan dulu, dipakai saat ukurannya datang.
        if (kanvas.Width <= 0 || kanvas.Height <= 0)
        {
            sorotTertunda = kawasan;
            pakaiTertunda = pakai;
            kanvas.Invalidate();
            return;
        }

        sorotTertunda = null;

        // Bounding box of all pads in world units. With an 800×600 canvas, pads spanning 20×10 and
        // pakai 0.8, the scale is min(640/20, 480/10) = 32. A single pad has zero span, treated as
        // 1, which gives 480.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in kawasan)
        {
            if (p.X < x0) x0 = p.X;
            if (p.X > x1) x1 = p.X;
            if (p.Y < y0) y0 = p.Y;
            if (p.Y > y1) y1 = p.Y;
        }

        var w = (float)kanvas.Width;
        var t = (float)kanvas.Height;
        var lebar  = Math.Max(x1 - x0, 1);
        var tinggi = Math.Max(y1 - y0, 1);

        // `pakai` = bagian viewport yang boleh dipakai. Sorot net 0.8;
        // sorot komponen 0.45.
        var skala  = Math.Min((float)(w * pakai / lebar), (float)(t * pakai / tinggi));
        // Clamped to 1..800, so tiny spans do not zoom past 800 and huge ones do not shrink below
        // 1.
        if (skala < 1) skala = 1;
        if (skala > 800) skala = 800;

        gambar.Scale = skala;
        // The view is centred on the middle of the box, with the canvas size passed along.
        gambar.CenterOn((x0 + x1) / 2, (y0 + y1) / 2, w, t);
        sudahDiarahkan = true;
        TandaiTurun();
        kanvas.Invalidate();
    }

    void MuatPenuh()
    {
        // Fits the whole board with a margin of 40 passed to FitToView, but only once the canvas
        // has a size.
        if (dataPapan == null || kanvas.Width <= 0 || kanvas.Height <= 0) return;
        gambar.FitToView((float)kanvas.Width, (float)kanvas.Height, 40);
        sudahDiarahkan = true;
        TandaiTurun();
    }

    void TandaiTurun()
    {
        if (!belumDiturunkan || dataPapan == null || kanvas.Width <= 0 || kanvas.Height <= 0) return;
        belumDiturunkan = false;
    }

    void OnUkuranBerubah(object? s, EventArgs e)
    {
        if (dataPapan == null) return;
        // A pending highlight takes priority over fitting the board; after the first framing,
        // later resizes leave the view alone.
        if (sorotTertunda != null) { Arahkan(sorotTertunda, pakaiTertunda); return; }
        if (!sudahDiarahkan) { MuatPenuh(); kanvas.Invalidate(); }
    }

    void OnGeser(object? s, PanUpdatedEventArgs e)
    {
        if (dataPapan == null) return;

        if (e.StatusType == GestureStatus.Started)
        {
            // Totals since the gesture began are turned into per-update deltas, so totals of 10
            // and then 25 move the offset by 10 and then 15.
            panX = 0; panY = 0;
        }
        else if (e.StatusType == GestureStatus.Running)
        {
            gambar.OffsetX += (float)(e.TotalX - panX);
            gambar.OffsetY += (float)(e.TotalY - panY);
            panX = e.TotalX; panY = e.TotalY;
            kanvas.Invalidate();
        }
    }

    double panX, panY;

    void OnCubit(object? s, PinchGestureUpdatedEventArgs e)
    {
        if (dataPapan == null || e.Status != GestureStatus.Running) return;
        // ScaleOrigin is relative (0..1), so it is multiplied by the canvas size; e.Scale is the
        // change since the previous update and is multiplied onto the current scale.
        ZoomDi((float)(e.ScaleOrigin.X * kanvas.Width), (float)(e.ScaleOrigin.Y * kanvas.Height),
               gambar.Scale * (float)e.Scale);
    }

    /// <summary>
    /// Zoom keluar tak boleh lewat 80% dari skala yang memuat seluruh papan
    /// (di 3D: ukuran papan yang sedang diputar).
    /// </summary>
    float SkalaMinimum()
    {
        // Uses the drawable's rotated board size, so in 3D the limit follows the tilted extent.
        // With an 80 px margin, a 1000×600 canvas and a 100×50 board give min(9.2, 10.4) = 9.2,
        // times 0.8 = 7.36. Returns 0 when any size is missing or the margin leaves no room.
        var layar = kanvas.Width;
        var tinggi = kanvas.Height;
        var w = gambar.LebarPutar;
        var h = gambar.TinggiPutar;
        if (dataPapan == null || layar <= 0 || tinggi <= 0 || w <= 0 || h <= 0)
            return 0;
        var muat = Math.Min((layar - 80) / w, (tinggi - 80) / h);
        if (muat <= 0) return 0;
        return (float)(muat * 0.8);
    }

    void ZoomDi(float x, float y, float s)
    {
        var skalaLama = gambar.Scale;
        if (skalaLama <= 0 || s <= 0) return;

        var min = SkalaMinimum();
        // A zero minimum means no limit is known, and it is replaced by 1.
        if (min <= 0) min = 1;
        if (s < min) s = min;
        if (s > SkalaMaks) s = SkalaMaks;

        // Fokus zoom di titik cubit: kaki di bawah jemari tetap di bawah jemari.
        var r = s / skalaLama;
        gambar.OffsetX = x - (x - gambar.OffsetX) * r;
        gambar.OffsetY = y - (y - gambar.OffsetY) * r;
        gambar.Scale = s;

        kanvas.Invalidate();
    }

    /// <summary>Nama komponen di atas komponennya, dan label dioda di atas kakinya.</summary>
    void GambarNama(ICanvas kerja, RectF wilayah)
    {
        var papan = dataPapan;
        var s = gambar.Scale;
        // Labels appear only in the flat view, from scale 50 up, and only in areas of at least
        // 24×24.
        if (papan == null || s < SkalaNamaMin || gambar.Proyeksi3DAktif) return;
        if (wilayah.Width < 24 || wilayah.Height < 24) return;

        var pasDioda = s >= SkalaDiodaMin && s <= SkalaDiodaMaks;

        var nama      = new List<ComponentInfo>();
        var x         = new List<float>();
        var y         = new List<float>();
        var padDioda  = new List<Pad>();
        var posDioda  = new List<PointF>();

        foreach (var kk in papan.Components.Values)
        {
            if (kk.Pads.Count == 0) continue;

            // Components are culled by their screen-space box with a 20 px margin; min and max are
            // taken because the mapping may flip an axis.
            var p0 = gambar.WorldToScreen(kk.MinX, kk.MinY);
            var p1 = gambar.WorldToScreen(kk.MaxX, kk.MaxY);
            var xkiri   = Math.Min(p0.X, p1.X);
            var xkanan  = Math.Max(p0.X, p1.X);
            var atas    = Math.Min(p0.Y, p1.Y);
            var bawah   = Math.Max(p0.Y, p1.Y);
            if (xkanan < wilayah.Left - 20 || xkiri > wilayah.Right + 20 ||
                bawah < wilayah.Top - 20 || atas > wilayah.Bottom + 20) continue;

            // Collection stops after 151 names, and a list of 151 fails the draw test below, so
            // crowded views show no names.
            if (nama.Count <= MaksLabelNama)
            {
                nama.Add(kk);
                x.Add((xkiri + xkanan) / 2);
                y.Add(atas);
            }

            // Label dioda — tepat di atas kakinya.
            if (pasDioda && padDioda.Count <= MaksLabelDioda)
            {
                // The limit is checked once per part, so the last part can add all its pads and
                // push the list past 250; the list is then drawn only if it ended at 250 or fewer.
                foreach (var kaki in kk.Pads)
                {
                    if (string.IsNullOrEmpty(kaki.Dioda)) continue;
                    var l = gambar.WorldToScreen(kaki.X, kaki.Y);
                    if (l.X < wilayah.Left || l.X > wilayah.Right || l.Y < wilayah.Top || l.Y > wilayah.Bottom) continue;
                    // Tinggi nyata kakinya — label tepat di atasnya, bukan ditebak.
                    float tinggi = kaki.Height > 0 ? (float)(kaki.Height * s / 2) : (float)(kk.PadRadius * s);
                    padDioda.Add(kaki);
                    posDioda.Add(new PointF(l.X, l.Y + tinggi));
                }
            }
        }

        kerja.FontSize = 10;
        if (nama.Count <= MaksLabelNama)
        {
            kerja.FontColor = Theme.Current.TextSecondary;
            for (var i = 0; i < nama.Count; i++)
            {
                // Each name is centred in a 120×13 box whose top sits 15 px above the part's top
                // edge.
                kerja.DrawString(nama[i].Name, x[i] - 60, y[i] - 15, 120, 13,
                                 HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }

        if (padDioda.Count > 0 && padDioda.Count <= MaksLabelDioda)
        {
            // The diode text colour depends on whether Theme.BidangTerang reports the light theme.
            kerja.FontColor = Theme.BidangTerang ? Color.FromArgb("#8A6500") : Color.FromArgb("#FFC46B");
            for (var i = 0; i < padDioda.Count; i++)
            {
                kerja.DrawString(padDioda[i].Dioda!, posDioda[i].X - 40, posDioda[i].Y + 1, 80, 13,
                                 HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }
    }

    sealed class BoardViewDrawable : IDrawable
    {
        readonly PapanLihat pemilik;
        public BoardViewDrawable(PapanLihat? f) => pemilik = f;

        public void Draw(ICanvas canvas, RectF area)
        {
            // The board is painted first and the labels after it, so the labels sit on top.
            pemilik.gambar.Draw(canvas, area);

            // Nama komponen sengaja SESUDAH BoardDrawable.Draw. Bungkus try:
            // gagal kalkulasi teks TIDAK BOLEH menghitamkan seluruh kanvas.
            try { pemilik.GambarNama(canvas, area); }
            catch (Exception) { }
        }
    }

    #region 3D Proyeksi

    void UbahProyeksi(bool lepas)
    {
        if (dataPapan == null) return;
        // A request for flat while already flat returns before Reset3D, so the current pan and
        // zoom stay.
        if (!lepas && !gambar.Proyeksi3DAktif) return;   // sudah datar — jangan reset gerak

        var w = (float)kanvas.Width;
        var h = (float)kanvas.Height;
        if (w <= 0 || h <= 0) return;

        // Titik tengah layar tetap di tengah setelah bertukar tampilan.
        var (ax, ay) = gambar.ScreenToWorld(w / 2, h / 2);

        if (lepas)
        {
            // Posisi pertama bukan "tegak dari atas": papan dimiringkan
            // agar komponennya tampak bervolume.
            gambar.Yaw3D = YawAwal * Math.PI / 180;
            gambar.Pitch3D = PitchAwal * Math.PI / 180;
        }
        else
        {
            gambar.Reset3D();
        }

        // Proyeksi3DAktif is read after the angles change, so components are shown exactly when
        // the drawable now reports 3D.
        gambar.ShowKomponen = gambar.Proyeksi3DAktif;   // 2D menegakkan kembali bodynya
        gambar.CenterOn(ax, ay, w, h);
        Warnai3D();
        kanvas.Invalidate();
    }

    /// <summary>Ubah tampilan tombolnya TANPA menyentuh sudut pandang.</summary>
    void Warnai3D()
    {
        var aktif = gambar.Proyeksi3DAktif;
        tombol3D.BackgroundColor = aktif ? Theme.Current.AccentSurface : Theme.Current.Control;
        tombol3D.TextColor = aktif ? Theme.Current.Accent : Theme.Current.TextPrimary;

        // The label names the view the button switches to: "3D VIEW" while flat and "2D VIEW"
        // while in 3D; the text is assigned only when it differs.
        var teks = aktif ? "2D VIEW" : "3D VIEW";
        if (tombol3D.Text != teks) tombol3D.Text = teks;
    }

    #endregion
}
