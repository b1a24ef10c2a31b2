using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Search;

// Where a matched expression points in the source, so the message view can
// scroll to it and paint it.
//
// Offsets are into the source string as the caller handed it in: UTF-16 code
// units.

/// <summary>One highlighted location in the source message.</summary>
public sealed record FieldLocation(
    FieldPath Path,
    int Start,
    int End,
    FieldLocationKind Kind);
