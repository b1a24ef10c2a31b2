/*
 * Renders the page for one past resubmission run, built directly with RenderTreeBuilder calls
 * instead of Razor markup. OnParametersSetAsync loads the run summary for RunId and builds the
 * breadcrumbs. BuildRenderTree puts everything below the header inside a PaidFeatureGate, whose
 * content shows a not-found warning, nothing while the run is still loading, or the summary
 * followed by a server-paged table. The table fetches each page through LoadPageAsync, filtered by
 * the _failuresOnly flag that the switch sets before reloading the table through its captured
 * reference. Each row's button goes to ViewMessageAsync, which tries the recorded sent bytes
 * first, then the workspace message, and otherwise explains in a snackbar.
 */
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.Core.Licensing;
using HL7Insight.Core.Parsing;
using HL7Insight.Data.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// The per-message record of a past resubmission run — what went out, and what each
/// receiver said about it. It reads the run's own rows rather than the workspace's
/// message table, so the numbers are what the run was when it finished and do not change
/// if the messages are edited or deleted afterwards.
/// </summary>
[Route("/resubmit/run/{RunId:long}")]
public class ResubmitRunLog : ComponentBase
{
    /// <summary>
    /// The framework fills injected properties before any lifecycle method runs, so the
    /// null-forgiving initialisers are never observed as null by the rendering or loading code.
    /// </summary>
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private MessageRepository MessageRepo { get; set; } = null!;
    [Inject] private ResubmitHistoryRepository History { get; set; } = null!;

    /// <summary>
    /// Bound from the route; the long constraint means a non-numeric segment does not match this
    /// page at all.
    /// </summary>
    [Parameter] public long RunId { get; set; }

    /// <summary>
    /// Null both before the first load finishes and when the run was not found; _notFound is what
    /// tells those two cases apart.
    /// </summary>
    private ResubmitRunSummary? _run;
    private bool _notFound;
    /// <summary>
    /// Read by LoadPageAsync for both the count and the page query, and by the empty-table text, so
    /// all three always agree on the filter.
    /// </summary>
    private bool _failuresOnly;
    /// <summary>
    /// Set by the reference capture on the table; it stays null until the table has rendered, which
    /// happens only once a run has loaded.
    /// </summary>
    private MudTable<ResubmitMessageLogRow>? _table;

    /// <summary>
    /// Empty until OnParametersSetAsync runs, so the first render shows an empty breadcrumb bar.
    /// </summary>
    private List<BreadcrumbItem> _crumbs = [];

    /// <summary>
    /// Sequence numbers must be fixed literals per call site so the renderer can diff frames
    /// between renders; gaps are fine, and the numbers here are kept distinct across the page's
    /// fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, "Resubmit — message log")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Resubmission message log");
        builder.AddComponentParameter(6, "Help", HelpTopics.Resubmit);
        // The header's Actions slot receives a fragment holding a single back button wired to
        // BackToResubmit.
        builder.AddAttribute(7, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(8);
            actions.AddComponentParameter(9, "StartIcon", Icons.Material.Filled.ArrowBack);
            actions.AddComponentParameter(10, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, BackToResubmit));
            actions.AddAttribute(11, "ChildContent", (RenderFragment)(button =>
                button.AddContent(12, "Back to Resubmit")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        // Breadcrumbs, summary and table are all handed to the gate as its child content through
        // BuildGatedContent.
        builder.OpenComponent<PaidFeatureGate>(14);
        builder.AddComponentParameter(15, "Feature", PaidFeature.Resubmit);
        builder.AddComponentParameter(16, "FeatureName", "Resubmit");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)BuildGatedContent);
        builder.CloseComponent();
    }

    private void BuildGatedContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBreadcrumbs>(18);
        builder.AddComponentParameter(19, "Items", _crumbs);
        builder.AddComponentParameter(20, "Class", "px-0 pb-2");
        builder.CloseComponent();

        // Returning here means the table is never created, so LoadPageAsync is never called for a
        // missing run.
        if (_notFound)
        {
            builder.OpenComponent<MudAlert>(21);
            builder.AddComponentParameter(22, "Severity", Severity.Warning);
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(24, "That run is no longer in history — it may have been deleted or trimmed.")));
            builder.CloseComponent();
            return;
        }

        // Reaching here with no run and _notFound false means the load has not completed yet, so
        // only the breadcrumbs are rendered.
        if (_run is not { } run) return;

        builder.OpenComponent<MudPaper>(25);
        builder.AddComponentParameter(26, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(27, "Elevation", 0);
        builder.AddComponentParameter(28, "Outlined", true);
        // The lambda captures the pattern-matched local, so the summary renders from the same
        // non-null value that was tested.
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(paper => BuildRunSummary(paper, run)));
        builder.CloseComponent();

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "d-flex justify-space-between align-center mb-2 gap-3 flex-wrap");
        builder.OpenComponent<MudText>(97);
        builder.AddComponentParameter(98, "Typo", Typo.body2);
        builder.AddComponentParameter(99, "Style", "color:var(--mud-palette-text-secondary);");
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(101, "One row per message, in send order. ");
            // AddMarkupContent inserts the string as raw HTML, which is how the bold "View sent"
            // appears; only a literal is passed here.
            text.AddMarkupContent(102,
                "<b>View sent</b> shows the exact bytes that went out and the encoding they went out in — " +
                "what was sent, not the source message as it is today.");
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudSwitch<bool>>(104);
        // Value and ValueChanged are wired separately instead of two-way binding, so every toggle
        // goes through OnFailuresOnlyChanged and reloads the table.
        builder.AddComponentParameter(105, "Value", _failuresOnly);
        builder.AddComponentParameter(106, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, OnFailuresOnlyChanged));
        builder.AddComponentParameter(107, "Color", Color.Error);
        builder.AddComponentParameter(108, "Label", "Failures only");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudTable<ResubmitMessageLogRow>>(109);
        // With ServerData the table holds no rows itself; it calls LoadPageAsync on first render,
        // on page or page-size changes, and on ReloadServerData.
        builder.AddComponentParameter(110, "ServerData",
            new Func<TableState, CancellationToken, Task<TableData<ResubmitMessageLogRow>>>(LoadPageAsync));
        builder.AddComponentParameter(111, "Dense", true);
        builder.AddComponentParameter(112, "Hover", true);
        builder.AddComponentParameter(113, "RowsPerPage", 50);
        builder.AddAttribute(114, "HeaderContent", (RenderFragment)BuildHeader);
        // RowTemplate is a RenderFragment<T>: for each item the table passes in, this returns a
        // fragment that calls BuildRow with that row.
        builder.AddAttribute(150, "RowTemplate",
            (RenderFragment<ResubmitMessageLogRow>)(row => cells => BuildRow(cells, row)));
        builder.AddAttribute(210, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudTablePager>(211);
            pager.AddComponentParameter(212, "PageSizeOptions", new[] { 25, 50, 100, 500 });
            pager.CloseComponent();
        }));
        builder.AddAttribute(213, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(214);
            empty.AddComponentParameter(215, "Typo", Typo.body2);
            empty.AddComponentParameter(216, "Class", "pa-4");
            empty.AddAttribute(217, "ChildContent", (RenderFragment)(text =>
                text.AddContent(218, _failuresOnly
                    ? "Every message in this run was delivered."
                    : "No messages were logged for this run.")));
            empty.CloseComponent();
        }));
        // Captures the table instance so OnFailuresOnlyChanged can ask it to refetch.
        builder.AddComponentReferenceCapture(219, value => _table = (MudTable<ResubmitMessageLogRow>)value);
        builder.CloseComponent();
    }

    private static void BuildRunSummary(RenderTreeBuilder builder, ResubmitRunSummary run)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "d-flex justify-space-between align-center flex-wrap gap-3");

        builder.OpenElement(32, "div");
        builder.OpenComponent<MudText>(33);
        builder.AddComponentParameter(34, "Typo", Typo.subtitle1);
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(text =>
            text.AddContent(36, run.StartedAt.ToLocalTime().ToString("f"))));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(38);
        builder.AddComponentParameter(39, "Typo", Typo.body2);
        builder.AddComponentParameter(40, "Style", "color:var(--mud-palette-text-secondary);");
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(text =>
        {
            text.OpenElement(42, "span");
            text.AddAttribute(43, "style", "font-family:monospace;");
            // Host and port are written as separate content items inside one monospace span, so
            // they read as "host:port".
            text.AddContent(44, run.Host);
            text.AddContent(45, ":");
            text.AddContent(46, run.Port);
            text.CloseElement();
            text.AddContent(47, " · ");
            text.AddContent(48, run.SourceDetail);
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "d-flex align-center gap-2 flex-wrap");
        builder.OpenComponent<MudChip<string>>(52);
        builder.AddComponentParameter(53, "Size", Size.Small);
        builder.AddComponentParameter(54, "Color", Color.Default);
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(chip =>
        {
            // "N0" adds group separators and no decimals, e.g. 12345 shows as "12,345" under an
            // en-US culture.
            chip.AddContent(56, run.Sent.ToString("N0"));
            chip.AddContent(57, " sent");
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudChip<string>>(59);
        builder.AddComponentParameter(60, "Size", Size.Small);
        builder.AddComponentParameter(61, "Color", Color.Success);
        builder.AddAttribute(62, "ChildContent", (RenderFragment)(chip =>
        {
            chip.AddContent(63, run.Acked.ToString("N0"));
            chip.AddContent(64, " acked");
        }));
        builder.CloseComponent();
        // Sent and acked chips always appear; the nacked and failed chips are added only when
        // their counts are above zero.
        if (run.Nacked > 0)
        {
            builder.OpenComponent<MudChip<string>>(65);
            builder.AddComponentParameter(66, "Size", Size.Small);
            builder.AddComponentParameter(67, "Color", Color.Warning);
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(69, run.Nacked.ToString("N0"));
                chip.AddContent(70, " nacked");
            }));
            builder.CloseComponent();
        }
        if (run.Failed > 0)
        {
            builder.OpenComponent<MudChip<string>>(71);
            builder.AddComponentParameter(72, "Size", Size.Small);
            builder.AddComponentParameter(73, "Color", Color.Error);
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(75, run.Failed.ToString("N0"));
                chip.AddContent(76, " failed");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Interrupted is checked first, so an interrupted run never shows its stop reason; the two
        // alerts are mutually exclusive.
        if (run.Interrupted)
        {
            builder.OpenComponent<MudAlert>(77);
            builder.AddComponentParameter(78, "Severity", Severity.Error);
            builder.AddComponentParameter(79, "Dense", true);
            builder.AddComponentParameter(80, "Class", "mt-3");
            builder.AddAttribute(81, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(82,
                    "This run never recorded a result, so the application stopped before it finished — a crash, " +
                    "a kill, or a power loss. The counters above are what the run had written at that point. " +
                    "The list below is the authority on what actually went out: everything in it was sent and " +
                    "answered, and everything after the last row was not sent at all.")));
            builder.CloseComponent();
        }
        else if (run.StopReason is { } reason)
        {
            // Reached only for a run that finished and recorded a non-null stop reason, which is
            // shown verbatim as a warning.
            builder.OpenComponent<MudAlert>(83);
            builder.AddComponentParameter(84, "Severity", Severity.Warning);
            builder.AddComponentParameter(85, "Dense", true);
            builder.AddComponentParameter(86, "Class", "mt-3");
            builder.AddAttribute(87, "ChildContent", (RenderFragment)(alert => alert.AddContent(88, reason)));
            builder.CloseComponent();
        }

        // Checked independently of the two alerts above, so it can appear alongside either of
        // them.
        if (!run.MessageLogEnabled)
        {
            builder.OpenComponent<MudAlert>(89);
            builder.AddComponentParameter(90, "Severity", Severity.Info);
            builder.AddComponentParameter(91, "Dense", true);
            builder.AddComponentParameter(92, "Class", "mt-3");
            builder.AddAttribute(93, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(94,
                    "Per-message logging was off for this run, so only its summary and failed messages were kept. " +
                    "There is no record of the individual messages, the bytes sent, or the encoding used.")));
            builder.CloseComponent();
        }
    }

    private static void BuildHeader(RenderTreeBuilder builder)
    {
        // The header order must match the cell order in BuildRow; the last header is left blank
        // and sized for the per-row button column.
        builder.OpenComponent<MudTh>(115);
        builder.AddComponentParameter(116, "Style", "width:48px;");
        builder.AddAttribute(117, "ChildContent", (RenderFragment)(th => th.AddContent(118, "Sent")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(120);
        builder.AddAttribute(121, "ChildContent", (RenderFragment)(th => th.AddContent(122, "#")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(124);
        builder.AddAttribute(125, "ChildContent", (RenderFragment)(th => th.AddContent(126, "Origin")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(128);
        builder.AddAttribute(129, "ChildContent", (RenderFragment)(th => th.AddContent(130, "Type")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(132);
        builder.AddAttribute(133, "ChildContent", (RenderFragment)(th => th.AddContent(134, "Control Id")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(136);
        builder.AddAttribute(137, "ChildContent", (RenderFragment)(th => th.AddContent(138, "Attempts")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(140);
        builder.AddAttribute(141, "ChildContent", (RenderFragment)(th => th.AddContent(142, "Sent as")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(144);
        builder.AddAttribute(145, "ChildContent", (RenderFragment)(th => th.AddContent(146, "Result")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(148);
        builder.AddComponentParameter(149, "Style", "width:130px;");
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits nine cells in the same order as BuildHeader; DataLabel names each cell when MudTable
    /// stacks the cells on narrow screens.
    /// </summary>
    private void BuildRow(RenderTreeBuilder builder, ResubmitMessageLogRow row)
    {
        builder.OpenComponent<MudTd>(151);
        builder.AddComponentParameter(152, "DataLabel", "Sent");
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudIcon>(154);
            td.AddComponentParameter(155, "Size", Size.Small);
            // Delivered alone decides both the icon and its colour: a green check for delivered, a
            // red cross otherwise.
            td.AddComponentParameter(156, "Icon",
                row.Delivered ? Icons.Material.Filled.CheckCircle : Icons.Material.Filled.Cancel);
            td.AddComponentParameter(157, "Color", row.Delivered ? Color.Success : Color.Error);
            td.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(159);
        builder.AddComponentParameter(160, "DataLabel", "#");
        builder.AddAttribute(161, "ChildContent", (RenderFragment)(td =>
            td.AddContent(162, row.Sequence.ToString("N0"))));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(164);
        builder.AddComponentParameter(165, "DataLabel", "Origin");
        builder.AddAttribute(166, "ChildContent", (RenderFragment)(td => td.AddContent(167, row.Origin)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(169);
        builder.AddComponentParameter(170, "DataLabel", "Type");
        builder.AddAttribute(171, "ChildContent", (RenderFragment)(td => td.AddContent(172, row.MessageType)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(174);
        builder.AddComponentParameter(175, "DataLabel", "Control Id");
        builder.AddComponentParameter(176, "Style", "font-family:monospace;");
        builder.AddAttribute(177, "ChildContent", (RenderFragment)(td => td.AddContent(178, row.ControlId)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(180);
        builder.AddComponentParameter(181, "DataLabel", "Attempts");
        builder.AddAttribute(182, "ChildContent", (RenderFragment)(td => td.AddContent(183, row.Attempts)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(185);
        builder.AddComponentParameter(186, "DataLabel", "Sent as");
        builder.AddAttribute(187, "ChildContent", (RenderFragment)(td =>
            td.AddContent(188, row.Encoding is { } encoding ? Hl7CharacterSets.DisplayName(encoding) : "—")));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(190);
        builder.AddComponentParameter(191, "DataLabel", "Result");
        builder.AddAttribute(192, "ChildContent", (RenderFragment)(td =>
        {
            // Delivered rows show the ack code as muted plain text and stop here; everything below
            // is only for rows that were not delivered.
            if (row.Delivered)
            {
                td.OpenElement(193, "span");
                td.AddAttribute(194, "style", "color:var(--mud-palette-text-secondary);");
                td.AddContent(195, row.AckCode);
                td.CloseElement();
                return;
            }
            td.OpenComponent<MudChip<string>>(196);
            td.AddComponentParameter(197, "Size", Size.Small);
            td.AddComponentParameter(198, "Color", Color.Error);
            td.AddAttribute(199, "ChildContent", (RenderFragment)(chip =>
                chip.AddContent(200, string.IsNullOrEmpty(row.AckCode) ? row.Outcome.ToString() : row.AckCode)));
            td.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(202);
        builder.AddAttribute(203, "ChildContent", (RenderFragment)(td =>
        {
            td.OpenComponent<MudButton>(204);
            td.AddComponentParameter(205, "Size", Size.Small);
            td.AddComponentParameter(206, "Variant", Variant.Text);
            // The lambda captures this row, so each button opens its own message rather than
            // whichever row rendered last.
            td.AddComponentParameter(207, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewMessageAsync(row)));
            td.AddAttribute(208, "ChildContent", (RenderFragment)(button =>
                button.AddContent(209, row.HasSentBytes ? "View sent" : "View source")));
            td.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter set, so navigating to a different RunId on this same page reloads
    /// the summary and breadcrumbs.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _run = await History.GetRunAsync(RunId);
        _notFound = _run is null;
        // The second crumb has no link and is disabled, marking the current page; "g" gives a
        // short date and time once the run is known.
        _crumbs =
        [
            new BreadcrumbItem("Resubmit", "/resubmit"),
            new BreadcrumbItem(_run is null ? "Run" : $"Run of {_run.StartedAt.ToLocalTime():g}",
                               null, true),
        ];
    }

    /// <summary>
    /// Navigates to the main resubmit page; no state from this page is carried across.
    /// </summary>
    private void BackToResubmit() => Nav.NavigateTo("/resubmit");

    private async Task OnFailuresOnlyChanged(bool value)
    {
        _failuresOnly = value;
        // The null check covers a toggle arriving before the table reference has been captured;
        // otherwise the reload calls LoadPageAsync with the new flag.
        if (_table is not null) await _table.ReloadServerData();
    }

    private async Task<TableData<ResubmitMessageLogRow>> LoadPageAsync(
        TableState state, CancellationToken ct)
    {
        // The count and the page come from two separate queries, both given the same run and
        // filter so the pager total matches the rows.
        var total = await History.CountMessageLogAsync(RunId, _failuresOnly, ct);
        // TableState.Page is zero-based, so the offset is Page times PageSize, e.g. the third page
        // at 50 rows skips 100 and takes 50.
        var page = await History.GetMessageLogPageAsync(
            RunId, state.Page * state.PageSize, state.PageSize, _failuresOnly, ct);
        // The total is capped at int.MaxValue before the cast, so a count too large for an int
        // cannot wrap to a negative number.
        return new TableData<ResubmitMessageLogRow>
        {
            Items = page,
            TotalItems = (int)Math.Min(total, int.MaxValue),
        };
    }

    /// <summary>
    /// Opens the row's bytes.
    /// 
    /// A row that went out has its own copy of what left the machine, captured at send
    /// time, and THAT is what this shows — because the message in the workspace may have
    /// been edited or deleted since, and showing that instead would make this a record of
    /// the message's history rather than of the run. A row the run never sent has no copy,
    /// so those open from the workspace the run was drawn from, where they still live; if
    /// it has moved on, that is said rather than guessed at.
    /// 
    /// A row without a copy that came from a folder or a database has nothing to open
    /// here; the user is told where it came from instead.
    /// </summary>
    private async Task ViewMessageAsync(ResubmitMessageLogRow row)
    {
        // The problem details are fetched only for undelivered rows and passed to whichever dialog
        // ends up opening, so delivered rows carry null.
        var problem = row.Delivered
            ? null
            : await History.GetProblemAsync(RunId, row.Sequence);

        // Even when the row says bytes were kept, a null result from GetSentAsync falls through to
        // the source-message path below.
        if (row.HasSentBytes)
        {
            var (bytes, encoding) = await History.GetSentAsync(RunId, row.Sequence);
            if (bytes is not null)
            {
                // What was sent — not the source message as it is today, which may have
                // been edited since.
                await SentMessageDialog.ShowAsync(
                    Dialogs, row.Sequence, row.ControlId, bytes, encoding, problem);
                return;
            }
        }

        // A null SourceMessageId means the row did not come from the workspace message table, so
        // there is nothing to look up and the user is pointed at the origin.
        if (row.SourceMessageId is not long id)
        {
            Snackbar.Add(
                $"No bytes were recorded for this message — it never reached the connection, or the run " +
                $"predates recording them — and it came from a folder or database. Open it from '{row.Origin}'.",
                Severity.Info);
            return;
        }

        // The id is looked up in the current workspace; a null result means the message was
        // removed after the run.
        var message = await MessageRepo.GetAsync(id);
        if (message is null)
        {
            Snackbar.Add(
                "That message is no longer in the workspace it was sent from.",
                Severity.Warning);
            return;
        }

        // The stored raw text goes through Hl7Serializer.ToDisplayText before the dialog shows it,
        // along with the row's sequence, control id and any problem details.
        await ResubmitMessageDialog.ShowAsync(
            Dialogs, row.Sequence, row.ControlId, Hl7Serializer.ToDisplayText(message.RawText), problem);
    }
}
