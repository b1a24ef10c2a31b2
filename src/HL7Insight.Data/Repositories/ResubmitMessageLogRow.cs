using HL7Insight.Core.Resubmission;

namespace HL7Insight.Data.Repositories;

/// <summary>
/// The resubmit history / report projection of a log row. No <c>SentBytes</c>: the report and
/// the history list never need the (potentially large) wire bytes - only the detail drill
/// does, and that is a single-row lookup.
/// </summary>
public sealed record ResubmitMessageLogRow(
    long Sequence, int Kind, string Origin, string MessageType, string ControlId, int Attempts,
    long ElapsedMs, string? AckCode, long? SourceMessageId, string? Encoding = null, bool HasSentBytes = false)
{
    /// <summary>The outcome, derived from <see cref="Kind"/>.</summary>
    public ResubmitOutcomeKind Outcome => (ResubmitOutcomeKind)Kind;

    /// <summary>Whether this message ended delivered + acknowledged.</summary>
    public bool Delivered => Outcome == ResubmitOutcomeKind.Acked;
}
