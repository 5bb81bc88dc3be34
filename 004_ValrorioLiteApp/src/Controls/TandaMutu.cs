using Valrorio.Lite.App;
using Microsoft.Maui.Controls.Shapes;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Warna dan lencana mutu untuk atribut NET, VALUE, COMPNT dan SCHEMA.
/// <see cref="Lencana"/> membuat bingkai bersudut 3 dp dengan warna dari <see cref="Latar"/>
/// dan <see cref="Teks"/>, serta tooltip berisi judul dan nilai mutunya.
/// </summary>
public static class TandaMutu
{
    /// <summary>
    /// Warna latar untuk nilai mutu yang sudah dibakukan lewat <see cref="Baku"/>.
    /// </summary>
    public static Color Latar(string mutu) => Baku(mutu) switch
    {
        "LENGKAP" or "ADA" => Theme.Current.AccentDeep,
        "SEBAGIAN" or "MINIM" => Theme.Current.WarnBgDeep,
        "ASAL" or "MAYORITAS ASAL" => Theme.Current.DangerBg,
        _ => Theme.Current.ControlQuiet,
    };

    /// <summary>
    /// Text color for a quality value, paired with Latar: the same normalized values map to the
    /// matching foreground, and anything unrecognized (including empty) falls to the dim text
    /// color.
    /// </summary>
    public static Color Teks(string mutu) => Baku(mutu) switch
    {
        "LENGKAP" or "ADA" => Theme.Current.AccentText,
        "SEBAGIAN" or "MINIM" => Theme.Current.WarnAccent,
        "ASAL" or "MAYORITAS ASAL" => Theme.Current.Danger,
        _ => Theme.Current.TextDim,
    };

    /// <summary>
    /// Bentuk baku nilai mutu: dipangkas, huruf besar, spasi dan tab berurutan dijadikan satu spasi.
    /// </summary>
    public static string Baku(string? mutu)
    {
        // Null and empty both give "", which matches no case in Latar or Teks and so gets the
        // quiet default colors.
        if (string.IsNullOrEmpty(mutu)) return "";
        char[] pembatas = { ' ', '\t' };
        // Splitting on space and tab with empty entries removed collapses runs, so " mayoritas\t
        // asal " becomes "MAYORITAS ASAL" and still matches the two-word case.
        string[] ruas = mutu.Trim().ToUpperInvariant()
            .Split(pembatas, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", ruas);
    }

    /// <summary>Nama atribut mutu: NET &middot; VALUE &middot; COMPNT &middot; SCHEMA.</summary>
    public static readonly string[] Nama = { "NET", "VALUE", "COMPNT", "SCHEMA" };

    /// <summary>Label SCHEMA bila ada skema.</summary>
    public static readonly string SkemaAda = Bahasa.Translate("ADA");

    /// <summary>Label SCHEMA bila tidak ada skema.</summary>
    public static readonly string SkemaTiada = Bahasa.Translate("TIDAK ADA");

    /// <summary>
    /// Lencana mutu: bingkai bersudut 3 dp beralaskan warna mutu, judul tebal di tengah,
    /// tooltip berisi judul dan nilai mutunya.
    /// </summary>
    public static Border Lencana(string judul, string? mutu, double ukuranHuruf)
    {
        var label = new Label
        {
            Text = judul,
            FontSize = ukuranHuruf,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5,
            TextColor = Teks(mutu ?? ""),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };
        var bingkai = new Border
        {
            Padding = new Thickness(4, 1),
            Stroke = Colors.Transparent,
            StrokeThickness = 0,
            BackgroundColor = Latar(mutu ?? ""),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(3) },
            Content = label,
        };
        // Tooltip reads "judul — mutu", or "judul — —" when mutu is null or empty; the raw mutu is
        // shown, not the normalized form.
        ToolTipProperties.SetText(bingkai, judul + " — " + ((mutu ?? "").Length > 0 ? mutu : "—"));
        return bingkai;
    }
}
