namespace HL7Insight.Core.Parsing;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A parsed HL7 message: an ordered list of segments carrying both the raw,
/// unmodified source text and a tokenized, editable form.
///
/// The two are kept separate on purpose. Clean rebuilds only the segments the
/// user actually changed (dirty tracking, not whole-message rewrite).
/// </summary>
public sealed class ParsedMessage
{
    internal ParsedMessage(string rawText, Hl7Encoding encoding, List<Segment> segments, List<string> warnings)
    {
        RawText = rawText;
        Encoding = encoding;
        Segments = segments;
        Warnings = warnings;
    }

    /// <summary>The exact text as received. Never mutated by this class.</summary>
    public string RawText { get; }

    public Hl7Encoding Encoding { get; }

    public IReadOnlyList<Segment> Segments { get; }

    /// <summary>Parse problems surfaced to the user rather than thrown.</summary>
    public IReadOnlyList<string> Warnings { get; }

    public bool IsDirty => Segments.Any(s => s.IsDirty);

    /// <summary>
    /// Occurrence is 1-based. 0 and 1 both mean the first occurrence.
    /// </summary>
    public Segment? GetSegment(string name, int occurrence = 0)
    {
        var wanted = occurrence <= 0 ? 1 : occurrence;
        var seen = 0;
        foreach (var s in Segments)
        {
            if (!s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            if (++seen == wanted) return s;
        }
        return null;
    }

    /// <summary>
    /// Value of a FieldPath against this message: segment, occurrence, field,
    /// component. Returns the first repetition of a repeating field.
    /// </summary>
    /// <remarks>
    /// SPECIAL CASE: MSH-1 is the field separator itself and MSH-2 is the encoding characters. Splitting those
    /// on the field separator would shatter them into pieces, so they are returned whole and unsplit.
    /// </remarks>
    public string? GetValue(FieldPath path)
    {
        var seg = GetSegment(path.SegmentName, path.SegmentOccurrence);
        if (seg is null) return null;

        var raw = seg.GetFieldRaw(path.Field);
        if (seg.IsMsh && path.Field is 1 or 2) return raw; // never split MSH-1/MSH-2

        var firstRep = Hl7Value.SplitRepetitions(raw, Encoding)[0];
        return Hl7Value.Extract(firstRep, Encoding, path.Component, path.Subcomponent);
    }

    /// <summary>Every repetition of a field's component - for rules that should cover multiple MRNs etc.</summary>
    public IEnumerable<string> GetValues(FieldPath path)
    {
        var occurrence = 0;
        foreach (var seg in Segments)
        {
            if (!seg.Name.Equals(path.SegmentName, StringComparison.OrdinalIgnoreCase)) continue;
            if (path.SegmentOccurrence > 0 && ++occurrence != path.SegmentOccurrence) continue;

            var raw = seg.GetFieldRaw(path.Field);
            if (seg.IsMsh && path.Field is 1 or 2) { yield return raw; continue; }

            foreach (var rep in Hl7Value.SplitRepetitions(raw, Encoding))
                yield return Hl7Value.Extract(rep, Encoding, path.Component, path.Subcomponent);
        }
    }

    /// <summary>
    /// Write a value back by FieldPath. Marks the segment dirty so Clean
    /// rebuilds it and nothing else (dirty tracking: never whole-message rewrite).
    /// </summary>
    public bool SetValue(FieldPath path, string value)
    {
        var seg = GetSegment(path.SegmentName, path.SegmentOccurrence);
        if (seg is null) return false;

        if (path.Component <= 0)
        {
            seg.SetFieldRaw(path.Field, value);
            return true;
        }

        var reps = Hl7Value.SplitRepetitions(seg.GetFieldRaw(path.Field), Encoding);
        reps[0] = Hl7Value.WithComponent(reps[0], Encoding, path.Component, path.Subcomponent, value);
        seg.SetFieldRaw(path.Field, string.Join(Encoding.RepetitionSeparator, reps));
        return true;
    }
}
