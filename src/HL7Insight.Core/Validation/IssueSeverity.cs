namespace HL7Insight.Core.Validation;

public enum IssueSeverity
{
    Info,    // e.g. unknown segment type to the rule set — not necessarily wrong
    Warning, // soft formatting deviation, but the message may still be accepted downstream
    Error    // structurally or standard-wise broken — receiving systems commonly reject this
}
