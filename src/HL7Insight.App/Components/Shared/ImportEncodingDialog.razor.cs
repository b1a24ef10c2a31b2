/*
 * Dialog that asks which character encoding to use for an import. Callers use ShowAsync, which
 * opens the dialog with a title, an optional subtitle and an initial encoding id. It then waits
 * for the dialog to close and returns the chosen id, or null. OnInitialized turns the Selected
 * parameter into the private _selected, which the select list binds two-way. The description under
 * the list is looked up again from _selected on every render, so it follows the current choice.
 * Confirm and Cancel close the dialog through the cascaded dialog instance, and that closing
 * completes the task ShowAsync is awaiting.
 */
using System.Threading.Tasks;
using HL7Insight.Core.Parsing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace HL7Insight.App.Components.Shared {
    public class ImportEncodingDialog : ComponentBase {
        /// <summary>
        /// Fills the three MudDialog slots: the title with an optional subtitle, the encoding
        /// picker with its explanations, and the Cancel and Import actions.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            __builder.OpenComponent<MudBlazor.MudDialog>(0);
            __builder.AddAttribute(1, "TitleContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudBlazor.MudText>(2);
                __builder2.AddComponentParameter(3, "Typo", MudBlazor.Typo.h6);
                __builder2.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    __builder3.AddContent(5, Title);
                }));
                __builder2.CloseComponent();
                // A null or whitespace Subtitle renders no second line. word-break lets long
                // unbroken text wrap instead of widening the dialog.
                if (!string.IsNullOrWhiteSpace(Subtitle)) {
                    __builder2.OpenComponent<MudBlazor.MudText>(6);
                    __builder2.AddComponentParameter(7, "Typo", MudBlazor.Typo.body2);
                    __builder2.AddComponentParameter(8, "Style", "color:var(--mud-palette-text-secondary); word-break:break-all;");
                    __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                        __builder3.AddContent(10, Subtitle);
                    }));
                    __builder2.CloseComponent();
                }
            }));
            __builder.AddAttribute(11, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudBlazor.MudSelect<string>>(12);
                __builder2.AddComponentParameter(13, "Label", "Character encoding");
                __builder2.AddComponentParameter(14, "Variant", MudBlazor.Variant.Outlined);
                __builder2.AddComponentParameter(15, "Dense", true);
                __builder2.AddComponentParameter(16, "AnchorOrigin", MudBlazor.Origin.BottomCenter);
                // Value and ValueChanged together form a two-way binding. Picking an item assigns
                // _selected, and the re-render that follows updates the description below.
                __builder2.AddComponentParameter(17, "Value", _selected);
                __builder2.AddComponentParameter(18, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _selected = __value, _selected)));
                __builder2.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    // One item per entry in MessageFileEncodings.All. The item's value is the
                    // encoding Id and its visible text is the Name.
                    foreach (MessageFileEncoding option in MessageFileEncodings.All) {
                        __builder3.OpenComponent<MudBlazor.MudSelectItem<string>>(20);
                        __builder3.AddComponentParameter(21, "Value", option.Id);
                        __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 => {
                            __builder4.AddContent(23, option.Name);
                        }));
                        __builder3.CloseComponent();
                    }
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(24, "\n\n        ");
                __builder2.OpenComponent<MudBlazor.MudText>(25);
                __builder2.AddComponentParameter(26, "Typo", MudBlazor.Typo.body2);
                __builder2.AddComponentParameter(27, "Class", "mt-2");
                __builder2.AddComponentParameter(28, "Style", "color:var(--mud-palette-text-secondary);");
                __builder2.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    // _selected only ever holds an Id, taken either from Find in OnInitialized or
                    // from a list item's value. The lookup therefore goes through the same Find
                    // used to set it.
                    __builder3.AddContent(30, MessageFileEncodings.Find(_selected).Description);
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(31, "\n\n        ");
                __builder2.OpenComponent<MudBlazor.MudText>(32);
                __builder2.AddComponentParameter(33, "Typo", MudBlazor.Typo.caption);
                __builder2.AddComponentParameter(34, "Class", "mt-3 d-block");
                __builder2.AddComponentParameter(35, "Style", "color:var(--mud-palette-text-secondary);");
                __builder2.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    __builder3.AddMarkupContent(37, "\n            Every file is checked before anything is imported. If any file is not valid in this encoding,\n            nothing is imported and you are told which file, line and byte. A byte-order mark in a file\n            always decides that file's encoding, whatever is chosen here.\n        ");
                }));
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(38, "DialogActions", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<MudBlazor.MudButton>(39);
                // Cancel and Import both go through the cascaded MudDialog, so the dialog must be
                // opened by the MudBlazor dialog service for either button to work.
                __builder2.AddComponentParameter(40, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
                __builder2.AddAttribute(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    __builder3.AddContent(42, "Cancel");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(43, "\n        ");
                __builder2.OpenComponent<MudBlazor.MudButton>(44);
                __builder2.AddComponentParameter(45, "Color", MudBlazor.Color.Primary);
                __builder2.AddComponentParameter(46, "Variant", MudBlazor.Variant.Filled);
                __builder2.AddComponentParameter(47, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Confirm));
                __builder2.AddAttribute(48, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    __builder3.AddContent(49, "Import");
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Provided by the MudBlazor dialog host that renders this component. Confirm and Cancel
        /// both depend on it.
        /// </summary>
        [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; }
        [Parameter] public string Title { get; set; } = "Import";
        [Parameter] public string Subtitle { get; set; }
        /// <summary>
        /// Read only in OnInitialized. A later change to this parameter does not move the current
        /// choice.
        /// </summary>
        [Parameter] public string Selected { get; set; } = MessageFileEncodings.Auto;

        private string _selected = MessageFileEncodings.Auto;

        /// <summary>
        /// Passes the incoming value through Find and keeps the Id of the entry it returns, rather
        /// than trusting the raw string.
        /// </summary>
        protected override void OnInitialized() {
            _selected = MessageFileEncodings.Find(Selected).Id;
        }

        /// <summary>
        /// Closes with an OK result that carries the chosen Id as its data. ShowAsync reads this
        /// result.
        /// </summary>
        private void Confirm() => MudDialog.Close(DialogResult.Ok(_selected));
        private void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// Shows the dialog and returns the chosen encoding id, or null if the user cancelled.
        /// </summary>
        public static async Task<string> ShowAsync(IDialogService dialogs, string title,
                                                   string subtitle, string selected) {
            // The inner await opens the dialog and yields its reference. The outer await waits on
            // that reference's Result, which completes only when the dialog closes. Escape and the
            // close button end the dialog without going through Confirm.
            var result = await (await dialogs.ShowAsync<ImportEncodingDialog>(null, new DialogParameters<ImportEncodingDialog> {
                [nameof(Title)] = title, [nameof(Subtitle)] = subtitle, [nameof(Selected)] = selected,
            }, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseButton = true,
                                   CloseOnEscapeKey = true })).Result;
            // Null covers a missing result, a cancelled result, and a result whose data is not a
            // string. Only an OK result carrying a string id is returned.
            return result is null || result.Canceled ? null : result.Data as string;
        }
    }
}
