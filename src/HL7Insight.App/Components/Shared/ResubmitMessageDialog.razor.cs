/*
 * Displays one resubmitted message read-only. ShowAsync passes the sequence, control id, text and
 * an optional problem as parameters, the render tree draws them, and the call completes once the
 * user closes the dialog. The title shows the sequence with group separators and, beneath it, the
 * control id. When a problem is given, an error alert above the text shows the acknowledgement
 * code and text, then the error message, each only when non-empty, and always the attempt count.
 * No result is returned.
 */
using HL7Insight.Data.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Shows a resubmitted message from the connection log: its text and, when delivery failed, why.
/// </summary>
public class ResubmitMessageDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host and used only by Close.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>The connection-log row's sequence, shown in the title.</summary>
    [Parameter] public long Sequence { get; set; }

    /// <summary>The message's control id, shown under the title.</summary>
    [Parameter] public string ControlId { get; set; } = "";

    /// <summary>The message's literal text.</summary>
    [Parameter] public string MessageText { get; set; } = "";

    /// <summary>
    /// Why the message failed to deliver, when it did; absent otherwise.
    /// </summary>
    [Parameter] public ResubmitProblem? Problem { get; set; }

    /// <summary>
    /// The encoding of the bytes the run sent, when the text is those bytes (SentMessageDialog);
    /// absent when it is the message as it is in the workspace.
    /// </summary>
    [Parameter] public string? SentEncoding { get; set; }

    /// <summary>
    /// The sequence numbers are constant literals so the renderer can match frames across renders.
    /// The blocks that render conditionally keep their own numbers whether or not they are present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(5, "Message #");
                // "N0" formats with group separators and no decimals in the current culture. For
                // example, 12345 becomes "Message #12,345" under an English culture.
                text.AddContent(6, Sequence.ToString("N0"));
            }));
            title.CloseComponent();

            title.OpenComponent<MudText>(8);
            title.AddComponentParameter(9, "Typo", Typo.body2);
            title.AddComponentParameter(10, "Style", "color:var(--mud-palette-text-secondary); font-family:monospace;");
            title.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, ControlId)));
            title.CloseComponent();
        }));
        builder.AddAttribute(13, "DialogContent", (RenderFragment)(content =>
        {
            // The parameter is read into a local so the null check and the nested alert fragment
            // use the same instance.
            var problem = Problem;
            if (problem is not null)
            {
                content.OpenComponent<MudAlert>(14);
                content.AddComponentParameter(15, "Severity", Severity.Error);
                content.AddComponentParameter(16, "Dense", true);
                content.AddComponentParameter(17, "Class", "mb-3");
                content.AddAttribute(18, "ChildContent", (RenderFragment)(alert =>
                {
                    // The acknowledgement line appears only when there is a code. It renders the
                    // code in bold, a space, then the text, for example "AE" followed by the text.
                    if (!string.IsNullOrEmpty(problem.AckCode))
                    {
                        alert.OpenElement(19, "div");
                        alert.OpenElement(20, "b");
                        alert.AddContent(21, problem.AckCode);
                        alert.CloseElement();
                        alert.AddContent(22, " ");
                        alert.AddContent(23, problem.AckText);
                        alert.CloseElement();
                    }

                    // The error message gets its own line, and only when non-empty, so an alert
                    // can show both an acknowledgement and an error.
                    if (!string.IsNullOrEmpty(problem.Error))
                    {
                        alert.OpenElement(24, "div");
                        alert.AddContent(25, problem.Error);
                        alert.CloseElement();
                    }

                    alert.OpenElement(26, "div");
                    alert.AddAttribute(27, "style", "opacity:.8;");
                    alert.AddContent(28, "After ");
                    // The attempt count is always shown inside the alert. For example, 3 renders
                    // as "After 3 attempt(s)."
                    alert.AddContent(29, problem.Attempts);
                    alert.AddContent(30, " attempt(s).");
                    alert.CloseElement();
                }));
                content.CloseComponent();
            }

            // pre keeps the message's line breaks, pre-wrap wraps long lines, and max-height with
            // overflow makes long messages scroll inside the dialog.
            content.OpenElement(31, "pre");
            content.AddAttribute(32, "style",
                "white-space:pre-wrap; font-family:Consolas,monospace; font-size:12px; max-height:420px; overflow:auto; margin:0;");
            content.AddContent(33, MessageText);
            content.CloseElement();
        }));
        builder.AddAttribute(34, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudText>(35);
            actions.AddComponentParameter(36, "Typo", Typo.caption);
            actions.AddComponentParameter(37, "Class", "mr-auto");
            actions.AddComponentParameter(38, "Style", "color:var(--mud-palette-text-secondary);");
            actions.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
            {
                // AddMarkupContent inserts raw HTML, which is why the bold tag in the second part
                // renders as bold rather than as literal text. The note is rendered whether or not
                // a problem was passed; the text of sent bytes says so instead.
                if (SentEncoding is not null)
                {
                    text.AddContent(42, $"The bytes this run sent for the message, in {SentEncoding}.");
                    return;
                }
                text.AddMarkupContent(40,
                    "No sent bytes were recorded for this message — it never reached the connection, or the run " +
                    "predates recording them — so this is the message as it is in the workspace ");
                text.AddMarkupContent(41, "<b>now</b>, which may have changed since. It is not proof of what was sent.");
            }));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(43);
            actions.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            actions.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Closes without data. ShowAsync ignores the result in any case.
    /// </summary>
    private void Close() => MudDialog.Close();

    /// <summary>
    /// The parameters are set by name through DialogParameters, so they must stay public properties
    /// marked Parameter.
    /// </summary>
    public static async Task ShowAsync(
        IDialogService dialogs,
        long sequence,
        string controlId,
        string messageText,
        ResubmitProblem? problem,
        string? sentEncoding = null)
    {
        var parameters = new DialogParameters<ResubmitMessageDialog>
        {
            { x => x.Sequence, sequence },
            { x => x.ControlId, controlId },
            { x => x.MessageText, messageText },
            { x => x.Problem, problem },
            { x => x.SentEncoding, sentEncoding }
        };

        var dialog = await dialogs.ShowAsync<ResubmitMessageDialog>(
            null,
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true });

        // The call waits for the dialog to close, so callers resume only after the user dismisses
        // it.
        await dialog.Result;
    }
}
