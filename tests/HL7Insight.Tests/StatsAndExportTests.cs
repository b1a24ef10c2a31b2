/*
 * Covers the streaming field statistics and the Markdown exporters. Messages built by Msg feed an
 * aggregator, and its snapshot is checked both per message type and across all types. One Markdown
 * sample is rendered to DOCX and PDF bytes, which are inspected as a raw archive or as text.
 */
using System.IO.Compression;
using System.Text;
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Export;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Tests;

public class StatsAndExportTests
{
    /// <summary>
    /// Incremented for each message built, so every message gets a distinct control id in MSH-10.
    /// </summary>
    static int _control;
    static ParsedMessage Msg(string type, string sex) =>
        Hl7Parser.Parse($"MSH|^~\\&|APP|FAC|||20260601||{type}|{++_control}|P|2.5\rPID|1||ID^^^H||DOE^JANE||19800101|{sex}");

    [Fact]
    public void Stats_keep_a_rollup_row_sorted_top_values_and_flag_the_distinct_cap()
    {
        var aggregator = new StreamingStatsAggregator(2, 10, 120);
        aggregator.Add(Msg("ADT^A01", "F"), "ADT^A01");
        aggregator.Add(Msg("ADT^A01", "M"), "ADT^A01");
        aggregator.Add(Msg("ADT^A08", "M"), "ADT^A08");
        aggregator.Add(Msg("ADT^A08", ""), "ADT^A08");
        var stats = aggregator.Snapshot().ToDictionary(s => (s.MessageType, s.FieldPath));

        // The empty message type keys the rollup across all types: four PID-8 values in total, one
        // empty value counted as null, and two distinct values, F and M.
        var sex = stats[("", "PID-8")];
        Assert.Equal((4L, 1L, 2L), (sex.TotalCount, sex.NullCount, sex.DistinctCount));
        // M appears twice and F once, so M sorts first.
        Assert.Equal(["M", "F"], sex.TopValues.Select(v => v.Value));
        Assert.Equal(2, stats[("ADT^A01", "PID-8")].TotalCount);
        Assert.Equal("DOE", stats[("", "PID-5.1")].TopValues[0].Value);
        Assert.False(sex.Overflowed);
        Assert.True(stats[("", "MSH-10")].Overflowed); // four control ids past a cap of two
    }

    const string Markdown = "# Interface Specification\n\nSome **bold** and `code`.\n\n> a quote\n\n- one\n- two\n\n| A | B |\n|---|---|\n| x\\|y | 1 |\n";

    [Fact]
    public void Markdown_exports_to_docx_with_its_heading()
    {
        using var zip = new ZipArchive(new MemoryStream(DocxExporter.Render(Markdown)));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var xml = reader.ReadToEnd();
        Assert.Contains("Interface Specification", xml);
        // The escaped pipe in the table cell comes out as a literal x|y.
        Assert.Contains("x|y", xml);
    }

    [Fact]
    public void Markdown_exports_to_a_pdf_with_pages()
    {
        // Latin1 maps each byte to exactly one char, so the binary PDF can be searched as text.
        var text = Encoding.Latin1.GetString(PdfExporter.Render(Markdown, "Spec"));
        Assert.StartsWith("%PDF", text);
        Assert.Contains("/Page", text);
    }
}
