/*
 * Code-behind for a MAUI board view. It connects the toolbar buttons, side-panel handles and
 * overlay toggles to the boardView canvas, and lets outside callers highlight nets, components or
 * pads. Net highlights are kept in boardView.NetSorot, a map from net name to SKColor. Each public
 * highlight method clears that map, refills it, copies the direct entries into savedNetHighlights,
 * extends them along serial paths when that mode is on, and then calls RefreshNetLayerStyles and
 * InvalidateSurface. Selecting a component or a pad also fills the info panel's title, text block
 * and result rows.
 */
using System;
using System.Linq;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Analysis;
using Image = Microsoft.Maui.Controls.Image;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Input;
using PointerEventArgs = Microsoft.Maui.Controls.PointerEventArgs;
using WBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using Color = Microsoft.Maui.Graphics.Color;
using Brush = Microsoft.Maui.Controls.Brush;

namespace Valrorio.Lite.App.Multilayer;

public partial class MultilayerView : ContentView
{
    void ToggleOverlayTapped(object sender, TappedEventArgs e)
    {
        // The new visibility is the opposite of the current one. The margin is only recomputed
        // when opening, from handleSideBtn's laid-out height at that moment.
        var buka = !detailBorder.IsVisible;
        if (buka)
        {
            // Ditempel di bawah baris layer agar tak menutupi tombol-tombolnya.
            detailBorder.Margin = new Thickness(layerStack.Margin.Left,
                (layerStack.Margin.Top + handleSideBtn.Height + 4), 0, 0);
        }
        detailBorder.IsVisible = buka;
        // The backdrop and layer-button styles are refreshed on both open and close.
        UpdateBackdropColor();
        RefreshNetLayerStyles();
    }

    void SelectView3DTapped(object sender, TappedEventArgs e)
    {
        // The tap parameter must be the exact name of a View3D member. Any other value leaves the
        // view unchanged, but the overlay still closes and the controls are still synced.
        if (e.Parameter is string nama && Enum.TryParse<View3D>(nama, out var view))
            ApplyView3D(view);
        detailBorder.IsVisible = false;
        SyncControls();
    }

#region HANDLE

    private void HighlightBorderOnPointer(object? sender, PointerEventArgs e)
    {
        // Paired with ResetBorderOnPointer to give a hover highlight to any Border that both
        // handlers are attached to.
        if (sender is Border b) b.BackgroundColor = WarnaHover;
    }

    private void ResetBorderOnPointer(object? sender, PointerEventArgs e)
    {
        if (sender is Border b) b.BackgroundColor = Colors.Transparent;
    }

    /// <summary>Latar semi-transparan dari warna permukaan tema.</summary>
    private void UpdateBackdropColor()
    {
        // Surface colour at 55% alpha. It is read from Theme.Current on every overlay toggle, so a
        // theme switch is picked up the next time the overlay is toggled.
        handleSideBtn.BackgroundColor = Theme.Current.Surface.WithAlpha(0.55f);
    }

#endregion

#region TAMPILAN LAYER

    /// <summary>
    /// Isolasi layer milik net yang disorot, sembunyikan board bila ada layer solo
    /// atau net tersorot (2D), lalu perbarui gaya tombol per layer.
    /// </summary>
    private void RefreshNetLayerStyles()
    {
        // Isolation runs first so that NetLayers reports the layers of the nets as they are
        // highlighted now.
        boardView.IsolateNetLayers();
        var netLayers = boardView.NetLayers();
        bool adaNet = netLayers.Count > 0;
        // The board is hidden when a layer is soloed, or when any net is highlighted in 2D mode.
        // In 3D mode net highlights alone keep the board visible.
        bool sembunyikanBoard = boardView.SoloLayer.HasValue || (adaNet && !boardView.Mode3D);
        // The opacity is saved only once per hidden period. Example: opacity 0.8 is saved, then
        // set to 0. A second refresh finds boardOpacitySaved already set, so 0.8 is not
        // overwritten with 0 before RestoreBoardOpacity brings it back.
        if (sembunyikanBoard && !boardOpacitySaved)
        {
            savedBoardOpacity = boardView.BoardOpacity;
            boardOpacitySaved = true;
        }
        if (sembunyikanBoard) boardView.BoardOpacity = 0f;
        else RestoreBoardOpacity();
        SyncControls();

        foreach (var (layer, (tombol, warna)) in layerButtons)
        {
            // A soloed layer's button is filled with the layer colour and given black text. Other
            // buttons show the layer colour as text on the normal background.
            bool solo = boardView.SoloLayer == layer;
            bool punyaNet = netLayers.Contains(layer);
            tombol.BackgroundColor = solo ? warna : buttonBackground;
            tombol.TextColor = solo ? Colors.Black : warna;
            // A button fades to 0.4 if another layer is soloed, or if nets are highlighted and
            // none of them runs on this layer.
            tombol.Opacity = (boardView.SoloLayer.HasValue && !solo) || (adaNet && !punyaNet) ? 0.4 : 1.0;
            // An accent border twice as thick marks the layers that carry a highlighted net.
            tombol.BorderColor = punyaNet ? Theme.Current.Accent : warna;
            tombol.BorderWidth = punyaNet ? 2 : 1;
        }
        boardView.InvalidateSurface();
    }

    /// <summary>Satu tombol per sumber pad (hanya bila board punya lebih dari satu sumber).</summary>
    private void RebuildSourceButtons()
    {
        // Old buttons are removed first, so a board with zero or one pad source ends with an empty
        // row.
        sourceButtons.Children.Clear();
        if (board == null || board.PadsBySource.Count <= 1) return;
        // Sources are sorted by key, so the button order stays the same between rebuilds.
        foreach (var (sumber, pads) in board.PadsBySource.OrderBy(kv => kv.Key))
        {
            var tombol = new Button
            {
                Text = $"■ {sumber}  {pads.Count}",
                TextColor = SourceColors.Get(sumber),
            };
            tombol.BackgroundColor = buttonBackground;
            tombol.FontSize = 11;
            tombol.Padding = new Thickness(8, 2);
            // The lambda captures this iteration's source and button, so each button toggles only
            // its own source.
            tombol.Clicked += (_, _) => OnSourceHiddenToggled(sumber, tombol);
            sourceButtons.Children.Add(tombol);
        }
    }

#endregion

#region TOMBOL ALAT

    public Action<bool>? OpenMeter
    {
        get => openMeter;
        set
        {
            openMeter = value;
            // The meter button, its alternate button and the divider appear only while a callback
            // is assigned. Setting it to null hides all three.
            meterAltButton.IsVisible = meterButton.IsVisible = meterDivider.IsVisible = value != null;
        }
    }

    private void OnMeterButtonClicked(object? sender, EventArgs e)
    {
        // The callback receives true only when the alternate meter button raised the click.
        openMeter?.Invoke(sender == meterAltButton);
    }

    public Action? OpenWave
    {
        get => openWave;
        set
        {
            openWave = value;
            // The wave button is shown only while a callback is assigned.
            waveButton.IsVisible = value != null;
        }
    }

    private void OnWaveButtonClicked(object? sender, EventArgs e)
    {
        openWave?.Invoke();
    }

    public void SetWaveOn(bool on)
    {
        // Only the wave button's toggle look is set. Nothing is invoked.
        SetToggleStyle(waveButton, on);
    }

    private void OnRotateClicked(object? sender, EventArgs e)
    {
        boardView.RotateBoard();
    }

    private void OnFlipXClicked(object? sender, EventArgs e)
    {
        boardView.FlipX = !boardView.FlipX;
        // The flip flag is inverted, and the button's toggle look is synced to the new value.
        SetToggleStyle(flipXButton, boardView.FlipX);
    }

    private void OnZoomInClicked(object? sender, EventArgs e)
    {
        boardView.ZoomTombol(true);
    }

    private void OnZoomOutClicked(object? sender, EventArgs e)
    {
        boardView.ZoomTombol(false);
    }

    public Action? KnowledgeToggle { get; set; }

    public Action? SchematicToggle { get; set; }

    public Action? GuideToggle { get; set; }

    public Action? PowerBootToggle { get; set; }

    private void OnKnowledgeClicked(object? sender, EventArgs e)
    {
        KnowledgeToggle?.Invoke();
    }

    private void OnSchematicClicked(object? sender, EventArgs e)
    {
        SchematicToggle?.Invoke();
    }

    private void OnGuideClicked(object? sender, EventArgs e)
    {
        GuideToggle?.Invoke();
    }

    private void OnPowerBootClicked(object? sender, EventArgs e)
    {
        PowerBootToggle?.Invoke();
    }

#endregion

#region PANEL SAMPING

    /// <summary>Atur handle panel samping dan tandai panel yang terbuka (mode 0–3).</summary>
    public void SetPanel(bool punya, bool buka, int mode, bool punyaPmic = true)
    {
        // The architecture and guide handles also need their show flags, which
        // TampilkanHandleArsitektur and TampilkanHandleGuide set. All four PMIC-dependent handles
        // stay hidden when punyaPmic is false.
        archHandle.IsVisible = punya && punyaPmic && showArchHandle;
        schematicHandle.IsVisible = punya;
        guideHandle.IsVisible = punya && punyaPmic && showGuideHandle;
        powerBootHandle.IsVisible = punya && punyaPmic;
        // Modes 0 to 3 each mark one toggle as on while the panel is open. Any other mode, or a
        // closed panel, turns all four off.
        archToggle.On = buka && mode == 0;
        schematicToggle.On = buka && mode == 1;
        guideToggle.On = buka && mode == 2;
        powerBootToggle.On = buka && mode == 3;
        PositionInfoPanel();
    }

    /// <summary>Kolom handle diletakkan tepat di bawah handle Info (bila tampil).</summary>
    private void PositionInfoPanel()
    {
        handleColumn.VerticalOptions = LayoutOptions.Start;
        // Example: infoHandle top margin 10 and height 40 gives a top margin of 54 while it is
        // visible, and 10 when it is hidden.
        handleColumn.Margin = new Thickness(0,
            infoHandle.IsVisible ? infoHandle.Margin.Top + infoHandle.HeightRequest + 4 : infoHandle.Margin.Top,
            0, 0);
    }

    public void SetPanelGuideSaja(bool punya, bool buka)
    {
        // Every handle except the guide handle is hidden and switched off. The handle column is
        // not repositioned here.
        archHandle.IsVisible = false;
        schematicHandle.IsVisible = false;
        powerBootHandle.IsVisible = false;
        guideHandle.IsVisible = punya && showGuideHandle;
        archToggle.On = false;
        schematicToggle.On = false;
        powerBootToggle.On = false;
        guideToggle.On = punya && buka;
    }

    public void TampilkanHandleInfo(bool tampil)
    {
        infoHandle.IsVisible = tampil;
        PositionInfoPanel();
    }

    public void TampilkanHandleGuide(bool tampil)
    {
        // Hiding takes effect at once. Showing only sets the flag, so the handle appears at the
        // next SetPanel or SetPanelGuideSaja call.
        showGuideHandle = tampil;
        if (!tampil) guideHandle.IsVisible = false;
    }

    public void TampilkanHandleArsitektur(bool tampil)
    {
        // Same rule as the guide handle: turning it off hides the handle at once, while turning it
        // on waits for the next SetPanel call.
        showArchHandle = tampil;
        if (!tampil) archHandle.IsVisible = false;
    }

    public bool InfoTerbuka => infoGrid != null && infoGrid.IsVisible;

    public void SetPanelInfo(bool tampil)
    {
        if (infoGrid == null) return;
        // When the grid already has the requested state, only the toggle is synced. Otherwise the
        // side-panel handler is reused to flip it.
        if (infoGrid.IsVisible == tampil)
        {
            infoToggle.On = tampil;
            return;
        }
        OnSidePanelToggled(null, EventArgs.Empty);
    }

    /// <summary>Daftar net (terbanyak pad dulu, maks. 400) hanya saat daftar terlihat.</summary>
    private void RefreshNetList()
    {
        // A hidden list is emptied and not rebuilt. A visible list with no board keeps whatever
        // items it had before.
        if (!layerList.IsVisible)
        {
            layerList.ItemsSource = null;
            return;
        }
        if (board == null) return;
        // Nets are ranked by pad count, highest first, and capped at 400 rows. The net name is
        // both the first column and the row Tag.
        layerList.ItemsSource = board.Nets
            .OrderByDescending(kv => kv.Value.Count)
            .Take(400)
            .Select(kv => new RowItem { Column1 = kv.Key, Column2 = kv.Value.Count.ToString(), Tag = kv.Key })
            .ToList();
    }

    /// <summary>Pad terpilih di kanvas; buka panel info pad.</summary>
    void OnPadPicked(Pad p)
    {
        // The owning component is selected without zooming, then the pad is selected. The callback
        // receives the pad's net and the owner's refdes, or an empty string when the pad has no
        // owner.
        SelectComponent(p.Owner, false);
        SelectPad(p);
        RefreshNetLayerStyles();
        PadPicked?.Invoke(p.Net, p.Owner?.RefDes ?? "");
    }

    public Action<string, string>? PadPicked { get; set; }

#endregion

#region PCB MULTILAYER SAJA: PILIH NET / KOMPONEN / PAD DARI LUAR (narasi)

    /// <summary>
    /// Pilih satu net dari luar (pemanggilan narasi): net disorot.
    /// Kembalikan false bila net tak ada di board ini.
    /// </summary>
    public bool PilihNetDariLuar(string net) => PilihNetDariLuar(net, null);

    /// <summary>Overload: <paramref name="warna"/> = warna sorot untuk net ini
    /// (null ⇒ merah default).</summary>
    public bool PilihNetDariLuar(string net, Color? warna)
    {
        // An unknown or empty net returns false before any highlight state is changed.
        if (board == null || string.IsNullOrEmpty(net) || !board.Nets.ContainsKey(net))
            return false;

        boardView.NetSorot.Clear();
        SelectNet(net, true);
        // The net's colour goes into NetSorot, and SelectedNet is then cleared, so the highlight
        // is drawn through the colour map and not the single-selection path.
        boardView.NetSorot[net] = ToSkColor(warna);   // warna kiriman ⇒ atau default
        boardView.SelectedNet = null;
        // The snapshot is taken before propagation, so savedNetHighlights holds only the nets that
        // were requested directly.
        SaveNetHighlights();
        PropagateNetHighlights();
        RefreshNetLayerStyles();
        boardView.InvalidateSurface();
        return true;
    }

    /// <summary>Konversi warna Maui → SKColor; null ⇒ merah (#FF3B5C).</summary>
    private static SKColor ToSkColor(Color? c)
    {
        // Each 0–1 channel is multiplied by 255 and truncated, so 0.5 becomes 127. A null colour
        // falls back to the fixed default.
        if (c == null) return SKColor.Parse("#FF3B5C");
        return new SKColor(
            (byte)(c.Red * 255f), (byte)(c.Green * 255f),
            (byte)(c.Blue * 255f), (byte)(c.Alpha * 255f));
    }

    /// <summary>
    /// MULTI-SOROT: banyak net sekaligus, masing-masing dengan warnanya sendiri.
    /// Tiap elemen = (nama net, warnanya).
    /// </summary>
    public void PilihNetBanyak(IEnumerable<(string Net, Color Warna)> nets)
    {
        if (board == null) return;
        // Component, pad, via and single-net selections are all cleared, so only the coloured nets
        // remain highlighted.
        boardView.SelectedNet = null;
        boardView.SelectedComponent = null;     // HILANGKAN sorot komponen
        boardView.SelectedPad = null;
        boardView.SelectedVia = null;
        boardView.NetSorot.Clear();
        foreach (var (net, warna) in nets)
        {
            // Empty or unknown names are skipped without an error. If a net appears twice, the
            // later colour wins.
            if (string.IsNullOrEmpty(net) || !board.Nets.ContainsKey(net)) continue;
            boardView.NetSorot[net] = ToSkColor(warna);
        }
        SaveNetHighlights();
        PropagateNetHighlights();
        RefreshNetLayerStyles();
        boardView.InvalidateSurface();
    }

#region JALUR SERI (daisy chain)

    public bool JalurSeriAktif { get; private set; }

    public event Action<bool>? JalurSeriDiubah;

    /// <summary>Simpan sorotan langsung (tanpa jalur seri) untuk dipulihkan nanti.</summary>
    private void SaveNetHighlights()
    {
        // The snapshot is rebuilt from scratch, so nets from an earlier snapshot do not linger.
        savedNetHighlights.Clear();
        foreach (var kv in boardView.NetSorot)
            savedNetHighlights[kv.Key] = kv.Value;
    }

    private void ToggleSerialPathTapped(object sender, TappedEventArgs e)
    {
        // The snapshot is restored after flipping the mode. Turning the mode on adds propagated
        // nets, and turning it off drops them, leaving only the direct ones.
        JalurSeriAktif = !JalurSeriAktif;
        SetSerialPathVisuals(JalurSeriAktif);
        RestoreSavedNetHighlights();
        JalurSeriDiubah?.Invoke(JalurSeriAktif);
    }

    public void SetJalurSeri(bool aktif)
    {
        // A call with the current state does nothing. Unlike the tap handler, this method never
        // raises JalurSeriDiubah.
        if (JalurSeriAktif == aktif) return;
        JalurSeriAktif = aktif;
        SetSerialPathVisuals(aktif);
        RestoreSavedNetHighlights();
    }

    private void SetSerialPathVisuals(bool aktif)
    {
        if (serialPathLegend != null)
            serialPathLegend.IsVisible = aktif;
        if (serialPathButton != null)
            serialPathButton.BackgroundColor = aktif ? Theme.Current.Accent : Colors.Transparent;
    }

    private void RestoreSavedNetHighlights()
    {
        // With an empty snapshot nothing changes, so the current highlights stay as they are.
        if (board == null || savedNetHighlights.Count == 0) return;
        boardView.NetSorot.Clear();
        foreach (var kv in savedNetHighlights)
            boardView.NetSorot[kv.Key] = kv.Value;
        PropagateNetHighlights();
        RefreshNetLayerStyles();
        boardView.InvalidateSurface();
    }

    /// <summary>Saat jalur seri aktif: tambahkan net di seberang komponen seri, makin pudar per langkah.</summary>
    private void PropagateNetHighlights()
    {
        if (!JalurSeriAktif || board == null) return;
        // The keys are copied first because the loop adds entries to NetSorot. A net that is
        // already present keeps its colour, so direct nets and the first source to reach a net
        // take priority.
        foreach (var net in new List<string>(boardView.NetSorot.Keys))
        {
            var warna = boardView.NetSorot[net];
            foreach (var (lain, langkah) in FindConnectedNets(net))
            {
                if (!boardView.NetSorot.ContainsKey(lain))
                    boardView.NetSorot[lain] = WithDepthAlpha(warna, langkah);
            }
        }
    }

    private static SKColor WithDepthAlpha(SKColor warna, int langkah)
    {
        // Each step removes 35 alpha, down to a floor of 120. Example: starting at 255, step 1
        // gives 220, step 2 gives 185, step 3 gives 150, and step 4 gives 115, which is raised to
        // 120.
        int alpha = warna.Alpha - langkah * 35;
        if (alpha < 120) alpha = 120;
        return warna.WithAlpha((byte)alpha);
    }

    /// <summary>
    /// Telusuri (BFS) net yang tersambung lewat komponen seri kecil ke net awal,
    /// tanpa GND dan net besar; maks. 32 net.
    /// </summary>
    private List<(string Net, int Langkah)> FindConnectedNets(string net)
    {
        var hasil = new List<(string Net, int Langkah)>();
        if (board == null || string.IsNullOrEmpty(net) || !board.Nets.ContainsKey(net)) return hasil;

        // The start net is marked visited at once, so it never appears in the result.
        var dikunjungi = new HashSet<string>(StringComparer.Ordinal) { net };
        var antrean = new Queue<(string Net, int Langkah)>();
        antrean.Enqueue((net, 0));
        // Breadth-first order means every net at depth n is found before depth n+1. Each result's
        // step count is its distance from the start net.
        while (antrean.Count > 0 && hasil.Count < 32)
        {
            var (sekarang, langkah) = antrean.Dequeue();
            if (!board.Nets.TryGetValue(sekarang, out var pads)) continue;
            foreach (var pad in pads)
            {
                var komp = pad.Owner;
                if (komp == null) continue;
                int jenis = BoardDrawable.ClassifyComponent(komp.RefDes);
                // Only components that ClassifyComponent rates from 1 to 4 are crossed.
                if (jenis < 1 || jenis > 4) continue;
                var seberang = FindOppositePad(komp, pad);
                if (seberang == null) continue;
                string lain = seberang.Net;
                // Empty nets, the current net, "GND" and any net starting with "GND_" are not
                // followed.
                if (string.IsNullOrEmpty(lain) || lain == sekarang || lain == "GND"
                    || lain.StartsWith("GND_", StringComparison.Ordinal)) continue;
                // Nets with 24 or more pads are neither added nor marked visited. Add also returns
                // false for nets already reached, which prevents revisiting.
                if (!board.Nets.TryGetValue(lain, out var padsLain) || padsLain.Count >= 24
                    || !dikunjungi.Add(lain)) continue;
                hasil.Add((lain, langkah + 1));
                antrean.Enqueue((lain, langkah + 1));
                // The inner break and the loop condition together cap the result at 32 nets.
                if (hasil.Count >= 32) break;
            }
        }
        return hasil;
    }

    /// <summary>Pad di sisi seberang komponen kecil (2–6 pin, genap); null bila tak cocok.</summary>
    private static Pad? FindOppositePad(Component c, Pad pad)
    {
        int jumlah = c.Pads.Count;
        // Only components with 2, 4 or 6 pads qualify. Odd counts and larger parts return null.
        if (jumlah < 2 || jumlah > 6 || (jumlah & 1) != 0) return null;
        // On a two-pad part the opposite pad is simply the other one.
        if (jumlah == 2) return c.Pads[0] != pad ? c.Pads[0] : c.Pads[1];

        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in c.Pads)
        {
            if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
        }
        // The wider axis decides the mirror. A wide part is mirrored across its centre in Y with X
        // kept, and a tall part in X with Y kept. Example: pads at x 0 and 2, y 0 and 3, centre
        // (1, 1.5): the part is tall, so pad (0, 0) targets (2, 0).
        bool melebar = maxX - minX >= maxY - minY;
        float targetX = melebar ? pad.X : 2f * c.CenterX - pad.X;
        float targetY = melebar ? 2f * c.CenterY - pad.Y : pad.Y;

        Pad? terdekat = null;
        float jarakTerdekat = float.MaxValue;
        // The pad nearest the mirrored target, by squared distance, is taken as the opposite pad.
        foreach (var p in c.Pads)
        {
            if (p == pad) continue;
            float dx = p.X - targetX, dy = p.Y - targetY;
            float jarak = dx * dx + dy * dy;
            if (jarak < jarakTerdekat)
            {
                jarakTerdekat = jarak;
                terdekat = p;
            }
        }
        return terdekat;
    }

#endregion

    /// <summary>
    /// Pilih komponen dari luar (pemanggilan narasi): komponen disorot dan
    /// kanvas di-zoom ke sana. Kembalikan false bila refdes tak ada di board ini.
    /// </summary>
    public bool PilihKomponenDariLuar(string refdes)
    {
        if (board == null || string.IsNullOrEmpty(refdes)) return false;
        // Refdes matching is exact and takes the first match.
        var c = board.Components.FirstOrDefault(k => k.RefDes == refdes);
        if (c == null) return false;

        // Lepas sorotan net dulu supaya hanya komponen ini yang disorot.
        boardView.NetSorot.Clear();
        SelectComponent(c, true);
        RefreshNetLayerStyles();
        return true;
    }

    /// <summary>
    /// Sorot net <paramref name="net"/> + zoom ke komponen
    /// <paramref name="refdes"/> (bila ada).
    /// </summary>
    public bool PilihNetZoomKeKomponen(string net, string refdes)
    {
        if (board == null || string.IsNullOrEmpty(net) || !board.Nets.ContainsKey(net)) return false;
        // An empty or unknown refdes leaves c null, and the net is then highlighted without
        // zooming to a component.
        var c = string.IsNullOrEmpty(refdes) ? null : board.Components.FirstOrDefault(k => k.RefDes == refdes);

        boardView.NetSorot.Clear();
        // SelectNet is passed true only when no component was found.
        SelectNet(net, c == null);
        boardView.NetSorot[net] = ToSkColor(null);
        boardView.SelectedNet = null;
        // The component is set after SelectNet, so it stays selected alongside the net highlight.
        boardView.SelectedComponent = c;
        SaveNetHighlights();
        PropagateNetHighlights();
        // Parts with pads zoom to fit them, with padding from ComputeZoomPadding. Parts without
        // pads zoom to their centre with 8f.
        if (c != null && c.Pads.Count > 0) boardView.ZoomTo(c.Pads, ComputeZoomPadding(c));
        else if (c != null) boardView.ZoomToPoint(c.CenterX, c.CenterY, 8f);
        RefreshNetLayerStyles();
        boardView.InvalidateSurface();
        return true;
    }

    /// <summary>
    /// [1.12.2] Sorot SEMUA net yang terkait satu komponen, tiap net warna berbeda,
    /// lalu zoom ke komponen itu.
    /// </summary>
    public bool SorotSemuaNetKomponen(string refdes, IEnumerable<string> nets)
    {
        if (board == null) return false;
        var c = string.IsNullOrEmpty(refdes) ? null : board.Components.FirstOrDefault(k => k.RefDes == refdes);
        var hasil = new List<(string Net, Color Warna)>();
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Names are de-duplicated and must exist on the board. Colours are picked by position in
        // the accepted list, so skipped names do not use up a colour.
        if (nets != null)
            foreach (var n in nets)
                if (!string.IsNullOrEmpty(n) && board.Nets.ContainsKey(n) && set.Add(n))
                    hasil.Add((n, BoardDrawable.WarnaNet(hasil.Count)));
        // When no net is accepted, the method falls back to a plain component selection. It
        // returns false only when the component is also unknown.
        if (hasil.Count == 0) return c != null && PilihKomponenDariLuar(refdes);   // fallback
        // The pad-only flag is set before PilihNetBanyak, which leaves it unchanged.
        boardView.SorotPadSaja = _bolehJalur;
        PilihNetBanyak(hasil);             // SelectedNet=null + NetSorot isi semua warna
        // PilihNetBanyak clears the selected component, so it is assigned again afterwards.
        boardView.SelectedComponent = c;
        if (c != null && c.Pads.Count > 0) boardView.ZoomTo(c.Pads, ComputeZoomPadding(c));
        else if (c != null) boardView.ZoomToPoint(c.CenterX, c.CenterY, 8f);
        return true;
    }

    private static float ComputeZoomPadding(Component c)
    {
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var p in c.Pads)
        {
            if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
        }
        // The padding is half of the footprint's larger span, with a minimum of 3. Example: spans
        // of 10 by 4 give 5, and a span of 2 gives 1, which is raised to 3.
        return Math.Max(3f, 0.5f * Math.Max(maxX - minX, maxY - minY));
    }

    /// <summary>Pilih komponen: sorot, (opsional) zoom, dan tampilkan info komponen di panel.</summary>
    private void SelectComponent(Component? c, bool zoom)
    {
        // Choosing a component clears the net, pad and via selections.
        boardView.SelectedComponent = c;
        boardView.SelectedNet = null;
        boardView.SelectedPad = null;
        boardView.SelectedVia = null;
        if (zoom)
        {
            // Zooming here uses a fixed padding of 3f, not ComputeZoomPadding.
            if (c.Pads.Count > 0) boardView.ZoomTo(c.Pads, 3f);
            else boardView.ZoomToPoint(c.CenterX, c.CenterY, 8f);
        }
        boardView.InvalidateSurface();

        tlInfo.Text = "COMPONENT";
        tlBody.Text = c.DisplayName;
        tlNetInfo.IsVisible = false;
        // infoText is kept so SelectPad can append to it. An empty footprint shows a dash, and the
        // side line appears only for parts that are not on the top side.
        infoText = $"Footprint  {(c.Footprint.Length > 0 ? c.Footprint : "—")}\n" +
                   (c.Side != BoardSide.Top ? $"Side       {c.Side}\n" : "") +
                   $"Center     {c.CenterX:0.00}, {c.CenterY:0.00} mm\n" +
                   $"Pins       {c.Pads.Count}";
        tlNet.Text = infoText;
        detailGrid.IsVisible = false;

        SetInfoRows("Pin", "Net", "X", "Y", "Kategori");
        // One row per pad. The row colour depends on the owner's side, and the last column repeats
        // the component's footprint.
        SetResults(c.Pads.Select(p => new RowItem
        {
            C5Color = Color.FromUint(p.Owner.Side == BoardSide.Top ? 0xff00ffffu : 0xffff00ffu),
            Column1 = p.Number, Column2 = ShortNet(p.Net),
            Column3 = p.X.ToString("0.0"), Column4 = p.Y.ToString("0.0"), Column5 = p.Owner!.Footprint,
        }).ToList());
        // Tracing needs a single net, so it is disabled while a whole component is shown.
        traceButton.IsEnabled = false;
        copyNameButton.IsEnabled = true;
        infoPanel.IsVisible = true;

        // A component selection turns the pad-only highlight flag off.
        boardView.SorotPadSaja = false;
    }

    private void UpdateInfoNetPanel(string? net)
    {
        net = net?.Trim();
        // Skip GND: terlalu luas, info net tak berguna.
        bool skipGnd = !string.IsNullOrEmpty(net) &&
            (net == "GND" || net.StartsWith("GND_", StringComparison.Ordinal));
        bool kiriBolehNet = !string.IsNullOrEmpty(net) && !skipGnd
            && Controls.InfoNet.Aktif;
        // If the same net is already shown in a visible panel, nothing is rebuilt.
        if (kiriBolehNet && net == _netPanelKiriLast && netPanelKiri.IsVisible) return;
        _netPanelKiriLast = kiriBolehNet ? net : null;
        View? content = null;
        if (kiriBolehNet)
        {
            // If building the panel throws, content stays null, and the panel is cleared and
            // hidden.
            try { content = Controls.InfoNet.PanelTetap(net!, new KamusNet.Konteks(), null); }
            catch (Exception) { /* degrade: biarkan kotak kosong */ }
        }
        netPanelKiri.Content = content;
        netPanelKiri.IsVisible = content != null;
        // Row 6 of infoGrid takes 1.4 star while the net panel has content, and Auto otherwise.
        infoGrid.RowDefinitions[6].Height = content != null ? new GridLength(1.4, GridUnitType.Star) : GridLength.Auto;
    }

    private void SelectPad(Pad p)
    {
        UpdateInfoNetPanel(p.Net);
        boardView.SelectedPad = p;
        boardView.SorotPadSaja = false;   // klik pad → sorotan net penuh (bukan 1 titik)
        boardView.InvalidateSurface();

        traceButton.IsEnabled = p.Net.Length > 0;
        traceButton.Text = p.Net.Length > 0 ? "Trace " + p.Net : "Trace net";
        // Pad details are added only when the pad belongs to the component currently shown. They
        // are built from infoText each time, so repeated clicks do not pile up lines.
        bool sameComp = boardView.SelectedComponent == p.Owner;
        if (sameComp)   // info komponen ikut diperbarui dg pad yg diklik
        {
            string body = infoText;
            if (p.SizeA > 0) body += $"\nPad        {p.Number}  {FormatPadSize(p)}";
            if (p.Meas.Length > 0) body += $"\nUkur       {p.Meas}";
            if (p.Net.Length > 0 && board is not null)
            {
                // A net missing from Nets or NetTraces is counted as 0 instead of failing.
                int nPins = board.Nets.TryGetValue(p.Net, out var l) ? l.Count : 0;
                int nTrans = board.NetTraces.TryGetValue(p.Net, out var t) ? t.Count : 0;
                body += $"\nNet        {p.Net}  ({nPins} pins, {nTrans} traces)";
            }
            tlNet.Text = body;
        }

        // guardNetList is raised only while the list selection is set from code, then lowered. A
        // net not present in the list sets the selection to null.
        guardNetList = true;
        netListView.SelectedItem = (netListView.ItemsSource as List<RowItem>)?
            .FirstOrDefault(r => r.Column1 == p.Net);
        guardNetList = false;
    }

#endregion

    /// <summary>
    /// The angle suffix is added only when the angle is not a multiple of 360. Example: 90 adds " @
    /// 90°", while 0 and 360 add nothing. Sizes are shown with three decimals.
    /// </summary>
    private static string FormatPadSize(Pad p) =>
        $"{(p.Shape == PadShape.Round ? "round" : "rect")} {p.SizeA:0.000}×{p.SizeB:0.000} mm" +
        (p.Angle % 360f != 0f ? $" @ {p.Angle:0}°" : "");
}
