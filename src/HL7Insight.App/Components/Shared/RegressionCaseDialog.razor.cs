/*
 * A hand-built Blazor dialog for editing a regression case's name, input message and expectation
 * expression. ShowAsync passes the stored values in as parameters, and OnInitialized copies them
 * into private working fields that the text fields bind to. Save checks the expression with
 * QueryParser: on a syntax error it shows the message inline and keeps the dialog open, otherwise
 * it closes with an Edit record. ShowAsync then returns that record, or null if the dialog was
 * cancelled. Renaming alone never triggers the result-clearing alert, since WillClearResult only
 * compares the message and the trimmed expression.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

using HL7Insight.Core.Search;
using HL7Insight.Data.Entities;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Edits one regression case — its name, the message it validates against and the expectation
/// expression.
/// </summary>
public class RegressionCaseDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host. Cancel and Close are called with ?., so the buttons do nothing
    /// if the component is rendered outside a dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>The case's current name.</summary>
    [Parameter, EditorRequired]
    public string CaseName { get; set; } = "";

    /// <summary>The message the case is evaluated against.</summary>
    [Parameter, EditorRequired]
    public string InputMessage { get; set; } = "";

    /// <summary>The expectation expression — search syntax.</summary>
    [Parameter, EditorRequired]
    public string ExpectedExpression { get; set; } = "";

    /// <summary>
    /// Working copies of the three parameters; the text fields edit these, never the parameters
    /// themselves.
    /// </summary>
    private string? _name;
    private string? _message;
    private string? _expression;
    /// <summary>
    /// Holds the last parse error from Save, or null when no error is shown.
    /// </summary>
    private string? _expressionError;

    /// <summary>
    /// If anything the case MEANS changes, its recorded result is evidence of the old meaning.
    /// </summary>
    private bool WillClearResult =>
        _message != InputMessage || (_expression ?? "").Trim() != ExpectedExpression;

    /// <summary>
    /// Save stays disabled while any field is blank or whitespace-only; a name of "   " gives
    /// false.
    /// </summary>
    private bool CanSave =>
        !string.IsNullOrWhiteSpace(_name) &&
        !string.IsNullOrWhiteSpace(_message) &&
        !string.IsNullOrWhiteSpace(_expression);

    /// <summary>
    /// Runs only once, so a later parameter update from the parent does not overwrite what the user
    /// has typed.
    /// </summary>
    protected override void OnInitialized()
    {
        _name = CaseName;
        _message = InputMessage;
        _expression = ExpectedExpression;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals tied to their position in the code, which
        // Blazor's diffing relies on; the gaps in the numbering are harmless.
        builder.OpenComponent<MudBlazor.MudDialog>(0);

        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddAttribute(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Edit case")));
            title.CloseComponent();
        }));

        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(7);
            content.AddAttribute(8, "Immediate", true);
            content.AddAttribute(9, "Label", "Case name");
            content.AddAttribute(10, "Class", "mb-3");
            content.AddAttribute(11, "Value", _name);
            content.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(14);
            content.AddAttribute(15, "Immediate", true);
            content.AddAttribute(16, "Label", "Input HL7 message");
            content.AddAttribute(17, "Lines", 10);
            content.AddAttribute(18, "Variant", Variant.Outlined);
            content.AddAttribute(19, "Style", "font-family:monospace;");
            content.AddAttribute(20, "Class", "mb-3");
            content.AddAttribute(21, "HelperText", "The message this case is evaluated against when the suite runs. Each case carries its own copy.");
            content.AddAttribute(22, "Value", _message);
            content.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _message = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(25);
            content.AddAttribute(26, "Immediate", true);
            content.AddAttribute(27, "Label", "Expectation expression");
            content.AddAttribute(28, "Placeholder", "OBX-2 = NM AND OBX-6 = mg/dL");
            content.AddAttribute(29, "Style", "font-family:monospace;");
            content.AddAttribute(30, "Class", "mb-3");
            // The value-changed handler does not reset _expressionError, so the error stays
            // visible while the user retypes, until the next Save attempt.
            content.AddAttribute(31, "Error", _expressionError != null);
            content.AddAttribute(32, "ErrorText", _expressionError);
            content.AddAttribute(33, "HelperText", "Search syntax. The case passes when this matches the message above.");
            content.AddAttribute(34, "Value", _expression);
            content.AddAttribute(35, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _expression = value));
            content.CloseComponent();

            // The message is compared verbatim but the expression is trimmed, matching what Save
            // returns. A trailing space added to the expression shows no alert, while one added to
            // the message does.
            if (WillClearResult)
            {
                content.OpenComponent<MudAlert>(36);
                content.AddAttribute(37, "Severity", Severity.Info);
                content.AddAttribute(38, "Dense", true);
                content.AddAttribute(39, "ChildContent", (RenderFragment)(alert => alert.AddContent(40,
                    "The recorded PASS/FAIL will be cleared — it describes the previous message and expectation, " +
                    "so keeping it would be misleading. Run the suite again to get a fresh result.")));
                content.CloseComponent();
            }
        }));

        builder.AddAttribute(41, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(42);
            // Cancel makes the result Canceled, so ShowAsync returns null.
            actions.AddAttribute(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog?.Cancel()));
            actions.AddAttribute(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(47);
            actions.AddAttribute(48, "Variant", Variant.Filled);
            actions.AddAttribute(49, "Color", Color.Primary);
            // Recomputed on each render, so the button enables as soon as all three fields contain
            // text.
            actions.AddAttribute(50, "Disabled", !CanSave);
            actions.AddAttribute(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            actions.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, "Save")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }

    private void Save()
    {
        // Validate the expression with the app's own parser.
        try { QueryParser.Parse(_expression); }
        catch (QuerySyntaxException ex)
        {
            // Returning without closing keeps the dialog open; the re-render after the click shows
            // this text under the expression field.
            _expressionError = ex.Message;
            return;
        }

        // Clears any error left over from an earlier failed attempt before closing.
        _expressionError = null;
        // Name and expression are trimmed, but the message is passed through unchanged. The
        // null-forgiving operators rely on Save only being clickable when CanSave holds.
        MudDialog?.Close(DialogResult.Ok(new Edit(_name!.Trim(), _message!, _expression!.Trim())));
    }

    /// <summary>Opens the dialog for an already-loaded case. Null when cancelled.</summary>
    public static async Task<Edit?> ShowAsync(IDialogService dialogs, RegressionCase testCase)
    {
        // The title is null because the dialog supplies its own TitleContent.
        var reference = await dialogs.ShowAsync<RegressionCaseDialog>(null,
            new DialogParameters<RegressionCaseDialog>
            {
                { x => x.CaseName, testCase.Name },
                { x => x.InputMessage, testCase.InputMessage },
                { x => x.ExpectedExpression, testCase.ExpectedExpression }
            },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true });

        var result = await reference.Result;
        // Gives back the Edit only when the dialog was not cancelled and its data is an Edit;
        // every other outcome yields null.
        return result is { Canceled: false, Data: Edit edit } ? edit : null;
    }

    /// <summary>What the dialog hands back.</summary>
    public sealed record Edit(string Name, string InputMessage, string ExpectedExpression);
}
