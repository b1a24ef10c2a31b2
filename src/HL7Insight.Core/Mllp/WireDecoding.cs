using System.Text;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Mllp;

/// <summary>
/// Decides how an inbound payload is read as text: a configured encoding, else MSH-18, else detection
/// from the bytes. Any disagreement is reported with the text rather than silently substituted.
/// </summary>
public static class WireDecoding
{
    public const string Auto = "auto";

    public static InboundDecoded Decode(byte[] payload, string setting)
    {
        if (!string.IsNullOrWhiteSpace(setting) && setting != Auto && Hl7CharacterSets.IsKnown(setting))
        {
            try
            {
                return new InboundDecoded(
                    Hl7CharacterSets.CreateStrict(setting).GetString(payload), setting, null,
                    InboundEncodingSource.Configured);
            }
            catch (DecoderFallbackException)
            {
                return new InboundDecoded(
                    Hl7CharacterSets.CreateLenient(setting).GetString(payload), setting,
                    "Bytes arrived that are not valid " + Hl7CharacterSets.DisplayName(setting)
                    + "; shown with replacement characters. The sender is probably using a different encoding.",
                    InboundEncodingSource.Configured);
            }
        }

        // Latin-1 maps every byte to a character, so MSH-18 can be found before the encoding is known.
        var declared = Hl7CharacterSets.FromMsh18(Hl7CharacterSets.Msh18Of(Encoding.Latin1.GetString(payload)));
        if (!Hl7CharacterSets.IsMllpSafe(declared) || !Hl7CharacterSets.IsKnown(declared))
            return Detect(payload);

        try
        {
            return new InboundDecoded(
                Hl7CharacterSets.CreateStrict(declared).GetString(payload), declared, null,
                InboundEncodingSource.Msh18);
        }
        catch (DecoderFallbackException)
        {
            var detected = Detect(payload);
            return detected with
            {
                Warning = $"MSH-18 declares {Hl7CharacterSets.DisplayName(declared)}, but the bytes are not "
                    + $"valid in it; read as {Hl7CharacterSets.DisplayName(detected.EncodingId)} instead.",
            };
        }
    }

    /// <summary>The encoding a reply goes out in: the one received, unless that cannot travel over MLLP.</summary>
    public static string ReplyEncoding(string receivedEncoding) =>
        Hl7CharacterSets.IsMllpSafe(receivedEncoding) ? receivedEncoding : Hl7CharacterSets.Utf8;

    static InboundDecoded Detect(byte[] payload)
    {
        try
        {
            var file = MessageFileEncodings.Decode(payload, MessageFileEncodings.Auto);
            return new InboundDecoded(file.Text, file.EncodingId, null,
                file.FromByteOrderMark ? InboundEncodingSource.ByteOrderMark : InboundEncodingSource.Detected);
        }
        catch (MessageFileDecodingException ex)
        {
            return new InboundDecoded(Encoding.UTF8.GetString(payload), Hl7CharacterSets.Utf8,
                "The bytes could not be read in any expected encoding (" + ex.Message + "); shown as UTF-8.",
                InboundEncodingSource.Detected);
        }
    }
}

/// <summary>
/// An outbound encoding policy. Immutable; the three constructors are the three things the user can
/// choose per Target.
/// </summary>
public sealed record WireEncodingPolicy(
    WireEncodingMode Mode,
    string? FixedEncoding = null,
    string? DefaultEncoding = null)
{
    /// <summary>MSH-18, else the target's default, else unaccented text only.</summary>
    public static WireEncodingPolicy Auto(string? defaultEncoding = null) =>
        new(WireEncodingMode.Auto, null, defaultEncoding);

    public static WireEncodingPolicy Fixed(string encoding) => new(WireEncodingMode.Fixed, encoding);

    /// <summary>
    /// Fixed UTF-8, kept for the replay path only: messages injected into the preview rail
    /// already carry <c>{UTF8}</c> and have always been transcoded as UTF-8, and a replay must reproduce
    /// the wire it recorded. New Targets default to <see cref="Auto"/>; nothing else should use this.
    /// </summary>
    public static WireEncodingPolicy LegacyUtf8 { get; } = Fixed(Hl7CharacterSets.Utf8);

    /// <summary>The label a Target row shows, and the controls start from.</summary>
    public string Describe() => Mode switch
    {
        WireEncodingMode.Fixed => $"Fixed: {Hl7CharacterSets.DisplayName(FixedEncoding!)}",
        _ => DefaultEncoding is null
            ? "Auto"
            : $"Auto, otherwise {Hl7CharacterSets.DisplayName(DefaultEncoding)}",
    };
}

/// <summary>
/// How an inbound message's encoding was decided, reported beside the message so a Retry can reproduce
/// it and a payload that could not be stored honestly is still kept. Immutable.
/// </summary>
/// <remarks>
/// Of these <see cref="WireEncodingSource.TargetDefault"/> and <see cref="WireEncodingSource.Fixed"/> are
/// recipients' choices recorded at import; the other three are the sender's own bytes. The distinction is
/// what lets the Messages grid and the project export tell which captures need Relock at all.
/// </remarks>
public sealed record WireEncodingDecision(string? EncodingId, WireEncodingSource Source, bool Disagrees = false)
{
    /// <summary>False when nothing was stored and nothing ever will be, pending Relock.</summary>
    public bool CanSend => EncodingId is not null;

    /// <summary>The panel's one-line account, ignoring <see cref="Disagrees"/>: the top bar composes that.</summary>
    public string Describe()
    {
        return Source switch
        {
            WireEncodingSource.PlainAscii => "plain ASCII — unaffected",
            WireEncodingSource.Recorded => $"{Hl7CharacterSets.DisplayName(EncodingId!)} · recorded at import",
            WireEncodingSource.Msh18 => $"{Hl7CharacterSets.DisplayName(EncodingId!)} · from MSH-18",
            WireEncodingSource.TargetDefault => $"{Hl7CharacterSets.DisplayName(EncodingId!)} · target default",
            WireEncodingSource.Fixed => $"{Hl7CharacterSets.DisplayName(EncodingId!)} · fixed for this target",
            _ => "cannot be determined",
        };
    }
}
