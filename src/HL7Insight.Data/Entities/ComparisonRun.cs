/*
 * Holds the stored shape of a workspace comparison: one run row with its pairing mode and summary
 * counts, plus difference rows recorded per pair key and location.
 */
using System;

namespace HL7Insight.Data.Entities;

public class ComparisonRun
{
    public long Id { get; set; }
    public long LeftWorkspaceId { get; set; }
    public long RightWorkspaceId { get; set; }
    public int PairingMode { get; set; }
    public DateTime RunAt { get; set; }
    public long PairedCount { get; set; }
    public long IdenticalCount { get; set; }
    public long UnpairedLeftCount { get; set; }
    public long UnpairedRightCount { get; set; }
}

public class ComparisonDifferenceRow
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public required string PairKey { get; set; }
    public required string Location { get; set; }
    public int Kind { get; set; }
    public int Severity { get; set; }
    /// <summary>
    /// Both values are nullable, so a difference can record a value present on one side only.
    /// </summary>
    public string? LeftValue { get; set; }
    public string? RightValue { get; set; }
}
