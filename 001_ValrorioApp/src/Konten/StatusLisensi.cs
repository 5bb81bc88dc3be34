namespace Valrorio.App.Konten;

/// <summary>
/// Kontrak aplikasi — status lisensi terakhir yang DITERIMA dari layanan lisensi.
///
/// Jam lokal dan masa berlaku di layar sekadar tampilan.
/// </summary>
public sealed class StatusLisensi
{
    public string LicenseId { get; private set; }
    /// <summary>Status lisensi dari server, mis. <c>"trial"</c>.</summary>
    public string Status { get; private set; }
    /// <summary>Detik epoch UTC.</summary>
    public long LisensiSampai { get; private set; }
    public bool TanpaBatas { get; private set; }
    /// <summary>Jam server (detik epoch UTC) saat respons dibuat di sisi server.</summary>
    public long ServerTime { get; private set; }
    /// <summary>Akhir trial, detik epoch UTC (di server).</summary>
    public long TrialSampai { get; private set; }
    public bool OrderPending { get; private set; }
    /// <summary>Tick monoton saat respons diterima — basis perambatan jam server.</summary>
    public long DiterimaTick { get; private set; }
    public bool ResellerDisebut { get; private set; }
    /// <summary>Peranti ini memang sudah terikat ke reseller itu.</summary>
    public bool ResellerTerikat { get; private set; }
    public string ResellerNama { get; private set; }

    /// <summary>Baca dari jawaban server — null jika respons bukan sukses.</summary>
    public static StatusLisensi Dari(KontenReply r)
    {
        if (r == null || !r.Ok) return null;
        // Only a successful reply is parsed; an unusable licence id becomes empty rather than
        // being kept.
        return new StatusLisensi
        {
            LicenseId = KontrakTiket.LicenseIdSah(r.LicenseId) ? r.LicenseId : "",
            Status = r.StatusLisensi ?? "",
            LisensiSampai = r.LisensiSampai,
            TanpaBatas = r.LisensiTanpaBatas,
            ServerTime = r.ServerTime,
            TrialSampai = r.TrialExpiresAt,
            OrderPending = r.OrderPending,
            DiterimaTick = Environment.TickCount64,
            ResellerDisebut = r.ResellerDisebut,
            ResellerTerikat = r.ResellerDisebut && r.ResellerTerikat,
            ResellerNama = r.ResellerNama ?? "",
        };
    }

    public bool Trial => Status == "trial";

    /// <summary>
    /// Jam server kini dalam detik epoch UTC, dirambatkan dari tick saat diterima.
    /// Tanpa jam server, dipakai jam lokal.
    /// </summary>
    public long JamServer()
    {
        // With no server time, the local clock is used, which the user can change.
        if (ServerTime <= 0) return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Whole seconds since receipt: 2500 ms elapsed adds 2 seconds. A negative difference adds
        // nothing.
        long detik = (Environment.TickCount64 - DiterimaTick) / 1000;
        return ServerTime + (detik > 0 ? detik : 0);
    }

    /// <summary>
    /// Sisa masa aktif dalam detik (<see cref="long.MaxValue"/> kalau tanpa batas)
    /// dari JAM SERVER. Negatif berarti sudah lewat.
    /// </summary>
    public long SisaDetik()
    {
        // An unlimited licence or a missing end time both report the maximum, which callers read
        // as never expiring.
        if (TanpaBatas || LisensiSampai <= 0) return long.MaxValue;
        return LisensiSampai - JamServer();
    }
}
