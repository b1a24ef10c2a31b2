/*
 * Lists the outcomes an MLLP acknowledgement is classified into, including Unknown.
 */
namespace HL7Insight.Core.Mllp;

public enum AckStatus { Accept, Error, Reject, Unknown }
