using HL7Insight.Core.Mllp;

namespace HL7Insight.Core.Resubmission;

//
// What re-encoding a selection of messages for resubmission involves.
//

//
// One message that could not be represented exactly.
//
// Origin names where the element came from, and Detail is
// presentation-ready.
//
public sealed record WireEncodingProblem(long Sequence, string Origin, string Detail);

//
// Message counts grouped by agreed encoding.
//
// Source is the authoritative half and EncodingId the human half of the same
// decision: one encoding, one label.
//
public sealed record WireEncodingGroup(
	WireEncodingSource Source, string EncodingId, long Count)
{
	public string Describe()
		=> new WireEncodingDecision(EncodingId, Source, false).Describe();
}

//
// What re-encoding the selection as plain ASCII would cost, and whether that
// can be done at all.
//
// Total - PlainAscii are the elements of the selection that did not arrive
// as plain ASCII, and so the ones a run would touch.
//
// An element whose encoding could not be determined, or that carries a
// character the target cannot hold, cannot be re-encoded, so CanRun gates
// on both rather than discovering the condition mid-run against elements
// already rewritten.
//
public sealed record WireEncodingSummary(
	string Policy,
	long Total,
	long PlainAscii,
	IReadOnlyList<WireEncodingGroup> Groups,
	long Disagreements,
	long UndeterminedCount,
	IReadOnlyList<WireEncodingProblem> Undetermined,
	long UnencodableCount,
	IReadOnlyList<WireEncodingProblem>? Unencodable)
{
	public long Affected => Total - PlainAscii;

	public bool CanRun => UndeterminedCount == 0
		&& UnencodableCount == 0;
}
