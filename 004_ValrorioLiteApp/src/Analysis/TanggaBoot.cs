/*
 * Works out how far a board got in its boot chain from what answers over USB, then turns that rung
 * into diagram states. Kenali folds the USB service-mode hits (through DariHit) and the fastboot,
 * ADB and boot-completed flags into the highest AnakTangga seen, along with a short text naming
 * the evidence. KeKeadaan takes that rung and fills a KeadaanDiagram with Proven, Suspect, Imbas
 * or Untested for each block, role and ladder lane. It uses the BlokTangga, PeranTangga and
 * LajurTangga tables plus Tersangka's suspects, and writes a note from the matching ButirTangga.
 * Rungs are compared by enum value, and a later rung counts as higher.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valrorio.Core.PhoneInspector.ServiceModes;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>Satu anak tangga boot beserta penjelasannya.</summary>
    public sealed class ButirTangga
    {
        /// <summary>
        /// Butir uses this as its lookup key, and KeKeadaan builds its note from the text fields
        /// below.
        /// </summary>
        public AnakTangga Anak;
        public string Label = "";
        public string Contoh = "";
        public string Terbukti = "";
        public string Dicurigai = "";
        public string Kenapa = "";
    }

    /// <summary>
    /// Tangga boot: tahap tertinggi yang dicapai papan, dibaca dari mode USB, dan keadaan
    /// peta blok yang terbukti darinya.
    /// </summary>
    public static class TanggaBoot
    {
        /// <summary>Tahap untuk peran yang tidak pernah dibuktikan lewat mode USB.</summary>
        private const AnakTangga DiLuarTangga = (AnakTangga)99;

        /// <summary>
        /// Hands out the shared static array itself, in rung order with TidakTerdeteksi first.
        /// </summary>
        public static ButirTangga[] Semua() { return Butiran; }

        /// <summary>
        /// Searches linearly by rung; a value with no entry gets Butiran[0], the TidakTerdeteksi
        /// entry.
        /// </summary>
        public static ButirTangga Butir(AnakTangga a)
        { for (int i = 0; i < Butiran.Length; i++) if (Butiran[i].Anak == a) return Butiran[i]; return Butiran[0]; }

        /// <summary>
        /// Menentukan tahap TERTINGGI dari perangkat USB yang terlihat, ditambah jawaban
        /// fastboot dan ADB.
        /// </summary>
        public static AnakTangga Kenali(IReadOnlyList<UsbServiceHit> hits, bool adbTerlihat, bool fastbootTerlihat, out string keterangan)
        {
            // Passes bootSelesai as false, so ADB alone can reach Sistem but never Android.
            return Kenali(hits, adbTerlihat, fastbootTerlihat, false, out keterangan);
        }

        /// <summary>
        /// Sama seperti di atas; bila ADB menjawab dan boot sudah selesai, papan sampai di Android.
        /// </summary>
        public static AnakTangga Kenali(IReadOnlyList<UsbServiceHit> hits, bool adbTerlihat, bool fastbootTerlihat, bool bootSelesai, out string keterangan)
        {
            // Starts at TidakTerdeteksi and only ever raises the rung. With null hits and no
            // flags, the result is TidakTerdeteksi with an empty keterangan.
            AnakTangga atas = AnakTangga.TidakTerdeteksi;
            keterangan = "";
            if (hits != null)
                for (int i = 0; i < hits.Count; i++)
                {
                    UsbServiceHit h = hits[i];
                    AnakTangga a = DariHit(h);
                    // The comparison is strict, so among hits on the same rung the first one keeps
                    // the description.
                    if (a > atas)
                    {
                        atas = a;
                        // A hit with mode name "X", Vid 0x0E8D and Pid 0x3 yields "X  (VID
                        // 0E8D/PID 0003)", because X4 prints four upper-case hex digits.
                        keterangan = h.Match.ModeName
                            + string.Format("  (VID {0:X4}/PID {1:X4})", h.Device.Vid, h.Device.Pid);
                    }
                }

            // Alat yang menjawab membuktikan bootloader/sistem, bahkan bila driver USB
            // kebetulan tidak mengenali PID-nya.
            if (fastbootTerlihat && AnakTangga.Bootloader > atas) { atas = AnakTangga.Bootloader; keterangan = "fastboot devices"; }
            // Each flag can only lift the result, so their order changes which text wins but not
            // the rung. A BROM hit plus fastbootTerlihat ends at Bootloader with "fastboot
            // devices", and adding adbTerlihat lifts it to Sistem with "adb devices".
            if (adbTerlihat && AnakTangga.Sistem > atas) { atas = AnakTangga.Sistem; keterangan = "adb devices"; }
            // ADB yang menjawab ketika boot selesai membuktikan Android-nya sendiri
            if (adbTerlihat && bootSelesai && AnakTangga.Android > atas) { atas = AnakTangga.Android; keterangan = "adb devices · sys.boot_completed=1"; }
            return atas;
        }

        /// <summary>
        /// Only hits with an exact PID match count; anything else, null included, is
        /// TidakTerdeteksi. The checks run in order: a mode name containing "Fastboot" wins first,
        /// then any Xiaomi hit is BromEdl whatever its name, then BROM/EDL/Diag, then
        /// Preloader/Download/Odin. All are case-insensitive substring tests, so a name holding
        /// both "EDL" and "Download" lands on BromEdl.
        /// </summary>
        private static AnakTangga DariHit(UsbServiceHit b)
        {
            if (b == null || b.Match == null || !b.Match.ExactPid) return AnakTangga.TidakTerdeteksi;
            string n = b.Match.ModeName ?? "";
            if (n.IndexOf("Fastboot", StringComparison.OrdinalIgnoreCase) >= 0) return AnakTangga.Bootloader;
            if (b.Match.Vendor == Valrorio.Core.PhoneInspector.Abstractions.VendorKind.Xiaomi) return AnakTangga.BromEdl;
            if (n.IndexOf("BROM", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("EDL", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Diag", StringComparison.OrdinalIgnoreCase) >= 0) return AnakTangga.BromEdl;
            if (n.IndexOf("Preloader", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Download", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("Odin", StringComparison.OrdinalIgnoreCase) >= 0) return AnakTangga.Preloader;
            return AnakTangga.TidakTerdeteksi;
        }

        /// <summary>Anak tangga yang membuktikan rail pada fase power-on ini.</summary>
        private static AnakTangga DariFase(int d)
        {
            if (d <= 0) return AnakTangga.BromEdl;
            if (d == 1) return AnakTangga.Preloader;
            if (d == 2) return AnakTangga.Bootloader;
            return AnakTangga.Sistem;
        }

        /// <summary>
        /// Blok, peran tersangka, dan peran imbas bila papan berhenti di anak tangga ini.
        /// </summary>
        private static void Tersangka(AnakTangga a, out string blok, out string peranCuriga, out string peranImbas)
        {
            // Only BromEdl and Preloader name suspects; every other rung leaves all three outputs
            // null, and KeKeadaan reads that as no block accused. At BromEdl, the storage block
            // and the ufs_rel role are suspect, with ufs_phy as imbas. At Preloader, the suspects
            // are the dram block and dram_rel, with dram_emi as imbas.
            blok = peranCuriga = peranImbas = null;
            if (a == AnakTangga.BromEdl)
            {
                blok = "storage";
                peranCuriga = "ufs_rel";
                peranImbas = "ufs_phy";
                return;
            }
            if (a == AnakTangga.Preloader)
            {
                blok = "dram";
                peranCuriga = "dram_rel";
                peranImbas = "dram_emi";
                return;
            }
        }

        /// <summary>
        /// Keadaan peta yang <b>terbukti</b> dari berhentinya papan di anak tangga ini.
        ///
        /// Yang diberi warna adalah mana yang TERBUKTI dan mana yang DICURIGAI; sisanya tetap
        /// tampil sebagai belum diuji.
        /// </summary>
        public static KeadaanDiagram KeKeadaan(AnakTangga a, bool dipaksaMasuk)
        {
            KeadaanDiagram k = new KeadaanDiagram();
            // Values outside the enum are treated as not detected rather than compared
            // numerically.
            if (!Enum.IsDefined(typeof(AnakTangga), a)) a = AnakTangga.TidakTerdeteksi;

            // Only the note is set on this path; this method adds no Blok, Peran or Tangga
            // entries.
            if (a == AnakTangga.TidakTerdeteksi)
            {
                k.Catatan = Butir(a).Kenapa;
                return k;
            }

            string blok, peranCuriga, peranImbas;
            Tersangka(a, out blok, out peranCuriga, out peranImbas);
            // A forced entry says the board can reach this rung, not that it got there on its own,
            // so all suspects are cleared. The lane loop below also skips its Suspect case for the
            // same reason.
            if (dipaksaMasuk) { peranImbas = peranCuriga = blok = null; }

            // ---------------------------------------------- kelompok fungsional: anak tangga
            for (int i = 0; i < BlokTangga.Length; i++)
            {
                string b = BlokTangga[i].Key;
                // Each block is Proven once the rung reaches its BlokTangga threshold. At
                // Preloader, batt, pmic, seq, core and storage are Proven, dram is Suspect via
                // Tersangka, and kernel is Untested.
                if (a >= BlokTangga[i].Value) k.Blok[b] = BlockState.Proven;
                else if (b == blok) k.Blok[b] = BlockState.Suspect;
                else k.Blok[b] = BlockState.Untested;
            }

            // ---------------------------------------------- peran
            foreach (PeranBlok p in BlockDiagram.Peran())
            {
                if (string.IsNullOrEmpty(p.Id)) continue;
                // An Alpha role takes its rung from its phase, and any other role starts at
                // DiLuarTangga. A case-insensitive id match in PeranTangga then overrides either
                // default.
                AnakTangga b = p.Gol == GolonganPeran.Alpha ? DariFase(p.Phase) : DiLuarTangga;
                for (int i = 0; i < PeranTangga.Length; i++)
                    if (string.Equals(PeranTangga[i].Key, p.Id, StringComparison.OrdinalIgnoreCase)) { b = PeranTangga[i].Value; break; }

                // Suspect and Imbas use exact, case-sensitive id equality and apply only to roles
                // not already Proven. At BromEdl, ufs_rel (rung Preloader) becomes Suspect and
                // ufs_phy becomes Imbas. A non-Alpha role, or one left at DiLuarTangga, gets no
                // entry at all unless it lands in one of the first three states.
                if (a >= b) k.Peran[p.Id] = BlockState.Proven;
                else if (p.Id == peranCuriga) k.Peran[p.Id] = BlockState.Suspect;
                else if (p.Id == peranImbas) k.Peran[p.Id] = BlockState.Imbas;
                else if (p.Gol == GolonganPeran.Alpha && b != DiLuarTangga) k.Peran[p.Id] = BlockState.Untested;
            }

            // ---------------------------------------------- lajur tangga

            for (int i = 0; i < LajurTangga.Length; i++)
            {
                AnakTangga t = LajurTangga[i];
                string id = RantaiBoot.IdTangga(t);
                // The lane whose rung is exactly one enum value above the reached rung is marked
                // Suspect. At Bootloader, the BromEdl, Preloader and Bootloader lanes are Proven,
                // and at Android all five lanes are Proven with none Suspect.
                if (a >= t) k.Tangga[id] = BlockState.Proven;
                else if (!dipaksaMasuk && t == a + 1) k.Tangga[id] = BlockState.Suspect;
                else k.Tangga[id] = BlockState.Untested;
            }

            // ---------------------------------------------- catatan
            {
                StringBuilder sb = new StringBuilder(400);
                // The format string is translated before formatting, so {0} and {1} survive
                // translation. Label and Terbukti come from Butiran, whose texts were translated
                // when that array was built.
                sb.Append(string.Format(Bahasa.Translate("Dibaca dari mode USB, bukan dari arus. Papan sampai di {0}.\n\nTerbukti: {1}."),
                    Butir(a).Label, Butir(a).Terbukti));
                // Adds exactly one closing paragraph. It is the forced warning if the entry was
                // forced, otherwise the suspect list when Tersangka named a block (BromEdl or
                // Preloader), otherwise the statement that no block is accused.
                if (dipaksaMasuk)
                    sb.Append(Bahasa.Translate("\n\n⚠ Dipaksa lewat TEST POINT, jadi jalur boot normalnya tidak pernah dicoba. Tidak ada tersangka yang ditetapkan — yang di atas hanya menyatakan papan ini SANGGUP menyalakan diri sampai situ, bukan bahwa ia melakukannya sendiri."));
                else if (blok != null)
                    sb.Append(Bahasa.Translate("\n\nBerhenti di sini, jadi yang tersisa dicurigai: ")).Append(Butir(a).Dicurigai).Append('.');
                else
                    sb.Append(Bahasa.Translate("\n\nTidak ada blok yang dituduh: dari tahap ini ke atas yang gagal hampir selalu perangkat lunak, dan peta blok tidak punya kotak untuk itu."));

                k.Catatan = sb.ToString();
            }
            return k;
        }
        
        /// <summary>
        /// Holds one entry per rung in enum order, and Butir falls back to the first. Its
        /// Bahasa.Translate calls run once, when the class is initialized, not on each call to
        /// Butir or KeKeadaan.
        /// </summary>
        private static readonly ButirTangga[] Butiran = new ButirTangga[]
        {
            new ButirTangga
            {
                // For this rung, Kenapa is the entire note KeKeadaan returns; Terbukti and
                // Dicurigai are not used on that path.
                Anak = AnakTangga.TidakTerdeteksi, Label = Bahasa.Translate("TIDAK TERDETEKSI"),
                Contoh = Bahasa.Translate("tidak ada perangkat baru di USB"),
                Terbukti = Bahasa.Translate("belum ada yang terbukti"),
                Dicurigai = Bahasa.Translate("rantai catu daya, PMIC, CPU, atau jalur USB-nya sendiri"),
                Kenapa = Bahasa.Translate("Papan tidak memunculkan diri sama sekali. Ini BUKAN temuan — ini ketiadaan temuan, dan keduanya tidak boleh disamakan.\n\nPapan bisa saja mati di rantai daya, tetapi bisa juga hidup penuh sementara yang putus jalur USB-nya, atau driver mode servisnya belum terpasang di komputer ini. Ketiganya menghasilkan layar yang sama persis.\n\nDi sinilah Current Wave Analysis mengambil alih: ia mengukur arus, jadi ia tetap punya sesuatu untuk dibaca pada papan yang tidak dapat berbicara."),
            },
            new ButirTangga
            {
                Anak = AnakTangga.BromEdl, Label = "BROM / EDL",
                Contoh = "MediaTek 0E8D:0003 · Qualcomm 05C6:9008 · Unisoc 1782:4D00",
                Terbukti = Bahasa.Translate("PMIC menyalakan rel inti · CPU keluar reset · BootROM jalan · jalur USB utuh"),
                Dicurigai = Bahasa.Translate("penyimpanan (eMMC/UFS), atau isi bootloader-nya"),
                Kenapa = Bahasa.Translate("BootROM ada DI DALAM silikon SoC. Ia tidak dapat dihapus, tidak dapat korup, dan tidak menuntut satu pun kode dari penyimpanan. Papan yang menjawab di sini karena itu membuktikan seluruh rantai sampai CPU bekerja — rel baterai, PMIC, kristal, reset, catu inti.\n\nUntuk keluhan mati total ini kabar besar: satu jam mengukur rel yang ternyata semuanya sehat baru saja dihemat, dan pencariannya pindah ke penyimpanan.\n\n⚠ Kalau mode ini DIPAKSA — test point, kombinasi tombol, atau perintah — artinya berubah. Papan tidak pernah benar-benar mencoba boot, jadi tidak ada yang boleh disimpulkan tentang penyimpanannya. Centang kenop di kanan atas supaya tersangkanya tidak ditetapkan.\n\n⚠ Unisoc/Spreadtrum SELALU mendarat di baris ini, dan itu bukan berarti papannya berhenti di BootROM. Mode SPD (1782:4D00) dapat dimasuki dari BootROM maupun dari tahap yang lebih tinggi, dan PID-nya sama — jadi yang dapat dinyatakan hanya batas bawahnya. Pada papan Unisoc, baca baris ini sebagai \"sekurangnya sampai sini\", bukan sebagai tempat berhentinya."),
            },
            new ButirTangga
            {
                Anak = AnakTangga.Preloader, Label = "PRELOADER / SBL",
                Contoh = "MediaTek 0E8D:2000/2001 · Samsung Odin",
                Terbukti = Bahasa.Translate("+ eMMC/UFS terbaca · kode tahap pertama valid"),
                Dicurigai = Bahasa.Translate("DRAM dan catunya, atau bootloader tahap dua"),
                Kenapa = Bahasa.Translate("Preloader tinggal DI penyimpanan, bukan di dalam SoC. Papan yang sampai ke sini membuktikan chip penyimpanannya terbaca dan isi tahap pertamanya masih utuh — dua hal yang tidak dapat dibuktikan dari BROM.\n\nTugas preloader berikutnya menghidupkan DRAM. Berhenti di sini karena itu menunjuk ke DRAM atau rel catunya, dan itu pemeriksaan yang jauh lebih sempit daripada 'papan mati'."),
            },
            new ButirTangga
            {
                Anak = AnakTangga.Bootloader, Label = "FASTBOOT / BOOTLOADER",
                Contoh = "18D1:4EE0 · fastboot devices",
                Terbukti = Bahasa.Translate("+ DRAM hidup · bootloader tahap dua jalan"),
                Dicurigai = Bahasa.Translate("kernel atau partisi sistem — dan itu perkara perangkat lunak"),
                Kenapa = Bahasa.Translate("Bootloader tahap dua (LK/ABL) berjalan DI DALAM DRAM. Papan yang memberi fastboot karena itu membuktikan DRAM hidup dan sudah dilatih.\n\nPerhatikan pergantian sifatnya: dari sini ke atas, yang gagal hampir selalu perangkat lunak — partisi, tanda tangan, verified boot — bukan komponen yang dapat diukur dengan probe. Peta blok tidak menuduh siapa pun di sini, dan itu disengaja."),
            },
            new ButirTangga
            {
                Anak = AnakTangga.Sistem, Label = "KERNEL / ADB / RECOVERY",
                Contoh = "adb devices · recovery · sideload",
                Terbukti = Bahasa.Translate("+ kernel jalan · init jalan · partisi boot terbaca"),
                Dicurigai = Bahasa.Translate("userspace — sistem berkas, image sistem, atau /data"),
                Kenapa = Bahasa.Translate("Kernel jalan berarti seluruh rantai daya, DRAM, dan penyimpanan bekerja. Papan yang sampai di sini bukan papan mati total, apa pun keluhan yang tertulis di nota.\n\n⚠ BERHENTI DI SINI BUKAN BERARTI ANDROID JALAN. Recovery juga duduk di baris ini, dan recovery menjalankan ramdisk-nya sendiri: tanpa zygote, tanpa system_server, tanpa launcher, dan sering tanpa /data yang dapat di-mount. Papan bootloop yang dimasuki recovery untuk sideload terbaca persis sama dengan papan yang baru saja memulai boot normalnya.\n\n⚠ Yang TIDAK dibuktikannya: layar. Sebuah papan dapat memberi ADB dengan sempurna sementara jalur layarnya mati total, dan itu keluhan yang berbeda. Rel layar karena itu sengaja tidak ditandai bekerja di sini."),
            },
            new ButirTangga
            {
                Anak = AnakTangga.Android, Label = Bahasa.Translate("ANDROID SIAP"),
                Contoh = "getprop sys.boot_completed = 1",
                Terbukti = "+ zygote · system_server · SurfaceFlinger · launcher · super · /data",
                Dicurigai = Bahasa.Translate("tidak ada lagi di rantai boot — keluhannya di tempat lain"),
                Kenapa = Bahasa.Translate("sys.boot_completed disetel PERSIS ketika boot animation selesai dan launcher berdiri. Ia satu properti, tetapi yang harus terjadi sebelum ia bernilai 1 panjang: partisi super ter-mount, /data ter-mount, zygote menyalakan runtime, system_server naik, SurfaceFlinger menyusun layar, dan launcher tampil.\n\nKarena itu satu properti ini membuktikan keenamnya sekaligus — dan tidak ada satu pun yang dapat dibuktikan tanpanya lewat USB.\n\n⚠ Papan yang berhenti di ADB/RECOVERY tanpa pernah sampai ke sini adalah papan yang bootloop DI USERSPACE: perangkat kerasnya sudah terbukti utuh sampai kernel, jadi yang dicari image sistem, /data yang rusak, atau verified boot — bukan komponen yang dapat diukur dengan probe.\n\n⚠ Layar TETAP tidak dibuktikan di sini. sys.boot_completed berbicara tentang perangkat lunak yang berdiri, bukan tentang cahaya yang keluar: papan dengan rel backlight mati menyelesaikan boot dengan sempurna."),
            },
        };

        /// <summary>
        /// Gives the lowest rung at which each block counts as Proven. Storage needs Preloader and
        /// dram needs Bootloader, so at BromEdl storage is still open and becomes Tersangka's
        /// suspect, while dram shows Untested.
        /// </summary>
        private static readonly KeyValuePair<string, AnakTangga>[] BlokTangga =
        {
            new KeyValuePair<string, AnakTangga>("batt", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("pmic", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("seq", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("core", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("storage", AnakTangga.Preloader),
            new KeyValuePair<string, AnakTangga>("dram", AnakTangga.Bootloader),
            new KeyValuePair<string, AnakTangga>("kernel", AnakTangga.Sistem),
        };

        // ====================================================================== peta blok

        // Anak tangga minimum yang membuktikan tiap peran; DiLuarTangga tidak pernah
        // dibuktikan lewat mode USB.
        private static readonly KeyValuePair<string, AnakTangga>[] PeranTangga =
        {
            new KeyValuePair<string, AnakTangga>("pmu_buck_inti", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("soc_rel_inti", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("pmu_xo", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("pmu_reset_out", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("soc_ps_hold", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("ufs_rel", AnakTangga.Preloader),
            new KeyValuePair<string, AnakTangga>("ufs_phy", AnakTangga.Preloader),
            new KeyValuePair<string, AnakTangga>("pmu_boost_layar", DiLuarTangga),
            new KeyValuePair<string, AnakTangga>("perif_lcd_bias", DiLuarTangga),
            new KeyValuePair<string, AnakTangga>("ui_backlight", DiLuarTangga),
            new KeyValuePair<string, AnakTangga>("perif_flash", DiLuarTangga),
            new KeyValuePair<string, AnakTangga>("perif_rf_front", DiLuarTangga),
            new KeyValuePair<string, AnakTangga>("perif_rf_proc", DiLuarTangga),
            new KeyValuePair<string, AnakTangga>("soc_bootrom", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("boot_rom", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("soc_cpu", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("soc_aon", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("soc_usb", AnakTangga.BromEdl),
            new KeyValuePair<string, AnakTangga>("boot_latih_dram", AnakTangga.Bootloader),
            new KeyValuePair<string, AnakTangga>("ufs_nand_ftl", AnakTangga.Preloader),
            new KeyValuePair<string, AnakTangga>("boot_tee", AnakTangga.Bootloader),
            new KeyValuePair<string, AnakTangga>("boot_abl", AnakTangga.Bootloader),
            new KeyValuePair<string, AnakTangga>("dram_internal", AnakTangga.Bootloader),
            new KeyValuePair<string, AnakTangga>("os_kernel", AnakTangga.Sistem),
            new KeyValuePair<string, AnakTangga>("part_boot", AnakTangga.Sistem),
            new KeyValuePair<string, AnakTangga>("os_init", AnakTangga.Sistem),
            new KeyValuePair<string, AnakTangga>("soc_security", AnakTangga.Sistem),
            new KeyValuePair<string, AnakTangga>("part_super", AnakTangga.Android),
            new KeyValuePair<string, AnakTangga>("part_userdata", AnakTangga.Android),
            new KeyValuePair<string, AnakTangga>("os_zygote", AnakTangga.Android),
            new KeyValuePair<string, AnakTangga>("os_system_server", AnakTangga.Android),
            new KeyValuePair<string, AnakTangga>("os_surfaceflinger", AnakTangga.Android),
            new KeyValuePair<string, AnakTangga>("os_launcher", AnakTangga.Android),
        };

        /// <summary>
        /// Lists the five lanes in ascending order. TidakTerdeteksi has no lane, and KeKeadaan
        /// returns before reading this table, so an undetected board gets no Tangga entries.
        /// </summary>
        private static readonly AnakTangga[] LajurTangga =
        {
            AnakTangga.BromEdl, AnakTangga.Preloader, AnakTangga.Bootloader, AnakTangga.Sistem, AnakTangga.Android
        };
    }
}
