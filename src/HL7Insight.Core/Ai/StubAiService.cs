/*
 * Returns placeholder replies, each after a cancellable 600 ms pause and each marked IsStub. Query
 * translation and documentation summary ignore their input and return fixed text. Diagnosis and
 * comparison replies are templated from the findings or the difference counts passed in, so those
 * previews reflect real data while stating that no provider is connected.
 */
using System.Text;
using HL7Insight.Core.Diagnosis;

namespace HL7Insight.Core.Ai;

/// <summary>
/// Offline implementation of the AI surface. Returns deterministic, clearly-labelled placeholder responses so
/// every UI feature that depends on AI can be developed and demoed without network access or an API key.
/// </summary>
public sealed class StubAiService : IAiService
{
    /// <summary>
    /// Cancelling the token ends the wait with a cancellation exception before any reply is built.
    /// </summary>
    private static Task Delay(CancellationToken ct) => Task.Delay(600, ct); // simulates latency for UX realism

    /// <summary>
    /// The natural-language input is not read; the reply is always the same sample expression.
    /// </summary>
    public async Task<AiResult> TranslateNaturalLanguageQueryAsync(string naturalLanguage, CancellationToken ct = default)
    {
        await Delay(ct);
        return new AiResult(
            "AI query translation is not yet connected. Meanwhile, write the expression directly, e.g.:\n" +
            "MSH-9 = ORU^R01 AND OBX-3 ~ GLU AND OBX-2 != NM AND MSH-7 > 2026-08-01",
            IsStub: true);
    }

    /// <summary>
    /// Up to five findings become bullets; with eight findings, five bullets are printed followed
    /// by '…and 3 more findings.' DominantPct is formatted as a percentage with one decimal, so
    /// 0.873 shows as about 87.3%, depending on culture. SampleSize gets group separators, so 12345
    /// shows as 12,345.
    /// </summary>
    public async Task<AiResult> ExplainDiagnosisAsync(IReadOnlyList<DiagnosisFinding> findings, string rawMessage, CancellationToken ct = default)
    {
        await Delay(ct);
        // Build a genuinely useful preview by templating the real findings, marked as such.
        if (findings.Count == 0)
        {
            // An empty list returns a fixed note and does not build the header line.
            return new AiResult("No statistical deviations were detected in this message; nothing to explain.", IsStub: true);
        }
        var sb = new StringBuilder();
        sb.AppendLine("Preliminary interpretation (rule-based preview — AI provider not yet connected):");
        foreach (var f in findings.Take(5))
        {
            sb.AppendLine($"• {f.FieldPath} = '{f.ActualValue}' is unusual: {f.DominantPct:P1} of comparable messages carry " +
                          $"'{f.DominantValue}' (sample {f.SampleSize:N0}). A receiving system that expects the dominant value " +
                          $"may misinterpret or reject this message. Suggested correction: '{f.SuggestedCorrection}'.");
        }
        if (findings.Count > 5)
        {
            sb.AppendLine($"…and {findings.Count - 5} more findings.");
        }
        // TrimEnd drops the newline that the last AppendLine leaves behind.
        return new AiResult(sb.ToString().TrimEnd(), IsStub: true);
    }

    /// <summary>
    /// specMarkdown is not read; the reply is the same for every input.
    /// </summary>
    public async Task<AiResult> SummarizeInterfaceDocumentationAsync(string specMarkdown, CancellationToken ct = default)
    {
        await Delay(ct);
        return new AiResult("Executive summary is not yet available — connect an AI provider in Settings to generate a narrative overview of this interface. The specification tables below are derived from real traffic.", IsStub: true);
    }

    public async Task<AiResult> ExplainComparisonSignificanceAsync(Comparison.ComparisonResult result, CancellationToken ct = default)
    {
        await Delay(ct);
        var sb = new StringBuilder();
        sb.AppendLine("Preliminary significance assessment (rule-based preview — AI provider not yet connected):");
        // Kinds are listed from most to least frequent, so the largest category of differences
        // comes first.
        foreach (var (kind, count) in result.CountsByKind.OrderByDescending(kv => kv.Value))
        {
            // Any kind not matched by its own arm falls to the generic review note.
            var impact = kind switch
            {
                Comparison.DifferenceKind.TimestampOnly => "expected engine noise; safe to ignore.",
                Comparison.DifferenceKind.FieldFormatting => "cosmetic; verify downstream parsers are tolerant.",
                Comparison.DifferenceKind.DataTypeChanged => "CLINICALLY SIGNIFICANT — receiving interfaces expecting the original datatype may misread results.",
                Comparison.DifferenceKind.MissingSegment => "CRITICAL — data present in the old engine's output is absent from the new one.",
                Comparison.DifferenceKind.ExtraSegment => "review — the new engine emits segments the old one did not.",
                Comparison.DifferenceKind.CodeChanged => "code mapping changed; confirm the new codes are expected by receivers.",
                Comparison.DifferenceKind.SegmentOrdering => "ordering changed; most parsers tolerate this, strict ones may not.",
                _ => "review the changed values for clinical impact.",
            };
            // Counts get group separators; for example, 1500 prints as 1,500.
            sb.AppendLine($"• {kind}: {count:N0} — {impact}");
        }
        return new AiResult(sb.ToString().TrimEnd(), IsStub: true);
    }
}
