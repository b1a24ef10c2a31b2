/*
 * Reads a workspace's messages for resubmission in stored order, optionally narrowed by a
 * Message Search expression: the expression's SQL prefilter picks the candidates and the
 * evaluator confirms each one, as the Search page does. Each message's origin names the
 * workspace and ends in "#<message id>".
 */
using System.Runtime.CompilerServices;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Resubmission;
using HL7Insight.Core.Search;
using HL7Insight.Data.Repositories;

namespace HL7Insight.Data.Resubmission;

public sealed class WorkspaceMessageSource : IMessageSource
{
    private readonly MessageRepository _messages;
    private readonly long _workspaceId;
    private readonly QueryNode? _filter;
    private readonly string _workspaceName;

    public WorkspaceMessageSource(MessageRepository messages, long workspaceId, string? filter, string? workspaceName)
    {
        _messages = messages;
        _workspaceId = workspaceId;
        _filter = ValidateFilter(filter);
        _workspaceName = workspaceName ?? $"workspace {workspaceId}";
    }

    /// <summary>Parses the filter, throwing on a bad expression; blank means every message.</summary>
    public static QueryNode? ValidateFilter(string? expression) =>
        string.IsNullOrWhiteSpace(expression) ? null : QueryParser.Parse(expression);

    public async IAsyncEnumerable<SourcedMessage> ReadAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var evaluator = new QueryEvaluator();
        var prefilter = _filter is null ? new SqlPrefilter() : PrefilterExtractor.Extract(_filter);
        long sequence = 0;
        await foreach (var (id, rawText) in _messages.StreamCandidatesAsync(_workspaceId, prefilter, ct))
        {
            if (_filter is null || evaluator.Matches(Hl7Parser.Parse(rawText), _filter))
                yield return new SourcedMessage(++sequence, rawText, $"{_workspaceName} #{id}");
        }
    }
}
