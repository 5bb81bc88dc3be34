/*
 * Prepares raw recording arrays for analysis. ClipToBootWindow measures window levels on the whole
 * recording, then cuts time, current and voltage to the boot window, falling back to the leak
 * window. UkurPadTombol finds the key-sense channel by role and measures it. Bendera repeats the
 * parse, clip and signature steps to collect header problems, a charging notice and engine flags,
 * then returns them translated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Analysis
{
    public static class JalurAnalisa
    {
        /// <summary>Rekaman yang sudah dijepit ke jendela yang dianalisa.</summary>
        public sealed class WindowClip
        {
            public double[] Time;
            public double[] Current;
            public double[] VoltTime;
            public double[] Volt;

            public CaptureWindow Analysed;   // window yang dipakai; null = rekaman utuh tanpa jepitan
            public WindowLevels Levels;      // null = tidak ada meta

            public bool BootAssumed;         // lihat CaptureMeta.ResolveBootWindow
            public bool BootNeverAttempted;  // tidak ada jendela boot
        }

        /// <summary>Menjepit rekaman ke JENDELA BOOT dan menghitung tingkat-tingkat jendelanya.</summary>
        public static WindowClip ClipToBootWindow(CaptureMeta meta,
                                                   double[] t, double[] i,
                                                   double[] vt, double[] v,
                                                   SignatureParams p)
        {
            var c = new WindowClip();
            c.Time = t; c.Current = i; c.VoltTime = vt; c.Volt = v;
            // Without meta or with fewer than two points, the input arrays come back unclipped and
            // Levels stays null.
            if (meta == null || t == null || t.Length < 2) return c;

            // Tingkat-tingkat diukur SEBELUM dijepit, atas rekaman utuh.
            c.Levels = WindowLevels.Measure(meta, t, i, p);

            double captureT0 = t[0];
            double captureT1 = t[t.Length - 1];
            // The metadata is checked against the recording's first and last timestamps before the
            // boot window is resolved.
            meta.ValidateAgainstData(captureT0, captureT1);

            CaptureWindow boot = meta.ResolveBootWindow(captureT0, captureT1, out c.BootAssumed);

            CaptureWindow clip;
            if (boot != null) clip = boot;
            else { c.BootNeverAttempted = true; clip = meta.FindWindow("leak"); }

            // An assumed boot window is not used for cutting, so the full arrays are kept.
            if (clip == null || c.BootAssumed) return c;

            int a = -1, b = -1;
            // a is the first sample inside the window and b the last, and the copy takes the whole
            // span between them. For example, times 0..10 in steps of 1 with a window of 2..5 give
            // a=2, b=5, len=4.
            for (int n = 0; n < t.Length; n++)
                if (clip.Contains(t[n])) { if (a < 0) a = n; b = n; }
            // At least two samples must fall inside the window, or the arrays stay uncut.
            if (a < 0 || b - a < 1) return c;

            int len = b - a + 1;
            if (i == null || b >= i.Length) return c;

            var nt = new double[len]; var ni = new double[len];
            Array.Copy(t, a, nt, 0, len); Array.Copy(i, a, ni, 0, len);
            c.Time = nt; c.Current = ni;
            c.Analysed = clip;

            // sumbu tegangan dijepit ke jendela yang sama.
            if (vt != null && v != null && vt.Length > 1)
            {
                int va = -1, vb = -1;
                // The loop stops at the shorter of vt and v.
                for (int n = 0; n < vt.Length && n < v.Length; n++)
                    if (clip.Contains(vt[n])) { if (va < 0) va = n; vb = n; }
                if (va >= 0 && vb - va >= 1)
                {
                    int vlen = vb - va + 1;
                    var nvt = new double[vlen]; var nv = new double[vlen];
                    Array.Copy(vt, va, nvt, 0, vlen); Array.Copy(v, va, nv, 0, vlen);
                    c.VoltTime = nvt; c.Volt = nv;
                }
                else { c.VoltTime = null; c.Volt = null; }
            }

            return c;
        }

        /// <summary>
        /// Membaca kanal Key_Sense_V dari rekaman dan mengukur tekanan tombolnya.
        /// </summary>
        public static KeySense UkurPadTombol(CaptureMeta meta, Valrorio.Lite.App.Services.CurrentCsv.Result read, SignatureParams p)
        {
            // Measure is still called with nulls when there is no meta or channel, so the caller
            // always gets its result.
            if (meta == null) return KeySense.Measure(null, null, null, p);
            // A negative index means no channel carries this role.
            int idx = meta.ChannelWithRole("key_sense_v");
            Valrorio.Lite.App.Services.CurrentCsv.AuxSeries s = read == null || idx < 0 ? null : read.Channel(idx);
            if (s == null) return KeySense.Measure(meta, null, null, p);
            return KeySense.Measure(meta, s.Time.ToArray(), s.Value.ToArray(), p);
        }

        /// <summary>Bendera rekaman, sudah diterjemahkan.</summary>
        public static List<string> Bendera(string teks)
        {
            var baris = new List<string>();
            CaptureMeta meta = CaptureMeta.Read(teks);
            // Unlike DariTeks, this method does not catch exceptions from reading.
            Valrorio.Lite.App.Services.CurrentCsv.Result read; using (var ms = CaptureFile.AsStream(teks)) read = Valrorio.Lite.App.Services.CurrentCsv.Read(ms, 600000);
            if (read == null || !read.Ok || read.TimeCurrent.Count < 2) return baris;

            var p = new SignatureParams();
            var clip = ClipToBootWindow(meta, read.TimeCurrent.ToArray(), read.Current.ToArray(), read.TimeVolt.ToArray(), read.Volt.ToArray(), p);
            KeySense key = UkurPadTombol(meta, read, p);
            var sig = SignatureEngine.Analyse(clip.Time, clip.Current, p, meta.ShuntCeilingMilliAmps,
                                              clip.VoltTime, clip.Volt, meta.Battery, meta.SampleRateSps, clip.Levels, key);

            // The flags go in this order: header problems, then the charging notice, then the
            // engine flags.
            for (int i = 0; i < meta.HeaderProblems.Count; i++) baris.Add(meta.HeaderProblems[i]);
            if (meta.RailFromUsb)
                baris.Add(Bahasa.Translate("MODE_PENGISIAN  —  daya masuk lewat port pengisian (USB). Ini rekaman untuk memeriksa PENGISIAN, bukan ponsel mati total atau gagal boot. Garis waktu boot, tabel pola, dan peta fase tidak dijalankan — bukan karena gagal, melainkan karena tidak ada boot untuk dianalisis."));
            if (sig != null)
                for (int i = 0; i < sig.Flags.Count; i++)
                    baris.Add(sig.Flags[i]);

            var terjemahan = new List<string>(baris.Count);
            // Each raw line is translated separately through TeksHasil.Bendera.
            for (int i = 0; i < baris.Count; i++) terjemahan.Add(TeksHasil.Bendera(baris[i]));
            return terjemahan;
        }
    }
}
