namespace HL7Insight.Core.SpecDiscovery;

/// <param name="IncludeUnobservedFields">Also document declared fields never seen in the sample.</param>
/// <param name="MaxComponentsListed">Cap on component rows per field.</param>
/// <param name="MaxTableCodesListed">Cap on defined-code rows per table.</param>
/// <param name="MaxObservedValuesListed">Cap on most-common sample values per field.</param>
/// <param name="MaxDepth">0 generates the root segment plus every complex component reachable from it
/// (same traversal as <see cref="SpecDiscoveryExtractor.CollectDataTypeClosure"/>); positive values cap
/// that recursion. Does not truncate non-data-type child segments.</param>
public sealed record SegmentReferenceOptions(
    bool IncludeUnobservedFields = true,
    int MaxComponentsListed = 4,
    int MaxTableCodesListed = 6,
    int MaxObservedValuesListed = 4,
    int MaxDepth = 0);
