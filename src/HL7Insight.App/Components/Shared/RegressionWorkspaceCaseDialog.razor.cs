/*
 * Runs a modal editor for one regression case. ShowAsync opens it with the case's name,
 * expectation and pre-condition, and OnInitialized copies those parameters into private fields.
 * Each keystroke in a field updates its field and re-parses it through ExpressionSyntaxError, and
 * the parser's message drives that field's error flag, the red caption beneath it and whether Save
 * is enabled. Save parses both again, trims the values and closes the dialog with an Edit record,
 * which ShowAsync hands back. Cancelling yields null, and the case passed in is only read.
 */
using HL7Insight.Data.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Shared;

/// <summary>
/// Edits a regression case's name, its expectation expression and its optional pre-condition,
/// checking the syntax of both expressions as they are typed.
/// </summary>
public class RegressionWorkspaceCaseDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host as a cascading value and used only to cancel or close with a
    /// result, so it is set by the time any button can be clicked.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// These parameters are read once in OnInitialized. Edits go to the private fields below, so
    /// the parameters keep the values the dialog was opened with.
    /// </summary>
    [Parameter][EditorRequired] public string CaseName { get; set; } = "";
    [Parameter][EditorRequired] public string ExpectedExpression { get; set; } = "";
    [Parameter] public string? PreconditionExpression { get; set; }

    private string _name = "";
    private string _expression = "";
    private string _precondition = "";
    /// <summary>
    /// Null means the text parsed or is blank. Otherwise it holds the parser's message, shown under
    /// the field and blocking Save.
    /// </summary>
    private string? _expressionError;
    private string? _preconditionError;

    /// <summary>
    /// The parameters are copied here, once, rather than in OnParametersSet, so a re-render of the
    /// parent cannot overwrite what the user has typed.
    /// </summary>
    protected override void OnInitialized()
    {
        _name = CaseName;
        _expression = ExpectedExpression;
        _precondition = PreconditionExpression!;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals so the renderer can match frames between
        // renders. Gaps such as 13, 23 and 30 are allowed, but computing them at run time would
        // break the diffing.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, "Edit case")));
            title.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudTextField<string>>(7);
            // Immediate makes ValueChanged fire on every input rather than on blur, so the syntax
            // check and the Save button follow each keystroke.
            content.AddComponentParameter(8, "Immediate", true);
            content.AddComponentParameter(9, "Label", "Case name");
            content.AddComponentParameter(10, "Class", "mb-3");
            content.AddComponentParameter(11, "Value", _name);
            // A callback created with this as receiver re-renders the dialog after it runs, which
            // refreshes CanSave even for the name field.
            content.AddComponentParameter(12, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => _name = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(14);
            content.AddComponentParameter(15, "Immediate", true);
            content.AddComponentParameter(16, "Value", _precondition);
            content.AddComponentParameter(17, "ValueChanged",
                EventCallback.Factory.Create<string>(this, PreconditionChanged));
            content.AddComponentParameter(18, "Label", "Pre-condition expression (optional)");
            content.AddComponentParameter(19, "Placeholder", "MSH-9-1 = ADT");
            content.AddComponentParameter(20, "Style", "font-family:monospace;");
            content.AddComponentParameter(21, "Error", _preconditionError is not null);
            content.AddComponentParameter(22, "HelperText",
                "Leave empty to judge every message. When set, only messages matching this are judged by the expectation.");
            content.CloseComponent();

            // The caption is always rendered and holds an empty string when there is no error, so
            // the message appears and clears in the same place.
            content.OpenComponent<MudText>(24);
            content.AddComponentParameter(25, "Typo", Typo.caption);
            content.AddComponentParameter(26, "Color", Color.Error);
            content.AddComponentParameter(27, "Class", "d-block mt-1 mb-3");
            content.AddAttribute(28, "ChildContent", (RenderFragment)(text =>
                text.AddContent(29, _preconditionError is null ? "" : "Invalid expression: " + _preconditionError)));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(31);
            content.AddComponentParameter(32, "Immediate", true);
            content.AddComponentParameter(33, "Value", _expression);
            content.AddComponentParameter(34, "ValueChanged",
                EventCallback.Factory.Create<string>(this, ExpressionChanged));
            content.AddComponentParameter(35, "Label", "Expectation expression");
            content.AddComponentParameter(36, "Placeholder", "PID-5-1 != \"\" AND MSH-9-2 = A01");
            content.AddComponentParameter(37, "Style", "font-family:monospace;");
            content.AddComponentParameter(38, "Error", _expressionError is not null);
            content.AddComponentParameter(39, "HelperText",
                "Search syntax. Evaluated against every message the pre-condition admits.");
            content.CloseComponent();

            content.OpenComponent<MudText>(41);
            content.AddComponentParameter(42, "Typo", Typo.caption);
            content.AddComponentParameter(43, "Color", Color.Error);
            content.AddComponentParameter(44, "Class", "d-block mt-1 mb-3");
            content.AddAttribute(45, "ChildContent", (RenderFragment)(text =>
                text.AddContent(46, _expressionError is null ? "" : "Invalid expression: " + _expressionError)));
            content.CloseComponent();
        }));
        // Cancel leaves the dialog result marked Canceled, which ShowAsync turns into null.
        builder.AddAttribute(47, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(48);
            actions.AddComponentParameter(49, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(53);
            actions.AddComponentParameter(54, "Variant", Variant.Filled);
            actions.AddComponentParameter(55, "Color", Color.Primary);
            actions.AddComponentParameter(56, "Disabled", !CanSave);
            actions.AddComponentParameter(57, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            actions.AddAttribute(58, "ChildContent", (RenderFragment)(text => text.AddContent(59, "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Both the name and the expectation must be non-blank, but the pre-condition may be blank. A
    /// blank expectation has no parse error, because ExpressionSyntaxError returns null for it, so
    /// the IsNullOrWhiteSpace test is what blocks it.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_name) && !string.IsNullOrWhiteSpace(_expression)
        && _expressionError is null && _preconditionError is null;

    private void ExpressionChanged(string value)
    {
        _expression = value;
        _expressionError = ExpressionSyntaxError(value);
    }

    private void PreconditionChanged(string value)
    {
        _precondition = value;
        _preconditionError = ExpressionSyntaxError(value);
    }

    /// <summary>
    /// Both expressions are parsed again from the current text, so the dialog cannot close with one
    /// that fails to parse, whatever the button's rendered state.
    /// </summary>
    private void Save()
    {
        _expressionError = ExpressionSyntaxError(_expression);
        _preconditionError = ExpressionSyntaxError(_precondition);

        if (_expressionError is not null || _preconditionError is not null)
            return;

        // Values are trimmed, and a blank pre-condition becomes null. For example, "  MSH-9-1 =
        // ADT " is saved as "MSH-9-1 = ADT", and "   " is saved as null, meaning every message is
        // judged.
        var edit = new Edit(
            _name.Trim(),
            _expression.Trim(),
            string.IsNullOrWhiteSpace(_precondition) ? null : _precondition.Trim());

        MudDialog.Close(DialogResult.Ok(edit));
    }

    /// <summary>
    /// Does this parse, without evaluating it — the parser's message when it does not, null when it
    /// does or when the expression is empty.
    /// </summary>
    public static string? ExpressionSyntaxError(string? expression)
    {
        // Blank input counts as valid here. Whether a blank value is allowed is decided by
        // CanSave: the expectation is required and the pre-condition is optional.
        if (string.IsNullOrWhiteSpace(expression))
            return null;

        // The parsed result is discarded, so only syntax is checked. Only QuerySyntaxException is
        // turned into a message, and any other exception propagates to the caller.
        try
        {
            HL7Insight.Core.Search.QueryParser.Parse(expression);
            return null;
        }
        catch (HL7Insight.Core.Search.QuerySyntaxException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Returns the edited values as a new Edit, or null when the dialog was cancelled or dismissed.
    /// The caller decides whether to apply them to the case.
    /// </summary>
    public static async Task<Edit?> ShowAsync(IDialogService dialogs, RegressionCase testCase)
    {
        var parameters = new DialogParameters<RegressionWorkspaceCaseDialog>
        {
            { x => x.CaseName, testCase.Name },
            { x => x.ExpectedExpression, testCase.ExpectedExpression },
            { x => x.PreconditionExpression, testCase.PreconditionExpression }
        };

        // The title argument is null because the TitleContent fragment supplies the heading.
        var dialog = await dialogs.ShowAsync<RegressionWorkspaceCaseDialog>(
            null,
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true });

        var result = await dialog.Result;
        // A missing or cancelled result gives null, and so does a result whose data is not an
        // Edit.
        return result is not null && !result.Canceled ? result.Data as Edit : null;
    }

    /// <summary>What <see cref="ShowAsync"/> returns — the edited case.</summary>
    public sealed record Edit(string Name, string ExpectedExpression, string? PreconditionExpression);
}
