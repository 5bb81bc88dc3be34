using System;
using System.Collections.Generic;

namespace Valrorio.Reference
{
    /// <summary>
    /// Selection logic over the flat entry list produced from the reference
    /// archive. Pure functions only: the archive decode stays in the application
    /// layer.
    /// </summary>
    /// <remarks>
    /// Entries with and without a brand prefix coexist in one list, so every
    /// query here — and the empty-sentinel checks in the application layer — must
    /// treat ReferenceLibrary.NoBrand as the literal "no brand" bucket, exactly
    /// as the archive selector does.
    /// </remarks>
    public static class ReferenceLibrary
    {
        /// <summary>
        /// Display sentinel for an entry archived with an empty brand prefix.
        /// </summary>
        public const string NoBrand = "(TANPA MEREK)";

        /// <summary>
        /// Distinct, case-insensitively sorted brands present in entries. Null entries yield an empty list and do not throw.
        /// </summary>
        /// <param name="entries">list of entries</param>
        /// <returns>sorted brands</returns>
        public static IList<string> Brands(IList<ReferenceEntry> entries)
        {
            // The first spelling seen is kept, so "Acme" and "ACME" show as one brand.
            List<string> brands = new List<string>();
            if (entries == null) return brands;
            for (int i = 0; i < entries.Count; i++)
            {
                // A null entry in the list throws here; only a null list is handled.
                if (!Contains(brands, entries[i].Brand)) brands.Add(entries[i].Brand);
            }
            brands.Sort(StringComparer.OrdinalIgnoreCase);
            return brands;
        }

        /// <summary>
        /// Distinct, case-insensitively sorted device types for the given brand. Null brand or entries yields an empty list.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="brand">brand scope</param>
        /// <returns>sorted device types</returns>
        public static IList<string> DeviceTypes(IList<ReferenceEntry> entries, string brand)
        {
            List<string> types = new List<string>();
            // A null brand gives nothing; to list entries with no brand, pass NoBrand.
            if (entries == null || brand == null) return types;
            for (int i = 0; i < entries.Count; i++)
            {
                // Comparison ignores case, matching the way Brands merged spellings, so any brand
                // it returned finds its entries.
                if (!StringEquals(entries[i].Brand, brand)) continue;
                if (!Contains(types, entries[i].DeviceType)) types.Add(entries[i].DeviceType);
            }
            types.Sort(StringComparer.OrdinalIgnoreCase);
            return types;
        }

        /// <summary>
        /// Distinct, case-insensitively sorted problem names for the given brand and device type. Null brand, deviceType, or entries yields an empty list.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="brand">brand scope</param>
        /// <param name="deviceType">device type scope</param>
        /// <returns>sorted problems</returns>
        public static IList<string> ProblemsFor(IList<ReferenceEntry> entries, string brand, string deviceType)
        {
            List<string> problems = new List<string>();
            if (entries == null || brand == null || deviceType == null) return problems;
            for (int i = 0; i < entries.Count; i++)
            {
                // Brand and device type must both match; the same device type under another brand
                // is a separate scope.
                if (!StringEquals(entries[i].Brand, brand)) continue;
                if (!StringEquals(entries[i].DeviceType, deviceType)) continue;
                if (!Contains(problems, entries[i].Problem)) problems.Add(entries[i].Problem);
            }
            problems.Sort(StringComparer.OrdinalIgnoreCase);
            return problems;
        }

        /// <summary>
        /// First entry matching the triple, compared case-insensitively. Returns null when no match is found or entries is null; never throws.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="brand">brand to match</param>
        /// <param name="deviceType">device type to match</param>
        /// <param name="problem">problem to match</param>
        /// <returns>first matching entry, or null</returns>
        public static ReferenceEntry Find(IList<ReferenceEntry> entries, string brand, string deviceType, string problem)
        {
            if (entries == null) return null;
            for (int i = 0; i < entries.Count; i++)
            {
                // Null arguments are not refused: String.Equals with two nulls is true, so a null
                // brand here matches only entries whose Brand is null.
                if (!StringEquals(entries[i].Brand, brand)) continue;
                if (!StringEquals(entries[i].DeviceType, deviceType)) continue;
                if (!StringEquals(entries[i].Problem, problem)) continue;
                // If the triple occurs more than once, the earliest entry in list order wins.
                return entries[i];
            }
            return null;
        }

        /// <summary>
        /// Subset of entries whose Brand case-insensitively equals <paramref name="kunci"/>, in source order. Null <paramref name="entries"/> or <paramref name="kunci"/> yields an empty list, never NoBrand defaulting: pass NoBrand explicitly to isolate the sentinel bucket.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="kunci">brand key, or null for an empty result</param>
        /// <returns>filtered entries</returns>
        public static IList<ReferenceEntry> UntukKunci(IList<ReferenceEntry> entries, string kunci)
        {
            List<ReferenceEntry> hasil = new List<ReferenceEntry>();
            // Null is never turned into NoBrand here, so a missing key and the no-brand bucket
            // stay distinct.
            if (entries == null || kunci == null) return hasil;
            for (int i = 0; i < entries.Count; i++)
            {
                // List order is kept, so for a list from PackReferenceSource.List the result is
                // still in pack order.
                if (StringEquals(entries[i].Brand, kunci)) hasil.Add(entries[i]);
            }
            return hasil;
        }

        /// <summary>
        /// True when any entry Brand case-insensitively equals <paramref name="kunci"/>. Null <paramref name="entries"/> or <paramref name="kunci"/> return false, never NoBrand defaulting, so this can distinguish the empty sentinel from a missing key.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="kunci">brand key, or null for false</param>
        /// <returns>whether any entry matches</returns>
        public static bool PunyaKunci(IList<ReferenceEntry> entries, string kunci)
        {
            if (entries == null || kunci == null) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (StringEquals(entries[i].Brand, kunci)) return true;
            }
            return false;
        }

        /// <summary>
        /// Distinct, case-insensitively sorted Name values from entries whose Brand case-insensitively equals <paramref name="kunci"/>. Null entries or key yields an empty list.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="kunci">brand key, or null for an empty result</param>
        /// <returns>sorted distinct names</returns>
        public static IList<string> Nama(IList<ReferenceEntry> entries, string kunci)
        {
            List<string> hasil = new List<string>();
            if (entries == null || kunci == null) return hasil;
            for (int i = 0; i < entries.Count; i++)
            {
                if (!StringEquals(entries[i].Brand, kunci)) continue;
                // Names that differ only in case are merged; the first spelling is kept.
                if (!Contains(hasil, entries[i].Name)) hasil.Add(entries[i].Name);
            }
            hasil.Sort(StringComparer.OrdinalIgnoreCase);
            return hasil;
        }

        /// <summary>
        /// First entry whose Brand case-insensitively equals <paramref name="kunci"/> and whose Name equals <paramref name="nama"/> case-insensitively. Null entries returns null.
        /// </summary>
        /// <param name="entries">entry list</param>
        /// <param name="kunci">brand key</param>
        /// <param name="nama">entry name</param>
        /// <returns>matching entry, or null</returns>
        public static ReferenceEntry CariNama(IList<ReferenceEntry> entries, string kunci, string nama)
        {
            if (entries == null) return null;
            for (int i = 0; i < entries.Count; i++)
            {
                // Unlike Nama, a null kunci is not refused; it matches only entries whose Brand is
                // null.
                if (!StringEquals(entries[i].Brand, kunci)) continue;
                if (!StringEquals(entries[i].Name, nama)) continue;
                return entries[i];
            }
            return null;
        }

        private static bool StringEquals(string a, string b)
        {
            // All selection here ignores case through this one helper, so it must agree with the
            // comparer used for sorting.
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(IList<string> haystack, string value)
        {
            // A linear scan keeps the first spelling; the lists it checks are per-brand and short.
            for (int i = 0; i < haystack.Count; i++)
            {
                if (String.Equals(haystack[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
