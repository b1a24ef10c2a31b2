namespace HL7Insight.Data.Entities;

/// <summary>
/// What kind of job a Workspace row represents: an import of real data,
/// or a side snapshot used by the Compare feature.
/// </summary>
public enum WorkspaceKind
{
    Import = 0,
    ComparisonSide = 1,
}
