namespace HL7Insight.Data.Repositories;

/// <summary>The fields the UI grids display, without the raw text.</summary>
public sealed record MessageSummary(
    long           Id,
    long           SequenceInSource,
    string?        ControlId,
    string?        MessageType,
    string?        SendingApp,
    string?        ReceivingApp,
    DateTime?      MessageTimestamp,
    string?        SourceFile);
