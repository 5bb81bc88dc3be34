/*
 * Shows one RF data set as two button lists: every block, ordered by class with antenna nets
 * after, and then the nets of the selected block in groups. Three fields hold the state: the
 * loaded data, the selected block ref and the focused net. Each call to LoadBlock, SelectBlock or
 * FocusNet rebuilds both lists from that state. A click on a net rebuilds only the net list.
 * Clicks are reported outward: a block or net click through NetSelected as (net, block), a group
 * header through GroupNetsSelected, and an antenna through MessageRaised.
 */
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.Controls;

/// <summary>Panel blok RF satu tipe (dari <c>.rf.json</c>): daftar blok menurut kelas, lalu net daya/kendali/clock/RF/IQ blok terpilih.</summary>
/// <remarks>Seperti PmicPanel, panel ini hanya melaporkan pilihan lewat <see cref="NetSelected"/> dan
/// <see cref="GroupNetsSelected"/>; yang membentuknya memutuskan apa yang dilakukan.</remarks>
public sealed class RfBlockView
{
    /// <summary>
    /// The arguments are (net, block ref). A block click sends an empty net and the block's ref.
    /// </summary>
    public Action<string, string> NetSelected;
    public Action<string, IList<string>> GroupNetsSelected;
    public Func<KamusNet.Konteks> ContextProvider;
    /// <summary>Net tanpa blok pemilik (antena) diminta untuk disorot.</summary>
    public Action<string> MessageRaised;
    public Func<Grid> ContentFactory;

    readonly VerticalStackLayout daftarBlok = new() { Spacing = 2 };
    readonly VerticalStackLayout daftarNet = new() { Spacing = 2 };
    readonly Label judul = new() { FontSize = 13, FontAttributes = FontAttributes.Bold };
    BerkasRf.Isi? isi;
    /// <summary>
    /// An empty string means nothing is selected. It is compared case-insensitively against block
    /// refs.
    /// </summary>
    string selectedBlock = "";
    string focusedNet = "";

    /// <summary>Ref blok yang sedang dipilih; kosong bila tidak ada.</summary>
    public string BlokTerpilih => selectedBlock;

    public View BuildContent()
    {
        judul.TextColor = Theme.Current.TextPrimary;
        // The theme colour of the title is set here only. LoadBlock later changes only its text.
        return new ScrollView { Content = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(8), Children = { judul, daftarBlok, daftarNet } } };
    }

    public void Load(BerkasRf.Isi? rf, string boardName) => LoadBlock(rf, boardName);

    /// <summary>Pasang data RF (null = kosongkan panel).</summary>
    public void LoadBlock(BerkasRf.Isi? rf, string boardName)
    {
        // The selection is reset because refs from the previous data may not exist in the new
        // data.
        isi = rf;
        selectedBlock = "";
        focusedNet = "";
        // The title uses the brand, then the type, with boardName used when there is no type. With
        // no brand and type "X1", " X1" trims to "X1". Null data gives an empty title.
        judul.Text = rf == null ? "" : ((rf.Merek ?? "") + " " + (rf.Tipe ?? boardName)).Trim();
        SusunBlok();
        SusunNet();
    }

    /// <summary>
    /// Finds the first block whose ref matches case-insensitively. It returns null when no data or
    /// block list is loaded.
    /// </summary>
    BerkasRf.Blok? Cari(string refDes) =>
        isi?.Blok?.FirstOrDefault(b => string.Equals(b.Ref, refDes, StringComparison.OrdinalIgnoreCase));

    public bool HasBlock(string refDes) => !string.IsNullOrEmpty(refDes) && Cari(refDes) != null;

    public void SelectBlock(string refDes)
    {
        // An unknown ref leaves the current selection and lists untouched.
        if (Cari(refDes) is not { } blok) return;
        // Stores the block's own spelling of the ref, so later comparisons match that spelling.
        selectedBlock = blok.Ref ?? "";
        focusedNet = "";
        SusunBlok();
        SusunNet();
    }

    /// <summary>Pilih blok lalu tandai satu netnya.</summary>
    public void FocusNet(string refDes, string net)
    {
        if (Cari(refDes) is not { } blok) return;
        selectedBlock = blok.Ref ?? "";
        focusedNet = net ?? "";
        SusunBlok();
        SusunNet();
    }

    /// <summary>Kelompok net blok (judul, daftar net) dalam urutan tampil.</summary>
    static List<(string Judul, List<string> Net)> Kelompok(BerkasRf.Blok b)
    {
        // Drops null and empty nets, then removes duplicates (case-sensitive) while keeping
        // first-seen order. A missing source list gives an empty list.
        static List<string> Ambil(IEnumerable<string?>? s) => s?.Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).Distinct().ToList() ?? new();
        // The group order is fixed. Groups left with no nets are removed, so no empty header is
        // shown.
        return new List<(string, List<string>)>
        {
            ("Daya", Ambil(b.Daya?.Select(d => d.Net))),
            ("Kendali", Ambil(b.Kendali?.Select(k => k.Net))),
            ("Clock", Ambil(b.Clock?.Select(c => c.Net))),
            ("RF", Ambil(b.Rf?.Select(p => p.Net))),
            ("IQ", Ambil(b.Iq?.Select(q => q.Net))),
        }.Where(k => k.Item2.Count > 0).ToList();
    }

    void SusunBlok()
    {
        daftarBlok.Children.Clear();
        if (isi?.Blok == null) return;
        // Kelas dikenal mengikuti UrutKelas; yang tak dikenal di belakang.
        foreach (var b in isi.Blok.OrderBy(b => { int i = Array.IndexOf(BerkasRf.UrutKelas, b.Kelas ?? ""); return i < 0 ? int.MaxValue : i; }))
        {
            string refDes = b.Ref ?? "";
            bool aktif = string.Equals(refDes, selectedBlock, StringComparison.OrdinalIgnoreCase);
            var tombol = new Button
            {
                Text = refDes + "  " + (b.Kelas ?? "") + (string.IsNullOrEmpty(b.Part) ? "" : "  " + b.Part),
                FontSize = 12,
                BackgroundColor = aktif ? Theme.Current.AccentSurface : Theme.Current.Control,
                TextColor = aktif ? Theme.Current.Accent : Theme.Current.TextPrimary,
            };
            // The ref is copied per loop pass, so each button selects its own block before
            // reporting it.
            tombol.Clicked += (_, _) => { SelectBlock(refDes); NetSelected?.Invoke("", refDes); };
            daftarBlok.Children.Add(tombol);
        }
        // Antenna nets have no owning block. They only raise a message and never change the
        // selection. Entries with an empty net are skipped.
        foreach (var ant in isi.Antena ?? new())
        {
            string net = ant.Net ?? "";
            if (net.Length == 0) continue;
            var tombol = new Button { Text = "ANT  " + net, FontSize = 12, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary };
            tombol.Clicked += (_, _) => MessageRaised?.Invoke(net);
            daftarBlok.Children.Add(tombol);
        }
    }

    void SusunNet()
    {
        daftarNet.Children.Clear();
        // Stops with an empty list when the selected ref matches no block.
        if (Cari(selectedBlock) is not { } blok) return;
        foreach (var (judulKelompok, nets) in Kelompok(blok))
        {
            var kepala = new Button { Text = judulKelompok + " (" + nets.Count + ")", FontSize = 12, FontAttributes = FontAttributes.Bold, BackgroundColor = Colors.Transparent, TextColor = Theme.Current.TextSecondary };
            // The handler reads selectedBlock when clicked. Every selection change rebuilds this
            // list, so the value is the block shown.
            kepala.Clicked += (_, _) => GroupNetsSelected?.Invoke(selectedBlock, nets);
            daftarNet.Children.Add(kepala);
            foreach (var net in nets)
            {
                bool fokus = string.Equals(net, focusedNet, StringComparison.OrdinalIgnoreCase);
                var baris = new Button
                {
                    Text = net,
                    FontSize = 12,
                    BackgroundColor = fokus ? Theme.Current.AccentSurface : Colors.Transparent,
                    TextColor = fokus ? Theme.Current.Accent : Theme.Current.TextPrimary,
                };
                // A click sets focus and rebuilds only the net list, leaving the block list as it
                // was, and then reports the net.
                baris.Clicked += (_, _) => { focusedNet = net; SusunNet(); NetSelected?.Invoke(net, selectedBlock); };
                daftarNet.Children.Add(baris);
            }
        }
    }
}
