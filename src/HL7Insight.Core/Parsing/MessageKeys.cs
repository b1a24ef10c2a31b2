namespace HL7Insight.Core.Parsing;

/// <summary>
/// The identifying fields of a message.
/// </summary>
public sealed record MessageKeys(
    string? MessageType,
    string? TriggerEvent,
    string? ControlId,
    string? SendingApp,
    string? SendingFacility,
    string? ReceivingApp,
    string? ReceivingFacility,
    DateTime? Timestamp,
    string? VersionId);
