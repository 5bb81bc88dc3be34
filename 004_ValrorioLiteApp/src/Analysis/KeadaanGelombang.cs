/*
 * Builds the table the diagram view draws from. Dari compares each block's and each role's boot
 * phase against where the boot reached and where it stopped in the phase map, then marks suspects
 * that come later in the power chain as Imbas. It then applies charging phases to the roles,
 * copies the final role states into the table and picks a note. TerapkanShort is a separate pass
 * over a table Dari has already filled: it withdraws Proven on roles past the stop phase and marks
 * the rails of the given supply type Suspect. JalurDaya builds a new role array on every call, so
 * the two passes share no role objects.
 */
using System;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// Turns a BootPhaseMap into the table the diagram view draws from,
    /// and applies short verdicts on top of it.
    /// </summary>
    public static class KeadaanGelombang
    {
        /// <param name="map">The map, or null when one cannot be sensibly built.</param>
        /// <param name="lcdTerpasang">Present when it is known whether the phone carries an LCD.</param>
        /// <param name="pengisian">The charging map, or null.</param>
        public static KeadaanDiagram Dari(BootPhaseMap map, bool? lcdTerpasang = null, PetaPengisian pengisian = null)
        {
            KeadaanDiagram k = new KeadaanDiagram();
            // Platform stays unset when there is no map, the name is null or empty, or the name is
            // "unknown platform" in any letter case.
            if (map != null && !string.IsNullOrEmpty(map.PlatformName)
                && !map.PlatformName.Equals("unknown platform", StringComparison.OrdinalIgnoreCase))
            {
                // Trimmed and upper-cased with the invariant culture, so " sm8250 " becomes
                // "SM8250".
                k.Platform = map.PlatformName.Trim().ToUpperInvariant();
            }

            DiagramBlock[] blok = BlockDiagram.Blocks();
            for (int i = 0; i < blok.Length; i++)
            {
                // Null entries and entries with an empty Id are skipped, because the Id is the key
                // into the table.
                if (blok[i] != null && !string.IsNullOrEmpty(blok[i].Id))
                {
                    k.Blok[blok[i].Id] = StateOf(blok[i].Phase, map);
                }
            }

            // These role states are changed in place by BubuhkanImbas and FasePengisian before
            // they are copied into the table below.
            PeranBlok[] peran = JalurDaya();
            for (int i = 0; i < peran.Length; i++)
            {
                // With a null map, Alpha roles that are not held back by the LCD rule come out
                // Unknown, and every other role comes out NotMeasured.
                peran[i].State = StateOf(peran[i], map, lcdTerpasang);
            }

            // Imbas sepanjang rantai: tersangka yang paling awal tetap tersangka,
            // tersangka yang sesudahnya ditandai Imbas.
            if (map != null)
            {
                // With a null map, no role can be Suspect at this point, so there is nothing to
                // mark as Imbas.
                BubuhkanImbas(peran);
            }

            // Fase pengisian diterapkan ke peran sebelum keadaannya disalin.
            FasePengisian.TerapkanKePeran(peran, pengisian);

            // The copy happens after both passes, so the table holds each role's final state.
            for (int i = 0; i < peran.Length; i++)
            {
                k.Peran[peran[i].Id] = peran[i].State;
            }

            k.Catatan = map == null
                ? Bahasa.Translate("Rekaman ini tidak punya peta fase, jadi tidak ada blok yang dapat dinyatakan bekerja maupun tersangka.")
                : CatatanDari(map);

            // The charging note replaces the phase note only when there is no map or the phase
            // note is empty. CatatanDari returns an empty note when the stop is real and the
            // baseline is trusted.
            if (pengisian != null && pengisian.Usable)
            {
                if (map == null || String.IsNullOrEmpty(k.Catatan))
                {
                    k.Catatan = pengisian.Catatan;
                }
            }

            return k;
        }

        /// <summary>
        /// A block's truth, taken from where its step sits against where the chain stopped.
        /// </summary>
        private static BlockState StateOf(int blockPhase, BootPhaseMap peta)
        {
            // Without a usable map that reached some phase, nothing can be said about any block.
            if (peta == null || !peta.Usable || peta.ReachedPhase < 0)
            {
                return BlockState.Unknown;
            }

            // This check runs before the comparisons against the reached phase, so a stop phase
            // below the reached phase still wins. For example, with reached 3 and stopped 2, a
            // block at phase 2 is Suspect, or Unknown when the baseline is untrusted, and not
            // Proven.
            if (peta.StopIsReal && peta.StoppedAtPhase >= 0 && blockPhase == peta.StoppedAtPhase)
            {
                // Garis nol yang tidak dipercaya tidak cukup untuk menuduh.
                if (!peta.BaselineTrusted)
                {
                    return BlockState.Unknown;
                }

                return BlockState.Suspect;
            }

            // Every phase before the reached one counts as passed: with reached 3, blocks at
            // phases 0 to 2 are Proven.
            if (blockPhase < peta.ReachedPhase)
            {
                return BlockState.Proven;
            }

            if (blockPhase == peta.ReachedPhase)
            {
                // Rekaman habis sebelum ponsel terbukti berhenti: blok hanya dinyatakan
                // bekerja bila kerjanya terlihat.
                if (!peta.StopIsReal)
                {
                    if (!peta.KerjaTerlihat)
                    {
                        return BlockState.Unknown;
                    }

                    return BlockState.Proven;
                }

                // The stop is real, but it was not matched to this block's phase above. The block
                // at the reached phase is still accused, but only on a trusted baseline.
                return peta.BaselineTrusted
                    ? BlockState.Suspect
                    : BlockState.Unknown;
            }

            // Phases after the reached one were never tried. With reached 3, a block at phase 5 is
            // Untested.
            return BlockState.Untested;
        }

        /// <summary>
        /// Hanya peran golongan Alpha yang terukur; peran yang butuh LCD hanya bila
        /// LCD diketahui terpasang.
        /// </summary>
        /// <param name="peran">Peran yang dinilai.</param>
        /// <param name="peta">Peta fase catatan, atau null.</param>
        /// <param name="lcdTerpasang">Bila diketahui, apakah ponsel itu memakai LCD.</param>
        private static BlockState StateOf(PeranBlok peran, BootPhaseMap peta, bool? lcdTerpasang)
        {
            // Roles outside the Alpha group are NotMeasured whatever the map says.
            if (peran.Gol != GolonganPeran.Alpha)
            {
                return BlockState.NotMeasured;
            }

            // Only an explicit true lets an LCD-bound role through. Both null (unknown) and false
            // give NotMeasured.
            if (peran.ButuhLcd && lcdTerpasang != true)
            {
                return BlockState.NotMeasured;
            }

            return peta != null ? StateOf(peran.Phase, peta) : BlockState.Unknown;
        }

        private static void BubuhkanImbas(PeranBlok[] peran)
        {
            // int.MaxValue is a sentinel meaning no Suspect role has been seen yet.
            int terawal = int.MaxValue;
            for (int i = 0; i < peran.Length; i++)
            {
                if (peran[i].State == BlockState.Suspect)
                {
                    int pangkat = PangkatRantai(peran[i].Id, i);
                    if (pangkat < terawal)
                    {
                        terawal = pangkat;
                    }
                }
            }

            // No Suspect role at all leaves every state as it is.
            if (terawal == int.MaxValue)
            {
                return;
            }

            // Only suspects ranked strictly later than the earliest become Imbas. Roles that tie
            // at the earliest rank all stay Suspect.
            for (int i = 0; i < peran.Length; i++)
            {
                if (peran[i].State == BlockState.Suspect && PangkatRantai(peran[i].Id, i) > terawal)
                {
                    peran[i].State = BlockState.Imbas;
                }
            }
        }

        private static int PangkatRantai(string id, int urutan)
        {
            // A rank of int.MaxValue is treated as "not in the boot ranking".
            int pangkat = BlockDiagram.PangkatBoot(id);
            if (pangkat != int.MaxValue)
            {
                return pangkat;
            }

            // Unranked roles go after ranked ones, in their table order: the role at index 7 gets
            // 100007. This holds as long as ranked values stay below 100000.
            return 100000 + urutan;
        }

        private static string CatatanDari(BootPhaseMap map)
        {
            // An untrusted baseline on a usable map gets its own note. Passed blocks are still
            // marked Proven, but StateOf refuses to accuse the block at the stop.
            if (map.Usable && !map.BaselineTrusted)
            {
                return Bahasa.Translate("Tidak ada blok yang dituduh di sini, dan itu disengaja. Sejauh mana arus sempat mengalir tetap terbaca — blok yang sudah dilewatinya tetap ditandai bekerja. Yang tidak dapat ditunjuk adalah tempat berhentinya: garis nol rekaman ini tidak layak dipercaya, sebab papannya tidak pernah terlihat dalam keadaan diam, sehingga angka yang dipakai sebagai nol boleh jadi arus kerusakannya sendiri. Nomor fase tempat berhenti diturunkan dari angka itu, dan menuduh blok yang salah menghabiskan waktu Anda di tempat yang sudah dipastikan bukan tempatnya. Rekam ulang dari keadaan diam — catu dilepas, perekaman jalan dulu, baru daya disambung — dan tersangkanya akan muncul.");
            }

            // NumberingNote is added to the fixed sentence unchanged.
            if (!map.Usable)
            {
                return Bahasa.Translate("Urutan boot tidak dapat ditegakkan pada rekaman ini, jadi tidak ada blok yang ditandai bekerja maupun tersangka. ") + map.NumberingNote;
            }

            // The recording ran out before a real stop. The wording depends on whether work was
            // seen at the last phase, which matches what StateOf decides for that phase.
            if (!map.StopIsReal)
            {
                if (!map.KerjaTerlihat)
                {
                    return Bahasa.Translate("Tidak ada yang dituduh di sini: rekamannya habis sebelum ponselnya terbukti berhenti. Fase tempat jejaknya habis tidak dicentang: dengan baterai terpasang tidak terlihat apakah kodenya berjalan di situ.");
                }

                return Bahasa.Translate("Tidak ada yang dituduh di sini: rekamannya habis sebelum ponselnya terbukti berhenti. Blok ditandai bekerja sampai fase tempat jejaknya habis, sebab riak di situ menunjukkan kodenya sedang berjalan.");
            }

            // A real stop on a trusted baseline returns an empty note, which leaves room for Dari
            // to show the charging note instead.
            return "";
        }

        /// <summary>
        /// Menerapkan vonis short ke keadaan yang sudah diisi: peran bekerja sesudah fase
        /// henti dikembalikan ke Unknown, dan rel yang dituduh ditandai Suspect.
        /// </summary>
        /// <param name="k">Keadaan yang sudah diisi.</param>
        /// <param name="pw">Jenis catu rekaman.</param>
        public static void TerapkanShort(KeadaanDiagram k, int pw)
        {
            // A null table is ignored.
            if (k == null)
            {
                return;
            }

            // With pw 1, roles at phase 1 and later lose Proven while phase 0 keeps it. With any
            // other pw the limit is -1, so every Proven role loses it, since every phase in the
            // table is 0 or more.
            int phasePwStop = pw == 1 ? 0 : -1;

            PeranBlok[] peran = JalurDaya();
            for (int i = 0; i < peran.Length; i++)
            {
                // Only Proven roles are changed. Suspect, Imbas, Untested and NotMeasured entries
                // stay as they are.
                if (k.Peran.TryGetValue(peran[i].Id, out BlockState s)
                        && s == BlockState.Proven
                        && peran[i].Phase > phasePwStop)
                {
                    k.Peran[peran[i].Id] = BlockState.Unknown;
                }
            }

            string[] id;
            // Each listed rail is set to Suspect, whatever its state was before, even NotMeasured.
            switch (pw)
            {
                case 1:
                    id = new string[] { "pmu_buck_inti", "soc_rel_inti" };
                    break;
                case 0:
                    id = new string[] { "ifpm_rel_bat", "ifpm_rel_sys" };
                    break;
                default:
                    // For any pw other than 0 or 1, Proven has already been withdrawn above, but
                    // no rail is accused.
                    return;
            }

            for (int i = 0; i < id.Length; i++)
            {
                k.Peran[id[i]] = BlockState.Suspect;
            }
        }

        /// <summary>
        /// Each entry gives an Id, the boot phase from 0 to 6 that StateOf compares against the
        /// map, and a group. Only the Alpha group is measured.
        /// </summary>
        internal static PeranBlok[] JalurDaya()
        {
            return new PeranBlok[]
            {
                D("ifpm_batfet", 0, GolonganPeran.Alpha),
                D("ifpm_buck", 0, GolonganPeran.Alpha),
                D("ifpm_charge_pump", 0, GolonganPeran.Alpha),
                D("ifpm_deteksi_charger", 0, GolonganPeran.Alpha),
                D("ifpm_deteksi_kabel", 0, GolonganPeran.Alpha),
                D("ifpm_fet_in", 0, GolonganPeran.Alpha),
                D("ifpm_gauge", 0, GolonganPeran.Beta),
                D("ifpm_ilim", 0, GolonganPeran.Beta),
                D("ifpm_kendali", 0, GolonganPeran.Beta),
                D("ifpm_otg", 0, GolonganPeran.Alpha),
                D("ifpm_ovp", 0, GolonganPeran.Beta),
                D("ifpm_rel_bat", 0, GolonganPeran.Alpha),
                D("ifpm_rel_sys", 0, GolonganPeran.Alpha),
                D("ifpm_shunt", 0, GolonganPeran.Alpha),
                D("ifpm_suhu", 0, GolonganPeran.Beta),
                D("ifpm_wdt", 0, GolonganPeran.Beta),
                D("pmu_adc", 0, GolonganPeran.Beta),
                D("pmu_coincell", 0, GolonganPeran.Alpha),
                D("pmu_in_ldo", 0, GolonganPeran.Alpha),
                D("pmu_in_smps", 0, GolonganPeran.Alpha),
                D("pmu_proteksi", 0, GolonganPeran.Beta),
                D("pmu_rtc", 0, GolonganPeran.Beta),
                D("pmu_tombol", 0, GolonganPeran.Alpha),
                D("soc_aon", 0, GolonganPeran.Beta),
                D("sinyal_beban_ao", 0, GolonganPeran.Alpha),
                D("sen_suhu_papan", 0, GolonganPeran.Beta),
                D("pmu_buck_inti", 1, GolonganPeran.Alpha),
                D("pmu_bus_i2c", 1, GolonganPeran.Alpha),
                D("pmu_bus_spmi", 1, GolonganPeran.Alpha),
                D("pmu_ldo_off", 1, GolonganPeran.Alpha),
                D("pmu_ldo_on", 1, GolonganPeran.Alpha),
                D("pmu_reset_out", 1, GolonganPeran.Alpha),
                D("pmu_xo", 1, GolonganPeran.Alpha),
                D("soc_bootrom", 1, GolonganPeran.Gamma),
                D("soc_cpu", 1, GolonganPeran.Beta),
                D("soc_gpu", 1, GolonganPeran.Beta),
                D("soc_npu", 1, GolonganPeran.Beta),
                D("soc_ps_hold", 1, GolonganPeran.Alpha),
                D("soc_rel_inti", 1, GolonganPeran.Alpha),
                D("soc_security", 1, GolonganPeran.Beta),
                D("soc_tsens", 1, GolonganPeran.Beta),
                D("dram_emi", 2, GolonganPeran.Alpha),
                D("dram_internal", 2, GolonganPeran.Beta),
                D("dram_rel", 2, GolonganPeran.Alpha),
                Terikat(D("pmu_boost_layar", 3, GolonganPeran.Alpha)),
                D("soc_dpu", 3, GolonganPeran.Beta),
                D("ufs_nand_ftl", 3, GolonganPeran.Beta),
                D("ufs_phy", 3, GolonganPeran.Alpha),
                D("ufs_rel", 3, GolonganPeran.Alpha),
                Terikat(D("perif_lcd_bias", 3, GolonganPeran.Alpha)),
                D("perif_rel", 3, GolonganPeran.Alpha),
                D("perif_flash", 3, GolonganPeran.Alpha),
                Terikat(D("ui_backlight", 3, GolonganPeran.Alpha)),
                D("soc_usb", 4, GolonganPeran.Beta),
                D("boot_abl", 4, GolonganPeran.Gamma),
                D("boot_latih_dram", 4, GolonganPeran.Gamma),
                D("boot_rom", 4, GolonganPeran.Gamma),
                D("boot_tee", 4, GolonganPeran.Gamma),
                D("part_boot", 4, GolonganPeran.Gamma),
                D("part_radio", 4, GolonganPeran.Gamma),
                D("soc_isp", 4, GolonganPeran.Beta),
                D("perif_dsp_cell", 4, GolonganPeran.Beta),
                D("perif_gpio", 4, GolonganPeran.Alpha),
                D("perif_rf_front", 4, GolonganPeran.Alpha),
                D("perif_rf_proc", 4, GolonganPeran.Alpha),
                D("perif_sd", 4, GolonganPeran.Beta),
                D("perif_sentuh", 4, GolonganPeran.Delta),
                D("perif_sim", 4, GolonganPeran.Beta),
                D("ui_gambar", 4, GolonganPeran.Delta),
                D("part_persist", 4, GolonganPeran.Gamma),
                D("ui_tombol_volume", 4, GolonganPeran.Alpha),
                D("ui_sidik_jari", 4, GolonganPeran.Beta),
                D("ui_kamera_belakang", 4, GolonganPeran.Beta),
                D("ui_kamera_depan", 4, GolonganPeran.Beta),
                D("ui_audio_codec", 4, GolonganPeran.Alpha),
                D("ui_audio_speaker", 4, GolonganPeran.Delta),
                D("ui_audio_earpiece", 4, GolonganPeran.Delta),
                D("ui_audio_mic", 4, GolonganPeran.Beta),
                D("kon_wifi_bt", 4, GolonganPeran.Beta),
                D("kon_usb_data", 4, GolonganPeran.Alpha),
                D("sen_imu", 4, GolonganPeran.Beta),
                D("sen_giro", 4, GolonganPeran.Beta),
                D("sen_kompas", 4, GolonganPeran.Beta),
                D("sen_jarak", 4, GolonganPeran.Beta),
                D("sen_cahaya", 4, GolonganPeran.Beta),
                D("sen_barometer", 4, GolonganPeran.Beta),
                D("sim_konektor", 4, GolonganPeran.Alpha),
                D("sim_kartu", 4, GolonganPeran.Beta),
                D("rf_antena", 4, GolonganPeran.Alpha),
                D("os_kernel", 5, GolonganPeran.Gamma),
                D("part_super", 5, GolonganPeran.Gamma),
                D("os_init", 6, GolonganPeran.Gamma),
                D("os_launcher", 6, GolonganPeran.Gamma),
                D("os_surfaceflinger", 6, GolonganPeran.Gamma),
                D("os_system_server", 6, GolonganPeran.Gamma),
                D("os_zygote", 6, GolonganPeran.Gamma),
                D("part_userdata", 6, GolonganPeran.Gamma),
            };
        }

        /// <summary>
        /// Marks the role as LCD-bound, so StateOf returns NotMeasured for it unless an LCD is
        /// known to be fitted.
        /// </summary>
        private static PeranBlok Terikat(PeranBlok k)
        {
            k.ButuhLcd = true;
            return k;
        }

        /// <summary>
        /// ButuhLcd is left at its default here, and only Terikat sets it.
        /// </summary>
        private static PeranBlok D(string id, int phase, GolonganPeran gol)
        {
            return new PeranBlok { Id = id, Phase = phase, Gol = gol };
        }
    }
}
