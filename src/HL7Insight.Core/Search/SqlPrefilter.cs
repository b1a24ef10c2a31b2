namespace HL7Insight.Core.Search;

/// <summary>
/// A conservative SQL prefilter derived from a query AST.  Field-equality predicates are
/// pushed down to indexed columns; everything else falls back to substring LIKE terms
/// against <c>RawMessage</c>.
/// </summary>
public sealed class SqlPrefilter
{
    public string? MessageTypeEquals { get; set; }
    public string? MessageTypePrefix { get; set; }
    public string? TriggerEventEquals { get; set; }
    public string? ControlIdEquals { get; set; }
    public string? SendingAppEquals { get; set; }
    public string? SendingFacilityEquals { get; set; }
    public string? ReceivingAppEquals { get; set; }
    public string? ReceivingFacilityEquals { get; set; }
    public DateTime? TimestampMin { get; set; }
    public bool TimestampMinInclusive { get; set; }
    public DateTime? TimestampMax { get; set; }
    public bool TimestampMaxInclusive { get; set; }

    /// <summary>Substring patterns the prefilter requires on <c>RawMessage</c> (AND‑combined).</summary>
    public List<string> RequiredLiterals { get; } = new();

    /// <summary>True if the prefilter has no constraints — i.e. it would return every row.</summary>
    public bool IsEmpty =>
        MessageTypeEquals is null
        && MessageTypePrefix is null
        && TriggerEventEquals is null
        && ControlIdEquals is null
        && SendingAppEquals is null
        && SendingFacilityEquals is null
        && ReceivingAppEquals is null
        && ReceivingFacilityEquals is null
        && TimestampMin is null
        && TimestampMax is null
        && RequiredLiterals.Count == 0;
}
