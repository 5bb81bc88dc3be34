using Valrorio.Hal;

namespace Valrorio.Lite.App.Analysis;

/// <summary>Satu blok pada model blok-diagram.</summary>
public sealed class DiagramBlock
{
    /// <summary>Pengenal stabil.</summary>
    public string Id = "";

    /// <summary>Label blok.</summary>
    public string Label = "";

    /// <summary>Fase blok.</summary>
    public int Phase;

    /// <summary>Status blok saat ini.</summary>
    public BlockState State;

    /// <summary>Titik ukur blok.</summary>
    public string[] Measure = System.Array.Empty<string>();
}

/// <summary>
/// Peran fungsional satu blok diagram, lengkap dengan ukuran pasif/aktif, analisa dan titik kritis.
/// </summary>
public sealed class PeranBlok
{
    /// <summary>
    /// Phase number this role belongs to in the block-diagram model.
    /// </summary>
    public int Phase;
    /// <summary>Pengenal stabil.</summary>
    public string Id = "";
    /// <summary>Label baris utama (nama blok konseptual).</summary>
    public string Label = "";
    /// <summary>Kelas rumah (LNA/PA/switch/filter/…).</summary>
    public string Rumah = "";
    /// <summary>PASIF = ukuran pada papan mati; AKTIF = ukuran pada papan hidup.</summary>
    public string UkurPasif = "";
    public string UkurAktif = "";
    public string[] Analisa = System.Array.Empty<string>();
    public string[] Kritis = System.Array.Empty<string>();
    public BlockState State;
    /// <summary>
    /// Built fresh on every read and never stored. Each part appears only when its text is
    /// non-empty, so the array holds zero, one or two lines, passive first.
    /// </summary>
    public string[] Measure
    {
        get
        {
            var m = new List<string>();
            // The label prefix is translated and the measurement text is appended unchanged.
            if (!string.IsNullOrEmpty(UkurPasif)) m.Add(Bahasa.Translate("PASIF (papan mati): ") + UkurPasif);
            if (!string.IsNullOrEmpty(UkurAktif)) m.Add(Bahasa.Translate("AKTIF (papan hidup): ") + UkurAktif);
            return m.ToArray();
        }
    }

    /// <summary>Golongan peran.</summary>
    public GolonganPeran Gol;

    /// <summary>Kedudukan blok ini di jalur diagram.</summary>
    public GarisAlur Garis;

    /// <summary>Komponen ini butuh LCD terkait.</summary>
    public bool ButuhLcd;
}

/// <summary>Kotak/rumah diagram yang mengelompokkan peran fungsional beserta status agregatnya.</summary>
public sealed class RumahBlok
{
    public string Id = "";
    public string Label = "";
    public BlockState State;
    /// <summary>
    /// Set alongside the aggregate State of the box.
    /// </summary>
    public bool Sebagian;
    /// <summary>
    /// Roles grouped in this box; State is the aggregate over them.
    /// </summary>
    public List<PeranBlok> Peran = new();
    public bool AdaTegangan;
    public bool AdaKendali;
    public bool AdaData;
}

public sealed class BlockDiagramModel
{
    /// <summary>
    /// Read together with StoppedAtPhase.
    /// </summary>
    public bool StopIsReal;
    public List<DiagramBlock> Blocks = new();

    /// <summary>Peran fungsional per rumah.</summary>
    public List<PeranBlok> Peran = new();
    /// <summary>
    /// -1 means no phase has been reached yet.
    /// </summary>
    public int ReachedPhase = -1;     // fase terakhir yang dicapai
    /// <summary>
    /// Stays -1 when the run did not stop at any phase.
    /// </summary>
    public int StoppedAtPhase = -1;   // -1 bila tidak berhenti
    public string PlatformName = "";
    public string Note = "";
}
