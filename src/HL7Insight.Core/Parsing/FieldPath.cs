/*
 * Turns a text position such as "OBX[2]-5.1" into a record of segment name, occurrence, field,
 * component and subcomponent, and back again. TryParse matches the whole text against one regex,
 * upper-cases the segment name and sets each absent optional part to 0. Parse wraps TryParse and
 * throws FormatException on failure, and ToString rebuilds the text from the record.
 */
using System.Text.RegularExpressions;

namespace HL7Insight.Core.Parsing;

/// <summary>
/// A position in an HL7 message expressed as a human path, e.g. <c>PID-3.1</c>,
/// <c>OBX[2]-5.1</c> or <c>MSH-9</c>. 1-based, as in the HL7 specification.
/// </summary>
public sealed record FieldPath(string SegmentName, int SegmentOccurrence, int Field, int Component = 0, int Subcomponent = 0)
{
    /// <summary>
    /// The segment name is a letter followed by two letters or digits. Component and subcomponent
    /// may follow either '.' or '-', so "PID-3-1" parses like "PID-3.1". Whitespace around the path
    /// is allowed.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*(?<seg>[A-Za-z][A-Za-z0-9]{2})(\[(?<occ>\d+)\])?-(?<field>\d+)([.-](?<comp>\d+)([.-](?<sub>\d+))?)?\s*$",
        RegexOptions.Compiled);

    public static bool TryParse(string text, out FieldPath? path)
    {
        path = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        Match m = Pattern.Match(text);
        if (!m.Success) return false;

        try
        {
            path = new FieldPath(
                SegmentName: m.Groups["seg"].Value.ToUpperInvariant(),
                SegmentOccurrence: m.Groups["occ"].Success ? int.Parse(m.Groups["occ"].Value) : 0,
                Field: int.Parse(m.Groups["field"].Value),
                Component: m.Groups["comp"].Success ? int.Parse(m.Groups["comp"].Value) : 0,
                Subcomponent: m.Groups["sub"].Success ? int.Parse(m.Groups["sub"].Value) : 0);
        }
        catch (OverflowException) { return false; } // a number too long for an int is no position
        // A match with field 0, such as "PID-0", still returns false. In that case path has
        // already been assigned.
        return path.Field > 0;
    }

    public static FieldPath Parse(string text)
        => TryParse(text, out FieldPath? p) && p is not null
            ? p
            : throw new FormatException($"Invalid HL7 field path: '{text}'");

    public override string ToString()
    {
        string occ = SegmentOccurrence > 0 ? $"[{SegmentOccurrence}]" : "";
        // A subcomponent is printed only with a component. "PID-3.0.2" therefore parses to
        // Component 0 and Subcomponent 2, and prints back as "PID-3".
        string comp = Component > 0
            ? (Subcomponent > 0 ? $".{Component}.{Subcomponent}" : $".{Component}")
            : "";
        return $"{SegmentName}{occ}-{Field}{comp}";
    }
}
