using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Engine
{
    public sealed class Reconciler : IReconciler
    {
        /// <summary>
        /// Semua sumber mengukur nilai yang sama → "confirmed";
        /// ada sumber yang berbeda → nilai terpilih tetap ada, flag HasDisagreement naik.
        /// </summary>
        public Reconciled<T> Reconcile<T>(Evidence<T>? intended, Evidence<T> actual, IReadOnlyList<Evidence<T>> probes)
        {
            // Null and unknown evidence is dropped before grouping, so it never counts toward
            // agreement or the two-source rule.
            var all = new[] { intended, actual }.Concat(probes)
                        .Where(e => e is not null)
                        .Cast<Evidence<T>>()
                        .Where(e => e.IsKnown)
                        .ToList();
            // With nothing known the result is "needs:collect" and PerSource stays empty.
            if (all.Count == 0)
                return new Reconciled<T>
                {
                    Value = default,
                    AnyValue = default,
                    Confidence = Confidence.Unknown,
                    Confirmed = false,
                    HasDisagreement = false
                };
            // Kelompokkan per nilai (perbedaan dianggap material, tetap dilaporkan)
            var groups = all.GroupBy(e => e.Value!).ToList();
            var hasDiff = groups.Count > 1;
            Evidence<T>? winning = null;
            Dictionary<T, List<string>> variants = new();
            var order = new[] { Confidence.High, Confidence.Medium, Confidence.Low, Confidence.Unknown };
            if (!hasDiff)
            {
                // All values are equal, so the winner takes the best confidence and the sources of
                // every item.
                winning = new Evidence<T>(groups[0].Key, Availability.Known, all.OrderBy(a => Array.IndexOf(order, a.Confidence)).First().Confidence, all.SelectMany(a => a.Sources).ToList(), DateTimeOffset.UtcNow);
            }
            else
            {
                // Pemenang: grup terbesar; seri → confidence tertinggi
                // The largest group wins; on a tie, the group holding the best confidence wins.
                // Example: two Low readings beat one High.
                var ranked = groups.OrderByDescending(g => g.Count())
                                   .ThenBy(g => g.Min(a => Array.IndexOf(order, a.Confidence)))
                                   .ToList();
                var top = ranked[0];
                // The merged winner takes the best confidence in its group and the sources of
                // every member.
                winning = new Evidence<T>(top.Key, Availability.Known, top.OrderBy(a => Array.IndexOf(order, a.Confidence)).First().Confidence, top.SelectMany(a => a.Sources).ToList(), DateTimeOffset.UtcNow);
                foreach (var g in groups)
                    variants[g.Key] = g.SelectMany(a => a.Sources.Select(s => $"{s.Channel}: {s.RawOutput ?? ""}")).ToList();
            }
            var dict = new Dictionary<string, T?>();
            // Keyed by each item's first layer, including unknown evidence; a later item with the
            // same layer overwrites an earlier one, probes last.
            dict[actual.Sources[0].Channel.ToString()] = actual.Value;
            if (intended is not null) dict[intended.Sources[0].Channel.ToString()] = intended.Value;
            foreach (var p in probes) dict[p.Sources[0].Channel.ToString()] = p.Value;
            // Confirmed: ada yg ditetapkan/terbaca, bersumber ≥2, DAN tidak ada nilai yang berbeda
            var confirmed = !hasDiff && all.Any() && all.SelectMany(a => a.Sources).Count() >= 2;
            return new Reconciled<T>
            {
                Value = confirmed ? winning!.Value : default,
                AnyValue = winning is null ? default : winning.Value,
                Confidence = winning?.Confidence ?? Confidence.Unknown,
                Confirmed = confirmed,
                Sources = winning?.Sources ?? Array.Empty<SourceRef>(),
                HasDisagreement = hasDiff,
                Variants = variants,
                PerSource = dict
            };
        }
    }
}
