namespace HL7Insight.Core.Comparison;

/// <summary>One labelled side of a comparison run.</summary>
/// <param name="Key">Identifies the side.</param>
/// <param name="RawText">The message text to compare.</param>
public sealed record ComparisonInput(string Key, string RawText);
