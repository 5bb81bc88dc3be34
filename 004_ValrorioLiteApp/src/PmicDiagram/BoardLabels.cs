using System;
using System.Collections.Generic;
using Valrorio.Lite.App.BoardViewer;

// Teks label pad dan jaringan untuk katalog dan tooltip papan.

namespace PmicDiagram;

internal static class BoardLabels
{
    // Paling banyak sekian komponen lain ditulis; sisanya cukup dihitung "+n".
    private const int MaksKomponen = 8;

    // "U1401  pin D2". Nama kosong = komponen tak dinamai → teks kosong.
    public static string PadLabel (Pad pad)
    {
        // A pad on an unnamed component gives an empty label. NetLabel then shows the net without
        // a component prefix.
        if (pad == null || pad.Component == null || pad.Component.Name.Length == 0) return "";
        return pad.Component.Name + (pad.Pin.Length > 0 ? "  pin " + pad.Pin : "");
    }

    // Teks satu kotak di katalog: komponen, pin, jaringan — lalu isi jaringannya, supaya
    // operator bisa memburu ujung jalur.
    public static string NetLabel (NetInfo net, Pad pad)
    {
        string label = PadLabel(pad);
        string lain = OtherComponents(net, pad);
        // The pad count is the net's full pad count, including the pad being labelled.
        return (label.Length > 0 ? label + "  ·  " : "") + net.Name + " — " + net.Pads.Count.ToString() + " pad" +
               (lain.Length > 0 ? "  ·  " + lain : "");
    }

    // Ujung-ujung jaringan itu ke mana: "JW21, D14, N2 +5". Urutan file, satu komponen satu
    // kali, komponen sendiri dilewati.
    public static string OtherComponents (NetInfo net, Pad pad)
    {
        List<string> list = new List<string>();
        string sendiri = pad != null && pad.Component != null ? pad.Component.Name : "";
        int n = 0;
        for (int i = 0; i < net.Pads.Count; i++)
        {
            Pad p = net.Pads[i];
            if (p == null || p.Component == null) continue;
            string nama = p.Component.Name;
            // The labelled pad's own component is skipped, ignoring case. Components without a
            // name are never listed.
            if (nama.Length == 0 || string.Equals(nama, sendiri, StringComparison.OrdinalIgnoreCase)) continue;
            bool ada = false;
            for (int j = 0; j < list.Count; j++)
                if (string.Equals(list[j], nama, StringComparison.OrdinalIgnoreCase))
                {
                    ada = true;
                    break;
                }
            if (ada) continue;
            // At most 8 names are listed. Components past the limit go into the "+n" count instead
            // of the written names.
            if (list.Count >= MaksKomponen) n++;
            list.Add(nama);
        }
        string hasil = string.Join(", ", list.GetRange(0, Math.Min(list.Count, MaksKomponen)));
        // Example: 11 other components give the first 8 names and then " +3".
        if (n > 0) return hasil + " +" + n.ToString();
        return hasil;
    }
}
