/*
 * Builds the Markdown "Segment reference" section from aggregated field statistics and the HL7
 * dictionary. Render keeps only snapshots with an empty MessageType that were populated at least
 * once. It splits them into field-level rows keyed by segment and field number, and
 * component/subcomponent rows keyed by (segment, field). For each segment it writes one table
 * whose field rows come from Describe, which joins dictionary facts to the traffic summary from
 * Observation. Child rows follow their parent field. The class holds no state, so every call
 * depends only on its arguments and the dictionary.
 */
using System.Text;
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.SpecDiscovery;

/// <summary>
/// The per-segment reference: segment codes (Segment/Sequence), HL7 field names, data
/// types, descriptions and optionality, with THIS interface's observed frequency alongside.
/// </summary>
public static class SegmentReferenceRenderer
{
    /// <summary>
    /// Returns the whole section as a single string. A null encoding, options or dictionary falls
    /// back to Hl7Encoding.Default, a built-in options value and Hl7Dictionary.Instance. When
    /// several snapshots share a segment and field number, only the first one is kept.
    /// </summary>
    public static string Render(IReadOnlyList<FieldStatSnapshot> snapshots, long totalMessages,
        Hl7Encoding? encoding = null, SegmentReferenceOptions? options = null, Hl7Dictionary? dictionary = null)
    {
        var opt = options ?? new SegmentReferenceOptions(true, 4, 6, 4, 0);
        var dict = dictionary ?? Hl7Dictionary.Instance;
        var enc = encoding ?? Hl7Encoding.Default;

        // Populated field-level rows (no '.' in the path), grouped by segment id and then by
        // field number. Dictionary fields left unseen are unioned in below when
        // IncludeUnobservedFields is true.
        var bySegment = snapshots
            .Where(s => s.MessageType.Length == 0 && !s.FieldPath.Contains('.') && s.TotalCount > s.NullCount)
            .Select(s => (seg: s.FieldPath.Split('-')[0], num: FieldNumber(s.FieldPath), snap: s))
            .Where(x => x.num > 0 && x.seg.Length > 0)
            .GroupBy(x => x.seg, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(x => x.num).ToDictionary(x => x.Key, x => x.First().snap),
                StringComparer.OrdinalIgnoreCase);

        // Component/subcomponent detail (children of such a field or component), keyed off
        // the same parsed tuple shape SpecDiscoveryEngine flattens into.
        var leafDetail = snapshots
            .Where(s => s.MessageType.Length == 0 && s.TotalCount > s.NullCount)
            .Select(s => (p: SpecDiscoveryEngine.PathParts(s.FieldPath), depth: SpecDiscoveryEngine.DepthOf(s.FieldPath), seg: s.FieldPath.Split('-')[0], snap: s))
            .Where(x => x.depth >= 1 && x.depth <= opt.MaxDepth && x.p.f > 0 && x.seg.Length > 0)
            .GroupBy(x => (x.seg, n: x.p.f))
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.p.c).ThenBy(x => x.p.s).ToList());

        // The header text is fixed, so an empty snapshot list still yields the heading and
        // explanation with no segment tables.
        var sb = new StringBuilder();
        sb.AppendLine("## Segment reference");
        sb.AppendLine();
        sb.AppendLine("Every segment seen in this interface, with the HL7 v2.8.1 definition of each field.");
        sb.AppendLine("**Req./Optional** is the HL7 standard's optionality — Required (R), Optional (O),");
        sb.AppendLine("Conditional (C), Backward compatibility (B). It says nothing about *this* interface:");
        sb.AppendLine("whether a field is actually populated here is the last sentence of its Description,");
        sb.AppendLine("and the traffic-derived view is the *Frequency* column of the Discovered");
        sb.AppendLine("Specification section above.");
        sb.AppendLine();

        // Segments are sorted by their dictionary rank, and ties are broken by ordinal id so the
        // output order is deterministic.
        foreach (var seg in bySegment.Keys.OrderBy(SegmentOrder).ThenBy(id => id, StringComparer.Ordinal))
        {
            var definition = dict.GetSegment(seg);
            var fields = bySegment[seg];

            // A segment id the dictionary does not know still gets a table, but only its observed
            // fields are listed, because unobserved fields can only come from a definition.
            sb.AppendLine($"### {seg} — {definition?.Name ?? "Unrecognised segment (not in the HL7 dictionary)"}");
            sb.AppendLine();
            sb.AppendLine("| Segment/Sequence | Name | Type | Description | Req./Optional |");
            sb.AppendLine("|---|---|---|---|---|");

            // Unobserved dictionary fields are merged in only when the segment is defined and the
            // option is on. Those fields have no statistics, so Describe marks them as never
            // populated.
            var fieldNumbers = definition is not null && opt.IncludeUnobservedFields
                ? fields.Keys.Union(definition.Fields.Select(f => f.Number)).OrderBy(n => n)
                : fields.Keys.OrderBy(n => n);

            foreach (var n in fieldNumbers)
            {
                var fieldDef = dict.GetField(seg, n);
                // TryGetValue leaves stat null for a field that was merged in from the dictionary.
                fields.TryGetValue(n, out var stat);
                var hl7Name = fieldDef?.Name ?? $"{seg}-{n}";
                var description = Describe(dict, enc, seg, n, fieldDef, stat, totalMessages, opt);

                // The Type cell stays blank when the dictionary has no definition for this field
                // number.
                sb.AppendLine($"| {seg}-{n} | {Escape(hl7Name)} | {fieldDef?.DataType ?? ""} "
                    + $"| {Escape(description)} | {Optionality(fieldDef?.Optionality)} |");

                // The component/subcomponent level, indented beneath its parent field — only
                // populated children appear here.
                if (leafDetail.TryGetValue((seg, n), out var children))
                {
                    foreach (var child in children)
                    {
                        // Depth 1 means a component and deeper means a subcomponent. Missing
                        // dictionary names fall back to a numbered label such as "Component 2".
                        var name = child.depth == 1
                            ? dict.GetComponentName(seg, n, child.p.c) ?? $"Component {child.p.c}"
                            : dict.GetSubcomponentName(seg, n, child.p.c, child.p.s) ?? $"Subcomponent {child.p.s}";
                        var prefix = child.depth == 1 ? SpecMarkdownRenderer.Indent1 : SpecMarkdownRenderer.Indent2;
                        // Child rows leave Type empty and show a dash for optionality, so only
                        // field rows carry standard definitions.
                        sb.AppendLine($"| {prefix}{child.snap.FieldPath} | {Escape(name)} |  |"
                            + $" {Escape(Observation(child.snap, totalMessages, opt))} | — |");
                    }
                }
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds the Description cell in a fixed sentence order: data type and components, coding
    /// table, repetition, maximum length, then the traffic observation or a "not supported" note.
    /// </summary>
    private static string Describe(Hl7Dictionary dict, Hl7Encoding enc, string segmentId, int number,
        FieldDef? fieldDef, FieldStatSnapshot? stat, long totalMessages, SegmentReferenceOptions opt)
    {
        // MSH-1 and MSH-2 are the encoding characters, not assigned tables — describing
        // them as an HL7-defined value set would be wrong.
        if (segmentId.Equals("MSH", StringComparison.OrdinalIgnoreCase) && (number == 1 || number == 2))
        {
            return number == 1
                ? $"The character used as the field separator for the rest of the message. "
                  + $"This interface uses `{enc.FieldSeparator}` (ASCII {(int)enc.FieldSeparator})."
                : $"The component, repetition, escape and subcomponent separators, in that order. "
                  + $"This interface uses `{enc.EncodingCharacters}`.";
        }

        var parts = new List<string>();

        if (fieldDef is not null)
        {
            var dt = dict.GetDataType(fieldDef.DataType);
            if (dt?.Components is { Count: > 0 } components)
            {
                var listed = string.Join(", ", components.Take(opt.MaxComponentsListed));
                // With 10 components and a limit of 4, the first four are listed followed by ", …
                // (10 components)".
                var more = components.Count > opt.MaxComponentsListed ? $", … ({components.Count} components)" : "";
                parts.Add($"{dt.Name} ({fieldDef.DataType}); components: {listed}{more}.");
            }
            else
            {
                // If the dictionary lacks the data type, the raw type code is used as its name.
                parts.Add($"{dt?.Name ?? fieldDef.DataType} ({fieldDef.DataType}).");
            }

            if (fieldDef.TableId is { Length: > 0 } tableId)
            {
                var table = dict.GetTable(tableId);
                // A table that is unknown or has no values gets only its id, and longer tables are
                // cut to the limit with a trailing ellipsis.
                parts.Add(table is { Values.Count: > 0 } t
                    ? $"Coded from HL7 table {tableId}: "
                      + string.Join(", ", t.Values.Take(opt.MaxTableCodesListed).Select(kv => $"`{kv.Key}` {kv.Value}"))
                      + (t.Values.Count > opt.MaxTableCodesListed ? ", …." : ".")
                    : $"Coded from HL7 table {tableId}.");
            }

            if (fieldDef.Repeats)
                parts.Add("May repeat.");
            if (fieldDef.MaxLength is { } max)
                parts.Add($"Maximum length {max}.");
        }

        // A null stat only happens for fields merged in from the dictionary, so this sentence
        // replaces the observation.
        if (stat is null)
        {
            parts.Add("Not supported — never populated in the observed traffic.");
            return string.Join(" ", parts);
        }

        parts.Add(Observation(stat, totalMessages, opt));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Summarises one snapshot as a share of messages plus a value profile. Every caller passes a
    /// snapshot with TotalCount above NullCount, so nonNull is at least 1 and the per-value shares
    /// below never divide by zero.
    /// </summary>
    private static string Observation(FieldStatSnapshot stat, long totalMessages, SegmentReferenceOptions opt)
    {
        var nonNull = stat.TotalCount - stat.NullCount;
        // Repeats can push nonNull past the message count, so the share is capped at 100%. For
        // example, 150 occurrences over 100 messages prints 100.0% and then "1.5 occurrences per
        // message". Zero messages prints 0.0%.
        var populatedFraction = totalMessages > 0 ? Math.Min(1.0, (double)nonNull / totalMessages) : 0.0;
        var sb = new StringBuilder($"Populated in {populatedFraction:P1} of messages");

        // TotalCount counts every repetition, so more occurrences than messages signals repetition.
        if (totalMessages > 0 && nonNull > totalMessages)
            sb.Append($", repeating ({(double)nonNull / totalMessages:F1} occurrences per message)");

        // The value profile uses three cases: a single value, a short list with each value's share
        // of nonNull (30 of 120 gives 25%), or a distinct count with "+" when the count
        // overflowed. With no top values, nothing is added.
        if (!stat.Overflowed && stat.DistinctCount == 1 && stat.TopValues.Count > 0)
        {
            sb.Append($"; always `{stat.TopValues[0].Value}`");
        }
        else if (!stat.Overflowed && stat.DistinctCount <= opt.MaxObservedValuesListed && stat.TopValues.Count > 0)
        {
            sb.Append("; values " + string.Join(", ", stat.TopValues.Select(v => $"`{v.Value}` ({(double)v.Count / nonNull:P0})")));
        }
        else if (stat.TopValues.Count > 0)
        {
            sb.Append($"; {stat.DistinctCount:N0}{(stat.Overflowed ? "+" : "")} distinct values, "
                + $"most often `{stat.TopValues[0].Value}`");
        }

        return sb.Append('.').ToString();
    }

    /// <summary>
    /// Any code outside R, C, B and O, including null, renders as a dash.
    /// </summary>
    private static string Optionality(string? code) => code switch
    {
        "R" => "Required",
        "C" => "Conditional",
        "B" => "Backward compatibility",
        "O" => "Optional",
        _ => "—",
    };

    /// <summary>
    /// "PID-3" gives 3. Paths with no dash, or with a non-numeric tail such as "PID-3.1", give 0,
    /// which the caller drops.
    /// </summary>
    private static int FieldNumber(string fieldPath)
    {
        var dash = fieldPath.IndexOf('-');
        return dash >= 0 && int.TryParse(fieldPath[(dash + 1)..], out var n) ? n : 0;
    }

    /// <summary>
    /// The type name is fully qualified because this method's own name hides the SegmentOrder
    /// class.
    /// </summary>
    private static int SegmentOrder(string segmentId) => HL7Insight.Core.Dictionary.SegmentOrder.RankOf(segmentId);

    /// <summary>
    /// A raw pipe would split a Markdown table cell and a line break would end the row, so both are
    /// neutralised.
    /// </summary>
    private static string Escape(string value) => value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
}
