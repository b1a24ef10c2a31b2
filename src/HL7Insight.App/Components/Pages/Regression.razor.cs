/*
 * Renders a page for managing regression suites, all behind a paid-feature gate, with the render
 * tree built by hand rather than from Razor markup. Suites come from the repository into a cached
 * list, and the selected suite's cases render as table rows, each of which can expand to show its
 * stored message. Every action (create suite, add, edit or delete a case, run, delete suite) calls
 * the repository or the runner and then reloads the list through RefreshAsync, which also
 * re-renders. Results of the latest run are kept apart from the per-case saved results, and are
 * cleared or pruned whenever they could stop matching the cases shown. The selected suite and any
 * unsaved form text are written into the shared AppState on Dispose and read back on
 * initialization.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Licensing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// Routed page component; it implements IDisposable only so it can save its page state when Blazor
/// tears it down on navigation.
/// </summary>
[Route("/regression")]
public class Regression : ComponentBase, IDisposable
{
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private RegressionService Runner { get; set; } = null!;
    [Inject] private RegressionRepository RegressionRepo { get; set; } = null!;

    /// <summary>
    /// Null until the first RefreshAsync finishes, which the render uses to show a spinner; an
    /// empty list means loading finished and no suites exist.
    /// </summary>
    private List<RegressionSuite>? _suites;
    /// <summary>
    /// Id of the suite shown below the selector. It may briefly point at a suite that no longer
    /// exists, in which case SelectedSuite yields null and nothing below the selector renders.
    /// </summary>
    private long? _selectedSuiteId;
    private string? _newSuiteName;

    // Add-case form
    private string? _caseName;
    private string? _caseInput;
    private string? _caseExpression;

    /// <summary>
    /// True while RunAsync awaits the runner; it disables the Run button so a second click cannot
    /// start an overlapping run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Outcome of the most recent run of the selected suite, used only for the pass-count summary;
    /// null hides the summary.
    /// </summary>
    private IReadOnlyList<RegressionCaseResult>? _lastRunResults;
    /// <summary>
    /// Id of the single case row whose stored message is expanded; null means every row is
    /// collapsed.
    /// </summary>
    private long? _expandedCaseId;

    // Page state kept while the user is elsewhere in the app
    private const string StateKey = "regression";
    /// <summary>
    /// Snapshot of the selection and the three form inputs, plus the new-suite name. Run results
    /// and the expanded row are deliberately not part of it, so they start empty when the page is
    /// reopened.
    /// </summary>
    private sealed record PageState(long? SelectedSuiteId, string? NewSuiteName, string? CaseName, string? CaseInput, string? CaseExpression);

    private const string SecondaryTextStyle = "color:var(--mud-palette-text-secondary);";

    /// <summary>
    /// Resolves the id against the cached list; it returns null when the list has not loaded, no id
    /// is set, or the id matches no suite.
    /// </summary>
    private RegressionSuite? SelectedSuite =>
        _suites?.FirstOrDefault(s => s.Id == _selectedSuiteId);

    /// <summary>
    /// Sequence numbers in every builder call are fixed literals per source position, which is what
    /// Blazor's diffing relies on. Each RenderFragment lambda has its own sequence scope, so
    /// numbering restarts inside nested fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Regression")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "HL7 Regression Testing");
        builder.AddComponentParameter(5, "Help", HelpTopics.Regression);
        builder.CloseComponent();

        // All the page's real content is passed as the gate's child content, so nothing below
        // renders unless the gate chooses to render it.
        builder.OpenComponent<PaidFeatureGate>(6);
        builder.AddComponentParameter(7, "Feature", PaidFeature.Regression);
        builder.AddComponentParameter(8, "FeatureName", "Regression");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderGatedContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Picks one of three states from _suites: null shows a spinner, an empty list shows an info
    /// alert, and anything else shows the suite selector and details. The new-suite form is always
    /// shown so a first suite can be created.
    /// </summary>
    private void RenderGatedContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "mb-3");
        builder.AddComponentParameter(2, "Style", SecondaryTextStyle);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(intro =>
        {
            intro.AddMarkupContent(4, "A case passes when its expectation expression (search syntax) matches the case's input message,\r\n    e.g. expectation ");
            intro.AddMarkupContent(5, "<code>OBX-2 = NM AND OBX-6 = mg/dL</code>.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(6);
        builder.AddComponentParameter(7, "Class", "pa-4 mb-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderNewSuiteForm);
        builder.CloseComponent();

        if (_suites is null)
        {
            builder.OpenComponent<MudProgressCircular>(9);
            builder.AddComponentParameter(10, "Indeterminate", true);
            builder.CloseComponent();
        }
        else if (_suites.Count == 0)
        {
            builder.OpenComponent<MudAlert>(11);
            builder.AddComponentParameter(12, "Severity", Severity.Info);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(alert =>
                alert.AddMarkupContent(14, "No suites yet — create one above.")));
            builder.CloseComponent();
        }
        else
        {
            RenderSuite(builder, _suites);
        }
    }

    /// <summary>
    /// The Create button is disabled while the name is null, empty or whitespace. That is why
    /// CreateSuiteAsync can dereference _newSuiteName without a null check.
    /// </summary>
    private void RenderNewSuiteForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex gap-3 align-center");

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Immediate", true);
        builder.AddComponentParameter(4, "Label", "New suite name");
        builder.AddComponentParameter(5, "Style", "max-width:320px;");
        builder.AddComponentParameter(6, "Value", _newSuiteName);
        // Immediate together with ValueChanged updates the field on every keystroke, so the
        // Disabled state of the button re-evaluates as the user types.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newSuiteName = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        builder.AddComponentParameter(11, "Disabled", string.IsNullOrWhiteSpace(_newSuiteName));
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateSuiteAsync));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(label => label.AddContent(14, "Create suite")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The selector always renders; the toolbar, run summary, case table and add-case form render
    /// only once SelectedSuite resolves to a suite.
    /// </summary>
    private void RenderSuite(RenderTreeBuilder builder, List<RegressionSuite> suites)
    {
        builder.OpenComponent<MudSelect<long?>>(0);
        builder.AddComponentParameter(1, "Value", _selectedSuiteId);
        // Selection goes through SelectSuite rather than a plain assignment so that switching
        // suites also discards the previous suite's run summary.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<long?>(this, SelectSuite));
        builder.AddComponentParameter(3, "Label", "Suite");
        builder.AddComponentParameter(4, "Style", "max-width:320px;");
        builder.AddComponentParameter(5, "Class", "mb-3");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var suite in suites)
            {
                // Reusing the same sequence number for every item in the loop is the expected
                // Blazor pattern; items are matched by position within the loop.
                items.OpenComponent<MudSelectItem<long?>>(7);
                items.AddComponentParameter(8, "Value", suite.Id);
                items.AddAttribute(9, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddContent(10, suite.Name);
                    item.AddContent(11, " (");
                    item.AddContent(12, suite.Cases.Count);
                    item.AddContent(13, " cases)");
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        var selected = SelectedSuite;
        if (selected is null) return;

        builder.OpenComponent<MudToolBar>(14);
        builder.AddComponentParameter(15, "Dense", true);
        builder.AddComponentParameter(16, "Class", "px-0 mb-2");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudButton>(18);
            toolbar.AddComponentParameter(19, "Variant", Variant.Filled);
            toolbar.AddComponentParameter(20, "Color", Color.Primary);
            toolbar.AddComponentParameter(21, "StartIcon", Icons.Material.Filled.PlayArrow);
            // Running is blocked for a suite with no cases and while a run is already in progress.
            toolbar.AddComponentParameter(22, "Disabled", selected.Cases.Count == 0 || _running);
            toolbar.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            toolbar.AddAttribute(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, "Run suite")));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudSpacer>(26);
            toolbar.CloseComponent();

            // The Delete suite button has no confirmation step; one click calls DeleteSuiteAsync
            // directly.
            toolbar.OpenComponent<MudButton>(27);
            toolbar.AddComponentParameter(28, "Color", Color.Error);
            toolbar.AddComponentParameter(29, "StartIcon", Icons.Material.Filled.Delete);
            toolbar.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSuiteAsync));
            toolbar.AddAttribute(31, "ChildContent", (RenderFragment)(label => label.AddContent(32, "Delete suite")));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(33);
        builder.AddComponentParameter(34, "Typo", Typo.caption);
        builder.AddComponentParameter(35, "Class", "d-block mb-2");
        builder.AddComponentParameter(36, "Style", SecondaryTextStyle);
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(note =>
            note.AddMarkupContent(38, "Each case is evaluated against the message stored on that case — expand a row to see it.\r\n            Editing the box below does not change any existing case.")));
        builder.CloseComponent();

        // The summary reflects the in-memory run results, not the LastResult stored on each case.
        // The two can differ after an edit clears one side.
        if (_lastRunResults is { } results)
        {
            var passed = results.Count(r => r.Passed);
            builder.OpenComponent<MudAlert>(39);
            // Success only when every result passed; for example, 4 of 4 passed gives Success,
            // while 3 of 4 gives Error. An empty result list compares 0 == 0 and also shows
            // Success.
            builder.AddComponentParameter(40, "Severity", passed == results.Count ? Severity.Success : Severity.Error);
            builder.AddComponentParameter(41, "Class", "mb-3");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(summary =>
            {
                summary.AddContent(43, passed);
                summary.AddContent(44, " / ");
                summary.AddContent(45, results.Count);
                summary.AddMarkupContent(46, " cases passed.");
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSimpleTable>(47);
        builder.AddComponentParameter(48, "Dense", true);
        builder.AddComponentParameter(49, "Hover", true);
        builder.AddComponentParameter(50, "Class", "mb-4");
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(52,
                "<thead><tr><th style=\"width:70px\">Result</th>" +
                "<th>Name</th>" +
                "<th style=\"width:34%\">Message tested</th>" +
                "<th>Expectation</th>" +
                "<th style=\"width:150px\">Last run</th>" +
                "<th style=\"width:60px\"></th></tr></thead>");
            table.OpenElement(53, "tbody");
            // Each case contributes one row, plus a second row when it is the expanded one, so
            // rows are emitted by a helper rather than a single element.
            foreach (var testCase in selected.Cases)
            {
                RenderCaseRows(table, testCase);
            }
            table.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(54);
        builder.AddComponentParameter(55, "Class", "pa-4");
        builder.AddAttribute(56, "ChildContent", (RenderFragment)RenderAddCaseForm);
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the main row with six cells matching the six header columns, then returns early unless
    /// this case is the expanded one.
    /// </summary>
    private void RenderCaseRows(RenderTreeBuilder builder, RegressionCase testCase)
    {
        var expanded = _expandedCaseId == testCase.Id;

        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        // LastResult is a nullable bool; a case that has never been run shows a neutral dash chip
        // instead of PASS or FAIL.
        if (testCase.LastResult is { } result)
        {
            builder.OpenComponent<MudChip<string>>(2);
            builder.AddComponentParameter(3, "Size", Size.Small);
            builder.AddComponentParameter(4, "Color", result ? Color.Success : Color.Error);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(6, result ? "PASS" : "FAIL")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudChip<string>>(7);
            builder.AddComponentParameter(8, "Size", Size.Small);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(chip => chip.AddMarkupContent(10, "—")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(11, "td");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex align-center gap-1");
        builder.AddContent(14, testCase.Name);
        builder.OpenComponent<MudIconButton>(15);
        builder.AddComponentParameter(16, "Icon", Icons.Material.Filled.Edit);
        builder.AddComponentParameter(17, "Size", Size.Small);
        builder.AddComponentParameter(18, "title", "Edit name, message and expectation");
        // The lambda captures this row's testCase, so the dialog opens with the case as it was
        // when the table was last rendered.
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCaseAsync(testCase)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "td");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "d-flex align-center gap-1");
        builder.OpenComponent<MudIconButton>(23);
        builder.AddComponentParameter(24, "Size", Size.Small);
        builder.AddComponentParameter(25, "Icon", expanded ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
        builder.AddComponentParameter(26, "title", expanded ? "Hide the stored message" : "Show the stored message");
        // Clicking toggles through ToggleExpanded, so expanding one row collapses any other.
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpanded(testCase.Id)));
        builder.CloseComponent();
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "style", "font-family:monospace; font-size:0.8rem; color:var(--mud-palette-text-secondary);");
        // Only a short single-line preview goes in the cell; the full message appears in the
        // expanded row.
        builder.AddContent(30, Preview(testCase.InputMessage));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "td");
        builder.AddAttribute(32, "style", "font-family:monospace;");
        builder.AddContent(33, testCase.ExpectedExpression);
        builder.CloseElement();

        builder.OpenElement(34, "td");
        // The stored timestamp is converted to local time and formatted with the short date/time
        // pattern "g". A case that was never run leaves the cell empty.
        builder.AddContent(35, testCase.LastRunAt?.ToLocalTime().ToString("g"));
        builder.CloseElement();

        builder.OpenElement(36, "td");
        builder.OpenComponent<MudIconButton>(37);
        builder.AddComponentParameter(38, "Icon", Icons.Material.Filled.Delete);
        builder.AddComponentParameter(39, "Size", Size.Small);
        builder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCaseAsync(testCase.Id)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Everything after this point is the expanded detail row.
        if (!expanded) return;

        builder.OpenElement(41, "tr");
        builder.OpenElement(42, "td");
        // A colspan of 6 spans all six table columns so the message can use the full width.
        builder.AddAttribute(43, "colspan", "6");
        builder.AddAttribute(44, "style", "background:var(--mud-palette-background-gray);");
        builder.OpenComponent<MudText>(45);
        builder.AddComponentParameter(46, "Typo", Typo.caption);
        builder.AddComponentParameter(47, "Class", "d-block mb-1");
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(note =>
        {
            note.AddMarkupContent(49, "The message stored on ");
            note.OpenElement(50, "strong");
            note.AddContent(51, testCase.Name);
            note.CloseElement();
            note.AddMarkupContent(52, " — this, and only this, is what\r\n                                    the expectation is evaluated against.");
        }));
        builder.CloseComponent();
        builder.OpenElement(53, "pre");
        builder.AddAttribute(54, "style", "font-family:monospace; font-size:0.8rem; white-space:pre-wrap; word-break:break-all; margin:0;");
        builder.AddContent(55, testCase.InputMessage);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the add-case form. Its inputs are plain page fields with no link to any existing
    /// case; edits to existing cases go through the dialog instead.
    /// </summary>
    private void RenderAddCaseForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(heading => heading.AddContent(4, "Add case")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.AddComponentParameter(8, "Style", SecondaryTextStyle);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(note =>
        {
            note.AddMarkupContent(10, "Creates a ");
            note.AddMarkupContent(11, "<em>new</em> case from the message below. To change an existing case, use the pencil\r\n                on its row.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(12);
        builder.AddComponentParameter(13, "Immediate", true);
        builder.AddComponentParameter(14, "Label", "Case name");
        builder.AddComponentParameter(15, "Class", "mb-2");
        builder.AddComponentParameter(16, "Style", "max-width:420px;");
        builder.AddComponentParameter(17, "Value", _caseName);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _caseName = value));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(19);
        builder.AddComponentParameter(20, "Immediate", true);
        builder.AddComponentParameter(21, "Label", "Input HL7 message for the new case");
        builder.AddComponentParameter(22, "Lines", 6);
        builder.AddComponentParameter(23, "Variant", Variant.Outlined);
        builder.AddComponentParameter(24, "Style", "font-family:monospace;");
        builder.AddComponentParameter(25, "Class", "mb-2");
        builder.AddComponentParameter(26, "HelperText", "Stored with this case when you add it. Running the suite never uses this box.");
        builder.AddComponentParameter(27, "Value", _caseInput);
        builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _caseInput = value));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(29);
        builder.AddComponentParameter(30, "Immediate", true);
        builder.AddComponentParameter(31, "Label", "Expectation expression");
        builder.AddComponentParameter(32, "Placeholder", "OBX-2 = NM AND OBX-6 = mg/dL");
        builder.AddComponentParameter(33, "Style", "font-family:monospace;");
        builder.AddComponentParameter(34, "Class", "mb-2");
        builder.AddComponentParameter(35, "Value", _caseExpression);
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _caseExpression = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(37);
        builder.AddComponentParameter(38, "Variant", Variant.Filled);
        builder.AddComponentParameter(39, "Color", Color.Primary);
        // All three inputs must be non-blank before Add is enabled, which is what allows
        // AddCaseAsync to use the null-forgiving operator on each one.
        builder.AddComponentParameter(40, "Disabled",
            string.IsNullOrWhiteSpace(_caseName) || string.IsNullOrWhiteSpace(_caseInput) || string.IsNullOrWhiteSpace(_caseExpression));
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCaseAsync));
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, "Add case")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the table preview from the first line of a message that is not just whitespace,
    /// trimmed and capped at 52 characters with an ellipsis. The message must be non-null, since
    /// Split is called on it directly.
    /// </summary>
    private static string Preview(string message)
    {
        // Splitting on both CR and LF handles either line ending; blank pieces are skipped. For
        // example, "\r\n  ABC  \rDEF" gives "ABC", and an empty message gives "".
        var firstLine = message.Split('\r', '\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        // A 60-character first line becomes its first 52 characters followed by "…"; a line of 52
        // characters or fewer is returned unchanged.
        return firstLine.Length <= 52 ? firstLine : firstLine[..52] + "…";
    }

    /// <summary>
    /// Saved state is restored before the first load, so RefreshAsync keeps a restored selection
    /// instead of defaulting to the first suite.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (AppState.GetPageState<PageState?>(StateKey) is { } state)
        {
            _selectedSuiteId = state.SelectedSuiteId;
            _newSuiteName = state.NewSuiteName;
            _caseName = state.CaseName;
            _caseInput = state.CaseInput;
            _caseExpression = state.CaseExpression;
        }

        await RefreshAsync();
        // A restored id that no longer matches any loaded suite, for example one deleted
        // elsewhere, is cleared here. Because RefreshAsync has already run, the selection stays
        // empty rather than falling back to the first suite.
        if (_suites is null || !_suites.Any(s => s.Id == _selectedSuiteId))
        {
            _selectedSuiteId = null;
        }
    }

    /// <summary>
    /// Saves the current selection and form text under StateKey, so returning to the page restores
    /// them through OnInitializedAsync.
    /// </summary>
    public void Dispose()
    {
        AppState.SetPageState(StateKey, new PageState(_selectedSuiteId, _newSuiteName, _caseName, _caseInput, _caseExpression));
    }

    /// <summary>
    /// The shared reload step after every change. It re-reads all suites with their cases, so
    /// updated LastResult and LastRunAt values appear, and then requests a render.
    /// </summary>
    private async Task RefreshAsync()
    {
        _suites = await RegressionRepo.GetSuitesAsync();
        // Only fills an empty selection. For example, with no suite selected and suites with ids 5
        // and 9 loaded, id 5 becomes selected; an existing selection is left as it is.
        _selectedSuiteId ??= _suites.FirstOrDefault()?.Id;
        StateHasChanged();
    }

    private void SelectSuite(long? id)
    {
        _selectedSuiteId = id;
        _lastRunResults = null; // results belong to the suite that was run
    }

    /// <summary>
    /// Trims the name before storing it; the Disabled rule on the button guarantees the name is
    /// non-blank here.
    /// </summary>
    private async Task CreateSuiteAsync()
    {
        var suite = await RegressionRepo.CreateSuiteAsync(_newSuiteName!.Trim());
        _newSuiteName = null;
        // Setting the new id before RefreshAsync makes the ??= in RefreshAsync leave it alone, so
        // the new suite is shown right away.
        _selectedSuiteId = suite.Id;
        _lastRunResults = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Only QuerySyntaxException is caught; any other exception from parsing propagates. On a
    /// syntax error the form is kept unchanged so the user can correct the expression.
    /// </summary>
    private async Task AddCaseAsync()
    {
        // Validate on entry so a broken expression can't be stored
        // (running the suite re-evaluates it and fails forever).
        try { QueryParser.Parse(_caseExpression!); }
        catch (QuerySyntaxException e)
        {
            Snackbar.Add($"Expectation expression is invalid: {e.Message}", Severity.Error);
            return;
        }

        // The add-case form renders only under a selected suite, which makes the id dereference
        // valid. The name and expression are trimmed, while the input message is stored exactly as
        // typed.
        await RegressionRepo.AddCaseAsync(_selectedSuiteId!.Value, _caseName!.Trim(), _caseInput!, _caseExpression!.Trim());
        // The form is cleared only after the repository call returns; a failed add leaves the
        // typed values in place.
        _caseName = _caseInput = _caseExpression = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Runs the selected suite through the runner, then shows each case's error as its own warning
    /// snackbar.
    /// </summary>
    private async Task RunAsync()
    {
        _running = true;
        try
        {
            // The id is captured before awaiting so the later comparison can tell whether the user
            // switched suites during the run.
            var suiteId = _selectedSuiteId!.Value;
            var results = await Runner.RunSuiteAsync(suiteId);
            // Another suite may have been selected while this one ran.
            if (_selectedSuiteId == suiteId) _lastRunResults = results;
            foreach (var r in results.Where(r => r.Error != null))
            {
                Snackbar.Add($"{r.Name}: {r.Error}", Severity.Warning);
            }
        }
        finally { _running = false; }

        // The reload picks up the per-case LastResult and LastRunAt that the run stored, which
        // drive the PASS/FAIL chips.
        await RefreshAsync();
    }

    /// <summary>
    /// After deletion the selection is cleared, so RefreshAsync falls back to the first remaining
    /// suite, or to no selection if none remain.
    /// </summary>
    private async Task DeleteSuiteAsync()
    {
        await RegressionRepo.DeleteSuiteAsync(_selectedSuiteId!.Value);
        _selectedSuiteId = null;
        _lastRunResults = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Pressing the same row again collapses it; pressing a different row switches the expansion to
    /// that row.
    /// </summary>
    private void ToggleExpanded(long caseId) =>
        _expandedCaseId = _expandedCaseId == caseId ? null : caseId;

    /// <summary>
    /// Opens the edit dialog for the case and saves the result. The repository reports whether the
    /// change cleared the case's saved result, which decides how the page reacts.
    /// </summary>
    private async Task EditCaseAsync(RegressionCase testCase)
    {
        var edit = await RegressionCaseDialog.ShowAsync(Dialogs, testCase);
        // A null edit is treated as a cancelled dialog, and nothing is saved.
        if (edit is null) return;

        var resultCleared = await RegressionRepo.UpdateCaseAsync(
            testCase.Id, edit.Name, edit.InputMessage, edit.ExpectedExpression);

        // The saved result belongs to the OLD message/expectation —
        // don't present it as belonging to the edited case. Drop the current
        // run's results too, so the suite-stats alert can't count a
        // pass/fail that just stopped being real.
        if (resultCleared) _lastRunResults = null;

        // The reload happens before the snackbar so the table already shows the edited values when
        // the message appears.
        await RefreshAsync();
        Snackbar.Add(
            resultCleared
                ? "Case updated — run the suite again for a fresh result."
                : "Case renamed.",
            Severity.Success);
    }

    /// <summary>
    /// Deletes one case and keeps the run summary consistent with the remaining cases.
    /// </summary>
    private async Task DeleteCaseAsync(long caseId)
    {
        await RegressionRepo.DeleteCaseAsync(caseId);
        // Removes the deleted case from the run results instead of dropping them all. For example,
        // 3 of 4 passed, then deleting the failing case, leaves 3 of 3. Null results stay null.
        _lastRunResults = _lastRunResults?.Where(r => r.CaseId != caseId).ToList();
        await RefreshAsync();
    }
}
