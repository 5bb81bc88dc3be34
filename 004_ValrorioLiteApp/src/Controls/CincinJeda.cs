/*
 * Shows a ring-shaped progress overlay for a GerbangJeda. Perbarui reads the gate's steps,
 * progress, text and details, copies them into a private RingDrawable, then invalidates the view.
 * Draw later paints the ring and the text from those copied fields. The view hides when there is
 * no gate, or when the gate is not running and no step failed, so Perbarui must be called again
 * whenever the gate changes.
 */
using System;
using System.Collections.Generic;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Cincin kemajuan jeda: tampil selama gerbang jeda berjalan atau bila ada langkah yang gagal.
/// </summary>
public sealed class CincinJeda : GraphicsView
{
    private readonly RingDrawable _cincin = new();

    public CincinJeda()
    {
        Drawable = _cincin;
        // Input transparency lets clicks and drags pass through the overlay to whatever lies
        // underneath.
        InputTransparent = true;
        // Starts hidden; only Perbarui makes it visible.
        IsVisible = false;
        HeightRequest = 190;
        WidthRequest = 260;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
    }

    public void Perbarui(GerbangJeda? gerbang)
    {
        if (gerbang == null)
        {
            Hide();
            return;
        }
        // One step with result Gagal is enough to mark the whole gate as failed, which keeps the
        // ring shown even after the gate stops running.
        bool gagal = false;
        IList<LangkahJeda> langkah = gerbang.Langkah;
        for (int i = 0; i < langkah.Count; i++)
        {
            if (langkah[i].Hasil == HasilPeriksa.Gagal)
                gagal = true;
        }
        if (!gerbang.Sedang && !gagal)
        {
            Hide();
            return;
        }
        // Kemajuan is used as a 0..1 fraction of the ring and is narrowed to float for drawing.
        _cincin.progress = (float)gerbang.Kemajuan;
        _cincin.failed = gagal;
        _cincin.StatusText = gerbang.Teks;
        _cincin.Details = gerbang.Rincian();
        // Works out to 1 − Kemajuan, clamped at zero: Kemajuan 0.4 gives 0.6, drawn as "0.6". A
        // failed gate shows "!" instead of this number.
        _cincin.remainingSeconds = gagal ? 0 : Math.Max(0, (1000.0 - gerbang.Kemajuan * 1000.0) / 1000.0);
        if (!IsVisible)
            IsVisible = true;
        Invalidate();
    }

    public void Hide()
    {
        if (IsVisible)
            IsVisible = false;
    }

    private sealed class RingDrawable : IDrawable
    {
        /// <summary>
        /// A full ring is drawn as 48 straight segments, so the arc grows in steps of 1/48.
        /// </summary>
        private const int Segmen = 48;

        public float progress;
        public bool failed;
        public double remainingSeconds;
        public string StatusText = "";
        public string Details = "";

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Below 40 units on either side, nothing at all is drawn.
            if (rect.Width < 40f || rect.Height < 40f)
                return;
            float ukuran = Math.Min(rect.Width, rect.Height);
            float cx = rect.Center.X;
            // All sizes scale with the shorter side: in a 190-high, 260-wide view, ukuran is 190,
            // the ring centre sits 64.6 below the top and the radius is 49.4.
            float cy = rect.Y + ukuran * 0.34f;
            float jari = ukuran * 0.26f;
            Color warna = failed ? Color.FromArgb("#FF5A5A") : Theme.Current.Accent;

            // A translucent backing disc, 1.35 times the ring radius, sits behind the ring and its
            // countdown.
            canvas.FillColor = Theme.Current.PageBg.WithAlpha(0.88f);
            canvas.FillEllipse(cx - jari * 1.35f, cy - jari * 1.35f, jari * 2.7f, jari * 2.7f);

            // Lintasan penuh, lalu busur kemajuan di atasnya.
            canvas.StrokeLineCap = LineCap.Butt;
            canvas.StrokeSize = ukuran * 0.045f;
            canvas.StrokeColor = Theme.Current.Control;
            GambarBusur(canvas, cx, cy, jari, 0f, 1f);
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeColor = warna;
            // A failed gate draws the coloured arc all the way round, whatever the progress.
            GambarBusur(canvas, cx, cy, jari, 0f, failed ? 1f : progress);

            canvas.FontColor = failed ? warna : Theme.Current.TextPrimary;
            canvas.FontSize = ukuran * 0.19f;
            canvas.DrawString(failed ? "!" : remainingSeconds.ToString("0.0"),
                rect.X, cy - ukuran * 0.12f, rect.Width, ukuran * 0.24f,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0f);

            canvas.FontColor = warna;
            canvas.FontSize = 12f;
            // The status row starts at 66% of ukuran below the top, and the details row sits
            // directly 34 units below it.
            canvas.DrawString(StatusText ?? "",
                rect.X + 6f, rect.Y + ukuran * 0.66f, rect.Width - 12f, 34f,
                HorizontalAlignment.Center, VerticalAlignment.Top, TextFlow.ClipBounds, 0f);

            canvas.FontColor = Theme.Current.TextDim;
            canvas.FontSize = 10f;
            canvas.DrawString(Details ?? "",
                rect.X + 6f, rect.Y + ukuran * 0.66f + 34f, rect.Width - 12f, 46f,
                HorizontalAlignment.Center, VerticalAlignment.Top, TextFlow.ClipBounds, 0f);
        }

        /// <summary>Busur searah jarum jam mulai dari atas, dari fraksi <paramref name="dari"/> ke <paramref name="sampai"/>.</summary>
        private static void GambarBusur(ICanvas canvas, float cx, float cy, float jari, float dari, float sampai)
        {
            // Spans of 0.001 or less draw nothing.
            if (sampai - dari <= 0.001f)
                return;
            // Fractions are rounded to whole segments. Progress 0.5 gives segments 0 to 24, a half
            // ring from the top down the right side to the bottom. Progress 0.01 rounds to 0 and
            // draws nothing.
            int awal = (int)Math.Round((double)(dari * Segmen));
            int akhir = (int)Math.Round((double)(sampai * Segmen));
            // Clamps fractions above 1 to a full ring.
            if (akhir > Segmen)
                akhir = Segmen;
            float xSebelum = 0f;
            float ySebelum = 0f;
            for (int i = awal; i <= akhir; i++)
            {
                // The angle starts at −π/2, the top of the circle; with screen y pointing down,
                // growing angles run clockwise.
                double sudut = -Math.PI / 2 + i / (double)Segmen * Math.PI * 2;
                float x = cx + (float)(Math.Cos(sudut) * jari);
                float y = cy + (float)(Math.Sin(sudut) * jari);
                // Each point after the first is joined to the previous one, so n+1 points produce
                // n lines.
                if (i > awal)
                    canvas.DrawLine(xSebelum, ySebelum, x, y);
                xSebelum = x;
                ySebelum = y;
            }
        }
    }
}
