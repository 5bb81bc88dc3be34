using System.Net;

namespace Valrorio.Lite.App.Analysis;

/// <summary>Halaman HTML pengganti bila laporan analisa gagal dirakit.</summary>
public static class AnalisisHtml
{
    /// <summary>Halaman pesan: langkah yang gagal dan rincian galatnya (di-escape).</summary>
    public static string Gagal(string langkah, string rincian)
    {
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>body{font-family:system-ui,Segoe UI,Roboto,Arial,sans-serif;margin:24px}"
            + "pre{white-space:pre-wrap;font-size:11px;opacity:.75}</style></head><body><h3>"
            + WebUtility.HtmlEncode(Bahasa.Translate("Gagal ") + (langkah ?? "")) + "</h3><pre>" + WebUtility.HtmlEncode(rincian ?? "")
            + "</pre></body></html>";
    }
}
