/*
 * Computes field statistics for a workspace by streaming its candidate messages, parsing each one
 * and feeding it to a StreamingStatsAggregator under its message type. ProfileAsync only computes
 * the statistics. RecomputeAsync also saves them through StatsRepository, which replaces the
 * previous set.
 */
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Parsing;

namespace HL7Insight.Data.Repositories;

public sealed class WorkspaceStatsService
{
    private readonly MessageRepository _messageRepository;
    private readonly StatsRepository _statsRepository;
    public WorkspaceStatsService(MessageRepository messageRepository, StatsRepository statsRepository)
    {
        _messageRepository = messageRepository;
        _statsRepository = statsRepository;
    }

    public async Task RecomputeAsync(long workspaceId, CancellationToken ct = default)
    {
        // A recompute passes a new SqlPrefilter with its default values.
        var snapshots = await ProfileAsync(workspaceId, new Core.Search.SqlPrefilter(), ct);
        await _statsRepository.ReplaceForWorkspaceAsync(workspaceId, snapshots, ct);
    }

    /// <summary>The field statistics of the workspace's messages that pass the prefilter.</summary>
    public async Task<IReadOnlyList<FieldStatSnapshot>> ProfileAsync(long workspaceId, Core.Search.SqlPrefilter filter, CancellationToken ct = default)
    {
        var aggregator = new StreamingStatsAggregator(1000, 200, 120);
        await foreach (var candidate in _messageRepository.StreamCandidatesAsync(
            workspaceId, filter, ct))
        {
            // The message type comes from the parsed message, not from the stored row.
            var message = Hl7Parser.Parse(candidate.RawText);
            aggregator.Add(message, KeyFieldExtractor.Extract(message).MessageType);
        }
        // The snapshot is taken once the whole stream has been read.
        return aggregator.Snapshot();
    }
}
