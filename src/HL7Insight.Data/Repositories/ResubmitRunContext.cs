namespace HL7Insight.Data.Repositories;

/// <summary>
/// Context captured when a resubmit run is audited.
/// </summary>
/// <param name="StartedAtUtc">When the run started (UTC).</param>
public sealed record ResubmitRunContext(
    string SourceKind,
    string SourceDetail,
    string Host,
    int Port,
    bool UseTls,
    int MaxAttempts,
    int BaseDelayMs,
    bool ExponentialBackoff,
    int NackHandling,
    DateTime StartedAtUtc);
