/*
 * Per-field value statistics over a stream of parsed messages. Every message counts under its own
 * message type and under "" (the all-types rollup). Each field repetition counts once at SEG-F, and
 * when it has components or subcomponents also at SEG-F.C and SEG-F.C.S; empty values count as nulls.
 * Distinct values are tracked up to a cap, after which new values are no longer counted and the
 * snapshot is marked Overflowed (its DistinctCount is then a lower bound).
 */
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Analytics
{
    public sealed record ValueCount(string Value, long Count);

    public sealed record FieldStatSnapshot(string MessageType, string FieldPath, long TotalCount, long NullCount,
        long DistinctCount, IReadOnlyList<ValueCount> TopValues, bool Overflowed = false);

    /// <param name="maxDistinctValues">Distinct values tracked per field before it overflows.</param>
    /// <param name="topValueCount">Most frequent values kept in each snapshot.</param>
    /// <param name="maxValueLength">Longer values are cut to this length before counting.</param>
    public sealed class StreamingStatsAggregator(int maxDistinctValues, int topValueCount, int maxValueLength)
    {
        private sealed class FieldStats
        {
            public long Total, Nulls;
            public bool Overflowed;
            public readonly Dictionary<string, long> Values = new(StringComparer.Ordinal);
        }

        private readonly Dictionary<(string Type, string Path), FieldStats> _stats = [];

        public void Add(ParsedMessage message, string? messageType)
        {
            var e = message.Encoding;
            foreach (var segment in message.Segments)
            {
                for (var f = 1; f <= segment.FieldCount; f++)
                {
                    var path = $"{segment.Name}-{f}";
                    var raw = segment.GetFieldRaw(f);
                    // MSH-1/2 are the delimiters themselves, so they are never split.
                    if (segment.IsMsh && f <= 2) { Count(messageType, path, raw); continue; }
                    foreach (var rep in Hl7Value.SplitRepetitions(raw, e))
                    {
                        Count(messageType, path, rep);
                        if (!rep.Contains(e.ComponentSeparator) && !rep.Contains(e.SubcomponentSeparator)) continue;
                        var components = Hl7Value.SplitComponents(rep, e);
                        for (var c = 0; c < components.Length; c++)
                        {
                            Count(messageType, $"{path}.{c + 1}", components[c]);
                            if (!components[c].Contains(e.SubcomponentSeparator)) continue;
                            var subs = Hl7Value.SplitSubcomponents(components[c], e);
                            for (var s = 0; s < subs.Length; s++)
                                Count(messageType, $"{path}.{c + 1}.{s + 1}", subs[s]);
                        }
                    }
                }
            }
        }

        private void Count(string? messageType, string path, string value)
        {
            Tally("", path, value);
            if (!string.IsNullOrEmpty(messageType)) Tally(messageType, path, value);
        }

        private void Tally(string type, string path, string value)
        {
            if (!_stats.TryGetValue((type, path), out var stats)) _stats[(type, path)] = stats = new FieldStats();
            stats.Total++;
            if (value.Length == 0) { stats.Nulls++; return; }
            if (value.Length > maxValueLength) value = value[..maxValueLength];
            if (stats.Values.TryGetValue(value, out var n)) stats.Values[value] = n + 1;
            else if (stats.Values.Count < maxDistinctValues) stats.Values[value] = 1;
            else stats.Overflowed = true;
        }

        public IReadOnlyList<FieldStatSnapshot> Snapshot() =>
            _stats.Select(kv => new FieldStatSnapshot(kv.Key.Type, kv.Key.Path, kv.Value.Total, kv.Value.Nulls,
                kv.Value.Values.Count,
                kv.Value.Values.OrderByDescending(v => v.Value).ThenBy(v => v.Key, StringComparer.Ordinal)
                    .Take(topValueCount).Select(v => new ValueCount(v.Key, v.Value)).ToList(),
                kv.Value.Overflowed)).ToList();
    }
}
