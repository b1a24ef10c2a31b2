/*
 * Reads the messages to resubmit from an external database query, splitting a cell that holds
 * several messages as imports do. Each message's origin names the provider and the result row.
 */
using System.Runtime.CompilerServices;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Resubmission;
using HL7Insight.Data.External;

namespace HL7Insight.Data.Resubmission;

public sealed class DbQueryMessageSource : IMessageSource
{
    private readonly ExternalDbSettings _settings;

    public DbQueryMessageSource(ExternalDbSettings settings) => _settings = settings;

    public async IAsyncEnumerable<SourcedMessage> ReadAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var provider = ExternalDbProviders.DisplayName(_settings.Provider);
        long sequence = 0, row = 0;
        await foreach (var result in ExternalDbQueryReader.ReadAsync(_settings, 0, ct))
        {
            row++;
            foreach (var text in MessageSplitter.Split(result.RawText))
                yield return new SourcedMessage(++sequence, text, $"{provider} row {row}");
        }
    }
}
