using System;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Core.Mllp;

/// <summary>
/// Resolves the one encoding a message's bytes are written in, by a fixed precedence: the
/// passthrough rule (plain ASCII goes out unchanged), then the encoding the policy fixes, then the
/// encoding recorded with the message, then MSH-18, then the target's default, or undetermined.
/// </summary>
public static class WireEncodingResolver
{
	public static WireEncodingDecision Resolve(string message, string? recordedEncoding, WireEncodingPolicy policy)
	{
		var msh18 = Usable(Hl7CharacterSets.FromMsh18(Hl7CharacterSets.Msh18Of(message)));
		var recorded = Usable(recordedEncoding);
		var defaultEncoding = Usable(policy.DefaultEncoding);
		var fixedEncoding = policy.Mode == WireEncodingMode.Fixed ? Usable(policy.FixedEncoding) ?? Hl7CharacterSets.Utf8 : null;

		if (Hl7CharacterSets.IsPlainAscii(message))
			return new WireEncodingDecision(fixedEncoding ?? recorded ?? msh18 ?? defaultEncoding ?? Hl7CharacterSets.Ascii, WireEncodingSource.PlainAscii, false);
		if (fixedEncoding != null)
			return new WireEncodingDecision(fixedEncoding, WireEncodingSource.Fixed, false);
		if (recorded != null)
			return new WireEncodingDecision(recorded, WireEncodingSource.Recorded, msh18 != null && !SameBytes(message, recorded, msh18));
		if (msh18 != null)
			return new WireEncodingDecision(msh18, WireEncodingSource.Msh18, false);
		if (defaultEncoding != null)
			return new WireEncodingDecision(defaultEncoding, WireEncodingSource.TargetDefault, false);
		return new WireEncodingDecision(null, WireEncodingSource.Undetermined, false);
	}

	/// <summary>Usable means MLLP-safe and actually constructible.</summary>
	private static string? Usable(string? id) =>
		Hl7CharacterSets.IsMllpSafe(id) && Hl7CharacterSets.IsKnown(id) ? id!.ToLowerInvariant() : null;

	/// <summary>
	/// Whether choosing <paramref name="b"/> instead of <paramref name="a"/> would leave the bytes
	/// written unchanged; an encoding that cannot encode the message counts as different.
	/// </summary>
	private static bool SameBytes(string message, string a, string b)
	{
		if (a == b) return true;
		try { return Hl7CharacterSets.Encode(message, a).AsSpan().SequenceEqual(Hl7CharacterSets.Encode(message, b)); }
		catch (MessageEncodingException) { return false; }
	}
}
