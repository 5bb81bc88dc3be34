/*
 * Holds the numbered power-on stage lists for each board category and answers lookups by set name.
 * SetUntukKategori first turns a category string into a set name. Every other method resolves that
 * name through Cari, which falls back to the phone set for empty or unknown names. Each set
 * carries its bilingual stages, its anchor ids and an eight-slot map from phone stage numbers to
 * its own numbers, and Petakan and AsalPonsel read that map in both directions. Stage numbers are
 * 1-based throughout.
 */
using System;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Urutan tahap power-on bernomor per kategori papan. Papan tanpa kategori (ponsel)
    /// memakai set inti.
    /// </summary>
    public static class TahapKategori
    {
        /// <summary>
        /// The empty string names the phone set, and Cari also answers an empty name with that core
        /// set.
        /// </summary>
        public const string Ponsel      = "";
        public const string Laptop      = "Laptop";
        public const string PcDesktop   = "PCDesktop";
        public const string GraphicsCard = "GraphicsCard";
        public const string Server      = "Server";
        public const string Drone       = "Drone";

        /// <summary>
        /// Satu TAHAP dengan dua wajah. <see cref="Nama"/> dan <see cref="Ket"/> membaca
        /// <see cref="Bahasa.Inggris"/> setiap kali dipakai, jadi satu <see cref="Set"/>
        /// tidak perlu diduplikasi sekadar karena pengguna mengganti bahasa.
        /// </summary>
        public sealed class Tahap
        {
            public readonly string NamaId, NamaEn, KetId, KetEn;
            public Tahap(string namaId, string namaEn, string ketId, string ketEn) { NamaId = namaId; NamaEn = namaEn; KetId = ketId; KetEn = ketEn; }

            /// <summary>
            /// Reads Bahasa.Inggris on every access, so a Tahap built once shows the current
            /// language after a switch.
            /// </summary>
            public string Nama
            {
                get { return Bahasa.Inggris ? NamaEn : NamaId; }
            }

            public string Ket
            {
                get { return Bahasa.Inggris ? KetEn : KetId; }
            }
        }

        /// <summary>
        /// One stage sequence for a board category. Daftar is indexed by stage number minus one.
        /// Peta is indexed by phone stage number and holds this set's stage number; Petakan and
        /// AsalPonsel never read slot 0.
        /// </summary>
        public sealed class Set
        {
            public readonly string Nama;
            public readonly Tahap[] Daftar;
            public readonly string[] Jangkar;
            public readonly int[] Peta;

            public Set(string nama, string[] jangkar, int[] peta, Tahap[] daftar)
            { Nama = nama; Jangkar = jangkar; Peta = peta; Daftar = daftar; }

            public int Jumlah { get { return Daftar.Length; } }
        }

        /// <summary>
        /// The core set serves phones and is the fallback for Cari and Ambil. Its map is the
        /// identity over stages 1 to 7, so Petakan leaves phone stages unchanged.
        /// </summary>
        private static readonly Set Inti = new Set("", new string[] { "soc" }, new int[] { 0, 1, 2, 3, 4, 5, 6, 7 }, new Tahap[] {
            new Tahap("POWER IN", "POWER IN", "charging + baterai sampai VSYS", "charging + battery up to VSYS"),
            new Tahap("PMIC SIAGA", "PMIC STANDBY", "Always On — ada walau HP belum dinyalakan", "Always On — present before power-on"),
            new Tahap("PEMICU", "TRIGGER", "tombol power memulai urutan", "the power key starts the sequence"),
            new Tahap("POWER RAIL", "POWER RAIL", "semua rail ke SoC · RAM · Flash, urut power-on", "every rail to SoC · RAM · Flash, in power-on order"),
            new Tahap("CLOCK", "CLOCK", "kristal → PMIC → SoC", "crystal → PMIC → SoC"),
            new Tahap("RESET & HOLD", "RESET & HOLD", "reset dilepas, SoC menahan PMIC", "reset released, SoC holds the PMIC"),
            new Tahap("MEMORI", "MEMORY", "SoC membaca Flash, lalu tangga boot", "SoC reads Flash, then the boot ladder"),
        });

        /// <summary>
        /// The map reorders stages: phone stage 4 (power rail) becomes 5, 5 becomes 6 and 6 becomes
        /// 7. Phone stage 7 (memory) lands on 4, the EC &amp; BIOS stage.
        /// </summary>
        private static readonly Set SetLaptop = new Set("Laptop", new string[] { "pch", "cpu", "soc" }, new int[] { 0, 1, 2, 3, 5, 6, 7, 4 }, new Tahap[] {
            new Tahap("POWER IN", "POWER IN", "adaptor DC / baterai → VIN 19V", "DC adapter / battery → VIN 19V"),
            new Tahap("RAIL SIAGA", "STANDBY RAIL", "3V ALW · 5V ALW · RTC — ada sebelum ditekan", "3V ALW · 5V ALW · RTC — present before power-on"),
            new Tahap("PEMICU", "TRIGGER", "tombol power → EC", "the power key → EC"),
            new Tahap("EC & BIOS", "EC & BIOS", "EC jalan, membaca BIOS, mengeluarkan izin", "EC runs, reads BIOS, releases the enables"),
            new Tahap("POWER RAIL CPU", "CPU POWER RAIL", "VCORE · VCCSA · VCCGT · VDDQ DIMM", "VCORE · VCCSA · VCCGT · DIMM VDDQ"),
            new Tahap("CLOCK", "CLOCK", "32.768k RTC · 100 MHz PCIe", "32.768k RTC · 100 MHz PCIe"),
            new Tahap("RESET & POST", "RESET & POST", "PLT_RST dilepas, POST jalan", "PLT_RST released, POST runs"),
        });

        /// <summary>
        /// This set has six stages, so phone stages 6 and 7 both map to 6 (RESET &amp; POST), and
        /// AsalPonsel(6) gives back 6.
        /// </summary>
        private static readonly Set SetPcDesktop = new Set("PCDesktop", new string[] { "pch", "cpu", "soc" }, new int[] { 0, 1, 2, 3, 4, 5, 6, 6 }, new Tahap[] {
            new Tahap("POWER IN", "POWER IN", "ATX 24-pin · EPS 8-pin masuk", "ATX 24-pin · EPS 8-pin in"),
            new Tahap("RAIL SIAGA", "STANDBY RAIL", "5VSB → SuperIO / PCH siaga", "5VSB → SuperIO / PCH standby"),
            new Tahap("PEMICU", "TRIGGER", "PWR_BTN → PS_ON# → PSU hidup", "PWR_BTN → PS_ON# → PSU on"),
            new Tahap("POWER RAIL CPU", "CPU POWER RAIL", "PWROK, lalu VCORE · VCCSA · VDDQ", "PWROK, then VCORE · VCCSA · VDDQ"),
            new Tahap("CLOCK", "CLOCK", "BCLK 100 MHz · RTC 32.768k", "BCLK 100 MHz · RTC 32.768k"),
            new Tahap("RESET & POST", "RESET & POST", "PLT_RST# dilepas, BIOS/POST", "PLT_RST# released, BIOS/POST"),
        });

        /// <summary>
        /// This set has five stages. Phone stage 6 maps back to 3, the PEX_RST# trigger, and phone
        /// stages 5 and 7 both map to 5, CLOCK &amp; VBIOS.
        /// </summary>
        private static readonly Set Kartu = new Set("GraphicsCard", new string[] { "gpu", "soc" }, new int[] { 0, 1, 2, 3, 4, 5, 3, 5 }, new Tahap[] {
            new Tahap("POWER IN", "POWER IN", "12V · 3.3V slot PCIe + konektor 6/8-pin", "12V · 3.3V PCIe slot + 6/8-pin connector"),
            new Tahap("RAIL SIAGA", "STANDBY RAIL", "3V3_AUX, hot-plug detect ke host", "3V3_AUX, hot-plug detect to the host"),
            new Tahap("PEMICU", "TRIGGER", "PEX_RST# dari host — tidak ada tombol power", "PEX_RST# from the host — no power key"),
            new Tahap("POWER RAIL", "POWER RAIL", "NVVDD/MSVDD inti · FBVDD memori · PLL", "NVVDD/MSVDD core · FBVDD memory · PLL"),
            new Tahap("CLOCK & VBIOS", "CLOCK & VBIOS", "kristal → GPU, VBIOS dibaca", "crystal → GPU, VBIOS is read"),
        });

        /// <summary>
        /// Uses the same map as the desktop set, with four anchors and bmc listed between cpu and
        /// soc.
        /// </summary>
        private static readonly Set Rak = new Set("Server", new string[] { "pch", "cpu", "bmc", "soc" }, new int[] { 0, 1, 2, 3, 4, 5, 6, 6 }, new Tahap[] {
            new Tahap("POWER IN", "POWER IN", "PSU / backplane → 12V utama + 5VSB", "PSU / backplane → 12V main + 5VSB"),
            new Tahap("SIAGA & BMC", "STANDBY & BMC", "5VSB → BMC dan ME hidup", "5VSB → BMC and ME come up"),
            new Tahap("PEMICU", "TRIGGER", "power-on dari BMC atau tombol panel", "power-on from the BMC or the panel button"),
            new Tahap("POWER RAIL CPU", "CPU POWER RAIL", "VRM tiap socket · VDDQ DIMM", "per-socket VRM · DIMM VDDQ"),
            new Tahap("CLOCK", "CLOCK", "BCLK · RTC", "BCLK · RTC"),
            new Tahap("RESET & POST", "RESET & POST", "PLT_RST dilepas, POST", "PLT_RST released, POST"),
        });

        private static readonly Set SetDrone = new Set("Drone", new string[] { "soc" }, new int[] { 0, 1, 2, 3, 4, 5, 6, 6 }, new Tahap[] {
            new Tahap("POWER IN", "POWER IN", "smart battery → rail utama", "smart battery → main rail"),
            new Tahap("RAIL SIAGA", "STANDBY RAIL", "always-on, MCU manajemen baterai", "always-on, battery management MCU"),
            new Tahap("PEMICU", "TRIGGER", "tombol power (tekan · lepas · tekan tahan)", "power key (press · release · press and hold)"),
            new Tahap("POWER RAIL", "POWER RAIL", "SoC/ISP · gimbal · ESC", "SoC/ISP · gimbal · ESC"),
            new Tahap("CLOCK", "CLOCK", "kristal → SoC", "crystal → SoC"),
            new Tahap("RESET & BOOT", "RESET & BOOT", "reset dilepas, firmware dimuat", "reset released, firmware loads"),
        });

        /// <summary>
        /// Sets Cari's search order. Inti's name is empty and Cari skips empty names, so Inti is
        /// only reached through the fallback.
        /// </summary>
        private static readonly Set[] SemuaSet = new Set[] { Inti, SetLaptop, SetPcDesktop, Kartu, Rak, SetDrone };

        /// <summary>Set dengan nama ini, atau set inti bila tidak ada yang cocok.</summary>
        public static Set Cari(string nama)
        {
            // A null or empty name skips the search. A non-empty name is compared
            // case-insensitively, so "laptop" finds the Laptop set, and an unmatched name gets
            // Inti.
            if (!string.IsNullOrEmpty(nama))
                for (int i = 0; i < SemuaSet.Length; i++)
                    if (string.Equals(SemuaSet[i].Nama, nama, StringComparison.OrdinalIgnoreCase))
                        return SemuaSet[i];
            return Inti;
        }

        /// <summary>Nama set tahap untuk kategori papan; kosong berarti set ponsel.</summary>
        public static string SetUntukKategori(string kategori)
        {
            if (string.IsNullOrEmpty(kategori)) return TahapKategori.Ponsel;
            // MacApple shares the laptop set and Console shares the desktop set, with
            // KategoriPapan.Sama deciding each match. Any other category falls through to the
            // phone set.
            if (KategoriPapan.Sama(kategori, Laptop) || KategoriPapan.Sama(kategori, "MacApple")) return Laptop;
            if (KategoriPapan.Sama(kategori, PcDesktop) || KategoriPapan.Sama(kategori, "Console")) return PcDesktop;
            if (KategoriPapan.Sama(kategori, GraphicsCard)) return GraphicsCard;
            if (KategoriPapan.Sama(kategori, Server)) return Server;
            if (KategoriPapan.Sama(kategori, Drone)) return Drone;
            return TahapKategori.Ponsel;
        }

        /// <summary>
        /// Returns the stage count of the resolved set, for example 5 for GraphicsCard and 7 for an
        /// unknown name that resolves to Inti.
        /// </summary>
        public static int Jumlah(string set) { return Cari(set).Jumlah; }

        public static string NamaTahap(string set, int t)
        { return Ambil(set, t).Nama; }

        public static string KetTahap(string set, int t)
        { return Ambil(set, t).Ket; }

        /// <summary>Nama tahap dalam bahasa Inggris, apa pun bahasa yang sedang dipakai.</summary>
        public static string NamaTahapEn(string set, int t)
        { return Ambil(set, t).NamaEn; }

        /// <summary>
        /// Clamps instead of throwing. A t below 1 becomes 1, and a t past the set's last stage is
        /// read from Inti, clamped to Inti's 7. For GraphicsCard (5 stages), t = 6 gives Inti's
        /// RESET &amp; HOLD and t = 9 gives Inti's MEMORI.
        /// </summary>
        private static Tahap Ambil(string set, int t)
        {
            Tahap[] d = Cari(set).Daftar;
            if (t < 1) t = 1;
            if (t > d.Length) d = Inti.Daftar;
            if (t > d.Length) t = d.Length;
            return d[t - 1];
        }

        /// <summary>
        /// Returns the set's own array, not a copy.
        /// </summary>
        public static string[] Jangkar(string set) { return Cari(set).Jangkar; }

        /// <summary>true kalau set ini set inti (ponsel).</summary>
        public static bool SamaPonsel(string set) { return ReferenceEquals(Cari(set), Inti); }

        /// <summary>
        /// Tahap set ini untuk tahap ponsel; tahap di luar peta dikembalikan apa adanya.
        /// </summary>
        public static int Petakan(string set, int tahapPonsel)
        {
            // Stages outside 1..7 pass through unchanged, because the map has eight slots and slot
            // 0 is skipped. Petakan("GraphicsCard", 6) reads peta[6] = 3, while Petakan("Laptop",
            // 9) returns 9.
            int[] peta = Cari(set).Peta;
            if (tahapPonsel < 1 || tahapPonsel >= peta.Length) return tahapPonsel;
            return peta[tahapPonsel];
        }

        /// <summary>Kebalikan <see cref="Petakan"/>: tahap ponsel pertama yang dipetakan ke tahap ini.</summary>
        public static int AsalPonsel(string set, int tahap)
        {
            // Scans from slot 1 and returns the lowest phone stage mapped here, so a many-to-one
            // map has no exact inverse. For GraphicsCard, stage 5 gives 5 although phone stage 7
            // also maps to 5. A stage that no slot maps to comes back unchanged, such as 7 for
            // PCDesktop.
            int[] peta = Cari(set).Peta;
            for (int i = 1; i < peta.Length; i++)
                if (peta[i] == tahap) return i;
            return tahap;
        }
    }
}
