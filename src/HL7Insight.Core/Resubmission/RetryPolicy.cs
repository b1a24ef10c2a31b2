namespace HL7Insight.Core.Resubmission;

/// <summary>Retry behaviour for failed sends.</summary>
public sealed record RetryPolicy(int MaxAttempts = 3, int BaseDelayMs = 1000, bool Exponential = true)
{
    /// <summary>The delay before retry <paramref name="attempt"/> (1 for the first retry).</summary>
    public TimeSpan DelayForAttempt(int attempt) =>
        TimeSpan.FromMilliseconds(Exponential ? BaseDelayMs * Math.Pow(2, attempt - 1) : BaseDelayMs);
}
