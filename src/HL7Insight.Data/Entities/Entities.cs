namespace HL7Insight.Data.Entities;

/// <summary>
/// A user-created pool of imported message data — see <see cref="WorkspaceKind"/>.
/// </summary>
public class Workspace
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public DateTime CreatedAt { get; set; }
    public WorkspaceKind Kind { get; set; }
    /// <summary>Number of messages held by the workspace.</summary>
    public long MessageCount { get; set; }
}

/// <summary>
/// An imported message, placed in a workspace's store. The raw text is stored verbatim.
/// </summary>
public class Message
{
    public long Id { get; set; }
    public long WorkspaceId { get; set; }

    public required string ControlId { get; set; }        // MSH-10, "" when missing.
    public required string MessageType { get; set; }      // MSH-9.1, e.g. "ADT".
    public required string TriggerEvent { get; set; }     // MSH-9.2, e.g. "A01".
    public required string SendingApp { get; set; }       // MSH-3.
    public required string SendingFacility { get; set; }  // MSH-4.
    public required string ReceivingApp { get; set; }     // MSH-5.
    public required string ReceivingFacility { get; set; }// MSH-6.
    public DateTime? MessageTimestamp { get; set; }       // MSH-7.
    public long SequenceInSource { get; set; }            // Position within the source file (0-based).
    public required string SourceFile { get; set; }       // Original file name/path.
    public required string RawText { get; set; }          // Verbatim HL7 text.
}

/// <summary>
/// Per-field profile (count / null / distinct-value counts / top values), keyed by
/// workspace + message type.
/// </summary>
public class FieldStatistic
{
    public long Id { get; set; }
    public long WorkspaceId { get; set; }

    /// <summary>Message type this row was profiled under.</summary>
    public required string MessageType { get; set; }

    /// <summary>Canonical field path, e.g. "PID-5.1" or "MSH-9.2".</summary>
    public required string FieldPath { get; set; }

    public long TotalCount { get; set; }
    public long NullCount { get; set; }
    /// <summary>Count of distinct non-empty values — see <see cref="Overflowed"/>.</summary>
    public long DistinctCount { get; set; }

    /// <summary>JSON of the most frequent values and their counts.</summary>
    public required string TopValuesJson { get; set; }

    /// <summary>True when the distinct-value cap was reached, so <see cref="DistinctCount"/> is a lower bound.</summary>
    public bool Overflowed { get; set; }

    public DateTime ComputedAt { get; set; }
}

/// <summary>A named, saved anomaly-detection baseline for a workspace.</summary>
public class AnomalyBaseline
{
    public long Id { get; set; }
    public long WorkspaceId { get; set; }
    public required string Name { get; set; }
    /// <summary>Optional reference-window bounds the sample was restricted to at snapshot time.</summary>
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public DateTime CreatedAt { get; set; }

    public List<AnomalyBaselineStat> Stats { get; set; } = [];
}

/// <summary>One captured field's reference distribution.</summary>
public class AnomalyBaselineStat
{
    public long Id { get; set; }
    public long BaselineId { get; set; }
    public required string MessageType { get; set; }
    public required string FieldPath { get; set; }

    public long TotalCount { get; set; }
    public long NullCount { get; set; }
    public required string TopValuesJson { get; set; }
}
