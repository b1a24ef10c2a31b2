namespace HL7Insight.Core.Deidentification;

/// <summary>
/// One real value replaced with a stable pseudonym during a scrub pass, captured so the
/// link between original and pseudonym can be handed off.
/// </summary>
/// <param name="Category">Which category this value was scrubbed under.</param>
/// <param name="Original">The value as it appeared in the source message.</param>
/// <param name="Pseudonym">The stable replacement — the same Original always maps to this.</param>
/// <param name="Positions">Where each occurrence of Original appears, e.g. "PID-3-1";
/// a value repeated across messages accumulates every place it was seen.</param>
public sealed record PhiMapping(
    PhiCategory Category,
    string Original,
    string Pseudonym,
    IReadOnlyList<string> Positions)
{
    /// <summary>Convenience for call sites that have no position.</summary>
    public PhiMapping(PhiCategory category, string original, string pseudonym)
        : this(category, original, pseudonym, Array.Empty<string>())
    {
    }
}
