/*
 * Builds a page for saving baselines and running anomaly detection, with the render tree written
 * by hand instead of in markup. Workspaces load once on init, and baselines load at the same time
 * and again after every create or delete. User choices live in private fields that the pickers
 * write through ValueChanged callbacks. The create and detect actions go through JobRunner, and
 * that same runner's IsRunning flag disables both buttons. Form values are saved to AppState when
 * the page is disposed and restored on the next init. Saved ids that no longer exist are dropped
 * before they can be used.
 */
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Anomaly;
using HL7Insight.Core.Licensing;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// Anomaly detection, comparing <b>a baseline against a point in time</b>.
///
/// <para>Two things can change independently, and this page has to let you pick:</para>
///
/// <list type="bullet">
///   <item><description>the <b>yardstick</b> — which saved baseline to compare against</description></item>
///   <item><description>the <b>comparison target</b> — which workspace, over which time window</description></item>
/// </list>
///
/// <para>Both ends of the comparison are the user's call, so a known-good production capture can be the
/// yardstick for a test feed.</para>
/// </summary>
[Route("/anomalies")]
public class Anomalies : ComponentBase, IDisposable
{
    /// <summary>
    /// Key for this page's saved form values in AppState. Dispose writes under it and
    /// OnInitializedAsync reads from it, so both must use the same key.
    /// </summary>
    private const string StateKey = "anomalies";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private JobRunner Jobs { get; set; } = default!;
    [Inject] private WorkspaceRepository WorkspaceRepo { get; set; } = default!;
    [Inject] private BaselineRepository BaselineRepo { get; set; } = default!;
    [Inject] private AnomalyService Anomaly { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;

    /// <summary>
    /// Loaded once in OnInitializedAsync and never reloaded while the page is open. It feeds both
    /// workspace pickers, the DetectWorkspace lookup and the workspace name in the creation
    /// snackbar.
    /// </summary>
    private List<Workspace> _workspaces = [];
    /// <summary>
    /// Null means the list has not loaded yet, which renders a spinner. An empty list renders a
    /// hint instead. RefreshBaselinesAsync replaces it with a new list each time.
    /// </summary>
    private List<BaselineSummary>? _baselines;

    // The "create baseline" form. A baseline is a saved, named snapshot of a period of a workspace.
    private string? _newName;
    private long? _newWorkspaceId;
    /// <summary>
    /// A null bound leaves that side of the period open. PeriodText then shows "from …", "until …"
    /// or "all traffic".
    /// </summary>
    private DateTime? _newFrom;
    private DateTime? _newTo;

    // Detection inputs
    private long? _selectedBaselineId;
    private long? _detectWorkspaceId;
    private DateTime? _detectFrom;
    private DateTime? _detectTo;
    /// <summary>
    /// Null until a detection returns results, so nothing renders below the summary. An empty list
    /// shows a success alert. It is not part of PageState, so findings are gone after the page is
    /// left and reopened.
    /// </summary>
    private IReadOnlyList<AnomalyFinding>? _findings;

    /// <summary>
    /// Null when nothing is selected, when baselines have not loaded yet, or when the id is not in
    /// the current list.
    /// </summary>
    private BaselineSummary? SelectedBaseline =>
        _baselines?.FirstOrDefault(b => b.Id == _selectedBaselineId);

    /// <summary>
    /// Resolved from the loaded workspace list. Null if no target is chosen or the id is not in the
    /// list.
    /// </summary>
    private Workspace? DetectWorkspace => _workspaces.FirstOrDefault(w => w.Id == _detectWorkspaceId);

    /// <summary>
    /// The page sections are not rendered directly. They are handed to PaidFeatureGate as its
    /// ChildContent fragment. Sequence numbers are source-order constants within each builder, and
    /// every nested lambda gets its own builder, so numbering inside those lambdas starts again at
    /// 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Anomalies")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Anomaly Detection");
        builder.AddComponentParameter(5, "Help", HelpTopics.Anomalies);
        builder.CloseComponent();

        builder.OpenComponent<PaidFeatureGate>(6);
        builder.AddComponentParameter(7, "Feature", PaidFeature.Anomalies);
        builder.AddComponentParameter(8, "FeatureName", "Anomaly Detection");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildGatedContent);
        builder.CloseComponent();
    }

    private void BuildGatedContent(RenderTreeBuilder builder)
    {
        // Defines the row class that RowClassFunc in the baselines table applies to baselines
        // captured from the active workspace.
        builder.AddMarkupContent(0,
            "<style>\n    .baseline-current-row { background: var(--mud-palette-primary-hover) !important; }\n</style>");

        // Read on every render. Both sections below use current.Id to mark the active workspace,
        // so without a workspace the page shows only this notice and returns early.
        var workspace = AppState.CurrentWorkspace;
        if (workspace == null)
        {
            builder.OpenComponent<MudAlert>(1);
            builder.AddComponentParameter(2, "Severity", Severity.Info);
            builder.AddAttribute(3, "ChildContent",
                (RenderFragment)(b => b.AddContent(4, "Select a workspace first (Workspaces page).")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(5);
        builder.AddComponentParameter(6, "Class", "pa-4 mb-3");
        // The lambda captures the workspace read above, so each section uses the same workspace as
        // this render pass.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => BuildBaselinesSection(b, workspace)));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(8);
        builder.AddComponentParameter(9, "Class", "pa-4");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => BuildDetectSection(b, workspace)));
        builder.CloseComponent();
    }

    private void BuildBaselinesSection(RenderTreeBuilder builder, Workspace current)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, "Baselines")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.AddComponentParameter(8, "Style", "color:var(--mud-palette-text-secondary);");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddContent(10,
            "Capture a baseline from any workspace, not just the active one — so a known-good " +
            "production capture can be the yardstick for a test feed.")));
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex gap-3 align-start flex-wrap mb-3");

        // The two-way binding is done by hand: Value pushes the field in, and ValueChanged writes
        // it back. The callback is created on this component, so after each change the component
        // renders again and the button's Disabled check is re-evaluated.
        builder.OpenComponent<MudSelect<long?>>(13);
        builder.AddComponentParameter(14, "Label", "Capture from workspace");
        builder.AddComponentParameter(15, "Style", "min-width:240px;");
        builder.AddComponentParameter(16, "Value", _newWorkspaceId);
        builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<long?>(this, value => _newWorkspaceId = value));
        // Uses the same option list as the comparison picker. Any workspace can be the source, not
        // just the active one.
        builder.AddAttribute(18, "ChildContent", WorkspaceItems(current));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(19);
        // Updates _newName on every keystroke rather than when the field loses focus, so the
        // Create button enables as soon as a name is typed.
        builder.AddComponentParameter(20, "Immediate", true);
        builder.AddComponentParameter(21, "Label", "Baseline name");
        builder.AddComponentParameter(22, "Style", "max-width:240px;");
        builder.AddComponentParameter(23, "Value", _newName);
        builder.AddComponentParameter(24, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _newName = value));
        builder.CloseComponent();

        builder.OpenComponent<DateTimeField>(25);
        builder.AddComponentParameter(26, "Label", "From");
        builder.AddComponentParameter(27, "HelperText", "optional");
        builder.AddComponentParameter(28, "Value", _newFrom);
        builder.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => _newFrom = value));
        builder.CloseComponent();

        builder.OpenComponent<DateTimeField>(30);
        builder.AddComponentParameter(31, "Label", "To");
        builder.AddComponentParameter(32, "HelperText", "optional");
        builder.AddComponentParameter(33, "IsEndOfRange", true);
        builder.AddComponentParameter(34, "Value", _newTo);
        builder.AddComponentParameter(35, "ValueChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => _newTo = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(36);
        builder.AddComponentParameter(37, "Variant", Variant.Filled);
        builder.AddComponentParameter(38, "Color", Color.Primary);
        builder.AddComponentParameter(39, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(40, "Class", "mt-3");
        // Only a name with some non-whitespace text and a source workspace are required, because
        // both dates may stay empty. The button is also disabled while any JobRunner job is
        // running, so only one create or detect runs at a time.
        builder.AddComponentParameter(41, "Disabled",
            Jobs.IsRunning || string.IsNullOrWhiteSpace(_newName) || _newWorkspaceId == null);
        builder.AddComponentParameter(42, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, CreateBaselineAsync));
        builder.AddAttribute(43, "ChildContent", (RenderFragment)(b => b.AddContent(44, "Create baseline")));
        builder.CloseComponent();

        builder.CloseElement();

        // The spinner and the empty hint both return early, so the table below only ever gets a
        // non-empty list.
        if (_baselines == null)
        {
            builder.OpenComponent<MudProgressCircular>(45);
            builder.AddComponentParameter(46, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_baselines.Count == 0)
        {
            builder.OpenComponent<MudText>(47);
            builder.AddComponentParameter(48, "Typo", Typo.body2);
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(b =>
                b.AddContent(50, "No baselines yet — create one from a known-good traffic window.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<BaselineSummary>>(51);
        builder.AddComponentParameter(52, "Items", _baselines);
        builder.AddComponentParameter(53, "Dense", true);
        builder.AddComponentParameter(54, "Hover", true);
        // The second argument is the row index, which is not used here. The empty string leaves
        // rows from other workspaces without a class.
        builder.AddComponentParameter(55, "RowClassFunc", new Func<BaselineSummary, int, string>(
            (baseline, _) => baseline.WorkspaceId == current.Id ? "baseline-current-row" : ""));
        builder.AddAttribute(56, "HeaderContent", (RenderFragment)(b =>
        {
            HeaderCell(b, "Name");
            HeaderCell(b, "Workspace");
            HeaderCell(b, "Period");
            HeaderCell(b, "Created");
            // Header for the Delete button column, which has no title.
            b.OpenComponent<MudTh>(0);
            b.CloseComponent();
        }));
        // Each row gets its own builder, so the cell sequence numbers can repeat from row to row.
        builder.AddAttribute(57, "RowTemplate", (RenderFragment<BaselineSummary>)(baseline => b =>
        {
            b.OpenComponent<MudTd>(0);
            b.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(2, baseline.Name)));
            b.CloseComponent();

            b.OpenComponent<MudTd>(3);
            b.AddAttribute(4, "ChildContent", (RenderFragment)(cell =>
            {
                // A baseline from the active workspace shows its workspace name in bold with a
                // "current" chip. Any other workspace is shown in muted text. The return keeps the
                // two forms from both rendering.
                if (baseline.WorkspaceId == current.Id)
                {
                    cell.OpenElement(5, "div");
                    cell.AddAttribute(6, "class", "d-flex align-center gap-2");
                    cell.OpenElement(7, "b");
                    cell.AddContent(8, baseline.WorkspaceName);
                    cell.CloseElement();
                    cell.OpenComponent<MudChip<string>>(9);
                    cell.AddComponentParameter(10, "Size", Size.Small);
                    cell.AddComponentParameter(11, "Color", Color.Primary);
                    cell.AddAttribute(12, "ChildContent", (RenderFragment)(chip => chip.AddContent(13, "current")));
                    cell.CloseComponent();
                    cell.CloseElement();
                    return;
                }

                cell.OpenElement(14, "span");
                cell.AddAttribute(15, "style", "color:var(--mud-palette-text-secondary);");
                cell.AddContent(16, baseline.WorkspaceName);
                cell.CloseElement();
            }));
            b.CloseComponent();

            b.OpenComponent<MudTd>(17);
            b.AddAttribute(18, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(19, PeriodText(baseline.PeriodStart, baseline.PeriodEnd))));
            b.CloseComponent();

            b.OpenComponent<MudTd>(20);
            // Shown in local time, using the current culture's short date and time pattern.
            b.AddAttribute(21, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(22, baseline.CreatedAt.ToLocalTime().ToString("g"))));
            b.CloseComponent();

            b.OpenComponent<MudTd>(23);
            b.AddAttribute(24, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudButton>(25);
                cell.AddComponentParameter(26, "Size", Size.Small);
                cell.AddComponentParameter(27, "Color", Color.Error);
                cell.AddComponentParameter(28, "StartIcon", Icons.Material.Filled.Delete);
                // The lambda captures this row's baseline, so the click deletes exactly that one.
                // There is no confirmation step.
                cell.AddComponentParameter(29, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBaselineAsync(baseline)));
                cell.AddAttribute(30, "ChildContent", (RenderFragment)(button => button.AddContent(31, "Delete")));
                cell.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildDetectSection(RenderTreeBuilder builder, Workspace current)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Class", "mb-2");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, "Detect anomalies")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.AddComponentParameter(8, "Style", "color:var(--mud-palette-text-secondary);");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddContent(10,
            "Both ends of the comparison are yours to choose: a saved baseline, and the workspace and " +
            "time window to measure against it.")));
        builder.CloseComponent();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex gap-3 align-start flex-wrap mb-3");

        builder.OpenComponent<MudSelect<long?>>(13);
        builder.AddComponentParameter(14, "Label", "Baseline (the yardstick)");
        builder.AddComponentParameter(15, "Style", "min-width:380px;");
        // Computed on each render, so the count updates after every refresh.
        builder.AddComponentParameter(16, "HelperText", BaselineHelper());
        builder.AddComponentParameter(17, "Value", _selectedBaselineId);
        builder.AddComponentParameter(18, "ValueChanged",
            EventCallback.Factory.Create<long?>(this, value => _selectedBaselineId = value));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(items =>
        {
            // Before baselines load, the picker has no options.
            foreach (var baseline in _baselines ?? [])
            {
                items.OpenComponent<MudSelectItem<long?>>(20);
                items.AddComponentParameter(21, "Value", baseline.Id);
                items.AddAttribute(22, "ChildContent",
                    (RenderFragment)(item => item.AddContent(23, BaselineLabel(baseline, current.Id))));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<long?>>(24);
        builder.AddComponentParameter(25, "Label", "Compare workspace");
        builder.AddComponentParameter(26, "Style", "min-width:260px;");
        builder.AddComponentParameter(27, "HelperText", "Defaults to the active workspace.");
        builder.AddComponentParameter(28, "Value", _detectWorkspaceId);
        builder.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<long?>(this, value => _detectWorkspaceId = value));
        // Starts out on the active workspace (set in OnInitializedAsync), but any listed workspace
        // can be chosen.
        builder.AddAttribute(30, "ChildContent", WorkspaceItems(current));
        builder.CloseComponent();

        builder.OpenComponent<DateTimeField>(31);
        builder.AddComponentParameter(32, "Label", "Window from");
        builder.AddComponentParameter(33, "HelperText", "optional");
        builder.AddComponentParameter(34, "Value", _detectFrom);
        builder.AddComponentParameter(35, "ValueChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => _detectFrom = value));
        builder.CloseComponent();

        builder.OpenComponent<DateTimeField>(36);
        builder.AddComponentParameter(37, "Label", "Window to");
        builder.AddComponentParameter(38, "HelperText", "optional");
        builder.AddComponentParameter(39, "IsEndOfRange", true);
        builder.AddComponentParameter(40, "Value", _detectTo);
        builder.AddComponentParameter(41, "ValueChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => _detectTo = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(42);
        builder.AddComponentParameter(43, "Variant", Variant.Filled);
        builder.AddComponentParameter(44, "Color", Color.Primary);
        builder.AddComponentParameter(45, "StartIcon", Icons.Material.Filled.NotificationsActive);
        builder.AddComponentParameter(46, "Class", "mt-3");
        // The window dates are optional. A baseline and a target are enough to run a detection.
        builder.AddComponentParameter(47, "Disabled",
            Jobs.IsRunning || _selectedBaselineId == null || _detectWorkspaceId == null);
        builder.AddComponentParameter(48, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, DetectAsync));
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(b => b.AddContent(50, "Detect")));
        builder.CloseComponent();

        builder.CloseElement();

        // The summary appears only when both ids resolve to loaded entries. A stale or missing id
        // hides it instead of showing a partial sentence.
        if (SelectedBaseline is { } selected && DetectWorkspace is { } target)
        {
            var sameWorkspace = selected.WorkspaceId == target.Id;
            builder.OpenComponent<MudAlert>(51);
            // Normal severity flags the same-workspace case, which compares one period of a
            // workspace against another. A different workspace gets Info severity.
            builder.AddComponentParameter(52, "Severity", sameWorkspace ? Severity.Normal : Severity.Info);
            builder.AddComponentParameter(53, "Dense", true);
            builder.AddComponentParameter(54, "Class", "mb-3");
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(56, "Comparing ");
                b.OpenElement(57, "b");
                b.AddContent(58, target.Name);
                b.CloseElement();
                b.AddContent(59, " ");
                b.AddContent(60, WindowText());
                b.AddContent(61, " against baseline ");
                b.OpenElement(62, "b");
                b.AddContent(63, selected.Name);
                b.CloseElement();
                b.AddContent(64, " (");
                b.AddContent(65, selected.WorkspaceName);
                b.AddContent(66, ", ");
                b.AddContent(67, PeriodText(selected.PeriodStart, selected.PeriodEnd));
                b.AddContent(68, ").\n");
                if (sameWorkspace)
                    b.AddContent(69, "Both ends are the same workspace, so this compares one period of it against another.");
            }));
            builder.CloseComponent();
        }

        // Results render below the controls only after a detection has returned a list.
        if (_findings is not { } findings) return;

        if (findings.Count == 0)
        {
            builder.OpenComponent<MudAlert>(70);
            builder.AddComponentParameter(71, "Severity", Severity.Success);
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(b =>
                b.AddContent(73, "No significant anomalies against the selected baseline.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<AnomalyFinding>>(74);
        // Rows come out in the order the service returned them. No sorting happens here.
        builder.AddComponentParameter(75, "Items", findings);
        builder.AddComponentParameter(76, "Dense", true);
        builder.AddComponentParameter(77, "Hover", true);
        builder.AddAttribute(78, "HeaderContent", (RenderFragment)(b =>
        {
            HeaderCell(b, "Severity");
            HeaderCell(b, "Type");
            HeaderCell(b, "Field");
            HeaderCell(b, "Value");
            HeaderCell(b, "Baseline → Current");
            HeaderCell(b, "z");
            HeaderCell(b, "Samples");
        }));
        builder.AddAttribute(79, "RowTemplate", (RenderFragment<AnomalyFinding>)(finding => b =>
        {
            b.OpenComponent<MudTd>(0);
            b.AddAttribute(1, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenComponent<MudChip<string>>(2);
                cell.AddComponentParameter(3, "Size", Size.Small);
                // Critical maps to the error color and Warning to the warning color. Any other
                // severity gets the default color.
                cell.AddComponentParameter(4, "Color", SeverityColor(finding.Severity));
                // The enum value renders through its ToString, so the chip shows the member name.
                cell.AddAttribute(5, "ChildContent", (RenderFragment)(chip => chip.AddContent(6, finding.Severity)));
                cell.CloseComponent();
            }));
            b.CloseComponent();

            MonospaceCell(b, finding.MessageType);
            MonospaceCell(b, finding.FieldPath);
            MonospaceCell(b, finding.Value);

            b.OpenComponent<MudTd>(7);
            b.AddAttribute(8, "ChildContent", (RenderFragment)(cell =>
            {
                // The shares are fractions, and the P1 format multiplies by 100. For example,
                // 0.125 shows as 12.5 % and 0.4 as 40.0 %, with exact spacing and symbol depending
                // on culture.
                cell.AddContent(9, finding.BaselinePct.ToString("P1"));
                cell.AddContent(10, " → ");
                cell.AddContent(11, finding.CurrentPct.ToString("P1"));
            }));
            b.CloseComponent();

            b.OpenComponent<MudTd>(12);
            b.AddAttribute(13, "ChildContent", (RenderFragment)(cell =>
                cell.AddContent(14, finding.ZScore.ToString("F1"))));
            b.CloseComponent();

            b.OpenComponent<MudTd>(15);
            b.AddAttribute(16, "ChildContent", (RenderFragment)(cell =>
            {
                // The sample counts get culture group separators, so 12345 reads as 12,345 in an
                // English culture.
                cell.AddContent(17, finding.BaselineSample.ToString("N0"));
                cell.AddContent(18, " / ");
                cell.AddContent(19, finding.CurrentSample.ToString("N0"));
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // The workspace options shared by both pickers, marking the active one.
    private RenderFragment WorkspaceItems(Workspace current) => builder =>
    {
        // Returned as a fragment that runs at render time, so it always reflects the current
        // _workspaces. The options all use the same sequence numbers and are matched by position
        // when re-rendered. Each option shows the workspace name and its message count, and marks
        // the active workspace.
        foreach (var ws in _workspaces)
        {
            builder.OpenComponent<MudSelectItem<long?>>(0);
            builder.AddComponentParameter(1, "Value", ws.Id);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.AddContent(3, ws.Name);
                item.AddContent(4, " (");
                item.AddContent(5, ws.MessageCount.ToString("N0"));
                item.AddContent(6, " msgs)");
                item.AddContent(7, ws.Id == current.Id ? " — current" : "");
            }));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Used by both tables for their header rows.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<MudTh>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// A null value renders an empty cell.
    /// </summary>
    private static void MonospaceCell(RenderTreeBuilder builder, string? text)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Style", "font-family:monospace;");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, text)));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Must load before the restored ids are checked below, because that check tests them
        // against this list.
        _workspaces = await WorkspaceRepo.GetAllAsync();

        // Restores the whole form, including a half-typed baseline name, from the last time the
        // page was left.
        var saved = AppState.GetPageState<PageState>(StateKey);
        if (saved != null)
        {
            _newName = saved.NewName;
            _newWorkspaceId = saved.NewWorkspaceId;
            _newFrom = saved.NewFrom;
            _newTo = saved.NewTo;
            _selectedBaselineId = saved.SelectedBaselineId;
            _detectWorkspaceId = saved.DetectWorkspaceId;
            _detectFrom = saved.DetectFrom;
            _detectTo = saved.DetectTo;
        }

        // Drops restored workspace ids whose workspace no longer exists, so the defaults below can
        // take their place.
        if (!_workspaces.Any(w => w.Id == _newWorkspaceId)) _newWorkspaceId = null;
        if (!_workspaces.Any(w => w.Id == _detectWorkspaceId)) _detectWorkspaceId = null;

        // Only fills an empty slot. A restored valid choice is kept, and with no active workspace
        // it stays null.
        _newWorkspaceId ??= AppState.CurrentWorkspace?.Id;

        // Defaulting the comparison target to the active workspace keeps the original, same workspace
        // flow intact: open the page in the middle of a feed and one click still does what it always did.
        _detectWorkspaceId ??= AppState.CurrentWorkspace?.Id;

        // Runs after the restore so that a restored baseline id pointing at a deleted baseline is
        // cleared here.
        await RefreshBaselinesAsync();
    }

    /// <summary>
    /// Saves the current form values when the component is disposed, for OnInitializedAsync to
    /// restore on the next visit. Findings and the loaded lists are not saved.
    /// </summary>
    public void Dispose() =>
        AppState.SetPageState(StateKey, new PageState(_newName, _newWorkspaceId, _newFrom, _newTo,
            _selectedBaselineId, _detectWorkspaceId, _detectFrom, _detectTo));

    // Baselines are independent of any one workspace, so each is named together with the workspace and
    // period it was captured from — it must be obvious which capture you are measuring against, because
    // nothing else ties it to whatever workspace happens to be active.
    private string BaselineLabel(BaselineSummary baseline, long currentWorkspaceId)
    {
        // The " · current" marker is added only when the baseline's source workspace is the active
        // one.
        var current = baseline.WorkspaceId == currentWorkspaceId ? " · current" : "";
        return $"{baseline.Name} — {baseline.WorkspaceName}{current} · " +
               $"{PeriodText(baseline.PeriodStart, baseline.PeriodEnd)}";
    }

    /// <summary>
    /// Both the empty case and the null (not yet loaded) case show the prompt to create a baseline
    /// first.
    /// </summary>
    private string BaselineHelper() => _baselines is { Count: > 0 }
        ? $"{_baselines.Count} saved. Each is a named period of a workspace, captured when it was known good."
        : "Create a baseline above first.";

    /// <summary>
    /// Builds the same wording as PeriodText but wrapped in parentheses, for use inside the summary
    /// sentence. The four patterns cover every combination of set and empty bounds.
    /// </summary>
    private string WindowText() => (_detectFrom, _detectTo) switch
    {
        (null, null) => "(all traffic)",
        (DateTime from, null) => $"(from {Stamp(from)})",
        (null, DateTime to) => $"(until {Stamp(to)})",
        (DateTime from, DateTime to) => $"({Stamp(from)} – {Stamp(to)})",
    };

    // Reloads the baseline list after anything that changes it, and drops the selection if it no longer
    // exists — otherwise detecting would fail the next time and no list entry would look selected.
    private async Task RefreshBaselinesAsync()
    {
        _baselines = await BaselineRepo.GetAllWithWorkspaceAsync();
        // Without this check, a selection pointing at a deleted baseline would remain,
        // SelectedBaseline would be null, and Detect would stay enabled.
        if (_selectedBaselineId is long id && _baselines.All(b => b.Id != id))
            _selectedBaselineId = null;
    }

    // Captures a baseline over the date window on the selected workspace.
    private async Task CreateBaselineAsync()
    {
        // The button already requires a workspace, but this check also gives the non-null id for
        // the lambda below.
        if (_newWorkspaceId is not { } workspaceId) return;

        try
        {
            // The Disabled rule guarantees a non-blank name, so the null-forgiving operator holds
            // here. Trim removes surrounding spaces before saving. The dates are passed as they
            // are, nulls included.
            var baseline = await Jobs.RunAsync("Create baseline",
                ct => Anomaly.CreateBaselineAsync(workspaceId, _newName!.Trim(), _newFrom, _newTo, ct));
            // A null result counts as nothing created. The form keeps its values and no success
            // message appears.
            if (baseline != null)
            {
                var workspaceName = _workspaces.FirstOrDefault(w => w.Id == workspaceId)?.Name;
                Snackbar.Add($"Baseline '{baseline.Name}' created from {workspaceName}.", Severity.Success);
                // The name and dates are cleared after a successful create, but the source
                // workspace stays selected so another baseline can be captured from it.
                _newName = null;
                _newFrom = null;
                _newTo = null;
            }
        }
        catch (Exception ex)
        {
            // Failures show only the exception message, and then the method continues to the
            // refresh below.
            Snackbar.Add(ex.Message, Severity.Error);
        }

        // Runs after both success and failure, so the list always matches what was stored.
        await RefreshBaselinesAsync();
    }

    /// <summary>
    /// The refresh afterwards also clears the detection selection if it pointed at the deleted
    /// baseline.
    /// </summary>
    private async Task DeleteBaselineAsync(BaselineSummary baseline)
    {
        await BaselineRepo.DeleteAsync(baseline.Id);
        Snackbar.Add($"Baseline '{baseline.Name}' deleted.", Severity.Info);
        await RefreshBaselinesAsync();
    }

    private async Task DetectAsync()
    {
        // Both ids are copied into locals here, so later picker changes cannot affect a detection
        // that is already running.
        if (_selectedBaselineId is not { } baselineId || _detectWorkspaceId is not { } targetId) return;

        try
        {
            // The window dates are read when the job starts. Null bounds are passed through as
            // open-ended.
            var findings = await Jobs.RunAsync("Detect anomalies",
                ct => Anomaly.DetectAsync(baselineId, targetId, _detectFrom, _detectTo, ct));
            // A null result keeps the previous findings on screen. An empty list replaces them and
            // shows the no-anomalies alert.
            if (findings != null) _findings = findings;
        }
        catch (Exception ex)
        {
            // On failure, earlier findings stay visible alongside the error snackbar.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Stamp prints a bound as a date alone when its time is exactly 00:00:00 or exactly 23:59:59,
    /// and as date plus HH:mm otherwise. For example, a bound at 09:30 keeps its time, while one at
    /// 23:59:59.500 does not match exactly and shows as 23:59.
    /// </summary>
    private static string PeriodText(DateTime? start, DateTime? end) => (start, end) switch
    {
        (null, null) => "all traffic",
        (DateTime from, null) => "from " + Stamp(from),
        (null, DateTime to) => "until " + Stamp(to),
        (DateTime from, DateTime to) => Stamp(from) + " – " + Stamp(to),
    };

    // Midnight-to-midnight is how a day was typed, so it reads back as the date alone.
    private static string Stamp(DateTime value) => value.TimeOfDay == TimeSpan.Zero ||
                                                   value.TimeOfDay == new TimeSpan(23, 59, 59)
        ? value.ToString("yyyy-MM-dd")
        : value.ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// The fallback arm covers any other severity value, so the switch always returns a color.
    /// </summary>
    private static Color SeverityColor(AnomalySeverity severity) => severity switch
    {
        AnomalySeverity.Critical => Color.Error,
        AnomalySeverity.Warning => Color.Warning,
        _ => Color.Default,
    };

    /// <summary>
    /// A snapshot of the form fields only, in the order the constructor call in Dispose passes
    /// them. OnInitializedAsync reads them back by name.
    /// </summary>
    private sealed record PageState(
        string? NewName,
        long? NewWorkspaceId,
        DateTime? NewFrom,
        DateTime? NewTo,
        long? SelectedBaselineId,
        long? DetectWorkspaceId,
        DateTime? DetectFrom,
        DateTime? DetectTo);
}
