/*
 * Stores and reads a workspace's per-field statistics as FieldStatistic rows, with each row's top
 * values kept as JSON. Every method opens its own short-lived DbContext from the factory, so the
 * repository holds no state beyond the factory. ReplaceForWorkspaceAsync swaps a workspace's whole
 * set at once. The read methods turn rows back into FieldStatSnapshot values, using the same JSON
 * options as writing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using HL7Insight.Core.Analytics;
using HL7Insight.Data.Entities;

namespace HL7Insight.Data.Repositories;

public sealed class StatsRepository
{
    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;
    public StatsRepository(IDbContextFactory<HL7InsightDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task ReplaceForWorkspaceAsync(long workspaceId, IReadOnlyList<FieldStatSnapshot> snapshots,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // One transaction, so a failed or cancelled save keeps the old statistics whole.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // The delete runs as a direct database statement inside the transaction. With an empty
        // snapshot list, the commit leaves the workspace with no statistics.
        await db.FieldStatistics.Where(s => s.WorkspaceId == workspaceId).ExecuteDeleteAsync(ct);
        // All rows written in one run share the same ComputedAt.
        var now = DateTime.UtcNow;
        const int chunk = 2000;
        // Each batch is saved and the tracker cleared, so the number of tracked entities stays
        // bounded. For example, 4500 snapshots give saves of 2000, 2000 and 500.
        for (var i = 0; i < snapshots.Count; i += chunk)
        {
            foreach (var s in snapshots.Skip(i).Take(chunk))
            {
                db.FieldStatistics.Add(new FieldStatistic
                {
                    WorkspaceId = workspaceId,
                    MessageType = s.MessageType,
                    FieldPath = s.FieldPath,
                    TotalCount = s.TotalCount,
                    NullCount = s.NullCount,
                    DistinctCount = s.DistinctCount,
                    TopValuesJson = JsonSerializer.Serialize(s.TopValues, JsonOptions),
                    Overflowed = s.Overflowed,
                    ComputedAt = now
                });
            }
            await db.SaveChangesAsync(ct);
            db.ChangeTracker.Clear();
        }
        await transaction.CommitAsync(ct);
    }

    public async Task<Dictionary<string, FieldStatSnapshot>> GetForTypeAsync(long workspaceId, string messageType,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var rows = await db.FieldStatistics.AsNoTracking()
            .Where(s => s.WorkspaceId == workspaceId && s.MessageType == messageType)
            .ToListAsync(ct);
        // ToDictionary throws if two rows of this type share a field path.
        return rows.ToDictionary(r => r.FieldPath, ToSnapshot);
    }

    public async Task<List<FieldStatSnapshot>> GetAllAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var rows = await db.FieldStatistics.AsNoTracking()
            .Where(s => s.WorkspaceId == workspaceId)
            .ToListAsync(ct);
        return rows.Select(ToSnapshot).ToList();
    }

    public async Task<bool> HasStatsAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.FieldStatistics.AnyAsync(s => s.WorkspaceId == workspaceId, ct);
    }

    private static FieldStatSnapshot ToSnapshot(FieldStatistic r)
    {
        // A stored JSON null deserializes to null and becomes an empty list.
        IReadOnlyList<ValueCount> top = JsonSerializer.Deserialize<List<ValueCount>>(r.TopValuesJson, JsonOptions) ?? [];
        return new FieldStatSnapshot(r.MessageType, r.FieldPath, r.TotalCount, r.NullCount, r.DistinctCount,
            top, r.Overflowed);
    }

    /// <summary>
    /// Web defaults, shared by writing and reading, so property names round-trip the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
