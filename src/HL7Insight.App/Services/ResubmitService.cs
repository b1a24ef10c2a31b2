using HL7Insight.Core.Mllp;
using HL7Insight.Core.Resubmission;
using HL7Insight.Data.Repositories;
using HL7Insight.Data.Resubmission;
namespace HL7Insight.App.Services;

/// <summary>
/// An overview row for the problem report. It holds the message's identity, resolved the
/// same way as on the run history's detail page. It also holds the outcome and the full
/// per-attempt error chain, added on top of the processor's <see cref="ResubmitMessageOutcome"/>.
/// This lets the UI describe every problem with one consistent view instead of each
/// message kind carrying its own inline explanation.
/// </summary>
public sealed record ResubmitProblemRow(
    long Sequence,
    string Origin,
    ResubmitOutcomeKind Kind,
    string? MessageType,
    string? ControlId,
    string Snippet,
    int Attempts,
    TimeSpan Elapsed,
    TimeSpan? AckRoundTrip,
    string? AckCode,
    string? AckText,
    string? Error,
    IReadOnlyList<ResubmitAttemptError> AttemptErrors,
    string RawText,
    string? RawAck);

/// <summary>
/// The resubmission run's UI-ready result: the processor's <see cref="ResubmitResult"/>
/// plus the problem rows (identity resolved, chain attached) and the outcome of saving the
/// run to local history. A history failure must never discard a completed run, hence
/// <see cref="HistoryError"/> rides along instead of throwing.
/// </summary>
public sealed record ResubmitRunOutcome(
    ResubmitResult Result,
    IReadOnlyList<ResubmitProblemRow> Problems,
    long? HistoryRunId,
    string? HistoryError);

/// <summary>
/// Orchestrates a resubmission run from the UI's choices: builds the source; runs the
/// processor; resolves each problem's message identity the same way the run history's
/// detail page does; and saves the run to local history.
/// </summary>
/// <remarks>
/// Settings are loaded (and resolved through the active connection profile) by the caller
/// and embedded in the <see cref="ResubmitConfig"/> the UI assembles; this service only
/// executes.
/// </remarks>
public sealed class ResubmitService(
    ResubmitHistoryRepository history,
    AppSettingsService settings,
    MessageRepository messageRepository)
{
    public async Task<ResubmitRunOutcome> RunAsync(
        ResubmitConfig config,
        IProgress<ResubmitProgress>? progress,
        CancellationToken ct)
    {
        WorkspaceMessageSource.ValidateFilter(
            config.SourceKind == ResubmitSourceKind.Workspace ? config.FilterExpression : null);

        var transport = new MllpClientOptions(
            config.Host,
            config.Port,
            config.UseTls,
            config.AllowInvalidCertificates,
            config.ConnectTimeoutMs,
            config.ResponseTimeoutMs);
        var retry = new RetryPolicy(config.MaxAttempts, config.BaseDelayMs, config.ExponentialBackoff);
        var processor = new ResubmissionEngine(transport, retry, config.NackHandling);
        var startedAt = DateTime.UtcNow;
        var result = await processor.RunAsync(CreateSource(config), progress, ct);

        var problems = result.Problems
            .Select(problem =>
            {
                var identity = ResubmitOutcomeDescriber.Describe(problem);
                return new ResubmitProblemRow(
                    problem.Sequence,
                    problem.Origin,
                    problem.Kind,
                    identity.MessageType,
                    identity.ControlId,
                    identity.Snippet,
                    problem.Attempts,
                    problem.Elapsed,
                    problem.AckRoundTrip,
                    problem.AckCode,
                    problem.AckText,
                    problem.Error,
                    problem.AttemptErrors,
                    problem.RawText,
                    problem.RawAck);
            })
            .ToList();

        // History is best-effort: the run is over and the engine's report is the source of
        // truth, so a save failure still returns a complete outcome, with the reason
        // alongside for the page to surface.
        long? runId = null;
        string? historyError = null;
        try
        {
            var context = new ResubmitRunContext(
                config.SourceKind.ToString(),
                DescribeSource(config),
                config.Host,
                config.Port,
                config.UseTls,
                config.MaxAttempts,
                config.BaseDelayMs,
                config.ExponentialBackoff,
                (int)config.NackHandling,
                startedAt);

            runId = await history.SaveAsync(
                context,
                result,
                settings.Current.ResubmitHistoryRetainedRuns,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            historyError = "The run finished but could not be saved to history: " + ex.Message;
        }

        return new(result, problems, runId, historyError);
    }

    /// <summary>
    /// Dry-run overview: the same sequence the source will yield, duplicates and all, with
    /// identity resolved, so the user sees the volume and the order before committing;
    /// nothing is sent and nothing is saved. Capped at <paramref name="maxRows"/> so a
    /// large folder or query doesn't materialize.
    /// </summary>
    public async Task<ResubmitPreview> PreviewAsync(ResubmitConfig config, int maxRows, CancellationToken ct)
    {
        var rows = new List<ResubmitPreviewRow>();

        await foreach (var message in CreateSource(config).ReadAsync(ct))
        {
            if (rows.Count >= maxRows)
            {
                return new(rows, true);
            }

            var identity = ResubmitOutcomeDescriber.Describe(message.RawText);
            rows.Add(new ResubmitPreviewRow(
                message.Sequence,
                message.Origin,
                identity.MessageType,
                identity.ControlId,
                identity.Snippet));
        }

        return new(rows, false);
    }

    private static string DescribeSource(ResubmitConfig config) =>
        config.SourceKind switch
        {
            ResubmitSourceKind.Folder => config.FolderPath,
            ResubmitSourceKind.Workspace =>
                (string.IsNullOrWhiteSpace(config.FilterExpression)
                    ? config.WorkspaceName ?? $"workspace {config.WorkspaceId}"
                    : (config.WorkspaceName ?? $"workspace {config.WorkspaceId}") + " — " + config.FilterExpression),
            _ => config.Db.Query,
        };

    /// <summary>
    /// Builds the message source for the selected kind: a folder, a workspace read through
    /// the message repository (optionally filtered), or a database query.
    /// </summary>
    private IMessageSource CreateSource(ResubmitConfig config) =>
        config.SourceKind switch
        {
            ResubmitSourceKind.Folder => new FolderMessageSource(config.FolderPath!, config.Ordering),
            ResubmitSourceKind.Workspace => new WorkspaceMessageSource(
                messageRepository,
                config.WorkspaceId ?? throw new InvalidOperationException("Select a workspace to resubmit from."),
                config.FilterExpression,
                config.WorkspaceName),
            _ => new DbQueryMessageSource(config.Db),
        };
}
