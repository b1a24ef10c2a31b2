namespace HL7Insight.Core.Licensing;

/// <summary>
/// The rule that turns an unreachable licence server into a <i>grace period</i>
/// rather than an immediate lockout.
///
/// <para>
/// The entitlement is retained for a grace window measured from the last moment
/// the server <i>positively</i> confirmed it. The window covers transient
/// outages and laptops that are offline for a stretch; it is not a substitute
/// for connectivity.
/// </para>
/// </summary>
public static class LicenseGrace
{
    /// <summary>The grace period, in days, used when none is given.</summary>
    public const int DefaultDays = 30;

    /// <summary>
    /// True when the licence has gone unverified for longer than the grace
    /// window and should now be treated as invalid. A licence with no recorded
    /// confirmation has lapsed immediately.
    /// </summary>
    public static bool HasLapsed(DateTime? lastValidatedUtc, DateTime nowUtc, int graceDays = DefaultDays)
        => lastValidatedUtc is not { } confirmed
           || nowUtc - confirmed > TimeSpan.FromDays(graceDays);

    /// <summary>
    /// Days of grace remaining, less the whole days elapsed since the last
    /// confirmation. 0 when lapsed or never confirmed.
    /// </summary>
    public static int DaysRemaining(DateTime? lastValidatedUtc, DateTime nowUtc, int graceDays = DefaultDays)
        => lastValidatedUtc is { } confirmed
            ? Math.Max(0, graceDays - (int)(nowUtc - confirmed).TotalDays)
            : 0;
}
