using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    public enum JenisBaris
    {
        Merek = 0,
        Tipe = 1,
        Pilihan = 2,
    }

    /// <summary>Sorot net yang dipilih di tampilan skema (lewat fungsi JS <c>sorotLuar</c>).</summary>
    private async void SelectNetsAsync(IList<string> values, string argument)
    {
        // Skips while a highlight is being applied or before the web view and file exist.
        if (isApplyingHighlight || datasheetWeb is null || currentPmicFile is null)
            return;

        var sb = new StringBuilder();
        if (values != null)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (string.IsNullOrEmpty(values[i]))
                    continue;
                if (sb.Length > 0)
                    sb.Append('\u0001');
                sb.Append(values[i]);
            }
        }

        try
        {
            await datasheetWeb.EvaluateJavaScriptAsync(
                "sorotLuar(" + QuoteJsString(sb.ToString()) + "," + QuoteJsString(argument ?? "") + ")");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Muat di latar belakang, lalu segarkan indeks dan baris bila permintaan masih yang terbaru.</summary>
    private async void LoadBoardAsync(object token)
    {
        var job = new SocIndexJob();
        job.catalog = token;
        try
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the refresh below runs
                // on the UI thread.
                await Task.Run(job.Run).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // In finally so the flag is cleared even when the background run throws, which is
            // swallowed above.
            isCatalogLoading = false;
        }

        // Only the latest request may refresh the view; an older load that finishes after a newer
        // one has replaced pendingState returns here without touching the index or rows.
        if (!ReferenceEquals(pendingState, job.catalog))
            return;

        try
        {
            RefreshSocIndex();
            RebuildRows();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Cari paket papan untuk kunci dan tag tertentu; <c>null</c> bila tidak ada yang cocok.</summary>
    private async Task<PaketPapan?> FindPackageAsync(string key, string tag)
    {
        // No match from ApplyBoardAsync means no package is read.
        if (!await ApplyBoardAsync(key, tag))
            return null;

        PaketPapan paket = SumberKonten.Paket;
        return IsBoardMatch(paket, key, tag) ? paket : null;
    }
}
