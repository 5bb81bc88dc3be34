using System.Globalization;
using System.Text;
using Valrorio.App.Services;

namespace Valrorio.App.Konten;

/// <summary>
///     Satu objek yang memegang identitas dan kunci perangkat, katalog, dan papan yang sedang terpasang.
/// </summary>
/// <remarks>
///     <para>
///         <see cref="Masalah" />/<see cref="MasalahJaringan" />/<see cref="Tergerbang" />/<see cref="KodeTolak" />/
///         <see cref="KodeTolakSebab" />/<see cref="LisensiSampai" />/<see cref="LisensiTanpaBatas" />
///         diselaraskan dari <see cref="KatalogKonten" /> pada <see cref="SegarkanKatalogAsync" />.
///     </para>
/// </remarks>
public sealed class LayananKonten
{
    private const string IdBersama = "bersama";
    private const string IdBanner = "banner";
    private const string IdEdukasi = "edukasi";
    private const string IdPinIc = "pinic";
    private const string IdKamus = "kamus";
    private const string IdDiagnosa = "diagnosa";
    private const string IdGuide = "guide";

    /// <summary>Awalan <see cref="PapanAktif" /> bila papan hanya memuat sebagian kelompok.</summary>
    private const string Sebagian = "sebagian|";

    /// <summary>Umur status lisensi yang masih dianggap segar.</summary>
    private const long SesiSegarMs = 30000L;

    /// <summary>Jeda minimum sebelum mencoba lagi mengambil kamus.</summary>
    private static readonly TimeSpan JedaKamus = TimeSpan.FromSeconds(30d);

    /// <summary>Jeda minimum sebelum mencoba lagi mengambil diagnosa.</summary>
    private static readonly TimeSpan JedaDiagnosa = TimeSpan.FromSeconds(30d);

    /// <summary>Batas unduhan tanpa kemajuan sebelum dibatalkan; diperpanjang setiap kabar kemajuan.</summary>
    private static readonly TimeSpan BatasDiam = TimeSpan.FromSeconds(60d);

    /// <summary>Urutan kelompok paket yang diunduh per papan.</summary>
    private static readonly KelompokPaket[] UrutanKelompok =
    {
        KelompokPaket.Bitmap,
        KelompokPaket.Ringan,
        KelompokPaket.Skema,
        KelompokPaket.Guide
    };

    /// <summary>Penanda hasil unduhan kelompok yang ditolak karena kuota uji coba habis.</summary>
    private static readonly List<byte[]> TandaKuotaHabis = new();

    private readonly ISecretStore store;

    private readonly KlienKonten sm;

    private readonly KatalogKonten sn;

    private readonly Dictionary<string, PaketPapan> pinIcKategori = new(StringComparer.Ordinal);

    private readonly Dictionary<string, Task<PaketPapan?>> tugasPinIcKategori = new(StringComparer.Ordinal);

    private readonly Dictionary<string, PaketPapan> edukasiBuku = new(StringComparer.Ordinal);

    private readonly Dictionary<string, Task<PaketPapan?>> tugasEdukasiBuku = new(StringComparer.Ordinal);

    private readonly Dictionary<string, PaketPapan> guideTipe = new(StringComparer.Ordinal);

    private readonly Dictionary<string, Task<PaketPapan?>> tugasGuideTipe = new(StringComparer.Ordinal);

    private readonly object kunciKamus = new();

    private readonly object kunciDiagnosa = new();

    private KunciDevice? kunciDevice;

    private string unitId = "";

    private Task<PaketPapan?>? tugasEdukasi;

    private Task<PaketPapan?>? tugasPinIc;

    private Task<PaketPapan?>? tugasGuide;

    private Task<PaketPapan?>? tugasKamus;

    private Task<PaketPapan?>? tugasDiagnosa;

    private DateTime cobaKamusTerakhir = DateTime.MinValue;

    private DateTime cobaDiagnosaTerakhir = DateTime.MinValue;

    public LayananKonten(ISecretStore store, string baseUrl)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        this.store = store;
        sm = new(baseUrl);
        sn = new(sm, new(store));
    }

    /// <summary>Katalog terakhir yang sudah nyata, atau null bila belum dapat sama sekali.</summary>
    public Manifest? Katalog => sn.Sekarang;

    /// <summary>
    ///     Paket board yang sedang terpasang, atau null sebelum papan pertama berhasil dimuat.
    /// </summary>
    public PaketPapan? Paket { get; private set; }

    /// <summary>
    ///     Paket <c>bersama</c> (header/footer), atau null bila unduh belum berhasil.
    ///     Diisi <see cref="SegarkanKatalogAsync" />.
    /// </summary>
    public PaketPapan? Bersama { get; private set; }

    /// <summary>
    ///     Paket <c>banner</c>, atau null bila unduh belum berhasil. Diisi <see cref="SegarkanKatalogAsync" />.
    /// </summary>
    public PaketPapan? Banner { get; private set; }

    /// <summary>
    ///     Paket <c>kamus</c>, atau null bila unduh belum berhasil. Diisi <see cref="SegarkanKatalogAsync" />
    ///     atau <see cref="AmbilKamusAsync" />.
    /// </summary>
    public PaketPapan? Kamus { get; private set; }

    /// <summary>
    ///     Paket <c>diagnosa</c>. Null = belum diambil / gagal.
    /// </summary>
    public PaketPapan? Diagnosa { get; private set; }

    /// <summary>
    ///     Paket <c>edukasi</c>, diambil on-demand (<see cref="AmbilEdukasiAsync" />). Null = belum diambil / gagal.
    /// </summary>
    public PaketPapan? Edukasi { get; private set; }

    /// <summary>
    ///     Paket <c>pinic</c>, diambil on-demand (<see cref="AmbilPinIcAsync" />). Null = belum diambil / gagal.
    /// </summary>
    public PaketPapan? PinIc { get; private set; }

    /// <summary>
    ///     Paket <c>guide</c>, diambil on-demand (<see cref="AmbilGuideAsync" />). Null = belum diambil / gagal.
    /// </summary>
    public PaketPapan? Guide { get; private set; }

    /// <summary>Sebab terakhir <see cref="AmbilGlobalAsync" /> tak memuat paket.</summary>
    public string? SebabGlobal { get; private set; } = "";

    /// <summary>Byte PinIc terbaca terakhir.</summary>
    public long PinIcTerbaca { get; private set; }

    /// <summary>Total byte PinIc (-1 bila tak diketahui).</summary>
    public long PinIcSeluruh { get; private set; } = -1L;

    /// <summary>Byte edukasi terbaca terakhir.</summary>
    public long EdukasiTerbaca { get; private set; }

    /// <summary>Total byte edukasi (-1 bila tak diketahui).</summary>
    public long EdukasiSeluruh { get; private set; } = -1L;

    /// <summary>
    ///     Identitas <c>merek|tipe</c> papan yang sedang terpasang di <see cref="Paket" />, diawali
    ///     <c>sebagian|</c> bila belum semua kelompok termuat.
    /// </summary>
    public string? PapanAktif { get; private set; }

    /// <summary>
    ///     Kelompok paket yang sudah termuat di papan aktif.
    /// </summary>
    public KelompokPaket KelompokAktif { get; private set; }

    /// <summary>
    ///     <b>true</b> bila <see cref="Paket" /> adalah papan <c>merek|tipe</c> ini dan seluruh
    ///     <paramref name="kelompok" /> sudah termuat.
    /// </summary>
    public bool PapanTerbuka(string? merek, string? tipe, KelompokPaket kelompok)
    {
        if (Paket == null) return false;
        var kunci = KunciPapan(merek, tipe);
        return (string.Equals(PapanAktif, kunci, StringComparison.Ordinal) ||
                string.Equals(PapanAktif, Sebagian + kunci, StringComparison.Ordinal)) &&
               (KelompokAktif & kelompok) == kelompok;
    }

    private static string AwalanFolder(KelompokPaket kelompok) => kelompok switch
    {
        KelompokPaket.Bitmap => "bitmap-",
        KelompokPaket.Ringan => "ringan-",
        KelompokPaket.Skema => "skema-",
        KelompokPaket.Guide => "guide-",
        _ => ""
    };

    /// <summary>Penjelasan kegagalan terakhir (kosong bila tak ada masalah).</summary>
    public string? Masalah { get; private set; } = "";

    /// <summary>Masalah terakhir disebabkan koneksi, bukan penolakan server.</summary>
    public bool MasalahJaringan { get; private set; }

    /// <summary>Gerbang API aktif: lisensi perangkat sah.</summary>
    public bool Tergerbang { get; private set; }

    /// <summary>Kode penolakan terakhir dari server.</summary>
    public string? KodeTolak { get; private set; } = "";

    /// <summary>Sebab di belakang <see cref="KodeTolak" />, bila backend mengirimnya.</summary>
    public string? KodeTolakSebab { get; private set; } = "";

    /// <summary>
    ///     Batas lisensi perangkat ini dalam Unix detik UTC.
    /// </summary>
    public long LisensiSampai { get; private set; }

    /// <summary>Lisensi perangkat tidak memiliki batas waktu.</summary>
    public bool LisensiTanpaBatas { get; private set; }

    /// <summary>Status lisensi terakhir yang diterima, atau null bila belum berhasil diambil.</summary>
    public StatusLisensi? Status { get; private set; }

    /// <summary>
    ///     <b>true</b> setelah <see cref="SiapkanAsync" /> berhasil memuat identitas dan kunci perangkat.
    /// </summary>
    public bool Siap => unitId.Length > 0 && kunciDevice is not null;

    /// <summary>
    ///     Memastikan identitas dan kunci perangkat tersimpan.
    ///     Idempoten; ulang-ulang setelah sukses langsung true.
    ///     Bila hasil false, <see cref="Masalah" /> berisi pesan yang siap ditampilkan.
    /// </summary>
    public async Task<bool> SiapkanAsync()
    {
        var unit = await new SimpananUnit(store).UnitIdAsync().ConfigureAwait(false);
        // An empty stored unit id does not cancel an earlier successful preparation. The service
        // stays ready with the previous unit, and only a different non-empty id forces a reload.
        if (Siap && (unit.Length == 0 || string.Equals(unit, unitId, StringComparison.Ordinal))) return true;

        unitId = unit;
        // Status is cleared because it belongs to the previous unit. Any later status refresh must
        // then fetch it again.
        Status = null;
        if (unitId.Length == 0)
        {
            Masalah = "This unit is not activated yet.";
            MasalahJaringan = false;
            return false;
        }

        kunciDevice = await new SimpananKunciDevice(store).PastikanAsync().ConfigureAwait(false);
        if (kunciDevice is null)
        {
            Masalah = "Device keys could not be created.";
            MasalahJaringan = false;
            return false;
        }

        Masalah = "";
        return true;
    }

    /// <summary>
    ///     Menyegarkan katalog, paket global, dan (bila perlu) status lisensi.
    /// </summary>
    public async Task<bool> SegarkanKatalogAsync(CancellationToken cancel)
    {
        // The gate and licence fields are reset before preparation, so a failed SiapkanAsync
        // leaves them showing "not gated" instead of values from an earlier unit.
        Tergerbang = false;
        KodeTolak = "";
        KodeTolakSebab = "";
        LisensiSampai = 0L;
        LisensiTanpaBatas = false;
        if (!await SiapkanAsync().ConfigureAwait(false)) return false;

        var ok = await sn.SegarkanAsync(unitId, kunciDevice!, cancel).ConfigureAwait(false);
        Masalah = sn.Masalah;
        MasalahJaringan = sn.MasalahJaringan;
        Tergerbang = sn.Tergerbang;
        KodeTolak = sn.KodeTolak;
        KodeTolakSebab = sn.KodeTolakSebab;
        LisensiSampai = sn.LisensiSampai;
        LisensiTanpaBatas = sn.LisensiTanpaBatas;
        if (ok && sn.Sekarang is not null)
        {
            var bersama = await AmbilGlobalAsync(IdBersama, cancel).ConfigureAwait(false);
            // Bersama is assigned even when the fetch returns null, so a failed refresh clears it.
            // The other global packages keep their previous value when a refresh fails.
            Bersama = bersama;
            var banner = await AmbilGlobalAsync(IdBanner, cancel).ConfigureAwait(false);
            if (banner is not null) Banner = banner;
            var kamus = await AmbilGlobalAsync(IdKamus, cancel).ConfigureAwait(false);
            if (kamus is not null) Kamus = kamus;
            var diagnosa = await AmbilGlobalAsync(IdDiagnosa, cancel).ConfigureAwait(false);
            if (diagnosa is not null) Diagnosa = diagnosa;
            var guide = await AmbilGlobalAsync(IdGuide, cancel).ConfigureAwait(false);
            if (guide is not null) Guide = guide;

            // The status refresh is skipped while the last status is under 30 s old. Its errors
            // are swallowed so that a status failure never turns a successful catalogue refresh
            // into false.
            if (KontrakTiket.Aktif && !SesiMasihSegar())
                try
                {
                    await SegarkanStatusAsync(cancel).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
        }

        return ok && sn.Sekarang is not null;
    }

    /// <summary>
    ///     Mengambil status lisensi dari server dan menyimpan hasilnya ke <see cref="Status" />.
    /// </summary>
    public async Task<KontenReply> SegarkanStatusAsync(CancellationToken cancel)
    {
        if (!await SiapkanAsync().ConfigureAwait(false)) return InactivatedReply();

        // Every signed request fetches a fresh challenge with its own purpose string first. The
        // nonce comes from that challenge, so the two calls must stay in this order.
        var challenge = await sm.ChallengeAsync(unitId, "status", cancel).ConfigureAwait(false);
        if (!challenge.Ok) return challenge;

        var hasil = await sm.StatusAsync(unitId, kunciDevice!, challenge.Nonce, cancel).ConfigureAwait(false);
        if (hasil.Ok) Status = StatusLisensi.Dari(hasil);
        return hasil;
    }

    /// <summary>
    ///     Menukar kode voucher di server memakai unit ini.
    /// </summary>
    public async Task<KontenReply> TebusVoucherAsync(string kodeBaku, CancellationToken cancel)
    {
        if (!await SiapkanAsync().ConfigureAwait(false)) return InactivatedReply();

        var challenge = await sm.ChallengeAsync(unitId, "voucher", cancel).ConfigureAwait(false);
        if (!challenge.Ok) return challenge;

        return await sm.VoucherAsync(unitId, kunciDevice!, challenge.Nonce, kodeBaku, cancel).ConfigureAwait(false);
    }

    /// <summary>
    ///     Meminta tiket checkout dari server dan memverifikasinya sebelum diteruskan ke pemanggil.
    /// </summary>
    public async Task<KontenReply> TiketCheckoutAsync(ResiT resiT, string tokenReseller, CancellationToken cancel)
    {
        if (!await SiapkanAsync().ConfigureAwait(false)) return InactivatedReply();

        var challenge = await sm.ChallengeAsync(unitId, "payment-ticket", cancel).ConfigureAwait(false);
        if (!challenge.Ok) return challenge;

        var hasil = await sm
            .TiketCheckoutAsync(unitId, kunciDevice!, challenge.Nonce, resiT, tokenReseller, cancel).ConfigureAwait(false);
        if (hasil.Ok)
        {
            // The ticket is accepted only if Periksa returns an empty reason. Any non-empty reason
            // turns the reply into a failure and drops the ticket before it reaches the caller.
            var alasan = hasil.TiketCheckout!.Periksa("valrorio-checkout", KontrakCheckout.KunciPublik, tokenReseller,
                unitId);
            if (alasan.Length > 0)
            {
                hasil.Ok = false;
                hasil.Error = "tiket_checkout_tidak_sah";
                hasil.Detail = $"The checkout ticket did not pass verification ({alasan}).";
                hasil.TiketCheckout = null;
            }
        }

        return hasil;
    }

    /// <summary>
    ///     Kunci publik Ed25519 perangkat ini, null kalau perangkat belum siap.
    ///     Hanya kunci publik — tak ada materi rahasia melewati API ini.
    /// </summary>
    public async Task<byte[]?> KunciPublikEdAsync()
    {
        if (!await SiapkanAsync().ConfigureAwait(false)) return null;
        return kunciDevice?.EdPub;
    }

    private bool SesiMasihSegar()
    {
        var status = Status;
        // TickCount64 is monotonic, so this freshness check is unaffected by wall-clock changes.
        // It assumes DiterimaTick was taken from the same clock.
        return status is not null && Environment.TickCount64 - status.DiterimaTick < SesiSegarMs;
    }

    private static KontenReply InactivatedReply() => new()
    {
        Ok = false,
        Error = "belum_aktivasi",
        Detail = "This unit is not activated yet."
    };

    /// <summary>
    ///     Mengambil paket global (bukan per-papan): challenge, unduh, lalu buka dengan kunci perangkat.
    ///     Gagal mengembalikan null tanpa melempar dan menyimpan sebabnya di <see cref="SebabGlobal" />.
    /// </summary>
    public async Task<PaketPapan?> AmbilGlobalAsync(string id, CancellationToken cancel, Action<long, long>? unduh = null)
    {
        try
        {
            if (!await SiapkanAsync().ConfigureAwait(false))
            {
                SebabGlobal = id + ": " + Masalah;
                return null;
            }

            var challenge = await sm.ChallengeAsync(unitId, "board", cancel).ConfigureAwait(false);
            if (!challenge.Ok)
            {
                SebabGlobal = id + ": " + challenge.Describe();
                return null;
            }

            var hasil = await sm.BoardAsync(unitId, id, challenge.Nonce, kunciDevice!, cancel, unduh)
                .ConfigureAwait(false);
            if (!hasil.Ok || hasil.Paket == null)
            {
                var detail = hasil.Detail ?? "";
                // Long server details are cut to 120 characters plus an ellipsis, so that
                // SebabGlobal stays displayable.
                if (detail.Length > 120) detail = detail.Substring(0, 120) + "…";
                SebabGlobal = id + ": " + hasil.Describe() + (detail.Length > 0 ? " · " + detail : "");
                return null;
            }

            var paket = hasil.Paket;
            var aad = Encoding.UTF8.GetBytes(paket.Aad);
            return await Task.Run(() =>
            {
                var isi = BukaObjek(paket, aad);
                var terbuka = PaketPapan.Buka(isi, id);
                // The decrypted plaintext is zeroed once PaketPapan.Buka has returned. Buka must
                // therefore not keep a reference to this array.
                Array.Clear(isi, 0, isi.Length);
                return terbuka;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a stall because AmbilDenganBatasAsync cancels only after
            // BatasDiam passes with no progress.
            SebabGlobal = id + ": unduhan macet";
            return null;
        }
        catch (Exception e)
        {
            SebabGlobal = id + ": " + e.GetType().Name + " " + e.Message;
            return null;
        }
    }

    /// <summary>Paket edukasi; bila belum ada, diambil (atau diambil ulang bila percobaan sebelumnya sudah selesai).</summary>
    public Task<PaketPapan?> AmbilEdukasiAsync()
    {
        if (Edukasi is not null) return Task.FromResult<PaketPapan?>(Edukasi);
        // A finished task, whether it succeeded or failed, is replaced with a new attempt. Edukasi
        // is set only on success, so a failure is retried on the next call with no delay.
        if (tugasEdukasi is null || tugasEdukasi.IsCompleted)
        {
            EdukasiTerbaca = 0L;
            EdukasiSeluruh = -1L;
            tugasEdukasi = AmbilDenganBatasAsync(IdEdukasi, a => Edukasi = a, (ar, s) =>
            {
                EdukasiTerbaca = ar;
                EdukasiSeluruh = s;
            });
        }

        return tugasEdukasi;
    }

    /// <summary>Paket edukasi satu buku yang sudah ada di memori, atau null bila belum diambil.</summary>
    public PaketPapan? EdukasiBuku(string nama)
    {
        lock (edukasiBuku) return edukasiBuku.TryGetValue(nama ?? "", out var a) ? a : null;
    }

    /// <summary>
    ///     Ambil paket materi satu buku — kunci "edukasi-{nama}", satu unduhan berjalan per kunci.
    /// </summary>
    public Task<PaketPapan?> AmbilEdukasiBukuAsync(string nama)
    {
        if (string.IsNullOrEmpty(nama)) return Task.FromResult<PaketPapan?>(null);
        lock (edukasiBuku)
        {
            if (edukasiBuku.TryGetValue(nama, out var sudah)) return Task.FromResult<PaketPapan?>(sudah);
            // Only one download runs per key. A caller asking while it is in flight gets the same
            // task, and a completed failed task is replaced with a new attempt.
            if (tugasEdukasiBuku.TryGetValue(nama, out var tugas) && !tugas.IsCompleted) return tugas;

            // Progress counters are shared by every book, so starting a new book resets the
            // progress shown for any other book still downloading.
            EdukasiTerbaca = 0L;
            EdukasiSeluruh = -1L;
            tugas = AmbilDenganBatasAsync("edukasi-" + nama, a =>
            {
                lock (edukasiBuku) edukasiBuku[nama] = a;
            }, (ar, s) =>
            {
                EdukasiTerbaca = ar;
                EdukasiSeluruh = s;
            });
            tugasEdukasiBuku[nama] = tugas;
            return tugas;
        }
    }

    /// <summary>
    ///     Paket kamus; bila belum ada, diambil dengan jeda minimum antar percobaan.
    /// </summary>
    public Task<PaketPapan?> AmbilKamusAsync()
    {
        lock (kunciKamus)
        {
            if (Kamus is not null) return Task.FromResult<PaketPapan?>(Kamus);
            if (tugasKamus is not null && !tugasKamus.IsCompleted) return tugasKamus;
            // Within 30 s of the last attempt this returns null immediately instead of retrying,
            // which rate-limits repeated failures.
            if (DateTime.UtcNow - cobaKamusTerakhir < JedaKamus) return Task.FromResult<PaketPapan?>(null);

            // The attempt time is recorded before the download starts, so the pause runs from the
            // start of the attempt and not from its failure.
            cobaKamusTerakhir = DateTime.UtcNow;
            tugasKamus = AmbilDenganBatasAsync(IdKamus, a => Kamus = a, null);
            return tugasKamus;
        }
    }

    /// <summary>
    ///     Paket diagnosa; bila belum ada, diambil dengan jeda minimum antar percobaan.
    /// </summary>
    public Task<PaketPapan?> AmbilDiagnosaAsync()
    {
        lock (kunciDiagnosa)
        {
            if (Diagnosa is not null) return Task.FromResult<PaketPapan?>(Diagnosa);
            if (tugasDiagnosa is not null && !tugasDiagnosa.IsCompleted) return tugasDiagnosa;
            if (DateTime.UtcNow - cobaDiagnosaTerakhir < JedaDiagnosa) return Task.FromResult<PaketPapan?>(null);

            cobaDiagnosaTerakhir = DateTime.UtcNow;
            tugasDiagnosa = AmbilDenganBatasAsync(IdDiagnosa, a => Diagnosa = a, null);
            return tugasDiagnosa;
        }
    }

    /// <summary>
    ///     Paket PinIc; bila belum ada, diambil (atau diambil ulang bila percobaan sebelumnya sudah selesai).
    /// </summary>
    public Task<PaketPapan?> AmbilPinIcAsync()
    {
        if (PinIc is not null) return Task.FromResult<PaketPapan?>(PinIc);
        if (tugasPinIc is null || tugasPinIc.IsCompleted)
        {
            PinIcTerbaca = 0L;
            PinIcSeluruh = -1L;
            tugasPinIc = AmbilDenganBatasAsync(IdPinIc, a => PinIc = a, (ar, s) =>
            {
                PinIcTerbaca = ar;
                PinIcSeluruh = s;
            });
        }

        return tugasPinIc;
    }

    /// <summary>Paket PinIc satu kategori yang sudah ada di memori, atau null bila belum diambil.</summary>
    public PaketPapan? PinIcKategori(string kategori)
    {
        lock (pinIcKategori) return pinIcKategori.TryGetValue(kategori ?? "", out var a) ? a : null;
    }

    /// <summary>
    ///     Ambil paket modul PinIc satu kategori — kunci "pinic-{kategori}", satu unduhan berjalan per kunci.
    /// </summary>
    public Task<PaketPapan?> AmbilPinIcKategoriAsync(string kategori)
    {
        if (string.IsNullOrEmpty(kategori)) return Task.FromResult<PaketPapan?>(null);
        lock (pinIcKategori)
        {
            if (pinIcKategori.TryGetValue(kategori, out var sudah)) return Task.FromResult<PaketPapan?>(sudah);
            if (tugasPinIcKategori.TryGetValue(kategori, out var tugas) && !tugas.IsCompleted) return tugas;

            PinIcTerbaca = 0L;
            PinIcSeluruh = -1L;
            tugas = AmbilDenganBatasAsync("pinic-" + kategori, a =>
            {
                lock (pinIcKategori) pinIcKategori[kategori] = a;
            }, (ar, s) =>
            {
                PinIcTerbaca = ar;
                PinIcSeluruh = s;
            });
            tugasPinIcKategori[kategori] = tugas;
            return tugas;
        }
    }

    /// <summary>
    ///     Paket guide; bila belum ada, diambil (atau diambil ulang bila percobaan sebelumnya sudah selesai).
    /// </summary>
    public Task<PaketPapan?> AmbilGuideAsync()
    {
        if (Guide is not null) return Task.FromResult<PaketPapan?>(Guide);
        if (tugasGuide is null || tugasGuide.IsCompleted)
            tugasGuide = AmbilDenganBatasAsync(IdGuide, a => Guide = a, null);

        return tugasGuide;
    }

    /// <summary>Paket guide satu kunci yang sudah ada di memori, atau null bila belum diambil.</summary>
    public PaketPapan? GuideTipe(string kunci)
    {
        lock (guideTipe) return guideTipe.TryGetValue(kunci ?? "", out var a) ? a : null;
    }

    /// <summary>
    ///     Ambil paket guide satu kunci — kunci "guide-{kunci}", satu unduhan berjalan per kunci.
    /// </summary>
    public Task<PaketPapan?> AmbilGuideTipeAsync(string kunci)
    {
        if (string.IsNullOrEmpty(kunci)) return Task.FromResult<PaketPapan?>(null);
        lock (guideTipe)
        {
            if (guideTipe.TryGetValue(kunci, out var sudah)) return Task.FromResult<PaketPapan?>(sudah);
            if (tugasGuideTipe.TryGetValue(kunci, out var tugas) && !tugas.IsCompleted) return tugas;

            tugas = AmbilDenganBatasAsync("guide-" + kunci, a =>
            {
                lock (guideTipe) guideTipe[kunci] = a;
            }, null);
            tugasGuideTipe[kunci] = tugas;
            return tugas;
        }
    }

    /// <summary>
    ///     Ambil satu paket global dengan batas waktu diam <see cref="BatasDiam" /> yang diperpanjang
    ///     setiap kabar kemajuan unduhan; paket yang berhasil diserahkan ke <paramref name="simpan" />.
    /// </summary>
    private async Task<PaketPapan?> AmbilDenganBatasAsync(string id, Action<PaketPapan> simpan, Action<long, long>? unduh)
    {
        // The timer is idle-based: each progress callback pushes cancellation 60 s further out. A
        // slow but steady download never times out, and a stalled one ends 60 s after its last
        // progress report.
        using var batas = new CancellationTokenSource(BatasDiam);
        var paket = await AmbilGlobalAsync(id, batas.Token, (terbaca, seluruh) =>
        {
            batas.CancelAfter(BatasDiam);
            unduh?.Invoke(terbaca, seluruh);
        }).ConfigureAwait(false);
        // simpan runs only on success. A null result leaves the cached property or dictionary
        // untouched, so the next request retries.
        if (paket != null) simpan(paket);
        return paket;
    }

    /// <summary>
    ///     Buka papan penuh dan pasang sebagai papan aktif. null = gagal, papan aktif tidak berubah.
    /// </summary>
    public async Task<PaketPapan?> BukaPapanAsync(string? merek, string? tipe, CancellationToken cancel, Action<double, string>? kabar = null)
    {
        var kunci = KunciPapan(merek, tipe);
        // The short-cut applies only to a complete board (key without "sebagian|"). A partial
        // board of the same key is downloaded again in full.
        if (Paket is not null && string.Equals(PapanAktif, kunci, StringComparison.Ordinal)) return Paket;
        var hasil = await BukaPenuhAsync(merek, tipe, cancel, kabar).ConfigureAwait(false);
        if (hasil == null) return null;
        Paket = hasil;
        PapanAktif = kunci;
        KelompokAktif = KelompokPaket.Penuh;
        return hasil;
    }

    /// <summary>
    ///     Buka papan per kelompok: hanya kelompok yang belum termuat yang diunduh, lalu digabung
    ///     ke papan aktif bila papannya sama.
    /// </summary>
    /// <param name="merek">Identitas merek.</param>
    /// <param name="tipe">Identitas tipe.</param>
    /// <param name="kelompok">Kelompok paket yang diharapkan siap.</param>
    /// <param name="cancel">Pembatalan permintaan.</param>
    /// <param name="kabar">Pesan kemajuan.</param>
    /// <returns>Papan siap tampil atau null jika gagal.</returns>
    public async Task<PaketPapan?> BukaPapanAsync(string? merek, string? tipe, KelompokPaket kelompok, CancellationToken cancel, Action<double, string>? kabar = null)
    {
        // A zero group set or Penuh is routed to the full-board path, which downloads one
        // unprefixed object instead of the per-group objects.
        if (kelompok == 0 || kelompok == KelompokPaket.Penuh)
            return await BukaPapanAsync(merek, tipe, cancel, kabar).ConfigureAwait(false);

        if (!await SiapkanAsync().ConfigureAwait(false)) return null;

        var kunci = KunciPapan(merek, tipe);
        var lama = Paket;
        // Merging is allowed both when the active board is complete and when it carries the
        // "sebagian|" prefix. Any other board key starts from an empty group set and replaces the
        // active board.
        var gabung = lama != null && (string.Equals(PapanAktif, kunci, StringComparison.Ordinal) ||
                                      string.Equals(PapanAktif, Sebagian + kunci, StringComparison.Ordinal));
        var sudah = gabung ? KelompokAktif : KelompokPaket.Tidak;
        // Only the groups not yet loaded are requested. For example, with Bitmap|Ringan already
        // active and Ringan|Skema asked for, only Skema is downloaded, and the active set becomes
        // Bitmap|Ringan|Skema.
        var kurang = kelompok & ~sudah;
        if (gabung && kurang == 0) return lama;

        var id = IdPapan(merek, tipe);
        if (id.Length == 0) return null;

        var berkas = await AmbilKelompokAsync(id, kurang, cancel, kabar).ConfigureAwait(false);
        // The sentinel is compared by reference, never by content. An empty list from
        // AmbilKelompokAsync (every group gone with 410) is a different object and still reaches
        // the merge or open step below.
        if (ReferenceEquals(berkas, TandaKuotaHabis)) return null;
        // A null from the group download (network failure, rejection or an unopenable package)
        // falls back to one full-board download rather than failing outright. A quota refusal does
        // not fall back, because the sentinel check above returns first.
        if (berkas == null) return await BukaPapanAsync(merek, tipe, cancel, kabar).ConfigureAwait(false);

        // The progress callback runs on whatever thread continues after the download, because
        // ConfigureAwait(false) is used throughout.
        Lapor(kabar, 0.86, "Unpacking board…");
        var paket = await Task.Run(() =>
        {
            var hasil = gabung ? PaketPapan.Gabung(lama!, berkas, id) : PaketPapan.Buka(berkas, id);
            // Each group payload is zeroed after Buka or Gabung, so neither may keep references to
            // these arrays.
            foreach (var b in berkas) Array.Clear(b, 0, b.Length);
            return hasil;
        }).ConfigureAwait(false);

        // Groups that came back 410 are still counted as loaded, so they are not requested again
        // for this board.
        var aktif = sudah | kurang;
        Paket = paket;
        KelompokAktif = aktif;
        // The prefix is dropped only when the union of groups equals Penuh. A full board reached
        // through several partial calls therefore compares equal to the plain key used by the
        // full-board path.
        PapanAktif = (aktif == KelompokPaket.Penuh ? "" : Sebagian) + kunci;
        Masalah = "";
        KodeTolak = "";
        return paket;
    }

    /// <summary>
    ///     Mengambil papan penuh tanpa memasangnya sebagai papan aktif.
    /// </summary>
    public async Task<PaketPapan?> AmbilPaketLepasAsync(string merek, string tipe, CancellationToken cancel, Action<double, string>? kabar = null)
    {
        var paket = Paket;
        if (paket != null && string.Equals(PapanAktif, KunciPapan(merek, tipe), StringComparison.Ordinal))
            return paket;
        return await BukaPenuhAsync(merek, tipe, cancel, kabar).ConfigureAwait(false);
    }

    /// <summary>
    ///     Mengambil kelompok paket tertentu tanpa memasangnya sebagai papan aktif.
    ///     Nilai <see cref="KelompokPaket.Penuh" /> berarti seluruh papan.
    /// </summary>
    public async Task<PaketPapan?> AmbilPaketLepasAsync(string merek, string tipe, KelompokPaket kelompok, CancellationToken cancel, Action<double, string>? kabar = null)
    {
        if (kelompok == 0 || kelompok == KelompokPaket.Penuh)
            return await AmbilPaketLepasAsync(merek, tipe, cancel, kabar).ConfigureAwait(false);

        // A board that is already open and holds the requested groups is returned as is, even
        // though this method otherwise never installs anything as the active board.
        if (PapanTerbuka(merek, tipe, kelompok)) return Paket;
        if (!await SiapkanAsync().ConfigureAwait(false)) return null;

        var id = IdPapan(merek, tipe);
        if (id.Length == 0) return null;

        var berkas = await AmbilKelompokAsync(id, kelompok, cancel, kabar).ConfigureAwait(false);
        if (ReferenceEquals(berkas, TandaKuotaHabis)) return null;
        if (berkas == null) return await BukaPenuhAsync(merek, tipe, cancel, kabar).ConfigureAwait(false);

        var muatan = await Task.Run(() =>
        {
            var hasil = PaketPapan.Buka(berkas, id);
            foreach (var b in berkas) Array.Clear(b, 0, b.Length);
            return hasil;
        }).ConfigureAwait(false);

        Masalah = "";
        KodeTolak = "";
        return muatan;
    }

    /// <summary>Buka papan dengan kelompok <see cref="KelompokPaket.Ringan" /> saja.</summary>
    /// <param name="merek">Identitas merek.</param>
    /// <param name="tipe">Identitas tipe.</param>
    /// <param name="cancel">Pembatalan permintaan.</param>
    /// <param name="kabar">Pesan kemajuan.</param>
    /// <returns>Papan atau null bila unduhan gagal.</returns>
    public Task<PaketPapan?> AmbilRinganAsync(string merek, string tipe, CancellationToken cancel,
        Action<double, string>? kabar = null) =>
        BukaPapanAsync(merek, tipe, KelompokPaket.Ringan, cancel, kabar);

    private string IdPapan(string? merek, string? tipe)
    {
        var katalog = Katalog;
        if (katalog == null)
        {
            Masalah = "The catalogue is not loaded yet.";
            return "";
        }

        var id = katalog.BoardId(merek, tipe);
        if (string.IsNullOrEmpty(id))
        {
            Masalah = "This board is not in the catalogue.";
            return "";
        }

        return id;
    }

    /// <summary>
    ///     Unduh dan buka kunci satu objek board. null = gagal; <see cref="HasilUnduh.Hilang" /> bila
    ///     server menjawab 410; <see cref="HasilUnduh.KuotaHabis" /> bila kuota uji coba habis.
    /// </summary>
    private async Task<HasilUnduh?> UnduhSatuAsync(string id, CancellationToken cancel, Action<double, string>? kabar)
    {
        Lapor(kabar, 0.04, "Requesting access…");
        var challenge = await sm.ChallengeAsync(unitId, "board", cancel).ConfigureAwait(false);
        if (!challenge.Ok)
        {
            Masalah = challenge.Describe();
            // Status 0 marks a reply that never reached the server, which is what MasalahJaringan
            // reports.
            MasalahJaringan = challenge.Status == 0;
            KodeTolak = challenge.Error ?? "";
            return null;
        }

        Lapor(kabar, 0.1, "Downloading board…");
        Action<long, long>? unduh = kabar == null ? null : (terbaca, seluruh) => LaporUnduh(kabar, terbaca, seluruh);
        var hasil = await sm.BoardAsync(unitId, id, challenge.Nonce, kunciDevice!, cancel, unduh).ConfigureAwait(false);
        if (!hasil.Ok || hasil.Paket == null)
        {
            Masalah = hasil.Describe();
            MasalahJaringan = hasil.Status == 0;
            KodeTolak = hasil.Error ?? "";
            // 410 is checked before the quota error, so a gone object is skipped by group
            // downloads and never treated as a quota refusal.
            if (hasil.Status == 410) return new HasilUnduh { Hilang = true };
            // The quota refusal is detected by the exact error string. A network failure has
            // Status 0 and is reported as MasalahJaringan instead.
            if (hasil.Error == "quota_trial_total") return new HasilUnduh { KuotaHabis = true };
            return null;
        }

        try
        {
            var paket = hasil.Paket;
            var aad = Encoding.UTF8.GetBytes(paket.Aad);
            Lapor(kabar, 0.74, "Unlocking board…");
            var isi = await Task.Run(() => BukaObjek(paket, aad)).ConfigureAwait(false);
            return new HasilUnduh { Data = isi };
        }
        catch (Exception e)
        {
            Masalah = "The package could not be opened: " + e.Message;
            return null;
        }
    }

    /// <summary>
    ///     Unduh setiap kelompok yang diminta dengan urutan <see cref="UrutanKelompok" />.
    ///     null = gagal; <see cref="TandaKuotaHabis" /> bila kuota uji coba habis.
    /// </summary>
    private async Task<List<byte[]>?> AmbilKelompokAsync(string id, KelompokPaket kelompok, CancellationToken cancel, Action<double, string>? kabar)
    {
        var berkas = new List<byte[]>();
        foreach (var baris in UrutanKelompok)
        {
            if ((kelompok & baris) == 0) continue;

            // Group objects are addressed by a folder prefix before the board id. For example,
            // Skema for board id X is requested as "skema-X".
            var hasil = await UnduhSatuAsync(AwalanFolder(baris) + id, cancel, kabar).ConfigureAwait(false);
            if (hasil == null || hasil.KuotaHabis)
            {
                // Group payloads already decrypted are zeroed before the failure return, because
                // the caller never receives this list on that path.
                foreach (var b in berkas) Array.Clear(b, 0, b.Length);
                // Returns the shared static sentinel, not a new list, so callers can tell a quota
                // refusal apart from a plain failure by reference equality.
                return hasil == null ? null : TandaKuotaHabis;
            }

            // A 410 answer (Hilang) skips that group and continues with the next one. Only a null
            // result or a quota refusal aborts the loop.
            if (!hasil.Hilang && hasil.Data != null) berkas.Add(hasil.Data);
        }

        return berkas;
    }

    /// <summary>Unduh dan buka papan penuh tanpa memasangnya.</summary>
    private async Task<PaketPapan?> BukaPenuhAsync(string? merek, string? tipe, CancellationToken cancel, Action<double, string>? kabar)
    {
        if (!await SiapkanAsync().ConfigureAwait(false)) return null;

        var id = IdPapan(merek, tipe);
        if (id.Length == 0) return null;

        var hasil = await UnduhSatuAsync(id, cancel, kabar).ConfigureAwait(false);
        // A 410 on the full board is treated as a failure, because there is no group fallback at
        // this level.
        if (hasil == null || hasil.Hilang || hasil.Data == null) return null;

        var data = hasil.Data;
        try
        {
            var paket = await Task.Run(() =>
            {
                var terbuka = PaketPapan.Buka(data, id);
                Array.Clear(data, 0, data.Length);
                return terbuka;
            }).ConfigureAwait(false);
            Lapor(kabar, 0.86, "Unpacking board…");
            Masalah = "";
            KodeTolak = "";
            return paket;
        }
        catch (Exception e)
        {
            Masalah = "The package could not be opened: " + e.Message;
            return null;
        }
    }

    /// <summary>Membuka kunci objek board dengan kunci perangkat; kunci konten dihapus dari memori setelahnya.</summary>
    private byte[] BukaObjek(PaketBoard paket, byte[] aad)
    {
        byte[]? cek = null;
        try
        {
            cek = KontenKripto.BukaCek(kunciDevice!.XPriv, paket.Epk, paket.WrappedCek, aad);
            var isi = KontenKripto.AeadBuka(cek, paket.Objek, aad);
            // The content key is cleared on the normal path and set to null, so the finally block
            // clears it only when BukaCek succeeded and AeadBuka threw.
            Array.Clear(cek, 0, cek.Length);
            cek = null;
            return isi;
        }
        finally
        {
            if (cek != null) Array.Clear(cek, 0, cek.Length);
        }
    }

    /// <summary>Lepaskan papan aktif.</summary>
    public void LepasPapan()
    {
        Paket = null;
        PapanAktif = null;
        KelompokAktif = KelompokPaket.Tidak;
    }

    private static void Lapor(Action<double, string>? kabar, double kemajuan, string pesan)
    {
        if (kabar == null) return;
        // Exceptions from the progress callback are swallowed so that a faulty UI handler cannot
        // abort a download or decryption.
        try
        {
            kabar(kemajuan, pesan);
        }
        catch (Exception)
        {
        }
    }

    private static void LaporUnduh(Action<double, string>? kabar, long terbaca, long seluruh)
    {
        double kemajuan;
        string pesan;
        if (seluruh > 0L)
        {
            // Values outside the 0–1 range are clamped, so progress stays within 0.1–0.7 even if
            // more bytes arrive than announced.
            var rasio = (double)terbaca / seluruh;
            if (rasio < 0d) rasio = 0d;
            if (rasio > 1d) rasio = 1d;
            kemajuan = 0.1 + 0.6 * rasio;
            pesan = "Downloading board… " + Mb(terbaca) + " / " + Mb(seluruh) + " MB";
        }
        else
        {
            // When the total is unknown, progress approaches 0.7 asymptotically. For example,
            // after 6 MB it reaches 0.1 + 0.6·(1 − e⁻¹) ≈ 0.48, and after 12 MB about 0.62.
            kemajuan = 0.1 + 0.6 * (1d - Math.Exp(-terbaca / 1048576d / 6d));
            pesan = "Downloading board… " + Mb(terbaca) + " MB";
        }

        Lapor(kabar, kemajuan, pesan);
    }

    private static string Mb(long bytes) =>
        (bytes / 1048576d).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both parts are trimmed and null becomes empty, so (" A ", null) gives the key "A|". This key
    /// must match the values stored in PapanAktif.
    /// </summary>
    private static string KunciPapan(string? merek, string? tipe) =>
        (merek == null ? "" : merek.Trim()) + "|" + (tipe == null ? "" : tipe.Trim());

    private sealed class HasilUnduh
    {
        public byte[]? Data;
        public bool Hilang;
        public bool KuotaHabis;
    }
}
