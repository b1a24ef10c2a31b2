using System.IO.Compression;
using System.Text.Json;

namespace HL7Insight.Core.Resubmission;

public interface IMessageSource
{
    IAsyncEnumerable<SourcedMessage> ReadAsync(CancellationToken ct);
}
