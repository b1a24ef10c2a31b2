using HL7Insight.Core.Analytics;

namespace HL7Insight.Core.SpecDiscovery;

/// <summary>Discovered message spec for one field location.</summary>
public sealed record FieldSpec(
    string FieldPath,
    string FieldName,
    double PresencePct,
    bool Required,
    bool Repeats,
    long DistinctCount,
    bool Overflowed,
    IReadOnlyList<ValueCount> TopValues,
    bool TableCandidate,
    string? SpecOptionality = null,
    int Depth = 0);

/// <summary>Discovered spec for one segment and its fields.</summary>
public sealed record SegmentSpec(
    string SegmentId,
    string SegmentName,
    IReadOnlyList<FieldSpec> Fields);

/// <summary>Specs for one MSH-9 message type — e.g. ADT^A01, ADT^A08.</summary>
public sealed record MessageTypeSpec(
    string MessageType,
    long MessageCount,
    IReadOnlyList<SegmentSpec> Segments);

/// <summary>Discovered message spec — the cross-message layer above per-message profiling.</summary>
public sealed record InterfaceSpec(
    IReadOnlyList<MessageTypeSpec> Types,
    int RuleCount);
