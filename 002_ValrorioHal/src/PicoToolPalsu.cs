/*
 * Simulates an IPicoTool by raising Log with scripted text lines and timed delays, with no
 * hardware behind it. The simulated device state lives in Profil, Ecid, modeKini and sudahPwn, and
 * the methods that change it raise Berubah through KabariBerubah. PakaiProfil, SetMode and
 * ResetPico each cancel any running DCSD stream before they act. That stream runs on a thread-pool
 * task, so Log handlers can be called off the caller's thread. SerialUsb builds the serial strings
 * from the current profile and ECID, and appends a marker once MasukPwnDfu has succeeded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valrorio.Hal;

/// <summary>
/// Pico palsu untuk simulasi. Tiap perintah menjawab lewat event <see cref="Log" />
/// tanpa perangkat keras.
///
/// Mode <see cref="PicoMode.Dcsd" /> memutar log boot iBoot di latar belakang
/// sampai mode diganti atau Pico di-reset.
/// </summary>
public sealed class PicoToolPalsu : IPicoTool
{
    private PicoMode modeKini;
    private CancellationTokenSource? dcsdCts;
    private bool sudahPwn;

    public PicoToolPalsu()
    {
        // Starts on catalog entry 3 with a fresh ECID, while modeKini and sudahPwn keep their
        // default values.
        Profil = PicoProfilKatalog.Semua[3];
        Ecid = PicoProfilKatalog.EcidBaru();
    }

    public PicoProfil Profil { get; private set; }

    public string Ecid { get; private set; }

    /// <summary>
    /// Always true, because there is no physical link that could drop.
    /// </summary>
    public bool Tersambung => true;

    public PicoMode ModeKini => modeKini;

    public event EventHandler<string>? Log;

    public event EventHandler? Berubah;

    public void PakaiProfil(PicoProfil profil)
    {
        // A null profile is ignored, leaving the profile, ECID and mode unchanged and writing no
        // log.
        if (profil == null)
        {
            return;
        }
        // The DCSD stream reads Profil while it runs, so it is stopped first to keep old and new
        // profile values from mixing in one boot log.
        HentikanDcsd();
        Profil = profil;
        // A new ECID and a cleared pwn flag make every later serial string describe the new device
        // without the PWND marker.
        Ecid = PicoProfilKatalog.EcidBaru();
        sudahPwn = false;
        modeKini = PicoMode.Tidak;
        KabariBerubah();
        Tulis("device attached: " + profil.Nama + " (" + profil.Papan + ", " + profil.Chip + ")");
        Tulis("ECID:" + Ecid);
    }

    public async Task<bool> SetMode(PicoMode modeBaru)
    {
        // Cancelling before the delay means that leaving Dcsd for any other mode ends the boot
        // log. Berubah fires before the new mode writes its lines.
        HentikanDcsd();
        await Task.Delay(250);
        modeKini = modeBaru;
        KabariBerubah();
        switch (modeBaru)
        {
            case PicoMode.Jtag:
                await JalurSwd();
                break;
            case PicoMode.Dcsd:
                MulaiDcsd();
                break;
            // Any mode other than Jtag and Dcsd, including Tidak, takes the USB path.
            default:
                await JalurUsb();
                break;
        }

        // There is no failure path, so the result is always true.
        return true;
    }

    private async Task JalurSwd()
    {
        Tulis("[pico] lightning pinout -> SWD (pin 5/6)");
        await Task.Delay(300);
        Tulis("[swd] line reset, JTAG-to-SWD sequence sent");
        Tulis("[swd] DPIDR = 0x6BA02477");
        await Task.Delay(250);
        Tulis("[swd] AP0 IDR = 0x84770001 (MEM-AP)");
        Tulis("[swd] CTRL/STAT = 0xF0000040 (powered, no fault)");
        Tulis("[swd] core halted, CPUID = 0x411FD073");
        Tulis("[swd] debug session siap");
    }

    private async Task JalurUsb()
    {
        Tulis("[pico] lightning pinout -> USB data");
        await Task.Delay(250);
        Tulis("[usb] D+/D- tersambung ke host");
        Tulis("[pmu] charger: USB host, 5.02 V / 0.48 A");
        Tulis("[pmu] VBUS ok, passthrough hidup");
    }

    private void MulaiDcsd()
    {
        // This makes a direct call safe even when SetMode has already stopped the stream.
        HentikanDcsd();
        dcsdCts = new CancellationTokenSource();
        CancellationToken token = dcsdCts.Token;
        // The task is not awaited, so SetMode returns while the stream keeps writing. A
        // cancellation exception is swallowed so that stopping ends the stream quietly.
        Task.Run(async delegate
        {
            try
            {
                await AlirkanDcsd(token);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void HentikanDcsd()
    {
        // Taking the field and nulling it before Cancel makes a repeated call find null and do
        // nothing.
        CancellationTokenSource? cts = dcsdCts;
        dcsdCts = null;
        if (cts == null)
        {
            return;
        }
        cts.Cancel();
        cts.Dispose();
    }

    private async Task AlirkanDcsd(CancellationToken token)
    {
        Tulis("[pico] lightning pinout -> DCSD (serial 1.8V)");
        Tulis("[uart] 115200 8N1, DTR aktif");
        Tulis(string.Empty);
        string[] kepala = new string[]
        {
            "=======================================",
            "::",
            string.Concat(":: iBoot for ", Profil.Papan, ", Copyright 2007-2019, Apple Inc."),
            "::",
            string.Concat("::\tBUILD_TAG: ", Profil.SrtgBoot),
            "::",
            "::\tBUILD_STYLE: RELEASE",
            "::",
            string.Concat("::\tUSB_SERIAL_NUMBER: ", SerialUsb(false)),
            "::",
            "======================================="
        };
        foreach (string baris in kepala)
        {
            // Catches a cancel that arrives between writes, not only one that arrives during a
            // delay.
            token.ThrowIfCancellationRequested();
            Tulis(baris);
            await Task.Delay(60, token);
        }

        string[] boot = new string[]
        {
            "_start_time: 0.184",
            string.Concat("platform_early_init: ", Profil.Chip),
            string.Concat("SDRAM: ", Profil.Ram, " @ 1600 MHz"),
            string.Concat("NAND: ", Profil.Nand, ", 2 CE"),
            "[pmu] boot reason: power button",
            "[pmu] battery: 3.87 V, 41%",
            "power supply type batt",
            "SEP: firmware loaded, mailbox ok",
            "syscfg: reading from block device",
            "boot-command = 'fsboot'",
            "Loading kernelcache from NAND",
            "kernelcache prep: 0x8000f000",
            "boot-args = ''",
            "jumping into kernel at 0x800080000"
        };
        foreach (string baris in boot)
        {
            token.ThrowIfCancellationRequested();
            Tulis(baris);
            await Task.Delay(220, token);
        }

        Tulis(string.Empty);
        Tulis("[kernel] darwin boot, console diam sesudah ini");
        int putaran = 0;
        while (true)
        {
            await Task.Delay(4000, token);
            putaran++;
            // putaran % 4 runs 0..3, so the reading cycles 3.86, 3.85, 3.84, 3.87 V; e.g. putaran = 1
            // gives 7 - 1 = 6, "3.86".
            Tulis("[pmu] batt 3.8" + (7 - putaran % 4) + " V, charger USB host, suhu 31.2 C");
        }
    }

    public async Task ResetDevice()
    {
        // Only writes log lines: mode, pwn flag, any DCSD stream and Berubah are left untouched.
        Tulis("[pico] menahan VOL DOWN + SIDE 10 detik");
        await Task.Delay(700);
        Tulis("[pmu] force shutdown, rail turun");
        await Task.Delay(400);
        Tulis("[pmu] power on, boot reason: watchdog/reset");
        Tulis("device restart");
    }

    /// <summary>
    /// Does not check or change the mode. The serial uses SrtgRom and carries PWND if an earlier
    /// pwn succeeded.
    /// </summary>
    public async Task MasukDfu()
    {
        Tulis("[pico] urutan DFU: SIDE 1s, VOL DOWN 10s, lepas SIDE, tahan VOL DOWN 5s");
        await Task.Delay(900);
        Tulis("[usb] device disconnect");
        await Task.Delay(400);
        Tulis("[usb] device connect: Apple Mobile Device (DFU Mode)");
        Tulis("[usb] VID 05AC PID 1227");
        Tulis(string.Concat("[usb] serial: ", SerialUsb(true)));
        Tulis("DFU tercapai");
    }

    public async Task MasukPwnDfu()
    {
        // Unsupported profiles log and return without setting sudahPwn, so later serials stay
        // unmarked.
        if (!Profil.DukungPwn)
        {
            Tulis(string.Concat("[checkm8] ", Profil.Chip, " tidak didukung — SecureROM sudah ditambal (A12 ke atas)"));
            await Task.Delay(200);
        }
        else
        {
            Tulis(string.Concat("[checkm8] target CPID:", Profil.Cpid, ", menunggu DFU"));
            await Task.Delay(400);
            Tulis("[checkm8] heap grooming");
            Tulis("[checkm8] stall pipe, usb_req_leak x3");
            await Task.Delay(500);
            Tulis("[checkm8] overwrite io_buffer, payload 0x1800B0000");
            await Task.Delay(400);
            Tulis("[usb] device reconnect");
            // Written before sudahPwn is set, so this line lacks the PWND marker that later
            // serials show.
            Tulis(string.Concat("[usb] serial: ", SerialUsb(true)));
            Tulis("PWNDFU siap — SecureROM terbuka");
            sudahPwn = true;
            KabariBerubah();
        }
    }

    public async Task ResetPico()
    {
        // Stops DCSD at once, but the mode and pwn flag are cleared only after the delay. Profil
        // and Ecid are kept.
        HentikanDcsd();
        Tulis("[pico] watchdog reboot");
        await Task.Delay(500);
        modeKini = PicoMode.Tidak;
        sudahPwn = false;
        KabariBerubah();
        Tulis("[pico] RP2040 siap, firmware 1.0.0");
        Tulis("[pico] lightning pinout netral");
    }

    private string SerialUsb(bool dariRom)
    {
        // For example, with sudahPwn true and dariRom false, the string ends with SRTG:[SrtgBoot]
        // followed by " PWND:[checkm8]".
        string srtg = (dariRom ? Profil.SrtgRom : Profil.SrtgBoot);
        string serial = "CPID:" + Profil.Cpid + " CPRV:" + Profil.Cprv + " CPFM:03 SCEP:01 BDID:" + Profil.Bdid + " ECID:" + Ecid + " IBFL:3C SRTG:[" + srtg + "]";
        if (sudahPwn)
        {
            serial += " PWND:[checkm8]";
        }

        return serial;
    }

    private void Tulis(string pesan)
    {
        // With no subscribers the line is dropped.
        Log?.Invoke(this, pesan);
    }

    private void KabariBerubah()
    {
        Berubah?.Invoke(this, EventArgs.Empty);
    }
}
