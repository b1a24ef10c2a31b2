/*
 * Builds a MudBlazor dialog body by hand in BuildRenderTree, and ShowAsync opens it through
 * IDialogService with the caller's values passed as component parameters. Inside the open dialog,
 * each button talks to the cascaded dialog instance. Cancel marks the result canceled, while
 * confirm closes it with a data value of true. ShowAsync awaits that result and reduces it to a
 * bool, so only the confirm button yields true. Every other way of closing yields false.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Shared
{
    /// <summary>
    /// Two-button "Are you sure?" dialog. Wraps <see cref="IDialogService"/> +
    /// <see cref="MudDialog"/> so call sites are one line:
    ///
    ///   bool ok = await ConfirmDialog.ShowAsync(Dialogs,
    ///                title: "Delete this device?",
    ///                message: $"\"{device.Name}\" will be removed from HL7 Insight. Existing messages are kept but will show an orphan link.",
    ///                confirmLabel: "Delete", confirmColor: Color.Error);
    ///   if (!ok) return;
    ///
    /// Keeping the markup in one place also means the look of every destructive
    /// confirm is consistent — next time we want to restyle it, we change one file.
    /// </summary>
    public class ConfirmDialog : ComponentBase
    {
        /// <summary>
        /// Passed unchanged as the MudIcon Icon parameter in the title, and tinted with
        /// ConfirmColor so it matches the confirm button.
        /// </summary>
        private const string WarningIcon = Icons.Material.Filled.WarningAmber;

        /// <summary>
        /// Supplied by MudBlazor only when the component is hosted by the dialog service. Rendered
        /// any other way, it stays null and both button handlers would throw.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Parameter] public string Title        { get; set; } = "Are you sure?";
        [Parameter] public string Message      { get; set; } = "";
        [Parameter] public string ConfirmLabel { get; set; } = "Delete";
        [Parameter] public Color  ConfirmColor { get; set; } = Color.Error;

        /// <summary>
        /// When true, shows a "This cannot be undone." line above the
        /// Cancel / confirm row. Default true because most confirms this dialog is used for
        /// are destructive (delete device, clear messages); callers that confirm a safe
        /// action can pass `Irreversible: false` to suppress it.
        /// </summary>
        [Parameter] public bool Irreversible { get; set; } = true;

        /// <summary>
        /// Sequence numbers are fixed literals, unique across the whole method, so the renderer can
        /// diff frames between renders. The conditional block keeps its own range (17–22) and does
        /// not shift the numbers after it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);

            // The icon and title text are nested inside one MudText, so they share the h6 style.
            // The single space keeps the icon's margin from touching the text.
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<MudIcon>(5);
                    content.AddComponentParameter(6, "Icon", WarningIcon);
                    content.AddComponentParameter(7, "Color", ConfirmColor);
                    content.AddComponentParameter(8, "Class", "mr-2");
                    content.AddComponentParameter(9, "Style", "vertical-align:text-bottom;");
                    content.CloseComponent();
                    content.AddMarkupContent(10, " ");
                    content.AddContent(11, Title);
                }));
                title.CloseComponent();
            }));

            builder.AddAttribute(12, "DialogContent", (RenderFragment)(body =>
            {
                body.OpenComponent<MudText>(13);
                body.AddComponentParameter(14, "Typo", Typo.body2);
                body.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(16, Message);
                }));
                body.CloseComponent();

                // When false, the frames 17–22 are simply not emitted, and the message paragraph
                // is the only body content.
                if (Irreversible)
                {
                    body.OpenComponent<MudText>(17);
                    body.AddComponentParameter(18, "Typo", Typo.body2);
                    body.AddComponentParameter(19, "Color", Color.Error);
                    body.AddComponentParameter(20, "Class", "mt-3");
                    body.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
                    {
                        // Added as raw markup so the bold tag renders. Message and Title go
                        // through AddContent and are therefore HTML-encoded.
                        content.AddMarkupContent(22, "<b>This cannot be undone.</b>");
                    }));
                    body.CloseComponent();
                }
            }));

            builder.AddAttribute(23, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(24);
                // Using this component as the callback receiver means ComponentBase handles the
                // event and re-renders after the handler runs.
                actions.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(27, "Cancel");
                }));
                actions.CloseComponent();
                actions.AddMarkupContent(28, " ");
                actions.OpenComponent<MudButton>(29);
                actions.AddComponentParameter(30, "Color", ConfirmColor);
                actions.AddComponentParameter(31, "Variant", Variant.Filled);
                actions.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
                actions.AddAttribute(33, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(34, ConfirmLabel);
                }));
                actions.CloseComponent();
            }));

            builder.CloseComponent();
        }

        /// <summary>
        /// Ok(true) is the only outcome whose Data is a true bool, which is exactly what ShowAsync
        /// checks for.
        /// </summary>
        private void Confirm() => MudDialog.Close(DialogResult.Ok(true));
        private void Cancel()  => MudDialog.Cancel();

        /// <summary>One-call wrapper: true if the user confirmed.</summary>
        public static async Task<bool> ShowAsync(
            IDialogService dialogs,
            string title, string message,
            string confirmLabel = "Delete", Color confirmColor = Color.Error,
            bool irreversible = true)
        {
            // The property-expression keys tie each value to the matching [Parameter], so renaming
            // a property keeps this mapping compiling.
            var parameters = new DialogParameters<ConfirmDialog>
            {
                { x => x.Title,        title       },
                { x => x.Message,      message     },
                { x => x.ConfirmLabel, confirmLabel },
                { x => x.ConfirmColor, confirmColor },
                { x => x.Irreversible, irreversible }
            };
            // FullWidth stretches the dialog up to the ExtraSmall maximum. Pressing Escape closes
            // it as canceled.
            var opts = new DialogOptions
            {
                MaxWidth = MaxWidth.ExtraSmall,
                FullWidth = true,
                CloseOnEscapeKey = true
            };
            // No title string is passed because the component supplies its own TitleContent.
            var dialog = await dialogs.ShowAsync<ConfirmDialog>(null, parameters, opts);
            // Completes only when the dialog closes, whether by a button, Escape, or another close
            // path.
            var result = await dialog.Result;
            // For example, Escape gives Canceled=true and returns false. Confirm gives Data=true
            // and returns true. A null result, or data that is not a bool, also returns false.
            return result is not null && !result.Canceled && result.Data is bool b && b;
        }
    }
}
