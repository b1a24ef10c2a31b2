/*
 * Shows per-workspace HL7 statistics on a page gated behind the Analytics paid feature: a
 * message-type distribution table and a field statistics table filtered by message type and
 * segment. OnInitializedAsync calls LoadAsync, which fills the snapshot, distribution and type
 * lists from the repositories. LoadAsync then calls RebuildSegments and RebuildTypeSnapshots to
 * derive the filtered, sorted rows that the render methods read. Changing a select resets the
 * expanded row and reruns the rebuild methods. The recompute button runs the import service's
 * recompute through the job runner and reloads on success.
 */
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Analytics;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Licensing;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// The render tree is built by hand, so each sequence number is a fixed call-site id that Blazor's
/// diff relies on. Numbers repeat freely inside separate RenderFragment lambdas and loop bodies.
/// </summary>
[Route("/analytics")]
public class Analytics : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Inject] private JobRunner Jobs { get; set; } = null!;

    [Inject] private ImportService Importer { get; set; } = null!;

    [Inject] private MessageRepository MessageRepo { get; set; } = null!;

    [Inject] private StatsRepository StatsRepo { get; set; } = null!;

    [Inject] private AppState AppState { get; set; } = null!;

    /// <summary>
    /// Null means not yet loaded, which shows a spinner; an empty list means loaded with no
    /// statistics, which shows an info alert.
    /// </summary>
    private List<FieldStatSnapshot>? _snapshots;
    /// <summary>
    /// Pairs of message type and message count, sorted by count descending in LoadAsync.
    /// </summary>
    private List<(string Type, long Count)> _distribution = [];
    /// <summary>
    /// Sum of all counts, used as the denominator for each type's share.
    /// </summary>
    private long _distributionTotal;

    /// <summary>
    /// Distinct message types found in the snapshots, with the empty type first; the empty type is
    /// labelled "(all types)".
    /// </summary>
    private List<string> _types = [];
    /// <summary>
    /// Starts empty, so the first view lists snapshots whose MessageType is the empty string.
    /// </summary>
    private string _selectedType = "";

    /// <summary>
    /// Always begins with the empty entry, which stands for all segments.
    /// </summary>
    private List<string> _segments = [];
    private string _selectedSegment = "";
    /// <summary>
    /// Rows currently shown: snapshots of the selected type, optionally one segment, in positional
    /// order.
    /// </summary>
    private List<FieldStatSnapshot> _typeSnapshots = [];
    /// <summary>
    /// Field path of the single expanded row, or null when none is open.
    /// </summary>
    private string? _expandedFieldPath;

    /// <summary>
    /// Places the content under PaidFeatureGate, so RenderContent is only handed to the gate as a
    /// fragment and not invoked here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Analytics")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Analytics");
        builder.AddComponentParameter(4, "Help", HelpTopics.Analytics);
        builder.AddComponentParameter(5, "Feature", (PaidFeature?)PaidFeature.Analytics);
        builder.AddComponentParameter(6, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();

        builder.OpenComponent<PaidFeatureGate>(7);
        builder.AddComponentParameter(8, "Feature", PaidFeature.Analytics);
        builder.AddComponentParameter(9, "FeatureName", "Analytics");
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // No recompute button without a workspace, since RecomputeAsync needs a workspace id.
        if (AppState.CurrentWorkspace is null)
        {
            return;
        }

        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Size", MudBlazor.Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.Refresh);
        // Disabled while the job runner reports any job running, which also covers a recompute
        // already in progress.
        builder.AddComponentParameter(4, "Disabled", Jobs.IsRunning);
        // Creating the callback with this as receiver makes Blazor re-render the page after the
        // handler finishes.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecomputeAsync));
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Recompute statistics")));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // Checks the workspace first, because LoadAsync returns early without one and leaves
        // _snapshots null, which would otherwise show a spinner forever.
        var ws = AppState.CurrentWorkspace;
        if (ws is null)
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Info);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(0, "Select a workspace first (Workspaces page).")));
            builder.CloseComponent();
            return;
        }

        if (_snapshots is null)
        {
            builder.OpenComponent<MudProgressCircular>(3);
            builder.AddComponentParameter(4, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (_snapshots.Count == 0)
        {
            builder.OpenComponent<MudAlert>(5);
            builder.AddComponentParameter(6, "Severity", Severity.Info);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddMarkupContent(0, "No statistics for ");
                alert.OpenElement(1, "b");
                // The workspace name goes in through AddContent, so it is rendered as text; only
                // the fixed strings around it are markup.
                alert.AddContent(2, ws.Name);
                alert.CloseElement();
                alert.AddMarkupContent(3, " yet. Statistics are computed during import — import messages into this workspace (Workspaces page) to populate them.");
            }));
            builder.CloseComponent();
            return;
        }

        // Both sections read fields prepared by LoadAsync and the rebuild methods; neither queries
        // anything itself.
        RenderDistribution(builder);
        RenderFieldStats(builder);
    }

    private void RenderDistribution(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(0);
            paper.AddComponentParameter(1, "Typo", Typo.h6);
            paper.AddComponentParameter(2, "Class", "mb-2");
            paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Message type distribution")));
            paper.CloseComponent();

            paper.OpenComponent<MudSimpleTable>(4);
            paper.AddComponentParameter(5, "Dense", true);
            paper.AddComponentParameter(6, "Hover", true);
            paper.AddComponentParameter(7, "ChildContent", (RenderFragment)(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th style=\"width:180px;\">Type</th><th style=\"width:120px;\">Count</th><th style=\"width:90px;\">%</th><th></th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var (type, count) in _distribution)
                {
                    // Example: counts 30 and 10 give a total of 40, so the first row's share is
                    // 0.75. The zero check keeps an empty total from dividing by zero.
                    var share = _distributionTotal > 0 ? (double)count / _distributionTotal : 0d;

                    table.OpenElement(2, "tr");

                    table.OpenElement(3, "td");
                    table.AddAttribute(4, "style", "font-family:monospace;");
                    table.AddContent(5, type);
                    table.CloseElement();

                    table.OpenElement(6, "td");
                    table.AddContent(7, count.ToString("N0"));
                    table.CloseElement();

                    table.OpenElement(8, "td");
                    // The P1 format multiplies by 100, so 0.75 shows as "75.0%".
                    table.AddContent(9, share.ToString("P1"));
                    table.CloseElement();

                    table.OpenElement(10, "td");
                    table.OpenComponent<MudProgressLinear>(11);
                    table.AddComponentParameter(12, "Color", MudBlazor.Color.Primary);
                    // The progress bar takes a percentage, so the 0–1 share is scaled to 0–100.
                    table.AddComponentParameter(13, "Value", share * 100d);
                    table.AddComponentParameter(14, "Style", "height:8px;");
                    table.CloseComponent();
                    table.CloseElement();

                    table.CloseElement();
                }
                table.CloseElement();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderFieldStats(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "pa-4");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(0);
            paper.AddComponentParameter(1, "Typo", Typo.h6);
            paper.AddComponentParameter(2, "Class", "mb-2");
            paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Field statistics")));
            paper.CloseComponent();

            paper.OpenElement(4, "div");
            paper.AddAttribute(5, "class", "d-flex gap-3 align-center flex-wrap mb-3");

            paper.OpenComponent<MudSelect<string>>(6);
            paper.AddComponentParameter(7, "Value", _selectedType);
            // The selects are bound by Value plus ValueChanged rather than two-way binding, so
            // every change goes through OnTypeChanged and its rebuild steps.
            paper.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTypeChanged));
            paper.AddComponentParameter(9, "Label", "Message type");
            paper.AddComponentParameter(10, "Style", "max-width:320px;");
            paper.AddComponentParameter(11, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var type in _types)
                {
                    items.OpenComponent<MudSelectItem<string>>(0);
                    items.AddComponentParameter(1, "Value", type);
                    items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
                        item.AddContent(0, type.Length == 0 ? "(all types)" : type)));
                    items.CloseComponent();
                }
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudSelect<string>>(12);
            paper.AddComponentParameter(13, "Value", _selectedSegment);
            paper.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSegmentChanged));
            paper.AddComponentParameter(15, "Label", "Segment");
            paper.AddComponentParameter(16, "Style", "max-width:220px;");
            paper.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var segment in _segments)
                {
                    items.OpenComponent<MudSelectItem<string>>(0);
                    items.AddComponentParameter(1, "Value", segment);
                    items.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
                        item.AddContent(0, segment.Length == 0 ? "(all segments)" : segment + " — " + SegmentDisplayName(segment))));
                    items.CloseComponent();
                }
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(18);
            paper.AddComponentParameter(19, "Typo", Typo.body2);
            paper.AddComponentParameter(20, "Style", "color:var(--mud-palette-text-secondary);");
            paper.AddComponentParameter(21, "ChildContent", (RenderFragment)(text =>
            {
                // Shows the count of rows after both filters, e.g. "1 field" or "12 fields".
                text.AddContent(0, _typeSnapshots.Count.ToString("N0"));
                text.AddContent(1, " field");
                text.AddContent(2, _typeSnapshots.Count == 1 ? "" : "s");
            }));
            paper.CloseComponent();

            paper.CloseElement();

            paper.OpenComponent<MudSimpleTable>(22);
            paper.AddComponentParameter(23, "Dense", true);
            paper.AddComponentParameter(24, "Hover", true);
            paper.AddComponentParameter(25, "ChildContent", (RenderFragment)RenderFieldRows);
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes one row per filtered snapshot. A click on a row toggles its expansion, and the
    /// expanded detail row is emitted directly after the clicked row.
    /// </summary>
    private void RenderFieldRows(RenderTreeBuilder table)
    {
        table.AddMarkupContent(0, "<thead><tr><th style=\"width:130px;\">Field</th><th style=\"width:260px;\">Name</th><th style=\"width:110px;\">Total</th><th style=\"width:90px;\">Null %</th><th style=\"width:100px;\">Distinct</th><th>Top values</th></tr></thead>");
        table.OpenElement(1, "tbody");
        foreach (var snapshot in _typeSnapshots)
        {
            table.OpenElement(2, "tr");
            table.AddAttribute(3, "style", "cursor:pointer;");
            // The lambda captures this iteration's snapshot, so each row toggles its own field
            // path.
            table.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpand(snapshot.FieldPath)));

            table.OpenElement(5, "td");
            table.AddAttribute(6, "style", "font-family:monospace; white-space:nowrap;");
            table.OpenElement(7, "span");
            table.AddAttribute(8, "style", IndentFor(snapshot.FieldPath));
            // The path is indented by depth and shown with dashes in place of dots.
            table.AddContent(9, DisplayPath(snapshot.FieldPath));
            table.CloseElement();
            table.CloseElement();

            table.OpenElement(10, "td");
            table.AddContent(11, FieldDisplayName(snapshot.FieldPath));
            table.CloseElement();

            table.OpenElement(12, "td");
            table.AddContent(13, snapshot.TotalCount.ToString("N0"));
            table.CloseElement();

            table.OpenElement(14, "td");
            // Example: 25 nulls out of 200 total gives "12.5%"; a zero total shows a dash to avoid
            // dividing by zero.
            table.AddContent(15, snapshot.TotalCount > 0
                ? ((double)snapshot.NullCount / snapshot.TotalCount).ToString("P1")
                : "—");
            table.CloseElement();

            table.OpenElement(16, "td");
            table.AddContent(17, snapshot.DistinctCount.ToString("N0"));
            // A "+" after the distinct count marks snapshots whose Overflowed flag is set.
            table.AddContent(18, snapshot.Overflowed ? "+" : "");
            table.CloseElement();

            table.OpenElement(19, "td");
            table.AddAttribute(20, "style", "font-family:monospace; overflow:hidden; text-overflow:ellipsis; white-space:nowrap; max-width:420px;");
            // The inline column shows at most five values; the expanded row lists every entry in
            // TopValues.
            table.AddContent(21, TopValuesInline(snapshot));
            table.CloseElement();

            table.CloseElement();

            if (_expandedFieldPath == snapshot.FieldPath)
            {
                RenderExpandedRow(table, snapshot);
            }
        }
        table.CloseElement();
    }

    /// <summary>
    /// Value shares use the non-null count as the denominator, not the total. Example: total 200
    /// with 50 nulls gives a sample of 150, so a value seen 30 times shows 20.0%.
    /// </summary>
    private static void RenderExpandedRow(RenderTreeBuilder table, FieldStatSnapshot snapshot)
    {
        var sample = snapshot.TotalCount - snapshot.NullCount;

        table.OpenElement(0, "tr");
        table.OpenElement(1, "td");
        // Spans all six header columns so the detail fills the full table width.
        table.AddAttribute(2, "colspan", "6");
        table.AddAttribute(3, "style", "background:var(--mud-palette-background-gray);");
        table.OpenElement(4, "div");
        table.AddAttribute(5, "class", "pa-2");
        table.AddAttribute(6, "style", "max-height:320px; overflow-y:auto;");

        foreach (var value in snapshot.TopValues)
        {
            var share = sample > 0 ? (double)value.Count / sample : 0d;

            table.OpenElement(7, "div");
            table.AddAttribute(8, "class", "d-flex align-center gap-2 mb-1");

            table.OpenElement(9, "span");
            table.AddAttribute(10, "style", "font-family:monospace; width:280px; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
            table.AddContent(11, value.Value);
            table.CloseElement();

            table.OpenElement(12, "span");
            table.AddAttribute(13, "style", "width:100px; text-align:right;");
            table.AddContent(14, value.Count.ToString("N0"));
            table.CloseElement();

            table.OpenElement(15, "span");
            table.AddAttribute(16, "style", "width:70px; text-align:right;");
            table.AddContent(17, share.ToString("P1"));
            table.CloseElement();

            table.OpenComponent<MudProgressLinear>(18);
            table.AddComponentParameter(19, "Color", MudBlazor.Color.Primary);
            table.AddComponentParameter(20, "Value", share * 100d);
            table.AddComponentParameter(21, "Style", "height:6px; flex:1;");
            table.CloseComponent();

            table.CloseElement();
        }

        // The overflow note appears only for snapshots whose Overflowed flag is set.
        if (snapshot.Overflowed)
        {
            table.OpenComponent<MudText>(22);
            table.AddComponentParameter(23, "Typo", Typo.caption);
            table.AddComponentParameter(24, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(0, "Value tracking overflowed — only the most frequent values are shown.")));
            table.CloseComponent();
        }

        // Closes the inner div, the cell and the row, in reverse order of opening.
        table.CloseElement();
        table.CloseElement();
        table.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        var ws = AppState.CurrentWorkspace;
        if (ws is null)
        {
            return;
        }

        // Assigning this list ends the spinner state even if it is empty.
        _snapshots = await StatsRepo.GetAllAsync(ws.Id);

        var counts = await MessageRepo.GetTypeCountsAsync(ws.Id);
        // Ordered by count descending; OrderByDescending is stable, so equal counts keep the
        // repository's order.
        _distribution = counts.Select(kv => (kv.Key, kv.Value)).OrderByDescending(x => x.Value).ToList();
        _distributionTotal = _distribution.Sum(x => x.Count);

        // The empty type sorts first through the 0/1 key; the other types then follow in default
        // string order.
        _types = _snapshots.Select(s => s.MessageType).Distinct()
            .OrderBy(t => t.Length == 0 ? 0 : 1).ThenBy(t => t).ToList();

        // Segments are rebuilt first because that step may reset _selectedSegment, which the row
        // filter then reads.
        RebuildSegments();
        RebuildTypeSnapshots();
        // Requests a render once every derived list is consistent.
        StateHasChanged();
    }

    private async Task RecomputeAsync()
    {
        // The workspace is captured before the await, so the job and the reload both use the same
        // workspace id.
        var ws = AppState.CurrentWorkspace;
        if (ws is null)
        {
            return;
        }

        // The job body returns "ok", so only a non-null result from RunAsync is treated as
        // success.
        var ok = await Jobs.RunAsync("Recompute statistics", async ct =>
        {
            await Importer.RecomputeStatsAsync(ws.Id, ct);
            return "ok";
        });

        if (ok is not null)
        {
            Snackbar.Add("Statistics recomputed from all messages in the workspace.", Severity.Success);
            // Reloads every list from the repositories; the current type and segment stay selected
            // if they still exist.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Clears the expanded row, since its path may not exist under the new type. It rebuilds
    /// segments before rows so a stale segment is reset first.
    /// </summary>
    private void OnTypeChanged(string type)
    {
        _selectedType = type;
        _expandedFieldPath = null;
        RebuildSegments();
        RebuildTypeSnapshots();
    }

    /// <summary>
    /// Only the row list depends on the segment, so the segment list is left as it is.
    /// </summary>
    private void OnSegmentChanged(string segment)
    {
        _selectedSegment = segment;
        _expandedFieldPath = null;
        RebuildTypeSnapshots();
    }

    /// <summary>
    /// Collects the distinct non-empty segment ids among the selected type's snapshots and orders
    /// them with SegmentOrder.Sort after the "" entry. It resets the selection to all segments when
    /// the old choice is gone, e.g. when a segment was picked and the new type has no fields in it.
    /// </summary>
    private void RebuildSegments()
    {
        var segments = (_snapshots ?? [])
            .Where(s => s.MessageType == _selectedType)
            .Select(s => SortKey(s.FieldPath).Segment)
            .Where(id => id.Length > 0)
            .Distinct();
        _segments = [""];
        _segments.AddRange(SegmentOrder.Sort(segments));
        if (!_segments.Contains(_selectedSegment))
        {
            _selectedSegment = "";
        }
    }

    private void RebuildTypeSnapshots()
    {
        // Fields, components and subcomponents are compared as integers, so PID-2 sorts before
        // PID-10. A bare field (component 0) sorts ahead of its components.
        _typeSnapshots = (_snapshots ?? [])
            .Where(s => s.MessageType == _selectedType)
            .Select(s => (Snapshot: s, Key: SortKey(s.FieldPath)))
            .Where(x => _selectedSegment.Length == 0 || x.Key.Segment == _selectedSegment)
            // Positional segment order, not alphabetical; the segment id
            // only breaks ties between segments of equal rank.
            .OrderBy(x => SegmentOrder.RankOf(x.Key.Segment))
            .ThenBy(x => x.Key.Segment, StringComparer.Ordinal)
            .ThenBy(x => x.Key.Field)
            .ThenBy(x => x.Key.Component)
            .ThenBy(x => x.Key.Subcomponent)
            .Select(x => x.Snapshot)
            .ToList();
    }

    /// <summary>Dictionary name for a segment id, or "unrecognised" when
    /// the dictionary does not know it.</summary>
    private static string SegmentDisplayName(string segmentId)
    {
        return Hl7Dictionary.Instance.GetSegment(segmentId)?.Name ?? "unrecognised";
    }

    /// <summary>
    /// Clicking the open row collapses it; clicking another row moves the expansion there, so at
    /// most one row is open at a time.
    /// </summary>
    private void ToggleExpand(string fieldPath) =>
        _expandedFieldPath = _expandedFieldPath == fieldPath ? null : fieldPath;

    /// <summary>
    /// Builds a comma-separated preview such as "A (60.0%), B (40.0%)" from the first five
    /// TopValues entries, in list order. Shares are taken against the non-null count.
    /// </summary>
    private static string TopValuesInline(FieldStatSnapshot snapshot)
    {
        var sample = snapshot.TotalCount - snapshot.NullCount;
        // A dash is shown when every value is null or no values were tracked, which also avoids
        // dividing by zero.
        if (sample <= 0 || snapshot.TopValues.Count == 0)
        {
            return "—";
        }

        return string.Join(", ", snapshot.TopValues.Take(5)
            .Select(v => $"{v.Value} ({(double)v.Count / sample:P1})"));
    }

    /// <summary>Dictionary name for a field path, followed by the component
    /// and subcomponent names where known; empty when the path has no
    /// segment or field.</summary>
    private static string FieldDisplayName(string fieldPath)
    {
        // The field name is used whenever the field is known. Component and subcomponent names are
        // appended only while each level up the chain is known.
        var key = SortKey(fieldPath);
        if (key.Segment.Length == 0 || key.Field == 0)
        {
            return "";
        }

        var dictionary = Hl7Dictionary.Instance;
        var name = dictionary.GetFieldName(key.Segment, key.Field);
        if (key.Component == 0)
        {
            return name;
        }

        var componentName = dictionary.GetComponentName(key.Segment, key.Field, key.Component);
        if (key.Subcomponent == 0)
        {
            // An unknown component name falls back to the bare field name.
            return componentName is null ? name : $"{name} / {componentName}";
        }

        var subcomponentName = dictionary.GetSubcomponentName(key.Segment, key.Field, key.Component, key.Subcomponent);
        // An unknown component drops the subcomponent name too, even when the subcomponent name is
        // known.
        return componentName is null
            ? name
            : subcomponentName is null
                ? $"{name} / {componentName}"
                : $"{name} / {componentName} / {subcomponentName}";
    }

    /// <summary>Hyphens restored: "PID-3.1" displays as "PID-3-1" (path
    /// keys use dots).</summary>
    private static string DisplayPath(string fieldPath) => fieldPath.Replace('.', '-');

    /// <summary>
    /// Depth is 0 for a field, 1 for a component and 2 for a subcomponent, at 28px per level.
    /// Example: "PID-3.1.2" gets a 56px left margin.
    /// </summary>
    private static string IndentFor(string fieldPath)
    {
        var (_, _, component, subcomponent) = SortKey(fieldPath);
        var depth = component == 0 ? 0 : subcomponent == 0 ? 1 : 2;
        return depth == 0 ? "" : $"display:inline-block; margin-left:{depth * 28}px;";
    }

    /// <summary>
    /// Splits a path into segment, field, component and subcomponent, e.g. "PID-3.1" gives ("PID",
    /// 3, 1, 0). A path with no dash, or one that starts with a dash, comes back whole as the
    /// segment with zeros. A non-numeric field gives the segment with zeros.
    /// </summary>
    private static (string Segment, int Field, int Component, int Subcomponent) SortKey(string fieldPath)
    {
        var dash = fieldPath.IndexOf('-');
        if (dash <= 0)
        {
            return (fieldPath, 0, 0, 0);
        }

        var segment = fieldPath[..dash];
        var parts = fieldPath[(dash + 1)..].Split('.');
        if (!int.TryParse(parts[0], out var field))
        {
            return (segment, 0, 0, 0);
        }

        // A component that fails to parse becomes 0, but the subcomponent is still parsed
        // independently.
        var component = parts.Length > 1 && int.TryParse(parts[1], out var c) ? c : 0;
        var subcomponent = parts.Length > 2 && int.TryParse(parts[2], out var s) ? s : 0;
        return (segment, field, component, subcomponent);
    }
}
