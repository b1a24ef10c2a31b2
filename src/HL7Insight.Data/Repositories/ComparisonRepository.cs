using HL7Insight.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data.Repositories;

/// <summary>
/// Comparison run headers and leaf differences. Writes are committed in
/// batches (rows are high-volume); reads paginate because a large partner
/// feed can produce millions of differences per run and the views must not
/// try to hold them all on the UI thread.
/// </summary>
public sealed class ComparisonRepository
{
    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;

    public ComparisonRepository(IDbContextFactory<HL7InsightDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>Persist a header and its differences, returning the saved run.</summary>
    public async Task<ComparisonRun> SaveAsync(
        long leftWorkspaceId,
        long rightWorkspaceId,
        HL7Insight.Core.Comparison.PairingMode mode,
        HL7Insight.Core.Comparison.ComparisonResult result,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        var run = new ComparisonRun
        {
            LeftWorkspaceId = leftWorkspaceId,
            RightWorkspaceId = rightWorkspaceId,
            PairingMode = (int)mode,
            RunAt = DateTime.UtcNow,
            PairedCount = result.PairedCount,
            IdenticalCount = result.IdenticalCount,
            UnpairedLeftCount = result.UnpairedLeftKeys.Count,
            UnpairedRightCount = result.UnpairedRightKeys.Count
        };
        db.ComparisonRuns.Add(run);
        await db.SaveChangesAsync(ct);

        var rows = result.Diffs.SelectMany(pair => pair.Differences.Select(d => new ComparisonDifferenceRow
        {
            RunId = run.Id,
            PairKey = pair.PairKey,
            Location = d.Location,
            Kind = (int)d.Kind,
            Severity = (int)d.Severity,
            LeftValue = Truncate(d.LeftValue),
            RightValue = Truncate(d.RightValue)
        }));

        var batch = new List<ComparisonDifferenceRow>(5_000);
        foreach (var row in rows)
        {
            batch.Add(row);
            if (batch.Count == 5_000)
            {
                db.ComparisonDifferences.AddRange(batch);
                await db.SaveChangesAsync(ct);
                db.ChangeTracker.Clear();
                batch.Clear();
            }
        }
        if (batch.Count > 0)
        {
            db.ComparisonDifferences.AddRange(batch);
            await db.SaveChangesAsync(ct);
        }

        return run;
    }

    /// <summary>Recent runs, newest first, for the Comparison view's run list.</summary>
    public async Task<List<ComparisonRun>> GetRunsAsync(CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.ComparisonRuns.AsNoTracking()
            .OrderByDescending(r => r.RunAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Grid of kind x severity -> count, so the filter/diff views can render a
    /// faithful tree without materialising tens of millions of rows.
    /// </summary>
    public async Task<Dictionary<(int Kind, int Severity), long>> GetKindCountsAsync(
        long runId,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var    rows = await db.ComparisonDifferences.AsNoTracking()
            .Where(d => d.RunId == runId)
            .GroupBy(d => new
            {
                d.Kind,
                d.Severity
            })
            .Select(g => new
            {
                g.Key.Kind,
                g.Key.Severity,
                Count = g.LongCount()
            })
            .ToListAsync(ct);
        return rows.ToDictionary(g => (g.Kind, g.Severity), g => g.Count);
    }

    /// <summary>A bounded page of differences, for drilling into one kind.</summary>
    public async Task<List<ComparisonDifferenceRow>> GetDifferencesAsync(
        long runId,
        int?                     kind,
        int                      skip,
        int                      take,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var query = db.ComparisonDifferences.AsNoTracking().Where(d => d.RunId == runId);
        if (kind.HasValue)
        {
            var k = kind.Value;
            query = query.Where(d => d.Kind == k);
        }
        return await query.OrderBy(d => d.Id).Skip(skip).Take(take).ToListAsync(ct);
    }

    private static string? Truncate(string? value)
    {
        const int max = 500;
        return value is null || value.Length <= max ? value : value[..max] + "…";
    }
}
