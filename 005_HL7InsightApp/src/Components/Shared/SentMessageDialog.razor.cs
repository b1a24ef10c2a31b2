/*
 * Displays the bytes a resubmission run sent for one message, read-only. ShowAsync passes the
 * sequence, control id, the recorded bytes with their recorded encoding and an optional problem;
 * the bytes are decoded with WireDecoding (the recorded encoding when it is a known one, else
 * MSH-18 or detection) and shown with the encoding they were read as, any decoding warning, and
 * the problem in the same alert ResubmitMessageDialog draws. The call completes once the user
 * closes the dialog.
 */
using HL7Insight.Core.Mllp;
using HL7Insight.Core.Parsing;
using HL7Insight.Data.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Shows what a resubmission run put on the connection for one message and, when delivery
/// failed, why.
/// </summary>
public class SentMessageDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public long Sequence { get; set; }
    [Parameter] public string ControlId { get; set; } = "";
    /// <summary>The bytes exactly as sent.</summary>
    [Parameter] public byte[] Bytes { get; set; } = [];
    /// <summary>The encoding recorded with the bytes, when one was.</summary>
    [Parameter] public string? Encoding { get; set; }
    [Parameter] public ResubmitProblem? Problem { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var decoded = WireDecoding.Decode(Bytes, Encoding ?? WireDecoding.Auto);

        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(5, "Sent message #");
                text.AddContent(6, Sequence.ToString("N0"));
            }));
            title.CloseComponent();

            title.OpenComponent<MudText>(7);
            title.AddComponentParameter(8, "Typo", Typo.body2);
            title.AddComponentParameter(9, "Style", "color:var(--mud-palette-text-secondary); font-family:monospace;");
            title.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, ControlId)));
            title.CloseComponent();
        }));
        builder.AddAttribute(12, "DialogContent", (RenderFragment)(content =>
        {
            var problem = Problem;
            if (problem is not null)
            {
                content.OpenComponent<MudAlert>(13);
                content.AddComponentParameter(14, "Severity", Severity.Error);
                content.AddComponentParameter(15, "Dense", true);
                content.AddComponentParameter(16, "Class", "mb-3");
                content.AddAttribute(17, "ChildContent", (RenderFragment)(alert =>
                {
                    if (!string.IsNullOrEmpty(problem.AckCode))
                    {
                        alert.OpenElement(18, "div");
                        alert.OpenElement(19, "b");
                        alert.AddContent(20, problem.AckCode);
                        alert.CloseElement();
                        alert.AddContent(21, " ");
                        alert.AddContent(22, problem.AckText);
                        alert.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(problem.Error))
                    {
                        alert.OpenElement(23, "div");
                        alert.AddContent(24, problem.Error);
                        alert.CloseElement();
                    }
                    alert.OpenElement(25, "div");
                    alert.AddAttribute(26, "style", "opacity:.8;");
                    alert.AddContent(27, $"After {problem.Attempts} attempt(s).");
                    alert.CloseElement();
                }));
                content.CloseComponent();
            }

            // For example "1,234 bytes, read as UTF-8".
            content.OpenComponent<MudText>(28);
            content.AddComponentParameter(29, "Typo", Typo.caption);
            content.AddComponentParameter(30, "Class", "mb-1");
            content.AddAttribute(31, "ChildContent", (RenderFragment)(text =>
                text.AddContent(32, $"{Bytes.Length:N0} bytes, read as {Hl7CharacterSets.DisplayName(decoded.EncodingId)}")));
            content.CloseComponent();

            if (decoded.Warning is { } warning)
            {
                content.OpenComponent<MudAlert>(33);
                content.AddComponentParameter(34, "Severity", Severity.Warning);
                content.AddComponentParameter(35, "Dense", true);
                content.AddComponentParameter(36, "Class", "mb-2");
                content.AddAttribute(37, "ChildContent", (RenderFragment)(alert => alert.AddContent(38, warning)));
                content.CloseComponent();
            }

            content.OpenElement(39, "pre");
            content.AddAttribute(40, "style",
                "white-space:pre-wrap; font-family:Consolas,monospace; font-size:12px; max-height:420px; overflow:auto; margin:0;");
            content.AddContent(41, Hl7Serializer.ToDisplayText(decoded.Text));
            content.CloseElement();
        }));
        builder.AddAttribute(42, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(43);
            actions.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            actions.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void Close() => MudDialog.Close();

    public static async Task ShowAsync(
        IDialogService dialogs,
        long sequence,
        string controlId,
        byte[] bytes,
        string? encoding,
        ResubmitProblem? problem)
    {
        var parameters = new DialogParameters<SentMessageDialog>
        {
            { x => x.Sequence, sequence },
            { x => x.ControlId, controlId },
            { x => x.Bytes, bytes },
            { x => x.Encoding, encoding },
            { x => x.Problem, problem }
        };

        var dialog = await dialogs.ShowAsync<SentMessageDialog>(
            null,
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true });
        await dialog.Result;
    }
}
