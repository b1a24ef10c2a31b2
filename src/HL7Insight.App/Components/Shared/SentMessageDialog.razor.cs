/*
 * Displays the bytes a resubmission run sent for one message: they are decoded with WireDecoding
 * (the recorded encoding when it is a known one, else MSH-18 or detection) and shown, with the
 * problem, in ResubmitMessageDialog, one segment a line and with the encoding they went out in. The
 * call completes once the user closes the dialog.
 */
using HL7Insight.Core.Mllp;
using HL7Insight.Core.Parsing;
using HL7Insight.Data.Entities;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

public static class SentMessageDialog
{
    public static Task ShowAsync(IDialogService dialogs, long sequence, string controlId, byte[] bytes, string? encoding, ResubmitProblem? problem)
    {
        var sent = WireDecoding.Decode(bytes, encoding ?? WireDecoding.Auto);
        return ResubmitMessageDialog.ShowAsync(dialogs, sequence, controlId, Hl7Serializer.ToDisplayText(sent.Text),
            problem, Hl7CharacterSets.DisplayName(sent.EncodingId));
    }
}
