/*
 * Manages workspace-scoped regression suites: the user creates and deletes suites, adds and edits
 * cases made of an expectation expression plus an optional pre-condition, then runs a suite
 * against the messages of a chosen workspace through RegressionService and browses the per-case
 * and per-message results. The component builds its whole UI by hand in BuildRenderTree, which
 * hands off to RenderCases, RenderAddCase, RenderRun and RenderOutcome; event handlers change
 * private fields and Blazor re-renders from them. Changes are stored through the injected
 * repositories, and changes that could make shown results stale call ClearRun before RefreshAsync
 * reloads the suites. Selections and view settings survive navigation because Dispose saves them
 * into AppState under one key and OnInitializedAsync restores them. Finished results can be copied
 * or exported as Markdown, Word or PDF, all built from the same Markdown report.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using MudBlazor;
using HL7Insight.App.Services;
using HL7Insight.Core.Export;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Regression;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;
using System.Text;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Implements IDisposable so Dispose can cancel an active run and save the page state when Blazor
/// removes the component.
/// </summary>
public class RegressionWorkspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Key under which PageState is written to and read from AppState; Dispose and
    /// OnInitializedAsync must use the same key or restored settings are lost.
    /// </summary>
    private const string StateKey = "regression-workspace";

    /// <summary>
    /// Used only by EditCaseAsync, which hands it to RegressionWorkspaceCaseDialog.ShowAsync.
    /// </summary>
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    /// <summary>
    /// Passed to FileDialogReporting.SaveOrReportAsync when an exported report is saved.
    /// </summary>
    [Inject] private IFileDialogService Files { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Holds the saved PageState and supplies CurrentWorkspace as the default workspace when no
    /// workspace was saved.
    /// </summary>
    [Inject] private AppState AppState { get; set; } = default!;
    /// <summary>
    /// Used only to fetch a message's raw text when a result row is expanded.
    /// </summary>
    [Inject] private MessageRepository MessageRepo { get; set; } = default!;
    [Inject] private WorkspaceRepository WorkspaceRepo { get; set; } = default!;
    /// <summary>
    /// Performs the run itself; RunAsync passes it the suite id, workspace id, a progress reporter
    /// and a cancellation token.
    /// </summary>
    [Inject] private RegressionService Runner { get; set; } = default!;
    [Inject] private RegressionRepository RegressionRepo { get; set; } = default!;

    /// <summary>
    /// Null until the first RefreshAsync completes, which makes BuildRenderTree show a spinner; an
    /// empty list shows the no-suites alert instead.
    /// </summary>
    private List<RegressionSuite>? _suites;
    /// <summary>
    /// Loaded once in OnInitializedAsync; the workspace select and WorkspaceName read from it.
    /// </summary>
    private List<Workspace>? _workspaces;
    /// <summary>
    /// Id of the chosen suite or null; it may be restored from PageState, defaulted by
    /// RefreshAsync, or reset to null when it matches no loaded suite.
    /// </summary>
    private long? _selectedSuiteId;
    private long? _selectedWorkspaceId;

    /// <summary>
    /// Looked up by a linear search on every access, so it is null both when no id is selected and
    /// when the id is not among the loaded suites.
    /// </summary>
    private RegressionSuite? SelectedSuite => _suites?.FirstOrDefault(s => s.Id == _selectedSuiteId);

    /// <summary>
    /// Bound to the create-suite field; the Create button stays disabled while it is null or
    /// whitespace, which CreateSuiteAsync relies on when it dereferences it.
    /// </summary>
    private string? _newSuiteName;

    /// <summary>
    /// Fields of the add-case form. Each error field holds the result of
    /// RegressionWorkspaceCaseDialog.ExpressionSyntaxError, recomputed on every change; a non-null
    /// error shows under its field and disables the Add case button.
    /// </summary>
    private string? _caseName;
    private string? _caseExpression;
    private string? _caseExpressionError;
    private string? _casePrecondition;
    private string? _casePreconditionError;

    /// <summary>
    /// True while a report is rendered and saved; it disables all four export buttons and shows a
    /// small spinner until the export finishes.
    /// </summary>
    private bool _exporting;
    /// <summary>
    /// True for the duration of RunAsync; it disables the Run button and shows Cancel, a spinner
    /// and the processed count.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Number of messages processed so far, as reported through the progress callback in RunAsync.
    /// </summary>
    private int _progress;
    /// <summary>
    /// Exists only while a run is in progress: RunAsync creates it and disposes and clears it in
    /// its finally block, while Cancel and Dispose signal through it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Result of the last completed run for the current suite and workspace; ClearRun sets it to
    /// null, and RenderOutcome is drawn only when it is set.
    /// </summary>
    private WorkspaceRunOutcome? _outcome;
    /// <summary>
    /// Id of the one message row whose case detail is open, or null; opening another row replaces
    /// it, so at most one row is open.
    /// </summary>
    private long? _expandedMessageId;
    /// <summary>
    /// Set by the component reference capture at the end of RenderOutcome.
    /// </summary>
    private MudTable<WorkspaceMessageOutcome>? _table;

    // Results table state.
    private readonly Dictionary<long, string> _rawCache = [];
    /// <summary>
    /// Rows per page of the results table, kept across navigation through PageState; 10 is also the
    /// first entry of the pager's size options.
    /// </summary>
    private int _pageSize = 10;

    // Results-table filters.
    private bool _failuresOnly;
    /// <summary>
    /// Free-text filter for the results table; it and _failuresOnly are both handed to
    /// WorkspaceRunOutcome.Filter and both persisted in PageState.
    /// </summary>
    private string? _search;

    /// <summary>
    /// Recomputed by calling Filter on each access, so while a search is entered a render evaluates
    /// it twice, once for the count and once for the table's Items; with no outcome it yields an
    /// empty sequence.
    /// </summary>
    private IEnumerable<WorkspaceMessageOutcome> VisibleMessages
        => _outcome?.Filter(_failuresOnly, _search) ?? [];

    /// <summary>
    /// Applies a new search value and collapses any expanded row.
    /// </summary>
    private void SetSearch(string? value)
    {
        _search = value;
        // The open row may not survive the new filter, so its detail is closed rather than left
        // pointing at a hidden message.
        _expandedMessageId = null;
    }

    /// <summary>
    /// Builds the page by hand. Sequence numbers are fixed per source position so Blazor's diff can
    /// match frames between renders; new frames need their own unused numbers, while numbers reused
    /// inside loops are fine because each iteration has the same structure. The method stops early
    /// while suites load, when none exist, and when none is selected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "Class", "mb-3");
        builder.AddAttribute(2, "Style", "color:var(--mud-palette-text-secondary);");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            // AddMarkupContent inserts raw HTML, so these are fixed strings and never user data.
            content.AddMarkupContent(4, "Cases here specify only an expectation — no message. Pick a workspace and run the suite, and every case is evaluated against every message in it, e.g. ");
            content.AddMarkupContent(5, "<code>PID-5-1 != \"\" AND MSH-9-2 = A01</code>.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(7);
        builder.AddAttribute(8, "Class", "pa-4 mb-4");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "d-flex gap-3 align-center");
            content.OpenComponent<MudTextField<string>>(12);
            // Immediate makes the field report every keystroke, so the Create button's disabled
            // state follows the text as it is typed.
            content.AddAttribute(13, "Immediate", true);
            content.AddAttribute(14, "Label", "New suite name");
            content.AddAttribute(15, "Style", "max-width:320px;");
            content.AddAttribute(16, "Value", _newSuiteName);
            content.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newSuiteName = value));
            content.CloseComponent();
            content.OpenComponent<MudButton>(19);
            content.AddAttribute(20, "Variant", Variant.Filled);
            content.AddAttribute(21, "Color", Color.Primary);
            // A whitespace-only name keeps the button disabled; CreateSuiteAsync trims the name
            // before saving.
            content.AddAttribute(22, "Disabled", string.IsNullOrWhiteSpace(_newSuiteName));
            content.AddAttribute(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateSuiteAsync));
            content.AddAttribute(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, "Create suite")));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();

        // _suites is null only before the first RefreshAsync completes.
        if (_suites is null)
        {
            builder.OpenComponent<MudProgressCircular>(26);
            builder.AddAttribute(27, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_suites.Count == 0)
        {
            builder.OpenComponent<MudAlert>(28);
            builder.AddAttribute(29, "Severity", Severity.Info);
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(31, "No workspace suites yet — create one above.")));
            builder.CloseComponent();
            return;
        }

        // Copied into a non-null local so the ChildContent lambda, which runs later when MudSelect
        // renders its items, enumerates the list checked above.
        List<RegressionSuite> suites = _suites;
        builder.OpenComponent<MudSelect<long?>>(32);
        builder.AddAttribute(33, "Value", _selectedSuiteId);
        builder.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<long?>(this, SelectSuite));
        builder.AddAttribute(35, "Label", "Suite");
        // ToStringFunc shows the selected id as its suite name; an unknown id shows as an empty
        // string.
        builder.AddAttribute(36, "ToStringFunc", new Func<long?, string>(SuiteName));
        builder.AddAttribute(37, "Style", "max-width:320px;");
        builder.AddAttribute(38, "Class", "mb-3");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(content =>
        {
            foreach (RegressionSuite suite in suites)
            {
                content.OpenComponent<MudSelectItem<long?>>(40);
                content.AddAttribute(41, "Value", suite.Id);
                content.AddAttribute(42, "ChildContent", (RenderFragment)(item => item.AddContent(43, suite.Name)));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Nothing below the selector is drawn until a suite is chosen, so the case, add, run and
        // outcome sections can all take a non-null suite.
        if (SelectedSuite is not { } selected)
        {
            return;
        }

        RenderCases(builder, selected);
        RenderAddCase(builder);
        RenderRun(builder, selected);

        // The outcome section appears only after a completed run; a cancelled run leaves _outcome
        // null because RunAsync clears it before starting.
        if (_outcome is { } outcome)
        {
            RenderOutcome(builder, outcome);
        }
    }

    /// <summary>
    /// Shows the suite's case count with a delete-suite button, then a table of its cases in which
    /// each row has its own edit and delete buttons bound to that row's case.
    /// </summary>
    private void RenderCases(RenderTreeBuilder builder, RegressionSuite selected)
    {
        builder.OpenComponent<MudToolBar>(44);
        builder.AddAttribute(45, "Dense", true);
        builder.AddAttribute(46, "Class", "px-0 mb-2");
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(48);
            content.AddAttribute(49, "Typo", Typo.body2);
            content.AddAttribute(50, "Style", "color:var(--mud-palette-text-secondary);");
            content.AddAttribute(51, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(52, selected.Cases.Count);
                text.AddContent(53, " ");
                // Singular only for exactly one case, so an empty suite reads "0 cases".
                text.AddContent(54, selected.Cases.Count == 1 ? "case" : "cases");
            }));
            content.CloseComponent();
            content.OpenComponent<MudSpacer>(56);
            content.CloseComponent();
            content.OpenComponent<MudButton>(58);
            content.AddAttribute(59, "Color", Color.Error);
            content.AddAttribute(60, "StartIcon", Icons.Material.Filled.Delete);
            content.AddAttribute(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSuiteAsync));
            content.AddAttribute(62, "ChildContent", (RenderFragment)(label => label.AddContent(63, "Delete suite")));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSimpleTable>(64);
        builder.AddAttribute(65, "Dense", true);
        builder.AddAttribute(66, "Hover", true);
        builder.AddAttribute(67, "Class", "mb-4");
        builder.AddAttribute(68, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(69, "<thead><tr><th>Name</th><th>Applies when</th><th>Expectation</th><th style=\"width:96px\"></th></tr></thead>");
            content.OpenElement(70, "tbody");
            // An empty suite still renders the header plus a placeholder row spanning all four
            // columns.
            if (selected.Cases.Count == 0)
            {
                content.AddMarkupContent(71, "<tr><td colspan=\"4\" style=\"color:var(--mud-palette-text-secondary);\">No cases yet — add one below.</td></tr>");
            }

            foreach (RegressionCase testCase in selected.Cases)
            {
                content.OpenElement(72, "tr");
                content.OpenElement(73, "td");
                content.AddContent(74, testCase.Name);
                content.CloseElement();
                content.OpenElement(76, "td");
                content.AddAttribute(77, "style", "font-family:monospace;");
                // A blank or whitespace pre-condition is shown as "every message" instead of an
                // empty cell.
                if (string.IsNullOrWhiteSpace(testCase.PreconditionExpression))
                {
                    content.AddMarkupContent(78, "<span style=\"color:var(--mud-palette-text-secondary); font-family:var(--mud-typography-body1-family);\">every message</span>");
                }
                else
                {
                    content.AddContent(79, testCase.PreconditionExpression);
                }
                content.CloseElement();
                content.OpenElement(81, "td");
                content.AddAttribute(82, "style", "font-family:monospace;");
                content.AddContent(83, testCase.ExpectedExpression);
                content.CloseElement();
                content.OpenElement(85, "td");
                content.OpenComponent<MudIconButton>(86);
                content.AddAttribute(87, "Icon", Icons.Material.Filled.Edit);
                content.AddAttribute(88, "Size", Size.Small);
                content.AddAttribute(89, "title", "Edit name and expectation");
                // The lambda captures the foreach variable, which is a fresh variable per
                // iteration, so each button edits its own row's case.
                content.AddAttribute(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCaseAsync(testCase)));
                content.CloseComponent();
                content.OpenComponent<MudIconButton>(92);
                content.AddAttribute(93, "Icon", Icons.Material.Filled.Delete);
                content.AddAttribute(94, "Size", Size.Small);
                content.AddAttribute(95, "title", "Delete this case");
                // Only the id is captured, since deleting needs nothing else from the case.
                content.AddAttribute(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCaseAsync(testCase.Id)));
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the add-case form: name, optional pre-condition and expectation, with each
    /// expression validated as typed through CasePreconditionChanged and CaseExpressionChanged and
    /// an inline error line under an invalid field.
    /// </summary>
    private void RenderAddCase(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(97);
        builder.AddAttribute(98, "Class", "pa-4 mb-4");
        builder.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(100);
            content.AddAttribute(101, "Typo", Typo.h6);
            content.AddAttribute(102, "Class", "mb-2");
            content.AddAttribute(103, "ChildContent", (RenderFragment)(text => text.AddContent(104, "Add case")));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(106);
            content.AddAttribute(107, "Immediate", true);
            content.AddAttribute(108, "Label", "Case name");
            content.AddAttribute(109, "Class", "mb-2");
            content.AddAttribute(110, "Style", "max-width:420px;");
            content.AddAttribute(111, "Value", _caseName);
            content.AddAttribute(112, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _caseName = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(114);
            content.AddAttribute(115, "Immediate", true);
            content.AddAttribute(116, "Value", _casePrecondition);
            // Validation runs on each keystroke because Immediate is set on this field.
            content.AddAttribute(117, "ValueChanged", EventCallback.Factory.Create<string>(this, CasePreconditionChanged));
            content.AddAttribute(118, "Label", "Pre-condition expression (optional)");
            content.AddAttribute(119, "Placeholder", "MSH-9-1 = ADT");
            content.AddAttribute(120, "Style", "font-family:monospace;");
            content.AddAttribute(121, "Error", _casePreconditionError is not null);
            content.AddAttribute(122, "HelperText", "Leave empty to judge every message. When set, only messages matching this are judged by the expectation.");
            content.CloseComponent();
            if (_casePreconditionError is { } preconditionError)
            {
                content.OpenComponent<MudText>(123);
                content.AddAttribute(124, "Typo", Typo.caption);
                content.AddAttribute(125, "Color", Color.Error);
                content.AddAttribute(126, "Class", "d-block mb-2");
                content.AddAttribute(127, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(128, "Invalid expression: ");
                    text.AddContent(129, preconditionError);
                }));
                content.CloseComponent();
            }
            else
            {
                // An empty spacer keeps the gap below the field when no error line is shown.
                content.AddMarkupContent(130, "<div class=\"mb-2\"></div>");
            }

            content.OpenComponent<MudTextField<string>>(131);
            content.AddAttribute(132, "Immediate", true);
            content.AddAttribute(133, "Value", _caseExpression);
            content.AddAttribute(134, "ValueChanged", EventCallback.Factory.Create<string>(this, CaseExpressionChanged));
            content.AddAttribute(135, "Label", "Expectation expression");
            content.AddAttribute(136, "Placeholder", "PID-5-1 != \"\" AND MSH-9-2 = A01");
            content.AddAttribute(137, "Style", "font-family:monospace;");
            content.AddAttribute(138, "Error", _caseExpressionError is not null);
            content.AddAttribute(139, "HelperText", "Evaluated against every message the pre-condition admits.");
            content.CloseComponent();
            if (_caseExpressionError is { } expressionError)
            {
                content.OpenComponent<MudText>(140);
                content.AddAttribute(141, "Typo", Typo.caption);
                content.AddAttribute(142, "Color", Color.Error);
                content.AddAttribute(143, "Class", "d-block mb-2");
                content.AddAttribute(144, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(145, "Invalid expression: ");
                    text.AddContent(146, expressionError);
                }));
                content.CloseComponent();
            }
            else
            {
                content.AddMarkupContent(147, "<div class=\"mb-2\"></div>");
            }

            content.OpenComponent<MudButton>(148);
            content.AddAttribute(149, "Variant", Variant.Filled);
            content.AddAttribute(150, "Color", Color.Primary);
            // Enabled only with a non-blank name, a non-blank expectation and no recorded error
            // for either expression; the pre-condition text itself is not required to be non-blank
            // here.
            content.AddAttribute(151, "Disabled", string.IsNullOrWhiteSpace(_caseName)
                                               || string.IsNullOrWhiteSpace(_caseExpression)
                                               || _caseExpressionError is not null
                                               || _casePreconditionError is not null);
            content.AddAttribute(152, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCaseAsync));
            content.AddAttribute(153, "ChildContent", (RenderFragment)(label => label.AddContent(154, "Add case")));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the run panel: a workspace picker and the Run button, plus a Cancel button, spinner
    /// and processed-message count while a run is active.
    /// </summary>
    private void RenderRun(RenderTreeBuilder builder, RegressionSuite selected)
    {
        builder.OpenComponent<MudPaper>(155);
        builder.AddAttribute(156, "Class", "pa-4 mb-4");
        builder.AddAttribute(157, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(158);
            content.AddAttribute(159, "Typo", Typo.h6);
            content.AddAttribute(160, "Class", "mb-2");
            content.AddAttribute(161, "ChildContent", (RenderFragment)(text => text.AddContent(162, "Run")));
            content.CloseComponent();

            content.OpenElement(164, "div");
            content.AddAttribute(165, "class", "d-flex gap-3 align-center flex-wrap");

            content.OpenComponent<MudSelect<long?>>(166);
            content.AddAttribute(167, "Value", _selectedWorkspaceId);
            content.AddAttribute(168, "ValueChanged", EventCallback.Factory.Create<long?>(this, SelectWorkspace));
            content.AddAttribute(169, "Label", "Workspace");
            content.AddAttribute(170, "Style", "min-width:320px;");
            content.AddAttribute(171, "ChildContent", (RenderFragment)(items =>
            {
                // Falls back to an empty sequence while _workspaces is still null.
                foreach (Workspace workspace in _workspaces ?? [])
                {
                    items.OpenComponent<MudSelectItem<long?>>(172);
                    items.AddAttribute(173, "Value", workspace.Id);
                    items.AddAttribute(174, "ChildContent", (RenderFragment)(item =>
                    {
                        item.AddContent(175, workspace.Name);
                        item.AddContent(176, " (");
                        // N0 groups digits using the current culture, so a workspace of 12345
                        // messages reads "Name (12,345 messages)" under an English culture.
                        item.AddContent(177, workspace.MessageCount.ToString("N0"));
                        item.AddMarkupContent(178, " messages)");
                    }));
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudButton>(180);
            content.AddAttribute(181, "Variant", Variant.Filled);
            content.AddAttribute(182, "Color", Color.Primary);
            content.AddAttribute(183, "StartIcon", Icons.Material.Filled.PlayArrow);
            // Running is blocked during another run, without a selected workspace, and for a suite
            // with no cases.
            content.AddAttribute(184, "Disabled", _running || _selectedWorkspaceId is null || selected.Cases.Count == 0);
            content.AddAttribute(185, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            content.AddAttribute(186, "ChildContent", (RenderFragment)(label => label.AddContent(187, "Run against workspace")));
            content.CloseComponent();

            if (_running)
            {
                content.OpenComponent<MudButton>(188);
                content.AddAttribute(189, "Variant", Variant.Outlined);
                content.AddAttribute(190, "Color", Color.Error);
                content.AddAttribute(191, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                content.AddAttribute(192, "ChildContent", (RenderFragment)(label => label.AddContent(193, "Cancel")));
                content.CloseComponent();

                content.OpenComponent<MudProgressCircular>(195);
                content.AddAttribute(196, "Indeterminate", true);
                content.AddAttribute(197, "Size", Size.Small);
                content.CloseComponent();

                content.OpenComponent<MudText>(199);
                content.AddAttribute(200, "Typo", Typo.body2);
                content.AddAttribute(201, "ChildContent", (RenderFragment)(text =>
                {
                    // Updated through the progress callback in RunAsync, which calls
                    // StateHasChanged on each report.
                    text.AddContent(202, _progress.ToString("N0"));
                    text.AddMarkupContent(203, " messages…");
                }));
                content.CloseComponent();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a finished run in four parts: a summary alert, the export toolbar, a per-case totals
    /// table, and a filterable, paged table of messages whose rows expand to show every case's
    /// outcome for that message.
    /// </summary>
    private void RenderOutcome(RenderTreeBuilder builder, WorkspaceRunOutcome outcome)
    {
        builder.OpenComponent<MudAlert>(204);
        // Any failing message turns the summary into a warning; zero failing messages shows it as
        // success.
        builder.AddAttribute(205, "Severity", outcome.FailingMessages == 0 ? Severity.Success : Severity.Warning);
        builder.AddAttribute(206, "Class", "mb-3");
        builder.AddAttribute(207, "ChildContent", (RenderFragment)(content => content.AddContent(208, SummaryLine(outcome))));
        builder.CloseComponent();

        builder.OpenComponent<MudToolBar>(209);
        builder.AddAttribute(210, "Dense", true);
        builder.AddAttribute(211, "Class", "px-0 mb-3 gap-2");
        builder.AddAttribute(212, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(213);
            content.AddAttribute(214, "Typo", Typo.body2);
            content.AddAttribute(215, "Style", "color:var(--mud-palette-text-secondary);");
            content.AddAttribute(216, "ChildContent", (RenderFragment)(text => text.AddContent(217, "Export report:")));
            content.CloseComponent();

            content.OpenComponent<MudButton>(219);
            content.AddAttribute(220, "Size", Size.Small);
            content.AddAttribute(221, "Variant", Variant.Outlined);
            content.AddAttribute(222, "StartIcon", Icons.Material.Filled.Description);
            content.AddAttribute(223, "Disabled", _exporting);
            content.AddAttribute(224, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveMarkdownAsync));
            content.AddAttribute(225, "ChildContent", (RenderFragment)(label => label.AddContent(226, "Markdown")));
            content.CloseComponent();

            content.OpenComponent<MudButton>(228);
            content.AddAttribute(229, "Size", Size.Small);
            content.AddAttribute(230, "Variant", Variant.Outlined);
            content.AddAttribute(231, "StartIcon", Icons.Material.Filled.Article);
            content.AddAttribute(232, "Disabled", _exporting);
            content.AddAttribute(233, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveWordAsync));
            content.AddAttribute(234, "ChildContent", (RenderFragment)(label => label.AddContent(235, "Word")));
            content.CloseComponent();

            content.OpenComponent<MudButton>(237);
            content.AddAttribute(238, "Size", Size.Small);
            content.AddAttribute(239, "Variant", Variant.Outlined);
            content.AddAttribute(240, "StartIcon", Icons.Material.Filled.PictureAsPdf);
            content.AddAttribute(241, "Disabled", _exporting);
            content.AddAttribute(242, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePdfAsync));
            content.AddAttribute(243, "ChildContent", (RenderFragment)(label => label.AddContent(244, "PDF")));
            content.CloseComponent();

            content.OpenComponent<MudButton>(246);
            content.AddAttribute(247, "Size", Size.Small);
            content.AddAttribute(248, "Variant", Variant.Text);
            content.AddAttribute(249, "StartIcon", Icons.Material.Filled.ContentCopy);
            content.AddAttribute(250, "Disabled", _exporting);
            content.AddAttribute(251, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyMarkdownAsync));
            content.AddAttribute(252, "ChildContent", (RenderFragment)(label => label.AddContent(253, "Copy")));
            content.CloseComponent();

            if (_exporting)
            {
                content.OpenComponent<MudProgressCircular>(254);
                content.AddAttribute(255, "Indeterminate", true);
                content.AddAttribute(256, "Size", Size.Small);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSimpleTable>(257);
        builder.AddAttribute(258, "Dense", true);
        builder.AddAttribute(259, "Class", "mb-4");
        builder.AddAttribute(260, "Style", "max-width:860px;");
        builder.AddAttribute(261, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(262, "<thead><tr><th>Case</th><th style=\"width:150px\">Passed</th><th style=\"width:110px\">Skipped</th><th>Expectation</th></tr></thead>");
            content.OpenElement(263, "tbody");
            // Read in step with outcome.Cases, totals[i] for Cases[i], so both arrays must have
            // the same order and a length at least that of Cases.
            CaseTotals[] totals = outcome.TotalsByCase();
            for (int index = 0; index < outcome.Cases.Count; index++)
            {
                RegressionExpectation expectation = outcome.Cases[index];
                CaseTotals caseTotals = totals[index];
                content.OpenElement(264, "tr");
                content.OpenElement(265, "td");
                content.AddContent(266, expectation.Name);
                content.CloseElement();

                content.OpenElement(268, "td");
                content.OpenComponent<MudChip<string>>(269);
                content.AddAttribute(270, "Size", Size.Small);
                // Green when nothing failed, red when some failed and none passed, amber when both
                // happened; for example 8 passed and 2 failed of 10 applicable gives an amber chip
                // reading "8 / 10".
                content.AddAttribute(271, "Color", (caseTotals.Failed == 0
                    ? Color.Success
                    : caseTotals.Passed == 0 ? Color.Error : Color.Warning));
                content.AddAttribute(272, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.AddContent(273, caseTotals.Passed.ToString("N0"));
                    chip.AddContent(274, " / ");
                    chip.AddContent(275, caseTotals.Applicable.ToString("N0"));
                }));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(277, "td");
                content.AddAttribute(278, "style", "color:var(--mud-palette-text-secondary);");
                // A skip count of zero is shown as a dash instead of 0.
                content.AddContent(279, caseTotals.NotApplicable == 0 ? "—" : caseTotals.NotApplicable.ToString("N0"));
                content.CloseElement();

                content.OpenElement(281, "td");
                content.AddAttribute(282, "style", "font-family:monospace; font-size:0.8rem;");
                // The "when …" line appears above the expectation only for cases that have a
                // pre-condition.
                if (expectation.HasPrecondition)
                {
                    content.OpenElement(283, "div");
                    content.AddAttribute(284, "style", "color:var(--mud-palette-text-secondary);");
                    content.AddContent(285, "when ");
                    content.AddContent(286, expectation.Precondition);
                    content.CloseElement();
                }

                content.AddContent(287, expectation.Expression);
                // Invalid expressions stay listed with their text, and each kind of syntax error
                // gets its own red caption underneath.
                if (expectation.SyntaxError is { } syntaxError)
                {
                    content.OpenComponent<MudText>(288);
                    content.AddAttribute(289, "Typo", Typo.caption);
                    content.AddAttribute(290, "Color", Color.Error);
                    content.AddAttribute(291, "Class", "d-block");
                    content.AddAttribute(292, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(293, "Invalid expectation — counts as failed: ");
                        text.AddContent(294, syntaxError);
                    }));
                    content.CloseComponent();
                }

                if (expectation.PreconditionSyntaxError is { } preconditionSyntaxError)
                {
                    content.OpenComponent<MudText>(295);
                    content.AddAttribute(296, "Typo", Typo.caption);
                    content.AddAttribute(297, "Color", Color.Error);
                    content.AddAttribute(298, "Class", "d-block");
                    content.AddAttribute(299, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(300, "Invalid pre-condition — the case was applied to every message: ");
                        text.AddContent(301, preconditionSyntaxError);
                    }));
                    content.CloseComponent();
                }

                content.CloseElement();
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "d-flex align-center gap-3 mb-2 flex-wrap");
        builder.OpenComponent<MudText>(304);
        builder.AddAttribute(305, "Typo", Typo.h6);
        builder.AddAttribute(306, "ChildContent", (RenderFragment)(text => text.AddContent(307, "Messages")));
        builder.CloseComponent();

        // SetFailuresOnly also closes any open row, for the same reason as SetSearch.
        builder.OpenComponent<MudSwitch<bool>>(309);
        builder.AddAttribute(310, "Value", _failuresOnly);
        builder.AddAttribute(311, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetFailuresOnly));
        builder.AddAttribute(312, "Color", Color.Primary);
        builder.AddAttribute(313, "Label", "Failures only");
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(315);
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(317);
        builder.AddAttribute(318, "Value", _search);
        builder.AddAttribute(319, "ValueChanged", EventCallback.Factory.Create<string>(this, SetSearch));
        builder.AddAttribute(320, "Immediate", true);
        builder.AddAttribute(321, "Placeholder", "Search control id, type, # or failed case");
        builder.AddAttribute(322, "Adornment", Adornment.Start);
        builder.AddAttribute(323, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddAttribute(324, "Clearable", true);
        builder.AddAttribute(325, "Margin", Margin.Dense);
        builder.AddAttribute(326, "Style", "max-width:360px;");
        builder.CloseComponent();

        // The match count appears only while a search is entered; for example 7 matching rows out
        // of 120 messages shows "7 of 120".
        if (!string.IsNullOrWhiteSpace(_search))
        {
            builder.OpenComponent<MudText>(327);
            builder.AddAttribute(328, "Typo", Typo.body2);
            builder.AddAttribute(329, "Style", "color:var(--mud-palette-text-secondary);");
            builder.AddAttribute(330, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(331, VisibleMessages.Count().ToString("N0"));
                text.AddContent(332, " of ");
                text.AddContent(333, outcome.Messages.Count.ToString("N0"));
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // Items is the filtered sequence, so paging and page counts apply after filtering.
        builder.OpenComponent<MudTable<WorkspaceMessageOutcome>>(334);
        builder.AddAttribute(335, "Items", VisibleMessages);
        builder.AddAttribute(336, "Dense", true);
        builder.AddAttribute(337, "Hover", true);
        builder.AddAttribute(338, "RowsPerPage", _pageSize);
        // Page-size changes are recorded so Dispose can save them in PageState.
        builder.AddAttribute(339, "RowsPerPageChanged", EventCallback.Factory.Create<int>(this, OnPageSizeChanged));
        builder.AddAttribute(340, "Breakpoint", Breakpoint.None);
        builder.AddAttribute(341, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudTh>(342);
            header.AddAttribute(343, "Style", "width:60px");
            header.AddAttribute(344, "ChildContent", (RenderFragment)(cell => cell.AddContent(345, "Result")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(347);
            header.AddAttribute(348, "Style", "width:70px");
            header.AddAttribute(349, "ChildContent", (RenderFragment)(cell => cell.AddContent(350, "#")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(352);
            header.AddAttribute(353, "ChildContent", (RenderFragment)(cell => cell.AddContent(354, "Control Id")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(356);
            header.AddAttribute(357, "ChildContent", (RenderFragment)(cell => cell.AddContent(358, "Type")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(360);
            header.AddAttribute(361, "Style", "width:150px");
            header.AddAttribute(362, "ChildContent", (RenderFragment)(cell => cell.AddContent(363, "Cases passed")));
            header.CloseComponent();

            header.OpenComponent<MudTh>(365);
            header.AddAttribute(366, "Style", "width:60px");
            // Empty header for the expand-button column, making six columns in all, which the
            // detail row's colspan must match.
            header.CloseComponent();
        }));
        builder.AddAttribute(367, "RowTemplate", (RenderFragment<WorkspaceMessageOutcome>)(context => row =>
        {
            row.OpenComponent<MudTd>(368);
            row.AddAttribute(369, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(370);
                cell.AddAttribute(371, "Size", Size.Small);
                // The row chip shows the message's overall verdict; any verdict other than Pass or
                // Fail shows "n/a" in the default color.
                cell.AddAttribute(372, "Color", VerdictColor(context.Verdict));
                cell.AddAttribute(373, "ChildContent", (RenderFragment)(chip => chip.AddContent(374, VerdictLabel(context.Verdict))));
                cell.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(376);
            row.AddAttribute(377, "ChildContent", (RenderFragment)(cell => cell.AddContent(378, context.Sequence)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(380);
            row.AddAttribute(381, "Style", "font-family:monospace;");
            row.AddAttribute(382, "ChildContent", (RenderFragment)(cell => cell.AddContent(383, context.ControlId)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(385);
            row.AddAttribute(386, "Style", "font-family:monospace;");
            row.AddAttribute(387, "ChildContent", (RenderFragment)(cell => cell.AddContent(388, context.MessageType)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(390);
            row.AddAttribute(391, "ChildContent", (RenderFragment)(cell =>
            {
                cell.AddContent(392, context.PassedCount);
                cell.AddContent(393, " / ");
                cell.AddContent(394, context.ApplicableCount);
                // The skipped part is added only when some case did not apply, for example "3 / 4
                // (1 skipped)".
                if (context.NotApplicableCount > 0)
                {
                    cell.OpenElement(395, "span");
                    cell.AddAttribute(396, "style", "color:var(--mud-palette-text-secondary);");
                    cell.AddContent(397, " (");
                    cell.AddContent(398, context.NotApplicableCount);
                    cell.AddContent(399, " skipped)");
                    cell.CloseElement();
                }
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(401);
            row.AddAttribute(402, "ChildContent", (RenderFragment)(cell =>
            {
                bool expanded = _expandedMessageId == context.MessageId;
                cell.OpenComponent<MudIconButton>(403);
                cell.AddAttribute(404, "Size", Size.Small);
                cell.AddAttribute(405, "Icon", expanded ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
                cell.AddAttribute(406, "title", expanded ? "Hide case detail" : "Show which cases passed and failed");
                // Toggling is async because opening a row may first fetch the raw message text.
                cell.AddAttribute(407, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpandedAsync(context.MessageId)));
                cell.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.AddAttribute(408, "ChildRowContent", (RenderFragment<WorkspaceMessageOutcome>)(context => detail =>
        {
            // Detail is rendered only under the open row; every other row gets empty child
            // content.
            if (_expandedMessageId != context.MessageId)
            {
                return;
            }

            // Raw text comes from the cache filled by ToggleExpandedAsync; an absent entry falls
            // back to an empty string before being converted for display.
            string raw = Hl7Serializer.ToDisplayText(_rawCache.GetValueOrDefault(context.MessageId, ""));
            detail.OpenComponent<MudTr>(409);
            detail.AddAttribute(410, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(411, "td");
                // Spans all six columns of the results table.
                row.AddAttribute(412, "colspan", "6");
                row.AddAttribute(413, "style", "background:var(--mud-palette-background-grey); padding:12px;");
                for (int index = 0; index < outcome.Cases.Count; index++)
                {
                    RegressionExpectation info = outcome.Cases[index];
                    // If the message's results array is shorter than the case list, the positions
                    // past its end are treated as skipped instead of being indexed.
                    CaseOutcome result = index < context.Results.Length
                        ? context.Results[index]
                        : CaseOutcome.NotApplicable;

                    row.OpenElement(414, "div");
                    row.AddAttribute(415, "class", "mb-3");
                    row.OpenElement(416, "div");
                    row.AddAttribute(417, "class", "d-flex align-center gap-2 mb-1");
                    row.OpenComponent<MudChip<string>>(418);
                    row.AddAttribute(419, "Size", Size.Small);
                    row.AddAttribute(420, "Color", OutcomeColor(result));
                    row.AddAttribute(421, "ChildContent", (RenderFragment)(chip => chip.AddContent(422, OutcomeLabel(result))));
                    row.CloseComponent();
                    row.OpenElement(424, "span");
                    row.AddContent(425, info.Name);
                    row.CloseElement();
                    row.OpenElement(427, "code");
                    row.AddAttribute(428, "style", "font-size:0.8rem;");
                    row.AddContent(429, info.Expression);
                    row.CloseElement();
                    row.CloseElement();

                    // Skipped cases explain which pre-condition excluded them, failing cases get a
                    // failure view, and passing cases show only the header line.
                    if (result == CaseOutcome.NotApplicable)
                    {
                        row.OpenComponent<MudText>(430);
                        row.AddAttribute(431, "Typo", Typo.caption);
                        row.AddAttribute(432, "Style", "color:var(--mud-palette-text-secondary);");
                        row.AddAttribute(433, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddMarkupContent(434, "Skipped — this message does not match the pre-condition ");
                            text.OpenElement(435, "code");
                            text.AddContent(436, info.Precondition);
                            text.CloseElement();
                            text.AddMarkupContent(437, ", so the case was not applied to it.");
                        }));
                        row.CloseComponent();
                    }
                    else if (result == CaseOutcome.Fail)
                    {
                        // ExpressionFailureView receives the raw message text, the expectation and
                        // any syntax error for this failed case.
                        row.OpenComponent<ExpressionFailureView>(438);
                        row.AddAttribute(439, "Message", raw);
                        row.AddAttribute(440, "Expression", info.Expression);
                        row.AddAttribute(441, "SyntaxError", info.SyntaxError);
                        row.CloseComponent();
                    }

                    row.CloseElement();
                }

                row.CloseElement();
            }));
            detail.CloseComponent();
        }));
        builder.AddAttribute(442, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudTablePager>(443);
            // Offered page sizes; the default _pageSize of 10 is the first option.
            pager.AddAttribute(444, "PageSizeOptions", new[] { 10, 25, 50, 100 });
            pager.CloseComponent();
        }));
        // Stores the rendered MudTable instance in _table each time the table renders.
        builder.AddComponentReferenceCapture(445, reference => _table = (MudTable<WorkspaceMessageOutcome>)reference);
        builder.CloseComponent();
    }

    /// <summary>
    /// Restores saved settings, loads workspaces and suites, then discards selections that match no
    /// loaded data. A saved suite id that no longer exists is cleared after RefreshAsync, so no
    /// suite is selected in that case; only an id that is null before RefreshAsync gets the first
    /// suite as default.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Restore the selections and the view settings the user had when they last switched pages.
        if (AppState.GetPageState<PageState>(StateKey) is { } saved)
        {
            _selectedSuiteId = saved.SuiteId;
            _selectedWorkspaceId = saved.WorkspaceId;
            _failuresOnly = saved.FailuresOnly;
            _pageSize = saved.PageSize;
            _search = saved.Search;
        }

        _workspaces = await WorkspaceRepo.GetAllAsync();
        // With no saved workspace, the app's current workspace becomes the default.
        _selectedWorkspaceId ??= AppState.CurrentWorkspace?.Id;
        // Also true for a null id or an empty list, in which case the id simply stays null;
        // otherwise it drops an id whose workspace is not in the loaded list.
        if (_workspaces.All(w => w.Id != _selectedWorkspaceId))
        {
            _selectedWorkspaceId = null;
        }

        await RefreshAsync();
        // Clears a restored suite id that matches no loaded suite.
        if (_suites is null || _suites.All(s => s.Id != _selectedSuiteId))
        {
            _selectedSuiteId = null;
        }
    }

    /// <summary>
    /// Cancels any run in progress and saves the selections and view settings; the run's results
    /// themselves are not kept.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();

        // Search text, failures-only and page size are saved with the selections, so returning to
        // the page applies the same filter and paging to the next run's results.
        AppState.SetPageState(StateKey, new PageState(_selectedSuiteId, _selectedWorkspaceId, _failuresOnly, _pageSize, _search));
    }

    /// <summary>
    /// Reloads only workspace-scoped suites. A null selection defaults to the first suite, for
    /// example after the selected suite is deleted; a non-null id is left as it is even if it is no
    /// longer present.
    /// </summary>
    private async Task RefreshAsync()
    {
        _suites = await RegressionRepo.GetSuitesAsync(RegressionScope.Workspace);
        _selectedSuiteId ??= _suites.FirstOrDefault()?.Id;
        // Requests a render once the suites are loaded.
        StateHasChanged();
    }

    /// <summary>
    /// A different suite or workspace makes the shown results belong to other settings, so both
    /// selectors clear the run.
    /// </summary>
    private void SelectSuite(long? id)
    {
        _selectedSuiteId = id;
        ClearRun();
    }

    private void SelectWorkspace(long? id)
    {
        _selectedWorkspaceId = id;
        ClearRun();
    }

    /// <summary>
    /// Drops the last outcome, the open row and the raw-text cache; called when the suite,
    /// workspace or case expressions change so results from earlier settings are not shown.
    /// </summary>
    private void ClearRun()
    {
        _outcome = null;
        _expandedMessageId = null;
        // The cache only holds messages of the cleared run, so it is emptied together with the
        // outcome.
        _rawCache.Clear();
    }

    private void SetFailuresOnly(bool value)
    {
        _failuresOnly = value;
        _expandedMessageId = null;
    }

    private void OnPageSizeChanged(int pageSize)
    {
        _pageSize = pageSize;
    }

    /// <summary>
    /// Creates a workspace-scoped suite, selects it, clears the name field and old results, then
    /// reloads so the new suite appears in the selector.
    /// </summary>
    private async Task CreateSuiteAsync()
    {
        // The null-forgiving operator relies on the Create button being disabled while the name is
        // blank.
        RegressionSuite created = await RegressionRepo.CreateSuiteAsync(_newSuiteName!.Trim(), RegressionScope.Workspace);
        _newSuiteName = null;
        _selectedSuiteId = created.Id;
        ClearRun();
        await RefreshAsync();
    }

    private void CaseExpressionChanged(string? value)
    {
        _caseExpression = value;
        // Validated on each change; a null result counts as valid, and the text is stored whether
        // valid or not.
        _caseExpressionError = RegressionWorkspaceCaseDialog.ExpressionSyntaxError(value);
    }

    private void CasePreconditionChanged(string? value)
    {
        _casePrecondition = value;
        // Same validation as the expectation field, applied to the pre-condition text.
        _casePreconditionError = RegressionWorkspaceCaseDialog.ExpressionSyntaxError(value);
    }

    /// <summary>
    /// Validates both expressions again before saving and shows the first error in a snackbar; when
    /// both are invalid the expectation's error is shown because it is first in the ?? chain.
    /// </summary>
    private async Task AddCaseAsync()
    {
        _caseExpressionError = RegressionWorkspaceCaseDialog.ExpressionSyntaxError(_caseExpression);
        _casePreconditionError = RegressionWorkspaceCaseDialog.ExpressionSyntaxError(_casePrecondition);

        if ((_caseExpressionError ?? _casePreconditionError) is { } error)
        {
            Snackbar.Add("Expression is invalid: " + error, Severity.Error);
            return;
        }

        // Name and expectation are trimmed; the pre-condition is passed as entered. The suite id
        // and name are taken as non-null because the form renders only with a selected suite and
        // the button needs a name.
        await RegressionRepo.AddWorkspaceCaseAsync(
            _selectedSuiteId!.Value,
            _caseName!.Trim(),
            _caseExpression!.Trim(),
            _casePrecondition);

        // Clears the form fields; the error fields keep their values, which are null once
        // validation has passed.
        _caseName = _caseExpression = null;
        _casePrecondition = null;
        // Adding a case changes the suite, so earlier results are cleared.
        ClearRun();
        await RefreshAsync();
    }

    /// <summary>
    /// For example 40 passing of 45 messages, 3 failing, 2 judged by no case and a 1.26-second run
    /// give "40 of 45 messages passed every case that applied to them — 3 failing, 2 judged by no
    /// case. Ran in 1.3s."
    /// </summary>
    private static string SummaryLine(WorkspaceRunOutcome outcome)
    {
        string summary = $"{outcome.PassingMessages:N0} of {outcome.Messages.Count:N0} messages passed every case " +
                         $"that applied to them — {outcome.FailingMessages:N0} failing";

        // The "judged by no case" clause is added only when there is at least one such message.
        if (outcome.NotApplicableMessages > 0)
        {
            summary += $", {outcome.NotApplicableMessages:N0} judged by no case";
        }

        return $"{summary}. Ran in {outcome.Duration.TotalSeconds:N1}s.";
    }

    /// <summary>
    /// Maps a message verdict to a chip color; verdicts other than Pass and Fail get the default
    /// color.
    /// </summary>
    private static Color VerdictColor(MessageVerdict verdict) => verdict switch
    {
        MessageVerdict.Pass => Color.Success,
        MessageVerdict.Fail => Color.Error,
        _ => Color.Default
    };

    private static string VerdictLabel(MessageVerdict verdict) => verdict switch
    {
        MessageVerdict.Pass => "PASS",
        MessageVerdict.Fail => "FAIL",
        _ => "n/a"
    };

    /// <summary>
    /// Maps a per-case outcome to a chip color; anything other than Pass or Fail, such as
    /// NotApplicable, gets the default color.
    /// </summary>
    private static Color OutcomeColor(CaseOutcome outcome) => outcome switch
    {
        CaseOutcome.Pass => Color.Success,
        CaseOutcome.Fail => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Outcomes other than Pass and Fail are labelled SKIPPED, matching the skipped explanation in
    /// the detail row.
    /// </summary>
    private static string OutcomeLabel(CaseOutcome outcome) => outcome switch
    {
        CaseOutcome.Pass => "PASS",
        CaseOutcome.Fail => "FAIL",
        _ => "SKIPPED"
    };

    /// <summary>
    /// Opens the edit dialog for a case; a null result means the dialog was dismissed, and nothing
    /// is saved.
    /// </summary>
    private async Task EditCaseAsync(RegressionCase testCase)
    {
        RegressionWorkspaceCaseDialog.Edit? edit =
            await RegressionWorkspaceCaseDialog.ShowAsync(Dialogs, testCase);
        if (edit is null)
        {
            return;
        }

        // Only a changed expectation or pre-condition alters the outcomes, so only those clear the
        // current run; a rename alone keeps it.
        bool judgementChanged = edit.ExpectedExpression != testCase.ExpectedExpression
                                || edit.PreconditionExpression != testCase.PreconditionExpression;
        bool changed = judgementChanged || edit.Name != testCase.Name;

        // The update is sent even when nothing changed; the snackbar then reports "No changes."
        await RegressionRepo.UpdateWorkspaceCaseAsync(
            testCase.Id, edit.Name, edit.ExpectedExpression, edit.PreconditionExpression);
        if (judgementChanged)
        {
            ClearRun();
        }

        await RefreshAsync();
        Snackbar.Add(changed ? "Case updated." : "No changes.", Severity.Success);
    }

    /// <summary>
    /// Deletes one case and clears results, since the outcome's case list would no longer match the
    /// suite.
    /// </summary>
    private async Task DeleteCaseAsync(long caseId)
    {
        await RegressionRepo.DeleteCaseAsync(caseId);
        ClearRun();
        await RefreshAsync();
    }

    /// <summary>
    /// Deleting the suite clears the selection, so RefreshAsync then selects the first remaining
    /// suite, if there is one.
    /// </summary>
    private async Task DeleteSuiteAsync()
    {
        await RegressionRepo.DeleteSuiteAsync(_selectedSuiteId!.Value);
        _selectedSuiteId = null;
        ClearRun();
        await RefreshAsync();
    }

    /// <summary>
    /// Only signals cancellation; the cancelled notice and the reset of the running state happen in
    /// RunAsync's catch and finally blocks.
    /// </summary>
    private void Cancel()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Runs the selected suite against the selected workspace. Old results are cleared first, so a
    /// cancelled run leaves no outcome; after a run, a warning is added for each case with an
    /// invalid expectation and a notice for an empty workspace.
    /// </summary>
    private async Task RunAsync()
    {
        ClearRun();
        _running = true;
        _progress = 0;
        _cts = new CancellationTokenSource();

        try
        {
            // Progress<T> captures the synchronization context present when it is created, here
            // the renderer's, so the callback runs on that context when it updates _progress and
            // calls StateHasChanged.
            var progress = new Progress<int>(done =>
            {
                _progress = done;
                StateHasChanged();
            });

            // The null-forgiving ids rely on the run panel rendering only with a selected suite
            // and on the Run button being disabled without a workspace.
            _outcome = await Runner.RunAgainstWorkspaceAsync(_selectedSuiteId!.Value, _selectedWorkspaceId!.Value, progress, _cts.Token);

            foreach (RegressionExpectation info in _outcome.Cases.Where(c => c.SyntaxError is not null))
            {
                Snackbar.Add($"{info.Name}: invalid expectation expression — {info.SyntaxError}", Severity.Warning);
            }

            if (_outcome.Messages.Count == 0)
            {
                Snackbar.Add("That workspace has no messages.", Severity.Info);
            }
        }
        catch (OperationCanceledException)
        {
            Snackbar.Add("Run cancelled.", Severity.Info);
        }
        finally
        {
            // Runs whether the run finished, was cancelled or threw, so the Run button is
            // re-enabled and the token source released and cleared.
            _running = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Closes the row if it is already open; otherwise fetches the raw message text once, caching
    /// it by id, and opens this row, which closes any other open row.
    /// </summary>
    private async Task ToggleExpandedAsync(long messageId)
    {
        if (_expandedMessageId == messageId)
        {
            _expandedMessageId = null;
            return;
        }

        if (!_rawCache.ContainsKey(messageId))
        {
            Message? message = await MessageRepo.GetAsync(messageId);
            // A message that cannot be found is cached as an empty string, so it is not fetched
            // again during this run.
            _rawCache[messageId] = message?.RawText ?? "";
        }

        // Set after the fetch so the detail row renders with its raw text already in the cache.
        _expandedMessageId = messageId;
    }

    /// <summary>
    /// Both name lookups return an empty string for a null or unknown id, which then appears as an
    /// empty part in report titles and file names.
    /// </summary>
    private string SuiteName(long? id) => _suites?.FirstOrDefault(s => s.Id == id)?.Name ?? "";

    private string WorkspaceName(long? id) => _workspaces?.FirstOrDefault(w => w.Id == id)?.Name ?? "";

    /// <summary>
    /// Renders the current outcome as Markdown, the common source for the clipboard, .md, .docx and
    /// .pdf output; callers check _outcome for null first. DateTime.Now stamps the report in local
    /// time, and the current failures-only switch is passed along.
    /// </summary>
    private string BuildReport()
    {
        return RegressionReportRenderer.Render(
            _outcome,
            SuiteName(_selectedSuiteId),
            WorkspaceName(_selectedWorkspaceId),
            DateTime.Now,
            _failuresOnly);
    }

    private async Task CopyMarkdownAsync()
    {
        if (_outcome is null)
        {
            return;
        }

        // Uses the MAUI clipboard and puts the Markdown text itself on it.
        await Clipboard.Default.SetTextAsync(BuildReport());
        Snackbar.Add("Report copied to clipboard as Markdown.", Severity.Success);
    }

    /// <summary>
    /// Markdown export writes the report text as UTF-8 bytes.
    /// </summary>
    private Task SaveMarkdownAsync()
        => SaveAsync(".md", markdown => Encoding.UTF8.GetBytes(markdown));

    /// <summary>
    /// DocxExporter.Render turns the Markdown into the Word file's bytes.
    /// </summary>
    private Task SaveWordAsync()
        => SaveAsync(".docx", DocxExporter.Render);

    /// <summary>
    /// The PDF gets a title built from the suite name.
    /// </summary>
    private Task SavePdfAsync()
        => SaveAsync(".pdf", markdown => PdfExporter.Render(markdown, $"Regression report — {SuiteName(_selectedSuiteId)}"));

    /// <summary>
    /// Shared export path: build the Markdown, convert it with the given renderer on a thread-pool
    /// thread, then hand the bytes to the file-save flow. Any exception becomes an "Export failed"
    /// snackbar, and _exporting is reset in every case.
    /// </summary>
    private async Task SaveAsync(string extension, Func<string, byte[]> render)
    {
        string markdown;
        if (_outcome is null)
        {
            return;
        }

        _exporting = true;
        try
        {
            markdown = BuildReport();
            // The renderer runs through Task.Run so Word and PDF generation do not block the UI
            // thread.
            byte[] bytes = await Task.Run(() => render(markdown));
            await using var stream = new MemoryStream(bytes);
            // For example suite "ADT/ORM" with workspace "Feed" gives
            // "ADT_ORM-Feed-regression.pdf".
            string fileName = SafeFileName($"{SuiteName(_selectedSuiteId)}-{WorkspaceName(_selectedWorkspaceId)}-regression{extension}");
            await FileDialogReporting.SaveOrReportAsync(Files, Snackbar, fileName, stream);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Export failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            _exporting = false;
        }
    }

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars lists for this platform with an
    /// underscore; all other characters, spaces included, are kept.
    /// </summary>
    private static string SafeFileName(string name)
    {
        return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    }

    // Saved selections and view settings for this page.
    private sealed record PageState(long? SuiteId, long? WorkspaceId, bool FailuresOnly, int PageSize, string? Search);
}
