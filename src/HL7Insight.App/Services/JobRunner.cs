namespace HL7Insight.App.Services;

/// <summary>
/// A single-slot background job: one import/test/analyze task runs at a time and
/// the UI can observe its progress and cancel it. Deliberately simple — this
/// product has one background activity at a time, not a queue or a thread pool.
/// </summary>
public sealed class JobRunner
{
    private CancellationTokenSource? _cts;

    /// <summary>True while a job is running.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Short description of the running job, or null when idle.</summary>
    public string? JobName { get; private set; }

    /// <summary>Most recent progress text, or null when idle.</summary>
    public string? ProgressText { get; private set; }

    /// <summary>Most recent progress fraction 0–1, or null when indeterminate.</summary>
    public double? ProgressFraction { get; private set; }

    /// <summary>Raised whenever running state or progress changes, so the shell can re-render.</summary>
    public event Action? Changed;

    /// <summary>Reports progress for the currently running job.</summary>
    public void ReportProgress(string text, double? fraction = null)
    {
        ProgressText = text;
        ProgressFraction = fraction;
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs <paramref name="work"/> off the UI thread. The delegate receives a
    /// cancellation token and reports progress through
    /// <see cref="ReportProgress"/>. Returns null if another job is already running.
    /// </summary>
    public async Task<T?> RunAsync<T>(string name, Func<CancellationToken, Task<T>> work)
        where T : class
    {
        if (IsRunning) return null;

        _cts = new CancellationTokenSource();
        IsRunning = true;
        JobName = name;
        ProgressText = "Starting…";
        ProgressFraction = null;
        Changed?.Invoke();

        try
        {
            return await Task.Run(() => work(_cts.Token), _cts.Token);
        }
        finally
        {
            IsRunning = false;
            JobName = null;
            ProgressText = null;
            ProgressFraction = null;
            _cts.Dispose();
            _cts = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Cancels the running job, if any.</summary>
    public void Cancel() => _cts?.Cancel();
}
