/*
 * The part of LicenseService that says whether a paid licence was ever activated on this device,
 * read by TrialAvailable: the trial is not offered once one was.
 */
namespace HL7Insight.App.Services;

public sealed partial class LicenseService
{
    /// <summary>True once a paid licence was activated here; the date stays among the device facts
    /// after a deactivation or a dropped shared licence.</summary>
    private bool PaidLicenceUsed => _state.PaidActivatedUtc is not null;
}
