using PmicDiagram;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Tirai sibuk: lapisan yang menutupi isi halaman dengan ikon putar, kalimat keterangan
/// dan pita kemajuan selama kerja panjang. Dipasang sekali lewat <see cref="Sibuk.Pasang"/>
/// lalu dinyalakan dan dipadamkan dari handler manapun.
/// Nyala/padam bercacah: sibuk ganda berurutan atau bersarang tidak berkedip.
/// Tirai turun paling cepat 450 ms setelah selesai dan 600 ms setelah nyala.
/// Pengaman: tirai yang masih tampil setelah 45 detik dipadamkan paksa.
/// </summary>
public sealed class TiraiSibuk : Border
{
    /// <summary>Umur tampil minimum sejak nyala sebelum tirai boleh turun.</summary>
    private const int JedaTampilMs = 600;

    /// <summary>Jeda minimum setelah selesai sebelum tirai turun.</summary>
    private const int TampilMinMs = 450;

    /// <summary>Detik pengaman: tirai yang masih tampil selama itu dipadamkan paksa.</summary>
    private const int DetikPadamPaksa = 45;

    /// <summary>
    /// Count of Mulai calls not yet matched by Selesai; only touched on the main thread, so no lock
    /// is needed.
    /// </summary>
    private int cacah; // cacah nyala yang belum dipadamkan
    /// <summary>
    /// Set only when the overlay goes from hidden to shown, so nested Mulai calls do not restart
    /// the minimum display time or the 45 s guard.
    /// </summary>
    private DateTime waktuNyala;
    private readonly string pemilik;

    private readonly Microsoft.Maui.Controls.ActivityIndicator putaran;
    private readonly Microsoft.Maui.Controls.Label labelKalimat;
    private readonly Microsoft.Maui.Controls.ProgressBar pitaKemajuan;

    public TiraiSibuk(string milik)
    {
        pemilik = milik ?? "?";
        // Starts hidden; the first Mulai shows it.
        IsVisible = false;
        StrokeThickness = 0;
        Padding = new(0);
        BackgroundColor = Theme.Current.PageBg;
        putaran = new Microsoft.Maui.Controls.ActivityIndicator
        {
            Color = Theme.Current.Accent,
            IsRunning = true,
            HeightRequest = 44,
            WidthRequest = 44,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        labelKalimat = new Microsoft.Maui.Controls.Label
        {
            TextColor = Theme.Current.TextPrimary,
            FontSize = 15,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        pitaKemajuan = new Microsoft.Maui.Controls.ProgressBar
        {
            ProgressColor = Theme.Current.Accent,
            WidthRequest = 260,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            IsVisible = false, // baru tampil bila ada kemajuan yang dilaporkan
        };
        var isi = new Microsoft.Maui.Controls.VerticalStackLayout
        {
            Spacing = 16,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        };
        isi.Add(putaran);
        isi.Add(labelKalimat);
        isi.Add(pitaKemajuan);
        Content = isi;
    }

    /// <summary>
    /// Nyalakan tirai dengan kalimat. Tiap panggilan menaikkan cacah; kalimat hanya
    /// dipasang pada nyala pertama.
    /// </summary>
    public void Mulai(string kalimat)
    {
        InvokeOnMainThread(() =>
        {
            cacah++;
            // Kalimat terpasang sebelum dilihat: tirai tampil sekali dengan isi
            // yang sudah betul.
            if (cacah == 1)
            {
                labelKalimat.Text = kalimat ?? "";
                // On a fresh start, progress from an earlier run is hidden and the spinner shown
                // again.
                pitaKemajuan.IsVisible = false;
                putaran.IsVisible = true;
            }
            TraceLog.Write(pemilik + "  Mulai(\"" + kalimat + "\") cacah=" + cacah);
            // Called on every Mulai, but Tampilkan only records the start time and schedules the
            // guard when the overlay was hidden.
            Tampilkan(true);
        });
    }

    /// <summary>Ganti kalimat tirai di tempat, tanpa nyala-padam.</summary>
    public void Ganti(string kalimat)
    {
        InvokeOnMainThread(() =>
        {
            // Without an active count the text would change on a hidden overlay and then be
            // overwritten by the next Mulai anyway.
            if (cacah <= 0)
            {
                return; // tak sedang menyibukkan — tak ada yang perlu digantikan
            }
            labelKalimat.Text = kalimat ?? "";
        });
    }

    /// <summary>
    /// Lapor kemajuan: pita tipis di bawah kalimat. <paramref name="bagian"/> bernilai
    /// <c>0 &hellip; 1</c> menampilkan pita; nilai di luar itu (mis. -1) berarti tak ada
    /// persentase &mdash; pita disembunyikan dan ikon putar tampil lagi.
    /// <paramref name="kalimat"/> <c>null</c> = kalimat dibiarkan.
    /// </summary>
    public void Kemajuan(double bagian, string? kalimat)
    {
        InvokeOnMainThread(() =>
        {
            if (cacah <= 0)
            {
                return; // tirai belum menyala — tak ada yang perlu diisi kemajuannya
            }
            if (kalimat is not null)
            {
                labelKalimat.Text = kalimat;
            }
            // Any value outside 0..1, such as -1, means no percentage: spinner instead of bar.
            if (bagian < 0 || bagian > 1)
            {
                pitaKemajuan.IsVisible = false;
                putaran.IsVisible = true;
                return;
            }
            pitaKemajuan.Progress = bagian;
            pitaKemajuan.IsVisible = true;
            putaran.IsVisible = false;
        });
    }

    /// <summary>Turunkan cacah sekali; tirai turun bila cacah habis.</summary>
    public void Selesai() => InvokeOnMainThread(AkhiriNyala);

    /// <summary>Padamkan tirai seketika, cacah dikosongkan.</summary>
    public void PadamPaksa() => InvokeOnMainThread(PadamSekarang);

    private void Tampilkan(bool ada)
    {
        if (ada && !IsVisible)
        {
            waktuNyala = DateTime.UtcNow;
            // Each hidden-to-shown transition schedules one guard check; earlier checks that fire
            // later still compare against the newest waktuNyala, so they do nothing on a newer
            // show.
            Dispatcher?.DispatchDelayed(TimeSpan.FromSeconds(DetikPadamPaksa), JagaSabuk);
        }
        if (!ada)
        {
            // Reset here so the next show starts with spinner and an empty bar.
            pitaKemajuan.IsVisible = false; // kemajuan padam bersama tirai, kemajuan berikut mulai di nol
            pitaKemajuan.Progress = 0;
            putaran.IsVisible = true; // kembali ke ikon standar pada nyala berikut
        }
        IsVisible = ada;
        // Stop the spinner animation while hidden.
        putaran.IsRunning = ada;
        TraceLog.Write(pemilik + "  Tampilkan(" + ada + ") IsVisible=" + IsVisible + " parent="
            + (Parent is null ? "null" : Parent.GetType().Name) + " W=" + Width + " H=" + Height);
    }

    /// <summary>Turunkan tirai setelah jeda tampil dan umur tampil minimum.</summary>
    private void TurunTertunda()
    {
        // Without a dispatcher no delay can be scheduled, so the overlay goes down at once.
        if (Dispatcher is null)
        {
            Tampilkan(false);
            return;
        }
        double umur = (DateTime.UtcNow - waktuNyala).TotalMilliseconds;
        // Wait at least 450 ms, longer if the overlay is younger than 600 ms. Example: shown 100
        // ms ago gives max(450, 500) = 500 ms; shown 2 s ago gives 450 ms.
        double tunggu = Math.Max(TampilMinMs, JedaTampilMs - umur);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(tunggu), KeBalik);
    }

    /// <summary>Jalankan <paramref name="utas"/> di utas utama &mdash; elemen
    /// grafis hanya boleh disentuh di sana.</summary>
    private static void InvokeOnMainThread(Action utas)
    {
        // Run inline on the main thread so calls from UI handlers take effect immediately and in
        // order.
        if (MainThread.IsMainThread)
        {
            utas();
            return;
        }
        MainThread.BeginInvokeOnMainThread(utas);
    }

    /// <summary>Nyala selesai, di utas utama.</summary>
    private void AkhiriNyala()
    {
        // Extra Selesai calls do not drive the count below zero.
        if (cacah > 0)
        {
            cacah--;
        }
        TraceLog.Write(pemilik + "  Selesai cacah=" + cacah);
        // Cacah 0 = tak ada kerja lain yang sibuk: tirai turun.
        if (cacah == 0)
        {
            TurunTertunda();
        }
    }

    /// <summary>Turunkan tirai setelah jeda, kecuali sudah dinyalakan lagi.</summary>
    private void KeBalik()
    {
        // A Mulai during the delay raises the count again, so this scheduled hide is skipped and
        // the overlay stays up.
        if (cacah == 0) // nyala ulang sebelum jeda habis membiarkan tirai tetap tampil
        {
            Tampilkan(false);
        }
    }

    /// <summary>Padam paksa di utas utama: cacah dikosongkan dan tirai turun seketika.</summary>
    private void PadamSekarang()
    {
        cacah = 0;
        TraceLog.Write(pemilik + "  PadamPaksa");
        Tampilkan(false);
    }

    /// <summary>Pengaman: tirai yang masih tampil selama <see cref="DetikPadamPaksa"/> detik
    /// dipadamkan paksa.</summary>
    private void JagaSabuk()
    {
        if (!IsVisible)
        {
            return;
        }
        // Compared against the latest show time, so a guard scheduled for an earlier show does not
        // cut a newer one short.
        if ((DateTime.UtcNow - waktuNyala).TotalSeconds >= DetikPadamPaksa)
        {
            PadamPaksa();
        }
    }
}
