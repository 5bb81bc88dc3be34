/*
 * Builds and drives the toolbar over a board view. BuildToolbar creates buttons from whichever
 * callbacks are already set, and each click changes state on the shared BoardDrawable. Perbarui
 * then recolours the buttons from that state, while Segarkan invalidates the host and raises
 * Redrawn. Switching 2D/3D, rotating, flipping and spinning all read the world point under the
 * screen centre first and re-centre on it afterwards. A dispatcher timer advances yaw for Spin,
 * and HookPointerEvents adds middle-button dragging on the native Windows element.
 */
using System;
using System.Collections.Generic;
using Valrorio.Lite.App;
using Valrorio.Lite.App.BoardViewer;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace PmicDiagram;

/// <summary>
/// Deretan tombol kendali tampilan papan.
/// </summary>
internal sealed class BoardToolbar
{
    /// <summary>
    /// Glyph codes drawn with the FluentUI font; each constant is only passed through as a
    /// FontImageSource glyph.
    /// </summary>
    private const string GlifKursor = "\uF40C"; // Flags
    private const string GlifMata = "\uF336";   // 2D View
    private const string GlifPutar = "\uF186";  // Rotate
    private const string GlifXray = "\uE5F3";
    private const string GlifSpin = "\uF606";   // Spin
    private const string GlifSpinBerhenti = "\uF5A2"; // Spin (stop)
    private const string GlifKomp = "\uF35C";   // Komponen
    private const string GlifZoomIn = "\uE9DD";
    private const string GlifFlipPapan = "\uE62D";
    private const string GlifZoomKeluar = "\uF8C5";
    private const string GlifIsolasi = "\uF8C7";
    private const string GlifLabel = "\uF77C"; // Label

    // Yaw dan pitch awal (derajat) saat papan dimiringkan ke 3D.
    private const double Tilt3DSudut = -35;
    /// <summary>
    /// Both angles are converted to radians on entering 3D; for example, 38° becomes about 0.663
    /// rad.
    /// </summary>
    private const double Tilt3DPitch = 38;

    /// <summary>
    /// The Xray value set when X-ray is switched on; BtnXray and Perbarui treat any value above
    /// zero as on.
    /// </summary>
    private const double XrayNyala = 0.72;

    // Laju putar papan oleh Spin (derajat/detik) dan jarak antar-detaknya (ms).
    private const double LajuSpin = 120;
    /// <summary>
    /// Each tick adds 120/1000 × 33 = 3.96° of yaw, about 0.069 rad, which gives roughly 120°/s at
    /// about 30 ticks a second.
    /// </summary>
    private const int IntervalPutarMs = 33;

    /// <summary>
    /// These colours are captured from Theme.Current once, when the toolbar is constructed.
    /// </summary>
    private readonly Color WarnaKontrol = Theme.Current.Control;
    private readonly Color WarnaTombolAktif = Theme.Current.Selected;
    private readonly Color WarnaIkon = Theme.Current.TextPrimary;
    private readonly Color WarnaIkonAktif = Theme.Current.Accent; // Analog()
    private readonly Color WarnaGarisImage = Theme.Current.TextSecondary;
    private readonly Color GarisTombol = Theme.Current.SurfaceStroke;

    private BoardDrawable _board;
    private GraphicsView _host;
    /// <summary>
    /// Native elements that already carry the drag handlers, so that a repeated HandlerChanged or
    /// Rebind does not attach a second set.
    /// </summary>
    private readonly HashSet<object> _rodaTersambung = new();

    private Button? _btnDiode;
    private Button? _btnVolt;
    private Button? _btnCurrent;
    private Button? _btnFlag;
    private Button? _btnView;
    private Button? _btnPutar;
    private Button? _btnFlip;
    private Button? _btnZoomIn;
    private Button? _btnZoomOut;
    private Button? _btnXray;
    private Button? _btnSpin;
    private Button? _btnKomponen;
    private Button? _btnLabel;

    /// <summary>
    /// Created lazily on the first Spin and kept afterwards; stopping only pauses it.
    /// </summary>
    private IDispatcherTimer? _putar;

    /// <summary>Komponen dinyalakan paksa oleh peralihan ke 3D, bukan oleh pengguna.</summary>
    private bool _aktifDiLuar;

    /// <summary>
    /// Must be non-null for the view, rotate, flip and spin actions to do anything; if it becomes
    /// null during a spin, the next tick stops the timer.
    /// </summary>
    public BoardData? Board;

    /// <summary>Dipanggil tiap kali papan digambar ulang.</summary>
    public Action? Redrawn;

    /// <summary>
    /// Receives true from the Diode button and false from the Volt button.
    /// </summary>
    public Action<bool>? DiodeToggled;
    public Action? AnalyzerRequested;
    public Action<bool>? ZoomRequested;
    public Action? FlagsRequested;

    public BoardToolbar(BoardDrawable board, GraphicsView host)
    {
        _board = board;
        _host = host;
    }

    /// <summary>
    /// Ikat ulang panel ini ke papan dan tampilan yang baru.
    /// </summary>
    public void Bind(BoardDrawable? papan, GraphicsView host)
    {
        // Null arguments leave the current binding unchanged; pointer hooks are not moved here,
        // while Rebind attaches them to the current host.
        if (papan is null || host is null)
            return;

        _board = papan;
        _host = host;
    }

    /// <summary>
    /// Must be called after the callbacks are assigned, because their presence decides which
    /// optional buttons get created.
    /// </summary>
    public View BuildToolbar()
    {
        // FlexLayout: tombol-tombolnya punya lebar wajar, dan membungkus ke baris
        // berikutnya kalau lebarnya kurang.
        var kontrol = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            Direction = Microsoft.Maui.Layouts.FlexDirection.Row,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Center,
            JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start
        };
        // Diode and Volt appear only when DiodeToggled is set, and Analyzer also needs
        // AnalyzerRequested.
        if (DiodeToggled != null)
        {
            _btnDiode = BuatTombolGambar("ic_diode.png", "Diode", Bahasa.Translate("Diode Mode — jendela di atas papan"), BtnDiode);
            _btnVolt = BuatTombolGambar("ic_voltmeter.png", "Volt", Bahasa.Translate("Volt Meter — jendela di atas papan"), BtnVolt);
            kontrol.Add(_btnDiode);
            kontrol.Add(_btnVolt);
            if (AnalyzerRequested != null)
            {
                _btnCurrent = BuatTombol(GlifZoomIn, "Analyzer", Bahasa.Translate("Current Analyzer — panel kendali di kolom tengah"), BtnCurrent);
                kontrol.Add(_btnCurrent);
            }
        }

        _btnView = BuatTombol(GlifMata, "2D View",
                          Bahasa.Translate("Tukar tampilan 2D / 3D. Untuk memutar bebas di 3D: TEKAN RODA MOUSE lalu seret — porosnya di kursor."), BtnView);
        _btnPutar = BuatTombol(GlifPutar, "Rotate",
                           Bahasa.Translate("Putar papan 90° searah jarum jam"), BtnPutar);
        _btnFlip = BuatTombol(GlifFlipPapan, "Board Flip",
                          Bahasa.Translate("Board Flip — tampilkan papan sebagai cermin (kiri-kanan)"), BtnFlip);
        // Zoom buttons exist only with a ZoomRequested handler; later code checks _btnZoomIn for
        // null to decide whether to add them.
        if (ZoomRequested != null)
        {
            _btnZoomIn = BuatTombol(GlifZoomKeluar, "Zoom In",
                                Bahasa.Translate("Perbesar papan"), BtnZoomIn);
            _btnZoomOut = BuatTombol(GlifIsolasi, "Zoom Out",
                                 Bahasa.Translate("Perkecil papan"), BtnZoomOut);
        }

        _btnKomponen = BuatTombol(GlifKomp, "Komponen",
                              Bahasa.Translate("Tampilkan atau sembunyikan badan komponen, di 2D maupun 3D"), BtnKomponen);
        _btnLabel = BuatTombol(GlifLabel, "Label",
                           Bahasa.Translate("Tampilkan atau sembunyikan kode/nama komponen di papan"), BtnLabel);
        _btnXray = BuatTombol(GlifXray, "X-Ray",
                          Bahasa.Translate("X-ray — badan komponen dan bidang papan jadi tembus; pad di bawah " +
                          "badan IC (ball BGA) digambar ulang di atasnya."), BtnXray);
        _btnSpin = BuatTombol(GlifSpin, "Spin",
                          Bahasa.Translate("Putar otomatis — papan berputar pelan sendiri. Klik lagi untuk berhenti. Menyalakannya waktu " +
                          "papan masih datar akan memiringkannya dulu."), BtnSpin);

        // Button order: the optional measurement buttons, a divider, the view toggles, Spin,
        // rotate, zoom, flip, and Flags last.
        kontrol.Add(BuatPemisah());
        kontrol.Add(_btnView);
        kontrol.Add(_btnKomponen);
        kontrol.Add(_btnLabel);
        kontrol.Add(_btnXray);
        kontrol.Add(_btnSpin);
        kontrol.Add(_btnPutar);
        if (_btnZoomIn != null)
        {
            kontrol.Add(_btnZoomIn);
            kontrol.Add(_btnZoomOut);
        }
        kontrol.Add(_btnFlip);
        // The Flags button is created, included in Perbarui's state updates, and
        // added to the layout.
        if (FlagsRequested != null)
        {
            _btnFlag = BuatTombol(GlifKursor, "Flags",
                              Bahasa.Translate("Bendera semua IC dan regulator dari berkas pmic — " +
                                       "hanya di 3D. Yang bertindih tidak digambar."), BtnFlag);
            kontrol.Add(_btnFlag);
        }

        // Applies the initial active or inactive colours to match the board's current state, now
        // that all buttons exist.
        Perbarui();

        var pembungkus = new Grid
        {
            BackgroundColor = Theme.Current.Surface,
            Padding = new Thickness(8, 5)
        };
        pembungkus.Add(kontrol);

        // Garis tipis di bawah deretan tombol, memisahkannya dari isi panel di bawah.
        var barPlusGaris = new Grid();
        // Two rows: the bar at its natural height and a one-unit line beneath it.
        barPlusGaris.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        barPlusGaris.RowDefinitions.Add(new RowDefinition(new GridLength(1)));
        barPlusGaris.Add(pembungkus, 0, 0);
        barPlusGaris.Add(new BoxView { Color = Theme.Current.SurfaceStroke }, 0, 1);

        return barPlusGaris;
    }

    /// <summary>
    /// Glyph overload: builds the common button, then attaches a 16-unit FluentUI icon in the
    /// default icon colour.
    /// </summary>
    private Button BuatTombol(string glif, string teks,
                              string petunjuk, EventHandler klik)
    {
        var b = BuatTombol(teks, petunjuk, klik);
        b.ImageSource = new FontImageSource
        {
            FontFamily = "FluentUI",
            Glyph = glif,
            Size = 16,
            Color = WarnaIkon
        };
        return b;
    }

    /// <summary>Dengan ikon gambar (ic_diode.png) sebagai pengganti ikon huruf.</summary>
    private Button BuatTombolGambar(string berkasIkon, string teks,
                              string petunjuk, EventHandler klik)
    {
        var b = BuatTombol(teks, petunjuk, klik);
        b.ImageSource = ImageSource.FromFile(berkasIkon);
        return b;
    }

    /// <summary>
    /// Shared base for both overloads: fixed height 32, minimum width 38, and the icon left of the
    /// text with a 6-unit gap. The click handler is attached here.
    /// </summary>
    private Button BuatTombol(string teks, string petunjuk, EventHandler klik)
    {
        var b = new Button
        {
            HeightRequest = 32,
            MinimumWidthRequest = 38,
            Padding = new Thickness(10, 0),
            CornerRadius = 6,
            Margin = new Thickness(0, 2, 6, 2),
            BackgroundColor = WarnaKontrol,
            BorderColor = GarisTombol,
            BorderWidth = 1,
            Text = teks,
            TextColor = WarnaIkon,
            FontSize = 12,
            ContentLayout = new Button.ButtonContentLayout(
                Button.ButtonContentLayout.ImagePosition.Left, 6),
        };
        ToolTipProperties.SetText(b, petunjuk);
        b.Clicked += klik;
        return b;
    }

    private void BtnDiode(object? sender, EventArgs e) => DiodeToggled?.Invoke(true);

    private void BtnVolt(object? sender, EventArgs e) => DiodeToggled?.Invoke(false);

    private void BtnCurrent(object? sender, EventArgs e) => AnalyzerRequested?.Invoke();

    /// <summary>Tandai tombol Current Analyzer sebagai aktif atau tidak.</summary>
    public void SetAnalyzerChecked(bool aktif)
    {
        // Does nothing when the Analyzer button was never built.
        if (_btnCurrent != null)
            Analog(_btnCurrent, aktif);
    }

    private static View BuatPemisah()
        => new BoxView
        {
            WidthRequest = 1,
            HeightRequest = 20,
            Color = Theme.Current.SurfaceStroke,
            Margin = new Thickness(2, 2, 8, 2),
            VerticalOptions = LayoutOptions.Center
        };

    /// <summary>
    /// Active buttons get the selected background and accent text and icon, and inactive ones get
    /// the control background and secondary text. Icon colour only changes for font icons, so
    /// image-file icons keep their own colours.
    /// </summary>
    private void Analog(Button? tombol, bool aktif)
    {
        if (tombol == null)
            return;
        tombol.BackgroundColor = aktif ? WarnaTombolAktif : WarnaKontrol;
        tombol.TextColor = aktif ? WarnaIkonAktif : WarnaGarisImage;
        if (tombol.ImageSource is FontImageSource gambar)
            gambar.Color = aktif ? WarnaIkonAktif : WarnaGarisImage;
    }

    private void Perbarui()
    {
        // Returns early until BuildToolbar has run, since _btnView is still null before then.
        if (_btnView == null) return;
        var tigaD = _board.Proyeksi3DAktif;
        Analog(_btnView, tigaD);
        // The label names the mode a click will switch to, so in 3D it reads "2D View".
        var teksView = tigaD ? "2D View" : "3D View";
        if (_btnView.Text != teksView) _btnView.Text = teksView;
        Analog(_btnXray, _board.Xray > 0);
        Analog(_btnSpin, AnimasiJalan);
        Analog(_btnKomponen, _board.ShowKomponen);
        Analog(_btnLabel, _board.ShowLabels);
        Analog(_btnFlip, _board.Mirror);
        if (_btnFlag != null)
        {
            // Flags count as active only when all flags are shown and the board is in 3D.
            Analog(_btnFlag, _board.TampilSemuaBendera && tigaD);
            // Di luar 3D bendera-nya tak digambar — tombolnya pudar supaya kelihatan tak berlaku.
            _btnFlag.Opacity = tigaD ? 1 : 0.4;
        }
    }

    public void Refresh()
    {
        Perbarui();
    }

    /// <summary>Nyalakan badan komponen untuk 3D, kalau pengguna belum menyalakannya sendiri.</summary>
    private void PaksaTampilKomponen()
    {
        // If components are already on, nothing is recorded, so leaving 3D will not turn them off.
        if (_board.ShowKomponen)
            return;
        _board.ShowKomponen = true;
        _aktifDiLuar = true;
    }

    /// <summary>Matikan lagi badan komponen yang tadi dinyalakan paksa.</summary>
    private void LepasPaksaKomponen()
    {
        // Only undoes a forced switch-on; a setting the user chose survives the return to 2D.
        if (!_aktifDiLuar)
            return;
        _board.ShowKomponen = false;
        _aktifDiLuar = false;
    }

    /// <summary>
    /// Tombol "Komponen" — sembunyikan badan komponen, di 2D maupun 3D.
    /// </summary>
    private void BtnKomponen(object? sender, EventArgs e)
    {
        _board.ShowKomponen = !_board.ShowKomponen;
        _aktifDiLuar = false; // pengguna mengatur sendiri, sejak sekarang
        Perbarui();
        Segarkan();
    }

    private void BtnLabel(object? sender, EventArgs e)
    {
        _board.ShowLabels = !_board.ShowLabels;
        Perbarui();
        Segarkan();
    }

    private void BtnView(object? sender, EventArgs e) => NyalakanPemetaan(!_board.Proyeksi3DAktif);

    /// <summary>
    /// Tukar antara 2D dan 3D, berporos di tengah layar supaya papan tak bergeser.
    /// </summary>
    private void NyalakanPemetaan(bool nyala)
    {
        if (Board == null)
            return;
        // Turning 3D on sets yaw to −35° and pitch to 38°; this guard skips that reset while Spin
        // is running in 3D.
        if (nyala && _board.Proyeksi3DAktif && AnimasiJalan)
            return;
        // Turning off when already flat does nothing, so the spin stop, 3D reset and component
        // release run only on a real change.
        if (!nyala && !_board.Proyeksi3DAktif)
            return;
        var lebar = (float)_host.Width;
        var tinggi = (float)_host.Height;
        // A zero host size leaves no centre to pivot on, so nothing changes.
        if (lebar <= 0 || tinggi <= 0)
            return; // tata letak belum rampung
        // The world point at screen centre is read before the projection changes and passed to
        // CenterOn afterwards, which keeps that point fixed on screen.
        var tengah = _board.ScreenToWorld(lebar / 2f, tinggi / 2f);
        if (nyala)
        {
            _board.Yaw3D = Tilt3DSudut * Math.PI / 180;
            _board.Pitch3D = Tilt3DPitch * Math.PI / 180;
            PaksaTampilKomponen();
        }
        else
        {
            // Spin stops before Reset3D, so no later tick changes yaw once the board is flat.
            HentikanPutar();
            _board.Reset3D();
            LepasPaksaKomponen();
        }
        _board.CenterOn(tengah.Item1, tengah.Item2, lebar, tinggi);
        Perbarui();
        Segarkan();
    }

    /// <summary>
    /// Rotasi 90° searah jarum jam, berporos di titik tengah layar — kalau
    /// porosnya titik dunia mentah, papan tampak seperti meluncur sedikit ke samping tiap
    /// klik, bukan berputar di tempat.
    /// </summary>
    private void BtnPutar(object? sender, EventArgs e)
    {
        if (Board == null)
            return;
        var lebar = (float)_host.Width;
        var tinggi = (float)_host.Height;
        if (lebar <= 0 || tinggi <= 0)
            return; // tata letak belum rampung — tak ada tengah layar yang bisa dijadikan poros
        var tengah = _board.ScreenToWorld(lebar / 2f, tinggi / 2f);
        // Each click adds one step to Putaran; CenterOn then puts the previously centred world
        // point back at the centre.
        _board.Putaran = _board.Putaran + 1;
        _board.CenterOn(tengah.Item1, tengah.Item2, lebar, tinggi);
        Segarkan();
    }

    private void BtnFlip(object? sender, EventArgs e)
    {
        if (Board == null)
            return;
        var lebar = (float)_host.Width;
        var tinggi = (float)_host.Height;
        if (lebar <= 0 || tinggi <= 0)
            return;

        // Uses the same centre-pivot scheme as rotate, applied here to the left-right mirror.
        var tengah = _board.ScreenToWorld(lebar / 2f, tinggi / 2f);
        _board.Mirror = !_board.Mirror;
        _board.CenterOn(tengah.Item1, tengah.Item2, lebar, tinggi);
        Perbarui();
        Segarkan();
    }

    private void BtnZoomIn(object? sender, EventArgs e) => ZoomRequested?.Invoke(true);

    private void BtnZoomOut(object? sender, EventArgs e) => ZoomRequested?.Invoke(false);

    /// <summary>Pastikan papan tampil dalam 3D.</summary>
    public void EnsureProjection3D()
    {
        // Only switches when a board is loaded and the view is still flat.
        if (Board == null || _board.Proyeksi3DAktif)
            return;
        NyalakanPemetaan(true);
    }

    private void BtnFlag(object? sender, EventArgs e)
    {
        // Outside 3D the click is ignored, matching the dimmed button.
        if (!_board.Proyeksi3DAktif)
            return;

        FlagsRequested?.Invoke();
        Perbarui();
        Segarkan();
    }

    private void BtnXray(object? sender, EventArgs e)
    {
        // Kalau sedang tembus, x-ray dimatikan; kalau tidak, dinyalakan.
        _board.Xray = _board.Xray > 0 ? 0 : XrayNyala;
        Perbarui();
        Segarkan();
    }

    /// <summary>
    /// True only while the timer exists and is running.
    /// </summary>
    private bool AnimasiJalan => _putar != null && _putar.IsRunning;

    /// <summary>
    /// Klik tombol Spin: putar otomatis berporos di tengah layar. Menyalakannya waktu
    /// papan masih datar membuat papan 3D dulu; klik lagi menghentikannya.
    /// </summary>
    private void BtnSpin(object? sender, EventArgs e)
    {
        if (Board == null)
            return;
        // A second click stops the spin and only recolours the buttons; no redraw is requested.
        if (AnimasiJalan)
        {
            HentikanPutar();
            Perbarui();
            return;
        }
        // A flat board is tilted into 3D first, using the default yaw and pitch.
        if (!_board.Proyeksi3DAktif)
            NyalakanPemetaan(true);
        if (_putar == null)
        {
            var dispatcher = _host.Dispatcher;
            // Without a dispatcher no timer can be made and Spin stays off, although the board may
            // already have switched to 3D above.
            if (dispatcher == null)
                return;
            _putar = dispatcher.CreateTimer();
            _putar.Interval = TimeSpan.FromMilliseconds(IntervalPutarMs);
            _putar.Tick += PutarDetak;
        }
        // LajuPutar is given the same rate the ticks apply, and HentikanPutar resets it to 0.
        _board.LajuPutar = LajuSpin; // derajat/detik
        _putar.Start();
        PerbaruiIkonSpin();
        Perbarui();
    }

    /// <summary>
    /// Each tick re-reads the host size, so a tick that arrives before layout is skipped without
    /// stopping the timer.
    /// </summary>
    private void PutarDetak(object? sender, EventArgs e)
    {
        // Tak ada data papan lagi: berhenti di sini saja.
        if (Board == null)
        {
            HentikanPutar();
            return;
        }
        var lebar = (float)_host.Width;
        var tinggi = (float)_host.Height;
        if (lebar <= 0 || tinggi <= 0)
            return; // tata letak belum rampung
        var tengah = _board.ScreenToWorld(lebar / 2f, tinggi / 2f);
        // Adds 3.96° per tick, in radians; CenterOn then restores the previously centred world
        // point.
        _board.Yaw3D += LajuSpin / 1000.0 * IntervalPutarMs * Math.PI / 180;
        _board.CenterOn(tengah.Item1, tengah.Item2, lebar, tinggi);
        Segarkan();
    }

    /// <summary>Spin berhenti kalau sedang jalan.</summary>
    public void HaltSpin()
    {
        // Acts only while running, so calling this when idle leaves the buttons untouched.
        if (!AnimasiJalan)
            return;
        HentikanPutar();
        Perbarui();
    }

    private void HentikanPutar()
    {
        if (_putar != null && _putar.IsRunning)
            _putar.Stop();
        // LajuPutar and the Spin icon are reset even when the timer was not running.
        _board.LajuPutar = 0;
        PerbaruiIkonSpin();
    }

    private void PerbaruiIkonSpin()
    {
        // Shows the stop glyph while spinning and the spin glyph otherwise.
        if (_btnSpin?.ImageSource is FontImageSource gambar)
            gambar.Glyph = AnimasiJalan ? GlifSpinBerhenti : GlifSpin;
    }

    public void Rebind()
    {
        // Each call adds another HandlerChanged subscription; the set of hooked elements keeps a
        // native element from getting duplicate handlers.
        HookPointerEvents(_host);
    }

    /// <summary>
    /// Seret dengan roda mouse ditekan memutar papan 3D bebas, berporos di titik di bawah kursor.
    /// Dipasang pada tampilan natif begitu handler-nya tersedia, sekali per tampilan.
    /// </summary>
    public void HookPointerEvents(GraphicsView view)
    {
        if (view == null)
            return;
        view.HandlerChanged += (_, _) =>
        {
            // Cast to a WinUI UIElement; with no handler yet, or any other element type, nothing
            // is hooked.
            var platformView = view.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            if (platformView == null)
                return;
            if (!_rodaTersambung.Add(platformView))
                return;

            // The closures below capture this drag state per native element, so separate views do
            // not share it.
            var isDragging = false;
            double startWorldX = 0;
            double startWorldY = 0;
            float startScreenX = 0;
            float startScreenY = 0;
            double lastPointerX = 0;
            double lastPointerY = 0;

            platformView.PointerPressed += (_, e) =>
            {
                var titik = e.GetCurrentPoint(platformView);
                // Only a middle-button press starts a drag; other presses pass on untouched.
                if (!titik.Properties.IsMiddleButtonPressed)
                    return;
                isDragging = true;
                // Dragging turns components on just as entering 3D does, and records it so that
                // leaving 3D can undo it.
                PaksaTampilKomponen();
                lastPointerX = titik.Position.X;
                lastPointerY = titik.Position.Y;
                startScreenX = (float)titik.Position.X;
                startScreenY = (float)titik.Position.Y;
                // The world point under the press is the pivot, and it stays under the starting
                // screen position for the whole drag.
                var dunia = _board.ScreenToWorld(startScreenX, startScreenY);
                startWorldX = dunia.Item1;
                startWorldY = dunia.Item2;
                // Pointer capture keeps move and release events arriving even when the cursor
                // leaves the element.
                platformView.CapturePointer(e.Pointer);
                e.Handled = true;
            };

            platformView.PointerMoved += (_, e) =>
            {
                if (!isDragging)
                    return;
                var titik = e.GetCurrentPoint(platformView);
                double dx = titik.Position.X - lastPointerX;
                double dy = titik.Position.Y - lastPointerY;
                lastPointerX = titik.Position.X;
                lastPointerY = titik.Position.Y;
                // 0,55° per piksel seretan.
                _board.Yaw3D = _board.Yaw3D + dx * 0.55 * Math.PI / 180;
                _board.Pitch3D = _board.Pitch3D + dy * 0.55 * Math.PI / 180;
                // Re-anchors after each angle change so the pivot point does not drift on screen.
                _board.TahanTitikDiLayar(startWorldX, startWorldY, startScreenX, startScreenY);
                Perbarui();
                Segarkan();
                e.Handled = true;
            };

            // One handler serves both release and capture loss, so losing capture also ends the
            // drag.
            Microsoft.UI.Xaml.Input.PointerEventHandler lepas = (_, e) =>
            {
                if (!isDragging)
                    return;
                isDragging = false;
                platformView.ReleasePointerCapture(e.Pointer);
            };
            platformView.PointerReleased += lepas;
            platformView.PointerCaptureLost += lepas;
        };
    }

    /// <summary>
    /// Invalidates the host so the board redraws, then notifies any Redrawn listener.
    /// </summary>
    private void Segarkan()
    {
        _host.Invalidate();
        Redrawn?.Invoke();
    }
}
