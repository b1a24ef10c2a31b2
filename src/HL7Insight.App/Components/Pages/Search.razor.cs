/*
 * Runs an HL7 message search over the current workspace and lists the hits in a virtualized table
 * whose rows expand to show the whole message with matches highlighted. Text typed in the box goes
 * to RunAsync. It goes to a plain-text scan if it has no comparison operator, and to the
 * expression search otherwise, both run through the shared job runner. The last outcome,
 * expression and workspace are stored in AppState, so OnInitializedAsync can restore them when the
 * page is reopened, for example after OpenAsync sends the user to the viewer with "/search" as the
 * return route. Saved searches are kept in a local list that is reloaded from the repository after
 * every save or delete. An optional plain-English box asks the AI service for a translation that
 * is only displayed.
 */
using System.Net;
using System.Text;
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Ai;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// The page is built in code, so each sequence number passed to the builder must stay constant for
/// its position in this source for the render diff to match up.
/// </summary>
[Route("/search")]
public class Search : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private JobRunner Jobs { get; set; } = default!;
    [Inject] private IAiService Ai { get; set; } = default!;
    [Inject] private SavedSearchRepository SavedSearches { get; set; } = default!;
    [Inject] private MessageRepository MessageRepo { get; set; } = default!;
    [Inject] private SearchService Searcher { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;

    /// <summary>
    /// Bound to the main text box. RunAsync trims it before use, and loading a saved search
    /// overwrites it.
    /// </summary>
    private string _expression = "";
    private string? _naturalLanguage;
    private string? _aiNote;
    private bool _aiIsStub;
    private string? _syntaxError;
    /// <summary>
    /// Null until a search has run or been restored. While null, the count line and results table
    /// are not rendered.
    /// </summary>
    private SearchOutcome? _outcome;
    /// <summary>
    /// A list copy of the outcome's hits, because the Virtualize component takes an ICollection for
    /// its Items.
    /// </summary>
    private List<SearchHit> _hitList = new();
    /// <summary>
    /// Message IDs whose rows are currently expanded. It is cleared on each new search.
    /// </summary>
    private readonly HashSet<long> _expanded = new();
    /// <summary>
    /// Raw message text by message ID, fetched the first time a row is expanded. It is cleared
    /// together with the expansions when a new search replaces the results.
    /// </summary>
    private readonly Dictionary<long, string> _rawCache = new();
    private List<SavedSearch> _savedSearches = new();
    /// <summary>
    /// ID of the saved search picked in the dropdown. It is null when none is picked, which also
    /// disables the delete button.
    /// </summary>
    private long? _savedSearchId;
    private string _saveName = "";

    // ── layout ────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Search")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Advanced HL7 Search");
        builder.AddComponentParameter(5, "Help", HelpTopics.Search);
        builder.CloseComponent();

        // Without a current workspace only the prompt is rendered and the early return skips the
        // query panel and results.
        if (AppState.CurrentWorkspace is not { } workspace)
        {
            builder.OpenComponent<MudAlert>(6);
            builder.AddComponentParameter(7, "Severity", Severity.Info);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "Select a workspace first (Workspaces page).")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(10);
        builder.AddComponentParameter(11, "Class", "pa-4 mb-3");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => RenderQueryPanel(b, workspace)));
        builder.CloseComponent();

        if (_outcome is { } outcome)
        {
            builder.OpenComponent<MudText>(13);
            builder.AddComponentParameter(14, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(15, "Class", "mb-2");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(b =>
            {
                // The N0 format adds group separators, so 12345 matched of 200000 scanned renders
                // as "12,345 matched of 200,000 scanned" in an English culture.
                b.AddContent(17, outcome.Matched.ToString("N0"));
                b.AddContent(18, " matched of ");
                b.AddContent(19, outcome.Scanned.ToString("N0"));
                b.AddContent(20, " scanned");
                // When the outcome is truncated, Matched can exceed the number of hits actually
                // listed, so the shown count is taken from Hits.Count.
                b.AddContent(21, outcome.Truncated ? $" (showing first {outcome.Hits.Count:N0})" : "");
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudPaper>(22);
            builder.AddComponentParameter(23, "Style", "height:60vh; overflow-y:auto;");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)RenderResultsTable);
            builder.CloseComponent();
        }
    }

    private void RenderQueryPanel(RenderTreeBuilder b, Workspace workspace)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Immediate", true);
        b.AddComponentParameter(2, "Label", "Search expression or plain text");
        b.AddComponentParameter(3, "Placeholder", "MSH-9-1 = ORU AND (OBX-2 = ST OR OBX-2 = TX) AND MSH-7 > 2026-08-01");
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Style", "font-family:monospace;");
        b.AddComponentParameter(6, "HelperText", "Fields: SEG-field-component, e.g. PID-5-1 (PID-5.1 works too) · a field with no component matches the whole field, so MSH-9 = ADT^A01 matches ADT^A01^ADT_A01 · operators = != > < >= <= ~ (contains) !~ · combine with AND / OR / NOT and parentheses ( ) · or type a plain value (e.g. an MRN) to search everywhere in every message");
        b.AddComponentParameter(7, "Value", _expression);
        // With Immediate set, this fires on every keystroke, so the Search and Save buttons
        // re-evaluate their Disabled state while the user types.
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _expression = value; }));
        b.CloseComponent();

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "d-flex gap-2 mt-2 align-center");

        b.OpenComponent<MudButton>(11);
        b.AddComponentParameter(12, "Variant", Variant.Filled);
        b.AddComponentParameter(13, "Color", Color.Primary);
        // Blocks a second search while any job is running on the shared runner, as well as an
        // empty or whitespace-only expression.
        b.AddComponentParameter(14, "Disabled", Jobs.IsRunning || string.IsNullOrWhiteSpace(_expression));
        b.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
        b.AddComponentParameter(16, "StartIcon", Icons.Material.Filled.Search);
        b.AddAttribute(17, "ChildContent", (RenderFragment)(c =>
        {
            c.AddContent(18, "Search ");
            c.AddContent(19, workspace.Name);
        }));
        b.CloseComponent();

        b.OpenComponent<MudSelect<long?>>(20);
        b.AddComponentParameter(21, "Value", _savedSearchId);
        // Clearing the dropdown calls LoadSavedAsync with null, which only resets the selection
        // and leaves the current expression untouched.
        b.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<long?>(this, LoadSavedAsync));
        b.AddComponentParameter(23, "Label", "Saved searches");
        b.AddComponentParameter(24, "Dense", true);
        b.AddComponentParameter(25, "Style", "max-width:220px;");
        b.AddComponentParameter(26, "Clearable", true);
        b.AddAttribute(27, "ChildContent", (RenderFragment)(c =>
        {
            foreach (var saved in _savedSearches)
            {
                c.OpenComponent<MudSelectItem<long?>>(28);
                c.AddComponentParameter(29, "Value", saved.Id);
                c.AddAttribute(30, "ChildContent", (RenderFragment)(d => d.AddContent(31, saved.Name)));
                c.CloseComponent();
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(32);
        b.AddComponentParameter(33, "Immediate", true);
        b.AddComponentParameter(34, "Label", "Save as");
        b.AddComponentParameter(35, "Style", "max-width:160px;");
        b.AddComponentParameter(36, "Value", _saveName);
        b.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _saveName = value; }));
        b.CloseComponent();

        b.OpenComponent<MudIconButton>(38);
        b.AddComponentParameter(39, "Icon", Icons.Material.Filled.Save);
        b.AddComponentParameter(40, "title", "Save current expression");
        // Saving needs both a name and an expression. Whitespace-only values count as empty.
        b.AddComponentParameter(41, "Disabled", string.IsNullOrWhiteSpace(_saveName) || string.IsNullOrWhiteSpace(_expression));
        b.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSearchAsync));
        b.CloseComponent();

        b.OpenComponent<MudIconButton>(43);
        b.AddComponentParameter(44, "Icon", Icons.Material.Filled.Delete);
        b.AddComponentParameter(45, "title", "Delete selected saved search");
        b.AddComponentParameter(46, "Disabled", _savedSearchId is null);
        b.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSavedAsync));
        b.CloseComponent();

        b.OpenComponent<MudSpacer>(48);
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(49);
        b.AddComponentParameter(50, "Immediate", true);
        b.AddComponentParameter(51, "Label", "Ask in plain English");
        b.AddComponentParameter(52, "Placeholder", "glucose results this week where the datatype isn't numeric");
        b.AddComponentParameter(53, "Style", "min-width:380px;");
        b.AddComponentParameter(54, "Value", _naturalLanguage);
        b.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _naturalLanguage = value; }));
        b.CloseComponent();

        b.OpenComponent<MudButton>(56);
        b.AddComponentParameter(57, "Variant", Variant.Outlined);
        b.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TranslateAsync));
        // This guard is what makes the null-forgiving use of _naturalLanguage in TranslateAsync
        // hold.
        b.AddComponentParameter(59, "Disabled", string.IsNullOrWhiteSpace(_naturalLanguage));
        b.AddAttribute(60, "ChildContent", (RenderFragment)(c => c.AddContent(61, "AI → query")));
        b.CloseComponent();

        b.CloseElement();

        if (_aiNote is not null)
        {
            b.OpenComponent<MudAlert>(62);
            b.AddComponentParameter(63, "Severity", Severity.Info);
            b.AddComponentParameter(64, "Class", "mt-2");
            b.AddComponentParameter(65, "ShowCloseIcon", true);
            // Dismissing the note sets _aiNote to null, which removes this alert on the next
            // render.
            b.AddComponentParameter(66, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _aiNote = null; }));
            b.AddAttribute(67, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenElement(68, "b");
                // The label prefix depends on whether the AI result was flagged as a stub.
                c.AddContent(69, _aiIsStub ? "AI — coming soon:" : "AI:");
                c.CloseElement();
                c.AddContent(70, " ");
                c.AddContent(71, _aiNote);
            }));
            b.CloseComponent();
        }

        // Set only by RunAsync's syntax-error branch and cleared at the start of every run.
        if (_syntaxError is not null)
        {
            b.OpenComponent<MudAlert>(72);
            b.AddComponentParameter(73, "Severity", Severity.Error);
            b.AddComponentParameter(74, "Class", "mt-2");
            b.AddAttribute(75, "ChildContent", (RenderFragment)(c => c.AddContent(76, _syntaxError)));
            b.CloseComponent();
        }
    }

    private void RenderResultsTable(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSimpleTable>(0);
        b.AddComponentParameter(1, "Dense", true);
        b.AddComponentParameter(2, "Hover", true);
        b.AddComponentParameter(3, "Style", "table-layout:fixed;");
        b.AddAttribute(4, "ChildContent", (RenderFragment)(c =>
        {
            // With table-layout fixed, these column widths are applied as given. The last column
            // takes the remaining width, so long snippets are clipped by ellipsis instead of
            // widening the table.
            c.AddMarkupContent(5, "<colgroup><col style=\"width:44px\"><col style=\"width:90px\"><col style=\"width:110px\"><col style=\"width:170px\"><col style=\"width:160px\"><col></colgroup>");
            c.AddMarkupContent(6, "<thead><tr><th></th><th>Id</th><th>Type</th><th>Control Id</th><th>Timestamp</th><th>Message</th></tr></thead>");
            c.OpenElement(7, "tbody");
            c.OpenComponent<Virtualize<SearchHit>>(8);
            c.AddComponentParameter(9, "Items", _hitList);
            // An estimated row height in pixels that Virtualize uses to size the scroll area and
            // pick which hits to render. Only hits near the viewport get rows built.
            c.AddComponentParameter(10, "ItemSize", 33f);
            c.AddComponentParameter(11, "ChildContent", (RenderFragment<SearchHit>)(hit => row => RenderHitRow(row, hit)));
            c.CloseComponent();
            c.CloseElement();
        }));
        b.CloseComponent();
    }

    private void RenderHitRow(RenderTreeBuilder b, SearchHit hit)
    {
        // Read once per render, so the icon and the extra detail row below agree.
        var expanded = _expanded.Contains(hit.MessageId);

        b.OpenElement(0, "tr");
        // Keying by message ID lets Blazor keep each row's elements tied to its hit when
        // Virtualize shifts the visible window.
        b.SetKey(hit.MessageId);

        b.OpenElement(1, "td");
        b.OpenComponent<MudIconButton>(2);
        b.AddComponentParameter(3, "Size", Size.Small);
        b.AddComponentParameter(4, "title", "Show entire message with matches highlighted");
        b.AddComponentParameter(5, "Icon", expanded ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
        // The lambda captures this hit's ID, so each row toggles only its own expansion.
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpandAsync(hit.MessageId)));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(7, "td");
        b.OpenComponent<MudLink>(8);
        b.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(hit.MessageId)));
        b.AddAttribute(10, "ChildContent", (RenderFragment)(c => c.AddContent(11, hit.MessageId)));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(12, "td");
        b.AddAttribute(13, "style", "font-family:monospace;");
        b.AddContent(14, hit.MessageType);
        b.CloseElement();

        b.OpenElement(15, "td");
        b.AddAttribute(16, "style", "font-family:monospace; overflow:hidden; text-overflow:ellipsis;");
        b.AddContent(17, hit.ControlId);
        b.CloseElement();

        b.OpenElement(18, "td");
        // A hit without a timestamp renders an empty cell.
        b.AddContent(19, hit.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss"));
        b.CloseElement();

        b.OpenElement(20, "td");
        b.AddAttribute(21, "style", "font-family:monospace; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
        // The count badge only appears for two or more matches. A single match shows just the
        // snippet.
        if (hit.MatchCount > 1)
        {
            b.OpenElement(22, "span");
            b.AddAttribute(23, "style", "background:#ffe082; color:#5d4037; border-radius:8px; padding:0 6px; font-size:11px; margin-right:6px;");
            b.AddContent(24, hit.MatchCount);
            b.AddContent(25, " matches");
            b.CloseElement();
        }
        b.AddContent(26, hit.Snippet);
        b.CloseElement();

        b.CloseElement();

        if (expanded)
        {
            b.OpenElement(27, "tr");
            // A distinct string key keeps the detail row from colliding with the main row's
            // numeric key for the same message.
            b.SetKey($"{hit.MessageId}-expanded");
            b.OpenElement(28, "td");
            // Spans all six columns declared in the colgroup.
            b.AddAttribute(29, "colspan", "6");
            b.AddAttribute(30, "style", "background:var(--mud-palette-background-gray); padding:8px 16px;");
            b.OpenElement(31, "pre");
            b.AddAttribute(32, "style", "font-family:Consolas,monospace; font-size:12px; white-space:pre-wrap; word-break:break-all; max-height:320px; overflow-y:auto; margin:0;");
            b.AddContent(33, HighlightedMessage(hit.MessageId));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Saved searches load before the restore, so the dropdown is filled when the first
        // restored results render.
        _savedSearches = await SavedSearches.GetAllAsync();

        var last = AppState.LastSearchOutcome;
        // Results are restored only if they were produced in the workspace that is current now.
        // Switching workspaces shows an empty page instead. Expansions and the raw-text cache are
        // not restored, so rows start collapsed.
        if (last is not null && AppState.LastSearchWorkspaceId == AppState.CurrentWorkspace?.Id)
        {
            _expression = AppState.LastSearchExpression;
            _outcome = last;
            _hitList = last.Hits.ToList();
        }
    }

    private Task LoadSavedAsync(long? id)
    {
        _savedSearchId = id;
        if (id is not null)
        {
            // The lookup uses the already loaded list rather than the repository. If the ID is not
            // found, nothing but the selection changes.
            var saved = _savedSearches.FirstOrDefault(s => s.Id == id.Value);
            if (saved is not null)
            {
                _expression = saved.Expression;
                // Copying the name into the save box means pressing Save next reuses the selected
                // search's name.
                _saveName = saved.Name;
            }
        }
        return Task.CompletedTask;
    }

    private async Task SaveSearchAsync()
    {
        // The name is trimmed for storage. The snackbar below echoes the untrimmed text.
        await SavedSearches.SaveAsync(_saveName.Trim(), _expression);
        // The list is reloaded so the dropdown picks up the new entry with its stored ID.
        _savedSearches = await SavedSearches.GetAllAsync();
        Snackbar.Add("Search '" + _saveName + "' saved.", Severity.Success);
    }

    private async Task DeleteSavedAsync()
    {
        if (_savedSearchId is not { } id) return;
        // The name is looked up before deleting, because the list is reloaded afterwards and would
        // no longer contain it.
        var name = _savedSearches.FirstOrDefault(s => s.Id == id)?.Name;
        await SavedSearches.DeleteAsync(id);
        // The selection is cleared first, so the dropdown does not point at an ID that is no
        // longer in the reloaded list.
        _savedSearchId = null;
        _savedSearches = await SavedSearches.GetAllAsync();
        Snackbar.Add("Saved search '" + name + "' deleted.", Severity.Info);
    }

    /// <summary>True when the box holds plain text rather than query syntax (no comparison operators) —
    /// the department's "search everything" case (e.g. a bare MRN).</summary>
    private static bool IsRawTextSearch(string input)
        => input.IndexOfAny(new[] { '=', '<', '>', '~' }) < 0 && !input.Contains("!=");

    private async Task RunAsync()
    {
        // A stale syntax error is removed before anything else. Even a run that returns early
        // because there is no workspace clears it.
        _syntaxError = null;
        if (AppState.CurrentWorkspace is not { } ws) return;
        var input = _expression.Trim();

        try
        {
            // Progress<T> captures the current synchronization context when constructed, so these
            // reports are posted back to it rather than run on the search's thread.
            var progress = new Progress<SearchProgress>(p => Jobs.ReportProgress($"{p.Scanned:N0} scanned, {p.Matched:N0} matched"));
            // The same trimmed input chooses the route. A bare value such as "12345" goes to the
            // text scan, while "PID-3 ~ 123" contains an operator and goes to the parser.
            var outcome = IsRawTextSearch(input)
                ? await Jobs.RunAsync("Text search", ct => Searcher.RunRawTextAsync(ws.Id, input, progress, ct))
                : await Jobs.RunAsync("Search", ct => Searcher.RunAsync(ws.Id, input, progress, ct));

            // A null result leaves the previous results, expansions and AppState untouched.
            if (outcome is not null)
            {
                _outcome = outcome;
                _hitList = outcome.Hits.ToList();
                _expanded.Clear();                  // new search → collapse any prior expansions
                // Cached raw text belongs to the old hits, so it is dropped together with the
                // expansions.
                _rawCache.Clear();
                // These three AppState values are what OnInitializedAsync checks and restores on
                // the next visit.
                AppState.LastSearchWorkspaceId = ws.Id;
                AppState.LastSearchExpression = input;
                AppState.LastSearchOutcome = outcome;
                // IsRawTextSearch is re-evaluated on the same input, so it agrees with the route
                // taken above.
                if (IsRawTextSearch(input))
                    Snackbar.Add($"Text search: messages containing \"{input}\" anywhere. Expand a row (▾) to see every match highlighted.",
                        Severity.Info);
            }
        }
        catch (QuerySyntaxException ex)
        {
            // Position is zero-based and shown one-based. The marker is inserted before the
            // offending character, so an error at position 7 in "PID-5 = " reads "at position 8:
            // PID-5 =▶ ".
            _syntaxError = $"{ex.Message} at position {ex.Position + 1}: {input.Insert(ex.Position, "▶")}";
        }
        catch (Exception ex)
        {
            // Any other failure is reported as a transient snackbar and leaves the earlier results
            // on screen.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    // ── AI ────────────────────────────────────────────────────────────────

    private async Task TranslateAsync()
    {
        // The translation is only displayed in the note. The search expression is not changed, so
        // the user must copy it across.
        var result = await Ai.TranslateNaturalLanguageQueryAsync(_naturalLanguage!);
        _aiNote = result.Text;
        _aiIsStub = result.IsStub;
    }

    // ── expanded entire-message rendering ─────────────────────────────────

    private async Task ToggleExpandAsync(long id)
    {
        // Remove returns true only if the row was expanded, so a second click collapses it without
        // any further work.
        if (_expanded.Remove(id)) return;
        if (!_rawCache.ContainsKey(id))
        {
            // A missing message is cached as empty text, so the row still expands, shows an empty
            // block and is not fetched again.
            var msg = await MessageRepo.GetAsync(id);
            _rawCache[id] = msg?.RawText ?? "";
        }
        // The ID is added after the fetch completes, so the detail row never renders before its
        // text is cached.
        _expanded.Add(id);
    }

    /// <summary>Display text with every match of the query highlighted (PHI-safe: static colors, no links).</summary>
    private MarkupString HighlightedMessage(long id)
    {
        // An ID not in the cache is formatted from empty text.
        var raw = Hl7Serializer.ToDisplayText(_rawCache.GetValueOrDefault(id, ""));
        // Terms come from the current outcome. With no outcome, nothing is highlighted.
        var terms = _outcome?.HighlightTerms ?? Array.Empty<string>();
        // The loop below needs ranges in ascending order, each start at or after the previous end
        // and each end exclusive. Otherwise a slice would throw. For raw "PID|1||123" and the term
        // "123", the range is (7,10), giving "PID|1||" followed by a mark around "123".
        var ranges = SearchHighlighter.FindRanges(raw, terms);

        var sb = new StringBuilder();
        var last = 0;
        foreach (var (s, e) in ranges)
        {
            // Every slice is HTML-encoded because the result is emitted as a MarkupString. Only
            // the mark tags added here reach the page as markup.
            sb.Append(WebUtility.HtmlEncode(raw[last..s]));
            sb.Append("<mark style=\"background:#ffe082; padding:0;\">");
            sb.Append(WebUtility.HtmlEncode(raw[s..e]));
            sb.Append("</mark>");
            last = e;
        }
        // Appends whatever follows the last match, or the whole text when there are no ranges.
        sb.Append(WebUtility.HtmlEncode(raw[last..]));
        return new MarkupString(sb.ToString());
    }

    // ── message access ────────────────────────────────────────────────────

    private async Task OpenAsync(long id)
    {
        var msg = await MessageRepo.GetAsync(id);
        // If the message is no longer found, the click does nothing.
        if (msg is null) return;
        AppState.PendingViewerMessage = msg.RawText;
        // The viewer is given this route to return to. Coming back re-runs OnInitializedAsync,
        // which restores the last results from AppState.
        AppState.ViewerReturnRoute = "/search";
        Nav.NavigateTo("/viewer");
    }
}
