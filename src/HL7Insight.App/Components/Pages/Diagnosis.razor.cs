/*
 * Builds the diagnosis page with hand-written RenderTreeBuilder calls instead of Razor markup.
 * BuildRenderTree wraps the body in PaidFeatureGate, and RenderGatedContent then renders the input
 * panel and, once an outcome exists, the result panel. Clicking Analyze sends the pasted text and
 * the current workspace id to DiagnosisService through JobRunner. A non-null result is stored in
 * _outcome, and the click's EventCallback re-renders the page to show it. The pasted text is saved
 * in the shared AppState when the page is disposed and restored on initialisation; the outcome is
 * not saved.
 */
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Diagnosis;
using HL7Insight.Core.Licensing;
using HL7Insight.Data.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// "Diagnosis": paste one message, all fields are checked against workspace statistics,
/// deviations are reported together with an explanation.
/// </summary>
[Route("/diagnosis")]
public class Diagnosis : ComponentBase, IDisposable
{
    private const string AnalyzeIcon = Icons.Material.Filled.Troubleshoot;
    private const string WarningIcon = Icons.Material.Filled.WarningAmber;
    /// <summary>
    /// Inline style shared by the text field, the chip and most table cells, so pasted segments and
    /// field paths line up as in raw message text.
    /// </summary>
    private const string Monospace = "font-family:monospace;";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private JobRunner Jobs { get; set; } = default!;
    [Inject] private DiagnosisService Diagnoser { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;

    /// <summary>
    /// Bound two-way to the text field. It also decides whether Analyze is enabled and is the text
    /// sent for analysis.
    /// </summary>
    private string? _rawMessage;
    /// <summary>
    /// Holds the last result returned by a run. It stays null until the first run, so no result
    /// panel renders before then. It lives only as long as this component instance.
    /// </summary>
    private DiagnosisOutcome? _outcome;

    // Persistence lives in the shared AppState service: the user can navigate
    // away and return with the input message intact.
    private const string StateKey = "diagnosis";

    /// <summary>
    /// Sequence numbers must stay fixed for each source position so Blazor's diff can match frames
    /// between renders. They are literal constants throughout, and each lambda fragment has its own
    /// numbering scope.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Diagnosis")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Message Diagnosis");
        builder.AddComponentParameter(5, "Help", HelpTopics.Diagnosis);
        builder.CloseComponent();

        // The feature gate receives the whole working body as its child content. Every other part
        // of the page is reached only through RenderGatedContent.
        builder.OpenComponent<PaidFeatureGate>(6);
        builder.AddComponentParameter(7, "Feature", PaidFeature.Diagnosis);
        builder.AddComponentParameter(8, "FeatureName", "Diagnosis");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderGatedContent);
        builder.CloseComponent();
    }

    private void RenderGatedContent(RenderTreeBuilder b)
    {
        // The workspace is read again on every render. If none is selected, only the info alert
        // appears and neither the input nor an earlier outcome is shown.
        var ws = AppState.CurrentWorkspace;
        if (ws is null)
        {
            b.OpenComponent<MudAlert>(10);
            b.AddComponentParameter(11, "Severity", Severity.Info);
            b.AddAttribute(12, "ChildContent", (RenderFragment)(c => c.AddContent(13, "Select a workspace first (Workspaces page).")));
            b.CloseComponent();
            return;
        }

        b.OpenComponent<MudPaper>(14);
        b.AddComponentParameter(15, "Class", "pa-4 mb-3");
        b.AddAttribute(16, "ChildContent", (RenderFragment)(c => RenderInput(c, ws)));
        b.CloseComponent();

        // Copying the field into a local means the result lambdas render the outcome seen at this
        // point of the render, not whatever the field holds when the fragment runs.
        var outcome = _outcome;
        if (outcome is not null)
        {
            b.OpenComponent<MudPaper>(17);
            b.AddComponentParameter(18, "Class", "pa-4");
            b.AddAttribute(19, "ChildContent", (RenderFragment)(c => RenderOutcome(c, outcome)));
            b.CloseComponent();
        }
    }

    private void RenderInput(RenderTreeBuilder b, Workspace ws)
    {
        b.OpenComponent<MudText>(20);
        b.AddComponentParameter(21, "Typo", Typo.body2);
        b.AddComponentParameter(22, "Class", "mb-2");
        b.AddAttribute(23, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(24, "Paste an HL7 message to check it against the statistical profile of ");
            t.OpenElement(25, "b");
            t.AddContent(26, ws.Name);
            t.CloseElement();
            t.AddContent(27, ": fields carrying rare values where the workspace's traffic is highly consistent are flagged.");
        }));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(28);
        // Immediate pushes every keystroke through ValueChanged, so the Analyze button's enabled
        // state follows the text as the user types rather than only on blur.
        b.AddComponentParameter(29, "Immediate", true);
        b.AddComponentParameter(30, "Label", "HL7 message");
        b.AddComponentParameter(31, "Lines", 10);
        b.AddComponentParameter(32, "Variant", Variant.Outlined);
        b.AddComponentParameter(33, "Style", Monospace);
        b.AddComponentParameter(34, "Placeholder", "MSH|^~\\&|...");
        b.AddComponentParameter(35, "Value", _rawMessage);
        b.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _rawMessage = value));
        b.CloseComponent();

        b.OpenComponent<MudButton>(37);
        b.AddComponentParameter(38, "Variant", Variant.Filled);
        b.AddComponentParameter(39, "Color", Color.Primary);
        b.AddComponentParameter(40, "Class", "mt-2");
        b.AddComponentParameter(41, "StartIcon", AnalyzeIcon);
        // Re-evaluated on each render. The button is off while any job runs or while the box is
        // empty or whitespace. AnalyzeAsync relies on this when it passes the message without a
        // null check.
        b.AddComponentParameter(42, "Disabled", Jobs.IsRunning || string.IsNullOrWhiteSpace(_rawMessage));
        // Creating the callback with this as receiver makes Blazor re-render the page after
        // AnalyzeAsync completes, which is how a new outcome appears.
        b.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AnalyzeAsync));
        b.AddAttribute(44, "ChildContent", (RenderFragment)(t => t.AddContent(45, "Analyze")));
        b.CloseComponent();
    }

    private void RenderOutcome(RenderTreeBuilder b, DiagnosisOutcome outcome)
    {
        // Header row: the message type chip beside a count line. For example, 3 findings reads "3
        // deviating field(s)", and N0 groups thousands, so 1234 shows as 1,234.
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "d-flex gap-2 align-center mb-3");
        b.OpenComponent<MudChip<string>>(52);
        b.AddComponentParameter(53, "Color", Color.Primary);
        b.AddComponentParameter(54, "Style", Monospace);
        b.AddAttribute(55, "ChildContent", (RenderFragment)(t => t.AddContent(56, outcome.MessageType)));
        b.CloseComponent();
        b.OpenComponent<MudText>(57);
        b.AddComponentParameter(58, "Typo", Typo.subtitle1);
        b.AddAttribute(59, "ChildContent", (RenderFragment)(t => t.AddContent(60,
            outcome.Findings.Count == 0 ? "No statistical deviations found." : $"{outcome.Findings.Count:N0} deviating field(s)")));
        b.CloseComponent();
        b.CloseElement();

        // The checks run in order and at most one alert shows. Missing statistics wins over a
        // too-small sample, and the green "nothing flagged" alert appears only when statistics
        // exist, the sample was large enough and there are no findings.
        if (!outcome.HadStats)
        {
            b.OpenComponent<MudAlert>(61);
            b.AddComponentParameter(62, "Severity", Severity.Warning);
            b.AddComponentParameter(63, "Class", "mb-3");
            b.AddAttribute(64, "ChildContent", (RenderFragment)(t => t.AddContent(65,
                "No statistics for this workspace — import messages first (statistics are computed at import).")));
            b.CloseComponent();
        }
        else if (outcome.SampleTooSmall)
        {
            b.OpenComponent<MudAlert>(66);
            b.AddComponentParameter(67, "Severity", Severity.Warning);
            b.AddComponentParameter(68, "Class", "mb-3");
            b.AddComponentParameter(69, "Icon", WarningIcon);
            b.AddAttribute(70, "ChildContent", (RenderFragment)(a =>
            {
                a.OpenComponent<MudText>(71);
                a.AddComponentParameter(72, "Typo", Typo.subtitle2);
                a.AddAttribute(73, "ChildContent", (RenderFragment)(t => t.AddContent(74, "This workspace is too small to judge anything.")));
                a.CloseComponent();
                a.OpenComponent<MudText>(75);
                a.AddComponentParameter(76, "Typo", Typo.body2);
                a.AddAttribute(77, "ChildContent", (RenderFragment)(t =>
                {
                    // Example: with MinSampleSize 200 and BestSampleSize 37, this reads "A field
                    // needs at least 200 samples … has only 37", telling the user that an empty
                    // finding list here proves nothing.
                    t.AddContent(78, "A field needs at least ");
                    t.OpenElement(79, "strong");
                    t.AddContent(80, outcome.MinSampleSize.ToString("N0"));
                    t.AddContent(81, " samples");
                    t.CloseElement();
                    t.AddContent(82, " before it is assessed. The most-populated field here has only ");
                    t.OpenElement(83, "strong");
                    t.AddContent(84, outcome.BestSampleSize.ToString("N0"));
                    t.CloseElement();
                    t.AddContent(85, ", so no field was eligible and the result below cannot mean the message is fine. " +
                                     "Import more traffic of this type into the workspace, then run Analyze again.");
                }));
                a.CloseComponent();
            }));
            b.CloseComponent();
        }
        else if (outcome.Findings.Count == 0)
        {
            b.OpenComponent<MudAlert>(86);
            b.AddComponentParameter(87, "Severity", Severity.Success);
            b.AddComponentParameter(88, "Class", "mb-3");
            b.AddComponentParameter(89, "Dense", true);
            b.AddAttribute(90, "ChildContent", (RenderFragment)(t =>
            {
                // The three criteria are printed from the outcome's own thresholds, so the text
                // follows whatever values the service used. Under an English culture, a
                // DominantThreshold of 0.95 renders through P0 as "95%" and a RareThreshold of
                // 0.01 as "1%".
                t.AddContent(91, "Nothing flagged, judged against ");
                t.AddContent(92, outcome.BestSampleSize.ToString("N0"));
                t.AddContent(93, " samples. A field is reported only when all three hold: the workspace is highly consistent about it (one value covers ");
                t.AddContent(94, outcome.DominantThreshold.ToString("P0"));
                t.AddContent(95, " or more of the traffic), this message carries a value seen in under ");
                t.AddContent(96, outcome.RareThreshold.ToString("P0"));
                t.AddContent(97, " of it, and at least ");
                t.AddContent(98, outcome.MinSampleSize.ToString("N0"));
                t.AddContent(99, " samples back the judgement.");
            }));
            b.CloseComponent();
        }

        // The table sits outside the alert chain. It shows whenever findings exist, including
        // alongside a warning alert.
        if (outcome.Findings.Count > 0)
        {
            b.OpenComponent<MudTable<DiagnosisFinding>>(100);
            b.AddComponentParameter(101, "Items", outcome.Findings);
            b.AddComponentParameter(102, "Dense", true);
            b.AddComponentParameter(103, "Hover", true);
            b.AddComponentParameter(104, "Class", "mb-3");
            b.AddAttribute(105, "HeaderContent", (RenderFragment)(h =>
            {
                RenderHeaderCell(h, 110, "Field");
                RenderHeaderCell(h, 113, "Actual value");
                RenderHeaderCell(h, 116, "Expected (dominant)");
                RenderHeaderCell(h, 119, "Sample");
                RenderHeaderCell(h, 122, "Suggested correction");
            }));
            // MudTable calls this once per finding. Every row reuses sequences 140–170 inside its
            // own fragment, so the rows do not collide.
            b.AddAttribute(106, "RowTemplate", (RenderFragment<DiagnosisFinding>)(finding => r => RenderFindingRow(r, finding)));
            b.CloseComponent();
        }

        b.OpenComponent<MudAlert>(130);
        b.AddComponentParameter(131, "Severity", Severity.Info);
        b.AddAttribute(132, "ChildContent", (RenderFragment)(t =>
        {
            // The explanation alert always renders. Text marked IsStub gets a bold prefix in front
            // of it.
            if (outcome.Explanation.IsStub)
            {
                t.OpenElement(133, "b");
                t.AddContent(134, "AI — coming soon:");
                t.CloseElement();
            }
            t.OpenElement(135, "span");
            // pre-line keeps the newlines in the explanation text as visible line breaks without
            // any markup, while still wrapping long lines.
            t.AddAttribute(136, "style", "white-space:pre-line;");
            t.AddContent(137, outcome.Explanation.Text);
            t.CloseElement();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Uses three consecutive sequence numbers starting at sequence. This is why the header calls
    /// step by 3 (110, 113, 116…): each cell's block stays distinct.
    /// </summary>
    private static void RenderHeaderCell(RenderTreeBuilder b, int sequence, string text)
    {
        b.OpenComponent<MudTh>(sequence);
        b.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(t => t.AddContent(sequence + 2, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// Five cells in header order: field path, actual value with its share, dominant value with its
    /// share, sample size and suggested correction.
    /// </summary>
    private static void RenderFindingRow(RenderTreeBuilder b, DiagnosisFinding finding)
    {
        b.OpenComponent<MudTd>(140);
        b.AddComponentParameter(141, "Style", Monospace);
        b.AddAttribute(142, "ChildContent", (RenderFragment)(t => t.AddContent(143, finding.FieldPath)));
        b.CloseComponent();

        b.OpenComponent<MudTd>(144);
        b.AddComponentParameter(145, "Style", Monospace);
        b.AddAttribute(146, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(147, finding.ActualValue);
            t.AddContent(148, " ");
            t.OpenElement(149, "span");
            t.AddAttribute(150, "style", "font-family:inherit; opacity:.7;");
            t.AddContent(151, "(");
            // P1 gives one decimal, so an actual share of 0.0123 shows as "(1.2%)" next to the
            // value. The muted span inherits the cell font.
            t.AddContent(152, finding.ActualPct.ToString("P1"));
            t.AddContent(153, ")");
            t.CloseElement();
        }));
        b.CloseComponent();

        b.OpenComponent<MudTd>(154);
        b.AddComponentParameter(155, "Style", Monospace);
        b.AddAttribute(156, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(157, finding.DominantValue);
            t.AddContent(158, " ");
            t.OpenElement(159, "span");
            t.AddAttribute(160, "style", "font-family:inherit; opacity:.7;");
            t.AddContent(161, "(");
            t.AddContent(162, finding.DominantPct.ToString("P1"));
            t.AddContent(163, ")");
            t.CloseElement();
        }));
        b.CloseComponent();

        b.OpenComponent<MudTd>(164);
        // N0 is the only formatting here: a sample of 4500 reads "4,500".
        b.AddAttribute(165, "ChildContent", (RenderFragment)(t => t.AddContent(166, finding.SampleSize.ToString("N0"))));
        b.CloseComponent();

        b.OpenComponent<MudTd>(167);
        b.AddComponentParameter(168, "Style", Monospace);
        b.AddAttribute(169, "ChildContent", (RenderFragment)(t => t.AddContent(170, finding.SuggestedCorrection)));
        b.CloseComponent();
    }

    /// <summary>
    /// Restores the text saved by Dispose of an earlier instance, so returning to the page brings
    /// back the message the user left.
    /// </summary>
    protected override void OnInitialized()
    {
        _rawMessage = AppState.GetPageState<string>(StateKey);
    }

    public void Dispose()
    {
        // The text is written back only when it is not null, under the same key that OnInitialized
        // reads.
        if (_rawMessage != null) AppState.SetPageState(StateKey, _rawMessage);
    }

    private async Task AnalyzeAsync()
    {
        var ws = AppState.CurrentWorkspace;
        // The workspace is read again at click time. If it has been cleared since the render, the
        // click does nothing.
        if (ws is null) return;
        try
        {
            // The pattern match replaces _outcome only when the job returns a non-null result.
            // Otherwise the earlier outcome stays on screen. An exception leaves the outcome
            // unchanged and shows its message in an error snackbar.
            if (await Jobs.RunAsync("Diagnose message", ct => Diagnoser.AnalyzeAsync(ws.Id, _rawMessage!, ct)) is { } result) _outcome = result;
        }
        catch (Exception ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }
}
