/*
 * Converts Markdown text into a Word document held in memory. Render parses the text into blocks,
 * maps each block kind to one or more body elements, and returns the finished package as bytes.
 * Body paragraphs and table cells both build their runs through TextRun, so bold, italic and code
 * formatting look the same in both. AddStyles supplies the heading and quote style ids that those
 * paragraphs refer to.
 */
namespace HL7Insight.Core.Export;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

public static class DocxExporter {
    public static byte[] Render(string markdown) {
        using var stream = new MemoryStream();
        // The inner using closes the package before ToArray runs, because disposing flushes the
        // parts into the stream; reading any earlier would return an incomplete file.
        using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document)) {
            var main = word.AddMainDocumentPart();
            main.Document = new Document(new Body());
            AddStyles(main);
            var body = main.Document.Body!;
            foreach (var block in MarkdownParser.Parse(markdown)) {
                // The heading level becomes the style id, so level 2 gives "Heading2". AddStyles
                // defines only levels 1 to 4, so any other level points at a style the document
                // lacks.
                if (block is HeadingBlock heading)
                    body.AppendChild(Paragraph(heading.Runs, $"Heading{heading.Level}"));
                else if (block is ParagraphBlock paragraph)
                    body.AppendChild(Paragraph(paragraph.Runs));
                else if (block is QuoteBlock quote)
                    body.AppendChild(Paragraph(quote.Runs, "Quote", 360));
                else if (block is BulletBlock bullet) {
                    // Each item becomes its own indented paragraph that starts with a literal
                    // bullet character, not a Word numbering list.
                    foreach (var item in bullet.Items)
                        body.AppendChild(Paragraph(item, null, 360, true));
                } else if (block is TableBlock table) {
                    body.AppendChild(BuildTable(table));
                    // The empty paragraph keeps two consecutive tables from joining into one in
                    // Word and adds a gap before the next block.
                    body.AppendChild(new Paragraph());
                }
            }
            main.Document.Save();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Indentation is in twips, so 360 is a quarter inch; zero or a negative value adds none. After
    /// = "120" gives 6 pt of space below each paragraph.
    /// </summary>
    static Paragraph Paragraph(IReadOnlyList<InlineRun> runs, string? styleId = null, int indentTwips = 0, bool bullet = false) {
        var props = new ParagraphProperties();
        if (styleId != null) props.AppendChild(new ParagraphStyleId { Val = styleId });
        if (indentTwips > 0)
            props.AppendChild(new Indentation { Left = indentTwips.ToString() });
        props.AppendChild(new SpacingBetweenLines { After = "120" });
        var paragraph = new Paragraph(props);
        if (bullet)
            paragraph.AppendChild(TextRun(new InlineRun("• ")));
        foreach (var run in runs)
            paragraph.AppendChild(TextRun(run));
        return paragraph;
    }

    /// <summary>
    /// The flags combine, so a bold code run is both bold and monospaced. FontSize is in
    /// half-points, so 18 is 9 pt. Preserve keeps leading and trailing spaces, such as the one in
    /// "• ".
    /// </summary>
    static Run TextRun(InlineRun run) {
        var properties = new RunProperties();
        if (run.Bold)
            properties.AppendChild(new Bold());
        if (run.Italic)
            properties.AppendChild(new Italic());
        if (run.Code) {
            properties.AppendChild(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" });
            properties.AppendChild(new FontSize { Val = "18" });
        }
        return new Run(properties, new Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// A Pct width of 5000 is in fiftieths of a percent, so the table spans the full text width.
    /// </summary>
    static Table BuildTable(TableBlock block) {
        var table = new Table();
        table.AppendChild(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "D9D9D9" }),
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableLayout { Type = TableLayoutValues.Autofit }));
        // TableHeader makes the first row repeat at the top of each page the table crosses.
        var head = new TableRow(new TableRowProperties(new TableHeader()));
        foreach (var cell in block.Headers) head.AppendChild(Cell(cell, shaded: true, bold: true));
        table.AppendChild(head);
        foreach (var row in block.Rows) {
            var tr = new TableRow();
            foreach (var cell in row) tr.AppendChild(Cell(cell));
            table.AppendChild(tr);
        }
        return table;
    }

    /// <summary>
    /// The cell margins of 80 dxa give 4 pt of padding on each side. Shading is appended to the
    /// properties created just above, which are the cell's first child. The with expression bolds a
    /// copy, so the caller's runs are left unchanged.
    /// </summary>
    static TableCell Cell(IReadOnlyList<InlineRun> runs, bool shaded = false, bool bold = false) {
        var cell = new TableCell(new TableCellProperties(
            new TableCellMargin(new LeftMargin { Width = "80", Type = TableWidthUnitValues.Dxa }, new RightMargin { Width = "80", Type = TableWidthUnitValues.Dxa })));
        if (shaded)
            ((TableCellProperties)cell.FirstChild!).AppendChild(new Shading { Fill = "F2F2F2", Val = ShadingPatternValues.Clear });
        var paragraph = new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "0" }));
        foreach (var run in runs)
            paragraph.AppendChild(TextRun(bold ? run with { Bold = true } : run));
        cell.AppendChild(paragraph);
        return cell;
    }

    static void AddStyles(MainDocumentPart main) {
        var part = main.AddNewPart<StyleDefinitionsPart>();
        var styles = new Styles();
        // Sizes are in half-points, so 36 gives 18 pt. The outline level comes from the id's last
        // character: "Heading3" yields 2, because outline levels are zero-based.
        foreach (var (id, name, size, color) in new[] {
            ("Heading1", "heading 1", 36, "1F3864"), ("Heading2", "heading 2", 28, "2E5496"),
            ("Heading3", "heading 3", 24, "2E5496"), ("Heading4", "heading 4", 22, "404040")
        }) {
            styles.AppendChild(new Style(
                new StyleName { Val = name }, new BasedOn { Val = "Normal" }, new NextParagraphStyle { Val = "Normal" },
                new UIPriority { Val = 9 }, new PrimaryStyle(),
                new StyleParagraphProperties(new OutlineLevel { Val = int.Parse(id[^1..]) - 1 }, new KeepNext(),
                    new SpacingBetweenLines { Before = "240", After = "120" }),
                new StyleRunProperties(new Bold(), new Color { Val = color }, new FontSize { Val = size.ToString() })) {
                Type = StyleValues.Paragraph, StyleId = id });
        }
        // The quote style sets only italic grey text; the indent comes from the 360 that Render
        // passes in.
        styles.AppendChild(new Style(
            new StyleName { Val = "Quote" }, new BasedOn { Val = "Normal" },
            new StyleRunProperties(new Italic(), new Color { Val = "595959" })) { Type = StyleValues.Paragraph, StyleId = "Quote" });
        part.Styles = styles;
        part.Styles.Save();
    }
}
