namespace HL7Insight.App.Services;

/// <summary>
/// Machine-local commercial state.
///
/// <see cref="LicenseKey"/> holds the pasted offline key text, so this
/// object only needs to remember what the user already entered.
/// </summary>
public sealed class LicenseState
{
    /// <summary>Whether the first run has been completed.</summary>
    public bool FirstRunCompleted { get; set; }

    /// <summary>Signed trial record blob.</summary>
    public string? TrialRecord { get; set; }

    /// <summary>The most recently pasted commercial license key text, if any.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>
    /// Cached result of the last verification of <see cref="LicenseKey"/>.
    /// </summary>
    public bool LicenseValid { get; set; }

    /// <summary>Friendly name of the cached license tier (e.g. "SiteStandard").</summary>
    public string? LicenseTierName { get; set; }

    /// <summary>Cached license expiry in UTC, or null for a perpetual license.</summary>
    public DateTime? LicenseExpiresUtc { get; set; }

    /// <summary>
    /// Machine timestamp of the last validation check.
    /// </summary>
    public DateTime? LastValidatedUtc { get; set; }

    /// <summary>
    /// The seat this machine holds, as recorded at activation.
    /// </summary>
    public string? SeatScope { get; set; }

    /// <summary>UTC time the person bound this machine to its seat — a paid seat's issue date.</summary>
    public DateTime? PaidActivatedUtc { get; set; }

    /// <summary>Hash of the signed-in person this machine was bound to.</summary>
    public string? ActivatedByUserId { get; set; }
}
