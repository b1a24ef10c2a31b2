namespace HL7Insight.Core.Resubmission;

/// <summary>Which of the resubmit actions is currently running. Where the engine is in a connect→send→ack cycle, so the UI can show a live status instead of a silent pause.</summary>
public enum ResubmitPhase
{
    Connecting,
    Sending,
    Retrying,
    Resending,
    Reinjecting,
    RetryingProblems,
}

/// <summary>Final disposition of one message's resubmit loop.</summary>
public enum ResubmitOutcomeKind
{
    Acked,
    Nacked,
    Failed,
}

/// <summary>
/// One failed send attempt within a single message's resubmit loop. <paramref name="WasNack"/> distinguishes a
/// transport error from an application-level NACK returned in the ACK. <paramref name="Attempt"/> is the attempt number.
/// </summary>
public sealed record ResubmitAttemptError(int Attempt, bool WasNack, string Error);

/// <summary>
/// Per-message outcome of a resubmit loop. <paramref name="Elapsed"/> is the time across all attempts for this message,
/// while <paramref name="AckRoundTrip"/> is the final attempt's own round-trip latency. <paramref name="RawText"/>
/// carries the message as it was sent. <paramref name="AttemptErrors"/> holds every failed attempt's error in order.
/// </summary>
public sealed record ResubmitMessageOutcome(
    long Sequence,
    string Origin,
    ResubmitOutcomeKind Kind,
    int Attempts,
    TimeSpan Elapsed,
    TimeSpan? AckRoundTrip,
    string RawText,
    string? AckCode,
    string? AckControlId,
    string? AckText,
    string? RawAck,
    string? Error,
    IReadOnlyList<ResubmitAttemptError> AttemptErrors);

/// <summary>
/// One snapshot of a resubmit loop in flight. <see cref="LastRoundTrip"/> is the latest attempt's own latency;
/// <see cref="ProblemCount"/> is the running size of the problems subset.
/// </summary>
public sealed record ResubmitProgress(
    long Sent,
    long Acked,
    long Nacked,
    long Failed,
    long CurrentSequence,
    string? CurrentOrigin,
    string? LastError,
    int CurrentAttempt = 1,
    int MaxAttempts = 1,
    TimeSpan Elapsed = default,
    TimeSpan LastRoundTrip = default,
    long ProblemCount = 0,
    ResubmitPhase Phase = ResubmitPhase.Sending);
