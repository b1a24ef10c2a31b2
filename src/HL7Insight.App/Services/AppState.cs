/*
 * State shared by the pages for the app's lifetime: the active workspace (with a Changed event
 * for the layout), each page's saved form values by key, the message handed to the Viewer with
 * the route to return to, and the last search run so the Search page can show it again.
 */
using HL7Insight.Data.Entities;

namespace HL7Insight.App.Services;

public sealed class AppState
{
    private readonly Dictionary<string, object?> _pageState = new();

    /// <summary>The workspace the pages work on, or null when none is selected.</summary>
    public Workspace? CurrentWorkspace { get; private set; }

    /// <summary>Raised when the active workspace changes, so the shell can re-render.</summary>
    public event Action? Changed;

    public void SetWorkspace(Workspace? workspace)
    {
        CurrentWorkspace = workspace;
        Changed?.Invoke();
    }

    /// <summary>The value a page saved under <paramref name="key"/>, or default when none of that type was.</summary>
    public T? GetPageState<T>(string key)
        => _pageState.TryGetValue(key, out var value) && value is T t ? t : default;

    public void SetPageState(string key, object? value) => _pageState[key] = value;

    /// <summary>Raw message text for the Viewer to open next; the Viewer clears it.</summary>
    public string? PendingViewerMessage { get; set; }

    /// <summary>The route the Viewer returns to after opening <see cref="PendingViewerMessage"/>.</summary>
    public string? ViewerReturnRoute { get; set; }

    public long? LastSearchWorkspaceId { get; set; }
    public string LastSearchExpression { get; set; } = "";
    public SearchOutcome? LastSearchOutcome { get; set; }
}
