using HL7Insight.Core.Resubmission;
using HL7Insight.Data.External;

namespace HL7Insight.App.Services;

/// <summary>Where the messages to resubmit come from.</summary>
public enum ResubmitSourceKind { Folder, Workspace, ExternalDb }

/// <summary>One message listed in a dry-run preview.</summary>
public sealed record ResubmitPreviewRow(long Sequence, string Origin, string MessageType, string ControlId, string Snippet);

/// <summary>A read-only dry run: what would be sent, without touching the network.</summary>
public sealed record ResubmitPreview(IReadOnlyList<ResubmitPreviewRow> Rows, bool Truncated);

/// <summary>
/// Aggregates every knob the resubmit dialog collects into one value.
/// </summary>
public sealed class ResubmitConfig
{
    public ResubmitSourceKind SourceKind { get; set; }
    public string FolderPath { get; set; } = "";
    public FolderOrdering Ordering { get; set; }
    public long? WorkspaceId { get; set; }
    public string? WorkspaceName { get; set; }
    public string FilterExpression { get; set; } = "";
    public ExternalDbSettings Db { get; set; } = new();

    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 2575;
    public bool UseTls { get; set; }
    public bool AllowInvalidCertificates { get; set; }
    public int ConnectTimeoutMs { get; set; } = 10_000;
    public int ResponseTimeoutMs { get; set; } = 30_000;

    public int MaxAttempts { get; set; } = 3;
    public int BaseDelayMs { get; set; } = 1_000;
    public bool ExponentialBackoff { get; set; } = true;
    public NackHandling NackHandling { get; set; }
}
