using System.Collections.Generic;

namespace HL7Insight.Core.Resubmission;

/// <summary>Aggregate result of a resubmission run.</summary>
/// <param name="Sent">Messages processed (after dry-run/filter selection).</param>
/// <param name="Completed">True when the source was exhausted (or a stop-on-first-NACK run hit a NACK); false for transport failure or user cancel.</param>
/// <param name="StopReason">Why the run ended, for display.</param>
/// <param name="Duration">Run wall duration; zero when persisted before finalize.</param>
/// <param name="Cancelled">Run ended because the user cancelled.</param>
/// <param name="TotalAckRoundTrip">Sum of ACK round-trip times over every response, for average latency.</param>
/// <param name="ProblemOutcomes">Non-resent and problem messages, retained to a bounded cap for the run detail view; null when none were retained.</param>
/// <param name="ProblemsTruncated">True when populating <see cref="ProblemOutcomes"/> hit the memory cap.</param>
public sealed record ResubmitResult(long Sent, long Acked, long Nacked, long Failed, bool Completed, string? StopReason, TimeSpan Duration = default, bool Cancelled = false, TimeSpan TotalAckRoundTrip = default, IReadOnlyList<ResubmitMessageOutcome>? ProblemOutcomes = null, bool ProblemsTruncated = false)
{
    /// <summary>Problem messages for rendering (non-null, possibly empty). Named <c>Problems</c> to match the UI/IPC contract.</summary>
    public IReadOnlyList<ResubmitMessageOutcome> Problems => ProblemOutcomes ?? Array.Empty<ResubmitMessageOutcome>();

    /// <summary>Throughput over the run, in messages per second.</summary>
    public double MessagesPerSecond => Duration > TimeSpan.Zero ? Sent / Duration.TotalSeconds : 0;

    /// <summary>Average ACK round-trip across ACKed and NACKed messages; zero when no ACK was received.</summary>
    public TimeSpan AverageAckRoundTrip
        => Acked + Nacked > 0 ? TotalAckRoundTrip / (Acked + Nacked) : TimeSpan.Zero;
}
