namespace HL7Insight.App.Services;

/// <summary>
/// An <see cref="IProgress{T}"/> that re-fires the consumer's callback at most once per
/// interval, always with the latest value — so a fast producer (a search scanning thousands
/// of messages a second) turns into a steady stream the UI can keep up with, instead of one
/// UI round-trip per message.
/// </summary>
/// <typeparam name="T">The progress value type.</typeparam>
public sealed class ThrottledProgress<T> : IProgress<T>
{
    private readonly Action<T> _onReport;
    private readonly TimeSpan _interval;
    private readonly Func<T, bool>? _isImportant;
    private long _lastForwardedTicks;

    /// <summary>Creates a throttle that forwards to <paramref name="onReport"/> at most once per
    /// <paramref name="interval"/>; values <paramref name="isImportant"/> flags bypass throttling.</summary>
    /// <param name="onReport">The downstream callback to forward throttled values to.</param>
    /// <param name="interval">Minimum gap between forwarded values.</param>
    /// <param name="isImportant">Optional predicate classifying values that must never be
    /// throttled.</param>
    public ThrottledProgress(Action<T> onReport, TimeSpan interval, Func<T, bool>? isImportant = null)
    {
        _onReport = onReport;
        _interval = interval;
        _isImportant = isImportant;
        _lastForwardedTicks = long.MinValue;
    }

    /// <summary>
    /// The most recently reported value, forwarded or not — always current, so <see cref="Flush"/>
    /// guarantees the consumer sees the terminal value even when the throttle was swallowing
    /// intermediate ones.
    /// </summary>
    public T? Latest { get; private set; }

    /// <inheritdoc />
    public void Report(T value)
    {
        Latest = value;
        var now = Environment.TickCount64;
        var due = _lastForwardedTicks == long.MinValue || now - _lastForwardedTicks >= _interval.TotalMilliseconds;
        if (due || _isImportant?.Invoke(value) == true)
        {
            _lastForwardedTicks = now;
            _onReport(value);
        }
    }

    /// <summary>Forwards the latest value, if any — call once when the producing task ends.</summary>
    public void Flush()
    {
        if (Latest is { } last)
        {
            _lastForwardedTicks = Environment.TickCount64;
            _onReport(last);
        }
    }
}
