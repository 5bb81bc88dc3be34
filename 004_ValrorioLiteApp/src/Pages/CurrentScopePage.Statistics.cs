/*
 * Computes summary statistics over the samples currently in view, shows them in labels, and builds
 * a text prompt that carries those figures plus a 200-point outline of the same samples.
 * GetVisibleSource picks the samples: the live buffer's visible range, or the selected capture
 * when that range is empty. UpdateStatistics stores its results in the Stat fields, which
 * ShowStatistics and BuildAiPrompt then read. The prompt therefore reflects the last
 * UpdateStatistics call, while its sparkline is recomputed from the current source.
 */
using System.Globalization;
using System.Text;
using Valrorio.Lite.App.Analysis;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Pages;

public partial class CurrentScopePage : ContentPage
{
  /// <summary>
  /// The `on` flag picks the bright highlighted colors or the muted ones.
  /// </summary>
  private static Button CreateButton(string text, bool on) => new()
  {
    Text = text,
    FontSize = 11,
    HeightRequest = 28,
    Padding = new Thickness(10, 0),
    CornerRadius = 0,
    BackgroundColor = on ? Color.FromArgb("#00C8FF") : Color.FromArgb("#16222E"),
    TextColor = on ? Color.FromArgb("#07121A") : Color.FromArgb("#7A8699"),
  };

  /// <summary>
  /// Column 0 is a fixed 3-unit column filled by a colored BoxView, so the bar runs beside the
  /// title, which fills the star-sized column 1.
  /// </summary>
  private static View WrapWithAccentBar(View title)
  {
    Grid g = new()
    {
      BackgroundColor = Color.FromArgb("#101A24"),
      ColumnDefinitions =
        [
          new ColumnDefinition(new GridLength(3)),
          new ColumnDefinition(GridLength.Star),
        ],
    };

    g.Add(
      new BoxView { Color = Color.FromArgb("#00C8FF") },
      column: 0,
      row: 0);

    g.Add(title, column: 1, row: 0);
    return g;
  }

  /// <summary>
  /// Returns the id of the first Suspect block, in the order BlockDiagram.Blocks() gives them, or
  /// an empty string when kd or its Blok is null or nothing matches. Null blocks and empty ids are
  /// skipped before the dictionary lookup.
  /// </summary>
  private static string FindSuspectBlockId(KeadaanDiagram kd)
  {
    if (kd is null || kd.Blok is null)
    {
      return "";
    }

    DiagramBlock[] ds = BlockDiagram.Blocks();

    for (int i = 0; i < ds.Length; i++)
    {
      if (ds[i] is not null &&
          !string.IsNullOrEmpty(ds[i].Id) &&
          kd.Blok.TryGetValue(ds[i].Id, out BlockState st) &&
          st == BlockState.Suspect)
      {
        return ds[i].Id;
      }
    }

    return "";
  }

  /// <summary>The samples the statistics and the sparkline describe.</summary>
  private void GetVisibleSource(out double[] pXs, out double[] pYs, out int off, out int len)
  {
    pXs = CurrentTimes;
    pYs = CurrentValues;
    GetVisibleRange(CurrentTimes, RecordedCountA, out off, out len);

    // When the live range is empty, the selected capture is tried. The count passed is the shorter
    // array length (500 X and 498 Y values give 498), so both arrays can be indexed. With no
    // capture, the live arrays stay selected with len below 1.
    if (len < 1)
    {
      CaptureTrace c = GetSelectedCapture();

      if (c is not null && c.XValues is not null && c.YValues is not null)
      {
        pXs = c.XValues;
        pYs = c.YValues;
        GetVisibleRange(
          pXs,
          Math.Min(c.XValues.Length, c.YValues.Length),
          out off,
          out len);
      }
    }
  }

  private void UpdateStatistics()
  {
    GetVisibleSource(out double[] pXs, out double[] pYs, out int off, out int len);

    double hi = double.NegativeInfinity;
    double lo = double.PositiveInfinity;
    double sum = 0.0;
    double sq = 0.0;
    int n = 0;

    for (int i = off; i < off + len; i++)
    {
      double v = pYs[i];

      // Non-finite samples are left out of every figure and of n. Values 3, NaN and -4 give n=2,
      // peak 3, min -4, average -0.5 and RMS sqrt((9+16)/2) ≈ 3.54.
      if (double.IsNaN(v) || double.IsInfinity(v))
      {
        continue;
      }

      if (v > hi)
      {
        hi = v;
      }

      if (v < lo)
      {
        lo = v;
      }

      sum += v;
      sq += v * v;
      n++;
    }

    StatSampleCount = n;

    // With no finite sample, all figures are zeroed and the labels show dashes.
    if (n < 1)
    {
      StatDuration = 0.0;
      StatPeak = 0.0;
      StatMin = 0.0;
      StatAverage = 0.0;
      StatRms = 0.0;
      ShowStatistics(false);
      return;
    }

    // Duration spans the first and last X of the whole range, including positions whose Y was
    // skipped.
    StatDuration = pXs[off + len - 1] - pXs[off];
    StatPeak = hi;
    StatMin = lo;
    StatAverage = sum / n;
    StatRms = Math.Sqrt(sq / n);
    ShowStatistics(true);
  }

  private CaptureTrace GetSelectedCapture()
  {
    // The scan runs from the end, so the newest qualifying trace wins. When AutoScaleCheck is
    // checked, only traces with Tampil set qualify; otherwise the last trace is taken. It returns
    // null for an empty list.
    bool mine = AutoScaleCheck is not null && AutoScaleCheck.IsChecked;

    for (int i = Traces.Count - 1; i >= 0; i--)
    {
      if (!mine || Traces[i].Tampil)
      {
        return Traces[i];
      }
    }

    return null;
  }

  private void ShowStatistics(bool ok)
  {
    // Only SamplesValueLabel is checked, as a sign that the labels exist yet.
    if (SamplesValueLabel is null)
    {
      return;
    }

    if (!ok)
    {
      SamplesValueLabel.Text = "---";
      DurationValueLabel.Text = "---";
      PeakValueLabel.Text = "---";
      AverageValueLabel.Text = "---";
      MinValueLabel.Text = "---";
      RmsValueLabel.Text = "---";
      return;
    }

    SamplesValueLabel.Text = StatSampleCount.ToString(
      "N0",
      CultureInfo.InvariantCulture);

    DurationValueLabel.Text = FormatDuration(StatDuration);
    PeakValueLabel.Text = FormatCurrent(StatPeak);
    AverageValueLabel.Text = FormatCurrent(StatAverage);
    MinValueLabel.Text = FormatCurrent(StatMin);
    RmsValueLabel.Text = FormatCurrent(StatRms);
  }

  /// <summary>
  /// Values are treated as mA and the magnitude picks the unit, so negatives scale the same way:
  /// 1500 gives "1.50 A", -25.4 gives "-25 mA" and 3.456 gives "3.46 mA".
  /// </summary>
  private static string FormatCurrent(double v)
  {
    double a = Math.Abs(v);

    if (a >= 1000.0)
    {
      return (v / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) +
        " A";
    }

    if (a >= 10.0)
    {
      return v.ToString("0", CultureInfo.InvariantCulture) + " mA";
    }

    return v.ToString("0.00", CultureInfo.InvariantCulture) + " mA";
  }

  private static string FormatDuration(double s)
  {
    // 0.25 gives "250 ms" and 2.5 gives "2.50 s". Negative durations also take the ms branch.
    if (s < 1.0)
    {
      return (s * 1000.0).ToString("0", CultureInfo.InvariantCulture) +
        " ms";
    }

    return s.ToString("0.00", CultureInfo.InvariantCulture) + " s";
  }

  private string BuildAiPrompt(AiContext ctx)
  {
    StringBuilder sb = new(1024);
    sb.Append(Bahasa.Translate("Saya teknisi perbaikan elektronik. Berikut hasil pengukuran ARUS terhadap "));
    sb.Append(Bahasa.Translate("WAKTU dari sebuah papan, diambil dengan alat ukur VALRORIO.\n\n"));
    sb.Append("KONTEKS\n");
    sb.Append(Bahasa.Translate("- Gejala: "));
    sb.Append(string.IsNullOrEmpty(ctx?.Gejala)
      ? Bahasa.Translate("tidak dinyatakan")
      : ctx.Gejala);
    sb.Append('\n');
    sb.Append(Bahasa.Translate("- Kondisi saat mengukur: "));
    sb.Append(string.IsNullOrEmpty(ctx?.Kondisi)
      ? Bahasa.Translate("tidak dinyatakan")
      : ctx.Kondisi);
    sb.Append('\n');
    sb.Append("- Mode sapuan: ");
    sb.Append(IsArmed
      ? Bahasa.Translate("TRIGGER (papan yang menetapkan t=0)")
      : Bahasa.Translate("RUN (alat yang menetapkan t=0)"));
    sb.Append('\n');
    sb.Append(Bahasa.Translate("- Sample rate yang dilaporkan papan: "));
    sb.Append(FormatSampleRate());
    sb.Append("\n\n");
    sb.Append(Bahasa.Translate("RINGKASAN JENDELA YANG SEDANG DILIHAT\n"));
    sb.Append("- SAMPLES  : ").Append(
      StatSampleCount.ToString("N0", CultureInfo.InvariantCulture)).Append('\n');
    sb.Append("- DURATION : ").Append(FormatDuration(StatDuration)).Append('\n');
    sb.Append("- PEAK     : ").Append(FormatCurrent(StatPeak)).Append('\n');
    sb.Append("- AVG      : ").Append(FormatCurrent(StatAverage)).Append('\n');
    sb.Append("- MIN      : ").Append(FormatCurrent(StatMin)).Append('\n');
    sb.Append("- RMS      : ").Append(FormatCurrent(StatRms)).Append("\n\n");
    sb.Append("BENTUK KASAR (");
    // The literal 200 matches the bucket count in BuildSparkline.
    sb.Append(200).Append(
      Bahasa.Translate(" titik, mA, berurutan waktu)\n"));
    sb.Append(BuildSparkline()).Append("\n\n");
    sb.Append("PERTANYAAN\n");
    sb.Append(Bahasa.Translate("1. Apa yang paling mungkin dibaca dari bentuk arus ini, mengingat gejalanya?\n"));
    sb.Append(Bahasa.Translate("2. Bagian mana yang paling layak diperiksa lebih dulu, dan mengapa bagian itu?\n"));
    sb.Append(Bahasa.Translate("3. Pengukuran lanjutan apa yang akan membedakan dua kemungkinan teratas?\n\n"));
    sb.Append(Bahasa.Translate("Sebutkan bila datanya tidak cukup untuk menyimpulkan sesuatu. "));
    sb.Append(Bahasa.Translate("Jangan menebak angka yang tidak ada di atas.\n\n"));
    sb.Append(GuessWarningText);
    return sb.ToString();
  }

  private string BuildSparkline()
  {
    GetVisibleSource(out _, out double[] pYs, out int off, out int len);

    if (len < 1)
    {
      return Bahasa.Translate("(kosong)");
    }

    StringBuilder sb = new(1600);

    // Bucket i covers samples [len*i/200, len*(i+1)/200) past off. The long cast keeps len*i from
    // overflowing. With len=1000 each bucket holds 5 samples.
    for (int i = 0; i < 200; i++)
    {
      int a = off + (int)((long)len * i / 200L);
      int b = off + (int)((long)len * (i + 1) / 200L);

      // With fewer than 200 samples, a bucket can come out empty and is widened to one sample.
      // With len=50, buckets 0 through 3 all read sample off, so values repeat.
      if (b <= a)
      {
        b = a + 1;
      }

      // Clamping keeps a widened last bucket inside the visible range.
      if (b > off + len)
      {
        b = off + len;
      }

      // Each bucket reports its maximum. NaN fails every comparison, so a bucket holding only NaN
      // stays at negative infinity and is dropped.
      double m = double.NegativeInfinity;

      for (int j = a; j < b; j++)
      {
        if (pYs[j] > m)
        {
          m = pYs[j];
        }
      }

      if (double.IsNegativeInfinity(m))
      {
        continue;
      }

      if (i > 0)
      {
        sb.Append(", ");
      }

      sb.Append(m.ToString(
        "0.##",
        CultureInfo.InvariantCulture));
    }

    return sb.ToString();
  }
}
