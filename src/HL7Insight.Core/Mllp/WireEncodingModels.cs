namespace HL7Insight.Core.Mllp;

/// <summary>Where the encoding of an inbound message was taken from.</summary>
public enum InboundEncodingSource
{
	Configured,
	Msh18,
	ByteOrderMark,
	Detected
}

/// <summary>How an inbound payload was read as text, where that encoding came from, and any doubt about it.</summary>
public sealed record InboundDecoded(string Text, string EncodingId, string? Warning, InboundEncodingSource Source);

/// <summary>Whether the wire encoding is resolved per message or fixed by the policy.</summary>
public enum WireEncodingMode
{
	Auto,
	Fixed
}

/// <summary>Which rule decided the wire encoding.</summary>
public enum WireEncodingSource
{
	PlainAscii,
	Recorded,
	Msh18,
	TargetDefault,
	Fixed,
	Undetermined
}
