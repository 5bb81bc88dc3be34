/*
 * Supplies the six boot phases shown for a chipset. Each phase is a BootPhase with an expected
 * time window, step descriptions, the expected current draw, likely faulty parts, pitfalls and
 * probe hints. ForChipset picks one of three builders by chipset code. Every builder fills all six
 * slots of a fresh array by index, from power-on at 0 to Android userspace at 5. Visible text goes
 * through Bahasa.Translate each time a builder runs, and nothing here caches the result. Times
 * that a phase does not set stay NaN.
 */
namespace PmicDiagram;

/// <summary>Garis waktu boot per keluarga chip (bootprof + rekaman VALRORIO). Nilai <see cref="BootPhase.MinSeconds"/> dan <see cref="BootPhase.MaxSeconds"/> dalam detik; NaN = belum diketahui.</summary>
internal static class BootProfiles
{
    /// <summary>Enam tahap boot: MTK, QCOM, selain itu Unisoc.</summary>
    internal static BootPhase[] ForChipset(string chipset)
    {
        // Null becomes empty and case is ignored, so " mtk " matches MTK. Matching is exact, so a
        // code such as "MT6765", or an empty one, falls through to the Unisoc set.
        var kode = (chipset ?? "").Trim().ToUpperInvariant();
        if (kode == "MTK") return MediaTek();
        if (kode == "QCOM") return Snapdragon();
        return Unisoc();
    }

    /// <summary>MediaTek, dari bootprof dan rekaman VALRORIO.</summary>
    private static BootPhase[] MediaTek()
    {
        // Slots are filled in boot order. A phase built without MinSeconds or MaxSeconds keeps NaN
        // for both.
        var t = new BootPhase[6];
        // The power-on window of 0–0.15 s sits slightly above the 0–0.12 s span its note quotes
        // from recordings.
        t[0] = new BootPhase { MinSeconds = 0.0, MaxSeconds = 0.15,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Debounce PWRKEY 32 ms; rail naik dalam beberapa milidetik. Rekaman VALRORIO: 0–0,12 s."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("Tombol power ditahan melewati debounce 32 ms, lalu PMIC menyalakan rail buck dan LDO dalam hitungan milidetik."),
                Valrorio.Lite.App.Bahasa.Translate("Clock 26 MHz (XO_SOC) dan 32 kHz keluar ke SoC, lalu RESETB dilepas ke SYSRSTB."),
                Valrorio.Lite.App.Bahasa.Translate("Rail ini hanya bertahan <b>selama tombol ditahan</b>, sampai preloader mengunci daya.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Nol, lalu undakan cepat saat rail naik, lalu dataran pendek saat SoC masih ditahan reset."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("tombol power, PMIC, atau kristal 26 MHz"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Garis PWRKEY: diam mendekati VBAT, jatuh di bawah 0,3 × VBAT saat ditekan."),
                Valrorio.Lite.App.Bahasa.Translate("PMIC, kristal 26 MHz, dan rel yang mati."),
                Valrorio.Lite.App.Bahasa.Translate("Coba nyalakan lewat charger: kalau mau nyala, yang rusak jalur tombolnya.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Ukur"), Valrorio.Lite.App.Bahasa.Translate("PWRKEY saat diam (≈ VBAT) dan saat ditekan (< 0,3 × VBAT); clock 26 MHz dengan scope.")]] };
        // No MinSeconds or MaxSeconds are set, so the BootROM window stays NaN, consistent with
        // its note that the duration was never measured.
        t[1] = new BootPhase {
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Lama BootROM belum pernah diukur di chip MediaTek mana pun. Rekaman VALRORIO: sekitar 0,1 s."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("SoC menjalankan BootROM dari mask ROM, tanpa DRAM."),
                Valrorio.Lite.App.Bahasa.Translate("BootROM membaca preloader dari partisi boot eMMC/UFS ke SRAM dan memeriksa tanda tangannya (SBC)."),
                Valrorio.Lite.App.Bahasa.Translate("Kalau preloader tidak ditemukan atau ditolak, BootROM membuka port <code>0E8D:0003</code>.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Blok rendah dari SRAM, di bawah level masa sibuk preloader."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("storage (eMMC/UFS) atau preloader"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Datar dan rendah selamanya: BootROM tidak menemukan atau tidak menerima preloader. Lihat PC dulu."),
                Valrorio.Lite.App.Bahasa.Translate("Kalau gagal lewat PC, curigai eMMC/UFS, catunya (VEMC, VIO18), atau solder CPU ke storage.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Lihat PC"), Valrorio.Lite.App.Bahasa.Translate("<code>0E8D:0003</code> muncul sendiri tanpa tombol = BootROM menunggu; sebabnya bisa software (preloader kosong atau salah).")],
                ["mtkclient", Valrorio.Lite.App.Bahasa.Translate("“Sending emi data succeeded” dan ukuran storage terbaca = DRAM dan bus storage setidaknya sebagian sehat.")]] };
        // The window starts at 0.2 s, the preloader start the note counts from, and runs to 1.95
        // s. It overlaps the next phase, so these windows do not split the timeline into disjoint
        // parts.
        t[2] = new BootPhase { MinSeconds = 0.2, MaxSeconds = 1.95,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Preloader 0,46–1,72 s di bootprof chip lama; DRAM fast K ~0,87 s (MT8183). Dihitung dari awal preloader (~0,2 s)."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("Preloader menyalakan PLL, PWRAP, dan PMIC, membaca alasan boot, lalu <b>mengunci daya</b> (PWRHOLD/BBPU). Tombol boleh dilepas sesudah ini."),
                Valrorio.Lite.App.Bahasa.Translate("Kalibrasi DRAM (fast K) — blok kerja terbesar, ratusan milidetik."),
                Valrorio.Lite.App.Bahasa.Translate("Init storage, handshake UART/USB (USB hanya kalau ada PC), memuat LK, ATF, TEE."),
                Valrorio.Lite.App.Bahasa.Translate("Dataran tenang di ujungnya: akhir preloader dan secure world (ATF/TEE).")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Masa sibuk 216–273 mA (puncak), lalu turun ke dataran sangat tenang 145–220 mA (rekaman VALRORIO). Tenang di sini bukan macet."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("DRAM dan catunya"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Periksa DRAM dan catunya (VDRAM dari PMIC), serta data kalibrasi DRAM."),
                Valrorio.Lite.App.Bahasa.Translate("Flash ROM yang benar untuk model ini dulu. Error flash tool seperti <code>EXT_RAM_EXCEPTION</code> bisa berarti ROM salah, bukan DRAM rusak."),
                Valrorio.Lite.App.Bahasa.Translate("Kalau arus cuma ada selama tombol ditahan lalu nol saat dilepas: preloader tidak sampai mengunci daya — cek kristal 26 MHz dan WATCHDOG 1,8 V."),
                Valrorio.Lite.App.Bahasa.Translate("Arus saja tidak dapat membedakan macet di akhir preloader dari LK yang macet sebelum logo. Kalau DRAM terbukti sehat, curigai penyimpanan dan jalur layar.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Lihat PC"), Valrorio.Lite.App.Bahasa.Translate("<code>0E8D:2000</code> muncul beberapa detik lalu hilang = preloader hidup. <code>0E8D:0003</code> muncul sendiri = BootROM menunggu.")],
                ["mtkclient", Valrorio.Lite.App.Bahasa.Translate("“Sending emi data succeeded” dan ukuran storage terbaca = DRAM dan bus storage setidaknya sebagian sehat.")],
                [Valrorio.Lite.App.Bahasa.Translate("Ukur"), Valrorio.Lite.App.Bahasa.Translate("VDRAM saat tombol ditekan; WATCHDOG 1,8 V; clock 26 MHz dengan scope.")]] };
        // The LK window of 0.7–4.1 s ends inside the kernel window below (2.2–5.2 s), so a single
        // time can match both phases.
        t[3] = new BootPhase { MinSeconds = 0.7, MaxSeconds = 4.1,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("LK 1,5–2,5 s; logo 0,98–1,38 s sesudah LK mulai; kernel masuk 2–4 s dari awal preloader."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("LK menginit storage, memuat logo dari partisi <code>logo</code>, menyalakan panel dan backlight."),
                Valrorio.Lite.App.Bahasa.Translate("Memilih mode boot (normal, recovery, fastboot, cas), memeriksa verified boot, memuat boot.img."),
                Valrorio.Lite.App.Bahasa.Translate("Logo LK tetap tampil sampai Android menggantinya.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Arus bergerak lagi (init storage, muat logo), lalu <b>undakan logo +85–150 mA</b>, lalu dataran tinggi 276–423 mA yang berakhir mendadak saat kernel mulai."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("LK, penyimpanan, atau jalur layar"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Tidak ada undakan logo: cabut konektor LCD lalu bandingkan — panel/backlight atau LK hang."),
                Valrorio.Lite.App.Bahasa.Translate("Dataran rata sekitar 8 detik lalu reset: LK menolak header atau image. Periksa partisi dan verified boot."),
                Valrorio.Lite.App.Bahasa.Translate("Red state = image tanpa tanda tangan yang benar. Orange state 5 detik itu normal di bootloader terbuka.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Ukur"), Valrorio.Lite.App.Bahasa.Translate("Tegangan panel/backlight saat masuk tahap ini; bandingkan rekaman dengan dan tanpa LCD.")]] };
        // From this phase on, IsSteadyState is set. This phase gives no Pitfalls or Probes, so
        // both stay null.
        t[4] = new BootPhase { MinSeconds = 2.2, MaxSeconds = 5.2, IsSteadyState = true,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Kernel mulai ~2–4 s dari awal preloader; rekaman VALRORIO 3,00–3,30 s."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("Kernel menyalakan semua core, memprobe driver, me-mount storage."),
                Valrorio.Lite.App.Bahasa.Translate("Modem dijalankan dari userspace sesudah <code>/data</code> ter-mount; Wi-Fi/BT menyusul.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Tidak pernah tenang lagi; puncak sampai ~1 A."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("kernel, atau catu yang melorot saat dibebani") };
        // The last phase also sets no Suspects, so that field stays an empty string while Pitfalls
        // and Probes stay null.
        t[5] = new BootPhase { MinSeconds = 11.0, MaxSeconds = 24.0, IsSteadyState = true,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Boot animation 8–20 s sesudah kernel mulai; home di menit pertama."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("init → zygote → system_server → boot animation → home."),
                Valrorio.Lite.App.Bahasa.Translate("Boot animation biasanya muncul 8–20 s sesudah kernel mulai.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Tinggi dan berfluktuasi (GPU, layar, modem). Belum ada rekaman VALRORIO ≥ 30 s.") };
        // A new array and new phases are built on every call, so a caller can change them without
        // affecting later calls.
        return t;
    }

    /// <summary>Snapdragon.</summary>
    private static BootPhase[] Snapdragon()
    {
        // Uses the same six-slot layout as MediaTek, with Qualcomm stage names in the text and
        // wider windows.
        var t = new BootPhase[6];
        // The power-on window runs up to 0.35 s, more than twice MediaTek's 0.15 s.
        t[0] = new BootPhase { MinSeconds = 0.0, MaxSeconds = 0.35,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("PON sequence PMIC lalu PS_HOLD ditahan tinggi. Rekaman acuan Snapdragon belum ada di VALRORIO."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("KPDPWR_N ditahan, PMIC menjalankan PON sequence dan menyalakan rail inti."),
                Valrorio.Lite.App.Bahasa.Translate("XO 38,4 MHz dan 32,768 kHz keluar; PS_HOLD ditahan tinggi supaya daya tetap menyala.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Nol, lalu undakan saat rail naik, lalu dataran pendek sebelum PBL jalan."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("KPDPWR_N, PMIC, atau kristal XO"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("KPDPWR_N: harus 1,8 V saat diam dan turun saat ditekan."),
                Valrorio.Lite.App.Bahasa.Translate("PMIC, kristal XO dan 32,768 kHz, rel yang mati."),
                Valrorio.Lite.App.Bahasa.Translate("Coba nyalakan lewat charger: kalau mau nyala, yang rusak jalur tombolnya.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Ukur"), Valrorio.Lite.App.Bahasa.Translate("KPDPWR_N 1,8 V; PS_HOLD; XO 38,4 MHz dengan scope.")]] };
        // Unlike MediaTek, the ROM stage here has a window, 0.15–0.4 s, which overlaps the end of
        // power-on.
        t[1] = new BootPhase { MinSeconds = 0.15, MaxSeconds = 0.4,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("PBL singkat; memuat XBL dari storage. Belum ada rentang VALRORIO."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("SoC menjalankan PBL dari boot ROM, tanpa DDR."),
                Valrorio.Lite.App.Bahasa.Translate("PBL membaca XBL dari storage dan memeriksa tanda tangannya."),
                Valrorio.Lite.App.Bahasa.Translate("Kalau XBL gagal dimuat atau diverifikasi, SoC membuka port 9008 (QDLoader).")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Blok rendah, di bawah level XBL."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("storage atau XBL"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Datar dan rendah selamanya: PBL tidak menemukan atau tidak menerima XBL. Lihat PC dulu."),
                Valrorio.Lite.App.Bahasa.Translate("Tidak ada port sama sekali: kembali ke catu, clock, dan reset.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Lihat PC"), Valrorio.Lite.App.Bahasa.Translate("Port 9008 = PBL hidup (SoC, catu dasar, XO, USB bekerja) tapi XBL gagal.")],
                ["Firehose", Valrorio.Lite.App.Bahasa.Translate("<code>printgpt</code>: GPT terbaca = storage hidup dan cukup reflash.")]] };
        // The window of 0.22–3.4 s covers DDR, storage, PMIC and image checks together. It
        // overlaps the bootloader phase from 1.7 s onward.
        t[2] = new BootPhase { MinSeconds = 0.22, MaxSeconds = 3.4,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("DDR training di Snapdragon cuma sekejap (7–80 ms); sebagian besar tahap ini habis untuk storage, PMIC, dan verifikasi image."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("XBL menginit DDR (training singkat), lalu storage, PMIC, dan deteksi charger."),
                Valrorio.Lite.App.Bahasa.Translate("Memverifikasi dan memuat image berikutnya (UEFI/ABL)."),
                Valrorio.Lite.App.Bahasa.Translate("Diam sekitar 0,5 s bisa berarti XBL sedang menunggu deteksi charger.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Masa sibuk dengan kedipan DDR yang sangat singkat; bukan blok besar seperti DRAM MediaTek."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("storage, PMIC, deteksi charger, atau verifikasi image"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Jangan langsung menuduh DDR: DDR training cuma sekejap. Cek storage, PMIC, deteksi charger, verifikasi image dulu."),
                Valrorio.Lite.App.Bahasa.Translate("Kalau image QFIL lite berhasil tapi image penuh gagal, baru arahkan ke DDR.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Lihat PC"), Valrorio.Lite.App.Bahasa.Translate("900E = XBL sudah jalan lalu crash.")],
                ["QFIL", Valrorio.Lite.App.Bahasa.Translate("Lite sukses tapi penuh gagal = arah DDR.")]] };
        // This window of 1.7–3.97 s ends just under the 4 s upper bound for kernel entry given in
        // its note.
        t[3] = new BootPhase { MinSeconds = 1.7, MaxSeconds = 3.97,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("UEFI/ABL memuat logo dan boot.img. Kernel masuk 2–4 s dari awal XBL."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("ABL menginit panel, memuat logo, memeriksa verified boot, memilih mode boot."),
                Valrorio.Lite.App.Bahasa.Translate("Memuat boot.img lalu menyerahkan ke kernel.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Undakan logo lalu dataran tinggi yang berakhir saat kernel mulai."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("panel/backlight atau verifikasi boot"),
            Pitfalls = [
                Valrorio.Lite.App.Bahasa.Translate("Tidak ada undakan logo: panel atau backlight."),
                Valrorio.Lite.App.Bahasa.Translate("Layar ORANGE 10 detik itu normal di bootloader terbuka; RED mati sendiri sesudah 30 detik (verifikasi gagal, reflash boot/vbmeta)."),
                Valrorio.Lite.App.Bahasa.Translate("Periksa juga galat baca penyimpanan.")],
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Ukur"), Valrorio.Lite.App.Bahasa.Translate("Tegangan panel/backlight; bandingkan rekaman dengan dan tanpa LCD.")]] };
        // Kernel window 2.6–13.0 s. Unlike MediaTek's kernel phase, it has one Probes row, but it
        // still has no Pitfalls.
        t[4] = new BootPhase { MinSeconds = 2.6, MaxSeconds = 13.0, IsSteadyState = true,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Kernel mulai 2–4 s dari awal XBL. Belum ada rentang VALRORIO."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("Kernel menyalakan semua core, memprobe driver, me-mount storage."),
                Valrorio.Lite.App.Bahasa.Translate("Modem dan periferal menyusul dari userspace.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Tidak pernah tenang lagi; puncak tinggi."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("kernel, atau rel periferal yang runtuh saat drivernya dinyalakan"),
            Probes = [
                [Valrorio.Lite.App.Bahasa.Translate("Lihat PC"), Valrorio.Lite.App.Bahasa.Translate("900E = crash ke mode RAM dump.")]] };
        // The userspace window of 6–30 s starts before the kernel window ends. Suspects, Pitfalls
        // and Probes are left at their defaults.
        t[5] = new BootPhase { MinSeconds = 6.0, MaxSeconds = 30.0, IsSteadyState = true,
            TimingNote = Valrorio.Lite.App.Bahasa.Translate("Boot animation lalu home. Belum ada rekaman VALRORIO ≥ 30 s."),
            Steps = [
                Valrorio.Lite.App.Bahasa.Translate("init → zygote → system_server → boot animation → home.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Tinggi dan berfluktuasi (GPU, layar, modem).") };
        return t;
    }

    /// <summary>Unisoc / Spreadtrum dan chip lain; tanpa rentang waktu.</summary>
    private static BootPhase[] Unisoc()
    {
        // Fallback for every other chipset code. Only Steps, CurrentNote and, in the first five
        // phases, Suspects are set. All times stay NaN, TimingNote stays empty, Pitfalls and
        // Probes stay null, and IsSteadyState stays false even for the kernel and userspace
        // phases.
        var t = new BootPhase[6];
        t[0] = new BootPhase {
            Steps = [Valrorio.Lite.App.Bahasa.Translate("Tombol power memicu PMIC menyalakan rail dan clock, lalu melepas reset ke SoC.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Nol, lalu undakan saat rail naik."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("rel, PMIC, clock, atau reset") };
        t[1] = new BootPhase {
            Steps = [Valrorio.Lite.App.Bahasa.Translate("SoC menjalankan boot ROM dan memuat loader tahap-1 dari storage.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Blok rendah dari SRAM internal."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("storage atau partisi boot") };
        t[2] = new BootPhase {
            Steps = [Valrorio.Lite.App.Bahasa.Translate("Loader tahap-1 menyalakan dan melatih DRAM, lalu memuat bootloader tahap-2.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Naik ke masa sibuk saat DRAM dilatih."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("DRAM dan catunya") };
        t[3] = new BootPhase {
            Steps = [Valrorio.Lite.App.Bahasa.Translate("Bootloader tahap-2 memuat logo, memeriksa verified boot, lalu memuat kernel.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Undakan logo lalu dataran tinggi."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("partisi, penyimpanan, atau catu display") };
        // Unlike the other two sets, this kernel phase does not mark IsSteadyState.
        t[4] = new BootPhase {
            Steps = [Valrorio.Lite.App.Bahasa.Translate("Kernel menyalakan core, memprobe driver, me-mount storage.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Tidak pernah tenang lagi."),
            Suspects = Valrorio.Lite.App.Bahasa.Translate("kernel, atau catu yang melorot saat dibebani") };
        // The last slot has no Suspects, like the last phase of the other two sets.
        t[5] = new BootPhase {
            Steps = [Valrorio.Lite.App.Bahasa.Translate("init → system → boot animation → home.")],
            CurrentNote = Valrorio.Lite.App.Bahasa.Translate("Tinggi dan berfluktuasi.") };
        return t;
    }

    /// <summary>
    /// A mutable holder filled through object initialisers. Every member is a public field with a
    /// default, so only the two optional arrays can read as null.
    /// </summary>
    internal sealed class BootPhase
    {
        /// <summary>
        /// True only for the kernel and userspace phases in the MediaTek and Snapdragon sets.
        /// </summary>
        public bool IsSteadyState;
        /// <summary>
        /// Null when a phase has no pitfall list, so readers need a null check.
        /// </summary>
        public string[]? Pitfalls;
        /// <summary>
        /// Each inner array is a pair: a label, such as a measuring step or tool name, followed by
        /// the hint text. Every row built here has exactly two strings.
        /// </summary>
        public string[][]? Probes;
        /// <summary>
        /// NaN means unknown. Test it with double.IsNaN, because NaN never equals itself and any
        /// &lt; or &gt; comparison with it is false.
        /// </summary>
        public double MinSeconds = double.NaN;
        /// <summary>
        /// Upper bound in seconds. Every phase here that sets MinSeconds also sets this field.
        /// </summary>
        public double MaxSeconds = double.NaN;
        /// <summary>
        /// Left empty in every Unisoc phase.
        /// </summary>
        public string TimingNote = "";
        /// <summary>
        /// Defaults to an empty array rather than null, so it can be enumerated without a check.
        /// </summary>
        public string[] Steps = Array.Empty<string>();
        public string CurrentNote = "";
        /// <summary>
        /// Empty when a phase names no suspects, as in the last phase of each builder.
        /// </summary>
        public string Suspects = "";
    }
}
