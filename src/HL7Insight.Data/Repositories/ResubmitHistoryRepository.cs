/*
 * Keeps the history of resubmit runs: SaveAsync writes a finished run's header, its problem
 * messages and a log row for each of them (a NACKed one with the bytes it went out as), then trims
 * history to the newest retained runs (their log and problem rows go with them). The reads serve the
 * run log page: the summary, a page of log rows (optionally failures only), one problem and one
 * message's sent bytes.
 */
using System.Text.Json;
using HL7Insight.Core.Mllp;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Resubmission;
using HL7Insight.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace HL7Insight.Data.Repositories;

/// <summary>A run's header as the run log page shows it.</summary>
public sealed record ResubmitRunSummary(
    DateTime StartedAt, string Host, int Port, string SourceDetail,
    long Sent, long Acked, long Nacked, long Failed,
    bool Interrupted, string? StopReason, bool MessageLogEnabled);

/// <summary>
/// Each method creates and disposes its own context from the factory, so no context or tracked
/// entity is shared between calls.
/// </summary>
public sealed class ResubmitHistoryRepository
{
    private readonly IDbContextFactory<HL7InsightDbContext> _contextFactory;

    public ResubmitHistoryRepository(IDbContextFactory<HL7InsightDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// SaveAsync returns the new run's Id. It writes in three steps: the header, then the problem
    /// and log rows, then the pruning of old runs.
    /// </summary>
    public async Task<long> SaveAsync(ResubmitRunContext context, ResubmitResult result, int retainedRuns,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var run = new ResubmitRun
        {
            StartedAt = context.StartedAtUtc,
            FinishedAt = DateTime.UtcNow,
            SourceKind = context.SourceKind,
            SourceDetail = context.SourceDetail,
            Host = context.Host,
            Port = context.Port,
            UseTls = context.UseTls,
            MaxAttempts = context.MaxAttempts,
            BaseDelayMs = context.BaseDelayMs,
            ExponentialBackoff = context.ExponentialBackoff,
            NackHandling = context.NackHandling,
            Sent = result.Sent,
            Acked = result.Acked,
            Nacked = result.Nacked,
            Failed = result.Failed,
            StopReason = result.StopReason,
            // The engine reports only its problem messages, so only those are logged.
            MessageLogEnabled = false,
        };
        db.ResubmitRuns.Add(run);
        // This first save makes the database assign run.Id before that value is copied into RunId
        // on the child rows. Those rows link by the foreign-key column alone, with no navigation
        // property.
        await db.SaveChangesAsync(ct);

        // Only problem outcomes are iterated, so a run's log holds no Acked rows. Each problem
        // yields one ResubmitProblem and one ResubmitMessageLog with the same Sequence.
        foreach (var p in result.Problems)
        {
            var identity = ResubmitOutcomeDescriber.Describe(p);
            // hash is -1 when the origin has no '#'. For "ADT feed #42", the text after the last
            // '#' is "42", giving SourceMessageId 42. For "feed #abc" the parse fails and the
            // value stays null.
            var hash = p.Origin.LastIndexOf('#');
            // A NACKed message went out and was answered: keep its bytes as MllpClient encoded them.
            var encoding = p.Kind == ResubmitOutcomeKind.Nacked
                ? MllpClient.WireEncodingOf(p.RawText)
                : null;
            // The Elapsed cast truncates, so 12.9 ms is stored as 12. AckRoundTripMs stays null
            // when the outcome has no round trip. AttemptErrors is kept as a JSON string.
            db.ResubmitProblems.Add(new ResubmitProblem
            {
                RunId = run.Id, Sequence = p.Sequence, Origin = p.Origin, Kind = (int)p.Kind,
                MessageType = identity.MessageType ?? "", ControlId = identity.ControlId ?? "",
                Snippet = identity.Snippet, Attempts = p.Attempts, ElapsedMs = (long)p.Elapsed.TotalMilliseconds,
                AckRoundTripMs = (long?)p.AckRoundTrip?.TotalMilliseconds, AckCode = p.AckCode,
                AckControlId = p.AckControlId, AckText = p.AckText, Error = p.Error,
                AttemptLogJson = JsonSerializer.Serialize(p.AttemptErrors),
            });
            // For every kind except Nacked, encoding is null, so SentBytes is null too.
            // GetMessageLogPageAsync then reports HasSentBytes false, and GetSentAsync returns no
            // bytes.
            db.ResubmitMessageLogs.Add(new ResubmitMessageLog
            {
                RunId = run.Id, Sequence = p.Sequence, Kind = (int)p.Kind, Origin = p.Origin,
                MessageType = identity.MessageType ?? "", ControlId = identity.ControlId ?? "",
                Attempts = p.Attempts, ElapsedMs = (long)p.Elapsed.TotalMilliseconds, AckCode = p.AckCode,
                Encoding = encoding, SentBytes = encoding is null ? null : Hl7CharacterSets.Encode(p.RawText, encoding),
                // A workspace source's origin ends in "#<message id>" (WorkspaceMessageSource).
                SourceMessageId = context.SourceKind == "Workspace" && hash >= 0
                    && long.TryParse(p.Origin[(hash + 1)..], out var id) ? id : null,
            });
        }
        await db.SaveChangesAsync(ct);

        // Runs are ranked by Id, newest first. With retainedRuns 3 and runs 1–5, runs 5, 4 and 3
        // are skipped and stale is [1, 2]. A retainedRuns of 0 or less counts as 1, so the
        // highest-Id run always survives.
        var stale = await db.ResubmitRuns.OrderByDescending(r => r.Id).Skip(Math.Max(retainedRuns, 1))
            .Select(r => r.Id).ToListAsync(ct);
        // ExecuteDeleteAsync deletes in the database without loading entities. The log and problem
        // rows go through the cascading foreign keys configured on RunId.
        await db.ResubmitRuns.Where(r => stale.Contains(r.Id)).ExecuteDeleteAsync(ct);
        return run.Id;
    }

    /// <summary>
    /// Returns null for an unknown id. Interrupted is derived from a missing FinishedAt; runs saved
    /// by SaveAsync always set FinishedAt, so they report false.
    /// </summary>
    public async Task<ResubmitRunSummary?> GetRunAsync(long runId, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await db.ResubmitRuns.AsNoTracking().Where(r => r.Id == runId)
            .Select(r => new ResubmitRunSummary(r.StartedAt, r.Host, r.Port, r.SourceDetail, r.Sent, r.Acked,
                r.Nacked, r.Failed, r.FinishedAt == null, r.StopReason, r.MessageLogEnabled))
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// This uses the same Log filter as the page query, so the total matches the rows the pages
    /// return.
    /// </summary>
    public async Task<long> CountMessageLogAsync(long runId, bool failuresOnly, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        return await Log(db, runId, failuresOnly).LongCountAsync(ct);
    }

    public async Task<List<ResubmitMessageLogRow>> GetMessageLogPageAsync(long runId, int skip, int take,
        bool failuresOnly, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Ordering by Sequence before Skip and Take keeps pages stable. HasSentBytes is evaluated
        // in the query as a null test, so the byte column itself is never loaded.
        return await Log(db, runId, failuresOnly).OrderBy(l => l.Sequence).Skip(skip).Take(take)
            .Select(l => new ResubmitMessageLogRow(l.Sequence, l.Kind, l.Origin, l.MessageType, l.ControlId,
                l.Attempts, l.ElapsedMs, l.AckCode, l.SourceMessageId, l.Encoding, l.SentBytes != null))
            .ToListAsync(ct);
    }

    public async Task<ResubmitProblem?> GetProblemAsync(long runId, long sequence, CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Returns null when the run has no problem with that Sequence.
        return await db.ResubmitProblems.AsNoTracking()
            .FirstOrDefaultAsync(p => p.RunId == runId && p.Sequence == sequence, ct);
    }

    public async Task<(byte[]? Bytes, string? Encoding)> GetSentAsync(long runId, long sequence,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var row = await db.ResubmitMessageLogs.AsNoTracking()
            .Where(l => l.RunId == runId && l.Sequence == sequence)
            .Select(l => new { l.SentBytes, l.Encoding })
            .FirstOrDefaultAsync(ct);
        // This gives (null, null) both when no row matches and for a logged message that was not
        // NACKed, since SaveAsync stored no bytes or encoding for it.
        return (row?.SentBytes, row?.Encoding);
    }

    /// <summary>
    /// With failuresOnly set, every outcome kind except Acked is kept; without it, the filter is on
    /// the run alone.
    /// </summary>
    private static IQueryable<ResubmitMessageLog> Log(HL7InsightDbContext db, long runId, bool failuresOnly) =>
        db.ResubmitMessageLogs.AsNoTracking()
            .Where(l => l.RunId == runId && (!failuresOnly || l.Kind != (int)ResubmitOutcomeKind.Acked));
}
