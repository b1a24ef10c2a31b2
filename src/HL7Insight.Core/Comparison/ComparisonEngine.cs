/*
 * Compares two collections of HL7 messages. Compare first pairs left and right inputs either by
 * position or by key, then parses each pair and collects field-level differences through the
 * classifier. Segments are matched by name and occurrence index. Pairs with at least one
 * difference are kept with their findings, while identical pairs are only counted. A per-kind
 * tally of differences is built across all pairs as it goes.
 */
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Comparison;

public sealed class ComparisonEngine
{
    private readonly DifferenceClassifier _classifier;

    public ComparisonEngine(DifferenceClassifier? classifier = null)
    {
        _classifier = classifier ?? new DifferenceClassifier();
    }

    public ComparisonResult Compare(
        IEnumerable<ComparisonInput> left,
        IEnumerable<ComparisonInput> right,
        PairingMode mode,
        CancellationToken ct = default)
    {
        // Pairing happens before any parsing, so unpaired inputs are never parsed and are reported
        // only by key.
        var (pairs, unpairedLeft, unpairedRight) = Pair(left, right, mode);
        var diffs = new List<PairDiff>();
        long identical = 0;
        var counts = new Dictionary<DifferenceKind, long>();

        foreach (var (key, l, r) in pairs)
        {
            // Cancellation is checked once per pair, before parsing; a cancelled run throws
            // instead of returning a partial result.
            ct.ThrowIfCancellationRequested();
            var differences = CompareMessages(Hl7Parser.Parse(l), Hl7Parser.Parse(r));
            if (differences.Count == 0)
                identical++;
            else
            {
                diffs.Add(new PairDiff(key, differences));
                foreach (var difference in differences)
                {
                    // TryGetValue leaves c at 0 for a kind not yet seen, so its first occurrence
                    // stores 1.
                    counts.TryGetValue(difference.Kind, out var c);
                    counts[difference.Kind] = c + 1;
                }
            }
        }

        // PairedCount covers both clean and differing pairs; for example, 10 pairs with 7 clean
        // give IdenticalCount 7 and 3 PairDiff entries.
        return new ComparisonResult(pairs.Count, identical, diffs, unpairedLeft, unpairedRight, counts);
    }

    private static (List<(string Key, string L, string R)> Pairs, List<string> UnpairedLeft, List<string> UnpairedRight) Pair(
        IEnumerable<ComparisonInput> left, IEnumerable<ComparisonInput> right, PairingMode mode)
    {
        var pairs = new List<(string, string, string)>();
        var unpairedLeft = new List<string>();
        var unpairedRight = new List<string>();

        // ByIndex walks both sequences in lockstep with 1-based labels. Once one side runs out,
        // each remaining item on the other side is unpaired under its own Key, or under its
        // position when Key is empty. For example, 3 left and 2 right pair #1 and #2 and leave the
        // third left item unpaired.
        if (mode == PairingMode.ByIndex)
        {
            using var le = left.GetEnumerator();
            using var re = right.GetEnumerator();
            var index = 0;
            while (true)
            {
                var lm = le.MoveNext();
                var rm = re.MoveNext();
                index++;
                // Paired entries are always labelled by position, never by the inputs' Key.
                if (lm && rm) pairs.Add(($"#{index}", le.Current.RawText, re.Current.RawText));
                else if (lm) unpairedLeft.Add(le.Current.Key.Length > 0 ? le.Current.Key : $"#{index}");
                else if (rm) unpairedRight.Add(re.Current.Key.Length > 0 ? re.Current.Key : $"#{index}");
                else break;
            }
            return (pairs, unpairedLeft, unpairedRight);
        }

        // ByControlId: first right occurrence of a key wins; later duplicates are unpaired.
        var rightMap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in right)
        {
            if (!rightMap.TryAdd(item.Key, item.RawText))
                unpairedRight.Add(item.Key);
        }
        foreach (var item in left)
        {
            // Remove both finds and consumes the right entry. A repeated left key therefore finds
            // nothing on its second occurrence and is unpaired.
            if (rightMap.Remove(item.Key, out var other))
                pairs.Add((item.Key, item.RawText, other));
            else
                unpairedLeft.Add(item.Key);
        }
        // Keys still in the map had no left counterpart; they follow any duplicate right keys
        // already added.
        unpairedRight.AddRange(rightMap.Keys);
        return (pairs, unpairedLeft, unpairedRight);
    }

    /// <summary>
    /// The i-th occurrence of a segment name on the left is compared with the i-th occurrence on
    /// the right, regardless of where those segments sit in the message.
    /// </summary>
    private List<FieldDifference> CompareMessages(ParsedMessage left, ParsedMessage right)
    {
        var differences = new List<FieldDifference>();
        var leftGroups = GroupSegmentsByName(left);
        var rightGroups = GroupSegmentsByName(right);

        foreach (var (name, leftSegs) in leftGroups)
        {
            rightGroups.TryGetValue(name, out var rightSegs);
            // rightSegs is null when the name is absent on the right, giving count 0, so every
            // left occurrence becomes MissingSegment. With 3 left OBX and 2 right, OBX[1] and
            // OBX[2] are compared and OBX[3] is missing.
            var count = Math.Min(leftSegs.Count, rightSegs?.Count ?? 0);
            for (var i = 0; i < count; i++)
                CompareSegments(leftSegs[i], rightSegs![i], i + 1, leftSegs.Count > 1, differences);

            for (var i = count; i < leftSegs.Count; i++)
                differences.Add(new FieldDifference(Label(name, i + 1, leftSegs.Count > 1),
                    DifferenceKind.MissingSegment, DiffSeverity.Critical, leftSegs[i].Render(), null));
            // Right occurrences beyond the left count become ExtraSegment; the loop does nothing
            // when the right has fewer.
            for (var i = count; i < (rightSegs?.Count ?? 0); i++)
                differences.Add(new FieldDifference(Label(name, i + 1, rightSegs!.Count > 1),
                    DifferenceKind.ExtraSegment, DiffSeverity.Critical, null, rightSegs![i].Render()));
        }

        // Only names absent from the left entirely are handled here; shared names were covered
        // above.
        foreach (var (name, rightSegs) in rightGroups)
        {
            if (leftGroups.ContainsKey(name)) continue;
            for (var i = 0; i < rightSegs.Count; i++)
                differences.Add(new FieldDifference(Label(name, i + 1, rightSegs.Count > 1),
                    DifferenceKind.ExtraSegment, DiffSeverity.Critical, null, rightSegs[i].Render()));
        }

        // Reordering alone → one advisory, not one per segment.
        var leftOrder = left.Segments.Select(s => s.Name).ToList();
        var rightOrder = right.Segments.Select(s => s.Name).ToList();
        // The advisory fires only when both sides hold the same names with the same counts in a
        // different order, for example MSH PID PV1 against MSH PV1 PID. Count mismatches are left
        // to the Missing and Extra findings.
        if (!leftOrder.SequenceEqual(rightOrder)
            && leftOrder.OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(rightOrder.OrderBy(n => n, StringComparer.Ordinal)))
        {
            differences.Add(new FieldDifference("message", DifferenceKind.SegmentOrdering, DiffSeverity.Info,
                string.Join(" ", leftOrder), string.Join(" ", rightOrder)));
        }

        return differences;
    }

    private static Dictionary<string, List<Segment>> GroupSegmentsByName(ParsedMessage message)
    {
        var groups = new Dictionary<string, List<Segment>>(StringComparer.Ordinal);
        foreach (var segment in message.Segments)
        {
            // Segments are appended in message order, which is what makes the list index the
            // occurrence number.
            if (!groups.TryGetValue(segment.Name, out var list)) groups[segment.Name] = list = new List<Segment>();
            list.Add(segment);
        }
        return groups;
    }

    private void CompareSegments(Segment left, Segment right, int occurrence, bool multi, List<FieldDifference> differences)
    {
        // Looping to the larger count still passes fields that exist on only one side to the
        // classifier.
        var fields = Math.Max(left.FieldCount, right.FieldCount);
        // In MSH, field 1 is the separator and field 2 the encoding characters — neither is content.
        var first = left.IsMsh ? 3 : 1;
        for (var f = first; f <= fields; f++)
        {
            var l = left.GetFieldRaw(f);
            var r = right.GetFieldRaw(f);
            // This gives "OBX[2]-5" when the name repeats on the left and "PID-3" otherwise;
            // whether the name repeats is judged from the left count alone.
            var location = multi ? $"{left.Name}[{occurrence}]-{f}" : $"{left.Name}-{f}";
            var diff = _classifier.Classify(left.Name, f, location, l, r);
            if (diff != null) differences.Add(diff);
        }
    }

    private static string Label(string name, int occurrence, bool multi) => multi ? $"{name}[{occurrence}]" : name;
}
