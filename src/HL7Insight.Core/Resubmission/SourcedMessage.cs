namespace HL7Insight.Core.Resubmission;

/// <summary>
/// A stamped message.  <c>Sequence</c> is monotonic from 1.
/// </summary>
public sealed record SourcedMessage(long Sequence, string RawText, string Origin, string? RecordedEncoding = null);
