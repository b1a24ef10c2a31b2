/*
 * Holds one destination's encoding choice as a bindable mode plus two optional encoding names, and
 * turns it into a wire policy on demand through ToPolicy. Only the name that matches the current
 * mode is read, so switching modes keeps the other value for when the user switches back.
 */
using HL7Insight.Core.Mllp;
using HL7Insight.Core.Parsing;

namespace HL7Insight.App.Services;

/// <summary>
/// The wire-encoding policy a <em>destination</em> should apply instead of the
/// user's single global wire-encoding preference.
///
/// <para>
/// <see cref="WireEncodingPreferences"/> keeps one process-global policy, and it is correct
/// for what it describes — how <em>this</em> machine handles inbound text when it has no
/// better knowledge. But a network destination may demand its own encoding, so the global
/// policy is the wrong tool there.
/// </para>
///
/// <para>
/// <see cref="Mode"/> here is an explicit enum rather than a nullable value so the form can
/// bind it directly.
/// </para>
/// </summary>
public sealed class TargetEncodingSetting
{
    /// <summary>
    /// ToPolicy treats every value other than Fixed as Auto.
    /// </summary>
    public WireEncodingMode Mode { get; set; }

    /// <summary>Used when <see cref="Mode"/> is <see cref="WireEncodingMode.Fixed"/>.</summary>
    public string? FixedEncoding { get; set; }

    /// <summary>Used when <see cref="Mode"/> is <see cref="WireEncodingMode.Auto"/>.</summary>
    public string? DefaultEncoding { get; set; }

    /// <summary>
    /// The policy to apply on the wire.
    ///
    /// A missing <see cref="FixedEncoding"/> falls back to UTF-8.
    /// </summary>
    public WireEncodingPolicy ToPolicy()
        => Mode == WireEncodingMode.Fixed
            ? WireEncodingPolicy.Fixed(FixedEncoding ?? Hl7CharacterSets.Utf8)
            : WireEncodingPolicy.Auto(DefaultEncoding);

    /// <summary>
    /// A shallow copy is enough: the members are an enum and immutable strings, so setting a
    /// property on the copy never changes the original.
    /// </summary>
    public TargetEncodingSetting Clone() => (TargetEncodingSetting)MemberwiseClone();
}
