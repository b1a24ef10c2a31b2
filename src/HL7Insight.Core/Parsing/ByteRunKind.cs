namespace HL7Insight.Core.Parsing;

public enum ByteRunKind
{
	/// <summary>Text a writer can reproduce, including ordinary line endings.</summary>
	Printable,
	/// <summary>A control byte with no HL7 or MLLP meaning, e.g. a BEL in a comment.</summary>
	Control,
	/// <summary>An MLLP framing byte (0x0B, 0x1C, 0x0D) met mid-run.</summary>
	Framing,
	/// <summary>Bytes the stated encoding does not accept at all.</summary>
	Invalid
}
