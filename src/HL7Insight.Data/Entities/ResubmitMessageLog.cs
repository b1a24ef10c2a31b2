namespace HL7Insight.Data.Entities;

/// <summary>One captured message's result within a <see cref="ResubmitRun"/>.</summary>
public class ResubmitMessageLog
{
    /// <summary>The row identity.</summary>
    public long Id { get; set; }

    /// <summary>The parent <see cref="ResubmitRun"/>'s id.</summary>
    public long RunId { get; set; }

    /// <summary>The message's 0-based sequence in the submitted batch, for the report order.</summary>
    public long Sequence { get; set; }

    /// <summary>The outcome, stored as <see cref="Core.Resubmission.ResubmitOutcomeKind"/> cast to <c>int</c>.</summary>
    public int Kind { get; set; }

    /// <summary>Where the message came from - a <c>mail://</c> URI, a pasted/fixture name, or a workspace message ID.</summary>
    public required string Origin { get; set; }

    /// <summary>The MSH-9.1 message type.</summary>
    public required string MessageType { get; set; }

    /// <summary>The MSH-10 control ID.</summary>
    public required string ControlId { get; set; }

    /// <summary>The send attempts made (<c>0</c> when the failure was a send ERROR up front).</summary>
    public int Attempts { get; set; }

    /// <summary>Total elapsed milliseconds across the attempts.</summary>
    public long ElapsedMs { get; set; }

    /// <summary>The committed ACK code, or <see langword="null"/> when never committed.</summary>
    public string? AckCode { get; set; }

    /// <summary>The original encoding label (<c>ER7</c> / <c>JSON</c> / <c>XML</c>), or <see langword="null"/> when unknown.</summary>
    public string? Encoding { get; set; }

    /// <summary>The CP1252 wire bytes exactly as sent (BLOB) - the capture's replay artifact; <see langword="null"/> when never sent.</summary>
    public byte[]? SentBytes { get; set; }

    /// <summary>Only on a <c>LiveBlockedCorruptArtifact</c> attempt: the workspace ID the operator chose.</summary>
    public long? SourceMessageId { get; set; }
}
