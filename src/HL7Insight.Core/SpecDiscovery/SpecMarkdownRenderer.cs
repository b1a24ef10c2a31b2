/*
 * Turns an InterfaceSpec into a Markdown document: a title, a summary line with the rule and type
 * counts, a blockquote legend, then one section per message type. Each section holds one table
 * whose rows list every field of every segment, in the order the spec already holds them.
 * Component and subcomponent rows are marked by an indent prefix and a Level name taken from the
 * field's depth.
 */
namespace HL7Insight.Core.SpecDiscovery;

/// <summary>Renders an <see cref="InterfaceSpec"/> as a Markdown document.</summary>
public static class SpecMarkdownRenderer
{
    // Indentation prefixes for component / subcomponent rows in the Markdown field table.
    // These are deliberate guillemets, not GT characters: a leading ">" is a Markdown blockquote
    // marker and would collapse the table. U+00BB reads as an indent and renders nothing special.
    internal const string Indent1 = "» ";
    internal const string Indent2 = "»» ";
    public static string Render(InterfaceSpec spec, string title = "Discovered Interface Specification")
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# {title}");
        sb.AppendLine();
        sb.AppendLine($"Discovered **{spec.RuleCount}** interface rules across {spec.Types.Count} message type(s).");
        sb.AppendLine();
        sb.AppendLine("> **(R/O)** is the HL7 standard's optionality for the field — R required, O optional,");
        sb.AppendLine("> C conditional, B backward compatibility, taken from v2.8.1.");
        sb.AppendLine("> Every field listed was seen in this workspace's traffic; **Observed values** is what this");
        sb.AppendLine("> interface actually sent. The two are independent — a field the standard marks optional can");
        sb.AppendLine("> be sent every time, and one it marks required can be left empty.");
        sb.AppendLine();

        foreach (var type in spec.Types)
        {
            sb.AppendLine($"## {type.MessageType} — {type.MessageCount:N0} messages");
            sb.AppendLine();
            sb.AppendLine("| Segment | Field | Level | Name | (R/O) | Repeats | Observed values |");
            sb.AppendLine("|---|---|---|---|---|---|---|");

            foreach (var segment in type.Segments)
            foreach (var field in segment.Fields)
            {
                // A field that is not a table candidate and has more than five distinct values
                // shows a count instead of values, with "+" when its tracking overflowed; for
                // example, 1234 overflowed gives "1,234+ distinct". Otherwise, including when
                // DistinctCount is null, up to five top values are listed.
                string values = !field.TableCandidate && field.DistinctCount is > 5
                    ? $"{field.DistinctCount:N0}{(field.Overflowed ? "+" : "")} distinct"
                    : string.Join(", ", field.TopValues.Take(5).Select(v => Escape(v.Value)));

                // Depths other than 1 or 2 get no prefix, matching the "Field" fallback in
                // LevelName.
                string indent = field.Depth switch { 1 => Indent1, 2 => Indent2, _ => "" };

                sb.AppendLine(
                    $"| {segment.SegmentId} | {indent}{field.FieldPath} | {LevelName(field.Depth)} | {Escape(field.FieldName)} " +
                    $"| {field.SpecOptionality ?? "—"} | {(field.Repeats ? "Yes" : "")} | {values} |");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string LevelName(int depth) => depth switch { 1 => "Component", 2 => "Subcomponent", _ => "Field" };

    /// <summary>
    /// An unescaped "|" would end the table cell early, and CR or LF would split the row across
    /// lines and break the table.
    /// </summary>
    private static string Escape(string value) => value.Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
}
