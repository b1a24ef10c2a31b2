using HL7Insight.Core.Comparison;
using HL7Insight.Core.Diagnosis;

namespace HL7Insight.Core.Ai;

/// <summary>
/// Seam for the AI features. Four concrete capabilities:
/// translate a natural-language question into a search expression, explain a diagnosis, clarify a comparison,
/// and summarize a spec. <see cref="StubAiService"/> returns deterministic placeholder text so every downstream
/// feature can be built and demoed without network access or an API key.
/// </summary>
public interface IAiService
{
    /// <summary>Translate "find all ORU^R01 results with GLU > 100 last week" into the app's filter/search grammar.</summary>
    Task<AiResult> TranslateNaturalLanguageQueryAsync(string naturalLanguage, CancellationToken ct = default);

    /// <summary>Generate a plain-language explanation and concrete suggested correction for a <see cref="DiagnosisFinding"/>.</summary>
    Task<AiResult> ExplainDiagnosisAsync(IReadOnlyList<DiagnosisFinding> findings, string rawMessage, CancellationToken ct = default);

    /// <summary>Summarize why the differences in a <see cref="ComparisonResult"/> are or aren't clinically significant.</summary>
    Task<AiResult> ExplainComparisonSignificanceAsync(ComparisonResult result, CancellationToken ct = default);

    /// <summary>Produce an executive summary paragraph for a generated Spec Discovery / Documentation markdown.</summary>
    Task<AiResult> SummarizeInterfaceDocumentationAsync(string specMarkdown, CancellationToken ct = default);
}
