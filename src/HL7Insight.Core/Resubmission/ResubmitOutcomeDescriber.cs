using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Resubmission;

/// <summary>Immutable subline shown under an ACK/ERR code in the resubmission run view.</summary>
public sealed record ResubmitOutcomeDescription(string? MessageType, string? ControlId, string Snippet);

/// <summary>
/// Identifies the inbound message resent with each outcome so the UI can label
/// rows properly instead of "#0".
/// </summary>
public static class ResubmitOutcomeDescriber
{
    public const int SnippetLength = 120;

    public static ResubmitOutcomeDescription Describe(string rawText)
    {
        var msg = Hl7Parser.Parse(rawText);
        var keys = KeyFieldExtractor.Extract(msg);
        var firstLine = rawText.Split('\r', '\n').FirstOrDefault(l => l.Length > 0) ?? "";
        return new ResubmitOutcomeDescription(
            keys.MessageType,
            keys.ControlId,
            firstLine.Length <= SnippetLength ? firstLine : firstLine[..SnippetLength] + "…");
    }

    public static ResubmitOutcomeDescription Describe(ResubmitMessageOutcome outcome) => Describe(outcome.RawText);
}
