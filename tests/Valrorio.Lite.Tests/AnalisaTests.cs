using PmicDiagram;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>Analisa, peta PMIC/boot dan papan, lewat papan contoh di stubs/Server/content.</summary>
public class AnalisaTests
{
    static string Contoh(string jalur, [System.Runtime.CompilerServices.CallerFilePath] string sumber = "")
    {
        var d = new DirectoryInfo(Path.GetDirectoryName(sumber)!);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "Valrorio.sln"))) d = d.Parent;
        return Path.Combine(d!.FullName, "stubs/Server/content/boards/8dca7fe985c36d4702a5245c", jalur);
    }

    static BerkasPmic.BoardDocument Pmic() => BerkasPmic.Proses(
        File.ReadAllText(Contoh("ringan/PmicFiles/PapanDemo.pmic.json")),
        File.ReadAllText(Contoh("ringan/PmicFiles/PapanDemo.pmic.edit.json")));

    [Fact]
    public void AnalisaRekamanBoot()
    {
        // Diam 0.3 s, lonjakan, dataran 40 mA, undakan 120 mA lalu aktif bergelombang.
        var t = new List<double>(); var a = new List<double>();
        for (int i = 0; i < 3000; i++)
        {
            double s = i * 0.001;
            t.Add(s);
            a.Add(s < 0.3 ? 0.2 : s < 0.32 ? 300 : s < 0.9 ? 40 : s < 1.6 ? 120 : 180 + 30 * Math.Sin(i * 0.3));
        }
        var h = JalankanAnalisa.DariLarik(t.ToArray(), a.ToArray(), "uji");
        Assert.True(h.Ok, h.Galat);
        // Each step of the input is one power state, at its time and level, all in one boot attempt.
        Assert.Equal(new[] { (SegmentKind.Idle, 0d, 0.2), (SegmentKind.Plateau, 300, 300), (SegmentKind.Plateau, 319, 40), (SegmentKind.Plateau, 900, 120), (SegmentKind.Active, 1597, 179.7) },
            h.Garis.Entries.Select(e => (e.Segment.Kind, e.Segment.StartMilliseconds, Math.Round(e.Segment.LevelMilliAmps, 1))));
        Assert.Single(h.Garis.Attempts);
        // Still changing at the end: "booted, then stopped" is shown, the phases reached F3 and none is called the stop.
        Assert.Equal("P6", Assert.Single(h.Pola.Shown).Id);
        Assert.Equal(3, h.Fase.ReachedPhase);
        Assert.Equal(-1, h.Fase.StoppedAtPhase);
        Assert.Equal(BlockState.Proven, h.Keadaan.Blok["pmic"]);
        Assert.Equal(BlockState.Untested, h.Keadaan.Blok["kernel"]);

        var kosong = JalankanAnalisa.DariLarik(new double[0], new double[0], "kosong");
        Assert.False(kosong.Ok);
        Assert.Equal(Valrorio.Lite.App.Bahasa.Translate("Rekaman di layar berisi kurang dari dua titik."), kosong.Galat);
        Assert.False(JalankanAnalisa.DariTeks("", "x").Ok);
    }

    [Fact]
    public void PetaBootPapanContoh()
    {
        var peta = PetaBoot.Susun(Pmic());
        Assert.NotNull(peta);
        Assert.Contains(peta.Stasiun, s => s.Net == "VPROC");
        // Tanpa IC berkelas jangkar (SoC) tidak ada peta.
        var tanpaSoc = Pmic();
        tanpaSoc.Ic.RemoveAll(i => i.Kelas == "SoC");
        Assert.Null(PetaBoot.Susun(tanpaSoc));
    }

    [Fact]
    public void PetaPmicDariBerkas()
    {
        var doc = Pmic();
        // Suntingan: nilai ditimpa, baris dihapus.
        Assert.Equal("2.8", doc.Rail.Find(r => r.Net == "VEMC").Nilai);
        Assert.DoesNotContain(doc.Baris, b => b.Ic == "U1000" && b.Netname == "LCM_RST");

        string svg = PowerMapBuilder.BuildSvg(doc);
        Assert.Contains("<svg", svg);
        Assert.Contains("U2000", svg);
        string ui = UiMapDiagramBuilder.RenderDiagram(doc);
        Assert.Contains("</body>", ui);

        // Papan bukan "lapis": peta umum per tab; tab tanpa baris memberi halaman pesan.
        doc.Mesin = "";
        Assert.Contains("data-net=\"VPROC\"", PowerMapBuilder.BuildSvg(doc));
        Assert.Contains("class=\"pesan\"", PmicRenderer.RenderBoard(doc, "rf"));
    }

    [Fact]
    public void BerkasPmicRusak()
    {
        Assert.Null(BerkasPmic.Urai("{ bukan json"));
        Assert.Null(BerkasPmic.Urai(""));
        Assert.Null(BerkasPmic.Proses("[1,2]", ""));
        var doc = BerkasPmic.Urai("{\"baris\":[{\"ic\":\"U1\",\"netname\":\"A\",\"arah\":\"keluar\"}]}");
        Assert.Equal("out", BerkasPmic.Baru(doc.Baris[0].Arah));
        // Suntingan rusak dilewati; dokumen tetap.
        BerkasPmic.Terap(doc, BerkasPmic.UraiSunting("{rusak"));
        Assert.Single(doc.Baris);
        // Berkas data yang tidak ada: daftar kosong dan alasannya.
        Assert.Empty(CsvRingkas.Baca(Contoh("tidak-ada.csv"), out string masalah));
        Assert.NotEmpty(masalah);
    }

    [Fact]
    public void MuatBoardJson()
    {
        using var f = File.OpenRead(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json"));
        var papan = BoardLoader.LoadBoardJson(f, "PapanDemo");
        Assert.True(papan.Components.ContainsKey("U2000"));
        Assert.Contains(papan.Nets.Values, n => n.Name == "VPROC" && n.Pads.Count == 4);
        Assert.True(papan.Width > 0 && papan.Height > 0);
        Assert.Throws<InvalidDataException>(() => BoardLoader.LoadBoardJson(new MemoryStream("[]"u8.ToArray()), "x"));
    }

    [Fact]
    public void DiagramBlokHtml()
    {
        var m = BlockDiagram.Build();
        m.Peran.Find(p => p.Id == "pmu_buck_inti").State = BlockState.Suspect;
        string html = BlockDiagramHtml.Bangun(m, null);
        Assert.Contains("id=\"peran-pmu_buck_inti\"", html);
        Assert.Contains("id=\"rumah-pmu\"", html);
        var rumah = BlockDiagram.Rumah(m).Find(r => r.Id == "pmu");
        Assert.Equal(BlockState.Suspect, rumah.State);
    }

    [Fact]
    public void KamusNetDariPmic()
    {
        var u = KamusNet.Urai("VPROC", new KamusNet.Konteks { Pmic = Pmic() });
        Assert.Equal("VPROC", u.Net);
        Assert.Contains("0.8", u.Nilai);
        Assert.Contains("U2000", u.Jalur);
        Assert.Equal("", KamusNet.Urai("  ", null).Net);
    }

    [Fact]
    public void TersangkaTidakSekaligusTerbukti()
    {
        // Stopped at Preloader: DRAM is the suspect, so its training is not proven; fastboot proves it.
        var k = TanggaBoot.KeKeadaan(AnakTangga.Preloader, false);
        Assert.Equal(BlockState.Suspect, k.Blok["dram"]);
        Assert.NotEqual(BlockState.Proven, k.Peran.GetValueOrDefault("boot_latih_dram"));
        Assert.Equal(BlockState.Proven, TanggaBoot.KeKeadaan(AnakTangga.Bootloader, false).Peran["boot_latih_dram"]);

        // 5 s of 100 ms charger tries every second, no current held: periodic retries, not a genuine stop.
        var t = new double[5000]; var a = new double[5000];
        for (int i = 0; i < t.Length; i++) { t[i] = i * 0.001; a[i] = i % 1000 >= 300 && i % 1000 < 400 ? 500 : 0; }
        var peta = FasePengisian.Build(JalankanAnalisa.DariLarik(t, a, "uji").Sidik, null);
        Assert.Equal(TahapPengisian.TidakAdaArus, peta.Tercapai);
        Assert.True(peta.DenyutBerkala);
        Assert.False(peta.BerhentiSungguhan);
    }
}
