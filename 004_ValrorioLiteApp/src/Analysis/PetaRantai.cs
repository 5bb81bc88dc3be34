/*
 * Plain data shapes for a chain map. A TahapRantai stage holds KelompokRantai groups, and each
 * group holds StasiunRantai stations. String fields start as "" and lists start allocated, so new
 * instances carry no nulls.
 */
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis;

public sealed class StasiunRantai {
    public int Nomor;
    public JenisStasiun Jenis;
    public ItemPeta Peran;
    public AnakTangga Tangga;
    public string Id = "";
    public string Label = "";
    public string Rumah = "";
}

public sealed class KelompokRantai {
    public string Judul = "";
    public List<StasiunRantai> Isi = new List<StasiunRantai>();
}

public sealed class TahapRantai {
    public int Nomor;
    public string Judul = "";
    public List<KelompokRantai> Kelompok = new List<KelompokRantai>();
}
