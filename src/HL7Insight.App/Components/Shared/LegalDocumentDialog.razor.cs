/*
 * Reads a bundled legal document's text once at initialization, turns a small markdown subset into
 * a flat list of typed blocks, and draws those blocks as MudBlazor text components inside a
 * dialog. ParseBlocks walks the text line by line. Plain lines collect into a pending paragraph, which
 * is flushed when a blank line or any other kind of block appears. Inline strips link, bold and
 * code markup from each block's text. BuildRenderTree wraps the content in a MudDialog with a
 * title and a Close button, and RenderContent draws either a missing-file warning or the
 * scrollable list of blocks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using static HL7Insight.App.Services.LegalDocuments;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Renders a bundled legal document in a dialog.
/// </summary>
public class LegalDocumentDialog : ComponentBase
{
    /// <summary>
    /// The parsed document is turned into plain blocks and rendered directly,
    /// rather than through MarkupString: div elements inside a MarkupString's
    /// <c>&lt;p&gt;</c> wrapper open during parsing, which Blazor's render diff
    /// rejects ("unbalanced markup inside MarkupString").
    /// </summary>
    private enum BlockKind { Paragraph, Heading1, Heading2, Heading3, Bullet, Table, Rule }

    /// <param name="Text">Already inline-stripped text.</param>
    private sealed record Block(BlockKind Kind, string Text);

    /// <summary>
    /// Cascaded from the dialog host. Only the Close button uses it, to dismiss this instance.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public Document Document { get; set; }

    private string? _text;
    private List<Block> _blocks = [];

    protected override void OnInitialized()
    {
        // A null result counts as a missing file: _blocks stays empty and RenderContent shows the
        // warning instead of content.
        _text = TryRead(Document);
        if (_text is not null)
            _blocks = ParseBlocks(_text);
    }

    /// <summary>
    /// Sequence numbers are literals and stay unique across this method and RenderContent.
    /// RenderContent uses 7 to 50, between the title's 2 to 6 and the actions' 51 to 55, so new
    /// frames need numbers that are not yet taken.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Document.Title)));
            title.CloseComponent();
        }));
        builder.AddComponentParameter(6, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(51, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(52);
            actions.AddComponentParameter(53, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
            actions.AddComponentParameter(54, "ChildContent", (RenderFragment)(text => text.AddContent(55, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // When the file is missing, this draws one warning and returns before the scroll container
        // is opened, so no blocks are drawn.
        if (_text is null)
        {
            builder.OpenComponent<MudAlert>(7);
            builder.AddComponentParameter(8, "Severity", Severity.Warning);
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(alert =>
            {
                // The file name goes in through AddContent and is escaped as text; the fixed
                // sentence parts are added as markup.
                alert.AddContent(10, Document.FileName);
                alert.AddMarkupContent(11, " was not found next to the application. Reinstall ObtaVio, or read the current version at ");
                alert.AddContent(12, "https://www.obtavio.example");
                alert.AddMarkupContent(13, ".");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(14, "div");
        // Keeps the body at no more than 60% of the viewport height and scrolls inside it. The
        // right padding keeps text away from the scrollbar.
        builder.AddAttribute(15, "style", "max-height:60vh; overflow-y:auto; padding-right:12px;");
        // Each block maps to one component. The fragments capture the foreach variable, which is a
        // fresh variable on every iteration, so each fragment renders its own block's text.
        foreach (var block in _blocks)
        {
            switch (block.Kind)
            {
                case BlockKind.Heading1:
                    builder.OpenComponent<MudText>(16);
                    builder.AddComponentParameter(17, "Typo", Typo.h5);
                    builder.AddComponentParameter(18, "Class", "mt-4 mb-2");
                    builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, block.Text)));
                    builder.CloseComponent();
                    break;
                case BlockKind.Heading2:
                    builder.OpenComponent<MudText>(21);
                    builder.AddComponentParameter(22, "Typo", Typo.h6);
                    builder.AddComponentParameter(23, "Class", "mt-4 mb-1");
                    builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, block.Text)));
                    builder.CloseComponent();
                    break;
                case BlockKind.Heading3:
                    builder.OpenComponent<MudText>(26);
                    builder.AddComponentParameter(27, "Typo", Typo.subtitle2);
                    builder.AddComponentParameter(28, "Class", "mt-3 mb-1");
                    builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, block.Text)));
                    builder.CloseComponent();
                    break;
                // Ordered items are also Bullet blocks whose text starts with their number, so
                // they get a bullet too: "1. Term" shows as "• 1. Term".
                case BlockKind.Bullet:
                    builder.OpenComponent<MudText>(31);
                    builder.AddComponentParameter(32, "Typo", Typo.body2);
                    builder.AddComponentParameter(33, "Class", "mb-1");
                    builder.AddComponentParameter(34, "Style", "padding-left:20px;");
                    builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(36, "• ");
                        text.AddContent(37, block.Text);
                    }));
                    builder.CloseComponent();
                    break;
                case BlockKind.Rule:
                    builder.OpenComponent<MudDivider>(38);
                    builder.AddComponentParameter(39, "Class", "my-3");
                    builder.CloseComponent();
                    break;
                // One row per line, with the cells already joined by a spaced middle dot;
                // monospace and a smaller size keep the cells roughly aligned.
                case BlockKind.Table:
                    builder.OpenComponent<MudText>(40);
                    builder.AddComponentParameter(41, "Typo", Typo.body2);
                    builder.AddComponentParameter(42, "Class", "mb-1");
                    builder.AddComponentParameter(43, "Style", "padding-left:20px; font-family:monospace; font-size:0.78rem;");
                    builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, block.Text)));
                    builder.CloseComponent();
                    break;
                // Paragraph blocks, and any kind without its own case, are drawn as body text.
                default:
                    builder.OpenComponent<MudText>(46);
                    builder.AddComponentParameter(47, "Typo", Typo.body2);
                    builder.AddComponentParameter(48, "Class", "mb-2");
                    builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(text => text.AddContent(50, block.Text)));
                    builder.CloseComponent();
                    break;
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// A deliberately small markdown subset: the documents here use only
    /// headings, paragraphs, bullet lists, tables, and horizontal rules.
    /// </summary>
    private static List<Block> ParseBlocks(string markdown)
    {
        // Blocks come out in source order. Consecutive plain lines wait in paragraph until
        // something ends them.
        var blocks = new List<Block>();
        var paragraph = new List<string>();

        // Joins the pending lines with single spaces into one Paragraph block and clears the
        // buffer. With nothing pending it adds nothing, so every branch can call it
        // unconditionally.
        void Flush()
        {
            if (paragraph.Count == 0) return;
            blocks.Add(new(BlockKind.Paragraph, Inline(string.Join(" ", paragraph))));
            paragraph.Clear();
        }

        // Splitting on '\n' and then trimming '\r' handles both LF and CRLF text.
        foreach (var line in markdown.Split('\n'))
        {
            // Only trailing whitespace is removed, so leading indentation stays visible to the
            // checks below.
            var trimmed = line.TrimEnd('\r').TrimEnd();

            // A blank or whitespace-only line ends the current paragraph.
            if (trimmed.Trim().Length == 0) { Flush(); continue; }

            // Horizontal rule ("---") -- a visual section divider, rendered as one.
            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\s*(-{3,}|\*{3,}|_{3,})\s*$"))
            {
                // A rule also ends the paragraph; its block carries empty text.
                Flush();
                blocks.Add(new(BlockKind.Rule, ""));
                continue;
            }

            // The # must start the line and be followed by whitespace. "#Title" and a run of seven
            // # fail to match and become paragraph text.
            var heading = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(#{1,6})\s+(.+)$");
            if (heading.Success)
            {
                Flush();
                // "# A" becomes Heading1 and "## A" becomes Heading2; levels 3 to 6 all share
                // Heading3.
                var kind = heading.Groups[1].Value.Length switch
                {
                    1 => BlockKind.Heading1,
                    2 => BlockKind.Heading2,
                    _ => BlockKind.Heading3,
                };
                blocks.Add(new(kind, Inline(heading.Groups[2].Value)));
            }
            else if (trimmed.TrimStart().StartsWith('|'))
            {
                Flush();
                // Skip the `|---|---|` divider rows; flatten cells onto one line.
                var cells = trimmed.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToList();
                // "|---|:--:|" gives the cells "---" and ":--:", all of them dividers, so the row
                // is skipped. A row of only empty cells is skipped the same way.
                var isDivider = cells.All(c => c.Length == 0 || System.Text.RegularExpressions.Regex.IsMatch(c, @"^:?-{2,}:?$"));
                if (!isDivider)
                    blocks.Add(new(BlockKind.Table, Inline(string.Join("  ·  ", cells.Where(c => c.Length > 0)))));
            }
            else if (System.Text.RegularExpressions.Regex.Match(trimmed, @"^\s*[-*+]\s+(.+)$") is { Success: true } unordered)
            {
                // Needs -, * or + followed by whitespace. A line starting "**bold" fails here
                // because its second character is not whitespace, so it falls through to paragraph
                // handling.
                Flush();
                blocks.Add(new(BlockKind.Bullet, Inline(unordered.Groups[1].Value)));
            }
            else if (System.Text.RegularExpressions.Regex.Match(trimmed, @"^\s*(\d+[.)])\s+(.+)$") is { Success: true } ordered)
            {
                Flush();
                // The number and its "." or ")" stay at the front of the text without passing
                // through Inline. "2) Fees" stays "2) Fees".
                blocks.Add(new(BlockKind.Bullet, ordered.Groups[1].Value + " " + Inline(ordered.Groups[2].Value)));
            }
            else
            {
                // A whole-line bold span ("**__Warranty Disclaimer.__**") is a
                // pseudo-heading, not a sentence -- keep it on its own line
                // rather than welding it onto the previous paragraph.
                if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\*\*[^*]+\*\*"))
                    Flush();
                // Plain lines are trimmed and buffered. Lines that follow a bold line with no
                // blank line in between join its paragraph.
                paragraph.Add(trimmed.Trim());
            }
        }
        // Emits a paragraph still pending at the end of the text.
        Flush();
        return blocks;
    }

    /// <summary>
    /// Strips inline markup the source carries but a sentence should not show:
    /// **bold** and __bold__ -> text, [label](url) -> "label (url)", `code` -> code.
    /// </summary>
    private static string Inline(string text)
    {
        // Links are rewritten first, "[label](target)" to "label (target)". After that only "**",
        // "__" and backticks are removed; single asterisks and underscores stay in the text.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
        return text.Replace("**", "").Replace("__", "").Replace("`", "");
    }

    /// <summary>
    /// Passes a null title because the dialog draws its own TitleContent. The dialog is full width
    /// up to ExtraLarge and closes from the header button or the Escape key.
    /// </summary>
    public static Task ShowAsync(IDialogService dialogs, Document document) =>
        dialogs.ShowAsync<LegalDocumentDialog>(null,
            new DialogParameters<LegalDocumentDialog> { { x => x.Document, document } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true });
}
