/*
 * Persists anomaly-detection baselines and their findings through short-lived EF Core contexts,
 * creating and disposing one per method call so that no tracked entities are shared between calls.
 * CreateAsync stores per-field snapshots as stat rows whose top values are kept as JSON text, and
 * GetSnapshotsAsync rebuilds snapshots from those rows with the same serializer options. Findings
 * from a run are written against a baseline id, and deleting a baseline removes its findings
 * first.
 */
using System.Text.Json;
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Anomaly;
using HL7Insight.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data.Repositories;

/// <summary>
/// Joined row: baseline header + resolved workspace name.
/// </summary>
public sealed record BaselineSummary(long Id, long WorkspaceId, string WorkspaceName, string Name,
    DateTime? PeriodStart, DateTime? PeriodEnd, DateTime CreatedAt);

public sealed class BaselineRepository
{
    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;
    public BaselineRepository(IDbContextFactory<HL7InsightDbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; using this one instance for
    /// both Serialize and Deserialize keeps TopValuesJson round-trippable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<List<AnomalyBaseline>> GetAllAsync(long workspaceId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.AnomalyBaselines.AsNoTracking()
            .Where(b => b.WorkspaceId == workspaceId)
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Lists baselines across all workspaces, most recent first, with workspace names resolved via
    /// a second by-key query rather than a LINQ navigation join.
    /// </summary>
    public async Task<List<BaselineSummary>> GetAllWithWorkspaceAsync(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var baselines = await db.AnomalyBaselines.AsNoTracking()
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync(ct);
        // Every workspace is loaded into an id-to-name map, so each baseline is resolved by a
        // dictionary lookup rather than one query per row.
        var workspaceNames = await db.Workspaces.AsNoTracking()
            .ToDictionaryAsync(w => w.Id, w => w.Name, ct);
        // A baseline whose WorkspaceId has no entry in the map still appears in the list, with the
        // placeholder name "(deleted workspace)".
        return baselines.Select(b => new BaselineSummary(b.Id, b.WorkspaceId,
            workspaceNames.GetValueOrDefault(b.WorkspaceId, "(deleted workspace)"), b.Name,
            b.PeriodStart, b.PeriodEnd, b.CreatedAt)).ToList();
    }

    public async Task<AnomalyBaseline> CreateAsync(
        long workspaceId, string name, DateTime? periodStart, DateTime? periodEnd,
        IReadOnlyList<FieldStatSnapshot> snapshots, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Stats are attached as child entities, so a single SaveChangesAsync inserts the header
        // and every stat row together; an empty snapshot list yields a baseline with no stats.
        var baseline = new AnomalyBaseline
        {
            WorkspaceId = workspaceId,
            Name = name,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            CreatedAt = DateTime.UtcNow,
            Stats = snapshots.Select(s => new AnomalyBaselineStat
            {
                MessageType = s.MessageType,
                FieldPath = s.FieldPath,
                TotalCount = s.TotalCount,
                NullCount = s.NullCount,
                TopValuesJson = JsonSerializer.Serialize(s.TopValues, JsonOptions),
            }).ToList(),
        };

        db.AnomalyBaselines.Add(baseline);
        // After the save, EF Core fills in generated keys, so the returned baseline carries its
        // database Id.
        await db.SaveChangesAsync(ct);
        return baseline;
    }

    public async Task<List<FieldStatSnapshot>> GetSnapshotsAsync(long baselineId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var rows = await db.AnomalyBaselineStats.AsNoTracking()
            .Where(s => s.BaselineId == baselineId)
            .ToListAsync(ct);

        // The fifth constructor argument has no column in the stat row, so it is always 0 here; a
        // JSON "null" deserializes to an empty list instead.
        return rows.Select(s => new FieldStatSnapshot(
            s.MessageType, s.FieldPath, s.TotalCount, s.NullCount, 0L,
            JsonSerializer.Deserialize<List<ValueCount>>(s.TopValuesJson, JsonOptions) ?? [])).ToList();
    }

    public async Task SaveFindingsAsync(long baselineId, IReadOnlyList<AnomalyFinding> findings, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // One timestamp is captured before the loop, so every finding from this call shares the
        // same RunAt and can be grouped as one run.
        var now = DateTime.UtcNow;
        db.AnomalyRunFindings.AddRange(findings.Select(f => new AnomalyRunFinding
        {
            BaselineId = baselineId,
            RunAt = now,
            MessageType = f.MessageType,
            FieldPath = f.FieldPath,
            Value = f.Value,
            BaselinePct = f.BaselinePct,
            CurrentPct = f.CurrentPct,
            ZScore = f.ZScore,
            Severity = (int)f.Severity,
        }));
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(long baselineId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync runs immediately as a set-based delete that bypasses the change
        // tracker. Findings are removed before the baseline row so none are left pointing at a
        // missing baseline.
        await db.AnomalyRunFindings.Where(f => f.BaselineId == baselineId).ExecuteDeleteAsync(ct);
        await db.AnomalyBaselines.Where(b => b.Id == baselineId).ExecuteDeleteAsync(ct);
    }
}
