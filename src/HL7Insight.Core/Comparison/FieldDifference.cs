namespace HL7Insight.Core.Comparison;

/// <summary>
/// One advisory finding between two message versions. Differences are never errors: production messages
/// are not byte-reproducible and a delta is information, not a verdict.
/// </summary>
public sealed record FieldDifference(
    string Location,
    DifferenceKind Kind,
    DiffSeverity Severity,
    string? LeftValue,
    string? RightValue);

public sealed record PairDiff(string PairKey, IReadOnlyList<FieldDifference> Differences);

public sealed record ComparisonResult(
    long PairedCount,
    long IdenticalCount,
    IReadOnlyList<PairDiff> Diffs,
    IReadOnlyList<string> UnpairedLeftKeys,
    IReadOnlyList<string> UnpairedRightKeys,
    IReadOnlyDictionary<DifferenceKind, long> CountsByKind);
