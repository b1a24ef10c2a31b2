namespace HL7Insight.Core.Licensing;

/// <summary>
/// Decides whether the 14-day trial may be offered. A pure rule — the two
/// inputs are measured elsewhere so the rule stays testable.
/// </summary>
public static class TrialEligibility
{
    /// <summary>
    /// The trial is offered only when none has been recorded and no paid
    /// licence was ever activated.
    /// </summary>
    public static bool IsAvailable(bool trialAlreadyRecorded, bool paidLicenceEverActivated)
        => !trialAlreadyRecorded && !paidLicenceEverActivated;
}
