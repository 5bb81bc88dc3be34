/*
 * Produces placeholder data for demo mode. Build returns one reference entry for each of 12 brand
 * and model pairs times 4 problems, 48 entries in all, each named with the Marker prefix. TextFor
 * returns a sample level file: a '#' line carrying the Marker, then one "level;value" line per
 * entry in Levels.
 */
using System.Globalization;
using Valrorio.Reference;

namespace Valrorio.Lite.App.Services;

public static class DemoReferenceCatalog
{
    public const string Marker = "DEMO · ";

    /// <summary>
    /// Entry names follow the pattern "DEMO · Oppo A16 — Boot Loop".
    /// </summary>
    public static IList<ReferenceEntry> Build()
    {//Satu entry untuk tiap kombinasi PALSU gagasan Merk × Tipe × Masalah
        List<ReferenceEntry> entries = new List<ReferenceEntry>();
        Add(entries, "Xiaomi", "Redmi 9A");
        Add(entries, "Xiaomi", "Redmi Note 8");
        Add(entries, "Xiaomi", "Redmi 10C");
        Add(entries, "Oppo", "A16");
        Add(entries, "Oppo", "A57");
        Add(entries, "Oppo", "A3s");
        Add(entries, "Vivo", "Y12");
        Add(entries, "Vivo", "Y21");
        Add(entries, "Infinix", "Smart 6");
        Add(entries, "Infinix", "Hot 11");
        Add(entries, "Samsung", "A10s");
        Add(entries, "Samsung", "A03");
        return entries;
    }

    static readonly string[] Problems =
    {
        "Completely Dead", "Not Charging", "Boot Loop", "Overheating"
    };

    /// <summary>
    /// "ACTIVE" in any letter case picks FlatActive; any other folder name, null included, picks
    /// FlatPassive. Values use three decimals with a dot, so the first passive line is
    /// "VLCD;0.489".
    /// </summary>
    public static string TextFor(string methodFolder)
    {
        double[] values = string.Equals(methodFolder, "ACTIVE", StringComparison.OrdinalIgnoreCase) ? FlatActive : FlatPassive;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("# ").Append(Marker).Append("sample file — not a measurement of any unit").Append('\n');
        for (int i = 0; i < Levels.Length; i++)
        {
            sb.Append(Levels[i]).Append(';').Append(values[i].ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Values are taken by the same index as Levels, so both value arrays must keep at least as
    /// many entries as Levels.
    /// </summary>
    static readonly string[] Levels = { "VLCD", "VBL", "LCDRST", "VGH", "VGL", "AVDD" };

    static readonly double[] FlatPassive = { 0.489, 0.512, 0.497, 0.505, 0.494, 0.501 };
    static readonly double[] FlatActive = { 1.792, 1.815, 1.780, 1.805, 1.795, 1.788 };

    static void Add(IList<ReferenceEntry> list, string brand, string type)
    {
        for (int i = 0; i < Problems.Length; i++)
        {
            ReferenceEntry entry = new ReferenceEntry();
            entry.Brand = brand;
            entry.DeviceType = type;
            entry.Problem = Problems[i];
            entry.Name = Marker + brand + " " + type + " — " + Problems[i];
            list.Add(entry);
        }
    }
}
