using System;

namespace HL7Insight.Data.Entities;

/// <summary>
/// One frequency-drift anomaly persisted alongside the scan that produced
/// it. The value is stored as a snapshot so that a historical list of
/// findings stays readable after the underlying data has changed.
/// </summary>
public class AnomalyRunFinding
{
    public long   Id              { get; set; }
    /// <summary>
    /// Which <see cref="AnomalyBaseline"/> was compared against.
    /// </summary>
    public long   BaselineId      { get; set; }
    public DateTime RunAt         { get; set; }
    public required string MessageType { get; set; }
    public required string FieldPath   { get; set; }
    public required string Value       { get; set; }
    public double BaselinePct     { get; set; }
    public double CurrentPct      { get; set; }
    public double ZScore          { get; set; }
    public int    Severity        { get; set; }
}
