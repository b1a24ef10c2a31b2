/*
 * Anomaly detection against saved baselines. A baseline is the field statistics of a workspace
 * over an optional time window (Core's StreamingStatsAggregator, as the workspace statistics are
 * built), saved through BaselineRepository. Detection profiles a workspace's window the same way
 * and, for every message type and field both sides hold (and the all-types MSH-9 mix), compares
 * each value's share of the populated occurrences with a two-proportion z-score; values whose
 * share moved significantly become findings, saved against the baseline and returned largest
 * shift first.
 */
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Anomaly;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Services;

public sealed class AnomalyService
{
    /// <summary>Populated occurrences each side needs before its shares are compared.</summary>
    private const long MinSample = 30;

    // |z| thresholds for Info, Warning and Critical.
    private const double InfoZ = 3, WarningZ = 4, CriticalZ = 6;

    private readonly WorkspaceStatsService _stats;
    private readonly BaselineRepository _baselines;

    public AnomalyService(WorkspaceStatsService stats, BaselineRepository baselines)
    {
        _stats = stats;
        _baselines = baselines;
    }

    public async Task<AnomalyBaseline> CreateBaselineAsync(
        long workspaceId, string name, DateTime? from, DateTime? to, CancellationToken ct = default)
    {
        var snapshots = await ProfileAsync(workspaceId, from, to, ct);
        return await _baselines.CreateAsync(workspaceId, name, from, to, snapshots, ct);
    }

    public async Task<IReadOnlyList<AnomalyFinding>> DetectAsync(
        long baselineId, long workspaceId, DateTime? from, DateTime? to, CancellationToken ct = default)
    {
        var baseline = await _baselines.GetSnapshotsAsync(baselineId, ct);
        var current = (await ProfileAsync(workspaceId, from, to, ct))
            .ToDictionary(s => (s.MessageType, s.FieldPath));

        var findings = new List<AnomalyFinding>();
        foreach (var b in baseline)
        {
            // The all-types rollup ("") would repeat each type's findings; only its MSH-9 rows, where
            // a shift in the mix of message types shows, are compared.
            if (b.MessageType.Length == 0 && !b.FieldPath.StartsWith("MSH-9", StringComparison.Ordinal)) continue;
            if (!current.TryGetValue((b.MessageType, b.FieldPath), out var c)) continue;
            long n1 = b.TotalCount - b.NullCount, n2 = c.TotalCount - c.NullCount;
            if (n1 < MinSample || n2 < MinSample) continue;

            var baseCounts = b.TopValues.ToDictionary(v => v.Value, v => v.Count);
            var currentCounts = c.TopValues.ToDictionary(v => v.Value, v => v.Count);
            foreach (var value in baseCounts.Keys.Union(currentCounts.Keys))
            {
                long x1 = baseCounts.GetValueOrDefault(value), x2 = currentCounts.GetValueOrDefault(value);
                double p1 = (double)x1 / n1, p2 = (double)x2 / n2;
                double pooled = (double)(x1 + x2) / (n1 + n2);
                double se = Math.Sqrt(pooled * (1 - pooled) * (1.0 / n1 + 1.0 / n2));
                if (se == 0) continue;
                double z = (p2 - p1) / se;
                double abs = Math.Abs(z);
                if (abs < InfoZ) continue;
                var severity = abs >= CriticalZ ? AnomalySeverity.Critical
                    : abs >= WarningZ ? AnomalySeverity.Warning
                    : AnomalySeverity.Info;
                findings.Add(new AnomalyFinding(
                    MessageType: b.MessageType, FieldPath: b.FieldPath, Value: value,
                    BaselinePct: p1, CurrentPct: p2, ZScore: z, Severity: severity,
                    BaselineSample: n1, CurrentSample: n2));
            }
        }

        findings.Sort((x, y) => Math.Abs(y.ZScore).CompareTo(Math.Abs(x.ZScore)));
        await _baselines.SaveFindingsAsync(baselineId, findings, ct);
        return findings;
    }

    /// <summary>Field statistics of a workspace's messages whose MSH-7 falls in the window (either
    /// bound may be open), built as the workspace statistics are.</summary>
    private Task<IReadOnlyList<FieldStatSnapshot>> ProfileAsync(
        long workspaceId, DateTime? from, DateTime? to, CancellationToken ct)
        => _stats.ProfileAsync(workspaceId, new SqlPrefilter
        {
            TimestampMin = from, TimestampMinInclusive = true,
            TimestampMax = to, TimestampMaxInclusive = true,
        }, ct);
}
