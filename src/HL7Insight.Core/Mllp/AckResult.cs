/*
 * Result of parsing an ACK: status, MSA-1 to MSA-3, raw text.
 */
namespace HL7Insight.Core.Mllp;

public sealed record AckResult(AckStatus Status, string Code, string ControlId, string Text, string RawAck);
