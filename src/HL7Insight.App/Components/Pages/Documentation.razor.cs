/*
 * Renders the /documentation page, where the user builds Markdown interface documentation for the
 * current workspace and then copies it or saves it as Markdown, Word or PDF. The render tree is
 * built by hand. It has a title, a header and a paid-feature gate. Inside the gate is either a
 * prompt to pick a workspace, or the option panel plus a result panel once Markdown exists.
 * Generation goes through the job runner and stores its text in a field that the result panel and
 * the export methods read. The text and options go into app state on disposal and come back on
 * initialization, so they survive navigation.
 */
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Export;
using HL7Insight.Core.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using MudBlazor;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace HL7Insight.App.Components.Pages;

[Route("/documentation")]
public class Documentation : ComponentBase, IDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private JobRunner Jobs { get; set; } = default!;
    [Inject] private DocumentationService Docs { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;

    /// <summary>
    /// Swaps each character the platform reports as invalid in file names for '_' and keeps the
    /// length, so "Lab/ADT" becomes "Lab_ADT" where '/' is invalid.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Null until a generation succeeds or saved state is restored; while null the result panel is
    /// hidden and copy and save return at once.
    /// </summary>
    private string? _markdown;
    /// <summary>
    /// True while a save is in progress; it disables the three save buttons and shows the spinner.
    /// </summary>
    private bool _exporting;
    private bool _includeSegmentReference = true;
    /// <summary>
    /// Holds 0, 1 or 2 from the detail-level select and is passed unchanged to the documentation
    /// service.
    /// </summary>
    private int _maxDepth = 1;

    /// <summary>
    /// GetPageState and SetPageState must use the same key or restored state is lost.
    /// </summary>
    private const string StateKey = "documentation";

    /// <summary>
    /// Sequence numbers are fixed literals per call site because Blazor diffs frames by them; keep
    /// them constant and increasing when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Interface Documentation")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Interface Documentation");
        builder.AddComponentParameter(6, "Help", HelpTopics.Documentation);
        builder.CloseComponent();

        builder.OpenComponent<PaidFeatureGate>(8);
        builder.AddComponentParameter(9, "Feature", PaidFeature.Documentation);
        builder.AddComponentParameter(10, "FeatureName", "Documentation");
        // The gate receives the builder method as its child content, so the workspace check and
        // panels run only where the gate renders that content.
        builder.AddAttribute(11, "ChildContent", (RenderFragment)BuildGatedContent);
        builder.CloseComponent();
    }

    private void BuildGatedContent(RenderTreeBuilder builder)
    {
        var ws = AppState.CurrentWorkspace;
        // Without a workspace there is nothing to document, so only an info alert is shown.
        if (ws == null)
        {
            builder.OpenComponent<MudAlert>(12);
            builder.AddComponentParameter(13, "Severity", Severity.Info);
            builder.AddAttribute(14, "ChildContent",
                (RenderFragment)(b => b.AddContent(15, "Select a workspace first (Workspaces page).")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudPaper>(16);
        builder.AddComponentParameter(17, "Class", "pa-4 mb-3");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(b => BuildOptions(b, ws.Name)));
        builder.CloseComponent();

        // Copied to a local so the result lambda uses this render's text rather than reading the
        // field later.
        var markdown = _markdown;
        if (markdown != null)
        {
            builder.OpenComponent<MudPaper>(68);
            builder.AddComponentParameter(69, "Class", "pa-4");
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(b => BuildResult(b, markdown)));
            builder.CloseComponent();
        }
    }

    private void BuildOptions(RenderTreeBuilder builder, string workspaceName)
    {
        builder.OpenComponent<MudText>(19);
        builder.AddComponentParameter(20, "Typo", Typo.body2);
        builder.AddComponentParameter(21, "Class", "mb-2");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(23, "Generates interface documentation for ");
            b.OpenElement(24, "b");
            b.AddContent(25, workspaceName);
            b.CloseElement();
            b.AddContent(26, " from its real traffic: overview, executive summary, discovered specification, known variations, and potential problems.");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSwitch<bool>>(28);
        builder.AddComponentParameter(29, "Color", Color.Primary);
        builder.AddComponentParameter(30, "Class", "mb-2");
        builder.AddComponentParameter(31, "Label", "Include full segment reference (every HL7 field of every segment seen, with type and required/optional)");
        builder.AddComponentParameter(32, "Value", _includeSegmentReference);
        // Manual two-way binding; the callback is created with this component as receiver, so the
        // page re-renders after the switch changes.
        builder.AddComponentParameter(33, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => _includeSegmentReference = value));
        builder.CloseComponent();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "mb-3");
        builder.AddAttribute(37, "style", "max-width:520px;");
        builder.OpenComponent<MudSelect<int>>(38);
        builder.AddComponentParameter(39, "Label", "Detail level");
        builder.AddComponentParameter(40, "Dense", true);
        builder.AddComponentParameter(41, "HelperText", "Components and subcomponents appear only where this traffic actually uses them.");
        builder.AddComponentParameter(42, "Value", _maxDepth);
        builder.AddComponentParameter(43, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => _maxDepth = value));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(b =>
        {
            AddDepthOption(b, 45, 0, "Fields only (PID-3)");
            AddDepthOption(b, 50, 1, "Fields and components (PID-3.4)");
            AddDepthOption(b, 55, 2, "Fields, components and subcomponents (PID-3.4.1)");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Generate stays disabled while the job runner reports any job running.
        AddButton(builder, 60, Variant.Filled, Color.Primary, Icons.Material.Filled.Description,
            Jobs.IsRunning, GenerateAsync, "Generate");
    }

    private void BuildResult(RenderTreeBuilder builder, string markdown)
    {
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "d-flex gap-2 mb-3 flex-wrap");
        // Copy reads only the in-memory text, so it stays enabled during an export.
        AddButton(builder, 73, Variant.Outlined, Color.Default, Icons.Material.Filled.ContentCopy,
            false, CopyMarkdownAsync, "Copy Markdown");
        AddButton(builder, 80, Variant.Outlined, Color.Default, Icons.Material.Filled.Save,
            _exporting, SaveMarkdownAsync, "Save as .md…");
        AddButton(builder, 88, Variant.Filled, Color.Primary, Icons.Material.Filled.Description,
            _exporting, SaveWordAsync, "Save as Word…");
        AddButton(builder, 97, Variant.Filled, Color.Primary, Icons.Material.Filled.PictureAsPdf,
            _exporting, SavePdfAsync, "Save as PDF…");
        if (_exporting)
        {
            builder.OpenComponent<MudProgressCircular>(105);
            builder.AddComponentParameter(106, "Indeterminate", true);
            builder.AddComponentParameter(107, "Size", Size.Small);
            builder.AddComponentParameter(108, "Class", "ml-2");
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "style", "max-height:600px; overflow-y:auto; border:1px solid var(--mud-palette-lines-default); border-radius:4px;");
        builder.AddAttribute(112, "class", "pa-3");
        builder.OpenElement(113, "pre");
        builder.AddAttribute(114, "style", "white-space:pre-wrap; font-family:inherit; margin:0;");
        // Passing the Markdown as content renders it as escaped text inside pre, so it shows raw
        // rather than as HTML.
        builder.AddContent(115, markdown);
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void AddDepthOption(RenderTreeBuilder builder, int sequence, int value, string text)
    {
        // A region gives each call its own sequence space, so the inner numbers 0 to 2 can repeat
        // while 45, 50 and 55 tell the calls apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelectItem<int>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, Variant variant, Color color, string icon,
        bool disabled, Func<Task> onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "Disabled", disabled);
        // Wraps the parameterless handler; the mouse event arguments are ignored.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // When nothing was saved, the field defaults remain: segment reference on and depth 1.
        var saved = AppState.GetPageState<PageState>(StateKey);
        if (saved == null) return;
        _markdown = saved.Markdown;
        _includeSegmentReference = saved.IncludeSegmentReference;
        _maxDepth = saved.MaxDepth;
    }

    /// <summary>
    /// Runs when the page is removed, storing the current text and options under StateKey for
    /// OnInitialized to restore.
    /// </summary>
    public void Dispose()
        => AppState.SetPageState(StateKey, new PageState(_markdown, _includeSegmentReference, _maxDepth));

    // This page's persisted state.
    private sealed record PageState(string? Markdown, bool IncludeSegmentReference, int MaxDepth);

    /// <summary>
    /// Re-checks the workspace because it may have changed since the button was rendered.
    /// </summary>
    private async Task GenerateAsync()
    {
        var ws = AppState.CurrentWorkspace;
        if (ws == null) return;

        try
        {
            // The options are read at click time, so changes made after starting do not affect
            // this run.
            var md = await Jobs.RunAsync("Generate documentation",
                ct => Docs.GenerateMarkdownAsync(ws.Id, ws.Name, _includeSegmentReference, _maxDepth, ct));
            // A null result leaves any earlier Markdown in place instead of clearing it.
            if (md != null) _markdown = md;
        }
        catch (Exception ex)
        {
            // Failures are shown as a snackbar rather than propagating out of the click handler.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task CopyMarkdownAsync()
    {
        if (_markdown == null) return;
        await global::Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(_markdown);
        Snackbar.Add("Markdown copied to clipboard.", Severity.Success);
    }

    private async Task SaveMarkdownAsync()
        => await SaveAsync(".md", markdown => System.Text.Encoding.UTF8.GetBytes(markdown));

    private async Task SaveWordAsync()
        => await SaveAsync(".docx", DocxExporter.Render);

    private async Task SavePdfAsync()
        => await SaveAsync(".pdf", markdown =>
            PdfExporter.Render(markdown, AppState.CurrentWorkspace?.Name + " interface documentation"));

    /// <summary>
    /// Each export format differs only by the extension and the function that turns Markdown into
    /// file bytes.
    /// </summary>
    private async Task SaveAsync(string extension, Func<string, byte[]> render)
    {
        // Both values are captured once, so the bytes and the file name stay consistent even if
        // state changes during the awaits.
        var markdown = _markdown;
        var ws = AppState.CurrentWorkspace;
        if (markdown == null || ws == null) return;

        // Set before the first await so the render Blazor performs when the handler yields shows
        // the disabled buttons and spinner.
        _exporting = true;
        try
        {
            // Rendering runs on a pool thread so large Word or PDF exports do not block the UI.
            var bytes = await Task.Run(() => render(markdown));
            using var ms = new MemoryStream(bytes);
            var result = await global::CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(
                SafeFileName(ws.Name + "-interface-doc" + extension), ms, CancellationToken.None);
            // A cancelled dialog reports an OperationCanceledException and stays silent, and an
            // unsuccessful result with no exception is also silent.
            if (result.IsSuccessful)
                Snackbar.Add($"Documentation saved to {result.FilePath}.", Severity.Success);
            else if (result.Exception is { } error and not OperationCanceledException)
                Snackbar.Add("Export failed: " + error.Message, Severity.Error);
        }
        catch (Exception ex)
        {
            // Catches failures thrown by the renderer or the save dialog itself, as opposed to
            // ones reported in the result.
            Snackbar.Add("Export failed: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Reset in finally so the buttons re-enable after success, failure or cancellation.
            _exporting = false;
        }
    }
}
