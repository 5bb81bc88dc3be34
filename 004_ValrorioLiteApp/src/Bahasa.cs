/*
 * Keeps one app-wide current BahasaKind in a static field, readable anywhere through Kini.
 */
using System.Collections.Generic;

namespace Valrorio.Lite.App;

public static partial class Bahasa
{
    private const string LanguageKey = "valrorio.bahasa";
    private static BahasaKind currentKind;
    public static BahasaKind Kini
    {
        get => currentKind;
        // Only members of Bahasa can change the current kind.
        private set => currentKind = value;
    }
}
