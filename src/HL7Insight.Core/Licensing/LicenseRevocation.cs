namespace HL7Insight.Core.Licensing;

/// <summary>
/// Whether a licence-server refusal is definitive enough to give up on the
/// *standing* licence that returned it and stop honouring it.
/// </summary>
public static class LicenseRevocation
{
    /// <summary>True for the reasons that mean "this licence no longer authorises it anywhere".</summary>
    public static bool IsDefinitive(string? reason) => reason
        is "Revoked" or "Suspended" or "Expired" or "Cancelled" or "Inactive" or "SeatNotActivated";
}
