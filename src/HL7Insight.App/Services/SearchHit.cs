namespace HL7Insight.App.Services;

/// <summary>One search hit: the message and a matched segment, already resolved for the results list.</summary>
public sealed record SearchHit(
    long MessageId,
    string MessageType,
    string? ControlId,
    DateTime? Timestamp,
    string Snippet,
    int MatchCount);
