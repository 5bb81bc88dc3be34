/*
 * Serves one pack held in memory through a ValrorioPackReader, where each brand name in the pack
 * reads as "method/brand". Methods() lists the distinct methods from brand names alone,
 * List(method) turns that method's brands into ReferenceEntry objects and caches the list per
 * method, and ReadText then reads one entry's text. ReadText works only on entry objects that List
 * on this same instance returned, because it finds the slot by the object itself. Read failures
 * come back as an error string, not an exception.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Reference
{
    /// <summary>
    /// A reference library read live from its pack one brand at a time, so
    /// that only the entries of the method asked for are listed.
    /// </summary>
    public sealed class PackReferenceSource
    {
        private readonly byte[] m_pack;
        private readonly ValrorioPackReader m_reader;
        private uint m_generation;

        // Entry to its slot in the pack, so its text can be read later.
        private readonly Dictionary<ReferenceEntry, uint> m_slotOf = new Dictionary<ReferenceEntry, uint>();
        /// <summary>
        /// Keyed case-insensitively, so "abc" and "ABC" get the same cached list object, and every
        /// caller shares that instance.
        /// </summary>
        private readonly Dictionary<string, IList<ReferenceEntry>> m_entriesMemo
            = new Dictionary<string, IList<ReferenceEntry>>(StringComparer.OrdinalIgnoreCase);

        public PackReferenceSource(byte[] packBytes)
        {
            if (packBytes == null || packBytes.Length == 0)
                throw new ArgumentException("Gumpalan pack kosong.", "packBytes");
            m_pack = packBytes;
            m_reader = new ValrorioPackReader(new MemoryPackSource(m_pack));
        }

        /// <summary>
        /// Stored and returned only; nothing in this class reads or changes it.
        /// </summary>
        public uint Generation { get { return m_generation; } set { m_generation = value; } }
        public int EntryCount { get { return m_reader.EntryCount; } }
        public int PackBytes { get { return m_pack.Length; } }
        public DateTimeOffset Published { get { return m_reader.Published; } }

        /// <summary>Distinct methods, read from the TOC alone — no entry is touched.</summary>
        public IList<string> Methods()
        {
            List<string> methods = new List<string>();
            foreach (ValrorioPackBrand b in m_reader.Brands)
            {
                string method = MethodOf(b.Name);
                // A brand name with no slash has no method, so it never shows up here.
                if (method.Length == 0) continue;
                bool seen = false;
                // Linear, case-insensitive de-duplication keeps the first spelling seen.
                for (int i = 0; i < methods.Count; i++)
                {
                    if (String.Equals(methods[i], method, StringComparison.OrdinalIgnoreCase)) { seen = true; break; }
                }
                if (!seen) methods.Add(method);
            }
            methods.Sort(StringComparer.OrdinalIgnoreCase);
            return methods;
        }

        /// <summary>Entries of one method, in file order. Reads only that method's own brand.</summary>
        public IList<ReferenceEntry> List(string method)
        {
            // A null or empty method matches brands whose names have no slash, since MethodOf
            // gives "" for those, even though Methods never lists them.
            if (method == null) method = String.Empty;
            IList<ReferenceEntry> cached;
            if (m_entriesMemo.TryGetValue(method, out cached)) return cached;

            List<ReferenceEntry> list = new List<ReferenceEntry>();
            foreach (ValrorioPackBrand b in m_reader.Brands)
            {
                if (!String.Equals(MethodOf(b.Name), method, StringComparison.OrdinalIgnoreCase)) continue;

                string brand = BrandOf(b.Name);
                IList<string> names = m_reader.ReadBrandEntryNames(b);
                for (int j = 0; j < names.Count; j++)
                {
                    ReferenceEntry entry = new ReferenceEntry();
                    // An empty part after the slash, as in "ABC/", falls into the NoBrand bucket.
                    entry.Brand = brand.Length == 0 ? ReferenceLibrary.NoBrand : brand;
                    entry.Name = names[j];
                    ReferenceSet.SplitName(entry.Name, out entry.DeviceType, out entry.Problem);
                    // Names are counted on from the brand's first slot: with FirstEntry 10, the
                    // third name (j = 2) gets slot 12.
                    m_slotOf[entry] = b.FirstEntry + (uint)j;
                    list.Add(entry);
                }
            }
            m_entriesMemo[method] = list;
            return list;
        }

        /// <summary>
        /// Reads one entry's text, forwarding any integrity failure rather than
        /// returning an empty body that would look like a legitimate file.
        /// </summary>
        public string ReadText(ReferenceEntry entry, out string error)
        {
            error = null;
            if (entry == null) { error = "Tidak ada entri yang dipilih."; return null; }
            uint slot;
            // The lookup goes by object identity, so an entry built elsewhere, or by another
            // instance, has no slot even when its fields are equal.
            if (!m_slotOf.TryGetValue(entry, out slot))
            {
                error = "Entri ini berasal dari paket referensi yang sudah tidak berlaku. Muat ulang daftarnya.";
                return null;
            }
            // Any exception from the reader becomes the error text, and null is returned.
            try { return m_reader.ReadEntry(slot); }
            catch (Exception ex)
            {
                error = "Entri tidak dapat dibaca dari paket referensi: " + ex.Message;
                return null;
            }
        }

        private static string MethodOf(string brandName)
        {
            if (String.IsNullOrEmpty(brandName)) return String.Empty;
            // Splits at the first slash: "A/B/C" gives method "A".
            int slash = brandName.IndexOf('/');
            return slash >= 0 ? brandName.Substring(0, slash) : String.Empty;
        }

        private static string BrandOf(string brandName)
        {
            if (String.IsNullOrEmpty(brandName)) return String.Empty;
            int slash = brandName.IndexOf('/');
            // The same split gives brand "B/C", and a name with no slash is returned whole.
            return slash >= 0 ? brandName.Substring(slash + 1) : brandName;
        }
    }
}
