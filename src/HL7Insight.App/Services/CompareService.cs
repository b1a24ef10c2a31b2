/*
 * Compares two workspaces: streams each one's messages in stored order, keyed by control id
 * (MSH-10), runs Core's ComparisonEngine over them with the chosen pairing, and saves the run and
 * its differences through ComparisonRepository.
 */
using HL7Insight.Core.Comparison;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Services;

public sealed class CompareService
{
    private readonly MessageRepository _messages;
    private readonly ComparisonRepository _comparisons;
    private readonly ComparisonEngine _engine = new();

    public CompareService(MessageRepository messages, ComparisonRepository comparisons)
    {
        _messages = messages;
        _comparisons = comparisons;
    }

    public async Task<(ComparisonResult Result, ComparisonRun Run)> CompareWorkspacesAsync(
        long leftWorkspaceId, long rightWorkspaceId, PairingMode mode, CancellationToken ct = default)
    {
        var left = await LoadAsync(leftWorkspaceId, ct);
        var right = await LoadAsync(rightWorkspaceId, ct);
        var result = _engine.Compare(left, right, mode, ct);
        var run = await _comparisons.SaveAsync(leftWorkspaceId, rightWorkspaceId, mode, result, ct);
        return (result, run);
    }

    private async Task<List<ComparisonInput>> LoadAsync(long workspaceId, CancellationToken ct)
    {
        var inputs = new List<ComparisonInput>();
        await foreach (var (_, raw) in _messages.StreamCandidatesAsync(workspaceId, new SqlPrefilter(), ct))
            inputs.Add(new ComparisonInput(KeyFieldExtractor.Extract(Hl7Parser.Parse(raw)).ControlId ?? "", raw));
        return inputs;
    }
}
