// RailPeta.cs — peta "Bagan Rantai Listrik" (Rail).
// PETA DATA MURNI (tanpa UI).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Static rail catalogue. Semua builds every ItemPeta once and caches it, and Untuk and KosakataNet
/// read from that cache. RailDariLama, IdRailLama and TanggaLama translate ids from the older
/// numbered and named scheme into current rail ids or boot ladder steps.
/// </summary>
public static class RailPeta
{
    /// <summary>
    /// Stays null until the first Semua call. After that, every call returns this same array, so
    /// all callers share the same ItemPeta objects and a change to one item is visible to every
    /// caller.
    /// </summary>
    private static ItemPeta[] semuaRail;

    /// <summary>
    /// The index order matters. Buat stores the five net strings in this order, and KosakataNet
    /// pairs Net[i] with NamaChipset[i], so reordering this array relabels every net name.
    /// </summary>
    public static readonly string[] NamaChipset = new string[] {
        "Qualcomm", "MediaTek", "Spreadtrum", "Exynos", "Apple"
    };

    // Tabel terjemahan id lama → nomor rail (dibangun sekali saat dibutuhkan).
    private static Dictionary<string, int> dariRailLama;
    /// <summary>
    /// Maps old ids to a boot ladder step from 1 to 7. The values line up with NamaTangga, whose
    /// index 0 is the not-detected entry; for example "boot_tee" is 3, which is "TEE / TrustZone".
    /// Keys compare ordinally, so case must match exactly.
    /// </summary>
    private static readonly Dictionary<string,int> tanggaLama = new Dictionary<string,int>(StringComparer.Ordinal)
    {
        ["soc_bootrom"]     = 1, ["boot_rom"]        = 1,
        ["boot_latih_dram"] = 2,
        ["boot_tee"]        = 3,
        ["boot_abl"]        = 4,
        ["part_boot"]       = 5, ["os_kernel"]       = 5,
        ["os_init"]         = 6, ["os_zygote"]       = 6,
        ["part_super"]      = 7, ["part_userdata"]   = 7, ["part_persist"] = 7,
        ["part_radio"]      = 7, ["os_system_server"]= 7,
        ["os_surfaceflinger"]=7, ["os_launcher"]     = 7,
    };

    // Nomor rail dalam stage-nya, sejajar dengan stageRail.
    private static readonly int[]    nomorRail = new int[] {
        1,2,  1,2,3,4,  3,4,5,  1,2,3,4,  1,5,  2,3,4,5,
        1,2,  1,1,2,3,4,  1,2,1,2,3,4,5,6,  5
    };

    // Id rail: "rail-{slug stage}-{nomor dua digit}".
    public static string IdRail(string stage, int nomor)
    {
        // Joins the slugged stage and a two-digit number, e.g. ("Reset & Power Sequence", 5) gives
        // "rail-reset-power-sequence-05". The "00" format only pads, so 100 would print three
        // digits. Invariant culture fixes the digit formatting whatever the current culture is.
        return "rail-" + Slug(stage) + "-" + nomor.ToString("00", CultureInfo.InvariantCulture);
    }

    public static bool AdalahRail(string id)
    {
        // Checks only the "rail-" prefix, ordinally and case-sensitively. Older numbered ids such
        // as "rail07" have no hyphen after "rail", so they return false, as do null and "".
        return !string.IsNullOrEmpty(id) && id.StartsWith("rail-", StringComparison.Ordinal);
    }

    // Huruf kecil dan angka dipertahankan; karakter lain jadi satu '-'.
    private static string Slug(string teks)
    {
        // Null or empty input yields "", so IdRail would then produce an id like "rail--05".
        if (string.IsNullOrEmpty(teks)) return "";
        StringBuilder sb = new StringBuilder(teks.Length);
        // habisStrip records that the last appended character was '-', so a run of separators
        // collapses into one; " & " in "Reset & Power" becomes a single '-'.
        bool habisStrip = false;
        foreach (char ch in teks)
        {
            // Only ASCII letters and digits are kept. Accented or other non-ASCII letters are
            // treated as separators.
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
            {
                sb.Append(ch);
                habisStrip = false;
            }
            else if (ch >= 'A' && ch <= 'Z')
            {
                // Lowers an ASCII capital by adding the fixed 'a' - 'A' offset, independent of
                // culture.
                sb.Append((char)(ch + ('a' - 'A')));
                habisStrip = false;
            }
            else if (sb.Length > 0 && !habisStrip)
            {
                // A separator is written only after at least one kept character and never twice in
                // a row, so leading separators vanish; "  SoC Rail" gives "soc-rail".
                sb.Append('-');
                habisStrip = true;
            }
        }
        // Trailing separators can still leave one '-', which TrimEnd removes: "Audio!" gives
        // "audio".
        return sb.ToString().TrimEnd('-');
    }

    public static string IdTahap(int tahap)
    {
        // Appends the plain number with no padding, unlike IdRail; 3 gives "stage3".
        return "stage" + tahap.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds one ItemPeta for Semua. The stage and nomor pair fixes both the Id and the
    /// KatalogSolusi lookup used for Label and Tahap, so each pair must be unique for Untuk to
    /// reach its item.
    /// </summary>
    private static ItemPeta Buat(string stage, int nomor, string pendek, string sumber, string[] beban,
        GarisAlur garis, string[] rute, string[] kritis,
        string netQualcomm, string netMediaTek, string netSpreadtrum, string netExynos, string netApple)
    {
        ItemPeta item = new ItemPeta();
        item.Nomor = nomor;
        item.Stage = stage;
        // The Id comes from stage and number alone through IdRail, e.g. ("Battery", 2) gives
        // "rail-battery-02".
        item.Id = IdRail(stage, nomor);
        // Label comes from KatalogSolusi for the same stage and number, not from the short text
        // passed in pendek.
        item.Label = KatalogSolusi.NamaBerkas(KatalogSolusi.Cari(stage, nomor));
        item.Pendek = pendek;
        // Tahap is one more than the position KatalogSolusi.UrutStage reports for the stage.
        item.Tahap = KatalogSolusi.UrutStage(stage) + 1;
        item.Sumber = sumber;
        // Null beban, rute or kritis lists become empty arrays, so readers can iterate these
        // fields without a null check. Several Semua entries pass null for kritis.
        item.Beban = beban ?? new string[0];
        item.Rute = rute ?? new string[0];
        item.Kritis = kritis ?? new string[0];
        item.Garis = garis;
        // Holds the five chipset net names in NamaChipset order; KosakataNet relies only on this
        // positional pairing.
        item.Net = new string[] { netQualcomm, netMediaTek, netSpreadtrum, netExynos, netApple };
        return item;
    }

    public static ItemPeta[] Semua()
    {
        // Lazy cache: the full table is built only on the first call.
        if (semuaRail != null) return semuaRail;
        // Each Bahasa.Translate call in this table runs once, at first build, so the translated
        // modem texts keep the language active at that moment. Entries follow display order, not
        // stage grouping; "SoC Rail" 1 sits between "Reset & Power Sequence" 4 and 5, matching
        // stageRail.
        semuaRail = new ItemPeta[] {
            Buat("Battery", 1, "Battery in", "ext_bat", new string[] { "pm_fet", "pm_fg" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "charging", "bootloop" }, new string[] { "mati_total" },
                "VBAT, VPH_PWR", "VBAT, VBATT", "VBAT", "VBAT, VBAT_SYS", "PP_BATT_VCC"),
            Buat("Battery", 2, "System rail", "pm_fet", new string[] { "sysnode" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "charging", "bootloop" }, new string[] { "mati_total" },
                "VPH_PWR", "VSYS", "VSYS", "VSYS", "PP_VDD_MAIN"),
            Buat("Charger", 1, "VBUS / OVP", "ext_usb", new string[] { "pm_chg" }, GarisAlur.Tegangan,
                new string[] { "charging", "usb_data" }, new string[] { "charging" },
                "USB_VBUS, OVPGATE", "VBUS, CHRIN", "VCHG, VBUS", "VBUS", "PP_VBUS_USBC"),
            Buat("Charger", 2, "USB D+ D-", "ext_usb", new string[] { "pm_bc12", "soc_usb" }, GarisAlur.Data,
                new string[] { "usb_data", "charging" }, new string[] { "usb_data" },
                "USB_DP, USB_DM", "USB_DP, USB_DM", "USB_DP, USB_DM", "USB_DP, USB_DM", "HYDRA_DP1_CONN_P"),
            Buat("Charger", 3, "USB CC", "ext_usb", new string[] { "pm_cc" }, GarisAlur.Data,
                new string[] { "charging", "usb_data" }, null,
                "USB_CC1, USB_CC2", "CC1, CC2", "CC1, CC2", "CC1, CC2", "PP_HYDRA_ACC1"),
            Buat("Charger", 4, "Current sense", "ext_sns", new string[] { "pm_fg" }, GarisAlur.Data,
                new string[] { "charging" }, null,
                "CS_P, VBAT_SENSE", "ISENSE, CSP/CSN", "FGU sense", "VBATGND_SENSE", "BATT_SWI"),
            Buat("Battery", 3, "Battery ID", "ext_bat", new string[] { "pm_id" }, GarisAlur.Data,
                new string[] { "charging" }, null,
                "BAT_ID", "BATID", "BATID", "BAT_ID", "TIGRIS_TO_BATTERY_SWI"),
            Buat("Battery", 4, "Battery temp", "ext_sns", new string[] { "pm_id" }, GarisAlur.Kendali,
                new string[] { "charging" }, null,
                "BATT_THERM, QUIET_THERM", "BATON, NTC", "BATT_NTC", "BAT_THERM", "BATTERY_NTC"),
            Buat("Battery", 5, "Backup / RTC", "ext_coin", new string[] { "pm_rtc" }, GarisAlur.Tegangan,
                new string[] { "mati_total" }, null,
                "VCOIN", "VRTC, VBACKUP", "VRTC 2.8V", "VBATBK, VRTC28", "—"),
            Buat("Reset & Power Sequence", 1, "Power button", "ext_key", new string[] { "pm_on" }, GarisAlur.Kendali,
                new string[] { "mati_total" }, new string[] { "mati_total" },
                "PWRKEY, KYPD_PWR_N", "PWRKEY", "PBINT, KEY_PWR", "PWRON", "BUTTON_HOLD_KEY_L"),
            Buat("Reset & Power Sequence", 2, "Power hold", "soc_hold", new string[] { "pm_on" }, GarisAlur.Kendali,
                new string[] { "mati_total", "bootloop" }, new string[] { "mati_total" },
                "PS_HOLD", "PWRHOLD, SRCLKENA0", "PMIC hold", "AP_PS_HOLD", "—"),
            Buat("Reset & Power Sequence", 3, "PMIC reset", "pm_on", new string[] { "soc_rst" }, GarisAlur.Kendali,
                new string[] { "mati_total", "bootloop" }, new string[] { "mati_total" },
                "RESOUT_N, PMIC_WRSTBI", "SYSRSTB, WDTRSTB", "RSTN", "PMIC_RESETB", "PMU_TO_SOC_RESET_L"),
            Buat("Reset & Power Sequence", 4, "PMIC bus", "soc_hold", new string[] { "pm_bus" }, GarisAlur.Data,
                new string[] { "mati_total", "bootloop", "stuck_logo" }, new string[] { "mati_total" },
                "SPMI_CLK, SPMI_DATA", "PWRAP_SPI0_CK/MOSI", "ADI (adi_slave)", "IF_PMIC_SCL/SDA_1P8", "SPMI0_SCLK"),
            Buat("SoC Rail", 1, "Buck node", "pm_buck", new string[] { "ind" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "bootloop", "stuck_logo" }, new string[] { "mati_total" },
                "VSW_S1…S7", "SW node VPROC / VCORE", "DCDC LX", "VSW_S1, BUCK1_PMIC", "PP_VSW_S3, LX1_BUCK1"),
            Buat("Reset & Power Sequence", 5, "Crystal / clock", "ext_xtal", new string[] { "pm_xo" }, GarisAlur.Kendali,
                new string[] { "mati_total", "bootloop", "stuck_logo", "sinyal", "wifi_bt" }, new string[] { "mati_total" },
                "XO_19M2, RF_CLK", "XTAL_AP_24M_IN, RTC32K_CK", "XTAL 26M, 32K", "XTAL_24M", "XTAL1_24M"),
            Buat("SoC Rail", 2, "SoC core rail", "ind", new string[] { "soc_cpu" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "bootloop", "stuck_logo" }, new string[] { "mati_total", "stuck_logo" },
                "VDD_APC, VDD_CX, VDD_MX", "VPROC, VCORE, VSRAM_PROC", "VDDCORE, VDDCPU", "VDD_INT_AP, VDD_B3M_CPUCL0", "PP_CPU_PCORE, PP_SOC_S1"),
            Buat("SoC Rail", 3, "DRAM rail", "pm_buck", new string[] { "soc_dram", "mem_dram" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "bootloop", "stuck_logo" }, new string[] { "mati_total", "stuck_logo" },
                "VDD_MEM, VDDQ", "VDRAM1, VDDQ", "VDDMEM", "VDD_MIF, VDD_B1M_MIF", "PP_VDD2_DRAM"),
            Buat("SoC Rail", 4, "IO 1.8V rail", "pm_ldo", new string[] { "soc_io" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "bootloop", "stuck_logo", "ui", "backlight", "sinyal", "audio", "kamera", "sensor", "sidik_jari", "wifi_bt", "sdcard", "sim", "emmc" },
                new string[] { "mati_total" },
                "VREG_L12A_1P8", "VIO18_PMU, VIO28", "VDDIO18", "VDD_LDO_1P8", "PP1V8_IO"),
            Buat("SoC Rail", 5, "Storage rail", "pm_ldo", new string[] { "soc_stor", "mem_stor" }, GarisAlur.Tegangan,
                new string[] { "mati_total", "bootloop", "stuck_logo", "emmc" }, new string[] { "bootloop", "stuck_logo", "emmc" },
                "VCC, VCCQ, VREG_L24A_2P96", "VEMC, VUFS18, VMC", "VDDEMMCCORE", "VDD_UFS_2P95", "PP_NAND_VCC"),
            Buat("Audio", 1, "Audio codec", "pm_ldo", new string[] { "per_cdc" }, GarisAlur.Tegangan,
                new string[] { "audio" }, null,
                "AUD_CLK_MOSI, MIC_BIAS1", "VAUD28, AUD_CLK", "AUD IFA", "CODEC_MCLK", "CODEC_I2S_BCLK"),
            Buat("Audio", 2, "Audio amp", "pm_ldo", new string[] { "per_amp" }, GarisAlur.Tegangan,
                new string[] { "audio" }, new string[] { "audio" },
                "SPK_OUT_P, SPKRAMP", "SPK_AMP (RT5509)", "PA_OUT", "SPKP, SPKN", "SPKAMP_OUT_P"),
            Buat("Audio", 3, "Speaker bawah", "per_amp", new string[] { "per_amp" }, GarisAlur.Tegangan,
                new string[] { "audio" }, new string[] { "audio" },
                "SPK_OUT_P, SPK_OUT_N", "SPK_P, SPK_N", "SPK_OUTP", "SPK_P, SPK_N", "SPKR_BOT_P"),
            Buat("Audio", 4, "Speaker atas", "per_amp", new string[] { "per_amp" }, GarisAlur.Tegangan,
                new string[] { "audio" }, new string[] { "audio" },
                "SPK_TOP_P, SPK_TOP_N", "SPK2_P, SPK2_N", "SPK2_OUTP", "SPK_UP_P", "SPKR_TOP_P"),
            Buat("Audio", 5, "Earpiece", "per_cdc", new string[] { "per_cdc" }, GarisAlur.Tegangan,
                new string[] { "audio" }, new string[] { "audio" },
                "EAR_P, EAR_N, RCV_P", "RCV_P, RCV_N", "RCV_OUTP", "REC_P, REC_N", "RECEIVER_P"),
            Buat("Audio", 6, "Headset", "per_cdc", new string[] { "per_cdc" }, GarisAlur.Data,
                new string[] { "audio" }, null,
                "HPH_L, HPH_R, HS_DET", "HPL, HPR, EINT_ACCDET", "HP_L, HP_R", "HPH_L, EAR_DET", "HP_L_CONN"),
            Buat("Camera", 1, "Rear main", "pm_ldo", new string[] { "per_cam" }, GarisAlur.Tegangan,
                new string[] { "kamera" }, new string[] { "kamera" },
                "CAM_VDDIO_1P8, RCAM1_RST_N", "VCAMA, VCAMD, VCAMIO", "VCAMA", "VDD_CAM", "PP_CAM_AVDD"),
            Buat("Camera", 2, "Rear wide", "pm_ldo", new string[] { "per_cam" }, GarisAlur.Tegangan,
                new string[] { "kamera" }, new string[] { "kamera" },
                "CAM1_AVDD, RCAM2_RST_N", "VCAMA2, CAM1_RST", "VCAMA1", "CAM2_AVDD", "PP_CAM2_AVDD"),
            Buat("Camera", 3, "Rear tele", "pm_ldo", new string[] { "per_cam" }, GarisAlur.Tegangan,
                new string[] { "kamera" }, new string[] { "kamera" },
                "CAM2_AVDD, RCAM3_RST_N", "VCAMA3, CAM2_RST", "VCAMA2", "CAM3_AVDD", "PP_CAM3_AVDD"),
            Buat("Camera", 4, "Front", "pm_ldo", new string[] { "per_cam" }, GarisAlur.Tegangan,
                new string[] { "kamera" }, new string[] { "kamera" },
                "FCAM_AVDD, FCAM_RST_N", "VCAMA_SUB, CAM_SUB_RST", "VCAMA_F", "CAM_F_AVDD", "PP_FCAM_AVDD"),
            Buat("Camera", 5, "IR / depth", "pm_ldo", new string[] { "per_cam" }, GarisAlur.Tegangan,
                new string[] { "kamera" }, null,
                "IR_CAM_AVDD, TOF_RST_N", "VCAMA_IR, TOF_RST", "VCAM_IR", "CAM_IR_AVDD", "PP_DEPTH_AVDD"),
            Buat("Camera", 6, "Macro", "pm_ldo", new string[] { "per_cam" }, GarisAlur.Tegangan,
                new string[] { "kamera" }, null,
                "CAM3_AVDD, RCAM4_RST_N", "VCAMA4, CAM3_RST", "VCAMA3", "CAM4_AVDD", "—"),
            Buat("Modul", 1, "Haptic", "pm_ldo", new string[] { "per_hap" }, GarisAlur.Tegangan,
                new string[] { "sensor" }, null,
                "HAPT_PWM", "VIBR_PMU", "VIBR", "MOTOR_P", "ARC1_VBOOST, SOLENOID"),
            Buat("Modul", 2, "Fingerprint", "pm_ldo", new string[] { "per_fp" }, GarisAlur.Data,
                new string[] { "sidik_jari" }, new string[] { "sidik_jari" },
                "FP_SPI_MISO", "FP_SPI_CLK", "FP_SPI", "BTP_SPI_CLK", "MESA_* (Touch ID)"),
            Buat("Modul", 3, "NFC", "pm_ldo", new string[] { "per_nfc" }, GarisAlur.Data,
                new string[] { "wifi_bt" }, null,
                "NFC_CLK_REQ, NFC_IRQ", "VCN33, NFC_IRQ", "VCN33", "NFC_EN", "NFC_TO_AP_IRQ"),
            Buat("Modul", 4, "Sensors", "pm_ldo", new string[] { "per_sns" }, GarisAlur.Data,
                new string[] { "sensor" }, new string[] { "sensor" },
                "SENSOR_SDA1, ACCEL_GYRO_TO_AOP_INT", "EINT_ALSPS", "SENSOR_I2C", "SENSOR_SCL", "ACCEL_TO_AP_INT"),
            Buat("Display", 1, "Display DDI", "pm_ldo", new string[] { "per_ddi" }, GarisAlur.Tegangan,
                new string[] { "ui" }, new string[] { "ui" },
                "VDDI, VCI_3P0, LCD_RESET_N", "VDDI, LCM_RST", "LCD_RSTN", "VDD_LCD_1P8", "PP_LCM_VDDI"),
            Buat("Display", 2, "Backlight", "pm_boost", new string[] { "per_bl" }, GarisAlur.Tegangan,
                new string[] { "backlight", "ui" }, new string[] { "backlight" },
                "ELVDD, ELVSS, LCD_BL_LED_A", "LCM_LEDA, VSP/VSN", "WLED (BLTC)", "EL_ON1, ELVDD", "PP_BL_ANODE"),
            Buat("Display", 3, "TouchScreen", "pm_ldo", new string[] { "per_ts" }, GarisAlur.Data,
                new string[] { "ui" }, new string[] { "ui" },
                "TS_I2C_SDA, TS_RESET_N, TS_INT", "TP_SDA, TP_RST, EINT_TP", "TP_I2C, TP_RSTN", "TSP_SDA, TSP_RST", "PP_TOUCH_VDD"),
            Buat("RF", 1, "FEM & PA", "pm_pa", new string[] { "rf_fem" }, GarisAlur.Tegangan,
                new string[] { "sinyal" }, new string[] { "sinyal" },
                "VPA, PA_EN_5G_CH0", "VPA_PMU, VFE28_PMU", "VPA", "VDD_PA", "PP_VCC_MAIN_PA"),
            Buat("RF", 2, "SIM", "pm_ldo", new string[] { "rf_sim" }, GarisAlur.Tegangan,
                new string[] { "sinyal", "sim" }, new string[] { "sinyal", "sim" },
                "UIM1_CLK, SIM1_RST", "VSIM1_PMU, SIM1_CLK", "VSIM", "VDD_SIM", "SIM_CLK"),
            Buat("RF", 3, "WiFi / BT", "pm_ldo", new string[] { "rf_wcn" }, GarisAlur.Tegangan,
                new string[] { "wifi_bt" }, new string[] { "wifi_bt" },
                "WLAN_REG_ON", "CONN_TOP_CLK, VCN18", "WIFI_EN", "AVDD13_WF0_WBT_BT", "PP_WLAN_VDD"),
            Buat("RF", 4, "RFFE bus", "soc_rffe", new string[] { "rf_rffe" }, GarisAlur.Data,
                new string[] { "sinyal" }, new string[] { "sinyal" },
                "RFFE1_CLK, RFFE1_DATA", "MIPI0_SCLK, BPI", "RFFE_CLK", "RFFE_SCLK", "RFFE_SCLK"),
            Buat("RF", 5, "RF processor", "pm_pa", new string[] { "rf_trx" }, GarisAlur.Tegangan,
                new string[] { "sinyal" }, new string[] { "sinyal" },
                "VRF18, RFIC0_BSI_EN", "VRF18_PMU (MT6177)", "VDDRF", "RFIC_VDD", "DOTARA"),
            Buat("RF", 6, "Modem / BB", "pm_pa", new string[] { "rf_bb" }, GarisAlur.Tegangan,
                new string[] { "sinyal" }, null,
                Bahasa.Translate("modem di dalam SoC (QDSP6)"), Bahasa.Translate("di dalam SoC — DVDD_MODEM"),
                Bahasa.Translate("di dalam SoC"), "AP_TO_BB_RESET_L, BBPMU_*", "AP_TO_BB_RESET_L"),
            Buat("Modul", 5, "SD card", "pm_ldo", new string[] { "per_sd" }, GarisAlur.Tegangan,
                new string[] { "sdcard" }, new string[] { "sdcard" },
                "SD_CLK, SD_CMD, VREG_L21A_2P96", "MSDC1_CLK, VMC, VMCH", "SD_CLK, VDDSD", "SD_CLK, VDD_SD", "—")
        };
        // The field is assigned before this return, so later calls skip the build. The array
        // itself is returned, not a copy.
        return semuaRail;
    }

    public static ItemPeta Untuk(string id)
    {
        // Null or empty ids return null without building the table.
        if (string.IsNullOrEmpty(id)) return null;
        // Builds the table on first use if no earlier call has.
        ItemPeta[] daftar = Semua();
        foreach (ItemPeta item in daftar)
        {
            // Linear scan with an ordinal, case-sensitive match on the full id. The first match
            // wins, and an unknown id falls through to null.
            if (string.Equals(item.Id, id, StringComparison.Ordinal)) return item;
        }
        return null;
    }

    // Nama net per chipset: "Qualcomm: ... · MediaTek: ...".
    public static string KosakataNet(ItemPeta t)
    {
        // A missing item or a missing Net array yields "" rather than null.
        if (t == null || t.Net == null) return "";
        StringBuilder sb = new StringBuilder();
        // Stops at the shorter of Net and NamaChipset, so any extra net strings are ignored.
        for (int i = 0; i < t.Net.Length && i < NamaChipset.Length; i++)
        {
            // Null or empty names are skipped. Placeholder text such as "—" is not empty, so it is
            // shown; the "Backup / RTC" item ends with "Apple: —".
            if (string.IsNullOrEmpty(t.Net[i])) continue;
            // The " · " separator goes only between written entries, never before the first one.
            if (sb.Length > 0) sb.Append(" · ");
            sb.Append(NamaChipset[i]).Append(": ").Append(t.Net[i]);
        }
        return sb.ToString();
    }

    // Akar id merge versi lama → ID RAIL.
    public static string RailDariLama(string idLama)
    {
        // Must run before the lookup below, because dariRailLama stays null until SiapkanLama
        // fills it.
        SiapkanLama();
        int nomor;
        // Unknown, null or empty old ids give "" rather than null. For example, "soc_cpu" maps to
        // 16, which IdRailLama turns into "rail-soc-rail-02".
        if (string.IsNullOrEmpty(idLama) || !dariRailLama.TryGetValue(idLama, out nomor)) return "";
        return IdRailLama(nomor);
    }

    // Urutan tahap untuk catatan id "lama" (-1 jika tidak dikenal).
    public static int TanggaLama(string idLama)
    {
        int n;
        // Returns -1 for an unknown, null or empty id. Known ids give 1 to 7; "os_zygote" gives 6.
        return (!string.IsNullOrEmpty(idLama) && tanggaLama.TryGetValue(idLama, out n)) ? n : -1;
    }

    // Peringkat status: makin tinggi makin buruk.
    public static int Pangkat(BlockState s)
    {
        // Higher means worse, so when states are compared by rank Suspect wins. Any state not
        // listed here ranks 0, below NotMeasured.
        if (s == BlockState.Suspect) return 5;
        if (s == BlockState.Imbas) return 4;
        if (s == BlockState.Untested) return 3;
        if (s == BlockState.Proven) return 2;
        if (s == BlockState.NotMeasured) return 1;
        return 0;
    }

    // Stage tiap rail, urut nomor rail 1..35.
    private static readonly string[] stageRail = new string[] {
        // 1–2 Battery
        "Battery","Battery",
        // 3–6 Charger
        "Charger","Charger","Charger","Charger",
        // 7–9 Battery
        "Battery","Battery","Battery",
        // 10–15 Reset
        "Reset & Power Sequence","Reset & Power Sequence","Reset & Power Sequence",
        "Reset & Power Sequence","SoC Rail","Reset & Power Sequence",
        // 16–19 SoC Rail
        "SoC Rail","SoC Rail","SoC Rail","SoC Rail",
        // 20–26 Audio/Kamera/Modul
        "Audio","Audio",  "Camera",  "Modul","Modul","Modul","Modul",
        // 27–28 Layar · 29–34 RF
        "Display","Display",  "RF","RF","RF",  "RF","RF","RF",
        // 35 Modul
        "Modul"
    };

    /// <summary>
    /// Indexed by ladder step. Index 0 is the not-detected label, translated once when the class
    /// initializes, and indices 1 to 7 match the values in tanggaLama.
    /// </summary>
    public static readonly string[] NamaTangga = new string[] {
        Bahasa.Translate("Tidak terdeteksi"), "BROM / EDL", "Preloader / SBL", "TEE / TrustZone",
        "LK / ABL", "Kernel", "Init / Zygote", "Sistem / Android"
    };

    /// <summary>
    /// Converts an old number into a current id by reading stageRail and nomorRail at the same
    /// index. Both arrays must keep the same length and stay aligned entry for entry.
    /// </summary>
    public static string IdRailLama(int nomor)
    {
        // Numbers outside 1 to stageRail.Length, including 0 and negatives, return "" instead of
        // throwing.
        if (nomor < 1 || nomor > stageRail.Length) return "";
        // Example: 7 reads stageRail[6] "Battery" and nomorRail[6] 3, giving "rail-battery-03".
        return IdRail(stageRail[nomor - 1], nomorRail[nomor - 1]);
    }

    /// <summary>
    /// Fills the old-id table on demand. Once the field is set, the null check makes later calls
    /// return immediately.
    /// </summary>
    private static void SiapkanLama()
    {
        if (dariRailLama != null) return;
        // Ordinal comparer, so old ids must match case exactly.
        Dictionary<string,int> smLama = new Dictionary<string,int>(StringComparer.Ordinal);
        // Many old names share one rail number. "ifpm_batfet", "ifpm_rel_sys", "ifpm_buck",
        // "pmu_in_ldo" and "pmu_in_smps" all resolve to 2, which becomes "rail-battery-02".
        smLama["ifpm_rel_bat"]         = 1;
        smLama["ifpm_batfet"]          = 2;
        smLama["ifpm_rel_sys"]         = 2;
        smLama["ifpm_buck"]            = 2;
        smLama["pmu_in_ldo"]           = 2;
        smLama["pmu_in_smps"]          = 2;
        smLama["ifpm_ovp"]             = 3;
        smLama["ifpm_fet_in"]          = 3;
        smLama["ifpm_charge_pump"]     = 3;
        smLama["ifpm_otg"]             = 3;
        smLama["ifpm_deteksi_charger"] = 4;
        smLama["kon_usb_data"]         = 4;
        smLama["soc_usb"]              = 4;
        smLama["ifpm_deteksi_kabel"]   = 5;
        smLama["ifpm_shunt"]           = 6;
        smLama["ifpm_gauge"]           = 6;
        smLama["ifpm_ilim"]            = 6;
        smLama["ifpm_suhu"]            = 8;
        smLama["pmu_coincell"]         = 9;
        smLama["pmu_tombol"]           = 10;
        smLama["ui_tombol_volume"]     = 10;
        smLama["soc_ps_hold"]          = 11;
        smLama["pmu_reset_out"]        = 12;
        smLama["pmu_bus_spmi"]         = 13;
        smLama["pmu_bus_i2c"]          = 13;
        smLama["pmu_adc"]              = 13;
        smLama["ifpm_kendali"]         = 13;
        smLama["ifpm_wdt"]             = 13;
        smLama["pmu_buck_inti"]        = 14;
        smLama["pmu_proteksi"]         = 14;
        smLama["pmu_xo"]               = 15;
        smLama["pmu_rtc"]              = 15;
        smLama["soc_rel_inti"]         = 16;
        smLama["soc_cpu"]              = 16;
        smLama["soc_gpu"]              = 16;
        smLama["soc_npu"]              = 16;
        smLama["soc_aon"]              = 16;
        smLama["soc_security"]         = 16;
        smLama["soc_tsens"]            = 16;
        smLama["dram_rel"]             = 17;
        smLama["dram_emi"]             = 17;
        smLama["dram_internal"]        = 17;
        smLama["pmu_ldo_on"]           = 18;
        smLama["pmu_ldo_off"]          = 18;
        smLama["perif_rel"]            = 18;
        smLama["perif_gpio"]           = 18;
        smLama["ufs_rel"]              = 19;
        smLama["ufs_phy"]              = 19;
        smLama["ufs_nand_ftl"]         = 19;
        smLama["perif_sd"]             = 19;
        smLama["ui_audio_codec"]       = 20;
        smLama["ui_audio_mic"]         = 20;
        smLama["ui_audio_earpiece"]    = 20;
        smLama["ui_audio_speaker"]     = 21;
        smLama["perif_flash"]          = 22;
        smLama["soc_isp"]              = 22;
        smLama["ui_kamera_belakang"]   = 22;
        smLama["ui_kamera_depan"]      = 22;
        smLama["ui_sidik_jari"]        = 24;
        smLama["sen_imu"]              = 26;
        smLama["sen_giro"]             = 26;
        smLama["sen_kompas"]           = 26;
        smLama["sen_jarak"]            = 26;
        smLama["sen_cahaya"]           = 26;
        smLama["sen_barometer"]        = 26;
        smLama["sen_suhu_papan"]       = 26;
        smLama["soc_dpu"]              = 27;
        smLama["ui_gambar"]            = 27;
        smLama["perif_sentuh"]         = 27;
        smLama["ui_backlight"]         = 28;
        smLama["perif_lcd_bias"]       = 28;
        smLama["pmu_boost_layar"]      = 28;
        smLama["perif_rf_front"]       = 29;
        smLama["sinyal_beban_ao"]      = 29;
        smLama["rf_antena"]            = 29;
        smLama["perif_sim"]            = 30;
        smLama["sim_konektor"]         = 30;
        smLama["sim_kartu"]            = 30;
        smLama["kon_wifi_bt"]          = 31;
        smLama["perif_rf_proc"]        = 33;
        smLama["perif_dsp_cell"]       = 34;
        // Id bernomor lama: "rail01".."rail35".
        for (int n = 1; n <= stageRail.Length; n++)
        {
            // Adds the numbered forms "rail01" up to the stageRail length, each mapping to its own
            // number. For example, RailDariLama("rail14") gives "rail-soc-rail-01". The bound
            // follows stageRail.Length, so the range grows with that array.
            smLama["rail" + n.ToString("00", CultureInfo.InvariantCulture)] = n;
        }
        // Assigned only after every key is added, so a non-null dariRailLama is always the
        // finished table.
        dariRailLama = smLama;
    }
}
