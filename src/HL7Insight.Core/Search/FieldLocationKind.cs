namespace HL7Insight.Core.Search;

/// <summary>The bounded outcomes of resolving a field currently marked for repeat.</summary>
public enum FieldLocationKind
{
	/// <summary>The field is present with a nonempty value.</summary>
	Value,
	/// <summary>The field is present but empty, so repeating would remove data.</summary>
	Empty,
	/// <summary>The message cannot provide the field now.</summary>
	SegmentMissing
}
