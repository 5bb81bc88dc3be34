/*
 * Registers a unit with two flows that share one instance and a busy gate. AktivasiTiketAsync gets
 * a license ticket from the registration service, checks that it belongs to the signed-in account,
 * activates it through the content client, and stores the unit data plus a matching resi A.
 * JalankanAsync validates the input and profile, first tries to finish an earlier resi B deposit,
 * then gets a resi A (stored or fresh through a challenge), and trades it with the profile for a
 * resi B. It saves that resi B before depositing it through a "registrasi" challenge. Failure
 * details from resi A preparation travel through the _pesanGagal/_sebabGagal/_hasilGagal fields,
 * and _langkah carries the progress text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Konten;

namespace Valrorio.App.Akun
{
    /// <summary>
    /// Alur mendaftarkan unit ke Valrorio. Hasil dikembalikan sebagai LaporDaftar
    /// (Hasil, Pesan, Sebab). Resi B yang sudah diterbitkan disimpan; bila
    /// penyetorannya gagal karena jaringan, pendaftaran berikutnya melanjutkannya
    /// lewat SetorTertundaAsync.
    /// </summary>
    public sealed class AlurRegistrasi
    {
        private readonly KlienKonten _konten;
        private readonly DaftarClient _daftar;
        private readonly SimpananResi _resi;
        /// <summary>
        /// Gate for the public entry points: 0 means idle, 1 means running. Both AktivasiTiketAsync
        /// and JalankanAsync claim it with CompareExchange and release it in finally.
        /// </summary>
        private int _sibuk;
        /// <summary>
        /// Set by SiapkanResiAAsync whenever it returns the stored resi A instead of a fresh one.
        /// JalankanIntiAsync uses it to decide whether a 403 is worth one more pass with a fresh
        /// resi.
        /// </summary>
        private bool _resiTersimpanDipakai;
        private string _referral;
        /// <summary>
        /// Reset at the start of every JalankanIntiAsync run. It becomes true after a version 2
        /// resi is refused with 503 or 403, which makes the next SiapkanResiAAsync request use
        /// count 0 instead of 2.
        /// </summary>
        private bool _lewatiKontrakTiket;
        /// <summary>
        /// These three failure fields are written only by CatatGagal and are read when
        /// SiapkanResiAAsync returns null.
        /// </summary>
        private string _pesanGagal = "";
        private string _sebabGagal = "";
        private HasilDaftar _hasilGagal = HasilDaftar.Gagal;
        private string _langkah = "";

        /// <summary>
        /// All three collaborators are required, and the constructor throws for a null one before
        /// assigning anything.
        /// </summary>
        public AlurRegistrasi(KlienKonten konten, DaftarClient daftar, SimpananResi resi)
        {
            if (konten == null) throw new ArgumentNullException("konten");
            if (daftar == null) throw new ArgumentNullException("daftar");
            if (resi == null) throw new ArgumentNullException("resi");
            _konten = konten;
            _daftar = daftar;
            _resi = resi;
        }

        /// <summary>Teks langkah yang sedang berjalan; dikosongkan setiap kali hasil dilaporkan.</summary>
        public string Langkah { get { return _langkah; } }

        /// <summary>
        /// The setter stores the text unchanged, without applying BakuReferral. SetorIntiAsync
        /// passes the current value to RegistrasiAsync.
        /// </summary>
        public string Referral
        {
            get { return _referral; }
            set { _referral = value; }
        }

        /// <summary>Baku isi kolom referral: huruf besar, tanpa spasi. "" bila kosong,
        /// null bila bentuknya bukan R diikuti 8 digit heksadesimal.</summary>
        public static string BakuReferral(string ketik)
        {
            // Only plain spaces are removed; Trim then strips other surrounding whitespace.
            // Example: " r1a2b 3c4d " gives "R1A2B3C4D", which is 9 characters and passes.
            // "R1234567" is 8 characters and gives null. Null input gives "".
            string tanpaSpasi = (ketik ?? "").Replace(" ", "").Trim();
            string huruf = tanpaSpasi.ToUpperInvariant();
            if (huruf.Length == 0) return "";
            if (huruf.Length != 9 || huruf[0] != 'R') return null;
            for (int i = 1; i < huruf.Length; i++)
            {
                char c = huruf[i];
                // Lowercase hex is accepted because the text was uppercased before this check.
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return null;
            }
            return huruf;
        }

        /// <summary>Aktivasi device baru dengan tiket lisensi dari layanan pendaftaran;
        /// resi A yang cocok dengan unit, akun dan kunci device ikut disimpan.</summary>
        public async Task<LaporDaftar> AktivasiTiketAsync(SimpananUnit unit, KunciDevice kunci, string idToken, string uidHash, string sidikMesin, CancellationToken cancel)
        {
            if (unit == null) throw new ArgumentNullException("unit");
            // CompareExchange returns the previous value, so a non-zero result means another flow
            // owns the gate. This return happens outside the try, so the finally cannot release a
            // gate that belongs to the other call.
            if (Interlocked.CompareExchange(ref _sibuk, 1, 0) != 0)
                return Lapor(HasilDaftar.Gagal, "Pendaftaran sedang berjalan.", "sibuk");
            // Cancellation requested through the caller's token propagates. Any other exception,
            // including a cancellation from some other source, becomes a Jaringan report with
            // cause "lemparan".
            try { return await AktivasiTiketIntiAsync(unit, kunci, idToken, uidHash, sidikMesin, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception) { return Lapor(HasilDaftar.Jaringan, "Sambungan terputus di tengah aktivasi. Coba lagi.", "lemparan"); }
            finally { Interlocked.Exchange(ref _sibuk, 0); }
        }

        private async Task<LaporDaftar> AktivasiTiketIntiAsync(SimpananUnit unit, KunciDevice kunci, string idToken, string uidHash, string sidikMesin, CancellationToken cancel)
        {
            // Checks run in order: key, token, account hash, machine fingerprint. The first one
            // that fails decides the report.
            if (kunci == null || !kunci.Lengkap) return Lapor(HasilDaftar.Gagal, "Kunci device tidak tersedia.", "bad_key");
            if (string.IsNullOrEmpty(idToken)) return Lapor(HasilDaftar.ButuhMasuk, "Masuk dulu untuk mengaktifkan unit.", "no_token");
            if (string.IsNullOrEmpty(uidHash)) return Lapor(HasilDaftar.ButuhMasuk, "Sesi tidak lengkap. Keluar lalu masuk lagi.", "no_uid");
            if (string.IsNullOrEmpty(sidikMesin)) return Lapor(HasilDaftar.Gagal, "Sidik mesin tidak terbaca.", "bad_sidik");
            KontenReply reply = null;
            // At most two passes. A second ticket is requested only when the first activation
            // fails with error "ticket_tolak". On the second pass, any non-network failure returns
            // Gagal.
            for (int coba = 0; coba < 2; coba++)
            {
                _langkah = "Meminta tiket lisensi…";
                TiketReply tikets = await _daftar.TiketAsync(idToken, kunci.EdPub, cancel).ConfigureAwait(false);
                if (!tikets.Ok)
                {
                    if (tikets.Jaringan) return Lapor(HasilDaftar.Jaringan, "Tidak ada sambungan ke layanan pendaftaran. Periksa koneksi internet.", "jaringan");
                    if (tikets.PerluMasuk) return Lapor(HasilDaftar.ButuhMasuk, tikets.Pesan ?? "", tikets.Error);
                    if (tikets.LisensiKode) return Lapor(HasilDaftar.LisensiKode, tikets.Pesan ?? "", "lisensi_kode");
                    // Examples of the cause text: status 429 gives "tiket_laju". Status 400 with a
                    // null Error gives "tiket_400". Error "not-found" gives "tiket_not-found".
                    string sebab;
                    if (tikets.Status == 429) sebab = "tiket_laju";
                    else if (tikets.Status == 503) sebab = "tiket_belum_siap";
                    else if (tikets.Error == "failed-precondition") sebab = "tiket_prasyarat";
                    else { int st = tikets.Status; sebab = "tiket_" + (tikets.Error ?? st.ToString()); }
                    return Lapor(HasilDaftar.Gagal, tikets.Pesan ?? "", sebab);
                }
                // The ticket must name the same account hash as the session. Because SamaPersis is
                // used, an empty hash on either side also counts as "tiket_akun_lain".
                if (!SamaPersis(tikets.Tiket.UidHash, uidHash)) return Lapor(HasilDaftar.Gagal, "", "tiket_akun_lain");
                _langkah = "Mengaktifkan lisensi…";
                reply = await _konten.AktivasiTiketAsync(tikets.Tiket, sidikMesin, kunci, cancel).ConfigureAwait(false);
                if (reply.Ok) break;
                if (JenisGagal(reply) == HasilDaftar.Jaringan) return Lapor(HasilDaftar.Jaringan, reply.Describe(), "jaringan");
                // The first "ticket_tolak" falls through to another loop pass. Any other error, or
                // a refusal on the second pass, ends the flow.
                if (reply.Error != "ticket_tolak" || coba != 0)
                    return Lapor(HasilDaftar.Gagal, reply.Describe(), reply.Error ?? "aktivasi");
            }
            if (reply == null || !reply.Ok) return Lapor(HasilDaftar.Gagal, "", "aktivasi");
            string hasilUnitId = await unit.UnitIdAsync().ConfigureAwait(false);
            string tokenHex = reply.TokenHex;
            string kodeAkhir = "";
            // The unit's stored token and final code are reused only when its stored id equals the
            // id just activated. Otherwise kodeAkhir stays "" and only the reply's token is saved.
            if (SamaPersis(hasilUnitId, reply.UnitId))
            {
                if (string.IsNullOrEmpty(tokenHex)) tokenHex = await unit.TokenAsync().ConfigureAwait(false);
                kodeAkhir = await unit.KodeAkhirAsync().ConfigureAwait(false);
            }
            bool tertandai = await unit.SimpanAsync(reply.UnitId, tokenHex, kodeAkhir).ConfigureAwait(false);
            // If the unit data cannot be saved, the flow stops here, before the resi store is
            // touched.
            if (!tertandai) return Lapor(HasilDaftar.Gagal, "", "simpan_gagal");
            // LupakanAsync runs after the unit is saved and before any resi A is stored, so a resi
            // A written below comes after it.
            await _resi.LupakanAsync().ConfigureAwait(false);
            Resi resiA = reply.ResiA;
            // Resi A is kept only if it is complete and names the activated unit. A version 2 resi
            // must also match the account hash and the hash of this device's EdPub. A missing or
            // mismatched resi A still ends in Selesai.
            if (resiA != null && resiA.Lengkap && SamaPersis(resiA.UnitId, reply.UnitId) &&
                (resiA.Versi != 2 || (SamaPersis(resiA.UidHash, uidHash) && SamaPersis(resiA.EdPubHash, KontenKripto.EdPubHash(kunci.EdPub))))) await _resi.SimpanAAsync(resiA).ConfigureAwait(false);
            return Lapor(HasilDaftar.Selesai, "", null);
        }

        private static bool SamaPersis(string kiri, string kanan)
        {
            // Both sides must be non-empty. Two null or two empty strings therefore compare as
            // different, and case matters.
            return !string.IsNullOrEmpty(kiri) && !string.IsNullOrEmpty(kanan) && string.Equals(kiri, kanan, StringComparison.Ordinal);
        }

        /// <summary>Validasi lokal sebelum daftar akun: nama, WA, kode, sidik mesin, versi, lalu platform.</summary>
        public static string PeriksaProfil(ProfilDaftar p)
        {
            // Returns the message for the first failing field in this order, or null when every
            // check passes.
            if (p == null) return "Isi nama dan nomor WhatsApp dulu.";
            // The trimmed name must have at least 2 characters, and the untrimmed name at most
            // 100. A null KodeAkhir counts as empty and passes the next length check. Platform
            // must be exactly lowercase "windows" or "android".
            if ((p.Nama ?? "").Trim().Length < 2 || (p.Nama ?? "").Length > 100 || TeksMengandungKontrol(p.Nama))
                return "Nama minimal 2 huruf, tanpa karakter aneh.";
            if (!AdaDigitWa(p.Wa)) return "Nomor WhatsApp hanya angka, 8–19 digit, boleh diawali +.";
            if ((p.KodeAkhir ?? "").Length > 8) return "Kode lisensi tidak dikenali.";
            if (!SidikHex64(p.SidikMesinHash)) return "Sidik mesin tidak terbaca. Hubungi dukungan.";
            if (!PolaVersi(p.AppVersi)) return "Versi aplikasi tidak dikenali.";
            if (p.Platform != "windows" && p.Platform != "android") return "Platform tidak dikenali.";
            return null;
        }

        private static bool TeksMengandungKontrol(string t)
        {
            // Characters below 32 and DEL (127) count as control characters, so tab and newline
            // also make a name invalid.
            if (t == null) return false;
            for (int i = 0; i < t.Length; i++)
                if (t[i] < 32 || t[i] == 127) return true;
            return false;
        }

        private static bool AdaDigitWa(string wa)
        {
            if (string.IsNullOrEmpty(wa)) return false;
            // A leading '+' is allowed and not counted. "+62812345678" has 11 digits and passes.
            // "1234567" has 7 and fails. "+" alone has 0 and fails.
            int mulai = wa[0] == '+' ? 1 : 0;
            int n = wa.Length - mulai;
            if (n < 8 || n > 19) return false;
            for (int i = mulai; i < wa.Length; i++)
                if (wa[i] < '0' || wa[i] > '9') return false;
            return true;
        }

        private static bool SidikHex64(string hex)
        {
            // Exactly 64 lowercase hex characters are required. Uppercase is rejected here, unlike
            // in BakuReferral.
            if (hex == null || hex.Length != 64) return false;
            for (int i = 0; i < hex.Length; i++)
            {
                char c = hex[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        private static bool PolaVersi(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            string[] bagi = v.Split('.');
            if (bagi.Length < 2 || bagi.Length > 4) return false;
            foreach (string ruas in bagi)
            {
                if (ruas.Length < 1 || ruas.Length > 3) return false;
                for (int i = 0; i < ruas.Length; i++) if (ruas[i] < '0' || ruas[i] > '9') return false;
            }
            return true;
        }

        /// <summary>null bila resi A tidak bisa didapat; sebabnya dicatat untuk laporan.</summary>
        private async Task<Resi> SiapkanResiAAsync(string unitId, KunciDevice kunci, long sekarang, bool sekali, CancellationToken cancel)
        {
            // The flag is cleared on every call. When sekali is true (the second pass of
            // JalankanIntiAsync), the stored resi A is skipped and a fresh one is requested.
            _resiTersimpanDipakai = false;
            Resi dipakai = null;
            if (!sekali)
            {
                Resi tersimpan = await _resi.ResiAAsync().ConfigureAwait(false);
                // A stored resi A qualifies when it is complete and Epoch(Expires) is later than
                // sekarang. While KontrakTiket.Aktif is set, it must also name this unit.
                if (tersimpan != null && tersimpan.Lengkap && SimpananResi.Epoch(tersimpan.Expires) > sekarang &&
                    (!KontrakTiket.Aktif || SamaPersis(tersimpan.UnitId, unitId)))
                {
                    // With the contract off, any qualifying resi is returned at once. With it on,
                    // only version 2 is returned at once. An older version is kept in dipakai as a
                    // fallback while a fresh one is requested.
                    if (!KontrakTiket.Aktif || tersimpan.Versi == 2) { _resiTersimpanDipakai = true; return tersimpan; }
                    dipakai = tersimpan;
                }
            }
            // The count passed to ResiAsync: 2 while the contract is active and not skipped,
            // otherwise 0.
            int kali = KontrakTiket.Aktif && !_lewatiKontrakTiket ? 2 : 0;
            KontenReply challenge = await _konten.ChallengeAsync(unitId, "resi", cancel).ConfigureAwait(false);
            // If the challenge fails, the older stored resi is used when one was kept; otherwise
            // the failure is recorded and null is returned.
            if (!challenge.Ok) return dipakai != null ? PakaiResiTersimpan(dipakai) : CatatGagal(challenge);
            KontenReply resi = await _konten.ResiAsync(unitId, kunci, challenge.Nonce, cancel, kali).ConfigureAwait(false);
            if (!resi.Ok && dipakai != null) return PakaiResiTersimpan(dipakai);
            // Only reached without a fallback. One retry with a new challenge and count 0 happens
            // when the count 2 request failed for a reason other than network, "rate_limited",
            // "bad_nonce" or a cause that SebabTolak.Lisensi marks.
            if (!resi.Ok && kali == 2 && BolehUlangTanpaKontrak(resi))
            {
                challenge = await _konten.ChallengeAsync(unitId, "resi", cancel).ConfigureAwait(false);
                if (!challenge.Ok) return CatatGagal(challenge);
                resi = await _konten.ResiAsync(unitId, kunci, challenge.Nonce, cancel, 0).ConfigureAwait(false);
            }
            if (!resi.Ok) return CatatGagal(resi);
            // A fresh resi A is saved before it is returned, and the result of the save is not
            // checked.
            await _resi.SimpanAAsync(resi.ResiA).ConfigureAwait(false);
            return resi.ResiA;
        }

        private Resi PakaiResiTersimpan(Resi resi)
        {
            _resiTersimpanDipakai = true;
            return resi;
        }

        private static bool BolehUlangTanpaKontrak(KontenReply reply)
        {
            if (JenisGagal(reply) == HasilDaftar.Jaringan) return false;
            if (reply.Error == "rate_limited" || reply.Error == "bad_nonce") return false;
            return !SebabTolak.Lisensi(reply.Error);
        }

        private Resi CatatGagal(KontenReply reply)
        {
            // Returns null so callers can write "return CatatGagal(...)" and hand the recorded
            // details to JalankanIntiAsync.
            _pesanGagal = reply.Describe(); _sebabGagal = reply.Error; _hasilGagal = JenisGagal(reply); return null;
        }

        private static HasilDaftar JenisGagal(KontenReply reply)
        {
            // Error "network" or status 0 counts as Jaringan. Every other failure counts as Gagal.
            return (reply.Error == "network" || reply.Status == 0) ? HasilDaftar.Jaringan : HasilDaftar.Gagal;
        }

        private LaporDaftar Lapor(HasilDaftar hasil, string pesan, string sebab)
        {
            // Every report clears the progress text and is a new object, so callers may change its
            // Hasil.
            _langkah = "";
            return new LaporDaftar { Hasil = hasil, Pesan = pesan, Sebab = sebab };
        }

        public async Task<LaporDaftar> JalankanAsync(string unitId, KunciDevice kunci, string idToken, ProfilDaftar profil, string uidHash, long sekarang, CancellationToken cancel)
        {
            // Uses the same gate as AktivasiTiketAsync, so activation and registration never
            // overlap on one instance.
            if (Interlocked.CompareExchange(ref _sibuk, 1, 0) != 0)
                return Lapor(HasilDaftar.Gagal, "Pendaftaran sedang berjalan.", "sibuk");
            try { return await JalankanIntiAsync(unitId, kunci, idToken, profil, uidHash, sekarang, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception) { return Lapor(HasilDaftar.Jaringan, "Sambungan terputus di tengah pendaftaran. Coba lagi.", "lemparan"); }
            finally { Interlocked.Exchange(ref _sibuk, 0); }
        }

        private async Task<LaporDaftar> JalankanIntiAsync(string unitId, KunciDevice kunci, string idToken, ProfilDaftar profil, string uidHash, long sekarang, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(unitId) || kunci == null || !kunci.Lengkap)
                return Lapor(HasilDaftar.Gagal, "Unit ini belum diaktifkan.", "belum_aktivasi");
            if (string.IsNullOrEmpty(idToken)) return Lapor(HasilDaftar.ButuhMasuk, "Masuk dulu untuk mendaftarkan unit.", "no_token");
            if (string.IsNullOrEmpty(uidHash)) return Lapor(HasilDaftar.ButuhMasuk, "Sesi tidak lengkap. Keluar lalu masuk lagi.", "no_uid");
            string sikat = PeriksaProfil(profil);
            if (sikat != null) return Lapor(HasilDaftar.ButuhProfil, sikat, "profil");
            // A pending resi B deposit comes first. A non-null report (Selesai or BelumTersetor)
            // ends the run without a new registration; null continues.
            LaporDaftar kunai = await SetorTertundaAsync(unitId, kunci, uidHash, sekarang, cancel).ConfigureAwait(false);
            if (kunai != null) return kunai;
            Resi resiB = null;
            string penanda = null, sebabPenanda = null;
            DaftarReply masuk = null;
            bool dipakaiSebelum = false;
            _lewatiKontrakTiket = false;
            // Two passes at most. Pass 1 calls SiapkanResiAAsync with sekali true, so a stored
            // resi A is not offered twice.
            for (int pakai = 0; pakai < 2; pakai++)
            {
                _langkah = "Menyiapkan bukti lisensi…";
                resiB = await SiapkanResiAAsync(unitId, kunci, sekarang, pakai > 0, cancel).ConfigureAwait(false);
                // resiB holds the resi A from SiapkanResiAAsync. If pass 1 was refused and pass 1
                // cannot get a resi, the earlier registration error is reported instead of the
                // resi failure.
                if (resiB == null) return penanda != null ? Lapor(HasilDaftar.Gagal, penanda, sebabPenanda) : Lapor(_hasilGagal, _pesanGagal, _sebabGagal);
                dipakaiSebelum = _resiTersimpanDipakai;
                _langkah = "Mendaftarkan unit…";
                masuk = await _daftar.DaftarAsync(idToken, resiB, profil, cancel).ConfigureAwait(false);
                if (masuk.Ok) break;
                if (masuk.Jaringan) return Lapor(HasilDaftar.Jaringan, masuk.Describe(), "jaringan");
                if (masuk.PerluMasuk) return Lapor(HasilDaftar.ButuhMasuk, masuk.Describe(), masuk.Error);
                if (masuk.UnitLain) return Lapor(HasilDaftar.UnitLain, masuk.Describe(), masuk.Error);
                // Trace: a version 2 resi refused with 503 on pass 0 forgets the stored resi A,
                // sets _lewatiKontrakTiket, and saves the error. Pass 1 then fetches a fresh resi
                // with count 0.
                if (resiB.Versi == 2 && pakai == 0 && (masuk.Status == 503 || masuk.Status == 403))
                {
                    await _resi.LupakanAAsync().ConfigureAwait(false);
                    _lewatiKontrakTiket = true;
                    penanda = masuk.Describe();
                    sebabPenanda = masuk.Error;
                    continue;
                }
                // Any other 403 forgets the stored resi A. It retries only on pass 0 when that
                // resi was the stored copy. A fresh resi refused with 403 is reported as Gagal.
                if (masuk.Status == 403)
                {
                    await _resi.LupakanAAsync().ConfigureAwait(false);
                    if (pakai == 0 && dipakaiSebelum) { penanda = masuk.Describe(); sebabPenanda = masuk.Error; continue; }
                }
                return Lapor(HasilDaftar.Gagal, masuk.Describe(), masuk.Error);
            }
            if (masuk == null || !masuk.Ok) return Lapor(HasilDaftar.Gagal, "Pendaftaran tidak selesai.", "alur");
            // Resi B is saved before the deposit, so SetorTertundaAsync can resume a deposit that
            // failed on the network.
            bool oleh = await _resi.SimpanBAsync(masuk.ResiB, false).ConfigureAwait(false);
            _langkah = "Mengaktifkan konten…";
            LaporDaftar rem = await SetorAsync(unitId, kunci, masuk.ResiB, cancel).ConfigureAwait(false);
            // A failed save overrides the deposit result, and the message depends on whether the
            // deposit itself succeeded.
            if (!oleh) return Lapor(HasilDaftar.Gagal, rem.Hasil == HasilDaftar.Selesai ? "Unit terdaftar, tapi resinya tidak bisa disimpan di komputer ini. Hubungi dukungan — jangan daftar ulang." : "Resi tidak bisa disimpan di komputer ini. Hubungi dukungan.", "simpan_gagal");
            // SetorAsync only yields Selesai, Jaringan or Gagal. After this line the report is
            // therefore Selesai or BelumTersetor, because the registration itself already
            // succeeded.
            if (rem.Hasil == HasilDaftar.Jaringan || rem.Hasil == HasilDaftar.Gagal) rem.Hasil = HasilDaftar.BelumTersetor;
            return rem;
        }

        public async Task<LaporDaftar> SetorTertundaAsync(string unitId, KunciDevice kunci, string uidHash, long sekarang, CancellationToken cancel)
        {
            SimpananResi.Tersimpan tersimpan = await _resi.TersimpanBAsync().ConfigureAwait(false);
            // Null means "nothing pending". It is returned when there is no stored resi B, it was
            // already deposited, it names another unit or account, or SegarB judges it stale for
            // sekarang.
            if (tersimpan == null || tersimpan.Tersetor) return null;
            if (tersimpan.Resi == null || !SamaPersis(tersimpan.Resi.UnitId, unitId) ||
                !SamaPersis(tersimpan.Resi.UidHash, uidHash))
            { return null; }
            if (!SimpananResi.SegarB(tersimpan.Resi, sekarang)) return null;
            _langkah = "Mengaktifkan konten…";
            LaporDaftar hasil = await SetorAsync(unitId, kunci, tersimpan.Resi, cancel).ConfigureAwait(false);
            // A network failure keeps the stored resi B for a later run. Any other failure forgets
            // it and returns null, so JalankanIntiAsync goes on to a fresh registration.
            if (hasil.Hasil == HasilDaftar.Selesai) return hasil;
            if (hasil.Hasil == HasilDaftar.Jaringan) { hasil.Hasil = HasilDaftar.BelumTersetor; return hasil; }
            await _resi.LupakanBAsync().ConfigureAwait(false);
            return null;
        }

        public async Task<LaporDaftar> SetorAsync(string unitId, KunciDevice kunci, Resi resiB, CancellationToken cancel)
        {
            // Same exception mapping as the public flows, but this method does not take the _sibuk
            // gate.
            try { return await SetorIntiAsync(unitId, kunci, resiB, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception) { return Lapor(HasilDaftar.Jaringan, "Sambungan terputus. Coba lagi.", "lemparan"); }
        }

        private async Task<LaporDaftar> SetorIntiAsync(string unitId, KunciDevice kunci, Resi resiB, CancellationToken cancel)
        {
            // Each deposit uses a nonce from its own "registrasi" challenge, passed directly to
            // RegistrasiAsync.
            KontenReply challenge = await _konten.ChallengeAsync(unitId, "registrasi", cancel).ConfigureAwait(false);
            if (!challenge.Ok) return Lapor(JenisGagal(challenge), challenge.Describe(), challenge.Error);
            KontenReply reply = await _konten.RegistrasiAsync(unitId, kunci, challenge.Nonce, resiB, cancel, Referral).ConfigureAwait(false);
            if (!reply.Ok) return Lapor(JenisGagal(reply), reply.Describe(), reply.Error);
            // Marks the stored resi B as deposited so SetorTertundaAsync skips it later. If this
            // fails, the report is simpan_gagal even though the server accepted the registration.
            bool oleh = await _resi.TandaiTersetorAsync().ConfigureAwait(false);
            if (!oleh) return Lapor(HasilDaftar.Gagal, "Unit terdaftar, tapi catatannya gagal disimpan. Hubungi dukungan.", "simpan_gagal");
            return Lapor(HasilDaftar.Selesai, "", null);
        }
    }
}
