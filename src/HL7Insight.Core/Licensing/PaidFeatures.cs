using System.Linq;

namespace HL7Insight.Core.Licensing;

/// <summary>
/// Presentation metadata for <see cref="PaidFeature"/> — the one place the display names the
/// customer sees live.
/// </summary>
public static class PaidFeatures
{
    /// <summary>The short list of what stays free.</summary>
    public const string FreeSummary = "Viewer, Search and Workspaces";

    public static string DisplayName(PaidFeature feature) => feature switch
    {
        PaidFeature.SpecDiscovery => "Spec Discovery",

        PaidFeature.Deidentify => "De-identify",
        PaidFeature.Mllp => "MLLP",

        // Still named, though it is kept off the customer-facing list (see IsListed).
        PaidFeature.Anomalies => "Anomalies",

        _ => feature.ToString(),
    };

    /// <summary>The paid features, in the order a customer meets them.</summary>
    public static IReadOnlyList<PaidFeature> All =>
    [
        PaidFeature.Analytics, PaidFeature.Compare, PaidFeature.Diagnosis,
        PaidFeature.Anomalies, PaidFeature.Deidentify,
        PaidFeature.SpecDiscovery, PaidFeature.Documentation,
        PaidFeature.Regression, PaidFeature.Mllp, PaidFeature.Resubmit,
    ];

    /// <summary>
    /// The features shown to customers — <see cref="All"/> minus those hidden from them.
    /// </summary>
    public static IReadOnlyList<PaidFeature> Listed =>
        [.. All.Where(IsListed)];

    /// <summary>Whether a feature is shown to customers.</summary>
    public static bool IsListed(PaidFeature feature) =>
        Array.IndexOf(HiddenFromCustomers, feature) < 0;

    /// <summary>
    /// Names the listed paid features, separated by middle dots.
    /// </summary>
    public static string Summary =>
        string.Join(" · ", Listed.Select(DisplayName));

    public static string Sentence
    {
        get
        {
            var names = Listed.Select(DisplayName).ToList();
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        }
    }

    private static readonly PaidFeature[] HiddenFromCustomers = [PaidFeature.Anomalies];
}
