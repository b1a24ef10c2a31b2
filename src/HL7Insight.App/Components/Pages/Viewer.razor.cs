/*
 * Shows, edits and checks HL7 v2 messages on a page whose render tree is built by hand instead of
 * from markup. Text arrives in one of four ways: a pending message left in AppState, a file
 * dropped through the JS bridge, the file picker, or pasted text. All four go through LoadText,
 * which splits the content into messages, and SelectMessage, which parses one of them and rebuilds
 * the per-segment view state. SegmentEditor reports field edits back through FieldEdited, and they
 * are pushed onto the undo stack. Undo and redo write raw values back into the same Segment
 * objects, and every change runs the validator again. The copy action, the raw text view and the
 * diff tab all serialize the current parsed message, while the original text stays as the string
 * that was split out.
 */
using HL7Insight.App.Components.Shared;
using HL7Insight.App.Help;
using HL7Insight.App.Services;
using HL7Insight.Core.Dictionary;
using HL7Insight.Core.Parsing;
using HL7Insight.Core.Validation;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace HL7Insight.App.Components.Pages;

/// <summary>
/// Viewer route (/viewer): opens or pastes an HL7 v2 message, renders each
/// segment via SegmentEditor with validation issues passed in, supports
/// inline editing with undo/redo, compare to original, and the clipboard
/// send flow (copy serialized message with CR separators).
/// </summary>
[Route("/viewer")]
public class Viewer : ComponentBase, IDisposable
{
    /// <summary>
    /// Raw SVG path markup passed as the Icon or StartIcon parameter of MudBlazor components. Each
    /// of these constants is used at exactly one place in the render code.
    /// </summary>
    private const string DropIcon = Icons.Material.Filled.UploadFile;
    private const string UndoIcon = Icons.Material.Filled.Undo;
    private const string RedoIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18.4 10.6C16.55 8.99 14.15 8 11.5 8c-4.65 0-8.58 3.03-9.960 7.22L3.9 16c1.05-3.19 4.05-5.5 7.6-5.5 1.95 0 3.73.72 5.12 1.88L13 16h9V7l-3.6 3.6z\"/>";
    private const string CopyIcon = Icons.Material.Filled.ContentCopy;
    private const string CloseIcon = Icons.Material.Filled.Close;
    private const string ExpandAllIcon = Icons.Material.Filled.UnfoldMore;
    private const string CollapseAllIcon = Icons.Material.Filled.UnfoldLess;
    private const string ExpandLessIcon = Icons.Material.Filled.ExpandLess;
    private const string ExpandMoreIcon = Icons.Material.Filled.ExpandMore;

    /// <summary>
    /// Used only by Reset, to go back to the page that opened the viewer.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Shared across pages; it carries PendingViewerMessage and ViewerReturnRoute into and out of
    /// this page.
    /// </summary>
    [Inject] private AppState AppState { get; set; } = null!;

    /// <summary>
    /// Null means nothing is loaded. BuildRenderTree uses this to choose between the drop zone and
    /// the toolbar with tabs.
    /// </summary>
    private ParsedMessage? _message;
    /// <summary>
    /// Index into _messages of the message on screen; it is bound to the message selector.
    /// </summary>
    private int _messageIndex;
    /// <summary>
    /// Bound to the paste box. The Load button is disabled while this is null or whitespace, which
    /// is why its click handler can use the null-forgiving operator.
    /// </summary>
    private string? _pasteText;

    /// <summary>
    /// Every message split from the last content that was loaded. These are the unedited strings,
    /// so re-selecting a message parses it fresh from here.
    /// </summary>
    private List<string> _messages = [];
    /// <summary>
    /// The selected message exactly as it was split out, before any edit. The diff tab compares it
    /// with the re-serialized current message.
    /// </summary>
    private string _originalText = "";
    private string _sourceName = "";
    /// <summary>
    /// Result of the last Revalidate. It is passed to every SegmentEditor and its count appears in
    /// the Validation tab title.
    /// </summary>
    private IReadOnlyList<ValidationIssue> _issues = Array.Empty<ValidationIssue>();

    /// <summary>
    /// Each entry holds a reference to the Segment object itself. Entries therefore only make sense
    /// for the message parsed in SelectMessage, which is why SelectMessage clears both stacks.
    /// </summary>
    private readonly Stack<(Segment Segment, int Field, string OldValue, string NewValue)> _undo = new();
    /// <summary>
    /// Filled only by Undo and emptied on every new edit, so a redo can never overwrite a field
    /// that has been edited since.
    /// </summary>
    private readonly Stack<(Segment Segment, int Field, string OldValue, string NewValue)> _redo = new();
    /// <summary>
    /// A single validator instance reused for every Revalidate call.
    /// </summary>
    private readonly Hl7Validator _validator = new();

    // One entry per segment in document order: the segment and its occurrence
    // index among same-named segments (OBX-1, OBX-2, …).
    private List<(Segment Segment, int Occurrence)> _segmentViews = new();

    // Expansion state for the segment cards, indexed like _segmentViews.
    private bool[] _segmentExpanded = Array.Empty<bool>();

    /// <summary>
    /// Sequence numbers in this file are fixed per call site and are never reused. Blazor diffs
    /// renders by these numbers, so a new element needs a fresh number rather than a copy of one
    /// already in use.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Viewer")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "HL7 Viewer & Editor");
        builder.AddComponentParameter(6, "Help", HelpTopics.Viewer);
        builder.CloseComponent();

        // With no message loaded, only the title, the header and the drop zone render. The drop
        // zone's div must exist for the JS drop bridge to attach.
        if (_message is null)
        {
            RenderDropZone(builder);
            return;
        }

        RenderToolbar(builder);
        RenderTabs(builder);
    }

    private void RenderDropZone(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        // This id must match the string passed to hl7FileDrop.init in OnAfterRenderAsync; if
        // either one is renamed, drag and drop stops working.
        builder.AddAttribute(8, "id", "viewer-drop-zone");
        builder.AddAttribute(9, "style", "border:2px dashed var(--mud-palette-lines-inputs); border-radius:8px; padding:48px; text-align:center;");

        builder.OpenComponent<MudIcon>(10);
        builder.AddComponentParameter(11, "Icon", DropIcon);
        builder.AddComponentParameter(12, "Size", Size.Large);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(14);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(text =>
            text.AddContent(16, "Drag an HL7 file here, open one, or paste message text below.")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(18);
        builder.AddComponentParameter(19, "Variant", Variant.Filled);
        builder.AddComponentParameter(20, "Color", Color.Primary);
        builder.AddComponentParameter(21, "Class", "mt-3");
        builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFileAsync));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(24, "Open file…")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudTextField<string>>(26);
        // Immediate mode updates _pasteText on every keystroke, so the Load button becomes enabled
        // without the field first losing focus.
        builder.AddComponentParameter(27, "Immediate", true);
        builder.AddComponentParameter(28, "Lines", 6);
        builder.AddComponentParameter(29, "Class", "mt-4");
        builder.AddComponentParameter(30, "Placeholder", "Or paste HL7 text here…");
        builder.AddComponentParameter(31, "Variant", Variant.Outlined);
        builder.AddComponentParameter(32, "Style", "font-family:monospace;");
        builder.AddComponentParameter(33, "Value", _pasteText);
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pasteText = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(36);
        builder.AddComponentParameter(37, "Variant", Variant.Outlined);
        builder.AddComponentParameter(38, "Color", Color.Primary);
        builder.AddComponentParameter(39, "Class", "mt-2");
        builder.AddComponentParameter(40, "Disabled", string.IsNullOrWhiteSpace(_pasteText));
        // Pasted content goes through the same LoadText path as files, with "(pasted)" as its
        // source name.
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadText("(pasted)", _pasteText!)));
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(button => button.AddContent(43, "Load pasted text")));
        builder.CloseComponent();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudToolBar>(44);
        builder.AddComponentParameter(45, "Dense", true);
        builder.AddComponentParameter(46, "Class", "mb-2 px-0");
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<MudText>(48);
            toolbar.AddComponentParameter(49, "Typo", Typo.subtitle1);
            toolbar.AddComponentParameter(50, "Class", "mr-4");
            toolbar.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddContent(52, _sourceName)));
            toolbar.CloseComponent();

            // The selector appears only when the content held several messages. Choosing one calls
            // SelectMessage, which parses it again from its original string, so edits and undo
            // history on the current message are dropped.
            if (_messages.Count > 1)
            {
                toolbar.OpenComponent<MudSelect<int>>(53);
                toolbar.AddComponentParameter(54, "Value", _messageIndex);
                toolbar.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<int>(this, SelectMessage));
                toolbar.AddComponentParameter(56, "Dense", true);
                toolbar.AddComponentParameter(57, "Style", "max-width:220px;");
                toolbar.AddComponentParameter(58, "Label", "Message");
                toolbar.AddAttribute(59, "ChildContent", (RenderFragment)(select =>
                {
                    for (int i = 0; i < _messages.Count; i++)
                    {
                        // The loop variable is copied because the item ChildContent lambdas run
                        // after the loop has finished. With three messages and no copy, every item
                        // would read "Message 4 of 3".
                        int idx = i;
                        select.OpenComponent<MudSelectItem<int>>(60);
                        select.AddComponentParameter(61, "Value", idx);
                        select.AddAttribute(62, "ChildContent", (RenderFragment)(item =>
                        {
                            item.AddContent(63, "Message ");
                            item.AddContent(64, idx + 1);
                            item.AddContent(65, " of ");
                            item.AddContent(66, _messages.Count);
                        }));
                        select.CloseComponent();
                    }
                }));
                toolbar.CloseComponent();
            }

            toolbar.OpenComponent<MudSpacer>(67);
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudIconButton>(69);
            toolbar.AddComponentParameter(70, "Icon", UndoIcon);
            // The disabled state reflects the stack count at render time. Undo and Redo also check
            // the count themselves.
            toolbar.AddComponentParameter(71, "Disabled", _undo.Count == 0);
            toolbar.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Undo));
            toolbar.AddAttribute(73, "title", "Undo");
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudIconButton>(75);
            toolbar.AddComponentParameter(76, "Icon", RedoIcon);
            toolbar.AddComponentParameter(77, "Disabled", _redo.Count == 0);
            toolbar.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Redo));
            toolbar.AddAttribute(79, "title", "Redo");
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudButton>(81);
            toolbar.AddComponentParameter(82, "StartIcon", CopyIcon);
            // Copies the serialized current state, including any edits, not the original text.
            toolbar.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyModifiedAsync));
            toolbar.AddAttribute(84, "ChildContent", (RenderFragment)(button => button.AddContent(85, "Copy message")));
            toolbar.CloseComponent();

            toolbar.OpenComponent<MudButton>(87);
            toolbar.AddComponentParameter(88, "StartIcon", CloseIcon);
            toolbar.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            toolbar.AddAttribute(90, "ChildContent", (RenderFragment)(button => button.AddContent(91, "Close")));
            toolbar.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabs>(92);
        builder.AddComponentParameter(93, "Elevation", 1);
        builder.AddComponentParameter(94, "Rounded", true);
        builder.AddComponentParameter(95, "PanelClass", "pt-3");
        builder.AddAttribute(96, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(97);
            tabs.AddComponentParameter(98, "Text", "Viewer");
            tabs.AddAttribute(99, "ChildContent", (RenderFragment)RenderViewerTab);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(166);
            // The title is recomputed on every render, so it follows each Revalidate.
            tabs.AddComponentParameter(167, "Text", $"Validation ({_issues.Count})");
            tabs.AddAttribute(168, "ChildContent", (RenderFragment)RenderValidationTab);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(197);
            tabs.AddComponentParameter(198, "Text", "Original vs Modified");
            tabs.AddAttribute(199, "ChildContent", (RenderFragment)(panel =>
            {
                // The null-forgiving operator holds because RenderTabs is reached only after the
                // null check in BuildRenderTree. The diff appears only while the message reports
                // itself as dirty.
                if (_message!.IsDirty)
                {
                    panel.OpenComponent<DiffView>(200);
                    panel.AddComponentParameter(201, "Original", _originalText);
                    // The left side is the split-out original string and the right side is the
                    // message re-serialized with CR separators.
                    panel.AddComponentParameter(202, "Modified", CurrentText());
                    panel.CloseComponent();
                    return;
                }

                panel.OpenComponent<MudAlert>(203);
                panel.AddComponentParameter(204, "Severity", Severity.Info);
                panel.AddAttribute(205, "ChildContent", (RenderFragment)(alert => alert.AddContent(206, "No edits yet.")));
                panel.CloseComponent();
            }));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderViewerTab(RenderTreeBuilder panel)
    {
        panel.OpenComponent<MudPaper>(100);
        panel.AddComponentParameter(101, "Outlined", true);
        panel.AddComponentParameter(102, "Class", "pa-3 mb-3");
        panel.AddComponentParameter(103, "Style", "max-height:240px; overflow-y:auto;");
        panel.AddAttribute(104, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(105, "pre");
            paper.AddAttribute(106, "style", "font-family:Consolas,monospace; font-size:12px; white-space:pre-wrap; margin:0;");
            // Built from CurrentText, so this raw view reflects each edit, undo or redo on the
            // next render.
            paper.AddContent(107, Hl7Serializer.ToDisplayText(CurrentText()));
            paper.CloseElement();
        }));
        panel.CloseComponent();

        panel.OpenElement(109, "div");
        panel.AddAttribute(110, "class", "d-flex gap-2 mb-1");

        panel.OpenComponent<MudButton>(111);
        panel.AddComponentParameter(112, "Size", Size.Small);
        panel.AddComponentParameter(113, "Variant", Variant.Text);
        panel.AddComponentParameter(114, "StartIcon", ExpandAllIcon);
        // SetAllExpanded only writes the array. The EventCallback triggers the re-render that
        // passes the new Expanded values to each panel.
        panel.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAllExpanded(true)));
        panel.AddAttribute(116, "ChildContent", (RenderFragment)(button => button.AddContent(117, "Expand all")));
        panel.CloseComponent();

        panel.OpenComponent<MudButton>(119);
        panel.AddComponentParameter(120, "Size", Size.Small);
        panel.AddComponentParameter(121, "Variant", Variant.Text);
        panel.AddComponentParameter(122, "StartIcon", CollapseAllIcon);
        panel.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAllExpanded(false)));
        panel.AddAttribute(124, "ChildContent", (RenderFragment)(button => button.AddContent(125, "Collapse all")));
        panel.CloseComponent();

        panel.CloseElement();

        panel.OpenComponent<MudExpansionPanels>(127);
        panel.AddComponentParameter(128, "MultiExpansion", true);
        panel.AddComponentParameter(129, "Elevation", 0);
        panel.AddComponentParameter(130, "Dense", true);
        panel.AddAttribute(131, "ChildContent", (RenderFragment)(panels =>
        {
            // _segmentExpanded has the same length as _segmentViews because SelectMessage creates
            // both together. The index is copied so the ExpandedChanged and title closures each
            // keep their own position.
            for (int i = 0; i < _segmentViews.Count; i++)
            {
                int index = i;
                var (segment, occurrence) = _segmentViews[index];
                // This can be null for a segment name the dictionary does not know; the title then
                // shows only the raw name, with an empty description.
                var segDef = Hl7Dictionary.Instance.GetSegment(segment.Name);

                panels.OpenComponent<MudExpansionPanel>(132);
                panels.AddComponentParameter(133, "Dense", true);
                // The built-in icon is hidden and an icon chosen from _segmentExpanded is drawn
                // instead. ExpandedChanged must therefore keep the array in step with the panel,
                // or the arrow would show the wrong state.
                panels.AddComponentParameter(134, "HideIcon", true);
                panels.AddComponentParameter(135, "Expanded", _segmentExpanded[index]);
                panels.AddComponentParameter(136, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => _segmentExpanded[index] = value));
                panels.AddAttribute(137, "TitleContent", (RenderFragment)(title =>
                {
                    title.OpenComponent<MudIcon>(138);
                    title.AddComponentParameter(139, "Icon", _segmentExpanded[index] ? ExpandLessIcon : ExpandMoreIcon);
                    title.AddComponentParameter(140, "Size", Size.Small);
                    title.AddComponentParameter(141, "Class", "mr-2");
                    title.AddComponentParameter(142, "Style", "vertical-align:text-bottom;");
                    title.CloseComponent();

                    title.OpenElement(144, "span");
                    title.AddAttribute(145, "style", "font-family:monospace; font-weight:600;");
                    title.AddContent(146, segment.Name);
                    title.CloseElement();

                    title.OpenElement(148, "span");
                    title.AddAttribute(149, "class", "ml-2");
                    title.AddAttribute(150, "style", "color:var(--mud-palette-text-secondary);");
                    title.AddContent(151, segDef?.Name ?? "");
                    title.CloseElement();

                    // The "edited" chip follows the segment's own dirty flag, not the undo stack.
                    if (segment.IsDirty)
                    {
                        title.OpenComponent<MudChip<string>>(152);
                        title.AddComponentParameter(153, "Size", Size.Small);
                        title.AddComponentParameter(154, "Color", Color.Warning);
                        title.AddComponentParameter(155, "Class", "ml-2");
                        title.AddAttribute(156, "ChildContent", (RenderFragment)(chip => chip.AddContent(157, "edited")));
                        title.CloseComponent();
                    }
                }));
                panels.AddAttribute(158, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<SegmentEditor>(159);
                    // The editor receives the live Segment object and edits it directly. The
                    // occurrence number comes from the count built in SelectMessage.
                    content.AddComponentParameter(160, "Segment", segment);
                    content.AddComponentParameter(161, "Encoding", _message!.Encoding);
                    content.AddComponentParameter(162, "Occurrence", occurrence);
                    content.AddComponentParameter(163, "Issues", _issues);
                    // The lambda captures this segment, so OnFieldEdited records the edit against
                    // the right object even when several segments share a name.
                    content.AddComponentParameter(164, "FieldEdited",
                        EventCallback.Factory.Create<(int Field, string OldValue, string NewValue)>(this, e => OnFieldEdited(segment, e)));
                    content.CloseComponent();
                }));
                panels.CloseComponent();
            }
        }));
        panel.CloseComponent();
    }

    private void RenderValidationTab(RenderTreeBuilder panel)
    {
        // An empty issue list shows a success alert instead of an empty table.
        if (_issues.Count == 0)
        {
            panel.OpenComponent<MudAlert>(169);
            panel.AddComponentParameter(170, "Severity", Severity.Success);
            panel.AddAttribute(171, "ChildContent", (RenderFragment)(alert => alert.AddContent(172, "No validation issues found.")));
            panel.CloseComponent();
            return;
        }

        panel.OpenComponent<MudSimpleTable>(173);
        panel.AddComponentParameter(174, "Dense", true);
        panel.AddAttribute(175, "ChildContent", (RenderFragment)(table =>
        {
            // The header never changes, so it is emitted as one block of static markup.
            table.AddMarkupContent(176, "<thead><tr><th>Severity</th><th>Location</th><th>Code</th><th>Message</th></tr></thead>\n                    ");
            table.OpenElement(177, "tbody");
            foreach (var issue in _issues)
            {
                table.OpenElement(178, "tr");

                table.OpenElement(179, "td");
                table.OpenComponent<MudChip<string>>(180);
                table.AddComponentParameter(181, "Size", Size.Small);
                table.AddComponentParameter(182, "Color", SeverityColor(issue.Severity));
                table.AddAttribute(183, "ChildContent", (RenderFragment)(chip => chip.AddContent(184, issue.Severity)));
                table.CloseComponent();
                table.CloseElement();

                table.OpenElement(186, "td");
                table.AddAttribute(187, "style", "font-family:monospace;");
                table.AddContent(188, issue.Location);
                table.CloseElement();

                table.OpenElement(190, "td");
                table.AddAttribute(191, "style", "font-family:monospace;");
                table.AddContent(192, issue.Code);
                table.CloseElement();

                table.OpenElement(194, "td");
                table.AddContent(195, issue.Message);
                table.CloseElement();

                table.CloseElement();
            }
            table.CloseElement();
        }));
        panel.CloseComponent();
    }

    /// <summary>
    /// Warning and Error map to the matching colours; every other severity value falls through to
    /// Info.
    /// </summary>
    private static Color SeverityColor(IssueSeverity severity) => severity switch
    {
        IssueSeverity.Warning => Color.Warning,
        IssueSeverity.Error => Color.Error,
        _ => Color.Info,
    };

    /// <summary>
    /// Sets every card to the same state. The change shows on the next render, which the calling
    /// button's EventCallback triggers.
    /// </summary>
    private void SetAllExpanded(bool expanded)
    {
        for (int i = 0; i < _segmentExpanded.Length; i++)
            _segmentExpanded[i] = expanded;
    }

    protected override void OnInitialized()
    {
        // Open-with / open-file routing: a file opened from the header or a
        // Results row is deposited here before navigating, so it is consumed
        // exactly once. The return route (set by the opening page) drives
        // the close button.
        var pending = AppState.PendingViewerMessage;
        if (pending is not null)
        {
            AppState.PendingViewerMessage = null;
            // The source label comes from the return route. For example, a route of "/results"
            // gives "(from results)", and no route gives "(opened)".
            LoadText(AppState.ViewerReturnRoute is { } r ? "(from " + r.TrimStart('/') + ")" : "(opened)", pending);
        }
        else
        {
            // Arriving without a pending message clears any return route left from an earlier
            // visit, so Close then stays on this page.
            AppState.ViewerReturnRoute = null;
        }
    }

    // A small JS bridge reads files dropped on the drop zone and hands their
    // text back here.
    private DotNetObjectReference<Viewer>? _selfRef;

    public void Dispose() => _selfRef?.Dispose();

    /// <summary>
    /// The bridge is set up on the first render and again on every render with no message loaded.
    /// After Close, the drop-zone div is created anew and needs the handler attached again.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender || _message is null)
        {
            // One object reference is created on first use and reused for every later init call.
            _selfRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("hl7FileDrop.init", "viewer-drop-zone", _selfRef);
        }
    }

    /// <summary>
    /// JS calls this from outside Blazor's event handling, so StateHasChanged is needed here.
    /// Button and EventCallback paths re-render on their own.
    /// </summary>
    [JSInvokable]
    public void OnFileDropped(string name, string content)
    {
        LoadText(name, content);
        StateHasChanged();
    }

    /// <summary>
    /// Shows a drop failure as a warning prefixed with the file name; nothing is loaded.
    /// </summary>
    [JSInvokable]
    public void OnFileDropError(string name, string error) =>
        Snackbar.Add($"{name}: {error}", Severity.Warning);

    private async Task OpenFileAsync()
    {
        // A cancelled picker returns null, and the method then leaves everything as it was.
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Open HL7 file" });
        if (file is null) return;
        // The whole file is read as text and may hold several messages; LoadText does the
        // splitting.
        var content = await File.ReadAllTextAsync(file.FullPath);
        LoadText(file.FileName, content);
    }

    /// <summary>
    /// Every way of loading text ends here. When the splitter finds no messages, a warning is shown
    /// and the method returns before the source name or the displayed message change.
    /// </summary>
    private void LoadText(string sourceName, string content)
    {
        _messages = MessageSplitter.Split(content).ToList();
        if (_messages.Count == 0)
        {
            Snackbar.Add("No HL7 messages found in that content.", Severity.Warning);
            return;
        }
        _sourceName = sourceName;
        // Always starts on the first message of newly loaded content.
        SelectMessage(0);
    }

    /// <summary>
    /// Parses the chosen message, then rebuilds all state that depends on the parsed segments. Both
    /// undo stacks are cleared because their entries refer to Segment objects from the previous
    /// parse.
    /// </summary>
    private void SelectMessage(int index)
    {
        _messageIndex = index;
        _originalText = _messages[index];
        _message = Hl7Parser.Parse(_originalText);
        _undo.Clear();
        _redo.Clear();

        // Counts segments per name, ignoring case. For segments MSH, PID, OBX, OBX, NTE, obx the
        // occurrences are 1, 1, 1, 2, 1, 3. A missing key makes TryGetValue yield 0, and the
        // pre-increment turns that into 1.
        var occurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _segmentViews = _message.Segments.Select(s =>
        {
            occurrences.TryGetValue(s.Name, out int occurrence);
            occurrences[s.Name] = ++occurrence;
            return (s, occurrence);
        }).ToList();
        // Every card starts collapsed, and the array is re-created for each selected message.
        _segmentExpanded = new bool[_segmentViews.Count];

        // Runs last, once _message refers to the new parse.
        Revalidate();
    }

    /// <summary>
    /// Only records the edit; this handler never writes the field, so SegmentEditor has already
    /// applied the value. A new edit starts a new branch of history, so the redo stack is emptied.
    /// </summary>
    private void OnFieldEdited(Segment segment, (int Field, string OldValue, string NewValue) edit)
    {
        _undo.Push((segment, edit.Field, edit.OldValue, edit.NewValue));
        _redo.Clear();
        Revalidate();
    }

    /// <summary>
    /// Writes the old value back as raw text and moves the entry to the redo stack. For example, if
    /// a field was changed from "A" to "B", Undo sets "A" again and Redo then sets "B".
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0) return;
        var edit = _undo.Pop();
        edit.Segment.SetFieldRaw(edit.Field, edit.OldValue);
        _redo.Push(edit);
        Revalidate();
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        var edit = _redo.Pop();
        edit.Segment.SetFieldRaw(edit.Field, edit.NewValue);
        _undo.Push(edit);
        Revalidate();
    }

    /// <summary>
    /// Does nothing when no message is loaded. Otherwise the whole message is validated again after
    /// each change, replacing the previous list.
    /// </summary>
    private void Revalidate()
    {
        if (_message is null) return;
        _issues = _validator.Validate(_message);
    }

    /// <summary>
    /// Segments are joined with a carriage return, which is the HL7 v2 segment terminator. With no
    /// message loaded, the result is an empty string.
    /// </summary>
    private string CurrentText() => _message is null ? "" : Hl7Serializer.Serialize(_message, "\r");

    private async Task CopyModifiedAsync()
    {
        // Copies the same text the raw view and diff show, so the copied message includes every
        // current edit.
        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(CurrentText());
        Snackbar.Add("Message copied to clipboard.", Severity.Success);
    }

    /// <summary>
    /// Clearing _message brings back the drop zone on the next render. The undo stacks are not
    /// emptied here; SelectMessage clears them on the next load.
    /// </summary>
    private void Reset()
    {
        _message = null;
        _messages = [];
        _pasteText = null;
        // Navigation happens only when an opening page set a return route; otherwise the viewer
        // stays open showing the empty drop zone.
        if (AppState.ViewerReturnRoute is { } ret)
        {
            AppState.ViewerReturnRoute = null;
            Nav.NavigateTo(ret);
        }
    }
}
