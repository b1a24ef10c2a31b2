/*
 * The small Markdown block model the DOCX and PDF exporters lay out. Parse reads the subset the
 * app's renderers write: # headings, paragraphs (consecutive lines joined), > quotes, - bullets and
 * pipe tables (escaped \| stays in the cell), with **bold**, _italic_ or *italic* and `code` runs.
 */
using System.Text.RegularExpressions;

namespace HL7Insight.Core.Export;

/// <summary>
/// A stretch of text with its formatting flags; only backtick spans set Code, and Bold and Italic
/// carry inward through nested emphasis.
/// </summary>
public sealed record InlineRun(string Text, bool Bold = false, bool Italic = false, bool Code = false);

public abstract record MarkdownBlock;
public sealed record HeadingBlock(int Level, IReadOnlyList<InlineRun> Runs) : MarkdownBlock;
public sealed record ParagraphBlock(IReadOnlyList<InlineRun> Runs) : MarkdownBlock;
public sealed record QuoteBlock(IReadOnlyList<InlineRun> Runs) : MarkdownBlock;
public sealed record BulletBlock(IReadOnlyList<IReadOnlyList<InlineRun>> Items) : MarkdownBlock;
/// <summary>
/// Headers is the first row left after separator rows are dropped; each row is a list of cells, and
/// rows are not padded, so cell counts may differ.
/// </summary>
public sealed record TableBlock(IReadOnlyList<IReadOnlyList<InlineRun>> Headers, IReadOnlyList<IReadOnlyList<IReadOnlyList<InlineRun>>> Rows) : MarkdownBlock;

public static partial class MarkdownParser
{
    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        var blocks = new List<MarkdownBlock>();
        // Carriage returns are removed so CRLF and LF input split the same way.
        var lines = markdown.Replace("\r", "").Split('\n');
        // Each branch advances i itself, directly or through Take, so every pass consumes at least
        // one line.
        for (var i = 0; i < lines.Length;)
        {
            // Lines are trimmed before testing, so indented headings, quotes, bullets and rows are
            // still recognised.
            var line = lines[i].Trim();
            Match heading;
            if (line.Length == 0) i++;
            else if ((heading = Heading().Match(line)).Success)
            {
                // The level is the count of hashes: "## Title" gives level 2 with runs for
                // "Title"; "#foo" with no space fails the regex and falls to the paragraph branch.
                blocks.Add(new HeadingBlock(heading.Groups[1].Length, Inline(heading.Groups[2].Value)));
                i++;
            }
            else if (line.StartsWith('|'))
            {
                // Separator rows such as |---|:---| are filtered out after taking, so the first
                // remaining row becomes the header.
                var rows = Take(lines, ref i, l => l.StartsWith('|'))
                    .Where(l => !Separator().IsMatch(l)).Select(Cells).ToList();
                blocks.Add(new TableBlock(rows[0], rows.Skip(1).ToList()));
            }
            else if (line.StartsWith('>'))
                blocks.Add(new QuoteBlock(Inline(string.Join(" ", Take(lines, ref i, l => l.StartsWith('>')).Select(l => l.TrimStart('>').Trim())))));
            else if (line.StartsWith("- ") || line.StartsWith("* "))
                blocks.Add(new BulletBlock(Take(lines, ref i, l => l.StartsWith("- ") || l.StartsWith("* ")).Select(l => Inline(l[2..].Trim())).ToList()));
            else
                blocks.Add(new ParagraphBlock(Inline(string.Join(" ", Take(lines, ref i,
                    l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith('|') && !l.StartsWith('>') && !l.StartsWith("- ") && !l.StartsWith("* "))))));
        }
        return blocks;
    }

    /// <summary>Consecutive trimmed lines from i that match; always takes the line at i.</summary>
    static List<string> Take(string[] lines, ref int i, Func<string, bool> match)
    {
        // The first line is taken unconditionally, which lets the paragraph branch start on a line
        // its own predicate rejects, such as "#foo".
        var taken = new List<string> { lines[i++].Trim() };
        while (i < lines.Length && match(lines[i].Trim())) taken.Add(lines[i++].Trim());
        return taken;
    }

    /// <summary>Splits a table row on unescaped pipes; \| becomes a literal pipe in the cell.</summary>
    static IReadOnlyList<InlineRun>[] Cells(string row) =>
        CellSplit().Split(row.Trim().Trim('|')).Select(c => Inline(c.Trim().Replace("\\|", "|"))).ToArray();

    /// <summary>Bold and italic may nest; code spans are taken literally.</summary>
    static IReadOnlyList<InlineRun> Inline(string text, bool bold = false, bool italic = false)
    {
        var runs = new List<InlineRun>();
        var at = 0;
        foreach (Match m in Emphasis().Matches(text))
        {
            // Text between matches keeps the outer flags; "a **b** c" yields "a ", then "b" bold,
            // then " c".
            if (m.Index > at) runs.Add(new InlineRun(text[at..m.Index], bold, italic));
            // Bold content is parsed again with bold set, so "**x _y_**" gives "x " bold and "y"
            // bold and italic.
            if (m.Groups["b"].Success) runs.AddRange(Inline(m.Groups["b"].Value, true, italic));
            else if (m.Groups["c"].Success) runs.Add(new InlineRun(m.Groups["c"].Value, bold, italic, true));
            else runs.AddRange(Inline(m.Groups["i"].Success ? m.Groups["i"].Value : m.Groups["u"].Value, bold, true));
            // Moving past the whole match keeps its delimiters out of the runs.
            at = m.Index + m.Length;
        }
        // Trailing text after the last match, or all of it when nothing matched, becomes a plain
        // run.
        if (at < text.Length) runs.Add(new InlineRun(text[at..], bold, italic));
        return runs;
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")] private static partial Regex Heading();
    /// <summary>
    /// Tests only the start of the row: an optional pipe, an optional colon, then three or more
    /// dashes; "| -- |" has two dashes and stays a data row.
    /// </summary>
    [GeneratedRegex(@"^\|?\s*:?-{3,}")] private static partial Regex Separator();
    /// <summary>
    /// A pipe preceded by a backslash is not a split point, so "a \| b" stays one cell.
    /// </summary>
    [GeneratedRegex(@"(?<!\\)\|")] private static partial Regex CellSplit();
    /// <summary>
    /// Alternatives are tried left to right, so ** wins over a single *; single-star italics cannot
    /// start with whitespace, and underscore italics need a non-word character or an edge on each
    /// side, so snake_case_names stay plain.
    /// </summary>
    [GeneratedRegex(@"\*\*(?<b>.+?)\*\*|`(?<c>[^`]+)`|\*(?<i>[^*\s][^*]*?)\*|(?<!\w)_(?<u>[^_]+?)_(?!\w)")] private static partial Regex Emphasis();
}
