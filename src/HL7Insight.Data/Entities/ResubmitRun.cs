/*
 * The header of one resubmit run in history: the context it ran with and its counters. Its
 * ResubmitMessageLog and ResubmitProblem rows point at it by RunId and go when it goes.
 */
namespace HL7Insight.Data.Entities;

public class ResubmitRun
{
    public long Id { get; set; }
    public DateTime StartedAt { get; set; }
    /// <summary>Null while the run has not recorded its result.</summary>
    public DateTime? FinishedAt { get; set; }
    public required string SourceKind { get; set; }
    public required string SourceDetail { get; set; }
    public required string Host { get; set; }
    public int Port { get; set; }
    public bool UseTls { get; set; }
    public int MaxAttempts { get; set; }
    public int BaseDelayMs { get; set; }
    public bool ExponentialBackoff { get; set; }
    public int NackHandling { get; set; }
    public long Sent { get; set; }
    public long Acked { get; set; }
    public long Nacked { get; set; }
    public long Failed { get; set; }
    public string? StopReason { get; set; }
    /// <summary>True when every message was logged, not only the problems.</summary>
    public bool MessageLogEnabled { get; set; }
}
