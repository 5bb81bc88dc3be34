/*
 * Holds the active color palette in one static field and lets the app switch between a dark and a
 * light palette built from fixed hex values. Pakai saves the choice to Preferences, then Use swaps
 * the field and recomputes the Diagram colors, and finally Publish copies the palette into a
 * ResourceDictionary for XAML. Charts get ScottPlot colors converted on demand, and ThemeColors
 * reads the field on every access. Dictionary entries and Diagram values are snapshots taken at
 * switch time. Plot properties and ThemeColors always reflect the current field. Publish must
 * therefore follow Use, or XAML keeps the previous palette.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App;

/// Pusat warna aktif: satu sumber kebenaran untuk halaman dan logika. Grafik ScottPlot memakai pembungkus
/// berbeda (`ScottPlot.Color`), tidak boleh berwarna tetap terhadap tema.
public static class Theme
{
    /// <summary>
    /// Only Use sets Kind. Before the first call it holds default(ThemeKind), even though active
    /// already holds the dark palette.
    /// </summary>
    public static ThemeKind Kind { get; private set; }

    /// <summary>
    /// The field is read on each access, so the value reflects the most recent Use.
    /// </summary>
    public static Palette Current => active;
    /// <summary>
    /// Decides lightness from the active page background's relative luminance, not from Kind. The
    /// dark PageBg #0E1318 gives about 0.006 and the light #F7F8FA about 0.94, so only the light
    /// palette passes the 0.5 threshold.
    /// </summary>
    public static bool BidangTerang => Luminance(active.PageBg) > 0.5;

    /// <summary>
    /// Starts as the dark palette so readers work before any Use call. Diagram's static constructor
    /// reaches this field through BidangTerang, so it must already be set.
    /// </summary>
    static Palette active = Ultra();

    /// <summary>
    /// Weights the linearized channels with the standard sRGB luminance coefficients. MAUI channels
    /// are already on a 0–1 scale, so no division by 255 is needed.
    /// </summary>
    static double Luminance(Color c)
        => 0.2126 * ToLinear(c.Red) + 0.7152 * ToLinear(c.Green) + 0.0722 * ToLinear(c.Blue);

    /// <summary>
    /// Inverts the sRGB transfer curve. Values at or below 0.04045 use the linear segment, for
    /// example 0.02 becomes about 0.00155. Larger values use the power curve, so 0.5 becomes (0.555
    /// / 1.055)^2.4, about 0.214.
    /// </summary>
    internal static double ToLinear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    /// <summary>
    /// Swaps the palette in memory only: nothing is saved and no resource dictionary is touched.
    /// Pakai wraps this call with those steps.
    /// </summary>
    public static void Use(ThemeKind kind)
    {
        Kind = kind;
        // Any value other than Gelap selects the light palette, including values outside the named
        // members. A fresh palette object is built on every switch.
        active = kind == ThemeKind.Gelap ? Ultra() : Light();
        // This must run after active is replaced, because ApplyColors reads BidangTerang and the
        // palette. On the very first touch, Diagram's static constructor also runs ApplyColors, so
        // the work happens twice with the same result.
        Theme.Diagram.ApplyColors();
    }

    /// Preferensi yang tersimpan. Teks dan nilai preferensi harus tetap lama (`valrorio.tema`, 2=Gelap,
    /// 3=Terang) agar pilihan yang sudah ada tetap terbaca setelah aplikasi diperbarui.
    const string Key = "valrorio.tema";

    /// <summary>
    /// Returns Terang only when the stored integer is exactly 3. A missing key falls back to 2, and
    /// any other value, or an exception from Preferences, yields Gelap. Pakai writes (int)kind, so
    /// the round trip depends on ThemeKind.Terang casting to 3.
    /// </summary>
    public static ThemeKind Tersimpan
    {
        get
        {
            try
            {
                if (Preferences.Default.Get(Key, 2) == 3)
                    return ThemeKind.Terang;
            }
            catch { }
            return ThemeKind.Gelap;
        }
    }

    /// Menerapkan tema, menyimpan pilihannya, dan bila kamus sumber daya aplikasi diberikan,
    /// ikut memasang token-token bernama di sana sehingga semua XAML yang memakainya berganti
    /// bersamaan.
    public static void Pakai(ThemeKind kind, ResourceDictionary? target)
    {
        // Saving comes first, and a failure is swallowed, so the theme still applies for this
        // session even if the choice cannot be stored.
        try { Preferences.Default.Set(Key, (int)kind); } catch { }
        // Use must precede Publish, because Publish copies whatever palette active holds at that
        // moment.
        Use(kind);
        // A null dictionary skips publishing instead of reaching the ArgumentNullException in
        // Publish.
        if (target is not null) Publish(target);
    }

    /// <summary>
    /// Keeps the RGB channels and sets alpha to 0.8. It feeds only the Tembus tokens, for example
    /// dark Surface #161C24 at 80% opacity.
    /// </summary>
    static Color Translucent(Color b) => b.WithAlpha(0.8f);

    /// Memasang palet aktif sebagai token berwarna dan kuas berpasangan pada kamus sumber daya
    /// aplikasi. Nama harus sama persis dengan StaticResource di halaman, bilah gerbang, dan
    /// elemen yang mendapat ubin tema.
    public static void Publish(ResourceDictionary target)
    {
        // Direct callers must pass a dictionary; Pakai filters out null before calling.
        if (target is null) throw new ArgumentNullException(nameof(target));
        // The palette is read once, so every token written in this call comes from the same
        // palette.
        var p = active;
        // Every token is written as the raw Color under its name and as a new SolidColorBrush
        // under the name plus "Brush". The entries are values, so a later Use leaves them
        // unchanged until Publish runs again. Indexer assignment replaces existing keys, so
        // repeated calls overwrite entries rather than add new ones.
        target["PageBg"] = p.PageBg;                   target["PageBgBrush"] = new SolidColorBrush(p.PageBg);
        target["Surface"] = p.Surface;                  target["SurfaceBrush"] = new SolidColorBrush(p.Surface);
        target["SurfaceStroke"] = p.SurfaceStroke;      target["SurfaceStrokeBrush"] = new SolidColorBrush(p.SurfaceStroke);
        target["Control"] = p.Control;                  target["ControlBrush"] = new SolidColorBrush(p.Control);
        target["ControlQuiet"] = p.ControlQuiet;        target["ControlQuietBrush"] = new SolidColorBrush(p.ControlQuiet);
        target["Selected"] = p.Selected;                target["SelectedBrush"] = new SolidColorBrush(p.Selected);
        target["CellStroke"] = p.CellStroke;            target["CellStrokeBrush"] = new SolidColorBrush(p.CellStroke);
        target["Divider"] = p.Divider;                  target["DividerBrush"] = new SolidColorBrush(p.Divider);
        // The three Tembus pairs are derived rather than stored in the palette. Each brush gets
        // its own Translucent result with the same 0.8 alpha.
        target["SurfaceTembus"] = Translucent(p.Surface);             target["SurfaceTembusBrush"] = new SolidColorBrush(Translucent(p.Surface));
        target["ControlTembus"] = Translucent(p.Control);             target["ControlTembusBrush"] = new SolidColorBrush(Translucent(p.Control));
        target["ControlQuietTembus"] = Translucent(p.ControlQuiet);   target["ControlQuietTembusBrush"] = new SolidColorBrush(Translucent(p.ControlQuiet));
        target["PlotBg"] = p.PlotBg;                    target["PlotBgBrush"] = new SolidColorBrush(p.PlotBg);
        target["TextPrimary"] = p.TextPrimary;          target["TextPrimaryBrush"] = new SolidColorBrush(p.TextPrimary);
        target["TextSecondary"] = p.TextSecondary;      target["TextSecondaryBrush"] = new SolidColorBrush(p.TextSecondary);
        target["TextMuted"] = p.TextMuted;              target["TextMutedBrush"] = new SolidColorBrush(p.TextMuted);
        target["TextDim"] = p.TextDim;                  target["TextDimBrush"] = new SolidColorBrush(p.TextDim);
        target["TextFaint"] = p.TextFaint;              target["TextFaintBrush"] = new SolidColorBrush(p.TextFaint);
        target["TextGhost"] = p.TextGhost;              target["TextGhostBrush"] = new SolidColorBrush(p.TextGhost);
        target["AccentText"] = p.AccentText;            target["AccentTextBrush"] = new SolidColorBrush(p.AccentText);
        target["Accent"] = p.Accent;                    target["AccentBrush"] = new SolidColorBrush(p.Accent);
        target["AccentSoft"] = p.AccentSoft;            target["AccentSoftBrush"] = new SolidColorBrush(p.AccentSoft);
        target["AccentDeep"] = p.AccentDeep;            target["AccentDeepBrush"] = new SolidColorBrush(p.AccentDeep);
        target["AccentSurface"] = p.AccentSurface;      target["AccentSurfaceBrush"] = new SolidColorBrush(p.AccentSurface);
        target["AccentStroke"] = p.AccentStroke;        target["AccentStrokeBrush"] = new SolidColorBrush(p.AccentStroke);
        target["WarnAccent"] = p.WarnAccent;            target["WarnAccentBrush"] = new SolidColorBrush(p.WarnAccent);
        target["WarnStroke"] = p.WarnStroke;            target["WarnStrokeBrush"] = new SolidColorBrush(p.WarnStroke);
        target["WarnBg"] = p.WarnBg;                    target["WarnBgBrush"] = new SolidColorBrush(p.WarnBg);
        target["WarnBgDeep"] = p.WarnBgDeep;            target["WarnBgDeepBrush"] = new SolidColorBrush(p.WarnBgDeep);
        // The same Color-plus-Brush rule applies here. The two brushes are just written on the
        // next lines.
        target["WarnBody"] = p.WarnBody;                target["GoodBody"] = p.GoodBody;
        target["WarnBodyBrush"] = new SolidColorBrush(p.WarnBody);
        target["GoodBodyBrush"] = new SolidColorBrush(p.GoodBody);
        target["Danger"] = p.Danger;                    target["DangerBrush"] = new SolidColorBrush(p.Danger);
        target["DangerSoft"] = p.DangerSoft;            target["DangerSoftBrush"] = new SolidColorBrush(p.DangerSoft);
        target["DangerStroke"] = p.DangerStroke;        target["DangerStrokeBrush"] = new SolidColorBrush(p.DangerStroke);
        target["DangerBg"] = p.DangerBg;                target["DangerBgBrush"] = new SolidColorBrush(p.DangerBg);
        target["DangerControl"] = p.DangerControl;      target["DangerControlBrush"] = new SolidColorBrush(p.DangerControl);
        target["DangerControlText"] = p.DangerControlText; target["DangerControlTextBrush"] = new SolidColorBrush(p.DangerControlText);
        target["DangerBody"] = p.DangerBody;            target["DangerBodyBrush"] = new SolidColorBrush(p.DangerBody);
        target["CurrentColor"] = p.CurrentColor;        target["CurrentColorBrush"] = new SolidColorBrush(p.CurrentColor);
        target["VoltageColor"] = p.VoltageColor;        target["VoltageColorBrush"] = new SolidColorBrush(p.VoltageColor);
        target["DiodeReading"] = p.DiodeReading;        target["DiodeReadingBrush"] = new SolidColorBrush(p.DiodeReading);
        target["ActiveReading"] = p.ActiveReading;      target["ActiveReadingBrush"] = new SolidColorBrush(p.ActiveReading);
        target["DummyGood"] = p.DummyGood;              target["DummyGoodBrush"] = new SolidColorBrush(p.DummyGood);
        target["GaugeFaceHigh"] = p.GaugeFaceHigh;      target["GaugeFaceHighBrush"] = new SolidColorBrush(p.GaugeFaceHigh);
        target["GaugeFaceLow"] = p.GaugeFaceLow;        target["GaugeFaceLowBrush"] = new SolidColorBrush(p.GaugeFaceLow);
        target["GaugeRim"] = p.GaugeRim;                target["GaugeRimBrush"] = new SolidColorBrush(p.GaugeRim);
        target["GaugeTrack"] = p.GaugeTrack;            target["GaugeTrackBrush"] = new SolidColorBrush(p.GaugeTrack);
        target["GaugeTick"] = p.GaugeTick;              target["GaugeTickBrush"] = new SolidColorBrush(p.GaugeTick);
        target["GaugeLabel"] = p.GaugeLabel;            target["GaugeLabelBrush"] = new SolidColorBrush(p.GaugeLabel);
        target["VerdictWithin"] = p.VerdictWithin;      target["VerdictWithinBrush"] = new SolidColorBrush(p.VerdictWithin);
        target["VerdictWithinBg"] = p.VerdictWithinBg;  target["VerdictWithinBgBrush"] = new SolidColorBrush(p.VerdictWithinBg);
        target["VerdictWithinStroke"] = p.VerdictWithinStroke; target["VerdictWithinStrokeBrush"] = new SolidColorBrush(p.VerdictWithinStroke);
        target["VerdictDeviating"] = p.VerdictDeviating; target["VerdictDeviatingBrush"] = new SolidColorBrush(p.VerdictDeviating);
        target["VerdictDeviatingBg"] = p.VerdictDeviatingBg; target["VerdictDeviatingBgBrush"] = new SolidColorBrush(p.VerdictDeviatingBg);
        target["VerdictDeviatingStroke"] = p.VerdictDeviatingStroke; target["VerdictDeviatingStrokeBrush"] = new SolidColorBrush(p.VerdictDeviatingStroke);
        target["VerdictOutside"] = p.VerdictOutside;    target["VerdictOutsideBrush"] = new SolidColorBrush(p.VerdictOutside);
        target["VerdictOutsideBg"] = p.VerdictOutsideBg; target["VerdictOutsideBgBrush"] = new SolidColorBrush(p.VerdictOutsideBg);
        target["VerdictOutsideStroke"] = p.VerdictOutsideStroke; target["VerdictOutsideStrokeBrush"] = new SolidColorBrush(p.VerdictOutsideStroke);
        // The four Scope colors have identical hex values in both palettes, so these tokens do not
        // change when the theme switches.
        target["ScopeScreen"] = p.ScopeScreen;          target["ScopeScreenBrush"] = new SolidColorBrush(p.ScopeScreen);
        // ScopeGrid is written only as a Color; no ScopeGridBrush key is set.
        target["ScopeGrid"] = p.ScopeGrid;              target["ScopeCh1"] = p.ScopeCh1;
        target["ScopeCh1Brush"] = new SolidColorBrush(p.ScopeCh1); target["ScopeCh2"] = p.ScopeCh2;
        target["ScopeCh2Brush"] = new SolidColorBrush(p.ScopeCh2);
    }

    /// Konversi MAUI-ke-ScottPlot. Alpha pada ScottPlot adalah byte; kanal warna dibaca dari
    /// Color MAUI yang sudah memakai skala 0–1.
    public static ScottPlot.Color Plot(Color? c) => Plot(c, 0xFF);
    /// <summary>
    /// Scales each 0–1 channel by 255 and rounds. Red 0.5 gives 127.5, which Math.Round's default
    /// to-even rule turns into 128. The source color's own alpha is ignored and only the alpha
    /// argument is used, so Tembus colors lose their translucency here. A null color becomes black
    /// with the given alpha.
    /// </summary>
    public static ScottPlot.Color Plot(Color? c, byte alpha)
        => c is null ? new ScottPlot.Color(0, 0, 0, alpha)
                     : new ScottPlot.Color((byte)Math.Round(c.Red * 255), (byte)Math.Round(c.Green * 255),
                                           (byte)Math.Round(c.Blue * 255), alpha);
    /// Garis, skala, label, dan grid dibaca dari token aktif. Nilai inputnya selalu langsung dari
    /// Gelap atau Terang; tema grafik tidak punya cabang warna tetap.
    public static ScottPlot.Color PlotAxis => Plot(active.TextGhost);
    /// <summary>
    /// Uses the same TextGhost color as the axis with alpha 0x28, which is 40 of 255, about 16%
    /// opacity. These properties are recomputed on each read, so a chart must read them again after
    /// a theme switch.
    /// </summary>
    public static ScottPlot.Color PlotGridMajor => Plot(active.TextGhost, 0x28);
    /// <summary>
    /// Alpha 0x14 is 20 of 255, half the major grid's opacity, about 8%.
    /// </summary>
    public static ScottPlot.Color PlotGridMinor => Plot(active.TextGhost, 0x14);
    /// <summary>
    /// Maps to pure black in the dark palette and pure white in the light one.
    /// </summary>
    public static ScottPlot.Color PlotBackground => Plot(active.PlotBg);

    /// <summary>
    /// Builds the dark palette with new Color objects on every call. Both Use and the field
    /// initializer call this, so edits here affect startup and every later switch.
    /// </summary>
    static Palette Ultra() => new()
    {
        PageBg = Color.FromArgb("#0E1318"), Surface = Color.FromArgb("#161C24"), SurfaceStroke = Color.FromArgb("#2E3846"),
        Control = Color.FromArgb("#1E2631"), ControlQuiet = Color.FromArgb("#121820"), Selected = Color.FromArgb("#33254A"),
        CellStroke = Color.FromArgb("#3C4757"), Divider = Color.FromArgb("#232B36"), PlotBg = Color.FromArgb("#000000"),
        TextPrimary = Color.FromArgb("#F2F4F8"), TextSecondary = Color.FromArgb("#D5DAE3"), TextMuted = Color.FromArgb("#B3BAC6"),
        TextDim = Color.FromArgb("#97A0AE"), TextGhost = Color.FromArgb("#7C8593"), TextFaint = Color.FromArgb("#5F6774"),
        AccentText = Color.FromArgb("#FFFFFF"), Accent = Color.FromArgb("#C77DFF"), AccentSoft = Color.FromArgb("#DBA8FF"),
        AccentDeep = Color.FromArgb("#3A1D55"), AccentSurface = Color.FromArgb("#251633"), AccentStroke = Color.FromArgb("#AF44F0"),
        WarnAccent = Color.FromArgb("#FFC46B"), WarnStroke = Color.FromArgb("#3A2A12"),
        WarnBg = Color.FromArgb("#1A1206"), WarnBgDeep = Color.FromArgb("#12100A"),
        WarnBody = Color.FromArgb("#D6C7AE"), GoodBody = Color.FromArgb("#7BC7A0"),
        Danger = Color.FromArgb("#FF7B7B"), DangerSoft = Color.FromArgb("#FF9B9B"), DangerStroke = Color.FromArgb("#4A1F1F"),
        DangerBg = Color.FromArgb("#1F0E0E"), DangerControl = Color.FromArgb("#2A161A"),
        DangerControlText = Color.FromArgb("#E0A0A8"), DangerBody = Color.FromArgb("#E0BDBD"),
        CurrentColor = Color.FromArgb("#409CFF"), VoltageColor = Color.FromArgb("#FF5252"),
        DiodeReading = Color.FromArgb("#1E66FF"), ActiveReading = Color.FromArgb("#FF2D2D"), DummyGood = Color.FromArgb("#5BE55B"),
        GaugeFaceHigh = Color.FromArgb("#1E2631"), GaugeFaceLow = Color.FromArgb("#121820"),
        GaugeRim = Color.FromArgb("#AF44F0"), GaugeTrack = Color.FromArgb("#C77DFF"), GaugeTick = Color.FromArgb("#C77DFF"),
        GaugeLabel = Color.FromArgb("#7C8593"),
        VerdictWithin = Color.FromArgb("#5BE55B"), VerdictWithinBg = Color.FromArgb("#0C2415"), VerdictWithinStroke = Color.FromArgb("#1E5C33"),
        VerdictDeviating = Color.FromArgb("#6BA8FF"), VerdictDeviatingBg = Color.FromArgb("#0C1A33"), VerdictDeviatingStroke = Color.FromArgb("#1E3E7A"),
        VerdictOutside = Color.FromArgb("#FF7B7B"), VerdictOutsideBg = Color.FromArgb("#2A0F12"), VerdictOutsideStroke = Color.FromArgb("#6E2027"),
        ScopeScreen = Color.FromArgb("#2B1116"), ScopeGrid = Color.FromArgb("#7E5A5E"), ScopeCh1 = Color.FromArgb("#F2E23C"), ScopeCh2 = Color.FromArgb("#35C6EE"),
    };

    /// <summary>
    /// This is the light counterpart with the same property set. Its PageBg must stay above 0.5
    /// luminance, about 0.94 now, or BidangTerang and every Diagram color would treat it as dark.
    /// </summary>
    static Palette Light() => new()
    {
        PageBg = Color.FromArgb("#F7F8FA"), Surface = Color.FromArgb("#FFFFFF"), SurfaceStroke = Color.FromArgb("#CBD4DE"),
        Control = Color.FromArgb("#EFF1F6"), ControlQuiet = Color.FromArgb("#F4F6F9"), Selected = Color.FromArgb("#E4D5FB"),
        CellStroke = Color.FromArgb("#B9C3CF"), Divider = Color.FromArgb("#E4E9EF"), PlotBg = Color.FromArgb("#FFFFFF"),
        TextPrimary = Color.FromArgb("#0B1020"), TextSecondary = Color.FromArgb("#3A4760"), TextMuted = Color.FromArgb("#4E5B72"),
        TextDim = Color.FromArgb("#66738A"), TextGhost = Color.FromArgb("#7E8AA0"), TextFaint = Color.FromArgb("#9AA4B5"),
        AccentText = Color.FromArgb("#2A0A5C"), Accent = Color.FromArgb("#740EFC"), AccentSoft = Color.FromArgb("#5E0BD1"),
        AccentDeep = Color.FromArgb("#DCC9FD"), AccentSurface = Color.FromArgb("#F1EAFE"), AccentStroke = Color.FromArgb("#A46BF7"),
        WarnAccent = Color.FromArgb("#5E6B14"), WarnStroke = Color.FromArgb("#C9CE9E"),
        WarnBg = Color.FromArgb("#F4F6E2"), WarnBgDeep = Color.FromArgb("#FAFBF0"),
        WarnBody = Color.FromArgb("#4A5210"), GoodBody = Color.FromArgb("#2C6349"),
        Danger = Color.FromArgb("#B02020"), DangerSoft = Color.FromArgb("#C23A3A"), DangerStroke = Color.FromArgb("#E8B4B4"),
        DangerBg = Color.FromArgb("#FBEAEA"), DangerControl = Color.FromArgb("#F7DCDC"),
        DangerControlText = Color.FromArgb("#8A2020"), DangerBody = Color.FromArgb("#8A3A3A"),
        CurrentColor = Color.FromArgb("#1256B0"), VoltageColor = Color.FromArgb("#B02020"),
        DiodeReading = Color.FromArgb("#12409C"), ActiveReading = Color.FromArgb("#B01818"), DummyGood = Color.FromArgb("#1F7A3A"),
        GaugeFaceHigh = Color.FromArgb("#EFF1F6"), GaugeFaceLow = Color.FromArgb("#F7F8FA"),
        GaugeRim = Color.FromArgb("#8B2AF5"), GaugeTrack = Color.FromArgb("#740EFC"), GaugeTick = Color.FromArgb("#740EFC"),
        GaugeLabel = Color.FromArgb("#7E8AA0"),
        VerdictWithin = Color.FromArgb("#1F7A3A"), VerdictWithinBg = Color.FromArgb("#E6F4EA"), VerdictWithinStroke = Color.FromArgb("#A8D8B8"),
        VerdictDeviating = Color.FromArgb("#1F4FA8"), VerdictDeviatingBg = Color.FromArgb("#E6EDF8"), VerdictDeviatingStroke = Color.FromArgb("#AFC4E8"),
        VerdictOutside = Color.FromArgb("#B02020"), VerdictOutsideBg = Color.FromArgb("#FBEAEA"), VerdictOutsideStroke = Color.FromArgb("#E8B4B4"),
        ScopeScreen = Color.FromArgb("#2B1116"), ScopeGrid = Color.FromArgb("#7E5A5E"), ScopeCh1 = Color.FromArgb("#F2E23C"), ScopeCh2 = Color.FromArgb("#35C6EE"),
    };

    /// Diagram papan dibangun di kode, bukan lewat sumber daya XAML. Warnanya dibaca dari
    /// properti statis di sini, yang dihitung ulang setiap kali tema berganti.
    ///
    /// Pola: `Dynamic(warnaGelap, warnaTerang, BidangTerang)`.
    public static class Diagram
    {
        /// <summary>
        /// This runs ApplyColors on the first access to Diagram, so the properties are filled
        /// before any Use call. At that point they take the dark values, because active starts as
        /// the dark palette.
        /// </summary>
        static Diagram() => ApplyColors();

        /// Dipanggil ulang setiap tema berganti (`Use`), sehingga semua warna di bawah mengikuti
        /// palet aktif.
        internal static void ApplyColors()
        {
            // Lightness is computed once per pass, so every property below comes from the same
            // side of each pair.
            bool light = BidangTerang;
            // Each Dynamic call takes the first (dark) string when light is false and the second
            // when it is true.
            ProvenFill = Dynamic("#0C2A1D", "#D8F0E2", light);
            ProvenStroke = Dynamic("#3DEC9A", "#15723E", light);
            ProvenLabel = Dynamic("#E8FBF1", "#0B3B22", light);
            SuspectFill = Dynamic("#4A0F0F", "#FBD9D6", light);
            SuspectStroke = Dynamic("#FF3B30", "#C0211A", light);
            SuspectHover = Dynamic("#6B1616", "#F5BEB9", light);
            SuspectLabel = Dynamic("#FFF0EE", "#5E1310", light);
            ImbasFill = Dynamic("#3A3410", "#F3EAC0", light);
            ImbasStroke = Dynamic("#D8C531", "#7D6B0A", light);
            ImbasHover = Dynamic("#524917", "#E9DC9E", light);
            ImbasLabel = Dynamic("#FDF7DC", "#3D3506", light);
            RuasCatu = Dynamic("#C4763C", "#9A5216", light);
            RuasData = Dynamic("#5A8FC4", "#2B5C9C", light);
            RuasClock = Dynamic("#6FC9A8", "#136B50", light);
            RuasLain = Dynamic("#B06898", "#8C3C70", light);
            LencanaCatu = Dynamic("#3A2C14", "#F6E7D8", light);
            LencanaData = Dynamic("#123549", "#E0EAF7", light);
            LencanaClock = Dynamic("#12352B", "#DBEFE7", light);
            LencanaLain = Dynamic("#301A2B", "#F6E3F0", light);
            LabelFungsi = Dynamic("#A6B8FF", "#3647B8", light);
            LabelKhas = Dynamic("#FFC46B", "#8A5805", light);
            LabelGagal = Dynamic("#FF9A93", "#B0352D", light);
            LabelUkur = Dynamic("#7FE0B0", "#156B48", light);
            BodyKhas = Dynamic("#E4D2B4", "#4A3D28", light);
            BodyGagal = Dynamic("#EDC4BF", "#5A332E", light);
            KartuNetSinyal = Dynamic("#E8A94F", "#8A5805", light);
            KartuNetGnd = Dynamic("#9AA6B2", "#46535E", light);
            KartuNetNc = Dynamic("#918679", "#6B6054", light);
            BacaDioda = Dynamic("#7EE0A3", "#156B48", light);
            BacaVolt = Dynamic("#FFC857", "#7A5200", light);
            DieCharger = Dynamic("#46A08C", "#1C6B5B", light);
            DiePmic = Dynamic("#5B7FB0", "#2E5582", light);
            DieSoc = Dynamic("#9B7AD1", "#5B3E96", light);
            DieDram = Dynamic("#C08A4A", "#7A5320", light);
            DieStor = Dynamic("#9A7F6A", "#5E4A38", light);
            DieTepiCharger = Dynamic("#3D8577", "#2A7A67", light);
            DieTepiPmic = Dynamic("#4F6A8D", "#3B6490", light);
            DieTepiSoc = Dynamic("#6F5F9C", "#6A51A3", light);
            DieTepiDram = Dynamic("#9A7040", "#8A5E28", light);
            DieTepiStor = Dynamic("#7D6858", "#6F5742", light);
            RelBus = Dynamic("#57B3C4", "#1A6E7E", light);
            RelTegangan = Dynamic("#FF7A7A", "#B83030", light);
            RelKendali = Dynamic("#FFA8DC", "#9C3A78", light);
            RelData = Dynamic("#8CC6FF", "#2A5F96", light);
            RelHentiFill = Dynamic("#2B1417", "#FBDCD9", light);
            RelHentiStroke = Dynamic("#E5484D", "#B3231B", light);
            RelHentiLabel = Dynamic("#F0A0A2", "#6E1713", light);
            // RelSampaiStroke and RelProvenStroke use identical hex pairs, so each one resolves to
            // the same color as the other.
            RelSampaiStroke = Dynamic("#328752", "#1C6B3C", light);
            RelSampaiLabel = Dynamic("#8FDC9F", "#145B30", light);
            RelImbasLuar = Dynamic("#F5A524", "#8A5F05", light);
            RelImbasLuarLabel = Dynamic("#F0C37A", "#5E4108", light);
            RelImbasDalam = Dynamic("#A4553C", "#8A3A22", light);
            RelImbasDalamLabel = Dynamic("#E0A08C", "#6A3322", light);
            RelProvenStroke = Dynamic("#328752", "#1C6B3C", light);
            RelProvenLabel = Dynamic("#A9DCBC", "#14532E", light);
            // This is the only Diagram color taken from the palette instead of a literal pair:
            // TextFaint when light, SurfaceStroke when dark. It therefore follows any edit to
            // those palette entries.
            MukaBawah = light ? active.TextFaint : active.SurfaceStroke;
        }

        /// <summary>
        /// Parses the chosen hex string on each call, so every ApplyColors pass creates new Color
        /// objects.
        /// </summary>
        static Color Dynamic(string dark, string light, bool lightness)
            => Color.FromArgb(lightness ? light : dark);

        /// <summary>
        /// Only ApplyColors assigns these properties, and it replaces their values. Code that kept
        /// a reference to an earlier Color keeps the old shade after a switch.
        /// </summary>
        public static Color ProvenFill { get; private set; }
        public static Color ProvenStroke { get; private set; }
        public static Color ProvenLabel { get; private set; }
        public static Color SuspectFill { get; private set; }
        public static Color SuspectStroke { get; private set; }
        public static Color SuspectHover { get; private set; }
        public static Color SuspectLabel { get; private set; }
        public static Color ImbasFill { get; private set; }
        public static Color ImbasStroke { get; private set; }
        public static Color ImbasHover { get; private set; }
        public static Color ImbasLabel { get; private set; }

        /// <summary>
        /// The Ruas and Lencana groups each have four entries, and each group is set from its own
        /// pair list in ApplyColors.
        /// </summary>
        public static Color RuasCatu { get; private set; }
        public static Color RuasData { get; private set; }
        public static Color RuasClock { get; private set; }
        public static Color RuasLain { get; private set; }
        public static Color LencanaCatu { get; private set; }
        public static Color LencanaData { get; private set; }
        public static Color LencanaClock { get; private set; }
        public static Color LencanaLain { get; private set; }
        public static Color LabelFungsi { get; private set; }

        public static Color LabelKhas { get; private set; }
        public static Color LabelGagal { get; private set; }

        public static Color LabelUkur { get; private set; }

        public static Color BodyKhas { get; private set; }
        public static Color BodyGagal { get; private set; }

        /// <summary>
        /// These three share the same rule: dark and light hex strings chosen by BidangTerang at
        /// switch time.
        /// </summary>
        public static Color KartuNetSinyal { get; private set; }
        public static Color KartuNetGnd { get; private set; }
        public static Color KartuNetNc { get; private set; }

        public static Color BacaDioda { get; private set; }
        public static Color BacaVolt { get; private set; }

        /// <summary>
        /// Each Die color has a DieTepi entry with the same suffix, and each is set from its own
        /// hex pair.
        /// </summary>
        public static Color DieCharger { get; private set; }
        public static Color DiePmic { get; private set; }
        public static Color DieSoc { get; private set; }
        public static Color DieDram { get; private set; }
        public static Color DieStor { get; private set; }
        public static Color DieTepiCharger { get; private set; }
        public static Color DieTepiPmic { get; private set; }
        public static Color DieTepiSoc { get; private set; }
        public static Color DieTepiDram { get; private set; }
        public static Color DieTepiStor { get; private set; }

        /// <summary>
        /// The Rel group holds the largest number of pairs. Each is assigned once per ApplyColors
        /// pass, in the order listed there.
        /// </summary>
        public static Color RelBus { get; private set; }
        public static Color RelTegangan { get; private set; }
        public static Color RelKendali { get; private set; }
        public static Color RelData { get; private set; }
        public static Color RelHentiFill { get; private set; }
        public static Color RelHentiStroke { get; private set; }
        public static Color RelHentiLabel { get; private set; }
        public static Color RelSampaiStroke { get; private set; }
        public static Color RelSampaiLabel { get; private set; }
        public static Color RelImbasLuar { get; private set; }
        public static Color RelImbasLuarLabel { get; private set; }
        public static Color RelImbasDalam { get; private set; }
        public static Color RelImbasDalamLabel { get; private set; }
        public static Color RelProvenStroke { get; private set; }
        public static Color RelProvenLabel { get; private set; }

        /// <summary>
        /// Unlike its neighbors, this value depends on palette entries, so changing TextFaint or
        /// SurfaceStroke also changes it.
        /// </summary>
        public static Color MukaBawah { get; private set; }

    }

    /// Pintasan warna palet aktif untuk halaman yang membaca token langsung; dibaca ulang tiap akses.
    public static class ThemeColors
    {
        /// <summary>
        /// These are computed on every access, so they follow Use immediately, without the
        /// republishing that dictionary entries need.
        /// </summary>
        public static Color PageBg => active.PageBg;
        public static Color Surface => active.Surface;
        public static Color SurfaceStroke => active.SurfaceStroke;
        public static Color Control => active.Control;
        public static Color ControlQuiet => active.ControlQuiet;
        public static Color Selected => active.Selected;
        public static Color TextPrimary => active.TextPrimary;
        public static Color TextDim => active.TextDim;
        /// <summary>
        /// Only these nine tokens are exposed here; any other palette entry is reached through
        /// Current.
        /// </summary>
        public static Color Accent => active.Accent;
    }
}
