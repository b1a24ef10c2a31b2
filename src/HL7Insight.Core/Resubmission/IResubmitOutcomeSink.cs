using System.Threading;
using System.Threading.Tasks;

namespace HL7Insight.Core.Resubmission;

/// <summary>
/// Records one <see cref="ResubmitMessageOutcome"/> at a time as the sends they describe finish.
/// </summary>
public interface IResubmitOutcomeSink
{
	/// <summary>Records the outcome of one message.</summary>
	ValueTask RecordAsync(ResubmitMessageOutcome outcome, CancellationToken ct);

	/// <summary>Completes whatever the implementation has to do once no more outcomes follow.</summary>
	ValueTask FlushAsync(CancellationToken ct);
}
