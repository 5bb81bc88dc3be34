using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrorio.Core.PhoneInspector.Abstractions
{
    /// <summary>Hasil rekonsiliasi: nilai terpilih + analisis perbedaan antar sumber.</summary>
    public sealed class Reconciled<T>
    {
        public T? Value { get; init; }
        public Confidence Confidence { get; init; }
        public IReadOnlyList<SourceRef> Sources { get; init; } = Array.Empty<SourceRef>();
        /// <summary>True bila ada sumber yang berbeda — naikkan kehati-hatian untuk operasi ubah.</summary>
        public bool HasDisagreement { get; init; }
        /// <summary>nilai → daftar sumber yang mendukung. Kosong jika tidak ada perbedaan.</summary>
        public Dictionary<T, List<string>> Variants { get; init; } = new();
        /// <summary>Nilai pilihan tiap sumber (untuk tampil "A:..., B:..., C:...").</summary>
        public Dictionary<string, T?> PerSource { get; init; } = new();
        /// <summary>Sumber yang terbaca = "confirmed:...". True hanya bila ≥2 sumber setuju dan tak ada yang memberi nilai berbeda.</summary>
        public bool Confirmed { get; init; }
        /// <summary>
        /// The winning value even when not confirmed; Value stays default unless Confirmed, so the
        /// UI reads this one.
        /// </summary>
        public T? AnyValue { get; init; }
        /// <summary>Teks ringkas yang ditampilkan di UI.</summary>
        public string Display
        {
            // Order matters: unconfirmed first, so a conflict also shows as "possible:" because
            // Confirmed is never set when values differ.
            get
            {
                if (!Confirmed)
                    return AnyValue is null ? "needs:collect" : $"possible:{AnyValue}";
                if (!HasDisagreement)
                    return $"confirmed:{AnyValue}";
                // Each entry reads "sources:[value]"; Variants is only filled when values differ.
                var parts = Variants.Select(v => $"{string.Join(",", v.Value)}:[{v.Key}]");
                return "conflict: " + string.Join("  vs  ", parts);
            }
        }
    }

    public interface IReconciler
    {
        /// <summary>
        /// intended may be null; actual and every probe must carry at least one source, since the
        /// per-source map reads Sources[0].
        /// </summary>
        Reconciled<T> Reconcile<T>(Evidence<T>? intended, Evidence<T> actual, IReadOnlyList<Evidence<T>> probes);
    }
}
