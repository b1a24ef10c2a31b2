/*
 * Categories for MLLP log entries: traffic in each direction, information, and errors.
 */
namespace HL7Insight.Core.Mllp;

public enum MllpLogDirection { Inbound, Outbound, Info, Error }
