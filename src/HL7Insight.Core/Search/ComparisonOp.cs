namespace HL7Insight.Core.Search;

/// <summary>
/// Grammar:  Term  (...)
/// Term := Expression BOOL Expression
/// Expression := Variable COMP Value
/// Variable := SEGMENT-FIELD | SEGMENT-FIELD.COMPONENT | MSH-FIELD (MSH.1 is the encoding char)
/// Value := [-a-zA-Z0-9.^,/+ :]+  — typed as a regex, date range, or plain text per the variable it's compared to.
/// BOOL := AND | OR
/// </summary>
public enum ComparisonOp { Equals, NotEquals, GreaterThan, LessThan, GreaterOrEqual, LessOrEqual, Contains, NotContains }
