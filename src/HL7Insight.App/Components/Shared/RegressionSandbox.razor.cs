/*
 * Backs the regression page: it loads the local-scope suites from the repository and tracks which
 * suite is selected and which case row is expanded. Suite and case changes go through the
 * repository, and every mutating handler ends in RefreshAsync, so the table always shows stored
 * data rather than local edits. The selected suite and the form text are saved to AppState under a
 * fixed key on Dispose and restored in OnInitializedAsync before the first load. A run keeps the
 * per-case results for the pass-count banner, then reloads so each row shows what is stored after
 * the run.
 */
using HL7Insight.App.Services;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Method-level code for the regression sandbox.
///
/// A <see cref="RegressionSuite"/> is a list of <see cref="RegressionCase"/>s, and each case is a
/// frozen message plus a filter expression; the suite passes only if every expression matches its
/// own message.
/// </summary>
public partial class RegressionSandbox : IDisposable
{
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private RegressionService Runner { get; set; } = null!;
    [Inject] private RegressionRepository RegressionRepo { get; set; } = null!;

    private List<RegressionSuite>? _suites;             // null = still loading
    private long? _selectedSuiteId;
    /// <summary>
    /// These start as null, which the markup's IsNullOrWhiteSpace checks treat as empty, so the
    /// Create and Add buttons stay disabled; handlers reset them to null after use.
    /// </summary>
    private string _newSuiteName = null!;
    private string _caseName = null!;
    private string _caseInput = null!;
    private string _caseExpression = null!;
    private bool _running;
    /// <summary>
    /// Results of the latest run in this session only; cleared on a suite switch, a suite create or
    /// delete, or a result-clearing edit, and a deleted case's result is dropped, so the banner
    /// never counts another suite's cases.
    /// </summary>
    private IReadOnlyList<RegressionCaseResult>? _lastRunResults;
    private long? _expandedCaseId;

    /// <summary>
    /// Looked up by id on every access, so it follows the new objects after RefreshAsync replaces
    /// _suites; null when nothing is selected or the id has gone.
    /// </summary>
    private RegressionSuite? SelectedSuite => _suites?.FirstOrDefault(s => s.Id == _selectedSuiteId);

    private string SuiteLabel(long? id)
    {
        RegressionSuite? s = _suites?.FirstOrDefault(s => s.Id == id);
        // For example "Labs (1 case)" or "Labs (3 cases)"; empty when no suite has the id.
        return s is null ? "" : $"{s.Name} ({s.Cases.Count} {(s.Cases.Count == 1 ? "case" : "cases")})";
    }

    /// <summary>A message's first non-blank line, trimmed to keep the table on one line.</summary>
    private static string Preview(string message)
    {
        // Splitting on both characters turns CRLF into empty entries, which the non-blank filter
        // skips, so "\r\nMSH|..." yields the MSH line.
        string head = message.Split(['\r', '\n']).FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        // A 60-character line becomes its first 52 characters plus the ellipsis.
        return head.Length <= 52 ? head : head[..52] + "…";
    }

    protected override async Task OnInitializedAsync()
    {
        // Restored before RefreshAsync, so its ??= keeps the restored selection instead of picking
        // the first suite.
        if (AppState.GetPageState<PageState>(StateKey) is { } state)
        {
            _selectedSuiteId = state.SelectedSuiteId;
            _newSuiteName = state.NewSuiteName;
            _caseName = state.CaseName;
            _caseInput = state.CaseInput;
            _caseExpression = state.CaseExpression;
        }

        await RefreshAsync();
        // A restored id whose suite no longer exists is dropped, leaving nothing selected.
        if (_suites is null || _suites.All(s => s.Id != _selectedSuiteId))
            _selectedSuiteId = null;
    }

    public void Dispose() => AppState.SetPageState(StateKey,
        new PageState(_selectedSuiteId, _newSuiteName, _caseName, _caseInput, _caseExpression));

    private const string StateKey = "regression";

    private sealed record PageState(long? SelectedSuiteId, string NewSuiteName,
        string CaseName, string CaseInput, string CaseExpression);

    private async Task RefreshAsync()
    {
        _suites = await RegressionRepo.GetSuitesAsync(RegressionScope.Local);
        // Only fills an empty selection; with no suites it stays null.
        _selectedSuiteId ??= _suites.FirstOrDefault()?.Id;
        StateHasChanged();
    }

    private void SelectSuite(long? id)
    {
        _selectedSuiteId = id;
        _lastRunResults = null;
    }

    private async Task CreateSuiteAsync()
    {
        RegressionSuite suite = await RegressionRepo.CreateSuiteAsync(_newSuiteName.Trim(), RegressionScope.Local);
        _newSuiteName = null!;
        _selectedSuiteId = suite.Id;
        _lastRunResults = null;
        await RefreshAsync();
    }

    private async Task AddCaseAsync()
    {
        // An expectation that does not parse could never pass; report it once, as a snackbar,
        // instead of storing the case.
        try { QueryParser.Parse(_caseExpression); }
        catch (QuerySyntaxException e)
        {
            Snackbar.Add("Expectation expression is invalid: " + e.Message, Severity.Error);
            return;
        }

        // The ! relies on the add form rendering only while a suite is selected; the message is
        // stored untrimmed.
        await RegressionRepo.AddCaseAsync(
            _selectedSuiteId!.Value, _caseName.Trim(), _caseInput, _caseExpression.Trim());

        // The name goes too, not just the message and expression.
        _caseName = _caseInput = _caseExpression = null!;
        await RefreshAsync();
    }

    private async Task RunAsync()
    {
        // Disables the Run button while the run is in flight; the finally re-enables it even if
        // the runner throws, though the reload is then skipped.
        _running = true;
        try
        {
            // Running a *saved* suite deliberately never touches the message box below: that box
            // is authoring scratch, and what a suite tests is the message stored on each case.
            long suiteId = _selectedSuiteId!.Value;
            IReadOnlyList<RegressionCaseResult> results = await Runner.RunSuiteAsync(suiteId);
            // Another suite may have been selected while this one ran.
            if (_selectedSuiteId == suiteId) _lastRunResults = results;

            // A case that reports an error is surfaced rather than left to the PASS/FAIL count.
            foreach (RegressionCaseResult r in results.Where(r => r.Error is not null))
                Snackbar.Add(r.Name + ": " + r.Error, Severity.Warning);
        }
        finally
        {
            _running = false;
        }

        await RefreshAsync();
    }

    private async Task DeleteSuiteAsync()
    {
        await RegressionRepo.DeleteSuiteAsync(_selectedSuiteId!.Value);
        // Clearing first lets RefreshAsync select the first remaining suite.
        _selectedSuiteId = null;
        _lastRunResults = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Only one row is expanded at a time; clicking the open row collapses it.
    /// </summary>
    private void ToggleExpanded(long caseId) =>
        _expandedCaseId = _expandedCaseId == caseId ? null : caseId;

    private async Task EditCaseAsync(RegressionCase testCase)
    {
        RegressionCaseDialog.Edit? edit = await RegressionCaseDialog.ShowAsync(Dialogs, testCase);
        // Null means the dialog was dismissed, so nothing is saved.
        if (edit is null) return;

        // True when the stored result had to be dropped — the change was to what the case
        // *tests* (the message or the expectation), so the old PASS/FAIL no longer describes
        // this case.
        bool resultCleared = await RegressionRepo.UpdateCaseAsync(
            testCase.Id, edit.Name, edit.InputMessage, edit.ExpectedExpression);

        if (resultCleared)
            _lastRunResults = null;

        await RefreshAsync();
        Snackbar.Add(resultCleared
            ? "Case updated — run the suite again for a fresh result."
            : "Case renamed.", Severity.Success);
    }

    private async Task DeleteCaseAsync(long caseId)
    {
        await RegressionRepo.DeleteCaseAsync(caseId);
        _lastRunResults = _lastRunResults?.Where(r => r.CaseId != caseId).ToList();
        await RefreshAsync();
    }
}
