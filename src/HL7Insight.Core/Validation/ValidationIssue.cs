/*
 * Immutable record holding one finding's severity, location, code and text.
 */
namespace HL7Insight.Core.Validation;

public sealed record ValidationIssue(IssueSeverity Severity, string Location, string Code, string Message);
