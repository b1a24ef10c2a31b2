namespace HL7Insight.Core.Licensing;

using System;

/// <summary>
/// The one-per-machine, fourteen-day trial, kept apart from the paid licence
/// so a trial can never end up stored as if it were a paid licence.
/// </summary>
public sealed record TrialRecord(DateTime StartUtc, string MachineId)
{
    /// <summary>The trial ends this many days after it starts.</summary>
    public DateTime EndUtc => StartUtc.AddDays(TrialRecordCodec.TrialDays);

    /// <summary>Live between its start and its end, with a one-day clock allowance.</summary>
    public bool IsActive(DateTime nowUtc)
        => nowUtc >= StartUtc.AddDays(-1) && nowUtc < EndUtc;

    /// <summary>Whole days left, counted up — a fresh 14-day trial reads 14.</summary>
    public int DaysRemaining(DateTime nowUtc)
        => Math.Max(0, (int)Math.Ceiling((EndUtc - nowUtc).TotalDays));
}
