namespace Valrorio.Lite.App.Analysis;

/// <summary>Satu rail pada "Bagan Rantai Listrik" (disusun <see cref="RailPeta"/>).</summary>
public sealed class ItemPeta
{
    /// <summary>Nomor rail di dalam stage-nya.</summary>
    public int Nomor;
    /// <summary>Urutan stage, mulai 1.</summary>
    public int Tahap;
    public string Stage;
    /// <summary>Kunci unik: stage + nomor (RailPeta.IdRail).</summary>
    public string Id;
    public string Label;
    /// <summary>Nama singkat rail untuk kotak bagan.</summary>
    public string Pendek;
    /// <summary>Asal daya rail ini.</summary>
    public string Sumber;
    public string[] Beban;
    public string[] Rute;
    public string[] Kritis;
    /// <summary>Nama net per chipset, urut seperti RailPeta.NamaChipset.</summary>
    public string[] Net;
    public GarisAlur Garis;
}
