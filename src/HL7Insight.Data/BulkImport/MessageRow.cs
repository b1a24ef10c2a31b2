/*
 * One message as the bulk writers insert it into Messages: the key fields, its position and
 * origin in the source (Sequence -> SequenceInSource, Origin -> SourceFile) and its raw text.
 */
namespace HL7Insight.Data.BulkImport;

public sealed record MessageRow(
    long WorkspaceId,
    string ControlId,
    string MessageType,
    string TriggerEvent,
    string SendingApp,
    string SendingFacility,
    string ReceivingApp,
    string ReceivingFacility,
    DateTime? MessageTimestamp,
    long Sequence,
    string Origin,
    string Raw);
