/*
 * Enumerations for how message pairs are matched and how their differences are classified and
 * graded.
 */
namespace HL7Insight.Core.Comparison;

public enum PairingMode { ByControlId, ByIndex }
public enum DiffSeverity { Info, Warning, Critical }

public enum DifferenceKind
{
    TimestampOnly, FieldFormatting, DataTypeChanged, MissingSegment, ExtraSegment, CodeChanged, SegmentOrdering, ValueChanged
}
