using System.Diagnostics;
using HL7Insight.Core.Mllp;

namespace HL7Insight.Core.Resubmission;

/// <summary>
/// Pure resubmission engine: drives a <see cref="MllpClient"/> over the messages a
/// <see cref="IMessageSource"/> yields, applying the retry policy and tallying outcomes.
/// </summary>
public sealed class ResubmissionEngine
{
    /// <summary>Default cap on retained non-resent and problem messages for the resubmission run detail view.</summary>
    public const int DefaultMaxRetainedProblems = 500;

    /// <summary>Per-message cap on retained source body (characters) so a capped run's memory stays bounded.</summary>
    private const int MaxRetainedBodyChars = 16 * 1024;

    private readonly MllpClientOptions target;
    private readonly RetryPolicy retry;
    private readonly NackHandling nackHandling;
    private readonly int maxRetainedProblems;

    public ResubmissionEngine(MllpClientOptions target, RetryPolicy retry, NackHandling nackHandling = NackHandling.Stop, int maxRetainedProblems = DefaultMaxRetainedProblems)
    {
        this.target = target;
        this.retry = retry;
        this.nackHandling = nackHandling;
        this.maxRetainedProblems = maxRetainedProblems;
    }

    /// <summary>
    /// Reads messages from <paramref name="source"/> and sends each one to the target,
    /// retrying per the policy. Streams already-resolved source messages.
    /// </summary>
    public async Task<ResubmitResult> RunAsync(IMessageSource source, IProgress<ResubmitProgress>? progress, CancellationToken ct)
    {
        var sent = 0L;
        var acked = 0L;
        var nacked = 0L;
        var failed = 0L;
        var totalAckRoundTrip = TimeSpan.Zero;
        string? lastError = null;
        var problems = new List<ResubmitMessageOutcome>();
        var problemsTruncated = false;
        ResubmitResult Finish(bool completed, string? reason, bool cancelledRun, Stopwatch swTotal)
        {
            swTotal.Stop();
            return new ResubmitResult(sent, acked, nacked, failed, completed, reason, swTotal.Elapsed, cancelledRun, totalAckRoundTrip, problems, problemsTruncated);
        }
        var swTotal = Stopwatch.StartNew();
        // Whether the run was stopped by the user, so the result reports it as cancelled.
        var cancelled = false;
        // Reports attempt-in-flight state (connecting/retrying) carrying the running totals, so the UI shows which
        // message is being transmitted and, on a retry, the previous attempt's error instead of a frozen screen.
        void report(SourcedMessage message, int attempt, ResubmitPhase phase, string? attemptError) =>
            progress?.Report(new ResubmitProgress(sent, acked, nacked, failed, message.Sequence, message.Origin, attemptError ?? lastError, attempt, retry.MaxAttempts, swTotal.Elapsed, TimeSpan.Zero, problems.Count, phase));

        // Resubmission holds one open client for the whole run (connect once, reconnect on failure). Dispose
        // on every exit path so an OperationCanceledException from ct.ThrowIfCancellationRequested does not
        // leak the connection.
        using var client = new MllpClient(target);
        progress?.Report(new ResubmitProgress(0, 0, 0, 0, 0, "", null, 1, retry.MaxAttempts, swTotal.Elapsed, TimeSpan.Zero, 0, ResubmitPhase.Connecting));
        try
        {
            await foreach (var message in source.ReadAsync(ct).ConfigureAwait(false))
            {
                var result = await SendWithRetryAsync(client, message, report, ct).ConfigureAwait(false);
                sent++;
                if (result.AckRoundTrip is { } rtt) totalAckRoundTrip += rtt;
                if (result.Kind != ResubmitOutcomeKind.Acked)
                {
                    // Record the last non-success error for the UI, and retain a bounded set of
                    // non-resent and problem messages for the run detail view.
                    lastError = result.Error;
                    if (problems.Count < maxRetainedProblems)
                    {
                        // Cap the retained per-message body so capped runs stay memory-bounded.
                        problems.Add(Bound(result));
                    }
                    else
                    {
                        problemsTruncated = true;
                    }
                }
                switch (result.Kind)
                {
                    case ResubmitOutcomeKind.Acked: acked++; break;
                    case ResubmitOutcomeKind.Nacked: nacked++; break;
                    case ResubmitOutcomeKind.Failed: failed++; break;
                }
                progress?.Report(new ResubmitProgress(sent, acked, nacked, failed, message.Sequence, message.Origin, lastError, result.Attempts, retry.MaxAttempts, swTotal.Elapsed, result.AckRoundTrip ?? result.Elapsed, problems.Count, ResubmitPhase.Sending));

                if (result.Kind == ResubmitOutcomeKind.Nacked && nackHandling == NackHandling.Stop)
                {
                    return Finish(false, $"Stopped on NACK ({result.Error}) at sequence {message.Sequence}.", cancelled, swTotal);
                }
                if (result.Kind == ResubmitOutcomeKind.Failed)
                {
                    return Finish(false, $"Transport failure at sequence {message.Sequence} after {result.Attempts} attempt(s): {result.Error}", cancelled, swTotal);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            cancelled = true;
            return Finish(false, $"Cancelled after {sent:N0} message(s).", cancelled, swTotal);
        }

        return Finish(true, null, cancelled, swTotal);
    }

    /// <summary>Caps the retained <see cref="ResubmitMessageOutcome.RawText"/> of an outcome at
    /// <see cref="MaxRetainedBodyChars"/> characters.</summary>
    internal static ResubmitMessageOutcome Bound(ResubmitMessageOutcome outcome) =>
        outcome.RawText.Length <= MaxRetainedBodyChars
            ? outcome
            : outcome with { RawText = outcome.RawText[..MaxRetainedBodyChars] + "\r…(truncated)" };

    private async Task<ResubmitMessageOutcome> SendWithRetryAsync(MllpClient client, SourcedMessage message, Action<SourcedMessage, int, ResubmitPhase, string?> reportAttempt, CancellationToken ct)
    {
        var wall = Stopwatch.StartNew();
        TimeSpan? lastRoundTrip = null;
        AckResult? lastAck = null;
        string? lastError = null;
        var lastWasNack = false;
        var attemptErrors = new List<ResubmitAttemptError>();

        for (var attempt = 1; attempt <= retry.MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // A retry is a fresh attempt: report it so the UI shows the retry and the previous error.
            if (attempt > 1) reportAttempt(message, attempt, ResubmitPhase.Retrying, lastError);
            try
            {
                if (!client.IsConnected)
                {
                    reportAttempt(message, attempt, ResubmitPhase.Connecting, lastError);
                    await client.ConnectAsync(ct).ConfigureAwait(false);
                }
                var resp = await client.SendAsync(message.RawText, ct).ConfigureAwait(false);
                lastAck = resp.Ack;
                lastRoundTrip = resp.Elapsed;
                if (resp.Ack.Status == AckStatus.Accept)
                {
                    return Outcome(ResubmitOutcomeKind.Acked, attempt);
                }

                lastError = $"{resp.Ack.Code}: {resp.Ack.Text}";
                lastWasNack = true;
                attemptErrors.Add(new ResubmitAttemptError(attempt, true, resp.Ack.Code + ": " + resp.Ack.Text));
                if (nackHandling != NackHandling.Retry)
                {
                    return Outcome(ResubmitOutcomeKind.Nacked, attempt, lastError);
                }
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or System.Net.Sockets.SocketException)
            {
                lastError = ex.Message;
                lastWasNack = false;
                attemptErrors.Add(new ResubmitAttemptError(attempt, false, ex.Message));
                client.Dispose();
            }

            if (attempt < retry.MaxAttempts)
            {
                await Task.Delay(retry.DelayForAttempt(attempt), ct).ConfigureAwait(false);
            }
        }

        return Outcome(lastWasNack ? ResubmitOutcomeKind.Nacked : ResubmitOutcomeKind.Failed, retry.MaxAttempts, lastError);

        ResubmitMessageOutcome Outcome(ResubmitOutcomeKind kind, int attempts, string? error = null) =>
            new(message.Sequence, message.Origin, kind, attempts, wall.Elapsed, kind == ResubmitOutcomeKind.Failed ? null : lastRoundTrip,
                message.RawText, lastAck?.Code, lastAck?.ControlId, lastAck?.Text, lastAck?.RawAck, error, attemptErrors);
    }

}
