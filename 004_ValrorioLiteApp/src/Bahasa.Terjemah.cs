using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App;

//   Bilingual UI: the app speaks Indonesian or English. Two pieces:
//
//     - Bahasa.Translate(teks)  - C# programmatic strings. Only the DISPLAY passes
//       through Translate. Pass a string literal directly.
//     - {l:T Teks=...}  - XAML text.
//
//   The translation table is an Indonesian->English dictionary; anything not
//   in it stays Indonesian (safe fallback). The choice is persisted.

public static partial class Bahasa
{
    private static readonly Dictionary<string, string> translations = BuatTabel();

    public static bool Inggris => Kini == BahasaKind.Inggris;

    /// <summary>Persisted language. Default Indonesia (valrorio.bahasa absent / not 1).</summary>
    public static BahasaKind Tersimpan
    {
        // Any preference read failure falls back to Indonesian, so a missing or unreadable store
        // never blocks startup; only the stored value 1 selects English.
        get { try { if (Preferences.Default.Get(LanguageKey, 0) == 1) return BahasaKind.Inggris; } catch (Exception) { } return BahasaKind.Indonesia; }
    }

    /// <summary>
    /// The choice is stored before Kini changes, and a failed write is swallowed, so the language
    /// still switches for this session even when it cannot be remembered.
    /// </summary>
    public static void Pakai(BahasaKind kind)
    {
        try { Preferences.Default.Set(LanguageKey, (int)kind); } catch (Exception) { }
        Kini = kind;
    }

    public static string Translate(string indonesia)
    {
        // Null and empty input come back unchanged, and in Indonesian mode the table is never
        // consulted.
        if (Kini == BahasaKind.Indonesia || string.IsNullOrEmpty(indonesia)) return indonesia;
        // Lookup is by the exact Indonesian literal, so a string built or edited at runtime misses
        // the table and stays Indonesian.
        return translations.TryGetValue(indonesia, out var en) ? en : indonesia;
    }

    /// <summary>Single Indonesian->English lookup independent of the active language
    /// (returns the input unchanged when no translation exists).</summary>
    public static string TranslateAlways(string indonesia)
    {
        // Unlike Translate this ignores Kini, so callers get English even while the interface is
        // Indonesian.
        if (string.IsNullOrEmpty(indonesia)) return indonesia;
        return translations.TryGetValue(indonesia, out var en) ? en : indonesia;
    }

    private sealed class TranslationTable : Dictionary<string, string>
    {
        public TranslationTable(IEqualityComparer<string> comparer) : base(comparer)
        {
        }

        public void SetTranslation(string indonesia, string english)
        {
            // The indexer overwrites, so a duplicate Indonesian key keeps the last English text
            // instead of throwing as Add would.
            base[indonesia] = english;
        }
    }
}

/// <summary>XAML markup: <c>{l:T ...}</c> resolves the Indonesian literal to the active language.</summary>
[ContentProperty(nameof(Teks))]
public sealed class TExtension : IMarkupExtension<string>
{
    public string Teks { get; set; }
    /// <summary>
    /// Translation happens once, when the XAML loads; pages already built keep their text after
    /// Pakai switches language.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider) => Bahasa.Translate(Teks);
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
    {
        return ProvideValue(serviceProvider);
    }
}
