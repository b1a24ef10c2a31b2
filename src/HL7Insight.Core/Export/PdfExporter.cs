/*
 * Turns Markdown text into PDF bytes. Render parses the text into blocks with MarkdownParser, maps
 * headings, paragraphs, quotes, bullet lists and tables onto a single A4 landscape MigraDoc
 * section, then renders and saves the result to a memory stream. Named paragraph styles built once
 * per document carry most of the formatting, while AddRuns adds bold, italic and code formatting
 * run by run. Before any layout, a process-wide PdfSharp font resolver is installed once under a
 * lock. It reads TrueType files from the Windows Fonts folder or, elsewhere, from a DejaVu folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;

namespace HL7Insight.Core.Export;

/// <summary>
/// Renders Markdown to PDF: the Markdown is parsed into a block model by <see cref="MarkdownParser"/>
/// and laid out with MigraDoc. Tables keep the Markdown table structure (columns and rows) rather than
/// being squashed into inline pipe text.
/// </summary>
public static class PdfExporter
{
    /// <summary>
    /// Guarded by FontGate; once true, later Render calls skip the resolver setup entirely.
    /// </summary>
    private static bool _fontsReady;
    private static readonly object FontGate = new();

    /// <summary>Renders the given Markdown to PDF bytes.</summary>
    public static byte[] Render(string markdown, string title)
    {
        // Must run before rendering, because PdfSharp looks fonts up through the global resolver
        // when it measures and embeds text.
        EnsureFontResolver();

        var document = new Document();
        document.Info.Title = title;
        // Styles must exist before any paragraph refers to them by name below.
        BuildStyles(document);

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = Orientation.Landscape;
        // A4 landscape explicitly – do not rely on the printer/locale default.
        section.PageSetup.PageWidth = Unit.FromCentimeter(29.7);
        section.PageSetup.PageHeight = Unit.FromCentimeter(21.0);
        // With 1.6 cm on each side the printable width is 29.7 − 3.2 = 26.5 cm, which AddTable
        // uses to size its columns.
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.6);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.6);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.4);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.4);

        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Center;
        footer.Format.Font.Size = 8;
        footer.Format.Font.Color = Colors.Gray;
        footer.AddText(title + "  ·  page ");
        // The page number is filled in at render time, so each page's footer shows its own number.
        footer.AddPageField();

        foreach (var block in MarkdownParser.Parse(markdown))
        {
            switch (block)
            {
                case HeadingBlock heading:
                    // The heading level picks the style name, so level 2 gives HF7Heading2.
                    AddRuns(section.AddParagraph(), heading.Runs, $"HF7Heading{heading.Level}");
                    break;
                case ParagraphBlock paragraph:
                    AddRuns(section.AddParagraph(), paragraph.Runs, "HF7Body");
                    break;
                case QuoteBlock quote:
                    AddRuns(section.AddParagraph(), quote.Runs, "HF7Quote");
                    break;
                case BulletBlock bullet:
                    foreach (var item in bullet.Items)
                    {
                        // Each item becomes its own paragraph. The style is set here and null is
                        // passed to AddRuns, so the style stays and the bullet glyph comes before
                        // the item's runs.
                        var paragraph = section.AddParagraph();
                        paragraph.Style = "HF7Body";
                        paragraph.Format.LeftIndent = Unit.FromCentimeter(0.5);
                        paragraph.AddText("• ");
                        AddRuns(paragraph, item, null);
                    }
                    break;
                case TableBlock table:
                    AddTable(section, table);
                    break;
            }
        }

        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        using var output = new MemoryStream();
        // Passing false leaves the memory stream open so ToArray can read it.
        renderer.PdfDocument.Save(output, false);
        return output.ToArray();
    }

    /// <summary>Adds inline runs (bold / italic / code) to a paragraph.</summary>
    private static void AddRuns(Paragraph paragraph, IReadOnlyList<InlineRun> runs, string? style)
    {
        // With null, the paragraph keeps the style the caller already set, or the formatting it
        // inherits from a table cell.
        if (style != null) paragraph.Style = style;
        foreach (var run in runs)
        {
            // Each run is its own formatted span, so the flags combine; a run can be bold and code
            // at once.
            var formatted = paragraph.AddFormattedText(run.Text);
            if (run.Bold) formatted.Bold = true;
            if (run.Italic) formatted.Italic = true;
            if (run.Code)
            {
                // Resolved through InstalledFontResolver's family table like any other font name.
                formatted.Font.Name = "Consolas";
                formatted.Font.Size = 8;
            }
        }
    }

    /// <summary>Lays a table model out as a real MigraDoc table with a header row.</summary>
    private static void AddTable(Section section, TableBlock block)
    {
        // The column count is the largest of the header count and every row's length. For example,
        // 3 headers with rows of 2 and 4 cells give 4 columns, and the shorter ones are padded
        // with empty cells below.
        var columnCount = Math.Max(block.Headers.Count, block.Rows.Count > 0 ? block.Rows.Max(r => r.Count) : 0);
        // With no headers and no rows nothing is added, not even the trailing spacer.
        if (columnCount == 0) return;

        var table = section.AddTable();
        table.Borders.Width = 0.4;
        table.Borders.Color = new Color(191, 191, 191);
        table.Format.Font.Size = 8;
        table.TopPadding = Unit.FromPoint(2);
        table.BottomPadding = Unit.FromPoint(2);
        table.LeftPadding = Unit.FromPoint(3);
        table.RightPadding = Unit.FromPoint(3);
        table.KeepTogether = false; // let a long table span pages; MigraDoc repeats heading rows

        // Equal-ish column widths, capped so the table never exceeds the printable width. The last column
        // gets a little extra room because it is usually the longest (notes, descriptions).
        var printableWidthPoints = section.PageSetup.PageWidth.Point
            - section.PageSetup.LeftMargin.Point
            - section.PageSetup.RightMargin.Point;
        // The last column takes three shares, so the width is split into columnCount + 2 shares.
        // Example: 26.5 cm ≈ 751.2 pt, and 4 columns give 751.2 / 6 ≈ 125.2 pt each, with 375.6 pt
        // for the last, summing back to 751.2 pt.
        var baseWidth = printableWidthPoints / (columnCount + 2);
        for (var i = 0; i < columnCount; i++)
        {
            var column = table.AddColumn(Unit.FromPoint(i == columnCount - 1 ? baseWidth * 3 : baseWidth));
            column.Format.Alignment = ParagraphAlignment.Left;
        }

        var headerRow = table.AddRow();
        // A heading-format row is repeated at the top of each page when the table breaks across
        // pages.
        headerRow.HeadingFormat = true;
        headerRow.Shading.Color = new Color(242, 242, 242);
        headerRow.Format.Font.Bold = true;
        for (var i = 0; i < columnCount; i++)
        {
            var paragraph = headerRow.Cells[i].AddParagraph();
            // Missing header cells get an empty run list, which leaves an empty paragraph in the
            // cell.
            AddRuns(paragraph, i < block.Headers.Count ? block.Headers[i] : System.Array.Empty<InlineRun>(), null);
        }

        foreach (var rowData in block.Rows)
        {
            var row = table.AddRow();
            for (var i = 0; i < columnCount; i++)
            {
                var paragraph = row.Cells[i].AddParagraph();
                // A row shorter than columnCount is padded the same way, so every row has the same
                // number of cells.
                AddRuns(paragraph, i < rowData.Count ? rowData[i] : System.Array.Empty<InlineRun>(), null);
            }
        }

        // Breathing room after the table before the next block.
        var spacer = section.AddParagraph();
        spacer.Format.SpaceAfter = Unit.FromPoint(6);
    }

    /// <summary>Defines the document's paragraph styles (body, headings, quote) – cleaner than styling each run.</summary>
    private static void BuildStyles(Document document)
    {
        // Every HF7 style is based on Normal, so they inherit this font family and size unless
        // they override it.
        var normal = document.Styles["Normal"];
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = 9.5;

        var body = document.Styles.AddStyle("HF7Body", "Normal");
        body.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);

        // Each tuple is style name, font size in points, colour, and space before in points.
        var headings = new[]
        {
            ("HF7Heading1", 18.0, new Color(31, 56, 100), 0.0),
            ("HF7Heading2", 14.0, new Color(46, 84, 150), 10.0),
            ("HF7Heading3", 12.0, new Color(46, 84, 150), 8.0),
            ("HF7Heading4", 10.5, new Color(64, 64, 64), 6.0),
        };
        foreach (var (name, size, color, spaceBefore) in headings)
        {
            var style = document.Styles.AddStyle(name, "Normal");
            style.Font.Size = size;
            style.Font.Bold = true;
            style.Font.Color = color;
            style.ParagraphFormat.SpaceBefore = Unit.FromPoint(spaceBefore);
            style.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);
            // Keeps a heading on the same page as the block that follows it.
            style.ParagraphFormat.KeepWithNext = true;
        }

        var quote = document.Styles.AddStyle("HF7Quote", "Normal");
        quote.Font.Italic = true;
        quote.Font.Color = Colors.DimGray;
        quote.ParagraphFormat.LeftIndent = Unit.FromCentimeter(0.5);
        quote.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
    }

    // ----- Font resolution --------------------------------------------------

    /// <summary>Maps a font family + style to a font file in the Windows Fonts folder.</summary>
    private sealed class InstalledFontResolver : IFontResolver
    {
        // family -> regular / bold / italic / boldItalic file names inside the Windows Fonts folder. Matching
        // is ordinal-ignore-case, so casing the caller used doesn't matter.
        private static readonly Dictionary<string, (string Regular, string Bold, string Italic, string BoldItalic)>
            Families = new(StringComparer.OrdinalIgnoreCase)
            {
                ["segoe ui"] = ("segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"),
                ["consolas"] = ("consola.ttf", "consolab.ttf", "consolai.ttf", "consolaz.ttf"),
                ["arial"] = ("arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"),
                ["courier new"] = ("cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf"),
                ["times new roman"] = ("times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf"),
            };

        /// <summary>
        /// Unknown families fall back to Segoe UI. The face name packs the family with a "b", "i"
        /// or "bi" suffix after "|", which GetFont splits again. For example, bold Consolas becomes
        /// "Consolas|b".
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var family = Families.ContainsKey(familyName) ? familyName : "segoe ui";
            return new FontResolverInfo(family + "|" + (isBold ? "b" : "") + (isItalic ? "i" : ""));
        }

        public byte[]? GetFont(string faceName)
        {
            var parts = faceName.Split('|');
            // The lookup ignores case, so the caller's casing passed through the face name still
            // matches; unknown names use the Segoe UI files.
            var entry = Families.TryGetValue(parts[0], out var found) ? found : Families["segoe ui"];
            var style = parts.Length > 1 ? parts[1] : "";
            var fileName = style switch
            {
                "b" => entry.Bold,
                "i" => entry.Italic,
                "bi" => entry.BoldItalic,
                _ => entry.Regular,
            };
            // Off Windows, a single DejaVu directory is searched instead of the system Fonts
            // folder.
            var fontsFolder = OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts") : "/usr/share/fonts/truetype/dejavu";
            // Elsewhere the Debian fonts-dejavu-core/-extra faces stand in; without -extra, italics fall back to regular.
            var dejaVu = "DejaVuSans" + (entry.Regular is "consola.ttf" or "cour.ttf" ? "Mono" : "") + (style switch { "b" => "-Bold", "i" => "-Oblique", "bi" => "-BoldOblique", _ => "" }) + ".ttf";
            // Candidates are tried in order and the first file that exists is read. On Linux,
            // "consolas|b" tries consolab.ttf, consola.ttf, segoeui.ttf and arial.ttf, then
            // DejaVuSansMono-Bold.ttf, and finally DejaVuSans.ttf.
            foreach (var candidate in new[] { fileName, entry.Regular, "segoeui.ttf", "arial.ttf", dejaVu, "DejaVuSans.ttf" })
            {
                var path = Path.Combine(fontsFolder, candidate);
                if (File.Exists(path)) return File.ReadAllBytes(path);
            }
            // The exception propagates out of the render step inside Render.
            throw new FileNotFoundException($"No usable font found in {fontsFolder} for '{faceName}'.");
        }
    }

    private static void EnsureFontResolver()
    {
        lock (FontGate)
        {
            if (_fontsReady) return;
            // ??= keeps a resolver already assigned elsewhere. The flag is set either way, so this
            // check runs only once per process.
            GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
            _fontsReady = true;
        }
    }
}
