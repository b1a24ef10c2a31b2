/*
 * Lets the user pick two workspaces and a pairing mode, runs the comparison as a background job,
 * and shows the result as summary chips, a severity table per kind and a filterable, paged table
 * of individual differences. The render tree is built by hand in BuildRenderTree and its helpers,
 * which read the fields that RunAsync, ApplyFilter and ExplainAsync fill. RunAsync flattens every
 * difference of every pair into one DiffRow list, and ApplyFilter must run after that list or the
 * kind filter changes, because it rebuilds the bound rows, the truncation flag and the pair bands
 * that RowStyle reads. Dispose stores the page fields in AppState, and OnInitializedAsync restores
 * them only if both saved workspace ids still exist.
 */
using HL7Insight.App.Services;
using HL7Insight.App.Help;
using HL7Insight.App.Components.Shared;
using HL7Insight.Core.Ai;
using HL7Insight.Core.Comparison;
using HL7Insight.Core.Licensing;
using HL7Insight.Data.Entities;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// Compares two workspaces. Difference rows load fully into memory and the
/// kind filter applies client-side; only the first <see cref="MaxRows"/>
/// after filtering are bound to the table.
/// </summary>
[Route("/compare")]
public class Compare : ComponentBase, IDisposable
{
    /// <summary>
    /// Cap on rows bound to the details table; it is also offered as the largest pager page size,
    /// so one page can show every bound row.
    /// </summary>
    private const int MaxRows = 2000;

    private const string CompareIcon = Icons.Material.Filled.Compare;

    private const string SparkleIcon = Icons.Material.Filled.AutoAwesome;

    private const string ValueCellStyle =
        "font-family:monospace; max-width:260px; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;";

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private JobRunner Jobs { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private IAiService Ai { get; set; } = null!;
    [Inject] private CompareService Comparer { get; set; } = null!;
    [Inject] private WorkspaceRepository WorkspaceRepo { get; set; } = null!;

    /// <summary>
    /// Filled once in OnInitializedAsync; it feeds both workspace dropdowns and is used to check
    /// that restored ids still exist.
    /// </summary>
    private List<Workspace> _workspaces = [];

    private long? _leftId;
    private long? _rightId;
    private PairingMode _mode = PairingMode.ByControlId;
    /// <summary>
    /// Null until a comparison succeeds or a saved result is restored; the summary and details
    /// sections render only when it is set.
    /// </summary>
    private ComparisonResult? _result;
    /// <summary>
    /// Every difference row of the current result, unfiltered. _filteredRows is derived from it by
    /// ApplyFilter and holds at most MaxRows rows.
    /// </summary>
    private List<DiffRow> _allRows = [];
    private List<DiffRow> _filteredRows = [];
    private bool _filteredTruncated;
    /// <summary>
    /// Highest severity seen per difference kind, built in RunAsync and shown in the summary table.
    /// </summary>
    private Dictionary<DifferenceKind, DiffSeverity> _severityByKind = [];
    private DifferenceKind? _kindFilter;

    // Pair-band shading: alternate a stripe per distinct pair.
    private readonly Dictionary<string, int> _pairBand = [];

    private string? _aiText;
    /// <summary>
    /// When true, the AI alert is prefixed with a "coming soon" label before the returned text.
    /// </summary>
    private bool _aiIsStub;

    // ---------------- Rendering ----------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sequence numbers in this method and its helpers are fixed literals so Blazor's diff can
        // match frames between renders; gaps are left where a helper adds offsets to a base
        // number.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Compare")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Compare Workspaces");
        builder.AddComponentParameter(6, "Help", HelpTopics.Compare);
        builder.CloseComponent();

        builder.OpenComponent<PaidFeatureGate>(8);
        builder.AddComponentParameter(9, "Feature", PaidFeature.Compare);
        builder.AddComponentParameter(10, "FeatureName", "Compare");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(b =>
        {
            RenderSelectors(b);

            // The field is read into a local once, so the summary and details below both use the
            // same result instance.
            var result = _result;
            if (result is null)
                return;

            RenderSummary(b, result);
            // A result with no difference rows still gets a summary, but the details table and its
            // filter are skipped.
            if (_allRows.Count > 0)
                RenderDetails(b, result);
        }));
        builder.CloseComponent();
    }

    private void RenderSelectors(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(12);
        builder.AddComponentParameter(13, "Class", "pa-4 mb-3");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "d-flex gap-3 align-center flex-wrap");

            b.OpenComponent<MudSelect<long?>>(17);
            b.AddComponentParameter(18, "Label", "Left workspace");
            b.AddComponentParameter(19, "Style", "min-width:240px;");
            b.AddComponentParameter(20, "Value", _leftId);
            // The ValueChanged callbacks only store the new id; nothing runs until the button is
            // pressed, and changing a selection does not clear the shown result.
            b.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<long?>(this, v => { _leftId = v; }));
            // WorkspaceItems uses its argument plus offsets up to +6, so base 23 fills 23–29 and
            // base 37 fills 37–43, both inside the gaps left before the next literal.
            b.AddAttribute(22, "ChildContent", WorkspaceItems(23));
            b.CloseComponent();

            b.OpenComponent<MudSelect<long?>>(31);
            b.AddComponentParameter(32, "Label", "Right workspace");
            b.AddComponentParameter(33, "Style", "min-width:240px;");
            b.AddComponentParameter(34, "Value", _rightId);
            b.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<long?>(this, v => { _rightId = v; }));
            b.AddAttribute(36, "ChildContent", WorkspaceItems(37));
            b.CloseComponent();

            b.OpenComponent<MudSelect<PairingMode>>(45);
            b.AddComponentParameter(46, "Label", "Pair messages");
            b.AddComponentParameter(47, "Style", "min-width:220px;");
            b.AddComponentParameter(48, "Value", _mode);
            b.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<PairingMode>(this, v => { _mode = v; }));
            b.AddAttribute(50, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudSelectItem<PairingMode>>(51);
                items.AddComponentParameter(52, "Value", PairingMode.ByControlId);
                items.AddAttribute(53, "ChildContent", (RenderFragment)(t => t.AddContent(54, "By control id (MSH-10)")));
                items.CloseComponent();

                items.OpenComponent<MudSelectItem<PairingMode>>(56);
                items.AddComponentParameter(57, "Value", PairingMode.ByIndex);
                items.AddAttribute(58, "ChildContent", (RenderFragment)(t => t.AddContent(59, "By position (index)")));
                items.CloseComponent();
            }));
            b.CloseComponent();

            b.OpenComponent<MudButton>(61);
            b.AddComponentParameter(62, "Variant", Variant.Filled);
            b.AddComponentParameter(63, "Color", Color.Primary);
            b.AddComponentParameter(64, "StartIcon", CompareIcon);
            // Requiring both ids here is what lets RunAsync dereference them with the
            // null-forgiving operator; Jobs.IsRunning also blocks a second job from starting.
            b.AddComponentParameter(65, "Disabled", Jobs.IsRunning || _leftId is null || _rightId is null);
            b.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            b.AddAttribute(67, "ChildContent", (RenderFragment)(t => t.AddContent(68, "Run comparison")));
            b.CloseComponent();

            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds one select item per workspace, labelled with its name and message count formatted
    /// with thousands separators (for example "Lab feed (12,345 msgs)"). The same seq offsets
    /// repeat on every loop pass, which is the usual Blazor pattern for loops.
    /// </summary>
    private RenderFragment WorkspaceItems(int seq) => b =>
    {
        foreach (var ws in _workspaces)
        {
            b.OpenComponent<MudSelectItem<long?>>(seq);
            b.AddComponentParameter(seq + 1, "Value", ws.Id);
            b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(seq + 3, ws.Name);
                t.AddContent(seq + 4, " (");
                t.AddContent(seq + 5, ws.MessageCount.ToString("N0"));
                t.AddContent(seq + 6, " msgs)");
            }));
            b.CloseComponent();
        }
    };

    private void RenderSummary(RenderTreeBuilder builder, ComparisonResult result)
    {
        builder.OpenComponent<MudPaper>(69);
        builder.AddComponentParameter(70, "Class", "pa-4 mb-3");
        builder.AddAttribute(71, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(72, "div");
            b.AddAttribute(73, "class", "d-flex gap-2 flex-wrap mb-3");
            RenderCountChip(b, 74, Color.Default, "Paired: ", result.PairedCount);
            RenderCountChip(b, 80, Color.Success, "Identical: ", result.IdenticalCount);
            // This chip counts pairs that have at least one difference (result.Diffs), not
            // individual difference rows, so it is usually smaller than the row count in the
            // details table.
            RenderCountChip(b, 86, Color.Warning, "With differences: ", result.Diffs.Count);
            RenderCountChip(b, 92, Color.Error, "Unpaired left: ", result.UnpairedLeftKeys.Count);
            RenderCountChip(b, 98, Color.Error, "Unpaired right: ", result.UnpairedRightKeys.Count);
            b.CloseElement();

            b.OpenComponent<MudText>(104);
            b.AddComponentParameter(105, "Typo", Typo.h6);
            b.AddComponentParameter(106, "Class", "mb-2");
            b.AddAttribute(107, "ChildContent", (RenderFragment)(t => t.AddContent(108, "Differences by kind")));
            b.CloseComponent();

            b.OpenComponent<MudSimpleTable>(110);
            b.AddComponentParameter(111, "Dense", true);
            b.AddComponentParameter(112, "Style", "max-width:520px;");
            b.AddAttribute(113, "ChildContent", (RenderFragment)(table =>
            {
                table.AddMarkupContent(114,
                    "<thead><tr><th>Kind</th><th>Severity</th><th style=\"text-align:right;\">Count</th></tr></thead>");
                table.OpenElement(115, "tbody");
                // Kinds are listed by count, largest first, so the most frequent differences
                // appear at the top.
                foreach (var (kind, count) in result.CountsByKind.OrderByDescending(kvp => kvp.Value))
                {
                    // A kind in CountsByKind that has no row in _allRows, or a result restored
                    // without severities, falls back to the enum's default value.
                    var severity = _severityByKind.GetValueOrDefault(kind);
                    table.OpenElement(116, "tr");

                    table.OpenElement(117, "td");
                    table.AddContent(118, kind);
                    table.CloseElement();

                    table.OpenElement(120, "td");
                    table.OpenComponent<MudChip<string>>(121);
                    table.AddComponentParameter(122, "Size", Size.Small);
                    table.AddComponentParameter(123, "Color", SeverityColor(severity));
                    table.AddAttribute(124, "ChildContent", (RenderFragment)(t => t.AddContent(125, severity)));
                    table.CloseComponent();
                    table.CloseElement();

                    table.OpenElement(127, "td");
                    table.AddAttribute(128, "style", "text-align:right;");
                    table.AddContent(129, count.ToString("N0"));
                    table.CloseElement();

                    table.CloseElement();
                }
                table.CloseElement();
            }));
            b.CloseComponent();

            b.OpenElement(131, "div");
            b.AddAttribute(132, "class", "d-flex gap-2 align-center mt-3");
            b.OpenComponent<MudButton>(133);
            b.AddComponentParameter(134, "Variant", Variant.Outlined);
            b.AddComponentParameter(135, "StartIcon", SparkleIcon);
            b.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExplainAsync));
            b.AddAttribute(137, "ChildContent", (RenderFragment)(t => t.AddContent(138, "Explain significance (AI)")));
            b.CloseComponent();
            b.CloseElement();

            // The alert appears only after ExplainAsync has set text. Closing it sets _aiText back
            // to null, and RunAsync also clears it when a new result arrives.
            if (_aiText != null)
            {
                b.OpenComponent<MudAlert>(139);
                b.AddComponentParameter(140, "Severity", Severity.Info);
                b.AddComponentParameter(141, "Class", "mt-2");
                b.AddComponentParameter(142, "ShowCloseIcon", true);
                b.AddComponentParameter(143, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _aiText = null; }));
                b.AddAttribute(144, "ChildContent", (RenderFragment)(t =>
                {
                    if (_aiIsStub)
                    {
                        t.OpenElement(145, "b");
                        t.AddContent(146, "AI — coming soon:");
                        t.CloseElement();
                    }
                    t.OpenElement(147, "span");
                    t.AddAttribute(148, "style", "white-space:pre-line;");
                    t.AddContent(149, _aiText);
                    t.CloseElement();
                }));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq + 4, so callers space their base numbers at least five apart; the
    /// summary uses steps of six.
    /// </summary>
    private static void RenderCountChip(RenderTreeBuilder builder, int seq, Color color, string label, long count)
    {
        builder.OpenComponent<MudChip<string>>(seq);
        builder.AddComponentParameter(seq + 1, "Color", color);
        builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(seq + 3, label);
            t.AddContent(seq + 4, count.ToString("N0"));
        }));
        builder.CloseComponent();
    }

    private void RenderDetails(RenderTreeBuilder builder, ComparisonResult result)
    {
        builder.OpenComponent<MudPaper>(150);
        builder.AddComponentParameter(151, "Class", "pa-4");
        builder.AddAttribute(152, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(153, "div");
            b.AddAttribute(154, "class", "d-flex gap-3 align-center mb-2");

            b.OpenComponent<MudText>(155);
            b.AddComponentParameter(156, "Typo", Typo.h6);
            b.AddAttribute(157, "ChildContent", (RenderFragment)(t => t.AddContent(158, "Difference details")));
            b.CloseComponent();

            b.OpenComponent<MudSelect<DifferenceKind?>>(160);
            b.AddComponentParameter(161, "Value", _kindFilter);
            b.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<DifferenceKind?>(this, OnKindFilterChanged));
            b.AddComponentParameter(163, "Label", "Kind");
            b.AddComponentParameter(164, "Style", "max-width:240px;");
            b.AddAttribute(165, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<MudSelectItem<DifferenceKind?>>(166);
                items.AddComponentParameter(167, "Value", null);
                items.AddAttribute(168, "ChildContent", (RenderFragment)(t => t.AddContent(169, "(all kinds)")));
                items.CloseComponent();

                // Filter options come from the result's per-kind counts, sorted by the enum's
                // ordering, with a null "(all kinds)" entry first that turns the filter off.
                foreach (var kind in result.CountsByKind.Keys.OrderBy(k => k))
                {
                    items.OpenComponent<MudSelectItem<DifferenceKind?>>(170);
                    items.AddComponentParameter(171, "Value", kind);
                    items.AddAttribute(172, "ChildContent", (RenderFragment)(t => t.AddContent(173, kind)));
                    items.CloseComponent();
                }
            }));
            b.CloseComponent();

            b.CloseElement();

            // Set by ApplyFilter when more than MaxRows rows matched, because only the first
            // MaxRows are bound.
            if (_filteredTruncated)
            {
                b.OpenComponent<MudText>(174);
                b.AddComponentParameter(175, "Typo", Typo.caption);
                b.AddComponentParameter(176, "Class", "mb-2");
                b.AddAttribute(177, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(178, "Showing the first ");
                    t.AddContent(179, MaxRows.ToString("N0"));
                    t.AddMarkupContent(180, " rows — narrow the kind filter to see more.");
                }));
                b.CloseComponent();
            }

            b.OpenComponent<MudTable<DiffRow>>(181);
            // The table pages over _filteredRows only, so rows cut off by ApplyFilter cannot be
            // reached through the pager.
            b.AddComponentParameter(182, "Items", _filteredRows);
            b.AddComponentParameter(183, "Dense", true);
            b.AddComponentParameter(184, "Hover", true);
            b.AddComponentParameter(185, "RowsPerPage", 100);
            // RowStyle gives a background to each row whose pair key is in band 1, so all
            // differences of one message pair share a shade.
            b.AddComponentParameter(186, "RowStyleFunc", new Func<DiffRow, int, string>(RowStyle));
            b.AddAttribute(187, "HeaderContent", (RenderFragment)(h =>
            {
                RenderHeaderCell(h, 188, "Pair key");
                RenderHeaderCell(h, 192, "Location");
                RenderHeaderCell(h, 196, "Kind");
                RenderHeaderCell(h, 200, "Severity");
                RenderHeaderCell(h, 204, "Left");
                RenderHeaderCell(h, 208, "Right");
            }));
            b.AddAttribute(211, "RowTemplate", (RenderFragment<DiffRow>)(row => r =>
            {
                r.OpenComponent<MudTd>(212);
                r.AddComponentParameter(213, "Style", "font-family:monospace;");
                r.AddAttribute(214, "ChildContent", (RenderFragment)(t => t.AddContent(215, row.PairKey)));
                r.CloseComponent();

                r.OpenComponent<MudTd>(217);
                r.AddComponentParameter(218, "Style", "font-family:monospace;");
                r.AddAttribute(219, "ChildContent", (RenderFragment)(t => t.AddContent(220, row.Location)));
                r.CloseComponent();

                r.OpenComponent<MudTd>(222);
                r.AddAttribute(223, "ChildContent", (RenderFragment)(t => t.AddContent(224, row.Kind)));
                r.CloseComponent();

                r.OpenComponent<MudTd>(226);
                r.AddAttribute(227, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudChip<string>>(228);
                    cell.AddComponentParameter(229, "Size", Size.Small);
                    cell.AddComponentParameter(230, "Color", SeverityColor(row.Severity));
                    cell.AddAttribute(231, "ChildContent", (RenderFragment)(t => t.AddContent(232, row.Severity)));
                    cell.CloseComponent();
                }));
                r.CloseComponent();

                r.OpenComponent<MudTd>(234);
                r.AddComponentParameter(235, "Style", ValueCellStyle);
                r.AddAttribute(236, "ChildContent", (RenderFragment)(t => t.AddContent(237, row.LeftValue)));
                r.CloseComponent();

                r.OpenComponent<MudTd>(239);
                r.AddComponentParameter(240, "Style", ValueCellStyle);
                r.AddAttribute(241, "ChildContent", (RenderFragment)(t => t.AddContent(242, row.RightValue)));
                r.CloseComponent();
            }));
            b.AddAttribute(243, "PagerContent", (RenderFragment)(p =>
            {
                p.OpenComponent<MudTablePager>(244);
                p.AddComponentParameter(245, "PageSizeOptions", new[] { 100, 500, MaxRows });
                p.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq + 2; the header calls step by four.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder builder, int seq, string title)
    {
        builder.OpenComponent<MudTh>(seq);
        builder.AddAttribute(seq + 1, "ChildContent", (RenderFragment)(t => t.AddContent(seq + 2, title)));
        builder.CloseComponent();
    }

    // ---------------- Lifecycle / navigation state ----------------

    private const string StateKey = "compare";

    protected override async Task OnInitializedAsync()
    {
        _workspaces = await WorkspaceRepo.GetAllAsync();
        if (AppState.GetPageState<PageState>(StateKey) is not { } s)
            return;
        // A saved id is kept only if that workspace is still in the freshly loaded list; otherwise
        // the selection is cleared.
        _leftId = _workspaces.Any(w => w.Id == s.LeftId) ? s.LeftId : null;
        _rightId = _workspaces.Any(w => w.Id == s.RightId) ? s.RightId : null;
        _mode = s.Mode;
        // If either workspace no longer exists, the old result and rows are not restored, because
        // they would describe a comparison the user can no longer select. The pairing mode is
        // still restored.
        if (_leftId == null || _rightId == null)
            return;
        _result = s.Result;
        _allRows = s.AllRows;
        _severityByKind = s.SeverityByKind;
        _kindFilter = s.KindFilter;
        _aiText = s.AiText;
        _aiIsStub = s.AiIsStub;
        // _filteredRows, the truncation flag and _pairBand are not saved in PageState, so they are
        // rebuilt here from the restored rows and filter.
        ApplyFilter();   // recompute _filteredRows / truncation / banding
    }

    /// <summary>
    /// Runs when the component is disposed, such as on navigation away, and hands the current field
    /// values to AppState under StateKey for OnInitializedAsync to pick up on the next visit.
    /// </summary>
    public void Dispose()
        => AppState.SetPageState(StateKey,
            new PageState(_leftId, _rightId, _mode, _result, _allRows, _severityByKind, _kindFilter, _aiText, _aiIsStub));

    /// <summary>Minimal per-difference row model for the results table.</summary>
    private sealed record DiffRow(
        string PairKey,
        string Location,
        DifferenceKind Kind,
        DiffSeverity Severity,
        string? LeftValue,
        string? RightValue);

    /// <summary>Page state kept across navigation.</summary>
    private sealed record PageState(
        long? LeftId,
        long? RightId,
        PairingMode Mode,
        ComparisonResult? Result,
        List<DiffRow> AllRows,
        Dictionary<DifferenceKind, DiffSeverity> SeverityByKind,
        DifferenceKind? KindFilter,
        string? AiText,
        bool AiIsStub);

    /// <summary>
    /// Runs the comparison through JobRunner, then replaces the result, clears the AI text and kind
    /// filter, rebuilds the rows and severities, and reapplies the filter. Any exception raised
    /// while awaiting the job, or in the steps after it, is shown as an error snackbar, and the
    /// previous result stays in place.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            var result = await Jobs.RunAsync("Compare workspaces", async ct =>
            {
                // The comparison service returns a tuple; only the ComparisonResult is used here.
                var (comparison, _) = await Comparer.CompareWorkspacesAsync(
                    _leftId!.Value, _rightId!.Value, _mode, ct);
                return comparison;
            });
            // A null from the job runner leaves the previously shown result, rows and filter
            // unchanged.
            if (result is null)
                return;

            _result = result;
            _aiText = null;
            // The old filter is dropped because the kind it named may not occur in the new result.
            _kindFilter = null;

            // Flattens the result so each difference becomes one row tagged with its pair key. For
            // example, two pairs with 3 and 2 differences give 5 rows, with the first pair's rows
            // first.
            _allRows = [.. result.Diffs.SelectMany(d => d.Differences
                .Select(f => new DiffRow(d.PairKey, f.Location, f.Kind, f.Severity, f.LeftValue, f.RightValue)))];
            // Each kind's severity is the highest value, by the enum's ordering, found among the
            // rows of that kind.
            _severityByKind = _allRows.GroupBy(r => r.Kind)
                .ToDictionary(g => g.Key, g => g.Max(r => r.Severity));

            ApplyFilter();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private void OnKindFilterChanged(DifferenceKind? kind)
    {
        _kindFilter = kind;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // With no kind selected, every row passes the filter.
        IEnumerable<DiffRow> filtered = _kindFilter is { } k
            ? _allRows.Where(r => r.Kind == k)
            : _allRows;

        // Takes one row more than the cap so truncation can be detected without counting the whole
        // sequence. With 2,500 matches, 2,001 rows are taken, the flag is set and the extra row is
        // removed, leaving 2,000. With exactly 2,000 matches, 2,000 rows are taken and the flag
        // stays false.
        _filteredRows = [.. filtered.Take(MaxRows + 1)];
        _filteredTruncated = _filteredRows.Count > MaxRows;
        if (_filteredTruncated)
            _filteredRows.RemoveAt(MaxRows);

        // Rebuild pair bands from scratch.
        _pairBand.Clear();
        // Bands follow the first appearance of each key in the filtered order. For keys A, A, B,
        // C, C the map gets A→0 (count 0), B→1 (count 1) and C→0 (count 2). A key that shows up
        // again later keeps the band it was first given.
        foreach (var r in _filteredRows)
            if (!_pairBand.ContainsKey(r.PairKey))
                _pairBand[r.PairKey] = _pairBand.Count % 2;
    }

    /// <summary>
    /// The row index argument is ignored. Keys missing from _pairBand read as 0, so those rows get
    /// no background.
    /// </summary>
    private string RowStyle(DiffRow row, int _)
        => _pairBand.GetValueOrDefault(row.PairKey) == 1
            ? "background-color: var(--mud-palette-background-gray);"
            : string.Empty;

    /// <summary>
    /// Asks the AI service about the current result and stores its text and stub flag. Nothing is
    /// sent when no comparison has been run yet.
    /// </summary>
    private async Task ExplainAsync()
    {
        if (_result is null)
            return;
        var ai = await Ai.ExplainComparisonSignificanceAsync(_result);
        _aiText = ai.Text;
        _aiIsStub = ai.IsStub;
    }

    /// <summary>
    /// Only Critical and Warning get their own colours; every other severity, including the default
    /// value, is shown as Success.
    /// </summary>
    private static Color SeverityColor(DiffSeverity severity) => severity switch
    {
        DiffSeverity.Critical => Color.Error,
        DiffSeverity.Warning => Color.Warning,
        _ => Color.Success,
    };
}
