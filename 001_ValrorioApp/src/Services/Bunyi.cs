/*
 * Plays short tone sequences through the Windows PlaySound call. Mainkan checks the mute
 * preference and synthesizes 16-bit mono PCM at 22050 Hz from each ToneStep's duration and
 * frequency. It wraps the samples in a 44-byte WAV header and plays them synchronously on a
 * thread-pool task, so the caller is never blocked. Failures never reach the caller; they go into
 * Diagnosa, which a successful playback clears.
 */
using System.Runtime.InteropServices;
using Valrorio.Hal;
using static Valrorio.Hal.Protocol.Payloads;
using Microsoft.Maui.Storage;

namespace Valrorio.App.Services;

public static class Bunyi
{
    private const uint SND_MEMORY = 0x0004;
    private const uint SND_SYNC = 0x0000;
    private const uint SND_NODEFAULT = 0x0002;
    private const int Lincah = 22050;
    private const double Lembut = 4;

    /// <summary>
    /// Holds the last mute or error message; it is written from the playback task, so a read right
    /// after Mainkan may still show an older value.
    /// </summary>
    public static string? Diagnosa;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool PlaySound(byte[] pszSound, IntPtr hmod, uint fdwSound);

    /// <summary>
    /// Writes a 44-byte RIFF/WAVE header for 16-bit mono PCM at rate ke, followed by the samples;
    /// at 22050 Hz the byte rate is 44100 and the block align is 2.
    /// </summary>
    private static byte[] Bungkus(byte[] pcm, int ke)
    {

        int bitsPerSample = 16, channels = 1;
        int block = channels * bitsPerSample / 8;
        int blen = 44 + pcm.Length;
        var b = new byte[blen];
        int i = 0;
        void s(string t) { for (int k = 0; k < t.Length; k++) b[i++] = (byte)t[k]; }
        void i16(int v) { b[i++] = (byte)(v & 0xFF); b[i++] = (byte)((v >> 8) & 0xFF); }
        void i32(uint v) { b[i++] = (byte)(v & 0xFF); b[i++] = (byte)((v >> 8) & 0xFF); b[i++] = (byte)((v >> 16) & 0xFF); b[i++] = (byte)((v >> 24) & 0xFF); }

        s("RIFF"); i32((uint)(36 + pcm.Length));   // RIFF size = 36 + data length
        s("WAVE"); s("fmt "); i32(16);             // fmt chunk, ukuran 16 byte (audio PCM standar)
        i16(1);                                    // audio format = 1 (PCM, tanpa kompresi)
        i16(1);                                    // channels = 1 (mono)
        i32((uint)ke);                             // sample rate
        i32((uint)(ke * block));                   // byte rate = sampleRate × blockAlign
        i16(block);                                // block align = channels × bitsPerSample/8
        i16(bitsPerSample);                        // bits per sample = 16 (PCM 16-bit)

        s("data"); i32((uint)pcm.Length);          // data chunk, header 44 byte, lalu raw PCM
        System.Buffer.BlockCopy(pcm, 0, b, i, pcm.Length);
        return b;
    }

    public static bool Diam
    {
        // A failed preference read counts as not muted, and a failed write is ignored.
        get { try { return Preferences.Get(PrefDiam, false); } catch { return false; } }
        set { try { Preferences.Set(PrefDiam, value); } catch { } }
    }

    private const string PrefDiam = "valrorio.bunyi.diam";

    public static void HasilSiap() => Mainkan(Tones.Stored());

    public static void TabBerpindah() => Mainkan(Tones.TabChanged());

    public static void Mainkan(ToneStep[]? nada)
    {
        // A null or empty sequence plays nothing and leaves Diagnosa unchanged.
        if (nada == null || nada.Length == 0) return;
        if (Diam)
        {
            Diagnosa = "Sound is MUTED on this device (Bunyi.Diam is on).";
            return;
        }
        try
        {
            var pcm = RakitPcm(nada);
            if (pcm.Length == 0) { Diagnosa = "Susunan nada menghasilkan nol sampel."; return; }
            KirimKePemutar(pcm, Lincah);
        }
        catch (Exception ex)
        {
            Diagnosa = ex.GetType().Name + ": " + ex.Message;
        }
    }

    private static byte[] RakitPcm(ToneStep[] nada)
    {
        int total = 0;
        for (int i = 0; i < nada.Length; i++)
            total += (int)((ulong)Lincah * nada[i].Ms / 1000);
        var pcm = new byte[total * 2];
        int at = 0;
        for (int i = 0; i < nada.Length; i++)
        {
            int n = (int)((ulong)Lincah * nada[i].Ms / 1000);
            // The fade is 88 samples, about 4 ms at this rate, or half the step if that is
            // shorter, so very short steps fade over their whole length.
            int tepi = Math.Min(88, n / 2);
            // A 0 Hz step is silence: the array is already zero, so the write position just
            // advances.
            if (nada[i].Hz == 0) { at += n * 2; continue; }
            double w = 2 * Math.PI * nada[i].Hz / Lincah;
            for (int k = 0; k < n; k++)
            {
                double amp = 0.35;
                if (tepi > 0)
                {
                    // Amplitude ramps linearly up from 0 over the first tepi samples and back down
                    // to 0 at the final sample.
                    if (k < tepi) amp *= k / (double)tepi;
                    else if (k >= n - tepi) amp *= (n - 1 - k) / (double)tepi;
                }
                // The peak is 0.35 of full 16-bit scale, and each sample is stored little-endian.
                short v = (short)(Math.Sin(w * k) * amp * 32767.0);
                pcm[at++] = (byte)(v & 0xFF);
                pcm[at++] = (byte)((v >> 8) & 0xFF);

            }
        }
        return pcm;
    }

    private static void KirimKePemutar(byte[] pcm, int ke)
    {
        var wav = Bungkus(pcm, ke);
        // With SND_SYNC, PlaySound blocks until the sound ends, so it runs on a task; overlapping
        // calls each get their own task.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // SND_MEMORY makes the byte array the WAV image, and SND_NODEFAULT stops a default
                // system sound from playing when the data is rejected.
                const uint Suara = SND_MEMORY | SND_SYNC | SND_NODEFAULT;
                if (!PlaySound(wav, IntPtr.Zero, Suara))
                    Diagnosa = "PlaySound menolak WAV, galat sistem " + Marshal.GetLastWin32Error();
                else Diagnosa = null;
            }
            catch (Exception ex)
            {
                Diagnosa = ex.GetType().Name + ": " + ex.Message;
            }
        });
    }
}
