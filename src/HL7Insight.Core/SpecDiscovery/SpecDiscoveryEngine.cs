using HL7Insight.Core.Analytics;
using HL7Insight.Core.Dictionary;

namespace HL7Insight.Core.SpecDiscovery;

/// <summary>
/// <para>
/// Derives the rules of an interface from observed traffic. The message-type, segment, and field
/// requirements that hold across every — or nearly every — message are abstracted into an
/// interface specification. When a field is populated in (nearly) all messages of a type, it is
/// reported as required.
/// </para>
/// <para>Inputs are only what the statistics layer produces: one <see cref="FieldStatSnapshot"/> per
/// (message type, field path) together with the per-type message counts. Classification thresholds
/// are constructor parameters.</para>
/// <para>
/// <strong>Scope.</strong> Fields whose coverage falls below the required threshold are listed as
/// observed, not declared conditional. Segment grouping is by the segment-id prefix of the field path.
/// </para>
/// </summary>
public sealed class SpecDiscoveryEngine
{
    private readonly double _requiredThreshold;
    private readonly int _tableCandidateMaxDistinct;
    private readonly double _tableCandidateCoverage;

    // Standards knowledge — used for segment and field names and for the HL7 standard's
    // stated optionality of fields.
    private readonly Hl7Dictionary _dict;

    public SpecDiscoveryEngine(double requiredThreshold = 0.99, int tableCandidateMaxDistinct = 10,
        double tableCandidateCoverage = 0.95, Hl7Dictionary? dictionary = null)
    {
        _requiredThreshold = requiredThreshold;
        _tableCandidateMaxDistinct = tableCandidateMaxDistinct;
        _tableCandidateCoverage = tableCandidateCoverage;
        _dict = dictionary ?? Hl7Dictionary.Instance;
    }

    /// <param name="maxDepth">depth cap — 0 = fields only, 1 = component rows, 2 = subcomponent rows.</param>
    public InterfaceSpec Discover(
        IReadOnlyList<FieldStatSnapshot> stats,
        IReadOnlyDictionary<string, long> messageCountsByType,
        int maxDepth = 0)
    {
        List<MessageTypeSpec> types = [];
        int ruleCount = 0;

        foreach (var (messageType, messageCount) in messageCountsByType.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (messageCount == 0) continue;
            var typeStats = stats.Where(s => s.MessageType == messageType && DepthOf(s.FieldPath) <= maxDepth).ToList();
            if (typeStats.Count == 0) continue;

            List<SegmentSpec> segments = [];
            foreach (var group in typeStats.GroupBy(s => s.FieldPath.Split('-')[0]))
            {
                var (segment, ruleCountInSeg) = BuildSegment(group.Key, group.ToList(), messageCount);
                segments.Add(segment);
                ruleCount += ruleCountInSeg;
            }

            segments = segments
                .OrderBy(s => SegmentOrder(s.SegmentId))
                .ThenBy(s => s.SegmentId, StringComparer.Ordinal)
                .ToList();

            types.Add(new MessageTypeSpec(messageType, messageCount, segments));
        }

        return new InterfaceSpec(types, ruleCount);
    }

    private (SegmentSpec, int) BuildSegment(string segmentId, List<FieldStatSnapshot> fieldStats, long messageCount)
    {
        int localRules = 0;
        var fields = new List<FieldSpec>();

        foreach (var entry in fieldStats.Select(stat => (stat, p: PathParts(stat.FieldPath)))
                     .OrderBy(x => x.p.f).ThenBy(x => x.p.c).ThenBy(x => x.p.s))
        {
            var populated = entry.stat.TotalCount - entry.stat.NullCount;
            if (populated <= 0) continue;

            double coverage = Math.Min(1.0, (double)populated / messageCount);
            bool isRequired = coverage >= _requiredThreshold;
            // More populated instances than messages ⇒ the field repeats.
            bool repeats = populated > messageCount;

            double coveredByTop = (double)entry.stat.TopValues.Sum(v => v.Count) / populated;
            bool isTableCandidate = !entry.stat.Overflowed
                                     && entry.stat.DistinctCount is > 0 and var distinct
                                     && distinct <= _tableCandidateMaxDistinct
                                     && coveredByTop >= _tableCandidateCoverage;

            // The standard's stated optionality is looked up per field, so it is only attached
            // at field depth; rules are counted at field depth as well.
            var parts = entry.p;
            int depth = parts.c == 0 ? 0 : (parts.s == 0 ? 1 : 2);

            if (depth == 0)
            {
                if (isRequired)
                    localRules++;
                if (isTableCandidate)
                    localRules++;
            }

            fields.Add(new FieldSpec(
                entry.stat.FieldPath,
                NameFor(segmentId, parts, depth),
                coverage,
                isRequired,
                repeats,
                entry.stat.DistinctCount,
                entry.stat.Overflowed,
                entry.stat.TopValues,
                isTableCandidate,
                depth == 0 ? _dict.GetField(segmentId, parts.f)?.Optionality : null,
                depth));
        }

        string name = _dict.GetSegment(segmentId)?.Name ?? segmentId;

        return (new SegmentSpec(segmentId, name, fields), localRules);
    }

    private string NameFor(string segmentId, (int f, int c, int s) parts, int depth) => depth switch
    {
        0 => _dict.GetFieldName(segmentId, parts.f),
        1 => _dict.GetComponentName(segmentId, parts.f, parts.c) ?? $"Component {parts.c}",
        _ => _dict.GetSubcomponentName(segmentId, parts.f, parts.c, parts.s) ?? $"Subcomponent {parts.s}"
    };


    /// <summary>Splits a <c>SEG-F.C.S</c> path into its numeric field / component / subcomponent parts, 0-padding absent ones.</summary>
    public static (int f, int c, int s) PathParts(string fieldPath)
    {
        int dash = fieldPath.IndexOf('-');
        if (dash < 0) return (0, 0, 0);
        var rest = fieldPath[(dash + 1)..].Split('.');
        return (int.TryParse(rest[0], out int f) ? f : 0,
                rest.Length > 1 && int.TryParse(rest[1], out int c) ? c : 0,
                rest.Length > 2 && int.TryParse(rest[2], out int s) ? s : 0);
    }

    /// <summary><c>0</c> for a field path, <c>1</c> for a component path, <c>2</c> for a subcomponent path.</summary>
    public static int DepthOf(string fieldPath)
    {
        int dash = fieldPath.IndexOf('-');
        if (dash < 0) return 0;
        int depth = 0;
        for (int i = dash + 1; i < fieldPath.Length; i++)
            if (fieldPath[i] == '.') depth++;
        return depth;
    }

    private static int SegmentOrder(string segmentId) => HL7Insight.Core.Dictionary.SegmentOrder.RankOf(segmentId);
}
