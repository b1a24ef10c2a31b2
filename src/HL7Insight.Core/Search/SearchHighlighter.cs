namespace HL7Insight.Core.Search;

/// <summary>Helpers for turning a parsed <see cref="QueryNode"/> plus match context into highlightable terms.</summary>
public static class SearchHighlighter
{
    /// <summary>
    /// Extracts the string terms a query searched for, ordered and de-duplicated — drives the
    /// highlight spans and the in-message navigator's term list.
    /// </summary>
    public static IReadOnlyList<string> ExtractTerms(QueryNode node)
    {
        var terms = new List<string>();
        void Walk(QueryNode n)
        {
            switch (n)
            {
                case ComparisonNode c when c.Op is ComparisonOp.Equals or ComparisonOp.Contains:
                    if (!string.IsNullOrEmpty(c.Value))
                    {
                        terms.Add(c.Value);
                    }

                    break;
                case AndNode { Children: var children }:
                    foreach (var child in children)
                    {
                        Walk(child);
                    }

                    break;
                case OrNode { Children: var children }:
                    foreach (var child in children)
                    {
                        Walk(child);
                    }

                    break;
            }
        }

        Walk(node);
        return terms.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Picks the first line of <paramref name="raw"/> containing any of <paramref name="terms"/>
    /// and trims it to <paramref name="maxLength"/> characters so the result list shows a
    /// single-line excerpt around the hit.
    /// </summary>
    public static string FirstMatchingLine(string raw, IReadOnlyList<string> terms, int maxLength = 120)
    {
        var lines = raw.Split('\r', '\n');
        var line = lines.FirstOrDefault(l => terms.Any(t => t.Length > 0 && l.Contains(t, StringComparison.OrdinalIgnoreCase)))
                   ?? lines.FirstOrDefault(l => l.Length > 0)
                   ?? "";
        return line.Length <= maxLength ? line : line[..maxLength] + "…";
    }

    /// <summary>
    /// Counts every occurrence of any of <paramref name="terms"/> in <paramref name="raw"/>,
    /// with overlapping occurrences merged.
    /// </summary>
    /// <remarks>Thin wrapper over <see cref="FindRanges"/>.</remarks>
    public static int CountOccurrences(string raw, IReadOnlyList<string> terms) =>
        FindRanges(raw, terms).Count;

    /// <summary>
    /// Half-open <c>[start, end)</c> ranges for every occurrence of any of
    /// <paramref name="terms"/> in <paramref name="text"/>, ordered by position with overlaps
    /// merged.  Renderers use these to split a line into plain and highlighted segments.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> FindRanges(string text, IReadOnlyList<string> terms)
    {
        var ranges = new List<(int Start, int End)>();
        foreach (var t in terms)
        {
            if (t.Length == 0)
            {
                continue;
            }

            var i = text.IndexOf(t, StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                ranges.Add((i, i + t.Length));
                i = text.IndexOf(t, i + 1, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Merge overlaps so multi-term searches that match the same span (e.g. "MSH" and "Hosp1") don't double-count.
        var merged = new List<(int Start, int End)>();
        foreach (var r in ranges.OrderBy(r => r.Start))
        {
            if (merged.Count > 0 && r.Start < merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, r.End));
            }
            else
            {
                merged.Add(r);
            }
        }

        return merged;
    }
}
