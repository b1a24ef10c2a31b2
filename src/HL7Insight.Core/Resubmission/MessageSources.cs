/*
 * Abstracts any source that streams sourced messages asynchronously and honours cancellation.
 */
namespace HL7Insight.Core.Resubmission;

public interface IMessageSource
{
    IAsyncEnumerable<SourcedMessage> ReadAsync(CancellationToken ct);
}
